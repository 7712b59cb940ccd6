/*
 * Declares the callback contracts an application implements to plug into the connector. They cover
 * supplying destination and server configuration, observing client and server calls through
 * passports, and deciding logon and authorization. They also cover managing sessions, tracking
 * transaction and unit identifiers, and providing remote certificate validation. The configuration
 * and session providers each pair a change event with a ChangeEventsSupported query.
 */
using System;
using System.Net.Security;

namespace SAP.Middleware.Connector
{
	public interface IDestinationConfiguration
	{
		RfcConfigParameters GetParameters(string destinationName);

		bool ChangeEventsSupported();

		event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
	}

	public interface IServerConfiguration
	{
		RfcConfigParameters GetParameters(string serverName);

		bool ChangeEventsSupported();

		event RfcServerManager.ConfigurationChangeHandler ConfigurationChanged;
	}

	public interface IRfcClientPassportHandler
	{
		/// <summary>
		/// The client start callback takes the passport by ref, so the handler can replace it. The
		/// client end callback and both server callbacks take it by value.
		/// </summary>
		void OnCallStart(ref RfcPassport passport, Guid connectionID, string systemID, string functionName);

		void OnCallEnd(RfcPassport passport, Guid connectionID, string systemID, string functionName, RfcCallStatistics statistics);
	}

	public interface IRfcServerPassportHandler
	{
		void OnCallStart(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName);

		void OnCallEnd(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName, RfcCallStatistics statistics);
	}

	public interface IServerSecurityHandler
	{
		bool AuthorizationCheck(RfcServerContextInfo serverContextInfo, RfcSecurityData securityData);

		bool LogonCheck(RfcServerContext serverContext, RfcSecurityData securityData);
	}

	public interface ISessionProvider
	{
		string GetCurrentSession();
		void ContextStarted();
		void ContextFinished();
		string CreateSession();
		void ActivateSession(string sessionID);
		void PassivateSession(string sessionID);
		void DestroySession(string sessionID);
		bool IsAlive(string sessionID);
		bool ChangeEventsSupported();

		event RfcSessionManager.SessionChangeHandler SessionChanged;
	}

	public interface ITransactionIDHandler
	{
		/// <summary>
		/// The transaction and unit handlers share the same check, commit, rollback and confirm
		/// set, keyed by identifier. The unit handler adds GetUnitState.
		/// </summary>
		bool CheckTransactionID(RfcServerContextInfo ctx, RfcTID tid);
		void Commit(RfcServerContextInfo ctx, RfcTID tid);
		void Rollback(RfcServerContextInfo ctx, RfcTID tid);
		void ConfirmTransactionID(RfcServerContextInfo ctx, RfcTID tid);
	}

	public interface IUnitIDHandler
	{
		bool CheckUnitID(RfcServerContextInfo ctx, RfcUnitID uid);
		void Commit(RfcServerContextInfo ctx, RfcUnitID uid);
		void Rollback(RfcServerContextInfo ctx, RfcUnitID uid);
		void ConfirmUnitID(RfcServerContextInfo ctx, RfcUnitID uid);
		RfcUnitState GetUnitState(RfcServerContextInfo ctx, RfcUnitID uid);
	}

	internal interface IX509CertificateHandler
	{
		/// <summary>
		/// Unlike the other interfaces here, this one is internal. It hands out a .NET
		/// RemoteCertificateValidationCallback delegate rather than receiving calls itself.
		/// </summary>
		RemoteCertificateValidationCallback GetRemoteCertificateValidationCallback();
	}
}
