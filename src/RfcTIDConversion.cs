using System;
using System.Numerics;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// The conversions between a TID and its GUID: the 128 bits of the GUID written as a
    /// 24-digit number in base VALID_TID_CHARS_COUNT (41^24 exceeds 2^128), most significant digit first.
    /// </summary>
    public partial class RfcTID
    {
        private static readonly BigInteger GUID_RANGE = BigInteger.One << 128;

        private static string GuidToTid(Guid guid)
        {
            byte[] bytes = guid.ToByteArray();
            byte[] unsigned = new byte[bytes.Length + 1];
            Array.Copy(bytes, unsigned, bytes.Length);
            BigInteger value = new BigInteger(unsigned);
            char[] chars = new char[TID_LENGTH];
            for (int i = TID_LENGTH - 1; i >= 0; i--)
            {
                chars[i] = VALID_TID_CHARS[(int)(value % VALID_TID_CHARS_COUNT)];
                value /= VALID_TID_CHARS_COUNT;
            }
            return new string(chars);
        }

        /// <summary>
        /// A TID made elsewhere may stand for a number beyond 128 bits; its GUID then keeps the low 128 bits.
        /// </summary>
        private static Guid TidToGuid(string tid)
        {
            BigInteger value = BigInteger.Zero;
            foreach (char c in tid)
            {
                value = value * VALID_TID_CHARS_COUNT + VALID_TID_CHARS.IndexOf(c);
            }
            byte[] bytes = (value % GUID_RANGE).ToByteArray();
            byte[] guidBytes = new byte[16];
            Array.Copy(bytes, guidBytes, Math.Min(bytes.Length, 16));
            return new Guid(guidBytes);
        }
    }
}
