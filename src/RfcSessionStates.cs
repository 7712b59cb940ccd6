/*
 * Keeps, for one session ID, a map from destination identifier to that destination's session
 * state, with one subclass building stateful states and one building stateless ones.
 * CreateSessionState returns the stored state for a destination or creates, stores and returns a
 * new one, so repeated calls for one destination share a single state. ReleaseSessionState lets
 * the stored state release itself and drops the entry only when the state reports it is empty.
 * Both methods are synchronized on the collection instance, the same object
 * StatefulSessions.GetConnection locks, so lookups and map changes do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// encapsulates all information about all states of a session
    /// </summary>
    internal abstract class RfcSessionStates<T> : Dictionary<String, T>
        where T : RfcSessionState
    {
        /// <summary>
        /// Set once by the constructor and handed to every state this collection creates, which
        /// tags its connections with it.
        /// </summary>
        private string sessionID;

        internal RfcSessionStates(string sessionID)
        {
            this.sessionID = sessionID;
        }

        /// <summary>
        /// Gets a the current session state for a certain destination.
        /// </summary>
        /// <param name="dest"></param>
        /// <returns></returns>
        internal abstract T CreateSessionState(RfcDestination dest);

        /// <summary>
        /// Gets the unqiue session id.
        /// </summary>
        internal string SessionID
        {
            get { return sessionID; }
        }

        /// <summary>
        /// Releases a session state
        /// </summary>
        /// <param name="dest"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void ReleaseSessionState(RfcDestination dest)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);

            try
            {
                T state;
                // Release on a stateless state frees only the calling thread's connection and
                // returns false while other threads still hold one, so the entry survives; a
                // stateful state always disposes and returns true.
                if (this.TryGetValue(dest.Identifier, out state)
                    && state.Release())
                {
                    // remove empty session states
                    this.Remove(dest.Identifier);
                }

                if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                // Failures, including a null destination, are traced and swallowed here, so
                // callers never see an exception from this method; the null check picks the
                // default trace level when there is no destination to ask.
                if ((dest != null ? dest.TraceLevel : RfcTrace.DefaultTraceLevel) > 0)
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
            }
        }
    }

    /// <summary>
    /// encapsulates all information about all states of a stateful session
    /// </summary>
    internal class RfcStatefulSessionStates : 
        RfcSessionStates<RfcStatefulSessionState>
    {
        internal RfcStatefulSessionStates(string sessionID)
            : base(sessionID)
        {

        }

        /// <summary>
        /// See <see cref="RfcSessionStates.CreateSessionState"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcStatefulSessionState CreateSessionState(RfcDestination dest)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);

            try
            {
                // get session state
                RfcStatefulSessionState result = null;
                // Keyed by dest.Identifier, so two destination objects with the same identifier
                // share one state.
                if (!this.TryGetValue(dest.Identifier, out result))
                {
                    // The chained assignment both stores the new state and keeps it as the result;
                    // the state carries this collection's session ID.
                    this[dest.Identifier] = result = new RfcStatefulSessionState(dest, this.SessionID);

                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                        RfcTrace.WriteText("Created: " + result.ToString());
                }

                if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), RfcUtilities.RobustToString(result));

                // Returns the existing state unchanged when one was found, so a second call for
                // the same destination creates nothing.
                return result;
            }
            catch (Exception ex)
            {
                if ((dest != null ? dest.TraceLevel : RfcTrace.DefaultTraceLevel) > 0)
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                // Rethrown after tracing so callers still see the failure, unlike in
                // ReleaseSessionState.
                throw;
            }
        }

        public override string ToString()
        {
            return "Stateful session states for session " + RfcUtilities.RobustToString(this.SessionID); 
        }
    }

    /// <summary>
    /// encapsulates all information about all states of a stateless session
    /// </summary>
    internal class RfcStatelessSessionStates :
        RfcSessionStates<RfcStatelessSessionState>
    {
        internal RfcStatelessSessionStates(string sessionID)
            : base(sessionID)
        {

        }

        /// <summary>
        /// See <see cref="RfcSessionStates.CreateSessionState"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcStatelessSessionState CreateSessionState(RfcDestination dest)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), dest);

            try
            {
                // get session state
                RfcStatelessSessionState result = null;
                // Same lookup-or-create rule as the stateful variant;
                // StatelessSessions.GetConnection calls this on every request, so most calls only
                // hit the lookup.
                if (!this.TryGetValue(dest.Identifier, out result))
                {
                    // The new state starts with no connections; each thread gets its own one on
                    // its first GetConnection call.
                    this[dest.Identifier] = result = new RfcStatelessSessionState(dest, this.SessionID);

                    if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                        RfcTrace.WriteText("Created: " + result.ToString());
                }

                if (RfcUtilities.IsTraceOn(dest, RfcTracing.Application))
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), RfcUtilities.RobustToString(result));

                return result;
            }
            catch (Exception ex)
            {
                // Traces with the destination's level, or the default level when the destination
                // is null, before rethrowing.
                if ((dest != null ? dest.TraceLevel : RfcTrace.DefaultTraceLevel) > 0)
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                throw;
            }
        }

        public override string ToString()
        {
            return "Stateless session states for session " + RfcUtilities.RobustToString(this.SessionID);
        }
    }
}
