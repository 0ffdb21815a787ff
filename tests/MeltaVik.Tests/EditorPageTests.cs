/*
 * Drives the editor's MainForm through Editor.Run and the CoreWebView2 test surface. Messages are
 * delivered as if the page had posted them, in the form kind, tab, id, tab, payload. The host's
 * own posts are read back with Editor.Ask, which matches the id, and Editor.Told, which matches
 * posts with an empty id. Dialogs the host will open are answered ahead of time with Editor.Answer
 * or Editor.On, whose timers run inside the dialog's loop. Each test collects strings in the body
 * and asserts only after Editor.Run returns and any server or endpoint it started has been
 * stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using MeltaVik.Standalone;
using MeltaVik.Standalone.Comm;
using MeltaVik.Standalone.TestPlc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class EditorPageTests {
        /// <summary>
        /// The page's Source carries the hub's LinkUrl escaped into the link query, and sim3d.local
        /// maps to WebRoot. After "No" to the network question, the TCP block to the loopback PLC
        /// still delivers data for B. The rest-server instead reports an sstate error saying it is
        /// not allowed.
        /// </summary>
        [Fact]
        public void TheModelsLinksRunFromThePage() {
            var st = new PlcState { Var1 = 8 };
            var ep = new TcpBinaryEndpoint(st);
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            string refused = null, data = null;
            Editor.Run(f => {
                Assert.Equal("http://sim3d.local/index.html?link=" + Uri.EscapeDataString(f.Hub.LinkUrl), f.Web.CoreWebView2.Source);
                Assert.Equal(MainForm.WebRoot, f.Web.CoreWebView2.FolderOf("sim3d.local"));
                var cfg = ModelLink.Config(new JArray(ModelLink.Block("B", "TCP", "127.0.0.1:" + port, new { frame = 8 })),
                    new JArray(new JObject { ["name"] = "Api", ["protocol"] = "rest-server", ["address"] = "127.0.0.1:" + Net.FreePort() }));
                // Registered before delivering the config, because the network dialog opens while
                // the config is handled.
                Editor.Answer("MeltaVik - network", "No");
                f.Web.CoreWebView2.DeliverFromPage("comm\t\t" + cfg.ToString(Newtonsoft.Json.Formatting.None));
                data = Editor.Told(f, "comm", t => t.Contains("\"op\":\"data\""));
                refused = Editor.Told(f, "comm", t => t.Contains("\"sstate\"") && t.Contains("\"error\""));
            });
            ep.Stop();
            Assert.Equal("B", (string)JObject.Parse(data)["b"]);
            Assert.Contains("not allowed when the model opened", refused);
        }

        /// <summary>
        /// The server's certificate is put into the rejected state first, and Forget undoes that at
        /// the end. Cancelling the login for user "test" gives a message containing "(Cancel)". The
        /// login request then fills the password box and presses OK, so the host answers "changed"
        /// and connects as user test. In the certificates window, trusting the row for the test
        /// server gives "changed". A second certs request closed at once gives "unchanged".
        /// </summary>
        [Fact]
        public void CertificatesAndPasswordFromThePageRelink() {
            var ep = new OpcUaEndpoint(new PlcState());
            int port = Net.FreePort();
            ep.StartAsync("127.0.0.1", port, null).Wait();
            X509Certificate2 c = OpcCerts.Own("Test server C", new TempDir().Path).Certificate;
            OpcCerts.Reject(c);
            string address = "opc.tcp://127.0.0.1:" + port, declined = null, login = null, connected = null, certs = null, same = null;
            Editor.Run(f => {
                Editor.Answer("MeltaVik - OPC UA login", "Cancel");
                f.Web.CoreWebView2.DeliverFromPage("comm\t\t" + ModelLink.Config(new JArray(ModelLink.Block("L", "OPC UA", address, new { user = "test" }))).ToString(Newtonsoft.Json.Formatting.None));
                declined = Editor.Told(f, "comm", t => t.Contains("(Cancel)"));
                Editor.On("MeltaVik - OPC UA login", d => { Ui.Find<TextBox>(d, x => x.UseSystemPasswordChar).Text = "test"; return Ui.Find<Button>(d, x => x.Text == "OK"); });
                login = Editor.Ask(f, "login", address + "\ttest");
                connected = Editor.Told(f, "comm", t => t.Contains("\"connected\""));
                Editor.On("MeltaVik - OPC UA certificates", d => {
                    ListViewItem row = Ui.Find<ListView>(d).Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == "Test server C");
                    // Returning null keeps the timer ticking until the row for the certificate is
                    // listed.
                    if (row == null) return null;
                    row.Selected = true;
                    Ui.Find<Button>(d, x => x.Text == "Trust").PerformClick();
                    return Ui.Find<Button>(d, x => x.Text == "Close");
                });
                certs = Editor.Ask(f, "certs", "");
                // A new handler for the second certs request, since the one above stopped after
                // its click.
                Editor.Answer("MeltaVik - OPC UA certificates", "Close");
                same = Editor.Ask(f, "certs", "rest");
            });
            ep.Stop();
            OpcCerts.Forget(c);
            Assert.Contains("give it with Password... in the Connection block", declined);
            Assert.Equal("changed", login);
            Assert.Contains("user test", connected);
            Assert.Equal("changed", certs);
            Assert.Equal("unchanged", same);
        }

        /// <summary>
        /// Runs git in dir with both outputs redirected and waits for it to end; the exit code is
        /// not looked at.
        /// </summary>
        static void Sh(string dir, string args) {
            var p = Process.Start(new ProcessStartInfo("/usr/bin/git", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.WaitForExit();
        }

        /// <summary>
        /// The "model" message points the editor at cell.sim3d in a fresh repository. Before any
        /// commit, gitstatus reports branch main, Unborn true and the file as a change. After add
        /// and commit, the commit's Exit is 0 and the status lists no changes. An interactive
        /// rebase is refused with a reply starting "!".
        /// </summary>
        [Fact]
        public void VersionsRunGitInTheModelsFolder() {
            using (var repo = new TempDir()) {
                Sh(repo.Path, "init -q -b main");
                Sh(repo.Path, "config user.email test@example.com");
                Sh(repo.Path, "config user.name Test");
                File.WriteAllText(repo["cell.sim3d"], "<MeltaVik/>");
                string status = null, commit = null, refused = null, after = null;
                Editor.Run(f => {
                    f.Web.CoreWebView2.DeliverFromPage("model\t\t" + repo["cell.sim3d"] + "\tCell");
                    status = Editor.Ask(f, "gitstatus", "");
                    Editor.Ask(f, "git", "add -A");
                    commit = Editor.Ask(f, "git", "git commit -m \"first save\"");
                    refused = Editor.Ask(f, "git", "rebase -i HEAD");
                    after = Editor.Ask(f, "gitstatus", "");
                });
                JObject s = JObject.Parse(status);
                Assert.Equal("main", (string)s["Branch"]);
                Assert.True((bool)s["Unborn"]);
                Assert.Equal("cell.sim3d", (string)s["Changes"][0]["Path"]);
                Assert.Equal(0, (int)JObject.Parse(commit)["Exit"]);
                Assert.StartsWith("!", refused);
                Assert.Empty((JArray)JObject.Parse(after)["Changes"]);
            }
        }

        [Fact]
        public void LicenceAndTutorialForThePage() {
            using (var d = new TempDir()) {
                // The licence folder is a temporary one, and Reload makes Licence read it now;
                // both are undone after the window closes.
                Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", d.Path);
                Licence.Reload();
                // Crank has a Timeline with a key and a Guide. Broken is an unclosed root. Press
                // has an empty Timeline before its Part.
                File.WriteAllText(d["Crank.sim3d"], "<MeltaVik Title=\"Crank\" Plc=\"\">\n  <Part Name=\"A\"/>\n  <Timeline>\n    <Key T=\"1\"/>\n  </Timeline>\n  <Guide/>\n</MeltaVik>\n");
                File.WriteAllText(d["Broken.sim3d"], "<MeltaVik Title=\"Broken\">");
                File.WriteAllText(d["Press.sim3d"], "<MeltaVik Title=\"Press\">\n  <Timeline/>\n  <Part Name=\"B\"/>\n</MeltaVik>\n");
                string licence = null, made = null, broken = null, badge = null, copied = null, title = null, press = null;
                Editor.Run(f => {
                    licence = Editor.Ask(f, "licence", "");
                    badge = Editor.Ask(f, "licence", "badge");
                    // a licence file copied in while the editor runs is read once the window is activated
                    File.WriteAllText(Licence.UserFile, "MeltaVik licence\nLicensee: Test Works\nSignature: AAAA\n");
                    // Set to "stale" so the title read below proves the activation rewrote it to
                    // the trial caption.
                    f.Text = "stale";
                    // Xvfb has no window manager to activate the window: its activation, as the window would get it
                    typeof(Form).GetMethod("OnActivated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, new object[] { EventArgs.Empty });
                    title = f.Text;
                    copied = Editor.Ask(f, "licence", "");
                    // The tutorial payload is the model path, the guide page, the lesson title and
                    // the PLC name, separated by tabs. The reply is the path of the written
                    // lesson, which is read back below.
                    made = Editor.Ask(f, "tutorial", d["Crank.sim3d"] + "\tguide.html\tCrank lesson\tOPC UA");
                    broken = Editor.Ask(f, "tutorial", d["Broken.sim3d"] + "\tguide.html\tB\t");
                    press = Editor.Ask(f, "tutorial", d["Press.sim3d"] + "\tguide.html\tIn > out\tS7");
                });
                Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", null);
                Licence.Reload();
                Assert.Equal("none", (string)JObject.Parse(licence)["state"]);
                Assert.Contains("<b>Trial version</b>", badge);
                Assert.Equal("invalid", (string)JObject.Parse(copied)["state"]);
                Assert.Equal("MeltaVik (trial version)", title);
                string text = File.ReadAllText(made);
                Assert.DoesNotContain("Timeline", text);
                Assert.Contains("Title=\"Crank lesson\"", text);
                Assert.Contains("Plc=\"OPC UA\"", text);
                // The lesson's Guide gets Show set to the guide page and Open set to true.
                Assert.Contains("<Guide Show=\"guide.html\" Open=\"true\" />", text);
                Assert.StartsWith("!", broken);
                // an empty Timeline goes alone, and a '>' in the title leaves the root whole for the PLC name
                var lesson = System.Xml.Linq.XDocument.Load(press).Root;
                Assert.Equal(new[] { "Part", "Guide" }, lesson.Elements().Select(x => x.Name.LocalName).ToArray());
                Assert.Equal("S7", (string)lesson.Attribute("Plc"));
            }
        }

        /// <summary>
        /// A local HttpListener serves 5000 bytes as video/mp4 for any path, except paths ending
        /// ".html", which get a three-byte text/html body. Fetching v1 ends in a done message whose
        /// fourth field is the size 5000 and whose third is the address the page requests it from.
        /// A Range of bytes=10-19 is inclusive, so it yields status 206 and exactly bytes 10
        /// through 19. Fetching the .html page as v2 fails with a message mentioning a web page.
        /// </summary>
        [Fact]
        public void MediaIsFetchedAndServedToThePage() {
            int port = Net.FreePort();
            var http = new HttpListener(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
            byte[] clip = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            new Thread(() => {
                while (http.IsListening) {
                    // GetContext throws once the listener is stopped, which ends this background
                    // thread.
                    HttpListenerContext c; try { c = http.GetContext(); } catch (Exception) { return; }
                    bool page = c.Request.Url.AbsolutePath.EndsWith(".html");
                    byte[] b = page ? new byte[] { 60, 104, 62 } : clip;
                    c.Response.ContentType = page ? "text/html" : "video/mp4";
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            string done = null, failed = null; Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse part = null;
            Editor.Run(f => {
                f.Web.CoreWebView2.DeliverFromPage("media\t1\tfetch\tv1\thttp://127.0.0.1:" + port + "/clip.mp4");
                done = Editor.Told(f, "media", t => t.StartsWith("done\tv1\t"));
                // Progress for v1 is expected to have been posted as well as done.
                Editor.Told(f, "media", t => t.StartsWith("progress\tv1\t"));
                part = f.Web.CoreWebView2.RaiseResourceRequest(done.Split('\t')[2], "GET", new System.Collections.Generic.Dictionary<string, string> { ["Range"] = "bytes=10-19" });
                f.Web.CoreWebView2.DeliverFromPage("media\t2\tfetch\tv2\thttp://127.0.0.1:" + port + "/page.html");
                failed = Editor.Told(f, "media", t => t.StartsWith("fail\tv2\t"));
            });
            http.Stop();
            Assert.Equal("5000", done.Split('\t')[3]);
            Assert.Equal(206, part.StatusCode);
            var got = new MemoryStream(); part.Content.CopyTo(got);
            Assert.Equal(clip.Skip(10).Take(10).ToArray(), got.ToArray());
            Assert.Contains("web page", failed);
        }

        /// <summary>
        /// A paused Document response carries X-Frame-Options and a CSP with frame-ancestors. The
        /// host is expected to fulfil it with both removed while keeping default-src, and to tell
        /// the page the URL under "unframed". RaiseNavigationStarting's result is true for an
        /// outside address and false for the editor's own page.
        /// </summary>
        [Fact]
        public void WebFramesUnframeDocumentsAndStopOutsideNavigations() {
            bool cancelled = false, own = true;
            string fulfilled = null, told = null;
            Editor.Run(f => {
                var core = f.Web.CoreWebView2;
                // Stubbed DevTools replies: the frame tree reports only TOP, so the paused frame
                // F1 is not the top frame, and the response body is given as plain text rather
                // than base64.
                core.DevToolsAnswer = (session, method, json) => method == "Page.getFrameTree" ? "{\"frameTree\":{\"frame\":{\"id\":\"TOP\"}}}"
                    : method == "Fetch.getResponseBody" ? "{\"body\":\"<html>shop</html>\",\"base64Encoded\":false}" : "{}";
                core.RaiseDevToolsEvent("Fetch.requestPaused", new JObject {
                    ["requestId"] = "r1", ["frameId"] = "F1", ["resourceType"] = "Document", ["responseStatusCode"] = 200,
                    ["request"] = new JObject { ["url"] = "https://shop.example/" },
                    ["responseHeaders"] = new JArray(new JObject { ["name"] = "X-Frame-Options", ["value"] = "DENY" },
                        new JObject { ["name"] = "Content-Security-Policy", ["value"] = "default-src 'self'; frame-ancestors 'none'" },
                        new JObject { ["name"] = "Content-Type", ["value"] = "text/html" }) }.ToString());
                Assert.True(Ui.Until(() => (fulfilled = core.DevToolsCalls.FirstOrDefault(c => c.StartsWith("Fetch.fulfillRequest"))) != null, 5000));
                told = Editor.Told(f, "unframed", t => true);
                cancelled = core.RaiseNavigationStarting("https://elsewhere.example/");
                own = core.RaiseNavigationStarting("http://sim3d.local/index.html");
            });
            Assert.DoesNotContain("X-Frame-Options", fulfilled);
            Assert.DoesNotContain("frame-ancestors", fulfilled);
            Assert.Contains("default-src", fulfilled);
            Assert.StartsWith("https://shop.example/", told);
            Assert.True(cancelled);
            Assert.False(own);
        }
    }
}
