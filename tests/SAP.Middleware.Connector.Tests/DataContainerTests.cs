using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class DataContainerTests
    {
        private static RfcStructureMetadata LineType()
        {
            RfcStructureMetadata line = new RfcStructureMetadata("ZLINE");
            // F is CHAR 10 at offset 0 (20 in Unicode); B is BYTE 2 at offset 10 (20 in Unicode).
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
            Assert.Equal("", table.GetString("F"));
            table.SetValue("F", "x");
            Assert.Equal("x", table.CurrentRow.GetString("F"));
            // The new row sits at index 1, between A and B.
            Assert.Equal("x", table[1].GetString("F"));
            Assert.Equal("B", table[2].GetString("F"));

            // Insert(IRfcStructure) before the current row does the same with the given row.
            table.CurrentIndex = 0;
            IRfcStructure row = table.Metadata.LineType.CreateStructure();
            row.SetValue("F", "y");
            table.Insert(row);
            Assert.Equal("y", table.GetString("F"));
            table.SetValue("F", "z");
            // The given row object itself is inserted, so a write through the table shows up in
            // row.
            Assert.Equal("z", row.GetString("F"));
            Assert.Equal("A", table[1].GetString("F"));
            // The rows are now y, A, x, B.
            Assert.Equal(4, table.RowCount);
        }

        [Fact]
        public void CharIntoByteFieldClearsTheOtherBytes()
        {
            IRfcStructure s = LineType().CreateStructure();
            s.SetValue("B", new byte[] { 0x12, 0x34 });
            // Writing a char leaves the second byte at zero; the earlier 0x34 is not kept.
            s.SetValue("B", 'A');
            Assert.Equal(new byte[] { 0x0A, 0x00 }, s.GetByteArray("B"));
        }
    }
}
