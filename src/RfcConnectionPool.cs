/*
 * Keeps one pool of client RFC connections per destination. Pools are looked up or created in a
 * static dictionary. The key is the destination identifier, with "&R" appended for the separate
 * repository pool. Each pool holds an "available" list of idle connections and an "allocated" list
 * of connections handed out. GetClient takes the newest idle connection or opens a new one up to
 * the peak limit, and may wait on the pool's monitor until Release pulses it. A timer closes idle
 * connections and destroys a pool that stays unused too long. Locks are always taken dictionary
 * first, then pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Reflection;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Instances come only from GetPool, or from a replacement created inside it, because the
    /// constructor is private and opens a first connection before the pool is usable.
    /// </summary>
    internal class RfcConnectionPool
    {
        /// <summary>
        /// IsCrucialParameter matches against these names. ToString prints each of them that is
        /// present, except the three that HashRequired flags.
        /// </summary>
        internal static string[] CRUCIAL_PARAMETER_NAMES = {
            "NAME",
            "USER",
            "ALIAS_USER",
            "CLIENT",
            "PASSWD",
            "X509CERT",
            "LANG",
            "MYSAPSSO2",
            "SNC_PARTNERNAME",
            "SNC_QOP",
            "SNC_MYNAME",
            "SNC_MODE",
            "SNC_LIB",
            "EXTIDDATA",
            "EXTIDTYPE",

            "ASHOST",
            "SAPROUTER",
            "SYSNR",

            "MSHOST",
            "MSSERV",
            "SYSID",
            "GROUP",
            "USE_SAPGUI",

            "USE_SAP_CODEPAGES",
            "SERIALIZATION_FORMAT",

            "X509CERT_SUBJECT_DN",
            "X509CERT_ISSUER_DN",
            "X509CERT_SERIALNUMBER"
        };

        // record/manage pool instances (GetPool() & Shutdown*())
        private static readonly Dictionary<string, RfcConnectionPool> pools
                = new Dictionary<string, RfcConnectionPool>();

        /// <summary>
        /// Shutdown moves still-allocated connections here after clearing their pool reference.
        /// Every access shown locks this list itself.
        /// </summary>
        internal static readonly List<RfcConnection> DetachedConnections = new List<RfcConnection>();

        /// <summary>
        /// Upper bound on idle connections kept in available. AddToPool further caps it by the peak
        /// limit, and zero disables pooling.
        /// </summary>
        internal const int POOLSIZE_DEFAULT = 10;
        /// <summary>
        /// Default upper bound on allocated.Count before GetClient refuses or waits.
        /// </summary>
        internal const int PEAK_CONN_LIMIT_DEFAULT = 10;
        internal const int POOL_IDLE_TIMEOUT_DEFAULT = 3600; // 1 hour
        internal const int CONN_IDLE_TIMEOUT_DEFAULT = 600;  // 10 minutes
        /// <summary>
        /// Default period, in seconds, of the timer that runs CheckConnectionTimeout.
        /// </summary>
        internal const int IDLE_CHECKTIME_DEFAULT = 600;     // 10 minutes

        ///<summary>
        /// enum for pool states, to be used with RfcConnectionPool.state
        /// <remarks>
        /// for a given destination there can at most be one pool in each state.
        /// If a request comes to get a pool in state S1 and there exists a pool in state S2 that
        /// needs to be replaced with a new pool in state S1, then T-State(S2) transitions to SHUTTING_DOWN,
        /// and S2.replacement is set to a new pool in state S1
        /// 
        /// The following transition table shows the handling of state transition requests (how a
        /// request to transition from the actual state to a new state is handled).
        /// 
        /// act.state   new state   transition
        ///             ACTIVE      SHUTTING_DOWN      DESTROYED
        /// ACTIVE      ignore      shut down          shut down
        /// S.D.        ignore      ignore             destroy
        /// DESTROYED   ignore      implausible        ignore
        /// </remarks>
        /// </summary>
        private enum State
        {
            ///<summary>normal state while in use</summary>
            ACTIVE = 0,
            ///<summary>no new connections will be issued; pool is destroyed when last client connection is returned</summary>
            SHUTTING_DOWN = 1,
            ///<summary>all connections closed</summary>
            DESTROYED    // final state
        }

        /// <summary>
        /// Key under which this pool is stored in pools. It is set only after the first logon
        /// succeeds, so a pool whose constructor throws never gets an id.
        /// </summary>
        private readonly string poolId;

        /// <summary>
        /// AdjustAttributes overrides these three from POOL_IDLE_TIMEOUT, IDLE_TIMEOUT or
        /// REP_CONN_IDLE_TIMEOUT, and IDLE_CHECK_TIME, all given in seconds.
        /// </summary>
        private TimeSpan poolIdleTimeout = TimeSpan.FromSeconds(POOL_IDLE_TIMEOUT_DEFAULT);
        private TimeSpan connectionIdleTimeout = TimeSpan.FromSeconds(CONN_IDLE_TIMEOUT_DEFAULT);
        private TimeSpan idleCheckTime = TimeSpan.FromSeconds(IDLE_CHECKTIME_DEFAULT);
        private int poolSize = POOLSIZE_DEFAULT;
        private int peakConnectionsLimit = PEAK_CONN_LIMIT_DEFAULT;
        /// <summary>
        /// Milliseconds passed to Monitor.Wait in GetClient. A value of zero or less means a caller
        /// at the peak limit gets an exception immediately instead of waiting.
        /// </summary>
        private int maxPoolWaitTime = -1;
        /// <summary>
        /// High-water mark that only Allocate raises. It is never lowered, and RemoveFromPools
        /// reports it to the destination monitor.
        /// </summary>
        private int maxUsed;   // maximum for 'allocated'
        /// <summary>
        /// Number of threads currently inside Monitor.Wait in GetClient. While it is nonzero and
        /// waiting is enabled, a new caller joins the wait before it may take or open a connection.
        /// </summary>
        private uint threadsWaitingForClientCount;

        /// <summary>
        /// Selects the "&amp;R" pool id and the REP_CONN_IDLE_TIMEOUT setting. It also makes
        /// GetClient mark every handed-out connection Stateful.
        /// </summary>
        private readonly bool forRepositoryCalls;
        /// <summary>
        /// Starts as ACTIVE, the enum's zero value. CheckConnectionTimeout only does idle
        /// processing while the pool is ACTIVE.
        /// </summary>
        private State state;
        /// <summary>
        /// GetPool creates this while the pool is shutting down or destroyed. RemoveFromPools then
        /// registers it under the same poolId, so later lookups find it.
        /// </summary>
        private RfcConnectionPool replacement;
        /// <summary>
        /// Not readonly: GetPool swaps in a newer RfcCustomDestination with the same id so
        /// parameter changes reach the pool.
        /// </summary>
        private RfcDestination destination;
        /// <summary>
        /// Set by GetClient, Release and Shutdown. CheckConnectionTimeout destroys the pool when
        /// this is older than poolIdleTimeout.
        /// </summary>
        private DateTime lastActiveTimestamp;
        private readonly Timer connectionTimeoutChecker;
        /// <summary>
        /// Null until the first AddToPool. The front holds the most recently returned connection
        /// and the back the oldest, which timeout and size trimming remove first.
        /// </summary>
        private LinkedList<RfcConnection> available;
        /// <summary>
        /// Connections currently handed out. Destroy refuses to run while this list is non-empty,
        /// which is why Shutdown empties it first.
        /// </summary>
        private readonly List<RfcConnection> allocated = new List<RfcConnection>();

        /// <summary>
        /// Create pool instance.
        /// </summary>
        /// <param name="destination">newly created pool represents this destination</param>
        /// <param name="forRepositoryCalls">flag indicating RFM interface repository calls on that destination</param>
        private RfcConnectionPool(RfcDestination destination, bool forRepositoryCalls)
        {
            // Opens one connection at once so that bad logon data makes the constructor throw.
            // GetPool then registers nothing. On success, the connection is released into
            // available, and only then is the idle timer started.
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi("constructor", MethodBase.GetCurrentMethod(),
                                        new object[] { destination, forRepositoryCalls });
            RfcConnection initConn = null;
            try
            {
                this.destination = destination;
                this.forRepositoryCalls = forRepositoryCalls;
                lastActiveTimestamp = DateTime.Now;
                // Runs before the timer exists, so the IDLE_CHECK_TIME branch in AdjustAttributes
                // sees a null timer and does not restart it.
                AdjustAttributes(this.destination.AllParameters);
                initConn = new RfcConnection(destination.TraceLevel);
                initConn.control.destination = this.destination.Name;
                initConn.ConnectAsClient(this.destination, this.forRepositoryCalls);
                // Computed after ConnectAsClient, so the id exists only for a pool whose first
                // logon worked.
                poolId = PoolIdFromDestination(this.destination, this.forRepositoryCalls);
                initConn.pool = this;
                // initConn was never in allocated. Release's Remove is a no-op, and AddToPool puts
                // the connection into available, or closes it when POOL_SIZE is 0.
                Release(initConn);
                // create async worker thread for timeout checking
                connectionTimeoutChecker = new Timer(CheckConnectionTimeout, null, idleCheckTime, idleCheckTime); // execute every idleCheckTime
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                // special handling for logon exception: user disabled, expired etc.
                if (ex is RfcLogonException)
                {
                    // Handles only logon failures whose password state demands a change. Every
                    // throw inside this try, including the rethrow at the end, passes through the
                    // catch below for tracing before leaving the constructor.
                    try
                    {
                        // These three states are the only ones that lead to a password change. Any
                        // other logon failure falls through to the rethrow of the original
                        // exception.
                        if (initConn != null && initConn.control != null &&
                            (initConn.control.pwState == PasswordState.PasswordInitial ||
                            initConn.control.pwState == PasswordState.PasswordExpired ||
                            initConn.control.pwState == PasswordState.PasswordRulesEnforced))
                        {
                            // report condition with description of reason
                            if (RfcDestination.passwordChangeCallback == null)
                            {
                                // Without a registered password-change callback, the pool cannot
                                // recover. The reason text is built from the state, and the
                                // original logon exception becomes the inner exception.
                                string reason;
                                switch (initConn.control.pwState)
                                {
                                    case PasswordState.PasswordInitial:
                                        reason = "password is initial";
                                        break;
                                    case PasswordState.PasswordExpired:
                                        reason = "password is expired";
                                        break;
                                    case PasswordState.PasswordRulesEnforced:
                                        reason = "password does not conform to current security policy";
                                        break;
                                    default:
                                        reason = string.Format("reason unknown (password state is {0})", initConn.control.pwState);
                                        break;
                                }
                                throw new RfcLogonException(string.Format("Password must be changed: {0}. RfcDestination.PasswordChangeCallback must be implemented to change password.",
                                                                            reason),
                                                            ex);
                            }

                            // close opened server connection
                            initConn.Release();
                            // The failed connection is dropped, and a fresh one is built from
                            // re-read parameters. Its pwState is reset so the next logon is not
                            // treated as needing a change again.
                            initConn.Dispose();
                            initConn = null;
                            AdjustAttributes(this.destination.AllParameters);
                            initConn = new RfcConnection(destination.TraceLevel);
                            initConn.control.destination = destination.Name;
                            initConn.control.pwState = PasswordState.ChangePasswordNotRequired;
                            // A repository pool only changes the password when REPOSITORY_USER is
                            // empty or equal to USER. Otherwise user becomes null, no change is
                            // attempted, and the original exception is rethrown.
                            string user = destination.AllParameters["USER"];
                            if (forRepositoryCalls)
                            {
                                destination.AllParameters.TryGetValue("REPOSITORY_USER", out string repoUser);
                                if (repoUser != null && repoUser.Length > 0)
                                    if (!repoUser.Equals(user))
                                        user = null;
                            }

                            // An empty or missing user skips the change, and execution reaches the
                            // rethrow of the original exception.
                            if (user != null && user.Length > 0)
                            {
                                // These edits are made on the destination's own parameter set, so
                                // they remain in effect after the constructor returns or throws.
                                destination.AllParameters["LCHECK"] = "0";
                                destination.AllParameters.Remove("MYSAPSSO2");
                                destination.AllParameters.Remove("USE_SAPGUI");
                                destination.AllParameters.Remove("ABAP_DEBUG");

                                // Recorded before the password-changed notification runs. A
                                // failing notification therefore cannot turn a successful change
                                // into the "change failed" message.
                                bool allOk = false;
                                try
                                {
                                    // create system attributes
                                    RfcSystemAttributes systemAttributes = new RfcSystemAttributes();
                                    // Fills the system attributes for this user. The callback
                                    // receives them so it can pick the right credentials.
                                    initConn.SetAttributeValues(systemAttributes, user);

                                    // retrieve & evaluate password change parameters
                                    string currentPassword = "";
                                    string newPassword = "";
                                    // The callback gets the original logon exception and must
                                    // supply the current password and a new one through the out
                                    // parameters.
                                    RfcDestination.passwordChangeCallback(systemAttributes, out currentPassword, out newPassword, ex);

                                    string oldPassword = destination.AllParameters["PASSWD"];
                                    // The current password must be non-empty and equal to the
                                    // configured PASSWD, and the new one must be non-empty.
                                    // Otherwise the callback gets one more try, receiving an
                                    // RfcInvalidParameterException, before that exception is
                                    // thrown.
                                    if (currentPassword == null || currentPassword.Length == 0 || !oldPassword.Equals(currentPassword) || newPassword == null || newPassword.Length == 0)
                                    {
                                        RfcInvalidParameterException e2 = new RfcInvalidParameterException("Invalid password or invalid new password provided.");
                                        RfcDestination.passwordChangeCallback(systemAttributes, out currentPassword, out newPassword, e2);
                                        if (currentPassword == null || currentPassword.Length == 0 || !oldPassword.Equals(currentPassword) || newPassword == null || newPassword.Length == 0)
                                            throw e2;
                                    }

                                    // attempt logon again to acquire a server connection
                                    initConn.ConnectAsClient(destination, forRepositoryCalls);
                                    // Counted as allocated so the connection appears in pool
                                    // statistics while the password change runs.
                                    Allocate(initConn);
                                    poolId = PoolIdFromDestination(this.destination, this.forRepositoryCalls);
                                    initConn.pool = this;

                                    // update password
                                    initConn.ChangePassword(user, currentPassword, newPassword);
                                    // Both parameter sets get the new password, so the retried
                                    // logon and any later pool for this destination use it.
                                    destination.AllParameters["PASSWD"] = newPassword;
                                    destination.ConfigurationParameters["PASSWD"] = newPassword;
                                    allOk = true;

                                    try
                                    {
                                        if (RfcDestination.onPasswordChangedCallback != null)
                                            RfcDestination.onPasswordChangedCallback(systemAttributes, currentPassword, newPassword);
                                    }
                                    catch (Exception eh)
                                    {
                                        // A failing notification is only logged. The password has
                                        // already changed in the backend system.
                                        RfcTrace.LogError("PasswordChangeHandler.passwordChanged {0} threw an exception: {1}", new object[] { RfcUtilities.RobustToString(destination), eh });
                                        if (haveTrace)
                                            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), eh);
                                    }
                                }
                                catch (Exception eg)
                                {
                                    // The inner exception of the final RfcLogonException becomes
                                    // this later failure instead of the original logon error.
                                    ex = eg;
                                }
                                finally
                                {
                                    // Cleanup errors are logged and swallowed so they cannot
                                    // replace the exception thrown below.
                                    try
                                    {
                                        if (initConn != null)
                                        {
                                            initConn.Release();
                                            initConn.Dispose();
                                            initConn = null;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        RfcTrace.LogError("Error when releasing & disposing of connection after password change", e);
                                    }

                                }
                                // Both outcomes throw, so a password change never yields a usable
                                // pool from this call. The caller has to request the pool again
                                // and log on with the new password.
                                if (allOk)
                                    throw new RfcLogonException("User password successfully changed in back - end system(retry logon with new password)", ex);
                                throw new RfcLogonException("User password change failed (repeat logon)", ex);
                            }
                        }

                        // Rethrows the caught logon exception unchanged when no password change
                        // applied.
                        throw; // let original exception bubble back up...
                    }
                    catch (Exception pcEx)
                    {
                        // Traces and rethrows every exception from the logon block. The generic
                        // cleanup below therefore runs only for failures other than
                        // RfcLogonException.
                        if (haveTrace)
                            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), pcEx);
                        throw;
                    }
                }
                // Closes the half-built connection and logs the failure before rethrowing the
                // original exception.
                if (initConn != null)
                    initConn.Dispose();
                RfcTrace.LogError("Failure to create pool for destination {0}", ex, RfcUtilities.RobustToString(destination));
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                throw; // let original exception bubble back up...
            }
        }

        /// <summary>
        /// Counts all registered pools, whatever their state, under the dictionary lock.
        /// </summary>
        internal static int PoolsCount
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

                lock (pools)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                    try
                    {
                        return pools.Count;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Case-sensitive linear search. A null key matches nothing and returns false.
        /// </summary>
        internal static bool IsCrucialParameter(string key)
        {
            foreach (string p in CRUCIAL_PARAMETER_NAMES)
            {
                if (key == p)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For example, an Identifier of "ID1" yields "ID1" for the standard pool and "ID1&amp;R"
        /// for the repository pool. The two never share a dictionary entry.
        /// </summary>
        private static string PoolIdFromDestination(RfcDestination destination, bool forRepository)
        {
            string id = destination.Identifier;
            if (forRepository)
                id = id + "&R";
            return id;
        }

        /// <summary>
        /// Returns the RfcConnectionPool instance for the given destination. All pool instances are
        /// enumerated and searched. If the pool does not yet exist and create is set to true, a new pool is created.
        /// </summary>
        /// <param name="destination">destination to which the pool should refer</param>
        /// <param name="forRepository">specify whether to get pool for repository calls</param>
        /// <param name="create">true if a new pool should be created in case none exists for this destination</param>
        /// <returns>A non-null pool instance, if existing or if created, or null</returns>
        internal static RfcConnectionPool GetPool(RfcDestination destination, bool forRepository, bool create)
        {
            // Returns null for a null destination or a back destination, and when no pool exists
            // and create is false. Otherwise it returns the registered pool or its replacement.
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), new object[] { destination, forRepository, create });
            try
            {
                RfcConnectionPool result = null;

                // only non-special destinations are pooled
                RfcConnectionPool cachedPool = null;
                RfcConnectionPool replacementPool = null;
                if (destination != null && !destination.IsBack)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

                    lock (pools)
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                        try
                        {
                            // The pool constructor runs while the dictionary lock is held. A slow
                            // logon therefore blocks every other pool lookup, and a failing one
                            // throws before anything is registered.
                            pools.TryGetValue(PoolIdFromDestination(destination, forRepository), out cachedPool);
                            if (cachedPool == null)
                            {
                                if (create)
                                {
                                    cachedPool = new RfcConnectionPool(destination, forRepository);
                                    pools[cachedPool.poolId] = cachedPool;
                                }
                            }
                            else
                            {
                                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), cachedPool);

                                // Nested inside the dictionary lock, which keeps the
                                // dictionary-then-pool lock order shared with Shutdown.
                                lock (cachedPool)
                                {
                                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), cachedPool);
                                    try
                                    {
                                        switch (cachedPool.state)
                                        {
                                            // Only custom destinations replace the pool's
                                            // destination reference, so their changed parameters
                                            // are seen by later GetClient calls.
                                            case State.ACTIVE:
                                                // allow pool parameter modifications via destination instance in RfcSession with identical name
                                                if (destination is RfcCustomDestination)
                                                    cachedPool.destination = destination;
                                                break;
                                            // The replacement is created but not registered. The
                                            // dictionary keeps the shutting-down pool until
                                            // RemoveFromPools swaps the replacement in. With
                                            // create false, the shutting-down pool itself is
                                            // returned below.
                                            case State.SHUTTING_DOWN:
                                                if (create)
                                                {
                                                    if (cachedPool.replacement == null)
                                                        cachedPool.replacement = new RfcConnectionPool(destination, forRepository);
                                                    replacementPool = cachedPool.replacement;
                                                }
                                                break;
                                            // A destroyed pool is replaced in the dictionary at
                                            // once. With create false, replacementPool stays null,
                                            // and since the state is DESTROYED the method returns
                                            // null.
                                            default: // case State.DESTROYED
                                                if (create)
                                                {
                                                    replacementPool = cachedPool.replacement;
                                                    if (replacementPool == null)
                                                        replacementPool = cachedPool.replacement = new RfcConnectionPool(destination, forRepository);
                                                    pools[replacementPool.poolId] = replacementPool;
                                                }
                                                break;
                                        }
                                    }
                                    finally
                                    {
                                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                            RfcTrace.EndLockingEntry();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                RfcTrace.EndLockingEntry();
                        }
                    }
                }

                // Example: an ACTIVE pool leaves replacementPool null and is returned itself. A
                // SHUTTING_DOWN pool with create true returns its replacement instead.
                if (replacementPool == null && cachedPool != null && cachedPool.state != State.DESTROYED)
                    replacementPool = cachedPool;
                result = replacementPool;

                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), RfcUtilities.RobustToString(result));
                return result;
            }
            catch (Exception ex)
            {
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Shuts down every registered pool while holding the dictionary lock. Shutdown locks the
        /// dictionary again on the same thread, which Monitor locks allow.
        /// </summary>
        internal static void ShutdownAllPools()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    // copy list to avoid modification exception
                    List<RfcConnectionPool> poolList = new List<RfcConnectionPool>(pools.Values);
                    foreach (RfcConnectionPool pool in poolList)
                        pool.Shutdown(false);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Lookups use create false. A pool that is shutting down is still returned and shut down,
        /// while a destroyed one yields null and is skipped.
        /// </summary>
        internal static void ShutdownPools(RfcDestination destination, bool abortFctCalls)
        {
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), new object[] { destination, abortFctCalls });
            try
            {
                // get rid of standard/stateless pool
                RfcConnectionPool toBeDeleted = GetPool(destination, false, false);
                if (toBeDeleted != null)
                    toBeDeleted.Shutdown(abortFctCalls);

                // ... and of repository/stateful pool
                toBeDeleted = GetPool(destination, true, false);
                if (toBeDeleted != null)
                    toBeDeleted.Shutdown(abortFctCalls);

                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// mark existing pool(s)
        /// - state := RfcConnectionPool.State.SHUTTING_DOWN
        /// </summary>
        internal static void MarkForShutdown(RfcDestination destination)
        {
            // Only sets the state, without taking the pool lock. The next GetPool with create true
            // then builds a replacement, and CheckConnectionTimeout stops processing the marked
            // pool. Custom destinations are left unmarked.
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), new object[] { destination });

            if (destination != null && !(destination is RfcCustomDestination))
            {
                try
                {
                    // mark pool requiring shutdown
                    RfcConnectionPool pool = GetPool(destination, false, false);
                    if (pool != null)
                        pool.state = State.SHUTTING_DOWN;

                    // mark pool requiring shutdown
                    pool = GetPool(destination, true, false);
                    if (pool != null)
                        pool.state = State.SHUTTING_DOWN;
                }
                catch (Exception ex)
                {
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                    throw;
                }
            }

            if (haveTrace)
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// iterate pools, query connection data, and add it to connData
        /// </summary>
        internal static void CollectConnectionData(List<RfcConnectionData> connData)
        {
            // Appends the entries of every registered pool under the dictionary lock. Each pool
            // then takes its own lock, following the dictionary-then-pool order.
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    foreach (RfcConnectionPool pool in pools.Values)
                        pool.GetConnectionsData(connData);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// search pool(s) for given destination object
        /// </summary>
        /// <param name="destinationName">destination name</param>
        internal static RfcDestination FindDestinationByName(string destinationName)
        {
            // Returns the first match in dictionary enumeration order, comparing case-sensitively.
            // The standard and repository pools of one destination may both match, and either
            // destination object may be returned. A null name finds nothing.
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    foreach (RfcConnectionPool pool in pools.Values)
                    {
                        if (pool.destination.Name.Equals(destinationName))
                            return pool.destination;
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }

            return null;
        }

        /// <summary>
        /// search pool(s) for given destination instance
        /// </summary>
        internal static RfcDestination FindDestinationById(string destinationId)
        {
            // Compares against Identifier, which carries no "&R" suffix, so the standard and
            // repository pools of one destination both match.
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    foreach (RfcConnectionPool pool in pools.Values)
                    {
                        if (pool.destination.Identifier.Equals(destinationId))
                            return pool.destination;
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }

            return null;
        }

        /// <summary>
        /// A null originDestinationName collects every custom destination. The Contains check keeps
        /// a destination that backs both a standard and a repository pool from being added twice.
        /// </summary>
        internal static List<RfcCustomDestination> CollectCustomDestinations(string originDestinationName)
        {
            List<RfcCustomDestination> result = new List<RfcCustomDestination>();

            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    foreach (RfcConnectionPool pool in pools.Values)
                    {
                        RfcCustomDestination dest = pool.destination as RfcCustomDestination;
                        if (dest != null)
                        {
                            if (originDestinationName == null || dest.ParentDestination.Name.Equals(originDestinationName))
                            {
                                if (!result.Contains(dest))
                                    result.Add(dest);
                            }
                        }
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }

            return result;
        }

        /// <summary>
        /// sensitive parameters are stored in a hashtable
        /// </summary>
        /// <param name="name">the parameter name</param>
        /// <returns>true if this parameter needs to be stored in a hashtable</returns>
        internal static bool HashRequired(string name)
        {
            // Also lets ToString skip these three parameters when printing a pool.
            if (name == "PASSWD" || name == "X509CERT" || name == "MYSAPSSO2")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Picks pools whose message server host, service and logon group equal the arguments,
        /// ignoring case, and drops their idle connections to the unavailable application servers.
        /// Allocated connections are handled at Release through ApplicationServerUnavailable.
        /// </summary>
        internal static void RemoveConnectionsWithoutAS(string msgServer, string msgService, string logonGroup, List<string> unavailableAS)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                try
                {
                    foreach (RfcConnectionPool pool in pools.Values)
                    {
                        if (!string.IsNullOrEmpty(pool.destination.MessageServerHost) && !string.IsNullOrEmpty(pool.destination.LogonGroup))
                        {
                            string mshServ = pool.destination.MessageServerService;
                            // An unset service defaults to "sapms" plus R3NAME, or plus SYSID when
                            // R3NAME is absent. For example, a SYSID of "ABC" gives "sapmsABC". If
                            // R3NAME exists but is empty, SYSID is not consulted and the pool is
                            // skipped.
                            if (string.IsNullOrEmpty(mshServ))
                            {
                                string sysId;
                                if ((pool.destination.AllParameters.TryGetValue("R3NAME", out sysId)
                                    || pool.destination.AllParameters.TryGetValue("SYSID", out sysId)) && !string.IsNullOrEmpty(sysId))
                                    mshServ = "sapms" + sysId; // default value
                                else continue;
                            }

                            if (pool.destination.MessageServerHost.Equals(msgServer, StringComparison.OrdinalIgnoreCase) &&
                                    mshServ.Equals(msgService, StringComparison.OrdinalIgnoreCase) &&
                                    pool.destination.LogonGroup.Equals(logonGroup, StringComparison.OrdinalIgnoreCase))
                                pool.RemoveConnectionsWithoutAS(unavailableAS);
                        }
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Checks only idle connections with a CpicDriver and compares their AsFromMs host. Matches
        /// are collected first, because removing from the linked list while enumerating it would
        /// throw.
        /// </summary>
        private void RemoveConnectionsWithoutAS(List<string> unavailableAS)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);

                bool haveTrace = RfcUtilities.IsTraceOn(RfcTracing.Api);
                if (haveTrace)
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { RfcUtilities.ListToString(unavailableAS) });
                try
                {
                    List<RfcConnection> toRemove = null;
                    foreach (RfcConnection c in available)
                    {
                        CpicDriver drv = c.Driver as CpicDriver;
                        if (drv != null)
                        {
                            foreach (string usedAS in unavailableAS)
                            {
                                if (CpicConnection.HostsEqual(usedAS, drv.CpicConn.AsFromMs))
                                {
                                    if (toRemove == null)
                                        toRemove = new List<RfcConnection>();
                                    toRemove.Add(c);
                                    break;
                                }
                            }
                        }
                    }

                    if (toRemove != null)
                    {
                        foreach (RfcConnection obsoleteConnection in toRemove)
                        {
                            this.available.Remove(obsoleteConnection);
                            // Unlike Release, this closes connections while the pool lock is held.
                            obsoleteConnection.RobustClose();
                        }
                    }
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
                catch (Exception ex)
                {
                    // The exception is only traced and not rethrown, so the caller's loop over the
                    // remaining pools continues.
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        internal RfcConfigParameters Parameters
        {
            get { return destination.AllParameters; }
        }

        internal int PoolSize
        {
            get { return poolSize; }
            // Negative values are clamped to 0, which makes AddToPool close every returned
            // connection.
            private set { poolSize = Math.Max(0, value); }
        }

        internal int PeakConnectionsLimit
        {
            get { return peakConnectionsLimit; }
            // Clamped to at least 1. For example, MAX_POOL_SIZE "0" becomes 1, so GetClient can
            // always open one connection.
            private set { peakConnectionsLimit = Math.Max(1, value); }
        }

        internal int MaxPoolWaitTime
        {
            get { return maxPoolWaitTime; }
        }

        internal int MaxUsed
        {
            get { return maxUsed; }
        }

        /// <summary>
        /// Reports 0 while available is still null. GetFirst and RemoveTimedoutConnections use it
        /// as their loop guard, re-entering the lock they already hold.
        /// </summary>
        internal int AvailableCount
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

                lock (this)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                    try
                    {
                        return (available == null) ? 0 : available.Count;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal int AllocatedCount
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

                lock (this)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                    try
                    {
                        return allocated.Count;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal DateTime LastActiveTimestamp
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

                lock (this)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                    try
                    {
                        return lastActiveTimestamp;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        internal bool IsAllocated(RfcConnection client)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                try
                {
                    return allocated.Contains(client);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Caller must hold the pool lock. This is the only place that raises maxUsed.
        /// </summary>
        private void Allocate(RfcConnection client)
        {
            allocated.Add(client);
            if (maxUsed < allocated.Count)
                maxUsed = allocated.Count;
        }

        /// <summary>
        /// Tries an idle connection first, then a new one below the peak limit. Otherwise it waits
        /// at most once for maxPoolWaitTime and retries, and throws RfcResourceException if that
        /// still fails.
        /// </summary>
        internal RfcConnection GetClient()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);

                bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
                if (haveTrace)
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
                try
                {
                    lastActiveTimestamp = DateTime.Now;
                    RfcConnection result = null;

                    bool firstCheck = true;
                    // When other threads already wait and waiting is enabled, this caller skips
                    // both fast paths and queues behind them instead of taking the connection they
                    // are waiting for.
                    bool skipWaiting = (threadsWaitingForClientCount == 0 || maxPoolWaitTime <= 0);
                    do
                    {
                        // look for available first
                        if (skipWaiting && (result = GetFirst()) != null)
                        {
                            result.TraceLevel = destination.TraceLevel;
                            Allocate(result);
                        }
                        else // create one if allowed and prerequisites are there
                        {
                            // Drops invalid connections from allocated so they stop counting
                            // toward peakConnectionsLimit.
                            RemoveInvalidConnections(allocated);
                            if (skipWaiting && allocated.Count < peakConnectionsLimit)
                            {
                                // The new connection is opened while the pool lock is held, so
                                // other threads using this pool block during logon.
                                result = new RfcConnection(destination.TraceLevel);
                                result.control.destination = destination.Name;
                                result.ConnectAsClient(destination, forRepositoryCalls);
                                result.pool = this;
                                Allocate(result);
                            }
                            else
                            {

                                // Example: limit 10, 10 allocated, none idle, wait time 5000. The
                                // thread waits up to 5000 ms. If pulsed, it retries once; if
                                // another thread took the connection first, or the wait timed out,
                                // the message mentions the 5000 ms.
                                if (firstCheck && maxPoolWaitTime > 0)
                                {
                                    skipWaiting = true; // re-check just once after waking up
                                    firstCheck = false;
                                    // wait for pulse from another thread and check individually for the maximum period
                                    threadsWaitingForClientCount++;
                                    // Monitor.Wait releases the pool lock while blocked. It
                                    // returns false on timeout, which leads straight to the
                                    // exception.
                                    bool pulsed = Monitor.Wait(this, maxPoolWaitTime);
                                    threadsWaitingForClientCount--;
                                    if (pulsed)
                                        continue; // another thread pulsed us to say that it added to the pool or created a new connection
                                }
                                // exceeding threshold or snatched away by other thread
                                throw new RfcResourceException(string.Format(
                                        "Unable to allocate client in {0} {2}-- peak connections limit {1} exceeded",
                                            ToString(), peakConnectionsLimit, firstCheck ? string.Empty : "despite waiting for " + maxPoolWaitTime.ToString() + "ms "));
                            }
                        }
                    }
                    while (result == null); // retry after waiting for 'pulse' from some other thread for every connection returned to the pool

                    // Repository connections are always made stateful before being handed out.
                    if (forRepositoryCalls)
                        result.Stateful = true;

                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), result.ToString());
                    return result;
                }
                catch (Exception ex)
                {
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes the connection from allocated. It is then either closed, because its application
        /// server left the group, or given to AddToPool. The actual closing happens after the lock
        /// is released, so slow closes do not block other threads.
        /// </summary>
        internal void Release(RfcConnection client)
        {
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { client });

            lastActiveTimestamp = DateTime.Now;
            List<RfcConnection> toBeClosed = null;

            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);

                if (haveTrace)
                    RfcTrace.WriteText("Connections on entry: {0} available, {1} allocated",
                                       AvailableCount, AllocatedCount);
                Exception exx = null;
                try
                {
                    // Removing a connection that is not in allocated, such as the constructor's
                    // first connection, is a no-op.
                    allocated.Remove(client);

                    if (client.ApplicationServerUnavailable())
                    {
                        if (haveTrace)
                            RfcTrace.WriteText("connection not returned to pool because AS host is not in group anymore");
                        toBeClosed = new List<RfcConnection>(1);
                        toBeClosed.Add(client);
                    }
                    else
                    {
                        toBeClosed = AddToPool(client);
                        // Wakes one thread waiting in GetClient. The branch that closes a
                        // connection does not pulse.
                        Monitor.Pulse(this);
                    }

                    if (haveTrace)
                        RfcTrace.WriteText("Connections on exit: {0} available, {1} allocated",
                                           AvailableCount, AllocatedCount);
                }
                catch (Exception ex)
                {
                    exx = ex;
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                    if (haveTrace && exx != null)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), exx);
                }
            }
            // outside lock
            CloseConnections(toBeClosed);
            if (haveTrace)
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. While ACTIVE, it destroys the whole pool if it
        /// has been idle longer than poolIdleTimeout; otherwise it trims timed-out idle
        /// connections. Closing and deregistering happen outside the pool lock.
        /// </summary>
        void CheckConnectionTimeout(object s)
        {
            if (destination.TraceLevel != 0)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { s });
            List<RfcConnection> toBeClosed = null;
            try
            {
                bool doClose = true;
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

                lock (this)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                    try
                    {
                        // Skips pools that are SHUTTING_DOWN as well as destroyed ones, despite
                        // the trace text.
                        if (state != State.ACTIVE)
                        {
                            if (destination.TraceLevel != 0)
                                RfcTrace.WriteText("Skipping check of idle timeout for destroyed pool {0}", poolId);
                            doClose = false;
                        }
                        else
                        {
                            DateTime now = DateTime.Now;
                            // destroy 'standby' connections?
                            if (now - LastActiveTimestamp > poolIdleTimeout)
                                Destroy();
                            // in spite of thread safety concerns (e.g. against GetFirst()) we want to wait on the lock above
                            if (state == State.ACTIVE)
                                toBeClosed = RemoveTimedoutConnections(now);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.EndLockingEntry();
                    }
                }

                if (doClose)
                {
                    CloseConnections(toBeClosed);
                    // A pool destroyed by the idle check leaves the dictionary here, and its
                    // replacement, if any, takes its key.
                    if (state == State.DESTROYED)
                        RemoveFromPools();
                }

                if (destination.TraceLevel != 0)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, because an exception escaping a Timer
                // callback would be unhandled on its thread-pool thread.
                RfcTrace.LogError("Exception when checking for timed-out connections", ex);
                if (destination.TraceLevel != 0)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
            }
        }

        // if destroy succeeded, state is State.DESTROYED
        private void Destroy()   // must be called while locked 
        {
            // Does nothing when already DESTROYED. It also returns early, leaving the state
            // unchanged, while connections are allocated. Otherwise it closes all idle
            // connections, stops the timer, and sets DESTROYED.
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());

            if (state == State.DESTROYED)
            {
                if (RfcUtilities.IsTraceOn(destination, RfcTracing.Api))
                    RfcTrace.WriteText("Skipping destruction of pool {0} as it is already destroyed", poolId);
            }
            else
            {
                try
                {
                    // The loop body always returns, so this acts as a single check of
                    // allocated.Count.
                    while (allocated.Count > 0)
                    {
                        if (haveTrace)
                        {
                            RfcTrace.WriteText("{0} cannot be destroyed because {1} connection{3} {2} still in use",
                                               ToString(), allocated.Count, allocated.Count == 1 ? "is" : "are", allocated.Count == 1 ? string.Empty : "s");
                            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                        }
                        return;
                    }

                    RfcConnection client;
                    while ((client = GetFirst()) != null)
                        client.RobustClose();

                    connectionTimeoutChecker.Dispose();
                }
                catch (Exception ex)
                {
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                    throw;
                }

                state = State.DESTROYED;
            }
            if (RfcUtilities.IsTraceOn(destination, RfcTracing.Api))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Removes whatever is registered under poolId and, if a replacement exists, registers it
        /// under the same key. The destination monitor is then updated with this pool's final
        /// max-used count and activity time.
        /// </summary>
        private void RemoveFromPools()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), pools);

            lock (pools)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), pools);
                pools.Remove(poolId);
                if (this.replacement != null)
                    pools[poolId] = replacement;
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.EndLockingEntry();
            }
            RfcDestinationMonitor monitor = destination.TryGetMonitor();
            if (monitor != null)
            {
                monitor.UpdateMaxUsedCount(this);
                monitor.UpdateLastActivityTimestamp(this);
            }
        }

        /// <summary>
        /// A null list, as returned when nothing needs closing, is accepted and ignored.
        /// </summary>
        private void CloseConnections(List<RfcConnection> connections)
        {
            if (connections == null)
                return;
            foreach (RfcConnection c in connections)
                c.RobustClose();
        }

        /// <summary>
        /// prepare proper cleanup of the pool
        /// </summary>
        /// <param name="abortFctCalls">if set to true, cancels ongoing calls (RFM execution or TRFC transaction ID generation)</param>
        internal void Shutdown(bool abortFctCalls)
        {
            // Detaches every allocated connection into DetachedConnections, cancelling it first
            // when abortFctCalls is set. Once allocated is empty, Destroy can proceed; it closes
            // idle connections before the pool is deregistered.
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            // The pools lock is taken first, in the pools-then-pool order of GetPool, because
            // RemoveFromPools below takes it while the pool lock is held.
            lock (pools)
            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);

                bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
                if (haveTrace)
                {
                    RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { abortFctCalls });
                    RfcTrace.WriteText("ShutDown Info: allocated: {0}, available: {1}", allocated.Count, AvailableCount);
                }
                try
                {
                    // Each pass takes index 0 and removes it, so the loop ends once every
                    // allocated connection has moved to DetachedConnections.
                    while (allocated.Count > 0)
                    {
                        RfcConnection connection = allocated[0];
                        lastActiveTimestamp = DateTime.Now;
                        connection.pool = null; // detach connection so it won't be returned to pool by CloseAsClient()
                        allocated.Remove(connection);

                        // Cancels the connection's running call only when requested. Otherwise the
                        // call continues on the detached connection.
                        if (abortFctCalls)
                            connection.Cancel();

                        if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                            RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), DetachedConnections);
                        lock (DetachedConnections)
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), DetachedConnections);
                            DetachedConnections.Add(connection);
                            if (RfcUtilities.IsTraceOn(destination, RfcTracing.Api))
                                RfcTrace.WriteText("{0} added to list of detached connections (current number of entries: {1})", connection, DetachedConnections.Count);
                            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                                RfcTrace.EndLockingEntry();
                        }
                    }

                    // finish up the destroy phase
                    Destroy();

                    RemoveFromPools();
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError("Error when shutting down pool {0}", ex, poolId);
                    if (haveTrace)
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Lists the crucial parameters that are set, skipping the three HashRequired flags.
        /// Example: only NAME and CLIENT set gives "pool [NAME=… CLIENT=…]", with "(rep) " inserted
        /// for a repository pool.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("pool ");
            if (forRepositoryCalls)
                sb.Append("(rep) ");
            sb.Append("[");
            // Stays false until the first entry is written, so a space is put between entries but
            // not before the first one.
            bool first = false;
            foreach (string s in CRUCIAL_PARAMETER_NAMES)
            {
                if (HashRequired(s))
                    continue;

                string val;
                if (destination.AllParameters.TryGetValue(s, out val))
                {
                    if (!first)
                        first = true;
                    else
                        sb.Append(' ');
                    sb.Append(s);
                    sb.Append('=');
                    sb.Append(RfcUtilities.RobustToString(val));
                }

            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Appends data for allocated connections first, then idle ones, under the pool lock. A
        /// null list is created on demand, and the list used is returned.
        /// </summary>
        internal List<RfcConnectionData> GetConnectionsData(List<RfcConnectionData> list)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                try
                {
                    if (list == null)
                        list = new List<RfcConnectionData>(allocated.Count + AvailableCount);
                    else
                        list.Capacity = list.Count + allocated.Count + AvailableCount;
                    foreach (RfcConnection conn in allocated)
                        list.Add(ConnectionToConnectionData(conn));
                    if (available != null)
                        foreach (RfcConnection conn in available)
                            list.Add(ConnectionToConnectionData(conn));

                    return list;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        RfcConnectionData ConnectionToConnectionData(RfcConnection conn)
        {
            RfcConnectionData data = new RfcConnectionData();
            conn.FillConnectionData(data);
            // The group is the pool id, so entries from a repository pool carry the "&R" suffix.
            data.group = poolId;
            return data;
        }

        /// <summary>
        /// Caller must hold the pool lock. Returns the connections the caller must close outside
        /// the lock, or null. A connection already in available is only logged, and busy or
        /// canceled connections are warned about but still pooled.
        /// </summary>
        List<RfcConnection> AddToPool(RfcConnection conn)
        {
            // caller is responsible for locking
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { conn });
            List<RfcConnection> toBeClosed = null;
            try
            {
                if (conn.IsValid && poolSize > 0)
                {
                    // Example: POOL_SIZE 10 and MAX_POOL_SIZE 5 give an effective size of 5, so at
                    // most five idle connections are kept.
                    int effectivePoolSize = Math.Min(poolSize, peakConnectionsLimit);
                    if (haveTrace)
                        RfcTrace.WriteText("Effective pool size is {0} which is the minimum of pool size {1} and peak connections limit {2}", effectivePoolSize, poolSize, peakConnectionsLimit);
                    if (available != null && available.Contains(conn))
                    {
                        if (RfcTrace.DefaultTraceLevel != 0)
                            RfcTrace.LogInfo("Connection already in pool: {0}", conn);
                    }
                    else
                    {
                        if (conn.control.busy || conn.control.cancelManager.IsCanceled())
                        {
                            string infoAddition;
                            if (conn.control.busy && conn.control.cancelManager.IsCanceled())
                                infoAddition = "busy and canceled";
                            else if (conn.control.busy)
                                infoAddition = "busy";
                            else
                                infoAddition = "canceled";

                            RfcTrace.LogWarning("Adding {3} connection to pool: {0}{1}{2}", conn, Environment.NewLine, RfcTrace.StackTraceBefore(MethodBase.GetCurrentMethod(), Environment.StackTrace), infoAddition);
                        }

                        // keep track of available connections
                        if (available == null)
                            available = new LinkedList<RfcConnection>();
                        // Added at the front so GetFirst hands out the most recent connection and
                        // trimming removes the oldest from the back.
                        available.AddFirst(conn);

                        // Example: effective size 5, with 5 idle before this add, gives 6.
                        // Timed-out connections at the back go first, then invalid ones anywhere,
                        // then the oldest until 5 remain.
                        if (available.Count > effectivePoolSize)
                        {
                            toBeClosed = RemoveTimedoutConnections(DateTime.Now);
                            RemoveInvalidConnections(available);
                            while (available.Count > effectivePoolSize)
                            {
                                RfcConnection client = available.Last.Value;
                                if (haveTrace)
                                    RfcTrace.WriteText("Connection discarded: {0}", client);
                                available.RemoveLast();
                                if (toBeClosed == null) toBeClosed = new List<RfcConnection>();
                                toBeClosed.Add(client);
                            }
                        }
                    }
                }
                else
                {
                    // Reached for an invalid connection or when pooling is disabled. Either way,
                    // the connection is handed back for closing.
                    if (haveTrace)
                    {
                        if (conn.IsValid)
                            RfcTrace.WriteText("Pooling is disabled (pool size is 0)");
                        RfcTrace.WriteText("Connection discarded: {0}", conn);
                    }
                    toBeClosed = new List<RfcConnection>(1);
                    toBeClosed.Add(conn);
                }

                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), RfcUtilities.ListToString(toBeClosed));
                return toBeClosed;
            }
            catch (Exception ex)
            {
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Caller must hold the pool lock. Pops from the front and closes each invalid connection
        /// it meets. Returns null once the list is empty or null.
        /// </summary>
        RfcConnection GetFirst()
        {
            //locked by caller!
            bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
            if (haveTrace)
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
            try
            {
                RfcConnection client = null;
                while (AvailableCount > 0)
                {
                    RfcConnection conn = available.First.Value;
                    available.RemoveFirst();
                    if (conn.IsValid)
                    {
                        client = conn;
                        break;
                    }
                    conn.RobustClose();
                }
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), RfcUtilities.RobustToString(client));
                return client;
            }
            catch (Exception ex)
            {
                if (haveTrace)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Scans from the oldest end and stops at the first connection still within
        /// connectionIdleTimeout. Example: a 600 s timeout removes one idle for 700 s and stops at
        /// one idle for 300 s; exactly 600 s is kept.
        /// </summary>
        private List<RfcConnection> RemoveTimedoutConnections(DateTime now)
        {
            List<RfcConnection> toBeRemoved = null;
            while (AvailableCount > 0)
            {
                RfcConnection conn = available.Last.Value;
                if (now <= conn.LastActivity + connectionIdleTimeout)
                    break;
                if (RfcUtilities.IsTraceOn(destination, RfcTracing.Api))
                    RfcTrace.WriteText("Timed-out connection removed: {0}", conn);
                available.RemoveLast();
                if (toBeRemoved == null) toBeRemoved = new List<RfcConnection>();
                toBeRemoved.Add(conn);
            }
            return toBeRemoved;
        }

        /// <summary>
        /// Collects first and removes afterwards, because removal during enumeration would throw.
        /// The method serves both the linked list of idle connections and the allocated list.
        /// </summary>
        private void RemoveInvalidConnections(ICollection<RfcConnection> connList)
        {
            if (connList == null)
                return;
            List<RfcConnection> toBeRemoved = null;

            foreach (RfcConnection conn in connList)
            {
                if (!conn.IsValid)
                {
                    if (toBeRemoved == null) toBeRemoved = new List<RfcConnection>();
                    toBeRemoved.Add(conn);
                }
            }

            if (toBeRemoved != null)
            {
                bool haveTrace = RfcUtilities.IsTraceOn(destination, RfcTracing.Api);
                foreach (RfcConnection conn in toBeRemoved)
                {
                    if (haveTrace)
                        RfcTrace.WriteText("Invalid connection removed: {0}", conn);
                    connList.Remove(conn);
                }
            }
        }

        /// <summary>
        /// Adjust pool-specific configuration attributes.
        /// </summary>
        internal void AdjustAttributes(RfcConfigParameters configParameters)
        {
            // Pushes the parameters to all connections, then reads the pool settings under the
            // pool lock. A non-numeric value makes int.Parse throw, and settings parsed before it
            // stay in effect.
            if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);

            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                try
                {

                    UpdateConnectionParameters(configParameters);

                    string strVal;
                    if (configParameters.TryGetValue("POOL_SIZE", out strVal))
                        PoolSize = int.Parse(strVal);
                    if (configParameters.TryGetValue("MAX_POOL_SIZE", out strVal))
                        PeakConnectionsLimit = int.Parse(strVal);
                    if (configParameters.TryGetValue("POOL_IDLE_TIMEOUT", out strVal))
                        poolIdleTimeout = TimeSpan.FromSeconds(int.Parse(strVal));
                    // A repository pool prefers REP_CONN_IDLE_TIMEOUT and falls back to
                    // IDLE_TIMEOUT when that is absent.
                    if (forRepositoryCalls && configParameters.TryGetValue("REP_CONN_IDLE_TIMEOUT", out strVal))
                        connectionIdleTimeout = TimeSpan.FromSeconds(int.Parse(strVal));
                    else if (configParameters.TryGetValue("IDLE_TIMEOUT", out strVal))
                        connectionIdleTimeout = TimeSpan.FromSeconds(int.Parse(strVal));
                    if (configParameters.TryGetValue("IDLE_CHECK_TIME", out strVal))
                    {
                        int checkTimeSec = int.Parse(strVal);
                        if (checkTimeSec < 1)
                            throw new RfcInvalidParameterException("value of parameter IDLE_CHECK_TIME must be greater than 0");
                        idleCheckTime = TimeSpan.FromSeconds(checkTimeSec);
                        // Restarting with a zero due time runs an idle check immediately, then
                        // every idleCheckTime.
                        if (connectionTimeoutChecker != null)
                            connectionTimeoutChecker.Change(TimeSpan.Zero, idleCheckTime);
                    }
                    if (configParameters.TryGetValue("MAX_POOL_WAIT_TIME", out strVal))
                    {
                        maxPoolWaitTime = int.Parse(strVal);
                        // When waiting is switched off, all waiters are woken. Each retries once
                        // and throws if no connection is free, instead of sleeping out its old
                        // wait time.
                        if (threadsWaitingForClientCount > 0 && maxPoolWaitTime <= 0)
                            Monitor.PulseAll(this);
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Performance))
                        RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Passes the given connection parameters to all available and allocated connections of the pool.
        /// </summary>
        /// <param name="options">list of attribute name/value pairs for connection establishment</param>
        private void UpdateConnectionParameters(Dictionary<string, string> options)
        {
            // Either collection may be null or empty, as during construction, and is then skipped.
            UpdateConnectionParameters(options, available);
            UpdateConnectionParameters(options, allocated);
        }

        /// <summary>
        /// A null collection, as available is before the first return, is accepted and skipped.
        /// </summary>
        private void UpdateConnectionParameters(Dictionary<string, string> options, ICollection<RfcConnection> connections)
        {
            if (connections == null)
                return;

            foreach (RfcConnection connection in connections)
                connection.UpdateParameters(options);
        }

    }
}
