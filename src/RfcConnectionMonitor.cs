/*
 * Gathers connection data from the connection pool, the detached connections and every registered
 * server into one list. Only one thread gathers at a time. Callers that arrive during a collection
 * wait on the shared lock object and then receive that round's list, or rethrow its exception. The
 * static fields collecting, connData and exception carry this hand-off between threads, and only
 * hold meaning while guarded by the lock object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace SAP.Middleware.Connector
{
    public abstract class RfcConnectionMonitor
    {
        /// <summary>
        /// Guards collecting, connData and exception, and is also the object that waiting callers
        /// block on and are pulsed through.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(typeof(RfcConnectionMonitor));
        private static bool collecting = false;
        /// <summary>
        /// The latest round's list, handed to every waiter as the same instance; it is null after a
        /// failed round.
        /// </summary>
        private static List<RfcConnectionData> connData = null;
        private static Exception exception = null;

        protected RfcConnectionMonitor()
        {
        }

        public static List<RfcConnectionData> GetConnectionsData()
        {
            MethodBase method = MethodBase.GetCurrentMethod();

            TraceLockRequest(method, mutex);
            lock (mutex)
            {
                TraceBeginLocking(method, mutex);
                try
                {
                    // Wait releases the lock until PulseAll in the collector's finally block wakes
                    // this caller. It waits only once, so it returns whatever the last finished
                    // round stored.
                    if (collecting)
                    {
                        Monitor.Wait(mutex);
                        if (exception != null)
                        {
                            RfcTrace.LogError("Throwing exception incurred by another thread", exception, Array.Empty<object>());
                            throw exception;
                        }
                        return connData;
                    }
                    // Set under the lock, so the gathering below runs outside it while later
                    // callers queue up behind this flag.
                    collecting = true;
                }
                finally
                {
                    TraceEndLocking();
                }
            }

            List<RfcConnectionData> result = new List<RfcConnectionData>();
            try
            {
                RfcConnectionPool.CollectConnectionData(result);

                List<RfcConnection> detached = RfcConnectionPool.DetachedConnections;
                TraceLockRequest(method, detached);
                lock (detached)
                {
                    TraceBeginLocking(method, detached);
                    try
                    {
                        // Reserves room for all detached entries at once, which is why this
                        // happens inside the lock on the detached list.
                        result.Capacity = result.Count + RfcConnectionPool.DetachedConnections.Count;
                        foreach (RfcConnection connection in RfcConnectionPool.DetachedConnections)
                        {
                            RfcConnectionData data = new RfcConnectionData();
                            connection.FillConnectionData(data);
                            data.group = "pending connections";
                            result.Add(data);
                        }
                    }
                    finally
                    {
                        TraceEndLocking();
                    }
                }

                foreach (RfcServer server in RfcServerManager.GetServerList())
                {
                    server.GetConnectionsData(result);
                }

                TraceLockRequest(method, mutex);
                lock (mutex)
                {
                    TraceBeginLocking(method, mutex);
                    // Cleared so that waiters of this round do not rethrow a failure left from an
                    // earlier round.
                    exception = null;
                    connData = result;
                    TraceEndLocking();
                }
                return connData;
            }
            catch (Exception ex)
            {
                TraceLockRequest(method, mutex);
                lock (mutex)
                {
                    TraceBeginLocking(method, mutex);
                    // Every waiter woken for this round rethrows this same exception object.
                    exception = ex;
                    connData = null;
                    TraceEndLocking();
                }
                RfcTrace.LogError(ex);
                // A bare throw keeps the original stack trace for this caller.
                throw;
            }
            finally
            {
                TraceLockRequest(method, mutex);
                lock (mutex)
                {
                    TraceBeginLocking(method, mutex);
                    try
                    {
                        // This runs after success and failure alike, so the flag is always reset
                        // and no waiter stays blocked. PulseAll wakes every waiter, not just one.
                        collecting = false;
                        Monitor.PulseAll(mutex);
                    }
                    finally
                    {
                        TraceEndLocking();
                    }
                }
            }
        }

        /// <summary>
        /// These helpers write trace entries only when Locking tracing is on.
        /// </summary>
        private static void TraceLockRequest(MethodBase method, object lockObject)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.LockRequestEntry(method, lockObject);
            }
        }

        private static void TraceBeginLocking(MethodBase method, object lockObject)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.BeginLockingEntry(method, lockObject);
            }
        }

        private static void TraceEndLocking()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Locking))
            {
                RfcTrace.EndLockingEntry();
            }
        }
    }
}
