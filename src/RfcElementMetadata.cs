using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Abstract class representing metadata for RFC element (field, parameter)
    /// </summary>
    public abstract class RfcElementMetadata : IRfcTracable, ISerializable
    {

        internal const string JSON_NAME = "name";
        internal const string JSON_DDIC_NAME = "ddicName";
        internal const string JSON_DOCUMENTATION = "doc";
        internal const string JSON_ABAP_TYPE = "abapType";
        internal const string JSON_DECIMALS = "decimals";
        internal const string JSON_NUC_LENGTH = "nucLength";
        internal const string JSON_UC_LENGTH = "ucLength";
        internal const string JSON_DEFAULT_VALUE = "default";

        /// <summary>
        /// Default value for the create field, when combined with a data type metadata name key.
        /// </summary>
        internal const bool DEFAULT_CREATE = true;

        /// <summary>
        ///  Name of the ABAP entity
        /// </summary>
        public readonly String Name;

        private IRfcTypeMetadata typeMetadata;

        private Object extendedDescription;

        private String documentation;


        internal RfcElementMetadata(String name, IRfcTypeMetadata typeMetadata)
        {
            if (name == null)
            {
                throw new RfcInvalidParameterException("RfcElementMetadata: name must not be null");
            }

            // The name is stored upper-case, so lookups and equivalence checks do not depend on
            // how the caller cased it.
            Name = name.ToUpper();
            TypeMetadata = typeMetadata;
        }

        /// <summary>
        /// Abstract method to retrieve metadata description.
        /// </summary>
        /// <returns></returns>
        internal abstract String GetDescription();

        /// <summary>
        /// Abstract method to serialize via a TextWriter.
        /// </summary>
        /// <param name="writer">TextWriter</param>
        internal abstract void Serialize(System.IO.TextWriter writer);

        /// <summary>
        /// Value type metadata accessor.
        /// </summary>
        internal IRfcTypeMetadata TypeMetadata
        {
            get
            {
                return typeMetadata;
            }

            set
            {
                // The type metadata may never be null, because DataType, the lengths and Decimals
                // read from it without checking.
                if (value == null)
                {
                    throw new RfcInvalidParameterException("RfcElementMetadata: value type (metadata) must not be null");
                }
                typeMetadata = value;
            }
        }

        /// <summary>
        /// Returns the documentation text for the ABAP entity, if available.
        /// </summary>
        /// <remarks>
        /// The documentation comes from the ABAP Dictionary. Documentation will not be available
        /// for all ABAP entities. In this case, this method will return <code>null</code>.
        /// </remarks>
        /// <returns>Documentation text of ABAP entity</returns>
        
        public string Documentation
        {
            get
            {
                return this.documentation;
            }

            internal set
            {
                // An empty documentation text is stored as null, so callers only have to test for
                // null.
                this.documentation = ((value != null) && (value.Length == 0)) ? null : value;
            }
        }

        /// <summary>
        /// Extended description settings.
        /// </summary>
        public object ExtendedDescription
        {
            get
            {
                return this.extendedDescription;
            }

            set
            {
                this.extendedDescription = value;
            }
        }

        /// <summary>
        /// Returns the ABAP dictionary type of this data container component (field or parameter).
        /// </summary>
        /// <returns><see cref="RfcDataType"/> of the ABAP dictionary type of the component</returns>
        public RfcDataType DataType
        {
            get
            {
                return typeMetadata.DataType;
            }
        }

        /// <summary>
        /// Access method to metadata. Use this to determine the metadata of structures.
        /// </summary>
        /// <exception cref="RfcInvalidStateException">Data type is not of value type <see cref="RfcDataType"/></exception>
        /// <returns>Structure metadata of another structure or deep data type instance.</returns>
        public RfcStructureMetadata ValueMetadataAsStructureMetadata
        {
            get
            {
                // Each ValueMetadataAs accessor checks DataType before casting, so a wrong kind
                // raises RfcInvalidStateException instead of InvalidCastException.
                if (DataType != RfcDataType.STRUCTURE)
                {
                    throw new RfcInvalidStateException("Value metadata " + typeMetadata.GetDescription() + " cannot be converted into structure metadata");
                }

                return (RfcStructureMetadata)typeMetadata;
            }
        }

        /// <summary>
        /// Access method to metadata. Use this to determine the metadata of (internal) tables.
        /// </summary>
        /// <exception cref="RfcInvalidStateException">Data type is not of value type <see cref="RfcDataType"/></exception>
        /// <returns>Table metadata of another ABAP (internal) table.</returns>
        public RfcTableMetadata ValueMetadataAsTableMetadata
        {
            get
            {
                if (DataType != RfcDataType.TABLE)
                {
                    throw new RfcInvalidStateException("Value metadata " + typeMetadata.GetDescription() + " cannot be converted into table metadata");
                }

                return (RfcTableMetadata)typeMetadata;
            }
        }

        /// <summary>
        /// Access method to metadata. Use this to determine the metadata of ABAP OO objects.
        /// </summary>
        /// <exception cref="RfcInvalidStateException">Data type is not of value type <see cref="RfcDataType"/></exception>
        /// <returns>Structure metadata of an ABAP OO object.</returns>
        public RfcAbapObjectMetadata ValueMetadataAsAbapObjectMetadata
        {
            get
            {
                if (DataType != RfcDataType.CLASS)
                {
                    throw new RfcInvalidStateException("Value metadata " + typeMetadata.GetDescription() + " cannot be converted into ABAP object metadata");
                }

                return (RfcAbapObjectMetadata)typeMetadata;
            }
        }

        /// <summary>
        /// Returns the length of the NUC-representation. Applies to numeric, <see cref="RfcDataType.CHAR"/>
        /// and <see cref="RfcDataType.BYTE"/> types only - both fixed- and variable length strings.
        /// </summary>
        public int NucLength
        {
            get
            {
                return typeMetadata.NucLength;
            }
        }

        /// <summary>
        /// Returns the length of the UC-representation. Applies to numeric, <see cref="RfcDataType.CHAR"/>
        /// and <see cref="RfcDataType.BYTE"/> types only - both fixed- and variable length strings.
        /// </summary>
        public int UcLength
        {
            get
            {
                return typeMetadata.UcLength;
            }
        }

        /// <summary>
        /// Returns the number of decimals of a <see cref="RfcDataType.BCD"/> value. Only applies to <see cref="RfcDataType.BCD"/> values.
        /// </summary>
        public int Decimals
        {
            get
            {
                return typeMetadata.Decimals;
            }
        }

        internal virtual bool IsEquivalentTo(RfcElementMetadata other, MetadataPairList mdpList)
        {
            // Cheap scalar checks run before any recursive comparison of nested types. Two
            // elements with different runtime types are never equivalent.
            if (typeMetadata.DataType != other.typeMetadata.DataType ||
                !this.Name.Equals(other.Name) ||
                this.UcLength != other.UcLength ||
                this.NucLength != other.NucLength ||
                this.Decimals != other.Decimals ||
                this.GetType() != other.GetType())
            {
                return false;
            }

            // Scalar type metadata is compared by reference, which relies on all scalar DataType
            // values sorting below STRUCTURE. Complex types are compared structurally. mdpList is
            // passed down to each nested comparison.
            if (typeMetadata.DataType < RfcDataType.STRUCTURE)
            {
                if (!object.ReferenceEquals(this.typeMetadata, other.typeMetadata))
                {
                    return false;
                }
            }
            else
            {
                switch (typeMetadata.DataType)
                {
                    case RfcDataType.STRUCTURE:
                        if (!((RfcStructureMetadata)this.typeMetadata).IsEquivalentTo((RfcStructureMetadata)other.typeMetadata, mdpList))
                        {
                            return false;
                        }
                        break;
                    case RfcDataType.TABLE:
                        if (!((RfcTableMetadata)this.typeMetadata).LineType.IsEquivalentTo(((RfcTableMetadata)other.typeMetadata).LineType, mdpList))
                        {
                            return false;
                        }
                        break;
                    case RfcDataType.CLASS:
                        RfcAbapObjectMetadata oTherAbapObjMetadata = (RfcAbapObjectMetadata)other.typeMetadata;
                        RfcAbapObjectMetadata thisAbapObjMetadata = (RfcAbapObjectMetadata)this.typeMetadata;
                        if (!thisAbapObjMetadata.IsEquivalentTo(oTherAbapObjMetadata, mdpList))
                        {
                            return false;
                        }
                        break;
                    // Any other complex data type is treated as not equivalent.
                    default:
                        return false;
                }
            }

            return true;
        }

        void IRfcTracable.WriteTo(RfcTrace trace)
        {
            WriteToForChildClasses(trace, true);
        }

        /// <summary>
        /// Writes "NAME:description (nucLength,ucLength)" and adds ",decimals" only for BCD.
        /// Passing false for endLine lets a subclass append more on the same line.
        /// </summary>
        internal void WriteToForChildClasses(RfcTrace trace, bool endLine)
        {
            System.IO.StreamWriter output = trace.Writer;
            output.Write(Name);
            output.Write(':');
            output.Write(typeMetadata.GetDescription());
            output.Write(" (");
            output.Write(NucLength);
            output.Write(',');
            output.Write(UcLength);
            if (DataType == RfcDataType.BCD)
            {
                output.Write(',');
                output.Write(Decimals);
            }
            if (endLine)
            {
                output.WriteLine(')');
            }
            else
            {
                output.Write(')');
            }
        }

        void ISerializable.Serialize(System.IO.TextWriter writer)
        {
            Serialize(writer);
        }

        /// <summary>
        /// Writes only the name/value pairs, without braces. The caller must wrap them and supply
        /// the comma before them. The dictionary name is written for STRUCTURE and later types, the
        /// lengths for BCD and earlier types, and decimals for BCD only.
        /// </summary>
        internal static void SerializeType(System.IO.TextWriter writer, IRfcTypeMetadata typeMetadata)
        {
            var dt = typeMetadata.DataType;

            RfcUtilities.JsonWriteNVPair(writer, JSON_ABAP_TYPE, RfcUtilities.RfcDataTypeToAbapType(dt));
            if (dt >= RfcDataType.STRUCTURE)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DDIC_NAME, typeMetadata.DdicName);
            }

            if (dt <= RfcDataType.BCD)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_NUC_LENGTH, typeMetadata.NucLength);
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_UC_LENGTH, typeMetadata.UcLength);
            }

            if (dt == RfcDataType.BCD)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DECIMALS, typeMetadata.Decimals);
            }
        }
    }
}
