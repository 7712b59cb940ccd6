/*
 * Holds the mutable state of one RFC connection: identity and destination fields, logon data,
 * conversion flags, password state, header-progress flags and the last error or message fields.
 * Apart from the constructor, the only logic here is a few derived properties. The password
 * properties group PasswordState values, and ColumnBasedSerializationEnabled combines
 * serializationMask with the negotiated protocol. RfcControlHeader is a plain holder whose
 * protocol, charset, communication_cp, pcs and conversion flags share names and types with fields
 * of RfcControl.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// A field-only holder with no behaviour; its protocol, charset, communication_cp, pcs and four
    /// conversion flags have the same names and types as fields of RfcControl, plus a destination
    /// string.
    /// </summary>
    internal class RfcControlHeader
    {
        internal Int32 protocol;
        internal Int32 charset;
        internal Int32 communication_cp;
        internal String destination;
        internal byte pcs;
        internal bool conv_char;
        internal bool conv_float;
        internal bool conv_int;
        internal bool conversion;
    }

    /// <summary>
    /// All fields are internal and written directly by other code in the assembly; no property
    /// guards their values, so the constructor defaults below are the only values an instance is
    /// guaranteed to start with.
    /// </summary>
    internal class RfcControl
    {
        /// <summary>
        /// Assigned a fresh GUID in the constructor, so ToString gives each instance a distinct
        /// text even when every other field matches.
        /// </summary>
        internal Guid uuid;

        internal string functionName = "";
        internal string lastFunctionName = "";
        internal string destination;
        internal string partnerDestination;
        internal string progname;
        internal string partnerProgname;
        internal int charset;

        /// <summary>
        /// Declared const, so it is the same for every instance and cannot be reassigned, unlike
        /// communication_cp, which the constructor sets per instance.
        /// </summary>
        internal const Int32 codepage = 4103;  // fixed by definition

#pragma warning disable 169, 414
        internal Int32 communication_cp;
#pragma warning restore 169, 414
        internal byte pcs;
        internal Char rfcRole;

        internal String partnerRel;
        internal String partnerKernelRel;
        internal RFCHEADER partnerRfcHeader;

        internal string sysid;
        internal int protocol;

        internal string target;
        internal string partnerIp;
        internal string partnerIpv6;
        internal string client;
        internal byte[] scrambledPW;
        internal string lang;
        internal string user;
        internal string alias_user;
        internal string sysnr;
        internal string license;

#pragma warning disable 169, 414
        internal bool receivedCdestAsSingleFields;
#pragma warning restore 169, 414

        internal uint trace;
        internal byte useSAPGUI;
        internal byte abapDebug;
        internal string gwhost;

        internal byte ignoreConvErr;
        internal char substituteSymbol;

        internal bool getsso2;
        internal bool logonWritten;
        internal string sso2;
        internal string x509cert;
        internal string extiddata;
        internal string extidtype;

#pragma warning disable 169, 414
        internal byte[] eppBuffer;
        internal IntPtr eppHandle;
        internal string[] useSAPCodepages;
#pragma warning restore 169, 414

        internal bool sncWithoutSSO;
        internal PasswordState pwState;

        internal bool TLSClientCertificateLogon;

        internal bool connected;
        internal bool stateful;
        internal bool rfcServerResetDone;
        internal bool busy;

        internal bool conv_char;
        internal bool conv_float;
        internal bool conv_int;
        internal bool conversion;

        internal bool transactionConfirmed;

#pragma warning disable 169, 414
        internal bool inARfcMode;
        internal bool partnerUseBASXML;
        internal bool partnerSupportBASXML;
        internal bool noBASXML;
        internal RfcAbapClassException.Mode partnerUseClassException;
#pragma warning restore 169, 414

        internal bool PasswordChangeEnforced
        {
            get
            {
                // True for three states: PasswordInitial, PasswordExpired and
                // PasswordRulesEnforced.
                return pwState == PasswordState.PasswordInitial || pwState == PasswordState.PasswordExpired || pwState == PasswordState.PasswordRulesEnforced;
            }
        }

        internal bool PasswordChangePossible
        {
            get
            {
                // PasswordRulesEnforced appears here and in PasswordChangeEnforced, so both
                // properties can be true at once and callers must not treat them as exclusive.
                return pwState == PasswordState.PasswordNotExpired || pwState == PasswordState.PasswordRulesEnforced;
            }
        }

        internal bool PasswordChangeNotAllowed
        {
            get
            {
                // Covers only the two not-allowed states, neither of which appears in the other
                // two password properties.
                return pwState == PasswordState.ChangePasswordNotAllowed || pwState == PasswordState.ChangePasswordNotToday;
            }
        }

        internal bool comHeaderWritten;

        internal bool headerWritten;
        internal bool infoWritten;
        internal bool scrambleParameters;
        internal bool delta;

        internal string abapCallstack;

        internal RFC_RC rc;
        internal string t100key;
        internal string msgId;
        internal String msgTy;
        internal String msgNo;
        internal String msgV1;
        internal String msgV2;
        internal String msgV3;
        internal String msgV4;
        internal string errId;
        internal string errMessage;
        internal string sessionId;
        internal RfcAbapClassException abapClassException;

        internal RfcCancelManager cancelManager;
        internal ushort serializationMask;
        internal X509Certificate remoteCertificate;
        internal RfcPassport passport;

        internal bool eppNeedsResending;

        internal string wsAppServerInstance;

        /// <summary>
        /// Fields not set here keep their language defaults: strings and references are null, flags
        /// false, numbers zero and pwState its zero value.
        /// </summary>
        internal RfcControl()
        {
            uuid = Guid.NewGuid();

            communication_cp = 1100;
            pcs = 1;
            rfcRole = 'C';

            // Sets ignoreConvErr to 1 and uses '#' as the substitute character.
            ignoreConvErr = 1;
            substituteSymbol = '#';

            // Starting at the highest protocol value means ColumnBasedSerializationEnabled already
            // passes its protocol test; it then depends only on serializationMask.
            protocol = RFCHEADER.RFCPROT_MAX;
            transactionConfirmed = true;
            delta = true;

            this.cancelManager = new RfcCancelManager();
            receivedCdestAsSingleFields = false;
        }

        /// <summary>
        /// The two headers differ only in their last byte. Being static arrays, they are shared by
        /// all instances, and writing one element changes it for every connection.
        /// </summary>
        internal static Byte[] COM_HEADER = { 0xD9, 0xC6, 0xC3, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0 };
        internal static Byte[] TRACE_COM_HEADER = { 0xD9, 0xC6, 0xC3, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xE3 };

        internal bool ColumnBasedSerializationEnabled
        {
            get
            {
                // Needs a nonzero mask and a protocol of 0 or at least 5. For example, mask 1 with
                // protocol 4 gives false, and mask 1 with protocol 0 gives true. The constructor
                // leaves the mask at 0, so the result is false until the mask is set.
                return serializationMask != 0 && (protocol >= 5 || protocol == 0);
            }
        }

        public override string ToString()
        {
            return "RfcControl " + uuid.ToString();
        }
    }
}
