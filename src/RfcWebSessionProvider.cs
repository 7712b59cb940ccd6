using System;
using System.Collections.Generic;
using System.ServiceModel;
using SAP.Middleware.Connector;
using System.Web;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
	public class RfcWebSessionProvider : ISessionProvider
	{
		/// <summary>
		/// Maps each RFC session ID to the HttpRequest it was issued for. Session-aware entries
		/// store null, because the ASP.NET session carries them.
		/// </summary>
		readonly Dictionary<string, HttpRequest> sessions;

		public RfcWebSessionProvider()
		{
			sessions = new Dictionary<string, HttpRequest>();
		}

		public string GetCurrentSession()
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
			// Every public entry point locks on this instance, because one provider serves
			// concurrent requests and Dictionary is not thread-safe.
			lock (this)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
				try
				{
					string rfcSessionID = string.Empty;

					// Preferrable approach: use the ASP.NET SessionID.  However, this is not
					// possible in a web method - the ASP.NET session object is not available.

					if (HttpContext.Current.Session != null) // case session-aware ASP.NET request
					{
						rfcSessionID = HttpContext.Current.Session.SessionID;

						// The ASP.NET session ID is reused as the RFC session ID. It is registered
						// only once, so repeated calls in one session return the same ID.
						if (!sessions.ContainsKey(rfcSessionID))
						{
							sessions.Add(rfcSessionID, null);

							HttpContext.Current.Session["NCO3_RfcSessionID"] = rfcSessionID;
						}
					}
					else // case session-less ASP.NET request
					{
						// Use the ASP.NET HttpRequest object instead - should never be null,
						// even in a web method.

						HttpRequest currentRequest =
							HttpContext.Current.ApplicationInstance.Request;

						// ContainsValue is a linear scan over all entries, and so is the loop
						// below. Lookup cost grows with the number of live request-bound sessions.
						if (!sessions.ContainsValue(currentRequest))
						{
							// Generate a random ID string
							rfcSessionID = Guid.NewGuid().ToString("N");

							// A fresh GUID in "N" format has no dashes. Every session-less request
							// gets its own ID, which lives until OnRequestEnd removes it.
							sessions.Add(rfcSessionID, currentRequest);
						}
						else
						{
							// Reuse the ID of the current HttpRequest object if it has been
							// assigned one before
							foreach (
								KeyValuePair<string, HttpRequest> pair in sessions)
								if (pair.Value != null && pair.Value.Equals(currentRequest))
								{
									rfcSessionID = pair.Key;
									break;
								}
						}
					}

					// If the request entry is somehow not found, string.Empty is returned.
					return rfcSessionID;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		public void ContextStarted()
		{
			// No need to perform actions here
		}

		/// <summary>
		/// The entry is released according to how it was created: by ASP.NET session ID, or by
		/// matching the current request object.
		/// </summary>
		public void ContextFinished()
		{
			if (HttpContext.Current.Session != null) // case session-aware ASP.NET request
				DestroySession(HttpContext.Current.Session.SessionID);
			else // case session-less ASP.NET request
				OnRequestEnd();
		}

		/// <summary>
		/// Server sessions of an RfcServer in the same application: their calls run on threads
		/// without an HttpContext, so, like the built-in provider, the session is named after the
		/// conversation of the server connection, and it stays alive until DestroySession.
		/// </summary>
		public string CreateSession()
		{
			RfcServerContext serverContext = RfcSessionProvider.serverContext;
			if (serverContext == null)
				throw new RfcInvalidStateException("cannot create server session without server context");

			if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
			lock (this)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
				try
				{
					string rfcSessionID = serverContext.conn.ConversationID;
					sessions[rfcSessionID] = null;
					return rfcSessionID;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		public void PassivateSession(string sessionID)
		{
			// Nothing to do here (there are no OS-level resources to pass-down)
		}

		public void ActivateSession(string sessionID)
		{
			// Nothing to do here (there are no OS-level resources to pass-down)
		}

		public void DestroySession(string sessionID)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
			lock (this)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
				try
				{
					// Null or empty IDs are ignored, because Dictionary.Remove would throw on
					// null.
					if(!string.IsNullOrEmpty(sessionID))
					sessions.Remove(sessionID);
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		public bool IsAlive(string sessionID)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
			lock (this)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
				try
				{
					// This throws ArgumentNullException for a null sessionID, unlike
					// DestroySession.
					return sessions.ContainsKey(sessionID);
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.Locks))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		public bool ChangeEventsSupported()
		{
			return false;
		}

		/// <summary>
		/// Removes the entry bound to the current request. It does nothing for session-aware
		/// requests, whose entries are keyed by session ID.
		/// </summary>
		internal void OnRequestEnd()
		{
			// Only needed when no session-aware ASP.NET request is being processed

			if (HttpContext.Current.Session != null) return;

			HttpRequest aspNetRequest = HttpContext.Current.ApplicationInstance.Request;

			lock (this)
			{
				foreach (KeyValuePair<string, HttpRequest> pair in sessions)
					if (pair.Value != null && pair.Value.Equals(aspNetRequest))
					{
						// Returning straight after Remove is what makes modifying the dictionary
						// inside the foreach acceptable. Continuing the loop would throw
						// InvalidOperationException.
						sessions.Remove(pair.Key);
						return;
					}
			}
		}
		#region ISessionProvider2 Members

		public event RfcSessionManager.SessionChangeHandler SessionChanged;

		#endregion
	}
}
