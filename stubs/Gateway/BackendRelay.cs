// Stand-in for the gateway and the message server of an ABAP system, which are hosts these
// machines lack. This file hands one client conversation on to the backend: it opens a WebSocket
// connection to the backend's RFC port (path /sap/bc/rfc, no TLS) and carries the conversation's
// RFC bytes, without the COM header, in binary frames; the backend's frames go back to the client
// as messages of the CPIC stand-in's framing.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector.Gateway
{
    internal sealed class BackendRelay
    {
        /// <summary>
        /// The backend reads a frame into a buffer of this size, and flushes a message in frames
        /// of at most this size.
        /// </summary>
        private const int MaxFrame = 4096;
        private const int ComHeaderLength = 12;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Action<byte, byte[]> toClient;
        private readonly Action ended;
        private readonly object writeLock = new object();
        private readonly Random random = new Random();
        private bool atMessageStart = true;

        /// <summary>
        /// Connects and upgrades to WebSocket; toClient gets (flags, bytes) of each backend frame,
        /// ended is called when the backend closes the connection.
        /// </summary>
        internal BackendRelay(string host, int port, Action<byte, byte[]> toClient, Action ended)
        {
            this.toClient = toClient;
            this.ended = ended;
            client = new TcpClient();
            client.Connect(host, port);
            client.NoDelay = true;
            stream = client.GetStream();
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            byte[] request = Encoding.ASCII.GetBytes("GET /sap/bc/rfc HTTP/1.1\r\nHost: " + host + ":" + port
                + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + key + "\r\n\r\n");
            StringBuilder response = new StringBuilder();
            bool upgraded = false;
            try
            {
                stream.ReadTimeout = 30000;
                stream.Write(request, 0, request.Length);
                for (int b; !response.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                {
                    response.Append((char)b);
                }
                upgraded = response.ToString().StartsWith("HTTP/1.1 101") || response.ToString().StartsWith("HTTP/1.0 101");
            }
            finally
            {
                if (!upgraded)
                {
                    client.Close();
                }
            }
            if (!upgraded)
            {
                throw new IOException("WebSocket upgrade refused: " + response.ToString().Split('\r')[0]);
            }
            stream.ReadTimeout = Timeout.Infinite;
            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Name = "gateway backend relay " + host + ":" + port;
            reader.Start();
        }

        /// <summary>
        /// Passes a data frame of the client on; the COM header at the start of a message is dropped.
        /// </summary>
        internal void Send(CpicFrame f)
        {
            byte[] p = f.Payload;
            int offset = atMessageStart && p.Length >= ComHeaderLength && p[0] == 0xD9 && p[1] == 0xC6 && p[2] == 0xC3 ? ComHeaderLength : 0;
            atMessageStart = f.IsEndOfMessage;
            for (; offset < p.Length; offset += MaxFrame)
            {
                SendFrame(0x2, p, offset, Math.Min(MaxFrame, p.Length - offset));
            }
        }

        internal void Close()
        {
            try
            {
                SendFrame(0x8, new byte[0], 0, 0);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            client.Close();
        }

        /// <summary>
        /// Writes a masked frame with FIN set.
        /// </summary>
        private void SendFrame(int opcode, byte[] data, int offset, int count)
        {
            int header = count < 126 ? 2 : 4;
            byte[] frame = new byte[header + 4 + count];
            frame[0] = (byte)(0x80 | opcode);
            if (count < 126)
            {
                frame[1] = (byte)(0x80 | count);
            }
            else
            {
                frame[1] = 0x80 | 126;
                frame[2] = (byte)(count >> 8);
                frame[3] = (byte)count;
            }
            byte[] mask = new byte[4];
            lock (random)
            {
                random.NextBytes(mask);
            }
            Buffer.BlockCopy(mask, 0, frame, header, 4);
            for (int i = 0; i < count; i++)
            {
                frame[header + 4 + i] = (byte)(data[offset + i] ^ mask[i & 3]);
            }
            lock (writeLock)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Passes the backend's data frames to the client and answers its pings. A frame shorter
        /// than MaxFrame ends a message; so does a full one that no further frame follows at once.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                int opcode;
                byte[] payload;
                while (ReadFrame(out opcode, out payload) && opcode != 0x8)
                {
                    if (opcode == 0x9)
                    {
                        SendFrame(0xA, payload, 0, payload.Length);
                    }
                    else if ((opcode == 0x2 || opcode == 0x0) && payload.Length > 0)
                    {
                        bool end = payload.Length < MaxFrame || !client.Client.Poll(200000, SelectMode.SelectRead);
                        toClient(end ? CpicFrame.EndOfMessage : (byte)0, payload);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // closed locally or by the backend
            }
            client.Close();
            ended();
        }

        private bool ReadFrame(out int opcode, out byte[] payload)
        {
            opcode = stream.ReadByte();
            payload = null;
            if (opcode < 0)
            {
                return false;
            }
            opcode &= 0x0F;
            byte[] b = ReadExactly(1);
            long length = b[0] & 0x7F;
            if (length >= 126)
            {
                byte[] l = ReadExactly(length == 126 ? 2 : 8);
                length = 0;
                foreach (byte x in l)
                {
                    length = (length << 8) | x;
                }
            }
            byte[] mask = (b[0] & 0x80) != 0 ? ReadExactly(4) : null;
            payload = ReadExactly((int)length);
            for (int i = 0; mask != null && i < payload.Length; i++)
            {
                payload[i] ^= mask[i & 3];
            }
            return true;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                if ((n = stream.Read(buffer, done, count - done)) <= 0)
                {
                    throw new EndOfStreamException("WebSocket frame truncated");
                }
            }
            return buffer;
        }
    }
}
