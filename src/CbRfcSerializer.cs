/*
 * Writes RFC parameters in a column-based format, sending every byte through one compressor that
 * is created from the connection. Serialize picks a path by data type. A scalar becomes a name, a
 * metadata marker, a one-column header, a type name, a type code and a value. A structure writes
 * its flattened field types and then its field values. A table writes a header, its line metadata,
 * a row count and then one encoded block per flat column, and nested table fields recurse back
 * into SerializeTable. Whether lengths are Unicode or non-Unicode depends on
 * connection.control.pcs. Close appends the EXECUTE marker, so it must follow all parameter
 * output.
 */
using System;
using System.Reflection;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Every method appends straight to the shared compressor, so the order of calls here is the
    /// order of data in the output.
    /// </summary>
    internal class CbRfcSerializer
    {
        internal readonly RfcConnection connection;
        /// <summary>
        /// Receives all output; CbRfcCompressionBase.CreateCompressor chooses its kind from the
        /// connection. Its kind also decides whether tables try dictionary encoding of columns.
        /// </summary>
        private readonly CbRfcCompressionBase compressor;
        /// <summary>
        /// Turns on API tracing in Serialize; cbRfcTraceOn turns on the per-column tracing in the
        /// column writers.
        /// </summary>
        private readonly bool traceOn;
        private readonly bool cbRfcTraceOn;

        internal CbRfcSerializer(RfcConnection connection)
        {
            // Checked before any field is set, so no serializer exists without a connection.
            if (connection == null)
            {
                throw new RfcInvalidParameterException("connection must not be null");
            }

            this.connection = connection;
            compressor = CbRfcCompressionBase.CreateCompressor(connection);
            traceOn = RfcUtilities.IsTraceOn(connection.TraceLevel, RfcTracing.RFC_TRACE_SERIALIZE);
            cbRfcTraceOn = RfcUtilities.IsTraceOn(connection.TraceLevel, RfcTracing.RFC_TRACE_CBRFC);

            if (cbRfcTraceOn)
            {
                RfcTrace.WriteText("column-based serialization using \"{0}\"", compressor.ToString());
            }
        }

        internal ulong BytesAppended => compressor.BytesAppended;

        internal ulong BytesWritten => compressor.BytesWritten;

        /// <summary>
        /// EXECUTE is appended before the compressor closes, making it the last item in the stream.
        /// </summary>
        internal void Close()
        {
            compressor.Append(CbRfcUtils.EXECUTE);
            compressor.Close();
        }

        /// <summary>
        /// Only writes the parameter name, flagged as requested, with no metadata or value. A null
        /// or inactive parameter writes nothing, and so does one whose direction is not EXPORT or
        /// CHANGING.
        /// </summary>
        internal void SerializeSupplyOut(RfcParameter parameter)
        {
            if (parameter != null && parameter.Active)
            {
                if (parameter.Metadata.Direction == RfcDirection.EXPORT ||
                    parameter.Metadata.Direction == RfcDirection.CHANGING)
                {
                    SerializeName(parameter.Metadata.Name, true);
                }
            }
        }

        /// <summary>
        /// Structures and tables have their own writers; every other type is sent as a one-column
        /// item carrying its own metadata.
        /// </summary>
        internal void Serialize(RfcParameter parameter)
        {
            if (traceOn) RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), parameter);
            try
            {
                switch (parameter.Metadata.DataType)
                {
                    case RfcDataType.STRUCTURE:
                        SerializeStructure(parameter);
                        break;
                    case RfcDataType.TABLE:
                        SerializeTable(parameter);
                        break;
                    default:
                        SerializeName(parameter.Metadata.Name, false);
                        compressor.Append(CbRfcUtils.METADATA);
                        IRfcTypeMetadata valueTypeMetadata = parameter.Metadata.TypeMetadata;
                        // With colCount 1 and mask 4096, SerializeColumnCount writes 1 | 4096 =
                        // 4097 as a UInt16.
                        SerializeColumnCount(1, 4096);
                        SerializeTypeName(valueTypeMetadata);
                        SerializeMetadataType(valueTypeMetadata);
                        // The value is read from the owning container at the parameter's index;
                        // this overload always writes the compression-mode byte first.
                        SerializeElement(parameter.Owner, parameter.OwnerIndex);
                        break;
                }
                if (traceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch(Exception e)
            {
                if (traceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Writes a marker byte, a one-byte length and the UTF-8 bytes of the name. The name is cut
        /// to RFC_ABAP_NAME_LENGTH characters before encoding, so a name with multi-byte characters
        /// can have more bytes than characters. Convert.ToByte throws OverflowException if the
        /// encoded length passes 255.
        /// </summary>
        internal void SerializeName(string name, bool requested)
        {
            compressor.Append(requested ? CbRfcUtils.PARAM_REQUEST_BY_NAME : CbRfcUtils.PARAM_WITH_METADATA);
            byte[] bytes = Encoding.UTF8.GetBytes(name.Length > CbRfcUtils.RFC_ABAP_NAME_LENGTH ? name.Substring(0, CbRfcUtils.RFC_ABAP_NAME_LENGTH) : name);
            compressor.Append(Convert.ToByte(bytes.Length));
            compressor.Append(bytes);
        }

        /// <summary>
        /// A count of 0 is written as a plain 0, without the mask. Counts 1 to 4094 are OR'd with
        /// the mask, so 10 with 4096 gives 4106. Counts of 4095 and up write 4095 | mask and then
        /// the full count as Int64, so 5000 with 4096 gives 8191 followed by 5000.
        /// </summary>
        private void SerializeColumnCount(uint colCount, ushort bitMask)
        {
            if (colCount < 1)
            {
                compressor.AppendUInt16(0);
                return;
            }

            if (colCount < 4095)
            {
                compressor.AppendUInt16(Convert.ToUInt16(colCount | bitMask));
                return;
            }

            compressor.AppendUInt16(Convert.ToUInt16(4095 | bitMask));
            compressor.AppendInt64(colCount);
        }

        /// <summary>
        /// Types ordered at or after STRUCTURE in the enum send their DDIC name; simpler types send
        /// their ABAP type name. A length under 255 takes one byte. A longer name writes 255 and
        /// then a UInt16 length, so 300 bytes gives 255, 300 and then the bytes. Convert.ToUInt16
        /// throws above 65535.
        /// </summary>
        private void SerializeTypeName(IRfcTypeMetadata typeMetadata)
        {
            var typeName = typeMetadata.DataType >= RfcDataType.STRUCTURE
                ? Encoding.UTF8.GetBytes(typeMetadata.DdicName)
                : Encoding.UTF8.GetBytes(RfcUtilities.RfcDataTypeToAbapTypeName(typeMetadata.DataType));
            if (typeName != null)
            {
                int l = typeName.Length;
                if (l < 255)
                {
                    compressor.Append(Convert.ToByte(l));
                }
                else
                {
                    compressor.Append((byte)255);
                    compressor.AppendUInt16(Convert.ToUInt16(l));
                }
                compressor.Append(typeName);
            }
        }

        /// <summary>
        /// Writes one type-code byte. A UInt16 length follows only when CbRfcTypeNeedsLength
        /// accepts the code, and a BCD type adds one more byte holding its decimals.
        /// </summary>
        private void SerializeMetadataType(IRfcTypeMetadata md)
        {
            // A pcs above 1 selects Unicode type codes and UcLength; otherwise NucLength is used.
            // MetadataLength applies the same rule.
            var unicode = connection.control.pcs > 1;
            var cbRfcType = CbRfcUtils.RfcDataTypeToCbRfcType(md.DataType, unicode);

            compressor.Append((byte)cbRfcType);
            if (CbRfcUtils.CbRfcTypeNeedsLength(cbRfcType))
            {
                compressor.AppendUInt16(Convert.ToUInt16(unicode ? md.UcLength : md.NucLength));
            }

            if (md.DataType == RfcDataType.BCD)
            {
                compressor.Append(Convert.ToByte(md.Decimals));
            }
        }

        private int MetadataLength(RfcElementMetadata metadata)
        {
            return connection.control.pcs > 1 ? metadata.UcLength : metadata.NucLength;
        }

        /// <summary>
        /// Always writes the mode byte; the column writers use the three-argument form so that
        /// later rows can omit it.
        /// </summary>
        private void SerializeElement<T>(RfcDataContainer<T> container, int elementIndex) where T : RfcElementMetadata
        {
            SerializeElement(container, elementIndex, true);
        }

        /// <summary>
        /// Writes an optional mode byte followed by the value. Fixed-size numeric and date-part
        /// types use COMPR_MODE_NONE with a fixed-width append picked by type. The caller passes
        /// addComprMode false for values after the first in a column, since those share one mode
        /// byte.
        /// </summary>
        private void SerializeElement<T>(RfcDataContainer<T> container, int elementIndex, bool addComprMode) where T : RfcElementMetadata
        {
            var eltType = container.GetElementMetadata(elementIndex).DataType;
            switch (eltType)
            {
                case RfcDataType.INT1:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.Append(container.GetByte(elementIndex));
                    break;
                case RfcDataType.INT2:
                case RfcDataType.TMINUTE:
                case RfcDataType.CDAY:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.AppendInt16(container.GetShort(elementIndex));
                    break;
                case RfcDataType.DTMONTH:
                case RfcDataType.DTWEEK:
                case RfcDataType.DTDAY:
                case RfcDataType.TSECOND:
                case RfcDataType.INT4:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.AppendInt32(container.GetInt(elementIndex));
                    break;
                case RfcDataType.INT8:
                case RfcDataType.UTCMINUTE:
                case RfcDataType.UTCSECOND:
                case RfcDataType.UTCLONG:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.AppendInt64(container.GetLong(elementIndex));
                    break;
                case RfcDataType.FLOAT:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.AppendDouble(container.GetDouble(elementIndex));
                    break;
                case RfcDataType.DECF34:
                case RfcDataType.DECF16:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    compressor.Append(container.GetByteArray(elementIndex));
                    break;
                case RfcDataType.NUM:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NUM);
                    compressor.AppendNum(container.GetString(elementIndex));
                    break;
                // Byte fields longer than 15 are trimmed on the right, so length 16 uses
                // BIN_TRIM_RIGHT while length 15 is sent raw at full size.
                case RfcDataType.BYTE:
                    if (MetadataLength(container.GetElementMetadata(elementIndex)) > 15)
                    {
                        if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_BIN_TRIM_RIGHT);
                        compressor.AppendTrimRight(container.GetByteArrayReference(elementIndex));
                    }
                    else
                    {
                        if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                        compressor.Append(container.GetByteArrayReference(elementIndex));
                    }
                    break;
                case RfcDataType.BCD:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_NONE);
                    // The BCD byte array is appended together with the metadata length chosen by
                    // the connection's code page setting.
                    compressor.Append((byte[])container.GetObject(elementIndex), MetadataLength(container.GetElementMetadata(elementIndex)));
                    break;
                case RfcDataType.XSTRING:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_XSTRING);
                    compressor.AppendXString(container.GetByteArrayReference(elementIndex));
                    break;
                case RfcDataType.STRING:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_STRING);
                    compressor.AppendString(container.GetString(elementIndex));
                    break;
                case RfcDataType.DATE:
                case RfcDataType.TIME:
                    if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_CHAR_VAR_LEN);
                    compressor.AppendCharArray(container.GetCharArray(elementIndex));
                    break;
                // Mode depends on the field length. Above 16383 it is sent as a string. From 5 to
                // 16383, as a variable-length char array, so a length of 10 takes this path. At 4
                // or less, the chars are converted to bytes by the connection's codepage
                // converter.
                case RfcDataType.CHAR:
                    int l = MetadataLength(container.GetElementMetadata(elementIndex));
                    if (l > 16383)
                    {
                        if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_STRING);
                        compressor.AppendString(container.GetString(elementIndex));
                    }
                    else if (l > 4)
                    {
                        if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_CHAR_VAR_LEN);
                        compressor.AppendCharArray(container.GetString(elementIndex));
                    }
                    else
                    {
                        if (addComprMode) compressor.Append(CbRfcUtils.COMPR_MODE_CHAR);
                        compressor.Append(connection.CodepageConverter.GetBytes(container.GetCharArray(elementIndex)));
                    }
                    break;
                case RfcDataType.TABLE:
                    // A table field inside a row becomes an inner table with row index 0. That
                    // makes SerializeTable write COMPR_MODE_TABLE, and it starts with metadata not
                    // yet sent. No mode byte is written here, whatever addComprMode says.
                    SerializeTable((RfcTable) container.GetTable(elementIndex, false), 0);
                    break;
                default:
                    // Any data type not listed above stops serialization with this exception.
                    throw new RfcTypeConversionException("cannot perform column-based serialization of data type " + container.GetElementMetadata(elementIndex).DataType);
            }
        }

        private void SerializeStructure(RfcParameter parameter)
        {
            IRfcStructure structure = parameter.GetStructure(false);
            // A null structure writes nothing, not even the parameter name.
            if (structure == null)
            {
                return;
            }

            SerializeName(parameter.Metadata.Name, false);
            RfcStructureMetadata structureMetadata = structure.Metadata;
            compressor.Append(CbRfcUtils.METADATA);
            // Uses the flattened column count, in which substructure fields count as columns.
            SerializeColumnCount(CbRfcUtils.FlatStructureColumnCount(structureMetadata), 4096);
            SerializeTypeName(structureMetadata);
            SerializeStructureMetadata(structureMetadata);
            // Types for all flattened fields come first and the values follow. The recursive value
            // walk is used only when a substructure exists.
            if (structureMetadata.HasSubStructures())
            {
                SerializeNestedStructure(structure);
            }
            else
            {
                SerializeFlatStructure(structure);
            }
        }

        /// <summary>
        /// Recurses depth-first into substructures, so the order of types matches the value order
        /// in SerializeNestedStructure and the table column walk.
        /// </summary>
        private void SerializeStructureMetadata(RfcStructureMetadata smd)
        {
            for (var i = 0; i < smd.ElementCount; i++)
            {
                var fmd = smd[i];
                if (fmd.DataType == RfcDataType.STRUCTURE)
                {
                    SerializeStructureMetadata((RfcStructureMetadata)fmd.TypeMetadata);
                }
                else
                {
                    SerializeMetadataType(fmd.TypeMetadata);
                }
            }
        }

        private void SerializeFlatStructure(IRfcStructure strct)
        {
            for (var i = 0; i < strct.ElementCount; i++)
            {
                // A null field value is sent as a COMPR_INITIAL marker in place of a mode byte and
                // value.
                if (strct.GetObject(i) != null)
                {
                    SerializeElement((RfcStructure) strct, i);
                }
                else
                {
                    compressor.Append(CbRfcUtils.COMPR_INITIAL);
                }
            }
        }

        private void SerializeNestedStructure(IRfcStructure strct)
        {
            var metadata = strct.Metadata;
            for (var i = 0; i < strct.ElementCount; i++)
            {
                if (metadata[i].DataType == RfcDataType.STRUCTURE)
                {
                    // A substructure writes no marker of its own; its fields are inlined in
                    // declaration order.
                    SerializeNestedStructure(strct.GetStructure(i));
                }
                else if (strct.GetObject(i) != null)
                {
                    SerializeElement((RfcStructure) strct, i);
                }
                else
                {
                    compressor.Append(CbRfcUtils.COMPR_INITIAL);
                }
            }
        }


        private void SerializeTable(RfcParameter parameter)
        {
            SerializeName(parameter.Metadata.Name, false);
            // A TABLES parameter passes -1 and others pass -2. Both get the METADATA marker, but
            // only -1 can receive a delta-manager table id.
            SerializeTable((RfcTable) parameter.GetTable(false), parameter.Metadata.Direction == RfcDirection.TABLES ? -1 : -2);
        }

        private void SerializeTable(RfcTable table, int rowIndexWrtSuperTable)
        {
            // Each top-level or single inner table starts with its line metadata not yet sent.
            var doNotSendMetadata = false;
            SerializeTable(table, rowIndexWrtSuperTable, ref doNotSendMetadata);
        }

        /// <summary>
        /// rowIndexWrtSuperTable is -1 or -2 at top level, 0 for the first row of an outer column,
        /// and above 0 for later rows. Only values below 1 get a leading marker. metadataSent is
        /// shared across the rows of one outer column.
        /// </summary>
        private void SerializeTable(RfcTable table, int rowIndexWrtSuperTable, ref bool metadataSent)
        {
            if (rowIndexWrtSuperTable < 1)
                compressor.Append(rowIndexWrtSuperTable == 0 ? CbRfcUtils.COMPR_MODE_TABLE : CbRfcUtils.METADATA);
            // A nonzero id is taken from the connection only for TABLES parameters when delta is
            // on; in every other case 0 is written.
            var dmId = rowIndexWrtSuperTable == -1 && connection.control.delta ? Convert.ToUInt16(connection.GetNextDMTableId(table)) : (ushort)0;
            // A null or empty table writes only 32768 and the id, with no metadata or rows.
            // metadataSent stays false, so the next sub-table in the column still sends its
            // metadata.
            if (table == null || table.RowCount == 0)
            {
                compressor.AppendUInt16(32768);
                compressor.AppendUInt16(dmId);
                return;
            }

            // Bit 8192 is added once an earlier table in the same column has sent its metadata.
            // With 3 columns the header is 32771 for the first table and 40963 afterwards.
            ushort bitMask = 32768;
            if (metadataSent)
            {
                bitMask |= 8192;
            }

            SerializeColumnCount(CbRfcUtils.FlatStructureColumnCount(table.Metadata.LineType), bitMask);
            compressor.AppendUInt16(dmId);
            RfcStructureMetadata lineMetadata = table.Metadata.LineType;
            // Line metadata is written at most once per shared flag, and setting it through ref
            // tells later rows to skip it.
            if (!metadataSent)
            {
                SerializeStructureMetadata(lineMetadata);
                metadataSent = true;
            }

            SerializeRowCount(table.RowCount);

            var colIndex = 0;
            // isEmptyColumn is indexed in the same flat order that fieldPath walks. The do-while
            // handles the first column before Next is called.
            var isEmptyColumn = table.GetFlatColumnsInitialStatus();
            var fieldPath = new CbRfcUtils.FieldPath(lineMetadata);
            var colValues = new CbRfcUtils.ColumnValues();
            var doTraceTables = RfcUtilities.IsTraceOn(RfcTracing.RFC_TRACE_CBRFC);
            // Dictionary encoding of column values is attempted only when the compressor is a
            // CbRfcNoCompression.
            var perhapsWithCompression = compressor is CbRfcNoCompression;
            do
            {
                // Checks run in a fixed order: all-initial, then single value, then dictionary,
                // then row by row. Each column gets exactly one of these encodings.
                if (isEmptyColumn[colIndex++])
                {
                    if (doTraceTables)
                    {
                        RfcTrace.WriteText("All values initial in column {0} of table {1} [{2}] ({3} rows)", 
                            fieldPath.CurrentPath, table.Metadata.Name, table.Metadata.LineType.Name, table.RowCount);
                    }
                    compressor.Append(CbRfcUtils.COMPR_INITIAL);
                }
                else if (colValues.SingleValue(table, fieldPath))
                {
                    if (doTraceTables)
                    {
                        RfcTrace.WriteText("Single value detected in column {0} of table {1} [{2}] ({3} rows)",
                            fieldPath.CurrentPath, table.Metadata.Name, table.Metadata.LineType.Name, table.RowCount);
                    }
                    SerializeColumnSingleValue(table, fieldPath);
                }
                else if (perhapsWithCompression && colValues.ScanTable(table, fieldPath))
                {
                    SerializeColumnValueCompressed(colValues);
                }   
                else
                {
                    SerializeColumnStandard(table, fieldPath);
                }
            } while (fieldPath.Next());
        }

        /// <summary>
        /// Counts below 65535 fit in a UInt16. Larger counts write 65535 and then an Int64, so
        /// 70000 rows gives 65535 followed by 70000.
        /// </summary>
        private void SerializeRowCount(int rowCount)
        {
            if (rowCount < 65535)
            {
                compressor.AppendUInt16(Convert.ToUInt16(rowCount));
            }
            else
            {
                compressor.AppendUInt16(65535);
                compressor.AppendInt64(rowCount);
            }
        }

        /// <summary>
        /// Writes the column's value from each row in row order. Only row 0 carries the mode byte.
        /// </summary>
        private void SerializeColumnStandard(RfcTable table, CbRfcUtils.FieldPath fieldPath)
        {
            if (cbRfcTraceOn) RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), table.Metadata.Name, fieldPath);
            try
            {
                var colIndex = fieldPath.GetElementIndex();
                var isNested = fieldPath.IsNested();
                // Local to this column, so sub-tables in this column share one metadata flag
                // through ref.
                var doNotSendMetadata = false;
                var isTable = fieldPath.GetElementMetadata(table.Metadata.LineType).DataType == RfcDataType.TABLE;
                for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
                {
                    var parent = table[rowIndex];
                    if (isNested)
                    {
                        // For a column inside a substructure, each row is replaced by the
                        // substructure that holds the field.
                        parent = fieldPath.LocateStructure(parent);
                    }
                    if (isTable)
                    {                        
                        SerializeTable((RfcTable) parent.GetTable(colIndex), rowIndex, ref doNotSendMetadata);
                    }
                    else
                    {
                        SerializeElement((RfcStructure) parent, colIndex, rowIndex == 0);
                    }
                }
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch(Exception e)
            {
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Writes COMPR_MODE_VALUE, a count of 1, and then row 0's value with its mode byte. The
        /// other rows are not written.
        /// </summary>
        private void SerializeColumnSingleValue(IRfcTable table, CbRfcUtils.FieldPath fieldPath)
        {
            if (cbRfcTraceOn) RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), table.Metadata.Name, fieldPath);
            try
            {
                compressor.Append(CbRfcUtils.COMPR_MODE_VALUE);
                compressor.Append((byte)1);
                SerializeElement((RfcStructure) fieldPath.LocateStructure(table[0]), fieldPath.GetElementIndex());
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                RfcTrace.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Writes COMPR_MODE_VALUE and a one-byte count of distinct values. Convert.ToByte throws
        /// above 255. Next comes each distinct value, with a mode byte only on the first, and then
        /// one bit-packed index per row.
        /// </summary>
        private void SerializeColumnValueCompressed(CbRfcUtils.ColumnValues colValues)
        {
            if (cbRfcTraceOn) RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), colValues);
            try
            {
                compressor.Append(CbRfcUtils.COMPR_MODE_VALUE);
                var distinctValueCount = colValues.DistinctValuesCount;
                compressor.Append(Convert.ToByte(distinctValueCount));
                var distinctValues = colValues.GetDistinctValues();
                for (var i = 0; i < distinctValues.Length; i++)
                {
                    var elementValue = distinctValues[i];
                    SerializeElement((RfcStructure) elementValue.Structure, elementValue.ElementIndex, i == 0);
                }

                // The bit width comes from ValuesCountToBitCount applied to the number of distinct
                // values.
                var bitWriter = new CbRfcUtils.BitWriter(compressor, CbRfcUtils.ValuesCountToBitCount(distinctValues.Length));
                foreach (byte index in colValues.RowToValueIndex)
                {
                    bitWriter.Write(index);
                }
                // Flush writes out any bits still buffered from the last partial group.
                bitWriter.Flush();
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                if (cbRfcTraceOn) RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                RfcTrace.LogError(e);
                throw;
            }
        }

        public override string ToString()
        {
            return "Column-based serializer using " + connection;
        }
    }
}
