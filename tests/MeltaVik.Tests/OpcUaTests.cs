/*
 * Checks the OPC UA link end to end. Most tests start the test PLC's OPC UA endpoint on a free
 * loopback port, configure a CommHub through a ModelLink and assert on the state, data, problems,
 * browse and peek envelopes that come back. They also read and change PlcState directly to see
 * values cross in both directions. The certificate test instead drives the certificates dialog on
 * a UI thread. Each endpoint is stopped only after the using blocks have disposed the link and the
 * hub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaVik.Standalone.Comm;
using MeltaVik.Standalone.TestPlc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class OpcUaTests {

        static OpcUaEndpoint Plc(PlcState st, out int port) {
            // The port comes from Net.FreePort, and Wait blocks until the endpoint has started
            // listening on 127.0.0.1.
            port = Net.FreePort();
            var ep = new OpcUaEndpoint(st);
            ep.StartAsync("127.0.0.1", port, null).Wait();
            return ep;
        }

        [Fact]
        public void ReadsAndWritesTheTestPlcsVariables() {
            var st = new PlcState { Var1 = 10, Var2 = 20 };
            var ep = Plc(st, out int port);
            // The hub's callback ignores what it is given.
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // Block U has four signals: one by namespace index, one by namespace URI, one
                // write signal and one pointing to a node the server lacks. Block S has no
                // signals, asks for Sign security with trust "any", and gives its address without
                // the opc.tcp scheme.
                m.Send(ModelLink.Config(new JArray(
                    ModelLink.Block("U", "OPC UA", "opc.tcp://127.0.0.1:" + port, new { signals = new JArray(
                        ModelLink.Sig("a", "ns=2;s=Var1", "LREAL"), ModelLink.Sig("b", "nsu=urn:example:opcua:slider-server;s=Var2", "LREAL"), ModelLink.Sig("y", "ns=2;s=Var3", "LREAL", "write"), ModelLink.Sig("x", "ns=2;s=Nope", "LREAL")) }),
                    ModelLink.Block("S", "OPC UA", "127.0.0.1:" + port, new { security = "Sign", trust = "any" }))));
                m.Op("state", "U", o => (string)o["state"] == "connected");
                // The predicate waits for a data envelope with a = 10, then reads b from that same
                // envelope. Values are keyed by signal name under d.
                Assert.Equal(20, (double)m.Op("data", "U", o => (double)o["d"]["a"] == 10)["d"]["b"]);
                // The missing node is reported under p, keyed by the signal name x, while the
                // block stays connected.
                Assert.Contains("BadNodeIdUnknown", (string)m.Op("problems", "U", o => o["p"]["x"] != null)["p"]["x"]);
                st.Var1 = 11.5;
                // A value changed in PlcState after connecting shows up in a later data envelope.
                m.Op("data", "U", o => (double)o["d"]["a"] == 11.5);
                // A write op maps write-signal names to values under d.
                m.Send(new JObject { ["op"] = "write", ["b"] = "U", ["d"] = new JObject { ["y"] = 42 } });
                // SpinUntil gives the write up to 5 s. The test expects the Var3 node to land in
                // PlcState.Yoke, with Via recording the protocol used.
                Assert.True(SpinWait.SpinUntil(() => st.Yoke == 42, 5000));
                Assert.Equal("OPC UA", st.Via);
                Assert.Equal(42, ep.Server.Read("Var3"));
                // The test expects block S to end in error with a message about no message
                // security.
                Assert.Contains("no message security", (string)m.Op("state", "S", o => (string)o["state"] == "error")["msg"]);
            }
            ep.Stop();
        }

        [Fact]
        public void LogsInAsTheTestUserAndAsksAgainAfterAWrongPassword() {
            var ep = Plc(new PlcState(), out int port);
            var asked = new List<LoginQuestion>();
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // The first question gets "wrong" and every later one gets "test". Count is read
                // after the add, so the first call sees 1. The list is locked because the hub may
                // ask from another thread.
                hub.AskLogin = q => { lock (asked) asked.Add(q); return Task.FromResult(new LoginAnswer { Password = asked.Count == 1 ? "wrong" : "test" }); };
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("L", "OPC UA", "opc.tcp://127.0.0.1:" + port, new { user = "test", signals = new JArray(ModelLink.Sig("a", "ns=2;s=Var1", "LREAL")) }))));
                Assert.Contains("refused user test", (string)m.Op("state", "L", o => (string)o["state"] == "error")["msg"]);
                // The second attempt is given 10 s, since it follows a refused login and a fresh
                // question.
                Assert.Contains("user test", (string)m.Op("state", "L", o => (string)o["state"] == "connected", 10000)["msg"]);
                Assert.Equal(2, asked.Count);
                // The first question is not flagged Refused, and the retry is.
                Assert.False(asked[0].Refused);
                Assert.True(asked[1].Refused);
                // By the end the server counts exactly one client.
                Assert.Equal(1, ep.Server.Clients);
            }
            ep.Stop();
        }

        [Fact]
        public void BrowsesFromTheObjectsFolderAndPeeks() {
            var ep = Plc(new PlcState { Var2 = 3.25 }, out int port);
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // A block with no signals, used only to browse and peek.
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "OPC UA", "opc.tcp://127.0.0.1:" + port))));
                m.Op("state", "B", o => (string)o["state"] == "connected");
                // An empty path browses from the Objects folder. The id is echoed in the reply,
                // which is how Op pairs replies with requests.
                m.Send(new JObject { ["op"] = "browse", ["b"] = "B", ["id"] = 1, ["path"] = "" });
                var top = (JArray)m.Op("browse", "B", o => (int)o["id"] == 1)["items"];
                Assert.Equal(new[] { "Gantry", "Simulator", "WaterJet" }, top.Select(x => (string)x["name"]).ToArray());
                // top[1] is Simulator, and its returned path is fed back to browse one level down.
                Assert.True((bool)top[1]["folder"]);
                m.Send(new JObject { ["op"] = "browse", ["b"] = "B", ["id"] = 2, ["path"] = (string)top[1]["path"] });
                var vars = (JArray)m.Op("browse", "B", o => (int)o["id"] == 2)["items"];
                JToken var3 = vars.Single(x => (string)x["name"] == "Var3");
                Assert.Equal("ns=2;s=Var3", (string)var3["address"]);
                Assert.Equal("Double", (string)var3["dataType"]);
                // Browse items carry the address to use in a signal, the node's data type name and
                // its access: "RW" for Var3, "R" for Var1.
                Assert.Equal("RW", (string)var3["access"]);
                Assert.Equal("R", (string)vars.Single(x => (string)x["name"] == "Var1")["access"]);
                // Peek reads the listed addresses once and replies with values keyed by address.
                // The expected reply has 3.25 for Var2 and an empty string for WaterJet.Program.
                m.Send(new JObject { ["op"] = "peek", ["b"] = "B", ["id"] = 3, ["items"] = new JArray(new JObject { ["address"] = "ns=2;s=Var2" }, new JObject { ["address"] = "ns=2;s=WaterJet.Program" }) });
                JObject v = (JObject)m.Op("peek", "B", o => (int)o["id"] == 3)["v"];
                Assert.Equal(3.25, (double)v["ns=2;s=Var2"]);
                Assert.Equal("", (string)v["ns=2;s=WaterJet.Program"]);
            }
            ep.Stop();
        }

        [Fact]
        public void CertificatesListsTheOwnTrustedAndRejectedOnes() {
            X509Certificate2 own = OpcCerts.Own("MeltaVik").Certificate;
            // The two peer certificates are created in fresh temporary directories. Only the own
            // certificate is taken from the default location.
            X509Certificate2 a = OpcCerts.Own("Test server A", new TempDir().Path).Certificate, b = OpcCerts.Own("Test server B", new TempDir().Path).Certificate;
            // One certificate is trusted and the other rejected, so the dialog has an entry of
            // each kind. Forget at the end removes both again.
            OpcCerts.Trust(a); OpcCerts.Reject(b);
            string[] rows = null, info = null;
            Ui.Run(() => {
                // The timer is started before Certificates is called, because the dialog is found,
                // read and closed from the timer's ticks.
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) => {
                    Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "MeltaVik - OPC UA certificates");
                    if (f == null) return;
                    t.Stop();
                    // Each row becomes "subject|status", for example "Test server A|trusted".
                    rows = Ui.Find<ListView>(f).Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[1].Text).ToArray();
                    // The info box is recognised as the text box whose text mentions Thumbprint.
                    info = new[] { Ui.Find<TextBox>(f, x => x.Text.Contains("Thumbprint")).Text };
                    f.Close();
                };
                t.Start();
                OpcUaDialogs.Certificates(null);
            });
            Assert.Contains("Test server A|trusted", rows);
            Assert.Contains("Test server B|rejected", rows);
            Assert.Contains(info, x => x.Contains(own.Thumbprint));
            OpcCerts.Forget(a); OpcCerts.Forget(b);
        }
    }
}
