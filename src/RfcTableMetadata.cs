using System;
using System.Collections.Generic;
using System.IO;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Data model of a RFC table parameter.
    /// </summary>
    /// <remarks>
    /// Provides access to the metadata of an ABAP <code>TABLES</code> parameter or a sub-table that is a component of a structure or table.
    /// </remarks>
    public class RfcTableMetadata : RfcContainerMetadata<RfcFieldMetadata>, IRfcTypeMetadata
    {
        /// <summary>
        /// Set only once; its element list and name map are shared with this table metadata.
        /// </summary>
        private RfcStructureMetadata lineType;

        internal RfcTableMetadata(String name)
            : base(name, true, false)
        {
        }

        internal RfcTableMetadata(RfcStructureMetadata lineType)
            : this(String.Empty, lineType)
        {
        }

        public RfcTableMetadata(String name, RfcStructureMetadata lineType)
            : base(name, true, false)
        {
            LineType = lineType;
        }

        
        /// <summary>
        /// Each call creates a new empty table with the default capacity of 100 rows.
        /// </summary>
        public IRfcTable CreateTable()
        {
            return new RfcTable(this);
        }

        
        public IRfcTable CreateTable(Int32 initialCapacity)
        {
            return new RfcTable(this, initialCapacity);
        }

        RfcDataType IRfcTypeMetadata.DataType
        {
            get { return RfcDataType.TABLE; }
        }

        /// <summary>Gets the type of the data container that's opposite to the metadata container type </summary>
        /// <returns>the type of the data container that's opposite to the metadata container type</returns>
        /// <value><see cref="RfcContainerType.TABLE"/></value>
        public override RfcContainerType ContainerType
        {
            get { return RfcContainerType.TABLE; }
        }

        public RfcStructureMetadata LineType
        {
            get
            {
                return lineType;
            }
            // May be set only once, only while the metadata is unlocked, and never to null.
            internal set
            {
                if (lineType != null)
                {
                    throw new RfcInvalidStateException("Illegal attempt to overwrite line type of table " + GetDescription());
                }
                if (Locked)
                {
                    throw new RfcInvalidStateException("Cannot modify line type of locked table metadata " + Name);
                }
                if (value == null)
                {
                    throw new RfcInvalidParameterException("line type must not be null");
                }

                lineType = value;
                // Shares the line type's element list and name map, so field lookups on the table
                // resolve to the line type's fields.
                Elements = lineType.Elements;
                NameToIndexMap = lineType.NameToIndexMap;
            }
        }

        String IRfcTypeMetadata.DdicName
        {
            get { return Name; }
        }

        /// <summary>
        /// A table takes 8 bytes wherever it sits inside a structure, whatever its line type, in
        /// both code page lengths and alignments.
        /// </summary>
        Int32 IRfcTypeMetadata.NucLength
        {
            get { return 8; }
        }

        Int32 IRfcTypeMetadata.UcLength
        {
            get { return 8; }
        }

        Int32 IRfcTypeMetadata.Decimals
        {
            get { return 0; }
        }

        Int32 IRfcTypeMetadata.NucAlignment
        {
            get { return 8; }
        }

        Int32 IRfcTypeMetadata.UcAlignment
        {
            get { return 8; }
        }

        IRfcType IRfcTypeMetadata.CreateContainer()
        {
            return new RfcTable(this);
        }

        /// <summary>
        /// Locking also locks the line type, after which AddElement fails; this throws if no line
        /// type was ever set.
        /// </summary>
        public override void Lock()
        {
            if (!Locked)
            {
                lineType.Lock();
                Locked = true;
            }
        }

        internal override void AddElement(RfcFieldMetadata element)
        {
            if (lineType == null)
            {
                throw new RfcInvalidStateException(String.Format("Cannot add an element to {0}: table has no line type", GetDescription()));
            }
            if (lineType.Locked)
            {
                throw new RfcInvalidStateException(String.Format("Cannot add an element to {0}: line type is locked", GetDescription()));
            }
            base.AddElement(element);
        }

        internal IRfcTable ConvertTable(IRfcTable table)
        {
            if (IsEquivalentTo(table.Metadata))
            {
                return table;
            }
            throw new RfcTypeConversionException(String.Format("Cannot convert {0} (from {1} repository) into {2} (from {3} repository)",
                table.Metadata.GetDescription(), table.Metadata.OriginRepositoryName, GetDescription(), OriginRepositoryName));
        }

        /// <summary>
        /// Returns a textual description of this container metadata, including any additional metadata redefining the structure,
        /// but excluding the actual data.
        /// </summary>
        /// <returns>a textual description of this container metadata and its metadata</returns>
        /// <remarks>
        /// <para>
        /// If supported by the container type (e.g. structures and tables), extended metadata will be included in the description:
        /// in such cases, <c>ToString()</c> is a usable alternative; for other types, <c>ToString()</c> falls back to this method.
        /// </para>
        /// </remarks>
        public override String GetDescription()
        {
            return ToString();
        }

        public override String ToString()
        {
            String lineDescription = LineType == null ? "<no line type>" : 
                String.IsNullOrEmpty(LineType.Name) ? String.Empty : LineType.GetDescription();
            if (!String.IsNullOrEmpty(Name))
            {
                return "TABLE " + Name + " [" + lineDescription + "]";
            }
            return "TABLE [" + lineDescription + "]";
        }

        internal override bool IsTypeInUse(IRfcTypeMetadata tmd)
        {
            return tmd == lineType;
        }

        /// <summary>
        /// Only a structure replacement for the current line type takes effect; other calls do
        /// nothing. Elements and the name map then point at the new line type's lists.
        /// </summary>
        internal override void ExchangeType(IRfcTypeMetadata tmdOld, IRfcTypeMetadata tmdNew)
        {
            RfcStructureMetadata smdOld = tmdOld as RfcStructureMetadata;
            RfcStructureMetadata smdNew = tmdNew as RfcStructureMetadata;
            if (smdNew != null && lineType == smdOld)
            {
                lineType = smdNew;
                Elements = lineType.Elements;
                NameToIndexMap = lineType.NameToIndexMap;
            }
        }

        internal override void AdditionalInfo(StreamWriter writer)
        {
            writer.Write("***      --- Total Line Length: NUc=");
            writer.Write(lineType.NucLength);
            writer.Write(" Uc=");
            writer.Write(lineType.UcLength);
            writer.WriteLine(" ---");
        }

        internal override void Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            writer.Write(',');
            // A line type without a name is a wrapper around a single field, so the type of its
            // one field is written instead of the structure.
            if (String.IsNullOrEmpty(lineType.Name))
            {
                RfcElementMetadata.SerializeType(writer, lineType[0].TypeMetadata);
            }
            else
            {
                RfcElementMetadata.SerializeType(writer, lineType);
            }
            writer.Write('}');
        }

        internal override void Deserialize(JsonParser parser, RfcRepository repository)
        {
            Dictionary<String, Object> attributes = new Dictionary<string, Object>();
            while (parser.NextNonBlankChar() == ',')
            {
                String attributeName;
                Object attributeValue;
                DeserializeAttributeAndValue(parser, out attributeName, out attributeValue);
                attributes[attributeName] = attributeValue;
            }

            IRfcTypeMetadata lineType = DeserializeType(attributes, repository);
            if (lineType == null)
            {
                throw new RfcSerializationException(String.Format("line type of table {0} invalid or missing", Name));
            }

            this.lineType = lineType as RfcStructureMetadata;
            // A line type that isn't a structure, such as an elementary type, is wrapped in an
            // unnamed one-field structure, which is then locked.
            if (this.lineType == null)
            {
                this.lineType = new RfcStructureMetadata(String.Empty);
                this.lineType.AddField(new RfcFieldMetadata(String.Empty, lineType));
                this.lineType.Lock();
            }

            Elements = this.lineType.Elements;
            NameToIndexMap = this.lineType.NameToIndexMap;
            // The loop has read one character past the attributes; it is put back for the caller.
            parser.Undo();
        }

        internal override void DeserializeAttribute(String attribute, JsonParser parser, RfcRepository repository)
        {
            throw new NotSupportedException("should never be called");
        }

        internal override void DeserializeElement(Dictionary<String, Object> attributes, RfcRepository repository)
        {
            throw new NotSupportedException("should never be called");
        }
    }
}
