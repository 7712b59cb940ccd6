namespace SAP.Middleware.Connector
{

    /// <summary>
    /// DECFLOAT16: IEEE 754-2008 decimal64, 16 digits, 8 bytes (conversions in
    /// RfcScalarMetadataDecFloat and RfcDecFloat).
    /// </summary>
    internal class RfcScalarMetadataDecF16 : RfcScalarMetadataDecFloat
    {

        internal RfcScalarMetadataDecF16()
            : base(RfcDecFloat.DECF16_LENGTH)
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.DECF16;
            }
        }

    }

}
