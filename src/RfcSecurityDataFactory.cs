using System.Security.Cryptography.X509Certificates;

namespace SAP.Middleware.Connector
{
    internal class RfcSecurityDataFactory
    {
        /// <summary>
        /// Precedence is certificate, then ticket plus SNC, then ticket alone, then SNC alone, and
        /// finally user and password. A certificate overrides every other input.
        /// </summary>
        internal static RfcSecurityData CreateSecurityData(string userName, string password, string ticket, 
                                                           string sncPartnerName, byte[] sncPartnerKey, 
                                                           X509Certificate remoteX509Certificate)
        {
            TicketAuthenticationData ticketData = null;
            // Both null and empty tickets count as absent.
            bool ticketFilled = !string.IsNullOrEmpty(ticket);
            if (ticketFilled)
                ticketData = new TicketAuthenticationData(ticket);

            SNCAuthenticationData sncData = null;
            // SNC needs both a non-empty partner name and a non-empty key. If either is missing,
            // SNC is ignored entirely.
            bool sncFilled = !string.IsNullOrEmpty(sncPartnerName) && sncPartnerKey != null && sncPartnerKey.Length > 0;
            if (sncFilled)
                sncData = new SNCAuthenticationData(sncPartnerName, sncPartnerKey);
            
            // Ticket and SNC objects may already be built at this point but are discarded when a
            // certificate is given.
            if (remoteX509Certificate != null)
                return new X509AuthenticationData(remoteX509Certificate);

            // The non-short-circuit & is harmless here because both operands are plain booleans.
            if (ticketFilled & sncFilled)
                return new TicketPlusSNCAuthenticationData(ticketData, sncData);
            
            if (ticketFilled)
                return ticketData;
            
            if (sncFilled)
                return sncData;
            
            // This is reached with whatever user name and password were passed, including null.
            return new BasicAuthenticationData(userName, password);
        }
    }

    internal class X509AuthenticationData : RfcSecurityData
    {
        private readonly X509Certificate remoteX509Certificate;

        internal X509AuthenticationData(X509Certificate remoteX509Certificate)
            : base(RfcAuthorizationType.X509_CERTIFICATE)
        {
            this.remoteX509Certificate = remoteX509Certificate;
        }

        public override X509Certificate RemoteX509Certificate
        {
            get { return remoteX509Certificate; }
        }
    }

    internal class SNCAuthenticationData : RfcSecurityData
    {
        private readonly string sncPartnerName;
        private readonly byte[] sncPartnerKey;

        internal SNCAuthenticationData(string sncPartnerName, byte[] sncPartnerKey)
            : base(RfcAuthorizationType.SNC)
        {
            this.sncPartnerName = sncPartnerName;
            // Copies the key, so later changes to the caller's array do not affect stored data. A
            // null or empty key leaves the field null.
            if (sncPartnerKey != null && sncPartnerKey.Length > 0)
            {
                this.sncPartnerKey = new byte[sncPartnerKey.Length];
                System.Buffer.BlockCopy(sncPartnerKey, 0, this.sncPartnerKey, 0, sncPartnerKey.Length);
            }
        }

        public override string SncPartnerName
        {
            get { return sncPartnerName; }
        }

        /// <summary>
        /// Returns a fresh copy on each read so callers cannot alter the stored key. Returns null
        /// when no key is held.
        /// </summary>
        public override byte[] SncPartnerKey
        {
            get
            {
                if(sncPartnerKey == null || sncPartnerKey.Length==0)
                    return null;

                byte[] copy = new byte[sncPartnerKey.Length];
                System.Buffer.BlockCopy(sncPartnerKey, 0, copy, 0, sncPartnerKey.Length);
                return copy;
            }
        }
    }

    internal class TicketAuthenticationData : RfcSecurityData
    {
        private readonly string ticket;

        internal TicketAuthenticationData(string ticket)
            : base(RfcAuthorizationType.TICKET)
        {
            this.ticket = ticket;
        }

        public override string Ticket
        {
            get { return ticket; }
        }
    }

    /// <summary>
    /// Delegates to its two parts. The SNC key getter therefore still returns a copy on each read.
    /// </summary>
    internal class TicketPlusSNCAuthenticationData : RfcSecurityData
    {
        private readonly TicketAuthenticationData ticketBase;
        private readonly SNCAuthenticationData sncBase;

        internal TicketPlusSNCAuthenticationData(TicketAuthenticationData ticketBase, SNCAuthenticationData sncBase)
            : base(RfcAuthorizationType.TICKET_PLUS_SNC)
        {
            this.ticketBase = ticketBase;
            this.sncBase = sncBase;
        }

        public override string Ticket
        {
            get { return ticketBase.Ticket; }
        }

        public override string SncPartnerName
        {
            get { return sncBase.SncPartnerName; }
        }

        public override byte[] SncPartnerKey
        {
            get { return sncBase.SncPartnerKey; }
        }
    }

    internal class BasicAuthenticationData : RfcSecurityData
    {
        private readonly string userName;
        private readonly string password;

        internal BasicAuthenticationData(string userName, string password)
            : base(RfcAuthorizationType.PLAIN)
        {
            this.userName = userName;
            this.password = password;
        }

