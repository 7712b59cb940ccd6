/*
 * Holds the values of one metadata-described container in an object array, one slot per element,
 * and offers typed getters and setters by index or by name. Every name-based member resolves the
 * name through the metadata's NameToIndex and forwards to the index-based overload. Setters check
 * that the array exists and that the element's data type fits. They hand the conversion to the
 * element's scalar, structure, table or object metadata, passing the slot by reference, then raise
 * ValueSetEvent, with the whole call bracketed by API trace entries. Getters read through the same
 * metadata and create missing nested containers where asked. Subclasses supply cloning and the
 * copy into plain arrays.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// Base for concrete containers bound to element metadata of type T. Besides the metadata
    /// reference and the event, the element value array is the only per-instance state. When that
    /// array is null, every typed getter and setter throws RfcInvalidStateException rather than
    /// allocate it, while ElementCount and Count report 0.
    /// </summary>
    internal abstract class RfcDataContainer<T> : IRfcDataContainer, ICollection, IEnumerable where T : RfcElementMetadata {

        #region Fields

        /// <summary>
        /// One slot per metadata element, at that element's index. A null slot means the element
        /// holds no value yet. Scalar accessors hand the slot by reference to the element's
        /// metadata, which may read or replace it. Non-scalar getters may fill a null slot with a
        /// new container.
        /// </summary>
        private object[] elementValues;

        /// <summary>
        /// Shared with every copy made by the copy constructor. ElementwiseCopyTo relies on this,
        /// because it accepts only a destination holding this very metadata object.
        /// </summary>
        protected RfcContainerMetadata<T> metadata;

        /// <summary>
        /// Receives the index of the element whose slot was just assigned, either by a setter or by
        /// a getter that created a missing nested container.
        /// </summary>
        internal delegate void ValueSetListener(int index);

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Called by CopyTo only after all of its argument checks have passed. Any exception thrown
        /// here reaches the caller wrapped in an ArgumentException.
        /// </summary>
        protected abstract void CopyItemsTo(Array array, int index);

        /// <summary>
        /// CloneValue calls this for nested containers, so each implementation decides how deep a
        /// copy of a nested container goes.
        /// </summary>
        public abstract IRfcDataContainer Clone();

        #endregion

        #region Protected Constructors

        /// <summary>
        /// The metadata is locked before its ElementCount sizes the array, giving one slot per
        /// element, all null. Passing false leaves the array null until ElementValues is assigned,
        /// and until then every typed getter and setter throws RfcInvalidStateException.
        /// </summary>
        protected RfcDataContainer (RfcContainerMetadata<T> metadata, bool createElementValues) {
            this.metadata = metadata;
            this.metadata.Lock();
            elementValues = createElementValues ? new object[metadata.ElementCount] : null;
        }

        /// <summary>
        /// Shares the source's metadata reference instead of locking or copying it. With
        /// copyElementValues set, each slot goes through CloneValue, so nested containers and byte
        /// arrays are duplicated while other values are shared. Otherwise the array stays null, as
        /// in the other constructor.
        /// </summary>
        protected RfcDataContainer (RfcDataContainer<T> container, bool copyElementValues) {
            metadata = container.metadata;
            if (copyElementValues) {
                int count = container.ElementValues.GetLength(0);
                elementValues = new object[count];
                for (int i = 0; i < count; i++) {
                    elementValues[i] = CloneValue(container.elementValues[i]);
                }
            } else {
                elementValues = null;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Overwrites every slot of the destination with a copy of the matching slot here. Both
        /// containers must hold the same metadata object; equal but separately built metadata is
        /// rejected with RfcInvalidParameterException. The destination's array must already exist
        /// and hold at least ElementCount slots. No ValueSetEvent is raised on the destination.
        /// </summary>
        protected void ElementwiseCopyTo (RfcDataContainer<T> container) {
            // The casts to object force a reference comparison, so any equality operator defined
            // for the metadata type is not consulted.
            if ((object) metadata != (object) container.metadata) {
                // A destination without metadata is described as "Unknown" in the message.
                throw new RfcInvalidParameterException("Destination type " + (container.metadata != null ? container.metadata.GetDescription() : "Unknown") + " differs from the source type " + metadata.GetDescription());
            }
            int count = ElementCount;
            for (int i = 0; i < count; i++) {
                // Each destination slot gets its own copy through CloneValue, so a later change to
                // a nested container or byte array in one container does not show in the other.
                container.elementValues[i] = CloneValue(elementValues[i]);
            }
        }

        #endregion

        #region IRfcContainer Members

        public RfcContainerType ContainerType {
            get {
                return metadata.ContainerType;
            }
        }

        /// <summary>
        /// Length of the value array, or 0 when no array exists. Unlike Count, this is not virtual,
        /// so ElementwiseCopyTo always iterates over the real slot count.
        /// </summary>
        public int ElementCount {
            get {
                if (elementValues == null) {
                    return 0;
                }
                return elementValues.Length;
            }
        }

        #endregion

        #region IRfcDataContainer Members

        /// <summary>
        /// In this class the result equals ElementCount, but Count is virtual, so subclasses may
        /// count something other than slots. CopyTo sizes its range check with this value.
        /// </summary>
        public virtual int Count {
            get {
                if (elementValues == null) {
                    return 0;
                }
                return elementValues.Length;
            }
        }

        /// <summary>
        /// No member of this class takes a lock. Callers that share a container between threads
        /// must synchronize themselves, and SyncRoot gives them this instance to lock on.
        /// </summary>
        public bool IsSynchronized {
            get {
                return false;
            }
        }

        public object SyncRoot {
            get {
                return this;
            }
        }

        /// <summary>
        /// Virtual so subclasses can enumerate their own way; by default the enumerator is built
        /// over this container.
        /// </summary>
        public virtual IEnumerator GetEnumerator() {
            return new RfcContainerEnumerator(this);
        }

        /// <summary>
        /// Validates the target as ICollection.CopyTo expects, then lets the subclass copy. For
        /// example, with Count 3 and an array of length 5, index 2 passes because 2 + 3 = 5. Index
        /// 3 fails because 3 + 3 = 6 exceeds 5. Since index must also lie below the array length,
        /// an empty target array is rejected even when Count is 0.
        /// </summary>
        public virtual void CopyTo (Array array, int index) {
            if (array == null) {
                throw new ArgumentNullException("array");
            }
            if (index < 0) {
                throw new ArgumentOutOfRangeException("index must not be less than zero");
            }
            if (array.Rank != 1) {
                throw new ArgumentException("can only copy to one-dimensional array");
            }
            if (index >= array.Length || index + Count > array.Length) {
                throw new ArgumentException("cannot fit " + Count.ToString() + " elements from this collection into given array of length " + array.Length.ToString() + " starting at index " + index.ToString());
            }
            // Whatever the subclass throws is rethrown as ArgumentException carrying the same
            // message, with the original kept as inner exception.
            try {
                CopyItemsTo(array, index);
            } catch (Exception e) {
                throw new ArgumentException(e.Message, e);
            }
        }

        /// <summary>
        /// The index goes straight to the metadata indexer without a check of its own here.
        /// </summary>
        public RfcElementMetadata GetElementMetadata (int index) {
            return metadata[index];
        }

        /// <summary>
        /// A failed name lookup is written to the error log before the original exception is
        /// rethrown unchanged. The name-based getters and setters further down do not log
        /// NameToIndex failures this way.
        /// </summary>
        public RfcElementMetadata GetElementMetadata (string name) {
            int index;
            try {
                index = metadata.NameToIndex(name);
            } catch (Exception ex) {
                RfcTrace.LogError(ex);
                throw;
            }
            return metadata[index];
        }

        /// <summary>
        /// Virtual so subclasses can supply element types differently. Every typed accessor and all
        /// three type-conversion message builders obtain the element type through here.
        /// </summary>
        internal virtual IRfcTypeMetadata TypeMetadataAt (int index) {
            return metadata[index].TypeMetadata;
        }

        /// <summary>
        /// Gives internal code the raw storage array. Assigning it replaces the storage outright,
        /// with no comparison against the metadata's element count and no ValueSetEvent.
        /// </summary>
        internal virtual object[] ElementValues {
            get {
                return elementValues;
            }
            set {
                elementValues = value;
            }
        }

        internal RfcContainerMetadata<T> GetMetadata() {
            return metadata;
        }

        /// <summary>
        /// Decides whether an element still holds its initial value. A missing array or a null slot
        /// counts as initial. A structure is initial when each of its elements is, checked
        /// recursively. A table is initial when it has no rows, integer types when the value reads
        /// as 0, and FLOAT when it reads as 0.0. For any other data type, a non-null slot counts as
        /// not initial.
        /// </summary>
        internal bool IsElementValueInitial (int index) {
            if (elementValues == null || elementValues[index] == null) {
                return true;
            }
            RfcDataType dataType = metadata[index].DataType;
            switch (dataType) {
            case RfcDataType.STRUCTURE:
                // GetStructure is asked to create, but the slot is already known to be non-null
                // here, so no container is created and no event fires.
                RfcStructure structure = (RfcStructure) GetStructure(index);
                for (int i = 0; i < structure.ElementCount; i++) {
                    if (!structure.IsElementValueInitial(i)) {
                        return false;
                    }
                }
                return true;
            case RfcDataType.TABLE:
                // As with the structure case, the slot is non-null, so GetTable returns the
                // existing table and creates none.
                return (GetTable(index).RowCount == 0);
            case RfcDataType.INT1:
            case RfcDataType.INT2:
            case RfcDataType.INT4:
            case RfcDataType.INT8:
                // All four integer widths are read through GetLong. An INT1 holding 0 and an INT8
                // holding 0 both compare equal to 0L.
                return (GetLong(index) == 0L);
            case RfcDataType.FLOAT:
                return (GetDouble(index) == 0.0);
            default:
                return false;
            }
        }

        /// <summary>
        /// Produces the copies stored by the copy constructor and by ElementwiseCopyTo. Nested
        /// containers are copied through their own Clone. Byte arrays go through Array.Clone, which
        /// gives a new array with the same bytes. Any other value, strings included, is returned as
        /// the same reference.
        /// </summary>
        protected static object CloneValue (object value) {
            if (value == null) {
                return null;
            }
            IRfcDataContainer c = value as IRfcDataContainer;
            if (c != null) {
                return c.Clone();
            }
            byte[] a = value as byte[];
            if (a != null) {
                return a.Clone();
            }
            return value;
        }

        /// <summary>
        /// Throws RfcInvalidStateException when no array exists and RfcTypeConversionException for
        /// non-scalar elements. The slot goes by reference to the scalar metadata, which decides
        /// what array comes back and may replace the slot. A conversion failure is rethrown with
        /// the container's short description and the field index, keeping the original as inner
        /// exception.
        /// </summary>
        internal byte[] GetByteArrayReference (int index) {
            if (elementValues == null) {
                throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
            }
            IRfcTypeMetadata type = TypeMetadataAt(index);
            // Throughout this class, data types ordered at or after STRUCTURE take the non-scalar
            // path. Only the remaining types reach the casts to RfcScalarMetadata.
            if (type.DataType >= RfcDataType.STRUCTURE) {
                throw new RfcTypeConversionException(string.Format("cannot get byte[] reference from {0} field {1} of container {2}", type.DataType.ToString(), index, this.ToShortString()));
            }
            try {
                return ((RfcScalarMetadata) type).GetByteArrayReference(ref elementValues[index]);
            } catch (RfcTypeConversionException e) {
                throw new RfcTypeConversionException(string.Format("cannot get byte[] reference from {0} field {1} of container {2}", type.DataType.ToString(), index, this.ToShortString()), e);
            }
        }

        internal byte[] GetByteArrayReference (string name) {
            int index = metadata.NameToIndex(name);
            return GetByteArrayReference(index);
        }

        /// <summary>
        /// Only BYTE and XSTRING elements accept a byte array reference; any other type throws
        /// RfcInvalidStateException naming both accepted types. For BYTE, the byte metadata decides
        /// how the array ends up in the slot. Unlike the SetValue overloads, this method raises no
        /// ValueSetEvent and writes no API trace.
        /// </summary>
        internal void SetByteArrayReference (int index, byte[] ba) {
            if (elementValues == null) {
                throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
            }
            IRfcTypeMetadata type = TypeMetadataAt(index);
            if (type.DataType == RfcDataType.BYTE) {
                ((RfcScalarMetadataByte) type).SetByteArrayReference(ba, ref elementValues[index]);
            } else if (type.DataType == RfcDataType.XSTRING) {
                // The caller's array itself becomes the slot. Later changes to that array are
                // therefore visible through the container.
                elementValues[index] = ba;
            } else {
                throw new RfcInvalidStateException(MethodBase.GetCurrentMethod().Name + " can only be applied to elements of type " + RfcDataType.BYTE.ToString() + " or " + RfcDataType.XSTRING.ToString() + " (not to " + type.DataType.ToString() + ")");
            }
        }

        internal void SetByteArrayReference (string name, byte[] ba) {
            int index = metadata.NameToIndex(name);
            SetByteArrayReference(index, ba);
        }

        /// <summary>
        /// Raised after a SetValue overload assigns a slot. GetStructure, GetTable, GetAbapObject
        /// and GetValue also raise it when they create a missing container. ElementwiseCopyTo,
        /// SetByteArrayReference and assignment of ElementValues do not raise it.
        /// </summary>
        internal event ValueSetListener ValueSetEvent;

        /// <summary>
        /// Listeners run synchronously inside the setter or getter. An exception from a listener
        /// surfaces after the slot already holds the new value. In the setters, such an exception
        /// is logged and the trace entry closed before it is rethrown.
        /// </summary>
        protected void FireValueSetEvent (int index) {
            if (ValueSetEvent != null) {
                ValueSetEvent(index);
            }
        }

        /// <summary>
        /// Sets the pattern for the index-based setters: check tracing once, check the array,
        /// convert, raise ValueSetEvent, end the trace. Any exception is logged, closes the trace
        /// entry with the error and is rethrown. A null value clears the slot without consulting
        /// the element type. A non-null structure must target a STRUCTURE element, and the result
        /// of ConvertStructure, not necessarily the argument itself, is stored.
        /// </summary>
        public void SetValue (int index, IRfcStructure value) {
            // Evaluated once, so this call's BeginApi and EndApi stay paired even if the trace
            // level changes while it runs.
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value == null ? null : string.Format("STRUCTURE {0}", value.Metadata.Name));
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    if (type.DataType != RfcDataType.STRUCTURE) {
                        // The message is built from the offered structure's own metadata
                        // description, so it names the structure type that was passed.
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index));
                    }
                    try {
                        elementValues[index] = ((RfcStructureMetadata) type).ConvertStructure(value);
                    } catch (RfcTypeConversionException e) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index), e);
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same flow as the structure setter, for TABLE elements. A null value clears the slot; a
        /// non-null table must target a TABLE element and is converted by the table metadata before
        /// it is stored.
        /// </summary>
        public void SetValue (int index, IRfcTable value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                // The trace argument names both the table type and its line structure type.
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value == null ? null : string.Format("TABLE {0} [STRUCTURE {1}]", value.Metadata.Name, value.Metadata.LineType.Name));
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    if (type.DataType != RfcDataType.TABLE) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index));
                    }
                    try {
                        elementValues[index] = ((RfcTableMetadata) type).ConvertTable(value);
                    } catch (RfcTypeConversionException e) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index), e);
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same flow for CLASS elements, converting the value through the ABAP object metadata.
        /// </summary>
        public void SetValue (int index, IRfcAbapObject value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value == null ? null : string.Format("ABAP-OBJECT {0}", value.Metadata.Name));
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    if (type.DataType != RfcDataType.CLASS) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index));
                    }
                    try {
                        elementValues[index] = ((RfcAbapObjectMetadata) type).ConvertAbapObject(value);
                    } catch (RfcTypeConversionException e) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.Metadata, index), e);
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Scalar setter: a value type has no null case, so the element must be scalar, and the
        /// metadata converts the byte into the slot. Failure messages name the CLR type, for
        /// example "cannot convert Byte into" followed by the element type's description.
        /// </summary>
        public void SetValue (int index, byte value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertByte(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Forwards the whole array: offset 0 and a length equal to the array's length. A null
        /// array gives length 0, and the four-argument overload then just clears the slot.
        /// </summary>
        public void SetValue (int index, byte[] value) {
            SetValue(index, value, 0, value == null ? 0 : value.GetLength(0));
        }

        /// <summary>
        /// A null value clears the slot before offset and len are looked at. Otherwise the element
        /// must be scalar, and the metadata's ConvertByteArray receives the array, offset and len.
        /// This method itself does not check offset or len against the array.
        /// </summary>
        public void SetValue (int index, byte[] value, int offset, int len) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, RfcUtilities.ArrayToString(value, 50, 10), offset, len);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    if (type.DataType >= RfcDataType.STRUCTURE) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                    }
                    try {
                        ((RfcScalarMetadata) type).ConvertByteArray(value, offset, len, ref elementValues[index]);
                    } catch (RfcTypeConversionException e) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for a single character, converted by the metadata's ConvertChar.
        /// </summary>
        public void SetValue (int index, char value) {

            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertChar(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }

                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Character data may target a stringifiable structure or a scalar. For a stringifiable
        /// structure, an empty array resets an existing structure by destringifying the empty
        /// string, but leaves a null slot null. A non-empty array creates the structure if needed
        /// and destringifies the text into it. Other elements must be scalar. Unlike the string
        /// overload, an empty array still goes to ConvertCharArray rather than clearing the slot.
        /// </summary>
        public void SetValue (int index, char[] value) {

            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, RfcUtilities.ArrayToString(value, 50, 10));
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    RfcStructureMetadata stype = type as RfcStructureMetadata;
                    // Checked before the scalar test below, because a structure element would
                    // otherwise be rejected as non-scalar.
                    if (stype != null && stype.Stringifiable) {
                        if (value.Length == 0) {
                            if (elementValues[index] != null) {
                                ((IRfcStructure) elementValues[index]).Destringify(string.Empty);
                            }
                        } else {
                            if (elementValues[index] == null) {
                                // The new container comes from the element's own type metadata, so
                                // its layout matches the element before Destringify fills it.
                                elementValues[index] = ((IRfcTypeMetadata)stype).CreateContainer();
                            }
                            ((IRfcStructure) elementValues[index]).Destringify(new string(value));
                        }
                    } else {
                        if (type.DataType >= RfcDataType.STRUCTURE) {
                            throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                        }
                        // When tracing is on, the culture's separators are written first. The
                        // trace then records which decimal and group separators were in effect
                        // when the text was converted.
                        if (RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API)) {
                            WriteTraceNumberSeparators();
                        }
                        try {
                            ((RfcScalarMetadata) type).ConvertCharArray(value, ref elementValues[index]);
                        } catch (RfcTypeConversionException e) {
                            throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                        }
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for short values, converted by the metadata's ConvertShort.
        /// </summary>
        public void SetValue (int index, short value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertShort(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for int. Any range check for the target element happens inside
        /// ConvertInt. This method only adds context to an RfcTypeConversionException from it;
        /// other exceptions pass up unwrapped.
        /// </summary>
        public void SetValue (int index, int value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertInt(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }

                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for long, converted by ConvertLong; an int-typed element receives
        /// whatever ConvertLong makes of the value.
        /// </summary>
        public void SetValue (int index, long value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertLong(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for float, converted by the metadata's ConvertFloat.
        /// </summary>
        public void SetValue (int index, float value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertFloat(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }

                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for double, converted by the metadata's ConvertDouble.
        /// </summary>
        public void SetValue (int index, double value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertDouble(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Same scalar pattern for decimal, converted by the metadata's ConvertDecimal.
        /// </summary>
        public void SetValue (int index, decimal value) {

            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                }
                try {
                    ((RfcScalarMetadata) type).ConvertDecimal(value, ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// A string may fill a stringifiable structure, following the same empty and non-empty
        /// rules as the char[] overload. For scalar elements, an empty string clears the slot to
        /// null instead of being converted. SetValue(i, "") therefore leaves the element reading as
        /// initial in IsElementValueInitial. A non-empty string goes to ConvertString after the
        /// culture separators are traced.
        /// </summary>
        public void SetValue (int index, string value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    RfcStructureMetadata stype = type as RfcStructureMetadata;
                    // Must come before the scalar test, for the same reason as in the char[]
                    // overload.
                    if (stype != null && stype.Stringifiable) {
                        if (value.Length == 0) {
                            if (elementValues[index] != null) {
                                ((IRfcStructure) elementValues[index]).Destringify(value);
                            }
                        } else {
                            if (elementValues[index] == null) {
                                elementValues[index] = ((IRfcTypeMetadata)stype).CreateContainer();
                            }
                            ((IRfcStructure) elementValues[index]).Destringify(value);
                        }
                    } else {
                        if (type.DataType >= RfcDataType.STRUCTURE) {
                            throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index));
                        }
                        // An empty string never reaches ConvertString; the element simply loses
                        // its value.
                        if (value.Length == 0) {
                            elementValues[index] = null;
                        } else {
                            if (RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API)) {
                                WriteTraceNumberSeparators();
                            }
                            try {
                                ((RfcScalarMetadata) type).ConvertString(value, ref elementValues[index]);
                            } catch (RfcTypeConversionException e) {
                                throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                            }
                        }
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Dispatches on the runtime value. A null value clears the slot, and a string goes to the
        /// string overload, which applies its own checks and tracing. Otherwise, STRUCTURE, TABLE
        /// and CLASS elements cast the value to the matching interface and convert it. All other
        /// elements let the scalar metadata convert the object. Any exception in that step,
        /// including a failed cast of the value, becomes an RfcTypeConversionException naming the
        /// value's CLR type.
        /// </summary>
        public void SetValue (int index, object value) {
            bool isTraceOn = RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API);
            if (isTraceOn) {
                RfcTrace.BeginApi(ToShortString(), MethodBase.GetCurrentMethod(), index, value);
            }
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(SetterElementValuesNullErrorMessage());
                }
                if (value == null) {
                    elementValues[index] = null;
                } else if (value is string) {
                    SetValue(index, value as string);
                } else {
                    IRfcTypeMetadata type = TypeMetadataAt(index);
                    try {
                        switch (type.DataType) {
                        case RfcDataType.STRUCTURE:
                            elementValues[index] = ((RfcStructureMetadata) type).ConvertStructure((IRfcStructure) value);
                            break;
                        case RfcDataType.TABLE:
                            elementValues[index] = ((RfcTableMetadata) type).ConvertTable((IRfcTable) value);
                            break;
                        case RfcDataType.CLASS:
                            elementValues[index] = ((RfcAbapObjectMetadata) type).ConvertAbapObject((IRfcAbapObject) value);
                            break;
                        default:
                            if (value is string || value is char[]) {
                                if (RfcUtilities.IsTraceOn(RfcTrace.DefaultTraceLevel, RfcTracing.API)) {
                                    WriteTraceNumberSeparators();
                                }
                            }
                            ((RfcScalarMetadata) type).ConvertObject(value, ref elementValues[index]);
                            break;
                        }
                    } catch (Exception e) {
                        throw new RfcTypeConversionException(SetterTypeConversionErrorMessage(value.GetType(), index), e);
                    }
                }
                FireValueSetEvent(index);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                if (isTraceOn) {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the current culture, its decimal separator and its group separator to the trace.
        /// The group separator is quoted, or written as none when the culture's separator is empty.
        /// For example, a culture grouping with a period yields '.'.
        /// </summary>
        private void WriteTraceNumberSeparators() {
            string numberGroupSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            if (string.IsNullOrEmpty(numberGroupSeparator)) {
                numberGroupSeparator = "none";
            } else {
                numberGroupSeparator = "'" + numberGroupSeparator + "'";
            }
            RfcTrace.WriteText("current culture: {0} -- decimal separator: '{1}' -- number group separator: {2}", CultureInfo.CurrentCulture, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, numberGroupSeparator);
        }

        /// <summary>
        /// The single-argument form creates a missing structure, so a null slot is filled instead
        /// of returning null.
        /// </summary>
        public IRfcStructure GetStructure (int index) {
            return GetStructure(index, true);
        }

        /// <summary>
        /// With create false, a null slot returns null and nothing changes. With create true, the
        /// element's type metadata creates an empty container, which is stored, and ValueSetEvent
        /// is raised, so later reads return the same instance. A slot holding another kind of value
        /// fails the cast and is reported as an RfcTypeConversionException. Every error is logged
        /// before it is rethrown.
        /// </summary>
        public IRfcStructure GetStructure (int index, bool create) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                if (elementValues[index] == null) {
                    if (!create) {
                        return null;
                    }
                    elementValues[index] = TypeMetadataAt(index).CreateContainer();
                    FireValueSetEvent(index);
                }
                try {
                    return (IRfcStructure) elementValues[index];
                } catch (Exception e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(IRfcStructure), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Like GetStructure, the single-argument form creates a missing table rather than
        /// returning null.
        /// </summary>
        public IRfcTable GetTable (int index) {
            return GetTable(index, true);
        }

        /// <summary>
        /// Same lazy-creation rules as GetStructure, applied to tables.
        /// </summary>
        public IRfcTable GetTable (int index, bool create) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                if (elementValues[index] == null) {
                    if (!create) {
                        return null;
                    }
                    elementValues[index] = TypeMetadataAt(index).CreateContainer();
                    FireValueSetEvent(index);
                }
                try {
                    return (IRfcTable) elementValues[index];
                } catch (Exception e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(IRfcTable), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the structure and table forms, the single-argument form does not create a missing
        /// object and returns null for an empty slot.
        /// </summary>
        public IRfcAbapObject GetAbapObject (int index) {
            return GetAbapObject(index, false);
        }

        /// <summary>
        /// Same lazy-creation rules as GetStructure when create is true.
        /// </summary>
        public IRfcAbapObject GetAbapObject (int index, bool create) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                if (elementValues[index] == null) {
                    if (!create) {
                        return null;
                    }
                    elementValues[index] = TypeMetadataAt(index).CreateContainer();
                    FireValueSetEvent(index);
                }
                try {
                    return (IRfcAbapObject) elementValues[index];
                } catch (Exception e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(IRfcAbapObject), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Pattern for scalar getters: check the array, require a scalar element, and let the
        /// scalar metadata read the slot by reference, with a null slot passed on as is. Errors
        /// name the requested CLR type and are logged before rethrow.
        /// </summary>
        public byte GetByte (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetByte(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Returns whatever the scalar metadata's GetByteArray produces from the slot. To fill a
        /// buffer the caller already owns, use the three-argument overload.
        /// </summary>
        public byte[] GetByteArray (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte[]), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetByteArray(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte[]), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Writes the element's bytes into target starting at offset through the metadata. This
        /// method checks neither target nor offset itself.
        /// </summary>
        public void GetByteArray (int index, byte[] target, int offset) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte[]), index));
                }
                try {
                    ((RfcScalarMetadata) type).GetByteArray(ref elementValues[index], target, offset);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(byte[]), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern, read through the metadata's GetChar.
        /// </summary>
        public char GetChar (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(char), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetChar(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(char), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// For a stringifiable structure, the text comes from the stored structure's Stringify.
        /// When the slot is null, it comes from the metadata's Stringify instead, so reading
        /// creates no container. Other elements must be scalar and are read by the metadata.
        /// </summary>
        public char[] GetCharArray (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                RfcStructureMetadata stype = type as RfcStructureMetadata;
                if (stype != null && stype.Stringifiable) {
                    // ToCharArray gives a new array on every call, so callers may modify the
                    // result freely.
                    return (elementValues[index] == null ? stype.Stringify() : ((IRfcStructure) elementValues[index]).Stringify()).ToCharArray();
                }
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(char[]), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetCharArray(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(char[]), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern, read through the metadata's GetShort.
        /// </summary>
        public short GetShort (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(short), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetShort(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(short), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern, read through the metadata's GetInt.
        /// </summary>
        public int GetInt (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(int), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetInt(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(int), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern. IsElementValueInitial uses it for all integer widths.
        /// </summary>
        public long GetLong (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(long), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetLong(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(long), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern, read through the metadata's GetFloat.
        /// </summary>
        public float GetFloat (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(float), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetFloat(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(float), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern. IsElementValueInitial uses it to test FLOAT elements against
        /// 0.0.
        /// </summary>
        public double GetDouble (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(double), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetDouble(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(double), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same scalar getter pattern, read through the metadata's GetDecimal.
        /// </summary>
        public decimal GetDecimal (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(decimal), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetDecimal(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(decimal), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Follows the same stringifiable-structure path as GetCharArray, returning the string
        /// directly.
        /// </summary>
        public string GetString (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                RfcStructureMetadata stype = type as RfcStructureMetadata;
                if (stype != null && stype.Stringifiable) {
                    return elementValues[index] == null ? stype.Stringify() : ((IRfcStructure) elementValues[index]).Stringify();
                }
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(string), index));
                }
                try {
                    return ((RfcScalarMetadata) type).GetString(ref elementValues[index]);
                } catch (RfcTypeConversionException e) {
                    throw new RfcTypeConversionException(GetterTypeConversionErrorMessage(typeof(string), index), e);
                }
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Returns the raw slot without conversion, type check or lazy creation. An empty element
        /// yields null, and a structure element yields its container only if one already exists. An
        /// index outside the array becomes an RfcInvalidParameterException; with 5 elements, index
        /// 7 is reported as "index 7 out of range 0..4".
        /// </summary>
        public object GetObject (int index) {

            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                return elementValues[index];
            } catch (Exception ex) {
                RfcTrace.LogError(ex);
                // Only IndexOutOfRangeException is translated. Any other exception, such as the
                // missing-array error, is rethrown unchanged.
                if (ex is IndexOutOfRangeException) {
                    throw new RfcInvalidParameterException(string.Format("{0}: index {1} out of range 0..{2}", metadata.GetDescription(), index, metadata.ElementCount - 1), ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Non-scalar elements are returned as containers, created on demand with a ValueSetEvent
        /// when the slot is null. Scalar elements are returned in whatever form the scalar
        /// metadata's GetValue yields from the slot.
        /// </summary>
        public object GetValue (int index) {
            try {
                if (elementValues == null) {
                    throw new RfcInvalidStateException(GetterElementValuesNullErrorMessage());
                }
                IRfcTypeMetadata type = TypeMetadataAt(index);
                if (type.DataType >= RfcDataType.STRUCTURE) {
                    // Unlike GetAbapObject(index), which leaves an empty CLASS slot null, this
                    // path creates a container for every non-scalar element, CLASS included.
                    if (elementValues[index] == null) {
                        elementValues[index] = type.CreateContainer();
                        FireValueSetEvent(index);
                    }
                    return elementValues[index];
                }
                return ((RfcScalarMetadata) type).GetValue(ref elementValues[index]);
            } catch (Exception e) {
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Name-based setters resolve the name, then call the index-based overload, which does all
        /// checks, conversion, tracing and event raising. A failure of NameToIndex itself
        /// propagates without being logged.
        /// </summary>
        public void SetValue (string name, IRfcStructure value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, IRfcTable value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, IRfcAbapObject value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, byte value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, byte[] value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, byte[] value, int offset, int len) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value, offset, len);
        }

        public void SetValue (string name, char value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, char[] value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, short value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, int value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, long value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, float value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, double value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, decimal value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, string value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        public void SetValue (string name, object value) {
            int index = metadata.NameToIndex(name);
            SetValue(index, value);
        }

        /// <summary>
        /// Name-based getters follow the same rule: resolve the name, then read by index, so the
        /// creation defaults of the index-based forms apply unchanged.
        /// </summary>
        public IRfcStructure GetStructure (string name) {
            int index = metadata.NameToIndex(name);
            return GetStructure(index);
        }

        public IRfcStructure GetStructure (string name, bool create) {
            int index = metadata.NameToIndex(name);
            return GetStructure(index, create);
        }

        public IRfcTable GetTable (string name) {
            int index = metadata.NameToIndex(name);
            return GetTable(index);
        }

        public IRfcTable GetTable (string name, bool create) {
            int index = metadata.NameToIndex(name);
            return GetTable(index, create);
        }

        public IRfcAbapObject GetAbapObject (string name) {
            int index = metadata.NameToIndex(name);
            return GetAbapObject(index);
        }

        public IRfcAbapObject GetAbapObject (string name, bool create) {
            int index = metadata.NameToIndex(name);
            return GetAbapObject(index, create);
        }

        public byte GetByte (string name) {
            int index = metadata.NameToIndex(name);
            return GetByte(index);
        }

        public byte[] GetByteArray (string name) {
            int index = metadata.NameToIndex(name);
            return GetByteArray(index);
        }

        public void GetByteArray (string name, byte[] target, int offset) {
            int index = metadata.NameToIndex(name);
            GetByteArray(index, target, offset);
        }

        public char GetChar (string name) {
            int index = metadata.NameToIndex(name);
            return GetChar(index);
        }

        public char[] GetCharArray (string name) {
            int index = metadata.NameToIndex(name);
            return GetCharArray(index);
        }

        public short GetShort (string name) {
            int index = metadata.NameToIndex(name);
            return GetShort(index);
        }

        public int GetInt (string name) {
            int index = metadata.NameToIndex(name);
            return GetInt(index);
        }

        public long GetLong (string name) {
            int index = metadata.NameToIndex(name);
            return GetLong(index);
        }

        public float GetFloat (string name) {
            int index = metadata.NameToIndex(name);
            return GetFloat(index);
        }

        public double GetDouble (string name) {
            int index = metadata.NameToIndex(name);
            return GetDouble(index);
        }

        public decimal GetDecimal (string name) {
            int index = metadata.NameToIndex(name);
            return GetDecimal(index);
        }

        public string GetString (string name) {
            int index = metadata.NameToIndex(name);
            return GetString(index);
        }

        public object GetObject (string name) {
            int index = metadata.NameToIndex(name);
            return GetObject(index);
        }

        public object GetValue (string name) {
            int index = metadata.NameToIndex(name);
            return GetValue(index);
        }

        #endregion

        #region Message Strings

        /// <summary>
        /// Builds the setter error text from the element's description, the offered type's metadata
        /// description and the element type's description. The structure, table and ABAP object
        /// setters use this form.
        /// </summary>
        internal string SetterTypeConversionErrorMessage (IRfcTypeMetadata source, int index) {
            return string.Format("{0} (SETTER): cannot convert {1} into {2}", metadata.GetDescription(index), source.GetDescription(), TypeMetadataAt(index).GetDescription());
        }

        /// <summary>
        /// Same text, naming the CLR type of the value instead, for example Int32 for an int.
        /// </summary>
        internal string SetterTypeConversionErrorMessage (Type source, int index) {
            return string.Format("{0} (SETTER): cannot convert {1} into {2}", metadata.GetDescription(index), source.Name, TypeMetadataAt(index).GetDescription());
        }

        /// <summary>
        /// Getter text with the order reversed: the element's type is converted into the requested
        /// CLR type, for example Decimal.
        /// </summary>
        internal string GetterTypeConversionErrorMessage (Type target, int index) {
            return string.Format("{0} (GETTER): cannot convert {1} into {2}", metadata.GetDescription(index), TypeMetadataAt(index).GetDescription(), target.Name);
        }

        /// <summary>
        /// Used when the value array is missing. Like the getter variant below, it describes the
        /// whole container rather than one element.
        /// </summary>
        private string SetterElementValuesNullErrorMessage() {
            return string.Format("{0}: cannot set value (array storing element values is null)", metadata.GetDescription());
        }

        private string GetterElementValuesNullErrorMessage() {
            return string.Format("{0}: cannot get value (array storing element values is null)", metadata.GetDescription());
        }

        #endregion

        /// <summary>
        /// Falls back to ToString. Subclasses may give a shorter form, which appears in trace
        /// entries and in byte array reference errors.
        /// </summary>
        internal virtual string ToShortString() {
            return ToString();
        }

    }

}
