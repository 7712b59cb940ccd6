using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
#pragma warning disable 1591 // For internal classes, this does not makes sense anyway:
                             // Whereever it is not immediately clear what the member is about:
                             // Think twice only, upon thorough and detailed study of the docs
namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Provides websocket communication as client server and implements the
    /// abstract methods of class WebSocketDriver accordingly.
    /// </summary>
    class WebSocketClientDriver : WebSocketDriver
    {
        private const string HEADER_SAP_CLIENT = "sap-client: ";
        private const string HEADER_SAP_LANGUAGE = "sap-language: ";
        private const byte PAYLOAD_LENGTH_16BIT_MASKED = 0xFE;
        private const byte PAYLOAD_LENGTH_64BIT_MASKED = 0xFF;

        private readonly string wshost;
        private readonly int wsport;
        private string currentSecWebSocketKey;
        private string currentTransformedSecWebSocketKey;

        private static readonly byte PING_DATA_LENGTH_MASKED = (byte) (0x80 | WebSocketHelper.PING_DATA.Length);
        private static readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        #region check ping
        private const uint DEFAULT_PING_CHECK_INTERVAL = 90;
        private static uint defaultPingCheckInterval = DEFAULT_PING_CHECK_INTERVAL;
        /// <summary>
        /// After a figure of seconds equal to DefaultPingCheckInterval, <br/>
        /// the client makes check for ping.<p/>
        /// For values less than one, DEFAULT_PING_CHECK_INTERVAL is set.
        /// </summary>
        internal static uint DefaultPingCheckInterval
        {
            get
            {
                return defaultPingCheckInterval;
            }
            set
            {
                // Zero falls back to 90 seconds, because a zero interval would make the ping check
                // run all the time.
                defaultPingCheckInterval = value > 0 ? value : DEFAULT_PING_CHECK_INTERVAL;
            }
        }
        /// <summary>
        /// After a period of PingCheckInterval seconds, the client makes check for ping.
        /// For initialisation of this attribute, please use the method "update parameters".
        /// </summary>
        internal TimeSpan PingCheckInterval
        {
            get
            {
                return pingCheckInterval;
            }
        }
        private TimeSpan pingCheckInterval;
        private Timer pingCheckTimer;
        /// <summary>
        /// This guards the attribute ping check timer against incorrect usage in multi threading.
        /// It has only to be used for the timer because there is no use for the check interval after timer creation.
        /// </summary>
        private readonly Mutex pingCheckMutex = new Mutex("ping check timer mutex");
        #endregion

        /// <summary>
        /// The WebSocketClientDriver constructor calls its super class constructor
        /// with a WebSocketStreamHandler as IOStreamDriver.
        /// </summary>
        /// <param name="wshost"></param>
        /// <param name="wsport"></param>
        /// <param name="driver">The stream driver used by the WS driver.</param>
        /// <param name="type">Specifies whether the driver is used by a gateway.</param>
	    /// <param name="control">Provides additional information about the request such as the timeout.</param>
        public WebSocketClientDriver(string wshost, int wsport, RfcAbstractChannelDriver driver, RfcAbstractChannelDriver.RfcProgramType type, RfcControl control) : base(driver, type, control)
        {
            this.wshost = wshost;
            this.wsport = wsport;
        }

	    // javadoc is in superclass
        public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            bool trcApi = RfcUtilities.IsTraceOn(wsh.control.trace, RfcTracing.API);
            if (trcApi)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), options, forRepository);
            }
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                {
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
                }
                lock (ioStreamMutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                    {
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
                    }
                    try
                    {
                        options.TryGetValue("WS_APPSERVER_INSTANCE", out wsh.control.wsAppServerInstance);
                        // The state is kept Closed for the whole handshake and becomes Open only
                        // after the timer is set up, so CheckPingAsClient returns early if it
                        // fires before then.
                        State = InternalState.Closed;

                        channelDriver.ConnectAsClient(options, forRepository);

                        State = InternalState.Closed;

                        WriteUpgradeHandshake(options);
                        // The expected accept value is computed right after the key is created and
                        // before the reply is read, because ReadAndCheckUpgradeHandshake compares
                        // against it.
                        currentTransformedSecWebSocketKey = WebSocketHelper.GenerateSecWebSocketKey(currentSecWebSocketKey);

                        ReadAndCheckUpgradeHandshake();

                        wsh.lastIOActivity = DateTime.Now;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                // UpdateParameters must run before the timer is created, because the timer's first
                // due time is taken from pingCheckInterval.
                UpdateParameters(options);
                // The period is infinite, so the timer fires only once by itself.
                // CheckPingAsClient re-arms it on each run.
                pingCheckTimer = new Timer(CheckPingAsClient, null, pingCheckInterval, RfcUtilities.TIMESPAN_INFINITY);
                State = InternalState.Open;

                if (trcApi)
                {
                    RfcTrace.WriteText("{0} connected, ping checking interval is {1}",
                                       this,
                                       pingCheckInterval);
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception ex)
            {
                if (trcApi)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Builds the client websocket upgrade request based on the "Client Opening Handshake" described in
        /// https://tools.ietf.org/html/rfc6455#section-4.1
        /// </summary>
        private void WriteUpgradeHandshake(Dictionary<string, string> options)
        {
            var handshake = new System.Text.StringBuilder(300); // 300 is experimental value; 200 is too small
            handshake.Append("GET ")
                     .Append(WS_URL_PATH)
                     .Append(" HTTP/1.1")
                     .Append(CGlobals.CR_LF);
            handshake.Append("Host: ")
                     .Append(wshost)
                     .Append(':')
                     .Append(wsport)
                     .Append(CGlobals.CR_LF);
            handshake.Append("Upgrade: websocket")
                     .Append(CGlobals.CR_LF);
            handshake.Append("Connection: Upgrade")
                     .Append(CGlobals.CR_LF);
            currentSecWebSocketKey = CreateNewSecWebSocketKey();
            handshake.Append("Sec-WebSocket-Key: ")
                     .Append(currentSecWebSocketKey)
                     .Append(CGlobals.CR_LF);
            handshake.Append("Sec-WebSocket-Version: 13")
                     .Append(CGlobals.CR_LF);
            // This takes the first three characters of the version string, so the version must be
            // at least three characters long.
            var nco_version = SAPConnectorInfo.Version.Substring(0, 3);
            handshake.Append("user-agent: ").Append("SAPConnector (NCo/")
                     .Append(nco_version)
                     .Append(")")
                     .Append(CGlobals.CR_LF);
            if (options.TryGetValue("LANG", out var language))
            {
                handshake.Append(HEADER_SAP_LANGUAGE)
                         .Append(language)
                         .Append(CGlobals.CR_LF);
            }
            if (options.TryGetValue("CLIENT", out var client))
            {
                handshake.Append(HEADER_SAP_CLIENT)
                         .Append(client)
                         .Append(CGlobals.CR_LF);
            }
            if (wsh.control.passport != null)
            {
                var passport = wsh.control.passport.Serialize();
                handshake.Append("sap-passport: ").Append(passport).Append(CGlobals.CR_LF);
            }
            // The helper ends the header block, so the request is complete only after this call.
            wsh.AddProprietaryHeaderFieldsAndFinishTag(handshake);
            var buffer = System.Text.Encoding.UTF8.GetBytes(handshake.ToString());
            channelDriver.Write(buffer, buffer.Length);
            channelDriver.WriteFlush();
        }

        /// <summary>
        /// Read the server handshake and check it for validity.
        /// </summary>
        private void ReadAndCheckUpgradeHandshake()
        {
            byte[] recBuffer = new byte[500];
            int readLength = 0;
            bool endTagNotFound = true;
            // A full 101 reply is not taken to be complete before 129 bytes have arrived, so the
            // end-tag check is skipped until then. The loop also stops when the 500-byte buffer is
            // full; if the end tag is still missing at that point, the check after the loop
            // reports it.
            while (readLength < recBuffer.Length && (readLength < WebSocketHelper.minimalUpgradeHandshakeSizeFromServer || (endTagNotFound = !WebSocketHelper.IsEndTag(recBuffer, readLength))))
            {
                try
                {
                    int newRead = channelDriver.Read(recBuffer, readLength, recBuffer.Length - readLength);
                    // A read of zero bytes means the server closed the stream during the
                    // handshake. What was received so far goes into the message.
                    if (newRead == 0)
                    {
                        throw new RfcCommunicationException("Handshake failed: end of stream, read: " + readLength + " bytes, \r\n" + System.Text.Encoding.UTF8.GetString(recBuffer, 0, readLength),
                                                            RfcBaseException.NCO_INVALID_PROTOCOL);
                    }
                    else
                    {
                        readLength += newRead;
                    }
                }
                catch (IOException ioe)
                {
                    //reads on server responses on timeout return IOExceptions
                    //because in Websocket protocol requests can arrive at any time at server we need to
                    //separate the responses by killing the call hierarchy at some point
                    //-> if some data have already been read only return them and kill the next read that would
                    //   run into a timeout exception
                    if (readLength != 0 && ioe.InnerException is System.Net.Sockets.SocketException && (((System.Net.Sockets.SocketException) ioe.InnerException).SocketErrorCode == System.Net.Sockets.SocketError.TimedOut))
                    {
                        // A timeout after some bytes have arrived is rethrown with the partial
                        // server response attached, so the reply is visible in the error.
                        throw new IOException("Returned server response:" + Environment.NewLine + System.Text.Encoding.UTF8.GetString(recBuffer, 0, readLength), (ioe));
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            var serverHandshake = System.Text.Encoding.UTF8.GetString(recBuffer, 0, readLength);
            var responseHeader = serverHandshake.Split(WebSocketHelper.LINE_SEPARATOR_PATTERN, StringSplitOptions.None);
            if (endTagNotFound)
            {
                throw new RfcCommunicationException("Handshake failed: end tag not read: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            // Only the first 12 characters are compared, so both HTTP/1.0 and HTTP/1.1 status
            // lines are accepted.
            if (!wsh.CheckHeaderFieldMatches(responseHeader, 12, "HTTP/1.0 101")
                && !wsh.CheckHeaderFieldMatches(responseHeader, 12, "HTTP/1.1 101"))
            {
                throw new RfcCommunicationException("Handshake failed: response code is not given: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            else if (String.Compare(responseHeader[wsh.currentHeaderIndex], 9, "101", 0, "101".Length) != 0)
            {
                throw new RfcCommunicationException("Handshake failed: response is not 101: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            // Each matched header line is set to null so that later lookups cannot match the same
            // line again.
            responseHeader[wsh.currentHeaderIndex] = null;

            if (!wsh.CheckHeaderFieldEquals(responseHeader, "Upgrade: websocket"))
            {
                throw new RfcCommunicationException("Handshake failed: response does not contain upgrade websocket value: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            responseHeader[wsh.currentHeaderIndex] = null;
            if (!wsh.CheckHeaderFieldEquals(responseHeader, "Connection: Upgrade"))
            {
                throw new RfcCommunicationException("Handshake failed: response does not contain connection upgrade value: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            responseHeader[wsh.currentHeaderIndex] = null;
            if (!wsh.CheckHeaderFieldMatches(responseHeader, 22, "Sec-WebSocket-Accept: "))
            {
                throw new RfcCommunicationException("Handshake failed: response does not contain Sec-WebSocket-Accept value: " + serverHandshake, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            else
            {
                // 22 is the length of "Sec-WebSocket-Accept: ". The remaining value must equal the
                // key transformed on the client side, or the server did not answer this particular
                // request.
                var serverSecWebSocketKey = responseHeader[wsh.currentHeaderIndex].Substring(22);
                if (!serverSecWebSocketKey.Equals(currentTransformedSecWebSocketKey))
                {
                    throw new RfcCommunicationException(
                        $"Handshake failed: Sec-WebSocket-Key does not match: {currentSecWebSocketKey} | {serverSecWebSocketKey}",
                        RfcBaseException.NCO_INVALID_PROTOCOL);
                }
            }
        }
        #region update parameter 

        // javadoc is in superclass
        internal override void UpdateParameters(Dictionary<string, string> options)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pingCheckMutex);
            }
            lock (pingCheckMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pingCheckMutex);
                }
                try
                {
                    string value = null;
                    // Update ping interval
                    if (options == null || !options.TryGetValue("WS_PING_CHECK_INTERVAL", out value) || 
                        !long.TryParse(value, out var interval) || interval < 1)
                    {
                        if (value != null)
                        {
                            RfcTrace.LogWarning("invalid ping check interval ({0}) for websocket; using default ({1} sec)", value, DefaultPingCheckInterval);
                        }

                        interval = DefaultPingCheckInterval;
                    }
                    TimeSpan newInterval = TimeSpan.FromSeconds(interval);

                    if (newInterval != pingCheckInterval)
                    {
                        // When the interval becomes shorter, the running timer is fired at once.
                        // CheckPingAsClient then re-arms it using the new, shorter interval
                        // instead of waiting out the old, longer one.
                        if (pingCheckTimer != null && pingCheckInterval > newInterval)
                        {
                            //To indicate that the pingCheckTimer needs an immediate update, 
                            // set the existing one to fire immediately.
                            //if the parameter "dueTime" of change is 0, the timer expires immediately.
                            pingCheckTimer.Change(0, -1);
                        }
                        pingCheckInterval = newInterval;
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }

        }

        #endregion

        /// <summary>
        /// Creates a new masking key, masks the given data and writes the result into the channels stream.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="payloadlength"></param>
        public override void Write(byte[] buffer, int payloadlength)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
            }
            lock (ioStreamMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
                }
                try
                {
                    // 0x82 is FIN set with opcode 2 (binary), so every payload goes out as a
                    // single, unfragmented binary frame.
                    channelDriver.WriteByte(WebSocketHelper.BINARY_FRAME_FIN);
                    // RFC 6455 length encoding: up to 125 fits in the seven length bits, 126 to
                    // 65535 uses a 16-bit extended length and anything larger a 64-bit one. The
                    // high bit (0x80) marks the frame as masked, which a client frame must always
                    // be.
                    if (payloadlength > 0xFFFF)
                    {
                        // 0xFF is the mask bit plus the value 127, announcing an 8-byte length.
                        // For example, 70000 bytes is sent as FF followed by 00 00 00 00 00 01 11
                        // 70.
                        channelDriver.WriteByte(PAYLOAD_LENGTH_64BIT_MASKED);
                        byte[] lengthBytes = RfcUtilities.LongAsByteArray(payloadlength);
                        channelDriver.Write(lengthBytes, lengthBytes.Length);
                    }
                    else if (payloadlength >= WebSocketHelper.PAYLOAD_LENGTH_16BIT)
                    {
                        // 0xFE is the mask bit plus the value 126, announcing a 2-byte length. For
                        // example, 300 bytes is sent as FE 01 2C.
                        channelDriver.WriteByte(PAYLOAD_LENGTH_16BIT_MASKED);
                        byte[] lengthBytes = RfcUtilities.ShortAsByteArray((ushort)payloadlength);
                        channelDriver.Write(lengthBytes, lengthBytes.Length);
                    }
                    else
                    {
                        // For a payload of 0 to 125 bytes, the mask bit and the length share one
                        // byte. For example, 10 bytes becomes 0x8A.
                        channelDriver.WriteByte((byte) (0x80 | payloadlength));
                    }
                    // A fresh random mask is drawn for every frame and must be written right after
                    // the length and before the payload, because the peer unmasks with the key it
                    // reads there.
                    CreateNewMask();
                    channelDriver.Write(wsh.currentMask, wsh.currentMask.Length);
                    if (RfcUtilities.IsTraceOn(RfcTracing.Data))
                    {
                        RfcTrace.WriteHexEntry(buffer, 0, payloadlength, "Unmasked data before write");
                    }
                    // MaskData changes the caller's buffer in place, so the buffer holds masked
                    // bytes after the call and must not be reused as plain data.
                    wsh.MaskData(buffer, payloadlength);
                    channelDriver.Write(buffer, payloadlength);
                    channelDriver.WriteFlush();
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }

        }

        /// <summary>
        /// Closes the underlying connection, must send a close message to the other side
        /// </summary>
        internal override void SendClose()
        {
            // 0x88 is FIN plus the close opcode, and 0x80 is a masked frame with a payload length
            // of zero. Even with no payload, the 4-byte mask key must still follow.
            channelDriver.WriteByte(WebSocketHelper.CLOSE_FIN);
            channelDriver.WriteByte((byte) 0x80);
            CreateNewMask();
            channelDriver.Write(wsh.currentMask, wsh.currentMask.Length);
            channelDriver.WriteFlush();
            wsh.sentClose = true;
        }

        /// <summary>
        /// Sends a pong to server.
        /// </summary>
        internal override void SendPong(byte[] buffer)
        {
            channelDriver.WriteByte(WebSocketHelper.PONG_FIN);
            // The length is OR-ed into one byte, so the pong payload must be at most 125 bytes,
            // the limit for a control frame. A longer buffer would corrupt the header.
            channelDriver.WriteByte((byte) (0x80 | buffer.Length));
            // A client frame is masked with a fresh key, like every frame Write sends.
            CreateNewMask();
            channelDriver.Write(wsh.currentMask, wsh.currentMask.Length);
            wsh.MaskData(buffer, buffer.Length);
            channelDriver.Write(buffer, buffer.Length);
            channelDriver.WriteFlush();
        }

        /// <summary>
        /// Method isn't needed in the client driver because when the server sends a ping it has much more data than needed,
        /// so the masks will be set by reading. Anyway this is filled with dummy content to
        /// provide unique classes for all gateway instances.
        /// </summary>
        internal override bool HandlePong(byte[] recBuffer)
        {
            // the server sends a ping already as a full frame:
            // the mask location will be found correctly after proccessing the full frame 
            return true;
        }

        /// <summary>
        /// Creates a new mask for masking.
        /// </summary>
        private void CreateNewMask()
        {
            random.GetBytes(wsh.currentMask);
        }

        /// <summary>
        /// Creates a new Sec-WebSocketKey by generating a random generated 16 byte array
        /// and encodes it with base64.
        /// </summary>
        /// <returns>New Sec-WebSocketKey</returns>
        private static string CreateNewSecWebSocketKey()
        {
            byte[] secWebSocketKeyBytes = new byte[16];
            random.GetBytes(secWebSocketKeyBytes);
            return Convert.ToBase64String(secWebSocketKeyBytes);
        }

        /// <summary>
        /// Check if the response frame is a close frame and if it is Close, else throws IOException.
        /// If prerequisites all build close response.
        /// </summary>
        internal override void HandleCloseResponse()
        {
            try
            {
                while (true)
                {
                    int readByte = channelDriver.ReadByte();
                    int channelByte = channelDriver.ReadByte();
                    // Only the second byte is checked for end of stream. A -1 in the first byte
                    // alone would not stop the loop here.
                    if (channelByte == -1)
                    {
                        RfcTrace.WriteText("Closing with receiving wrong package");
                        break;
                    }
                    else if ((readByte & 0x0F) == OPCODE_PING)
                    {
                        bool isMasked = wsh.ReadIfMasked(channelByte);
                        //ping
                        wsh.HandlePing(channelByte & 0x7F, isMasked);
                    }
                    else //same like (readByte & 0x0F) == 0x08
                    {
                        wsh.closeSuccessful = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                //got someting -> rest is just for cleanup 
            }

            // This runs whether or not the close reply arrived, because exceptions during reading
            // are swallowed above.
            wsh.CloseAll();
            wsh.closed = true;
        }

        #region checks ping

        /// <summary>
        /// Checks regulary if ping comes -> stops (even without breaking the seqeunce) if no ping.
        /// <br/> Must not close the connection if no ping has been sent
        /// because gateway has different ping intervall some time needed
        /// </summary>
        private void CheckPingAsClient(object obj)
        {
            if (State != InternalState.Open)
            {
                return;
            }

            var passedTime = DateTime.Now - wsh.lastIOActivity;
            // Recent I/O counts as proof that the connection is alive, so the check is put off
            // until a full interval has passed since the last activity.
            if (passedTime < pingCheckInterval)
            {
                //not done in finally block because with exception nothing should be done
                WebSocketHelper.ChangePingTimerTo((pingCheckInterval - passedTime), pingCheckMutex, pingCheckTimer);
                return;
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
            }
            lock (ioStreamMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
                }
                try
                {
                    // The stream is only read if a ping is already waiting on it. With no ping,
                    // only the activity time is refreshed and the connection is kept open, as
                    // described above.
                    if (channelDriver.CheckByteOnStream(OPCODE_PING))
                    {
                        //ping
                        int headerB1 = channelDriver.ReadByte();
                        // On end of stream this returns without re-arming the timer, so ping
                        // checking stops for this connection.
                        if (headerB1 == -1)
                        {
                            RfcTrace.LogWarning("Unexpected situation (receiving -1) when checking for ping; checking discontinued", headerB1);
                            //not done in finally block because with exception nothing should be done furhter
                            return;
                        }
                        bool isMasked = wsh.ReadIfMasked(headerB1);
                        wsh.HandlePing(headerB1 & 0x7F, isMasked);
                    }
                    wsh.lastIOActivity = DateTime.Now;
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            } //lock (ioStreamMutex) {

            //not done in finally because there could have been exceptions and things like this should only be done if all well
            WebSocketHelper.ChangePingTimerTo(pingCheckInterval, pingCheckMutex, pingCheckTimer);
        }

        #endregion

        /// <summary>
        /// Disposes the ping check timer when the driver is finalized.
        /// </summary>
        ~WebSocketClientDriver()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pingCheckMutex);
            }
            lock (pingCheckMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pingCheckMutex);
                }
                try
                {
                    if (pingCheckTimer != null)
                    {
                        pingCheckTimer.Dispose();
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }

        }
    }
}
