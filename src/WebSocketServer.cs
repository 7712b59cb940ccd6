/*
 * Sets up a stateful WebSocket variant of the TCP RFC server. The constructor checks
 * WS_PING_PERIOD and WS_PONG_TIMEOUT against each other and against the GeneralConfiguration
 * defaults, and rejects bad values with RfcConfigurationException. Reaction tells the base server
 * how to handle a changed configuration key.
 */
namespace SAP.Middleware.Connector
{
	using System;

	internal class WebsocketServer : TcpServer
	{
		internal WebsocketServer(string rfcServerName, RfcConfigParameters configParameters, Type[] functionHandlers, RfcRepository repository)
			: base(rfcServerName, configParameters, functionHandlers, repository)
		{
			string value;

			bool pingPeriodDefined = false;
			int pingPeriod = 0;

			// An absent or empty value leaves the setting undefined, so the cross-check below uses
			// the GeneralConfiguration default in its place.
			if (parameters.TryGetValue("WS_PING_PERIOD", out value) && !string.IsNullOrEmpty(value))
			{
				if (!int.TryParse(value, out pingPeriod))
				{
					throw new RfcConfigurationException("WS_PING_PERIOD is not number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				// Zero is allowed on its own; any other value must lie in 10..86400 seconds. For
				// example, 5 and 90000 are rejected, while 0, 10 and 86400 pass.
				if ((pingPeriod < 10 && pingPeriod != 0) || pingPeriod > 24 * 60 * 60)
				{
					throw new RfcConfigurationException("WS_PING_PERIOD is neither 0 nor in the allowed range of [10..86400] with " + pingPeriod, RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				pingPeriodDefined = true;
			}

			bool pongTimeoutDefined = false;
			int pongTimeout = 0;

			if (parameters.TryGetValue("WS_PONG_TIMEOUT", out value) && !string.IsNullOrEmpty(value))
			{
				if (!int.TryParse(value, out pongTimeout))
				{
					throw new RfcConfigurationException("WS_PONG_TIMEOUT is not number", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				// Same rule as for the ping period, but with an upper bound of 3600 seconds.
				if ((pongTimeout < 10 && pongTimeout != 0) || pongTimeout > 60 * 60)
				{
					throw new RfcConfigurationException("WS_PONG_TIMEOUT is neither 0 nor in the allowed range of [10..3600] with " + pongTimeout, RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
				pongTimeoutDefined = true;
			}

			// The pong timeout may not exceed the ping period. When only one of the two is set, it
			// is compared with the default of the other; for example, WS_PING_PERIOD=30 alone
			// fails if WsPongTimeoutDefault is above 30.
			if (pingPeriodDefined)
			{
				if (pongTimeoutDefined)
				{
					if (pongTimeout > pingPeriod)
					{
						throw new RfcConfigurationException("WS_PING_PERIOD must not be less than WS_PONG_TIMEOUT", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
					}
				}
				else if (GeneralConfiguration.WsPongTimeoutDefault > pingPeriod)
				{
					throw new RfcConfigurationException("WS_PING_PERIOD must not be less than property " + GeneralConfiguration.WsPongTimeoutDefault, RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
			}
			else if (pongTimeoutDefined)
			{
				if (pongTimeout > GeneralConfiguration.WsPingPeriodDefault)
				{
					throw new RfcConfigurationException("WS_PONG_TIMEOUT must not be less than property " + GeneralConfiguration.WsPingPeriodDefault, RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
				}
			}
		}

		internal WebsocketServer(RfcServer server) : base(server)
		{
		}

		/// <summary>
		/// Keys not listed here fall through to DO_NOTHING.
		/// </summary>
		internal override RfcServer.ReactionType Reaction(string key)
		{
			switch (key)
			{
				case "WSPORT":
				case "USE_TLS":
				case "REPOSITORY_DESTINATION":
					return RfcServer.ReactionType.RESTART;
				case "TRACE":
				case "CONNECTION_COUNT":
				case "MAX_CONNECTION_COUNT":
				case "REG_COUNT":
				case "MAX_REG_COUNT":
				case "USE_SAP_CODEPAGES":
				case "SERVER_RESTART_TIMEOUT":
				case "WS_PING_PERIOD":
				case "WS_PONG_TIMEOUT":
					return RfcServer.ReactionType.MODIFY;
				case "X509CERT_SUBJECT_DN":
				case "X509CERT_ISSUER_DN":
				case "X509CERT_SERIALNUMBER":
				case "TLS_SERVER_PARTNER_AUTHENTICATION":
					// Certificate and partner-authentication keys force a restart only when TLS is
					// in use; otherwise they break out to DO_NOTHING.
					if (useTLS)
					{
						return RfcServer.ReactionType.RESTART;
					}
					break;
			}
			return RfcServer.ReactionType.DO_NOTHING;
		}

		internal override RfcAbstractChannelDriver.RfcProgramType Type
		{
			get
			{
				return RfcAbstractChannelDriver.RfcProgramType.WEBSOCKET_SERVER;
			}
		}

		internal override bool IsStateful
		{
			get
			{
				return true;
			}
		}
	}
}
