namespace SAP.Middleware.Connector
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management.Instrumentation;
    using System.Reflection;

    /// <summary>
    /// NCo3 WMI provider
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class NCo3WmiProviderInstaller : DefaultManagementInstaller
    {
        /// <summary>
        /// Default NCo3 WMI provider constructor - not used. 
        /// </summary>
        public NCo3WmiProviderInstaller() : base()
        {
        }
    }

    /// <summary>
    /// NCo3 WMI provider
    /// </summary>
    public class NCo3WmiProvider
    {
        /// <summary>
        /// Registers wmi provider.
        /// </summary>
        public static void RegisterWmiProvider()
        {
            // Each path through this method pairs BeginApi with exactly one EndApi. The failure
            // path ends the trace itself and returns, so the EndApi at the bottom does not run
            // twice.
            if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod());

            // All register and unregister calls take this one lock, so the flag and the three type
            // registrations change together.
            lock (mutex)
            {
                // Registering is idempotent. A second call only writes a detailed trace line and
                // leaves the registered types as they are.
                if (registered == false)
                {
                    try
                    {
                        // The flag is set only after all three types are registered. If any call
                        // throws, the flag stays false and the next call runs all three
                        // registrations again.
                        InstrumentationManager.RegisterType(typeof(WmiRfcDestination));
                        InstrumentationManager.RegisterType(typeof(WmiRfcServer));
                        InstrumentationManager.RegisterType(typeof(WmiRfcConnection));
                        registered = true;
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and swallowed, so the caller is not told that
                        // registration failed.
                        RfcTrace.LogError(e);
                        if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                            RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                        // This return skips the normal EndApi below, which keeps one EndApi per
                        // BeginApi.
                        return;
                    }
                }
                else
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.SAL_DETAILED))
                        RfcTrace.WriteText("ignoring attempt to register WMI provider more than once");
                }
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
        }
        
        /// <summary>
        /// Unregisters wmi provider.
        /// </summary>
        public static void UnregisterWmiProvider()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod());

            // This lock is the same one RegisterWmiProvider takes.
            lock (mutex)
            {
                // Calling this when nothing is registered only writes a detailed trace line.
                if (registered)
                {
                    try
                    {
                        try
                        {
                            // Types are unregistered in the order connection, destination, server.
                            // This is not the order they were registered in.
                            InstrumentationManager.UnregisterType(typeof(WmiRfcConnection));
                            InstrumentationManager.UnregisterType(typeof(WmiRfcDestination));
                            InstrumentationManager.UnregisterType(typeof(WmiRfcServer));
                        }
                        catch (Exception e)
                        {
                            RfcTrace.LogError(e);
                            if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                                RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                            // The return still runs the finally block below, so the flag is
                            // cleared on this path too.
                            return;
                        }
                    }
                    finally
                    {
                        // The flag is cleared even when an unregister call throws. After a failed
                        // unregister, a later RegisterWmiProvider runs the registration again, and
                        // a later UnregisterWmiProvider is ignored.
                        registered = false;
                    }
                }
                else
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.SAL_DETAILED))
                        RfcTrace.WriteText("ignoring attempt to unregister WMI provider that is not registered");
                }
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.CONFIGURATION_API))
                RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// The flag is written only under the lock in the two methods above. This getter reads it
        /// without taking the lock.
        /// </summary>
        internal static bool Registered
        {
            get { return registered; }
        }

        private static bool registered = false;
        /// <summary>
        /// This is the single lock object shared by every static method of this class.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(typeof(NCo3WmiProvider));
    }


    /// <summary>
    /// Represents an NCO3 destination
    /// </summary>
    [ManagementQualifier("Description", Value = "NCO3 RfcDestination information.")]
    [ManagementEntity(Name = "RFC_DESTINATION")]
    public class WmiRfcDestination
    {
        /// <summary>
        /// Every string field starts as "", so a probe returns an empty string rather than null for
        /// a value that is not set.
        /// </summary>
        private int trace = 0;
        private int connCountInPool = 0;
        private int connCountInUse = 0;
        private RfcPerformanceCounters perfCounters = null;
        private string name = "";
        private string user = "";
        private string client = "";
        private string language = "";
        private string ashost = "";
        private string sysnr = "";
        private string mshost = "";
        private string msserv = "";
        private string sysid = "";
        private string group = "";
        private string saprouter = "";
        private string useSAPCodepages = "";
        private string sncMode = "";
        private string sncMyName = "";
        private string sncPartnerName = "";
        private string sncLib = "";
        private string sncQop = "";
        private string sncSso = "";
        private string useSAPGui = "";
        private string abapDebug = "";
        private string delta = "";
        private string noCompression = "";
        private string noBasXml = "";
        private string poolSize = "";
        private string peakConnLimit = "";
        private string idleTimeout = "";
        private string idleCheckTime = "";
        private string maxPoolWaitTime = "";
        private string repoDest = "";

        /// <summary>
        /// Constructor, not visible, initializes private members.
        /// </summary>
        /// <param name="dest"></param>
        internal WmiRfcDestination(RfcDestination dest)
        {
            // Unset destination parameters arrive as null and are stored as "".
            name = dest.Name ?? "";
            user = dest.User ?? "";
            client = dest.Client ?? "";
            language = dest.Language ?? "";
            ashost = dest.AppServerHost ?? "";
            sysnr = dest.SystemNumber ?? "";
            sysid = dest.SystemID ?? "";
            mshost = dest.MessageServerHost ?? "";
            msserv = dest.MessageServerService ?? "";
            group = dest.LogonGroup ?? "";
            saprouter = dest.SAPRouter ?? "";
            sncMode = dest.SncMode ?? "";
            sncMyName = dest.SncMyName ?? "";
            sncPartnerName = dest.SncPartnerName ?? "";
            sncMode = dest.SncMode ?? "";
            sncQop = dest.SncQOP ?? "";
            sncSso = dest.SncSSO ?? "";
            useSAPGui = dest.UseSAPGui ?? "";
            abapDebug = dest.AbapDebug;
            useSAPCodepages = dest.UseSAPCodepages;
            noCompression = dest.NoCompression ?? "";
            noBasXml = dest.NoBasXml ?? "";
            delta = dest.Delta;
            poolSize = dest.PoolSize ?? "";
            peakConnLimit = dest.PeakConnectionsLimit ?? "";
            idleTimeout = dest.ConnectionIdleTimeout ?? "";
            idleCheckTime = dest.IdleCheckTime ?? "";
            maxPoolWaitTime = dest.MaxPoolWaitTime ?? "";
            // The repository is exposed by name only. It is "" when the destination has no
            // separate repository destination.
            repoDest = dest.RepositoryDestination != null ? dest.RepositoryDestination.Name : "";
            
            // Pool counts are read once here. A later query needs a new instance to see current
            // numbers.
            RfcDestinationMonitor monitor = dest.Monitor;
            connCountInPool = monitor.PooledConnectionCount;
            connCountInUse = monitor.UsedConnectionCount;

            // Only the reference is kept, so the call statistics below show the counters' values
            // when they are read, not when this object was built.
            perfCounters = dest.perfCounters;
        }

        /// <summary>
        /// Gets destination by its name
        /// </summary>
        /// <param name="name">destination name</param>
        /// <returns>destination with the specified name</returns>
        [ManagementBind]
        public static WmiRfcDestination GetDestinationByName([ManagementName("Name")] string name)
        {
            // Returns null when no destination has this name.
            RfcDestination dest = RfcDestinationManager.TryGetDestination(name);
            if (dest != null)
                return new WmiRfcDestination(dest);
            else
                return null;
        }

        /// <summary>
        /// Gets all known destinations
        /// </summary>
        /// <returns>all known destinations</returns>
        [ManagementEnumerator]
        public static IEnumerable<WmiRfcDestination> GetInstances()
        {
            // The destinations are copied to an array before iterating, so destinations added or
            // removed while WMI walks the results do not affect this loop. The copy happens on the
            // first MoveNext, not when GetInstances is called.
            RfcDestination[] dests = RfcDestinationManager.Destinations.ToArray();
            foreach (RfcDestination dest in dests)
            {
                // Null entries are skipped rather than exposed as instances.
                if (dest != null)
                    yield return new WmiRfcDestination(dest);
            }
        }


        /// <summary>
        /// Gets the name of this destination
        /// </summary>
        [ManagementKey]
        public string Name
        {
            // The key property. Its value is what GetDestinationByName receives as "Name".
            get { return name; }
        }

        /// <summary>
        /// Gets user
        /// </summary>
        [ManagementProbe]
        public string User
        {
            get { return user; }
        }

        /// <summary>
        /// Gets the SAP client
        /// </summary>
        [ManagementProbe]
        public string Client
        {
            get { return client; }
        }

        /// <summary>
        /// Gets language
        /// </summary>
        [ManagementProbe]
        public string Language
        {
            get { return language; }
        }

        /// <summary>
        /// Gets application server host
        /// </summary>
        [ManagementProbe]
        public string AppServerHost
        {
            get { return ashost; }
        }

        /// <summary>
        /// Gets system number
        /// </summary>
        [ManagementProbe]
        public string SystemNumber
        {
            get { return sysnr; }
        }

        /// <summary>
        /// Gets messageserver host
        /// </summary>
        [ManagementProbe]
        public string MessageServerHost
        {
            get { return mshost; }
        }

        /// <summary>
        /// Gets messageserver service
        /// </summary>
        [ManagementProbe]
        public string MessageServerService
        {
            get { return msserv; }
        }

        /// <summary>
        /// Gets system id
        /// </summary>
        [ManagementProbe]
        public string SystemID
        {
            get { return sysid; }
        }

        /// <summary>
        /// Gets logon group
        /// </summary>
        [ManagementProbe]
        public string LogonGroup
        {
            get { return group; }
        }

        /// <summary>
        /// Gets the SAPRouter name
        /// </summary>
        [ManagementProbe]
        public string SAPRouter
        {
            get { return saprouter; }
        }

        /// <summary>
        /// Gets the trace level
        /// </summary>
        [ManagementProbe]
        public int Tracelevel
        {
            get { return trace; }
        }

        /// <summary>
        /// Gets UseSAPCodepages-value for internal use
        /// </summary>
        [ManagementProbe]
        public string UseSAPCodepages
        {
            get { return useSAPCodepages; }
        }
        
        /// <summary>
        /// Gets SNC mode
        /// </summary>
        [ManagementProbe]
        public string SncMode
        {
            get { return sncMode; }
        }

        /// <summary>
        /// Gets SNC my name
        /// </summary>
        [ManagementProbe]
        public string SncMyName
        {
            get { return sncMyName; }
        }

        /// <summary>
        /// Gets SNC partner target
        /// </summary>
        [ManagementProbe]
        public string SncPartnerName
        {
            get { return sncPartnerName; }
        }

        /// <summary>
        /// Gets SNC library
        /// </summary>
        [ManagementProbe]
        public string SncLibraryPath
        {
            get { return sncLib; }
        }

        /// <summary>
        /// Gets SNC quality of protection
        /// </summary>
        [ManagementProbe]
        public string SncQOP
        {
            get { return sncQop; }
        }

        /// <summary>
        /// Gets SNC SSO
        /// </summary>
        [ManagementProbe]
        public string SncSSO
        {
            get { return sncSso; }
        }

        /// <summary>
        /// Gets number of connections currently in the destination's pool
        /// </summary>
        [ManagementProbe]
        public int ConnectionCountInPool
        {
            get { return connCountInPool; }
        }

        /// <summary>
        /// Gets UseSAPGui-value for internal use
        /// </summary>
        [ManagementProbe]
        public string UseSAPGui
        {
            get { return useSAPGui; }
        }

        /// <summary>
        /// Gets AbapDebug-value for internal use
        /// </summary>
        [ManagementProbe]
        public string AbapDebug
        {
            get { return abapDebug; }
        }

        /// <summary>
        /// Gets RfcDelta-value for internal use
        /// </summary>
        [ManagementProbe]
        public string Delta
        {
            get { return delta; }
        }

        /// <summary>
        /// Gets NoCompression-value for internal use
        /// </summary>
        [ManagementProbe]
        public string NoCompression
        {
            get { return noCompression; }
        }

        /// <summary>
        /// Gets NoBasXml-value for internal use
        /// </summary>
        [ManagementProbe]
        public string NoBasXml
        {
            get { return noBasXml; }
        }

        /// <summary>
        /// Gets PoolSize-value for internal use
        /// </summary>
        [ManagementProbe]
        public string PoolSize
        {
            get { return poolSize; }
        }

        /// <summary>
        /// Gets PeakConnectionsLimit-value for internal use
        /// </summary>
        [ManagementProbe]
        public string PeakConnectionsLimit
        {
            get { return peakConnLimit; }
        }

        /// <summary>
        /// Gets ConnectionIdleTimeout-value for internal use
        /// </summary>
        [ManagementProbe]
        public string IdleTimeout
        {
            get { return idleTimeout; }
        }

        /// <summary>
        /// Gets IdleCheckTime-value for internal use
        /// </summary>
        [ManagementProbe]
        public string IdleCheckTime
        {
            get { return idleCheckTime; }
        }

        /// <summary>
        /// Gets MaxPoolWaitTime-value for internal use
        /// </summary>
        [ManagementProbe]
        public string MaxPoolWaitTime
        {
            get { return maxPoolWaitTime; }
        }

        /// <summary>
        /// Gets number of connections that are currently in use by the destination
        /// </summary>
        [ManagementProbe]
        public int ConnectionCountInUse
        {
            get { return connCountInUse; }
        }

        /// <summary>
        /// Gets total number of calls using this destination
        /// </summary>
        [ManagementProbe]
        public long TotalNumberOfCalls
        {
            // This reads the shared counters live, so two reads of the same instance can differ.
            get { return perfCounters.TotalCount; }
        }

        /// <summary>
        /// Gets average time to call using this destination
        /// </summary>
        [ManagementProbe]
        public long AverageResponseTime
        {
            get { return perfCounters.AverageResponseTime; }
        }
        
        /// <summary>
        /// Gets average number of sent bytes using this destination
        /// </summary>
        [ManagementProbe]
        public long AverageSentBytes
        {
            get { return perfCounters.AverageSentBytes; }
        }

        /// <summary>
        /// Gets average number of received bytes using this destination
        /// </summary>
        [ManagementProbe]
        public long AverageReceivedBytes
        {
            get { return perfCounters.AverageReceivedBytes; }
        }

        /// <summary>
        /// Gets destination name of the repository
        /// </summary>
        [ManagementProbe]
        public string RepositoryDestination
        {
            get { return repoDest; }
        }

        /// <summary>
        /// Gets the name of the process in which the destination object is hosted
        /// </summary>
        [ManagementProbe]
        public string HostingProcess
        {
            // This reads the current process on every call, so every instance reports the process
            // this provider runs in.
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        /// <summary>
        /// Gets the ID of the process in which the destination object is in
        /// </summary>
        [ManagementProbe]
        public int HostingProcessID
        {
            get { return Process.GetCurrentProcess().Id; }
        }
    }

    /// <summary>
    /// Represents an NCO3 RFC server instance
    /// </summary>
    [ManagementQualifier("Description", Value = "NCO3 RfcServer information.")]
    [ManagementEntity(Name = "RFC_SERVER")]
    public class WmiRfcServer
    {
        private int regCount = 0;
        private int maxRegCount = 0;
        private int connCount = 0;
        private int usedConnCount = 0;
        private int maxusedConnCount = 0;
        private int statefulConnCount = 0;
        private RfcPerformanceCounters perfCounters = null;
        private string name = "";
        private string gwhost = "";
        private string gwserv = "";
        private string programID = "";
        private string mshost = "";
        private string msserv = "";
        private string sysid = "";
        private string group = "";
        private string repoDest = "";
        private string useSAPCodepages = "";
        private string trace = "";

        /// <summary>
        /// Constructor, not visible, initializes private members.
        /// </summary>
        /// <param name="server"></param>
        internal WmiRfcServer(RfcServer server)
        {
            name = server.Name ?? "";
            // Server parameters are looked up by key, and a key with no value is stored as "".
            gwhost = server.GetParameterValue("GWHOST") ?? "";
            gwserv = server.GetParameterValue("GWSERV") ?? "";
            programID = server.ProgramID ?? "";
            mshost = server.GetParameterValue("MSHOST") ?? "";
            msserv = server.GetParameterValue("MSSERV") ?? "";
            sysid = server.GetParameterValue("SYSID") ?? "";
            group = server.GetParameterValue("GROUP") ?? "";
            // RegistrationCount comes from ConnectionCount, while the ConnectionCount probe comes
            // from ConnectionsCount.
            regCount = server.ConnectionCount;
            maxRegCount = server.MaxConnectionCount;
            repoDest = server.GetParameterValue("REPOSITORY_DESTINATION") ?? "";
            connCount = server.ConnectionsCount;
            usedConnCount = server.ActiveConnectionCount;
            maxusedConnCount = server.MaxActiveConnectionCount;
            statefulConnCount = server.StatefulConnectionsCount;

            // Only the reference is kept, so the call statistics are read when queried.
            perfCounters = server.perfCounters;
        }


        /// <summary>
        /// Gets server by its name
        /// </summary>
        /// <param name="name">RFC server name</param>
        /// <returns>server with the specified name</returns>
        [ManagementBind]
        public static WmiRfcServer GetServerByName([ManagementName("Name")] string name)
        {
            RfcServer server = null;
            // Looks the server up by the same name that the Name key exposes, and returns null
            // when there is none.
            if (RfcServerManager.servers.TryGetValue(name, out server))
                return new WmiRfcServer(server);
            else
                return null;
        }

        /// <summary>
        /// Gets all known servers
        /// </summary>
        /// <returns>all known servers</returns>
        [ManagementEnumerator]
        public static IEnumerable<WmiRfcServer> GetInstances()
        {
            ICollection<RfcServer> servers = RfcServerManager.servers.Values;
            foreach (RfcServer server in servers)
            {
                // Null entries are skipped.
                if (server != null)
                    yield return new WmiRfcServer(server);
            }
        }

        
        /// <summary>
        /// Gets the registered name of the server instance if registered, otherwise the program id
        /// </summary>
        [ManagementKey]
        public string Name
        {
            // The key property. Its value is what GetServerByName receives as "Name".
            get { return name; }
        }

        /// <summary>
        /// Gets the gateway host
        /// </summary>
        [ManagementProbe]
        public string GatewayHost
        {
            get { return gwhost; }
        }

        /// <summary>
        /// Gets the gateway service
        /// </summary>
        [ManagementProbe]
        public string GatewayService
        {
            get { return gwserv; }
        }

        /// <summary>
        /// Gets the programID
        /// </summary>
        public string ProgramID
        {
            // This property has no ManagementProbe attribute, so it is not published to WMI and is
            // visible only to .NET callers.
            get { return programID; }
        }

        /// <summary>
        /// Gets messageserver host
        /// </summary>
        [ManagementProbe]
        public string MessageServerHost
        {
            get { return mshost; }
        }

        /// <summary>
        /// Gets messageserver service
        /// </summary>
        [ManagementProbe]
        public string MessageServerService
        {
            get { return msserv; }
        }

        /// <summary>
        /// Gets system id
        /// </summary>
        [ManagementProbe]
        public string SystemID
        {
            get { return sysid; }
        }

        /// <summary>
        /// Gets logon group
        /// </summary>
        [ManagementProbe]
        public string LogonGroup
        {
            get { return group; }
        }

        /// <summary>
        /// Gets the number of registrations at the time this server instance was generated
        /// </summary>
        [ManagementProbe]
        public int RegistrationCount
        {
            get { return regCount; }
        }

        /// <summary>
        /// Gets the maximum number of registrations
        /// </summary>
        [ManagementProbe]
        public int MaxRegistrationCount
        {
            get { return maxRegCount; }
        }


        /// <summary>
        /// Gets the number of connections at the time this server instance was generated
        /// </summary>
        [ManagementProbe]
        public int ConnectionCount
        {
            get { return connCount; }
        }

        /// <summary>
        /// Gets the number of active connections at the time this server instance was generated
        /// </summary>
        [ManagementProbe]
        public int UsedConnectionCount
        {
            get { return usedConnCount; }
        }

        /// <summary>
        /// Gets the max number of used connections since the server instance was registered
        /// </summary>
        [ManagementProbe]
        public int MaxUsedConnectionCount
        {
            get { return maxusedConnCount; }
        }

        /// <summary>
        /// Gets the number of stateful connections at the time this server instance was generated
        /// </summary>
        [ManagementProbe]
        public int StatefulConnectionCount
        {
            get { return statefulConnCount; }
        }

        /// <summary>
        /// Gets the number of stateless connections at the time this server instance was generated
        /// </summary>
        [ManagementProbe]
        public int StatelessConnectionCount
        {
            // The count is derived from two values taken in the same snapshot. For example, 5
            // connections with 2 stateful ones gives 3.
            get { return connCount - statefulConnCount; }
        }

        /// <summary>
        /// Gets the total number of calls that have been handled by this server instance (since it has been registered) 
        /// </summary>
        [ManagementProbe]
        public long TotalNumberOfCalls
        {
            get { return perfCounters.TotalCount; }
        }

        /// <summary>
        /// Gets average time calls have taken so far
        /// </summary>
        [ManagementProbe]
        public long AverageResponseTime
        {
            get { return perfCounters.AverageResponseTime; }
        }

        /// <summary>
        /// Gets average number of received bytes
        /// </summary>
        [ManagementProbe]
        public long AverageReceivedBytes
        {
            get { return perfCounters.AverageReceivedBytes; }
        }

        /// <summary>
        /// Gets average number of sent bytes
        /// </summary>
        [ManagementProbe]
        public long AverageSentBytes
        {
            get { return perfCounters.AverageSentBytes; }
        }

        /// <summary>
        /// Gets destination name of the repository
        /// </summary>
        [ManagementProbe]
        public string RepositoryDestination
        {
            get { return repoDest; }
        }

        /// <summary>
        /// Gets UseSAPCodepages-value for internal use
        /// </summary>
        [ManagementProbe]
        public string UseSAPCodepages
        {
            get { return useSAPCodepages; }
        }

        /// <summary>
        /// Gets the trace level
        /// </summary>
        [ManagementProbe]
        public string Tracelevel
        {
            get { return trace; }
        }

        /// <summary>
        /// Gets the name of the process in which the server object is hosted
        /// </summary>
        [ManagementProbe]
        public string HostingProcess
        {
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        /// <summary>
        /// Gets the ID of the process in which the server object is hosted
        /// </summary>
        [ManagementProbe]
        public int HostingProcessID
        {
            get { return Process.GetCurrentProcess().Id; }
        }
    }


    /// <summary>
    /// An NCO3 RFC connection
    /// </summary>
    [ManagementEntity(Name = "RFC_CONNECTION")]
    [ManagementQualifier("Description", Value = "NCO3 RfcConnection information.")]
    public class WmiRfcConnection
    {
        private long threadId = 0;
        private RfcPerformanceCounters perfCounters;
        private DateTime lastActivity;
        private string uuid = "";
        private string destName = "";
        private string servName = "";
        private string ashost = "";
        private string sysnr = "";
        private string gwhost = "";
        private string gwserv = "";
        private string progId = "";
        private string user = "";
        private string client = "";
        private string language = "";
        private string sysid = "";
        private string sessionId = "";
        private string connType = "";
        private string convId = "";
        private string functionName = "";
        private string state = "";


        /// <summary>
        /// Creates a new NCO3RfcConnection from a RfcConnectionData object
        /// </summary>
        /// <param name="connData"></param>
        internal WmiRfcConnection(RfcConnectionData connData)
        {
            uuid = connData.uuid ?? "";
            destName = connData.destination ?? "";
            servName = connData.server ?? "";
            ashost = connData.AbapHost ?? "";
            sysnr = connData.AbapSystemNumber ?? "";
            gwhost = connData.gwhost ?? "";
            gwserv = connData.gwserv ?? "";
            progId = connData.progID ?? "";
            sysid = connData.SystemID ?? "";
            user = connData.AbapUser ?? "";
            client = connData.AbapClient ?? "";
            sessionId = connData.SessionId ?? "";
            connType = connData.ConnectionType ?? "";
            convId = connData.ConversationID ?? "";
            // DateTime is a value type, so this keeps the timestamp as it was when the object was
            // built.
            lastActivity = connData.LastActivityTimestamp;
            threadId = connData.ThreadId;
            functionName = connData.FunctionModuleName;
            // The state is exposed as the enum member's name. Enum.GetName returns null for a
            // value that is not a defined member.
            state = Enum.GetName(typeof(RfcConnectionData.ConnectionStates), connData.CurrentState);
            // Only the reference is kept, so the call statistics are read when queried.
            perfCounters = connData.perfCounters;
        }

        /// <summary>
        /// Gets a registered connection by its unique id. 
        /// </summary>
        /// <param name="uuid">connection unique id</param>
        /// <returns>the connection with the specified uuid</returns>
        [ManagementBind]
        public static WmiRfcConnection GetConnectionByUuid([ManagementName("Uuid")] string uuid)
        {
            // This is a linear search over the current connection list. The first entry whose uuid
            // is equal as a string wins, and it returns null when none matches.
            RfcConnectionData connData = RfcConnectionMonitor.GetConnectionsData().Find(delegate(RfcConnectionData cd) { return cd.uuid == uuid; });
            if (connData != null)
                return new WmiRfcConnection(connData);
            else
                return null;
        }


        /// <summary>
        /// Gets all registered active connections for the SAP.Net Connector library
        /// </summary>
        /// <returns>all registered connections</returns>
        [ManagementEnumerator]
        public static IEnumerable<WmiRfcConnection> GetInstances()
        {
            List<RfcConnectionData> connDataList = RfcConnectionMonitor.GetConnectionsData();
            foreach (RfcConnectionData connData in connDataList)
            {
                // Null entries are skipped.
                if(connData != null)
                    yield return new WmiRfcConnection(connData);
            }
        }


        /// <summary>
        /// Gets the unique id of the connection
        /// </summary>
        [ManagementKey]
        public string Uuid
        {
            // The key property. Its value is what GetConnectionByUuid receives as "Uuid".
            get { return uuid; }
        }

        /// <summary>
        /// Gets the destination name
        /// </summary>
        [ManagementProbe]
        public string DestinationName
        {
            get { return destName; }
        }

        /// <summary>
        /// Gets the server name
        /// </summary>
        [ManagementProbe]
        public string ServerName
        {
            get { return servName; }
        }

        /// <summary>
        /// Gets the abap host, if this connection has been initiated within the SAP.Net Connector
        /// </summary>
        [ManagementProbe]
        public string AppServerHost
        {
            get { return ashost; }
        }

        /// <summary>
        /// Gets the abap system number if this connection has been initiated within the SAP.Net Connector
        /// </summary>
        [ManagementProbe]
        public string SystemNumber
        {
            get { return sysnr; }
        }

        /// <summary>
        /// Gets the gateway host if this connection has been initiated by the server
        /// </summary>
        [ManagementProbe]
        public string GatewayHost
        {
            get { return gwhost; }
        }

        /// <summary>
        /// Gets the gateway service this connection has been initiated with
        /// </summary>
        [ManagementProbe]
        public string GatewayService
        {
            get { return gwserv; }
        }

        /// <summary>
        /// Gets the programID of this incoming connection
        /// </summary>
        [ManagementProbe]
        public string ProgramID
        {
            get { return progId; }
        }

        /// <summary>
        /// Gets the abap user name of this connection
        /// </summary>
        [ManagementProbe]
        public string User
        {
            get { return user; }
        }

        /// <summary>
        /// Gets the abap client name of this connection
        /// </summary>
        [ManagementProbe]
        public string Client
        {
            get { return client; }
        }

        /// <summary>
        /// Gets the logon language of this connection
        /// </summary>
        [ManagementProbe]
        public string Language
        {
            get { return language; }
        }

        /// <summary>
        /// Gets the remote system ID the connection is bound to
        /// </summary>
        [ManagementProbe]
        public string SystemID
        {
            get { return sysid; }
        }

        /// <summary>
        /// Gets the session id of this connection, if this is a stateful connection, otherwise it is an empty string
        /// </summary>
        [ManagementProbe]
        public string SessionID
        {
            get { return sessionId; }
        }

        /// <summary>
        /// Gets the connection type of this connection info
        /// </summary>
        [ManagementProbe]
        public string ConnectionType
        {
            get { return connType; }
        }

        /// <summary>
        /// Gets the conversation id of this connection. This identifier is only valid during conversations with SAP.Net Connector.
        /// </summary>
        [ManagementProbe]
        public string ConversationID
        {
            get { return convId; }
        }

        /// <summary>
        /// Gets the ID of the thread the connection is serviced from
        /// </summary>
        [ManagementProbe]
        public long ThreadID
        {
            get { return threadId; }
        }

        /// <summary>
        /// Gets the name of the RFC function module that is currently being executed via this connection
        /// </summary>
        [ManagementProbe]
        public string FunctionName
        {
            get { return functionName; }
        }

        /// <summary>
        /// Information about what the connection is currently doing
        /// </summary>
        [ManagementProbe]
        public string CurrentState
        {
            get { return state; }
        }

        /// <summary>
        /// Gets total number of calls using this connection
        /// </summary>
        [ManagementProbe]
        public long TotalNumberOfCalls
        {
            get { return perfCounters.TotalCount; }
        }

        /// <summary>
        /// Gets average time calls have taken using this connection
        /// </summary>
        [ManagementProbe]
        public long AverageResponseTime
        {
            get { return perfCounters.AverageResponseTime; }
        }

        /// <summary>
        /// Gets average number of received bytes using this connection
        /// </summary>
        [ManagementProbe]
        public long AverageReceivedBytes
        {
            get { return perfCounters.AverageReceivedBytes; }
        }

        /// <summary>
        /// Gets average number of sent bytes using this connection
        /// </summary>
        [ManagementProbe]
        public long AverageSentBytes
        {
            get { return perfCounters.AverageSentBytes; }
        }


        /// <summary>
        /// Gets a timestamp of the last activity of this connection
        /// </summary>
        [ManagementProbe]
        public DateTime LastActivityTimestamp
        {
            get { return lastActivity; }
        }
        
        /// <summary>
        /// Gets the name of the process in which the connection object is in
        /// </summary>
        [ManagementProbe]
        public string HostingProcess
        {
            get { return Process.GetCurrentProcess().ProcessName;}
        }

        /// <summary>
        /// Gets the ID of the process in which the connection object is in
        /// </summary>
        [ManagementProbe]
        public int HostingProcessID
        {
            get { return Process.GetCurrentProcess().Id; }
        }
    }
}
