/*
 * Converts an RFC UTCLONG timestamp between its stored Int64 and text of the form
 * yyyy-mm-ddThh:mm:ss.fffffff. The Int64 is one more than the number of 100-nanosecond units since
 * 0001-01-01T00:00:00. Parsing accepts '/' for '-', a space for 'T', ',' for '.', and an optional
 * AM/PM suffix, and then uses ParseHMS, ParseYMD and YMDToInt from the base class. Output always
 * uses '-', 'T' and '.' on a 24-hour clock. A blank string, integer 0, or a string of zero digits
 * without AM/PM all mean the initial value, which is kept as null.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of RFC scalar with a RFC_UTCLONG type
    /// </summary> 
    internal class RfcScalarMetadataUtclong : RfcScalarMetadataIntDateTime<Int64>
    {
        const int MIN_STRING_LEN = 27;
        /// <summary>
        /// The fraction has 7 digits, so one second is 10,000,000 units.
        /// </summary>
        const Int64 UNITS_PER_SECOND = 10000000;
        const Int64 UNITS_PER_DAY = UNITS_PER_SECOND * SECONDS_PER_DAY;

        internal RfcScalarMetadataUtclong()
            : base(3155380704000000000L)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.UTCLONG; }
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
            // determine if 12-hour format with am/pm is used
            Clock mode = Clock.H24;
            if (value.EndsWith("AM", StringComparison.OrdinalIgnoreCase))
                mode = Clock.AM;
            else if (value.EndsWith("PM", StringComparison.OrdinalIgnoreCase))
                mode = Clock.PM;
            if (mode != Clock.H24)
                value = value.Substring(0, value.Length - 2).Trim();

            // verify string format
            bool formatok = value.Length >= MIN_STRING_LEN;
            bool allzeroes = true;
            // Only the first 27 characters are converted; any longer tail must still be digits and
            // is ignored, so extra fraction digits are dropped.
            for (int i = 0; i < value.Length && formatok; i++)
            {
                char ch = value[i];
                switch (i)
                {
                    case 4:
                        formatok = ch == '-' || ch == '/';
                        break;
                    case 7:
                        // The second date separator must match the first, so 2024/01-02 is
                        // refused.
                        formatok = ch == value[4];
                        break;
                    case 10:
                        formatok = ch == 'T' || ch == ' ';
                        break;
                    case 13:
                    case 16:
                        formatok = ch == ':';
                        break;
                    case 19:
                        formatok = ch == ',' || ch == '.';
                        break;
                    default:
                        formatok = Char.IsDigit(ch);
                        if (ch != '0')
                            allzeroes = false;
                        break;
                }
            }
            // special case: RFC_UTCLONG_INITIAL
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCLONG: illegal format");
            else if (allzeroes && mode == Clock.H24)
            {
                // A string of zero digits in 24-hour mode is the initial value; with AM or PM the
                // same string fails below, because hour 00 is not valid there.
                currentValue = null;
                return;
            }
            // convert it
            try
            {
                int totalsecs = ParseHMS(value, 11, true);
                int frac = int.Parse(value.Substring(20, 7));
                if (mode != Clock.H24)
                {
                    // With AM/PM the hour must be 01 to 12. 12 AM becomes hour 0, any other PM
                    // hour gains 12 hours, and 12 PM stays at noon.
                    if (totalsecs < 3600 || totalsecs >= 46800)
                        throw new RfcTypeConversionException(String.Format("Hour {0} not possible in connection with AM/PM", value.Substring(11, 2)));
                    else if (value[11] == '1' && value[12] == '2')
                    {
                        if (mode == Clock.AM)
                            totalsecs -= 43200;
                    }
                    else if (mode == Clock.PM)
                        totalsecs += 43200;
                }

                // 24:00:00 is allowed only with a zero fraction, so 24:00:00.0000001 is rejected.
                if (totalsecs > SECONDS_PER_DAY || (totalsecs == SECONDS_PER_DAY && frac > 0))
                    throw new RfcTypeConversionException("UTCLONG " + value + ": time HH:mm:ss.SSSSSSS out of range");

                int dtyear = -1, dtmonth = -1, dtday = -1;
                try
                {
                    ParseYMD(value, out dtyear, out dtmonth, out dtday);
                }
                catch (RfcTypeConversionException)
                {
                    // ParseYMD rejects 1582-10-14 but has already set all three values, which lets
                    // 1582-10-14T24:00:00 be moved to 1582-10-15T00:00:00 here; any other failure
                    // is rethrown.
                    if (dtyear == 1582 && dtmonth == 10 && dtday == 14 && totalsecs == SECONDS_PER_DAY && mode == Clock.H24)
                    {
                        dtday++; // 1582-10-14T24:00:00 = 1582-10-15T00:00:00
                        totalsecs = 0;
                    }
                    else
                        throw;
                }

                // 1582-10-04T24:00:00 passes ParseYMD, but this check refuses it with the
                // calendar-gap message.
                if (dtyear == 1582 && dtmonth == 10 && dtday == 4 && totalsecs == SECONDS_PER_DAY && mode == Clock.H24)
                    throw new RfcTypeConversionException(INVALID_GREGORIAN_DATE);

                // The value is days times 86400 plus seconds, scaled by 10^7, plus the fraction,
                // plus 1 so that 0 stays the initial value; all of this is computed in Int64. For
                // example, 0001-01-01T00:00:01.0000000 gives 10000001.
                Int64 units = ((Convert.ToInt64(YMDToInt(dtyear, dtmonth, dtday)) * SECONDS_PER_DAY) + totalsecs) * UNITS_PER_SECOND + frac + 1;
                if (units > maxValue)
                    throw new RfcTypeConversionException(DATE_OUT_OF_RANGE);
                currentValue = units;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into UTCLONG", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            Int64 units = ((Int64)value) - 1;
            int dtday, year, month, day;
            // Whole days go to IntToYMD. Hour 24:00:00 of a day was stored as the next day's
            // midnight, so it prints as T00:00:00 of the following date.
            dtday = Convert.ToInt32(units / UNITS_PER_DAY);
            IntToYMD(dtday, out year, out month, out day);
            units = units % UNITS_PER_DAY;
            int totalsecs = Convert.ToInt32(units / UNITS_PER_SECOND);
            units = units % UNITS_PER_SECOND;

            int seconds = totalsecs % 3600;
            StringBuilder sb = new StringBuilder(MIN_STRING_LEN);
            AppendYMDToStringBuilder(sb, year, month, day);
            sb.Append('T');
            AppendHMSToStringBuilder(sb, totalsecs / 3600, seconds / 60, seconds % 60);
            sb.Append('.');
            // The remainder is always printed as seven fraction digits, left-padded with zeros.
            sb.Append(units.ToString().PadLeft(7, '0'));
            return sb.ToString();
        }
    }
}
