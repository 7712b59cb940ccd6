/*
 * Describes a remote function: an ordered set of parameter descriptions kept by the base
 * container, a list of ABAP exceptions with unique keys, and a flag that allows BASXML encoding.
 * CreateFunction builds an RfcFunction whose parameter array mirrors this element order. Serialize
 * writes the description as JSON, and DeserializeAttribute reads it back one attribute at a time.
 * Parameters built in DeserializeElement go through AddParameter, and exceptions read by
 * DeserializeExceptions go through AddAbapException, so JSON input gets the same duplicate checks
 * as descriptions built in code.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SAP.Middleware.Connector
{

    public class RfcFunctionMetadata : RfcContainerMetadata<RfcParameterMetadata>
    {
        private const string JSON_BASXML_ENABLED = "basXmlEnabled";
        private const string JSON_PARAMETERS = "parameters";
        private const string JSON_EXCEPTIONS = "exceptions";

        /// <summary>
        /// RfcFunction.RfcSerialize reads this as one of the conditions for choosing BASXML.
        /// </summary>
        private bool basXmlEnabled;
        /// <summary>
        /// Exceptions in insertion order; AddAbapException keeps keys unique, and key lookup is a
        /// linear scan.
        /// </summary>
        private readonly List<RfcAbapExceptionMetadata> abapExceptions = new List<RfcAbapExceptionMetadata>(0);

        /// <summary>
        /// Constructs a new function metadata instance.
        /// </summary>
        /// <exception cref="RfcInvalidParameterException">If the given name is invalid (null)</exception>
        public RfcFunctionMetadata(string name)
            : base(name, false)
        {
        }

        /// <inheritdoc />
        public override RfcContainerType ContainerType => RfcContainerType.FUNCTION;

        public bool BasXmlEnabled
        {
            set => basXmlEnabled = value;
            get => basXmlEnabled;
        }

        /// <inheritdoc />
        public int ParameterCount => ElementCount;

        /// <inheritdoc />
        public int ExceptionCount => abapExceptions.Count;

        /// <inheritdoc />
        public IRfcFunction CreateFunction()
        {
            // Each call returns a new function instance with its own parameter values, all set to
            // their defaults.
            return new RfcFunction(this);
        }

        /// <inheritdoc />
        public void AddParameter(RfcParameterMetadata parameterMetadata)
        {
            // A null parameter skips the name lookup and is handed to AddElement as it is.
            int index = parameterMetadata == null ? -1 : TryNameToIndex(parameterMetadata.Name);
            if (index >= 0)
            {
                RfcParameterMetadata md = Elements[index];
                // A repeated name is accepted only when the two directions share no bit, together
                // equal CHANGING and have the same TypeMetadata by ==; repeating the same non-zero
                // direction always throws, because d & d equals d.
                if ((md.Direction & parameterMetadata.Direction) == 0 && (md.Direction | parameterMetadata.Direction) == RfcDirection.CHANGING && md.TypeMetadata == parameterMetadata.TypeMetadata)
                {
                    // The existing entry is changed in place, and the new metadata object is not
                    // stored.
                    md.Direction = RfcDirection.CHANGING;
                }
                else
                {
                    throw new RfcInvalidParameterException(parameterMetadata.ToString() + " cannot be added since there already is " + md.ToString());
                }
            }
            else
            {
                AddElement(parameterMetadata);
            }
        }

        /// <inheritdoc />
        public void AddAbapException(RfcAbapExceptionMetadata exception)
        {
            if (exception == null)
            {
                throw new RfcInvalidParameterException("Cannot add null as an exception");
            }

            // Keys compare with string Equals, so case matters; a second exception with the same
            // key throws.
            if (GetAbapException(exception.Key) == null)
            {
                abapExceptions.Add(exception);
            }
            else
            {
                throw new RfcInvalidParameterException("Cannot add second exception with key " + exception.Key + " to " + GetDescription());
            }
        }

        /// <inheritdoc />
        public RfcAbapExceptionMetadata GetAbapException(string key)
        {
            // Linear search; a null key finds nothing, since the exception constructor rejects
            // null keys.
            foreach (RfcAbapExceptionMetadata md in abapExceptions)
            {
                if (md.Key.Equals(key))
                {
                    return md;
                }
            }
            return null;
        }

        /// <inheritdoc />
        public RfcAbapExceptionMetadata GetAbapException(int index)
        {
            // Out-of-range indexes are logged and rethrown as RfcInvalidParameterException naming
            // the index and the function.
            try
            {
                return abapExceptions[index];
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                throw new RfcInvalidParameterException("Cannot get ABAP exception metadata at index " + Convert.ToString(index) + " from " + GetDescription(), e);
            }
        }
        
        /// <inheritdoc />
        public override string ToString()
        {
            // For example, FUNCTION F (p1, p2)[E1 E2]: exception keys are separated by spaces, and
            // the bracket part appears only when exceptions exist.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("FUNCTION ");
            sb.Append(Name);
            sb.Append(" (");
            bool first = true;
            foreach (RfcElementMetadata md in Elements)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append(md.ToString());
                first = false;
            }
            sb.Append(")");
            if (abapExceptions.Count > 0)
            {
                sb.Append('[');
                first = true;
                foreach (RfcAbapExceptionMetadata md in abapExceptions)
                {
                    if (!first)
                    {
                        sb.Append(' ');
                    }
                    sb.Append(md.ToString());
                    first = false;
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes name, basXmlEnabled and the parameters array as JSON, and adds an exceptions
        /// array of key/doc objects only when at least one exception exists, so an empty list
        /// leaves out the attribute entirely.
        /// </summary>
        internal override void Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_BASXML_ENABLED, basXmlEnabled);
            SerializeElements(JSON_PARAMETERS, writer);
            if (abapExceptions.Count > 0)
            {
                writer.Write(',');
                writer.Write('"');
                writer.Write(JSON_EXCEPTIONS);
                writer.Write('"');
                writer.Write(':');
                writer.Write('[');
                bool first = true;
                foreach (RfcAbapExceptionMetadata abapExceptionMetadata in abapExceptions)
                {
                    if (!first)
                    {
                        writer.Write(',');
                    }
                    else
                    {
                        first = false;
                    }
                    ((ISerializable)abapExceptionMetadata).Serialize(writer);
                }
                writer.Write(']');
            }
            writer.Write('}');
        }

        /// <summary>
        /// Each known attribute is read by its own routine; any other name stops parsing with the
        /// parser position in the message.
        /// </summary>
        internal override void DeserializeAttribute(string attribute, JsonParser parser, RfcRepository repository)
        {
            switch (attribute)
            {
                case JSON_BASXML_ENABLED:
                    BasXmlEnabled = parser.NextBool();
                    break;
                case JSON_PARAMETERS:
                    DeserializeElements(parser, repository);
                    break;
                case JSON_EXCEPTIONS:
                    DeserializeExceptions(parser);
                    break;
                default:
                    throw new RfcSerializationException(string.Format("unknown FUNCTION attribute \"{0}\" near position {1}", attribute, parser.Position));
            }
        }

        /// <summary>
        /// attributes holds one parsed parameter object: name, type, direction and optional are
        /// required, while doc and default are optional.
        /// </summary>
        internal override void DeserializeElement(Dictionary<string, object> attributes, RfcRepository repository)
        {
            string name = attributes[JSON_NAME] as string;
            IRfcTypeMetadata types = DeserializeType(attributes, repository);
            if (types == null)
            {
                throw new RfcSerializationException(string.Format("type not properly defined for parameter {0} of function {1}", name, Name));
            }

            if (!attributes.ContainsKey("direction") || !attributes.ContainsKey("optional"))
            {
                throw new RfcSerializationException(string.Format("missing direction and/or optional flag for parameter {0} of function {1}", name, Name));
            }

            string sDirection = attributes["direction"] as string;
            // direction must be the exact name of an RfcDirection member, e.g. "IMPORT";
            // Enum.IsDefined with a string checks names case-sensitively, so a numeric string is
            // rejected before Enum.Parse runs.
            if (string.IsNullOrEmpty(sDirection) || !Enum.IsDefined(typeof(RfcDirection), sDirection))
            {
                throw new RfcSerializationException(string.Format("parameter {0} of function {1} has invalid direction \"{2}\"", name, Name, sDirection ?? "null"));
            }

            RfcDirection direction = (RfcDirection)Enum.Parse(typeof(RfcDirection), sDirection);

            // A TABLES parameter typed as a structure is switched to that structure's anonymous
            // table type; TABLES with any other non-table type throws.
            if (direction == RfcDirection.TABLES && types.DataType != RfcDataType.TABLE)
            {
                if (types.DataType == RfcDataType.STRUCTURE)
                {
                    types = ((RfcStructureMetadata)types).AnonymousTableMetadata;
                }
                else
                {
                    throw new RfcSerializationException(string.Format("invalid data type {0} for TABLES parameter {1} of function {2}", types.GetDescription(), name, Name));
                }
            }

            // optional is unboxed straight to bool, so it must have been parsed as a JSON boolean,
            // or the cast throws.
            RfcParameterMetadata param = new RfcParameterMetadata(name, types, direction, (bool)attributes["optional"]);
            if (attributes.TryGetValue("doc", out object v))
            {
                // as string leaves the value null when the JSON value is not a string; the same
                // holds for default below.
                param.Documentation = v as string;
            }
            if (attributes.TryGetValue("default", out v))
            {
                param.DefaultValue = v as string;
            }
            // Through AddParameter, a repeated name in the JSON either merges into CHANGING or
            // throws.
            AddParameter(param);
        }

        /// <summary>
        /// Parses an array of objects with a key and an optional doc, e.g.
        /// [{"key":"E1","doc":"text"},{"key":"E2"}]; an empty array [] adds nothing.
        /// </summary>
        private void DeserializeExceptions(JsonParser parser)
        {

            // ABAP exceptions
            parser.AssertChar('[');
            // The first character after [ decides: { starts the object list, and anything else is
            // pushed back and must be the closing ].
            if (parser.NextNonBlankChar() == '{')
            {
                while (true)
                {
                    string key = null, doc = null;
                    // Reads name:value pairs until a character other than a comma follows; that
                    // character is pushed back and must close the object. A repeated attribute
                    // keeps its last value.
                    do
                    {
                        string attribute = parser.NextString();
                        switch (attribute)
                        {

                            case RfcAbapExceptionMetadata.JSON_KEY:
                                parser.AssertChar(':');
                                key = parser.NextString();
                                break;

                            case RfcAbapExceptionMetadata.JSON_DOC:
                                parser.AssertChar(':');
                                doc = parser.NextString();
                                break;

                            default:
                                throw new RfcSerializationException(string.Format("unknown exception attribute \"{0}\" near position {1}", attribute, parser.Position));

                        }

                    } while (parser.NextNonBlankChar() == ',');
                    parser.Undo();
                    parser.AssertChar('}');

                    // A missing key is rejected; a missing doc leaves the documentation null.
                    if (key == null)
                    {
                        throw new RfcSerializationException(string.Format("missing attribute \"{0}\" when defining exception for function {1}", RfcAbapExceptionMetadata.JSON_KEY, Name));
                    }

                    // A key repeated in the JSON throws from AddAbapException.
                    AddAbapException(new RfcAbapExceptionMetadata(key, doc));

                    // After an object, a comma must be followed by another {; any other character
                    // ends the list and is pushed back for the ] check.
                    if (parser.NextNonBlankChar() != ',')
                    {
                        break;
                    }
                    parser.AssertChar('{');
                }
                parser.Undo();
            }
            else
            {
                parser.Undo();
            }
            parser.AssertChar(']');
        }

    }
}
