/*
 * Serializes an ABAP class exception, or single function parameters, into a binary XML form
 * written through BasXMLOutputStream. A fixed header is built once by the static constructor and
 * written when each writer is created. After that, element and attribute records are one-byte
 * markers followed by ids and length-prefixed UTF-8 text. Each name is sent once with '+' and
 * later referred to by the id kept in hashedStrings. ABAP objects met while encoding get reference
 * ids and are pushed on a stack, then written one by one in a heap section after the exception
 * element. Close writes two end markers and closes the stream.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SAP.Middleware.Connector
{
	class RfcBasXMLWriter
	{
		private static readonly byte[] BXML_DECL = {(byte)'B', (byte)'X', (byte)'M', (byte)'L'};
		/// <summary>
		/// Except for BXML_DECL, these arrays begin with the byte count of the text that follows,
		/// the same prefix AddToHeader(string) builds. A single byte equals the Write(int) length
		/// encoding only for counts below 128, which all of these are.
		/// </summary>
		private static readonly byte[] BXML_VERSION = { 3, 0x30, 0x2E, 0x37 };
		private static readonly byte[] BXML_HEADER_VERSION = {3, (byte)'V', (byte)'E', (byte)'R'};
		private static readonly byte[] BXML_HEADER_ENCODING = {3, (byte)'E', (byte)'N', (byte)'C'};
		private static readonly byte[] BXML_ENCODING = {5, (byte)'u', (byte)'t', (byte)'f', (byte)'-', (byte)'8'};
		private static readonly byte[] NS_ASX = {3, (byte)'a', (byte)'s', (byte)'x'};
		private static readonly byte[] NS_ASXHINT = { 7, (byte)'a', (byte)'s', (byte)'x', (byte)'h', (byte)'i', (byte)'n', (byte)'t' };
		private static readonly byte[] ABAP = {4, (byte)'a', (byte)'b', (byte)'a', (byte)'p'};
		private static readonly byte[] VERSION = {7, (byte)'v', (byte)'e', (byte)'r', (byte)'s', (byte)'i', (byte)'o', (byte)'n'};
		private static readonly byte[] ABAP_VERSION = {3, (byte)'1', (byte)'.', (byte)'0'};
		private static readonly byte[] VALUES = {6, (byte)'v', (byte)'a', (byte)'l', (byte)'u', (byte)'e', (byte)'s'};
		/// <summary>
		/// Namespace ids are written right after an element or attribute name id to say which
		/// namespace the name is in.
		/// </summary>
		private const byte NO_NAMESPACE_ID = 1;
		private const byte ASX_NAMESPACE_ID = 2;
		private const byte ASXHINT_NAMESPACE_ID = 3;
		private const byte CLS_NAMESPACE_ID = 4;

		/// <summary>
		/// Keyed on the unescaped name, so a repeated name costs only its id after the first '+'
		/// record.
		/// </summary>
		private readonly Dictionary<string, int> hashedStrings = new Dictionary<string, int>();
		/// <summary>
		/// Starts at 8 because the header already refers to ids up to 8, so the first name sent
		/// here gets 9.
		/// </summary>
		private int currentID = 8;
		private readonly System.Text.Encoding encoding = System.Text.Encoding.UTF8;
		private const string ITEM = "item";
		private const string LINES = "lines";
		private const string HREF = "href";
		private const string ID = "id";
		private const string XMLPREFIX_ESCAPED_TO_APPEND = "-ML";
		private const string OBJECT_REFERENCE_PREFIX = "#o";
		private const string URI_ABAP_GLOBAL_CLASSES = "http://www.sap.com/abapxml/classes/global";
		private const string URI_ABAP_XML = "http://www.sap.com/abapxml";
		private const string URI_ABAP_HINT = "http://www.sap.com/abapxml/hint";

		/// <summary>
		/// Ends up as the number of header bytes actually filled; only that many of the 256 bytes
		/// are written to the stream.
		/// </summary>
		private static int HEADER_OFFSET;
		private static readonly byte[] HEADER = new byte[256];

		/// <summary>
		/// The order of these calls is the byte layout of the header, so reordering them changes
		/// the output format.
		/// </summary>
		static RfcBasXMLWriter()
		{
			AddToHeader(BXML_DECL);
			AddToHeader((byte)'?');
			AddToHeader(BXML_HEADER_VERSION);
			AddToHeader(BXML_VERSION);
			AddToHeader((byte)'?');
			AddToHeader(BXML_HEADER_ENCODING);
			AddToHeader(BXML_ENCODING);
			AddToHeader((byte)'+');
			AddToHeader(NS_ASX);
			AddToHeader((byte)'+');
			AddToHeader(URI_ABAP_XML);
			AddToHeader((byte)':');
			AddToHeader((byte)2);
			AddToHeader((byte)3);
            AddToHeader((byte)'+');
            AddToHeader(ABAP);
			AddToHeader((byte)'<');
			AddToHeader(CLS_NAMESPACE_ID);
			AddToHeader(ASX_NAMESPACE_ID);
			AddToHeader((byte)'+');
			AddToHeader(VERSION);
			AddToHeader((byte)'@');
			AddToHeader((byte)5);
			AddToHeader(NO_NAMESPACE_ID);
			AddToHeader((byte)'A');
			AddToHeader(ABAP_VERSION);
			AddToHeader((byte)'+');
			AddToHeader(NS_ASXHINT);
			AddToHeader((byte)'+');
			AddToHeader(URI_ABAP_HINT);
			AddToHeader((byte)':');
			AddToHeader((byte)6);
			AddToHeader((byte)7);
			AddToHeader((byte)'*');
			AddToHeader((byte)3);
			AddToHeader((byte)'+');
			AddToHeader(VALUES);
			AddToHeader((byte)'<');
			AddToHeader((byte)8);
			AddToHeader(ASX_NAMESPACE_ID);
		}

		private static void AddToHeader(byte b)
		{
			HEADER[HEADER_OFFSET++] = b;
		}

		private static void AddToHeader(byte[] ba)
		{
			Buffer.BlockCopy(ba, 0, HEADER, HEADER_OFFSET, ba.Length);
			HEADER_OFFSET += ba.Length;
		}

		private static void AddToHeader(string s)
		{
			byte[] ba = System.Text.Encoding.UTF8.GetBytes(s);
			// Convert.ToByte throws for strings over 255 UTF-8 bytes, and the one-byte prefix only
			// matches the length encoding below 128 bytes; both URIs used here are shorter.
			HEADER[HEADER_OFFSET++] = Convert.ToByte(ba.Length);
			AddToHeader(ba);
		}

		/// <summary>
		/// Keyed by GetHashCode, so objects with equal hash codes are treated as one reference and
		/// written once.
		/// </summary>
		private Dictionary<int, Reference> references;

		/// <summary>
		/// Holds references found but not yet written to the heap; it is created by
		/// Encode(RfcAbapClassException).
		/// </summary>
		private Stack<Reference> referenceListForHeap;

		private readonly BasXMLOutputStream streamOut;

		/// <summary>
		/// Cached string ids for "id", "lines" and "href"; 0 means the name has not been sent yet
		/// by this writer.
		/// </summary>
		private int intID, linesID, hrefID;

		/// <summary>
		/// The header goes into the stream buffer at once, so it comes before everything the Encode
		/// methods write.
		/// </summary>
		internal RfcBasXMLWriter(RfcConnection connection, bool forClassException, bool compressionAllowed)
		{
			streamOut = new BasXMLOutputStream(connection, forClassException, compressionAllowed);
			streamOut.Write(HEADER, HEADER_OFFSET);
		}

		/// <summary>
		/// Writes an EXCEPTION element holding an href to the exception object and an
		/// EXCEPTION_TEXT element, then the heap with the object and every object reachable from
		/// it. The root gets its reference id before the heap starts, so the href and the heap
		/// entry match.
		/// </summary>
		internal void Encode(RfcAbapClassException ace)
		{
			references = new Dictionary<int, Reference>(11);

			IRfcAbapObject refAbapObject = ace.ExceptionObject;
			Reference refRootOfHeap = new Reference(refAbapObject, this);
			references[refAbapObject.GetHashCode()] = refRootOfHeap;

			OpenTag("EXCEPTION");
			// With reference id 1 the attribute value is "#o1".
			EncodeAttribute(new StringBuilder(8).Append(OBJECT_REFERENCE_PREFIX).Append(refRootOfHeap.ReferenceID).ToString(), HREF, ref hrefID);
			EndTag();

			OpenTag("EXCEPTION_TEXT");
			string text = ace.Message;
			// A null or whitespace-only message leaves EXCEPTION_TEXT empty.
			if (text != null && text.Trim().Length > 0)
			{
				EncodeText(text);
			}
			EndTag();

			EndTag(); // </EXCEPTION>

			StartHeap();

			referenceListForHeap = new Stack<Reference>();
			refRootOfHeap.Encode();
			// Encoding an object can push further references, so the loop runs until none are
			// left. The dictionary keeps an object from being queued twice, and the stack order
			// writes the latest found first.
			while (referenceListForHeap.Count > 0)
			{
				referenceListForHeap.Pop().Encode();
			}

			// </HEAP>
			// </asx+abap>
		}

		private class Reference
		{
			private readonly IRfcAbapObject instance;
			private readonly RfcBasXMLWriter basXMLWriter;
			/// <summary>
			/// Static and never reset, so reference ids keep rising across every writer in the
			/// process.
			/// </summary>
			private static int nextReferenceID = 1;
			internal readonly int ReferenceID;

			internal Reference(IRfcAbapObject instance, RfcBasXMLWriter basXMLWriter)
			{
				this.instance = instance;
				ReferenceID = nextReferenceID++;
				this.basXMLWriter = basXMLWriter;
			}

			internal void Encode()
			{
				basXMLWriter.Encode(instance, ReferenceID);
			}
		}

		private void Encode(IRfcStructure structure)
		{
			for (int i = 0; i < structure.Metadata.FieldCount; i++)
			{
				Element(structure, i, structure.Metadata[i].Name);
			}
		}

		/// <summary>
		/// Moves the table cursor through each row and restores it in finally, even on an
		/// exception; when the saved index is negative it is left as is. A line type with one
		/// unnamed field writes each row as an item element holding the value directly; otherwise
		/// each item holds one element per field.
		/// </summary>
		private void Encode(IRfcTable table)
		{
			int currentRow = table.CurrentIndex;
			RfcStructureMetadata lineType = table.Metadata.LineType;
			try
			{
				if (lineType.FieldCount == 1 && lineType[0].Name.Length == 0)
				{
					for (int i = 0; i < table.RowCount; i++)
					{
						table.CurrentIndex = i;
						Element(table, 0, ITEM);
					}
				}
				else
				{
					for (int i = 0; i < table.RowCount; i++)
					{
						table.CurrentIndex = i;
						OpenTag(ITEM);
						for (int j = 0; j < lineType.FieldCount; j++)
						{
							Element(table, j, lineType[j].Name);
						}
						EndTag();
					}
				}
			}
			finally
			{
				if (currentRow >= 0)
				{
					table.CurrentIndex = currentRow;
				}
			}
		}

		/// <summary>
		/// Writes the class element in the class namespace with an id attribute "o" plus the
		/// reference id, then one element per parent class holding that class's attributes, then
		/// one element for the class itself. Only attributes whose AttributeKind is 0 are written,
		/// and each is written under the class that declares it.
		/// </summary>
		private void Encode(IRfcAbapObject instance, int referenceID)
		{
			// get metadata
			RfcAbapObjectMetadata classMetadata = instance.Metadata;
			int strId = HandleString(classMetadata.Name, false);

			streamOut.Write((byte)'<');
			streamOut.Write(strId);
			streamOut.Write(CLS_NAMESPACE_ID);
			EncodeAttribute(new StringBuilder(10).Append('o').Append(referenceID).ToString(), ID, ref intID);

			int count = classMetadata.AttributeCount;
			for (int i = 0; i < classMetadata.ParentClassCount; i++)
			{
				string declaringClass = classMetadata.GetParentClass(i);					// iterate over all parents
				OpenTag(declaringClass);																		// <declaringClass>
				for (int j = 0; j < count; j++)
				{
					RfcAttributeMetadata attributeMetadata = classMetadata[j];				// for all attributes of a class
					if (attributeMetadata.DeclaringClass.Equals(declaringClass) && (int)attributeMetadata.AttributeKind == 0) // except constants
					{																		// check if declaring class is a parent
						Element(instance, j, attributeMetadata.Name);
					}
				}
				EndTag();																		// </declaringClass>
			}
			OpenTag(strId);																	// <class_name> 
			for (int j = 0; j < count; j++)
			{
				RfcAttributeMetadata attributeMetadata = classMetadata[j];					// iterate over all attributes
				if (attributeMetadata.DeclaringClass.Equals(classMetadata.Name) && (int)attributeMetadata.AttributeKind == 0) // except constants
				{																			// only encode attributes of current class
					Element(instance, j, attributeMetadata.Name);
				}
			}
			EndTag();																		// </class_name>

			EndTag(); // </cls>
		}

		internal void Encode(IRfcFunction function, int parameterIndex)
		{
			RfcElementMetadata parameterMetadata = function.Metadata[parameterIndex];
			Element(function, parameterIndex, parameterMetadata.Name);
		}

		/// <summary>
		/// The two end markers close the elements that are still open after encoding.
		/// </summary>
		internal void Close()
		{
			streamOut.Write((byte)'>');
			streamOut.Write((byte)'>');
			streamOut.Close();
		}

		// scalar: <a>
		// structure: <element_name><sub_element_1>value</sub_element_1><sub_element_2 /></element_name>  
		private void EncodeAttribute(string strId, string strToHandle, ref int intId)
		{
			if (intId == 0)
			{
				intId = HandleString(strToHandle, false);
			}
			streamOut.Write((byte)'@');
			streamOut.Write(intId);
            streamOut.Write(NO_NAMESPACE_ID);
            streamOut.Write((byte)'A');
			byte[] ba = encoding.GetBytes(strId);
			streamOut.Write(ba.Length);
			streamOut.Write(ba);
		}

		private void EncodeText(string text)
		{
			streamOut.Write((byte)'T');
			byte[] ba = encoding.GetBytes(text);
			streamOut.Write(ba.Length);
			streamOut.Write(ba);
		}

		// <*NMSP>string</*>
		private int HandleString(string name, bool isNameSpace)
		{
			int id;
			if (!hashedStrings.TryGetValue(name, out id))
			{
				streamOut.Write((byte)'+');
				hashedStrings[name] = ++currentID;
				byte[] ba = encoding.GetBytes(isNameSpace ? name : Escape(name));
				streamOut.Write(ba.Length);
				streamOut.Write(ba);
				return currentID;
			}
			else
			{
				return id;
			}
		}

		/// <summary>
		/// Turns a name into an XML-safe name: '/' becomes "_-", other disallowed characters become
		/// "_--" plus two hex digits, and a leading "XML" becomes "X-ML". Examples: "/ABC/X1" gives
		/// "_-ABC_-X1", "1A" gives "_--31A", "XMLDATA" gives "X-MLDATA". An empty name throws
		/// IndexOutOfRangeException at name[0]. Convert.ToByte throws OverflowException for a
		/// character that is not a letter or digit and is above U+00FF.
		/// </summary>
		private string Escape(string name)
		{
			StringBuilder sb = new StringBuilder(64);

			// first character must always be a letter or an underscore
			char firstChar = name[0];
			if (firstChar == '_' || char.IsLetter(firstChar))
			{
				sb.Append(firstChar);
			}
			else
			{	// escape the first character
				if (firstChar == '/')
				{
					sb.Append("_-");
				}
				else
				{
					sb.Append("_--");
					sb.Append(Convert.ToByte(firstChar).ToString("X2"));
				}
			}

			// check if name starts with XML => escape X
			int offset = 1;
			// Only names longer than two characters are checked; when the third character is not
			// 'L', the 'M' is copied here and the loop starts after it.
			if (firstChar == 'X' && name.Length > 2)
			{
				char nextChar = name[1];
				if (nextChar == 'M')
				{
					if (name[2] == 'L') // XML prefix
					{
						sb.Append(XMLPREFIX_ESCAPED_TO_APPEND);
						offset = 3;
					}
					else
					{
						sb.Append(nextChar);
						offset = 2;
					}
				}
			}

			// next n letters must be letters, digits, or underscore
			for (int i = offset; i < name.Length; i++)
			{
				char c = name[i];
				if (c == '_' || char.IsLetterOrDigit(c))
				{
					sb.Append(c);
				}
				else
				{
					if (c == '/')
					{
						sb.Append("_-");
					}
					else
					{
						sb.Append("_--");
						sb.Append(Convert.ToByte(c).ToString("X2"));
					}
				}
			}
			return sb.ToString();
		}

		//<*>
		private void OpenTag(string name)
		{
			OpenTag(HandleString(name, false));
		}

		private void OpenTag(int id)
		{
			streamOut.Write((byte)'<');
			streamOut.Write(id);
			streamOut.Write(NO_NAMESPACE_ID);
		}

		private void EndTag()
		{
			streamOut.Write((byte)'>');
		}

		/// <summary>
		/// Opens the element, writes the value by data type and closes it; a null or empty value
		/// leaves the element empty. A table gets a "lines" row count attribute before its rows,
		/// "0" when the table is null. A class field gets an href to the object, which is queued
		/// for the heap the first time it is seen. Floating and decimal values are written in
		/// scientific form, CDAY with a "--" prefix and UTC types with a "Z" suffix.
		/// </summary>
		private void Element(IRfcDataContainer dataContainer, int index, string tag)
		{
			OpenTag(tag);
			RfcDataType dataType = dataContainer.GetElementMetadata(index).DataType;
			switch (dataType)
			{
				case RfcDataType.XSTRING:
				case RfcDataType.BYTE:
					byte[] ba = (byte[])dataContainer.GetObject(index);
					// For BYTE fields a null object falls back to GetByteArray; XSTRING does not.
					if (ba == null && dataType == RfcDataType.BYTE)
					{
						ba = dataContainer.GetByteArray(index);
					}
					if (ba != null && ba.Length != 0)
					{
						streamOut.Write((byte)'B');
						streamOut.Write(ba.Length);
						streamOut.Write(ba);
					}
					break;
				case RfcDataType.STRUCTURE:
					IRfcStructure structure = dataContainer.GetStructure(index);
					if (structure != null)
					{
						Encode(structure);
					}
					break;
				case RfcDataType.TABLE:
					IRfcTable table = dataContainer.GetTable(index);
					if (table != null)
					{
						AddTableRowCount(table.RowCount);
						Encode(table);
					}
					else
					{
						AddTableRowCount(0);
					}
					break;
				case RfcDataType.CLASS:
					IRfcAbapObject objectAttribute = dataContainer.GetAbapObject(index, false);
					if (objectAttribute != null)
					{
						int referenceHashCode = objectAttribute.GetHashCode();
						Reference reference;
						if (!references.TryGetValue(referenceHashCode, out reference))
						{
							reference = new Reference(objectAttribute, this);
							references[referenceHashCode] = reference;
							referenceListForHeap.Push(reference);
						}
						EncodeAttribute(new StringBuilder(8).Append(OBJECT_REFERENCE_PREFIX).Append(reference.ReferenceID).ToString(), HREF, ref hrefID);
					}
					break;
				case RfcDataType.FLOAT:
				case RfcDataType.DECF16:
				case RfcDataType.DECF34:
				case RfcDataType.BCD:
					WriteByteArray(encoding.GetBytes(RfcScalarMetadata.CultureSensitiveToScientific(dataContainer.GetString(index))));
					break;
				case RfcDataType.DATE:
				case RfcDataType.TIME:
					WriteByteArray(encoding.GetBytes(dataContainer.GetCharArray(index)));
					break;
				case RfcDataType.CDAY:
					if (dataContainer.GetObject(index) != null)
					{
						WriteByteArray(encoding.GetBytes("--" + dataContainer.GetString(index)));
					}
					break;
				case RfcDataType.UTCLONG:
				case RfcDataType.UTCMINUTE:
				case RfcDataType.UTCSECOND:
					if (dataContainer.GetObject(index) != null)
					{
						WriteByteArray(encoding.GetBytes(dataContainer.GetString(index) + "Z"));
					}
					break;
				default:
					if (dataContainer.GetObject(index) != null)
					{
						WriteByteArray(encoding.GetBytes(dataContainer.GetString(index)));
					}
					break;
			}
			EndTag();
		}

		private void WriteByteArray(byte[] buffer)
		{
			// An empty array writes no text record, so the element stays empty.
			if (buffer.Length != 0)
			{
				streamOut.Write((byte)'T');
				streamOut.Write(buffer.Length);
				streamOut.Write(buffer);
			}
		}

		/// <summary>
		/// Writes the row count as a decimal string in the hint namespace, e.g. 12 rows gives the
		/// two bytes "12".
		/// </summary>
		private void AddTableRowCount(int numRows)
		{
			if (linesID == 0)
			{
				linesID = HandleString(LINES, false);
			}
			streamOut.Write((byte)'@');
			streamOut.Write(linesID);
			streamOut.Write(ASXHINT_NAMESPACE_ID);
            streamOut.Write((byte)'A');
			byte[] ba = encoding.GetBytes(numRows.ToString());
			streamOut.Write(ba.Length);
			streamOut.Write(ba);
		}

		/// <summary>
		/// Opens the heap element in the asx namespace, then binds the "cls" prefix to the global
		/// classes URI with ':' as in the header. The '*' record and CLS_NAMESPACE_ID follow the
		/// same pattern the header uses after its hint binding.
		/// </summary>
		private void StartHeap()
		{
			int heapId = HandleString("heap", false);
			streamOut.Write((byte)'<');
			streamOut.Write(heapId);
			streamOut.Write(ASX_NAMESPACE_ID);
			int referenceId = HandleString("cls", false);
			int namespaceId = HandleString(URI_ABAP_GLOBAL_CLASSES, true);
			streamOut.Write((byte)':');
			streamOut.Write(referenceId);
			streamOut.Write(namespaceId);
			streamOut.Write((byte)'*');
			streamOut.Write(CLS_NAMESPACE_ID);
		}
	}
}
