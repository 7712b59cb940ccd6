/*
 * Converts between INT8 and .NET numeric and text values, holding the field value as a boxed long
 * in which null stands for 0. Each Convert method turns its input into a long, throwing
 * RfcTypeConversionException for fractions, values outside the Int64 range or text that does not
 * parse. Each Get method unboxes that long and either narrows it after a range check or widens it
 * to float, double, decimal or text. Lengths and alignments are fixed at 8 bytes.
 */
using System;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// INT8 holds a signed 64-bit value stored as a boxed long; null reads as 0.
    /// </summary>
    internal class RfcScalarMetadataInt8 : RfcScalarMetadata
    {

        internal RfcScalarMetadataInt8()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.INT8;
            }
        }


        /// <summary>
        /// A binary 64-bit integer takes 8 bytes whatever the character width, so the non-Unicode
        /// and Unicode lengths are the same, unlike character types such as DATE, whose Unicode
        /// length is twice the non-Unicode one.
        /// </summary>
        public override int NucLength
        {
            get {
                return 8;
            }
        }


        public override int UcLength
        {
            get {
                return 8;
            }
        }


        public override int NucAlignment
        {
            get {
                return 8;
            }
        }


        public override int UcAlignment
        {
            get {
                return 8;
            }
        }


        /// <summary>
        /// Byte, short and int values always fit into a long, so these widening conversions never
        /// throw.
        /// </summary>
        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            currentValue = (long)value;
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            currentValue = (long)value;
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            currentValue = (long)value;
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            currentValue = value;
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            // Non-integral values are rejected, because a conversion would round them. The range
            // is checked here, since some runtimes convert 2^63 into Int64.MaxValue without an
            // overflow error.
            if (Math.Truncate(value) != value || value < -9223372036854775808.0 || value >= 9223372036854775808.0)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT8");
            }
            // Only whole values inside [-2^63, 2^63) reach this cast. For example, 3.0f stores 3L,
            // while 2.5f and a float equal to 2^63 are both rejected above.
            currentValue = (long)value;
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            // Non-integral values are rejected, because a conversion would round them. The range
            // is checked here, since some runtimes convert 2^63 into Int64.MaxValue without an
            // overflow error.
            if (Math.Truncate(value) != value || value < -9223372036854775808.0 || value >= 9223372036854775808.0)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT8");
            }
            currentValue = (long)value;
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            // Fractions are rejected first, so 12.0m stores 12L and 12.5m fails. A whole value
            // such as 10^19m passes this test but overflows in Convert.ToInt64, and that
            // OverflowException is wrapped below.
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT8");
            }
            try
            {
                currentValue = Convert.ToInt64(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT8", e);
            }
        }

        internal override void ConvertString(string value, ref Object currentValue)
        {
            try
            {
                // Int64.Parse uses the current culture; null, format and overflow errors are all
                // wrapped.
                currentValue = Int64.Parse(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into INT8", e);
            }
        }


        internal override byte GetByte(ref Object value)
        {
            if (value == null)
            {
                return (byte)0;
            }
            // Unboxing requires a stored long, which every Convert method here stores.
            long valueInt64 = (long)value;
            // The range is checked on the long before narrowing, so 300 or -1 raise
            // RfcTypeConversionException with the value in the message rather than an
            // OverflowException from Convert.ToByte.
            if (valueInt64 >= 0 && valueInt64 <= 255)
            {
                return Convert.ToByte(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueInt64) + " into byte");
            }
        }

        internal override short GetShort(ref Object value)
        {
            if (value == null)
            {
                return (short)0;
            }
            long valueInt64 = (long)value;
            // Same check as for byte: a value such as 40000 is outside the short range and is
            // rejected before Convert.ToInt16 is called.
            if (valueInt64 >= Int16.MinValue && valueInt64 <= Int16.MaxValue)
            {
                return Convert.ToInt16(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueInt64) + " into short");
            }
        }

        internal override int GetInt(ref Object value)
        {
            if (value == null)
            {
                return 0;
            }
            long valueInt64 = (long)value;
            if (valueInt64 >= Int32.MinValue && valueInt64 <= Int32.MaxValue)
            {
                return Convert.ToInt32(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueInt64) + " into int");
            }
        }

        internal override long GetLong(ref Object value)
        {
            // The stored long is returned unchanged, so no range check is needed here.
            return value == null ? 0L : (long)value;
        }

        internal override float GetFloat(ref Object value)
        {
            // float and double keep fewer significant digits than a long, so large values may
            // lose precision here.
            return value == null ? (float)0 : Convert.ToSingle(value);
        }

        internal override double GetDouble(ref Object value)
        {
            return value == null ? (double)0 : Convert.ToDouble(value);
        }

        /// <summary>
        /// Every long fits into a decimal with all of its digits, so unlike the float and double
        /// conversions above this one neither fails nor loses precision.
        /// </summary>
        internal override decimal GetDecimal(ref Object value)
        {
            return value == null ? Decimal.Zero : Convert.ToDecimal(value);
        }

        internal override string GetString(ref Object value)
        {
            // Null gives "0", matching the value that GetLong reports for an unset field.
            return value == null ? "0" : value.ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            // The result is always a boxed long, so an unset field comes back as 0L and not as
            // null.
            return GetLong(ref value);
        }

    }

}
