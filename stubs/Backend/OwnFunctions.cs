// Stand-in for the ABAP backend (a host these machines lack): API_CREATE_TID, the functions of SAP GUI
// attach and the stand-in's own functions, each computing its results from its inputs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using SAP.Middleware.Connector;

namespace Backend
{
    internal static class OwnFunctions
    {
        private static int tidCounter;

        /// <summary>A new TID per call: address, process, time in seconds and a counter, in hex.</summary>
        [RfcServerFunction(Name = "API_CREATE_TID")]
        private static void CreateTid(RfcServerContext ctx, IRfcFunction function)
        {
            IRfcStructure tid = function.GetStructure("TID");
            tid.SetValue("ARFCIPID", "7F000001");
            tid.SetValue("ARFCPID", (Process.GetCurrentProcess().Id & 0xFFFF).ToString("X4"));
            tid.SetValue("ARFCTIME", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString("X8"));
            tid.SetValue("ARFCTIDCNT", (Interlocked.Increment(ref tidCounter) & 0xFFFF).ToString("X4"));
        }

        /// <summary>
        /// Prepares SAP GUI attach to the caller's session: a start command for the stand-in's own
        /// host and port, its system ID and an ID of the GUI for the session.
        /// </summary>
        [RfcServerFunction(Name = "SYSTEM_PREPARE_ATTACH_GUI")]
        private static void PrepareAttachGui(RfcServerContext ctx, IRfcFunction function)
        {
            BackendStandIn standIn = BackendStandIn.Of(ctx);
            string guiId = Guid.NewGuid().ToString("N").ToUpperInvariant();
            function.SetValue("START_GUI_COMMAND", "/H/127.0.0.1/S/" + standIn.Port);
            function.SetValue("SYSTEM_ID", BackendStandIn.SystemId);
            function.SetValue("SYSTEM_NR", 0);
            function.SetValue("SAPGUI_ID", guiId);
            standIn.Record("SYSTEM_PREPARE_ATTACH_GUI " + guiId + " GUI=" + function.GetInt("GUI") + " DEBUG=" + function.GetInt("DEBUG"));
        }

        /// <summary>Takes the GUI's connect string, or the message why it did not start.</summary>
        [RfcServerFunction(Name = "SYSTEM_FINISH_ATTACH_GUI")]
        private static void FinishAttachGui(RfcServerContext ctx, IRfcFunction function)
        {
            BackendStandIn.Of(ctx).Record("SYSTEM_FINISH_ATTACH_GUI " + function.GetString("SAPGUI_ID") + " CONNECTSTRING=" + function.GetString("CONNECTSTRING")
                + " MESSAGE=" + function.GetString("MESSAGE"));
        }

        [RfcServerFunction(Name = "SYSTEM_INVISIBLE_GUI")]
        private static void InvisibleGui(RfcServerContext ctx, IRfcFunction function)
        {
            BackendStandIn.Of(ctx).Record("SYSTEM_INVISIBLE_GUI");
        }

