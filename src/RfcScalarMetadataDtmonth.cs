/*
 * Converts an RFC DTMONTH value between its stored month count, (year - 1) * 12 + month, and the
 * text yyyy-mm. Blank input and the base class integer 0 both mean the initial value, which is
 * held as null and printed as an empty string.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_DTMONTH type
    /// </summary> 
    internal class RfcScalarMetadataDtmonth : RfcScalarMetadataIntDateTime<Int32>
    {
        const int STRING_LEN = 7;

        /// <summary>
        /// This is the upper bound for the base class integer setters; the Int32 type argument
        /// makes the stored field four bytes wide.
        /// </summary>
        internal RfcScalarMetadataDtmonth() : base(119988)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.DTMONTH; }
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
                    formatok = i == 4 ? value[i] == '-' : Char.IsDigit(value[i]);
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTMONTH: illegal format");
            // convert it
            try
            {
                int year = int.Parse(value.Substring(0, 4));
                if (year < 1 || year > 9999)
                    throw new RfcTypeConversionException(year.ToString() + " out of years range 0001..9999");
                // Substring(5) takes everything after the dash, and the layout check has already
                // limited that to two digits.
                int month = int.Parse(value.Substring(5));
                if (month < 1 || month > 12)
                    throw new RfcTypeConversionException(month.ToString() + " out of months range 01..12");
                // No extra +1 is needed because month is already 1-based, so 0001-01 is stored as
                // 1 and 0 stays free for the initial value; 2024-03 gives 2023 * 12 + 3 = 24279.
                currentValue = Convert.ToInt32(((year - 1) * 12) + month);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTMONTH", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder(STRING_LEN);
            // Shift to zero-based before splitting: 24279 - 1 = 24278 = 2023 * 12 + 2, which gives
            // year 2024 and month 3. A day of -1 makes AppendYMDToStringBuilder stop after the
            // month.
            int data = (int)value - 1;
            AppendYMDToStringBuilder(sb, data / 12 + 1, data % 12 + 1, -1);
            return sb.ToString();
        }
    }
}
