using System;
using System.Linq;
using System.Text;
using System.IO;

namespace SAP.Middleware.Connector
{
    ///<summary>Represents the meta data of an ABAP Object attribute.</summary>
    public class RfcAttributeMetadata : RfcElementMetadata, IRfcTracable
    {
        internal const string JSON_KIND = "kind";
        internal const string JSON_READONLY = "readonly";
        internal const string JSON_DECLARING_CLASS = "declClass";

        /// <summary>
        /// These are set once in the constructor. Only DefaultValue and ReadOnly can change
        /// afterwards, and those two do affect equivalence.
        /// </summary>
        public readonly RfcAttributeKind AttributeKind;
        public readonly string DeclaringClass;

        string defaultValue;
        bool readOnly;

        internal RfcAttributeMetadata(string name, IRfcTypeMetadata typeMetadata, RfcAttributeKind attributeKind, string declaringClass) 
            : base(name, typeMetadata)
        {
            // Every public constructor chains here, so each instance always has a non-empty
            // DeclaringClass, and Serialize can call ToString on it without a null check.
            if (string.IsNullOrEmpty(declaringClass)) {
                throw new RfcInvalidParameterException("declaringClass must not be null or empty");
            }

            this.AttributeKind = attributeKind;
            this.DeclaringClass = declaringClass;
        }

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Attribute name</param>
        ///<param name="typeMetadata">Struture meta data</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcStructureMetadata typeMetadata, RfcAttributeKind attributeKind, string declaringClass)
            : this(name, (IRfcTypeMetadata) typeMetadata, attributeKind, declaringClass) {}

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Attribute name</param>
        ///<param name="typeMetadata">ITable meta data</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcTableMetadata typeMetadata, RfcAttributeKind attributeKind, string declaringClass)
            : this(name, (IRfcTypeMetadata) typeMetadata, attributeKind, declaringClass) {}

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Attribute name</param>
        ///<param name="typeMetadata">ABAP Object meta data</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcAbapObjectMetadata typeMetadata, RfcAttributeKind attributeKind, string declaringClass)
               : this(name, (IRfcTypeMetadata)typeMetadata, attributeKind, declaringClass) { }

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Attributename</param>
        ///<param name="dataType">Data type</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcDataType dataType, RfcAttributeKind attributeKind, string declaringClass)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType), attributeKind, declaringClass) { }

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Field name</param>
        ///<param name="dataType">Data type</param>
        ///<param name="length">Non-Unicode length</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcDataType dataType, int length, RfcAttributeKind attributeKind, string declaringClass)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType, length), attributeKind, declaringClass) { }

        ///<summary>Initializes a new instance of the RfcAttributeMetadata class</summary>
        ///<param name="name">Field name</param>
        ///<param name="dataType">Scalar data type</param>
        ///<param name="nucLength">Non-Unicode length</param>
        ///<param name="ucLength">Unicode length</param>
        ///<param name="decimals">Decimal shift</param>
        ///<param name="attributeKind">Kind of attribute</param>
        ///<param name="declaringClass">Name of declaring global ABAP Objects class</param>
        public RfcAttributeMetadata(string name, RfcDataType dataType, int nucLength, int ucLength, int decimals, RfcAttributeKind attributeKind, string declaringClass)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType, nucLength, ucLength, decimals), attributeKind, declaringClass) { }

        ///<summary>Default value of the attribute</summary>
        public string DefaultValue {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        ///<summary>Whether the attribute is read-only</summary>
        public bool ReadOnly {
            get { return readOnly; }
            set { readOnly = value; }
        }

        internal static RfcAttributeKind CharToAttributeKind(char c)
        {
            // Maps the single-character kind code: '0' is INSTANCE, '1' is CLASS and '2' is
            // CONSTANT. Any other character throws, so an unknown code cannot pass through
            // silently.
            switch (c) {
                case '0':
                    return RfcAttributeKind.INSTANCE;
                case '1':
                    return RfcAttributeKind.CLASS;
                case '2':
                    return RfcAttributeKind.CONSTANT;
                default:
                    throw new RfcInvalidParameterException("Cannot convert '" + Convert.ToString(c) + "' into RfcAttributeKind (INSTANCE, CLASS, or CONSTANT)");
            }
        }

        internal override string GetDescription()
        {
            return "ATTRIBUTE " + Name;
        }

        internal override bool IsEquivalentTo(RfcElementMetadata other, MetadataPairList mdpList)
        {
            // Any element that is not an attribute, including null, is never equivalent.
            RfcAttributeMetadata otherAttribute = other as RfcAttributeMetadata;
            if (otherAttribute == null)
                return false;
            // Only the read-only flag, the default value and the base element data are compared.
            // AttributeKind and DeclaringClass are not part of equivalence, so an INSTANCE and a
            // CONSTANT attribute with otherwise equal data count as equivalent.
            return this.readOnly == otherAttribute.readOnly
                && RfcUtilities.IsValueEqual<string>(this.defaultValue, otherAttribute.defaultValue)
                && base.IsEquivalentTo(other, mdpList);
        }

        ///<summary>String representation for debugging and tracing purposes</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.AttributeKind.ToString());
            sb.Append(' ');
            // The resulting text reads "KIND readonly NAME:TYPE [default:VALUE]", for example
            // "CONSTANT readonly MAX:INT4 [default:10]". The readonly word appears only when the
            // flag is set.
            if (readOnly) {
                sb.Append("readonly ");
            }
            sb.Append(Name);
            sb.Append(':');
            sb.Append(this.TypeMetadata.GetDescription());
            // The same null-versus-empty rule as the JSON output applies here. An empty default
            // prints as " [default:]".
            if (defaultValue != null) { 
                sb.Append(" [default:");
                sb.Append(defaultValue);
                sb.Append(']');
            }
            return sb.ToString();
        }

        void IRfcTracable.WriteTo(RfcTrace trace)
        {
            StreamWriter writer = trace.Writer;
            // The trace line starts with the kind, followed by a space. The shared element output
            // is then appended, so the prefix must be written before that call.
            writer.Write(this.AttributeKind.ToString());
            writer.Write(' ');
            WriteToForChildClasses(trace, true);
        }

        internal override void Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, this.Name);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_DECLARING_CLASS, this.DeclaringClass.ToString());
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_KIND, this.AttributeKind.ToString());
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_READONLY, this.readOnly);
            // A null default value leaves the pair out entirely. An empty string is still written,
            // so readers can tell "no default" from "empty default".
            if (this.defaultValue != null) {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DEFAULT_VALUE, this.defaultValue);
            }
            // Documentation is left out when it is null or empty. This differs from the default
            // value, where only null is left out.
            if (!string.IsNullOrEmpty(this.Documentation)) {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DOCUMENTATION, this.Documentation);
            }
            // The type is always written last. Each optional pair above writes its own leading
            // comma, so the separators stay valid whichever optional pairs appear.
            writer.Write(',');
            SerializeType(writer, this.TypeMetadata);
            writer.Write('}');
        }
    }
}
