// Stand-in for the ABAP backend (a host these machines lack): starts it on the port given and waits.
using System;
using System.Threading;

namespace Backend
{
    internal static class Program
    {
        /// <summary>Usage: Backend.exe PORT [--without-metadata-get]; stop it with Ctrl+C or kill.</summary>
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Backend.exe PORT [--without-metadata-get]");
                return 2;
            }
            bool withoutMetadataGet = args.Length > 1 && args[1] == "--without-metadata-get";
            BackendStandIn.Start(port, withoutMetadataGet);
            Console.WriteLine("ABAP backend stand-in listening on ws://127.0.0.1:" + port + (withoutMetadataGet ? " (without RFC_METADATA_GET)" : ""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
