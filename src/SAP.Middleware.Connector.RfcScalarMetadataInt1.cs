/*
 * Metadata for a one-byte INT1 field whose value is held as a boxed byte, or null for zero. Each
 * Convert method checks its input against the unsigned range 0..255 before storing a byte. The
 * getters can therefore unbox the value directly or widen it through Convert, and GetValue returns
 * the byte itself.
 */
using System;

namespace SAP.Middleware.Connector
{

    internal class RfcScalarMetadataInt1 : RfcScalarMetadata
    {

        internal RfcScalarMetadataInt1()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.INT1;
            }
        }


        public override int NucLength
        {
            get {
                return 1;
            }
        }


        public override int UcLength
        {
            get {
                return 1;
            }
        }


        internal override void ConvertByte(byte value, ref Object currentValue)
        {
            // Every byte value fits, so it is stored without checks.
            currentValue = value;
        }

        internal override void ConvertByteArray(byte[] value, int offset, int len, ref Object currentValue)
        {
            // Takes exactly the one byte at offset; a slice of any other length is rejected, even
            // one that holds a single significant byte.
            if (len != 1)
            {
                throw new RfcTypeConversionException("Cannot convert byte[] of length " + len.ToString() + " into INT1");
            }
            else
            {
                currentValue = value[offset];
            }
        }

        internal override void ConvertShort(short value, ref Object currentValue)
        {
            // The range is unsigned: -1 and 256 are rejected instead of being wrapped by the cast.
            if (value < 0 || value > 255)
            {
                throw new RfcTypeConversionException("Cannot convert short " + value.ToString() + " into INT1");
            }
            else
            {
                currentValue = (byte)value;
            }
        }

        internal override void ConvertInt(int value, ref Object currentValue)
        {
            if (value < 0 || value > 255)
            {
                throw new RfcTypeConversionException("Cannot convert int " + value.ToString() + " into INT1");
            }
            else
            {
                currentValue = (byte)value;
            }
        }

        internal override void ConvertLong(long value, ref Object currentValue)
        {
            if (value < 0 || value > 255)
            {
                throw new RfcTypeConversionException("Cannot convert long " + value.ToString() + " into INT1");
            }
            else
            {
                currentValue = (byte)value;
            }
        }

        internal override void ConvertFloat(float value, ref Object currentValue)
        {
            // Non-integral values are rejected first, so Convert.ToByte never rounds: 2.5f throws
            // instead of becoming 2. NaN also fails this test, because NaN never equals itself.
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT1");
            }
            try
            {
                // Integral values outside 0..255, infinities included, make Convert.ToByte throw
                // OverflowException, which is rethrown as a conversion error naming the input.
                currentValue = Convert.ToByte(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into INT1", e);
            }
        }

        internal override void ConvertDouble(double value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT1");
            }
            try
            {
                currentValue = Convert.ToByte(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into INT1", e);
            }
        }

        internal override void ConvertDecimal(decimal value, ref Object currentValue)
        {
            if (Math.Truncate(value) != value)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT1");
            }
            try
            {
                currentValue = Convert.ToByte(value);
            }
            catch (OverflowException e)
            {
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into INT1", e);
            }
        }

        internal override void ConvertString(string value, ref Object currentValue)
        {
            try
            {
                // Byte.Parse uses the current culture and accepts only whole numbers in 0..255.
                // Null, malformed or out-of-range text all end in the wrapped conversion
                // exception.
                currentValue = Byte.Parse(value);
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into INT1", e);
            }
        }


        internal override byte GetByte(ref Object value)
        {
            // The (byte) unbox relies on every Convert method above storing a byte.
            return value == null ? (byte)0 : ((byte)value);
        }

        internal override byte[] GetByteArray(ref Object value)
        {
            // Null gives a one-element zero array, matching the one-byte length.
            return value == null ? new byte[1] : new byte[] { (byte)value };
        }

        internal override short GetShort(ref Object value)
        {
            return value == null ? (short)0 : Convert.ToInt16(value);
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
            // Null prints as "0"; any other value prints as the byte's decimal text.
            return value == null ? "0" : value.ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetByte(ref value);
        }

    }

}
