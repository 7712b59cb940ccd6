using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace SAP.Middleware.Connector {

    /// <summary>
    ///   <para>A <c>RfcDestinationManager</c> (RDM) builds the central point for
    ///   SAP .NET Connector applications to access any type of SAP backend system.
    ///   As an application you don't need to instantiate any objects of this
    ///   class. The RDM contains a single destination configuration which provides
    ///   a mapping of destination names, used to submit calls, to connection
    ///   parameters. If no destination configuration has been registered, the RDM
    ///   tries to load a configuration on demand.</para>
    ///   <note type="implement">Use the API methods
    ///   <see cref="RegisterDestinationConfiguration" >RegisterDestinationConfiguration</see> and
    ///   <see cref="UnregisterDestinationConfiguration" >UnregisterDestinationConfiguration</see>
    ///   to exchange the destination configuration. Cached destinations adapt to
    ///   configuration changes. If the configuration of a destination that has been
    ///   used to submit calls is being removed then the destination is shut down.</note>
    /// </summary>
    public class RfcDestinationManager {
        private static IDestinationConfiguration configuration = null;
        /// <summary>
        /// The dictionary is also the lock for configuration and loadedFromParameterFile. Every
        /// read or write of these three fields goes through it.
        /// </summary>
        private static readonly Dictionary<String, RfcDestination> destinations =
                new Dictionary<String, RfcDestination>();
        private static Boolean loadedFromParameterFile = false;

        /// <summary>
        /// All members are static, so no instances are created.
        /// </summary>
        private RfcDestinationManager() {
        }

        /// <summary>
        /// The static constructor runs once, before the first use of the class, so the exit hook is
        /// attached only once per application domain.
        /// </summary>
        static RfcDestinationManager() {
            // initialize the parameter help
            RfcConfigParameters.Initialize();
            AppDomain ad = AppDomain.CurrentDomain;

            // install a shutdown hook to cause resource cleanup
            try {
                // ProcessExit can be refused under partial trust. In that case the failure is only
                // logged, and no cleanup runs at exit.
                ad.ProcessExit += ShutdownHook;
                if(RfcTrace.DefaultTraceLevel > 0)
                    RfcTrace.WriteText("Shutdown hook for domain {0} with application base {1} registered", ad.FriendlyName, ad.SetupInformation.ApplicationBase);
            }
            catch(System.Security.SecurityException s) {
                RfcTrace.LogError(String.Format("Failed to register shutdown hook for domain {0} with application base {1}",
                                                ad.FriendlyName, ad.SetupInformation.ApplicationBase),
                                  s);
            }
        }

        /**
         * Cleanup connections and resources due to process exit.
         */
        private static void ShutdownHook(Object sender, EventArgs args) {
            if(RfcTrace.DefaultTraceLevel > 0)
               RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), sender, args);
            try {
                // Destinations returns a snapshot, so RemoveFromCache can change the dictionary
                // during this loop. Calls in progress are aborted because the process is exiting.
                foreach(RfcDestination d in Destinations) {
                    d.MarkDeleted();
                    RemoveFromCache(d, true);
                }
                if(RfcTrace.DefaultTraceLevel > 0)
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch(Exception e) {
                RfcTrace.LogError("destination cleanup due to process exit incurred an error", e);
                if(RfcTrace.DefaultTraceLevel > 0)
                  RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
            }
        }//ShutdownHook

        // Can be used internally to hand over a destination configuration obtained from a
        // configuration, e.g. for client applications.
        internal static void RegisterDefaultConfiguration(RfcDestinationCollection destCollection) {
          if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
              RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), destCollection);
          try {
            if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                // Marking the configuration as file-loaded lets RegisterDestinationConfiguration
                // replace it, and IsDestinationConfigurationRegistered reports false for it. No
                // change handler is attached, and cached destinations are not exchanged here.
                configuration = DefaultDestinationConfiguration.Create(destCollection);
                loadedFromParameterFile = true;
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
            }

            if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
               RfcTrace.EndApi(MethodBase.GetCurrentMethod());
          }
          catch(Exception e) {
              RfcTrace.LogError(e);
              if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
              throw;
          }
        }

        // The delegate for destination configuration change events
        public delegate void ConfigurationChangeHandler(String destinationName, RfcConfigurationEventArgs args);

        /// <summary>The currently managed destinations.</summary>
        /// <value>A list of the destinations currently managed by the RDM.</value>
        internal static List<RfcDestination> Destinations {
            get {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
                List<RfcDestination> cachedDestinations;
                lock(destinations) {
                    if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                      RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
                    // create a copy of the cached destinations since they may be removed concurrently
                    cachedDestinations = new List<RfcDestination>(destinations.Count);
                    // Null entries are skipped, so callers iterate only over live destinations.
                    foreach(RfcDestination d in destinations.Values) {
                        // destination maybe null if another thread has started evicting it
                        if(d != null)
                            cachedDestinations.Add(d);
                    }
                    if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                      RfcTrace.EndLockingEntry();
                }
                return cachedDestinations;
            }
        }

        // Internal method called by destination configuration event.
        private static void ChangeHandler(String destinationName, RfcConfigurationEventArgs args) {
            if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
              RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), destinationName, args);
            try {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
                RfcDestination cachedDest = null;
                lock(destinations) {
                    if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                      RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
                    try {
                        // Only cached destinations react to events; events for names never
                        // requested are ignored. A deletion is handled under the lock. Any other
                        // change is applied after the lock is released.
                        if(destinations.TryGetValue(destinationName, out cachedDest)) {
                            if(args.Type == RfcConfigParameters.EventType.DELETED) {
                                cachedDest.MarkDeleted();
                                RemoveFromCache(cachedDest);
                                cachedDest = null;
                            }
                        }
                    }
                    finally {
                        if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                          RfcTrace.EndLockingEntry();
                    }
                }
                // cachedDest is non-null here only for a cached destination whose event was not a
                // deletion.
                if(cachedDest != null) {
                    cachedDest.UpdateOrRemove(args.ChangedParameters, true);
                }
                if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
                  RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            } catch(Exception e) {
                RfcTrace.LogError(e);
                if(RfcUtilities.IsTraceOn(RfcTracing.RFC))
                  RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }//ChangeHandler

        /// <summary>
        /// A null destination is ignored. Calls in progress are not aborted.
        /// </summary>
        internal static void DiscardDestination(RfcDestination destination) {
          if(destination != null) {
            destination.MarkDeleted();
            RemoveFromCache(destination, false);
          }
        }

        /// <summary>
        /// The name is removed and the pool is marked under the lock, so no new lookup can return
        /// this destination. Shutdown and the repository reset follow. Callers that already hold
        /// the lock, such as ChangeHandler, keep holding it while these run. Only the shutdown hook
        /// passes true for abortFctCalls.
        /// </summary>
        internal static void RemoveFromCache(RfcDestination cachedDestination, Boolean abortFctCalls=false) {
          if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              destinations.Remove(cachedDestination.Name);
              RfcConnectionPool.MarkForShutdown(cachedDestination);
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.EndLockingEntry();
            }
            cachedDestination.Shutdown(abortFctCalls);
            // clear the repository to avoid invalid repository caches being used for non-reusable connections
            cachedDestination.ResetRepository();
        }//RemoveFromCache

        internal static List<RfcDestinationMonitor> ListDestinationMonitors() {
          if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                List<RfcDestinationMonitor> result = new List<RfcDestinationMonitor>(destinations.Count);
                foreach(RfcDestination d in destinations.Values)
                    result.Add(d.Monitor);
                return result;
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
          }
        }

        /// <summary>
        /// Callers already hold the destinations lock. Monitor locks are reentrant, so the lock
        /// taken here and in RemoveFromCache does not block on that same thread. A cached
        /// destination is dropped when there is no new configuration, when it is invalid, or when
        /// the lookup returns null or throws. Otherwise it is updated and its certificate store is
        /// set again.
        /// </summary>
        private static void ConfigurationExchange(IDestinationConfiguration newCfg) {
          if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            RfcDestination[] cachedDestinations;
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                // The return still runs the finally block, so lock tracing stays balanced when the
                // cache is empty.
                if(destinations.Count==0)
                     return;
                cachedDestinations = new RfcDestination[destinations.Count];
                destinations.Values.CopyTo(cachedDestinations, 0);
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
            }

            foreach(RfcDestination d in cachedDestinations) {

                RfcConfigParameters newParams;
                try {
                    // An exception here is treated like missing parameters, so the destination is
                    // dropped.
                    newParams = ((newCfg == null) || !d.IsValid()) ? null : newCfg.GetParameters(d.Name);
                }
                catch(Exception) {
                    //could not get destination parameters
                    newParams = null;
                }

                if(newParams == null) {
                    d.MarkDeleted();
                    RemoveFromCache(d);
                }
                else {
                    d.UpdateOrRemove(newParams);
                    // The store is set again after the update because the new parameters may
                    // switch TLS on.
                    SetCertStore(d);
                }
            }
        }

        /// <summary>Registers a destination configuration.
        /// </summary>
        public static void RegisterDestinationConfiguration(IDestinationConfiguration config) {
          if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
              RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), config);
          try {
            if(config == null)
                 throw new RfcInvalidParameterException("cannot register null");

            if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
             lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                // Registering the instance that is already registered does nothing. A different
                // instance may replace the current one only if none is set or the current one was
                // loaded from the parameter file; otherwise this throws. The field is assigned
                // before ConfigurationExchange runs, so cached destinations are re-read from the
                // new configuration.
                if(!ReferenceEquals(configuration, config))  {
                   // set and register config as default?
                   if(  (configuration == null)
                      || loadedFromParameterFile) {
                      ConfigurationExchange(configuration = config);
                      loadedFromParameterFile = false;
                      // The handler is attached only after the exchange has brought the cached
                      // destinations in line with the new configuration.
                      if(configuration.ChangeEventsSupported()) {
                          configuration.ConfigurationChanged += ChangeHandler;
                      }
                   }
                   else
                      throw new RfcInvalidStateException("destination configuration already initialized");
                }
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
            }
            if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
          }
          catch(Exception e) {
            RfcTrace.LogError(e);
              if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
            throw;
          }
        }//RegisterDestinationConfiguration

        /// <summary>Unregisters a destination configuration.
        /// </summary>
        public static void UnregisterDestinationConfiguration(IDestinationConfiguration config) {
          if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
              RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), config);
          try {
            if(config == null)
                throw new RfcInvalidParameterException("cannot unregister null");

            if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                // Only the registered instance can be unregistered. When nothing is registered,
                // any argument is accepted silently. The fallback configuration may be null, and
                // then ConfigurationExchange drops every cached destination.
                if(ReferenceEquals(configuration, config)) {
                   // The handler is detached before the exchange, so events from the old
                   // configuration no longer reach the cache while it is rebuilt.
                   configuration.ConfigurationChanged -= ChangeHandler;
                   ConfigurationExchange(configuration =  DefaultDestinationConfiguration.Configuration);
                   // A fallback configuration counts as file-loaded, so a later registration may
                   // replace it.
                   if(configuration != null)
                      loadedFromParameterFile = true;
                }
                else
                   if(configuration != null)
                       throw new RfcInvalidStateException("cannot unregister the given destination configuration");
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
            }
            if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
          }
          catch(Exception e) {
            RfcTrace.LogError(e);
              if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
              throw;
          }
        }//UnregisterDestinationConfiguration

        /// <summary>
        ///   <para>Check whether a destination configuration has been registered.
        ///   Applications may use this method to check for an active destination
        ///   configuration, registered by some other application.</para>
        ///   <note type="caution">The availability of a configuration does not necessarily
        ///   mean that you can obtain a destination from the RDM. There may be a
        ///   multitude of reasons why obtaining a destination fails.</note>
        /// </summary>
        /// <returns>
        ///   <c>true</c> - if an IDestinationConfiguration has been registered
        ///   with the RDM,
        ///   <c>false</c> - if no IDestinationConfiguration is available through
        ///   the RDM.
        /// </returns>
        /// <example>
        ///   <b>Method usage, VB.NET 1.1 conventions</b><br></br>
        /// <code lang="VB" >
        ///     If SAP.Middleware.Connector._
        ///     RfcDestinationManager.IsDestinationConfigurationRegistered Then
        ///     ' destination configured
        ///     Else
        ///     ' provide destination configuration
        ///     End If
        ///    </code>
        ///    <b>Method usage, C# 1.1 conventions</b><br></br>
        /// <code lang="C#" >
        ///   if(SAP.Middleware.Connector.
        ///   RfcDestinationManager.IsDestinationConfigurationRegistered()) {
        ///     // destination configured
        ///   } else {
        ///     // provide destination configuration
        ///   }
        ///    </code>
        /// </example>
        ///
        public static Boolean IsDestinationConfigurationRegistered() {
          if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                // A configuration loaded from the parameter file does not count as registered.
                return (configuration!=null)&&!loadedFromParameterFile;
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
          }
        }

        /// <summary>Get a cached destination object.</summary>
        /// <param name="destinationName"> The name of the destination.</param>
        /// <returns>
        ///   The cached destination, or <c>null</c> if no destination with
        ///   this name is cached.
        /// </returns>
        public static RfcDestination TryGetDestination(String destinationName) {
            // "BACK" is reserved for the server callback destination and is never looked up in the
            // cache.
            if("BACK".Equals(destinationName)) {
                return RfcServer.DestinationBack;
            }
            RfcDestination destination;
            if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
                destinations.TryGetValue(destinationName, out destination);
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.EndLockingEntry();
            }
            return destination;
        }//TryGetDestination

        /// <summary>Get a destination object.</summary>
        /// <param name="destinationName"> The name of the destination. If the
        ///   destination is not cached by the manager it will be initialized
        ///   from the destination configuration.</param>
        /// <returns>
        ///   The requested destination object.
        /// </returns>
        /// <exception cref="RfcInvalidParameterException">
        ///   The destination could not be retrieved from the configuration.
        /// </exception>
        public static RfcDestination GetDestination(String destinationName) {
            if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), destinationName);
            try {
                if(destinationName == null)
                     throw new RfcInvalidParameterException("Destination name is null");
                RfcDestination destination;
                if("BACK".Equals(destinationName)) {
                    destination = RfcServer.DestinationBack;
                    // A callback is refused while the current client is doing transactional,
                    // queued or background processing.
                    if(destination.GetClient(false).IsTQBG) // check if we're being a call back during TRfc, QRfc, BgRFC processing
                        throw new RfcInvalidStateException("Calling back to ABAP system during TRfc, QRfc or BGRfc processing not possible.");
                }
                else {
                    Boolean update = false;
                    if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                      RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
                    lock(destinations) {
                      if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
                      try {
                        // The on-demand load runs under the lock, so only one thread tries it at a
                        // time. The configuration is checked again below because this attempt may
                        // have registered one.
                        if(configuration == null)
                            RfcConfigParameters.TryLoadingConfig();

                        if(destinations.TryGetValue(destinationName, out destination))
                          update = true;
                        else {

                          if(configuration == null)
                              throw new RfcInvalidStateException("Cannot get destination " + destinationName + " -- no destination configuration registered");

                          // ask the registered config again for the configuration
                          RfcConfigParameters cfg = null;
                          // Any exception from the configuration is swallowed. It shows up to the
                          // caller only as the "does not exist" exception below.
                          try {
                              cfg = configuration.GetParameters(destinationName);
                          }
                          catch(Exception) {
                              //could not get destination parameters
                          }

                          if(cfg == null)
                              throw new RfcInvalidParameterException("Destination " + destinationName + " does not exist");

                          // copy name into parameters if missing
                          String destName = null;
                          // A missing NAME is filled in from the requested name. A NAME that is
                          // present must match exactly (String.Equals is ordinal), so asking for
                          // "DEV" with NAME "dev" throws.
                          cfg.TryGetValue("NAME", out destName);
                          if(destName == null)
                              cfg["NAME"] = destinationName;
                          else
                              if(!destName.Equals(destinationName))
                              throw new RfcInvalidParameterException("Inconsistency in destination name:" + destinationName + " does not match " + destName);

                          // The destination is built, checked and given its certificate store
                          // before it goes into the cache. If CheckConfiguration throws, nothing
                          // is cached.
                          destination = new RfcDestination(destinationName, cfg);
                          destination.CheckConfiguration();
                          SetCertStore(destination);
                          destinations[destinationName] = destination;
                        }
                      }
                      finally {
                        if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                          RfcTrace.EndLockingEntry();
                      }
                    }
                    // The refresh of a cached destination happens after the lock is released, so
                    // configuration lookups and parameter updates do not block other threads using
                    // the cache.
                    if(update) {
                        // With no configuration, a cached destination is returned unchanged as
                        // long as it is still valid.
                        if(configuration == null) {
                            if(!destination.IsValid())
                                throw new RfcInvalidStateException("cached destination " + destinationName + " is invalid and cannot be updated since no configuration is registered");
                        }
                        else {
                            // If event notifications are not supported or destination is invalid read it again
                            // and update cached parameters.
                            if(!configuration.ChangeEventsSupported() || !destination.IsValid()) {
                                RfcConfigParameters cfg = null;
                                try {
                                    cfg = configuration.GetParameters(destinationName);
                                }
                                catch(Exception) {
                                    //could not get destination parameters
                                }

                                if(cfg == null)
                                    throw new RfcInvalidParameterException("Destination " + destinationName + " does not exist (anymore)");

                                // UpdateOrRemove may take the destination out of the cache.
                                // FetchOrCreate then looks the name up again and creates a fresh
                                // destination from cfg if the old one is gone, so the caller can
                                // get a different object than the one found in the cache.
                                destination.UpdateOrRemove(cfg);
                                destination = FetchOrCreate(destination.Name, cfg);
                            }
                        }
                    }
                }
                if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), RfcUtilities.RobustToString(destination));
                return destination;
            }
            catch(Exception e) {
                RfcTrace.LogError(e);
                if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }//GetDestination

        internal static void SetCertStore(RfcDestination dest) {         
            // Only destinations that use TLS touch the store. Each call opens a new store and
            // replaces the shared field. Non-TLS destinations leave the field unchanged.
            if (RfcChannelDriverFactory.UseTLS(dest.AllParameters))
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The store connection has to be left open so callbacks can lookup anytime
                certStore = store;
            }
        }

        internal static X509Store GetCertStore()
        {
            return certStore;
        }       

        /// <summary>
        /// One store is shared by all destinations. It stays null until a TLS destination has been
        /// set up.
        /// </summary>
        private static X509Store certStore = null;
        /// <summary>Obtain a destination object.</summary>
        ///
        /// <param name="parameters">
        ///   The destination parameters.
        /// </param>
        /// <returns>
        ///   The destination object for the specified parameters.
        /// </returns>
        /// <exception cref="RfcInvalidParameterException">
        ///   No valid destination name has been provided.
        /// </exception>
        /// <exception cref="RfcInvalidStateException">
        ///   A destination configuration has been registered.
        /// </exception>
        /// <example>
        /// <b>Method usage, VB.NET 1.1 conventions</b><br></br>
        /// <code lang="VB">
        ///   Dim myclient As SAP.Middleware.Connector.RfcDestination = _
        ///   SAP.Middleware.Connector.RfcDestinationManager.GetDestination(parameters)
        /// </code>
        /// <b>Method usage, C# 1.1 conventions</b><br></br>
        /// <code lang="C#">
        ///   SAP.Middleware.Connector.RfcDestination myclient =
        ///   SAP.Middleware.Connector.RfcDestinationManager.GetDestination(parameters);
        /// </code>
        /// </example>
        public static RfcDestination GetDestination(RfcConfigParameters parameters)
        {
          if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
              RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), parameters);
          try
          {
            if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            RfcDestination destination;
            Boolean update = false;
              lock (destinations)
              {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
                try
                {
                  // Hard-coded parameters are allowed only when no configuration is set. A
                  // file-loaded configuration also blocks them.
                  if(configuration != null)
                    throw new RfcInvalidStateException("Hard-coded logon parameters not allowed when using a DestinationConfiguration");

                  String name;
                  // A missing NAME key and a NAME that is null give different messages.
                  if(!parameters.TryGetValue("NAME", out name))
                    throw new RfcInvalidParameterException("No destination name provided - specify the parameter NAME");
                  if(name == null)
                      throw new RfcInvalidParameterException("the destination name must not be null");
                  if("BACK".Equals(name))
                      throw new RfcInvalidParameterException("destination name " + name + " must not be used");
                  // An existing destination of this name is updated with the new parameters rather
                  // than replaced, so the first caller's parameters create it.
                  if(destinations.TryGetValue(name, out destination))
                    update = true;
                  else
                    destinations[name] = destination = new RfcDestination(name, parameters);
                }
                finally
                {
                  if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                    RfcTrace.EndLockingEntry();
                }
              }
              if(update) {
                // update cached connection parameters, discard conn if needed
                destination.UpdateOrRemove(parameters);
                // As in the name-based lookup, the update may remove the entry, so the destination
                // is fetched again or created from these parameters.
                destination=FetchOrCreate(destination.Name, parameters);
              }
              SetCertStore(destination); // as for configured destinations
            if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                RfcTrace.EndApi(MethodBase.GetCurrentMethod(), destination.Name);
            return destination;
          }
          catch(Exception e)
          {
              RfcTrace.LogError(e);
              if(RfcUtilities.IsTraceOn(RfcTracing.EXTERNAL))
                  RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
              throw;
          }
        }//GetDestination

        /// <summary>
        /// This returns the cached destination for the name, or creates and caches one from
        /// cfgParams. It is used after UpdateOrRemove, which may have dropped the previous entry.
        /// </summary>
        private static RfcDestination FetchOrCreate(String destName, RfcConfigParameters cfgParams) {
          if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
              RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), destinations);
            RfcDestination dest;
            lock(destinations) {
              if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), destinations);
              try {
                if(!destinations.TryGetValue(destName, out dest))
                   destinations[destName] = dest = new RfcDestination(destName, cfgParams);
              }
              finally {
                if(RfcUtilities.IsTraceOn(RfcTracing.LOCK))
                  RfcTrace.EndLockingEntry();
              }
            }
            return dest;
        }
    }//RfcDestinationManager

}//SAP.Middleware.Connector
