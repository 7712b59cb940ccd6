/*
 * Converts an RFC TMINUTE value between its stored Int16 and the text HH:MM; the Int16 is one more
 * than the minutes since 00:00, and 24:00 is the largest time accepted. Blank input and integer 0
 * both mean the initial value, which is kept as null.
 */
using System;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC scalar with a RFC_TMINUTE type
    /// </summary> 
    internal class RfcScalarMetadataTminute : RfcScalarMetadataIntDateTime<Int16>
    {
        const int STRING_LEN = 5;

        /// <summary>
        /// The Int16 type argument makes the field two bytes wide, and 1441 is the highest integer
        /// the setters accept, which equals 24:00 (1440) plus the offset.
        /// </summary>
        internal RfcScalarMetadataTminute()
            : base(1441)
        {
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.TMINUTE; }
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
                    formatok = i == 2 ? value[i] == ':' : Char.IsDigit(value[i]);
                }
            }
            if (!formatok)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TMINUTE: illegal format");
            // convert it
            try
            {
                short totalmins = Convert.ToInt16(ParseHMS(value, 0, false));
                // ParseHMS allows hour 24 with any minutes, so this check rejects 24:01 and later.
                if (totalmins > MINUTES_PER_DAY)
                    throw new RfcTypeConversionException("TMINUTE " + value + " out of range 00:00..24:00");
                // The +1 leaves 0 for the initial value: 08:15 is 495 minutes and is stored as
                // 496.
                currentValue = totalmins = (short)(totalmins + 1);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into TMINUTE", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            if (value == null)
                return string.Empty;
            // This unboxing cast needs an Int16, and both ConvertString and ConvertValue produce
            // one for this type.
            int totalmins = (short)value - 1;
            StringBuilder sb = new StringBuilder(STRING_LEN);
            AppendHMSToStringBuilder(sb, totalmins / 60, totalmins % 60, -1);
            return sb.ToString();
        }
    }
}
