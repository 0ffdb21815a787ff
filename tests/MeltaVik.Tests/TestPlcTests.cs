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
        /// <summary>the editor with its Test PLC opened from Tools, handed to body</summary>
        static void WithTestPlc(Action<MainForm, TestPlcForm> body) {
            Editor.Run(f => {
                f.TestRun = true;
                f.toolsMenu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Test &PLC")).PerformClick();
                TestPlcForm t = TestPlcForm.Current;
                try { body(f, t); } finally { t.CloseTestPlc(); }
            });
        }
        static string Start(TestPlcForm t, string key, int port, string option = null) {
            var task = t.StartProtocol(key, "127.0.0.1", port, option);
            Assert.True(Ui.Until(() => task.IsCompleted, 20000));
            return task.Result;
        }
        static JObject State(TestPlcForm t) => JObject.Parse(t.State());
        static JObject Sig(string name, string address, string dir = "read", string type = "REAL") =>
            new JObject { ["name"] = name, ["address"] = address, ["type"] = type, ["dir"] = dir };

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
                Assert.Equal(new[] { "opcua", "modbus", "mbclient", "tcp", "json", "udp", "erp" }, ((JObject)State(t)["protocols"]).Properties().Select(p => p.Name).ToArray());
                t.CloseTestPlc();
                Assert.False(f.TestPlcSide.Visible);
            });
        }

        [Fact]
        public void TheCrankReachesTheModelOverEveryProtocolTab() {
            int opc = Net.FreePort(), tcp = Net.FreePort(), json = Net.FreePort(), udp = Net.FreePort(), udpBack = Net.FreePort(), mb = Net.FreePort();
            WithTestPlc((f, t) => {
                t.SetValue("Var1", 25); t.SetValue("Running", 1);
                using (var hub = new CommHub(s => { }))
                using (var m = new ModelLink(hub.LinkUrl)) {
                    m.Send(ModelLink.Config(new JArray(
                        ModelLink.Block("O", "OPC UA", "opc.tcp://127.0.0.1:" + opc, new { signals = new JArray(Sig("a", "ns=2;s=Var1", "read", "LREAL"), Sig("y", "ns=2;s=Var3", "write", "LREAL")) }),
                        ModelLink.Block("T", "TCP", "127.0.0.1:" + tcp, new { frame = 8 }),
                        ModelLink.Block("J", "TCP", "127.0.0.1:" + json, new { payload = "json" }),
                        ModelLink.Block("U", "UDP", "127.0.0.1:" + udp, new { options = "listen=" + udpBack }),
                        ModelLink.Block("M", "Modbus TCP server", "127.0.0.1:" + mb, new { signals = new JArray(Sig("a", "HR0"), Sig("r", "CO0", "read", "BOOL"), Sig("y", "IR0", "write")) }))));
                    Func<string, double, bool> shows = (via, v) => SpinWait.SpinUntil(() => { var s = State(t); return (string)s["via"] == via && (double?)s["var3"] == v; }, 8000);
                    // one tab at a time, each stopped by its own button, since every one of them sets the yoke
                    Action<string, int, string, Action> tab = (key, port, option, play) => {
                        Assert.Equal("", Start(t, key, port, option));
                        Assert.True((bool)State(t)["protocols"][key]["running"], key);
                        play();
                        Assert.NotEqual("", t.Traffic(key));
                        TabControl tabs = Ui.Find<TabControl>(t);
                        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(x => x.Text.StartsWith("● "));
                        Ui.Find<Button>(tabs.SelectedTab, b => b.Text == "Stop").PerformClick();
                        Assert.False((bool)State(t)["protocols"][key]["running"], key);
                    };
                    tab("opcua", opc, null, () => {
                        m.Op("data", "O", o => (double)o["d"]["a"] == 25);
                        m.Send(new JObject { ["op"] = "write", ["b"] = "O", ["d"] = new JObject { ["y"] = 1.5 } });
                        Assert.True(shows("OPC UA", 1.5));
                        Assert.Contains("write Var3", t.Traffic("opcua"));
                    });
                    tab("tcp", tcp, null, () => {
                        m.Op("data", "T", o => o["raw"] != null);
                        m.Send(new JObject { ["op"] = "write", ["b"] = "T", ["raw"] = Convert.ToBase64String(new byte[] { 0x40, 0x20, 0, 0, 1, 0, 0, 0 }), ["enc"] = "b64" });
                        Assert.True(shows("TCP binary", 2.5));
                        Assert.True((bool)State(t)["lamp"]);
                    });
                    tab("json", json, null, () => {
                        Assert.Equal(25, (double)JObject.Parse((string)m.Op("data", "J", o => o["raw"] != null)["raw"])["payload"]["angle"]);
                        m.Send(new JObject { ["op"] = "write", ["b"] = "J", ["raw"] = "{\"cmd\":{\"yoke\":3.5,\"run\":true}}\n", ["enc"] = "text" });
                        Assert.True(shows("TCP JSON", 3.5));
                        Assert.True((bool)State(t)["run"]);
                    });
                    tab("udp", udp, "127.0.0.1:" + udpBack, () => {
                        m.Op("data", "U", o => o["raw"] != null);
                        m.Send(new JObject { ["op"] = "write", ["b"] = "U", ["raw"] = Convert.ToBase64String(new byte[] { 0x40, 0x90, 0, 0 }), ["enc"] = "b64" });
                        Assert.True(shows("UDP", 4.5));
                    });
                    tab("mbclient", mb, null, () => {
                        m.Op("data", "M", o => (double)o["d"]["a"] == 25 && (bool)o["d"]["r"]);
                        m.Send(new JObject { ["op"] = "write", ["b"] = "M", ["d"] = new JObject { ["y"] = 5.5 } });
                        Assert.True(shows("Modbus TCP (client)", 5.5));
                    });
                }
            });
        }


        [Fact]
        public void ThePageDrivesTheTestPlcWithScriptCommands() {
            int tcp = Net.FreePort();
            Editor.Run(f => {
                try {
                    Assert.False((bool)JObject.Parse(Editor.Ask(f, "script", "testplc"))["protocols"]["tcp"]["running"]);
                    Assert.True(TestPlcForm.Current.Docked);
                    Assert.Equal("", Editor.Ask(f, "script", "testplc start tcp 127.0.0.1 " + tcp));
                    Assert.Equal("no protocol s5", Editor.Ask(f, "script", "testplc start s5"));
                    Editor.Ask(f, "script", "testplc set Var1 12.5");
                    JObject s = JObject.Parse(Editor.Ask(f, "script", "testplc state"));
                    Assert.Equal(12.5, (double)s["var1"]);
                    Assert.True((bool)s["protocols"]["tcp"]["running"]);
                    using (var c = new TcpClient("127.0.0.1", tcp)) {
                        var b = new byte[8]; int n = 0;
                        while (n < 8) n += c.GetStream().Read(b, n, 8 - n);
                        Assert.Equal(new byte[] { 0x41, 0x48, 0, 0 }, b.Take(4).ToArray());
                    }
                    Assert.Equal("Circle", (string)JObject.Parse(Editor.Ask(f, "script", "gantry circle"))["gantry"]["program"]);
                    Assert.Equal(10, (double)JObject.Parse(Editor.Ask(f, "script", "gantry set x 10"))["gantry"]["x"], 1);
                    JObject wj = (JObject)JObject.Parse(Editor.Ask(f, "script", "waterjet run Bevel square"))["waterjet"];
                    Assert.Equal("Bevel square", (string)wj["program"]);
                    Assert.True((bool)wj["busy"]);
                    Assert.False((bool)JObject.Parse(Editor.Ask(f, "script", "waterjet stop"))["waterjet"]["busy"]);
                    Assert.StartsWith("!", Editor.Ask(f, "script", "crank 5"));
                    Assert.StartsWith("!", Editor.Ask(f, "script", "testplc spin"));
                    Assert.False(f.TestRun);
                } finally { TestPlcForm.Current.CloseTestPlc(); }
            });
        }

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
                    byte[] hr = Ask(s, new byte[] { 3, 0, 0, 0, 2 });
                    Assert.Equal(new byte[] { 3, 4, 0x42, 0xB4, 0, 0 }, hr);
                    Assert.Equal(new byte[] { 1, 1, 1 }, Ask(s, new byte[] { 1, 0, 0, 0, 1 }));
                    Assert.Equal(16, Ask(s, new byte[] { 16, 0, 10, 0, 2, 4, 0x42, 0xC7, 0, 0 })[0]);
                    Assert.Equal(5, Ask(s, new byte[] { 5, 0, 5, 0xFF, 0 })[0]);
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
                        Sig("x", "ns=2;s=Gantry.X", "read", "DINT"), Sig("sp", "ns=2;s=Gantry.Spindle", "read", "BOOL"),
                        Sig("z", "ns=2;s=WaterJet.X", "read", "LREAL"), Sig("w", "ns=2;s=WaterJet.Water", "read", "BOOL")) }))));
                    JObject d = (JObject)m.Op("data", "G", o => (double)o["d"]["x"] != 0 && (double)o["d"]["z"] == 12.5 && (bool)o["d"]["w"], 15000)["d"];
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
                        Sig("busy", "ns=2;s=WaterJet.Busy", "read", "BOOL"), Sig("program", "ns=2;s=WaterJet.Program", "read", "STRING")) }))));
                    Assert.Equal((string)wj["program"], (string)m.Op("data", "W", o => (bool)o["d"]["busy"], 15000)["d"]["program"]);
                }
                wj = (JObject)JObject.Parse(t.WaterJetDo(new[] { "stop" }))["waterjet"];
                Assert.False((bool)wj["busy"]);
                Assert.False((bool)wj["water"]);
                t.Turn(360);
                double a = (double)State(t)["var1"];
                Assert.True(Ui.Until(() => (double)State(t)["var1"] != a, 3000));
                Assert.True((bool)State(t)["turning"]);
            });
        }

        [Fact]
        public void TheErpBoardTakesOrdersThatReachTheMachine() {
            using (var docs = new TempDir()) {
                Environment.SetEnvironmentVariable("MELTAVIK_DOCS", docs.Path);
                int erp = Net.FreePort(), machine = Net.FreePort();
                WithTestPlc((f, t) => {
                    using (var hub = new CommHub(s => { }))
                    using (var m = new ModelLink(hub.LinkUrl)) {
                        m.Send(ModelLink.Config(null, new JArray(
                            new JObject { ["name"] = "Orders", ["protocol"] = "rest-server", ["address"] = "127.0.0.1:" + machine, ["base"] = "/api" },
                            new JObject { ["name"] = "Erp", ["protocol"] = "rest-client", ["base"] = "http://127.0.0.1:" + erp + "/api" })));
                        Assert.Equal("", Start(t, "erp", erp, "http://127.0.0.1:" + machine + "/api"));
                        var http = new HttpClient();
                        string page = http.GetStringAsync("http://127.0.0.1:" + erp + "/").Result;
                        Assert.Contains("/ui/orders", page);
                        var made = http.PostAsync("http://127.0.0.1:" + erp + "/ui/orders", new StringContent("{\"count\":1,\"customer\":\"Bo\",\"product\":\"Crate\"}", Encoding.UTF8, "application/json"));
                        JObject rq = m.Op("rq", "Orders", o => (string)o["method"] == "POST");
                        string id = (string)JObject.Parse((string)rq["body"])["id"];
                        m.Send(new JObject { ["op"] = "rp", ["b"] = "Orders", ["id"] = rq["id"], ["status"] = 201, ["body"] = "{}" });
                        Assert.True(made.Wait(8000));
                        m.Send(new JObject { ["op"] = "rc", ["b"] = "Erp", ["id"] = 1, ["method"] = "PUT", ["path"] = "/orders/" + id + "/done", ["body"] = "{\"station\":\"S2\"}" });
                        Assert.Equal("INV-" + id, (string)JObject.Parse((string)m.Op("rr", "Erp")["body"])["invoice"]);
                        JArray orders = (JArray)JObject.Parse(http.GetStringAsync("http://127.0.0.1:" + erp + "/ui/state").Result)["orders"];
                        Assert.Equal("Bo", (string)orders.First(o => (string)o["id"] == id)["customer"]);
                    }
                });
                Environment.SetEnvironmentVariable("MELTAVIK_DOCS", null);
            }
        }
    }
}
