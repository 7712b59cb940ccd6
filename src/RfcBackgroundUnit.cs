using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Server side of a bgRFC unit: the calls shipped with BGRFC_DEST_SHIP are read back from the
    /// DATA table and dispatched one after the other, framed by the server's IUnitIDHandler.
    /// </summary>
    /// <remarks>
    /// The DATA table has the row layout of ARFC_DEST_SHIP's DATA table: rows of one call follow
    /// each other and carry the same call number in ARFCLUWCNT, and each row holds 7 * 255 bytes
    /// of the serialized call in ARFCDATA01..ARFCDATA07. The TID columns are not used.
    /// </remarks>
    internal class RfcBackgroundUnit : IRfcIOStream
    {
        // Metadata of BGRFC_DEST_SHIP, registered as a system function by RfcServer.
        internal static RfcFunctionMetadata fmBGRfcDestShip = CreateFmBGRfcDestShip();

        private readonly RfcServerContext rfcServerContext;
        private readonly RfcUnitID unitID;
        private readonly RfcUnitAttributes unitAttributes;
        private readonly string[] queueNames;
        private readonly List<byte[]> calls;

        private int nextCall;
        private byte[] callData;
        private int position;

        #region --- Cached function module metadata ----------------------------------------------

        /// <summary>
        /// Construct the metadata of <c>BGRFC_DEST_SHIP</c> function module
        /// </summary>
        private static RfcFunctionMetadata CreateFmBGRfcDestShip()
        {
            // Lengths and offsets are given once per byte width (1 and 2 bytes per char).
            RfcStructureMetadata mdAttributes = new RfcStructureMetadata("BGRFC_UNIT_ATTRIBUTES");
            mdAttributes.AddField(new RfcFieldMetadata("KERNEL_TRACE", RfcDataType.CHAR, 1, 0, 2, 0));
            mdAttributes.AddField(new RfcFieldMetadata("SAT_TRACE", RfcDataType.CHAR, 1, 1, 2, 2));
            mdAttributes.AddField(new RfcFieldMetadata("UNIT_HISTORY", RfcDataType.CHAR, 1, 2, 2, 4));
            mdAttributes.AddField(new RfcFieldMetadata("HOLD", RfcDataType.CHAR, 1, 3, 2, 6));
            mdAttributes.AddField(new RfcFieldMetadata("NO_COMMIT_CHECK", RfcDataType.CHAR, 1, 4, 2, 8));
            mdAttributes.AddField(new RfcFieldMetadata("USER", RfcDataType.CHAR, 12, 5, 24, 10));
            mdAttributes.AddField(new RfcFieldMetadata("CLIENT", RfcDataType.CHAR, 3, 17, 6, 34));
            mdAttributes.AddField(new RfcFieldMetadata("TCODE", RfcDataType.CHAR, 20, 20, 40, 40));
            mdAttributes.AddField(new RfcFieldMetadata("PROGRAM", RfcDataType.CHAR, 40, 40, 80, 80));
            mdAttributes.AddField(new RfcFieldMetadata("HOSTNAME", RfcDataType.CHAR, 40, 80, 80, 160));
            mdAttributes.AddField(new RfcFieldMetadata("SENDING_DATE", RfcDataType.DATE, 8, 120, 16, 240));
            mdAttributes.AddField(new RfcFieldMetadata("SENDING_TIME", RfcDataType.TIME, 6, 128, 12, 256));
            mdAttributes.SetTotalLength(134, 268);
            mdAttributes.Lock();

            RfcStructureMetadata mdQueue = new RfcStructureMetadata("BGRFC_QUEUE_NAME");
            mdQueue.AddField(new RfcFieldMetadata("QUEUE_NAME", RfcDataType.CHAR, 24, 0, 48, 0));
            mdQueue.SetTotalLength(24, 48);
            mdQueue.Lock();

            RfcFunctionMetadata mdFunction = new RfcFunctionMetadata("BGRFC_DEST_SHIP");
            mdFunction.AddParameter(new RfcParameterMetadata("UNIT_ID", RfcDataType.BYTE, 16, RfcDirection.IMPORT, false));
            mdFunction.AddParameter(new RfcParameterMetadata("UNIT_KIND", RfcDataType.INT4, RfcDirection.IMPORT, false));
            mdFunction.AddParameter(new RfcParameterMetadata("UNIT_ATTRIBUTES", mdAttributes, RfcDirection.IMPORT, true));
            mdFunction.AddParameter(new RfcParameterMetadata("SERVER_STATE", RfcDataType.INT4, RfcDirection.EXPORT, false));
            mdFunction.AddParameter(new RfcParameterMetadata("QUEUE_NAMES", new RfcTableMetadata("BGRFC_QUEUE_NAMES", mdQueue), RfcDirection.TABLES, true));
            mdFunction.AddParameter(new RfcParameterMetadata("DATA", RfcTransaction.fmARfcDestShip["DATA"].ValueMetadataAsTableMetadata, RfcDirection.TABLES, false));
            mdFunction.Lock();
            return mdFunction;
        }

        #endregion

        #region --- Construction

        /// <summary>
        /// Reads unit ID, attributes, queue names and the recorded calls from a received
        /// BGRFC_DEST_SHIP call.
        /// </summary>
        /// <param name="rfcServerContext">The server context of the call.</param>
        /// <param name="function">The BGRFC_DEST_SHIP call.</param>
        internal RfcBackgroundUnit(RfcServerContext rfcServerContext, RfcFunction function)
        {
            this.rfcServerContext = rfcServerContext;

            // UNIT_ID arrives as 32 hex digits, the "N" format of Guid.
            unitID = new RfcUnitID(new Guid(function.GetString("UNIT_ID")), (RfcUnitType)function.GetInt("UNIT_KIND"));

            IRfcStructure attributes = function.GetStructure("UNIT_ATTRIBUTES");
            unitAttributes = new RfcUnitAttributes();
            unitAttributes.KernelTrace = attributes.GetChar("KERNEL_TRACE") == 'X';
            unitAttributes.SatTrace = attributes.GetChar("SAT_TRACE") == 'X';
            unitAttributes.UnitHistory = attributes.GetChar("UNIT_HISTORY") == 'X';
            unitAttributes.Hold = attributes.GetChar("HOLD") == 'X';
            unitAttributes.NoCommitCheck = attributes.GetChar("NO_COMMIT_CHECK") == 'X';
            unitAttributes.User = attributes.GetString("USER").Trim();
            unitAttributes.Client = attributes.GetString("CLIENT").Trim();
            unitAttributes.TCode = attributes.GetString("TCODE").Trim();
            unitAttributes.Program = attributes.GetString("PROGRAM").Trim();
            unitAttributes.Hostname = attributes.GetString("HOSTNAME").Trim();
            // Date and time may come with or without separators; an initial value leaves
            // SendingDateTime at its default.
            string sent = (attributes.GetString("SENDING_DATE") + attributes.GetString("SENDING_TIME")).Replace("-", "").Replace(":", "");
            DateTime.TryParseExact(sent, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out unitAttributes.SendingDateTime);

            IRfcTable queueTable = function.GetTable("QUEUE_NAMES");
            queueNames = new string[queueTable.RowCount];
            for (int i = 0; i < queueNames.Length; i++)
            {
                queueNames[i] = queueTable[i].GetString(0).Trim();
            }

            // Collect the bytes of each call: consecutive DATA rows with the same ARFCLUWCNT.
            IRfcTable dataTable = function.GetTable("DATA");
            calls = new List<byte[]>();
            MemoryStream ms = null;
            string luwCnt = null;
            for (int i = 0; i < dataTable.RowCount; i++)
            {
                IRfcStructure row = dataTable[i];
                if (ms == null || row.GetString(5) != luwCnt)   // ARFCLUWCNT
                {
                    if (ms != null)
                    {
                        calls.Add(ms.ToArray());
                    }
                    ms = new MemoryStream();
                    luwCnt = row.GetString(5);
                }
                for (int j = 0; j < 7; j++)
                {
                    byte[] chunk = row.GetByteArray(7 + j); // ARFCDATA01 - ARFCDATA07
                    ms.Write(chunk, 0, chunk.Length);
                }
            }
            if (ms != null)
            {
                calls.Add(ms.ToArray());
            }
        }

        #endregion

        #region --- Internal API

        /// <summary>
        /// The ID and type of this unit
        /// </summary>
        internal RfcUnitID UnitID { get { return unitID; } }

        /// <summary>
        /// The attributes the sender gave this unit
        /// </summary>
        internal RfcUnitAttributes UnitAttributes { get { return unitAttributes; } }

        /// <summary>
        /// The names of the queues of this unit; empty for a unit without queues
        /// </summary>
        internal string[] QueueNames { get { return queueNames; } }

        internal void Playback()
        {
            bool tracing = RfcUtilities.IsTraceOn(RfcTracing.TransactionalCalls);
            if (tracing) { RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), Array.Empty<object>()); }

            IUnitIDHandler unitIDHandler = rfcServerContext.rfcServer.UnitIDHandler;
            try
            {
                // A unit the handler rejects, for example because it was already executed, is
                // neither dispatched nor committed.
                if (unitIDHandler.CheckUnitID(rfcServerContext, unitID))
                {
                    rfcServerContext.conn.IOStream = this;
                    bool dump = (rfcServerContext.rfcServer.TraceLevel & (uint)RfcTracing.TransactionalCallsFunctionist) != 0;

                    for (nextCall = 0; nextCall < calls.Count; )
                    {
                        ((IRfcIOStream)this).ResetBuffer(true);
                        if (dump)
                        {
                            RfcTrace.WriteHexEntry(callData, 0, callData.Length, "Playback unit {0} call {1}", unitID, nextCall);
                        }

                        rfcServerContext.conn.Dispatch();
                    }

                    unitIDHandler.Commit(rfcServerContext, unitID);
                }

                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod()); }
            }
            catch (Exception ex)
            {
                if (tracing) { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex); }

                try
                {
                    // As in RfcTransaction.Playback: any failure rolls the unit back and is
                    // rethrown; if the rollback fails too, the first exception is logged.
                    unitIDHandler.Rollback(rfcServerContext, unitID);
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

        /// <summary>
        /// Returns the unit ID as a string.
        /// </summary>
        public override string ToString()
        {
            return unitID.ToString();
        }

        #endregion

        #region IRfcIOStream Members

        int IRfcIOStream.Read(byte[] dest, int count)
        {
            // The calls are self-delimiting, so a short count only occurs at the end of the data.
            int rc = Math.Min(count, callData.Length - position);
            // A null destination skips the bytes.
            if (dest != null && rc > 0)
            {
                Buffer.BlockCopy(callData, position, dest, 0, rc);
            }
            position += rc;
            return rc;
        }

        unsafe int IRfcIOStream.Read(byte* dest, int count)
        {
            int rc = Math.Min(count, callData.Length - position);
            if (dest != null && rc > 0)
            {
                Marshal.Copy(callData, position, (IntPtr)dest, rc);
            }
            position += rc;
            return rc;
        }

        void IRfcIOStream.Write(byte[] src, int count)
        {
            throw new RfcInvalidStateException("a background unit is only read back on the server side");
        }

        unsafe void IRfcIOStream.Write(byte* src, int count)
        {
            throw new RfcInvalidStateException("a background unit is only read back on the server side");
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
            if (!forRead)
            {
                throw new RfcInvalidStateException("a background unit is only read back on the server side");
            }
            // Moves on to the next recorded call.
            callData = calls[nextCall++];
            position = 0;
        }

        #endregion
    }
}
