using System;
using System.Collections.Generic;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Encapsulates performance and status information about an <see cref="RfcServer"/>
    /// and keeps track of the number of connections using this server.
    /// </summary>
    public class RfcServerMonitor
    {
        /// <summary>
        /// All properties read the server on each access, so a monitor always reflects current
        /// values, not a snapshot.
        /// </summary>
        private readonly RfcServer server;


        internal RfcServerMonitor(RfcServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server must not be null");
            }
            this.server = server;
        }

        /// <summary>
        /// Gets the RfcServer's name (ID)
        /// </summary>
        public string ServerName
        {
            get
            {
                return server.Name;
            }
        }

        /// <summary>
        /// Gets the maximum number of RfcServer connections that were in use concurrently
        /// </summary>
        public Int32 MaxUsedConnectionCount
        {
            get
            {
                return server.MaxActiveConnectionCount;
            }
        }

        /// <summary>
        /// Gets the number of RfcServer connections currently in use
        /// </summary>
        public Int32 UsedConnectionCount
        {
            get
            {
                return server.ActiveConnectionCount;
            }
        }

        /// <summary>
        /// Gets the number of RfcServer connections opened
        /// </summary>
        public Int32 ConnectionCount
        {
            get
            {
                return server.ConnectionsCount;
            }
        }

        /// <summary>
        /// Gets the number of RfcServer stateful connections opened
        /// </summary>
        public Int32 StatefulConnectionCount
        {
            get
            {
                return server.StatefulConnectionsCount;
            }
        }

        /// <summary>
        /// Gets the number of RfcServer stateless connections opened
        /// </summary>
        public Int32 StatelessConnectionCount
        {
            get
            {
                // This is derived, not stored. For example, 10 open connections with 3 stateful
                // gives 7 stateless.
                return server.ConnectionsCount - server.StatefulConnectionsCount;
            }
        }

        /// <summary>
        /// Gets the state (<see cref="RfcServerState"/>) of the opened RfcServer connections
        /// </summary>
        public RfcServerState State
        {
            get
            {
                return server.State;
            }
        }

        /// <summary>
        /// Gets the setting of the rfc/max_connection_shutdown_time parameter currently in effect.
        /// </summary>
        public Int32 RestartTimeout
        {
            get
            {
                return server.RestartTimeout;
            }

        }

        /// <summary>
        /// A snapshot of the currently known connections with some detail information.
        /// </summary>
        /// <returns>read-only list of <see cref="RfcConnectionData"/>.</returns>
        public List<RfcConnectionData> GetConnectionsData()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), server.mutex);
            }
            // The connections are enumerated under the lock of the server's connection list
            // (RfcServer.GetConnectionsData). The returned list is detached, so callers can
            // iterate it without holding any lock.
            lock (server.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), server.mutex);
                }
                try
                {
                    // The capacity is only a sizing hint; the group of each entry is the server name.
                    return server.GetConnectionsData(new List<RfcConnectionData>(server.ConnectionsCount));
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }
    }

}
