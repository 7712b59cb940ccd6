// Stand-in for the ABAP backend (a host these machines lack): the backend's repository, its start and
// the record of the transactions it receives.
using System;
using System.Collections.Generic;
using System.Reflection;
using SAP.Middleware.Connector;

namespace Backend
{
    /// <summary>
    /// Stand-in for the ABAP backend: an RfcServer of this library on a WebSocket port (no TLS) that
    /// serves the backend functions the library calls by itself and a few functions of its own. Every
    /// answer is computed from the request and from the stand-in's own repository.
    /// </summary>
    public sealed class BackendStandIn : IDisposable
    {
        /// <summary>The release the library's own server announces; the interfaces below are those of this release.</summary>
        private const int Release = 720;

        /// <summary>The system ID the stand-in gives of itself (SAP GUI attach, units it ships).</summary>
        internal const string SystemId = "STB";

        private static readonly Dictionary<RfcServer, BackendStandIn> running = new Dictionary<RfcServer, BackendStandIn>();

        private readonly List<string> log = new List<string>();

        public int Port { get; }

        /// <summary>Whether the stand-in lacks RFC_METADATA_GET, so that clients take the older metadata path.</summary>
        public bool WithoutMetadataGet { get; }

        public RfcCustomRepository Repository { get; }

        public RfcServer Server { get; private set; }

        /// <summary>Where each record line is written as it is made, if anywhere.</summary>
        internal System.IO.TextWriter Echo;

        internal BackendStandIn(int port, bool withoutMetadataGet)
        {
            Port = port;
            WithoutMetadataGet = withoutMetadataGet;
            Repository = new RfcCustomRepository("BACKEND_STANDIN_" + port);
            AddSystemInterfaces();
            AddOwnFunctions();
        }

        /// <summary>
        /// Starts the stand-in on the given port. With <paramref name="withoutMetadataGet"/> it has no
        /// RFC_METADATA_GET, and RFC_FUNCTION_SEARCH reports that function as missing.
        /// </summary>
        public static BackendStandIn Start(int port, bool withoutMetadataGet = false)
        {
            var standIn = new BackendStandIn(port, withoutMetadataGet);
            var parameters = new RfcConfigParameters
            {
                { "NAME", "BACKEND_STANDIN_" + port },
                { "WSPORT", port.ToString() },
                { "USE_TLS", "0" },
                { "MAX_CONNECTION_COUNT", "32" },
            };
            var handlers = new List<Type> { typeof(MetadataFunctions), typeof(OwnFunctions), typeof(SessionFunctions) };
            if (!withoutMetadataGet)
            {
                handlers.Add(typeof(MetadataGetFunction));
            }
            standIn.Server = RfcServerManager.GetServer(parameters, handlers.ToArray(), standIn.Repository);
            var units = new UnitHandler(standIn);
            standIn.Server.TransactionIDHandler = units;
            standIn.Server.UnitIDHandler = units;
            lock (running)
            {
                running[standIn.Server] = standIn;
            }
            standIn.Server.Start();
            return standIn;
        }

        /// <summary>
        /// What the stand-in has seen of transactions and units, in order: the calls of its
        /// ITransactionIDHandler and IUnitIDHandler ("CheckTransactionID TID", "Commit TID",
        /// "GetUnitState UUID", ...) and the postings of Z_STANDIN_POST ("Z_STANDIN_POST TID DOCUMENT [QUEUES]").
        /// </summary>
        public string[] Log
        {
            get { lock (log) return log.ToArray(); }
        }

        public void ClearLog()
        {
            lock (log) log.Clear();
        }

        internal void Record(string entry)
        {
            lock (log) log.Add(entry);
            Echo?.WriteLine(entry);
        }

        internal static BackendStandIn Of(RfcServerContext ctx)
        {
            lock (running) return running[ctx.Server];
        }

        internal RfcFunctionMetadata Function(string name)
        {
            return Repository.CachedFunctionMetadata.Find(f => f.Name == name);
        }

