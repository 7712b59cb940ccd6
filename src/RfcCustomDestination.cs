using System;
using System.Security.Cryptography;
using System.Text;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// A copy of a destination whose logon parameters a caller may change before using it
    /// (<see cref="RfcDestination.CreateCustomDestination"/>). All other parameters are those the
    /// parent destination had when the copy was made.
    /// </summary>
    /// <remarks>
    /// Pools and sessions are keyed by <see cref="Identifier"/>, which is built from the crucial
    /// parameters (<see cref="RfcConnectionPool.CRUCIAL_PARAMETER_NAMES"/>). Custom destinations with
    /// the same logon data therefore share one pool, and a changed logon parameter leads to a pool
    /// of its own, so no connection logged on with other data is reused.
    /// </remarks>
    public class RfcCustomDestination : RfcDestination
    {
        private readonly RfcDestination parentDestination;

        internal RfcCustomDestination(string name, RfcDestination parent)
            : base(name, new RfcConfigParameters(parent.AllParameters))
        {
            parentDestination = parent;
        }

        public RfcDestination ParentDestination
        {
            get { return parentDestination; }
        }

        internal override string Identifier
        {
            get
            {
                StringBuilder id = new StringBuilder(128);
                // No lock here: pools ask for the identifier while they hold their own lock.
                foreach (string key in RfcConnectionPool.CRUCIAL_PARAMETER_NAMES)
                {
                    string value;
                    if (AllParameters.TryGetValue(key, out value))
                    {
                        // sensitive values enter the identifier only as hash
                        id.Append(key).Append('=')
                          .Append(RfcConnectionPool.HashRequired(key) ? Hash(value) : value).Append('|');
                    }
                }
                if (AllParameters.SecurePassword != null)
                {
                    id.Append("SecurePassword=").Append(AllParameters.SecurePassword.GetHashCode());
                }
                return id.ToString();
            }
        }

        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
            }
        }

        /// <summary>
        /// Sets a parameter of this destination, or removes it when value is null or empty.
        /// </summary>
        private void SetParameter(string key, string value)
        {
            if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API))
            {
                RfcTrace.WriteText("Custom destination {0}: setting {1}", Name, key);
            }
            lock (mutex)
            {
                if (string.IsNullOrEmpty(value))
                {
                    AllParameters.Remove(key);
                }
                else
                {
                    AllParameters[key] = value.Trim();
                }
                // The logon data may now belong to another user, so the first user seen is
                // forgotten (see CheckUser).
                backendUser = null;
            }
        }

        public new string User
        {
            get { return base.User; }
            set { SetParameter("USER", value); }
        }

        public new string AliasUser
        {
            get { return base.AliasUser; }
            set { SetParameter("ALIAS_USER", value); }
        }

        /// <summary>
        /// Sets the logon password. It replaces a secure password taken over from the parent.
        /// </summary>
        public string Password
        {
            set
            {
                SetParameter("PASSWD", value);
                AllParameters.SecurePassword = null;
            }
        }

        public new string Client
        {
            get { return base.Client; }
            set { SetParameter("CLIENT", value); }
        }

        public new string Language
        {
            get { return base.Language; }
            set { SetParameter("LANG", value); }
        }

        public string SAPSSO2Ticket
        {
            set { SetParameter("MYSAPSSO2", value); }
        }

        public string X509Certificate
        {
            set { SetParameter("X509CERT", value); }
        }

        public new string LogonCheck
        {
            get { return base.LogonCheck; }
            set { SetParameter("LCHECK", value); }
        }

        public new string UseSAPGui
        {
            get { return base.UseSAPGui; }
            set { SetParameter("USE_SAPGUI", value); }
        }

        public new string AbapDebug
        {
            get { return base.AbapDebug; }
            set { SetParameter("ABAP_DEBUG", value); }
        }
    }
}
