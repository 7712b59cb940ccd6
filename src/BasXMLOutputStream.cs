/*
 * Buffers an encoded byte stream in an 8192-byte array and sends it over an RfcConnection in
 * chunks, either raw or through an RfcBasXmlCompressor. Callers write single bytes, byte arrays or
 * variable-length integers, and a write that would overrun the buffer triggers Flush first. The
 * first Flush also sends a two-byte header whose second byte says whether a compressor exists at
 * that moment. Close must be the last call: it flushes, closes any compressor and sends an empty
 * end record.
 */
using System;


namespace SAP.Middleware.Connector
{
    class BasXMLOutputStream
    {
        private readonly RfcConnection connection;

        /// <summary>
        /// Created lazily by Flush; while null, buffered data goes out as raw BasXmlTrunk records.
        /// </summary>
        private RfcBasXmlCompressor compressor;

        internal const int BAS_XML_BUFFER_CAPACITY = 8192;
        private readonly byte[] buffer;
        /// <summary>
        /// Number of bytes currently held in buffer, from 0 to BAS_XML_BUFFER_CAPACITY.
        /// </summary>
        private int pos;

        /// <summary>
        /// Counts payload bytes accepted by the Write methods, not header, record framing or
        /// compressed sizes.
        /// </summary>
        private long bytesSent;
        private bool headerSent;
        private readonly bool isStreamForClassException;
        /// <summary>
        /// Passed to every Flush caused by a full buffer, so compression starts at the first such
        /// flush. Close passes false, so a stream that never fills the buffer goes out
        /// uncompressed.
        /// </summary>
        private readonly bool startCompression;

        internal BasXMLOutputStream(RfcConnection connection, bool forClassException, bool compressionAllowed)
        {
            if (connection == null)
            {
                throw new RfcInvalidParameterException("connection for BasXMLOutputStream must not be null");
            }
            buffer = new byte[BAS_XML_BUFFER_CAPACITY];
            this.connection = connection;
            isStreamForClassException = forClassException;
            startCompression = compressionAllowed;
        }

        internal long BytesSent
        {
            get
            {
                return bytesSent;
            }
        }

        internal void Write(byte b)
        {
            // The buffer is flushed only once it is completely full, so single bytes fill all 8192
            // slots before a chunk is sent.
            if (pos >= BAS_XML_BUFFER_CAPACITY)
            {
                Flush(startCompression);
            }
            buffer[pos++] = b;
            bytesSent++;
        }

        internal void Write(byte[] ba)
        {
            if (ba == null)
            {
                return;
            }
            Write(ba, ba.Length);
        }

