using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Components of <see cref="T:RfcStructure"/>
    /// </summary>
    internal class RfcField : RfcElement<RfcFieldMetadata>, IRfcField
    {
        // Internal constructor
        internal RfcField(RfcFieldMetadata metadata, RfcStructure owner) : base(metadata, owner)
        {
        }

        /// <summary>
        /// <see cref="Object.ToString">Object.ToString</see>
        /// </summary>
        /// <returns>string representation</returns>
        public override string ToString()
        {
            // Shows the field as "FIELD NAME=value".
            return "FIELD " + metadata.Name + "=" + ValueToString();
        }
    }

    /// <summary>
    /// <c>RfcFieldMetadata</c> holds metadata about a single field within a
    /// structure.
    /// </summary>
    public class RfcFieldMetadata : RfcElementMetadata, IRfcTracable
    {
        internal const string JSON_NUC_OFFSET = "nucOffset";
        internal const string JSON_UC_OFFSET = "ucOffset";

        private int nucOffset;

        private int ucOffset;

        /// <summary>
        /// Offsets are stored unchecked. The constructors without offsets pass 0 and 0.
        /// </summary>
        internal RfcFieldMetadata(String name, IRfcTypeMetadata typeMetadata, int nucOffset, int ucOffset)
            : base(name, typeMetadata)
        {
            this.nucOffset = nucOffset;
            this.ucOffset = ucOffset;
        }

        internal RfcFieldMetadata(String name, IRfcTypeMetadata typeMetadata)
            : this(name, typeMetadata, 0, 0)
        {
        }

        /// <summary>
        /// Create field with a structure type
        /// </summary>
        public RfcFieldMetadata(String name, RfcStructureMetadata typeMetadata, int nucOffset, int ucOffset)
            : this(name, (IRfcTypeMetadata)typeMetadata, nucOffset, ucOffset)
        {
        }


        /// <summary>
        /// Create field with a table type
        /// </summary>
        public RfcFieldMetadata(String name, RfcTableMetadata typeMetadata, int nucOffset, int ucOffset)
            : this(name, (IRfcTypeMetadata)typeMetadata, nucOffset, ucOffset)
        {
        }

        /// <summary>
        /// Create field with an IRfcAbapObject type
        /// </summary>
        public RfcFieldMetadata(String name, RfcAbapObjectMetadata typeMetadata, int nucOffset, int ucOffset)
            : this(name, (IRfcTypeMetadata)typeMetadata, nucOffset, ucOffset)
        {
        }

        /// <summary>
        /// Create field with explicit datatype. Note that for some datatypes, such as DATE,
        /// a special datatype must be used.
        /// </summary>
        /// <param name="name">Field name</param>
        /// <param name="dataType">Data type</param>
        /// <param name="nucOffset">NUC offset</param>
        /// <param name="ucOffset">UC offset</param>
        public RfcFieldMetadata(String name, RfcDataType dataType, int nucOffset, int ucOffset)
            : this(name, (IRfcTypeMetadata)RfcScalarMetadata.GetScalarMetadata(dataType), nucOffset, ucOffset)
        {
        }

        /// <summary>
        /// Create field with explicit datatype. Note that for some datatypes, such as DATE,
        /// a special datatype must be used.
        /// </summary>
        /// <param name="name">Field name</param>
        /// <param name="dataType">Data type</param>
        /// <param name="nucLength">NUC length</param>
        /// <param name="nucOffset">NUC offset</param>
        /// <param name="ucLength">UC length</param>
        /// <param name="ucOffset">UC offset</param>
        public RfcFieldMetadata(String name, RfcDataType dataType, int nucLength, int nucOffset, int ucLength, int ucOffset)
            : this(name, (IRfcTypeMetadata)RfcScalarMetadata.GetScalarMetadata(dataType, nucLength, ucLength), nucOffset, ucOffset)
        {
        }

        /// <summary>
        /// Create field with explicit datatype. Note that for some datatypes, such as DATE,
        /// a special datatype must be used.
        /// </summary>
        /// <param name="name">Field name</param>
        /// <param name="dataType">Data type</param>
        /// <param name="nucLength">NUC length</param>
        /// <param name="nucOffset">NUC offset</param>
        /// <param name="ucLength">UC length</param>
        /// <param name="ucOffset">UC offset</param>
        /// <param name="decimals">decimals</param>
        public RfcFieldMetadata(String name, RfcDataType dataType, int nucLength, int nucOffset, int ucLength,
            int ucOffset, int decimals)
            : this(name, (IRfcTypeMetadata)RfcScalarMetadata.GetScalarMetadata(dataType, nucLength, ucLength, decimals), nucOffset, ucOffset)
        {
        }

        /// <summary>
        /// Structure-component (field) offset for NUC-formatted structures
        /// </summary>
        public int NucOffset
        {
            get
            {
                return nucOffset;
            }

            set
            {
                nucOffset = value;
            }
        }

        /// <summary>
        /// Structure-component (field) offset for UC-formatted structures
        /// </summary>
        public int UcOffset
        {
            get
            {
                return ucOffset;
            }
            set
            {
                ucOffset = value;
            }
        }

        internal override String GetDescription()
        {
            return "FIELD " + Name;
        }

        /// <summary>
        /// Offsets are compared before the inherited check, so fields at different positions are
        /// never equivalent, even when their types match.
        /// </summary>
        internal override bool IsEquivalentTo(RfcElementMetadata other, MetadataPairList mdpList)
        {
            RfcFieldMetadata field;
            return (other is RfcFieldMetadata) && (nucOffset == (field = (RfcFieldMetadata)other).nucOffset) &&
                (ucOffset == field.ucOffset) && base.IsEquivalentTo(other, mdpList);
        }

        /// <summary>
        /// <see cref="Object.ToString">Object.ToString</see>
        /// </summary>
        /// <returns>string representation</returns>
        public override string ToString()
        {
            return Name + ":" + TypeMetadata.GetDescription();
        }

        /// <summary>
        /// The trace line for a field includes its offsets, in the form "NAME:description
        /// (nucOffset,nucLength,ucOffset,ucLength[,decimals])".
        /// </summary>
        void IRfcTracable.WriteTo(RfcTrace trace)
        {
            System.IO.StreamWriter output = trace.Writer;
            output.Write(Name);
            output.Write(':');
            output.Write(TypeMetadata.GetDescription());
            output.Write(" (");
            output.Write(NucOffset);
            output.Write(',');
            output.Write(NucLength);
            output.Write(',');
            output.Write(UcOffset);
            output.Write(',');
            output.Write(UcLength);
            if (DataType == RfcDataType.BCD)
            {
                output.Write(',');
                output.Write(Decimals);
            }
            output.WriteLine(')');
        }

        /// <summary>
        /// Writes one JSON object in this order: name, both offsets, documentation only when
        /// present, then the type pairs. SerializeType expects the comma written just before it.
        /// </summary>
        internal override void Serialize(System.IO.TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NUC_OFFSET, nucOffset);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_UC_OFFSET, ucOffset);
            if (!String.IsNullOrEmpty(Documentation))
            {
                writer.Write(',');
                RfcUtilities.JsonWriteNVPair(writer, JSON_DOCUMENTATION, Documentation);
            }
            writer.Write(',');
            SerializeType(writer, TypeMetadata);
            writer.Write('}');
        }
    }
}
