/*
 * Checks that a SAP Logon landscape XML file yields destinations. The file has a service with a
 * direct server, a service reached through a message server, and one without host data. Services
 * point at the message server and the router by uuid, so the expected values show those references
 * resolved. Runner does the work in a separate AppDomain. It sets up the registry key and
 * environment variable the configuration looks for, registers the configuration, reads
 * destinations and undoes its changes. The test writes the file, creates the domain and compares
 * the returned strings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class LandscapeConfigurationTests
    {
        /// <summary>
        /// Traced through the expected values: "dev-host:05" splits into host dev-host and system
        /// number 05; GROUP's server PUBLIC becomes its logon group; its system ID PRD is the name
        /// of message server m1.
        /// </summary>
        private const string Landscape = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Landscape>
  <Services>
    <Service type=""SAPGUI"" uuid=""s1"" name=""DIRECT"" systemid=""DEV"" mode=""1"" server=""dev-host:05"" routerid=""r1"" sapcpg=""1100""/>
    <Service type=""SAPGUI"" uuid=""s2"" name=""GROUP"" mode=""0"" server=""PUBLIC"" msid=""m1""/>
    <Service type=""SAPGUI"" uuid=""s3"" name=""NOHOST"" mode=""1""/>
  </Services>
  <Messageservers>
    <Messageserver uuid=""m1"" name=""PRD"" host=""ms-host"" port=""3601"" routerid=""r1""/>
  </Messageservers>
  <Routers>
    <Router uuid=""r1"" name=""R"" router=""/H/router/S/3299""/>
  </Routers>
</Landscape>";

        // The configuration is a process singleton and its loader keeps static tables: it runs in
        // an AppDomain of its own, so that nothing of it reaches the other tests.
        public class Runner : MarshalByRefObject
        {
            public string[] Run(string file)
            {
                // Under Mono the registry is emulated; an existing SAPLogon key selects the landscape format.
                bool created = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SAP\SAPLogon") == null;
                // created records whether SAPLogon was missing, so the finally block removes the
                // SAP tree again only in that case.
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SAP\SAPLogon").Close();
                Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", file);
                // Set before Create, this value shows up as DIRECT's PoolIdleTimeout "600".
                SapLogonIniConfiguration.PoolIdleTimeout = "600";
                SapLogonIniConfiguration config = null;
                try
                {
                    config = SapLogonIniConfiguration.Create();
                    RfcDestinationManager.RegisterDestinationConfiguration(config);
                    RfcDestination direct = RfcDestinationManager.GetDestination("DIRECT");
                    RfcDestination group = RfcDestinationManager.GetDestination("GROUP");
                    // Changed only after both destinations were fetched; GROUP fetched again
                    // afterwards reports pool size "3".
                    SapLogonIniConfiguration.PoolSize = "3";
                    string error = "no exception";
                    try
                    {
                        RfcDestinationManager.GetDestination("NOHOST");
                    }
                    catch (Exception e)
                    {
                        error = e.GetType().Name;
                    }
                    // GetEntries lists DIRECT and GROUP but not NOHOST, which has no server; both
                    // destinations get the router string of Router r1.
                    return new[] { string.Join(",", config.GetEntries()),
                        direct.AppServerHost, direct.SystemNumber, direct.SystemID, direct.SAPRouter, direct.Parameters["CODEPAGE"], direct.PoolIdleTimeout,
                        group.LogonGroup, group.MessageServerHost, group.MessageServerService, group.SystemID, group.SAPRouter,
                        RfcDestinationManager.GetDestination("GROUP").PoolSize, error };
                }
                finally
                {
                    // Unregistering, clearing the variable and deleting the key run even when an
                    // assertion or lookup fails, so nothing stays registered in this domain.
                    if (config != null)
                        RfcDestinationManager.UnregisterDestinationConfiguration(config);
                    Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", null);
                    if (created)
                        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SAP");
                }
            }
        }

        [Fact]
        public void LandscapeFileGivesDestinations()
        {
            string file = Path.Combine(Path.GetTempPath(), "SAPUILandscape" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, Landscape);
            AppDomain domain = AppDomain.CreateDomain("LandscapeConfigurationTests", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(Runner).Assembly.Location),
            });
            try
            {
                // Runner derives from MarshalByRefObject, so Run executes in the other domain and
                // only its string array comes back.
                var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                Assert.Equal(new[] { "DIRECT,GROUP", "dev-host", "05", "DEV", "/H/router/S/3299", "1100", "600",
                    "PUBLIC", "ms-host", "3601", "PRD", "/H/router/S/3299", "3", "RfcInvalidParameterException" }, runner.Run(file));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }
    }
}
