// Stand-in for the gateway and the message server of an ABAP system, which are hosts these
// machines lack. Usage: Gateway <port> <backend WebSocket RFC port> [<backend host>]
using System;
using System.Threading;

namespace SAP.Middleware.Connector.Gateway
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port, backendWsPort;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || !int.TryParse(args[1], out backendWsPort))
            {
                Console.Error.WriteLine("usage: Gateway <port> <backend WebSocket RFC port> [<backend host>]");
                return 2;
            }
            using (GatewayStandIn gateway = GatewayStandIn.Start(port, backendWsPort, args.Length > 2 ? args[2] : "127.0.0.1"))
            {
                Console.WriteLine("gateway and message server stand-in on 127.0.0.1:{0}, backend ws://{1}:{2}/sap/bc/rfc", gateway.Port, args.Length > 2 ? args[2] : "127.0.0.1", backendWsPort);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
