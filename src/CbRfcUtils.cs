/*
 * Shared helpers for the CbRfc wire format: they map RFC data types to wire type codes and sizes,
 * hold the protocol's flag and tag constants, decode packed dates and times, and size, pack and
 * unpack fixed-width bit fields. FieldPath walks the leaf columns of a possibly nested line type
 * one at a time. ColumnValues uses FieldPath to find a column's distinct values and give each row
 * a byte ordinal. ValuesCountToBitCount turns a value count into a bit width. BitWriter packs
 * values of that width into bytes for a compressor, and BitExtractorByte and BitExtractorLong read
 * them back from a deserializer's decompressor. The writer and extractors keep position state
 * between calls, so each one serves a single stream in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    using ULONG = System.UInt64;
    using USHORT = System.UInt16;
    using BYTE = System.Byte;
    using INT = System.Int32;
    using SAP.Middleware.Connector;

    /// <summary>
    /// Static-style container: apart from the nested helper types it holds only constants and
    /// stateless conversion methods.
    /// </summary>
    internal class CbRfcUtils
    {
        #region rfcttyp.h
        /// <summary>
        /// Backed by byte so a code fits in one byte. Numbers are explicit and have gaps at 10 and
        /// 15 to 18, so converting a byte keeps any value, named or not.
        /// </summary>
        internal enum CbRfcType : byte
        {
            UNKNOWN = 0,
            INT1 = 1,
            INT2 = 2,
            INT4 = 3,
            INT8 = 4,

            CHAR1 = 5,
            CHAR2 = 6,

            NUM1 = 7,
            NUM2 = 8,
            PBCD = 9,

            DATE1 = 11,
            DATE2 = 12,

            TIME1 = 13,
            TIME2 = 14,

            BIN_FLOAT64 = 19,
            UTCTIME = 20,
            DEC_FLOAT64 = 21,
            DEC_FLOAT128 = 22,

            RAW = 23,
            STRING = 24,
            XSTRING = 25,
            STRUCTURE = 26,
            TABLE = 27,
            STRUCTURE_REF = 28,

            UTCLONG = 29,
        }

        /// <summary>
        /// Character-like types pick the 2-variant when isUnicode is true and the 1-variant
        /// otherwise. For example, CHAR becomes CHAR2 for a Unicode partner and CHAR1 otherwise.
        /// Several date, time and duration types have no code of their own and fall onto plain
        /// integers: DTDAY, DTWEEK, DTMONTH and TSECOND become INT4, TMINUTE and CDAY become INT2,
        /// and UTCSECOND and UTCMINUTE become INT8. Any type not listed maps to UNKNOWN instead of
        /// throwing.
        /// </summary>
        internal static CbRfcType RfcDataTypeToCbRfcType(RfcDataType dt, bool isUnicode)
        {
            switch (dt)
            {
                case RfcDataType.CHAR:
                    return isUnicode ? CbRfcType.CHAR2 : CbRfcType.CHAR1;
                case RfcDataType.DATE:
                    return isUnicode ? CbRfcType.DATE2 : CbRfcType.DATE1;
                case RfcDataType.BCD:
                    return CbRfcType.PBCD;
                case RfcDataType.TIME:
                    return isUnicode ? CbRfcType.TIME2 : CbRfcType.TIME1;
                case RfcDataType.BYTE:
                    return CbRfcType.RAW;
                case RfcDataType.NUM:
                    return isUnicode ? CbRfcType.NUM2 : CbRfcType.NUM1;
                case RfcDataType.FLOAT:
                    return CbRfcType.BIN_FLOAT64;
                case RfcDataType.DTDAY:
                case RfcDataType.DTWEEK:
                case RfcDataType.DTMONTH:
                case RfcDataType.TSECOND:
                case RfcDataType.INT4:
                    return CbRfcType.INT4;
                case RfcDataType.TMINUTE:
                case RfcDataType.CDAY:
                case RfcDataType.INT2:
                    return CbRfcType.INT2;
                case RfcDataType.INT1:
                    return CbRfcType.INT1;
                case RfcDataType.DECF16:
                    return CbRfcType.DEC_FLOAT64;
                case RfcDataType.DECF34:
                    return CbRfcType.DEC_FLOAT128;
                case RfcDataType.STRING:
                    return CbRfcType.STRING;
                case RfcDataType.XSTRING:
                    return CbRfcType.XSTRING;
                case RfcDataType.UTCLONG:
                    return CbRfcType.UTCLONG;
                case RfcDataType.UTCSECOND:
                case RfcDataType.UTCMINUTE:
                case RfcDataType.INT8:
                    return CbRfcType.INT8;
                case RfcDataType.TABLE:
                    return CbRfcType.TABLE;
                case RfcDataType.STRUCTURE:
                    return CbRfcType.STRUCTURE;
                default:
                    return CbRfcType.UNKNOWN;
            }
        }
        /// <summary>
        /// True only for the six codes whose byte length is not fixed by the code itself.
        /// CbRfcTypeLength returns 0 for exactly these, so the length has to come from field
        /// metadata.
        /// </summary>
        internal static bool CbRfcTypeNeedsLength(CbRfcType cbRfcType)
        {
            switch (cbRfcType)
            {
                case CbRfcType.CHAR1:
                case CbRfcType.CHAR2:
                case CbRfcType.NUM1:
                case CbRfcType.NUM2:
                case CbRfcType.PBCD:
                case CbRfcType.RAW:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The size depends on isPartnerUnicode and not on the 1/2 variant. DATE1 asked for with a
        /// Unicode partner still gives 16 (8 characters at 2 bytes each), and TIME gives 12 instead
        /// of 6. Codes needing an explicit length, UNKNOWN, and any unlisted code give 0.
        /// </summary>
        internal static USHORT CbRfcTypeLength(CbRfcType type, bool isPartnerUnicode)
        {
            switch (type)
            {
                case CbRfcType.INT1: return 1;
                case CbRfcType.INT2: return 2;
                case CbRfcType.INT4: return 4;

                case CbRfcType.INT8:
                case CbRfcType.BIN_FLOAT64:
                case CbRfcType.DEC_FLOAT64:
                case CbRfcType.UTCLONG:
                    return 8;

                case CbRfcType.DATE1:
                case CbRfcType.DATE2:
                    return (USHORT)(isPartnerUnicode ? 16 : 8);

                case CbRfcType.TIME1:
                case CbRfcType.TIME2:
                    return (USHORT)(isPartnerUnicode ? 12 : 6);

                case CbRfcType.DEC_FLOAT128: return 16;

                // Strings, structures and tables carry no inline size here and share one fixed
                // marker value.
                case CbRfcType.STRING:
                case CbRfcType.XSTRING:
                // Pointer types
                case CbRfcType.STRUCTURE:
                case CbRfcType.TABLE:
                case CbRfcType.STRUCTURE_REF:
                    return 64; // evaluates to 7 bits (<128)
            }
            return 0;
        }

        #endregion

        #region full_duplex.h

        /// <summary>
        /// Names of the two serialization layouts, row by row or column by column.
        /// </summary>
        internal const string SERIALIZATION_FORMAT_ROW = "rowbased";
        internal const string SERIALIZATION_FORMAT_COL = "columnbased";

        /// <summary>
        /// UTF8_FLAG, TABLE_FLAG and LAST_CONV_BLOCK_FLAG all have the value 0x8000, so combined in
        /// one word they cannot be told apart.
        /// </summary>
        internal const USHORT UTF8_FLAG = 1 << 15;
        internal const USHORT TABLE_FLAG = 1 << 15;
        internal const USHORT SINGLE_CONV_BLOCK_FLAG = 1 << 14;
        internal const USHORT LAST_CONV_BLOCK_FLAG = 1 << 15;
        /// <summary>
        /// 65535 is the largest USHORT, so string blocks, xstring blocks and row-count blocks each
        /// fit a 16-bit length.
        /// </summary>
        internal const USHORT STRING_BLOCK_SIZE = (1 << 16) - 1;
        internal const USHORT XSTRING_BLOCK_SIZE = (1 << 16) - 1;
        /// <summary>
        /// Three adjacent bits, 0x1000, 0x2000 and 0x4000, so they can be OR-ed together in one
        /// metadata word.
        /// </summary>
        internal const USHORT METADATA_WITH_TYPE = 1 << 12;
        internal const USHORT METADATA_SENT_FLAG = 1 << 13;
        internal const USHORT METADATA_CONTAINS_NAME = 1 << 14;
        internal const USHORT MAX_ROW_COUNT_BLOCK_SIZE = (1 << 16) - 1;

        /// <summary>
        /// LAN and WAN are internal, while OFF is private and only reachable through
        /// SerializationMask.
        /// </summary>
        internal const string NETWORK_LAN = "LAN";
        internal const string NETWORK_WAN = "WAN";
        private const string NETWORK_OFF = "OFF";

        /// <summary>
        /// All three masks share the bits 0x21D1. LAN adds 0x4000, the value of
        /// LZ4_COMPRESSION_MASK. WAN adds 0x8000, the value of ZLIB_COMPRESSION_MASK, plus 0x0200.
        /// </summary>
        private const USHORT DEFAULT_LAN_MASK = 0x61D1;
        private const USHORT DEFAULT_WAN_MASK = 0xA3D1;
        private const USHORT DEFAULT_OFF_MASK = 0x21D1;

        /// <summary>
        /// Matching is exact and case-sensitive, so "lan" is rejected. A null network matches no
        /// case and also ends in the exception.
        /// </summary>
        internal static USHORT SerializationMask(string network)
        {
            switch (network)
            {
                case NETWORK_LAN:
                    return DEFAULT_LAN_MASK;
                case NETWORK_WAN:
                    return DEFAULT_WAN_MASK;
                case NETWORK_OFF:
                    return DEFAULT_OFF_MASK;
                default:
                    throw new RfcInvalidParameterException("invalid network: " + RfcUtilities.RobustToString(network));
            }
        }

        /// <summary>
        /// Requires pcs above 1, and a language that is empty or does not begin with one of the
        /// characters 1, 3, J or M. The IsNullOrEmpty test comes first so that lang[0] is never
        /// read on an empty or null string. For example, pcs 2 with lang "E" gives true, pcs 2 with
        /// "J" gives false, and pcs 1 always gives false.
        /// </summary>
        internal static bool SendAsUTF8(RfcControl ctrl)
        {
            return ctrl.pcs > 1 && (string.IsNullOrEmpty(ctrl.lang) || "13JM".IndexOf(ctrl.lang[0]) < 0);
        }

        #endregion

        #region rfcgzip.c

        internal const BYTE CBRFC_GZIP = 0x47;
        /// <summary>
        /// 0x47 | 0x10 = 0x57.
        /// </summary>
        internal const BYTE CBRFC_GZIP_END = (CBRFC_GZIP | 0x10);
        internal const BYTE CBRFC_LZ4 = 0x34;
        internal const BYTE CBRFC_TIME_BITSCOUNT = 17;

        /// <summary>
        /// Two separate bits, so both compression kinds can be flagged in one 16-bit word.
        /// </summary>
        internal const USHORT ZLIB_COMPRESSION_MASK = 1 << 15;
        internal const USHORT LZ4_COMPRESSION_MASK = 1 << 14;

        internal const INT SEGMENT_SIZE = 27994;
        internal const int RFC_ABAP_NAME_LENGTH = 30;
        /// <summary>
        /// Lowest protocol version accepted and the version this side sends.
        /// </summary>
        internal const BYTE SERIALIZATION_PROTOCOL_VERSION_MIN = 2;
        internal const BYTE SERIALIZATION_PROTOCOL_VERSION_TO_USE = 3; // 0x00000003
        internal const BYTE CBRFC_SEGMENT_BEGIN = 94;           //  0x5e
        internal const BYTE CBRFC_LAST_SEGMENT_BEGIN = 36;          //  0x24
        internal const BYTE CBRFC_HEADER = 72;                      // 0x48

        #region structure params

        /// <summary>
        /// These tag values overlap with the compression modes below. PARAM_DELTA_NO_DATA and
        /// COMPR_MODE_PACKED are both 66, and COLUMNS_REQUEST_BY_NAME and COMPR_MODE_TABLE are both
        /// 75, so a tag byte is only unique within its own group.
        /// </summary>
        internal const BYTE PARAM_DELTA_NO_DATA = 66;
        internal const BYTE EXECUTE = 69;
        internal const BYTE TABLE_DELTA = 65;
        internal const BYTE METADATA = 68;
        internal const BYTE TABLE_LINE_DELTA = 70;
        internal const BYTE PARAM_WITH_METADATA = 81;
        internal const BYTE PARAM_REQUEST_BY_NAME = 84;
        internal const BYTE COLUMNS_REQUEST_BY_NAME = 75;

        #endregion structure params

        #region compression

        internal const BYTE COMPR_INITIAL = 73;
        internal const BYTE COMPR_MODE_TABLE = 75;
        internal const BYTE COMPR_MODE_NONE = 78;
        internal const BYTE COMPR_MODE_NUM = 77;
        internal const BYTE COMPR_MODE_CHAR = 79;
        internal const BYTE COMPR_MODE_BIN_TRIM_RIGHT = 76;
        internal const BYTE COMPR_MODE_XSTRING = 88;
        internal const BYTE COMPR_MODE_STRING = 83;
        internal const BYTE COMPR_MODE_CHAR_VAR_LEN = 67;
        internal const BYTE COMPR_MODE_NUM_VAR_LEN = 71;
        internal const BYTE COMPR_MODE_PACKED = 66;
        internal const BYTE COMPR_MODE_VALUE = 86;
        internal const BYTE COMPR_MODE_INTEGER = 50;
        internal const BYTE COMPR_MODE_TIME = 72;
        internal const BYTE COMPR_MODE_DATE = 74;

        internal const BYTE COMPR_LIMIT_BIN = 15; // 1 * number of length bits + 14
        internal const BYTE COMPR_LIMIT_INT_ROWS = 21;
        internal const USHORT COMPR_LIMIT_CHAR_AS_STRING = 0x3FFF;
        internal const USHORT COMPR_LIMIT_CHAR_SHORT = 4;
        /// <summary>
        /// Cap on distinct values in ScanTable. Ordinals stop at 254 so each fits in one byte, and
        /// the 256th distinct value makes the scan give up.
        /// </summary>
        internal const USHORT COMPR_LIMIT_DISTINCT_VALUES = 0xFF;

        #region method helpers

        /// <summary>
        /// Bits 0 to 5 hold seconds, bits 6 to 11 minutes, and everything from bit 12 up hours;
        /// each part is written as two decimal digits. For example, l = (13 &lt;&lt; 12) | (45
        /// &lt;&lt; 6) | 7 = 56135 gives "134507". Hours are not masked, so any bits above bit 12
        /// count toward them.
        /// </summary>
        internal static string LongToTime(ULONG l)
        {
            StringBuilder sb = new StringBuilder(6);
            sb.Append((char)((l >> 12) / 10 + '0'));
            sb.Append((char)((l >> 12) % 10 + '0'));
            sb.Append((char)((l >> 6 & 0x3F) / 10 + '0'));
            sb.Append((char)((l >> 6 & 0x3F) % 10 + '0'));
            sb.Append((char)((l & 0x3F) / 10 + '0'));
            sb.Append((char)((l & 0x3F) % 10 + '0'));
            return sb.ToString();
        }
        /// <summary>
        /// Bits 0 to 4 hold the day, bits 5 to 8 the month, and bits 9 and up the year offset from
        /// minValue. Months 13, 14 and 15 are markers for an empty string, an all-zero date and an
        /// all-nine date. Month 0 throws. For example, with minValue 1900, l = (124 &lt;&lt; 9) |
        /// (3 &lt;&lt; 5) | 15 = 63599 gives "20240315".
        /// </summary>
        internal static string LongToDate(long l, short minValue)
        {
            BYTE month = (BYTE)(l >> 5 & 0xF);
            switch (month)
            {
                case 13:
                    return string.Empty;
                case 14:
                    return "00000000"; // zeroDate
                case 15:
                    return "99999999"; // infiniteDate
                case 0:
                    throw new RfcInvalidStateException(string.Format("invalid month 00 extracted from 0x{0}", l.ToString("X")));
                default:
                    return ((l >> 9) + minValue).ToString("0000") + month.ToString("00") + (l & 0x1F).ToString("00");
            }
        }

        /// <summary>
        /// Counts leaf columns. A FLAT structure uses its element count directly. ANONYMOUS and
        /// NESTED ones recurse into every STRUCTURE field, and any other field, tables included,
        /// counts as one column. For example, fields A, S{X, Y} and B give 4. Any other nesting
        /// type throws.
        /// </summary>
        internal static uint FlatStructureColumnCount(RfcStructureMetadata smd)
        {
            switch (smd.NestingType)
            {
                case RfcStructureNestingType.FLAT:
                    return Convert.ToUInt32(smd.ElementCount);
                case RfcStructureNestingType.ANONYMOUS:
                case RfcStructureNestingType.NESTED:
                    uint columnCount = 0;
                    for (int i = 0; i < smd.FieldCount; i++)
                    {
                        if (smd[i].DataType == RfcDataType.STRUCTURE)
                        {
                            columnCount += FlatStructureColumnCount((RfcStructureMetadata)smd[i].TypeMetadata);
                        }
                        else
                            columnCount++;
                    }
                    return columnCount;
            }
            throw new RfcInvalidStateException(string.Format("cannot compute number of columns for structure {0} since nesting type is unknown", smd.Name));
        }

        /// <summary>
        /// Number of bits needed to give valuesCount values distinct codes 0 to valuesCount-1,
        /// which is ceil(log2(n)). For example, 1 gives 0, 2 gives 1, 5 gives 3 (4 is shifted three
        /// times to reach 0), and 256 gives 8. Zero or negative counts give 0.
        /// </summary>
        internal static BYTE ValuesCountToBitCount(int valuesCount)
        {
            BYTE bitCounter = 0;
            valuesCount--;
            while (valuesCount > 0)
            {
                valuesCount >>= 1;
                bitCounter++;
            }
            return bitCounter;
        }
        /// <summary>
        /// Bits needed to store value - minValue for values up to maxValue. For example, min 10 and
        /// max 17 give range 7 and 3 bits, while min equal to max gives 0 bits. In an unchecked
        /// context the subtraction and ulong cast give the true distance even when it exceeds
        /// long.MaxValue, so the result is at most 64.
        /// </summary>
        internal static BYTE IntRangeToBitCount(long minValue, long maxValue)
        {
            BYTE bitCount = 0;
            ULONG valueRange = (ULONG)(maxValue - minValue);
            while (valueRange > 0)
            {
                valueRange >>= 1;
                bitCount++;
            }
            return bitCount;
        }

        #endregion

        #endregion

        #endregion rfcgzip.c

        #region helper types

        /// <summary>
        /// Depth-first cursor over the leaf fields of a line type, descending into nested
        /// structures. fieldIndices[d] is the position at depth d. smdStack holds the metadata of
        /// each level with the innermost on top, and the two always have the same depth.
        /// </summary>
        internal class FieldPath
        {
            private List<int> fieldIndices;
            private Stack<RfcStructureMetadata> smdStack = new Stack<RfcStructureMetadata>();

            internal FieldPath(RfcStructureMetadata smd)
            {
                fieldIndices = new List<int>();
                Init(smd);
            }
            /// <summary>
            /// Pushes a level at index 0 and keeps descending while the first field is itself a
            /// structure, so the cursor always rests on a leaf. A structure with no elements fails
            /// on smd[0].
            /// </summary>
            private void Init(RfcStructureMetadata smd)
            {
                smdStack.Push(smd);
                fieldIndices.Add(0);
                if (smd[0].DataType == RfcDataType.STRUCTURE)
                    Init((RfcStructureMetadata)smd[0].TypeMetadata);
            }
            /// <summary>
            /// Indices joined by '/' from outermost to innermost, for example "1/0" for the first
            /// field inside the second top-level field.
            /// </summary>
            internal string CurrentPath
            {
                get
                {
                    var builder = new StringBuilder();
                    for (int depth = 0; depth < this.fieldIndices.Count; depth++)
                    {
                        if (depth > 0)
                        {
                            builder.Append('/');
                        }
                        builder.Append(this.fieldIndices[depth]);
                    }
                    return builder.ToString();
                }
            }
            internal bool IsNested()
            {
                return this.fieldIndices.Count > 1;
            }
            /// <summary>
            /// Index of the current leaf within its innermost structure. Use it together with
            /// LocateStructure to reach the value.
            /// </summary>
            internal int GetElementIndex()
            {
                return this.fieldIndices[this.fieldIndices.Count - 1];
            }
            /// <summary>
            /// Advances the innermost index. If that runs past the end of its structure, the level
            /// is popped and the parent's index is advanced instead, and the loop repeats. Landing
            /// on a structure field descends to its first leaf through Init. For example, for [A,
            /// S{X, Y}, B] successive calls move the path from "0" to "1/0", "1/1", "2", and then
            /// return false. After false the path is empty, so the other members may no longer be
            /// used.
            /// </summary>
            internal bool Next()
            {
                int i = this.fieldIndices.Count - 1;
                while (i >= 0)
                {
                    RfcStructureMetadata smd = this.smdStack.Peek();
                    if (++this.fieldIndices[i] < smd.ElementCount)
                    {
                        if (smd[this.fieldIndices[i]].DataType == RfcDataType.STRUCTURE)
                            Init((RfcStructureMetadata)smd[this.fieldIndices[i]].TypeMetadata);
                        return true;
                    }
                    this.smdStack.Pop();
                    this.fieldIndices.RemoveAt(i--);
                }
                return false;
            }
            /// <summary>
            /// Follows every level except the last through GetStructure(index) and returns the
            /// structure that directly holds the current leaf.
            /// </summary>
            internal IRfcStructure LocateStructure(IRfcStructure strct)
            {
                int i = 0;
                while (i + 1 < this.fieldIndices.Count)
                {
                    strct = strct.GetStructure(this.fieldIndices[i++]);
                }
                return strct;
            }
            /// <summary>
            /// Same walk as LocateStructure but through GetStructure(index, false). If any level
            /// gives null, the element is reported as initial without reaching the leaf. The cast
            /// requires the final structure to be an RfcStructure.
            /// </summary>
            internal bool IsElementValueInitial(IRfcStructure strct, int elementIndex)
            {
                int i = 0;
                while (strct != null && i + 1 < this.fieldIndices.Count)
                {
                    strct = strct.GetStructure(this.fieldIndices[i++], false);
                }
                return strct == null ? true : ((RfcStructure)strct).IsElementValueInitial(elementIndex);
            }
            /// <summary>
            /// Returns null instead of a value when any enclosing level gives null, with the same
            /// non-creating walk as IsElementValueInitial.
            /// </summary>
            internal object GetElementValue(IRfcStructure strct, int elementIndex)
            {
                int i = 0;
                while (strct != null && i + 1 < this.fieldIndices.Count)
                {
                    strct = strct.GetStructure(this.fieldIndices[i++], false);
                }
                return strct == null ? null : strct.GetObject(elementIndex);
            }

            /// <summary>
            /// Walks the metadata instead of the data, so it can run against a table's line type
            /// without any row.
            /// </summary>
            internal RfcFieldMetadata GetElementMetadata(RfcStructureMetadata smd)
            {
                int i = 0;
                while (i + 1 < this.fieldIndices.Count)
                {
                    smd = (RfcStructureMetadata)smd[this.fieldIndices[i++]].TypeMetadata;
                }
                return smd[this.fieldIndices[i]];
            }

            /// <summary>
            /// Stack.ToArray lists the innermost level first, so index Length-i-1 pairs depth i
            /// with its own structure. For example, a result reads "LINE[1] /
            /// &lt;anonymous&gt;[0]".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                RfcStructureMetadata[] smdArray = smdStack.ToArray();
                for (int i = 0; i < fieldIndices.Count; i++)
                {
                    if (i > 0)
                        sb.Append(' ').Append('/').Append(' ');

                    string name = smdArray[smdArray.Length - i - 1].Name;
                    sb.Append(string.IsNullOrEmpty(name) ? "<anonymous>": name).Append('[').Append(fieldIndices[i]).Append(']');
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads values of bitCount bits, most significant first, from bytes taken one at a time
        /// from the deserializer's decompressor. bitReservoir keeps unread bits left-aligned, and
        /// bitsAvailable counts them.
        /// </summary>
        internal class BitExtractorByte
        {

            private const byte reservoirBitCount = 8;
            private CbRfcDeserializer deserializer;
            private byte bitReservoir = 0;
            private readonly byte bitMask;
            private readonly byte bitCount;
            private readonly byte shift;
            private byte bitsAvailable;

            internal BitExtractorByte(CbRfcDeserializer deserializer, byte bitCount)
            {
                this.deserializer = deserializer;
                this.bitCount = bitCount;
                if (bitCount > reservoirBitCount)
                    throw new RfcInvalidStateException(string.Format("illegal number of bits ({0}) exceeding maximum of {1} in BitExtractor", bitCount, reservoirBitCount));
                this.shift = Convert.ToByte(reservoirBitCount - bitCount);
                // Keeps the top bitCount bits of a byte. For example, bitCount 3 gives shift 5 and
                // mask 0xE0.
                this.bitMask = Convert.ToByte((0xFF << shift) & 0xFF); // transform unsigned int to byte
            }

            /// <summary>
            /// Rounds up to whole bytes, for example 17 bits to 3 bytes.
            /// </summary>
            internal static int BytesCountForBits(long bitsCount)
            {
                int bytesCount = Convert.ToInt32(bitsCount >> 3);
                if ((bitsCount & 0x7) != 0)
                    bytesCount++;
                return bytesCount;
            }

            /// <summary>
            /// When the reservoir is short, the leftover high bits are joined with the new byte
            /// shifted right by bitsAvailable. The reservoir then becomes the new byte with the
            /// consumed bits shifted out. For example, with bitCount 3 and first byte 0xB3
            /// (10110011), the first call gives 5 and leaves 0x98 with 5 bits, and the second gives
            /// 4 and leaves 0xC0 with 2 bits. A failed read returns false before any field changes,
            /// so a repeated call starts from the same state.
            /// </summary>
            internal bool TryFetchNext(out byte next)
            {
                next = 0;
                // Width 0 consumes nothing and always yields 0; BitWriter with width 0 likewise
                // emits nothing.
                if (bitCount == 0)  // simple compression for 0 column length (e.g. empty tables)
                    return true;
                byte nextFromReservoir = this.bitReservoir;
                if (this.bitCount > this.bitsAvailable)
                {
                    byte fetchedFromDeserializer;
                    if (!deserializer.Decompressor.TryRead(out fetchedFromDeserializer))
                        return false;
                    nextFromReservoir |= Convert.ToByte((bitReservoir = fetchedFromDeserializer) >> bitsAvailable);
                    int shiftcount = bitCount - this.bitsAvailable;
                    bitsAvailable = Convert.ToByte(reservoirBitCount - shiftcount);
                    if (shiftcount < reservoirBitCount)
                    {
                        bitReservoir <<= shiftcount;
                    }
                    else
                        bitReservoir = 0;
                }
                else
                {
                    bitReservoir <<= this.bitCount;
                    bitsAvailable -= bitCount;
                }
                next = Convert.ToByte((nextFromReservoir & bitMask)  >> shift);
                return true;
            }
        }
        /// <summary>
        /// 64-bit version of BitExtractorByte that refills with whole 64-bit words read by
        /// TryReadUInt64, using the connection's conv_int setting.
        /// </summary>
        internal class BitExtractorLong
        {
            private const byte reservoirBitCount = 64;
            private CbRfcDeserializer deserializer;
            private ulong bitReservoir = 0;
            private readonly ulong bitMask;
            private readonly byte bitCount;
            private readonly byte shift;
            private byte bitsAvailable;

            /// <summary>
            /// Rounds bits up to bytes and then up to a multiple of 8, because data is consumed in
            /// whole 64-bit words. For example, 70 bits become 9 bytes and then 16.
            /// </summary>
            internal static int BytesCountForBits(int bitsCount)
            {
                int bytesCount = (bitsCount & 0x7) > 0 ? (bitsCount >> 3) + 1 : bitsCount >> 3;
                int modulo = bytesCount % 8;
                return (modulo > 0) ? (bytesCount + 8 - modulo) : bytesCount;
            }

            internal BitExtractorLong(CbRfcDeserializer deserializer, byte bitCount)
            {
                this.deserializer = deserializer;
                this.bitCount = bitCount;
                if (bitCount > reservoirBitCount)
                    throw new RfcInvalidStateException(string.Format("illegal number of bits ({0}) exceeding maximum of {1} in BitExtractor", bitCount, reservoirBitCount));
                this.shift = Convert.ToByte((reservoirBitCount) - bitCount);
                // For bitCount 64 the shift is 0 and the mask is all ones.
                this.bitMask = 0xFFFFFFFFFFFFFFFF << shift;
            }

            internal bool TryFetchNext(out long next)
            {
                next = 0;
                if (bitCount == 0)  // simple compression for 0 column length (f.e. empty tables)
                    return true;
                ulong nextFromReservoir = this.bitReservoir;
                if (this.bitCount > this.bitsAvailable)
                {
                    ulong fetchedFromDeserializer;
                    if (!deserializer.Decompressor.TryReadUInt64(out fetchedFromDeserializer, deserializer.Connection.control.conv_int))
                        return false;
                    nextFromReservoir |= Convert.ToUInt64((bitReservoir = fetchedFromDeserializer) >> bitsAvailable);
                    int shiftcount = bitCount - bitsAvailable;
                    // The shiftcount guard matters here: C# masks a ulong shift count to 6 bits,
                    // so shifting by 64 would leave the word unchanged instead of clearing it.
                    bitsAvailable = Convert.ToByte(reservoirBitCount - shiftcount);
                    if (shiftcount < reservoirBitCount)
                    {
                        bitReservoir <<= shiftcount;
                    }
                    else
                        bitReservoir = 0;
                }
                else
                {
                    bitReservoir <<= this.bitCount;
                    bitsAvailable -= bitCount;
                }
                next = (long)((nextFromReservoir & bitMask) >> shift);
                return true;
            }
        }
        /// <summary>
        /// Inverse of BitExtractorByte: packs values of bitCount bits, most significant first, into
        /// bytes appended to the compressor. shift is where the next value's low bit lands in the
        /// pending byte, and a negative shift means the value spills into the next byte.
        /// </summary>
        internal class BitWriter
        {
            private const byte bitsPerByte = 8;
            private CbRfcCompressionBase compressor;
            private readonly byte bitCount;
            private readonly byte initialShift;
            private int shift;
            private byte bits = 0x00;

            internal BitWriter(CbRfcCompressionBase compressor, byte bitCount)
            {
                if (bitCount > bitsPerByte)
                    throw new RfcInvalidParameterException(string.Format("illegal number of bits ({0} > {1})", bitCount, bitsPerByte));
                this.compressor = compressor;
                this.bitCount = bitCount;
                this.initialShift = Convert.ToByte(bitsPerByte - bitCount);
                this.shift = initialShift;
            }
            /// <summary>
            /// A filled byte is appended lazily, only when a later value no longer fits. For
            /// example, with bitCount 3, writing 5, 4 and 6 appends 0xB3 and leaves the last bit of
            /// 6 (0) at the top of the next byte, with shift set to 4. Values are not masked to
            /// bitCount.
            /// </summary>
            internal void Write(byte b)
            {
                if (shift < 0)
                {
                    bits |= (byte)(b >> -shift);
                    compressor.Append(bits);
                    bits = (byte)(b << (shift = bitsPerByte + shift));
                }
                else
                {
                    bits |= (byte)(b << shift);
                }
                shift -= bitCount;
            }
            /// <summary>
            /// Must be called after the last Write, or the pending byte is lost even when it is
            /// full. Nothing is appended if no bits were written since the last append, which
            /// includes every case with width 0. Flush also resets the writer for a new run.
            /// </summary>
            internal void Flush()
            {
                if (shift < initialShift)
                {
                    compressor.Append(bits);
                }
                bits = 0;
                shift = initialShift;
            }
        }
        /// <summary>
        /// Value-compression analysis for one table column. It maps each distinct value to a byte
        /// ordinal and records each row's ordinal. The dictionary and row array are reused across
        /// scans.
        /// </summary>
        internal class ColumnValues
        {
            private Dictionary<ElementValue, byte> distinctValuesToOrdinals;
            private byte[] rowToValueIndex;

            /// <summary>
            /// True only when there are at least two rows, the column type sits before TABLE in
            /// RfcDataType, and every row equals row 0. It reads through GetElementValue, so a
            /// missing nested structure contributes a null value.
            /// </summary>
            internal bool SingleValue(IRfcTable table, FieldPath fieldPath)
            {
                if (table.RowCount < 2 || fieldPath.GetElementMetadata(table.Metadata.LineType).DataType >= RfcDataType.TABLE)
                    return false;
                int elementIndex = fieldPath.GetElementIndex();

                ElementValue distinctValue = new ElementValue();
                distinctValue.SetValue(fieldPath.GetElementValue(table[0], elementIndex));
                int i = 0;
                ElementValue currentElementValue = new ElementValue();
                while (++i < table.RowCount)
                {
                    currentElementValue.SetValue(fieldPath.GetElementValue(table[i], elementIndex));
                    if (!distinctValue.Equals(currentElementValue))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Gives ordinals in order of first appearance. For example, column values A, B, A, C
            /// give rows 0, 1, 0, 2, 3 distinct values and 2 bits per value. It returns false for
            /// fewer than two rows, a type from TABLE onward, or more than 255 distinct values.
            /// </summary>
            internal bool ScanTable(IRfcTable table, FieldPath fieldPath)
            {
                bool execTracingApi = RfcUtilities.IsTraceOn(RfcTracing.CODEC_TRACING);
                if (execTracingApi)
                {
                    RfcTrace.BeginApi(this, MethodInfo.GetCurrentMethod(), table.Metadata.Name, fieldPath);
                    RfcTrace.WriteText("Scanning column {0} ({3}) of table {1} [{2}] ({4} rows) to ascertain feasability of value compression", fieldPath.CurrentPath, table.Metadata.Name, table.Metadata.LineType.Name, fieldPath.GetElementMetadata(table.Metadata.LineType).DataType, table.RowCount);
                }
                try
                {
                    // Cleared at the start of every scan, so the early false return leaves
                    // DistinctValuesCount at 0.
                    if (this.distinctValuesToOrdinals == null)
                        this.distinctValuesToOrdinals = new Dictionary<ElementValue, byte>();
                    else
                        this.distinctValuesToOrdinals.Clear();
                    if (table.RowCount < 2 || fieldPath.GetElementMetadata(table.Metadata.LineType).DataType >= RfcDataType.TABLE)
                    {
                        if (execTracingApi)
                        {
                            RfcTrace.WriteText("Using value compression abandoned: table has fewer than two rows or data type of column cannot be value-compressed");
                            RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), false.ToString());
                        }
                        return false;
                    }
                    // Reallocated only when the row count changes, so after an aborted scan the
                    // array can still hold ordinals from this or an earlier scan.
                    if (this.rowToValueIndex == null || this.rowToValueIndex.Length != table.RowCount)
                        this.rowToValueIndex = new byte[table.RowCount];

                    int elementIndex = fieldPath.GetElementIndex();
                    RfcFieldMetadata fmd = fieldPath.GetElementMetadata(table.Metadata.LineType);
                    byte valueOrdinal;
                    ushort distinctValueOrdinalHelper = 0;

                    ElementValue currentElementValue = new ElementValue();

                    for (int i = 0; i < table.RowCount; i++)
                    {
                        IRfcStructure strct = fieldPath.LocateStructure(table[i]);

                        currentElementValue.SetValue(strct, elementIndex);

                        if (!distinctValuesToOrdinals.TryGetValue(currentElementValue, out valueOrdinal))
                        {
                            if (distinctValueOrdinalHelper >= COMPR_LIMIT_DISTINCT_VALUES)
                            {
                                // Clearing makes DistinctValuesCount 0 after an abort, so no
                                // partial result looks usable.
                                distinctValuesToOrdinals.Clear();
                                if (execTracingApi)
                                {
                                    RfcTrace.WriteText("Using value compression abandoned: number of distinct values exceeded {0}", COMPR_LIMIT_DISTINCT_VALUES);
                                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), false.ToString());
                                }
                                return false;
                            }
                            distinctValuesToOrdinals.Add(currentElementValue, valueOrdinal  = Convert.ToByte(distinctValueOrdinalHelper++));
                            // The instance just added is now a dictionary key. Reusing it for the
                            // next row would change the key and its hash inside the dictionary, so
                            // a fresh one is made.
                            currentElementValue = new ElementValue();
                        }
                        this.rowToValueIndex[i] = valueOrdinal;
                    }
                    if (execTracingApi)
                    {
                        RfcTrace.WriteKeyValue("Column data type", fieldPath.GetElementMetadata(table.Metadata.LineType).TypeMetadata.GetDescription(), true);
                        RfcTrace.WriteKeyValue("Number of table rows", table.RowCount.ToString(), true);
                        RfcTrace.WriteKeyValue("Distinct values", distinctValuesToOrdinals.Count().ToString(), true);
                        RfcTrace.WriteKeyValue("Bits per value", ValuesCountToBitCount(distinctValueOrdinalHelper).ToString(), true);
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), true.ToString());
                    }
                    return true;
                }
                catch (Exception e)
                {
                    if (execTracingApi)
                    {
                        RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
                    }
                    // Rethrown with the original stack after the trace records the failure.
                    throw;
                }
            }

            internal int DistinctValuesCount
            {
                get
                {
                    return distinctValuesToOrdinals == null ? 0 : distinctValuesToOrdinals.Count;
                }
            }
            internal byte[] RowToValueIndex
            {
                get
                {
                    return this.rowToValueIndex;
                }
            }
            /// <summary>
            /// Inverts the map so that array index equals ordinal. It needs a dictionary created by
            /// ScanTable. Each entry keeps the structure and index of the first row that produced
            /// that value.
            /// </summary>
            internal ElementValue[] GetDistinctValues()
            {
                ElementValue[] distinctValues = new ElementValue[distinctValuesToOrdinals.Count];
                foreach (var value in distinctValuesToOrdinals.Keys)
                {
                    distinctValues[distinctValuesToOrdinals[value]] = value;
                }
                return distinctValues;
            }
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Wraps a column value for use as a dictionary key. It compares byte arrays by content and
        /// other values through RfcUtilities.IsValueEqual, and can remember which structure and
        /// element the value came from.
        /// </summary>
        internal class ElementValue
        {
            private IRfcStructure strct;
            private int elementIndex;
            private object value;
            private byte[] valueAsByteArray;

            /// <summary>
            /// Caches the value as byte[] when it is one, so Equals and GetHashCode can treat it by
            /// content.
            /// </summary>
            internal void SetValue(IRfcStructure strct, int elementIndex)
            {
                this.value = (this.strct = strct).GetObject(this.elementIndex = elementIndex);
                this.valueAsByteArray = this.value as byte[];
            }

            /// <summary>
            /// Marks the value as having no source, with index -1 and no structure.
            /// valueAsByteArray is left as it was.
            /// </summary>
            internal void SetValue(object value)
            {
                this.value = value;
                this.elementIndex = -1;
                this.strct = null;
            }

            internal IRfcStructure Structure
            {
                get
                {
                    return this.strct;
                }
            }
            internal int ElementIndex
            {
                get
                {
                    return this.elementIndex;
                }
            }

            /// <summary>
            /// When this side holds a byte array, the other side must also be a byte array with the
            /// same bytes. Otherwise comparison goes to RfcUtilities.IsValueEqual.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ElementValue))
                    return false;
                obj = ((ElementValue)obj).value;
                if (valueAsByteArray != null)
                {
                    byte[] byteArray = obj as byte[];
                    return byteArray != null && valueAsByteArray.SequenceEqual(byteArray);
                }
                return RfcUtilities.IsValueEqual(value, obj);
            }

            /// <summary>
            /// Byte arrays hash by length, so arrays with equal content get equal hashes,
            /// consistent with the content comparison in Equals. Null hashes to 0.
            /// </summary>
            public override int GetHashCode()
            {
                if (value == null)
                    return 0;
                if (valueAsByteArray != null)
                    return valueAsByteArray.Length;
                return value.GetHashCode();
            }
        }

        /// <summary>
        /// REWRITE_TABLE is another name for TABLE_DELTA (both 2), so the two cannot appear as
        /// separate case labels in one switch.
        /// </summary>
        internal enum CbRfcTableDeltaState
        {
            NO_DELTA = 0,
            LINE_DELTA = 1,
            TABLE_DELTA = 2,
            REWRITE_TABLE = TABLE_DELTA
        }
        #endregion
    }

}
