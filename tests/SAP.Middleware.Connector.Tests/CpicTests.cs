using System;
using System.Diagnostics;
using System.Threading;
using SAP.Middleware.Connector.Gateway;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// Destinations and registered servers over the CPIC layer, through the gateway stand-in.
    /// </summary>
    public class CpicTests
    {
        [RfcServerFunction(Name = "Z_CPIC_SUM")]
        private static void Sum(RfcServerContext ctx, IRfcFunction f)
        {
            f.SetValue("C", f.GetInt("A") + f.GetInt("B"));
        }

        private static RfcCustomRepository Repository(out RfcFunctionMetadata f)
        {
            f = new RfcFunctionMetadata("Z_CPIC_SUM");
            f.AddParameter(new RfcParameterMetadata("A", RfcDataType.INT4, RfcDirection.IMPORT, false));
            f.AddParameter(new RfcParameterMetadata("B", RfcDataType.INT4, RfcDirection.IMPORT, false));
            f.AddParameter(new RfcParameterMetadata("C", RfcDataType.INT4, RfcDirection.EXPORT, false));
            f.Lock();
            var repository = new RfcCustomRepository("CPIC");
            repository.AddFunctionMetadata(f);
            return repository;
        }

        /// <summary>
        /// A destination of the loopback fixture that goes through the CPIC layer instead of WebSocket.
        /// </summary>
        private static RfcDestination Cpic(Loopback lb, Action<RfcConfigParameters> target)
        {
            // Removing WSHOST, WSPORT and USE_TLS before target runs leaves the destination
            // addressed only by the keys target adds.
            return lb.Destination(p =>
            {
                p.Remove("WSHOST");
                p.Remove("WSPORT");
                p.Remove("USE_TLS");
                target(p);
            });
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 s; the final check after the loop turns a timeout into an
        /// assertion failure instead of a silent pass.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void AshostAndMessageServerDestinationsReachTheBackendThroughTheGateway()
        {
            var repository = Repository(out var metadata);
            // each destination keeps its conversation, so the backend holds two connections
            using (var lb = new Loopback(p => p["MAX_CONNECTION_COUNT"] = "2", repository, typeof(CpicTests)))
            using (var gw = GatewayStandIn.Start(0, lb.Port))
            {
                string gwPort = gw.Port.ToString();
                foreach (Action<RfcConfigParameters> target in new Action<RfcConfigParameters>[]
                {
                    p => { p["ASHOST"] = "127.0.0.1"; p["SYSNR"] = "00"; p["GWSERV"] = gwPort; },
                    p => { p["MSHOST"] = "127.0.0.1"; p["MSSERV"] = gwPort; p["GROUP"] = "PUBLIC"; },
                })
                {
                    var dest = Cpic(lb, target);
                    dest.Ping();
                    var f = metadata.CreateFunction();
                    f.SetValue("A", 40);
                    f.SetValue("B", 2);
                    f.Invoke(dest);
                    Assert.Equal(42, f.GetInt("C"));
                }

                // FreePort releases the port right away, so nothing is expected to listen there
                // and the ping should fail with a communication error.
                string nobody = Loopback.FreePort().ToString();
                var none = Cpic(lb, p => { p["ASHOST"] = "127.0.0.1"; p["SYSNR"] = "00"; p["GWSERV"] = nobody; });
                Assert.Throws<RfcCommunicationException>(() => none.Ping());
                var noGroup = Cpic(lb, p => { p["MSHOST"] = "127.0.0.1"; p["MSSERV"] = gwPort; p["GROUP"] = "NO_SUCH_GROUP"; });
                var error = Assert.Throws<RfcCommunicationException>(() => noGroup.Ping());
                Assert.Contains("knows no application server of logon group NO_SUCH_GROUP", error.Message);
            }
        }

        [Fact]
        public void RegisteredServerRunsTheHandlerForTheGatewaysCallerAndLeavesTheGatewayOnShutdown()
        {
            var repository = Repository(out var metadata);
            using (var lb = new Loopback(repository, typeof(CpicTests)))
            using (var gw = GatewayStandIn.Start(0, lb.Port))
            {
                var server = RfcServerManager.GetServer(new RfcConfigParameters
                {
                    { "NAME", "CPICREG_" + gw.Port },
                    { "GWHOST", "127.0.0.1" },
                    { "GWSERV", gw.Port.ToString() },
                    { "PROGRAM_ID", "ZCPICTEST" },
                    { "REG_COUNT", "1" },
                }, new[] { typeof(CpicTests) }, repository);
                try
                {
                    server.Start();
                    // Calls by TPNAME need the registration to have reached the gateway, so the
                    // wait covers both the Running state and the gateway's program list.
                    WaitFor(() => server.Monitor.State == RfcServerState.Running && gw.RegisteredPrograms.Contains("ZCPICTEST"));

                    // TPNAME picks the registered program the gateway should route to; ZCPICTEST
                    // and ZNOBODY go through the same gateway address.
                    Func<string, RfcDestination> program = tpname => Cpic(lb, p => { p["ASHOST"] = "127.0.0.1"; p["SYSNR"] = "00"; p["GWSERV"] = gw.Port.ToString(); p["TPNAME"] = tpname; });
                    var dest = program("ZCPICTEST");
                    // Each triple is A, B and the expected C; the second one checks a negative
                    // operand: -5 + 1000 = 995.
                    foreach (int[] abc in new[] { new[] { 40, 2, 42 }, new[] { -5, 1000, 995 } })
                    {
                        var f = metadata.CreateFunction();
                        f.SetValue("A", abc[0]);
                        f.SetValue("B", abc[1]);
                        f.Invoke(dest);
                        Assert.Equal(abc[2], f.GetInt("C"));
                    }
                    var error = Assert.Throws<RfcCommunicationException>(() => program("ZNOBODY").Ping());
                    Assert.Contains("program ZNOBODY is not registered", error.Message);
                }
                finally
                {
                    // Shutdown sits in finally so a failed assertion still removes the
                    // registration; the wait after the block checks that the gateway's list is
                    // empty.
                    server.Shutdown(true);
                }
                WaitFor(() => gw.RegisteredPrograms.Count == 0);
            }
        }
    }
}
