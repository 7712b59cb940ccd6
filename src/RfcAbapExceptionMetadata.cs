using System;
using System.IO;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Describes a non class-based exception (defined in function painter).
    /// </summary>
    public class RfcAbapExceptionMetadata : ISerializable
    {

        internal const string JSON_KEY = "key";
        internal const string JSON_DOC = "doc";

        /// <summary>
        /// Exception ID.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// Exception documentation.
        /// </summary>
        public readonly string Documentation;

        /// <summary>
        /// Initializes a new non class-based exception metadata instance.
        /// </summary>
        /// <param name="key">Identifier of the exception.</param>
        /// <param name="documentation">Documentation of the exception.</param>
        /// <exception cref="RfcInvalidParameterException">Key must not be null.</exception>
        public RfcAbapExceptionMetadata(string key, string documentation)
        {
            // Documentation may be null; only the key is required, since lookups and JSON rely on
            // it.
            if (key == null)
            {
                throw new RfcInvalidParameterException("the key must not be null");
            }

            Key = key;
            Documentation = documentation;
        }

        /// <summary>
        /// Initializes a new non class-based exception metadata instance.
        /// </summary>
        /// <param name="key">Identifier of the exception.</param>
        public RfcAbapExceptionMetadata(string key)
            : this(key, null)
        { }

        /// <summary>
        /// Returns the text representation of this exception.
        /// </summary>
        /// <returns>Exception key.</returns>
        public override string ToString()
        {
            return Key;
        }

        void ISerializable.Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_KEY, Key);
            // A null documentation leaves out the "doc" attribute, and reading it back gives null
            // again.
            if (Documentation != null)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DOC, Documentation);
            }
            writer.Write('}');
        }

    }
}
