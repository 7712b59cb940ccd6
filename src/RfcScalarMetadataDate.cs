using System;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// DATE holds 8 characters YYYYMMDD, stored as a string; null is the initial value 00000000.
    /// GetString gives the form YYYY-MM-DD, GetCharArray the 8 characters as they are sent.
    /// </summary>
    internal class RfcScalarMetadataDate : RfcScalarMetadataCharDateTime
    {
        /// <summary>
        /// Set through GeneralConfiguration.AnyDateTimeValueAllowed. When false, only valid dates
        /// and the initial value are accepted.
        /// </summary>
        internal static bool anyValueAllowed = false;

        private static readonly short[] daysOfMonths = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        internal RfcScalarMetadataDate()
            : base(new int[] { 4, 2, 2 }, '-', "YYYYMMDD")
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.DATE;
            }
        }

        /// <summary>
        /// Years 0001..9999. As in the date types based on day counts, years before 1582 follow the
        /// Julian leap year rule, and 1582-10-05 through 1582-10-14 do not exist.
        /// </summary>
        protected override bool IsValid(string date)
        {
            if (anyValueAllowed)
            {
                return true;
            }
            if (!AllDigits(date))
            {
                return false;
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
