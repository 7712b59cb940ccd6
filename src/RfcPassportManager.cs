/*
 * Keeps one process-wide client passport handler and one server passport handler in static fields,
 * and lets applications register and unregister them. Registration and unregistration take a lock
 * on the RfcPassportManager type and reject null. A handler can be replaced only after the current
 * one is removed. The internal ClientPassportHandler getter returns the registered client handler.
 * When none is registered and RfcUtilities.IsWilyEnabled reports true, it returns a
 * WilyClientPassportHandler instead, created on first need and kept afterwards. Each public method
 * traces its entry and exit when passport tracing is on, and logs any exception before rethrowing
 * it.
 */
using System;
using System.Reflection;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    public class RfcPassportManager
    {
        static IRfcClientPassportHandler clientPPHandler = null;
        static IRfcServerPassportHandler serverPPHandler = null;
        /// <summary>
        /// This is kept apart from clientPPHandler, so the fallback handler never counts as
        /// registered and never blocks RegisterClientPassportHandler.
        /// </summary>
        static IRfcClientPassportHandler wilyClientPPHandler = null;

        internal static IRfcClientPassportHandler ClientPassportHandler
        {
            get
            {
                // A registered handler always wins. The Wily fallback is consulted only while none
                // is registered, and later calls get the same instance back.
                if(clientPPHandler==null)
                {
                    try
                    {
                        if(RfcUtilities.IsWilyEnabled())
                        {
                            if (wilyClientPPHandler == null)
                            {
                                wilyClientPPHandler = new WilyClientPassportHandler();
                                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                                    RfcTrace.WriteText("Wily client passport handler created");
                            }
                            return wilyClientPPHandler;
                        }
                    }
                    catch(Exception e)
                    {
                        // A failure while checking for or creating the fallback is logged and
                        // swallowed. The getter then returns null, because clientPPHandler is null
                        // on this path.
                        RfcTrace.LogError(e);
                    }
                }
                return clientPPHandler;
            }
        }

        internal static IRfcServerPassportHandler ServerPassportHandler
        {
            get
            {
                // The server side has no fallback, so this stays null until a handler is
                // registered.
                return serverPPHandler;
            }
        }

        public static void RegisterClientPassportHandler(IRfcClientPassportHandler clientPassportHandler)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), clientPassportHandler == null ? null : clientPassportHandler.GetType().Name);

                // All four register and unregister methods lock the same type object, so they run
                // one at a time against each other.
                lock (typeof(RfcPassportManager))
                {
                    if (clientPassportHandler == null)
                        throw new RfcInvalidParameterException("Invalid IRfcClientPassportHandler reference (null)");

                    // Registering the instance that is already registered does nothing.
                    // Registering any other instance while one is set throws
                    // RfcInvalidStateException.
                    if (clientPPHandler == null)
                        clientPPHandler = clientPassportHandler;
                    else if (clientPPHandler != clientPassportHandler)
                        throw new RfcInvalidStateException("Currently registered IRfcClientPassportHandler instance must be unregistered before a new one can be registered.");
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                // Using a bare throw rethrows the original exception with its stack trace intact,
                // after it has been logged.
                throw;
            }
        }

        public static void UnregisterClientPassportHandler(IRfcClientPassportHandler clientPassportHandler)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), clientPassportHandler == null ? null : clientPassportHandler.GetType().Name);

                lock (typeof(RfcPassportManager))
                {
                    if (clientPassportHandler == null)
                        throw new RfcInvalidParameterException("Cannot unregister null");

                    // Unregistering when nothing is registered returns without error; only a
                    // mismatch with a registered handler throws.
                    if (clientPPHandler == clientPassportHandler)
                        clientPPHandler = null;
                    else if (clientPPHandler != null)
                        throw new RfcInvalidStateException("Only a previously registered IRfcClientPassportHandler instance can be unregistered.");
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                // On failure, the API trace is closed together with the exception, so the trace
                // shows how the call ended.
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        public static void RegisterServerPassportHandler(IRfcServerPassportHandler serverPassportHandler)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), serverPassportHandler == null ? null : serverPassportHandler.GetType().Name);

                lock (typeof(RfcPassportManager))
                {
                    if (serverPassportHandler == null)
                        throw new RfcInvalidParameterException("Invalid IRfcServerPassportHandler reference (null)");

                    // The same rules apply as on the client side: re-registering the current
                    // instance does nothing, and a different instance throws.
                    if (serverPPHandler == null)
                        serverPPHandler = serverPassportHandler;
                    else if (serverPPHandler != serverPassportHandler)
                        throw new RfcInvalidStateException("Currently registered IRfcServerPassportHandler instance must be unregistered before a new one can be registered.");
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        public static void UnregisterServerPassportHandler(IRfcServerPassportHandler serverPassportHandler)
        {
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), serverPassportHandler == null ? null : serverPassportHandler.GetType().Name);

                lock (typeof(RfcPassportManager))
                {
                    if (serverPassportHandler == null)
                        throw new RfcInvalidParameterException("Cannot unregister null");

                    // As with the client handler, removing a handler when none is set passes
                    // silently.
                    if (serverPassportHandler == serverPPHandler)
                        serverPPHandler = null;
                    else if (serverPPHandler != null)
                        throw new RfcInvalidStateException("Only a previously registered IRfcServerPassportHandler instance can be unregistered.");
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (RfcUtilities.IsTraceOn(RfcTracing.PASSPORT))
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }
    }
}
