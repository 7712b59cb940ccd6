/*
 * Adapts a FileStream to the IRfcIOStream interface so RFC bytes can be written to a newly created
 * file or read back from an existing one. Each instance is opened for exactly one direction. The
 * pointer overloads copy through a temporary managed array into the byte-array overloads.
 * WriteFlush is the only hook that does any work.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// RFC byte stream kept in a file instead of a network channel. Connection and function code
    /// skip the end-of-message handling for it.
    /// </summary>
    internal class RfcFileStream : IRfcIOStream
    {
        private readonly FileStream file;

        internal RfcFileStream(string path, bool forRead)
        {
            file = forRead ? new FileStream(path, FileMode.Open, FileAccess.Read) : new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public int Read(byte[] buffer, int count)
        {
            int read = 0, n;
            // FileStream.Read may return fewer bytes than asked, so the loop keeps reading until
            // count bytes arrive or Read returns 0 at end of file; a return below count therefore
            // means the file ended.
            while (read < count && (n = file.Read(buffer, read, count - read)) > 0)
                read += n;
            return read;
        }

        public unsafe int Read(byte* buffer, int count)
        {
            // The array is sized for count even when the file holds fewer bytes, and only the
            // bytes actually read are copied out.
            byte[] buf = new byte[count];
            int read = Read(buf, count);
            // With a null pointer the bytes are still consumed from the file but discarded, which
            // skips forward by up to count bytes.
            if (buffer != null)
                Marshal.Copy(buf, 0, (IntPtr)buffer, read);
            return read;
        }

        public void Write(byte[] buffer, int count)
        {
            file.Write(buffer, 0, count);
        }

        public unsafe void Write(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            Marshal.Copy((IntPtr)buffer, buf, 0, count);
            Write(buf, count);
        }

        public void ReadFlush()
        {
        }

        public void ResetBuffer(bool forRead)
        {
        }

        public void WriteFlush()
        {
            file.Flush();
        }

        internal void Close()
        {
            file.Close();
        }
    }
}
