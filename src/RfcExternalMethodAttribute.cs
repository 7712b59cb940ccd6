using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Kind of external (cross-connector) API a method or property accessor stands for.
    /// </summary>
    internal enum RfcExternalMethodType
    {
        JCO_GET,
        JCO_SET,
        JCO_LOCK,
        SAPRFCX_GETSTRUCTURE,
        SAPRFCX_GETTABLE,
    }

    /// <summary>
    /// Marks a method or property accessor as the counterpart of an external API method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class RfcExternalMethodAttribute : Attribute
    {
        private readonly RfcExternalMethodType methodType;

        internal RfcExternalMethodAttribute(RfcExternalMethodType methodType)
        {
            this.methodType = methodType;
        }

        internal RfcExternalMethodType MethodType
        {
            get
            {
                return this.methodType;
            }
        }
    }

    /// <summary>
    /// Marks a property as the counterpart of an external API property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class RfcExternalPropertyAttribute : Attribute
    {
    }
}
