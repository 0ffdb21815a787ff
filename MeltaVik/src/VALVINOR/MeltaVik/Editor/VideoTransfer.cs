/*
 * Turns text messages from the front end into calls on one VideoWriter and returns a TAB-separated
 * answer for each. A video runs begin, then frames, then end or abort. Begin drops any writer
 * still open, and any exception drops the writer and answers fail, so later frames are refused
 * until a new begin. path holds the file of the current or latest begun video, and last holds the
 * file of the last finished one, which is the only file open and reveal accept.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace VALVINOR.MeltaVik.Editor {

    /// <summary>
    /// The editor-side bridge between the editor's front end and <see cref="VideoWriter"/>.
    ///
    /// The messages the front end posts (kind, then TAB-separated data):
    ///     begin     - name TAB width TAB height TAB fps TAB bit rate [TAB quiet]: picks the file (a save dialog unless quiet) and starts the writer
    ///     frame     - number TAB base64(png): one picture, acknowledged with "ack" and the number
    ///     end       - the video is finished and the front end is told where it is
    ///     abort     - the video is broken off; a half-written file is removed
    ///     open      - the video that was just written is opened by its own player
    ///     reveal    - the video that was just written is shown in Explorer, selected
    /// </summary>
    public sealed class VideoTransfer : IDisposable {
        /// <summary>
        /// The writer of the video in progress, null between videos.
        /// </summary>
        private VideoWriter w;
        private string path;
        /// <summary>
        /// Set only by a successful end; open and reveal compare their data against it.
        /// </summary>
        private string last;

        /// <summary><c>name.mp4</c> when the chosen file is not there yet, <c>name (2).mp4</c> and so on when it is.</summary>
        private static string FreeName(string p) {
            // An unused path comes back as it is; otherwise numbering starts at 2, so with run.mp4
            // and run (2).mp4 present the answer is run (3).mp4.
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p), stem = Path.GetFileNameWithoutExtension(p), ext = Path.GetExtension(p);
            for (int i = 2; ; i++) {
                string candidate = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
        }

        /// <summary>A message from the front end; the returned text is delivered to the page as the message's answer.</summary>
        public string Handle(IWin32Window owner, string payload, string initialDir, Action<string> log) {
            string body = payload ?? "";
            int tab = body.IndexOf('\t');
            // The kind is the text before the first TAB; with no TAB the whole payload is the kind
            // and data is empty, and a null payload ends in the unknown-message answer.
            string kind = tab < 0 ? body : body.Substring(0, tab);
            string data = tab < 0 ? "" : body.Substring(tab + 1);
            // Open and reveal are handled outside the writer's try, so a failure there leaves any
            // video in progress untouched.
            if (kind == "open" || kind == "reveal") {
                try {
                    // The request must name exactly the last finished video, compared without
                    // regard to case, and that file must still exist.
                    if (string.IsNullOrEmpty(last) || !string.Equals(data.Trim(), last, StringComparison.OrdinalIgnoreCase) || !File.Exists(last))
                        return "fail\tthe video file is not there any more";
                    if (kind == "open") Process.Start(last);
                    else Process.Start("explorer.exe", "/select,\"" + last + "\"");
                    return "shown\t" + last;
                } catch (Exception ex) { log("video not opened: " + ex.Message); return "fail\t" + ex.Message; }
            }
            try {
                if (kind == "begin") {
                    // A begin while a video is open drops the old writer without finalizing it.
                    Dispose();
                    string[] param = data.Split('\t');
                    if (param.Length < 5) return "fail\tbegin needs name, width, height, fps and bit rate";
                    string name = ViewerExport.SafeName(param[0].Trim());
                    if (!name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) name += ".mp4";
                    // Quiet holds only when a sixth field is exactly quiet after trimming.
                    bool quiet = param.Length > 5 && param[5].Trim() == "quiet";
                    // A report folder set in the environment takes the video, where the simulation's other results go.
                    string reportDir = Environment.GetEnvironmentVariable("MELTAVIK_REPORT_DIR");
                    if (!string.IsNullOrEmpty(reportDir)) {
                        // The report folder is created when missing, and a non-quiet video there
                        // replaces a file of the same name, since VideoWriter deletes it.
                        Directory.CreateDirectory(reportDir);
                        path = Path.Combine(reportDir, name);
                        if (quiet) path = FreeName(path);                    // a quiet video never overwrites another - it gets its own number
                    } else if (quiet) {
                        // A quiet video without a report folder is written next to the model, so
                        // the model's folder must already exist.
                        if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir)) return "fail\tthe model has no folder yet: save the model first";
                        path = FreeName(Path.Combine(initialDir, name));
                    } else using (var dlg = new SaveFileDialog()) {
                        dlg.FileName = name; dlg.Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*";
                        if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir;
                        // Closing the dialog without OK answers cancel and starts no writer.
                        if (dlg.ShowDialog(owner) != DialogResult.OK) return "cancel";
                        path = dlg.FileName;
                    }
                    var inv = CultureInfo.InvariantCulture;
                    // Numbers are parsed with the invariant culture; a malformed one throws and
                    // ends in the fail answer below.
                    w = new VideoWriter(path, int.Parse(param[1], inv), int.Parse(param[2], inv), int.Parse(param[3], inv), int.Parse(param[4], inv));
                    log("video: writing " + path + (w.HardwareUsed ? " (the graphics card's H.264 encoder)" : " (Windows' H.264 encoder in software)"));
                    // The answer carries the chosen path and which encoder opened.
                    return "ready\t" + path + "\t" + (w.HardwareUsed ? "hardware" : "software");
                }
                if (kind == "frame") {
                    if (w == null) return "fail\tno video begun";
                    int tab2 = data.IndexOf('\t');
                    // The frame number is only echoed back in the ack; without a TAB the whole
                    // data is taken as the picture and the ack carries no number.
                    string number = tab2 < 0 ? "" : data.Substring(0, tab2);
                    string b64 = tab2 < 0 ? data : data.Substring(tab2 + 1);
                    int comma = b64.IndexOf(',');
                    // A data URL prefix is cut at its first comma, so data:image/png;base64,AAAA
                    // leaves AAAA.
                    if (b64.StartsWith("data:") && comma > 0) b64 = b64.Substring(comma + 1);
                    w.AddFrame(Convert.FromBase64String(b64));
                    return "ack\t" + number;
                }
                if (kind == "end") {
                    if (w == null) return "fail\tno video begun";
                    // Read before Finish, which disposes the writer.
                    int frames = w.Frames;
                    // last moves to this path only after Finish returned, so open and reveal are
                    // never pointed at an unfinished file.
                    w.Finish(); w = null; last = path;
                    // The size is shown in units of 1048576 bytes with one decimal, so 5242880
                    // bytes prints 5.0.
                    log("video: " + path + " (" + frames + " frames, " + (new FileInfo(path).Length / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB)");
                    return "done\t" + path + "\t" + frames;
                }
                if (kind == "abort") {
                    // A path that is already the last finished video belongs to no video in progress.
                    bool current = w != null || !string.Equals(path, last, StringComparison.Ordinal);
                    Dispose();
                    // Errors while deleting are ignored, so abort answers cancel whether or not
                    // the file could be removed.
                    try { if (current && path != null && File.Exists(path)) File.Delete(path); } catch (Exception) { }
                    return "cancel";
                }
                return "fail\tunknown video message " + kind;
            } catch (Exception ex) {
                // Any failure closes the writer, so after a fail the front end has to begin again.
                Dispose();
                log("video not written: " + ex.Message);
                return "fail\t" + ex.Message;
            }
        }

        /// <summary>
        /// Releases the writer without finalizing and swallows its errors, so it can run at the
        /// start of begin and after any failure.
        /// </summary>
        public void Dispose() {
            if (w != null) {
                try { w.Dispose(); } catch (Exception) { }
                w = null;
            }
        }
    }
}
