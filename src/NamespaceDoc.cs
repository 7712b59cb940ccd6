namespace SAP.Middleware.Connector
{
    /// <summary>
    /// SAP .NET Connector Namespace
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
