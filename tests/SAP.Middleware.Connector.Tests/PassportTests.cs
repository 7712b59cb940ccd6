/*
 * Checks that a passport made by a client passport handler travels with a call to the server side,
 * and that both handlers get call statistics. ClientHandler builds a passport when the call has
 * none and remembers the connection ID. ServerHandler keeps the passport and statistics it sees
 * for Z_TRACED. Both append to a shared log, so the final assertion fixes the order of start and
 * end events for one successful and one failing call. Handlers are unregistered in finally because
 * registration goes through the static RfcPassportManager, which refuses a second client handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// The passport a client handler gives a call reaches the server's handler; both see the call's statistics.
    /// </summary>
    public class PassportTests
    {
        /// <summary>
        /// Static so the handlers and the test share it; the test clears it before its calls.
        /// </summary>
        private static readonly List<string> log = new List<string>();
        private static readonly Guid root = Guid.NewGuid();
        private const string Transaction = "0123456789ABCDEF0123456789ABCDEF";

        private sealed class ClientHandler : IRfcClientPassportHandler
        {
            internal Guid Connection;
            internal RfcCallStatistics Statistics;

            public void OnCallStart(ref RfcPassport passport, Guid connectionID, string systemID, string functionName)
            {
                // The start entry is logged only for Z_TRACED, while any call arriving without a
                // passport still gets one below.
                if (functionName == "Z_TRACED") log.Add("client start " + functionName);
                // passport is a ref parameter: assigning it is how this handler gives the call its
                // passport.
                if (passport == null)
                {
                    // a passport of the fixed layout: "*TH*", version 3, length 230, ... "*TH*"
                    byte[] b = new byte[230];
                    // The end marker at 226 fills the last four bytes, since 226 + 4 = 230.
                    Encoding.ASCII.GetBytes("*TH*").CopyTo(b, 0);
                    Encoding.ASCII.GetBytes("*TH*").CopyTo(b, 226);
                    b[4] = 3;
                    b[6] = 230;
                    // The transaction ID goes at offset 149 and the 16 bytes of the root GUID at
                    // 186; the server side reads them back as TransactionId and RootContextId.
                    Encoding.ASCII.GetBytes(Transaction).CopyTo(b, 149);
                    root.ToByteArray().CopyTo(b, 186);
                    passport = new RfcPassport(b, 0, b.Length);
                }
                // Kept so the test can compare it with the ConnectionId the server finds in the
                // passport.
                Connection = connectionID;
            }

            public void OnCallEnd(RfcPassport passport, Guid connectionID, string systemID, string functionName, RfcCallStatistics statistics)
            {
                log.Add("client end " + functionName + " " + (statistics.ExceptionThrown == null ? "ok" : "failed"));
                Statistics = statistics;
            }
        }

        private sealed class ServerHandler : IRfcServerPassportHandler
        {
            internal RfcPassport Passport;
            internal RfcCallStatistics Statistics;

            public void OnCallStart(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName)
            {
                // Other functions are ignored, so only Z_TRACED calls reach the log and overwrite
                // Passport.
                if (functionName != "Z_TRACED") return;
                log.Add("server start " + functionName + " " + methodName);
                Passport = passport;
            }

            public void OnCallEnd(RfcPassport passport, Guid connectionID, string serverName, string functionName, string methodName, RfcCallStatistics statistics)
            {
                if (functionName != "Z_TRACED") return;
                log.Add("server end " + functionName + " " + (statistics.ExceptionThrown == null ? "ok" : "failed"));
                Statistics = statistics;
            }
        }

        [RfcServerFunction(Name = "Z_TRACED")]
        private static void Traced(RfcServerContext ctx, IRfcFunction f)
        {
            // The 50 ms sleep gives the server statistics a measurable execution time; the test
            // accepts 40 ms or more.
            Thread.Sleep(50);
            // This exception comes back to the client as RfcAbapMessageException and appears in
            // the server statistics' ExceptionThrown.
            if (f.GetString("TEXT") == "fail") throw new Exception("handler failed");
            f.SetValue("TEXT", f.GetString("TEXT").ToUpperInvariant());
        }

        [Fact]
        public void PassportTravelsWithTheCallAndBothSidesSeeTheStatistics()
        {
            log.Clear();
            var metadata = new RfcFunctionMetadata("Z_TRACED");
            metadata.AddParameter(new RfcParameterMetadata("TEXT", RfcDataType.CHAR, 20, 40, RfcDirection.CHANGING, false));
            metadata.Lock();
            var repository = new RfcCustomRepository("PASSPORT");
            repository.AddFunctionMetadata(metadata);
            var client = new ClientHandler();
            var server = new ServerHandler();
            RfcPassportManager.RegisterClientPassportHandler(client);
            try
            {
                RfcPassportManager.RegisterServerPassportHandler(server);
                // Mistake: a second client handler while one is registered.
                Assert.Throws<RfcInvalidStateException>(() => RfcPassportManager.RegisterClientPassportHandler(new ClientHandler()));
                using (var lb = new Loopback(repository, typeof(PassportTests)))
                {
                    var dest = lb.Destination();
                    var f = metadata.CreateFunction();
                    f.SetValue("TEXT", "hello");
                    f.Invoke(dest);
                    Assert.Equal("HELLO", f.GetString("TEXT"));

                    // These values come from the bytes ClientHandler wrote at offsets 149 and 186,
                    // and from the connection ID passed to its OnCallStart.
                    Assert.Equal(Transaction, server.Passport.TransactionId);
                    Assert.Equal(root, server.Passport.RootContextId);
                    Assert.Equal(client.Connection, server.Passport.ConnectionId);
                    Assert.True(server.Statistics.FunctionExecutionTime >= 40);
                    Assert.True(server.Statistics.BytesSent > 0);
                    Assert.True(client.Statistics.BytesReceived > 0 && client.Statistics.BytesSent > 0);

                    f.SetValue("TEXT", "fail");
                    Assert.Throws<RfcAbapMessageException>(() => f.Invoke(dest));
                    Assert.Equal("handler failed", server.Statistics.ExceptionThrown.Message);
                    // A passport new to the call gets the caller's user and client.
                    Assert.Equal("TESTER", server.Passport.User);
                    Assert.Equal("001", server.Passport.Client);
                    Assert.NotNull(client.Statistics.ExceptionThrown);
                }
                // Each call's events nest as client start, server start, server end, client end;
                // the second call ends "failed" on both sides.
                Assert.Equal(new[]
                {
                    "client start Z_TRACED", "server start Z_TRACED Traced", "server end Z_TRACED ok", "client end Z_TRACED ok",
                    "client start Z_TRACED", "server start Z_TRACED Traced", "server end Z_TRACED failed", "client end Z_TRACED failed",
                }, log);
            }
            finally
            {
                RfcPassportManager.UnregisterServerPassportHandler(server);
                RfcPassportManager.UnregisterClientPassportHandler(client);
            }
        }
    }
}
