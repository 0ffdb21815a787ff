/*
 * Reads a signed licence file from a per-user location and from a machine-wide one. It checks each
 * file's RSA signature against a main key and a trial key, then its licensee, the PCs it is bound
 * to and its end date, and keeps the best result as Current. Reload chooses between the two files
 * and records a stamp of their write times, so Changed can tell when they need to be read again.
 * Install copies a checked file to the per-user location and Remove deletes it, and both reload
 * afterwards. The text helpers, the JSON and the dialog all read Current, so they show whatever
 * the last Reload found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeltaVik.Standalone {
    /// <summary>
    /// The licence of MeltaVik: a small signed text file (*.sim3dlic), either a main licence or a trial licence
    /// that the web registration hands out.
    /// It is looked for at %LOCALAPPDATA%\MeltaVik\licence.sim3dlic (loading a licence from the licence dialog installs it there)
    /// and at %ProgramData%\MeltaVik\licence.sim3dlic. MELTAVIK_LICENCE_DIR replaces the folder of the former and turns
    /// the latter off. Without a valid licence MeltaVik runs as a trial version; the licence dialog shows what the licence is
    /// and, when the web registration is on, opens its form.
    /// </summary>
    internal static class Licence {
        /// <summary>
        /// Result of checking one licence file. Parse fills in the fields it finds and returns as
        /// soon as a check fails, so fields it never reached keep their defaults.
        /// </summary>
        public sealed class Info {
            public string State = "none"; // none | invalid | other-pc | expired | valid
            public string Licensee = "";
            public string Id = "";
            public string Seats = "";
            public string Issued = "";
            /// <summary>
            /// Null when the file has no Valid until line or its value does not parse as
            /// yyyy-MM-dd. Everything else then treats the licence as having no end date.
            /// </summary>
            public DateTime? Until;
            public string Note = "";
            public string File = "";
            public string Why = "";
            public string[] Machines = new string[0]; // machine codes the licence is for; an empty list is any PC
            public bool Trial;                        // the file says Type: Trial

            public bool Ok { get { return State == "valid"; } }
            /// <summary>
            /// Counts whole calendar days from today to the end date: an end date of tomorrow gives
            /// 1, and today gives 0. Without an end date it is int.MaxValue, so a check such as
            /// DaysLeft &lt;= 30 never holds.
            /// </summary>
            public int DaysLeft { get {   // negative: that much past the last day
                return Until.HasValue ? (int)(Until.Value.Date - DateTime.Today).TotalDays : int.MaxValue; } }
            public string UntilText { get { return Until.HasValue ? Until.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "no end date"; } }
        }

        /// <summary>public RSA key of the main licences</summary>
        private static readonly string[][] Keys = {
            new[] { "6l5sAv2OMlUBQpbEXN1qj0Z96HUlCYqVNlZ2rbq+53z76hldg+6FQ9AGLDRKoHC1tXE8D6wtRqo73u1PnD/eBkrc7sU6ADytoCER+jST5It9rIt8JUpXblt7uDjMvtH6VCQrbY88sjRJmLRUPMSp2LRZb4shI+8essM+b2tJDW0c5SOpNxzyPWuSVtwaTiKwQcW/bETd+9tk/6AUngGwBsbNkD9WhijFNvO4hFJxYaGIwRrtlpkcYN+SF0DpQt0fR2q3uNzthtX6wH6gxwlbkp0E8A4QCNQXWUni/PoCB6KJmaHeh1SXbk9VXXORHINwVIuO1Pl4X80RWsjE67nSWW9OsOh1x7fV6B8U7ofQA6SbBZMSdBkpJ9/MMbhTZ9AQRoVjVpgOpOXK5T63pvwhz8wY/p701sLphyldR157R/pXwYr/OshZ46WE5PAeBedehB6iArMkxmMIfvXJFrgDLJ2OWGd8UgL0INvLHpUsa7P5RTsDrEfp7XAdJRJteRT/", "AQAB" }
        };
        public const string Head = "MeltaVik licence";
        /// <summary>public RSA key of the trial licences that the web registration signs</summary>
        private static readonly string[][] TrialKeys = {
            new[] { "u2YZwDjdtfv0GVnsAUdt4wrpaAStUjbhgV8DHFV9GDXvAbED0J1vmH/xHoQM7HDWbptZFw+52v2U7zBqWpfRFXdxaYTVjRjp3DIMQeUpNJOdqnIJEN9NSoTrhNTVaqTIhNL+SYY3otaUGnmNT+eJWDzq5Pvdvz+AjUakoBPZ+gOsxtopIfkajhbP+sWYtNi3RRB+Td62gp/+YX0lpd82MEVUED5h1jjeZSL0oj0XMNrvK/EJALQlkFaoahWexdTX+Z+9T00QfG/ELy0hTzcFMTcobKoYzZh5Snu8hGhEZixwFE7FdnTJMOTe+0ABM732IIiAvOYNT9pQ/BkU3IdW87Bz8GLS275nx79FZnT3fliXg3+IpVXme2LyvIjIFirHtNQ+7sX4n1s61+VJxUGoOEPALHsgXxjyokzJFIvL23uY2Ir33w08szvSDmZjPSIj6/Yrrm8WaM7L4VZ4kvTSFs3ms8bmBBzwtpd1i/Ktf4O3ghPaY0lYyQXLjmD1Rpdb", "AQAB" }
        };
        public const string FileName = "licence.sim3dlic";
        public const string Extension = ".sim3dlic";
        public const string Contact = "";
        /// <summary>the page of the web registration. MELTAVIK_REGISTER_URL gives another address; the value none turns the registration off.</summary>
        public const string RegisterPage = "https://vendor.example/meltavik/register.php";
        /// <summary>
        /// An unset variable gives RegisterPage, the value none gives an empty string (registration
        /// off), and any other value is trimmed and used. The version and machine code are then
        /// added as query parameters, with &amp; when the address already has a ?, so a base of
        /// page?x=1 becomes page?x=1&amp;v=…&amp;m=…. The machine code goes in unescaped; it holds
        /// only letters, digits and dashes.
        /// </summary>
        public static string RegisterUrl {
            get {
                string o = Environment.GetEnvironmentVariable("MELTAVIK_REGISTER_URL");
                string u = o == null ? RegisterPage : (o == "none" ? "" : o.Trim());
                return u.Length == 0 ? "" : u + (u.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(Application.ProductVersion) + "&m=" + MachineCode;
            }
        }
        /// <summary>the length in days of a trial licence that the web registration hands out</summary>
        public const int TrialDays = 90;
        /// <summary>
        /// Read from the environment on every access, so UserFile, MachineFile and Stamp follow the
        /// current value. A relative path is made absolute against the current directory.
        /// </summary>
        private static string Override { get { string v = Environment.GetEnvironmentVariable("MELTAVIK_LICENCE_DIR"); return string.IsNullOrEmpty(v) ? null : Path.GetFullPath(v); } }
        /// <summary>where Install copies the licence picked from a dialog; also the first location that is read</summary>
        public static string UserFile { get { return Path.Combine(Override ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik"), FileName); } }
        /// <summary>
        /// Null while the override is set, which is how Reload and Stamp skip the machine-wide
        /// location.
        /// </summary>
        private static string MachineFile { get { return Override == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeltaVik", FileName) : null; } }

        /// <summary>
        /// Filled by Reload and stays null until Current is first read. Install and Remove replace
        /// it through Reload.
        /// </summary>
        private static Info current;
        private static string seen;          // file times the current licence was read with
        /// <summary>
        /// Cache for MachineCode, computed on first use and kept for the life of the process.
        /// </summary>
        private static string machine;

        public static Info Current { get { if (current == null) Reload(); return current; } }
        /// <summary>appended to the window title: nothing with a valid main licence, the days left of a trial licence, "(trial version)" otherwise</summary>
        public static string TitleSuffix {
            // A valid main licence adds nothing. A valid trial licence shows its days left. Every
            // other state, including expired or bound to another PC, shows the trial version text.
            get { Info i = Current; return i.Ok ? (!i.Trial ? "" : " (trial licence - " + DaysText(i) + ")") : " (trial version)"; }
        }
        /// <summary>
        /// Only called for valid licences, where the check against today keeps DaysLeft at zero or
        /// above, so the wording covers today, one day and more.
        /// </summary>
        private static string DaysText(Info i) { return !i.Until.HasValue ? "no end date" : i.DaysLeft == 0 ? "last day" : i.DaysLeft == 1 ? "1 day left" : i.DaysLeft + " days left"; }

        /// <summary>
        /// Reads UserFile and then MachineFile, skipping missing ones, and keeps the highest-ranked
        /// result. With neither file the result is the default Info with State none. The stamp is
        /// taken afterwards so that Changed compares against exactly the files this call saw.
        /// </summary>
        public static Info Reload() {
            Info best = new Info();
            foreach (string f in new[] { UserFile, MachineFile }) {
                if (f == null || !File.Exists(f)) continue;
                Info i = Read(f);
                // The comparison is strict, so on equal rank the per-user file, read first, is
                // kept.
                if (Rank(i) > Rank(best)) best = i;      // the file that says more wins - a broken copy never hides a valid licence
            }
            current = best; seen = Stamp();
            return best;
        }
        /// <summary>
        /// valid 3, expired or other-pc 2, invalid 1, none 0. For example, an invalid per-user file
        /// (1) loses to a valid machine-wide file (3), and an expired one (2) ties with an other-pc
        /// one.
        /// </summary>
        private static int Rank(Info i) { return i.State == "valid" ? 3 : i.State == "expired" || i.State == "other-pc" ? 2 : i.State == "invalid" ? 1 : 0; }

        /// <summary>this PC's machine code: taken from a hash of the Windows MachineGuid (or of the computer name when it cannot be read),
        /// 16 characters shown in groups of four with dashes between them.</summary>
        public static string MachineCode {
            get {
                if (machine != null) return machine;
                string seed = null;
                // The 64-bit registry view is opened explicitly so that 32-bit and 64-bit
                // processes read the same value. Any failure, such as a missing key or no access,
                // leaves seed null and falls through to the computer name.
                try { using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (k != null) seed = k.GetValue("MachineGuid") as string; } catch (Exception) { }
                // The name: prefix keeps a name-based seed apart from any MachineGuid value.
                if (string.IsNullOrEmpty(seed)) seed = "name:" + Environment.MachineName;
                byte[] h;
                // The seed is trimmed and lower-cased, so differences in case or surrounding
                // spaces give the same code. The MeltaVik| prefix ties the hash to this program.
                using (SHA256 s = SHA256.Create()) h = s.ComputeHash(Encoding.UTF8.GetBytes("MeltaVik|" + seed.Trim().ToLowerInvariant()));
                var sb = new StringBuilder();
                const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";   // 32 characters without I, L, O and U
                // Takes the first 80 bits of the hash, most significant bit first, in 16 groups of
                // five bits, and maps each group (0–31) to one alphabet character. For i = 5 the
                // bits are 5–9: bits 5–7 of byte 0 and bits 0–1 of byte 1. A dash goes in before
                // the 5th, 10th and 15th characters, giving XXXX-XXXX-XXXX-XXXX.
                for (int i = 0; i < 80; i += 5) { int v = 0; for (int j = 0; j < 5; j++) v = (v << 1) | ((h[(i + j) >> 3] >> (7 - ((i + j) & 7))) & 1); if (sb.Length == 4 || sb.Length == 9 || sb.Length == 14) sb.Append('-'); sb.Append(Alphabet[v]); }
                // Assignment and return in one step, so only the first call does the registry read
                // and the hashing.
                return machine = sb.ToString();
            }
        }

        /// <summary>did a licence file change since the last Reload</summary>
        public static bool Changed() { return Stamp() != seen; }
        /// <summary>
        /// One entry per location: the last write time in ticks, or - when the file is missing or
        /// the location is switched off. Creating, deleting or rewriting either file therefore
        /// changes the string.
        /// </summary>
        private static string Stamp() { return string.Join("|", new[] { UserFile, MachineFile }.Select(f => f == null || !File.Exists(f) ? "-" : File.GetLastWriteTimeUtc(f).Ticks.ToString(CultureInfo.InvariantCulture))); }

        /// <summary>reads and checks a licence file; a file that cannot be read is invalid</summary>
        public static Info Read(string file) {
            Info i;
            // Any exception from reading or parsing becomes an invalid Info with the exception
            // message as its reason. Callers never see an exception from here.
            try { i = Parse(File.ReadAllText(file, Encoding.UTF8)); } catch (Exception e) { i = new Info { State = "invalid", Why = e.Message }; }
            i.File = file;
            return i;
        }
        public static Info Parse(string text) {
            Info i = new Info { State = "invalid" };
            // A leading byte-order mark is dropped and lines are split on \n with any trailing \r
            // removed. Files saved with CRLF or LF endings therefore parse and verify the same
            // way.
            string[] L = text.TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            int sig = Array.FindIndex(L, l => l.StartsWith("Signature:", StringComparison.Ordinal));
            // Split always gives at least one element, so L[0] exists even for empty text.
            if (L[0].Trim() != Head || sig < 0) { i.Why = "it is not a MeltaVik licence file"; return i; }
            // The signed body is every line before the Signature line, each with its trailing
            // whitespace removed, minus any trailing blank lines. Trailing spaces or extra blank
            // lines before the signature therefore do not break verification.
            List<string> body = L.Take(sig).Select(l => l.TrimEnd()).ToList(); while (body.Count > 0 && body[body.Count - 1].Length == 0) body.RemoveAt(body.Count - 1);
            foreach (string l in body.Skip(1)) {
                // Lines without a colon, or starting with one, are skipped, and unknown keys are
                // ignored. A key that appears twice keeps its last value, and all of these lines
                // are still part of the signed body.
                int c = l.IndexOf(':'); if (c <= 0) continue;
                string k = l.Substring(0, c).Trim(), v = l.Substring(c + 1).Trim();
                if (k == "Licensee") i.Licensee = v;
                else if (k == "Machine") i.Machines = v.Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToArray();
                else if (k == "Licence") i.Id = v;
                else if (k == "Seats") i.Seats = v;
                else if (k == "Issued") i.Issued = v;
                else if (k == "Note") i.Note = v;
                else if (k == "Type") i.Trial = string.Equals(v, "Trial", StringComparison.OrdinalIgnoreCase);
                else if (k == "Valid until") { DateTime d; if (DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) i.Until = d; }
            }
            byte[] S;
            // The signature may continue on the following lines: the text after Signature: and all
            // later lines are joined with whitespace removed before base64 decoding. Text that is
            // not valid base64 ends the check here.
            try { S = Convert.FromBase64String(Regex.Replace(L[sig].Substring("Signature:".Length) + string.Join("", L.Skip(sig + 1)), "\\s+", "")); } catch (FormatException) { i.Why = "its signature is damaged"; return i; }
            // The exact bytes that were signed: the normalized body lines joined with \n, in
            // UTF-8, including the header line.
            byte[] data = Encoding.UTF8.GetBytes(string.Join("\n", body));
            // Both keys are tried. A main-key signature accepts any field values, while a
            // trial-key signature is only accepted under the limits checked next.
            bool signedByMainKey = Verify(Keys, data, S), signedByTrialKey = Verify(TrialKeys, data, S);
            if (!signedByMainKey && !signedByTrialKey) { i.Why = "its signature does not fit: the file was changed, or it was not made for this program"; return i; }
            if (!signedByMainKey) {
                // A licence signed by the trial key must be a trial for one PC that lasts no longer than TrialDays (and a week) from its issue.
                DateTime issued, until;
                bool dates = DateTime.TryParseExact(i.Issued, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out issued);
                // With TrialDays at 90 the span may be at most 97 days: issued on day 0, an end
                // date on day 97 passes and day 98 fails. A missing or unparseable Issued date, a
                // non-trial type, or zero or several machines also reject the file.
                if (!i.Trial || i.Machines.Length != 1 || !i.Until.HasValue || !dates || (i.Until.Value - issued).TotalDays > TrialDays + 7) { i.Why = "it was signed by the web registration, which hands out only trial licences of " + TrialDays + " days for one PC"; return i; }
            }
            if (i.Licensee.Length == 0) { i.Why = "it names no licensee"; return i; }
            // Machine codes were upper-cased when parsed, and MachineCode is upper case, so the
            // lookup ignores case. An empty Machine list passes for any PC.
            if (i.Machines.Length > 0 && Array.IndexOf(i.Machines, MachineCode) < 0) { i.State = "other-pc"; i.Why = "it is for another PC (machine code " + string.Join(", ", i.Machines) + "); this PC's code is " + MachineCode; return i; }
            // Compares dates only, so a licence stays valid through its last day (DaysLeft 0) and
            // expires the next day.
            if (i.Until.HasValue && i.Until.Value.Date < DateTime.Today) { i.State = "expired"; i.Why = "it ended on " + i.UntilText; return i; }
            i.State = "valid"; return i;
        }
        /// <summary>checks a signature against the main key alone</summary>
        internal static bool VerifyMainKey(byte[] data, byte[] sig) { return Verify(Keys, data, sig); }

        private static bool Verify(string[][] keys, byte[] data, byte[] sig) {
            // Builds an RSA key from the base64 modulus and exponent of each entry and checks a
            // SHA-256 PKCS#1 v1.5 signature. It returns true at the first key that accepts.
            foreach (string[] k in keys) using (RSA r = RSA.Create()) {
                r.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(k[0]), Exponent = Convert.FromBase64String(k[1]) });
                if (r.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return true;
            }
            return false;
        }

        /// <summary>copies a valid licence file to UserFile and gives back its check</summary>
        public static Info Install(string file) {
            // The file is checked where it lies. Nothing is copied unless it is valid, so an
            // invalid file can never replace a working per-user licence.
            Info i = Read(file);
            if (!i.Ok) return i;
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            // The full paths are compared ignoring case, so a file already at UserFile is not
            // copied onto itself.
            if (!string.Equals(Path.GetFullPath(file), UserFile, StringComparison.OrdinalIgnoreCase)) File.Copy(file, UserFile, true);
            MainForm.Log("licence " + i.Id + " for " + i.Licensee + " loaded from " + file);
            // Reload makes Current follow the new file. The returned Info is the check of the
            // source file, and its File field is the source path.
            Reload();
            return i;
        }
        public static void Remove() {
            // Only the per-user file is deleted. A valid machine-wide licence still makes Current
            // valid after the Reload.
            if (File.Exists(UserFile)) { File.Delete(UserFile); MainForm.Log("licence removed"); }
            Reload();
        }
        /// <summary>installs a licence file and tells the user whether it was loaded; true when it was</summary>
        public static bool InstallAndTell(IWin32Window owner, string file) {
            Info i = Install(file);
            // The message shows the end date only when there is one. The failure message uses the
            // reason Parse recorded.
            if (i.Ok) MessageBox.Show(owner, "MeltaVik is licensed to " + i.Licensee + (i.Until.HasValue ? ", valid until " + i.UntilText : "") + ".\n\nThank you.", "MeltaVik - licence", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(owner, Path.GetFileName(file) + " was not loaded: " + i.Why + ".\n\nMeltaVik goes on as a trial version.", "MeltaVik - licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return i.Ok;
        }

        /// <summary>one line on the program: the licence, or what is lacking</summary>
        public static string AboutLine() {
            Info i = Current;
            string kind = i.Trial ? "trial licence" : "licence";
            // Valid licences give a licensed or trial-licence line. Expired and other-pc states
            // name the licensee. Invalid and none both read as no licence.
            return i.Ok ? (i.Trial ? "Trial licence of " : "Licensed to ") + i.Licensee + " (licence " + i.Id + (i.Seats.Length > 0 ? ", " + i.Seats + " seats" : "") + "), valid until " + i.UntilText + "."
                    : "Trial version" + (i.State == "expired" ? ": the " + kind + " of " + i.Licensee + " ended on " + i.UntilText : i.State == "other-pc" ? ": the " + kind + " of " + i.Licensee + " is for another PC" : ": no licence") + ". Help › Licence… loads a licence file.";
        }

        /// <summary>the line at the top of the start page: who the program is licensed to, or that it runs as a trial version</summary>
        public static string StartBadge() {
            Info i = Current;
            // Every value taken from the licence file is HTML-encoded before it goes into the
            // markup.
            Func<string, string> e = s => WebUtility.HtmlEncode(s ?? "");
            string kind = i.Trial ? "trial licence" : "licence";
            if (!i.Ok) return "<div class='lic trial' data-a='licence' title='Help › Licence…'><b>Trial version</b><small>" + (i.State == "expired" ? "The " + kind + " ended on " + e(i.UntilText) + " · " : i.State == "other-pc" ? "The " + kind + " is for another PC · " : "") + "<u>" + (RegisterUrl.Length > 0 ? "Register or load a licence…" : "Load a licence…") + "</u></small></div>";
            if (i.Trial) return "<div class='lic trial' data-a='licence' title='Help › Licence…'><b>Trial licence</b><small>" + e(i.Licensee) + " · " + e(DaysText(i)) + "</small></div>";
            // Reached only by valid main licences. One with no end date has DaysLeft int.MaxValue
            // and falls through to the plain badge.
            if (i.DaysLeft <= 30) return "<div class='lic warn' data-a='licence' title='Help › Licence…'><b>The licence ends on " + e(i.UntilText) + "</b><small>Licensed to " + e(i.Licensee) + "</small></div>";
            return "<div class='lic' data-a='licence' title='Help › Licence…'><small>Licensed to</small><b>" + e(i.Licensee) + "</b></div>";
        }

        /// <summary>the licence as JSON for the web pages</summary>
        public static string Json(Info i) { return Newtonsoft.Json.JsonConvert.SerializeObject(new { state = i.State, licensee = i.Licensee, licence = i.Id, seats = i.Seats, issued = i.Issued, until = i.Until.HasValue ? i.UntilText : "", daysLeft = i.Until.HasValue ? i.DaysLeft : (int?)null, file = i.File, why = i.Why, bound = i.Machines, machine = MachineCode, trial = i.Trial, register = RegisterUrl }); }

        /// <summary>the licence dialog (shown at the start and from Help); changed: a licence was loaded or removed - called once after</summary>
        public static Form Dialog(bool atStart, Action changed, string shownCode = null) {
            // Builds the dialog but does not show it; the caller shows it. Everything shown comes
            // from Current as it was when the dialog was built. changed is called only after a
            // successful load or a confirmed removal, and just before the dialog closes itself.
            Info i = Current;
            Form f = new Form {
                Text = "MeltaVik - licence", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Font,
                Font = new Font("Segoe UI", 9F), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14)
            };
            var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            Func<string, Label> text = s => new Label { Text = s, AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 0, 0, 10) };
            if (i.Ok) {
                body.Controls.Add(new Label { Text = i.Trial ? "MeltaVik - trial licence" : "MeltaVik is licensed", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) });
                var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 12) };
                // Rows with an empty value are left out, so a licence without Seats, Issued or
                // Note shows no such rows.
                Action<string, string> row = (k, v) => { if (string.IsNullOrEmpty(v)) return; grid.Controls.Add(new Label { Text = k, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 2, 14, 2) }); grid.Controls.Add(new Label { Text = v, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 2, 0, 2) }); };
                row("Licensed to", i.Licensee);
                row("Licence", i.Id);
                row("Seats", i.Seats);
                // Adds the days left after the end date, with special wording for the last day.
                // Nothing is added when there is no end date.
                row("Valid until", i.UntilText + (i.Until.HasValue ? (i.DaysLeft == 0 ? " (today is the last day)" : " (" + i.DaysLeft + " days)") : ""));
                row("Issued", i.Issued);
                row("Note", i.Note);
                // Only valid licences reach this row, so a non-empty list always contains this PC;
                // the count of other machines is the list length minus one.
                row("For", i.Machines.Length == 0 ? "any PC" : i.Machines.Length == 1 ? "this PC only" : "this PC and " + (i.Machines.Length - 1) + " more");
                row("File", i.File);
                body.Controls.Add(grid);
            } else {
                body.Controls.Add(new Label { Text = "MeltaVik - trial version", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) });
                string kind = i.Trial ? "trial licence" : "licence";
                if (i.State == "expired") body.Controls.Add(text("The " + kind + " of " + i.Licensee + " ended on " + i.UntilText + "."));
                else if (i.State == "other-pc") body.Controls.Add(text("The " + kind + " of " + i.Licensee + " is for another PC."));
                else if (i.State == "invalid") body.Controls.Add(text("The licence file " + i.File + " is not valid: " + i.Why + "."));
                body.Controls.Add(text("MeltaVik runs as a trial version."));
                if (RegisterUrl.Length > 0) body.Controls.Add(text("Register the trial (a short form on the web) and you receive a " + TrialDays + "-day trial licence in your name by e-mail - with it this reminder stays away."));
                body.Controls.Add(text(Contact.Length > 0 ? "For a licence: " : "A licence is a file (*.sim3dlic) from the supplier of MeltaVik: load it here, or double-click it. For a licence of this PC, send the supplier its machine code:"));
            }
            var codeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            codeRow.Controls.Add(new Label { Text = "This PC's machine code", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 6, 10, 0) });
            // shownCode, when given, is shown instead of this PC's code.
            var code = new TextBox { Text = shownCode ?? MachineCode, ReadOnly = true, Font = new Font("Consolas", 10F), Width = 170, Margin = new Padding(0, 2, 6, 0) };
            var copy = new Button { Text = "Copy", AutoSize = true, MinimumSize = new Size(60, 0) };
            // Clipboard errors are swallowed. The button text only changes to Copied when setting
            // the text succeeded.
            copy.Click += (s, e) => { try { Clipboard.SetText(code.Text); copy.Text = "Copied"; } catch (Exception) { } };
            codeRow.Controls.Add(code); codeRow.Controls.Add(copy);
            body.Controls.Add(codeRow);
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            Button close = new Button { Text = i.Ok ? "Close" : (atStart ? "Continue" : "Close"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(TrialDays, 0) };
            Button load = new Button { Text = i.Ok ? "Load another licence file…" : "Load a licence file…", AutoSize = true, MinimumSize = new Size(130, 0) };
            load.Click += (s, e) => {
                using (OpenFileDialog d = new OpenFileDialog { Title = "Load a MeltaVik licence", Filter = "MeltaVik licence (*.sim3dlic)|*.sim3dlic|All files (*.*)|*.*" }) {
                    if (d.ShowDialog(f) != DialogResult.OK) return;
                    // The dialog closes only after a successful install. After a failed one it
                    // stays open, and the user has already seen the reason in the message box.
                    if (InstallAndTell(f, d.FileName)) { if (changed != null) changed(); f.Close(); }
                }
            };
            buttons.Controls.Add(close); buttons.Controls.Add(load);
            if (!i.Ok && RegisterUrl.Length > 0) {
                var reg = new Button { Text = "Register the trial…", AutoSize = true, MinimumSize = new Size(120, 0) };
                reg.Click += (s, e) => { string u = RegisterUrl; try { Process.Start(u); MainForm.Log("licence: the registration form opened"); } catch (Exception x) { MessageBox.Show(f, "The web page could not be opened (" + x.Message + "). Its address:\n\n" + u, "MeltaVik - licence", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                buttons.Controls.Add(reg);
            }
            // The remove button appears only when the current licence was read from UserFile,
            // because Remove deletes nothing else. A licence shown from the machine-wide file
            // cannot be removed here.
            if (i.Ok && File.Exists(UserFile) && string.Equals(i.File, UserFile, StringComparison.OrdinalIgnoreCase)) {
                var remove = new Button { Text = "Remove the licence", AutoSize = true, MinimumSize = new Size(110, 0) };
                // Removal happens only after the user confirms with OK. The licensee named is the
                // one captured when the dialog was built.
                remove.Click += (s, e) => { if (MessageBox.Show(f, "Remove the licence of " + i.Licensee + " from this user's Windows account? MeltaVik then runs as a trial version. Keep the licence file to load it again.", "MeltaVik - licence", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return; Remove(); if (changed != null) changed(); f.Close(); };
                buttons.Controls.Add(remove);
            }
            body.Controls.Add(buttons);
            f.Controls.Add(body);
            // The close button is both accept and cancel, so Enter and Esc both close the dialog
            // with DialogResult.Cancel.
            f.AcceptButton = close; f.CancelButton = close;
            f.Shown += (s, e) => close.Focus();
            return f;
        }
    }
}
