/*
 * Integration tests that open the editor's Test PLC window, start its simulated protocol servers
 * on free local ports, and check them from outside with raw TCP reads, hand-built Modbus TCP
 * frames and OPC UA reads through a CommHub link. WithTestPlc and Start wrap the shared setup, and
 * a finally block closes the Test PLC after every body, so no test leaves a running server behind.
 * Each test changes values in the form or by script and reads them back through the JSON from
 * State.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MeltaVik.Standalone;
using MeltaVik.Standalone.Comm;
using MeltaVik.Standalone.TestPlc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class TestPlcTests {
        /// <summary>The editor with its Test PLC opened from Tools, handed to body.</summary>
        static void WithTestPlc(Action<MainForm, TestPlcForm> body) {
            Editor.Run(f => {
                f.TestRun = true;
                f.toolsMenu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Test &PLC")).PerformClick();
                TestPlcForm t = TestPlcForm.Current;
                // Closing in finally stops the servers even when an assertion in body throws.
                try { body(f, t); } finally { t.CloseTestPlc(); }
            });
        }
        /// <summary>
        /// Waits up to the 20000 limit for the start task to finish. An empty result string means
        /// the protocol started, which is what the callers assert.
        /// </summary>
        static string Start(TestPlcForm t, string key, int port, string option = null) {
            var task = t.StartProtocol(key, "127.0.0.1", port, option);
            Assert.True(Ui.Until(() => task.IsCompleted, 20000));
            return task.Result;
        }
        static JObject State(TestPlcForm t) => JObject.Parse(t.State());

        [Fact]
        public void TheWindowDocksFloatsAndCloses() {
            WithTestPlc((f, t) => {
                Assert.True(t.Docked);
                Assert.Same(f.TestPlcSide, t.Parent);
                Assert.True(f.TestPlcSide.Visible);
                t.FloatOut();
                Assert.False(t.Docked); Assert.False(f.TestPlcSide.Visible); Assert.True(t.TopLevel);
                t.DockIn();
                Assert.True(t.Docked); Assert.True(f.TestPlcSide.Visible);
                // The state JSON lists every protocol key in this fixed order. A reordered or
                // added protocol fails this check.
                Assert.Equal(new[] { "opcua", "modbus", "mbclient", "tcp", "json", "udp", "erp" }, ((JObject)State(t)["protocols"]).Properties().Select(p => p.Name).ToArray());
                t.CloseTestPlc();
                Assert.False(f.TestPlcSide.Visible);
            });
        }

        [Fact]
        public void ThePageDrivesTheTestPlcWithScriptCommands() {
            int tcp = Net.FreePort();
            Editor.Run(f => {
                try {
                    // The bare "testplc" command opens the Test PLC docked and returns its state,
                    // where TCP is not yet running.
                    Assert.False((bool)JObject.Parse(Editor.Ask(f, "script", "testplc"))["protocols"]["tcp"]["running"]);
                    Assert.True(TestPlcForm.Current.Docked);
                    Assert.Equal("", Editor.Ask(f, "script", "testplc start tcp 127.0.0.1 " + tcp));
                    // An unknown protocol key comes back as a plain message, not as an exception.
                    Assert.Equal("no protocol s5", Editor.Ask(f, "script", "testplc start s5"));
                    Editor.Ask(f, "script", "testplc set Var1 12.5");
                    JObject s = JObject.Parse(Editor.Ask(f, "script", "testplc state"));
                    // State reports variables under lowercase keys, so Var1 becomes "var1".
                    Assert.Equal(12.5, (double)s["var1"]);
                    Assert.True((bool)s["protocols"]["tcp"]["running"]);
                    using (var c = new TcpClient("127.0.0.1", tcp)) {
                        var b = new byte[8]; int n = 0;
                        while (n < 8) n += c.GetStream().Read(b, n, 8 - n);
                        // The first four bytes are Var1 as a big-endian IEEE float. 12.5 is
                        // 0x41480000.
                        Assert.Equal(new byte[] { 0x41, 0x48, 0, 0 }, b.Take(4).ToArray());
                    }
                    Assert.Equal("Circle", (string)JObject.Parse(Editor.Ask(f, "script", "gantry circle"))["gantry"]["program"]);
                    Assert.Equal(10, (double)JObject.Parse(Editor.Ask(f, "script", "gantry set x 10"))["gantry"]["x"], 1);
                    JObject wj = (JObject)JObject.Parse(Editor.Ask(f, "script", "waterjet run Bevel square"))["waterjet"];
                    Assert.Equal("Bevel square", (string)wj["program"]);
                    Assert.True((bool)wj["busy"]);
                    Assert.False((bool)JObject.Parse(Editor.Ask(f, "script", "waterjet stop"))["waterjet"]["busy"]);
                    // Unknown commands answer with text that starts with "!".
                    Assert.StartsWith("!", Editor.Ask(f, "script", "crank 5"));
                    Assert.StartsWith("!", Editor.Ask(f, "script", "testplc spin"));
                    Assert.False(f.TestRun);
                } finally { TestPlcForm.Current.CloseTestPlc(); }
            });
        }

        /// <summary>
        /// Wraps pdu in a Modbus TCP header: transaction 1, protocol 0, a length of pdu.Length + 1
        /// (unit id plus PDU) and unit 1. It reads the 7-byte reply header, then head[5] - 1 bytes
        /// of reply PDU. Only the low length byte is set and read, so each PDU must stay below 255
        /// bytes.
        /// </summary>
        static byte[] Ask(NetworkStream s, byte[] pdu) {
            var f = new byte[] { 0, 1, 0, 0, 0, (byte)(pdu.Length + 1), 1 }.Concat(pdu).ToArray();
            s.Write(f, 0, f.Length);
            var head = new byte[7]; int n = 0; while (n < 7) n += s.Read(head, n, 7 - n);
            var body = new byte[head[5] - 1]; n = 0; while (n < body.Length) n += s.Read(body, n, body.Length - n);
            return body;
        }

        [Fact]
        public void TheModbusServerTabAnswersAMaster() {
            int port = Net.FreePort();
            WithTestPlc((f, t) => {
                t.SetValue("Var1", 90); t.SetValue("Running", 1);
                Assert.Equal("", Start(t, "modbus", port));
                using (var c = new TcpClient("127.0.0.1", port)) {
                    var s = c.GetStream();
                    // Function 3 reads 2 holding registers from address 0. The reply is the byte
                    // count 4, then Var1 = 90 as the float 0x42B40000.
                    byte[] hr = Ask(s, new byte[] { 3, 0, 0, 0, 2 });
                    Assert.Equal(new byte[] { 3, 4, 0x42, 0xB4, 0, 0 }, hr);
                    // Function 1 reads one coil at 0, which is Running = 1. The reply is one data
                    // byte holding 1.
                    Assert.Equal(new byte[] { 1, 1, 1 }, Ask(s, new byte[] { 1, 0, 0, 0, 1 }));
                    // Function 16 writes two registers at address 10 with 0x42C70000, the float
                    // 99.5. Later the state shows this value as var3.
                    Assert.Equal(16, Ask(s, new byte[] { 16, 0, 10, 0, 2, 4, 0x42, 0xC7, 0, 0 })[0]);
                    // Function 5 sets coil 5 with 0xFF00, the Modbus ON value. This coil is what
                    // turns "lamp" on.
                    Assert.Equal(5, Ask(s, new byte[] { 5, 0, 5, 0xFF, 0 })[0]);
                    // Read Device Identification (0x2B/0x0E) is answered with exception 0xAB (0x80
                    // | 0x2B) and code 1.
                    Assert.Equal(new byte[] { 0xAB, 1 }, Ask(s, new byte[] { 0x2B, 0x0E, 1, 0 }));
                }
                JObject st = State(t);
                Assert.Equal(99.5, (double)st["var3"]);
                Assert.True((bool)st["lamp"]);
                Assert.Equal("Modbus TCP", (string)st["via"]);
            });
        }

        [Fact]
        public void GantryAndWaterJetAreReadOverOpcUa() {
            int port = Net.FreePort();
            WithTestPlc((f, t) => {
                var start = t.StartServer("127.0.0.1", port);
                Assert.True(Ui.Until(() => start.IsCompleted, 20000));
                t.GantrySet("X", 10);
                t.GantrySet("spindle", 1);
                JObject s = JObject.Parse(t.WaterJetDo(new[] { "set", "X", "12.5" }));
                t.WaterJetDo(new[] { "water", "1" });
                using (var hub = new CommHub(x => { }))
                using (var m = new ModelLink(hub.LinkUrl)) {
                    m.Send(ModelLink.Config(new JArray(ModelLink.Block("G", "OPC UA", "opc.tcp://127.0.0.1:" + port, new { signals = new JArray(
                        ModelLink.Sig("x", "ns=2;s=Gantry.X", "DINT"), ModelLink.Sig("sp", "ns=2;s=Gantry.Spindle", "BOOL"),
                        ModelLink.Sig("z", "ns=2;s=WaterJet.X", "LREAL"), ModelLink.Sig("w", "ns=2;s=WaterJet.Water", "BOOL")) }))));
                    // Waits up to 15000 for a data message in which all four signals have taken
                    // their new values, because the readings arrive after the link is configured.
                    JObject d = (JObject)m.Op("data", "G", o => (double)o["d"]["x"] != 0 && (double)o["d"]["z"] == 12.5 && (bool)o["d"]["w"], 15000)["d"];
                    // The gantry X position is read as DINT, so it matches the integer "ix" in the
                    // state, not the raw 10.
                    Assert.Equal((int)State(t)["gantry"]["ix"], (int)(double)d["x"]);
                    Assert.True((bool)d["sp"]);
                }
                t.GantryRun("Circle");
                Assert.Equal("Circle", (string)State(t)["gantry"]["program"]);
                t.GantryHome();
                JObject wj = (JObject)JObject.Parse(t.WaterJetDo(new[] { "at", "100", "200" }))["waterjet"];
                Assert.Equal(new[] { 100.0, 200.0 }, wj["at"].Select(x => (double)x).ToArray());
                Assert.Equal(1, (int)JObject.Parse(t.WaterJetDo(new[] { "plate", "1" }))["waterjet"]["plate"]);
                Assert.True((bool)JObject.Parse(t.WaterJetDo(new[] { "abrasive", "1" }))["waterjet"]["abrasive"]);
                t.WaterJetDo(new[] { "feed", "10000" });
                wj = (JObject)JObject.Parse(t.WaterJetDo(new[] { "run" }))["waterjet"];
                Assert.True((bool)wj["busy"]);
                using (var hub = new CommHub(x => { }))
                using (var m = new ModelLink(hub.LinkUrl)) {
                    m.Send(ModelLink.Config(new JArray(ModelLink.Block("W", "OPC UA", "opc.tcp://127.0.0.1:" + port, new { signals = new JArray(
                        ModelLink.Sig("busy", "ns=2;s=WaterJet.Busy", "BOOL"), ModelLink.Sig("program", "ns=2;s=WaterJet.Program", "STRING")) }))));
                    // While the jet is busy, its Program node carries the same name that
                    // WaterJetDo reported.
                    Assert.Equal((string)wj["program"], (string)m.Op("data", "W", o => (bool)o["d"]["busy"], 15000)["d"]["program"]);
                }
                wj = (JObject)JObject.Parse(t.WaterJetDo(new[] { "stop" }))["waterjet"];
                Assert.False((bool)wj["busy"]);
                // Stopping clears busy and turns the water off.
                Assert.False((bool)wj["water"]);
                t.Turn(360);
                double a = (double)State(t)["var1"];
                // After Turn(360), var1 must change within 3000 while "turning" is set.
                Assert.True(Ui.Until(() => (double)State(t)["var1"] != a, 3000));
                Assert.True((bool)State(t)["turning"]);
            });
        }
    }
}
