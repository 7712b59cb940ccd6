using System;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Base of the channel drivers (TCP, WebSocket, buffering, CPIC) that carry the RFC byte stream.
    /// </summary>
    internal abstract class RfcAbstractChannelDriver : IRfcIOStreamExtended
    {
        /// <summary>
        /// Kind of program on this end of the channel. The CPIC types come before NiCpicLoopback,
        /// the HTTP and WebSocket types after it: a server connection of a type below
        /// NiCpicLoopback accepts only ABAP callers.
        /// </summary>
        internal enum RfcProgramType
        {
            CpicClient,
            CpicServerStarted,
            CpicServerRegistered,
            EXTERNAL_SERVER,
            NiCpicLoopback,
            HTTPClient,
            HTSPClient,
            WEBSOCKET,
            WEBSOCKET_SERVER
        }

        /// <summary>
        /// State of the stream. The drivers name the same state in several ways; names that mean
        /// one state share one value, so that TcpDriver switches its streams on all of them.
        /// </summary>
        internal enum InternalState
        {
            // plain stream, short reads allowed (connect and HTTP handshake)
            INITIAL,
            INITIAL_HANDSHAKE = INITIAL,
            Closed = INITIAL,
            CONNECTING = INITIAL,
            // exact-count stream, cancelable
            CONNECTED,
            Open = CONNECTED,
            ACTIVE = CONNECTED,
            // exact-count stream, not cancelable
            CLOSING,
            DISCONNECTED = CLOSING,
            // plain stream
            FIRST_INBOUND_SESSION
        }

        internal const int BUFFER_SIZE = 4096;
        internal const int RFC_OK = 0;

        // WebSocket frame header values (RFC 6455)
        internal const byte FIN = 0x80;
        internal const byte OPCODE_BINARY = 0x2;
        internal const byte OPCODE_CLOSE = 0x8;
        internal const byte OPCODE_PING = 0x9;
        internal const byte OPCODE_PONG = 0xA;
        internal const byte PAYLOAD_LEN_MEDIUM = 126;
        internal const byte PAYLOAD_LEN_LARGE = 127;

        /// <summary>
        /// Range of RFC protocol versions announced in the WebSocket handshake.
        /// </summary>
        internal static readonly int theCurMinRfcType = RFCHEADER.VERSION_3;
        internal static readonly int theCurMaxRfcType = RFCHEADER.VERSION_3;

        private const uint DEFAULT_CLIENT_CONNECT_TIMEOUT = 60; // seconds
        private static uint clientConnectTimeout = DEFAULT_CLIENT_CONNECT_TIMEOUT * 1000;

        private readonly RfcProgramType rfcProgType;

        protected RfcAbstractChannelDriver(RfcProgramType type)
        {
            this.rfcProgType = type;
        }

        /// <summary>
        /// Client connect timeout in milliseconds.
        /// </summary>
        internal static uint GetClientConnectTimeout()
        {
            return clientConnectTimeout;
        }

        /// <summary>
        /// Sets the client connect timeout in seconds.
        /// </summary>
        internal static void SetClientConnectTimeout(uint seconds)
        {
            clientConnectTimeout = seconds * 1000;
        }

        internal RfcProgramType RfcProgType
        {
            get
            {
                return this.rfcProgType;
            }
        }

        internal virtual InternalState State { get; set; }

        #region connection
        public abstract void ConnectAsClient(Dictionary<string, string> options, bool forRepository);

        public virtual void ConnectAsServer(string[] args)
        {
            throw new NotSupportedException();
        }

        public virtual void RegisterAsServer(Dictionary<string, string> options)
        {
            throw new NotSupportedException();
        }

        public virtual int Accept(int timeout)
        {
            throw new NotSupportedException();
        }

        public virtual int ReAccept()
        {
            throw new NotSupportedException();
        }

        public virtual int ReListen(RfcConnectionBase conn)
        {
            throw new NotSupportedException();
        }

        public abstract void Close();

        internal virtual void UpdateParameters(Dictionary<string, string> options)
        {
        }

        internal abstract string ConversationID { get; }

        internal abstract int Handle { get; }

        internal abstract bool ReadFlushed { get; }

        internal virtual IAsyncRfcIOStreamExtended GetStream()
        {
            throw new NotSupportedException();
        }

        internal virtual bool CheckByteOnStream(byte testByte)
        {
            return false;
        }

        internal virtual bool IsSncOn
        {
            get
            {
                return false;
            }
        }

        internal virtual string SncPartnerName
        {
            get
            {
                return null;
            }
        }

        internal virtual byte[] SncPartnerKey
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region IRfcIOStreamExtended
        public abstract unsafe int Read(byte* buffer, int count);

        public abstract int Read(byte[] buffer, int count);

        public virtual int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public virtual int ReadByte()
        {
            throw new NotSupportedException();
        }

        public virtual int ReadByteNonBlocking()
        {
            return -1;
        }

        public abstract void ReadFlush();

        public abstract void ResetBuffer(bool forRead);

        public abstract void Write(byte[] buffer, int count);

        public virtual unsafe void Write(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, buf, 0, count);
            this.Write(buf, count);
        }

        public virtual void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }

        public abstract void WriteFlush();
        #endregion

        #region IPerformanceCounters
        internal abstract ulong ReceivingTime { get; }

        internal abstract ulong SendingTime { get; }

        internal abstract ulong TotalReceivedBytes { get; }

        internal abstract ulong TotalSentBytes { get; }

        internal abstract void ResetRfcPerformanceCounters();
        #endregion
    }
}
