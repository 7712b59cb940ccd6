using System;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Monitors the connection pools of an <see cref="RfcDestination"/>: the pool for function
    /// calls and the pool for repository calls. Counts are read from the pools on each access;
    /// peak usage and last activity of pools that no longer exist are kept here.
    /// </summary>
    public class RfcDestinationMonitor
    {
        private readonly RfcDestination destination;
        private int maxUsedCount;
        private DateTime lastActivityTimestamp = DateTime.MinValue;

        internal RfcDestinationMonitor(RfcDestination destination)
        {
            this.destination = destination;
        }

        public string DestinationName
        {
            get { return destination.Name; }
        }

        /// <summary>
        /// Gets the number of open connections that wait in the pools for their next use
        /// </summary>
        public int PooledConnectionCount
        {
            get
            {
                int count = 0;
                foreach (RfcConnectionPool pool in Pools)
                {
                    count += pool.AvailableCount;
                }
                return count;
            }
        }

        /// <summary>
        /// Gets the number of connections currently handed out by the pools
        /// </summary>
        public int UsedConnectionCount
        {
            get
            {
                int count = 0;
                foreach (RfcConnectionPool pool in Pools)
                {
                    count += pool.AllocatedCount;
                }
                return count;
            }
        }

        /// <summary>
        /// Gets the maximum number of connections that a pool of this destination had in use at
        /// the same time
        /// </summary>
        public int MaxUsedCount
        {
            get
            {
                int max = maxUsedCount;
                foreach (RfcConnectionPool pool in Pools)
                {
                    max = Math.Max(max, pool.MaxUsed);
                }
                return max;
            }
        }

        /// <summary>
        /// Gets the time a connection of this destination was last taken from or returned to a pool
        /// </summary>
        public DateTime LastActivityTimestamp
        {
            get
            {
                DateTime last = lastActivityTimestamp;
                foreach (RfcConnectionPool pool in Pools)
                {
                    DateTime poolActivity = pool.LastActiveTimestamp;
                    if (poolActivity > last)
                    {
                        last = poolActivity;
                    }
                }
                return last;
            }
        }

        private RfcConnectionPool[] Pools
        {
            get
            {
                RfcConnectionPool pool = RfcConnectionPool.GetPool(destination, false, false);
                RfcConnectionPool repositoryPool = RfcConnectionPool.GetPool(destination, true, false);
                if (pool == null)
                {
                    return repositoryPool == null ? new RfcConnectionPool[0] : new RfcConnectionPool[] { repositoryPool };
                }
                return repositoryPool == null ? new RfcConnectionPool[] { pool } : new RfcConnectionPool[] { pool, repositoryPool };
            }
        }

        /// <summary>
        /// Keeps the peak usage of a pool that leaves the pool registry.
        /// </summary>
        internal void UpdateMaxUsedCount(RfcConnectionPool pool)
        {
            int poolMaxUsed = pool.MaxUsed;
            lock (this)
            {
                maxUsedCount = Math.Max(maxUsedCount, poolMaxUsed);
            }
        }

        /// <summary>
        /// Keeps the last activity of a pool that leaves the pool registry.
        /// </summary>
        internal void UpdateLastActivityTimestamp(RfcConnectionPool pool)
        {
            // read before locking the monitor: the pool locks itself for this
            DateTime poolActivity = pool.LastActiveTimestamp;
            lock (this)
            {
                if (poolActivity > lastActivityTimestamp)
                {
                    lastActivityTimestamp = poolActivity;
                }
            }
        }
    }
}
