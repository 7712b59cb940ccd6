/*
 * Represents one configured target for RFC calls. It keeps a normalized copy of its configuration
 * and hands out client connections, either from the connection pools or, for a BACK destination
 * built from an incoming connection, that single connection. It also runs built-in remote
 * functions to ping the partner and to create or confirm transaction and unit IDs. The static
 * constructor defines the metadata for those functions once, while SUSR_CHECK_LOGON_DATA metadata
 * is built lazily under classMutex. Configuration changes go through UpdateOrRemove, which asks
 * Compare and Action whether to apply them in place or mark the destination replaced and remove it
 * from the manager's cache. Per-instance state is guarded by the instance mutex, and IsValid stops
 * client access after shutdown, replacement or deletion.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector {
	public class RfcDestination {
		/// <summary>
		/// Lifecycle of a destination's configuration. No constructor sets state, so a new instance
		/// starts as ORIGINAL, the enum's default value. IsValid accepts only ORIGINAL and
		/// MODIFIED.
		/// </summary>
		internal enum ConfigurationState {
			ORIGINAL,
			MODIFIED,
			REPLACED,
			DELETED
		}

		public delegate void OnPasswordChangedHandler(RfcSystemAttributes targetSystemInfo, string password, string newPassword);

		/// <summary>
		/// Handler that supplies the current and the new password through out parameters, given the
		/// target system and the exception passed as cause. The static PasswordChangeCallback
		/// property stores one handler for all destinations.
		/// </summary>
		public delegate void PasswordChangeHandler(RfcSystemAttributes targetSystemInfo, out string password, out string newPassword, Exception cause);

		/// <summary>
		/// Name given by the second constructor to destinations built from an incoming connection;
		/// IsBack tests ConnectionForBack, not this name.
		/// </summary>
		public const string BACK = "BACK";

		// RFC metadata to check/logon
		private static readonly RfcFunctionMetadata fmRfcPing;
		/// <summary>
		/// Not readonly, because FetchTicketUser builds it on first use while holding classMutex.
		/// </summary>
		private static RfcFunctionMetadata fmSusrCheckLogonData;
		internal static RfcFunctionMetadata fmBGRfcDestConfirm;
		internal static RfcFunctionMetadata fmBGRfcCheckUnitStateServer;
		internal static RfcFunctionMetadata fmApiClearTID;
		internal static RfcFunctionMetadata fmApiCreateTID;
		internal static RfcFunctionMetadata fmARfcDestConfirm;
		internal static RfcFunctionMetadata fmSUsrUserChangePasswordRfc;

		// pre-built functions
		internal static readonly RfcFunction fmPing;

		// handler for password change, on login
		internal static PasswordChangeHandler passwordChangeCallback = null;
		/// <summary>
		/// Static, so one callback pair is shared by every destination in the process; the public
		/// properties read and write these fields without locking.
		/// </summary>
		internal static OnPasswordChangedHandler onPasswordChangedCallback = null;

		// class mutex
		internal static readonly Mutex classMutex;

		/// <summary>
		/// Starts out pointing at the shared default reference; IsUsingDefaultTraceLevel and the
		/// TraceLevel setter compare against it by reference, and the setter swaps in a private
		/// reference rather than changing the shared one.
		/// </summary>
		private TraceLevelReference traceLevel = RfcTrace.defaultTraceLevel;

		internal RfcPerformanceCounters perfCounters = new RfcPerformanceCounters();

		private readonly string name;
		/// <summary>
		/// The caller's parameter object as passed in or later assigned, used by UpdateTicket to
		/// refresh the SSO2 ticket; the effective values live in parameters.
		/// </summary>
		private RfcConfigParameters configurationParameters;
		/// <summary>
		/// Normalized set read by every getter, CheckConfiguration and Compare; the reference is
		/// readonly, but UpdateOrRemove clears and refills its contents.
		/// </summary>
		private readonly RfcConfigParameters parameters;
		private RfcSystemAttributes attributes;
		internal RfcRepository repository;
		/// <summary>
		/// Destination whose repository this one uses, possibly this instance itself; resolved
		/// lazily by RepositoryDestination and cleared by ResetRepository.
		/// </summary>
		private RfcDestination repositoryDestination;
		private bool isShutDown;
		private ConfigurationState state;
		private RfcDestinationMonitor monitor;
		/// <summary>
		/// User recorded by CheckUser; while it is null, Compare skips the SSO2 ticket check
		/// entirely.
		/// </summary>
		internal string backendUser;
		/// <summary>
		/// Non-null only for destinations built by the second constructor; IsBack and GetClient
		/// rely on it to bypass the pools.
		/// </summary>
		internal readonly RfcConnection ConnectionForBack;
		/// <summary>
		/// Instance lock guarding parameter updates, repository resolution, creation of attributes,
		/// the monitor and shutdown.
		/// </summary>
		internal readonly Mutex mutex;


		/*
		 * Class implementation
		 */

		static RfcDestination() {
			// Creates the class-wide lock, then the metadata for each built-in function in turn;
			// each function's metadata is locked after its last parameter and exception have been
			// added.
			classMutex = new Mutex(typeof(RfcDestination));

			/*
			 * RfcBGRfcDestConfirm
			 */
			fmBGRfcDestConfirm =
				new RfcFunctionMetadata("BGRFC_DEST_CONFIRM");

			// IMPORT parameters:
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"UNIT_ID",
					RfcDataType.BYTE,
					16,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"UNIT_KIND",
					RfcDataType.INT4,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_RESOURCES_REQUESTED",
					RfcDataType.CHAR,
					1,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SYSTEM_IDENTITY_REQUESTED",
					RfcDataType.CHAR,
					1,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_GROUP_TYPE",
					RfcDataType.CHAR,
					1,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_GROUP_NAME",
					RfcDataType.CHAR,
					20,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_GROUP_TRACE",
					RfcDataType.INT4,
					RfcDirection.IMPORT,
					true));// mandatory

			// EXPORT parameters:
			RfcStructureMetadata md = new RfcStructureMetadata("RFC_SYSTEM_IDENTITY");
			// Each field has a length and offset in two layouts, and CHAR fields take twice the
			// bytes in the second. SYSTEM_NAME is 8 at 0 or 16 at 0, SYSTEM_UUID then starts at 8
			// or 16, and 8+32=40 and 16+64=80 give the totals set below.
			md.AddField(new RfcFieldMetadata("SYSTEM_NAME", RfcDataType.CHAR, 8, 0, 16, 0));
			md.AddField(new RfcFieldMetadata("SYSTEM_UUID", RfcDataType.CHAR, 32, 8, 64, 16));
			md.SetTotalLength(40, 80);
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SYSTEM_IDENTITY",
					md,
					RfcDirection.EXPORT,
					false));
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_RESOURCES_RC",
					RfcDataType.INT4,
					RfcDirection.EXPORT,
					false));
			md = new RfcStructureMetadata("RFC_SERVER_RESOURCE_ATTRIBUTES");
			md.AddField(new RfcFieldMetadata("SERVER_NAME", RfcDataType.CHAR, 40, 0, 80, 0));
			// HOST_NAME follows SERVER_NAME directly, 0+40=40 and 0+80=80; this call passes one
			// extra trailing argument, 0.
			md.AddField(new RfcFieldMetadata("HOST_NAME", RfcDataType.CHAR, 32, 40, 64, 80, 0));
			md.AddField(new RfcFieldMetadata("IP_ADDRESS", RfcDataType.CHAR, 15, 72, 30, 144));
			md.AddField(new RfcFieldMetadata("IPV6_ADDRESS", RfcDataType.CHAR, 45, 87, 90, 174));
			md.AddField(new RfcFieldMetadata("SERVICE", RfcDataType.CHAR, 20, 132, 40, 264));
			// INT4 fields keep 4 bytes in both layouts: SERVICE ends at 132+20=152 and 264+40=304,
			// which is where REQUEST_NUMBER starts.
			md.AddField(new RfcFieldMetadata("REQUEST_NUMBER", RfcDataType.INT4, 152, 304));
			md.AddField(new RfcFieldMetadata("MAX_REQUEST_NUMBER", RfcDataType.INT4, 156, 308));
			md.AddField(new RfcFieldMetadata("REASON", RfcDataType.INT4, 160, 312));
			md.AddField(new RfcFieldMetadata("REASON_EXPLANATION", RfcDataType.CHAR, 120, 164, 240, 316));
			md.AddField(new RfcFieldMetadata("GWADM_VERSION", RfcDataType.INT2, 284, 556));
			md.AddField(new RfcFieldMetadata("GWADM_STATE", RfcDataType.INT2, 286, 558));
			md.AddField(new RfcFieldMetadata("GWADM_STATESTR", RfcDataType.CHAR, 20, 288, 40, 560));
			md.AddField(new RfcFieldMetadata("GWADM_START", RfcDataType.INT2, 308, 600));
			// GWADM_START, an INT2, ends at 310 and 602, but this INT4 begins at 312 and 604,
			// leaving two bytes unused so that it starts on a multiple of 4.
			md.AddField(new RfcFieldMetadata("GWADM_OVERFLOW_SIZE", RfcDataType.INT4, 312, 604));
			md.AddField(new RfcFieldMetadata("GWADM_ACT_OVERFLOW_SIZE", RfcDataType.INT4, 316, 608));
			md.AddField(new RfcFieldMetadata("GWADM_SYNC_OVERFLOW_SIZE", RfcDataType.INT4, 320, 612));
			md.AddField(new RfcFieldMetadata("GWADM_MAX_SYS", RfcDataType.INT2, 324, 616));
			md.AddField(new RfcFieldMetadata("GWADM_ACT_SYS", RfcDataType.INT2, 326, 618));
			md.AddField(new RfcFieldMetadata("GWADM_MAX_GATEWAYS", RfcDataType.INT2, 328, 620));
			md.AddField(new RfcFieldMetadata("GWADM_ACT_GATEWAYS", RfcDataType.INT2, 330, 622));
			md.AddField(new RfcFieldMetadata("GWADM_MAX_CONN", RfcDataType.INT2, 332, 624));
			md.AddField(new RfcFieldMetadata("GWADM_ACT_CONN", RfcDataType.INT2, 334, 626));
			// GWADM_ACT_CONN at 334 and 626 plus its 2 bytes gives the totals 336 and 628.
			md.SetTotalLength(336, 628);
			// Table parameter whose rows use the RFC_SERVER_RESOURCE_ATTRIBUTES layout just built.
			fmBGRfcDestConfirm.AddParameter(
				new RfcParameterMetadata(
					"RS_SERVER_GROUP_RESOURCES",
					new RfcTableMetadata(
						"RFC_SERVER_GROUP_RESOURCE",
						md),
					RfcDirection.TABLES,
					false));

			// EXCEPTIONS:
			fmBGRfcDestConfirm.AddAbapException(
				new RfcAbapExceptionMetadata(
					"COULD_NOT_CHANGE_STATE",
					"changing the state to CONFIRMED failed"));
			fmBGRfcDestConfirm.Lock();

			/*
			 * RfcBGRfcServerCheckState
			 */
			fmBGRfcCheckUnitStateServer =
				new RfcFunctionMetadata("BGRFC_CHECK_UNIT_STATE_SERVER");

			// IMPORT parameters:
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"UNIT_ID",
					RfcDataType.BYTE,
					16,
					RfcDirection.IMPORT,
					true)); // mandatory
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"UNIT_KIND",
					RfcDataType.INT4,
					RfcDirection.IMPORT,
					true)); // mandatory

			// EXPORT parameters:
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"STATE",
					RfcDataType.INT4,
					RfcDirection.EXPORT,
					false));
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"MAX_WPRUN_TIME",
					RfcDataType.INT4,
					RfcDirection.EXPORT,
					false));
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"COMMUNICATION_FAILURE",
					RfcDataType.CHAR,
					255,
					RfcDirection.EXPORT,
					false));
			fmBGRfcCheckUnitStateServer.AddParameter(
				new RfcParameterMetadata(
					"SYSTEM_FAILURE",
					RfcDataType.CHAR,
					255,
					RfcDirection.EXPORT,
					false));
			fmBGRfcCheckUnitStateServer.AddAbapException(
				new RfcAbapExceptionMetadata(
					"BGRFC_INVALID_PARAMETER",
					"invalid parameter value"));
			fmBGRfcCheckUnitStateServer.AddAbapException(
				new RfcAbapExceptionMetadata(
					"BGRFC_SYS_CALL_NOT_SUPPORTED",
					"system call is not available"));
			fmBGRfcCheckUnitStateServer.Lock();

			/*
			 * Transaction ID data structure and related functions
			 */
			RfcStructureMetadata tidMd;
			// TID layout: four CHAR fields of 8, 4, 8 and 4 characters, 24 in all or 48 in the
			// second layout. CreateTransactionID joins them, and ConfirmTransactionID splits a TID
			// back at the same boundaries.
			tidMd = new RfcStructureMetadata("ARFCTID");
			tidMd.AddField(new RfcFieldMetadata(
				"ARFCIPID",
				RfcDataType.CHAR,
				8,
				0,
				16, 
				0));
			tidMd.AddField(new RfcFieldMetadata(
				"ARFCPID",
				RfcDataType.CHAR,
				4,
				8,
				8,
				16));
			tidMd.AddField(new RfcFieldMetadata(
				"ARFCTIME",
				RfcDataType.CHAR,
				8,
				12,
				16,
				24));
			tidMd.AddField(new RfcFieldMetadata(
				"ARFCTIDCNT",
				RfcDataType.CHAR,
				4,
				20,
				8,
				40));
			tidMd.SetTotalLength(24, 48);
			tidMd.Lock();
			// API_CLEAR_TID takes the TID as import and API_CREATE_TID returns it as export; both
			// use the same tidMd.
			fmApiClearTID = new RfcFunctionMetadata("API_CLEAR_TID");
			fmApiClearTID.AddParameter(new RfcParameterMetadata(
				"TID",
				tidMd,
				RfcDirection.IMPORT,
				false));
			fmApiClearTID.Lock();
			fmApiCreateTID = new RfcFunctionMetadata("API_CREATE_TID");
			fmApiCreateTID.AddParameter(new RfcParameterMetadata(
				"TID",
				tidMd,
				RfcDirection.EXPORT,
				false));
			fmApiCreateTID.Lock();

			/*
			 * Parameter structure for ARFC_DEST_CONFIRM
			 */
			RfcStructureMetadata rfcExecSAP2ExServerParams;
			// A second structure, also named ARFCTID: the same four fields followed by ARFCDEST
			// (32 at 24, or 64 at 48) and ARFCLUWCNT (8 at 56, or 16 at 112), ending at 64 and
			// 128.
			rfcExecSAP2ExServerParams = new RfcStructureMetadata("ARFCTID");
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCIPID",
				RfcDataType.CHAR,
				8,
				0,
				16,
				0));
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCPID",
				RfcDataType.CHAR,
				4,
				8,
				8,
				16));
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCTIME",
				RfcDataType.CHAR,
				8,
				12,
				16,
				24));
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCTIDCNT",
				RfcDataType.CHAR,
				4,
				20,
				8,
				40));
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCDEST",
				RfcDataType.CHAR,
				32,
				24,
				64,
				48));
			rfcExecSAP2ExServerParams.AddField(new RfcFieldMetadata(
				"ARFCLUWCNT",
				RfcDataType.CHAR,
				8,
				56,
				16,
				112));
			rfcExecSAP2ExServerParams.SetTotalLength(64, 128);
			rfcExecSAP2ExServerParams.Lock();
			fmARfcDestConfirm = new RfcFunctionMetadata("ARFC_DEST_CONFIRM");
			fmARfcDestConfirm.AddParameter(new RfcParameterMetadata(
				"CALLID",
				rfcExecSAP2ExServerParams,
				RfcDirection.IMPORT,
				false));
			fmARfcDestConfirm.Lock();

			// RFC_PING has no parameters, so Ping only needs a call round trip to succeed.
			fmRfcPing = new RfcFunctionMetadata("RFC_PING");
			fmRfcPing.Lock();

			/*
			 * RFC_SERVER_RESOURCE_ATTRIBUTES
			 */
			md = new RfcStructureMetadata("RFC_SERVER_RESOURCE_ATTRIBUTES");
			// Same fields and offsets as the RFC_SERVER_RESOURCE_ATTRIBUTES rows above, up to
			// REASON_EXPLANATION.
			md.AddField(new RfcFieldMetadata(
				"SERVER_NAME",
				RfcDataType.CHAR,
				40,
				0,
				80,
				0));
			md.AddField(new RfcFieldMetadata(
				"HOST_NAME",
				RfcDataType.CHAR,
				32,
				40,
				64,
				80,
				0));
			md.AddField(new RfcFieldMetadata(
				"IP_ADDRESS",
				RfcDataType.CHAR,
				15,
				72,
				30,
				144));
			md.AddField(new RfcFieldMetadata(
				"IPV6_ADDRESS",
				RfcDataType.CHAR,
				45,
				87,
				90,
				174));
			md.AddField(new RfcFieldMetadata(
				"SERVICE",
				RfcDataType.CHAR,
				20,
				132,
				40,
				264));
			md.AddField(new RfcFieldMetadata(
				"REQUEST_NUMBER",
				RfcDataType.INT4,
				152,
				304));
			md.AddField(new RfcFieldMetadata(
				"MAX_REQUEST_NUMBER",
				RfcDataType.INT4,
				156,
				308));
			md.AddField(new RfcFieldMetadata(
				"REASON",
				RfcDataType.INT4,
				160,
				312));
			md.AddField(new RfcFieldMetadata(
				"REASON_EXPLANATION",
				RfcDataType.CHAR,
				120,
				164,
				240,
				316));

			/*
			 * Structure RETURN
			 */
			RfcStructureMetadata returnMd = new RfcStructureMetadata("RETURN");
			// NUM fields double like CHAR fields (NUMBER is 3 at 21, or 6 at 42). ROW, an INT4,
			// sits at 504 after PARAMETER ends at 502, but at 1004 directly after PARAMETER in the
			// second layout, so only the first layout has a gap.
			returnMd.AddField(new RfcFieldMetadata("TYPE", RfcDataType.CHAR, 1, 0, 2, 0, 0));
			returnMd.AddField(new RfcFieldMetadata("ID", RfcDataType.CHAR, 20, 1, 40, 2, 0));
			returnMd.AddField(new RfcFieldMetadata("NUMBER", RfcDataType.NUM, 3, 21, 6, 42, 0));
			returnMd.AddField(new RfcFieldMetadata("MESSAGE", RfcDataType.CHAR, 220, 24, 440, 48, 0));
			returnMd.AddField(new RfcFieldMetadata("LOG_NO", RfcDataType.CHAR, 20, 244, 40, 488, 0));
			returnMd.AddField(new RfcFieldMetadata("LOG_MSG_NO", RfcDataType.NUM, 6, 264, 12, 528, 0));
			returnMd.AddField(new RfcFieldMetadata("MESSAGE_V1", RfcDataType.CHAR, 50, 270, 100, 540, 0));
			returnMd.AddField(new RfcFieldMetadata("MESSAGE_V2", RfcDataType.CHAR, 50, 320, 100, 640, 0));
			returnMd.AddField(new RfcFieldMetadata("MESSAGE_V3", RfcDataType.CHAR, 50, 370, 100, 740, 0));
			returnMd.AddField(new RfcFieldMetadata("MESSAGE_V4", RfcDataType.CHAR, 50, 420, 100, 840, 0));
			returnMd.AddField(new RfcFieldMetadata("PARAMETER", RfcDataType.CHAR, 32, 470, 64, 940, 0));
			returnMd.AddField(new RfcFieldMetadata("ROW", RfcDataType.INT4, 4, 504, 4, 1004, 0));
			returnMd.AddField(new RfcFieldMetadata("FIELD", RfcDataType.CHAR, 30, 508, 60, 1008, 0));
			returnMd.AddField(new RfcFieldMetadata("SYSTEM", RfcDataType.CHAR, 10, 538, 20, 1068, 0));
			// SYSTEM at 538 plus 10 and at 1068 plus 20 gives the totals 548 and 1088.
			returnMd.SetTotalLength(548, 1088);
			returnMd.Lock();

			// SUSR_USER_CHANGE_PASSWORD_RFC takes three mandatory CHAR imports (BNAME 12 or 24,
			// PASSWORD and NEW_PASSWORD 40 or 80) and two INT1 flags, and exports the RETURN
			// structure.
			fmSUsrUserChangePasswordRfc =
				new RfcFunctionMetadata("SUSR_USER_CHANGE_PASSWORD_RFC");
			// IMPORT parameters:
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"BNAME",
					RfcDataType.CHAR,
					12,
					24,
					0,
					RfcDirection.IMPORT,
					true));
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"PASSWORD",
					RfcDataType.CHAR,
					40,
					80,
					0,
					RfcDirection.IMPORT,
					true));
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"NEW_PASSWORD",
					RfcDataType.CHAR,
					40,
					80,
					0,
					RfcDirection.IMPORT,
					true));
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"USE_NEW_EXCEPTION",
					RfcDataType.INT1,
					1,
					1,
					0,
					RfcDirection.IMPORT,
					true));
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"USE_BAPI_RETURN",
					RfcDataType.INT1,
					1,
					1,
					0,
					RfcDirection.IMPORT,
					true));
			// EXPORT parameters
			fmSUsrUserChangePasswordRfc.AddParameter(
				new RfcParameterMetadata(
					"RETURN",
					returnMd,
					RfcDirection.EXPORT,
					true));
			fmSUsrUserChangePasswordRfc.Lock();

			// Requires fmRfcPing, which is assigned and locked earlier in this constructor; a
			// static readonly field can only be assigned here.
			fmPing = new RfcFunction(fmRfcPing);
		}


		/// <summary>
		/// Keeps the caller's object in configurationParameters but works on a normalized copy, so
		/// later edits to the caller's object do not reach parameters. The name is written under
		/// NAME in the copy, which lets Compare reject renames. SetConfigTraceLevel must come after
		/// the copy because it reads TRACE from it.
		/// </summary>
		internal RfcDestination(string destName, RfcConfigParameters parameters) {
			this.parameters = (this.configurationParameters = parameters).NormalizedCopy(true);
			name = this.parameters["NAME"] = destName;

			SetConfigTraceLevel();
			mutex = new Mutex(this);
		}


		/// <summary>
		/// Destination for an incoming connection: empty parameters and the name BACK. A requested
		/// trace level below the minimum is combined with RfcTrace.MinimalTraceLevel by bitwise OR,
		/// which keeps the requested bits and adds the minimal ones.
		/// </summary>
		internal RfcDestination(RfcConnection conn, uint traceLevel) {
			this.parameters = new RfcConfigParameters();
			name = BACK;
			ConnectionForBack = conn;
			if (RfcTrace.MinimalTraceLevelViolated(traceLevel)) {
				uint minimalTraceLevel =
						traceLevel
						|
						RfcTrace.MinimalTraceLevel;
				RfcTrace.LogInfo(
						"Creating destination with trace level \"{0}\" violates minimal trace level \"{1}\". Using trace level \"{2}\" instead.",
						RfcTrace.TraceLevelToString(traceLevel),
						RfcTrace.TraceLevelToString(RfcTrace.MinimalTraceLevel),
						RfcTrace.TraceLevelToString(minimalTraceLevel));
				traceLevel = minimalTraceLevel;
			}
			
			// A private reference, so later TraceLevel changes affect only this destination.
			this.traceLevel = new TraceLevelReference(traceLevel);
			mutex = new Mutex(this);
		}

        public string Name {
			get {
				return name;
			}
		}

		/// <summary> Backend user used for the listener's connection
		///        (if we are the listener).  Needed to reject
		///        attempts to register an incoming TCP connection
		///        (from gateway) on an existing RFC destination
		///        object. </summary>
		///
		internal string BackendUser {
			get {
				return backendUser;
			}
		}

		internal bool IsBack {
			get {
				return ConnectionForBack != null;
			}
		}

		/// <summary>
		/// Passes true as the third argument and returns the result directly, while
		/// AdjustPoolParameters passes false and checks for null.
		/// </summary>
		internal RfcConnectionPool Pool {
			get {
				return RfcConnectionPool.GetPool(this, false, true);
			}
		}

		internal RfcConfigParameters ConfigurationParameters {
			get {
				return configurationParameters;
			}
			set {
				configurationParameters = value;
			}
		}

		/// <summary>
		/// Static: setting it through any access point replaces the handler for every destination.
		/// </summary>
		public static PasswordChangeHandler PasswordChangeCallback {
			get {
				return passwordChangeCallback;
			}
			set {
				passwordChangeCallback = value;
			}
		}

		public static OnPasswordChangedHandler OnPasswordChangedCallback {
			get {
				return onPasswordChangedCallback;
			}
			set {
				onPasswordChangedCallback = value;
			}
		}

		/// <summary>
		/// The first non-null user is recorded, and a later different user throws
		/// RfcLogonException. For example, "U1" then "U2" throws, and since string != is ordinal,
		/// "u1" after "U1" throws too. A null first user leaves backendUser null, so the next call
		/// records again.
		/// </summary>
		internal virtual void CheckUser(string user) {
			if (backendUser == null) {
				backendUser = user;
			} else if (user != backendUser) {
				throw new RfcLogonException("user inconsistency detected: old user " + backendUser + " vs new user " + user);
			}
		}

		/// <summary>
		/// Refreshes the SSO2 ticket in configurationParameters and copies it into parameters only
		/// when the new ticket is non-null and differs from the current one. A null new ticket
		/// leaves the old one in place. BACK destinations never set configurationParameters, so for
		/// them this returns at once.
		/// </summary>
		internal void UpdateTicket() {
			if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
			}
			lock(mutex) {
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}

				try {
					if (configurationParameters == null) {
						return;
					}

					String ticket1;
					parameters.TryGetValue("MYSAPSSO2", out ticket1);
					configurationParameters.UpdateSSO2Ticket();
					String ticket2;
					configurationParameters.TryGetValue("MYSAPSSO2", out ticket2);
					if (ticket2 != null && !ticket2.Equals(ticket1))
						parameters["MYSAPSSO2"] = ticket2;
				}
				finally {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// Asks the backend, through this destination, which user a base64 ticket belongs to, and
		/// returns the USER_ID export.
		/// </summary>
		private string FetchTicketUser(String base64EncodedTicket) {
			if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), classMutex);
			}
			// Building and locking the metadata under classMutex means concurrent first callers
			// create it only once; the remote call itself runs after the lock is released.
			lock (classMutex) {
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), classMutex);
				}

				try {
					if (fmSusrCheckLogonData == null) {
						fmSusrCheckLogonData = new RfcFunctionMetadata("SUSR_CHECK_LOGON_DATA");

						// Logon Data
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "AUTH_METHOD",
							  RfcDataType.CHAR,
							  1,
							  2,   // sufffices as long as only ticket based auth will be queried
							  RfcDirection.IMPORT,
							  false)); // not mandatory
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "USERID",
							  RfcDataType.CHAR,
							  12,
							  24,
							  RfcDirection.IMPORT,
							  true)); // mandatory
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "ALIASNAME",
							  RfcDataType.CHAR,
							  40,
							  80,
							  RfcDirection.IMPORT,
							  true));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "PASSWORD",
							  RfcDataType.CHAR,
							  40,
							  80,
							  RfcDirection.IMPORT,
							  true)); // should not be needed, sufficient as long as only ticket based auth is queried
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "AUTH_DATA",
							  RfcDataType.STRING,
							  RfcDirection.IMPORT,
							  true));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "EXTID_TYPE",
							  RfcDataType.CHAR,
							  2,
							  4,
							  RfcDirection.IMPORT,
							  true));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "LANGUAGE",
							  RfcDataType.CHAR,
							  2,
							  4,
							  RfcDirection.IMPORT,
							  true));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "USE_NEW_EXCEPTION",
							  RfcDataType.INT1,
							  RfcDirection.IMPORT,
							  true)); // mandatory
						// Result parameters
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "TICKET",
							  RfcDataType.STRING,
							  RfcDirection.EXPORT,
							  false)); // depends on logon success
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "USER_ID",
							  RfcDataType.CHAR,
							  12,
							  24,
							  RfcDirection.EXPORT,
							  false));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "PWDSTATE",
							  RfcDataType.INT4,
							  RfcDirection.EXPORT,
							  false));
						fmSusrCheckLogonData.AddParameter(
						  new RfcParameterMetadata(
							 "PWD_CHANGE_SSO",
							 RfcDataType.INT1,
							 RfcDirection.EXPORT,
							 false));
						fmSusrCheckLogonData.AddParameter(
						   new RfcParameterMetadata(
							  "ALLOW_PWD_DELETION",
							  RfcDataType.CHAR,
							  1,
							  2,
							  RfcDirection.EXPORT,
							  false));

						// Exceptions
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "USER_OR_PASSWORD_INCORRECT"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "USER_LOCKED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "USER_OUTSIDE_VALIDITY"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "USER_REQUIRES_SNC_LOGON"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "PASSWORD_ATTEMPTS_LIMITED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "PASSWORD_LOGON_DISABLED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "USER_HAS_NO_PASSWORD"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "INITIALPASSWORD_EXPIRED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "PRODUCTIVE_PASSWORD_EXPIRED"));
						fmSusrCheckLogonData.AddAbapException
						   (new RfcAbapExceptionMetadata(
								"AUTH_METHOD_REQUIRES_SNC"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "TICKET_LOGON_DISABLED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "TICKET_ENCODING_ERROR"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "TICKET_ISSUER_NOT_VERIFIED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "TICKET_ISSUER_NOT_TRUSTED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "TICKET_EXPIRED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "X509_LOGON_DISABLED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "X509_ENCODING_ERROR"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "NO_USERID_FOR_ALIASNAME"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "EXTID_LOGON_DISABLED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "NO_MAPPING_FOUND"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "MAPPING_AMBIGUOUS"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "INTERNAL_ERROR"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "AUTH_METHOD_NOT_SUPPORTED"));
						fmSusrCheckLogonData.AddAbapException(
						   new RfcAbapExceptionMetadata(
							  "LOGON_DATA_INCOMPLETE"));
						fmSusrCheckLogonData.Lock();
					}
				}
				finally {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.EndLockingEntry();
					}
				}
			}

			// Only AUTH_METHOD, set to "T", and AUTH_DATA are filled in here.
			IRfcFunction fm = fmSusrCheckLogonData.CreateFunction();

			// set input arguments
			fm.SetValue("AUTH_METHOD", "T");
			fm.SetValue("AUTH_DATA", base64EncodedTicket);

			// Runs over this destination's own connections, so a failed ticket check surfaces as
			// an exception in Compare and then in UpdateOrRemove.
			fm.Invoke(this);

			return fm.GetString("USER_ID"); 
		}

		/// <summary>
		/// Checks the host settings in a fixed order, MSHOST, then ASHOST, then WSHOST, and
		/// validates only the first non-empty one. For example, ASHOST without SYSNR passes when
		/// MSHOST is set.
		/// </summary>
		internal void CheckConfiguration() {
			String val;
			// With a message server, SYSID or MSSERV must be non-empty; if both are missing or
			// empty, this throws.
			if (parameters.TryGetValue("MSHOST", out val) && !string.IsNullOrEmpty(val)) {
				if ((!parameters.TryGetValue("SYSID", out val) || String.IsNullOrEmpty(val)) &&
					(!parameters.TryGetValue("MSSERV", out val) || String.IsNullOrEmpty(val))) {
					throw new RfcConfigurationException("Missing required parameter: When using load balancing via message server, either SYSID or MSSERV needs to be in the set of configuration parameters.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
			} else if (parameters.TryGetValue("ASHOST", out val) && !string.IsNullOrEmpty(val)) {
				if (!parameters.TryGetValue("SYSNR", out val) || string.IsNullOrEmpty(val)) {
					throw new RfcConfigurationException("Missing required parameter: When using a concrete application server, SYSNR needs to be in the set of configuration parameters.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
			} else if (parameters.TryGetValue("WSHOST", out val) && !string.IsNullOrEmpty(val)) {
				// WSPORT must be present and parse as an int: "443" passes, while "wss" or an
				// empty value throws.
				if (!parameters.TryGetValue("WSPORT", out val) || String.IsNullOrEmpty(val)) {
					throw new RfcConfigurationException("Missing required parameter: When using a websocket connection to application server, WSPORT needs to be in the set of configuration parameters.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				} else {
					int parsedValue;
					if (int.TryParse(val, out parsedValue) == false) { 
						throw new RfcConfigurationException("WSPORT is not a number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				}
				// A non-empty PROXY_HOST needs a non-empty numeric PROXY_PORT; without PROXY_HOST
				// the port is not checked at all.
				if (parameters.TryGetValue("PROXY_HOST", out val) && !string.IsNullOrEmpty(val) &&
					(!parameters.TryGetValue("PROXY_PORT", out val) || String.IsNullOrEmpty(val))) {
					throw new RfcConfigurationException("Missing required parameter: When using a websocket connection with proxy to application server, PROXY_PORT needs to be in the set of configuration parameters.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				} else if (parameters.TryGetValue("PROXY_HOST", out val) && !string.IsNullOrEmpty(val) &&
					parameters.TryGetValue("PROXY_PORT", out val) && !string.IsNullOrEmpty(val)) {
					int parsedValue;
					if (int.TryParse(val, out parsedValue) == false) { 
						throw new RfcConfigurationException("PROXY_PORT is not a number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				}
				if (parameters.TryGetValue("WS_PING_CHECK_INTERVAL", out val) && !string.IsNullOrEmpty(val)) {
					int parsedValue;
					if (int.TryParse(val, out parsedValue) == false) { 
						throw new RfcConfigurationException("WS_PING_CHECK_INTERVAL is not a number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				}
				// Each of these flags may be missing, empty, "1" or "0"; any other value, such as
				// "true", throws.
				if (parameters.TryGetValue("USE_TLS", out val) && !string.IsNullOrEmpty(val) && !"1".Equals(val) && !"0".Equals(val)) {
					throw new RfcConfigurationException("USE_TLS needs to be a valid parameter: 1 or 0.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				if (parameters.TryGetValue("TLS_CLIENT_CERTIFICATE_LOGON", out val) && !string.IsNullOrEmpty(val) && !"1".Equals(val) && !"0".Equals(val)) {
					throw new RfcConfigurationException("TLS_CLIENT_CERTIFICATE_LOGON needs to be a valid parameter: 1 or 0.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				if (parameters.TryGetValue("TLS_TRUST_ALL", out val) && !string.IsNullOrEmpty(val) && !"1".Equals(val) && !"0".Equals(val)) {
					throw new RfcConfigurationException("TLS_TRUST_ALL needs to be a valid parameter: 1 or 0.", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}

			} else {
				// Reached when MSHOST, ASHOST and WSHOST are all missing or empty.
				throw new RfcConfigurationException("Not any kind of host is specified", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
			}
		}

		/// <summary>
		/// Applies a configuration change under the destination mutex. A destination that is no
		/// longer valid is treated as REPLACE without comparing; otherwise Compare picks the
		/// action.
		/// </summary>
		internal virtual void UpdateOrRemove(RfcConfigParameters updatedParameters,
			bool mergeUpdatedParameters = false) {
			// Captured before the lock so that the begin and end API trace entries use the same
			// level even when an UPDATE changes TRACE.
			uint localTraceLevel = traceLevel.level;

			if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
			}
			lock(mutex) {
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}

				if (RfcUtilities.IsTraceOn(localTraceLevel, RfcTracing.TILEVEL_API)) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), updatedParameters,
						mergeUpdatedParameters);
				}
				try {
					UpdateAction action = IsValid() ? Compare(updatedParameters, mergeUpdatedParameters) : UpdateAction.REPLACE;
					if (RfcUtilities.IsTraceOn(localTraceLevel, RfcTracing.TILEVEL_API)) {
						RfcTrace.WriteText("Update action is {0}", action);
					}
					switch (action) {
						case UpdateAction.NONE:
							break;

						case UpdateAction.UPDATE:
							// if not merging, clear parameters 
							if (!mergeUpdatedParameters) {
								// Without merging, the new set replaces the old one wholesale, so
								// keys missing from updatedParameters are dropped.
								parameters.Clear();
							}

							// Values are normalized the same way as in the constructor, and
							// CheckConfiguration then validates the combined result.
							updatedParameters.NormalizedCopyTo(parameters, true);
							CheckConfiguration();
							SetConfigTraceLevel();

							// some parameter might have been changed that is effective immediately:
							AdjustPoolParameters();

							// MODIFIED still passes IsValid, so existing users of this instance
							// keep working.
							MarkModified();
							RfcDestinationManager.SetCertStore(this);
							break;

						case UpdateAction.REPLACE:
							// REPLACED makes IsValid false, so GetClient and Repository on this
							// instance throw from now on; the instance is also removed from the
							// manager's cache.
							MarkReplaced();
							RfcDestinationManager.RemoveFromCache(this, false);
							break;
					}
					if (RfcUtilities.IsTraceOn(localTraceLevel, RfcTracing.TILEVEL_API)) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
					}
				} catch (Exception t) {
					if (localTraceLevel != 0) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
					}
					throw;
				}

				finally {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// Pushes the current parameters to this destination's pool for normal calls and to its
		/// pool for repository calls (the second argument has the same meaning as in GetClient); a
		/// null result is skipped.
		/// </summary>
		internal void AdjustPoolParameters() {
			// Both flags are read once so the begin, end and locking trace calls stay paired even
			// if levels change meanwhile.
			bool needsLocking = RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS);
			bool needsTracing = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_API);

			if (needsLocking) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
			}
			lock(mutex) {
				if (needsLocking) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}

				if (needsTracing) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod());
				}
				try {
					RfcConnectionPool pool = RfcConnectionPool.GetPool(this, false, false);
					if (pool != null) {
						pool.AdjustAttributes(parameters);
					}

					pool = RfcConnectionPool.GetPool(this, true, false);
					if (pool != null) {
						pool.AdjustAttributes(parameters);
					}

					if (needsTracing) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
					}
				} catch (Exception t) {
					if (needsTracing) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
					}
					throw;
				}
				finally {
					if(needsLocking) {
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// True when the partner release number is above 463: 464 gives true, 463 gives false.
		/// Reading SystemAttributes may contact the backend on first use.
		/// </summary>
		internal bool UnicodeEnabled {
			get {
				return SystemAttributes.PartnerReleaseNumber >
					463;
			}
		}

		private enum SystemUnicodeState {
			UNKNOWN,
			NON_UNICODE,
			UNICODE
		}

		private SystemUnicodeState systemUnicodeState;

		/// <summary>
		/// Decided once from the code page's decimal text: a code page whose text starts with "41"
		/// counts as UNICODE, any other as NON_UNICODE. The result is cached in systemUnicodeState,
		/// and ResetRepository does not clear it.
		/// </summary>
		internal bool IsSystemUnicode {
			get {
				if (systemUnicodeState == SystemUnicodeState.UNKNOWN) {
					systemUnicodeState =
						SystemAttributes
						.CodePage
						.ToString()
						.StartsWith("41")
							? SystemUnicodeState.UNICODE
							: SystemUnicodeState.NON_UNICODE;
				}
				return systemUnicodeState == SystemUnicodeState.UNICODE;
			}
		}

		/// <summary>
		/// Fills attributes over a connection from GetClient(true) and releases that connection in
		/// every case; failures are logged with the parameter set and rethrown.
		/// </summary>
		private void SetAttributeValues() {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_API);
			if (trace) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), attributes);
			}

			RfcConnection conn = null;
			try {
				conn = GetClient(true);
				conn.SetAttributeValues(attributes);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
				}
			} catch (Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			} finally {
				if (conn != null) {
					conn.Release();
				}
			}
		}

		/// <summary>
		/// With TRACE present, parses a fresh reference, raises it to the minimal level and writes
		/// a banner. Without TRACE, it restores the shared default unless that is already in use.
		/// </summary>
		private void SetConfigTraceLevel() {
			string val;
			if (parameters.TryGetValue("TRACE", out val)) {
				uint oldTraceLevel = traceLevel.level;
				traceLevel = RfcTrace.StringToTraceLevelReference(val);
				if (RfcTrace.MinimalTraceLevelViolated(traceLevel.level)) {
					uint configTraceLevel = traceLevel.level;
					traceLevel.level |= RfcTrace.MinimalTraceLevel;
					RfcTrace.LogInfo(
							"Setting destination trace level \"{0}\" via destination configuration violates minimal trace level \"{1}\". Setting \"{2}\" instead.",
							RfcTrace.TraceLevelToString(configTraceLevel),
							RfcTrace.TraceLevelToString(RfcTrace.MinimalTraceLevel),
							RfcTrace.TraceLevelToString(traceLevel.level));
				}
				// For example, going from 0 to a non-zero level writes the banner, while setting
				// the same non-zero level again does not.
				if (traceLevel.level != 0 && oldTraceLevel != traceLevel.level) {
					RfcTrace.WriteText("------ Destination {0}: tracing {1} ------",
									name, RfcTrace.TraceLevelToString(traceLevel.level));
				}
			} else if (!IsUsingDefaultTraceLevel()) {
				SetDefaultTraceLevel();
				if (traceLevel.level != 0) {
					RfcTrace.WriteText("------ Destination {0}: default tracing {1} ------",
									name, RfcTrace.TraceLevelToString(traceLevel.level));
				}
			}
		}

		/// <summary>
		/// The live internal set, including sensitive entries; the public Parameters property
		/// returns a stripped copy instead.
		/// </summary>
		internal RfcConfigParameters AllParameters {
			get {
				return parameters;
			}
		}

		internal virtual string Identifier {
			get {
				return name;
			}
		}

		/// <summary>
		/// Each call builds a new copy with sensitive entries removed, so changes made by callers
		/// never reach the destination.
		/// </summary>
		public RfcConfigParameters Parameters {
			get {
				RfcConfigParameters copy = new RfcConfigParameters(parameters);
				RfcUtilities.RemoveSensitiveParameters(copy);
				return copy;
			}
		}

		public bool IsShutDown {
			get {
				return isShutDown;
			}
		}

		/// <summary>
		/// Resolves the repository lazily under the mutex. Invalid destinations throw. BACK
		/// destinations take the repository of the incoming connection's server. Others fetch it
		/// for RepositoryDestination when none is cached or when a separate repository destination
		/// has become invalid.
		/// </summary>
		public RfcRepository Repository
		{
			get
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}
				lock(mutex) {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
					}
					try {
						if(!IsValid()) {
							throw new RfcInvalidStateException(
								"cannot get repository of invalid destination " + name);
						} else if(IsBack) {
							if(repository == null) {
								// Fetched once; after that the cached value is returned until
								// ResetRepository clears it.
								repository = ConnectionForBack.RFCServer.Repository;
							}
						} else if(repository == null || (repositoryDestination != null 
							&& !ReferenceEquals(repositoryDestination, this)
							&& !repositoryDestination.IsValid())) {
							// RepositoryDestination takes the same mutex again; C# lock is
							// re-entrant on the owning thread, so this does not block.
							repository = RfcRepository.GetRepositoryForDestination(
								RepositoryDestination);
						}
					}
					finally {
						if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
							RfcTrace.EndLockingEntry();
						}
					}
				}
				return repository;
			}
		}

		/// <summary>
		/// Works in two steps: create the attributes object under the mutex, throwing after
		/// shutdown, then fetch remote values under a lock on that object. This keeps the
		/// destination mutex free during the round trip and lets only one thread fetch.
		/// </summary>
		public RfcSystemAttributes SystemAttributes {
			get {
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}
				lock (mutex) {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
					}
					try {
						if(isShutDown) {
							throw new RfcInvalidStateException("Cannot obtain system attributes from shut-down destination " +name);
						} else if(attributes == null) {
							attributes = new RfcSystemAttributes();
						}
					}
					finally {
						if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
							RfcTrace.EndLockingEntry();
						}
					}
				}

				// Make sure we have fetched the system attributes from the remote peer.
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), attributes);
				}
				lock (attributes) {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), attributes);
					}
					try {
						// sysID acts as the "already fetched" marker; while it stays null, for
						// example after a failed fetch, each read tries again.
						if(attributes.sysID == null) {
							SetAttributeValues();
						}
					}
					finally {
						if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
							RfcTrace.EndLockingEntry();
						}
					}
				}
				return attributes; 
			}
		}

		/// <summary> Internal access to the repository destination.  Protected by
		///					the destination mutex in case we clone (reset) it.
		///					</summary>
		///
		internal RfcDestination RepositoryDestination {
			get {
				if (RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}
				lock (mutex) {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
					}
					try {
						// Re-resolved when missing or invalid. A REPOSITORY_DESTINATION naming
						// another destination is looked up through RfcDestinationManager. If the
						// key is missing or equals this destination's name, this destination
						// serves its own repository.
						if(repositoryDestination == null || !repositoryDestination.IsValid()) {
							String repDestName = null;
							if(
								parameters.TryGetValue(
									"REPOSITORY_DESTINATION",
									out repDestName) 
								&& repDestName != name) {
								try {
									repositoryDestination = RfcDestinationManager.GetDestination(repDestName);
								} catch(Exception t) {
									// A failed lookup falls back to this instance and is logged
									// rather than thrown, so Repository still gets a destination
									// to use.
									repositoryDestination = this;
									RfcTrace.LogError(t);
									if(RfcUtilities.IsTraceOn(TraceLevel,
											RfcTracing.TILEVEL_API)) {
										RfcTrace.WriteText(
											"Unable to obtain repository destination {0} of destination {1}: {2}",
											repDestName,
											name,
											t.Message);
									}
								}
							} else {
								repositoryDestination = this;
							}
						}
					}
					finally {
						if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
							RfcTrace.EndLockingEntry();
						}
					}
				}
				return repositoryDestination;
			}
		}

		/// <summary>
		/// Returns null for a missing key; the public getters below add a default with ?? only
		/// where they need one.
		/// </summary>
		internal virtual string GetParameter(string key) {
			string val;
			if(!parameters.TryGetValue(key, out val)) {
				return null;
			}
			return val;
		}

		/// <summary>
		/// The setter acts only when the shared default is still in use or the value differs. A
		/// level below the minimum is ORed with RfcTrace.MinimalTraceLevel and logged.
		/// </summary>
		public uint TraceLevel {
			get {
				return traceLevel.level;
			}
			internal set {
				if(ReferenceEquals(traceLevel, RfcTrace.defaultTraceLevel)
						|| value != traceLevel.level) {
					if(RfcTrace.MinimalTraceLevelViolated(value)) {
						uint minimalTraceLevel =
							value
							|
							RfcTrace.MinimalTraceLevel;
						RfcTrace.LogInfo(
							"Setting destination trace level \"{0}\" violates minimal trace level \"{1}\". Setting trace level \"{2}\" instead.",
							RfcTrace.TraceLevelToString(value),
							RfcTrace.TraceLevelToString(RfcTrace.MinimalTraceLevel),
							RfcTrace.TraceLevelToString(minimalTraceLevel));
						value = minimalTraceLevel;
					}
					// Other destinations may still point at the shared default, so it is replaced
					// by a new reference instead of being changed in place.
					if(ReferenceEquals(traceLevel, RfcTrace.defaultTraceLevel)) {
						traceLevel = new TraceLevelReference(value);
					} else {
						traceLevel.level = value;
					}
				}
			}
		}

		public bool IsUsingDefaultTraceLevel() {
			return ReferenceEquals(traceLevel, RfcTrace.defaultTraceLevel);
		}

		/// <summary>
		/// Puts this destination back on the shared reference, so later changes to the process
		/// default apply to it again.
		/// </summary>
		internal void SetDefaultTraceLevel() {
			traceLevel = RfcTrace.defaultTraceLevel;
		}

		// Parameters
		public String User {
			get {
				return GetParameter("USER");
			}
		}

		public String AliasUser {
			get {
				return GetParameter("ALIAS_USER");
			}
		}

		public String Client {
			get {
				return GetParameter("CLIENT");
			}
		}

		public String SystemNumber {
			get { 
				return GetParameter("SYSNR");
			}
		}
		public String SystemID {
			get {
				return GetParameter("SYSID");
			}
		}

		public String Language {
			get {
				return GetParameter("LANG");
			}
		}

		public String AppServerHost {
			get {
				return GetParameter("ASHOST");
			}
		}
		public String AppServerService {
			get {
				return GetParameter("ASSERV");
			}
		}

		public String MessageServerHost {
			get {
				return GetParameter("MSHOST");
			}
		}

		public String MessageServerService {
			get {
				return GetParameter("MSSERV");
			}
		}

		public String LogonGroup {
			get {
				return GetParameter("GROUP");
			}
		}

		public String SAPRouter {
			get {
				return GetParameter("SAPROUTER");
			}
		}

		public String Codepage {
			get {
				return GetParameter("CODEPAGE");
			}
		}
		public String PartnerCharSize {
			get {
				return GetParameter("PCS");
			}
		}

		public String UseSAPCodepages {
			get {
				return GetParameter("USE_SAP_CODEPAGES") ?? String.Empty;
			}
		}

		/// <summary>
		/// These defaults apply only when GetParameter returns null; a configured value, even an
		/// unusual one, is returned as it is.
		/// </summary>
		public String UseSymbolicNames {
			get {
				return GetParameter("USE_SYMBOLIC_NAMES") ?? "0";
			}
		}

		public String LogonCheck {
			get {
				return GetParameter("LCHECK") ?? "1";
			}
		}

		public String SncMode {
			get {
				return GetParameter("SNC_MODE");
			}
		}

		public String SncMyName {
			get {
				return GetParameter("SNC_MYNAME");
			}
		}
		public String SncPartnerName {
			get {
				return GetParameter("SNC_PARTNERNAME");
			}
		}
		public String SncLibraryPath {
			get {
				return GetParameter("SNC_LIB");
			}
		}
		public String SncQOP {
			get {
				return GetParameter("SNC_QOP") ?? "8";
			}
		}
		public String SncSSO {
			get {
				return GetParameter("SNC_SSO") ?? "1";
			}
		}
		public String UseSAPGui {
			get {
				return GetParameter("USE_SAPGUI") ?? "0";
			}
		}
		public String AbapDebug {
			get {
				return GetParameter("ABAP_DEBUG") ?? "0";
			}
		}
		public String NoCompression {
			get {
				return GetParameter("NO_COMPRESSION") ?? "0";
			}
		}
		public String NoBasXml {
			get {
				return GetParameter("NO_BASXML") ?? "0";
			}
		}
		public String Delta {
			get {
				return GetParameter("DELTA") ?? "1";
			}
		}
		public String OnCharacterConversionError {
			get {
				return GetParameter("ON_CCE") ?? "1";
			}
		}
		public String CharacterFaultIndicatorToken {
			get {
				return GetParameter("CFIT") ?? "#";
			}
		}

		/// <summary>
		/// Pool defaults come from RfcConnectionPool constants and are converted to text, so every
		/// getter returns a string.
		/// </summary>
		public String PoolSize {
			get {
				return GetParameter("POOL_SIZE") ?? Convert.ToString(RfcConnectionPool.POOLSIZE_DEFAULT);
			}
		}

		public String PeakConnectionsLimit {
			get {
				return GetParameter("MAX_POOL_SIZE") ?? Convert.ToString(RfcConnectionPool.PEAK_CONN_LIMIT_DEFAULT);
			}
		}

		public String PoolIdleTimeout {
			get {
				return GetParameter("POOL_IDLE_TIMEOUT") ?? Convert.ToString(RfcConnectionPool.POOL_IDLE_TIMEOUT_DEFAULT);
			}
		}

		public String ConnectionIdleTimeout {
			get {
				return GetParameter("IDLE_TIMEOUT") ?? Convert.ToString(RfcConnectionPool.CONN_IDLE_TIMEOUT_DEFAULT);
			}
		}

		/// <summary>
		/// Falls back to IDLE_TIMEOUT, and then to the pool's connection idle default.
		/// </summary>
		public String RepositoryConnectionIdleTimeout
		{
			get {
				return GetParameter("REP_CONN_IDLE_TIMEOUT") ?? ConnectionIdleTimeout;
			}
		}

		public String IdleCheckTime {
			get {
				return GetParameter("IDLE_CHECK_TIME") ?? Convert.ToString(RfcConnectionPool.IDLE_CHECKTIME_DEFAULT);
			}
		}

		public String MaxPoolWaitTime {
			get {
				return GetParameter("MAX_POOL_WAIT_TIME");
			}
		}

		public String WebSocketHost {
			get {
				return GetParameter("WSHOST");
			}
		}

		public String WebSocketPort {
			get {
				return GetParameter("WSPORT");
			}
		}

		/// <summary>
		/// Defaults to "1", while CheckConfiguration accepts "1", "0", an empty value or no value
		/// for USE_TLS.
		/// </summary>
		public String UseTLS {
			get {
				return GetParameter("USE_TLS") ?? "1";
			}
		}

		public String X509CertSubjectDN
		{
			get { 
				return GetParameter("X509CERT_SUBJECT_DN");
			}
		}

		public String X509CertIssuerDN
		{
			get { 
				return GetParameter("X509CERT_ISSUER_DN");
			}
		}

		public String X509CertSerialnumber
		{
			get { 
				return GetParameter("X509CERT_SERIALNUMBER");
			}
		}

		public String TLSClientCertificateLogon {
			get {
				return GetParameter("TLS_CLIENT_CERTIFICATE_LOGON") ?? "0";
			}
		}

		public String TLSTrustAll {
			get {
				return GetParameter("TLS_TRUST_ALL") ?? "0";
			}
		}

		public String WsAppServerInstance {
			get {
				return GetParameter("WS_APPSERVER_INSTANCE") ?? "";
			}
		}

		public String WebsocketPingCheckInterval {
			get {
				String retValue = GetParameter("WS_PING_CHECK_INTERVAL");
				return retValue ?? WebSocketClientDriver.DefaultPingCheckInterval.ToString();
			}
		}

		public String ProxyHost {
			get {
				return GetParameter("PROXY_HOST");
			}
		}

		public String ProxyPort {
			get {
				return GetParameter("PROXY_PORT");
			}
		}

		public String ProxyUser {
			get {
				return GetParameter("PROXY_USER");
			}
		}
		public String SerializationFormat {
			get {
				return GetParameter("SERIALIZATION_FORMAT") ?? "rowbased";
			}
		}
		/// <summary>
		/// Only "columnbased" gets the network appended, for example "columnbased/LAN" when NETWORK
		/// is missing; "rowbased" is returned unchanged.
		/// </summary>
		public String SerializationName {
			get {
				String serializationFormat = SerializationFormat;
				return "columnbased".Equals(serializationFormat)
					? serializationFormat + "/" + Network
					: serializationFormat;
			}
		}
		/// <summary>
		/// "rowbased" maps to 0 and "columnbased" to the mask for Network. Any other
		/// SERIALIZATION_FORMAT throws here, because CheckConfiguration does not look at this key.
		/// </summary>
		internal ushort SerializationMask {
			get {
				switch (SerializationFormat) {
					case "columnbased":	return CbRfcUtils.SerializationMask(Network);
					case "rowbased":	return 0;
					default:			throw new RfcInvalidParameterException("invalid serialization format: " + SerializationFormat);
				}
			}
		}
		public String Network {
			get {
				return GetParameter("NETWORK") ?? "LAN";
			}
		}

		/// <summary>
		/// BACK destinations refuse. Others get an RfcCustomDestination based on this one, named
		/// "Custom_destination_" followed by this name, for example "Custom_destination_DEV".
		/// </summary>
		public virtual RfcCustomDestination CreateCustomDestination() {
			if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API)) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod());
			}
			try {
				if (IsBack) {
					throw new RfcInvalidStateException("cannot create a custom destination of destination " + name);
				}
				RfcCustomDestination dest = new RfcCustomDestination("Custom_destination_" + name, this);
				if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API)) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), dest.ToString());
				}
				return dest;
			} catch (Exception t) {
				RfcTrace.LogError(t);
				if(RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API)) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Calls API_CREATE_TID over a pooled connection, releases the connection, then joins the
		/// four fields of the returned structure into one string.
		/// </summary>
		public RfcTID CreateTransactionID() {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API);
			try {
				if (trace) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod());
				}
				if (IsBack) {
					throw new RfcInvalidStateException("cannot obtain a transaction ID through destination " + name);
				} else {
					RfcConnection conn = GetClient(false);
					RfcFunction fm = new RfcFunction(fmApiCreateTID);
					try {
						fm.RfcCallReceive(conn);
					} finally {
						if(conn != null) 
							conn.Release();
					}
					// Read after the release; the export values are already held in fm.
					IRfcStructure tid = fm.GetStructure(0);
					StringBuilder tidBuffer = new StringBuilder(24);
					tidBuffer.Append(tid.GetString(0));	// ARFCIPID
					tidBuffer.Append(tid.GetString(1));	// ARFCPID
					tidBuffer.Append(tid.GetString(2));	// ARFCTIME
					// Fields of 8, 4, 8 and 4 characters give a 24-character TID, which matches
					// the buffer's capacity.
					tidBuffer.Append(tid.GetString(3)); 	// ARFCTIDCNT
					string tidString = tidBuffer.ToString();
					if (trace) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), tidString);
					}
					return new RfcTID(tidString);
				}
			} catch (Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// A null tid makes this do nothing except trace. Otherwise the 24-character TID is split
		/// back into the four ARFCTID fields and sent with RFC_CONFIRM_TID. A shorter string makes
		/// String.CopyTo throw ArgumentOutOfRangeException, which is logged and rethrown.
		/// </summary>
		public void ConfirmTransactionID(RfcTID tid) {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API);
			try {
				if (trace) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), tid);
				}
				if (IsBack) {
					throw new RfcInvalidStateException("cannot confirm a transaction ID through destination " + name);
				} else if (tid != null) {
					RfcConnection conn = GetClient(false);
					RfcFunction fm = new RfcFunction(fmApiClearTID);
					IRfcDataContainer tids = fm.GetStructure(0);
					char[] tidSliceIPID = new char[8];
					char[] tidSliceCounter = new char[4];
					// The two arrays are reused for both halves: characters 0–7 and 8–11 fill
					// fields 0 and 1, then characters 12–19 and 20–23 fill fields 2 and 3.
					tid.TID.CopyTo(0, tidSliceIPID, 0, 8);
					tid.TID.CopyTo(8, tidSliceCounter, 0, 4);
					tids.SetValue(0, tidSliceIPID);
					tids.SetValue(1, tidSliceCounter);
					tid.TID.CopyTo(12, tidSliceIPID, 0, 8);
					tid.TID.CopyTo(20, tidSliceCounter, 0, 4);
					tids.SetValue(2, tidSliceIPID);
					tids.SetValue(3, tidSliceCounter);
					// The confirmation runs with the connection set non-stateful. The previous
					// setting is restored before release, so the connection goes back in the state
					// it came out in.
					bool wasStateful = conn.Stateful;
					conn.Stateful = false;
					try {
						fm.RfcCallReceive(conn, RFCID.RFC_CONFIRM_TID);
					} finally {
						conn.Stateful = wasStateful;
						conn.Release();
					}
				}
				if(trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
				}
			} catch (Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Calls BGRFC_DEST_CONFIRM for the unit, sending the Guid in "N" format (32 hex digits, no
		/// hyphens) and the unit type as its integer value. A null uid fails when Uuid is read;
		/// like every failure here, the exception is logged and rethrown.
		/// </summary>
		public void ConfirmUnitID(RfcUnitID uid) {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API);
			if (trace) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), uid);
			}
			try {
				if (IsBack) {
					throw new RfcInvalidStateException("cannot confirm a unit ID through destination " + name);
				} else {
					RfcConnection conn = GetClient(false);
					RfcFunction fm = new RfcFunction(fmBGRfcDestConfirm);
					fm.KeepRfcServerContext = true;
					fm.SetValue("UNIT_ID", uid.Uuid.ToString("N"));
					fm.SetValue("UNIT_KIND", (int)uid.UnitType);
					try {
						fm.RfcCallReceive(conn);
					} finally {
						if(conn != null) 
							conn.Release();
					}
				}
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
				}
			} catch (Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Calls BGRFC_CHECK_UNIT_STATE_SERVER and casts its STATE integer to RfcUnitState. The
		/// finally block still releases the connection when the value is returned from inside the
		/// try.
		/// </summary>
		public RfcUnitState GetUnitState(RfcUnitID uid) {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API);
			if (trace) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), uid);
			}
			try {
				if (IsBack) {
					throw new RfcInvalidStateException("cannot get a unit state through destination " + name);
				} else {
					RfcFunction fm = new RfcFunction(fmBGRfcCheckUnitStateServer);
					fm.KeepRfcServerContext = true;
					fm.SetValue("UNIT_ID", uid.Uuid.ToString("N"));
					fm.SetValue("UNIT_KIND", (int)uid.UnitType);
					RfcConnection conn = GetClient(false);
					try {
						fm.RfcCallReceive(conn);
						RfcUnitState unitState = (RfcUnitState)fm.GetInt("STATE");
						if (trace) {
							RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), unitState.ToString());
						}
						return unitState;
					} finally {
						if(conn != null)
							conn.Release();
					}
				}
			} catch (Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Builds a fresh function from fmRfcPing on each call. For BACK destinations, GetClient
		/// returns the single incoming connection, which gets KeepRfcServerContext and is not
		/// released. Other destinations release their pooled connection.
		/// </summary>
		public void Ping() {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_PUBLIC_API);
			if (trace) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod());
			}
			try {
				RfcConnection conn = GetClient(false);
				
				RfcFunction fmPing = new RfcFunction(fmRfcPing);

				if(IsBack) {
					fmPing.KeepRfcServerContext = true;
				}
				try {
					fmPing.RfcCallReceive(conn);
				}
				finally {
					if(conn != null && !IsBack) {
						conn.Release();
				}
				}
				if(trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
				}
			} catch(Exception t) {
				RfcTrace.LogError(parameters.ToString(), t);
				if(trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Idempotent: only the first call sets isShutDown and shuts down the pools. From then on
		/// the flag makes IsValid false and makes SystemAttributes throw.
		/// </summary>
		internal void Shutdown(bool abortFctCalls) {
			if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
			}
			lock(mutex) {
				if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}

				bool trace = RfcUtilities.IsTraceOn(TraceLevel,RfcTracing.TILEVEL_API);
				if(trace) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), abortFctCalls);
				}
				try {
					if(!isShutDown) {
						isShutDown = true;
						RfcConnectionPool.ShutdownPools(this, abortFctCalls);
					}
					if(trace) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
					}
				} catch(Exception t) {
					if(trace) {
						RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
					}
					throw;
				}
				finally {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// These only change state; pools are not touched here.
		/// </summary>
		internal void MarkDeleted() {
			state = ConfigurationState.DELETED;
		}

		internal void MarkReplaced() {
			state = ConfigurationState.REPLACED;
		}

		internal void MarkModified() {
			state = ConfigurationState.MODIFIED;
		}

		/// <summary>
		/// A MODIFIED destination that is not shut down is valid; a REPLACED one is not, even
		/// before shutdown.
		/// </summary>
		internal virtual bool IsValid() {
			return !isShutDown && (state == ConfigurationState.ORIGINAL
				|| state == ConfigurationState.MODIFIED);
		}

		internal virtual ConfigurationState State {
			get {
				return state;
			}
		}

		/// <summary>
		/// Clears both fields under the mutex, so the next Repository read resolves the repository
		/// destination and the repository again; Compare calls this when REPOSITORY_DESTINATION
		/// changes.
		/// </summary>
		internal void ResetRepository() {
			if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
				RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
			}
			lock(mutex) {
				if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}

				if(RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_API)) {
					RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod());
				}

				repository = null;
				repositoryDestination = null;

				if(RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_API)) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
				}

				if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.EndLockingEntry();
				}
			}
		}

		/// <summary>
		/// Rejects invalid destinations, naming their state in the message. BACK destinations
		/// always get the same incoming connection; others get one from the normal or repository
		/// pool. Pooled connections must be released by the caller, as the public methods above do.
		/// </summary>
		internal RfcConnection GetClient(bool forRepository) {
			bool trace = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.TILEVEL_API);
			if (trace) {
				RfcTrace.BeginApi(this, System.Reflection.MethodBase.GetCurrentMethod(), forRepository);
			}
			try {
				if (!IsValid()) {
					throw new RfcInvalidStateException(
						"Cannot get a client connection: invalid destination " +
						name +
						" (" +
						state +
						")");
				}

				// The connection takes on this destination's current trace level each time it is
				// handed out.
				RfcConnection conn =
					ConnectionForBack != null
						? ConnectionForBack
						: RfcConnectionPool
							.GetPool(this, forRepository, true)
							.GetClient();
				conn.TraceLevel = TraceLevel;
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), conn.ToString());
				}
				return conn;
			}
			catch (Exception t) {
				if (trace) {
					RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), t);
				}
				throw;
			}
		}

		/// <summary>
		/// Decides how a change applies: NONE, UPDATE or REPLACE. A null set is a no-op when
		/// merging and an error otherwise.
		/// </summary>
		private UpdateAction Compare(RfcConfigParameters changedParameters, bool mergeChangedParameters) {

			if(changedParameters == null) {
				if(mergeChangedParameters) {
					return UpdateAction.NONE;
				} else {
					throw new RfcInvalidParameterException(
						"null is not a valid list of changed parameters when updating");
				}
			}

			RfcConfigParameters normalizedChangedParameters =
				changedParameters.NormalizedCopy(false);
			// Starts at NONE. Supplied passwords are checked first because, per the comment, they
			// are usually not in the normalized sets, so any non-empty one forces at least UPDATE.
			UpdateAction toReturn = UpdateAction.NONE;

			// Passsword is typically not part of normalizedChangedParameters & parameters
			// so if passwords are supplied we need to update.
			if((changedParameters.SecurePassword != null && changedParameters.SecurePassword.Length > 0) ||
				(changedParameters.SecureRepositoryPassword != null && changedParameters.SecureRepositoryPassword.Length > 0)) {
				toReturn = UpdateAction.UPDATE;
			}

			// keys that were changed by normalizedChangedParameters
			var keysToCheck = new List<string>();
			foreach(String key in normalizedChangedParameters.Keys) {
				keysToCheck.Add(key);
			}

			// keys that were removed by normalizedChangedParameters
			if(!mergeChangedParameters) {
			// Without merging, keys found only in the current parameters are checked too, since
			// the update will remove them.
			foreach(String key in parameters.Keys) {
					if(!keysToCheck.Contains(key))	// if key is not already in list, add to list
						keysToCheck.Add(key);
				}
			}

			foreach(string key in keysToCheck) {
				// Only keys whose values differ, as judged by RfcUtilities.IsDictionaryValueEqual,
				// are examined. For example, when only POOL_SIZE has a new value, the result is
				// UPDATE.
				if(!RfcUtilities.IsDictionaryValueEqual(
					key,
					parameters,
					normalizedChangedParameters)) {
					// A differing NAME throws only when the new set carries a NAME; a NAME missing
					// from the new set is ignored and triggers no action.
					if(key.Equals("NAME")) {
							String newName;
						if(normalizedChangedParameters.TryGetValue("NAME", out newName)) {
							throw new RfcInvalidParameterException("destination " +
								name + ": configuration update must not change the name to "
									+ newName);
						}
					} else {
						String oldVal, newVal;
						if (key.Equals("REPOSITORY_DESTINATION")) {
							ResetRepository();
						} else if (key.Equals("MYSAPSSO2")) {
							// MYSAPSSO2 is ignored until backendUser is set, and when both sides
							// are null. When both are set and FetchTicketUser, a remote call made
							// while UpdateOrRemove holds the mutex, returns the same user, the
							// result is UPDATE. Any other change falls through to Action, which
							// returns REPLACE.
							if (backendUser == null) continue; // no SSO2 blocking check before first connection succeeds in pool

							parameters.TryGetValue(key, out oldVal);
							normalizedChangedParameters.TryGetValue(key, out newVal);
							if (oldVal == null && newVal == null) continue;
							if (oldVal != null && newVal != null && FetchTicketUser(newVal) == backendUser) { 
								toReturn = UpdateAction.UPDATE; continue; // updating own SSO Ticket
								}
						} 

						// REPLACE returns at once without checking the remaining keys. Keys Action
						// does not know give NONE and leave toReturn unchanged, so a change only
						// to ABAP_DEBUG yields NONE and UpdateOrRemove copies nothing.
						UpdateAction action = Action(key);
						switch(action) {
							case UpdateAction.UPDATE: {
								toReturn = UpdateAction.UPDATE;
								break;
							}
							case UpdateAction.REPLACE: {
								return UpdateAction.REPLACE;
							}
						}
					}
				}
			}
			return toReturn;
		}

		/// <summary>
		/// Maps a changed key to the action it needs: the first group gives REPLACE, the second
		/// UPDATE, and any other key NONE. For example, "GWHOST" gives REPLACE, "IDLE_TIMEOUT"
		/// gives UPDATE and "ABAP_DEBUG" gives NONE.
		/// </summary>
		internal static UpdateAction Action(string key) {
			switch (key) {
				case "SAPROUTER":
				case "SYSNR":
				case "ASHOST":
				case "MSHOST":
				case "MSSERV":
				case "GWHOST":
				case "GWSERV":
				case "SYSID":
				case "GROUP":
				case "CLIENT":
				case "USER":
				case "ALIAS_USER":
				case "LANG":
				case "REPOSITORY_PASSWD":
				case "REPOSITORY_USER":
				case "CODEPAGE":
				case "PCS":
				case "SNC_PARTNERNAME":
				case "SNC_QOP":
				case "SNC_MYNAME":
				case "SNC_MODE":
				case "SNC_LIB":
				case "USE_SAPGUI":
				case "X509CERT":
				case "MYSAPSSO2":
				case "EXTIDDATA":
				case "EXTIDTYPE":
				case "PASSWD":
				case "WSHOST":
				case "WSPORT":
				case "PROXY_HOST":
				case "PROXY_PORT":
				case "PROXY_USER":
				case "PROXY_PASSWD":
				case "USE_TLS":
				case "TLS_TRUST_ALL":
				case "SERIALIZATION_FORMAT":
				case "NETWORK":
					return UpdateAction.REPLACE;
				case "LCHECK":
				case "TRACE":
				case "POOL_SIZE":
				case "MAX_POOL_SIZE":
				case "IDLE_TIMEOUT":
				case "IDLE_CHECK_TIME":
				case "MAX_POOL_WAIT_TIME":
				case "USE_SAP_CODEPAGES":
				case "WS_PING_CHECK_INTERVAL":
				case "REPOSITORY_DESTINATION":
					return UpdateAction.UPDATE;
				default:
					return UpdateAction.NONE;
			}
		}

		/// <summary>
		/// Renders the full internal parameter set, not the stripped copy that Parameters returns.
		/// </summary>
		public override String ToString() {
			return
				name 
				+ " (" + state + ", user: " + RfcUtilities.RobustToString(backendUser) + ") "
				+ RfcUtilities.RobustToString(parameters);
		}

		internal enum UpdateAction { NONE, UPDATE, REPLACE }

		/// <summary>
		/// Created on first access under the mutex and then kept for the life of the destination.
		/// </summary>
		public RfcDestinationMonitor Monitor
		{
			get
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
					RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
				}
				lock(mutex) {
					if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
						RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), mutex);
					}
					try {
						if(monitor == null) {
							monitor = new RfcDestinationMonitor(this);
						}
						return monitor;
					}
					finally {
						if(RfcUtilities.IsTraceOn(RfcTracing.TILEVEL_LOCKS)) {
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the monitor without creating it and without locking; the result is null if
		/// Monitor was never read.
		/// </summary>
		internal RfcDestinationMonitor TryGetMonitor() {
			return monitor;
		}

		/// <summary>
		/// Forwards to the instance's perfCounters; no locking is done here.
		/// </summary>
		internal void UpdateRfcPerformanceCounters(long responseTime, long receivedBytes, long sentBytes) {
			perfCounters.Update(
					responseTime,
					receivedBytes,
					sentBytes);
		}
	}
}
