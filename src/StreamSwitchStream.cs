/*
 * Exposes one Stream that forwards every call to one of two inner streams, chosen by
 * ActivateNormalStream or ActivateCancelableStream; construction starts on the normal stream.
 * Reads also honour Blocking. When it is false, a CancelableStream is read through its
 * non-blocking methods. Any other stream gets a 1 ms read timeout for that call, and a resulting
 * IOException becomes "no data". Writes, flushes, seeks and async calls always go to whichever
 * stream is active at that moment, so switching also changes which stream Close and the timeout
 * properties act on.
 */
using System;
using System.IO;

namespace SAP.Middleware.Connector {
    internal class StreamSwitchStream : Stream {
        /// <summary>
        /// Both inner streams are fixed at construction; only activeStream changes afterwards.
        /// </summary>
        private readonly System.IO.Stream streamNormal;
        private readonly System.IO.Stream cancelableStream;

        // other reference decides about state of Stream
        private System.IO.Stream activeStream;

        // switches if no connection or only timeout
        private bool blocking = true;

        public StreamSwitchStream(System.IO.Stream streamNormal, System.IO.Stream streamSuppressed) {
            this.streamNormal = streamNormal;
            this.cancelableStream = streamSuppressed;
            // start with normal internal stream
            ActivateNormalStream();
        }

        /// <summary>
        /// Affects only Read and ReadByte. When false, reads return quickly instead of waiting for
        /// data.
        /// </summary>
        internal bool Blocking {
            get {
                return blocking;
            }
            set {
                blocking = value;
            }
        }

        internal void ActivateNormalStream() {
            activeStream = streamNormal;
        }

        internal void ActivateCancelableStream() {
            activeStream = cancelableStream;
        }

        // interesting part, on Stream start
        public override long Position {
            get {
                return activeStream.Position;
            }
            set {
                activeStream.Position = value;
            }
        }

        public override long Length {
            get {
                return activeStream.Length;
            }
        }

        public override bool CanWrite {
            get {
                return activeStream.CanWrite;
            }
        }

        public override bool CanTimeout {
            get {
                return activeStream.CanTimeout;
            }
        }

        public override bool CanSeek {
            get {
                return activeStream.CanSeek;
            }
        }

        public override bool CanRead {
            get {
                return activeStream.CanRead;
            }
        }

        public override int ReadTimeout {
            get {
                return activeStream.ReadTimeout;
            }
            set {
                activeStream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout {
            get {
                return activeStream.WriteTimeout;
            }
            set {
                activeStream.WriteTimeout = value;
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state) {
            return activeStream.BeginRead(buffer, offset, size, callback, state);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state) {
            return activeStream.BeginWrite(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Closes only the stream active at the time of the call; the inactive inner stream is not
        /// closed here.
        /// </summary>
        public override void Close() {
            activeStream.Close();
        }

        public override int EndRead(IAsyncResult asyncResult) {
            return activeStream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult) {
            activeStream.EndWrite(asyncResult);
        }

        public override void Flush() {
            activeStream.Flush();
        }

        /// <summary>
        /// When tracing is on, the blocking path logs both the request and the byte count. The
        /// timeout path logs only the request.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            bool trace = RfcUtilities.IsTraceOn(RfcTracing.IO);
            if (trace) {
                RfcTrace.WriteText("StreamSwitchStream.Read() blocking={0}, requested {1} bytes", new object[] { blocking, count });
            }
            if (blocking) {
                int result = activeStream.Read(buffer, offset, count);
                if (trace) {
                    RfcTrace.WriteText("StreamSwitchStream.Read() returned {0} bytes", new object[] { result });
                }
                return result;
            } else {
                // A CancelableStream supplies its own non-blocking read, so its ReadTimeout is
                // left untouched.
                if (activeStream is CancelableStream) {
                    int result = ((CancelableStream)activeStream).ReadNonBlocking(buffer, offset, count);
                    if (trace) {
                        RfcTrace.WriteText("StreamSwitchStream.Read() (non-blocking) returned {0} bytes", new object[] { result });
                    }
                    return result;
                }
                else {
                    // Saved so the caller's timeout is restored in finally, whether the read
                    // succeeds, times out or throws.
                    int timeout = activeStream.ReadTimeout;
                    // With a 1 ms timeout, a read with no data waiting fails almost immediately
                    // instead of blocking.
                    activeStream.ReadTimeout = 1; // SocketTimeoutException, see bug 4079508
                    try {
                        return activeStream.Read(buffer, offset, count);
                    }
                    catch (IOException) {
                        // A timed-out read surfaces as IOException. A return of 0 here therefore
                        // means no data arrived in time, not only end of stream.
                        return 0;
                    }
                    finally {
                        activeStream.ReadTimeout = timeout;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same three-way choice as Read, but signals "no data" with -1, the Stream
        /// convention for a missing byte.
        /// </summary>
        public override int ReadByte() {
            if (blocking) {
                return activeStream.ReadByte();
            } else {
                if (activeStream is CancelableStream) {
                    return ((CancelableStream)activeStream).ReadByteNonBlocking();
                }
                else {
                    int timeout = activeStream.ReadTimeout;
                    activeStream.ReadTimeout = 1; // SocketTimeoutException, see bug 4079508
                    try {
                        return activeStream.ReadByte();
                    }
                    catch (IOException) {
                        return -1;
                    }
                    finally {
                        activeStream.ReadTimeout = timeout;
                    }
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return activeStream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
            activeStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            bool trace = RfcUtilities.IsTraceOn(RfcTracing.IO);
            if (trace) {
                RfcTrace.WriteText("StreamSwitchStream.Write() sending {0} bytes", new object[] { count });
            }
            activeStream.Write(buffer, offset, count);
            if (trace) {
                RfcTrace.WriteText("StreamSwitchStream.Write() sent {0} bytes", new object[] { count });
            }
        }

        public override void WriteByte(byte value) {
            activeStream.WriteByte(value);
        }
    }
}
