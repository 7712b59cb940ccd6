/*
 * Collects the single-byte token values that mark node kinds in BASIS XML parse data and in XML
 * serial output. Each value is the ASCII code of one printable character, and zero serves as the
 * undefined value.
 */
namespace SAP.Middleware.Connector
{
    static class BasXMLTokens
    {
        // BASIS XML parse element tokens
        internal const byte Element = (byte)'<';
        internal const byte EndElement = (byte)'>';
        internal const byte Attribute = (byte)'@';
        internal const byte Comment = (byte)'!';
        internal const byte String = (byte)'+';
        /// <summary>
        /// PI has the same byte value as Header in the serial token set below, so the byte alone
        /// does not tell which set applies.
        /// </summary>
        internal const byte PI = (byte)'?';
        internal const byte NodeText = (byte)'T';
        internal const byte AttributeText = (byte)'A';
        internal const byte Binary = (byte)'B';
        internal const byte Ref = (byte)'R';
        internal const byte CharArray = (byte)'C';

        // XML serial element tokens
        internal const byte Header = (byte)'?';
        internal const byte DeclNamespace = (byte)':';
        internal const byte OpenNamespace = (byte)'*';

        internal const byte Undefined = 0;
    }
}
