/*
 * Checks that destinations and servers declared in an application configuration file can be found
 * by name through the library's managers. RunWithConfigFile writes a configuration file into a
 * fresh temp directory. The file declares the library's three section types and then holds the
 * caller's sections. A new AppDomain reads that file, runs the delegate, and returns the string
 * array the delegate stored under "result". The test compares that array outside the domain,
 * because only the returned strings leave it.
 */
using System;
using System.IO;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Runs action in a new AppDomain whose configuration file holds the given sections, so that
        /// the configuration it loads and registers does not reach the other tests. "{dir}" in the
        /// sections stands for a new temp directory, which the action finds as
        /// AppDomain.CurrentDomain.GetData("dir"); it hands its findings back with SetData("result").
        /// </summary>
        internal static string[] RunWithConfigFile(string sections, CrossAppDomainDelegate action)
        {
            // The "N" format gives a Guid of letters and digits only, so each call gets its own
            // directory and configuration file.
            string dir = Path.Combine(Path.GetTempPath(), "rfccfg" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string configFile = Path.Combine(dir, "test.config");
            File.WriteAllText(configFile, @"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <section name=""rfcGeneralSettings"" type=""SAP.Middleware.Connector.RfcGeneralConfiguration, SAP.Middleware.Connector""/>
    <section name=""rfcDestinations"" type=""SAP.Middleware.Connector.RfcDestinationSection, SAP.Middleware.Connector""/>
    <section name=""rfcServers"" type=""SAP.Middleware.Connector.RfcServerSection, SAP.Middleware.Connector""/>
  </configSections>
" + sections.Replace("{dir}", dir) + @"
</configuration>");
            // ApplicationBase is the test assembly's folder, so the new domain can load the
            // library and this class for the callback; ConfigurationFile makes it read the file
            // just written.
            AppDomain domain = AppDomain.CreateDomain("ConfigFile", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(ConfigurationTests).Assembly.Location),
                ConfigurationFile = configFile,
            });
            try
            {
                domain.SetData("dir", dir);
                domain.DoCallBack(action);
                return (string[])domain.GetData("result");
            }
            finally
            {
                // Unloading drops whatever the domain loaded and registered; the temp directory is
                // removed even when the action throws.
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ConfigFileProvidesDestinationsAndServers()
        {
            string port = Loopback.FreePort().ToString();
            string[] seen = RunWithConfigFile(@"
  <rfcDestinations>
    <add NAME=""DEV"" WSHOST=""127.0.0.1"" WSPORT=""" + port + @""" CLIENT=""001"" USER=""TESTER"" LANG=""EN""/>
    <add NAME=""NOHOST"" CLIENT=""001"" USER=""TESTER""/>
  </rfcDestinations>
  <rfcServers>
    <add NAME=""SRV"" WSPORT=""" + port + @""" USE_TLS=""0""/>
  </rfcServers>", () =>
            {
                RfcDestination dest = RfcDestinationManager.GetDestination("DEV");
                RfcServer server = RfcServerManager.GetServer("SRV", new[] { typeof(ConfigurationTests) });
                string error = "no exception";
                try
                {
                    // NOHOST has no WSHOST or WSPORT, so asking for it is expected to fail; the
                    // exception's type name is recorded instead of letting it end the callback.
                    RfcDestinationManager.GetDestination("NOHOST");
                }
                catch (Exception e)
                {
                    error = e.GetType().Name;
                }
                // Plain strings are copied out so the result can be handed back through SetData to
                // the calling domain.
                AppDomain.CurrentDomain.SetData("result", new[] { dest.Name, dest.Client, dest.User,
                    dest.Parameters["WSPORT"], server.Name, server.Parameters["WSPORT"], error });
            });
            Assert.Equal(new[] { "DEV", "001", "TESTER", port, "SRV", port, "RfcConfigurationException" }, seen);
        }
    }
}
