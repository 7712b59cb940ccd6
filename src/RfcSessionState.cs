using System;
using System.Collections.Generic;
using System.Reflection;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// This class holds a client connection that belongs to a session of
    /// a stateful RFC server. Calls to the RFC server must go over this connection. 
    /// The session state is discarded when the client connection is closed.
    /// </summary>
    /// <remarks>Thread-safety:
    /// This class is thread-safe
    /// </remarks>   
    internal class RfcSessionState : IDisposable
    {
        /// <summary>
        /// Holds at most one connection. It is taken on the first GetConnection and handed back to
        /// the manager on Dispose.
        /// </summary>
        RfcDestination dest = null;
        RfcConnection conn = null;


        internal RfcSessionState(RfcDestination dest)
        {
            this.dest = dest;
            conn = null;
        }


        /// <summary>
        /// Only the first call's sessionID is applied. Later calls return the same connection,
        /// whatever sessionID they pass.
        /// </summary>
        internal RfcConnection GetConnection(string sessionID)
        {
            if (conn == null)
            {
                // Comes from the normal pool, not the "&R" pool. Session ID and Stateful stay set
                // until Dispose resets both.
                conn = RfcConnectionManager.Get().GetClient(dest, false);

                conn.control.sessionId = sessionID;
                conn.Stateful = true;
            }
            return conn;
        }

        /// <summary>
        /// Dispose(bool) acts only when its flag is set, so the finalizer leaves the connection
        /// untouched.
        /// </summary>
        ~RfcSessionState()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.SERVER_STATE))
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(this, 
                                                              MethodInfo.GetCurrentMethod()));
            RfcTraceLevel traceLevel = (dest == null? RfcTrace.DefaultTraceLevel : dest.TraceLevel);
            try
            {
                // Finalization is suppressed before disposing, so if Dispose(true) throws, the
                // finalizer does not try again.
                GC.SuppressFinalize(this);
                Dispose(true);
                if ((traceLevel & RfcTraceLevel.API) != 0)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
                }
            }
            catch (Exception ex)
            {
                RfcTrace.LogError(ex);
                if (traceLevel > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }

        void Dispose(bool disposing)
        {
            // Locking on the instance makes concurrent Dispose calls hand back the connection only
            // once.
            lock (this)
            {
                // The fields are cleared at the end, so a repeated Dispose finds conn null and
                // does nothing.
                if (disposing && conn != null && conn.IsValid)
                {
                    // stop tracking the attach
                    conn.control.sessionId = null;

                    // change to stateless
                    conn.Stateful = false;
                    try
                    {
                        // An idle connection has its server context reset; a connection still in a
                        // call is cancelled instead.
                        if (!conn.control.busy)
                        {
                            conn.ResetSAPServerContext();
                        }
                        else
                        {
                            conn.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        RfcTrace.LogError(ex);
                        // Logged and rethrown. The finally block still returns the connection and
                        // clears the fields.
                        throw;
                    }
                    finally
                    {
                        // ReleaseClient clears the session ID again, then returns the connection
                        // to its pool or closes it if it has none.
                        RfcConnectionManager.Get().ReleaseClient(conn);
                        
                        conn = null;
                        dest = null;
                    }
                }
            }// end synchronized
        } //end dispose

        public override string ToString()
        {
            return "Destination:" +
                   (dest == null
                      ? "null"
                      : dest.ToString()) +
                   " Connection:" +
                   (conn == null
                      ? "null"
                      : conn.ToString());
        }
    }


    /// <summary>
    /// RfcSessionStates is a dictionary that stores multiple session states for a stateful 
    /// RFC-Server (RFC server process in a stateful R/3 system that maintains internal communications 
    /// areas between calls) connection context. In general, each RFC destination (R/3 system, R/3 Group) 
    /// defines a proprietary SessionState.
    /// If a session dependent call is to be made, the destination of the client connection must be checked. 
    /// If a session already exists to the destination of the client connection, the attached client connection. 
    /// The client connection must be used for the call. 
    /// If no session to this destination exists, a new session is created and the client connection is attached to it. 
    /// The duration of existence of the session is exposed to the user by a session ID.
    /// Closing a client connection that belongs to a session results in the destruction of the session. In
    /// addition, RFC resources allocated on behalf of the session are released.
    /// </summary>
    /// <remarks>Thread-safety:
    /// This class is thread-safe
    /// </remarks>   
    internal class RfcSessionStates : Dictionary<string, RfcSessionState>
    {
        /// <summary>
        /// Keyed by destination Name, so destinations with the same name share one session state.
        /// </summary>
        internal RfcSessionStates()
            : base()
        {
        }

        internal RfcSessionStates(RfcDestination dest)
            : base()
        {
            // Registers a session state without a connection; one is taken on its first
            // GetConnection.
            this[dest.Name] = new RfcSessionState(dest);
        }

        /// <summary>
        /// Returns the corresponding session state for a given destination. 
        /// </summary>
        /// <param name="dest">an RFC destination</param>
        /// <param name="create">yes - create session state if not existing 
        /// no - the method will return null if not existing</param>
        /// <returns>the corresponding session state</returns>
        internal RfcSessionState GetSessionState(RfcDestination dest, bool create)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                                dest == null ? null : dest.ToString(),
                                                                Convert.ToString(create)));
            }
            try
            {
                RfcSessionState sessionState = null;

                // A missing entry with create false yields null instead of throwing. A null dest
                // fails here, and the error is traced and rethrown.
                if (TryGetValue(dest.Name, out sessionState) == false)
                {
                    if (create)
                    {
                        sessionState = new RfcSessionState(dest);
                        this[dest.Name] = sessionState;
                    }
                }
                if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), 
                                    sessionState == null ? null : sessionState.ToString());
                }
                return sessionState;
            }
            catch (Exception ex)
            {
                if ((dest == null ? RfcTrace.DefaultTraceLevel : dest.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Releases the session state for a given destination.
        /// </summary>
        /// <param name="dest">an RFC destination</param>
        internal void ReleaseSessionState(RfcDestination dest)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                              dest == null ? null : dest.ToString()));
            }
            try
            {
                RfcSessionState sessionState = GetSessionState(dest, false);
                if (sessionState != null)
                {
                    // Disposed before removal; if Dispose throws, the entry stays in the
                    // dictionary.
                    sessionState.Dispose();
                    Remove(dest.Name);
                }
                if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
                }
            }
            catch (Exception ex)
            {
                if ((dest == null ? RfcTrace.DefaultTraceLevel : dest.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }


        /// <summary>
        /// Returns the client connection that is currently attached to 
        /// the stateful server session that a given destination defines.
        /// </summary>
        /// <param name="sessionID">the sessionID to use when a new session gets created</param>
        /// <param name="dest">the RFC destination for which to get the client connection</param>
        /// <returns>a client connection belonging to a server session</returns>
        internal RfcConnection GetConnection(string sessionID, RfcDestination dest)
        {
            if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                              sessionID,
                                                              dest == null ? null : dest.ToString()));
            }
            try
            {
                // Uses create false, so the session state must already exist, from the constructor
                // or GetSessionState with create true. Otherwise a NullReferenceException is
                // thrown, traced and rethrown.
                RfcConnection conn = GetSessionState(dest, false).GetConnection(sessionID);
                if (RfcUtilities.IsTraceOn(dest, RfcTracing.CONNECTION_MANAGEMENT))
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()),
                                    conn == null ? null : conn.ToString());
                }
                return conn;
            }
            catch (Exception ex)
            {
                if ((dest == null ? RfcTrace.DefaultTraceLevel : dest.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }
    }
}
