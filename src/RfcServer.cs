/*
 * Runs incoming RFC calls for a configurable server: it holds the server's parameters, its
 * registered function handlers and its connections, and dispatches each request to an
 * implementation. Handler types are scanned by reflection for methods marked with
 * RfcServerFunctionAttribute, while a fixed set of system functions (ping, system info,
 * documentation, reset, tRFC and bgRFC shipping, state checks and confirmations) is always
 * resolved first. Dispatch is the per-call path: it publishes the connection in thread-static
 * fields for the BACK destination, checks authorization, picks the implementation and passes it to
 * InvokeServerFunction, which deserializes, runs and serializes the call. Derived classes supply
 * connection handling through the abstract members. Configuration changes are classified by
 * Reaction and applied by UpdateConfigParameters under the instance mutex.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Shared base for the server variants. The instance mutex guards the activity counters,
	/// handler replacement, repository changes and configuration updates, and it is also the object
	/// WaitBeforeShutdown waits on. The connections list is locked separately by the members that
	/// touch it.
	/// </summary>
	public abstract class RfcServer
	{
		/// <summary>
		/// Connection of the request running on the current thread. Dispatch sets it before the
		/// handler runs and clears it afterwards, and DestinationBack reads it. Because the field
		/// is ThreadStatic, its initializer runs on one thread only and every other thread starts
		/// with the default null, which is the same value.
		/// </summary>
		[ThreadStatic]
		internal static RfcConnection connectionForBack = null;

		/// <summary>
		/// Trace level captured by Dispatch for the current request, so a BACK destination created
		/// during the call traces like the server did at dispatch time.
		/// </summary>
		[ThreadStatic]
		internal static uint traceLevelForBack = 0;

		/// <summary>
		/// Lazily created BACK destination for the current thread's request. Dispatch marks it
		/// deleted and clears it in its finally block, so it never outlives the call that created
		/// it.
		/// </summary>
		[ThreadStatic]
		internal static RfcDestination destinationBack = null;

		/// <summary>
		/// Lower bound in milliseconds for the restart timer delay. TimerChange only enforces the
		/// upper bound.
		/// </summary>
		internal const long MIN_TIMER_WAIT_PERIOD = 1000;

		/// <summary>
		/// Upper bound for the doubling restart delay in TimerChange, passed to Timer.Change as
		/// milliseconds, so the wait between restart attempts never exceeds one minute.
		/// </summary>
		internal const long MAX_TIMER_WAIT_PERIOD = 60000;

		/// <summary>
		/// Metadata for the built-in functions, filled by the static constructor. Its keys must
		/// match those of systemServerFunctions, because Dispatch indexes that dictionary directly
		/// once GetServerFunctionInfo has returned a system entry, and a missing key there would
		/// throw KeyNotFoundException.
		/// </summary>
		internal static Dictionary<string, ServerFunctionInfoSystem> systemServerFunctionInfos =
			new Dictionary<string, ServerFunctionInfoSystem>();

		/// <summary>
		/// Built-in implementations keyed by function name. Several names share one implementation:
		/// both ping names map to RfcPingImp, and ARFC_DEST_CONFIRM and API_CLEAR_TID both map to
		/// ARfcClearTIDImp. RfcDocuImp lists exactly these keys.
		/// </summary>
		internal static Dictionary<string, RfcServerFunction> systemServerFunctions =
			new Dictionary<string, RfcServerFunction>
		{
			{ "RFC_PING",             new RfcServerFunction(RfcPingImp)            },
			{ "RFCPING",              new RfcServerFunction(RfcPingImp)            },
			{ "RFC_SYSTEM_INFO",      new RfcServerFunction(RfcSystemInfoImp)      },
			{ "RFC_SET_REG_SERVER_PROPERTY", new RfcServerFunction(RfcSetRegServerPropertyImp) },
			{ "RFC_DOCU",             new RfcServerFunction(RfcDocuImp)            },
			{ "SYSTEM_RESET_RFC_SERVER",   new RfcServerFunction(RfcSystemResetServerImp) },
			{ "ARFC_DEST_SHIP",       new RfcServerFunction(ARfcDestShipImp)       },
			{ "ARFC_DEST_CONFIRM",    new RfcServerFunction(ARfcClearTIDImp)       },
			{ "API_CLEAR_TID",        new RfcServerFunction(ARfcClearTIDImp)       },
			{ "BGRFC_DEST_SHIP",      new RfcServerFunction(BGRfcDestShipImp)      },
			{ "BGRFC_CHECK_UNIT_STATE_SERVER", new RfcServerFunction(BGRfcCheckUnitStateServerImp) },
			{ "BGRFC_DEST_CONFIRM",   new RfcServerFunction(BGRfcDestConfirmImp)   }
		};

		/// <summary>
		/// Static counter shared by all server instances and exposed read-only through
		/// ActiveListenerThreads.
		/// </summary>
		internal static int activeListenerThreads;

		private RfcRepository repository;

		/// <summary>
		/// Restart timeout in seconds as produced by RfcUtilities.ConvertToSeconds. The value -1
		/// stands for waiting indefinitely, and it is also used when SERVER_RESTART_TIMEOUT is
		/// missing or cannot be parsed.
		/// </summary>
		private int restartTimeout = -1;

		private readonly string name;

		/// <summary>
		/// Number of connections the server is configured to open, always at least 1 after
		/// construction. It comes from CONNECTION_COUNT, or from REG_COUNT when CONNECTION_COUNT is
		/// absent.
		/// </summary>
		private int connectionCount;

		/// <summary>
		/// Upper limit for connections. The constructor and UpdateConfigParameters both raise it to
		/// connectionCount whenever it is smaller, which includes an unparseable value that was
		/// first mapped to -1.
		/// </summary>
		private int maxConnectionCount;

		/// <summary>
		/// Calls currently being executed outside tRFC, qRFC and bgRFC units. Dispatch increments
		/// and decrements it under the mutex and never lets it drop below zero.
		/// </summary>
		private int activeConnectionCount;

		/// <summary>
		/// High-water mark of activeConnectionCount. Dispatch raises it but never lowers it.
		/// </summary>
		private int maxActiveConnectionCount;

		/// <summary>
		/// Current stateful connection count. Changing it through the property also sets
		/// updateConnectionsRequired.
		/// </summary>
		private int statefulConnectionsCount;

		/// <summary>
		/// Created lazily by the Monitor property under the mutex, so each server gets at most one
		/// monitor.
		/// </summary>
		private RfcServerMonitor monitor = null;
		internal RfcPerformanceCounters perfCounters = new RfcPerformanceCounters();

		/// <summary>
		/// Live connections. Readers and writers lock the list itself rather than the mutex.
		/// </summary>
		internal List<RfcConnection> connections;
		internal RfcConfigParameters parameters;
		/// <summary>
		/// Registered handler metadata by function name. GetServerFunctionInfo also adds entries
		/// for names served by the default handler, so the dictionary grows at run time, and adds
		/// are made under a lock on this dictionary.
		/// </summary>
		internal Dictionary<string, ServerFunctionInfoReflection> serverFunctionInfos;
		/// <summary>
		/// Delegates for static handler methods, keyed like serverFunctionInfos. Instance methods
		/// have no entry here and are resolved per context instead.
		/// </summary>
		internal Dictionary<string, RfcServerFunction> staticServerFunctions;
		/// <summary>
		/// Method marked as the default handler. It serves any function name that has neither a
		/// system implementation nor a registered handler, and at most one may exist.
		/// </summary>
		internal MethodInfo defaultMethodInfo;
		internal ITransactionIDHandler tidHandler;
		internal IUnitIDHandler uidHandler;
		internal IServerSecurityHandler securityHandler;
		/// <summary>
		/// Set when the stateful connection count changes. This class only sets the flag and
		/// exposes it through UpdateConnectionsRequired.
		/// </summary>
		internal bool updateConnectionsRequired;
		internal RfcServerState state;
		internal Timer restartTimer;
		/// <summary>
		/// Current restart delay in milliseconds. TimerChange doubles it on each call and caps it
		/// at MAX_TIMER_WAIT_PERIOD.
		/// </summary>
		internal long currentTimerDelay = -1;
		/// <summary>
		/// Starts as the shared default reference from RfcTrace. The code compares references to
		/// tell whether the server still follows the global default, and replaces the reference
		/// rather than mutating the shared object when an own level is set.
		/// </summary>
		internal TraceLevelReference traceLevel = RfcTrace.defaultTraceLevel;
		internal RfcAccessInfo accessInfo = new RfcAccessInfo();

		internal string RfcFile;
		/// <summary>
		/// Lock object for the server's state. WaitBeforeShutdown also calls Monitor.Wait on it, so
		/// the thread calling that method must already hold this lock.
		/// </summary>
		internal readonly Mutex mutex;

		internal abstract RfcAbstractChannelDriver.RfcProgramType Type { get; }

		internal abstract void ReListen(RfcConnection conn);

		internal abstract void CheckState();

		internal abstract void ReregisterAndCheck();

		internal abstract void UpdateConnections();

		public abstract void Start();

		public abstract void Start(string[] args);

		public abstract void Shutdown(bool abortRunningCalls);

		/// <summary>
		/// Classifies one changed configuration key. The overload taking RfcConfigParameters calls
		/// this for every key whose value actually differs, and drops keys classified DO_NOTHING.
		/// </summary>
		internal abstract ReactionType Reaction(string key);

		/// <summary>
		/// Builds the metadata for every built-in function once per process. The tRFC and bgRFC
		/// entries reuse metadata defined on other classes instead of building it here.
		/// </summary>
		static RfcServer()
		{
			// ping
			var pingMetadata = new RfcFunctionMetadata("RFC_PING");
			systemServerFunctionInfos.Add("RFC_PING", new ServerFunctionInfoSystem(pingMetadata));
			var pingAliasMetadata = new RfcFunctionMetadata("RFCPING");
			systemServerFunctionInfos.Add("RFCPING", new ServerFunctionInfoSystem(pingAliasMetadata));

			// system info
			var rfcsiMetadata = new RfcStructureMetadata("RFCSI");
			// Each field's first offset is the previous field's first offset plus its first
			// length, and the second length and offset pair is exactly twice the first pair. For
			// example, RFCCHARTYP takes 4 at 3 and 8 at 6, so the next field starts at 7 and 14.
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCPROTO", RfcDataType.CHAR, 3, 0, 6, 0, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCCHARTYP", RfcDataType.CHAR, 4, 3, 8, 6, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCINTTYP", RfcDataType.CHAR, 3, 7, 6, 14, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCFLOTYP", RfcDataType.CHAR, 3, 10, 6, 20, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCDEST", RfcDataType.CHAR, 32, 13, 64, 26, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCHOST", RfcDataType.CHAR, 8, 45, 16, 90, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCSYSID", RfcDataType.CHAR, 8, 53, 16, 106, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCDATABS", RfcDataType.CHAR, 8, 61, 16, 122, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCDBHOST", RfcDataType.CHAR, 32, 69, 64, 138, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCDBSYS", RfcDataType.CHAR, 10, 101, 20, 202, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCSAPRL", RfcDataType.CHAR, 4, 111, 8, 222, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCMACH", RfcDataType.CHAR, 5, 115, 10, 230, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCOPSYS", RfcDataType.CHAR, 10, 120, 20, 240, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCTZONE", RfcDataType.CHAR, 6, 130, 12, 260, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCDAYST", RfcDataType.CHAR, 1, 136, 2, 272, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCIPADDR", RfcDataType.CHAR, 15, 137, 30, 274, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCKERNRL", RfcDataType.CHAR, 4, 152, 8, 304, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCHOST2", RfcDataType.CHAR, 32, 156, 64, 312, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCSI_RESV", RfcDataType.CHAR, 12, 188, 24, 376, 0));
			rfcsiMetadata.AddField(new RfcFieldMetadata("RFCIPV6ADDR", RfcDataType.CHAR, 45, 200, 90, 400, 0));
			// The totals close the layout: the last field starts at 200 with length 45 and at 400
			// with length 90, giving 245 and 490.
			rfcsiMetadata.SetTotalLength(245, 490);
			var systemInfoMetadata = new RfcFunctionMetadata("RFC_SYSTEM_INFO");
			systemInfoMetadata.AddParameter(new RfcParameterMetadata("RFCSI_EXPORT", rfcsiMetadata, RfcDirection.EXPORT, true));
			systemServerFunctionInfos.Add("RFC_SYSTEM_INFO", new ServerFunctionInfoSystem(systemInfoMetadata));

			// registered server property
			var regServerPropertyMetadata = new RfcFunctionMetadata("RFC_SET_REG_SERVER_PROPERTY");
			// Single one-character import read by RfcSetRegServerPropertyImp to switch the context
			// between stateful and stateless.
			regServerPropertyMetadata.AddParameter(new RfcParameterMetadata("EXCLUSIV", RfcDataType.CHAR, 1, 2, 0, RfcDirection.IMPORT, false));
			systemServerFunctionInfos.Add("RFC_SET_REG_SERVER_PROPERTY", new ServerFunctionInfoSystem(regServerPropertyMetadata));

			// documentation
			var docuLineMetadata = new RfcStructureMetadata("RFCDOCU");
			// One documentation line; RfcDocuImp writes each function name into this field.
			docuLineMetadata.AddField(new RfcFieldMetadata("TEXT", RfcDataType.CHAR, 80, 0, 160, 0, 0));
			docuLineMetadata.SetTotalLength(80, 160);
			var docuTableMetadata = new RfcTableMetadata("RFCDOCU_T", docuLineMetadata);
			var docuMetadata = new RfcFunctionMetadata("RFC_DOCU");
			docuMetadata.AddParameter(new RfcParameterMetadata("DOCU", docuTableMetadata, RfcDirection.TABLES, true));
			systemServerFunctionInfos.Add("RFC_DOCU", new ServerFunctionInfoSystem(docuMetadata));

			// reset
			var resetMetadata = new RfcFunctionMetadata("SYSTEM_RESET_RFC_SERVER");
			systemServerFunctionInfos.Add("SYSTEM_RESET_RFC_SERVER", new ServerFunctionInfoSystem(resetMetadata));

			// tRFC, qRFC and bgRFC
			systemServerFunctionInfos.Add("ARFC_DEST_SHIP", new ServerFunctionInfoSystem(RfcTransaction.fmARfcDestShip));
			systemServerFunctionInfos.Add("ARFC_DEST_CONFIRM", new ServerFunctionInfoSystem(RfcDestination.fmARfcDestConfirm));
			systemServerFunctionInfos.Add("API_CLEAR_TID", new ServerFunctionInfoSystem(RfcDestination.fmApiClearTID));
			systemServerFunctionInfos.Add("BGRFC_DEST_SHIP", new ServerFunctionInfoSystem(RfcBackgroundUnit.fmBGRfcDestShip));
			systemServerFunctionInfos.Add("BGRFC_CHECK_UNIT_STATE_SERVER", new ServerFunctionInfoSystem(RfcDestination.fmBGRfcCheckUnitStateServer));
			systemServerFunctionInfos.Add("BGRFC_DEST_CONFIRM", new ServerFunctionInfoSystem(RfcDestination.fmBGRfcDestConfirm));
		}

		/// <summary>
		/// Rejects empty configuration or handler lists, takes the name from the argument or else
		/// from the NAME parameter, and derives the connection limits and the restart timeout. It
		/// then registers all handler types; a duplicate name or a second default handler throws
		/// out of the constructor.
		/// </summary>
		internal RfcServer(string rfcServerName, RfcConfigParameters configParameters, Type[] functionHandlers, RfcRepository repository)
		{
			if (configParameters == null || configParameters.Count == 0)
			{
				throw new RfcInvalidParameterException("Rfc server configuration parameters are missing");
			}
			if (functionHandlers == null || functionHandlers.Length == 0)
			{
				throw new RfcInvalidParameterException("Rfc server function handlers are missing");
			}

			// Works on a private copy, so later changes to the caller's object do not reach the
			// server.
			parameters = new RfcConfigParameters(configParameters);

			state = RfcServerState.Stopped;

			name = rfcServerName;
			this.repository = repository;

			if (string.IsNullOrEmpty(name))
			{
				parameters.TryGetValue("NAME", out name);
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new RfcInvalidParameterException("RFC server parameter NAME is missing.");
			}

			maxConnectionCount = connectionCount = 1;
			string countStr;
			// The || short-circuits, so CONNECTION_COUNT wins over REG_COUNT when both are
			// present. For example, "3" gives 3, while "abc", "0" or "-2" all fall back to 1.
			if (parameters.TryGetValue("CONNECTION_COUNT", out countStr) ||
				parameters.TryGetValue("REG_COUNT", out countStr))
			{
				if (!int.TryParse(countStr, out connectionCount) || connectionCount < 1)
				{
					connectionCount = 1;
				}
			}
			// MAX_CONNECTION_COUNT likewise wins over MAX_REG_COUNT. An unparseable value becomes
			// -1 and is then raised to connectionCount below. For example, CONNECTION_COUNT 3
			// without a maximum gives 3 and 3, since the starting maximum of 1 is raised.
			if (parameters.TryGetValue("MAX_CONNECTION_COUNT", out countStr) ||
				parameters.TryGetValue("MAX_REG_COUNT", out countStr))
			{
				if (!int.TryParse(countStr, out maxConnectionCount))
				{
					maxConnectionCount = -1;
				}
			}
			if (maxConnectionCount < connectionCount)
			{
				maxConnectionCount = connectionCount;
			}
			connections = new List<RfcConnection>(connectionCount);

			// Must run after parameters and name are set, because it reads TRACE from the copied
			// parameters and prints the name.
			SetConfigTraceLevel();

			string timeoutStr;
			if (parameters.TryGetValue("SERVER_RESTART_TIMEOUT", out timeoutStr))
			{
				try
				{
					restartTimeout = RfcUtilities.ConvertToSeconds(timeoutStr);
				}
				catch (Exception e)
				{
					RfcTrace.LogError("Initializing timeout for restarting a broken server with invalid time specification \"{0}\" -- using default (wait indefinitely)", e, timeoutStr);
					restartTimeout = -1; // restart default: wait indefinitly
				}
			}

			serverFunctionInfos = new Dictionary<string, ServerFunctionInfoReflection>();
			staticServerFunctions = new Dictionary<string, RfcServerFunction>();
			// The dictionaries must exist before registration, since RegisterHandlerType adds to
			// both of them.
			RegisterAllHandlerTypes(functionHandlers);

			SetupAccessControl();

			mutex = new Mutex(this);

		}

		// copy constructor needed for minor parameters updates that don't require a (server connection) restart
		internal RfcServer(RfcServer server)
		{
			state = RfcServerState.Stopped;
			name = server.name;
			repository = server.repository;
			parameters = new RfcConfigParameters(server.Parameters);
			connectionCount = server.connectionCount;
			maxConnectionCount = server.maxConnectionCount;
			restartTimeout = server.restartTimeout;
			connections = new List<RfcConnection>(connectionCount);
			defaultMethodInfo = server.defaultMethodInfo;
			tidHandler = server.tidHandler;
			uidHandler = server.uidHandler;
			securityHandler = server.securityHandler;
			RfcServerApplicationError = server.RfcServerApplicationError;
			RfcServerError = server.RfcServerError;
			RfcServerStateChanged = server.RfcServerStateChanged;
			serverFunctionInfos = new Dictionary<string, ServerFunctionInfoReflection>(server.serverFunctionInfos);
			staticServerFunctions = new Dictionary<string, RfcServerFunction>(server.staticServerFunctions);
			accessInfo = new RfcAccessInfo(server.accessInfo);
			// An own trace level is copied into a new reference so the two servers can change
			// their levels independently, while a server on the default keeps following the shared
			// default.
			if (server.traceLevel != RfcTrace.defaultTraceLevel)
			{
				this.traceLevel = new TraceLevelReference(server.traceLevel.level);
			}
			mutex = new Mutex(this);
		}

		/// <summary>
		/// Only usable while Dispatch runs a request on the current thread. The first access
		/// creates the destination from the thread's connection, and later accesses in the same
		/// call return that same object.
		/// </summary>
		internal static RfcDestination DestinationBack
		{
			get {
				if (destinationBack == null)
				{
					if (connectionForBack == null)
					{
						throw new RfcInvalidStateException("destination BACK can only be called by a server thread during request processing");
					}
					destinationBack = new RfcDestination(connectionForBack, traceLevelForBack);
				}
				return destinationBack;
			}
		}

		internal static int ActiveListenerThreads
		{
			get { return activeListenerThreads; }
		}

		internal RfcServerState State
		{ get { return state; } }

		internal int RestartTimeout
		{ get { return restartTimeout; } }

		internal int ConnectionsCount
		{
			get { return connections.Count; }
		}

		internal int ConnectionCount
		{
			get { return connectionCount; }
			set { connectionCount = value; }
		}

		internal int MaxConnectionCount
		{
			get { return maxConnectionCount; }
		}

		internal int ActiveConnectionCount
		{ get { return activeConnectionCount; } }

		internal int MaxActiveConnectionCount
		{ get { return maxActiveConnectionCount; } }

		/// <summary>
		/// The setter only acts when the value actually changes. It then traces the transition and
		/// flags that connections need updating.
		/// </summary>
		internal int StatefulConnectionsCount
		{
			get { return statefulConnectionsCount; }
			set
			{
				if (statefulConnectionsCount != value)
				{
					if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL))
					{
						RfcTrace.WriteText("statefulConnectionsCount changed from {0} to {1}", statefulConnectionsCount, value);
					}
					statefulConnectionsCount = value;
					updateConnectionsRequired = true;
				}
			}
		}

		/// <summary>
		/// The returned ReadOnlyCollection is a wrapper over the live list, not a copy, so the lock
		/// only covers creating the wrapper. Callers iterating it later see additions and removals
		/// made after the call.
		/// </summary>
		internal ReadOnlyCollection<RfcConnection> Connections
		{
			get
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
				}
				lock (connections)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
					}
					try
					{
						return connections.AsReadOnly();
					}
					finally
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}

		internal bool UpdateConnectionsRequired
		{
			get { return updateConnectionsRequired; }
		}

		internal void Invalidate()
		{
			state = RfcServerState.Invalid;
		}

		/// <summary>
		/// Looks only at registered and cached handler entries, without taking a lock, and returns
		/// null for system functions and for names the default handler has not served yet.
		/// </summary>
		internal ServerFunctionInfoReflection FindServerFunctionInfo(string functionName)
		{
			ServerFunctionInfoReflection servFuncInfo;
			if (!serverFunctionInfos.TryGetValue(functionName, out servFuncInfo))
			{
				return null;
			}
			return servFuncInfo;
		}

		/// <summary>
		/// Replaces all handlers at once and is only allowed while the server is stopped. A null
		/// array leaves the handlers unchanged. An exception during registration leaves only the
		/// handlers registered before it.
		/// </summary>
		internal void UpdateFunctionHandlers(Type[] functionHandlers)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
			}
			lock (mutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
				}
				try
				{
					if (functionHandlers == null)
					{
						return;
					}
					if (state != RfcServerState.Stopped)
					{
						throw new RfcInvalidStateException("Cannot modify function handlers of server " +
							name + " unless it is stopped (current state: " + state.ToString() + ")");
					}
					serverFunctionInfos.Clear();
					staticServerFunctions.Clear();
					defaultMethodInfo = null;
					RegisterAllHandlerTypes(functionHandlers);
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		internal void RegisterAllHandlerTypes(Type[] handlerTypes)
		{
			foreach (Type handlerType in handlerTypes)
			{
				RegisterHandlerType(handlerType);
			}
		}

		/// <summary>
		/// DeclaredOnly limits the scan to methods declared on the type itself, so inherited
		/// handler methods are not picked up. Each attributed method is registered under the
		/// attribute's name, and a default method is also registered under its own name.
		/// </summary>
		internal void RegisterHandlerType(Type handlerType)
		{
			foreach (MethodInfo methodInfo in handlerType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public |
				BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.InvokeMethod))
			{
				var attr = (RfcServerFunctionAttribute)Attribute.GetCustomAttribute(methodInfo, typeof(RfcServerFunctionAttribute));
				if (attr != null)
				{
					// The duplicate check runs before the default check, so a second default
					// handler whose name is already taken is reported as a duplicate name.
					if (serverFunctionInfos.ContainsKey(attr.Name))
					{
						throw new RfcInvalidServerFunctionException("More than one implementation for RFC server function " + attr.Name + " not allowed");
					}
					if (attr.Default)
					{
						if (defaultMethodInfo == null)
						{
							defaultMethodInfo = methodInfo;
						}
						else
						{
							throw new RfcInvalidServerFunctionException("More than one default server function implementation not allowed: " + methodInfo.Name);
						}
					}
					ServerFunctionInfoReflection servFunctionInfo;
					{
						// The repository destination is read at registration time;
						// UpdateConfigParameters later pushes changed values into every registered
						// entry.
						parameters.TryGetValue("REPOSITORY_DESTINATION", out var destName);
						servFunctionInfo = new ServerFunctionInfoReflection(handlerType, methodInfo, attr.Name, repository, destName);
					}
					serverFunctionInfos.Add(attr.Name, servFunctionInfo);
					if (methodInfo.IsStatic)
					{
						RegisterStaticServerFunction(attr.Name, servFunctionInfo);
					}
				}
			}
		}

		/// <summary>
		/// Converts a static handler method into an RfcServerFunction delegate and caches it.
		/// Instance methods return null and are not cached. A method whose signature does not match
		/// the delegate makes CreateDelegate throw, and that failure is reported as
		/// RfcInvalidServerFunctionException naming the function and the handler type.
		/// </summary>
		internal RfcServerFunction RegisterStaticServerFunction(string functionName, ServerFunctionInfoReflection servFuncInfo)
		{
			if (!servFuncInfo.methodInfo.IsStatic)
			{
				return null;
			}
			try
			{
				var servFun = (RfcServerFunction)Delegate.CreateDelegate(typeof(RfcServerFunction), servFuncInfo.methodInfo);
				staticServerFunctions.Add(functionName, servFun);
				return servFun;
			}
			catch (Exception e)
			{
				throw new RfcInvalidServerFunctionException(functionName, servFuncInfo.handlerType, servFuncInfo.methodInfo.Name, e);
			}
		}

		/// <summary>
		/// Doubles the restart delay and reschedules the timer as a one-shot, since a period of -1
		/// disables repetition. For example, starting from 1000 the delays are 2000, 4000 and so on
		/// up to 32000, and then 60000 from that point on. Errors from Timer.Change are logged, not
		/// thrown.
		/// </summary>
		internal void TimerChange(Timer timer)
		{
			if (timer == null)
			{
				return;
			}
			currentTimerDelay = currentTimerDelay * 2;
			if (currentTimerDelay > MAX_TIMER_WAIT_PERIOD)
			{
				currentTimerDelay = MAX_TIMER_WAIT_PERIOD;
			}
			try
			{
				timer.Change(currentTimerDelay, -1);
			}
			catch (Exception e)
			{
				RfcTrace.LogError(e);
			}
		}

		/// <summary>
		/// Runs one incoming call on this thread. It sets up the thread-static BACK context, counts
		/// the call as active unless it is a transactional or background unit, checks
		/// authorization, resolves the handler and invokes it. ABAP exceptions wrapped as inner
		/// exceptions are logged and swallowed here outside a unit. Every other failure is rethrown.
		/// </summary>
		internal void Dispatch(RfcConnection conn)
		{
			bool traceOn = RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL);
			if (traceOn)
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), conn);
			}
			// Starts as true so that if reading IsTQBG throws, the finally block does not
			// decrement a counter that was never incremented.
			bool isTQBG = true;

			try
			{
				// Published before any handler code runs, so DestinationBack can build the BACK
				// destination from this connection.
				connectionForBack = conn;
				traceLevelForBack = traceLevel.level;

				// Units are excluded from the active-call statistics and from sending error
				// replies directly.
				isTQBG = conn.IsTQBG;
				if (!isTQBG)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
					}
					lock (mutex)
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
						}
						++activeConnectionCount;
						if (activeConnectionCount > maxActiveConnectionCount)
						{
							maxActiveConnectionCount = activeConnectionCount;
						}
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}

				try
				{
					String functionName = conn.control.functionName;
					conn.RFCServerContext.functionName = functionName;
					// Authorization is only checked when a security handler is set. A refusal is
					// thrown inside the inner try, so it is answered to the partner like any other
					// failure.
					if (securityHandler != null)
					{
						RfcSecurityData securityData = RfcSecurityDataFactory.CreateSecurityData(conn.control.user, null, conn.control.sso2, conn.Driver.SncPartnerName, conn.Driver.SncPartnerKey, null);

						if (!securityHandler.AuthorizationCheck(conn.RFCServerContext, securityData))
						{
							throw new RfcServerAuthorizationException("No authorization to execute " + functionName);
						}
					}

					// Resolves the name in a fixed order: system function, registered handler,
					// then default handler, which throws RfcFunctionNotFoundException when none
					// applies.
					ServerFunctionInfo serverFunctionInfo = GetServerFunctionInfo(functionName);
					RfcServerFunction serverFunction = null;

					// Is the MethodInfo instance for this function static (and 'callable')?
					if (serverFunctionInfo is ServerFunctionInfoSystem)
					{
						serverFunction = systemServerFunctions[functionName];
					}
					else if (((ServerFunctionInfoReflection)serverFunctionInfo).methodInfo.IsStatic)
					{
						// GetServerFunctionInfo adds default-handler delegates to
						// staticServerFunctions while holding this same lock, so the lookup is
						// made under it too.
						lock (serverFunctionInfos)
						{
							serverFunction = staticServerFunctions[functionName];
						}
					}
					else
					{
						// Instance handlers are looked up through the call's server context rather
						// than in a server-wide cache.
						serverFunction = conn.RFCServerContext.FindInstanceServerFunction(functionName);
					}
					if (serverFunction == null)
					{
						throw new RfcInvalidStateException(String.Format("Function implementation for {0} not found on server {1}", functionName, name));
					}
					InvokeServerFunction(conn, serverFunctionInfo, serverFunction);
				}
				catch (Exception e)
				{
					RfcTrace.LogError(e);
					// Outside a unit the error is answered to the partner right away. Inside a
					// unit it is rethrown to the playback that invoked this call.
					if (!isTQBG)
					{
						conn.ReturnRfcServerError(e);
					}
					throw;
				}
				finally
				{
					// Clears per-call settings on the connection so the next request on it starts
					// without the previous function name or exception mode.
					conn.control.functionName = null;
					conn.control.partnerUseClassException = RfcAbapClassException.Mode.OFF;
				}
				if (traceOn)
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod());
				}
			}
			catch (Exception e)
			{
				if (traceOn)
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
				}
				// An ABAP exception raised by the handler reaches here wrapped as the inner
				// exception of RfcServerApplicationException. Outside a unit it has already been
				// answered to the partner, so it is only logged; inside a unit it reaches the
				// playback, which rolls the unit back.
				if (!isTQBG && (e.InnerException is RfcAbapException || e.InnerException is RfcAbapClassException))
				{
					RfcTrace.LogError(e);
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// Clears the thread-static state even on failure so a pooled thread cannot reach
				// this call's connection later. The BACK destination is marked deleted so
				// references kept by a handler cannot be reused after the call.
				connectionForBack = null;
				if (destinationBack != null)
				{
					destinationBack.MarkDeleted();
					destinationBack = null;
				}
				if (!isTQBG)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
					}
					lock (mutex)
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
						}
						if (activeConnectionCount > 0)
						{
							--activeConnectionCount;
						}
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}

		/// <summary>
		/// Holds the serverFunctionInfos lock throughout, because it may add to both handler
		/// dictionaries. A name first served by the default handler gets its own entry, so later
		/// calls with that name take the faster registered path.
		/// </summary>
		internal ServerFunctionInfo GetServerFunctionInfo(string functionName)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), serverFunctionInfos);
			}
			lock (serverFunctionInfos)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), serverFunctionInfos);
				}
				try
				{
					ServerFunctionInfoSystem servFuncInfoSystem;
					if (systemServerFunctionInfos.TryGetValue(functionName, out servFuncInfoSystem))
					{
						return servFuncInfoSystem;
					}
					ServerFunctionInfoReflection servFuncInfo;
					if (serverFunctionInfos.TryGetValue(functionName, out servFuncInfo))
					{
						return servFuncInfo;
					}
					if (defaultMethodInfo == null)
					{
						throw new RfcFunctionNotFoundException(functionName, name);
					}

					parameters.TryGetValue("REPOSITORY_DESTINATION", out var destName);

					// The entry uses the requested function name, not the attribute name, so each
					// name served by the default handler carries its own metadata.
					servFuncInfo = new ServerFunctionInfoReflection(defaultMethodInfo.DeclaringType, defaultMethodInfo, functionName, repository, destName);
					serverFunctionInfos.Add(functionName, servFuncInfo);
					// Adds a delegate only when the default method is static; otherwise Dispatch
					// resolves it per context.
					RegisterStaticServerFunction(functionName, servFuncInfo);
					return servFuncInfo;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// Runs one call in a fixed order: deserialize from the connection or the unit stream,
		/// announce the call start, deactivate unrequested parameters, trace inputs, run the
		/// handler, trace outputs, reply, then update counters and statistics. Every exception from
		/// the handler is wrapped in RfcServerApplicationException, which is why Dispatch inspects
		/// InnerException.
		/// </summary>
		internal void InvokeServerFunction(RfcConnection conn, ServerFunctionInfo serverFuncInfo, RfcServerFunction functionImp)
		{
			if (conn == null)
			{
				throw new RfcInvalidParameterException("Parameter conn must not be null");
			}

			var callStatistics = new RfcCallStatistics();
			var serverFunction = new RfcFunction(serverFuncInfo.FunctionMetadata);
			serverFunction.AbapClassExceptionMode = conn.control.partnerUseClassException;

			// TQBGStream supplies the input during unit playback; its value for plain calls is
			// decided by RfcConnection.
			serverFunction.RfcDeserialize(conn, conn.TQBGStream);

			conn.OnServerCallStart(serverFuncInfo.FunctionMetadata.Name, functionImp.Method.Name, name);

			// Runs after deserialization and before the handler, so the handler only sees the
			// parameters the caller asked for.
			serverFunction.DeactivateUnrequestedParameters(conn);

			if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_CALLS | RfcTracing.MASK_RFC_VALUES))
			{
				serverFunction.CurrentTraceMode = RfcFunction.TraceMode.ServerReceiving;
				RfcTrace.WriteTracable(serverFunction);
				serverFunction.CurrentTraceMode = RfcFunction.TraceMode.None;
			}

			var stopwatchFuncExec = Stopwatch.StartNew();
			try
			{
				if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_TIME))
				{
					RfcTrace.BeginPerformanceEntry("Executing server function " + serverFuncInfo.FunctionMetadata.Name);
				}
				functionImp(conn.RFCServerContext, serverFunction);
			}
			catch (Exception e)
			{
				// The failure path reports only receive-side figures, since nothing has been sent
				// for this call yet.
				if (callStatistics != null && conn.Driver != null)
				{
					callStatistics.ExceptionThrown = e;
					callStatistics.DeserializationTime = serverFunction.DeserializationTime;
					callStatistics.ReceivingTime = (long)conn.Driver.ReceivingTime;
					callStatistics.BytesReceived = conn.Driver.TotalReceivedBytes;
					conn.OnServerCallEnd(serverFuncInfo.FunctionMetadata.Name, functionImp.Method.Name, name, callStatistics);
				}
				throw new RfcServerApplicationException(serverFuncInfo.FunctionMetadata.Name, functionImp.Method, e);
			}
			finally
			{
				if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_TIME))
				{
					RfcTrace.EndPerformanceEntry();
				}
				stopwatchFuncExec.Stop();
			}

			if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_CALLS | RfcTracing.MASK_RFC_VALUES))
			{
				serverFunction.CurrentTraceMode = RfcFunction.TraceMode.ServerSending;
				RfcTrace.WriteTracable(serverFunction);
				serverFunction.CurrentTraceMode = RfcFunction.TraceMode.None;
			}

			// Unit calls get no reply here; the ship functions answer once for the whole unit.
			if (!conn.IsTQBG)
			{
				serverFunction.RfcSerialize(conn, null, RFCID.NotUsed);
			}
			// Execution time covers only the handler call, measured by the stopwatch that the
			// finally block stopped.
			perfCounters.Update(stopwatchFuncExec.ElapsedMilliseconds, (long)conn.Driver.TotalReceivedBytes, (long)conn.Driver.TotalSentBytes);

			if (callStatistics != null)
			{
				callStatistics.DeserializationTime = serverFunction.DeserializationTime;
				callStatistics.SerializationTime = serverFunction.SerializationTime;
				callStatistics.ReceivingTime = (long)conn.Driver.ReceivingTime;
				callStatistics.SendingTime = (long)conn.Driver.SendingTime;
				callStatistics.BytesReceived = conn.Driver.TotalReceivedBytes;
				callStatistics.BytesSent = conn.Driver.TotalSentBytes;
				callStatistics.FunctionExecutionTime = stopwatchFuncExec.ElapsedMilliseconds;
				conn.OnServerCallEnd(serverFuncInfo.FunctionMetadata.Name, functionImp.Method.Name, name, callStatistics);
			}
		}

		/// <summary>
		/// Removes the connection from the list under its lock and closes it outside the lock, so
		/// closing does not block other readers of the list. A null connection is ignored, and
		/// failures are logged and rethrown.
		/// </summary>
		internal virtual void CloseConnection(RfcConnection conn)
		{
			if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL))
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), conn);
			}
			try
			{
				if (conn != null)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
					}
					lock (connections)
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
						}
						try
						{
							connections.Remove(conn);
						}
						finally
						{
							if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
							{
								RfcTrace.EndLockingEntry();
							}
						}
					}
					conn.Close();
				}
				if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod());
				}
			}
			catch (Exception e)
			{
				RfcTrace.LogError(e);
				if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
				}
				throw;
			}
		}

		internal virtual bool IsStateful
		{
			get { return false; }
		}

		/// <summary>   Gets the name of the server group.   </summary>
		public string Name
		{ get { return name; } }

		/// <summary>   Gets the program identifier.   </summary>
		public string ProgramID
		{
			get
			{
				parameters.TryGetValue("PROGRAM_ID", out string s);
				return s;
			}
		}

		/// <summary>   Gets the code page setting.   </summary>
		public string UseSAPCodepages
		{
			get
			{
				parameters.TryGetValue("USE_SAP_CODEPAGES", out string s);
				return s ?? string.Empty;
			}
		}

		internal virtual string GetParameter(string key)
		{
			parameters.TryGetValue(key, out string val);
			return val;
		}

		/// <summary>    Gets the message server host.    </summary>
		public string MessageServerHost
		{
			get
			{
				return GetParameter("MSHOST");
			}
		}

		/// <summary>    Gets the message server service.    </summary>
		public string MessageServerService
		{
			get
			{
				return GetParameter("MSSERV");
			}
		}

		/// <summary>    Gets the logon group.    </summary>
		public string LogonGroup
		{
			get
			{
				return GetParameter("GROUP");
			}
		}

		/// <summary>    Gets the system identifier.    </summary>
		public string SystemID
		{
			get
			{
				return GetParameter("SYSID");
			}
		}

		/// <summary>    Gets the gateway host.    </summary>
		public string GatewayHost
		{
			get
			{
				return GetParameter("GWHOST");
			}
		}
		/// <summary>    Gets the gateway service.    </summary>
		public string GatewayService
		{
			get
			{
				return GetParameter("GWSERV");
			}
		}

		/// <summary>   Gets the server's parameters.  </summary>
		public RfcConfigParameters Parameters
		{
			get { return new RfcConfigParameters(parameters); }
		}

		/// <summary>
		/// Returns the key view of the internal dictionary itself, so it reflects later
		/// configuration changes.
		/// </summary>
		public Dictionary<string, string>.KeyCollection ParameterKeys
		{
			get { return parameters.Keys; }
		}

		/// <summary>   Gets or sets the server's trace level.   </summary>
		public uint TraceLevel
		{
			get { return traceLevel.level; }
			// When the server still uses the default, any value, even the same one, detaches it
			// into its own reference. Once it has its own level, setting the same value again is a
			// no-op. Values below the minimal level are combined with it using a bitwise OR.
			internal set
			{
				if (traceLevel != RfcTrace.defaultTraceLevel && value == traceLevel.level) // default trace level must be forced to be explicitly set
				{
					return;
				}
				if (RfcTrace.MinimalTraceLevelViolated(value))
				{
					var tlevel = value | RfcTrace.MinimalTraceLevel;
					RfcTrace.LogInfo("Setting server trace level \"{0}\" violates minimal trace level \"{1}\". Setting trace level \"{2}\" instead.",
						RfcTrace.TraceLevelToString(value), RfcTrace.TraceLevelToString(RfcTrace.MinimalTraceLevel), RfcTrace.TraceLevelToString(tlevel));
					value = tlevel;
				}
				if (traceLevel == RfcTrace.defaultTraceLevel)
				{
					traceLevel = new TraceLevelReference(value);
				}
				else
				{
					traceLevel.level = value;
				}
			}
		}

		/// <summary>   Checks whether the server uses the default trace level as specified with RfcTrace.   </summary>
		public bool IsUsingDefaultTraceLevel()
		{
			return (traceLevel == RfcTrace.defaultTraceLevel);
		}

		/// <summary>   Makes the server use the default trace level as specified with RfcTrace.   </summary>
		internal void SetDefaultTraceLevel()
		{
			traceLevel = RfcTrace.defaultTraceLevel;
		}

		/// <summary>   Sets the server's trace level from its TRACE parameter against the current trace level. </summary>
		/// <returns>   whether the trace level has changed   </returns>
		internal bool SetConfigTraceLevel()
		{
			var oldLevel = traceLevel.level;

			if (parameters.TryGetValue("TRACE", out string t)) // TRACE existent in the server's configuration
			{
				traceLevel = RfcTrace.StringToTraceLevelReference(t);
				if (RfcTrace.MinimalTraceLevelViolated(traceLevel.level))
				{
					var tlevel = traceLevel.level;
					traceLevel.level |= RfcTrace.MinimalTraceLevel;
					RfcTrace.LogInfo("Setting server trace level \"{0}\" via server configuration violates minimal trace level \"{1}\". Setting \"{2}\" instead.",
						RfcTrace.TraceLevelToString(tlevel), RfcTrace.TraceLevelToString(RfcTrace.MinimalTraceLevel), RfcTrace.TraceLevelToString(traceLevel.level));
				}
				if (traceLevel.level != 0 && oldLevel != traceLevel.level)
				{
					RfcTrace.WriteText("------ Server {0}: tracing {1} ------", name, RfcTrace.TraceLevelToString(traceLevel.level));
				}
			}
			else if (!IsUsingDefaultTraceLevel())
			{
				SetDefaultTraceLevel();
				if (traceLevel.level != 0)
				{
					RfcTrace.WriteText("------ Server {0}: default tracing {1} ------", name, RfcTrace.TraceLevelToString(traceLevel.level));
				}
			}
			return (oldLevel != traceLevel.level);
		}

		public string GetParameterValue(string key)
		{
			if (!parameters.TryGetValue(key, out string val))
			{
				return null;
			}
			return val;
		}

		/// <summary>
		/// Merges the changed values into the configuration and applies their effects while holding
		/// the mutex, so no dispatch counter update or handler change interleaves with it. Trace
		/// level, repository destination, restart timeout and code pages are pushed into live
		/// objects, connection limits trigger UpdateConnections only when they change, and access
		/// control is always rebuilt.
		/// </summary>
		internal virtual void UpdateConfigParameters(RfcConfigParameters changedConfigParameters)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
			}
			lock (mutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
				}
				// The level from before the update decides whether EndApi is written, so the trace
				// entries stay paired with the BeginApi even when the update changes the trace
				// level.
				uint oldLevel = traceLevel.level;
				if (RfcUtilities.IsTraceOn(traceLevel.level, RfcTracing.MASK_RFC_DETAIL))
				{
					RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), changedConfigParameters);
				}
				try
				{
					foreach (string key in changedConfigParameters.Keys)
					{
						parameters[key] = changedConfigParameters[key];
					}
					if (SetConfigTraceLevel())
					{
						foreach (RfcConnection conn in connections)
						{
							conn.control.trace = traceLevel.level;
						}
					}
					// adjust repository destination
					if (changedConfigParameters.TryGetValue("REPOSITORY_DESTINATION", out var destName))
					{
						foreach (ServerFunctionInfoReflection servFuncInfo in serverFunctionInfos.Values)
						{
							servFuncInfo.DestinationName = destName;
						}
					}
					// adjust timeout for restart
					if (changedConfigParameters.TryGetValue("SERVER_RESTART_TIMEOUT", out destName))
					{
						try
						{
							restartTimeout = RfcUtilities.ConvertToSeconds(destName);
						}
						catch (Exception e)
						{
							RfcTrace.LogError("updating timeout for restarting a broken server with invalid time specification \"{0}\" -- using default (wait indefinitely)", e, destName);
							restartTimeout = -1; // restart default: wait indefinitly
						}
					}
					// update code pages
					if (changedConfigParameters.TryGetValue("USE_SAP_CODEPAGES", out destName))
					{
						string[] codepages = destName.Split(RfcConnection.CODEPAGE_DELIMITERS);
						foreach (RfcConnection conn in connections)
						{
							conn.control.useSAPCodepages = codepages;
							// Dropping the converter makes each connection build a new one for the
							// new code pages.
							conn.CodepageConverter = null; // remove the converter to make the connection recreate one
						}
					}
					// update registration count and maximum
					bool connsUpdateRequired = false;
					if (changedConfigParameters.TryGetValue("CONNECTION_COUNT", out destName) ||
						changedConfigParameters.TryGetValue("REG_COUNT", out destName))
					{
						int count;
						// Only a valid count of at least 1 that differs from the current one
						// counts as a change; anything else keeps the old count.
						if (int.TryParse(destName, out count) && count >= 1 && count != connectionCount)
						{
							connectionCount = count;
							connsUpdateRequired = true;
						}
					}
					// The maximum is recomputed from the merged parameters, not just the changed
					// ones. For example, raising CONNECTION_COUNT to 4 without any maximum
					// configured gives a maximum of 4.
					int maxCount = 1;
					if (parameters.TryGetValue("MAX_CONNECTION_COUNT", out destName) ||
						parameters.TryGetValue("MAX_REG_COUNT", out destName))
					{
						if (!int.TryParse(destName, out maxCount))
						{
							maxCount = -1;
						}
					}
					if (maxCount < connectionCount)
					{
						maxCount = connectionCount;
					}
					if (maxConnectionCount != maxCount)
					{
						maxConnectionCount = maxCount;
						connsUpdateRequired = true;
					}

					if (connsUpdateRequired)
					{
						UpdateConnections();
					}
					SetupAccessControl();
					if (RfcUtilities.IsTraceOn(oldLevel, RfcTracing.MASK_RFC_DETAIL))
					{
						RfcTrace.EndApi(MethodBase.GetCurrentMethod());
					}
				}
				catch (Exception e)
				{
					if (oldLevel != 0)
					{
						RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
					}
					throw;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>    Gets or sets the repository.    </summary>
		public RfcRepository Repository
		{
			get
			{
				return repository;
			}

			// Assigning the same repository does nothing. A different one, including null, is
			// logged and pushed into every registered handler entry.
			set
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
				}
				lock (mutex)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
					}
					try
					{
						if (repository != value)
						{
							repository = value;
							if (repository == null)
							{
								RfcTrace.LogInfo("server {0} now uses no repository", name);
							}
							else
							{
								RfcTrace.LogInfo("server {0} now uses repository {1}", name, repository.ToString());
							}
							foreach (ServerFunctionInfoReflection servFuncInfo in serverFunctionInfos.Values)
							{
								servFuncInfo.Repository = repository;
							}
						}
					}
					finally
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}

		/// <summary>    tRFC    </summary>
		/// <value>   the handler for transaction IDs (TIDs)   </value>
		public ITransactionIDHandler TransactionIDHandler
		{
			get { return tidHandler; }
			set { tidHandler = value; }
		}

		/// <summary>    qRFC    </summary>
		/// <value>   the handler for unit IDs (UIDs)   </value>
		public IUnitIDHandler UnitIDHandler
		{
			get { return uidHandler; }
			set { uidHandler = value; }
		}

		public IServerSecurityHandler SecurityHandler
		{
			internal get { return securityHandler; }
			// The handler can be set once. Assigning the current value again is allowed, but
			// replacing a non-null handler with anything else, null included, throws.
			set
			{
				if (securityHandler == value)
				{
					return;
				}
				if (securityHandler == null)
				{
					securityHandler = value;
				}
				else
				{
					throw new RfcInvalidStateException("The server's security handler must not be changed once it has been set to a non-null value.");
				}
			}
		}

		/// <summary>
		/// Value in milliseconds from MAX_SHUTDOWN_WAIT_TIME. A missing or unparseable value gives
		/// the 30-second default.
		/// </summary>
		internal int MaxShutdownWaitTime
		{
			get
			{
				if (parameters.TryGetValue("MAX_SHUTDOWN_WAIT_TIME", out var s))
				{
					int i;
					if (Int32.TryParse(s, out i))
					{
						return i;
					}
				}
				return 30 * 1000; // the default is 30s
			}
		}

		internal void SetupAccessControl()
		{
			accessInfo.SetupAdmittedSystems(parameters);
			accessInfo.SetupAdmittedSncPartners(parameters);
		}

		/// <summary>
		/// Must be called while holding the lock on mutex, since Monitor.Wait releases and
		/// reacquires it. It returns early when another thread pulses the mutex and otherwise after
		/// MaxShutdownWaitTime. Monitor.Wait returns false on timeout, which is reported when
		/// tracing is on. Any exception, such as calling without the lock, is logged and shutdown
		/// proceeds without waiting.
		/// </summary>
		internal void WaitBeforeShutdown()
		{
			try
			{
				if (!System.Threading.Monitor.Wait(mutex, MaxShutdownWaitTime) && traceLevel.level != 0) {
					RfcTrace.WriteText("Shutdown of server {0} resumed before all server requests were completed due to exceeding maximal waiting time ({1}ms)", name, MaxShutdownWaitTime);
				}
			}
			catch (Exception e)
			{
				RfcTrace.LogError(e);
				if (traceLevel.level != 0)
				{
					RfcTrace.WriteText("WARNING: shutdown of server {0} did not wait for running server requests to terminate because of {1}", name, e.Message);
				}
			}
		}

		/// <summary>   Event to be called when an error occurs that makes the server shut down.   </summary>
		public event RfcServerErrorEventHandler RfcServerError;
		internal virtual void OnRfcServerError(RfcServerErrorEventArgs e)
		{
			RfcServerErrorEventHandler handler = RfcServerError;
			handler?.Invoke(this, e);
		}
		/// <summary>
		/// Exceptions from subscribers are swallowed here so a failing event handler cannot disturb
		/// the server's error handling; they are logged only when tracing is enabled.
		/// </summary>
		internal void RaiseRfcServerErrorEvent(RfcServerErrorEventArgs e)
		{
			try
			{
				OnRfcServerError(e);
			}
			catch (Exception ex)
			{
				if (traceLevel.level != 0)
				{
					RfcTrace.LogError(ex);
				}
			}
		}

		/// <summary>   Event to be called when an application exception occurs (ABAP exceptions do not count).   </summary>
		public event RfcServerErrorEventHandler RfcServerApplicationError;
		internal virtual void OnRfcServerApplicationError(RfcServerErrorEventArgs e)
		{
			RfcServerErrorEventHandler handler = RfcServerApplicationError;
			handler?.Invoke(this, e);
		}
		internal void RaiseRfcServerApplicationErrorEvent(RfcServerErrorEventArgs e)
		{
			try
			{
				OnRfcServerApplicationError(e);
			}
			catch (Exception ex)
			{
				if (traceLevel.level != 0)
				{
					RfcTrace.LogError(ex);
				}
			}
		}

		/// <summary>   Event to be called when the state of the server changes.   </summary>
		public event RfcServerStateChangedEventHandler RfcServerStateChanged;
		internal virtual void OnRfcServerStateChanged(RfcServerStateChangedEventArgs e)
		{
			RfcServerStateChangedEventHandler handler = RfcServerStateChanged;
			handler?.Invoke(this, e);
		}
		/// <summary>
		/// Subscriber exceptions are always logged here, regardless of the trace level, and never
		/// propagate.
		/// </summary>
		internal void RaiseRfcServerStateChangedEvent(RfcServerStateChangedEventArgs e)
		{
			try
			{
				OnRfcServerStateChanged(e);
			}
			catch (Exception ex)
			{
				RfcTrace.LogError(ex);
			}
		}

		internal enum ReactionType { DO_NOTHING, MODIFY, RESTART };

		/// <summary>
		/// Returns the strongest reaction over all changed keys: RESTART beats MODIFY, which beats
		/// DO_NOTHING. As a side effect it removes from the caller's object every key whose value
		/// is unchanged or whose reaction is DO_NOTHING. For example, with A equal, B rated MODIFY
		/// and C rated RESTART, A is removed and the result is RESTART.
		/// </summary>
		internal ReactionType Reaction(RfcConfigParameters changedParameters)
		{
			if (changedParameters == null)
			{
				return ReactionType.DO_NOTHING;
			}
			var reactionType = ReactionType.DO_NOTHING;
			var equalKeys = new List<string>();
			foreach (string key in changedParameters.Keys)
			{
				if (RfcUtilities.IsDictionaryValueEqual(key, parameters, changedParameters))
				{
					// cannot Remove(key) here, because this would invalidate the enumeration object
					equalKeys.Add(key);
					continue;
				}
				// Only reached for a key whose value differs, so resending the same NAME is
				// allowed.
				if (key == "NAME")
				{
					throw new RfcInvalidParameterException(String.Format("server {0}: configuration update must not change the name", name));
				}
				switch (Reaction(key))
				{
					case ReactionType.MODIFY:
						if (reactionType == ReactionType.DO_NOTHING)
						{
							reactionType = ReactionType.MODIFY;
						}
						break;
					case ReactionType.RESTART:
						reactionType = ReactionType.RESTART;
						break;
					default:
						equalKeys.Add(key);
						break;
				}
			}
			foreach (string key in equalKeys)
			{
				changedParameters.Remove(key);
			}
			return reactionType;
		}

		/// <summary>
		/// The ping metadata has no parameters, so returning normally sends an empty successful
		/// reply.
		/// </summary>
		internal static void RfcPingImp(RfcServerContext ctx, IRfcFunction func)
		{
			// nothing to do
		}

		/// <summary>
		/// Fills the export structure from the connector's environment. RFCTZONE holds the current
		/// UTC offset in seconds, for example "3600" for one hour ahead. RFCDAYST is "X" during
		/// daylight saving time and empty otherwise.
		/// </summary>
		internal static void RfcSystemInfoImp(RfcServerContext ctx, IRfcFunction func)
		{
			var rfcsi = func.GetStructure("RFCSI_EXPORT");
			rfcsi.SetValue("RFCCHARTYP", 4103.ToString("D4"));
			// Reports "LE" or "BE" for the integer byte order and "IEE" or "370" for the float
			// format, as the connector info states.
			rfcsi.SetValue("RFCINTTYP", SAPConnectorInfo.IntegerFormat == (byte)SYSINT_FORMAT.SYSINT_LITTLE_ENDIAN ? "LE" : "BE");
			rfcsi.SetValue("RFCFLOTYP", SAPConnectorInfo.FloatFormat == (byte)SYSFLOAT_FORMAT.SYSFLOAT_IEEE ? "IEE" : "370");
			rfcsi.SetValue("RFCHOST", SAP.Middleware.Connector.SAPConnectorInfo.Host);
			rfcsi.SetValue("RFCSAPRL", SAP.Middleware.Connector.SAPConnectorInfo.SAPRelease);
			rfcsi.SetValue("RFCKERNRL", SAP.Middleware.Connector.SAPConnectorInfo.KernelRelease);
			rfcsi.SetValue("RFCMACH", SAP.Middleware.Connector.SAPConnectorInfo.HardwareID);
			rfcsi.SetValue("RFCOPSYS", SAP.Middleware.Connector.SAPConnectorInfo.OperatingSystem);
			rfcsi.SetValue("RFCIPADDR", SAP.Middleware.Connector.SAPConnectorInfo.IpV4);
			rfcsi.SetValue("RFCTZONE", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalSeconds.ToString());
			rfcsi.SetValue("RFCDAYST", TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now) ? "X" : "");
			rfcsi.SetValue("RFCHOST2", SAP.Middleware.Connector.SAPConnectorInfo.Host);
			rfcsi.SetValue("RFCIPADDR", SAP.Middleware.Connector.SAPConnectorInfo.IpV4);
			rfcsi.SetValue("RFCIPV6ADDR", SAP.Middleware.Connector.SAPConnectorInfo.IpV6);
		}

		/// <summary>
		/// 'N' and 'E' make the context stateless and 'Y' makes it stateful; any other character
		/// leaves the current setting unchanged.
		/// </summary>
		internal static void RfcSetRegServerPropertyImp(RfcServerContext ctx, IRfcFunction func)
		{
			var exclusiv = func.GetChar("EXCLUSIV");
			switch (exclusiv)
			{
				case ('N'): ctx.Stateful = false; break;
				case ('E'): ctx.Stateful = false; break;
				case ('Y'): ctx.Stateful = true; break;
			}
		}

		/// <summary>
		/// Appends one row per built-in function and writes its name into the first field, in the
		/// dictionary's enumeration order. Handlers registered by the application are not listed.
		/// </summary>
		internal static void RfcDocuImp(RfcServerContext ctx, IRfcFunction func)
		{
			var tableDocu = func.GetTable("DOCU");
			int i = 0;
			tableDocu.Append(systemServerFunctions.Count);
			foreach (string key in systemServerFunctions.Keys)
			{
				tableDocu[i++].SetValue(0, key);
			}
		}

		internal static void RfcSystemResetServerImp(RfcServerContext ctx, IRfcFunction func)
		{
			ctx.conn.ResetNCOServerContext();
		}

		/// <summary>
		/// Replays a shipped tRFC or qRFC transaction. The call is only accepted in the mode tRFC
		/// and qRFC processing sets and only when a transaction ID handler is set. After a
		/// successful playback the context becomes stateful until ARFC_DEST_CONFIRM or
		/// API_CLEAR_TID makes it stateless again.
		/// </summary>
		internal static void ARfcDestShipImp(RfcServerContext ctx, IRfcFunction func)
		{
			if (!ctx.conn.control.inARfcMode)
			{
				throw new RfcAbapMessageException("Function ARFC_DEST_SHIP is called outside tRfc or qRfc processing", "E");
			}
			if (ctx.rfcServer.TransactionIDHandler == null)
			{
				throw new RfcAbapMessageException("TransactionIDHandler is not set on RfcServer " + ctx.conn.RFCServer.Name, "E");
			}
			var stateTable = (RfcTable)func.GetTable("STATE");
			var dataTable = (RfcTable)func.GetTable("DATA");
			var transaction = new RfcTransaction(ctx, stateTable, dataTable);
			try
			{
				transaction.Playback();
				ctx.SetStateful(true);
			}
			catch (RfcServerApplicationException appException)
			{
				ctx.rfcServer.RaiseRfcServerApplicationErrorEvent(new RfcServerErrorEventArgs(ctx, appException));
				// Throwing the inner exception lets Dispatch and the connection report the
				// handler's own error to the partner instead of the wrapper.
				throw appException.InnerException; // rethrow the inner exception to be sent to backend via standard calling mechanism
			}
			catch (Exception e)
			{
				ctx.rfcServer.RaiseRfcServerErrorEvent(new RfcServerErrorEventArgs(ctx, e));
				throw;
			}
			finally
			{
				// Resets the stream used for playback and restores this function's name on the
				// context. Marking STATE and DATA inactive keeps the shipped tables out of the
				// reply.
				ctx.conn.IOStream = null;
				ctx.functionName = "ARFC_DEST_SHIP";
				func.SetParameterActive("STATE", false);
				func.SetParameterActive("DATA", false);
			}
		}

		/// <summary>
		/// Rebuilds the TID by joining the first four fields of the first structure parameter and
		/// passes it to the TID handler for confirmation. A TID shorter than 24 characters is
		/// rejected; a longer one is cut to its first 24, so 26 characters become 24. Afterwards
		/// the context becomes stateless.
		/// </summary>
		internal static void ARfcClearTIDImp(RfcServerContext ctx, IRfcFunction func)
		{
			if (ctx.rfcServer.TransactionIDHandler == null)
			{
				throw new RfcAbapMessageException("TransactionIDHandler is not set on RfcServer " + ctx.conn.RFCServer.Name, "E");
			}
			IRfcStructure tid = func.GetStructure(0);
			StringBuilder stid = new StringBuilder(24);
			stid.Append(tid.GetString(0));
			stid.Append(tid.GetString(1));
			stid.Append(tid.GetString(2));
			stid.Append(tid.GetString(3));
			string param = stid.ToString();
			if (param.Length < 24)
			{
				throw new RfcAbapMessageException(String.Format("invalid TID '{0}' (has length {1} instead of required length 24)", param, param.Length), "E");
			}
			else if (param.Length > 24)
			{
				param = param.Substring(0, 24); // remove trailing spaces (just to be sure, should not be necessary
			}
			var rfcTID = new RfcTID(param);
			ctx.rfcServer.TransactionIDHandler.ConfirmTransactionID(ctx, rfcTID);
			ctx.SetStateful(false);
		}

		/// <summary>
		/// Replays a bgRFC unit through the context's bgUnit and reports COMMITTED on success, then
		/// makes the context stateless. Failures raise the matching server event before they reach
		/// Dispatch.
		/// </summary>
		internal static void BGRfcDestShipImp(RfcServerContext ctx, IRfcFunction func)
		{
			if (ctx.rfcServer.UnitIDHandler == null)
			{
				throw new RfcAbapMessageException("UnitIDHandler is not set on RfcServer " + ctx.conn.RFCServer.Name, "E");
			}

			try
			{
				ctx.bgUnit = new RfcBackgroundUnit(ctx, (RfcFunction)func);
				ctx.bgUnit.Playback();
				func.SetValue("SERVER_STATE", (int)RfcUnitState.COMMITTED);
				ctx.SetStateful(false);
			}
			catch (Exception e)
			{
				// An application exception is replaced by its inner exception so the partner gets
				// the handler's error. When there is no inner exception, the original exception is
				// rethrown instead.
				var sae = e as RfcServerApplicationException;
				if (sae != null)
				{
					ctx.rfcServer.RaiseRfcServerApplicationErrorEvent(new RfcServerErrorEventArgs(ctx, e));
					e = sae.InnerException; // rethrow the inner exception to be sent to backend via standard calling mechanism
					if (e != null)
					{
						throw e;
					}
				}
				else
				{
					ctx.rfcServer.RaiseRfcServerErrorEvent(new RfcServerErrorEventArgs(ctx, e));
				}
				throw;
			}
			finally
			{
				ctx.conn.IOStream = null;
				ctx.functionName = "BGRFC_DEST_SHIP";
			}

		}

		/// <summary>
		/// Reads UNIT_ID as a GUID string and UNIT_KIND as the unit type, asks the unit ID handler
		/// for the state and returns it as an integer. A UNIT_ID that is not a valid GUID makes the
		/// Guid constructor throw.
		/// </summary>
		internal static void BGRfcCheckUnitStateServerImp(RfcServerContext ctx, IRfcFunction func)
		{
			if (ctx.rfcServer.UnitIDHandler == null)
			{
				throw new RfcAbapMessageException("UnitIDHandler is not set on RfcServer " + ctx.conn.RFCServer.Name, "E");
			}
			var unitID = new RfcUnitID(new Guid(func.GetString("UNIT_ID")), (RfcUnitType)func.GetInt("UNIT_KIND"));
			int state = (int)ctx.rfcServer.UnitIDHandler.GetUnitState(ctx, unitID);
			func.SetValue("STATE", state);
		}

		/// <summary>
		/// Passes the unit ID to the handler for confirmation, then makes the context stateless,
		/// ending the state kept for the unit.
		/// </summary>
		internal static void BGRfcDestConfirmImp(RfcServerContext ctx, IRfcFunction func)
		{
			if (ctx.rfcServer.UnitIDHandler == null)
			{
				throw new RfcAbapMessageException("UnitIDHandler is not set on RfcServer " + ctx.conn.RFCServer.Name, "E");
			}
			var unitID = new RfcUnitID(new Guid(func.GetString("UNIT_ID")), (RfcUnitType)func.GetInt("UNIT_KIND"));
			ctx.rfcServer.UnitIDHandler.ConfirmUnitID(ctx, unitID);
			ctx.SetStateful(false);
		}

		/// <summary>
		/// Gives the name, or "???" if none is set, then the state, then a pending restart with the
		/// current delay when a restart timer exists, then the parameters.
		/// </summary>
		public override string ToString()
		{
			var s = new StringBuilder();
			s.Append(name != null ? name : "???");
			s.Append(' ');
			s.Append(state.ToString());
			if (restartTimer != null)
			{
				s.Append(" (restart pending in ");
				s.Append(currentTimerDelay);
				s.Append("ms or less)");
			}
			s.Append(' ');
			s.Append(RfcUtilities.RobustToString(parameters));
			return s.ToString();
		}

		/// <summary>
		/// Appends one entry per non-null connection to the caller's list, tags each entry with the
		/// server name as its group, and returns the same list so results from several servers can
		/// be gathered in one list.
		/// </summary>
		internal List<RfcConnectionData> GetConnectionsData(List<RfcConnectionData> list)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), connections);
			}
			lock (connections)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), connections);
				}
				try
				{
					foreach (RfcConnection conn in connections)
					{
						if (conn != null)
						{
							var cd = new RfcConnectionData();
							conn.FillConnectionData(cd);
							cd.group = name;
							list.Add(cd);
						}
					}
					return list;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>    Gets the monitor.    </summary>
		/// <value>   The monitor.   </value>
		public RfcServerMonitor Monitor
		{
			get
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
				{
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
				}
				lock (mutex)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
					{
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
					}
					try
					{
						if (monitor == null)
						{
							monitor = new RfcServerMonitor(this);
						}
						return monitor;
					}
					finally
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.MASK_RFC_LOCKING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}
	} // RfcServer
}
