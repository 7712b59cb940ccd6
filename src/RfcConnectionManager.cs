/*
 * Keeps one process-wide manager that hands out RFC client connections: pooled ones through
 * per-destination pools held in a dictionary, and unpooled "single" connections tracked in a list.
 * GetClient finds or creates the pool for a destination under the pools lock and then asks that
 * pool for a connection. ReleaseClient, ReleaseWithCancel, UpdateDestination and
 * DestinationShutDown later route connections and pools back through the same map. A timer,
 * started by the private constructor when the singleton is built, periodically lets every pool
 * expire its own connections and then destroys pools that have been idle too long. Every access to
 * the pool map goes through a lock on the map itself, and the single-connection list is locked on
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    //-----------------------------------------------------------------------

    /// <summary>
    /// This class is responsible for managing the various connections to SAP systems<br/>
    /// this implementation follow the Singleton Pattern
    /// </summary>
    /// <remarks>Thread-safety:
    /// This class is thread-safe
    /// </remarks>   
    internal class RfcConnectionManager
    {
        /// <summary>
        /// 3600000 ms is one hour; a pool with no allocated connections whose last activity is
        /// older than this is destroyed by CheckForTimeout.
        /// </summary>
        static TimeSpan POOL_TIME_TO_LIVE = TimeSpan.FromMilliseconds(3600000);
        /// <summary>
        /// 10 * 60000 ms is ten minutes between timeout checks.
        /// </summary>
        static int TIMEOUT_CHECK_PERIOD = 10 * 60000;
        /// <summary>
        /// Built during static initialization, so the timer starts the first time the class is used
        /// rather than on the first GetClient call.
        /// </summary>
        static RfcConnectionManager self = new RfcConnectionManager();
        /// <summary>
        /// Kept in a static field so the running System.Threading.Timer stays referenced and is not
        /// garbage collected.
        /// </summary>
        static Timer TIMEOUT_CHECKER;
        
        /// <summary>
        /// Keyed by pool ID: the destination's UniqueKey, or UniqueKey + "&amp;R" for repository
        /// pools. The dictionary also serves as the lock for every read or change of the map.
        /// </summary>
        Dictionary<string, RfcConnectionPool> pools = new Dictionary<string, RfcConnectionPool>();
        /// <summary>
        /// Connections that belong to no pool; ReleaseClient closes these instead of returning them
        /// to a pool.
        /// </summary>
        List<RfcConnection> singles = new List<RfcConnection>();
        
        private RfcConnectionManager() 
        {
            // A due time of 0 makes the first check run at once on a thread-pool thread, then
            // every TIMEOUT_CHECK_PERIOD.
            TIMEOUT_CHECKER = new Timer(new TimerCallback(RfcConnectionManager.CheckForTimeout), null, 0, TIMEOUT_CHECK_PERIOD);
        }

        internal static RfcConnectionManager Get() 
        {
            return self; 
        }

        /// <summary>
        /// return the connection pool identified by the given ID
        /// </summary>
        /// <param name="id">the poolID</param>
        /// <returns>the pool or null when not existing</returns>
        internal RfcConnectionPool getConnectionPool(string id)
        {
            RfcConnectionPool result;
            RfcConnectionPool pool = null;

            lock (pools)
            {
                if (pools.TryGetValue(id, out pool))
                {
                    result = pool;
                }
                else
                    result = null;
            }

            return result;
        }

        internal List<RfcConnectionPool> GetPools()
        {
            List<RfcConnectionPool> result;
            lock (pools)
            {
                // Returns a copy so callers can enumerate the pools without holding the lock while
                // the map changes.
                result = new List<RfcConnectionPool>(pools.Count);
                result.AddRange(pools.Values);                
            }

            return result;
        }

        internal RfcConnection GetClient(RfcDestination destination, bool forRepository)
        {
            if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                              (destination == null ? "null" : destination.UniqueKey), 
                                                              Convert.ToString(forRepository)));
            }

            try
            {
                if (destination.IsShutDown)
                {
                    throw new RfcInvalidStateException("Cannot get a client connection for a destination ("
                                                       + destination.Name + ") that was shut down");
                }

                // One destination can own two pools; for UniqueKey "K", normal calls use "K" and
                // repository calls use "K&R".
                string poolID = destination.UniqueKey;
                if (forRepository)
                {
                    poolID += "&R";
                }

                RfcConnectionPool pool = null;


                // Lookup and creation happen under one lock, so two threads asking for the same
                // new pool ID end up sharing a single pool.
                lock (pools)
                {
                    if (pools.TryGetValue(poolID, out pool) == false)
                    {
                        pool = new RfcConnectionPool(destination, forRepository, poolID);
                        pools.Add(poolID, pool);
                    }
                }

                // Called after the lock is released, so the pool map is not held while this pool
                // hands out a connection.
                RfcConnection result = pool.GetClient();

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()),
                                    (result == null ? "null" : result.ToString()));
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure is traced whenever the trace level is above NONE, not only when
                // connection tracing is on, and is then rethrown with its original stack.
                if ((destination == null ? RfcTrace.DefaultTraceLevel : destination.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }

        internal void ReleaseClient(RfcConnection client)
        {
            bool traceOn = RfcUtilities.IsTraceOn((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel), 
                                                  RfcTracing.CONNECTION_MANAGEMENT);
            
            if (traceOn) RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                                       (client == null ? "null" : client.ToString())));
            try
            {
                if (client != null)
                {
                    // Clears the session binding before the connection is closed or handed back,
                    // so it is no longer tied to a stateful session.
                    client.control.sessionId = null;

                    // A connection without a pool is a single connection: it is taken out of the
                    // tracking list and closed.
                    if (client.pool == null)
                    {
                        RemoveSingleConnection(client);

                        try
                        {
                            client.Close();
                        }
                        catch (RfcBaseException ex)
                        {
                            // Close errors of type RfcBaseException are only logged, so releasing
                            // still completes; other exception types reach the outer catch and are
                            // rethrown.
                            RfcTrace.LogError("Error closing single connection", null, ex);
                            if (client.TraceLevel != RfcTraceLevel.NONE)
                            {
                                RfcTrace.WriteText("Error closing single connection: {0} --- see log for details", ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // A pooled connection goes back to the pool it came from.
                        client.pool.Release(client);
                    }
                }

                if (traceOn) RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
            }
            catch (Exception ex)
            {
                if ((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }

        internal void ReleaseWithCancel(RfcConnection client)
        {
            bool traceOn = RfcUtilities.IsTraceOn((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel), 
                                                  RfcTracing.CONNECTION_MANAGEMENT);

            if (traceOn) RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                                       (client == null ? "null" : client.ToString())));
            try
            {
                if (client != null)
                {
                    client.control.sessionId = null;

                    if (client.pool != null)
                    {
                        // The connection is detached from its pool before Cancel; on this path it
                        // is neither released to the pool nor closed here.
                        client.pool.Detach(client);
                    }
                    client.Cancel();
                }

                if (traceOn) RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
            }
            catch (Exception ex)
            {
                if ((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }

        internal void AddSingleConnection(RfcConnection client)
        {
            bool traceOn = RfcUtilities.IsTraceOn((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel), 
                                                  RfcTracing.CONNECTION_MANAGEMENT);

            if (traceOn) RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(), 
                                                                       client.ToString()));
            lock (singles)
            {
                // Locked on the list itself, separate from the pools lock, so single-connection
                // bookkeeping never waits on pool operations.
                singles.Add(client);
            }

            if (traceOn) RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
        }

        internal void RemoveSingleConnection(RfcConnection client)
        {
            bool traceOn = RfcUtilities.IsTraceOn((client == null ? RfcTrace.DefaultTraceLevel : client.TraceLevel), 
                                                  RfcTracing.CONNECTION_MANAGEMENT);

            if (traceOn) RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                                       client.ToString()));
            lock (singles)
            {
                singles.Remove(client);
            }

            if (traceOn) RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
        }

        // for diagnosis puporse, do not use
        internal List<RfcConnectionData> DescribeSingles(List<RfcConnectionData> datas)
        {
            // Capacity is raised once up front so adding each single connection does not grow the
            // list repeatedly.
            datas.Capacity = datas.Count + singles.Count;

            foreach (RfcConnection client in singles)
            {
                RfcConnectionData data = new RfcConnectionData();
                client.FillConnectionData(data);
                // Labels these entries so the diagnosis output can tell them apart from pooled
                // connections.
                data.group = "pending connections";
                datas.Add(data);
            }

            return datas;
        }

        internal void UpdateDestination(RfcDestination destination, RfcConfigParameters updatedParameters)
        {
            if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                              (destination == null ? "null" : destination.Name)));
            }

            // The whole re-keying runs under the pools lock, so GetClient cannot create a
            // duplicate pool under the new key partway through.
            lock (pools)
            {
                // Both old keys are taken before SetParameters, which lets the lookups below find
                // the pools under the keys they were stored with.
                string poolID = destination.UniqueKey;
                string poolIDR = poolID + "&R";
                
                // update the pool parameters
                destination.SetParameters(updatedParameters);

                // the connectionpool for the given destination
                RfcConnectionPool p = null;

                // fixup the pool id which is now a hash over the destination parameters and
                // update the pool attributes
                if (pools.TryGetValue(poolID, out p))
                {     
                    pools.Remove(poolID);
                    p.PoolID = poolID;
                    // Re-added under UniqueKey read after SetParameters, so later GetClient calls
                    // for this destination find the existing pool.
                    pools.Add(destination.UniqueKey, p);
                    // Applies the new parameters to the pool that already exists instead of
                    // creating a new one.
                    p.AdjustAttributes(updatedParameters);
                }


                // fixup the R pool id which is now a hash over the destination parameters and
                // update the pool attributes
                RfcConnectionPool pr = null;
                if (pools.TryGetValue(poolIDR, out pr))
                {
                    pools.Remove(poolIDR);
                    pr.PoolID = poolIDR;
                    // Same re-keying for the repository pool, again using the "&R" suffix.
                    pools.Add(destination.UniqueKey + "&R", pr);
                    pr.AdjustAttributes(updatedParameters);
                }
            } // end sync block

            if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
            }
        }

        internal void DestinationShutDown(RfcDestination destination, bool abortFctCalls)
        {
             if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
            {
                RfcTrace.BeginApi(RfcUtilities.BeginApiString(MethodInfo.GetCurrentMethod(),
                                                              (destination == null ? "null" : destination.Name), 
                                                              Convert.ToString(abortFctCalls)));
            }

            try
            {
                lock (pools)
                {
                    string poolID = destination.UniqueKey;
                    string poolIDR = poolID + "&R";

                    RfcConnectionPool p = null;
                    // Each pool is taken out of the map and then shut down inside the lock; a pool
                    // that does not exist is simply skipped.
                    if (pools.TryGetValue(poolID, out p))
                    {
                        pools.Remove(poolID);
                        p.Shutdown(abortFctCalls);
                    }

                    if (pools.TryGetValue(poolIDR, out p))
                    {
                        pools.Remove(poolIDR);
                        p.Shutdown(abortFctCalls);
                    }
                } // end sync block

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.CONNECTION_MANAGEMENT))
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()));
                }
            }
            catch (Exception ex)
            {
                if ((destination == null ? RfcTrace.DefaultTraceLevel : destination.TraceLevel) > RfcTraceLevel.NONE)
                {
                    RfcTrace.EndApi(RfcUtilities.EndApiString(MethodInfo.GetCurrentMethod()), ex);
                }
                throw;
            }
        }


        /// <summary>
        /// Timer callback, run on a thread-pool thread every TIMEOUT_CHECK_PERIOD.
        /// </summary>
        private static void CheckForTimeout(object state)
        {
            if (RfcTrace.DefaultTraceLevel > RfcTraceLevel.NONE)
            {
                RfcTrace.WriteText("Connection Manager: check for timeout at {0}", DateTime.Now);
            }

            Dictionary<string, RfcConnectionPool> sortByPool = null;
            lock (self.pools)
            {
                // Works on a snapshot so each pool's own timeout check runs without holding the
                // pools lock.
                sortByPool = new Dictionary<string, RfcConnectionPool>(self.pools);
            }

            foreach (RfcConnectionPool pool in sortByPool.Values)
            {
                // DateTime.Now is read again for each pool, so later pools are checked against a
                // slightly later time.
                pool.CheckForTimeout(DateTime.Now);
            }

            lock (self.pools)
            {
                RfcConnectionPool pool = null;
                // The keys are copied so entries can be removed from the dictionary during the
                // loop without breaking enumeration.
                List<string> keyList = new List<string>(self.pools.Keys);
                foreach (string poolKey in keyList)
                {
                    self.pools.TryGetValue(poolKey, out pool);
                    // Destroyed only when nothing is allocated and the pool has been idle for more
                    // than an hour; a pool last active 65 minutes ago with no allocated
                    // connections qualifies, one last active 50 minutes ago does not.
                    if (pool != null && pool.allocated.Count == 0 && DateTime.Now - pool.lastActiveTimestamp > POOL_TIME_TO_LIVE)
                    {
                        // Removed from the map only if Destroy reports success; otherwise the pool
                        // stays and is checked again on the next tick.
                        if (pool.Destroy())
                        {
                            self.pools.Remove(poolKey);
                        }
                    }
                }
            }
        }

    }
}
