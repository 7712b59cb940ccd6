/*
 * Holds an RFC table as a list of row structures plus a cursor, `currentIndex`. The current row's
 * value array is bound into the base container's `ElementValues`, so field access on the table
 * itself reads and writes that row. Every mutator moves the cursor through `ModifyCurrentIndex`,
 * which keeps that binding in step. `RfcSerialize` writes the table info and the rows to a
 * connection, LZ-compressing them when the connection calls for it. `RfcDeserialize` is called
 * once per received row or compressed block and keeps decompression state in fields between calls
 * until the stream ends. `MergeDelta` applies delta-manager operations addressed by 1-based line
 * numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Rows are stored by reference. The base value array always belongs to the current row, or is
    /// null when there is none.
    /// </summary>
    internal class RfcTable : RfcDataContainer<RfcFieldMetadata>, IRfcTable, IRfcDataContainer,
        ICollection, IEnumerable, IEnumerable<IRfcStructure>, IRfcType, ISupportTableView
    {
    	/// <summary>
    	/// Initial list capacity used by the one-argument constructor.
    	/// </summary>
    	internal const Int32 DEFAULT_INITIAL_CAPACITY = 100;
        /// <summary>
        /// Serialized size in bytes (row count × row length) above which rows are LZ-compressed
        /// when the partner supports compression. For example, 200 rows × 64 bytes = 12800 &gt;
        /// 8192, so those rows are compressed.
        /// </summary>
        private const Int32 COMPRESS_THRESHOLD = 8192;
        private const Int32 COMPRESS_ROW_SIZE = 1024;
        /// <summary>
        /// Size of each decompressed output chunk. It is also the capacity passed to every
        /// `Decompress` call.
        /// </summary>
        private const Int32 DECOMPRESS_BUFFER_SIZE = 4 * 1024;
        /// <summary>
        /// Extra bytes added to the row, source and decompression buffers beyond the data they must
        /// hold.
        /// </summary>
        private const Int32 BUFFER_PADDING = 32;

        /// <summary>
        /// Non-null only while sending compressed rows, or while a compressed stream is being
        /// received across several `RfcDeserialize` calls. Its presence marks a stream in progress.
        /// </summary>
        private RfcCompressor compressor;
        /// <summary>
        /// Counts received compressed blocks for tracing. It is set to 1 at a new stream and reset
        /// to 0 by `DisposeRfcCompressor`.
        /// </summary>
        private Int32 lzBlockCount;
        /// <summary>
        /// Reused between calls. When sending it holds one serialized row; when receiving it holds
        /// a decompressed chunk or one raw row.
        /// </summary>
        private Byte[] rowBuffer;
        /// <summary>
        /// Set when the decompressor reports `PROC_FAILED`, which this code treats as the end of
        /// the stream. It is cleared when a compressed block arrives for an empty table.
        /// </summary>
        private bool lzEndOfStream;
        /// <summary>
        /// Receives decompressed bytes and turns them into rows. It is created at the first block
        /// of each compressed stream.
        /// </summary>
        private TableOutputStream tos;

        /// <summary>
        /// Becomes `REQUEST` when serialization registers the table with the delta manager.
        /// `MergeDelta` acts only in `REQUEST` or `CONFIRM`.
        /// </summary>
        private DELTA_STATE deltaState;

        internal List<IRfcStructure> rows;
        /// <summary>
        /// -1 means there is no current row, as after construction, after `Clear`, or after
        /// deleting the last row.
        /// </summary>
        private Int32 currentIndex = -1;
        /// <summary>
        /// Created on first access to `DefaultView` and cached.
        /// </summary>
        private IRfcTableView defaultView;

        internal RfcTable(RfcTableMetadata metadata)
            : this(metadata, DEFAULT_INITIAL_CAPACITY)
        {
        }

        /// <summary>
        /// Only preallocates the list. The table starts empty with no current row.
        /// </summary>
        internal RfcTable(RfcTableMetadata metadata, Int32 capacity)
            :base(metadata, false)
        {
            rows = new List<IRfcStructure>(capacity);
        }

        /// <summary>
        /// Deep copy: each row is cloned. The cursor goes to row 0 rather than to the source's
        /// cursor position.
        /// </summary>
        private RfcTable(RfcTable table)
            :base(table, false)
        {
            rows = new List<IRfcStructure>(table.Capacity);
            foreach (IRfcStructure row in table.rows)
            {
                rows.Add((IRfcStructure)row.Clone());
            }
            if (rows.Count > 0)
            {
                ModifyCurrentIndex(0);
            }
        }

        /// <summary>
        /// The single place that moves the cursor and rebinds the base values to that row's array.
        /// -1 sets them to null. No bounds check is made, so callers must pass a valid index or -1.
        /// </summary>
        private void ModifyCurrentIndex(Int32 newValue)
        {
            currentIndex = newValue;
            // Goes through `base` because this class's own `ElementValues` setter throws.
            base.ElementValues = currentIndex < 0 ? null : ((RfcStructure)rows[currentIndex]).ElementValues;
        }

        internal DELTA_STATE DeltaState
        {
            get { return deltaState; }
            set { deltaState = value; }
        }

        public RfcTableMetadata Metadata
        {
            get
            {
                return (RfcTableMetadata)metadata;
            }
        }

        public Int32 RowCount
        {
            get { return rows.Count; }
        }

        ///<summary>
        ///Gets the number of objects stored in the internal collection.
		///</summary>
		///<returns>
        ///The number of objects stored in the internal collection.
        ///</returns>
        public override Int32 Count
        {
            get { return rows.Count; }
        }

        /// <summary>
        /// Gets or sets the number of rows that the table can (but is not required to)
        /// contain.
        /// </summary>
        public Int32 Capacity
        {
            // Assigning less than the current row count makes `List` throw
            // `ArgumentOutOfRangeException`.
            get { return rows.Capacity; }
            set { rows.Capacity = value; }
        }

        public Int32 CurrentIndex
        {
            get { return currentIndex; }
            set
            {
                if (value < 0)
                {
                    throw new RfcInvalidParameterException("CurrentIndex must not be set to a value less than 0");
                }

                // Reassigning the current index is a no-op. Because the value is at least 0 here,
                // an empty table (-1) always falls through to the range check and throws.
                if (value != currentIndex)
                {
                    // Example: with 3 rows, setting 3 throws with "range 0..2".
                    if (value >= rows.Count)
                    {
                        String message = "Index " + Convert.ToString(value) + " of table " + metadata.Name
                                         + " out of range: ";
                        if (rows.Count == 0)
                        {
                            message += "table is empty (CurrentIndex cannot be set)";
                        }
                        else
                        {
                        	message += "CurrentIndex must be in range 0.." + Convert.ToString(rows.Count - 1);
                        }
                        throw new RfcInvalidParameterException(message);
                    }
                    currentIndex = value;
                    base.ElementValues = ((RfcStructure)rows[currentIndex]).ElementValues;
                }
            }
        }

        /// <summary>
        /// Returns the stored row object itself. Assigning replaces that row through the indexer,
        /// so the indexer's line-type check applies.
        /// </summary>
        public IRfcStructure CurrentRow
        {
            get
            {
                if (currentIndex < 0)
                {
                    throw new RfcInvalidStateException("CurrentRow is undefined for empty table " + metadata.Name);
                }
                return this[currentIndex];
            }
            set
            {
                if (currentIndex < 0)
                {
                    throw new RfcInvalidStateException("CurrentRow cannot be set on empty table " + metadata.Name);
                }
                this[currentIndex] = value;
            }
        }

        /// <summary>
        /// The getter returns the stored row. The setter also accepts an index equal to the row
        /// count, which appends; with 3 rows, index 3 appends and index 4 throws "range 0..3".
        /// </summary>
        public IRfcStructure this[Int32 lineIndex]
        {
            get
            {
                Int32 rowCount = rows.Count;
                if (lineIndex >= 0 && lineIndex < rowCount)
                {
                    return rows[lineIndex];
                }

                String message = "Table " + metadata.Name + " line " + Convert.ToString(lineIndex)
                                 + " out of range: ";
                if (rowCount == 0)
                {
                    message += "table is empty";
                }
                else
                {
                    message += "line index must be in range 0.." + Convert.ToString(rowCount - 1);
                }
                throw new RfcInvalidParameterException(message);
            }
            set
            {
                if (value == null)
                {
                    throw new RfcInvalidParameterException("Table line must not be null");
                }
                // This is reference equality on metadata: the row must carry this table's exact
                // line type object. That is stricter than the `IsEquivalentTo` check used by
                // `Append` and `Insert`.
                if (value.Metadata != Metadata.LineType)
                {
                    throw new RfcInvalidParameterException(value.Metadata.GetDescription() + " cannot be used as a " +
                        "line of table " + metadata.Name + " requiring line type " + Metadata.LineType.GetDescription());
                }

                Int32 rowCount = rows.Count;
                if (rowCount == lineIndex)
                {
                    rows.Add(value);
                }
                else if (lineIndex >= 0 && lineIndex < rowCount)
                {
                    rows[lineIndex] = value;
                }
                else
                {
                    throw new RfcInvalidParameterException(
                            "Table " + metadata.Name + " line " + Convert.ToString(lineIndex)
                            + " cannot be set: line index must be in range 0.." + Convert.ToString(rowCount));
                }
                // The cursor follows the assigned or appended row.
                ModifyCurrentIndex(lineIndex);
            }
        }

        ///<summary>
        ///Copies the elements of this instance to an Array, starting at a particular Array index.
		///</summary>
        ///
		///<param name="array">The one-dimensional Array that is the destination of the elements copied from this instance. The Array must have zero-based indexing.</param>
		///<param name="index">The zero-based index in array at which copying begins.</param>
        protected override void CopyItemsTo(Array array, Int32 index)
        {
            // Each row is cloned, so the array receives independent copies. The array must have
            // room for `Count` elements starting at `index`.
            for (Int32 i = 0; i < rows.Count; i++)
            {
                array.SetValue(rows[i].Clone(), index + i);
            }
        }

        ///<summary>
        ///Returns an enumerator that iterates through the rows of the table.
		///</summary>
		///<returns>
        ///An enumerator that can be used to iterate through the rows.
        ///</returns>
        public IEnumerator<IRfcStructure> GetEnumerator()
        {
            return new RfcLineEnumerator(this);
        }


        /// <summary>
        /// Stores the row by reference. Its type only needs to be equivalent to the line type, not
        /// identical.
        /// </summary>
        public void Append(IRfcStructure row)
        {
            if (row == null)
            {
                throw new RfcInvalidParameterException("Cannot append null to table " + metadata.Name);
            }
            CheckRowAssignmentCompatible(row.Metadata);

            rows.Add(row);
            ModifyCurrentIndex(rows.Count - 1);
        }

        /// <summary>
        /// A null or empty source leaves the table and cursor unchanged. Appended rows are shared
        /// by reference with the source table, and the cursor ends on the last row.
        /// </summary>
        public void Append(IRfcTable table)
        {
            if (table == null || table.RowCount == 0)
            {
                return;
            }
            CheckRowAssignmentCompatible(table.Metadata.LineType);

            for (Int32 i = 0; i < table.RowCount; i++)
            {
                rows.Add(table[i]); // no cloning required
            }
            ModifyCurrentIndex(rows.Count - 1);
        }

        /// <summary>
        /// Inserts before the current row. The cursor keeps its index, so it now points at the new
        /// row; on an empty table the row goes to index 0.
        /// </summary>
        public void Insert(IRfcStructure row)
        {
            if (row == null)
            {
                throw new RfcInvalidParameterException("Cannot insert null into table " + metadata.Name);
            }
            CheckRowAssignmentCompatible(row.Metadata);

            if (rows.Count == 0)
            {
                rows.Insert(0, row);
                ModifyCurrentIndex(0);
            }
            else
            {
                rows.Insert(currentIndex, row);
                ModifyCurrentIndex(currentIndex);
            }
        }

        /// <summary>
        /// `List.Insert` accepts 0..Count. An index outside that range raises an exception, which
        /// is logged and rethrown as `RfcInvalidParameterException`. On success the cursor moves to
        /// the inserted row.
        /// </summary>
        public void Insert(IRfcStructure row, Int32 index)
        {
            if (row == null)
            {
                throw new RfcInvalidParameterException("Cannot insert null into table " + metadata.Name);
            }
            CheckRowAssignmentCompatible(row.Metadata);
            try
            {
                rows.Insert(index, row);
                ModifyCurrentIndex(index);
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                throw new RfcInvalidParameterException("Cannot insert row into table " + metadata.Name
                                                       + " at index " + Convert.ToString(index), e);
            }
        }

        /// <summary>
        /// Adds `count` empty rows and puts the cursor on the first new one. For example, with 5
        /// rows `Append(3)` adds rows 5..7 and sets the cursor to 5. A `count` of 0 or less does
        /// nothing.
        /// </summary>
        public void Append(Int32 count)
        {
            if (count > 0)
            {
                Int32 lastRow = rows.Count;
                for (Int32 i = 0; i < count; i++)
                {
                    rows.Add(new RfcStructure(Metadata.LineType));
                }
                ModifyCurrentIndex(lastRow);
            }
        }

        /// <summary>
        /// Adds one empty row and makes it current. Deserialization uses this to create each
        /// received row.
        /// </summary>
        public void Append()
        {
            rows.Add(new RfcStructure(Metadata.LineType));
            ModifyCurrentIndex(rows.Count - 1);
        }

        /// <summary>
        /// Inserts empty rows before the current row, or at 0 when the table is empty, and leaves
        /// the cursor on the first inserted row. For example, with the cursor at 2, `Insert(2)`
        /// creates rows 2 and 3, the old row 2 becomes row 4, and the cursor stays at 2.
        /// </summary>
        public void Insert(Int32 count)
        {
            if (count > 0)
            {
                Int32 row = (currentIndex < 0) ? 0 : currentIndex;

                for (Int32 i = 0; i < count; i++)
                {
                    rows.Insert(row, new RfcStructure(Metadata.LineType));
                }
                ModifyCurrentIndex(row);
            }
        }

        /// <summary>
        /// A `count` of 0 or less inserts nothing and leaves the cursor alone. An index outside
        /// 0..Count fails on the first insert and is wrapped.
        /// </summary>
        public void Insert(Int32 count, Int32 index)
        {
            try
            {
                for (Int32 i = 0; i < count; i++)
                {
                    rows.Insert(index, new RfcStructure(Metadata.LineType));
                }
                if (count > 0)
                {
                    ModifyCurrentIndex(index);
                }
            }
            catch (Exception e)
            {
                RfcTrace.LogError(e);
                throw new RfcInvalidParameterException("Cannot insert row into table " + metadata.Name
                                                       + " at index " + Convert.ToString(index), e);
            }
        }

        /// <summary>
        /// One empty row before the cursor.
        /// </summary>
        public void Insert()
        {
            Insert(1);
        }

        /// <summary>
        /// Also sets the base values to null through `ModifyCurrentIndex(-1)`.
        /// </summary>
        public void Clear()
        {
            rows.Clear();
            ModifyCurrentIndex(-1);
        }

        /// <summary>
        /// The cursor keeps its index, so it moves to the following row, or back to the new last
        /// row. For example, 3 rows with the cursor at 2 leave 2 rows with the cursor at 1;
        /// deleting the only row leaves -1.
        /// </summary>
        public void Delete()
        {
            if (currentIndex < 0)
            {
                throw new RfcInvalidStateException("Cannot delete current row from table " + metadata.Name + ": table is empty");
            }
            rows.RemoveAt(currentIndex);
            if (currentIndex >= rows.Count)
            {
                ModifyCurrentIndex(rows.Count - 1);
            }
            else
            {
                // Rebinding is needed because the same index now refers to a different row object.
                base.ElementValues = ((RfcStructure)rows[currentIndex]).ElementValues;
            }
        }

        /// <summary>
        /// An empty table is detected through a cursor of -1 and is checked before the upper bound.
        /// </summary>
        public void Delete(Int32 index)
        {
            if (index < 0)
            {
                throw new RfcInvalidParameterException("row index must not be negative: " + Convert.ToString(index));
            }
            if (currentIndex < 0)
            {
                throw new RfcInvalidParameterException("cannot delete row " + Convert.ToString(index) + " from table " + metadata.Name + ":  table is empty");
            }
            if (index >= rows.Count)
            {
                throw new RfcInvalidParameterException("cannot delete row " + Convert.ToString(index) + " from table " + metadata.Name + ":  out of range 0.." + Convert.ToString(rows.Count - 1));
            }

            rows.RemoveAt(index);
            // Removing a row at or before the cursor keeps the cursor's number, not its row. For
            // example, rows A B C D with the cursor on C (2): `Delete(0)` leaves B C D with the
            // cursor at 2, now on D. Deleting after the cursor leaves it untouched.
            if (index <= currentIndex)
            {
                if (currentIndex >= rows.Count)
                {
                    ModifyCurrentIndex(rows.Count - 1);
                }
                else
                {
                    base.ElementValues = ((RfcStructure)rows[currentIndex]).ElementValues;
                }
            }
        }

        /// <summary>
        /// Compatibility means `IsEquivalentTo`, not identity. The error names both origin
        /// repositories.
        /// </summary>
        private void CheckRowAssignmentCompatible(RfcStructureMetadata lineType)
        {
            if (!Metadata.LineType.IsEquivalentTo(lineType))
            {
                throw new RfcInvalidParameterException(string.Format("Cannot append row(s) of type {0} (from {1} repository) to table with line type {2} (from {3} repository)",
                    lineType.GetDescription(), lineType.OriginRepositoryName, Metadata.LineType.GetDescription(), Metadata.LineType.OriginRepositoryName));
            }
        }

        public override IRfcDataContainer Clone()
        {
            return new RfcTable(this);
        }

        /// <summary>
        /// Looks up the line type's field at `index`. Any failure, such as an out-of-range index,
        /// is wrapped with the table description.
        /// </summary>
        internal override IRfcTypeMetadata TypeMetadataAt(Int32 index)
        {
            try
            {
                return Metadata.LineType[index].TypeMetadata;
            }
            catch (Exception ex)
            {
                throw new RfcInvalidParameterException("Access of field's type metadata via " +
                    "index=" + Convert.ToString(index) + " (" + metadata.GetDescription() + ") failed", ex);
            }
        }

        /// <summary>
        /// Only the setter is overridden, and it throws. Code in this class rebinds through
        /// `base.ElementValues` instead.
        /// </summary>
        internal override Object[] ElementValues
        {
            set
            {
                throw new InvalidOperationException("element values of a table must not be modified externally");
            }
        }

        public IRfcTableView DefaultView
        {
            get
            {
                if (defaultView == null)
                {
                    defaultView = new RfcTableView(this);
                }
                return defaultView;
            }
        }

        public override String ToString()
        {
            // Shows `CurrentIndex` as -1 for an empty table.
            return string.Format("TABLE {0} [STRUCTURE {1}] at row {2} of {3}", metadata.Name, Metadata.LineType.Name, CurrentIndex, RowCount);
        }

        internal override String ToShortString()
        {
            return string.Format("TABLE {0} [STRUCTURE {1}]", metadata.Name, Metadata.LineType.Name);
        }

        /// <summary>
        /// Each row is traced with the prefix extended by its index: prefix "T" gives "T[0]",
        /// "T[1]" and so on. An empty table writes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IRfcType.WriteTrace(StreamWriter writer, String prefix)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append(prefix);
            buffer.Append('[');

            Int32 origIndexLength = buffer.Length;
            for (Int32 i = 0; i < RowCount; i++)
            {
                buffer.Append(i);
                buffer.Append(']');
                ((IRfcType)this[i]).WriteTrace(writer, buffer.ToString());
                // Trims the buffer back to "prefix[" so the next index replaces the previous one.
                buffer.Remove(origIndexLength, buffer.Length - origIndexLength);
            }
        }

        internal unsafe void RfcSerialize(RfcConnection conn)
        {
            // With delta support and at least one row, the table is registered under a
            // delta-manager ID and marked `REQUEST`, so later `MergeDelta` calls take effect.
            if ((RowCount > 0) && conn.ShouldUseDelta)
            {
                conn.WriteRfcInt(RFCID.DeltaRequest, conn.GetNextDMTableId(this));
                DeltaState = DELTA_STATE.REQUEST;
            }

            // The row length sent is the Unicode or non-Unicode line length, chosen by the
            // connection's code page.
            var rowLength = conn.control.pcs == NCo2_AbapCodePageConstants.UnicodePCS ? Metadata.LineType.UcLength : Metadata.LineType.NucLength;
			conn.WriteRfcTableInfo(RowCount, (ushort) rowLength);

            var size = RowCount * rowLength;
            // `&&` binds tighter than `||`, so `IsTQBG` forces compression whatever the size.
            // Otherwise compression needs both the protocol flag and a size above the threshold.
            if (conn.IsTQBG || (conn.control.protocol & NCo2_RfcProtocols.CompressSupport) != 0
                && size > COMPRESS_THRESHOLD)
            {
                compressor = new RfcCompressor(size, COMPRESS_ROW_SIZE, true);
                RfcCompressor.LZ_RC lzRetCode = RfcCompressor.LZ_RC.MORE_DATA;
                // Sized from the Unicode line length plus padding.
                rowBuffer = new Byte[Metadata.LineType.UcLength + BUFFER_PADDING];
                unsafe
                {
                    fixed (Byte* bufferPtr = &rowBuffer[0])
                    {
                        // Stops early once `Compress` returns anything other than `MORE_DATA`.
                        for (Int32 i = 0; i < RowCount && RfcCompressor.LZ_RC.MORE_DATA == lzRetCode; i++)
                        {
                            ((RfcStructure)this[i]).RfcSerialize(conn, true, rowBuffer);
                            lzRetCode = compressor.Compress(bufferPtr, (Int32)rowLength);
                        }
                        // done here because of 'unsafe' constraint
                        foreach (Byte[] compressedRowBlock in compressor.CompressedData)
                        {
                            conn.WriteRfcData(RFCID.TableCompressedBlock, compressedRowBlock, compressedRowBlock.Length);
                        }
                        if (compressor.CompressedData.Count > 0)
                        {
                            conn.WriteRfcData(RFCID.TableCompressedBlockEnd, (byte[])null, 0);
                        }
                    }
                }
                // Clearing the field matters because `RfcDeserialize` treats a non-null compressor
                // as a receive stream in progress.
                compressor.Dispose();
                compressor = null;
            }
            else
            {
                // Uncompressed path: each row writes itself directly; the null argument means no
                // shared buffer.
                for (Int32 i = 0; i < RowCount; i++)
                {
                    ((RfcStructure)this[i]).RfcSerialize(conn, true, null);
                }
            }
        }

        /// <summary>
        /// `srcLength` is the byte count of this row or block on the wire, and `rowLength` is the
        /// full row length. Compressed blocks of one table arrive over successive calls.
        /// </summary>
        internal unsafe void RfcDeserialize(RfcConnection conn, Int32 srcLength, Int32 rowLength, Int32 usedLength, TableCompression compression)
        {
            // Zero-length items are skipped before any buffer is touched, which also keeps
            // `srcLength - 1` below valid.
            if (srcLength == 0)
            {
                RfcTrace.LogInfo("Skipping deserialization of a table row or compressed table block with size = 0");
                return;
            }
            if (compression == TableCompression.LZCompression)
            {
                Int32 bufferLength = DECOMPRESS_BUFFER_SIZE;
                // fresh result table: must initialize TOS and reset state
                if (Count == 0)
                {
                    lzEndOfStream = false;
                }

                // Start of a new stream: ensure the output buffer, create the row stream and begin
                // counting blocks at 1.
                if (compressor == null && !lzEndOfStream)
                {
                    if (rowBuffer == null || rowBuffer.Length < DECOMPRESS_BUFFER_SIZE + BUFFER_PADDING)
                    {
                        rowBuffer = new Byte[DECOMPRESS_BUFFER_SIZE + BUFFER_PADDING];
                    }
                    tos = new TableOutputStream(conn, this, rowLength, usedLength);
                    lzBlockCount = 1;
                }
                else
                {
                    lzBlockCount++;
                }

                // Bit 8 of the connection trace flags enables these detailed traces.
                if ((conn.control.trace & 8u) != 0)
                {
                    RfcTrace.WriteText("Deserializing compressed table {0}: block {1} with block size = {2}", string.IsNullOrEmpty(metadata.Name) ? "<anonymous>" : metadata.Name, lzBlockCount, srcLength);
                }

                RfcCompressor.LZ_RC lzRetCode = RfcCompressor.LZ_RC.COMPRESSED_TOSMALL;
                try
                {
                    // The block is read in full even when it will be discarded, so the connection
                    // stays positioned at the next item.
                    Byte[] srcBuffer = new Byte[srcLength + BUFFER_PADDING];
                    conn.ReadRfcData(srcBuffer, srcLength, true);

                    // check for ENDOFSTREAM flag set (if a block was received after the flag was set re-initialize)
                    if (lzEndOfStream)
                    {
                        DisposeRfcCompressor();
                        // Note: This can only happen if rfc library or backend send invalid data
                        if ((conn.control.trace & 8u) != 0)
                        {
                            RfcTrace.WriteText("Ignoring invalid LZ-compressed data block");
                        }
                        return;
                    }
                    if (compressor == null)
                    {
                        compressor = new RfcCompressor(0, 0, false);
                    }

                    fixed (Byte* srcBufferPtr = &srcBuffer[0], dstBufferPtr = &rowBuffer[0])
                    {
                        // `bufferLength` goes in as capacity and comes out as bytes produced.
                        // `COMPRESSED_TOSMALL` means the output chunk filled up with more pending,
                        // so each full chunk goes to `tos` and decompression continues with a null
                        // source to drain it.
                        lzRetCode = compressor.Decompress(srcBufferPtr, srcLength, dstBufferPtr, ref bufferLength);
                        while (lzRetCode == RfcCompressor.LZ_RC.COMPRESSED_TOSMALL)
                        {
                            if (bufferLength > 0)
                            {
                                tos.Write(rowBuffer, 0, bufferLength);
                            }
                            bufferLength = DECOMPRESS_BUFFER_SIZE;
                            lzRetCode = compressor.Decompress(null, 0, dstBufferPtr, ref bufferLength);
                        }

                        // `PROC_FAILED` ends the stream: the last chunk is written and `tos` is
                        // flushed so the final rows are built, then the buffer and compressor are
                        // released. Other return codes leave the compressor and `tos` in place, so
                        // the next block continues the same stream.
                        if (lzRetCode == RfcCompressor.LZ_RC.PROC_FAILED)
                        {
                            lzEndOfStream = true;
                            if (bufferLength > 0)
                            {
                                tos.Write(rowBuffer, 0, bufferLength);
                            } 
                            tos.Flush();
                            if ((conn.control.trace & 8u) != 0)
                            {
                                RfcTrace.WriteText("Compressed table {0} deserialized: Row Count = {1}, Line Length = {2}", string.IsNullOrEmpty(metadata.Name) ? "<anonymous>" : metadata.Name, RowCount, Metadata.LineType.UcLength);
                            }
                            rowBuffer = null;
                            DisposeRfcCompressor();
                        }
                    }
                }
                catch (Exception e)
                {
                    // On any error the compressor is released before rethrowing, so a later call
                    // starts a new stream.
                    RfcTrace.LogError(e);
                    DisposeRfcCompressor();
                    throw;
                }
            }
            else // processing an uncompressed table, with or without simulated compression
            {
                if (srcLength < 0)
                {
                    throw new RfcInvalidParameterException("Invalid table row length " + Convert.ToString(srcLength) + " for table " + metadata.Name);
                }
                // The buffer must hold both the received bytes and a full row, since simple
                // compression pads up to `rowLength`.
                Int32 requiredLength = Math.Max(rowLength, srcLength);
                if (rowBuffer == null || rowBuffer.Length < requiredLength)
                {
                    rowBuffer = new Byte[requiredLength];
                }

                conn.ReadRfcData(rowBuffer, srcLength, true);

                // A shortened row is padded by repeating its last byte. For example, with
                // `srcLength` 10 and `rowLength` 16, bytes 10..15 copy byte 9, and the row is then
                // read as 16 bytes.
                if (compression == TableCompression.SimpleCompression && srcLength < rowLength)
                {
                    Byte repChar = rowBuffer[srcLength - 1];
                    for (Int32 i = srcLength; i < rowLength; i++)
                    {
                        rowBuffer[i] = repChar;
                    }
                    srcLength = rowLength;
                }

                // Each uncompressed item becomes a new row, which is current and then filled from
                // the buffer.
                Append();
                ((RfcStructure)CurrentRow).RfcDeserialize(conn, srcLength, rowBuffer);
            }
        }

        internal void DisposeRfcCompressor()
        {
            if (compressor != null)
            {
                compressor.Dispose();
                compressor = null;
            }
            lzBlockCount = 0;
        }

        /// <summary>
        /// Applies one delta-manager operation. `delta.line` is 1-based, and nothing happens unless
        /// the table is in `REQUEST` or `CONFIRM` state.
        /// </summary>
        internal void MergeDelta(RfcConnection conn, DELTA_LOG delta, byte[] data, Int32 length)
        {
            if (DeltaState != DELTA_STATE.REQUEST && DeltaState != DELTA_STATE.CONFIRM)
                return;

            DELTA_OPCODE opcode = (DELTA_OPCODE)delta.opcode;

        	switch(opcode)
            {
                case DELTA_OPCODE.DELETE:
                    if (RowCount >= delta.line)
                        Delete(delta.line - 1);
                    break;

                // Operations carrying data are ignored when the data is missing or empty.
                case DELTA_OPCODE.APPEND:
                    if (data != null && length != 0)
                    { // some security checks: protect from corrupted data and let library continue unchanged
                        Append();
                        ((RfcStructure)CurrentRow).RfcDeserialize(conn, length, data);
                    }
                    break;

                case DELTA_OPCODE.INSERT:
                    if (data != null && length != 0)
                    { // some security checks: protect from corrupted data and let library continue unchanged
                        if (RowCount >= delta.line)
                        {
                            Insert(1, delta.line - 1);
                            (rows[delta.line - 1] as RfcStructure).RfcDeserialize(conn, length, data);
                        }
                        else
                        {
                            Append();
                            ((RfcStructure)CurrentRow).RfcDeserialize(conn, length, data);
                        }
                    }
                    break;

                // Overwrites an existing row in place. Lines beyond the row count are ignored.
                case DELTA_OPCODE.UPDATE:
                case DELTA_OPCODE.CORRECTION:
                    if (data != null && length != 0 && RowCount >= delta.line)
                    { // some security checks: protect from corrupted data and let library continue unchanged
                        (rows[delta.line - 1] as RfcStructure).RfcDeserialize(conn, length, data);
                    }
                    break;

                // Both empty the table and clear the cursor.
                case DELTA_OPCODE.FREE:
                case DELTA_OPCODE.REBUILD:
                    Clear();
                    break;

                default:
                    // Any other opcode is an error that reports the operation name and table ID.
                    throw new RfcInvalidStateException(string.Format("Unexpected delta manager operation {0} with table Id {1}",
                                                                   Enum.GetName(typeof(DELTA_OPCODE), opcode), delta.objectId));
            }
        }

        /// <summary>
        /// Returns one flag per flat column, walked in `FieldPath` order. A flag is true when every
        /// row holds an initial value in that column, so an empty table yields all true.
        /// </summary>
        internal Boolean[] GetFlatColumnsInitialStatus() 
        { 
            var res = new Boolean[CbRfcUtils.FlatStructureColumnCount(Metadata.LineType)];
            var fp = new CbRfcUtils.FieldPath(Metadata.LineType);
            Int32 fpIx = 0;
            do 
            {
                int elementIx = fp.GetElementIndex();
                // Assume initial, then flip to false at the first row with a non-initial value and
                // stop scanning that column.
                res[fpIx++] = true; 
                for (int i = 0; i < rows.Count; i++) 
                { 
                    if (!fp.IsElementValueInitial(rows[i], elementIx))
                    { 
                        res[fpIx - 1] = false; 
                        break;
                    }
                }
            } 
            while (fp.Next());
            return res;
        }

    }

    /// <summary>
    /// Typed enumerator over table rows. `Dispose` has nothing to release.
    /// </summary>
    internal class RfcLineEnumerator : RfcContainerEnumerator, IEnumerator<IRfcStructure>
    {
        internal RfcLineEnumerator(IRfcTable table)
            : base(table)
        {
        }

        public new IRfcStructure Current
        {
            get
            {
                // Narrows the base enumerator's current item to a row structure.
                return (IRfcStructure)base.Current;
            }
        }

        public void Dispose()
        {
        }
    }
}
