using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Access control of a server: the partner systems (SYS_IDS) and SNC partners
    /// (SNC_PARTNER_NAMES) that may call it. An empty list admits every partner.
    /// </summary>
    internal class RfcAccessInfo
    {
        // SYS_IDS is a list of system IDs separated by ',' or ';'. SNC names may contain commas
        // and blanks themselves, so SNC_PARTNER_NAMES is separated by ';' only.
        private static readonly char[] SYS_ID_SEPARATORS = { ',', ';', ' ' };
        private static readonly char[] SNC_NAME_SEPARATORS = { ';' };

        private List<string> admittedSystems = new List<string>();
        private List<byte[]> admittedSncPartners = new List<byte[]>();

        internal RfcAccessInfo()
        {
        }

        internal RfcAccessInfo(RfcAccessInfo other)
        {
            admittedSystems = new List<string>(other.admittedSystems);
            admittedSncPartners = new List<byte[]>(other.admittedSncPartners);
        }

        internal void SetupAdmittedSystems(RfcConfigParameters parameters)
        {
            List<string> systems = new List<string>();
            string value;
            if (parameters.TryGetValue(RfcConfigParameters.SYS_IDS, out value) && value != null)
            {
                foreach (string sysId in value.Split(SYS_ID_SEPARATORS, StringSplitOptions.RemoveEmptyEntries))
                {
                    systems.Add(sysId.Trim().ToUpperInvariant());
                }
            }
            // replaced as a whole, so a reader never sees a half-built list
            admittedSystems = systems;
            if (systems.Count > 0 && RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_API))
            {
                RfcTrace.WriteText("Admitted systems: {0}", string.Join(";", systems.ToArray()));
            }
        }

        internal void SetupAdmittedSncPartners(RfcConfigParameters parameters)
        {
            List<byte[]> partners = new List<byte[]>();
            string value;
            if (parameters.TryGetValue(RfcConfigParameters.SNC_PARTNER_NAMES, out value) && value != null)
            {
                foreach (string sncName in value.Split(SNC_NAME_SEPARATORS, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = sncName.Trim();
                    if (name.Length > 0)
                    {
                        partners.Add(Encoding.UTF8.GetBytes(name));
                    }
                }
            }
            admittedSncPartners = partners;
            if (partners.Count > 0 && RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_API))
            {
                RfcTrace.WriteText("Admitted SNC partners: {0}", value);
            }
        }

        /// <summary>
        /// True if no SYS_IDS are configured or sysId is one of them.
        /// </summary>
        internal bool AdmittedSystem(string sysId)
        {
            List<string> systems = admittedSystems;
            if (systems.Count == 0)
            {
                return true;
            }
            return sysId != null && systems.Contains(sysId.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// True if no SNC_PARTNER_NAMES are configured or the partner's SNC key is the key of one
        /// of them. The key of a configured name is its UTF-8 form.
        /// </summary>
        internal bool IsSncPartnerAdmitted(byte[] sncPartnerKey)
        {
            List<byte[]> partners = admittedSncPartners;
            if (partners.Count == 0)
            {
                return true;
            }
            if (sncPartnerKey == null)
            {
                return false;
            }
            foreach (byte[] key in partners)
            {
                if (key.Length == sncPartnerKey.Length)
                {
                    int i = 0;
                    while (i < key.Length && key[i] == sncPartnerKey[i])
                    {
                        i++;
                    }
                    if (i == key.Length)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
