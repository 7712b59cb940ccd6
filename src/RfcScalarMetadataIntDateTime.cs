/*
 * Shared base for RFC date and time scalars whose value is kept as a boxed Int16, Int32 or Int64,
 * plus the calendar and clock helpers that the derived string conversions use. The type argument
 * only selects the byte width, which also serves as length and alignment; the integer setters
 * check values against maxValue and turn 0 into null, the initial value. The calendar uses the
 * Julian leap rule before 1582 and the Gregorian rule from 1582 on, omits 1582-10-05 through
 * 1582-10-14, and counts days from 0001-01-01 = 0. ParseYMD and ParseHMS read fixed character
 * positions, YMDToInt and IntToYMD are inverses built on DaysInPreviousYears, and the Append
 * helpers write zero-padded text.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// internal representation stored as an integer
    /// </summary>
    /// <typeparam name="T">type of the internal integer representation</typeparam>
    abstract internal class RfcScalarMetadataIntDateTime<T> : RfcScalarMetadata
    {
        protected const string INVALID_GREGORIAN_DATE = "Date does not exist due to introduction of Gregorian calendar in the year 1582 (10 days were dropped: Oct 5 through Oct 14)";
        protected const string DATE_OUT_OF_RANGE = "Date is out of range";

        protected const int SECONDS_PER_DAY = 86400;
        protected const int MINUTES_PER_DAY = 1440;

        /// <summary>
        /// Inclusive upper limit for ConvertShort, ConvertInt and ConvertLong; UTCLONG parsing also
        /// compares its result against it.
        /// </summary>
        protected Int64 maxValue;
        /// <summary>
        /// Either 2, 4 or 8, chosen from the type of the constructor argument; it sets both the
        /// reported sizes and the boxed type that ConvertValue creates.
        /// </summary>
        private readonly int byteLength;

        internal RfcScalarMetadataIntDateTime(T maxValue)
        {
            // The test on the boxed value is needed because T is unconstrained; any other type
            // argument fails at construction with RfcInvalidStateException.
            if ((object)maxValue is Int16)
                byteLength = 2;
            else if ((object)maxValue is Int32)
                byteLength = 4;
            else if ((object)maxValue is Int64)
                byteLength = 8;
            else
                throw new RfcInvalidStateException(GetType().Name + " cannot be based on internal representation " + maxValue.GetType().Name);
            this.maxValue = Convert.ToInt64(maxValue);
        }

        /// <summary>
        /// The non-Unicode and Unicode layouts both use the byte width as size and as alignment.
        /// </summary>
        public override int NucLength
        {
            get { return byteLength; }
        }

        public override int UcLength
        {
            get { return byteLength; }
        }

        public override int NucAlignment
        {
            get { return byteLength; }
        }

        public override int UcAlignment
        {
            get { return byteLength; }
        }

        internal override void ConvertChar(char value, ref object currentValue)
        {
            throw new RfcTypeConversionException("char cannot be converted into " + DataType.ToString());
        }

        internal override void ConvertShort(Int16 value, ref object currentValue)
        {
            if (value < 0 || value > maxValue)
                throw new RfcTypeConversionException("Cannot convert " + value.ToString() + " into " + DataType.ToString() + ": out of range 0.." + maxValue.ToString());
            // 0 is the initial value and is kept as null; other values are boxed with the width of
            // the field, for example Int16 for TMINUTE.
            currentValue = value == 0 ? null : ConvertValue(value);
        }

        internal override void ConvertInt(Int32 value, ref object currentValue)
        {
            if (value < 0 || value > maxValue)
                throw new RfcTypeConversionException("Cannot convert " + value.ToString() + " into " + DataType.ToString() + ": out of range 0.." + maxValue.ToString());
            currentValue = value == 0 ? null : ConvertValue(value);
        }

        internal override void ConvertLong(Int64 value, ref object currentValue)
        {
            if (value < 0 || value > maxValue)
                throw new RfcTypeConversionException("Cannot convert " + value.ToString() + " into " + DataType.ToString() + ": out of range 0.." + maxValue.ToString());
            currentValue = value == 0 ? null : ConvertValue(value);
        }

        internal override Int16 GetShort(ref object value)
        {
            if (value == null)
                return 0;
            Int64 tmp = Convert.ToInt64(value);
            // Compare as Int64 first, so that an out-of-range value raises
            // RfcTypeConversionException instead of the overflow from Convert.ToInt16.
            if (tmp > Int16.MaxValue || tmp < Int16.MinValue)
                throw new RfcTypeConversionException(value.ToString() + " cannot be converted into short (out of range)");
            return Convert.ToInt16(value);
        }

        internal override Int32 GetInt(ref object value)
        {
            if (value == null)
                return 0;
            Int64 tmp = Convert.ToInt64(value);
            if (tmp > Int32.MaxValue || tmp < Int32.MinValue)
                throw new RfcTypeConversionException(value.ToString() + " cannot be converted into int (out of range)");
            return Convert.ToInt32(value);
        }

        internal override Int64 GetLong(ref object value)
        {
            return value == null ? 0 : Convert.ToInt64(value);
        }

        internal override Object GetValue(ref object value)
        {
            // Values come back widened to Int64 whatever their stored width, and null gives 0.
            return GetLong(ref value);
        }

        /// <summary>
        /// Boxes the value as Int16, Int32 or Int64 to match byteLength, so the unboxing casts in
        /// the derived GetString methods, such as (short)value or (int)value, succeed.
        /// </summary>
        object ConvertValue(object value)
        {
            switch (byteLength)
            {
                case 2:
                    return Convert.ToInt16(value);
                case 4:
                    return Convert.ToInt32(value);
                case 8:
                    return Convert.ToInt64(value);
                default:
                    throw new RfcTypeConversionException(GetType().Name + " cannot handle byte length " + byteLength.ToString());
            }
        }

        /// <summary>
        /// leap year determination
        /// </summary>
        /// <param name="year">year</param>
        /// <returns>true if leap year</returns>
        protected static bool IsLeapYear(int year)
        {
            // Every fourth year is a leap year before 1582. From 1582 on, century years are leap
            // years only when divisible by 400, so 1700 is not one but 1600 and 2000 are.
            if (year >= 1582)
                return (year % 4 == 0 && year % 100 != 0) || year % 400 == 0;
            else
                return year % 4 == 0;
        }

        /// <summary>
        /// parse HH:MM[:SS] into total minutes or seconds (08:15 --> 495, 02:02:02 --> 7322, 24:00:00 --> 86400 )
        /// </summary>
        /// <param name="value">string to parse</param>
        /// <param name="offset">offset within the string</param>
        /// <param name="withSeconds">HH:MM or HH:MM:SS?</param>
        /// <returns>total minutes (HH:MM) or total seconds (HH:MM:SS)</returns>
        protected static int ParseHMS(string value, int offset, bool withSeconds)
        {
            int hours = int.Parse(value.Substring(offset, 2));
            // Hour 24 is allowed so that 24:00 and 24:00:00 can be parsed; each caller decides
            // whether its total may reach a full day.
            if (hours < 0 || hours > 24)
                throw new RfcTypeConversionException(hours.ToString() + " out of hours range 00..24");
            int minutes = int.Parse(value.Substring(offset + 3, 2));
            if (minutes < 0 || minutes > 59)
                throw new RfcTypeConversionException(minutes.ToString() + " out of minutes range 00..59");
            if (!withSeconds)
                return hours * 60 + minutes;
            int seconds = int.Parse(value.Substring(offset + 6, 2));
            if (seconds < 0 || seconds > 59)
                throw new RfcTypeConversionException(seconds.ToString() + " out of seconds range 00..59");
            return hours * 3600 + minutes * 60 + seconds;
        }

        /// <summary>
        /// parse yyyy-mm-dd format into year, month, day
        /// </summary>
        /// <param name="value">value to parse</param>
        /// <param name="year">year</param>
        /// <param name="month">month</param>
        /// <param name="day">day</param>
        protected static void ParseYMD(string value, out int year, out int month, out int day)
        {
            // Fields are read at fixed positions 0-3, 5-6 and 8-9, so the separators are not
            // checked here. The out parameters are set one at a time, so a caller that catches the
            // exception still sees the values assigned before it was thrown.
            year = int.Parse(value.Substring(0, 4));
            if (year < 1 || year > 9999)
                throw new RfcTypeConversionException(year.ToString() + " out of years range 0001..9999");
            month = int.Parse(value.Substring(5, 2));
            if (month < 1 || month > 12)
                throw new RfcTypeConversionException(month.ToString() + " out of months range 01..12");
            day = int.Parse(value.Substring(8, 2));
            // The length of February comes from IsLeapYear rather than from the table.
            int days = month == 2 ? IsLeapYear(year) ? 29 : 28 : daysOfMonths[month - 1];
            if (day < 1 || day > days)
                throw new RfcTypeConversionException(day.ToString() + " out of days range 01.." + days.ToString());
            // Days 5 to 14 pass the month-length test above, so the ten days dropped in October
            // 1582 are rejected separately.
            if (year == 1582 && month == 10 && day > 4 && day < 15)
                throw new RfcTypeConversionException(INVALID_GREGORIAN_DATE);
        }

        /// <summary>
        /// convert year, month, day into days since 1.1.0001 (0001-01-01 = 0)
        /// </summary>
        /// <param name="year">year</param>
        /// <param name="month">month</param>
        /// <param name="day">day</param>
        /// <returns>days</returns>
        protected static int YMDToInt(int year, int month, int day)
        {
            int dtday = DaysInPreviousYears(year);
            for (int i = 0; i < month - 1; i++)
            {
                // A full October 1582 counts as 21 days, which accounts for the ten dropped days.
                dtday += i == 1 ? IsLeapYear(year) ? 29 : 28 : (year == 1582 && i == 9) ? 21 : daysOfMonths[i];
            }
            // Days from 15 October 1582 on are lowered by ten so that 1582-10-15 directly follows
            // 1582-10-04. With D days before 1582, the 4th gives D + 273 + 3 and the 15th gives D
            // + 273 + 4.
            if (year == 1582 && month == 10 && day >= 15)
                day -= 10;
            return dtday + day - 1;
        }

        /// <summary>
        /// convert days since 1.1.0001 (0001-01-01 = 0) into year, month, day
        /// </summary>
        /// <param name="dtday">days since 0001-01-01</param>
        /// <param name="year">year</param>
        /// <param name="month">month</param>
        /// <param name="day">day</param>
        protected static void IntToYMD(int dtday, out int year, out int month, out int day)
        {
            // Start from a high estimate of the year and step down until the days before that year
            // no longer exceed dtday.
            year = dtday / 365 + 1;
            while (year > 1 && DaysInPreviousYears(year) > dtday)
                year--;
            dtday -= DaysInPreviousYears(year);
            month = 0;
            int daysofmonth = daysOfMonths[0];
            while (dtday >= daysofmonth)
            {
                dtday -= daysofmonth;
                month++;
                // Month index 1 is February, whose length comes from IsLeapYear, and index 9 in
                // 1582 is the 21-day October.
                daysofmonth = month == 1 ? IsLeapYear(year) ? 29 : 28 : year == 1582 && month == 9 ? 21 : daysOfMonths[month];
            }
            month++;
            day = dtday + 1;
            // This reverses the ten-day shift in YMDToInt: a remainder of 4 in October 1582 gives
            // day 5, which becomes 15.
            if (year == 1582 && month == 10 && day > 4)
                day += 10;
        }

        /// <summary>
        /// DAYS in complete years before current year
        /// </summary>
        /// <param name="currentYear">year</param>
        /// <returns>number of DAYS in prior year</returns>
        protected static int DaysInPreviousYears(int currentYear)
        {
            // year1 is the number of completed years. Up to 1600 they are counted with the Julian
            // rule: 36525 days per century, 1461 per four years and 365 per single year.
            int year1 = currentYear - 1;
            int year2 = Math.Min(year1, 1600);
            int year3 = year2 % 100;
            int dtday = (year2 / 100) * 36525 + (year3 >> 2) * 1461 + (year3 % 4) * 365;
            // Years after 1582 lose the ten dropped days of October 1582.
            if (currentYear > 1582)
                dtday -= 10;
            // Years after 1600 are counted in Gregorian blocks of 146097 days per 400 years, 36524
            // per century and 1461 per four years. For currentYear 1602 this gives 584400 - 10 +
            // 365 = 584755.
            if (year1 > 1600)
            {
                int year5 = year1 - 1600;
                dtday += (year5 / 400) * 146097;
                year5 = year5 % 400;
                year3 = year5 % 100;
                dtday += (year5 / 100) * 36524 + (year3 >> 2) * 1461 + (year3 % 4) * 365;
            }
            return dtday;
        }

        /// <summary>
        /// appends h:m:s format to string builder
        /// </summary>
        /// <param name="sb">the string builder</param>
        /// <param name="hours">hours</param>
        /// <param name="minutes">minutes</param>
        /// <param name="seconds">seconds</param>
        protected static void AppendHMSToStringBuilder(StringBuilder sb, int hours, int minutes, int seconds)
        {
            if (hours < 10)
                sb.Append('0');
            sb.Append(hours.ToString()).Append(':');
            if (minutes < 10)
                sb.Append('0');
            sb.Append(minutes);
            // A negative seconds value ends the text at HH:MM, as the minute types need.
            if (seconds < 0)
                return;
            sb.Append(':');
            if (seconds < 10)
                sb.Append('0');
            sb.Append(seconds);
        }

        /// <summary>
        /// appends yyyy-mm-dd format to string builder
        /// </summary>
        /// <param name="sb">the string builder</param>
        /// <param name="year">year</param>
        /// <param name="month">month</param>
        /// <param name="day">day</param>
        protected static void AppendYMDToStringBuilder(StringBuilder sb, int year, int month, int day)
        {
            // Years below 1000 are left-padded to four digits, for example 0005.
            sb.Append(year.ToString().PadLeft(4, '0'));
            sb.Append('-');
            if (month < 10)
                sb.Append('0');
            sb.Append(month);
            // A negative day ends the text at yyyy-mm, as DTMONTH needs.
            if (day < 0)
                return;
            sb.Append('-');
            if (day < 10)
                sb.Append('0');
            sb.Append(day);
        }

        /// <summary>
        /// Indexed by month - 1. ParseYMD, YMDToInt and IntToYMD all take the length of February
        /// from IsLeapYear rather than from this table.
        /// </summary>
        protected static short[] daysOfMonths = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    }
}
