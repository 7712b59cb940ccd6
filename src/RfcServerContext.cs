/*
 * Holds the per-connection state of a server function call: the connection and its server, the
 * function name, session, and transaction or background-unit data, plus the handler objects that
 * implement server functions. FindInstanceServerFunction resolves a function name through the
 * server's reflection info, creates at most one handler object per handler type, binds the method
 * to it as an RfcServerFunction delegate and caches that delegate by name, so later calls on the
 * same context reuse both. The stateful flag changes only through SetStateful, which keeps the
 * server's StatefulConnectionsCount in step under the server's mutex. The transaction and unit
 * properties return null when nothing is attached.
 */
namespace SAP.Middleware.Connector
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;

    public class RfcServerContext : RfcServerContextInfo
    {
        private bool stateful;
        internal readonly RfcConnection conn;
        /// <summary>
        /// Handler objects created for this context, one per exact handler type, so instance state
        /// in a handler carries over between functions of that type on the same context.
        /// </summary>
        internal readonly List<object> handlerInstances;
        /// <summary>
        /// Delegates already bound to a handler object, keyed by function name; names without
        /// server function info are not cached.
        /// </summary>
        internal readonly Dictionary<string, RfcServerFunction> instanceServerFunctions;
        internal readonly RfcServer rfcServer;
        internal string functionName;
        internal string sessionID;
        internal bool inSessionCleanup;
        internal RfcTransaction transaction;
        internal RfcBackgroundUnit bgUnit;

        internal RfcServerContext(RfcConnection conn)
        {
            this.conn = conn;
            this.rfcServer = conn.RFCServer;
            this.inSessionCleanup = false;
            this.handlerInstances = new List<object>();
            this.instanceServerFunctions = new Dictionary<string, RfcServerFunction>();
        }

        internal RfcServerFunction FindInstanceServerFunction(string functionName)
        {
            RfcServerFunction instanceServerFunction;
            // On a miss the server's reflection info is consulted; a null result means the server
            // knows no such function, and null is returned without caching.
            if (!this.instanceServerFunctions.TryGetValue(functionName, out instanceServerFunction))
            {
                ServerFunctionInfoReflection info = this.rfcServer.FindServerFunctionInfo(functionName);
                if (info == null)
                {
                    return null;
                }
                // Failures while creating the handler object or binding the delegate, such as a
                // method whose signature does not fit RfcServerFunction, are wrapped with the
                // function name, handler type and method name.
                try
                {
                    object handlerInstance = this.FindHandlerInstance(info.handlerType);
                    if (handlerInstance != null)
                    {
                        instanceServerFunction = (RfcServerFunction) Delegate.CreateDelegate(typeof(RfcServerFunction), handlerInstance, info.methodInfo);
                        this.instanceServerFunctions.Add(functionName, instanceServerFunction);
                    }
                }
                catch (Exception exception)
                {
                    throw new RfcInvalidServerFunctionException(functionName, info.handlerType, info.methodInfo.Name, exception);
                }
            }
            return instanceServerFunction;
        }

        private object FindHandlerInstance(Type t)
        {
            // Matches the exact runtime type, so an existing object of a derived type does not
            // satisfy a request for its base type.
            foreach (object handlerInstance in this.handlerInstances)
            {
                if (handlerInstance.GetType() == t)
                {
                    return handlerInstance;
                }
            }
            // Activator.CreateInstance needs a parameterless constructor; the new object is kept
            // and reused by later lookups on this context.
            object newInstance = Activator.CreateInstance(t);
            this.handlerInstances.Add(newInstance);
            return newInstance;
        }

        public string FunctionName
        {
            get
            {
                return this.functionName;
            }
        }

        public RfcSystemAttributes SystemAttributes
        {
            get
            {
                return this.conn.SystemAttributes;
            }
        }

        public RfcRepository Repository
        {
            get
            {
                if (this.rfcServer == null)
                {
                    return null;
                }
                if (this.rfcServer.Repository != null)
                {
                    return this.rfcServer.Repository;
                }
                // Falls back to the destination named by the server's REPOSITORY_DESTINATION
                // parameter when the server has no repository of its own.
                return RfcDestinationManager.GetDestination(this.rfcServer.Parameters["REPOSITORY_DESTINATION"]).Repository;
            }
        }

        public string SessionID
        {
            get
            {
                return this.sessionID;
            }
        }

        public RfcTID TransactionID
        {
            get
            {
                if (this.transaction == null)
                {
                    return null;
                }
                return this.transaction.Tid;
            }
        }

        public RfcUnitID UnitID
        {
            get
            {
                if (this.bgUnit == null)
                {
                    return null;
                }
                return this.bgUnit.UnitID;
            }
        }

        public RfcUnitAttributes UnitAttributes
        {
            get
            {
                if (this.bgUnit == null)
                {
                    return null;
                }
                return this.bgUnit.UnitAttributes;
            }
        }

        public string[] QueueNames
        {
            get
            {
                if (this.bgUnit == null)
                {
                    return null;
                }
                return this.bgUnit.QueueNames;
            }
        }

        public RfcServer Server
        {
            get
            {
                return this.rfcServer;
            }
        }

        public bool Stateful
        {
            get
            {
                return this.stateful;
            }
            set
            {
                this.SetStateful(value);
            }
        }

        public void SetStateful(bool stateful)
        {
            if (RfcUtilities.IsTraceOn(this.rfcServer.TraceLevel, RfcTracing.API))
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { stateful });
            }
            if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
            {
                RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), this.rfcServer.mutex);
            }
            // The counter is shared by all contexts of the server, so the comparison and update
            // happen under the server's mutex.
            lock (this.rfcServer.mutex)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
                {
                    RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), this.rfcServer.mutex);
                }
                // Only a real change moves the counter, so setting the same value twice counts
                // once.
                if (this.stateful != stateful)
                {
                    this.stateful = stateful;
                    if (stateful)
                    {
                        this.rfcServer.StatefulConnectionsCount++;
                    }
                    else
                    {
                        this.rfcServer.StatefulConnectionsCount--;
                    }
                }
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKS))
                {
                    RfcTrace.EndLockingEntry();
                }
            }
            if (RfcUtilities.IsTraceOn(this.rfcServer.TraceLevel, RfcTracing.API))
            {
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
        }

        public bool InTransaction
        {
            get
            {
                // True when either a transaction or a background unit is attached.
                return ((this.transaction != null) || (this.bgUnit != null));
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("RFC Context for server ");
            // A missing server is shown as "???" instead of failing.
            builder.Append((this.rfcServer == null) ? "???" : this.rfcServer.Name);
            builder.Append(' ');
            builder.Append('[');
            builder.Append("Stateful=");
            builder.Append(this.stateful);
            builder.Append(' ');
            builder.Append("ConversationID=");
            builder.Append(this.conn.ConversationID);
            builder.Append(']');
            return builder.ToString();
        }
    }
}
