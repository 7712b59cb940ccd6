/*
 * Holds a snapshot of one RFC connection's details. Code elsewhere in the assembly fills the
 * internal fields directly, and public read-only properties expose them. The connection monitor
 * also sets the group field for some connections.
 */
using System;

namespace SAP.Middleware.Connector
{
    public class RfcConnectionData
    {
        internal string uuid;
        internal string sessionID;
        internal string function;
        internal byte[] epp;
        /// <summary>
        /// Read only by ConnectionType, where 'C' and 'S' map to names and any other value maps to
        /// null.
        /// </summary>
        internal char rfcRole;
        internal string sid;
        internal string ashost;
        internal string gwhost;
        internal string gwserv;
        internal string progID;
        internal string destination;
        internal string server;
        internal string sysnr;
        internal string client;
        internal string user;
        internal string lang;
        internal string convID;
        internal DateTime lastActivity;
        internal long threadID;
        internal string threadName;
        /// <summary>
        /// Set to "pending connections" by RfcConnectionMonitor for detached connections.
        /// </summary>
        internal string group;
        internal ConnectionStates currentState;
        internal RfcPerformanceCounters perfCounters;

        public enum ConnectionStates
        {
            ACTIVE = 0,
            STATEFUL = 1,
            POOLED = 2,
            /// <summary>
            /// STATELESS shares the value 0 with ACTIVE, so a comparison or switch on CurrentState
            /// cannot tell the two apart.
            /// </summary>
            STATELESS = ACTIVE,
        }

        public RfcConnectionData()
        {
        }

        public string SessionId
        {
            get { return sessionID; }
        }

        public string FunctionModuleName
        {
            get { return function; }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller's changes to it show up in this
        /// object.
        /// </summary>
        public byte[] Passport
        {
            get { return epp; }
        }

        public string ConnectionType
        {
            get
            {
                // For example, a rfcRole of 'S' yields "server", and an unset field ('\0') yields
                // null.
                switch (rfcRole)
                {
                    case 'C':
                        return "client";
                    case 'S':
                        return "server";
                    default:
                        return null;
                }
            }
        }

        public string SystemID
        {
            get { return sid; }
        }

        public string AbapHost
        {
            get { return ashost; }
        }

        public string AbapSystemNumber
        {
            get { return sysnr; }
        }

        public string AbapClient
        {
            get { return client; }
        }

        public string AbapUser
        {
            get { return user; }
        }

        public string AbapLanguage
        {
            get { return lang; }
        }

        public string ConversationID
        {
            get { return convID; }
        }

        public string GroupName
        {
            get { return group; }
        }

        public ConnectionStates CurrentState
        {
            get { return currentState; }
        }

        public DateTime LastActivityTimestamp
        {
            get { return lastActivity; }
        }

        public long ThreadId
        {
            get { return threadID; }
        }

        public string ThreadName
        {
            get { return threadName; }
        }
    }
}