        internal void Write(byte[] ba, int len)
        {
            // Arrays larger than the buffer bypass it: pending bytes are flushed first to keep the
            // order, then the array is sent as one record or fed to the compressor. len is assumed
            // not to exceed ba.Length.
            if (len > BAS_XML_BUFFER_CAPACITY)
            {
                Flush(startCompression);
                if (compressor == null)
                {
                    connection.WriteRfcData(RFCID.BasXmlTrunk, ba, len);
                }
                else
                {
                    compressor.Write(ba, 0, len);
                }
            }
            else
            {
                // A fitting array is never split across chunks: the buffer is flushed first if the
                // array would not fit in the space left.
                if (pos + len > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                Buffer.BlockCopy(ba, 0, buffer, pos, len);
                pos += len;
            }
            bytesSent += len;
        }

        /// <summary>
        /// Encodes a length in a UTF-8-like form: below 128 it is one byte; otherwise a lead byte
        /// whose top bits give the byte count, followed by 10xxxxxx bytes carrying 6 bits each.
        /// Example: 200 gives 0xC0|(200&gt;&gt;6=3)=0xC3, then 0x80|(200&amp;63=8)=0x88. A negative
        /// value reaches Convert.ToByte, which throws OverflowException.
        /// </summary>
        internal void Write(int dataLength)
        {
            if (dataLength < (1 << 7))
            {
                Write(Convert.ToByte(dataLength));
            }
            else if (dataLength < (1 << 11))
            {
                // Each multi-byte branch reserves room for the whole sequence so it is never split
                // across chunks, and it writes into buffer directly, which is why bytesSent is
                // updated here.
                if (pos + 2 > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                buffer[pos++] = (byte)((dataLength >> 6) | ((1 << 7) | (1 << 6)));
                buffer[pos++] = (byte)((dataLength & ((1 << 6) - 1)) | (1 << 7));
                bytesSent += 2;
            }
            else if (dataLength < (1 << 16))
            {
                if (pos + 3 > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                buffer[pos++] = (byte)((dataLength >> 12) | ((1 << 7) | (1 << 6) | (1 << 5)));
                buffer[pos++] = (byte)(((dataLength >> 6) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)((dataLength & ((1 << 6) - 1)) | (1 << 7));
                bytesSent += 3;
            }
            else if (dataLength < (1 << 21))
            {
                if (pos + 4 > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                buffer[pos++] = (byte)((dataLength >> 18) | ((1 << 7) | (1 << 6) | (1 << 5) | (1 << 4)));
                buffer[pos++] = (byte)(((dataLength >> 12) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 6) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)((dataLength & ((1 << 6) - 1)) | (1 << 7));
                bytesSent += 4;
            }
            else if (dataLength < (1 << 26))
            {
                if (pos + 5 > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                buffer[pos++] = (byte)((dataLength >> 24) | ((1 << 7) | (1 << 6) | (1 << 5) | (1 << 4) | (1 << 3)));
                buffer[pos++] = (byte)(((dataLength >> 18) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 12) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 6) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)((dataLength & ((1 << 6) - 1)) | (1 << 7));
                bytesSent += 5;
            }
            else
            {
                // Values from 2^26 up to int.MaxValue take six bytes; the lead byte carries only
                // bit 30, since dataLength >> 30 is 0 or 1.
                if (pos + 6 > BAS_XML_BUFFER_CAPACITY)
                {
                    Flush(startCompression);
                }
                buffer[pos++] = (byte)((dataLength >> 30) | ((1 << 7) | (1 << 6) | (1 << 5) | (1 << 4) | (1 << 3) | (1 << 2)));
                buffer[pos++] = (byte)(((dataLength >> 24) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 18) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 12) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)(((dataLength >> 6) & ((1 << 6) - 1)) | (1 << 7));
                buffer[pos++] = (byte)((dataLength & ((1 << 6) - 1)) | (1 << 7));
                bytesSent += 6;
            }
        }

        /// <summary>
        /// Creates the compressor before the header goes out, so the header's flag matches how the
        /// following data is sent. The header is sent once, under the class-exception or BasXmlInit
        /// record id.
        /// </summary>
        internal void Flush(bool initializeCompression)
        {
            if (initializeCompression && compressor == null)
            {
                compressor = new RfcBasXmlCompressor(connection);
            }
            if (!headerSent)
            {
                connection.WriteRfcData(isStreamForClassException ? RFCID.ClassException : RFCID.BasXmlInit, new byte[] { 1, (byte)(compressor == null ? 0 : 1) }, 2);
                headerSent = true;
            }

            if (pos > 0)
            {
                if (compressor != null)
                {
					compressor.Write(buffer, 0, pos);
				}
                else
                {
                    connection.WriteRfcData(RFCID.BasXmlTrunk, buffer, pos);
                }
                // Resetting pos after each send lets the same array be reused for the next chunk.
                pos = 0;
            }
        }

        /// <summary>
        /// Flush(false) makes sure the header and remaining bytes are sent even when nothing was
        /// ever flushed. The compressor is closed before the end record so its last output comes
        /// first.
        /// </summary>
        internal void Close()
        {
            Flush(false);
            if (compressor != null)
            {
                compressor.Close();
            }
            connection.WriteRfcData(isStreamForClassException ? RFCID.ClassExceptionEnd : RFCID.BasXmlFinit, (byte[])null, 0);
        }
    }
}
