/*
 * Drives the server side of an RFC connection over WebSocket. Accept takes a client from the
 * channel driver, validates its HTTP upgrade request, answers with a 101 response and starts a
 * one-shot ping timer. ReListen begins an asynchronous one-byte read. Its callback handles ping,
 * pong and close frames itself and re-arms the read, or hands any other frame to the RFC server
 * worker. The timer callback sends pings after idle time and closes the connection when no
 * matching pong, recorded by HandlePong, arrives in time. Data frames and pings are written under
 * ioStreamMutex, while pingMutex guards the timer.
 */
namespace SAP.Middleware.Connector
{
	using System;
	using System.Linq;
	using System.IO;
	using System.Threading;
	using System.Reflection;
	using System.Collections.Generic;
	using System.Text;
	using System.Net.Sockets;
	using System.Net;
	using System.Security.Cryptography;

	internal class WebSocketServerDriver : WebSocketDriver
	{
		private const string HEADER_SWITCHING_PROTOCOLS = "Switching Protocols";
		/// <summary>
		/// Values in seconds; they are the initial static defaults and the fallback when a default
		/// is set to zero.
		/// </summary>
		private const uint DEFAULT_PING_PERIOD = 300;
		private const uint DEFAULT_PONG_TIMEOUT = 60;

		/// <summary>
		/// Process-wide defaults, read by each constructor whose parameters lack WS_PING_PERIOD or
		/// WS_PONG_TIMEOUT.
		/// </summary>
		private static uint defaultPingPeriod = DEFAULT_PING_PERIOD;
		private static uint defaultPongTimeout = DEFAULT_PONG_TIMEOUT;

		/// <summary>
		/// sentPing is true from a successful SendPing until a matching pong arrives; receivedPong
		/// is set by HandlePong and consumed by the next timer tick.
		/// </summary>
		private bool sentPing;
		private bool receivedPong;
		private DateTime sentPingTimestamp;
		private readonly RfcConnection connection;
		private readonly TimeSpan pingPeriod;
		private readonly TimeSpan pongTimeout;
		/// <summary>
		/// One-shot timer created with an infinite period; each CheckPingPongAsServer run
		/// reschedules it through ChangePingTimerTo.
		/// </summary>
		private Timer pingTimer;
		/// <summary>
		/// Pending read from ReListen, waited on by HandleCloseResponse.
		/// </summary>
		private IAsyncResult readResult;

		/// <summary>
		/// Receives the first frame byte of each asynchronous read; the callback copies it into
		/// wsh.bufferedFinRSVOpcode.
		/// </summary>
		private readonly byte[] bufferedByteAsyncHelper = new byte[1];

		/// <summary>
		/// Created once in the constructor and reused by every BeginRead in ReListen.
		/// </summary>
		private readonly AsyncCallback onProcessReListenCall;

		/// <summary>
		/// Serializes disposal and rescheduling of pingTimer.
		/// </summary>
		private readonly Mutex pingMutex = new Mutex("ping period timer mutex");

		public WebSocketServerDriver(RfcAbstractChannelDriver driver, RfcAbstractChannelDriver.RfcProgramType type, RfcConnection connection, RfcConfigParameters parameters)
			: base(driver, type, connection.control)
		{
			this.connection = connection;

			string value;

			// A configured value is read as whole seconds. A zero ping period disables the timer
			// in Accept, and a zero pong timeout keeps the connection open when no pong comes.
			if (parameters.TryGetValue("WS_PING_PERIOD", out value))
			{
				pingPeriod = TimeSpan.FromSeconds(uint.Parse(value));
			}
			else
			{
				pingPeriod = TimeSpan.FromSeconds(defaultPingPeriod);
			}

			if (parameters.TryGetValue("WS_PONG_TIMEOUT", out value))
			{
				pongTimeout = TimeSpan.FromSeconds(uint.Parse(value));
			}
			else
			{
				pongTimeout = TimeSpan.FromSeconds(defaultPongTimeout);
			}

			sentPing = false;
			receivedPong = false;
			onProcessReListenCall = OnProcessReListenCall;
		}

