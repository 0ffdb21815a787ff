/*
 * Exercises the MCP server built into the editor and the tools around it. HTTP JSON-RPC requests
 * go to the editor's local port, and the server forwards questions to the page. The tests answer
 * those questions through the web view's posted and delivered messages. Other tests cover choosing
 * a port after a refused one, the stdio bridge run as a child MeltaVik.exe, writing each agent's
 * configuration file, and installing, updating and removing skills. Tests that touch agent files
 * point MELTAVIK_CLAUDE_HOME at a temporary folder and clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaVik.Standalone;
using MeltaVik.Standalone.Mcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class McpTests {
        /// <summary>Posts one JSON-RPC body while the UI thread pumps and the page answers the server's questions.</summary>
        static HttpResponseMessage Post(MainForm f, string token, string body, Func<string, string, string> page, string session = null) {
            var http = new HttpClient();
            var rq = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + f.McpPortNow + "/mcp") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            if (token != null) rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (session != null) rq.Headers.TryAddWithoutValidation("Mcp-Session-Id", session);
            var t = Task.Run(() => http.SendAsync(rq));
            // seen counts the posted messages already handled, so each question is answered once
            // across pumping rounds.
            int seen = 0;
            Assert.True(Ui.Until(() => {
                string[] posted = f.Web.CoreWebView2.Posted;
                for (; seen < posted.Length; seen++) {
                    // A server question reads mcp, an empty field, then id, question and payload,
                    // separated by tabs. Skipping the five-character prefix and splitting into
                    // three parts keeps tabs inside the payload intact. The answer goes back as
                    // mcp, the id and the page's reply.
                    if (!posted[seen].StartsWith("mcp\t\t") || page == null) continue;
                    string[] q = posted[seen].Substring(5).Split(new[] { '\t' }, 3);
                    f.Web.CoreWebView2.DeliverFromPage("mcp\t" + q[0] + "\t" + page(q[1], q[2]));
                }
                return t.IsCompleted;
            }, 20000));
            return t.Result;
        }
        static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Plays the page: fixed instructions, one tool named move, and for any other question a
        /// tool result echoing the mm argument and the session it came from.
        /// </summary>
        static string Page(string question, string payload) {
            if (question == "instructions") return "Edit the model in front.";
            if (question == "tools") return "[{\"name\":\"move\",\"inputSchema\":{\"type\":\"object\"}}]";
            JToken c = McpServer.ParseJson(payload);
            return new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = "moved " + c["arguments"]["mm"] + " in " + c["session"] }) }.ToString();
        }

        [Fact]
        public void TheMcpServerAnswersFromThePage() {
            Editor.Run(f => {
                // A free port is set before the server is switched on, so it does not collide with
                // anything already listening.
                f.McpSetPort(Net.FreePort());
                f.toolsMenu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Connect an")).PerformClick();
                Form d = Application.OpenForms.Cast<Form>().First(x => x is McpDialog);
                CheckBox on = Ui.Find<CheckBox>(d, c => c.Text.StartsWith("Run the MCP server") || c.Text.StartsWith("Let coding tools"));
                on.Checked = true;
                Assert.True(f.McpOn);
                Assert.StartsWith("Running", f.McpStatus(out bool running));
                string token = f.McpTokenNow;
                // initialize is answered with the page's instructions and the editor's version.
                // The response header gives the session id used below.
                HttpResponseMessage init = Post(f, token, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}", Page);
                JObject r = JObject.Parse(Text(init));
                Assert.Equal("Edit the model in front.", (string)r["result"]["instructions"]);
                Assert.Equal(f.ServerVersion, (string)r["result"]["serverInfo"]["version"]);
                string session = init.Headers.GetValues("Mcp-Session-Id").Single();
                // A batch of two requests gets an array of two responses in the same order. The
                // 1.50 must come back as written, so the number's text survives the server's
                // parsing.
                JArray both = JArray.Parse(Text(Post(f, token, "[{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"},{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"move\",\"arguments\":{\"mm\":1.50}}}]", Page, session)));
                Assert.Equal("move", (string)both[0]["result"]["tools"][0]["name"]);
                Assert.Equal("moved 1.50 in " + session, (string)both[1]["result"]["content"][0]["text"]);
                // A notification has no id, so the server answers 202 with an empty body.
                HttpResponseMessage note = Post(f, token, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", Page);
                Assert.Equal(202, (int)note.StatusCode);
                Assert.Equal("", Text(note));
                Assert.Equal(401, (int)Post(f, "wrong", "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}", Page).StatusCode);
                // With a 300 ms wait and no page answering, tools/list fails with the JSON-RPC
                // error -32000.
                f.McpWaitMs = 300;
                Assert.Equal(-32000, (int)JObject.Parse(Text(Post(f, token, "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/list\"}", null)))["error"]["code"]);
                // A new token makes the old one fail with 401, while the new one is accepted.
                f.McpNewToken();
                Assert.Equal(401, (int)Post(f, token, "{\"jsonrpc\":\"2.0\",\"id\":6,\"method\":\"ping\"}", Page).StatusCode);
                Assert.Equal(200, (int)Post(f, f.McpTokenNow, "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}", Page).StatusCode);
                // Unchecking stops the server and frees the port, so connecting to it is refused.
                on.Checked = false;
                Assert.StartsWith("Off", f.McpStatus(out running));
                Assert.False(running);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", f.McpPortNow));
                d.Close();
            });
        }


        [Fact]
        public void TheServerStartsOnAFreePortChosenAfterARefusedOne() {
            // busy holds a port open so the server cannot bind it and must report Not running.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int taken = ((IPEndPoint)busy.LocalEndpoint).Port, free = Net.FreePort();
            string refused = null, running = null;
            try {
                Editor.Run(f => {
                    f.McpSetPort(taken);
                    f.McpSetEnabled(true);
                    refused = f.McpStatus(out bool on);
                    f.toolsMenu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Connect an")).PerformClick();
                    Form d = Application.OpenForms.Cast<Form>().First(x => x is McpDialog);
                    // Setting a free port in the dialog's number box restarts the server there,
                    // and the status then names the full URL.
                    Ui.Find<NumericUpDown>(d).Value = free;
                    running = f.McpStatus(out on);
                    f.McpSetEnabled(false);
                    d.Close();
                });
            } finally { busy.Stop(); }
            Assert.StartsWith("Not running", refused);
            Assert.Equal("Running: http://127.0.0.1:" + free + "/mcp", running);
        }

        [Fact]
        public void SkillsInstalledByAnEarlierVersionAreBroughtUpToDateAtTheStart() {
            using (var home = new TempDir()) using (var old = new TempDir()) {
                Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", home.Path);
                string dir = Path.Combine(SkillInstaller.Root("claude", null), "meltavik"), e;
                File.WriteAllText(old["SKILL.md"], "---\nname: meltavik\n---\nAn earlier text.");
                SkillInstaller.InstallFrom(dir, old.Path, false, "0.9.0", "MeltaVik", out e);
                Assert.Equal(SkillInstaller.State.Older, SkillInstaller.Of(dir));
                bool current = false;
                try { Editor.Run(f => current = Ui.Until(() => SkillInstaller.Of(dir) == SkillInstaller.State.Current, 10000)); }
                finally { Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", null); }
                Assert.True(current);
                Assert.Contains("mcp: skills: 1 skill brought up to " + SkillInstaller.Version, File.ReadAllText(MainForm.LogFile));
            }
        }

        /// <summary>
        /// A fixed backend, so the bridge test needs no editor window.
        /// </summary>
        sealed class Backend : IMcpBackend {
            public string ServerVersion => "9.9";
            public Task<string> Instructions() => Task.FromResult("hi");
            public Task<JArray> Tools() => Task.FromResult(new JArray(new JObject { ["name"] = "t" }));
            public Task<JObject> CallTool(string name, JObject arguments, string session) => Task.FromResult(new JObject());
        }

        /// <summary>
        /// Runs MeltaVik.exe as a stdio bridge to the given port, with token tok and a temporary
        /// HOME. All input is written and stdin closed, so the bridge reads to the end and exits.
        /// Only non-empty output lines are returned.
        /// </summary>
        static string[] Bridge(int port, string lines) {
            using (var home = new TempDir()) {
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(PlayerTests.Bin, "MeltaVik.exe") + "\" --mcp-stdio --mcp-port " + port + " --mcp-token tok") {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                psi.EnvironmentVariables["HOME"] = home.Path;
                var p = Process.Start(psi);
                p.StandardInput.Write(lines); p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(20000));
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void TheStdioBridgeForwardsLinesToTheServer() {
            int port = Net.FreePort();
            // Four input lines: initialize, a blank line, a notification and tools/list. Only the
            // two requests with ids get a reply.
            string lines = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}\n\n{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n";
            // The server takes its token from the callback, here always tok, matching the bridge's
            // --mcp-token.
            using (new McpServer(port, () => "tok", new Backend(), s => { })) {
                string[] got = Bridge(port, lines);
                Assert.Equal(2, got.Length);
                Assert.Equal("9.9", (string)JObject.Parse(got.Single(l => l.Contains("\"id\":1")))["result"]["serverInfo"]["version"]);
                Assert.Equal("t", (string)JObject.Parse(got.Single(l => l.Contains("\"id\":2")))["result"]["tools"][0]["name"]);
            }
            // After the server is disposed, the same input still yields two lines, each carrying
            // error -32000, so a client gets an answer with no server.
            string[] off = Bridge(port, lines);
            Assert.Equal(2, off.Length);
            Assert.All(off, l => Assert.Equal(-32000, (int)JObject.Parse(l)["error"]["code"]));
        }

        [Fact]
        public void AddsTheServerToEachAgentsConfiguration() {
            using (var home = new TempDir()) {
                Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", home.Path);
                try {
                    // Each agent's file exists with content of its own, or its folder exists, so
                    // Add has to merge rather than only create.
                    File.WriteAllText(home[".claude.json"], "{\r\n  \"theme\": \"dark\"\r\n}\r\n");
                    Directory.CreateDirectory(home[".codex"]);
                    File.WriteAllText(Path.Combine(home[".codex"], "config.toml"), "# mine\nmodel = \"x\"\n");
                    Directory.CreateDirectory(Path.Combine(home.Path, "AppData", "Roaming", "Code", "User"));
                    Directory.CreateDirectory(Path.Combine(home.Path, "AppData", "Roaming", "Claude"));
                    // For each id, Add must succeed and Of must then report Current. The desktop
                    // entry launches the stdio bridge; the others carry the bearer token.
                    foreach (string id in AgentConfig.Ids) {
                        string error, done = AgentConfig.Add(id, "http://127.0.0.1:8765/mcp", "tok", "/opt/MeltaVik.exe", out error);
                        Assert.True(error == "", id + ": " + error);
                        Assert.Equal(AgentConfig.State.Current, AgentConfig.Of(id, "http://127.0.0.1:8765/mcp", "tok", "/opt/MeltaVik.exe"));
                        Assert.Contains(id == "desktop" ? "--mcp-stdio" : "Bearer tok", File.ReadAllText(AgentConfig.FileOf(id)));
                    }
                    // Existing settings survive, a .meltavik.bak copy is left, and the TOML keeps
                    // its own lines first.
                    Assert.Contains("\"theme\": \"dark\"", File.ReadAllText(home[".claude.json"]));
                    Assert.True(File.Exists(home[".claude.json"] + ".meltavik.bak"));
                    Assert.StartsWith("# mine\nmodel = \"x\"\n", File.ReadAllText(Path.Combine(home[".codex"], "config.toml")));
                    // Broken JSON is refused with a message and left unchanged.
                    File.WriteAllText(home[".claude.json"], "{ not json");
                    AgentConfig.Add("claude", "http://127.0.0.1:8765/mcp", "tok", "/opt/MeltaVik.exe", out string refused);
                    Assert.NotEqual("", refused);
                    Assert.Equal("{ not json", File.ReadAllText(home[".claude.json"]));
                } finally { Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", null); }
            }
        }

        [Fact]
        public void ThePageRunsTheAgentDialogsSteps() {
            using (var home = new TempDir()) {
                Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", home.Path);
                JObject before = null, added = null, skills = null;
                string token = null, url = null;
                try {
                    Editor.Run(f => {
                        f.McpNewToken();
                        token = f.McpTokenNow; url = "http://127.0.0.1:" + f.McpPortNow + "/mcp";
                        // The page's script commands run the dialog's steps: the Claude entry's
                        // state before adding, the result of adding, and the skill list.
                        before = JObject.Parse(Editor.Ask(f, "script", "agent state claude"));
                        added = JObject.Parse(Editor.Ask(f, "script", "agent add claude"));
                        skills = JObject.Parse(Editor.Ask(f, "script", "skills list"));
                    });
                } finally { Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", null); }
                // The state is None before and Current after. The file written is the Claude JSON
                // in the redirected home, holding the URL and the current token.
                Assert.Equal("None", (string)before["after"]);
                Assert.Equal("Current", (string)added["after"]);
                Assert.Equal(home[".claude.json"], (string)added["file"]);
                Assert.Contains(url, File.ReadAllText(home[".claude.json"]));
                Assert.Contains("Bearer " + token, File.ReadAllText(home[".claude.json"]));
                Assert.Contains("meltavik", skills["skills"].Select(x => (string)x["name"]));
            }
        }

        [Fact]
        public void SkillsFromMeltaVikAndAFolderSourceAreInstalledAndRemoved() {
            using (var home = new TempDir()) using (var src = new TempDir()) using (var project = new TempDir()) {
                Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", home.Path);
                // The source folder holds one skill, cutting, under skills.
                Directory.CreateDirectory(Path.Combine(src.Path, "skills", "cutting"));
                File.WriteAllText(Path.Combine(src.Path, "skills", "cutting", "SKILL.md"), "---\nname: cutting\n---\nCut.");
                var steps = new List<JObject>();
                try {
                    Editor.Run(f => {
                        // Sources start empty, so the folder added later is the only extra source.
                        f.McpSkillSources = "[]";
                        // Each step returns JSON, and results are kept in order. So steps[2] is
                        // the add and steps[5] the list; after the second loop, steps[9] is the
                        // reinstall and steps[10] the remove.
                        foreach (string cmd in new[] { "places claude,agents", "project user", "add " + src.Path, "tick all", "install", "list", "project " + project.Path, "install" }) {
                            var t = McpDialog.SourceStep(f, cmd);
                            Assert.True(Ui.Until(() => t.IsCompleted, 20000), cmd);
                            steps.Add(JObject.Parse(t.Result));
                        }
                        // The installed cutting skill in the user's Claude folder is edited, so a
                        // later install keeps it and remove leaves it.
                        File.AppendAllText(Path.Combine(SkillInstaller.Root("claude", null), "cutting", "SKILL.md"), "\nmine");
                        foreach (string cmd in new[] { "project user", "install", "remove" }) {
                            var t = McpDialog.SourceStep(f, cmd);
                            Assert.True(Ui.Until(() => t.IsCompleted, 20000), cmd);
                            steps.Add(JObject.Parse(t.Result));
                        }
                    });
                } finally { Environment.SetEnvironmentVariable("MELTAVIK_CLAUDE_HOME", null); }
                // The added source lists its one skill.
                Assert.Equal(new[] { "cutting" }, steps[2]["sources"][0]["skills"].Select(x => (string)x).ToArray());
                JObject list = steps[5];
                Assert.Equal(new[] { "meltavik", "cutting" }, list["skills"].Select(x => (string)x["name"]).ToArray());
                Assert.All(list["skills"], s => Assert.Equal("installed", (string)s["installed"]));
                // In a project, meltavik is placed under .agents and cutting under .claude.
                Assert.True(File.Exists(Path.Combine(project.Path, ".agents", "skills", "meltavik", "SKILL.md")));
                Assert.True(File.Exists(Path.Combine(project.Path, ".claude", "skills", "cutting", "SKILL.md")));
                Assert.Contains("changed by you, kept", (string)steps[9]["state"]);
                Assert.Contains("Removed", (string)steps[10]["state"]);
                string claude = Path.Combine(home.Path, ".claude", "skills");
                // Remove deleted the untouched meltavik skill but kept the edited cutting one.
                Assert.False(Directory.Exists(Path.Combine(claude, "meltavik")));
                Assert.True(File.Exists(Path.Combine(claude, "cutting", "SKILL.md")));
                string e;
                // A direct Remove with false returns an empty result and says the file changed
                // since install. InstallFrom with true then replaces it and keeps the user's text
                // in SKILL.md.bak.
                Assert.Equal("", SkillInstaller.Remove(Path.Combine(claude, "cutting"), false, out e));
                Assert.Contains("changed since", e);
                SkillInstaller.InstallFrom(Path.Combine(claude, "cutting"), Path.Combine(src.Path, "skills", "cutting"), true, "1", "src", out e);
                Assert.Equal("", e);
                Assert.EndsWith("mine", File.ReadAllText(Path.Combine(claude, "cutting", "SKILL.md.bak")));
            }
        }
    }
}
