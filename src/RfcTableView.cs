/*
 * Shows an RfcTable's rows as a bindable list, one RfcStructureView per RfcStructure, and mirrors
 * AddNew and single-row removals into table.rows. Sorting reorders only the views and raises a
 * Reset. Changing the filter or handler, or removing the sort, rebuilds the views from table.rows.
 * A row is shown when no filter or no handler is set, or when the handler accepts the filter
 * string for that row. The IComponent members let the list sit in a designer container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SAP.Middleware.Connector
{
  /// <summary>
  /// This implementation of IRfcTableView enables data binding. 
  /// </summary>
  internal class RfcTableView : BindingList<IRfcStructureView>, IRfcTableView, IComponent, IBindingListView, ICancelAddNew
  {
    private readonly RfcTable table;
    private RfcTableFilterHandler filterHandler;

    private bool sorted;
    private ListSortDirection sortDirection;
    private PropertyDescriptor sortProperty;

    private string filter;
    private ListSortDescriptionCollection sorts;

    [NonSerialized]
    private ISite site;

    internal RfcTableView(RfcTable table)
    {
      this.table = table;

      // Lets bound controls create rows; each new row comes from AddNewCore and goes into both the
      // views and the table.
      AllowNew = true;

      // One view per table row, in table order; Add here fills only the view list and leaves
      // table.rows untouched.
      foreach (RfcStructure structure in table.rows)
      {
        Add(new RfcStructureView(structure, this));
      }
    }

    public IRfcTable Table
    {
      get
      {
        return table;
      }
    }

    public RfcTableFilterHandler FilterHandler
    {
      set
      {
        // Setting the same handler again skips the rebuild; any other value, null included,
        // refilters at once.
        if (filterHandler != value)
        {
          filterHandler = value;
          UpdateFiltering();
        }
      }
    }

    #region Binding functions

    protected override object AddNewCore()
    {
      RfcStructure structure = new RfcStructure(table.Metadata.LineType);
      RfcStructureView view = new RfcStructureView(structure, this);

      // The new view goes into the list, and the empty row, shaped by the table's line type, is
      // appended to table.rows, so both stay in step.
      Add(view);
      table.rows.Add(structure);

      return view;
    }

    protected override void RemoveItem(int index)
    {
      // The row is taken through this[index] before the base call, because once the view is
      // removed that index no longer refers to it.
      table.rows.Remove(this[index].Row);
      base.RemoveItem(index);
    }

    protected override bool SupportsSearchingCore
    {
      get { return true; }
    }

    protected override int FindCore(PropertyDescriptor property, object key)
    {
      int count = Count;
      // Scans only the visible views, so a row hidden by the filter is never found; returns the
      // first match or -1.
      for (int i = 0; i < count; i++)
      {
        IRfcStructureView view = this[i];

        if (property.GetValue(view).Equals(key))
        {
          return i;
        }
      }
      return -1;
    }

    protected override bool SupportsSortingCore
    {
      get { return true; }
    }

    protected override bool IsSortedCore
    {
      get { return sorted; }
    }

    protected override ListSortDirection SortDirectionCore
    {
      get { return sortDirection; }
    }

    protected override PropertyDescriptor SortPropertyCore
    {
      get { return sortProperty; }
    }

    protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
    {
      sortDirection = direction;
      sortProperty = property;

      RfcStructureViewComparer comparer = new RfcStructureViewComparer(property, direction);

      ApplySortInternal(comparer);
    }

    private void ApplySortCore(ListSortDescriptionCollection sorts)
    {
      RfcStructureViewComparer comparer = new RfcStructureViewComparer(sorts);

      ApplySortInternal(comparer);
    }

    private void ApplySortInternal(RfcStructureViewComparer comparer)
    {
      // Sorts the backing list in place; if it is not a List, nothing is sorted and sorted keeps
      // its old value.
      List<IRfcStructureView> list = Items as List<IRfcStructureView>;
      if (list == null)
      {
        return;
      }

      // LINQ OrderBy is not used here to minimize the usage of different memory areas
      list.Sort(comparer); // uses QuickSort which is not a stable sorting algorithm

      sorted = true;

      // Reset makes bound controls reread every position, since the sort moved views without
      // per-item events.
      OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    protected override void RemoveSortCore()
    {
      if (!sorted)
        return;

      // Sorting never reorders table.rows, so rebuilding from it gives every table row a view
      // again, in table order.
      Clear();

      foreach (RfcStructure structure in table.rows)
      {
        Add(new RfcStructureView(structure, this));
      }

      sortProperty = null;
      sorts = null;
      sorted = false;
    }

    void ICancelAddNew.CancelNew(int itemIndex)
    {
      // The base call drops the view only when it is the pending new item, through RemoveItem,
      // which takes its row out of the table too.
      base.CancelNew(itemIndex);
    }

    #endregion

    #region IBindingListView

    string IBindingListView.Filter
    {
      // A null filter is read and stored as the empty string, which UpdateFiltering treats as no
      // filter.
      get { return filter ?? ""; }
      set
      {
        filter = value ?? "";
        UpdateFiltering();
      }
    }

    private void UpdateFiltering()
    {
      // Clear goes through ClearItems, not the overridden RemoveItem, so table rows survive the
      // rebuild. Example: with five rows and a handler that accepts two, two views remain.
      if (string.IsNullOrEmpty(filter) || filterHandler == null)
      {
        Clear();
        foreach (RfcStructure structure in table.rows)
        {
          Add(new RfcStructureView(structure, this));
        }
      }
      else
      {
        Clear();
        foreach (RfcStructure structure in table.rows)
        {
          if (filterHandler(filter, structure))
          {
            Add(new RfcStructureView(structure, this));
          }
        }
      }
    }

    bool IBindingListView.SupportsFiltering
    {
      get { return true; }
    }

    bool IBindingListView.SupportsAdvancedSorting
    {
      get { return true; }
    }

    ListSortDescriptionCollection IBindingListView.SortDescriptions
    {
      get { return sorts; }
    }

    void IBindingListView.ApplySort(ListSortDescriptionCollection sorts)
    {
      this.sorts = sorts;

      ApplySortCore(sorts);
    }

    void IBindingListView.RemoveFilter()
    {
      filter = "";
      UpdateFiltering();
    }

    #endregion

    #region IComponent

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public virtual ISite Site
    {
      get { return site; }
      set { site = value; }
    }

    public virtual event EventHandler Disposed;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public virtual void Dispose()
    {
      // If sited in a container, removes itself from it, then raises Disposed with null event
      // args; no views or rows are released.
      if (site != null && site.Container != null)
      {
        site.Container.Remove(this);
      }
      EventHandler handler = Disposed;
      if (handler != null)
      {
        handler(this, null);
      }
    }

    #endregion
  }
}
