/*
 * Checks what the connection, server and repository monitors report while a call is held inside
 * its handler, and after it returns. Hold signals entered and then waits on release. This gives
 * the test a moment when one client connection and one server connection both carry Z_HOLD.
 * Setting release in finally lets the call finish. Afterwards the counts show the client
 * connection back in the pool, and the repository registered under the destination's SYSID.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// The monitors report the connections, servers and repositories in use, while a call is
    /// running and after it.
    /// </summary>
    public class MonitorTests
    {
        private static readonly ManualResetEventSlim entered = new ManualResetEventSlim();
        private static readonly ManualResetEventSlim release = new ManualResetEventSlim();

        [RfcServerFunction(Name = "Z_HOLD")]
        private static void Hold(RfcServerContext ctx, IRfcFunction f)
        {
            entered.Set();
            // The 10 s timeout ends the handler even if the test never sets release.
            release.Wait(10000);
        }

        [Fact]
        public void MonitorsReportConnectionsServersAndRepositoriesInUse()
        {
            // Both events are static, so they are reset before the call starts.
            entered.Reset();
            release.Reset();
            var metadata = new RfcFunctionMetadata("Z_HOLD");
            metadata.Lock();
            var repository = new RfcCustomRepository("MONITOR");
            repository.AddFunctionMetadata(metadata);
            // Taken one second early so that a LastActivityTimestamp from nearly the same moment
            // still satisfies the >= check.
            DateTime start = DateTime.Now.AddSeconds(-1);
            using (var lb = new Loopback(repository, typeof(MonitorTests)))
            {
                var dest = lb.Destination(p => p["SYSID"] = "MONTEST");
                // The call runs on another thread because Invoke blocks until Hold returns.
                var call = Task.Run(() => metadata.CreateFunction().Invoke(dest));
                try
                {
                    Assert.True(entered.Wait(10000));
                    var data = RfcConnectionMonitor.GetConnectionsData();
                    // The client entry is found by destination name and the server entry by server
                    // name; Single fails if either appears more than once.
                    var client = Assert.Single(data, d => d.GroupName == dest.Name);
                    Assert.Equal("client", client.ConnectionType);
                    Assert.Equal("Z_HOLD", client.FunctionModuleName);
                    Assert.Equal(RfcConnectionData.ConnectionStates.ACTIVE, client.CurrentState);
                    var served = Assert.Single(data, d => d.GroupName == lb.Server.Name);
                    Assert.Equal("server", served.ConnectionType);
                    Assert.Equal("Z_HOLD", served.FunctionModuleName);

                    var server = Assert.Single(RfcServerManager.ServerMonitors, m => m.ServerName == lb.Server.Name);
                    Assert.Same(lb.Server.Monitor, server);
                    Assert.Equal(1, server.UsedConnectionCount);
                    Assert.Equal("Z_HOLD", Assert.Single(server.GetConnectionsData()).FunctionModuleName);
                    Assert.Equal(1, dest.Monitor.UsedConnectionCount);
                    Assert.Equal(0, dest.Monitor.PooledConnectionCount);
                }
                finally
                {
                    release.Set();
                    Assert.True(call.Wait(10000));
                }
                // After the call the connection is pooled rather than closed: used 0, pooled 1,
                // peak 1.
                Assert.Equal(0, dest.Monitor.UsedConnectionCount);
                Assert.Equal(1, dest.Monitor.PooledConnectionCount);
                Assert.Equal(1, dest.Monitor.MaxUsedCount);
                Assert.True(dest.Monitor.LastActivityTimestamp >= start);
                Assert.Equal(1, lb.Server.Monitor.MaxUsedConnectionCount);
                Assert.Equal(0, lb.Server.Monitor.UsedConnectionCount);

                // The repository of a destination is registered under the system ID.
                Assert.Same(dest.Repository, RfcRepositoryMonitor.GetRepositoryByName("MONTEST"));
                var monitor = RfcRepositoryMonitor.RepositoryMonitors.Single(m => m.RepositoryName == "MONTEST");
                Assert.Same(monitor, RfcRepositoryMonitor.GetMonitorByName("MONTEST"));
                Assert.Equal(new[] { dest.Name }, monitor.DestinationIDs);
                Assert.Equal(0, monitor.FunctionMetadataCount);
                // Mistake: a repository name that does not exist.
                Assert.Null(RfcRepositoryMonitor.GetMonitorByName("NO_SUCH_REPOSITORY"));
            }
        }
    }
}
