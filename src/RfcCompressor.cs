using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Compresses a byte stream into blocks of at most rowSize bytes, or decompresses such blocks.
    /// The data is one GZip stream (deflate with CRC-32 and length check) cut into pieces; each
    /// block starts with an 8-byte header of two Int32 little-endian: the payload length, with the
    /// high bit set in the last block, and the total raw length in the last block (-1 in the
    /// others). A block that is cut short, arrives after the last one, or holds corrupt data
    /// gives an RfcSerializationException.
    /// </summary>
    internal class RfcCompressor : IDisposable
    {
        internal enum LZ_RC
        {
            /// <summary>Compression: more input is accepted. Decompression: the input is used up, no output is pending.</summary>
            MORE_DATA,
            /// <summary>Decompression: output was written; call again with no new input.</summary>
            COMPRESSED_TOSMALL,
            /// <summary>Decompression: the end of the stream was reached. Compression: no more input is accepted.</summary>
            PROC_FAILED,
            /// <summary>Compression: the announced size was taken and all blocks are complete.</summary>
            END_OF_STREAM
        }

        private const int BLOCK_HEADER_SIZE = 8;
        private const int LAST_BLOCK = int.MinValue;

        private readonly int size;
        private readonly int blockPayload;
        private readonly List<byte[]> compressedData = new List<byte[]>();
        private MemoryStream output;
        private GZipStream deflater;
        private CbRfcInputStream input;
        private GZipStream inflater;
        private byte[] buffer;
        private int rawLength;
        private int expectedRawLength;
        private bool lastBlock;

        internal RfcCompressor(int size, int rowSize, bool compress)
        {
            if (compress)
            {
                this.size = size;
                blockPayload = rowSize - BLOCK_HEADER_SIZE;
                output = new MemoryStream();
                deflater = new GZipStream(output, CompressionMode.Compress, true);
            }
            else
            {
                input = new CbRfcInputStream();
                inflater = new GZipStream(input, CompressionMode.Decompress, true);
            }
        }

        /// <summary>
        /// The blocks completed so far; all of them once the announced size was taken or
        /// Finish was called.
        /// </summary>
        internal List<byte[]> CompressedData
        {
            get
            {
                return compressedData;
            }
        }

        internal unsafe LZ_RC Compress(byte* data, int length)
        {
            if (deflater == null)
            {
                return LZ_RC.PROC_FAILED;
            }
            if (buffer == null || buffer.Length < length)
            {
                buffer = new byte[length];
            }
            Marshal.Copy((IntPtr)data, buffer, 0, length);
            deflater.Write(buffer, 0, length);
            rawLength += length;
            if (rawLength >= size)
            {
                Finish();
                return LZ_RC.END_OF_STREAM;
            }
            CutBlocks(false);
            return LZ_RC.MORE_DATA;
        }

        /// <summary>
        /// Ends the compressed stream; the remaining data goes into the last block.
        /// </summary>
        internal void Finish()
        {
            if (deflater != null)
            {
                deflater.Dispose();
                deflater = null;
                CutBlocks(true);
            }
        }

        private void CutBlocks(bool last)
        {
            byte[] data = output.GetBuffer();
            int length = (int)output.Length;
            int offset = 0;
            while (length - offset > blockPayload)
            {
                AddBlock(data, offset, blockPayload, false);
                offset += blockPayload;
            }
            if (last)
            {
                AddBlock(data, offset, length - offset, true);
                offset = length;
            }
            if (offset > 0)
            {
                Buffer.BlockCopy(data, offset, data, 0, length - offset);
                output.SetLength(length - offset);
            }
        }

        private void AddBlock(byte[] data, int offset, int length, bool last)
        {
            byte[] block = new byte[BLOCK_HEADER_SIZE + length];
            WriteInt32(block, 0, last ? length | LAST_BLOCK : length);
            WriteInt32(block, 4, last ? rawLength : -1);
            Buffer.BlockCopy(data, offset, block, BLOCK_HEADER_SIZE, length);
            compressedData.Add(block);
        }

        /// <summary>
        /// Takes one block (or null to continue with the pending input) and writes up to
        /// outLength decompressed bytes; outLength returns the count written.
        /// </summary>
        internal unsafe LZ_RC Decompress(byte* data, int length, byte* outData, ref int outLength)
        {
            if (data != null)
            {
                if (lastBlock || length < BLOCK_HEADER_SIZE)
                {
                    throw new RfcSerializationException("Invalid compressed block of " + length + " bytes", RfcSerializationException.RfcComponent.RFC);
                }
                int header = ReadInt32(data);
                if ((header & int.MaxValue) != length - BLOCK_HEADER_SIZE)
                {
                    throw new RfcSerializationException("Compressed block cut short: " + length + " bytes received, " + ((header & int.MaxValue) + BLOCK_HEADER_SIZE) + " expected", RfcSerializationException.RfcComponent.RFC);
                }
                lastBlock = header < 0;
                expectedRawLength = ReadInt32(data + 4);
                byte[] block = new byte[length - BLOCK_HEADER_SIZE];
                Marshal.Copy((IntPtr)(data + BLOCK_HEADER_SIZE), block, 0, block.Length);
                input.Write(block, 0, block.Length);
            }

            int requested = outLength;
            int count = 0;
            if (buffer == null || buffer.Length < requested)
            {
                buffer = new byte[requested];
            }
            try
            {
                int n;
                while (count < requested && (n = inflater.Read(buffer, count, requested - count)) > 0)
                {
                    count += n;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                throw new RfcSerializationException("Corrupt compressed data: " + e.Message, RfcSerializationException.RfcComponent.RFC, e);
            }
            if (count > 0)
            {
                Marshal.Copy(buffer, 0, (IntPtr)outData, count);
            }
            rawLength += count;
            outLength = count;

            if (count == requested || (count > 0 && !lastBlock))
            {
                return LZ_RC.COMPRESSED_TOSMALL;
            }
            if (!lastBlock)
            {
                return LZ_RC.MORE_DATA;
            }
            if (rawLength != expectedRawLength)
            {
                throw new RfcSerializationException("Compressed data incomplete: " + rawLength + " bytes decompressed, " + expectedRawLength + " expected", RfcSerializationException.RfcComponent.RFC);
            }
            return LZ_RC.PROC_FAILED;
        }

        private static void WriteInt32(byte[] b, int offset, int value)
        {
            b[offset] = (byte)value;
            b[offset + 1] = (byte)(value >> 8);
            b[offset + 2] = (byte)(value >> 16);
            b[offset + 3] = (byte)(value >> 24);
        }

        private static unsafe int ReadInt32(byte* b)
        {
            return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
        }

        public void Dispose()
        {
            if (deflater != null)
            {
                deflater.Dispose();
                deflater = null;
            }
            if (inflater != null)
            {
                inflater.Dispose();
                inflater = null;
            }
            output = null;
            input = null;
            buffer = null;
        }
    }
}
