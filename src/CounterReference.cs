using System;
using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Holds a reference to an object together with a usage counter.
    /// </summary>
    internal class CounterReference<T>
    {
        /// <summary>
        /// Starts at zero; creating the reference does not count as a use.
        /// </summary>
        int counter;
        T reference = default(T);

        internal CounterReference(T reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("Cannot create reference to null object");
            }
            this.reference = reference;
        }

        /// <summary>
        /// returns the referenced object and increments the counter
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal T Get()
        {
            counter++;
            return reference;
        }

        /// <summary>
        /// decrements the counter
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Release()
        {
            // Not clamped, so a Release without a matching Get drives the count below zero.
            counter--;
        }

        /// <summary>
        /// Read without the lock, so the value can lag behind concurrent Get or Release calls.
        /// </summary>
        internal int Count
        {
            get { return counter; }
        }
    }
}
