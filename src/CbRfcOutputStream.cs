/*
 * Gathers outgoing column-based RFC data into segments of fixed capacity and sends each segment
 * over the RFC connection. The first segment opens with a header that holds the packed code page
 * and the two serialization mask bytes, and each later segment opens only with the segment-begin
 * byte. Writes flush a full segment before adding more, and Close sends what remains as the last
 * segment, marked by rewriting its first byte.
 */
using System;
using System.IO;

namespace SAP.Middleware.Connector
{
	class CbRfcOutputStream : Stream
	{
		readonly ByteBuffer buffer;
		bool closed;

		internal readonly RfcConnection connection;
		ulong bytesWritten;

		internal CbRfcOutputStream (RfcConnection connection)
		{
			// Resizing is off, so Capacity is the segment limit that Write and WriteByte split on.
			this.buffer = new ByteBuffer (CbRfcUtils.SEGMENT_SIZE) {
				ResizingEnabled = false
			};
			this.connection = connection;

			buffer.Append (new byte [] {
				// RFCID = CBRFC segment
				CbRfcUtils.CBRFC_SEGMENT_BEGIN,
				CbRfcUtils.CBRFC_HEADER,
				0x03,
				0x03,
				0x00
			});

			AppendCharset ();

			// The mask is written low byte first; it is the same mask that selects the compressor.
			buffer.Append (new byte [] {
				0xf0, 0x00, 0x00,
				Convert.ToByte (connection.control.serializationMask & 0xFF),
				Convert.ToByte (connection.control.serializationMask >> 0x08)
			});
		}

		internal ulong BytesWritten { get { return bytesWritten; } }

		/// <summary>
		/// Uses communication_cp when pcs is 1, otherwise 4103, formatted with at least four
		/// digits, packing each digit byte minus 0x30 into a nibble, high first. Example: "1100"
		/// gives 0x11, 0x00. Bytes below 0x30 are skipped.
		/// </summary>
		void AppendCharset ()
		{
			// the digits of the code page are packed into nibbles
			var ci = connection.CodepageConverter.GetBytes (
				(connection.control.pcs == 1
				 ? connection.control.communication_cp
				 : 4103).ToString ("D4"));

			byte b = 0x00;
			int shift = 0x04;

			for (int i = 0; i < ci.Length; i++) {
				byte p = ci [i];
				if (p >= 0x30) {
					b |= (byte)(p - 0x30);
					if (shift == 0x00) {
						buffer.Append (b);
						b = 0;
						shift = 0x04;
					} else {
						b = (byte)(b << shift);
						shift = 0x00;
					}
				}
			}
		}

		// stream interface
		public override long Position { get { return buffer.Length; } set { throw new NotSupportedException (); } }

		public override long Length { get { return buffer.Length; } }

		public override bool CanRead { get { return false; } }

		public override bool CanWrite { get { return !closed; } }

		public override bool CanSeek { get { return false; } }

		public override int Read (byte [] buffer, int offset, int count) { throw new NotSupportedException (); }

		public override long Seek (long offset, SeekOrigin origin) { throw new NotSupportedException (); }

		public override void Write (byte [] buffer, int offset, int count)
		{
			if (buffer == null || count < 1)
				return;
			if (closed)
				throw new RfcInvalidStateException ("cannot write to a closed stream");

			do {
				int toAppend;
				// Example: with 10 bytes free, writing 25 appends 10, flushes, then appends the
				// other 15 after the new segment's begin byte.
				if (this.buffer.Length + count > this.buffer.Capacity)
					toAppend = this.buffer.Capacity - this.buffer.Length;
				else
					toAppend = count;
				this.buffer.Append (buffer, offset, toAppend);
				count -= toAppend;
				offset += toAppend;
				// A segment that ends up exactly full is flushed only when more data follows, so
				// Close can still send it as the last segment.
				if (this.buffer.IsFull () && count > 0)
					FlushToRfcStream (false);
			} while (count > 0);
		}

		public override void Flush () { FlushToRfcStream (false); }

		public override void SetLength (long value) { throw new NotSupportedException (); }

		public override void Close ()
		{
			if (closed)
				return;
			base.Close ();
			FlushToRfcStream (true);
			closed = true;
		}

		// additional methods
		public override void WriteByte (byte b)
		{
			// Flushes only before appending, so the buffer can stay full until more data or Close
			// comes.
			if (buffer.IsFull ())
				FlushToRfcStream (false);
			buffer.Append (b);
		}

		public void WriteUInt16 (UInt16 s)
		{
			WriteByte (Convert.ToByte (s & 0xff));
			WriteByte (Convert.ToByte (s >> 8));
		}

		public void WriteUInt32 (UInt32 i)
		{
			WriteByte (Convert.ToByte (i & 0xff));
			WriteByte (Convert.ToByte ((i >> 8) & 0xff));
			WriteByte (Convert.ToByte ((i >> 16) & 0xff));
			WriteByte (Convert.ToByte (i >> 24));
		}

		unsafe void FlushToRfcStream (bool isLastSegment)
		{
			RFCID rcid;
			if (isLastSegment) {
				// The last segment differs from the others only in its first byte and its RFCID.
				buffer [0] = CbRfcUtils.CBRFC_LAST_SEGMENT_BEGIN;
				rcid = RFCID.CbRfcLastSegment;
			} else
				rcid = RFCID.CbRfcSegment;

			fixed (byte* segmentData = & buffer.Data [0]) {
				connection.WriteRfcData (rcid, segmentData, buffer.Length);
			}

			// Counts whole segments, begin and header bytes included.
			bytesWritten += (ulong) buffer.Length;
			buffer.Clear ();

			// Each following segment starts again with the begin byte.
			buffer.Append (CbRfcUtils.CBRFC_SEGMENT_BEGIN);
		}
	}
}
