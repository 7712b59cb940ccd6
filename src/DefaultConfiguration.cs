using System;
using System.Collections.Generic;
using System.Configuration;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// It is the configuration section that holds the destinations, one add element each.
    /// </summary>
    internal class RfcDestinationSection : ConfigurationSection
    {
        public RfcDestinationSection()
        {
        }

        [ConfigurationProperty("", IsDefaultCollection = true)]
        public RfcDestinationCollection Destinations
        {
            get { return (RfcDestinationCollection)this[""]; }
        }
    }

    /// <summary>
    /// This implementation class is not part of the public API, thus it has been declared as internal.
    /// It is the configuration section that holds the servers, one add element each.
    /// </summary>
    internal class RfcServerSection : ConfigurationSection
    {
        public RfcServerSection()
        {
        }

        [ConfigurationProperty("", IsDefaultCollection = true)]
        public RfcServerCollection Servers
        {
            get { return (RfcServerCollection)this[""]; }
        }
    }

    /// <summary>
    /// The destination configuration built from the destinations of the application's
    /// configuration file. It does not raise change events.
    /// </summary>
    internal class DefaultDestinationConfiguration : IDestinationConfiguration
    {
        private static DefaultDestinationConfiguration configuration = null;
        private readonly Dictionary<string, RfcConfigParameters> destinations = new Dictionary<string, RfcConfigParameters>();

        private DefaultDestinationConfiguration(RfcDestinationCollection destinationCollection)
        {
            foreach (RfcDestinationParameters element in destinationCollection)
            {
                destinations[element.Name] = element.GetParameters();
            }
        }

        /// <summary>
        /// The configuration created last from the configuration file, null if none was created.
        /// </summary>
        internal static DefaultDestinationConfiguration Configuration
        {
            get { return configuration; }
        }

        internal static IDestinationConfiguration Create(RfcDestinationCollection destinationCollection)
        {
            return configuration = new DefaultDestinationConfiguration(destinationCollection);
        }

        /// <summary>
        /// Returns a copy of the parameters of the destination, null for an unknown name.
        /// </summary>
        public RfcConfigParameters GetParameters(string destinationName)
        {
            RfcConfigParameters parameters;
            if (destinationName == null || !destinations.TryGetValue(destinationName, out parameters))
            {
                return null;
            }
            return new RfcConfigParameters(parameters);
        }

        public bool ChangeEventsSupported()
        {
            return false;
        }

        public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }

    /// <summary>
    /// The server configuration built from the servers of the application's configuration file.
    /// It does not raise change events.
    /// </summary>
    internal class DefaultServerConfiguration : IServerConfiguration
    {
        private static DefaultServerConfiguration configuration = null;
        private readonly Dictionary<string, RfcConfigParameters> servers = new Dictionary<string, RfcConfigParameters>();

        private DefaultServerConfiguration(RfcServerCollection serverCollection)
        {
            foreach (RfcServerParameters element in serverCollection)
            {
                servers[element.Name] = element.GetParameters();
            }
        }

        /// <summary>
        /// The configuration created last from the configuration file, null if none was created.
        /// </summary>
        internal static DefaultServerConfiguration Configuration
        {
            get { return configuration; }
        }

        internal static IServerConfiguration Create(RfcServerCollection serverCollection)
        {
            return configuration = new DefaultServerConfiguration(serverCollection);
        }

        /// <summary>
        /// Returns a copy of the parameters of the server, null for an unknown name.
        /// </summary>
        public RfcConfigParameters GetParameters(string serverName)
        {
            RfcConfigParameters parameters;
            if (serverName == null || !servers.TryGetValue(serverName, out parameters))
            {
                return null;
            }
            return new RfcConfigParameters(parameters);
        }

        public bool ChangeEventsSupported()
        {
            return false;
        }

        public event RfcServerManager.ConfigurationChangeHandler ConfigurationChanged;
    }
}
