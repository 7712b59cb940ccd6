using System;
using System.IO;
using System.Net.Sockets;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Provides a simple wrapper around a <see cref="Stream" /> to throw an
    /// <see cref="RfcCommunicationException" /> exception if the operation is 
    /// aborted via the <see cref="CancelManager" /> during a blocked operation.
    /// </summary>
    internal class CancelableStream : Stream
    {
        /// <summary>
        /// Threshold after which only selected information will be traced in case read timeouts (UIF) occur pretty often.
        /// </summary>
        private const uint socketTimeoutTraceThreshold = 10;

        /// <summary>
        /// Internal socket timeout counter.
        /// </summary>
        private uint socketTimeoutCounter;

        /// <summary>
        /// Internal stream.
        /// </summary>
        private readonly Stream stream;

        /// <summary>
        /// Internal control.
        /// </summary>
        private readonly RfcControl control;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stream"><see cref="Stream" /> to wrap.</param>
        /// <param name="control">RFC communication control.</param>
        public CancelableStream(Stream stream, RfcControl control)
        {
            // The wrapped stream is used for every call, and the read timeouts set on it decide
            // how often a blocked Read wakes up to check for cancellation.
            this.stream = stream;
            this.control = control;
        }

        /// <summary>
        /// The current position of the stream.
        /// </summary>
        /// <value>Position of stream.</value>
        public override long Position
        {
            get
            {
                return this.stream.Position;
            }

            set
            {
                this.stream.Position = value;
            }
        }

        /// <summary>
        /// Length of stream.
        /// </summary>
        public override long Length
        {
            get
            {
                return this.stream.Length;
            }
        }

        /// <summary>
        /// Whether internal stream can write.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return this.stream.CanWrite;
            }
        }

        /// <summary>
        /// Whether internal stream can time out.
        /// </summary>
        public override bool CanTimeout
        {
            get
            {
                return this.stream.CanTimeout;
            }
        }

        /// <summary>
        /// Whether internal stream can seek.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return this.stream.CanSeek;
            }
        }

        /// <summary>
        /// Whether the internal stream can read.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return this.stream.CanRead;
            }
        }

        /// <summary>
        /// Gets or sets the timeout (in milliseconds) when read operation comes.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                return this.stream.ReadTimeout;
            }

            set
            {
                this.stream.ReadTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the timeout (in milliseconds) when write operation comes.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                return this.stream.WriteTimeout;
            }

            set
            {
                this.stream.WriteTimeout = value;
            }
        }

        /// <summary>
        /// Begin a read operation.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="size">Size to read.</param>
        /// <param name="callback">Callback function.</param>
        /// <param name="state">State to end.</param>
        /// <returns>Asynchronous result.</returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return this.stream.BeginRead(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Begin a write operation.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="size">Size to write.</param>
        /// <param name="callback">Callback function.</param>
        /// <param name="state">State to end.</param>
        /// <returns>Asynchronous result.</returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return this.stream.BeginWrite(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Closes a stream.
        /// </summary>
        public override void Close()
        {
            this.stream.Close();
        }

        /// <summary>
        /// End a read operation.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        /// <returns>Read count.</returns>
        public override int EndRead(IAsyncResult asyncResult)
        {
            return this.stream.EndRead(asyncResult);
        }

        /// <summary>
        /// End a write operation.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            this.stream.EndWrite(asyncResult);
        }

        /// <summary>
        /// Flush.
        /// </summary>
        public override void Flush()
        {
            this.stream.Flush();
        }

        /// <summary>
        /// Read.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // This flag is read once per call. TraceTimeoutException may clear it, which also
            // silences the "returned" trace and later timeout traces for the rest of this read.
            bool logFullException = RfcUtilities.IsTraceOn(this.control.trace, RfcTracing.TraceReadWrite);
            if (logFullException)
            {
                RfcTrace.WriteText("CancelableStream.Read() requested {0} bytes", count);
            }

            try
            {
                // Each socket timeout leads to another attempt. ReadTimeout is therefore a polling
                // interval, so cancellation is noticed at most about one timeout after it is
                // requested.
                for (; ; )
                {
                    try
                    {
                        int lReadBytes = this.stream.Read(buffer, offset, count);
                        if (logFullException)
                        {
                            RfcTrace.WriteText("CancelableStream.Read() returned {0} bytes", lReadBytes);
                        }

                        return lReadBytes;
                    }
                    catch (IOException lException)
                    {
                        // Only an IOException wrapping a SocketException with TimedOut is retried.
                        // Any other exception, including a timeout without that inner exception,
                        // is rethrown unchanged.
                        if (lException.InnerException is SocketException
                            && IsTimeout((SocketException)lException.InnerException))
                        {
                            // Cancellation is checked only after a timeout. A read that keeps
                            // receiving data returns normally even if the call has been cancelled.
                            if (this.control.cancelManager.IsCanceled())
                            {
                                throw new RfcCommunicationCanceledException("This call was canceled.");
                            }

                            this.TraceTimeoutException(lException, ref logFullException);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // The counter is reset in finally, so each Read call counts its own timeouts
                // whether it returns or throws.
                this.socketTimeoutCounter = 0;
            }
        }

        /// <summary>
        /// Read a byte.
        /// </summary>
        /// <returns>Read value.</returns>
        public override int ReadByte()
        {
            // Same retry and cancellation rules as Read, applied to a single byte. A return of -1
            // still means end of stream from the wrapped stream.
            bool logFullException = RfcUtilities.IsTraceOn(this.control.trace, RfcTracing.TraceReadWrite);
            if (logFullException)
            {
                RfcTrace.WriteText("CancelableStream.ReadByte()");
            }

            try
            {
                for (; ; )
                {
                    try
                    {
                        int lReadBytes = this.stream.ReadByte();
                        if (logFullException)
                        {
                            RfcTrace.WriteText("CancelableStream.ReadByte() returned {0}", lReadBytes);
                        }

                        return lReadBytes;
                    }
                    catch (IOException lException)
                    {
                        if (lException.InnerException is SocketException
                            && IsTimeout((SocketException)lException.InnerException))
                        {
                            if (this.control.cancelManager.IsCanceled())
                            {
                                throw new RfcCommunicationCanceledException("This call was canceled.");
                            }

                            this.TraceTimeoutException(lException, ref logFullException);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                this.socketTimeoutCounter = 0;
            }
        }

        // Mono reports an expired receive timeout as WouldBlock
        private static bool IsTimeout(SocketException e)
        {
            return e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock;
        }

        /// <summary>
        /// Read a block but not in a blocking way.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        internal int ReadNonBlocking(byte[] buffer, int offset, int count)
        {
            // A 1 ms timeout turns the read into a short poll. The caller's timeout is restored in
            // finally, so it survives an exception.
            int lReadTimeout = this.stream.ReadTimeout;
            this.stream.ReadTimeout = 1;
            try
            {
                return this.stream.Read(buffer, offset, count);
            }
            catch (IOException)
            {
                // Any IOException, not only a timeout, is reported as 0 bytes. A result of 0
                // therefore cannot tell "no data yet" apart from a failure.
                return 0;
            }
            finally
            {
                this.stream.ReadTimeout = lReadTimeout;
            }
        }

        /// <summary>
        /// Read a byte but not in a blocking way.
        /// </summary>
        /// <returns>Read value.</returns>
        internal int ReadByteNonBlocking()
        {
            // Same temporary 1 ms timeout as ReadNonBlocking. Here "nothing available" and any
            // IOException both map to -1, the same value as end of stream.
            int lReadTimeout = this.stream.ReadTimeout;
            this.stream.ReadTimeout = 1;
            try
            {
                return this.stream.ReadByte();
            }
            catch (IOException)
            {
                return -1;
            }
            finally
            {
                this.stream.ReadTimeout = lReadTimeout;
            }
        }

        /// <summary>
        /// Trace exceptions caused by reading timeouts (UIF).
        /// </summary>
        /// <param name="lException"><see cref="IOException" /> to check.</param>
        /// <param name="logFullTrace">True in case full trace must be logged.</param>
        private void TraceTimeoutException(IOException lException, ref bool logFullTrace)
        {
            // Timeouts are counted only while tracing is on. On the 10th timeout (counter >= 10)
            // one summary and the exception are logged, and tracing is switched off for the rest
            // of this read.
            if (logFullTrace)
            {
                // Limited number of logged messages
                if (++this.socketTimeoutCounter >= socketTimeoutTraceThreshold)
                {
                    RfcTrace.LogInfo("Timeout ({0}ms) occurred {1} times during a read operation (subsequent timeouts of this particular read operation are not traced)", this.stream.ReadTimeout, this.socketTimeoutCounter);
                    RfcTrace.LogError(lException);
                    logFullTrace = false;
                }
            }
        }

        /// <summary>
        /// Seek within stream.
        /// </summary>
        /// <param name="offset">Offset of stream.</param>
        /// <param name="origin">Origin of search.</param>
        /// <returns>Position of stream.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.stream.Seek(offset, origin);
        }

        /// <summary>
        /// Set length of stream.
        /// </summary>
        /// <param name="value">Length.</param>
        public override void SetLength(long value)
        {
            this.stream.SetLength(value);
        }

        /// <summary>
        /// Write stream.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="offset">Buffer's offset.</param>
        /// <param name="count">Count to write.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Write a byte.
        /// </summary>
        /// <param name="value">Value to write.</param>
        public override void WriteByte(byte value)
        {
            this.stream.WriteByte(value);
        }
    }
}
