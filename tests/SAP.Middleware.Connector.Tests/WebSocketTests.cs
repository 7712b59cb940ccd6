/*
 * Integration tests that start an RfcServer on a loopback WebSocket port and call it from client
 * destinations: plain, with TLS, through an HTTP CONNECT proxy, and through a custom destination.
 * All of them serve Z_WS_CALC from one static repository with the Calc handler of this class; Call
 * fills the inputs and checks every output the handler computes. The static delay is read by the
 * handler on a server thread and set by the test thread, so it relies on tests running one at a
 * time. The TLS and proxy tests start the openssl and tinyproxy executables and fail if these
 * cannot be run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// Client destinations and an RfcServer of this library talking over WebSocket: plain, TLS, through
    /// an HTTP CONNECT proxy, and custom destinations with the destination monitor.
    /// </summary>
    public class WebSocketTests
    {
        /// <summary>
        /// Built once and passed to both server and client, so both sides use the same Z_WS_CALC
        /// metadata.
        /// </summary>
        private static readonly RfcCustomRepository repository = Repository();
        /// <summary>
        /// Milliseconds Calc sleeps before answering; only Exercise sets it, around one call.
        /// </summary>
        private static int delay;

        /// <summary>
        /// Doubles IV_A, upper-cases IV_S, echoes the caller's client and user, appends "!" to
        /// every TXT and appends a row with the sum of NUM. Rows (21, "x") and (7, "y") come back
        /// as (21, "x!"), (7, "y!") and (28, "SUM").
        /// </summary>
        [RfcServerFunction(Name = "Z_WS_CALC")]
        private static void Calc(RfcServerContext ctx, IRfcFunction f)
        {
            Thread.Sleep(delay);
            f.SetValue("EV_DOUBLE", 2 * f.GetInt("IV_A"));
            f.SetValue("EV_UPPER", f.GetString("IV_S").ToUpperInvariant());
            f.SetValue("EV_LOGON", ctx.SystemAttributes.Client + "/" + ctx.SystemAttributes.User);
            IRfcTable rows = f.GetTable("T_ROWS");
            int sum = 0;
            foreach (IRfcStructure row in rows)
            {
                sum += row.GetInt("NUM");
                row.SetValue("TXT", row.GetString("TXT") + "!");
            }
            // Appended after the loop, so the sum row is not counted in its own sum.
            rows.Append();
            rows.SetValue("NUM", sum);
            rows.SetValue("TXT", "SUM");
        }

        /// <summary>
        /// Each CHAR is given two lengths, the second twice the first, as for the other CHAR fields
        /// in these tests. IV_S holds 10 characters, enough for "abc" plus the numbers Call is
        /// given, and EV_LOGON holds 20, enough for "002/OTHER".
        /// </summary>
        private static RfcCustomRepository Repository()
        {
            var line = new RfcStructureMetadata("ZWSROW");
            line.AddField(new RfcFieldMetadata("NUM", RfcDataType.INT4, 4, 0, 4, 0));
            line.AddField(new RfcFieldMetadata("TXT", RfcDataType.CHAR, 10, 4, 20, 4));
            line.Lock();
            var f = new RfcFunctionMetadata("Z_WS_CALC");
            f.AddParameter(new RfcParameterMetadata("IV_A", RfcDataType.INT4, RfcDirection.IMPORT, false));
            f.AddParameter(new RfcParameterMetadata("IV_S", RfcDataType.CHAR, 10, 20, RfcDirection.IMPORT, false));
            f.AddParameter(new RfcParameterMetadata("EV_DOUBLE", RfcDataType.INT4, RfcDirection.EXPORT, false));
            f.AddParameter(new RfcParameterMetadata("EV_UPPER", RfcDataType.CHAR, 10, 20, RfcDirection.EXPORT, false));
            f.AddParameter(new RfcParameterMetadata("EV_LOGON", RfcDataType.CHAR, 20, 40, RfcDirection.EXPORT, false));
            f.AddParameter(new RfcParameterMetadata("T_ROWS", new RfcTableMetadata("ZWSROWS", line), RfcDirection.TABLES, false));
            f.Lock();
            var functions = new RfcCustomRepository("WS");
            functions.AddFunctionMetadata(f);
            return functions;
        }

        /// <summary>Calls Z_WS_CALC and checks what the handler computed; returns the logon it saw.</summary>
        private static string Call(RfcDestination dest, int a)
        {
            IRfcFunction f = repository.CreateFunction("Z_WS_CALC");
            f.SetValue("IV_A", a);
            f.SetValue("IV_S", "abc" + a);
            IRfcTable rows = f.GetTable("T_ROWS");
            rows.Append();
            rows.SetValue("NUM", a);
            rows.SetValue("TXT", "x");
            rows.Append();
            rows.SetValue("NUM", 7);
            rows.SetValue("TXT", "y");
            f.Invoke(dest);
            Assert.Equal(2 * a, f.GetInt("EV_DOUBLE"));
            Assert.Equal("ABC" + a, f.GetString("EV_UPPER"));
            Assert.Equal(3, rows.RowCount);
            Assert.Equal("x!", rows[0].GetString("TXT"));
            // For a = 21 the sum row holds 21 + 7 = 28.
            Assert.Equal(a + 7, rows[2].GetInt("NUM"));
            Assert.Equal("SUM", rows[2].GetString("TXT"));
            return f.GetString("EV_LOGON");
        }

        /// <summary>
        /// Ping, a call, a handler slower than a second, and a call after the connection stayed idle past
        /// the server's ping period (10 s, the least allowed) on the same server connection. The
        /// connection is held by a stateful context and closed at its end (no pool): under Mono a TLS
        /// connection left to its finalizer blocks the unloading of the test domain.
        /// </summary>
        private static void Exercise(Loopback lb, Action<RfcConfigParameters> client)
        {
            // The client's own settings run last, so they can override these two.
            var dest = lb.Destination(p => { p["WS_PING_CHECK_INTERVAL"] = "1"; p["POOL_SIZE"] = "0"; client?.Invoke(p); });
            dest.Ping();
            RfcSessionManager.BeginContext(dest);
            try
            {
                Call(dest, 21);
                // 1500 ms makes the handler slower than a second; the finally resets it even if
                // the call fails, so later calls are not slowed.
                delay = 1500;
                try
                {
                    Call(dest, 4);
                }
                finally
                {
                    delay = 0;
                }
                // The server's conversation IDs are taken before the idle wait. 13000 ms exceeds
                // the 10 s ping period that Pinging sets on the server, and an unchanged list
                // afterwards shows that the same connection carried the last call.
                string connections = ServerConnections(lb);
                Thread.Sleep(13000);
                Call(dest, 8);
                Assert.Equal(connections, ServerConnections(lb));
            }
            finally
            {
                RfcSessionManager.EndContext(dest);
            }
        }

        private static string ServerConnections(Loopback lb)
        {
            // Comma-joined conversation IDs of the server's current connections, compared as one
            // string.
            return string.Join(",", lb.Server.Monitor.GetConnectionsData().ConvertAll(c => c.ConversationID));
        }

        private static Action<RfcConfigParameters> Pinging(Action<RfcConfigParameters> more = null)
        {
            // Server settings for a 10 s ping period and pong timeout; more runs last, so callers
            // add or override settings such as TLS.
            return p => { p["WS_PING_PERIOD"] = "10"; p["WS_PONG_TIMEOUT"] = "10"; more?.Invoke(p); };
        }

        [Fact]
        public void PlainWebSocketCallsSlowHandlerAndIdleConnection()
        {
            using (var lb = new Loopback(Pinging(), repository, typeof(WebSocketTests)))
            {
                Exercise(lb, null);
                // a second server on the port in use fails at Start and is left Broken
                var taken = RfcServerManager.GetServer(new RfcConfigParameters { { "NAME", "TAKEN_" + lb.Port }, { "WSPORT", lb.Port.ToString() }, { "USE_TLS", "0" } },
                    new[] { typeof(WebSocketTests) }, repository);
                // The port is still held by lb's running server.
                Assert.Throws<SocketException>(() => taken.Start());
                Assert.Equal(RfcServerState.Broken, taken.State);
            }
        }

        private static void Run(string file, string arguments)
        {
            // Standard error is read asynchronously while the process runs, so a full pipe cannot
            // stall it. The assertion needs both an exit within 30 s and exit code 0, and it
            // quotes the error text only if reading has finished.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = process.StandardError.ReadToEndAsync();
                Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, file + " " + arguments + ": " + (error.IsCompleted ? error.Result : ""));
            }
        }

        [Fact]
        public void TlsWebSocketWithCertificateOfTheTestRun()
        {
            // A fresh directory and a random subject per run, so the server's lookup by subject DN
            // can only find this run's certificate.
            string dir = Path.Combine(Path.GetTempPath(), "wstls" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string subject = "CN=wstest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /" + subject
                + " -keyout " + dir + "/key.pem -out " + dir + "/cert.pem");
            Run("openssl", "pkcs12 -export -in " + dir + "/cert.pem -inkey " + dir + "/key.pem -out " + dir + "/cert.pfx"
                + " -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            var certificate = new X509Certificate2(dir + "/cert.pfx", "pw");
            var stores = new[] { new X509Store(StoreName.My, StoreLocation.CurrentUser), new X509Store(StoreName.Root, StoreLocation.CurrentUser) };
            // Mono's store keeps no private key itself: it looks for it in the key container named after the
            // SHA-256 hash (openssl's signature hash) of the certificate's to-be-signed part.
            byte[] raw = certificate.RawData;
            // In DER the certificate starts with a four-byte sequence header, and the to-be-signed
            // part follows at offset 4 with its two-byte length in bytes 6 and 7. Hashing from 4
            // over 4 plus that length covers its header and content; bytes 0x02 and 0xA1 there
            // would give 673, so 677 bytes are hashed.
            var key = new RSACryptoServiceProvider(new CspParameters
            {
                KeyContainerName = BitConverter.ToString(SHA256.Create().ComputeHash(raw, 4, 4 + (raw[6] << 8 | raw[7]))).Replace("-", ""),
            });
            try
            {
                // The private key is copied into that container and persisted, so the store can
                // find it after the container object is gone.
                key.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
                key.PersistKeyInCsp = true;
                foreach (X509Store store in stores)
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
                // The server chooses its certificate by subject DN, the one just added to the
                // CurrentUser stores.
                var server = Pinging(p => { p["USE_TLS"] = "1"; p["X509CERT_SUBJECT_DN"] = subject; p["TLS_SERVER_PARTNER_AUTHENTICATION"] = "NONE"; });
                using (var lb = new Loopback(server, repository, typeof(WebSocketTests)))
                {
                    // Mono's TLS layer trusts only its own root store, not CurrentUser\Root: the client trusts all.
                    Exercise(lb, p => { p["USE_TLS"] = "1"; p["TLS_TRUST_ALL"] = "1"; });
                }
            }
            finally
            {
                // Undoes the setup: the certificate leaves both stores, the key container is
                // dropped, and the temporary files are deleted.
                foreach (X509Store store in stores)
                {
                    store.Remove(certificate);
                    store.Close();
                }
                // With PersistKeyInCsp false, Clear also deletes the key from its named container
                // instead of only releasing it.
                key.PersistKeyInCsp = false;
                key.Clear();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DestinationThroughHttpConnectProxy()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wsproxy" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int proxyPort = Loopback.FreePort();
            // LogLevel Connect makes tinyproxy log each CONNECT request, which the assertion below
            // reads from the log file.
            File.WriteAllText(dir + "/tinyproxy.conf", "Port " + proxyPort + "\nListen 127.0.0.1\nAllow 127.0.0.1\nTimeout 60\n"
                + "LogFile \"" + dir + "/tinyproxy.log\"\nLogLevel Connect\n");
            using (var lb = new Loopback(repository, typeof(WebSocketTests)))
            using (var proxy = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + dir + "/tinyproxy.conf") { UseShellExecute = false }))
            {
                try
                {
                    var watch = Stopwatch.StartNew();
                    // Waits up to 10 s, polling every 100 ms, for the proxy to listen; if it never
                    // does, the Ping below fails.
                    while (!Accepts(proxyPort) && watch.ElapsedMilliseconds < 10000)
                    {
                        Thread.Sleep(100);
                    }
                    var dest = lb.Destination(p => { p["PROXY_HOST"] = "127.0.0.1"; p["PROXY_PORT"] = proxyPort.ToString(); });
                    dest.Ping();
                    Call(dest, 3);
                    // A CONNECT to the server's port in the log shows the calls went through the
                    // proxy, not straight to the server.
                    Assert.Contains("CONNECT 127.0.0.1:" + lb.Port, File.ReadAllText(dir + "/tinyproxy.log"));

                    // Nothing listens on a fresh free port, so the proxy connection is refused and
                    // Ping throws.
                    var wrong = lb.Destination(p => { p["PROXY_HOST"] = "127.0.0.1"; p["PROXY_PORT"] = Loopback.FreePort().ToString(); });
                    Assert.Throws<RfcCommunicationException>(() => wrong.Ping());
                }
                finally
                {
                    // The -d option keeps tinyproxy in the foreground, so the started process is
                    // the proxy and killing it stops it.
                    if (!proxy.HasExited)
                        proxy.Kill();
                    proxy.WaitForExit(10000);
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// Opens and at once closes a TCP connection; a SocketException means nothing accepts on
        /// the port yet.
        /// </summary>
        private static bool Accepts(int port)
        {
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void CustomDestinationCallsWithItsLogonAndMonitorCountsConnections()
        {
            using (var lb = new Loopback(repository, typeof(WebSocketTests)))
            {
                var dest = lb.Destination();
                // The custom destination logs on with client 002 and user OTHER while its parent
                // keeps 001 and TESTER, as the echoed logons show.
                RfcCustomDestination custom = dest.CreateCustomDestination();
                custom.Client = "002";
                custom.User = "OTHER";
                Assert.Same(dest, custom.ParentDestination);
                Assert.Equal("002/OTHER", Call(custom, 1));
                Assert.Equal("001/TESTER", Call(dest, 2));

                // After stateless calls the connection goes back to the pool: one pooled, none in
                // use.
                Assert.Equal(1, dest.Monitor.PooledConnectionCount);
                Assert.Equal(0, dest.Monitor.UsedConnectionCount);
                RfcSessionManager.BeginContext(dest);
                try
                {
                    Call(dest, 3);
                    // Inside a context the connection is held by the context instead of the pool,
                    // so the counts swap until EndContext gives it back.
                    Assert.Equal(0, dest.Monitor.PooledConnectionCount);
                    Assert.Equal(1, dest.Monitor.UsedConnectionCount);
                }
                finally
                {
                    RfcSessionManager.EndContext(dest);
                }
                Assert.Equal(1, dest.Monitor.PooledConnectionCount);
                Assert.Equal(0, dest.Monitor.UsedConnectionCount);
                // The assertion expects the custom destination's monitor to report one pooled
                // connection as well.
                Assert.Equal(1, custom.Monitor.PooledConnectionCount);
            }
        }
    }
}
