using System;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// FLOAT holds an 8-byte binary floating point value stored as a boxed double; null reads as 0.
    /// </summary>
    internal class RfcScalarMetadataFloat : RfcScalarMetadata
    {

        internal RfcScalarMetadataFloat()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.FLOAT;
            }
        }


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


        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            currentValue = (double)value;
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            currentValue = (double)value;
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            currentValue = (double)value;
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            // A double keeps about 15 significant digits, so large longs may lose precision here.
            currentValue = (double)value;
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            currentValue = (double)value;
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            currentValue = value;
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            // Every decimal is within the double range; digits beyond about 15 are rounded.
            currentValue = Convert.ToDouble(value);
        }

        internal override void ConvertString(string value, ref Object currentValue)
        {
            try
            {
                // Double.Parse uses the current culture, so the text carries the culture's decimal
                // separator; null, format and overflow errors are all wrapped.
                currentValue = Double.Parse(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into FLOAT", e);
            }
        }


        internal override byte GetByte(ref Object value)
        {
            return value == null ? (byte)0 : (byte)ToIntegral(value, Byte.MinValue, Byte.MaxValue, "byte");
        }

        internal override short GetShort(ref Object value)
        {
            return value == null ? (short)0 : (short)ToIntegral(value, Int16.MinValue, Int16.MaxValue, "short");
        }

        internal override int GetInt(ref Object value)
        {
            return value == null ? 0 : (int)ToIntegral(value, Int32.MinValue, Int32.MaxValue, "int");
        }

        internal override long GetLong(ref Object value)
        {
            return value == null ? 0L : ToIntegral(value, Int64.MinValue, Int64.MaxValue, "long");
        }

        internal override float GetFloat(ref Object value)
        {
            if (value == null)
            {
                return (float)0;
            }
            double valueDouble = (double)value;
            float valueFloat = (float)valueDouble;
            // The cast gives infinity for values beyond the float range instead of failing.
            if (Single.IsInfinity(valueFloat) && !Double.IsInfinity(valueDouble))
            {
                throw new RfcTypeConversionException("Cannot convert " + valueDouble.ToString("R") + " into float");
            }
            return valueFloat;
        }

        internal override double GetDouble(ref Object value)
        {
            return value == null ? (double)0 : (double)value;
        }

        internal override decimal GetDecimal(ref Object value)
        {
            try
            {
                return value == null ? Decimal.Zero : Convert.ToDecimal((double)value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert " + ((double)value).ToString("R") + " into decimal", e);
            }
        }

        internal override string GetString(ref Object value)
        {
            // "R" gives round-trippable text in the current culture.
            return value == null ? "0" : ((double)value).ToString("R");
        }

        internal override Object GetValue(ref Object value)
        {
            return GetDouble(ref value);
        }

        /// <summary>
        /// Integer targets take only integral values within their range; fractions, NaN and
        /// infinities are rejected instead of being rounded or wrapped.
        /// </summary>
        private static long ToIntegral(Object value, long minValue, long maxValue, string target)
        {
            double valueDouble = (double)value;
            // The Int64 range is checked before the cast, which does not fail on every runtime.
            if (Math.Truncate(valueDouble) == valueDouble && valueDouble >= -9223372036854775808.0 && valueDouble < 9223372036854775808.0)
            {
                long valueInt64 = (long)valueDouble;
                if (valueInt64 >= minValue && valueInt64 <= maxValue)
                {
                    return valueInt64;
                }
            }
            throw new RfcTypeConversionException("Cannot convert " + valueDouble.ToString("R") + " into " + target);
        }

    }

}
