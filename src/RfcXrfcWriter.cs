/*
 * Renders RFC structures and tables as XML elements, converting text through a codepage converter
 * and passing the bytes to an XmlOs sink. Encode walks a container's metadata and calls Element
 * for each field. Element writes a start tag, the value formatted by its data type, and an end
 * tag, and recurses into Encode for nested tables and structures. Tag names go through EscapeTag,
 * and character data goes through WriteText, which replaces markup and control characters with
 * references. Close forwards to the sink; the connection-backed sink then flushes and writes its
 * closing record.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector
{
	internal class RfcXrfcWriter
	{
		private readonly XmlOs os;

		/// <summary>
		/// A single converter instance handles all tag and text output of this writer.
		/// </summary>
		private readonly RfcCodepageConverter utf8converter = new RfcCodepageConverter(4110);

		internal RfcXrfcWriter(XmlOs os)
		{
			this.os = os;
		}

		/// <summary>
		/// Building the sink from a connection writes its opening XMLParameter record immediately,
		/// before any element is encoded.
		/// </summary>
		internal RfcXrfcWriter(RfcConnection conn)
		{
			os = new RfcXRfcXmlOs(conn);
		}

		internal void Close()
		{
			os.Close();
		}

		internal void Encode(IRfcDataContainer record, string name)
		{
			// The name is escaped once, and the same string is used for both the start and end
			// tags.
			string escaped_name = RfcXrfcWriter.EscapeTag(name);
			STag(escaped_name);
			Encode(record);
			ETag(escaped_name);
		}

		internal void STag(string escaped_name)
		{
			// Bytes 60 and 62 are '<' and '>'. The name between them is written without further
			// escaping, so callers must pass a name that is already escaped.
			os.Write((byte)60);
			byte[] bytes = utf8converter.GetBytes(escaped_name);
			os.Write(bytes, bytes.Length);
			os.Write((byte)62);
		}

		internal void ETag(string escaped_name)
		{
			os.Write((byte)60);
			// Byte 47 is '/', which produces a closing tag such as </item>.
			os.Write((byte)47);
			byte[] bytes = utf8converter.GetBytes(escaped_name);
			os.Write(bytes, bytes.Length);
			os.Write((byte)62);
		}

		internal void WriteText(char[] src)
		{
			if (src == null || src.Length == 0)
			{
				return;
			}
			// A capacity of the length plus 16 leaves room for a few entity expansions before the
			// builder has to grow.
			StringBuilder stringBuilder = new StringBuilder(src.Length + 16);
			for (int i = 0; i < src.Length; i++)
			{
				int num = src[i];
				switch (num)
				{
					// Control characters 0 to 31 become numeric references, except tab (9), line
					// feed (10) and carriage return (13), which pass through unchanged.
					case 0:
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 6:
					case 7:
					case 8:
					case 11:
					case 12:
					case 14:
					case 15:
					case 16:
					case 17:
					case 18:
					case 19:
					case 20:
					case 21:
					case 22:
					case 23:
					case 24:
					case 25:
					case 26:
					case 27:
					case 28:
					case 29:
					case 30:
					case 31:
						// The reference is two decimal digits taken from the first ten HEX_UC
						// entries, so character 27 becomes "&#27;" and character 5 becomes
						// "&#05;".
						stringBuilder.Append("&#").Append(XmlOs.HEX_UC[src[i] / 10]).Append(XmlOs.HEX_UC[src[i] % 10]).Append(';');
						continue;
					// '<', '>' and '&' become the entity strings held in XmlOs. Quote characters
					// are left as they are.
					case 60:
						stringBuilder.Append(XmlOs.LESSTHAN);
						continue;
					case 62:
						stringBuilder.Append(XmlOs.GREATERTHAN);
						continue;
					case 38:
						stringBuilder.Append(XmlOs.AMPERSAND);
						continue;
				}
				stringBuilder.Append(src[i]);
			}
			// The escaped text is converted and written as is, with no second substitution.
			WriteCharAsIs(stringBuilder.ToString().ToCharArray());
		}

		internal void WriteCharAsIs(char[] srcChar)
		{
			byte[] bytes = utf8converter.GetBytes(srcChar);
			os.Write(bytes, bytes.Length);
		}

		internal void WriteBinary(byte[] value)
		{
			// Binary values are written as Base64 text. For example, bytes 0x01 0x02 0x03 become
			// "AQID".
			byte[] bytes = Encoding.UTF8.GetBytes(System.Convert.ToBase64String(value));
			os.Write(bytes, bytes.Length);
		}

		internal void Encode(IRfcDataContainer record)
		{
			// A null container writes nothing. When a nested getter returns null, Element is left
			// with an empty tag pair.
			if (record == null)
			{
				return;
			}
			if (record.ContainerType == RfcContainerType.TABLE)
			{
				IRfcTable table = (IRfcTable)record;
				int rowCount = table.RowCount;
				// A table with no rows writes nothing, so its enclosing element stays empty.
				if (rowCount > 0)
				{
					RfcTableMetadata metadata = table.Metadata;
					// A table whose single column has an empty name holds plain values. Each row
					// becomes one item element that contains the value directly, with no inner
					// column tag.
					if (metadata.ElementCount == 1 && metadata.Elements[0].Name.Length == 0)
					{
						for (int i = 0; i < rowCount; i++)
						{
							table.CurrentIndex = i;
							Element(table.CurrentRow, 0, metadata.Elements[0].DataType, metadata.Elements[0].NucLength, "item");
						}
						return;
					}
					int elementCount = metadata.ElementCount;
					// Column tag names are escaped once, before the row loop. For example, a
					// column named A/B becomes A_-B.
					List<string> list = new List<string>(elementCount);
					for (int j = 0; j < elementCount; j++)
					{
						list.Add(EscapeTag(metadata.Elements[j].Name));
					}
					for (int k = 0; k < rowCount; k++)
					{
						// Setting CurrentIndex moves the table cursor, so CurrentRow then returns
						// row k.
						table.CurrentIndex = k;
						IRfcStructure currentRow2 = table.CurrentRow;
						STag("item");
						for (int l = 0; l < elementCount; l++)
						{
							Element(currentRow2, l, metadata.Elements[l].DataType, metadata.Elements[l].NucLength, list[l]);
						}
						ETag("item");
					}
					return;
				}
			}
			else
			{
				// Any container whose type is not TABLE is treated as a structure here.
				IRfcStructure irfcStructure = (IRfcStructure)record;
				RfcStructureMetadata metadata2 = irfcStructure.Metadata;
				int elementCount2 = metadata2.ElementCount;
				for (int m = 0; m < elementCount2; m++)
				{
					string converted_name = RfcXrfcWriter.EscapeTag(metadata2.Elements[m].Name);
					Element(irfcStructure, m, metadata2.Elements[m].DataType, metadata2.Elements[m].NucLength, converted_name);
				}
			}
		}

		internal void Element(IRfcDataContainer record, int index, RfcDataType type, int byteLength, string converted_name)
		{
			STag(converted_name);
			switch (type)
			{
				case RfcDataType.CHAR:
					{
						string @string = record.GetString(index);
						// An empty CHAR value leaves the element empty.
						if (@string.Length > 0)
						{
							WriteText(@string.ToCharArray());
						}
						break;
					}
				case RfcDataType.STRING:
					{
						string text = record.GetString(index);
						if (text != null && text.Length > 0)
						{
							WriteText(text.ToCharArray());
						}
						break;
					}
				case RfcDataType.BYTE:
					// For BYTE fields with a positive length, the raw object is tried first, and
					// GetByteArray is used when it is null. A length of zero writes an empty
					// element.
					if (byteLength > 0)
					{
						byte[] array = (byte[])record.GetObject(index);
						if (array == null)
						{
							array = record.GetByteArray(index);
						}
						WriteBinary(array);
					}
					break;
				case RfcDataType.XSTRING:
					{
						byte[] array = (byte[])record.GetObject(index);
						// An XSTRING that is null or empty writes an empty element.
						if (array != null && array.Length > 0)
						{
							WriteBinary(array);
						}
						break;
					}
				case RfcDataType.TABLE:
					try
					{
						// On the concrete container type, GetTable is called with create set to
						// false. For any other IRfcDataContainer the cast throws
						// InvalidCastException, and the interface overload GetTable(index) is used
						// instead. The STRUCTURE case below follows the same pattern.
						Encode(((RfcDataContainer<RfcFieldMetadata>)record).GetTable(index, false));
					}
					catch (InvalidCastException)
					{
						Encode(record.GetTable(index));
					}
					break;
				case RfcDataType.STRUCTURE:
					try
					{
						Encode(((RfcDataContainer<RfcFieldMetadata>)record).GetStructure(index, false));
					}
					catch (InvalidCastException)
					{
						Encode(record.GetStructure(index));
					}
					break;
				case RfcDataType.BCD:
				case RfcDataType.FLOAT:
				case RfcDataType.DECF16:
				case RfcDataType.DECF34:
					{
						// BCD and floating-point values are passed through
						// RfcScalarMetadata.CultureSensitiveToScientific from their
						// culture-formatted string and written without entity escaping.
						string @string = RfcScalarMetadata.CultureSensitiveToScientific(record.GetString(index));
						WriteCharAsIs(@string.ToCharArray());
						break;
					}
				case RfcDataType.UTCLONG:
				case RfcDataType.UTCSECOND:
				case RfcDataType.UTCMINUTE:
				case RfcDataType.DTDAY:
				case RfcDataType.DTWEEK:
				case RfcDataType.DTMONTH:
				case RfcDataType.TSECOND:
				case RfcDataType.TMINUTE:
				case RfcDataType.CDAY:
					// These types are read as long and written as plain decimal digits. For
					// example, 42 is written as "42" and -7 as "-7".
					WriteCharAsIs(record.GetLong(index).ToString("D").ToCharArray());
					break;
				default:
					{
						// Any other type is written from its string form without entity escaping,
						// and only when that string is non-null and non-empty.
						string @string = record.GetString(index);
						if (@string != null && @string.Length > 0)
						{
							WriteCharAsIs(@string.ToCharArray());
						}
						break;
					}
			}
			ETag(converted_name);
		}

		internal static string EscapeTag(string name)
		{
			// A null or empty name throws RfcSerializationException instead of producing an empty
			// tag.
			if (name == null || name.Length == 0)
			{
				throw new RfcSerializationException("XmlRenderer::escapeTag: tag of length zero encounted", RfcSerializationException.RfcComponent.Xml);
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				// Letters, underscore, digits after the first position, and any character above
				// U+00FF are kept. A leading digit is escaped: "1A" becomes "_--" plus the HEX_UC
				// entries at 3 and 1, followed by "A".
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_' || (i > 0 && c >= '0' && c <= '9') || c > 'ÿ')
				{
					stringBuilder.Append(c);
				}
				else if (c == '/')
				{
					// Each '/' becomes the two characters "_-".
					stringBuilder.Append('_').Append('-');
				}
				else
				{
					// Only characters up to U+00FF reach this branch, so the high-nibble and
					// low-nibble HEX_UC entries together cover the whole code. For example, '-'
					// (0x2D) becomes "_--" followed by the HEX_UC entries at 2 and 13.
					stringBuilder.Append('_').Append('-').Append('-')
						.Append(XmlOs.HEX_UC[(c >> 4) & 0xF])
						.Append(XmlOs.HEX_UC[c & 0xF]);
				}
			}
			return stringBuilder.ToString();
		}
	}
}
