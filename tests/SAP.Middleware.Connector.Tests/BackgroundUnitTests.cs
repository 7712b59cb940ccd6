using System;
using System.Collections.Generic;
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// bgRFC units played back by a server of this library, shipped as BGRFC_DEST_SHIP by the backend
    /// stand-in, which plays the ABAP system's side of a unit.
    /// </summary>
    public class BackgroundUnitTests
    {
        /// <summary>
        /// Static because the server functions are static methods; every handler call and server
        /// function appends here.
        /// </summary>
        private static readonly List<string> log = new List<string>();
        /// <summary>
        /// Written by Z_FIRST so the test can check that the unit ID, queues, user and sending time
        /// reached the server.
        /// </summary>
        private static string seenContext;
        /// <summary>
        /// Makes Z_SECOND throw to drive the rollback path; it is shared static state, so it is
        /// reset in finally.
        /// </summary>
        private static bool failSecond;

        private sealed class UnitHandler : IUnitIDHandler
        {
            /// <summary>
            /// Once Commit has run, CheckUnitID returns false, and a second shipment of the same
            /// unit then logs only Check.
            /// </summary>
            internal bool Done;
            public bool CheckUnitID(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Check"); return !Done; }
            public void Commit(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Commit"); Done = true; }
            public void Rollback(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Rollback"); }
            public void ConfirmUnitID(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Confirm " + uid); }
            /// <summary>
            /// Always answers IN_PROCESS, which the first test reads back through the destination.
            /// </summary>
            public RfcUnitState GetUnitState(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("State"); return RfcUnitState.IN_PROCESS; }
        }

        [RfcServerFunction(Name = "Z_FIRST")]
        private static void First(RfcServerContext ctx, IRfcFunction f)
        {
            log.Add("Z_FIRST " + f.GetInt("X"));
            // The queue names are joined with commas and the sending time uses the sortable "s"
            // format, e.g. 2024-01-31T10:11:12.
            seenContext = ctx.UnitID + " " + string.Join(",", ctx.QueueNames) + " " + ctx.UnitAttributes.User + " " + ctx.UnitAttributes.SendingDateTime.ToString("s");
        }

        [RfcServerFunction(Name = "Z_SECOND")]
        private static void Second(RfcServerContext ctx, IRfcFunction f)
        {
            log.Add("Z_SECOND " + f.GetTable("T").RowCount);
            // The caller receives this as RfcAbapMessageException with the same text, and the unit
            // is rolled back.
            if (failSecond) throw new Exception("second failed");
        }

        [RfcServerFunction(Name = "Z_STANDIN_POST")]
        private static void Post(RfcServerContext ctx, IRfcFunction f)
        {
            log.Add("Z_STANDIN_POST " + f.GetString("DOCUMENT"));
        }

        [Fact]
        public void UnitRunsEachCallOnceAndIsConfirmed()
        {
            var unit = new RfcUnitID(RfcUnitType.QUEUED);
            // Ship returns null when shipping succeeded, after running the callback on the same
            // destination.
            Assert.Null(Ship(new UnitHandler(), unit, dest =>
            {
                Assert.Equal(RfcUnitState.IN_PROCESS, dest.GetUnitState(unit));
                dest.ConfirmUnitID(unit);
            }));
            // Z_SECOND's table spans several DATA rows.
            Assert.Equal(new[] { "Check", "Z_FIRST 42", "Z_SECOND 300", "Commit", "State", "Confirm " + unit }, log);
            Assert.Equal(unit + " Q1,Q2 ALICE 2024-01-31T10:11:12", seenContext);
        }

        [Fact]
        public void FailingCallRollsBack()
        {
            failSecond = true;
            try
            {
                // No callback is given here, and the error comes back as the return value instead
                // of being thrown.
                var e = Ship(new UnitHandler(), new RfcUnitID(RfcUnitType.TRANSACTIONAL));
                Assert.IsType<RfcAbapMessageException>(e);
                Assert.Equal("second failed", e.Message);
                // Both calls ran before the failure; Rollback replaces Commit, and no state or
                // confirm follows.
                Assert.Equal(new[] { "Check", "Z_FIRST 42", "Z_SECOND 300", "Rollback" }, log);
            }
            finally
            {
                failSecond = false;
            }
        }

        /// <summary>
        /// The backend's ship command against a server of one's own whose metadata comes from the
        /// backend: the unit runs once, and a server without a unit handler refuses it.
        /// </summary>
        [Fact]
        public void BackendShipsPostingsOnceAndServerWithoutHandlerRefuses()
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                string repositoryDestination = BackendMetadataTests.Destination(backend).Name;
                using (var lb = new Loopback(p => p["REPOSITORY_DESTINATION"] = repositoryDestination, null, typeof(BackgroundUnitTests)))
                {
                    log.Clear();
                    lb.Server.UnitIDHandler = new UnitHandler();
                    var unit = new RfcUnitID(RfcUnitType.TRANSACTIONAL);
                    // The shipping result names the unit by its UUID as 32 upper-case hex digits.
                    string id = unit.Uuid.ToString("N").ToUpperInvariant();
                    Assert.Equal("unit " + id + " shipped", UnitSender.ShipPostings("127.0.0.1", lb.Port, unit, new string[0], new[] { "D-1", "D-2" }));
                    // Shipping the same unit again still reports it as shipped, but the log gains
                    // only a second Check.
                    Assert.Equal("unit " + id + " shipped", UnitSender.ShipPostings("127.0.0.1", lb.Port, unit, new string[0], new[] { "D-1", "D-2" }));
                    Assert.Equal(new[] { "Check", "Z_STANDIN_POST D-1", "Z_STANDIN_POST D-2", "Commit", "Check" }, log);

                    log.Clear();
                    // With no unit handler, the server refuses the unit before running anything,
                    // so the log stays empty.
                    lb.Server.UnitIDHandler = null;
                    string refused = UnitSender.ShipPostings("127.0.0.1", lb.Port, new RfcUnitID(RfcUnitType.QUEUED), new[] { "Q1" }, new[] { "D-3" });
                    Assert.StartsWith("unit ", refused);
                    Assert.Contains(" failed: UnitIDHandler is not set on RfcServer", refused);
                    Assert.Empty(log);
                }
            }
        }

        /// <summary>
        /// Ships Z_FIRST and Z_SECOND as one unit to a fresh server with the given unit handler, then
        /// runs <paramref name="after"/> on the destination; returns the error of the shipping call.
        /// </summary>
        private static Exception Ship(IUnitIDHandler handler, RfcUnitID unit, Action<RfcDestination> after = null)
        {
            log.Clear();
            var first = new RfcFunctionMetadata("Z_FIRST");
            first.AddParameter(new RfcParameterMetadata("X", RfcDataType.INT4, RfcDirection.IMPORT, false));
            first.Lock();
            var line = new RfcStructureMetadata("ZLINE");
            // The single field is 32 long non-Unicode and 64 in Unicode, and SetTotalLength gives
            // the line the same totals.
            line.AddField(new RfcFieldMetadata("C", RfcDataType.CHAR, 32, 0, 64, 0));
            line.SetTotalLength(32, 64);
            line.Lock();
            var second = new RfcFunctionMetadata("Z_SECOND");
            second.AddParameter(new RfcParameterMetadata("T", new RfcTableMetadata("ZTAB", line), RfcDirection.TABLES, false));
            second.Lock();
            var repository = new RfcCustomRepository("BGUNIT");
            repository.AddFunctionMetadata(first);
            repository.AddFunctionMetadata(second);

            using (var lb = new Loopback(repository, typeof(BackgroundUnitTests)))
            {
                lb.Server.UnitIDHandler = handler;
                var dest = lb.Destination();

                var a = first.CreateFunction();
                a.SetValue("X", 42);
                var b = second.CreateFunction();
                var t = b.GetTable("T");
                t.Append(300);
                // A GUID in N format is 32 hex digits, exactly the width of C.
                for (int i = 0; i < 300; i++) t[i].SetValue("C", Guid.NewGuid().ToString("N"));

                try
                {
                    // The user, sending time and queues given here are what Z_FIRST records in
                    // seenContext.
                    UnitSender.Ship(dest, unit, "ALICE", new DateTime(2024, 1, 31, 10, 11, 12), new[] { "Q1", "Q2" }, a, b);
                }
                catch (Exception e)
                {
                    // The error is returned, not thrown, so callers can assert its type and the
                    // log afterwards.
                    return e;
                }
                // The callback runs while the loopback server is still up.
                after?.Invoke(dest);
                return null;
            }
        }
    }
}
