/*
 * Runs CommHub end to end against the test PLC's endpoints and raw sockets. Each test opens a hub
 * and attaches a ModelLink to its LinkUrl. It sends a config of blocks or servers, then trades
 * messages through the link while a PLC endpoint or a plain client works on the other side.
 * Endpoints write into a shared PlcState on their own threads, so the tests poll it with
 * SpinWait.SpinUntil for up to five seconds. Ports come from Net.FreePort. Every endpoint is
 * stopped only after the hub and link are disposed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MeltaVik.Standalone;
using MeltaVik.Standalone.Comm;
using MeltaVik.Standalone.TestPlc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class CommTests {
        /// <summary>
        /// Reverses BitConverter's bytes, so on a little-endian host a float comes out big-endian:
        /// Real(12.5f) is the four bytes the frame is expected to start with when Var1 is 12.5.
        /// </summary>
        static byte[] Real(float v) { var b = BitConverter.GetBytes(v); Array.Reverse(b); return b; }
        /// <summary>
        /// Shorthand for base64 text of the given bytes, e.g. B64(1, 2, 3) for the bytes a raw
        /// client sends.
        /// </summary>
        static string B64(params byte[] b) => Convert.ToBase64String(b);

        /// <summary>
        /// A TCP block with frame 8 reads 8-byte frames whose first four bytes are Var1 as a REAL.
        /// The write sends 42.5 followed by 1,0,0,0. The endpoint is expected to set Yoke to 42.5
        /// and Lamp to true, and to record "TCP binary" as its path.
        /// </summary>
        [Fact]
        public void TcpClientFramesWithTheTestPlcsBinaryEndpoint() {
            var st = new PlcState { Var1 = 12.5 };
            var ep = new TcpBinaryEndpoint(st);
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:" + port, new { frame = 8 }))));
                m.Op("state", "B", o => (string)o["state"] == "connected");
                // With a binary frame the data message carries enc "b64", so its raw field decodes
                // back to the 8 bytes.
                byte[] f = Convert.FromBase64String((string)m.Op("data", "B", o => (string)o["enc"] == "b64")["raw"]);
                Assert.Equal(8, f.Length);
                Assert.Equal(Real(12.5f), f.Take(4).ToArray());
                m.Send(new JObject { ["op"] = "write", ["b"] = "B", ["raw"] = B64(Real(42.5f).Concat(new byte[] { 1, 0, 0, 0 }).ToArray()), ["enc"] = "b64" });
                // The write lands on the endpoint's thread, so the test polls; the 5000 ms bound
                // turns a lost write into a failure rather than a hang.
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 42.5, 5000));
                Assert.True(st.Lamp);
                Assert.Equal("TCP binary", st.Via);
            }
            ep.Stop();
        }

        /// <summary>
        /// With payload "json" the block hands over text that parses as a document: Var1 of 3.5 is
        /// expected at payload.angle. A cmd object written as text sets Yoke to 12.25 and Run to
        /// true.
        /// </summary>
        [Fact]
        public void JsonDocumentsWithTheTestPlcsJsonEndpoint() {
            var st = new PlcState { Var1 = 3.5 };
            var ep = new JsonEndpoint(st);
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("J", "TCP", "127.0.0.1:" + port, new { payload = "json" }))));
                JObject doc = JObject.Parse((string)m.Op("data", "J", o => (string)o["enc"] == "text")["raw"]);
                Assert.Equal(3.5, (double)doc["payload"]["angle"]);
                m.Send(new JObject { ["op"] = "write", ["b"] = "J", ["raw"] = "{\"cmd\":{\"yoke\":12.25,\"run\":true}}\n", ["enc"] = "text" });
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 12.25, 5000));
                Assert.True(st.Run);
            }
            ep.Stop();
        }

        /// <summary>
        /// UDP needs two ports. The endpoint listens on plc and sends to model, and the block's
        /// option "listen=" + model makes the hub receive on that same port.
        /// </summary>
        [Fact]
        public void UdpWithTheTestPlcsUdpEndpoint() {
            var st = new PlcState { Var1 = -7 };
            var ep = new UdpEndpoint(st);
            int plc = Net.FreePort(), model = Net.FreePort();
            ep.StartAsync("127.0.0.1", plc, "127.0.0.1:" + model).Wait();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("U", "UDP", "127.0.0.1:" + plc, new { options = "listen=" + model }))));
                // The first data message that has a raw field must start with Real(-7f), which is
                // Var1 encoded.
                byte[] f = Convert.FromBase64String((string)m.Op("data", "U", o => o["raw"] != null)["raw"]);
                Assert.Equal(Real(-7f), f.Take(4).ToArray());
                // Four bytes of 5.5 and one byte 1; the condition below waits until both Yoke and
                // Lamp reflect it.
                m.Send(new JObject { ["op"] = "write", ["b"] = "U", ["raw"] = B64(Real(5.5f).Concat(new byte[] { 1 }).ToArray()), ["enc"] = "b64" });
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 5.5 && st.Lamp, 5000));
                Assert.Equal("UDP", st.Via);
            }
            ep.Stop();
        }

        /// <summary>
        /// An address with only ":" + port makes the TCP block listen, and it reports "connecting"
        /// until a client arrives. Connect is retried on SocketException inside SpinUntil, for up
        /// to 5000 ms.
        /// </summary>
        [Fact]
        public void TcpServerTakesAClientOfItsOwn() {
            int port = Net.FreePort();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("S", "TCP", ":" + port, new { send = "change" }))));
                m.Op("state", "S", o => (string)o["state"] == "connecting");
                var c = new TcpClient();
                Assert.True(SpinWait.SpinUntil(() => { try { c.Connect("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 5000));
                m.Op("state", "S", o => (string)o["state"] == "connected");
                c.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                // Raw bytes from the client come through base64-encoded: the bytes 1,2,3 give
                // B64(1, 2, 3).
                Assert.Equal(B64(1, 2, 3), (string)m.Op("data", "S")["raw"]);
                m.Send(new JObject { ["op"] = "write", ["b"] = "S", ["raw"] = "hello", ["enc"] = "text" });
                var buf = new byte[5]; c.ReceiveTimeout = 5000;
                // Read can return fewer bytes than asked, so the loop adds up counts until all
                // five bytes of "hello" are in. ReceiveTimeout keeps a missing reply from blocking
                // forever.
                int n = 0; while (n < 5) n += c.GetStream().Read(buf, n, 5 - n);
                Assert.Equal("hello", Encoding.ASCII.GetString(buf));
                c.Close();
            }
        }

        /// <summary>
        /// Here the hub is the Modbus server and the test PLC the client, so the test waits for
        /// "connected" before starting the endpoint. HR0 and CO0 feed angle and running into the
        /// data's d object. IR0, marked dir "write", carries yoke to the PLC. The last state
        /// message is expected to name the master's address.
        /// </summary>
        [Fact]
        public void ModbusTcpServerWithTheTestPlcsModbusClient() {
            var st = new PlcState { Var1 = 33.5, Running = true };
            var ep = new ModbusClientEndpoint(st);
            int port = Net.FreePort();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                var sig = new JArray(
                    new JObject { ["name"] = "angle", ["address"] = "HR0", ["type"] = "REAL" },
                    new JObject { ["name"] = "running", ["address"] = "CO0", ["type"] = "BOOL" },
                    new JObject { ["name"] = "yoke", ["address"] = "IR0", ["type"] = "REAL", ["dir"] = "write" });
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("M", "Modbus TCP server", "127.0.0.1:" + port, new { signals = sig }))));
                m.Op("state", "M", o => (string)o["state"] == "connected");
                ep.StartAsync("127.0.0.1", port, null).Wait();
                m.Op("data", "M", o => (double)o["d"]["angle"] == 33.5 && (bool)o["d"]["running"]);
                // Writes go by signal name in d rather than as raw bytes; yoke 7.25 should reach
                // st.Yoke through IR0.
                m.Send(new JObject { ["op"] = "write", ["b"] = "M", ["d"] = new JObject { ["yoke"] = 7.25 } });
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 7.25, 5000));
                Assert.Equal("Modbus TCP (client)", st.Via);
                m.Op("state", "M", o => ((string)o["msg"]).Contains("master 127.0.0.1"));
            }
            ep.Stop();
        }

        /// <summary>
        /// Servers go in the config's second array. T is tcp-text with no frame key and wraps text
        /// between bytes 2 and 3. N uses frame "line". L is a lidar server that writes scans to its
        /// clients.
        /// </summary>
        [Fact]
        public void TextServerFramesAndStreamServerScans() {
            int tp = Net.FreePort(), lp = Net.FreePort(), lines = Net.FreePort();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                m.Send(ModelLink.Config(null, new JArray(
                    new JObject { ["name"] = "T", ["protocol"] = "tcp-text", ["address"] = "127.0.0.1", ["port"] = tp },
                    new JObject { ["name"] = "N", ["protocol"] = "tcp-text", ["address"] = "127.0.0.1", ["port"] = lines, ["frame"] = "line" },
                    new JObject { ["name"] = "L", ["protocol"] = "lidar", ["address"] = "127.0.0.1:" + lp })));
                m.Op("sstate", "T", o => (string)o["state"] == "listening");
                var t = new TcpClient("127.0.0.1", tp);
                m.Op("sstate", "T", o => (int)o["clients"] == 1);
                t.GetStream().Write(new byte[] { 2, (byte)'h', (byte)'i', 3 }, 0, 4);
                JObject rx = m.Op("srx", "T");
                Assert.Equal("hi", (string)rx["t"]);
                // The reply passes back the c field the received text came with. The client then
                // reads "OK" framed the same way, between bytes 2 and 3.
                m.Send(new JObject { ["op"] = "stx", ["b"] = "T", ["t"] = "OK", ["c"] = rx["c"] });
                var buf = new byte[4]; int n = 0; while (n < 4) n += t.GetStream().Read(buf, n, 4 - n);
                Assert.Equal(new byte[] { 2, (byte)'O', (byte)'K', 3 }, buf);

                var ln = new TcpClient("127.0.0.1", lines);
                // "one\r\ntwo\n" is 9 bytes. The test waits for a message whose text is "two", the
                // second line, ended by a bare LF.
                ln.GetStream().Write(Encoding.ASCII.GetBytes("one\r\ntwo\n"), 0, 9);
                m.Op("srx", "N", o => (string)o["t"] == "two");

                var l = new TcpClient("127.0.0.1", lp);
                m.Op("sstate", "L", o => (int)o["clients"] == 1);
                // A scan op with ranges 1.5 and 2.5 reaches the lidar client as one JSON line,
                // which the StreamReader reads back.
                m.Send(new JObject { ["op"] = "scan", ["b"] = "L", ["ranges"] = new JArray(1.5, 2.5) });
                var r = new System.IO.StreamReader(l.GetStream());
                Assert.Equal(new[] { 1.5, 2.5 }, JObject.Parse(r.ReadLine())["ranges"].Select(x => (double)x).ToArray());
                t.Close(); ln.Close(); l.Close();
            }
        }

        /// <summary>
        /// Orders is a rest-server at machinePort under /api, and Erp is a rest-client aimed at the
        /// ErpEndpoint. Posting an order to the ERP's /ui/orders makes the ERP call the machine's
        /// /orders. That call shows up as an rq message, and the post completes only after the
        /// model answers with rp. The rc op then sends a PUT through Erp, answered by an rr message
        /// with the same id 7.
        /// </summary>
        [Fact]
        public void RestServerAndClientWithTheTestPlcsErp() {
            using (var docs = new TempDir()) {
                // Points MELTAVIK_DOCS at a temporary folder for this test; it is cleared once
                // both hubs are done.
                Environment.SetEnvironmentVariable("MELTAVIK_DOCS", docs.Path);
                int erpPort = Net.FreePort(), machinePort = Net.FreePort();
                var erp = new ErpEndpoint(new PlcState());
                using (var hub = new CommHub(s => { }))
                using (var m = new ModelLink(hub.LinkUrl)) {
                    m.Send(ModelLink.Config(null, new JArray(
                        new JObject { ["name"] = "Orders", ["protocol"] = "rest-server", ["address"] = "127.0.0.1:" + machinePort, ["base"] = "/api" },
                        new JObject { ["name"] = "Erp", ["protocol"] = "rest-client", ["base"] = "http://127.0.0.1:" + erpPort + "/api" })));
                    m.Op("sstate", "Orders", o => (string)o["state"] == "listening");
                    erp.StartAsync("127.0.0.1", erpPort, "http://127.0.0.1:" + machinePort + "/api").Wait();
                    var http = new System.Net.Http.HttpClient();
                    var made = http.PostAsync("http://127.0.0.1:" + erpPort + "/ui/orders",
                        new System.Net.Http.StringContent("{\"count\":1,\"customer\":\"Ann\",\"product\":\"Gear\"}", Encoding.UTF8, "application/json"));
                    JObject rq = m.Op("rq", "Orders", o => (string)o["method"] == "POST");
                    Assert.EndsWith("/orders", (string)rq["target"]);
                    string id = (string)JObject.Parse((string)rq["body"])["id"];
                    Assert.Equal("Ann", (string)JObject.Parse((string)rq["body"])["customer"]);
                    // The rp reply names the request by rq's own id field, which is separate from
                    // the order id inside the body.
                    m.Send(new JObject { ["op"] = "rp", ["b"] = "Orders", ["id"] = rq["id"], ["status"] = 201, ["body"] = "{}", ["type"] = "application/json" });
                    // The ERP's post only returns once the rp above has answered the machine's
                    // request; 8000 ms bounds that.
                    Assert.True(made.Wait(8000));
                    m.Send(new JObject { ["op"] = "rc", ["b"] = "Erp", ["id"] = 7, ["method"] = "PUT", ["path"] = "/orders/" + id + "/done", ["body"] = "{\"station\":\"S1\"}", ["type"] = "application/json" });
                    JObject rr = m.Op("rr", "Erp", o => (int)o["id"] == 7);
                    Assert.Equal(200, (int)rr["status"]);
                    // The ERP's invoice is "INV-" plus the order id taken from the posted body.
                    Assert.Equal("INV-" + id, (string)JObject.Parse((string)rr["body"])["invoice"]);
                }
                erp.Stop();
                // REST blocks the model dropped while the network question was open stay closed when it is answered
                var answer = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // AskNet is replaced by a task the test completes itself, so the network question
                // stays open while a second config without Late replaces the first.
                using (var hub = new CommHub(s => { }) { AskNet = what => answer.Task })
                using (var m = new ModelLink(hub.LinkUrl)) {
                    m.Send(ModelLink.Config(null, new JArray(new JObject { ["name"] = "Late", ["protocol"] = "rest-server", ["address"] = "127.0.0.1:" + Net.FreePort() })));
                    m.Send(ModelLink.Config(null, new JArray(new JObject { ["name"] = "L", ["protocol"] = "lidar", ["address"] = "127.0.0.1:" + Net.FreePort() })));
                    // L reaching "listening" shows the second config was applied before the answer
                    // is given.
                    m.Op("sstate", "L", o => (string)o["state"] == "listening");
                    answer.SetResult(true);
                    // Half a second for anything the answer would start for Late to show up in
                    // m.All.
                    Thread.Sleep(500);
                    Assert.DoesNotContain(m.All, o => (string)o["b"] == "Late");
                }
                Environment.SetEnvironmentVariable("MELTAVIK_DOCS", null);
            }
        }

        /// <summary>
        /// Checks which config changes keep a block and which rebuild it, that a write sent before
        /// its block exists is delivered once the block exists, and that unknown protocols and
        /// denied ports end in error states.
        /// </summary>
        [Fact]
        public void ConfigKeepsOrRebuildsBlocksAndReplaysEarlyWrites() {
            var st = new PlcState();
            var ep = new TcpBinaryEndpoint(st);
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // a write before its block exists waits for it
                m.Send(new JObject { ["op"] = "write", ["b"] = "B", ["raw"] = B64(Real(9f).Concat(new byte[4]).ToArray()), ["enc"] = "b64" });
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:" + port, new { frame = 8 }))));
                // Yoke becomes 9 from the write sent before the config, so that write was
                // delivered once the block connected.
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 9, 5000));
                m.Op("state", "B", o => (string)o["state"] == "connected");
                // only the cycle changes: the block keeps its connection and re-sends its state
                m.Clear();
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:" + port, new { frame = 8, cycle = 50 }))));
                m.Op("state", "B", o => (string)o["state"] == "connected");
                Thread.Sleep(300);
                Assert.DoesNotContain(m.All, o => (string)o["op"] == "state" && (string)o["state"] == "connecting");
                // a new address rebuilds it, and a block of an unknown protocol fails readably
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:" + Net.FreePort(), new { frame = 8 }),
                                                   ModelLink.Block("X", "Fieldbus", "127.0.0.1:1"))));
                // The new address is a fresh free port with no endpoint behind it, so the rebuilt
                // block ends in "error".
                m.Op("state", "B", o => (string)o["state"] == "error");
                Assert.Contains("unknown protocol", (string)m.Op("state", "X", o => (string)o["state"] == "error")["msg"]);
                // MELTAVIK_COMM_DENY (test.runsettings: 9) closes a block on a denied port
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("D", "TCP", "127.0.0.1:9"))));
                // The error message names the denied port: "port 9 is denied".
                Assert.Contains("port 9 is denied", (string)m.Op("state", "D", o => (string)o["state"] == "error")["msg"]);
            }
            ep.Stop();
        }
    }
}
