/*
 * Unit tests of table rows, of the XRFC parser and of byte fields, each built on a fresh ZLINE
 * line type so that no test shares metadata with another. ZLINE holds a CHAR field F and a BYTE
 * field B, and every test checks values read back through the containers' getters after writing
 * through their setters or the parser.
 */
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class DataContainerTests
    {
        /// <summary>
        /// The numbers put B right after F in both lengths given for each field: F is 10 long at 0
        /// and 20 long at 0, B is 2 long at 10 and 2 long at 20.
        /// </summary>
        private static RfcStructureMetadata LineType()
        {
            RfcStructureMetadata line = new RfcStructureMetadata("ZLINE");
            line.AddField(new RfcFieldMetadata("F", RfcDataType.CHAR, 10, 0, 20, 0));
            line.AddField(new RfcFieldMetadata("B", RfcDataType.BYTE, 2, 10, 2, 20));
            line.Lock();
            return line;
        }

        [Fact]
        public void InsertedRowIsTheOneTheTableGettersAndSettersUse()
        {
            IRfcTable table = new RfcTableMetadata("ZTAB", LineType()).CreateTable();
            table.Append(); table.SetValue("F", "A");
            table.Append(); table.SetValue("F", "B");

            // Insert() before the current row B: the new empty row becomes current.
            table.Insert();
            // Rows were A (0) and B (1) with B current, so the inserted row takes index 1 and B
            // moves to 2.
            Assert.Equal("", table.GetString("F"));
            table.SetValue("F", "x");
            Assert.Equal("x", table.CurrentRow.GetString("F"));
            Assert.Equal("x", table[1].GetString("F"));
            Assert.Equal("B", table[2].GetString("F"));

            // Insert(IRfcStructure) before the current row does the same with the given row.
            table.CurrentIndex = 0;
            IRfcStructure row = table.Metadata.LineType.CreateStructure();
            row.SetValue("F", "y");
            table.Insert(row);
            Assert.Equal("y", table.GetString("F"));
            table.SetValue("F", "z");
            // The assertion expects the table to keep the passed structure itself as its row, so a
            // value set through the table shows up in row.
            Assert.Equal("z", row.GetString("F"));
            Assert.Equal("A", table[1].GetString("F"));
            // Order is now y, A, x, B: four rows, because the second insert went in at index 0.
            Assert.Equal(4, table.RowCount);
        }

        /// <summary>Each top-level tag of a whole-function XRFC document fills its own parameter.</summary>
        [Fact]
        public void XrfcDocumentFillsEachTopLevelParameter()
        {
            var f = new RfcFunctionMetadata("Z_XRFC");
            f.AddParameter(new RfcParameterMetadata("ES1", LineType(), RfcDirection.EXPORT, false));
            f.AddParameter(new RfcParameterMetadata("ES2", LineType(), RfcDirection.EXPORT, false));
            f.Lock();
            var function = (RfcFunction)f.CreateFunction();
            var parser = new RfcXRfcParser(function, new RfcCodepageConverter(4110));
            // Two top-level elements with no common root, one for each export structure.
            byte[] xml = System.Text.Encoding.UTF8.GetBytes("<ES1><F>A</F></ES1><ES2><F>B</F></ES2>");
            parser.SetBytes(xml, 0, xml.Length);
            parser.Parse();
            parser.SetFinished();
            Assert.Equal("A", function.GetStructure("ES1").GetString("F"));
            Assert.Equal("B", function.GetStructure("ES2").GetString("F"));
        }

        [Fact]
        public void CharIntoByteFieldClearsTheOtherBytes()
        {
            IRfcStructure s = LineType().CreateStructure();
            s.SetValue("B", new byte[] { 0x12, 0x34 });
            s.SetValue("B", 'A');
            // The 0x34 that was in the second byte is expected to be zero after the char is
            // written.
            Assert.Equal(new byte[] { 0x0A, 0x00 }, s.GetByteArray("B"));
        }
    }
}
