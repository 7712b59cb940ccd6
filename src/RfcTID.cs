using System;
using System.Diagnostics.CodeAnalysis;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// A wrapper for a transaction ID (TID), with a unique GUID in the first 16 bytes.
    /// </summary>
    /// 
    public partial class RfcTID
    {
        //
        // valis chars used by SAP global TIDs
        private const string VALID_TID_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/_=@-";
        /// <summary>
        /// Number of characters a TID may use.
        /// </summary>
        private static readonly uint VALID_TID_CHARS_COUNT = (UInt32)VALID_TID_CHARS.Length;
        private const int TID_LENGTH = 24;

        //
        // a global TID consists of the globally unique GUID, and the ASCII presentation (24 chars) 
        private Guid guid;
        /// <summary>
        /// guid and tid always describe the same ID; neither changes after construction.
        /// </summary>
        private readonly String tid;  // belong together and don't change

        /// <summary>
        /// Default constructor; 
        /// builds a new, unique transaction ID.
        /// </summary>
        /// 
        public RfcTID()
        {
            guid = Guid.NewGuid();
            tid = GuidToTid(guid);
        }

        /// <summary>
        /// Constructor that wraps the given GUID
        /// </summary>
        /// <param name="guid">a globally unique ID (GUID);
        ///   using the GUID as transaction ID is not sufficient,
        ///   the first 16 bytes of the TID need special format.</param>
        public RfcTID(Guid guid)
        {
            // An empty GUID is rejected, so every TID built from a GUID carries a real GUID.
            if (guid.Equals(Guid.Empty))  
            {
                throw new RfcInvalidParameterException("GUID must not be empty");
            }
            this.guid = guid;
            this.tid = GuidToTid(guid);
        }

        /// <summary>
        /// Constructor that wraps the given (SAP) transaction ID
        /// </summary>
        /// <param name="tid">a transaction ID (24 ASCII chars);
        ///   the first 16 chars must be in a special format.</param>
        public RfcTID(String tid)
        {
            // Validates first, so a null, wrong-length or bad-character string never reaches
            // TidToGuid.
            if (!IsValidTID(tid))
                throw new RfcInvalidParameterException(tid == null ? "TID must not be null" : "Invalid TID: " + tid);

            this.tid = tid;
            this.guid = TidToGuid(tid);
        }



        /// <summary>
        /// Get this TID's globally unique ID (GUID)
        /// </summary>
        /// <returns>the GUID</returns>
        public Guid GUID
        {
            get { return guid; }
        }

        /// <summary>
        /// Get the ASCII representation of the transaction ID (24 chars)
        /// as it can be sent to partners.
        /// </summary>
        public String TID
        {
            get { return tid; }
        }

        /// <summary>
        /// Get this TID's the ASCII representation (24 chars) to be sent to partners.
        /// </summary>
        public override String ToString()
        {
            return tid;
        }


        /// <summary>
        /// Helper: check if this string is a valid TID.
        /// </summary>
        private static bool IsValidTID(String tid)
        {
            // A TID must be exactly 24 characters long.
            if (tid == null || tid.Length != TID_LENGTH)
            {
                return false;
            }

            // Accepts only uppercase A-Z, digits and / _ = @ -. Lowercase letters are rejected.
            return !System.Text.RegularExpressions.Regex.IsMatch(tid, "[^A-Z0-9/_=@-]");
        }
    }
}
