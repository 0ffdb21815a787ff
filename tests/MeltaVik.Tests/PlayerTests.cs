/*
 * Tests the standalone player, whose types come in through the player extern alias. One test runs
 * the built player under mono against a bundle and reads its log; the others call Payload,
 * PlayerWindow, PlayerComm and ConnectionsForm in process. Bundle writes a zip shaped like the
 * editor's output, and Info reads it back through Payload. Window opens a PlayerWindow on a UI
 * thread and, from a timer, answers the allow-links question, then hands the window to a check
 * before closing it. Tests that touch allow decisions use a random model name, because those
 * decisions are saved per name under Program.DataRoot.
 */
extern alias player;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using player::MeltaVik.Player;
using Xunit;

namespace MeltaVik.Tests {
    public class PlayerTests {
        /// <summary>
        /// Climbs four levels from the test output directory to bin/MeltaVik, where the built
        /// player sits under "player".
        /// </summary>
        internal static string Bin => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "MeltaVik"));

        /// <summary>A bundle as the editor saves it: player.json and the model's page.</summary>
        internal static byte[] Bundle(string name, string comm = "[]", int format = 1, string page = "<html>model</html>", bool info = true) {
            var m = new MemoryStream();
            // leaveOpen is true, so m can still be read after disposing the archive, which is what
            // writes the zip's central directory.
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true)) {
                // With info false, player.json is left out to test the refusal. name and comm are
                // pasted into the JSON unescaped, so comm must already be a JSON array.
                if (info) using (var w = new StreamWriter(z.CreateEntry("player.json").Open()))
                    w.Write("{\"format\":" + format + ",\"name\":\"" + name + "\",\"title\":\"" + name + " line\",\"model\":\"" + name + ".sim3d\",\"start\":\"present\",\"core\":\"main\",\"comm\":" + comm + "}");
                using (var w = new StreamWriter(z.CreateEntry("index.html").Open())) w.Write(page);
                // The data file name matches the "model" field, for example data/Press.sim3d for
                // name "Press".
                using (var w = new StreamWriter(z.CreateEntry("data/" + name + ".sim3d").Open())) w.Write("<MeltaVik/>");
            }
            return m.ToArray();
        }
        static string Zip(TempDir d, string file, byte[] b) { File.WriteAllBytes(d[file], b); return d[file]; }

        [Fact]
        public void ThePlayerStartsOnABundleAndOpensItsPage() {
            using (var home = new TempDir()) {
                string zip = Zip(home, "press.zip", Bundle("Press"));
                // The player runs under mono with both paths quoted. UseShellExecute must be false
                // for EnvironmentVariables to apply.
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "player", "MeltaVikPlayer.exe") + "\" \"" + zip + "\"") { UseShellExecute = false };
                // Pointing HOME at the temp dir puts the player's log and unpacked models under
                // .local/share/MeltaVik/Player inside it.
                psi.EnvironmentVariables["HOME"] = home.Path;
                var p = Process.Start(psi);
                string log = Path.Combine(home.Path, ".local", "share", "MeltaVik", "Player", "player.log");
                try {
                    // Allows 30 s for the log to mention an opened page. The finally block kills
                    // the player so it does not outlive the test.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("opened "), 30000), "the player logged no page");
                } finally { try { p.Kill(); } catch (Exception) { } }
                string text = File.ReadAllText(log);
                string dir = Directory.GetDirectories(Path.Combine(home.Path, ".local", "share", "MeltaVik", "Player", "models")).Single();
                // One unpack directory is expected, named after the bundle plus a dash and 12 hex
                // digits.
                Assert.Matches("Press-[0-9a-f]{12}$", dir);
                Assert.Contains("index.html?model=Press.sim3d&start=present&core=main&link=ws%3A%2F%2F127.0.0.1%3A", text);
            }
        }

        [Fact]
        public void UnpackReusesPrunesOnlyItsOwnAndRefusesBadBundles() {
            using (var d = new TempDir()) {
                string models = d["models"];
                Payload a = Payload.FromFile(Zip(d, "a.zip", Bundle("Press")));
                string dir = a.Unpack(models);
                // .complete marks a fully unpacked directory.
                Assert.True(File.Exists(Path.Combine(dir, ".complete")));
                Assert.True(File.Exists(Path.Combine(dir, "data", "Press.sim3d")));
                // "Press-Line" shares the "Press-" prefix, so it shows that pruning spares other
                // models' directories.
                string other = Payload.FromFile(Zip(d, "o.zip", Bundle("Press-Line"))).Unpack(models);
                DateTime first = File.GetLastWriteTimeUtc(Path.Combine(dir, ".complete"));
                // Sleeping 20 ms means a rewrite of .complete would show a different time, so an
                // unchanged time proves the directory was reused.
                Thread.Sleep(20);
                Assert.Equal(dir, Payload.FromFile(Zip(d, "a2.zip", Bundle("Press"))).Unpack(models));
                Assert.Equal(first, File.GetLastWriteTimeUtc(Path.Combine(dir, ".complete")));
                // A different page makes a new directory, and the old Press directory is removed
                // while Press-Line stays.
                string changed = Payload.FromFile(Zip(d, "b.zip", Bundle("Press", page: "<html>new</html>"))).Unpack(models);
                Assert.NotEqual(dir, changed);
                Assert.False(Directory.Exists(dir));
                Assert.True(Directory.Exists(other));
                // A missing player.json and a higher format number are both refused with
                // InvalidDataException when the bundle is read.
                Assert.Contains("player.json is missing", Assert.Throws<InvalidDataException>(() => Payload.FromFile(Zip(d, "n.zip", Bundle("X", info: false)))).Message);
                Assert.Contains("newer MeltaVik (player format 2)", Assert.Throws<InvalidDataException>(() => Payload.FromFile(Zip(d, "f.zip", Bundle("X", format: 2)))).Message);
            }
        }

        static PlayerInfo Info(string name, string comm) {
            // The zip and its directory are deleted as soon as Info is read, so the returned info
            // must not depend on them.
            using (var d = new TempDir()) return Payload.FromFile(Zip(d, "x.zip", Bundle(name, comm))).Info;
        }

        /// <summary>Opens the player's window on info, answers its allow question (null: expects none) and hands the window to look.</summary>
        static bool? Window(PlayerInfo info, bool? answer, Action<PlayerWindow> look = null) {
            // Stays null only until the timer decides. It becomes true once a question was
            // answered, and false if none came.
            bool? asked = null;
            Ui.Run(() => {
                var w = new PlayerWindow(info, Path.GetTempPath());
                var t = new System.Windows.Forms.Timer { Interval = 50 }; int ticks = 0;
                t.Tick += (s, e) => {
                    // The question is any open form other than the window whose title equals the
                    // model's title.
                    Form q = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != w && f.Text == info.Title);
                    if (q != null) {
                        asked = true;
                        // Mnemonic ampersands are stripped before comparing. A true answer clicks
                        // Yes; false or null clicks No.
                        Ui.Find<Button>(q, b => b.Text.Replace("&", "") == (answer == true ? "Yes" : "No")).PerformClick();
                        return;
                    }
                    // Ticks that find a question return early, so look runs after 20 question-free
                    // ticks, about 1 s at 50 ms.
                    if (++ticks < 20) return;
                    t.Stop();
                    if (asked == null) asked = false;
                    look?.Invoke(w);
                    w.Close();
                };
                t.Start();
                // Application.Run blocks until the timer closes the window.
                Application.Run(w);
            });
            return asked;
        }

        [Fact]
        public void AllowingTheLinksIsAskedOnceAndRemembered() {
            // A fresh name, so decisions saved by earlier runs do not apply.
            string name = "Allow" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string comm = "[{\"name\":\"B\",\"kind\":\"TCP\",\"address\":\"127.0.0.1:9\"}]";
            string closed = null;
            // The first window asks and is refused, and the model's TCP block then fails with a
            // "not allowed" state.
            Assert.True(Window(Info(name, comm), false, w => {
                using (var m = new ModelLink(w.Comm.Hub.LinkUrl)) {
                    m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:9"))));
                    closed = (string)m.Op("state", "B", o => (string)o["state"] == "error")["msg"];
                }
            }));
            Assert.Contains("not allowed on this PC", closed);
            // A refusal is not remembered, so the second window asks again and gets Yes. The third
            // window must not ask at all.
            Assert.True(Window(Info(name, comm), true));
            Assert.False(Window(Info(name, comm), null));
            // The decision is saved as DataRoot/comm/<name>.json with exactly one allowed entry.
            JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(Program.DataRoot, "comm", name + ".json")));
            Assert.Single((JArray)saved["allowed"]);
            // Changing a link's address makes the player ask again.
            Assert.True(Window(Info(name, comm.Replace("127.0.0.1:9", "127.0.0.1:10")), true));
        }

        [Fact]
        public void TheModelsLinksRunThroughThePlayer() {
            var st = new MeltaVik.Standalone.TestPlc.PlcState { Var1 = 4.5 };
            var ep = new MeltaVik.Standalone.TestPlc.TcpBinaryEndpoint(st);
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            string name = "Links" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string[] rows = null;
            // Link B is a TCP client to the test PLC, and link S is a TCP server on :2600.
            Window(Info(name, "[{\"name\":\"B\",\"kind\":\"TCP\",\"address\":\"127.0.0.1:" + port + "\"},{\"name\":\"S\",\"kind\":\"TCP server\",\"address\":\":2600\"}]"), true, w => {
                using (var m = new ModelLink(w.Comm.Hub.LinkUrl)) {
                    // The model names elsewhere:1 for B, yet 8-byte frames from the PLC arrive.
                    // That shows the player connects B to the address from player.json.
                    m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "elsewhere:1", new { frame = 8 }))));
                    byte[] f = Convert.FromBase64String((string)m.Op("data", "B")["raw"]);
                    Assert.Equal(8, f.Length);
                }
                // Links keeps the order of the comm list, so index 1 is S.
                PlayerComm.Link server = w.Comm.Links[1];
                // A bare port "2700" is stored as ":2700".
                w.Comm.SetAddress(server, "2700");
                Assert.Equal(":2700", w.Comm.Address(server));
                using (var c = new ConnectionsForm(w.Comm, "Links")) {
                    // The condition is never true, so this just pumps the UI for 700 ms to let the
                    // rows fill.
                    c.Show(); Ui.Until(() => false, 700);
                    rows = Rows(c);
                    c.Close();
                }
                // An empty address drops the local override, so Own turns false.
                w.Comm.SetAddress(server, "");
                Assert.False(w.Comm.Own(server));
            });
            ep.Stop();
            Assert.Contains(rows, r => r.StartsWith("B|TCP|127.0.0.1:" + port + "|connected"));
            // Rows read name|kind|address|state, and an overridden address is marked "(yours)".
            Assert.Contains(rows, r => r.StartsWith("S|TCP server|:2700  (yours)|"));
        }

        static string[] Rows(Control c) =>
            Ui.Find<ListView>(c).Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(y => y.Text))).ToArray();


        [Fact]
        public void TheConnectionsWindowShowsTheInterfaceClearsAndLogsIn() {
            // The REST base uses a free port, so nothing answers it.
            string name = "Conn" + Guid.NewGuid().ToString("N").Substring(0, 8), api = "http://127.0.0.1:" + Net.FreePort() + "/api";
            string doc = null, logBefore = null, logAfter = null;
            // The log's current length is recorded so that only lines written by this test are
            // read afterwards.
            long logged = File.Exists(Log.File) ? new FileInfo(Log.File).Length : 0;
            Window(Info(name, "[{\"name\":\"B\",\"kind\":\"TCP\",\"address\":\"127.0.0.1:9\",\"doc\":\"8-byte frames: REAL angle\"},{\"name\":\"R\",\"kind\":\"REST client\",\"address\":\"" + api + "\"}]"), true, w => {
                using (var m = new ModelLink(w.Comm.Hub.LinkUrl)) {
                    m.Send(ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:9")),
                        new JArray(new JObject { ["name"] = "R", ["protocol"] = "rest-client", ["base"] = api, ["auth"] = "bearer token" })));
                    // Waits for any stream state envelope for R, so the stream exists before the
                    // window opens.
                    m.Op("sstate", "R");
                }
                using (var c = new ConnectionsForm(w.Comm, name)) {
                    c.Show(); Ui.Until(() => false, 500);
                    ListView list = Ui.Find<ListView>(c, x => true);
                    TextBox log = Ui.Find<TextBox>(c, x => x.Multiline);
                    // The buttons open modal dialogs, so this timer handles them. It reads and
                    // closes the interface text for B, and for the REST login fills the password
                    // box and clicks OK.
                    var t = new System.Windows.Forms.Timer { Interval = 50 };
                    t.Tick += (s, e) => {
                        Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Interface of B" || x.Text == "MeltaVik - REST login");
                        if (d == null) return;
                        if (d.Text == "Interface of B") { doc = Ui.Find<TextBox>(d, x => true).Text; d.Close(); return; }
                        Ui.Find<TextBox>(d, x => x.UseSystemPasswordChar).Text = "sekret";
                        Ui.Find<Button>(d, x => x.Text == "OK").PerformClick();
                    };
                    t.Start();
                    // Row 0 (B) is selected for Interface…, then row 1 (R) for Login….
                    list.Items[0].Selected = true;
                    Ui.Find<Button>(c, x => x.Text == "Interface…").PerformClick();
                    list.Items[0].Selected = false; list.Items[1].Selected = true;
                    Ui.Find<Button>(c, x => x.Text == "Login…").PerformClick();
                    t.Stop();
                    logBefore = log.Text;
                    // Clear must empty the log box, which was not empty before.
                    Ui.Find<Button>(c, x => x.Text == "Clear").PerformClick();
                    logAfter = log.Text;
                    c.Close();
                }
            });
            Assert.Equal("8-byte frames: REAL angle", doc);
            // The password typed in the dialog is stored under "rest:" plus the base URL, with an
            // empty second argument.
            Assert.Equal("sekret", player::MeltaVik.Standalone.Comm.Logins.Get("rest:" + api, ""));
            Assert.NotEqual("", logBefore);
            Assert.Equal("", logAfter);
            byte[] log = File.ReadAllBytes(Log.File);
            // Decodes only the bytes past the earlier length of the shared log file.
            string lines = Encoding.UTF8.GetString(log, (int)logged, log.Length - (int)logged);
            Assert.Contains("the links are allowed on this PC", lines);
            Assert.Contains("R: ", lines);
        }
    }
}
