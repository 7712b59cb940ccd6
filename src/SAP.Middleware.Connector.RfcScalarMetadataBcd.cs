/*
 * Holds the metadata of a BCD field and converts between .NET values and the packed byte[] layout
 * described below. A stored value is either null, which every getter reads as zero, or a byte[] of
 * exactly byteLength bytes. The Convert methods create that array or overwrite it in place.
 * Numeric and char inputs are formatted as current-culture strings and passed to ConvertString,
 * which strips group separators, expands exponents through ResolveExponent and packs the digits
 * nibble by nibble. Reading runs the other way: GetString unpacks the nibbles into a decimal
 * string, and the integral and floating getters parse that string with the same culture's
 * separator.
 */
using System;
using System.Globalization;
using System.Text;

namespace SAP.Middleware.Connector
{

    // BCD(n, m) represents a decimal number of n bytes unpacked into (2 * n - 1) nibbles,
    // most significant nibble first, most significant bit first (big-endian).
    // The last nibble is signed: it can take one of the following values:
    //	1100 = 0xC = 12 = SIGN_POS - positive number
    //	1101 = 0xD = 13 = SIGN_NEG - negative number
    // When serialized as byte array, (2 * n - 1) nibbles are packed into n bytes as follows:
    // [D3D2D1][D0S]
    // where:
    //	1) S is the sign
    //	2) Dxx are actual data nibbles.
    // First the (2 * n - 1) - m digits of integer part are written, followed by m digits of fraction part.
    // If the integer part contains insignificant digits, they must be all zeroes.

    internal class RfcScalarMetadataBcd : RfcScalarMetadata
    {

        /// <summary>
        /// Sign nibble values. ConvertString writes one of them as the whole last byte, then ORs
        /// the last digit into that byte's high nibble.
        /// </summary>
        private const byte SIGN_POS = 12;
        private const byte SIGN_NEG = 13;

        /// <summary>
        /// Total size in bytes, 1..16. It gives 2 * byteLength - 1 digit nibbles plus one sign
        /// nibble, and it is both the NUC and the UC length.
        /// </summary>
        private readonly int byteLength;
        /// <summary>
        /// Digits after the implied decimal point; the other 2 * byteLength - 1 - decimals digit
        /// nibbles hold the integer part.
        /// </summary>
        private readonly int decimals;

        internal RfcScalarMetadataBcd(int byteLength, int decimals)
        {
            if (byteLength < 1 || byteLength > 16)
            {
                throw new RfcInvalidStateException("Illegal BCD byte length: " + Convert.ToString(byteLength) + " (out of range 1..16)");
            }
            if (decimals < 0 || decimals > 14)
            {
                throw new RfcInvalidStateException("Illegal number of BCD decimals: " + Convert.ToString(decimals) + " (out of range 0..14)");
            }
            // Allows an integer part of zero digits but not a negative one: with byteLength 1
            // there is one digit nibble, so decimals may only be 0 or 1.
            if (decimals > (2 * byteLength - 1))
            {
                throw new RfcInvalidStateException("Illegal BCD: number of decimals exceeds length");
            }
            this.byteLength = byteLength;
            this.decimals = decimals;
        }


        public override string GetDescription()
        {
            // Yields text such as BCD[8:2] for an 8-byte field with two decimals: the enum name,
            // then the length and the decimals.
            return RfcDataType.BCD.ToString() + "[" + Convert.ToString(byteLength) + ":" + Convert.ToString(decimals) + "]";
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.BCD;
            }
        }


        public override int NucLength
        {
            get {
                return byteLength;
            }
        }


        public override int UcLength
        {
            get {
                return byteLength;
            }
        }


        public override int Decimals
        {
            get {
                return decimals;
            }
        }

