using System;
using System.Text;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// The common part of DATE and TIME: a fixed number of digits in three groups, stored as a
    /// string; null is the initial value of zeros. GetString gives the groups joined by the
    /// separator, GetCharArray the digits as they are sent.
    /// </summary>
    internal abstract class RfcScalarMetadataCharDateTime : RfcScalarMetadata
    {
        private readonly int length;
        private readonly int[] groups;
        private readonly char separator;
        private readonly string format;

        protected RfcScalarMetadataCharDateTime(int[] groups, char separator, string format)
        {
            this.groups = groups;
            this.separator = separator;
            this.format = format;
            length = groups[0] + groups[1] + groups[2];
        }

        public override int NucLength
        {
            get {
                return length;
            }
        }


        public override int UcLength
        {
            get {
                return length * 2;
            }
        }


        public override int UcAlignment
        {
            get {
                return 2;
            }
        }

        /// <summary>
        /// Whether the digits, exactly as long as the type, are a value the type admits, or any
        /// value is allowed.
        /// </summary>
        protected abstract bool IsValid(string digits);

        internal override void ConvertString(string value, ref Object currentValue)
        {
            string digits = value.Trim();
            // The form GetString writes is taken without the separators.
            if (digits.Length == length + 2 && digits[groups[0]] == separator && digits[groups[0] + groups[1] + 1] == separator)
            {
                digits = digits.Substring(0, groups[0]) + digits.Substring(groups[0] + 1, groups[1]) + digits.Substring(groups[0] + groups[1] + 2, groups[2]);
            }
            // Blanks, zeros and NUL characters only are the initial value.
            if (RfcUtilities.GivenCharsOnly(digits, '0', '\0'))
            {
                currentValue = null;
            }
            else if (digits.Length > length)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into " + DataType + ": longer than " + length + " characters");
            }
            else if (!IsValid(digits))
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into " + DataType + ": no valid " + DataType.ToString().ToLower() + " " + format);
            }
            else
            {
                // Only reached with a shorter text when any value is allowed.
                currentValue = digits.PadRight(length, '0');
            }
        }

        internal override char[] GetCharArray(ref Object value)
        {
            return value == null ? RfcUtilities.CreateInitializedArray('0', length) : ((string)value).ToCharArray();
        }

        internal override string GetString(ref Object value)
        {
            string digits = value == null ? new string('0', length) : (string)value;
            // A value that is not all digits can only have been stored with any value allowed and
            // is returned as it is.
            if (!RfcUtilities.DigitsOnly(digits))
            {
                return digits;
            }
            return new StringBuilder(length + 2).Append(digits, 0, groups[0]).Append(separator).Append(digits, groups[0], groups[1])
                .Append(separator).Append(digits, groups[0] + groups[1], groups[2]).ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetString(ref value);
        }

        /// <summary>
        /// Whether the text is exactly as long as the type and all digits.
        /// </summary>
        protected bool AllDigits(string digits)
        {
            if (digits.Length != length)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (digits[i] < '0' || digits[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }
    }

}
