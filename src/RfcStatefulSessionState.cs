using System;
using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Encapsulates all information about the specific state of a stateful session.
    /// </summary>
    internal class RfcStatefulSessionState : RfcSessionState
    {
        /// <summary>
        /// Created lazily on the first GetConnection and kept until Dispose; at most one connection
        /// per state.
        /// </summary>
        private RfcConnection conn = null;

        internal RfcStatefulSessionState(RfcDestination dest, String sessionID)
            : base(dest, sessionID)
        { 
        }

        /// <summary>
        /// See <see cref="RfcSessionState.GetConnection"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcConnection GetConnection()
        {
            if (conn == null)
            {
                // The connection is taken only once, so every caller of this session and
                // destination shares it.
                conn = Destination.GetClient(false);
                conn.control.sessionId = this.SessionID;
                conn.Stateful = true;
            }
            return conn;
        }

        /// <summary>
        /// Runs Dispose(false) if the state was never released, and swallows any exception so the
        /// finalizer thread cannot fail.
        /// </summary>
        ~RfcStatefulSessionState()
        {
            try { this.Dispose(false); }
            catch (Exception) { /* just to be sure ... */ }
        }

        /// <summary>
        /// See <see cref="RfcSessionState.Release"/>.
        /// </summary>
        internal override bool Release()
        {
            // A stateful state holds at most one connection, so after releasing it the state is
            // always empty and may be removed.
            this.Dispose();
            return true;
        }
        
        /// <summary>
        /// See <see cref="RfcSessionState.Dispose(bool)"/>.
        /// </summary>
        /// <param name="disposing"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override void Dispose(bool disposing)
        {
            // An invalid connection is not reset, cancelled or released; the field is still
            // cleared below.
            if ((conn != null) && conn.IsValid)
            {
                // The session id and the stateful flag are cleared before the connection goes
                // back, so it no longer counts as owned by this session.
                conn.control.sessionId = null;
                conn.Stateful = false;

                try
                {
                    // stateless connections are released automatically
                    // when the last mapping is removed, so we don't have
                    // to release them manually...
                    // 
                    // ... but WE MUST RELEASE STATEFUL CONNECTIONS!
                    //     no other thread can close this conneciton, 
                    //     because we still own it
                    //
                    try
                    {
                        // A busy connection is cancelled, an idle one has its server context
                        // reset; either way the server side does not keep this session's state.
                        if (conn.control.busy)
                            conn.Cancel();
                        else
                            conn.ResetSAPServerContext();
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, so the release in the finally block still
                        // runs.
                        RfcTrace.LogError(ex);
                    }
                }
                finally
                {
                    try
                    {
                        // Runs even if cancel or reset threw, so the connection is always handed
                        // back while it is valid.
                        conn.Release();
                    }
                    catch (Exception ex)
                    {
                        RfcTrace.LogError(ex);
                    }
                }
            }

            // Cleared in every case, so a later GetConnection takes a new connection.
            conn = null;
        
        }

        public override string ToString()
        {
            return "Session state for stateful session " + RfcUtilities.RobustToString(SessionID)
                + " [Destination:" + RfcUtilities.RobustToString(this.Destination) 
                + " Connection:" + RfcUtilities.RobustToString(this.conn) + "]";
        }
    }
}
