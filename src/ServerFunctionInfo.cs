/*
 * Base for server function descriptions that supply function metadata.
 */
namespace SAP.Middleware.Connector
{
    internal abstract class ServerFunctionInfo
    {
        protected ServerFunctionInfo()
        {
        }

        internal abstract RfcFunctionMetadata FunctionMetadata { get; }
    }
}
