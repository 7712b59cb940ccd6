using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Reflection;


namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This class provides information on the back end system that the local RFC client or the local RFC server called.
    /// Upon successful connection or call RfcConnection.CurrentConnectionAttributes and the local ICallContext.RemoteContext field
    /// are set to the actual values. Upon exception this object is attached to RfcConnection.CurrentConnectionAttributes and 
    /// accessible by the following RfcAbapException methods and properties:
    /// <list type="bullet">
    /// <item>ClientException.GetRemoteContext()</item>
    /// <item>ExceptionInfo</item>
    /// <item>Message</item>
    /// <item>GetType().GetElementString(exception)</item>
    /// </list>
    /// </summary>
    public class RfcRemoteContext
    {
        // from RFCGETATTRIBUTES
        private DateTime failureTimestamp; // ABAP only

        // from destinationInfo
        private string client;
        private string destination;
        private string installationNumber; // ABAP only
        private string language;
        private string serverHostName;
        private string serverIPAddress;
        private string user;

        // from RFC_EXT_ERROR
        private string callStackAbap;
        private Stack callStack;
        /// <summary>
        /// Lock object guarding the host name and the cached IP address.
        /// </summary>
        internal readonly Mutex mutex;

        private const char RFC_CS_ID_METHOD = 'M';
        private const char RFC_CS_ID_FORM = 'F';
        private const char RFC_CS_ID_FUNC = 'U';
        private const char RFC_CS_ID_MODULE = 'D';
        private const char RFC_CS_ID_EVENT = 'E';
        private const char RFC_CS_ID_C_CALL = 'C';
        private const char RFC_CS_ID_SUB = 'S';

        private const char TOKENID_STACKINFO_SEGMENT = 'I';
        private const char TOKENID_WHERE_LINE = 'W';
        private const char TOKENID_CLIENT = 'C';
        /// <summary>
        /// Shares 'I' with TOKENID_STACKINFO_SEGMENT, just as TOKENID_WHERE shares 'W' and
        /// TOKENID_CLIENT shares 'C' with the C-Call id. The first token of a segment sets its
        /// type; later tokens are read as keys inside that segment.
        /// </summary>
        private const char TOKENID_USERNAME = 'I';
        private const char TOKENID_LANGUAGE = 'L';
        private const char TOKENID_WHERE = 'W';
        private const char TOKENID_POSITION_ENTRY = 'E';
        private const char TOKENID_PROCESS_NUMBER = 'N';
        private const char TOKENID_STACK_LEVEL = 'H';
        private const char TOKENID_PROGRAM_NAME = 'P';

        private static Dictionary<char, String> CreateRfcCsIdMap()
        {
            Dictionary<char, String> result = new Dictionary<char, String>();
            result[RFC_CS_ID_SUB] = "Subroutine";
            result[RFC_CS_ID_FORM] = "Form";
            result[RFC_CS_ID_METHOD] = "Method";
            result[RFC_CS_ID_EVENT] = "Event";
            result[RFC_CS_ID_MODULE] = "Module";
            result[RFC_CS_ID_C_CALL] = "C-Call";
            result[RFC_CS_ID_FUNC] = "Function";

            return result;
        }
        static readonly Dictionary<char, String> rfcCsIdMap = CreateRfcCsIdMap();

        internal static string RfcCsIdDescription(char rfcCsId)
        {
            // Uses the dictionary indexer, so only the ids placed in the map can be looked up.
            return rfcCsIdMap[rfcCsId] ?? String.Empty;
        }


        internal RfcRemoteContext()
        {
            mutex = new Mutex(this);
        }

        /// <summary>
        /// This property contains the timestamp of the last failure that has occured on the sever, as
        /// GMT (Greenwich Mean Time) corrected by the timezone setting.
        /// </summary>
        public DateTime FailureTimestamp
        {
            get { return failureTimestamp; }
            internal set { failureTimestamp = value; }
        }


        /// <summary>
        /// TimeStamp of the last exception that has occurred as a string
        /// </summary>
        public string FailureTimestampAsString
        {
            // Formats as 14 digits, yyyyMMddHHmmss. If no timestamp was set, the default DateTime
            // gives "00010101000000".
            get { return string.Format("{0:yyyyMMddHHmmss}", failureTimestamp); }
        }



        /// <summary>
        /// This property contains the client of the ABAP system, null if not available
        /// </summary>
        public String Client
        {
            get { return client; }
            internal set { client = value; }
        }

        /// <summary>
        /// This property contains the destination of the ABAP system (RfcOpenConnection or RfcAccept option), null if not available
        /// </summary>
        public String Destination
        {
            get { return destination; }
            internal set { destination = value; }
        }


        /// <summary>
        /// This property contains the installation number of the server
        /// </summary>
        public String InstallationNumber
        {
            get { return installationNumber; }
            internal set { installationNumber = value; }
        }


        /// <summary>
        /// This property contains the language of the server as a SAP language single byte character
        /// </summary>
        public String Language
        {
            get { return language; }
            internal set { language = value; }
        }

        /// <summary>
        /// This property contains the SAP system language as a double byte character ISO language code.
        /// </summary>
        public String IsoLanguage
        {
            get { return RfcUtilities.GetISOLanguage(language); }
        }


        /// <summary>
        /// This property contains the Internet (DNS) host name of the ABAP system where the remote exception has occurred.
        /// Upon exception the CurrentDestinationInfo object in the remote context of the exception
        /// contains the host name the same way as the SAP back end system provides it. RfcServerDestinationInfo contains 
        /// the same information provided by the RFC server when the connection was accepted. The ServerHostname of the 
        /// CurrentConnectionAttributes of the current RfcConnection object contain the same value as the RemoteContext.CurrentDestinationInfo
        /// of the remote exception.
        /// </summary>
        public String ServerHostName
        {
            get { return serverHostName; }
            internal set
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    serverHostName = value;
                    // Clearing the cached address makes the next ServerIPAddress read resolve the
                    // new host.
                    serverIPAddress = null;   // forces recalculation on next access

                    if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                    {
                        RfcTrace.EndLockingEntry();
                    }
                }
            }
        }

        /// <summary>
        /// This property contains the Internet (IP) server address of the ABAP system where the remote exception has occurred, null if not available.
        /// The ServerIPAddress of the 
        /// CurrentConnectionAttributes of the current RfcConnection object contain the same value as the RemoteContext.CurrentDestinationInfo
        /// of the remote exception.
        /// </summary>
        public String ServerIPAddress
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), mutex);
                }
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), mutex);
                    }

                    try
                    {
                        if (serverIPAddress == null && serverHostName != null)
                        { // resolve address now, cache for subsequent calls

                            // The lookup runs while the lock is held, so concurrent readers wait
                            // for it. Only the first address is kept. When nothing resolves,
                            // nothing is cached, so the next read tries again.
                            IPAddress[] addresses = Dns.GetHostAddresses(serverHostName);
                            if (addresses != null && addresses.Length > 0)
                            {
                                serverIPAddress = addresses[0].ToString();
                            }
                            else
                            {
                                throw new RfcInvalidStateException("host name " + serverHostName + " cannot be resolved (no DNS entry found)");
                            }
                        }

                        return serverIPAddress;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.Logging_Contention))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// This property contains the user, null if not available
        /// </summary>
        public String User
        {
            get { return user; }
            internal set { user = value; }
        }


        /// <summary>
        /// This property contains the ABAP and Java call stack in the encoding the back end system sends. The call stack can be decoded to text
        /// using the CallStackToString() method.
        /// </summary>
        internal String CallStackAbap
        {
            get
            {
                return callStackAbap;
            }
            set
            {
                // An empty string is stored as null, which makes IsCallStackAvailable return
                // false. The decoded stack is dropped so it is rebuilt from the new text.
                callStackAbap = (value == null || value.Length == 0) ? null : value;
                callStack = null;    // invalidate converted call stack
            }
        }

        /// <summary>
        /// Provides a string representation of the exception's call stack or null if the stack is not available.
        /// The string contains one line at a time and has a similar structure to the stack string of
        /// the exception's stack trace, which represents the call stack of a local exception.
        /// Every exception's call stack cannot be represented in an equal-structured string
        /// because the information on the remote exception was not serialized in the back end.
        /// To check if the call stack is available, use IsCallStackAvailable().
        /// </summary>
        public String CallStackToString()
        {
            return ConvertCallStackAbap();
        }

        /// <summary>
        /// Returns true if the remote context provides the back end's call stack. The call stack
        /// is always provided in an ABAP context.
        /// </summary>
        /// <returns> true if the call stack is available </returns>
        public bool IsCallStackAvailable()
        {
            return callStackAbap != null;
        }

        // Converting exception specific RFC_ABAP_CLASS_EXCEPTION_INFO string object passed when a remote exception occurred.
        // Example: "LICENSE_NO=0000000000;TIME_STAMP=20020322082611"
        internal void ScanAbapClassExceptionInfo(string info)
        {
            // Splits on ';'. Tokens with no '=' or with '=' first are ignored. TIME_STAMP needs at
            // least 14 leading digits in yyyyMMddHHmmss form; otherwise Substring or Parse throws.
            string[] tokens = info.Split(SEMICOLON_SEPARATOR);
            foreach (string token in tokens)
            {
                int i = token.IndexOf('=');
                if (i > 0)
                {
                    String key = token.Substring(0, i);
                    if (key.Equals("TIME_STAMP"))
                    {
                        String value = token.Substring(i + 1);
                        failureTimestamp = new DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)), int.Parse(value.Substring(8, 2)), int.Parse(value.Substring(10, 2)), int.Parse(value.Substring(12, 2)));
                    }
                    else if (key.Equals("LICENSE_NO"))
                    {
                        installationNumber = token.Substring(i + 1);
                    }
                }
            }
        }


        // Converting call stack to a human readable string, from the encoding the back end system uses.
        // Refer to the online help for a documentation of the encoding.

        private static readonly char[] SEMICOLON_SEPARATOR = { ';' };
        private static readonly char[] COMMA_SEPARATOR = { ',' };

        /// <summary>
        /// The decoded stack is built once and reused until CallStackAbap is set again.
        /// </summary>
        private string ConvertCallStackAbap()
        {
            if (callStackAbap == null)
            {
                return null;
            }
            else if (callStack == null)
            {
                callStack = new Stack(); // creating this call stack object, null otherwise

                // Entries are separated by ';'. Inside an entry, tokens are separated by ',' and
                // each has the form "X=value" with a one-character key. Empty pieces are dropped.
                string[] stackEntries = callStackAbap.Split(SEMICOLON_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                foreach (string stackEntry in stackEntries)
                {
                    int tokenCount = 0;
                    char currentStackEntryType = '\0';
                    StackEntry current = null;

                    string[] tokens = stackEntry.Split(COMMA_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string token in tokens)
                    {
                        tokenCount++;
                        // '=' must be at index 1. Otherwise the rest of this entry is skipped, and
                        // parsing continues with the next entry.
                        if (token.IndexOf('=') != 1)
                        {
                            /*
                             * this is not supposed to happen but may occur in extreme cases: stop parsing call stack segment
                             */
                            break;
                        }
                        char nameChar = token[0];
                        string value = token.Substring(2);
                        if (tokenCount == 1)
                        {
                            // The first token sets the entry type and must be a known call-stack
                            // id, 'I' or 'W'. Any other value skips the entry.
                            if (!rfcCsIdMap.ContainsKey(nameChar) && nameChar != TOKENID_STACKINFO_SEGMENT && nameChar != TOKENID_WHERE_LINE)
                            {
                                /*
                                 * this is not supposed to happen but may occur in extreme cases: stop parsing call stack segment
                                 */
                                break;
                            }
                            currentStackEntryType = nameChar;
                        }

                        // processing total stack info segment
                        if (currentStackEntryType == TOKENID_STACKINFO_SEGMENT)
                        {
                            // The 'I' segment overwrites client, user and language on this
                            // context. The language is stored as converted by GetISOLanguage.
                            switch (nameChar)
                            {
                                case TOKENID_CLIENT:
                                    client = value;
                                    break;
                                case TOKENID_USERNAME:
                                    user = value;
                                    break;
                                case TOKENID_LANGUAGE:
                                    language = RfcUtilities.GetISOLanguage(value);
                                    break;
                                default:
                                    break;
                            }
                            continue;
                        }

                        // processing where line segment
                        if (currentStackEntryType == TOKENID_WHERE_LINE)
                        {
                            // The 'W' segment fills the where-line fields of the whole stack. If
                            // it appears more than once, the last occurrence wins.
                            switch (nameChar)
                            {
                                case TOKENID_PROCESS_NUMBER:
                                    callStack.ProcessNumber = value;
                                    break;
                                case TOKENID_STACK_LEVEL:
                                    callStack.StackLevel = value;
                                    break;
                                case TOKENID_WHERE:
                                    callStack.Where = value;
                                    break;
                                case TOKENID_POSITION_ENTRY:
                                    callStack.PositionEntry = value;
                                    break;
                                default:
                                    break;
                            }
                            continue;
                        }

                        // processing one stack entry
                        if (current == null)
                        {
                            // The value of the first token becomes the entry name. Among later
                            // tokens only 'P' is used, and it sets the program name.
                            current = new StackEntry(currentStackEntryType, value);
                            callStack.Add(current);
                        }
                        else
                        {
                            if (nameChar == TOKENID_PROGRAM_NAME)
                            {
                                current.ProgName = value;
                            }
                        }
                    }
                }
            }
            return callStack.ToString();
        }

    }


    /// <summary>
    /// A list of entries plus where-line fields. Fields that were never set print as "???", and an
    /// empty list prints "&lt;empty&gt;".
    /// </summary>
    class Stack : List<StackEntry>
    {
        internal const String UNKNOWN_VALUE = "???";

        private String where;
        private string positionEntry;
        private string stackLevel;
        private string processNumber;

        internal string Where
        {
            set { where = value; }
        }

        internal string PositionEntry
        {
            set { positionEntry = value; }
        }

        internal string StackLevel
        {
            set { stackLevel = value; }
        }

        internal string ProcessNumber
        {
            set { processNumber = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Where: ");
            sb.Append(where == null ? UNKNOWN_VALUE : where);
            sb.Append(", ");
            sb.Append("Position Entry: ");
            sb.Append(positionEntry == null ? UNKNOWN_VALUE : positionEntry);
            sb.Append(", ");
            sb.Append("Stack Level: ");
            sb.Append(stackLevel == null ? UNKNOWN_VALUE : stackLevel);
            sb.Append(", ");
            sb.Append("Process Number: ");
            sb.Append(processNumber == null ? UNKNOWN_VALUE : processNumber);
            sb.Append('\n');
            if (this.Count == 0)
            {
                sb.Append("<empty>\n");
            }
            else
            {
                foreach (StackEntry entry in this)
                {
                    entry.ToStringBuilder(sb);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One stack line, printed as its type description, its name, and the program name in
    /// parentheses ("???" when not set).
    /// </summary>
    class StackEntry
    {
        private readonly char type;
        private readonly String name;
        private string progName;

        internal StackEntry(char type, string name)
        {
            this.type = type;
            this.name = name;
        }

        internal string ProgName
        {
            set { progName = value; }
        }

        internal void ToStringBuilder(StringBuilder sb)
        {
            sb.Append(RfcRemoteContext.RfcCsIdDescription(type));
            sb.Append(' ');
            sb.Append(name);
            sb.Append(' ');
            sb.Append('(');
            sb.Append(progName == null ? Stack.UNKNOWN_VALUE : progName);
            sb.Append(')');
            sb.Append('\n');
        }
    }

}
