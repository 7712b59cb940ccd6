/*
 * Builds a small custom repository in memory, saves it as text and checks what comes back. Its one
 * function has an ORDERS table of ZORDER rows, and ZORDER nests the ZADDRESS structure. One test
 * loads the saved text into a second repository and checks three things: saving again gives the
 * same text apart from the repository name, shared structure references point to one loaded
 * instance, and the loaded metadata still creates working values. The other test feeds damaged
 * variants to Load and expects a serialization exception with both caches left empty.
 */
using System.IO;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class RepositoryFileTests
    {
        private static RfcCustomRepository CreateRepository()
        {
            // ZADDRESS is built once and used both by ZORDER's ADDRESS field and by the SHIP_TO
            // parameter, so the saved text holds two references to one structure.
            RfcStructureMetadata address = new RfcStructureMetadata("ZADDRESS");
            address.AddField(new RfcFieldMetadata("CITY", RfcDataType.CHAR, 20, 0, 40, 0));
            address.AddField(new RfcFieldMetadata("SINCE", RfcDataType.DATE, 20, 40));
            RfcStructureMetadata order = new RfcStructureMetadata("ZORDER");
            order.AddField(new RfcFieldMetadata("AMOUNT", RfcDataType.BCD, 8, 0, 8, 0, 2));
            order.AddField(new RfcFieldMetadata("PRICE", RfcDataType.DECF16, 8, 8));
            // Nesting ZADDRESS inside ZORDER gives the file a structure-inside-structure reference
            // that Load has to resolve.
            order.AddField(new RfcFieldMetadata("ADDRESS", address, 16, 16));
            RfcTableMetadata orders = new RfcTableMetadata("ZORDERS", order);

            RfcFunctionMetadata function = new RfcFunctionMetadata("Z_PLACE_ORDERS");
            function.AddParameter(new RfcParameterMetadata("CUSTOMER", RfcDataType.CHAR, 10, 20, RfcDirection.IMPORT, false));
            // ORDERS is a TABLES parameter marked optional; both properties are checked again
            // after loading.
            function.AddParameter(new RfcParameterMetadata("ORDERS", orders, RfcDirection.TABLES, true));
            function.AddParameter(new RfcParameterMetadata("SHIP_TO", address, RfcDirection.CHANGING, true));
            function.AddParameter(new RfcParameterMetadata("COUNT", RfcDataType.INT4, RfcDirection.EXPORT, false));
            function.AddAbapException(new RfcAbapExceptionMetadata("NOT_FOUND", "Customer not found"));

            RfcCustomRepository repository = new RfcCustomRepository("ZREPO");
            repository.AddFunctionMetadata(function);
            return repository;
        }

        private static string Save(RfcRepository repository)
        {
            // Saving into a StringWriter keeps the whole file as one string, so it can be compared
            // as text and cut or edited for the damage test.
            StringWriter writer = new StringWriter();
            repository.Save(writer);
            return writer.ToString();
        }

        [Fact]
        public void SavedRepositoryLoadsBackTheSameMetadata()
        {
            string saved = Save(CreateRepository());

            RfcCustomRepository loaded = new RfcCustomRepository("ZLOADED");
            loaded.Load(new StringReader(saved));
            // The repository name is written quoted, so swapping "ZREPO" for "ZLOADED" turns the
            // first save into exactly what a faithful round trip must write.
            Assert.Equal(saved.Replace("\"ZREPO\"", "\"ZLOADED\""), Save(loaded));

            RfcFunctionMetadata function = loaded.GetFunctionMetadata("Z_PLACE_ORDERS");
            Assert.Equal(RfcDirection.TABLES, function["ORDERS"].Direction);
            Assert.True(function["ORDERS"].Optional);
            Assert.Equal("NOT_FOUND", function.GetAbapException("NOT_FOUND").Key);
            // References to one structure resolve to the one loaded instance.
            Assert.Same(loaded.GetStructureMetadata("ZADDRESS"), function["SHIP_TO"].ValueMetadataAsStructureMetadata);
            Assert.Same(loaded.GetStructureMetadata("ZADDRESS"), loaded.GetStructureMetadata("ZORDER")["ADDRESS"].ValueMetadataAsStructureMetadata);

            IRfcFunction call = function.CreateFunction();
            IRfcTable rows = call.GetTable("ORDERS");
            rows.Append();
            // AMOUNT is BCD with 2 decimals, so 12.5 is expected to read back as the current
            // culture's text for 12.50.
            rows.SetValue("AMOUNT", 12.5m);
            // The date goes in as yyyyMMdd and is expected back as yyyy-MM-dd.
            rows.GetStructure("ADDRESS").SetValue("SINCE", "20240101");
            Assert.Equal(12.50m.ToString(), rows.GetString("AMOUNT"));
            Assert.Equal("2024-01-01", rows.GetStructure("ADDRESS").GetString("SINCE"));
        }

        [Fact]
        public void DamagedFileIsRefusedAndLeavesNothingBehind()
        {
            string saved = Save(CreateRepository());
            // One repository takes all three inputs, so the Empty checks after each refusal also
            // show that nothing from an earlier refused load is left over.
            RfcCustomRepository loaded = new RfcCustomRepository("ZDAMAGED");
            // Cut short, a table type referenced but never defined, an unknown format.
            foreach (string damaged in new[] {
                saved.Substring(0, saved.Length / 2),
                saved.Replace("{\"name\":\"ZORDERS\"", "{\"name\":\"ZOTHER\""),
                saved.Replace("\"1.0\"", "\"2.0\"") })
            {
                // Each variant must throw; the cut one ends mid-file, the second renames the table
                // type so ZORDERS is referenced but never defined, and the third changes the
                // format version.
                Assert.Throws<RfcSerializationException>(() => loaded.Load(new StringReader(damaged)));
                Assert.Empty(loaded.CachedFunctionMetadata);
                Assert.Empty(loaded.CachedStructureMetadata);
            }
        }
    }
}
