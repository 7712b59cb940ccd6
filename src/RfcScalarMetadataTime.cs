using System;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// TIME holds 6 characters HHMMSS, stored as a string; null is the initial value 000000.
    /// GetString gives the form HH:MM:SS, GetCharArray the 6 characters as they are sent.
    /// </summary>
    internal class RfcScalarMetadataTime : RfcScalarMetadataCharDateTime
    {
        /// <summary>
        /// Set through GeneralConfiguration.AnyDateTimeValueAllowed. When false, only valid times
        /// 000000..235959 are accepted.
        /// </summary>
        internal static bool anyValueAllowed = false;

        internal RfcScalarMetadataTime()
            : base(new int[] { 2, 2, 2 }, ':', "HHMMSS")
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.TIME;
            }
        }

        /// <summary>
        /// Hours 00..23, minutes and seconds 00..59.
        /// </summary>
        protected override bool IsValid(string time)
        {
            return anyValueAllowed || AllDigits(time) && int.Parse(time.Substring(0, 2)) < 24 && time[2] < '6' && time[4] < '6';
        }

    }

}