        /// <summary>A structure or a table type of the repository, or null.</summary>
        internal object Type(string name)
        {
            return (object)Repository.CachedTableMetadata.Find(t => t.Name == name)
                ?? Repository.CachedStructureMetadata.Find(s => s.Name == name);
        }

        internal RfcAbapObjectMetadata Class(string name)
        {
            return Repository.CachedAbapObjectMetadata.Find(c => c.Name == name);
        }

        public void Dispose()
        {
            Server.Shutdown(true);
            lock (running)
            {
                running.Remove(Server);
            }
        }

        /// <summary>
        /// The interfaces of the backend's own function modules are those the library sends, taken
        /// from the library so that both sides lay out the same bytes; their answers are the
        /// stand-in's.
        /// </summary>
        private void AddSystemInterfaces()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            Func<string, object[], object> library = (method, args) =>
                typeof(RfcRepository).GetMethod(method, flags).Invoke(Repository, args);

            var interfaces = new List<RfcFunctionMetadata>
            {
                (RfcFunctionMetadata)library("CreateRfcFunctionSearchMetadata", null),
                (RfcFunctionMetadata)library("CreateRfcGetFunctionInterfaceMetadata", new object[] { Release, true }),
                (RfcFunctionMetadata)library("CreateDdifFieldinfoGetMetadata", new object[] { Release }),
                ((IRfcFunction)library("CreateSeoGetClifRemote", null)).Metadata,
                (RfcFunctionMetadata)typeof(RfcDestination).GetField("fmApiCreateTID", flags).GetValue(null),
                (RfcFunctionMetadata)typeof(RfcConnection).GetField("systemPrepareAttachGuiMetadata", flags).GetValue(null),
                (RfcFunctionMetadata)typeof(RfcConnection).GetField("systemFinishAttachGuiMetadata", flags).GetValue(null),
                new RfcFunctionMetadata("SYSTEM_INVISIBLE_GUI"),
            };
            if (!WithoutMetadataGet)
            {
                interfaces.Add(((IRfcFunction)library("CreateRfcMetadataGet", null)).Metadata);
            }
            foreach (RfcFunctionMetadata fmd in interfaces)
            {
                Repository.AddFunctionMetadata(fmd);
            }
        }

