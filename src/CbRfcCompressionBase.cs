/*
 * Serializes integers, doubles, digit strings, byte strings and text into bytes and passes them to
 * a CbRfcOutputStream, either directly or through a compressor. The abstract base builds every
 * typed Append helper on two abstract primitives, Append(byte) and Append(byte[], int, int), so
 * each subclass only decides where raw bytes go: straight into the output stream, through a
 * DeflateStream, or through an LZ4 block compressor. CreateCompressor picks the subclass from the
 * connection's serialization mask. Each subclass constructor writes its marker bytes right after
 * the segment header. Close must come last so that pending compressed data and the final segment
 * reach the connection.
 */
using System;
using System.Text;
using System.IO.Compression;

namespace SAP.Middleware.Connector
{
	abstract class CbRfcCompressionBase
	{
		protected readonly CbRfcOutputStream cbRfcStreamOut;
		/// <summary>
		/// Counts uncompressed bytes given to Append, as opposed to BytesWritten, which counts
		/// bytes of whole segments sent on the connection.
		/// </summary>
		protected ulong bytesAppended;

		internal abstract void Append (byte [] buffer, int offset, int count);
		internal abstract void Append (byte b);
		internal abstract void Close ();

		internal CbRfcCompressionBase (RfcConnection connection) { this.cbRfcStreamOut = new CbRfcOutputStream (connection); }
		internal ulong BytesAppended { get { return bytesAppended; } }
		internal ulong BytesWritten { get { return cbRfcStreamOut.BytesWritten; } }

		// additional methods
		internal void Append (byte [] buffer)
		{
			// A null array writes nothing, unlike Append(byte[], int) below, which pads with
			// zeros.
			if (buffer != null)
				Append (buffer, 0, buffer.Length);
		}

		internal unsafe void Append (byte* buffer, int length)
		{
			for (int i = 0; i < length; i++)
				Append (buffer [i]);
		}

		internal void Append (byte [] buffer, int length)
		{
			// A null buffer becomes length zero bytes, so a fixed-width field keeps its declared
			// size.
			if (buffer == null) {
				for (int i = 0; i < length; i++)
					Append (0x00);
			} else
				for (int i = 0; i < length; i++)
					Append (buffer [i]);
		}

		internal void AppendTrimRight (byte [] buffer)
		{
			int length = buffer.Length;
			// Trailing zero bytes are dropped, so an all-zero array yields the prefix 0 and no
			// data; Convert.ToUInt16 throws OverflowException when more than 65535 bytes remain.
			while (length > 0 && buffer [length - 1] == 0x00)
				length--;
			AppendUInt16 (Convert.ToUInt16 (length));
			Append (buffer, 0, length);
		}

		internal void AppendUInt16 (UInt16 n)
		{
			// Little-endian, low byte first; n >> 8 on a ushort is at most 0xFF, so no mask is
			// needed.
			Append (Convert.ToByte (n & 0xff));
			Append (Convert.ToByte (n >> 8));
		}

		internal void AppendInt16 (Int16 n)
		{
			// Masking after the shift keeps negative values in byte range, e.g. -2 (0xFFFE) yields
			// 0xFE then 0xFF, where Convert.ToByte would throw on the unmasked -1.
			Append (Convert.ToByte (n & 0xff));
			Append (Convert.ToByte ((n >> 8) & 0xff));
		}

		internal void AppendInt32 (Int32 n)
		{
			Append (Convert.ToByte (n & 0xff));
			Append (Convert.ToByte ((n >> 8) & 0xff));
			Append (Convert.ToByte ((n >> 16) & 0xff));
			Append (Convert.ToByte ((n >> 24) & 0xff));
		}

		internal void AppendInt64 (Int64 n)
		{
			Append (Convert.ToByte (n & 0xff));
			Append (Convert.ToByte ((n >> 8) & 0xff));
			Append (Convert.ToByte ((n >> 16) & 0xff));
			Append (Convert.ToByte ((n >> 24) & 0xff));
			Append (Convert.ToByte ((n >> 32) & 0xff));
			Append (Convert.ToByte ((n >> 40) & 0xff));
			Append (Convert.ToByte ((n >> 48) & 0xff));
			Append (Convert.ToByte ((n >> 56) & 0xff));
		}

		internal void AppendDouble (double d)
		{
			// BitConverter returns the bytes in the machine's own byte order, so this field is not
			// forced to little-endian like the integer helpers.
			byte [] da = BitConverter.GetBytes (d);
			for (int i = 0; i < da.Length; i++)
				Append (da [i]);
		}

		/// <summary>
		/// Packs two ASCII digits per byte, first digit in the high nibble; an odd last digit gets
		/// a zero low nibble. Example: "123" gives 0x12 then 0x30, which TryReadNumcNibbles turns
		/// back into "123".
		/// </summary>
		internal void AppendNum (string n)
		{
			int l = n.Length;
			for (int i = 0; i < l; i += 2) {
				if (i + 1 < l)
					Append (Convert.ToByte (((n [i] - 0x30) << 4) | (n [i + 1] - 0x30)));
				else
					Append (Convert.ToByte ((n [i] - 0x30) << 4));
			}
		}

