using System;
using System.Text;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// The passport that travels with a call for end-to-end trace correlation. In the RFC header it
    /// is sent in binary form (RFCID.ThClientId), in the WebSocket handshake as the hex string of
    /// the same bytes (header sap-passport).
    /// </summary>
    /// <remarks>
    /// Binary layout (version 3, numbers big-endian, character fields blank-padded):
    /// eyecatcher "*TH*" (4), version (1), length (2), trace flags (2), system ID (32),
    /// service (2), user (32), action (40), action type (2), previous system ID (32),
    /// transaction ID (32), client (3), system type (2), root context ID (16),
    /// connection ID (16), connection counter (4), variable part count (2),
    /// variable part offset (2), eyecatcher "*TH*" (4): 230 bytes. A passport read from the
    /// partner keeps all of its bytes, so whatever follows the fixed part is sent on unchanged.
    /// </remarks>
    public class RfcPassport : IDisposable
    {
        private static readonly byte[] EYECATCHER = { (byte)'*', (byte)'T', (byte)'H', (byte)'*' };
        private const int FIXED_LENGTH = 230;
        private const int OFFSET_LENGTH = 5;
        private const int OFFSET_USER = 43;
        private const int LENGTH_USER = 32;
        private const int OFFSET_TRANSACTION_ID = 149;
        private const int LENGTH_TRANSACTION_ID = 32;
        private const int OFFSET_CLIENT = 181;
        private const int LENGTH_CLIENT = 3;
        private const int OFFSET_ROOT_CONTEXT_ID = 186;
        private const int OFFSET_CONNECTION_ID = 202;
        private const int OFFSET_CONNECTION_COUNTER = 218;

        private readonly byte[] data;
        private bool disposed;

        /// <summary>
        /// Reads a passport from its hex string form (the value of the sap-passport header).
        /// </summary>
        public RfcPassport(string passport)
        {
            if (passport == null || (passport = passport.Trim()).Length % 2 != 0)
            {
                throw new RfcPassportException("invalid passport: odd number of hex digits or null");
            }
            byte[] buffer = new byte[passport.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                int high = HexValue(passport[2 * i]);
                int low = HexValue(passport[2 * i + 1]);
                if (high < 0 || low < 0)
                {
                    throw new RfcPassportException("invalid passport: not a hex string");
                }
                buffer[i] = (byte)((high << 4) | low);
            }
            Check(buffer, buffer.Length);
            data = buffer;
        }

        /// <summary>
        /// Reads a passport from its binary form.
        /// </summary>
        public RfcPassport(byte[] buffer, int offset, int length)
        {
            if (buffer == null || offset < 0 || length < 0 || offset + length > buffer.Length)
            {
                throw new RfcPassportException("invalid passport: buffer too small");
            }
            data = new byte[length];
            Buffer.BlockCopy(buffer, offset, data, 0, length);
            Check(data, length);
        }

        private static void Check(byte[] buffer, int length)
        {
            if (length < FIXED_LENGTH)
            {
                throw new RfcPassportException("invalid passport: " + length + " bytes are less than " + FIXED_LENGTH);
            }
            for (int i = 0; i < EYECATCHER.Length; i++)
            {
                if (buffer[i] != EYECATCHER[i])
                {
                    throw new RfcPassportException("invalid passport: eyecatcher missing");
                }
            }
            int declaredLength = (buffer[OFFSET_LENGTH] << 8) | buffer[OFFSET_LENGTH + 1];
            if (declaredLength < FIXED_LENGTH || declaredLength > length)
            {
                throw new RfcPassportException("invalid passport: length " + declaredLength + " does not fit " + length + " bytes");
            }
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        public int ConnectionCounter
        {
            get
            {
                byte[] d = data;
                return (d[OFFSET_CONNECTION_COUNTER] << 24) | (d[OFFSET_CONNECTION_COUNTER + 1] << 16)
                    | (d[OFFSET_CONNECTION_COUNTER + 2] << 8) | d[OFFSET_CONNECTION_COUNTER + 3];
            }
            set
            {
                byte[] d = data;
                d[OFFSET_CONNECTION_COUNTER] = (byte)(value >> 24);
                d[OFFSET_CONNECTION_COUNTER + 1] = (byte)(value >> 16);
                d[OFFSET_CONNECTION_COUNTER + 2] = (byte)(value >> 8);
                d[OFFSET_CONNECTION_COUNTER + 3] = (byte)value;
            }
        }

        public Guid ConnectionId
        {
            get { return GetGuid(OFFSET_CONNECTION_ID); }
            set { Buffer.BlockCopy(value.ToByteArray(), 0, data, OFFSET_CONNECTION_ID, 16); }
        }

        public Guid RootContextId
        {
            get { return GetGuid(OFFSET_ROOT_CONTEXT_ID); }
        }

        /// <summary>
        /// The transaction ID, 32 characters (a GUID written as hex digits).
        /// </summary>
        public string TransactionId
        {
            get { return GetString(OFFSET_TRANSACTION_ID, LENGTH_TRANSACTION_ID); }
        }

        public string User
        {
            get { return GetString(OFFSET_USER, LENGTH_USER); }
            set { SetString(OFFSET_USER, LENGTH_USER, value); }
        }

        public string Client
        {
            get { return GetString(OFFSET_CLIENT, LENGTH_CLIENT); }
            set { SetString(OFFSET_CLIENT, LENGTH_CLIENT, value); }
        }

        private Guid GetGuid(int offset)
        {
            byte[] bytes = new byte[16];
            Buffer.BlockCopy(data, offset, bytes, 0, 16);
            return new Guid(bytes);
        }

        private string GetString(int offset, int length)
        {
            return Encoding.UTF8.GetString(data, offset, length).TrimEnd(' ', '\0');
        }

        private void SetString(int offset, int length, string value)
        {
            byte[] d = data;
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            int count = Math.Min(bytes.Length, length);
            Buffer.BlockCopy(bytes, 0, d, offset, count);
            for (int i = offset + count; i < offset + length; i++)
            {
                d[i] = (byte)' ';
            }
        }

        /// <summary>
        /// Writes the binary form into buffer, which is enlarged if it is too small, and returns
        /// its length.
        /// </summary>
        public int Serialize(ref byte[] buffer)
        {
            if (disposed)
            {
                return 0;
            }
            byte[] d = data;
            if (buffer == null || buffer.Length < d.Length)
            {
                buffer = new byte[d.Length];
            }
            Buffer.BlockCopy(d, 0, buffer, 0, d.Length);
            return d.Length;
        }

        /// <summary>
        /// Returns the hex string form, as sent in the sap-passport header.
        /// </summary>
        public string Serialize()
        {
            if (disposed)
            {
                return null;
            }
            byte[] d = data;
            StringBuilder sb = new StringBuilder(d.Length * 2);
            foreach (byte b in d)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ends the use of this passport: it is not serialized any more.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }

        public override string ToString()
        {
            return "RfcPassport root context ID " + RootContextId + ", transaction ID " + TransactionId
                + ", connection ID " + ConnectionId + ", connection counter " + ConnectionCounter;
        }
    }
}
