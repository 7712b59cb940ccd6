using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Imposter for what would otherwise be a null object.
    /// 
    /// Serves as a lock object that carries a running number, an optional original object it
    /// stands in for and an optional description, which helps to tell locks apart in diagnostics.
    /// </summary>
    internal class Mutex
    {
        #region --- Counter ------------------------------

        /// <summary>
        /// Incremented without synchronization. Instances created concurrently can receive the same
        /// id, and the value wraps after uint.MaxValue.
        /// </summary>
        private static UInt32 counter;
        private readonly UInt32 id;
        private readonly string description;
        private readonly object original;

        #endregion

        #region --- Construction and re-/initialization --

        internal Mutex(string description) : this(null, description) { }
        internal Mutex(object original) : this(original, null) { }
        internal Mutex(object original, string description)
        {
            id = ++counter;
            this.original = original;
            this.description = description;
        }

        #endregion

        #region --- Object members -----------------------

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("Mutex ").Append(id);
            // The original object's ToString is used, so it is evaluated each time this Mutex is
            // printed.
            if (original != null) builder.Append(", standing in for ").Append(original.ToString());
            if (description != null)
                builder.Append(' ')
                    .Append('(')
                    .Append(description)
                    .Append(')');
            return builder.ToString();
        }

        #endregion 
    }
}
