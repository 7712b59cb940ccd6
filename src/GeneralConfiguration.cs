/*
 * Exposes process-wide connection settings as static properties that pass reads and writes on to
 * CpicConnection, RfcTrace, RfcAbstractChannelDriver, the WebSocket drivers and the running
 * servers. The static constructor initializes RfcConfigParameters the first time any member is
 * touched. The four keep-alive values are kept in fields here, and each keep-alive setter sends
 * all four to CpicConnection together. The logon group interval is clamped and then applied to the
 * driver and to each running CpicServer. The WebSocket ping period and pong timeout setters check
 * their own range and their order against each other before storing.
 */
using System;
using System.Reflection;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector {
	// change parameters not only to the next connection, but also to the current and idle connections of a cpic driver
	public class GeneralConfiguration {
		// Cpic keep alive settings
		private static uint   keepAlivePingInterval         = 150;
		private static bool   keepAlivePingResponseOn       = true;
		private static uint   keepAlivePingTimeout          = 200;
		private static uint   keepAlivePingResponseTimeout  = 60;
		/// <summary>
		/// Held in seconds, and the setter keeps it within 1 to 3600.
		/// </summary>
		private static uint   logonGroupCheckInterval       = 300;
		/// <summary>
		/// Mirrors the flags on RfcScalarMetadataDate and RfcScalarMetadataTime, which the setter
		/// assigns along with this field.
		/// </summary>
		private static bool   anyDateTimeValueAllowed       = false;
		/// <summary>
		/// The setter only stores this flag and passes it to nothing else.
		/// </summary>
		private static bool   disableWily                   = false;

		/// <summary>
		/// Calling Initialize runs this constructor first, so RfcConfigParameters.Initialize is
		/// reached from both places on that first call.
		/// </summary>
		static GeneralConfiguration() {
			// Init RFC configuration reader at first access to any of the static properties
			RfcConfigParameters.Initialize();
		}

		/// <summary>
		/// Sends the current field values, which are 150, 200, true and 60 if no setter has run, as
		/// one keep-alive configuration.
		/// </summary>
		internal static void InitCpicKeepAlive () {

			CpicConnection.SetKeepAlivePingInterval (
					keepAlivePingInterval,
					keepAlivePingTimeout,
					keepAlivePingResponseOn,
					keepAlivePingResponseTimeout);
		}

		// Initializes the RFC configuration reader
		public static void Initialize() {
			RfcConfigParameters.Initialize ();
		}
		
		// =============================================================================
		//	Data members to access to connection behaviour that affect all connections
		// =============================================================================
		
#pragma warning disable 1591     // Missing XML Comment

		// DNS cache member
 		public static uint DNSCacheTTL
		{
			get	{
				// These properties lock on the CpicConnection type object, so they are serialized
				// with every other CpicConnection-locked accessor in this class.
				lock( typeof( CpicConnection ) )
				{
					return CpicConnection.DNSCacheTTL;
				}
			}
			set	{
				lock( typeof( CpicConnection ) )
				{
					CpicConnection.DNSCacheTTL = value;
				}
			}
		}


		// DNS cache member
 		public static uint DNSNegativeCacheTTL
		{
			get	{
				lock( typeof( CpicConnection ) )
				{
					return CpicConnection.DNSNegativeCacheTTL;
				}
			}
			set	{
				lock( typeof( CpicConnection ) )
				{
					CpicConnection.DNSNegativeCacheTTL = value;
				}
			}
		}

		// CPIC trace level
		[Obsolete("use RfcTrace.CPICTraceLevel instead")]
 		public static uint CPICTraceLevel
		{
			get	{
				// The trace level uses the RfcTrace type object as its lock instead of the
				// CpicConnection one.
				lock( typeof( RfcTrace ) )
				{
					return RfcTrace.GetCpicTraceLevel();
				}
			}
			set	{
				lock( typeof( RfcTrace ) )
				{
					RfcTrace.SetCpicTraceLevel (value);
				}
			}
		}


		// max nr. of CPIC connections
 		public static uint CPICMaxConnections
		{
			get	{
				lock( typeof( CpicConnection ) )
				{
					// Exposed here as the CPIC connection limit; the underlying call is named for
					// conversations.
					return CpicConnection.GetMaxConv ();
				}
			}
			set	{
				lock( typeof( CpicConnection ) )
				{
					CpicConnection.SetMaxConv (value);
				}
			}
		}

		// CPIC keep alive ping interval
 		public static uint CPICKeepAlivePingInterval
		{
			get	{
				// Reads the field without taking the lock that the setter holds.
				return keepAlivePingInterval;
			}
			set	{
				lock( typeof( CpicConnection ) ) {

					// The assignment inside the argument list updates the field before the call,
					// so the field and the connection settings change together under the lock.
					CpicConnection.SetKeepAlivePingInterval (
							keepAlivePingInterval = value,
							keepAlivePingTimeout,
							keepAlivePingResponseOn,
							keepAlivePingResponseTimeout);
				}
			}
		}


		// switch CPIC ping response on/off
 		public static bool CPICKeepAliveResponse
		{
			get	{
				return keepAlivePingResponseOn;
			}
			set	{
				lock( typeof( CpicConnection ) ) {

					// The arguments go in the order interval, timeout, response flag, response
					// timeout; only the third one changes here.
					CpicConnection.SetKeepAlivePingInterval (
							keepAlivePingInterval,
							keepAlivePingTimeout,
							keepAlivePingResponseOn = value,
							keepAlivePingResponseTimeout);
				}
			}
		}


		// CPIC keep alive ping timeout
 		public static uint CPICKeepAlivePingTimeout
		{
			get	{
				return keepAlivePingTimeout;
			}
			set	{
				lock( typeof( CpicConnection ) ) {

					// Only the second argument, the ping timeout, is replaced here.
					CpicConnection.SetKeepAlivePingInterval (
							keepAlivePingInterval,
							keepAlivePingTimeout = value,
							keepAlivePingResponseOn,
							keepAlivePingResponseTimeout);
				}
			}
		}


		// CPIC keep alive ping response timeout
 		public static uint CPICKeepAlivePingResponseTimeout
		{
			get	{
				return keepAlivePingResponseTimeout;
			}
			set	{
				lock( typeof( CpicConnection ) ) {

					// Only the fourth argument, the response timeout, is replaced here.
					CpicConnection.SetKeepAlivePingInterval (
							keepAlivePingInterval,
							keepAlivePingTimeout,
							keepAlivePingResponseOn,
							keepAlivePingResponseTimeout = value);
				}
			}
		}


		// NCo client conect timeout
		public static uint ClientConnectTimeout {
			get {
				// The getter divides the driver value by 1000 using integer division, so 1500
				// reads back as 1.
				lock (typeof (CpicConnection))

					return RfcAbstractChannelDriver.GetClientConnectTimeout () / 1000;
			}
			set {
				lock (typeof (CpicConnection))

					RfcAbstractChannelDriver.SetClientConnectTimeout (value);
			}
		}


		// Wily fun
		public static bool DisableWily {
			get {
				return disableWily;
			}
			set {
				disableWily = value;
			}
		}


		public static uint LogonGroupCheckInterval {

			get {
				return logonGroupCheckInterval;
			}

			set {

				// The clamped value is stored in the field and also turned into a TimeSpan, so 0
				// becomes 1, 5000 becomes 3600 and 120 stays 120.
				TimeSpan ci = TimeSpan.FromSeconds (logonGroupCheckInterval = Math.Max (1, Math.Min (3600, value)));

				CpicDriver.LogonGroupCheckInterval = ci;

				// Servers that are already running pick up the new interval as well; entries that
				// are not CpicServer are skipped.
				foreach (RfcServer server in RfcServerManager.GetServerList ()) {

					CpicServer cpicServer = server as CpicServer;

					if (cpicServer != null) {
						cpicServer.LogonGroupCheckInterval = ci;
					}
				}
		 	}
		}


		// socket buffer size
		public static uint SocketBufferSize {
			get {
				lock( typeof( CpicConnection ) )
				{
					return CpicConnection.SocketBufferSize;
				}
			}
			set	{
				lock( typeof( CpicConnection ) )
				{
					CpicConnection.SocketBufferSize = value;
				}
			}
		}
        // ping check interval
        public static uint WsPingCheckIntervalDefault {

            get {
                // Passed straight to the client driver with no range check.
                return WebSocketClientDriver.DefaultPingCheckInterval;
            }

            set {
                WebSocketClientDriver.DefaultPingCheckInterval = value;
            }
        }

        // ping period   [sec, max. 86400, min. 10 or 0 deactived]
        public static uint WsPingPeriodDefault {

            get {
                return WebSocketServerDriver.DefaultPingPeriod;
            }

            set {
                // There are three checks: the new period must be 0 or within 10 to 86400, the
                // current pong timeout must be 0 or within 10 to 3600, and the pong timeout must
                // not exceed the period. With a pong timeout of 60, setting 30 throws, and setting
                // 0 also throws because 60 > 0. To raise both values, set this one first.
                if ( 9 < value && value <= 86400 || value == 0 ) {
                    if ( WsPongTimeoutDefault >= 10 && WsPongTimeoutDefault <= 3600 || WsPongTimeoutDefault == 0 ) {
                        if ( WsPongTimeoutDefault <= value ) {
                            WebSocketServerDriver.DefaultPingPeriod = value;
                        }
                        else {
                            // Every failure here uses the NCO_ERROR_MISSING_PARAMETER code, even
                            // though the cause is a value conflict.
                            throw new RfcConfigurationException(
                                "Value "
                              + WsPongTimeoutDefault.ToString()
                              + " for property WsPongTimeoutDefault must not be greater than value "
                              + value.ToString()
                              + " for WsPingPeriodDefault",
                                RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                        }
                    }
                    else {
                        throw new RfcConfigurationException(
                            "Value "
                          + WsPongTimeoutDefault.ToString()
                          + " for WsPongTimeoutDefault is neither 0 nor in the allowed range of [10..3600]",
                            RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                    }
                }
                else {
                    throw new RfcConfigurationException(
                        "Value "
                      + value.ToString()
                      + " for WsPingPeriodDefault is neither 0 nor in the allowed range of [10..86400]",
                        RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                }
            }
        }

        // pong timeout   [sec, max. 3600, min. 10 or 0 deactived]
        public static uint WsPongTimeoutDefault {

            get {
                return WebSocketServerDriver.DefaultPongTimeout;
            }

            set {
                // Mirrors the ping period setter. A timeout of 0 always passes the order check,
                // and a value above the current period throws. With a period of 30, setting 60
                // fails, so to lower both values, set the timeout first.
                if ( 9 < value && value <= 3600 || value == 0 ) {
                    if ( WsPingPeriodDefault >= 10 && WsPingPeriodDefault <= 86400 || WsPingPeriodDefault == 0 ) {
                        if ( value <= WsPingPeriodDefault ) {
                            WebSocketServerDriver.DefaultPongTimeout = value;
                        }
                        else {
                            throw new RfcConfigurationException(
                                "Value "
                              + value.ToString()
                              + " for property WsPongTimeoutDefault must not be greater than value "
                              + WsPingPeriodDefault.ToString()
                              + " for WsPingPeriodDefault",
                                RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                        }
                    }
                    else {
                        // This throws when the stored ping period is out of range, so a bad driver
                        // default blocks every pong timeout change.
                        throw new RfcConfigurationException(
                            "Value "
                          + WsPingPeriodDefault.ToString()
                          + " for WsPingPeriodDefault is neither 0 nor in the allowed range of [10..86400]",
                            RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                    }
                }
                else {
                    throw new RfcConfigurationException(
                        "Value "
                      + value.ToString()
                      + " for WsPongTimeoutDefault is neither 0 nor in the allowed range of [10..3600]",
                        RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
                }
            }
        }

		public static bool AnyDateTimeValueAllowed {
			get {
				return anyDateTimeValueAllowed;
			}
			set {
				// The chained assignment gives the field and both date and time metadata flags the
				// same value in one statement.
				anyDateTimeValueAllowed = RfcScalarMetadataDate.anyValueAllowed = RfcScalarMetadataTime.anyValueAllowed = value;
			}
		}

		/// <summary>
		/// Kept only for compatibility: the getter always returns false and the setter ignores its
		/// value.
		/// </summary>
		[Obsolete ("libicudecnumber.dll has been replaced by a statically linked library")]
		public static bool LoadDecFloatLibFromInstallDir {
			get {
				return false;
			}
			set {}
		}
	}

#pragma warning restore 1591     // missing xml comment
}
