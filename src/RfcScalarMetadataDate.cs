using System;
using System.Text;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// DATE holds 8 characters YYYYMMDD, stored as a string; null is the initial value 00000000.
    /// GetString gives the form YYYY-MM-DD, GetCharArray the 8 characters as they are sent.
    /// </summary>
    internal class RfcScalarMetadataDate : RfcScalarMetadata
    {
        private const int LENGTH = 8;

        /// <summary>
        /// Set through GeneralConfiguration.AnyDateTimeValueAllowed. When false, only valid dates
        /// and the initial value are accepted.
        /// </summary>
        internal static bool anyValueAllowed = false;

        private static readonly short[] daysOfMonths = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        internal RfcScalarMetadataDate()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.DATE;
            }
        }


        public override int NucLength
        {
            get {
                return LENGTH;
            }
        }


        public override int UcLength
        {
            get {
                return LENGTH * 2;
            }
        }


        public override int UcAlignment
        {
            get {
                return 2;
            }
        }


        internal override void ConvertString(string value, ref Object currentValue)
        {
            string date = value.Trim();
            // YYYY-MM-DD, as GetString writes it, is taken without the dashes.
            if (date.Length == LENGTH + 2 && date[4] == '-' && date[7] == '-')
            {
                date = date.Substring(0, 4) + date.Substring(5, 2) + date.Substring(8, 2);
            }
            // Blanks, zeros and NUL characters only are the initial value.
            if (RfcUtilities.GivenCharsOnly(date, '0', '\0'))
            {
                currentValue = null;
            }
            else if (date.Length > LENGTH)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DATE: longer than " + LENGTH + " characters");
            }
            else if (!anyValueAllowed && !IsValidDate(date))
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DATE: no valid date YYYYMMDD");
            }
            else
            {
                // Only reached with a shorter text when any value is allowed.
                currentValue = date.PadRight(LENGTH, '0');
            }
        }

        internal override char[] GetCharArray(ref Object value)
        {
            return value == null ? RfcUtilities.CreateInitializedArray('0', LENGTH) : ((string)value).ToCharArray();
        }

        internal override string GetString(ref Object value)
        {
            if (value == null)
            {
                return "0000-00-00";
            }
            string date = (string)value;
            // A value that is not all digits can only have been stored with any value allowed and
            // is returned as it is.
            if (!RfcUtilities.DigitsOnly(date))
            {
                return date;
            }
            return new StringBuilder(LENGTH + 2).Append(date, 0, 4).Append('-').Append(date, 4, 2).Append('-').Append(date, 6, 2).ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetString(ref value);
        }

        /// <summary>
        /// Years 0001..9999. As in the date types based on day counts, years before 1582 follow the
        /// Julian leap year rule, and 1582-10-05 through 1582-10-14 do not exist.
        /// </summary>
        private static bool IsValidDate(string date)
        {
            if (date.Length != LENGTH)
            {
                return false;
            }
            for (int i = 0; i < LENGTH; i++)
            {
                if (date[i] < '0' || date[i] > '9')
                {
                    return false;
                }
            }
            int year = int.Parse(date.Substring(0, 4));
            int month = int.Parse(date.Substring(4, 2));
            int day = int.Parse(date.Substring(6, 2));
            if (year < 1 || month < 1 || month > 12 || day < 1)
            {
                return false;
            }
            bool leapYear = year % 4 == 0 && (year < 1582 || year % 100 != 0 || year % 400 == 0);
            int days = month == 2 ? leapYear ? 29 : 28 : daysOfMonths[month - 1];
            return day <= days && !(year == 1582 && month == 10 && day > 4 && day < 15);
        }

    }

}
