/*
 * Finds the git executable once and caches it, splits a typed command line into words, names git
 * commands that would wait on a terminal, an editor or a window of their own, and quotes words for
 * a Windows command line. Rel turns a full path into one relative to a root, with forward slashes,
 * and GitResult carries the outcome fields of a run. The cached executable path is the only shared
 * state, and the methods need no call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MeltaVik.Standalone.Versions
{
    internal static class Git
    {
        /// <summary>
        /// The cached result of the search. looked is set on the first read, so the search runs
        /// only once even when it finds nothing and exe stays null.
        /// </summary>
        static string exe;
        static bool looked;

        public static string Exe
        {
            get
            {
                if (looked) return exe;
                looked = true;
                // MELTAVIK_GIT overrides the search: the value none, or a path that does not
                // exist, gives null with no further looking.
                var set = Environment.GetEnvironmentVariable("MELTAVIK_GIT");
                if (!string.IsNullOrEmpty(set)) return exe = set == "none" || !File.Exists(set) ? null : set;
                var found = new List<string>();
                // PATH entries are trimmed and unquoted. Path.Combine throws on characters a path
                // cannot hold, and such an entry is skipped.
                foreach (var part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    if (part.Trim().Length > 0)
                        try { found.Add(Path.Combine(part.Trim().Trim('"'), "git.exe")); } catch (Exception) { }
                foreach (var place in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetEnvironmentVariable("ProgramW6432"),
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") })
                    if (!string.IsNullOrEmpty(place)) found.Add(Path.Combine(place, "Git", "cmd", "git.exe"));
                // The first candidate that exists wins, so PATH order comes before the install
                // folders; the result is null when none exists.
                return exe = found.FirstOrDefault(File.Exists);
            }
        }

        /// <summary>Command-line words, keeping quoted words with their spaces; null plus the reason if a quote is left open.</summary>
        public static List<string> Split(string line, out string why)
        {
            why = null;
            var words = new List<string>();
            var cur = new StringBuilder();
            bool inWord = false;
            char quote = '\0';
            foreach (char c in line ?? "")
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; else cur.Append(c); continue; }
                // A quote may open mid-word, so ab"c d" gives abc d. It also sets inWord, so ""
                // still yields an empty word.
                if (c == '"' || c == '\'') { quote = c; inWord = true; continue; }
                if (char.IsWhiteSpace(c)) { if (inWord || cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); inWord = false; } continue; }
                cur.Append(c);
            }
            if (quote != '\0') { why = "a quote (" + quote + ") is not closed"; return null; }
            if (inWord || cur.Length > 0) words.Add(cur.ToString());
            return words;
        }

        /// <summary>
        /// Returns the reason a git command would wait on a terminal, an editor or its own window,
        /// or null when it may run.
        /// </summary>
        public static string Refused(IList<string> a)
        {
            int i = 0;
            while (i < a.Count && a[i].StartsWith("-")) i += a[i] == "-c" || a[i] == "-C" ? 2 : 1;
            if (i >= a.Count) return null;
            var sub = a[i];
            var rest = a.Skip(i + 1).ToList();
            // A flag counts when given exactly, or for long flags in the --flag=value form.
            Func<string[], bool> has = fl => rest.Any(x => fl.Contains(x) || fl.Any(f => f.StartsWith("--") && x.StartsWith(f + "=")));
            if (new[] { "gui", "citool", "mergetool", "difftool", "instaweb", "daemon", "send-email", "web--browse" }.Contains(sub))
                return "git " + sub + " needs a terminal or a window of git's own: use your git tool (Git Bash, Git GUI, VS Code) for it.";
            if (sub == "rebase" && has(new[] { "-i", "--interactive" }))
                return "git rebase -i needs a terminal or a window of git's own: use your git tool (Git Bash, Git GUI, VS Code) for it.";
            if ((sub == "add" || sub == "checkout" || sub == "restore" || sub == "reset" || sub == "stash" || sub == "commit")
                && has(new[] { "-i", "--interactive", "-p", "--patch" }))
                return "git " + sub + " -p / -i needs a terminal or a window of git's own: use your git tool (Git Bash, Git GUI, VS Code) for it.";
            if (sub == "config" && has(new[] { "-e", "--edit" }))
                return "git config --edit needs a terminal or a window of git's own: use your git tool (Git Bash, Git GUI, VS Code) for it.";
            // A commit with no message source would open an editor. Besides the listed flags,
            // -mtext and joined short flags holding m, F or C let it pass, so commit -am fix is
            // allowed because -am has m after its dash.
            if (sub == "commit" && !has(new[] { "-m", "--message", "-F", "--file", "-C", "--reuse-message", "--no-edit", "--fixup", "--squash" })
                && !rest.Any(x => x.StartsWith("-m") && x.Length > 2)
                && !rest.Any(x => x.Length > 2 && x[0] == '-' && x[1] != '-' && x.Substring(1).IndexOfAny(new[] { 'm', 'F', 'C' }) >= 0))
                return "Give the message with -m:  commit -m \"what changed\"  (an editor would wait for you here).";
            return null;
        }

        /// <summary>Lets one argument through the Windows command line with its spaces and quote marks.</summary>
        public static string Quote(string a)
        {
            // Words without a space, tab or quote pass unchanged; an empty word is still quoted so
            // that it survives as an argument.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var b = new StringBuilder("\"");
            for (int i = 0; i < a.Length; i++)
            {
                int back = 0;
                for (; i < a.Length && a[i] == '\\'; i++) back++;
                // Trailing backslashes are doubled so the closing quote stays a quote: a b\
                // becomes "a b\\".
                if (i == a.Length) { b.Append('\\', back * 2); break; }
                // Backslashes before a quote are doubled and one more escapes the quote itself, so
                // say "hi" becomes "say \"hi\"". Backslashes elsewhere are kept as they are.
                if (a[i] == '"') b.Append('\\', back * 2 + 1).Append('"');
                else b.Append('\\', back).Append(a[i]);
            }
            return b.Append('"').ToString();
        }

        public static string Rel(string root, string full)
        {
            // The root gets exactly one trailing backslash, so C:\repo2\x is not taken as inside
            // C:\repo, and the root itself gives null. Example: C:\repo with C:\repo\src\a.cs
            // gives src/a.cs.
            var r = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            var f = Path.GetFullPath(full);
            return f.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? f.Substring(r.Length).Replace('\\', '/') : null;
        }
    }

    internal sealed class GitResult
    {
        /// <summary>
        /// Exit stays -1 unless a run sets it; the output strings start empty rather than null.
        /// </summary>
        public int Exit = -1;
        public string Out = "", Err = "";
        public bool TimedOut, Stopped, NotStarted;
    }
}
