/*
 * Checks that the backend's counter keeps state only inside a stateful context. Outside one, every
 * call counts 1; between BeginContext and EndContext the calls share a session and count 1, 2, 3;
 * afterwards the count starts over.
 */
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class BackendSessionTests
    {
        [Fact]
        public void CallsInAContextShareOneBackendSession()
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                RfcDestination destination = BackendMetadataTests.Destination(backend);
                IRfcFunction counter = destination.Repository.CreateFunction("Z_STANDIN_COUNTER");
                System.Func<int> count = () => { counter.Invoke(destination); return counter.GetInt("COUNT"); };

                Assert.Equal(new[] { 1, 1 }, new[] { count(), count() });
                RfcSessionManager.BeginContext(destination);
                try
                {
                    Assert.Equal(new[] { 1, 2, 3 }, new[] { count(), count(), count() });
                }
                finally
                {
                    // EndContext sits in finally so that a failed assertion still ends the
                    // context.
                    RfcSessionManager.EndContext(destination);
                }
                Assert.Equal(new[] { 1, 1 }, new[] { count(), count() });
            }
        }
    }
}
