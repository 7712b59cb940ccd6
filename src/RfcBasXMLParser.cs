/*
 * Parses a basXML byte stream step by step into the records of an RFC function call or, in
 * exception mode, into an ABAP class exception with its serialized heap objects. Callers feed
 * bytes through SetBytes or SetCompressedBytes as often as needed and end with SetFinished, which
 * throws if a value, an integer or a tag is still open. Parse is a resumable state machine. The
 * header states run once. After that, envelope, parameter, heap and content states dispatch on a
 * one-byte token, and every length, string ID and namespace ID is a variable-length integer read
 * by Utf8BytesToInt. Begin and end tags move hierarchyLevel and a stack of data containers. Heap
 * references are collected while parsing and resolved only when AbapClassException is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// All parser state lives in instance fields, so every call for one document must go to the
    /// same instance, in order.
    /// </summary>
    internal class RfcBasXMLParser
    {
	/// <summary>
	/// Initial read buffer capacity for uncompressed input. Compressed input uses 65536 bytes
	/// instead, because the decompressor writes straight into the buffer's free capacity.
	/// </summary>
	private const int READ_BUFFER_SIZE = 16 * 1024;
	/// <summary>
	/// Values of hierarchyLevel: 1 is the root element and 2 is inside the values or heap element.
	/// There each child begin tag opens a parameter or a heap object.
	/// </summary>
	private const int PARAMETER_LEVEL = 2;
	/// <summary>
	/// Level of a parameter's own content. At or above it, values and tags go back to returnState.
	/// Deeper, they go to PROCESS_CONTENT or to backupState.
	/// </summary>
	private const int SCALAR_PARAMETER_LEVEL = 3;
	private const int PARENT_CLASS_LEVEL = 3;
	/// <summary>
	/// In HEAP state, an end tag at this level closes a heap object's definition tag and only steps
	/// the level back.
	/// </summary>
	private const int OBJECT_CONTENT_LEVEL = 4;

	/// <summary>
	/// Attribute names acted on by ProcessAttribute; any other attribute name is read and ignored.
	/// </summary>
	private const string LINES = "lines";
	private const string HREF = "href";
	private const string ID = "id";

        /// <summary>
        /// ProcessBeginTag rewrites field names that start with X-ML to start with XML; for example
        /// X-MLDATA becomes XMLDATA.
        /// </summary>
        private const string XMLPREFIX = "XML";
        private const string XMLPREFIX_ESCAPED = "X-ML";

        /// <summary>
        /// Fixed at construction from the trace level; it decides only whether API entry, exit and
        /// progress texts are traced.
        /// </summary>
        private readonly bool trace;

        /// <summary>
        /// Set when the next begin tag inside the current table is a row tag that appends a row
        /// rather than naming a field.
        /// </summary>
        private bool expectRowTag;
        /// <summary>
        /// Set after an end tag closes a row of an inner unnamed table. The next end tag at that
        /// depth then also finalizes the inner table, which has no tag of its own. Also set for
        /// tables whose line type is one unnamed scalar.
        /// </summary>
        private bool closedNestedRowTag;
        /// <summary>
        /// Set by the constructor and switched to HEAP when the heap element opens. It decides
        /// which parameters are skipped and whether discarding returns to HEAP or PARAMETER.
        /// </summary>
        private Mode parserMode;
        /// <summary>
        /// Holds the current input. When an integer is cut by the buffer end, its bytes are moved
        /// to the front and kept for the next call.
        /// </summary>
        private readonly ByteBuffer basXmlbuffer;
        /// <summary>
        /// Scratch buffer reused by Unescape for every escaped string.
        /// </summary>
        private readonly StringBuilder tagBuffer;
        /// <summary>
        /// Collects a value that spans buffers or arrives in chunks. Values lying entirely inside
        /// basXmlbuffer are referenced in place instead.
        /// </summary>
        private readonly ByteBuffer valueBuffer;
        /// <summary>
        /// Start and length of a text value still lying in basXmlbuffer, kept until
        /// TEXT_CHECK_CHUNK knows whether a chunk follows. -1 means the value is in valueBuffer.
        /// </summary>
        private int valueBeginIndex;
        private int valueLength;
        /// <summary>
        /// Index in currentRecord that the next value, or a recorded href Reference, is written to.
        /// </summary>
        private int fieldIndex;
        /// <summary>
        /// Name of the last begin tag, resolved through idStringList; end tags clear it.
        /// </summary>
        private string fieldName;
        /// <summary>
        /// Name of the open parameter or heap object. Error texts use it, and ProcessAttribute uses
        /// it to recognize the EXCEPTION parameter.
        /// </summary>
        private string parameterName;
        /// <summary>
        /// Set by an '@' token and cleared once its value has been processed.
        /// </summary>
        private string attributeName;
        private string version;
        /// <summary>
        /// Heap ID of the exception object: the href of the EXCEPTION parameter without its first
        /// character.
        /// </summary>
        private string exceptionObjectReference;
        /// <summary>
        /// Encoding named in the header. It decodes string IDs and attribute values, while text
        /// values are always decoded as UTF-8.
        /// </summary>
        private Encoding encoding;

        /// <summary>
        /// Parse runs on currentState. returnState is where a token or value at or above the
        /// parameter level resumes. backupState keeps the state chosen for a begin tag while its
        /// namespace ID is read.
        /// </summary>
        private State currentState;
        private State returnState;
        private State backupState;

        /// <summary>
        /// Depth of open tags; the level constants above give the meaning of each depth.
        /// </summary>
        private int hierarchyLevel;
        /// <summary>
        /// Next byte to read in basXmlbuffer. Each Set call resets it to 0, and a reader that runs
        /// out of bytes moves it to the buffer end.
        /// </summary>
        private int readPosition;
        /// <summary>
        /// One counter per table nesting slot, counting row tags currently open.
        /// currentTableNestLevelIndex selects the slot, and the array grows by 16 slots when full.
        /// A table parameter uses slot 0.
        /// </summary>
        private int[] tableNestLevels;
        private int currentTableNestLevelIndex;
        /// <summary>
        /// Bytes of a cut value still expected from later buffers. A positive value at SetFinished
        /// means the document ended inside a value.
        /// </summary>
        private int remainingValueLength;
        /// <summary>
        /// Number of unconsumed bytes of a cut integer kept at the front of basXmlbuffer. While it
        /// is nonzero, SetBytes appends instead of clearing, and the decompressor writes behind
        /// these bytes.
        /// </summary>
        private int remainingBufferLength;
        /// <summary>
        /// Level of the parent of an unknown field. Discarding ends once an end tag brings
        /// hierarchyLevel down to this value.
        /// </summary>
        private int discardContentLevel;

        /// <summary>
        /// Container that receives values and field lookups. recordStack holds the open containers,
        /// and end tags pop back to the previous one.
        /// </summary>
        private IRfcDataContainer currentRecord;
        private readonly Stack<IRfcDataContainer> recordStack;
        /// <summary>
        /// Target function in function mode; null in exception mode.
        /// </summary>
        private readonly IRfcFunction function;

        /// <summary>
        /// Created when EXCEPTION_TEXT is read in exception mode. AbapClassException attaches its
        /// object later, and the flag makes that happen only once.
        /// </summary>
        private RfcAbapClassException abapClassException;
        private bool abapClassExceptionInitialized;
        /// <summary>
        /// String table filled by '+' definitions. Tag and attribute tokens carry an index into it.
        /// It starts with two empty entries, so the first definition gets index 2.
        /// </summary>
        private readonly List<string> idStringList;
        /// <summary>
        /// Containers registered under their id attribute value.
        /// </summary>
        private readonly Dictionary<string,IRfcDataContainer> heapObjects;
        /// <summary>
        /// Reference slots waiting for a heap object, keyed by the raw href value;
        /// AbapClassException fills them in.
        /// </summary>
        private readonly Dictionary<string,List<Reference>> references;
        /// <summary>
        /// Set only in exception mode, to look up class metadata for heap objects.
        /// </summary>
        private readonly RfcRepository repository;
        /// <summary>
        /// Fallback metadata, built on first need by GetRemoteUnknownException and cached per
        /// instance.
        /// </summary>
        private RfcAbapObjectMetadata cxRoot;
        private RfcAbapObjectMetadata cxRemoteUnknownException;

        /// <summary>
        /// Present only for compressed input; SetCompressedBytes requires it.
        /// </summary>
        private readonly RfcBasXmlDecompressor decompressor;

        /// <summary>
        /// Shared setup for both public constructors. valueBeginIndex and valueLength start at -1,
        /// so no in-place value is pending at first.
        /// </summary>
        private RfcBasXMLParser(uint traceLevel, bool compressed)
        {
            this.trace = RfcUtilities.IsTraceOn(traceLevel, RfcTracing.SERIAL);
            this.expectRowTag = false;
            this.closedNestedRowTag = false;
            this.basXmlbuffer = new ByteBuffer(compressed ? 65536 : READ_BUFFER_SIZE);
            this.tagBuffer = new StringBuilder(32);
            this.valueBuffer = new ByteBuffer(128);
            this.currentState = State.INITIAL;
            this.returnState = State.INITIAL;
            this.hierarchyLevel = 0;
            this.readPosition = 0;
            this.valueBeginIndex = -1;
            this.valueLength = -1;
            this.recordStack = new Stack<IRfcDataContainer>(16);
            this.currentRecord = null;
            this.idStringList = new List<string>(32) { String.Empty, String.Empty };
            this.tableNestLevels = new int[16];
            this.currentTableNestLevelIndex = 0;
            this.decompressor = compressed ? new RfcBasXmlDecompressor() : null;
        }

        /// <summary>
        /// Exception mode: parses a serialized exception and its heap, resolving classes through
        /// repository. function stays null, so tags at the parameter level only record their names.
        /// </summary>
        internal RfcBasXMLParser(uint traceLevel, bool compressed, RfcRepository repository)
            : this(traceLevel, compressed)
        {
            this.heapObjects = new Dictionary<string, IRfcDataContainer>(11);
            this.references = new Dictionary<string, List<Reference>>(11);
            this.repository = repository;
            this.parserMode = Mode.EXCEPTION;
        }

        /// <summary>
        /// Function mode: values go into the function's parameters. isRequest tells whether this
        /// side receives a request or a response, which selects the parameters that are skipped.
        /// </summary>
        internal RfcBasXMLParser(IRfcFunction function, bool isRequest, uint traceLevel, bool compressed)
            : this(traceLevel, compressed)
        {
            this.function = function;
            this.heapObjects = new Dictionary<string, IRfcDataContainer>(11);
            this.references = new Dictionary<string, List<Reference>>(11);
            this.parserMode = isRequest ? Mode.FUNCTION_REQUEST : Mode.FUNCTION_RESPONSE;
        }

        /// <summary>
        /// On the first read it resolves the heap. It attaches the object named by
        /// exceptionObjectReference, then for each recorded href drops the first character, looks
        /// the ID up in heapObjects and writes that object into every recorded Reference. Returns
        /// null when no EXCEPTION_TEXT was parsed.
        /// </summary>
        internal RfcAbapClassException AbapClassException
        {
            get
            {
                if (this.abapClassException != null && !this.abapClassExceptionInitialized)
                {
                    if (this.exceptionObjectReference == null)
                    {
                        throw new RfcInvalidStateException("ABAP class exception without exception object reference");
                    }
                    // The flag is set before the lookup, so resolution runs at most once, even if
                    // the reference is missing from the heap. Read this property only after all
                    // input has been parsed.
                    this.abapClassExceptionInitialized = true;
                    IRfcDataContainer dc;
                    if (this.heapObjects.TryGetValue(this.exceptionObjectReference, out dc))
                    {
                        if (!(dc is IRfcAbapObject))
                        {
                            throw new RfcInvalidStateException("exception object reference does not refer to an ABAP object");
                        }
                        this.abapClassException.ExceptionObject = (IRfcAbapObject) dc;
                        // References whose target is missing from heapObjects, or is not an
                        // object, are left unset.
                        foreach (string idref in this.references.Keys)
                        {
                            string id = idref.Substring(1);
                            if (this.heapObjects.TryGetValue(id, out dc))
                            {
                                IRfcAbapObject heapObject = dc as IRfcAbapObject;
                                if (heapObject != null)
                                {
                                    foreach (Reference r in this.references[idref])
                                    {
                                        r.SetValue(heapObject);
                                    }
                                }
                            }
                        }
                    }
                }
                return this.abapClassException;
            }
        }

        /// <summary>
        /// Feeds one block of uncompressed input and parses as far as it allows. A null block only
        /// resumes parsing of bytes kept from the previous call.
        /// </summary>
        internal void SetBytes(byte[] xmlBytes)
        {
            if (trace)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), xmlBytes == null ? null : "byte["+xmlBytes.Length+"]");
            }
            try
            {
                // clear remaining data, if there is no incomplete byte sequence(5-6 bytes) at the end
                if (this.remainingBufferLength == 0)
                {
                    this.basXmlbuffer.Clear();
                }
                if (xmlBytes != null)
                {
                    // Appending behind kept bytes lets a cut integer be read again from position
                    // 0, together with its earlier bytes.
                    this.basXmlbuffer.Append(xmlBytes, 0, xmlBytes.Length);
                }
                // Parsing restarts at 0 in both cases. After a clear the new data starts there;
                // otherwise the kept bytes do.
                this.remainingBufferLength = this.readPosition = 0;
                Parse();
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                // The error is logged in every case and traced only when tracing is on; throw
                // rethrows it with its original stack.
                RfcTrace.LogError(e);
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Feeds compressed input. The decompressor may yield the data in several pieces. Each
        /// piece is written directly into basXmlbuffer behind any kept bytes and parsed before the
        /// next piece is read.
        /// </summary>
        internal void SetCompressedBytes(byte[] compressedXmlBytes)
        {
            if (trace)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), compressedXmlBytes == null ? null : "byte["+compressedXmlBytes.Length+"]");
            }
            try
            {
                this.decompressor.AddInput(compressedXmlBytes);
                int decompressedBytes;
                // Free space is Capacity minus the kept bytes. For example, with capacity 65536
                // and 3 kept bytes, up to 65533 decompressed bytes land at offset 3.
                while ((decompressedBytes = this.decompressor.Read(this.basXmlbuffer.Data, this.remainingBufferLength, this.basXmlbuffer.Capacity - this.remainingBufferLength)) > 0)
                {
                    // The length covers kept bytes plus new bytes. Parse then may set
                    // remainingBufferLength again if another integer is cut.
                    this.basXmlbuffer.Length = this.remainingBufferLength + decompressedBytes;
                    this.remainingBufferLength = this.readPosition = 0;
                    Parse();
                }
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Checks that the document ended at a clean boundary: no value bytes still expected, no
        /// partial integer kept, every tag closed and no container left on the stack. Then it
        /// closes the decompressor.
        /// </summary>
        internal void SetFinished()
        {
            if (trace)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
            }
            try
            {
                if (this.remainingValueLength > 0 || this.remainingBufferLength > 0 || this.hierarchyLevel > 0)
                {
                    throw new RfcSerializationException("basXML document incomplete [" + this.remainingValueLength + ", " + this.remainingBufferLength + ", " + this.hierarchyLevel + "]", RfcSerializationException.RfcComponent.UNKNOWN);
                }
                if (this.recordStack.Count > 0)
                {
                    throw new RfcSerializationException("basXML parser in invalid final state -- "+this.recordStack.Count+" record(s) remaining on the stack.", RfcSerializationException.RfcComponent.UNKNOWN);
                }
                if (this.decompressor != null)
                {
                    this.decompressor.Close();
                }
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the state machine until readPosition reaches the end of the buffer. Each state
        /// either dispatches on one token byte or hands over to a reader. A reader that lacks bytes
        /// moves readPosition to the end, which stops the loop; the state is then resumed on the
        /// next call.
        /// </summary>
        internal void Parse()
        {
            if (trace)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
            }
            try
            {
                while (readPosition < this.basXmlbuffer.Length)
                {
                    switch (currentState)
                    {
                        case State.INITIAL:
                        // All four magic bytes must be in the first buffer. Each ++readPosition
                        // moves past a matched byte, and any mismatch throws.
                        if (basXmlbuffer[readPosition] == (byte)'B' && basXmlbuffer[++readPosition] == (byte)'X' && basXmlbuffer[++readPosition] == (byte)'M' && basXmlbuffer[++readPosition] == (byte)'L')
                        {
                            currentState = State.VERSION;
                            readPosition++;
                        }
                        else
                        {
                            // The message shows up to ten bytes before and after the failing
                            // position.
                            throw new RfcSerializationException(
                                "A basXML document needs to begin with the magic header 'BXML' instead of '" +
                                (char) basXmlbuffer[readPosition] + "', in \"" + basXmlbuffer.ConvertToString(Encoding.UTF8, Math.Max(0, readPosition - 10), Math.Min(10, readPosition) +
                                                                                                                          Math.Min(basXmlbuffer.Length - readPosition, 10)) + "\"", RfcSerializationException.RfcComponent.UNKNOWN);
                        }
                        continue;

                        case State.VERSION:
                        // Version marker: '?', control byte 3 and VER, followed by a
                        // length-prefixed string read by ReadString.
                        if (basXmlbuffer[readPosition] == (byte)'?' && basXmlbuffer[++readPosition] == (byte)'\u0003' && basXmlbuffer[++readPosition] == (byte)'V' && basXmlbuffer[++readPosition] == (byte)'E' && basXmlbuffer[++readPosition] == (byte)'R')
                        {
                            currentState = State.ENCODING;
                            readPosition++;
                            version = ReadString();
                        }
                        else
                        {
                            throw new RfcSerializationException("Missing version information at the beginning of basXML document", RfcSerializationException.RfcComponent.UNKNOWN);
                        }
                        continue;

                        case State.ENCODING:
                        if (basXmlbuffer[readPosition] == (byte)'?' && basXmlbuffer[++readPosition] == (byte)'\u0003' && basXmlbuffer[++readPosition] == (byte)'E' && basXmlbuffer[++readPosition] == (byte)'N' && basXmlbuffer[++readPosition] == (byte)'C')
                        {
                            // After the header both states become ENVELOPE, the base state for
                            // tokens outside the values and heap elements.
                            currentState = returnState = State.ENVELOPE;
                            readPosition++;
                            // Encoding.GetEncoding throws for a name it does not know, which
                            // aborts parsing.
                            encoding = Encoding.GetEncoding(ReadString());
                        }
                        else
                        {
                            throw new RfcSerializationException("Missing encoding information at the beginning of basXML document", RfcSerializationException.RfcComponent.UNKNOWN);
                        }
                        continue;

                        // Envelope tokens: '+' defines a string, ':' and '*' declare namespaces,
                        // '@' names an attribute, '<' and '>' open and close tags, and 'A' carries
                        // an attribute value.
                        case State.ENVELOPE:
                        switch ((char) basXmlbuffer[readPosition])
                        {
                            case '+':
                            {
                                readPosition++;
                                currentState = State.STRINGID;
                                ReadValue();
                            }
                            continue;

                            case ':':
                            {
                                DefineNamespace();
                            }
                            continue;

                            case '*':
                            {
                                EnforceNamespace();
                            }
                            continue;

                            case '@':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE;
                                ReadToken();
                            }
                            continue;

                            case '<':
                            {
                                readPosition++;
                                currentState = State.TAG;
                                ReadToken();
                                // values opens the parameter section and heap opens the serialized
                                // objects; any other envelope tag only changes hierarchyLevel.
                                if ("values".Equals(fieldName))
                                {
                                    currentState = returnState = State.PARAMETER;
                                }
                                else if ("heap".Equals(fieldName))
                                {
                                    currentState = returnState = State.HEAP;
                                    parserMode = Mode.HEAP;
                                }
                            }
                            continue;

                            case '>':
                            {
                                readPosition++;
                                ProcessEndTag();
                            }
                            continue;

                            case 'A':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE_TEXT;
                                ReadValue();
                            }
                            continue;

                            default:
                            throw new RfcSerializationException(
                                "Unexpected token in the envelope of the current basXML document: '" +
                                (char)basXmlbuffer[readPosition] + "'", RfcSerializationException.RfcComponent.UNKNOWN);
                        }

                        // Heap tokens match the parameter tokens, plus the namespace declarations
                        // ':' and '*'. Begin tags at level 2 create heap objects in
                        // ProcessBeginTag.
                        case State.HEAP:
                        switch ((char)basXmlbuffer[readPosition])
                        {
                            case '+':
                            {
                                readPosition++;
                                currentState = State.STRINGID;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            // '[' is a pure tag: a begin tag whose string ID is not followed by a
                            // namespace ID.
                            case '[':
                            {
                                readPosition++;
                                currentState = State.TAG_PURE;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '<':
                            {
                                readPosition++;
                                currentState = State.TAG;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '>':
                            {
                                readPosition++;
                                ProcessEndTag();
                            }
                            continue;

                            // 'T' starts text that may be followed by chunks, and 'B' starts
                            // binary data that is stored in one piece.
                            case 'T':
                            {
                                readPosition++;
                                currentState = State.TEXT;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'B':
                            {
                                readPosition++;
                                currentState = State.BINARY;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'A':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE_TEXT;
                                ReadValue();
                            }
                            continue;

                            case '@':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE;
                                ReadToken();
                            }
                            continue;

                            case ':':
                            {
                                DefineNamespace();
                            }
                            continue;

                            case '*':
                            {
                                EnforceNamespace();
                            }
                            continue;

                            default:
                            throw new RfcSerializationException("Unexpected token " +
                                    (parameterName == null ? " while processing serialized heap": "in object "+parameterName+" in the serialized heap") +
                                    " of the current basXML document: '" + (char)basXmlbuffer[readPosition] +
                                    "' at position " + readPosition, RfcSerializationException.RfcComponent.UNKNOWN);
                        }

                        // DISCARD_PARAMETER shares the parameter tokens. Its returnState makes
                        // ProcessBeginTag only count levels and StoreValue store nothing.
                        case State.PARAMETER:
                        case State.DISCARD_PARAMETER:
                        switch ((char) basXmlbuffer[readPosition])
                        {
                            case '+':
                            {
                                readPosition++;
                                currentState = State.STRINGID;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case '[':
                            {
                                readPosition++;
                                currentState = State.TAG_PURE;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '<':
                            {
                                readPosition++;
                                currentState = State.TAG;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '>':
                            {
                                readPosition++;
                                ProcessEndTag();
                            }
                            continue;

                            case 'T':
                            {
                                readPosition++;
                                currentState = State.TEXT;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'B':
                            {
                                readPosition++;
                                currentState = State.BINARY;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'A':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE_TEXT;
                                ReadValue();
                            }
                            continue;

                            case '@':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE;
                                ReadToken();
                            }
                            continue;

                            default:
                            throw new RfcSerializationException("Unexpected token " +
                                                                (parameterName == null ? " while processing parameters": "in parameter "+parameterName) +
                                                                " of the current basXML document: '" + (char)basXmlbuffer[readPosition] +
                                                                "' at position " + readPosition, RfcSerializationException.RfcComponent.UNKNOWN);
                        }

                        // Inside a field or nested container below the parameter level. A finished
                        // value returns here instead of to returnState.
                        case State.PROCESS_CONTENT:
                        switch ((char) basXmlbuffer[readPosition])
                        {
                            case '+':
                            {
                                readPosition++;
                                currentState = State.STRINGID;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case '[':
                            {
                                readPosition++;
                                currentState = State.TAG_PURE;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '<':
                            {
                                readPosition++;
                                currentState = State.TAG;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '>':
                            {
                                readPosition++;
                                ProcessEndTag();
                            }
                            continue;

                            case 'T':
                            {
                                readPosition++;
                                currentState = State.TEXT;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'B':
                            {
                                readPosition++;
                                currentState = State.BINARY;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case 'A':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE_TEXT;
                                ReadValue();
                            }
                            continue;

                            case '@':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE;
                                ReadToken();
                            }
                            continue;

                            default:
                            throw new RfcSerializationException("Unexpected token while processing " + fieldName +
                                                                (parameterName == null ? " in parameters content": "in content of parameter " + parameterName) +
                                                                " of the current basXML document: '" + (char) basXmlbuffer[readPosition] +
                                                                "' at position " + readPosition, RfcSerializationException.RfcComponent.UNKNOWN);
                        }

                        // Each tag entered here sets returnState to PROCESS_CONTENT_DISCARDING, so
                        // ProcessBeginTag only counts the level. Values of any kind are read
                        // through DISCARD_VALUE and thrown away.
                        case State.PROCESS_CONTENT_DISCARDING:
                        switch ((char) basXmlbuffer[readPosition])
                        {
                            case '+':
                            {
                                readPosition++;
                                currentState = State.STRINGID;
                                returnState = State.PROCESS_CONTENT_DISCARDING;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            case '[':
                            {
                                readPosition++;
                                currentState = State.TAG_PURE;
                                returnState = State.PROCESS_CONTENT_DISCARDING;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '<':
                            {
                                readPosition++;
                                currentState = State.TAG;
                                returnState = State.PROCESS_CONTENT_DISCARDING;
                                this.remainingValueLength = -1;
                                ReadToken();
                            }
                            continue;

                            case '@':
                            {
                                readPosition++;
                                currentState = State.ATTRIBUTE;
                                ReadToken();
                            }
                            continue;

                            case '>':
                            {
                                readPosition++;
                                ProcessEndTag();
                            }
                            continue;

                            case 'A':
                            case 'B':
                            case 'T':
                            {
                                readPosition++;
                                currentState = State.DISCARD_VALUE;
                                this.remainingValueLength = -1;
                                ReadValue();
                            }
                            continue;

                            default:
                            throw new RfcSerializationException("Unexpected token while discarding " + fieldName +
                                                                (parameterName == null ? " in parameters content": " in content of parameter " + parameterName) +
                                                                " of the current basXML document: '" + (char) basXmlbuffer[readPosition] +
                                                                "' at position " + readPosition, RfcSerializationException.RfcComponent.UNKNOWN);
                        }

                        // Peeks at the byte after a text value. 'T' means another chunk of the
                        // same value follows, so an in-place value is first copied into
                        // valueBuffer. Any other byte ends the value: it is stored, and the byte
                        // is left unread for the next state.
                        case State.TEXT_CHECK_CHUNK:
                        if (basXmlbuffer[readPosition] == (byte)'T')
                        {
                            readPosition++;
                            if (valueBeginIndex >= 0)
                            {
                                valueBuffer.Clear();
                                valueBuffer.Append(basXmlbuffer, valueBeginIndex, valueLength);
                                valueBeginIndex = -1;
                            }
                            currentState = State.TEXT_CHUNK;
                        }
                        else
                        {
                            if (valueBeginIndex >= 0)
                            {
                                StoreValue(basXmlbuffer, valueBeginIndex, valueLength);
                                valueBeginIndex = -1;
                            }
                            else
                            {
                                StoreValue(valueBuffer);
                            }
                            // For example, at level 4 (a structure field) the next state is
                            // PROCESS_CONTENT; at level 3 (a scalar parameter) it is returnState.
                            currentState = hierarchyLevel > SCALAR_PARAMETER_LEVEL ? State.PROCESS_CONTENT : returnState;
                        }
                        continue;

                        // Same check for a discarded value, but nothing is copied or stored.
                        case State.DISCARD_VALUE_CHECK_CHUNK:
                        if (basXmlbuffer[readPosition] == (byte)'T')
                        {
                            readPosition++;
                            valueBeginIndex = -1;
                            currentState = State.DISCARD_VALUE_CHUNK;
                        }
                        else
                        {
                            valueBeginIndex = -1;
                            currentState = hierarchyLevel > SCALAR_PARAMETER_LEVEL ? State.PROCESS_CONTENT_DISCARDING : returnState;
                        }
                        continue;

                        // Both chunk states read the chunk's length and bytes in ReadChunk.
                        case State.DISCARD_VALUE_CHUNK:
                        case State.TEXT_CHUNK:
                        ReadChunk();
                        continue;

                        case State.ATTRIBUTE:
                        case State.TAG:
                        case State.TAG_PURE:
                        ReadToken();
                        continue;

                        case State.DISCARD_VALUE:
                        case State.STRINGID:
                        case State.TEXT:
                        case State.ATTRIBUTE_TEXT:
                        case State.BINARY:
                        ReadValue();
                        continue;

                        case State.ATTRIBUTE_NAMESPACE:
                        case State.TAG_NAMESPACE:
                        ReadNamespace();
                        continue;

                        case State.DISCARD_VALUE_RESUMABLE:
                        case State.STRINGID_RESUMABLE:
                        case State.TEXT_RESUMABLE:
                        case State.ATTRIBUTE_TEXT_RESUMABLE:
                        case State.BINARY_RESUMABLE:
                        ResumeValue();
                        continue;
                    }
                }

                // A text value still referenced in place must be copied before the next SetBytes
                // clears basXmlbuffer. A discarded value only needs its index dropped.
                switch (currentState)
                {
                    case State.DISCARD_VALUE_CHECK_CHUNK:
                    valueBeginIndex = -1;
                    break;

                    case State.TEXT_CHECK_CHUNK:
                    if (valueBeginIndex >= 0)
                    {
                        valueBuffer.Clear();
                        valueBuffer.Append(basXmlbuffer, valueBeginIndex, valueLength);
                        valueBeginIndex = -1;
                    }
                    break;
                }
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 string at readPosition and moves past it. Only the header
        /// uses it, and it throws instead of waiting for more input when the length integer is
        /// incomplete.
        /// </summary>
        private string ReadString()
        {
            int lenEncByteCount, dataByteCount;
            if (!Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out dataByteCount))
            {
                throw new RfcSerializationException("cannot read string" + (readPosition >= this.basXmlbuffer.Length ? ": end of buffer reached" : " specified by " + this.basXmlbuffer.ConvertToString(readPosition, Math.Min(8, this.basXmlbuffer.Length - readPosition))), RfcSerializationException.RfcComponent.UNKNOWN);
            }
            readPosition += lenEncByteCount;
            string result = this.basXmlbuffer.ConvertToString(Encoding.UTF8, readPosition, dataByteCount);
            readPosition += dataByteCount;
            return result;
        }

        /// <summary>
        /// Reads a string-ID integer and resolves it through idStringList. TAG then reads the
        /// namespace ID that follows, TAG_PURE has none, and ATTRIBUTE stores the name before
        /// reading its namespace ID. If the integer is incomplete nothing changes, so Parse calls
        /// this again with the next buffer.
        /// </summary>
        private void ReadToken()
        {
            int lenEncByteCount, stringID;
            if (Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out stringID))
            {
                readPosition += lenEncByteCount;
                switch (currentState)
                {
                    case State.TAG:
                    fieldName = idStringList[stringID];
                    ProcessBeginTag();
                    // ProcessBeginTag may have chosen a state for the tag's content. It is kept
                    // here so ReadNamespace can restore it below the scalar level, even if the
                    // namespace ID only arrives in the next buffer.
                    backupState = currentState;
                    currentState = State.TAG_NAMESPACE;
                    ReadNamespace();
                    break;

                    case State.ATTRIBUTE:
                    attributeName = idStringList[stringID];
                    currentState = State.ATTRIBUTE_NAMESPACE;
                    ReadNamespace();
                    break;

                    case State.TAG_PURE:
                    fieldName = idStringList[stringID];
                    ProcessBeginTag();
                    // At or above the scalar parameter level, a pure tag goes back to returnState.
                    // Deeper, the state set by ProcessBeginTag stays.
                    if (hierarchyLevel <= SCALAR_PARAMETER_LEVEL)
                    {
                        currentState = returnState;
                    }
                    break;

                    default:
                    throw new RfcSerializationException("Invalid state " + currentState.ToString() + " while reading token", RfcSerializationException.RfcComponent.UNKNOWN);
                }
            }
        }

        /// <summary>
        /// Reads a length prefix. If the value ends before the buffer end, it is handled in place.
        /// Otherwise the missing byte count is recorded and the state switches to the matching
        /// _RESUMABLE one. Because the comparison is strict, a value ending exactly at the buffer
        /// end counts as incomplete with 0 bytes missing, and ResumeValue finishes it on the next
        /// call.
        /// </summary>
        private void ReadValue()
        {
            int lenEncByteCount, data;
            if (Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out data))
            {
                readPosition += lenEncByteCount;
                int dataByteCount= data;
                if (readPosition + dataByteCount < this.basXmlbuffer.Length)
                {
                    switch (currentState)
                    {
                        // Text is not stored yet, because TEXT_CHECK_CHUNK first looks for
                        // continuation chunks.
                        case State.TEXT:
                        currentState = State.TEXT_CHECK_CHUNK;
                        valueBeginIndex = readPosition;
                        valueLength = dataByteCount;
                        break;

                        case State.DISCARD_VALUE:
                        currentState = State.DISCARD_VALUE_CHECK_CHUNK;
                        valueBeginIndex = readPosition;
                        valueLength = dataByteCount;
                        break;

                        // Binary values have no chunks and are stored at once.
                        case State.BINARY:
                        StoreValue(basXmlbuffer, readPosition, dataByteCount);
                        currentState = hierarchyLevel > SCALAR_PARAMETER_LEVEL ? State.PROCESS_CONTENT : returnState;
                        break;

                        case State.ATTRIBUTE_TEXT:
                        ProcessAttribute(basXmlbuffer, readPosition, dataByteCount);
                        currentState = returnState;
                        break;

                        case State.STRINGID:
                        DefineString(basXmlbuffer, readPosition, dataByteCount);
                        currentState = returnState;
                        break;

                        default:
                        throw new RfcSerializationException("Invalid state " + currentState.ToString() + " while reading value", RfcSerializationException.RfcComponent.UNKNOWN);
                    }
                    readPosition += dataByteCount;
                }
                else
                {
                    // For example, length 10 at readPosition 95 of a 100-byte buffer: 5 bytes go
                    // to valueBuffer and remainingValueLength becomes 10 - 100 + 95 = 5.
                    switch (currentState)
                    {
                        case State.TEXT:
                        currentState = State.TEXT_RESUMABLE;
                        break;

                        case State.BINARY:
                        currentState = State.BINARY_RESUMABLE;
                        break;

                        case State.STRINGID:
                        currentState = State.STRINGID_RESUMABLE;
                        break;

                        case State.ATTRIBUTE_TEXT:
                        currentState = State.ATTRIBUTE_TEXT_RESUMABLE;
                        break;

                        // Discarded bytes are only counted, not copied.
                        case State.DISCARD_VALUE:
                        currentState = State.DISCARD_VALUE_RESUMABLE;
                        this.remainingValueLength = dataByteCount - this.basXmlbuffer.Length + readPosition;
                        this.readPosition = this.basXmlbuffer.Length;
                        return;

                        default:
                        throw new RfcSerializationException("Invalid state " + currentState.ToString() + " while reading incomplete value", RfcSerializationException.RfcComponent.UNKNOWN);
                    }
                    this.remainingValueLength = dataByteCount - this.basXmlbuffer.Length + readPosition;
                    this.valueBuffer.Clear();
                    this.valueBuffer.Append(this.basXmlbuffer, readPosition);
                    this.readPosition = this.basXmlbuffer.Length;
                }
            }
        }

        /// <summary>
        /// Reads one continuation chunk of a text or discarded value after its 'T'. Text chunk
        /// bytes are appended to valueBuffer, then control returns to the check state to look for
        /// another chunk. A chunk cut by the buffer end switches to the _RESUMABLE state with the
        /// missing byte count.
        /// </summary>
        private void ReadChunk()
        {
            int lenEncByteCount, dataByteCount;
            if (Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out dataByteCount))
            {
                this.readPosition += lenEncByteCount;
                if (this.readPosition + dataByteCount < this.basXmlbuffer.Length)
                {
                    switch (this.currentState)
                    {
                        case State.DISCARD_VALUE_CHUNK:
                        this.currentState = State.DISCARD_VALUE_CHECK_CHUNK;
                        break;

                        case State.TEXT_CHUNK:
                        this.currentState = State.TEXT_CHECK_CHUNK;
                        this.valueBuffer.Append(this.basXmlbuffer, this.readPosition, dataByteCount);
                        break;

                        default:
                        throw new RfcSerializationException("Invalid state " + this.currentState.ToString() + " while reading value chunk", RfcSerializationException.RfcComponent.UNKNOWN);
                    }
                    this.readPosition += dataByteCount;
                }
                else
                {
                    switch (this.currentState)
                    {
                        case State.DISCARD_VALUE_CHUNK:
                        this.currentState = State.DISCARD_VALUE_RESUMABLE;
                        break;

                        case State.TEXT_CHUNK:
                        this.currentState = State.TEXT_RESUMABLE;
                        this.valueBuffer.Append(this.basXmlbuffer, this.readPosition);
                        break;

                        default:
                        throw new RfcSerializationException("Invalid state " + this.currentState.ToString() + " while reading incomplete value chunk", RfcSerializationException.RfcComponent.UNKNOWN);
                    }
                    this.remainingValueLength = dataByteCount + this.readPosition - this.basXmlbuffer.Length;
                    this.readPosition = this.basXmlbuffer.Length;
                }
            }
        }

        /// <summary>
        /// Consumes a namespace ID, whose value is not kept, and restores the state: backupState
        /// below the scalar parameter level, returnState otherwise.
        /// </summary>
        private void ReadNamespace()
        {
            int lenEncByteCount, namespaceID;
            if (Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out namespaceID))
            {
                this.readPosition += lenEncByteCount;
                this.currentState = hierarchyLevel > SCALAR_PARAMETER_LEVEL ? backupState : returnState;
            }
        }

        /// <summary>
        /// The '*' token: skips the marker and one integer without keeping it.
        /// </summary>
        private void EnforceNamespace()
        {
            this.readPosition++;
            int lenEncByteCount, dataByteCount;
            Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out dataByteCount);
            this.readPosition += lenEncByteCount;
        }

        /// <summary>
        /// The ':' token: skips the marker and two integers without keeping them.
        /// </summary>
        private void DefineNamespace()
        {
            this.readPosition++;
            int lenEncByteCount, dataByteCount;
            Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out dataByteCount);
            this.readPosition += lenEncByteCount;
            Utf8BytesToInt(this.basXmlbuffer, out lenEncByteCount, out dataByteCount);
            this.readPosition += lenEncByteCount;
        }

        /// <summary>
        /// Continues a value cut at the previous buffer end; a Set call must first have restarted
        /// at position 0. If the whole new buffer still belongs to the value, it is consumed
        /// (copied unless discarding) and the count lowered. Otherwise the rest is taken and the
        /// value finished as in ReadValue. For example, with 5 bytes missing and a 100-byte buffer,
        /// 5 bytes are appended and readPosition becomes 5.
        /// </summary>
        private void ResumeValue()
        {
            if (readPosition != 0)
            {
                throw new RfcSerializationException("Incorrect position in the buffer while resuming a value", RfcSerializationException.RfcComponent.UNKNOWN);
            }
            if (remainingValueLength > basXmlbuffer.Length)
            {
                if (currentState != State.DISCARD_VALUE_RESUMABLE)
                {
                    valueBuffer.Append(basXmlbuffer);
                }
                remainingValueLength -= basXmlbuffer.Length;
                readPosition = basXmlbuffer.Length;
            }
            else
            {
                if (currentState != State.DISCARD_VALUE_RESUMABLE)
                {
                    valueBuffer.Append(basXmlbuffer, readPosition, remainingValueLength);
                }
                readPosition += remainingValueLength;
                remainingValueLength = 0;
                switch (currentState)
                {
                    // Text goes back to the chunk check, because more chunks may follow.
                    case State.TEXT_RESUMABLE:
                    currentState = State.TEXT_CHECK_CHUNK;
                    break;

                    case State.DISCARD_VALUE_RESUMABLE:
                    currentState = State.DISCARD_VALUE_CHECK_CHUNK;
                    break;

                    case State.BINARY_RESUMABLE:
                    StoreValue(valueBuffer);
                    currentState = hierarchyLevel > SCALAR_PARAMETER_LEVEL ? State.PROCESS_CONTENT : returnState;
                    break;

                    case State.ATTRIBUTE_TEXT_RESUMABLE:
                    ProcessAttribute(valueBuffer);
                    currentState = returnState;
                    break;

                    case State.STRINGID_RESUMABLE:
                    DefineString(valueBuffer);
                    currentState = returnState;
                    break;

                    default:
                    throw new RfcSerializationException("Invalid state " + currentState.ToString() + " while resuming reading a value", RfcSerializationException.RfcComponent.UNKNOWN);
                }
            }
        }

        /// <summary>
        /// Stores a value that was collected whole in a buffer.
        /// </summary>
        private void StoreValue(ByteBuffer bb)
        {
            StoreValue(bb, 0, bb.Length);
        }

        /// <summary>
        /// Writes a value into currentRecord at fieldIndex. Nothing is stored while returnState
        /// marks the envelope or discarded content. currentState gives the kind: binary values
        /// become a byte array, and text is decoded as UTF-8, cut to the element length and
        /// converted by data type. In other states nothing is stored.
        /// </summary>
        private void StoreValue(ByteBuffer bb, int offset, int length)
        {
            switch (returnState)
            {
                case State.ENVELOPE:
                case State.DISCARD_PARAMETER:
                case State.DISCARD_VALUE:
                case State.DISCARD_VALUE_RESUMABLE:
                return; // do not store values of discarded content

                default:
                {
                    switch (currentState)
                    {
                        case State.BINARY:
                        case State.BINARY_RESUMABLE:
                        {
                            if (fieldName == null)
                            {
                                throw new RfcSerializationException("Invalid token sequence: Before storing the next value, a container has to be identified.", RfcSerializationException.RfcComponent.UNKNOWN);
                            }
                            if (currentRecord == null)
                            {
                                throw new RfcSerializationException("Illegal state: no record found in which to store the parsed value for " + fieldName, RfcSerializationException.RfcComponent.UNKNOWN);
                            }
                            try
                            {
                                RfcElementMetadata em = currentRecord.GetElementMetadata(fieldIndex);
                                // BYTE fields keep only their first NucLength bytes; for example,
                                // 20 received bytes for a BYTE field of length 16 store 16.
                                int actualLength = em.DataType == RfcDataType.BYTE && em.NucLength < length ? em.NucLength : length;
                                currentRecord.SetValue(fieldIndex, bb.ToArray(offset, actualLength));
                            }
                            catch (RfcTypeConversionException e)
                            {
                                throw new RfcSerializationException(e.Message, RfcSerializationException.RfcComponent.UNKNOWN, e);
                            }
                        }
                        return;

                        case State.TEXT:
                        case State.TEXT_RESUMABLE:
                        case State.TEXT_CHECK_CHUNK:
                        case State.TEXT_CHUNK:
                        {
                            if (fieldName == null)
                            {
                                throw new RfcSerializationException("Invalid token sequence: Before storing the next value, a container has to be identified.", RfcSerializationException.RfcComponent.UNKNOWN);
                            }

                            // In exception mode, the EXCEPTION_TEXT parameter creates the
                            // exception instead of being stored in a record.
                            if (parserMode == Mode.EXCEPTION && hierarchyLevel == SCALAR_PARAMETER_LEVEL && "EXCEPTION_TEXT".Equals(fieldName))
                            {
                                this.abapClassException = new RfcAbapClassException(bb.ConvertToString(Encoding.UTF8, offset, length), null, null);
                                return;
                            }

                            if (currentRecord == null)
                            {
                                throw new RfcSerializationException("Illegal state: no record found in which to store the parsed value for " + fieldName, RfcSerializationException.RfcComponent.UNKNOWN);
                            }
                            string valueStr = bb.ConvertToString(Encoding.UTF8, offset, length);
                            RfcElementMetadata em = currentRecord.GetElementMetadata(fieldIndex);
                            // CHAR keeps the leading characters and NUM the trailing ones. For
                            // example, with NucLength 3, CHAR 'ABCD' becomes 'ABC' and NUM '00042'
                            // becomes '042'. Other types are not cut.
                            if (em.NucLength < valueStr.Length)
                            {
                                if (em.DataType == RfcDataType.CHAR)
                                {
                                    valueStr = valueStr.Substring(0, em.NucLength);
                                }
                                else if (em.DataType == RfcDataType.NUM)
                                {
                                    valueStr = valueStr.Substring(valueStr.Length - em.NucLength);
                                }
                            }

                            switch (em.DataType)
                            {
                                // Type-specific conversions; any type not listed is stored as the
                                // string itself.
                                case RfcDataType.BCD:
                                currentRecord.SetValue(fieldIndex, RfcScalarMetadata.ScientificToCultureSensitive(valueStr));
                                return;

                                case RfcDataType.FLOAT:
                                // FLOAT is parsed with invariant culture, so '.' is always the
                                // decimal separator whatever the thread culture.
                                currentRecord.SetValue(fieldIndex, double.Parse(valueStr, CultureInfo.InvariantCulture.NumberFormat));
                                return;

                                case RfcDataType.DECF16:
                                currentRecord.SetValue(fieldIndex, RfcDecFloat.StringToDecFloat16(valueStr));
                                return;

                                case RfcDataType.DECF34:
                                currentRecord.SetValue(fieldIndex, RfcDecFloat.StringToDecFloat34(valueStr));
                                return;

                                // Drops the first two characters; an eight-character value keeps
                                // its last six.
                                case RfcDataType.CDAY:
                                currentRecord.SetValue(fieldIndex, valueStr.Substring(2));
                                return;

                                // Drops the last character and turns '.' into ','; for example
                                // 'A.B9' becomes 'A,B'.
                                case RfcDataType.UTCLONG:
                                {
                                currentRecord.SetValue(fieldIndex, valueStr.Substring(0, valueStr.Length - 1).Replace('.', ','));
                            }
                            return;

                            // Both types drop the last character of the received text.
                            case RfcDataType.UTCSECOND:
                            case RfcDataType.UTCMINUTE:
                            {
                                currentRecord.SetValue(fieldIndex, valueStr.Substring(0, valueStr.Length - 1));
                            }
                            return;
                        }

                        currentRecord.SetValue(fieldIndex, valueStr);
                        }
                        return;

                        default:
                        return; // do not store values for these states
                    }
                }
            }
        }

        /// <summary>
        /// Handles a begin tag by the section it is in. In the envelope and in discarded content it
        /// only counts the level. In the heap, a tag at the object level creates an object from its
        /// class metadata, the next level only steps down, and deeper tags are data. In the
        /// parameter section, a tag at level 2 opens a parameter and deeper tags go to
        /// ProcessDataBeginTag.
        /// </summary>
        private void ProcessBeginTag()
        {
            switch (returnState)
            {
                case State.ENVELOPE:
                case State.DISCARD_PARAMETER:
                case State.PROCESS_CONTENT_DISCARDING:
                hierarchyLevel++;
                currentState = returnState;
                break;

                case State.HEAP:
                if (hierarchyLevel == PARAMETER_LEVEL) // the object level
                {
                    hierarchyLevel++;
                    RfcAbapObjectMetadata omd = GetAbapObjectMetadata(fieldName);
                    currentRecord = new RfcAbapObject(omd);
                    // When the fallback metadata is used, the tag's class name is kept in the
                    // wrapper's EXCEPTION_CLASS_NAME.
                    if ("CX_REMOTE_UNKNOWN_EXCEPTION".Equals(omd.Name))
                    {
                        //Set special attribute of remote unknown exception wrapper which contains the actual exception class name
                        currentRecord.SetValue("EXCEPTION_CLASS_NAME", fieldName);
                    }
                    recordStack.Push(currentRecord);
                    // The object becomes the open heap object; error texts and the EXCEPTION check
                    // use this name.
                    parameterName = fieldName;
                }
                else if (hierarchyLevel == SCALAR_PARAMETER_LEVEL) // heap object definition fieldname
                {
                    hierarchyLevel++;
                    currentState = returnState;
                }
                else
                {
                    ProcessDataBeginTag();
                }
                break;

                default:
                if (fieldName.StartsWith(XMLPREFIX_ESCAPED))
                {
                    fieldName = XMLPREFIX + fieldName.Substring(4);
                }
                if (hierarchyLevel == PARAMETER_LEVEL)
                {
                    if ((parserMode == Mode.FUNCTION_REQUEST || parserMode == Mode.FUNCTION_RESPONSE))
                    {
                        // The indexer resolves the tag name to the function's parameter. Its
                        // direction is checked against whether this side parses a request or a
                        // response.
                        IRfcParameter p = function[fieldName];
                        // discard unrequested incoming parameters
                                if (p.Metadata.Direction == RfcDirection.IMPORT && parserMode == Mode.FUNCTION_RESPONSE ||
                                    p.Metadata.Direction == RfcDirection.EXPORT && parserMode == Mode.FUNCTION_REQUEST)
                                {
                                    if (trace)
                            {
                                            RfcTrace.WriteText("BAS XML Parser: Discarding unrequested binary ASXML Parameter: " + p.Metadata.ToString() + " --- NCO is acting as a " + (parserMode == Mode.FUNCTION_REQUEST ? "server" : "client"));
                            }
                            // DISCARD_PARAMETER becomes both states, so every nested tag only
                            // counts levels until ProcessEndTag returns to level 2.
                            currentState = returnState = State.DISCARD_PARAMETER;
                        }
                        else
                        {
                            // Marks the parameter as received.
                            p.Active = true;
                                    // Types ordered before STRUCTURE in RfcDataType count as
                                    // scalar. They are written through the function itself at the
                                    // parameter's index, so the function is the record pushed.
                                    if (p.Metadata.DataType < RfcDataType.STRUCTURE)
                            {
                                fieldIndex = function.Metadata.NameToIndex(fieldName);
                                        recordStack.Push(currentRecord = function);
                            }
                            else
                            {
                                switch (p.Metadata.DataType)
                                {
                                    case RfcDataType.STRUCTURE:
                                                currentRecord = p.GetStructure();
                                                break;
                                            case RfcDataType.TABLE:
                                IRfcTable t = p.GetTable();
                                // Drops rows from earlier use; the next begin tag is taken as a
                                // row.
                                t.Clear();
                                expectRowTag = true;
                                            currentRecord = t;
                                                break;
                                            case RfcDataType.CLASS:
                                                currentRecord = p.GetAbapObject();
                                                break;
                                            default:
                                        throw new RfcSerializationException("BAS XML parser cannot handle function parameter that has data type " + p.Metadata.DataType.ToString(), RfcSerializationException.RfcComponent.UNKNOWN);
                                }
                                recordStack.Push(currentRecord);
                                if (trace)
                                {
                                            RfcTrace.WriteText("BAS XML Parser: Receiving binary ASXML Parameter: " + p.Metadata.ToString());
                                }
                            }
                        }
                        parameterName = fieldName;
                        // The level jumps straight to 3, so the parameter's content is at
                        // SCALAR_PARAMETER_LEVEL.
                        hierarchyLevel = SCALAR_PARAMETER_LEVEL;  // no unnamed content at parameter level
                    }
                    else
                    {
                        parameterName = fieldName;
                        hierarchyLevel = SCALAR_PARAMETER_LEVEL; // no unnamed content at parameter level
                    }
                }
                else
                {
                    ProcessDataBeginTag();
                }
                break;
            }
        }

        /// <summary>
        /// Closes a tag according to the current state. Discarding states leave discard mode once
        /// the level returns to where it began, resuming HEAP or PARAMETER by parser mode. Envelope
        /// and content states only step the level back. A heap end tag at level 4 closes an
        /// object's definition tag, and every other case goes to ProcessDataEndTag.
        /// </summary>
        private void ProcessEndTag()
        {
            switch (currentState)
            {
                case State.DISCARD_PARAMETER:
                if (--hierarchyLevel == PARAMETER_LEVEL)
                {
                    // hierarchyLevel returns to 2 when the discarded parameter's own tag closes.
                    currentState = returnState = parserMode == Mode.HEAP ? State.HEAP : State.PARAMETER;
                    parameterName = fieldName = null;
                }
                break;

                case State.DISCARD_VALUE:
                case State.PROCESS_CONTENT_DISCARDING:
                // For example, an unknown field opened at level 5 sets discardContentLevel to 4,
                // and its own end tag brings the level to 4, which ends discarding.
                if (this.discardContentLevel >= --hierarchyLevel)
                {
                    currentState = returnState = parserMode == Mode.HEAP ? State.HEAP : State.PARAMETER;
                    fieldName = null;
                }
                break;

                case State.ENVELOPE:
                --hierarchyLevel;
                fieldName = null;
                break;

                // The field's value is already stored, so closing it only steps back and resumes
                // the enclosing state.
                case State.PROCESS_CONTENT:
                --hierarchyLevel;
                currentState = returnState;
                fieldName = null;
                break;

                case State.HEAP:
                if (hierarchyLevel == OBJECT_CONTENT_LEVEL)
                {
                    hierarchyLevel--;
                    fieldName = null;
                }
                else
                {
                    ProcessDataEndTag();
                }
                break;

                default:
                ProcessDataEndTag();
                break;
            }
        }

        /// <summary>
        /// Closes a data tag above the parameter level. At level 2 it closes the values or heap
        /// section and returns to the envelope. For tables, the row counter in tableNestLevels
        /// decides whether the tag closed a row or the table itself; other containers are popped
        /// from recordStack.
        /// </summary>
        private void ProcessDataEndTag()
        {
            if (hierarchyLevel > PARAMETER_LEVEL)
            {
                hierarchyLevel--;
                // In exception mode, parameter tags push nothing, so closing one only clears the
                // names.
                if (hierarchyLevel == PARAMETER_LEVEL && parserMode == Mode.EXCEPTION)
                {
                    parameterName = fieldName = null;
                }
                else if (currentRecord.ContainerType == RfcContainerType.TABLE)
                {
                    switch (tableNestLevels[currentTableNestLevelIndex])
                    {
                        // Counter 0: no row is open, so the tag closes the table itself. A nested
                        // table frees its slot; a table parameter ends at level 2 and keeps slot
                        // 0.
                        case 0:
                        if (hierarchyLevel != PARAMETER_LEVEL)
                        {
                            currentTableNestLevelIndex--;
                        }
                        expectRowTag = closedNestedRowTag = false;
                        FinalizeCurrentTable();
                        break;

                        // Counter 1: the tag closes a row. If a row of an inner unnamed table was
                        // closed just before, this tag also ends that inner table, which has no
                        // tag of its own, so it is finalized first.
                        case 1:
                        if (closedNestedRowTag)
                        {
                            FinalizeCurrentTable();
                        }
                        closedNestedRowTag = false;
                        tableNestLevels[currentTableNestLevelIndex] -= 1;
                        expectRowTag = true;
                        break;

                        // Counter 2 or more: the tag closes a row of an inner unnamed table. A
                        // second such close in a row also finalizes the inner table.
                        default:
                        tableNestLevels[currentTableNestLevelIndex] -= 1;
                        expectRowTag = true;
                        if (closedNestedRowTag)
                        {
                            FinalizeCurrentTable();
                        }
                        else
                        {
                            closedNestedRowTag = true;
                        }
                        break;
                    }
                    fieldName = null;
                }
                else
                {
                    // Structures, objects and the function pushed for scalars are popped here, and
                    // the parent becomes current again.
                    recordStack.Pop();
                    currentRecord = recordStack.Count > 0 ? recordStack.Peek() : null;
                    fieldName = null;
                    if (hierarchyLevel == PARAMETER_LEVEL)
                    {
                        parameterName = null;
                    }
                }
            }
            else if (hierarchyLevel == PARAMETER_LEVEL)
            {
                hierarchyLevel--;
                currentState = returnState = State.ENVELOPE;
            }
        }

        private void ProcessAttribute(ByteBuffer attributeBuffer)
        {
            ProcessAttribute(attributeBuffer, 0, attributeBuffer.Length);
        }

        /// <summary>
        /// Handles the value of the last attribute name. lines is only parsed and traced. href
        /// either names the exception object or is recorded as a Reference at currentRecord and
        /// fieldIndex for later resolution. id registers currentRecord in heapObjects, replacing an
        /// earlier entry with the same ID. The name is cleared in every case.
        /// </summary>
        private void ProcessAttribute(ByteBuffer attributeBuffer, int offset, int length)
        {
            if (LINES.Equals(attributeName))
            {
                try
                {
                    // A value that is not an integer is reported as an error in the current
                    // parameter.
                    int lines = int.Parse(attributeBuffer.ConvertToString(encoding, offset, length));
                    if (trace)
                    {
                        RfcTrace.WriteText("BAS XML Parser: Receiving " + lines + " row(s) of table " + fieldName);
                    }
                }
                catch (Exception e)
                {
                    throw new RfcSerializationException("Internal error in parameter " + parameterName + ": " + e.Message, RfcSerializationException.RfcComponent.UNKNOWN, e);
                }
            }
            else if (HREF.Equals(attributeName))
            {
                string valstr = attributeBuffer.ConvertToString(encoding, offset, length);
                if (hierarchyLevel == SCALAR_PARAMETER_LEVEL && "EXCEPTION".Equals(parameterName))
                {
                    // In the EXCEPTION parameter, the first character of the href is dropped to
                    // get the heap ID of the exception object.
                    this.exceptionObjectReference = valstr.Substring(1);
                }
                else
                {
                    // Objects that we reference have not necessarily been sent already.
                    // Remember the place for later (it's not always a parameter, it
                    // can be a structure field or a table row or part of a structure field
                    // or table row, so that we really first have to do a second pass over
                    // the parsed objects for a final reset).
                    List<Reference> list;
                    if (!this.references.TryGetValue(valstr, out list))
                    {
                        list = new List<Reference>(1);
                        this.references[valstr] = list;
                    }
                    // The slot is recorded even if the object appears later in the stream;
                    // AbapClassException fills it once the whole heap is known.
                    Reference r = new Reference(currentRecord, fieldIndex);
                    list.Add(r);
                }
            }
            else if (ID.Equals(attributeName))
            {
                string id = attributeBuffer.ConvertToString(encoding, offset, length);
                this.heapObjects[id] = currentRecord;
            }
            attributeName = null;
        }

        /// <summary>
        /// Handles a begin tag below the parameter level. When a table expects a row, the tag
        /// appends a row instead of naming a field. A line type of one unnamed element makes the
        /// row itself a structure, an inner table or a scalar value. Otherwise the tag names a
        /// field of currentRecord: unknown names start discarding, structures, tables and objects
        /// become the current record, and scalars move to PROCESS_CONTENT.
        /// </summary>
        private void ProcessDataBeginTag()
        {
            hierarchyLevel++;
            if (this.currentRecord.ContainerType == RfcContainerType.TABLE && expectRowTag)
            {
                IRfcTable t = (IRfcTable) currentRecord;
                expectRowTag = closedNestedRowTag = false;
                // A zero counter means no row is open in this slot. A nonzero counter means a row
                // of an outer unnamed table is open, and the new row goes into the inner table
                // that is currentRecord.
                if (tableNestLevels[currentTableNestLevelIndex] == 0)
                {
                    t.Append();
                    tableNestLevels[currentTableNestLevelIndex]++;
                    // One unnamed element: the row's content is that element and not a set of
                    // named fields.
                    if (t.Metadata.LineType.FieldCount == 1 && t.Metadata.LineType[0].Name.Length == 0)
                    {
                        switch (t.Metadata.LineType[0].DataType)
                        {
                            case RfcDataType.STRUCTURE:
                            currentState = returnState;
                            break;

                            // An inner table has no tag of its own. It is pushed at once, and the
                            // next tag is its first row.
                            case RfcDataType.TABLE:
                            IRfcTable itab = t.GetTable(0);
                            recordStack.Push(itab);
                            currentRecord = itab;
                            currentState = returnState;
                            expectRowTag = true;
                            break;

                            // Scalar line type: the row tag itself carries the value at field 0.
                            // The counter goes back and the flags are set so the next row tag is
                            // accepted. The row's end tag is handled by the PROCESS_CONTENT branch
                            // of ProcessEndTag, which does not touch the counter.
                            default:
                            currentState = State.PROCESS_CONTENT;
                            fieldIndex = 0;
                            tableNestLevels[currentTableNestLevelIndex] -= 1;
                            expectRowTag = closedNestedRowTag = true;
                            break;
                        }
                    }
                    else
                    {
                        currentState = returnState;
                    }
                }
                else
                {
                    try
                    {
                        // The cast fails when currentRecord is not a table, and the failure is
                        // reported with the parameter name.
                        t = (IRfcTable) currentRecord;
                    }
                    catch (Exception e)
                    {
                        throw new RfcSerializationException("Internal error in parameter " + parameterName + ": " + e.Message, RfcSerializationException.RfcComponent.UNKNOWN, e);
                    }
                    t.Append();
                    tableNestLevels[currentTableNestLevelIndex]++;
                    if (t.Metadata.LineType.FieldCount == 1 && t.Metadata.LineType[0].Name.Length == 0)
                    {
                        switch (t.Metadata.LineType[0].DataType)
                        {
                            case RfcDataType.STRUCTURE:
                            currentState = returnState;
                            break;

                            case RfcDataType.TABLE:
                            IRfcTable itab = t.GetTable(0);
                            recordStack.Push(itab);
                            currentRecord = itab;
                            currentState = returnState;
                            expectRowTag = true;
                            break;

                            default:
                            currentState = State.PROCESS_CONTENT;
                            fieldIndex = 0;
                            tableNestLevels[currentTableNestLevelIndex] -= 1;
                            expectRowTag = closedNestedRowTag = true;
                            break;
                        }
                    }
                    else
                    {
                        currentState = returnState;
                    }
                }
            }
            else
            {
                // Any failure during name lookup counts as an unknown field.
                try
                {
                    switch (currentRecord.ContainerType)
                    {
                        case RfcContainerType.STRUCTURE:
                        fieldIndex = ((IRfcStructure) currentRecord).Metadata.TryNameToIndex(fieldName);
                        break;

                        case RfcContainerType.TABLE:
                        fieldIndex = ((IRfcTable) currentRecord).Metadata.LineType.TryNameToIndex(fieldName);
                        break;

                        case RfcContainerType.CLASS:
                        fieldIndex = ((IRfcAbapObject) currentRecord).Metadata.TryNameToIndex(fieldName);
                        break;

                        case RfcContainerType.FUNCTION:
                        fieldIndex = ((IRfcFunction) currentRecord).Metadata.TryNameToIndex(fieldName);
                        break;

                        default:
                        fieldIndex = -1;
                        break;
                    }
                }
                catch (Exception)
                {
                    fieldIndex = -1;
                }

                // Unknown field: it is skipped with everything nested in it. returnState
                // DISCARD_VALUE keeps StoreValue from storing, and discardContentLevel marks where
                // ProcessEndTag ends discarding.
                if (fieldIndex < 0)
                {
                    currentState = State.PROCESS_CONTENT_DISCARDING;
                    returnState = State.DISCARD_VALUE;
                    discardContentLevel = hierarchyLevel - 1;
                }
                else
                {
                    switch (currentRecord.GetElementMetadata(fieldIndex).DataType)
                    {
                        case RfcDataType.STRUCTURE:
                        case RfcDataType.TABLE:
                        if (currentRecord.GetElementMetadata(fieldIndex).DataType == RfcDataType.TABLE)
                        {
                            // Each nested table field takes the next counter slot. For example,
                            // with 16 slots, the 16th nested table grows the array to 32.
                            if (++currentTableNestLevelIndex == tableNestLevels.Length)
                            {
                                int[] newTableNestLevels = new int[tableNestLevels.Length + 16];
                                Buffer.BlockCopy(tableNestLevels, 0, newTableNestLevels, 0, tableNestLevels.Length);
                                tableNestLevels = newTableNestLevels;
                            }
                            expectRowTag = true;
                        }
                        currentState = returnState;
                        try
                        {
                            // The field's own container object is fetched and becomes the target
                            // of the nested tags.
                            recordStack.Push(currentRecord = (IRfcDataContainer) currentRecord.GetValue(fieldIndex));
                        }
                        catch (RfcTypeConversionException e)
                        {
                            throw new RfcSerializationException(e.Message, RfcSerializationException.RfcComponent.UNKNOWN, e);
                        }
                        break;

                        case RfcDataType.CLASS:
                        currentState = returnState;
                        try
                        {
                            // When no object is returned, currentRecord itself is pushed a second
                            // time, so the pop at the end tag leaves it current.
                            IRfcAbapObject o = currentRecord.GetAbapObject(fieldIndex, false);
                            if (o != null)
                            {
                                currentRecord = o;
                            }
                            recordStack.Push(currentRecord);
                        }
                        catch (RfcTypeConversionException e)
                        {
                            throw new RfcSerializationException(e.Message, RfcSerializationException.RfcComponent.UNKNOWN, e);
                        }
                        break;

                        default:
                        currentState = State.PROCESS_CONTENT;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds class metadata in the repository. If it is missing or the lookup throws, the
        /// repository's CX_REMOTE_UNKNOWN_EXCEPTION is used. Without a repository, or if that
        /// lookup also throws, the locally built metadata is used.
        /// </summary>
        private RfcAbapObjectMetadata GetAbapObjectMetadata(string className)
        {
            RfcAbapObjectMetadata omd = null;
            try
            {
                if (repository != null)
                {
                    // Look it up in the repository of the callee
                    try
                    {
                        omd = repository.GetAbapObjectMetadata(className);
                    }
                    catch (Exception)
                    {
                    }
                    if (omd == null)
                    {
                        if (trace)
                        {
                            RfcTrace.WriteText("BAS XML Parser: Metadata for class " + className + " not found in repository " + repository.ToString() + " --> using fallback CX_REMOTE_UNKNOWN_EXCEPTION");
                        }
                        omd = repository.GetAbapObjectMetadata("CX_REMOTE_UNKNOWN_EXCEPTION");
                    }
                }
                else
                {
                    if (trace)
                    {
                        RfcTrace.WriteText("BAS XML Parser: No repository available when processing class " + className + " --> using fallback CX_REMOTE_UNKNOWN_EXCEPTION");
                    }
                    // Some functions have an exception receiver parameter of a specified
                    // exception class (rather than CX_ROOT), but an unspecified exception class is raised,
                    // and CX_REMOTE_UNSPECIFIED_EXC is used by the kernel to transmit it.
                    // This is why CX_REMOTE_UNSPECIFIED_EXC has to be known here.
                    omd = GetRemoteUnknownException();
                }
            }
            catch (Exception e)
            {
                if (trace)
                {
                    RfcTrace.WriteText("BAS XML Parser: Problems while looking up class " + className + ": " + e.Message + " --> using fallback CX_REMOTE_UNKNOWN_EXCEPTION");
                }
                omd = GetRemoteUnknownException();
            }
            return omd;
        }

        /// <summary>
        /// On the first call, builds metadata for CX_ROOT and for the CX_REMOTE_UNKNOWN_EXCEPTION
        /// wrapper. The wrapper gets CX_ROOT's four attributes plus DESTINATION and
        /// EXCEPTION_CLASS_NAME. Every attribute is made read-only, both objects are locked, and
        /// they are cached on the instance.
        /// </summary>
        private RfcAbapObjectMetadata GetRemoteUnknownException()
        {
            if (this.cxRemoteUnknownException == null)
            {
                this.cxRoot = new RfcAbapObjectMetadata("CX_ROOT");
                this.cxRoot.AddImplementedInterface("IF_MESSAGE");
                this.cxRoot.AddImplementedInterface("IF_SERIALIZABLE_OBJECT");
                this.cxRoot.AddAttribute(new RfcAttributeMetadata("TEXTID", RfcDataType.CHAR, 32, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                // PREVIOUS is typed by the CX_ROOT metadata object itself.
                this.cxRoot.AddAttribute(new RfcAttributeMetadata("PREVIOUS", this.cxRoot, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                this.cxRoot.AddAttribute(new RfcAttributeMetadata("KERNEL_ERRID", RfcDataType.CHAR, 30, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                this.cxRoot.AddAttribute(new RfcAttributeMetadata("IS_RESUMABLE", RfcDataType.CHAR, 1, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                MakeAllAttributesReadOnly(this.cxRoot);
                this.cxRoot.Lock();

                this.cxRemoteUnknownException = new RfcAbapObjectMetadata("CX_REMOTE_UNKNOWN_EXCEPTION");
                this.cxRemoteUnknownException.AddImplementedInterface("IF_MESSAGE");
                this.cxRemoteUnknownException.AddImplementedInterface("IF_SERIALIZABLE_OBJECT");
                this.cxRemoteUnknownException.AddParentClass("CX_ROOT");
                this.cxRemoteUnknownException.AddParentClass("CX_DYNAMIC_CHECK");
                this.cxRemoteUnknownException.AddParentClass("CX_REMOTE_EXCEPTION");
                this.cxRemoteUnknownException.AddParentClass("CX_REMOTE_UNSPECIFIED_EXC");
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("TEXTID", RfcDataType.CHAR, 32, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                // cxRoot is built first because the wrapper's PREVIOUS attribute refers to it.
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("PREVIOUS", this.cxRoot, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("KERNEL_ERRID", RfcDataType.CHAR, 30, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("IS_RESUMABLE", RfcDataType.CHAR, 1, RfcAttributeKind.INSTANCE, "CX_ROOT"));
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("DESTINATION", RfcDataType.STRING, RfcAttributeKind.INSTANCE, "CX_REMOTE_EXCEPTION"));
                this.cxRemoteUnknownException.AddAttribute(new RfcAttributeMetadata("EXCEPTION_CLASS_NAME", RfcDataType.CHAR, 30, RfcAttributeKind.INSTANCE, "CX_REMOTE_UNKNOWN_EXCEPTION"));
                MakeAllAttributesReadOnly(this.cxRemoteUnknownException);
                this.cxRemoteUnknownException.Lock();
            }
            return this.cxRemoteUnknownException;
        }

        private void MakeAllAttributesReadOnly(RfcAbapObjectMetadata omd)
        {
            // Runs before Lock, while the attributes can still be changed.
            for (int i = 0; i < omd.AttributeCount; i++)
            {
                omd[i].ReadOnly = true;
            }
        }

        /// <summary>
        /// Ends a table: moves the cursor to the first row when there are rows, pops the table and
        /// makes its parent current. currentRecord must be the table.
        /// </summary>
        private void FinalizeCurrentTable()
        {
            IRfcTable t = (IRfcTable) currentRecord;
            if (t.RowCount > 0)
            {
                t.CurrentIndex = 0;
            }
            recordStack.Pop();
            currentRecord = recordStack.Count > 0 ? recordStack.Peek() : null;
        }

        /// <param name="buf">buffer of bytes</param>
        /// <param name="lenEncBytes">out parameter which will contain the number of bytes that are representing the integer</param>
        /// <param name="dataBytes">out parameter - integer value stored in buffer</param>
        /// <returns>true if a complete integer could be read at the current position</returns>
        private bool Utf8BytesToInt(ByteBuffer buf, out int lenEncBytes, out int dataBytes)
        {
            // Decodes an integer stored like UTF-8, with lead and continuation bytes, up to six
            // bytes long. The lead byte's high bits give the byte count, and each continuation
            // byte adds six bits. Nothing is consumed when the sequence is cut by the buffer end.
            lenEncBytes = 0;
            dataBytes = -1;
            int idx = this.readPosition;
            int sz = buf.Length;

            // At the buffer end nothing is pending, so the buffer is emptied and the next block
            // starts from scratch.
            if (idx >= sz)
            {
                buf.Clear();
                this.remainingBufferLength = this.readPosition = 0;
                return false;
            }

            // One byte with the high bit clear is the value itself; for example 0x05 gives 5.
            if ((buf[idx] & 0x80) == 0x00)
            {
                lenEncBytes = 1;
                dataBytes = Convert.ToInt32(buf[idx]);
            }
            else if ((buf[idx] & 0xf0) == 0xc0 || (buf[idx] & 0xf0) == 0xd0)
            {
                // Two bytes give 5 bits from the lead byte and 6 from the next; for example 0xC3
                // 0xA9 gives (3 << 6) | 41 = 233.
                if (idx + 1 < sz && (buf[idx + 1] & 0xc0) == 0x80)
                {
                    lenEncBytes = 2;
                    dataBytes = ((buf[idx] & 0x1f) << 6) | (buf[idx + 1] & 0x3f);
                }
            }
            else if ((buf[idx] & 0xf0) == 0xe0)
            {
                // Three bytes give 4 + 6 + 6 bits; for example 0xE0 0xA0 0x80 gives 32 << 6 =
                // 2048.
                if (idx + 2 < sz && (buf[idx + 1] & 0xc0) == 0x80 && (buf[idx + 2] & 0xc0) == 0x80)
                {
                    lenEncBytes = 3;
                    dataBytes = (((buf[idx] & 0x0f) << 6) | (buf[idx + 1] & 0x3f)) << 6 | (buf[idx + 2] & 0x3f);
                }
            }
            else if ((buf[idx] & 0xf0) == 0xf0)
            {
                // Four, five and six bytes are told apart by the first clear bit after the 1111
                // prefix of the lead byte.
                if ((buf[idx] & 0x08) == 0)
                {
                    if (idx + 3 < sz && (buf[idx + 1] & 0xc0) == 0x80 && (buf[idx + 2] & 0xc0) == 0x80 && (buf[idx + 3] & 0xc0) == 0x80)
                    {
                        lenEncBytes = 4;
                        dataBytes = (((((buf[idx] & 0x7) << 6) | (buf[idx + 1] & 0x3f)) << 6) | (buf[idx + 2] & 0x3f)) << 6 | (buf[idx + 3] & 0x3f);
                    }
                }
                else if ((buf[idx] & 0x04) == 0)
                {
                    if (idx + 4 < sz && (buf[idx + 1] & 0xc0) == 0x80 && (buf[idx + 2] & 0xc0) == 0x80 && (buf[idx + 3] & 0xc0) == 0x80 && (buf[idx + 4] & 0xc0) == 0x80)
                    {
                        lenEncBytes = 5;
                        dataBytes = (((((buf[idx] & 0x3) << 6) | (buf[idx + 1] & 0x3f)) << 6 | (buf[idx + 2] & 0x3f)) << 6 | (buf[idx + 3] & 0x3f)) << 6 | (buf[idx + 4] & 0x3f);
                    }
                }
                else if ((buf[idx] & 0x02) == 0)
                {
                    if (idx + 5 < sz && (buf[idx + 1] & 0xc0) == 0x80 && (buf[idx + 2] & 0xc0) == 0x80 && (buf[idx + 3] & 0xc0) == 0x80 && (buf[idx + 4] & 0xc0) == 0x80 && (buf[idx + 5] & 0xc0) == 0x80)
                    {
                        lenEncBytes = 6;
                        dataBytes = ((((((buf[idx] & 1) << 6) | (buf[idx + 1] & 0x3f)) << 6 | (buf[idx + 2] & 0x3f)) << 6 | (buf[idx + 3] & 0x3f)) << 6 | (buf[idx + 4] & 0x3f)) << 6 | (buf[idx + 5] & 0x3f);
                    }
                }
            }

            // defer integer reading until next chunk arrives - most probably mid of a multi-byte sequence in this case
            if (dataBytes < 0)
            {
                // The bytes from readPosition on are moved to the front and counted in
                // remainingBufferLength, and readPosition at the end stops Parse. For example, a
                // two-byte lead at position 99 of 100 keeps one byte, and the next block is
                // appended behind it.
                basXmlbuffer.Remove(0, readPosition);
                remainingBufferLength = readPosition = basXmlbuffer.Length;
                return false;
            }
            return true;
        }

        private void DefineString(ByteBuffer stringIDBuffer)
        {
            DefineString(stringIDBuffer, 0, stringIDBuffer.Length);
        }

        /// <summary>
        /// Adds the next string to the ID table, decoded with the header encoding and unescaped
        /// when it contains '_-'. IDs are assigned by position, so definitions count in arrival
        /// order.
        /// </summary>
        private void DefineString(ByteBuffer stringIDBuffer, int offset, int length)
        {
            string stringID = stringIDBuffer.ConvertToString(encoding, offset, length);
            if (stringID.IndexOf("_-") >= 0)
            {
                idStringList.Add(Unescape(stringID));
            }
            else
            {
                idStringList.Add(stringID);
            }
        }

        /// <summary>
        /// Reverses tag-name escaping. '_--' plus two hex digits becomes the character with that
        /// code, '_-' followed by anything else becomes '/', and '_' not followed by '-' stays '_'.
        /// For example 'A_-B' becomes 'A/B'. tagBuffer is reused, so the result is copied out with
        /// ToString.
        /// </summary>
        private string Unescape(string escapedTag)
        {
            int srcPos = 0;
            int srcLen = escapedTag.Length;
            tagBuffer.Remove(0, tagBuffer.Length);
            while (srcPos < srcLen)
            {
                if (escapedTag[srcPos] == '_')
                {
                    if (escapedTag[++srcPos] == '-')
                    {
                        if (escapedTag[++srcPos] == '-')
                        {
                            // unescape
                            try
                            {
                                // Skips the second '-', so the two hex digits follow.
                                srcPos += 1;
                                tagBuffer.Append(Convert.ToChar(byte.Parse(escapedTag.Substring(srcPos, 2), NumberStyles.AllowHexSpecifier)));
                                srcPos += 2;
                            }
                            catch (Exception e)
                            {
                                throw new RfcSerializationException("Illegal escape sequence _--" + escapedTag[srcPos] + escapedTag[srcPos + 1] + " encountered", RfcSerializationException.RfcComponent.UNKNOWN, e);
                            }
                        }
                        else
                        {
                            tagBuffer.Append('/');
                        }
                        continue;
                    }
                    else
                    {
                        tagBuffer.Append('_');
                        continue;
                    }
                }
                tagBuffer.Append(escapedTag[srcPos++]);
            }
            return tagBuffer.ToString();
        }

        /// <summary>
        /// A slot, given as a container and an index, that receives a heap object when
        /// AbapClassException resolves references.
        /// </summary>
        private class Reference
        {
            private readonly IRfcDataContainer container;
            private readonly int index;

            internal Reference(IRfcDataContainer container, int index)
            {
                this.container = container;
                this.index = index;
            }

            internal void SetValue(IRfcAbapObject abapObject)
            {
                this.container.SetValue(this.index, abapObject);
            }
        }

        /// <summary>
        /// _RESUMABLE states mark values cut by the buffer end. _CHECK_CHUNK and _CHUNK states
        /// handle text continuation chunks, and DISCARD_ states skip content without storing it.
        /// </summary>
        private enum State
        {
            INITIAL,
            VERSION,
            ENCODING,
            ENVELOPE,
            PARAMETER,
            DISCARD_PARAMETER,
            DISCARD_VALUE,
            DISCARD_VALUE_RESUMABLE,
            DISCARD_VALUE_CHECK_CHUNK,
            DISCARD_VALUE_CHUNK,
            STRINGID,
            STRINGID_RESUMABLE,
            TEXT,
            TEXT_RESUMABLE,
            TEXT_CHECK_CHUNK,
            TEXT_CHUNK,
            ATTRIBUTE_TEXT,
            ATTRIBUTE_TEXT_RESUMABLE,
            ATTRIBUTE,
            ATTRIBUTE_NAMESPACE,
            BINARY,
            BINARY_RESUMABLE,
            TAG,
            TAG_PURE,
            TAG_NAMESPACE,
            PROCESS_CONTENT,
            PROCESS_CONTENT_DISCARDING,
            HEAP
        }

        /// <summary>
        /// FUNCTION_ modes come from the function constructor and EXCEPTION from the repository
        /// constructor. HEAP replaces either one once the heap element opens.
        /// </summary>
        private enum Mode
        {
            FUNCTION_RESPONSE, FUNCTION_REQUEST, EXCEPTION, HEAP
        }
    }
}
