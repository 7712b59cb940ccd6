namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Range of serialization versions announced in the WebSocket handshake.
    /// </summary>
    internal static class RfcConstants
    {
        internal const string sz_ser_version = "1";
        internal const string ser_version = "1";
    }

    internal static class CGlobals
    {
        internal const string CR_LF = "\r\n";
    }

    internal static class NCo2_RfcProtocols
    {
        /// <summary>
        /// Protocol word bit: the partner takes compressed tables.
        /// </summary>
        internal const int CompressSupport = (int)RFCPROT.LZ_COMPRESSION;
    }

    internal static class NCo2_AbapCodePageConstants
    {
        /// <summary>
        /// RfcControl.pcs of a Unicode partner.
        /// </summary>
        internal const byte UnicodePCS = 2;
    }
}
