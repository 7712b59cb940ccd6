using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// NCo exception indicating that the partner system does not support an NCo feature requested
    /// by the user application - a message server, for example, may not support the request for
    /// information by IP address.
    /// </summary>
    public class RfcUnsupportedPartnerException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcUnsupportedPartnerException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcUnsupportedPartnerException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_UNSUPPORTED_PARTNER;
        }
    }

    /// <summary>
    /// Exception signalling a concurrent call that is not allowed.
    /// </summary>
    public class RfcConcurrentCallException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcConcurrentCallException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcConcurrentCallException(String message)
            : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_CONCURRENT_CALL;
        }
    }

    /// <summary>
    /// Base class containing common support for RfcAbapException and RfcAbapMessageException
    /// </summary>
    public abstract class RfcAbapBaseException : RfcBaseException
    {

        /// <summary>
        /// Unprocessed plain text message coming from ABAP. If <code>null</code>, this exception has no plain text.
        /// </summary>
        public String PlainText
        {
            get
            {
                return this.plainText;
            }
            internal set
            {
                this.plainText = value;
            }
        }
        internal RfcAbapBaseException(String message) : base(message)
        {
        }

        internal RfcAbapBaseException(String message, Exception innerException) : base(message, innerException)
        {
        }

        private String plainText;
    }

    /// <summary>
    /// Base class for classic ABAP exceptions.
    /// </summary>
    public abstract class RfcAbapClassicException : RfcAbapBaseException
    {
        private readonly String key;

        private readonly String abapT100Message;

        private readonly String abapMessageClass;

        private readonly String abapMessageNumber;

        private readonly String[] abapMessageParameters;

        /// <summary>
        /// The key of the classic ABAP exception.
        /// </summary>
        public String Key
        {
            get
            {
                return key;
            }
        }
        /// <summary>
        /// The normalized T100 message. Consists of Message Class, Message Number and three
        /// message parameters, filled according to T100 syntax. If <code>null</code>, this exception has no t100 message.
        /// </summary>
        public String AbapT100Message
        {
            get
            {
                return this.abapT100Message;
            }
        }

        /// <summary>
        /// Indicator for the severity of the errors. 
        ///  Allowed Values: 'E' | 'A'  'X'.
        /// </summary>
        public char AbapMessageType
        {
            get
            {
                return this.abapMessageType;
            }
        }

        /// <summary>
        /// Key to T100 message table. Also called <b>T100 Message Class</b> in ABAP dictionary.
        /// Only valid if <see cref="RfcAbapMessageException.AbapMessageType"/> is 'X' or there is
        /// a pure ABAP exception (MESSAGE RAISING CX_...).
        /// If <code>null</code>, this exception has no message class.
        /// </summary>
        public String AbapMessageClass
        {
            get
            {
                return this.abapMessageClass;
            }
        }

        /// <summary>
        /// Number of the message in the T100 message table. Also called <b>T100 Message Number</b> in ABAP dictionary.
        /// Only valid if <see cref="RfcAbapMessageException.AbapMessageType"/> is 'X'.
        /// If <code>null</code>, this exception has no message number.
        /// </summary>
        public String AbapMessageNumber
        {
            get
            {
                return this.abapMessageNumber;
            }
        }

        /// <summary>
        /// Place in message text.  Also called <b>T100 Message Variable</b> in ABAP dictionary.
        /// </summary>
        public String[] AbapMessageParameters
        {
            get
            {
                if (this.abapMessageParameters == null)
                {
                    return null;
                }
                // Returns a copy so that callers cannot change the parameters stored in this
                // exception.
                return (String[])this.abapMessageParameters.Clone();
            }
        }

        /// <summary>
        /// Blank means no message type was supplied. The constructors that take no type leave it
        /// this way.
        /// </summary>
        private readonly char abapMessageType = ' ';

        /// <summary>
        /// Create new RfcAbapException using the classic method.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        protected RfcAbapClassicException(String key)
            : base(key)
        {
            this.key = key;
        }

        /// <summary>
        /// Create new RfcAbapClassicException wrapping an existing exception.
        /// </summary>
        /// <param name="message">Message (not transported). No specific purpose.</param>
        /// <param name="innerException">Inner exception that caused this ABAP exception.</param>
        protected RfcAbapClassicException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new RfcAbapClassicException using plain text.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="plainText">Plain text sent to the client from the ABAP function module signalling the exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        protected RfcAbapClassicException(String key, String plainText, String messageType)
            : base(plainText)
        {
            this.PlainText = plainText;
            this.key = key;
            // Only the first character of messageType is kept. A null or empty value leaves the
            // blank ' ' used when no type is known.
            this.abapMessageType = (messageType != null && messageType.Length > 0) ? messageType[0] : ' ';
        }

        // T100
        /// <summary>
        /// Create new RfcAbapClassicException using the T100 message format.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="t100Message">Normalized T100 message.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameter1">Place in message text.</param>
        /// <param name="messageParameter2">Place in message text.</param>
        /// <param name="messageParameter3">Place in message text.</param>
        /// <param name="messageParameter4">Place in message text.</param>
        protected RfcAbapClassicException(String key, String t100Message, String messageType, String messageClass, String messageNumber,
            String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
            : base((string.IsNullOrEmpty(t100Message)) ? key : ProcessT100Message(t100Message, messageParameter1, messageParameter2, messageParameter3, messageParameter4))
        {
            this.key = key;
            this.abapT100Message = t100Message;
            this.abapMessageType = (messageType != null && messageType.Length > 0) ? messageType[0] : ' ';
            this.abapMessageClass = messageClass;
            this.abapMessageNumber = messageNumber;
            this.abapMessageParameters = new String[] { messageParameter1, messageParameter2, messageParameter3, messageParameter4 };
        }

        /// <summary>
        /// Create new RfcAbapClassicException using using message parts.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameters">Places in message text.</param>
        protected RfcAbapClassicException(String key, char messageType, String messageClass, String messageNumber, String[] messageParameters)
            : base(key)
        {
            this.key = key;
            this.abapMessageType = messageType;
            this.abapMessageClass = messageClass;
            this.abapMessageNumber = messageNumber;
            // Always holds exactly four slots. Missing parameters stay null and any beyond the
            // fourth are dropped, so indexes 0 to 3 are valid even when messageParameters is null
            // or short.
            this.abapMessageParameters = new string[4];
            if (messageParameters != null)
            {
                Array.Copy(messageParameters, this.abapMessageParameters, Math.Min(4, messageParameters.Length));
            }
        }

        /// <summary>
        /// Turns a normalized T100 text into display text. Every placeholder form is first
        /// rewritten to "&amp;1".."&amp;4", and then each one is replaced by its parameter.
        /// Example: "Order &amp; not found" with parameter 1 "4711" becomes "Order &amp;1 not
        /// found" and then "Order 4711 not found". A null template gives an empty string.
        /// </summary>
        private static String ProcessT100Message(String t100Message, String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
        {
            if (t100Message == null)
            {
                return String.Empty;
            }

            int messageLength = t100Message.Length;
            if (messageParameter1 != null)
            {
                messageLength += messageParameter1.Length;
            }

            if (messageParameter2 != null)
            {
                messageLength += messageParameter2.Length;
            }

            if (messageParameter3 != null)
            {
                messageLength += messageParameter3.Length;
            }

            if (messageParameter4 != null)
            {
                messageLength += messageParameter4.Length;
            }

            // Capacity is the template length plus all parameter lengths, so the final text
            // usually fits without regrowing. Numbers inserted for bare placeholders can still
            // push it past this, and the builder then grows as usual.
            StringBuilder sb = new StringBuilder(t100Message, messageLength);

            // Bare placeholders without a digit are numbered in the order they appear, starting at
            // 1, so "& and &" becomes "&1 and &2".
            int nextParameter = 1;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];

                // A '$' placeholder is rewritten to the '&' form. "$1".."$4" becomes "&1".."&4".
                // "$$" is an escaped literal '$' and collapses to one '$'. Any other "$x" becomes
                // "&n" followed by x, where n is the next parameter number.
                if (c == '$')
                {
                    if (i < (sb.Length - 1))
                    {
                        switch (sb[++i])
                        {
                            case '1':
                            case '2':
                            case '3':
                            case '4':
                                sb[i - 1] = '&';
                                break;
                            case '$':
                                sb.Remove(i, 1);
                                break;
                            default:
                                sb[i - 1] = '&';
                                sb.Insert(i, nextParameter++);
                                break;
                        }
                    }
                    else
                    {
                        sb[i] = '&';
                        sb.Append(nextParameter);
                    }
                }
                else if (c == '&')
                {
                    if (i < (sb.Length - 1))
                    {
                        switch (sb[++i])
                        {
                            case '1':
                            case '2':
                            case '3':
                            case '4':
                                break;
                            case '&':
                                sb.Remove(i, 1);
                                break;
                            // The "&V<digit>&" form is only looked at when at least two characters
                            // follow the 'V'. With fewer, the text is left unchanged.
                            case 'V':
                                if (i < sb.Length - 2)
                                {
                                    i++;
                                    if (sb[i] >= '1' && sb[i] <= '4' && sb[i + 1] == '&')
                                    {
                                        sb.Remove(i - 1, 1);
                                        sb.Remove(i, 1);
                                        i--;
                                    }
                                }
                                break;
                            // Any other character after '&' marks a bare placeholder, so the next
                            // parameter number is inserted in front of that character. "& x"
                            // becomes "&1 x".
                            default:
                                sb.Insert(i, nextParameter++);
                                break;
                        }
                    }
                    else
                    {
                        sb.Append(nextParameter);
                    }
                }
            }

            // StringBuilder.Replace treats a null replacement as empty, so a placeholder whose
            // parameter is null is removed from the text.
            sb.Replace("&1", messageParameter1);
            sb.Replace("&2", messageParameter2);
            sb.Replace("&3", messageParameter3);
            sb.Replace("&4", messageParameter4);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Exception signalling an ABAP logon failure immediately.
    /// </summary>
    public class RfcLogonException : RfcAbapClassicException
    {
        /// <summary>
        /// Create new RfcLogonException
        /// </summary>
        /// <param name="message">The plain text error message</param>
        public RfcLogonException(String message)
            : base("LOGON_FAILURE", message, "X")
        {
            errorCode = RfcBaseException.NCO_ERROR_LOGON_FAILURE;
        }

        /// <summary>
        /// Create new RfcLogonException via inheritance
        /// </summary>
        /// <param name="message">Message (not transported). No specific purpose.</param>
        /// <param name="innerException">Inner exception that caused the logon failure.</param>
        public RfcLogonException(String message, Exception innerException)
            : base(message, innerException)
        {
            errorCode = RfcBaseException.NCO_ERROR_LOGON_FAILURE;
        }

        /// <summary>
        /// Create new RfcLogonException via T100-message
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception</param>
        /// <param name="t100Message">The normalized T100 message</param>
        /// <param name="messageType">Message type indicator</param>
        /// <param name="messageClass">T100 message class</param>
        /// <param name="messageNumber">T100 message number</param>
        /// <param name="messageParameter1">T100 message parameter 1</param>
        /// <param name="messageParameter2">T100 message parameter 2</param>
        /// <param name="messageParameter3">T100 message parameter 3</param>
        /// <param name="messageParameter4">T100 message parameter 4</param>
        public RfcLogonException(String key, String t100Message, String messageType, String messageClass, String messageNumber,
            String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
            : base(key, t100Message, messageType, messageClass, messageNumber, messageParameter1, messageParameter2, messageParameter3, messageParameter4)
        {
            errorCode = RfcBaseException.NCO_ERROR_LOGON_FAILURE;
        }
    }

    /// <summary>
    /// Exception signalling an ABAP classic exception back to the caller.
    /// </summary>
    public class RfcAbapException : RfcAbapClassicException
    {
        /// <summary>
        /// Create new RfcAbapException using the classic method.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        public RfcAbapException(String key)
            : base(key)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_EXCEPTION;
        }

        /// <summary>
        /// Create new RfcAbapException using plain text.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="plainText">MESSAGE text sent to the client from the ABAP function module signalling the exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        public RfcAbapException(String key, String plainText, String messageType)
            : base(key, plainText, messageType)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_EXCEPTION;
        }

        /// <summary>
        /// Create new RfcAbapException using the T100 message format.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="t100Message">Normalized T100 message.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameter1">Place in message text.</param>
        /// <param name="messageParameter2">Place in message text.</param>
        /// <param name="messageParameter3">Place in message text.</param>
        /// <param name="messageParameter4">Place in message text.</param>
        public RfcAbapException(String key, String t100Message, String messageType, String messageClass, String messageNumber,
            String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
            : base(key, t100Message, messageType, messageClass, messageNumber, messageParameter1, messageParameter2, messageParameter3, messageParameter4)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_EXCEPTION;
        }

        /// <summary>
        /// Create new RfcAbapException using message parts.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameters">Places in message text.</param>
        public RfcAbapException(String key, char messageType, String messageClass, String messageNumber, String[] messageParameters)
            : base(key, messageType, messageClass, messageNumber, messageParameters)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_EXCEPTION;
        }
    }

    /// <summary>
    /// Exception signalling an ABAP message.
    /// </summary>
    public class RfcAbapMessageException : RfcAbapClassicException
    {
        /// <summary>
        /// Create new RfcAbapMessageException using plain text
        /// </summary>
        /// <param name="plainText">MESSAGE text sent to the client from the ABAP function module signalling the exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        public RfcAbapMessageException(String plainText, String messageType)
            : base(null, plainText, messageType)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_MESSAGE;
        }

        /// <summary>
        /// Create new RfcAbapMessageException using the T100 message format.
        /// </summary>
        /// <param name="t100Message">Normalized T100 message.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameter1">Place in message text.</param>
        /// <param name="messageParameter2">Place in message text.</param>
        /// <param name="messageParameter3">Place in message text.</param>
        /// <param name="messageParameter4">Place in message text.</param>
        public RfcAbapMessageException(String t100Message, String messageType, String messageClass, String messageNumber,
            String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
            : base(null, t100Message, messageType, messageClass, messageNumber, messageParameter1, messageParameter2, messageParameter3, messageParameter4)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_MESSAGE;
        }
    }

    /// <summary>
    /// Exception signalling an ABAP runtime error.
    /// </summary>
    public class RfcAbapRuntimeException : RfcAbapClassicException
    {
        /// <summary>
        /// Create new RfcAbapRuntimeException using the classic method.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="plainText">Plain text sent to the client from the ABAP function module signalling the exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        public RfcAbapRuntimeException(String key, String plainText, String messageType)
            : base(key, plainText, messageType)
        {
            errorCode = RfcBaseException.NCO_ERROR_SYSTEM_FAILURE;
        }

        /// <summary>
        /// Create new RfcAbapRuntimeException using the T100 message format.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameter1">Place in message text.</param>
        /// <param name="messageParameter2">Place in message text.</param>
        /// <param name="messageParameter3">Place in message text.</param>
        /// <param name="messageParameter4">Place in message text.</param>
        public RfcAbapRuntimeException(String key, String messageType, String messageClass, String messageNumber,
            String messageParameter1, String messageParameter2, String messageParameter3, String messageParameter4)
            : base(key, null, messageType, messageClass, messageNumber, messageParameter1, messageParameter2, messageParameter3, messageParameter4)
        {
            errorCode = RfcBaseException.NCO_ERROR_SYSTEM_FAILURE;
        }

        /// <summary>
        /// Create new RfcAbapRuntimeException using message parts.
        /// </summary>
        /// <param name="key">Key of the classic ABAP exception.</param>
        /// <param name="messageType">Severity of the conditions creating this exception.</param>
        /// <param name="messageClass">Key to T100 message table.</param>
        /// <param name="messageNumber">Number of the message in the T100 message table.</param>
        /// <param name="messageParameters">Places in message text.</param>
        public RfcAbapRuntimeException(String key, char messageType, String messageClass, String messageNumber, String[] messageParameters)
            : base(key, messageType, messageClass, messageNumber, messageParameters)
        {
            errorCode = RfcBaseException.NCO_ERROR_SYSTEM_FAILURE;
        }

        /// <summary>
        /// Create new RfcAbapRuntimeException using plain text.
        /// </summary>
        /// <param name="plaintext">Runtime error as display by ST22.</param>
        public RfcAbapRuntimeException(string plaintext)
            : base(null, plaintext, null)
        {
            errorCode = RfcBaseException.NCO_ERROR_SYSTEM_FAILURE;
        }
    }

    /// <summary>
    /// Exception signalling an ABAP class exception back to the caller.
    /// </summary>
    public class RfcAbapClassException : RfcAbapBaseException
    {
        private static RfcAbapObjectMetadata cxRemoteApplErrorMetadata;

        private IRfcAbapObject exceptionObject;

        private RfcRemoteContext remoteContext;

        /// <summary>
        /// Taken in UTC when the exception is created, not when it is thrown or sent.
        /// </summary>
        private readonly DateTime timeStamp = DateTime.UtcNow;

        /// <summary>
        /// SAP Kernel handling for class exceptions
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// Class exceptions are handled as plain ABAP exceptions.
            /// </summary>
            OFF = 0,

            /// <summary>
            /// Class exceptions are handled as WebRFC class exceptions.
            /// </summary>
            FULL = 1,

            /// <summary>
            /// Class exceptions are handled as classic ABAP exceptions packaging the exception chain.
            /// </summary>
            EXCEPTION_CHAIN = 2
        }

        /// <summary>
        /// This constructor stores the object as given, which may be null. ClassName returns null
        /// in that case.
        /// </summary>
        internal RfcAbapClassException(string message, IRfcAbapObject exceptionObject, RfcRemoteContext remoteContext)
            : base(message)
        {
            this.exceptionObject = exceptionObject;
            this.remoteContext = remoteContext;
            errorCode = RfcBaseException.NCO_ERROR_ABAP_CLASS_EXCEPTION;
        }

        /// <summary>
        /// Create new RfcAbapClassException
        /// </summary>
        /// <param name="message">Human readable description of the error</param>
        public RfcAbapClassException(String message)
            : this(message, null)
        {
            errorCode = RfcBaseException.NCO_ERROR_ABAP_CLASS_EXCEPTION;
        }

        /// <summary>
        /// Creates new RfcAbapClassException
        /// </summary>
        /// <param name="message">Human readable description of the error</param>
        /// <param name="exceptionObject">Wrapped ABAP class object</param>
        public RfcAbapClassException(string message, IRfcAbapObject exceptionObject)
            : base(message)
        {
            // A null exception object is replaced by a generated CX_REMOTE_APPL_ERROR, so this
            // constructor never leaves ExceptionObject null.
            this.exceptionObject = exceptionObject == null ? GetCxRemoteApplError(message, null) : exceptionObject;
            errorCode = RfcBaseException.NCO_ERROR_ABAP_CLASS_EXCEPTION;
        }

        /// <summary>
        /// Creates new RfcAbapClassException
        /// </summary>
        /// <param name="ex">An exception to be thrown in an ABAP class</param>
        public RfcAbapClassException(System.Exception ex)
            : base(ex.Message, ex)
        {
            this.exceptionObject = GetCxRemoteApplError(ex.Message, ex);
            errorCode = RfcBaseException.NCO_ERROR_ABAP_CLASS_EXCEPTION;
        }

        /// <summary>
        /// The ABAP class object wrapped by this exception
        /// </summary>
        public IRfcAbapObject ExceptionObject
        {
            get
            {
                return this.exceptionObject;
            }

            internal set
            {
                this.exceptionObject = value;
            }
        }

        /// <summary>
        /// RFC connection context in which this exception has been received.
        /// </summary>
        public RfcRemoteContext RemoteContext
        {
            get
            {
                return this.remoteContext;
            }

            internal set
            {
                this.remoteContext = value;
            }
        }

        /// <summary>
        /// The name of ABAP class
        /// </summary>
        public string ClassName
        {
            get
            {
                return this.exceptionObject == null ? null : this.exceptionObject.Metadata.Name;
            }
        }

        /// <summary>
        /// Builds a text of the form ";W=Type.Method,H=frameCount,E=line" followed by one
        /// ";M=Type.Method,P=file:line" entry for each frame. The first frame is the one where the
        /// exception was thrown. A stack with no frames gives ";W=unknown,H=0".
        /// </summary>
        internal string CreateCallStack()
        {
            StackTrace callerStackTrace = new StackTrace(this);
            StringBuilder sb = new StringBuilder();
            if (callerStackTrace.FrameCount > 0)
            {
                StackFrame f = callerStackTrace.GetFrame(0);
                MethodBase m = f.GetMethod();
                sb.Append(";W=");
                sb.Append(m.DeclaringType.Name);
                sb.Append('.');
                sb.Append(m.Name);
                sb.Append(",H=");
                sb.Append(callerStackTrace.FrameCount);
                sb.Append(",E=");
                sb.Append(f.GetFileLineNumber());

                foreach (StackFrame frame in callerStackTrace.GetFrames())
                {
                    m = frame.GetMethod();
                    sb.Append(";M=");
                    sb.Append(m.DeclaringType.Name);
                    sb.Append('.');
                    sb.Append(m.Name);
                    sb.Append(",P=");
                    sb.Append(frame.GetFileName());
                    sb.Append(':');
                    sb.Append(frame.GetFileLineNumber());
                }
            }
            else
            {
                sb.Append(";W=unknown,H=0");
            }

            return sb.ToString();
        }

        internal string CreateExceptionInfo()
        {
            // Produces "TIME_STAMP=" followed by 14 digits: year, month, day, hour, minute and
            // second in UTC.
            return string.Format("TIME_STAMP={0:yyyyMMddHHmmss}", this.timeStamp);
        }

        /// <summary>
        /// Builds a CX_REMOTE_APPL_ERROR object to carry a .NET error to the partner as an ABAP
        /// class exception. The class metadata is built on first use, locked, and reused for every
        /// later call.
        /// </summary>
        private static IRfcAbapObject GetCxRemoteApplError(string message, Exception ex)
        {
            if (cxRemoteApplErrorMetadata == null)
            {
                // Offsets and lengths are given as NUC and then UC values, where UC is double the
                // NUC size for CHAR and NUM. MSGID is 20 NUC and 40 UC, so MSGNO starts at 20 and
                // 40. The four STRING attributes are 8 bytes apart, which gives a total of 56 NUC
                // and 80 UC.
                var t100key = new RfcStructureMetadata("SCX_T100KEY");
                t100key.AddField(new RfcFieldMetadata("MSGID", RfcDataType.CHAR, 20, 0, 40, 0));
                t100key.AddField(new RfcFieldMetadata("MSGNO", RfcDataType.NUM, 3, 20, 6, 40));
                t100key.AddField(new RfcFieldMetadata("ATTR1", RfcDataType.STRING, 24, 48));
                t100key.AddField(new RfcFieldMetadata("ATTR2", RfcDataType.STRING, 32, 56));
                t100key.AddField(new RfcFieldMetadata("ATTR3", RfcDataType.STRING, 40, 64));
                t100key.AddField(new RfcFieldMetadata("ATTR4", RfcDataType.STRING, 48, 72));
                t100key.SetTotalLength(56, 80);
                t100key.Lock();

                cxRemoteApplErrorMetadata = new RfcAbapObjectMetadata("CX_REMOTE_APPL_ERROR");
                cxRemoteApplErrorMetadata.AddParentClass("CX_ROOT");
                cxRemoteApplErrorMetadata.AddParentClass("CX_DYNAMIC_CHECK");
                cxRemoteApplErrorMetadata.AddParentClass("CX_REMOTE_EXCEPTION");
                cxRemoteApplErrorMetadata.AddImplementedInterface("IF_MESSAGE");
                cxRemoteApplErrorMetadata.AddImplementedInterface("IF_SERIALIZABLE_OBJECT");
                cxRemoteApplErrorMetadata.AddImplementedInterface("IF_T100_MESSAGE");
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("T100KEY", t100key, RfcAttributeKind.INSTANCE, "IF_T100_MESSAGE"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("TEXTID", RfcDataType.CHAR, 32, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("KERNEL_ERRID", RfcDataType.CHAR, 30, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("IS_RESUMABLE", RfcDataType.CHAR, 1, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("DESTINATION", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_REMOTE_EXCEPTION"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_TEXT", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_TYPE", RfcDataType.CHAR, 1, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_V1", RfcDataType.CHAR, 50, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_V2", RfcDataType.CHAR, 50, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_V3", RfcDataType.CHAR, 50, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("MESSAGE_V4", RfcDataType.CHAR, 50, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("ABAP_RUNTIME_ERROR_ID", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.AddAttribute(new RfcAttributeMetadata("ABAP_RUNTIME_ERROR_TEXT", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_REMOTE_APPL_ERROR"));
                cxRemoteApplErrorMetadata.Lock();
            }

            // A null message is sent as the text "null" so the ABAP attributes are never null.
            // When an exception is given, MESSAGE_TEXT is prefixed with its type name, for example
            // "IOException: disk full".
            string text = message == null ? "null" : message;
            var cxRemoteApplError = cxRemoteApplErrorMetadata.CreateAbapObject();
            cxRemoteApplError.SetValue("MESSAGE_TEXT", ex == null ? text : ex.GetType().Name + ": " + text);
            cxRemoteApplError.SetValue("ABAP_RUNTIME_ERROR_TEXT", text);
            return cxRemoteApplError;
        }
    }

    /// <summary>
    /// Exception signalling the RFC runtime that a function name specified on a given connection called 
    /// by an ABAP client cannot be supported by the RFC server application.
    /// </summary>
    public class RfcInvalidServerFunctionException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcInvalidServerFunctionException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcInvalidServerFunctionException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_INVALID_SERVER_FUNCTION;
        }

        /// <summary>
        /// Create new RfcInvalidServerFunctionException
        /// </summary>
        /// <param name="functionName">the function name for a function handler method</param>
        /// <param name="t">type of the object defining the method</param>
        /// <param name="methodName">the name of the function handler method</param>
        /// <param name="innerExc">the nested exception</param>
        internal RfcInvalidServerFunctionException(String functionName, Type t, String methodName, Exception innerExc)
            : base("Invalid implementation for RFC server function " + functionName + " in " + t.FullName + " with method " + methodName, innerExc)
        {
            errorCode = RfcBaseException.NCO_ERROR_INVALID_SERVER_FUNCTION;
        }
    }


    /// <summary>
    /// Exception signalling the RFC runtime that a failure occurred in server function logic provided by the RFC server application.
    /// </summary>
    /// <remarks>
    /// RFC server application developers should not throw messages of this exception. It is thrown by the
    /// RFC runtime if a user-defined function handler method throws an uncaught exception.
    /// </remarks>
    public class RfcServerApplicationException : RfcBaseException
    {
        internal RfcServerApplicationException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_SERVER_FUNCTION;
        }

        /// <summary>
        /// Create new RfcServerApplicationException
        /// </summary>
        /// <param name="functionName">the name of the function module</param>
        /// <param name="methodInfo">the method info describing the failing function</param>
        /// <param name="innerExc">the exception causing the failure</param>
        internal RfcServerApplicationException(String functionName, MethodInfo methodInfo, Exception innerExc)
            : base("Uncaught exception " + innerExc.GetType().FullName + " thrown in " + methodInfo.DeclaringType.FullName + "." + methodInfo.Name + " when executing RFC server function " + functionName, innerExc)
        {
            errorCode = RfcBaseException.NCO_ERROR_SERVER_FUNCTION;
        }
    }

    /// <summary>
    /// Exception signalling the RFC runtime that a function name specified on a given connection called
    /// by an ABAP client cannot be supported by the RFC server application.
    /// </summary>
    public class RfcFunctionNotFoundException : RfcAbapClassicException
    {
        /// <summary>
        /// Create new RfcFunctionNotFoundException
        /// </summary>
        /// <param name="message">The plain text of the error message</param>
        public RfcFunctionNotFoundException(String message)
            : base("RFC_NOT_FOUND", message, null)
        {
            errorCode = RfcBaseException.NCO_ERROR_FUNCTION_NOT_FOUND;
        }

        /// <summary>
        /// Create new RfcFunctionNotFoundException
        /// </summary>
        /// <param name="functionName">Name of the requested function, that's not available</param>
        /// <param name="serverName">The name of the requested server</param>
        public RfcFunctionNotFoundException(String functionName, String serverName)
            : base("RFC_NOT_FOUND", "RFC Server function " + functionName + " not found in RFC server " + serverName, null)
        {
            errorCode = RfcBaseException.NCO_ERROR_FUNCTION_NOT_FOUND;
        }
    }

    /// <summary>
    /// Exception indicating low-level NCo problems caused by resource depletion on the client machine - out of memory, for example.
    /// </summary>
    public class RfcResourceException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcResourceException
        /// </summary>
        /// <param name="msg">Message text describing the failed operation</param>
        internal RfcResourceException(String msg) : base(msg)
        {
            errorCode = RfcBaseException.NCO_ERROR_RESOURCE;
        }
    }

    /// <summary>
    /// Exception indicating an error in the configuration of NCo.
    /// </summary>
    public class RfcConfigurationException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcConfigurationException
        /// </summary>
        /// <param name="message">Message text describing the failed operation</param>
        /// <param name="errCode">The error code</param>
        internal RfcConfigurationException(String message, int errCode) : base(message) {
            // The error code comes from the caller rather than being fixed for the class.
            errorCode = errCode;
        }
    }

    /// <summary>
    /// Thrown when a connection to a Connection Manager or RFC Gateway server is refused because
    /// because connection to the server is not allowed from the client's IP address.
    /// </summary>
    public class RfcServerAuthorizationException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcServerAuthorizationException
        /// </summary>
        /// <param name="message">Message text describing the failed operation</param>
        internal RfcServerAuthorizationException(String message)
            : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_SERVER_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Thrown when a Registered Server Program fails to log on to a Connection Manager
    /// because of an authentication error (incorrect password supplied for the Program ID, for example).
    /// </summary>
    public class RfcServerAuthenticationException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcServerAuthenticationException
        /// </summary>
        /// <param name="message">Message text describing the failed operation</param>
        internal RfcServerAuthenticationException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_SERVER_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Exception signalling a failure in background RFC processing.
    /// </summary>
    public class RfcAbapBackgroundRfcException : RfcAbapClassicException
    {
        private readonly RfcUnitID unitID;

        /// <summary>
        /// The single-argument base constructor is used, so the message is also taken as the
        /// classic exception key.
        /// </summary>
        internal RfcAbapBackgroundRfcException(string message) : this(null, message)
        {
        }

        internal RfcAbapBackgroundRfcException(RfcUnitID unitID, String message) : base(message)
        {
            this.unitID = unitID;
            errorCode = RfcBaseException.NCO_ERROR_BACKGROUND_RFC;
        }
    }

    /// <summary>
    /// Exception indicating that the function call attempt use an invalid session.
    /// </summary>
    public class RfcInvalidSessionException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcInvalidSessionException
        /// </summary>
        /// <param name="message">The Description of the error</param>
        public RfcInvalidSessionException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_SERVER_SESSION_INVALID;
        }
    }
}
