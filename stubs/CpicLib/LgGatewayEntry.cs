// Stand-in for the native CPIC layer, which can't be had. This file holds one gateway of a logon
// group as the message server stand-in names it (CpicConnection.getLgGateways); a registered
// server registers on each of them.
using System;

namespace SAP.Middleware.Connector.CpicLib
{
    internal class LgGatewayEntry
    {
        internal readonly string host;
        internal readonly string service;
        internal readonly string sncName;

        internal LgGatewayEntry(string host, string service, string sncName)
        {
            this.host = host;
            this.service = service;
            this.sncName = sncName;
        }

        /// <summary>
        /// Two entries are the same gateway when host and service are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            LgGatewayEntry other = obj as LgGatewayEntry;
            return other != null && string.Equals(host, other.host) && string.Equals(service, other.service);
        }

        public override int GetHashCode()
        {
            return (host ?? "").GetHashCode() ^ (service ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return host + ":" + service;
        }
    }
}
