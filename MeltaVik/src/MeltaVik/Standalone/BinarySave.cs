/*
 * Receives a file from the page as tab-separated messages and gives a reply string for each one.
 * "begin" picks the target path and opens "<path>.part"; each "chunk" decodes base64 and appends
 * it; "end" checks the byte count, replaces any existing target and renames the part file.
 * "abort", or any exception, closes and deletes the part file. Only one transfer is open at a
 * time, kept in fs, path and part.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using VALVINOR.MeltaVik.Editor;

namespace MeltaVik.Standalone
{
    // Saves a file the page sends over in small base64 messages ("begin", "chunk", "end", "abort").
    // The data is collected in a temporary ".part" file and only gets the asked-for name once it is
    // complete, so no half-saved file is left behind.
    public sealed class BinarySave : IDisposable
    {
        /// <summary>
        /// fs is non-null only between begin and end; part names the temporary file until it is
        /// renamed or deleted.
        /// </summary>
        FileStream fs;
        string path, part;

        // never replace a file that is already there: "name.ext" becomes "name (2).ext" and the like
        static string Free(string p)
        {
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p), b = Path.GetFileNameWithoutExtension(p), x = Path.GetExtension(p);
            // The count goes up until a name is free: with "clip.glb" and "clip (2).glb" present,
            // the result is "clip (3).glb".
            for (int i = 2; ; i++) { string q = Path.Combine(dir, b + " (" + i.ToString() + ")" + x); if (!File.Exists(q)) return q; }
        }

        /// <summary>
        /// Replies are "ready\tpath", "ack\tid", "done\tpath\tbytes", "cancel" or "fail\treason".
        /// Any exception aborts the transfer and becomes a fail reply.
        /// </summary>
        public string Handle(IWin32Window owner, string payload, string initialDir, Action<string> log)
        {
            string p = payload ?? "", type, arg;
            int tab = p.IndexOf('\t');
            type = tab < 0 ? p : p.Substring(0, tab);
            arg = tab < 0 ? "" : p.Substring(tab + 1);
            try
            {
                if (type == "begin")
                {
                    // A new begin discards any unfinished transfer and its part file.
                    Abort();
                    var bp = arg.Split('\t');
                    bool quiet = bp.Length > 1 && bp[1].Trim() == "quiet"; // automation: report folder or model folder
                    string raw = bp[0].Trim();
                    string fn = ViewerExport.SafeName(raw), ext = Path.GetExtension(fn).ToLowerInvariant();
                    // When this variable is set, files go to that folder with no dialog; an
                    // existing file there is replaced unless the save is quiet.
                    string reportDir = Environment.GetEnvironmentVariable("MELTAVIK_REPORT_DIR");
                    if (!string.IsNullOrEmpty(reportDir))
                    {
                        Directory.CreateDirectory(reportDir);
                        path = Path.Combine(reportDir, fn);
                        if (quiet) path = Free(path);
                    }
                    else if (quiet)
                    {
                        // automation gives only the file name: it goes to the model's own folder
                        if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir)) return "fail\tthe model has no folder yet: save the model first";
                        path = Free(Path.Combine(initialDir, fn)); // and never over one already there
                    }
                    else
                    {
                        using (var d = new SaveFileDialog())
                        {
                            d.FileName = fn;
                            d.Filter = ext == ".glb" ? "glTF binary with animation (*.glb)|*.glb|All files (*.*)|*.*" : "All files (*.*)|*.*";
                            if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
                            // Closing the dialog replies "cancel" without opening a part file.
                            if (d.ShowDialog(owner) != DialogResult.OK) return "cancel";
                            path = d.FileName;
                        }
                    }
                    part = path + ".part";
                    // FileMode.Create truncates a leftover part file of the same name.
                    fs = new FileStream(part, FileMode.Create, FileAccess.Write);
                    return "ready\t" + path;
                }
                if (type == "chunk")
                {
                    if (fs == null) return "fail\tno file begun";
                    // A chunk is "id\tbase64" or plain base64; the id is only echoed back in the
                    // ack. Invalid base64 throws, which aborts the transfer.
                    int t = arg.IndexOf('\t');
                    string id = t < 0 ? "" : arg.Substring(0, t);
                    byte[] bytes = Convert.FromBase64String(t < 0 ? arg : arg.Substring(t + 1));
                    fs.Write(bytes, 0, bytes.Length);
                    return "ack\t" + id;
                }
                if (type == "end")
                {
                    if (fs == null) return "fail\tno file begun";
                    long n, h = fs.Length;
                    fs.Dispose();
                    fs = null;
                    // The size check runs only when "end" carries a number: "end\t1000" after 900
                    // written bytes fails and deletes the part, while a bare "end" accepts any
                    // size.
                    if (long.TryParse(arg.Trim(), out n) && n != h)
                    {
                        Abort();
                        return "fail\tthe file came incomplete (" + h.ToString() + " of " + n.ToString() + " bytes)";
                    }
                    // File.Move does not overwrite, so an existing target is deleted first; a
                    // dialog choice or report-folder path can name an existing file.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(part, path);
                    // Cleared so a later Abort finds no part file to delete.
                    part = null;
                    log("saved " + path + " (" + (h / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB)");
                    return "done\t" + path + "\t" + h.ToString();
                }
                if (type == "abort")
                {
                    Abort();
                    return "cancel";
                }
                return "fail\tunknown message " + type;
            }
            catch (Exception e)
            {
                Abort();
                log("not saved: " + e.Message);
                return "fail\t" + e.Message;
            }
        }

        /// <summary>
        /// Does nothing when no transfer is open, so it can run before every begin and on any
        /// error.
        /// </summary>
        void Abort()
        {
            if (fs != null) { try { fs.Dispose(); } catch (Exception) { } fs = null; }
            if (part != null)
            {
                try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { }
                part = null;
            }
        }

        /// <summary>
        /// Disposing drops an unfinished transfer along with its part file.
        /// </summary>
        public void Dispose() { Abort(); }
    }
}
