/*
 * Tests that stateful RFC contexts follow ASP.NET sessions. A web session provider is registered,
 * and a loopback server answers Z_COUNT by counting calls per server session ID. Two fake HTTP
 * contexts, with sessions "aaaa" and "bbbb", each begin a context on the same destination. Calls
 * made under each HttpContext.Current must reach separate server sessions with independent counts,
 * and ending one context must leave the other stateful. The finally block clears
 * HttpContext.Current and unregisters the provider, so later tests see neither.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class WebSessionTests
    {
        /// <summary>
        /// Keys are server session IDs. Count reaches this map from server threads, so it is used
        /// only under its lock.
        /// </summary>
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();

        // Counts the calls of each server session (one per stateful client connection).
        [RfcServerFunction(Name = "Z_COUNT")]
        private static void Count(RfcServerContext ctx, IRfcFunction f)
        {
            lock (calls)
            {
                // For a new session, TryGetValue leaves n at 0, so the first call reports 1.
                calls.TryGetValue(ctx.SessionID, out int n);
                calls[ctx.SessionID] = ++n;
                f.SetValue("SESSION", ctx.SessionID);
                f.SetValue("N", n);
            }
        }

        private static HttpContext Request(string aspNetSession)
        {
            // Builds a bare HttpContext holding an in-process session container whose ID is the
            // given string.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(aspNetSession,
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            return context;
        }

        [Fact]
        public void EachAspNetSessionKeepsItsOwnConnection()
        {
            var metadata = new RfcFunctionMetadata("Z_COUNT");
            metadata.AddParameter(new RfcParameterMetadata("SESSION", RfcDataType.STRING, RfcDirection.EXPORT, false));
            metadata.AddParameter(new RfcParameterMetadata("N", RfcDataType.INT4, RfcDirection.EXPORT, false));
            metadata.Lock();
            var repository = new RfcCustomRepository("WEB");
            repository.AddFunctionMetadata(metadata);
            var provider = new RfcWebSessionProvider();
            RfcSessionManager.RegisterSessionProvider(provider);
            try
            {
                // A second provider is refused while one is registered.
                Assert.Throws<RfcInvalidStateException>(() => RfcSessionManager.RegisterSessionProvider(new RfcWebSessionProvider()));
                using (var lb = new Loopback(repository, typeof(WebSessionTests)))
                {
                    var dest = lb.Destination();
                    HttpContext a = Request("aaaa"), b = Request("bbbb");
                    System.Func<HttpContext, string> call = context =>
                    {
                        // The context is set before each call, because the session-aware calls
                        // take the session from HttpContext.Current.
                        HttpContext.Current = context;
                        IRfcFunction f = metadata.CreateFunction();
                        f.Invoke(dest);
                        return f.GetString("SESSION") + " " + f.GetInt("N");
                    };

                    HttpContext.Current = a;
                    RfcSessionManager.BeginContext(dest);
                    // BeginContext records the ASP.NET session ID in that session under
                    // NCO3_RfcSessionID.
                    Assert.Equal("aaaa", a.Session["NCO3_RfcSessionID"]);
                    HttpContext.Current = b;
                    RfcSessionManager.BeginContext(dest);
                    // The calls run in the order a, b, a. Both a calls share one server session,
                    // with counts 1 and 2, while b gets a different session whose count starts at
                    // 1.
                    string a1 = call(a), b1 = call(b), a2 = call(a);
                    string sessionA = a1.Split(' ')[0];
                    Assert.Equal(new[] { sessionA + " 1", sessionA + " 2" }, new[] { a1, a2 });
                    Assert.NotEqual(sessionA, b1.Split(' ')[0]);
                    Assert.EndsWith(" 1", b1);

                    HttpContext.Current = b;
                    RfcSessionManager.EndContext(dest);
                    // With b current, ending its context makes the destination non-stateful.
                    // Switching back to a shows that a's context is still in place.
                    Assert.False(RfcSessionManager.IsStateful(dest));
                    HttpContext.Current = a;
                    Assert.True(RfcSessionManager.IsStateful(dest));
                    RfcSessionManager.EndContext(dest);
                    Assert.False(RfcSessionManager.IsStateful(dest));
                }
            }
            finally
            {
                HttpContext.Current = null;
                RfcSessionManager.UnregisterSessionProvider(provider);
            }
        }
    }
}
