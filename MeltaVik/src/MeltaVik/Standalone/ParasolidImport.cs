/*
 * Decides whether a Parasolid text file can be read, then converts it to a GLB by starting this
 * same program again as a child process (--xt2glb), which calls the native converter and streams
 * tab-separated lines back over standard output. ConvertAsync chooses the detail level from its
 * argument, the environment variable, the stored Setting or the file size, and runs the child into
 * a temporary file. It parses the child's P, W, E and R lines into progress messages and a Result.
 * Tidy then rewrites the GLB's JSON chunk (folded root chain, named root, finished materials), and
 * Describe turns the counts and warnings into user-facing text.
 */
using System.Linq;

namespace MeltaVik.Standalone;

internal static class ParasolidImport
{
    public const string Library = "cadconvert_native.dll";

    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void cadconvert_default_options(ref Options options);

    // Progress: per step the stage (1 read, 2 part, 3 write), how far, how big the whole is, and the name of the part
    // the reader is on (empty outside a part).
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int cadconvert_convert_many(byte[] input, nint[] outputs, nuint count, ref Options options, ProgressFn progress, nint user, out Summary summary, out nint message);

    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void cadconvert_string_free(nint text);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate int ProgressFn(nint user, int stage, ulong done, ulong total, nint detail);

    private struct Options { public double SagMm, AngleDeg; public int Target, UseParasolidTwin; }

    private struct Summary { public ulong Bytes, Bodies, Faces, FacesMeshed, Triangles; }

    /// <summary>
    /// GetExtension can throw on a path with invalid characters; such a path, and null, yield an
    /// empty extension, so every Is test is false for it.
    /// </summary>
    private static string Ext(string f) { try { return System.IO.Path.GetExtension(f ?? "").ToLowerInvariant(); } catch (System.Exception) { return ""; } }

    public static bool Is(string f) => Ext(f) is ".x_t" or ".xmt_txt";
    public static bool IsBinary(string f) => Ext(f) is ".x_b" or ".xmt_bin";
    public static bool IsAny(string f) => Is(f) || IsBinary(f);
    public const string Filter = "*.x_t;*.xmt_txt";

