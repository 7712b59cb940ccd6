/*
 * Fills the tables and structures of an RFC function, or one given data container, from XRFC XML
 * bytes that may arrive in several chunks. SetBytes appends each chunk to a fixed-capacity byte
 * buffer, and Parse runs a byte-level state machine over the unread part. Begin and end tags are
 * handled by ProcessBeginTag and ProcessEndTag, which move a stack of records; the top record is
 * where StoreValue writes each parsed value. When a chunk ends inside a tag name or a value, Parse
 * copies the partial bytes into side buffers so the next chunk can continue the same token.
 * SetFinished is called last and rejects a document whose tags are still open.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Parser that sets the data of an RfcFunction or an IRfcDataContainer from an XRFC XML document. 
    /// </summary>
    internal class RfcXRfcParser
    {
        /// <summary>
        /// Capacity of the XML parameter byte buffer
        /// </summary>
        public const int XML_BUFFER_CAPACITY = 16384;

        /// <summary>
        /// State variable for XML parser state machine
        /// </summary>
        private State currentState;

        /// <summary>
        /// A structure starts at level 1
        /// </summary>
        private int hierarchyLevel;

        /// <summary>
        /// Holds the received XML bytes; SetBytes appends to it and drops bytes before readPtr only
        /// when free space runs short.
        /// </summary>
        private readonly ByteBuffer buffer;

        /// <summary>
        /// Index of the next byte in buffer that Parse will examine; after a Parse call that ends
        /// normally it equals buffer.Length.
        /// </summary>
        private int readPtr;
        /// <summary>
        /// Start index in buffer of the token being read, either a tag name (just after '&lt;') or
        /// a value (just after '&gt;').
        /// </summary>
        private int tokenPtr;
        /// <summary>
        /// Index in buffer just past the tag name; 0 means the name already ended in an earlier
        /// chunk and was saved in tagBuffer.
        /// </summary>
        private int tagNameEnd;
        /// <summary>
        /// Collects tag name bytes carried over from earlier chunks, and receives the output of
        /// UnescapeTag.
        /// </summary>
        private readonly ByteBuffer tagBuffer;

        /// <summary>
        /// Collects value bytes carried over from earlier chunks, and receives the output of
        /// UnescapeValue.
        /// </summary>
        private readonly ByteBuffer valueBuffer;
        /// <summary>
        /// Index of the current field in the top record's metadata; a negative value marks an
        /// unknown field whose value StoreValue discards.
        /// </summary>
        private int fieldIndex;
        private string fieldName;
        private string parameterName;
        private string fieldValue;

        /// <summary>
        /// Per table nesting depth, the count of row tags open in that table;
        /// currentTableNestLevelIndex selects the active entry.
        /// </summary>
        private int[] tableNestLevels;
        private int currentTableNestLevelIndex;

        /// <summary>
        /// Set when an escape sequence ("_-" in a tag name, "&amp;#" in a value) was seen, or might
        /// begin at a chunk boundary; the unescape methods reset it.
        /// </summary>
        private bool needsUnescaping;
        /// <summary>
        /// True when the next begin tag under a table is a row tag, not a field tag.
        /// </summary>
        private bool expectRowTag;
        /// <summary>
        /// Set when a row tag has already been closed, so ProcessEndTag's decision on whether to
        /// pop the table depends on it.
        /// </summary>
        private bool closedNestedRowTag;
        private IRfcDataContainer rootRecord;
        /// <summary>
        /// Records being filled, innermost on top; structures and tables are pushed on their begin
        /// tags and popped on their end tags.
        /// </summary>
        private readonly Stack<IRfcDataContainer> recordStack;
        /// <summary>
        /// Converts tag and value bytes to strings; Base64 data is decoded with UTF-8 instead.
        /// </summary>
        private readonly RfcCodepageConverter cpc;
        private readonly RfcFunction function;

        /// <summary>
        /// Function mode: the root record starts as null and is chosen per parameter in
        /// ProcessBeginTag from the function's metadata.
        /// </summary>
        internal RfcXRfcParser(RfcFunction function, RfcCodepageConverter cpc)
            : this((IRfcDataContainer)null, cpc)
        {
            this.function = function;
        }

        /// <summary>
        /// Container mode: every root tag is parsed into this record, and its tag name is only kept
        /// as parameterName.
        /// </summary>
        internal RfcXRfcParser(IRfcDataContainer rootRecord, RfcCodepageConverter cpc)
        {
            this.rootRecord = rootRecord;
            currentState = State.INITIAL;
            hierarchyLevel = 0;
            buffer = new ByteBuffer(XML_BUFFER_CAPACITY);
            readPtr = 0;
            tokenPtr = 0;
            tagNameEnd = 0;
            fieldIndex = -1;
            fieldName = "";
            fieldValue = "";
            tagBuffer = new ByteBuffer(32);
            valueBuffer = new ByteBuffer(128);
            // Starting size of tableNestLevels; ProcessBeginTag grows the array by 16 entries
            // whenever the nesting index reaches its length.
            var maxTableNestLevels = 16;
            tableNestLevels = new int[maxTableNestLevels];
            currentTableNestLevelIndex = 0;
            needsUnescaping = false;
            expectRowTag = false;
            closedNestedRowTag = false;
            recordStack = new Stack<IRfcDataContainer>();
            this.cpc = cpc;
        }

        /// <summary>
        /// Parse the XML parameter document
        /// </summary>
        /// <returns>Name of the parameter currently parsed, or null if the parameter is unknown and skipped</returns>
        internal string Parse()
        {
            // Each iteration consumes at most a few bytes and may change state; the loop stops at
            // the end of the received data, and Parse resumes there after the next SetBytes.
            while (readPtr < buffer.Length)
            {
                switch (currentState)
                {
                    case State.INITIAL:
                        // Between tags only these control and space bytes are allowed; anything
                        // other than '<' raises an error below.
                        if (buffer[readPtr] == 9 // '\t'
                            || buffer[readPtr] == 10 // '\n'
                            || buffer[readPtr] == 11 // '\v'
                            || buffer[readPtr] == 12 // '\f'
                            || buffer[readPtr] == 13 // '\r'
                            || buffer[readPtr] == 28 // File Separator
                            || buffer[readPtr] == 29 // Group Separator
                            || buffer[readPtr] == 30 // Record Separator
                            || buffer[readPtr] == 31 // Unit Separator
                            || buffer[readPtr] == 32) // ' '
                        {
                            // Ignore these
                            readPtr++;
                        }
                        else if (buffer[readPtr] == 60) //'<'
                        {
                            // tagBuffer is emptied here, so name bytes from an earlier tag never
                            // mix into this one.
                            currentState = State.READING_TAG;
                            tagBuffer.Clear();
                            readPtr++;
                            // record the beginning of the tag
                            tokenPtr = readPtr;
                        }
                        else
                        {
                            // Text outside a value, such as characters between two tags, is
                            // rejected here.
                            throw new RfcSerializationException("Parameter " + parameterName + ": Expecting a tag to begin with '<' instead of '" +
                                buffer.ConvertToString(cpc, readPtr, 1) + "'",
                                RfcSerializationException.RfcComponent.XML_DOCUMENT);
                        }
                        break;

                    case State.READING_TAG:
                        // Determine whether it's an end tag, i.e. </>, or it's the beginning of a regular tag
                        if (buffer[readPtr] == 47)
                        { //'/'
                            // After "</" the next byte must not be '>'; the end tag name itself is
                            // never compared with the begin tag.
                            currentState = State.ENDTAG;
                            readPtr++;
                        }
                        else
                        {
                            currentState = State.READING_TAGNAME;
                        }
                        break;

                    case State.ENDTAG:
                        // Detect an empty end tag, i.e. </>
                        if (buffer[readPtr] == 62)
                        {//'>'
                            // An end tag cannot be empty
                            throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot be empty, found '</>'",
                                RfcSerializationException.RfcComponent.XML_DOCUMENT);
                        }
                        // Only one byte of the end tag name is checked here; FINISHING_ENDTAG
                        // skips everything up to '>'.
                        currentState = State.FINISHING_ENDTAG;
                        readPtr++;
                        break;

                    case State.FINISHING_ENDTAG:
                    case State.FINISHING_VALUE_ENDTAG:
                        // ProcessEndTag runs before the state is reset to INITIAL, because it
                        // reads currentState to tell a value's end tag from a structure or table
                        // end tag.
                        if (buffer[readPtr] == 62)
                        {//'>'
                            readPtr++;
                            ProcessEndTag();
                            currentState = State.INITIAL;
                        }
                        else
                        {
                            readPtr++;
                        }
                        break;

                    case State.READING_TAGNAME:
                        switch (buffer[readPtr])
                        {
                            // "<NAME/>" goes to EMPTYTAG without calling ProcessBeginTag, so an
                            // empty element sets no field and leaves the hierarchy unchanged.
                            case 47: // '/'
                                currentState = State.EMPTYTAG;
                                readPtr++;
                                break;

                            // "_-" marks an escaped tag name. The byte after '_' is not consumed
                            // unless it is '-', so it is examined on the next iteration.
                            case 95: // '_'
                                if (++readPtr < buffer.Length)
                                {
                                    if (buffer[readPtr] == 45) //'-'
                                    {
                                        readPtr++;
                                        needsUnescaping = true;
                                    }
                                }
                                else
                                {
                                    // '_' is the last received byte, so the next one cannot be
                                    // checked; unescaping is requested anyway, and UnescapeTag
                                    // copies a lone '_' through unchanged.
                                    needsUnescaping = true;
                                }
                                break;

                            case 62: // '>'
                                // Check for an empty tag
                                if (readPtr == tokenPtr)
                                {
                                    // An empty tag name is illegal
                                    throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot be empty, found '<>'", 
                                        RfcSerializationException.RfcComponent.XML_DOCUMENT);
                                }
                                // readPtr moves past '>' before ProcessBeginTag, so a value token
                                // there starts at the first byte after the tag.
                                tagNameEnd = readPtr++;
                                ProcessBeginTag();
                                break;

                            // whitespace and separators end the tag name
                            case 9:  // '\t'
                            case 10: // '\n'
                            case 11: // '\v'
                            case 12: // '\f'
                            case 13: // '\r'
                            case 28: // File Separator
                            case 29: // Group Separator
                            case 30: // Record Separator
                            case 31: // Unit Separator
                            case 32: // ' '
                                // Check for an empty tag
                                if (readPtr == tokenPtr)
                                {
                                    // An empty tag name is illegal
                                    throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot start with '" +
                                        buffer.ConvertToString(cpc, readPtr, 1) + "'", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                                }
                                // The name ends at the whitespace; any attributes that follow are
                                // skipped in FINISHING_BEGIN_OR_EMPTYTAG.
                                tagNameEnd = readPtr;
                                currentState = State.FINISHING_BEGIN_OR_EMPTYTAG;
                                readPtr++;
                                break;

                            // These bytes cannot appear in a tag name and stop parsing with an
                            // error.
                            case 34: // '"'
                            case 38: // '&'
                            case 39: // '''
                            case 60: // '<'
                                // A name character was expected
                                throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot contain '" +
                                    buffer.ConvertToString(cpc, readPtr, 1) + "'", RfcSerializationException.RfcComponent.XML_DOCUMENT);

                            default:
                                readPtr++;
                                break;
                        }
                        break;

                    // Same handling as READING_TAGNAME, but part of the name is already in
                    // tagBuffer from an earlier chunk, so the name continues from tokenPtr in the
                    // new data.
                    case State.RESUMABLE_READING_TAGNAME:
                        switch (buffer[readPtr])
                        {
                            case 47: // '/'
                                currentState = State.EMPTYTAG;
                                // The carried-over name belongs to an empty element, which sets
                                // nothing, so it is dropped.
                                tagBuffer.Clear();
                                readPtr++;
                                break;

                            case 95: // '_'
                                if (++readPtr < buffer.Length)
                                {
                                    if (buffer[readPtr] == 45) //'-'
                                    {
                                        readPtr++;
                                        needsUnescaping = true;
                                    }
                                }
                                else
                                {
                                    needsUnescaping = true;
                                }
                                break;

                            case 62: // '>'
                                // Check for an empty tag
                                if (readPtr == tokenPtr && tagBuffer.Length == 0)
                                {
                                    // An empty tag name is illegal
                                    throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot be empty, found '<>'", 
                                        RfcSerializationException.RfcComponent.XML_DOCUMENT);
                                }
                                tagNameEnd = readPtr++;
                                ProcessBeginTag();
                                break;

                            // whitespace and separators end the tag name
                            case 9:  // '\t'
                            case 10: // '\n'
                            case 11: // '\v'
                            case 12: // '\f'
                            case 13: // '\r'
                            case 28: // File Separator
                            case 29: // Group Separator
                            case 30: // Record Separator
                            case 31: // Unit Separator
                            case 32: // ' '
                                     // Check for an empty tag
                                if (readPtr == tokenPtr && tagBuffer.Length == 0)
                                {
                                    // An empty tag name is illegal
                                    throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot start with '" +
                                        buffer.ConvertToString(cpc, readPtr, 1) + "'", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                                }
                                tagNameEnd = readPtr;
                                currentState = State.FINISHING_BEGIN_OR_EMPTYTAG;
                                readPtr++;
                                break;

                            case 34: // '"'
                            case 38: // '&'
                            case 39: // '''
                            case 60: // '<'
                                     // A name character was expected
                                throw new RfcSerializationException("Parameter " + parameterName + ": A tag name cannot contain '" +
                                    buffer.ConvertToString(cpc, readPtr, 1) + "'", RfcSerializationException.RfcComponent.XML_DOCUMENT);

                            default:
                                readPtr++;
                                break;
                        }
                        break;

                    // Bytes after the tag name, such as attributes, are skipped until '/' or '>'.
                    case State.FINISHING_BEGIN_OR_EMPTYTAG:
                        switch (buffer[readPtr])
                        {
                            case 47: // '/'
                                currentState = State.EMPTYTAG;
                                readPtr++;
                                break;

                            case 62: // '>'
                                readPtr++;
                                ProcessBeginTag();
                                break;

                            default:
                                readPtr++;
                                break;
                        }
                        break;

                    // Only '>' may follow the '/' of an empty element.
                    case State.EMPTYTAG:
                        // looking for closing tag symbol
                        if (buffer[readPtr] == 62) //'>'
                        {
                            currentState = State.INITIAL;
                            readPtr++;
                        }
                        else
                        {
                            throw new RfcSerializationException("Parameter " + parameterName + ": Found something between '/' and '>' in empty tag", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                        }
                        break;

                    case State.READING_VALUE:
                    case State.RESUMABLE_READING_VALUE:
                        // Ampersands start escape sequences
                        switch (buffer[readPtr])
                        {
                            // "&#" starts a numeric escape. A '&' at the end of the chunk also
                            // requests unescaping, because the following '#' cannot be seen yet.
                            case 38: // '&'
                                if (++readPtr < buffer.Length)
                                {
                                    if (buffer[readPtr] == 35) //'#'
                                    {
                                        readPtr++;
                                        needsUnescaping = true;
                                    }
                                }
                                else
                                {
                                    needsUnescaping = true;
                                }
                                break;

                            // StoreValue runs while readPtr still points at '<', so the value
                            // covers tokenPtr up to but not including '<'.
                            case 60:
                                StoreValue();
                                currentState = State.EXPECTING_VALUE_ENDTAG;
                                readPtr++;
                                break;

                            default:
                                readPtr++;
                                break;
                        }
                        break;

                    // A value must be followed directly by its end tag, so a nested element inside
                    // a scalar or unknown field raises this error.
                    case State.EXPECTING_VALUE_ENDTAG:
                        // Must find closing tag symbol
                        if (buffer[readPtr] == 47) //'/'
                        {
                            currentState = State.FINISHING_VALUE_ENDTAG;
                            readPtr++;
                        }
                        else
                        {
                            throw new RfcSerializationException("Parameter " + parameterName + ": After a value an end tag must follow.",
                                RfcSerializationException.RfcComponent.XML_DOCUMENT);
                        }
                        break;
                    // Currently parsed parameter should be skipped
                    case State.ABORT:
                        // ABORT is set for a root tag that names no parameter of the function;
                        // each later Parse call returns null while unread bytes remain.
                        return null;

                    default:
                        throw new RfcSerializationException("Parameter " + parameterName + ": Invalid state " + currentState.ToString() +
                            " in XRfcParser", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                }
            }


            // Partial tokens are carried over only inside a parameter; the saved bytes go into
            // tagBuffer or valueBuffer, and tokenPtr moves to where the next chunk's bytes will
            // begin.
            if (hierarchyLevel != 0)
            {
                switch (currentState)
                {
                    // Example: a chunk ending in "<FIEL" saves "FIEL" in tagBuffer; if the next
                    // chunk starts "D>", ProcessBeginTag appends "D" and gets "FIELD".
                    case State.READING_TAGNAME:
                        currentState = State.RESUMABLE_READING_TAGNAME;
                        tagBuffer.Append(buffer, tokenPtr, buffer.Length - tokenPtr);
                        tokenPtr = readPtr;
                        tagNameEnd = 0;
                        break;

                    case State.RESUMABLE_READING_TAGNAME:
                        tagBuffer.Append(buffer, tokenPtr, buffer.Length - tokenPtr);
                        tokenPtr = readPtr;
                        tagNameEnd = 0;
                        break;

                    // Example: a value "ABC" split as "AB" + "C<" keeps "AB" in valueBuffer, and
                    // StoreValue appends "C" before converting.
                    case State.READING_VALUE:
                        currentState = State.RESUMABLE_READING_VALUE;
                        valueBuffer.Append(buffer, tokenPtr, buffer.Length - tokenPtr);
                        tokenPtr = readPtr;
                        break;

                    case State.RESUMABLE_READING_VALUE:
                        valueBuffer.Append(buffer, tokenPtr, buffer.Length - tokenPtr);
                        tokenPtr = readPtr;
                        break;

                    // The name ended but '>' has not arrived; the name is saved in tagBuffer,
                    // unescaped first if needed, and tagNameEnd is set to 0 so ProcessBeginTag
                    // does not append it again.
                    case State.FINISHING_BEGIN_OR_EMPTYTAG:
                        if (needsUnescaping)
                        {
                            if (tagBuffer.Length > 0)
                            {
                                tagBuffer.Append(buffer, tokenPtr, tagNameEnd - tokenPtr);
                                // The escaped bytes are copied out because UnescapeTag writes its
                                // result into tagBuffer.
                                var tag = new ByteBuffer(tagBuffer.Length);
                                tag.Append(tagBuffer, 0, tagBuffer.Length);
                                tagBuffer.Clear();
                                UnescapeTag(tag, 0, tag.Length);
                            }
                            else
                            {
                                UnescapeTag(buffer, tokenPtr, tagNameEnd);
                            }
                        }
                        else
                        {
                            tagBuffer.Append(buffer, tokenPtr, tagNameEnd - tokenPtr);
                        }
                        tokenPtr = readPtr;
                        tagNameEnd = 0;
                        break;

                    // In other states the pending token is fully handled, so only the resume
                    // position is updated.
                    default:
                        tokenPtr = readPtr;
                        tagNameEnd = 0;
                        break;
                }
            }

            // Returns the name of the parameter whose root tag was last read, which may be from an
            // earlier call.
            return parameterName;
        }
        
        /// <summary>
        /// Refill the parser buffer with valid data that came with an RFC call
        /// </summary>
        /// <param name="xmlBytes">Data to add</param>
        /// <param name="offset">Offset</param>
        /// <param name="length">Length</param>
        internal void SetBytes(byte[] xmlBytes, int offset, int length)
        {
            // Example: with capacity 16384 and 16000 bytes stored, a 500-byte chunk does not fit
            // in the 384 free bytes, so the consumed bytes before readPtr are removed first.
            // tokenPtr can restart at 0 because Parse already saved any partial token inside a
            // parameter.
            if (buffer.Capacity - buffer.Length < length)
            {
                // old data can only be removed if it has been processed
                buffer.Remove(0, readPtr);
                readPtr = 0;
                tokenPtr = 0;
            }

            buffer.Append(xmlBytes, offset, length);
        }

        /// <summary>
        /// Close the XRFC document
        /// </summary>
        internal void SetFinished()
        {
            // hierarchyLevel above 0 means a parameter's root tag has not been closed when the
            // data ended.
            if (hierarchyLevel > 0)
            {
                throw new RfcSerializationException("XRFC document incomplete for parameter " + parameterName + " (" 
                                                        + ((RfcDataContainer<RfcFieldMetadata>)rootRecord).GetMetadata().Name + "). Check .Net connector protocol traces.",
                                                        RfcSerializationException.RfcComponent.XML_DOCUMENT);
            }
        }

        /// <summary>
        /// Handles a begin tag: determines the field and pushes structures and tables onto the record stack
        /// </summary>
        private void ProcessBeginTag()
        {
            // Builds fieldName from the tag, then either selects the parameter's root record or,
            // below the root, decides whether the tag opens a row, a structure, a table or a
            // scalar field.
            int certainFieldIndex;
            // The name can come from three places: bytes carried over in tagBuffer plus the rest
            // in buffer, an escaped name decoded into tagBuffer, or a plain name read directly
            // from buffer.
            if (tagBuffer.Length > 0)
            {
                // tagNameEnd is 0 when the whole name was saved at the end of the previous Parse
                // call, so nothing is left to append.
                if (tagNameEnd > 0)
                {
                    tagBuffer.Append(buffer, tokenPtr, tagNameEnd - tokenPtr);
                }

                // The carried bytes are copied out before tagBuffer is cleared, because
                // UnescapeTag writes its output into tagBuffer.
                if (needsUnescaping)
                {
                    var tag = new ByteBuffer(tagBuffer.Length);
                    tag.Append(tagBuffer, 0, tagBuffer.Length);
                    tagBuffer.Clear();
                    UnescapeTag(tag, 0, tag.Length);
                }
                fieldName = tagBuffer.ConvertToString(cpc, 0, tagBuffer.Length);
                tagBuffer.Clear();
            }
            else if (needsUnescaping)
            {
                // tagBuffer is empty here, so UnescapeTag can read from buffer and write the
                // decoded name into tagBuffer.
                UnescapeTag(buffer, tokenPtr, tagNameEnd);
                fieldName = tagBuffer.ConvertToString(cpc, 0, tagBuffer.Length);
                tagBuffer.Clear();
            }
            else
            {
                fieldName = buffer.ConvertToString(cpc, tokenPtr, tagNameEnd - tokenPtr);
            }

            // At level 0 the tag is the parameter itself; the hierarchy rises to 1 without going
            // through the nested branch.
            if (hierarchyLevel == 0)
            {
                parameterName = fieldName;
                if (function != null)
                {
                    // ignore other parameters
                    certainFieldIndex = function.Metadata.TryNameToIndex(parameterName);
                    // A name not found in the function's metadata switches to ABORT and skips the
                    // parameter.
                    if (certainFieldIndex < 0)
                    {
                        currentState = State.ABORT;
                        if (RfcUtilities.IsTraceOn(RfcTracing.SERIALIZER))
                        {
                            RfcTrace.WriteText("XRFC parser skips unknown parameter {0}", parameterName);
                        }
                        return;
                    }
                    
                    // find rootRecord by index
                    if (function.Metadata.Elements[certainFieldIndex].DataType == RfcDataType.TABLE)
                    {
                        rootRecord = function.GetTable(certainFieldIndex);
                    }
                    else if (function.Metadata.Elements[certainFieldIndex].DataType == RfcDataType.STRUCTURE)
                    {
                        rootRecord = function.GetStructure(certainFieldIndex);
                    }
                    else
                    {
                        throw new RfcInvalidParameterException("Unexpected parameter type " + 
                            function.Metadata.Elements[certainFieldIndex].DataType + " for parameter " + parameterName);
                    }
                }
                recordStack.Push(rootRecord);

                // A root table is cleared before filling, so rows come only from this document,
                // and its first child tag is read as a row.
                if (rootRecord is IRfcTable)
                {
                    ((IRfcTable)rootRecord).Clear();
                    expectRowTag = true;
                }
                hierarchyLevel = 1;
                currentState = State.INITIAL;
            }
                // root level is handled above
            else
            {
                // Each nested begin tag raises hierarchyLevel, and each end tag, including a
                // value's end tag, lowers it.
                hierarchyLevel++;
                var record = recordStack.Peek();
                // Under a table that expects a row, the tag is a row: one row is appended, its
                // nest level count is raised, and the tag name is not looked up.
                if (record is IRfcTable && expectRowTag)
                {
                    var currentTable = (IRfcTable)record;
                    expectRowTag = false;
                    closedNestedRowTag = false;

                    if (tableNestLevels[currentTableNestLevelIndex] == 0)
                    {
                        currentTable.Append(1);
                        tableNestLevels[currentTableNestLevelIndex]++;
                        // A line type with exactly one unnamed element has no field tags; the
                        // row's content is that element directly.
                        if (currentTable.Metadata.ElementCount == 1 && currentTable.Metadata.Elements[0].Name.Length == 0)
                        {
                            switch (currentTable.Metadata.Elements[0].DataType)
                            {
                                case RfcDataType.STRUCTURE:
                                    // A nested structure line: the following child tags are fields
                                    // of the new row.
                                    currentState = State.INITIAL;
                                    break;
                                case RfcDataType.TABLE:
                                    // A nested table line: its inner table is pushed, and the
                                    // following tags are its rows.
                                    var table = currentTable.GetTable(0);
                                    recordStack.Push(table);
                                    currentState = State.INITIAL;
                                    expectRowTag = true;
                                    break;
                                default:
                                    // A scalar line: the value sits directly in the row tag and
                                    // goes to element 0. The nest level count is undone here,
                                    // because the row's end tag arrives as a value end tag, which
                                    // ProcessEndTag does not use for table bookkeeping.
                                    currentState = State.READING_VALUE;
                                    tokenPtr = readPtr;
                                    fieldIndex = 0;
                                    tableNestLevels[currentTableNestLevelIndex]--;
                                    expectRowTag = true;
                                    closedNestedRowTag = true;
                                    break;
                            }
                        }
                        else
                        {
                            currentState = State.INITIAL;
                        }
                    }
                    else
                    {
                        // Same handling as above when rows are already open at this nesting depth.
                        currentTable.Append(1);
                        tableNestLevels[currentTableNestLevelIndex]++;
                        // nested scalar (e.g. string/integer) table
                        if (currentTable.Metadata.ElementCount == 1 && currentTable.Metadata.Elements[0].Name.Length == 0)
                        {
                            switch (currentTable.Metadata[0].DataType)
                            {
                                case RfcDataType.STRUCTURE:
                                    currentState = State.INITIAL;
                                    break;

                                case RfcDataType.TABLE:
                                    var table = (RfcTable)currentTable.GetTable(0);
                                    recordStack.Push(table);
                                    currentState = State.INITIAL;
                                    expectRowTag = true;
                                    break;

                                default:
                                    currentState = State.READING_VALUE;
                                    tokenPtr = readPtr;
                                    fieldIndex = 0;
                                    tableNestLevels[currentTableNestLevelIndex]--;
                                    expectRowTag = true;
                                    closedNestedRowTag = true;
                                    break;
                            }
                        }
                        else
                        {
                            currentState = State.INITIAL;
                        }
                    }
                    return;
                }

                // The top record's metadata maps the tag name to a field index.
                var metadata = ((RfcDataContainer<RfcFieldMetadata>)record).GetMetadata();
                fieldIndex = metadata.TryNameToIndex(fieldName);

                // An unknown field is read as a plain value with fieldIndex negative, so
                // StoreValue drops it.
                if (fieldIndex < 0) // unkown field
                {
                    currentState = State.READING_VALUE;
                    tokenPtr = readPtr;
                    return;
                }

                var elementMetadata = metadata.Elements[fieldIndex];
                switch (elementMetadata.DataType)
                {
                    case RfcDataType.STRUCTURE:
                    {
                        currentState = State.INITIAL;
                        // The structure is pushed, and its end tag pops it again in ProcessEndTag.
                        recordStack.Push(record.GetStructure(fieldIndex));
                    }
                        return;

                    case RfcDataType.TABLE:
                    {
                        // Each table field takes the next nesting slot. Example: when the index
                        // reaches 16 with the starting array, the array grows to 32 entries;
                        // BlockCopy counts bytes, hence the multiplication by sizeof(int).
                        currentTableNestLevelIndex++;
                        if (currentTableNestLevelIndex == tableNestLevels.Length)
                        {
                            var buf = new int[tableNestLevels.Length + 16];
                            Buffer.BlockCopy(tableNestLevels, 0, buf, 0, tableNestLevels.Length * sizeof(int));
                            tableNestLevels = buf;
                        }

                        currentState = State.INITIAL;
                        expectRowTag = true;
                        recordStack.Push(record.GetTable(fieldIndex));
                    }
                        return;
                }

                // Any other type is a scalar, and its text starts right after the '>'.
                currentState = State.READING_VALUE;
                tokenPtr = readPtr;
            }
        }

        /// <summary>
        /// Handles an end tag: pops finished structures and tables from the record stack
        /// </summary>
        private void ProcessEndTag()
        {
            // structures start at level 1
            if (hierarchyLevel > 0)
            {
                // A level of 0 means no parameter is open, and the tag is ignored.
                hierarchyLevel--;

                // not an end tag that follows a value
                if (currentState != State.FINISHING_VALUE_ENDTAG)
                {
                    var record = recordStack.Peek();
                    if (record is IRfcTable)
                    {
                        var table = (IRfcTable)record;
                        switch (tableNestLevels[currentTableNestLevelIndex])
                        {
                            // No rows are open, so this closes the table element itself: its
                            // nesting slot is left and the table is popped.
                            case 0:
                                currentTableNestLevelIndex--;
                                expectRowTag = false;
                                closedNestedRowTag = false;
                                recordStack.Pop();

                                if (table.RowCount > 0)
                                {
                                    // so a data container like DataBuffer is now back at index position 0
                                    table.CurrentIndex = 0;
                                }
                                break;

                            // One row is open and this closes it; the table is popped as well when
                            // the row was already closed or a row tag was expected, and the next
                            // tag is expected to be a row.
                            case 1:
                                // closes the row tag
                                // flat closing - close both row and parent row tags
                                if (closedNestedRowTag || expectRowTag)
                                {
                                    recordStack.Pop();

                                    if (table.RowCount > 0)
                                    {
                                        // so a data container like DataBuffer is now back at index position 0
                                        table.CurrentIndex = 0;
                                    }
                                }

                                closedNestedRowTag = false;

                                tableNestLevels[currentTableNestLevelIndex]--;

                                expectRowTag = true;

                                break;

                            // Two or more rows are open at this depth: the count drops by one. The
                            // first such close only sets closedNestedRowTag, and a second close in
                            // a row pops the table.
                            default:
                                tableNestLevels[currentTableNestLevelIndex]--;

                                expectRowTag = true;

                                if (closedNestedRowTag)
                                {
                                    recordStack.Pop();

                                    if (table.RowCount > 0)
                                    {
                                        // so a data container like DataBuffer is now back at index position 0
                                        table.CurrentIndex = 0;
                                    }
                                }
                                else
                                {
                                    closedNestedRowTag = true;
                                }
                                break;
                        }
                    }
                        // structure
                    else
                    {
                        // A structure ends here and is removed from the stack.
                        recordStack.Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Puts the parsed field value to its typed place in the current record
        /// </summary>
        private void StoreValue()
        {
            // Called when the '<' after a value is seen: the value is the carried valueBuffer
            // bytes plus buffer from tokenPtr to readPtr.
            var record = recordStack.Peek();

            if (record == null)
            {
                throw new RfcSerializationException("Illegal state: no record found in which to store the parsed value for \"" + 
                    fieldName + "\"  while parsing parameter " + parameterName, RfcSerializationException.RfcComponent.XML_DOCUMENT);
            }

            // unknown field, the value is skipped
            if (fieldIndex < 0)
            {
                valueBuffer.Clear();
                needsUnescaping = false;
                tokenPtr = readPtr;
                return;
            }

            {
                var type = ((RfcDataContainer<RfcFieldMetadata>)record).TypeMetadataAt(fieldIndex).DataType;

                // byte arrays are Base64 strings that may be spread over several shards
                if (type == RfcDataType.BYTE || type == RfcDataType.XSTRING)
                {
                    byte[] bytes = null;
                    try
                    {
                        if (valueBuffer.Length > 0)
                        {
                            // When readPtr is 0 the '<' is the first byte of the new chunk, so the
                            // value lies entirely in valueBuffer.
                            if (readPtr > 0)
                            {
                                valueBuffer.Append(buffer, tokenPtr, readPtr - tokenPtr);
                            }
                            bytes = Convert.FromBase64String(valueBuffer.ConvertToString(Encoding.UTF8, 0, valueBuffer.Length));
                        }
                        else
                        {
                            var filledLength = readPtr - tokenPtr;
                            if (filledLength > 0)
                            {
                                bytes = Convert.FromBase64String(buffer.ConvertToString(Encoding.UTF8, tokenPtr, filledLength));
                            }
                        }
                        valueBuffer.Clear();
                    }
                    catch (Exception ex)
                    {
                        // Decoding failures, such as malformed Base64, are rethrown as
                        // RfcSerializationException with the original exception as inner
                        // exception.
                        throw new RfcSerializationException(ex.Message, RfcSerializationException.RfcComponent.XML_DOCUMENT, ex);
                    }

                    // An empty Base64 value leaves the field as it was.
                    if (bytes != null && bytes.Length > 0)
                    {
                        record.SetValue(fieldIndex, bytes, 0, bytes.Length);
                    }
                    // empty byte/XString fields - don't set anything
                    return;
                }

                // Part of the value came in an earlier chunk, so the rest is appended before
                // converting.
                if (valueBuffer.Length > 0)
                {
                    if (readPtr > 0)
                    {
                        valueBuffer.Append(buffer, tokenPtr, readPtr - tokenPtr);
                    }

                    if (needsUnescaping)
                    {
                        // don't unescape in place
                        var tmp = new ByteBuffer(valueBuffer.Length);
                        tmp.Append(valueBuffer, 0, valueBuffer.Length);
                        valueBuffer.Clear();
                        UnescapeValue(tmp, 0, tmp.Length);
                    }

                    fieldValue = valueBuffer.ConvertToString(cpc, 0, valueBuffer.Length);
                    valueBuffer.Clear();
                }
                else
                {
                    var filledLength = readPtr - tokenPtr;

                    if (filledLength > 0)
                    {
                        if (needsUnescaping)
                        {
                            // The escaped bytes in buffer are decoded into valueBuffer, which is
                            // empty on this path.
                            UnescapeValue(buffer, tokenPtr, readPtr);
                            fieldValue = valueBuffer.ConvertToString(cpc, 0, valueBuffer.Length);
                            valueBuffer.Clear();
                        }
                        else
                        {
                            fieldValue = buffer.ConvertToString(cpc, tokenPtr, filledLength);
                        }
                        tokenPtr = readPtr;
                    }
                    else
                    {
                        // "<F></F>" gives an empty string, which is stored as is for character
                        // types.
                        fieldValue = "";
                    }
                }

                switch (type)
                {
                    // Decimal and floating values are passed through ScientificToCultureSensitive
                    // and turned back into a string by Convert.ToString before being stored.
                    case RfcDataType.BCD:
                    case RfcDataType.FLOAT:
                    case RfcDataType.DECF16:
                    case RfcDataType.DECF34:
                        fieldValue = Convert.ToString(RfcScalarMetadata.ScientificToCultureSensitive(fieldValue));
                        break;

                    // These types are stored as long; long.Parse throws FormatException for an
                    // empty or non-numeric value and OverflowException for one outside the long
                    // range.
                    case RfcDataType.UTCLONG:
                    case RfcDataType.UTCSECOND:
                    case RfcDataType.UTCMINUTE:
                    case RfcDataType.DTDAY:
                    case RfcDataType.DTWEEK:
                    case RfcDataType.DTMONTH:
                    case RfcDataType.TSECOND:
                    case RfcDataType.TMINUTE:
                    case RfcDataType.CDAY:
                        record.SetValue(fieldIndex, long.Parse(fieldValue));
                        return;
                }

                // All other types are stored from the string, and the record does the conversion.
                record.SetValue(fieldIndex, fieldValue);
            }
        }

        /// <summary>
        /// Decodes the tag name bytes from first up to last into tagBuffer: "_--" plus two hex
        /// digits becomes one byte, "_-" becomes '/', and any other '_' is kept.
        /// </summary>
        private void UnescapeTag(ByteBuffer buffer, int first, int last)
        {
            var i = first;
            while (i < last)
            {
                if (buffer[i] == '_')
                {
                    // The byte after '_' is examined again on the next iteration when it is not
                    // '-', so it is not lost.
                    if (++i < last && buffer[i] == '-')
                    {
                        if (++i < last && buffer[i] == '-')
                        {
                            // i points at the second '-', and two hex digits must follow before
                            // last, which requires i to be at most last - 3.
                            if (i >= last - 2)
                            {
                                throw new RfcSerializationException("Escape sequence \"_--\" without following hex-value in parameter " +
                                    parameterName + "\" encountered", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                            }

                            // Each hex digit may be 0-9, A-F or a-f; any other byte leaves its
                            // value at -1, which raises the error below.
                            var firstChar = buffer[i + 1];
                            var secondChar = buffer[i + 2];
                            var first4Bits = -1;
                            var second4Bits = -1;
                            if (firstChar >= '0' && firstChar <= '9')
                            {
                                first4Bits = firstChar - '0';
                            }
                            else if (firstChar >= 'A' && firstChar <= 'F')
                            {
                                first4Bits = firstChar - 'A' + 10;
                            }
                            else if (firstChar >= 'a' && firstChar <= 'f')
                            {
                                first4Bits = firstChar - 'a' + 10;
                            }
                            if (secondChar >= '0' && secondChar <= '9')
                            {
                                second4Bits = secondChar - '0';
                            }
                            else if (secondChar >= 'A' && secondChar <= 'F')
                            {
                                second4Bits = secondChar - 'A' + 10;
                            }
                            else if (secondChar >= 'a' && secondChar <= 'f')
                            {
                                second4Bits = secondChar - 'a' + 10;
                            }
                            if (first4Bits == -1 || second4Bits == -1)
                            {
                                throw new RfcSerializationException("Illegal escape sequence \"_--" + (char)firstChar + (char)secondChar + "\" in parameter " + parameterName + "\" encountered", RfcSerializationException.RfcComponent.XML_DOCUMENT);
                            }

                            // Example: "_--3a" gives 3 * 16 + 10 = 58, and i moves past the second
                            // '-' and both digits.
                            tagBuffer.Append((byte)(first4Bits * 16 + second4Bits));
                            i += 3;
                        }
                        else
                        {
                            // i already points past "_-", so the next byte is handled by the next
                            // iteration.
                            tagBuffer.Append((byte)'/');
                        }
                    }
                    else
                    {
                        tagBuffer.Append((byte)'_');
                    }
                }
                else
                {
                    tagBuffer.Append(buffer[i]);
                    i++;
                }
            }
            // The flag is cleared so the same bytes are not unescaped a second time.
            needsUnescaping = false;
        }

        /// <summary>
        /// Removes escape symbols from XML file. Ampersands are explicitly escaped to identify special
        /// characters. Ignores spaces which are implicitly escaped.
        /// </summary>
        private void UnescapeValue(ByteBuffer buffer, int first, int last)
        {
            // Decodes value bytes from first up to last into valueBuffer: "&#dd;" with two decimal
            // digits becomes a single byte, and every other byte is copied unchanged.
            var i = first;
            while (i < last)
            {
                if (buffer[i] == '&')
                {
                    // i now points at the byte after '&'.
                    if (buffer[++i] == '#')
                    {
                        // check whether we've got an escaped character, i.e. &#dd;, 
                        // 'd' being a decimal digit of the char value
                        var tensDigit = buffer[i + 1];
                        var onesDigit = buffer[i + 2];
                        if (tensDigit >= '0' && tensDigit <= '9' && 
                            onesDigit >= '0' && onesDigit <= '9' && 
                            buffer[i + 3] == ';')
                        {
                            // Example: "&#38;" gives 3 * 10 + 8 = 38, and i moves past "#38;".
                            valueBuffer.Append((byte)(((tensDigit - '0') * 10) + (onesDigit - '0')));
                            i += 4;
                        }
                        else
                        {
                            // malformed (but possibly legal) escape sequence, just bypass it
                            valueBuffer.Append((byte)'&');
                            valueBuffer.Append((byte)'#');
                            i++;
                        }
                    }
                    else
                    {
                        // this is definitely a special character
                        valueBuffer.Append((byte)'&');
                    }
                }
                else
                {
                    valueBuffer.Append(buffer[i]);
                    i++;
                }
            }
            // The flag is cleared so the next value starts without pending unescaping.
            needsUnescaping = false;
        }

        /// <summary>
        /// States of the Parse state machine. The RESUMABLE states continue a tag name or value
        /// whose first bytes were saved from an earlier chunk.
        /// </summary>
        private enum State
        {
            INITIAL = 0,
            READING_TAG = 1,
            ENDTAG = 2,
            FINISHING_ENDTAG = 3,
            READING_TAGNAME = 4,
            RESUMABLE_READING_TAGNAME = 5,
            FINISHING_BEGIN_OR_EMPTYTAG = 6,
            EMPTYTAG = 7,
            READING_VALUE = 8,
            RESUMABLE_READING_VALUE = 9,
            EXPECTING_VALUE_ENDTAG = 10,
            FINISHING_VALUE_ENDTAG = 11,
            /// <summary>
            /// Entered for a parameter the function does not know; Parse then returns null without
            /// reading further.
            /// </summary>
            ABORT = 12,
        }
    }
}
