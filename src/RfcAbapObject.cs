/*
 * Models an ABAP object instance as a data container whose elements are attributes, together with
 * the metadata that describes its class. RfcAbapObjectMetadata holds the attribute metadata and
 * optional lists of parent class and interface names. It also creates RfcAbapObject instances,
 * decides whether another object's metadata is acceptable, and reads and writes itself as JSON.
 * RfcAbapObject hands out a new RfcAttribute on every access, built from the metadata at an index
 * and pointing back to the owning object. Its trace writer walks the attributes in metadata order
 * and recurses into nested structures, tables and objects, lengthening a dotted prefix as it goes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    internal class RfcAbapObject : RfcDataContainer<RfcAttributeMetadata>, IRfcAbapObject, IRfcType
    {
        internal RfcAbapObject(RfcAbapObjectMetadata metadata) :
            base(metadata, true)
        {
        }

        /// <summary>
        /// Used only by Clone, which passes the object being copied instead of metadata.
        /// </summary>
        private RfcAbapObject(RfcAbapObject abapObject) :
            base(abapObject, true)
        {
        }

        public new RfcAbapObjectMetadata Metadata
        {
            // The cast holds because both constructors start from an RfcAbapObjectMetadata, either
            // directly or through the object being copied.
            get { return (RfcAbapObjectMetadata)metadata; }
        }

        public new IRfcAttribute this[int index]
        {
            get
            {
                // Any failure while building the wrapper is logged and rethrown as
                // RfcInvalidParameterException. The message carries the index and the container
                // description, and the original exception is kept as the inner one.
                try
                {
                    return new RfcAttribute(metadata[index], this);
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);
                    throw new RfcInvalidParameterException("Attribute access using index=" + Convert.ToString(index) + " on " + metadata.GetDescription() + " failed", e);
                }
            }
        }

        public new IRfcAttribute this[string name]
        {
            // The name is resolved to an index and then goes through the int indexer, so it gets
            // the same error wrapping.
            get { return this[metadata.NameToIndex(name)]; }
        }

        public override IRfcDataContainer Clone() { return new RfcAbapObject(this); }

        public new IEnumerator<IRfcAttribute> GetEnumerator() { return new RfcAttributeEnumerator(this); }

        protected override void CopyItemsTo(Array array, int index)
        {
            // Element i is stored at slot i + index. For example, index 2 with three attributes
            // fills slots 2, 3 and 4, each with a fresh wrapper.
            for (int i = 0; i < metadata.ElementCount; i++)
            {
                array.SetValue(new RfcAttribute(metadata[i], this), i + index);
            }
        }

        internal override string ToShortString()
        {
            return string.Format("ABAP-OBJECT {0}", metadata.Name);
        }

        public override string ToString()
        {
            // Gives "ABAP-OBJECT NAME { ATTRIBUTE A=1 ATTRIBUTE B=x }". With no attributes the
            // result is "ABAP-OBJECT NAME { }".
            StringBuilder buf = new StringBuilder();
            buf.Append("ABAP-OBJECT ");
            buf.Append(metadata.Name);
            buf.Append(' ');
            buf.Append('{');
            // AttributeCount equals the metadata's ElementCount, so this covers the same range as
            // CopyItemsTo.
            for (int i = 0; i < Metadata.AttributeCount; i++)
            {
                buf.Append(' ');
                buf.Append(this[i].ToString());
            }
            buf.Append(' ');
            buf.Append('}');
            return buf.ToString();
        }

        void IRfcType.WriteTrace(StreamWriter writer, string prefix)
        {
            // Each attribute starts a new line with the prefix. For example, prefix "X" and a leaf
            // attribute A give "X.A(type description)=value", while an unnamed attribute gives
            // "X(type description)=value".
            for (int i = 0; i < Metadata.AttributeCount; i++)
            {
                writer.Write(prefix);
                RfcAttributeMetadata attributeMetadata = Metadata[i];
                if (attributeMetadata.Name.Length > 0)
                {
                    writer.Write('.');
                    writer.Write(attributeMetadata.Name);
                }
                writer.Write('(');
                writer.Write(attributeMetadata.TypeMetadata.GetDescription());
                writer.Write(')');
                // This relies on the enum order, where every data type at or after STRUCTURE is
                // treated as a container. Only types below STRUCTURE take the "=value" branch.
                if (attributeMetadata.DataType >= RfcDataType.STRUCTURE)
                {
                    //for nested containers, extend the prefix by the attribute name
                    string nestedPrefix = attributeMetadata.Name.Length == 0 ? prefix : prefix + "." + attributeMetadata.Name;
                    switch (attributeMetadata.DataType)
                    {
                        case RfcDataType.STRUCTURE:
                            writer.WriteLine(':');
                            ((IRfcType)GetStructure(i, true)).WriteTrace(writer, nestedPrefix);
                            break;
                        case RfcDataType.TABLE:
                            // The table is fetched with false and may come back null, in which
                            // case it is traced as "0 rows" with no nested lines.
                            IRfcTable table = GetTable(i, false);
                            if (table != null)
                            {
                                writer.Write(": ");
                                writer.Write(table.RowCount);
                                // Picks the singular or plural form: a count of 1 prints "1 row",
                                // and 3 prints "3 rows".
                                writer.WriteLine(table.RowCount == 1 ? " row" : " rows");
                                ((IRfcType)table).WriteTrace(writer, nestedPrefix);
                            }
                            else
                            {
                                writer.WriteLine(": 0 rows");
                            }
                            break;
                        case RfcDataType.CLASS:
                            writer.WriteLine(':');
                            ((IRfcType)GetAbapObject(i, true)).WriteTrace(writer, nestedPrefix);
                            break;
                        default:
                            // Any other container type in that range prints "???" and no nested
                            // lines.
                            writer.WriteLine("???");
                            break;
                    }
                }
                else
                {
                    writer.Write('=');
                    // Leaf attributes are rendered through GetString on the same index.
                    writer.WriteLine(GetString(i));
                }
            }
        }
    }

    /// <summary>
    /// Enumerates the attributes of an ABAP object. Current casts the base enumerator's item to
    /// IRfcAttribute.
    /// </summary>
    internal class RfcAttributeEnumerator : RfcContainerEnumerator, IEnumerator<IRfcAttribute>
    {
        internal RfcAttributeEnumerator(IRfcAbapObject abapObject) :
            base(abapObject)
        {
        }

        public new IRfcAttribute Current { get { return (IRfcAttribute)base.Current; } }

        /// <summary>
        /// There is nothing to release, so Dispose is empty.
        /// </summary>
        public void Dispose() { }
    }


    public class RfcAbapObjectMetadata : RfcContainerMetadata<RfcAttributeMetadata>, IRfcTypeMetadata
    {
        private const string JSON_ATTRIBUTES = "attributes";
        private const string JSON_INTERFACES = "interfaces";
        private const string JSON_SUPER_CLASSES = "superclasses";

        /// <summary>
        /// Both lists stay null until the first Add call. The count properties report 0 in that
        /// state, and the getters fall into their catch blocks.
        /// </summary>
        private List<string> parentClasses;
        private List<string> implementedInterfaces;

        public RfcAbapObjectMetadata(string name) :
            base(name, true)
        {
        }

        RfcDataType IRfcTypeMetadata.DataType { get { return RfcDataType.CLASS; } }

        public override RfcContainerType ContainerType { get { return RfcContainerType.CLASS; } }

        string IRfcTypeMetadata.DdicName { get { return Name; } }

        /// <summary>
        /// The same fixed value of 8 is reported for both lengths and both alignments, regardless
        /// of how many attributes the class has.
        /// </summary>
        int IRfcTypeMetadata.NucLength { get { return 8; } }

        int IRfcTypeMetadata.UcLength { get { return 8; } }

        int IRfcTypeMetadata.Decimals { get { return 0; } }

        int IRfcTypeMetadata.NucAlignment { get { return 8; } }

        int IRfcTypeMetadata.UcAlignment { get { return 8; } }

        public int AttributeCount { get { return ElementCount; } }

        public int ParentClassCount
        {
            get
            {
                if (parentClasses != null)
                {
                    return parentClasses.Count;
                }
                return 0;
            }
        }

        public int ImplementedInterfaceCount
        {
            get
            {
                if (implementedInterfaces != null)
                {
                    return implementedInterfaces.Count;
                }
                return 0;
            }
        }

        public void AddAttribute(RfcAttributeMetadata attributeMetadata) { AddElement(attributeMetadata); }

        /// <summary>
        /// Names are appended in call order, and duplicates are not filtered out.
        /// </summary>
        public void AddParentClass(string parentClass)
        {
            if (parentClasses == null)
            {
                parentClasses = new List<string>();
            }
            parentClasses.Add(parentClass);
        }

        public string GetParentClass(int index)
        {
            // With no parent classes added the list is null, so every index ends in the catch and
            // is rethrown as RfcInvalidParameterException.
            try
            {
                return parentClasses[index];
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                throw new RfcInvalidParameterException("Cannot get parent class at index " + Convert.ToString(index), e);
            }
        }

        public void AddImplementedInterface(string implementedInterface)
        {
            if (implementedInterfaces == null)
            {
                implementedInterfaces = new List<string>();
            }
            implementedInterfaces.Add(implementedInterface);
        }

        public string GetImplementedInterface(int index)
        {
            try
            {
                return implementedInterfaces[index];
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                throw new RfcInvalidParameterException("Cannot get implemented interface at index " + Convert.ToString(index), e);
            }
        }

        /// <summary>
        /// Each call returns a new, separate instance bound to this metadata.
        /// </summary>
        public IRfcAbapObject CreateAbapObject() { return new RfcAbapObject(this); }

        IRfcType IRfcTypeMetadata.CreateContainer() { return new RfcAbapObject(this); }

        internal IRfcAbapObject ConvertAbapObject(IRfcAbapObject abapObject)
        {
            // The same instance is returned unchanged when accepted. Otherwise the error names
            // both classes and the repositories they came from.
            if (!IsEquivalentToOrSuperClassOf(abapObject.Metadata))
            {
                throw new RfcTypeConversionException(String.Format("Cannot convert {0} (from {1} repository) into {2} (from {3} repository)", abapObject.Metadata.GetDescription(), abapObject.Metadata.OriginRepositoryName, GetDescription(), OriginRepositoryName));
            }
            return abapObject;
        }

        /// <summary>
        /// Returns true at once when both are the same metadata object, or when the other class
        /// lists this class's name among its own direct parent names. Indirect ancestors are not
        /// followed. For example, this "ZBASE" against another class whose parents are ["ZBASE"]
        /// gives true.
        /// </summary>
        private bool IsEquivalentToOrSuperClassOf(RfcAbapObjectMetadata other)
        {
            if (this == other || other.IsDescendantOf(Name)) return true;

            // Otherwise the two must match structurally: same name, equal parent and interface
            // lists, the same attribute count, and every attribute here needs an equivalent
            // attribute somewhere in the other class.
            if (!Name.Equals(other.Name) || !RfcUtilities.ListEquality(parentClasses, other.parentClasses) || !RfcUtilities.ListEquality(implementedInterfaces, other.implementedInterfaces) || ElementCount != other.ElementCount) return false;

            foreach (RfcAttributeMetadata a in Elements)
            {
                bool foundEquivalentAttribute = false;
                foreach (RfcAttributeMetadata o in other.Elements)
                {
                    if (a.IsEquivalentTo(o, null))
                    {
                        foundEquivalentAttribute = true;
                        break;
                    }
                }
                if (!foundEquivalentAttribute) return false;
            }
            return true;
        }

        private bool IsDescendantOf(string parentClassName)
        {
            if (parentClasses != null)
            {
                foreach (string parentClass in parentClasses)
                {
                    // The comparison uses string.Equals, which is ordinal and case-sensitive.
                    if (parentClass.Equals(parentClassName)) return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Produces "ABAP-CLASS NAME{a, b}", with no space before the brace, and elements
            // separated by ", ".
            StringBuilder buf = new StringBuilder();
            buf.Append("ABAP-CLASS ");
            buf.Append(Name);
            buf.Append('{');
            bool first = true;
            foreach (RfcElementMetadata elementMetadata in Elements)
            {
                if (!first)
                {
                    buf.Append(',');
                    buf.Append(' ');
                }
                buf.Append(elementMetadata.ToString());
                first = false;
            }
            buf.Append('}');
            return buf.ToString();
        }

        internal override void Serialize(TextWriter writer)
        {
            // Interfaces and superclasses are written only when at least one name exists, so empty
            // or unset lists produce no key. The attributes follow through SerializeElements.
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            if (ImplementedInterfaceCount > 0)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteStrings(writer, JSON_INTERFACES, implementedInterfaces);
            }
            if (ParentClassCount > 0)
            {
                writer.Write(',');
                RfcUtilities.JsonWriteStrings(writer, JSON_SUPER_CLASSES, parentClasses);
            }
            SerializeElements(JSON_ATTRIBUTES, writer);
            writer.Write('}');
        }

        internal override void DeserializeAttribute(string attribute, JsonParser parser, RfcRepository repository)
        {
            switch (attribute)
            {
                // Names read here are appended to any already present, so a key that repeats in
                // the input adds up rather than replacing.
                case JSON_INTERFACES:
                    string[] interfaces = parser.ReadStringArray();
                    for (int i = 0; i < interfaces.Length; i++)
                    {
                        AddImplementedInterface(interfaces[i]);
                    }
                    break;
                case JSON_SUPER_CLASSES:
                    string[] superClasses = parser.ReadStringArray();
                    for (int i = 0; i < superClasses.Length; i++)
                    {
                        AddParentClass(superClasses[i]);
                    }
                    break;
                case JSON_ATTRIBUTES:
                    DeserializeElements(parser, repository);
                    break;
                default:
                    // Any key other than the three handled above stops deserialization, and the
                    // message includes the parser position.
                    throw new RfcSerializationException(String.Format("unknown STRUCTURE attribute \"{0}\" near position {1}", attribute, parser.Position));
            }
        }

        internal override void DeserializeElement(Dictionary<string, object> attributes, RfcRepository repository)
        {
            // The name lookup uses the dictionary indexer, so the name key must be present. A
            // value that is not a string becomes a null name.
            string attributeName = attributes[JSON_NAME] as string;
            IRfcTypeMetadata type = DeserializeType(attributes, repository);
            if (type == null)
            {
                throw new RfcSerializationException(string.Format("type not properly defined for attribute {0} of ABAP class {1}", attributeName, Name));
            }
            if (!attributes.ContainsKey("kind"))
            {
                throw new RfcSerializationException(string.Format("missing kind for attribute {0} of ABAP class {1}", attributeName, Name));
            }
            if (!attributes.ContainsKey("declClass"))
            {
                throw new RfcSerializationException(string.Format("missing declaring class for attribute {0} of ABAP class {1}", attributeName, Name));
            }
            string kindVal = attributes["kind"] as string;
            // The kind has to be one of RfcAttributeKind's member names, matched exactly and
            // case-sensitively by Enum.IsDefined. Enum.Parse below then cannot fail.
            if (string.IsNullOrEmpty(kindVal) || !Enum.IsDefined(typeof(RfcAttributeKind), kindVal))
            {
                throw new RfcSerializationException(string.Format("attribute {0} of ABAP class {1} has invalid kind \"{2}\"", attributeName, Name, kindVal ?? "null"));
            }
            string declClass = attributes["declClass"] as string;
            if (string.IsNullOrEmpty(declClass))
            {
                throw new RfcSerializationException(string.Format("declaring class for attribute {0} of ABAP class {1} is invalid", attributeName, Name));
            }

            RfcAttributeMetadata attributeMetadata = new RfcAttributeMetadata(attributeName, type, (RfcAttributeKind)Enum.Parse(typeof(RfcAttributeKind), kindVal), declClass);
            // The doc, readonly and default keys are optional. The unboxing cast for readonly
            // requires a boolean value and throws InvalidCastException for any other type.
            if (attributes.TryGetValue("doc", out object documentation))
            {
                attributeMetadata.Documentation = documentation as string;
            }
            if (attributes.TryGetValue("readonly", out object readonlyValue))
            {
                attributeMetadata.ReadOnly = (bool)readonlyValue;
            }
            if (attributes.TryGetValue("default", out object defaultValue))
            {
                attributeMetadata.DefaultValue = defaultValue as string;
            }
            AddAttribute(attributeMetadata);
        }
    }

    internal class RfcAttribute : RfcElement<RfcAttributeMetadata>, IRfcAttribute
    {
        internal RfcAttribute(RfcAttributeMetadata metadata, RfcAbapObject owner) :
            base(metadata, owner)
        {
        }

        /// <summary>
        /// Class-typed attributes are rendered through RobustToString of the stored object, and all
        /// others through GetValue(true). For example, a value of 5 gives "ATTRIBUTE COUNT=5".
        /// </summary>
        public override string ToString() { return "ATTRIBUTE " + metadata.Name + "=" + (metadata.DataType == RfcDataType.CLASS ? RfcUtilities.RobustToString(GetObject()) : GetValue(true).ToString()); }
    }
}
