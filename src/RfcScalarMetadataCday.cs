/*
 * Converts between the textual MM-DD form of a calendar day and a stored Int16 day-of-year number,
 * using the inherited daysOfMonths table for the month lengths. ConvertString checks the
 * five-character layout, then adds the lengths of the months before the given month to the day.
 * GetString walks the same table to rebuild month and day from the number. A null stored value
 * stands for an empty field in both directions.
 */
namespace SAP.Middleware.Connector
{
    using System;
    using System.Text;

    internal class RfcScalarMetadataCday : RfcScalarMetadataIntDateTime<Int16>
    {
        /// <summary>
        /// Length of the MM-DD text, used both for the format check and as the builder capacity.
        /// </summary>
        private const int STRING_LEN = 5;

        internal RfcScalarMetadataCday() : base(366)
        {
        }

        public override RfcDataType DataType
        {
            get
            {
                return RfcDataType.CDAY;
            }
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // Surrounding blanks are ignored, and blank or empty input clears the value to null
            // instead of failing.
            value = value.Trim();
            if (value.Length == 0)
            {
                currentValue = null;
                return;
            }
            // Accepts only two digits, a dash at index 2 and two more digits, e.g. "03-07"; "3-07"
            // or "03/07" end in the illegal-format exception, and the loop stops at the first
            // mismatch.
            bool flag = value.Length == STRING_LEN;
            if (flag)
            {
                int index = 0;
                while ((index < STRING_LEN) && flag)
                {
                    flag = index == 2 ? value[index] == '-' : char.IsDigit(value[index]);
                    index++;
                }
            }
            if (!flag)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into CDAY: illegal format");
            }
            // Month and day range errors thrown inside this block are caught and rewrapped
            // together with parse failures, so callers see the generic CDAY message with the
            // specific error as the inner exception.
            try
            {
                short month = short.Parse(value.Substring(0, 2));
                if ((month < 1) || (month > 12))
                {
                    throw new RfcTypeConversionException("illegal month: " + month);
                }
                short dayOfYear = 0;
                // Adds the lengths of all months before the given one; for "02-01" that is the
                // first month's length, and the day of 1 is added afterwards.
                for (int i = 0; i < (month - 1); i++)
                {
                    dayOfYear = (short)(dayOfYear + daysOfMonths[i]);
                }
                short day = short.Parse(value.Substring(3));
                // The day is checked against its own month's length, so a day past the month's end
                // is rejected instead of spilling into the next month.
                if ((day < 1) || (day > daysOfMonths[month - 1]))
                {
                    throw new RfcTypeConversionException("illegal day for month " + month + ": " + day);
                }
                dayOfYear = (short)(dayOfYear + day);
                currentValue = dayOfYear;
            }
            catch (Exception exception)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into CDAY", exception);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // The stored number is 1-based, so 1 becomes 0 here and the loop yields month 1, day
            // 1.
            short num = (short)(((short)value) - 1);
            int day = 0;
            int month = 1;
            for (int i = 0; i < daysOfMonths.Length; i++)
            {
                // The loop subtracts whole months until the remainder fits, so 32 gives month 2 and
                // day 1, printed as "02-01".
                if (num < daysOfMonths[i])
                {
                    day = num + 1;
                    break;
                }
                num = (short)(num - daysOfMonths[i]);
                month++;
            }
            // A day still at 0 means the loop ran past the last month (or the value was below 1),
            // so the stored number has no MM-DD form.
            if (day <= 0)
            {
                throw new RfcTypeConversionException("cannot convert internal representation (short)" + num + " into CDAY");
            }
            // Month and day are each zero-padded to two digits, giving the exact layout
            // ConvertString demands.
            StringBuilder builder = new StringBuilder(STRING_LEN);
            if (month < 10)
            {
                builder.Append('0');
            }
            builder.Append(month.ToString());
            builder.Append('-');
            if (day < 10)
            {
                builder.Append('0');
            }
            builder.Append(day.ToString());
            return builder.ToString();
        }
    }
}
