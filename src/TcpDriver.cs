using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// Driver for sockets / TCP used by RFC layer.
    /// </summary>
    internal class TcpDriver : RfcAbstractChannelDriver, IRfcTracable {
        // Flag used to convey that all TLS protocol versions should be accepted.
        internal const SslProtocols allowAllTLSProtocolVersions = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
        /// <summary>
        /// Receive timeout in milliseconds in ACTIVE, DISCONNECTED and FIRST_INBOUND_SESSION, so a
        /// blocked socket read times out at least every 500 ms.
        /// </summary>
        private const int SOCKET_CANCEL_CHECK_TIMEOUT = 500;
        private readonly RfcControl control;

        /// <summary>
        /// Set by the server constructor; for a client null until ConnectAsClient, and null again
        /// after Close.
        /// </summary>
        private TcpClient tcpSocket;
        /// <summary>
        /// Always sits directly on the socket stream, below any SslStream, so switching never
        /// touches TLS framing.
        /// </summary>
        private StreamSwitchStream switchStream;
        /// <summary>
        /// Its timing and byte counters back the performance properties; replaced by the TLS chain
        /// once TLS is set up.
        /// </summary>
        private MeasurableRfcIOStream pureNetworkStream;
        private TotalLengthRfcIOStream totalLengthStream;
        /// <summary>
        /// Used by every read and write; chosen by the State setter.
        /// </summary>
        private IAsyncRfcIOStreamExtended currentStream;

        private readonly int port;
        private readonly string host;
        private readonly bool useTLS;
        private HttpProxy proxy;
        private readonly IX509CertificateHandler certHandler;

        /// <summary>
        /// Buffer used during reListen. This is needed because of older code
        /// which just copy the RFC driver from one connection to the other
        /// without any flush/sync. <see cref="ResetBuffer(bool)"/>. Because of
        /// buffering of SSLStreams this mixed problemn occurs ny also.
        /// </summary>
        private int bufferedByte = -1;
        /// <summary>
        /// Helper to call some read code for <see cref="TcpDriver#bufferedByteAsync"/>.
        /// </summary>
        private readonly byte[] bufferedByteAsyncHelper = new byte[1];

        /// <summary>
        /// Delegate for async calls during reListen. Because of reLogon the OnPrepareNextCall
        /// AsyncCallback function is already used.
        /// </summary>
        private readonly System.AsyncCallback onProcessReListenCall = new System.AsyncCallback(OnProcessReListenCall);

        /// <summary>
        /// Constructs a TcpDriver for clients.
        /// </summary>
        /// <param name="host">Dns name or ip address of host to connect to.</param>
        /// <param name="port">The tcp-port to connect to.</param>
        /// <param name="useTLS">True to connect to an SSL/TLS port.</param>
        /// <param name="proxy">The proxy object, which manages the HTTP proxy connection.</param>
        /// <param name="control">RfcControl to control this driver.</param>
        /// <param name="type">RFC program type.</param>
        /// <param name="x509CertificateHandler">Object, which can handle events for SSL.</param>
        public TcpDriver(string host, int port, bool useTLS, HttpProxy proxy, RfcControl control, RfcProgramType type, X509CertificateHandlerClient x509CertificateHandler) : base(type) {
            this.host = host;
            this.port = port;
            this.useTLS = useTLS;
            this.proxy = proxy;
            this.control = control;
            this.certHandler = x509CertificateHandler;
        }

        /// <summary>
        /// Constructs a TcpDriver for servers.
        /// </summary>
        /// <param name="tcpClient">Accepted tcpSocket from a tcp listener.</param>
        /// <param name="useTLS">True to connect to an SSL/TLS port.</param>
        /// <param name="control">RfcControl to control this driver.</param>
        /// <param name="type">RFC program type.</param>
        /// <param name="x509CertificateHandler">Object, which can handle events for SSL.</param>
        public TcpDriver(TcpClient tcpClient, bool useTLS, RfcControl control, RfcProgramType type, X509CertificateHandlerServer x509CertificateHandler) : base(type) {
            this.tcpSocket = tcpClient;
            this.useTLS = useTLS;
            this.control = control;
            this.certHandler = x509CertificateHandler;
        }

        /// <summary>
        /// Order: TCP connect within the client connect timeout, optional proxy tunnel, optional
        /// TLS inside the tunnel, then ACTIVE, which switches to whole-count reads and the
        /// cancelable stream.
        /// </summary>
        public override void ConnectAsClient(System.Collections.Generic.Dictionary<string, string> options, bool forRepository) {
            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), new object[] { options, forRepository });
            }
            try {
                // connect to host:port
                tcpSocket = new TcpClient();
                // we need a catch both for getting connected and propagating Cancel to pending read/writes
                State = InternalState.CONNECTING;
                // On timeout the socket is closed, which also ends the pending connect.
                if (!tcpSocket.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne((int)GetClientConnectTimeout(), false)) {
                    tcpSocket.Close();
                    throw new RfcCommunicationException("Received timeout during connect to " + host + ":" + port, RfcBaseException.NCO_ERROR_TIMEOUT);
                }
                // A finished but failed connect shows only as Connected being false, since
                // EndConnect is never called.
                if (!tcpSocket.Connected) { // e.g. refused
                    tcpSocket.Close();
                    throw new RfcCommunicationException("Connect to " + host + ":" + port + " failed", RfcBaseException.NCO_ERROR_UNSPECIFIED);
                }
#pragma warning disable CA2000 // Objects should not be double wrapped.
                Stream stream = tcpSocket.GetStream();
                // HTTP Proxy, if needed
                if (proxy != null) {
                    // CONNECTING was set while pureNetworkStream was still null, so currentStream
                    // is assigned here for HttpProxy, which reads and writes through this driver.
                    currentStream = pureNetworkStream = CreateWrapperAndMeasurableStream(stream);
                    proxy.SendConnectHandshake();
                    proxy.ReadConnectResponse();
                    // Cleared so a later ConnectAsClient on this driver does not send the CONNECT
                    // request again.
                    proxy = null; // not used again.
                }
                // TLS wraps the raw socket stream, so its handshake runs inside the proxy tunnel.
                if (useTLS) {
                    pureNetworkStream = CreateWrapperAndMeasurableStream(CreateSSLStream(stream));
                }
                else {
                    pureNetworkStream = CreateWrapperAndMeasurableStream(switchStream = new StreamSwitchStream(stream, new CancelableStream(stream, control)));
                }
#pragma warning restore CA2000 // Objects should not be double wrapped.
                // Must exist before ACTIVE is set, because the ACTIVE case makes it currentStream.
                totalLengthStream = new TotalLengthRfcIOStream(pureNetworkStream);
                State = InternalState.ACTIVE;
            }
            catch (Exception ex) {
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
                throw;
            }
            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
            }
        }

        private static MeasurableRfcIOStream CreateWrapperAndMeasurableStream(Stream underlyingStream) {
            return new MeasurableRfcIOStream(new StreamToRfcIOStreamWrapper(underlyingStream));
        }

        /// <summary>
        /// Only valid on a client-constructed driver; for a server one the cast yields null. Host
        /// is the target name for the certificate check, TLS 1.0 to 1.3 are offered and revocation
        /// is checked.
        /// </summary>
        private SslStream CreateSSLStream(Stream underlyingStream) {
            X509CertificateHandlerClient certHandlerClient = certHandler as X509CertificateHandlerClient;
            switchStream = new StreamSwitchStream(underlyingStream, new CancelableStream(underlyingStream, control));
#pragma warning disable CA2000 // need the sslStream as standalone result object
            SslStream sslStream = new SslStream(switchStream, false, certHandlerClient.GetRemoteCertificateValidationCallback(), certHandlerClient.GetLocalCertificateSelectionCallback());
#pragma warning restore CA2000
            sslStream.AuthenticateAsClient(host, certHandlerClient.GetLocalX509Certificates(), allowAllTLSProtocolVersions, true);
            return sslStream;
        }

        private SslStream CreateServersideSSLStream(Stream underlyingStream) {
            SslStream sslStream = null;
            X509CertificateHandlerServer certHandlerServer = certHandler as X509CertificateHandlerServer;
            bool trace = RfcUtilities.IsTraceOn(control.trace, RfcTracing.WEBSOCKET);
            if (trace) { // Seems, that even TLS-Sockets can be traced with this trace pattern
                RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), new object[] { certHandlerServer, certHandlerServer.AskForClientCert });
            }
            try {
                // do different here because the RfcClientCertificate and the real server certificate are either/or
                switchStream = new StreamSwitchStream(underlyingStream, new CancelableStream(underlyingStream, control));
                sslStream = new SslStream(switchStream, false, certHandlerServer.GetRemoteCertificateValidationCallback());
                sslStream.AuthenticateAsServer(certHandlerServer.GetServerX509Certificate(), certHandlerServer.AskForClientCert, allowAllTLSProtocolVersions, true);

                // Null when the client sent no certificate; stored even then, replacing any
                // earlier value.
                control.remoteCertificate = sslStream.RemoteCertificate;
                if (trace && sslStream.RemoteCertificate != null) {
                    RfcTrace.WriteText("Received remote certificate with subject {0}", new object[] { sslStream.RemoteCertificate.Subject });
                }
                if (trace) {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                try {
                    // Authentication failures close the half-built SslStream without logging;
                    // other errors are logged; both are rethrown.
                    if (e is AuthenticationException) {
                        if (sslStream != null) {
                            sslStream.Close();
                        }
                        // set SystemId not possible
                    }
                    else {
                        RfcTrace.LogError(e);
                    }
                }
                finally {
                    if (trace) {
                        RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), e);
                    }
                }
                throw;
            }
            return sslStream;
        }

        /// <summary>
        /// Can be called repeatedly: every field is null-checked or simply cleared.
        /// </summary>
        public override void Close() {
            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), new object[] { this.State });
            }
            try {
                State = InternalState.DISCONNECTED; // do this as as the first one to allow cancel in sendAndReceive calls.
                if (pureNetworkStream != null) {
                    pureNetworkStream.Close();
                    pureNetworkStream = null;
                }
                totalLengthStream = null;
                currentStream = null;
                switchStream = null; // pureNetworkStream, so already done with the close call
                if (tcpSocket != null) {
                    tcpSocket.Close();
                    tcpSocket = null;
                }
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC)) {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Builds the streams on the already accepted socket, as TLS server if configured; does
        /// nothing when control.connected is true. Always returns 0.
        /// </summary>
        public override int Accept(int timeout) {
            // early workaround for timeout connections, which where
            // already accepted, but not dispatched in the call during
            // timeout handling. Because these connections will be
            // dispatched sometime. 
            if (!control.connected) {
                bool trace = RfcUtilities.IsTraceOn(control.trace, RfcTracing.WEBSOCKET);
                if (trace) { // Seems, that even TLS-Sockets can be traced with this trace pattern
                    RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), new object[] { useTLS });
                }
                try {
                    State = InternalState.CONNECTING;
#pragma warning disable CA2000 // Objects should not be double wrapped.
                    Stream stream = tcpSocket.GetStream();
                    if (useTLS) {
                        pureNetworkStream = CreateWrapperAndMeasurableStream(CreateServersideSSLStream(stream));
                    }
                    else {
                        pureNetworkStream = CreateWrapperAndMeasurableStream(switchStream = new StreamSwitchStream(stream, new CancelableStream(stream, control)));
                    }
#pragma warning restore CA2000 // Objects should not be double wrapped.
                    totalLengthStream = new TotalLengthRfcIOStream(pureNetworkStream);
                    State = InternalState.ACTIVE;
                    if (trace) {
                        RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), 0.ToString());
                    }
                }
                catch (Exception e) {
                    if (trace) {
                        RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), e);
                    }
                    throw;
                }
            }
            return 0;
        }

        public override void ConnectAsServer(string[] args) {
            throw new NotSupportedException();
        }

        public override int ReAccept() {
            throw new NotSupportedException();
        }

        public override unsafe int Read(byte* buffer, int count) {
            byte[] buf = new byte[count]; // internal copy needed as stream Read done internal. we could do the Marshal.Copy also in it.
            // With a null buffer the bytes are consumed and dropped.
            int read = Read(buf, count);
            if (buffer != null)
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, (IntPtr)buffer, count);
            return read;
        }
        public override int Read(byte[] buffer, int count) {
            return this.Read(buffer, 0, count);
        }

        public override int Read(byte[] buffer, int offset, int count) {
            // A byte kept back by CheckByteOnStream comes first, at buffer[offset]. E.g. count 8:
            // that byte plus 7 read at offset+1 returns 8; count 1 returns without touching the
            // stream; if the stream then ends, 1 is still returned.
            if (bufferedByte >= 0) { // don't support offset for that case
                buffer[offset] = System.Convert.ToByte(bufferedByte);
                bufferedByte = -1;  // consume byte
                return count == 1 ? 1 : 1 + currentStream.Read(buffer, offset + 1, count - 1);
            } else {
                return currentStream.Read(buffer, offset, count);
            }
        }

        public override void ReadFlush() {
        }

        public override void RegisterAsServer(System.Collections.Generic.Dictionary<string, string> options) {
            throw new NotSupportedException();
        }

        public override int ReListen(RfcConnectionBase conn) {
            throw new NotSupportedException();
        }

        internal static void OnProcessReListenCall(IAsyncResult result) {
            throw new NotSupportedException();
        }

        public override void ResetBuffer(bool forRead) {
            currentStream.ResetBuffer(forRead);
        }

        public override unsafe void Write(byte* buffer, int count) {
            byte[] buf = new byte[count]; // internal copy needed as stream Read done internal. we could do the Marshal.Copy also in it.
            // buffer must hold at least count bytes; they are copied before writing.
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, buf, 0, count);
            this.Write(buf, count);
        }

        public override void Write(byte[] buffer, int count) {
            bool trace = RfcUtilities.IsTraceOn(RfcTracing.IO);
            if (trace) {
                RfcTrace.WriteText("TcpDriver.Write() sending {0} bytes", new object[] { count });
            }
            currentStream.Write(buffer, count);
            if (trace) {
                RfcTrace.WriteText("TcpDriver.Write() sent {0} bytes", new object[] { count });
            }
        }

        public override void WriteByte(byte b) {
            currentStream.WriteByte(b);
        }

        public override void WriteFlush() {
            currentStream.WriteFlush();
        }

        public void WriteTo(RfcTrace trace) {
            throw new NotSupportedException();
        }

