/*
 * Exposes one field of an RFC structure row as a component-model property, so that data-binding
 * code can read and write row fields through RfcStructureView objects. Each descriptor wraps one
 * RfcFieldMetadata and addresses the field by its name. GetValue, SetValue and ResetValue cast the
 * component to RfcStructureView and go through its Row as an IRfcDataContainer. The reported
 * property type comes from a static table that maps RFC data types to .NET types.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    internal class FieldDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// Supplies both the property name and the data type, and with it the .NET type, of the
        /// wrapped field.
        /// </summary>
        private readonly RfcFieldMetadata fieldMeta;

        // maps convention data types to corresponding .NET data types (used by FieldDescriptor)
        private static readonly Dictionary<RfcDataType, Type> rfcType2NetType = CreateRfcType2NetType();

        /// <summary>
        /// Runs once, to initialize the static map. A data type with no entry here makes
        /// PropertyType throw KeyNotFoundException from the dictionary indexer.
        /// </summary>
        private static Dictionary<RfcDataType, Type> CreateRfcType2NetType()
        {
            Dictionary<RfcDataType, Type> dict = new Dictionary<RfcDataType, Type>();

            dict[RfcDataType.CHAR] = typeof(String);
            dict[RfcDataType.BYTE] = typeof(Byte[]);
            dict[RfcDataType.NUM] = typeof(String);
            dict[RfcDataType.BCD] = typeof(String);
            dict[RfcDataType.DATE] = typeof(String);
            dict[RfcDataType.TIME] = typeof(String);
            dict[RfcDataType.UTCLONG] = typeof(Int64);
            dict[RfcDataType.UTCSECOND] = typeof(Int64);
            dict[RfcDataType.UTCMINUTE] = typeof(Int64);
            dict[RfcDataType.DTDAY] = typeof(Int32);
            dict[RfcDataType.DTWEEK] = typeof(Int32);
            dict[RfcDataType.DTMONTH] = typeof(Int32);
            dict[RfcDataType.TSECOND] = typeof(Int32);
            dict[RfcDataType.TMINUTE] = typeof(Int16);
            dict[RfcDataType.CDAY] = typeof(Int16);
            dict[RfcDataType.FLOAT] = typeof(Double);
            dict[RfcDataType.INT1] = typeof(Byte);
            dict[RfcDataType.INT2] = typeof(Int16);
            dict[RfcDataType.INT4] = typeof(Int32);
            dict[RfcDataType.INT8] = typeof(Int64);
            dict[RfcDataType.DECF16] = typeof(String);
            dict[RfcDataType.DECF34] = typeof(String);
            dict[RfcDataType.STRING] = typeof(String);
            dict[RfcDataType.XSTRING] = typeof(Byte[]);
            dict[RfcDataType.STRUCTURE] = typeof(IRfcStructureView);
            dict[RfcDataType.TABLE] = typeof(IRfcTableView);
            dict[RfcDataType.CLASS] = typeof(IRfcAbapObject);
            return dict;
        }

        /// <summary>
        /// The property name is the field name, and no attributes are passed. A null fieldMeta
        /// fails on the Name access before the base constructor runs.
        /// </summary>
        public FieldDescriptor(RfcFieldMetadata fieldMeta) : base(fieldMeta.Name, null)
        {
            this.fieldMeta = fieldMeta;
        }

        internal RfcFieldMetadata FieldMeta {
            get { return fieldMeta; }
        }

        /// <summary>
        /// Always true, because ResetValue can clear any field by writing null.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return true;
        }

        /// <summary>
        /// The casts in GetValue, SetValue and ResetValue rely on this type: any other component
        /// raises InvalidCastException.
        /// </summary>
        public override Type ComponentType {
            get { return typeof(RfcStructureView); }
        }

        public override object GetValue(object component)
        {
            RfcDataType dataType = fieldMeta.DataType;
            // Decimal types are read as text, matching the String property type mapped for them
            // and the decimal parsing in RfcStructureViewComparer.
            if (dataType == RfcDataType.BCD || dataType == RfcDataType.DECF16 || dataType == RfcDataType.DECF34)
            {
                return ((IRfcDataContainer)((RfcStructureView) component).Row).GetString(fieldMeta.Name);
            } else {
                // Every other type returns whatever the container's GetValue yields for the field
                // name.
                return ((IRfcDataContainer)((RfcStructureView)component).Row).GetValue(fieldMeta.Name);
            }
        }

        public override bool IsReadOnly {
            get { return false; }
        }

        public override Type PropertyType {
            get { return rfcType2NetType[fieldMeta.DataType]; }
        }

        /// <summary>
        /// Writes null through the container's SetValue, so the container decides what a cleared
        /// field holds.
        /// </summary>
        public override void ResetValue(object component)
        {
            ((IRfcDataContainer)((RfcStructureView)component).Row).SetValue(fieldMeta.Name, (object)null);
        }

        public override void SetValue(object component, object value)
        {
            ((IRfcDataContainer)((RfcStructureView)component).Row).SetValue(fieldMeta.Name, value);
        }

        /// <summary>
        /// Returns false, so designers never persist field values.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
