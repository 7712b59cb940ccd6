/*
 * Keeps the attributes of one connection in internal fields that only code inside the assembly
 * assigns. Each public property returns its field unchanged, and ToString joins all fields into
 * one space-separated line of Name=value pairs.
 */
using System;
using System.Text;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Attributes of a connection and of the partner system it is logged on to. The fields are
    /// filled inside the connector from the partner's logon reply (RfcConnection.SetAttributeValues)
    /// and exposed to callers only through getters.
    /// </summary>
    public class RfcSystemAttributes
    {
        /// <summary>
        /// The string fields stay null until assigned, and their properties then return null.
        /// </summary>
        internal string sysID;
        internal string client;
        internal string user;
        internal string language;
        internal string isoLanguage;
        internal string partnerHost;
        internal string sysNr;
        /// <summary>
        /// Both code pages read 0 if never set, while partnerReleaseNumber starts at -1.
        /// </summary>
        internal int codePage;
        internal int partnerCodePage;
        internal string kernelRelease;
        internal string partnerRelease;
        /// <summary>
        /// Three digit release number of the partner (for example 702), -1 if unknown.
        /// </summary>
        internal int partnerReleaseNumber = -1;
        internal string release;
        internal string ownHost;
        internal string destination;

        /// <summary>
        /// Being internal, like the fields, this constructor lets no code outside the assembly
        /// create or fill an instance.
        /// </summary>
        internal RfcSystemAttributes()
        {
        }

        public string SystemID
        {
            get { return sysID; }
        }

        public string Client
        {
            get { return client; }
        }

        public string User
        {
            get { return user; }
        }

        public string Language
        {
            get { return language; }
        }

        public string ISOLanguage
        {
            get { return isoLanguage; }
        }

        public string PartnerHost
        {
            get { return partnerHost; }
        }

        public string SystemNumber
        {
            get { return sysNr; }
        }

        public int CodePage
        {
            get { return codePage; }
        }

        public int PartnerCodePage
        {
            get { return partnerCodePage; }
        }

        public string KernelRelease
        {
            get { return kernelRelease; }
        }

        public string PartnerRelease
        {
            get { return partnerRelease; }
        }

        /// <summary>
        /// Test for -1 before comparing releases, because -1 is below any real release number such
        /// as 702.
        /// </summary>
        public int PartnerReleaseNumber
        {
            get { return partnerReleaseNumber; }
        }

        public string Release
        {
            get { return release; }
        }

        public string OwnHost
        {
            get { return ownHost; }
        }

        public string Destination
        {
            get { return destination; }
        }

        public override string ToString()
        {
            // 256 is only the starting capacity; the builder grows for longer values, so nothing
            // is cut off.
            StringBuilder sb = new StringBuilder(256);
            // A null string field appends nothing, so it shows as "Name=" followed by the next
            // pair, for example " OwnHost= Destination=". An unknown release number prints as -1.
            sb.Append("SystemID=").Append(sysID)
              .Append(" Client=").Append(client)
              .Append(" User=").Append(user)
              .Append(" Language=").Append(language)
              .Append(" ISOLanguage=").Append(isoLanguage)
              .Append(" PartnerHost=").Append(partnerHost)
              .Append(" SystemNumber=").Append(sysNr)
              .Append(" CodePage=").Append(codePage)
              .Append(" PartnerCodePage=").Append(partnerCodePage)
              .Append(" KernelRelease=").Append(kernelRelease)
              .Append(" PartnerRelease=").Append(partnerRelease)
              .Append(" PartnerReleaseNumber=").Append(partnerReleaseNumber)
              .Append(" Release=").Append(release)
              .Append(" OwnHost=").Append(ownHost)
              .Append(" Destination=").Append(destination);
            return sb.ToString();
        }
    }
}
