namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Base of RfcConnection, as the drivers and listeners see it.
    /// </summary>
    internal abstract class RfcConnectionBase
    {
        public abstract uint TraceLevel { get; set; }
    }
}