        internal override void ConvertChar(char value, ref Object currentValue)
        {
            // '0' becomes zero through Reset. Any other character goes to ConvertString as a
            // one-character string, so a digit such as '7' becomes the integer 7.
            if (value == '0')
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(new String(value, 1), ref currentValue);
        }

        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            // Zero goes to Reset instead of ConvertString: a null value stays null, and an
            // existing array becomes positive zero in place. Other values are written as decimal
            // text, so 42 becomes "42".
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(value.ToString(), ref currentValue);
        }

        /// <summary>
        /// Accepts a raw packed slice of exactly byteLength bytes starting at offset. An all-zero
        /// slice is stored as null (zero). Any other slice must have valid digit and sign nibbles
        /// and is then copied into the current array, reusing that array when there is one.
        /// </summary>
        internal override void ConvertByteArray(byte[] value, int offset, int len, ref Object currentValue)
        {
            if (len != byteLength)
            {
                throw new RfcTypeConversionException("Cannot convert byte[] of length " + Convert.ToString(value.GetLength(0)) + " into a BCD of length " + Convert.ToString(byteLength));
            }
            try
            {
                bool nullNeeded = true; // nullNeeded == true means: we don't need byte[]

                // Scans every byte except the last, which carries the sign, for any non-zero
                // content.
                for (int i = offset; i < offset + byteLength - 1; i++)
                {
                    if (value[i] != 0)
                    {
                        nullNeeded = false;
                        break;
                    }
                }
                if (nullNeeded)
                {
                    byte b = value[offset + byteLength - 1];
                    // A zero body whose last byte is 0 is also taken as zero, even though 0 is not
                    // a sign nibble.
                    if (b != SIGN_POS && b != SIGN_NEG && b != 0)
                    {
                        nullNeeded = false;
                    }
                }
                if (nullNeeded)
                {
                    // Null is this class's form of zero; the current array, if any, is dropped
                    // rather than cleared.
                    currentValue = null;
                    return;
                }
                // Locate first invalid byte
                int errorOffset = -1;
                byte errorValue = 0;

                // Each body byte holds two digits, so both nibbles must be 0..9; for example 0x3A
                // fails on its low nibble.
                for (int i = offset; i < offset + byteLength - 1; i++)
                {
                    errorValue = value[i];
                    if ((errorValue & 0xF) > 9 || (errorValue >> 4) > 9)
                    {
                        errorOffset = i;
                        break;
                    }
                }
                if (errorOffset < 0)
                {
                    errorValue = value[offset + byteLength - 1];
                    // The last byte holds one digit in its high nibble and the sign in its low
                    // nibble; for example 0x5C is the digit 5 with a positive sign.
                    if ((errorValue >> 4) > 9 || ((errorValue & 0xF) != SIGN_POS && (errorValue & 0xF) != SIGN_NEG))
                    {
                        errorOffset = byteLength - 1;
                    }
                }
                if (errorOffset >= 0)
                {
                    throw new RfcTypeConversionException("Cannot convert byte[] into a BCD: " + errorValue.ToString("X2") + " at position " + Convert.ToString(errorOffset) + " is illegal");
                }
                byte[] currentValueArray;
                if (currentValue == null)
                {
                    currentValue = (currentValueArray = new byte[byteLength]);
                }
                else
                {
                    currentValueArray = (byte[])currentValue;
                }
                // Nothing is written until every check has passed, so a rejected slice leaves the
                // current value untouched.
                Buffer.BlockCopy(value, offset, currentValueArray, 0, byteLength);
            }
            catch (RfcTypeConversionException)
            {
                // Validation failures keep their own type. The general catch below wraps only
                // other errors, such as an IndexOutOfRangeException when offset plus byteLength
                // runs past the end of value.
                throw;
            }
            catch (Exception e)
            {
                throw new RfcInvalidParameterException("Invalid section of byte[] that has length " + value.Length.ToString() + ": offset=" + Convert.ToString(offset) + ", len=" + Convert.ToString(len), e);
            }
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            // The round-trip "R" format can produce exponent notation such as 1E-05, which
            // ConvertString expands. It also uses the current culture's decimal separator, which
            // is the one ConvertString looks for.
            ConvertString(value.ToString("R"), ref currentValue);
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            if (value == 0)
            {
                Reset(ref currentValue);
                return;
            }
            ConvertString(value.ToString("R"), ref currentValue);
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            if (value == Decimal.Zero)
            {
                Reset(ref currentValue);
                return;
            }
            // "G" keeps the decimal's scale, so 1.50m gives "1.50". Trailing zeros beyond the
            // field's decimals still pass, because ConvertString rejects only non-zero surplus
            // digits.
            ConvertString(value.ToString("G"), ref currentValue);
        }


        // Converts the given string into a BCD.

        internal override void ConvertString(string value, ref Object currentValue)
        {
            // Accepts an optional leading '+' or '-', digits, the current culture's group and
            // decimal separators, and an E or e exponent.
            if (String.IsNullOrEmpty(value))
            {
                throw new RfcTypeConversionException("Cannot convert null or empty string into a BCD");
            }
            // Group separators are removed only before the first decimal separator. For example,
            // with ',' for grouping and '.' for decimals, "1,234.5" becomes "1234.5".
            int p = value.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            String groupSep = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            if (!String.IsNullOrEmpty(groupSep) && value.IndexOf(groupSep) >= 0)
            {
                value = p < 0 ? value.Replace(groupSep, String.Empty) : value.Substring(0, p).Replace(groupSep, String.Empty) + value.Substring(p);
            }
            try
            {
                // Exponent expansion has to follow separator stripping, because the expanded
                // string is parsed with the separators removed.
                value = ResolveExponent(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert illegally formatted string \"" + value + "\" into a BCD", e);
            }
            // Reset clears an existing array so that the digit writes below, which OR nibbles into
            // place, start from zeros. A null value is still null at this point.
            Reset(ref currentValue);
            // Computed again because ResolveExponent can move or insert the decimal separator.
            p = value.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            if (p < 0)
            {
                // Strings made only of zeros, such as "000" or "0.00", end here as zero without
                // allocating. A sign character makes this test fail, so those strings are encoded
                // normally.
                if (RfcUtilities.GivenCharsOnly(value, '0'))
                {
                    return;
                }
            }
            else
            {
                if (RfcUtilities.GivenCharsOnly(value, 0, p, '0') && RfcUtilities.GivenCharsOnly(value, p + 1, value.Length - p - 1, '0'))
                {
                    return;
                }
            }
            byte[] currentValueArray;
            if (currentValue == null)
            {
                // A newly allocated array is already all zeros, so it needs no Reset.
                currentValue = currentValueArray = new byte[byteLength];
            }
            else
            {
                currentValueArray = (byte[])currentValue;
            }
            // Index in value of the first digit, which skips one leading '+' or '-'.
            int valueStartOffset = 0; // Sign is not counted
            if (value[0] == '-')
            {
                valueStartOffset = 1;
                // The sign byte is assigned whole before any digit is ORed in. Assigning it
                // afterwards would erase the last digit, which sits in that byte's high nibble.
                currentValueArray[byteLength - 1] = SIGN_NEG;
            }
            else
            {
                currentValueArray[byteLength - 1] = SIGN_POS;
                if (value[0] == '+')
                {
                    valueStartOffset = 1;
                }
            }
            int integerSignificantDigits;
            int fractionDigits;

            // integerSignificantDigits counts the characters before the separator, leading zeros
            // included; fractionDigits counts the characters after it.
            if (p < 0)
            {
                integerSignificantDigits = value.Length - valueStartOffset;
                fractionDigits = 0;
            }
            else
            {
                integerSignificantDigits = p - valueStartOffset;
                fractionDigits = value.Length - p - 1;
            }
            // Encode everything except sign

            int valueDigitsOffset;
            int i;
            // Example with byteLength 3, decimals 2 and "-12.5": integerDigits is 3,
            // integerSignificantDigits is 2 and decimalsOffset is 3 - 2 - 1 = 0. String index i
            // then maps to nibble decimalsOffset + i, which right-aligns the integer part against
            // the implied point.
            int integerDigits = 2 * byteLength - 1 - decimals;
            int decimalsOffset = integerDigits - integerSignificantDigits - valueStartOffset;

            for (i = valueStartOffset, valueDigitsOffset = integerSignificantDigits + valueStartOffset; i < valueDigitsOffset; i++)
            {
                char c = value[i];
                if (c != '0')
                {
                    if (!Char.IsDigit(c))
                    {
                        throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into a BCD" + " because of invalid character '" + c.ToString() + "' in integer part");
                    }
                    int digitOffset = decimalsOffset + i; // In nibbles
                    // Only non-zero digits are range-checked. With three integer digits, surplus
                    // leading zeros as in "0012" pass, while "1234" gives offset -1 and is
                    // rejected.
                    if (digitOffset < 0)
                    {
                        throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into a BCD: maximal integer length (" + Convert.ToString(integerDigits) + ") is exceeded");
                    }
                    // Nibble k sits in byte k / 2, in the high half when k is even and the low
                    // half when k is odd. In the example, '1' goes to nibble 1 (low half of byte
                    // 0) and '2' to nibble 2 (high half of byte 1).
                    currentValueArray[digitOffset >> 1] |= (byte)((c - '0') << ((1 - (digitOffset & 1)) << 2));
                }
            }
            for (i = 0; i < fractionDigits; i++)
            {
                char c = value[valueDigitsOffset + i + 1];
                if (c != '0')
                {
                    if (!Char.IsDigit(c))
                    {
                        throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into a BCD because of invalid character '" + c.ToString() + "' in decimal part");
                    }
                    // Surplus fraction digits are allowed only when they are zero: with two
                    // decimals, "1.250" passes but "1.251" throws.
                    if (i >= decimals)
                    {
                        throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into a BCD: maximal decimal length is exceeded");
                    }
                    // Fraction digits start right after the integer nibbles. In the example '5'
                    // lands in nibble 3, giving the bytes 0x01 0x25 0x0D, which read back as
                    // "-12.50".
                    int digitOffset = integerDigits + i; // In nibbles
                    currentValueArray[digitOffset >> 1] |= (byte)((c - '0') << ((1 - (digitOffset & 1)) << 2));
                }
            }
        }

        internal override byte[] GetByteArray(ref Object value)
        {
            // Null yields a newly built positive zero. A stored array is cloned, so changing the
            // result does not change the held value.
            if (value == null)
            {
                byte[] ret = new byte[byteLength];
                ret[byteLength - 1] = SIGN_POS;
                return ret;
            }
            else
            {
                return (byte[])((byte[])value).Clone();
            }
        }

        internal override void GetByteArray(ref Object value, byte[] target, int offset)
        {
            try
            {
                // Writes exactly byteLength bytes into target at offset. Null is written as zero
                // digits followed by SIGN_POS, matching the other overload.
                if (value == null)
                {
                    for (int i = offset; i < offset + byteLength - 1; i++)
                    {
                        target[i] = 0;
                    }
                    target[offset + byteLength - 1] = SIGN_POS;
                }
                else
                {
                    Buffer.BlockCopy((byte[])value, 0, target, offset, byteLength);
                }
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot copy given byte[] to target byte[]", e);
            }
        }

        // Byte values are supposed to have no fraction
        internal override byte GetByte(ref Object value)
        {
            try
            {
                // Works through the decimal text: "12.00" becomes "12" and parses, while "12.50",
                // a negative value or one above 255 throws and is rethrown as a conversion error.
                return value == null ? (byte)0 : Convert.ToByte(DiscardZeroFraction(GetString(ref value)));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into byte", e);
            }
        }

        // Short values are supposed to have no fraction
        internal override short GetShort(ref Object value)
        {
            try
            {
                // Same path as GetByte, limited to the Int16 range.
                return value == null ? (short)0 : Convert.ToInt16(DiscardZeroFraction(GetString(ref value)));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into short", e);
            }
        }

        // Int values are supposed to have no fraction
        internal override int GetInt(ref Object value)
        {
            try
            {
                return value == null ? 0 : Convert.ToInt32(DiscardZeroFraction(GetString(ref value)));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into int", e);
            }
        }

        // Long values are supposed to have no fraction
        internal override long GetLong(ref Object value)
        {
            try
            {
                // Same path as GetByte; a BCD of up to 31 digits can still exceed the Int64 range
                // and then fails in the parse.
                return value == null ? 0 : Convert.ToInt64(DiscardZeroFraction(GetString(ref value)));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into long", e);
            }
        }

        internal override float GetFloat(ref Object value)
        {
            try
            {
                // Keeps the fraction. The text from GetString is parsed with the current culture,
                // which matches the separator GetString wrote.
                return value == null ? (float)0 : Convert.ToSingle(GetString(ref value));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into float", e);
            }
        }

        internal override double GetDouble(ref Object value)
        {
            try
            {
                return value == null ? (double)0 : Convert.ToDouble(GetString(ref value));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into double", e);
            }
        }

        internal override decimal GetDecimal(ref Object value)
        {
            try
            {
                return value == null ? Decimal.Zero : RfcUtilities.ConvertToDecimal(GetString(ref value));
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert BCD into decimal", e);
            }
        }

        internal override string GetString(ref Object value)
        {
            StringBuilder sb = new StringBuilder();

            if (value == null)
            {
                // Null prints as zero with every decimal place shown, for example "0.00" for two
                // decimals.
                sb.Append('0');
                if (decimals > 0)
                {
                    sb.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    for (int i = 0; i < decimals; i++)
                    {
                        sb.Append('0');
                    }
                }
            }
            else
            {
                byte[] valueArray = (byte[])value;
                // Only the low nibble of the last byte is the sign; the high nibble of that byte
                // is the last digit.
                byte vsign = (byte)(valueArray[byteLength - 1] & 0xF);
                if (vsign != SIGN_POS && vsign != SIGN_NEG)
                {
                    throw new RfcTypeConversionException("Incorrectly encoded BCD: sign should be 0x" + SIGN_POS.ToString("X2") + " or 0x" + SIGN_NEG.ToString("X2") + ", but is 0x" + vsign.ToString("X2"));
                }

                int digitsCount = 2 * byteLength - 1;
                int integerSignificantDigitsCount = digitsCount - decimals;
                int digitOffset = 0;

                // Skips leading zero digits. digitOffset ends at the first non-zero digit, or at
                // digitsCount when every digit is zero.
                while (digitOffset < digitsCount && ((valueArray[digitOffset >> 1] >> ((1 - (digitOffset & 1)) << 2)) & 0xF) == 0) // Check most significant nibbles for zeroness.
                {
                    digitOffset++;
                }
                // The minus sign is written only for a non-zero magnitude, so zero with a negative
                // sign prints without one.
                if (digitOffset < digitsCount && vsign == SIGN_NEG)
                {
                    sb.Append('-');
                }
                // Example with byteLength 3, decimals 2 and the bytes 0x01 0x25 0x0D: nibble 0 is
                // skipped, nibbles 1 and 2 give "12", and the fraction gives "50", so the result
                // is "-12.50".
                if (digitOffset < integerSignificantDigitsCount)
                {
                    for (; digitOffset < integerSignificantDigitsCount; digitOffset++)
                    {
                        sb.Append(Convert.ToChar(((valueArray[digitOffset >> 1] >> ((1 - (digitOffset & 1)) << 2)) & 0xF) + '0'));
                    }
                }
                else
                {
                    // User may overlook large integer numbers, so don't cut off the zero,
                    // but replace all remaining insignificant numbers with it.
                    sb.Append('0');
                    // Continues at the first fraction nibble. For example, the bytes 0x00 0x00
                    // 0x5C with two decimals give "0.05".
                    digitOffset = integerSignificantDigitsCount;
                }
                // Both branches leave digitOffset at the integer digit count, so this holds
                // exactly when decimals > 0. Every fraction nibble is then printed, trailing zeros
                // included.
                if (digitOffset < digitsCount)
                {
                    sb.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    for (; digitOffset < digitsCount; digitOffset++)
                    {
                        sb.Append(Convert.ToChar(((valueArray[digitOffset >> 1] >> ((1 - (digitOffset & 1)) << 2)) & 0xF) + '0'));
                    }
                }
            }
            return sb.ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            // The generic value of a BCD is its decimal string from GetString, not a numeric type.
            return GetString(ref value);
        }


        private void Reset(ref Object currentValue)
        {
            // Null is left alone, because it already means zero. An existing array is zeroed in
            // place with a positive sign, keeping the same array instance.
            if (currentValue != null)
            {
                byte[] currentValueArray = (byte[])currentValue;
                for (int i = 0; i < byteLength - 1; i++)
                {
                    currentValueArray[i] = 0;
                }
                currentValueArray[byteLength - 1] = SIGN_POS;
            }
        }

        private string DiscardZeroFraction(string s)
        {
            // Returns the integer part when every character after the decimal separator is '0', so
            // "-7.000" becomes "-7". A string without a separator is returned unchanged.
            int p = s.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            if (p < 0)
            {
                return s;
            }
            for (int i = p + 1; i < s.Length; i++)
            {
                if (s[i] != '0')
                {
                    throw new RfcTypeConversionException("Fractional part of " + s + " is not zero");
                }
            }
            return s.Substring(0, p);
        }

        // Converts values in exponential notation into regular ones; returns original value if no exponent.
        private string ResolveExponent(string s)
        {
            int p;

            // Check for exponent
            p = s.IndexOf('E');
            if (p < 0)
            {
                p = s.IndexOf('e');
            }
            if (p < 0)
            {
                return s; // No exponent
            }
            // The exponent goes through int.Parse, so forms such as "E-05" or "E+20" are read and
            // a malformed one throws; ConvertString wraps that exception.
            int exp = int.Parse(s.Substring(p + 1));
            if (exp == 0)
            {
                return s;
            }
            string s1 = s.Substring(0, p);
            string integerPart, fractionPart;

            p = s1.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            if (p < 0)
            {
                integerPart = s1;
                fractionPart = string.Empty;
            }
            else
            {
                integerPart = s1.Substring(0, p);
                fractionPart = s1.Substring(p + 1);
            }
            // A positive exponent moves digits from the fraction into the integer part. "1.5E3"
            // pads "15" to "1500", and "1.2345E2" splits into "123.45".
            if (exp > 0)
            {
                if (exp >= fractionPart.Length)
                {
                    s = integerPart + fractionPart;
                    return s.PadRight(integerPart.Length + exp, '0');
                }
                else
                {
                    return integerPart + fractionPart.Substring(0, exp) + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + fractionPart.Substring(exp);
                }
            }
            else
            {
                char signChar = '\0'; // '\0' means: no sign

                // The sign is set aside so that the length test below counts digits only. The
                // positive branch can keep the sign because it never changes the front of the
                // string.
                if (integerPart[0] == '-' || integerPart[0] == '+')
                {
                    signChar = integerPart[0];
                    integerPart = integerPart.Substring(1); // Without sign
                }
                exp *= -1;
                // Example "-1.5E-3": integerPart is "1", fractionPart is "5" and exp 3 is at least
                // 1. So "15" is left-padded to "0015", prefixed to give "0.0015", and the sign is
                // restored as "-0.0015".
                if (exp >= integerPart.Length)
                {
                    s = integerPart + fractionPart;
                    s = "0" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + s.PadLeft(fractionPart.Length + exp, '0');
                }
                else
                {
                    // Example "123.4E-2": the last two integer digits move behind the separator,
                    // giving "1.234".
                    s = integerPart.Substring(0, integerPart.Length - exp) + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + integerPart.Substring(integerPart.Length - exp) + fractionPart;
                }
                if (signChar != '\0')
                {
                    return new String(signChar, 1) + s;
                }
                return s;
            }
        }

    }

}
