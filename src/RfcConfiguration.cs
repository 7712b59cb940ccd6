using System;
using System.Text;
using System.Configuration;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// It is a configuration section.
    /// </summary>
    /// <remarks>
    /// <para>The RfcGeneralConfiguration class derives from ConfigurationSection
    /// and is required for the handling of the general settings 
    /// inside an assembly configuration section. (Compared with
    /// the RfcDestinationCollection class which handles configuration collections.)</para>
    /// </remarks>
    internal class RfcGeneralConfiguration : ConfigurationSection
    {
        /// <summary>
        /// System.Configuration creates the section through this public parameterless constructor
        /// when it loads the configuration file, so it must stay even though it does nothing.
        /// </summary>
        public RfcGeneralConfiguration()
        {
        }

        /// <summary>
        /// Every property in this section is typed as string, so loading only checks that the
        /// attribute exists. A value such as "abc" for dnsCacheTTL or "yes" for
        /// useRoundtripOptimization is accepted here unchanged, and any conversion to numbers or
        /// booleans has to happen wherever the value is read. The attribute name in the
        /// ConfigurationProperty and the indexer key must be identical, and XML attribute names are
        /// case-sensitive. Renaming only one of them makes the indexer throw because no property of
        /// that name is registered.
        /// </summary>
        [ConfigurationProperty("defaultTraceLevel", IsRequired = false)]
        public string DefaultTraceLevel
        {
            get { return (string)this["defaultTraceLevel"]; }
            set { this["defaultTraceLevel"] = value; }
        }

        [ConfigurationProperty("traceDir", IsRequired = false)]
        public string TraceDir
        {
            get { return (string)this["traceDir"]; }
            set { this["traceDir"] = value; }
        }

        [ConfigurationProperty("traceEncoding", IsRequired = false)]
        public string TraceEncoding
        {
            get { return (string)this["traceEncoding"]; }
            set { this["traceEncoding"] = value; }
        }

        [ConfigurationProperty("traceType", IsRequired = false)]
        public string TraceType
        {
            get { return (string)this["traceType"]; }
            set { this["traceType"] = value; }
        }
        
        [ConfigurationProperty("useRoundtripOptimization", IsRequired = false)]
        public string UseRoundtripOptimization
        {
            get { return (string)this["useRoundtripOptimization"]; }
            set { this["useRoundtripOptimization"] = value; }
        }

        [ConfigurationProperty("anyDateTimeValueAllowed", IsRequired = false)]
        public string AnyDateTimeValueAllowed
        {
            get { return (string)this["anyDateTimeValueAllowed"]; }
            set { this["anyDateTimeValueAllowed"] = value; }
        }

        [ConfigurationProperty("dnsCacheTTL", IsRequired = false)]
        public string DNSCacheTTL
        {
            get { return (string)this["dnsCacheTTL"]; }
            set { this["dnsCacheTTL"] = value; }
        }

        [ConfigurationProperty("dnsNegativeCacheTTL", IsRequired = false)]
        public string DNSNegativeCacheTTL
        {
            get { return (string)this["dnsNegativeCacheTTL"]; }
            set { this["dnsNegativeCacheTTL"] = value; }
        }

        [ConfigurationProperty("cpicTraceLevel", IsRequired = false)]
        public string CPICTraceLevel
        {
            get { return (string)this["cpicTraceLevel"]; }
            set { this["cpicTraceLevel"] = value; }
        }

        [ConfigurationProperty("cpicMaxConnections", IsRequired = false)]
        public string CPICMaxConnections
        {
            get => (string)this["cpicMaxConnections"];
            set => this["cpicMaxConnections"] = value;
        }

        [ConfigurationProperty("cpicKeepAlivePingInterval", IsRequired = false)]
        public string CPICKeepAlivePingInterval
        {
            get => (string)this["cpicKeepAlivePingInterval"];
            set => this["cpicKeepAlivePingInterval"] = value;
        }

        [ConfigurationProperty("cpicKeepAliveResponse", IsRequired = false)]
        public string CPICKeepAliveResponse
        {
            get => (string)this["cpicKeepAliveResponse"];
            set => this["cpicKeepAliveResponse"] = value;
        }

        [ConfigurationProperty("cpicKeepAlivePingTimeout", IsRequired = false)]
        public string CPICKeepAlivePingTimeout
        {
            get => (string)this["cpicKeepAlivePingTimeout"];
            set => this["cpicKeepAlivePingTimeout"] = value;
        }

        [ConfigurationProperty("clientConnectTimeout", IsRequired = false)]
        public string ClientConnectTimeout
        {
            get { return (string)this["clientConnectTimeout"]; }
            set { this["clientConnectTimeout"] = value; }
        }

        [ConfigurationProperty("disableWily", IsRequired = false)]
        public string DisableWily
        {
            get { return (string)this["disableWily"]; }
            set { this["disableWily"] = value; }
        }
        
        /// <summary>
        /// Interval in seconds to check logon groups for being alive.
        /// </summary>
        [ConfigurationProperty("logonGroupCheckInterval", IsRequired = false)]
        public string LogonGroupCheckInterval
        {
            get { return (string)this["logonGroupCheckInterval"]; }
            set { this["logonGroupCheckInterval"] = value; }
        }

        [Obsolete("libicudecnumber.dll has been replaced by a statically linked library")]
        [ConfigurationProperty("loadDecFloatLibFromInstallDir", IsRequired = false)]
        public string LoadDecFloatLibFromInstallDir
        {
            // Nothing is stored. Reading always yields "false" whatever the configuration file
            // says, and assignments are discarded. The attribute stays declared so that existing
            // files that still contain it do not fail to load with an unrecognized-attribute
            // error.
            get { return "false"; }
            set { }
        }

        [ConfigurationProperty("socketBufferSize", IsRequired = false)]
        public string SocketBufferSize
        {
            get => (string)this["socketBufferSize"];
            set => this["socketBufferSize"] = value;
        }

        [ConfigurationProperty("wsPingCheckIntervalDefault", IsRequired = false)]
        public string WsPingCheckIntervalDefault
        {
            get => (string)this["wsPingCheckIntervalDefault"];
            set => this["wsPingCheckIntervalDefault"] = value;
        }
    }

    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// </summary>
    /// <remarks>
    /// The RfcDestinationCollection class is a collection class for RfcDestinationParameters objects.
    /// </remarks>
    internal class RfcDestinationCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// A public parameterless constructor is needed so the configuration system can create the
        /// collection while loading.
        /// </summary>
        public RfcDestinationCollection() { }

        public void Add(ConfigurationElement elem)
        {
            // Makes the protected BaseAdd available for building the collection in code. The key
            // is read from the element at this point, so Name should already be set before the
            // call.
            BaseAdd(elem);
        }

        override protected ConfigurationElement CreateNewElement()
        {
            // System.Configuration calls this for each destination element and then fills the
            // returned instance from the element's XML attributes. The empty alias is therefore
            // only the starting value, and the name comes from the file.
            return new RfcDestinationParameters(String.Empty);
        }

        override protected object GetElementKey(ConfigurationElement element)
        {
            // The key is the element's Name, so names must be unique within the collection. The
            // cast means every element added, including through Add, must be an
            // RfcDestinationParameters; any other ConfigurationElement fails with an
            // InvalidCastException when its key is taken.
            return ((RfcDestinationParameters)element).Name;
        }
    }

    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// </summary>
    /// <remarks>
    /// The RfcServerCollection is a collection class for RfcServerParameters objects.
    /// </remarks>
    internal class RfcServerCollection : ConfigurationElementCollection
    {
        public RfcServerCollection() { }

        public void Add(ConfigurationElement elem)
        {
            // Same as the destination collection: Name should be set before adding, because
            // BaseAdd keys the element by it.
            BaseAdd(elem);
        }

        override protected ConfigurationElement CreateNewElement()
        {
            // Same pattern as the destination collection: the empty name is replaced when the
            // element's attributes are read from the file.
            return new RfcServerParameters(String.Empty);
        }

        override protected object GetElementKey(ConfigurationElement element)
        {
            // Keyed by Name like destinations. Elements of any other type fail the cast when the
            // collection computes their key.
            return ((RfcServerParameters)element).Name;
        }
    }

    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// </summary>
    /// <remarks>
    /// <para>
    /// RfcDestinationParameters inherits from
    /// RfcGeneralParameters and handles the additional information for a destination entry.
    /// </para>
    /// </remarks>
    internal class RfcDestinationParameters : RfcGeneralParameters
    {
        /// <summary>
        /// The alias becomes Name, which is the key that RfcDestinationCollection uses for this
        /// entry.
        /// </summary>
        public RfcDestinationParameters(string alias) { Name = alias; }

        /// <summary>
        /// Specifies the SAP user to be used for authentication
        /// </summary>
        [ConfigurationProperty("USER", IsRequired = false)]
        public string User
        {
            // Attribute keys in this class are the upper-case parameter names, for example USER or
            // ASHOST, and must be written exactly that way in the configuration file.
            get { return (string)this["USER"]; }
            set { this["USER"] = value; }
        }

        /// <summary>
        /// Specifies the password for authentication
        /// </summary>
        [ConfigurationProperty("PASSWD", IsRequired = false)]
        public string Password
        {
            // Stored and returned as the plain string from the configuration, with no
            // transformation in this class.
            get { return (string)this["PASSWD"]; }
            set { this["PASSWD"] = value; }
        }

        /// <summary>
        /// Will this entry cause a alias-based logon?
        /// </summary>
        [ConfigurationProperty("ALIAS_USER", IsRequired = false)]
        public string AliasUser
        {
            get { return (string)this["ALIAS_USER"]; }
            set { this["ALIAS_USER"] = value; }
        }

        /// <summary>
        /// Specifies the SAP client to be used for authentication. Decimal number with three digits
        /// </summary>
        [ConfigurationProperty("CLIENT", IsRequired = true)]
        public string Client
        {
            // CLIENT is the only attribute marked IsRequired in this class. A destination element
            // without it causes the configuration system to throw while loading the element, so
            // callers never see a destination with CLIENT absent from the file.
            get { return (string)this["CLIENT"]; }
            set { this["CLIENT"] = value; }
        }

        /// <summary>
        /// Specifies the language for the connection. Use language short form with one digit (i.e. E for English, D for German)
        /// </summary>
        [ConfigurationProperty("LANG", IsRequired = false)]
        public string Language
        {
            get { return (string)this["LANG"]; }
            set { this["LANG"] = value; }
        }

        [ConfigurationProperty("MYSAPSSO2", IsRequired = false)]
        public string SAPSSO2Ticket
        {
            get { return (string)this["MYSAPSSO2"]; }
            set { this["MYSAPSSO2"] = value; }
        }

        [ConfigurationProperty("PASSWORD_CHANGE_ENFORCED", IsRequired = false)]
        public string PasswordChangeEnforced
        {
            get { return (string)this["PASSWORD_CHANGE_ENFORCED"]; }
            set { this["PASSWORD_CHANGE_ENFORCED"] = value; }
        }

        [ConfigurationProperty("X509CERT", IsRequired = false)]
        public string X509Certificate
        {
            get { return (string)this["X509CERT"]; }
            set { this["X509CERT"] = value; }
        }

        [ConfigurationProperty("EXTIDDATA", IsRequired = false)]
        public string ExternalIDData
        {
            get { return (string)this["EXTIDDATA"]; }
            set { this["EXTIDDATA"] = value; }
        }

        [ConfigurationProperty("EXTIDTYPE", IsRequired = false)]
        public string ExternalIDType
        {
            get { return (string)this["EXTIDTYPE"]; }
            set { this["EXTIDTYPE"] = value; }
        }

        [ConfigurationProperty("USE_SAPGUI", IsRequired = false)]
        public string UseSAPGui
        {
            get { return (string)this["USE_SAPGUI"]; }
            set { this["USE_SAPGUI"] = value; }
        }

        /// <summary>
        /// Perform logon check?
        /// </summary>
        [ConfigurationProperty("LCHECK", IsRequired = false)]
        public string LogonCheck
        {
            get { return (string)this["LCHECK"]; }
            set { this["LCHECK"] = value; }
        }

        [ConfigurationProperty("ABAP_DEBUG", IsRequired = false)]
        public string AbapDebug
        {
            get { return (string)this["ABAP_DEBUG"]; }
            set { this["ABAP_DEBUG"] = value; }
        }

        /// <summary>
        /// Specifies the applications server host
        /// </summary>
        [ConfigurationProperty("ASHOST", IsRequired = false)]
        public string AppServerHost
        {
            get { return (string)this["ASHOST"]; }
            set { this["ASHOST"] = value; }
        }

        /// <summary>
        /// Specifies the application's server service (TCP Port or Service name)
        /// </summary>
        [ConfigurationProperty("ASSERV", IsRequired = false)]
        public string AppServerService
        {
            get { return (string)this["ASSERV"]; }
            set { this["ASSERV"] = value; }
        }

        /// <summary>
        /// Specifies the two-digit system number. Decimal number with two digits
        /// </summary>
        [ConfigurationProperty("SYSNR", IsRequired = false)]
        public string SystemNumber
        {
            get { return (string)this["SYSNR"]; }
            set { this["SYSNR"] = value; }
        }

        [ConfigurationProperty("WSHOST", IsRequired = false)]
        public string WebsocketHost
        {
            get { return (string)this["WSHOST"]; }
            set { this["WSHOST"] = value; }
        }

        [ConfigurationProperty("WS_PING_CHECK_INTERVAL", IsRequired = false)]
        public string WebsocketPingCheckInterval
        {
            get => (string)this["WS_PING_CHECK_INTERVAL"];
            set => this["WS_PING_CHECK_INTERVAL"] = value;
        }

        [ConfigurationProperty("USE_TLS", IsRequired = false)]
        public string UseTLS
        {
            get { return (string)this["USE_TLS"]; }
            set { this["USE_TLS"] = value; }
        }

        [ConfigurationProperty("TLS_CLIENT_CERTIFICATE_LOGON", IsRequired = false)]
        public string TLSClientCertificateLogon
        {
            get { return (string)this["TLS_CLIENT_CERTIFICATE_LOGON"]; }
            set { this["TLS_CLIENT_CERTIFICATE_LOGON"] = value; }
        }

        [ConfigurationProperty("TLS_TRUST_ALL", IsRequired = false)]
        public string TLSTrustAll
        {
            get { return (string)this["TLS_TRUST_ALL"]; }
            set { this["TLS_TRUST_ALL"] = value; }
        }

        [ConfigurationProperty("PROXY_HOST", IsRequired = false)]
        public string ProxyHost
        {
            get { return (string)this["PROXY_HOST"]; }
            set { this["PROXY_HOST"] = value; }
        }

        [ConfigurationProperty("PROXY_PORT", IsRequired = false)]
        public string ProxyPort
        {
            get { return (string)this["PROXY_PORT"]; }
            set { this["PROXY_PORT"] = value; }
        }

        [ConfigurationProperty("PROXY_USER", IsRequired = false)]
        public string ProxyUser
        {
            get { return (string)this["PROXY_USER"]; }
            set { this["PROXY_USER"] = value; }
        }

        [ConfigurationProperty("PROXY_PASSWD", IsRequired = false)]
        public string ProxyPassword
        {
            get { return (string)this["PROXY_PASSWD"]; }
            set { this["PROXY_PASSWD"] = value; }
        }

        /// <summary>
        /// Specifies the maximum number of maintained free connections
        /// </summary>
        [ConfigurationProperty("MAX_POOL_SIZE", IsRequired = false)]
        public string PeakConnectionsLimit
        {
            get { return (string)this["MAX_POOL_SIZE"]; }
            set { this["MAX_POOL_SIZE"] = value; }
        }

        /// <summary>
        /// Pool size for stateless pooling
        /// </summary>
        [ConfigurationProperty("POOL_SIZE", IsRequired = false)]
        public string PoolSize
        {
            get => (string)this["POOL_SIZE"];
            set => this["POOL_SIZE"] = value;
        }

        [ConfigurationProperty("MAX_POOL_WAIT_TIME", IsRequired = false)]
        public string MaxPoolWaitTime
        {
            get => (string)this["MAX_POOL_WAIT_TIME"];
            set => this["MAX_POOL_WAIT_TIME"] = value;
        }

        /// <summary>
        /// Specifies the maximum time in seconds a free connection inside the connection pool will be left open
        /// </summary>
        [ConfigurationProperty("POOL_IDLE_TIMEOUT", IsRequired = false)]
        public string PoolIdleTimeout
        {
            get { return (string)this["POOL_IDLE_TIMEOUT"]; }
            set { this["POOL_IDLE_TIMEOUT"] = value; }
        }

        [ConfigurationProperty("IDLE_TIMEOUT", IsRequired = false)]
        public string ConnectionIdleTimeout
        {
            get => (string)this["IDLE_TIMEOUT"];
            set => this["IDLE_TIMEOUT"] = value;
        }

        [ConfigurationProperty("REP_CONN_IDLE_TIMEOUT", IsRequired = false)]
        public string RepositoryConnectionIdleTimeout
        {
            get => (string)this["REP_CONN_IDLE_TIMEOUT"];
            set => this["REP_CONN_IDLE_TIMEOUT"] = value;
        }

        /// <summary>
        /// Specifies the interval in seconds between two checks for timed out connections
        /// </summary>
        [ConfigurationProperty("IDLE_CHECK_TIME", IsRequired = false)]
        public string IdleCheckTime
        {
            get { return (string)this["IDLE_CHECK_TIME"]; }
            set { this["IDLE_CHECK_TIME"] = value; }
        }

        /// <summary>
        /// Load global function delta information from SAP backend?
        /// </summary>
        [ConfigurationProperty("DELTA", IsRequired = false)]
        public string Delta
        {
            get { return (string)this["DELTA"]; }
            set { this["DELTA"] = value; }
        }

        [ConfigurationProperty("USE_SYMBOLIC_NAMES", IsRequired = false)]
        public string UseSymbolicNames
        {
            get => (string) this["USE_SYMBOLIC_NAMES"];
            set => this["USE_SYMBOLIC_NAMES"] = value;
        }

        [ConfigurationProperty("NO_BASXML", IsRequired = false)]
        public string NoBasXml
        {
            get => (string) this["NO_BASXML"];
            set => this["NO_BASXML"] = value;
        }

        [ConfigurationProperty("SERIALIZATION_FORMAT", IsRequired = false)]
        public string SerializationFormat
        {
            get => (string) this["SERIALIZATION_FORMAT"];
            set => this["SERIALIZATION_FORMAT"] = value;
        }

        [ConfigurationProperty("NETWORK", IsRequired = false)]
        public string Network
        {
            get => (string) this["NETWORK"];
            set => this["NETWORK"] = value;
        }
    }

    /// <summary>
    /// Additional information to describe configuration events.
    /// </summary>
    /// <remarks>
    /// With the help of this class, the client of the configuration service can get
    /// the type of the event and, where provided, the parameters that have been changed.
    /// </remarks>
    public class RfcConfigurationEventArgs : EventArgs
    {
        /// <summary>
        /// Fixed at construction, so Type always reports the value passed to the constructor.
        /// </summary>
        readonly RfcConfigParameters.EventType eventType;
        /// <summary>
        /// Not readonly and visible to the whole assembly, so code there can replace it after
        /// construction. ChangedParameters and ToString read the current value.
        /// </summary>
        internal RfcConfigParameters changedParameters;

        /// <summary>
        /// Constructor of the class RfcConfigurationEventArgs
        /// </summary>
        /// <param name="eventType">Event type, e.g. Update</param>
        /// <param name="changedParameters">Parameters that have been changed / updated</param>
        public RfcConfigurationEventArgs(RfcConfigParameters.EventType eventType, RfcConfigParameters changedParameters)
        {
            this.eventType = eventType;
            // Null is accepted here. ToString handles it for Update events by printing a
            // placeholder text instead of the parameters.
            this.changedParameters = changedParameters;
        }


        /// <summary>
        /// Constructor of the class RfcConfigurationEventArgs
        /// </summary>
        /// <param name="eventType">Event type, e.g. Update</param>
        public RfcConfigurationEventArgs(RfcConfigParameters.EventType eventType) :
            this(eventType, null)
        {
        }


        /// <summary>
        /// Event type
        /// </summary>
        public RfcConfigParameters.EventType Type
        {
            get
            {
                // Returns the readonly field; Type and the private field always agree.
                return eventType;
            }
        }


        /// <summary>
        /// Returns the parameters that have been changed or updated
        /// </summary>
        public RfcConfigParameters ChangedParameters
        {
            // This is null when the one-argument constructor was used or null was passed
            // explicitly, so callers must check before use.
            get
            {
                return changedParameters;
            }
        }

        public override string ToString()
        {
            // Only Update events include the parameters. For example, an Update with no parameters
            // prints "Update (no changed parameters provided)", and one with parameters prints
            // "Update " followed by the parameters' own ToString. Every other event type prints
            // just its name, even when changed parameters were supplied.
            if (eventType == RfcConfigParameters.EventType.Update)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(eventType.ToString());
                if (changedParameters == null)
                    sb.Append(" (no changed parameters provided)");
                else {
                    // This separator keeps the type name and the parameter text from running
                    // together.
                    sb.Append(' ');
                    sb.Append(changedParameters.ToString());
                }
                return sb.ToString();
            }
            else
                return Type.ToString();
        }
    }
}
