// Stand-in for the ABAP backend (a host these machines lack): the ABAP system's side of a bgRFC unit.
// A server of this library receives units only from an ABAP system, as BGRFC_DEST_SHIP; the library
// has no unit sender. The stand-in records the unit's calls into the DATA table with the writer of
// RfcTransaction, which fills ARFC_DEST_SHIP's DATA table the same way, and ships the unit.
using System;
using System.Collections.Generic;
using System.Reflection;
using SAP.Middleware.Connector;

namespace Backend
{
    public static class UnitSender
    {
        /// <summary>
        /// Ships the calls as one unit to the server behind the destination, with the unit's queue
        /// names and the sending user and time. The server's error reaches the caller.
        /// </summary>
        public static void Ship(RfcDestination destination, RfcUnitID unit, string user, DateTime sent, IList<string> queueNames, params IRfcFunction[] calls)
        {
            var ship = new RfcFunction(RfcBackgroundUnit.fmBGRfcDestShip);
            ship.SetValue("UNIT_ID", unit.Uuid.ToString("N"));
            ship.SetValue("UNIT_KIND", (int)unit.UnitType);
            IRfcStructure attributes = ship.GetStructure("UNIT_ATTRIBUTES");
            attributes.SetValue("USER", user);
            attributes.SetValue("SENDING_DATE", sent.ToString("yyyyMMdd"));
            attributes.SetValue("SENDING_TIME", sent.ToString("HHmmss"));
            IRfcTable queues = ship.GetTable("QUEUE_NAMES");
            foreach (string queue in queueNames)
            {
                queues.Append();
                queues.CurrentRow.SetValue(0, queue);
            }

            RfcConnection conn = destination.GetClient(false);
            try
            {
                Record(conn, (RfcTable)ship.GetTable("DATA"), calls);
            }
            finally
            {
                conn.IOStream = null;
                conn.Release();
            }
            ship.Invoke(destination);
        }

        /// <summary>
        /// Ships one Z_STANDIN_POST per document as one unit to the server on WebSocket port
        /// <paramref name="port"/> of <paramref name="host"/>: a queued unit with the queue names,
        /// else a transactional one. Returns the server's answer.
        /// </summary>
        public static string ShipPostings(string host, int port, RfcUnitID unit, IList<string> queueNames, IEnumerable<string> documents)
        {
            RfcDestination destination = RfcDestinationManager.GetDestination(new RfcConfigParameters
            {
                { "NAME", "UNIT_TARGET_" + host + "_" + port },
                { "WSHOST", host },
                { "WSPORT", port.ToString() },
                { "USE_TLS", "0" },
                { "SYSID", BackendStandIn.SystemId },
                { "CLIENT", "001" },
                { "USER", "BACKEND" },
                { "PASSWD", "secret" },
                { "LANG", "EN" },
            });
            RfcFunctionMetadata post = new BackendStandIn(0, false).Function("Z_STANDIN_POST");
            var calls = new List<IRfcFunction>();
            foreach (string document in documents)
            {
                IRfcFunction call = post.CreateFunction();
                call.SetValue("DOCUMENT", document);
                calls.Add(call);
            }
            string id = BackendStandIn.UnitHandler.Id(unit);
            try
            {
                Ship(destination, unit, "BACKEND", DateTime.Now, queueNames, calls.ToArray());
                return "unit " + id + " shipped";
            }
            catch (RfcBaseException e)
            {
                return "unit " + id + " failed: " + e.Message;
            }
        }

        /// <summary>
        /// Writes the calls into <paramref name="data"/> the way RfcTransaction fills ARFC_DEST_SHIP's
        /// DATA table (one ARFCLUWCNT per call), through its private writer state.
        /// </summary>
        private static void Record(RfcConnection conn, RfcTable data, IRfcFunction[] calls)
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