        [RfcServerFunction(Name = "Z_STANDIN_SCALARS")]
        private static void Scalars(RfcServerContext ctx, IRfcFunction function)
        {
            function.SetValue("SUM", function.GetInt("NUMBER1") + function.GetInt("NUMBER2"));
            function.SetValue("UPPER", function.GetString("TEXT").ToUpperInvariant());
            DateTime day = DateTime.ParseExact(function.GetString("DAY"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            function.SetValue("NEXT_DAY", day.AddDays(1).ToString("yyyyMMdd"));
            function.SetValue("COUNTER", function.GetInt("COUNTER") + 1);
        }

        /// <summary>
        /// Fills LINE_AMOUNT of each item (quantity times price less DISCOUNT percent), sums the
        /// order into TOTALS and STATS and lists one item per material in SUMMARY, sorted.
        /// </summary>
        [RfcServerFunction(Name = "Z_STANDIN_ORDER")]
        private static void Order(RfcServerContext ctx, IRfcFunction function)
        {
            IRfcTable items = function.GetTable("ITEMS");
            if (items.RowCount == 0)
            {
                throw new RfcAbapException("NO_ITEMS");
            }
            int discount = function.GetInt("DISCOUNT");
            int quantity = 0;
            decimal amount = 0;
            var byMaterial = new SortedDictionary<string, IRfcStructure>(StringComparer.Ordinal);
            IRfcTable summary = function.GetTable("SUMMARY");
            foreach (IRfcStructure item in items)
            {
                decimal lineAmount = Math.Round(item.GetInt("QUANTITY") * item.GetDecimal("PRICE") * (100 - discount) / 100, 2);
                item.SetValue("LINE_AMOUNT", lineAmount);
                quantity += item.GetInt("QUANTITY");
                amount += lineAmount;
                IRfcStructure sum;
                if (!byMaterial.TryGetValue(item.GetString("MATERIAL"), out sum))
                {
                    byMaterial[item.GetString("MATERIAL")] = sum = summary.Metadata.LineType.CreateStructure();
                    sum.SetValue("MATERIAL", item.GetString("MATERIAL"));
                }
                sum.SetValue("QUANTITY", sum.GetInt("QUANTITY") + item.GetInt("QUANTITY"));
                sum.SetValue("LINE_AMOUNT", sum.GetDecimal("LINE_AMOUNT") + lineAmount);
            }
            foreach (IRfcStructure sum in byMaterial.Values)
            {
                summary.Append(sum);
            }
            IRfcStructure totals = function.GetStructure("TOTALS");
            totals.SetValue("HEADER", function.GetStructure("HEADER"));
            totals.SetValue("ITEM_COUNT", items.RowCount);
            totals.SetValue("QUANTITY", quantity);
            totals.SetValue("AMOUNT", amount);
            IRfcStructure stats = function.GetStructure("STATS");
            stats.SetValue("ORDERS", stats.GetInt("ORDERS") + 1);
            stats.SetValue("AMOUNT", stats.GetDecimal("AMOUNT") + amount);
        }

        /// <summary>Raises the classic exception DIVISION_BY_ZERO for a divisor 0.</summary>
        [RfcServerFunction(Name = "Z_STANDIN_DIVIDE")]
        private static void Divide(RfcServerContext ctx, IRfcFunction function)
        {
            int divisor = function.GetInt("DIVISOR");
            if (divisor == 0)
            {
                throw new RfcAbapException("DIVISION_BY_ZERO");
            }
            function.SetValue("QUOTIENT", function.GetInt("DIVIDEND") / divisor);
            function.SetValue("REMAINDER", function.GetInt("DIVIDEND") % divisor);
        }

        /// <summary>A quantity that is not positive raises message E 001 of class ZSTANDIN.</summary>
        [RfcServerFunction(Name = "Z_STANDIN_CHECK_QUANTITY")]
        private static void CheckQuantity(RfcServerContext ctx, IRfcFunction function)
        {
            int quantity = function.GetInt("QUANTITY");
            if (quantity <= 0)
            {
                throw new RfcAbapMessageException("Material & in plant & has no positive quantity", "E", "ZSTANDIN", "001",
                    function.GetString("MATERIAL"), function.GetString("PLANT"), quantity.ToString(), null);
            }
            function.SetValue("CHECKED", "X");
        }

        /// <summary>A value above the limit raises ZCX_STANDIN_LIMIT with VALUE, LIMIT and TEXT set.</summary>
        [RfcServerFunction(Name = "Z_STANDIN_LIMIT")]
        private static void Limit(RfcServerContext ctx, IRfcFunction function)
        {
            int value = function.GetInt("VALUE");
            int limit = function.GetInt("LIMIT");
            if (value > limit)
            {
                IRfcAbapObject exception = BackendStandIn.Of(ctx).Class("ZCX_STANDIN_LIMIT").CreateAbapObject();
                string text = "Value " + value + " exceeds the limit " + limit;
                exception.SetValue("VALUE", value);
                exception.SetValue("LIMIT", limit);
                exception.SetValue("TEXT", text);
                throw new RfcAbapClassException(text, exception);
            }
            function.SetValue("HEADROOM", limit - value);
        }

        /// <summary>Records the posting with the TID or unit ID and the queues of the unit it belongs to.</summary>
        [RfcServerFunction(Name = "Z_STANDIN_POST")]
        private static void Post(RfcServerContext ctx, IRfcFunction function)
        {
            string id = ctx.UnitID != null ? BackendStandIn.UnitHandler.Id(ctx.UnitID) : ctx.TransactionID?.TID;
            string queues = ctx.QueueNames == null ? "" : " " + string.Join(",", ctx.QueueNames);
            BackendStandIn.Of(ctx).Record("Z_STANDIN_POST " + id + " " + function.GetString("DOCUMENT") + queues);
        }
    }

    /// <summary>Session memory of the backend: one instance per server session.</summary>
    internal sealed class SessionFunctions
    {
        private int calls;

        [RfcServerFunction(Name = "Z_STANDIN_COUNTER")]
        public void Counter(RfcServerContext ctx, IRfcFunction function)
        {
            function.SetValue("COUNT", ++calls);
        }
    }
}
