using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Builds the chain of channel drivers for a client connection or for a socket that a server
    /// has accepted. WebSocket drivers are wrapped in a BufferedChannelDriver, because one Write
    /// of a WebSocket driver sends one frame and one Read returns one whole frame.
    /// </summary>
    internal static class RfcChannelDriverFactory
    {
        /// <summary>
        /// TLS is used unless USE_TLS is "0".
        /// </summary>
        internal static bool UseTLS(Dictionary<string, string> parameters)
        {
            string value;
            return !(parameters.TryGetValue("USE_TLS", out value) && "0".Equals(value));
        }

        internal static RfcAbstractChannelDriver CreateChannelDriver(RfcAbstractChannelDriver.RfcProgramType type, RfcConnection conn, RfcDestination destination)
        {
            RfcConfigParameters parameters = destination.AllParameters;
            switch (type)
            {
                case RfcAbstractChannelDriver.RfcProgramType.HTTPClient:
                case RfcAbstractChannelDriver.RfcProgramType.HTSPClient:
                    string wshost = parameters["WSHOST"];
                    int wsport = int.Parse(parameters["WSPORT"]);
                    bool useTLS = UseTLS(parameters);
                    X509CertificateHandlerClient certHandler = useTLS ? new X509CertificateHandlerClient(destination) : null;
                    string proxyHost;
                    TcpDriver tcpDriver;
                    if (parameters.TryGetValue("PROXY_HOST", out proxyHost) && !string.IsNullOrEmpty(proxyHost))
                    {
                        string proxyUser, proxyPasswd;
                        parameters.TryGetValue("PROXY_USER", out proxyUser);
                        parameters.TryGetValue("PROXY_PASSWD", out proxyPasswd);
                        HttpProxy proxy = new HttpProxy(wshost, wsport, proxyUser, proxyPasswd);
                        tcpDriver = new TcpDriver(proxyHost, int.Parse(parameters["PROXY_PORT"]), useTLS, proxy, conn.control, type, certHandler);
                        proxy.Driver = tcpDriver;
                    }
                    else
                    {
                        tcpDriver = new TcpDriver(wshost, wsport, useTLS, null, conn.control, type, certHandler);
                    }
                    return new BufferedChannelDriver(new WebSocketClientDriver(wshost, wsport, tcpDriver, type, conn.control), type);
                default:
                    // CpicClient; NiCpicLoopback (no WSHOST, MSHOST or ASHOST) is left to the CPIC layer
                    return new CpicDriver(conn, conn.control.cancelManager, type);
            }
        }

        /// <summary>
        /// Builds the server side of a socket accepted by a TcpServer or WebsocketServer.
        /// </summary>
        internal static RfcAbstractChannelDriver CreateWithStream(RfcAbstractChannelDriver.RfcProgramType type, RfcConnection conn, TcpClient tcpClient, bool useTLS, X509CertificateHandlerServer certHandler, RfcConfigParameters parameters)
        {
            TcpDriver tcpDriver = new TcpDriver(tcpClient, useTLS, conn.control, type, certHandler);
            return new BufferedChannelDriver(new WebSocketServerDriver(tcpDriver, type, conn, parameters), type);
        }
    }
}
