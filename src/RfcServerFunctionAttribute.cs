/*
 * Attribute carrying a function name and a default flag, both settable as named arguments; the
 * name starts empty and the flag false.
 */
namespace SAP.Middleware.Connector
{
    using System;

    public class RfcServerFunctionAttribute : Attribute
    {
        private string funcName;
        private bool isDefault;

        public RfcServerFunctionAttribute()
        {
            this.funcName = string.Empty;
            this.isDefault = false;
        }

        public string Name
        {
            get
            {
                return this.funcName;
            }
            set
            {
                // Null is stored as the empty string, so Name never returns null.
                this.funcName = value ?? string.Empty;
            }
        }

        public bool Default
        {
            get
            {
                return this.isDefault;
            }
            set
            {
                this.isDefault = value;
            }
        }
    }
}
