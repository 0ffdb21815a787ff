/*
 * The agents' skills: MeltaVik's own (skills/<name>/SKILL.md beside the program) and those of skill
 * sources (a folder, or a git repository fetched into a cache, holding skills/<name>/SKILL.md).
 * A skill is installed by copying its folder into an agent's skills folder, with a stamp
 * (.meltavik) that records the version, the source and the hash of the SKILL.md written, so a
 * copy can be told current, older (written by an earlier version) or changed by the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaVik.Standalone.Versions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Mcp
{
    internal static class SkillInstaller
    {
        public enum State { None, Current, Older, Changed }

        public sealed class Item
        {
            public string Key, Name, Source, Version, Src, Group;
            public bool BuiltIn;
        }

        /// <summary>The user's folder; MELTAVIK_CLAUDE_HOME replaces it.</summary>
        public static string Home
        {
            get { string h = Environment.GetEnvironmentVariable("MELTAVIK_CLAUDE_HOME"); return !string.IsNullOrEmpty(h) ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        const string Base = "meltavik";
        public static IEnumerable<string> SectionTitles => new[] { "MeltaVik", "MeltaVik topics" };
        static string BuiltInRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skills");

        /// <summary>An agent's skills folder: the user's (project null) or a project's.</summary>
        public static string Root(string place, string project)
        {
            string top = project ?? Home;
            switch (place)
            {
                case "agents": return Path.Combine(top, ".agents", "skills");
                case "copilot": return Path.Combine(top, project == null ? ".copilot" : ".github", "skills");
                default: return Path.Combine(top, ".claude", "skills");
            }
        }
        public static string PlaceTitle(string place)
        {
            return place == "agents" ? "Codex (.agents/skills)" : place == "copilot" ? "Copilot (.copilot/skills, a project's .github/skills)" : "Claude (.claude/skills)";
        }

        public static string[] Names()
        {
            // The base skill comes first, the others in name order.
            return Directory.Exists(BuiltInRoot) ? Directory.GetDirectories(BuiltInRoot).Where(d => File.Exists(Path.Combine(d, "SKILL.md"))).Select(Path.GetFileName).OrderBy(n => n == Base ? "" : n, StringComparer.Ordinal).ToArray() : new string[0];
        }
        public static List<Item> BuiltIns()
        {
            return Names().Select(n => new Item { Key = "MeltaVik:" + n, Name = n, Source = "MeltaVik", Version = Version, Src = Path.Combine(BuiltInRoot, n),
                Group = n == Base ? "MeltaVik" : "MeltaVik topics", BuiltIn = true }).ToList();
        }

        static string Hash(string file)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }
        static JObject Stamp(string dir)
        {
            try { return JObject.Parse(File.ReadAllText(Path.Combine(dir, ".meltavik"))); } catch (Exception) { return null; }
        }

        /// <summary>The copy in dir against the skill's source folder.</summary>
        public static State OfFrom(string dir, string src)
        {
            string md = Path.Combine(dir, "SKILL.md");
            if (!File.Exists(md)) return State.None;
            // No stamp, or a SKILL.md that no longer has the hash written, is the user's own; else
            // the copy is current when it matches the source and older when it does not.
            JObject s = Stamp(dir);
            string now = Hash(md);
            if (s == null || (string)s["hash"] != now) return State.Changed;
            string from = Path.Combine(src ?? "", "SKILL.md");
            return File.Exists(from) && Hash(from) == now ? State.Current : State.Older;
        }
        public static State Of(string dir) { return OfFrom(dir, Path.Combine(BuiltInRoot, Base)); }
        public static string InstalledVersion(string dir) { JObject s = Stamp(dir); return s != null ? (string)s["version"] ?? "" : ""; }

        /// <summary>Copies the skill in src into dir and stamps it; a changed copy is replaced only when asked (kept as SKILL.md.bak).</summary>
        public static string InstallFrom(string dir, string src, bool replace, string version, string source, out string error)
        {
            error = "";
            try
            {
                State st = OfFrom(dir, src);
                if (st == State.Changed && !replace) { error = Path.Combine(dir, "SKILL.md") + " was changed since it was installed: kept"; return ""; }
                if (st == State.Current) return dir;
                Directory.CreateDirectory(dir);
                if (st == State.Changed) File.Copy(Path.Combine(dir, "SKILL.md"), Path.Combine(dir, "SKILL.md.bak"), true);
                // Every file of the skill, its subfolders kept; the stamp records the hash of the
                // SKILL.md now in place.
                VALVINOR.MeltaVik.Editor.ViewerExport.CopyFolder(src, dir);
                File.WriteAllText(Path.Combine(dir, ".meltavik"), new JObject { ["version"] = version ?? "", ["source"] = source ?? "", ["hash"] = Hash(Path.Combine(dir, "SKILL.md")) }.ToString());
                return dir;
            }
            catch (Exception x) { error = dir + ": " + x.Message; return ""; }
        }
        public static string Install(string dir, bool replace, out string error)
        {
            return InstallFrom(dir, Path.Combine(BuiltInRoot, Base), replace, Version, "MeltaVik", out error);
        }
        /// <summary>Every built-in skill into one root.</summary>
        public static string InstallAll(string root, bool replace, out string error)
        {
            // A skill that fails does not stop the others; the errors are joined into one text.
            var errors = new List<string>();
            int done = 0;
            List<Item> all = BuiltIns();
            foreach (Item it in all)
            {
                string e;
                if (InstallFrom(Path.Combine(root, it.Name), it.Src, replace, Version, "MeltaVik", out e).Length > 0) done++;
                if (e.Length > 0) errors.Add(e);
            }
            error = string.Join("; ", errors);
            return done + " of " + all.Count + " skills in " + root;
        }

        static string KnownFile => Path.Combine(MainForm.Folder, "skill-roots.txt");
        /// <summary>Remembers a folder skills were installed into, for UpdateInstalled.</summary>
        public static void MarkKnown(string root)
        {
            try
            {
                // One folder a line, each once; a failed write only loses the reminder.
                var known = File.Exists(KnownFile) ? File.ReadAllLines(KnownFile).ToList() : new List<string>();
                if (known.Contains(root)) return;
                known.Add(root);
                Directory.CreateDirectory(Path.GetDirectoryName(KnownFile));
                File.WriteAllLines(KnownFile, known);
            }
            catch (Exception) { }
        }
        /// <summary>Brings the built-in skills installed earlier (by an older MeltaVik) up to this version.</summary>
        public static string UpdateInstalled(string project)
        {
            // The folders installed into before, and every agent's own folders; only an older copy
            // is replaced, so the user's changes and other sources' skills stay.
            var roots = File.Exists(KnownFile) ? File.ReadAllLines(KnownFile).ToList() : new List<string>();
            foreach (string place in new[] { "claude", "agents", "copilot" }) { roots.Add(Root(place, null)); if (project != null) roots.Add(Root(place, project)); }
            int n = 0;
            List<Item> all = BuiltIns();
            foreach (string root in roots.Distinct())
                foreach (Item it in all)
                {
                    string dir = Path.Combine(root, it.Name), e;
                    if (OfFrom(dir, it.Src) == State.Older && InstallFrom(dir, it.Src, false, Version, "MeltaVik", out e).Length > 0) n++;
                }
            return n == 0 ? "" : n + " skill" + (n == 1 ? "" : "s") + " brought up to " + Version;
        }

        /// <summary>Takes out a copy MeltaVik installed and nobody changed; "" and why when it stays.</summary>
        public static string Remove(string dir, bool force, out string why)
        {
            // Nothing there is nothing to do; a copy without a stamp or changed since stays unless forced.
            why = "";
            if (!File.Exists(Path.Combine(dir, "SKILL.md"))) return "";
            if (Stamp(dir) == null && !force) { why = dir + " was not installed by MeltaVik"; return ""; }
            if (OfFrom(dir, null) == State.Changed && !force) { why = Path.Combine(dir, "SKILL.md") + " was changed since it was installed"; return ""; }
            try { Directory.Delete(dir, true); return dir; }
            catch (Exception x) { why = dir + ": " + x.Message; return ""; }
        }

        public static string Describe(State s)
        {
            return s == State.Current ? "installed, up to date" : s == State.Older ? "installed by an earlier MeltaVik: Install / Update brings it up to date"
                : s == State.Changed ? "installed, and changed since" : "not installed";
        }
    }

    /// <summary>A place skills come from: a folder, or a git repository fetched into the cache.</summary>
    internal sealed class SkillSource
    {
        public string Spec { get; set; }
        public bool On { get; set; } = true;
        public bool IsRepo => SkillSources.IsRepo(Spec);
        /// <summary>The repository without its scheme and .git, or the folder.</summary>
        public string Label => IsRepo ? Regex.Replace(Regex.Replace(Spec.Trim(), "^(https?://|git@)", ""), "(\\.git)?/*$", "").Replace(':', '/') : Spec;
        public string Dir => IsRepo ? Path.Combine(SkillSources.CacheRoot, Regex.Replace(Label, "[^A-Za-z0-9._-]+", "_")) : Spec;
        public string Version { get; set; } = "";
        public string State { get; set; } = "";
        public IEnumerable<SkillInstaller.Item> Skills { get; internal set; } = new SkillInstaller.Item[0];
    }

    internal static class SkillSources
    {
        public static string CacheRoot => Path.Combine(MainForm.Folder, "skill-sources");
        public static bool IsRepo(string spec)
        {
            string s = (spec ?? "").Trim();
            return s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("git@") || Regex.IsMatch(s, "^github\\.com/[^/]+/[^/]+", RegexOptions.IgnoreCase);
        }
        /// <summary>The sources kept in the settings (a JSON list of {spec, on}); each one scanned.</summary>
        public static List<SkillSource> Load(string saved)
        {
            var list = new List<SkillSource>();
            try
            {
                foreach (JObject o in JArray.Parse(string.IsNullOrEmpty(saved) ? "[]" : saved).OfType<JObject>())
                {
                    // An entry without a spec is passed over; text that is not a list gives no sources.
                    var s = new SkillSource { Spec = (string)o["spec"] ?? "", On = (bool?)o["on"] ?? true, Version = (string)o["version"] ?? "" };
                    if (s.Spec.Length == 0) continue;
                    Scan(s);
                    list.Add(s);
                }
            }
            catch (Exception) { }
            return list;
        }
        public static string Save(List<SkillSource> list)
        {
            return new JArray(list.Select(s => new JObject { ["spec"] = s.Spec, ["on"] = s.On, ["version"] = s.Version })).ToString(Formatting.None);
        }

        /// <summary>Reads the source's skills/&lt;name&gt;/SKILL.md.</summary>
        public static void Scan(SkillSource src)
        {
            string skills = Path.Combine(src.Dir, "skills");
            if (!Directory.Exists(skills))
            {
                src.Skills = new SkillInstaller.Item[0];
                src.State = !Directory.Exists(src.Dir) ? (src.IsRepo ? "not fetched yet" : "the folder is not there") : "no skills folder in it";
                return;
            }
            // A folder source's version is the date of its newest SKILL.md; a repository's is its commit.
            var found = Directory.GetDirectories(skills).Where(d => File.Exists(Path.Combine(d, "SKILL.md"))).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            if (!src.IsRepo) src.Version = found.Count == 0 ? "" : found.Max(d => File.GetLastWriteTime(Path.Combine(d, "SKILL.md"))).ToString("yyyy-MM-dd");
            src.Skills = found.Select(d => new SkillInstaller.Item { Key = src.Label + ":" + Path.GetFileName(d), Name = Path.GetFileName(d), Source = src.Label,
                Version = src.Version, Src = d, Group = src.Label, BuiltIn = false }).ToList();
            src.State = found.Count + " skill" + (found.Count == 1 ? "" : "s");
        }

        /// <summary>Clones or pulls a repository into its cache folder with git, then scans; a folder is only scanned.</summary>
        public static async Task Fetch(SkillSource src)
        {
            if (src.IsRepo)
            {
                // A short github.com/owner/repo spec is cloned over https; a clone that exists is
                // pulled, fast-forward only, and the first clone is shallow.
                string url = Regex.IsMatch(src.Spec, "^github\\.com/", RegexOptions.IgnoreCase) ? "https://" + src.Label + ".git" : src.Spec.Trim();
                bool there = Directory.Exists(Path.Combine(src.Dir, ".git"));
                Directory.CreateDirectory(SkillSources.CacheRoot);
                GitResult r = await new GitRun().Run(there ? src.Dir : CacheRoot, there ? new[] { "pull", "--ff-only", "-q" } : new[] { "clone", "--depth", "1", "-q", url, src.Dir }, null, 120000);
                if (r.Exit != 0) { src.State = "not fetched: " + (r.Err.Trim().Length > 0 ? r.Err.Trim().Split('\n').Last() : "git failed"); return; }
                GitResult v = await new GitRun().Run(src.Dir, new[] { "rev-parse", "--short", "HEAD" });
                if (v.Exit == 0) src.Version = v.Out.Trim();
            }
            Scan(src);
        }

        /// <summary>Deletes a folder, git's read-only objects included.</summary>
        public static void DeleteTree(string dir)
        {
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }
    }
}
