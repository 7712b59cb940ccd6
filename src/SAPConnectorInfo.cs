/*
 * Collects facts about the connector and its host once, in the static constructor, when the class
 * is first used: byte-order and float-format codes, release strings, assembly version, host name,
 * the first IPv4 and first IPv6 address, word size, platform and the name of the running program.
 * If resolving the host's addresses throws a SocketException, only a warning is logged and the
 * address fields keep their defaults.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Facts about this connector and the machine it runs on, as sent to the partner in the RFC
    /// session info and returned by RFC_SYSTEM_INFO.
    /// </summary>
    internal static class SAPConnectorInfo
    {
        internal static readonly byte IntegerFormat = (byte)(BitConverter.IsLittleEndian ? SYSINT_FORMAT.SYSINT_LITTLE_ENDIAN : SYSINT_FORMAT.SYSINT_BIG_ENDIAN);
        internal static readonly byte FloatFormat = (byte)SYSFLOAT_FORMAT.SYSFLOAT_IEEE;

        internal const string SAPRelease = "720";
        internal const string KernelRelease = "720";

        internal static readonly string Version = typeof(SAPConnectorInfo).Assembly.GetName().Version.ToString();
        internal static readonly string Host;
        internal static readonly string IpV4 = "127.0.0.1";
        internal static readonly string IpV6 = "";
        internal static readonly string HardwareID = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        internal static readonly string OperatingSystem = Environment.OSVersion.Platform.ToString();
        internal static readonly string ProgramName;

        static SAPConnectorInfo()
        {
            Host = Dns.GetHostName();
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Host))
                {
                    // IpV4 still holding the loopback default means no IPv4 address has been taken
                    // yet, so the first listed address of each family wins and later ones are
                    // skipped.
                    if (address.AddressFamily == AddressFamily.InterNetwork && IpV4 == "127.0.0.1")
                        IpV4 = address.ToString();
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6 && IpV6.Length == 0)
                        IpV6 = address.ToString();
                }
            }
            catch (SocketException ex)
            {
                RfcTrace.LogWarning("cannot resolve own host {0}: {1}", Host, ex.Message);
            }
            Assembly entry = Assembly.GetEntryAssembly();
            // GetEntryAssembly can give null, for example when called from unmanaged code, so the
            // app domain's friendly name is used instead.
            ProgramName = entry != null ? entry.GetName().Name : AppDomain.CurrentDomain.FriendlyName;
        }
    }
}
