/*
 * Metadata for an INT2 field, two bytes long and two-aligned, whose value is a boxed short, or
 * null for zero. Each Convert method either widens its input or checks it against the short range
 * before storing a short. GetShort's direct unbox and GetByte's cast depend on that. The getters
 * widen through Convert, except GetByte, which narrows only values in 0..255.
 */
using System;

namespace SAP.Middleware.Connector
{

    internal class RfcScalarMetadataInt2 : RfcScalarMetadata
    {

        internal RfcScalarMetadataInt2()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.INT2;
            }
        }


        public override int NucLength
        {
            get {
                return 2;
            }
        }


        public override int UcLength
        {
            get {
                return 2;
            }
        }


        public override int NucAlignment
        {
            get {
                return 2;
            }
        }


        public override int UcAlignment
        {
            get {
                return 2;
            }
        }


        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            // A byte always fits in a short, so it is widened without checks.
            currentValue = (short)value;
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            currentValue = value;
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            // Out-of-range values throw instead of being truncated by the cast; 40000 is rejected
            // rather than stored as -25536.
            if (value < Int16.MinValue || value > Int16.MaxValue)
            {
                throw new RfcTypeConversionException("Cannot convert int " + value.ToString() + " into INT2");
            }
            else
            {
                currentValue = (short)value;
            }
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            if (value < Int16.MinValue || value > Int16.MaxValue)
            {
                throw new RfcTypeConversionException("Cannot convert long " + value.ToString() + " into INT2");
            }
            else
            {
                currentValue = (short)value;
            }
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            // Fractions are rejected before Convert.ToInt16, which would otherwise round 1.5 to 2.
            // NaN fails here too, because it never equals itself.
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT2");
            }
            try
            {
                // Integral values outside the short range, such as 40000f or infinity, raise
                // OverflowException, which is rethrown as a conversion error.
                currentValue = Convert.ToInt16(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT2", e);
            }
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT2");
            }
            try
            {
                currentValue = Convert.ToInt16(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT2", e);
            }
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT2");
            }
            try
            {
                currentValue = Convert.ToInt16(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT2", e);
            }
        }

        internal override void ConvertString(string value, ref Object currentValue)
        {
            try
            {
                // Int16.Parse uses the current culture. Null, malformed or out-of-range text is
                // wrapped in a conversion exception that shows the input as a literal.
                currentValue = Int16.Parse(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into INT2", e);
            }
        }


        internal override byte GetByte(ref Object value)
        {
            if (value == null)
            {
                return (byte)0;
            }
            // Expects a boxed short, which every Convert method stores. Negative values and values
            // above 255 are rejected rather than wrapped.
            short valueShort = (short)value;
            if (valueShort >= 0 && valueShort <= 255)
            {
                return Convert.ToByte(value);
            }
            else
            {
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(valueShort) + " into byte");
            }
        }

        internal override short GetShort(ref Object value)
        {
            // Direct unboxing: the stored object has to be exactly a short.
            return value == null ? (short)0 : (short)value;
        }

        internal override int GetInt(ref Object value)
        {
            return value == null ? 0 : Convert.ToInt32(value);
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
            // Null prints as "0"; any other value prints in the short's own ToString format.
            return value == null ? "0" : value.ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetShort(ref value);
        }

    }

}
