/*
 * Takes in column-based RFC data in chunks and decodes it, either directly or after zlib or LZ4
 * decompression. CbRfcInputStream is a bounded in-memory buffer: Append pushes received bytes into
 * it, and readers pull them out from readPos. CreateDecompressor picks one of three decoders by
 * the serialization mask, and StartPosition checks the first received buffer and returns the
 * offset where payload begins. The TryRead methods return false rather than wait when too few
 * bytes are available yet, so the caller can append more input and repeat the same read. For that
 * retry, the compressed decoders keep a short result in a leftover buffer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SAP.Middleware.Connector
{
	class CbRfcInputStream : Stream
	{
		readonly ByteBuffer buffer;
		int readPos;
		bool closed;

		ulong bytesReceived;
		ulong bytesConsumed;

		internal CbRfcInputStream () { this.buffer = new ByteBuffer (29018); this.readPos = 0; }

		// additional methods
		internal ulong BytesReceived { get { return bytesReceived; } }
		internal ulong BytesConsumed { get { return bytesConsumed; } }

		// stream interface
		public override bool CanRead { get { return !closed; } }

		public override bool CanSeek { get { return true; } }

		public override bool CanWrite { get { return !closed; } }

		public override long Length { get { throw new NotSupportedException (); } }

		public override long Position {
			get { return readPos; }
			set {
				if (value < 0 || value > buffer.Length)
					throw new RfcInvalidStateException (String.Format ("position {0} out of range {1}..{2}", value, 0, buffer.Length));
				readPos = Convert.ToInt32 (value);
			}
		}

		public override void Flush () { throw new NotSupportedException (); }

		public override void Close ()
		{
			if (!closed) {
				closed = true;
				base.Close ();
			}
		}

		public override int Read (byte [] buffer, int offset, int count)
		{
			// Fetch copies from readPos and reports how many bytes it delivered, which can be
			// fewer than count near the end of the buffered data.
			int bytesRead = this.buffer.Fetch (buffer, readPos, offset, count);
			readPos += bytesRead;
			bytesConsumed += (ulong) bytesRead;
			return bytesRead;
		}

		public override int ReadByte ()
		{
			if (readPos < buffer.Length) {
				bytesConsumed++;
				// Returns -1 once every buffered byte has been read, in line with Stream's
				// end-of-data convention.
				return Convert.ToInt32 (buffer [readPos++]);
			}
			return -1;
		}

		public override long Seek (long offset, SeekOrigin origin)
		{
			// A zero offset reports the position for any origin, and other nonzero origins than
			// Current throw. Forward moves stop at the end of the buffered data, so the result
			// shows how far the seek really went.
			if (offset == 0) {
				return readPos;
			}
			if (origin != SeekOrigin.Current)
				throw new NotSupportedException ("seeking only implemented relative to current position");

			readPos = Convert.ToInt32 (readPos + offset);
			if (readPos > buffer.Length)
				readPos = buffer.Length;
			return readPos;
		}

		public override void SetLength (long value) { throw new NotSupportedException (); }

		public override void Write (byte [] buffer, int offset, int count)
		{
			if (count < 1)
				return;

			// When the new bytes exceed the free capacity, the already-read prefix is discarded
			// and readPos reset to 0, so Position values taken before this Write no longer apply.
			if (count > this.buffer.Capacity - this.buffer.Length) {
				// move remaining bytes to the front
				if (readPos > 0) {
					this.buffer.Remove (0, readPos);
					readPos = 0;
				}
			}
			this.buffer.Append (buffer, offset, count);
			bytesReceived += (ulong) count;
		}

		/// <summary>
		/// Callers check this before taking fixed-size values, so a value is never read half-way.
		/// </summary>
		internal bool BytesAvailable (int count) { return buffer.Length - readPos >= count; }
	}

	abstract class CbRfcDecompressionBase
	{
		protected readonly CbRfcInputStream cbRfcStreamIn;

		/// <summary>
		/// Counts decoded bytes handed to callers, while BytesConsumed counts bytes taken from the
		/// input stream, which for compressed input are compressed bytes.
		/// </summary>
		protected ulong bytesRead;
		protected ulong bytesSkipped;

		internal abstract int StartPosition (byte [] buffer);
		internal abstract int SkipBytes (int count);
		internal abstract int Read (byte [] buffer, int offset, int count);
		internal abstract bool TryRead (out byte b);
		internal abstract bool TryRead (byte [] buffer, int offset, int count);
		internal abstract bool TryReadUInt16 (out UInt16 u, bool bigEndian);
		internal abstract bool TryReadInt16 (out Int16 s, bool bigEndian);
		internal abstract bool TryReadUInt32 (out UInt32 i, bool bigEndian);
		internal abstract bool TryReadInt32 (out Int32 i, bool bigEndian);
		internal abstract bool TryReadInt64 (out Int64 l, bool bigEndian);
		internal abstract bool TryReadUInt64 (out UInt64 l, bool bigEndian);

		internal CbRfcDecompressionBase () { this.cbRfcStreamIn = new CbRfcInputStream (); }

		// additional methods
		internal ulong BytesReceived { get { return cbRfcStreamIn.BytesReceived; } }
		internal ulong BytesConsumed { get { return cbRfcStreamIn.BytesConsumed; } }
		internal ulong BytesSkipped { get { return bytesSkipped; } }
		internal ulong BytesRead { get { return bytesRead; } }

		internal bool TryRead (byte [] buffer) { return TryRead (buffer, 0, buffer.Length); }
		internal bool TryRead (byte [] buffer, int count) { return TryRead (buffer, 0, count); }

		internal bool TryReadUTF8String (int len, out string str)
		{
			byte [] buffer = new byte [len];
			// len is a byte count, not a character count; on a shortage str is null.
			if (!TryRead (buffer, buffer.Length)) {
				str = null;
				return false;
			}

			str = Encoding.UTF8.GetString (buffer);
			return true;
		}

		internal bool TryReadNumcNibbles (int len, out string numc)
		{
			// The byte count is len / 2 rounded up, so len 3 needs 2 bytes, and bytes 0x12, 0x30
			// yield "123", the reverse of AppendNum. Even digit indexes take the high nibble.
			int bLen = (len >> 1) + (len & 0x01);
			var buffer = new byte [bLen];
			if (!TryRead (buffer, buffer.Length)) {
				numc = null;
				return false;
			}

			StringBuilder numcBuffer = new StringBuilder (len);

			for (int i = 0; i < len; i++) {
				byte b = buffer [i >> 1];
				if ((i & 0x01) == 0)
					numcBuffer.Append (Convert.ToChar ((b >> 4) + 0x30));
				else
					numcBuffer.Append (Convert.ToChar ((b & 0x0f) + 0x30));
			}

			numc = numcBuffer.ToString ();
			return true;
		}

		// called to signal that the next input data is available
		internal void Append (byte [] buffer, int offset, int length) { cbRfcStreamIn.Write (buffer, offset, length); }

		internal static CbRfcDecompressionBase CreateDecompressor (UInt16 serializationMask, bool bigEndian)
		{
			// Same bit precedence as CreateCompressor; bigEndian is passed only to the LZ4
			// decoder.
			if ((serializationMask & 0x8000) != 0)
				return new CbRfcZlibDecompression ();
			else if ((serializationMask & 0x4000) != 0)
				return new CbRfcLz4Decompression (bigEndian);
			else
				return new CbRfcNoDecompression ();
		}
	}

	class CbRfcNoDecompression : CbRfcDecompressionBase
	{
		internal CbRfcNoDecompression () { }

		internal override int StartPosition (byte [] buffer)
		{
			// Payload begins at offset 14, after the segment header and the marker word that
			// CbRfcNoCompression writes; at least one payload byte is required.
			if (buffer.Length < 15)
				throw new RfcInvalidStateException (String.Format ("initial buffer length {0} too small", buffer.Length));
			return 14;
		}

		internal override int SkipBytes (int count)
		{
			if (count <= 0)
				return 0;
			long oldPosition = cbRfcStreamIn.Position;
			// The seek stops at the end of the buffered data, and the result is the part still to
			// skip. Example: 10 requested with 4 buffered skips 4 and returns 6 for a later call.
			int skipped = Convert.ToInt32 (cbRfcStreamIn.Seek (count, SeekOrigin.Current) - oldPosition);
			bytesSkipped += (ulong) skipped;
			return (count - skipped);
		}

		internal override int Read (byte [] buffer, int offset, int count)
		{
			// Can return fewer than count, since availability is not checked here.
			int bytesRead = cbRfcStreamIn.Read (buffer, offset, count);
			this.bytesRead += (ulong) bytesRead;
			return bytesRead;
		}

		internal override bool TryRead (out byte b)
		{
			int i = cbRfcStreamIn.ReadByte ();
			if (i < 0) {
				b = 0;
				return false;
			}
			b = Convert.ToByte (i);
			bytesRead++;
			return true;
		}

		internal override bool TryRead (byte [] buffer, int offset, int count)
		{
			// Availability is checked first, so a false result consumes nothing and the same call
			// can be repeated after Append.
			if (!cbRfcStreamIn.BytesAvailable (count))
				return false;

			cbRfcStreamIn.Read (buffer, offset, count);
			bytesRead += (ulong) count;
			return true;
		}

		internal override bool TryReadUInt16 (out UInt16 u, bool bigEndian)
		{
			if (!cbRfcStreamIn.BytesAvailable (2)) {
				u = 0;
				return false;
			}

			var b1 = Convert.ToByte (cbRfcStreamIn.ReadByte ());
			var b2 = Convert.ToByte (cbRfcStreamIn.ReadByte ());

			// Example: bytes 0x01, 0x02 give 0x0102 big-endian and 0x0201 little-endian.
			u = Convert.ToUInt16 (bigEndian
			                      ? ((b1 << 8) | b2)
			                      : ((b2 << 8) | b1));
			bytesRead += 2;
			return true;
		}

		internal override bool TryReadInt16 (out Int16 s, bool bigEndian)
		{
			if (!cbRfcStreamIn.BytesAvailable (2)) {
				s = 0;
				return false;
			}

			byte[] buffer = new byte [2];
			cbRfcStreamIn.Read (buffer, 0x00, 2);
			// BitConverter reads the two bytes in the machine's byte order; for bigEndian the
			// value is then passed to RfcNumberConverter.
			s = BitConverter.ToInt16 (buffer, 0x00);
			if (bigEndian)
				s = RfcNumberConverter.SAP_INT2ToInt16 (s);
			bytesRead += 2;
			return true;
		}

		internal override bool TryReadInt32 (out Int32 i, bool bigEndian)
		{
			i = 0;
			if (!cbRfcStreamIn.BytesAvailable (4))
				return false;

			int lp1 = 0;
			// Big-endian starts with the top byte (shift 24) and steps down by 8, little-endian
			// starts at shift 0 and steps up. Example: big-endian 0x00 0x00 0x01 0x00 yields 256.
			// ReadByte cannot return -1 here, because four bytes were checked.
			int lshift = bigEndian ? 24 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				i |= (int) (cbRfcStreamIn.ReadByte () << lshift);
				if (++lp1 >= 4) {
					bytesRead += 4;
					return true;
				}
				lshift += dir;
			}
		}

		internal override bool TryReadUInt32 (out UInt32 i, bool bigEndian)
		{
			i = 0;
			if (!cbRfcStreamIn.BytesAvailable (4))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 24 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				i |= (UInt32) (cbRfcStreamIn.ReadByte () << lshift);
				if (++lp1 >= 4) {
					bytesRead += 4;
					return true;
				}
				lshift += dir;
			}
		}

		internal override bool TryReadInt64 (out Int64 l, bool bigEndian)
		{
			l = 0;
			if (!cbRfcStreamIn.BytesAvailable (8))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 56 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				// The cast comes before the shift because an int shift count is taken modulo 32,
				// which would fold the bytes at shifts 32 to 56 onto the low half.
				l |= (Int64) cbRfcStreamIn.ReadByte () << lshift;
				if (++lp1 >= 8) {
					bytesRead += 8;
					return true;
				}
				lshift += dir;
			}
		}

		internal override bool TryReadUInt64 (out UInt64 l, bool bigEndian)
		{
			l = 0;
			if (!cbRfcStreamIn.BytesAvailable (8))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 56 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				l |= (UInt64) cbRfcStreamIn.ReadByte () << lshift;
				if (++lp1 >= 8) {
					bytesRead += 8;
					return true;
				}
				lshift += dir;
			}
		}

		public override string ToString() { return "no decompression (column-based)"; }
	}

	// part of the operations supported by reading from compressed/decompressed streams
	abstract class CbRfcDecompression : CbRfcDecompressionBase
	{
		/// <summary>
		/// Holds decoded bytes from a read that came up short. Decoded output cannot be pushed back
		/// into the decompressor, so it is kept here and served first on the retry. leftOverReadPos
		/// marks the next byte to serve.
		/// </summary>
		ByteBuffer leftOverBuffer;
		int leftOverReadPos = -1;

		/// <summary>
		/// Scratch arrays reused by the fixed-size reads; the next read of the same size overwrites
		/// them.
		/// </summary>
		protected byte [] bytes2 = new byte [2];
		protected byte [] bytes4 = new byte [4];
		protected byte [] bytes8 = new byte [8];

		internal CbRfcDecompression () { }

		internal override bool TryRead (byte [] buffer, int offset, int count)
		{
			// Leftover bytes are copied first, but leftOverReadPos advances only when they alone
			// fill the request, so after a later shortfall they are served again along with the
			// newly decoded bytes.
			if (leftOverBuffer != null && leftOverBuffer.Length > 0 && leftOverReadPos < leftOverBuffer.Length) {
				// fetch bytes from leftover data
				int bytesToFetch = Math.Min (count, leftOverBuffer.Length - leftOverReadPos);
				leftOverBuffer.Fetch (buffer, leftOverReadPos, offset, bytesToFetch);

				if (bytesToFetch == count) {
					leftOverReadPos += count;
					return true;
				}

				count -= bytesToFetch;
				offset += bytesToFetch;
			}

			int bytesRead = Read (buffer, offset, count);
			// Example: 4 bytes requested with 3 decodable puts those 3 into the leftover buffer
			// and returns false; the retry takes the 3 from it, reads 1 more, succeeds and clears
			// the buffer.
			if (bytesRead < count) {
				// not enough data available, save result in leftover buffer
				if (leftOverBuffer == null) {
					leftOverReadPos = 0;
					// The first leftover buffer gets a capacity of at least 1024 bytes.
					leftOverBuffer = new ByteBuffer (Math.Max (1024, bytesRead));
				} else if (leftOverReadPos == leftOverBuffer.Length) {
					// A fully served leftover is emptied before reuse, so old bytes are not served
					// again.
					leftOverBuffer.Clear ();
					leftOverReadPos = 0;
				}
				leftOverBuffer.Append (buffer, offset, bytesRead);
				return false;
			}

			// On success every leftover byte was either already served or part of this read, so
			// the buffer is reset.
			if (leftOverBuffer != null && leftOverBuffer.Length > 0) {
				leftOverBuffer.Clear ();
				leftOverReadPos = 0;
			}
			return true;
		}

		internal override int SkipBytes (int count)
		{
			// Skips one decoded byte at a time and returns the number not yet skipped when decoded
			// data runs out.
			while (count > 0x00) {
				byte b;
				if (!TryRead (out b))
					break;
				count--;
				bytesSkipped++;
			}
			return count;
		}

		internal override bool TryReadUInt16 (out UInt16 u, bool bigEndian)
		{
			if (TryRead (bytes2)) {
				// Same byte order as the uncompressed reader: bytes2[0] is the high byte for
				// big-endian.
				u = Convert.ToUInt16 (bigEndian
				                      ? ((bytes2 [0] << 8) | bytes2 [1])
				                      : ((bytes2 [1] << 8) | bytes2 [0]));
				return true;
			}
			u = 0;
			return false;
		}

		internal override bool TryReadInt16 (out Int16 s, bool bigEndian)
		{
			if (TryRead (bytes2)) {
				s = BitConverter.ToInt16 (bytes2, 0);
				if (bigEndian)
					s = RfcNumberConverter.SAP_INT2ToInt16 (s);
				return true;
			} else {
				s = 0;
				return false;
			}
		}

		internal override bool TryReadUInt32 (out UInt32 i, bool bigEndian)
		{
			i = 0;
			if (!TryRead (bytes4))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 24 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				i |= (UInt32) (bytes4 [lp1] << lshift);
				if (++lp1 >= 4)
					return true;
				lshift += dir;
			}
		}

		internal override bool TryReadInt32 (out Int32 i, bool bigEndian)
		{
			i = 0;
			if (!TryRead (bytes4))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 24 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				i |= (bytes4 [lp1] << lshift);
				if (++lp1 >= 4)
					return true;
				lshift += dir;
			}
		}

		internal override bool TryReadInt64 (out Int64 l, bool bigEndian)
		{
			l = 0;
			if (!TryRead (bytes8))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 56 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				// The cast comes before the shift, for the same shift-count reason as in the
				// uncompressed reader.
				l |= (Int64) bytes8 [lp1] << lshift;
				if (++lp1 >= 8)
					return true;
				lshift += dir;
			}
		}

		internal override bool TryReadUInt64 (out UInt64 l, bool bigEndian)
		{
			l = 0;
			if (!TryRead (bytes8))
				return false;

			int lp1 = 0;
			int lshift = bigEndian ? 56 : 0x00;
			int dir = bigEndian ? -8 : 8;
			for (; ;) {
				l |= (UInt64) bytes8 [lp1] << lshift;
				if (++lp1 >= 8)
					return true;
				lshift += dir;
			}
		}
	}

	class CbRfcZlibDecompression : CbRfcDecompression
	{
		readonly System.IO.Compression.DeflateStream unzipStream;

		internal CbRfcZlibDecompression ()
		{
			// leaveOpen true keeps cbRfcStreamIn usable; the DeflateStream pulls compressed bytes
			// from it as reads need them.
			unzipStream = new System.IO.Compression.DeflateStream (cbRfcStreamIn, System.IO.Compression.CompressionMode.Decompress, true);
		}

		#region CbRfcDecompressionBase

		internal override int StartPosition (byte [] buffer)
		{
			const byte methodGzip = 0x47;

			if (buffer.Length < 16)
				throw new RfcInvalidStateException (String.Format ("initial buffer length {0} too small", buffer.Length));

			// Checks the 0x47 byte that CbRfcZLibCompression writes after its 0x0000 word; deflate
			// data starts at 15.
			if (buffer [14] != methodGzip)
				throw new RfcInvalidStateException (
					String.Format ("14th byte of buffer expected to be GZIP/ZLIB indicator byte 0x{0}, but was 0x{1}",
					               methodGzip.ToString ("X"),
					               buffer [14].ToString ("X")));

			return 15;
		}

		#endregion

		#region CbRfcDecompression

		internal override int Read (byte [] buffer, int offset, int count)
		{
			// Returns decoded bytes, possibly fewer than count when too little compressed input
			// has arrived.
			int bytesRead = unzipStream.Read (buffer, offset, count);
			this.bytesRead += (ulong) bytesRead;
			return bytesRead;
		}

		internal override bool TryRead (out byte b)
		{
			int i = this.unzipStream.ReadByte ();
			if (i < 0) {
				b = 0;
				return false;
			}
			bytesRead++;
			b = Convert.ToByte (i);
			return true;
		}

		#endregion

		public override string ToString() { return "ZLib decompression (column-based)"; }
	}

	class CbRfcLz4Decompression : CbRfcDecompression
	{
		readonly CbRfcLz4Decompressor decompressor;

		/// <summary>
		/// The decompressor reads its compressed input straight from cbRfcStreamIn.
		/// </summary>
		internal CbRfcLz4Decompression (bool bigEndian) { decompressor = new CbRfcLz4Decompressor (cbRfcStreamIn, bigEndian); }

		#region CbRfcDecompressioBase

		internal override int StartPosition (byte [] buffer)
		{
			const byte methodLz4 = 0x34;

			if (buffer.Length < 16)
				throw new RfcInvalidStateException (String.Format ("initial buffer length {0} too small", buffer.Length));

			// Must match the 0x34 byte that CbRfcLz4Compression writes after its 0x0000 word.
			if (buffer [14] != methodLz4)
				throw new RfcInvalidStateException (
					String.Format ("14th byte of buffer expected to be LZ4 indicator byte 0x{0}, but was 0x{1}",
					               methodLz4.ToString ("X"),
					               buffer [14].ToString ("X")));

			return 15;
		}

		#endregion

		#region CbRfcDecompression

		internal override unsafe int Read (byte [] buffer, int offset, int count)
		{
			// Returning early also avoids taking &buffer[offset] when offset equals the array
			// length, which would throw.
			if (count < 1)
				return 0;
			fixed (byte* b = & buffer [offset]) {
				int bytesRead = decompressor.readData (b, count);
				this.bytesRead += (ulong) bytesRead;
				return bytesRead;
			}
		}

		internal override unsafe bool TryRead (out byte b)
		{
			// Pins the out parameter and asks for exactly one byte; any other result counts as no
			// data yet.
			fixed (byte* bp = & b) {
				if (decompressor.readData (bp, 1) == 1) {
					bytesRead++;
					return true;
				} else
					return false;
			}
		}

		#endregion

		public override string ToString() { return "LZ4 decompression (column-based)"; }
	}
}