        private void AddOwnFunctions()
        {
            RfcStructureMetadata header = Structure("ZSTANDIN_HEADER",
                Char("ORDER_ID", RfcDataType.NUM, 10),
                Char("CUSTOMER", RfcDataType.CHAR, 30),
                Fixed("ORDER_DATE", RfcDataType.DATE));
            RfcStructureMetadata item = Structure("ZSTANDIN_ITEM",
                Char("MATERIAL", RfcDataType.CHAR, 18),
                Fixed("QUANTITY", RfcDataType.INT4),
                Bcd("PRICE", 6, 2),
                Bcd("LINE_AMOUNT", 8, 2));
            RfcTableMetadata items = new RfcTableMetadata("ZSTANDIN_ITEMS", item);
            RfcStructureMetadata totals = Structure("ZSTANDIN_TOTALS",
                new RfcFieldMetadata("HEADER", header, 0, 0),
                Fixed("ITEM_COUNT", RfcDataType.INT4),
                Fixed("QUANTITY", RfcDataType.INT4),
                Bcd("AMOUNT", 8, 2));
            RfcStructureMetadata stats = Structure("ZSTANDIN_STATS",
                Fixed("ORDERS", RfcDataType.INT4),
                Bcd("AMOUNT", 8, 2));

            Function("Z_STANDIN_SCALARS", null,
                Scalar("NUMBER1", RfcDataType.INT4, RfcDirection.IMPORT),
                Scalar("NUMBER2", RfcDataType.INT4, RfcDirection.IMPORT),
                Text("TEXT", 20, RfcDirection.IMPORT),
                Scalar("DAY", RfcDataType.DATE, RfcDirection.IMPORT),
                Scalar("SUM", RfcDataType.INT4, RfcDirection.EXPORT),
                Scalar("UPPER", RfcDataType.STRING, RfcDirection.EXPORT),
                Scalar("NEXT_DAY", RfcDataType.DATE, RfcDirection.EXPORT),
                Scalar("COUNTER", RfcDataType.INT4, RfcDirection.CHANGING));
            Function("Z_STANDIN_ORDER", new[] { new RfcAbapExceptionMetadata("NO_ITEMS", "The order has no items") },
                new RfcParameterMetadata("HEADER", header, RfcDirection.IMPORT, false),
                new RfcParameterMetadata("DISCOUNT", RfcDataType.INT4, RfcDirection.IMPORT, true) { DefaultValue = "0" },
                new RfcParameterMetadata("STATS", stats, RfcDirection.CHANGING, true),
                new RfcParameterMetadata("TOTALS", totals, RfcDirection.EXPORT, false),
                new RfcParameterMetadata("SUMMARY", items, RfcDirection.EXPORT, false),
                new RfcParameterMetadata("ITEMS", items, RfcDirection.TABLES, false));
            Function("Z_STANDIN_DIVIDE", new[] { new RfcAbapExceptionMetadata("DIVISION_BY_ZERO", "Division by zero") },
                Scalar("DIVIDEND", RfcDataType.INT4, RfcDirection.IMPORT),
                Scalar("DIVISOR", RfcDataType.INT4, RfcDirection.IMPORT),
                Scalar("QUOTIENT", RfcDataType.INT4, RfcDirection.EXPORT),
                Scalar("REMAINDER", RfcDataType.INT4, RfcDirection.EXPORT));
            Function("Z_STANDIN_CHECK_QUANTITY", null,
                Text("MATERIAL", 18, RfcDirection.IMPORT),
                Text("PLANT", 4, RfcDirection.IMPORT),
                Scalar("QUANTITY", RfcDataType.INT4, RfcDirection.IMPORT),
                Text("CHECKED", 1, RfcDirection.EXPORT));

            RfcAbapObjectMetadata limit = new RfcAbapObjectMetadata("ZCX_STANDIN_LIMIT");
            limit.AddParentClass("CX_STATIC_CHECK");
            limit.AddParentClass("CX_ROOT");
            limit.AddImplementedInterface("IF_MESSAGE");
            limit.AddAttribute(new RfcAttributeMetadata("VALUE", RfcDataType.INT4, RfcAttributeKind.INSTANCE, "ZCX_STANDIN_LIMIT") { ReadOnly = true });
            limit.AddAttribute(new RfcAttributeMetadata("LIMIT", RfcDataType.INT4, RfcAttributeKind.INSTANCE, "ZCX_STANDIN_LIMIT") { ReadOnly = true });
            limit.AddAttribute(new RfcAttributeMetadata("TEXT", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_ROOT"));
            Repository.AddAbapObjectMetadata(limit);
            Function("Z_STANDIN_LIMIT", null,
                Scalar("VALUE", RfcDataType.INT4, RfcDirection.IMPORT),
                Scalar("LIMIT", RfcDataType.INT4, RfcDirection.IMPORT),
                Scalar("HEADROOM", RfcDataType.INT4, RfcDirection.EXPORT));
            Function("Z_STANDIN_COUNTER", null,
                Scalar("COUNT", RfcDataType.INT4, RfcDirection.EXPORT));
            Function("Z_STANDIN_POST", null,
                Text("DOCUMENT", 20, RfcDirection.IMPORT));
        }

        private void Function(string name, RfcAbapExceptionMetadata[] exceptions, params RfcParameterMetadata[] parameters)
        {
            var fmd = new RfcFunctionMetadata(name);
            foreach (RfcParameterMetadata p in parameters)
            {
                fmd.AddParameter(p);
            }
            foreach (RfcAbapExceptionMetadata e in exceptions ?? new RfcAbapExceptionMetadata[0])
            {
                fmd.AddAbapException(e);
            }
            Repository.AddFunctionMetadata(fmd);
        }

        /// <summary>Lays the fields out one after another and fixes the total lengths.</summary>
        private static RfcStructureMetadata Structure(string name, params RfcFieldMetadata[] fields)
        {
            var smd = new RfcStructureMetadata(name);
            foreach (RfcFieldMetadata f in fields)
            {
                smd.AddField(f);
            }
            smd.SetTotalLength(smd.NucLength, smd.UcLength);
            return smd;
        }

        private static RfcFieldMetadata Char(string name, RfcDataType type, int length)
        {
            return new RfcFieldMetadata(name, type, length, 0, 2 * length, 0);
        }

        private static RfcFieldMetadata Fixed(string name, RfcDataType type)
        {
            return new RfcFieldMetadata(name, type, 0, 0);
        }

        private static RfcFieldMetadata Bcd(string name, int length, int decimals)
        {
            return new RfcFieldMetadata(name, RfcDataType.BCD, length, 0, length, 0, decimals);
        }

        private static RfcParameterMetadata Scalar(string name, RfcDataType type, RfcDirection direction)
        {
            return new RfcParameterMetadata(name, type, direction, false);
        }

        private static RfcParameterMetadata Text(string name, int length, RfcDirection direction)
        {
            return new RfcParameterMetadata(name, RfcDataType.CHAR, length, direction, false);
        }

        /// <summary>
        /// Executes a TID or a unit once: one that was committed is not executed again until it is
        /// confirmed (a TID is then forgotten, a unit is CONFIRMED). Records every call.
        /// </summary>
        internal sealed class UnitHandler : ITransactionIDHandler, IUnitIDHandler
        {
            private readonly BackendStandIn standIn;
            private readonly Dictionary<string, RfcUnitState> states = new Dictionary<string, RfcUnitState>();

            internal UnitHandler(BackendStandIn standIn)
            {
                this.standIn = standIn;
            }

            /// <summary>Records the call and returns the old state; NOT_FOUND keeps the state, null forgets it.</summary>
            private RfcUnitState Set(string call, string id, RfcUnitState? state)
            {
                standIn.Record(call + " " + id);
                lock (states)
                {
                    RfcUnitState old;
                    if (!states.TryGetValue(id, out old))
                    {
                        old = RfcUnitState.NOT_FOUND;
                    }
                    if (state == null)
                    {
                        states.Remove(id);
                    }
                    else if (state != RfcUnitState.NOT_FOUND)
                    {
                        states[id] = state.Value;
                    }
                    return old;
                }
            }

            public bool CheckTransactionID(RfcServerContextInfo ctx, RfcTID tid)
            {
                return Set("CheckTransactionID", tid.TID, RfcUnitState.NOT_FOUND) != RfcUnitState.COMMITTED;
            }

            public void Commit(RfcServerContextInfo ctx, RfcTID tid)
            {
                Set("Commit", tid.TID, RfcUnitState.COMMITTED);
            }

            public void Rollback(RfcServerContextInfo ctx, RfcTID tid)
            {
                Set("Rollback", tid.TID, RfcUnitState.ROLLED_BACK);
            }

            public void ConfirmTransactionID(RfcServerContextInfo ctx, RfcTID tid)
            {
                Set("ConfirmTransactionID", tid.TID, null);
            }

            public bool CheckUnitID(RfcServerContextInfo ctx, RfcUnitID uid)
            {
                RfcUnitState state = Set("CheckUnitID", Id(uid), RfcUnitState.NOT_FOUND);
                return state != RfcUnitState.COMMITTED && state != RfcUnitState.CONFIRMED;
            }

            public void Commit(RfcServerContextInfo ctx, RfcUnitID uid)
            {
                Set("Commit", Id(uid), RfcUnitState.COMMITTED);
            }

            public void Rollback(RfcServerContextInfo ctx, RfcUnitID uid)
            {
                Set("Rollback", Id(uid), RfcUnitState.ROLLED_BACK);
            }

            public void ConfirmUnitID(RfcServerContextInfo ctx, RfcUnitID uid)
            {
                Set("ConfirmUnitID", Id(uid), RfcUnitState.CONFIRMED);
            }

            public RfcUnitState GetUnitState(RfcServerContextInfo ctx, RfcUnitID uid)
            {
                return Set("GetUnitState", Id(uid), RfcUnitState.NOT_FOUND);
            }

            internal static string Id(RfcUnitID uid)
            {
                return uid.Uuid.ToString("N").ToUpperInvariant();
            }
        }
    }
}
