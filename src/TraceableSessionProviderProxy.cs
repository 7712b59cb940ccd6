/*
 * Wraps whichever ISessionProvider is active, starting with a built-in RfcSessionProvider, and
 * forwards each interface call to it, with optional tracing around the call. Registering and
 * unregistering swap the active provider and move the RfcSessionManager.HandleSessionChanged
 * subscription from the old provider to the new one, so change events are taken only from the
 * provider currently in use. Only one custom provider can be active at a time: registering a
 * different one fails until the current one is unregistered. RfcSessionManager takes its
 * class-level lock around registration, unregistration and the registration check.
 */
using System;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    internal class TraceableSessionProviderProxy : ISessionProvider
    {
        /// <summary>
        /// Equals defaultSessionProvider until a custom provider is registered; RfcSessionManager
        /// compares the two fields to tell whether one is registered.
        /// </summary>
        internal ISessionProvider activeSessionProvider;

        /// <summary>
        /// Built-in provider kept for the proxy's lifetime so that unregistering can fall back to
        /// it.
        /// </summary>
        internal ISessionProvider defaultSessionProvider = new RfcSessionProvider();

        public event RfcSessionManager.SessionChangeHandler SessionChanged;

        internal TraceableSessionProviderProxy()
        {
            activeSessionProvider = defaultSessionProvider;
            // Subscribed here without checking ChangeEventsSupported, unlike the swaps below; the
            // built-in provider returns true, so both paths end up subscribing it.
            activeSessionProvider.SessionChanged += RfcSessionManager.HandleSessionChanged;
        }

        /// <summary>
        /// Null is rejected. When the default is active, it is unsubscribed and replaced by
        /// sessionProvider, which is subscribed only if it reports change-event support. Example:
        /// register A then A again does nothing the second time; register A then B throws
        /// RfcInvalidStateException.
        /// </summary>
        internal void RegisterSessionProvider(ISessionProvider sessionProvider)
        {
            if (sessionProvider == null)
            {
                throw new RfcInvalidParameterException("Invalid ISessionProvider reference (null)");
            }

            if (activeSessionProvider == defaultSessionProvider)
            {
                if (activeSessionProvider.ChangeEventsSupported())
                {
                    // Unsubscribing before the reference is replaced keeps the outgoing provider's
                    // events from still reaching the session manager.
                    activeSessionProvider.SessionChanged -= RfcSessionManager.HandleSessionChanged;
                }

                activeSessionProvider = sessionProvider;

                if (activeSessionProvider.ChangeEventsSupported())
                {
                    activeSessionProvider.SessionChanged += RfcSessionManager.HandleSessionChanged;
                }
            }
            else
            {
                if (sessionProvider != activeSessionProvider)
                {
                    throw new RfcInvalidStateException("Currently registered ISessionProvider must be unregistered before a new one can be registered.");
                }
            }
        }

        /// <summary>
        /// Only the active provider can be unregistered: it is unsubscribed, and the default
        /// becomes active and is subscribed again. Unregistering any provider while the default is
        /// active is a silent no-op, while passing a different provider while a custom one is
        /// active throws RfcInvalidStateException.
        /// </summary>
        internal void UnregisterSessionProvider(ISessionProvider sessionProvider)
        {
            if (sessionProvider == null)
            {
                throw new RfcInvalidParameterException("Cannot unregister null");
            }

            if (activeSessionProvider == sessionProvider)
            {
                if (activeSessionProvider.ChangeEventsSupported())
                {
                    activeSessionProvider.SessionChanged -= RfcSessionManager.HandleSessionChanged;
                }

                activeSessionProvider = defaultSessionProvider;

                if (activeSessionProvider.ChangeEventsSupported())
                {
                    activeSessionProvider.SessionChanged += RfcSessionManager.HandleSessionChanged;
                }
            }
            else
            {
                if (activeSessionProvider != defaultSessionProvider)
                {
                    throw new RfcInvalidStateException("Only a previously registered ISessionProvider instance can be unregistered.");
                }
            }
        }

        /// <summary>
        /// Each forwarding method writes trace begin and end entries around the call and traces any
        /// exception before rethrowing it unchanged. ActivateSession, CreateSession, DestroySession
        /// and PassivateSession trace under either the API or the SESSION_PROVIDER flag; the other
        /// forwarders trace only under SESSION_PROVIDER.
        /// </summary>
        public void ActivateSession(string sessionID)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.API) || RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod(), sessionID);
            try
            {
                activeSessionProvider.ActivateSession(sessionID);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Reports the active provider's own support, so the answer can change after a registration
        /// swap.
        /// </summary>
        public bool ChangeEventsSupported()
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod());
            try
            {
                bool retVal = activeSessionProvider.ChangeEventsSupported();

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal.ToString());

                return retVal;
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// RfcSessionManager calls this when a session's last destination state is released in
        /// EndContext.
        /// </summary>
        public void ContextFinished()
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod());
            try
            {
                activeSessionProvider.ContextFinished();

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// RfcSessionManager calls this only when a session's state collection is empty as
        /// BeginContext starts.
        /// </summary>
        public void ContextStarted()
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod());
            try
            {
                activeSessionProvider.ContextStarted();

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        public string CreateSession()
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.API) || RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod());
            try
            {
                string retVal = activeSessionProvider.CreateSession();

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal);

                return retVal;
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// For the built-in provider, a known ID raises SessionChanged, which reaches
        /// HandleSessionChanged and removes the client and server entries before this call returns.
        /// </summary>
        public void DestroySession(string sessionID)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.API) || RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod(), sessionID);
            try
            {
                activeSessionProvider.DestroySession(sessionID);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Returns the active provider's value unchanged, including null; RfcSessionManager's
        /// public context methods reject null themselves.
        /// </summary>
        public string GetCurrentSession()
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod());
            try
            {
                string retVal = activeSessionProvider.GetCurrentSession();

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal);

                return retVal;
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// For the built-in provider the result also depends on whether the calling thread has a
        /// server context, not only on sessionID.
        /// </summary>
        public bool IsAlive(string sessionID)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);
            
            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod(), sessionID);
            try
            {
                bool retVal = activeSessionProvider.IsAlive(sessionID);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), retVal.ToString());

                return retVal;
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }

        public void PassivateSession(string sessionID)
        {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTracing.API) || RfcUtilities.IsTraceOn(RfcTracing.SESSION_PROVIDER);

            if (isTraceOn) RfcTrace.BeginApi(activeSessionProvider, MethodInfo.GetCurrentMethod(), sessionID);
            try
            {
                activeSessionProvider.PassivateSession(sessionID);

                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (isTraceOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                throw;
            }
        }
    }
}
