/*
 * Declares the abstract byte sink for XML output, with single-byte and length-bounded array writes
 * plus Flush and Close, and holds constants that derived writers share.
 */
namespace SAP.Middleware.Connector
{
    /* ** Class XmlOutputStream ** */

    abstract class XmlOs
    {
        protected XmlOs()
        {
        }

        // Convenient miscellaneous constants
        internal const string ITEM_UC = "item";

        /// <summary>
        /// Each marker byte is the ASCII code of the character shown. UTF8_PI and UTF8_HEADER use
        /// the same byte, so the value alone cannot tell them apart.
        /// </summary>
        internal const byte UTF8_SLASH = (byte)'/';
        internal const byte UTF8_ELEMENT = (byte)'<';
        internal const byte UTF8_END_ELEMENT = (byte)'>';
        internal const byte UTF8_ATTRIBUTE = (byte)'@';
        internal const byte UTF8_COMMENT = (byte)'!';
        internal const byte UTF8_STRING = (byte)'+';
        internal const byte UTF8_PI = (byte)'?';
        internal const byte UTF8_NODE_TEXT = (byte)'T';
        internal const byte UTF8_ATTRIBUTE_TEXT = (byte)'A';
        internal const byte UTF8_BINARY = (byte)'B';
        internal const byte UTF8_REF = (byte)'R';
        internal const byte UTF8_CHAR_ARRAY = (byte)'C';
        internal const byte UTF8_HEADER = (byte)'?';
        internal const byte UTF8_DECL_NAMESPACE = (byte)':';
        internal const byte UTF8_OPEN_NAMESPACE = (byte)'*';
        /// <summary>
        /// 255 lies outside the character codes used by the other markers.
        /// </summary>
        internal const byte UNDEFINED = 255;
        internal const byte UTF8_PURE = (byte)'[';
        internal const byte UTF8_C = 0x43;
        internal const byte UTF8_E = 0x45;
        internal const byte UTF8_L = 0x4C;
        internal const byte UTF8_M = 0x4D;
        internal const byte UTF8_N = 0x4E;
        internal const byte UTF8_R = 0x52;
        internal const byte UTF8_V = 0x56;
        internal const byte UTF8_X = 0x58;

        internal static byte[] itemUTF8 = new byte[] { 0x69, 0x74, 0x65, 0x6D, 0x00 };
        /// <summary>
        /// Indexed by a nibble value from 0 to 15, giving uppercase digits. For example, 10 gives
        /// 'A' and 15 gives 'F'.
        /// </summary>
        internal static char[] HEX_UC = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Numeric character references kept as char arrays so they can be written directly.
        /// </summary>
        internal static char[] LESSTHAN = "&#60;".ToCharArray();
        internal static char[] GREATERTHAN = "&#62;".ToCharArray();
        internal static char[] AMPERSAND = "&#38;".ToCharArray();

        internal abstract void Close();
        internal abstract void Write(byte value);
        internal abstract void Write(byte[] value, int len);
        internal abstract void Flush();
    }
}
