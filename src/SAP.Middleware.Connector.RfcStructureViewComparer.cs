using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Internal implementation of the IRfcStructureView comparer
    /// </summary>
    internal class RfcStructureViewComparer : IComparer<IRfcStructureView>
    {
        /// <summary>
        /// During a multi-column compare, fieldDesc and direction are overwritten column by column,
        /// so they carry state between calls.
        /// </summary>
        private FieldDescriptor fieldDesc;
        private readonly ListSortDescriptionCollection sortCollection;
        private ListSortDirection direction;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="propDesc">the RFC field to sort on</param>
        /// <param name="direction">the sorting direction</param>
        public RfcStructureViewComparer(PropertyDescriptor propDesc, ListSortDirection direction)
        {
            fieldDesc = propDesc as FieldDescriptor;
            if (fieldDesc == null)
            {
                throw new RfcInvalidParameterException("Passed PropertyDescriptor propDesc is either null or not a customized PropertyDescriptor of type FieldDescriptor");
            }
            this.direction = direction;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sortCollection">A collection of RFC fields to sort on</param>
        public RfcStructureViewComparer(ListSortDescriptionCollection sortCollection)
        {
            // fieldDesc stays null, which selects the multi-column path in Compare.
            this.sortCollection = sortCollection;
        }

        /// <summary>
        /// IComparer method
        /// </summary>
        int IComparer<IRfcStructureView>.Compare(IRfcStructureView x, IRfcStructureView y)
        {
            // With neither a field nor a non-empty sort collection, every pair compares equal.
            int result = 0;
            if (fieldDesc != null) // comparer created with single prop desc
            {
                object xValue = fieldDesc.GetValue(x);
                object yValue = fieldDesc.GetValue(y);

                result = CompareValues(xValue, yValue);
            }
            // comparer for multi-column sort
            else if (sortCollection != null && sortCollection.Count > 0)
            {
                // multiple property comparison
                result = RecursiveCompareInternal(x, y, 0);
                // The recursion leaves the last column's descriptor in fieldDesc. Clearing it
                // keeps the next Compare on the multi-column path instead of sorting only by that
                // column.
                fieldDesc = null;
            }
            return result;
        }

        /// <summary>
        /// Compares entries from two IRfcStructureView instances considering the current field and direction.
        /// </summary>
        /// <param name="xValue">an entry from the first IRfcStructureView instance</param>
        /// <param name="yValue">an entry from the second  IRfcStructureView instance</param>
        /// <returns>an integer modeling the comparison's result</returns>
        private int CompareValues(object xValue, object yValue)
        {
            int result = 0;

            // Special case because we want BCD to be compared with Decimal
            // and not as a String (which by default would be the solution).
            switch (fieldDesc.FieldMeta.DataType)
            {
                case RfcDataType.BCD:
                case RfcDataType.DECF16:
                case RfcDataType.DECF34:
                    {
                        // These types arrive as strings and are parsed with Decimal.Parse. For
                        // example, "12.50" sorts before "9.8" as text, but after it as decimals.
                        xValue = Decimal.Parse((String)xValue, NumberStyles.Float);
                        yValue = Decimal.Parse((String)yValue, NumberStyles.Float);
                        break;
                    }
            }

            // x's own comparison is preferred. ToString ordering is used only when neither value
            // is IComparable and they differ.
            if (xValue is IComparable)
            {
                result = ((IComparable)xValue).CompareTo(yValue);
            }
            else if (yValue is IComparable)
            {
                result = ((IComparable)yValue).CompareTo(xValue);
            }
            else if (!xValue.Equals(yValue))
            {
                // not comparable, compare string values
                result = xValue.ToString().CompareTo(yValue.ToString());
            }

            // Descending order negates the result, so 1 becomes -1 and 0 stays 0.
            if (direction == ListSortDirection.Ascending)
            {
                return result;
            }
            else
            {
                return result * -1;
            }
        }

        /// <summary>
        /// Internal recursive implementation of handling multi-column sorts
        /// </summary>
        private int RecursiveCompareInternal(IRfcStructureView x, IRfcStructureView y, int index)
        {
            // Equal in every sort column means the rows compare equal.
            if (index >= sortCollection.Count)
            {
                return 0;
            }

            ListSortDescription lsd = sortCollection[index];

            // Set informations temporarily
            this.fieldDesc = lsd.PropertyDescriptor as FieldDescriptor;
            // Each column brings its own direction. Sorting by A ascending, then B descending,
            // negates only B's result.
            this.direction = lsd.SortDirection;

            // Values are read through the sort description's descriptor, not through fieldDesc.
            object xValue = lsd.PropertyDescriptor.GetValue(x);
            object yValue = lsd.PropertyDescriptor.GetValue(y);

            int result = CompareValues(xValue, yValue);

            // Is it required to sort by another column as well?
            if (result == 0)
            {
                //call recursive
                return RecursiveCompareInternal(x, y, ++index);
            }

            return result;
        }
    }
}
