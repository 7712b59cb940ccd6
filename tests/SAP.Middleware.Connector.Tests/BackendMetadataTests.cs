using System.Linq;
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class BackendMetadataTests
    {
        /// <summary>
        /// A destination to the backend stand-in. Its own system ID gives it a repository of its own,
        /// so nothing is cached from another test.
        /// </summary>
        internal static RfcDestination Destination(BackendStandIn backend)
        {
            return RfcDestinationManager.GetDestination(new RfcConfigParameters
            {
                { "NAME", "BACKEND_" + backend.Port },
                { "WSHOST", "127.0.0.1" },
                { "WSPORT", backend.Port.ToString() },
                { "USE_TLS", "0" },
                { "SYSID", "B" + backend.Port },
                { "USER", "TESTER" },
                { "PASSWD", "secret" },
                { "CLIENT", "001" },
                { "LANG", "EN" },
            });
        }

        /// <summary>Names, types, offsets and lengths in both layouts, nested types included.</summary>
        private static string Layout(RfcStructureMetadata s)
        {
            // Each field renders as name:type, then NUC/UC length, decimals, and NUC/UC offset.
            // For example, a CHAR field C of 10/20 at the start gives C:CHAR10/20.0@0/0. A
            // STRUCTURE field appends its nested layout recursively, and the structure's total
            // lengths close the string.
            return s.Name + "{" + string.Join(",", Enumerable.Range(0, s.FieldCount).Select(i =>
            {
                RfcFieldMetadata f = s[i];
                return f.Name + ":" + f.DataType + f.NucLength + "/" + f.UcLength + "." + f.Decimals + "@" + f.NucOffset + "/" + f.UcOffset
                    + (f.DataType == RfcDataType.STRUCTURE ? Layout(f.ValueMetadataAsStructureMetadata) : "");
            })) + "}" + s.NucLength + "/" + s.UcLength;
        }

        /// <summary>
        /// Renders each parameter as direction, name, type, lengths and decimals, adding the
        /// default value for optional ones, then lists the exception keys after "raising", so whole
        /// signatures compare as strings.
        /// </summary>
        private static string Parameters(RfcFunctionMetadata f)
        {
            return string.Join(",", Enumerable.Range(0, f.ParameterCount).Select(i => f[i]).Select(p =>
                p.Direction + " " + p.Name + ":" + p.DataType + p.NucLength + "/" + p.UcLength + "." + p.Decimals
                + (p.Optional ? " optional=" + p.DefaultValue : "")))
                + " raising " + string.Join(",", Enumerable.Range(0, f.ExceptionCount).Select(i => f.GetAbapException(i).Key));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RepositoryReadsTheBackendsMetadata(bool withoutMetadataGet)
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort(), withoutMetadataGet))
            {
                RfcDestination destination = Destination(backend);
                RfcRepository repository = destination.Repository;
                // The probe for RFC_METADATA_GET and the existence check hand their connection back.
                Assert.NotEqual(withoutMetadataGet, repository.UseRoundtripOptimization);
                Assert.Equal(0, destination.Monitor.UsedConnectionCount);
                RfcCustomRepository own = backend.Repository;

                RfcTableMetadata items = repository.GetTableMetadata("ZSTANDIN_ITEMS");
                Assert.Equal("ZSTANDIN_ITEMS", items.Name);
                // The table is compared through its line type, whose layout already includes any
                // nested structures.
                Assert.Equal(Layout(own.GetTableMetadata("ZSTANDIN_ITEMS").LineType), Layout(items.LineType));
                Assert.Equal(Layout(own.GetStructureMetadata("ZSTANDIN_TOTALS")), Layout(repository.GetStructureMetadata("ZSTANDIN_TOTALS")));

                RfcFunctionMetadata order = repository.GetFunctionMetadata("Z_STANDIN_ORDER");
                Assert.Equal(Parameters(own.GetFunctionMetadata("Z_STANDIN_ORDER")), Parameters(order));
                // Parameters shows only the signature, so the types behind HEADER, ITEMS and
                // SUMMARY are checked separately; ITEMS is checked only by its line type, while
                // SUMMARY's table type is ZSTANDIN_ITEMS itself.
                Assert.Equal(Layout(own.GetStructureMetadata("ZSTANDIN_HEADER")), Layout(order["HEADER"].ValueMetadataAsStructureMetadata));
                Assert.Equal("ZSTANDIN_ITEM", order["ITEMS"].ValueMetadataAsTableMetadata.LineType.Name);
                Assert.Equal("ZSTANDIN_ITEMS", order["SUMMARY"].ValueMetadataAsTableMetadata.Name);

                IRfcFunction scalars = repository.CreateFunction("Z_STANDIN_SCALARS");
                Assert.Equal(Parameters(own.GetFunctionMetadata("Z_STANDIN_SCALARS")), Parameters(scalars.Metadata));

                // One batch: what is found is cached, what is not comes back as a lookup error.
                RfcLookupErrorList errors = repository.MetadataBatchQuery(new[] { "Z_STANDIN_DIVIDE", "Z_STANDIN_NONE" }, new[] { "ZSTANDIN_STATS", "ZSTANDIN_NONE" }, null, null);
                // Errors come back only for the missing names, in the order asked for, with
                // functions before structures.
                Assert.Equal(new[] { "Z_STANDIN_NONE", "ZSTANDIN_NONE" }, errors.Select(e => e.Name));
                // The entries that were found can be read back from the cache with their full
                // signature and layout.
                Assert.Equal(Parameters(own.GetFunctionMetadata("Z_STANDIN_DIVIDE")), Parameters(repository.CachedFunctionMetadata.Single(f => f.Name == "Z_STANDIN_DIVIDE")));
                Assert.Equal(Layout(own.GetStructureMetadata("ZSTANDIN_STATS")), Layout(repository.CachedStructureMetadata.Single(s => s.Name == "ZSTANDIN_STATS")));

                // An unknown function name throws an exception that names the function, while
                // CheckFunctionExists just answers false for it.
                RfcInvalidStateException unknown = Assert.Throws<RfcInvalidStateException>(() => repository.GetFunctionMetadata("Z_STANDIN_NOTHING"));
                Assert.Contains("Z_STANDIN_NOTHING", unknown.Message);
                Assert.True(repository.CheckFunctionExists("Z_STANDIN_LIMIT"));
                Assert.False(repository.CheckFunctionExists("Z_STANDIN_NOTHING"));
                // None of these lookups leaves a connection in use once it returns.
                Assert.Equal(0, destination.Monitor.UsedConnectionCount);
            }
        }
    }
}
