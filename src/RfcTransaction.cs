using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    ///   Class representing a transaction
    /// </summary>
    /// <remarks>
    /// <para>
    /// Same as with stateless transactions, be a little generous to your targets: Avoid canceled or timed-out
    /// transactions by relaxing your commit timeouts. Unlike with stateless transactions there is no recourse for
    /// applications concerned with remote system downtime scenarios. In such situations the whole transaction runs at
    /// risk. It is left to the receiving system, or rather, its TID manager, to identify unfinished transaction bundles,
    /// and to withdraw their TIDs.</para>
    /// </remarks>
    public class RfcTransaction : IRfcIOStream
    {
        // Cache the function module metadata for ARFC_DEST_SHIP.
        // This is used in Commit().
        internal static RfcFunctionMetadata fmARfcDestShip = CreateFmARfcDestShip();

        private readonly RfcServerContext rfcServerContext;

        private RfcTable dataTable;
        private RfcTable stateTable;
        private IRfcStructure stateRow;
        private ARFCDataWrapper arfcDataWrapper;
        private int blcCnt;

        private readonly RfcTID tid;
        private readonly string queueName;
        private readonly List<RfcFunction> functions;

        #region --- Cached function module metadata ----------------------------------------------

        /// <summary>
        /// Construct the metadata of <c>ARFC_DEST_SHIP</c> function module
        /// This is used in <code>Commit()</code> method to submit this transactional call.
        /// </summary>
        private static RfcFunctionMetadata CreateFmARfcDestShip()
        {
            // Each field gives length and offset twice, once per byte width (1 and 2 bytes per
            // char); CHAR fields double, BYTE fields do not. Example: ARFCDEST is 32 at offset 24,
            // or 64 at offset 48.
            RfcStructureMetadata mdState = new RfcStructureMetadata("ARFCSTATE");
            mdState.AddField(new RfcFieldMetadata("ARFCIPID", RfcDataType.CHAR, 8, 0, 16, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCPID", RfcDataType.CHAR, 4, 8, 8, 16));
            mdState.AddField(new RfcFieldMetadata("ARFCTIME", RfcDataType.CHAR, 8, 12, 16, 24));
            mdState.AddField(new RfcFieldMetadata("ARFCTIDCNT", RfcDataType.CHAR, 4, 20, 8, 40));
            mdState.AddField(new RfcFieldMetadata("ARFCDEST", RfcDataType.CHAR, 32, 24, 64, 48, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCLUWCNT", RfcDataType.NUM, 8, 56, 16, 112, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCSTATE", RfcDataType.CHAR, 8, 64, 16, 128, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCFNAM", RfcDataType.CHAR, 30, 72, 60, 144, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCRETURN", RfcDataType.CHAR, 1, 102, 2, 204, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCUZEIT", RfcDataType.TIME, 6, 103, 12, 206, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCDATUM", RfcDataType.DATE, 8, 109, 16, 218, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCUSER", RfcDataType.CHAR, 12, 117, 24, 234, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCRETRYS", RfcDataType.CHAR, 4, 129, 8, 258, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCTCODE", RfcDataType.CHAR, 20, 133, 40, 266, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCRHOST", RfcDataType.CHAR, 8, 153, 16, 306, 0));
            mdState.AddField(new RfcFieldMetadata("ARFCMSG", RfcDataType.CHAR, 50, 161, 100, 322, 0));
            mdState.AddField(new RfcFieldMetadata("RESERV", RfcDataType.CHAR, 255, 211, 510, 422, 0));
            mdState.AddField(new RfcFieldMetadata("HASH", RfcDataType.BYTE, 40, 466, 40, 932, 0));

            // Totals must agree with the last field: HASH at 466 plus 40 gives 506, and at 932
            // plus 40 gives 972.
            mdState.SetTotalLength(506, 972);
            mdState.Lock();

            // The first six fields mirror ARFCSTATE so that each DATA row carries its STATE row's
            // TID and LUW counter.
            RfcStructureMetadata mdData = new RfcStructureMetadata("ARFCSDATA");
            mdData.AddField(new RfcFieldMetadata("ARFCIPID", RfcDataType.CHAR, 8, 0, 16, 0));
            mdData.AddField(new RfcFieldMetadata("ARFCPID", RfcDataType.CHAR, 4, 8, 8, 16));
            mdData.AddField(new RfcFieldMetadata("ARFCTIME", RfcDataType.CHAR, 8, 12, 16, 24));
            mdData.AddField(new RfcFieldMetadata("ARFCTIDCNT", RfcDataType.CHAR, 4, 20, 8, 40));
            mdData.AddField(new RfcFieldMetadata("ARFCDEST", RfcDataType.CHAR, 32, 24, 64, 48, 0));
            mdData.AddField(new RfcFieldMetadata("ARFCLUWCNT", RfcDataType.CHAR, 8, 56, 16, 112, 0));
            mdData.AddField(new RfcFieldMetadata("ARFCBLCNT", RfcDataType.BYTE, 4, 64, 4, 128, 0));
            // Seven 255-byte payload chunks, laid out back to back. Example: ARFCDATA03 sits at 68
            // + 510 = 578 in the narrow layout and at 132 + 510 = 642 in the wide one.
            for (int i = 1, offs = 0; i <= 7; i++, offs += 255)
            {
                mdData.AddField(new RfcFieldMetadata($"ARFCDATA{i:D2}", RfcDataType.BYTE, 255, 68 + offs, 255, 132 + offs, 0));
            }

            // 68 + 7 * 255 = 1853 and 132 + 7 * 255 = 1918.
            mdData.SetTotalLength(1853, 1918);
            mdData.Lock();

            RfcFunctionMetadata mdFunction = new RfcFunctionMetadata("ARFC_DEST_SHIP");
            mdFunction.AddParameter(new RfcParameterMetadata("STATE", new RfcTableMetadata("ARFCRSTATE", mdState), RfcDirection.TABLES, false));
            mdFunction.AddParameter(new RfcParameterMetadata("DATA", new RfcTableMetadata("ARFCSDATA", mdData), RfcDirection.TABLES, false));
            mdFunction.Lock();
            return mdFunction;
        }

        #endregion

        #region --- Construction and re-/initialization

        /// <summary>
        ///  Constructs a new instance of <c>RfcTransaction</c> with a newly generated TID.
        /// </summary>
        [Obsolete("This method is obsolete. Generate the tid from destination by using RfcTransaction(RfcTID tid) instead.", false)]
        public RfcTransaction() : this(new RfcTID(), null) { }

        /// <summary>
        ///  Constructs a new instance of <c>RfcTransaction</c> for the given TID.
        /// </summary>
        /// <param name="tid">The transaction ID.</param>
        public RfcTransaction(RfcTID tid) : this(tid, null) { }

        /// <summary>
        ///  Constructs a new instance of <c>RfcTransaction</c> with a newly generated TID for the given queue.
        /// </summary>
        /// <param name="queueName">The name of the queue.</param>
        [Obsolete("This method is obsolete. Generate the tid from destination by using RfcTransaction(RfcTID tid, string queueName) instead.", false)]
        public RfcTransaction(string queueName) : this(new RfcTID(), queueName) { }

        /// <summary>
        ///  Constructs a new instance of <c>RfcTransaction</c> for the given TID and queue.
        /// </summary>
        /// <param name="tid">The transaction ID.</param>
        /// <param name="queueName">The name of the queue (may be null or empty).</param>
        public RfcTransaction(RfcTID tid, string queueName)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.PublicApi)) { RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), new object[] { tid, queueName }); }

            this.tid = tid;
            // An empty name is stored as null, so later checks only need to handle one "no queue"
            // value. Stored names are upper case.
            this.queueName = string.IsNullOrEmpty(queueName) ? null : queueName.ToUpper();
            functions = new List<RfcFunction>();

            if (RfcUtilities.IsTraceOn(RfcTracing.PublicApi)) { RfcTrace.EndApi(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        ///  Constructs a new instance of <c>RfcTransaction</c>.
        /// </summary>
        /// <remarks>
        /// <para>Note: Used only by <c>RfcServerContext</c>.</para>
        /// </remarks>
        /// <param name="rfcServerContext">The caller supplied server context.</param>
        /// <param name="stateTable">The state table.</param>
        /// <param name="dataTable">The data table.</param>
        internal RfcTransaction(RfcServerContext rfcServerContext, RfcTable stateTable, RfcTable dataTable)
        {
            // Runs before any row is read, so that the stateTable[0] accesses below cannot hit an
            // empty table.
            CheckArfcDestShipTables(stateTable, dataTable);

            // Build TID from columns in row 0 of state table.
            StringBuilder tidValue = new StringBuilder(24);
            // The TID is the concatenation of the first four STATE columns, which is the reverse
            // of the Substring split in Commit.
            tidValue.Append(stateTable[0].GetString(0));
            tidValue.Append(stateTable[0].GetString(1));
            tidValue.Append(stateTable[0].GetString(2));
            tidValue.Append(stateTable[0].GetString(3));
            tid = new RfcTID(tidValue.ToString());
            this.rfcServerContext = rfcServerContext;

            // Cache the tables
            this.stateTable = stateTable;
            this.dataTable = dataTable;

            // Determine queue name (could be null)
            // RESERV comes without its trailing blanks, so it is padded back to the queue's end.
            string queue = stateTable[0].GetString("RESERV").PadRight(69).Substring(45, 24).Trim();
            queueName = queue.Length == 0 ? null : queue;
            functions = new List<RfcFunction>();

            // Set 'reverse reference' from server context to transaction
            rfcServerContext.transaction = this;
        }

        #endregion

        #region --- Public API

        /// <summary>
        /// Get the Transaction ID of the RfcTransaction instance
        /// </summary>
        /// <value>The tid.</value>
        public RfcTID Tid { get { return tid; } }

        /// <summary>
        /// Get the Queue Name of the RfcTransaction instance
        /// </summary>
        /// <value>The name of the queue.</value>
        public string QueueName { get { return queueName; } }

        /// <summary>
        /// Get the number of RFC functions currently in this RfcTransaction instance 
        /// </summary>
        /// <value>The number of functions.</value>
        /// <remarks>
        /// This property will be zero until function mudules are added through AddFunction.
        /// </remarks>
        public int FunctionsCount { get { return this.functions.Count; } }

        /// <summary>
        /// Get all the RFC functions currently in this RfcTransaction instance 
        /// </summary>
        /// <value>The functions.</value>
        /// <remarks>
        /// This list will be empty until function mudules are added through AddFunction.
        /// </remarks>
        public List<IRfcFunction> Functions
        {
            get
            {
                // Returns a new list on each call, so adding to it or removing from it does not
                // change this transaction.
                List<IRfcFunction> result = new List<IRfcFunction>();
                for (int i = 0; i < this.functions.Count; i++)
                    result.Add(this.functions[i]);

                return result;
            }
        }

        /// <summary>
        /// Add a function module to the list of RFC functions in a RfcTransaction
        /// </summary>
        /// <param name="function">RFC function <see cref="IRfcFunction">IRfcFunction</see>.</param>
        /// <remarks>
        /// <para>Add a function module to this transactional unit. Functions are
        ///  executed in the order that they have been added.</para>
        /// </remarks>
        public void AddFunction(IRfcFunction function)
        {
            if (function != null)
            {
                // The cast throws InvalidCastException for any IRfcFunction implementation that is
                // not an RfcFunction. A null argument is silently ignored.
                this.functions.Add((RfcFunction)function);
            }
        }

        /// <summary>
        /// Submit RFC Functions to the transactional queue.
        /// </summary>
        /// <remarks>
        /// <para>Commits this transactional unit. I.e. calls the transaction module ARFC_DEST_SHIP on the remote SAP system to
        /// submit the functions to the transactional queue.</para>
        /// </remarks>
        /// <param name="destination">RFC server destination <see cref="RfcDestination">RfcDestination</see> Typically an RfcDestination object
        /// instance</param>
        public void Commit(RfcDestination destination)
        {
            RfcConnection conn = null;

            bool tracing = RfcUtilities.IsTraceOn(destination, RfcTracing.PublicApi);
            if (tracing) { RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { destination }); }
            try
            {
                if (destination == null) throw new RfcInvalidParameterException("Invalid RFC destination (null)");

                conn = RfcSessionManager.GetConnection(destination);
                Commit(conn);
            }
            catch (Exception ex)
            {
                // The destination can be null here only because the null check threw, so the log
                // falls back to the default.
                if (destination == null) { RfcTrace.LogError(ex); }
                else { RfcTrace.LogError(destination.AllParameters.ToString(), ex, Array.Empty<object>()); }

                uint traceLevel = destination == null ? RfcTrace.DefaultTraceLevel : destination.TraceLevel;
                if (traceLevel != 0) RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex);

                // Release any stateful client sessions back to the pool on any exception, unless its
                // an RFC exception in which case the connection may still be sound.
                if (!(ex is RfcAbapException || ex is RfcAbapClassException) &&
                    destination != null && conn != null && conn.Stateful)
                {
                    RfcSessionManager.ReleaseStatefulClientSessionState(destination);
                }
                throw;
            }
            finally
            {
                // Stateless sessions are released whether or not the commit succeeded. Stateful
                // ones are released only in the catch path above.
                if (conn != null && !conn.Stateful)
                {
                    RfcSessionManager.ReleaseStatelessClientSessionState(destination);
                }
            }

            if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        /// Submit RFC Functions to the transactional queue with an rfc connection..
        /// </summary>
        /// <param name="conn">Client side RFC connection <see cref="RfcConnection">RfcConnection</see>.</param>
        internal void Commit(RfcConnection conn)
        {
            bool tracing = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.TransactionalCalls);
            if (tracing) { RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { conn }); }

            try
            {
                if (conn == null) throw new RfcInvalidParameterException("Parameter conn must not be null");
                // An empty bundle is rejected before any remote call is made.
                if (functions.Count == 0) throw new RfcInvalidStateException("There are no function modules. Add at least one through RfcTransaction.AddFunction(IRfcFunction).");

                // A fresh ARFC_DEST_SHIP instance on each commit. Its STATE and DATA tables become
                // the write targets for the IRfcIOStream methods below.
                RfcFunction fmTrans = new RfcFunction(fmARfcDestShip);
                this.stateTable = (RfcTable)fmTrans.GetTable("STATE");
                this.dataTable = (RfcTable)fmTrans.GetTable("DATA");

                // Build the STATE table. The STATE says what to do with the DATA.
                string sArfcIpId = tid.TID.Substring(0, 8);
                string sArfcPid = tid.TID.Substring(8, 4);
                string sArfcTime = tid.TID.Substring(12, 8);
                string sArfcTidCnt = tid.TID.Substring(20, 4);

                StringBuilder sb = new StringBuilder(69);
                int luwCntInt;
                for (int i = 0; i < this.functions.Count; i++)
                {
                    // The block counter restarts at 1 for every function's DATA rows.
                    // ResetBuffer(false) increments it.
                    blcCnt = 0;

                    // The STATE row has to exist and become current before serialization, because
                    // ResetBuffer(false) copies its key columns into every DATA row.
                    this.stateTable.Append();
                    stateRow = this.stateTable.CurrentRow;
                    // make sure that we can never diverge from the transactional unit's tid(IPID) or LUW(ARFCLUWCNT)
                    stateRow.SetValue(0, sArfcIpId); // ARFCIPID
                    stateRow.SetValue(1, sArfcPid); // ARFCPID
                    stateRow.SetValue(2, sArfcTime); // ARFCTIME
                    stateRow.SetValue(3, sArfcTidCnt); // ARFCTIDCNT
                    stateRow.SetValue(4, "EXTERNAL"); // ARFCDEST
                    luwCntInt = i + 1;
                    // One-based LUW counter, zero-padded to eight digits, for example "00000003"
                    // for the third function. Playback relies on these values strictly increasing.
                    stateRow.SetValue(5, luwCntInt.ToString("D8")); // ARFCLUWCNT
                    RfcFunction f = this.functions[i];
                    stateRow.SetValue("ARFCFNAM", f.Metadata.Name);
                    stateRow.SetValue("ARFCRHOST", SAPConnectorInfo.Host);

                    sb.Clear();
                    sb.Append(SAPConnectorInfo.ProgramName); // must always start at column 1
                    if (!string.IsNullOrEmpty(queueName))
                    {
                        // blank-fill to column position 46 = 1-based index 45
                        for (int j = 44 - SAPConnectorInfo.ProgramName.Length; j > 0; j--)
                            sb.Append(' ');

                        //also must remain the same for every LUW in the transactional unit
                        sb.Append('I');
                        sb.Append(queueName);

                    }
                    stateRow.SetValue("RESERV", sb.ToString());

                    // Serializes the function through this object acting as the stream, which
                    // fills DATA rows tagged with the current STATE row.
                    f.RfcSerialize(conn, this, RFCID.NotUsed);
                }

                //
                // TRACING 
                //
                if ((conn.control.trace & (uint)RfcTracing.TransactionalCallsFunctionist) != 0)
                {
                    // Moves the DATA and STATE cursors, then resets them to row 0 before the send.
                    DumpFunctionCalls(false);
                }

                fmTrans.KeepRfcServerContext = true;
                fmTrans.RfcCallReceive(conn, RFCID.ArfcDestShip);

                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod()); }
            }
            catch (Exception ex)
            {
                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex); }

                throw;
            }
        }

        /// <summary>
        /// Returns the transaction ID as a string.
        /// </summary>
        /// <returns>The TID.</returns>
        public override string ToString()
        {
            return tid.ToString();
        }

        #endregion
        #region --- Internal API

        internal void Playback()
        {
            bool tracing = RfcUtilities.IsTraceOn(RfcTracing.TransactionalCalls);
            if (tracing) { RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), Array.Empty<object>()); }

            try
            {
                // If the handler rejects the TID, for example because it was already processed,
                // nothing is dispatched and no commit is made.
                if (rfcServerContext.rfcServer.TransactionIDHandler.CheckTransactionID(rfcServerContext, tid))
                {
                    // Now, for each "row" of the above said transaction, there should be
                    // exactly one row in this.stateTable and at least one row in this.dataTable.
                    rfcServerContext.conn.IOStream = this;
                    // Dispatch reads through this object, so the DATA cursor must start at the
                    // first row.
                    dataTable.CurrentIndex = 0;

                    if ((this.rfcServerContext.rfcServer.TraceLevel & (uint)RfcTracing.TransactionalCallsFunctionist) != 0)
                    {
                        DumpFunctionCalls(true);
                    }

                    for (int stateRowIndex = 0; stateRowIndex < this.stateTable.RowCount; stateRowIndex++)
                    {
                        this.stateTable.CurrentIndex = stateRowIndex;
                        this.stateRow = this.stateTable.CurrentRow as RfcStructure;
                        ((IRfcIOStream)this).ResetBuffer(true);

                        rfcServerContext.conn.Dispatch();
                    }
                    // Fails the whole unit if DATA rows remain whose LUW follows the last STATE
                    // row.
                    FinalCheckDataTable();

                    rfcServerContext.rfcServer.TransactionIDHandler.Commit(rfcServerContext, tid);
                }

                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod()); }
            }
            catch (Exception ex)
            {
                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex); }

                try
                {
                    // Any failure during check, dispatch or commit rolls the TID back and then
                    // rethrows. If the rollback itself fails, the first exception is logged and
                    // the rollback exception is rethrown.
                    rfcServerContext.rfcServer.TransactionIDHandler.Rollback(rfcServerContext, tid);
                }
                catch (Exception ex2)
                {
                    RfcTrace.LogError(ex);
                    if (RfcTrace.DefaultTraceLevel != 0) RfcTrace.WriteText("Error during Rollback: {0} -- see log for details", ex2.Message);
                    throw;
                }
                throw;
            }
        }
        #endregion

        #region --- Private methods

        private void CheckArfcDestShipTables(RfcTable stateTable, RfcTable dataTable)
        {
            if (stateTable is null) throw new RfcInvalidStateException("STATE table is null");
            if (stateTable.RowCount == 0) throw new RfcInvalidStateException("STATE table is empty");
            // ARFCLUWCNT has to increase strictly from row to row. Duplicates or a descending
            // order are rejected, because the read path pairs rows by that order.
            int lastLuwCnt = stateTable[0].GetInt(5);
            for (int i = 1; i < stateTable.RowCount; i++)
            {
                var luwCnt = stateTable[i].GetInt(5);
                if (luwCnt <= lastLuwCnt)
                {
                    throw new RfcInvalidStateException($@"LUW (field ARFCLUWCNT) of state table row {i} is {luwCnt}. It is not as required greater than LUW {lastLuwCnt} of preceding row.");
                }
                lastLuwCnt = luwCnt;
            }
            if (dataTable is null) throw new RfcInvalidStateException("DATA table is null");
            if (dataTable.RowCount == 0) throw new RfcInvalidStateException("DATA table is empty");
        }

        private void FinalCheckDataTable()
        {
            string luwCnt = stateRow.GetString(5); // ARFCLUWCNT
            // Skips the trailing rows of the last LUW. Returning means the DATA table is
            // exhausted. Reaching a row with a different LUW causes the throw.
            while (dataTable.CurrentRow.GetString(5) == luwCnt)   // ARFCLUWCNT
            {
                if (dataTable.CurrentIndex + 1 < dataTable.RowCount)
                    dataTable.CurrentIndex++;
                else
                    return;
            }
            throw new RfcInvalidStateException(string.Format("DATA table contains entries as of row {0} that are not associated with any row of the STATE table", dataTable.CurrentIndex));
        }

        private bool DumpFunctionCall(string functionName, int luwCnt, bool playback)
        {
            bool more = true;
            MemoryStream ms = new MemoryStream();
            // Concatenates all seven payload chunks of every consecutive row that has this LUW. It
            // returns false once the last DATA row has been consumed.
            while (Int32.Parse(dataTable.CurrentRow.GetString(5)) == luwCnt)
            {
                for (int i = 0; i < 7; i++)
                {
                    byte[] data = ((RfcStructure)dataTable.CurrentRow).GetByteArrayReference(7 + i);
                    if (data != null && data.Length != 0)
                    {
                        ms.Write(data, 0, data.Length);
                    }
                }

                if (dataTable.CurrentIndex < (dataTable.Count - 1))
                    dataTable.CurrentIndex++;
                else
                {
                    more = false;
                    break;
                }
            }
            ms.Flush();
            byte[] bytes = ms.ToArray();
            RfcTrace.WriteHexEntry(bytes, 0, bytes.Length, "{0} Function={1}  ARFCLUWCNT={2}",
                (playback ? "Playback" : "Submit"), functionName, luwCnt);
            return more;
        }

        private void DumpFunctionCalls(bool playback)
        {
            RfcTrace.WriteText(">>> {0} RfcTransaction  TID={1}  {2}{3}",
                (playback ? "Playback" : "Submit"), tid.ToString(),
                string.IsNullOrEmpty(queueName) ? "" : "QueueName=", queueName ?? "");

            dataTable.CurrentIndex = 0;
            int luwCnt;

            // Each pass dumps one LUW group. The loop relies on DumpFunctionCall leaving the
            // cursor on the first row of the next group.
            do { luwCnt = dataTable.CurrentRow.GetInt(5); }
            while (DumpFunctionCall(LuwCntToFunctionName(luwCnt), luwCnt, playback));

            dataTable.CurrentIndex = 0;
            stateTable.CurrentIndex = 0;

            RfcTrace.WriteText("<<< {0} RfcTransaction  TID={1}  {2}{3}",
                (playback ? "Playback" : "Submit"), tid.ToString(),
                string.IsNullOrEmpty(queueName) ? "" : "QueueName=", queueName ?? "");
        }

        private string LuwCntToFunctionName(int luwCnt)
        {
            for (int i = 0; i < stateTable.RowCount; i++)
            {
                stateTable.CurrentIndex = i;
                // Moves the STATE cursor as a side effect. DumpFunctionCalls resets it afterwards.
                if (stateTable.CurrentRow.GetInt(5) == luwCnt)   // ARFCLUWCNT
                {
                    return stateTable.CurrentRow.GetString("ARFCFNAM");
                }
            }
            return "<--UNKNOWN-->";
        }

        #endregion
        #region IRfcIOStream Members

        int IRfcIOStream.Read(byte[] dest, int count)
        {
            int rc = 0;

            if (count == 0)
                return 0;

            // A null destination makes CopyTo skip bytes instead of copying them.
            if (dest == null || dest.Length < 0)
                dest = null;

            // The request spans rows: drain the current row, then advance to the next DATA row of
            // the same LUW. If the DATA runs out, the short count read so far is returned.
            while (count > arfcDataWrapper.DataRemaining)
            {
                int chunk = arfcDataWrapper.DataRemaining;
                arfcDataWrapper.CopyTo(dest, rc, chunk);
                rc += chunk;
                count -= chunk;
                try
                {
                    ((IRfcIOStream)this).ResetBuffer(true);
                }
                catch (EndOfStreamException ex)
                {
                    RfcTrace.LogWarning(ex.Message);
                    return rc;
                }
            }

            if (count > 0)
            {
                arfcDataWrapper.CopyTo(dest, rc, count);
                rc += count;
            }

            return rc;
        }

        unsafe int IRfcIOStream.Read(byte* dest, int count)
        {
            int rc = 0;

            if (count == 0)
                return 0;

            while (count > arfcDataWrapper.DataRemaining)
            {
                int chunk = arfcDataWrapper.DataRemaining;

                arfcDataWrapper.CopyTo(dest, rc, chunk);
                rc += chunk;
                count -= chunk;
                try
                {
                    ((IRfcIOStream)this).ResetBuffer(true);
                }
                catch (EndOfStreamException ex)
                {
                    RfcTrace.LogWarning(ex.Message);
                    return rc;
                }
            }

            if (count > 0)
            {
                arfcDataWrapper.CopyTo(dest, rc, count);
                rc += count;
            }

            return rc;
        }

        void IRfcIOStream.Write(byte[] src, int count)
        {
            if (count == 0)
                return;

            // Rows are appended lazily, on the first write or when a row is full. An exactly full
            // row therefore creates no empty trailing row.
            if (arfcDataWrapper.DataRemaining == 0)
                ((IRfcIOStream)this).ResetBuffer(false);

            int srcIndex = 0;
            {
                // Each row holds 7 * 255 = 1785 bytes. Example: 2000 bytes fill one row, then
                // write 215 bytes into a newly appended row.
                for (; count > arfcDataWrapper.DataRemaining; ((IRfcIOStream)this).ResetBuffer(false))
                {
                    int chunk = arfcDataWrapper.DataRemaining;
                    arfcDataWrapper.CopyFrom(src, srcIndex, chunk);
                    srcIndex += chunk;
                    count -= chunk;
                }
            }
            if (count > 0)
                arfcDataWrapper.CopyFrom(src, srcIndex, count);
        }

        unsafe void IRfcIOStream.Write(byte* src, int count)
        {
            if (count == 0)
                return;

            if (arfcDataWrapper.DataRemaining == 0)
                ((IRfcIOStream)this).ResetBuffer(false);

            int srcIndex = 0;
            {
                for (; count > arfcDataWrapper.DataRemaining; ((IRfcIOStream)this).ResetBuffer(false))
                {
                    int chunk = arfcDataWrapper.DataRemaining;
                    arfcDataWrapper.CopyFrom(src, srcIndex, chunk);
                    srcIndex += chunk;
                    count -= chunk;
                }
            }
            if (count > 0)
                arfcDataWrapper.CopyFrom(src, srcIndex, count);
        }

        void IRfcIOStream.ReadFlush()
        {
            // intentionally empty -- satisfies IRfcIOStream interface
        }

        void IRfcIOStream.WriteFlush()
        {
            // intentionally empty -- satisfies IRfcIOStream interface
        }

        void IRfcIOStream.ResetBuffer(bool forRead)
        {
            IRfcStructure dataRow;
            if (forRead)
            {
                string luwCnt = stateRow.GetString(5); // ARFCLUWCNT
                // On the first read the wrapper does not exist yet, so reading starts at DATA row
                // 0, whose LUW must match the first STATE row.
                if (arfcDataWrapper == null)
                {
                    dataTable.CurrentIndex = 0;
                    if (luwCnt != dataTable.CurrentRow.GetString(5))
                        throw new RfcInvalidStateException($"mismatching LUWs in first rows of STATE and DATA tables: {luwCnt} vs {dataTable.CurrentRow.GetString(5)}");
                }
                else
                {
                    //LUWS per FM should be grouped into consecutive rows in the DATA table. In case of uneven LUW sizes
                    //we simply continue to gather DATA from the LUW until they run out and we then proceed to the next only after a complete end of the previous one
                    if (dataTable.CurrentIndex < (dataTable.Count - 1))
                    {
                        string lastLuw = dataTable.CurrentRow.GetString(5);

                        dataTable.CurrentIndex++;
                        for (string curLuw; luwCnt != (curLuw = dataTable.CurrentRow.GetString(5)); dataTable.CurrentIndex++)
                        {
                            if (curLuw != lastLuw)
                                throw new RfcInvalidStateException($"expecting LUW {luwCnt} as per STATE table but DATA table contains LUW {curLuw}");
                            if (dataTable.CurrentIndex >= (dataTable.Count - 1))
                                throw new EndOfStreamException($"End of DATA table reached -- no DATA row for LUW {luwCnt}");
                        }
                    }
                    else
                        throw new EndOfStreamException($"Already at end of DATA table -- no DATA row for LUW {luwCnt}");
                }

                dataRow = dataTable.CurrentRow;
            }
            else
            {
                // The new DATA row copies the current STATE row's key columns and gets a 4-byte
                // block number starting at 1.
                dataTable.Append();
                dataRow = dataTable.CurrentRow;

                dataRow.SetValue(0, stateRow.GetString(0)); // ARFCIPID
                dataRow.SetValue(1, stateRow.GetString(1)); // ARFCPID
                dataRow.SetValue(2, stateRow.GetString(2)); // ARFCTIME
                dataRow.SetValue(3, stateRow.GetString(3)); // ARFCTIDCNT
                dataRow.SetValue(4, stateRow.GetString(4)); // ARFCDEST
                dataRow.SetValue(5, stateRow.GetString(5)); // ARFCLUWCNT
                byte[] blcCnt = new byte[4];
                RfcNumberConverter.Int32ToSAP_INT4Bytes(++this.blcCnt, blcCnt, 0);
                dataRow.SetValue(6, blcCnt);
            }

            // The wrapper is shared across rows. Setting DataRow resets the position to the start
            // of ARFCDATA01.
            if (arfcDataWrapper == null)
                arfcDataWrapper = new ARFCDataWrapper((RfcStructure)dataRow);
            else
                arfcDataWrapper.DataRow = (RfcStructure)dataRow;
        }
        #endregion
    }

    /// <summary>
    /// Wrap the DATA table rows
    /// </summary>
    internal class ARFCDataWrapper
    {
        private RfcStructure dataRow;
        private int fieldIndex;
        private int byteIndex;
        private int dataRemaining;

        internal ARFCDataWrapper(RfcStructure dataRow)
        {
            DataRow = dataRow;
        }

        internal RfcStructure DataRow
        {
            set
            {
                this.dataRow = value;
                fieldIndex = 7;		// ARFCDATA01 starts in index 7
                byteIndex = 0;
                dataRemaining = 255 * 7;	// ARFCDATA01 - ARFCDATA07
            }
        }

        internal int DataRemaining
        {
            get { return dataRemaining; }
        }

        internal void CopyTo(byte[] dest, int destOffset, int count)
        {
            if (dest is null)
            {
                // just skip the requested data
                dataRemaining -= count;
                // Recomputes the field and offset from the bytes consumed. Example: with 300 bytes
                // consumed, this gives field 7 + 1 = 8 and offset 45.
                int nextByteIndex = 255 * 7 - dataRemaining;
                fieldIndex = nextByteIndex / 255 + 7;
                byteIndex = nextByteIndex % 255;
                return;
            }

            while (count > 0)
            {
                byte[] src = dataRow.GetByteArrayReference(fieldIndex);
                if (byteIndex + count <= 255)
                {
                    Buffer.BlockCopy(src, byteIndex, dest, destOffset, count);
                    byteIndex += count;
                    dataRemaining -= count;
                    break;
                }

                // This is zero when the previous field is exactly full, and then only the field
                // index advances.
                int chunk = 255 - byteIndex;
                if (chunk > 0)
                {
                    Buffer.BlockCopy(src, byteIndex, dest, destOffset, chunk);
                    destOffset += chunk;
                    count -= chunk;
                    dataRemaining -= chunk;
                }
                fieldIndex++;
                byteIndex = 0;
            }
        }

        internal unsafe void CopyTo(byte* dest, int destOffset, int count)
        {
            if (dest == null)
            {
                // just skip the requested data
                dataRemaining -= count;
                int nextByteIndex = 255 * 7 - dataRemaining;
                fieldIndex = nextByteIndex / 255 + 7;
                byteIndex = nextByteIndex % 255;
                return;
            }

            while (count > 0)
            {
                byte[] src = dataRow.GetByteArrayReference(fieldIndex);
                if (byteIndex + count <= 255)
                {
                    Marshal.Copy(src, byteIndex, (IntPtr)(dest + destOffset), count);
                    byteIndex += count;
                    dataRemaining -= count;
                    break;
                }

                int chunk = 255 - byteIndex;
                if (chunk > 0)
                {
                    Marshal.Copy(src, byteIndex, (IntPtr)(dest + destOffset), chunk);
                    destOffset += chunk;
                    count -= chunk;
                    dataRemaining -= chunk;
                }
                fieldIndex++;
                byteIndex = 0;
            }
        }

        internal void CopyFrom(byte[] src, int srcOffset, int count)
        {
            while (count > 0)
            {
                // Writes into the row's own byte array, assuming the field's array already exists
                // with 255 bytes.
                byte[] dest = dataRow.GetByteArrayReference(fieldIndex);
                if (byteIndex + count <= 255)
                {
                    Buffer.BlockCopy(src, srcOffset, dest, byteIndex, count);
                    byteIndex += count;
                    dataRemaining -= count;
                    break;
                }

                int chunk = 255 - byteIndex;
                if (chunk > 0)
                {
                    Buffer.BlockCopy(src, srcOffset, dest, byteIndex, chunk);
                    srcOffset += chunk;
                    count -= chunk;
                    dataRemaining -= chunk;
                }
                fieldIndex++;
                byteIndex = 0;
            }
        }

        internal unsafe void CopyFrom(byte* src, int srcOffset, int count)
        {
            while (count > 0)
            {
                byte[] dest = dataRow.GetByteArrayReference(fieldIndex);
                if (byteIndex + count <= 255)
                {
                    Marshal.Copy((IntPtr)(src + srcOffset), dest, byteIndex, count);
                    byteIndex += count;
                    dataRemaining -= count;
                    break;
                }

                int chunk = 255 - byteIndex;
                if (chunk > 0)
                {
                    Marshal.Copy((IntPtr)(src + srcOffset), dest, byteIndex, chunk);
                    srcOffset += chunk;
                    count -= chunk;
                    dataRemaining -= chunk;
                }
                fieldIndex++;
                byteIndex = 0;
            }
        }
    }
}
