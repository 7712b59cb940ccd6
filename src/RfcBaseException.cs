using System;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Base class of all exceptions thrown by NCo.
    /// </summary>
    public abstract class RfcBaseException : Exception
    {
        // Error codes carried in errorCode. The numbers are kept stable; do not renumber.
        /// <summary>No specific error code.</summary>
        public const int NCO_ERROR_UNSPECIFIED = 0;
        /// <summary>A communication partner does not support the requested feature.</summary>
        public const int NCO_ERROR_UNSUPPORTED_PARTNER = 1;
        /// <summary>A call was made concurrently where this is not allowed.</summary>
        public const int NCO_ERROR_CONCURRENT_CALL = 2;
        /// <summary>A classic ABAP exception.</summary>
        public const int NCO_ERROR_ABAP_EXCEPTION = 3;
        /// <summary>An ABAP message.</summary>
        public const int NCO_ERROR_ABAP_MESSAGE = 4;
        /// <summary>An ABAP class exception.</summary>
        public const int NCO_ERROR_ABAP_CLASS_EXCEPTION = 5;
        /// <summary>A system failure or runtime error in the partner.</summary>
        public const int NCO_ERROR_SYSTEM_FAILURE = 6;
        /// <summary>The logon failed.</summary>
        public const int NCO_ERROR_LOGON_FAILURE = 7;
        /// <summary>The server function implementation is not valid.</summary>
        public const int NCO_ERROR_INVALID_SERVER_FUNCTION = 8;
        /// <summary>The server function raised an exception.</summary>
        public const int NCO_ERROR_SERVER_FUNCTION = 9;
        /// <summary>The function module was not found.</summary>
        public const int NCO_ERROR_FUNCTION_NOT_FOUND = 10;
        /// <summary>A resource could not be obtained.</summary>
        public const int NCO_ERROR_RESOURCE = 11;
        /// <summary>A configuration parameter is missing or invalid.</summary>
        public const int NCO_ERROR_MISSING_PARAMETER = 12;
        /// <summary>Access to the server was denied.</summary>
        public const int NCO_ERROR_SERVER_ACCESS_DENIED = 13;
        /// <summary>Failure in background RFC processing.</summary>
        public const int NCO_ERROR_BACKGROUND_RFC = 14;
        /// <summary>The server session is invalid.</summary>
        public const int NCO_ERROR_SERVER_SESSION_INVALID = 15;
        /// <summary>An object is in a state that does not allow the operation.</summary>
        public const int NCO_ERROR_INVALID_STATE = 16;
        /// <summary>A timeout occurred.</summary>
        public const int NCO_ERROR_TIMEOUT = 17;
        /// <summary>Data could not be serialized or deserialized.</summary>
        public const int NCO_ERROR_SERIALIZATION = 18;
        /// <summary>The partner violated the protocol.</summary>
        public const int NCO_INVALID_PROTOCOL = 19;

        internal int errorCode = NCO_ERROR_UNSPECIFIED;

        internal RfcBaseException(String message) : base(message)
        {
        }

        internal RfcBaseException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception indicating an error in the communication with the partner.
    /// </summary>
    public class RfcCommunicationException : RfcBaseException
    {
        private readonly CPIC_CM cpicErrorCode;

        /// <summary>
        /// Create new RfcCommunicationException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="errCode">the error code</param>
        internal RfcCommunicationException(String message, int errCode) : base(message)
        {
            errorCode = errCode;
        }

        /// <summary>
        /// Create new RfcCommunicationException for a CPIC return code
        /// </summary>
        /// <param name="cpicErrorCode">the CPIC return code</param>
        /// <param name="message">the message describing the exception</param>
        /// <param name="errCode">the error code</param>
        internal RfcCommunicationException(CPIC_CM cpicErrorCode, String message, int errCode) : this(message, errCode)
        {
            this.cpicErrorCode = cpicErrorCode;
        }

        internal CPIC_CM CpicErrorCode
        {
            get
            {
                return this.cpicErrorCode;
            }
        }

        /// <summary>
        /// Set by the CPIC layer when the exception reports a communication event that arrived as
        /// a message on the connection; the reader then skips to the end of that message.
        /// </summary>
        internal bool HasCpicMessage { get; set; }
    }

    /// <summary>
    /// Exception indicating that a running communication was canceled.
    /// </summary>
    public class RfcCommunicationCanceledException : RfcCommunicationException
    {
        /// <summary>
        /// Create new RfcCommunicationCanceledException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcCommunicationCanceledException(String message) : base(message, RfcBaseException.NCO_ERROR_UNSPECIFIED)
        {
        }
    }

    /// <summary>
    /// Exception indicating that the partner closed the connection.
    /// </summary>
    public class RfcCommunicationClosedException : RfcCommunicationException
    {
        /// <summary>
        /// Create new RfcCommunicationClosedException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcCommunicationClosedException(String message) : base(message, RfcBaseException.NCO_ERROR_UNSPECIFIED)
        {
        }
    }

    /// <summary>
    /// Exception indicating that an object is not in a state that allows the requested operation.
    /// </summary>
    public class RfcInvalidStateException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcInvalidStateException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcInvalidStateException(String message) : base(message)
        {
            errorCode = RfcBaseException.NCO_ERROR_INVALID_STATE;
        }

        /// <summary>
        /// Create new RfcInvalidStateException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="innerException">the exception that caused this one</param>
        internal RfcInvalidStateException(String message, Exception innerException) : base(message, innerException)
        {
            errorCode = RfcBaseException.NCO_ERROR_INVALID_STATE;
        }
    }

    /// <summary>
    /// Exception indicating that a parameter passed to NCo is not valid.
    /// </summary>
    public class RfcInvalidParameterException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcInvalidParameterException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcInvalidParameterException(String message) : base(message)
        {
        }

        /// <summary>
        /// Create new RfcInvalidParameterException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="innerException">the exception that caused this one</param>
        internal RfcInvalidParameterException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception indicating that a value cannot be converted to or from the requested type.
    /// </summary>
    public class RfcTypeConversionException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcTypeConversionException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcTypeConversionException(String message) : base(message)
        {
        }

        /// <summary>
        /// Create new RfcTypeConversionException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="innerException">the exception that caused this one</param>
        internal RfcTypeConversionException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception indicating that data could not be serialized or deserialized.
    /// </summary>
    public class RfcSerializationException : RfcBaseException
    {
        /// <summary>
        /// Component in which the serialization error occurred.
        /// </summary>
        public enum RfcComponent
        {
            /// <summary>Not known</summary>
            UNKNOWN,
            /// <summary>RFC protocol</summary>
            RFC,
            /// <summary>RFC XML protocol</summary>
            RFC_XML,
            /// <summary>Metadata</summary>
            META_2,
            /// <summary>Generic RFC data handling</summary>
            RfcGeneric,
            /// <summary>XML document</summary>
            XML_DOCUMENT,
            /// <summary>XML writer</summary>
            Xml,
        }

        private readonly RfcComponent component;

        /// <summary>
        /// Create new RfcSerializationException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcSerializationException(String message) : this(message, RfcComponent.UNKNOWN)
        {
        }

        /// <summary>
        /// Create new RfcSerializationException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="component">the component in which the error occurred</param>
        internal RfcSerializationException(String message, RfcComponent component) : base(message)
        {
            this.component = component;
            errorCode = RfcBaseException.NCO_ERROR_SERIALIZATION;
        }

        /// <summary>
        /// Create new RfcSerializationException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        /// <param name="component">the component in which the error occurred</param>
        /// <param name="innerException">the exception that caused this one</param>
        internal RfcSerializationException(String message, RfcComponent component, Exception innerException) : base(message, innerException)
        {
            this.component = component;
            errorCode = RfcBaseException.NCO_ERROR_SERIALIZATION;
        }

        /// <summary>
        /// The component in which the error occurred
        /// </summary>
        public RfcComponent Component
        {
            get
            {
                return this.component;
            }
        }
    }

    /// <summary>
    /// Exception indicating that a passport could not be read or written.
    /// </summary>
    public class RfcPassportException : RfcBaseException
    {
        /// <summary>
        /// Create new RfcPassportException
        /// </summary>
        /// <param name="message">the message describing the exception</param>
        internal RfcPassportException(String message) : base(message)
        {
        }
    }
}
