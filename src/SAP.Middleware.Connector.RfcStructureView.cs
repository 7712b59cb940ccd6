using System;
using System.ComponentModel;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Internal implementation of the IRfcStructureView interface
    /// </summary>
    internal class RfcStructureView : IRfcStructureView, IEditableObject, INotifyPropertyChanged, ICustomTypeDescriptor
    {
        /// <summary>
        /// This is the live row. Edits through this view are written to it immediately, not
        /// buffered.
        /// </summary>
        private readonly RfcStructure row;
        private readonly RfcTableView tableView;
        /// <summary>
        /// This is a snapshot taken by the first BeginEdit and used only by CancelEdit to restore
        /// values.
        /// </summary>
        private RfcStructure origRow;
        private bool isEdit = false;

        internal RfcStructureView(RfcStructure row)
        {
            this.row = row;
        }
        /// <summary>
        /// tableView stays null when a view is built with only the row.
        /// </summary>
        internal RfcStructureView(RfcStructure row, RfcTableView tableView)
            : this(row)
        {
            this.tableView = tableView;
        }

        #region IRfcStructureView-Members

        /// <summary>
        /// Gets the table view which holds this row.
        /// </summary>
        public IRfcTableView TableView
        {
            get
            {
                return tableView;
            }
        }

        /// <summary>
        /// Gets the underlying structure.
        /// </summary>
        public IRfcStructure Row
        {
            get
            {
                return row;
            }
        }

        /// <summary>
        /// Gets whether the row currently is edit mode. Returns true if BeginEdit( was called.
        /// </summary>
        public bool IsEdit
        {
            get
            {
                return isEdit;
            }
        }

        /// <summary>
        /// Indexer for fields.(id or name)
        /// </summary>
        public object this[int index]
        {
            get
            {
                try
                {
                    // Values are read through the field descriptor with this view as the
                    // component. Any failure, including an index out of range, is rethrown as
                    // RfcInvalidParameterException.
                    return row.Metadata.FieldDescriptors[index].GetValue(this);
                }
                catch (Exception x)
                {
                    RfcTrace.LogError(x);
                    throw new RfcInvalidParameterException("Field access using index=" + Convert.ToString(index) +
                        " on " + row.Metadata.GetDescription() + " failed", x);
                }
            }
            set
            {
                try
                {
                    // PropertyChanged is raised only after SetValue succeeded. An exception thrown
                    // by a PropertyChanged handler is also wrapped as a field access failure.
                    row.SetValue(index, value);
                    FirePropertyChangedNotification(row.Metadata[index].Name);
                }
                catch (Exception x)
                {
                    RfcTrace.LogError(x);
                    throw new RfcInvalidParameterException("Field access using index=" + Convert.ToString(index) +
                        " on " + row.Metadata.GetDescription() + " failed", x);
                }
            }
        }

        /// <summary>
        /// Indexer for fields.(id or name)
        /// </summary>
        public object this[string name]
        {
            get
            {
                return this[row.Metadata.NameToIndex(name)];
            }
            set
            {
                this[row.Metadata.NameToIndex(name)] = value;
            }
        }
        #endregion

        #region implementation of IEditableObject
        /// <summary>
        /// This method is called by the framework to suspend data validation in the data row 
        /// while changes are made.
        /// </summary>
        public void BeginEdit()
        {
            // A repeated BeginEdit keeps the first snapshot, as IEditableObject requires, so
            // CancelEdit returns to the state before editing started.
            if (!isEdit)
            {
                origRow = (RfcStructure)row.Clone();
            }
            isEdit = true;
        }
        /// <summary>
        /// This method is called by the framework to discard the changes made to a data row  
        /// while in edit mode.
        /// </summary>
        public void CancelEdit()
        {
            if (isEdit)
            {
                // Values are copied back into the same row object, so existing references to row
                // stay valid.
                origRow.FieldwiseCopyTo(row);
            }
            isEdit = false;
        }

        /// <summary>
        /// This method is called by the framework to resume data validation in the data row.
        /// </summary>
        public void EndEdit()
        {
            // Changes already live in row, so ending the edit only leaves edit mode. The snapshot
            // is just no longer used.
            isEdit = false;
        }
        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// This event is used to notify clients that a property has Changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// This routine invokes the event, and should be called whenever a property changes.
        /// </summary>
        /// <param name="fieldName">the name of the changed field</param>
        private void FirePropertyChangedNotification(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }
        #endregion

        #region ICustomTypeDescriptor Members
        /// <summary>
        /// Returns the collection of attributes for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="AttributeCollection"/> containing the attributes 
        /// for this object.
        /// </returns>
        public AttributeCollection GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        /// <summary>
        /// Returns the class name of this instance of a component.
        /// </summary>
        /// <returns>The class name of the object, or null if the class does not have a name.</returns>
        public string GetClassName()
        {
            // The class name is the RFC structure's metadata name, not the CLR type name.
            return row.Metadata.Name;
        }

        /// <summary>
        /// Returns the name of this instance of a component.
        /// </summary>
        /// <returns>The name of the object, or null if the object does not have a name.</returns>
        public string GetComponentName()
        {
            // Passing true keeps TypeDescriptor from calling back into this ICustomTypeDescriptor.
            return TypeDescriptor.GetComponentName(this, true);
        }

        /// <summary>
        /// Returns a type converter for this instance of a component.
        /// </summary>
        /// <returns>A <see cref="TypeConverter"/> that is the converter for this object, or null if there is no 
        /// <see cref="TypeConverter"/> for this object.</returns>
        public TypeConverter GetConverter()
        {
            return null;
        }

        /// <summary>
        /// Returns the default event for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="EventDescriptor"/> that represents the default
        /// event for this object, or null if this object does not have
        /// events.
        /// </returns>
        public EventDescriptor GetDefaultEvent()
        {
            return null;
        }

        /// <summary>
        /// Returns the default property for this instance of a component.
        /// </summary>
        /// <returns>
        /// A <see cref="PropertyDescriptor"/> that represents the default
        /// property for this object, or null if this object does not have
        /// properties.
        /// </returns>
        public PropertyDescriptor GetDefaultProperty()
        {
            // This assumes the structure has at least one field. Indexing an empty collection
            // throws.
            return row.Metadata.FieldDescriptors[0];
        }

        /// <summary>
        /// Returns an editor of the specified type for this instance of a component.
        /// </summary>
        /// <param name="editorBaseType">A <see cref="Type"/> that represents the editor for this object.</param>
        /// <returns>
        /// An <see cref="Object"/> of the specified type that is the editor
        /// for this object, or null if the editor cannot be found.
        /// </returns>
        public object GetEditor(Type editorBaseType)
        {
            return null;
        }

        /// <summary>
        /// Returns the events for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="EventDescriptorCollection"/> containing the events
        /// for this object.
        /// </returns>
        public EventDescriptorCollection GetEvents()
        {
            return EventDescriptorCollection.Empty;
        }

        /// <summary>
        /// Returns the events for this instance of a component using the specified attribute array as a filter.
        /// </summary>
        /// <returns>
        /// An <see cref="EventDescriptorCollection"/> containing the events
        /// for this object.
        /// </returns>
        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return EventDescriptorCollection.Empty;
        }

        /// <summary>
        /// Returns the properties for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="PropertyDescriptorCollection"/> containing the properties
        /// for this object.
        /// </returns>
        public PropertyDescriptorCollection GetProperties()
        {
            // Binding sees the RFC fields as properties, which is what makes rows show up as
            // columns.
            return row.Metadata.FieldDescriptors;
        }

        /// <summary>
        /// Returns the properties for this instance of a component using the attribute 
        /// array as a filter.
        /// </summary>
        /// <param name="attrs">An array of type <see cref="Attribute"/> that is used as a filter.</param>
        /// <returns>
        /// A <see cref="PropertyDescriptorCollection"/> containing the properties
        /// for this object.
        /// </returns>
        public PropertyDescriptorCollection GetProperties(Attribute[] attrs)
        {
            // The attribute filter is ignored, so all fields are returned.
            return GetProperties();
        }

        /// <summary>
        /// Returns an object that contains the property described by the specified property descriptor.
        /// </summary>
        /// <param name="pd">A <see cref="PropertyDescriptor"/> that represents the property whose owner is to be found.</param>
        /// <returns>
        /// An <see cref="Object"/> that represents the owner of the specified property.
        /// </returns>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Field descriptors receive this view as their component, the same object the indexer
            // passes to GetValue.
            return this;
        }
        #endregion
    }
}
