/*
 * Wraps one underlying stream in two views and lets the owner pick which one serves reads and
 * writes. StreamSwitchStream forwards every member to whichever stream is active: the plain one,
 * or a CancelableStream built over it. It can also turn a read into a short poll that reports no
 * data instead of waiting. CancelableStream retries reads that fail with a socket timeout, so each
 * timeout becomes a wake-up in which the cancel flag of the RfcControl is checked and, after
 * repeated waits, one trace entry is written. TcpDriver places the switch under an SslStream and
 * flips it as its connection state changes.
 */
using System;
using System.IO;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Stream to switch the underlying cancelable and not-cancelable streams
    /// </summary>
    internal class StreamSwitchStream : Stream
    {
        /// <summary>
        /// Stream used when reads must not react to cancellation; while the normal view is active,
        /// every forwarded call goes here.
        /// </summary>
        private readonly Stream streamNormal;
        /// <summary>
        /// Cancel-aware view; when it is active, polling reads go to its ReadNonBlocking and
        /// ReadByteNonBlocking.
        /// </summary>
        private readonly Stream cancelableStream;
        /// <summary>
        /// Target of every forwarded member; only the two Activate methods set it, so a switch
        /// affects calls made after it, not a read already in progress.
        /// </summary>
        private Stream activeStream;
        /// <summary>
        /// True by default so reads wait as the active stream normally does; only Read and ReadByte
        /// look at it.
        /// </summary>
        private bool blocking = true;

        public StreamSwitchStream(Stream streamNormal, Stream streamSuppressed)
        {
            this.streamNormal = streamNormal;
            this.cancelableStream = streamSuppressed;
            // Starts on the normal view, so a freshly built switch does not cancel reads until
            // ActivateCancelableStream is called.
            ActivateNormalStream();
        }

        /// <summary>
        /// If set to false, unblocking Read-Operations shall be executed
        /// </summary>
        internal bool Blocking
        {
            get { return blocking; }
            set { blocking = value; }
        }

        /// <summary>
        /// Activates the normal stream for future operations
        /// </summary>
        internal void ActivateNormalStream()
        {
            activeStream = streamNormal;
        }

        /// <summary>
        /// Activates the cancelable stream for future operations
        /// </summary>
        internal void ActivateCancelableStream()
        {
            activeStream = cancelableStream;
        }

        public override long Position
        {
            get
            {
                return activeStream.Position;
            }
            set
            {
                activeStream.Position = value;
            }
        }

        public override long Length
        {
            get
            {
                return activeStream.Length;
            }
        }

        public override bool CanWrite
        {
            get { return activeStream.CanWrite; }
        }

        public override bool CanTimeout
        {
            get { return activeStream.CanTimeout; }
        }

        public override bool CanSeek
        {
            get { return activeStream.CanSeek; }
        }

        public override bool CanRead
        {
            get { return activeStream.CanRead; }
        }

        public override int ReadTimeout
        {
            get
            {
                return activeStream.ReadTimeout;
            }
            set
            {
                activeStream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return activeStream.WriteTimeout;
            }
            set
            {
                activeStream.WriteTimeout = value;
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return activeStream.BeginRead(buffer, offset, size, callback, state);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return activeStream.BeginWrite(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Closes only the active view; when both views wrap the same stream, as in TcpDriver,
        /// either choice closes that shared stream.
        /// </summary>
        public override void Close()
        {
            activeStream.Close();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return activeStream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            activeStream.EndWrite(asyncResult);
        }

        public override void Flush()
        {
            activeStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The polling path follows when blocking is false: a CancelableStream polls itself,
            // and any other stream is polled here with a 1 ms read timeout.
            if (blocking)
                return activeStream.Read(buffer, offset, count);
            if (activeStream is CancelableStream)
                return ((CancelableStream)activeStream).ReadNonBlocking(buffer, offset, count);
            // Remembers the caller's timeout so the finally block restores it even when the read
            // throws; otherwise the 1 ms would stay on the stream for later blocking reads.
            int timeout = activeStream.ReadTimeout;
            activeStream.ReadTimeout = 1;
            try
            {
                return activeStream.Read(buffer, offset, count);
            }
            catch (IOException)
            {
                // Any IOException, including a 1 ms timeout, is reported as 0 bytes read, so in
                // this mode 0 can mean either no data yet or end of stream.
                return 0;
            }
            finally
            {
                activeStream.ReadTimeout = timeout;
            }

        }

        public override int ReadByte()
        {
            if (blocking)
                return activeStream.ReadByte();
            if (activeStream is CancelableStream)
                return ((CancelableStream)activeStream).ReadByteNonBlocking();
            int timeout = activeStream.ReadTimeout;
            activeStream.ReadTimeout = 1;
            try
            {
                return activeStream.ReadByte();
            }
            catch (IOException)
            {
                // Here -1 stands both for no byte within 1 ms and for end of stream.
                return -1;
            }
            finally
            {
                activeStream.ReadTimeout = timeout;
            }


        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return activeStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            activeStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            activeStream.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            activeStream.WriteByte(value);
        }
    }

    /// <summary>
    /// Class for checking the status of a read operation during a longer running Stream.Read-operation
    /// </summary>
    internal class CancelableStream : Stream
    {
        /// <summary>
        /// Compared with socketTimeoutCounter; with TcpDriver's 500 ms receive timeout, 10 timeouts
        /// is about 5 seconds of waiting in one read.
        /// </summary>
        private const uint socketTimeoutTraceThreshold = 10; //10 times timeout before logging this case
        /// <summary>
        /// Counts timeouts within the current Read or ReadByte call; the finally blocks reset it to
        /// 0 after every call, whether the call returns or throws.
        /// </summary>
        private uint socketTimeoutCounter;
        /// <summary>
        /// Supplies the trace level and the cancel manager that is checked on every timeout.
        /// </summary>
        private readonly RfcControl control;
        private readonly Stream stream;

        public CancelableStream(Stream stream, RfcControl control)
        {
            this.stream = stream;
            this.control = control;
        }

        public override long Position
        {
            get
            {
                return stream.Position;
            }
            set
            {
                stream.Position = value;
            }
        }

        public override long Length
        {
            get
            {
                return stream.Length;
            }
        }

        public override bool CanWrite
        {
            get { return stream.CanWrite; }
        }

        public override bool CanTimeout
        {
            get { return stream.CanTimeout; }
        }

        public override bool CanSeek
        {
            get { return stream.CanSeek; }
        }

        public override bool CanRead
        {
            get { return stream.CanRead; }
        }

        public override int ReadTimeout
        {
            get
            {
                return stream.ReadTimeout;
            }
            set
            {
                stream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return stream.WriteTimeout;
            }
            set
            {
                stream.WriteTimeout = value;
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return stream.BeginRead(buffer, offset, size, callback, state);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return stream.BeginWrite(buffer, offset, size, callback, state);
        }

        public override void Close()
        {
            stream.Close();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return stream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            stream.EndWrite(asyncResult);
        }

        public override void Flush()
        {
            stream.Flush();
        }

        /// <summary>
        /// Waits until data arrives, but wakes each time the socket receive timeout expires, so
        /// cancellation can be noticed between waits.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {

            // Evaluated once per call; TraceTimeoutException sets it to false after its single log
            // entry, so later timeouts of this call are not traced.
            bool logFullTrace = RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API);
            try
            {
                int result;
                for (;;)
                {
                    try
                    {
                        // A successful read leaves the loop at once, including one that returns 0
                        // at end of stream.
                        result = stream.Read(buffer, offset, count);
                        break;
                    }
                    catch (IOException e)
                    {
                        // Only a socket timeout is retried; any other IOException propagates
                        // unchanged through the rethrow below.
                        if (e.InnerException is System.Net.Sockets.SocketException &&
                            (((System.Net.Sockets.SocketException)e.InnerException).SocketErrorCode == System.Net.Sockets.SocketError.TimedOut))
                        {
                            // overcome spurious SocketException raised from inside NetworkStream.Read
                            if (control.cancelManager.IsCanceled())
                            {
                                // Cancellation can only surface here, after a timeout, so a
                                // canceled read stops only once the current receive timeout
                                // expires.
                                throw new RfcCommunicationCanceledException("This call was canceled.");
                            }
                            else
                                if (logFullTrace)
                                TraceTimeoutException(e, ref logFullTrace);
                        }
                        else throw;
                    }
                }
                return result;
            }
            finally
            {
                // Reset here so the next read starts counting from zero, even after a cancel
                // exception.
                socketTimeoutCounter = 0;
            }
        }

        /// <summary>
        /// Same retry-on-timeout loop as Read, for a single byte; returns -1 at end of stream.
        /// </summary>
        public override int ReadByte()
        {
            bool logFullTrace = RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API);
            try
            {
                int result;
                for (;;)
                {
                    try
                    {
                        result = stream.ReadByte();
                        break;
                    }
                    catch (IOException e)
                    {
                        if (e.InnerException is System.Net.Sockets.SocketException &&
                            (((System.Net.Sockets.SocketException)e.InnerException).SocketErrorCode == System.Net.Sockets.SocketError.TimedOut))
                        {
                            // overcome spurious SocketException raised from inside NetworkStream.Read
                            if (control.cancelManager.IsCanceled())
                            {
                                throw new RfcCommunicationCanceledException("This call was canceled.");
                            }
                            else
                                if (logFullTrace)
                                TraceTimeoutException(e, ref logFullTrace);
                        }
                        else throw;
                    }
                }
                return result;
            }
            finally
            {
                socketTimeoutCounter = 0;
            }
        }

        /// <summary>
        /// Called by StreamSwitchStream when polling: shortens the inner stream's read timeout to 1
        /// ms so the call returns quickly, and skips the retry loop.
        /// </summary>
        internal int ReadNonBlocking(byte[] buffer, int offset, int count)
        {
            int oldTimeout = stream.ReadTimeout;
            stream.ReadTimeout = 1;
            try
            {
                return stream.Read(buffer, offset, count);
            }
            catch (IOException)
            {
                // A timed-out read, like any other IOException, counts as no data and yields 0.
                return 0;
            }
            finally
            {
                // Restores the previous timeout, such as TcpDriver's 500 ms, so the next blocking
                // read keeps its cancel-check interval.
                stream.ReadTimeout = oldTimeout;
            }
        }

        internal int ReadByteNonBlocking()
        {
            int oldTimeout = stream.ReadTimeout;
            stream.ReadTimeout = 1;
            try
            {
                return stream.ReadByte();
            }
            catch (IOException)
            {
                // Here -1 means either that no byte arrived within 1 ms or that the stream ended.
                return -1;
            }
            finally
            {
                stream.ReadTimeout = oldTimeout;
            }
        }

        /// <summary>
        /// Runs only while logFullTrace is true: each call raises the counter, and at the tenth
        /// timeout of one read it logs the timeout value, the count and the exception, then clears
        /// the caller's flag. Example: with a 500 ms timeout, a read that waits 7 seconds logs
        /// once, at about 5 seconds.
        /// </summary>
        private void TraceTimeoutException(IOException lException, ref bool logFullTrace)
        {
            if (logFullTrace && ++socketTimeoutCounter >= socketTimeoutTraceThreshold)
            {
                RfcTrace.LogInfo("Timeout ({0}ms) occurred {1} times during a read operation (subsequent timeouts of this particular read operation are not traced)",
                    stream.ReadTimeout, socketTimeoutCounter);
                RfcTrace.LogError(lException);
                logFullTrace = false;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            stream.WriteByte(value);
        }
    }
}
