// Stand-in for the native CPIC layer, which can't be had. This file keeps the logon groups that
// this process used: it asks the message server stand-in (frames 'L' and 'G', see
// CpicConnection.cs) for the application servers and the gateways of a group, and on each logon
// group check finds the application servers that left a group.
using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector.CpicLib
{
    internal static class LgSynchronizer
    {
        private sealed class LogonGroup
        {
            internal string msHost;
            internal int msPort;
            internal string group;
            internal List<string> servers = new List<string>();
        }

        /// <summary>
        /// Time limit in milliseconds of a message server query.
        /// </summary>
        private static int timeout = 30000;

        /// <summary>
        /// Groups by key "MSHOST|MSSERV|GROUP", MSSERV being "sapms" + SYSID when not given.
        /// </summary>
        private static readonly Dictionary<string, LogonGroup> groups = new Dictionary<string, LogonGroup>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A message server query may last as long as a client connect, but no longer than the
        /// logon group check interval.
        /// </summary>
        internal static void SetLgTimeout()
        {
            timeout = (int)Math.Max(1000, Math.Min(RfcAbstractChannelDriver.GetClientConnectTimeout(), GeneralConfiguration.LogonGroupCheckInterval * 1000L));
        }

        /// <summary>
        /// Asks the message server for the application servers of the group in the options,
        /// remembers the group for the logon group check and returns the chosen server as
        /// { name, host, gateway service }.
        /// </summary>
        internal static string[] ChooseServer(Dictionary<string, string> options, out string key)
        {
            LogonGroup lg = MessageServer(options, out key);
            List<string[]> servers = Query(lg, CpicFrame.LogonGroup, 3);
            if (servers.Count == 0)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_NO_RETRY,
                    string.Format("message server {0}:{1} knows no application server of logon group {2}", lg.msHost, lg.msPort, lg.group),
                    RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            lock (groups)
            {
                lg.servers = servers.ConvertAll(s => s[0]);
                groups[key] = lg;
            }
            return servers[0];
        }

        /// <summary>
        /// The gateways of the logon group in the parameters of a registered server.
        /// </summary>
        internal static List<LgGatewayEntry> Gateways(Dictionary<string, string> options)
        {
            string key;
            LogonGroup lg = MessageServer(options, out key);
            List<LgGatewayEntry> gateways = Query(lg, CpicFrame.Gateways, 2).ConvertAll(s => new LgGatewayEntry(s[0], s[1], s.Length > 2 ? s[2] : null));
            if (gateways.Count == 0)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_NO_RETRY,
                    string.Format("message server {0}:{1} knows no gateway of logon group {2}", lg.msHost, lg.msPort, lg.group),
                    RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            return gateways;
        }

        internal static int Count
        {
            get { lock (groups) { return groups.Count; } }
        }

        /// <summary>
        /// Asks again for every known group; returns null when no application server left any
        /// group, else the servers that left, by group key.
        /// </summary>
        internal static Dictionary<string, List<string>> Update()
        {
            List<KeyValuePair<string, LogonGroup>> all;
            lock (groups)
            {
                all = new List<KeyValuePair<string, LogonGroup>>(groups);
            }
            Dictionary<string, List<string>> removed = null;
            foreach (KeyValuePair<string, LogonGroup> pair in all)
            {
                List<string> now;
                try
                {
                    now = Query(pair.Value, CpicFrame.LogonGroup, 3).ConvertAll(s => s[0]);
                }
                catch (RfcCommunicationException e)
                {
                    RfcTrace.LogError("Logon group {0} could not be read", e, pair.Key);
                    continue;
                }
                List<string> lost;
                lock (groups)
                {
                    lost = pair.Value.servers.FindAll(s => !now.Exists(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase)));
                    pair.Value.servers = now;
                }
                if (lost.Count > 0)
                {
                    if (removed == null)
                    {
                        removed = new Dictionary<string, List<string>>();
                    }
                    removed[pair.Key] = lost;
                }
            }
            return removed;
        }

        /// <summary>
        /// False only when the group is known and the server is no longer in it.
        /// </summary>
        internal static bool Contains(string key, string server)
        {
            lock (groups)
            {
                LogonGroup lg;
                return key == null || !groups.TryGetValue(key, out lg) || lg.servers.Exists(s => string.Equals(s, server, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal static string Dump()
        {
            StringBuilder sb = new StringBuilder();
            lock (groups)
            {
                foreach (KeyValuePair<string, LogonGroup> pair in groups)
                {
                    sb.Append(pair.Key).Append(": ").Append(string.Join(", ", pair.Value.servers.ToArray())).Append('\n');
                }
            }
            return sb.ToString();
        }

        private static LogonGroup MessageServer(Dictionary<string, string> options, out string key)
        {
            string host = CpicConnection.Option(options, "MSHOST");
            string serv = CpicConnection.Option(options, "MSSERV");
            string group = CpicConnection.Option(options, "GROUP") ?? "";
            if (string.IsNullOrEmpty(serv))
            {
                serv = "sapms" + (CpicConnection.Option(options, "R3NAME") ?? CpicConnection.Option(options, "SYSID"));
            }
            key = host + "|" + serv + "|" + group;
            return new LogonGroup { msHost = host, msPort = CpicConnection.ServicePort(serv, CpicConnection.Option(options, "SYSNR"), 3600), group = group };
        }

        /// <summary>
        /// One question to the message server; the answer has one entry a line, its fields
        /// separated by blanks.
        /// </summary>
        private static List<string[]> Query(LogonGroup lg, byte type, int minFields)
        {
            string answer = CpicConnection.Query(lg.msHost, lg.msPort, type, "GROUP=" + lg.group + "\n", timeout);
            List<string[]> result = new List<string[]>();
            foreach (string line in answer.Split('\n'))
            {
                string[] fields = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= minFields)
                {
                    result.Add(fields);
                }
            }
            return result;
        }
    }
}
