using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// The parameters of a destination or a server, keyed by the upper-case parameter names
    /// (ASHOST, SYSNR, GWHOST, PROGRAM_ID...). Every configuration API passes them in this form.
    /// </summary>
    public class RfcConfigParameters : Dictionary<string, string>
    {
        /// <summary>
        /// Kind of a configuration change reported through RfcConfigurationEventArgs.
        /// </summary>
        public enum EventType
        {
            CHANGED,
            DELETED,
            Update
        }

#pragma warning disable 1591     // Missing XML Comment

        // Parameter keys, in the upper-case spelling of the keys themselves
        public const string GWHOST                  = "GWHOST";
        public const string GWSERV                  = "GWSERV";
        public const string PROGRAM_ID              = "PROGRAM_ID";
        public const string MSHOST                  = "MSHOST";
        public const string MSSERV                  = "MSSERV";
        public const string SYSID                   = "SYSID";
        public const string R3NAME                  = "R3NAME";
        public const string GROUP                   = "GROUP";
        public const string SAPROUTER               = "SAPROUTER";
        public const string REPOSITORY_DESTINATION  = "REPOSITORY_DESTINATION";
        public const string SNC_MODE                = "SNC_MODE";
        public const string SNC_MYNAME              = "SNC_MYNAME";
        public const string SNC_PARTNERNAME         = "SNC_PARTNERNAME";
        public const string SNC_LIB                 = "SNC_LIB";
        public const string SYS_IDS                 = "SYS_IDS";
        public const string SNC_PARTNER_NAMES       = "SNC_PARTNER_NAMES";
        public const string TRACE                   = "TRACE";
        public const string REG_COUNT               = "REG_COUNT";
        public const string MAX_REG_COUNT           = "MAX_REG_COUNT";
        public const string CONNECTION_COUNT        = "CONNECTION_COUNT";
        public const string MAX_CONNECTION_COUNT    = "MAX_CONNECTION_COUNT";
        public const string USE_SAP_CODEPAGES       = "USE_SAP_CODEPAGES";
        public const string SERVER_RESTART_TIMEOUT  = "SERVER_RESTART_TIMEOUT";

        // The same kind of keys under descriptive names (the property names of the app.config
        // destination element)
        public const string Name                         = "NAME";
        public const string AppServerHost                = "ASHOST";
        public const string SystemNumber                 = "SYSNR";
        public const string SystemID                     = "SYSID";
        public const string LogonGroup                   = "GROUP";
        public const string MessageServerHost            = "MSHOST";
        public const string MessageServerService         = "MSSERV";
        public const string SAPRouter                    = "SAPROUTER";
        public const string CodePage                     = "CODEPAGE";
        public const string OnCharacterConversionError   = "ON_CCE";
        public const string CharacterFaultIndicatorToken = "CFIT";
        public const string PoolSize                     = "POOL_SIZE";
        public const string PeakConnectionsLimit         = "MAX_POOL_SIZE";
        public const string ConnectionIdleTimeout        = "IDLE_TIMEOUT";
        public const string IdleCheckTime                = "IDLE_CHECK_TIME";
        public const string MaxPoolWaitTime              = "MAX_POOL_WAIT_TIME";

#pragma warning restore 1591     // missing xml comment

        // Names of the app.config sections read by Initialize and TryLoadingConfig
        internal const string GeneralSectionName     = "rfcGeneralSettings";
        internal const string DestinationSectionName = "rfcDestinations";
        internal const string ServerSectionName      = "rfcServers";

        private static readonly object configLock = new object();
        private static bool initialized = false;
        private static bool configRead = false;
        private static RfcDestinationCollection configuredDestinations = null;
        private static RfcServerCollection configuredServers = null;

        private SecureString securePassword;
        private SecureString secureRepositoryPassword;

        public RfcConfigParameters()
        {
        }

        /// <summary>
        /// Copies the entries and the secure passwords of another parameter set.
        /// </summary>
        public RfcConfigParameters(RfcConfigParameters parameters) : base(parameters)
        {
            securePassword = parameters.securePassword;
            secureRepositoryPassword = parameters.secureRepositoryPassword;
        }

        /// <summary>
        /// The logon password as secure string. When set, it is used instead of PASSWD.
        /// </summary>
        public SecureString SecurePassword
        {
            get { return securePassword; }
            set { securePassword = value; }
        }

        /// <summary>
        /// The password of REPOSITORY_USER as secure string. When set, it is used instead of
        /// REPOSITORY_PASSWD.
        /// </summary>
        public SecureString SecureRepositoryPassword
        {
            get { return secureRepositoryPassword; }
            set { secureRepositoryPassword = value; }
        }

        /// <summary>
        /// Returns the value of SNC_MODE as number, 0 (SNC off) if it is missing or no number.
        /// </summary>
        internal int GetSncMode()
        {
            string value;
            int mode;
            if (TryGetValue(SNC_MODE, out value) && int.TryParse(value, out mode))
            {
                return mode;
            }
            return 0;
        }

        /// <summary>
        /// Returns a copy with trimmed, upper-case keys and trimmed values; entries without value
        /// are left out. With withSecurePasswords the secure passwords are copied as well.
        /// </summary>
        internal RfcConfigParameters NormalizedCopy(bool withSecurePasswords)
        {
            RfcConfigParameters normalized = new RfcConfigParameters();
            NormalizedCopyTo(normalized, withSecurePasswords);
            return normalized;
        }

        /// <summary>
        /// Writes the normalized entries into target, overwriting entries of the same key.
        /// </summary>
        internal void NormalizedCopyTo(RfcConfigParameters target, bool withSecurePasswords)
        {
            foreach (KeyValuePair<string, string> pair in this)
            {
                if (pair.Value != null)
                {
                    target[pair.Key.Trim().ToUpper()] = pair.Value.Trim();
                }
            }
            if (withSecurePasswords)
            {
                if (securePassword != null)
                {
                    target.securePassword = securePassword;
                }
                if (secureRepositoryPassword != null)
                {
                    target.secureRepositoryPassword = secureRepositoryPassword;
                }
            }
        }

        /// <summary>
        /// Refreshes MYSAPSSO2 before a new connection is opened. The ticket given in the
        /// parameters is the only source here, so it stays as it is.
        /// </summary>
        internal void UpdateSSO2Ticket()
        {
        }

        /// <summary>
        /// Two parameter sets are equal if they hold the same keys with the same values.
        /// </summary>
        public override bool Equals(object obj)
        {
            RfcConfigParameters other = obj as RfcConfigParameters;
            if (other == null || other.Count != Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> pair in this)
            {
                string value;
                if (!other.TryGetValue(pair.Key, out value) || !String.Equals(value, pair.Value))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (KeyValuePair<string, string> pair in this)
            {
                hash ^= pair.Key.GetHashCode() ^ (pair.Value == null ? 0 : pair.Value.GetHashCode());
            }
            return hash;
        }

        /// <summary>
        /// The entries as [KEY=value ...], with passwords, tickets and certificates masked.
        /// </summary>
        public override string ToString()
        {
            RfcConfigParameters masked = new RfcConfigParameters(this);
            RfcUtilities.MaskSensitiveParameters(masked);
            return RfcUtilities.DictionaryToString(masked);
        }

        /// <summary>
        /// Reads the general settings from the application's configuration file once and applies
        /// them to the trace and to GeneralConfiguration.
        /// </summary>
        internal static void Initialize()
        {
            lock (configLock)
            {
                if (initialized)
                {
                    return;
                }
                initialized = true;
            }
            RfcGeneralConfiguration general;
            try
            {
                general = ConfigurationManager.GetSection(GeneralSectionName) as RfcGeneralConfiguration;
            }
            catch (ConfigurationException e)
            {
                RfcTrace.LogError(String.Format("reading configuration section {0} failed", GeneralSectionName), e);
                return;
            }
            if (general != null)
            {
                ApplyGeneralSettings(general);
            }
        }

        /// <summary>
        /// Called when a destination or a server is requested while no configuration is
        /// registered: registers the destinations and servers of the application's configuration
        /// file with the managers that have no configuration yet.
        /// </summary>
        internal static void TryLoadingConfig()
        {
            Initialize();
            RfcDestinationCollection destinations;
            RfcServerCollection servers;
            // The managers are called outside of this lock, since RfcDestinationManager calls in
            // here while holding its own lock.
            lock (configLock)
            {
                if (!configRead)
                {
                    try
                    {
                        RfcDestinationSection destSection = ConfigurationManager.GetSection(DestinationSectionName) as RfcDestinationSection;
                        RfcServerSection serverSection = ConfigurationManager.GetSection(ServerSectionName) as RfcServerSection;
                        configuredDestinations = destSection == null ? null : destSection.Destinations;
                        configuredServers = serverSection == null ? null : serverSection.Servers;
                    }
                    catch (ConfigurationException e)
                    {
                        throw new RfcConfigurationException("Invalid configuration file: " + e.Message, RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                    }
                    configRead = true;
                }
                destinations = configuredDestinations;
                servers = configuredServers;
            }
            if (destinations != null && DefaultDestinationConfiguration.Configuration == null
                && !RfcDestinationManager.IsDestinationConfigurationRegistered())
            {
                RfcDestinationManager.RegisterDefaultConfiguration(destinations);
            }
            if (servers != null && DefaultServerConfiguration.Configuration == null
                && !RfcServerManager.IsServerConfigurationRegistered())
            {
                RfcServerManager.RegisterDefaultConfiguration(servers);
            }
        }

        /// <summary>
        /// Passes the general settings given in the configuration file on. A value that cannot be
        /// used is logged and skipped, so the other settings still take effect.
        /// </summary>
        private static void ApplyGeneralSettings(RfcGeneralConfiguration general)
        {
            // the trace file settings first, so that a default trace level writes to the right file
            ApplySetting(general.TraceDir, "traceDir", v => RfcTrace.TraceDirectory = v);
            ApplySetting(general.TraceEncoding, "traceEncoding", v => RfcTrace.TraceEncoding = ToEncoding(v));
            ApplySetting(general.TraceType, "traceType", v => RfcTrace.TraceType = v);
            ApplySetting(general.DefaultTraceLevel, "defaultTraceLevel", v => RfcTrace.DefaultTraceLevel = RfcTrace.StringToRfcTracing(v));
            ApplySetting(general.CPICTraceLevel, "cpicTraceLevel", v => RfcTrace.SetCpicTraceLevel(ToUInt(v)));
            ApplySetting(general.UseRoundtripOptimization, "useRoundtripOptimization", v =>
                RfcRepository.ConfiguredUseRoundtripOptimization = ToBool(v) ?
                    RfcRepository.RfcMetadataGetStatus.SwitchedOn : RfcRepository.RfcMetadataGetStatus.SwitchedOff);
            ApplySetting(general.AnyDateTimeValueAllowed, "anyDateTimeValueAllowed", v => GeneralConfiguration.AnyDateTimeValueAllowed = ToBool(v));
            ApplySetting(general.DNSCacheTTL, "dnsCacheTTL", v => GeneralConfiguration.DNSCacheTTL = ToUInt(v));
            ApplySetting(general.DNSNegativeCacheTTL, "dnsNegativeCacheTTL", v => GeneralConfiguration.DNSNegativeCacheTTL = ToUInt(v));
            ApplySetting(general.CPICMaxConnections, "cpicMaxConnections", v => GeneralConfiguration.CPICMaxConnections = ToUInt(v));
            ApplySetting(general.CPICKeepAlivePingInterval, "cpicKeepAlivePingInterval", v => GeneralConfiguration.CPICKeepAlivePingInterval = ToUInt(v));
            ApplySetting(general.CPICKeepAliveResponse, "cpicKeepAliveResponse", v => GeneralConfiguration.CPICKeepAliveResponse = ToBool(v));
            ApplySetting(general.CPICKeepAlivePingTimeout, "cpicKeepAlivePingTimeout", v => GeneralConfiguration.CPICKeepAlivePingTimeout = ToUInt(v));
            ApplySetting(general.ClientConnectTimeout, "clientConnectTimeout", v => GeneralConfiguration.ClientConnectTimeout = ToUInt(v));
            ApplySetting(general.DisableWily, "disableWily", v => GeneralConfiguration.DisableWily = ToBool(v));
            ApplySetting(general.LogonGroupCheckInterval, "logonGroupCheckInterval", v => GeneralConfiguration.LogonGroupCheckInterval = ToUInt(v));
            ApplySetting(general.SocketBufferSize, "socketBufferSize", v => GeneralConfiguration.SocketBufferSize = ToUInt(v));
            ApplySetting(general.WsPingCheckIntervalDefault, "wsPingCheckIntervalDefault", v => GeneralConfiguration.WsPingCheckIntervalDefault = ToUInt(v));
        }

        private static void ApplySetting(string value, string attribute, Action<string> apply)
        {
            if (String.IsNullOrEmpty(value))
            {
                return;
            }
            try
            {
                apply(value.Trim());
            }
            catch (Exception e)
            {
                RfcTrace.LogError("Ignoring the value \"{0}\" of {1} in configuration section {2}", e, value, attribute, GeneralSectionName);
            }
        }

        private static uint ToUInt(string value)
        {
            return UInt32.Parse(value);
        }

        private static Encoding ToEncoding(string value)
        {
            // an encoding name such as UTF-8 or a code page number such as 1200
            int codePage;
            return Int32.TryParse(value, out codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(value);
        }

        private static bool ToBool(string value)
        {
            // Accepts true/false in any case as well as 1/0
            return "1".Equals(value) || (!"0".Equals(value) && Boolean.Parse(value));
        }
    }
}
