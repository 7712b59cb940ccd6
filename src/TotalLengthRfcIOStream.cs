/*
 * Wraps another IAsyncRfcIOStreamExtended so that Read returns only when exactly count bytes have
 * arrived, looping over the inner stream's partial reads. If the inner stream ends first, Read
 * returns 0. All other members forward to the inner stream, except pointer-based Write and
 * ReadFlush, which throw NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// Interface increasing the Stream of RFC Messages, which means that the message was delivered complete.
    /// </summary>
    internal class TotalLengthRfcIOStream : IAsyncRfcIOStreamExtended {
        /// <summary>
        /// The wrapped stream does the actual I/O; this class only adds the read-until-complete
        /// loop.
        /// </summary>
        private readonly IAsyncRfcIOStreamExtended internalStream;

        public TotalLengthRfcIOStream(IAsyncRfcIOStreamExtended internalStream) {
            this.internalStream = internalStream;
        }

        /// <summary>
        /// The pointer overload goes through the looping Read, so it also waits for the full count;
        /// a null pointer consumes the bytes without keeping them.
        /// </summary>
        public unsafe int Read(byte* buffer, int count) {
            byte[] buf = new byte[count]; // internal copy needed as stream Read done internal. we could do the Marshal.Copy also in it.
            int read = Read(buf, count);
            if (buffer != null)
                Marshal.Copy(buf, 0, (IntPtr)buffer, count);
            return read;
        }

        public int Read(byte[] buffer, int count) {
            return this.Read(buffer, 0, count);
        }

        /// <summary>
        /// Example: count 10, with the inner stream returning 4 and then 6 bytes. After the first
        /// pass, read=4, offset advances by 4 and remaining=6. The second pass fills the rest, so
        /// read=10 and the loop ends. With count 0 the loop never runs and 0 is returned without
        /// touching the inner stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) {
            bool trace = RfcUtilities.IsTraceOn(RfcTracing.IO);
            if (trace) {
                RfcTrace.WriteText("TotalLengthRfcIOStream.Read() requested {0} bytes", new object[] { count });
            }
            int remaining = count;
            int read = 0;
            while (read != count) {
                int nextRead = internalStream.Read(buffer, offset, remaining);
                // Returning 0 discards any partial count: bytes already copied into buffer stay
                // there, but the caller sees end of stream.
                if (nextRead == 0) { // stream end
                    if (trace) {
                        RfcTrace.WriteText("TotalLengthRfcIOStream.Read() stream end reached");
                    }
                    return 0;
                }
                read += nextRead;
                offset += nextRead;
                remaining -= nextRead;
            }
            if (trace) {
                RfcTrace.WriteText("TotalLengthRfcIOStream.Read() returned {0} bytes", new object[] { read }); // gets also //logged as received
            }
            return read;
        }

        public unsafe void Write(byte* buffer, int count) {
            throw new NotSupportedException();
        }

        public void Write(byte[] buffer, int count) {
            internalStream.Write(buffer, count);
        }

        public void Close() {
            internalStream.Close();
        }

        public void WriteByte(byte value) {
            internalStream.WriteByte(value);
        }

        /// <summary>
        /// Single-byte reads need no loop and go straight to the inner stream.
        /// </summary>
        public int ReadByte() {
            return internalStream.ReadByte();
        }

        public int ReadByteNonBlocking() {
            return internalStream.ReadByteNonBlocking();
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state) {
            return internalStream.BeginRead(buffer, offset, size, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state) {
            return internalStream.BeginWrite(buffer, offset, size, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult) {
            return internalStream.EndRead(asyncResult);
        }

        public void EndWrite(IAsyncResult asyncResult) {
            internalStream.EndWrite(asyncResult);
        }

        public bool IsClosed() {
            return internalStream.IsClosed();
        }

        public void ReadFlush() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only a write reset does anything; a read reset leaves the inner stream untouched.
        /// </summary>
        public void ResetBuffer(bool forRead) {
            if (!forRead) {
                internalStream.WriteFlush();
            }
        }

        public void WriteFlush() {
            internalStream.WriteFlush();
        }
    }
}
