/*
 * Built-in session provider that derives the session ID from the calling thread: the conversation
 * ID of the thread's server connection when one is set and non-empty, otherwise the managed thread
 * ID as a string. Each ID it hands out is stored with the thread that first asked for it, so
 * IsAlive can report a thread-based session as ended once that thread has died, while threads with
 * a server context defer to the session manager's server registry. DestroySession forgets a known
 * ID and raises SessionChanged with DESTROYED; the context and activation callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace SAP.Middleware.Connector
{
    internal class RfcSessionProvider : ISessionProvider
    {
        /// <summary>
        /// ThreadStatic: each thread sees its own value, null on threads that never set it, so
        /// every read here concerns the calling thread only.
        /// </summary>
        [ThreadStatic]
        internal static RfcServerContext serverContext;

        /// <summary>
        /// Maps each session ID returned by GetCurrentSession to the first thread that requested
        /// it; guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, Thread> rfcThreads;

        internal RfcSessionProvider()
        {
            rfcThreads = new Dictionary<string, Thread>();
        }

        public string GetCurrentSession()
        {
            // first try to get conversation ID
            // if this fails use managed thread ID
            string retVal = serverContext == null || serverContext.conn == null || String.IsNullOrEmpty(serverContext.conn.ConversationID)
                                ? Thread.CurrentThread.ManagedThreadId.ToString()
                                : serverContext.conn.ConversationID;

            #region LOCK

            // Example: a thread with managed ID 7 and no conversation ID yields "7". Only the
            // first thread to return a given ID is recorded; later callers leave the entry
            // unchanged.
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), rfcThreads);

            lock (rfcThreads)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), rfcThreads);
                if (!rfcThreads.ContainsKey(retVal))
                {
                    rfcThreads[retVal] = Thread.CurrentThread;
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
            }

            #endregion

            return retVal;
        }

        public void ContextStarted()
        {
        }

        public void ContextFinished()
        {
        }

        /// <summary>
        /// Requires a server context on the calling thread; the new session's ID is simply the
        /// current conversation ID, and it is not added to rfcThreads here.
        /// </summary>
        public string CreateSession()
        {
            if (serverContext == null)
            {
                throw new RfcInvalidStateException("cannot create server session without server context");
            }

            return serverContext.conn.ConversationID;
        }

        public void PassivateSession(string sessionID)
        {
        } // no need to passivate session if using the thread domain:

        public void ActivateSession(string sessionID)
        {
        } // no need to activate session if using the thread domain:

        /// <summary>
        /// Unknown IDs return early without raising an event, so destroying the same ID twice
        /// raises DESTROYED only once.
        /// </summary>
        public void DestroySession(string sessionID)
        {
            #region LOCK
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), rfcThreads);

            lock (rfcThreads)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), rfcThreads);

                try
                {
                    if (rfcThreads.ContainsKey(sessionID))
                    {
                        rfcThreads.Remove(sessionID);
                    }
                    else
                    {
                        return;
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                }
            }
            #endregion

            // Raised after the lock is released, so handlers that call back into this provider do
            // not run while the dictionary is locked.
            SessionChanged(new RfcSessionEventArgs(RfcSessionManager.EventType.DESTROYED, sessionID));
        }

        /// <summary>
        /// Without a server context, a recorded thread that has died is removed and reported as not
        /// alive, and an unknown ID also yields false. With a server context, the answer comes from
        /// the session manager's server registry.
        /// </summary>
        public bool IsAlive(string sessionID)
        {
            if (serverContext == null)
            {
                #region LOCK

                if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), rfcThreads);

                lock (rfcThreads)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), rfcThreads);

                    try
                    {
                        Thread thr = null;
                        if (rfcThreads.TryGetValue(sessionID, out thr))
                        {
                            if (thr != null)
                            {
                                if (thr.IsAlive)
                                {
                                    return true;
                                }
                                else
                                {
                                    rfcThreads.Remove(sessionID);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCK_REQUEST)) RfcTrace.EndLockingEntry();
                    }
                }
                #endregion

                return false;
            }

            return RfcSessionManager.IsServerSessionAlive(sessionID);
        }

        public bool ChangeEventsSupported()
        {
            return true;
        }

        public event RfcSessionManager.SessionChangeHandler SessionChanged;

        public override string ToString()
        {
            return "Built-in (default) session provider";
        }
    }
}
