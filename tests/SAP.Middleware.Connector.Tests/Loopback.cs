using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Most tests register configurations or handlers with the library's static managers, and a registered
// configuration forbids hard-coded parameters: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// An RfcServer of this library on a free loopback WebSocket port (no TLS unless configured), and
    /// client destinations to it.
    /// </summary>
    internal sealed class Loopback : IDisposable
    {
        private static int instances;
        internal readonly int Port = FreePort();
        internal readonly RfcServer Server;

        internal Loopback(RfcRepository repository, params Type[] handlers)
            : this(null, repository, handlers)
        {
        }

        internal Loopback(Action<RfcConfigParameters> configure, RfcRepository repository, params Type[] handlers)
        {
            var parameters = new RfcConfigParameters
            {
                { "NAME", "SERVER" + (++instances) + "_" + Port },
                { "WSPORT", Port.ToString() },
                { "USE_TLS", "0" },
                { "CONNECTION_COUNT", "5" },
            };
            configure?.Invoke(parameters);
            Server = RfcServerManager.GetServer(parameters, handlers, repository);
            Server.Start();
        }

        internal RfcDestination Destination(Action<RfcConfigParameters> configure = null)
        {
            var parameters = new RfcConfigParameters
            {
                { "NAME", "DEST" + (++instances) + "_" + Port },
                { "WSHOST", "127.0.0.1" },
                { "WSPORT", Port.ToString() },
                { "USE_TLS", "0" },
                { "USER", "TESTER" },
                { "PASSWD", "secret" },
                { "CLIENT", "001" },
                { "LANG", "EN" },
            };
            configure?.Invoke(parameters);
            return RfcDestinationManager.GetDestination(parameters);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Shutdown(true);
        }
    }
}
