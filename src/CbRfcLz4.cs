using System;
using System.Runtime.InteropServices;
using K4os.Compression.LZ4;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Collects up to LZ4_RAW_BUFFER_SIZE raw bytes and compresses them as one LZ4 block.
	/// </summary>
	internal class CbRfcLz4Compressor : IDisposable
	{
		internal const int LZ4_RAW_BUFFER_SIZE = 65536;
		// same as LZ4Codec.MaximumOutputSize (LZ4_RAW_BUFFER_SIZE)
		internal const int LZ4_COMP_BUFFER_SIZE = LZ4_RAW_BUFFER_SIZE + LZ4_RAW_BUFFER_SIZE / 255 + 16;

		byte [] rawData = new byte [LZ4_RAW_BUFFER_SIZE];
		int rawLength;

		/// <summary>
		/// Takes as many bytes as fit into the raw buffer; length returns the count not taken.
		/// </summary>
		internal unsafe void writeData (byte* data, int* length)
		{
			int count = Math.Min (*length, LZ4_RAW_BUFFER_SIZE - rawLength);
			if (count > 0) {
				Marshal.Copy ((IntPtr) data, rawData, rawLength, count);
				rawLength += count;
			}
			*length -= count;
		}

		/// <summary>
		/// Compresses the collected bytes into target, which holds LZ4_COMP_BUFFER_SIZE bytes,
		/// and empties the raw buffer. Both lengths are 0 when nothing was collected.
		/// </summary>
		internal unsafe void compressionResult (byte* target, uint* rawLength, uint* compressedLength)
		{
			*rawLength = 0;
			*compressedLength = 0;
			if (this.rawLength == 0)
				return;

			int length;
			fixed (byte* source = rawData)
				length = LZ4Codec.Encode (source, this.rawLength, target, LZ4_COMP_BUFFER_SIZE);
			if (length < 0)
				throw new RfcSerializationException (String.Format ("LZ4 compression of {0} bytes failed", this.rawLength));

			*rawLength = (uint) this.rawLength;
			*compressedLength = (uint) length;
			this.rawLength = 0;
		}

		public void Dispose ()
		{
			rawData = null;
		}
	}

	/// <summary>
	/// Reads the blocks written by CbRfcLz4Compression (raw length, compressed length, LZ4 data)
	/// from the input stream and hands out their decompressed bytes.
	/// </summary>
	internal class CbRfcLz4Decompressor
	{
		readonly CbRfcInputStream input;
		readonly bool bigEndian;
		readonly byte [] header = new byte [8];
		bool headerRead;
		int blockRawLength;
		int blockCompressedLength;
		byte [] compressedData = new byte [0];
		byte [] rawData = new byte [0];
		int rawLength;
		int rawPos;

		internal CbRfcLz4Decompressor (CbRfcInputStream input, bool bigEndian)
		{
			this.input = input;
			this.bigEndian = bigEndian;
		}

		/// <summary>
		/// Returns the number of bytes written to target, fewer than count when the input holds
		/// no further complete block.
		/// </summary>
		internal unsafe int readData (byte* target, int count)
		{
			int total = 0;
			while (total < count) {
				if (rawPos == rawLength && !NextBlock ())
					break;
				int n = Math.Min (count - total, rawLength - rawPos);
				Marshal.Copy (rawData, rawPos, (IntPtr) (target + total), n);
				rawPos += n;
				total += n;
			}
			return total;
		}

		unsafe bool NextBlock ()
		{
			if (!headerRead) {
				if (!input.BytesAvailable (header.Length))
					return false;
				input.Read (header, 0, header.Length);
				uint raw = ToUInt32 (0);
				uint compressed = ToUInt32 (4);
				if (raw > int.MaxValue || compressed > LZ4Codec.MaximumOutputSize ((int) raw))
					throw new RfcSerializationException (String.Format ("invalid LZ4 block header: raw length {0}, compressed length {1}", raw, compressed));
				blockRawLength = (int) raw;
				blockCompressedLength = (int) compressed;
				headerRead = true;
			}
			if (!input.BytesAvailable (blockCompressedLength))
				return false;
			if (compressedData.Length < blockCompressedLength)
				compressedData = new byte [blockCompressedLength];
			if (rawData.Length < blockRawLength)
				rawData = new byte [blockRawLength];
			input.Read (compressedData, 0, blockCompressedLength);
			headerRead = false;

			int length;
			fixed (byte* source = compressedData, target = rawData)
				length = LZ4Codec.Decode (source, blockCompressedLength, target, blockRawLength);
			if (length != blockRawLength)
				throw new RfcSerializationException (String.Format ("corrupt LZ4 block: {0} of {1} bytes decompressed from {2} bytes", length, blockRawLength, blockCompressedLength));

			rawLength = length;
			rawPos = 0;
			return true;
		}

		uint ToUInt32 (int offset)
		{
			return bigEndian
				? (uint) (header [offset] << 24 | header [offset + 1] << 16 | header [offset + 2] << 8 | header [offset + 3])
				: (uint) (header [offset + 3] << 24 | header [offset + 2] << 16 | header [offset + 1] << 8 | header [offset]);
		}
	}
}