    public static string LibraryPath => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Library);
    public static bool Available => System.IO.File.Exists(LibraryPath);

    // The stored detail level. The environment variable MELTAVIK_XT_DETAIL, when set, wins over this.
    // Any stored value that is not one of the three levels is treated as auto: the level then follows the file size (DetailFor below).
    public static string Setting = "auto";
    /// <summary>
    /// Only "auto" is not a level: IsDetail rejects it, so DetailFor and ConvertAsync treat it like
    /// any other unknown value, as size-based.
    /// </summary>
    public static readonly string[] Details = { "auto", "fine", "normal", "coarse" };

    public static bool IsDetail(string s) => s is "fine" or "normal" or "coarse";

    /// <summary>
    /// Any string other than coarse or normal, including "auto" and null, maps to the fine angle of
    /// 8 degrees.
    /// </summary>
    public static double AngleOf(string mesh) => mesh == "coarse" ? 20 : mesh == "normal" ? 12 : 8;

    // On auto, a file above AutoNormalMb is read at normal detail and one above AutoCoarseMb at coarse detail.
    public const double AutoNormalMb = 100;
    public const double AutoCoarseMb = 200;

    /// <summary>
    /// Worked cases: a setting of " Fine " gives "fine" at any size; "auto" with 150 MB gives
    /// "normal", with 250 MB gives "coarse". A file of exactly 100 MB stays "fine", because both
    /// tests are strict greater-than.
    /// </summary>
    public static string DetailFor(string setting, double fileMb)
    {
        var s = (setting ?? "").Trim().ToLowerInvariant();
        return IsDetail(s) ? s : (fileMb > AutoCoarseMb ? "coarse" : fileMb > AutoNormalMb ? "normal" : "fine");
    }

    // The reason a file is no good to this build, or null if it may be read.
    public static string Refusal(string file)
    {
        var name = System.IO.Path.GetFileName(file);
        // The binary-extension test comes before the existence test, so a missing .x_b file still
        // gets the binary message.
        if (IsBinary(file))
            return name + " is a binary Parasolid file. MeltaVik reads Parasolid as text: export it from the CAD program as Parasolid text (.x_t), or as STEP.";
        if (!System.IO.File.Exists(file)) return "There is no file " + file + ".";
        // Only the first 4096 bytes are examined; Head returns an empty string for a file that
        // cannot be opened, so such a file fails the PARASOLID test below.
        var head = Head(file);
        if (head.IndexOf("PARASOLID", System.StringComparison.Ordinal) < 0)
            return name + " is not a Parasolid file (its header does not say PARASOLID).";
        if (System.Text.RegularExpressions.Regex.IsMatch(head, @"FORMAT\s*=\s*binary", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return name + " holds binary Parasolid data. MeltaVik reads Parasolid as text: export it from the CAD program as Parasolid text (.x_t), or as STEP.";
        // The library check is last, so a bad or missing file is reported even on a build without
        // the reader.
        return Available ? (string)null : "This build of MeltaVik has no Parasolid reader (" + (Library ?? "") + " is not next to the program).";
    }

    private static string Head(string file)
    {
        try
        {
            // FileShare.ReadWrite lets the header be read while another program still has the file
            // open for writing.
            using var s = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            var buf = new byte[4096]; int n = s.Read(buf, 0, buf.Length);
            // Code page 28591 maps each byte to one character, so any byte sequence decodes
            // without failing.
            return System.Text.Encoding.GetEncoding(28591).GetString(buf, 0, n); // the text is old-style: ASCII with the odd latin byte
        }
        catch (System.Exception) { return ""; }
    }

    // The name the header gives the program that wrote the file ("unknown" counts as none). Empty for a file without one.
    public static string SystemOf(string file)
    {
        // For a header holding "APPL=SolidWorks;" the group is "SolidWorks", and UpOf then gives
        // "y". A value with no terminating semicolon on its line does not match.
        var m = System.Text.RegularExpressions.Regex.Match(Head(file), @"APPL\s*=\s*([^;\r\n]*);");
        var appl = m.Success ? m.Groups[1].Value.Trim() : "";
        return appl == "unknown" ? "" : appl;
    }

    // Z or Y up, from the program that wrote the file.
    public static string UpOf(string system) =>
        System.Text.RegularExpressions.Regex.IsMatch(system ?? "", @"inventor|solidworks|solid works|fusion|spaceclaim|alibre|ironcad", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
        ? "y" : "z";

    /// <summary>
    /// The extra zero byte added by the resize is the terminator the native side reads the string
    /// up to.
    /// </summary>
    private static byte[] Utf8Z(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s ?? ""); System.Array.Resize(ref b, b.Length + 1); return b; }
    private static string FromUtf8(nint p)
    {
        if (p == System.IntPtr.Zero) return "";
        // Scans byte by byte for the terminating zero, so the text's length is found without any
        // length from the native side.
        int n = 0; while (System.Runtime.InteropServices.Marshal.ReadByte(p, n) != 0) n++;
        var b = new byte[n]; System.Runtime.InteropServices.Marshal.Copy(p, b, 0, n);
        return System.Text.Encoding.UTF8.GetString(b);
    }

    /// <summary>
    /// Tabs and line breaks are the field and record separators of the child's protocol, so every
    /// text field passes through here before it is written.
    /// </summary>
    private static string OneLine(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    // The helper child: convert one file and stream progress, warnings and the result back, one tab-separated line
    // each - see the parent below for the protocol. Returns the exit code.
    public static int Child(string input, string output, double angle)
    {
        var outStream = System.Console.OpenStandardOutput();
        // Each line is written as raw UTF-8 and flushed at once, so the parent's ReadLine sees
        // progress while the conversion is still running.
        System.Action<string> line = t => { var b = System.Text.Encoding.UTF8.GetBytes(t + "\n"); outStream.Write(b, 0, b.Length); outStream.Flush(); };
        nint outPtr = System.IntPtr.Zero;
        try
        {
            // The reader at the angle the parent asked for.
            Options opt = default;
            cadconvert_default_options(ref opt);
            opt.Target = 0; // glb
            opt.UseParasolidTwin = 0;
            // A non-positive angle, or one within 1e-6 of 8, leaves the angle the default options
            // set; only the normal and coarse angles overwrite it.
            if (angle > 0 && System.Math.Abs(angle - 8.0) > 1e-6) opt.AngleDeg = angle;
            // The callback catches everything, so a failed write to standard output never escapes
            // into the native call; it always returns 0.
            ProgressFn prog = (user, stage, done, total, detail) =>
            {
                try { line("P\t" + stage + "\t" + done + "\t" + total + "\t" + OneLine(FromUtf8(detail))); } catch (System.Exception) {}
                return 0;
            };
            // The output path goes into unmanaged memory because the native call takes an array of
            // pointers, one per output; here the array holds one pointer and the count is 1.
            var outB = Utf8Z(output);
            outPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(outB.Length);
            System.Runtime.InteropServices.Marshal.Copy(outB, 0, outPtr, outB.Length);
            int rc = cadconvert_convert_many(Utf8Z(input), new[] { outPtr }, (System.UIntPtr)1, ref opt, prog, System.IntPtr.Zero, out var sum, out var msg);
            // Keeps the progress delegate reachable until the native call has returned, so the
            // garbage collector cannot reclaim it while native code may still call it.
            System.GC.KeepAlive(prog);
            // The message is copied into a managed string before being handed back to the
            // library's own free function; a null message gives an empty string.
            var text = FromUtf8(msg); if (msg != System.IntPtr.Zero) cadconvert_string_free(msg);
            // On failure the message becomes the error text; an empty message falls back to the
            // return code. Exit code 3 marks failure.
            if (rc != 0) { line("E\t" + OneLine(text.Length > 0 ? text : "the reader failed (code " + rc + ")")); return 3; }
            // On success the same message carries the warnings, one per line; blank lines are
            // skipped.
            foreach (var w in text.Split('\n'))
                if (w.Trim().Length > 0) line("W\t" + OneLine(w));
            // The R line is always the last line written on success; its field order (bodies,
            // faces, meshed faces, triangles) is the order the parent parses.
            line("R\t" + sum.Bodies + "\t" + sum.Faces + "\t" + sum.FacesMeshed + "\t" + sum.Triangles);
            return 0;
        }
        catch (System.Exception ex)
        {
            try { line("E\t" + OneLine(ex.Message)); } catch (System.Exception) {}
            return 3;
        }
        finally
        {
            // Runs on every path, so the unmanaged copy of the output path is freed after success,
            // reader failure and exceptions alike.
            if (outPtr != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>
    /// Filled in by ConvertAsync and returned in every case; Error is set whenever Ok is false.
    /// Note, Warning and Detail are set by Describe only on success.
    /// </summary>
    public sealed class Result
    {
        public bool Ok, Cancelled;
        public string Error;
        public long Bodies, Faces, FacesMeshed, Triangles;
        public int Parts;
        public double Seconds;
        public string Note, Warning, Detail;
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public string Cad = "";       // the program the header names
        public string Up = "z";      // Z or Y up - from who wrote the file
        public string Mesh = "fine"; // the detail level the file was read at (fine unless the setting or size says otherwise)
        public bool MeshAuto;       // the level was chosen by the file size, not by the setting
        public double FileMb;       // the size the level decision was made on
    }

    // Runs the converter in a child process of this program (--xt2glb). The child prints progress, warnings and the
    // result, one tab-separated line each (P/W/R/E).
    public static System.Threading.Tasks.Task<Result> ConvertAsync(string xt, string glb, System.Action<string> progress, System.Threading.CancellationToken cancel, string detail = null)
        => System.Threading.Tasks.Task.Run(() =>
        {
            var r = new Result();
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            // The child writes beside the final GLB under a ".reading.glb" name; the finally block
            // always deletes it, so only Tidy's output is left behind.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(glb), System.IO.Path.GetFileNameWithoutExtension(glb) + ".reading.glb");
            // Exceptions from the caller's progress handler are swallowed so they cannot end the
            // conversion.
            System.Action<string> say = s => { try { progress?.Invoke(s); } catch (System.Exception) {} };
            try
            {
                // A refused file returns at once with the reason as the error, before any process
                // is started.
                if (Refusal(xt) is { } why) { r.Error = why; return r; }
                // The level asked for here (or the variable) wins over the stored setting.
                r.Cad = SystemOf(xt);
                r.Up = UpOf(r.Cad);
                // Precedence: a valid level passed in, else the environment variable, else the
                // stored Setting. An env value of "auto" or any unknown word falls through to the
                // size rule in DetailFor.
                var want = IsDetail(detail) ? detail : System.Environment.GetEnvironmentVariable("MELTAVIK_XT_DETAIL");
                if (string.IsNullOrEmpty(want)) want = Setting;
                // If the size cannot be read, FileMb stays 0, which on auto always picks fine.
                try { r.FileMb = new System.IO.FileInfo(xt).Length / 1048576.0; } catch (System.Exception) { }
                r.Mesh = DetailFor(want, r.FileMb);
                // MeshAuto is true exactly when the chosen string is not one of the three levels,
                // i.e. when DetailFor used the size.
                r.MeshAuto = !IsDetail((want ?? "").Trim().ToLowerInvariant());
                var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
                string err = null; bool gotResult = false;
                // Paths are quoted so spaces survive, and the angle is written with the invariant
                // culture so its decimal separator does not depend on the user's locale.
                var psi = new System.Diagnostics.ProcessStartInfo(exe, "--xt2glb \"" + xt + "\" \"" + tmp + "\" " + AngleOf(r.Mesh).ToString(System.Globalization.CultureInfo.InvariantCulture))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
                say("reading the file");
                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    // Standard error is read and dropped.
                    proc.ErrorDataReceived += (s, e) => { };
                    // Standard error is drained asynchronously; without a reader a chatty child
                    // could fill the pipe and block, stalling standard output as well.
                    proc.BeginErrorReadLine();
                    // Cancelling kills the child; its standard output then closes, ReadLine
                    // returns null and the loop ends normally.
                    using (cancel.Register(() => { try { if (!proc.HasExited) proc.Kill(); } catch (System.Exception) { } }))
                    {
                        string ln;
                        while ((ln = proc.StandardOutput.ReadLine()) != null)
                        {
                            // Lines with an unknown tag or too few fields are ignored rather than
                            // treated as errors.
                            var f = ln.Split('\t');
                            if (f[0] == "P" && f.Length >= 5)
                            {
                                // stage 1: reading the file; 2: one part (done of total, by the reader's own
                                // counter); 3: writing the GLB.
                                if (f[1] == "1") say("reading the file");
                                else if (f[1] == "2" && f[4].Length > 0) say("part " + (long.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture) + 1) + " of " + f[3] + ": " + f[4]);
                                else if (f[1] == "3") say("writing the GLB");
                            }
                            else if (f[0] == "W" && f.Length >= 2) r.Warnings.Add(f[1]);
                            else if (f[0] == "E" && f.Length >= 2) err = f[1];
                            else if (f[0] == "R" && f.Length >= 5)
                            {
                                r.Bodies = long.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
                                r.Faces = long.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
                                r.FacesMeshed = long.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture);
                                r.Triangles = long.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture);
                                gotResult = true;
                            }
                        }
                        // Waiting after the stream closes makes ExitCode valid for the message
                        // below.
                        proc.WaitForExit();
                    }
                    // Cancellation is checked before the result, so a killed child reports
                    // "cancelled" rather than a missing result.
                    if (cancel.IsCancellationRequested) { r.Cancelled = true; r.Error = "cancelled"; return r; }
                    // Without an R line the result is the child's E text, or else a message with
                    // the exit code.
                    if (!gotResult) { r.Error = err ?? "the Parasolid reader stopped without a result (exit code " + proc.ExitCode + ")"; return r; }
                }
                // A file that gave no bodies left nothing to draw.
                if (r.Bodies == 0 || !System.IO.File.Exists(tmp)) { r.Error = "the file holds no solid that could be read"; return r; }
                say("making the GLB");
                // Fold the root chain, name the root and finish the materials.
                r.Parts = Tidy(tmp, glb, System.IO.Path.GetFileNameWithoutExtension(xt), r.Up);
                r.Ok = true;
            }
            catch (System.Exception ex) { r.Error = ex.Message; }
            finally
            {
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch (System.Exception) {}
                // Seconds is set before Describe runs, so the status line includes the time spent
                // in Tidy.
                r.Seconds = t0.Elapsed.TotalSeconds;
                if (r.Ok) Describe(r, System.IO.Path.GetFileName(xt), System.IO.Path.GetFileName(glb));
            }
            return r;
        });

    // The status line, the warning about what was left out of the model, and the reader's other notes.
    private static void Describe(Result r, string xt, string glb)
    {
        // en-US gives comma thousands separators for the N0 counts regardless of the user's
        // locale.
        var c = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        r.Note = "Parasolid import: " + xt + " -> " + glb + " (" + r.Bodies.ToString("N0", c) + " bodies in " + r.Parts.ToString("N0", c)
            + " places, " + r.Triangles.ToString("N0", c) + " triangles; " + r.Seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s"
            + (r.Cad.Length > 0 ? "; written by " + r.Cad : "") + ", " + r.Up.ToUpperInvariant() + " up"
            + (r.Up == "y" ? ""
               : ": turn it in Placement if it lies on its side") + ")";
        // Example: an auto-chosen coarse read of a 250 MB file adds "Read at coarse detail by
        // itself (a file of 250 MB: a third of the triangles ...".
        if (r.Mesh != "fine")
            r.Note += ". Read at " + r.Mesh + " detail"
                + (r.MeshAuto ? " by itself (a file of " + r.FileMb.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " MB: " + (r.Mesh == "coarse" ? "a third" : "about half") + " of the triangles and less memory"
                    + (r.Mesh == "coarse" ? "; round parts show flats close up" : "") + ")" : "")
                + " - Tools > Parasolid detail > Fine reads it as round as the CAD shows it";
        var bad = new System.Collections.Generic.List<string>();
        // Faces the reader found but could not mesh; zero or fewer adds no warning about holes.
        long dropped = r.Faces - r.FacesMeshed;
        if (dropped > 0)
        {
            // Part names come from warnings shaped like "Bracket face 12: ...", which give
            // "Bracket"; duplicates are removed and at most four are named.
            var which = System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(r.Warnings, x => System.Text.RegularExpressions.Regex.Match(x, @"^\s*(.+?) face \d+:")), m => m.Success),
                m => m.Groups[1].Value.Trim())).ToList();
            bad.Add(dropped.ToString("N0", c) + " of " + r.Faces.ToString("N0", c) + " faces could not be drawn" + (which.Count > 0 ? " (in " + string.Join(", ", which.Take(4)) + (which.Count > 4 ? " ..." : "") + ")" : "") + ": those parts may show holes");
        }
        var rest = new System.Collections.Generic.List<string>();
        int unused = 0, dup = 0;
        foreach (var x in r.Warnings)
        {
            // Per-face messages and the meshing summary are skipped here because the dropped-face
            // count above already covers them.
            if (System.Text.RegularExpressions.Regex.IsMatch(x, @" face \d+: ") || System.Text.RegularExpressions.Regex.IsMatch(x, @"faces could not be meshed")) continue; // counted above
            // the "(n times)" suffix the reader appends to a repeated message is counted, not shown one line per occurrence
            var m = System.Text.RegularExpressions.Regex.Match(x, @"\((\d+) times\)\s*$");
            // A message ending in "(37 times)" adds 37 to its counter; one without the suffix
            // counts once.
            int times = m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
            // The text after the first colon is kept as the explanation of where reading stopped.
            if (x.Contains("could not be read to its end") || x.Contains("read only in part"))
                bad.Add("the file was read only in part (" + x.Substring(x.IndexOf(':') + 1).Trim() + ")");
            else if (x.Contains("is not in the scene"))     unused += times;
            else if (x.Contains("placed more than once"))   dup += times;
            else rest.Add(x.Trim());
        }
        if (unused > 0) bad.Add(unused.ToString("N0", c) + " bodies have no faces that could be read and are left out");
        if (dup > 0)    bad.Add(dup.ToString("N0", c) + " sub-assemblies are used more than once: only the first place of each is in the model");
        // Warning stays null when nothing was left out, and Detail when the reader had no other
        // notes; Detail lists at most ten notes but gives the full count.
        r.Warning = bad.Count == 0 ? null : "Parasolid import of " + xt + ": " + string.Join("; ", bad) + ". The reader is young - compare the model with the CAD.";
        r.Detail = rest.Count == 0 ? null : "Parasolid import of " + xt + ", the reader's notes (" + rest.Count + "): " + string.Join("; ", rest.Take(10)) + (rest.Count > 10 ? " ..." : "");
    }

    // Folds the converter's root chain into one root and puts a name on the root. Returns the number of
    // parts (nodes carrying a mesh) the file has. Throws on a file that is not a GLB.
    public static int Tidy(string from, string to, string rootName, string up)
    {
        // In the GLB layout the first 20 bytes are the magic word, version, total length, then the
        // first chunk's length and type; the first chunk must be the JSON one.
        const uint Glb = 0x46546C67, Json = 0x4E4F534A;
        var head = new byte[20];
        using (var s = new System.IO.FileStream(from, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
            if (s.Read(head, 0, 20) != 20 || System.BitConverter.ToUInt32(head, 0) != Glb || System.BitConverter.ToUInt32(head, 16) != Json) throw new System.IO.IOException("the reader wrote no GLB");
            var len = (int)System.BitConverter.ToUInt32(head, 12);
            // After this read the stream stands at the start of the binary chunk, which is copied
            // later byte for byte.
            var world = new byte[len]; if (s.Read(world, 0, len) != len) throw new System.IO.IOException("the reader's GLB is cut short");
            var doc = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(world));
            var parts = TidyJson(doc, rootName, up);
            var body = System.Text.Encoding.UTF8.GetBytes(doc.ToString(Newtonsoft.Json.Formatting.None));
            // The GLB layout requires the JSON chunk to be a multiple of 4 bytes, padded with
            // spaces: a 1001-byte body gets 3 spaces.
            int pad = (4 - body.Length % 4) % 4;
            long glbBytes = s.Length - s.Position;
            // Writing to a ".tmp" file first means the existing target is replaced only after the
            // new file has been fully written.
            var tmpOut = to + ".tmp";
            using (var o = new System.IO.FileStream(tmpOut, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                // The magic and version are copied from the input; the total length is recomputed
                // as the 20-byte header plus the padded JSON plus everything after the old JSON
                // chunk.
                o.Write(head, 0, 8); o.Write(System.BitConverter.GetBytes((uint)(20 + body.Length + pad + glbBytes)), 0, 4);
                o.Write(System.BitConverter.GetBytes((uint)(body.Length + pad)), 0, 4); o.Write(head, 16, 4);
                o.Write(body, 0, body.Length); for (int i = 0; i < pad; i++) o.WriteByte(0x20);
                s.CopyTo(o, 1 << 20);
            }
            if (System.IO.File.Exists(to)) System.IO.File.Delete(to);
            System.IO.File.Move(tmpOut, to);
            return parts;
        }
    }

    // sRGB to linear.
    private static double Lin(double c) => c <= 0.04045 ? c / 12.92 : System.Math.Pow((c + 0.055) / 1.055, 2.4);

    /// <summary>
    /// A node is plain when it carries no mesh, transform, camera or skin, so merging it into its
    /// parent changes neither placement nor content.
    /// </summary>
    private static bool Plain(Newtonsoft.Json.Linq.JObject n) =>
        n["mesh"] == null && n["matrix"] == null && n["translation"] == null && n["rotation"] == null && n["scale"] == null && n["camera"] == null && n["skin"] == null;

    private static int TidyJson(Newtonsoft.Json.Linq.JObject j, string rootName, string up)
    {
        var nodes = j["nodes"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
        var scenes = j["scenes"] as Newtonsoft.Json.Linq.JArray;
        // Uses the scene named by "scene", or the first scene; top is null when the file has no
        // scenes.
        Newtonsoft.Json.Linq.JArray top = scenes != null && scenes.Count > 0 ? scenes[(int?)j["scene"] ?? 0]["nodes"] as Newtonsoft.Json.Linq.JArray : null;
        // 1. On a Y-up file, a single root's matrix is replaced by its scale alone.
        if (top != null && top.Count == 1)
        {
            var only = (Newtonsoft.Json.Linq.JObject)nodes[(int)top[0]];
            if (only["matrix"] is Newtonsoft.Json.Linq.JArray m && m.Count == 16 && up == "y")
            {
                // The length of the matrix's first column is the root's scale: a first column of
                // (0, 0, 2.5) gives s = 2.5, and the rotation is dropped.
                double s = System.Math.Sqrt((double)m[0] * (double)m[0] + (double)m[1] * (double)m[1] + (double)m[2] * (double)m[2]); // root scale, kept as it was
                only["matrix"] = new Newtonsoft.Json.Linq.JArray(s, 0d, 0d, 0d,  0d, s, 0d, 0d,  0d, 0d, s, 0d,  0d, 0d, 0d, 1d);
            }
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            var n = (Newtonsoft.Json.Linq.JObject)nodes[i];
            // Each pass lifts one plain only-child's children into the node, so a chain of up to
            // eight such links collapses into one node.
            for (int guard = 0; guard < 8; guard++)
            {
                var kids = n["children"] as Newtonsoft.Json.Linq.JArray;
                // Folding stops at a node that has a mesh or does not have exactly one child.
                if (n["mesh"] != null || kids == null || kids.Count != 1) break;
                var c = (Newtonsoft.Json.Linq.JObject)nodes[(int)kids[0]];
                if (!Plain(c)) break;
                var nm = (string)c["name"] ?? "";
                // A named child gives its name to the node; an "assembly-N" one (what the converter writes) tells nothing.
                if (nm.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(nm, @"^assembly-\d+$")) n["name"] = nm;
                if (c["children"] != null) n["children"] = c["children"].DeepClone(); else n.Remove("children");
                // The absorbed child loses its children, so once it is no longer listed it is not
                // reached in step 2 and is dropped.
                c.Remove("children");
            }
        }
        if (top != null && top.Count == 1)
        {
            // The root takes the source file's name where the reader left it empty or generic.
            var root = (Newtonsoft.Json.Linq.JObject)nodes[(int)top[0]];
            var nm = (string)root["name"] ?? "";
            // Only an empty name, "scene" or "assembly-N" is replaced; a real part name the
            // folding brought up is kept.
            if (nm.Length == 0 || nm == "scene" || System.Text.RegularExpressions.Regex.IsMatch(nm, @"^assembly-\d+$")) root["name"] = rootName;
        }
        // 2. Only the nodes reachable from the scene are kept, in draw order, and every reference is renumbered.
        if (top != null)
        {
            var map = System.Linq.Enumerable.Repeat(-1, nodes.Count).ToArray();
            var keep = new System.Collections.Generic.List<int>();
            // The roots are pushed in reverse so the first root is popped first, giving a
            // depth-first pre-order that matches draw order.
            var stack = new System.Collections.Generic.Stack<int>(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Select(top, x => (int)x))); // in DRAW order
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                // Out-of-range indices are skipped, and a node reached a second time keeps its
                // first position, so each kept node appears once.
                if (i < 0 || i >= nodes.Count || map[i] >= 0) continue;
                // map records each old index's new position; nodes never reached keep -1.
                map[i] = keep.Count; keep.Add(i);
                if (nodes[i]["children"] is Newtonsoft.Json.Linq.JArray kids)
                    foreach (int k2 in System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Select(kids, x => (int)x)))
                        stack.Push(k2);
            }
            var rebuilt = new Newtonsoft.Json.Linq.JArray();
            foreach (var i in keep)
            {
                var n = (Newtonsoft.Json.Linq.JObject)nodes[i];
                if (n["children"] is Newtonsoft.Json.Linq.JArray kids)
                    n["children"] = new Newtonsoft.Json.Linq.JArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(kids, x => map[(int)x]), x => x >= 0))));
                rebuilt.Add(n);
            }
            j["nodes"] = rebuilt;
            nodes = rebuilt;
            // Every scene is renumbered, not just the one walked, with unreached roots removed the
            // same way.
            foreach (var s in scenes.OfType<Newtonsoft.Json.Linq.JObject>())
                if (s["nodes"] is Newtonsoft.Json.Linq.JArray kids) s["nodes"] = new Newtonsoft.Json.Linq.JArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(kids, x => map[(int)x]), x => x >= 0))));
        }
        // 3. A material whose name ends in a hex colour gets that colour, and every material the same metal and roughness.
        foreach (var m in (j["materials"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
        {
            // A material without the metallic-roughness block gets an empty one, so every material
            // receives the factors below.
            if (!(m["pbrMetallicRoughness"] is Newtonsoft.Json.Linq.JObject pbr)) { pbr = new Newtonsoft.Json.Linq.JObject(); m["pbrMetallicRoughness"] = pbr; }
            var nm = System.Text.RegularExpressions.Regex.Match((string)m["name"] ?? "", @"_([0-9A-Fa-f]{6})$");
            // A name ending "_FF8000" gives red 255 → 1.0, green 128 → about 0.216 linear and blue
            // 0 → 0, because glTF colour factors are linear.
            if (nm.Success) { int rgb = int.Parse(nm.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                var al = pbr["baseColorFactor"] as Newtonsoft.Json.Linq.JArray;
                // An existing four-entry colour keeps its alpha; otherwise alpha is 1.
                pbr["baseColorFactor"] = new Newtonsoft.Json.Linq.JArray(Lin((rgb >> 16 & 255) / 255.0), Lin((rgb >> 8 & 255) / 255.0), Lin((rgb & 255) / 255.0), al != null && al.Count == 4 ? (double)al[3] : 1.0); }
            pbr["metallicFactor"]  = 0.15;
            pbr["roughnessFactor"] = 0.6;
        }
        // Counted after step 2, so only meshes reachable from the scene count as parts.
        return nodes.OfType<Newtonsoft.Json.Linq.JObject>().Count(n => n["mesh"] != null);
    }
}
