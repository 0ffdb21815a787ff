/*
 * Finds, inspects and edits the configuration file in which each of four agents, named by the ids
 * in Ids, lists its MCP servers. FileOf picks the file from environment variables and known
 * folders. Of reads it and grades the entry under PathOf (or, for "codex", the TOML table) against
 * the wanted URL, token and program, and Describe turns that grade into a message. Add writes the
 * entry by splicing text through JsonSet or TomlSet, so the rest of the file keeps its bytes, then
 * re-reads the file before replacing it and keeps the old bytes in a .bak file. Shown builds the
 * same entry as text to copy by hand. Nothing is cached between calls: every call resolves the
 * paths and reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Mcp
{
    // Two Add buttons write MeltaVik's entry into a configuration file of
    // the chosen agent. The file belongs to that agent: it is recognised by
    // shape, and when it is not recognised it is not written.
    internal static class AgentConfig
    {
        /// <summary>
        /// Key the entry is stored under in the JSON files; the TOML code and its regexes spell the
        /// same name literally instead of using this constant.
        /// </summary>
        public const string Server = "meltavik";
        /// <summary>
        /// Every method switches on these ids; Title and FileOf treat any id other than "codex",
        /// "copilot" and "desktop" as "claude".
        /// </summary>
        public static readonly string[] Ids = { "claude", "codex", "copilot", "desktop" };

        public static string Title(string id) => id == "codex" ? "Codex"
            : id == "copilot" ? "GitHub Copilot (VS Code)" : id == "desktop" ? "Claude Desktop"
            : "Claude Code";

        // Tests point the profile elsewhere with MELTAVIK_CLAUDE_HOME; an empty value counts as unset.
        static string TestHome
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("MELTAVIK_CLAUDE_HOME");
                return string.IsNullOrEmpty(home) ? null : home;
            }
        }
        static string Home => SkillInstaller.Home;
        /// <summary>
        /// With a test home T, this becomes T\AppData\Roaming, and Local below becomes
        /// T\AppData\Local, so the whole lookup runs inside T.
        /// </summary>
        static string Roaming => TestHome == null ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Path.Combine(TestHome, "AppData", "Roaming");
        static string Local => TestHome == null ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.Combine(TestHome, "AppData", "Local");
        static string Env(string name)
        {
            // Under a test home the real CODEX_HOME and CLAUDE_CONFIG_DIR are ignored, so only the
            // test folder decides the paths; empty values also count as unset.
            if (TestHome != null) return null;
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Resolves the file an id is read from and written to; it looks only at folders, never at
        /// file contents, so the path may name a file that does not exist yet.
        /// </summary>
        public static string FileOf(string id)
        {
            switch (id)
            {
                case "codex":
                    // CODEX_HOME replaces the whole folder, e.g. CODEX_HOME=D:\cx gives
                    // D:\cx\config.toml; otherwise the .codex folder under Home is used.
                    return Path.Combine(Env("CODEX_HOME") ?? Path.Combine(Home, ".codex"), "config.toml");
                case "copilot":
                    {
                        // VS Code's user mcp.json; VS Code Insiders keeps its tree in %APPDATA%\Code - Insiders,
                        // used only when the stable one is not there.
                        string stable = Path.Combine(Roaming, "Code", "User");
                        string insiders = Path.Combine(Roaming, "Code - Insiders", "User");
                        // The second folder wins only when the stable User folder is missing and
                        // the second one exists; with neither, the stable path is returned, so
                        // Present reports the agent as not found.
                        return Path.Combine(!Directory.Exists(stable) && Directory.Exists(insiders) ? insiders : stable,
                            "mcp.json");
                    }
                case "desktop":
                    {
                        // A packaged Claude Desktop keeps its state under
                        // %LocalAppData%\Packages\Claude_<PublisherId>\LocalCache\Roaming\Claude.
                        try
                        {
                            // The first matching package folder, in the order GetDirectories
                            // returns them, that holds the nested folder decides; a failure while
                            // listing is swallowed and leads to the Roaming path below.
                            string packages = Path.Combine(Local, "Packages");
                            if (Directory.Exists(packages))
                                foreach (string dir in Directory.GetDirectories(packages, "Claude_*"))
                                {
                                    string roam = Path.Combine(dir, "LocalCache", "Roaming", "Claude");
                                    if (Directory.Exists(roam)) return Path.Combine(roam, "claude_desktop_config.json");
                                }
                        }
                        catch (Exception) { }
                        return Path.Combine(Roaming, "Claude", "claude_desktop_config.json");
                    }
                default:
                    // The "claude" case and any unknown id: CLAUDE_CONFIG_DIR, when set, replaces
                    // Home as the folder holding .claude.json.
                    return Path.Combine(Env("CLAUDE_CONFIG_DIR") ?? Home, ".claude.json");
            }
        }

        /// <summary>
        /// "claude" and "codex" always count as present, so a missing file for them is State.None
        /// and Add creates it; the other two need the file's folder to exist already.
        /// </summary>
        static bool Present(string id) => id == "claude" || id == "codex"
            || Directory.Exists(Path.GetDirectoryName(FileOf(id)));

        static string Short(string path)
        {
            string home = Home.TrimEnd('\\');
            return path.StartsWith(home + "\\", StringComparison.OrdinalIgnoreCase)
                ? "%USERPROFILE%" + path.Substring(home.Length) : path;
        }

        // The entry of MeltaVik in the form each agent keeps. Claude Desktop's entry names a program
        // ("command"/"args") instead of a URL: Desktop starts its MCP servers as programs.
        static JObject Entry(string id, string url, string token, string exe)
        {
            // Add writes this object, and Of compares against it field by field: command and args
            // for "desktop", url and the Authorization header for the rest; "type" is written but
            // never checked.
            if (id == "desktop")
                return new JObject { ["command"] = exe, ["args"] = new JArray("--mcp-stdio") };
            return new JObject
            {
                ["type"] = "http", ["url"] = url, ["headers"] = new JObject { ["Authorization"] = "Bearer " + token }
            };
        }

        /// <summary>
        /// Two-step path from the root to the entry; JsonSet and Of take the first element as the
        /// server map and the second as the entry's key.
        /// </summary>
        static string[] PathOf(string id) => id == "copilot" ? new[] { "servers", Server }
            : new[] { "mcpServers", Server };

        /// <summary>
        /// Three lines joined by '\n' with no final line end; TomlSet splits them and adds the
        /// file's own line ends. The url and token go between the quotes as given.
        /// </summary>
        static string Toml(string url, string token) =>
            "[mcp_servers.meltavik]\nurl = \"" + url + "\"\nhttp_headers = { \"Authorization\" = \"Bearer " + token + "\" }";

        // Four agents, four files:
        //   Claude Code (CLI): user-wide %USERPROFILE%\.claude.json, else per-project .mcp.json;
        //                      entry = { "type": "http", "url", "headers": { "Authorization": "Bearer …" } }.
        //   Codex: config.toml of %USERPROFILE%\.codex, written as the one table
        //                      [mcp_servers.meltavik]: url + http_headers.
        //   GitHub Copilot (VS Code): User mcp.json, "servers" key instead of "mcpServers".
        //   Claude Desktop: claude_desktop_config.json, entry = { "command": MeltaVik.exe,
        //                      "args": ["--mcp-stdio"] }, a bridge to the server here.

        // The entry under its own path, as one line of JSON.
        static string Whole(string id, string url, string token, string exe)
        {
            // For "copilot" this gives {"servers":{"meltavik":{...}}}, and for the others the
            // same under "mcpServers", on one line for pasting by hand.
            string[] p = PathOf(id);
            var root = new JObject { [p[0]] = new JObject { [p[1]] = Entry(id, url, token, exe) } };
            return root.ToString(Formatting.None);
        }

        // The text "Copy" puts on the clipboard is the whole entry, to be pasted into the agent's own settings file.
        public static string Shown(string id, string url, string token, string exe, out string copy)
        {
            // Returns the text to show and sets copy to the part meant for the clipboard; for
            // "claude" and unknown ids copy is a command line, and the JSON form is added only to
            // the shown text.
            string where = Short(FileOf(id));
            switch (id)
            {
                case "codex":
                    copy = Toml(url, token);
                    return "In " + where + " (for one project folder: .codex\\config.toml in it):\n\n" + copy;
                case "copilot":
                    copy = Whole(id, url, token, exe);
                    return "In VS Code's own mcp.json - command MCP: Open User Configuration, the file "
                        + where + " (for one project folder: .vscode\\mcp.json in it):\n\n" + copy;
                case "desktop":
                    copy = Whole(id, url, token, exe);
                    return "In Claude Desktop's " + where + " (Settings > Developer > Edit Config). "
                        + "Claude Desktop starts its servers as programs: it runs MeltaVik.exe as a bridge to the server here, which takes the port and the token from MeltaVik's own settings."
                        + "\n\n" + copy;
                default:
                    copy = "claude mcp add --transport http --scope user meltavik " + url + " --header \"Authorization: Bearer " + token + "\"";
                    return copy + "\n\nor in " + where + " (for one project folder: a file .mcp.json in it):\n" + Whole(id, url, token, exe);
            }
        }

        static JToken Parse(string s)
        {
            // Date-like strings stay strings and numbers are read as double, so text read twice
            // with these settings gives equal tokens when JsonSet checks its result with
            // DeepEquals.
            var r = new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            using (r)
            {
                // Comments are skipped while reading; afterwards any further token other than a
                // comment throws, so text holding a second value, such as {} {}, is rejected
                // instead of being read as its first value.
                JToken token = JToken.ReadFrom(r, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
                while (r.Read()) if (r.TokenType != JsonToken.Comment) throw new JsonReaderException("more than one JSON value");
                return token;
            }
        }

        // MeltaVik's own remote form: the URL and an Authorization header "Bearer <token>".
        static bool Http(JObject have, string url, string token)
        {
            // The (string) casts throw when url or Authorization holds an object or array; Of
            // turns that into State.Other and StaleProjects into a stale project.
            var h = have["headers"] as JObject;
            return (string)have["url"] == url && h != null && (string)h["Authorization"] == "Bearer " + token;
        }

        static List<string> StaleProjects(JObject root, string url, string token)
        {
            // Claude Code's per-project form: a MeltaVik entry of a project folder that differs from
            // the current one would connect to the wrong port or with the wrong token.
            var stale = new List<string>();
            // Only projects whose mcpServers holds an object under Server are checked; any other
            // shape there is skipped and not reported.
            var projects = root != null ? root["projects"] as JObject : null;
            if (projects == null) return stale;
            foreach (JProperty project in projects.Properties())
            {
                var own = project.Value as JObject;
                var servers = own != null ? own["mcpServers"] as JObject : null;
                var have = servers != null ? servers[Server] as JObject : null;
                // The project's property name is what Add later uses as the key under "projects"
                // when it rewrites that entry.
                try { if (have != null && !Http(have, url, token)) stale.Add(project.Name); }
                catch (Exception) { stale.Add(project.Name); }
            }
            return stale;
        }

        /// <summary>
        /// None: file missing or without the entry; Current: the entry matches; Other: an entry
        /// exists but differs or has an odd shape; Unreadable: the file cannot be read or parsed
        /// into the expected form; NoAgent: no file and no folder for it.
        /// </summary>
        public enum State { None, Current, Other, Unreadable, NoAgent }
        public static State Of(string id, string url, string token, string exe)
        {
            string path = FileOf(id);
            // For "claude" and "codex" a missing file is always None, because Present holds for
            // them.
            if (!File.Exists(path)) return Present(id) ? State.None : State.NoAgent;
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception) { return State.Unreadable; }

            if (id == "codex")
            {
                // For TOML only substrings are tested: the block must hold the url between double
                // quotes and "Bearer <token>" followed by a quote, anywhere in the table or its
                // sub-tables.
                string block = TomlBlock(text);
                // Without the table, a server written as dotted keys or inline under [mcp_servers]
                // makes the file Unreadable, since TomlSet refuses to write such a file.
                if (block == null) return TomlOtherForm(text) ? State.Unreadable : State.None;
                return block.Contains("\"" + url + "\"") && block.Contains("Bearer " + token + "\"")
                    ? State.Current : State.Other;
            }
            JObject root;
            // Blank or whitespace-only text counts as an empty object, so the state is None; a
            // top-level array or number gives null here and then Unreadable.
            try { root = string.IsNullOrWhiteSpace(text) ? new JObject() : Parse(text) as JObject; }
            catch (Exception) { return State.Unreadable; }
            if (root == null) return State.Unreadable;
            string[] p = PathOf(id);
            // A non-object server map is Unreadable because Splice cannot descend into it; a
            // non-object entry under the map is Other below, because Splice can replace it whole.
            if (root[p[0]] != null && !(root[p[0]] is JObject)) return State.Unreadable;
            var block2 = root[p[0]] as JObject;
            var have = block2 != null ? block2[p[1]] as JObject : null;
            if (have == null) return block2 != null && block2[p[1]] != null ? State.Other : State.None;
            try
            {
                if (id == "desktop")
                {
                    // The bridge flag is set when any element of args equals --mcp-stdio; other
                    // elements are ignored. The command is compared with exe ignoring case.
                    var argv = have["args"] as JArray; bool bridge = false;
                    if (argv != null) foreach (JToken a in argv) if ((string)a == "--mcp-stdio") bridge = true;
                    return bridge && string.Equals((string)have["command"], exe, StringComparison.OrdinalIgnoreCase)
                        ? State.Current : State.Other;
                }
                // For "claude" the top-level entry alone is not enough: every per-project copy
                // must match too, otherwise Add still has work to do.
                return Http(have, url, token) && (id != "claude" || StaleProjects(root, url, token).Count == 0)
                    ? State.Current : State.Other;
            }
            catch (Exception) { return State.Other; }
        }

        /// <summary>
        /// The default branch covers Unreadable; for "codex" its message speaks of another form
        /// instead of JSON.
        /// </summary>
        public static string Describe(string id, State s)
        {
            string path = Short(FileOf(id));
            switch (s)
            {
                case State.NoAgent:
                    return Title(id) + " was not found for this Windows user (no folder "
                        + Short(Path.GetDirectoryName(FileOf(id))) + "). Is it installed? Copy puts the text on the clipboard.";
                case State.None: return "Not in " + Title(id) + "'s configuration yet (" + path + ").";
                case State.Current: return "In " + Title(id) + "'s configuration (" + path + ") - up to date.";
                case State.Other:
                    return id == "desktop" ? "In Claude Desktop's configuration for another MeltaVik.exe - Add to its configuration updates it."
                        : "In " + Title(id) + "'s configuration with another port or token - Add to its configuration updates it.";
                default:
                    return path + " cannot be read as "
                        + (id == "codex" ? "MeltaVik expects (the server is written there in another form)" : "JSON")
                        + ": it is left as it is. Copy the text into it by hand.";
            }
        }

        /// <summary>
        /// Appended to every success message of Add.
        /// </summary>
        static string After(string id) => id == "desktop"
            ? " Quit Claude Desktop (its icon by the clock > Quit) and start it again to use it."
            : " Start a new session of " + Title(id) + " to use it.";

        /// <summary>
        /// Returns a success message, or "" with error set when the file is left as it was.
        /// </summary>
        public static string Add(string id, string url, string token, string exe, out string error)
        {
            error = "";
            string path = FileOf(id);
            // The agent counts as absent only when both the file and its folder are missing; for
            // "claude" and "codex" this cannot happen, because Present is always true for them.
            if (!File.Exists(path) && !Present(id)) { error = Describe(id, State.NoAgent); return ""; }
            // Checked before the lock wait, so an up-to-date entry causes no wait, no write and no
            // backup.
            if (Of(id, url, token, exe) == State.Current)
                return "MeltaVik is in " + path + " already: nothing to do.";

            // Each round reads the file afresh; a round ends by writing, by failing, or by a
            // continue when the file changed under it, and the change seen in the fourth round
            // gives up.
            for (int attempt = 0; ; attempt++)
            {
                byte[] was = null; bool bom = false; string old = "";
                try
                {
                    // Waits at most two seconds while a lock folder or file exists beside the
                    // file, then reads regardless.
                    if (id == "claude") WaitLock(path + ".lock");
                    if (File.Exists(path))
                    {
                        was = File.ReadAllBytes(path);
                        // A file that starts with Bom's three bytes keeps them: they are left out
                        // of the decoded text and put back in front on writing. The decoder throws
                        // on invalid UTF-8, so such a file is reported as unreadable instead of
                        // being rewritten with replaced characters.
                        bom = was.Length >= 3 && was[0] == Bom[0] && was[1] == Bom[1] && was[2] == Bom[2];
                        old = new UTF8Encoding(false, true).GetString(was, bom ? 3 : 0, was.Length - (bom ? 3 : 0));
                    }
                }
                catch (Exception e) { error = path + " cannot be read (" + e.Message + "): it is left as it is."; return ""; }
                int extra = 0;

                string text, why;
                if (id == "codex")
                {
                    // The table text from Toml replaces the old table; TomlSet returns null for a
                    // file that holds the server in another form.
                    text = TomlSet(old, Toml(url, token), out why);
                }
                else
                {
                    var piece = Entry(id, url, token, exe);
                    text = JsonSet(old, PathOf(id), piece, out why);
                    // After the top-level entry is set, each stale per-project entry is spliced in
                    // turn into the already-changed text; extra counts them, and a failed splice
                    // stops the loop with text null, so nothing is written.
                    if (text != null && id == "claude")
                        // Claude Code carries per-project entries too: a stale copy
                        // is brought up to date along with the user entry.
                        foreach (string key in StaleProjects(Parse(text) as JObject, url, token))
                        {
                            text = JsonSet(text, new[] { "projects", key, "mcpServers", Server }, piece, out why);
                            if (text == null) break;
                            extra++;
                        }
                }
                if (text == null) { error = path + " is left as it is: " + why + ". Copy the text into it by hand."; return ""; }
                // An unchanged text means the file already held exactly this entry; was being null
                // skips this, so a missing file is always created.
                if (text == old && was != null) return "MeltaVik is in " + path + " already: nothing to do.";

                // Read from the file on disk before the write, only to choose between "Updated"
                // and "Added" in the message.
                bool replaced = Of(id, url, token, exe) == State.Other;

                string backup;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The new text is encoded without a preamble; the Bom bytes are put in front
                    // only when the old file had them, e.g. 100 bytes of text become 103 bytes on
                    // disk.
                    byte[] content = new UTF8Encoding(false).GetBytes(text);
                    byte[] cells = content;
                    if (bom) { cells = new byte[content.Length + 3]; Buffer.BlockCopy(Bom, 0, cells, 0, 3);
                        Buffer.BlockCopy(content, 0, cells, 3, content.Length); }
                    if (was == null)
                    {
                        // A new file has nothing to back up or to compare against, so it is
                        // written directly and the message names no backup.
                        File.WriteAllBytes(path, cells); backup = "";
                    }
                    else
                    {   // a file changed between the read and the write is read and
                        // spliced again: a write never goes on a file it has not seen.
                        if (!Same(File.ReadAllBytes(path), was))
                        {
                            // Attempts 0, 1 and 2 go round again to re-read and re-splice; at
                            // attempt 3 the change is reported and nothing is written.
                            if (attempt < 3) continue;
                            error = path + " keeps changing: nothing written. Try again."; return "";
                        }
                        // One backup name per file: each Add overwrites the previous backup with
                        // the bytes it read in this round.
                        backup = path + ".meltavik.bak";
                        File.WriteAllBytes(backup, was);
                        string tmp = path + ".meltavik.tmp";
                        File.WriteAllBytes(tmp, cells);
                        // The new bytes go to a temporary file first, which then replaces the
                        // target; if File.Replace throws, the temporary file is copied over the
                        // target and deleted.
                        try { File.Replace(tmp, path, null); }
                        catch (Exception) { File.Copy(tmp, path, true); File.Delete(tmp); }
                    }
                }
                catch (Exception e) { error = path + " could not be written: " + e.Message; return ""; }
                // "Made" for a new file, otherwise "Updated" or "Added" with the backup's file
                // name; then the count of per-project entries updated, e.g. "2 project folders
                // keep", and After's hint.
                return (was == null ? "Made " + path + " with MeltaVik in it."
                    : (replaced ? "Updated MeltaVik in " : "Added MeltaVik to ") + path + ". The file as it was: "
                      + Path.GetFileName(backup) + " beside it.")
                  + (extra > 0 ? " Also updated: the entry of its own that " + (extra == 1 ? "1 project folder keeps"
                        : extra + " project folders keep") + " there." : "") + After(id);
            }
        }

        /// <summary>
        /// Byte-by-byte equality; arrays of different length differ at once.
        /// </summary>
        static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Claude Code's write lock beside its file: waits up to two seconds for it to go.
        static void WaitLock(string lockPath)
        {
            // 20 tries with 100 ms sleeps: two seconds at most, after which it returns whether or
            // not the lock is gone.
            for (int tries = 0; tries < 20 && (Directory.Exists(lockPath) || File.Exists(lockPath)); tries++)
                System.Threading.Thread.Sleep(100);
        }

        // ---- JSON: found by text ----

        // Sets path in the top-level object, by cutting and pasting the file's own text: what is not the
        // changed entry stays exactly as it was, comments and order included. A file that is not a JSON
        // object, or whose result does not read back as the intended object, is not written; the reason
        // is the message.
        internal static string JsonSet(string text, string[] path, JToken value, out string why)
        {
            why = "";
            // Line ends of added text follow the file: "\r\n" if it appears anywhere, else "\n".
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";

            if (text.Trim().Length == 0)
            {   // nothing there: a file of its own making
                JToken t = value;
                // Wraps the value from the innermost key out: path {"mcpServers","meltavik"}
                // gives {"mcpServers":{"meltavik":value}}, written indented with the file's line
                // ends and a final line end.
                for (int i = path.Length - 1; i >= 0; i--) { var o = new JObject(); o[path[i]] = t; t = o; }
                return t.ToString(Formatting.Indented).Replace("\r\n", "\n").Replace("\n", nl) + nl;
            }

            JObject root;
            try { root = Parse(text) as JObject; }
            catch (Exception e) { why = "it is not valid JSON (" + e.Message + ")"; return null; }
            // A top-level array or scalar parses but is refused, as Splice can only insert into an
            // object.
            if (root == null) { why = "it is not a JSON object"; return null; }

            string next;
            try { next = Splice(text, path, value, nl); }
            catch (FormatException fe) { why = fe.Message; return null; }

            // the result must read back as the object the file held, with the path set to the value
            JObject want = root;
            // Builds the expected result by setting the path inside root itself and creating
            // missing objects on the way; root is changed in place, so the comparison below is
            // against this expected object.
            for (int i = 0; i < path.Length - 1; i++)
            {
                JObject up = want[path[i]] as JObject;
                if (up == null) { up = new JObject(); want[path[i]] = up; }
                want = up;
            }
            want[path[path.Length - 1]] = value.DeepClone();

            JToken back;
            try { back = Parse(next); }
            catch (Exception e) { why = "the entry does not fit its form (" + e.Message + ")"; return null; }
            // Any difference between the re-read text and the expected object means the splice did
            // not give the intended file, and the file is left alone.
            if (!JToken.DeepEquals(back, root)) { why = "the entry does not fit its form"; return null; }
            return next;
        }

        static int SkipWs(string s, int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                // Besides blanks and line ends, a U+FEFF character in the text is skipped as white
                // space.
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\uFEFF') { i++; continue; }
                // A line comment is skipped up to its '\n', which the next round skips as white
                // space; an unclosed block comment throws, and JsonSet reports its message as the
                // reason.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (j < 0) throw new FormatException("a comment has no end");
                    i = j + 2; continue;
                }
                return i;
            }
            return i;
        }

        static int SkipString(string s, int i)   // s[i] is the opening quote
        {
            for (i++; i < s.Length; i++)
            {
                // A backslash skips the character after it, so an escaped quote does not end the
                // text; the index returned is just past the closing quote.
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == '"') return i + 1;
            }
            throw new FormatException("a text has no end");
        }

        // Where the value starting at i ends. Nested values are only counted through,
        // skipping texts and comments.
        static int SkipValue(string s, int i)
        {
            if (i >= s.Length) throw new FormatException("the file ends early");
            char c = s[i];
            if (c == '"') return SkipString(s, i);
            if (c == '{' || c == '[')
            {
                int depth = 0;
                while (i < s.Length)
                {
                    char d = s[i];
                    if (d == '"') { i = SkipString(s, i); continue; }
                    if (d == '/')
                    {   // SkipWs says whether a comment starts here
                        // At a '/', SkipWs moves forward only when a comment starts there; a lone
                        // '/' leaves n equal to i and is passed over as an ordinary character.
                        int n = SkipWs(s, i);
                        if (n > i) { i = n; continue; }
                    }
                    // Brackets inside strings and comments never reach this point, so depth counts
                    // only structural brackets; an opening bracket is not matched against its
                    // kind.
                    if (d == '[' || d == '{') depth++;
                    else if (d == ']' || d == '}')
                    {
                        depth--;
                        if (depth == 0) return i + 1;
                    }
                    i++;
                }
                throw new FormatException("a bracket has no end");
            }
            // A number, true, false or null runs until a delimiter: for "1, " starting at the '1',
            // the end is the comma's index.
            int j = i;
            while (j < s.Length && ",}] \t\r\n/".IndexOf(s[j]) < 0) j++;
            if (j == i) throw new FormatException("a value is missing");
            return j;
        }

        static string IndentAt(string s, int pos)
        {
            // Returns the blanks that start pos's line: for "{\n  \"a\": 1" and pos 4, the line
            // starts at 2 and the indent is two spaces.
            int line = pos <= 0 ? 0 : s.LastIndexOf('\n', pos - 1) + 1;
            int col = line;
            while (col < s.Length && (s[col] == ' ' || s[col] == '\t')) col++;
            return s.Substring(line, col - line);
        }

        static string Pretty(JToken v, string indent, string nl)
        {
            // The first line is pasted at the current column, so only the following lines get
            // indent: nested lines line up under the line where the value starts.
            return v.ToString(Formatting.Indented).Replace("\r\n", "\n").Replace("\n", nl + indent);
        }

        // Cuts and pastes the value at path in the file's own text: what is not that value
        // stays exactly what it was, comments and order included.
        static string Splice(string s, string[] path, JToken value, string nl)
        {
            // Walks one object per level of path without building a tree: each level scans member
            // names and value extents in the text.
            int i = SkipWs(s, 0);
            if (i >= s.Length || s[i] != '{') throw new FormatException("it is not a JSON object");
            for (int level = 0; ; level++)
            {
                // lastNameStart ends up at the first member's name, since it is set only once;
                // lastClose is the end of the last member's value.
                int objStart = i, lastClose = -1, lastNameStart = -1, found = -1, foundVal = -1;
                i = SkipWs(s, i + 1);                       // i is now at the first name or at '}'
                while (i < s.Length && s[i] != '}')
                {
                    if (s[i] != '"') throw new FormatException("a name is expected at character " + i);
                    int nameStart = i, nameEnd = SkipString(s, i);
                    if (lastNameStart < 0) lastNameStart = nameStart;
                    // The quoted name is decoded, so escapes compare correctly with the plain key
                    // in path.
                    string key = JsonConvert.DeserializeObject<string>(s.Substring(nameStart, nameEnd - nameStart));
                    i = SkipWs(s, nameEnd);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("':' is expected at character " + i);
                    i = SkipWs(s, i + 1);
                    int valStart = i;
                    i = SkipValue(s, i);
                    // With a repeated key, the last occurrence is the one changed or descended
                    // into.
                    if (key == path[level]) { found = valStart; foundVal = i; }
                    lastClose = i;
                    i = SkipWs(s, i);
                    if (i < s.Length && s[i] == ',') i = SkipWs(s, i + 1);
                    else if (i < s.Length && s[i] != '}') throw new FormatException("',' or '}' is expected at character " + i);
                }
                if (i >= s.Length) throw new FormatException("an object has no end");

                if (found >= 0)
                {
                    if (level == path.Length - 1)
                        return s.Substring(0, found) + Pretty(value, IndentAt(s, found), nl) + s.Substring(foundVal);
                    if (s[found] != '{') throw new FormatException("\"" + path[level] + "\" is not an object there");
                    // i points at the nested '{', which the next round treats as its object start.
                    i = found;                              // descend into the object the file already has there
                    continue;
                }

                // not there: add it at the end of this object, built along path's own order from here
                JToken tail = value;
                // The keys below this level wrap value: a missing "mcpServers" at level 0 gives
                // tail {"meltavik":value} under key0 "mcpServers".
                for (int k = path.Length - 1; k > level; k--) tail = new JObject { [path[k]] = tail };
                string key0 = JsonConvert.ToString(path[level]);

                if (lastClose < 0)          // an empty object
                {
                    // The member goes on a new line indented two spaces more than the '{' line; a
                    // closing line is added only when '}' directly follows '{', so {} becomes {\n
                    // "k": ...\n}.
                    string ind = IndentAt(s, objStart), inner = ind + "  ";
                    return s.Substring(0, objStart + 1) + nl + inner + key0 + ": " + Pretty(tail, inner, nl)
                        + (i == objStart + 1 ? nl + ind : "") + s.Substring(objStart + 1);
                }
                // No line break between '{' and the first name counts as a one-line object: the
                // member is appended compactly after the last value, e.g. {"a": 1} becomes {"a":
                // 1, "k": {...}}.
                if (s.IndexOf('\n', objStart, lastNameStart - objStart) < 0)   // a one-line object stays on one line
                    return s.Substring(0, lastClose) + ", " + key0 + ": " + tail.ToString(Formatting.None) + s.Substring(lastClose);
                string ind2 = IndentAt(s, lastNameStart);
                // Otherwise the new member follows the last value after a comma and a new line,
                // with the first member's indentation; whatever followed the last value, such as
                // its line end and '}', comes after it unchanged.
                return s.Substring(0, lastClose) + "," + nl + ind2 + key0 + ": " + Pretty(tail, ind2, nl)
                    + s.Substring(lastClose);
            }
        }

        // ---- Codex config.toml: the table [mcp_servers.meltavik] and the keys
        // that follow it are rewritten as one block; what stood there before is one
        // backup file beside the new one.

        static readonly Regex TomlHeader = new Regex(@"^\s*\[\[?\s*([^\[\]]+?)\s*\]\]?\s*(#.*)?$");

        // MeltaVik's server written in another form than its own table: dotted keys
        // at the root, or keys under [mcp_servers].
        static readonly Regex RootForm = new Regex(@"^\s*mcp_servers\s*(=|\.\s*[""']?meltavik[""']?\s*[.=])");
        /// <summary>
        /// RootForm catches, outside any table, mcp_servers = ... or mcp_servers.meltavik.x =
        /// ..., quoted or not; TableForm catches meltavik = ... or meltavik.x = ... under
        /// [mcp_servers].
        /// </summary>
        static readonly Regex TableForm = new Regex(@"^\s*[""']?meltavik[""']?\s*[.=]");

        /// <summary>
        /// TomlHeader matches [name] and [[name]] lines with an optional trailing # comment; quotes
        /// and blanks are then dropped, so [ mcp_servers."meltavik" ] yields
        /// mcp_servers.meltavik.
        /// </summary>
        static string TomlName(string line)
        {
            Match m = TomlHeader.Match(line.TrimEnd('\r'));
            if (!m.Success) return null;
            return Regex.Replace(m.Groups[1].Value, @"[\s""']", "");
        }

        /// <summary>
        /// The table itself and its sub-tables, such as mcp_servers.meltavik.env, count;
        /// mcp_servers.meltavik_x does not, as the dot is required.
        /// </summary>
        static bool Ours(string name) => name == "mcp_servers.meltavik" || name.StartsWith("mcp_servers.meltavik.", StringComparison.Ordinal);

        // The runs of lines that belong to MeltaVik: its own table and the sub-tables under its name,
        // down to (not including) the next table - ending short of trailing blank lines, and short of
        // comment lines that lead into the next table.
        static List<int[]> TomlRanges(string[] lines)
        {
            var ranges = new List<int[]>();
            for (int i = 0; i < lines.Length; i++)
            {
                string name = TomlName(lines[i]);
                if (name == null || !Ours(name)) continue;
                // The run grows over key lines and over headers of its own sub-tables, stopping at
                // the header of any other table.
                int end = i + 1;
                while (end < lines.Length)
                {
                    string n = TomlName(lines[end]);
                    if (n != null && !Ours(n)) break;
                    end++;
                }
                bool atEnd = end == lines.Length;
                // Trailing blank lines always leave the run; trailing comments leave it only when
                // another table follows: header, url line, blank, "# next", [b] keeps just the
                // header and url lines.
                while (end > i + 1 && (lines[end - 1].Trim().Length == 0
                    || (!atEnd && lines[end - 1].TrimStart().StartsWith("#")))) end--;
                ranges.Add(new[] { i, end });
                // Scanning resumes at the run's end, so a sub-table header inside a run never
                // starts a second run.
                i = end - 1;
            }
            return ranges;
        }

        static string TomlBlock(string text)    // the lines where MeltaVik is, each ended by '\n'; null: nothing there
        {
            string[] lines = text.Split('\n');
            var ranges = TomlRanges(lines);
            if (ranges.Count == 0) return null;
            var sb = new StringBuilder();
            // Lines keep any '\r' they had; Of only searches this text for substrings.
            foreach (int[] r in ranges) for (int i = r[0]; i < r[1]; i++) sb.Append(lines[i]).Append('\n');
            return sb.ToString();
        }

        // Puts block in place of MeltaVik's first run of lines and drops the others; with none,
        // appends it at the end. A file that keeps the server in another form is not written.
        internal static string TomlSet(string text, string block, out string why)
        {
            why = "";
            // Checked first: a file that holds the server as dotted or inline keys is never
            // edited.
            if (TomlOtherForm(text)) { why = "the server is written there in another form than a table [mcp_servers.meltavik]"; return null; }
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] add = block.Split('\n');
            string[] lines = text.Split('\n');
            var ranges = TomlRanges(lines);
            if (ranges.Count == 0)
            {
                // No table yet: the block is appended after one blank line, so "a = 1" becomes "a
                // = 1\n\n" followed by the three block lines and a final line end; an empty file
                // gets just the block.
                string t = text.Length == 0 ? "" : (text.EndsWith("\n") ? text : text + nl);
                if (t.Trim().Length > 0 && !t.EndsWith(nl + nl)) t += nl;
                return t + string.Join(nl, add) + nl;
            }
            var outLines = new List<string>();
            // Splitting on '\n' leaves '\r' on each line of a CRLF file, so the inserted lines get
            // a '\r' too, except the last one when the run reached the end of the file.
            string cr = nl == "\r\n" ? "\r" : "";
            for (int i = 0; i < lines.Length; i++)
            {
                int[] hit = ranges.Find(r => i >= r[0] && i < r[1]);
                if (hit == null) { outLines.Add(lines[i]); continue; }
                // The block takes the place of the first run and lines of later runs are dropped,
                // so a server spread over several places ends up as one table.
                if (hit == ranges[0] && i == hit[0])
                    for (int k = 0; k < add.Length; k++)
                        outLines.Add(add[k] + (hit[1] == lines.Length && k == add.Length - 1 ? "" : cr));
            }
            string o = string.Join("\n", outLines);
            // When the first run reached the end of the file, the result is given a final line
            // end.
            return ranges[0][1] == lines.Length && !o.EndsWith("\n") ? o + nl : o;
        }

        static bool TomlOtherForm(string text)
        {
            // Holds the last table header seen; "" means the root, before any header.
            string section = "";
            foreach (string raw in text.Split('\n'))
            {
                string line = TomlName(raw);
                if (line != null) section = line;
                else
                {
                    if (section == "" && RootForm.IsMatch(raw)) return true;
                    if (section == "mcp_servers" && TableForm.IsMatch(raw)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compared with a file's first three bytes in Add: on a match they are stripped before
        /// decoding and written again ahead of the new text.
        /// </summary>
        static readonly byte[] Bom = { 239, 187, 191 };
    }
}
