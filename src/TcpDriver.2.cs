/*
 * Connects an RFC channel over TCP, optionally through an HTTP proxy tunnel and TLS, as a stack of
 * streams: the raw network stream, an optional SslStream over a StreamSwitchStream,
 * StreamToRfcIOStreamWrapper, MeasurableRfcIOStream for times and byte counts, and
 * TotalLengthRfcIOStream for exact-length reads. Setting State picks the current stream, flips the
 * switch between normal and cancelable reads and sets the socket receive timeout. ConnectAsClient
 * and Accept therefore set CONNECT_CLIENT before the handshake and CONNECTED after it. HttpProxy
 * sends a CONNECT request and demands a 2xx reply. CheckByteOnStream peeks one byte and keeps a
 * non-matching one in bufferedByte for the next read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// Channel-Driver to use TCP/IP, TSL and HTTP over TCP/IP
    /// </summary>
    internal class TcpDriver : RfcAbstractChannelDriver, IRfcTracable
    {
        /// <summary>
        /// Passed to both AuthenticateAsClient and AuthenticateAsServer, so TLS 1.0 through 1.3 can
        /// be negotiated.
        /// </summary>
        internal const SslProtocols allowAllTLSProtocolVersions = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
        /// <summary>
        /// Receive timeout in ms while connected: a blocked read times out every 500 ms so
        /// CancelableStream can check the cancel flag and retry.
        /// </summary>
        private const int SOCKET_CANCEL_CHECK_TIMEOUT = 500; //The socket timeout must be lower than check for the cancel flag

        private readonly RfcControl control;
        /// <summary>
        /// Created in ConnectAsClient or handed in by the server constructor; Close closes it and
        /// sets it to null, which Handle and ConversationID report as 0 and null.
        /// </summary>
        private TcpClient tcpSocket;
        /// <summary>
        /// Set only on TLS connections; each State change checks it for null before switching
        /// between normal and cancelable reads.
        /// </summary>
        private StreamSwitchStream switchStream;

        /// <summary>
        /// Bottom RfcIO layer over the TLS or plain stream; Close closes it, and the timing and
        /// byte counters are read from it.
        /// </summary>
        private MeasurableRfcIOStream pureNetworkStream;
        private TotalLengthRfcIOStream totalLengthStream;
        /// <summary>
        /// Serves every Read, Write and flush call; the State setter swaps it between
        /// pureNetworkStream and totalLengthStream.
        /// </summary>
        private IAsyncRfcIOStreamExtended currentStream;

        private readonly int port;
        private readonly string host;
        private readonly bool useTLS;
        /// <summary>
        /// Byte already taken off the stream by CheckByteOnStream but not yet consumed; -1 means
        /// empty, and the next Read or ReadByte hands it out first.
        /// </summary>
        private int bufferedByte = -1;
        private readonly byte[] bufferedByteAsyncHelper = new byte[1];
        /// <summary>
        /// Set to null after its CONNECT exchange in ConnectAsClient.
        /// </summary>
        private HttpProxy proxy;

        private readonly IX509CertificateHandler certHandler;

        /// <summary>
        /// Client constructor; ConnectAsClient creates the socket later.
        /// </summary>
        public TcpDriver(string host, int port, bool useTLS, HttpProxy proxy, RfcControl control, RfcProgramType type, X509CertificateHandlerClient x509CertificateHandler)
            : base(type)
        {
            this.host = host;
            this.port = port;
            this.useTLS = useTLS;
            this.proxy = proxy;
            this.control = control;
            this.certHandler = x509CertificateHandler;
        }

        /// <summary>
        /// Server constructor for an already accepted TcpClient; host, port and proxy stay unset,
        /// and Accept performs the optional TLS handshake.
        /// </summary>
        public TcpDriver(TcpClient tcpClient, bool useTLS, RfcControl control, RfcProgramType type, X509CertificateHandlerServer x509CertificateHandler)
            : base(type)
        {

            this.tcpSocket = tcpClient;
            this.useTLS = useTLS;
            this.control = control;
            this.certHandler = x509CertificateHandler;
        }

        public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), options, forRepository);

            try
            {
                // State is set after the socket exists so the setter can apply the connect timeout
                // as receive timeout for the handshake reads.
                tcpSocket = new TcpClient();
                State = InternalState.CONNECT_CLIENT;
                // Waits at most the client connect timeout for the asynchronous connect; if it
                // expires, the socket is closed and a timeout error is thrown.
                if (!(tcpSocket.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne((int)GetClientConnectTimeout(), false)))
                {
                    tcpSocket.Close();
                    throw new RfcCommunicationException(
                        "Received timeout during connect to " + host + ":" + port,
                        RfcBaseException.NCO_ERROR_TIMEOUT);
                }

                Stream networkStream = tcpSocket.GetStream();

                if (proxy != null)
                {
                    // With a proxy, the plain network stream becomes current so the CONNECT
                    // exchange runs unencrypted before TLS is layered on.
                    currentStream = pureNetworkStream = CreateWrapperAndMeasurableStream(networkStream);
                    proxy.SendConnectHandshake();
                    proxy.ReadConnectResponse();
                    proxy = null;
                }

                // With TLS, pureNetworkStream is replaced by a wrapper over an SslStream on the
                // raw stream; without TLS, the wrapper from the proxy step is reused, or a new one
                // is made.
                if (useTLS)
                {
                    pureNetworkStream = CreateWrapperAndMeasurableStream(CreateSSLStream(networkStream));
                }
                else if (pureNetworkStream == null)
                {
                    pureNetworkStream = CreateWrapperAndMeasurableStream(networkStream);
                }

                // The exact-length layer goes on top; setting CONNECTED makes it current, enables
                // cancelable reads and lowers the receive timeout to 500 ms.
                totalLengthStream = new TotalLengthRfcIOStream(pureNetworkStream);
                State = InternalState.CONNECTED;
            }
            catch (Exception e)
            {
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }

            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }

        private static MeasurableRfcIOStream CreateWrapperAndMeasurableStream(Stream underlyingStream)
        {
            return new MeasurableRfcIOStream(new StreamToRfcIOStreamWrapper(underlyingStream));
        }

        private SslStream CreateSSLStream(Stream underlyingStream)
        {
            // Requires the client certificate handler given to the client constructor; its
            // callbacks and certificates are used below.
            X509CertificateHandlerClient x509CertHandler = certHandler as X509CertificateHandlerClient;

            // Both views wrap the same raw stream, and the switch starts on the normal view, so
            // the handshake below reads without cancel handling.
            switchStream = new StreamSwitchStream(underlyingStream, new CancelableStream(underlyingStream, control));

            SslStream sslStream = new SslStream(switchStream, false, x509CertHandler.GetRemoteCertificateValidationCallback(), x509CertHandler.GetLocalCertificateSelectionCallback());

            // Validates the server against host, offers the local certificates, allows all listed
            // TLS versions and checks certificate revocation; blocks until the handshake ends.
            sslStream.AuthenticateAsClient(host, x509CertHandler.GetLocalX509Certificates(), allowAllTLSProtocolVersions, true);
            return sslStream;
        }

        private SslStream CreateServersideSSLStream(Stream underlyingStream)
        {
            SslStream sslStream = null;
            X509CertificateHandlerServer x509CertHandler = certHandler as X509CertificateHandlerServer;
            bool isLogOn = RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_OTHER_API); //No printout of this method for request-response-details needed

            if (isLogOn)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), x509CertHandler, x509CertHandler.AskForClientCert);

            try
            {
                switchStream = new StreamSwitchStream(underlyingStream, new CancelableStream(underlyingStream, control));
                // The server side passes only a validation callback, because its own certificate
                // is handed straight to AuthenticateAsServer.
                sslStream = new SslStream(switchStream, false, x509CertHandler.GetRemoteCertificateValidationCallback());
                
                // AskForClientCert decides whether a client certificate is requested; revocation
                // is checked.
                sslStream.AuthenticateAsServer(x509CertHandler.GetServerX509Certificate(), x509CertHandler.AskForClientCert, allowAllTLSProtocolVersions, true);

                // Stores the peer certificate on the shared control, or null when the peer sent
                // none.
                control.remoteCertificate = sslStream.RemoteCertificate;
                if(isLogOn && sslStream.RemoteCertificate != null)
                    RfcTrace.WriteText("Received remote certificate with subject {0}", sslStream.RemoteCertificate.Subject);

                if (isLogOn)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                try
                {
                    // An authentication failure closes the SSL stream, which also closes the inner
                    // stream because leaveInnerStreamOpen was false; other failures are logged
                    // instead. In both cases the exception is rethrown.
                    if (e is AuthenticationException)
                    {
                        if (sslStream != null)
                            sslStream.Close();
                    }
                    else
                        RfcTrace.LogError(e);
                }
                finally
                {
                    if (isLogOn)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
            return sslStream;
        }

        public override void Close()
        {
            if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), State);

            try
            {
                // CLOSING switches reads back to the normal view before the streams are closed.
                State = InternalState.CLOSING;
                if (pureNetworkStream != null)
                {
                    // Closing the bottom RfcIO layer closes the TLS or network stream beneath it;
                    // the socket is closed separately below.
                    pureNetworkStream.Close();
                    pureNetworkStream = null;
                }
                totalLengthStream = null;
                currentStream = null;
                switchStream = null;
                if (tcpSocket != null)
                {
                    tcpSocket.Close();
                    tcpSocket = null;
                }
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());

            }
            catch (Exception e)
            {
                if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        public override int Accept(int timeout)
        {
            // Stream setup runs only while control.connected is false; in every case the method
            // returns 0.
            if (!control.connected)
            {
                bool logAPI = RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_OTHER_API); //No printout of this method for request-response-details needed

                if (logAPI)
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), useTLS);

                try
                {
                    State = InternalState.CONNECT_CLIENT;
                    Stream networkStream = tcpSocket.GetStream();
                    // Same layering as ConnectAsClient, but with the server-side TLS handshake and
                    // no proxy step.
                    if (useTLS)
                    {
                        pureNetworkStream = CreateWrapperAndMeasurableStream(CreateServersideSSLStream(networkStream));
                    }
                    else if (pureNetworkStream == null)
                    {
                        pureNetworkStream = CreateWrapperAndMeasurableStream(networkStream);
                    }

                    totalLengthStream = new TotalLengthRfcIOStream(pureNetworkStream);
                    State = InternalState.CONNECTED;

                    if (logAPI)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), 0.ToString());
                }
                catch (Exception e)
                {
                    if (logAPI)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    throw;
                }
            }
            return 0;
        }

        public override void ConnectAsServer(string[] args)
        {
            throw new NotSupportedException();
        }

        public override int ReAccept()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads through a temporary managed array and copies it to the native buffer when one is
        /// given; with a null pointer, the bytes are read and dropped.
        /// </summary>
        public override unsafe int Read(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            int length = Read(buf, count);
            if (buffer != null)
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, (IntPtr)buffer, count);
            return length;
        }

        public override int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A byte kept by CheckByteOnStream goes first. Example: with count 4 and 0x25
            // buffered, 0x25 goes to buffer[offset] and 3 more bytes are requested; with count 1,
            // 0 more are requested, which TotalLengthRfcIOStream answers with 0, so 1 is returned.
            if (bufferedByte >= 0)
            {
                buffer[offset] = Convert.ToByte(bufferedByte);
                bufferedByte = -1;
                return 1 + currentStream.Read(buffer, offset + 1, count - 1);
            }
            return currentStream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Does nothing for this driver.
        /// </summary>
        public override void ReadFlush()
        {
        }

        public override void RegisterAsServer(Dictionary<string, string> options)
        {
            throw new NotSupportedException();
        }

        public override int ReListen(RfcConnectionBase conn)
        {
            throw new NotSupportedException();
        }

        public override void ResetBuffer(bool forRead)
        {
            currentStream.ResetBuffer(forRead);
        }

        public override unsafe void Write(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, buf, 0, count);
            Write(buf, count);
        }

        public override void Write(byte[] buffer, int count)
        {
            currentStream.Write(buffer, count);
        }

        public override void WriteByte(byte b)
        {
            currentStream.WriteByte(b);
        }

        public override void WriteFlush()
        {
            currentStream.WriteFlush();
        }

        public void WriteTo(RfcTrace trace)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the buffered peek byte, if any, before reading from the current stream.
        /// </summary>
        public override int ReadByte()
        {
            if (bufferedByte >= 0)
            {
                int value = bufferedByte;
                bufferedByte = -1;
                return value;
            }
            return currentStream.ReadByte();
        }

        internal override string ConversationID
        {
            get
            {
                // The hash code of the TcpClient object serves as the ID, so it differs per socket
                // object and is null while no socket exists.
                if (tcpSocket != null)
                    return tcpSocket.GetHashCode().ToString();
                return null;
            }
        }

        internal override int Handle
        {
            get
            {
                if (tcpSocket != null)
                    return tcpSocket.Client.Handle.ToInt32();
                return 0;
            }
        }

        internal override IAsyncRfcIOStreamExtended GetStream()
        {
            return currentStream;
        }

        internal override bool ReadFlushed
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Timing and byte counters come from pureNetworkStream, so they are only available while
        /// that layer is set.
        /// </summary>
        internal override ulong ReceivingTime
        {
            get { return pureNetworkStream.ReceivingTime; }
        }

        internal override ulong SendingTime
        {
            get { return pureNetworkStream.SendingTime; }
        }

        internal override ulong TotalReceivedBytes
        {
            get { return pureNetworkStream.TotalReceivedBytes; }
        }

        internal override ulong TotalSentBytes
        {
            get { return pureNetworkStream.TotalSentBytes; }
        }

        internal override void ResetRfcPerformanceCounters()
        {
            pureNetworkStream.ResetRfcPerformanceCounters();
        }
        /// <summary>
        /// Setter only, so reads of State use the base getter. Each state sets three things
        /// together: the current stream, the switch view and the socket receive timeout.
        /// </summary>
        internal override InternalState State
        {
            set
            {
                base.State = value;
                switch (value)
                {
                    // Handshake phase: the raw layer is current, reads ignore cancellation and
                    // wait up to the connect timeout. In ConnectAsClient, pureNetworkStream is
                    // still null here, so currentStream stays null until the proxy or CONNECTED
                    // step sets it.
                    case InternalState.CONNECT_CLIENT:
                        currentStream = pureNetworkStream;
                        if (switchStream != null)
                            switchStream.ActivateNormalStream();

                        if (tcpSocket != null)
                            tcpSocket.ReceiveTimeout = (int)GetClientConnectTimeout();
                        break;
                    // Normal operation: exact-length reads, the cancelable view, and a 500 ms
                    // receive timeout that drives CancelableStream's cancel checks.
                    case InternalState.CONNECTED:
                        currentStream = totalLengthStream;

                        if (switchStream != null)
                            switchStream.ActivateCancelableStream();

                        tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                        break;
                    // Closing keeps the exact-length layer but drops cancel handling, so reads
                    // made while closing cannot end in a cancel exception.
                    case InternalState.CLOSING:
                        currentStream = totalLengthStream;
                        if (switchStream != null)
                            switchStream.ActivateNormalStream();

                        if (tcpSocket != null)
                            tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                        break;
                    // After a communication error, the raw layer is current and reads are not
                    // cancelable.
                    case InternalState.COMMUNIATION_ERROR:
                        currentStream = pureNetworkStream;
                        if (switchStream != null)
                            switchStream.ActivateNormalStream();
                        tcpSocket.ReceiveTimeout = SOCKET_CANCEL_CHECK_TIMEOUT;
                        break;
                }
            }
        }

        /// <summary>
        /// Peeks one byte without waiting, when connected and no byte is buffered, and returns true
        /// when its low four bits equal testByte. Example: testByte 3 and a received 0x13 give
        /// true, and the byte is consumed; 0x25 gives 5, so false is returned and 0x25 is kept for
        /// the next Read or ReadByte.
        /// </summary>
        internal override bool CheckByteOnStream(byte testByte)
        {
            bool isLogOn = RfcUtilities.IsTraceOn(control.trace, RfcTracing.TRACE_METHOD_API);
            if (isLogOn)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), testByte);
            bool isTrue = false;
            if (State == InternalState.CONNECTED)
            {
                try
                {
                    // Without TLS, no switch exists to make the read non-blocking, so the read
                    // happens only when the socket already holds data; with TLS, the switch turns
                    // reads into 1 ms polls.
                    if (bufferedByte < 0 && (switchStream != null || tcpSocket.Available > 0))
                    {
                        if (switchStream != null)
                            switchStream.Blocking = false;
                        int value;
                        try
                        {
                            value = currentStream.ReadByte();
                        }
                        finally
                        {
                            // Blocking is restored in finally so later reads wait normally even if
                            // the poll throws.
                            if (switchStream != null)
                                switchStream.Blocking = true;
                        }
                        // A negative value means no byte arrived or the stream ended; nothing is
                        // buffered then, and false is returned.
                        if (value >= 0)
                        {
                            if ((value & 0xF) == testByte)
                            {
                                isTrue = true;
                            }
                            else
                            {
                                bufferedByte = value;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (isLogOn)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    throw;
                }
            }
            if (isLogOn)
                RfcTrace.EndApi(MethodBase.GetCurrentMethod(), isTrue.ToString());
            return isTrue;
        }
    }

    /// <summary>
    /// Client to use a HTTP-Proxy.
    /// </summary>
    internal class HttpProxy
    {
        private const string CONNECT = "CONNECT ";
        private const string PROXY_BASIC = "Proxy-authorization: Basic ";
        /// <summary>
        /// These prefixes include the first status digit, so comparing the first 10 response bytes
        /// accepts any 2xx status.
        /// </summary>
        private const string HEADER_HTTP11_2xx = "HTTP/1.1 2";
        private const string HEADER_HTTP1_2xx = "HTTP/1.0 2";

        /// <summary>
        /// Channel the handshake is written to and read from; it must be set before
        /// SendConnectHandshake or ReadConnectResponse is called.
        /// </summary>
        internal RfcAbstractChannelDriver Driver { get; set; }

        private readonly string realHost;
        private readonly int realPort;
        private readonly string proxyUser;
        private readonly string proxyPasswd;

        internal HttpProxy(string realHost, int realPort, string proxyUser, string proxyPasswd)
        {
            this.realHost = realHost;
            this.realPort = realPort;
            this.proxyUser = proxyUser;
            this.proxyPasswd = proxyPasswd;
        }

        /// <summary>
        /// Sends a connect handshake for establishing the connection
        /// </summary>
        internal void SendConnectHandshake()
        {
            // Builds the request: for example, realHost h and realPort 3300 give 'CONNECT h:3300
            // HTTP/1.1', then a Host line, an optional Basic authorization line and an empty line
            // that ends the header.
            StringBuilder builder = new StringBuilder(200);
            builder.Append(CONNECT).Append(realHost).Append(':').Append(realPort).
                Append(" HTTP/1.1");
            builder.Append("\r\n").Append("Host: ").Append(realHost).Append("\r\n");
            // Credentials are sent only when user and password are both non-null, as base64 of the
            // UTF-8 bytes of 'user:password'.
            if (proxyUser != null && proxyPasswd != null)
            {
                string userPasswd =
                  new StringBuilder(80).Append(proxyUser).Append(':').Append(proxyPasswd).ToString();
                builder.Append(PROXY_BASIC).Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(userPasswd))).Append("\r\n");
            }
            builder.Append("\r\n");
            byte[] sendBytes = Encoding.UTF8.GetBytes(builder.ToString());
            // Flushed so the request is sent before ReadConnectResponse waits for the reply.
            Driver.Write(sendBytes, sendBytes.Length);
            Driver.WriteFlush();
        }

        /// <summary>
        /// Reads the answer of a connection establishment.
        /// </summary>
        internal void ReadConnectResponse()
        {
            // die Antwort '200 Connection established' lesen
            byte[] response = new byte[500];
            // position counts the bytes received; endTag stays true while the header end has not
            // been found.
            int position = 0;
            bool endTag = true;
            // Reads until WebSocketHelper.IsEndTag reports the header end, checked only from 9
            // bytes on, or until the 500-byte buffer is full; in the second case endTag stays true
            // and the check below fails.
            while ((position < response.Length) && (position < 9 || ((endTag = !WebSocketHelper.IsEndTag(response, position)))))
            {
                int read = Driver.Read(response, position, response.Length - position);
                // A read of 0 bytes means the stream ended before the header did; the message
                // includes what was read so far.
                if (read == 0)
                {
                    throw new RfcCommunicationException(
                        CPIC_CM.CM_PROCESSING_ERROR,
                    "Proxy-Handshake failed: end of stream, read: " + position +
                   " bytes, " + Encoding.UTF8.GetString(response, 0, position),
                   RfcBaseException.NCO_INVALID_PROTOCOL);
                }
                position += read;
            }
            // Only the first 10 bytes are compared, ignoring case. Example: 'HTTP/1.1 200
            // Connection established' starts with 'HTTP/1.1 2' and passes, while 'HTTP/1.1 407
            // ...' fails.
            string header = Encoding.UTF8.GetString(response, 0, 10);
            if (endTag)
            {
                throw new RfcCommunicationException(
                   "Proxy-Handshake failed: end tag not read: " + header,
                   RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            if (!header.Equals(HEADER_HTTP1_2xx, StringComparison.OrdinalIgnoreCase)
               && !header.Equals(HEADER_HTTP11_2xx, StringComparison.OrdinalIgnoreCase))
            {
                throw new RfcCommunicationException(
                   "Proxy-Handshake failed: response does not return a 2xx value: " +
                   Encoding.UTF8.GetString(response, 0, position),
                   RfcBaseException.NCO_INVALID_PROTOCOL);
            }
        }
    }

    /// <summary>
    /// Wrapper to hide implementation of tcpSocket-connection
    /// </summary>
    internal class StreamToRfcIOStreamWrapper : IAsyncRfcIOStreamExtended
    {
        /// <summary>
        /// Set only by Close, even when closing the inner stream throws.
        /// </summary>
        private bool isClosed;
        private readonly Stream internalStream;

        internal StreamToRfcIOStreamWrapper(Stream internalStream)
        {
            this.internalStream = internalStream;
            isClosed = false;
        }

        public void Close()
        {
            try
            {
                internalStream.Close();
            }
            finally
            {
                isClosed = true;
            }
        }

        public unsafe int Read(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            int length = Read(buf, count);
            if (buffer != null)
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, (IntPtr)buffer, count);
            return length;
        }

        public int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return internalStream.Read(buffer, offset, count);
        }

        public int ReadByte()
        {
            return internalStream.ReadByte();
        }

        /// <summary>
        /// Never reads; it always returns -1, meaning no byte is available.
        /// </summary>
        public int ReadByteNonBlocking()
        {
            return -1;
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return internalStream.BeginRead(buffer, offset, size, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return internalStream.BeginWrite(buffer, offset, size, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return internalStream.EndRead(asyncResult);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            internalStream.EndWrite(asyncResult);
        }

        public bool IsClosed()
        {
            return isClosed;
        }

        public void ReadFlush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the write side is flushed; a read reset does nothing here.
        /// </summary>
        public void ResetBuffer(bool forRead)
        {
            if (!forRead)
                internalStream.Flush();
        }

        public unsafe void Write(byte* buffer, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes from offset 0, so count bytes from the start of buffer are sent.
        /// </summary>
        public void Write(byte[] buffer, int count)
        {
            internalStream.Write(buffer, 0, count);
        }

        public void WriteByte(byte value)
        {
            internalStream.WriteByte(value);
        }

        public void WriteFlush()
        {
            internalStream.Flush();
        }
    }

    /// <summary>
    /// Class to provide functionality to read and write exactly the amount of requested data
    /// </summary>
    internal class TotalLengthRfcIOStream : IAsyncRfcIOStreamExtended
    {
        private readonly IAsyncRfcIOStreamExtended internalStream;

        public TotalLengthRfcIOStream(IAsyncRfcIOStreamExtended internalStream)
        {
            this.internalStream = internalStream;
        }

        public unsafe int Read(byte* buffer, int count)
        {
            byte[] buf = new byte[count];
            int length = Read(buf, count);
            if (buffer != null)
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, (IntPtr)buffer, count);
            return length;
        }

        public int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }

        /// <summary>
        /// Loops until exactly count bytes are in the buffer. Example: count 10 served as 4 then 6
        /// returns 10; 4 then 0 returns 0 even though 4 bytes were already stored, so 0 signals
        /// that the full amount could not be read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int sizeToRead = count;
            int read = 0;
            // A count of 0 skips the loop and returns 0 without touching the inner stream.
            while (read != count)
            {
                int readThisTime = internalStream.Read(buffer, offset, sizeToRead);
                if (readThisTime == 0)
                    return 0;

                read += readThisTime;
                offset += readThisTime;
                sizeToRead -= readThisTime;
            }
            return read;
        }

        public unsafe void Write(byte* buffer, int count)
        {
            throw new NotSupportedException();
        }

        public void Write(byte[] buffer, int count)
        {
            internalStream.Write(buffer, count);
        }

        public void Close()
        {
            internalStream.Close();
        }

        public void WriteByte(byte value)
        {
            internalStream.WriteByte(value);
        }

        public int ReadByte()
        {
            return internalStream.ReadByte();
        }

        public int ReadByteNonBlocking()
        {
            return internalStream.ReadByteNonBlocking();
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return internalStream.BeginRead(buffer, offset, size, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return internalStream.BeginWrite(buffer, offset, size, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return internalStream.EndRead(asyncResult);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            internalStream.EndWrite(asyncResult);
        }

        public bool IsClosed()
        {
            return internalStream.IsClosed();
        }

        public void ReadFlush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// As in the wrapper, only a write reset flushes, here through the inner WriteFlush.
        /// </summary>
        public void ResetBuffer(bool forRead)
        {
            if (!forRead)
                internalStream.WriteFlush();
        }

        public void WriteFlush()
        {
            internalStream.WriteFlush();
        }
    }

}
