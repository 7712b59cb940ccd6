/*
 * Checks that a destination's TRACE parameter switches API tracing on or off. Inside a separate
 * AppDomain whose configuration sets the trace directory, the test pings a port with no listener,
 * once with TRACE 0 and once with TRACE 1. After each ping it reads the first .trc file in that
 * directory. Level 0 must leave no file, while level 1 must log the entry into
 * RfcDestination.Ping.
 */
using System;
using System.IO;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class TracingTests
    {
        [Fact]
        public void TraceLevelOfDestinationWritesApiEntriesLevelZeroNothing()
        {
            // A fresh AppDomain: no trace level has been switched on in it before, and its trace
            // directory comes from the general settings of its configuration file.
            string[] seen = ConfigurationTests.RunWithConfigFile(@"<rfcGeneralSettings traceDir=""{dir}""/>", () =>
            {
                // The code in the new domain reads the trace directory from domain data "dir" and
                // stores both results under "result".
                string dir = (string)AppDomain.CurrentDomain.GetData("dir");
                string port = Loopback.FreePort().ToString(); // nobody listens there: Ping fails
                Func<string, string> ping = trace =>
                {
                    // NAME changes with the trace level, so each ping gets its own destination.
                    var dest = RfcDestinationManager.GetDestination(new RfcConfigParameters
                    {
                        { "NAME", "TRACE" + trace }, { "WSHOST", "127.0.0.1" }, { "WSPORT", port }, { "USE_TLS", "0" },
                        { "USER", "TESTER" }, { "PASSWD", "secret" }, { "CLIENT", "001" }, { "TRACE", trace },
                    });
                    Assert.ThrowsAny<RfcCommunicationException>(() => dest.Ping());
                    string[] files = Directory.GetFiles(dir, "*.trc");
                    if (files.Length == 0)
                    {
                        return "no file";
                    }
                    // FileShare.ReadWrite allows reading a file that the tracer may still hold
                    // open for writing.
                    using (var reader = new StreamReader(new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        return reader.ReadToEnd();
                    }
                };
                // Level 0 runs first, so any file found after it could only have come from that
                // ping.
                AppDomain.CurrentDomain.SetData("result", new[] { ping("0"), ping("1") });
            });
            Assert.Equal("no file", seen[0]);
            Assert.Contains(">> RfcDestination.Ping()", seen[1]);
        }
    }
}
