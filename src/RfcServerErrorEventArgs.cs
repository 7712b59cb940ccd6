/*
 * Carries the server context info together with the exception that occurred; both are fixed by the
 * internal constructor and exposed read-only.
 */
namespace SAP.Middleware.Connector
{
    using System;

    public class RfcServerErrorEventArgs : EventArgs
    {
        private readonly System.Exception error;
        private readonly RfcServerContextInfo serverContexInfo;

        /// <summary>
        /// Both arguments are stored as given, with no null check.
        /// </summary>
        internal RfcServerErrorEventArgs(RfcServerContextInfo serverContexInfo, System.Exception error)
        {
            this.serverContexInfo = serverContexInfo;
            this.error = error;
        }

        public RfcServerContextInfo ServerContextInfo
        {
            get
            {
                return this.serverContexInfo;
            }
        }

        public System.Exception Error
        {
            get
            {
                return this.error;
            }
        }
    }
}
