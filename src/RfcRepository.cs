/*
 * Caches the metadata of ABAP structures, tables, function modules and classes for one backend
 * system, and fetches missing entries from that backend when they are first asked for. A static
 * registry keyed by system ID gives out one repository per system and attaches every destination
 * of that system to it. Each lookup runs under the repository mutex and sends hand-built helper
 * function modules through Execute, which moves on to another attached destination when a call
 * fails; the replies become locked metadata objects that are stored in four dictionaries.
 * Functions, structures and tables come either from a single RFC_METADATA_GET call or from the
 * classic RFC_GET_FUNCTION_INTERFACE and DDIF_FIELDINFO_GET calls, as UseRfcMetadataGet decides,
 * and classes always come from SEO_GET_CLIF_REMOTE. Nested lookups share one connection, which the
 * outer public method releases. The caches can be written to JSON with Save and read back with
 * Load.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// The repository caches metadata of ABAP structures, tables, function modules, and ABAP classes, and provides access
    /// to this metadata.
    /// <para>
    /// A repository is created for each R/3-System that becomes the destination of a call-out of this application, identified uniquely
    /// by the <see cref="IDestinationConfiguration.SystemID">SystemID</see>.  This will also be the system for which a corresponding
    /// mirror is created when this application uses the Connector's server implementation (see the Server Programming Guide).  Hence
    /// for systems which are used as destinations and as the program exists of this application, there is only one repository.
    /// Identification of the R/3-System is guaranteed through the attribute <i>unique id</i> of the
    /// <i>unicode_mode</i> whose value is negotiated at connection time.  The repository usually gets the destination to the R/3-System
    /// as parameter of a method call or when registering a <see cref="IServerConfiguration">server</see>.
    /// </para>
    /// <para>
    /// A repository can be shared by multiple destinations; each repository keeps a list of destinations that are associated with it.
    /// This list is maintained insofar considering the actual destination list maintained by the <see cref="RfcDestinationManager">RfcDestinationManager</see>.
    /// </para>
    /// <para>
    /// Applications will usually work with a single appliction server (R/3-System) and hence with a single repository per program. Yet,
    /// the connector also supports applications that call into multiple systems.  For each other system they offer, generate or declare
    /// as call-out destination, another repository is created. This can be done through method <see cref="RfcDestinationManager.GetDestination(string)">RfcDestinationManager.GetDestination(string)</see>,
    /// or <see cref="RfcDestinationManager.RegisterDestinationConfiguration">RfcDestinationManager.RegisterDestinationConfiguration</see>
    /// followed by a call to <see cref="RfcDestination.Repository">RfcDestination.Repository</see>.
    /// </para>
    /// <para>
    /// If no connection to the (initial) destination can be created (e.g. because the R/3-System is shut down),
    /// metadata lookup attempts fail. For the same reason, the metadata retrieved for any destination in an
    /// application using SAPGUI may already be outdated (e.g. because a SAP Support Pack was applied).
    /// </para>
    /// <para>
    /// The <see cref="RfcRepository.ToString">string representation</see> of an instance of this
    /// class gives insight into the repository's name and the destination it it using.
    /// </para>
    /// </summary>
    public class RfcRepository : ISerializable
    {
        /// <summary>
        /// Kind of dictionary record a lookup asks for. StructureOrTable (3) is the union of the
        /// other two values; only the classic DDIF_FIELDINFO_GET route accepts it, and
        /// LookupRecordMetadataNew throws for it.
        /// </summary>
        private enum RecordType
        {
            StructureOnly = 1,
            TableOnly = 2,
            StructureOrTable = 3
        }

        /// <summary>
        /// Holds the chain of enclosing structures while FillStructureMetadata walks a flattened
        /// DFIES list, where nested components follow their parent row. It also keeps a
        /// dash-terminated path prefix built from the names of the fields that opened each nesting
        /// level, and each row's LFIELDNAME is compared with that prefix to see whether the row
        /// still belongs to the current nested structure.
        /// </summary>
        private class RfcStructureStack
        {
            /// <summary>
            /// Enclosing structures with the innermost one on top. Each entry was pushed right
            /// after the field that refers to the nested structure was appended to it.
            /// </summary>
            private readonly Stack<RfcStructureMetadata> smdStack;
            /// <summary>
            /// One path component per stack entry, kept so that Pop knows exactly how many
            /// characters to cut from the end of the prefix builder.
            /// </summary>
            private readonly List<String> components;
            /// <summary>
            /// Cached string form of sb, or null when the stack is empty. Callers test it against
            /// null to tell top-level rows from nested ones.
            /// </summary>
            private String fieldName;
            /// <summary>
            /// Accumulates the prefix, for example ADDR-CITY- after two pushes, so that growing and
            /// shrinking it does not rebuild it from the list.
            /// </summary>
            private readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();

            /// <summary>
            /// The capacity only sizes the stack and the list at the start; both grow past it when
            /// structures are nested deeper.
            /// </summary>
            internal RfcStructureStack(int capacity)
            {
                smdStack = new Stack<RfcStructureMetadata>(capacity);
                components = new List<String>(capacity);
            }

            internal String FieldName { get { return fieldName; } }

            internal int Count { get { return smdStack.Count; } }

            /// <summary>
            /// Appends the name of the parent's last field and a dash to the prefix. Pushing a
            /// parent whose last field is ADDR onto an empty stack gives ADDR-, and a second push
            /// whose parent's last field is CITY gives ADDR-CITY-.
            /// </summary>
            internal void Push(RfcStructureMetadata smd)
            {
                smdStack.Push(smd);
                // The pushed structure must already have at least one field: FieldCount - 1
                // addresses the component field that FillStructureMetadata appended just before
                // the push.
                String s = smd[smd.FieldCount - 1].Name;
                components.Add(s);
                sb.Append(s);
                sb.Append("-");
                fieldName = sb.ToString();
            }

            /// <summary>
            /// Undoes the latest Push. With prefix ADDR-CITY- and last component CITY, length is 4
            /// + 1 = 5, which leaves ADDR-. Popping again empties the builder and FieldName becomes
            /// null. Callers check Count first, because on an empty stack the component index would
            /// be -1.
            /// </summary>
            internal RfcStructureMetadata Pop()
            {
                var last = components.Count - 1;
                var length = components[last].Length + 1;
                sb.Remove(sb.Length - length, length);
                // An empty builder maps to null rather than to an empty string, because
                // FillStructureMetadata treats null as top level.
                fieldName = sb.Length > 0 ? sb.ToString() : null;
                components.RemoveAt(last);
                return smdStack.Pop();
            }
        }

        /// <summary>
        /// Process-wide registry of repositories keyed by backend system ID. Every access,
        /// including clearing, locks the dictionary object itself rather than a repository mutex.
        /// </summary>
        private static readonly Dictionary<string, RfcRepository> repositories = new Dictionary<string, RfcRepository>();

        /// <summary>
        /// Name of the function module used by the single-call route. UseRfcMetadataGet also
        /// searches for this name with RFC_FUNCTION_SEARCH to find out whether the backend has it.
        /// </summary>
        private const String RFC_METADATA_GET_NAME = "RFC_METADATA_GET";

        /// <summary>
        /// Process-wide default that UseRfcMetadataGet consults only while a repository's own
        /// rfcMetadataGetStatus is still Unknown. Leaving it Unknown lets each repository probe its
        /// backend.
        /// </summary>
        internal static RfcMetadataGetStatus ConfiguredUseRoundtripOptimization = RfcMetadataGetStatus.Unknown;

        /// <summary>
        /// Destination used for backend calls. Execute and FindAlternateDestination may swap it for
        /// another member of destinations, and it stays null while no destination has been
        /// accepted, in which case lookups return null.
        /// </summary>
        internal RfcDestination destination;
        /// <summary>
        /// Opened lazily by Execute and shared by all nested calls within one public call. Most
        /// public lookup methods note whether it was open on entry and release it in finally only
        /// when it was not, so an enclosing call keeps it for further work.
        /// </summary>
        RfcConnection connection = null; //metadata lookup connection, per destination
        /// <summary>
        /// This repository's own choice between RFC_METADATA_GET and the classic route. It stays
        /// Unknown until the setter fixes it or UseRfcMetadataGet stores its probe result, and
        /// Reset returns it to Unknown.
        /// </summary>
        RfcMetadataGetStatus rfcMetadataGetStatus = RfcMetadataGetStatus.Unknown;
        /// <summary>
        /// Shared, lazily built metadata of RFC_METADATA_GET. CreateRfcMetadataGet creates it once
        /// under classMutex and wraps it in a new function object per call.
        /// </summary>
        private static RfcFunctionMetadata rfcMetadataGetMetadata = null;
        /// <summary>
        /// Created on first access to Monitor and then reused.
        /// </summary>
        private RfcRepositoryMonitor monitor = null;

        /// <summary>
        /// Structure cache. Besides finished entries it can hold unlocked placeholders while
        /// FillStructureMetadata or Load is still filling nested structures; failures remove such
        /// placeholders again.
        /// </summary>
        internal Dictionary<String, RfcStructureMetadata> structureMetadataCache = new Dictionary<String, RfcStructureMetadata>();
        /// <summary>
        /// Table cache. A table that is served as the anonymous table of a cached structure is not
        /// stored here.
        /// </summary>
        internal Dictionary<String, RfcTableMetadata> tableMetadataCache = new Dictionary<String, RfcTableMetadata>();
        /// <summary>
        /// Function cache. GetFunctionMetadata trims trailing blanks from the key but does not
        /// change its case, unlike the structure, table and class getters, which upper-case it.
        /// </summary>
        internal Dictionary<String, RfcFunctionMetadata> functionMetadataCache = new Dictionary<String, RfcFunctionMetadata>();
        /// <summary>
        /// Cache of ABAP class metadata. LookupAbapObjectMetadata inserts an entry before filling
        /// it, so that attributes typed with the class itself resolve to that entry.
        /// </summary>
        internal Dictionary<String, RfcAbapObjectMetadata> abapObjectMetadataCache = new Dictionary<String, RfcAbapObjectMetadata>();

        /// <summary>
        /// Registry key and display name. For repositories created by GetRepositoryForDestination
        /// it equals the system ID, and it is written into the JSON but ignored when reading.
        /// </summary>
        public readonly String Name;
        /// <summary>
        /// System ID taken from the first accepted destination. AddDestination rejects any later
        /// destination whose system differs.
        /// </summary>
        internal String sysId;
        /// <summary>
        /// Backend release number from the first accepted destination. It selects the helper
        /// metadata layouts and the lookup branches at thresholds 400, 460, 462, 500, 702 and 720.
        /// </summary>
        internal int partnerReleaseNumber;
        /// <summary>
        /// Copied from the current destination whenever AddDestination or FindAlternateDestination
        /// sets a new one, and overwritten by Load. The classic lookups use it to decide whether
        /// Unicode lengths are requested.
        /// </summary>
        internal bool unicodeEnabled;
        /// <summary>
        /// Monitor lock held around every cache read or write and every backend lookup. A C# lock
        /// can be re-entered by the thread that holds it, so nested public calls, such as
        /// GetStructureMetadata from inside a classic function lookup, do not block themselves.
        /// </summary>
        internal readonly Mutex mutex; //used arount any lookup and cache access

        /// <summary>
        /// Destinations attached to this repository. AddDestination and UpdateDestinations guard it
        /// by locking the list itself, separately from mutex.
        /// </summary>
        internal List<RfcDestination> destinations = new List<RfcDestination>(3); //the associated destinations
        internal DateTime lastAccess = DateTime.MinValue; //same as lastLookup, but not set after cheap cache access
        /// <summary>
        /// Set to the lastAccess timestamp at the start of each cache miss or reload, never by
        /// cache hits or by Clear and Remove calls.
        /// </summary>
        private DateTime lastLookup = DateTime.MinValue; //used to determine when the state of the repository is changed

        /// <summary>
        /// Guards the lazy creation of the static helper function metadata that all repositories
        /// share.
        /// </summary>
        internal static readonly Mutex classMutex = new Mutex(typeof(RfcRepository));

        /// <summary>
        /// Creates a repository with no destination. Lookups then return null at their destination
        /// check before any release check is reached; the release -1 is only an initial value.
        /// </summary>
        internal RfcRepository(String name, bool unicodeEnabled)
        {
            // The explicit nulls and -1 set the state that the other constructor leaves to
            // AddDestination.
            destination = null;
            sysId = null;
            partnerReleaseNumber = -1;
            this.unicodeEnabled = unicodeEnabled;
            this.Name = name;
            // Each repository gets its own mutex object, so lookups against different systems do
            // not wait for each other.
            mutex = new Mutex(this);
        }

        /// <summary>
        /// Registers the given destination, which also sets sysId, partnerReleaseNumber,
        /// destination and unicodeEnabled. If AddDestination rejects it because it is null or
        /// invalid, the repository stays without destination and its lookups return null.
        /// </summary>
        internal RfcRepository(String name, RfcDestination destination)
        {
            this.Name = name;
            mutex = new Mutex(this);
            AddDestination(destination);
        }

        /// <summary>
        /// Return the first destination.
        /// </summary>
        internal RfcDestination Destination
        {
            // Returns the current field value. Execute may have swapped it for an alternate, so it
            // is not necessarily the destination that created the repository.
            get
            {
                return destination;
            }
        }

        internal DateTime LastAccess
        {
            // Read under the same mutex that lookups hold while they write lastAccess.
            get
            {
                // Trace hooks bracket the lock: LockRequestEntry before waiting, BeginLockingEntry
                // once the lock is held, and EndLockingEntry in finally before it is released. The
                // same pattern recurs in every locked member of this class.
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        return lastAccess;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        internal DateTime LastLookup
        {
            // Read under mutex like LastAccess. The value changes only when a lookup or reload
            // goes to the backend.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        return lastLookup;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Provides a Monitor instance for this repository.
        /// </summary>
        public RfcRepositoryMonitor Monitor
        {
            // Creates the monitor on first use inside the lock, so concurrent first callers get
            // the same instance.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        // The null-coalescing assignment stores the new monitor and returns it in
                        // one step; later calls return the stored one.
                        return monitor ?? (monitor = new RfcRepositoryMonitor(this));
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns <code>true</code> if this repository operates in Unicode
        /// mode, even if is currently has no valid destinations available.
        /// </summary>
        public bool UnicodeEnabled
        {
            get
            {
                // Read without locking; the value follows the most recently selected destination,
                // or the value from Load.
                return unicodeEnabled;
            }
        }

        /// <summary>
        /// Get or sets whether the connector should make use of <see cref="UseRoundtripOptimization">round trip optimization</see>
        /// when looking up metadata for functions with <see cref="RfcDestinationConfiguration.RepositoryRFCMetadataLookup">RepositoryRFCMetadataLookup</see>
        /// enabled.  As of Support Pack 13 you want to set this to <code>true</code> if the backend your client programm so lookup enhanced metadata for
        /// supports the function module RFC_METADATA_GET, as this has saved a round trip.
        /// <para>
        /// The configuration parameter <see cref="RfcDestinationConfiguration.REPOSITORY_ROLLTRIP_OPTIMIZATION">REPOSITORY_ROLLTRIP_OPTIMIZATION</see> controlls the
        /// setting of this property, but is is usually not specified, in which case RfcRepository checks at destination level
        /// if RFC_METADATA_GET is available.  If this is still not possible, the generic method to lookup function metadata is used.
        /// Specify this property to save the check and make sure the secified value is used independently whether search for
        /// RFC_METADATA_GET is possible.
        /// </para>
        /// </summary>
        public bool UseRoundtripOptimization
        {
            // Reading this property can start the RFC_FUNCTION_SEARCH probe in UseRfcMetadataGet,
            // which opens a metadata connection. The finally block releases that connection unless
            // one was already open when the getter began.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    // True when an enclosing call on this thread already holds the metadata
                    // connection; that caller remains responsible for releasing it.
                    bool skipConnRelease = connection != null;
                    try
                    {

                        return UseRfcMetadataGet();
                    }
                    finally
                    {
                        // Release errors are only logged, and the field is cleared either way so
                        // the next Execute opens a fresh connection.
                        if (!skipConnRelease && connection != null)
                        {
                            try
                            {
                                connection.Release();
                            }
                            catch (Exception e)
                            {
                                RfcTrace.LogError("error when releasing connection {0} used by repository {1}", e, new object[] { connection.ToString(), ToString() });
                            }
                            connection = null;
                        }
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
            set
            {
                // Fixes this repository's choice to SwitchedOn or SwitchedOff. UseRfcMetadataGet
                // checks that status before the static configuration, so no probe runs afterwards.
                var newStatus = value ? RfcMetadataGetStatus.SwitchedOn : RfcMetadataGetStatus.SwitchedOff;
                // Only an actual change is stored and traced; setting the current value again does
                // nothing. The setter does not take mutex.
                if (newStatus != rfcMetadataGetStatus)
                {
                    rfcMetadataGetStatus = newStatus;
                    if (RfcTrace.DefaultTraceLevel != 0)
                    {
                        RfcTrace.WriteText("------ Use of {0} switched {2} for {1} ------", RFC_METADATA_GET_NAME, ToString(), value ? "on" : "off");
                    }
                }
            }
        }

        //
        // Key for the repository list is the system ID.
        //
        internal static RfcRepository GetRepositoryForDestination(RfcDestination destination)
        {
            // Returns the registered repository for the destination's system ID and attaches the
            // destination to it, or creates and registers a new repository named after the system
            // ID. Both branches run under the registry lock, so two callers for the same system
            // get the same instance.
            bool isTraceApi = RfcUtilities.IsTraceOn(RfcTracing.TRACE_INTERNAL_API);
            if (isTraceApi)
            {
                RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod(), destination);
            }

            try
            {
                // System attributes are read before the registry lock is taken. A failure here,
                // like any other, is logged, closed in the API trace and rethrown by the catch
                // below.
                var systemId = destination.SystemAttributes.SystemID;
                RfcRepository repository = null;

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), repositories);
                }
                lock (repositories)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), repositories);
                    }

                    try
                    {
                        // AddDestination returns false for a duplicate, an invalid destination, or
                        // a custom destination already covered by a plain one; only real additions
                        // are traced.
                        if (repositories.TryGetValue(systemId, out repository))
                        {
                            if (repository.AddDestination(destination) && isTraceApi)
                            {
                                RfcTrace.WriteText("Adding destination {0} to repository {1}", destination.Name, repository.Name);
                            }
                        }
                        else
                        {
                            if (isTraceApi)
                            {
                                RfcTrace.WriteText("Destination {0} triggers creation of a repository for system {1}", destination.Name, systemId);
                            }
                            // The constructor runs AddDestination, so the new repository already
                            // holds this destination and its system attributes.
                            repository = new RfcRepository(systemId, destination); //name is system Id --> for name independention we'd have to introduce a secondary key map
                            repositories.Add(systemId, repository);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }

                if (isTraceApi)
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), RfcUtilities.RobustToString(repository));
                }

                return repository;
            }
            catch (Exception ex)
            {
                RfcTrace.LogError(ex);

                if (isTraceApi)
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                }

                throw;
            }
        }

        internal static List<RfcRepository> Repositories
        {
            // Returns a copy made under the registry lock, so callers can enumerate it without
            // holding the lock while repositories are added or removed.
            get
            {
                List<RfcRepository> rlist = new List<RfcRepository>();
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), repositories);
                }
                lock (repositories)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), repositories);
                    }

                    try
                    {
                        foreach (RfcRepository r in repositories.Values)
                        {
                            rlist.Add(r);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                return rlist;
            }
        }

        /// <summary>
        /// Empties only the registry. Repositories already handed out keep their caches and
        /// destinations, and the next GetRepositoryForDestination for a system creates a fresh
        /// repository.
        /// </summary>
        internal static void RemoveAllRepositories()
        {
           lock (repositories)
           {
              repositories.Clear();
           }
        }

        /// <summary>
        /// Looks up the registry key, which for repositories created by GetRepositoryForDestination
        /// is the system ID. Returns null when no such key exists.
        /// </summary>
        internal static RfcRepository GetRepositoryByName(String name)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), repositories);
            }
            lock (repositories)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), repositories);
                }

                try
                {
                    RfcRepository repository;
                    repositories.TryGetValue(name, out repository);
                    return repository;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a destination and returns true if it was appended to destinations. Null or
        /// invalid destinations give false. A destination of another system than sysId throws
        /// RfcInvalidStateException. Within the list a plain destination displaces custom ones, and
        /// a custom destination displaces older custom destinations of the same parent.
        /// </summary>
        internal bool AddDestination(RfcDestination dest)
        {
            // An invalid destination is rejected before any state is read, so it never sets sysId.
            if (dest == null || !dest.IsValid())
            {
                return false;
            }

            // A custom destination whose parent configures USER or REPOSITORY_USER is replaced by
            // that parent. Several such custom destinations of one parent therefore all map to the
            // same parent entry, and later ones are found as duplicates.
            RfcCustomDestination rcd = dest as RfcCustomDestination;
            if (rcd != null)
            {
                RfcDestination pd = rcd.ParentDestination;
                if (pd.GetParameter("USER") != null || pd.GetParameter("REPOSITORY_USER") != null)
                {
                    dest = pd;
                    rcd = null;
                }
            }

            // System attributes are read outside the lock; only the comparison with sysId needs
            // mutex.
            RfcSystemAttributes rsa = dest.SystemAttributes;
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                try
                {
                    // The first accepted destination fixes sysId and the release. Later
                    // destinations are only compared by system ID, and their release number is not
                    // taken over.
                    if (sysId == null)
                    {
                        sysId = rsa.SystemID;
                        partnerReleaseNumber = rsa.PartnerReleaseNumber;
                    }
                    else if (!sysId.Equals(rsa.SystemID))
                    {
                        // Refusing a destination of another system keeps one repository from
                        // mixing metadata of two backends.
                        throw new RfcInvalidStateException("destination for system " + dest.SystemAttributes.SystemID + " cannot be used in a repository for system " + sysId);
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }

            // Defaults to true, so a destination offered to an empty list is taken without
            // comparison.
            bool added = true;
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), destinations);
            }
            // The list lock is taken only after mutex has been released, so this method never
            // holds both locks at once.
            lock (destinations)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), destinations);
                }

                try
                {
                    if (destinations.Count > 0)
                    {
                        // Drops invalid entries and reinstates replaced ones first, so the
                        // comparisons below run against the currently valid set.
                        UpdateDestinations();

                        List<RfcDestination> clds = new List<RfcDestination>(destinations.Count);

                        // Example: with [C1 (custom of P), D (plain)] and a new custom C2 of P, C1
                        // is marked for removal and D then stops the loop with added false, so
                        // only D remains. Adding a plain D2 to [C1, C3] marks both custom
                        // destinations and appends D2.
                        foreach (RfcDestination od in destinations)
                        {
                            // The same object already attached counts as not added, and nothing is
                            // removed for it.
                            if (od == dest)
                            {
                                added = false;
                                break;
                            }
                            // A plain newcomer collects every custom destination for removal;
                            // other plain destinations stay.
                            if (rcd == null)
                            {
                                if (od is RfcCustomDestination)
                                {
                                    clds.Add(od);
                                }
                            }
                            else if (od is RfcCustomDestination)
                            {
                                if (((RfcCustomDestination)od).ParentDestination == rcd.ParentDestination)
                                {
                                    clds.Add(od);
                                }
                            }
                            else
                            {
                                added = false;
                                break;
                            }
                        }
                        // Removal runs after the enumeration because List throws if it is modified
                        // inside foreach. Removing the current destination clears the field so the
                        // block below picks a new one.
                        if (clds.Count > 0)
                        {
                            foreach (RfcDestination cd in clds)
                            {
                                if (cd == destination)
                                {
                                    destination = null;
                                }
                                destinations.Remove(cd);
                            }
                        }
                    }

                    // Contains guards against a second entry for an object that UpdateDestinations
                    // may already have re-added.
                    if (added && !destinations.Contains(dest))
                    {
                        destinations.Add(dest);
                    }
                    // When no current destination is set, the first list entry becomes current and
                    // its Unicode mode is taken over.
                    if (destination == null)
                    {
                        destination = destinations[0];
                        unicodeEnabled = destination.UnicodeEnabled;
                    }
                    return added;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes destinations that are no longer valid. One whose state is REPLACED is looked up
        /// again by name through RfcDestinationManager and the new object is appended; an
        /// RfcInvalidStateException from that lookup is only logged.
        /// </summary>
        private void UpdateDestinations()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_INTERNAL_API))
            {
                RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), destinations);
            }
            lock (destinations)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), destinations);
                }

                // Invalid entries are gathered first and removed in a second loop, so the list is
                // not modified while it is being enumerated.
                var remdests = new List<RfcDestination>(destinations.Count);

                foreach (RfcDestination rd in destinations)
                {
                    if (!rd.IsValid())
                    {
                        remdests.Add(rd);
                    }
                }

                // The destination field is not touched here. Execute notices a removed current
                // destination through destinations.Contains and then picks an alternate.
                foreach (var rd in remdests)
                {
                    destinations.Remove(rd);
                    if (rd.State == RfcDestination.ConfigurationState.REPLACED)
                    {
                        try
                        {
                            // The re-fetched destination goes to the end of the list, so list
                            // order can change across updates.
                            destinations.Add(RfcDestinationManager.GetDestination(rd.Name));
                        }
                        catch (RfcInvalidStateException ex)
                        {
                            RfcTrace.LogWarning("cannot replace destination {0} of repository {1}", ex, new object[] { rd.Name, ToString() });
                        }
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_INTERNAL_API))
            {
                RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
            }
        }

        internal int DestinationsCount
        {
            // Returns the count without locking the list.
            get
            {
                return destinations.Count;
            }
        }

        internal List<String> DestinationIDs
        {
            // Copies the identifiers in list order without locking the list.
            get
            {
                if (destinations == null)
                {
                    return new List<string>(0);
                }
                var ids = new List<String>(destinations.Count);
                foreach (var d in destinations)
                {
                    ids.Add(d.Identifier);
                }
                return ids;
            }
        }

        /// <summary>
        /// Returns the status to Unknown, so the next lookup consults the static configuration or
        /// probes again, then empties all four caches.
        /// </summary>
        internal void Reset()
        {
            rfcMetadataGetStatus = RfcMetadataGetStatus.Unknown;
            ClearAllMetadata();
        }

        /// <summary>
        /// Serializes any metadata that the repository currently has in its cache to the <code>TextWriter</code>,
        /// which was previously obtained through <code>GetWriter</code> or, in case of a <code>StreamWriter</code>,
        /// a different method of <code>RfcFileProvider</code> such as <code>GetWriterByDestinationName</code> or
        /// <code>GetWriterByFileName</code>.
        /// </summary>
        /// <param name="writer">
        /// Object through which serialization of the repository data is actually accomplished.
        /// </param>
        public void Save(TextWriter writer)
        {
            // Writes the caches as JSON while holding mutex, so no lookup changes them during the
            // write. Errors are logged and rethrown. The writer is neither flushed nor closed
            // here.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), writer);
                }

                try
                {
                    ((ISerializable)this).Serialize(writer);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Deserializes metadata from the <code>TextReader</code> into any rule-of-the-thumb empty repository cache.
        /// This method is typically invoked right after creation of the repository and before the appplication exits
        /// its startup phase.  The <code>TextReader</code> must have been obtained through <code>GetReader</code>
        /// or through a method such as <code>GetReaderByDestinationName</code> or <code>GetReaderByFileName</code>.
        /// </summary>
        /// <param name="reader">
        /// Object through which serialization of the repository data is actually accomplished.
        /// </param>
        public void Load(TextReader reader)
        {
            // Replaces the cache contents with the JSON read from reader. The caches are cleared,
            // the document is parsed, and every structure, table and class is checked to be
            // locked, that is, read from its own entry. On any error the caches are cleared again,
            // so a failed load leaves the repository empty rather than partly filled.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), reader);
                }

                // Clearing re-enters the mutex, which this thread already holds.
                ClearAllMetadata();

                try
                {
                    Deserialize(new JsonParser(reader));

                    // A container that was only declared implicitly while another entry was read,
                    // and never got an entry of its own, stays unlocked and is reported here by
                    // name. The function cache is not part of this check.
                    string n = CheckContainersLocked<RfcStructureMetadata, RfcFieldMetadata>(structureMetadataCache);
                    if (n != null)
                    {
                        throw new RfcSerializationException(String.Format("Missing metadata for structure {0} (implicit declaration was not followed through)", n));
                    }
                    n = CheckContainersLocked<RfcTableMetadata, RfcFieldMetadata>(tableMetadataCache);
                    if (n != null)
                    {
                        throw new RfcSerializationException(String.Format("Missing metadata for table {0} (implicit declaration was not followed through)", n));
                    }
                    n = CheckContainersLocked<RfcAbapObjectMetadata, RfcAttributeMetadata>(abapObjectMetadataCache);
                    if (n != null)
                    {
                        throw new RfcSerializationException(String.Format("Missing metadata for class {0} (implicit declaration was not followed through)", n));
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    // Clears whatever was read before the failure, so half-loaded containers
                    // cannot be used.
                    ClearAllMetadata();
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the name of the first unlocked container, or null when all are locked.
        /// Dictionary order decides which unlocked name is reported when there are several.
        /// </summary>
        private string CheckContainersLocked<T, E>(Dictionary<String, T> cache) where T : RfcContainerMetadata<E> where E : RfcElementMetadata
        {
            foreach (var c in cache.Values)
            {
                if (!c.Locked)
                {
                    return c.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Member names of the JSON object written by Serialize and accepted by Deserialize.
        /// </summary>
        private const String JSON_NAME = "name";
        private const String JSON_UNICODE_ENABLED = "unicodeEnabled";

        private const String JSON_STRUCTURES = "structures";
        private const String JSON_TABLES = "tables";
        private const String JSON_CLASSES = "classes";
        private const String JSON_FUNCTIONS = "functions";

        /// <summary>
        /// Serialize writes the format value 1.0, and Deserialize accepts any value that starts
        /// with 1.
        /// </summary>
        private const String JSON_FORMAT = "format";

        /// <summary>
        /// Writes a single JSON object: name and format only when Name is set, then unicodeEnabled,
        /// then one member per non-empty cache. Each cache member begins with its own comma, which
        /// is why unicodeEnabled, written without a trailing comma, has to come right before the
        /// caches.
        /// </summary>
        void ISerializable.Serialize(TextWriter writer)
        {
            writer.Write('{');
            // A repository with a null Name writes neither name nor format.
            if (Name != null)
            {
                RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_FORMAT, "1.0");
                writer.Write(',');
            }
            RfcUtilities.JsonWriteNVPair(writer, JSON_UNICODE_ENABLED, unicodeEnabled);
            // Structures come before tables, classes and functions in the output; Deserialize
            // accepts the members in any order.
            Serialize(writer, JSON_STRUCTURES, structureMetadataCache);
            Serialize(writer, JSON_TABLES, tableMetadataCache);
            Serialize(writer, JSON_CLASSES, abapObjectMetadataCache);
            Serialize(writer, JSON_FUNCTIONS, functionMetadataCache);
            writer.Write('}');
        }

        /// <summary>
        /// Reads the members in any order, separated by commas, and sends each known key to its
        /// reader. The name member is read and discarded, since the repository keeps its own Name.
        /// A closing brace is accepted only after a format member, and reaching the end of the
        /// stream throws.
        /// </summary>
        private void Deserialize(JsonParser parser)
        {
            bool versionSeen = false;
            parser.AssertChar('{');
            int x;
            bool isFirst = true;
            // NextNonBlankChar returns -1 at the end of the stream, which leaves the loop and
            // leads to the incomplete-repository exception.
            while ((x = parser.NextNonBlankChar()) != -1)
            {
                // The object is complete only if the format member was seen; otherwise the load
                // fails even when the other members were well formed.
                if (x == '}')
                {
                    if (versionSeen)
                    {
                        return;
                    }
                    throw new RfcSerializationException("missing format attribute");
                }    
                // The first member has no leading comma, so the character just read belongs to the
                // member name and is pushed back for NextString.
                if (isFirst)
                {
                    isFirst = false;
                    parser.Undo();
                }
                else if (x != ',')
                {
                    throw new RfcSerializationException(String.Format("missing ',' near position {0}", parser.Position));
                }

                var name = parser.NextString();
                switch (name)
                {
                    case JSON_NAME:
                        parser.AssertChar(':');
                        // The stored name is ignored, so a file saved by one repository can be
                        // loaded into another.
                        parser.NextString(); // ignore
                        break;
                    case JSON_UNICODE_ENABLED:
                        parser.AssertChar(':');
                        // Overwrites the Unicode flag with the saved value; the next change of
                        // destination sets it again.
                        unicodeEnabled = parser.NextBool();
                        break;
                    case JSON_STRUCTURES:
                        parser.AssertChar(':');
                        DeserializeContainers(RfcContainerType.STRUCTURE, parser);
                        break;
                    case JSON_TABLES:
                        parser.AssertChar(':');
                        DeserializeContainers(RfcContainerType.TABLE, parser);
                        break;
                    case JSON_FUNCTIONS:
                        parser.AssertChar(':');
                        DeserializeContainers(RfcContainerType.FUNCTION, parser);
                        break;
                    case JSON_CLASSES:
                        parser.AssertChar(':');
                        DeserializeContainers(RfcContainerType.CLASS, parser);
                        break;
                    case JSON_FORMAT:
                        parser.AssertChar(':');
                        var val = parser.NextString();
                        // Example: 1.0 and 1.5 are accepted, while 2.0 sets versionSeen to false
                        // and throws at once.
                        versionSeen = val.StartsWith("1.");
                        if (!versionSeen)
                        {
                            throw new RfcSerializationException(String.Format("Unable to read serialization format {0}. The only supported format by this implemantation is 1.x", val));
                        }
                        break;
                    // An unknown member name ends the load with an exception; it is not skipped.
                    default:
                        throw new RfcSerializationException(String.Format("unknown repository attribute \"{0}\"", name));
                }
            }
            throw new RfcSerializationException("unexpected end of stream (repository incomplete)");
        }

        /// <summary>
        /// Writes ,"key":[item,item,...] using each entry's own Serialize. An empty cache writes
        /// nothing at all, not even the key.
        /// </summary>
        private void Serialize<T>(TextWriter writer, String key, Dictionary<String, T> cache) where T : ISerializable
        {
             if (cache.Count > 0)
             {
                writer.Write(',');
                writer.Write('"');
                writer.Write(key);
                writer.Write('"');
                writer.Write(':');
                writer.Write('[');
                // The comma goes before every element except the first, so the array has no
                // trailing separator.
                bool isFirst = true;
                foreach(T cmd in cache.Values)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        writer.Write(',');
                    }
                    cmd.Serialize(writer);
                }
                writer.Write(']');
             }
        }

        /// <summary>
        /// Reads a JSON array of container objects of one kind into the matching cache. An empty
        /// array is allowed: the character after [ is not {, so it is pushed back and ] is
        /// asserted. Each object must begin with the name member; the container's own Deserialize
        /// reads its remaining members, and the closing brace is asserted here.
        /// </summary>
        private void DeserializeContainers(RfcContainerType type, JsonParser parser)
        {
            parser.AssertChar('[');
            // Example: for [{"name":"A",...},{"name":"B",...}] the loop reads A, sees a comma,
            // asserts { and reads B, then reads ], pushes it back and asserts it after the loop.
            if (parser.NextNonBlankChar() == '{')
            {
                for (;;)
                {
                    // The name has to come first because the cache entry is looked up or created
                    // before the rest of the object is read.
                    if (!JSON_NAME.Equals(parser.NextString()))
                    {
                        throw new RfcSerializationException(String.Format("\"{0}\" expected as first container attribute near position {1}", JSON_NAME, parser.Position));
                    }
                    parser.AssertChar(':');
                    var n = parser.NextString();
                    switch (type)
                    {
                        case RfcContainerType.STRUCTURE:
                            RfcStructureMetadata smd;
                            // An entry may already exist as an implicit declaration made while an
                            // earlier container was read. It is filled in place, so references to
                            // it from other containers stay valid.
                            if (!structureMetadataCache.TryGetValue(n, out smd))
                            {
                                structureMetadataCache[n] = smd = new RfcStructureMetadata(n);
                            }
                            // The repository is passed to the container's deserializer together
                            // with the parser.
                            smd.Deserialize(parser, this);
                            // The nesting type is computed again from the fields just read. A
                            // stored value that differs is replaced, with a warning.
                            RfcStructureNestingType nall = smd.DetermineNestingType();
                            if (smd.NestingType != nall) // unlikely, except if missing in JSON
                            {
                                RfcTrace.LogWarning("Nesting type of structure {0} given as {1}, but should be, and was changed to, {2}", new object[] { n, smd.NestingType, nall });
                                smd.NestingType = nall;
                            }
                            // Locking marks the entry as read from its own object, which is what
                            // CheckContainersLocked tests after the load.
                            smd.Locked = true;
                            break;
                        case RfcContainerType.TABLE:
                            RfcTableMetadata tmd;
                            if (!tableMetadataCache.TryGetValue(n, out tmd))
                            {
                                tableMetadataCache[n] = tmd = new RfcTableMetadata(n);
                            }
                            tmd.Deserialize(parser, this);
                            tmd.Locked = true;
                            break;
                        case RfcContainerType.FUNCTION:
                            RfcFunctionMetadata fmd;
                            if (!functionMetadataCache.TryGetValue(n, out fmd))
                            {
                                functionMetadataCache[n] = fmd = new RfcFunctionMetadata(n);
                            }
                            fmd.Deserialize(parser, this);
                            fmd.Locked = true;
                            break;
                        case RfcContainerType.CLASS:
                            RfcAbapObjectMetadata amd;
                            if (!abapObjectMetadataCache.TryGetValue(n, out amd))
                            {
                                abapObjectMetadataCache[n] = amd = new RfcAbapObjectMetadata(n);
                            }
                            amd.Deserialize(parser, this);
                            amd.Locked = true;
                            break;
                    }
                    // The container's Deserialize stops before the closing brace of its object,
                    // which is consumed here.
                    parser.AssertChar('}');
                    if (parser.NextNonBlankChar() != ',')
                    {
                        break;
                    }
                    // After a comma the next array element must be an object.
                    parser.AssertChar('{');
                }
                // The character that ended the loop is pushed back, so ] can be asserted below.
                parser.Undo();
            }
            else
            {
                parser.Undo();
            }
            parser.AssertChar(']');
        }

        /// <summary>
        /// Returns the structure metadata instances currently present in the structure metadata cache.
        /// </summary>
        public List<RfcStructureMetadata> CachedStructureMetadata
        {
            // Returns a copy of the structure cache values made under mutex. The list is
            // independent of the cache, but its elements are the cached instances themselves.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        // Capacity is set to the cache size so the copy never has to grow.
                        List<RfcStructureMetadata> mdl = new List<RfcStructureMetadata>(structureMetadataCache.Count);
                        Dictionary<String, RfcStructureMetadata>.ValueCollection.Enumerator e = structureMetadataCache.Values.GetEnumerator();
                        while (e.MoveNext())
                        {
                            mdl.Add(e.Current);
                        }
                        return mdl;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the table metadata instances currently present in the table metadata cache.
        /// </summary>
        public List<RfcTableMetadata> CachedTableMetadata
        {
            // Returns a copy of the table cache values made under mutex. Tables that are only
            // served as anonymous tables of structures are not included.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        List<RfcTableMetadata> mdl = new List<RfcTableMetadata>(tableMetadataCache.Count);
                        Dictionary<String, RfcTableMetadata>.ValueCollection.Enumerator e = tableMetadataCache.Values.GetEnumerator();
                        while (e.MoveNext())
                        {
                            mdl.Add(e.Current);
                        }
                        return mdl;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ABAP object metadata instances currently present in the ABAP object metadata cache.
        /// </summary>
        public List<RfcAbapObjectMetadata> CachedAbapObjectMetadata
        {
            // Returns a copy of the class cache values made under mutex, in dictionary order.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        List<RfcAbapObjectMetadata> mdl = new List<RfcAbapObjectMetadata>(abapObjectMetadataCache.Count);
                        Dictionary<String, RfcAbapObjectMetadata>.ValueCollection.Enumerator e = abapObjectMetadataCache.Values.GetEnumerator();
                        while (e.MoveNext())
                        {
                            mdl.Add(e.Current);
                        }
                        return mdl;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the function metadata instances currently present in the function metadata cache.
        /// </summary>
        public List<RfcFunctionMetadata> CachedFunctionMetadata
        {
            // Returns a copy of the function cache values made under mutex, including any empty
            // metadata cached for functions reported as NO_RFC_FUNC.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        List<RfcFunctionMetadata> mdl = new List<RfcFunctionMetadata>(functionMetadataCache.Count);
                        Dictionary<String, RfcFunctionMetadata>.ValueCollection.Enumerator e = functionMetadataCache.Values.GetEnumerator();
                        while (e.MoveNext())
                        {
                            mdl.Add(e.Current);
                        }
                        return mdl;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a newly created function module that is based on the function metadata provided
        /// by the repository (see <see cref="GetFunctionMetadata(String)">GetFunctionMetadata</see>).
        /// If the repository has no metadata for the function module requested, <code>null</code>
        /// is returned.
        /// </summary>
        /// <param name="name">
        /// Name of the function module.
        /// </param>
        public IRfcFunction CreateFunction(String name)
        {
            // Gets the metadata through GetFunctionMetadata, which uses the cache or the backend,
            // and builds a new function instance from it. Returns null when no metadata is
            // available, for example in a repository without destination. Exceptions from the
            // lookup, including the one for a null or empty name, are logged and rethrown.
            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                // This call takes and releases mutex and the metadata connection itself;
                // CreateFunction holds no lock of its own.
                RfcFunctionMetadata fmd = GetFunctionMetadata(name);

                IRfcFunction function;
                if (fmd == null)
                {
                    function = null;
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.WriteText("Function {0} cannot be created: metadata not available", name);
                    }
                }
                else
                {
                    // Each call returns a new function object; the metadata instance is shared
                    // with the cache.
                    function = fmd.CreateFunction();
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), function == null ? (String)null : function.Metadata.Name);
                }

                return function;
            }
            catch (Exception ex)
            {
                RfcTrace.LogError(ex);
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Determines whether a function module with the given name is present in the R/3 backend.
        /// </summary>
        /// <param name="name">
        /// Name of the function module (leading and trailing blanks will be removed, case will be ignored).
        /// </param>
        /// <returns><code>true</code> if the function module is present, <code>false</code> otherwise.</returns>
        public bool CheckFunctionExists(String name)
        {
            // Answers from the function cache first. Otherwise it calls RFC_FUNCTION_SEARCH for
            // the name: a normal return means the function exists, and an ABAP exception means it
            // does not. Any other error, such as all destinations failing, is rethrown. The name
            // is used as passed, without trimming or case change, both as cache key and as
            // FUNCNAME.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                // Records whether an enclosing call already holds the connection, so that the
                // finally block below releases it only if this call opened it.
                bool skipConnRelease = connection != null;
                try
                {
                    bool found = false;

                    // A null or empty name gives false without contacting the backend.
                    if (!String.IsNullOrEmpty(name))
                    {
                        RfcFunctionMetadata fmd;
                        found = functionMetadataCache.TryGetValue(name, out fmd);

                        if (!found)
                        {   //ignore exceptions such as LogonException, CommunicationException, ...
                            try
                            {
                                // The search metadata is built by hand, so this check does not
                                // depend on the repository's own caches.
                                RfcFunction function = new RfcFunction(CreateRfcFunctionSearchMetadata());
                                function.SetValue("FUNCNAME", name);
                                Execute(function);
                                // A found function is not added to the cache; only its existence
                                // is reported.
                                found = true;
                            }
                            catch (RfcAbapException)
                            {
                                //function does not exist
                            }
                            catch (Exception ex)
                            {
                                RfcTrace.LogError(ex);
                                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                                {
                                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                                }

                                throw;
                            }
                        }
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), found.ToString());
                    }

                    return found;
                }
                finally
                {
                    if (!skipConnRelease && connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception e)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", e, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the metadata retrieval call of 'name' is already in the Repository. 
        /// If not, it inserts the call's metadata into the repository. Then, it returns the structure's metadata. 
        /// </summary>
        /// <param name="name">Name of the enhanced IDoc (or any other structure).</param>
        /// <returns>The structure's metadata.</returns>
        /// <see cref="RfcStructureMetadata"/>
        public RfcStructureMetadata GetStructureMetadata(String name)
        {
            // Plain lookup without reload; see the two-argument overload.
            return GetStructureMetadata(name, false);
        }

        /// <summary>
        /// Gets the metadata for the given structure.
        /// </summary>
        /// <param name="name">
        /// Name of the structure.
        /// </param>
        /// <param name="reload">
        /// Whether to reload the metadata of the structure; the new metadata replaces the old one
        /// in all containers and functions currently in the metadata cache.
        /// </param>
        /// <returns>
        /// The structure's metadata or <code>null</code> if no structure by that name exists.
        /// </returns>
        /// <Overloads>
        /// <summary>Lookup structure metadata in the R/3 backend or the repository's cache.</summary>
        /// <param name="name">Name of the structure.</param>
        /// <returns>The structure's metadata.</returns>
        /// </Overloads>
        /// <see cref="RfcStructureMetadata"/>.
        public RfcStructureMetadata GetStructureMetadata(String name, bool reload)
        {
            // Removes trailing blanks from the name and upper-cases it, then returns the cached
            // structure or looks it up. With reload and a cached entry, it fetches a fresh copy,
            // restores the old entry if that fails, and otherwise installs the new one and moves
            // references from the old instance in all cached containers via ExchangeMetadata. Null
            // comes back only when the lookup returns null because there is no destination.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name, reload);
                }

                // Records whether an enclosing call already holds the connection, as in the other
                // lookup methods.
                bool skipConnRelease = connection != null;
                try
                {
                    // Every call updates lastAccess, cache hits included; lastLookup moves only
                    // when the backend is contacted.
                    lastAccess = DateTime.Now;

                    if (name != null)
                    {
                        // Only trailing blanks are removed: ZSTRUCT followed by blanks becomes
                        // ZSTRUCT, while leading blanks remain and a name of blanks only becomes
                        // empty and is rejected below.
                        name = name.TrimEnd(' ');
                    }
                    if (String.IsNullOrEmpty(name))
                    {
                        throw new RfcInvalidParameterException("Cannot get structure metadata for a name that is null or empty");
                    }
                    // Cache keys for structures are upper case, so lookups ignore case.
                    name = name.ToUpper();

                    RfcStructureMetadata smd;
                    if (!structureMetadataCache.TryGetValue(name, out smd))
                    {
                        lastLookup = lastAccess;
                        // The lookup stores its result in structureMetadataCache itself, on both
                        // routes.
                        smd = (RfcStructureMetadata)LookupRecordMetadata(name, RecordType.StructureOnly);
                    }
                    else if (reload)
                    {
                        lastLookup = lastAccess;
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                        {
                            RfcTrace.WriteText("reloading metadata of structure {0}", new object[] { name });
                        }
                        // The old entry is removed before the lookup, because the RFC_METADATA_GET
                        // route would otherwise return the cached instance instead of building a
                        // new one.
                        structureMetadataCache.Remove(name);
                        RfcStructureMetadata rmd;
                        try
                        {
                            rmd = (RfcStructureMetadata)LookupRecordMetadata(name, RecordType.StructureOnly);
                            if (rmd == null)
                            {
                                // A reload that yields nothing counts as failure, so the catch
                                // below puts the old entry back.
                                throw new RfcInvalidStateException(String.Format("cannot reload structure metadata {0}", name));
                            }
                        }
                        catch (Exception)
                        {
                            structureMetadataCache[name] = smd; // re-install old state as the metadata was removed completely
                            throw;
                        }
                        structureMetadataCache[name] = rmd;
                        // Containers that used the old instance now refer to rmd. The old instance
                        // is no longer cached, but callers that hold it keep it.
                        ExchangeMetadata(smd, rmd);
                        smd = rmd;
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                    {
                        if (smd == null)
                        {
                            RfcTrace.WriteText("unable to retrieve metadata of structure {0}", new object[] { name });
                        }
                        else
                        {
                            RfcTrace.WriteTracable(smd);
                        }
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), smd == null ? (String)null : String.Format("STRUCTURE {0}", smd.Name));
                    }

                    return smd;
                }
                catch (Exception ex)
                {
                    // Errors are logged together with the destination parameters when a
                    // destination exists, then rethrown.
                    if (destination == null)
                    {
                        RfcTrace.LogError(ex);
                    }
                    else
                    {
                        RfcTrace.LogError(destination.AllParameters.ToString(), ex);
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    // Releases the connection only when this call opened it.
                    if (!skipConnRelease && connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception e)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", e, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        ///  Returns a table's metadata if it is present in the metadata cache, else attempts a lookup in the R/3 backend; if the
        /// metadata of the table that is already in the cache is considered outdated, it may be reloaded (see <see cref="TableMetadata.Changed">Changed state)</see>. For
        /// this reason the metadata instance of a table should not be kept over long peroids or even application instances but
        /// be retrieved individually for each given transaction (think of a planned basis change or SAP Support Pack being
        /// applied right after establishing a connection).
        /// </summary>
        /// <param name="name">Name of the table.</param>
        /// <returns>A table metadata instance or <code>null</code> is no table or structure of that name is present.</returns>
        public RfcTableMetadata GetTableMetadata(String name)
        {
            // Plain lookup without reload; see the two-argument overload.
            return GetTableMetadata(name, false);
        }

        /// <summary>
        /// Gets the metadata for the given table.
        /// </summary>
        /// <param name="name">
        /// Name of the table.
        /// </param>
        /// <param name="reload">
        /// Whether to reload the metadata of the table; the type meatdata of the table's line structure
        /// should be reloaded as well if any such metadata <see cref="RfcStructureMetadata.Changed">Changed state</see> in the cache is set to <code>true</code>.
        /// </param>
        /// <returns>
        /// The table's metadata or <code>null</code> if no table by that name exists.
        /// </returns>
        /// <Overloads>
        /// <summary>Lookup table metadata in the R/3 backend or the repository's cache.</summary>
        /// <param name="name">Name of the table.</param>
        /// <returns>The table's metadata.</returns>
        /// </Overloads>
        /// <see cref="RfcStructureMetadata">RfcMetadata</see>.
        public RfcTableMetadata GetTableMetadata(String name, bool reload)
        {
            // Uses the same name handling and reload scheme as GetStructureMetadata. If no table
            // of that name is cached but a structure is, the result is that structure's anonymous
            // table, reloaded first when asked, and nothing is added to the table cache; otherwise
            // a table-only lookup runs.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name, reload);
                }

                bool skipConnRelease = connection != null;
                try
                {
                    lastAccess = DateTime.Now;

                    if (name != null)
                    {
                        name = name.TrimEnd(' ');
                    }
                    if (String.IsNullOrEmpty(name))
                    {
                        throw new RfcInvalidParameterException("Cannot get table metadata for a name that is null or empty");
                    }
                    name = name.ToUpper();

                    RfcTableMetadata tmd;
                    if (!tableMetadataCache.TryGetValue(name, out tmd))
                    {
                        RfcStructureMetadata smd;
                        if (structureMetadataCache.TryGetValue(name, out smd))
                        {
                            // Reloading goes through the structure getter, so references to the
                            // old structure are exchanged as well; the getter re-enters mutex and
                            // shares the connection.
                            if (reload)
                            {
                                smd = GetStructureMetadata(name, true);
                                if (smd == null)
                                {
                                    throw new RfcInvalidStateException(String.Format("cannot reload table/structure metadata {0}", name));
                                }
                            }
                            // The structure's AnonymousTableMetadata is returned; the table cache
                            // stays unchanged.
                            tmd = smd.AnonymousTableMetadata;
                        }
                        else
                        {
                            lastLookup = lastAccess;
                            // On the RFC_METADATA_GET route the result can also be the anonymous
                            // table of a structure, when the backend only describes the name as a
                            // structure.
                            tmd = (RfcTableMetadata)LookupRecordMetadata(name, RecordType.TableOnly);
                        }
                    }
                    else if (reload)
                    {
                        lastLookup = lastAccess;
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                        {
                            RfcTrace.WriteText("reloading metadata of table {0}", new object[] { name });
                        }
                        // Removed first so that the lookup builds a new instance instead of
                        // returning the cached one; the catch below restores it on failure.
                        tableMetadataCache.Remove(name);
                        RfcTableMetadata rmd;
                        try
                        {
                            rmd = (RfcTableMetadata)LookupRecordMetadata(name, RecordType.TableOnly);
                            if (rmd == null)
                            {
                                throw new RfcInvalidStateException(String.Format("cannot reload table metadata {0}", name));
                            }
                        }
                        catch (Exception)
                        {
                            tableMetadataCache[name] = tmd; // re-install old state as the metadata was removed completely
                            throw;
                        }
                        tableMetadataCache[name] = rmd; // update the lookup cache
                        // update all metadata instances in the lookup cache for which the metadata instances is a component
                        ExchangeMetadata(tmd, rmd);
                        tmd = rmd;
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                    {
                        if (tmd == null)
                        {
                            RfcTrace.WriteText("unable to retrieve metadata of table {0}", new object[] { name });
                        }
                        else
                        {
                            RfcTrace.WriteTracable(tmd);
                        }
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), tmd == null ? (String)null : tmd.ToString());
                    }

                    return tmd;
                }
                catch (Exception ex)
                {
                    if (destination == null)
                    {
                        RfcTrace.LogError(ex);
                    }
                    else
                    {
                        RfcTrace.LogError(destination.AllParameters.ToString(), ex);
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (!skipConnRelease && connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception e)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", e, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the metadata for the given ABAP object.
        /// </summary>
        /// <param name="name">
        /// Name of the ABAP object.
        /// </param>
        /// <returns>
        /// Metadata instance for managed ABAP class with given name or <code>null</code> if no such
        /// class exists.
        /// </returns>
        public RfcAbapObjectMetadata GetAbapObjectMetadata(String name)
        {
            // Looks up ABAP class metadata with the same name handling as structures, trailing
            // blanks removed and upper-cased, but with no reload option. A cache miss goes to
            // SEO_GET_CLIF_REMOTE, which requires a backend release of at least 720.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                bool skipConnRelease = connection != null;
                try
                {
                    lastAccess = DateTime.Now;

                    if (name != null)
                    {
                        name = name.TrimEnd(' ');
                    }
                    if (String.IsNullOrEmpty(name))
                    {
                        throw new RfcInvalidParameterException("Cannot get ABAP object metadata for a name that is null or empty");
                    }
                    name = name.ToUpper();

                    RfcAbapObjectMetadata amd;
                    if (!abapObjectMetadataCache.TryGetValue(name, out amd))
                    {
                        lastLookup = lastAccess;
                        // LookupAbapObjectMetadata stores the entry in the class cache itself and
                        // returns null when there is no destination.
                        amd = LookupAbapObjectMetadata(name);
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                    {
                        if (amd == null)
                        {
                            RfcTrace.WriteText("unable to retrieve metadata of ABAP object {0}", new object[] { name });
                        }
                        else
                        {
                            RfcTrace.WriteTracable(amd);
                        }
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), amd == null ? (String)null : amd.Name);
                    }

                    return amd;
                }
                catch (Exception ex)
                {
                    if (destination == null)
                    {
                        RfcTrace.LogError(ex);
                    }
                    else
                    {
                        RfcTrace.LogError(destination.AllParameters.ToString(), ex);
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (!skipConnRelease && connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception e)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", e, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the metadata for the given function module.
        /// </summary>
        /// <param name="name">
        /// Name of the function module.
        /// </param>
        /// <returns>The function module's metadata or <code>null</code> if no function module by that name exists.</returns>
        /// <Overloads>
        /// <summary>Lookup function module metadata in the R/3 backend or the repository's cache.</summary>
        /// <param name="name">Name of the function module.</param>
        /// <returns>The function module's metadata.</returns>
        /// </Overloads>
        /// <see cref="RfcFunctionMetadata"/>
        public RfcFunctionMetadata GetFunctionMetadata(String name)
        {
            // Plain lookup without reload; see the two-argument overload.
            return GetFunctionMetadata(name, false);
        }

        /// <summary>
        /// Gets the metadata for the given function module.
        /// </summary>
        /// <param name="name">
        /// Name of the function module.
        /// </param>
        /// <param name="reload">
        /// Whether to reload the metadata of the function module.
        /// </param>
        /// <returns>
        /// The function module's metadata or <code>null</code> if no function module by that name exists.
        /// </returns>
        public RfcFunctionMetadata GetFunctionMetadata(String name, bool reload)
        {
            // Trims trailing blanks but keeps the case, so function cache keys are case-sensitive.
            // On a miss it looks the function up; with reload and a cached entry it fetches a
            // fresh copy, restores the old one if that fails, and installs the new one. There is
            // no ExchangeMetadata step.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name, reload);
                }

                try
                {
                    lastAccess = DateTime.Now;

                    if (name != null)
                    {
                        name = name.TrimEnd(' ');
                    }
                    // A blank-only name becomes empty after trimming and is rejected like null.
                    if (String.IsNullOrEmpty(name))
                    {
                        throw new RfcInvalidParameterException("Cannot get function metadata for a name that is null or empty");
                    }

                    RfcFunctionMetadata fmd;
                    if (!functionMetadataCache.TryGetValue(name, out fmd))
                    {
                        lastLookup = lastAccess;
                        // Depending on UseRfcMetadataGet, this is one RFC_METADATA_GET call or the
                        // classic interface calls; both routes cache the result.
                        fmd = LookupFunctionMetadata(name);
                    }
                    else if (reload)
                    {
                        lastLookup = lastAccess;
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                        {
                            RfcTrace.WriteText("reloading metadata of function {0}", new object[] { name });
                        }
                        // Removed before the lookup, because the RFC_METADATA_GET route returns
                        // whatever the cache holds after processing.
                        functionMetadataCache.Remove(name);
                        RfcFunctionMetadata rmd;
                        try
                        {
                            rmd = LookupFunctionMetadata(name);
                            if (rmd == null)
                            {
                                throw new RfcInvalidStateException(String.Format("cannot reload function metadata {0}", name));
                            }
                        }
                        catch (Exception)
                        {
                            functionMetadataCache[name] = fmd; // re-install old state as the metadata was removed completely
                            throw;
                        }
                        functionMetadataCache[name] = rmd;
                        fmd = rmd;
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API | RfcTracing.TRACE_METADATA))
                    {
                        if (fmd == null)
                        {
                            RfcTrace.WriteText("unable to retrieve metadata of function {0}", new object[] { name });
                        }
                        else
                        {
                            RfcTrace.WriteTracable(fmd);
                        }
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), fmd == null ? (String)null : String.Format("FUNCTION {0}", fmd.Name));
                    }

                    return fmd;
                }
                catch (Exception ex)
                {
                    if (destination == null)
                    {
                        RfcTrace.LogError(ex);
                    }
                    else
                    {
                        RfcTrace.LogError(destination.AllParameters.ToString(), ex);
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    // Unlike the structure, table and class getters, this releases any open
                    // connection, whoever opened it.
                    if (connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception ex)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", ex, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Performs a batch metadata lookup for a set of functions, tables, structures and ABAP classes.
        /// On success, this has the same effect as the combined effect of calling all get...Metadata methods.
        /// Call this if you want to handle possible errors of the metadata lookup and prevent these calls
        /// from throwing exceptions.
        /// </summary>
        /// <param name="functions">
        /// Array of function module names (or null).
        /// </param>
        /// <param name="structures">
        /// Array of structure and table names (or null).
        /// </param>
        /// <param name="tables">
        /// Array of structure and table names (or null).
        /// </param>
        /// <param name="classes">
        /// Array of class names (or null).
        /// </param>
        /// <returns>
        /// Error list (or null if all lookups were successful).
        /// </returns>
        public RfcLookupErrorList MetadataBatchQuery(String[] functions, String[] structures, String[] tables, String[] classes)
        {
            // Looks up many names at once and collects failures per name in the returned list
            // instead of throwing. Null means either no destination or no errors. Names are
            // trimmed, all but function names are upper-cased, and names already cached are
            // dropped by ReduceQuery. On the RFC_METADATA_GET route one call covers functions,
            // structures and tables; otherwise each name is looked up classically. Classes are
            // always looked up one by one.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), RfcUtilities.ArrayToString(functions), RfcUtilities.ArrayToString(structures), RfcUtilities.ArrayToString(tables), RfcUtilities.ArrayToString(classes));
                }

                try
                {
                    RfcLookupErrorList elist = null;

                    // Without a destination nothing is looked up and elist stays null, which
                    // callers cannot tell apart from complete success.
                    if (destination != null)
                    {
                        RfcUtilities.StringArrayTrimEnd(functions);
                        RfcUtilities.StringArrayTrimEnd(structures);
                        RfcUtilities.StringArrayTrimEnd(tables);
                        RfcUtilities.StringArrayTrimEnd(classes);
                        // Function names are not upper-cased, matching the case-sensitive keys of
                        // the function cache.
                        RfcUtilities.StringArrayToUpper(structures);
                        RfcUtilities.StringArrayToUpper(tables);
                        RfcUtilities.StringArrayToUpper(classes);

                        // Each count is the number of names still missing. The arrays may be
                        // replaced by copies in which cached names are set to null.
                        int n_f = ReduceQuery(ref functions, functionMetadataCache);
                        int n_s = ReduceQuery(ref structures, structureMetadataCache);
                        int n_t = ReduceQuery(ref tables, tableMetadataCache);
                        int n_c = ReduceQuery(ref classes, abapObjectMetadataCache);

                        elist = new RfcLookupErrorList();

                        // This call can itself start the RFC_FUNCTION_SEARCH probe when the choice
                        // is still Unknown.
                        if (UseRfcMetadataGet())
                        {
                            // When only classes are missing, RFC_METADATA_GET is skipped entirely.
                            if (n_f > 0 || n_s > 0 || n_t > 0)
                            {
                                RfcFunction rmg = CreateRfcMetadataGet();
                                if (n_f > 0)
                                {
                                    AddNamesToTable(functions, rmg.GetTable("FUNCTIONNAMES"));
                                }
                                // Structure and table names go into the same DATATYPES table.
                                IRfcTable tn = rmg.GetTable("DATATYPES");
                                if (n_s > 0)
                                {
                                    AddNamesToTable(structures, tn);
                                }
                                if (n_t > 0)
                                {
                                    AddNamesToTable(tables, tn);
                                }

                                // DEEP is set to X here just as in the single-name lookups.
                                rmg.SetValue("DEEP", 'X');

                                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                                {
                                    RfcTrace.BeginPerformanceEntry("using RFC_METADATA_GET for batch metadata lookup");
                                }

                                try
                                {
                                    Execute(rmg);
                                }
                                finally
                                {
                                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                                    {
                                        RfcTrace.EndPerformanceEntry();
                                    }
                                }

                                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                                {
                                    RfcTrace.BeginPerformanceEntry("processing batch metadata lookup results of RFC_METADATA_GET");
                                }

                                try
                                {
                                    // Builds and caches every returned function, structure and
                                    // table. Names that have an error row are skipped there and
                                    // reported below.
                                    ProcessRfcMetadataGetResult(rmg, functions, structures, tables);
                                }
                                finally
                                {
                                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                                    {
                                        RfcTrace.EndPerformanceEntry();
                                    }
                                }

                                IRfcTable ebase;
                                // Each FUNC_ERRORS row becomes an error for FUNCNAME with the text
                                // EXCEPTION: EXCEPTION_TEXT, for example Z_F with EXC: text.
                                if ((ebase = rmg.GetTable("FUNC_ERRORS", false)) != null)
                                {
                                    for (int i = 0; i < ebase.RowCount; ++i)
                                    {
                                        ebase.CurrentIndex = i;
                                        elist.Add(new RfcLookupError(ebase.GetString(0), ebase.GetString(1) + ": " + ebase.GetString(2)));
                                    }
                                }
                                if ((ebase = rmg.GetTable("DD_ERRORS", false)) != null)
                                {
                                    for (int i = 0; i < ebase.RowCount; ++i)
                                    {
                                        ebase.CurrentIndex = i;
                                        // DD_ERRORS rows are named TABNAME, or TABNAME-FIELDNAME
                                        // when a field is given, for example S1-F1.
                                        string n = ebase.GetString(0);
                                        string f = ebase.GetString(1);
                                        if (!String.IsNullOrEmpty(f))
                                        {
                                            n += "-" + f;
                                        }
                                        elist.Add(new RfcLookupError(n, ebase.GetString(2) + ": " + ebase.GetString(3)));
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                            {
                                RfcTrace.BeginPerformanceEntry("classic lookup for batch metadata");
                            }
                            try
                            {
                                // Classic route: each name gets its own try block, so one failure
                                // is logged and recorded and the remaining names are still looked
                                // up.
                                if (n_f > 0)
                                {
                                    foreach (String fn in functions)
                                    {
                                        if (fn != null)
                                        {
                                            try
                                            {
                                                LookupFunctionMetadataClassic(fn);
                                            }
                                            catch (Exception ex)
                                            {
                                                RfcTrace.LogError(ex);
                                                elist.Add(new RfcLookupError(fn, ex.Message));
                                            }
                                        }
                                    }
                                }
                                if (n_s > 0)
                                {
                                    foreach (String sn in structures)
                                    {
                                        if (sn != null)
                                        {
                                            try
                                            {
                                                // The result is not needed here because the lookup
                                                // caches it; only failures matter.
                                                LookupRecordMetadata(sn, RecordType.StructureOnly);
                                            }
                                            catch (Exception ex)
                                            {
                                                RfcTrace.LogError(ex);
                                                elist.Add(new RfcLookupError(sn, ex.Message));
                                            }
                                        }
                                    }
                                }
                                if (n_t > 0)
                                {
                                    foreach (String tn in tables)
                                    {
                                        if (tn != null)
                                        {
                                            try
                                            {
                                                LookupRecordMetadata(tn, RecordType.TableOnly);
                                            }
                                            catch (Exception ex)
                                            {
                                                RfcTrace.LogError(ex);
                                                elist.Add(new RfcLookupError(tn, ex.Message));
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                                {
                                    RfcTrace.EndPerformanceEntry();
                                }
                            }
                        }

                        // Classes go through SEO_GET_CLIF_REMOTE on both routes, again with errors
                        // collected per name.
                        if (n_c > 0)
                        {
                            foreach (String cn in classes)
                            {
                                if (cn != null)
                                {
                                    try
                                    {
                                        LookupAbapObjectMetadata(cn);
                                    }
                                    catch (Exception ex)
                                    {
                                        RfcTrace.LogError(ex);
                                        elist.Add(new RfcLookupError(cn, ex.Message));
                                    }
                                }
                            }
                        }
                    }

                    // An empty list is turned into null, so a null result also means that every
                    // lookup succeeded.
                    if (elist != null && elist.Count == 0)
                    {
                        elist = null;
                    }

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), elist == null ? (String)null : RfcUtilities.ListToString(elist));
                    }

                    return elist;
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    // Releases any open connection, whoever opened it, like GetFunctionMetadata.
                    if (connection != null)
                    {
                        try
                        {
                            connection.Release();
                        }
                        catch (Exception ex)
                        {
                            RfcTrace.LogError("error when releasing connection {0} used by repository {1}", ex, new object[] { connection.ToString(), ToString() });
                        }
                        connection = null;
                    }
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes all metadata (structures, tables, functions, and ABAP objects) from the repository, while not
        /// affecting any metadata invalidated and several metadata instances in application code.
        /// </summary>
        public void ClearAllMetadata()
        {
            // Empties all four caches under mutex. Metadata instances held elsewhere are left as
            // they are, and no reference checks are made. lastAccess is updated; lastLookup is
            // not.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                }

                lastAccess = DateTime.Now;
                structureMetadataCache.Clear();
                tableMetadataCache.Clear();
                functionMetadataCache.Clear();
                abapObjectMetadataCache.Clear();

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes all structure metadata instances from the cache, such that subsequent calls to functions using them as
        /// parameter types will fail unless the structure and function metadata is re-registered.  You may want to call this function after a
        /// SAP Support Pack is applied, whenever any structure metadata used is not longer valid (changed since you last checked).
        /// </summary>
        [Obsolete("Use either ClearAllMetadata or RemoveStructureMetadata")]
        public void ClearStructureMetadata()
        {
            // Removes structures one by one through RemoveStructureMetadata. The first structure
            // still used by another cached container throws and ends the loop, and the removals
            // made before it stay in effect.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                }

                if (structureMetadataCache.Count > 0)
                {
                    // The keys are copied first because each removal changes the dictionary, which
                    // would break an enumeration over its live key collection.
                    String[] k = new String[structureMetadataCache.Count];
                    structureMetadataCache.Keys.CopyTo(k, 0);
                    foreach (String n in k)
                    {
                        // The nested call re-enters mutex and runs the reference check for each
                        // name.
                        RemoveStructureMetadata(n);
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes all table metadata instances from the cache, such that subsequent calls to functions using them as
        /// parameter types will fail unless the table and function metadata is re-registered.  You may want to call this function after a
        /// SAP Support Pack is applied, whenever any table metadata used is not longer valid (changed since you last checked).
        /// </summary>
        [Obsolete("Use either ClearAllMetadata or RemoveTableMetadata")]
        public void ClearTableMetadata()
        {
            // Same scheme for tables: removal stops at the first table still used by a cached
            // container, and earlier removals remain.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                }

                if (tableMetadataCache.Count > 0)
                {
                    // Key snapshot, for the same reason as in ClearStructureMetadata.
                    String[] k = new String[tableMetadataCache.Count];
                    tableMetadataCache.Keys.CopyTo(k, 0);
                    foreach (String n in k)
                    {
                        RemoveTableMetadata(n);
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes all ABAP object metadata instances from the cache, such that subsequent calls to functions using them as
        /// parameter types will fail unless the metadata is re-registered.  You may want to call this function after a
        /// SAP Support Pack is applied, whenever any ABAP object metadata used is not longer valid (changed since you last checked).
        /// </summary>
        [Obsolete("Use either ClearAllMetadata or RemoveAbapObjectMetadata")]
        public void ClearAbapObjectMetadata()
        {
            // Same scheme for classes: removal stops at the first class still used by a cached
            // container.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                }

                if (abapObjectMetadataCache.Count > 0)
                {
                    String[] k = new String[abapObjectMetadataCache.Count];
                    abapObjectMetadataCache.Keys.CopyTo(k, 0);
                    foreach (String n in k)
                    {
                        RemoveAbapObjectMetadata(n);
                    }
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes all function module metadata instances from the cache, such that subsequent calls to functions using them as
        /// parameter types will fail unless the metadata is re-registered.  You may want to call this function after a
        /// SAP Support Pack is applied, whenever any function module metadata used is not longer valid (changed since you last checked).
        /// </summary>
        public void ClearFunctionMetadata()
        {
            // Empties the function cache under mutex without reference checks.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod());
                }

                lastAccess = DateTime.Now;
                functionMetadataCache.Clear();

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
        }

        /// <summary>
        /// Removes a structure metadata instance from the cache, such that subsequent lookups will fetch it from the backend again.
        /// </summary>
        /// <param name="name">
        /// Name of the structure.
        /// </param>
        /// <exception cref="RfcInvalidStateException">Structure metadata instance is still being used by a function module or table metadata instance.</exception>
        public void RemoveStructureMetadata(String name)
        {
            // Normalizes the name with AdjustedMetadataName(name, true) and refuses the removal
            // while any other cached container uses the structure. Removing a name that is not
            // cached does nothing.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                try
                {
                    lastAccess = DateTime.Now;
                    RfcStructureMetadata smd;
                    // The adjusted name is assigned inside the condition, so it is also used for
                    // Remove and for the message when the name is not cached.
                    if (structureMetadataCache.TryGetValue(name = RfcUtilities.AdjustedMetadataName(name, true), out smd) && UsedByAnyCache(smd))
                    {
                        // This exception is what stops ClearStructureMetadata partway through.
                        throw new RfcInvalidStateException(String.Format("Cannot remove structure {0} as it is referenced by another container or function", name));
                    }
                    structureMetadataCache.Remove(name);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes a table metadata instance from the cache, such that subsequent lookups will fetch it from the backend again.
        /// </summary>
        /// <param name="name">
        /// Name of the table.
        /// </param>
        /// <exception cref="RfcInvalidStateException">Table metadata instance is still being used by a function module metadata instance.</exception>
        public void RemoveTableMetadata(String name)
        {
            // Same scheme as RemoveStructureMetadata, applied to the table cache.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                try
                {
                    lastAccess = DateTime.Now;
                    RfcTableMetadata tmd;
                    if (tableMetadataCache.TryGetValue(name = RfcUtilities.AdjustedMetadataName(name, true), out tmd) && UsedByAnyCache(tmd))
                    {
                        throw new RfcInvalidStateException(String.Format("Cannot remove table {0} as it is referenced by another container or function", name));
                    }
                    tableMetadataCache.Remove(name);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes an ABAP object metadata instance from the cache, such that subsequent lookups will fetch it from the backend again.
        /// </summary>
        /// <param name="name">
        /// Name of the ABAP object.
        /// </param>
        /// <exception cref="RfcInvalidStateException">ABAP object metadata instance is still being used by a function module or table metadata instance.</exception>
        public void RemoveAbapObjectMetadata(String name)
        {
            // Same scheme as RemoveStructureMetadata, applied to the class cache.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                try
                {
                    lastAccess = DateTime.Now;
                    RfcAbapObjectMetadata amd;
                    if (abapObjectMetadataCache.TryGetValue(name = RfcUtilities.AdjustedMetadataName(name, true), out amd) && UsedByAnyCache(amd))
                    {
                        throw new RfcInvalidStateException(String.Format("Cannot remove ABAP object {0} as it is referenced by another container or function", name));
                    }
                    abapObjectMetadataCache.Remove(RfcUtilities.AdjustedMetadataName(name, true));

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Removes a function module metadata instance from the cache, such that subsequent lookups will fetch it from the backend again.
        /// </summary>
        /// <param name="name">
        /// Name of the function module.
        /// </param>
        public void RemoveFunctionMetadata(String name)
        {
            // Removes the function under the name normalized with AdjustedMetadataName(name,
            // false), without any reference check; a missing name does nothing.
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
            }
            lock (mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                }

                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), name);
                }

                try
                {
                    lastAccess = DateTime.Now;
                    functionMetadataCache.Remove(RfcUtilities.AdjustedMetadataName(name, false));

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
                    }
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);

                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_API))
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), ex);
                    }

                    throw;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the string representation.
        /// </summary>
        /// <returns>String representation of this instance.</returns>
        public override String ToString()
        {
            // Example results: RfcRepository ABC using destination followed by the destination
            // text, or RfcRepository using no destination when Name is empty and no destination is
            // set.
            var sb = new System.Text.StringBuilder();
            sb.Append(GetType().Name);
            if (!String.IsNullOrEmpty(Name)) {
                sb.Append(' ').Append(Name);
            }
            sb.Append(" using ");
            if (destination == null)
            {
                sb.Append("no destination");
            }
            else
            {
                // RobustToString is used for the destination text.
                sb.Append("destination ").Append(RfcUtilities.RobustToString(destination));
            }
            return sb.ToString();
        }

        /// <summary>
        /// True if any cached function, structure, table or class other than tmd itself has tmd as
        /// a component type; evaluation stops at the first hit.
        /// </summary>
        private Boolean UsedByAnyCache(IRfcTypeMetadata tmd)
        {
            return UsedByCache<RfcFunctionMetadata, RfcParameterMetadata>(functionMetadataCache, tmd) ||
                   UsedByCache<RfcStructureMetadata, RfcFieldMetadata>(structureMetadataCache, tmd) ||
                   UsedByCache<RfcTableMetadata, RfcFieldMetadata>(tableMetadataCache, tmd) ||
                   UsedByCache<RfcAbapObjectMetadata, RfcAttributeMetadata>(abapObjectMetadataCache, tmd);
        }

        /// <summary>
        /// The reference comparison keeps a container from counting as a user of itself;
        /// IsTypeInUse decides for all the others.
        /// </summary>
        private Boolean UsedByCache<C,E>(Dictionary<String, C> cache, IRfcTypeMetadata tmd) where C : RfcContainerMetadata<E> where E : RfcElementMetadata
        {
            foreach (C cmd in cache.Values)
            {
                if ((object)cmd != (object)tmd && cmd.IsTypeInUse(tmd))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces tmdOld with tmdNew in every cached container, so that after a reload no cached
        /// metadata still points to the old instance.
        /// </summary>
        private void ExchangeMetadata(IRfcTypeMetadata tmdOld, IRfcTypeMetadata tmdNew)
        {
            ExchangeMetadataInCache<RfcFunctionMetadata, RfcParameterMetadata>(functionMetadataCache, tmdOld, tmdNew);
            ExchangeMetadataInCache<RfcStructureMetadata, RfcFieldMetadata>(structureMetadataCache, tmdOld, tmdNew);
            ExchangeMetadataInCache<RfcTableMetadata, RfcFieldMetadata>(tableMetadataCache, tmdOld, tmdNew);
            ExchangeMetadataInCache<RfcAbapObjectMetadata, RfcAttributeMetadata>(abapObjectMetadataCache, tmdOld, tmdNew);
        }

        /// <summary>
        /// tmdNew is already in its cache when this runs and is skipped, so it is not asked to
        /// exchange references to itself.
        /// </summary>
        private void ExchangeMetadataInCache<C,E>(Dictionary<String, C> cache, IRfcTypeMetadata tmdOld, IRfcTypeMetadata tmdNew) where C : RfcContainerMetadata<E> where E : RfcElementMetadata
        {
            foreach (C cmd in cache.Values)
            {
                if ((object)cmd != (object)tmdNew)
                {
                    cmd.ExchangeType(tmdOld, tmdNew);
                }
            }
        }

        /// <summary>
        /// Runs a helper function against the backend, switching destinations on failure. It prunes
        /// the destination list, moves away from a current destination that is no longer usable,
        /// then retries in a loop. Each logon or other failure leads FindAlternateDestination to
        /// pick the next destination, and it throws once none are left. Type conversion and classic
        /// ABAP exceptions are rethrown at once.
        /// </summary>
        private void Execute(RfcFunction function)
        {
            // Invalid destinations are dropped first, so the Contains test below sees the current
            // list.
            UpdateDestinations();

            // -1 tells FindAlternateDestination that its per-call rotation state is not yet set;
            // both values live only for this Execute call.
            int destinationIndex = -1;
            int alternativeDestinationsCount = -1;

            function.KeepRfcServerContext = true;

            // A missing, invalid or detached current destination is replaced before the first
            // attempt. The null exception makes FindAlternateDestination log this as a replacement
            // rather than as an error.
            if (destination == null || !destination.IsValid() || !destinations.Contains(destination))
            {
                FindAlternateDestination(ref destinationIndex, ref alternativeDestinationsCount, null);
            }

            for (;;)
            {
                try
                {
                    // The connection is opened only when none exists, so nested lookups within one
                    // public call reuse it.
                    if (connection == null)
                    {
                        connection = destination.GetClient(true);
                    }
                    function.RfcCallReceive(connection);
                }
                catch (RfcLogonException ex)
                {
                    FindAlternateDestination(ref destinationIndex, ref alternativeDestinationsCount, ex);
                    continue;
                }
                catch (RfcTypeConversionException)
                {
                    throw;
                }
                catch (RfcAbapClassicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    FindAlternateDestination(ref destinationIndex, ref alternativeDestinationsCount, ex);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Makes the next untried destination current, or throws RfcCommunicationException when
        /// none is left. Example with [A, B, C] and B failing: the first call skips past B
        /// (destIndex 2, two alternatives) and selects C; if C fails, A is selected; if A fails
        /// too, the count is 0 and All destinations ... failed is thrown.
        /// </summary>
        private void FindAlternateDestination(ref int destIndex, ref int alternativeDestinationsCount, Exception ex)
        {
            // The log message tells the three cases apart: no destination at all, a current
            // destination replaced without an error, or a failure with its exception.
            if (destination == null)
            {
                RfcTrace.LogInfo("no destination (null) when retrieving metadata from {0} -- attempting to select a destination", Name);
            }
            else if (ex == null)
            {
                RfcTrace.LogInfo("replacing invalid or removed destination {0} when retrieving metadata from {1} -- attempting to replace it with an alternate destination", new object[] { destination.ToString(), Name });
            }
            else
            {
                RfcTrace.LogError("error when retrieving metadata from {1} via destination {0} -- attempting to select an alternate destination", ex, new object[] { destination.ToString(), Name });
            }
            // The connection belongs to the failed destination, so it is released and cleared;
            // Execute then opens one on the newly selected destination.
            if (connection != null)
            {
                try
                {
                    connection.Release();
                }
                catch (Exception exr)
                {
                    RfcTrace.LogError("error when releasing connection {0} used by repository {1}", exr, new object[] { connection.ToString(), ToString() });
                }
                connection = null;
            }
            // First call within one Execute: every listed destination counts as an alternative,
            // and the index starts at 0.
            if (destIndex < 0)
            {
                alternativeDestinationsCount = destinations.Count;
                destIndex = 0;
                // If the current destination is in the list, the index moves just past it and it
                // no longer counts as an alternative, since it has already been tried.
                if (destinations.Count > 0 && destination != null)
                {
                    while (destIndex < destinations.Count)
                    {
                        if (destinations[destIndex++] == destination)
                        {
                            alternativeDestinationsCount -= 1;
                            break;
                        }
                    }
                    // Wraps to 0 when the current destination was the last entry. If it was not
                    // found at all, the index equals Count and also wraps to 0, so every entry is
                    // tried starting at the first.
                    destIndex %= destinations.Count;
                }
            }
            if (alternativeDestinationsCount > 0)
            {
                // The new current destination determines the Unicode mode used by the classic
                // lookups.
                destination = destinations[destIndex];
                unicodeEnabled = destination.UnicodeEnabled;
                // Advances cyclically, so later failures continue with the entry after the one
                // just chosen.
                destIndex = (destIndex + 1) % destinations.Count;
                alternativeDestinationsCount -= 1;
            }
            else
            {
                String m;
                // The message depends on the list size: all destinations failed, the only one
                // failed, or there were none to try.
                if (destinations.Count > 1)
                {
                    m = String.Format("All destinations {0} failed when retrieving metadata from {1} -- see log for details", RfcUtilities.ListToString(destinations), Name);
                }
                else if (destinations.Count == 1)
                {
                    m = String.Format("The only destination {0} available failed when retrieving metadata from {1} -- see log for details", destinations[0].Name, Name);
                }
                else
                {
                    m = String.Format("No destinations available for retrieving metadata from {0} -- see log for details", Name);
                }
                throw new RfcCommunicationException(m, RfcBaseException.NCO_ERROR_RESOURCE);
            }
        }

        /// <summary>
        /// Returns how many names are not yet cached. Cached names are set to null, so the lookups
        /// skip them; a null array gives 0. Example: [A, B] with A cached becomes a new array
        /// [null, B] and the result is 1.
        /// </summary>
        private int ReduceQuery<T>(ref String[] names, Dictionary<String, T> cache)
        {
            if (names == null)
            {
                return 0;
            }

            int n = 0;
            // The array is copied on the first cached hit only, so the caller's array is never
            // modified by the nulling and no copy is made when nothing is cached.
            bool first = false;
            int l = names.GetLength(0);

            for (int i = 0; i < l; ++i)
            {
                T tmd;
                if (cache.TryGetValue(names[i], out tmd))
                {
                    if (!first)
                    {
                        String[] na = new String[l];
                        names.CopyTo(na, 0);
                        names = na;
                        first = true;
                    }
                    // Null marks a name the lookups skip; every loop over these arrays checks for
                    // null.
                    names[i] = null;
                }
                else
                {
                    ++n;
                }
            }

            return n;
        }

        /// <summary>
        /// Appends one row per non-null name, with the name in the first field of the table's line
        /// type.
        /// </summary>
        private void AddNamesToTable(String[] names, IRfcTable table)
        {
            foreach (String n in names)
            {
                if (n != null)
                {
                    RfcStructure s = new RfcStructure(table.Metadata.LineType);
                    s.SetValue(0, n);
                    table.Append(s);
                }
            }
        }

        /// <summary>
        /// Turns the tables returned by RFC_METADATA_GET into cached metadata. It builds every
        /// function from its PARAMETERS rows, then caches parameterless functions that have no
        /// error row, and finally builds each requested structure or table that is not yet cached
        /// and has no DD_ERRORS row. DATATYPESCONT holds the type rows, grouped by type name, and
        /// INDIRECTTYPES maps TYPE-FIELD references to real type names.
        /// </summary>
        private void ProcessRfcMetadataGetResult(RfcFunction rfcMetadataGet, String[] functions, String[] structures, String[] tables)
        {
            IRfcTable functionNames = rfcMetadataGet.GetTable("FUNCTIONNAMES");
            IRfcTable dataTypes = rfcMetadataGet.GetTable("DATATYPESCONT");
            IRfcTable indirectTypes = rfcMetadataGet.GetTable("INDIRECTTYPES");
            // Maps each type name to the first row of its group, so type lookups do not scan the
            // whole table.
            Dictionary<String, int> typeToRowIndexMap = TypeToRowIndexMap(dataTypes);

            RfcFunctionMetadata fmd;
            // A null result is treated as if no parameter rows were returned.
            IRfcTable parameters = rfcMetadataGet.GetTable("PARAMETERS", false);
            if (parameters != null)
            {
                fmd = null;
                // Parameter rows of one function must be contiguous: a change of FUNCNAME caches
                // the finished function and starts the next one. Example: rows F1, F1, F2 cache F1
                // when the third row is read, and F2 after the loop.
                for (int i = 0; i < parameters.RowCount; ++i)
                {
                    parameters.CurrentIndex = i;

                    String functionName = parameters.GetString(0);
                    if (fmd == null)
                    {
                        fmd = NewFunctionMetadata(functionName, functionNames);
                    }
                    else if (!fmd.Name.Equals(functionName))
                    {
                        CacheFunctionMetadata(fmd);
                        fmd = NewFunctionMetadata(functionName, functionNames);
                    }

                    // PARAMCLASS is column 1 and PARAMTEXT is column 11 in the RFC_METADATA_PARAMS
                    // layout built in CreateRfcMetadataGet; an empty text becomes null.
                    Char parameterClass = parameters.GetChar(1);
                    String documentation = parameters.GetString(11);
                    if (String.IsNullOrEmpty(documentation))
                    {
                        documentation = null;
                    }

                    // Class X marks an exception, whose name is in PARAMETER (column 2).
                    if (parameterClass == 'X')
                    {
                        fmd.AddAbapException(new RfcAbapExceptionMetadata(parameters.GetString(2), documentation));
                    }
                    else
                    {
                        RfcDirection dir = RfcParameterMetadata.CharToRfcDirection(parameterClass);
                        String typeName = parameters.GetString(3);
                        IRfcTypeMetadata tmd;

                        // With no TABNAME (column 3), the type is built from the row's own EXID,
                        // INTLENGTH and DECIMALS columns.
                        if (String.IsNullOrEmpty(typeName))
                        {
                            tmd = TypeMetadataFromParameters(parameters);
                        }
                        else
                        {
                            // FIELDNAME (column 4) and EXID (column 5) locate the type. TABLES
                            // parameters are flagged, so a structure type comes back as its
                            // anonymous table.
                            tmd = FindTypeMetadata(typeName,
                                                   parameters.GetString(4),
                                                   RfcUtilities.AbapTypeToRfcDataType(parameters.GetChar(5)),
                                                   dir == RfcDirection.TABLES,
                                                   dataTypes,
                                                   indirectTypes,
                                                   typeToRowIndexMap);
                            // FindTypeMetadata returns null when a scalar type row cannot be
                            // located, and the row's own length data is used instead.
                            if (tmd == null)
                            {
                                tmd = TypeMetadataFromParameters(parameters);
                            }
                        }

                        // OPTIONAL is column 12 in the parameters layout.
                        RfcParameterMetadata pmd = new RfcParameterMetadata(parameters.GetString(2),
                                                                            tmd,
                                                                            dir,
                                                                            parameters.GetChar(12) == 'X');

                        // DEFAULT (column 10) is kept only when it is not empty.
                        pmd.DefaultValue = parameters.GetString(10);
                        if (String.IsNullOrEmpty(pmd.DefaultValue))
                        {
                            pmd.DefaultValue = null;
                        }

                        pmd.Documentation = documentation;

                        fmd.AddParameter(pmd);
                    }
                }
                // Caches the last group. CacheFunctionMetadata ignores null, which occurs when no
                // parameter rows were returned.
                CacheFunctionMetadata(fmd);
            }

            // A requested function with neither parameter rows nor a FUNC_ERRORS row is cached as
            // empty locked metadata, with no Origin set.
            if (functions != null)
            {
                IRfcTable functionErrors = rfcMetadataGet.GetTable("FUNC_ERRORS", false);

                foreach (String n in functions)
                {
                    if (n != null && !functionMetadataCache.TryGetValue(n, out fmd))
                    {
                        if (MetadataLookupErrorRow(n, functionErrors) < 0)
                        {
                            functionMetadataCache[n] = fmd = NewFunctionMetadata(n, functionNames);
                            fmd.Lock();
                        }
                    }
                }
            }

            // DD_ERRORS is fetched at most once and shared by the structure and table passes.
            IRfcTable ddErrors = null;

            if (structures != null)
            {
                ddErrors = rfcMetadataGet.GetTable("DD_ERRORS", false);

                RfcStructureMetadata smd;
                foreach (String n in structures)
                {
                    // Names with an error row are skipped, and the callers report those errors.
                    // FindTypeMetadata caches what it builds, so the return value is not needed.
                    if (n != null && !structureMetadataCache.TryGetValue(n, out smd) && MetadataLookupErrorRow(n, ddErrors) < 0)
                    {   // cache implicitly through FindTypeMetadata
                        FindTypeMetadata(n, null, RfcDataType.STRUCTURE, false, dataTypes, indirectTypes, typeToRowIndexMap);
                    }
                }
            }

            if (tables != null)
            {
                if (ddErrors == null)
                {
                    ddErrors = rfcMetadataGet.GetTable("DD_ERRORS", false);
                }

                RfcTableMetadata tmd;
                foreach (String n in tables)
                {
                    if (n != null && !tableMetadataCache.TryGetValue(n, out tmd) && MetadataLookupErrorRow(n, ddErrors) < 0)
                    {   // cache implicitly through FindTypeMetadata
                        // A table name the backend describes only as a structure yields the
                        // structure's anonymous table, and that result is not put into the table
                        // cache.
                        FindTypeMetadata(n, null, RfcDataType.TABLE, false, dataTypes, indirectTypes, typeToRowIndexMap);
                    }
                }
            }
        }

        /// <summary>
        /// Creates empty function metadata and sets BasXmlEnabled from BASXML_SUPPORTED (column 1)
        /// of the matching FUNCTIONNAMES row. An unlisted name keeps the default.
        /// </summary>
        private RfcFunctionMetadata NewFunctionMetadata(String name, IRfcTable functionNames)
        {
            RfcFunctionMetadata fmd = new RfcFunctionMetadata(name);
            if (functionNames != null)
            {
                for (int i = 0; i < functionNames.RowCount; ++i)
                {
                    functionNames.CurrentIndex = i;
                    if (name.Equals(functionNames.GetString(0)))
                    {
                        fmd.BasXmlEnabled = functionNames.GetChar(1) == 'X';
                        break;
                    }
                }
            }
            return fmd;
        }

        /// <summary>
        /// Returns the index of the first row whose column 0 equals name, or -1 when there is no
        /// such row or the table is null. Column 0 is FUNCNAME in FUNC_ERRORS and TABNAME in
        /// DD_ERRORS.
        /// </summary>
        private int MetadataLookupErrorRow(String name, IRfcTable errors)
        {
            if (errors != null)
            {
                for (int i = 0; i < errors.RowCount; ++i)
                {
                    if (name.Equals(errors[i].GetString(0)))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps each type name to the row where its run of rows starts. Example: TYPENAME values
        /// S1, S1, S2 give S1 → 0 and S2 → 2. A name that reappears later after a different name
        /// points to its last run.
        /// </summary>
        private Dictionary<String, int> TypeToRowIndexMap(IRfcTable dataTypes)
        {
            Dictionary<String, int> map = new Dictionary<String, int>();
            String last = null;
            for (int i = 0; i < dataTypes.RowCount; ++i)
            {
                String name = dataTypes[i].GetString(0);
                if (!name.Equals(last))
                {
                    map[name] = i;
                    last = name;
                }
            }
            return map;
        }

        /// <summary>
        /// Sets Origin, locks the metadata and stores it under its own name, replacing any existing
        /// entry. Null is ignored.
        /// </summary>
        private void CacheFunctionMetadata(RfcFunctionMetadata fmd)
        {
            if (fmd != null)
            {
                fmd.Origin = destination;
                fmd.Lock();
                functionMetadataCache[fmd.Name] = fmd;
            }
        }

        /// <summary>
        /// Builds scalar metadata from a PARAMETERS row: INTLENGTH (column 8), EXID (column 5),
        /// DECIMALS (column 9). For CHAR and NUM the reported length is in the backend's encoding.
        /// On a Unicode system 20 becomes nuc 10 and raw 20; on a non-Unicode system 10 becomes nuc
        /// 10 and raw 20.
        /// </summary>
        private IRfcTypeMetadata TypeMetadataFromParameters(IRfcTable parameters)
        {
            int rawStreamEffectiveLength;
            int nucEffectiveLength;
            rawStreamEffectiveLength = nucEffectiveLength = parameters.GetInt(8);
            RfcDataType type = RfcUtilities.AbapTypeToRfcDataType(parameters.GetChar(5));
            if (type == RfcDataType.CHAR || type == RfcDataType.NUM)
            {
                if (destination.IsSystemUnicode)
                {
                    nucEffectiveLength /= 2;
                }
                else
                {
                    rawStreamEffectiveLength *= 2;
                }
            }
            return RfcScalarMetadata.GetScalarMetadata(type, nucEffectiveLength, rawStreamEffectiveLength, parameters.GetInt(9));
        }

        /// <summary>
        /// Resolves a type reference against the RFC_METADATA_GET result. Scalars that need no
        /// length come back directly; other scalars read their lengths from their located
        /// DATATYPESCONT row, and null comes back when that row is missing. Complex references are
        /// first reduced to a real type name and then built by FindStructureMetadata,
        /// FindTableMetadata or the class lookup, and unsupported kinds throw.
        /// </summary>
        private IRfcTypeMetadata FindTypeMetadata(String typeName, String fieldName, RfcDataType dataType, bool isTablesParam, IRfcTable dataTypes, IRfcTable indirectTypes, Dictionary<String, int> typeToRowIndexMap)
        {
            // A reference with unknown type kind is treated as a structure.
            if (dataType == RfcDataType.UNKNOWN)
            {
                dataType = RfcDataType.STRUCTURE;
            }

            // The checks rely on RfcDataType order: kinds before STRUCTURE are scalars, and among
            // those the kinds after BCD are built without lengths.
            if (dataType < RfcDataType.STRUCTURE)
            {
                if (dataType > RfcDataType.BCD)
                {
                    return RfcScalarMetadata.GetScalarMetadata(dataType);
                }

                ResolveType(ref typeName, ref fieldName, indirectTypes);
                // A row is looked for only when a field name is given or the type has rows of its
                // own; otherwise the reads below use the row at which dataTypes currently stands.
                if (!String.IsNullOrEmpty(fieldName) || typeToRowIndexMap.ContainsKey(typeName))
                {
                    if (!LocateDataType(dataType, typeName, fieldName, dataTypes, typeToRowIndexMap))
                    {
                        return null;
                    }
                }

                // Reads INTLEN (column 12), INTLEN_UC (column 13) and DECIMALS (column 8) from the
                // row LocateDataType positioned on.
                return RfcScalarMetadata.GetScalarMetadata(dataType,
                                                           dataTypes.GetInt(12),
                                                           dataTypes.GetInt(13),
                                                           dataTypes.GetInt(8));
            }

            // Example: a reference S-F whose DATATYPESCONT row has FIELDTYPE T continues as type T
            // with no field name. ResolveType handles such cases through INDIRECTTYPES first, and
            // the located row handles the rest.
            ResolveType(ref typeName, ref fieldName, indirectTypes);
            if (!String.IsNullOrEmpty(fieldName))
            {
                if (!LocateDataType(dataType, typeName, fieldName, dataTypes, typeToRowIndexMap))
                {
                    throw new RfcInvalidStateException(String.Format("cannot find {0} {1}-{2}", dataType.ToString(), typeName, fieldName));
                }
                typeName = dataTypes.GetString(3);
                fieldName = null;
            }

            switch (dataType)
            {
                case RfcDataType.STRUCTURE:
                    RfcStructureMetadata smd = FindStructureMetadata(typeName, fieldName, dataTypes, indirectTypes, typeToRowIndexMap);
                    if (isTablesParam)
                    {
                        // A TABLES parameter typed by a structure becomes that structure's
                        // anonymous table.
                        return smd.AnonymousTableMetadata;
                    }
                    return smd;
                case RfcDataType.TABLE:
                    return FindTableMetadata(typeName, fieldName, dataTypes, indirectTypes, typeToRowIndexMap);
                case RfcDataType.CLASS:
                    RfcAbapObjectMetadata amd;
                    // Classes come from the cache, or else from SEO_GET_CLIF_REMOTE, because
                    // RFC_METADATA_GET does not return class data here.
                    if (!abapObjectMetadataCache.TryGetValue(typeName, out amd))
                    {
                        return LookupAbapObjectMetadata(typeName);
                    }
                    return amd;
            }
            // Any other kind of complex type cannot be resolved and throws.
            throw new RfcInvalidStateException("cannot find type metadata for " + dataType.ToString());
        }

        /// <summary>
        /// Builds a structure from its run of DATATYPESCONT rows, or returns the cached one. Each
        /// row becomes a field; nested complex fields are resolved recursively. The structure is
        /// then locked, given its total lengths and cached.
        /// </summary>
        private RfcStructureMetadata FindStructureMetadata(String typeName, String fieldName, IRfcTable dataTypes, IRfcTable indirectTypes, Dictionary<String, int> typeToRowIndexMap)
        {
            RfcStructureMetadata smd;
            if (structureMetadataCache.TryGetValue(typeName, out smd))
            {
                return smd;
            }

            // A missing structure throws instead of returning null, unlike the scalar case in
            // FindTypeMetadata.
            if (!LocateDataType(RfcDataType.STRUCTURE, typeName, fieldName, dataTypes, typeToRowIndexMap))
            {
                throw new RfcInvalidStateException(String.IsNullOrEmpty(fieldName) ? String.Format("cannot find STRUCTURE {0}", typeName) : String.Format("cannot find STRUCTURE {0}-{1}", typeName, fieldName));
            }

            // The first row of the run carries TABLENGTH and TABLENGTH_UC (columns 5 and 6), which
            // become the structure's total lengths.
            int i = dataTypes.CurrentIndex;
            int len = dataTypes.GetInt(5);
            int uclen = dataTypes.GetInt(6);
            smd = new RfcStructureMetadata(typeName);

            do
            {
                // INTTYPE (column 9) decides between a scalar field and a nested type.
                RfcDataType dt = RfcUtilities.AbapTypeToRfcDataType(dataTypes.GetChar(9));
                IRfcTypeMetadata type;
                if (dt < RfcDataType.STRUCTURE)
                {
                    type = RfcScalarMetadata.GetScalarMetadata(dt,
                                                               dataTypes.GetInt(12),
                                                               dataTypes.GetInt(13),
                                                               dataTypes.GetInt(8));
                }
                else
                {
                    // The type name comes from FIELDTYPE (column 3). The recursion moves the
                    // table's current row, so the index is restored before this field's own
                    // columns are read.
                    type = FindTypeMetadata(dataTypes.GetString(3), null, dt, false, dataTypes, indirectTypes, typeToRowIndexMap);
                    dataTypes.CurrentIndex = i;
                }
                // FIELDNAME (column 1), OFFSET (column 10) and OFFSET_UC (column 11) describe the
                // field, and DESCRIPTION (column 7) becomes its documentation.
                RfcFieldMetadata fmd = new RfcFieldMetadata(dataTypes.GetString(1), type, dataTypes.GetInt(10), dataTypes.GetInt(11));
                fmd.Documentation = dataTypes.GetString(7);
                smd.AddField(fmd);

                // The loop ends at the end of the table or at the first row of another type.
                if (++i >= dataTypes.RowCount)
                {
                    break;
                }
                dataTypes.CurrentIndex = i;
            }
            while (typeName.Equals(dataTypes.GetString(0)));

            // The structure is cached only after it is complete.
            smd.Origin = destination;
            smd.Lock();
            smd.SetTotalLength(len, uclen);

            structureMetadataCache[typeName] = smd;
            return smd;
        }

        /// <summary>
        /// Returns a cached table, the anonymous table of a cached structure, or builds one. A name
        /// without a table row but with a structure row becomes that structure's anonymous table. A
        /// table row's FIELDTYPE and INTTYPE give the line type, and a scalar line type is wrapped
        /// in an unnamed one-field structure.
        /// </summary>
        private RfcTableMetadata FindTableMetadata(String typeName, String fieldName, IRfcTable dataTypes, IRfcTable indirectTypes, Dictionary<String, int> typeToRowIndexMap)
        {
            RfcTableMetadata tmd;
            if (tableMetadataCache.TryGetValue(typeName, out tmd))
            {
                return tmd;
            }

            RfcStructureMetadata smd;
            if (structureMetadataCache.TryGetValue(typeName, out smd))
            {
                return smd.AnonymousTableMetadata;
            }

            // Locating a TABLE with no field name needs a row whose FIELDNAME is empty; failing
            // that, the same name is tried as a structure before giving up.
            if (!LocateDataType(RfcDataType.TABLE, typeName, fieldName, dataTypes, typeToRowIndexMap))
            {
                if (!LocateDataType(RfcDataType.STRUCTURE, typeName, fieldName, dataTypes, typeToRowIndexMap))
                {
                    throw new RfcInvalidStateException(String.Format("cannot find TABLE {0}", typeName));
                }
                // The anonymous table built from a structure is not stored in the table cache.
                return FindStructureMetadata(typeName, fieldName, dataTypes, indirectTypes, typeToRowIndexMap).AnonymousTableMetadata;
            }

            int i = dataTypes.CurrentIndex;
            // The recursive call may move the current row, which is why i is saved first.
            IRfcTypeMetadata lt = FindTypeMetadata(dataTypes.GetString(3), null, RfcUtilities.AbapTypeToRfcDataType(dataTypes.GetChar(9)), false, dataTypes, indirectTypes, typeToRowIndexMap);

            if (lt.DataType == RfcDataType.STRUCTURE)
            {
                smd = (RfcStructureMetadata)lt;
            }
            else
            {
                // A non-structure line type gets an unnamed structure with a single unnamed field
                // of that type.
                smd = new RfcStructureMetadata(String.Empty);
                RfcFieldMetadata fmd = new RfcFieldMetadata(String.Empty, lt);
                dataTypes.CurrentIndex = i;
                smd.AddField(fmd);
            }

            tmd = new RfcTableMetadata(typeName, smd);
            tmd.Origin = destination;
            tmd.Lock();

            // The assignment stores the table in the cache and returns it in one expression.
            return tableMetadataCache[typeName] = tmd;
        }

        /// <summary>
        /// Replaces a TYPE-FIELD reference by the type named in INDIRECTTYPES and clears the field
        /// name. Example: S and F with an INDIRECTTYPES row (S, F, T) become T and null. Nothing
        /// changes when either name is empty, the table is empty, or no row matches with a
        /// non-empty FIELDTYPE.
        /// </summary>
        private void ResolveType(ref String typeName, ref String fieldName, IRfcTable indirectTypes)
        {
            if (indirectTypes.RowCount < 1 || String.IsNullOrEmpty(typeName) || String.IsNullOrEmpty(fieldName))
            {
                return;
            }
            for (int i = 0; i < indirectTypes.RowCount; ++i)
            {
                indirectTypes.CurrentIndex = i;
                if (typeName.Equals(indirectTypes.GetString(0)) && fieldName.Equals(indirectTypes.GetString(1)) && indirectTypes.GetString(2).Length > 0)
                {
                    typeName = indirectTypes.GetString(2);
                    fieldName = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves dataTypes to the row that describes the type, or to its field when fieldName is
        /// set, and returns whether such a row was found; callers then read columns from that
        /// current row. The scan starts at the mapped first row and stops at the first row of
        /// another type.
        /// </summary>
        private Boolean LocateDataType(RfcDataType dataType, String typeName, String fieldName, IRfcTable dataTypes, Dictionary<String, int> typeToRowIndexMap)
        {
            // An empty type name is an error here, not a miss.
            if (String.IsNullOrEmpty(typeName))
            {
                throw new RfcInvalidStateException("cannot find data type: type name is null or empty");
            }

            int i;
            if (typeToRowIndexMap.TryGetValue(typeName, out i))
            {
                Boolean noFieldName = String.IsNullOrEmpty(fieldName);
                do
                {
                    dataTypes.CurrentIndex = i;
                    if (!typeName.Equals(dataTypes.GetString(0)))
                    {
                        return false;
                    }
                    String fn = dataTypes.GetString(1);
                    if (noFieldName) {
                        // With no field name, a structure matches its first row, while other kinds
                        // need a row with an empty FIELDNAME.
                        if (dataType == RfcDataType.STRUCTURE || String.IsNullOrEmpty(fn))
                        {
                            return true;
                        }
                    }
                    else if (fieldName.Equals(fn)) {
                        return true;
                    }
                    ++i;
                }
                while (i < dataTypes.RowCount);
            }

            return false;
        }

        /// <summary>
        /// Entry point for structure and table lookups. It returns null without destination,
        /// rejects releases below 400, and otherwise chooses the classic DDIF_FIELDINFO_GET route
        /// or RFC_METADATA_GET through UseRfcMetadataGet, which may probe the backend.
        /// </summary>
        private IRfcTypeMetadata LookupRecordMetadata(String name, RecordType recordType)
        {
            if (destination == null)
            {
                return null;
            }

            if (partnerReleaseNumber < 400)
            {
                // The release check throws RfcSerializationException tagged META_2, unlike the
                // function and class lookups, which throw RfcInvalidStateException.
                throw new RfcSerializationException("Table/structure metadata lookup: unsupported backend version: " + Convert.ToString(partnerReleaseNumber), RfcSerializationException.RfcComponent.META_2);
            }

            if (!UseRfcMetadataGet())
            {
                return LookupRecordMetadataClassic(name, recordType);
            }

            return LookupRecordMetadataNew(name, recordType);
        }

        /// <summary>
        /// Sends RFC_METADATA_GET for one structure or table name and returns the result from the
        /// caches filled by ProcessRfcMetadataGetResult. For a table request the anonymous table of
        /// a structure is an accepted result. When nothing was cached, the DD_ERRORS text is used
        /// in the exception.
        /// </summary>
        private IRfcTypeMetadata LookupRecordMetadataNew(String name, RecordType recordType)
        {
            // Only StructureOnly and TableOnly can be expressed here; the combined kind is
            // accepted only by the classic route.
            if (recordType == RecordType.StructureOrTable)
            {
                throw new RfcInvalidStateException(MethodInfo.GetCurrentMethod().ToString() + " must not be called with record type " + recordType.ToString());
            }

            RfcFunction rfcMetadataGet = CreateRfcMetadataGet();

            IRfcTable dataTypes = rfcMetadataGet["DATATYPES"].GetTable();
            RfcStructure s = new RfcStructure(dataTypes.Metadata.LineType);
            s.SetValue(0, name);
            dataTypes.Append(s);

            rfcMetadataGet.SetValue("DEEP", 'X');

            Execute(rfcMetadataGet);

            // The name is passed in the structure slot or the table slot depending on the request,
            // so that only that kind is built.
            ProcessRfcMetadataGetResult(rfcMetadataGet, null, recordType == RecordType.StructureOnly ? new string[] { name } : null, recordType == RecordType.TableOnly ? new string[] { name } : null);

            RfcStructureMetadata smd;
            if (recordType == RecordType.StructureOnly)
            {
                if (structureMetadataCache.TryGetValue(name, out smd))
                {
                    return smd;
                }
            }
            else
            {
                RfcTableMetadata tmd;
                if (tableMetadataCache.TryGetValue(name, out tmd))
                {
                    return tmd;
                }
                // A table request answered by a structure description yields the structure's
                // anonymous table.
                if (structureMetadataCache.TryGetValue(name, out smd))
                {
                    return smd.AnonymousTableMetadata;
                }
            }

            // The message includes EXCEPTION and EXCEPTION_TEXT (columns 2 and 3) of the matching
            // DD_ERRORS row when there is one.
            IRfcTable ddErrors = rfcMetadataGet.GetTable("DD_ERRORS");
            int ei = MetadataLookupErrorRow(name, ddErrors);
            throw new RfcInvalidStateException("metadata for " + recordType.ToString() + " " + name + " not available" + (ei >= 0 ? ": "+ddErrors[ei].GetString(2)+": "+ddErrors[ei].GetString(3) : " although execution of RFC_METADATA_GET reported no error"));
        }

        /// <summary>
        /// Reads a structure or table through DDIF_FIELDINFO_GET. TABTYPE L in the X030L work area
        /// means a table type; anything else is filled as a structure from DFIES_TAB. From release
        /// 462 a Unicode backend gets a second call with UCLEN 2 for the Unicode layout, and
        /// LINES_DESCR supplies nested type descriptions. On failure a placeholder structure is
        /// removed again and the error is wrapped.
        /// </summary>
        private IRfcTypeMetadata LookupRecordMetadataClassic(String name, RecordType recordType)
        {
            // DDIF_FIELDINFO_GET
            RfcFunction fieldInfo = CreateDdifFieldinfoGet(partnerReleaseNumber);

            fieldInfo.SetValue("TABNAME", name);
            fieldInfo.SetValue("ALL_TYPES", 'X');
            // LFIELDNAME and DDOBJTYPE are switched inactive for this call.
            fieldInfo.SetParameterActive("LFIELDNAME", false);
            fieldInfo.SetParameterActive("DDOBJTYPE", false);

            // Below 462 LINES_DESCR and UCLEN are switched inactive as well, and only one call is
            // made.
            if (partnerReleaseNumber < 462)
            {
                fieldInfo.SetParameterActive("LINES_DESCR", false);
                fieldInfo.SetParameterActive("UCLEN", false);
            }
            else if (unicodeEnabled)
            {
                // From 462 on Unicode backends the first call passes UCLEN 1, and its tables
                // supply the non-Unicode side; the second call below passes UCLEN 2.
                fieldInfo.SetValue("UCLEN", (byte)1);
            }
            else
            {
                fieldInfo.SetParameterActive("UCLEN", false);
            }

            RfcStructureMetadata smd = null;

            try
            {
                Execute(fieldInfo);

                IRfcStructure dfiesWA = fieldInfo.GetStructure("DFIES_WA");
                IRfcStructure x030lWA = fieldInfo.GetStructure("X030L_WA");
                IRfcTable fieldsTab = fieldInfo.GetTable("DFIES_TAB");

                // TABTYPE is field 11 of the X030L layout built in CreateDdifFieldinfoGetMetadata.
                char tabClass = x030lWA.GetChar(11);

                if (partnerReleaseNumber < 462)
                {
                    if (tabClass == 'L')
                    {
                        if (recordType == RecordType.StructureOnly)
                        {
                            throw new RfcInvalidStateException("Requested structure " + name + " turns out to be a table");
                        }

                        String typName = null;
                        // A table type without field rows is queried again for the ROLLNAME (field
                        // 6) of DFIES_WA, and the rows of that type become the line type, named
                        // after it.
                        if (fieldsTab.RowCount == 0) {
                            fieldInfo.SetValue("TABNAME", typName = dfiesWA.GetString(6));
                            Execute(fieldInfo);
                            fieldsTab = fieldInfo.GetTable("DFIES_TAB");
                        }
                        return CreateTableMetadata(name, typName, fieldsTab, null, null, null);
                    }

                    // The structure is cached before it is filled, so nested references to the
                    // same name find it, and the catch below can remove it on failure.
                    structureMetadataCache[name] = smd = new RfcStructureMetadata(name) {
                        Origin = destination
                    };
                    FillStructureMetadata(smd, fieldsTab, null, null, null);
                    // A table request answered by a structure returns the structure's anonymous
                    // table.
                    return recordType == RecordType.TableOnly ? (IRfcTypeMetadata)smd.AnonymousTableMetadata : smd;
                }

                // 462 and up
                IRfcTable linesDescr = fieldInfo.GetTable("LINES_DESCR");
                // LINES_DESCR is positioned on its first row when it is not empty.
                if (linesDescr.RowCount > 0)
                {
                    linesDescr.CurrentIndex = 0;
                }

                IRfcStructure dfiesWAUc = null;
                IRfcTable fieldsTabUc = null;
                IRfcTable linesDescrUc = null;

                // Second call, identical except for UCLEN 2; its DFIES_WA, DFIES_TAB and
                // LINES_DESCR form the Unicode side that is passed along with the first call's
                // tables.
                if (unicodeEnabled)
                {
                    fieldInfo = CreateDdifFieldinfoGet(partnerReleaseNumber);
                    fieldInfo.SetValue("TABNAME", name);
                    fieldInfo.SetValue("ALL_TYPES", 'X');
                    fieldInfo.SetValue("UCLEN", (byte)2);
                    fieldInfo.SetParameterActive("LFIELDNAME", false);
                    fieldInfo.SetParameterActive("DDOBJTYPE", false);
                    Execute(fieldInfo);

                    dfiesWAUc = fieldInfo.GetStructure("DFIES_WA");
                    fieldsTabUc = fieldInfo.GetTable("DFIES_TAB");
                    linesDescrUc = fieldInfo.GetTable("LINES_DESCR");
                }

                if (tabClass == 'L')
                {
                    if (recordType == RecordType.StructureOnly)
                    {
                        throw new RfcInvalidStateException("Requested structure " + name + " turns out to be a table");
                    }

                    // REFNAME (field 13 of X030L) names the line type. IndexOfTypeName leaves
                    // linesDescr on the matching row, which the following GetString(1) reads as
                    // TYPEKIND.
                    int indx = IndexOfTypeName(x030lWA.GetString(13), linesDescr);
                    if (indx >= 0 && "STRU".Equals(linesDescr.GetString(1)))
                    {   // NW 4.62 and since can handle INCLUDESTRUCTURE -- no fieldsTab(Uc) is returned then
                        if (linesDescrUc != null)
                        {
                            // The Unicode description is positioned on the same index, assuming
                            // both calls return LINES_DESCR in the same order.
                            linesDescrUc.CurrentIndex = indx;
                        }
                        return CreateTableMetadata(name, linesDescr.GetString(0), linesDescr.GetTable(2), linesDescrUc == null ? null : linesDescrUc.GetTable(2, false), linesDescr, linesDescrUc);
                    }

                    // When no field rows came back, the work area row stands in for them; the
                    // Unicode table is cleared first so that both sides hold exactly one row.
                    if (fieldsTab.RowCount == 0)
                    {
                        fieldsTab.Append(dfiesWA);
                        if (fieldsTabUc != null)
                        {
                            fieldsTabUc.Clear();
                            fieldsTabUc.Append(dfiesWAUc);
                        }
                    }

                    // A table type is expected to have a single element row; more rows throw.
                    if (fieldsTab.RowCount > 1)
                    {
                        throw new RfcInvalidStateException("A vector definition must not have more than one element type");
                    }

                    // A null line type name makes CreateTableMetadata build an anonymous line
                    // structure.
                    return CreateTableMetadata(name, null, fieldsTab, fieldsTabUc, linesDescr, linesDescrUc);
                }

                structureMetadataCache[name] = smd = new RfcStructureMetadata(name) {
                    Origin = destination
                };
                FillStructureMetadata(smd, fieldsTab, fieldsTabUc, linesDescr, linesDescrUc);
                return recordType == RecordType.TableOnly ? (IRfcTypeMetadata)smd.AnonymousTableMetadata : smd;

            }
            catch (Exception e)
            {
                // Only the structure placeholder this method created is removed; the message names
                // the destination that was used.
                if (smd != null)
                {
                    structureMetadataCache.Remove(smd.Name);
                }
                throw new RfcInvalidStateException("Lookup of " + recordType.ToString() + " " + name.ToUpper() + " metadata failed for destination " + destination.Name, e);
            }
        }

        /// <summary>
        /// Entry point for function lookups: returns null without destination, rejects releases
        /// below 400, and otherwise chooses between the classic and the RFC_METADATA_GET route,
        /// which may probe first.
        /// </summary>
        private RfcFunctionMetadata LookupFunctionMetadata(String name)
        {
            if (destination == null)
            {
                return null;
            }

            if (partnerReleaseNumber < 400)
            {
                throw new RfcInvalidStateException("Function metadata lookup: unsupported backend version: " + Convert.ToString(partnerReleaseNumber));
            }

            if (!UseRfcMetadataGet())
            {
                return LookupFunctionMetadataClassic(name);
            }

            return LookupFunctionMetadataNew(name);
        }

        /// <summary>
        /// Builds the interface of RFC_FUNCTION_SEARCH by hand: FUNCNAME import, optional GROUPNAME
        /// and LANGUAGE, and the FUNCTIONS table. Unlike the other helper metadata it is built new
        /// on every call and not stored statically.
        /// </summary>
        private RfcFunctionMetadata CreateRfcFunctionSearchMetadata()
        {
            RfcFunctionMetadata functionSearch = new RfcFunctionMetadata("RFC_FUNCTION_SEARCH");

            functionSearch.AddParameter(new RfcParameterMetadata("FUNCNAME", RfcDataType.CHAR, 30, RfcDirection.IMPORT, false));
            functionSearch.AddParameter(new RfcParameterMetadata("GROUPNAME", RfcDataType.CHAR, 26, RfcDirection.IMPORT, true));
            functionSearch.AddParameter(new RfcParameterMetadata("LANGUAGE", RfcDataType.CHAR, 1, RfcDirection.IMPORT, true));

            RfcStructureMetadata functions = new RfcStructureMetadata("RFCFUNC");
            functions.AddField(new RfcFieldMetadata("FUNCNAME", RfcDataType.CHAR, 30, 0, 60, 0));
            functions.AddField(new RfcFieldMetadata("GROUPNAME", RfcDataType.CHAR, 26, 30, 52, 60));
            functions.AddField(new RfcFieldMetadata("APPL", RfcDataType.CHAR, 1, 56, 2, 112));
            functions.AddField(new RfcFieldMetadata("HOST", RfcDataType.CHAR, 32, 57, 64, 114));
            functions.AddField(new RfcFieldMetadata("STEXT", RfcDataType.CHAR, 74, 89, 148, 178));
            functions.SetTotalLength(163, 326);

            functionSearch.AddParameter(new RfcParameterMetadata("FUNCTIONS", new RfcTableMetadata(functions), RfcDirection.TABLES, false));

            return functionSearch;
        }

        /// <summary>
        /// Decides between RFC_METADATA_GET and the classic route. The repository's own status
        /// comes first, then the static ConfiguredUseRoundtripOptimization, and only when both are
        /// Unknown does it probe the backend. The probe's outcome is stored, so it runs at most
        /// once until Reset.
        /// </summary>
        private Boolean UseRfcMetadataGet()
        {
            if (rfcMetadataGetStatus == RfcMetadataGetStatus.SwitchedOn)
            {
                return true;
            }

            if (rfcMetadataGetStatus == RfcMetadataGetStatus.SwitchedOff)
            {
                return false;
            }

            if (ConfiguredUseRoundtripOptimization == RfcMetadataGetStatus.SwitchedOn)
            {
                return true;
            }

            if (ConfiguredUseRoundtripOptimization == RfcMetadataGetStatus.SwitchedOff)
            {
                return false;
            }

            // Probe: search for RFC_METADATA_GET with RFC_FUNCTION_SEARCH. An ABAP exception means
            // the function is absent; any other error is logged and also counts as absent.
            Boolean found = false;

            try
            {
                RfcFunction function = new RfcFunction(CreateRfcFunctionSearchMetadata());
                function.SetValue("FUNCNAME", RFC_METADATA_GET_NAME);
                // Execute may open the metadata connection here, which the calling public method
                // releases later.
                Execute(function);
                found = true;
            }
            catch (RfcAbapException)
            {
                //function does not exist
            }
            catch (Exception ex)
            {
                RfcTrace.LogError(ex);
            }

            // The result is stored even when the probe failed for reasons other than absence, so
            // later lookups stay on the classic route until Reset or the setter changes it.
            rfcMetadataGetStatus = found ? RfcMetadataGetStatus.SwitchedOn : RfcMetadataGetStatus.SwitchedOff;
            if (RfcTrace.DefaultTraceLevel != 0)
            {
                RfcTrace.WriteText("------ Using RFC_FUNCTION_SEARCH to check for availability of {1} at destination {0}: {2}AVAILABLE ------", RfcUtilities.RobustToString(destination), RFC_METADATA_GET_NAME, found ? String.Empty : "NOT ");
            }

            return found;
        }

        /// <summary>
        /// Looks up one function through RFC_METADATA_GET. If the processed result put the function
        /// into the cache, it is returned, and a reported error is only traced. Otherwise the error
        /// code NO_RFC_FUNC yields empty metadata, and any other outcome throws with the
        /// FUNC_ERRORS text.
        /// </summary>
        private RfcFunctionMetadata LookupFunctionMetadataNew(String name)
        {
            RfcFunction rfcMetadataGet = CreateRfcMetadataGet();

            IRfcTable functionNames = rfcMetadataGet.GetTable("FUNCTIONNAMES");
            RfcStructure s = new RfcStructure(functionNames.Metadata.LineType);
            s.SetValue(0, name);
            functionNames.Append(s);

            rfcMetadataGet.SetValue("DEEP", 'X');

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
            {
                RfcTrace.BeginPerformanceEntry("RFC_METADATA_GET lookup for function " + name);
            }

            try
            {
                // Performance trace entries separate the backend call from the processing of its
                // result.
                Execute(rfcMetadataGet);
            }
            finally
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                {
                    RfcTrace.EndPerformanceEntry();
                }
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
            {
                RfcTrace.BeginPerformanceEntry("processing results of RFC_METADATA_GET lookup for function " + name);
            }

            try
            {
                // Only the function slot is filled; the types it references are cached while its
                // parameters are built.
                ProcessRfcMetadataGetResult(rfcMetadataGet, new string[] { name }, null, null);
            }
            finally
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                {
                    RfcTrace.EndPerformanceEntry();
                }
            }

            IRfcTable functionErrors = rfcMetadataGet.GetTable("FUNC_ERRORS");
            int ep = MetadataLookupErrorRow(name, functionErrors);

            RfcFunctionMetadata fmd;
            if (functionMetadataCache.TryGetValue(name, out fmd))
            {
                if (ep >= 0 && RfcUtilities.IsTraceOn(RfcTracing.TRACE_INTERNAL_API))
                {
                    RfcTrace.WriteText("metadata for function {0} successfully retrieved, but the following error was reported: {1} -- {2}", new object[] {
                                                                                                                                         name,
                                                                                                                                         functionErrors[ep].GetString(1),
                                                                                                                                         functionErrors[ep].GetString(2)
                                                                                                                                     });
                }
                return fmd;
            }

            // For NO_RFC_FUNC the function is cached as empty metadata that is neither locked nor
            // given an Origin.
            if (ep >= 0 && functionErrors[ep].GetString(1) == "NO_RFC_FUNC")
            {
                return functionMetadataCache[name] = new RfcFunctionMetadata(name);
            }

            // The message includes EXCEPTION and EXCEPTION_TEXT of the FUNC_ERRORS row when there
            // is one.
            throw new RfcInvalidStateException("metadata for function " + name + " not available" + (ep >= 0 ? ": " + functionErrors[ep].GetString(1) + ": " + functionErrors[ep].GetString(2) : " although execution of RFC_METADATA_GET reported no error"));
        }

        /// <summary>
        /// Reads a function interface through RFC_GET_FUNCTION_INTERFACE and turns each PARAMS row
        /// into a parameter or an exception. Below 460, optional flags come from
        /// FUNCTION_IMPORT_INTERFACE; from 462, indirect types are checked with DDIF_FIELDINFO_GET;
        /// from 702, the BASXML flag is read. Referenced structures, tables and classes are
        /// resolved through the public getters, which share this call's lock and connection.
        /// </summary>
        private RfcFunctionMetadata LookupFunctionMetadataClassic(String name)
        {
            // RFC_GET_FUNCTION_INTERFACE
            RfcFunction get_function_interface = CreateRfcGetFunctionInterface(partnerReleaseNumber, true);
            get_function_interface.SetValue(0, name); // "FUNCNAME"

            if (unicodeEnabled)
            {
                // Field index 1 exists because CreateRfcGetFunctionInterface is always called with
                // true here, so the metadata always contains NONE_UNICODE_LENGTH; on non-Unicode
                // backends it is switched inactive instead.
                get_function_interface.SetValue(1, 'X'); // "NONE_UNICODE_LENGTH"
            }
            else
            {
                get_function_interface.SetParameterActive("NONE_UNICODE_LENGTH", false);
            }

            try
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                {
                    RfcTrace.BeginPerformanceEntry("classic lookup of function " + name);
                }

                try
                {
                    Execute(get_function_interface);
                    IRfcTable @params = get_function_interface["PARAMS"].GetTable();
                    IRfcTable import_parameter = null;
                    IRfcTable tables_parameter = null;

                    // Below 460 the PARAMS layout has no OPTIONAL field, so import and tables
                    // parameter listings are fetched separately.
                    if (partnerReleaseNumber < 460)
                    {
                        // FUNCTION_IMPORT_INTERFACE
                        RfcFunction import_iface = CreateFunctionImportInterface();
                        import_iface.SetValue(0, name); // "FUNCNAME"
                        Execute(import_iface);
                        import_parameter = import_iface.GetTable("IMPORT_PARAMETER");
                        tables_parameter = import_iface.GetTable("TABLES_PARAMETER");
                    }

                    RfcFunctionMetadata fmd = new RfcFunctionMetadata(name);
                    for (int i = 0; i < @params.RowCount; ++i)
                    {
                        @params.CurrentIndex = i;

                        char pc = @params.GetChar(0); // "PARAMCLASS"
                        String pn = @params.GetString(1); // "PARAMETER"
                        String tn = @params.GetString(2); // "TABNAME"
                        String fn = @params.GetString(3); // "FIELDNAME"
                        RfcDataType dt = RfcUtilities.AbapTypeToRfcDataType(@params.GetChar(4)); // "EXID"
                        String doc = @params.GetString(10); // "PARAMTEXT"

                        bool optional = false;
                        // Below 460 the optional flag is found by a case-insensitive name match in
                        // the import listing (field 4) or the tables listing (field 3); export,
                        // changing and exception parameters stay non-optional.
                        if (partnerReleaseNumber < 460)
                        {
                            IRfcTable listing = null;
                            int fi = -1;

                            if (pc == 'I')
                            {
                                listing = import_parameter;
                                fi = 4;
                            }
                            else if (pc == 'T')
                            {
                                listing = tables_parameter;
                                fi = 3;
                            }

                            if (listing != null)
                            {
                                for (int k = 0; k < listing.RowCount; ++k)
                                {
                                    listing.CurrentIndex = k;
                                    if (pn.Equals(listing.GetString(0), StringComparison.OrdinalIgnoreCase))
                                    { // "PARAMETER"
                                        optional = listing.GetChar(fi) == 'X'; // "OPTIONAL" or "TYPES"
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            optional = @params.GetChar(11) == 'X'; // "OPTIONAL";
                        }

                        // An empty PARAMTEXT becomes null documentation.
                        if (doc.Length == 0)
                        {
                            doc = null;
                        }

                        // When EXID gives no type, import, export and changing parameters derive
                        // it from the TABNAME string.
                        if (dt == RfcDataType.UNKNOWN)
                        {
                            if (pc == 'I' || pc == 'E' || pc == 'C')
                            {
                                dt = RfcUtilities.AbapTypeToRfcDataType(tn);
                            }
                        }

                        // From 462 every non-exception, non-tables parameter whose type is
                        // unknown, structure or table is checked against the dictionary.
                        if (partnerReleaseNumber >= 462 && pc != 'X' && pc != 'T')
                        { // exceptions don't have a type, and for tables it does not mean structure or table type
                            if (dt == RfcDataType.UNKNOWN || dt == RfcDataType.STRUCTURE || dt == RfcDataType.TABLE)
                            {
                                // DDIF_FIELDINFO_GET - for GET_TABLES_PARAMETER parameters RFC_GET_FUNCTION_INTERFACE may
                                // send strange type repn information, hence we consult DDIC for anything indirect -- 462 and up
                                RfcFunction fieldInfo = CreateDdifFieldinfoGet(partnerReleaseNumber);
                                fieldInfo.SetValue("TABNAME", tn);
                                fieldInfo.SetValue("ALL_TYPES", 'X');
                                fieldInfo.SetParameterActive("UCLEN", false);
                                fieldInfo.SetParameterActive("X030L_WA", false);
                                fieldInfo.SetParameterActive("LINES_DESCR", false);

                                // With a field name, LFIELDNAME selects the field. Its INTTYPE
                                // gives the type, and for complex types ROLLNAME becomes the type
                                // name.
                                if (fn.Length > 0)
                                {
                                    fieldInfo.SetValue("LFIELDNAME", fn);
                                    fieldInfo.SetParameterActive("DDOBJTYPE", false); // deactivate DDOBJTYPE since LFIELDNAME may not be used with DDOBJTYPE (import error)
                                    Execute(fieldInfo);

                                    IRfcStructure fieldInfoWA = fieldInfo.GetStructure("DFIES_WA");
                                    dt = RfcUtilities.AbapTypeToRfcDataType(fieldInfoWA.GetChar("INTTYPE"));
                                    if (dt == RfcDataType.STRUCTURE || dt == RfcDataType.TABLE)
                                    {
                                        tn = fieldInfoWA.GetString("ROLLNAME");
                                    }
                                }
                                else if (dt == RfcDataType.UNKNOWN || dt == RfcDataType.STRUCTURE)
                                {
                                    fieldInfo.SetParameterActive("LFIELDNAME", false);
                                    fieldInfo.SetParameterActive("DFIES_WA", false);
                                    Execute(fieldInfo);

                                    if (fieldInfo.GetString("DDOBJTYPE").Equals("TTYP", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dt = RfcDataType.TABLE;
                                    }
                                    else
                                    {
                                        dt = RfcDataType.STRUCTURE;
                                    }
                                }
                            }
                        }

                        if (pc == 'I' || pc == 'E' || pc == 'C')
                        {
                            // An import, export or changing parameter whose type is still unknown
                            // is treated as a structure.
                            if (dt == RfcDataType.UNKNOWN)
                            {
                                dt = RfcDataType.STRUCTURE; // parameter object RfcParameterMetadata.TYP was empty
                            }
                            RfcDirection pmdDir = RfcParameterMetadata.CharToRfcDirection(pc);
                            RfcParameterMetadata pmd = null;

                            switch (dt)
                            {
                                // Example: a structure parameter typed ZS calls
                                // GetStructureMetadata("ZS"), which re-enters the lock, reuses the
                                // connection and caches ZS.
                                case RfcDataType.STRUCTURE:
                                    pmd = new RfcParameterMetadata(pn, GetStructureMetadata(tn), pmdDir, optional);
                                    break;
                                case RfcDataType.TABLE:
                                    pmd = new RfcParameterMetadata(pn, GetTableMetadata(tn), pmdDir, optional);
                                    break;
                                case RfcDataType.CLASS:
                                    pmd = new RfcParameterMetadata(pn, GetAbapObjectMetadata(tn), pmdDir, optional);
                                    break;
                                case RfcDataType.BCD:
                                    // BCD uses INTLENGTH (field 7) for both lengths and DECIMALS
                                    // (field 8).
                                    int len = @params.GetInt(7);
                                    pmd = new RfcParameterMetadata(pn, RfcDataType.BCD, len, len, @params.GetInt(8), pmdDir, optional);
                                    break;
                                default:
                                    pmd = new RfcParameterMetadata(pn, dt, @params.GetInt(7), pmdDir, optional);
                                    break;
                            }

                            // Export parameters take no default; DEFAULT (field 9) is kept only
                            // when it is not empty.
                            if (pc != 'E')
                            {
                                String dv = @params.GetString(9); // "DEFAULT"
                                if (dv.Length > 0)
                                {
                                    pmd.DefaultValue = dv;
                                }
                            }

                            pmd.Documentation = doc; // "PARAMTEXT"
                            fmd.AddParameter(pmd);
                        }
                        else if (pc == 'T')
                        {
                            RfcTableMetadata tmd = null;
                            if (partnerReleaseNumber < 460)
                            {
                                // Below 460 a tables parameter without TABNAME takes its type from
                                // TYP (field 4) of the TABLES_PARAMETER row and is looked up as a
                                // table; with TABNAME, that name is a structure used as anonymous
                                // table.
                                if (String.IsNullOrEmpty(tn))
                                {
                                    for (int k = 0; k < tables_parameter.RowCount; ++k)
                                    {
                                        tables_parameter.CurrentIndex = k;
                                        if (pn.Equals(tables_parameter.GetString(0), StringComparison.OrdinalIgnoreCase))
                                        {
                                            tn = tables_parameter.GetString(4); // "TYP"
                                            break;
                                        }
                                    }
                                    // A tables parameter whose type cannot be determined at all
                                    // throws, and the catch below wraps it.
                                    if (String.IsNullOrEmpty(tn))
                                    {
                                        throw new RfcInvalidStateException("TABLES parameter " + pn + " defined by unknown table type");
                                    }
                                    tmd = GetTableMetadata(tn);
                                }
                                else
                                {
                                    tmd = GetStructureMetadata(tn).AnonymousTableMetadata;
                                }
                            }
                            else
                            {
                                // From 460 a cached structure wins, then a cached table; otherwise
                                // the combined lookup decides, which reaches the classic record
                                // route because this method runs only after UseRfcMetadataGet
                                // returned false.
                                RfcStructureMetadata smd;
                                if (structureMetadataCache.TryGetValue(tn, out smd))
                                {
                                    tmd = smd.AnonymousTableMetadata;
                                }
                                else if (!tableMetadataCache.TryGetValue(tn, out tmd))
                                {
                                    IRfcTypeMetadata nmd = LookupRecordMetadata(tn, RecordType.StructureOrTable);
                                    // A structure result is turned into its anonymous table.
                                    tmd = nmd is RfcStructureMetadata ? ((RfcStructureMetadata)nmd).AnonymousTableMetadata : (RfcTableMetadata)nmd;
                                }
                            }
                            RfcParameterMetadata pm = new RfcParameterMetadata(pn, tmd, RfcDirection.TABLES, optional);
                            pm.Documentation = doc;
                            fmd.AddParameter(pm);
                        }
                        else if (pc == 'X')
                        {
                            fmd.AddAbapException(new RfcAbapExceptionMetadata(pn, doc));
                        }
                    } // params.RowCount

                    // From 702 the interface call also returns REMOTE_BASXML_SUPPORTED.
                    if (partnerReleaseNumber >= 702)
                    {
                        fmd.BasXmlEnabled = get_function_interface.GetChar("REMOTE_BASXML_SUPPORTED") == 'X';
                    }

                    // The function is cached, then given its Origin and locked.
                    functionMetadataCache[fmd.Name] = fmd;
                    fmd.Origin = destination;
                    fmd.Lock();
                    return fmd;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_PERFORMANCE))
                    {
                        RfcTrace.EndPerformanceEntry();
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including those of nested type lookups, is wrapped with the
                // function and destination names.
                throw new RfcInvalidStateException("Lookup of function " + name.ToUpper() + " metadata failed for destination " + destination.Name, e);
            }
        }

        /// <summary>
        /// Reads class metadata through SEO_GET_CLIF_REMOTE, including inherited elements: parent
        /// classes, implemented interfaces and the attributes whose VISIBILITY is 2. Attribute
        /// types that are structures, tables or classes are resolved through the public getters.
        /// Needs release 720 or higher, returns null without destination, and removes its cache
        /// entry again on failure.
        /// </summary>
        private RfcAbapObjectMetadata LookupAbapObjectMetadata(String name)
        {
            if (destination == null)
            {
                return null;
            }

            if (partnerReleaseNumber < 720)
            {
                throw new RfcInvalidStateException("ABAP object metadata lookup: unsupported backend version: " + Convert.ToString(partnerReleaseNumber));
            }

            // SEO_GET_CLIF_REMOTE
            RfcFunction getClifRemote = CreateSeoGetClifRemote();
            // Field 0 is CLASS_KEY and field 1 is INCLUDE_INHERITED_ELEMENTS, in the order built
            // by CreateSeoGetClifRemote.
            getClifRemote.SetValue(0, name); // "CLASS_KEY"
            getClifRemote.SetValue(1, 'X'); // "INCLUDE_INHERITED_ELEMENTS"

            RfcAbapObjectMetadata amd = null;

            try
            {
                Execute(getClifRemote);
                amd = new RfcAbapObjectMetadata(name);
                // The class is cached before its attributes are read, so an attribute typed with
                // the same class resolves to this instance through GetAbapObjectMetadata instead
                // of starting another lookup.
                abapObjectMetadataCache[amd.Name] = amd;

                IRfcTable table = getClifRemote.GetTable("PARENT_CLASSES");
                for (int i = 0; i < table.RowCount; ++i)
                {
                    table.CurrentIndex = i;
                    amd.AddParentClass(table.GetString("CLSNAME"));
                }

                table = getClifRemote.GetTable("IMPLEMENTED_INTERFACES");
                for (int i = 0; i < table.RowCount; ++i)
                {
                    table.CurrentIndex = i;
                    amd.AddImplementedInterface(table.GetString("CLSNAME"));
                }

                table = getClifRemote.GetTable("ATTRIBUTES");
                for (int i = 0; i < table.RowCount; ++i)
                {
                    table.CurrentIndex = i;
                    // Only attributes with VISIBILITY 2 become attributes of the metadata; all
                    // other rows are skipped.
                    if (table.GetChar("VISIBILITY") == '2')
                    {
                        RfcDataType dt = RfcUtilities.AbapTypeToRfcDataType(table.GetChar("DATA_TYPE"));
                        String tname = table.GetString("TYPE_NAME");
                        RfcAttributeMetadata attrMd = null;
                        switch (dt)
                        {
                            case RfcDataType.STRUCTURE:
                                attrMd = new RfcAttributeMetadata(table.GetString("ATTRIBUTE_NAME"),
                                                                  GetStructureMetadata(tname),
                                                                  RfcAttributeMetadata.CharToAttributeKind(table.GetChar("ATTRIBUTE_KIND")),
                                                                  table.GetString("CLIF_NAME")
                                                                 );
                                break;
                            case RfcDataType.TABLE:
                                attrMd = new RfcAttributeMetadata(table.GetString("ATTRIBUTE_NAME"),
                                                                  GetTableMetadata(tname),
                                                                  RfcAttributeMetadata.CharToAttributeKind(table.GetChar("ATTRIBUTE_KIND")),
                                                                  table.GetString("CLIF_NAME")
                                                                 );
                                break;
                            case RfcDataType.CLASS:
                                attrMd = new RfcAttributeMetadata(table.GetString("ATTRIBUTE_NAME"),
                                                                  GetAbapObjectMetadata(tname),
                                                                  RfcAttributeMetadata.CharToAttributeKind(table.GetChar("ATTRIBUTE_KIND")),
                                                                  table.GetString("CLIF_NAME")
                                                                 );
                                break;
                            case RfcDataType.BCD:
                                // BCD attributes use LENGTH for both lengths, plus DECIMALS.
                                int len = table.GetInt("LENGTH");
                                attrMd = new RfcAttributeMetadata(table.GetString("ATTRIBUTE_NAME"),
                                                                  RfcDataType.BCD,
                                                                  len,
                                                                  len,
                                                                  table.GetInt("DECIMALS"),
                                                                  RfcAttributeMetadata.CharToAttributeKind(table.GetChar("ATTRIBUTE_KIND")),
                                                                  table.GetString("CLIF_NAME")
                                                                 );
                                break;
                            default:
                                attrMd = new RfcAttributeMetadata(table.GetString("ATTRIBUTE_NAME"),
                                                                  dt,
                                                                  table.GetInt("LENGTH"),
                                                                  RfcAttributeMetadata.CharToAttributeKind(table.GetChar("ATTRIBUTE_KIND")),
                                                                  table.GetString("CLIF_NAME")
                                                                 );
                                break;
                        }
                        // READ_ONLY X marks a read-only attribute; DEFAULT_VALUE and DESCRIPTION
                        // are copied as they are, empty strings included.
                        attrMd.ReadOnly = table.GetChar("READ_ONLY") == 'X';
                        attrMd.DefaultValue = table.GetString("DEFAULT_VALUE");
                        attrMd.Documentation = table.GetString("DESCRIPTION");
                        amd.AddAttribute(attrMd);
                    }
                }

                amd.Origin = destination;
                amd.Lock();
                return amd;
            }
            catch (Exception e)
            {
                // The partly filled class is removed, so a later call starts again instead of
                // finding it.
                if (amd != null)
                {
                    abapObjectMetadataCache.Remove(amd.Name);
                }
                throw new RfcInvalidStateException("Lookup of ABAP object " + name.ToUpper() + " metadata failed for destination " + destination.Name, e);
            }
        }

        /// <summary>
        /// Lazily built helper metadata, shared by all repositories. The interface and field-info
        /// helpers are kept once per release range, because their layouts differ by release.
        /// </summary>
        private static RfcFunctionMetadata seoGetClifRemoteMetadata = null;
        private static RfcFunctionMetadata rfcGetFunctionInterfaceMetadata_lt460 = null;
        private static RfcFunctionMetadata rfcGetFunctionInterfaceMetadata_ge460lt702 = null;
        private static RfcFunctionMetadata rfcGetFunctionInterfaceMetadata_ge702 = null;
        private static RfcFunctionMetadata functionImportInterfaceMetadata = null;
        private static RfcFunctionMetadata ddifFieldinfoGetMetadata_lt462 = null;
        private static RfcFunctionMetadata ddifFieldinfoGetMetadata_ge462lt500 = null;
        private static RfcFunctionMetadata ddifFieldinfoGetMetadata_ge500 = null;

        /// <summary>
        /// Builds the interface of RFC_METADATA_GET once under classMutex and returns a new
        /// function object on every call, so concurrent lookups do not share parameter values. The
        /// field order of PARAMETERS, DATATYPESCONT, INDIRECTTYPES, FUNC_ERRORS and DD_ERRORS fixes
        /// the column indices that ProcessRfcMetadataGetResult and the type helpers read.
        /// </summary>
        private static RfcFunction CreateRfcMetadataGet()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
            }
            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }

                try
                {
                    // Built only once; later calls skip the whole block.
                    if (rfcMetadataGetMetadata == null)
                    {
                        rfcMetadataGetMetadata = new RfcFunctionMetadata(RFC_METADATA_GET_NAME);

                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("DEEP", RfcDataType.CHAR, 1, RfcDirection.IMPORT, true));
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("LANGUAGE", RfcDataType.CHAR, 1, RfcDirection.IMPORT, true));
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("GET_CLIENT_DEP_FIELDS", RfcDataType.CHAR, 1, RfcDirection.IMPORT, true));
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("GET_TIMESTAMPS", RfcDataType.CHAR, 1, RfcDirection.IMPORT, true));

                        RfcStructureMetadata s = new RfcStructureMetadata("RFCFUNCTIONNAME");
                        s.AddField(new RfcFieldMetadata("FUNCTIONNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("BASXML_SUPPORTED", RfcDataType.CHAR, 1, 30, 2, 60));
                        s.AddField(new RfcFieldMetadata("UDAT", RfcDataType.DATE, 31, 62));
                        s.AddField(new RfcFieldMetadata("UTIME", RfcDataType.TIME, 39, 78));
                        s.SetTotalLength(45, 90);
                        // FUNCTIONNAMES carries the requested function names and returns
                        // BASXML_SUPPORTED per function.
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("FUNCTIONNAMES", new RfcTableMetadata("RFCFUNCTIONNAMES", s), RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RFC_MD_DDIC_NAME");
                        s.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.SetTotalLength(60, 120);
                        // DATATYPES and KNOWN_DATATYPES share one table metadata instance.
                        RfcTableMetadata tn = new RfcTableMetadata("RFC_MD_DDIC_NAMES", s);
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("DATATYPES", tn, RfcDirection.TABLES, false));
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("KNOWN_DATATYPES", tn, RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RFC_METADATA_PARAMS");
                        s.AddField(new RfcFieldMetadata("FUNCNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("PARAMCLASS", RfcDataType.CHAR, 1, 32, 2, 60));
                        s.AddField(new RfcFieldMetadata("PARAMETER", RfcDataType.CHAR, 30, 33, 60, 62));
                        s.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 63, 60, 122));
                        s.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 93, 60, 182));
                        s.AddField(new RfcFieldMetadata("EXID", RfcDataType.CHAR, 1, 123, 2, 242));
                        s.AddField(new RfcFieldMetadata("POSITION", RfcDataType.INT4, 124, 244));
                        s.AddField(new RfcFieldMetadata("OFFSET", RfcDataType.INT4, 128, 248));
                        s.AddField(new RfcFieldMetadata("INTLENGTH", RfcDataType.INT4, 132, 252));
                        s.AddField(new RfcFieldMetadata("DECIMALS", RfcDataType.INT4, 136, 256));
                        s.AddField(new RfcFieldMetadata("DEFAULT", RfcDataType.CHAR, 21, 140, 42, 260));
                        s.AddField(new RfcFieldMetadata("PARAMTEXT", RfcDataType.CHAR, 79, 161, 158, 302));
                        s.AddField(new RfcFieldMetadata("OPTIONAL", RfcDataType.CHAR, 1, 240, 2, 460));
                        s.SetTotalLength(244, 464);
                        // PARAMETERS order: FUNCNAME 0, PARAMCLASS 1, PARAMETER 2, TABNAME 3,
                        // FIELDNAME 4, EXID 5, INTLENGTH 8, DECIMALS 9, DEFAULT 10, PARAMTEXT 11,
                        // OPTIONAL 12.
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("PARAMETERS", new RfcTableMetadata(s), RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RFC_METADATA_DDIC");
                        s.AddField(new RfcFieldMetadata("TYPENAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.AddField(new RfcFieldMetadata("COMPTYPE", RfcDataType.CHAR, 1, 60, 2, 120));
                        s.AddField(new RfcFieldMetadata("FIELDTYPE", RfcDataType.CHAR, 30, 61, 60, 122));
                        s.AddField(new RfcFieldMetadata("DATATYPE", RfcDataType.CHAR, 4, 91, 8, 182));
                        s.AddField(new RfcFieldMetadata("TABLENGTH", RfcDataType.NUM, 6, 95, 12, 190));
                        s.AddField(new RfcFieldMetadata("TABLENGTH_UC", RfcDataType.NUM, 6, 101, 12, 202));
                        s.AddField(new RfcFieldMetadata("DESCRIPTION", RfcDataType.CHAR, 60, 107, 120, 214));
                        s.AddField(new RfcFieldMetadata("DECIMALS", RfcDataType.NUM, 6, 167, 12, 334));
                        s.AddField(new RfcFieldMetadata("INTTYPE", RfcDataType.CHAR, 1, 173, 2, 346));
                        s.AddField(new RfcFieldMetadata("OFFSET", RfcDataType.NUM, 6, 174, 12, 348));
                        s.AddField(new RfcFieldMetadata("OFFSET_UC", RfcDataType.NUM, 6, 180, 12, 360));
                        s.AddField(new RfcFieldMetadata("INTLEN", RfcDataType.NUM, 6, 186, 12, 372));
                        s.AddField(new RfcFieldMetadata("INTLEN_UC", RfcDataType.NUM, 6, 192, 12, 384));
                        s.AddField(new RfcFieldMetadata("TIMESTAMP", RfcDataType.CHAR, 14, 198, 28, 396));
                        s.SetTotalLength(212, 424);
                        // DATATYPESCONT order: TYPENAME 0, FIELDNAME 1, FIELDTYPE 3, TABLENGTH 5,
                        // TABLENGTH_UC 6, DESCRIPTION 7, DECIMALS 8, INTTYPE 9, OFFSET 10,
                        // OFFSET_UC 11, INTLEN 12, INTLEN_UC 13.
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("DATATYPESCONT", new RfcTableMetadata(s), RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RFC_METADATA_DDIC_INDIRECT");
                        s.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.AddField(new RfcFieldMetadata("FIELDTYPE", RfcDataType.CHAR, 30, 60, 60, 120));
                        s.SetTotalLength(90, 180);
                        // INDIRECTTYPES rows are read by ResolveType: TABNAME, FIELDNAME and the
                        // FIELDTYPE they stand for.
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("INDIRECTTYPES", new RfcTableMetadata(s), RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RFC_FUNC_ERROR");
                        s.AddField(new RfcFieldMetadata("FUNCNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("EXCEPTION", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.AddField(new RfcFieldMetadata("EXCEPTION_TEXT", RfcDataType.CHAR, 255, 60, 510, 120));
                        s.SetTotalLength(315, 630);
                        // Both error tables are declared optional, unlike the other tables
                        // parameters.
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("FUNC_ERRORS", new RfcTableMetadata(s), RfcDirection.TABLES, true));

                        s = new RfcStructureMetadata("RFC_DD_ERROR");
                        s.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.AddField(new RfcFieldMetadata("EXCEPTION", RfcDataType.CHAR, 30, 60, 60, 120));
                        s.AddField(new RfcFieldMetadata("EXCEPTION_TEXT", RfcDataType.CHAR, 255, 90, 510, 180));
                        s.SetTotalLength(345, 690);
                        rfcMetadataGetMetadata.AddParameter(new RfcParameterMetadata("DD_ERRORS", new RfcTableMetadata(s), RfcDirection.TABLES, true));

                        rfcMetadataGetMetadata.AddAbapException(new RfcAbapExceptionMetadata("INVALID_MODE", (String)null));
                        rfcMetadataGetMetadata.AddAbapException(new RfcAbapExceptionMetadata("INTERNAL_ERROR", (String)null));
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            // Each call returns a new function over the shared metadata.
            return new RfcFunction(rfcMetadataGetMetadata);
        }

        /// <summary>
        /// Builds the interface of SEO_GET_CLIF_REMOTE once under classMutex and returns a new
        /// function per call. Its ATTRIBUTES layout supplies the field names
        /// LookupAbapObjectMetadata reads, and it declares the ABAP exception CLASS_NOT_FOUND.
        /// </summary>
        private static RfcFunction CreateSeoGetClifRemote()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
            }
            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }

                try
                {
                    if (seoGetClifRemoteMetadata == null)
                    {
                        seoGetClifRemoteMetadata = new RfcFunctionMetadata("SEO_GET_CLIF_REMOTE");

                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("CLASS_KEY", RfcDataType.CHAR, 30, 60, RfcDirection.IMPORT, false));
                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("INCLUDE_INHERITED_ELEMENTS", RfcDataType.CHAR, 1, 2, RfcDirection.IMPORT, false));

                        RfcStructureMetadata s = new RfcStructureMetadata("SEOCLSKEY");
                        s.AddField(new RfcFieldMetadata("CLSNAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.SetTotalLength(30, 60);
                        RfcTableMetadata tn = new RfcTableMetadata("SEO_CLSKEYS", s);
                        // PARENT_CLASSES and IMPLEMENTED_INTERFACES share the one-field class key
                        // table.
                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("PARENT_CLASSES", tn, RfcDirection.EXPORT, false));
                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("IMPLEMENTED_INTERFACES", tn, RfcDirection.EXPORT, false));

                        s = new RfcStructureMetadata("SEO_ATTRIBUTE_REMOTE");
                        s.AddField(new RfcFieldMetadata("CLIF_NAME", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("ATTRIBUTE_NAME", RfcDataType.CHAR, 30, 30, 60, 60));
                        s.AddField(new RfcFieldMetadata("VISIBILITY", RfcDataType.NUM, 1, 60, 2, 120));
                        s.AddField(new RfcFieldMetadata("ATTRIBUTE_KIND", RfcDataType.NUM, 1, 61, 2, 122));
                        s.AddField(new RfcFieldMetadata("READ_ONLY", RfcDataType.CHAR, 1, 62, 2, 124));
                        s.AddField(new RfcFieldMetadata("RTTI_TYPE", RfcDataType.STRING, 8, 64, 8, 128));
                        s.AddField(new RfcFieldMetadata("DATA_TYPE", RfcDataType.CHAR, 1, 72, 2, 136));
                        s.AddField(new RfcFieldMetadata("TYPE_NAME", RfcDataType.STRING, 8, 76, 8, 140));
                        s.AddField(new RfcFieldMetadata("FIELD_NAME", RfcDataType.CHAR, 30, 84, 60, 148));
                        s.AddField(new RfcFieldMetadata("LENGTH", RfcDataType.INT4, 116, 208));
                        s.AddField(new RfcFieldMetadata("DECIMALS", RfcDataType.INT4, 120, 212));
                        s.AddField(new RfcFieldMetadata("DEFAULT_VALUE", RfcDataType.CHAR, 132, 124, 264, 216));
                        s.AddField(new RfcFieldMetadata("DESCRIPTION", RfcDataType.CHAR, 60, 256, 120, 480));
                        s.SetTotalLength(316, 600);
                        tn = new RfcTableMetadata("SEO_ATTRIBUTES_REMOTE", s);
                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("ATTRIBUTES", tn, RfcDirection.EXPORT, false));

                        s = new RfcStructureMetadata("SEO_ANONYMOUS_ATTRIBUTE_REMOTE");
                        s.AddField(new RfcFieldMetadata("ANONYMOUS_TYPE_NAME", RfcDataType.STRING, 0, 0));
                        // Each anonymous attribute row nests a table of the same attribute layout
                        // for its child attributes.
                        s.AddField(new RfcFieldMetadata("CHILD_ATTRIBUTES", tn, 8, 8));
                        s.SetTotalLength(16, 16);
                        seoGetClifRemoteMetadata.AddParameter(new RfcParameterMetadata("ANONYMOUS_ATTRIBUTES", new RfcTableMetadata("SEO_ANONYMOUS_ATTRIBUTES_REMOT", s), RfcDirection.EXPORT, false));

                        seoGetClifRemoteMetadata.AddAbapException(new RfcAbapExceptionMetadata("CLASS_NOT_FOUND", "class not found"));
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            return new RfcFunction(seoGetClifRemoteMetadata);
        }

        /// <summary>
        /// Returns a new RFC_GET_FUNCTION_INTERFACE function for one of three release ranges: below
        /// 460, 460 to 701, and 702 or higher. Each range has its own lazily built metadata,
        /// created with the arguments of its first caller.
        /// </summary>
        private static RfcFunction CreateRfcGetFunctionInterface(int partnerReleaseNumber, bool unicodeEnabled)
        {
            if (partnerReleaseNumber < 460)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }
                lock (classMutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                    }

                    try
                    {
                        if (rfcGetFunctionInterfaceMetadata_lt460 == null)
                        {
                            rfcGetFunctionInterfaceMetadata_lt460 = CreateRfcGetFunctionInterfaceMetadata(partnerReleaseNumber, unicodeEnabled);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                return new RfcFunction(rfcGetFunctionInterfaceMetadata_lt460);
            }

            if (partnerReleaseNumber < 702)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }
                lock (classMutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                    }

                    try
                    {
                        if (rfcGetFunctionInterfaceMetadata_ge460lt702 == null)
                        {
                            rfcGetFunctionInterfaceMetadata_ge460lt702 = CreateRfcGetFunctionInterfaceMetadata(partnerReleaseNumber, unicodeEnabled);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                return new RfcFunction(rfcGetFunctionInterfaceMetadata_ge460lt702);
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
            }
            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }

                try
                {
                    if (rfcGetFunctionInterfaceMetadata_ge702 == null)
                    {
                        rfcGetFunctionInterfaceMetadata_ge702 = CreateRfcGetFunctionInterfaceMetadata(partnerReleaseNumber, unicodeEnabled);
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            return new RfcFunction(rfcGetFunctionInterfaceMetadata_ge702);
        }

        /// <summary>
        /// Builds the RFC_GET_FUNCTION_INTERFACE interface for a release. PARAMS gains an OPTIONAL
        /// field from 460 on, and REMOTE_BASXML_SUPPORTED is exported from 702 on.
        /// NONE_UNICODE_LENGTH is added only when unicodeEnabled is true.
        /// </summary>
        private static RfcFunctionMetadata CreateRfcGetFunctionInterfaceMetadata(int partnerReleaseNumber, bool unicodeEnabled)
        {
            // RFC_GET_FUNCTION_INTRF resp. RFC_GET_FUNCTION_INTERFACE
            RfcFunctionMetadata rgfi = new RfcFunctionMetadata("RFC_GET_FUNCTION_INTERFACE");

            rgfi.AddParameter(new RfcParameterMetadata("FUNCNAME", RfcDataType.CHAR, 30, 60, RfcDirection.IMPORT, false));
            if (unicodeEnabled)
            {
                rgfi.AddParameter(new RfcParameterMetadata("NONE_UNICODE_LENGTH", RfcDataType.CHAR, 1, 2, RfcDirection.IMPORT, false));
            }

            RfcStructureMetadata rfc_funint = new RfcStructureMetadata("RFC_FUNINT");
            rfc_funint.AddField(new RfcFieldMetadata("PARAMCLASS", RfcDataType.CHAR, 1, 0, 2, 0));
            rfc_funint.AddField(new RfcFieldMetadata("PARAMETER", RfcDataType.CHAR, 30, 1, 60, 2));
            rfc_funint.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 31, 60, 62));
            rfc_funint.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 61, 60, 122));
            rfc_funint.AddField(new RfcFieldMetadata("EXID", RfcDataType.CHAR, 1, 91, 2, 182));
            rfc_funint.AddField(new RfcFieldMetadata("POSITION", RfcDataType.INT4, 92, 184));
            rfc_funint.AddField(new RfcFieldMetadata("OFFSET", RfcDataType.INT4, 96, 188));
            rfc_funint.AddField(new RfcFieldMetadata("INTLENGTH", RfcDataType.INT4, 100, 192));
            rfc_funint.AddField(new RfcFieldMetadata("DECIMALS", RfcDataType.INT4, 104, 196));
            rfc_funint.AddField(new RfcFieldMetadata("DEFAULT", RfcDataType.CHAR, 21, 108, 42, 200));
            rfc_funint.AddField(new RfcFieldMetadata("PARAMTEXT", RfcDataType.CHAR, 79, 129, 158, 242));
            // The total length grows when OPTIONAL is appended, so each release range gets its own
            // layout.
            if (partnerReleaseNumber >= 460)
            {
                rfc_funint.AddField(new RfcFieldMetadata("OPTIONAL", RfcDataType.CHAR, 1, 208, 2, 400));
                rfc_funint.SetTotalLength(212, 404);
            }
            else
            {
                rfc_funint.SetTotalLength(208, 400);
            }

            rgfi.AddParameter(new RfcParameterMetadata("PARAMS", new RfcTableMetadata("RFC_FUNINT_TAB", rfc_funint), RfcDirection.TABLES, false));
            if (partnerReleaseNumber >= 702)
            {
                rgfi.AddParameter(new RfcParameterMetadata("REMOTE_BASXML_SUPPORTED", RfcDataType.CHAR, 1, 2, RfcDirection.EXPORT, false));
            }

            return rgfi;
        }

        /// <summary>
        /// Builds the FUNCTION_IMPORT_INTERFACE interface once under classMutex; it is used only
        /// for backends below 460, to read optional flags.
        /// </summary>
        private static RfcFunction CreateFunctionImportInterface()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
            }
            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }

                try
                {
                    if (functionImportInterfaceMetadata == null)
                    {
                        functionImportInterfaceMetadata = new RfcFunctionMetadata("FUNCTION_IMPORT_INTERFACE");

                        functionImportInterfaceMetadata.AddParameter(new RfcParameterMetadata("FUNCNAME", RfcDataType.CHAR, 30, 60, RfcDirection.IMPORT, false));

                        RfcStructureMetadata s = new RfcStructureMetadata("RSIMP");
                        s.AddField(new RfcFieldMetadata("PARAMETER", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("DBFIELD", RfcDataType.CHAR, 26, 30, 52, 60));
                        s.AddField(new RfcFieldMetadata("DEFAULT", RfcDataType.CHAR, 21, 56, 42, 112));
                        s.AddField(new RfcFieldMetadata("TYPES", RfcDataType.CHAR, 1, 77, 2, 154));
                        s.AddField(new RfcFieldMetadata("OPTIONAL", RfcDataType.CHAR, 1, 78, 2, 156));
                        s.AddField(new RfcFieldMetadata("REFERENCE", RfcDataType.CHAR, 1, 79, 2, 158));
                        s.AddField(new RfcFieldMetadata("CHANGING", RfcDataType.CHAR, 1, 80, 2, 160));
                        s.AddField(new RfcFieldMetadata("TYP", RfcDataType.CHAR, 132, 81, 264, 162));
                        s.AddField(new RfcFieldMetadata("CLASS", RfcDataType.CHAR, 1, 213, 2, 426));
                        s.AddField(new RfcFieldMetadata("REF_CLASS", RfcDataType.CHAR, 1, 214, 2, 428));
                        s.AddField(new RfcFieldMetadata("LINE_OF", RfcDataType.CHAR, 1, 215, 2, 430));
                        s.AddField(new RfcFieldMetadata("TABLE_OF", RfcDataType.CHAR, 1, 216, 2, 432));
                        s.SetTotalLength(217, 434);
                        functionImportInterfaceMetadata.AddParameter(new RfcParameterMetadata("IMPORT_PARAMETER", new RfcTableMetadata("RSIMP_TAB", s), RfcDirection.TABLES, false));

                        s = new RfcStructureMetadata("RSTBL");
                        s.AddField(new RfcFieldMetadata("PARAMETER", RfcDataType.CHAR, 30, 0, 60, 0));
                        s.AddField(new RfcFieldMetadata("DBSTRUCT", RfcDataType.CHAR, 26, 30, 52, 60));
                        s.AddField(new RfcFieldMetadata("TYPES", RfcDataType.CHAR, 1, 56, 2, 112));
                        s.AddField(new RfcFieldMetadata("OPTIONAL", RfcDataType.CHAR, 1, 57, 2, 114));
                        s.AddField(new RfcFieldMetadata("TYP", RfcDataType.CHAR, 132, 58, 264, 116));
                        s.AddField(new RfcFieldMetadata("CLASS", RfcDataType.CHAR, 1, 190, 2, 380));
                        s.AddField(new RfcFieldMetadata("REF_CLASS", RfcDataType.CHAR, 1, 191, 2, 382));
                        s.AddField(new RfcFieldMetadata("LINE_OF", RfcDataType.CHAR, 1, 192, 2, 384));
                        s.AddField(new RfcFieldMetadata("TABLE_OF", RfcDataType.CHAR, 1, 193, 2, 386));
                        s.SetTotalLength(194, 388);
                        functionImportInterfaceMetadata.AddParameter(new RfcParameterMetadata("TABLES_PARAMETER", new RfcTableMetadata("RSTBL_TAB", s), RfcDirection.TABLES, false));
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            return new RfcFunction(functionImportInterfaceMetadata);
        }

        /// <summary>
        /// Returns a new DDIF_FIELDINFO_GET function for one of three release ranges: below 462,
        /// 462 to 499, and 500 or higher. Each range caches its own metadata, because the DFIES and
        /// X030L layouts differ.
        /// </summary>
        private static RfcFunction CreateDdifFieldinfoGet(int partnerReleaseNumber)
        {
            if (partnerReleaseNumber < 462)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }
                lock (classMutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                    }

                    try
                    {
                        if (ddifFieldinfoGetMetadata_lt462 == null)
                        {
                            ddifFieldinfoGetMetadata_lt462 = CreateDdifFieldinfoGetMetadata(partnerReleaseNumber);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                return new RfcFunction(ddifFieldinfoGetMetadata_lt462);
            }

            if (partnerReleaseNumber < 500)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }
                lock (classMutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                    }

                    try
                    {
                        if (ddifFieldinfoGetMetadata_ge462lt500 == null)
                        {
                            ddifFieldinfoGetMetadata_ge462lt500 = CreateDdifFieldinfoGetMetadata(partnerReleaseNumber);
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
                return new RfcFunction(ddifFieldinfoGetMetadata_ge462lt500);
            }

            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), classMutex);
            }
            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), classMutex);
                }

                try
                {
                    if (ddifFieldinfoGetMetadata_ge500 == null)
                    {
                        ddifFieldinfoGetMetadata_ge500 = CreateDdifFieldinfoGetMetadata(partnerReleaseNumber);
                    }
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_REPOSITORY))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
            return new RfcFunction(ddifFieldinfoGetMetadata_ge500);
        }

        /// <summary>
        /// Builds the DDIF_FIELDINFO_GET interface for a release. DFIES gains COMPTYPE (42) and
        /// LFIELDNAME (43) from 462; X030L widens TABLEN and KEYLEN and adds COMPCNT and LEAFCNT
        /// from 500. FillStructureMetadata and the classic lookups read DFIES by these positions:
        /// FIELDNAME 1, OFFSET 4, ROLLNAME 6, INTLEN 9, DECIMALS 11, DATATYPE 12, INTTYPE 13,
        /// FIELDTEXT 27.
        /// </summary>
        private static RfcFunctionMetadata CreateDdifFieldinfoGetMetadata(int partnerReleaseNumber)
        {
            RfcFunctionMetadata ddifFieldinfoGet = new RfcFunctionMetadata("DDIF_FIELDINFO_GET");

            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("TABNAME", RfcDataType.CHAR, 30, 60, RfcDirection.IMPORT, false));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("ALL_TYPES", RfcDataType.CHAR, 1, 2, RfcDirection.IMPORT, true));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("LFIELDNAME", RfcDataType.CHAR, 132, 264, RfcDirection.IMPORT, true));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("UCLEN", RfcDataType.BYTE, 1, 1, RfcDirection.IMPORT, true));

            RfcStructureMetadata dfies = new RfcStructureMetadata("DFIES");
            dfies.AddField(new RfcFieldMetadata("TABNAME", RfcDataType.CHAR, 30, 0, 60, 0));
            dfies.AddField(new RfcFieldMetadata("FIELDNAME", RfcDataType.CHAR, 30, 30, 60, 60));
            dfies.AddField(new RfcFieldMetadata("LANGU", RfcDataType.CHAR, 1, 60, 2, 120));
            dfies.AddField(new RfcFieldMetadata("POSITION", RfcDataType.NUM, 4, 61, 8, 122));
            dfies.AddField(new RfcFieldMetadata("OFFSET", RfcDataType.NUM, 6, 65, 12, 130));
            dfies.AddField(new RfcFieldMetadata("DOMNAME", RfcDataType.CHAR, 30, 71, 60, 142));
            dfies.AddField(new RfcFieldMetadata("ROLLNAME", RfcDataType.CHAR, 30, 101, 60, 202));
            dfies.AddField(new RfcFieldMetadata("CHECKTABLE", RfcDataType.CHAR, 30, 131, 60, 262));
            dfies.AddField(new RfcFieldMetadata("LENG", RfcDataType.NUM, 6, 161, 12, 322));
            dfies.AddField(new RfcFieldMetadata("INTLEN", RfcDataType.NUM, 6, 167, 12, 334));
            dfies.AddField(new RfcFieldMetadata("OUTPUTLEN", RfcDataType.NUM, 6, 173, 12, 346));
            dfies.AddField(new RfcFieldMetadata("DECIMALS", RfcDataType.NUM, 6, 179, 12, 358));
            dfies.AddField(new RfcFieldMetadata("DATATYPE", RfcDataType.CHAR, 4, 185, 8, 370));
            dfies.AddField(new RfcFieldMetadata("INTTYPE", RfcDataType.CHAR, 1, 189, 2, 378));
            dfies.AddField(new RfcFieldMetadata("REFTABLE", RfcDataType.CHAR, 30, 190, 60, 380));
            dfies.AddField(new RfcFieldMetadata("REFFIELD", RfcDataType.CHAR, 30, 220, 60, 440));
            dfies.AddField(new RfcFieldMetadata("PRECFIELD", RfcDataType.CHAR, 30, 250, 60, 500));
            dfies.AddField(new RfcFieldMetadata("AUTHORID", RfcDataType.CHAR, 3, 280, 6, 560));
            dfies.AddField(new RfcFieldMetadata("MEMORYID", RfcDataType.CHAR, 20, 283, 40, 566));
            dfies.AddField(new RfcFieldMetadata("LOGFLAG", RfcDataType.CHAR, 1, 303, 2, 606));
            dfies.AddField(new RfcFieldMetadata("MASK", RfcDataType.CHAR, 20, 304, 40, 608));
            dfies.AddField(new RfcFieldMetadata("MASKLEN", RfcDataType.NUM, 4, 324, 8, 648));
            dfies.AddField(new RfcFieldMetadata("CONVEXIT", RfcDataType.CHAR, 5, 328, 10, 656));
            dfies.AddField(new RfcFieldMetadata("HEADLEN", RfcDataType.NUM, 2, 333, 4, 666));
            dfies.AddField(new RfcFieldMetadata("SCRLEN1", RfcDataType.NUM, 2, 335, 4, 670));
            dfies.AddField(new RfcFieldMetadata("SCRLEN2", RfcDataType.NUM, 2, 337, 4, 674));
            dfies.AddField(new RfcFieldMetadata("SCRLEN3", RfcDataType.NUM, 2, 339, 4, 678));
            dfies.AddField(new RfcFieldMetadata("FIELDTEXT", RfcDataType.CHAR, 60, 341, 120, 682));
            dfies.AddField(new RfcFieldMetadata("REPTEXT", RfcDataType.CHAR, 55, 401, 110, 802));
            dfies.AddField(new RfcFieldMetadata("SCRTEXT_S", RfcDataType.CHAR, 10, 456, 20, 912));
            dfies.AddField(new RfcFieldMetadata("SCRTEXT_M", RfcDataType.CHAR, 20, 466, 40, 932));
            dfies.AddField(new RfcFieldMetadata("SCRTEXT_L", RfcDataType.CHAR, 40, 486, 80, 972));
            dfies.AddField(new RfcFieldMetadata("KEYFLAG", RfcDataType.CHAR, 1, 526, 2, 1052));
            dfies.AddField(new RfcFieldMetadata("LOWERCASE", RfcDataType.CHAR, 1, 527, 2, 1054));
            dfies.AddField(new RfcFieldMetadata("MAC", RfcDataType.CHAR, 1, 528, 2, 1056));
            dfies.AddField(new RfcFieldMetadata("GENKEY", RfcDataType.CHAR, 1, 529, 2, 1058));
            dfies.AddField(new RfcFieldMetadata("NOFORKEY", RfcDataType.CHAR, 1, 530, 2, 1060));
            dfies.AddField(new RfcFieldMetadata("VALEXI", RfcDataType.CHAR, 1, 531, 2, 1062));
            dfies.AddField(new RfcFieldMetadata("NOAUTHCH", RfcDataType.CHAR, 1, 532, 2, 1064));
            dfies.AddField(new RfcFieldMetadata("SIGN", RfcDataType.CHAR, 1, 533, 2, 1066));
            dfies.AddField(new RfcFieldMetadata("DYNPFLD", RfcDataType.CHAR, 1, 534, 2, 1068));
            dfies.AddField(new RfcFieldMetadata("F4AVAILABL", RfcDataType.CHAR, 1, 535, 2, 1070));
            // Below 462 DFIES ends after F4AVAILABL; from 462 on, COMPTYPE and LFIELDNAME follow.
            if (partnerReleaseNumber < 462)
            {
                dfies.SetTotalLength(536, 1072);
            }
            else
            {
                dfies.AddField(new RfcFieldMetadata("COMPTYPE", RfcDataType.CHAR, 1, 536, 2, 1072));
                dfies.AddField(new RfcFieldMetadata("LFIELDNAME", RfcDataType.CHAR, 132, 537, 264, 1074));
                dfies.SetTotalLength(669, 1338);
            }

            RfcStructureMetadata x030l = new RfcStructureMetadata("X030L");
            x030l.AddField(new RfcFieldMetadata("TABNAME", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 30)));
            x030l.AddField(new RfcFieldMetadata("DBASE", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 1)));
            x030l.AddField(new RfcFieldMetadata("UUID", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 16)));
            x030l.AddField(new RfcFieldMetadata("CRSTAMP", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 14)));
            x030l.AddField(new RfcFieldMetadata("ABSTAMP", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 14)));
            x030l.AddField(new RfcFieldMetadata("DYSTAMP", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 14)));
            x030l.AddField(new RfcFieldMetadata("FLDCNT", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 2)));
            x030l.AddField(new RfcFieldMetadata("TABLEN", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, partnerReleaseNumber < 500 ? 2 : 4)));
            x030l.AddField(new RfcFieldMetadata("KEYCNT", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("KEYLEN", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, partnerReleaseNumber < 500 ? 1 : 2)));
            x030l.AddField(new RfcFieldMetadata("CLPOS", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("TABTYPE", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 1)));
            x030l.AddField(new RfcFieldMetadata("TABFORM", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 1)));
            x030l.AddField(new RfcFieldMetadata("REFNAME", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 30)));
            x030l.AddField(new RfcFieldMetadata("FLAGBYTE", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("EXROUT", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("FLAG3", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("FLAG4", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("FLAG5", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("FLAG6", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("BUFSTATE", RfcScalarMetadata.GetScalarMetadata(RfcDataType.CHAR, 1)));
            x030l.AddField(new RfcFieldMetadata("BUFPARM", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 2)));
            x030l.AddField(new RfcFieldMetadata("ALIGN", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("POINTERLG", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            x030l.AddField(new RfcFieldMetadata("UNICODELG", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 1)));
            if (partnerReleaseNumber >= 500)
            {
                x030l.AddField(new RfcFieldMetadata("COMPCNT", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 2)));
                x030l.AddField(new RfcFieldMetadata("LEAFCNT", RfcScalarMetadata.GetScalarMetadata(RfcDataType.BYTE, 2)));
            }
            // The X030L total lengths are computed from its fields, because the field widths
            // depend on the release.
            x030l.SetTotalLength(x030l.DetermineTotalNucLength(), x030l.DetermineTotalUcLength());

            RfcStructureMetadata ddtypedesc = new RfcStructureMetadata("DDTYPEDESC");
            ddtypedesc.AddField(new RfcFieldMetadata("TYPENAME", RfcDataType.CHAR, 30, 0, 60, 0));
            ddtypedesc.AddField(new RfcFieldMetadata("TYPEKIND", RfcDataType.CHAR, 4, 30, 8, 60));
            // LINES_DESCR rows carry TYPENAME, TYPEKIND and a nested FIELDS table of DFIES rows;
            // the classic lookups read them at positions 0, 1 and 2.
            ddtypedesc.AddField(new RfcFieldMetadata("FIELDS", new RfcTableMetadata("DDFIELDS", dfies), 40, 72));
            ddtypedesc.SetTotalLength(48, 80);

            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("DFIES_WA", dfies, RfcDirection.EXPORT, false));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("X030L_WA", x030l, RfcDirection.EXPORT, false));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("DDOBJTYPE", RfcDataType.CHAR, 31, 62, RfcDirection.EXPORT, false));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("LINES_DESCR", new RfcTableMetadata("DDTYPELIST", ddtypedesc), RfcDirection.EXPORT, false));
            ddifFieldinfoGet.AddParameter(new RfcParameterMetadata("DFIES_TAB", new RfcTableMetadata("DFIES_TAB", dfies), RfcDirection.TABLES, false));

            return ddifFieldinfoGet;
        }

        /// <summary>
        /// Fills smd from a flattened DFIES list in which nested components follow their parent
        /// row. A STRU component with COMPTYPE S opens a nested structure and pushes the parent.
        /// The nested structure is finished and popped once a row's LFIELDNAME no longer starts
        /// with the current prefix. Table components are built from LINES_DESCR, and everything
        /// else becomes a scalar field. Example rows ID, ADDR, ADDR-CITY, ADDR-ZIP, AMOUNT: ADDR
        /// opens a nested structure, the next two rows fill it, and AMOUNT closes it and goes into
        /// the outer structure.
        /// </summary>
        private void FillStructureMetadata(RfcStructureMetadata smd, IRfcTable dfiesTab, IRfcTable dfiesTabUc, IRfcTable linesDescr, IRfcTable linesDescrUc)
        {
            RfcStructureStack structStack = new RfcStructureStack(8);

            try
            {
                for (int i = 0; i < dfiesTab.RowCount; ++i)
                {
                    dfiesTab.CurrentIndex = i;
                    // The Unicode table, when present, is kept on the same row index, assuming
                    // both calls returned the rows in the same order.
                    if (dfiesTabUc != null)
                    {
                        dfiesTabUc.CurrentIndex = i;
                    }
                    if (structStack.FieldName != null)
                    {
                        String lfieldName = dfiesTab.GetString(43);
                        // Rows inside a nested structure that was already locked, because it came
                        // from the cache, are skipped; its fields are not added again.
                        if (lfieldName.StartsWith(structStack.FieldName))
                        {
                            if (smd.Locked)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Finishes every nested level the row has left: lock, adjust offsets,
                            // set the total lengths, and pop back to the parent. Example: leaving
                            // ADDR-CITY- for AMOUNT finishes the inner levels until the prefix is
                            // null.
                            do
                            {
                                smd.Lock();
                                smd.AdjustOffsets();
                                smd.SetTotalLength(smd.NucLength, smd.UcLength);
                                smd = structStack.Pop();
                            }
                            while (structStack.FieldName != null && !lfieldName.StartsWith(structStack.FieldName));
                        }
                    }

                    // INTTYPE (13) gives the type. When it is unknown, DATATYPE (12) values STRU
                    // and TTYP mark a structure or a table.
                    RfcDataType dataType = RfcUtilities.AbapTypeToRfcDataType(dfiesTab.GetChar(13));
                    if (dataType == RfcDataType.UNKNOWN)
                    {
                        String intType = dfiesTab.GetString(12);
                        if ("STRU".Equals(intType))
                        {
                            dataType = RfcDataType.STRUCTURE;
                        }
                        else if ("TTYP".Equals(intType))
                        {
                            dataType = RfcDataType.TABLE;
                        }
                    }

                    RfcFieldMetadata fmd = null;
                    String fname = dfiesTab.GetString(1);
                    if (fname == null)
                    {
                        fname = String.Empty;
                    }

                    if (dataType == RfcDataType.TABLE || dataType == RfcDataType.STRUCTURE)
                    {
                        // COMPTYPE (42) separates nested structures (S) from table types (L or T);
                        // ROLLNAME (6) names the type.
                        char typeKind = dfiesTab.GetChar(42);
                        var typeName = dfiesTab.GetString(6);

                        if (typeKind == 'S')
                        {
                            RfcStructureMetadata x;
                            // An existing cached structure is locked, so its rows below are
                            // skipped; a new one is cached as a placeholder and filled by the
                            // following rows.
                            structureMetadataCache.TryGetValue(typeName, out x);
                            if (x == null)
                            {
                                x = new RfcStructureMetadata(typeName);
                                x.Origin = destination;
                                structureMetadataCache[typeName] = x;
                            }
                            else
                            {
                                x.Lock();
                            }
                            // The component field gets the DFIES OFFSET from both sides, or 0 when
                            // there is no Unicode table.
                            fmd = new RfcFieldMetadata(fname, x, dfiesTab.GetInt(4), dfiesTabUc != null ? dfiesTabUc.GetInt(4) : 0);
                            if (!String.IsNullOrEmpty(fname))
                            {
                                fmd.Documentation = dfiesTab.GetString(27);
                            }

                            smd.AddField(fmd);
                            // The parent is pushed after the field has been added, because Push
                            // takes the parent's last field name as the new path component.
                            structStack.Push(smd);
                            smd = x;
                        }
                        else if (typeKind == 'L' || typeKind == 'T')
                        {
                            RfcTableMetadata x;
                            // A cached table type is reused as it is. Otherwise it has to be
                            // described in LINES_DESCR as TTYP with exactly one FIELDS row.
                            tableMetadataCache.TryGetValue(typeName, out x);
                            if (x == null)
                            {
                                if (String.IsNullOrEmpty(typeName))
                                {
                                    throw new RfcInvalidStateException("Lookup of nested structure encountered table component without roll name");
                                }
                                else if (linesDescr == null)
                                {
                                    throw new RfcInvalidStateException("Missing LINES_DESCR");
                                }
                                int indx = IndexOfTypeName(typeName, linesDescr);
                                if (indx < 0)
                                {
                                    throw new RfcInvalidStateException("Could not find table type (rollname) " + typeName + " in LINES_DESCR");
                                }
                                if (!"TTYP".Equals(linesDescr.GetString(1)))
                                {
                                    throw new RfcInvalidStateException("Expected TTYP, but encountered " + linesDescr.GetString(1));
                                }
                                if (linesDescrUc != null)
                                {
                                    linesDescrUc.CurrentIndex = indx;
                                }
                                IRfcTable fieldsTab = linesDescr.GetTable(2);
                                IRfcTable fieldsTabUc = linesDescrUc == null ? null : linesDescrUc.GetTable(2, false);
                                if (fieldsTab.RowCount != 1)
                                {
                                    throw new RfcInvalidStateException("TTYP must not be defined through DFIES_TAB with " + Convert.ToString(fieldsTab.RowCount) + " entries");
                                }
                                // The element row's ROLLNAME is looked up in LINES_DESCR. When it
                                // is not there, the line type is built anonymously from the
                                // element row.
                                int typIndx = IndexOfTypeName(fieldsTab.GetString(6), linesDescr);
                                if (typIndx < 0)
                                {
                                    x = CreateTableMetadata(typeName, null, fieldsTab, fieldsTabUc, linesDescr, linesDescrUc);
                                }
                                else
                                {
                                    if (linesDescrUc != null)
                                    {
                                        linesDescrUc.CurrentIndex = typIndx;
                                    }
                                    // A structured element type takes its fields from its own
                                    // LINES_DESCR entry and becomes a named line type.
                                    if ("STRU".Equals(linesDescr.GetString(1)))
                                    {   // NW 4.62 and since can handle INCLUDESTRUCTURE -- no fieldsTab(Uc)
                                        fieldsTab = linesDescr.GetTable(2);
                                        fieldsTabUc = linesDescrUc == null ? null : linesDescrUc.GetTable(2, false);
                                    }
                                    x = CreateTableMetadata(typeName, linesDescr.GetString(0), fieldsTab, fieldsTabUc, linesDescr, linesDescrUc);
                                }
                            }
                            fmd = new RfcFieldMetadata(fname, x, dfiesTab.GetInt(4), dfiesTabUc != null ? dfiesTabUc.GetInt(4) : 0);
                            if (!String.IsNullOrEmpty(fname))
                            {
                                fmd.Documentation = dfiesTab.GetString(27);
                            }

                            smd.AddField(fmd);
                        }
                        else
                        {
                            throw new RfcInvalidStateException("Lookup of nested structure encountered inconsistency: " + dataType.ToString() + " used in conjunction with component type '" + Convert.ToString(typeKind) + "'");
                        }
                    }
                    else
                    {
                        int len = dfiesTab.GetInt(9);

                        // BCD fields carry INTLEN for both lengths and DECIMALS (11).
                        if (dataType == RfcDataType.BCD)
                        { // do not disregard this, it will lead to wrong offsets in any structure containing such a field
                            fmd = new RfcFieldMetadata(fname, RfcDataType.BCD, len, dfiesTab.GetInt(4), len, dfiesTabUc != null ? dfiesTabUc.GetInt(4) : 0, dfiesTab.GetInt(11));
                        }
                        else if (dfiesTabUc == null)
                        {
                            fmd = new RfcFieldMetadata(fname, RfcScalarMetadata.GetScalarMetadata(dataType, len), dfiesTab.GetInt(4), 0);
                        }
                        else
                        {
                            // With a Unicode table the field gets the Unicode INTLEN and OFFSET
                            // from it.
                            fmd = new RfcFieldMetadata(fname, RfcScalarMetadata.GetScalarMetadata(dataType, len, dfiesTabUc.GetInt(9)), dfiesTab.GetInt(4), dfiesTabUc.GetInt(4));
                        }

                        // Unnamed fields get no documentation; named ones get FIELDTEXT (27).
                        if (!String.IsNullOrEmpty(fmd.Name))
                        {
                            fmd.Documentation = dfiesTab.GetString(27);
                        }

                        smd.AddField(fmd);
                    }
                }

                // Finishes the innermost open structure and then every structure still on the
                // stack, ending with the outermost one.
                smd.Lock();
                smd.AdjustOffsets();
                smd.SetTotalLength(smd.NucLength, smd.UcLength);
                while (structStack.Count > 0)
                {
                    smd = structStack.Pop();
                    smd.Lock();
                    smd.AdjustOffsets();
                    smd.SetTotalLength(smd.NucLength, smd.UcLength);
                }

            }
            catch (Exception e)
            {
                // On failure the unlocked nested placeholders are removed from the cache while
                // popping. After the loop smd is the outermost structure, which names the error
                // and which the caller removes itself.
                while (structStack.Count > 0)
                {
                    if (!smd.Locked)
                    {
                        structureMetadataCache.Remove(smd.Name);
                    }
                    smd = structStack.Pop();
                }
                throw new RfcInvalidStateException("Filling structure " + smd.Name + " failed", e);
            }
        }

        /// <summary>
        /// Creates a table, caches it before the line type is built so that nested references find
        /// it, and uses an anonymous line structure when no line type name is given or the current
        /// LINES_DESCR row is TTYP. Otherwise the named line type comes from the cache or is
        /// filled. On failure the table and any unlocked line structure are removed from the caches
        /// again.
        /// </summary>
        private RfcTableMetadata CreateTableMetadata(String tabName, String lineTypeName, IRfcTable fieldsNuc, IRfcTable fieldsUc, IRfcTable linesDescr, IRfcTable linesDescrUc)
        {
            RfcTableMetadata tmd = new RfcTableMetadata(tabName);
            tmd.Origin = destination;
            tableMetadataCache[tabName] = tmd;

            RfcStructureMetadata smd = null;
            try
            {
                // The TTYP test reads the LINES_DESCR row the caller left current, so the caller's
                // positioning decides between anonymous and named line types.
                if (lineTypeName == null || (linesDescr != null && "TTYP".Equals(linesDescr.GetString(1))))
                {
                    smd = new RfcStructureMetadata(String.Empty); // anonymous
                    smd.Origin = destination;
                    FillStructureMetadata(smd, fieldsNuc, fieldsUc, linesDescr, linesDescrUc);
                }
                else
                {
                    // An already cached line structure is reused without refilling it.
                    structureMetadataCache.TryGetValue(lineTypeName, out smd);
                    if (smd == null)
                    {
                        smd = new RfcStructureMetadata(lineTypeName);
                        smd.Origin = destination;
                        structureMetadataCache[lineTypeName] = smd;
                        FillStructureMetadata(smd, fieldsNuc, fieldsUc, linesDescr, linesDescrUc);
                    }
                }

                tmd.LineType = smd;
                tmd.Lock();
                return tmd;
            }
            catch (Exception e)
            {
                if (smd != null && !smd.Locked)
                {
                    structureMetadataCache.Remove(smd.Name);
                }
                if (tmd != null)
                {
                    tableMetadataCache.Remove(tabName);
                }
                throw new RfcInvalidStateException("Creating table " + tabName + " failed", e);
            }
        }

        /// <summary>
        /// Returns the row index whose TYPENAME equals typeName, or -1 for no match or an empty
        /// name. It leaves linesDescr positioned on the match, and callers read that row right
        /// after.
        /// </summary>
        private int IndexOfTypeName(String typeName, IRfcTable linesDescr)
        {
            if (typeName != null && typeName.Length > 0)
            {
                for (int i = 0; i < linesDescr.RowCount; ++i)
                {
                    linesDescr.CurrentIndex = i;
                    if (typeName.Equals(linesDescr.GetString(0)))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Three-state choice of lookup route: Unknown means not yet decided, and UseRfcMetadataGet
        /// probes; SwitchedOff selects the classic route; SwitchedOn selects RFC_METADATA_GET.
        /// </summary>
        internal enum RfcMetadataGetStatus
        {
            Unknown,
            SwitchedOff,
            SwitchedOn
        }
    }
}
