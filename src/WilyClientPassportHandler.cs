/*
 * Passes a passport header between the calling thread and remote calls through named thread-local
 * data slots. Before a call, a non-empty string in the outbound slot replaces the passport. After
 * a call, the serialized passport, or null, is stored in the last-used slot for the same thread to
 * read.
 */
using System;
using System.Threading;

namespace SAP.Middleware.Connector
{
    // Extension for Wily
    internal class WilyClientPassportHandler : IRfcClientPassportHandler
    {
        private const String TLS_NAME_OUT_PASSPORT = "SAP-PASSPORT-OUTBOUND";
        private const String TLS_NAME_LASTUSED_PASSPORT = "SAP-PASSPORT-OUTBOUND-LASTUSED";

        void IRfcClientPassportHandler.OnCallStart(ref RfcPassport passport, Guid connectionID, String systemID, String functionName)
        {
            String passportHeader = (String)Thread.GetData(Thread.GetNamedDataSlot(TLS_NAME_OUT_PASSPORT));
            // An absent or empty header leaves the passport that was passed in unchanged.
            if(!String.IsNullOrEmpty(passportHeader))
                passport = new RfcPassport(passportHeader);
        }

        void IRfcClientPassportHandler.OnCallEnd(RfcPassport passport, Guid connectionID, String systemID, String functionName, RfcCallStatistics statistics)
        {
            Thread.SetData(Thread.GetNamedDataSlot(TLS_NAME_LASTUSED_PASSPORT), passport==null ? null : passport.Serialize());
        }
    }
}
