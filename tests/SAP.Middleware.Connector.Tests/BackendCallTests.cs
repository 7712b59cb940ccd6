using System.Linq;
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class BackendCallTests
    {
        [Fact]
        public void CallWithBackendMetadataCarriesEveryKindOfParameter()
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                RfcDestination destination = BackendMetadataTests.Destination(backend);

                IRfcFunction scalars = destination.Repository.CreateFunction("Z_STANDIN_SCALARS");
                scalars.SetValue("NUMBER1", 40);
                scalars.SetValue("NUMBER2", 2);
                scalars.SetValue("TEXT", "Mixed Case");
                scalars.SetValue("DAY", "20240228");
                scalars.SetValue("COUNTER", 6);
                scalars.Invoke(destination);
                // 40 + 2 gives SUM 42, and COUNTER goes out as 6 and comes back as 7.
                Assert.Equal(42, scalars.GetInt("SUM"));
                Assert.Equal("MIXED CASE", scalars.GetString("UPPER"));
                // NEXT_DAY comes back with dashes, and since 2024 is a leap year the day after Feb
                // 28 is Feb 29.
                Assert.Equal("2024-02-29", scalars.GetString("NEXT_DAY"));
                Assert.Equal(7, scalars.GetInt("COUNTER"));

                IRfcFunction order = destination.Repository.CreateFunction("Z_STANDIN_ORDER");
                IRfcStructure header = order.GetStructure("HEADER");
                header.SetValue("ORDER_ID", "4711");
                header.SetValue("CUSTOMER", "ACME");
                header.SetValue("ORDER_DATE", "20240301");
                order.SetValue("DISCOUNT", 10);
                order.GetStructure("STATS").SetValue("ORDERS", 2);
                order.GetStructure("STATS").SetValue("AMOUNT", 100m);
                IRfcTable items = order.GetTable("ITEMS");
                // B-200 appears twice so that SUMMARY has something to aggregate.
                foreach (var item in new[] { ("B-200", 3, 2.5m), ("A-100", 1, 10m), ("B-200", 1, 2.5m) })
                {
                    items.Append();
                    items.SetValue("MATERIAL", item.Item1);
                    items.SetValue("QUANTITY", item.Item2);
                    items.SetValue("PRICE", item.Item3);
                }
                order.Invoke(destination);

                // LINE_AMOUNT is quantity times price less the 10 percent DISCOUNT: 3 × 2.5 = 7.5
                // gives 6.75, 1 × 10 gives 9, and 1 × 2.5 gives 2.25.
                Assert.Equal(new[] { 6.75m, 9m, 2.25m }, order.GetTable("ITEMS").Select(r => r.GetDecimal("LINE_AMOUNT")));
                // SUMMARY has one line per material, sorted by material, with sums: B-200 gets 3 +
                // 1 = 4 and 6.75 + 2.25 = 9.00.
                Assert.Equal(new[] { "A-100 1 9.00", "B-200 4 9.00" },
                    order.GetTable("SUMMARY").Select(r => r.GetString("MATERIAL") + " " + r.GetInt("QUANTITY") + " " + r.GetString("LINE_AMOUNT")));
                IRfcStructure totals = order.GetStructure("TOTALS");
                // The header is echoed with ORDER_ID padded with zeros to ten characters and
                // ORDER_DATE in dashed form.
                Assert.Equal("0000004711 ACME 2024-03-01", string.Join(" ", totals.GetStructure("HEADER").Select(f => f.GetString())));
                // ITEM_COUNT counts the three lines, and QUANTITY sums 3 + 1 + 1 = 5.
                Assert.Equal(new[] { 3, 5 }, new[] { totals.GetInt("ITEM_COUNT"), totals.GetInt("QUANTITY") });
                Assert.Equal(18m, totals.GetDecimal("AMOUNT"));
                // STATS goes in and comes back with this order added: ORDERS rises from 2 to 3,
                // and AMOUNT rises from 100 by the total 6.75 + 9 + 2.25 = 18 to 118.
                Assert.Equal(3, order.GetStructure("STATS").GetInt("ORDERS"));
                Assert.Equal(118m, order.GetStructure("STATS").GetDecimal("AMOUNT"));
            }
        }
    }
}