		/// <summary>
		/// Disposes the ping timer even when SendClose was never called.
		/// </summary>
		~WebSocketServerDriver()
		{
			DisposePingTimer();
		}

		private void DisposePingTimer()
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pingMutex);
			lock (pingMutex) {
				if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pingMutex);
				try {
					if (pingTimer != null)
					{
						pingTimer.Dispose();
					}
				} finally {
					if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		internal static uint DefaultPingPeriod
		{
			get
			{
				return defaultPingPeriod;
			}
			set
			{
				// Zero restores the built-in default; for example, setting 0 yields 300.
				defaultPingPeriod = value > 0 ? value : DEFAULT_PING_PERIOD;
			}
		}

		internal static uint DefaultPongTimeout
		{
			get
			{
				return defaultPongTimeout;
			}
			set
			{
				defaultPongTimeout = value > 0 ? value : DEFAULT_PONG_TIMEOUT;
			}
		}

		public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Only a CONNECTED or ACTIVE driver starts a read; in any other state nothing is read, yet
		/// RFC_OK is still returned.
		/// </summary>
		public override int ReListen(RfcConnectionBase conn)
		{
			IAsyncRfcIOStreamExtended networkStream = channelDriver.GetStream();
			bool traceApiCalls = RfcUtilities.IsTraceOn(wsh.control.trace, RfcTracing.CALLBACK);

			if (traceApiCalls)
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), conn);
			}

			if (State == RfcAbstractChannelDriver.InternalState.CONNECTED || State == RfcAbstractChannelDriver.InternalState.ACTIVE)
			{
				State = RfcAbstractChannelDriver.InternalState.ACTIVE;

				try
				{
					// Reads exactly one byte. The callback state carries the connection, this
					// driver and the stream, so the static callback can reach them.
					readResult = networkStream.BeginRead(bufferedByteAsyncHelper, 0, 1, onProcessReListenCall, new AsyncReListenWebsocketCallbackState(conn as RfcConnection, this, networkStream));

				}
				catch (Exception e)
				{
					if (traceApiCalls)
					{
						RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
					}
					throw;
				}
			}

			if (traceApiCalls)
			{
				RfcTrace.EndApi(MethodBase.GetCurrentMethod());
			}

			return RFC_OK;
		}

		/// <summary>
		/// Completion callback for ReListen's one-byte read. Ping, pong and close frames are
		/// consumed here and the read is re-armed, so the driver stays ACTIVE between requests. Any
		/// other frame switches the state to CONNECTED and runs the RFC worker on this thread.
		/// </summary>
		private static void OnProcessReListenCall(IAsyncResult ar)
		{
			AsyncReListenWebsocketCallbackState state = ar.AsyncState as AsyncReListenWebsocketCallbackState;
			RfcConnection conn = state.connection;
			WebSocketServerDriver wsDriver = state.wsDriver;
			bool traceApiCalls = RfcUtilities.IsTraceOn(conn.control.trace, RfcTracing.API_CALLS);

			if (traceApiCalls)
			{
				RfcTrace.BeginApi(wsDriver, MethodBase.GetCurrentMethod());
			}

			// HandleCloseResponse sets closed when the pending read did not finish in time; the
			// callback then stops at once.
			if (wsDriver.wsh.closed)
			{
				if (traceApiCalls)
				{
					RfcTrace.WriteText("Connection already closed for {0}", new object[] { state.connection });
					RfcTrace.EndApi(MethodBase.GetCurrentMethod());
				}
				return;
			}

			if (!state.networkStream.IsClosed())
			{
				try
				{
					state.networkStream.EndRead(ar);

					int rsvfinOpcode = wsDriver.wsh.bufferedFinRSVOpcode = wsDriver.bufferedByteAsyncHelper[0];
					// Masks away the upper four bits (FIN and RSV), leaving the opcode.
					int opcode = rsvfinOpcode & 0b1111;
					if (opcode == OPCODE_PING || opcode == OPCODE_PONG || opcode == OPCODE_CLOSE)
					{
						int r = 0;
						// InternalRead with a null buffer processes the control frame whose first
						// byte is already buffered. A CLOSING state afterwards ends the connection
						// instead of listening again.
						wsDriver.wsh.InternalRead(null, ref r);

						if (wsDriver.State == RfcAbstractChannelDriver.InternalState.CLOSING)
						{
							try
							{
								conn.RFCServer.CloseConnection(conn);
							}
							catch (Exception)
							{
								// ignore
							}
						}
						else
						{
							wsDriver.ReListen(conn);
						}
					}
					else
					{
						// Data frame: the state leaves ACTIVE before the worker processes the
						// request on this thread.
						wsDriver.State = RfcAbstractChannelDriver.InternalState.CONNECTED;

						RfcConnection.RfcServerWorkerThreadProc(conn);
					}
				}
				catch (Exception)
				{
					try
					{
						conn.RFCServer.CloseConnection(conn);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
			else
			{
				try
				{
					conn.RFCServer.CloseConnection(conn);
				}
				catch (Exception)
				{
					// ignore
				}
			}

			if (traceApiCalls)
			{
				RfcTrace.EndApi(MethodBase.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Does nothing when the control already reports connected. Otherwise the accept, handshake
		/// and timer setup all run under ioStreamMutex. CONNECTED is set only after all of them
		/// succeed, so an exception leaves the state INITIAL.
		/// </summary>
		public override int Accept(int timeout)
		{
			if (!wsh.control.connected)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				lock (ioStreamMutex) {
					if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
					try {
						State = RfcAbstractChannelDriver.InternalState.INITIAL;

						channelDriver.Accept(timeout);

						State = RfcAbstractChannelDriver.InternalState.INITIAL;

						bool isHTTP10 = false;
						string receivedSecWebSocketKey;

						ReadAndCheckUpgradeHandshakeFromClient(out isHTTP10, out receivedSecWebSocketKey);

						SendUpgradeResponse(isHTTP10, receivedSecWebSocketKey);

						wsh.lastIOActivity = DateTime.Now;

						// A zero ping period means no timer and thus no pings. Otherwise the first
						// check fires pingPeriod after the handshake, with no periodic repeat.
						if (!pingPeriod.Equals(TimeSpan.Zero))
						{
							pingTimer = new Timer(CheckPingPongAsServer, null, pingPeriod, RfcUtilities.TIMESPAN_INFINITY);
						}
					} finally {
						if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
							RfcTrace.EndLockingEntry();
					}
				}

				State = RfcAbstractChannelDriver.InternalState.CONNECTED;
			}

			return RFC_OK;
		}

		/// <summary>
		/// Reads the request into a 5000-byte buffer, then checks the request line and required
		/// headers in a fixed order. Each failure gets a matching HTTP error response before the
		/// exception. Matched lines are set to null so they drop out of later searches; the header
		/// checks leave the found index in wsh.currentHeaderIndex.
		/// </summary>
		internal void ReadAndCheckUpgradeHandshakeFromClient(out bool isHTTP10, out string receivedSecWebSocketKey)
		{
			byte[] requestBytes = new byte[5000];

			int len = 0;
			bool endTooLong = true;

			// The first pass always reads, because len is 0 and endTooLong starts true. Afterwards
			// IsEndTag updates endTooLong after each read, and reading stops once the end tag is
			// seen. If 5000 bytes arrive without one, the loop ends with endTooLong still true and
			// the request is answered with 400.
			while (len < requestBytes.Length && ((len > 0 && (endTooLong = !WebSocketHelper.IsEndTag(requestBytes, len))) || (len < 123 && endTooLong)))
			{
				try
				{
					int r = channelDriver.Read(requestBytes, len, requestBytes.Length - len);

					if (r == 0)
					{
						throw new RfcCommunicationException("Handshake failed: end of stream, read: " + len + " bytes, \r\n" + Encoding.UTF8.GetString(requestBytes, 0, len), RfcBaseException.NCO_INVALID_PROTOCOL);
					}

					len += r;
				}
				catch (IOException e)
				{
					// A timeout after partial data is rethrown with the bytes received so far
					// added to the message.
					if (len != 0 && e.InnerException is SocketException && ((SocketException)e.InnerException).SocketErrorCode == SocketError.TimedOut)
					{
						throw new IOException("Returned server response:" + Environment.NewLine + Encoding.UTF8.GetString(requestBytes, 0, len), e);
					}

					throw;
				}
			}

			string request = Encoding.UTF8.GetString(requestBytes, 0, len);
			string[] lines = request.Split(WebSocketHelper.LINE_SEPARATOR_PATTERN, System.StringSplitOptions.None);

			if (RfcUtilities.IsTraceOn(wsh.control.trace, RfcTracing.API_CALLS))
			{
				RfcTrace.WriteText("{0}", request);
			}

			if (endTooLong)
			{
				SendHTTPFailureResponse(400, "Bad Request");

				throw new RfcCommunicationException("Handshake failed: end tag not read: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}

			if (!wsh.CheckHeaderFieldMatches(lines, "GET ".Length, "GET "))
			{
				SendHTTPFailureResponse(405, "Method Not Allowed");

				throw new RfcCommunicationException("Handshake failed: not a GET request: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}

			string resource = lines[wsh.currentHeaderIndex].Substring("GET ".Length);

			// The target must start with WS_URL_PATH (case-insensitive) and be followed directly
			// by a space, '?' or '#'. So the path followed by " HTTP/1.1" or "?x" passes, while
			// the bare path or the path plus another letter gets 404.
			if (!resource.StartsWith(WS_URL_PATH, StringComparison.OrdinalIgnoreCase) || resource.Length == WS_URL_PATH.Length || " ?#".IndexOf(resource[WS_URL_PATH.Length]) == -1)
			{
				SendHTTPFailureResponse(404, "Not Found");

				throw new RfcCommunicationException("Handshake failed: not a valid resource: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}

			isHTTP10 = false;
			resource = lines[wsh.currentHeaderIndex];

			// HTTP/1.0 is accepted and echoed in the response status line; any other version gets
			// 505.
			if (!resource.EndsWith("HTTP/1.1"))
			{
				if (!resource.EndsWith("HTTP/1.0"))
				{
					SendHTTPFailureResponse(505, "HTTP Version not supported");

					throw new RfcCommunicationException("Handshake failed: HTTP Version not supported: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
				}
				isHTTP10 = true;
			}

			lines[wsh.currentHeaderIndex] = null;

			if (!wsh.CheckHeaderFieldMatches(lines, WebSocketHelper.HEADER_HOST.Length, WebSocketHelper.HEADER_HOST))
			{
				SendHTTPFailureResponse(400, "Bad Request");

				throw new RfcCommunicationException("Handshake failed: request does not contain host header: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}
			// A host that does not appear in the local host name is only traced, never rejected.
			if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
			{
				string host = lines[wsh.currentHeaderIndex].Substring(WebSocketHelper.HEADER_HOST.Length);

				string hostName = Dns.GetHostName();

				if (!hostName.Contains(host))
				{
					RfcTrace.WriteText("Given host name {0} not part of  {1}", host, hostName);
				}
			}

			lines[wsh.currentHeaderIndex] = null;

			// The user agent is optional and just removed when present.
			if (wsh.CheckHeaderFieldMatches(lines, "user-agent: ".Length, "user-agent: "))
			{
				lines[wsh.currentHeaderIndex] = null;
			}

			if (!wsh.CheckHeaderFieldEquals(lines, "Upgrade: websocket"))
			{
				SendHTTPFailureResponse(426, "Upgrade Required");

				throw new RfcCommunicationException("Handshake failed: request does not contain upgrade WebSocket value: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}

			lines[wsh.currentHeaderIndex] = null;

			if (!wsh.CheckHeaderFieldMatches(lines, "Connection: Upgrade".Length, "Connection: Upgrade"))
			{
				SendHTTPFailureResponse(426, "Upgrade Required");

				throw new RfcCommunicationException("Handshake failed: request does not contain connection upgrade value: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}
			// Extra comma-separated tokens in the Connection header are tolerated and only traced.
			if (lines[wsh.currentHeaderIndex].Contains(","))
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.CALLBACK))
				{
					RfcTrace.WriteText("Connection header contains additional request: {0}", lines[wsh.currentHeaderIndex]);
				}
			}

			lines[wsh.currentHeaderIndex] = null;

			if (!wsh.CheckHeaderFieldEquals(lines, "Sec-WebSocket-Version: 13"))
			{
				SendHTTPFailureResponse(426, "Upgrade Required");

				throw new RfcCommunicationException("Handshake failed: request does not contain WebSocket version value: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}

			lines[wsh.currentHeaderIndex] = null;

			// A missing key gets 426. The key is turned by GenerateSecWebSocketKey into the value
			// that SendUpgradeResponse writes as Sec-WebSocket-Accept.
			if (!wsh.CheckHeaderFieldMatches(lines, WebSocketHelper.HEADER_SEC_WEBSOCKET_KEY.Length, WebSocketHelper.HEADER_SEC_WEBSOCKET_KEY))
			{
				SendHTTPFailureResponse(426, "Upgrade Required");

				throw new RfcCommunicationException("Handshake failed: request does not contain Sec-WebSocket-Key value: " + request, RfcBaseException.NCO_INVALID_PROTOCOL);
			}
			// receivedSecWebSocketKey must not be trimmed because base64 strings may end with "="
			receivedSecWebSocketKey = WebSocketHelper.GenerateSecWebSocketKey(lines[wsh.currentHeaderIndex].Substring(WebSocketHelper.HEADER_SEC_WEBSOCKET_KEY.Length));

			// An optional sap-passport header is parsed into the control. An invalid one is traced
			// and ignored, so the handshake still succeeds.
			if (wsh.CheckHeaderFieldMatches(lines, "sap-passport: ".Length, "sap-passport: "))
			{
				string passport = lines[wsh.currentHeaderIndex].Substring("sap-passport: ".Length);

				try
				{
					wsh.control.passport = new RfcPassport(passport);
				}
				catch (RfcBaseException e)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.CALLBACK))
					{
						RfcTrace.WriteText(e.ToString());
					}
				}

				lines[wsh.currentHeaderIndex] = null;
			}
		}

		/// <summary>
		/// Builds the 101 response; AddProprietaryHeaderFieldsAndFinishTag completes the header
		/// before it is sent and flushed.
		/// </summary>
		internal void SendUpgradeResponse(bool isHTTP10, string receivedSecWebSocketKey)
		{
			StringBuilder upgradeHeader = new StringBuilder(129);

			upgradeHeader.Append(isHTTP10 ? "HTTP/1.0 101" : "HTTP/1.1 101").Append(" ").Append(HEADER_SWITCHING_PROTOCOLS).Append("\r\n");
			upgradeHeader.Append("Upgrade: websocket").Append("\r\n");
			upgradeHeader.Append("Connection: Upgrade").Append("\r\n");
			upgradeHeader.Append("Sec-WebSocket-Accept: ");
			// receivedSecWebSocketKey must not be trimmed because base64 strings may end with "="
			upgradeHeader.Append(receivedSecWebSocketKey).Append("\r\n");
			wsh.AddProprietaryHeaderFieldsAndFinishTag(upgradeHeader);

			byte[] upgradeResponse = Encoding.UTF8.GetBytes(upgradeHeader.ToString());

			channelDriver.Write(upgradeResponse, upgradeResponse.Length);
			channelDriver.WriteFlush();
		}

		/// <summary>
		/// Sends a bare status line and empty line, then closes the channel, so the exception the
		/// caller throws next ends a connection that is already shut.
		/// </summary>
		internal void SendHTTPFailureResponse(int statusCode, string message)
		{
			StringBuilder header = new StringBuilder(35);

			header.Append("HTTP/1.1").Append(" ").Append(statusCode).Append(" ").Append(message).Append("\r\n");
			header.Append("\r\n");

			byte[] response = Encoding.UTF8.GetBytes(header.ToString());

			channelDriver.Write(response, response.Length);
			channelDriver.WriteFlush();
			channelDriver.Close();
		}

		/// <summary>
		/// Writes a ping frame with PING_DATA as payload and its length in a single byte. The flags
		/// are set only after the flush, so a failed write leaves sentPing false, which
		/// CheckPingPongAsServer treats as a reason to close.
		/// </summary>
		private void SendPing()
		{
			channelDriver.WriteByte(FIN | OPCODE_PING);

			channelDriver.WriteByte((byte)WebSocketHelper.PING_DATA.Length);
			channelDriver.Write(WebSocketHelper.PING_DATA, WebSocketHelper.PING_DATA.Length);

			channelDriver.WriteFlush();

			sentPingTimestamp = DateTime.Now;
			sentPing = true;
			receivedPong = false;
		}

		/// <summary>
		/// A pong counts only if its payload equals PING_DATA byte for byte. A mismatch is traced
		/// and returns false, leaving sentPing set so the pong timeout still applies.
		/// </summary>
		internal override bool HandlePong(byte[] recBuffer)
		{
			if (!WebSocketHelper.PING_DATA.SequenceEqual(recBuffer))
			{
				if (RfcUtilities.IsTraceOn(wsh.control.trace, RfcTracing.CALLBACK))
				{
					RfcTrace.WriteText("ping data {0} not equal to pong data {1}", BitConverter.ToString(WebSocketHelper.PING_DATA).Replace("-", ""), BitConverter.ToString(recBuffer).Replace("-", ""));
				}
				return false;
			}
			sentPing = false;
			receivedPong = true;

			return true;
		}


		/// <summary>
		/// Echoes the given payload in a pong frame, with its length cast into one byte.
		/// </summary>
		internal override void SendPong(byte[] buffer)
		{
			channelDriver.WriteByte(FIN | OPCODE_PONG);

			channelDriver.WriteByte((byte)buffer.Length);
			channelDriver.Write(buffer, buffer.Length);

			channelDriver.WriteFlush();
		}

		/// <summary>
		/// Disposes the ping timer first so no ping follows the close frame, then sends a close
		/// frame with an empty payload.
		/// </summary>
		internal override void SendClose()
		{
			DisposePingTimer();

			channelDriver.WriteByte(FIN | OPCODE_CLOSE);
			channelDriver.WriteByte((byte)0);

			channelDriver.WriteFlush();

			wsh.sentClose = true;
		}

		/// <summary>
		/// Gives the pending read up to one second. If it has not completed, all streams are closed
		/// and the helper is marked closed, which makes the read callback return immediately.
		/// </summary>
		internal override void HandleCloseResponse()
		{
			if (readResult != null)
			{
				if (!readResult.AsyncWaitHandle.WaitOne(1000))
				{
					wsh.CloseAll();
					wsh.closed = true;
				}
			}
		}

		/// <summary>
		/// Timer callback. With no ping outstanding, it sends one only after pingPeriod of I/O
		/// silence, otherwise it reschedules for the remaining time. For example, with pingPeriod
		/// 300 s and the last I/O 120 s ago, the next check runs in 180 s. After a ping it waits
		/// pongTimeout, or pingPeriod if that is zero. With a ping outstanding, a pong restarts the
		/// period, a zero pongTimeout keeps waiting, and otherwise the connection is closed.
		/// </summary>
		private void CheckPingPongAsServer(object obj)
		{
			bool traceApiCalls = RfcUtilities.IsTraceOn(wsh.control.trace, RfcTracing.API_CALLS);
			TimeSpan waitForIOActivity = DateTime.Now - wsh.lastIOActivity;

			if (!sentPing)
			{
				if (traceApiCalls)
				{
					RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), State, wsh.lastIOActivity);
					RfcTrace.WriteText("LastIO at {0}, ping not sent", wsh.lastIOActivity);
				}

				if (waitForIOActivity < pingPeriod)
				{
					TimeSpan wait = pingPeriod - waitForIOActivity;

					WebSocketHelper.ChangePingTimerTo(wait, pingMutex, pingTimer);

					if (traceApiCalls)
					{
						RfcTrace.WriteText("Retry ping sending in {0}", wait);
						RfcTrace.EndApi(MethodBase.GetCurrentMethod());
					}

					return;
				}

				if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				// The ping is written under ioStreamMutex so it cannot interleave with a data
				// frame from Write. Send errors are logged rather than thrown and show up as
				// sentPing staying false.
				lock (ioStreamMutex) {
					if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
					try {
						SendPing();
					} catch (Exception e) {
						if (RfcUtilities.IsTraceOn(RfcTracing.CALLBACK))
						{
							RfcTrace.WriteText(e.ToString());
						}
						RfcTrace.LogError(e);
					} finally {
						if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
							RfcTrace.EndLockingEntry();
					}
				}

				if (sentPing)
				{
					if (pongTimeout.Equals(TimeSpan.Zero))
					{
						WebSocketHelper.ChangePingTimerTo(pingPeriod, pingMutex, pingTimer);
					}
					else
					{
						WebSocketHelper.ChangePingTimerTo(pongTimeout, pingMutex, pingTimer);
					}
				}
				else
				{
					if (traceApiCalls)
					{
						RfcTrace.WriteText("Going to close connection {0} after ping sending was not successful", connection);
					}
					try
					{
						connection.RFCServer.CloseConnection(connection);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
			else
			{
				if (traceApiCalls)
				{
					RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), State, wsh.lastIOActivity);
					RfcTrace.WriteText("LastIO at {0}, ping sent at {1}, {2}", wsh.lastIOActivity, sentPingTimestamp, receivedPong ? "received pong" : "no pong received");
				}

				if (receivedPong)
				{
					// HandlePong already cleared sentPing, so the next tick takes the idle-check
					// path.
					receivedPong = false;
					WebSocketHelper.ChangePingTimerTo(pingPeriod, pingMutex, pingTimer);
				}
				else if (pongTimeout.Equals(TimeSpan.Zero))
				{
					if (traceApiCalls)
					{
						RfcTrace.WriteText("No pong answer received, waiting again for deactivated pong timeout");
					}
					WebSocketHelper.ChangePingTimerTo(pingPeriod, pingMutex, pingTimer);
				}
				else
				{
					if (traceApiCalls)
					{
						RfcTrace.WriteText("Going to close connection {0} after not receiving pong answer", connection);
					}
					try
					{
						connection.RFCServer.CloseConnection(connection);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}

			if (traceApiCalls)
			{
				RfcTrace.EndApi(MethodBase.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Writes data over the websocket connection from the given buffer.
		/// OP-Code will be "binary frame" (2).
		/// </summary>
		/// <param name="buffer">The data to write. Must not be null.</param> 
		/// <param name="payloadlength">The payloadlength.</param>
		public override void Write(byte[] buffer, int payloadlength)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
			// Holding ioStreamMutex keeps the header, length and payload of one frame together
			// against pings sent from the timer thread.
			lock (ioStreamMutex) {
				if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				try {
					channelDriver.WriteByte(FIN | OPCODE_BINARY);

					// Length encoding: above 65535, PAYLOAD_LEN_LARGE is followed by the bytes
					// from LongAsByteArray. From PAYLOAD_LEN_MEDIUM up to 65535,
					// PAYLOAD_LEN_MEDIUM is followed by two bytes. Smaller lengths go directly
					// into the second byte. For example, 70000 takes the first branch.
					if (payloadlength > 0xFFFF)
					{
						channelDriver.WriteByte(PAYLOAD_LEN_LARGE);
						byte[] lengthBytes = RfcUtilities.LongAsByteArray(payloadlength);
						channelDriver.Write(lengthBytes, lengthBytes.Length);
					}
					else if (payloadlength >= PAYLOAD_LEN_MEDIUM)
					{
						channelDriver.WriteByte(PAYLOAD_LEN_MEDIUM);
						byte[] lengthBytes = RfcUtilities.ShortAsByteArray((ushort)payloadlength);
						channelDriver.Write(lengthBytes, lengthBytes.Length);
					}
					else
					{
						channelDriver.WriteByte((byte)payloadlength);
					}

					channelDriver.Write(buffer, payloadlength);
					channelDriver.WriteFlush();
				} finally {
					if (RfcUtilities.IsTraceOn(RfcTracing.EVENT))
						RfcTrace.EndLockingEntry();
				}
			}
		}
	}
}
