using System;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Adds an internal buffer over another channel driver for Read(byte[], int) and Write;
    /// everything else is forwarded to the wrapped driver.
    /// </summary>
    internal class BufferedChannelDriver : RfcAbstractChannelDriver, IRfcTracable
    {
        private readonly RfcAbstractChannelDriver driver;

        private readonly byte[] internalBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// For reads, bytesInBuffer is how many bytes the last driver read placed in internalBuffer
        /// and position is how many of them are consumed; for writes, position is the fill level.
        /// </summary>
        private int bytesInBuffer;
        private int position;        

        public BufferedChannelDriver(RfcAbstractChannelDriver driver, RfcProgramType type)
            : base(type)
        {
            this.driver = driver;
        }      

        internal RfcAbstractChannelDriver Driver
        {
            get
            {
                return this.driver;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads into a managed copy first, then copies it to the pointer; a null pointer still
        /// consumes the bytes.
        /// </summary>
        public override unsafe int Read(byte* buffer, int count)
        {
            byte[] localBuffer = new byte[count];
            int readBytes = Read(localBuffer, count);
            if (buffer != null)
            {
                System.Runtime.InteropServices.Marshal.Copy(localBuffer, 0, (IntPtr) buffer, count);
            }
            return readBytes;
        }

        public override int Read(byte[] buffer, int count)
        {
            int readBytes = 0;
            int bytesLine = 0;
            // Bytes already fetched but not yet handed out are served first, before the wrapped
            // driver is asked for more.
            int remaining = this.bytesInBuffer - this.position;

            // Loops until the buffered bytes cover what is still requested; each pass drains the
            // buffer into the caller's array and refills it.
            while (count > remaining)
            {
                Array.Copy(this.internalBuffer, this.position, buffer, bytesLine, remaining);
                bytesLine += remaining;
                readBytes += remaining;
                count -= remaining;
                this.ResetBuffer();

                // The refill asks the wrapped driver for exactly the outstanding count, and
                // whatever it returns becomes the new amount available.
                this.bytesInBuffer = remaining = this.driver.Read(this.internalBuffer, count); ;
            }
            // Position advances by the requested count, so the next call continues right after the
            // bytes handed out here.
            Array.Copy(this.internalBuffer, this.position, buffer, bytesLine, count);
            this.position += count;
            readBytes += count;

            return readBytes;
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        public void WriteTo(RfcTrace trace)
        {
            throw new NotSupportedException();
        }

        public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            driver.ConnectAsClient(options, forRepository);
        }

        internal override void UpdateParameters(Dictionary<string, string> options)
        {
            driver.UpdateParameters(options);
        }

        internal override string ConversationID
        {
            get { return driver.ConversationID; }
        }

        internal override int Handle
        {
            get { return driver.Handle; }
        }

        internal override bool ReadFlushed
        {
            get { return driver.ReadFlushed; }
        }

        internal override IAsyncRfcIOStreamExtended GetStream()
        {
            return driver.GetStream();
        }

        internal override ulong ReceivingTime
        {
            get { return driver.ReceivingTime; }
        }

        internal override ulong SendingTime
        {
            get { return driver.SendingTime; }
        }

        internal override ulong TotalSentBytes
        {
            get { return driver.TotalSentBytes; }
        }

        internal override ulong TotalReceivedBytes
        {
            get { return driver.TotalReceivedBytes; }
        }

        public override int Accept(int timeout)
        {
            return driver.Accept(timeout);
        }

        public override void Close()
        {
            driver.Close();
        }

        public override void ConnectAsServer(string[] args)
        {
            driver.ConnectAsServer(args);
        }

        public override int ReAccept()
        {
            return driver.ReAccept();
        }

        /// <summary>
        /// The wrapped driver is flushed first, and only then are the local read bytes dropped, so
        /// leftover buffered data is never returned after a flush.
        /// </summary>
        public override void ReadFlush()
        {
            driver.ReadFlush();
            ResetBuffer();
        }

        public override void RegisterAsServer(Dictionary<string, string> options)
        {
            driver.RegisterAsServer(options);
        }

        public override int ReListen(RfcConnectionBase conn)
        {
            return driver.ReListen(conn);
        }

        public override void ResetBuffer(bool forRead)
        {
            driver.ResetBuffer(forRead);
        }

        public override unsafe void Write(byte* buffer, int count)
        {
            byte[] localBuffer = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr) buffer, localBuffer, 0, count);
            Write(localBuffer, count);
        }

        public override void Write(byte[] buffer, int count)
        {
            // Free space in internalBuffer is BUFFER_SIZE minus position; e.g. with 4096 bytes and
            // 4000 already used, 96 more fit before a send.
            int remaining = BUFFER_SIZE - this.position;
            int bufferPos = 0;

            // Each pass fills the buffer completely, passes the full buffer to the wrapped driver,
            // and then starts again from an empty buffer.
            while (count > remaining)
            {
                Array.Copy(buffer, bufferPos, this.internalBuffer, this.position, remaining);
                bytesInBuffer += remaining;
                this.position += remaining;
                bufferPos += remaining;
                count -= remaining;
                // Sends only the filled part, whose length is the position after the copy.
                driver.Write(this.internalBuffer, this.position);
                remaining = BUFFER_SIZE;
                ResetBuffer();
            }
            Array.Copy(buffer, bufferPos, this.internalBuffer, this.position, count);
            bytesInBuffer += remaining;
            this.position += count;
        }

        public override void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the partly filled buffer, then flushes the wrapped driver, then empties the local
        /// buffer; swapping the last step would drop pending data.
        /// </summary>
        public override void WriteFlush()
        {
            driver.Write(this.internalBuffer, this.position);
            driver.WriteFlush();
            ResetBuffer();
        }

        internal override void ResetRfcPerformanceCounters()
        {
            driver.ResetRfcPerformanceCounters();
        }

        private void ResetBuffer()
        {
            this.position = 0;
            this.bytesInBuffer = 0;
        }

        /// <summary>
        /// Keeps the wrapper and the wrapped driver in the same state, so code that reads either
        /// one sees the same value.
        /// </summary>
        internal override InternalState State
        {
            set
            {
                base.State = value;
                driver.State = value;
            }
        }
    }

}
