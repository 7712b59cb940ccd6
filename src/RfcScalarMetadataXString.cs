/*
 * Holds an RFC XSTRING value as a byte array, with null standing for zero length, and converts to
 * it from bytes, byte arrays, chars and hexadecimal text. ConvertString reads two hex digits per
 * byte, so "0A1F" becomes { 0x0A, 0x1F }, and ConvertChar reuses it by padding the character to
 * two digits. On the way out, GetByteArray and GetValue hand out copies, GetByteArrayReference
 * returns the stored array itself, and GetString returns the text from
 * RfcUtilities.ByteArrayToString.
 */
namespace SAP.Middleware.Connector
{
    using System;
    using System.Globalization;

    internal class RfcScalarMetadataXString : RfcScalarMetadata
    {
        /// <summary>
        /// Returned for every null value instead of allocating a new empty array each time.
        /// </summary>
        private static readonly byte[] EMPTY_BYTE_ARRAY = new byte[0];

        internal RfcScalarMetadataXString()
        {
        }

        public override RfcDataType DataType
        {
            get
            {
                return RfcDataType.XSTRING;
            }
        }

        internal override void ConvertChar(char value, ref object currentValue)
        {
            // 'F' becomes "0F" and so the single byte 0x0F; a non-hex character fails in
            // ConvertString's parse.
            ConvertString("0" + value, ref currentValue);
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            currentValue = new byte[] { value };
        }

        internal override void ConvertByteArray(byte[] value, int offset, int len, ref object currentValue)
        {
            // A zero length clears the value to null regardless of offset, matching how null means
            // empty elsewhere.
            if (len == 0)
            {
                currentValue = null;
            }
            else
            {
                try
                {
                    byte[] dst = (byte[]) currentValue;
                    // The current array is reused when its length matches, so the copy overwrites
                    // it in place and an array earlier obtained through GetByteArrayReference sees
                    // the new bytes.
                    if ((dst == null) || (len != dst.Length))
                    {
                        dst = new byte[len];
                    }
                    Buffer.BlockCopy(value, offset, dst, 0, len);
                    currentValue = dst;
                }
                catch (Exception exception)
                {
                    // An offset or length outside the source is reported by BlockCopy and
                    // rewrapped with the source length and the requested section.
                    throw new RfcInvalidParameterException(string.Concat(new object[] { "Invalid section of byte[] that has length ", value.Length, ": offset=", Convert.ToString(offset), ", len=", Convert.ToString(len) }), exception);
                }
            }
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // After trimming, any blank left inside the text is rejected, so "0A 1F" is not read
            // as two bytes.
            value = value.Trim();
            if (value.IndexOf(' ') >= 0)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into BYTE");
            }
            int length = value.Length;
            if (length == 0)
            {
                currentValue = null;
            }
            else
            {
                // Only an even number of hex digits is accepted; "ABC" falls through to the
                // XSTRING exception.
                if ((length & 1) == 0)
                {
                    length = length >> 1;
                    byte[] bufByte = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        try
                        {
                            // Each byte comes from one pair of characters, e.g. byte 1 is parsed
                            // from characters 2 and 3.
                            bufByte[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber);
                        }
                        catch (Exception exception)
                        {
                            throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into BYTE", exception);
                        }
                    }
                    currentValue = bufByte;
                    return;
                }
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into XSTRING");
            }
        }

        internal override byte GetByte(ref object value)
        {
            if (value == null)
            {
                throw new RfcTypeConversionException("Cannot convert empty XSTRING into byte");
            }
            byte[] numArray = (byte[]) value;
            // Only a one-byte value converts to byte; null is rejected above and longer arrays
            // here.
            if (numArray.GetLength(0) != 1)
            {
                throw new RfcTypeConversionException("Cannot convert XSTRING of length " + Convert.ToString(numArray.GetLength(0)) + " into byte");
            }
            return numArray[0];
        }

        internal override byte[] GetByteArray(ref object value)
        {
            if (value == null)
            {
                return EMPTY_BYTE_ARRAY;
            }
            byte[] numArray = (byte[]) value;
            // A fresh copy, so callers can change the result without touching the stored value.
            byte[] dst = new byte[numArray.Length];
            Buffer.BlockCopy(numArray, 0, dst, 0, numArray.Length);
            return dst;
        }

        internal override void GetByteArray(ref object value, byte[] target, int offset)
        {
            // A null value copies nothing and leaves target unchanged; otherwise the whole stored
            // array is written starting at offset, and a target too small for it raises the
            // conversion exception.
            if (value != null)
            {
                byte[] src = (byte[]) value;
                try
                {
                    Buffer.BlockCopy(src, 0, target, offset, src.Length);
                }
                catch (Exception exception)
                {
                    throw new RfcTypeConversionException("Cannot copy given byte[] to target byte[]", exception);
                }
            }
        }

        internal override byte[] GetByteArrayReference(ref object value)
        {
            if (value != null)
            {
                return (byte[]) value;
            }
            return EMPTY_BYTE_ARRAY;
        }

        internal override string GetString(ref object value)
        {
            if (value != null)
            {
                return RfcUtilities.ByteArrayToString((byte[]) value);
            }
            return string.Empty;
        }

        internal override object GetValue(ref object value)
        {
            return this.GetByteArray(ref value);
        }
    }
}
