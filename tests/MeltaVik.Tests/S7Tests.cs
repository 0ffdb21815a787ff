/*
 * Drives S7 blocks through a CommHub and a ModelLink on it: a configuration message names the
 * blocks and signals, then the tests wait for state and data messages coming back. One test writes
 * values of several S7 kinds and reads them back through paired signals, then checks two bytes
 * with a separate S7.Net client; the other expects connect errors for a malformed address and an
 * unreachable host.
 */
using System.Collections.Generic;
using System.Linq;
using MeltaVik.Standalone.Comm;
using Newtonsoft.Json.Linq;
using S7.Net;
using S7.Net.Types;
using Xunit;

namespace MeltaVik.Tests {
    public class S7Tests {

        [Fact]
        public void WritesAndReadsBackThePlcsMemory() {
            int port = Net.FreePort();
            var pairs = new[] {
                new[] { "DB1.DBX0.0", "BOOL" }, new[] { "DB1.DBW2", "INT" }, new[] { "DB1.DBD4", "REAL" },
                new[] { "DB1.DBB8", "SINT" }, new[] { "DB1.DBB10", "STRING" }, new[] { "M10.3", "BOOL" }, new[] { "QW4", "WORD" },
                // with three more texts the reads no longer fit one PDU, and go out as two
                new[] { "DB2.DBB0", "STRING" }, new[] { "DB2.DBB256", "STRING" }, new[] { "DB2.DBB512", "STRING" } };
            var sigs = new JArray();
            // Each pair gives a write signal "w"+i and a read signal "r"+i on the same address, so
            // r i reports what w i wrote.
            for (int i = 0; i < pairs.Length; i++) { sigs.Add(ModelLink.Sig("w" + i, pairs[i][0], pairs[i][1], "write")); sigs.Add(ModelLink.Sig("r" + i, pairs[i][0], pairs[i][1], "read")); }
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("P", "S7", "127.0.0.1:" + port, new { options = "cpu=300;rack=0;slot=2", signals = sigs }))));
                m.Op("state", "P", o => (string)o["state"] == "connected");
                m.Send(new JObject { ["op"] = "write", ["b"] = "P", ["d"] = new JObject {
                    ["w0"] = true, ["w1"] = -1234, ["w2"] = 2.5, ["w3"] = -5, ["w4"] = "hello S7", ["w5"] = true, ["w6"] = 65535, ["w7"] = "two", ["w8"] = "three", ["w9"] = "four" } });
                // Waits for a data message whose r4 already shows the written text before checking
                // the other values.
                JObject d = (JObject)m.Op("data", "P", o => (string)o["d"]["r4"] == "hello S7")["d"];
                Assert.True((bool)d["r0"]);
                // Values are cast to double, so the check holds whether the number came back as a
                // JSON integer or float.
                Assert.Equal(-1234, (double)d["r1"]);
                Assert.Equal(2.5, (double)d["r2"]);
                Assert.Equal(-5, (double)d["r3"]);
                Assert.True((bool)d["r5"]);
                Assert.Equal(65535, (double)d["r6"]);
                Assert.Equal(new[] { "two", "three", "four" }, new[] { (string)d["r7"], (string)d["r8"], (string)d["r9"] });
            }
            // the memory outlives the block: a Plc of the test's own sees the same bytes
            var plc = new Plc(CpuType.S71500, "127.0.0.1", port, 0, 1);
            plc.OpenAsync().Wait();
            var items = new List<DataItem> { new DataItem { DataType = DataType.DataBlock, DB = 1, StartByteAdr = 8, VarType = VarType.Byte },
                                             new DataItem { DataType = DataType.Memory, StartByteAdr = 10, BitAdr = 3, VarType = VarType.Bit } };
            plc.ReadMultipleVarsAsync(items).Wait();
            // The SINT -5 written to DB1.DBB8 reads back as the raw byte 0xFB, its two's
            // complement.
            Assert.Equal((byte)0xFB, items[0].Value);
            Assert.Equal(true, items[1].Value);
        }

        [Fact]
        public void ABadAddressOrAPlcElsewhereFailsTheConnect() {
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(
                    ModelLink.Block("Bad", "S7", "127.0.0.1:" + Net.FreePort(), new { signals = new JArray(ModelLink.Sig("x", "DB1.XYZ", "REAL", "read")) }),
                    ModelLink.Block("Far", "S7", "192.0.2.1"))));
                // A malformed address fails the block's connect with a message quoting that
                // address.
                Assert.Contains("\"DB1.XYZ\" is not an S7 address", (string)m.Op("state", "Bad", o => (string)o["state"] == "error")["msg"]);
                // With no port given, the expected message names port 102.
                Assert.Contains("cannot reach 192.0.2.1:102", (string)m.Op("state", "Far", o => (string)o["state"] == "error")["msg"]);
            }
        }
    }
}
