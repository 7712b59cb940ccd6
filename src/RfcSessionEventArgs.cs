/*
 * Carries the event type and session ID that a session provider raises when a session changes,
 * such as being destroyed.
 */
using System;

namespace SAP.Middleware.Connector
{
    public class RfcSessionEventArgs : EventArgs
    {
        public readonly RfcSessionManager.EventType Type;
        
        public readonly string SessionID;

        public RfcSessionEventArgs(RfcSessionManager.EventType type, string sessionID)
        {
            Type = type;
            SessionID = sessionID;
        }
    }
}
