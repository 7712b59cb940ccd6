using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Byte stream that the RFC protocol code reads from and writes to. A null buffer in
    /// Read(byte*, int) skips the bytes.
    /// </summary>
    internal interface IRfcIOStream
    {
        unsafe int Read(byte* buffer, int count);
        int Read(byte[] buffer, int count);
        void Write(byte[] buffer, int count);
        unsafe void Write(byte* buffer, int count);
        void ReadFlush();
        void ResetBuffer(bool forRead);
        void WriteFlush();
    }

    /// <summary>
    /// Stream with the byte-wise and offset based members that the channel drivers need.
    /// </summary>
    internal interface IRfcIOStreamExtended : IRfcIOStream
    {
        void Close();
        void WriteByte(byte value);
        int Read(byte[] buffer, int offset, int count);
        int ReadByte();
        int ReadByteNonBlocking();
    }

    /// <summary>
    /// Stream that can also be read and written asynchronously.
    /// </summary>
    internal interface IAsyncRfcIOStreamExtended : IRfcIOStreamExtended
    {
        IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        int EndRead(IAsyncResult asyncResult);
        void EndWrite(IAsyncResult asyncResult);
        bool IsClosed();
    }
}
