using System.Collections.Generic;
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class BackendTransactionTests
    {
        /// <summary>Passes every call on to the stand-in's handler and notes the queue name of each check.</summary>
        private sealed class QueueSpy : ITransactionIDHandler
        {
            internal readonly List<string> Queues = new List<string>();
            internal ITransactionIDHandler Inner;

            public bool CheckTransactionID(RfcServerContextInfo ctx, RfcTID tid)
            {
                // Casts to the concrete context to read the transaction's queue name; a
                // transaction without a queue records null.
                Queues.Add(((RfcServerContext)ctx).transaction.QueueName);
                return Inner.CheckTransactionID(ctx, tid);
            }

            public void Commit(RfcServerContextInfo ctx, RfcTID tid) => Inner.Commit(ctx, tid);
            public void Rollback(RfcServerContextInfo ctx, RfcTID tid) => Inner.Rollback(ctx, tid);
            public void ConfirmTransactionID(RfcServerContextInfo ctx, RfcTID tid) => Inner.ConfirmTransactionID(ctx, tid);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("zqueue1")]
        public void TransactionIsExecutedOnceAndConfirmed(string queue)
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                // The spy is installed before any call, so both checks go through it.
                var spy = new QueueSpy { Inner = backend.Server.TransactionIDHandler };
                backend.Server.TransactionIDHandler = spy;
                RfcDestination destination = BackendMetadataTests.Destination(backend);

                RfcTID tid = destination.CreateTransactionID();
                // Each CreateTransactionID call yields a new ID.
                Assert.NotEqual(tid.TID, destination.CreateTransactionID().TID);
                var transaction = new RfcTransaction(tid, queue);
                foreach (string document in new[] { "DOC1", "DOC2" })
                {
                    IRfcFunction post = destination.Repository.CreateFunction("Z_STANDIN_POST");
                    post.SetValue("DOCUMENT", document);
                    transaction.AddFunction(post);
                }
                // On the second commit the check finds the TID already executed, so the functions
                // run only once and Commit is not logged again.
                transaction.Commit(destination);
                transaction.Commit(destination);
                // Confirming lets the backend forget the TID, and it appears as the last log
                // entry.
                destination.ConfirmTransactionID(tid);

                string t = tid.TID;
                Assert.Equal(new[] { "CheckTransactionID " + t, "Z_STANDIN_POST " + t + " DOC1", "Z_STANDIN_POST " + t + " DOC2", "Commit " + t,
                    "CheckTransactionID " + t, "ConfirmTransactionID " + t }, backend.Log);
                // The queue name reaches the backend in upper case, once per check, or null for a
                // plain transaction.
                Assert.Equal(new[] { queue?.ToUpper(), queue?.ToUpper() }, spy.Queues);
            }
        }

        [Fact]
        public void AbapExceptionInsideAUnitRollsItBackAndReachesTheCaller()
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                RfcDestination destination = BackendMetadataTests.Destination(backend);
                RfcTID tid = destination.CreateTransactionID();
                var transaction = new RfcTransaction(tid);
                IRfcFunction post = destination.Repository.CreateFunction("Z_STANDIN_POST");
                post.SetValue("DOCUMENT", "DOC1");
                transaction.AddFunction(post);
                IRfcFunction divide = destination.Repository.CreateFunction("Z_STANDIN_DIVIDE");
                divide.SetValue("DIVIDEND", 7);
                divide.SetValue("DIVISOR", 0);
                // DIVISOR 0 makes the second function fail after the first has already posted
                // DOC1.
                transaction.AddFunction(divide);

                // ThrowsAny accepts any RfcBaseException subtype, so the key is only looked for in
                // the error's text.
                var error = Assert.ThrowsAny<RfcBaseException>(() => transaction.Commit(destination));
                Assert.Contains("DIVISION_BY_ZERO", error.ToString());
                string t = tid.TID;
                // DOC1 was posted and then Rollback follows instead of Commit, so the whole unit
                // is undone.
                Assert.Equal(new[] { "CheckTransactionID " + t, "Z_STANDIN_POST " + t + " DOC1", "Rollback " + t }, backend.Log);
            }
        }
    }
}
