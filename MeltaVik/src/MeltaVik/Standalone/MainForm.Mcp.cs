/*
 * The editor's MCP part: the settings the Connect an AI agent dialog and the stdio bridge share
 * (settings.json beside the log), the server they switch, and the editor as the server's backend,
 * which asks the page for its instructions, tools and tool calls. The host asks the page with
 * "mcp\t\t<question id>\t<question>\t<payload>"; the page answers "mcp\t<question id>\t<answer>".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaVik.Standalone.Mcp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone {
    public partial class MainForm : IMcpBackend {
        static string SettingsFile => Path.Combine(Folder, "settings.json");
        JObject settings;
        McpServer mcp;
        string mcpError = "";
        /// <summary>
        /// Questions waiting for the page, keyed by the id AskPage sends; PageAnswered completes an
        /// entry and AskPage removes it whether or not an answer came.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<string>> questions = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        /// <summary>How long the page has to answer the MCP server's question.</summary>
        internal int McpWaitMs = 30000;

        /// <summary>
        /// settings.json is read once; a missing or unreadable file gives an empty object, and the
        /// next Store rewrites the file from that object.
        /// </summary>
        JObject Settings {
            get {
                if (settings == null) { try { settings = JObject.Parse(File.ReadAllText(SettingsFile)); } catch (Exception) { settings = new JObject(); } }
                return settings;
            }
        }
        /// <summary>
        /// The value is set in memory first, so it holds for this run even when writing the file
        /// fails; that failure is only logged.
        /// </summary>
        void Store(string key, JToken value) {
            Settings[key] = value;
            try { Directory.CreateDirectory(Folder); File.WriteAllText(SettingsFile, Settings.ToString()); } catch (Exception x) { Log("settings not saved: " + x.Message); }
        }

        /// <summary>
        /// A missing, null or false value all count as off.
        /// </summary>
        public bool McpOn => (bool?)Settings["mcpEnabled"] == true;
        /// <summary>
        /// The stored port is clamped to 1024..65535, so 80 becomes 1024 and 70000 becomes 65535;
        /// with no port stored it is 8765.
        /// </summary>
        public int McpPortNow => Math.Max(1024, Math.Min(65535, (int?)Settings["mcpPort"] ?? 8765));
        public string McpTokenNow => (string)Settings["mcpToken"];
        /// <summary>Where the server listens, as agents are given it.</summary>
        internal string McpUrl => "http://127.0.0.1:" + McpPortNow + "/mcp";
        public void McpSetEnabled(bool on) {
            Store("mcpEnabled", on);
            // A token is made before the restart, so an enabled server never starts without one.
            if (on && string.IsNullOrEmpty(McpTokenNow)) McpNewToken();
            McpRestart();
        }
        /// <summary>
        /// When the server is off, the port is only stored, for the next start.
        /// </summary>
        public void McpSetPort(int port) { Store("mcpPort", port); if (McpOn) McpRestart(); }
        public void McpNewToken() {
            // 24 random bytes give 32 base64 characters with no padding; + and / become - and _ so
            // the token is URL-safe.
            var b = new byte[24];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            Store("mcpToken", Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
            McpLog("a new token: the old one no longer connects");
        }
        void McpRestart() {
            // The old server is disposed before a new one is made, so at most one is held in mcp.
            if (mcp != null) { mcp.Dispose(); mcp = null; McpLog("server stopped"); }
            // Cleared so McpStatus speaks of this attempt; it is set again only when the
            // constructor throws.
            mcpError = "";
            if (!McpOn) return;
            // The token is passed as a function, not as the value it has now.
            try { mcp = new McpServer(McpPortNow, () => McpTokenNow, this, McpLog); McpLog("server at " + McpUrl); }
            catch (Exception x) { mcpError = x.Message; McpLog("server not started: " + x.Message); }
        }
        public string McpAgent {
            // A missing or unknown stored agent falls back to the first of AgentConfig.Ids.
            get { string a = (string)Settings["mcpAgent"]; return Array.IndexOf(AgentConfig.Ids, a) >= 0 ? a : AgentConfig.Ids[0]; }
            set { Store("mcpAgent", value); }
        }
        public string McpSkillProject { get { return (string)Settings["mcpSkillProject"] ?? ""; } set { Store("mcpSkillProject", value); } }
        /// <summary>
        /// The default "[]" is an empty JSON array, as text.
        /// </summary>
        public string McpSkillSources { get { return (string)Settings["mcpSkillSources"] ?? "[]"; } set { Store("mcpSkillSources", value); } }
        public void McpLog(string line) { Log("mcp: " + line); }
        public void McpHelp() {
            McpDialog.ShowText(this, "MeltaVik - AI agents", "Connect an AI agent\n\n1. Tick Run the MCP server. MeltaVik then serves its tools at " + McpUrl
                + " to programs on this PC that give the token.\n2. Choose the agent and Add to it (or copy the text into its configuration).\n3. On the Skills page, install the skills the agent should read.\n4. Start a new session of the agent in your project's folder.\n\n"
                + "An agent that starts programs itself (Claude Desktop) runs MeltaVik.exe --mcp-stdio, which passes its requests on to the running editor.");
        }
        public string McpProjectNotes() {
            return "# MeltaVik\n\nThe machine models in this folder (*.sim3d) are built in MeltaVik. While MeltaVik runs with its MCP server on, the `meltavik` MCP server "
                + "gives the tools to read and change the model in front; read the `meltavik` skill before the first change.\n";
        }
        public string McpStatus(out bool running) {
            running = mcp != null && mcp.Running;
            // Three states: running; enabled but not running, with the last start error or
            // "starting"; and off.
            return running ? "Running: " + McpUrl : McpOn ? "Not running: " + (mcpError.Length > 0 ? mcpError : "starting") : "Off: no agent can connect";
        }
        /// <summary>The built-in skills the model in front needs, as the page says; null with no model.</summary>
        public async Task<List<string>> McpModelSkills() {
            // With no model named by the page there is nothing to ask, so null comes back without
            // a question.
            if (ModelFile.Length == 0) return null;
            return JArray.Parse(await AskPage("skills", "")).Select(x => (string)x).ToList();
        }

        public string ServerVersion => Application.ProductVersion;
        public Task<string> Instructions() { return AskPage("instructions", ""); }
        /// <summary>
        /// The page answers in text, parsed here and cast to the array or object the server's
        /// caller works with.
        /// </summary>
        public async Task<JArray> Tools() { return (JArray)McpServer.ParseJson(await AskPage("tools", "")); }
        public async Task<JObject> CallTool(string name, JObject arguments, string session) {
            // Formatting.None keeps the call on one line; JSON escapes any tab inside strings, so
            // the payload cannot break the tab-separated message.
            return (JObject)McpServer.ParseJson(await AskPage("call", new JObject { ["name"] = name, ["arguments"] = arguments, ["session"] = session }.ToString(Formatting.None)));
        }

        /// <summary>Asks the page; its answer, or an McpError when it gives none in time.</summary>
        async Task<string> AskPage(string question, string payload) {
            // Twelve hex characters of a new GUID tell apart the questions open at one time.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            // RunContinuationsAsynchronously keeps the rest of AskPage off the thread that calls
            // PageAnswered, so the page's message handling is not held up.
            var t = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before Tell, so even a quick answer finds its entry.
            questions[id] = t;
            Tell("mcp", id + "\t" + question + "\t" + payload);
            try {
                // Waits at most McpWaitMs, 30000 ms by default; an answer coming later finds no
                // entry and is dropped by PageAnswered.
                if (await Task.WhenAny(t.Task, Task.Delay(McpWaitMs)).ConfigureAwait(false) != t.Task)
                    throw new McpError(-32000, "the editor's page did not answer (" + question + "): is a model open in MeltaVik?");
                // Result does not block here: the task is known to be complete.
                return t.Task.Result;
            } finally { questions.TryRemove(id, out t); }
        }
        /// <summary>The page's answer to one of AskPage's questions.</summary>
        void PageAnswered(string id, string answer) {
            TaskCompletionSource<string> t;
            // Unknown or already removed ids are ignored, and TrySetResult ignores a second answer
            // to the same id.
            if (questions.TryGetValue(id, out t)) t.TrySetResult(answer);
        }
    }
}
