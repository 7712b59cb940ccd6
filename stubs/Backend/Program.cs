// Stand-in for the ABAP backend (a host these machines lack): starts it on the port given and waits,
// or ships a bgRFC unit to a server as the ABAP system does.
using System;
using System.Collections.Generic;
using System.Threading;
using SAP.Middleware.Connector;

namespace Backend
{
    internal static class Program
    {
        private const string Usage = "usage: Backend.exe PORT [--without-metadata-get]\n"
            + "       Backend.exe ship HOST PORT [--unit ID] [--queues Q1,Q2] DOCUMENT...";

        /// <summary>
        /// Usage: Backend.exe PORT [--without-metadata-get]; stop it with Ctrl+C or kill. Each record
        /// line (tRFC, qRFC, bgRFC, SAP GUI attach) is printed as it is made.
        /// Backend.exe ship HOST PORT [--unit ID] [--queues Q1,Q2] DOCUMENT... ships one unit with a
        /// Z_STANDIN_POST per document to the server on that WebSocket port (queued with queue names,
        /// else transactional; --unit ships that unit again) and prints the server's answer.
        /// </summary>
        private static int Main(string[] args)
        {
            int port;
            if (args.Length > 3 && args[0] == "ship" && int.TryParse(args[2], out port))
            {
                return Ship(args[1], port, args);
            }
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            bool withoutMetadataGet = args.Length > 1 && args[1] == "--without-metadata-get";
            BackendStandIn.Start(port, withoutMetadataGet).Echo = Console.Out;
            Console.WriteLine("ABAP backend stand-in listening on ws://127.0.0.1:" + port + (withoutMetadataGet ? " (without RFC_METADATA_GET)" : ""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Ship(string host, int port, string[] args)
        {
            Guid id = Guid.NewGuid();
            string[] queues = new string[0];
            var documents = new List<string>();
            for (int i = 3; i < args.Length; i++)
            {
                if (args[i] == "--unit" && i + 1 < args.Length)
                {
                    id = Guid.Parse(args[++i]);
                }
                else if (args[i] == "--queues" && i + 1 < args.Length)
                {
                    queues = args[++i].Split(',');
                }
                else
                {
                    documents.Add(args[i]);
                }
            }
            if (documents.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var unit = new RfcUnitID(id, queues.Length > 0 ? RfcUnitType.QUEUED : RfcUnitType.TRANSACTIONAL);
            string answer = UnitSender.ShipPostings(host, port, unit, queues, documents);
            Console.WriteLine(answer);
            return answer.EndsWith(" shipped") ? 0 : 1;
        }
    }
}
