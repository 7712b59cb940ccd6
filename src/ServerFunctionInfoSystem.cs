/*
 * Describes a server function whose metadata is given at construction and returned unchanged, with
 * no repository lookup.
 */
namespace SAP.Middleware.Connector
{
    internal class ServerFunctionInfoSystem : ServerFunctionInfo
    {
        private readonly RfcFunctionMetadata functionMetadata;

        internal ServerFunctionInfoSystem(RfcFunctionMetadata functionMetadata)
        {
            // Null metadata is rejected up front, so FunctionMetadata never returns null.
            if (functionMetadata == null)
            {
                throw new RfcInvalidParameterException("function metadata must not be null");
            }
            this.functionMetadata = functionMetadata;
        }

        internal override RfcFunctionMetadata FunctionMetadata
        {
            get
            {
                return this.functionMetadata;
            }
        }
    }
}
