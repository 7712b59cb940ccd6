/*
 * Converts an RFC DTWEEK value between its stored integer and the text yyyy-Www; the integer is
 * one more than a running week count whose origin 0 is 0000-W53. Each year has 52 weeks, or 53 if
 * it appears in a shared static list, so encoding and decoding both call PriorW53YearsCount. That
 * method extends the list year by year under a lock and counts the entries that lie before a given
 * year. YearAndWeekToInt adds the weeks of all earlier years to the week number, and
 * IntToYearAndWeek estimates the year from the count and then walks back through the list. Blank
 * input and integer 0 map to null, the initial value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_DTWEEK type
    /// </summary> 
    internal class RfcScalarMetadataDtweek : RfcScalarMetadataIntDateTime<Int32>
    {
        const int STRING_LEN = 8;
        /// <summary>
        /// This is the first year not yet classified: every year below it has been checked and, if
        /// it has 53 weeks, recorded in yearsWithW53.
        /// </summary>
        private static int maxYear = 0;
        /// <summary>
        /// This is a weekday index for 1 January of maxYear, kept modulo 7; a year whose index is
        /// 3, or 2 in a leap year, gets week 53.
        /// </summary>
        private static int currentJan1 = -1;
        /// <summary>
        /// An ascending list of years that have 53 weeks, filled from index 0.
        /// </summary>
        [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Reviewed. Suppression is OK here.")]
        static int[] yearsWithW53 = null;
        /// <summary>
        /// The number of entries of yearsWithW53 filled so far.
        /// </summary>
        [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Reviewed. Suppression is OK here.")]
        static int nextIndex = 0;
        /// <summary>
        /// Lock object for the static fields above, taken while PriorW53YearsCount reads and
        /// extends them.
        /// </summary>
        static readonly Mutex classMutex = new Mutex(typeof(RfcScalarMetadataDtweek));

        internal RfcScalarMetadataDtweek()
            : base(521725)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.DTWEEK; }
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
                            formatok = value[i] == '-';
                            break;
                        case 5:
                            formatok = value[i] == 'W';
                            break;
                        default:
                            formatok = Char.IsDigit(value[i]);
                            break;
                    }
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTWEEK: illegal format");
            // convert it
            try
            {
                int year = int.Parse(value.Substring(0, 4));
                // Year 0000 passes this check, but YearAndWeekToInt accepts it only with week 53.
                if (year < 0 || year > 9999)
                    throw new RfcTypeConversionException(year.ToString() + " out of years range 0000..9999");
                int week = int.Parse(value.Substring(6));
                if (week < 1 || week > 53)
                    throw new RfcTypeConversionException(week.ToString() + " out weeks range 01..53");
                // After the +1 the smallest value, 0000-W53, is stored as 1, which leaves 0 for
                // the initial value.
                currentValue = YearAndWeekToInt(year, week) + 1;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTWEEK", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            int dtweek = (int)value - 1;
            int year, week;
            IntToYearAndWeek(dtweek, out year, out week);
            StringBuilder sb = new StringBuilder(STRING_LEN);
            sb.Append(year.ToString().PadLeft(4, '0'));
            sb.Append('-');
            sb.Append('W');
            if (week < 10)
                sb.Append('0');
            sb.Append(week);
            return sb.ToString();
        }
        
        /// <summary>
        /// convert year and week number into internal representation (= number of weeks)
        /// </summary>
        /// <param name="year">year (0..9999)</param>
        /// <param name="week">week (1..53)</param>
        /// <returns>week number</returns>
        static private int YearAndWeekToInt(int year, int week)
        {
            // Year 0000 holds only the single week that maps to 0, the origin of the count.
            if (year == 0)
            {
                if (week == 53)
                    return 0;
                else 
                    throw new RfcTypeConversionException("year 0000 can only be used in conjunction with W53 (0000-W53)");
            }

            int w53yearscnt = PriorW53YearsCount(year);
            if (week == 53)
            {
                // After PriorW53YearsCount(year) the list covers year, so if year has 53 weeks it
                // sits at index w53yearscnt, right after the earlier such years.
                if (nextIndex == 0 || yearsWithW53[w53yearscnt] != year)
                    throw new RfcTypeConversionException("year " + year.ToString().PadLeft(4, '0') + " does not have 53 weeks");
            }
            // The result is the weeks of years 1 to year - 1 plus the week. For example, 0002-W03
            // gives 1 * 52 + 3 = 55. The first year the list records is 0005, so 0005-W53 gives 4
            // * 52 + 53 = 261.
            return w53yearscnt * 53 + (year - 1 - w53yearscnt) * 52 + week;
        }
        
        /// <summary>
        /// convert internal representation (number of weeks) into year number and week number
        /// </summary>
        /// <param name="dtweek">number of weeks</param>
        /// <param name="year">year (0..9999)</param>
        /// <param name="week">week (1..53)</param>
        static private void IntToYearAndWeek(int dtweek, out int year, out int week)
        {
            if (dtweek == 0)
            {
                year = 0;
                week = 53;
                return;
            }
            // compute an estimation of the year
            year = (dtweek - 1) / 52 + 1;
            // Every year from 1 on has at least 52 weeks, so the estimate above is at least the
            // true year and the later steps only move backwards; the estimate is capped at 9999.
            if (year > 9999)
                year = 9999;
            // determine number of years with 53 weeks prior to year
            int w53yearscnt = PriorW53YearsCount(year);
            // adjust the estimated year
            while (w53yearscnt > 0)
            {
                int lastyear = yearsWithW53[w53yearscnt - 1];
                // The weeks from year 1 to the end of lastyear come to w53yearscnt * 53 +
                // (lastyear - w53yearscnt) * 52. The loop stops at the latest 53-week year that
                // ends at or before dtweek.
                if (dtweek - (w53yearscnt * 53 + (lastyear - w53yearscnt) * 52) >= 0)
                    break;
                w53yearscnt--;
            }

            if (w53yearscnt > 0)
            {
                year = yearsWithW53[w53yearscnt - 1];
                dtweek -= w53yearscnt * 53 + (year - w53yearscnt) * 52;
                // Here the count ends exactly at the close of that year, so the value is its week
                // 53; for example, 261 gives an estimate of 6 and one prior entry, and decodes as
                // 0005-W53.
                if (dtweek == 0)
                {
                    week = 53;
                    return;
                }
            }
            else
                year = 0;

            // All years between the last 53-week year (or year 0) and the result have 52 weeks.
            // For example, 55 gives years = 1 and week 3, which is 0002-W03, and a remainder of 1
            // after 0005 gives 0006-W01.
            int years = (dtweek - 1) / 52;
            week = dtweek - (years * 52);
            year += (years + 1);
        }
        
        /// <summary>
        /// counts all prior years with 53 weeks
        /// </summary>
        /// <param name="year">year</param>
        /// <returns>number of years with 53 weeks before the given year</returns>
        private static int PriorW53YearsCount(int year)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_LEVEL_HOTSPOT))
                RfcTrace.LockRequestEntry(System.Reflection.MethodBase.GetCurrentMethod(), classMutex);

            lock (classMutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_LEVEL_HOTSPOT))
                    RfcTrace.BeginLockingEntry(System.Reflection.MethodBase.GetCurrentMethod(), classMutex);
                try
                {
                    if (year >= maxYear)
                    {
                        // The first call allocates the list and starts at year 1 with weekday
                        // index 5. Later calls continue from maxYear, so each year is classified
                        // once.
                        if (yearsWithW53 == null)
                        {
                            yearsWithW53 = new int[1776];
                            currentJan1 = 5;
                            maxYear = 1;
                        }
                        while (maxYear <= year)
                        {
                            bool isleap = IsLeapYear(maxYear);
                            if (currentJan1 == 3 || (currentJan1 == 2 && isleap))
                                yearsWithW53[nextIndex++] = maxYear;
                            // The weekday moves by one day, or by two after a leap year. The year
                            // after 1582 is set to index 5 directly, because ten days were dropped
                            // in 1582 (see INVALID_GREGORIAN_DATE).
                            currentJan1 = maxYear == 1582 ? 5 : (currentJan1 + (isleap ? 2 : 1)) % 7;
                            maxYear++;
                        }
                    }
                    int retval = nextIndex;
                    // Count the entries strictly below year by stepping back from the end; for
                    // year 6, with 0005 as the first entry, the result is 1.
                    while (retval > 0 && yearsWithW53[retval - 1] >= year)
                        retval--;
                    return retval;
                }
                finally
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.TRACE_LEVEL_HOTSPOT))
                        RfcTrace.EndLockingEntry();
                }
            }
        }
    }
}
