using System;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Internal class to buffer channel.
    /// </summary>
    internal partial class BufferedChannelDriver : RfcAbstractChannelDriver
    {
        /// <summary>
        /// Internal driver.
        /// </summary>
        private readonly RfcAbstractChannelDriver driver;

        /// <summary>
        /// Buffer.
        /// </summary>
        private readonly byte[] internalBuffer = new byte[BUFFER_SIZE];

        /// <summary>
        /// Bytes in buffer.
        /// </summary>
        private int bytesInBuffer;

        /// <summary>
        /// Current position.
        /// </summary>
        private int position;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="driver">Internal driver.</param>
        /// <param name="type">Program type.</param>
        public BufferedChannelDriver(RfcAbstractChannelDriver driver, RfcProgramType type)
            : base(type)
        {
            // Connection, timing and state calls are passed straight to this driver. Only Read and
            // Write go through the local buffer.
            this.driver = driver;
        }

        /// <summary>
        /// Gets the driver.
        /// </summary>
        internal RfcAbstractChannelDriver Driver
        {
            get
            {
                return this.driver;
            }
        }

        /// <summary>
        /// Read a stream.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public override unsafe int Read(byte* buffer, int count)
        {
            // Read goes through a temporary array. All count bytes are copied to the pointer even
            // if fewer were read, and with a null pointer the data is dropped.
            byte[] lBufferCopy = new byte[count];
            int result = this.Read(lBufferCopy, count);
            if (buffer != null)
                System.Runtime.InteropServices.Marshal.Copy(lBufferCopy, 0, (IntPtr)buffer, count);
            return result;
        }

        /// <summary>
        /// Read a stream.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public override int Read(byte[] buffer, int count)
        {
            int result = 0, lBufferOffset = 0;
            // Unread bytes still held from the last fill of the shared buffer.
            int lBytesToCopy = this.bytesInBuffer - this.position;
            // The buffer is drained, then refilled asking the driver only for what is still
            // missing. Example: 10 bytes buffered, position 4, count 20 copies 6 and requests 14.
            while (count > lBytesToCopy)
            {
                Array.Copy(this.internalBuffer, this.position, buffer, lBufferOffset, lBytesToCopy);
                lBufferOffset += lBytesToCopy;
                result += lBytesToCopy;
                count -= lBytesToCopy;
                this.ResetBuffer();
                this.bytesInBuffer = lBytesToCopy = this.driver.Read(this.internalBuffer, Math.Min(count, BUFFER_SIZE));
                // A WebSocket driver returns 0 for a control frame; any other driver only at end of stream.
                if (lBytesToCopy == 0 && !(this.driver is WebSocketDriver))
                    throw new RfcCommunicationException("read: end of stream reached", RfcBaseException.NCO_INVALID_PROTOCOL);
            }

            // The final part fits inside what is buffered, so position moves forward and the rest
            // stays available for the next Read.
            Array.Copy(this.internalBuffer, this.position, buffer, lBufferOffset, count);
            this.position += count;
            result += count;
            return result;
        }

        /// <summary>
        /// Connect as client.
        /// </summary>
        /// <param name="options">Client options.</param>
        /// <param name="forRepository">Connection for repository.</param>
        public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            this.driver.ConnectAsClient(options, forRepository);
        }

        /// <summary>
        /// Update parameters.
        /// </summary>
        /// <param name="options">Options to change.</param>
        internal override void UpdateParameters(Dictionary<string, string> options)
        {
            this.driver.UpdateParameters(options);
        }

        /// <summary>
        /// Conversation ID.
        /// </summary>
        internal override string ConversationID
        {
            get
            {
                return this.driver.ConversationID;
            }
        }

        /// <summary>
        /// Handle.
        /// </summary>
        internal override int Handle
        {
            get
            {
                return this.driver.Handle;
            }
        }

        /// <summary>
        /// Whether read flushed.
        /// </summary>
        internal override bool ReadFlushed
        {
            get
            {
                return this.driver.ReadFlushed;
            }
        }

        /// <summary>
        /// Get stream.
        /// </summary>
        /// <returns>Asynchronous stream.</returns>
        internal override IAsyncRfcIOStreamExtended GetStream()
        {
            return this.driver.GetStream();
        }

        /// <summary>
        /// Reception time.
        /// </summary>
        internal override ulong ReceivingTime
        {
            get
            {
                return this.driver.ReceivingTime;
            }
        }

        /// <summary>
        /// Sending time.
        /// </summary>
        internal override ulong SendingTime
        {
            get
            {
                return this.driver.SendingTime;
            }
        }

        /// <summary>
        /// Total sent bytes.
        /// </summary>
        internal override ulong TotalSentBytes
        {
            get
            {
                return this.driver.TotalSentBytes;
            }
        }

        /// <summary>
        /// Total received bytes.
        /// </summary>
        internal override ulong TotalReceivedBytes
        {
            get
            {
                return this.driver.TotalReceivedBytes;
            }
        }

        /// <summary>
        /// Accept.
        /// </summary>
        /// <param name="timeout">Timeout in millisecond.</param>
        /// <returns>Acception handle.</returns>
        public override int Accept(int timeout)
        {
            return this.driver.Accept(timeout);
        }

        /// <summary>
        /// Close.
        /// </summary>
        public override void Close()
        {
            this.driver.Close();
        }

        /// <summary>
        /// Connect to a server.
        /// </summary>
        /// <param name="args">Parameters to pass.</param>
        public override void ConnectAsServer(string[] args)
        {
            this.driver.ConnectAsServer(args);
        }

        /// <summary>
        /// Re-accept.
        /// </summary>
        /// <returns>Acception handle.</returns>
        public override int ReAccept()
        {
            return this.driver.ReAccept();
        }

        /// <summary>
        /// Read flush.
        /// </summary>
        public override void ReadFlush()
        {
            // The underlying driver flushes first, then any locally buffered unread bytes are
            // discarded.
            this.driver.ReadFlush();
            this.ResetBuffer();
        }

        /// <summary>
        /// Register as a server.
        /// </summary>
        /// <param name="options">Additional options.</param>
        public override void RegisterAsServer(Dictionary<string, string> options)
        {
            this.driver.RegisterAsServer(options);
        }

        /// <summary>
        /// Listen.
        /// </summary>
        /// <param name="conn">Connection instance.</param>
        /// <returns>Result of the underlying driver.</returns>
        public override int ReListen(RfcConnectionBase conn)
        {
            return this.driver.ReListen(conn);
        }

        /// <summary>
        /// Reset buffer.
        /// </summary>
        /// <param name="forRead">If true then reset read buffer, otherwise reset write buffer.</param>
        public override void ResetBuffer(bool forRead)
        {
            this.driver.ResetBuffer(forRead);
        }

        /// <summary>
        /// Write data.
        /// </summary>
        /// <param name="buffer">Buffer pointer to write.</param>
        /// <param name="count">Count to write.</param>
        public override unsafe void Write(byte* buffer, int count)
        {
            // Unmanaged input is copied into a managed array first, so buffering works the same as
            // for the array overload.
            byte[] lBufferCopy = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, lBufferCopy, 0, count);
            this.Write(lBufferCopy, count);
        }

        /// <summary>
        /// Write data.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="count">Count to write.</param>
        public override void Write(byte[] buffer, int count)
        {
            // Free space left in the buffer. Once the buffer is full it is sent to the driver and
            // refilled from position 0.
            int lBytesToCopy = RfcAbstractChannelDriver.BUFFER_SIZE - this.position;
            int lBufferOffset = 0;

            while (count > lBytesToCopy)
            {
                Array.Copy(buffer, lBufferOffset, this.internalBuffer, this.position, lBytesToCopy);
                this.bytesInBuffer += lBytesToCopy;
                this.position = position + lBytesToCopy;
                lBufferOffset = lBufferOffset + lBytesToCopy;
                count = count - lBytesToCopy;
                // position equals the number of bytes filled, so only filled bytes are sent.
                this.driver.Write(this.internalBuffer, this.position);
                lBytesToCopy = RfcAbstractChannelDriver.BUFFER_SIZE;
                this.ResetBuffer();
            }

            // The remaining bytes fit in the buffer and stay there until a later overflow or
            // WriteFlush sends them.
            Array.Copy(buffer, lBufferOffset, this.internalBuffer, this.position, count);
            this.bytesInBuffer += lBytesToCopy;
            this.position += count;
        }

        /// <summary>
        /// Write flush.
        /// </summary>
        public override void WriteFlush()
        {
            // Buffered bytes (position many, possibly 0) are handed on before the driver's own
            // flush, so they reach the wire in order.
            this.driver.Write(this.internalBuffer, this.position);
            this.driver.WriteFlush();
            // Reading and writing share one buffer and position. Resetting here lets a following
            // Read start from an empty buffer.
            this.ResetBuffer();
        }

        /// <summary>
        /// Reset RFC performance counters.
        /// </summary>
        internal override void ResetRfcPerformanceCounters()
        {
            this.driver.ResetRfcPerformanceCounters();
        }

        /// <summary>
        /// Reset internal buffer.
        /// </summary>
        private void ResetBuffer()
        {
            this.position = 0;
            this.bytesInBuffer = 0;
        }

        /// <summary>
        /// Internal state.
        /// </summary>
        internal override InternalState State
        {
            // The state is kept both here and in the wrapped driver so both see the same value.
            set
            {
                base.State = value;
                this.driver.State = value;
            }
        }
    }
}
