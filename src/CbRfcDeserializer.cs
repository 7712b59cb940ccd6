/*
 * Decodes a function call sent in column-based RFC format, segment by segment, into the parameters
 * of an RfcFunction. ProcessSegment checks each segment and builds a decompressor from the first
 * segment's header. It then appends the payload and runs a chain of ProcessingState objects. Each
 * ExecuteAndNext consumes what it can and returns the next state, or null when the buffered input
 * runs out, so decoding resumes exactly where it stopped when the next segment arrives. States
 * keep partial progress in flag and value field pairs, share the decompressor and a pending
 * bytesToSkip count through the outer deserializer, and find the column metadata for their values
 * by delegating GetCbMetadata to the state that read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Deserializer of a function call when the server has sent it in the column-based RFC serialization format.
	/// </summary>
	internal class CbRfcDeserializer
	{
		/// <summary>
		/// Target of the decoded values: parameters are looked up in it by the names read from the
		/// stream, and its name appears in trace output and delta errors.
		/// </summary>
		private readonly RfcFunction function;
		private readonly RfcConnection connection;

		/// <summary>
		/// Shared record that ReadDeltaTable fills with opcode and line, and ReadTableDelta fills
		/// with the object ID; its fields are written in place.
		/// </summary>
		private DELTA_LOG deltaLog;

		/// <summary>
		/// Created from the first segment's header and null until then, which is why the byte
		/// counters below report 0 before any segment has been processed; every state reads its
		/// input through it.
		/// </summary>
		private CbRfcDecompressionBase decompressor;
		/// <summary>
		/// Read from bytes 10 and 11 of the first segment's header and used to choose the
		/// decompressor.
		/// </summary>
		private ushort serializationMask;

		/// <summary>
		/// True between the first segment of a call and its last one; while false, the next segment
		/// is parsed as a new header.
		/// </summary>
		private bool firstSegmentProcessed;
		/// <summary>
		/// Bytes a state could not skip because the current segment ended. ProcessSegment drains
		/// this from the next segment before resuming the states, and each state that leaves it
		/// positive stops with null, so it is zero whenever a state runs.
		/// </summary>
		private int bytesToSkip;

		/// <summary>
		/// The state to resume with on the next segment; after a null return it is still the state
		/// that ran out of input.
		/// </summary>
		private ProcessingState currentProcessingState;

		/// <summary>
		/// Computed once at construction from the connection's trace level, so a later change of
		/// that level is not seen here.
		/// </summary>
		private readonly bool cbRfcTraceOn;


		internal CbRfcDeserializer(RfcFunction function, RfcConnection conn, DELTA_LOG deltaLog)
		{
			this.function = function;
			connection = conn;
			this.deltaLog = deltaLog;
			cbRfcTraceOn = RfcUtilities.IsTraceOn(connection.TraceLevel, RfcTracing.TraceCbRfc);
		}


		/// <summary>
		/// These counters come straight from the decompressor and are 0 before the first segment
		/// has created it.
		/// </summary>
		internal ulong BytesReceived => decompressor != null ? decompressor.BytesReceived : 0;

		internal ulong BytesConsumed => decompressor != null ? decompressor.BytesConsumed : 0;

		internal ulong BytesSkipped => decompressor != null ? decompressor.BytesSkipped : 0;

		internal ulong BytesRead => decompressor != null ? decompressor.BytesRead : 0;

		internal ushort SerializationMask => serializationMask;


		#region primitive value processing states

		/// <summary>
		/// Entry state for each parameter: reads a flag byte and, for most flags, a parameter name,
		/// then routes to metadata reading, column-name skipping or delta handling. The name length
		/// is one byte, or 255 followed by a 16-bit length, e.g. a byte of 5 then five UTF-8 bytes,
		/// or 255 then a 16-bit value of 300 and 300 bytes.
		/// </summary>
		internal class ReadParameterName : ProcessingState
		{
			/// <summary>
			/// Reads the metadata of a B or Q parameter and then hands over to a ReadParameterValue
			/// that comes back here; its metadata is what GetCbMetadata exposes for the current
			/// parameter.
			/// </summary>
			private readonly ReadMetadata readParameterMetadata;

			/// <summary>
			/// Created on the first A or F flag and reused for later delta operations.
			/// </summary>
			private ReadDeltaTable readDeltaTable;
			private SkipColumnNames skipColumnNames;

			/// <summary>
			/// Each Read flag says its partner value is already consumed, so a call resumed after a
			/// null return does not read it again.
			/// </summary>
			private bool paramFlagRead;
			private bool firstLenByteRead;
			private bool nameLengthRead;

			private byte paramFlag;
			private byte firstLenByte;
			private ushort nameLength;

			/// <summary>
			/// Name of the last parameter read, which ReadParameterValue looks up in the function;
			/// null after an A or F flag.
			/// </summary>
			internal string parameterName;


			internal ReadParameterName(CbRfcDeserializer deserializer) : base(deserializer)
			{
				readParameterMetadata = new ReadMetadata(deserializer, new ReadParameterValue(deserializer, this));
			}

			internal override CbMetadata GetCbMetadata() => readParameterMetadata.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				// A flag of 'E' leaves paramFlagRead set, so later calls return null without
				// reading further and InProgress reports false.
				if (!EnsureByte(ref paramFlagRead, ref paramFlag)) return null;

				switch (paramFlag)
				{
					case (byte)'B':
					case (byte)'K':
					case (byte)'Q':
					case (byte)'T':

						// A first byte of 255 means the real length follows as a 16-bit value; any
						// other byte is the length itself.
						if (!EnsureByte(ref firstLenByteRead, ref firstLenByte)) return null;

						if (firstLenByte == 255)
						{
							if (!EnsureUInt16(ref nameLengthRead, ref nameLength)) return null;
						}
						else if (!nameLengthRead)
						{
							nameLength = firstLenByte;
							nameLengthRead = true;
						}

						// If the name bytes are not all buffered, the length flags stay set and
						// the next call retries only the name read.
						if (!deserializer.decompressor.TryReadUTF8String(nameLength, out parameterName)) return null;

						// Cleared only once the whole name is in, so the next parameter starts
						// with a fresh flag byte.
						paramFlagRead = firstLenByteRead = nameLengthRead = false;

						if (paramFlag == 'T') return this; // next is parameter name again

						if (paramFlag == 'K') // skip *all* column names
						{
							// SkipColumnNames returns to this state, so the byte after the column
							// names is read as a new parameter flag.
							return skipColumnNames ??= new SkipColumnNames(deserializer, this);
						}

						// paramFlag == 'B' or paramFlag == 'Q'
						return readParameterMetadata;

					case (byte)'A':
					case (byte)'F':

						// No name is read for delta flags; the table is identified later by the
						// delta ID in its metadata.
						paramFlagRead = false;
						parameterName = null;

						(readDeltaTable ??= new ReadDeltaTable(deserializer, this))
							.SetDeltaState(paramFlag == 'A' ? CbRfcUtils.CbRfcTableDeltaState.REWRITE_TABLE : CbRfcUtils.CbRfcTableDeltaState.LINE_DELTA);
						// 'A' makes ReadMetadata read a row count for the table; 'F' (LINE_DELTA)
						// makes it skip the row count.
						return readDeltaTable;

					case (byte)'E': return null;

					default:
						throw new RfcInvalidStateException(
							string.Format("unknown parameter flag: 0x{0}", paramFlag.ToString("X")));
				}
			}

			/// <summary>
			/// True only between the flag byte and the completed name; 'E' counts as finished.
			/// </summary>
			internal override bool InProgress() => paramFlagRead && paramFlag != 'E';
		}

		/// <summary>
		/// Reads one metadata block: a mode byte, a 16-bit word with column count and flags, an
		/// optional delta ID, optional names, column types and lengths, and for tables a row count.
		/// Mode 'I' clears the metadata and reads nothing more. Flag bits of the word: 0x8000
		/// table, 0x2000 keep the previous column list, 0x4000 names follow, 0x1000 a type name
		/// follows. One instance serves many blocks, so all progress flags are cleared before it
		/// moves on.
		/// </summary>
		internal class ReadMetadata : ProcessingState
		{
			private readonly CbMetadata metadata = new CbMetadata();

			private readonly ProcessingState nextState;

			private SkipMetadataName skipMetadataName;

			/// <summary>
			/// Columns still to read, from the low 12 bits of the word or from a following 64-bit
			/// value when those bits are all set.
			/// </summary>
			private int colCount;

			private CbRfcUtils.CbRfcType type;
			private byte compMode;
			private byte fieldType;
			private ushort maskedColCount;
			private ushort fieldTypeLength;
			/// <summary>
			/// Raw 16-bit row count; 0xFFFF means a 64-bit count follows.
			/// </summary>
			private ushort rowCount;

			private bool compModeRead;
			private bool maskedColCountRead;
			private bool longColCountRead;
			private bool deltaIdRead;
			/// <summary>
			/// Set once the header part is done, so a resumed call or a return from
			/// SkipMetadataName continues in the column loop.
			/// </summary>
			private bool processingColumnMetadata;
			private bool fieldTypeRead;
			private bool fieldTypeLengthRead;
			private bool rowCountRead;

			/// <summary>
			/// Set for delta tables so a delta ID is read even when the table bit is absent.
			/// </summary>
			internal bool useDelta;
			/// <summary>
			/// Only LINE_DELTA suppresses the row count of a table; set by ReadDeltaTable.
			/// </summary>
			internal CbRfcUtils.CbRfcTableDeltaState deltaState;


			internal ReadMetadata(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

			/// <summary>
			/// Presets the mode so no mode byte is read from the stream; ReadSubTable and
			/// SkipSubTable use it, and any value other than 'I' takes the same path.
			/// </summary>
			internal byte CompMode { set { compMode = value; compModeRead = true; } }

			internal override CbMetadata GetCbMetadata() => metadata;

			internal override ProcessingState ExecuteAndNext()
			{
				if (!processingColumnMetadata)
				{
					if (!EnsureByte(ref compModeRead, ref compMode)) return null;
					if (compMode == (byte)'I') // Initial or Reset Compression
					{
						// Both the column list and the progress flags are cleared, so the
						// following state sees empty metadata.
						metadata.Reset();
						Reset();
						return nextState;
					}

					if (!EnsureUInt16(ref maskedColCountRead, ref maskedColCount)) return null;

					colCount = (ushort)(maskedColCount & 0xFFF); // lowest 12 bits, see CbRfcSerializer

					// Example: a word of 0x8FFF is a table whose low 12 bits are all set, so its
					// real column count is the following 64-bit value, which must lie in
					// 0..int.MaxValue.
					if (colCount == 0xFFF && !longColCountRead)
					{
						long longColCount = 0;
						if (!EnsureInt64(ref longColCountRead, ref longColCount)) return null;
						if (longColCount > int.MaxValue || longColCount < 0)
							throw new RfcInvalidStateException(
								$"cannot handle {longColCount} metadata columns");
						colCount = Convert.ToInt32(longColCount);
					}

					// type is only set here and Reset returns it to UNKNOWN, so a block without
					// the bit counts as a non-table.
					if ((maskedColCount & 0x8000) != 0) type = CbRfcUtils.CbRfcType.TABLE;
					// Without 0x2000 a fresh column list follows; with it the previous block's
					// list is reused and the column loop below is skipped.
					if ((maskedColCount & 0x2000) == 0) metadata.Reset();

					// delta ID applies to tables only:
					if (useDelta || type == CbRfcUtils.CbRfcType.TABLE)
					{
						// Read directly into the metadata, where ReadTableDelta later takes it as
						// the object ID.
						if (!EnsureUInt16(ref deltaIdRead, ref metadata.deltaId)) return null;
					}

					// Marked before the name skip, so SkipMetadataName, which returns to this
					// state, lands in the column part and the header is not read again.
					processingColumnMetadata = true;

					// 0x1000: the type name follows (CbRfcSerializer writes it for structures and
					// scalar parameters); 0x4000: the type name and the column names follow
					if ((maskedColCount & 0x5000) != 0)
					{
						// One SkipMetadataName instance serves the type name and every column
						// name.
						return skipMetadataName ??= new SkipMetadataName(deserializer, this);
					}
				}

				// Column descriptors follow only for a fresh column list; each is a type byte, a
				// length when the type needs one, and with 0x4000 a name.
				if ((maskedColCount & 0x2000) == 0)
				{
					bool skipNames = (maskedColCount & 0x4000) != 0;

					while (colCount > 0)
					{
						if (!EnsureByte(ref fieldTypeRead, ref fieldType)) return null;

						CbRfcUtils.CbRfcType cbRfcType = (CbRfcUtils.CbRfcType)fieldType;

						// Length and the extra PBCD byte are handled once per column;
						// fieldTypeLengthRead keeps a resumed call from reading them twice.
						if (!fieldTypeLengthRead)
						{
							if (CbRfcUtils.CbRfcTypeNeedsLength(cbRfcType)) // for all others, we can just use the predefined value
							{
								if (!EnsureUInt16(ref fieldTypeLengthRead, ref fieldTypeLength)) return null;
							}
							else
							{
								// Fixed-size types take their length from CbRfcUtils, which
								// receives whether control.pcs exceeds 1.
								fieldTypeLength =
									CbRfcUtils.CbRfcTypeLength(cbRfcType,
										deserializer.connection.control.pcs > 1);
								fieldTypeLengthRead = true;
							}

							if (cbRfcType == CbRfcUtils.CbRfcType.PBCD)
							{
								// PBCD descriptors carry one more byte, which is skipped; if the
								// segment ends first the rest goes to bytesToSkip, and the column
								// is added on the next call because fieldTypeLengthRead is already
								// set.
								if ((deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(1)) > 0)
									return null;
							}
						}

						metadata.AddColumnMetadata(cbRfcType, fieldTypeLength);

						colCount--;

						// Clears only the per-column flags, so the next type byte is read while
						// the header stays consumed.
						PartialReset();

						if (skipNames)
						{
							// After each column its name is skipped and this state is re-entered
							// at the loop with colCount already decremented.
							return skipMetadataName ??= new SkipMetadataName(deserializer, this);
						}
					}
				}

				// Tables read a row count unless the block is a line delta; a table without
				// columns gets 0 rows and no count is read.
				if (type == CbRfcUtils.CbRfcType.TABLE &&
				    deltaState != CbRfcUtils.CbRfcTableDeltaState.LINE_DELTA)
				{
					if (metadata.ColumnCount > 0)
					{
						if (!EnsureUInt16(ref rowCountRead, ref rowCount)) return null;

						// Example: a 16-bit count of 12 gives 12 rows; 0xFFFF means the count is
						// in the following 64-bit value, which must lie in 0..int.MaxValue.
						if (rowCount == 0xFFFF) // can be used for larger values
						{
							// This 64-bit read has no flag of its own; rowCountRead stays set, so
							// a resumed call retries only this read.
							if (!deserializer.decompressor.TryReadInt64(out metadata.rowCount,
								deserializer.connection.control.conv_int)) return null;

							if (metadata.rowCount > int.MaxValue || metadata.rowCount < 0)
							{
								throw new RfcInvalidStateException(
									$"illegal number of table rows: {metadata.rowCount} (should be in range 0..{int.MaxValue}");
							}
						}
						else metadata.rowCount = rowCount;
					}
					else
					{
						// no rows and no metadata at all in the stream
						metadata.rowCount = 0;
					}
				}
				else if (type != CbRfcUtils.CbRfcType.TABLE && metadata.ColumnCount > 0)
				{
					// Structures and scalars with columns count as one row; SkipFieldsOrColumns
					// skips nothing while rowCount is 0. Non-tables without columns keep the
					// rowCount the metadata already had.
					metadata.rowCount = 1;
				}

				// Clears all progress so the instance is ready for the next block; the metadata
				// itself stays for the following states.
				Reset();

				return nextState;
			}

			private void PartialReset()
			{
				fieldTypeLengthRead = fieldTypeRead = false;
			}

			/// <summary>
			/// type returns to UNKNOWN here, so each block that describes a table must carry the
			/// table bit itself.
			/// </summary>
			private void Reset()
			{
				processingColumnMetadata =
					rowCountRead = deltaIdRead = longColCountRead = maskedColCountRead = compModeRead = false;
				type = CbRfcUtils.CbRfcType.UNKNOWN;
				PartialReset();
			}
		}

		/// <summary>
		/// Looks up the parameter just named and picks the state that fills it from the metadata
		/// just read: nested or flat structure, table, or single element. Names the function lacks
		/// are skipped, with the metadata alone deciding between skipping whole columns and
		/// skipping one value. Each chosen state returns to ReadParameterName, and the instances
		/// are cached and restarted for later parameters.
		/// </summary>
		internal class ReadParameterValue : ProcessingState
		{
			private readonly ReadParameterName readParameterName;

			private ReadElementValue<RfcParameterMetadata> readElementValue;
			private ReadFlatStructure readFlatStructure;
			private ReadNestedStructure readNestedStructure;
			private ReadTable readTable;
			private SkipElementValue skipElementValue;


			internal ReadParameterValue(CbRfcDeserializer deserializer, ReadParameterName readParameterName) : base(deserializer)
			{
				this.readParameterName = readParameterName;
			}

			/// <summary>
			/// The metadata is the block ReadParameterName's ReadMetadata read right before this
			/// state.
			/// </summary>
			internal override CbMetadata GetCbMetadata() => readParameterName.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				RfcParameter param = deserializer.function.TryGetParameter(readParameterName.parameterName);
				if (param == null)
				{
					// An unknown parameter with several columns, or with one table-typed column,
					// is skipped column by column over rowCount rows; anything else is a single
					// value in column 0.
					CbMetadata metadata = GetCbMetadata();
					// parameter not found by name; see if at least the serialized format is plausible anyway
					if (metadata.ColumnCount > 1 || (metadata.ColumnCount == 1 && metadata[0].Type == CbRfcUtils.CbRfcType.TABLE))
						return new SkipFieldsOrColumns(deserializer, /*startColIndex:*/0, readParameterName);
					else
					{
						if (skipElementValue == null) 
							skipElementValue = new SkipElementValue(deserializer, /*metadataColIndex:*/0, readParameterName);
						else skipElementValue.metadataColIndex = 0;
						return skipElementValue;
					}
				}
				else
				{
					if (param.Metadata.DataType == RfcDataType.STRUCTURE)
					{
						// Structures with sub-structures need the depth-first walk of
						// ReadNestedStructure, which maps nested fields onto the flat remote
						// columns.
						if (((RfcStructureMetadata)param.Metadata.TypeMetadata).HasSubStructures())
						{
							if (readNestedStructure == null)
								readNestedStructure = new ReadNestedStructure(deserializer, readParameterName,
									param.GetStructure(/*metadataOnly:*/true), readParameterName.GetCbMetadata());
							else
								readNestedStructure.Restart(param.GetStructure(/*metadataOnly:*/true), readParameterName.GetCbMetadata());

							return readNestedStructure;
						}
						else 
						{
							if (readFlatStructure == null)
								readFlatStructure = new ReadFlatStructure(deserializer, readParameterName,
									param.GetStructure(/*metadataOnly:*/true), readParameterName.GetCbMetadata());
							else 
								readFlatStructure.Restart(param.GetStructure(/*metadataOnly:*/true), readParameterName.GetCbMetadata());

							return readFlatStructure;
						}
					}
					else if (param.Metadata.DataType == RfcDataType.TABLE)
					{
						if (readTable == null)
							readTable = new ReadTable(deserializer, readParameterName, param.GetTable(/*metadataOnly:*/true));
						else
							readTable.Table = param.GetTable(/*metadataOnly:*/true);
						return readTable;
					}
					else 
					{
						if (readElementValue == null) 
							readElementValue = new ReadElementValue<RfcParameterMetadata>(deserializer, readParameterName) { container = deserializer.function };
						// The element index is the parameter's position in the function.
						readElementValue.elementIndex = deserializer.function.Metadata.NameToIndex(param.Metadata.Name);
						readElementValue.metadataColIndex = 0; // should always suffice as parameter data can only occur once
						return readElementValue;
					}
				}
			}
		}

		/// <summary>
		/// Reads one value for element elementIndex of container, decoded by the type of remote
		/// column metadataColIndex and by a mode byte. Simple types are set here. Strings,
		/// character fields, NUMC, packed numbers, XSTRINGs and sub-tables go to helper states,
		/// which read the rest and return nextState directly, so this state is not re-entered for
		/// that value. Table readers preset the mode through CompMode so no mode byte is read per
		/// value.
		/// </summary>
		internal class ReadElementValue<T> : ProcessingState where T : RfcElementMetadata
		{
			/// <summary>
			/// Set by the owning state: the function, a structure, or a table whose current row
			/// receives the value.
			/// </summary>
			internal RfcDataContainer<T> container;
			internal int elementIndex;
			internal int metadataColIndex;
			/// <summary>
			/// Where decoding continues after the value, whether it was set here or by a helper
			/// state.
			/// </summary>
			internal readonly ProcessingState nextState;

			private ReadStringValue<T> readStringValue;
			private ReadCharsValue<T> readCharsValue;
			private ReadBytes<T> readBytes;
			private ReadBcdValue<T> readBcdValue;
			private ReadNumValue<T> readNumValue;
			private ReadSubTable readSubTable;

			/// <summary>
			/// Kept after Reset clears compModeRead, so helper states can still read it through
			/// CompMode.
			/// </summary>
			private byte compMode;
			private ushort dataLen;
			
			private bool compModeRead;
			private bool dataLenRead;


			internal ReadElementValue(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

			/// <summary>
			/// The getter lets helper states see the mode; the setter presets it and marks it read,
			/// as the table readers do before each value.
			/// </summary>
			internal byte CompMode { get => compMode; set { compMode = value; compModeRead = true; } }

			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!EnsureByte(ref compModeRead, ref compMode)) return null;

				ProcessingState nextProcessingState = nextState;

				// Mode 'I' carries no data: the element is set to null and the column type is not
				// consulted.
				if (compMode == (byte)'I') container.SetValue(elementIndex, (object)null);
				else
				{
					CbMetadata.ColumnMetadata colMetadata = GetCbMetadata()[metadataColIndex];

					switch (colMetadata.Type)
					{
						case CbRfcUtils.CbRfcType.INT1:
						{
							// When a read comes up short, null is returned with compModeRead still
							// set, so the next call repeats the type switch without reading the
							// mode again.
							if (!deserializer.decompressor.TryRead(out var int1)) return null;
							container.SetValue(elementIndex, int1);
							break;
						}
						case CbRfcUtils.CbRfcType.INT2:
						{
							if (!deserializer.decompressor.TryReadInt16(out var int2,
								deserializer.connection.control.conv_int)) return null;
							container.SetValue(elementIndex, int2);
							break;
						}
						case CbRfcUtils.CbRfcType.INT4:
						{
							if (!deserializer.decompressor.TryReadInt32(out var int4,
								deserializer.connection.control.conv_int)) return null;
							container.SetValue(elementIndex, int4);
							break;
						}
						case CbRfcUtils.CbRfcType.INT8:
						case CbRfcUtils.CbRfcType.UTCLONG:
						{
							if (!deserializer.decompressor.TryReadInt64(out var int8,
								deserializer.connection.control.conv_int)) return null;
							container.SetValue(elementIndex, int8);
							break;
						}
						case CbRfcUtils.CbRfcType.CHAR1:
						case CbRfcUtils.CbRfcType.CHAR2:
						{
							// 'S' marks a string sent in blocks; every other mode is a character
							// field for ReadCharsValue.
							if (compMode == (byte)'S')
							{
								nextProcessingState = readStringValue ??= new ReadStringValue<T>(deserializer, this);
							}
							else
							{
								nextProcessingState = readCharsValue ??= new ReadCharsValue<T>(deserializer, this);
							}

							break;
						}
						case CbRfcUtils.CbRfcType.DATE1:
						case CbRfcUtils.CbRfcType.DATE2:
						{
							// Modes O, N and C carry the date as characters, 'M' packs its digits
							// as nibbles, and any other mode throws.
							if (compMode == (byte)'O' || compMode == (byte)'N' || compMode == (byte)'C')
							{
								nextProcessingState = readCharsValue ??= new ReadCharsValue<T>(deserializer, this);
							}
							else if (compMode == (byte)'M')
							{
								// The digit count is the column length divided by control.pcs,
								// e.g. a length of 16 with pcs 2 gives 8 nibbles.
								if (!deserializer.decompressor.TryReadNumcNibbles(
									colMetadata.Length / deserializer.connection.control.pcs, out var dateString))
									return null;
								container.SetValue(elementIndex, dateString);
							}
							else throw new RfcInvalidStateException(
								$"cannot handle compression mode 0x{compMode.ToString("X")} in connection with DATE");
							
							break;
						}
						case CbRfcUtils.CbRfcType.TIME1:
						case CbRfcUtils.CbRfcType.TIME2:
						{
							if (compMode == (byte)'O' || compMode == (byte)'N' || compMode == (byte)'C')
							{
								nextProcessingState = readCharsValue ??= new ReadCharsValue<T>(deserializer, this);
							}
							else if (compMode == (byte)'H')
							{
								// Mode 'H' sends a 64-bit word whose top 17 bits (bits >> 47) hold
								// the time, the same 17-bit width the table readers extract per
								// time value.
								if (!deserializer.decompressor.TryReadUInt64(out var bits,
									deserializer.connection.control.conv_int)) return null;
								container.SetValue(elementIndex, CbRfcUtils.LongToTime(bits >> 47));
							}
							else throw new RfcInvalidStateException(
								$"cannot handle compression mode 0x{compMode.ToString("X")} in connection with TIME");

							break;
						}
						case CbRfcUtils.CbRfcType.NUM1:
						case CbRfcUtils.CbRfcType.NUM2:
						{
							nextProcessingState =
								readNumValue ??= new ReadNumValue<T>(deserializer, this);
							break;
						}
						case CbRfcUtils.CbRfcType.BIN_FLOAT64: // ABAP FLOAT
						{
							// An ABAP FLOAT column must declare 8 bytes; any other length throws
							// before reading.
							byte[] buffer = new byte[8];

							if (colMetadata.Length != buffer.Length)
							{
								throw new RfcInvalidStateException(
									$"illegal bytes size of ABAP FLOAT: {colMetadata.Length} (expected: {buffer.Length})");
							}
							
							if (!deserializer.decompressor.TryRead(buffer, buffer.Length)) return null;
							// The 8 bytes are taken as a double in this machine's byte order and
							// passed through SAPFloatToHostOrder when conv_float is set.
							double bytesFloat = BitConverter.ToDouble(buffer, 0);
							container.SetValue(elementIndex, deserializer.connection.control.conv_float 
								? RfcNumberConverter.SAPFloatToHostOrder(bytesFloat) 
								: bytesFloat);

							break;
						}
						case CbRfcUtils.CbRfcType.PBCD:
						{
							// 'B' is the compact form with a length byte, read by ReadBcdValue;
							// 'N' sends all colMetadata.Length bytes unchanged.
							if (compMode == (byte)'B')
							{
								nextProcessingState =
									readBcdValue ??= new ReadBcdValue<T>(deserializer, this);
							}
							else if (compMode == (byte)'N')
							{
								byte[] buffer = new byte[colMetadata.Length];
								if (!deserializer.decompressor.TryRead(buffer, buffer.Length)) return null;
								container.SetValue(elementIndex, buffer);
							}
							else throw new RfcInvalidStateException(
								$"unexpected compression mode 0x{compMode.ToString("X")} when deserializing PBCD");
							
							break;
						}
						case CbRfcUtils.CbRfcType.DEC_FLOAT64:
						case CbRfcUtils.CbRfcType.DEC_FLOAT128:
						{
							byte[] value = new byte[colMetadata.Length];
							if (!deserializer.decompressor.TryRead(value, value.Length)) return null;
							// For decimal floats conv_float reverses the byte order in place
							// before the array is stored.
							if (deserializer.connection.control.conv_float)
							{
								unsafe
								{
									fixed (byte* ptr1 = &value[0])
									{
										RfcNumberConverter.BytesReverse(ptr1, value.Length);
									}
								}
							}
							container.SetValue(elementIndex, value);
							break;
						}
						case CbRfcUtils.CbRfcType.RAW:
						{
							// RAW carries its own 16-bit length; a length of 0 stores a null byte
							// array rather than an empty one.
							if (compMode != (byte)'L')
								throw new RfcInvalidStateException(
									$"unexpected mode 0x{compMode.ToString("X")} when deserializing RAW");
							if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
							if (dataLen > 0)
							{
								byte[] data = new byte[dataLen];
								// dataLenRead keeps the length from being read again if the data
								// bytes are not all buffered yet.
								if (!deserializer.decompressor.TryRead(data, data.Length)) return null;
								container.SetValue(elementIndex, data);
							}
							else
							{
								container.SetByteArrayReference(elementIndex, null);
							}
							break;
						}
						case CbRfcUtils.CbRfcType.STRING:
						{
							nextProcessingState = readStringValue ??= new ReadStringValue<T>(deserializer, this);
							break;
						}
						case CbRfcUtils.CbRfcType.XSTRING:
						{
							nextProcessingState = readBytes ??= new ReadBytes<T>(deserializer, this);
							break;
						}
						case CbRfcUtils.CbRfcType.TABLE:
						{
							// The sub-table is the container's table at elementIndex; ReadSubTable
							// reads its metadata and rows, then continues with this state's
							// nextState.
							if (readSubTable == null) 
								readSubTable = new ReadSubTable(deserializer, container.GetTable(elementIndex), nextState);
							else readSubTable.Table = container.GetTable(elementIndex);
							nextProcessingState = readSubTable;
							break;
						}
						default: throw new RfcInvalidStateException(
							$"unknown CbRfcType {colMetadata.Type} when deserializing value for {container.GetElementMetadata(elementIndex).GetDescription()}");
					}
				}

				// Only the progress flags are cleared; compMode stays for helper states, and the
				// next value starts by reading or presetting a new mode.
				Reset();
				return nextProcessingState;
			}

			internal void Reset() => dataLenRead = compModeRead = false;

			/// <summary>
			/// True from the mode byte until this state finishes its own part of the value.
			/// </summary>
			internal override bool InProgress() => compModeRead;
		}

		/// <summary>
		/// Reads a string sent in one or more blocks, each led by a 16-bit length. In the first
		/// block's length word 0x8000 means UTF-8 and 0x4000 last block; unless it is a single
		/// codepage block, a 16-bit character count follows (0xFFFF: a 32-bit count) and sizes the
		/// builder. Later blocks mark the last one with 0x8000. Blocks are appended until the last,
		/// then the string is stored and control goes to the element's nextState.
		/// </summary>
		internal class ReadStringValue<T> : ProcessingState where T : RfcElementMetadata
		{
			private readonly ReadElementValue<T> readElementValue;

			/// <summary>
			/// Null before the first block; non-null means the next length word belongs to a
			/// follow-on block.
			/// </summary>
			private StringBuilder sb;

			private bool dataLenRead;
			private bool strLenUInt16Read;
			private bool strLenUInt32Read;
			private bool sentAsUtf8;
			private bool lastBlock;

			private ushort dataLen;
			private ushort strLenUInt16;
			/// <summary>
			/// Only sizes the StringBuilder; the bytes read are governed by the block lengths.
			/// </summary>
			private uint strLen;


			internal ReadStringValue(CbRfcDeserializer deserializer, ReadElementValue<T> readElementValue) : base(deserializer)
			{
				this.readElementValue = readElementValue;
			}

			internal override CbMetadata GetCbMetadata() => readElementValue.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!dataLenRead)
				{
					if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
					if (sb != null) // not first block
					{
						// In follow-on blocks 0x8000 means last block, not UTF-8.
						lastBlock = (dataLen & 0x8000) != 0;
						if (lastBlock) dataLen ^= 0x8000;  // clear bit
					}
				}

				// A length of 0 reads nothing; if it comes first, the builder stays null and an
				// empty string is stored.
				if (dataLen > 0)
				{
					if (sb == null) // first block
					{
						// The flags are taken before masking, so a call resumed while the
						// character count is pending recomputes them from the same unmasked word.
						sentAsUtf8 = (dataLen & 0x8000) != 0;
						lastBlock = (dataLen & 0x4000) != 0;

						if (sentAsUtf8 || !lastBlock)
						{
							if (!EnsureUInt16(ref strLenUInt16Read, ref strLenUInt16)) return null;

							if (strLenUInt16 == 0xFFFF) // larger values
							{
								if (!EnsureUInt32(ref strLenUInt32Read, ref strLen)) return null;
							}
							else strLen = strLenUInt16;

							dataLen &= 0x3FFF; // remove flags
						}
						else
						{
							dataLen &= 0x3FFF; // remove flags
							// A single codepage block sends no count; it is derived from the
							// bytes, e.g. a word of 0x4006 with pcs 2 gives 6 bytes and a capacity
							// of 3.
							strLen = Convert.ToUInt32(dataLen / deserializer.connection.control.pcs);
						}

						sb = new StringBuilder(Convert.ToInt32(strLen));
					}

					// one String block; refuse to allocate beyond 64k, otherwise trouble with LOH
					byte[] buffer = new byte[Math.Min(dataLen, (ushort)65535)];
					if (!deserializer.decompressor.TryRead(buffer, buffer.Length)) return null;

					// UTF-8 blocks are appended as decoded; codepage blocks have trailing spaces
					// trimmed block by block.
					if (sentAsUtf8)
					{
						sb.Append(Encoding.UTF8.GetString(buffer, 0, buffer.Length));
					}
					else sb.Append(deserializer.connection.CodepageConverter.GetString(buffer, 0, buffer.Length).TrimEnd(' '));

					// Setting dataLen to 0 lets the last block fall through to the store below.
					if (lastBlock) dataLen = 0; // ends string processing as below
					else
					{
						// Clearing dataLenRead makes the returned state read the next block's
						// length word.
						dataLenRead = false;
						return this; // next string block
					}
				}

				readElementValue.container.SetValue(readElementValue.elementIndex, sb == null ? string.Empty : sb.ToString());

				// All progress and the builder are cleared so the cached instance is ready for the
				// next string.
				lastBlock = sentAsUtf8 = strLenUInt16Read = strLenUInt32Read = dataLenRead = false;
				sb = null;

				return readElementValue.nextState;
			}

			internal override bool InProgress() => dataLenRead;
		}
		
		/// <summary>
		/// Reads a character field: with mode 'C' a 16-bit length (0x8000 = UTF-8) precedes the
		/// bytes, otherwise the column length from the metadata is used. The bytes are decoded with
		/// the connection's codepage converter when conv_char is set, or taken as UTF-16 code units
		/// otherwise, and trailing spaces are trimmed.
		/// </summary>
		internal class ReadCharsValue<T> : ProcessingState where T : RfcElementMetadata
		{
			private readonly ReadElementValue<T> readElementValue;

			private bool dataLenRead;  // only if compMode is 'C', so this cannot be combined with sentAsUtf8
			private bool sentAsUtf8;   // ""
			private ushort dataLen;    // ""


			internal ReadCharsValue(CbRfcDeserializer deserializer, ReadElementValue<T> readElementValue) : base(deserializer)
			{
				this.readElementValue = readElementValue;
			}

			internal override CbMetadata GetCbMetadata() => readElementValue.GetCbMetadata();

			internal override unsafe ProcessingState ExecuteAndNext()
			{
				int datLen; // actual length of container element in bytes

				if (readElementValue.CompMode == 'C')
				{
					if (!dataLenRead)
					{
						if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
						sentAsUtf8 = (dataLen & 0x8000) != 0;
						if (sentAsUtf8) dataLen ^= 0x8000;  // clear bit
					}

					// dataLen keeps the length across a resumed call, so only the data read is
					// retried.
					datLen = dataLen;
				}
				else
				{
					CbMetadata.ColumnMetadata colMetadata = GetCbMetadata()[readElementValue.metadataColIndex];
					datLen = colMetadata.Length;
				}

				// A zero length stores an empty string without reading.
				if (datLen == 0) // deal with empty values
				{
					readElementValue.container.SetValue(readElementValue.elementIndex, string.Empty);
				}
				else if (sentAsUtf8)
				{
					// UTF-8 text is stored without trimming trailing spaces.
					if (!deserializer.decompressor.TryReadUTF8String(datLen, out var str)) return null;
					readElementValue.container.SetValue(readElementValue.elementIndex, str);
				}
				else
				{
					byte[] buffer = new byte[datLen];
					if (!deserializer.decompressor.TryRead(buffer, datLen)) return null;
					if (deserializer.connection.control.conv_char)
					{
						readElementValue.container.SetValue(readElementValue.elementIndex,
							deserializer.connection.CodepageConverter.GetString(buffer, 0, datLen).TrimEnd(' '));
					}
					else
					{
						// Without conversion the buffer is read as UTF-16 in memory order, so
						// datLen / 2 characters, e.g. 10 bytes give 5 characters.
						fixed (byte* ptr = buffer)
						{
							readElementValue.container.SetValue(readElementValue.elementIndex,
								new string((char*)ptr, 0, datLen / 2).TrimEnd(' '));
						}
					}
				}

				dataLenRead = sentAsUtf8 = false;

				return readElementValue.nextState;
			}

			internal override bool InProgress() => dataLenRead;
		}

		/// <summary>
		/// Reads an XSTRING: a 16-bit length, or 0xFFFF followed by a 32-bit length, then that many
		/// bytes. Bytes are collected with partial reads into a buffer that starts at no more than
		/// 65535 bytes and doubles up to the length, so a value longer than one segment is gathered
		/// across calls.
		/// </summary>
		internal class ReadBytes<T> : ProcessingState where T : RfcElementMetadata
		{
			private readonly ReadElementValue<T> readElementValue;

			private ushort ushortDataLen;
			private int dataLen;

			private bool ushortDataLenRead;
			private bool intDataLenRead;

			private byte[] bytes;
			private int fillIndex;


			internal ReadBytes(CbRfcDeserializer deserializer, ReadElementValue<T> readElementValue) : base(deserializer)
			{
				this.readElementValue = readElementValue;
			}

			internal override CbMetadata GetCbMetadata() => readElementValue.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!intDataLenRead)
				{
					if (!EnsureUInt16(ref ushortDataLenRead, ref ushortDataLen)) return null;
					if (ushortDataLen == 0xFFFF)
					{
						// A negative 32-bit length throws before any buffer is allocated.
						if (!EnsureInt32(ref intDataLenRead, ref dataLen)) return null;
						if (dataLen < 0)
							throw new RfcInvalidStateException($"illegal XSTRING length: {dataLen}");
					}
					else
					{
						// intDataLenRead also marks a short length as done, so a resumed call goes
						// straight to the data.
						dataLen = Convert.ToInt32(ushortDataLen);
						intDataLenRead = true;
					}
				}

				if (bytes == null)
				{
					// grow the buffer along with the data actually received
					bytes = new byte[Math.Min(dataLen, 65535)];
					fillIndex = 0;
				}

				while (fillIndex < dataLen)
				{
					// A full buffer doubles but never past dataLen, e.g. 200000 bytes grow from
					// 65535 to 131070, then to 200000.
					if (fillIndex == bytes.Length)
						Array.Resize(ref bytes, (int)Math.Min((long)dataLen, (long)bytes.Length << 1));

					int remainingLen = bytes.Length - fillIndex;

					// Read returns how many bytes it copied; fillIndex keeps the position across
					// calls.
					int numRead = deserializer.decompressor.Read(bytes, fillIndex, remainingLen);

					fillIndex += numRead;

					// Fewer bytes than requested means the buffered input ran out; the next call
					// continues at fillIndex.
					if (numRead < remainingLen) return null;
				}

				// A zero length stores an empty array, since the loop never runs.
				readElementValue.container.SetValue(readElementValue.elementIndex, bytes);
				// Clearing bytes makes the next XSTRING allocate its own buffer, leaving the
				// stored array to the container.
				bytes = null;
				ushortDataLenRead = intDataLenRead = false;

				return readElementValue.nextState;
			}
		}

		/// <summary>
		/// Reads a NUMC value as a digit string. Mode 'G' sends a digit count byte; other modes use
		/// the column length, halved when control.pcs exceeds 1. Modes 'O' and 'C' send the digits
		/// as characters; all other modes send two digits per byte.
		/// </summary>
		internal class ReadNumValue<T> : ProcessingState where T : RfcElementMetadata
		{
			private readonly ReadElementValue<T> readElementValue;

			private bool dataLenRead; // only if compMode is 'G'
			private int digitsCount;


			internal ReadNumValue(CbRfcDeserializer deserializer, ReadElementValue<T> readElementValue) : base(deserializer)
			{
				this.readElementValue = readElementValue;
			}

			internal override CbMetadata GetCbMetadata() => readElementValue.GetCbMetadata();

			internal override unsafe ProcessingState ExecuteAndNext()
			{
				if (!dataLenRead)
				{
					if (readElementValue.CompMode == 'G')
					{
						byte digits = 0;
						if (!EnsureByte(ref dataLenRead, ref digits)) return null;

						// The sent count may not exceed the column length from the metadata.
						if (digits > GetCbMetadata()[readElementValue.metadataColIndex].Length)
						{
							throw new RfcInvalidStateException(
								$"specified length {digits} of NUMC parameter exceeds length {GetCbMetadata()[readElementValue.metadataColIndex].Length} as per metadata");
						}

						digitsCount = digits;
					}
					else
					{
						digitsCount = GetCbMetadata()[readElementValue.metadataColIndex].Length;
						dataLenRead = true;
						// When control.pcs exceeds 1 the column length is halved to get the digit
						// count, e.g. 20 gives 10.
						if (deserializer.connection.control.pcs > 1) digitsCount >>= 1;
					}
				}

				if (readElementValue.CompMode == (byte)'O' || readElementValue.CompMode == (byte)'C')
				{
					byte[] byteArrayNumc =
						new byte[deserializer.connection.control.pcs > 1 ? digitsCount << 1 : digitsCount];
					if (!deserializer.decompressor.TryRead(byteArrayNumc, byteArrayNumc.Length)) return null;

					if (deserializer.connection.control.conv_char)
					{
						readElementValue.container.SetValue(readElementValue.elementIndex,
							deserializer.connection.CodepageConverter.GetString(byteArrayNumc, 0, byteArrayNumc.Length));
					}
					else
					{
						fixed (byte* ptr = byteArrayNumc)
						{
							readElementValue.container.SetValue(readElementValue.elementIndex, new string((char*)ptr, 0, byteArrayNumc.Length / 2));
						}
					}
				}
				else // 'N', bytes are nibbles
				{
					// Nibble form: e.g. 5 digits read 3 bytes, and bytes 0x12 0x34 0x50 give
					// "12345" because the low nibble of the last byte is dropped when the count is
					// odd.
					int oddness = digitsCount & 1;
					byte[] data = new byte[(digitsCount >> 1) + oddness];

					if (!deserializer.decompressor.TryRead(data, data.Length)) return null;

					StringBuilder sb = new StringBuilder(data.Length << 1);
					for (int cnter = 0; cnter < data.Length; cnter++)
					{
						byte b = data[cnter];
						sb.Append((char)((b >> 4) + '0'));
						if ((cnter + 1 < data.Length) || oddness == 0) sb.Append((char)((b & 0x0F) + '0'));
					}

					readElementValue.container.SetValue(readElementValue.elementIndex, sb.ToString());
				}

				dataLenRead = false;

				return readElementValue.nextState;
			}

			internal override bool InProgress() => dataLenRead;
		}

		/// <summary>
		/// Reads a packed number in compact form: the first byte says how many bytes follow, and
		/// they are right-aligned into an array of the column's length with leading zero bytes. A
		/// first byte with a non-zero upper nibble carries the count there and a sign nibble in its
		/// lower half.
		/// </summary>
		internal class ReadBcdValue<T> : ProcessingState where T : RfcElementMetadata
		{
			private readonly ReadElementValue<T> readElementValue;

			private byte firstByte;
			private bool firstByteRead;


			internal ReadBcdValue(CbRfcDeserializer deserializer, ReadElementValue<T> readElementValue) : base(deserializer)
			{
				this.readElementValue = readElementValue;
			}

			internal override CbMetadata GetCbMetadata() => readElementValue.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!EnsureByte(ref firstByteRead, ref firstByte)) return null;

				// A new array is made on every call, so a resumed call rebuilds the sign byte from
				// firstByte and repeats the read.
				byte[] packed = new byte[GetCbMetadata()[readElementValue.metadataColIndex].Length];

				byte lenNibblesActual;
				int lenFilled;

				if (firstByte == 16)
				{
					/* Special value for Zero (-0) */
					lenFilled = packed.Length - (lenNibblesActual = 16);
				}
				else if ((firstByte & 0xF0) != 0x00)
				{
					// First byte contains a sign in it's lower nibble (upper nibble must be 0).
					lenNibblesActual = Convert.ToByte(firstByte >> 4); // total length minus sign
					// Example with length 8 and first byte 0x3C: 3 bytes are counted, the sign
					// byte 0x0C goes to index 5, and the remaining 2 bytes are read into indexes 6
					// and 7.
					lenFilled = packed.Length - lenNibblesActual;
					// Insert the sign into the first byte
					packed[lenFilled++] = Convert.ToByte(firstByte & 0x0F);
					lenNibblesActual--;
				}
				else
				{
					/* Normal BCD representation */
					lenFilled = packed.Length - (lenNibblesActual = firstByte);
				}

				if (!deserializer.decompressor.TryRead(packed, lenFilled, lenNibblesActual)) return null; // only with data
				readElementValue.container.SetValue(readElementValue.elementIndex, packed);

				firstByteRead = false;

				return readElementValue.nextState;
			}

			internal override bool InProgress() => firstByteRead;
		}

		#endregion primitive value processing states

		#region composite value (structure) processing states

		/// <summary>
		/// Fills a structure without sub-structures column by column: remote column i goes to field
		/// i through readFieldValue, which returns here after each value. Remote columns beyond the
		/// local field count are skipped, and local fields beyond the remote columns are left
		/// unchanged. When all columns are done, fieldIndex returns to 0 and control passes to
		/// nextState.
		/// </summary>
		internal class ReadFlatStructure : ProcessingState
		{
			private readonly ReadElementValue<RfcFieldMetadata> readFieldValue;
			private readonly ProcessingState nextState;

			private IRfcStructure strct;
			private CbMetadata metadata;
			private SkipElementValue skipElementValues;

			private int fieldIndex;


			internal ReadFlatStructure(CbRfcDeserializer deserializer, ProcessingState nextState, IRfcStructure strct, CbMetadata metadata) : base(deserializer)
			{
				this.nextState = nextState;
				// readFieldValue's next state is this object, so each finished field comes back to
				// the column loop.
				readFieldValue = new ReadElementValue<RfcFieldMetadata>(deserializer, this);
				Start(strct, metadata);
			}

			internal override CbMetadata GetCbMetadata() => metadata;

			/// <summary>
			/// Points the cached instance at another structure and metadata; fieldIndex is already
			/// 0 after the previous run.
			/// </summary>
			internal void Restart(IRfcStructure strct, CbMetadata metadata)
			{
				readFieldValue.metadataColIndex = readFieldValue.elementIndex = 0;
				Start(strct, metadata);
			}

			private void Start(IRfcStructure strct, CbMetadata metadata)
			{
				readFieldValue.container = (RfcStructure)(this.strct = strct);
				this.metadata = metadata;
			}

			internal override ProcessingState ExecuteAndNext()
			{
				if (fieldIndex < metadata.ColumnCount)
				{
					// Extra remote columns are consumed with SkipElementValue, which also returns
					// here.
					if (fieldIndex >= strct.Metadata.ElementCount)
					{
						(skipElementValues ??= new SkipElementValue(deserializer, fieldIndex, this)).metadataColIndex
							= fieldIndex;
						fieldIndex++;
						return skipElementValues;
					}

					// fieldIndex is advanced before handing over, so the return here moves on to
					// the next column.
					readFieldValue.elementIndex = readFieldValue.metadataColIndex = fieldIndex++;
					return readFieldValue;
				}

				fieldIndex = 0;
				return nextState;
			}
		}

		/// <summary>
		/// Fills a structure with sub-structures by walking its fields depth first while one remote
		/// column index advances across all levels. A field that is itself a structure goes to a
		/// child instance that starts from the current column index; when the child runs out of
		/// fields it copies the index back to its predecessor and resumes it. The outermost
		/// instance moves on to nextState. Example for fields A, S{B, C}, D: A reads column 0, B 1,
		/// C 2, D 3.
		/// </summary>
		internal class ReadNestedStructure : ProcessingState
		{
			private readonly ReadElementValue<RfcFieldMetadata> readFieldValue;

			private readonly ProcessingState nextState;
			/// <summary>
			/// Null for the outermost instance; otherwise the instance to resume when this level's
			/// fields are done.
			/// </summary>
			private readonly ReadNestedStructure predecessor; 

			private IRfcStructure strct;
			private CbMetadata metadata;

			/// <summary>
			/// One child per level, reused for each sub-structure field at that level.
			/// </summary>
			private ReadNestedStructure readNestedStructure;


			internal ReadNestedStructure(CbRfcDeserializer deserializer, ProcessingState nextState, IRfcStructure strct, CbMetadata metadata) : this(deserializer, nextState, strct, metadata, -1, null)
			{
			}

			private ReadNestedStructure(CbRfcDeserializer deserializer, ProcessingState nextState, IRfcStructure strct, CbMetadata metadata,
				int colIndex, ReadNestedStructure predecessor) : base(deserializer)
			{
				this.nextState = nextState;
				this.predecessor = predecessor;
				readFieldValue = new ReadElementValue<RfcFieldMetadata>(deserializer, this);
				Start(strct, metadata, colIndex);
			}


			internal override CbMetadata GetCbMetadata() => metadata;

			internal void Restart(IRfcStructure strct, CbMetadata metadata)
			{
				Start(strct, metadata, -1);
			}

			private void Start(IRfcStructure strct, CbMetadata metadata, int colIndex)
			{
				this.strct = strct;
				this.metadata = metadata;

				readFieldValue.container = (RfcStructure)strct;
				// metadataColIndex holds the last column used and is raised before each leaf
				// field, so the outermost instance starts at -1 and a child starts at its parent's
				// last column.
				readFieldValue.metadataColIndex = colIndex;
				readFieldValue.elementIndex = -1;
			}

			internal override ProcessingState ExecuteAndNext()
			{
				if (++readFieldValue.elementIndex < strct.Metadata.ElementCount)
				{
					if (strct.Metadata[readFieldValue.elementIndex].DataType == RfcDataType.STRUCTURE)
					{
						// The child gets the same metadata and nextState and continues from the
						// column index reached so far.
						IRfcStructure substruct = ((IRfcDataContainer)strct).GetStructure(readFieldValue.elementIndex, /*metadataOnly:*/true);
						if (readNestedStructure == null)
							readNestedStructure =
								new ReadNestedStructure(deserializer, nextState, substruct, metadata,
									readFieldValue.metadataColIndex, this);
						else readNestedStructure.Start(substruct, metadata,
							readFieldValue.metadataColIndex);
						return readNestedStructure;
					}
					else
					{
						// Each leaf field takes the next remote column; readFieldValue then
						// returns to this instance.
						readFieldValue.metadataColIndex++;
						return readFieldValue;
					}
				}

				if (predecessor == null) return nextState;

				// Hands the reached column index back, so the parent's next leaf continues after
				// the sub-structure's columns.
				predecessor.readFieldValue.metadataColIndex = readFieldValue.metadataColIndex;
				return predecessor;
			}
		}

		#endregion composite value (structure) processing states

		#region skipping processing states

		/// <summary>
		/// Consumes one value of remote column metadataColIndex without storing it, following the
		/// per-type formats ReadElementValue reads; strings, XSTRINGs and sub-tables go to their
		/// own skip states. A column index past the metadata consumes nothing. If a skip cannot
		/// finish in the current segment, the rest goes to bytesToSkip, the state marks itself done
		/// and returns null, and its next call returns nextState after ProcessSegment has drained
		/// the bytes.
		/// </summary>
		internal class SkipElementValue : ProcessingState
		{
			internal int metadataColIndex;
			internal readonly ProcessingState nextState;

			private SkipStringValue skipStringValue;
			private SkipSubTable skipSubTable;
			private SkipBytes skipBytes;

			private byte compMode;
			private ushort dataLen;

			private bool compModeRead;
			private bool dataLenRead;
			/// <summary>
			/// Set when the value was processed but bytes remained to be skipped; the next call
			/// only returns nextState.
			/// </summary>
			private bool done;


			internal SkipElementValue(CbRfcDeserializer deserializer, int metadataColIndex, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
				this.metadataColIndex = metadataColIndex;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108

			/// <summary>
			/// Lets SkipFieldsOrColumns preset the column's mode so no mode byte is read per value.
			/// </summary>
			internal byte CompMode { set { compMode = value; compModeRead = true; } }

			internal override ProcessingState ExecuteAndNext()
			{
				if (done)
				{
					done = compModeRead = false;
					return nextState;
				}

				CbMetadata metadata = GetCbMetadata();

				if (metadataColIndex >= metadata.ColumnCount) return nextState;

				if (!EnsureByte(ref compModeRead, ref compMode)) return null;

				ProcessingState nextProcessingState = nextState;

				// Mode 'I' carries no data, so nothing beyond the mode byte is consumed.
				if (compMode != (byte)'I')
				{
					CbRfcUtils.CbRfcType cbRfcType = metadata[metadataColIndex].Type;

					switch (cbRfcType)
					{
						case CbRfcUtils.CbRfcType.INT1:
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(1);
							break;
						case CbRfcUtils.CbRfcType.INT2:
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(2);
							break;
						case CbRfcUtils.CbRfcType.INT4:
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(4);
							break;
						case CbRfcUtils.CbRfcType.INT8:
						case CbRfcUtils.CbRfcType.UTCLONG:
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(8);
							break;
						case CbRfcUtils.CbRfcType.CHAR1:
						case CbRfcUtils.CbRfcType.CHAR2:
						{
							if (compMode == (byte)'S')
							{
								nextProcessingState = skipStringValue 
									?? (skipStringValue = new SkipStringValue(deserializer, nextState));
							}
							else if (compMode == (byte)'C')
							{
								// dataLenRead keeps a resumed call from reading the length word
								// twice.
								if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(dataLen & ~0x8000); // clear "UTF-8" bit
							}
							else
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(metadata[metadataColIndex].Length);
							}
							break;
						}
						case CbRfcUtils.CbRfcType.DATE1:
						case CbRfcUtils.CbRfcType.DATE2:
						{
							if (compMode == (byte)'C')
							{
								if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(dataLen & ~0x8000); // clear "UTF-8" bit
							}
							else if (compMode == (byte)'O' || compMode == (byte)'N')
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(metadata[metadataColIndex].Length);
							}
							else if (compMode == (byte)'M')
							{
								int byteLen = metadata[metadataColIndex].Length / deserializer.connection.control.pcs;
								// Nibble-packed digits: e.g. a length of 16 with pcs 2 gives 8
								// digits in 4 bytes, and 7 digits would also take 4.
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes((byteLen >> 1) + (byteLen & 1));
							}
							else throw new RfcInvalidStateException(
								$"cannot handle compression mode 0x{compMode.ToString("X")} in connection with DATE");

							break;
						}
						case CbRfcUtils.CbRfcType.TIME1:
						case CbRfcUtils.CbRfcType.TIME2:
						{
							if (compMode == (byte)'C')
							{
								if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(dataLen & ~0x8000); // clear "UTF-8" bit
							}
							else if (compMode == (byte)'O' || compMode == (byte)'N')
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(metadata[metadataColIndex].Length);
							}
							else if (compMode == (byte)'H')
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(8);
							}
							else throw new RfcInvalidStateException(
								$"cannot handle compression mode 0x{compMode.ToString("X")} in connection with TIME");

							break;
						}
						case CbRfcUtils.CbRfcType.NUM1:
						case CbRfcUtils.CbRfcType.NUM2:
						{
							int len;

							if (compMode == (byte)'G')
							{
								// Mode 'G' sends the digit count; if it is not yet buffered,
								// compModeRead keeps the mode and the next call retries here.
								if (!deserializer.decompressor.TryRead(out var digitCount)) return null;
								len = Convert.ToInt32(digitCount);
							}
							else
							{
								len = metadata[metadataColIndex].Length;
								if (deserializer.connection.control.pcs > 1) len >>= 1;
							}

							// 'O' sends characters, two bytes each when control.pcs exceeds 1;
							// every other mode is skipped at two digits per byte, e.g. 5 digits
							// take 3 bytes.
							if (compMode == (byte)'O')
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(
									deserializer.connection.control.pcs > 1 ? len << 1 : len);
							}
							else // 'C' or 'N'
							{
								deserializer.bytesToSkip = deserializer.decompressor.SkipBytes((len >> 1) + (len & 1));
							}
							
							break;
						}
						case CbRfcUtils.CbRfcType.BIN_FLOAT64: // ABAP FLOAT
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(8);
							break;
						case CbRfcUtils.CbRfcType.PBCD:
						{
							if (compMode != (byte)'B')
								throw new RfcInvalidStateException(
									$"unexpected mode {compMode} when deserializing/skipping PBCD");

							// retrieve PBCD value's byte length:

							if (!deserializer.decompressor.TryRead(out var firstByte)) return null;

							// The first byte gives the bytes to skip: 0x3C skips 2 (upper nibble
							// less the sign byte already read), 0x05 skips 5.
							if ((firstByte & 0xF0) != 0)
							{
								// First byte contains a sign in it's lower nibble (upper nibble must be 0).
								firstByte = Convert.ToByte((firstByte >> 4) - 1);
							}

							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(firstByte);

							break;
						}
						case CbRfcUtils.CbRfcType.DEC_FLOAT64:
						case CbRfcUtils.CbRfcType.DEC_FLOAT128:
						{
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(metadata[metadataColIndex].Length);
							break;
						}
						case CbRfcUtils.CbRfcType.RAW:
						{
							if (compMode != (byte)'L')
								throw new RfcInvalidStateException(
									$"unexpected mode {compMode} when deserializing/skipping RAW");
							if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
							deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(dataLen);
							break;
						}
						case CbRfcUtils.CbRfcType.STRING:
						{
							nextProcessingState = skipStringValue ?? (skipStringValue = new SkipStringValue(deserializer, nextState));
							break;
						}
						case CbRfcUtils.CbRfcType.XSTRING:
						{
							nextProcessingState = skipBytes ?? (skipBytes = new SkipBytes(deserializer, nextState));
							break;
						}
						case CbRfcUtils.CbRfcType.TABLE:
						{
							nextProcessingState = skipSubTable ?? (skipSubTable = new SkipSubTable(deserializer, nextState));
							break;
						}
						default: throw new RfcInvalidStateException(
							$"cannot skip CbRfcType 0x{metadata[metadataColIndex].Type.ToString("X")}");
					}
				}

				// Flags are cleared before the done check, so after a drained skip the next call
				// goes straight to nextState.
				compModeRead = dataLenRead = false;

				if (deserializer.bytesToSkip > 0)
				{
					done = true;
					return null;
				}
				else return nextProcessingState;
			}

			internal override bool InProgress() => compModeRead;
		}

		/// <summary>
		/// Consumes a block-structured string in the format ReadStringValue reads: the first length
		/// word's flags decide whether a 16-bit character count (or 0xFFFF plus 4 more bytes)
		/// follows, and blocks are skipped until the last one. Later length words carry 0x8000 as
		/// the last-block mark.
		/// </summary>
		internal class SkipStringValue : ProcessingState
		{
			private readonly ProcessingState nextState;

			private ushort dataLen;
			private ushort strLenUInt16;

			private bool dataLenRead;
			/// <summary>
			/// Set once the first block's header is processed, also when no count was sent.
			/// </summary>
			private bool strLenRead;
			private bool lastBlock;
			private bool done;


			internal SkipStringValue(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108
			
			internal override ProcessingState ExecuteAndNext()
			{
				if (done)
				{
					done = false;
					return nextState;
				}

				if (!dataLenRead) // skipping each block's data length...
				{
					if (!EnsureUInt16(ref dataLenRead, ref dataLen)) return null;
					if (strLenRead) // ...or the last block's (non-flagged) length
					{
						lastBlock = (dataLen & 0x8000) != 0;
						if (lastBlock) dataLen ^= 0x8000;  // clear bit
					}
				}

				if (dataLen > 0)
				{
					if (!strLenRead) // starting
					{
						bool sentAsUtf8 = (dataLen & 0x8000) != 0;
						lastBlock = (dataLen & 0x4000) != 0;

						if (sentAsUtf8 || !lastBlock)
						{
							if (!EnsureUInt16(ref strLenRead, ref strLenUInt16)) return null;

							if (strLenUInt16 == 0xFFFF) // larger values
							{
								dataLen &= 0x3FFF;  // clear bits
								// The 32-bit count is not needed, so its 4 bytes are skipped;
								// strLenRead is already set, so a resumed call continues with the
								// block data.
								if ((deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(4)) > 0) return null;
							}
						}
						else strLenRead = true;

						dataLen &= 0x3FFF;  // clear bits
					}

					// Bytes of this block not yet received go to bytesToSkip.
					deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(Math.Min(dataLen, (ushort)65535));

					if (lastBlock) dataLen = 0; // ends string processing as below
					else
					{
						dataLenRead = false;
						// The next block's length word is read only after pending bytes are
						// drained; otherwise null waits for the next segment.
						if (deserializer.bytesToSkip <= 0) return this; // next string block
						else return null;
					}
				}

				strLenRead = dataLenRead = false;

				if (deserializer.bytesToSkip > 0)
				{
					done = true;
					return null;
				}
				else return nextState;
			}

			internal override bool InProgress() => dataLenRead;
		}
		
		/// <summary>
		/// Consumes an XSTRING: a 16-bit length, or 0xFFFF and a 32-bit length, then that many
		/// bytes, with the same done handshake as SkipElementValue when the bytes run past the
		/// segment.
		/// </summary>
		internal class SkipBytes : ProcessingState
		{
			private readonly ProcessingState nextState;

			private ushort ushortDataLen;
			private bool ushortDataLenRead;
			private bool done;


			internal SkipBytes(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108
			
			internal override ProcessingState ExecuteAndNext()
			{
				if (done)
				{
					done = false;
					return nextState;
				}

				if (!EnsureUInt16(ref ushortDataLenRead, ref ushortDataLen)) return null;

				int len;
				if (ushortDataLen == 0xFFFF)
				{
					// Retried on the next call if short, since ushortDataLenRead stays set.
					if (!deserializer.decompressor.TryReadInt32(out len, deserializer.connection.control.conv_int)) return null;
					if (len < 0)
						throw new RfcInvalidStateException($"illegal XSTRING length: {len}");
				}
				else len = ushortDataLen;

				ushortDataLenRead = false;

				if ((deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(len)) > 0)
				{
					done = true;
					return null;
				}
				else return nextState;
			}
		}

		/// <summary>
		/// Consumes one name: a length byte, or 255 and a 16-bit length, then the name bytes;
		/// ReadMetadata uses it for type and column names and gets control back.
		/// </summary>
		internal class SkipMetadataName : ProcessingState
		{
			private readonly ProcessingState nextState;

			private byte firstLenByte;
			private ushort nameLength;

			private bool firstLenByteRead;
			private bool nameLengthRead;
			private bool done;


			internal SkipMetadataName(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108
			
			internal override ProcessingState ExecuteAndNext()
			{
				if (done)
				{
					done = false;
					return nextState;
				}

				if (!EnsureByte(ref firstLenByteRead, ref firstLenByte)) return null;

				if (firstLenByte == 255)
				{
					if (!EnsureUInt16(ref nameLengthRead, ref nameLength)) return null;
				}
				else
				{
					nameLength = firstLenByte;
					nameLengthRead = true;
				}

				firstLenByteRead = nameLengthRead = false;

				if ((deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(nameLength)) > 0)
				{
					done = true;
					return null;
				}
				else return nextState;
			}
		}

		/// <summary>
		/// Consumes a 16-bit column count and then that many names, each with a one-byte length or
		/// 255 and a 16-bit length. columnCount is decremented in place, so a resumed call
		/// continues with the next name.
		/// </summary>
		internal class SkipColumnNames : ProcessingState
		{
			private readonly ProcessingState nextState;

			private ushort columnCount;
			/// <summary>
			/// A value of 255 between calls means the 16-bit length is still to be read.
			/// </summary>
			private ushort nameLen;

			private bool columnCountRead;


			internal SkipColumnNames(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108

			internal override ProcessingState ExecuteAndNext()
			{
				if (!EnsureUInt16(ref columnCountRead, ref columnCount)) return null;

				while (columnCount > 0)
				{
					// A fresh flag on each pass; a pending long length is tracked through nameLen
					// instead.
					bool lenRead = false;

					if (nameLen == 255)
					{
						if (!EnsureUInt16(ref lenRead, ref nameLen))
						{
							// The failed read has written its out value into nameLen, so 255 is
							// restored to keep the long-length marker.
							nameLen = 255;
							return null;
						}
					}
					else
					{
						byte b1 = 0;
						if (!EnsureByte(ref lenRead, ref b1)) return null;
						// 255 loops back to read the 16-bit length in the branch above.
						if ((nameLen = b1) == 255) continue;
					}

					deserializer.bytesToSkip = deserializer.Decompressor.SkipBytes(nameLen);

					columnCount--;
					// Reset so the next name starts with a length byte, even while a skip is still
					// pending.
					nameLen = 0;
					if (deserializer.bytesToSkip > 0) return null;
				}

				columnCountRead = false;
				return nextState;
			}
		}

		#endregion skipping processing states

		#region composite (sub-)table processing states

		/// <summary>
		/// Fills a table column by column: after appending rowCount rows it reads a mode byte per
		/// remote column and decodes that column for all rows, value by value through
		/// readFieldValue or from a bit-packed form. Per-value decoding is driven here through
		/// processingState instead of the outer loop, so this object holds the position inside a
		/// column that spans segments. Columns beyond the local line type go to
		/// SkipFieldsOrColumns; nested line types use fieldPath to find each field's structure in a
		/// row.
		/// </summary>
		internal class ReadTable : ProcessingState
		{
			private readonly ProcessingState nextState;
			private readonly ReadElementValue<RfcFieldMetadata> readFieldValue;

			private IRfcTable table;
			/// <summary>
			/// The step running for the current value: readFieldValue or a helper it handed off to;
			/// getting this object back means the value is complete.
			/// </summary>
			private ProcessingState processingState;

			/// <summary>
			/// Non-null only for line types with sub-structures; it tracks which nested field the
			/// current column maps to.
			/// </summary>
			private CbRfcUtils.FieldPath fieldPath;
			/// <summary>
			/// False between tables; true once rows are appended, so a resumed call does not clear
			/// the table again.
			/// </summary>
			private bool deserializing;

			/// <summary>
			/// Number of local columns after flattening sub-structures.
			/// </summary>
			private uint colCount;
			private int colIndex;
			private int rowIndex;

			private byte compMode;
			private byte compMode2;
			/// <summary>
			/// Base value, bit width and distinct-value count of the packed forms, kept across
			/// resumed calls.
			/// </summary>
			private long minValue;
			private byte valuesCount;
			private byte bitCount;

			private bool compModeRead;
			private bool compMode2Read;
			private bool valuesCountRead;
			private bool minValueRead;
			private bool bitCountRead;

			private CbRfcUtils.BitExtractorLong bitExtractorLong; // used for integer, date and time values
			private CbRfcUtils.BitExtractorByte bitExtractorByte; // used for value indexes
			/// <summary>
			/// Distinct values of a 'V' column, picked per row by the index bits that follow.
			/// </summary>
			private List<object> values;


			internal ReadTable(CbRfcDeserializer deserializer, ProcessingState nextState, IRfcTable table) : base(deserializer)
			{
				this.nextState = nextState;
				this.table = table;
				this.processingState = 
						readFieldValue = new ReadElementValue<RfcFieldMetadata>(deserializer, this);
				readFieldValue.container = (RfcTable)table;
			}

			/// <summary>
			/// Swaps the target table for reuse; the field reader's container follows it.
			/// </summary>
			internal IRfcTable Table { set { readFieldValue.container = (RfcTable)(table = value); } }

			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!deserializing)
				{
					// Existing rows are dropped before the received rows are appended.
					table.Clear();

					int rowCount = Convert.ToInt32(GetCbMetadata().rowCount);
					// With no rows the stream holds no column data for this table, so no mode
					// bytes are read.
					if (rowCount == 0) return nextState;

					table.Append(rowCount);
					colCount = CbRfcUtils.FlatStructureColumnCount(table.Metadata.LineType);
					colIndex = 0;

					if (table.Metadata.LineType.HasSubStructures())
						fieldPath = new CbRfcUtils.FieldPath(table.Metadata.LineType);

					deserializing = true;
				}

				return DeserializeTable();
			}

			private ProcessingState DeserializeTable()
			{
				int remoteColCount = GetCbMetadata().ColumnCount;

				while (colIndex < remoteColCount)
				{
					// Once a remote column has no local counterpart, it and all following columns
					// go to SkipFieldsOrColumns, which continues with nextState, so this table's
					// progress is reset first.
					if (colIndex >= colCount) // reduced column set might not be supported locally...
					{
						ProcessingState nextProcessingState =
							new SkipFieldsOrColumns(deserializer, /*startColIndex:*/colIndex, nextState);

						compModeRead = deserializing = false;
						fieldPath = null;

						return nextProcessingState;
					}

					if (!EnsureByte(ref compModeRead, ref compMode)) return null;

					// 'I' columns carry no data and keep their initial values.
					if (compMode != (byte)'I')
					{
						bool rc;

						switch (compMode)
						{
							case (byte)'V': rc = DeserializeValueCompressedTableColumn(); break;
							case (byte)'2': rc = DeserializeIntCompressedTableColumn(); break;
							case (byte)'J': rc = DeserializeDateCompressedTableColumn(); break;
							case (byte)'H': rc = DeserializeTimeCompressedTableColumn(); break;
							default:
								// Any other mode is a per-value mode applied to each row.
								rc = fieldPath == null ? DeserializeFlatTableColumn() : DeserializeNestedTableColumn();
								break;
						}

						// The helper keeps its row position and compModeRead stays set, so the
						// next call re-enters the same column without reading the mode again.
						if (!rc) return null;
					}

					colIndex++;
					// The field path moves in step with the remote column index.
					if (fieldPath != null) fieldPath.Next();
					compModeRead = false;
				}

				deserializing = false;
				fieldPath = null;

				return nextState;
			}

			private bool DeserializeFlatTableColumn()
			{
				// In a flat table the local field index and the remote column index are the same.
				readFieldValue.elementIndex = readFieldValue.metadataColIndex = colIndex;

				while (rowIndex < table.RowCount)
				{
					// Presets the column's mode for each row, so ReadElementValue reads no mode
					// byte per value.
					readFieldValue.CompMode = compMode;
					// Values go into the table's current row, so the row cursor is set before each
					// step.
					table.CurrentIndex = rowIndex;
					ProcessingState nextProcessingState = processingState.ExecuteAndNext();
					// null ends this call with processingState and rowIndex kept; getting this
					// object back means the row's value is complete.
					if (nextProcessingState == null) return false;
					else if ((processingState = nextProcessingState) == this)
					{
						processingState = readFieldValue;
						rowIndex++;
					}
				}

				rowIndex = 0;

				return true;
			}

			private bool DeserializeNestedTableColumn()
			{
				// The local field index comes from fieldPath; the remote column index stays
				// colIndex.
				readFieldValue.elementIndex = fieldPath.GetElementIndex();
				readFieldValue.metadataColIndex = colIndex;
				// The nested field lives in a structure inside the row, located anew for every
				// row.
				readFieldValue.container = (RfcStructure)fieldPath.LocateStructure(table[rowIndex]);

				while (true)
				{
					readFieldValue.CompMode = compMode;
					ProcessingState nextProcessingState = processingState.ExecuteAndNext();
					if (nextProcessingState == null) return false;
					else if ((processingState = nextProcessingState) == this)
					{
						processingState = readFieldValue;
						if (++rowIndex >= table.RowCount) break;
						readFieldValue.container = (RfcStructure)fieldPath.LocateStructure(table[rowIndex]);
					}
				}

				rowIndex = 0;

				return true;
			}

			private bool DeserializeValueCompressedTableColumn()
			{
				// Header of a 'V' column: the number of distinct values, then a second mode saying
				// how those values are encoded.
				if (!valuesCountRead) // start as awaiting first column
				{
					if (!EnsureByte(ref valuesCountRead, ref valuesCount)) return false;

					readFieldValue.elementIndex = fieldPath == null ? colIndex : fieldPath.GetElementIndex();
					readFieldValue.metadataColIndex = colIndex;
					// Row 0 serves as a scratch cell for decoding the distinct values one by one,
					// before the index bits overwrite every row.
					readFieldValue.Reset();
					table.CurrentIndex = 0;

					if (fieldPath != null)
						readFieldValue.container = (RfcStructure)fieldPath.LocateStructure(table[0]);
				}

				if (!EnsureByte(ref compMode2Read, ref compMode2)) return false;

				if (valuesCount > 0)
				{
					if (values == null) values = new List<object>();

					switch (GetCbMetadata()[colIndex].Type)
					{
						case CbRfcUtils.CbRfcType.INT1:
						case CbRfcUtils.CbRfcType.INT2:
						case CbRfcUtils.CbRfcType.INT4:
						case CbRfcUtils.CbRfcType.INT8:
						{
							// Integers are sent as offsets from a base: e.g. base 100 with offsets
							// 0, 5, 7 gives 100, 105, 107.
							if (compMode2 == '2')
							{
								if (!InitDeserializeIntDecompression()) return false;
								while (valuesCount > 0)
								{
									if (!bitExtractorLong.TryFetchNext(out long val)) return false;
									values.Add(val + minValue);
									valuesCount--;
								}
							}

							break;
						}
						case CbRfcUtils.CbRfcType.DATE1:
						case CbRfcUtils.CbRfcType.DATE2:
						{
							if (compMode2 == 'J')
							{
								if (!InitDeserializeIntDecompression()) return false;
								// The base is narrowed to a short and passed with each offset to
								// LongToDate.
								short intDate = Convert.ToInt16(minValue);
								while (valuesCount > 0)
								{
									if (!bitExtractorLong.TryFetchNext(out long val)) return false;
									values.Add(CbRfcUtils.LongToDate(val, intDate));
									valuesCount--;
								}
							}

							break;
						}
						case CbRfcUtils.CbRfcType.TIME1:
						case CbRfcUtils.CbRfcType.TIME2:
						{
							if (compMode2 == 'H')
							{
								// Times use a fixed width of 17 bits each, with no base or width
								// byte.
								bitExtractorLong ??= new CbRfcUtils.BitExtractorLong(deserializer, 17);
								while (valuesCount > 0)
								{
									if (!bitExtractorLong.TryFetchNext(out long val)) return false;
									values.Add(CbRfcUtils.LongToTime((ulong)val));
									valuesCount--;
								}
							}

							break;
						}
					}
					
					// Clears the packed-value state; after a packed form valuesCount is 0, so the
					// loop below is skipped.
					minValueRead = bitCountRead = false;
					bitExtractorLong =  null;

					// For any other second mode each distinct value is read into the scratch cell
					// and copied into values.
					while (valuesCount > 0)
					{
						readFieldValue.CompMode = compMode2;
						do
						{
							ProcessingState nextProcessingState = processingState.ExecuteAndNext();
							if (nextProcessingState == null) return false;
							processingState = nextProcessingState;
						} while (processingState != this);

						processingState = readFieldValue;
						// Reading back from the container collects the decoded value before the
						// row is overwritten.
						values.Add(readFieldValue.container.GetValue(readFieldValue.elementIndex));
						valuesCount--;
					}
				}

				if (values != null && values.Count > 0)
				{
					// Each row's index takes a bit width derived from the number of distinct
					// values.
					bitExtractorByte ??= new CbRfcUtils.BitExtractorByte(deserializer,
						CbRfcUtils.ValuesCountToBitCount(values.Count));

					while (true)
					{
						if (!bitExtractorByte.TryFetchNext(out byte ix)) return false;
						if (fieldPath == null)
							table.SetValue(colIndex, values[Convert.ToInt32(ix)]);
						else
							((RfcStructure)fieldPath.LocateStructure(table.CurrentRow)).
								SetValue(
									readFieldValue.elementIndex, 
									values[Convert.ToInt32(ix)]);

						// table.CurrentIndex is the row cursor, so a resumed call continues at the
						// row it stopped on.
						if (table.CurrentIndex + 1 >= table.RowCount) break;
						table.CurrentIndex++;
					}

					// values is emptied for the next 'V' column only after all rows are set.
					values.Clear();
					bitExtractorByte = null;
				}

				// Clearing both flags lets the next 'V' column read its own header.
				valuesCountRead = compMode2Read = false;

				return true;
			}

			/// <summary>
			/// Reads the base value, sized by the column's integer type, then the bit width;
			/// minValueRead keeps a resumed call from reading the base again. The extractor is
			/// created once per column and cleared by the caller when the column is done.
			/// </summary>
			private bool InitDeserializeIntDecompression()
			{
				if (!minValueRead)
				{
					switch (GetCbMetadata()[colIndex].Type)
					{
						case CbRfcUtils.CbRfcType.INT1:
						{
							if (!deserializer.decompressor.TryRead(out byte val1)) return false;
							minValue = val1;
							break;
						}
						case CbRfcUtils.CbRfcType.INT2:
						case CbRfcUtils.CbRfcType.UTCTIME:
						case CbRfcUtils.CbRfcType.UTCLONG:
						{
							if (!deserializer.decompressor.TryReadInt16(out short val2, deserializer.Connection.control.conv_int)) return false;
							minValue = val2;
							break;
						}
						case CbRfcUtils.CbRfcType.INT4:
						{
							if (!deserializer.decompressor.TryReadInt32(out int val4, deserializer.Connection.control.conv_int)) return false;
							minValue = val4;
							break;
						}
						case CbRfcUtils.CbRfcType.INT8:
						{
							if (!deserializer.decompressor.TryReadInt64(out minValue, deserializer.Connection.control.conv_int)) return false;
							break;
						}
						default:
							throw new RfcInvalidStateException(
								$"invalid CbRfcType {GetCbMetadata()[colIndex].Type} when deserializing integer-compressed table column");
					}

					minValueRead = true;
				}

				if (!EnsureByte(ref bitCountRead, ref bitCount)) return false;

				bitExtractorLong ??= new CbRfcUtils.BitExtractorLong(deserializer, bitCount);

				return true;
			}

			private bool DeserializeIntCompressedTableColumn()
			{
				if (!InitDeserializeIntDecompression()) return false;
				int col = fieldPath == null ? colIndex : fieldPath.GetElementIndex();
				// Each row gets the base plus its packed offset; rowIndex survives a null return.
				while (rowIndex < table.RowCount)
				{
					table.CurrentIndex = rowIndex;
					if (!bitExtractorLong.TryFetchNext(out long ix)) return false;
					if (fieldPath == null)
						table.SetValue(colIndex, minValue + ix);
					else
						((RfcStructure) fieldPath.LocateStructure(table.CurrentRow)).SetValue(col, minValue + ix);
					rowIndex++;
				}

				// Reset so the next packed column reads its own base and width.
				minValueRead = bitCountRead = false;
				bitExtractorLong = null;
				rowIndex = 0;

				return true;
			}

			private bool DeserializeDateCompressedTableColumn()
			{
				// Base and width are read as for the integer form.
				if (!InitDeserializeIntDecompression()) return false;
				int col = fieldPath == null ? colIndex : fieldPath.GetElementIndex();
				short intDate = Convert.ToInt16(minValue);
				while (rowIndex < table.RowCount)
				{
					table.CurrentIndex = rowIndex;
					if (!bitExtractorLong.TryFetchNext(out long val)) return false;
					if (fieldPath == null)
						table.SetValue(colIndex, CbRfcUtils.LongToDate(val, intDate));
					else
						((RfcStructure) fieldPath.LocateStructure(table.CurrentRow)).
							SetValue(col, CbRfcUtils.LongToDate(val, intDate));
					rowIndex++;
				}

				minValueRead = bitCountRead = false;
				bitExtractorLong = null;
				rowIndex = 0;

				return true;
			}

			private bool DeserializeTimeCompressedTableColumn()
			{
				int col = fieldPath == null ? colIndex : fieldPath.GetElementIndex();
				// Time columns have no base value or width byte; each row is 17 packed bits.
				bitExtractorLong ??= new CbRfcUtils.BitExtractorLong(deserializer, 17);

				while (rowIndex < table.RowCount)
				{
					table.CurrentIndex = rowIndex;
					if (!bitExtractorLong.TryFetchNext(out long val)) return false;
					if (fieldPath == null)
						table.SetValue(colIndex, CbRfcUtils.LongToTime((ulong)val));
					else
						((RfcStructure) fieldPath.LocateStructure(table.CurrentRow)).
							SetValue(col, CbRfcUtils.LongToTime((ulong)val));
					rowIndex++;
				}

				bitExtractorLong = null;
				rowIndex = 0;

				return true;
			}
		}

		/// <summary>
		/// Consumes the data of remote columns from startColIndex onward over rowCount rows, in the
		/// column formats ReadTable reads, without storing anything. It serves unknown parameters,
		/// sub-tables being skipped, and table columns with no local counterpart. Packed forms are
		/// skipped by computing their byte sizes; per-value forms go through skipValue, whose next
		/// state is this object. colIndex returns to startColIndex at the end so the instance can
		/// run again.
		/// </summary>
		internal class SkipFieldsOrColumns : ProcessingState
		{
			private readonly ProcessingState nextState;

			private readonly int startColIndex;
			private ProcessingState processingState;
			private readonly SkipElementValue skipValue;
			private int colIndex;
			private int rowIndex;

			private byte compMode;
			private byte compMode2;
			private byte valuesCount;
			private byte valuesRead;
			private byte bitCount;

			private bool compModeRead;
			private bool compMode2Read;
			private bool valuesCountRead;
			private bool minValueRead;
			private bool bitCountRead;


			internal SkipFieldsOrColumns(CbRfcDeserializer deserializer, int startColIndex, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;

				colIndex = this.startColIndex = startColIndex;
				// The column index -1 is replaced before each use.
				processingState = skipValue = new SkipElementValue(deserializer, /*colIndex:*/-1, /*nextState:*/ this);
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => nextState.GetCbMetadata();
#pragma warning restore 108

			internal override ProcessingState ExecuteAndNext()
			{
				// With no rows no column data is sent, which matches ReadTable's handling of empty
				// tables.
				if (GetCbMetadata().rowCount > 0)
				{
					int remoteColCount = GetCbMetadata().ColumnCount;

					while (colIndex < remoteColCount)
					{
						if (!EnsureByte(ref compModeRead, ref compMode)) return null;

						if (compMode != (byte)'I') // there *are* values after all
						{
							bool madeItToNext;

							switch (compMode)
							{
								case (byte)'V':
									madeItToNext = SkipValueCompressedTableColumn();
									break;
								// '2' and 'J' share one layout: base value, bit width and packed
								// offsets.
								case (byte)'2':
								case (byte)'J':
									madeItToNext = SkipIntCompressedTableColumn();
									break;
								case (byte)'H':
									// 17 bits per time value
									deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(
										CbRfcUtils.BitExtractorLong.
											BytesCountForBits(Convert.ToInt32(17L * GetCbMetadata().rowCount)));
									madeItToNext = true;
									break;
								default: madeItToNext = SkipColumn();
									break;
							}

							if (!madeItToNext) return null;
						}

						// The column counts as done before a pending skip returns null, so the
						// next call starts at the next column.
						colIndex++;
						compModeRead = false;

						if (deserializer.bytesToSkip > 0) return null;
					}

					colIndex = startColIndex;
				}

				return nextState;
			}

			private bool SkipValueCompressedTableColumn()
			{
				if (!valuesCountRead)
				{
					if (!EnsureByte(ref valuesCountRead, ref valuesCount)) return false;
					valuesRead = 0;
				}

				if (!EnsureByte(ref compMode2Read, ref compMode2)) return false;

				int fixedLength = 0;

				switch (compMode2)
				{
					case (byte)'2':
					case (byte)'J':
						if (!InitSkipIntCompressedTableColumn()) return false;
						minValueRead = bitCountRead = false;
						// Distinct values are packed at bitCount bits each, e.g. 3 bits for 5
						// values make 15 bits.
						fixedLength = CbRfcUtils.BitExtractorLong.BytesCountForBits(bitCount * valuesCount);
						break;
					case (byte)'H':
						// 0x11 is 17 bits per distinct time value.
						fixedLength = CbRfcUtils.BitExtractorLong.BytesCountForBits(0x11 * valuesCount);
						break;
					default:
					{
						// Otherwise every distinct value is skipped through skipValue with the
						// second mode preset.
						skipValue.metadataColIndex = colIndex;
						while (valuesRead < valuesCount)
						{
							skipValue.CompMode = compMode2;
							ProcessingState nextProcessingState = processingState.ExecuteAndNext();
							if (nextProcessingState == null) return false;
							else if ((processingState = nextProcessingState) == this)
							{
								processingState = skipValue;
								valuesRead++;
							}
						}

						break;
					}
				}

				// The per-row index bits and the packed distinct values are skipped in one call.
				deserializer.bytesToSkip =
					deserializer.decompressor.SkipBytes(
						CbRfcUtils.BitExtractorByte.
							BytesCountForBits(CbRfcUtils.ValuesCountToBitCount(valuesCount) *
							                  GetCbMetadata().rowCount) + fixedLength);
				compMode2Read = valuesCountRead = false;

				return true;
			}

			private bool InitSkipIntCompressedTableColumn()
			{
				// The base value is read only to consume it; its width follows the column type as
				// in ReadTable.
				if (!minValueRead)
				{
					switch (GetCbMetadata()[colIndex].Type)
					{
						case CbRfcUtils.CbRfcType.INT1:
							if (!deserializer.decompressor.TryRead(out _)) return false;
							break;
						case CbRfcUtils.CbRfcType.INT2:
						case CbRfcUtils.CbRfcType.UTCTIME:
						case CbRfcUtils.CbRfcType.UTCLONG:
							if (!deserializer.decompressor.TryReadInt16(out _,
								deserializer.Connection.control.conv_int)) return false;
							break;
						case CbRfcUtils.CbRfcType.INT4:
							if (!deserializer.decompressor.TryReadInt32(out _,
								deserializer.Connection.control.conv_int)) return false;
							break;
						case CbRfcUtils.CbRfcType.INT8:
							if (!deserializer.decompressor.TryReadInt64(out _,
								deserializer.Connection.control.conv_int)) return false;
							break;
						default:
							throw new RfcInvalidStateException(
								$"invalid CbRfcType {GetCbMetadata()[colIndex].Type} when deserializing integer-compressed table column");
					}

					minValueRead = true;
				}

				return EnsureByte(ref bitCountRead, ref bitCount);
			}

			private bool SkipIntCompressedTableColumn()
			{
				if (!InitSkipIntCompressedTableColumn()) return false;

				// A bit width of 0 means no offset bytes follow.
				if (bitCount > 0)
				{
					deserializer.bytesToSkip = deserializer.decompressor.SkipBytes(
						CbRfcUtils.BitExtractorLong.
							BytesCountForBits(Convert.ToInt32(bitCount * GetCbMetadata().rowCount)));
				}

				minValueRead = bitCountRead = false;

				return true;
			}

			private bool SkipColumn()
			{
				skipValue.metadataColIndex = colIndex;
				int rowCount = Convert.ToInt32(GetCbMetadata().rowCount);
				// rowIndex and processingState survive a null return, so skipping resumes at the
				// same row.
				while (rowIndex < rowCount)
				{
					skipValue.CompMode = compMode;
					ProcessingState nextProcessingState = processingState.ExecuteAndNext();
					if (nextProcessingState == null) return false;
					else if ((processingState = nextProcessingState) == this)
					{
						processingState = skipValue;
						rowIndex++;
					}
				}

				rowIndex = 0;

				return true;
			}
		}

		/// <summary>
		/// Reads a table nested in a value: the first call returns ReadMetadata, which reads the
		/// sub-table's own metadata and hands over to readTable, which comes back here; the second
		/// call returns nextState. GetCbMetadata exposes the sub-table's metadata, so readTable
		/// sizes and decodes the rows from it, not from the enclosing table.
		/// </summary>
		internal class ReadSubTable : ProcessingState
		{
			private readonly ProcessingState nextState;
			private readonly ReadMetadata readMetadata;
			private readonly ReadTable readTable;

			private bool subTableRead;


			internal ReadSubTable(CbRfcDeserializer deserializer, IRfcTable table, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;

				readTable = new ReadTable(deserializer, /*nextState:*/this, table);
				readMetadata = new ReadMetadata(deserializer, readTable);
			}

			internal IRfcTable Table { set { readTable.Table = value; } }

			internal override CbMetadata GetCbMetadata() => readMetadata.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (subTableRead)
				{
					subTableRead = false;
					return nextState;
				}

				subTableRead = true;

				// Presetting the mode keeps ReadMetadata from reading a mode byte, so the stream
				// goes straight to the column-count word.
				readMetadata.CompMode = (byte)'K';

				return readMetadata;
			}
		}

		/// <summary>
		/// Same two-call pattern as ReadSubTable, but the sub-table's rows are consumed by
		/// SkipFieldsOrColumns.
		/// </summary>
		internal class SkipSubTable : ProcessingState
		{
			private readonly ProcessingState nextState;
			private readonly ReadMetadata readMetadata;

			private bool subTableSkipped;


			internal SkipSubTable(CbRfcDeserializer deserializer, ProcessingState nextState) : base(deserializer)
			{
				this.nextState = nextState;
				readMetadata =
					new ReadMetadata(deserializer,
						new SkipFieldsOrColumns(deserializer, /*startColIndex:*/0, /*nextState:*/this));
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => readMetadata.GetCbMetadata();
#pragma warning restore 108

			internal override ProcessingState ExecuteAndNext()
			{
				if (subTableSkipped)
				{
					subTableSkipped = false;
					return nextState;
				}

				subTableSkipped = true;
				readMetadata.CompMode = (byte)'K';
				return readMetadata;
			}
		}

		#endregion composite (sub-)table processing states

		#region delta processing states

		/// <summary>
		/// Starts a table delta operation: reads an opcode byte and a 32-bit line number into the
		/// shared deltaLog, clears the metadata and hands over to a ReadMetadata flagged useDelta,
		/// which reads the delta ID and then runs ReadTableDelta.
		/// </summary>
		internal class ReadDeltaTable : ProcessingState
		{
			/// <summary>
			/// Where each delta operation ends; its metadata is also what a rewritten table is read
			/// with.
			/// </summary>
			internal readonly ReadParameterName readParameterName;
			private readonly ReadMetadata readParameterMetadata;

			private bool opcodeRead;
			private bool lineRead;


			internal ReadDeltaTable(CbRfcDeserializer deserializer, ReadParameterName readParameterName) : base(deserializer)
			{
				this.readParameterName = readParameterName;
				readParameterMetadata =
					new ReadMetadata(deserializer, new ReadTableDelta(deserializer, this)) { useDelta = true };
			}

			internal void SetDeltaState(CbRfcUtils.CbRfcTableDeltaState deltaState)
			{
				readParameterMetadata.deltaState = deltaState;
			}

			internal override CbMetadata GetCbMetadata() => readParameterMetadata.GetCbMetadata();

			internal override ProcessingState ExecuteAndNext()
			{
				if (!opcodeRead)
				{
					byte opCode = 0;
					// The byte goes into deltaLog at once, so a resumed call with opcodeRead set
					// does not need the local again.
					if (!EnsureByte(ref opcodeRead, ref opCode)) return null;
					deserializer.deltaLog.opcode = opCode;
				}

				if (!EnsureInt32(ref lineRead, ref deserializer.deltaLog.line)) return null;

				// Each operation starts with an empty column list and a delta ID of 0.
				GetCbMetadata().Reset();
				opcodeRead = lineRead = false;

				return readParameterMetadata;
			}
		}

		internal class ReadTableDelta : ProcessingState
		{
			private readonly ReadDeltaTable readDeltaTable;

			private ReadFlatStructure readFlatStructure;
			private ReadNestedStructure readNestedStructure;


			internal ReadTableDelta(CbRfcDeserializer deserializer, ReadDeltaTable readDeltaTable) : base(deserializer)
			{
				this.readDeltaTable = readDeltaTable;
			}

#pragma warning disable 108
			internal override CbMetadata GetCbMetadata() => readDeltaTable.GetCbMetadata();
#pragma warning restore 108

			internal override ProcessingState ExecuteAndNext()
			{
				CbMetadata tableMetadata = GetCbMetadata();

				deserializer.deltaLog.objectId = tableMetadata.deltaId;

				// A delta ID of 0 means none was sent and is rejected.
				if (deserializer.deltaLog.objectId == 0)
				{
					throw new RfcInvalidStateException(
						$"no object (delta) ID when deserializing TABLES parameter of function {deserializer.function.Metadata.Name}");
				}

				RfcTable dmTable = deserializer.connection.GetDMTable(deserializer.deltaLog.objectId);

				if (dmTable == null)
				{
					throw new RfcInvalidStateException(
						$"table with object (delta) ID {deserializer.deltaLog.objectId} not found when deserializing TABLES parameter of function {deserializer.function.Metadata.Name}");
				}

				switch (deserializer.deltaLog.opcode)
				{
					case 10: // rewrite table
						// ReadTable takes its metadata from its next state, ReadParameterName, so
						// the delta metadata is copied there before the full table is read.
						readDeltaTable.readParameterName.GetCbMetadata().CopyFrom(tableMetadata);
						return new ReadTable(deserializer, readDeltaTable.readParameterName, dmTable);
					case 4: // append line
						dmTable.Append();
						return DeserializeTableRow(dmTable);
					case 5: // delete line
						dmTable.Delete(deserializer.deltaLog.line - 1);
						return readDeltaTable.readParameterName;
					case 6: // insert line
						dmTable.CurrentIndex = deserializer.deltaLog.line - 1;
						dmTable.Insert();
						return DeserializeTableRow(dmTable);
					case 7: // update line
					case 11:
						dmTable.CurrentIndex = deserializer.deltaLog.line - 1;
						return DeserializeTableRow(dmTable);
					case 8: // delete all lines
						dmTable.Clear();
						return readDeltaTable.readParameterName;
					case 12: return readDeltaTable.readParameterName;
				}

				// Opcodes without a case end decoding with an exception.
				throw new RfcInvalidStateException(
					$"Cannot handle opcode 0x{deserializer.deltaLog.opcode.ToString("X")} for table {dmTable.Metadata.Name}");
			}

			/// <summary>
			/// The metadata is the delta block read for this operation.
			/// </summary>
			private ProcessingState DeserializeTableRow(RfcTable table)
			{
				if (table.Metadata.LineType.HasSubStructures())
				{
					if (readNestedStructure == null)
						readNestedStructure = new ReadNestedStructure(deserializer, /*nextState:*/readDeltaTable.readParameterName, table.CurrentRow, GetCbMetadata());
					else
						readNestedStructure.Restart(table.CurrentRow, GetCbMetadata());

					return readNestedStructure;
				}
				else
				{
					if (readFlatStructure == null)
						readFlatStructure = new ReadFlatStructure(deserializer, readDeltaTable.readParameterName, table.CurrentRow, GetCbMetadata());
					else
						readFlatStructure.Restart(table.CurrentRow, GetCbMetadata());

					return readFlatStructure;
				}
			}
		}

		#endregion delta processing states

		/*
		 * additional status not covered by usual metadata:
		 * - rowCount iff metadata describes a table 
		 */
		internal class CbMetadata
		{
			/// <summary>
			/// Object ID of a delta table; stays 0 unless a delta ID was read.
			/// </summary>
			internal ushort deltaId;
			/// <summary>
			/// Row count for tables and 1 for non-tables with columns; ReadTable and
			/// SkipFieldsOrColumns size their work by it.
			/// </summary>
			internal long rowCount;
			private readonly List<ColumnMetadata> colMetadata = new List<ColumnMetadata>();


			internal ColumnMetadata this[int index] => colMetadata[index];

			internal int ColumnCount => colMetadata.Count;


			/// <summary>
			/// Empties the metadata; used for mode 'I', for a fresh column list and at the start of
			/// each delta operation.
			/// </summary>
			internal void Reset()
			{
				colMetadata.Clear();
				deltaId = 0;
				rowCount = 0;
			}

			internal void AddColumnMetadata(CbRfcUtils.CbRfcType type, int length)
			{
				colMetadata.Add(new ColumnMetadata(length, type));
			}

			internal void CopyFrom(CbMetadata metadata)
			{
				Reset();
				deltaId = metadata.deltaId;
				rowCount = metadata.rowCount;
				// ColumnMetadata has only readonly fields, so the instances are shared rather than
				// copied.
				colMetadata.AddRange(metadata.colMetadata);
			}

			internal class ColumnMetadata
			{
				private readonly int length;
				private readonly CbRfcUtils.CbRfcType type;

				internal ColumnMetadata(int length, CbRfcUtils.CbRfcType type)
				{
					this.length = length;
					this.type = type;
				}

				internal int Length => length;

				internal CbRfcUtils.CbRfcType Type => type;
			}
		}

		/// <summary>
		/// Base of all states: ExecuteAndNext consumes input and returns the next state, or null to
		/// wait for more. The Ensure helpers pair each value with a read flag, so a state called
		/// again after null reads only what it still lacks.
		/// </summary>
		internal abstract class ProcessingState
		{
			protected readonly CbRfcDeserializer deserializer;


			internal ProcessingState(CbRfcDeserializer deserializer)
			{
				this.deserializer = deserializer;
			}

			internal abstract CbMetadata GetCbMetadata();

			/*
			 * return:
			 * - the state to continue with
			 * - null if more input is needed
			 */
			internal abstract ProcessingState ExecuteAndNext();

			/// <summary>
			/// States without an override count as mid-value whenever they are current.
			/// </summary>
			internal virtual bool InProgress() => true;

			/// <summary>
			/// Reads the value only while its flag is clear and sets the flag on success; returns
			/// whether the value is available. Callers must clear the flag once the value is used,
			/// or the next value is never read. A failed read still writes the out value into the
			/// referenced field.
			/// </summary>
			protected bool EnsureByte(ref bool flag, ref byte b)
			{
				if (! flag)
				{
					if (! deserializer.decompressor.TryRead(out b)) return false;
					flag = true;
				}

				return true;
			}

			protected bool EnsureUInt16(ref bool flag, ref ushort s)
			{
				if (! flag)
				{
					if (! deserializer.decompressor.TryReadUInt16(out s, deserializer.connection.control.conv_int)) return false;
					flag = true;
				}

				return true;
			}

			protected bool EnsureInt32(ref bool flag, ref int i)
			{
				if (! flag)
				{
					if (! deserializer.decompressor.TryReadInt32(out i, deserializer.connection.control.conv_int)) return false;
					flag = true;
				}

				return true;
			}

			protected bool EnsureUInt32(ref bool flag, ref uint i)
			{
				if (! flag)
				{
					if (! deserializer.decompressor.TryReadUInt32(out i, deserializer.connection.control.conv_int)) return false;
					flag = true;
				}

				return true;
			}

			protected bool EnsureInt64(ref bool flag, ref long l)
			{
				if (! flag)
				{
					if (! deserializer.decompressor.TryReadInt64(out l, deserializer.connection.control.conv_int)) return false;
					flag = true;
				}

				return true;
			}
		}

		#region outer processing states and methods
		
		/*
		 * empty segment at any point of processing must not do harm; see CbRfcSerializer
		 *
		 * don't make this recursive! Outer control structure may contain (and process) multiple serialized parameters.
		 * Recursive chain of serialized values would be ended by *empty segment* only,
		 * which is too late for outer control to process subsequent parameters as they cannot yet be present in buffer.
		 */
		internal void ProcessSegment(RFCID rfcId, byte[] buffer, int length)
		{
			// A length below 1 returns before any header check.
			if (length < 1) return;
			if (rfcId != RFCID.CbRfcSegment && rfcId != RFCID.CbRfcLastSegment)
				throw new RfcInvalidStateException(
					$"illegal RFCID 0x{rfcId.ToString("X")} when processing column-based segment; expecting 0x{RFCID.CbRfcSegment.ToString("X")} or 0x{RFCID.CbRfcLastSegment.ToString("X")}");
			// A segment starts with '^' or '$'; '^' must go with CbRfcSegment and '$' with
			// CbRfcLastSegment.
			if (buffer[0] != (byte) '^' && buffer[0] != (byte) '$')
			{
				throw new RfcInvalidStateException(
					$"invalid first byte 0x{buffer[0].ToString("X")} in column-based segment header");
			}
			if (rfcId == RFCID.CbRfcSegment && buffer[0] != (byte) '^')
				throw new RfcInvalidStateException(
					$"first byte of container 0x{rfcId.ToString("X")} is 0x{buffer[0].ToString("X")}, but should be 0x{((byte) '^').ToString("X")}");
			if (rfcId == RFCID.CbRfcLastSegment && buffer[0] != (byte) '$')
				throw new RfcInvalidStateException(
					$"first byte of container 0x{rfcId.ToString("X")} is 0x{buffer[0].ToString("X")}, but should be 0x{((byte) '$').ToString("X")}");
			// The limit is 28000 - 6 = 27994 bytes per segment.
			if (length > 28000 - 6)
				throw new RfcInvalidStateException(
					$"illegal column-based segment size {length} exceeding maximal length {28000 - 6}");

			int processStartPos;

			if (!firstSegmentProcessed)
			{
				// Bytes 1 to 3 of a first segment are checked: 'H', a used protocol version of at
				// least 2 and an understood version of at least 3.
				if (buffer[1] != (byte) 'H')
				{
					throw new RfcInvalidStateException("invalid byte[1] in column-based segment header: " +
					                                   buffer[1]);
				}

				if (buffer[2] < 2)
				{
					throw new RfcInvalidStateException(
						"used column-based serialization protocol version insufficient: is " + buffer[2] +
						", but must be at least " + ((byte) 2));
				}

				if (buffer[3] < 3)
				{
					throw new RfcInvalidStateException(
						"understood column-based serialization protocol version insufficient: is " + buffer[3] +
						", but must be at least " + ((byte) 3));
				}

				// The serialization mask in bytes 10 and 11, read with conv_int, selects the
				// decompressor, which then tells where the payload starts.
				decompressor = CbRfcDecompressionBase.CreateDecompressor(
					serializationMask = RfcUtilities.UInt16FromByteArray(buffer, /*index:*/10, connection.control.conv_int),
					connection.control.conv_int);

				if (cbRfcTraceOn)
				{
					RfcTrace.WriteText(
						"column-based deserialization of function {0} using serialization mask 0x{1} and compression mode \"{2}\"",
						function == null ? "<UNSPECIFIED>" : function.Metadata.Name,
						serializationMask.ToString("X"), decompressor.ToString());
				}

				processStartPos = decompressor.StartPosition(buffer);
				// Each new header starts a fresh state chain at ReadParameterName.
				currentProcessingState =
					new ReadParameterName(this); // neither stateless nor recursive modes/RFCs are supported
			}
			else processStartPos = 1;

			// Follow-on segments carry only the marker byte before the payload, so their data
			// starts at index 1.
			decompressor.Append(buffer, processStartPos, length - processStartPos);

			// A skip left over from the previous segment is drained first; if it uses up this
			// segment, no state runs.
			if (bytesToSkip > 0)
			{
				bytesToSkip = decompressor.SkipBytes(bytesToSkip);
				if (bytesToSkip > 0) return; // end of this segment's data, more to skip in the next
			}

			// Stays true only for non-last segments, so after a last segment the next segment is
			// parsed as a new header with a fresh decompressor and state chain.
			firstSegmentProcessed = rfcId == RFCID.CbRfcSegment;

			// States run until one returns null; currentProcessingState then still holds the state
			// that ran out, which the next segment resumes.
			while (true)
			{
				ProcessingState nextState = currentProcessingState.ExecuteAndNext();
				if (nextState == null) break; // not enough input
				currentProcessingState = nextState;
			}
		}
		#endregion outer processing states and methods
		
		internal CbRfcDecompressionBase Decompressor => decompressor;

		internal RfcConnection Connection => connection;

		internal bool InProgress()
		{
			// Mid-call while bytes are still to be skipped or the current state reports a partly
			// read value.
			return bytesToSkip > 0 || (currentProcessingState != null && currentProcessingState.InProgress());
		}
	}
}
