namespace SAP.Middleware.Connector
{

    /// <summary>
    /// DECFLOAT34: IEEE 754-2008 decimal128, 34 digits, 16 bytes (conversions in
    /// RfcScalarMetadataDecFloat and RfcDecFloat).
    /// </summary>
    internal class RfcScalarMetadataDecF34 : RfcScalarMetadataDecFloat
    {

        internal RfcScalarMetadataDecF34()
            : base(RfcDecFloat.DECF34_LENGTH)
        {
        }


        public override RfcDataType DataType
        {
            get {
                return RfcDataType.DECF34;
            }
        }

    }

}
