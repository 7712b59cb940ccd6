// Stand-in for the native CPIC layer, which can't be had. This file holds the frame of the
// stand-in's own wire format (described at the top of CpicConnection.cs): reading and writing one
// frame. It depends on nothing else of the library, so the gateway stand-in can compile it too.
using System;
using System.IO;
using System.Text;

namespace SAP.Middleware.Connector.CpicLib
{
    /// <summary>
    /// One frame: type (1 byte), flags (1 byte, bit 0 = end of message), payload length (4 bytes,
    /// big-endian), payload.
    /// </summary>
    internal sealed class CpicFrame
    {
        internal const byte Connect = (byte)'C';
        internal const byte Register = (byte)'R';
        internal const byte Ok = (byte)'K';
        internal const byte Error = (byte)'X';
        internal const byte Bind = (byte)'B';
        internal const byte Data = (byte)'D';
        internal const byte End = (byte)'E';
        internal const byte Ping = (byte)'P';
        internal const byte Pong = (byte)'p';
        internal const byte LogonGroup = (byte)'L';
        internal const byte Gateways = (byte)'G';

        internal const byte EndOfMessage = 1;
        internal const int HeaderLength = 6;
        internal const int MaxPayload = 16 * 1024 * 1024;

        internal readonly byte Type;
        internal readonly byte Flags;
        internal readonly byte[] Payload;

        internal CpicFrame(byte type, byte flags, byte[] payload)
        {
            Type = type;
            Flags = flags;
            Payload = payload;
        }

        internal bool IsEndOfMessage => (Flags & EndOfMessage) != 0;

        internal string Text => Encoding.UTF8.GetString(Payload);

        /// <summary>
        /// Reads one whole frame; null when the stream ends before a new frame starts.
        /// </summary>
        internal static CpicFrame Read(Stream stream)
        {
            byte[] header = new byte[HeaderLength];
            if (!ReadFully(stream, header, true))
            {
                return null;
            }
            int length = (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5];
            if (length < 0 || length > MaxPayload)
            {
                throw new IOException("invalid CPIC frame length " + length);
            }
            byte[] payload = new byte[length];
            ReadFully(stream, payload, false);
            return new CpicFrame(header[0], header[1], payload);
        }

        /// <summary>
        /// Writes one frame with a single Write call; callers serialize writers of a stream.
        /// </summary>
        internal static void Write(Stream stream, byte type, byte flags, byte[] data, int offset, int count)
        {
            byte[] frame = new byte[HeaderLength + count];
            frame[0] = type;
            frame[1] = flags;
            frame[2] = (byte)(count >> 24);
            frame[3] = (byte)(count >> 16);
            frame[4] = (byte)(count >> 8);
            frame[5] = (byte)count;
            if (count > 0)
            {
                Buffer.BlockCopy(data, offset, frame, HeaderLength, count);
            }
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        internal static void Write(Stream stream, byte type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            Write(stream, type, 0, data, 0, data.Length);
        }

        private static bool ReadFully(Stream stream, byte[] buffer, bool endAllowed)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                {
                    if (done == 0 && endAllowed)
                    {
                        return false;
                    }
                    throw new EndOfStreamException("CPIC frame truncated");
                }
                done += n;
            }
            return true;
        }
    }
}
