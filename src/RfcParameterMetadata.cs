using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This class separates RFC_FUNCTION's metadata from the actual data and holds a parameter's meta data.
    /// RfcParameterMetadata objects are immutable.
    /// </summary>
    public class RfcParameterMetadata : RfcElementMetadata, IRfcTracable
    {
        /// <summary>
        /// Indicated whether a parameter needs serialization
        /// </summary>
        public readonly bool Optional;

        /// <summary>
        /// Stores the default value of the parameters element unprocessed
        /// </summary>
        private string defaultValue;
        /// <summary>
        /// The direction of the parameter passing (IMPORT, ...)
        /// </summary>
        private RfcDirection direction;


        /// <summary>
        /// A TABLES direction is accepted only with TABLE type metadata, and the check throws
        /// before any field is assigned.
        /// </summary>
        internal RfcParameterMetadata(String name, IRfcTypeMetadata typeMetadata, RfcDirection direction, bool optional)
            : base(name, typeMetadata)
        {
            if (direction == RfcDirection.TABLES && typeMetadata.DataType != RfcDataType.TABLE)
            {
                throw new RfcInvalidParameterException(typeMetadata.DataType + " cannot be added as " + direction + " parameter");
            }
            Direction = direction;
            Optional = optional;
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or EXPORT parameters with
        /// a structure element type
        /// </summary>
        public RfcParameterMetadata(String name, RfcStructureMetadata typeMetadata, RfcDirection direction, bool optional)
            : this(name, (IRfcTypeMetadata)typeMetadata, direction, optional)
        {
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or TABLES parameters with
        /// an internal table element type
        /// </summary>
        public RfcParameterMetadata(String name, RfcTableMetadata typeMetadata, RfcDirection direction, bool optional)
            : this(name, (IRfcTypeMetadata)typeMetadata, direction, optional)
        {
            if (direction == RfcDirection.TABLES)
            {   // adding a table with structure elements or a structured table type is not allowed
                // A TABLES parameter needs a named line type without deep (TYPE2) nesting; flat
                // (TYPE0) and structure-nested (TYPE1) line types are accepted.
                if (typeMetadata.LineType.NestingType == RfcStructureNestingType.TYPE2 || typeMetadata.LineType.Name.Length == 0)
                {
                    throw new RfcInvalidParameterException("Passed table metadata contains fields that are not allowed in a table parameter of a function module");
                }
            }
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING parameters with
        /// a VARIANT DataType
        /// </summary>
        public RfcParameterMetadata(String name, RfcAbapObjectMetadata typeMetadata, RfcDirection direction, bool optional)
            : this(name, (IRfcTypeMetadata)typeMetadata, direction, optional)
        {
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or EXPORT parameters for
        /// scalar element types
        /// </summary>
        public RfcParameterMetadata(String name, RfcDataType dataType, RfcDirection direction, bool optional)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType), direction, optional)
        {
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or EXPORT parameters for
        /// scalar element types
        /// </summary>
        public RfcParameterMetadata(String name, RfcDataType dataType, int length, RfcDirection direction, bool optional)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType, length), direction, optional)
        {
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or EXPORT parameters for
        /// character type elements (CHAR, BYTE, or NUM)
        /// </summary>
        public RfcParameterMetadata(String name, RfcDataType dataType, int nucLength, int ucLength, RfcDirection direction, bool optional)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType, nucLength, ucLength), direction, optional)
        {
        }

        /// <summary>
        /// This constructor is used to define IMPORT, CHANGING or EXPORT parameters for
        /// character type elements (CHAR, BYTE, or NUM)
        /// </summary>
        public RfcParameterMetadata(String name, RfcDataType dataType, int nucLength, int ucLength, int decimals, RfcDirection direction, bool optional)
            : this(name, RfcScalarMetadata.GetScalarMetadata(dataType, nucLength, ucLength, decimals), direction, optional)
        {
        }

        /// <summary>
        /// Indication whether the parameter is an IMPORT, a CHANGING, an EXPORT or a TABLES parameter
        /// </summary>
        public RfcDirection Direction
        {
            get { return direction; }
            internal set { direction = value; }
        }

        /// <summary>
        /// True if the two values share any bit, so passing combined flags matches any one of them.
        /// </summary>
        internal bool DirectionMatch(RfcDirection direction)
        {
            return (((int)this.direction & (int)direction) != 0);
        }

        /// <summary>
        /// Only the letters I, E, C and T are accepted, case-sensitive; any other character throws.
        /// </summary>
        internal static RfcDirection CharToRfcDirection(char c)
        {
            switch (c)
            {
                case 'I':
                    return RfcDirection.IMPORT;
                case 'E':
                    return RfcDirection.EXPORT;
                case 'C':
                    return RfcDirection.CHANGING;
                case 'T':
                    return RfcDirection.TABLES;
                default:
                    throw new RfcInvalidParameterException("Cannot convert '" + c + "' into RfcDirection (IMPORT, EXPORT, CHANGING, or TABLES)");
            }
        }

        /// <summary>
        /// Provides the default value of the element with parenthesis removed.
        /// Part of the value help of the parameter from the ABAP Dictionary (only during connect)
        /// </summary>
        public string DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        /// <summary>
        /// Provides a string representation of this object, used like a .toString() method
        /// </summary>
        /// <returns></returns>
        internal override string GetDescription()
        {
            return "PARAMETER " + Name;
        }


        /// <summary>
        /// Provides a string representation of RfcParameter metadata object, used like a .toString() method
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Direction.ToString());
            sb.Append(" ");
            sb.Append(Name);
            sb.Append(":");

            if (Direction == RfcDirection.TABLES)
            {   // table metadata do not have a name nor an indication if it is optional
                // For TABLES the description shows the line type rather than the table type.
                sb.Append(((RfcTableMetadata)TypeMetadata).LineType.GetDescription());
            }
            else
            {
                sb.Append(TypeMetadata.GetDescription());
                if (Optional)
                {
                    // Optional parameters always print their default, including a null default,
                    // through RobustToString.
                    sb.Append(" [optional:").Append(RfcUtilities.RobustToString(defaultValue)).Append("]");
                }
                else if (defaultValue != null)
                {
                    sb.Append(" [").Append(defaultValue).Append("]");
                }
            }
            return sb.ToString();
        }

        void IRfcTracable.WriteTo(RfcTrace trace)
        {
            StreamWriter writer = trace.Writer;
            writer.Write(Direction.ToString());
            writer.Write(' ');
            WriteToForChildClasses(trace, false);
            if (Optional)
            {
                writer.Write(" optional");
            }
            if (DefaultValue != null)
            {
                writer.Write(" [default: ");
                writer.Write(DefaultValue);
                writer.Write(']');
            }
            writer.WriteLine();
        }



        internal const string JSON_DIRECTION = "direction";
        internal const string JSON_OPTIONAL = "optional";
        internal const string JSON_RECORD_FIELD_NAME = "recordFieldName"; // in combination with JSON_NAME, we must not use RFC_RECORD

        internal override void Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_DIRECTION, direction.ToString());
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_OPTIONAL, Optional);
            // Default and documentation are left out when null or empty, so a reader has to treat
            // a missing key as "none".
            if (!string.IsNullOrEmpty(defaultValue))
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DEFAULT_VALUE, defaultValue);
            }
            if (!string.IsNullOrEmpty(Documentation))
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DOCUMENTATION, Documentation);
            }
            writer.Write(',');
            // A TABLES parameter whose table type has no DDIC name is serialized as its line type;
            // everything else is serialized as its own type.
            SerializeType(writer, (direction != RfcDirection.TABLES || !string.IsNullOrEmpty(TypeMetadata.DdicName) || TypeMetadata.DataType != RfcDataType.TABLE)
                ? TypeMetadata : ((RfcTableMetadata)TypeMetadata).LineType);
            writer.Write('}');
        }
    }
}
