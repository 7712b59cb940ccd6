using System;
using System.Collections.Generic;
using System.Reflection;
using SAP.Middleware.Connector;


namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Registers <see cref="RfcServer"/>s based on <see cref="IServerConfiguration"/>s
    /// and instantiates them on demand.
    /// </summary>
    public class RfcServerManager
    {

        /// <summary>
        /// At most one configuration is active. It is either one registered by the application or
        /// the default built from a server collection, which loadedFromParameterFile marks.
        /// </summary>
        private static IServerConfiguration configuration = null;
        /// <summary>
        /// Keyed by server name. Every read-modify-write in this class takes lock(servers).
        /// </summary>
        internal static Dictionary<string, RfcServer> servers = new Dictionary<string, RfcServer>();
        /// <summary>
        /// When true, a call to RegisterServerConfiguration may still replace the current
        /// configuration instead of being rejected.
        /// </summary>
        private static bool loadedFromParameterFile = false;

        private RfcServerManager()
        {
        }

        static RfcServerManager()
        {
            RfcConfigParameters.Initialize(); // to make sure .NET version is defined
        }

        /// <summary>
        /// Installs the default configuration and marks it as replaceable. It neither subscribes
        /// ChangeHandler nor calls ConfigurationExchange, and it overwrites whatever configuration
        /// is currently set.
        /// </summary>
        internal static void RegisterDefaultConfiguration(RfcServerCollection serverCollection)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.MANAGEMENT))
            {
                RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), serverCollection);
            }

            try
            {
                configuration = DefaultServerConfiguration.Create(serverCollection);
                // This is set only after Create succeeds, so a failing Create leaves configuration
                // and the flag unchanged.
                loadedFromParameterFile = true;

                if (RfcUtilities.IsTraceOn(RfcTracing.MANAGEMENT))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception x)
            {
                RfcTrace.LogError(x);
                if (RfcUtilities.IsTraceOn(RfcTracing.MANAGEMENT))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), x);
                }
                throw;
            }
        }

        /// <summary>
        /// Subscribed to ConfigurationChanged only for configurations that support change events.
        /// Events are applied only to servers already obtained through GetServer.
        /// </summary>
        private static void ChangeHandler(string serverName, RfcConfigurationEventArgs args)
        {
            if (serverName == null)
            {
                throw new RfcInvalidParameterException("The server name must not be null");
            }


            RfcServer server = null;
            if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), servers);
            }
            lock (servers)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), servers);
                }
                try
                {
                    // The dictionary entry is removed under the lock. The server is shut down only
                    // after the lock is released, so the shutdown does not hold the lock.
                    if (servers.TryGetValue(serverName, out server))
                    {
                        if (args.Type == RfcConfigParameters.EventType.DELETED)
                        {
                            servers.Remove(serverName);
                        }
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }

            if (args.Type == RfcConfigParameters.EventType.DELETED)
            {
                if (server != null)
                {
                    server.Shutdown(false);
                    server.Invalidate();
                }
            }
            else // ADDED || CHANGED
            {
                // ADDED or CHANGED for a name never requested through GetServer is rejected, not
                // used to create a server.
                if (server == null)
                {
                    throw new RfcInvalidParameterException("cannot handle event " + args.Type.ToString() +
                        " for unknown server " + serverName);
                }
                // On RESTART, Update puts the replacement into servers itself.
                server = Update(server, args.ChangedParameters);
            }
        }

        /// <summary>
        /// Registers the given server configuration instance.
        /// To allow for custom definitions, the manager can have maximum one server configuration.
        /// This implies the need to admin the configured server connections centrally.
        /// </summary>
        /// <param name="config">an <see cref="IServerConfiguration"/> instance to register </param>
        /// <exception cref="RfcInvalidStateException"><paramref name="config"/> could not be registered, because
        /// a server configuration is already registered</exception>
        /// <exception cref="RfcInvalidParameterException">garbage or insufficient startup server
        /// definition arguments</exception>
        public static void RegisterServerConfiguration(IServerConfiguration config)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), config);
                }

                if (config == null)
                {
                    throw new RfcInvalidParameterException("cannot register null");
                }
                // Registering the instance that is already active does nothing.
                if (config != configuration)
                {
                    // Replacement is allowed only when nothing is set or the current configuration
                    // came from the parameter file. A second application configuration is
                    // rejected.
                    if (configuration == null || loadedFromParameterFile)
                    {
                        // configuration is assigned before the exchange. Existing servers are then
                        // matched against the new configuration, and those it does not know are
                        // shut down and removed.
                        ConfigurationExchange(configuration = config);
                        loadedFromParameterFile = false;
                        // Without change events, GetServer re-reads the parameters on every call
                        // instead.
                        if (configuration.ChangeEventsSupported())
                        {
                            configuration.ConfigurationChanged += ChangeHandler;
                        }
                    }
                    else
                    {
                        throw new RfcInvalidStateException("server configuration already registered");
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception x)
            {
                RfcTrace.LogError(x);
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), x);
                }
                throw;
            }
        }

        /// <summary>
        /// Unregisters the server configuration registered previously.
        /// Any server instances retrieved from it remain valid.
        /// </summary>
        /// <param name="config">an <see cref="IServerConfiguration"/> instance to unregister</param>
        /// <exception cref="RfcInvalidStateException"><paramref name="config"/> is not registered or could not
        /// be unregistered</exception>
        public static void UnregisterServerConfiguration(IServerConfiguration config)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), config);
                }

                if (config == null)
                {
                    throw new RfcInvalidParameterException("cannot unregister null");
                }
                if (config == configuration)
                {
                    // The handler is detached before the exchange, so no late event from the old
                    // configuration reaches ChangeHandler.
                    configuration.ConfigurationChanged -= ChangeHandler;
                    // The fallback may be null. In that case ConfigurationExchange(null) shuts
                    // down and removes every known server.
                    DefaultServerConfiguration defaultConfig = DefaultServerConfiguration.Configuration;
                    configuration = defaultConfig;
                    ConfigurationExchange(defaultConfig);
                    // With no default configuration, configuration stays null and the flag stays
                    // false.
                    if (configuration != null)
                    {
                        loadedFromParameterFile = true;
                    }
                }
                else if (configuration != null)
                {
                    throw new RfcInvalidStateException("cannot unregister the given server configuration");
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception x)
            {
                RfcTrace.LogError(x);
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), x);
                }
                throw;
            }
        }

        /// <summary>
        /// Check to see if a server configuration has been registered.
        /// </summary>
        /// <returns>true, if a configuration has been registered, otherwise false</returns>
        public static bool IsServerConfigurationRegistered()
        {
            // A configuration loaded from the parameter file does not count as registered.
            if (configuration != null && !loadedFromParameterFile)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the server instance if is known to the manager.
        /// </summary>
        /// <param name="serverName">getting servers' name</param>
        /// <returns>the found server instance or null</returns>
        public static RfcServer TryGetServer(String serverName)
        {
            // An unknown name yields null. A null name throws ArgumentNullException from
            // Dictionary.TryGetValue.
            RfcServer result;
            servers.TryGetValue(serverName, out result);
            return result;
        }
        /// <summary>
        /// Gets an instance of a registered RFC server.
        /// </summary>
        /// <param name="serverName">a unique server identifier.
        /// It is recommended if no configuration is used to specify a server name that
        /// is equal to or is a substring of the registered program ID</param>
        /// <param name="rfcFunctionHandlers">the function handlers </param>
        /// <returns>the requested server instance</returns>
        public static RfcServer GetServer(String serverName,
                         Type[] rfcFunctionHandlers)
        {
            return GetServer(serverName, rfcFunctionHandlers, null);
        }

        /// <summary>
        /// Gets an instance of a registered RFC server.
        /// </summary>
        /// <param name="serverName">a unique server identifier.
        /// It is recommended if no configuration is used to specify a server name that
        /// is equal to or is a substring of the registered program ID</param>
        /// <param name="rfcFunctionHandlers">the function handlers </param>
        /// <param name="repository">a repository to cache function metadata for faster processing. </param>
        /// <returns>the requested server instance</returns>
        /// <exception cref="RfcInvalidParameterException">no server definition found,
        /// or the server definition is invalid (missing data or wrong format),or even when no
        /// name was provided but multiple configurations are available</exception>
        public static RfcServer GetServer(String serverName,
                                          Type[] rfcFunctionHandlers,
                                          RfcRepository repository)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(),
                        serverName, RfcUtilities.ArrayToString(rfcFunctionHandlers), repository);
                }

                // Gives the parameter-file configuration a chance to load. configuration is
                // checked again right after.
                if (configuration == null)
                {
                    RfcConfigParameters.TryLoadingConfig();
                }

                if (configuration == null)
                {
                    throw new RfcInvalidStateException("No ServerConfiguration defined");
                }

                if (String.IsNullOrEmpty(serverName))
                    throw new RfcInvalidParameterException("Server name is missing");

                RfcServer server = null;
                if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                {
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), servers);
                }
                lock (servers)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), servers);
                    }
                    try
                    {
                        // For a known server, the function handlers are always replaced. The
                        // repository is replaced only when one is passed, so null keeps the
                        // current repository.
                        if (servers.TryGetValue(serverName, out server))
                        {
                            if (repository != null)
                            {
                                server.Repository = repository;
                            }
                            server.UpdateFunctionHandlers(rfcFunctionHandlers);
                            // Without change events this call is the only point where edited
                            // configuration values reach a running server. Update may return a
                            // restarted replacement.
                            if (!configuration.ChangeEventsSupported())
                            {
                                server = Update(server, configuration.GetParameters(server.Name));
                            }
                        }
                        else
                        {
                            // A configuration that does not know the name returns null, which is
                            // reported as a non-existent server.
                            RfcConfigParameters parameters = configuration.GetParameters(serverName);
                            if (parameters == null)
                            {
                                throw new RfcInvalidParameterException("Server " + serverName + " does not exist");
                            }
                            server = RfcServerFactory.CreateServerInstance(
                                parameters, serverName, rfcFunctionHandlers, repository);

                            // The server is stored under the name it reports.
                            servers[server.Name] = server;
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), server.ToString());
                }
                return server;
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Gets an instance of an unregistered RFC server.
        /// </summary>
        /// <param name="parameters">the configration parameters. The parameter NAME must be provided.
        /// No other <see cref="IServerConfiguration"/> must be registered.</param>
        /// <param name="rfcFunctionHandlers">the function handlers </param>
        /// <returns>the requested server instance</returns>
        public static RfcServer GetServer(RfcConfigParameters parameters,
                         Type[] rfcFunctionHandlers)
        {
            return GetServer(parameters, rfcFunctionHandlers, null);
        }

        /// <summary>
        /// Gets an instance of an unregistered RFC server.
        /// </summary>
        /// <param name="parameters">the configration parameters. The parameter NAME must be provided.
        /// No other <see cref="IServerConfiguration"/> must be registered.</param>
        /// <param name="rfcFunctionHandlers">the function handlers </param>
        /// <param name="repository">a repository to cache function metadata for faster processing. </param>
        /// <returns>the requested server instance</returns>
        public static RfcServer GetServer(RfcConfigParameters parameters,
                                          Type[] rfcFunctionHandlers,
                                          RfcRepository repository)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(),
                        parameters, RfcUtilities.ArrayToString(rfcFunctionHandlers), repository);
                }

                // Hard-coded parameters are refused whenever any configuration is set, including
                // one loaded only from the parameter file.
                if (configuration != null)
                {
                    throw new RfcInvalidStateException("Hard-coded logon parameters not allowed when using a ServerConfiguration");
                }

                String name;
                // The NAME value is the dictionary key. A later call with the same NAME reuses the
                // same server.
                if (parameters == null || !parameters.TryGetValue("NAME", out name))
                {
                    throw new RfcInvalidParameterException("No server alias provided. Specify the parameter NAME.");
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                {
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), servers);
                }
                RfcServer server;
                lock (servers)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), servers);
                    }
                    try
                    {
                        if (servers.TryGetValue(name, out server))
                        {
                            if (repository != null)
                            {
                                server.Repository = repository;
                            }
                            server.UpdateFunctionHandlers(rfcFunctionHandlers);
                            // The complete parameter set is passed each time, so repeating the
                            // call with different values can restart the server.
                            server = Update(server, parameters);
                        }
                        else
                        {
                            server = RfcServerFactory.CreateServerInstance(
                                parameters, name, rfcFunctionHandlers, repository);
                            servers[name] = server;
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), server.ToString());
                }
                return server;
            }
            catch (Exception x)
            {
                RfcTrace.LogError(x);
                if (RfcUtilities.IsTraceOn(RfcTracing.BASIC))
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), x);
                }
                throw;
            }
        }

        /// <summary>
        /// Gets read-only information about all available servers
        /// </summary>
        public static List<RfcServerMonitor> ServerMonitors
        {
            get
            {
                // This is a new list, but each monitor reads live values from its server.
                List<RfcServerMonitor> monitors = new List<RfcServerMonitor>(servers.Count);
                foreach (RfcServer server in servers.Values)
                {
                    monitors.Add(server.Monitor);
                }
                return monitors;
            }
        }

        /// <summary>
        /// Applies changed parameters to a server. Depending on the server's reaction the server
        /// is either modified in place or replaced by a restarted instance.
        /// </summary>
        private static RfcServer Update(RfcServer server, RfcConfigParameters changedParameters)
        {
            if (server.State != RfcServerState.Invalid)
            {
                RfcConfigParameters parameters = new RfcConfigParameters(changedParameters);
                // The server decides whether the parameters need a restart, an in-place
                // modification, or nothing.
                RfcServer.ReactionType reaction = server.Reaction(parameters);
                if (reaction == RfcServer.ReactionType.RESTART)
                {
                    // The state is captured before Shutdown, so the restart decision uses the
                    // state the server had before the update.
                    RfcServerState oldState = server.State;
                    server.Shutdown(false);
                    server.Invalidate();
                    // The class of the new server is chosen from changedParameters. A WSPORT or
                    // TCPPORT entry there decides whether it becomes a Websocket, TCP or CPIC
                    // server.
                    RfcServer newServer = RfcServerFactory.CreateServerInstanceFromExisting(server, changedParameters);
                    newServer.UpdateConfigParameters(parameters);
                    // This replaces the old entry, so later lookups return the new instance. The
                    // caller's old reference stays invalidated.
                    lock (servers)
                    {
                        servers[newServer.Name] = newServer;
                    }
                    // Only servers that were starting, running or broken are started again.
                    // Stopped servers stay stopped.
                    if (oldState == RfcServerState.Starting || oldState == RfcServerState.Running
                        || oldState == RfcServerState.Broken)
                    {
                        newServer.Start();
                    }
                    return newServer;
                }
                // Any other reaction leaves the server untouched.
                if (reaction == RfcServer.ReactionType.MODIFY)
                {
                    server.UpdateConfigParameters(parameters);
                }
            }
            return server;
        }

        /// <summary>
        /// Brings the known servers in line with a newly registered configuration.
        /// Servers unknown to the new configuration are shut down and removed.
        /// </summary>
        private static void ConfigurationExchange(IServerConfiguration newCfg)
        {
            // The loop iterates a snapshot, so servers can be removed from the dictionary during
            // the loop.
            foreach (RfcServer server in GetServerList())
            {
                RfcConfigParameters parameters;
                try
                {
                    // A null configuration, or one that throws for this name, is treated as not
                    // knowing the server.
                    parameters = newCfg == null ? null : newCfg.GetParameters(server.Name);
                }
                catch (Exception)
                {
                    parameters = null;
                }

                if (parameters == null)
                {
                    // The shutdown happens outside the lock. Only the removal itself takes it.
                    server.Shutdown(false);
                    server.Invalidate();
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), servers);
                    }
                    lock (servers)
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                        {
                            RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), servers);
                        }
                        try
                        {
                            servers.Remove(server.Name);
                        }
                        finally
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                            {
                                RfcTrace.EndLockingEntry();
                            }
                        }
                    }
                }
                else
                {
                    // Update may swap the dictionary entry for a restarted instance.
                    Update(server, parameters);
                }
            }
        }

        /// <summary>
        /// Gets a snapshot of all known servers.
        /// </summary>
        internal static List<RfcServer> GetServerList()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
            {
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), servers);
            }
            lock (servers)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                {
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), servers);
                }
                try
                {
                    // The copy is made under the lock, so callers can enumerate it while servers
                    // changes.
                    return new List<RfcServer>(servers.Values);
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.HIGH))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// A delegate for processing changed server configurations.
        /// </summary>
        public delegate void ConfigurationChangeHandler(string serverName, RfcConfigurationEventArgs args);

        /// <summary>
        /// Creates an <see cref="RfcServer"/> instance via a factory method.
        /// Depending on the parameters it is an <see cref="CpicServer"/>,
        /// a <see cref="TcpServer"/> or a <see cref="WebsocketServer"/>.
        /// </summary>
        internal class RfcServerFactory
        {
            public static RfcServer CreateServerInstance(RfcConfigParameters parameters,
                  string serverName, Type[] rfcFunctionHandlers, RfcRepository repository)
            {
                RfcServer server;
                string parameterText;

                // WSPORT takes precedence over TCPPORT. An empty value counts as absent. With
                // neither port set, a CPIC server is created.
                if (parameters.TryGetValue("WSPORT", out parameterText)
                    && parameterText.Length > 0)
                {
                    server = new WebsocketServer(serverName, parameters,
                        rfcFunctionHandlers, repository);
                }
                else if (parameters.TryGetValue("TCPPORT", out parameterText)
                    && parameterText.Length > 0)
                {
                    server = new TcpServer(serverName, parameters,
                        rfcFunctionHandlers, repository);
                }
                else
                {
                    server = new CpicServer(serverName, parameters,
                        rfcFunctionHandlers, repository);
                }
                return server;
            }

            public static RfcServer CreateServerInstanceFromExisting(RfcServer oldServer,
                RfcConfigParameters parameters)
            {
                RfcServer server;
                string parameterText;

                // This uses the same precedence as CreateServerInstance. The new instance is built
                // from the old server rather than from the parameters.
                if (parameters.TryGetValue("WSPORT", out parameterText)
                    && parameterText.Length > 0)
                {
                    server = new WebsocketServer(oldServer);
                }
                else if (parameters.TryGetValue("TCPPORT", out parameterText)
                    && parameterText.Length > 0)
                {
                    server = new TcpServer(oldServer);
                }
                else
                {
                    server = new CpicServer(oldServer);
                }
                return server;
            }
        }
    }
}
