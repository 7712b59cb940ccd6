using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This class represents a single lookup error that occurred 
    /// during retrieval of the Repository metadata
    /// </summary>
    public class RfcLookupError
    {
        /// <summary>
        /// The name of the metadata that could not be retrieved
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// The error message bound to the failed metadata lookup
        /// </summary>
        public readonly string Message;

        // -----------------------------------------------------
        internal RfcLookupError(string name, string message)
        {
            // Name is stored as given, so it may be null, and LookupFailed then never matches it.
            Name = name;
            if (message != null)
                message = message.Trim();
            // A null, empty or whitespace-only message becomes "unspecified error", so Message is
            // never null or blank.
            Message = string.IsNullOrEmpty(message) ? "unspecified error" : message;
        }

        // -----------------------------------------------------
        /// <summary>
        /// Returns a string representation of this lookup error; containing of
        /// the name of the failed metadata object and the message.
        /// </summary>
        /// <returns>A string representing this lookup error</returns>
        public override string ToString()
        {
            return Name + ": " + Message;
        }
    }

    /// <summary>
    /// Represents a list of lookup errors that may occur during retrieval 
    /// of repository metadata.
    /// </summary>
    public class RfcLookupErrorList : List<RfcLookupError>
    {
        /// <summary>
        /// Only the library creates these lists; callers can read them but cannot construct one.
        /// </summary>
        internal RfcLookupErrorList()
        {
        }

        // -----------------------------------------------------
        /// <summary>
        /// Returns the first occurrance of the lookup error with 
        /// the given name in this list of errors. 
        /// </summary>
        /// <param name="name">The name of the metadata that was not found</param>
        /// <returns>Returns the failed lookup or null if this repository 
        /// metadata lookup succeeded</returns>
        public RfcLookupError LookupFailed(string name)
        {
            // Linear scan in insertion order, so with duplicate names the earliest entry wins. A
            // null name throws, because Equals is called on it.
            foreach (RfcLookupError error in this)
                if (name.Equals(error.Name))
                    return error;
            return null;
        }

        // -----------------------------------------------------
        /// <summary>
        /// Returns a string representation of this repository lookup errors; containing of
        /// the names of the failed metadata objects and the messages of the errors.
        /// </summary>
        /// <returns>A string representing the lookup errors</returns>
        public override string ToString()
        {
            // Each error is followed by a single '\n', so a non-empty result ends with a newline
            // and an empty list gives an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (RfcLookupError error in this)
            {
                sb.Append(error.ToString());
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
