/*
 * Walks an IRfcDataContainer by position for non-generic enumeration. MoveNext advances an index,
 * and Current reads the element at that index through the indexer of the interface that matches
 * the container's ContainerType. Count is read again on every call, so a container that shrinks
 * makes Current throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    internal class RfcContainerEnumerator : IEnumerator
    {
        readonly IRfcDataContainer dataContainer;
        /// <summary>
        /// A value of -1 means the enumerator sits before the first item, which is also where Reset
        /// puts it.
        /// </summary>
        int currentIndex = -1;

        internal RfcContainerEnumerator(IRfcDataContainer dc)
        {
            this.dataContainer = dc;
        }

        public object Current
        {
            get
            {
                // This check catches both reads before the first MoveNext and reads after the end.
                if (this.currentIndex < 0 || this.currentIndex >= this.dataContainer.Count)
                {
                    throw new InvalidOperationException("cannot obtain current item: " +
                                (this.currentIndex < 0 ?
                                    "enumerator not yet moved to first item" :
                                    "enumerator moved past last item or underlying collection was reduced in size"));
                }

                // Each case casts the container to the interface that matches its type, and any
                // type not listed throws.
                switch (this.dataContainer.ContainerType)
                {
                    case RfcContainerType.STRUCTURE:
                        return ((IRfcStructure)this.dataContainer)[this.currentIndex];

                    case RfcContainerType.TABLE:
                        return ((IRfcTable)this.dataContainer)[this.currentIndex];

                    case RfcContainerType.CLASS:
                        return ((IRfcAbapObject)this.dataContainer)[this.currentIndex];

                    case RfcContainerType.FUNCTION:
                        return ((IRfcFunction)this.dataContainer)[this.currentIndex];

                    default:
                        throw new RfcInvalidStateException("incomplete switch statement: cannot handle " +
                                "case " + this.dataContainer.ContainerType.ToString());
                }
            }
        }

        public void Reset()
        {
            this.currentIndex = -1;
        }

        public bool MoveNext()
        {
            // The index stops at Count, so calls past the end keep returning false. For example,
            // with Count 2 the index goes 0, 1, 2 and the calls return true, true, false; after
            // that it stays at 2.
            if (this.currentIndex + 1 <= this.dataContainer.Count)
            {
                this.currentIndex++;
            }

            return this.currentIndex < this.dataContainer.Count;
        }
    }
}
