namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Cancel flag of a connection. Cancel is called from another thread while the streams of the
    /// connection poll IsCanceled.
    /// </summary>
    internal class RfcCancelManager
    {
        private volatile bool canceled;

        internal void Cancel()
        {
            canceled = true;
        }

        internal bool IsCanceled()
        {
            return canceled;
        }
    }
}
