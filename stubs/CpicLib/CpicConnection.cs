// Stand-in for the native CPIC layer, which can't be had. CpicConnection carries the bytes of one
// CPIC conversation (client) or of one registration at a gateway (server) over TCP to the gateway
// stand-in (stubs/Gateway), in a framing of its own described below, and holds the global
// settings of the CPIC layer (DNS cache, socket buffer size, conversation limit, keep-alive,
// logon groups, password scrambling, language keys).
//
// Wire format (the same at the library and at the gateway stand-in)
// -----------------------------------------------------------------
// Every message on the TCP connection is a frame (CpicFrame.cs):
//     type:1 byte | flags:1 byte (bit 0 = end of message) | length:4 bytes big-endian | payload
// Text payloads are UTF-8, "KEY=VALUE" lines ended by '\n'.
//
//   'C' connect   client -> gateway: opens a client conversation. Lines: any of ASHOST, SYSNR,
//                 GWHOST, GWSERV, MSHOST, GROUP, TPNAME, CLIENT, USER given in the destination,
//                 and AS=<name> when the server was chosen by the message server. With TPNAME the
//                 gateway may pair the conversation with that registered program; else it hands
//                 it on to the application server (backend). Answer 'K' with the conversation id
//                 (non-empty text), or 'X' with an error text.
//   'R' register  server -> gateway: PROGRAM_ID=<id>, HOST=<machine name>. Answer 'K' (any text)
//                 or 'X' with an error text. The registration lasts until the TCP connection
//                 closes. A started server (-a<id> -g<host> -x<service>) registers the same way.
//   'B' bind      gateway -> server: payload = conversation id; a client conversation is paired
//                 with this registration. Sent only to an idle registration.
//   'D' data      both ways, inside a conversation: the bytes of a message; the last frame of a
//                 message has the end-of-message flag. The first message of a client
//                 conversation starts with the 12-byte COM header D9 C6 C3 F0..F0 (F0|E3); the
//                 receiver drops 12 bytes at the start of any message beginning with D9 C6 C3.
//   'E' end       server -> gateway: the server ended the conversation (stateless call done,
//                 or answer to an 'E' from the gateway); only now is the registration idle again.
//                 Payload: the number n (decimal text) of client messages the server began to read
//                 in this conversation. After sending 'E' the server ignores all frames until the
//                 next 'B'. The gateway keeps the client's conversation: client messages after the
//                 first n that it had passed on crossed the 'E' and go, with the client's next
//                 ones, to the next idle registration (after its 'B'); if there are none and the
//                 server did not answer the client's last message, the gateway sends 'E' to the
//                 client.
//                 gateway -> server or client: the partner of the conversation is gone.
//                 client -> gateway: the client closes the conversation (then closes the socket).
//   'P' / 'p'     ping from the gateway / pong; the library answers every 'P' with 'p' when the
//                 keep-alive response is on.
//   'L' group     client -> message server (the gateway stand-in's port): GROUP=<group>. Answer 'K'
//                 with one application server a line, "<name> <host> <gateway service>", the
//                 chosen one first (none for a group the message server does not know); the client
//                 then connects to that gateway with 'C'.
//   'G' gateways  server -> message server: GROUP=<group> (may be empty). Answer 'K' with one
//                 gateway a line, "<host> <service> [<snc name>]".
// A message server connection carries one question and one answer, then the client closes it.
// Closing the TCP connection ends a conversation or registration abnormally.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SAP.Middleware.Connector.CpicLib
{
    internal class CpicConnection
    {
        private const int MaxFramePayload = 64 * 1024;
        private const int ComHeaderLength = 12;
        private const int ReceiveWait = 5000;

        // Settings of the whole layer; GeneralConfiguration locks on typeof(CpicConnection).
        internal static uint DNSCacheTTL = 600;
        internal static uint DNSNegativeCacheTTL = 60;
        internal static uint SocketBufferSize = 0;
        private static uint maxConv = 500;
        private static int openConv;
        private static uint keepAliveInterval = 150, keepAliveTimeout = 200, keepAliveResponseTimeout = 60;
        private static bool keepAliveResponseOn = true;
        private static int lastHandle;
        private static readonly Dictionary<string, KeyValuePair<IPAddress[], DateTime>> dnsCache = new Dictionary<string, KeyValuePair<IPAddress[], DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards the inbound state of every connection and the list of registrations; the reader
        /// threads pulse it when a frame arrives.
        /// </summary>
        private static readonly object sync = new object();
        private static readonly List<CpicConnection> registered = new List<CpicConnection>();

        private readonly RfcConnection conn;
        private readonly RfcCancelManager cancelManager;
        private readonly RfcAbstractChannelDriver.RfcProgramType type;

        private TcpClient client;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private readonly MemoryStream output = new MemoryStream();
        private string partner;
        private int handle;
        private string conversationId = "";
        private string asFromMs;
        private string lgKey;

        // Inbound state, guarded by sync.
        private readonly Queue<CpicFrame> inbox = new Queue<CpicFrame>();
        private CpicFrame current;
        private int currentPos;
        private bool atMessageStart = true;
        private bool peerClosed;
        private bool armed;
        private bool discarding;
        private int messagesTaken;

        private long receivingTime, sendingTime;
        private ulong totalReceived, totalSent;

        internal CpicConnection(RfcConnection conn, RfcCancelManager cancelManager, RfcAbstractChannelDriver.RfcProgramType type)
        {
            this.conn = conn;
            this.cancelManager = cancelManager;
            this.type = type;
        }

        #region Settings and helpers of the whole layer

        internal static uint GetMaxConv()
        {
            return maxConv;
        }

        internal static void SetMaxConv(uint value)
        {
            maxConv = value;
        }

        internal static void SetKeepAlivePingInterval(uint interval, uint timeout, bool responseOn, uint responseTimeout)
        {
            keepAliveInterval = interval;
            keepAliveTimeout = timeout;
            keepAliveResponseOn = responseOn;
            keepAliveResponseTimeout = responseTimeout;
        }

        /// <summary>
        /// XOR with a key stream of this layer; applying it twice gives the input back.
        /// </summary>
        internal static unsafe byte[] ScrambleBytes(byte[] data, int len)
        {
            fixed (byte* p = data)
            {
                return ScrambleBytes(p, len);
            }
        }

        internal static unsafe byte[] ScrambleBytes(byte* data, int len)
        {
            byte[] result = new byte[len];
            for (int i = 0; i < len; i++)
            {
                result[i] = (byte)(data[i] ^ 0xF9 ^ (i * 0x3B) ^ (i >> 3));
            }
            return result;
        }

        internal static byte[] UnscrambleBytes(byte[] data, int len)
        {
            return ScrambleBytes(data, len);
        }

        internal static string LangIsoToSap(string iso)
        {
            return RfcUtilities.GetSAPLanguage(iso);
        }

        /// <summary>
        /// Equal names (ignoring case), or names that resolve to a common address.
        /// </summary>
        internal static bool HostsEqual(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress[] x = Resolve(a), y = Resolve(b);
            return x != null && y != null && Array.Exists(x, ip => Array.IndexOf(y, ip) >= 0);
        }

        internal static int LogonGroupsCount()
        {
            return LgSynchronizer.Count;
        }

        internal static Dictionary<string, List<string>> UpdateLogonGroups()
        {
            return LgSynchronizer.Update();
        }

        internal static string LogonGroupsToString()
        {
            return LgSynchronizer.Dump();
        }

        internal static List<LgGatewayEntry> getLgGateways(RfcConfigParameters p)
        {
            CheckUnsupported(p);
            return LgSynchronizer.Gateways(p);
        }

        /// <summary>
        /// Waits up to timeout ms until one of the registrations that wait for a partner gets a
        /// frame (or loses its gateway), and returns it; it is not returned again before
        /// ReAccept or ReListen. On timeout handle is 0 and connBase null.
        /// </summary>
        internal static void Listen(ref int handle, ref RfcConnectionBase connBase, int timeout)
        {
            handle = 0;
            connBase = null;
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (sync)
            {
                do
                {
                    foreach (CpicConnection c in registered)
                    {
                        if (c.armed && (c.inbox.Count > 0 || c.peerClosed))
                        {
                            c.armed = false;
                            handle = c.handle;
                            connBase = c.conn;
                            return;
                        }
                    }
                } while (WaitUntil(end));
            }
        }

        internal static string Option(Dictionary<string, string> options, string key)
        {
            string value;
            return options.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        /// <summary>
        /// Port of a service: a number, sapgwNN (33NN), a name from /etc/services, or, without a
        /// service, basePort + SYSNR.
        /// </summary>
        internal static int ServicePort(string serv, string sysnr, int basePort)
        {
            int nr;
            if (string.IsNullOrEmpty(serv))
            {
                if (int.TryParse(sysnr, out nr))
                {
                    return basePort + nr;
                }
            }
            else if (int.TryParse(serv, out nr))
            {
                return nr;
            }
            else if (serv.Length == 7 && serv.StartsWith("sapgw", StringComparison.OrdinalIgnoreCase) && int.TryParse(serv.Substring(5), out nr))
            {
                return 3300 + nr;
            }
            else
            {
                if (File.Exists("/etc/services"))
                {
                    foreach (string line in File.ReadAllLines("/etc/services"))
                    {
                        string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length > 1 && f[0] == serv && f[1].EndsWith("/tcp") && int.TryParse(f[1].Substring(0, f[1].Length - 4), out nr))
                        {
                            return nr;
                        }
                    }
                }
                if (int.TryParse(sysnr, out nr))
                {
                    return basePort + nr;
                }
            }
            throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "cannot determine the port of service '" + serv + "'", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
        }

        /// <summary>
        /// One question to the message server stand-in and its answer.
        /// </summary>
        internal static string Query(string host, int port, byte type, string text, int timeout)
        {
            using (TcpClient c = Connect(host, port, timeout))
            {
                return Exchange(c.GetStream(), type, text, timeout);
            }
        }

        private static void CheckUnsupported(Dictionary<string, string> options)
        {
            if (Option(options, "SAPROUTER") != null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "SAPROUTER is not supported by this CPIC layer", RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            if (Option(options, "SNC_MODE") == "1")
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "SNC is not supported by this CPIC layer", RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
        }

        /// <summary>
        /// Addresses of a host through the DNS cache; null if the host is unknown.
        /// </summary>
        private static IPAddress[] Resolve(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                return new IPAddress[] { ip };
            }
            KeyValuePair<IPAddress[], DateTime> entry;
            lock (dnsCache)
            {
                if (dnsCache.TryGetValue(host, out entry) && entry.Value > DateTime.UtcNow)
                {
                    return entry.Key;
                }
            }
            IPAddress[] addresses = null;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (SocketException)
            {
            }
            if (addresses != null && addresses.Length == 0)
            {
                addresses = null;
            }
            lock (dnsCache)
            {
                dnsCache[host] = new KeyValuePair<IPAddress[], DateTime>(addresses, DateTime.UtcNow.AddSeconds(addresses == null ? DNSNegativeCacheTTL : DNSCacheTTL));
            }
            return addresses;
        }

        private static TcpClient Connect(string host, int port, int timeout)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "no partner host given", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }
            IPAddress[] addresses = Resolve(host);
            if (addresses == null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_NO_RETRY, "unknown host " + host, RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            // IPv4 addresses first; each address gets a socket of its own family.
            Array.Sort(addresses, (x, y) => (x.AddressFamily == AddressFamily.InterNetwork ? 0 : 1) - (y.AddressFamily == AddressFamily.InterNetwork ? 0 : 1));
            SocketException failure = null;
            foreach (IPAddress address in addresses)
            {
                TcpClient c = new TcpClient(address.AddressFamily);
                try
                {
                    c.NoDelay = true;
                    if (SocketBufferSize != 0)
                    {
                        c.SendBufferSize = c.ReceiveBufferSize = (int)SocketBufferSize;
                    }
                    IAsyncResult ar = c.BeginConnect(address, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeout, false))
                    {
                        throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_RETRY, "timeout during connect to " + host + ":" + port, RfcBaseException.NCO_ERROR_TIMEOUT);
                    }
                    c.EndConnect(ar);
                    return c;
                }
                catch (SocketException e)
                {
                    c.Close();
                    failure = e;
                }
                catch (Exception)
                {
                    c.Close();
                    throw;
                }
            }
            throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_RETRY, "connect to " + host + ":" + port + " failed: " + failure.Message, RfcBaseException.NCO_ERROR_UNSPECIFIED);
        }

        /// <summary>
        /// Sends a question frame and reads the answer: the text of 'K', else an exception.
        /// </summary>
        private static string Exchange(NetworkStream s, byte type, string text, int timeout)
        {
            CpicFrame answer;
            try
            {
                s.ReadTimeout = timeout;
                CpicFrame.Write(s, type, text);
                answer = CpicFrame.Read(s);
                s.ReadTimeout = Timeout.Infinite;
            }
            catch (IOException e)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_RESOURCE_FAILURE_NO_RETRY, "no answer from the partner: " + e.Message, RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            if (answer == null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_RESOURCE_FAILURE_NO_RETRY, "the partner closed the connection", RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            if (answer.Type != CpicFrame.Ok)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_ALLOCATE_FAILURE_NO_RETRY, "refused by the partner: " + answer.Text, RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            return answer.Text;
        }

        private static bool WaitUntil(DateTime end)
        {
            double left = (end - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0)
            {
                return false;
            }
            Monitor.Wait(sync, (int)Math.Min(left, 500));
            return true;
        }

        #endregion

        #region Opening and closing

        internal void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            CheckUnsupported(options);
            string host = Option(options, "GWHOST");
            string serv = Option(options, "GWSERV");
            if (host != null && host.StartsWith("/H/"))
            {
                host = host.Substring(3);
            }
            if (Option(options, "ASHOST") == null && Option(options, "MSHOST") != null)
            {
                string[] server = LgSynchronizer.ChooseServer(options, out lgKey);
                asFromMs = server[0];
                host = server[1];
                serv = server[2];
            }
            else if (host == null)
            {
                host = Option(options, "ASHOST");
            }
            int port = ServicePort(serv, Option(options, "SYSNR"), 3300);

            StringBuilder text = new StringBuilder();
            foreach (string key in new string[] { "ASHOST", "SYSNR", "GWHOST", "GWSERV", "MSHOST", "GROUP", "TPNAME", "CLIENT", "USER" })
            {
                if (Option(options, key) != null)
                {
                    text.Append(key).Append('=').Append(options[key]).Append('\n');
                }
            }
            if (asFromMs != null)
            {
                text.Append("AS=").Append(asFromMs).Append('\n');
            }
            conversationId = Open(host, port, CpicFrame.Connect, text.ToString()).Trim();
            if (conversationId.Length == 0)
            {
                conversationId = handle.ToString("D8");
            }
        }

        internal void RegisterAsServer(Dictionary<string, string> options)
        {
            CheckUnsupported(options);
            string host = Option(options, "GWHOST");
            if (host != null && host.StartsWith("/H/"))
            {
                host = host.Substring(3);
            }
            Register(host, ServicePort(Option(options, "GWSERV"), Option(options, "SYSNR"), 3300), Option(options, "PROGRAM_ID"));
            if (keepAliveInterval > 0)
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            lock (sync)
            {
                armed = true;
                registered.Add(this);
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// A server started with the arguments -a&lt;program id&gt; -g&lt;gateway host&gt;
        /// -x&lt;gateway service&gt; registers at that gateway and serves the conversations it is
        /// given there.
        /// </summary>
        internal void ConnectAsServer(string[] args)
        {
            string programId = null, host = null, serv = null;
            foreach (string arg in args)
            {
                if (arg != null && arg.Length > 2 && arg[0] == '-')
                {
                    switch (arg[1])
                    {
                        case 'a': programId = arg.Substring(2); break;
                        case 'g': host = arg.Substring(2); break;
                        case 'x': serv = arg.Substring(2); break;
                    }
                }
            }
            if (serv == null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "a started server needs the arguments -a<program id> -g<gateway host> -x<gateway service>", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }
            Register(host, ServicePort(serv, null, 3300), programId);
        }

        private void Register(string host, int port, string programId)
        {
            if (host == null || programId == null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PARAMETER_ERROR, "gateway host and program id are needed to register at a gateway", RfcBaseException.NCO_ERROR_MISSING_PARAMETER);
            }
            Open(host, port, CpicFrame.Register, "PROGRAM_ID=" + programId + "\nHOST=" + Environment.MachineName + "\n");
        }

        /// <summary>
        /// Connects, asks the opening question and starts the reader thread; returns the answer.
        /// </summary>
        private string Open(string host, int port, byte question, string text)
        {
            if (Interlocked.Increment(ref openConv) > maxConv)
            {
                Interlocked.Decrement(ref openConv);
                throw new RfcCommunicationException(CPIC_CM.CM_RESOURCE_FAILURE_NO_RETRY, "maximum number of CPIC conversations reached: " + maxConv, RfcBaseException.NCO_ERROR_RESOURCE);
            }
            int timeout = (int)RfcAbstractChannelDriver.GetClientConnectTimeout();
            TcpClient c = null;
            try
            {
                c = Connect(host, port, timeout);
                NetworkStream s = c.GetStream();
                string answer = Exchange(s, question, text, timeout);
                client = c;
                stream = s;
                partner = host + ":" + port;
                handle = Interlocked.Increment(ref lastHandle);
                Thread reader = new Thread(ReadLoop);
                reader.IsBackground = true;
                reader.Name = "CPIC reader " + partner;
                reader.Start(s);
                if (conn != null && RfcUtilities.IsTraceOn(conn.TraceLevel, RfcTracing.Common))
                {
                    RfcTrace.WriteText("CPIC {0} to {1}: {2}", type, partner, answer);
                }
                return answer;
            }
            catch (Exception)
            {
                if (c != null)
                {
                    c.Close();
                }
                Interlocked.Decrement(ref openConv);
                throw;
            }
        }

        /// <summary>
        /// Ends the conversation and the registration.
        /// </summary>
        internal void Close()
        {
            TcpClient c;
            bool inConversation;
            string taken;
            lock (sync)
            {
                taken = messagesTaken.ToString();
                registered.Remove(this);
                c = client;
                client = null;
                inConversation = conversationId.Length > 0;
                conversationId = "";
                handle = 0;
                armed = false;
                Monitor.PulseAll(sync);
            }
            if (c == null)
            {
                return;
            }
            try
            {
                if (inConversation)
                {
                    lock (writeLock)
                    {
                        CpicFrame.Write(stream, CpicFrame.End, taken);
                    }
                }
            }
            catch (Exception)
            {
            }
            c.Close();
            Interlocked.Decrement(ref openConv);
        }

        private void ReadLoop(object state)
        {
            NetworkStream s = (NetworkStream)state;
            try
            {
                CpicFrame f;
                while ((f = CpicFrame.Read(s)) != null)
                {
                    if (f.Type == CpicFrame.Ping)
                    {
                        if (keepAliveResponseOn)
                        {
                            lock (writeLock)
                            {
                                CpicFrame.Write(s, CpicFrame.Pong, "");
                            }
                        }
                        continue;
                    }
                    lock (sync)
                    {
                        if (discarding && f.Type != CpicFrame.Bind)
                        {
                            continue;
                        }
                        discarding = false;
                        inbox.Enqueue(f);
                        Monitor.PulseAll(sync);
                    }
                }
            }
            catch (Exception)
            {
                // closed locally or by the partner
            }
            lock (sync)
            {
                peerClosed = true;
                Monitor.PulseAll(sync);
            }
        }

        #endregion

        #region Server conversations

        /// <summary>
        /// Waits up to timeout ms (-1: no limit) for a conversation on this registration.
        /// </summary>
        internal int Accept(int timeout)
        {
            DateTime end = timeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeout);
            lock (sync)
            {
                do
                {
                    while (inbox.Count > 0)
                    {
                        CpicFrame f = inbox.Dequeue();
                        if (f.Type == CpicFrame.Bind)
                        {
                            conversationId = f.Text;
                            current = null;
                            atMessageStart = true;
                            messagesTaken = 0;
                            return (int)CPIC_CM.CM_OK;
                        }
                    }
                    if (peerClosed)
                    {
                        throw Lost();
                    }
                } while (WaitUntil(end));
            }
            return (int)CPIC_CM.CM_TIMEOUT;
        }

        /// <summary>
        /// Waits until data of the conversation can be read, without taking it.
        /// </summary>
        internal unsafe void CpicReceive(int* rc)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ReceiveWait);
            lock (sync)
            {
                do
                {
                    if (current != null && currentPos < current.Payload.Length)
                    {
                        *rc = (int)CPIC_CM.CM_OK;
                        return;
                    }
                    while (inbox.Count > 0)
                    {
                        if (inbox.Peek().Type == CpicFrame.Data)
                        {
                            *rc = (int)CPIC_CM.CM_OK;
                            return;
                        }
                        if (inbox.Dequeue().Type == CpicFrame.End)
                        {
                            throw Ended();
                        }
                    }
                    if (peerClosed)
                    {
                        throw Lost();
                    }
                } while (WaitUntil(end));
            }
            *rc = (int)CPIC_CM.CM_TIMEOUT;
        }

        /// <summary>
        /// Ends the current conversation (the gateway gets 'E') and waits for the next one.
        /// </summary>
        internal int ReAccept()
        {
            bool ended;
            string taken;
            lock (sync)
            {
                taken = messagesTaken.ToString();
                ended = conversationId.Length > 0;
                if (ended)
                {
                    conversationId = "";
                    inbox.Clear();
                    current = null;
                    atMessageStart = true;
                    discarding = true;
                }
                output.SetLength(0);
                armed = true;
                Monitor.PulseAll(sync);
            }
            if (ended && stream != null)
            {
                try
                {
                    lock (writeLock)
                    {
                        CpicFrame.Write(stream, CpicFrame.End, taken);
                    }
                }
                catch (Exception)
                {
                    // a lost gateway shows in the reader thread
                }
            }
            return 0;
        }

        /// <summary>
        /// Keeps the conversation and waits for the partner's next message.
        /// </summary>
        internal int ReListen(RfcConnection c)
        {
            lock (sync)
            {
                armed = true;
                Monitor.PulseAll(sync);
            }
            return 0;
        }

        internal void ReListenNonBlocking(RfcConnection c)
        {
            ReListen(c);
        }

        #endregion

        #region Reading and writing

        /// <summary>
        /// Reads exactly count bytes of the conversation (buffer null: skips them).
        /// </summary>
        internal int Read(byte[] buffer, int offset, int count)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int done = 0;
            lock (sync)
            {
                while (done < count)
                {
                    if (current != null && currentPos < current.Payload.Length)
                    {
                        int n = Math.Min(count - done, current.Payload.Length - currentPos);
                        if (buffer != null)
                        {
                            Buffer.BlockCopy(current.Payload, currentPos, buffer, offset + done, n);
                        }
                        currentPos += n;
                        done += n;
                        if (currentPos == current.Payload.Length)
                        {
                            atMessageStart = current.IsEndOfMessage;
                        }
                    }
                    else if (inbox.Count > 0)
                    {
                        TakeFrame();
                    }
                    else if (peerClosed)
                    {
                        throw Lost();
                    }
                    else if (cancelManager != null && cancelManager.IsCanceled())
                    {
                        throw new RfcCommunicationCanceledException("This call was canceled.");
                    }
                    else
                    {
                        Monitor.Wait(sync, 500);
                    }
                }
            }
            receivingTime += watch.ElapsedMilliseconds;
            totalReceived += (ulong)count;
            return count;
        }

        /// <summary>
        /// Makes the next frame current; drops the COM header at the start of a message.
        /// </summary>
        private void TakeFrame()
        {
            CpicFrame f = inbox.Dequeue();
            if (f.Type == CpicFrame.End)
            {
                throw Ended();
            }
            if (f.Type != CpicFrame.Data)
            {
                return;
            }
            if (atMessageStart)
            {
                messagesTaken++;
            }
            current = f;
            currentPos = 0;
            byte[] p = f.Payload;
            if (atMessageStart && p.Length >= ComHeaderLength && p[0] == 0xD9 && p[1] == 0xC6 && p[2] == 0xC3)
            {
                currentPos = ComHeaderLength;
            }
            atMessageStart = currentPos == p.Length && f.IsEndOfMessage;
        }

        /// <summary>
        /// Drops the rest of the current inbound message.
        /// </summary>
        internal void CpicReceiveFlush()
        {
            lock (sync)
            {
                while (!ReadFlushed)
                {
                    Read(null, 0, current != null && currentPos < current.Payload.Length ? current.Payload.Length - currentPos : 1);
                }
            }
        }

        internal bool ReadFlushed
        {
            get
            {
                lock (sync)
                {
                    return atMessageStart && (current == null || currentPos == current.Payload.Length);
                }
            }
        }

        internal void ResetBuffer(bool forRead)
        {
            if (forRead)
            {
                lock (sync)
                {
                    if (current != null)
                    {
                        currentPos = current.Payload.Length;
                    }
                }
            }
            else
            {
                output.SetLength(0);
            }
        }

        internal void Write(byte[] buffer, int count)
        {
            output.Write(buffer, 0, count);
        }

        /// <summary>
        /// Sends the written bytes as one message.
        /// </summary>
        internal void WriteFlush()
        {
            int length = (int)output.Length;
            if (length == 0)
            {
                return;
            }
            NetworkStream s = stream;
            if (s == null || client == null)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_PROGRAM_STATE_CHECK, "the CPIC connection is closed", RfcBaseException.NCO_ERROR_INVALID_STATE);
            }
            Stopwatch watch = Stopwatch.StartNew();
            byte[] data = output.GetBuffer();
            try
            {
                lock (writeLock)
                {
                    for (int offset = 0; offset < length; offset += MaxFramePayload)
                    {
                        int n = Math.Min(MaxFramePayload, length - offset);
                        CpicFrame.Write(s, CpicFrame.Data, offset + n == length ? CpicFrame.EndOfMessage : (byte)0, data, offset, n);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                throw new RfcCommunicationException(CPIC_CM.CM_RESOURCE_FAILURE_NO_RETRY, "sending to " + partner + " failed: " + e.Message, RfcBaseException.NCO_ERROR_UNSPECIFIED);
            }
            finally
            {
                output.SetLength(0);
            }
            sendingTime += watch.ElapsedMilliseconds;
            totalSent += (ulong)length;
        }

        private RfcCommunicationException Ended()
        {
            return new RfcCommunicationException(CPIC_CM.CM_BREAK_POINT, "conversation " + conversationId + " ended by the partner", RfcBaseException.NCO_ERROR_UNSPECIFIED);
        }

        private RfcCommunicationException Lost()
        {
            return new RfcCommunicationException(CPIC_CM.CM_RESOURCE_FAILURE_NO_RETRY, "connection to " + partner + " lost", RfcBaseException.NCO_ERROR_UNSPECIFIED);
        }

        #endregion

        #region Attributes

        internal int Handle => handle;

        internal string ConversationID => conversationId;

        internal string AsFromMs => asFromMs;

        internal bool ApplicationServerUnavailable()
        {
            return asFromMs != null && !LgSynchronizer.Contains(lgKey, asFromMs);
        }

        internal bool IsSncOn => false;

        internal string SncPartnerName => null;

        internal byte[] SncPartnerKey => null;

        internal long ReceivingTime => receivingTime;

        internal long SendingTime => sendingTime;

        internal ulong TotalReceivedBytes => totalReceived;

        internal ulong TotalSentBytes => totalSent;

        internal void ResetRfcPerformanceCounters()
        {
            receivingTime = sendingTime = 0;
            totalReceived = totalSent = 0;
        }

        public void WriteTo(RfcTrace trace)
        {
            trace.Writer.WriteLine("CPIC {0} handle {1} partner {2} conversation {3}{4}", type, handle, partner, conversationId,
                asFromMs == null ? "" : " AS " + asFromMs);
        }

        #endregion
    }
}
