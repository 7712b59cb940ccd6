/*
 * Four regression checks on connector internals. A server limited to one connection must keep that
 * limit after a configuration change, tested with raw TCP clients that send a WebSocket upgrade. A
 * passport test holds the lock the Register methods take and checks that Unregister waits for it.
 * A buffered driver over a real socket must read across its buffer and report an early end of
 * stream as RfcCommunicationException. Finally, a basXML response with a table field the client
 * lacks must still fill the fields around it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// Slips in the server's connection limit across a configuration update, passport
    /// handler registration, the buffered channel driver, and attributes inside skipped basXML content.
    /// </summary>
    public class SlipTests
    {
        /// <summary>
        /// Supplies parameters only for its own NAME; Change raises ConfigurationChanged with a
        /// CHANGED event carrying one key.
        /// </summary>
        private sealed class ServerConfiguration : IServerConfiguration
        {
            internal readonly RfcConfigParameters Parameters = new RfcConfigParameters();

            public RfcConfigParameters GetParameters(string serverName)
            {
                // Any other server name gets null.
                return serverName == Parameters["NAME"] ? Parameters : null;
            }

            public bool ChangeEventsSupported()
            {
                // Returning true lets the manager subscribe to ConfigurationChanged; Change
                // invokes the event directly, so it needs a subscriber first.
                return true;
            }

            public event RfcServerManager.ConfigurationChangeHandler ConfigurationChanged;

            internal void Change(string key, string value)
            {
                ConfigurationChanged(Parameters["NAME"], new RfcConfigurationEventArgs(RfcConfigParameters.EventType.CHANGED, new RfcConfigParameters { { key, value } }));
            }
        }

        private static TcpClient Connect(int port)
        {
            var client = new TcpClient();
            // Retries every 100 ms while the server starts; once i reaches 50 the SocketException
            // is no longer caught and fails the test.
            for (int i = 0; !client.Connected; i++)
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
            // 1.5 s is short enough that Answers gives false for a connection that is merely
            // waiting, instead of blocking.
            client.ReceiveTimeout = 1500;
            return client;
        }

        /// <summary>Sends a WebSocket upgrade request; true if the server answers it within the receive timeout.</summary>
        private static bool Answers(TcpClient client)
        {
            // Only whether any byte comes back is checked, not the content of the response.
            byte[] request = Encoding.ASCII.GetBytes("GET /sap/bc/rfc HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            try
            {
                // A read timeout surfaces as IOException and counts as no answer; 0 bytes means
                // the server closed the stream.
                return client.GetStream().Read(new byte[1], 0, 1) > 0;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>A configuration update must not reset the count of open connections.</summary>
        [Fact]
        public void ConnectionLimitHoldsAfterConfigurationUpdate()
        {
            int port = Loopback.FreePort();
            var configuration = new ServerConfiguration();
            configuration.Parameters["NAME"] = "SLIPS_LIMIT";
            configuration.Parameters["WSPORT"] = port.ToString();
            configuration.Parameters["USE_TLS"] = "0";
            // One slot: a second connection must wait until the first closes.
            configuration.Parameters["CONNECTION_COUNT"] = "1";
            RfcServerManager.RegisterServerConfiguration(configuration);
            RfcServer server = null;
            TcpClient first = null, second = null, third = null;
            try
            {
                server = RfcServerManager.GetServer("SLIPS_LIMIT", new[] { typeof(SlipTests) }, new RfcCustomRepository("SLIPS"));
                server.Start();
                first = Connect(port);
                Assert.True(Answers(first));
                configuration.Change("TRACE", "0");     // a MODIFY key: applied to the running server
                second = Connect(port);
                Assert.False(Answers(second));          // waits for the only slot
                first.Close();                          // frees it for the second
                third = Connect(port);
                // The second client took the freed slot, so the limit must hold the third off.
                Assert.False(Answers(third), "served beyond the connection limit");
            }
            finally
            {
                // Clients close before shutdown, and unregistering the configuration frees the
                // name SLIPS_LIMIT for later runs.
                foreach (TcpClient client in new[] { first, second, third })
                {
                    client?.Close();
                }
                server?.Shutdown(true);
                RfcServerManager.UnregisterServerConfiguration(configuration);
            }
        }

        private sealed class ClientPassportHandler : IRfcClientPassportHandler
        {
            public void OnCallStart(ref RfcPassport passport, Guid connectionID, string systemID, string functionName) { }

            public void OnCallEnd(RfcPassport passport, Guid connectionID, string systemID, string functionName, RfcCallStatistics statistics) { }
        }

        private sealed class ServerPassportHandler : IRfcServerPassportHandler
        {
            public void OnCallStart(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName) { }

            public void OnCallEnd(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName, RfcCallStatistics statistics) { }
        }

        /// <summary>Register and unregister of a passport handler exclude each other.</summary>
        [Fact]
        public void PassportUnregisterWaitsWhileRegisterHoldsItsLock()
        {
            var client = new ClientPassportHandler();
            var server = new ServerPassportHandler();
            RfcPassportManager.RegisterClientPassportHandler(client);
            RfcPassportManager.RegisterServerPassportHandler(server);
            try
            {
                var unregisterClient = new Thread(() => RfcPassportManager.UnregisterClientPassportHandler(client));
                var unregisterServer = new Thread(() => RfcPassportManager.UnregisterServerPassportHandler(server));
                lock (typeof(RfcPassportManager))       // the lock the Register methods take
                {
                    unregisterClient.Start();
                    unregisterServer.Start();
                    // 300 ms lets both threads reach the lock; both still alive shows Unregister
                    // is blocked behind it.
                    Thread.Sleep(300);
                    Assert.True(unregisterClient.IsAlive && unregisterServer.IsAlive);
                }
                // Once the lock is released, both must finish within 5 s.
                Assert.True(unregisterClient.Join(5000) && unregisterServer.Join(5000));
                Assert.Null(RfcPassportManager.ServerPassportHandler);
            }
            finally
            {
                // If an assertion failed early, this still removes the handlers, so they do not
                // leak into other tests.
                RfcPassportManager.UnregisterClientPassportHandler(client);
                RfcPassportManager.UnregisterServerPassportHandler(server);
            }
        }

        /// <summary>
        /// Over a WebSocket driver the count is ignored and the end of stream is thrown below, so this
        /// takes the buffered driver over a plain TcpDriver, where a refill reads exactly what it asks for.
        /// </summary>
        [Fact]
        public void BufferedDriverReadsMoreThanItsBufferAndFailsAtEndOfStream()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var peer = new TcpClient())
            {
                peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                var control = new RfcConnection(0).control;
                var tcp = new TcpDriver(listener.AcceptTcpClient(), false, control, RfcAbstractChannelDriver.RfcProgramType.WEBSOCKET, null);
                listener.Stop();
                tcp.Accept(-1);
                var driver = new BufferedChannelDriver(tcp, RfcAbstractChannelDriver.RfcProgramType.WEBSOCKET);
                // Three buffer sizes of random bytes with a fixed seed, so one read has to refill
                // the buffer several times.
                byte[] data = new byte[3 * RfcAbstractChannelDriver.BUFFER_SIZE];
                new Random(11).NextBytes(data);
                peer.GetStream().Write(data, 0, data.Length);
                byte[] head = new byte[10], rest = new byte[data.Length - 10];
                // A 10-byte read first leaves the buffer partly used, so the long read starts
                // mid-buffer and crosses several refills.
                Assert.Equal(head.Length, driver.Read(head, head.Length));
                Assert.Equal(rest.Length, driver.Read(rest, rest.Length));
                Assert.Equal(data, head.Concat(rest).ToArray());

                // Only 50 bytes arrive before the peer closes, so the next 100-byte read cannot be
                // completed.
                peer.GetStream().Write(data, 0, 50);
                peer.Close();   // end of stream in the middle of the next read
                Exception error = null;
                // The read runs on a background thread, so if it hangs the Join timeout fails the
                // test instead of stalling the run.
                var reader = new Thread(() => { try { driver.Read(new byte[100], 100); } catch (Exception e) { error = e; } }) { IsBackground = true };
                reader.Start();
                Assert.True(reader.Join(5000), "read at end of stream does not return");
                Assert.IsType<RfcCommunicationException>(error);
                driver.Close();
            }
        }

        [RfcServerFunction(Name = "Z_SLIP_STRUCT")]
        private static void Struct(RfcServerContext ctx, IRfcFunction f)
        {
            // A, a row in T, then B: in the response T lies between the two fields the client
            // knows.
            IRfcStructure es = f.GetStructure("ES");
            es.SetValue("A", "AAAA");
            es.GetTable("T").Append();
            es.SetValue("B", "BBBB");
        }

        /// <summary>The server's ES has a table field T (written with a "lines" attribute) that the client's lacks.</summary>
        private static RfcCustomRepository StructRepository(bool withTable)
        {
            var es = new RfcStructureMetadata("ZSLIP");
            es.AddField(new RfcFieldMetadata("A", RfcDataType.CHAR, 4, 0, 8, 0));
            if (withTable)
            {
                var line = new RfcStructureMetadata("ZSLIPLINE");
                line.AddField(new RfcFieldMetadata("N", RfcDataType.INT4, 4, 0, 4, 0));
                line.Lock();
                es.AddField(new RfcFieldMetadata("T", new RfcTableMetadata("ZSLIPTAB", line), 4, 8));
            }
            // The table adds 8 to B's offsets and to both total lengths, e.g. B moves from 4 and 8
            // to 12 and 16.
            int offset = withTable ? 8 : 0;
            es.AddField(new RfcFieldMetadata("B", RfcDataType.CHAR, 4, 4 + offset, 8, 8 + offset));
            es.SetTotalLength(8 + offset, 16 + offset);
            es.Lock();
            // BasXmlEnabled makes this function's call use basXML.
            var f = new RfcFunctionMetadata("Z_SLIP_STRUCT") { BasXmlEnabled = true };
            f.AddParameter(new RfcParameterMetadata("ES", es, RfcDirection.EXPORT, false));
            f.Lock();
            var repository = new RfcCustomRepository("SLIPS");
            repository.AddFunctionMetadata(f);
            return repository;
        }

        /// <summary>An attribute inside a skipped field does not end the skipping.</summary>
        [Fact]
        public void BasXmlResponseSkipsUnknownFieldWithAttribute()
        {
            // The server uses the repository with T and the client uses the one without, so the
            // client must skip T.
            using (var lb = new Loopback(StructRepository(true), typeof(SlipTests)))
            {
                IRfcFunction f = StructRepository(false).CreateFunction("Z_SLIP_STRUCT");
                f.Invoke(lb.Destination());
                Assert.Equal("AAAA", f.GetStructure("ES").GetString("A"));
                // B comes after the skipped T, so it is only filled if the skipping stopped at the
                // right place.
                Assert.Equal("BBBB", f.GetStructure("ES").GetString("B"));
            }
        }
    }
}
