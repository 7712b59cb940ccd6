/*
 * Converts an RFC TSECOND value between its stored Int32 and the text HH:MM:SS; the Int32 is one
 * more than the seconds since 00:00:00, and 24:00:00 is accepted as the end of the day. Blank
 * input and integer 0 mean the initial value, which is kept as null.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_TSECOND type
    /// </summary> 
    internal class RfcScalarMetadataTsecond : RfcScalarMetadataIntDateTime<Int32>
    {
        const int STRING_LEN = 8;

        /// <summary>
        /// 86401 is 24:00:00 (86400) plus the offset, and it is the top of the range for the
        /// integer setters.
        /// </summary>
        internal RfcScalarMetadataTsecond() : base(86401)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.TSECOND; }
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
                        case 2:
                        case 5:
                            formatok = value[i] == ':';
                            break;
                        default:
                            formatok = Char.IsDigit(value[i]);
                            break;
                    }
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TSECOND: illegal format");
            // convert it
            try
            {
                int totalsecs = ParseHMS(value, 0, true);
                // This rejects times beyond 24:00:00 that ParseHMS lets through, such as 24:00:01.
                if (totalsecs > SECONDS_PER_DAY)
                    throw new RfcTypeConversionException("TSECOND out of range 00:00:00..24:00:00");
                // For example, 02:02:02 is 7322 seconds and is stored as 7323.
                currentValue = totalsecs + 1;
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TSECOND", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            // Remove the offset and split: 86401 becomes 86400, which is 24 hours with nothing
            // left over and prints as 24:00:00.
            int totalsecs = (int)value - 1;
            int seconds = totalsecs % 3600;
            StringBuilder sb = new StringBuilder(STRING_LEN);
            AppendHMSToStringBuilder(sb, totalsecs / 3600, seconds / 60, seconds % 60);
            return sb.ToString();
        }
    }
}
