using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// The trace options. A trace level is a bit mask of these options; an option is switched on
    /// when all its bits are set in the level (see RfcUtilities.IsTraceOn). The numeric trace
    /// levels of parameter TRACE switch on the groups cumulatively (see RfcTrace.LevelToMask):
    /// 1 = public API, 2 = + internal API, 3 = + locking/performance and data, 4 = + full dumps.
    /// The many names are synonyms used by different parts of the code; each group shares one bit.
    /// </summary>
    [Flags]
    internal enum RfcTracing : uint
    {
        NONE = 0,

        // level 1: entries and exits of the public API (errors are always written)
        API = 0x01,
        Api = API,
        PublicApi = API,
        PUBLIC_API = API,
        TILEVEL_API = API,
        TILEVEL_PUBLIC_API = API,
        TRACE_API = API,
        APPLICATION_API = API,
        Application = API,
        API_CALLS = API,
        BASIC = API,
        CONFIGURATION_API = API,
        Config = API,
        Logon = API,
        EXTERNAL = API,
        MANAGEMENT = API,
        RFC = API,
        FUNCTION = API,
        FUNCTIONS = API,
        FUNCTION_CALL = API,
        MASK_RFC_CALLS = API,
        TransactionalCalls = API,
        PASSPORT = API,

        // level 2: entries and exits of internal methods and their detail texts
        INTERNAL_API = 0x02,
        TRACE_INTERNAL_API = INTERNAL_API,
        METHOD_ENTRIES_AND_EXITS = INTERNAL_API,
        NO_METHOD_ENTRIES = INTERNAL_API,
        ENTRY_EXIT = INTERNAL_API,
        EXTENDED_METHOD_TRACE = INTERNAL_API,
        FUNCTION_BODY = INTERNAL_API,
        MASK_RFC_DETAIL = INTERNAL_API,
        VERBOSE = INTERNAL_API,
        SESSION_PROVIDER = INTERNAL_API,
        REPOSITORY = INTERNAL_API,
        REPOSITORIES = INTERNAL_API,
        WEBSOCKET = INTERNAL_API,
        CALLBACK = INTERNAL_API,
        Common = INTERNAL_API,
        OPTION_TLS = INTERNAL_API,
        SAL_DETAILED = INTERNAL_API,
        SERIALIZER = INTERNAL_API,

        // level 3: lock requests, lock holding and time measurements
        LOCKING = 0x04,
        Locking = LOCKING,
        LOCK = LOCKING,
        LOCKS = LOCKING,
        Locks = LOCKING,
        LOCK_REQUEST = LOCKING,
        TILEVEL_LOCKS = LOCKING,
        MASK_RFC_LOCKING = LOCKING,
        Mutex = LOCKING,
        Logging_Contention = LOCKING,
        CONCURRENT_STATE_CHANGE = LOCKING,
        TRACE_REPOSITORY = LOCKING,
        TRACE_LEVEL_HOTSPOT = LOCKING,
        HIGH = LOCKING,
        EVENT = LOCKING,
        PERF_LOCKS = LOCKING,
        PERFORMANCE = LOCKING,
        Performance = LOCKING,
        TRACE_PERFORMANCE = LOCKING,
        PERFORMANCECOUNTERS = LOCKING,
        MASK_RFC_TIME = LOCKING,
        TIMING = LOCKING,
        TraceTime = LOCKING,

        // level 3: data: parameter values, metadata and data details
        DATA = 0x08,
        Data = DATA,
        MASK_RFC_VALUES = DATA,
        IO = DATA,
        METADATA = DATA,
        TRACE_METADATA = DATA,
        COLUMN_BASED_SERIALIZATION = DATA,

        // level 4: full dumps of what is serialized, read and written
        FULL_DUMP = 0x10,
        TransactionalCallsFunctionist = FULL_DUMP,
        RFC_TRACE_SERIALIZE = FULL_DUMP,
        RFC_TRACE_CBRFC = FULL_DUMP,
        TraceCbRfc = FULL_DUMP,
        CODEC_TRACING = FULL_DUMP,
        SERIAL = FULL_DUMP,
        TraceReadWrite = FULL_DUMP,
        Trace_Level_Debug = FULL_DUMP,
    }

    /// <summary>
    /// Objects that can write a description of themselves to the trace.
    /// </summary>
    internal interface IRfcTracable
    {
        void WriteTo(RfcTrace trace);
    }

    /// <summary>
    /// Holds a trace level. Destinations and servers without a level of their own share the one
    /// instance RfcTrace.defaultTraceLevel, so changing the default level changes theirs as well.
    /// </summary>
    internal class TraceLevelReference
    {
        private uint traceLevel;

        internal TraceLevelReference(uint level)
        {
            this.level = level;
        }

        internal uint level
        {
            get { return traceLevel; }
            set
            {
                traceLevel = value;
                if (value != 0)
                {
                    // from now on errors and warnings go to the trace file
                    RfcTrace.tracingSwitchedOn = true;
                }
            }
        }
    }
}
