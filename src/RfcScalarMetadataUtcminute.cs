/*
 * Converts an RFC UTCMINUTE value between its stored Int64 and the text yyyy-mm-ddThh:mm; the
 * Int64 is one more than the minutes since 0001-01-01T00:00. The date goes through ParseYMD,
 * YMDToInt and IntToYMD and the time through ParseHMS in the base class. Blank input and integer 0
 * mean the initial value, which is kept as null.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_UTCMINUTE type
    /// </summary> 
    internal class RfcScalarMetadataUtcminute : RfcScalarMetadataIntDateTime<Int64>
    {
        const int STRING_LEN = 16;

        /// <summary>
        /// The Int64 type argument makes the field eight bytes wide, and the argument is the
        /// highest integer the setters accept.
        /// </summary>
        internal RfcScalarMetadataUtcminute()
            : base(5258967840L)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.UTCMINUTE; }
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
                            formatok = value[i] == ':';
                            break;
                        default:
                            formatok = Char.IsDigit(value[i]);
                            break;
                    }
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCMINUTE: illegal format");
            // convert it
            try
            {
                int year, month, day;
                ParseYMD(value, out year, out month, out day);
                int totalmins = ParseHMS(value, 11, false);
                // Unlike TMINUTE, this type refuses 24:00, so the time always lies within a single
                // day.
                if (totalmins >= MINUTES_PER_DAY)
                    throw new RfcTypeConversionException("UTCMINUTE " + value + ": HH:MM out of range 00:00..23:59");
                // Days are widened to Int64 before the multiplication. For example,
                // 0001-01-02T00:01 gives 1 * 1440 + 1 = 1441, which is stored as 1442.
                Int64 tmp = (Convert.ToInt64(YMDToInt(year, month, day)) * MINUTES_PER_DAY) + totalmins;
                currentValue = tmp + 1;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCMINUTE", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            Int64 tmp = ((Int64)value) - 1;
            int year, month, day;
            // After the offset is removed, the quotient by 1440 is the day count and the remainder
            // is the minute of the day: 1442 gives day 1 and minute 1.
            IntToYMD(Convert.ToInt32(tmp / MINUTES_PER_DAY), out year, out month, out day);
            int totalmins = Convert.ToInt32(tmp % MINUTES_PER_DAY);
            StringBuilder sb = new StringBuilder(STRING_LEN);
            AppendYMDToStringBuilder(sb, year, month, day);
            sb.Append('T');
            AppendHMSToStringBuilder(sb, totalmins / 60, totalmins % 60, -1);
            return sb.ToString();
        }
    }
}