		internal void AppendXString (byte [] xs)
		{
			// Lengths below 0xFFFF fit the two-byte field; 0xFFFF itself is an escape, followed by
			// the real length as a four-byte integer.
			if (xs.Length < 0xFFFF) {
				AppendUInt16 (Convert.ToUInt16 (xs.Length));
			} else {
				AppendUInt16 (0xFFFF);
				AppendInt32 (xs.Length);
			}

			Append (xs);
		}

		internal void AppendString (string s)
		{
			// Null and empty strings are both sent as one zero length word with no data.
			if (String.IsNullOrEmpty (s)) {
				AppendUInt16 (0);
				return;
			}

			var sendAsUTF8 = CbRfcUtils.SendAsUTF8 (cbRfcStreamOut.connection.control);
			var buffer = (sendAsUTF8
					      ? Encoding.UTF8.GetBytes (s)
					      : cbRfcStreamOut.connection.CodepageConverter.GetBytes (s));

			int remaining = 0;
			while (remaining < buffer.Length) {
				// first part contains 14 bit length
				// remaining parts contain 15 bit length
				UInt16 lengthMask = (remaining == 0
				                     ? (UInt16) 0x3FFF
				                     : (UInt16) 0x7FFF);

				// Example without UTF-8: 20000 bytes give a first part of 16383 (0x3FFF) bytes
				// with header 0x3FFF and a full-length word, then a part of 3617 bytes with header
				// 0x8E21, where 0x8000 marks it last. A 3-byte string is one part with header
				// 0x4003 and no full-length word.
				int toAppend = Math.Min (lengthMask, buffer.Length - remaining);
				UInt16 length = Convert.ToUInt16 (toAppend);

				// The mask serves as the part capacity, so a part that exactly fills it still
				// counts as the last one.
				bool isLastPart = ((remaining + lengthMask) >= buffer.Length);
				if (remaining == 0) {
					// first part, contains 14 bit length, indicator for UTF8 and indicator for
					// last part if applicable
					if (sendAsUTF8)
						length |= 0x8000;
					if (isLastPart)
						length |= 0x4000;

					AppendUInt16 (length);
					// UTF8 encoded strings and strings split into several parts
					// carry a full length field
					if (sendAsUTF8 || !isLastPart) {
						// The full length is the character count s.Length, not the encoded byte
						// count, with the same 0xFFFF escape as AppendXString.
						if (s.Length >= 0xFFFF) {
							AppendUInt16 (0xFFFF);
							AppendInt32 (s.Length);
						} else
							AppendUInt16 (Convert.ToUInt16 (s.Length));
					}
				} else {
					// subsequent parts
					if (isLastPart)
						length |= 0x8000;
					AppendUInt16 (length);
				}
				Append (buffer, remaining, toAppend);
				remaining += toAppend;
			}
		}

		internal void AppendCharArray (char [] ca)
		{
			byte [] buffer;

			if (CbRfcUtils.SendAsUTF8 (cbRfcStreamOut.connection.control)) {
				buffer = Encoding.UTF8.GetBytes (ca);
				// The length word holds the encoded byte count, with bit 0x8000 marking UTF-8;
				// Convert.ToUInt16 throws for 65536 or more bytes.
				AppendUInt16 (Convert.ToUInt16 ((buffer.Length | 0x8000)));
			} else {
				buffer = cbRfcStreamOut.connection.CodepageConverter.GetBytes (ca);
				AppendUInt16 (Convert.ToUInt16 (buffer.Length));
			}
			Append (buffer, 0, buffer.Length);
		}

		internal void AppendCharArray (string s)
		{
			byte [] buffer;

			if (CbRfcUtils.SendAsUTF8 (cbRfcStreamOut.connection.control)) {
				buffer = Encoding.UTF8.GetBytes (s);
				AppendUInt16 (Convert.ToUInt16 ((buffer.Length | 0x8000)));
			} else {
				buffer = cbRfcStreamOut.connection.CodepageConverter.GetBytes (s);
				AppendUInt16 (Convert.ToUInt16 (buffer.Length));
			}
			Append (buffer, 0, buffer.Length);
		}

		internal static CbRfcCompressionBase CreateCompressor (RfcConnection connection)
		{
			// Bit 0x8000 takes precedence over 0x4000; with neither set, bytes go out
			// uncompressed. CbRfcOutputStream writes the same mask into the segment header.
			if ((connection.control.serializationMask & 0x8000) != 0)
				return new CbRfcZLibCompression (connection);
			else if ((connection.control.serializationMask & 0x4000) != 0)
				return new CbRfcLz4Compression (connection);
			else
				return new CbRfcNoCompression (connection);
		}
	}

