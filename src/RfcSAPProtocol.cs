namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Values of the RFC protocol: bits of the protocol word (RFCID.Protocol), the length marker of
    /// a container header and the binary XML header bytes.
    /// </summary>
    internal static class RfcSAPProtocol
    {
        // protocol word bits, beside those of RFCPROT
        internal const int SAPCOMPR_BIT = 0x0002;
        internal const int SAPBASXML_BIT = 0x1000;

        /// <summary>
        /// leng16 of a container header whose length is in leng32.
        /// </summary>
        internal const short SAP_INT4_REQUIRED = -1;

        /// <summary>
        /// RFCID.UseClassExceptions value for the exception chain mode (0x01 is the full mode).
        /// </summary>
        internal const byte RFC_EXCEPTION_IN_EXCEPTION_CHAIN = 0x02;

        // RFC_BASXML_INFO bytes, as BasXMLOutputStream writes them
        internal const byte RFC_BASXML_V1 = 1;
        internal const byte RFC_BASXML_V2 = 2;
        internal const byte RFC_BASXML_COMPRESSION_LZC = 1;
    }
}
