using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// bgRFC units played back by a server of this library. The library has no client side that
    /// sends a unit, so the test plays the backend: it records the calls with RfcTransaction's DATA
    /// writer and ships them as BGRFC_DEST_SHIP.
    /// </summary>
    public class BackgroundUnitTests
    {
        private static readonly List<string> log = new List<string>();
        private static string seenContext;
        private static bool failSecond;

        private sealed class UnitHandler : IUnitIDHandler
        {
            internal bool Done;
            public bool CheckUnitID(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Check"); return !Done; }
            public void Commit(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Commit"); }
            public void Rollback(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Rollback"); }
            public void ConfirmUnitID(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("Confirm " + uid); }
            public RfcUnitState GetUnitState(RfcServerContextInfo ctx, RfcUnitID uid) { log.Add("State"); return RfcUnitState.IN_PROCESS; }
        }

        [RfcServerFunction(Name = "Z_FIRST")]
        private static void First(RfcServerContext ctx, IRfcFunction f)
        {
            log.Add("Z_FIRST " + f.GetInt("X"));
            seenContext = ctx.UnitID + " " + string.Join(",", ctx.QueueNames) + " " + ctx.UnitAttributes.User + " " + ctx.UnitAttributes.SendingDateTime.ToString("s");
        }

        [RfcServerFunction(Name = "Z_SECOND")]
        private static void Second(RfcServerContext ctx, IRfcFunction f)
        {
            log.Add("Z_SECOND " + f.GetTable("T").RowCount);
            if (failSecond) throw new Exception("second failed");
        }

        [Fact]
        public void UnitRunsEachCallOnceAndIsConfirmed()
        {
            var unit = new RfcUnitID(RfcUnitType.QUEUED);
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
        public void FailingCallRollsBackAndServerWithoutHandlerRefuses()
        {
            failSecond = true;
            try
            {
                var e = Ship(new UnitHandler(), new RfcUnitID(RfcUnitType.TRANSACTIONAL));
                Assert.IsType<RfcAbapMessageException>(e);
                Assert.Equal("second failed", e.Message);
                Assert.Equal(new[] { "Check", "Z_FIRST 42", "Z_SECOND 300", "Rollback" }, log);
            }
            finally
            {
                failSecond = false;
            }

            var refused = Ship(null, new RfcUnitID(RfcUnitType.TRANSACTIONAL));
            Assert.IsType<RfcAbapMessageException>(refused);
            Assert.StartsWith("UnitIDHandler is not set on RfcServer", refused.Message);
            Assert.Empty(log);
        }

        [Fact]
        public void UnitAlreadyDoneIsNotExecutedAgain()
        {
            Assert.Null(Ship(new UnitHandler { Done = true }, new RfcUnitID(RfcUnitType.TRANSACTIONAL)));
            Assert.Equal(new[] { "Check" }, log);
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
                for (int i = 0; i < 300; i++) t[i].SetValue("C", Guid.NewGuid().ToString("N"));

                var ship = new RfcFunction(RfcBackgroundUnit.fmBGRfcDestShip);
                ship.SetValue("UNIT_ID", unit.Uuid.ToString("N"));
                ship.SetValue("UNIT_KIND", (int)unit.UnitType);
                var attributes = ship.GetStructure("UNIT_ATTRIBUTES");
                attributes.SetValue("USER", "ALICE");
                attributes.SetValue("SENDING_DATE", "20240131");
                attributes.SetValue("SENDING_TIME", "101112");
                var queues = ship.GetTable("QUEUE_NAMES");
                queues.Append(2);
                queues[0].SetValue(0, "Q1");
                queues[1].SetValue(0, "Q2");

                RfcConnection conn = dest.GetClient(false);
                try
                {
                    Record(conn, (RfcTable)ship.GetTable("DATA"), a, b);
                }
                finally
                {
                    conn.IOStream = null;
                    conn.Release();
                }

                try
                {
                    ship.Invoke(dest);
                }
                catch (Exception e)
                {
                    return e;
                }
                after?.Invoke(dest);
                return null;
            }
        }

        /// <summary>
        /// Writes the calls into <paramref name="data"/> the way RfcTransaction fills ARFC_DEST_SHIP's
        /// DATA table (one ARFCLUWCNT per call), through its private writer state.
        /// </summary>
        private static void Record(RfcConnection conn, RfcTable data, params IRfcFunction[] calls)
        {
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            var transaction = new RfcTransaction(new RfcTID());
            var state = new RfcFunction(RfcTransaction.fmARfcDestShip).GetTable("STATE");
            typeof(RfcTransaction).GetField("dataTable", field).SetValue(transaction, data);
            for (int i = 0; i < calls.Length; i++)
            {
                state.Append();
                state.CurrentRow.SetValue(5, (i + 1).ToString("D8")); // ARFCLUWCNT
                typeof(RfcTransaction).GetField("stateRow", field).SetValue(transaction, state.CurrentRow);
                ((RfcFunction)calls[i]).RfcSerialize(conn, transaction, RFCID.NotUsed);
            }
        }
    }
}
