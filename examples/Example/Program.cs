// Example client: registers a destination configuration for the ABAP backend at the host and port
// given (for instance the stand-in in stubs/Backend), pings it, reads the metadata of a function
// through the destination's repository, calls the function and prints the results.
using System;
using SAP.Middleware.Connector;

namespace Example
{
    /// <summary>Hands out the logon parameters of the one destination "BACKEND".</summary>
    internal sealed class BackendConfiguration : IDestinationConfiguration
    {
        /// <summary>
        /// Host and port are kept as the strings given and are passed on unchanged as WSHOST and
        /// WSPORT; nothing checks them here, so a bad value only shows up when the destination is
        /// used.
        /// </summary>
        private readonly string host;
        private readonly string port;

        internal BackendConfiguration(string host, string port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Only the name "BACKEND" gets parameters; any other name gets null. Each call builds a
        /// new parameter set, with TLS switched off.
        /// </summary>
        public RfcConfigParameters GetParameters(string destinationName)
        {
            if (destinationName != "BACKEND")
            {
                return null;
            }
            return new RfcConfigParameters
            {
                { "NAME", destinationName },
                { "WSHOST", host },
                { "WSPORT", port },
                { "USE_TLS", "0" },
                { "SYSID", "STB" },
                { "CLIENT", "001" },
                { "USER", "EXAMPLE" },
                { "PASSWD", "secret" },
                { "LANG", "EN" },
            };
        }

        /// <summary>
        /// ConfigurationChanged is never raised by this class, which matches returning false here.
        /// </summary>
        public bool ChangeEventsSupported()
        {
            return false;
        }

        public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly two arguments are required. Exit code 2 marks a usage error, 1 a failure
            // caught below, and 0 success.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe HOST PORT");
                return 2;
            }
            var configuration = new BackendConfiguration(args[0], args[1]);
            // The configuration must be registered before GetDestination, so that the manager can
            // resolve "BACKEND".
            RfcDestinationManager.RegisterDestinationConfiguration(configuration);
            try
            {
                RfcDestination destination = RfcDestinationManager.GetDestination("BACKEND");
                // If the backend cannot be reached, Ping throws before any metadata is read, and
                // the catch turns that into exit code 1.
                destination.Ping();
                Console.WriteLine("Ping of " + args[0] + ":" + args[1] + ": ok");

                RfcFunctionMetadata metadata = destination.Repository.GetFunctionMetadata("Z_STANDIN_SCALARS");
                Console.WriteLine("Function " + metadata.Name + ":");
                for (int i = 0; i < metadata.ParameterCount; i++)
                {
                    RfcParameterMetadata parameter = metadata[i];
                    Console.WriteLine("  " + parameter.Direction + " " + parameter.Name + " " + parameter.DataType + " " + parameter.NucLength);
                }

                // Every name passed to SetValue must be a parameter in the metadata fetched above.
                // COUNTER is both set here and read back after Invoke. DAY is given as an
                // eight-digit string.
                IRfcFunction function = metadata.CreateFunction();
                function.SetValue("NUMBER1", 20);
                function.SetValue("NUMBER2", 22);
                function.SetValue("TEXT", "hello backend");
                function.SetValue("DAY", "20241231");
                function.SetValue("COUNTER", 41);
                function.Invoke(destination);
                Console.WriteLine("SUM = " + function.GetInt("SUM"));
                Console.WriteLine("UPPER = " + function.GetString("UPPER"));
                Console.WriteLine("NEXT_DAY = " + function.GetString("NEXT_DAY"));
                Console.WriteLine("COUNTER = " + function.GetInt("COUNTER"));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
            finally
            {
                // Runs on every path, including return 0 and return 1, so the registration never
                // outlives Main.
                RfcDestinationManager.UnregisterDestinationConfiguration(configuration);
            }
        }
    }
}
