/*
 * Declares data-binding views. A structure view exposes one row's values by index or name, with
 * edit and change-notification support. A table view wraps a table as a bindable, filterable list.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace SAP.Middleware.Connector
{
	public interface IRfcStructureView : IEditableObject, INotifyPropertyChanged, ICustomTypeDescriptor
	{
		object this[int index] { get; set; }

		object this[string name] { get; set; }

		IRfcStructure Row { get; }

		IRfcTableView TableView { get; }

		bool IsEdit { get; }
	}

	public interface IRfcTableView : IComponent, IDisposable, IBindingListView, IBindingList, IList, ICollection, IEnumerable, IRaiseItemChangedEvents, ICancelAddNew
	{
		IRfcTable Table { get; }

		RfcTableFilterHandler FilterHandler { set; }
	}

	public interface ISupportTableView
	{
		IRfcTableView DefaultView { get; }
	}
}
