namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Splits a byte stream into table rows of rowLength bytes, skipping delta trailing bytes of
    /// each remote row that are not used locally.
    /// </summary>
    internal class TableOutputStream
    {
        private readonly RfcTable outputTable;
        private readonly RfcConnection conn;
        private readonly byte[] rowBuffer;
        private int pos;
        private int remainingDelta;
        private readonly int rowLength;
        private readonly int delta;

        internal TableOutputStream(RfcConnection conn, RfcTable outputTable, int remoteLength, int usedLength)
        {
            // -1 or a value above the remote row length means the full remote row is used.
            if (usedLength == -1 || usedLength > remoteLength)
                usedLength = remoteLength;
            this.conn = conn;
            this.outputTable = outputTable;
            this.rowLength = usedLength;
            this.rowBuffer = new byte[usedLength];
            // Example: remote rows of 100 bytes with 80 used give delta 20, so 20 bytes are
            // dropped after each row.
            this.delta = remoteLength - usedLength;
            pos = 0;
            remainingDelta = 0;
        }

        public void Flush()
        {
            // A partial row is padded with zeros and appended; an empty buffer appends nothing.
            if (pos > 0)
            {
                for (int i = pos; i < rowBuffer.Length; i++)
                    rowBuffer[i] = 0;

                AppendRow();
            }
        }

        public void Write(byte[] value, int offset, int len)
        {
            if (value == null)
                return;

            // free space left in this row
            int rmnSpaceRow = rowLength - pos;
            // skip to the next row
            if (remainingDelta > 0)
            {
                if (len >= remainingDelta)
                {
                    offset += remainingDelta;
                    len -= remainingDelta;
                    remainingDelta = 0;
                }
                else
                {
                    remainingDelta -= len;
                    return;
                }
            }

            if (len > rmnSpaceRow)
            {
                // fill up the rest of the current row
                if (rmnSpaceRow > 0)
                {
                    System.Array.Copy(value, offset, rowBuffer, pos, rmnSpaceRow);
                    offset += rmnSpaceRow;
                    len -= rmnSpaceRow;

                    // skip delta but not more that the remaining space
                    if (len >= delta)
                    {
                        offset += delta;
                        len -= delta;
                    }
                    else
                    {
                        remainingDelta = delta - len;
                        len = 0;
                    }

                }
                // fill up final row, but make sure to keep remaining space
                AppendRow();
                pos = 0;
                // Strictly greater, so a chunk ending exactly on a row boundary leaves the last
                // row buffered rather than appended.
                while (len > rowLength)
                {
                    System.Array.Copy(value, offset, rowBuffer, 0, rowLength);
                    offset += rowLength;
                    len -= rowLength;
                    AppendRow();

                    // skip delta but not more that the the remaining space
                    if (len >= delta)
                    {
                        offset += delta;
                        len -= delta;
                    }
                    else
                    {
                        remainingDelta = delta - len;
                        len = 0;
                    }
                }
                if (len > 0)
                {
                    System.Array.Copy(value, offset, rowBuffer, 0, len);
                    pos = len;
                    // skip to the next row
                    if (pos == rowLength)
                        remainingDelta = delta;
                }
            }
            else
            {
                System.Array.Copy(value, offset, rowBuffer, pos, len);
                pos += len;
                // skip to the next row
                if (pos == rowLength)
                    remainingDelta = delta;
            }
        }

        /// <summary>
        /// Adds a row and fills it from the buffer; the buffer is reused for the next row
        /// afterwards.
        /// </summary>
        private void AppendRow()
        {
            outputTable.Append();
            ((RfcStructure)outputTable.CurrentRow).RfcDeserialize(conn, rowLength, rowBuffer);
        }

    }
}
