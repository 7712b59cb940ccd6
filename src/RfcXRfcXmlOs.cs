/*
 * Buffers XML bytes in a fixed 16000-byte array and sends them over an RFC connection as XMLData
 * records. The constructor and Close each write an empty XMLParameter record, so the data records
 * are framed between them. Each send adds its length to count, which GetNumBytes reports as the
 * running total of bytes sent.
 */
using System;

namespace SAP.Middleware.Connector
{
	internal class RfcXRfcXmlOs : XmlOs
	{
		private const int XML_BUFFER_CAPACITY = 16000;

		private readonly RfcConnection conn;

		private readonly byte[] buf;

		private int pos;

		private int count;

		internal RfcXRfcXmlOs(RfcConnection conn)
		{
			buf = new byte[XML_BUFFER_CAPACITY];
			this.conn = conn;
			conn.WriteRfcData(RFCID.XMLParameter, (byte[])null, 0);
			pos = 0;
		}

		/// <summary>
		/// Flushes when the needed size exceeds the buffer capacity. For example, pos 15990 plus 20
		/// bytes needs 16010, so the 15990 buffered bytes are sent first and the new bytes are
		/// written starting at 0.
		/// </summary>
		internal void EnsureCapacity(int capacity)
		{
			if (XML_BUFFER_CAPACITY < capacity)
			{
				FlushBuffer();
			}
		}

		internal override void Flush()
		{
			FlushBuffer();
		}

		internal override void Close()
		{
			FlushBuffer();
			conn.WriteRfcData(RFCID.XMLParameter, (byte[])null, 0);
		}

		private void FlushBuffer()
		{
			if (pos > 0)
			{
				conn.WriteRfcData(RFCID.XMLData, buf, pos);
				count += pos;
				pos = 0;
			}
		}

		internal override void Write(byte value)
		{
			EnsureCapacity(pos + 1);
			buf[pos] = value;
			pos++;
		}

		internal void Write(byte[] value)
		{
			if (value != null)
			{
				Write(value, value.Length);
			}
		}

		/// <summary>
		/// plain writer, substitution is made by the caller 'RfcXrfcWriter.WriteText'
		/// </summary>
		/// <param name="value"> byte[] to write </param>
		/// <param name="len"> size to write </param>
		internal override void Write(byte[] value, int len)
		{
			if (value != null)
			{
				// A block larger than the whole buffer bypasses it. Pending bytes are flushed
				// first so order is kept, then the block is sent directly and counted.
				if (len > XML_BUFFER_CAPACITY)
				{
					FlushBuffer();
					conn.WriteRfcData(RFCID.XMLData, value, len);
					count += len;
				}
				else
				{
					EnsureCapacity(pos + len);
					Buffer.BlockCopy(value, 0, buf, pos, len);
					pos += len;
				}
			}
		}

		internal int GetNumBytes()
		{
			return count;
		}
	}
}
