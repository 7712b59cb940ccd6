/*
 * Builds fixed-layout protocol records and converts numbers between host order and the big-endian
 * order the wire records use. The record structs call RfcNumberConverter in their constructors, so
 * their fields already hold wire-order values ready to copy out. Codepages travel as four bytes
 * holding decimal digit values 0–9, not ASCII digits. Floats are converted by an unconditional
 * byte reversal.
 */
using System;

namespace SAP.Middleware.Connector
{
    #region Binary PROTOCOL data decrlartaions

    //IOCTL stuff:
    #region binary IOCTL datastructures

    struct RFCPRO_HEADER
    {
        /// <summary>
        /// Eight bytes: a two-byte id, a two-byte short length and a four-byte long length starting
        /// at offset 4.
        /// </summary>
        internal const short Size = 8;
        internal const short OffsetOfLeng32 = 4;

        internal Int16 rid;
        internal Int16 leng16; // <= 65535>
        internal Int32 leng32; // -1 if leng16>=0xffff

        internal RFCPRO_HEADER(RFCID rid, int length)
        {
            // Casting through ushort and then short keeps the 16-bit pattern of the enum value
            // before the byte swap.
            this.rid = RfcNumberConverter.Int16ToSAP_INT2((short)((ushort)rid));
            // Lengths below 65535 fit the short field; 65535 itself and larger take the long
            // branch. For example, 100 is stored in leng16 with leng32 0, while 70000 sets leng16
            // to -1 and puts 70000 in leng32.
            if (length < ushort.MaxValue)
            {
                this.leng16 = RfcNumberConverter.Int16ToSAP_INT2((short)length);
                this.leng32 = 0;
            }
            else
            {
                // -1 has all bits set, so it needs no byte-order conversion.
                this.leng16 = -1;
                this.leng32 = RfcNumberConverter.Int32ToSAP_INT4(length);
            }

        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Reviewed.")]
    struct RFCPRO_END
    {
        internal Int16 rid;
        internal const short Size = 2;

        internal RFCPRO_END(RFCID rid)
        {
            this.rid = RfcNumberConverter.Int16ToSAP_INT2((short)((ushort)rid));
        }
    }

    /// <summary>
    /// Unlike the other records, these three 4-byte fields (12 bytes) are stored as given, without
    /// byte-order conversion.
    /// </summary>
    struct DELTA_LOG
    {
        internal Int32 opcode;
        internal Int32 objectId;
        internal Int32 line;
        internal const short Size = 12;

        internal DELTA_LOG(Int32 opcode, Int32 objectId, Int32 line)
        {
            this.opcode = opcode;
            this.objectId = objectId;
            this.line = line;
        }

        internal void Reset()
        {
            this.opcode = 0;
            this.objectId = 0;
            this.line = 0;
        }
    }
    #endregion

    #endregion

    class RfcNumberConverter
    {
        //methods to convert between SAP data types (INT2) and host address space
        internal static Int16 Int16ToSAP_INT2(Int16 val) {
            // On little-endian hosts this swaps the bytes and on big-endian hosts it is a no-op,
            // so each SAP_*To* method is the same operation as its counterpart.
            return System.Net.IPAddress.HostToNetworkOrder(val);
        }
        internal static Int32 Int32ToSAP_INT4(Int32 val) {
            return System.Net.IPAddress.HostToNetworkOrder(val);
        }
        internal static Int64 Int64ToSAP_INT8(Int64 val) {
            return System.Net.IPAddress.HostToNetworkOrder(val);
        }

        internal static Int16 SAP_INT2ToInt16(Int16 val) {
            return System.Net.IPAddress.NetworkToHostOrder(val);
        }
        internal static Int32 SAP_INT4ToInt32(Int32 val) {
            return System.Net.IPAddress.NetworkToHostOrder(val);
        }
        internal static Int64 SAP_INT8ToInt64(Int64 val) {
            return System.Net.IPAddress.NetworkToHostOrder(val);
        }

        //methods to convert between SAP codepage data types (CHAR4) and byte arrays
        internal static Byte[] SAPCodepageToBytes(Int32 sapCP)
        {
            // "D4" left-pads with zeros, so 73 becomes "0073", and subtracting 48 ('0') gives the
            // bytes {0,0,7,3}.
            string scp = sapCP.ToString("D4");

            Byte[] cgp = new Byte[4];
            for (int i = 0; i < 4; i++)
            {
                cgp[i] = (Byte)(scp[i] - 48);
            }

            return cgp;
        }

        internal static Int32 BytesToSAPCodepage(Byte[] bytes, int index)
        {
            char[] str = new char[4];
            for (int i = 0; i < 4; i++)
            {
                // Inverse of SAPCodepageToBytes: the bytes {0,0,7,3} at index become "0073", which
                // parses to 73.
                str[i] = (char)(48 + bytes[i + index]);
            }
            return Int32.Parse(new string(str));
        }

        internal static unsafe Int32 SAPCodepageToSAP_INT4(Int32 sapCP)
        {
            byte[] bytes = SAPCodepageToBytes(sapCP);
            fixed (byte* pb = &bytes[0])
            {
                // Reinterprets the four digit bytes in memory order without swapping, so writing
                // the Int32 as raw memory reproduces the same byte sequence.
                return *(Int32*)pb;
            }
        }

        internal static unsafe Int32 SAP_INT4ToSAPCodepage(Int32 sapint4)
        {
            sbyte* bytes = (sbyte*)(&sapint4);
            for (int i = 0; i < 4; i++)
            {
                // Changes only the local copy, turning digit values back into ASCII digits before
                // parsing.
                bytes[i] += 48;
            }
            return Int32.Parse(new String(bytes, 0, 4));
        }

        //methods to convert between SAP data types (X8, B8) and byte arrays
        internal static unsafe Double SAPFloatToHostOrder(Double value)
        {
            // Reverses all eight bytes whatever the host's endianness, unlike the
            // HostToNetworkOrder-based helpers.
            Double tmp = 0;

            byte* pHost = (byte*)(&tmp);
            byte* pSap = (byte*)(&value);

            for (int i = 0; i < 8; i++)  // 8 bytes for XFLOAT and for BCD
            {
                pHost[i] = pSap[(8 - i) - 1];
            }
            return tmp;
        }

        internal static unsafe void BytesReverse(byte* bytes, int length)
        {
            // Swaps bytes from both ends toward the middle; for a length of 0 or 1, end is not
            // past bytes and nothing moves.
            byte* end = bytes + (length - 1);
            while (bytes < end)
            {
                byte tmp = *bytes;
                *bytes++ = *end;
                *end-- = tmp;
            }
        }

        internal static unsafe void  Int32ToSAP_INT4Bytes(Int32 number, Byte[] bytes, Int32 index)
        {
            // Writes big-endian bytes at index..index+3, so 258 becomes 00 00 01 02. The caller
            // must leave four bytes of room.
            number = Int32ToSAP_INT4(number);
            Byte* pb = (Byte*)(&number);

            for (int i = 0; i < 4; i++)
            {
                bytes[index + i] = *pb++;
            }
        }

        internal static unsafe Int32 SAP_INT4BytesToInt32(Byte[] bytes, Int32 index)
        {
            Int32 i4val;
            fixed (Byte* pb = &bytes[index])
            {
                // Reads the four bytes in memory order and then converts, so 00 00 01 02 at index
                // gives 258 again.
                i4val = *(Int32*)pb;
            }
            return SAP_INT4ToInt32(i4val);
        }

        internal static unsafe void Int16ToSAP_INT2Bytes(Int16 number, Byte[] bytes, Int32 index)
        {
            // Two-byte version of Int32ToSAP_INT4Bytes: 258 is written as 01 02.
            number = Int16ToSAP_INT2(number);
            Byte* pb = (Byte*)(&number);

            bytes[index] = *pb++;
            bytes[index + 1] = *pb;
         }
    }
}