#pragma warning disable CS0114
        public override int ReadByte() // used by earlier versions. no buffering needed for this kind of synchronous Connect/ReListen interruption.
#pragma warning restore CS0114
        {
            // A byte kept back by CheckByteOnStream is returned before any socket read.
            if (bufferedByte >= 0) {
                int result = bufferedByte;
                bufferedByte = -1;
                return result;
            } else {
                return currentStream.ReadByte();
            }
        }

        // IRFCTrace start
        internal override string ConversationID {
            get {
                // Derived from the TcpClient's hash code, which is not guaranteed unique; null
                // when there is no socket.
                return tcpSocket != null ? tcpSocket.GetHashCode().ToString() : null;
            }
        }
        // IRFCTrace end

        internal override int Handle {
            get {
                // 0 means no socket.
                return tcpSocket != null ? (int)tcpSocket.Client.Handle : 0;
            }
        }

        internal override IAsyncRfcIOStreamExtended GetStream() {
            return currentStream;
        }

        internal override bool ReadFlushed {
            get {
                throw new NotSupportedException();
            }
        }

        #region IPerformanceCounters
        /// <summary>
        /// These counters need pureNetworkStream, so they only work between connecting and Close.
        /// </summary>
        internal override ulong ReceivingTime {
            get {
                return pureNetworkStream.ReceivingTime;
            }
        }

        internal override ulong SendingTime {
            get {
                return pureNetworkStream.SendingTime;
            }
        }

        internal override ulong TotalReceivedBytes {
            get {
                return pureNetworkStream.TotalReceivedBytes;
            }
        }

        internal override ulong TotalSentBytes {
            get {
                return pureNetworkStream.TotalSentBytes;
            }
        }

        internal override void ResetRfcPerformanceCounters() {
            pureNetworkStream.ResetRfcPerformanceCounters();
        }
        #endregion

        // allow stream switching depending on currentState, cannot be set in constructor because of HttpProxy. 
        internal override InternalState State {
            // Each state picks the read stream, the switch stream side and the receive timeout.
            // CONNECTING uses the measured stream without length checks, the normal side and the
            // connect timeout, so handshakes can block; ACTIVE uses whole-count reads, the
            // cancelable side and 500 ms.
            set {
                base.State = value;
                switch (value) {
                case InternalState.ACTIVE:
                    currentStream = totalLengthStream;
                    if (switchStream != null) {
                        switchStream.ActivateCancelableStream();
                    }
                    // ACTIVE and FIRST_INBOUND_SESSION require a socket; unlike the other cases
                    // there is no null check.
                    tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                    break;
                case InternalState.CONNECTING:
                    currentStream = pureNetworkStream;
                    if (switchStream != null) {
                        switchStream.ActivateNormalStream();
                    }
                    if (tcpSocket != null) {
                        tcpSocket.ReceiveTimeout = (int)GetClientConnectTimeout();
                    }
                    break;
                case InternalState.DISCONNECTED:
                    // Close sets this state before clearing the streams, so currentStream briefly
                    // still points at the old chain.
                    currentStream = totalLengthStream;
                    if (switchStream != null) {
                        switchStream.ActivateNormalStream();
                    }
                    if (tcpSocket != null) {
                        tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                    }
                    break;
                case InternalState.FIRST_INBOUND_SESSION:
                    currentStream = pureNetworkStream;
                    if (switchStream != null) {
                        switchStream.ActivateNormalStream();
                    }
                    tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                    break;
                default:
                    break;
                }
            }
        }

        /// <summary>
        /// Peeks at one byte without blocking, only in ACTIVE. A byte whose low four bits equal
        /// testByte is consumed and gives true; any other byte is kept in bufferedByte for the next
        /// read. Nothing is probed while a byte is already kept.
        /// </summary>
        internal override bool CheckByteOnStream(byte testByte) {
            bool trace = RfcUtilities.IsTraceOn(control.trace, RfcTracing.RFC);
            if (trace) {
                RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), new object[] { testByte });
            }
            bool result = false;
            if (this.State == InternalState.ACTIVE) {
                try {
                    if (bufferedByte < 0) { // else special handling needed. 
                        // read only a byte the socket already holds: a timed-out read through an SslStream leaves it at end of stream
                        int probe = tcpSocket.Client.Poll(0, SelectMode.SelectRead) && tcpSocket.Available > 0 ? currentStream.ReadByte() : -1;
                        // -1 means nothing was waiting or the stream ended; nothing is kept and
                        // the result stays false.
                        if (probe >= 0) {
                            // The high four bits are ignored, so 0x35 and 0x05 both match testByte
                            // 5.
                            if ((probe & 0x0F) == testByte) {
                                result = true;
                            } else {
                                bufferedByte = probe;
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    if (trace) {
                        RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                    }
                    throw;
                }
            }
            if (trace) {
                RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), result.ToString());
            }
            return result;
        }
    }
}
