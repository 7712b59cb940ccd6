/*
 * Holds the server state before and after a change; both are fixed by the internal constructor and
 * read through OldState and NewState.
 */
namespace SAP.Middleware.Connector
{
    using System;

    public class RfcServerStateChangedEventArgs : EventArgs
    {
        private readonly RfcServerState newState;
        private readonly RfcServerState oldState;

        internal RfcServerStateChangedEventArgs(RfcServerState oldState, RfcServerState newState)
        {
            this.oldState = oldState;
            this.newState = newState;
        }

        public RfcServerState OldState
        {
            get
            {
                return this.oldState;
            }
        }

        public RfcServerState NewState
        {
            get
            {
                return this.newState;
            }
        }
    }
}
