/*
 * Describes a server function implemented by a handler method found through reflection:
 * RfcServerContext uses the handler type and MethodInfo to bind a delegate, while the function's
 * metadata is looked up by name on demand. FunctionMetadata uses the stored repository if there is
 * one, otherwise the repository of the named destination, and queries it on every access without
 * caching the result. The write-only setters can replace the repository or destination name, and
 * the next lookup uses the new value.
 */
namespace SAP.Middleware.Connector
{
    using System;
    using System.Reflection;

    internal class ServerFunctionInfoReflection : ServerFunctionInfo
    {
        internal readonly Type handlerType;
        internal readonly MethodInfo methodInfo;
        private readonly string functionName;
        private RfcRepository repository;
        private string destinationName;

        /// <summary>
        /// Handler type, method and function name are required; repository and destination name may
        /// both be null here, but FunctionMetadata then throws until one of them is set.
        /// </summary>
        internal ServerFunctionInfoReflection(Type handlerType, MethodInfo methodInfo, string functionName, RfcRepository repository, string destinationName)
        {
            if (handlerType == null)
            {
                throw new RfcInvalidParameterException("handler type must not be null");
            }
            if (methodInfo == null)
            {
                throw new RfcInvalidParameterException("method info must not be null");
            }
            if (functionName == null)
            {
                throw new RfcInvalidParameterException("function name must not be null");
            }
            this.handlerType = handlerType;
            this.methodInfo = methodInfo;
            this.functionName = functionName;
            this.repository = repository;
            this.destinationName = destinationName;
        }

        internal override RfcFunctionMetadata FunctionMetadata
        {
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
                {
                    RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this);
                }
                // Locks on this instance, so concurrent metadata lookups through the same object
                // run one at a time.
                lock (this)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
                    {
                        RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this);
                    }
                    // The finally block closes the lock trace entry even when a lookup throws,
                    // keeping begin and end trace entries paired.
                    try
                    {
                        // A local is used so the destination fallback never overwrites the stored
                        // repository; the destination is resolved again on each access.
                        RfcRepository repository = this.repository;
                        if (repository == null)
                        {
                            if (string.IsNullOrEmpty(this.destinationName))
                            {
                                throw new RfcInvalidStateException("neither repository nor repository destination available");
                            }
                            repository = RfcDestinationManager.GetDestination(this.destinationName).Repository;
                        }
                        RfcFunctionMetadata functionMetadata = repository.GetFunctionMetadata(this.functionName);
                        // A repository that has no metadata for the name is reported as an invalid
                        // state naming the function and the repository.
                        if (functionMetadata == null)
                        {
                            throw new RfcInvalidStateException(string.Concat(new object[] { "metadata for function ", this.functionName, " was not found in ", repository }));
                        }
                        return functionMetadata;
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
                        {
                            RfcTrace.EndLockingEntry();
                        }
                    }
                }
            }
        }

        internal RfcRepository Repository
        {
            set
            {
                this.repository = value;
            }
        }

        internal string DestinationName
        {
            set
            {
                this.destinationName = value;
            }
        }
    }
}
