/*
 * Runs a registered RFC server over CPIC connections. Starting registers a configured number of
 * connections, either on one gateway or on each gateway that a logon group lookup returns. A
 * single process-wide background listener thread then waits for incoming calls and hands each
 * ready connection to the thread pool. State changes are made under the shared mutex and reported
 * through state-changed events: Starting, Running, HA_Broken when only some gateways are served,
 * Broken when no connection exists, Stopping and Stopped. Three timers keep the server alive: a
 * restart timer retries DoStart while Broken, an update timer tops up or trims connections, and a
 * logon group timer re-reads the gateway list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector {
    /// <summary>The External Server - to be instantiated internally when options in <code>RfcConfigParameters</code>
    /// assigned to a <code>RfcDestination</code> describe an External Server.</summary>
    
    internal class CpicServer : RfcServer {
        /// <summary>
        /// Static, so one listener thread serves every CpicServer in the process; ListenerStart
        /// replaces it only when it is null or no longer alive.
        /// </summary>
        internal static Thread listenerThread = null;
        /// <summary>
        /// Due time and period of the logon group check timer, seeded from GeneralConfiguration in
        /// seconds; the LogonGroupCheckInterval setter can change it and reschedule a timer that is
        /// already running.
        /// </summary>
        TimeSpan logonGroupCheckInterval = TimeSpan.FromSeconds(GeneralConfiguration.LogonGroupCheckInterval);
        /// <summary>
        /// Moment the current restart or update timer series began; Restart measures elapsed time
        /// against RestartTimeout from here, and it is reset only when a new timer is created, not
        /// on each re-arm.
        /// </summary>
        DateTime beginTimerActivity;
        /// <summary>
        /// One-shot timer that calls UpdateConnections(object); it is not created while a restart
        /// timer exists, and its callback either re-arms it through TimerChange or disposes it.
        /// </summary>
        Timer updateConnectionsTimer = null;
        /// <summary>
        /// Periodic timer for CheckLogonGroupAndUpdateRegistration; DoStart creates it only when
        /// the gateway list is non-empty, and Shutdown disposes it.
        /// </summary>
        internal Timer logonGroupCheckTimer = null;
        /// <summary>
        /// Gateways served when a logon group is used, null otherwise; UpdateConnections walks it
        /// per gateway, the listener drops entries on timeouts, and the logon group check replaces
        /// it wholesale.
        /// </summary>
        internal List<LgGatewayEntry> regGateways = null;

        internal CpicServer(string rfcServerName, RfcConfigParameters configParameters, Type[] functionHandlers, RfcRepository repository)
            : base(rfcServerName, configParameters, functionHandlers, repository) { }
        internal CpicServer(RfcServer server) : base(server) { }
        /// <code> public virtual void Start();</code>
        ///<summary>Start the External Server.</summary>
        public override void Start() {
            // The LOCKING trace records the request before lock is entered, so a thread blocked on
            // mutex shows a request without a matching begin entry.
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                try {
                    // Start is a user call, so DoStart logs its own errors; holding mutex keeps it
                    // from interleaving with Shutdown, Restart and the timer callbacks.
                    DoStart(true);
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }

            }
        }

        /// <code>public virtual void Start(string[] args);</code> 
        ///<summary>Start the External Server. Alternative to the "alternative command line interface" (RFM AL_SERVER_START_EXT).</summary> 
        public override void Start(string[] args) {
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                try {
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                        RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { RfcUtilities.ArrayToString(args) });
                    }

                    // At least two non-empty arguments are required, and they go unchanged to
                    // ConnectAsServer. For example, null, a one-element array, or an array whose
                    // second element is empty all throw before the state changes.
                    if (args == null || args.Length < 2 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1])) {
                        throw new RfcInvalidParameterException("Invalid arguments for starting an RFC server");
                    }
                    // This start mode is allowed only from Stopped, unlike DoStart, which also
                    // starts again from Broken.
                    if (state != RfcServerState.Stopped) {
                        throw new RfcInvalidStateException("Server start is not possible. Current server state is " + state);
                    }

                    RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Starting));
                    state = RfcServerState.Starting;

                    RfcConnection conn = new RfcConnection(traceLevel.level);
                    try {
                        // If connecting fails, the connection is disposed before the rethrow, so
                        // nothing is added to connections; the finally block below still returns
                        // the state to Stopped.
                        conn.ConnectAsServer(this, args, parameters);
                    }
                    catch (Exception) {
                        conn.Dispose();
                        throw;
                    }

                    // The connection is listed before SetupAccessControl and before Running is
                    // reported, so Shutdown can find it and close it while it is being served.
                    connections.Add(conn);

                    SetupAccessControl();

                    RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Running));
                    state = RfcServerState.Running;

                    // The connection is served on the caller's thread, not through the listener
                    // thread. When AcceptAndDispatch returns or throws, the finally block reports
                    // Stopped, so this start lasts only as long as this call.
                    conn.AcceptAndDispatch();

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    // Errors are logged, traced and rethrown to the caller; the finally block
                    // below still sets Stopped.
                    RfcTrace.LogError(e);
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                    throw;
                }
                finally {
                    RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopped));
                    state = RfcServerState.Stopped;
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <code>public virtual void Shutdown(bool abortRunningCalls);</code> 
        ///<summary>Shutdown the running External Server.</summary> 
        ///<param name="abortRunningCalls">if true, abort server even if there are running calls</param> 
        public override void Shutdown(bool abortRunningCalls) {
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { abortRunningCalls });
                }

                try {

                    // Timers are stopped first and in every state, so even a shutdown that is
                    // ignored below leaves no restart, update or logon group callback pending;
                    // DeactivateRestartTimer disposes the update timer as well.
                    DeactivateRestartTimer();
                    if (logonGroupCheckTimer != null) {
                        logonGroupCheckTimer.Dispose();
                        logonGroupCheckTimer = null;
                    }

                    // Repeated shutdowns are harmless: Stopping, Stopped and Invalid only produce
                    // a trace line.
                    if (state == RfcServerState.Stopping || state == RfcServerState.Stopped || state == RfcServerState.Invalid) {
                        if (traceLevel.level != 0) {
                            RfcTrace.WriteText("ignoring attempt to stop server {0} because it is {1}", new object[] { Name, state.ToString().ToLower() });
                        }
                    }

                    else {
                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopping));
                        state = RfcServerState.Stopping;

                        // A hard shutdown closes connections even while calls run. A soft one
                        // calls WaitBeforeShutdown first, but only if the static
                        // RfcServer.ActiveListenerThreads count is above zero.
                        if (abortRunningCalls) {
                            RfcTrace.LogWarning("Hard shutdown of server {0}", Name);
                            if (traceLevel.level != 0) {
                                RfcTrace.WriteText("ATTENTION: hard shutdown of server {0} may inevitably trigger several exceptions (mainly System.NullReferenceException) shown in log file(s)", Name);
                            }
                        }
                        else {
                            if (0 < RfcServer.ActiveListenerThreads) {
                                WaitBeforeShutdown();
                            }
                        }

                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
                        }

                        // connections is locked because registration and trimming elsewhere also
                        // add to it and remove from it under this lock.
                        lock (connections) {
                            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
                            }

                            try {
                                // Each connection is cancelled, then closed, inside its own try,
                                // so a failing close is logged and the remaining connections are
                                // still closed; the list is emptied afterwards.
                                foreach (RfcConnection conn in connections) {
                                    if (conn != null) {
                                        try {
                                            conn.Cancel();
                                            conn.Close();
                                        }
                                        catch (Exception e) {
                                            RfcTrace.LogError(e);
                                        }
                                    }
                                }
                                connections.Clear();
                            }
                            finally {
                                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                                    RfcTrace.EndLockingEntry();
                                }
                            }
                        }
                        // Stopped is set right here after the loop rather than being left to
                        // CheckState.
                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopped));
                        state = RfcServerState.Stopped;
                    }

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    RfcTrace.LogError(e);
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                    throw;
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// logErrors only controls the log call in the outer catch; the exception is rethrown
        /// either way. Restart passes false for later retries to keep them out of the log.
        /// </summary>
        internal void DoStart(bool logErrors) {
            try {
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { logErrors });
                }

                // Stopping and Invalid are refused with an exception. Starting, Running and
                // HA_Broken are left alone. Every other state, such as Stopped or Broken, falls to
                // default and tries to register.
                switch (state) {

                    case RfcServerState.Stopping:
                    case RfcServerState.Invalid:
                        throw new RfcInvalidStateException("Cannot start server " + Name + " because it is " + state.ToString().ToLower());

                    case RfcServerState.Starting:
                    case RfcServerState.Running:
                    case RfcServerState.HA_Broken:
                        if (traceLevel.level != 0) {
                            RfcTrace.WriteText("Ignoring attempt to (re)start server {0} because it is {1}", new object[] { Name, state.ToString().ToLower() });
                        }
                        break;

                    default:
                        // newState starts at Running and is lowered by the catch blocks; oldState
                        // lets a repeated failure from Broken skip the log message.
                        RfcServerState newState = RfcServerState.Running;
                        RfcServerState oldState = state;
                        Exception failException = null;

                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Starting));
                        state = RfcServerState.Starting;

                        bool useLg = false;

                        try {
                            // Clearing regGateways first drops a stale gateway list when the logon
                            // group is no longer configured. Assigning it inside the call keeps it
                            // even if RegisterOnGateways throws, so the update timer can retry
                            // those gateways.
                            regGateways = null;
                            useLg = UseLogonGroup(parameters);
                            if (useLg) {
                                // With a logon group, ConnectionCount connections are registered
                                // on each gateway; for example, three gateways and ConnectionCount
                                // 2 give six registrations.
                                RegisterOnGateways(regGateways = CpicConnection.getLgGateways(parameters), ConnectionCount);
                            }
                            else {
                                // Without a logon group, all ConnectionCount connections go to the
                                // configured gateway. A failed registration leaves the loop, and
                                // the connections created before it stay in the list.
                                for (int i = 0; i < ConnectionCount; i++) {
                                    RfcConnection conn = new RfcConnection(traceLevel.level);
                                    conn.RegisterAsServer(this, parameters);
                                    connections.Add(conn);
                                }
                            }
                        }
                        catch (RfcCommunicationException e) { /* kind of error caught in CpicConnection::RegisterAsServer method */
                            RfcTrace.LogError(e);
                            failException = e;
                            // With zero connections the server becomes Broken and the restart
                            // timer is armed. With some connections it keeps serving them, becomes
                            // HA_Broken only in the logon group case, and the update timer tries
                            // to fill the gap.
                            if (connections.Count == 0) {
                                newState = RfcServerState.Broken;
                                if (oldState != RfcServerState.Broken) {
                                    RfcTrace.LogInfo("server {0} could not be started (no connections) and is now considered broken -- periodic restart attempts will follow", Name);
                                }
                                ActivateRestartTimer();
                            }
                            else {
                                if (useLg) {
                                    /* Only if Logon Group used: control timers, remove broken gateways, raise event and change state */
                                    newState = RfcServerState.HA_Broken;
                                }
                                DeactivateRestartTimer();
                                ActivateUpdateConnectionsTimer();
                            }
                        }
                        catch (Exception e) {
                            RfcTrace.LogError(e);
                            failException = e;
                            if (connections.Count == 0) {
                                newState = RfcServerState.Stopped;
                                RfcTrace.LogInfo("server {0} could not be started (no connections) and is now considered stopped -- no restart attempts will be made", Name);
                            }
                        }

                        // The listener is started only in states that have connections to serve.
                        if (newState == RfcServerState.Running || newState == RfcServerState.HA_Broken) {
                            ListenerStart();
                        }

                        // The logon group check timer also runs after a partial failure, as long
                        // as at least one gateway was found.
                        if (regGateways != null && regGateways.Count > 0) {
                            ActivateLogonGroupCheckTimer();
                        }

                        // The state is set before the saved exception is thrown, so the finally
                        // block in Restart sees the new state.
                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, newState));
                        state = newState;

                        if (failException != null) {
                            throw failException;
                        }

                        break;
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                if (logErrors) {
                    RfcTrace.LogError(e);
                }
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.APPLICATION_API)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        internal static void ListenerStart() {
            // The lock is on the CpicServer Type object, shared by every instance, so concurrent
            // starts of different servers create at most one listener thread.
            Type thisType = MethodBase.GetCurrentMethod().DeclaringType;
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), thisType);
            }

            lock (thisType) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), thisType);
                }

                try {
                    // A thread that has died is replaced, which is how ReregisterAndCheck revives
                    // the listener. IsBackground keeps the thread from holding the process open.
                    if (listenerThread == null || !listenerThread.IsAlive) {
                        listenerThread = new Thread(new ThreadStart(ListenerRun));
                        listenerThread.IsBackground = true;
                        listenerThread.Name = "RFC Listener";
                        listenerThread.Start();
                    }
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal static void ListenerRun() {
            // consecFailCount counts failures in a row. Failures one and two are logged, and the
            // second also announces that logging stops. Later failures are silent until a pass
            // succeeds and resets the count. Example: five failures then a success log two errors,
            // the notice, and "recovered from 5 consecutive failures".
            long consecFailCount = 0;
            while (true) {   /* listener is eternal: never ends */

                /* Enhanced to handle connection close for broken connections
                 * see report 2188509 */
                int handle = 0;
                // handle, connBase and conn are reset on every pass, so the catch block only ever
                // sees a connection from this pass's Listen call.
                RfcConnectionBase connBase = null;
                RfcConnection conn = null;
                try {
                    CpicConnection.Listen(ref handle, ref connBase, 5000);
                    conn = connBase as RfcConnection;

                    // Only a positive handle together with an RfcConnection counts as a call to
                    // dispatch; other results simply start the next pass.
                    if (handle > 0 && conn != null) {
                        // busy is set before the work item is queued, so
                        // UpdateConnectionsOnGateway does not close this connection between here
                        // and the worker starting.
                        conn.control.busy = true;   /* Server is now busy because connection was committed, but not yet read */
                        ThreadPool.QueueUserWorkItem(new WaitCallback(RfcConnection.RfcServerWorkerThreadProc), connBase);
                    }
                    // The recovery message appears only after at least two failures, matching the
                    // point where logging was suppressed.
                    if (consecFailCount > 1) {
                        string msg = string.Format("Listener appears to have recovered from {0} consecutive failures", consecFailCount);
                        if (RfcTrace.DefaultTraceLevel != 0) {
                            RfcTrace.WriteText(msg);
                        }
                        else {
                            RfcTrace.LogInfo(msg);
                        }
                    }
                    consecFailCount = 0;
                }

                catch (Exception e) {
                    consecFailCount++;
                    if (consecFailCount < 3) {
                        RfcTrace.LogError(e);
                    }
                    if (consecFailCount == 2) {
                        if (RfcTrace.DefaultTraceLevel != 0) {
                            RfcTrace.WriteText("Listener is incurring consecutive failures. No more exceptions will be logged until listener recovers.");
                        }
                        else {
                            RfcTrace.LogInfo("Listener is incurring consecutive failures. No more exceptions will be logged until listener recovers.");
                        }
                    }

                    // Recovery needs both the failing connection and its server; a failure without
                    // them is only counted and logged.
                    if (conn != null && conn.RFCServer != null) {
                        try {
                            RfcCommunicationException rcEx = e as RfcCommunicationException;

                            CpicServer sender = conn.RFCServer as CpicServer;
                            lock (sender.mutex) {
                            // A CPIC timeout on a logon group server makes that gateway count as
                            // gone. Its entry is removed from regGateways under the server mutex,
                            // and the server moves to HA_Broken once. A later logon group check
                            // can add the gateway back as new.
                            if (rcEx != null && rcEx.CpicErrorCode == CPIC_CM.CM_TIMEOUT_ERROR && sender.regGateways != null) {
                                sender.regGateways.RemoveAll(entry => conn.gwhost.Equals(entry.host) && conn.gwserv.Equals(entry.service));
                                if (sender.State != RfcServerState.HA_Broken) {
                                    sender.RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(
                                        sender.state, RfcServerState.HA_Broken));
                                    sender.state = RfcServerState.HA_Broken;
                                }
                            }
                            }

                            // Handlers get the error event before the connection is closed;
                            // ReregisterAndCheck then registers a replacement and re-evaluates the
                            // state.
                            sender.RaiseRfcServerErrorEvent(new RfcServerErrorEventArgs(conn.RFCServerContext, e));

                            sender.CloseConnection(conn);

                            /*   technical reconnect */
                            sender.ReregisterAndCheck();
                        }
                        catch (Exception e2) {
                            // Exceptions during recovery are logged and dropped so the eternal
                            // loop keeps running.
                            RfcTrace.LogError("Exception ignored", e2);
                        }

                        /* Next loop through Listen(), will never achieve a successful RfcAcceptRfcCall or 
                         * RfcDispatch as listening connection was deleted. Thus we long for a better solution.
                         * */
                    }
                }
            }
        }

        internal override void CheckState() {
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
                }

                try {
                    // With no connections left, Stopping becomes Stopped because the shutdown is
                    // complete. Running and HA_Broken become Broken and arm the restart timer.
                    // Other states stay as they are.
                    if (connections.Count == 0) {
                        if (state == RfcServerState.Stopping) {
                            RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Stopped));
                            state = RfcServerState.Stopped;
                        }
                        else if (state == RfcServerState.Running || state == RfcServerState.HA_Broken) {
                            RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Broken));
                            state = RfcServerState.Broken;
                            RfcTrace.LogInfo("No more connections for running server {0}: server now considered broken -- periodic restart attempts will follow", Name);
                            ActivateRestartTimer();
                        }
                    }

                    else if (state == RfcServerState.Running || state == RfcServerState.HA_Broken) {     /* may contain HA connections */
                        // With connections present, the update timer is armed only when the last
                        // UpdateConnections pass left updateConnectionsRequired set.
                        if (updateConnectionsRequired) {
                            RfcTrace.LogInfo("One or more connections lost for running server {0} -- periodic attempts to reconnect will follow", Name);
                            ActivateUpdateConnectionsTimer();
                        }
                    }

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    RfcTrace.LogError(e);

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                    throw;
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }
        /// <summary>
        /// Restart timer callback. It runs under mutex and does not throw, because the catch block
        /// only logs. The finally block either re-arms the one-shot timer or stops it.
        /// </summary>
        internal void Restart(object s) {   /* technical reconnect */

            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { s });
                }

                try {
                    // Once the server has left Broken, for example after a shutdown or a
                    // successful start, the timer is simply stopped.
                    if (state != RfcServerState.Broken) {
                        /* deactivate restart timer */
                        DeactivateRestartTimer();
                    }
                    else {
                        // A non-negative RestartTimeout limits retries to that many seconds,
                        // counted from beginTimerActivity. Example: RestartTimeout 60 and 61000 ms
                        // elapsed give 61 >= 60, so retries stop. A negative value retries without
                        // limit.
                        if (RestartTimeout >= 0) {
                            if ((DateTime.Now - beginTimerActivity).TotalMilliseconds / 1000 >= RestartTimeout) {
                                RfcTrace.LogInfo("Abandoning restart of server {0} after exceeding timeout ({1}s)", Name, RestartTimeout);
                                DeactivateRestartTimer();
                            }
                            else {
                                // DoStart logs errors only while currentTimerDelay still equals
                                // MIN_TIMER_WAIT_PERIOD, the delay set when the timer was created.
                                // "restarted" is logged only if DoStart returns without throwing.
                                DoStart(currentTimerDelay == MIN_TIMER_WAIT_PERIOD);
                                RfcTrace.LogInfo("Server {0} restarted", Name);
                            }
                        }
                        else {
                            DoStart(currentTimerDelay == MIN_TIMER_WAIT_PERIOD);
                            RfcTrace.LogInfo("Server {0} restarted", Name);
                        }
                    }
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    RfcTrace.LogError(e);
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                }
                finally {
                    // If the server is still Broken, TimerChange schedules the next one-shot run.
                    // Otherwise the restart timer and the update timer are disposed.
                    if (state != RfcServerState.Broken) {
                        DeactivateRestartTimer();
                    }
                    else {
                        TimerChange(restartTimer);
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }


        /* public for use in RfcSessionManager */
        internal override void ReListen(RfcConnection conn) {
            // With a stateful server context, the session is passivated and the driver listens
            // again on the same connection. Otherwise the context is reset and the driver accepts
            // the next call. Either driver call is skipped when the handle is zero.
            if (conn.RFCServerContext != null && conn.RFCServerContext.Stateful) {
                RfcSessionManager.SessionProvider.PassivateSession(conn.RFCServerContext.sessionID);
                if (conn.Handle != 0) {
                    conn.Driver.ReListen(conn);
                }
            }
            else {
                conn.ResetNCOServerContext();
                if (conn.Handle != 0) {
                    conn.Driver.ReAccept();
                }
            }
        }
        internal override void ReregisterAndCheck() {
            try {
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
                }

                // The order matters: connections are topped up first, the listener is revived, and
                // then CheckState judges the resulting connection count and
                // updateConnectionsRequired to choose Broken, the restart timer or the update
                // timer.
                UpdateConnections();
                ListenerStart();
                CheckState();

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                RfcTrace.LogError(e);

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        internal void ActivateRestartTimer() {
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
            }
            try {
                // Clearing the update timer first keeps at most one of the two timers running,
                // since ActivateUpdateConnectionsTimer refuses to start while a restart timer
                // exists.
                DeactivateUpdateConnectionsTimer();     /* restart timer activates update connection timer in some situations -- they're mutually independent */
                if (restartTimer == null) {
                    /* each connection attempt by the user may create a restart timer -- only the first of them will create one,
                     * so we record the corresponding time as the beginning of the timer activity */
                    beginTimerActivity = DateTime.Now;
                    // Timeout.Infinite as period makes the timer fire once, and Restart re-arms it
                    // through TimerChange. currentTimerDelay is reset to MIN_TIMER_WAIT_PERIOD,
                    // which is what lets Restart's first DoStart log errors.
                    restartTimer = new Timer(new TimerCallback(Restart), null, currentTimerDelay=MIN_TIMER_WAIT_PERIOD, Timeout.Infinite);
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
            }
        }
        internal void DeactivateRestartTimer() {
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
            }
            // Disposing the restart timer always also disposes the update timer; Shutdown and
            // Restart rely on this to clear both timers with one call.
            if (restartTimer != null) {
                restartTimer.Dispose();
                restartTimer = null;
            }
            DeactivateUpdateConnectionsTimer();
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
        }
        internal void ActivateUpdateConnectionsTimer() {
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { });
            }
            try {
                // Nothing is created while either timer exists, so a running update timer keeps
                // its beginTimerActivity, and a restart timer takes precedence over updates.
                if (restartTimer == null && updateConnectionsTimer == null) {
                    /* CPIC connection may be broken (i.e.: not our server). We can only periodically attempt to reestablish all connections.
                     * (Even those that haven't failed yet, as the single broken connection may be due to a network failure which would
                     *  hit every other connection as well. */
                    beginTimerActivity = DateTime.Now;
                    // The one-shot timer calls UpdateConnections(object), which re-arms it only
                    // while the update is still incomplete.
                    updateConnectionsTimer = new Timer(new TimerCallback(UpdateConnections), null, currentTimerDelay=MIN_TIMER_WAIT_PERIOD, Timeout.Infinite);
                }
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e) {
                RfcTrace.LogError(e);

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
            }
        }
        internal void DeactivateUpdateConnectionsTimer() {
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { });
            }
            if (updateConnectionsTimer != null) {
                updateConnectionsTimer.Dispose();
                updateConnectionsTimer = null;
            }
            if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Update timer callback: after the pass, the timer stays only while
        /// updateConnectionsRequired is still set.
        /// </summary>
        internal void UpdateConnections(object s) {
            UpdateConnections();
            if (updateConnectionsRequired) {
                TimerChange(updateConnectionsTimer);
            }
            else {
                DeactivateUpdateConnectionsTimer();
            }
        }

        internal override void UpdateConnections() {
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
                }

                try {
                    updateConnectionsRequired = false;   /* to be set to true in case of failure */
                    // Connections are added or removed only in Running or HA_Broken. In any other
                    // state this pass changes nothing and leaves the flag false.
                    if (state == RfcServerState.Running || state == RfcServerState.HA_Broken) {

                        // Without a logon group, the whole connection list is handled as one
                        // gateway by passing a null entry.
                        if (regGateways == null) {
                            UpdateConnectionsOnGateway(null);
                        }
                        else {
                            // Each gateway is handled separately, so targets and counts are per
                            // gateway, and a failure on one gateway does not stop the next.
                            foreach (LgGatewayEntry entry in regGateways) {
                                UpdateConnectionsOnGateway(entry);
                            }
                        }
                    }

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    RfcTrace.LogError(e);

                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                    throw;
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Brings the connections of one gateway to the target min(MaxConnectionCount, stateful +
        /// ConnectionCount), registering new ones or closing idle surplus. It sets
        /// updateConnectionsRequired when the target cannot be reached in this pass.
        /// </summary>
        internal void UpdateConnectionsOnGateway(LgGatewayEntry entry) {
            List<RfcConnection> gwConns = null;
            int statefulConnCount = 0;

            // A null entry uses the live connections list and the inherited stateful count. A
            // gateway entry uses a FindAll snapshot matched on gwhost and gwserv, and stateful
            // connections are counted from that snapshot.
            if (entry == null) {
                // no LogonGroup case
                gwConns = connections;
                statefulConnCount = StatefulConnectionsCount;
            }
            else {
                // LogonGroup case, only get connections of the current gateway
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
                }

                lock (connections) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
                    }

                    try {
                        gwConns = connections.FindAll(conn => conn.gwhost.Equals(entry.host) && conn.gwserv.Equals(entry.service));
                    }
                    finally {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }

                foreach (RfcConnection gwConn in gwConns) {
                    if (gwConn.Stateful) {
                        ++statefulConnCount;
                    }
                }
            }

            // Stateful connections raise the target, so they don't use up the idle quota. Example:
            // MaxConnectionCount 10, 3 stateful, ConnectionCount 2 and 4 existing give min(10,5) -
            // 4 = 1 to add. With 7 existing the result is -2, so two are removed.
            int connCount = Math.Min(MaxConnectionCount, statefulConnCount + ConnectionCount) - gwConns.Count;

            if (connCount > 0) {
                RfcConfigParameters currentParameters = parameters;

                // Gateway fields go into a copy, so the server's own parameters keep their
                // configured values.
                if (entry != null) {
                    currentParameters = new RfcConfigParameters(parameters);
                    currentParameters[RfcConfigParameters.GWHOST] = entry.host;
                    currentParameters[RfcConfigParameters.GWSERV] = entry.service;
                    currentParameters[RfcConfigParameters.SNC_PARTNERNAME] = entry.sncName;
                }

                /* create new connections and register on external RFC server */
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.WriteText("Updating connections of server {0}: adding {1} connection(s) on gateway {2}:{3}",
                        Name, connCount, currentParameters[RfcConfigParameters.GWHOST], currentParameters[RfcConfigParameters.GWSERV]);
                }
                for (int i = 0; i < connCount; i++) {
                    RfcConnection conn = new RfcConnection(traceLevel.level);
                    try {
                        conn.RegisterAsServer(this, currentParameters);
                    }
                    catch (Exception e) {
                        // The first failed registration sets the flag, disposes the new connection
                        // and returns; the remaining registrations wait for the next timer pass,
                        // and the connections already added stay.
                        updateConnectionsRequired = true;

                        RfcTrace.LogError(currentParameters.ToString(), e);
                        if (traceLevel.level != 0) {
                            RfcTrace.WriteText("adding a connection incurred an error: {0} -- see log for details", e.Message);
                        }
                        conn.Dispose();
                        return;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
                    }

                    lock (connections) {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
                        }

                        connections.Add(conn);

                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
            else if (connCount < 0) {
                /* remove left-over connections, if they are not serving a server
                 * context (in this case, set connection count request to false
                 * and remove them when they have been released) */
                if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                    RfcTrace.WriteText("updating connections of server {0}: removing {1} connection(s)", Name, -connCount);
                }
                int it = 0;
                int busyCount = 0;
                int statefulCount = 0;
                // Busy or stateful connections are skipped and counted; others are closed and
                // removed. it is not advanced after a removal because the next element moves into
                // the same index.
                while (connCount < 0 && it < gwConns.Count) {
                    RfcConnection conn = gwConns[it];
                    if (conn.control.busy || (conn.RFCServerContext != null && conn.RFCServerContext.Stateful)) {
                        if (conn.control.busy) {
                            ++busyCount;
                        }
                        if (conn.RFCServerContext != null && conn.RFCServerContext.Stateful) {
                            ++statefulCount;
                        }
                        it++;
                    }
                    else {
                        conn.Close();
                        gwConns.Remove(conn);
                        connections.Remove(conn);
                        connCount++;
                    }
                }
                // A value still negative means busy or stateful connections blocked removal, so
                // the flag makes the timer try again after they are released.
                if (connCount < 0) {    /* if false, our work here is finished */
                    updateConnectionsRequired = true;
                    if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE)) {
                        RfcTrace.WriteText("updating connections of server {0}: {1} connection(s) remain(s) to be removed (currently stateful:{2}, busy:{3})",
                                    Name, -connCount, statefulCount, busyCount);
                    }
                }
            }
        }

        internal bool UseLogonGroup(RfcConfigParameters parameters) {
            string str;
            // Example: MSHOST and SYSID set with no GWHOST gives true. A non-empty GWHOST always
            // wins and gives false, and MSHOST alone without MSSERV, SYSID or R3NAME gives false.
            if (parameters.TryGetValue(RfcConfigParameters.GWHOST, out str) && !string.IsNullOrEmpty(str)) {
                return false;
            }
            else if (!parameters.TryGetValue(RfcConfigParameters.MSHOST, out str) || string.IsNullOrEmpty(str)) {
                return false;
            }
            else if (parameters.TryGetValue(RfcConfigParameters.MSSERV, out str) && !string.IsNullOrEmpty(str) ||
                    parameters.TryGetValue(RfcConfigParameters.SYSID, out str) && !string.IsNullOrEmpty(str) ||
                    parameters.TryGetValue(RfcConfigParameters.R3NAME, out str) && !string.IsNullOrEmpty(str))
                return true;

            return false;
        }

        /// <summary>
        /// One parameters copy is reused and its gateway fields are overwritten for each entry. A
        /// failed registration leaves only that gateway's inner loop, so later gateways are still
        /// tried, and the connections already registered stay. An empty list registers nothing and
        /// throws nothing.
        /// </summary>
        internal void RegisterOnGateways(List<LgGatewayEntry> gateways, int regCount) {
            RfcConfigParameters currentParameters = new RfcConfigParameters(parameters);
            bool success = true;
            // Example: three gateways, regCount 2, and the second gateway's first registration
            // fails. That leaves four connections, and the exception carries the error code of
            // that first failure.
            int failErrorCode = RfcBaseException.NCO_ERROR_UNSPECIFIED;

            foreach (LgGatewayEntry entry in gateways) {
                currentParameters[RfcConfigParameters.GWHOST] = entry.host;
                currentParameters[RfcConfigParameters.GWSERV] = entry.service;
                currentParameters[RfcConfigParameters.SNC_PARTNERNAME] = entry.sncName;

                for (int i = 0; i < regCount; i++) {
                    RfcConnection conn = new RfcConnection(traceLevel.level);
                    try {
                        conn.RegisterAsServer(this, currentParameters);
                    }
                    catch (Exception e) {
                        conn.Dispose();

                        RfcTrace.LogError(currentParameters.ToString(), e);
                        success = false;
                        RfcBaseException bE = e as RfcBaseException;
                        if (bE != null && failErrorCode == RfcBaseException.NCO_ERROR_UNSPECIFIED) {
                            /* in the case gateways/gateway instances are not available,
                             * only the first error will be thrown: may be convenient to watch */
                            failErrorCode = bE.errorCode;
                        }
                        break;
                    }

                    lock (connections) {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
                        }

                        connections.Add(conn);

                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }

            if (!success) {
                throw new RfcCommunicationException("Not all connections on all gateways could be registered successfully -- see log for details", failErrorCode);
            }
        }

        internal void ActivateLogonGroupCheckTimer() {
            // The timer is created only once. The interval serves as both due time and period, and
            // below 60 seconds it warns only when tracing is off.
            if (logonGroupCheckTimer == null) {
                logonGroupCheckTimer = new Timer(new TimerCallback(CheckLogonGroupAndUpdateRegistration), null,
                                             logonGroupCheckInterval, logonGroupCheckInterval);
                if (RfcTrace.DefaultTraceLevel != 0) {
                    RfcTrace.WriteText("Logon group checking started for server {0} with due time and period {1}sec", Name, logonGroupCheckInterval.TotalSeconds);
                }
                else {
                    if (logonGroupCheckInterval.TotalSeconds < 60) {
                        RfcTrace.LogWarning("Logon group checking started for server {0} with due time and period {1}sec, which is less than the recommended 60 seconds", Name, logonGroupCheckInterval.TotalSeconds);
                    }
                }
            }
        }

        internal TimeSpan LogonGroupCheckInterval {
            set {
                // Setting an equal value does nothing. A new value reschedules a running timer
                // through Change, or is stored for when ActivateLogonGroupCheckTimer creates the
                // timer.
                if (!this.logonGroupCheckInterval.Equals(value)) {
                    this.logonGroupCheckInterval = value;
                    if (logonGroupCheckTimer != null) {
                        logonGroupCheckTimer.Change(logonGroupCheckInterval, logonGroupCheckInterval);
                        if (RfcTrace.DefaultTraceLevel != 0) {
                            RfcTrace.WriteText("Logon group check interval of server {0} changed to {1}", Name, logonGroupCheckInterval.ToString());
                        }
                        else {
                            if (value.TotalSeconds < 60) {
                                RfcTrace.LogWarning("Logon group check interval of server {0} changed to {1}sec, which is less than the recommended minimum of 60 seconds", Name, value.TotalSeconds);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Periodic logon group callback under mutex. It compares a fresh gateway list with
        /// regGateways, closes connections on vanished gateways, registers on new ones, and moves
        /// the state between HA_Broken and Running.
        /// </summary>
        internal void CheckLogonGroupAndUpdateRegistration(object obj) {
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
            }

            lock (mutex) {

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                }

                bool bTrace = RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.EXTENDED_METHOD_TRACE);
                if (bTrace) {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { true });
                }

                try {
                    List<LgGatewayEntry> lgGateways = new List<LgGatewayEntry>();

                    try {
                        // If the lookup fails, the error is logged and the method returns with
                        // regGateways unchanged; the finally block still ends the locking trace.
                        lgGateways = CpicConnection.getLgGateways(this.parameters);
                    }
                    catch (RfcCommunicationException e) {
                        RfcTrace.LogError(e);
                        if (bTrace) {
                            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                        }
                        return;
                    }

                    List<LgGatewayEntry> newRegGateways = new List<LgGatewayEntry>();
                    foreach (LgGatewayEntry entry in lgGateways) {
                        // Gateways are matched with LgGatewayEntry.Equals. Example: old {A, B} and
                        // new {B, C} add C and remove A.
                        if (!regGateways.Exists(gateway => gateway.Equals(entry))) {        /* new gateway! */
                            if (bTrace) {
                                RfcTrace.WriteText("gateway added: {0}:{1}", entry.host, entry.service);
                            }
                            newRegGateways.Add(entry);
                        }
                    }

                    List<LgGatewayEntry> delRegGateways = new List<LgGatewayEntry>();
                    foreach (LgGatewayEntry entry in regGateways) {
                        if (!lgGateways.Exists(gateway => gateway.Equals(entry))) {        /* gateway removed! */
                            if (bTrace) {
                                RfcTrace.WriteText("gateway removed: {0}:{1}", entry.host, entry.service);
                            }
                            delRegGateways.Add(entry);
                        }
                    }

                    // The list is replaced before registration, so a new gateway whose
                    // registration fails stays listed and UpdateConnections retries it later.
                    regGateways = lgGateways;

                    if (delRegGateways.Count > 0) {
                        // Matching connections are collected first and closed in a second loop, so
                        // nothing is closed while connections is being enumerated; one failing
                        // close is logged and the others still close.
                        List<RfcConnection> conns2delete = new List<RfcConnection>();
                        lock (connections) {
                            foreach (RfcConnection conn in connections) {
                                if (conn != null && delRegGateways.Exists(gateway => conn.gwhost.Equals(gateway.host) && conn.gwserv.Equals(gateway.service))) {
                                    conns2delete.Add(conn);
                                }
                            }
                            foreach (RfcConnection conn in conns2delete) {
                                try {
                                    CloseConnection(conn);
                                }
                                catch (Exception e) {
                                    RfcTrace.LogError("An error occurred when closing connection to gateway {0}:{1}", e, conn.gwhost, conn.gwserv);
                                }
                            }
                        }
                    }
                    try {
                        // Only new gateways get ConnectionCount registrations here; gateways
                        // already served are topped up by UpdateConnections.
                        RegisterOnGateways(newRegGateways, ConnectionCount);
                    }
                    catch (RfcCommunicationException) {

                        // With no connections at all, the restart timer takes over. Otherwise the
                        // server becomes HA_Broken and the update timer retries. The rethrow is
                        // caught by the outer catch, logged there, and does not leave the timer
                        // callback.
                        if (connections.Count == 0) {
                            ActivateRestartTimer();
                        }
                        else {
                            if (state != RfcServerState.HA_Broken) {
                                RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.HA_Broken));
                                state = RfcServerState.HA_Broken;
                            }
                            ActivateUpdateConnectionsTimer();
                        }
                        throw;
                    }

                    // A pass where every registration succeeded returns an HA_Broken server to
                    // Running.
                    if (state == RfcServerState.HA_Broken) {
                        RaiseRfcServerStateChangedEvent(new RfcServerStateChangedEventArgs(state, RfcServerState.Running));
                        state = RfcServerState.Running;
                    }
                    if (bTrace) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (Exception e) {
                    RfcTrace.LogError(e);
                    if (bTrace) {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                    }
                }
                finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal override RfcAbstractChannelDriver.RfcProgramType Type {
            get {
                // Tells the shared server and driver code that this is an external, registered
                // server.
                return RfcAbstractChannelDriver.RfcProgramType.EXTERNAL_SERVER;
            }
        }

        /*
         * Parameter reactions table (consistent with Console Application Guide V 1.2.0
         * otherwise stated in comment). Change when new parameters are added,
         * changed or removed. Should be maintained together with RfcParameter
         * enumeration definition.
         */
        internal override RfcServer.ReactionType Reaction(string key) {
            // Maps a changed configuration key to the reaction the server needs. Gateway, message
            // server, program, router and SNC keys need a RESTART. Trace, connection counts,
            // codepage use and the restart timeout can be applied with MODIFY. Every other key
            // needs nothing.
            switch (key) {
                /* RESTART */
                case RfcConfigParameters.GWHOST:
                case RfcConfigParameters.GWSERV:
                case RfcConfigParameters.PROGRAM_ID:
                case RfcConfigParameters.MSHOST:
                case RfcConfigParameters.MSSERV:
                case RfcConfigParameters.GROUP:
                case RfcConfigParameters.SYSID:
                case RfcConfigParameters.REPOSITORY_DESTINATION:
                case RfcConfigParameters.SAPROUTER:
                case RfcConfigParameters.SNC_MYNAME:
                case RfcConfigParameters.SNC_LIB:
                case RfcConfigParameters.SNC_MODE:
                case RfcConfigParameters.SNC_PARTNERNAME:
                case RfcConfigParameters.SYS_IDS:
                case RfcConfigParameters.SNC_PARTNER_NAMES:
                    return ReactionType.RESTART;

                /* MODIFY */
                case RfcConfigParameters.TRACE:
                case RfcConfigParameters.REG_COUNT:
                case RfcConfigParameters.MAX_REG_COUNT:
                case RfcConfigParameters.CONNECTION_COUNT:
                case RfcConfigParameters.MAX_CONNECTION_COUNT:
                case RfcConfigParameters.USE_SAP_CODEPAGES:
                case RfcConfigParameters.SERVER_RESTART_TIMEOUT:
                    return ReactionType.MODIFY;

                default:
                    return ReactionType.DO_NOTHING;
            }
        }
    }
}
