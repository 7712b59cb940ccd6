using System;
using System.Text;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// TIME holds 6 characters HHMMSS, stored as a string; null is the initial value 000000.
    /// GetString gives the form HH:MM:SS, GetCharArray the 6 characters as they are sent.
    /// </summary>
    internal class RfcScalarMetadataTime : RfcScalarMetadata
    {
        private const int LENGTH = 6;

        /// <summary>
        /// Set through GeneralConfiguration.AnyDateTimeValueAllowed. When false, only valid times
        /// 000000..235959 are accepted.
        /// </summary>
        internal static bool anyValueAllowed = false;

        internal RfcScalarMetadataTime()
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.TIME;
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
            string time = value.Trim();
            // HH:MM:SS, as GetString writes it, is taken without the colons.
            if (time.Length == LENGTH + 2 && time[2] == ':' && time[5] == ':')
            {
                time = time.Substring(0, 2) + time.Substring(3, 2) + time.Substring(6, 2);
            }
            // Blanks, zeros and NUL characters only are the initial value.
            if (RfcUtilities.GivenCharsOnly(time, '0', '\0'))
            {
                currentValue = null;
            }
            else if (time.Length > LENGTH)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TIME: longer than " + LENGTH + " characters");
            }
            else if (!anyValueAllowed && !IsValidTime(time))
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TIME: no valid time HHMMSS");
            }
            else
            {
                // Only reached with a shorter text when any value is allowed.
                currentValue = time.PadRight(LENGTH, '0');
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
                return "00:00:00";
            }
            string time = (string)value;
            // A value that is not all digits can only have been stored with any value allowed and
            // is returned as it is.
            if (!RfcUtilities.DigitsOnly(time))
            {
                return time;
            }
            return new StringBuilder(LENGTH + 2).Append(time, 0, 2).Append(':').Append(time, 2, 2).Append(':').Append(time, 4, 2).ToString();
        }

        internal override Object GetValue(ref Object value)
        {
            return GetString(ref value);
        }

        /// <summary>
        /// Hours 00..23, minutes and seconds 00..59.
        /// </summary>
        private static bool IsValidTime(string time)
        {
            if (time.Length != LENGTH)
            {
                return false;
            }
            for (int i = 0; i < LENGTH; i++)
            {
                if (time[i] < '0' || time[i] > '9')
                {
                    return false;
                }
            }
            return int.Parse(time.Substring(0, 2)) < 24 && time[2] < '6' && time[4] < '6';
        }

    }

}
