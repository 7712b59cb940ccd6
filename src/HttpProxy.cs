/*
 * Tunnels an RFC connection through an HTTP proxy. SendConnectHandshake writes a CONNECT request
 * for the real host and port through Driver. ReadConnectResponse, called after it, reads the
 * proxy's reply and throws RfcCommunicationException unless the reply is complete and starts with
 * an HTTP/1.0 or HTTP/1.1 2xx status line. Driver must be assigned before either call.
 */
using System;
using System.Text;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// HTTP Proxy used to connect to remote RFC Servers.
    /// </summary>
    internal class HttpProxy {
        private const string CONNECT = "CONNECT ";
        private const string PROXY_BASIC = "Proxy-authorization: Basic ";
        /// <summary>
        /// Both status prefixes are exactly 10 characters, matching the 10 bytes
        /// ReadConnectResponse compares, so only the first digit of the status code is checked.
        /// </summary>
        private const string HEADER_HTTP11_2xx = "HTTP/1.1 2";
        private const string HEADER_HTTP1_2xx = "HTTP/1.0 2";

        private readonly string realHost;
        private readonly int realPort;
        private readonly string proxyUser;
        private readonly string proxyPasswd;

        internal RfcAbstractChannelDriver Driver { get; set; }

        /// <summary>
        /// Constructs the HttpProxy.
        /// </summary>
        /// <param name="realHost">Real Hostname or ip address of RFC Server.</param>
        /// <param name="realPort">Real port of RFC Server.</param>
        /// <param name="proxyUser">Proxy User used for authentication. Null if no Proxy User and Passwd should be sent.</param>
        /// <param name="proxyPasswd">Passwd of the Proxy User.</param>
        internal HttpProxy(string realHost, int realPort, string proxyUser, string proxyPasswd) {
            this.realHost = realHost;
            this.realPort = realPort;
            this.proxyUser = proxyUser;
            this.proxyPasswd = proxyPasswd;
        }

        internal void SendConnectHandshake() {
            StringBuilder b = new StringBuilder(200);
            // For realHost "h" and realPort 3300 the request line is "CONNECT h:3300 HTTP/1.1".
            b.Append(CONNECT).Append(realHost).Append(':').Append(realPort).Append(" HTTP/1.1");
            b.Append("\r\n").Append("Host: ").Append(realHost).Append("\r\n");
            // Credentials are sent only when both user and password are non-null; otherwise the
            // request carries no authorization header.
            if (proxyUser != null && proxyPasswd != null) {
                string userAndPasswd = new StringBuilder(80).Append(proxyUser).Append(':').Append(proxyPasswd).ToString();
                b.Append(PROXY_BASIC).Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPasswd))).Append("\r\n");
            }
            // The empty line ends the header block; without it the proxy keeps waiting for more
            // headers.
            b.Append("\r\n");
            byte[] data = Encoding.UTF8.GetBytes(b.ToString());
            Driver.Write(data, data.Length);
            Driver.WriteFlush();
        }

        /// <summary>
        /// Read response of proxy.
        /// </summary>
        internal void ReadConnectResponse() {
            byte[] buffer = new byte[500];
            int pos = 0;
            bool startTagNotEqualToEndTag = true;
            // The end-tag check runs only once at least 9 bytes are buffered. Reading stops when
            // the helper reports the end tag or the 500-byte buffer is full, and in the second
            // case the flag stays true.
            while (pos < buffer.Length && (pos < 9 || (startTagNotEqualToEndTag = !WebSocketHelper.IsEndTag(buffer, pos)))) {
                int read = Driver.Read(buffer, pos, buffer.Length - pos);
                if (read == 0) {
                    throw new RfcCommunicationException(CPIC_CM.CM_CONVERSATION_FAILED, "Proxy-Handshake failed: end of stream, read: " + pos + " bytes, " + Encoding.UTF8.GetString(buffer, 0, pos), RfcBaseException.NCO_INVALID_PROTOCOL);
                }
                pos += read;
            }
            // Only the first 10 bytes of the reply are taken as the status prefix.
            string header = Encoding.UTF8.GetString(buffer, 0, 10);
            // This branch is reached when the buffer filled up before the end tag was seen.
            if (startTagNotEqualToEndTag) {
                throw new RfcCommunicationException("Proxy-Handshake failed: end tag not read: " + header, RfcBaseException.NCO_INVALID_PROTOCOL);
            }
            // The comparison ignores case. For example, "HTTP/1.1 200 ..." passes, while "HTTP/1.1
            // 407 ..." fails because its 10th character is "4".
            if (!header.Equals(HEADER_HTTP1_2xx, StringComparison.OrdinalIgnoreCase) && !header.Equals(HEADER_HTTP11_2xx, StringComparison.OrdinalIgnoreCase)) {
                throw new RfcCommunicationException("Proxy-Handshake failed: response does not return a 2xx value: " + Encoding.UTF8.GetString(buffer, 0, pos), RfcBaseException.NCO_INVALID_PROTOCOL);
            }
        }
    }
}
