/*
 * Bundles a TcpClient with a TcpServer, so both can be passed along together as one object.
 */
using System.Net.Sockets;

namespace SAP.Middleware.Connector
{
    internal class AsyncServerCallbackState
    {
        internal TcpServer server;
        internal TcpClient tcpClient;

        internal AsyncServerCallbackState(TcpClient tcpClient, TcpServer server)
        {
            this.tcpClient = tcpClient;
            this.server = server;
        }
    }
}
