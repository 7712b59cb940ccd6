/*
 * Adapts a .NET Stream to IAsyncRfcIOStreamExtended. Reads, writes, async begin/end calls and
 * flushes are forwarded to the wrapped stream. Pointer-based Write and ReadFlush throw
 * NotSupportedException, and ReadByteNonBlocking reports no data. isClosed records that Close was
 * called.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// Simple implementation of an interface which is used inside this assembly.
    /// This implementation wraps the functionality of a .Net Stream.
    /// </summary>
    internal class StreamToRfcIOStreamWrapper : IAsyncRfcIOStreamExtended {
        private bool isClosed;
        private readonly Stream internalStream;

        internal StreamToRfcIOStreamWrapper(Stream internalStream) {
            this.internalStream = internalStream;
            isClosed = false;
        }

        /// <summary>
        /// isClosed is set in finally, so IsClosed reports true even if closing the inner stream
        /// throws.
        /// </summary>
        public unsafe void Close() {
            try {
                internalStream.Close();
            }
            finally {
                isClosed = true;
            }
        }

        /// <summary>
        /// Reads into a temporary managed array and then copies it to the pointer. When buffer is
        /// null, the bytes are still consumed from the stream but discarded.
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

        public int Read(byte[] buffer, int offset, int count) {
            return internalStream.Read(buffer, offset, count);
        }

        public int ReadByte() {
            return internalStream.ReadByte();
        }

        /// <summary>
        /// The wrapped Stream has no non-blocking read here, so this always answers -1, meaning no
        /// byte available.
        /// </summary>
        public int ReadByteNonBlocking() {
            return -1;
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
            return isClosed;
        }

        public void ReadFlush() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// There is no read buffer to reset; only the write side is flushed to the inner stream.
        /// </summary>
        public void ResetBuffer(bool forRead) {
            if (!forRead) {
                internalStream.Flush();
            }
        }

        public unsafe void Write(byte* buffer, int count) {
            throw new NotSupportedException();
        }

        public void Write(byte[] buffer, int count) {
            internalStream.Write(buffer, 0, count);
        }

        public void WriteByte(byte value) {
            internalStream.WriteByte(value);
        }

        public void WriteFlush() {
            internalStream.Flush();
        }
    }
}
