/*
 * The editor's page and what it asks of the host. The page posts "kind\tid\tpayload"; the host
 * answers "kind\tid\treply" and says "kind\t\tdetail" unasked. Each kind goes to the class written
 * for it: the model's links to its CommHub, the versions to git, the licence, the tutorial, online
 * media, a Connection block's certificates and logins, and the script commands that drive the Test
 * PLC and the agent dialog. The page names the model in front with "model\t\t<file>\t<title>",
 * since the save, git and comm kinds work in its folder and under its title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaVik.Standalone.Comm;
using MeltaVik.Standalone.Mcp;
using MeltaVik.Standalone.TestPlc;
using MeltaVik.Standalone.Versions;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALVINOR.MeltaVik.Editor;

namespace MeltaVik.Standalone {
    public partial class MainForm {
        public const string PageHost = "sim3d.local";
        internal static string WebRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
        internal readonly WebView2 Web = new WebView2 { Dock = DockStyle.Fill };
        internal CommHub Hub;
        /// <summary>The model in front, as the page names it.</summary>
        internal string ModelFile = "", ModelTitle = "";
        internal string ModelFolder => ModelFile.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(ModelFile)) : null;
        readonly GitRun git = new GitRun();
        readonly BinarySave save = new BinarySave();
        readonly VideoTransfer video = new VideoTransfer();
        readonly WebShots shots = new WebShots();

        void StartPage() {
            Controls.Add(Web);
            Web.BringToFront();
            Hub = new CommHub(s => Tell("comm", s)) { Log = s => Log("comm: " + s), Title = () => ModelTitle.Length > 0 ? ModelTitle : "the model in the editor" };
            Hub.AskNet = what => OpcUaDialogs.OnUi(this, () => MessageBox.Show(this, "The model's REST blocks use the network:\n\n" + what + "\n\nAllow it? Allow it only for a model you trust.",
                "MeltaVik - network", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
            Hub.AskTrust = q => OpcUaDialogs.OnUi(this, () => OpcUaDialogs.AskTrust(this, q));
            Hub.AskLogin = q => OpcUaDialogs.OnUi(this, () => OpcUaDialogs.AskLogin(this, q));
            FormClosed += (s, e) => { Hub.Dispose(); save.Dispose(); video.Dispose(); };
            Load += async (s, e) => {
                await Web.EnsureCoreWebView2Async();
                Web.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost, WebRoot, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                Web.CoreWebView2.WebMessageReceived += (o, m) => OnPage(m.TryGetWebMessageAsString());
                WebFrames.Attach(Web.CoreWebView2, Tell, Log);
                // The model's direct link to its hub goes to the page in the address, as in the player.
                string page = "http://" + PageHost + "/index.html" + (Hub.LinkUrl != null ? "?link=" + Uri.EscapeDataString(Hub.LinkUrl) : "");
                Web.CoreWebView2.Navigate(page);
                Log("page: " + page + " (" + WebRoot + ")");
            };
        }

        /// <summary>Says something to the page unasked: "kind\t\tdetail"; from any thread.</summary>
        internal void Tell(string kind, string detail) { Post(kind + "\t\t" + detail); }
        void Post(string text) {
            try { if (IsHandleCreated) BeginInvoke((Action)(() => { if (Web.CoreWebView2 != null) Web.CoreWebView2.PostWebMessageAsString(text); })); } catch (Exception) { }
        }

        async void OnPage(string message) {
            string[] m = (message ?? "").Split(new[] { '\t' }, 3);
            string kind = m[0], id = m.Length > 1 ? m[1] : "", payload = m.Length > 2 ? m[2] : "";
            string reply;
            try { reply = await Answer(kind, id, payload); }
            catch (Exception x) { Log(kind + ": " + x.Message); reply = "!" + x.Message; }
            if (reply != null) Post(kind + "\t" + id + "\t" + reply);
        }

        /// <summary>The reply to one page message; null for none.</summary>
        async Task<string> Answer(string kind, string id, string payload) {
            switch (kind) {
                case "model":
                    string[] p = payload.Split('\t');
                    ModelFile = p[0]; ModelTitle = p.Length > 1 ? p[1] : Path.GetFileNameWithoutExtension(p[0]);
                    return null;
                case "comm": Hub.OnMessage(payload); return null;
                case "mcp": PageAnswered(id, payload); return null;
                case "save": return save.Handle(this, payload, ModelFolder, Log);
                case "video": return video.Handle(this, payload, ModelFolder, Log);
                case "player": return PlayerExport.Run(this, WebRoot, payload, Resolve, Picture(), Log);
                case "shot": {
                    // "dx\tdy\tdw\tdh\tvw\tvh\tfull": the box and the view in CSS units
                    int[] n = payload.Split('\t').Take(6).Select(x => (int)double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (shots.Busy) return "!busy";
                    shots.Busy = true;
                    try { return await shots.Take(Web.Handle, n[0], n[1], n[2], n[3], n[4], n[5], payload.EndsWith("\t1")); }
                    finally { shots.Busy = false; }
                }
                case "licence":
                    if (payload == "badge") return Licence.StartBadge();
                    if (payload == "dialog") using (Form f = Licence.Dialog(false, ShowTitle)) f.ShowDialog(this);
                    return Licence.Json(Licence.Current);
                case "certs": {
                    // A Connection block's Certificates… and Password…, as in the player's Connections window: a change relinks.
                    bool changed = OpcUaDialogs.Certificates(this);
                    if (changed) Hub.Relink(payload == "rest" ? "rest:" : null);
                    return changed ? "changed" : "unchanged";
                }
                case "login": {
                    string[] l = payload.Split('\t');
                    bool changed = OpcUaDialogs.EditLogin(this, l[0], l.Length > 1 ? l[1] : "");
                    if (changed) Hub.Relink(l[0]);
                    return changed ? "changed" : "unchanged";
                }
                case "tutorial": return Tutorial(payload);
                case "media":
                    MediaHost.For(this, Web.CoreWebView2, PageHost, Tell, Log).Handle(payload);
                    return null;
                case "git": {
                    string why;
                    string line = payload.Trim();
                    if (line.StartsWith("git ")) line = line.Substring(4);
                    List<string> args = Git.Split(line, out why);
                    if (args == null) return "!" + why;
                    why = Git.Refused(args);
                    if (why != null) return "!" + why;
                    return JsonConvert.SerializeObject(await git.Run(ModelFolder ?? Environment.CurrentDirectory, args));
                }
                case "gitstatus": {
                    GitResult r = await new GitRun().Run(ModelFolder ?? Environment.CurrentDirectory, new[] { "status", "--porcelain=v2", "-z", "--branch", "--show-stash" });
                    if (r.Exit != 0) return "!" + (r.Err.Trim().Length > 0 ? r.Err.Trim() : "git status failed");
                    return JsonConvert.SerializeObject(GitStatus.Parse(r.Out));
                }
                case "script":
                    TestRun = true;
                    try { return await Script(payload.Trim()); }
                    finally { TestRun = false; }
            }
            return "!the host does not know \"" + kind + "\"";
        }

        /// <summary>
        /// One script command, on the window's thread: the Test PLC's entry points (testplc, gantry,
        /// waterjet) and the agent dialog's steps from a program (skills, agent, skill, picture).
        /// The reply is the command's own answer; numbers are read in the invariant culture.
        /// </summary>
        async Task<string> Script(string line) {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = w.Length > 0 ? w[0] : "", op = w.Length > 1 ? w[1] : "", rest = line.Substring(verb.Length).Trim();
            Func<int, string> word = i => w.Length > i ? w[i] : null;
            Func<int, double> num = i => w.Length > i ? double.Parse(w[i], CultureInfo.InvariantCulture) : 0;
            switch (verb) {
                case "skills": return await McpDialog.SourceStep(this, rest);
                case "agent": return McpDialog.AgentStep(op, word(2), McpUrl, McpTokenNow);
                case "skill": return McpDialog.TestStep(op, word(2) ?? "user", word(3) ?? "no");
                case "picture":
                    McpDialog.Picture(this, rest);
                    return System.Text.RegularExpressions.Regex.Replace(rest, "^(skills|install|grow):", "");
                case "testplc": case "gantry": case "waterjet": break;
                default: return "!the host does not know the command \"" + verb + "\"";
            }
            // A bare "testplc" opens the window or brings it forward; the other commands open it only when it is not open.
            TestPlcForm t = w.Length == 1 || TestPlcForm.Current == null || TestPlcForm.Current.IsDisposed ? TestPlcForm.Open(this) : TestPlcForm.Current;
            if (verb == "waterjet") return t.WaterJetDo(w.Skip(1).ToArray());
            if (verb == "gantry") {
                if (op == "set") t.GantrySet(word(2), num(3));
                else if (op == "home") t.GantryHome();
                else t.GantryRun(rest);
                return t.State();
            }
            switch (op) {
                case "start": return await t.StartProtocol(word(2), word(3), (int)num(4), word(5));
                case "server": return await t.StartServer(word(2), (int)num(3));
                case "stop": t.StopServer(); break;
                case "set": t.SetValue(word(2), num(3)); break;
                case "turn": t.Turn(num(2)); break;
                case "tab": t.ShowTabOf(word(2)); break;
                case "traffic": return t.Traffic(word(2));
                case "": case "state": break;
                default: return "!the Test PLC does not know \"" + op + "\"";
            }
            return t.State();
        }

        /// <summary>A file the model names, in the model's folder; null when the model has none.</summary>
        string Resolve(string name) { return ModelFolder == null ? null : Path.Combine(ModelFolder, name); }
        /// <summary>The model's picture, beside it as &lt;model&gt;.png, for the program's icon; null when there is none.</summary>
        string Picture() { string p = ModelFile.Length > 0 ? Path.ChangeExtension(ModelFile, ".png") : null; return p != null && File.Exists(p) ? p : null; }

        /// <summary>"sample\tguide\ttitle\tplc": a lesson made from a sample model, written beside it; the reply is its path</summary>
        static string Tutorial(string payload) {
            string[] p = payload.Split('\t');
            string sample = p[0];
            string text = TutorialModel.FromSample(File.ReadAllText(sample), p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : "", p.Length > 3 ? p[3] : "");
            string to = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sample)), Path.GetFileNameWithoutExtension(sample) + " - tutorial.sim3d");
            File.WriteAllText(to, text);
            return to;
        }
    }
}
