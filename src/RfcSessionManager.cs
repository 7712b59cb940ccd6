/*
 * Keeps process-wide registries of stateful client sessions, stateless client sessions and server
 * sessions, and resolves which connection a destination uses for the calling session. The current
 * session ID always comes from the proxy provider, which forwards to the built-in provider or to a
 * registered one. BeginContext and EndContext bracket stateful work by creating and releasing
 * per-destination state under that ID. A timer runs a cleanup pass that tidies server sessions and
 * drops client sessions reported as obsolete. Destroy events from the active provider reach
 * HandleSessionChanged, which removes both the client and the server entries for that ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace SAP.Middleware.Connector
{
    public class RfcSessionManager
    {
        /// <summary>
        /// Signature of the SessionChanged events that providers raise; HandleSessionChanged
        /// matches it and is the handler the proxy subscribes to the active provider.
        /// </summary>
        public delegate void SessionChangeHandler(RfcSessionEventArgs args);

        /// <summary>
        /// DESTROYED is the only member; HandleSessionChanged switches on it and does nothing for
        /// any other value.
        /// </summary>
        public enum EventType
        {
            DESTROYED = 0
        }

        /// <summary>
        /// Static registries shared by every thread; client lookups pass the session ID the
        /// provider returns for the calling thread along with the destination.
        /// </summary>
        private static readonly StatefulClientSessions statefulClientSessions = new StatefulClientSessions();

        private static readonly StatelessClientSessions statelessClientSessions = new StatelessClientSessions();

        private static readonly ServerSessions serverSessions = new ServerSessions();

        /// <summary>
        /// Every session ID lookup in this class goes through this proxy, so swapping providers
        /// with RegisterSessionProvider changes how IDs are resolved without touching the
        /// registries.
        /// </summary>
        private static readonly TraceableSessionProviderProxy traceableSessionProvider = new TraceableSessionProviderProxy();

        /// <summary>
        /// Seconds between cleanup runs; the timer period multiplies it by 1000, so 300 becomes
        /// 300000 milliseconds.
        /// </summary>
        private const int cleanupInterval = 300; // sec

        /// <summary>
        /// Declared after the registries and the proxy, so static initialization, which runs in
        /// textual order, has created them before this timer starts. With a due time of 0 the first
        /// cleanup starts as soon as the class is initialized, and the callback receives null as
        /// its state.
        /// </summary>
        private static readonly Timer cleanupTimer = new System.Threading.Timer(UpdateSessions, null, 0, 1000 * cleanupInterval);

        internal static int StatefulClientSessionsCount
        {
            get
            {
                return statefulClientSessions.Count;
            }
        }

        /// <summary>
        /// Hands out the proxy rather than the underlying provider, so session calls from elsewhere
        /// are traced and follow any later provider registration.
        /// </summary>
        internal static ISessionProvider SessionProvider
        {
            get
            {
                return traceableSessionProvider;
            }
        }

        /// <summary>
        /// Resolves the connection for dest. A back destination returns its own ConnectionForBack;
        /// otherwise the stateful registry is asked first under the current session ID, and the
        /// stateless registry only if that yields null. The result can be null when neither
        /// registry has a connection.
        /// </summary>
        internal static RfcConnection GetConnection(RfcDestination dest)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(dest, RfcTracing.API);

            // The trace decision is read once from the destination's settings and reused for the
            // begin and end entries, so both appear or neither does.
            if (isTraceOn) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), dest);
            try
            {
                RfcConnection retVal = null;

                // first try to get back conn of destination:
                if (dest.IsBack)
                {
                    // no lock needed because of atomic operation
                    retVal = dest.ConnectionForBack;
                }
                else
                {
                    //first try to get open connection from current client context
                    string sessionId = traceableSessionProvider.GetCurrentSession();
                    // Unlike BeginContext, a null session ID is not rejected here; it is passed on
                    // to both registries as is.
                    if (isTraceOn && sessionId != null) RfcTrace.WriteText("using session " + sessionId);

                    // Stateful state takes precedence, so a destination opened with BeginContext
                    // for this session is resolved there before any stateless lookup.
                    retVal = statefulClientSessions.GetConnection(sessionId, dest);
                    if (retVal == null)
                    {
                        retVal = statelessClientSessions.GetConnection(sessionId, dest);
                    }
                }

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal == null ? "null" : retVal.ToString());
                
                return retVal;
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                // The exception is traced and then rethrown unchanged to the caller.
                throw;
            }
        }

        /// <summary>
        /// Both release methods look up the current session ID at call time, so they act on the
        /// state of whichever session the calling thread currently maps to.
        /// </summary>
        internal static void ReleaseStatefulClientSessionState(RfcDestination dest)
        {
            statefulClientSessions.ReleaseSessionState(traceableSessionProvider.GetCurrentSession(), dest);
        }

        internal static void ReleaseStatelessClientSessionState(RfcDestination dest)
        {
            statelessClientSessions.ReleaseSessionState(traceableSessionProvider.GetCurrentSession(), dest);
        }

        /// <summary>
        /// Removes the ID from the stateful registry first, then from the stateless one; called
        /// from EndContext, from the cleanup pass and on destroy events.
        /// </summary>
        internal static void RemoveClientSession(string sessionId)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), sessionId);
            try
            {
                statefulClientSessions.RemoveSession(sessionId);
                statelessClientSessions.RemoveSession(sessionId);

                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Touches only the server registry; client entries under the same ID are removed
        /// separately by RemoveClientSession.
        /// </summary>
        internal static void RemoveServerSession(string sessionId)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), sessionId);
            try
            {
                serverSessions.RemoveSession(sessionId);

                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        internal static void AddServerSession(RfcServerContext serverCtx)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), serverCtx);
            try
            {
                serverSessions.AddSession(serverCtx);

                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// The built-in provider's IsAlive defers to this when the calling thread has a server
        /// context.
        /// </summary>
        internal static bool IsServerSessionAlive(string sessionId)
        {
            return serverSessions.IsSessionAlive(sessionId);
        }

        /// <summary>
        /// Runs the same cleanup pass as the timer, synchronously on the caller's thread.
        /// </summary>
        internal static void UpdateSessions()
        {
            UpdateSessions(null);
        }

        /// <summary>
        /// Cleanup pass: finished server sessions are cleaned up first, then each client registry
        /// adds its obsolete IDs to one list, with the proxy passed along, and only after both have
        /// reported is each ID removed. An ID reported by both registries appears twice, so
        /// RemoveClientSession runs twice for it.
        /// </summary>
        private static void UpdateSessions(object state)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), state);
            try
            {
                // cleanup finished server sessions
                serverSessions.CleanUp();

                List<string> obsoleteSessions = new List<string>();

                statefulClientSessions.CollectObsoleteSessions(obsoleteSessions, traceableSessionProvider);
                statelessClientSessions.CollectObsoleteSessions(obsoleteSessions, traceableSessionProvider);

                foreach (string ses in obsoleteSessions)
                {
                    RemoveClientSession(ses);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                // Errors are logged whatever the trace settings are, then rethrown.
                RfcTrace.LogError(e);

                if (RfcUtilities.IsTraceOn(RfcTracing.API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Serializes provider swaps on RfcSessionManager's Type object, the same lock taken by
        /// UnregisterSessionProvider and IsSessionProviderRegistered, so the proxy's check-and-swap
        /// is not interleaved with another registration or with the registration check.
        /// </summary>
        public static void RegisterSessionProvider(ISessionProvider sessionProvider)
        {
            // DeclaringType of the running method resolves to this class's Type, which serves as
            // the lock object below.
            Type thisClassType = MethodInfo.GetCurrentMethod().DeclaringType; // OAOO

            #region LOCK
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), thisClassType);

            lock (thisClassType)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), thisClassType);

                // A null provider is traced with a null name; the proxy rejects it with
                // RfcInvalidParameterException, which is logged and rethrown here.
                if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), (sessionProvider == null ? null : sessionProvider.GetType().Name));
                try
                {
                    // keep instance so that a possible user defined ISessionProvider is still alive and not GCed
                    traceableSessionProvider.RegisterSessionProvider(sessionProvider);

                    if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);

                    if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                }
            }
            #endregion
        }

        public static void UnregisterSessionProvider(ISessionProvider sessionProvider)
        {
            Type thisClassType = MethodInfo.GetCurrentMethod().DeclaringType; // OAOO

            #region LOCK
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), thisClassType);

            lock (thisClassType)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), thisClassType);

                if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), (sessionProvider == null ? null : sessionProvider.GetType().Name));
                try
                {
                    traceableSessionProvider.UnregisterSessionProvider(sessionProvider);

                    if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);

                    if (RfcUtilities.IsTraceOn(RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                }
            }
            #endregion
        }

        /// <summary>
        /// True when any provider other than the built-in default is active; read under the
        /// registration lock so it never observes a half-finished swap.
        /// </summary>
        public static bool IsSessionProviderRegistered()
        {
            Type thisClassType = MethodInfo.GetCurrentMethod().DeclaringType; // OAOO

            #region LOCK
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), thisClassType);

            lock (thisClassType)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), thisClassType);

                try
                {
                    return traceableSessionProvider.activeSessionProvider != traceableSessionProvider.defaultSessionProvider;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                }
            }
            #endregion
        }

        /// <summary>
        /// Starts a stateful context for destination under the current session ID: it validates the
        /// destination, gets or creates the session's state collection, calls the provider's
        /// ContextStarted only when that collection is empty, then creates the destination's state
        /// and increments its begin counter. EndContext on the same session reverses it.
        /// </summary>
        public static void BeginContext(RfcDestination destination)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(destination, RfcTracing.PUBLIC_API);

            if (isTraceOn) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), destination);
            try
            {
                // Validation runs inside the try, so these failures are logged and traced like any
                // other error.
                if (destination == null)
                {
                    throw new RfcInvalidParameterException("Destination must not be null");
                }

                if (!destination.IsValid())
                {
                    throw new RfcInvalidStateException(destination.Name + " is invalid");
                }

                // A null ID is rejected before any state is created; the message names the active
                // provider's type so that a custom provider returning null can be identified.
                string sessionId = traceableSessionProvider.GetCurrentSession();
                if (sessionId == null)
                {
                    throw new RfcInvalidStateException("Session provider " + RfcUtilities.RobustToString(traceableSessionProvider.activeSessionProvider.GetType()) + " returned null as current session ID");
                }

                if (isTraceOn) RfcTrace.WriteText("using session " + sessionId);

                // in case of a new session, sessionStates will be created
                RfcStatefulClientSessionStates sessionStates = statefulClientSessions.GetSessionStates(sessionId, true);

                #region LOCK
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                // The state collection itself is the lock, so BeginContext, EndContext and
                // IsStateful serialize per session while different sessions proceed independently.
                lock (sessionStates)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                    try
                    {
                        // Count is checked before the new state is added, so with zero
                        // destinations the first call fires ContextStarted and a second
                        // destination in the same session does not.
                        if (sessionStates.Count == 0)
                        {
                            // only call once, even if nested BeginContext()/EndContext() used in other rfc functions
                            traceableSessionProvider.ContextStarted();
                        }

                        // If this throws RfcInvalidStateException, the catch calls EndContext to
                        // undo the partial setup, which may call ContextFinished and remove the
                        // client session when no states remain; EndContext re-enters this same
                        // lock, which Monitor allows on the owning thread. Other exception types
                        // skip that undo.
                        sessionStates.CreateSessionState(destination).IncBeginContextCounter();
                    }
                    catch (RfcInvalidStateException)
                    {
                        // undo context changes (remove session states, call ContextFinished, remove session)
                        EndContext(destination);
                        // pass exception on
                        throw;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                    }
                }
                #endregion

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Reverses one BeginContext: releases the destination's state for the current session and,
        /// once the session has no states left, calls ContextFinished and removes the client
        /// session from both registries. A session without any stateful state makes this a no-op
        /// rather than an error.
        /// </summary>
        public static void EndContext(RfcDestination destination)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(destination, RfcTracing.PUBLIC_API);

            if (isTraceOn) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), destination);
            try
            {
                if (destination == null)
                {
                    throw new RfcInvalidParameterException("Invalid destination");
                }

                string sessionId = traceableSessionProvider.GetCurrentSession();
                if (sessionId == null)
                {
                    throw new RfcInvalidStateException("Session provider " + RfcUtilities.RobustToString(traceableSessionProvider.activeSessionProvider.GetType()) + " returned null as current session ID");
                }

                if (isTraceOn) RfcTrace.WriteText("using session " + sessionId);

                // Passing false means nothing is created; null comes back when this session never
                // began a context.
                RfcStatefulClientSessionStates sessionStates = statefulClientSessions.GetSessionStates(sessionId, false);

                // do nothing if no stateful session exists
                if (sessionStates != null)
                {
                    #region LOCK
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                    lock (sessionStates)
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                        try
                        {
                            sessionStates.ReleaseSessionState(destination);

                            if (sessionStates.Count == 0)
                            {
                                // only call once, even if nested BeginContext()/EndContext() used in other rfc functions
                                traceableSessionProvider.ContextFinished();
                                // remove "client session" if it is no longer needed by _any_ session states
                                if (sessionStates.Count == 0)
                                {
                                    // Runs while the session-states lock is still held, and also
                                    // removes this ID's stateless entries.
                                    RemoveClientSession(sessionId);
                                }
                            }
                        }
                        finally
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                        }
                    }
                    #endregion
                }

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Reports whether the current session holds state for destination; false when the session
        /// has no state collection at all. A null destination or a null session ID throws instead.
        /// </summary>
        public static bool IsStateful(RfcDestination destination)
        {
            bool retVal = false;

            try
            {
                if (RfcUtilities.IsTraceOn(destination, RfcTracing.PUBLIC_API)) RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), destination);
                if (destination == null)
                {
                    throw new RfcInvalidParameterException("Invalid destination");
                }

                string sessionId = traceableSessionProvider.GetCurrentSession();
                if (sessionId == null)
                {
                    throw new RfcInvalidStateException("Session provider " + RfcUtilities.RobustToString(traceableSessionProvider.activeSessionProvider.GetType()) + " returned null as current session ID");
                }

                RfcStatefulClientSessionStates sessionStates = statefulClientSessions.GetSessionStates(sessionId, false);
                if (sessionStates != null)
                {
                    #region LOCK
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                    lock (sessionStates)
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), sessionStates);

                        try
                        {
                            // Matches by Identifier, so distinct destination objects with the same
                            // identifier count as the same destination.
                            retVal = sessionStates.ContainsKey(destination.Identifier);
                        }
                        finally
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                        }
                    }
                    #endregion
                }

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal.ToString());
            }
            catch (Exception e)
            {
                // Logged, traced and rethrown, so callers never get a false result for a failed
                // check.
                RfcTrace.LogError(e);

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.PUBLIC_API)) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Subscribed by the proxy to the active provider's SessionChanged; on DESTROYED it drops
        /// the client entries first, then the server entry, for the given ID.
        /// </summary>
        internal static void HandleSessionChanged(RfcSessionEventArgs arg)
        {
            switch (arg.Type)
            {
                case EventType.DESTROYED:
                    {
                        // called when a server session was destroyed
                        RemoveClientSession(arg.SessionID);
                        RemoveServerSession(arg.SessionID);
                        break;
                    }
            }
        }
    }
}
