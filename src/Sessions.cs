using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// NCo manages the lifecycle of a client library-side session. Session live-cycle management is
    /// based on SAP communication patterns and context and must not be mixed up with ABAP sessions
    /// or the concept of session being part of the RFC specification.
    /// </summary>
    internal abstract class Sessions<T, S> : 
        Dictionary<String, T>
        where T : RfcSessionStates<S>
        where S : RfcSessionState
    {
        /// <summary>
        /// Gets all session states.
        /// </summary>
        /// <param name="sessionID">unqiue session id</param>
        /// <param name="create">create a new session if it does not exist</param>
        /// <returns></returns>
        internal abstract T GetSessionStates(string sessionID, bool create);

        /// <summary>
        /// Gets a connection for a session/destination pair.
        /// </summary>
        internal abstract RfcConnection GetConnection(string sessionID, RfcDestination destination);

        /// <summary>
        /// Releases the session for one destination.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void ReleaseSessionState(string sessionID, RfcDestination dest)
        {
            // No instance is passed to the trace; the session id and destination identify the
            // call.
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), sessionID, dest);

            try
            {
                T states = null;
                // create is false, so releasing an unknown session does not add an empty entry.
                states = GetSessionStates(sessionID, false);
                if (states != null)
                    states.ReleaseSessionState(dest);

                if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                // Unlike RfcSessionStates.ReleaseSessionState, errors here are rethrown after
                // tracing.
                if ((dest != null ? dest.TraceLevel : RfcTrace.DefaultTraceLevel) > 0)
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Releases all session states of this session, and therefore also all destinations states.
        /// </summary>
        /// <param name="sessionId">the session id</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void RemoveSession(string sessionId)
        {
            // Null ids are never stored by GetSessionStates, so there is nothing to remove.
            if (sessionId == null)
                return;

            T states = null;
            if (this.TryGetValue(sessionId, out states))
            {
                // Removed from the map before disposing, so this session id cannot be looked up
                // while its states are being torn down.
                this.Remove(sessionId);

                foreach (String destID in states.Keys)
                {
                    // Every destination state is disposed, releasing all of its connections
                    // regardless of thread.
                    S sessionState = states[destID];
                    sessionState.Dispose();
                }
            }
        }

        /// <summary>
        /// CollecObsoleteSessions
        /// </summary>
        /// <param name="obsoleteSessionIDs">List containing session IDs of the obsolete sessions 
        /// (sessions lost contact)</param>
        /// <param name="sessionProvider">instance of session provider which knows whether session is alive or not</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void CollectObsoleteSessions(List<string> obsoleteSessionIDs, ISessionProvider sessionProvider)
        {
            // Only collects ids; removing the sessions is left to the caller, so this dictionary
            // is not changed during the enumeration.
            foreach (String sessionId in this.Keys)
            {
                bool obsolete = false;

                if (!sessionProvider.IsAlive(sessionId))
                    obsolete = true;

                // Duplicates are skipped, so the same list can be filled from the stateful and the
                // stateless map.
                if ((obsolete) && !obsoleteSessionIDs.Contains(sessionId))
                {
                    obsoleteSessionIDs.Add(sessionId);
                }
            }
        }
    }

    internal class StatefulSessions : 
        Sessions<RfcStatefulSessionStates, RfcStatefulSessionState>
    {
        /// <summary>
        /// See <see cref="Sessions.GetSessionStates"/>.
        /// </summary>

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcStatefulSessionStates GetSessionStates(string sessionID, bool create)
        {
            RfcStatefulSessionStates result = null;
            // A null session id always returns null, even if create is true.
            if (sessionID != null && !this.TryGetValue(sessionID, out result))
            {
                if (create)
                    this[sessionID] = result = new RfcStatefulSessionStates(sessionID);
            }
            return result;
        }

        /// <summary>
        /// See <see cref="Sessions.GetConnection"/>.
        /// </summary>
        internal override RfcConnection GetConnection(string sessionID, RfcDestination destination)
        {
            // Never creates: a stateful connection exists only after a state was created for this
            // session and destination.
            RfcStatefulSessionStates destinationStates = GetSessionStates(sessionID, false);
            if (destinationStates != null)
            {
                // Locks the same object that the Synchronized methods of RfcStatefulSessionStates
                // use.
                lock (destinationStates)
                {
                    RfcStatefulSessionState result;
                    if (destinationStates.TryGetValue(destination.Identifier, out result))                    
                        return result.GetConnection();
                }
            }
            // Null when the session or destination is unknown; callers must handle that.
            return null;
        }
    }

    internal class StatelessSessions : 
        Sessions<RfcStatelessSessionStates, RfcStatelessSessionState>
    {
        /// <summary>
        /// See <see cref="Sessions.GetSessionStates"/>.
        /// </summary>

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcStatelessSessionStates GetSessionStates(string sessionID, bool create)
        {
            RfcStatelessSessionStates result = null;
            // A null session id gives null here, and GetConnection below then fails on it.
            if (sessionID != null && !this.TryGetValue(sessionID, out result))
            {
                if (create)
                    this[sessionID] = result = new RfcStatelessSessionStates(sessionID);
            }
            return result;
        }

        /// <summary>
        /// See <see cref="Sessions.GetConnection"/>.
        /// </summary>
        internal override RfcConnection GetConnection(string sessionID, RfcDestination destination)
        {
            // Creates the session and destination state on demand, unlike the stateful variant,
            // and returns the calling thread's connection.
            return GetSessionStates(sessionID, true).CreateSessionState(destination).GetConnection();
        }
    }
}
