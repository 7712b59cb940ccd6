/*
 * Converts an RFC DTDAY value between its stored integer and the text yyyy-mm-dd; the integer is
 * one more than the number of days since 0001-01-01. A blank string, or an integer 0 passed to the
 * base class setters, gives null, which is the initial value and prints as an empty string. The
 * layout is checked here, while ParseYMD, YMDToInt and IntToYMD in RfcScalarMetadataIntDateTime
 * check the ranges and do the calendar arithmetic in both directions.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_DTDAY type
    /// </summary> 
    internal class RfcScalarMetadataDtday : RfcScalarMetadataIntDateTime<Int32>
    {
        const int STRING_LEN = 10;

        /// <summary>
        /// The argument is the highest integer that ConvertShort, ConvertInt and ConvertLong in the
        /// base class accept; the Int32 type argument makes the field four bytes wide.
        /// </summary>
        internal RfcScalarMetadataDtday()
            : base(3652061)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.DTDAY; }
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
                        default:
                            formatok = Char.IsDigit(value[i]);
                            break;
                    }
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTDAY: illegal format");
            // convert it
            try
            {
                int year, month, day;
                ParseYMD(value, out year, out month, out day);
                // The +1 keeps 0 free for the initial value: 0001-01-01 gives YMDToInt 0 and is
                // stored as 1, and 0001-01-02 is stored as 2.
                currentValue = YMDToInt(year, month, day) + 1;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into DTDAY", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            // Remove the +1 offset added in ConvertString before converting back to year, month
            // and day.
            int tmp = (int)value - 1;
            int year, month, day;
            IntToYMD(tmp, out year, out month, out day);
            StringBuilder sb = new StringBuilder(STRING_LEN);
            AppendYMDToStringBuilder(sb, year, month, day);
            return sb.ToString();
        }
    }
}
