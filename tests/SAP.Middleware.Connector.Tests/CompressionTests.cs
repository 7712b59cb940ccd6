using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    /// <summary>
    /// Table, basXML and column-based (LZ4) compression between a client and a server of this library,
    /// and damaged compressed table blocks.
    /// </summary>
    public class CompressionTests
    {
        private const int Rows = 300;   // 300 rows of 84 bytes (Unicode): above RfcTable's 8192-byte threshold
        private const ulong Compressed = Rows * 84 / 4;   // a request below a quarter of its rows' size
        private static readonly FieldInfo lzEndOfStream = typeof(RfcTable).GetField("lzEndOfStream", BindingFlags.NonPublic | BindingFlags.Instance);
        private static bool requestBasXml;
        private static ushort requestMask;
        private static ulong requestBytes;

        [RfcServerFunction(Name = "Z_ROWS")]
        private static void Handler(RfcServerContext ctx, IRfcFunction f)
        {
            var t = f.GetTable("T");
            requestBasXml = ctx.conn.control.partnerUseBASXML;
            requestMask = ctx.conn.control.serializationMask;
            // all bytes of this connection so far: handshake, logon, ping and the request
            requestBytes = ctx.conn.Driver.TotalReceivedBytes;
            int sum = 0;
            foreach (IRfcStructure row in t)
            {
                sum += row.GetInt("N");
                row.SetValue("C", row.GetString("C") + "!");
                row.SetValue("N", row.GetInt("N") * 2);
            }
            f.SetValue("SUM", sum);
        }

        /// <summary>
        /// Sends Rows rows through Z_ROWS and checks the rows and the sum that come back; returns whether
        /// the returned table went through the decompression of RfcTable.
        /// </summary>
        private static bool RoundTrip(bool basXml, Action<RfcConfigParameters> configure)
        {
            var line = new RfcStructureMetadata("ZROW");
            line.AddField(new RfcFieldMetadata("C", RfcDataType.CHAR, 40, 0, 80, 0));
            line.AddField(new RfcFieldMetadata("N", RfcDataType.INT4, 4, 40, 4, 80));
            line.SetTotalLength(44, 84);
            line.Lock();
            var metadata = new RfcFunctionMetadata("Z_ROWS") { BasXmlEnabled = basXml };
            metadata.AddParameter(new RfcParameterMetadata("T", new RfcTableMetadata("ZROWS", line), RfcDirection.TABLES, false));
            metadata.AddParameter(new RfcParameterMetadata("SUM", RfcDataType.INT4, RfcDirection.EXPORT, false));
            metadata.Lock();
            var repository = new RfcCustomRepository("COMPR");
            repository.AddFunctionMetadata(metadata);

            requestBasXml = false;
            using (var lb = new Loopback(repository, typeof(CompressionTests)))
            {
                var f = metadata.CreateFunction();
                var t = f.GetTable("T");
                t.Append(Rows);
                for (int i = 0; i < Rows; i++)
                {
                    t[i].SetValue("C", "row " + i + " of the table, sent compressed");
                    t[i].SetValue("N", i);
                }
                f.Invoke(lb.Destination(configure));
                t = f.GetTable("T");
                Assert.Equal(Rows, t.RowCount);
                for (int i = 0; i < Rows; i++)
                {
                    Assert.Equal("row " + i + " of the table, sent compressed!", t[i].GetString("C"));
                    Assert.Equal(2 * i, t[i].GetInt("N"));
                }
                Assert.Equal(Rows * (Rows - 1) / 2, f.GetInt("SUM"));
                return (bool)lzEndOfStream.GetValue(t);
            }
        }

        [Fact]
        public void LargeTableTravelsCompressedUnlessTheDestinationSwitchesItOff()
        {
            Assert.True(RoundTrip(false, null));
            Assert.True(requestBytes < Compressed, requestBytes + " bytes received");

            Assert.False(RoundTrip(false, p => p["NO_COMPRESSION"] = "1"));
            Assert.True(requestBytes > Rows * 84, requestBytes + " bytes received");
        }

        [Fact]
        public void BasXmlAndColumnBasedCallsCarryTheHandlersData()
        {
            // basXML (the partner's release admits it and the function allows it) with the compression
            // bit agreed: the request of more than 8192 bytes goes in compressed segments.
            RoundTrip(true, null);
            Assert.True(requestBasXml);
            Assert.True(requestBytes < Compressed, requestBytes + " bytes received");

            // column-based, NETWORK=LAN by default: the mask selects LZ4 (0x4000, not zlib's 0x8000)
            RoundTrip(false, p => p["SERIALIZATION_FORMAT"] = "columnbased");
            Assert.Equal(0x4000, requestMask & 0xC000);
            Assert.True(requestBytes < Compressed, requestBytes + " bytes received");
        }

        [Fact]
        public unsafe void CompressedTableBlockCutShortOrCorruptGivesSerializationError()
        {
            var line = new RfcStructureMetadata("ZRAW");
            line.AddField(new RfcFieldMetadata("B", RfcDataType.BYTE, 100, 0, 100, 0));
            line.SetTotalLength(100, 100);
            line.Lock();
            var tableMetadata = new RfcTableMetadata("ZRAWS", line);

            // 200 rows of 100 bytes compressed as RfcTable.RfcSerialize does: blocks of at most 1024 bytes
            var raw = new byte[200 * 100];
            var random = new Random(6);
            for (int i = 0; i < raw.Length; i++) raw[i] = (byte)random.Next(16);
            List<byte[]> blocks;
            using (var compressor = new RfcCompressor(raw.Length, 1024, true))
            {
                fixed (byte* p = raw)
                {
                    for (int i = 0; i < raw.Length; i += 100) compressor.Compress(p + i, 100);
                }
                blocks = new List<byte[]>(compressor.CompressedData);
            }
            Assert.True(blocks.Count > 2);

            Assert.Null(Read(tableMetadata, blocks, out IRfcTable table));
            Assert.Equal(200, table.RowCount);
            for (int i = 0; i < 200; i++)
            {
                Assert.Equal(raw.Skip(i * 100).Take(100), table[i].GetByteArray("B"));
            }

            var cut = new List<byte[]>(blocks);
            cut[1] = new byte[blocks[1].Length - 10];
            Array.Copy(blocks[1], cut[1], cut[1].Length);
            Assert.IsType<RfcSerializationException>(Read(tableMetadata, cut, out table));

            var corrupt = new List<byte[]>(blocks);
            corrupt[1] = (byte[])blocks[1].Clone();
            corrupt[1][500] ^= 0x10;
            Assert.IsType<RfcSerializationException>(Read(tableMetadata, corrupt, out table));
        }

        /// <summary>
        /// Hands the blocks to a new table one container at a time, as the connection's reading code
        /// does for RFCID.TableContLZ; returns the error.
        /// </summary>
        private static Exception Read(RfcTableMetadata metadata, List<byte[]> blocks, out IRfcTable table)
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(path))
                {
                    foreach (var block in blocks) file.Write(block, 0, block.Length);
                }
                var stream = new RfcFileStream(path, true);
                var t = (RfcTable)metadata.CreateTable();
                table = t;
                try
                {
                    var conn = new RfcConnection(0) { IOStream = stream };
                    return Record.Exception(() =>
                    {
                        foreach (var block in blocks) t.RfcDeserialize(conn, block.Length, 100, 100, TableCompression.LZCompression);
                    });
                }
                finally
                {
                    stream.Close();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