	class CbRfcNoCompression : CbRfcCompressionBase
	{
		/// <summary>
		/// Writes the word 0x0001 before uncompressed payload, where the compressing subclasses
		/// write 0x0000 and a method byte.
		/// </summary>
		internal CbRfcNoCompression (RfcConnection connection) : base (connection) { cbRfcStreamOut.WriteUInt16 (0x0001); }

		// stream interface
		internal override void Append (byte [] buffer, int offset, int count)
		{
			cbRfcStreamOut.Write (buffer, offset, count);
			bytesAppended += (ulong) count;
		}

		internal override void Append (byte b)
		{
			cbRfcStreamOut.WriteByte (b);
			bytesAppended += 1;
		}

		internal override void Close () { cbRfcStreamOut.Close (); }

		public override string ToString() { return "no compression (column-based)"; }
	}

	class CbRfcZLibCompression : CbRfcCompressionBase
	{
		/// <summary>
		/// Created with leaveOpen true, so closing it leaves cbRfcStreamOut open for the final
		/// segment flush.
		/// </summary>
		readonly System.IO.Compression.DeflateStream zipStream;

		internal CbRfcZLibCompression (RfcConnection connection) : base (connection)
		{
			// These marker bytes go into cbRfcStreamOut uncompressed;
			// CbRfcZlibDecompression.StartPosition expects the 0x47 byte at offset 14.
			cbRfcStreamOut.WriteUInt16 (0x0000);

			// ZIP/GZIP method indicator
			cbRfcStreamOut.WriteByte (0x47);

			// activate compression
			zipStream = new System.IO.Compression.DeflateStream (cbRfcStreamOut, System.IO.Compression.CompressionMode.Compress, true);
		}

		// stream interface
		internal override void Append (byte [] buffer, int offset, int count)
		{
			zipStream.Write (buffer, offset, count);
			bytesAppended += (ulong) count;
		}

		internal override void Append (byte b)
		{
			zipStream.WriteByte (b);
			bytesAppended += 1;
		}

		internal override void Close ()
		{
			// The 0x57 byte goes inside the compressed data; closing zipStream writes the deflate
			// tail into cbRfcStreamOut, which must happen before cbRfcStreamOut.Close sends the
			// last segment.
			zipStream.WriteByte (0x57);
			zipStream.Close ();
			cbRfcStreamOut.Close ();
		}

		public override string ToString() { return "ZLib compression (column-based)"; }
	}

	class CbRfcLz4Compression : CbRfcCompressionBase
	{
		CbRfcLz4Compressor compressor;
		/// <summary>
		/// Receives one compressed block from compressionResult for each WriteCompressedData call.
		/// </summary>
		readonly byte [] compressedData = new byte [CbRfcLz4Compressor.LZ4_COMP_BUFFER_SIZE];

		internal CbRfcLz4Compression (RfcConnection connection) : base (connection)
		{
			cbRfcStreamOut.WriteUInt16 (0x0000);
			cbRfcStreamOut.WriteByte (0x34);
			compressor = new CbRfcLz4Compressor ();
		}

		internal override unsafe void Append (byte [] buffer, int offset, int count)
		{
			fixed (byte* b = buffer)
				Append (b, offset, count);
		}

		/// <summary>
		/// Takes the address of the parameter copy, so a single byte follows the same pointer path
		/// as arrays.
		/// </summary>
		internal override unsafe void Append (byte b) { Append (&b, 0, 0x01); }

		unsafe void Append (byte* buffer, int offset, int count)
		{
			// Zero or negative counts return without calling the compressor or changing
			// bytesAppended.
			if (count < 0x01)
				return;

			int length = count;

			do {
				int oldLength = length;
				// After the call, length counts input not yet taken; if positive, the taken part
				// is skipped via offset and the pending block is written before retrying. Example:
				// count 100, 60 taken, so length becomes 40, offset grows by 60, and the loop
				// continues.
				compressor.writeData (buffer + offset, &length);
				if (length > 0) {
					offset += (oldLength - length);
					WriteCompressedData ();
				}
			} while (length > 0);

			bytesAppended += (ulong) count;
		}

		internal override void Close ()
		{
			// A null compressor marks an instance already closed, so repeated Close calls do
			// nothing.
			if (compressor == null)
				return;

			// The last partial block is emitted before the final segment is sent; the compressor
			// is released only afterwards.
			WriteCompressedData ();
			cbRfcStreamOut.Close ();
			compressor.Dispose ();
			compressor = null;
		}

		unsafe void WriteCompressedData ()
		{
			UInt32 rawLength, compressedLength;
			fixed (byte* b = compressedData)
				compressor.compressionResult (b, &rawLength, &compressedLength);

			// Each block is framed as raw length and compressed length, four little-endian bytes
			// each, then the compressed bytes; an empty result writes nothing.
			if (compressedLength > 0x00) {
				cbRfcStreamOut.WriteUInt32 (rawLength);
				cbRfcStreamOut.WriteUInt32 (compressedLength);
				cbRfcStreamOut.Write (compressedData, 0, Convert.ToInt32 (compressedLength));
			}
		}

		public override string ToString() { return "LZ4 compression (column-based)"; }
	}
}
