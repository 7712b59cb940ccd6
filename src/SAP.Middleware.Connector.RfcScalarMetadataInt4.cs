/*
 * Metadata for an INT4 field, four bytes long and four-aligned, whose value is a boxed int, or
 * null for zero. Byte and short inputs are widened, and long, floating and string inputs are
 * checked before an int is stored. The getters can therefore unbox the value directly. GetByte and
 * GetShort narrow only values that fit their target, and GetValue returns the int.
 */
using System;

namespace SAP.Middleware.Connector
{

    internal class RfcScalarMetadataInt4 : RfcScalarMetadata
    {

        internal RfcScalarMetadataInt4()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.INT4;
            }
        }


        public override int NucLength
        {
            get {
                return 4;
            }
        }


        public override int UcLength
        {
            get {
                return 4;
            }
        }


        public override int NucAlignment
        {
            get {
                return 4;
            }
        }


        public override int UcAlignment
        {
            get {
                return 4;
            }
        }


        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            // Byte and short inputs always fit in an int and are widened without checks.
            currentValue = (int)value;
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            currentValue = (int)value;
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            currentValue = value;
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            // Checked before the cast, so 4294967296L is rejected instead of becoming 0.
            if (value < Int32.MinValue || value > Int32.MaxValue)
            {
                throw new RfcTypeConversionException("cannot convert long " + value.ToString() + " into INT4");
            }
            else
            {
                currentValue = (int)value;
            }
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            // Fractions are rejected before Convert.ToInt32 can round them; NaN fails here as
            // well.
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT4");
            }
            try
            {
                // Example: 2147483647 as a float rounds to 2147483648f, which is integral but
                // above Int32.MaxValue. Convert.ToInt32 then throws OverflowException, and the
                // call fails with a conversion error.
                currentValue = Convert.ToInt32(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT4", e);
            }
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT4");
            }
            try
            {
                // Integral doubles beyond the int range, infinities included, raise
                // OverflowException, which is rewrapped with the input in the message.
                currentValue = Convert.ToInt32(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT4", e);
            }
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT4");
            }
            try
            {
                currentValue = Convert.ToInt32(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT4", e);
            }
        }

        internal override void ConvertString(string value, ref Object currentValue)
        {
            try
            {
                // Int32.Parse uses the current culture. Null, malformed or out-of-range text is
                // wrapped in a conversion exception.
                currentValue = Int32.Parse(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into INT4", e);
            }
        }


        internal override byte GetByte(ref Object value)
        {
            if (value == null)
            {
                return (byte)0;
            }
            // Expects a boxed int, which every Convert method stores. Only 0..255 narrows to a
            // byte; -1 or 256 throws.
            int valueInt32 = (int)value;
            if (valueInt32 >= 0 && valueInt32 <= 255)
            {
                return Convert.ToByte(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueInt32) + " into byte");
            }
        }

        internal override short GetShort(ref Object value)
        {
            if (value == null)
            {
                return (short)0;
            }
            // Values outside -32768..32767 throw instead of being truncated.
            int valueInt32 = (int)value;
            if (valueInt32 >= Int16.MinValue && valueInt32 <= Int16.MaxValue)
            {
                return Convert.ToInt16(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueInt32) + " into short");
            }
        }

        internal override int GetInt(ref Object value)
        {
            // Direct unboxing: the stored object has to be exactly an int.
            return value == null ? 0 : (int)value;
        }

        internal override long GetLong(ref Object value)
        {
            return value == null ? 0 : Convert.ToInt64(value);
        }

        internal override float GetFloat(ref Object value)
        {
            return value == null ? (float)0 : Convert.ToSingle(value);
        }

        internal override double GetDouble(ref Object value)
        {
            return value == null ? (double)0 : Convert.ToDouble(value);
        }

        internal override decimal GetDecimal(ref Object value)
        {
            return value == null ? Decimal.Zero : Convert.ToDecimal(value);
        }

        internal override string GetString(ref Object value)
        {
            // Null prints as "0"; any other value prints as the int's own text.
            return value == null ? "0" : value.ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetInt(ref value);
        }

    }

}
