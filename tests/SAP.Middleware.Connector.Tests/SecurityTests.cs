/*
 * Runs a loopback server whose security handler logs each logon and authorization check; it
 * refuses user INTRUDER at logon and function Z_SECRET on each call. The first test checks three
 * things: the handler can be set only once, logon, check and run happen in the expected order, and
 * a refused logon reaches the caller as RfcLogonException. The second test starts servers with
 * SYS_IDS lists, and a client that sends no system ID is admitted only where <unknown> is listed.
 * The logs are static because the server functions are static methods found by their attribute, so
 * each test clears them first.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// A server of this library asks its security handler at logon and before each call, and
    /// admits only the systems listed in SYS_IDS.
    /// </summary>
    public class SecurityTests
    {
        /// <summary>
        /// Shared by the handler and the static server functions, and by both tests, which clear it
        /// before use.
        /// </summary>
        private static readonly List<string> log = new List<string>();
        private static readonly List<string> passwords = new List<string>();

        private sealed class Guard : IServerSecurityHandler
        {
            public bool LogonCheck(RfcServerContext ctx, RfcSecurityData data)
            {
                // Logs the logon type and user, and keeps the password apart so it can be checked
                // separately.
                log.Add("logon " + data.Type + " " + data.UserName);
                passwords.Add(data.Password);
                // Refuses the logon only for the user INTRUDER.
                return data.UserName != "INTRUDER";
            }

            public bool AuthorizationCheck(RfcServerContextInfo ctx, RfcSecurityData data)
            {
                if (ctx.FunctionName.StartsWith("Z_")) log.Add("auth " + ctx.FunctionName + " " + data.UserName); // also asked for RFCPING
                // A false here reaches the caller as an RfcAbapMessageException naming the
                // function, and the function does not run.
                return ctx.FunctionName != "Z_SECRET";
            }
        }

        [RfcServerFunction(Name = "Z_OPEN")]
        private static void Open(RfcServerContext ctx, IRfcFunction f) { log.Add("run Z_OPEN"); }

        [RfcServerFunction(Name = "Z_SECRET")]
        private static void Secret(RfcServerContext ctx, IRfcFunction f) { log.Add("run Z_SECRET"); }

        private static RfcCustomRepository Repository()
        {
            var repository = new RfcCustomRepository("SECURITY");
            foreach (string name in new[] { "Z_OPEN", "Z_SECRET" })
            {
                var f = new RfcFunctionMetadata(name);
                f.Lock();
                repository.AddFunctionMetadata(f);
            }
            return repository;
        }

        [Fact]
        public void HandlerChecksLogonAndEachCallAndRefusalsReachTheCaller()
        {
            log.Clear();
            passwords.Clear();
            var repository = Repository();
            // Passing typeof(SecurityTests) lets the server find Open and Secret through their
            // RfcServerFunction attributes.
            using (var lb = new Loopback(repository, typeof(SecurityTests)))
            {
                var guard = new Guard();
                lb.Server.SecurityHandler = guard;
                lb.Server.SecurityHandler = guard; // the same handler again is accepted
                // Mistake: a second handler replacing the first.
                Assert.Throws<RfcInvalidStateException>(() => lb.Server.SecurityHandler = new Guard());

                var dest = lb.Destination();
                repository.CreateFunction("Z_OPEN").Invoke(dest);
                // Z_SECRET is refused before it runs, so the log holds no "run Z_SECRET".
                var refused = Assert.Throws<RfcAbapMessageException>(() => repository.CreateFunction("Z_SECRET").Invoke(dest));
                Assert.Contains("No authorization to execute Z_SECRET", refused.Message);
                // Each call after a stateless one opens a new session: logon check again. The
                // password travels only with the connection's first logon.
                Assert.Equal(new[] { "logon PLAIN TESTER", "auth Z_OPEN TESTER", "run Z_OPEN", "logon PLAIN TESTER", "auth Z_SECRET TESTER" }, log);
                // Only the first logon's password is checked; later entries may differ.
                Assert.Equal("secret", passwords[0]);

                log.Clear();
                // The lambda overrides USER for this destination only.
                var intruder = lb.Destination(p => p["USER"] = "INTRUDER");
                var denied = Assert.Throws<RfcLogonException>(() => repository.CreateFunction("Z_OPEN").Invoke(intruder));
                Assert.Contains("authentication failed for user INTRUDER", denied.Message);
                // A refused logon stops everything, so no auth or run entry follows.
                Assert.Equal(new[] { "logon PLAIN INTRUDER" }, log);
            }
        }

        [Fact]
        public void SysIdsAdmitOnlyTheListedSystems()
        {
            log.Clear();
            var repository = Repository();
            // This library's client sends no system ID of its own: the server takes it as <UNKNOWN>.
            using (var lb = new Loopback(p => p["SYS_IDS"] = "ABC, def", repository, typeof(SecurityTests)))
            {
                var e = Assert.Throws<RfcLogonException>(() => repository.CreateFunction("Z_OPEN").Invoke(lb.Destination()));
                Assert.Contains("access denied (system): <UNKNOWN>", e.Message);
            }
            using (var lb = new Loopback(p => p["SYS_IDS"] = "ABC; <unknown>", repository, typeof(SecurityTests)))
            {
                repository.CreateFunction("Z_OPEN").Invoke(lb.Destination());
            }
            // No handler is set in this test, so the log holds only runs, and only the second
            // server ran Z_OPEN.
            Assert.Equal(new[] { "run Z_OPEN" }, log);
        }
    }
}
