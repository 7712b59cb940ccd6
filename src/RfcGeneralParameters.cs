/*
 * Configuration elements, bound through System.Configuration, expose upper-case attributes of a
 * configuration entry as string properties. No value is parsed or validated here.
 * RfcServerParameters extends the shared set with server-only attributes such as registration
 * counts, ports, timeouts and TLS flags. GetParameters turns whatever was explicitly set into an
 * RfcConfigParameters keyed by attribute name, so later code sees only explicit settings and never
 * defaults.
 */
using System;
using System.Configuration;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// </summary>
    /// <remarks>
    /// <para>
    /// RfcGeneralParameters is the configuration element with the parameters that destination
    /// and server entries have in common: the name, the message server, gateway, SAProuter, SNC,
    /// code page, trace and repository settings.
    /// </para>
    /// </remarks>
    internal class RfcGeneralParameters : ConfigurationElement
    {
        /// <summary>
        /// Name of the entry, the key in its collection
        /// </summary>
        [ConfigurationProperty("NAME", IsRequired = true, IsKey = true)]
        public string Name
        {
            // The string cast holds because every attribute is declared as string; IsRequired
            // makes loading fail for a file entry that lacks NAME.
            get { return (string)this["NAME"]; }
            // Writing through the base indexer records the value as set on this element, so a name
            // assigned in code, as the server constructor does, is also picked up by
            // GetParameters.
            set { this["NAME"] = value; }
        }

        [ConfigurationProperty("SYSID", IsRequired = false)]
        public string SystemID
        {
            // Each accessor uses the same attribute name as its ConfigurationProperty, so the two
            // strings must match exactly for the property to map to its attribute.
            get { return (string)this["SYSID"]; }
            set { this["SYSID"] = value; }
        }

        [ConfigurationProperty("MSHOST", IsRequired = false)]
        public string MessageServerHost
        {
            // MSHOST, MSSERV and GROUP are independent strings; nothing here checks that they are
            // given together.
            get { return (string)this["MSHOST"]; }
            set { this["MSHOST"] = value; }
        }

        [ConfigurationProperty("MSSERV", IsRequired = false)]
        public string MessageServerService
        {
            get { return (string)this["MSSERV"]; }
            set { this["MSSERV"] = value; }
        }

        [ConfigurationProperty("GROUP", IsRequired = false)]
        public string LogonGroup
        {
            get { return (string)this["GROUP"]; }
            set { this["GROUP"] = value; }
        }

        [ConfigurationProperty("GWHOST", IsRequired = false)]
        public string GatewayHost
        {
            // GWHOST and GWSERV are likewise independent; a host without a service is stored as
            // given.
            get { return (string)this["GWHOST"]; }
            set { this["GWHOST"] = value; }
        }

        [ConfigurationProperty("GWSERV", IsRequired = false)]
        public string GatewayService
        {
            get { return (string)this["GWSERV"]; }
            set { this["GWSERV"] = value; }
        }

        [ConfigurationProperty("SAPROUTER", IsRequired = false)]
        public string SAPRouter
        {
            get { return (string)this["SAPROUTER"]; }
            set { this["SAPROUTER"] = value; }
        }

        [ConfigurationProperty("SNC_MODE", IsRequired = false)]
        public string SncMode
        {
            // SNC_MODE is kept as text, so its value is neither validated nor converted by this
            // element.
            get { return (string)this["SNC_MODE"]; }
            set { this["SNC_MODE"] = value; }
        }

        [ConfigurationProperty("SNC_MYNAME", IsRequired = false)]
        public string SncMyName
        {
            get { return (string)this["SNC_MYNAME"]; }
            set { this["SNC_MYNAME"] = value; }
        }

        [ConfigurationProperty("SNC_PARTNERNAME", IsRequired = false)]
        public string SncPartnerName
        {
            get { return (string)this["SNC_PARTNERNAME"]; }
            set { this["SNC_PARTNERNAME"] = value; }
        }

        [ConfigurationProperty("SNC_QOP", IsRequired = false)]
        public string SncQOP
        {
            get { return (string)this["SNC_QOP"]; }
            set { this["SNC_QOP"] = value; }
        }

        [ConfigurationProperty("SNC_LIB", IsRequired = false)]
        public string SncLibraryPath
        {
            // SNC_LIB holds a path string only; the file it names is not opened or checked here.
            get { return (string)this["SNC_LIB"]; }
            set { this["SNC_LIB"] = value; }
        }

        [ConfigurationProperty("SNC_SSO", IsRequired = false)]
        public string SncSSO
        {
            get { return (string)this["SNC_SSO"]; }
            set { this["SNC_SSO"] = value; }
        }

        [ConfigurationProperty("X509CERT_SUBJECT_DN", IsRequired = false)]
        public string X509CertificateSubjectDN
        {
            // The three X509 attributes are separate strings with no cross-check between subject,
            // issuer and serial number.
            get { return (string)this["X509CERT_SUBJECT_DN"]; }
            set { this["X509CERT_SUBJECT_DN"] = value; }
        }

        [ConfigurationProperty("X509CERT_ISSUER_DN", IsRequired = false)]
        public string X509CertificateIssuerDN
        {
            get { return (string)this["X509CERT_ISSUER_DN"]; }
            set { this["X509CERT_ISSUER_DN"] = value; }
        }

        [ConfigurationProperty("X509CERT_SERIALNUMBER", IsRequired = false)]
        public string X509CertificateSerialNumber
        {
            get { return (string)this["X509CERT_SERIALNUMBER"]; }
            set { this["X509CERT_SERIALNUMBER"] = value; }
        }

        [ConfigurationProperty("WSPORT", IsRequired = false)]
        public string WebsocketPort
        {
            // WSPORT is text too, so a non-number or an out-of-range port is kept unchanged.
            get { return (string)this["WSPORT"]; }
            set { this["WSPORT"] = value; }
        }

        [ConfigurationProperty("CODEPAGE", IsRequired = false)]
        public string CodePage
        {
            get { return (string)this["CODEPAGE"]; }
            set { this["CODEPAGE"] = value; }
        }

        [ConfigurationProperty("PCS", IsRequired = false)]
        public string PartnerCharSize
        {
            get { return (string)this["PCS"]; }
            set { this["PCS"] = value; }
        }

        [ConfigurationProperty("USE_SAP_CODEPAGES", IsRequired = false)]
        public string UseSAPCodepages
        {
            get { return (string)this["USE_SAP_CODEPAGES"]; }
            set { this["USE_SAP_CODEPAGES"] = value; }
        }

        [ConfigurationProperty("ON_CCE", IsRequired = false)]
        public string OnCharacterConversionError
        {
            get { return (string)this["ON_CCE"]; }
            set { this["ON_CCE"] = value; }
        }

        [ConfigurationProperty("CFIT", IsRequired = false)]
        public string CharacterFaultIndicatorToken
        {
            get { return (string)this["CFIT"]; }
            set { this["CFIT"] = value; }
        }

        [ConfigurationProperty("NO_COMPRESSION", IsRequired = false)]
        public string NoCompression
        {
            // NO_COMPRESSION is a string, not a bool, so any text in the file is accepted at load
            // time.
            get { return (string)this["NO_COMPRESSION"]; }
            set { this["NO_COMPRESSION"] = value; }
        }

        /// <summary>
        /// Trace level of this entry, overriding the default trace level
        /// </summary>
        [ConfigurationProperty("TRACE", IsRequired = false)]
        public string Trace
        {
            get { return (string)this["TRACE"]; }
            set { this["TRACE"] = value; }
        }

        [ConfigurationProperty("REPOSITORY_DESTINATION", IsRequired = false)]
        public string RepositoryDestination
        {
            // The repository attributes are plain attributes like the rest; GetParameters copies
            // the password text into the result unchanged.
            get { return (string)this["REPOSITORY_DESTINATION"]; }
            set { this["REPOSITORY_DESTINATION"] = value; }
        }

        [ConfigurationProperty("REPOSITORY_USER", IsRequired = false)]
        public string RepositoryUser
        {
            get { return (string)this["REPOSITORY_USER"]; }
            set { this["REPOSITORY_USER"] = value; }
        }

        [ConfigurationProperty("REPOSITORY_PASSWD", IsRequired = false)]
        public string RepositoryPassword
        {
            get { return (string)this["REPOSITORY_PASSWD"]; }
            set { this["REPOSITORY_PASSWD"] = value; }
        }

        /// <summary>
        /// The attributes given in the configuration file as parameter set, keyed by the
        /// attribute names. Attributes left out of the file are left out of the result.
        /// </summary>
        internal RfcConfigParameters GetParameters()
        {
            // A fresh parameter set is built on each call, so changes to the result do not write
            // back into this element.
            RfcConfigParameters parameters = new RfcConfigParameters();
            // ElementInformation.Properties lists every declared ConfigurationProperty, inherited
            // ones included, so a server element reports both the shared and the server
            // attributes.
            foreach (PropertyInformation property in ElementInformation.Properties)
            {
                // The as cast gives null for any non-string value, and such values are skipped
                // along with null ones.
                string value = property.Value as string;
                // Properties whose value comes from the declared default are skipped, so an
                // attribute absent at every configuration level does not appear; a value inherited
                // from a parent configuration level counts as given.
                if (property.ValueOrigin != PropertyValueOrigin.Default && value != null)
                {
                    // property.Name is the attribute name, not the C# property name: an entry with
                    // NAME and GWHOST set yields exactly two keys, NAME and GWHOST, never
                    // SystemID-style names.
                    parameters[property.Name] = value;
                }
            }
            // For an entry loaded from a file, the result holds at least NAME, because that
            // attribute is required.
            return parameters;
        }
    }

    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// </summary>
    /// <remarks>
    /// <para>
    /// RfcServerParameters inherits from
    /// RfcGeneralParameters and handles the additional information for a server entry.
    /// </para>
    /// </remarks>
    internal class RfcServerParameters : RfcGeneralParameters
    {
        /// <summary>
        /// The alias becomes Name, which is the key that RfcServerCollection uses for this entry.
        /// </summary>
        public RfcServerParameters(string alias) { Name = alias; }

        [ConfigurationProperty("PROGRAM_ID", IsRequired = false)]
        public string ProgramID
        {
            // The server attributes are added to the inherited ones, and GetParameters includes
            // them because it walks the element's full property list.
            get { return (string)this["PROGRAM_ID"]; }
            set { this["PROGRAM_ID"] = value; }
        }

        [ConfigurationProperty("REG_COUNT", IsRequired = false)]
        public string RegistrationCount
        {
            // REG_COUNT and MAX_REG_COUNT are stored separately as text; nothing here checks that
            // the count stays within the maximum.
            get { return (string)this["REG_COUNT"]; }
            set { this["REG_COUNT"] = value; }
        }

        [ConfigurationProperty("MAX_REG_COUNT", IsRequired = false)]
        public string MaxRegistrationCount
        {
            get { return (string)this["MAX_REG_COUNT"]; }
            set { this["MAX_REG_COUNT"] = value; }
        }

        [ConfigurationProperty("CONNECTION_COUNT", IsRequired = false)]
        public string ConnectionCount
        {
            // CONNECTION_COUNT and MAX_CONNECTION_COUNT follow the same pattern, with no ordering
            // check between them.
            get { return (string)this["CONNECTION_COUNT"]; }
            set { this["CONNECTION_COUNT"] = value; }
        }

        [ConfigurationProperty("MAX_CONNECTION_COUNT", IsRequired = false)]
        public string MaxConnectionCount
        {
            get { return (string)this["MAX_CONNECTION_COUNT"]; }
            set { this["MAX_CONNECTION_COUNT"] = value; }
        }

        [ConfigurationProperty("SERVER_RESTART_TIMEOUT", IsRequired = false)]
        public string ServerRestartTimeout
        {
            // Timeout and wait-time values are unparsed strings; their unit is not fixed by this
            // element.
            get { return (string)this["SERVER_RESTART_TIMEOUT"]; }
            set { this["SERVER_RESTART_TIMEOUT"] = value; }
        }

        [ConfigurationProperty("MAX_SHUTDOWN_WAIT_TIME", IsRequired = false)]
        public string MaxShutdownWaitTime
        {
            get { return (string)this["MAX_SHUTDOWN_WAIT_TIME"]; }
            set { this["MAX_SHUTDOWN_WAIT_TIME"] = value; }
        }

        [ConfigurationProperty("SYS_IDS", IsRequired = false)]
        public string SystemIDs
        {
            // SYS_IDS and SNC_PARTNER_NAMES are single strings; any list they contain is not split
            // here.
            get { return (string)this["SYS_IDS"]; }
            set { this["SYS_IDS"] = value; }
        }

        [ConfigurationProperty("SNC_PARTNER_NAMES", IsRequired = false)]
        public string SncPartnerNames
        {
            get { return (string)this["SNC_PARTNER_NAMES"]; }
            set { this["SNC_PARTNER_NAMES"] = value; }
        }

        [ConfigurationProperty("TCPPORT", IsRequired = false)]
        public string TcpPort
        {
            // TCPPORT is text like WSPORT and is not range-checked.
            get { return (string)this["TCPPORT"]; }
            set { this["TCPPORT"] = value; }
        }

        [ConfigurationProperty("WS_PING_PERIOD", IsRequired = false)]
        public string WebsocketPingPeriod
        {
            get { return (string)this["WS_PING_PERIOD"]; }
            set { this["WS_PING_PERIOD"] = value; }
        }

        [ConfigurationProperty("WS_PONG_TIMEOUT", IsRequired = false)]
        public string WebsocketPongTimeout
        {
            get { return (string)this["WS_PONG_TIMEOUT"]; }
            set { this["WS_PONG_TIMEOUT"] = value; }
        }

        [ConfigurationProperty("USE_TLS", IsRequired = false)]
        public string UseTLS
        {
            // USE_TLS and TLS_SERVER_PARTNER_AUTHENTICATION are text flags and are not checked
            // against each other or against the certificate attributes.
            get { return (string)this["USE_TLS"]; }
            set { this["USE_TLS"] = value; }
        }

        [ConfigurationProperty("TLS_SERVER_PARTNER_AUTHENTICATION", IsRequired = false)]
        public string TLSServerPartnerAuthentication
        {
            get { return (string)this["TLS_SERVER_PARTNER_AUTHENTICATION"]; }
            set { this["TLS_SERVER_PARTNER_AUTHENTICATION"] = value; }
        }
    }
}
