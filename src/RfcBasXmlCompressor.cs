namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Compresses basXML output through an RfcCompressor and sends each finished block as one
    /// compressed basXML segment.
    /// </summary>
    internal class RfcBasXmlCompressor
    {
        private readonly RfcConnection connection;
        private readonly RfcCompressor compressor;

        internal RfcBasXmlCompressor(RfcConnection connection)
        {
            this.connection = connection;
            this.compressor = new RfcCompressor(int.MaxValue, BasXMLOutputStream.BAS_XML_BUFFER_CAPACITY, true);
        }

        internal unsafe void Write(byte[] buffer, int offset, int length)
        {
            if (length <= 0)
            {
                return;
            }
            fixed (byte* data = buffer)
            {
                compressor.Compress(data + offset, length);
            }
            WriteSegments();
        }

        internal void Close()
        {
            compressor.Finish();
            WriteSegments();
            compressor.Dispose();
        }

        private void WriteSegments()
        {
            foreach (byte[] segment in compressor.CompressedData)
            {
                connection.WriteRfcData(RFCID.BasXmlSegmentCompr, segment, segment.Length);
            }
            compressor.CompressedData.Clear();
        }
    }

    /// <summary>
    /// Decompresses the compressed basXML segments that AddInput hands over, one at a time.
    /// </summary>
    internal class RfcBasXmlDecompressor
    {
        private readonly RfcCompressor decompressor = new RfcCompressor(0, 0, false);
        private byte[] pendingInput;
        private bool endOfStream;

        internal void AddInput(byte[] data)
        {
            pendingInput = data;
        }

        /// <summary>
        /// Returns the number of bytes decompressed, 0 when more input is needed or the end
        /// was reached.
        /// </summary>
        internal unsafe int Read(byte[] buffer, int offset, int count)
        {
            // Input after the end of the stream goes on to the decompressor, which rejects it.
            if (count <= 0 || endOfStream && pendingInput == null)
            {
                return 0;
            }
            byte[] data = pendingInput;
            pendingInput = null;
            RfcCompressor.LZ_RC rc;
            fixed (byte* input = data, output = buffer)
            {
                rc = decompressor.Decompress(input, input == null ? 0 : data.Length, output + offset, ref count);
            }
            endOfStream = rc == RfcCompressor.LZ_RC.PROC_FAILED;
            return count;
        }

        internal void Close()
        {
            decompressor.Dispose();
            if (!endOfStream)
            {
                throw new RfcSerializationException("compressed basXML data incomplete", RfcSerializationException.RfcComponent.UNKNOWN);
            }
        }
    }
}
