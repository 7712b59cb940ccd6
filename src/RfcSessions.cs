/*
 * Tracks client-side RFC sessions by session ID and destination, and server-side session contexts
 * by session ID. On the client side, a ClientSessions map holds one RfcClientSessionStates per
 * session ID, and that holds one session state per destination identifier. A stateful state keeps
 * a single connection with a reentrance counter, while a stateless state keeps one connection per
 * calling thread. Connections are fetched lazily through GetConnection and given back through
 * Release or Dispose, which cancel a busy connection or reset its server context before releasing
 * it. ServerSessions maps session IDs to RfcServerContext objects and drops those whose connection
 * no longer points back to them. Each level guards itself with lock(this), and lock waits are
 * traced when PERF_LOCKS tracing is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;

namespace SAP.Middleware.Connector {

    /// <summary>
    /// Base for the per-destination state of one client session: it binds a destination to a
    /// session ID, and subclasses decide how connections are obtained and handed back.
    /// </summary>
    internal abstract class RfcClientSessionState: IDisposable {
        private readonly RfcDestination dest;
        private readonly string sessionID;

        internal RfcClientSessionState(RfcDestination dest, string sessionID) {
            this.dest = dest;
            this.sessionID = sessionID;
        }

        internal RfcDestination Destination {
            get  {
                return dest;
            }
        }

        internal String SessionID {
            get {
                return sessionID;
            }
        }

        /// <summary>
        /// Returns the connection the caller should use for this session and destination, creating
        /// it on first use.
        /// </summary>
        internal abstract RfcConnection GetConnection();
        
        /// <summary>
        /// Returns true when nothing of this state is left in use, so the owning
        /// RfcClientSessionStates removes the entry; false keeps the entry in place.
        /// </summary>
        internal abstract bool Release();

        /// <summary>
        /// Public disposal entry point; it wraps Dispose(true) with optional VERBOSE API tracing.
        /// </summary>
        public void Dispose() {
            bool inAPI = RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE);
            if (inAPI) {
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
            }
            try {
                // Finalization is suppressed before the actual cleanup, so the subclass finalizer
                // will not run Dispose(false) on this object later, even if Dispose(true) throws.
                GC.SuppressFinalize(this);
                Dispose(true);
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
            } catch (Exception exc) {
                RfcTrace.LogError(exc);
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                }
            }
        }

        internal abstract void Dispose(bool disposing);

    }

    /// <summary>
    /// Session state for a stateful session: one connection per destination, shared by every
    /// caller, marked stateful and kept until the reentrance counter drops back to zero.
    /// </summary>
    internal class RfcStatefulClientSessionState : RfcClientSessionState {

        /// <summary>
        /// Null until the first GetConnection, and set back to null by Dispose(bool), so a later
        /// GetConnection fetches a fresh connection.
        /// </summary>
        private RfcConnection conn = null;

        /// <summary>
        /// Counts nested context begins; Release disposes the connection only when this reaches
        /// zero or below.
        /// </summary>
        private int beginContextCounter = 0;

        internal RfcStatefulClientSessionState(RfcDestination dest, string sessionID) : base(dest, sessionID) {
        }

        internal override RfcConnection GetConnection() {
            // Lock tracing pattern used throughout: the request is traced before waiting, the
            // acquisition after entering, and the end in finally, so every acquired lock is closed
            // in the trace even on early return or exception.
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    if (conn == null) {
                        // The connection is tagged with this session ID and flagged stateful so
                        // that it stays bound to this session; Dispose(bool) undoes both.
                        conn = Destination.GetClient(false);
                        conn.control.sessionId = SessionID;
                        conn.Stateful = true;
                    }
                    return conn;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization;
        /// exceptions are swallowed because none may escape a finalizer.
        /// </summary>
        ~RfcStatefulClientSessionState() {
            try {
                Dispose(false);
            } catch (Exception) {}
        }

        /// <summary>
        /// Runs without taking the lock, unlike Release, which decrements the same field inside it.
        /// </summary>
        internal void IncBeginContextCounter() {
            beginContextCounter++;
        }

        /// <summary>
        /// A state that has not yet opened a connection counts as usable; one whose connection has
        /// lost its connected flag does not, and CreateSessionState then discards it.
        /// </summary>
        internal bool IsUsable() {
            return (conn == null) ? true : conn.control.connected;
        }

        /// <summary>
        /// Ends one context level and frees the connection on the last one.
        /// </summary>
        internal override bool Release() {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    // Example: after two IncBeginContextCounter calls the counter is 2; the first
                    // Release brings it to 1 and returns false, the second to 0 and disposes. A
                    // Release without a prior increment goes to -1 and also disposes.
                    if (--beginContextCounter > 0) {
                        return false;
                    }
                    // Dispose re-enters this object's lock through Dispose(bool); that works
                    // because lock is reentrant for the thread that holds it.
                    Dispose();
                    return true;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the connection from the session, cleans up its server side and gives it back;
        /// the disposing flag is not consulted, so finalizer and Dispose take the same path.
        /// </summary>
        internal override void Dispose(bool disposing) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    // A connection that is no longer valid is not touched at all; it is only
                    // dropped by setting conn to null below.
                    if (conn != null && conn.IsValid) {
                        // Session ID and stateful flag are cleared first, so the connection is no
                        // longer bound to this session even if the cancel or reset below fails.
                        conn.control.sessionId = null;
                        conn.Stateful = false;
                        try {
                            // A busy connection is cancelled instead of reset, since a call is
                            // still running on it.
                            if (conn.control.busy) {
                                conn.Cancel();
                            } else {
                                conn.ResetSAPServerContext();
                            }
                        } catch (Exception exc) {
                            RfcTrace.LogError(exc);
                        } finally {
                            // Release is skipped when the cancel manager reports the connection as
                            // cancelled; either way, errors are logged and not thrown.
                            if (!conn.control.cancelManager.IsCanceled()) {
                                try {
                                    conn.Release();
                                } catch (Exception exc) {                            
                                    RfcTrace.LogError(exc);
                                }
                            }
                        }
                    }
                    // Cleared whether or not cleanup ran, so IsUsable again returns true and
                    // GetConnection will fetch a new connection.
                    conn = null;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        public override string ToString() {
            return String.Format("Session state for stateful session {0} [Destination:{1} Connection:{2}] -- Reentrance counter is {3}",
                RfcUtilities.RobustToString(SessionID), RfcUtilities.RobustToString(Destination), RfcUtilities.RobustToString(conn), beginContextCounter); 
        }
    }

    /// <summary>
    /// Session state for a stateless session: every thread that asks gets its own non-stateful
    /// connection, and the state is fully released only when no thread holds one anymore.
    /// </summary>
    internal class RfcStatelessClientSessionState : RfcClientSessionState {
        /// <summary>
        /// Created on first GetConnection; keyed by Thread object, so each thread keeps reusing its
        /// own connection until it releases it.
        /// </summary>
        private Dictionary<Thread, RfcConnection> connPerThread = null;

        internal RfcStatelessClientSessionState(RfcDestination dest, string sessionID) : base(dest, sessionID) {
        }

        internal override RfcConnection GetConnection() {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    if (connPerThread == null) {
                        connPerThread = new Dictionary<Thread, RfcConnection>();
                    }
                    Thread thread = Thread.CurrentThread;
                    RfcConnection conn;
                    if (!connPerThread.TryGetValue(thread, out conn)) {
                        // First call from this thread: a fresh connection is fetched, tagged with
                        // the session ID and explicitly marked not stateful.
                        connPerThread[thread] = conn = Destination.GetClient(false);
                        conn.control.sessionId = SessionID;
                        conn.Stateful = false;
                    }
                    return conn;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Safety net when Dispose was never called; exceptions are swallowed because none may
        /// escape a finalizer.
        /// </summary>
        ~RfcStatelessClientSessionState() {
            try {
                Dispose(false);
            } catch (Exception) { }
        }

        /// <summary>
        /// Frees only the calling thread's connection, since each thread owns its own entry.
        /// </summary>
        internal override bool Release() {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    // Never having handed out a connection means nothing is left to release, so
                    // the entry can be removed.
                    if (connPerThread == null) {
                        return true;
                    }
                    Thread thread = Thread.CurrentThread;
                    RfcConnection conn;
                    if (connPerThread.TryGetValue(thread, out conn)) {
                        ReleaseConnection(conn);
                        connPerThread.Remove(thread);
                    }
                    // True only when the last thread has released. Example: threads 5 and 7 hold
                    // connections; Release on 5 leaves one entry and returns false, Release on 7
                    // empties the map and returns true.
                    return connPerThread.Count == 0;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the connections of all threads, not only the caller's, and empties the map.
        /// </summary>
        internal override void Dispose(bool disposing) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    if (connPerThread == null) {
                        return;
                    }                    
                    // ReleaseConnection does not change the dictionary, so enumerating Keys here
                    // is allowed; the entries are removed together by Clear afterwards.
                    foreach (Thread thread in connPerThread.Keys) {
                        ReleaseConnection(connPerThread[thread]);
                    }
                    connPerThread.Clear();                    
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Shared cleanup for one per-thread connection, the same sequence as the stateful Dispose
        /// except that the stateful flag is left as is.
        /// </summary>
        private void ReleaseConnection(RfcConnection conn) {
            if (conn.IsValid) {
                conn.control.sessionId = null;
                try {
                    if (conn.control.busy) {
                        conn.Cancel();
                    } else {
                        conn.ResetSAPServerContext();
                    }
                } catch (Exception exc) {
                    RfcTrace.LogError(exc);
                } finally {
                    // Connections reported as cancelled are not released; failures are logged and
                    // swallowed so the remaining connections are still processed.
                    if (!conn.control.cancelManager.IsCanceled()) {
                        try {
                            conn.Release();
                        } catch (Exception exc) {
                            RfcTrace.LogError(exc);
                        }
                    }
                }
            }
        }

        public override string ToString() {
            return "Session state for stateless session " + RfcUtilities.RobustToString(SessionID) + " [Destination:" +
                RfcUtilities.RobustToString(Destination) + " Connections:" + ConnectionsToString() + "]";
        }

        /// <summary>
        /// Synchronized on an instance method locks on this, the same monitor as lock(this)
        /// elsewhere, so the map cannot change while it is listed; the output looks like [Thread
        /// 5=conn Thread 7=conn].
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string ConnectionsToString() {
            if (connPerThread == null) {
                return "null";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            bool first = true;
            foreach (Thread thread in connPerThread.Keys) {
                if (first) {
                    first = false;
                } else {
                    sb.Append(' ');
                }
                sb.Append("Thread ").Append(thread.ManagedThreadId).Append('=').Append(connPerThread[thread].ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>
    /// All per-destination states of one session ID, keyed by destination identifier; subclasses
    /// decide how a state is created or reused.
    /// </summary>
    internal abstract class RfcClientSessionStates<T>: Dictionary<string, T> where T : RfcClientSessionState {

        private readonly string sessionID;

        internal RfcClientSessionStates(string sessionID) {
            this.sessionID = sessionID;
        }

        internal string SessionID {
            get {
                return sessionID;
            }
        }

        /// <summary>
        /// Returns the state for dest, creating it if missing.
        /// </summary>
        internal abstract T CreateSessionState(RfcDestination dest);

        /// <summary>
        /// Hands back this session's use of dest and removes the entry when the state reports it is
        /// fully released.
        /// </summary>
        internal void ReleaseSessionState(RfcDestination dest) {
            bool inAPI = RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE);
            if (inAPI) {
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);
            }
            try {
                T sessionState;
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
                }
                lock (this) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                    }
                    try {
                        // If dest has no entry, sessionState stays null and nothing is released
                        // below.
                        TryGetValue(dest.Identifier, out sessionState);
                    } finally {
                        if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                // Release runs outside this collection's lock, so a slow cancel or reset on a
                // connection does not block lookups on the collection; the lock is taken again
                // only to remove the entry.
                if (sessionState != null && sessionState.Release()) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
                    }
                    lock (this) {
                        if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                            RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                        }
                        try {
                            Remove(dest.Identifier);
                        } finally {
                            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                                RfcTrace.EndLockingEntry();
                            }
                        }
                    }
                }
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }                
            } catch (Exception exc) {
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                }                
            }
        }
    }

    /// <summary>
    /// Stateful states of one session ID; a state whose connection has dropped is discarded with an
    /// error instead of being reused.
    /// </summary>
    internal class RfcStatefulClientSessionStates : RfcClientSessionStates<RfcStatefulClientSessionState> {

        internal RfcStatefulClientSessionStates(string sessionID) : base(sessionID) {
        }

        /// <summary>
        /// Returns the existing state for dest or creates one; it does not touch the reentrance
        /// counter.
        /// </summary>
        internal override RfcStatefulClientSessionState CreateSessionState(RfcDestination dest) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);
                }
                try {
                    RfcStatefulClientSessionState sessionState = null;
                    if (TryGetValue(dest.Identifier, out sessionState)) {
                        // IsUsable is false only when a connection exists and is no longer
                        // connected, so GetConnection below returns that same connection rather
                        // than opening a new one.
                        if (!sessionState.IsUsable()) {
                            sessionState.GetConnection().Release();
                            Remove(dest.Identifier);
                            // The broken state is already removed from the map when this is
                            // thrown, so the next call for this destination creates a fresh state
                            // and connection.
                            throw new RfcInvalidStateException(String.Format("Session {0} for destination {1} has become unusable and will be discarded. A subsequent begin of context will start a new stateful session.", SessionID, dest.Name));
                        }
                    } else {
                        // New states start with no connection; it is opened on the state's first
                        // GetConnection.
                        this[dest.Identifier] = sessionState = new RfcStatefulClientSessionState(dest, SessionID);
                        if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                            RfcTrace.WriteText("Created: " + sessionState.ToString());
                        }
                    }
                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), RfcUtilities.RobustToString(sessionState));
                    }
                    return sessionState;
                } catch (Exception exc) {
                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                    }
                    throw;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        public override string ToString() {
            return "Stateful session states for session " + RfcUtilities.RobustToString(SessionID);
        }
    }

    /// <summary>
    /// Stateless states of one session ID; a state is simply reused or created, with no usability
    /// check.
    /// </summary>
    internal class RfcStatelessClientSessionStates : RfcClientSessionStates<RfcStatelessClientSessionState> {

        internal RfcStatelessClientSessionStates(string sessionID) : base(sessionID) {
        }

        internal override RfcStatelessClientSessionState CreateSessionState(RfcDestination dest) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);
                }
                try {
                    RfcStatelessClientSessionState sessionState = null;
                    // Only a missing entry leads to a new state; an existing one is returned as
                    // is.
                    if (!TryGetValue(dest.Identifier, out sessionState)) {
                        this[dest.Identifier] = sessionState = new RfcStatelessClientSessionState(dest, SessionID);
                        if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                            RfcTrace.WriteText("Created: " + sessionState.ToString());
                        }
                    }
                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), RfcUtilities.RobustToString(sessionState));
                    }
                    return sessionState;
                } catch (Exception exc) {
                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                    }
                    throw;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        public override string ToString() {
            return "Stateless session states for session " + RfcUtilities.RobustToString(SessionID);
        }
    }

    /// <summary>
    /// Top-level map from session ID to that session's per-destination states, shared by the
    /// stateful and stateless variants.
    /// </summary>
    internal abstract class ClientSessions<T, S>: Dictionary<string, T> 
        where T: RfcClientSessionStates<S>
        where S: RfcClientSessionState {

        /// <summary>
        /// Returns the states for sessionID, or null; create decides whether a missing entry is
        /// added.
        /// </summary>
        internal abstract T GetSessionStates(string sessionID, bool create);

        /// <summary>
        /// Returns the connection to use for the session and destination, or null when the variant
        /// does not create one.
        /// </summary>
        internal abstract RfcConnection GetConnection(string sessionID, RfcDestination destination);

        /// <summary>
        /// Forwards the release to the session's states without creating them, so an unknown
        /// session ID is a no-op.
        /// </summary>
        internal void ReleaseSessionState(string sessionID, RfcDestination dest) {
            bool inAPI = RfcUtilities.IsTraceOn(dest, RfcTracing.VERBOSE);
            if (inAPI) {
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), sessionID, dest);
            }
            try {
                T states = GetSessionStates(sessionID, create: false);
                if (states != null) {
                    states.ReleaseSessionState(dest);
                }
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
            } catch (Exception exc) {
                if (inAPI) {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                }
                // Unlike the states-level release, this one rethrows after tracing.
                throw;
            }
        }

        /// <summary>
        /// Removes a whole session and disposes every per-destination state it held; a null ID does
        /// nothing.
        /// </summary>
        internal void RemoveSession(string sessionId) {
            if (sessionId == null) {
                return;
            }
            T states;
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            // The entry is removed under this map's lock, but the states are disposed only after
            // that lock is left, so disposal does not block other sessions.
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    if (TryGetValue(sessionId, out states)) {
                        Remove(sessionId);
                    } else {
                        states = null;
                    }
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            if (states != null) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), states);
                }
                lock (states) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), states);
                    }
                    try {
                        // Each Dispose logs its own failures instead of throwing, so one failing
                        // state does not stop disposal of the others; the states map itself is not
                        // cleared.
                        foreach (string key in states.Keys) {
                            states[key].Dispose();
                        }
                    } finally {
                        if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds to obsoleteSessionIDs every session ID here that the provider no longer reports
        /// alive; nothing is removed here.
        /// </summary>
        internal void CollectObsoleteSessions(List<string> obsoleteSessionIDs, ISessionProvider sessionProvider) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    foreach (string key in Keys) {
                        if (!sessionProvider.IsAlive(key)) {
                            // An ID already in the list is not added again, so the same list can
                            // be filled from more than one collection without duplicates.
                            if (!obsoleteSessionIDs.Contains(key)) {
                                obsoleteSessionIDs.Add(key);
                            }
                        }
                    }
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        public override string ToString() {
            return String.Format("Client Sessions (size: {0})", Count);
        }
    }

    /// <summary>
    /// Stateful sessions: connections are looked up only, never created, by GetConnection.
    /// </summary>
    internal class StatefulClientSessions: ClientSessions<RfcStatefulClientSessionStates, RfcStatefulClientSessionState> {

        internal override RfcStatefulClientSessionStates GetSessionStates(string sessionID, bool create) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    RfcStatefulClientSessionStates states = null;
                    // Example: a null sessionID returns null; an existing ID returns its states; a
                    // missing ID with create false leaves states null, and with create true adds a
                    // new empty states map.
                    if (sessionID != null && !TryGetValue(sessionID, out states) && create) {
                        this[sessionID] = states = new RfcStatefulClientSessionStates(sessionID);
                    }
                    return states;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the session's connection for this destination only if a state for it already
        /// exists; otherwise null.
        /// </summary>
        internal override RfcConnection GetConnection(string sessionID, RfcDestination destination) {
            
            RfcStatefulClientSessionStates states = GetSessionStates(sessionID, create: false);
            if (states != null) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), states);
                }
                // Lock order here is states then state, the same order as RemoveSession's dispose
                // loop.
                lock (states) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), states);
                    }
                    try {
                        RfcStatefulClientSessionState sessionState;
                        if (states.TryGetValue(destination.Identifier, out sessionState)) {
                            // The state opens its connection on first use, so an existing state
                            // may still yield a new connection here.
                            return sessionState.GetConnection();
                        }
                    } finally {
                        if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
            return null;
        }        
    }

    /// <summary>
    /// Stateless sessions: session states, per-destination states and per-thread connections are
    /// all created on demand.
    /// </summary>
    internal class StatelessClientSessions : ClientSessions<RfcStatelessClientSessionStates, RfcStatelessClientSessionState> {
        
        internal override RfcStatelessClientSessionStates GetSessionStates(string sessionID, bool create) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    RfcStatelessClientSessionStates states = null;
                    if (sessionID != null && !TryGetValue(sessionID, out states) && create) {
                        this[sessionID] = states = new RfcStatelessClientSessionStates(sessionID);
                    }
                    return states;
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal override RfcConnection GetConnection(string sessionID, RfcDestination destination) {
            // sessionID must not be null here: GetSessionStates returns null for it and the next
            // line dereferences the result.
            RfcStatelessClientSessionStates states = GetSessionStates(sessionID, create: true);
            RfcStatelessClientSessionState sessionState = states.CreateSessionState(destination);
            return sessionState.GetConnection();
        }
    }

    /// <summary>
    /// Server-side session contexts keyed by session ID.
    /// </summary>
    internal class ServerSessions: Dictionary<string, RfcServerContext> {

        /// <summary>
        /// Drops every context that no longer owns a connection, or whose connection now refers to
        /// a different context.
        /// </summary>
        internal void CleanUp() {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    if (Count == 0) {
                        return;
                    }
                    // Obsolete IDs are gathered first and removed afterwards, because a Dictionary
                    // cannot be modified while its keys are enumerated.
                    List<string> obsoletes = new List<string>();
                    foreach (string sessionId in Keys) {
                        // A context counts as alive only while its connection points back to this
                        // very object; reference comparison is used, not equality.
                        if ((this[sessionId].conn == null) || (!Object.ReferenceEquals(this[sessionId].conn.RFCServerContext, this[sessionId]))) {
                            obsoletes.Add(sessionId);
                        }
                    }
                    foreach (string sessionId in obsoletes) {
                        Remove(sessionId);
                        if (RfcUtilities.IsTraceOn(RfcTracing.VERBOSE)) {
                            RfcTrace.WriteText("server session {0} was removed", sessionId);
                        }
                    }
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Registers a context under its own session ID; a null context or a context without a
        /// session ID is ignored.
        /// </summary>
        internal void AddSession(RfcServerContext serverCtx) {

            if (serverCtx == null || serverCtx.sessionID == null) {
                return;
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    // Dictionary.Add throws ArgumentException when the session ID is already
                    // registered; the exception is not caught here.
                    Add(serverCtx.sessionID, serverCtx);
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes one server session; a null or unknown ID does nothing.
        /// </summary>
        internal void RemoveSession(string sessionId) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.VERBOSE)) {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), sessionId);
                }
                try {
                    RfcServerContext serverCtx;
                    if (sessionId != null && TryGetValue(sessionId, out serverCtx)) {
                        // Only stateful sessions hold their connection open, so only they close it
                        // and ask the server to register again; a context reset on its own connection
                        // (SYSTEM_RESET_RFC_SERVER) still has to answer there.
                        if (serverCtx.conn != null && serverCtx.Stateful && !serverCtx.inSessionCleanup) {
                            // When the connection has no server, it is neither closed nor
                            // reregistered; the entry is still removed below.
                            RfcServer rfcServer = serverCtx.conn.RFCServer;
                            if (rfcServer != null) {
                                rfcServer.CloseConnection(serverCtx.conn);
                                rfcServer.ReregisterAndCheck();
                            }
                        }
                        Remove(sessionId);
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                } catch (Exception exc) {
                    if (RfcUtilities.IsTraceOn(RfcTracing.VERBOSE)) {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                    }
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// True when the session ID is registered and its context still owns its connection.
        /// </summary>
        internal bool IsSessionAlive(string sessionId) {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
            }
            lock (this) {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                }
                try {
                    // CleanUp takes the same lock again, which is allowed because lock is
                    // reentrant, and it prunes stale contexts first so they do not count as alive.
                    CleanUp();
                    RfcServerContext serverCtx;
                    // sessionId must not be null here, since Dictionary.TryGetValue throws
                    // ArgumentNullException for a null key.
                    return TryGetValue(sessionId, out serverCtx);
                } finally {
                    if (RfcUtilities.IsTraceOn(RfcTracing.PERF_LOCKS)) {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        public override string ToString() {
            return String.Format("Server Sessions (size: {0})", Count);
        }
    }
}
