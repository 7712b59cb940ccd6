/*
 * Holds the field values of one structure and works them three ways: field access through RfcField
 * wrappers built on demand, a flat fixed-width string form limited to CHAR, NUM, DATE, TIME and
 * nested structure fields, and RFC byte buffers exchanged with an RfcConnection. Buffer offsets
 * and lengths come from either the Unicode or the non-Unicode layout of the metadata. Which layout
 * is used is decided on each call by comparing the connection's partner code page with the Unicode
 * constant. For TYPE1 nesting, serialization walks nested structures depth-first and places each
 * leaf field at the offset of the next entry of the flattened metadata, sharing one running index
 * across the recursion.
 */
using SAP.Middleware.Connector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SAP.Middleware.Connector
{
	internal class RfcStructure : RfcDataContainer<RfcFieldMetadata>, IRfcStructure, IRfcType
	{
		internal RfcStructure(RfcStructureMetadata metadata) : 
			base(metadata, true)
		{
			// Null
		}

		/// <summary>
		/// Used only by Clone; which values are copied is decided by the base constructor.
		/// </summary>
		private RfcStructure(RfcStructure structure) : 
			base(structure, true)
		{
			// Null
		}

		public RfcStructureMetadata Metadata
		{
			get
			{
				return (RfcStructureMetadata)metadata;
			}
		}

		/// <summary>
		/// Builds a new RfcField over the field's metadata and this structure on every access, so
		/// two reads of the same index give distinct wrapper objects. Any exception from the lookup
		/// or construction is logged and rethrown as RfcInvalidParameterException naming the index
		/// and the structure, with the original as inner exception.
		/// </summary>
		public IRfcField this[int index]
		{
			get
			{
                try
                {
                    return new RfcField(metadata[index], this);
                }
                catch (Exception ex)
                {
                    RfcTrace.LogError(ex);
                    throw new RfcInvalidParameterException(
                        "Field access using index=" + Convert.ToString(index)
                        + " on " + metadata.GetDescription()
                        + " failed", ex);
                }
			}
		}

		public IRfcField this[string name]
		{
            get
			{
				// Resolves the name through NameToIndex and reuses the int indexer, so failures
				// inside the field lookup get the same logging and wrapping.
				return this[metadata.NameToIndex(name)];
			}
		}

        public override IRfcDataContainer Clone()
        {
            return new RfcStructure(this);
        }

        /// <summary>
        /// Delegates entirely to the base container's element-wise copy into the given row.
        /// </summary>
        internal void FieldwiseCopyTo(RfcStructure row)
        {
            ElementwiseCopyTo(row);
        }

		public IEnumerator<IRfcField> GetEnumerator()
		{
			return new RfcFieldEnumerator(this);
		}

		public bool IsStringifiable()
		{
			return Metadata.Stringifiable;
		}

		public string Stringify()
		{
			// A structure whose value array was never allocated stringifies to an empty string
			// rather than to a full-length run of blanks.
			if (ElementValues == null)
				return string.Empty;

			// UcLength only sets the builder's initial capacity; the result may be shorter because
			// the last CHAR field is not padded.
			StringBuilder builder = new StringBuilder(Metadata.UcLength);
			Stringify(builder);
			return builder.ToString();
		}

		public void Destringify(string structureAsString)
		{
			// Non-stringifiable structures are rejected before the input is looked at, even when
			// the input is empty.
			if (!Metadata.Stringifiable)
				throw new RfcTypeConversionException(string.Format(
					"{0} is not stringifiable",
					Metadata.GetDescription()));

			// Null or empty input resets the structure: scalar slots become null, while nested
			// structures stay as objects and are reset recursively by the same rule. No value-set
			// events are fired on this path, and an unallocated value array is left unallocated.
			if (string.IsNullOrEmpty(structureAsString))
			{
				if (ElementValues != null)
				{
					for (int n = 0; n != ElementValues.Length; ++n)
					{
						IRfcStructure subStructure = ElementValues[n] as IRfcStructure;
						if (subStructure == null) // reset all scalar values
							ElementValues[n] = null;
						else // recursively reset all scalar values within the sub-structure
							subStructure.Destringify(null);
					}
				}
				return;
			}

			// Allocated on first use, sized by ElementCount.
			if (ElementValues == null)
				ElementValues = new object[Metadata.ElementCount];

			int index = 0;
			// index starts at 0 and comes back as the count of characters consumed by all fields,
			// nested ones included.
			Destringify(structureAsString, ref index);
			// Characters left over after every field is filled are not an error; when tracing is
			// on, up to 20 of them are logged with their start position.
			if (index < structureAsString.Length && RfcTrace.DefaultTraceLevel != 0)
				RfcTrace.WriteText(
					"obsolete data ({0}) starting at index {1} when extracting "
					+ "field values for {2}",
					new object[]
                    {   RfcUtilities.CurtailedString(
                            structureAsString.Substring(index), 
                            20),
                        index,
						Metadata.ToString()
                    });
		}

		/// <summary>
		/// Appends fields in order without separators, so the output is a concatenation of
		/// fixed-width pieces that the parsing overload reads back in the same order.
		/// </summary>
		private void Stringify(StringBuilder sb)
		{
			for (int index = 0; index != ElementCount; ++index)
			{
				RfcFieldMetadata fieldMeta = Metadata[index];
				switch (fieldMeta.DataType)
				{
					case RfcDataType.CHAR:
						string cStr = ((RfcScalarMetadata)fieldMeta.TypeMetadata)
							.GetString(ref ElementValues[index]);
						sb.Append(cStr);
						// The padding is skipped for the last field of this structure, so trailing
						// blanks there are dropped. Example: CHAR(3) "ab" then CHAR(3) "c" gives
						// "ab c", not "ab c  ".
						if (index + 1 < ElementCount) // pad to NUC Length
							for (int n = fieldMeta.NucLength; n > cStr.Length; --n)
								sb.Append(' ');
						break;
					// NUM, DATE and TIME are appended exactly as GetString returns them, with no
					// padding here.
					case RfcDataType.NUM:
						sb.Append(((RfcScalarMetadata)fieldMeta.TypeMetadata)
							.GetString(ref ElementValues[index]));
						break;
					case RfcDataType.DATE:
						sb.Append(((RfcScalarMetadata)fieldMeta.TypeMetadata)
							.GetString(ref ElementValues[index]));
						break;
					case RfcDataType.TIME:
						sb.Append(((RfcScalarMetadata)fieldMeta.TypeMetadata)
							.GetString(ref ElementValues[index]));
						break;
					// An unset nested structure is written by its metadata, so its fields still
					// take their place in the string; a set one recurses into the same builder.
					case RfcDataType.STRUCTURE:
						RfcStructure structElem = (RfcStructure)ElementValues[index];
						if (structElem == null)
							((RfcStructureMetadata)fieldMeta.TypeMetadata).Stringify(sb);
						else
							structElem.Stringify(sb);
						break;
					// Any other data type aborts the whole conversion, naming the structure, the
					// field and its type.
					default:
						throw new RfcTypeConversionException(string.Format(
							"cannot stringify structure {0} because field {1} "
							+ "has non-stringifiable data type {2}",
                                Metadata.Name,
							fieldMeta.Name,
							fieldMeta.DataType));
				}
			}
		}

		/// <summary>
		/// Parses fields in order starting at index and leaves index after the last character
		/// consumed; nested structures receive the same ref index, so they continue exactly where
		/// the parent stopped.
		/// </summary>
		private void Destringify(string structureAsString, ref int index)
		{
			object[] elementValues = ElementValues;
			int structLength = structureAsString.Length;

			for (int n = 0; n != ElementCount; ++n)
			{
				// Once the input is used up, every remaining field, nested structure fields
				// included, is set to null and still gets its value-set event.
				if (index >= structLength)
				{
					elementValues[n] = null;
					FireValueSetEvent(n);
					continue;
				}

				RfcFieldMetadata fieldMeta = Metadata[n];
				switch (fieldMeta.DataType)
				{
					case RfcDataType.CHAR:
						{
							// CHAR and NUM take NucLength characters, or whatever is left if the
							// input is shorter. Example: NucLength 10 with 4 characters remaining
							// takes those 4 and ends the input.
							int subLength = Math.Min(
								structLength - index, fieldMeta.NucLength);
							// CHAR field allows all sorts of funky input
							((RfcScalarMetadata)fieldMeta.TypeMetadata)
								.ConvertString(structureAsString.Substring(
								/*Index*/index, /*Length*/subLength),
								ref elementValues[n]);
							index += subLength;	
						}
						break;
					case RfcDataType.NUM:
						{
							int subLength = Math.Min(
								structLength - index, fieldMeta.NucLength);
                            ((RfcScalarMetadata)fieldMeta.TypeMetadata)
                                    .ConvertString(structureAsString.Substring(
                                    /*Index*/index, /*Length*/subLength),
                                    ref elementValues[n]);
                            index += subLength;
						}
						break;
					case RfcDataType.DATE:
						{ // if dashes are in string - 'YYYY-MM-DD' must make sure x>8
							StringBuilder sb = new StringBuilder(10);

							// Reads 8 characters, but if the fifth character read is a dash the
							// limit becomes 10, so both YYYYMMDD and YYYY-MM-DD are consumed
							// whole; a dash anywhere else does not widen the field.
							for (int i = 8; sb.Length < i && index < structLength; ) {
								char c = structureAsString[index++];
								if (c == '-' && sb.Length == 4) i = 10;
								sb.Append(c);
							}
							((RfcScalarMetadata)fieldMeta.TypeMetadata)
								.ConvertString(sb.ToString(), ref elementValues[n]);
						}
						break;
					case RfcDataType.TIME:
						{ // if colons are in string - 'HH:MM:SS' must make sure > 6
							StringBuilder sb = new StringBuilder(8);

							// Reads 6 characters, widened to 8 when the third character read is a
							// colon, so both HHMMSS and HH:MM:SS are consumed whole.
							for (int i = 6; sb.Length < i && index < structLength; ) {
								char c = structureAsString[index++];
								if (c == ':' && sb.Length == 2) i = 8;
								sb.Append(c);
							}
							((RfcScalarMetadata)fieldMeta.TypeMetadata)
								.ConvertString(sb.ToString(), ref elementValues[n]);
						}
						break;
					case RfcDataType.STRUCTURE:
						// An existing nested structure object is reused and filled in place; only
						// a null slot gets a new structure from its metadata.
						if (elementValues[n] == null) // take previous value or instantiate new
							elementValues[n] = ((RfcStructureMetadata)fieldMeta.TypeMetadata)
								.CreateStructure();
						((RfcStructure)elementValues[n]).Destringify(structureAsString, ref index);
						break;
					default:
						throw new RfcTypeConversionException(string.Format(
							"cannot destringify structure {0} because field {1} "
							+ "has non-stringifiable data type {2}",
							Metadata.Name,
							fieldMeta.Name,
							fieldMeta.DataType));
				}
	
				// Throw corresponding field value set events
				FireValueSetEvent(n);
			}
		}

		/// <summary>
		/// Copies values between fields that share a name: fields of this structure missing in
		/// target are skipped, and target fields with no counterpart keep their values.
		/// </summary>
		public void MoveCorrespondingTo(IRfcStructure target)
		{
			// A null target throws; moving onto itself returns at once without touching any value.
			if(target == null)
				throw new RfcInvalidParameterException("cannot move to null");
			if(target == this)
				return;

			for(int idx = 0; idx < Metadata.FieldCount; ++idx)
			{
				// A negative index from TryNameToIndex means the target has no field of that name.
				int targetIdx = target.Metadata.TryNameToIndex(Metadata[idx].Name);
                if (targetIdx < 0) continue;

				// Fields whose type metadata differ (compared with !=) throw rather than convert,
				// and fields copied before the mismatch stay copied. Matching values are cloned
				// straight into the target's value array; the cast means a target that is not an
				// RfcStructure raises InvalidCastException.
				if (Metadata[idx].TypeMetadata != target.Metadata[targetIdx].TypeMetadata)
					throw new RfcTypeConversionException(string.Format(
						"moving value of field {0} of {1} to field {2} of {3} rejected due to "
						+ "(potential) type conversion ambiguity -- get and set this value explicitly",
						Metadata[idx].Name,
						Metadata.GetDescription(),
						target.Metadata[targetIdx].Name,
						target.Metadata.GetDescription()));

				((RfcStructure)target).ElementValues[targetIdx] =
					CloneValue(GetObject(idx));
			}
		}

		/// <summary>
		/// Fills array from position index onward with one new RfcField wrapper per element.
		/// </summary>
		protected override void CopyItemsTo(Array array, int index)
		{
			for(int n = 0; n < metadata.ElementCount; ++n)
				array.SetValue(new RfcField(metadata[n], this), n + index);
		}

		#region ToString overrides
		/// <summary>
		/// Produces "STRUCTURE name { f1 f2 }", each field rendered by its RfcField ToString.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("STRUCTURE ");
			sb.Append(metadata.Name);
			sb.Append(" {");
			for(int n = 0; n < Metadata.FieldCount; ++n)
			{
				sb.Append(" ");
				sb.Append(this[n].ToString());
			}
			sb.Append(" }");
			return sb.ToString();
		}

		/// <summary>
		/// Writes one line per field: prefix, then a dot and the name, then the type description in
		/// parentheses. Scalars end with "=value"; complex fields end with a colon and recurse with
		/// the field name appended to the prefix, or with the same prefix when the field has no
		/// name. Example: prefix "P" and a CHAR field NAME give "P.NAME(description)=value".
		/// </summary>
		void IRfcType.WriteTrace(StreamWriter writer, string prefix)
		{
			for (int idx = 0; idx < Metadata.FieldCount; ++idx)
			{
				writer.Write(prefix);
				RfcFieldMetadata fieldMeta = Metadata[idx];
				if (fieldMeta.Name.Length > 0)
				{
					writer.Write('.');
					writer.Write(fieldMeta.Name);
				}
				writer.Write('(');
				writer.Write(fieldMeta.TypeMetadata.GetDescription());
				writer.Write(')');
				// Relies on the enum ordering: every data type at or above STRUCTURE is treated as
				// complex, and complex types other than STRUCTURE, TABLE and CLASS print "???".
				if (fieldMeta.DataType >= RfcDataType.STRUCTURE)
				{
					string subPrefix = (fieldMeta.Name.Length == 0)
						? prefix : (prefix + "." + fieldMeta.Name);
					switch (fieldMeta.DataType)
					{
						case RfcDataType.STRUCTURE:
							writer.WriteLine(':');
							((IRfcType)GetStructure(idx, true)).WriteTrace(writer, subPrefix);
							break;
						case RfcDataType.TABLE:
							// A table that GetTable(idx, false) returns as null is reported as 0
							// rows and not traced further; otherwise the count uses "row" for
							// exactly one and "rows" for any other number.
							IRfcTable table = GetTable(idx, false);
							if (table != null)
							{
								writer.Write(": ");
								writer.Write(table.RowCount);
								writer.WriteLine(
									(table.RowCount == 1) ? " row" : " rows");
								((IRfcType)table).WriteTrace(writer, subPrefix);
							}
							else
								writer.WriteLine(": 0 rows");
							break;
						case RfcDataType.CLASS:
							writer.WriteLine(':');
							((IRfcType)GetAbapObject(idx, true)).WriteTrace(writer, subPrefix);
							break;
						default:
							writer.WriteLine("???");
							break;
					}
			
				}
				else
				{
					writer.Write('=');
					writer.WriteLine(GetString(idx));
				}
			}
		}

		internal override string ToShortString()
		{
			return string.Format("STRUCTURE {0}", metadata.Name);
		}
		#endregion

		#region RFC serialization and deserialization methods
		/// <summary>
		/// Writes every field into a byte buffer at its offset. With dest null the filled buffer is
		/// sent on the connection tagged as table content or field value; with a caller buffer the
		/// bytes are only written there, after checking it holds at least length bytes. Either way
		/// length is returned.
		/// </summary>
		internal int RfcSerialize(RfcConnection conn, bool isTableRow, byte[] dest)
		{
			if (Metadata != null && Metadata.NestingType == RfcStructureNestingType.TYPE1)
				return RfcSerializeType1(conn, isTableRow, dest);

			// The partner counts as Unicode only when its code page equals the Unicode constant;
			// this picks UcLength/UcOffset or NucLength/NucOffset for the whole call.
			bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;
			int length = isPartnerUnicode ? Metadata.UcLength : Metadata.NucLength;
			int destLength = (dest == null) ? Metadata.UcLength : dest.Length;
			bool rfcSendData = (dest == null);

			// UcLength is allocated even for a non-Unicode partner, so one size serves both
			// layouts; only length bytes are sent.
			if (rfcSendData)
				dest = new byte[Metadata.UcLength];
			else if (destLength < length)
			{
				throw new RfcSerializationException(
					"Buffer size too small", RfcSerializationException.RfcComponent.RfcGeneric);
			}

			for (int n = 0; n != Metadata.FieldCount; ++n)
				RfcSerializeField(
					conn, n, dest, isPartnerUnicode ? Metadata[n].UcOffset : Metadata[n].NucOffset, 
					isPartnerUnicode);

			// Fills any gap between the end of the last field and the record length.
			AdjustPadding(Metadata[Metadata.FieldCount - 1], dest, length, isPartnerUnicode);

			if (rfcSendData)
				conn.WriteRfcData(
					isTableRow ? RFCID.TableContent : RFCID.FieldValue, dest, length);

			return length;
		}

		/// <summary>
		/// Same contract as RfcSerialize but with lengths and offsets from the flattened metadata;
		/// unlike it, this returns 0 when writing into a caller buffer and the length only when it
		/// sent the data itself.
		/// </summary>
		private int RfcSerializeType1(RfcConnection conn, bool isTableRow, byte[] dest)
		{
			RfcStructureMetadata type1Meta = Metadata.Flatten();

			bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;
			int length = isPartnerUnicode ? type1Meta.UcLength : type1Meta.NucLength;
			int destLength = (dest == null) ? type1Meta.UcLength : dest.Length;
			bool rfcSendData = (dest == null);

			if (dest == null)
				dest = new byte[type1Meta.UcLength];
			else if (destLength < length)
			{
				throw new RfcSerializationException(
					"Buffer size too small", RfcSerializationException.RfcComponent.RfcGeneric);
			}

			int type1Index = 0;
			RfcSerializeType1(conn, dest, type1Meta, ref type1Index);

			AdjustPadding(
				type1Meta[type1Meta.FieldCount - 1], dest, length, isPartnerUnicode);

			if (rfcSendData)
			{
				conn.WriteRfcData(
					isTableRow ? RFCID.TableContent : RFCID.FieldValue, dest, length);
				return length;
			}

			return 0;
		}
	
		/// <summary>
		/// Walks fields depth-first: nested structures recurse with the same type1Index, and each
		/// leaf is written at the offset of type1Meta[type1Index] before the index advances. The
		/// leaf order here must match the entry order of the flattened metadata, or fields land at
		/// other fields' offsets.
		/// </summary>
		private void RfcSerializeType1(
			RfcConnection conn, byte[] dest, 
			RfcStructureMetadata type1Meta, ref int type1Index)
		{
			bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;
			for (int n = 0; n != Metadata.FieldCount; ++n)
			{
				if (Metadata[n].DataType == RfcDataType.STRUCTURE)
					((RfcStructure)GetStructure(n, true)).RfcSerializeType1(
						conn, dest, type1Meta, ref type1Index);
				else
				{
					RfcSerializeField(
						conn, n, dest, 
						isPartnerUnicode ? type1Meta[type1Index].UcOffset : type1Meta[type1Index].NucOffset,
						isPartnerUnicode);
					++type1Index;
				}
			}
		}

		/// <summary>
		/// Writes one field at destOffset, taking its type from this structure's metadata; the
		/// buffer is pinned so numeric values can be stored through typed pointers in host byte
		/// order.
		/// </summary>
		private unsafe void RfcSerializeField(
			RfcConnection conn, 
			int fieldIndex, byte[] dest, int destOffset, bool isPartnerUnicode)
		{
			fixed(byte* destBuf = &dest[0])
			{
				RfcFieldMetadata fieldMeta = Metadata[fieldIndex];
				switch (fieldMeta.DataType)
				{
					case RfcDataType.DATE:
					case RfcDataType.TIME:
					case RfcDataType.NUM:
					case RfcDataType.CHAR:
						char[] subStr = GetCharArray(fieldIndex);
						// A Unicode partner gets the raw UTF-16 chars, two bytes each; others get
						// the codepage converter's bytes.
						if (isPartnerUnicode)
						{
							Marshal.Copy(subStr, 0, (IntPtr)(destBuf + destOffset), subStr.Length);
						}
						else
						{
							int bytesCopied = conn.CodepageConverter.GetBytes(
								subStr, 0, subStr.Length, dest, destOffset);
							// CHAR: remainder shall be filled with blanks, but NUM with zeroes 

							int remainder = fieldMeta.NucLength - bytesCopied;
							if (remainder > 0)
							{
								byte padding =
									(fieldMeta.DataType == RfcDataType.CHAR)
											? (byte)0x20 : (byte)'0';
								RfcUtilities.FillWith<byte>(dest, destOffset + bytesCopied, padding, remainder);
							}
						}
						break;
					case RfcDataType.INT1:
						dest[destOffset] = GetByte(fieldIndex);
						break;
					case RfcDataType.CDAY:
					case RfcDataType.TMINUTE:
					case RfcDataType.INT2:
						*((short*)(destBuf + destOffset)) = GetShort(fieldIndex);
						break;
					case RfcDataType.DTDAY:
					case RfcDataType.DTWEEK:
					case RfcDataType.DTMONTH:
					case RfcDataType.TSECOND:
					case RfcDataType.INT4:
						*((int*)(destBuf + destOffset)) = GetInt(fieldIndex);
						break;
					case RfcDataType.INT8:
					case RfcDataType.UTCLONG:
					case RfcDataType.UTCSECOND:
					case RfcDataType.UTCMINUTE:
						*((long*)(destBuf + destOffset)) = GetLong(fieldIndex);
						break;
					case RfcDataType.FLOAT:
						*(double*)(destBuf + destOffset) = GetDouble(fieldIndex);
						break;
					// Remaining types copy their bytes through GetByteArray starting at
					// destOffset.
					default:
						GetByteArray(fieldIndex, dest, destOffset);
						break;
				}
			}
		}

		/// <summary>
		/// Pads only when the last field is CHAR or NUM, with blanks or '0' from its end up to
		/// length. In Unicode each pad character spans two bytes and only the first byte of each
		/// pair is written. Example: length 20 with the last field ending at 16 writes bytes 16 and
		/// 18.
		/// </summary>
		private void AdjustPadding(
			RfcFieldMetadata lastFieldMeta, byte[] dest, int length, bool isPartnerUnicode)
		{
			RfcDataType type = lastFieldMeta.DataType;
			if (type == RfcDataType.NUM || type == RfcDataType.CHAR)
			{
				int padding = length - (isPartnerUnicode
					? lastFieldMeta.UcOffset + lastFieldMeta.UcLength
					: lastFieldMeta.NucOffset + lastFieldMeta.NucLength);

				if (padding > 0)
				{
					byte padByte = (type == RfcDataType.NUM) ? (byte)'0' : (byte)0x20;
					for (int n = length - padding; n < length; )
					{
						dest[n++] = padByte;

						if (isPartnerUnicode)
							++n;
					}
				}
			}
		}

		/// <summary>
		/// Fills fields from a record of length bytes; with src null the record is first read from
		/// the connection into a buffer at least as large as the structure, so the offset reads
		/// below stay inside it.
		/// </summary>
		internal void RfcDeserialize(
			RfcConnection conn, 
			int length, byte[] src)
		{
			if (Metadata != null && Metadata.NestingType == RfcStructureNestingType.TYPE1)
			{
				RfcDeserializeType1(conn, length, src);
				return;
			}

			bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;

			if (src == null)
			{
				int bufLength = isPartnerUnicode ? Metadata.UcLength : Metadata.NucLength;
				if (bufLength < length)
					bufLength = length;
				src = new byte[bufLength];
				conn.ReadRfcData(src, length, true);
			}

			for (int n = 0; n != Metadata.FieldCount; ++n)
			{
				int srcOffset = 
					isPartnerUnicode ? Metadata[n].UcOffset : Metadata[n].NucOffset;
				// Fields starting at or beyond length are skipped and keep their previous values.
				// Example: length 10 and offsets 0, 4, 12 set only the first two fields.
				if (length > srcOffset)
					RfcDeserializeField(conn, length, n, src, srcOffset, isPartnerUnicode);
			}
		}

		/// <summary>
		/// With src null, reads the record into a buffer sized by the flattened metadata or by
		/// length, whichever is larger, then walks the nested fields against it.
		/// </summary>
		private void RfcDeserializeType1(RfcConnection conn, int length, byte[] src)
		{
			RfcStructureMetadata type1Meta = Metadata.Flatten();

			if (src == null)
			{
				bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;
				int bufLength = isPartnerUnicode ? type1Meta.UcLength : type1Meta.NucLength;
				if (bufLength < length)
					bufLength = length;
				src = new byte[bufLength];
				conn.ReadRfcData(src, length, true);
			}

			int type1Index = 0;
			RfcDeserializeType1(conn, length, src, type1Meta, ref type1Index);
		}

		/// <summary>
		/// Mirrors the serializing walk: leaves take their offsets from type1Meta in depth-first
		/// order, and the index advances even for skipped leaves so later fields stay aligned.
		/// </summary>
		private void RfcDeserializeType1(
			RfcConnection conn, int length, byte[] src,
			RfcStructureMetadata type1Meta, ref int type1Index)
		{
			bool isPartnerUnicode = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS;
			for (int n = 0; n != Metadata.FieldCount; ++n)
			{
				if (Metadata[n].DataType == RfcDataType.STRUCTURE)
					((RfcStructure)GetStructure(n, true)).RfcDeserializeType1(
						conn, length, src, type1Meta, ref type1Index);
				else
				{
					int srcOffset =
						isPartnerUnicode ? type1Meta[type1Index].UcOffset : type1Meta[type1Index].NucOffset;
					if (length > srcOffset)
						RfcDeserializeField(conn, length, n, src, srcOffset, isPartnerUnicode);
					++type1Index;
				}
			}
		}

		private unsafe void RfcDeserializeField(
			RfcConnection conn, int length,
			int fieldIndex, byte[] src, int srcOffset, bool isPartnerUnicode)
		{
			RfcFieldMetadata fieldMeta = Metadata[fieldIndex];
			int fieldLength = isPartnerUnicode ? fieldMeta.UcLength : fieldMeta.NucLength;

			// A field cut off by the record end is shortened to the bytes present. Example: offset
			// 8, field length 6 and record length 12 give 4.
			if(length < srcOffset + fieldLength)
				fieldLength = length - srcOffset;

			switch(fieldMeta.DataType)
			{
				case RfcDataType.CHAR:
				case RfcDataType.NUM:
				case RfcDataType.DATE:
				case RfcDataType.TIME:
					{
						string value;
                        // With conv_char set the bytes go through the codepage converter;
                        // otherwise they are read as UTF-16 chars, half as many as there are
                        // bytes.
                        if (conn.control.conv_char)
                        {
                            value = conn.CodepageConverter.GetString(src, srcOffset, fieldLength);
                        }
                        else
                            fixed (byte* srcOver = &src[srcOffset])
                            {
                                value = new string((char*)srcOver, 0, fieldLength / 2);
                            }
						// A NUM value shorter than NucLength, for example after truncation, is
						// padded on the right with '0'.
						if(fieldMeta.DataType == RfcDataType.NUM
							&& value.Length < fieldMeta.NucLength)
						{
							value = value.PadRight(fieldMeta.NucLength, '0');
						}
						SetValue(fieldIndex, value);
					}
					break;
				case RfcDataType.INT8:
				case RfcDataType.UTCLONG:
				case RfcDataType.UTCSECOND:
				case RfcDataType.UTCMINUTE:
					fixed(byte* srcBuf = &src[srcOffset])
					{
						// Integer types are read in host order and passed through
						// RfcNumberConverter only when conv_int is set; FLOAT likewise depends on
						// conv_float.
						long val = *((long*)srcBuf);
						if(conn.control.conv_int)
							val = RfcNumberConverter.SAP_INT8ToInt64(val);
						SetValue(fieldIndex, val);
					}
					break;
				case RfcDataType.INT4:
				case RfcDataType.DTDAY:
				case RfcDataType.DTWEEK:
				case RfcDataType.DTMONTH:
				case RfcDataType.TSECOND:
					fixed(byte* srcBuf = &src[srcOffset])
					{
						int val = *((int*)srcBuf);
						if(conn.control.conv_int)
							val = RfcNumberConverter.SAP_INT4ToInt32(val);
						SetValue(fieldIndex, val);
					}
					break;
				case RfcDataType.TMINUTE:
				case RfcDataType.CDAY:
				case RfcDataType.INT2:
					fixed(byte* srcBuf = &src[srcOffset])
					{
						short val = *((short*)srcBuf);
						if(conn.control.conv_int)
							val = RfcNumberConverter.SAP_INT2ToInt16(val);
						SetValue(fieldIndex, val);
					}
					break;
				case RfcDataType.INT1:
					SetValue(fieldIndex, src[srcOffset]);
					break;
				case RfcDataType.FLOAT:
					fixed(byte* srcBuf = &src[srcOffset])
					{
						double val = *((double*)srcBuf);
						if(conn.control.conv_float)
							val = RfcNumberConverter.SAPFloatToHostOrder(val);
						SetValue(fieldIndex, val);
					}
					break;
				case RfcDataType.DECF16:
				case RfcDataType.DECF34:
					// With conv_float set, the decimal float bytes are reversed in place inside
					// src before the raw bytes are stored, so the caller's buffer is changed.
					if(conn.control.conv_float)
					{
						fixed(byte* dot = &src[srcOffset])
						{
							RfcNumberConverter.BytesReverse(dot, fieldLength);
						}
					}
					SetValue(fieldIndex, src, srcOffset, fieldLength);
					break;
				default:
					// Any other type stores the raw, possibly truncated, bytes.
					SetValue(fieldIndex, src, srcOffset, fieldLength);
					break;
			}
		}
		#endregion
	}
}
