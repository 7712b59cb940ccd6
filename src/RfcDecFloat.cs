using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Conversions of DECFLOAT16 and DECFLOAT34 values. They are IEEE 754-2008 decimal64 and
    /// decimal128 numbers in binary integer decimal encoding, held as 8 or 16 bytes in host byte
    /// order, the order in which the serializers read and write them.
    /// </summary>
    /// <remarks>
    /// Layout, most significant bit first: the sign, then either the biased exponent (10 or 14 bits)
    /// followed by the coefficient as a binary integer (53 or 113 bits), or, when the two bits after
    /// the sign are 11, the exponent two bits further right and a coefficient whose leading bits 100
    /// are implied. 11110 after the sign is an infinity, 11111 a NaN. The exponent bias is 398 or
    /// 6176, the coefficient has at most 16 or 34 digits; a larger coefficient counts as zero.
    /// Text uses '.' as decimal separator and may carry an exponent such as "1.5E+3".
    /// </remarks>
    internal static class RfcDecFloat
    {
        internal const int DECF16_LENGTH = 8;
        internal const int DECF34_LENGTH = 16;

        private const int FINITE = 0;
        private const int INFINITE = 1;
        private const int NAN = 2;

        private static readonly BigInteger maxCoefficient16 = BigInteger.Pow(10, 16) - 1;
        private static readonly BigInteger maxCoefficient34 = BigInteger.Pow(10, 34) - 1;

        /// <summary>
        /// Converts the culture-independent text of a DECFLOAT16 into its 8 bytes.
        /// </summary>
        internal static byte[] StringToDecFloat16(string value)
        {
            return FromString(value, DECF16_LENGTH);
        }

        /// <summary>
        /// Converts the culture-independent text of a DECFLOAT34 into its 16 bytes.
        /// </summary>
        internal static byte[] StringToDecFloat34(string value)
        {
            return FromString(value, DECF34_LENGTH);
        }

        internal static byte[] FromString(string value, int length)
        {
            bool negative;
            BigInteger coefficient;
            long exponent;
            int kind = Parse(value, out negative, out coefficient, out exponent);
            if (kind < 0)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into " + TypeName(length) + ": illegal format");
            }
            return Encode(kind, negative, coefficient, exponent, length, value);
        }

        /// <summary>
        /// Exact: the decimal's integer and scale become coefficient and exponent, so 1.50m keeps
        /// its trailing zero.
        /// </summary>
        internal static byte[] FromDecimal(decimal value, int length)
        {
            int[] bits = Decimal.GetBits(value);
            BigInteger coefficient = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
            return Encode(FINITE, bits[3] < 0, coefficient, -((bits[3] >> 16) & 0xFF), length, value);
        }

        /// <summary>
        /// A double is rounded to 16 significant digits for DECFLOAT16 and taken with its shortest
        /// round-trip digits for DECFLOAT34.
        /// </summary>
        internal static byte[] FromDouble(double value, int length)
        {
            return FromString(value.ToString(length == DECF16_LENGTH ? "G16" : "R", CultureInfo.InvariantCulture), length);
        }

        /// <summary>
        /// Culture-independent text in the form of IEEE 754 to-scientific-string: plain notation
        /// for exponents up to 0 and no more than 6 leading zeros after the point, otherwise one
        /// digit before the point and an exponent. null gives "0".
        /// </summary>
        internal static string ToString(byte[] value, int length)
        {
            if (value == null)
            {
                return "0";
            }
            bool negative;
            BigInteger coefficient;
            int exponent;
            int kind = Decode(value, length, out negative, out coefficient, out exponent);
            StringBuilder sb = new StringBuilder(length * 3);
            if (negative)
            {
                sb.Append('-');
            }
            if (kind != FINITE)
            {
                return sb.Append(kind == INFINITE ? "Infinity" : "NaN").ToString();
            }
            string digits = coefficient.ToString(CultureInfo.InvariantCulture);
            int adjustedExponent = exponent + digits.Length - 1;
            if (exponent <= 0 && adjustedExponent >= -6)
            {
                if (exponent == 0)
                {
                    sb.Append(digits);
                }
                else if (digits.Length > -exponent)
                {
                    sb.Append(digits, 0, digits.Length + exponent).Append('.').Append(digits, digits.Length + exponent, -exponent);
                }
                else
                {
                    sb.Append("0.").Append('0', -exponent - digits.Length).Append(digits);
                }
            }
            else
            {
                sb.Append(digits[0]);
                if (digits.Length > 1)
                {
                    sb.Append('.').Append(digits, 1, digits.Length - 1);
                }
                sb.Append('E').Append(adjustedExponent < 0 ? '-' : '+').Append(Math.Abs(adjustedExponent));
            }
            return sb.ToString();
        }

        internal static double ToDouble(byte[] value, int length)
        {
            string s = ToString(value, length);
            double d;
            // Infinity and NaN parse to themselves; a finite value beyond the double range does not
            // fit. Digits beyond the double's precision are rounded.
            if (!Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || (Double.IsInfinity(d) && !s.EndsWith("Infinity")))
            {
                throw new RfcTypeConversionException("Cannot convert " + TypeName(length) + " " + s + " into double");
            }
            return d;
        }

        /// <summary>
        /// Digits beyond the 28 decimal places or the 96-bit integer of a decimal are rounded;
        /// values beyond the decimal range, infinities and NaN do not fit.
        /// </summary>
        internal static decimal ToDecimal(byte[] value, int length)
        {
            string s = ToString(value, length);
            try
            {
                return Decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + TypeName(length) + " " + s + " into decimal", e);
            }
        }

        /// <summary>
        /// Only integral values within minValue..maxValue are taken; a fraction is not cut off.
        /// </summary>
        internal static long ToLong(byte[] value, int length, long minValue, long maxValue, string target)
        {
            bool negative;
            BigInteger coefficient;
            int exponent;
            if (Decode(value, length, out negative, out coefficient, out exponent) == FINITE)
            {
                if (exponent < 0)
                {
                    BigInteger divisor = BigInteger.Pow(10, -exponent);
                    coefficient = (coefficient % divisor).IsZero ? coefficient / divisor : -BigInteger.One;
                }
                else if (!coefficient.IsZero)
                {
                    // Anything with more than 19 zeros appended exceeds every target range.
                    coefficient = exponent > 19 ? -BigInteger.One : coefficient * BigInteger.Pow(10, exponent);
                }
                if (coefficient.Sign >= 0)
                {
                    if (negative)
                    {
                        coefficient = -coefficient;
                    }
                    if (coefficient >= minValue && coefficient <= maxValue)
                    {
                        return (long)coefficient;
                    }
                }
            }
            throw new RfcTypeConversionException("Cannot convert " + TypeName(length) + " " + ToString(value, length) + " into " + target);
        }

        private static string TypeName(int length)
        {
            return length == DECF16_LENGTH ? "DECFLOAT16" : "DECFLOAT34";
        }

        /// <summary>
        /// Reads [sign]digits[.digits][E[sign]digits], or Infinity, Inf or NaN after an optional
        /// sign; surrounding blanks are ignored. Returns -1 for any other text.
        /// </summary>
        private static int Parse(string value, out bool negative, out BigInteger coefficient, out long exponent)
        {
            negative = false;
            coefficient = BigInteger.Zero;
            exponent = 0;
            string s = value.Trim();
            int i = 0;
            if (s.Length > 0 && (s[0] == '-' || s[0] == '+'))
            {
                negative = s[0] == '-';
                i++;
            }
            string rest = s.Substring(i);
            if (rest.Equals("Infinity", StringComparison.OrdinalIgnoreCase) || rest.Equals("Inf", StringComparison.OrdinalIgnoreCase))
            {
                return INFINITE;
            }
            if (rest.Equals("NaN", StringComparison.OrdinalIgnoreCase))
            {
                return NAN;
            }
            int digits = 0;
            bool point = false;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9')
                {
                    coefficient = coefficient * 10 + (c - '0');
                    digits++;
                    if (point)
                    {
                        exponent--;
                    }
                }
                else if (c == '.' && !point)
                {
                    point = true;
                }
                else
                {
                    break;
                }
            }
            if (digits == 0)
            {
                return -1;
            }
            if (i < s.Length)
            {
                int e;
                if ((s[i] != 'E' && s[i] != 'e') || !Int32.TryParse(s.Substring(i + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out e))
                {
                    return -1;
                }
                exponent += e;
            }
            return FINITE;
        }

        /// <summary>
        /// Trailing zeros of the coefficient are dropped, or zeros appended, only as far as the
        /// value stays exactly the same; a value that needs more digits or a larger or smaller
        /// exponent is refused. The original is only used for the error message.
        /// </summary>
        private static byte[] Encode(int kind, bool negative, BigInteger coefficient, long exponent, int length, object original)
        {
            int totalBits = length * 8;
            int coefficientBits = length == DECF16_LENGTH ? 53 : 113;
            BigInteger bits;
            if (kind == FINITE)
            {
                BigInteger maxCoefficient = length == DECF16_LENGTH ? maxCoefficient16 : maxCoefficient34;
                int bias = length == DECF16_LENGTH ? 398 : 6176;
                int maxExponent = length == DECF16_LENGTH ? 369 : 6111;
                while ((coefficient > maxCoefficient || exponent < -bias) && !coefficient.IsZero && (coefficient % 10).IsZero)
                {
                    coefficient /= 10;
                    exponent++;
                }
                if (coefficient.IsZero)
                {
                    exponent = Math.Max(-bias, Math.Min(exponent, maxExponent));
                }
                while (exponent > maxExponent && coefficient * 10 <= maxCoefficient)
                {
                    coefficient *= 10;
                    exponent--;
                }
                if (coefficient > maxCoefficient || exponent < -bias || exponent > maxExponent)
                {
                    throw new RfcTypeConversionException("Cannot convert " + original + " into " + TypeName(length) + ": too many digits or exponent out of range");
                }
                BigInteger biasedExponent = exponent + bias;
                if (coefficient <= (BigInteger.One << coefficientBits) - 1)
                {
                    bits = (biasedExponent << coefficientBits) | coefficient;
                }
                else
                {
                    // Only DECFLOAT16 coefficients from 2^53 on: bits 11, exponent, and the
                    // coefficient without its implied leading bits 100.
                    bits = (new BigInteger(3) << (totalBits - 3)) | (biasedExponent << (coefficientBits - 2)) | (coefficient - (BigInteger.One << coefficientBits));
                }
            }
            else
            {
                bits = new BigInteger(kind == INFINITE ? 0x1E : 0x1F) << (totalBits - 6);
            }
            if (negative)
            {
                bits |= BigInteger.One << (totalBits - 1);
            }
            byte[] le = bits.ToByteArray();
            byte[] result = new byte[length];
            Buffer.BlockCopy(le, 0, result, 0, Math.Min(le.Length, length));
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(result);
            }
            return result;
        }

        private static int Decode(byte[] value, int length, out bool negative, out BigInteger coefficient, out int exponent)
        {
            int totalBits = length * 8;
            int coefficientBits = length == DECF16_LENGTH ? 53 : 113;
            int exponentMask = length == DECF16_LENGTH ? 0x3FF : 0x3FFF;
            int bias = length == DECF16_LENGTH ? 398 : 6176;
            // One more byte, left 0, keeps the BigInteger non-negative.
            byte[] le = new byte[length + 1];
            Buffer.BlockCopy(value, 0, le, 0, length);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(le, 0, length);
            }
            BigInteger bits = new BigInteger(le);
            negative = !(bits >> (totalBits - 1)).IsZero;
            coefficient = BigInteger.Zero;
            exponent = 0;
            int top = (int)((bits >> (totalBits - 6)) & 0x1F);
            if (top == 0x1E || top == 0x1F)
            {
                return top == 0x1E ? INFINITE : NAN;
            }
            if ((top & 0x18) == 0x18)
            {
                exponent = (int)((bits >> (coefficientBits - 2)) & exponentMask) - bias;
                coefficient = (BigInteger.One << coefficientBits) | (bits & ((BigInteger.One << (coefficientBits - 2)) - 1));
            }
            else
            {
                exponent = (int)((bits >> coefficientBits) & exponentMask) - bias;
                coefficient = bits & ((BigInteger.One << coefficientBits) - 1);
            }
            if (coefficient > (length == DECF16_LENGTH ? maxCoefficient16 : maxCoefficient34))
            {
                coefficient = BigInteger.Zero;
            }
            return FINITE;
        }
    }

    /// <summary>
    /// Base of DECFLOAT16 and DECFLOAT34: the value is stored as its byte[] encoding (see
    /// RfcDecFloat), null reads as zero. Values whose digits or exponent don't fit are refused.
    /// </summary>
    internal abstract class RfcScalarMetadataDecFloat : RfcScalarMetadata
    {
        private readonly int byteLength;

        protected RfcScalarMetadataDecFloat(int byteLength)
        {
            this.byteLength = byteLength;
        }

        public override int NucLength
        {
            get { return byteLength; }
        }

        public override int UcLength
        {
            get { return byteLength; }
        }

        public override int NucAlignment
        {
            get { return byteLength; }
        }

        public override int UcAlignment
        {
            get { return byteLength; }
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDecimal(value, byteLength);
        }

        internal override void ConvertShort(short value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDecimal(value, byteLength);
        }

        internal override void ConvertInt(int value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDecimal(value, byteLength);
        }

        internal override void ConvertLong(long value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDecimal(value, byteLength);
        }

        internal override void ConvertFloat(float value, ref object currentValue)
        {
            // "R" gives the float's shortest round-trip digits, so 0.1f becomes 0.1.
            currentValue = RfcDecFloat.FromString(value.ToString("R", CultureInfo.InvariantCulture), byteLength);
        }

        internal override void ConvertDouble(double value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDouble(value, byteLength);
        }

        internal override void ConvertDecimal(decimal value, ref object currentValue)
        {
            currentValue = RfcDecFloat.FromDecimal(value, byteLength);
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // The text follows the current culture, as GetString writes it.
            currentValue = RfcDecFloat.FromString(CultureSensitiveToScientific(value), byteLength);
        }

        internal override void ConvertByteArray(byte[] value, int offset, int len, ref object currentValue)
        {
            if (len != byteLength)
            {
                throw new RfcTypeConversionException("Cannot convert byte[] of length " + Convert.ToString(len) + " into " + GetDescription() + " of length " + Convert.ToString(byteLength));
            }
            try
            {
                byte[] bytes = new byte[byteLength];
                Buffer.BlockCopy(value, offset, bytes, 0, byteLength);
                currentValue = bytes;
            }
            catch (Exception e)
            {
                throw new RfcInvalidParameterException("Invalid section of byte[] that has length " + value.Length.ToString() + ": offset=" + Convert.ToString(offset) + ", len=" + Convert.ToString(len), e);
            }
        }

        internal override byte GetByte(ref object value)
        {
            return value == null ? (byte)0 : (byte)RfcDecFloat.ToLong((byte[])value, byteLength, Byte.MinValue, Byte.MaxValue, "byte");
        }

        internal override short GetShort(ref object value)
        {
            return value == null ? (short)0 : (short)RfcDecFloat.ToLong((byte[])value, byteLength, Int16.MinValue, Int16.MaxValue, "short");
        }

        internal override int GetInt(ref object value)
        {
            return value == null ? 0 : (int)RfcDecFloat.ToLong((byte[])value, byteLength, Int32.MinValue, Int32.MaxValue, "int");
        }

        internal override long GetLong(ref object value)
        {
            return value == null ? 0L : RfcDecFloat.ToLong((byte[])value, byteLength, Int64.MinValue, Int64.MaxValue, "long");
        }

        internal override float GetFloat(ref object value)
        {
            double d = GetDouble(ref value);
            if (Single.IsInfinity((float)d) && !Double.IsInfinity(d))
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcDecFloat.ToString((byte[])value, byteLength) + " into float");
            }
            return (float)d;
        }

        internal override double GetDouble(ref object value)
        {
            return value == null ? 0d : RfcDecFloat.ToDouble((byte[])value, byteLength);
        }

        internal override decimal GetDecimal(ref object value)
        {
            return value == null ? Decimal.Zero : RfcDecFloat.ToDecimal((byte[])value, byteLength);
        }

        internal override byte[] GetByteArray(ref object value)
        {
            // A copy, so callers cannot change the stored bytes; null gives the encoding of 0.
            return value == null ? RfcDecFloat.FromDecimal(Decimal.Zero, byteLength) : (byte[])((byte[])value).Clone();
        }

        internal override void GetByteArray(ref object value, byte[] target, int offset)
        {
            try
            {
                Buffer.BlockCopy(GetByteArray(ref value), 0, target, offset, byteLength);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot copy given byte[] to target byte[]", e);
            }
        }

        internal override string GetString(ref object value)
        {
            // The decimal separator of the current culture, no group separators.
            return ScientificToCultureSensitive(RfcDecFloat.ToString((byte[])value, byteLength));
        }

        internal override object GetValue(ref object value)
        {
            return GetString(ref value);
        }
    }
}
