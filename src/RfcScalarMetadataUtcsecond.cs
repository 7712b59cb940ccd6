/*
 * Converts an RFC UTCSECOND value between its stored Int64 and the text yyyy-mm-ddThh:mm:ss; the
 * Int64 is one more than the seconds since 0001-01-01T00:00:00. ParseYMD and ParseHMS check the
 * parts, YMDToInt builds the day count, and IntToYMD together with the two Append helpers rebuild
 * the text. Blank input and integer 0 mean the initial value, which is kept as null.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of RFC scalar with a RFC_UTCSECOND type
    /// </summary> 
    internal class RfcScalarMetadataUtcsecond : RfcScalarMetadataIntDateTime<Int64>
    {
        const int STRING_LEN = 19;

        /// <summary>
        /// The Int64 type argument gives an eight-byte field, and the argument is the upper limit
        /// for the integer setters.
        /// </summary>
        internal RfcScalarMetadataUtcsecond()
            : base(315538070400L)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.UTCSECOND; }
        }

        /********************************************************
         * conversions to/from string
         ********************************************************/
        internal override void ConvertString(string value, ref object currentValue)
        {
            value = value.Trim();
            if (value.Length == 0)
            {
                currentValue = null;
                return;
            }
            // verify string format
            bool formatok = value.Length == STRING_LEN;
            // Exactly one layout is accepted here, with '-', 'T' and ':' and no fraction; unlike
            // UTCLONG, no other separators are allowed.
            if (formatok)
            {
                for (int i = 0; i < STRING_LEN && formatok; i++)
                {
                    switch (i)
                    {
                        case 4:
                        case 7:
                            formatok = value[i] == '-';
                            break;
                        case 10:
                            formatok = value[i] == 'T';
                            break;
                        case 13:
                        case 16:
                            formatok = value[i] == ':';
                            break;
                        default:
                            formatok = Char.IsDigit(value[i]);
                            break;
                    }
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCSECOND: illegal format");
            // convert it
            try
            {
                int year, month, day;
                ParseYMD(value, out year, out month, out day);
                int totalsecs = ParseHMS(value, 11, true);
                // 24:00:00 is refused, so every value names a second within one day.
                if (totalsecs >= SECONDS_PER_DAY)
                    throw new RfcTypeConversionException("UTCSECOND " + value + ": HH:MM:SS out of range 00:00:00..23:59:59");
                // For example, 0001-01-02T00:00:01 gives 1 * 86400 + 1 = 86401, which is stored as
                // 86402.
                currentValue = (Convert.ToInt64(YMDToInt(year, month, day)) * SECONDS_PER_DAY) + totalsecs + 1;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCSECOND", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            Int64 totalsecs = ((Int64)value) - 1;
            int year, month, day;
            IntToYMD(Convert.ToInt32(totalsecs / SECONDS_PER_DAY), out year, out month, out day);
            // The remainder is the second of the day; below it is split into hours, and the
            // leftover part under 3600 gives minutes and seconds.
            int secs = Convert.ToInt32(totalsecs % SECONDS_PER_DAY);

            int seconds = secs % 3600;
            StringBuilder sb = new StringBuilder(STRING_LEN);
            AppendYMDToStringBuilder(sb, year, month, day);
            sb.Append('T');
            AppendHMSToStringBuilder(sb, secs / 3600, seconds / 60, seconds % 60);
            return sb.ToString();
        }
    }
}