        public override string UserName {
            get { return userName; }
        }

        public override string Password {
            get { return password; }
        }
    }

    /// <summary>
    ///   <para>
    ///   The <see cref="RfcSecurityData"/> class is the base class for all security data classes.
    ///   Data exchanged when establishing a connection o a backend system can be represented
    ///   by either one of the subclasses of this class
    ///   <list type="bullet">
    ///   <item>X509AuthenticationData</item>
    ///   <item>TicketPlusSNCAuthenticationData</item>
    ///   <item>TicketAuthenticationData</item>
    ///   <item>SNCAuthenticationData</item>
    ///   <item>BasicAuthenticationData</item>
    ///   </list>
    ///   <see cref="RfcSecurityData"/> is an abstract type and neither this type or its concrete derivations will be
    ///   exposed to application code per se. They will be used internally for passing the authentication and security
    ///   data to the native layer.
    ///   </para>
    ///   <para>
    ///   The present hierarchy allows for a true polymorphic handling of authentication and authorization data
    ///   resulting in higher efficiency and better design.
    ///   </para>
    /// </summary>
    public class RfcSecurityData
    {
        /// <summary>
        /// Fixed at construction. Each subclass passes the type that matches the properties it
        /// overrides.
        /// </summary>
        private readonly RfcAuthorizationType type;

        internal RfcSecurityData(RfcAuthorizationType type)
        {
            this.type = type;
        }

        /// <summary>
        /// <para>
        /// Property indicates the type of authentication used in the <see cref="RfcSecurityData"/> instance.
        /// </para>
        /// </summary>
        /// <value><see cref="RfcAuthorizationType"/>.</value>
        public RfcAuthorizationType Type
        {
            get { return type; }
        }

        /// <summary>
        /// <para>
        /// Property returns the user part of the <see cref="RfcSecurityData"/> instance.
        /// Evaluate property <see cref="Type"/> of this instance before using this 
        /// property and make sure the authentication type is <see cref="RfcAuthorizationType.PLAIN"/>.
        /// </para>
        /// </summary>
        /// <value>System.String: The user name that can be used for logon.</value>
        public virtual string UserName 
        {
            // Base implementations return null. Only the subclass matching Type overrides the
            // relevant properties, so callers must check Type first.
            get { return null; }
        }

        /// <summary>
        /// <para>
        /// Property returns the password part of the <see cref="RfcSecurityData"/> instance.
        /// Evaluate property <see cref="Type"/> of this instance before using this 
        /// property and make sure the authentication type is <see cref="RfcAuthorizationType.PLAIN"/>.
        /// </para>
        /// </summary>
        /// <value>System.String: The password that can be used for logon.</value>
        public virtual string Password 
        {
            get { return null; }
        }

        /// <summary>
        /// <para>
        /// Property returns the logon ticket part of the <see cref="RfcSecurityData"/> instance.
        /// Evaluate property <see cref="Type"/> of this instance before using this 
        /// property and make sure the authentication type is <see cref="RfcAuthorizationType.TICKET"/>
        /// or <see cref="RfcAuthorizationType.TICKET_PLUS_SNC"/>.
        /// </para>
        /// </summary>
        /// <value>System.String: The logon ticket that can be used for logon.</value>
        public virtual string Ticket
        {
            get { return null; }
        }

        /// <summary>
        /// <para>
        /// Property returns the SNC partner name part of the <see cref="RfcSecurityData"/> instance.
        /// Evaluate property <see cref="Type"/> of this instance before using this 
        /// property and make sure the authentication type is <see cref="RfcAuthorizationType.SNC"/>
        /// or <see cref="RfcAuthorizationType.TICKET_PLUS_SNC"/>.
        /// </para>
        /// <para>
        /// The SNC partner name identifies the back end system for SNC purposes and has
        /// similar purpose on the connector's side.
        /// </para>
        /// <para>
        /// Similar to a TLS client who must know the server on whose behalf he
        /// initiates communication, SNC uses the partner name. The name
        /// shall provide sufficient information to identify a peer. In regular TLS the
        /// peer name is the host name part of the server's URL.
        /// </para>
        /// <para>
        /// The name shall be supplied in URI form, e.g., "TCP://" HostName in the
        /// RFC case e.g., "ldaps://hostname/SID".
        /// In order to ease the administration and configuration of back end systems the
        /// name may consist of wild cards.
        /// </para>
        /// </summary>
        /// <value>System.String: The SNC partner name used for logon.</value>
        public virtual string SncPartnerName 
        {
            get { return null; }
        }

        /// <summary>
        /// <para>
        /// Property that contains the SNC partner key.
        /// </para>
        /// </summary>
        /// <value>System.Byte[]: A copy of the SNC partner key used for logon.</value>
        public virtual byte[] SncPartnerKey 
        {
            get { return null; }
        }        

        /// <summary>
        /// <para>
        /// Property that returns the X509 certificate of the partner.
        /// </para>
        /// </summary>
        /// <value>X509Certificate: The certificate to be used.</value>
        public virtual X509Certificate RemoteX509Certificate
        {
            get { return null; }
        }
    }
}
