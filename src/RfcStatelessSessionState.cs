using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Encapsulates all information about the specific state of a stateless session.
    /// </summary>
    internal class RfcStatelessSessionState : RfcSessionState
    {
        // Connection per thread mapping for stateless sessions: 
        // Sessions can be re-established with new underlying rfc connections as long as the destination's 
        // RepositoryInfo stays unchanged.
        // To allow reconnection and switching transparently while threads might use their own connections 
        // we need to track which thread uses which connection. The actual switch is then pretty simple: 
        //   * Release all connections on thread change (but not on re-connection of the underlying rfc 
        //     connection of course, so trackung is required).
        //   * Create a new connection when a thread tries to pass a connection to SAP.
        // Stateful connections don't need this tracking, because the session is fixed and only held by one
        // outstanding call at a certain time. The only possibilty for a thread change is a change of the session
        // id of the client class, and therefore also just a single thread is able to trigger release of the
        // connection.
        private Dictionary<Thread, RfcConnection> connPerThread;
        
        internal RfcStatelessSessionState(RfcDestination dest, String sessionID)
            : base(dest, sessionID)
        {
        }

        /// <summary>
        /// See <see cref="RfcSessionState.GetConnection"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override RfcConnection GetConnection()
        {
            // keep track of our threats
            if (connPerThread == null)
                connPerThread = new Dictionary<Thread, RfcConnection>();

            // Lookup is keyed by thread identity; each thread gets its own connection within the
            // same session.
            Thread curThread = Thread.CurrentThread;

            RfcConnection conn;
            if (!connPerThread.TryGetValue(curThread, out conn))
            {
                // Only the first call from a thread takes a connection; later calls from that
                // thread get the same one.
                connPerThread[curThread] = conn = Destination.GetClient(false);
                conn.control.sessionId = this.SessionID;
                // Stateless connections carry the session id but never the stateful flag.
                conn.Stateful = false;
            }
            return conn;
        }


        ~RfcStatelessSessionState()
        {
            try { this.Dispose(false); }
            catch (Exception) { /* just to be sure ... */ }
        }

        /// <summary>
        /// See <see cref="RfcSessionState.Release"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override bool Release()
        {
            // No connection was ever taken, so the state is empty and may be removed.
            if (connPerThread == null)
                return true;

            Thread curThread = Thread.CurrentThread;

            RfcConnection conn;
            // Only the calling thread's connection is released; connections of other threads stay
            // in place.
            if (connPerThread.TryGetValue(curThread, out conn))
            {
                this.ReleaseConnection(conn);
                connPerThread.Remove(curThread);
            }

            // True only when no thread holds a connection any more, which tells the caller to drop
            // this state.
            return connPerThread.Count == 0;
        }

        /// <summary>
        /// See <see cref="RfcSessionState.Dispose(bool)"/>.
        /// </summary>
        /// <param name="disposing"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override void Dispose(bool disposing)
        {
            // Nothing to release if GetConnection was never called.
            if (connPerThread == null)
                return;

            // release all connections
            foreach (Thread t in connPerThread.Keys)
                this.ReleaseConnection(connPerThread[t]);

            // Cleared after the loop, so the keys are not changed during the enumeration.
            connPerThread.Clear();
        }

        /// <summary>
        /// Fixes and releases a wild connection.
        /// </summary>
        /// <param name="conn"></param>
        private void ReleaseConnection(RfcConnection conn)
        {
            // Invalid connections are skipped and not released.
            if (conn.IsValid)
            {
                // Do not (!) send a goodbye here on an active connection. The associated thread might
                // still be using the connection for SAP communication. An explicit goodbye terminates
                // this SAP conversation.

                conn.control.sessionId = null;

                // The same cancel-or-reset then release order as for stateful connections; errors
                // are logged and do not stop the release.
                try
                {
                    try
                    {
                        if (conn.control.busy)
                            conn.Cancel();
                        else
                            conn.ResetSAPServerContext();
                    }
                    catch (Exception ex)
                    {
                        RfcTrace.LogError(ex);
                    }
                }
                finally
                {
                    try
                    {
                        conn.Release();
                    }
                    catch (Exception ex)
                    {
                        RfcTrace.LogError(ex);
                    }
                }
            }
        }

        public override string ToString()
        {
            return "Session state for stateless session " + RfcUtilities.RobustToString(SessionID)
                + " [Destination:" + RfcUtilities.RobustToString(this.Destination) 
                + " Connections:" + RfcUtilities.DictionaryToString<Thread, RfcConnection>(this.connPerThread) + "]";
        }
    }
}
