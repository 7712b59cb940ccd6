/*
 * Holds an RFC STRING value as a .NET string, with null standing for the empty string, and
 * converts it to and from the numeric and char types. Numbers written into it are formatted with
 * the current culture, floats and doubles in round-trip form. Reading a number parses the stored
 * text through the static StringTo helpers, which, except for byte, first move a trailing minus
 * sign to the front via AbapNegReposition. An empty (null) value cannot be read as a number or
 * char and raises RfcTypeConversionException, while GetString and GetValue turn it into an empty
 * string.
 */
namespace SAP.Middleware.Connector
{
    using System;

    internal class RfcScalarMetadataString : RfcScalarMetadata
    {
        internal RfcScalarMetadataString()
        {
        }

        public override RfcDataType DataType
        {
            get
            {
                return RfcDataType.STRING;
            }
        }

        public override int UcAlignment
        {
            get
            {
                return 2;
            }
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            currentValue = value.ToString();
        }

        internal override void ConvertShort(short value, ref object currentValue)
        {
            currentValue = value.ToString();
        }

        internal override void ConvertInt(int value, ref object currentValue)
        {
            currentValue = value.ToString();
        }

        internal override void ConvertLong(long value, ref object currentValue)
        {
            currentValue = value.ToString();
        }

        internal override void ConvertFloat(float value, ref object currentValue)
        {
            // The "R" format produces round-trip text instead of the shorter default rounding, so
            // the number read back matches the one written.
            currentValue = value.ToString("R");
        }

        internal override void ConvertDouble(double value, ref object currentValue)
        {
            currentValue = value.ToString("R");
        }

        internal override void ConvertDecimal(decimal value, ref object currentValue)
        {
            currentValue = value.ToString("G");
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // An empty string is stored as null, so empty and unset are the same state; the
            // getters rely on null meaning empty.
            currentValue = (value.Length == 0) ? null : value;
        }

        /// <summary>
        /// Succeeds only for a one-character string; a null (empty) or longer value throws, with
        /// the quoted text in the message.
        /// </summary>
        internal override char GetChar(ref object value)
        {
            if (value != null)
            {
                string str = (string) value;
                if (str.Length == 1)
                {
                    return str[0];
                }
            }
            throw new RfcTypeConversionException(((value == null) ? "Empty string" : ("\"" + ((string) value) + "\"")) + " cannot be converted into char");
        }

        /// <summary>
        /// The numeric getters delegate to the static parsers, which report a null stored value as
        /// an empty string.
        /// </summary>
        internal override byte GetByte(ref object value)
        {
            return StringToByte((string) value);
        }

        internal override short GetShort(ref object value)
        {
            return StringToShort((string) value);
        }

        internal override int GetInt(ref object value)
        {
            return StringToInt((string) value);
        }

        internal override long GetLong(ref object value)
        {
            return StringToLong((string) value);
        }

        internal override float GetFloat(ref object value)
        {
            return StringToFloat((string) value);
        }

        internal override double GetDouble(ref object value)
        {
            return StringToDouble((string) value);
        }

        internal override decimal GetDecimal(ref object value)
        {
            return StringToDecimal((string) value);
        }

        /// <summary>
        /// Byte parsing skips AbapNegReposition, so "5-" is rejected here even though the wider
        /// integer types accept it as -5.
        /// </summary>
        internal static byte StringToByte(string value)
        {
            byte num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into byte");
            }
            if (byte.TryParse(value, out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into byte");
        }

        /// <summary>
        /// Null maps to the empty string, so this getter never returns null.
        /// </summary>
        internal override string GetString(ref object value)
        {
            if (value != null)
            {
                return (string) value;
            }
            return string.Empty;
        }

        internal static short StringToShort(string value)
        {
            short num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into Int16");
            }
            // For example "42-" is rewritten to "-42" before parsing; on failure the message
            // quotes the original text, not the rewritten one.
            if (short.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into Int16");
        }

        internal static int StringToInt(string value)
        {
            int num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into Int32");
            }
            if (int.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into Int32");
        }

        internal static long StringToLong(string value)
        {
            long num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into Int64");
            }
            if (long.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into Int64");
        }

        internal static float StringToFloat(string value)
        {
            float num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into float");
            }
            if (float.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into float");
        }

        internal static double StringToDouble(string value)
        {
            double num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into double");
            }
            if (double.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into double");
        }

        internal static decimal StringToDecimal(string value)
        {
            decimal num;
            if (value == null)
            {
                throw new RfcTypeConversionException("empty string cannot be converted into decimal");
            }
            if (decimal.TryParse(AbapNegReposition(value), out num))
            {
                return num;
            }
            throw new RfcTypeConversionException("'" + value + "' cannot be converted into decimal");
        }

        /// <summary>
        /// The value is returned as a string, with null turned into the empty string.
        /// </summary>
        internal override object GetValue(ref object value)
        {
            return this.GetString(ref value);
        }

        /// <summary>
        /// Scans from the end, skipping blanks; if the first non-blank character is '-', it is
        /// dropped and the text before it is trimmed and prefixed with '-'. "12 - " becomes "-12",
        /// while "-12", "1-2" and an empty string are returned unchanged because no trailing minus
        /// is found.
        /// </summary>
        private static string AbapNegReposition(string value)
        {
            for (int i = value.Length - 1; i >= 0; i--)
            {
                if (value[i] == '-')
                {
                    return ("-" + value.Substring(0, i).Trim());
                }
                if (value[i] != ' ')
                {
                    break;
                }
            }
            return value;
        }
    }
}
