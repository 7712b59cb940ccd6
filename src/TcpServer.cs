/*
 * Runs a TCP listener for WebSocket RFC clients. Initialize reads the port and TLS settings from
 * the configuration, and Start binds a TcpListener and starts a background thread whose
 * ListenerRun loop accepts clients. Each accepted client goes to the thread pool, where
 * OnProcessClient wraps it in an RfcConnection with a channel driver and runs the server worker on
 * that same pool thread. ConnectionCount and the allowNewConnections event link the two sides: the
 * listener waits once the count reaches MaxConnectionCount, and CloseConnection lowers the count
 * and wakes it. Start, Shutdown and UpdateConfigParameters serialize on mutex, and KillListener
 * expects that lock to be held.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Carries the accepted client and its server into the static OnProcessClient, since a
    /// WaitCallback receives a single state object.
    /// </summary>
    internal class AsyncServerCallbackState
    {
        internal TcpServer server;

        internal TcpClient tcpClient;

        internal AsyncServerCallbackState(TcpClient tcpClient, TcpServer server)
        {
            this.tcpClient = tcpClient;
            this.server = server;
        }

    }

    /// <summary>
    /// In this class every state change is raised as an event first and assigned afterwards, so
    /// each event reports both the old and the new state.
    /// </summary>
    internal class TcpServer : RfcServer
    {
        /// <summary>
        /// Parsed from WSPORT by Initialize; Start binds the listener to this port on every local
        /// interface.
        /// </summary>
        protected int port;
        protected string x509SerialNumber;
        protected string x509CertSubjectDN;
        protected string x509CertIssuerDN;
        protected string partnerAuth;
        /// <summary>
        /// Built by Initialize only while TLS is on, from the three certificate fields and
        /// partnerAuth; OnProcessClient passes it to each new channel driver.
        /// </summary>
        protected X509CertificateHandlerServer certHandler;
        /// <summary>
        /// Loop flag of ListenerRun: set by ListenerStart before the thread starts and cleared by
        /// KillListener to end the loop.
        /// </summary>
        protected bool listening;
        protected Thread listenerThread;
        protected TcpListener listener;
        /// <summary>
        /// Starts as true but Initialize replaces it with the value the channel driver factory
        /// derives from the parameters.
        /// </summary>
        protected bool useTLS = true;

        /// <summary>
        /// Created unsignaled; CloseConnection and KillListener signal it to release a listener
        /// thread blocked at the connection limit, and being auto-reset each signal lets one wait
        /// pass.
        /// </summary>
        protected AutoResetEvent allowNewConnections = new AutoResetEvent(false);

        internal TcpServer(string rfcServerName, RfcConfigParameters configParameters,
            Type[] functionHandlers, RfcRepository repository)
            : base(rfcServerName, configParameters, functionHandlers, repository)     
        {
            // The count is reset before Initialize, which throws RfcConfigurationException on a
            // missing or invalid WSPORT, USE_TLS or partner-authentication value and so fails
            // construction.
            this.ConnectionCount = 0;
            Initialize();
        }

        /// <summary>
        /// Runs only the base constructor; Initialize is not called here, so the port, the TLS
        /// fields and certHandler keep their defaults.
        /// </summary>
        internal TcpServer(RfcServer server)
            :base(server)
        {
        }


        private void Initialize()
        {
            string paramValue;

            // WSPORT is mandatory: an absent or empty value throws, and a value such as "8080x"
            // fails TryParse and throws as well.
            if (this.parameters.TryGetValue("WSPORT", out paramValue) && !string.IsNullOrEmpty(paramValue))
            {
                if (!Int32.TryParse(paramValue, out this.port))
                {
                    throw new RfcConfigurationException("WSPORT is not a number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                }
            }
            else
            {
                throw new RfcConfigurationException("Missing required parameter: When using a websocket server, WSPORT needs to be in the set of configuration parameters.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }

            // Only an absent, empty, "1" or "0" value passes; for example "true" or "yes" is
            // rejected.
            if (this.parameters.TryGetValue("USE_TLS", out paramValue) && !string.IsNullOrEmpty(paramValue) && !"1".Equals(paramValue) && !"0".Equals(paramValue))
            {
                throw new RfcConfigurationException("USE_TLS needs to be a valid parameter: 1 or 0.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }
            useTLS = RfcChannelDriverFactory.UseTLS(this.parameters);

            if (this.useTLS)
            {
                // Each certificate field is assigned only when its key is present; an absent key
                // leaves the field as it was.
                if (this.parameters.TryGetValue("X509CERT_SUBJECT_DN", out paramValue))
                {
                    this.x509CertSubjectDN = paramValue;
                }

                if (this.parameters.TryGetValue("X509CERT_ISSUER_DN", out paramValue))
                {
                    this.x509CertIssuerDN = paramValue;
                }
                if (this.parameters.TryGetValue("X509CERT_SERIALNUMBER", out paramValue))
                {
                    this.x509SerialNumber = paramValue;
                }

                if (this.parameters.TryGetValue("TLS_SERVER_PARTNER_AUTHENTICATION", out paramValue))
                {
                    // The comparison is exact and case-sensitive, so "none" or "Required" is
                    // rejected.
                    if (!"NONE".Equals(paramValue) && !"REQUEST".Equals(paramValue) && !"REQUIRED".Equals(paramValue)) {
                        throw new RfcConfigurationException("TLS_SERVER_PARTNER_AUTHENTICATION needs to be a valid parameter: NONE, REQUEST, or REQUIRED.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                    }
                    this.partnerAuth = paramValue;
                }

                // The handler is rebuilt on every Initialize call with TLS on; with TLS off no
                // handler is created here.
                this.certHandler = new X509CertificateHandlerServer(this.x509CertSubjectDN, this.x509CertIssuerDN,
                    this.x509SerialNumber, this.partnerAuth);
            }
        }


        public override void Start()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            lock (this.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                try
                {
                    // Stopping and Invalid throw inside the try, so the catch below also moves
                    // such a server to Broken; Starting, Running and HA_Broken are only traced,
                    // and every other state starts the server.
                    switch (this.state)
                    {
                        case RfcServerState.Stopping:
                        case RfcServerState.Invalid:
                            throw new RfcInvalidStateException("Cannot start server " + this.Name + " because it is " + this.state.ToString().ToLower());
                        case RfcServerState.Starting:
                        case RfcServerState.Running:
                        case RfcServerState.HA_Broken:
                            if (this.traceLevel.level != 0) RfcTrace.WriteText("Ignoring attempt to (re)start server {0} because it is {1}", this.Name, this.state.ToString().ToLower());
                            break;

                        default:
                            //Start the server: Create TCPListener, and pass it to the socket handling code.
                            this.RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(this.state, RfcServerState.Starting));
                            this.state = RfcServerState.Starting;
                            // IPAddress.Any accepts connections on all local interfaces; a new
                            // listener object is created on each start.
                            this.listener = new TcpListener(IPAddress.Any, this.port);
                            // Binds the port and starts the accept thread; if this throws, the
                            // state never reaches Running.
                            this.ListenerStart();
                            this.RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(this.state, RfcServerState.Running));
                            this.state = RfcServerState.Running;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Stops any listener and thread already created so a failed start does not
                    // keep the port bound, then marks the server Broken and rethrows.
                    KillListener();
                    RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Broken));
                    state = RfcServerState.Broken;
                    RfcTrace.LogError(e);
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                }
            }
            // Reached only on success; the failure path ends its trace entry inside the catch.
            if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
        }

        public override void Start(string[] args)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            lock (this.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                try
                {
                    // Always throws RfcInvalidParameterException, so this server type can be
                    // started only through the parameterless Start.
                    throw new RfcInvalidParameterException("Not supported for starting a socket Server");
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                }
            }
        }

        internal void ListenerStart()
        {
            // A thread from an earlier start that is still alive gets up to 10 seconds to finish
            // before the start is refused with RfcInvalidStateException.
            if ((listenerThread != null) && listenerThread.IsAlive)
            {
                RfcTrace.LogError("Previous WS Listener is not stopped");
                RfcTrace.WriteText("Previous WS Listener is not stopped");
                if (!listenerThread.Join(TimeSpan.FromSeconds(10)))
                {
                    throw new RfcInvalidStateException("Listener thread for WS can not be stopped");
                }
            }

            // The socket is bound here, before the listener thread starts, so a port conflict
            // reaches Start's catch block and leaves the server Broken.
            try
            {
                listener.Start();
            }catch(SocketException se)
            {
                RfcTrace.LogError(se);
                throw;
            }

            // The flag must be true before the thread starts, because ListenerRun checks it on
            // entry and would otherwise return at once.
            listening = true;
            // A background thread does not keep the process alive at exit; the name carries the
            // server name for tracing.
            listenerThread = new Thread(ListenerRun)
            {
                IsBackground = true,
                Name = "TCPListenerThread-" + this.Name
            };
            listenerThread.Start();
        }       

        internal void ListenerRun()
        {
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.FUNCTION_BODY)) RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());

            while (listening)
            {
                try
                {                    
                    // Blocks until a client connects; KillListener ends this wait by stopping the
                    // listener.
                    TcpClient tcpClientSocket = listener.AcceptTcpClient();
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.FUNCTION_BODY)) RfcTrace.WriteText("Accept Tcp Client {0}", tcpClientSocket.ToString());
                    // The count is raised under the connections lock, the same lock
                    // CloseConnection uses to lower it, before the client is queued.
                    lock (connections) ConnectionCount++;
                    // Processing moves to a thread-pool thread so this loop can return to
                    // AcceptTcpClient at once.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnProcessClient), new AsyncServerCallbackState(tcpClientSocket, this));

                    // With MaxConnectionCount 2, the second accept makes the count 2 and the
                    // thread waits; a CloseConnection lowers it to 1 and signals, the loop
                    // rechecks and accepting resumes. KillListener clears listening and signals,
                    // which also ends the wait.
                    while (listening && ConnectionCount == MaxConnectionCount) {
                        allowNewConnections.WaitOne();
                    }
                }
                catch (SocketException se)
                {
                    // With listening false the exception is taken as the expected result of
                    // KillListener stopping the listener and is only traced; otherwise it is
                    // logged and the loop keeps accepting.
                    if (listening)
                    {
                        RfcTrace.LogError(se);
                        RfcTrace.WriteText("Exception while listening: {0} ", se.ToString());
                    }
                    else
                    {
                        if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.FUNCTION_BODY)) RfcTrace.WriteText("Listener thread was shutdown by user");
                    }
                }catch(Exception e)
                {
                    // Any other exception is logged and the loop continues while listening is
                    // still true.
                    RfcTrace.LogError(e);
                    RfcTrace.WriteText("Exception while listening: {0} ", e.ToString());
                }
            }
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.FUNCTION_BODY)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
        }

        //we dont use 'this' in the follow method, so it is static.
        private static void OnProcessClient(object state)
        {
            // The state object is the AsyncServerCallbackState queued by ListenerRun.
            AsyncServerCallbackState cbState = state as AsyncServerCallbackState;
            TcpServer server = cbState.server;

            bool isTrace = RfcUtilities.IsTraceOn(server.TraceLevel, RfcTracing.FUNCTION_BODY);

            if (isTrace) RfcTrace.BeginApi(server, MethodInfo.GetCurrentMethod(), state);

            RfcConnection conn = null;
            try
            {
                                
                // The connection takes the server's trace level; the driver built next uses the
                // server type, the accepted TcpClient, the TLS flag, certHandler and the server
                // parameters.
                conn = new RfcConnection(server.TraceLevel);
                RfcAbstractChannelDriver stream = RfcChannelDriverFactory.CreateWithStream(server.Type, conn,
                    cbState.tcpClient, server.useTLS, server.certHandler, server.parameters);

                // The connection is bound to the server and stream and marked busy before it is
                // added to the connections list.
                conn.AcceptAsServer(server, stream);                
                conn.control.busy = true;

                //don't start the listener thread until after we've added ourselves to the connections list
                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), server.connections);
                lock (server.connections)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), server.connections);
                    server.connections.Add(conn);
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                }

                // We call this immediately, so that it stays within the current worker thread.
                // This is done as TCP connections are so fast to create, that a new one is demanded within 1-2 ms
                // of the old one. Having that for a thread creation was asking too much of the system and
                // would result in exceptions about not being able to create a thread
                RfcConnection.RfcServerWorkerThreadProc(conn);

                if (isTrace) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e1)
            {
                // Cleanup closes the client socket, reports the error through the server error
                // event and calls CloseConnection, which also lowers ConnectionCount and wakes a
                // waiting listener. The inner catch keeps a cleanup failure from escaping the
                // thread-pool callback, where an unhandled exception would end the process.
                try
                {
                    RfcTrace.LogError(e1);
                    cbState.tcpClient.Close();
                    server.RaiseRfcServerErrorEvent(new RfcServerErrorEventArgs(conn.RFCServerContext, e1));
                    /*
                     * Clean up inconsistencies from partly created connection
                     */
                    server.CloseConnection(conn);
                }catch(Exception e2)
                {
                    RfcTrace.LogError(e2);
                }
                finally {
                    if (isTrace) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e1);
                }
            }
        }

        /// <summary>
        /// Each close lowers the count under the same lock ListenerRun uses to raise it, then
        /// signals the event so a listener waiting at the connection limit rechecks.
        /// </summary>
        internal override void CloseConnection(RfcConnection conn)
        {
            base.CloseConnection(conn);
            lock (connections) ConnectionCount--;
            allowNewConnections.Set();
        }

        public override void Shutdown(bool abortRunningCalls)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            lock (this.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), abortRunningCalls);
                try
                {
                    // Stopping, Stopped and Invalid are only traced; any other state, Broken
                    // included, is shut down.
                    if (this.state == RfcServerState.Stopping || this.state == RfcServerState.Stopped || this.state == RfcServerState.Invalid)
                    {
                        if (this.traceLevel.level != 0) RfcTrace.WriteText("ignoring attempt to stop server {0} because it is {1}", this.Name, this.state.ToString().ToLower());
                    }
                    else
                    {
                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopping));
                        this.state = RfcServerState.Stopping;

                        // The listener goes first so no new client is accepted while existing
                        // connections are being closed.
                        KillListener();

                        // A hard shutdown only logs a warning and closes connections at once;
                        // otherwise, while RfcServer.ActiveListenerThreads is above zero,
                        // WaitBeforeShutdown runs before closing.
                        if (abortRunningCalls)
                        {
                            RfcTrace.LogWarning("Hard shutdown of server {0}", Name);
                            if (traceLevel.level != 0)
                            {
                                RfcTrace.WriteText("ATTENTION: hard shutdown of server {0} may inevitably trigger several exceptions (mainly System.NullReferenceException) shown in log file(s)", Name);
                            }
                        }
                        else if (RfcServer.ActiveListenerThreads > 0)
                        {
                            //wait TIMEOUT seconds before continuing to close connections. 
                            WaitBeforeShutdown();
                        }

                        if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this.connections);
                        lock (this.connections)
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), connections);
                            try
                            {
                                // Each close is wrapped on its own, so a failing connection is
                                // logged and the rest are still closed before the list is cleared.
                                foreach (RfcConnection conn in this.connections)
                                {
                                    if (conn != null)
                                    {
                                        try
                                        {
                                            conn.Close();
                                        }
                                        catch (Exception e)
                                        {
                                            RfcTrace.LogError(e);
                                        }
                                    }
                                }

                                this.connections.Clear();
                            }
                            finally
                            {
                                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                            }
                        }

                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopped));
                        // Stopped is set only after the list is cleared; an exception before that
                        // leaves the server in Stopping and is rethrown.
                        state = RfcServerState.Stopped;  
                    }
                    if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);
                    if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_CALL)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Call from locked state
        /// </summary>
        private void KillListener()
        {
            // Stop listening for new clients..

            listening = false;
            // Releases a listener thread waiting at the connection limit; with listening already
            // false it leaves its loop instead of waiting again.
            allowNewConnections.Set();
            if (listener != null)
            {
                // Stopping the listener ends a blocked AcceptTcpClient with an exception that
                // ListenerRun, seeing listening false, only traces; clearing the flag first is
                // what makes that so.
                listener.Stop();
            }

            // Without a thread, as before the first start, there is nothing to join; a thread not
            // finished within 10 seconds makes the call throw.
            if ((listenerThread != null) && !listenerThread.Join(TimeSpan.FromSeconds(10)))
            {
                throw new RfcInvalidStateException("Listener thread for WS can not be stopped");
            }
        }

        internal override void UpdateConfigParameters(RfcConfigParameters changedConfigParameters)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            lock (this.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                // The trace level is read before the update, which can change it, so the entry and
                // exit traces use the same level.
                var traceLevelForUpdateChanges = this.traceLevel.level;
                if (RfcUtilities.IsTraceOn(this.traceLevel.level, RfcTracing.FUNCTION_BODY)) RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), changedConfigParameters);
                try
                {
                    base.UpdateConfigParameters(changedConfigParameters);
                    // Initialize re-reads and revalidates the port and TLS settings from the
                    // updated parameters; the running listener is not rebound here.
                    Initialize();

                    if (RfcUtilities.IsTraceOn(traceLevelForUpdateChanges, RfcTracing.FUNCTION_BODY)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                catch (Exception e)
                {
                    if (traceLevelForUpdateChanges != 0) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.CONCURRENT_STATE_CHANGE)) RfcTrace.EndLockingEntry();
                }
            }
        }

        /*
         * Not (yet) relevant for WS
         */
        internal override void CheckState()
        {

        }

        /// <summary>
        /// Does nothing for this server type, like CheckState.
        /// </summary>
        internal override void ReregisterAndCheck()
        {

        }

        /// <summary>
        /// Delegates to the channel driver of the given connection.
        /// </summary>
        internal override void ReListen(RfcConnection conn)
        {
            conn.Driver.ReListen(conn);
        }                  

        internal override void UpdateConnections()
        {
        }

        /// <summary>
        /// Maps a changed configuration key to the server's response; matching is exact and
        /// case-sensitive, and any key not listed yields DO_NOTHING.
        /// </summary>
        internal override RfcServer.ReactionType Reaction(string key)
        {
            switch (key)
            {
                // Initialize reads the port from WSPORT; TCPPORT chooses the server type.
                case "TCPPORT":
                case "WSPORT":
                case "USE_TLS":
                case "REPOSITORY_DESTINATION":
                    return RfcServer.ReactionType.RESTART;
                // These keys need only MODIFY.
                case "TRACE":
                case "CONNECTION_COUNT":
                case "MAX_CONNECTION_COUNT":
                case "REG_COUNT":
                case "MAX_REG_COUNT":
                case "USE_SAP_CODEPAGES":
                case "SERVER_RESTART_TIMEOUT":
                    return RfcServer.ReactionType.MODIFY;
                // Certificate keys need a restart only while TLS is on; with USE_TLS set to 0, a
                // changed X509CERT_SUBJECT_DN yields DO_NOTHING.
                case "X509CERT_SUBJECT_DN":
                case "X509CERT_ISSUER_DN":
                case "X509CERT_SERIALNUMBER":
                case "TLS_SERVER_PARTNER_AUTHENTICATION":
                    if (this.useTLS)
                    {
                        return RfcServer.ReactionType.RESTART;
                    }
                    break;
            }
            return RfcServer.ReactionType.DO_NOTHING;
        }

        /// <summary>
        /// The port read from WSPORT.
        /// </summary>
        internal int Port
        {
            get { return port; }
        }

        /// <summary>
        /// Always WEBSOCKET; OnProcessClient passes it to the channel driver factory.
        /// </summary>
        internal override RfcAbstractChannelDriver.RfcProgramType Type
        {
            get
            {
                return RfcAbstractChannelDriver.RfcProgramType.WEBSOCKET;
            }
        }
    }

    /// <summary>
    /// Bundles a connection, its WebSocket server driver and its network stream into the single
    /// state object a callback receives.
    /// </summary>
    internal class AsyncReListenWebsocketCallbackState
    {
        internal RfcConnection connection;
        internal WebSocketServerDriver wsDriver;
        internal IAsyncRfcIOStreamExtended networkStream;

        internal AsyncReListenWebsocketCallbackState(RfcConnection connection, WebSocketServerDriver wsDriver, IAsyncRfcIOStreamExtended networkStream)
        {
            this.connection = connection;
            this.wsDriver = wsDriver;
            this.networkStream = networkStream;
        }
    }

}
