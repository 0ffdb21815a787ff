/*
 * Turns a model request into a standalone program. Run parses the payload and picks a file name
 * from the lesson title. It asks where to save, or uses the MELTAVIK_REPORT_DIR folder, then has
 * ViewerExport write the model's files into a temporary folder, adds a player.json and zips that
 * folder. It then copies the player, writes the zip and an icon set made from the model's picture
 * into the copy's resources in a single update, copies the result to the destination and writes
 * the links' text beside it. The temporary folder is removed once work has begun, the only state
 * kept between calls is the last folder chosen, and results come back as tab-separated status
 * strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using VALVINOR.MeltaVik.Editor;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone
{
    // "Save as a program". From a working model: the viewer files ViewerExport writes,
    // zipped up and put inside a copy of the player, written where the user wants it.
    //
    // The zip goes into the copy's resources, together with an icon made square from
    // the model's picture.
    internal static class PlayerExport
    {
        static string lastFolder;     // where it was last saved in: offered first next time

        // ---------------------------------------------------------------------------
        // The icon. Windows asks the resource system for one of a set of sizes when it
        // draws a program, so the whole set used instead of one size scaled up or down.
        // Square, with the corners rounded a little, like a program's own icon; what
        // does not fit the square is cut off, the middle kept.
        static readonly int[] IconSizes = { 256, 48, 32, 24, 16 };

        /// <summary>
        /// Opens the file's resources for changes. With deleteExisting false the player's own
        /// resources stay, and only those written are replaced or added. The handle must be closed
        /// by EndUpdateResource, which Update always does.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr BeginUpdateResource(string file, bool deleteExisting);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool UpdateResource(IntPtr update, IntPtr type, string name,
                                          ushort language, byte[] data, uint size);

        /// <summary>
        /// The same Win32 call bound again, with both type and name given as integer ids in
        /// pointer-sized values, since the icon resources are numbered rather than named. Null data
        /// with size zero removes that resource.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "UpdateResourceW")]
        static extern bool UpdateResourceId(IntPtr update, IntPtr type, IntPtr name,
                                            ushort language, byte[] data, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool EndUpdateResource(IntPtr update, bool discard);

        /// <summary>
        /// Standard Win32 resource types: each icon image is its own RT_ICON entry, and one
        /// RT_GROUP_ICON entry lists them by id and size.
        /// </summary>
        const int RT_ICON = 3;
        const int RT_GROUP_ICON = 14;
        /// <summary>
        /// The id the icon group is written under; the group points at RT_ICON ids 1 to n.
        /// </summary>
        const int IconGroup = 32512;
        const int TemplateIcons = 6;     // the player's icons: one per size in the list, padded

        // Writes the program. Returns "ok" then the file and any notes, "cancel" (the file
        // dialog was left), or "fail" then the reason, tab-separated.
        // resolve is handed on to ViewerExport for the model's links.
        public static string Run(IWin32Window owner, string webRoot, string payload,
                                 Func<string, string> resolve, string picture, Action<string> log)
        {
            // A payload that does not parse ends the export before any dialog is shown.
            ViewerExport.Request request;
            try { request = ViewerExport.Parse(payload); }
            catch (Exception error) { return "fail\t" + error.Message; }

            // The player is expected in a player folder beside the running program; without it
            // nothing can be built.
            string player = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player", "MeltaVikPlayer.exe");
            if (!File.Exists(player))
                return "fail\tthe player is not installed with this program (" + player + ")";

            // The program is named for what it is: the lesson's title when there is one
            // ("Pick and place robot (9 ...)" names the file "Pick and place robot.exe"),
            // the model's name otherwise - and never less than three characters.
            string title = request.Name;
            try
            {
                // request.Text is read as XML and only its root's Title attribute counts; a blank
                // title leaves the model's name.
                XAttribute about = XDocument.Parse(request.Text).Root.Attribute("Title");
                if (about != null && about.Value.Trim().Length > 0) title = about.Value.Trim();
            }
            catch (Exception) { }     // unreadable: name the file for the model

            string stem = title;
            foreach (string cut in new[] { " (", " - ", ": " })
            {
                int at = stem.IndexOf(cut, StringComparison.Ordinal);
                if (at > 0) stem = stem.Substring(0, at);
            }
            // A stem under three characters after trimming, such as "AB (demo)" cut to "AB", falls
            // back to the model's name; SafeName is applied either way.
            string fileName = ViewerExport.SafeName(stem.Trim().Length >= 3 ? stem.Trim() : request.Name) + ".exe";

            // Where it goes: the folder in MELTAVIK_REPORT_DIR when it is set, without
            // asking; otherwise wherever the save dialog says.
            string destination;
            // With the variable set, the file is written without asking and an existing file is
            // overwritten, the remembered folder is left as it was, and Explorer is not opened at
            // the end.
            string folder = Environment.GetEnvironmentVariable("MELTAVIK_REPORT_DIR");
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
                destination = Path.Combine(folder, fileName);
            }
            else
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save " + title + " as a program";
                    dialog.FileName = fileName;
                    dialog.Filter = "Program (*.exe)|*.exe";
                    dialog.DefaultExt = "exe";
                    dialog.OverwritePrompt = true;
                    // The first save of a session starts in the user's documents folder; later
                    // ones start where the last was saved.
                    dialog.InitialDirectory = PlayerExport.lastFolder
                                              ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return "cancel";
                    destination = dialog.FileName;
                    PlayerExport.lastFolder = Path.GetDirectoryName(destination);
                }
            }

            // A fresh working folder for each export: the process id plus the clock's ticks keeps
            // two exports, or two running editors, from sharing one.
            string work = Path.Combine(Path.GetTempPath(),
                "MeltaVik-player-" + Process.GetCurrentProcess().Id + "-" + DateTime.Now.Ticks);
            List<string> notes = new List<string>();
            try
            {
                // Everything the model needs, as ViewerExport writes it, plus a player.json.
                string site = Path.Combine(work, "site");
                // ViewerExport fills site and adds its notes; the viewer page and README it writes
                // are then removed, so they do not go into the zip.
                ViewerExport.Export(webRoot, site, request, resolve, notes);
                File.Delete(Path.Combine(site, "viewer.html"));
                File.Delete(Path.Combine(site, "README.txt"));

                string version = Application.ProductVersion;
                JArray comm = null;
                // Links are read only when the Plc text starts as a JSON object; anything else,
                // null included, sends no links, and a comm value that is not an array also counts
                // as none.
                if ((request.Plc ?? "").StartsWith("{", StringComparison.Ordinal))
                {
                    try { comm = JObject.Parse(request.Plc)["comm"] as JArray; }
                    catch (Exception error) { notes.Add("its links could not be read (" + error.Message + "): none went along"); }
                }
                // player.json is built by hand. Json escapes every string, and comm goes in as
                // compact JSON as parsed. The start mode prefers tutorial over present, and
                // present over run.
                StringBuilder json = new StringBuilder();
                json.Append("{ \"format\": 1, \"name\": ").Append(Json(request.Name));
                json.Append(", \"title\": ").Append(Json(title));
                json.Append(", \"model\": ").Append(Json(request.Name + ".sim3d"));
                json.Append(", \"start\": ").Append(Json(request.Tutor ? "tutorial"
                                                         : request.Present ? "present" : "run"));
                json.Append(", \"core\": ").Append(Json(request.Worker ? "worker" : "main"));
                json.Append(", \"meltavik\": ").Append(Json(version));
                json.Append(", \"made\": ").Append(Json(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                if (comm != null && comm.Count > 0) json.Append(", \"comm\": ").Append(comm.ToString(Newtonsoft.Json.Formatting.None));
                json.Append(" }\r\n");
                // Written without a byte order mark, and before Zip runs, so it is inside the
                // archive.
                File.WriteAllText(Path.Combine(site, "player.json"), json.ToString(), new UTF8Encoding(false));
                byte[] zip = PlayerExport.Zip(site);

                // The copy of the player the model goes into.
                string exe = Path.Combine(work, "player.exe");
                // The installed player is never changed: all resource writes go to this copy,
                // which reaches destination only after the update has succeeded.
                File.Copy(player, exe, true);

                // The model and the icon go into the copy in one update.
                List<byte[]> icon = null;
                // A missing or unreadable picture keeps the player's icon and only adds a note; it
                // never stops the export.
                if (picture != null && File.Exists(picture))
                {
                    try { icon = IconImages(picture); }
                    catch (Exception image) { notes.Add("the model's picture did not make an icon (" + image.Message + "): the player's own stays"); }
                }
                // The zip goes in as resource type 10 named PAYLOAD, and the icon set follows in
                // the same update, so when any put fails the whole update is discarded.
                Update(exe, h =>
                {
                    Put(h, new IntPtr(10), "PAYLOAD", zip);
                    if (icon != null) PutIcon(h, icon);
                });

                // An existing file at destination is overwritten without further question; in the
                // dialog case the overwrite prompt has already asked.
                File.Copy(exe, destination, true);
                // The links as a text file beside the program, so whoever connects a system
                // to it can read them. A model with no links writes no text file.
                if (comm != null && comm.Count > 0)
                {
                    // For Out\Robot.exe the text is Out\Robot - interface.txt. A failure to write
                    // it only adds a note, as the program itself is already saved.
                    string text = Path.Combine(Path.GetDirectoryName(destination),
                                               Path.GetFileNameWithoutExtension(destination) + " - interface.txt");
                    try
                    {
                        File.WriteAllText(text,
                            PlayerExport.InterfaceText(title, Path.GetFileName(destination), version, comm),
                            new UTF8Encoding(false));
                        notes.Add("the interface of its links is beside it: " + Path.GetFileName(text));
                    }
                    catch (Exception error) { notes.Add("the interface text was not written (" + error.Message + ")"); }
                }

                // The log gives the size in MB of 1048576 bytes with one decimal: 3670016 bytes
                // shows as 3.5 MB.
                long kept = new FileInfo(destination).Length;
                foreach (string note in notes) log("program export: " + note);
                log("program of " + request.Name + " saved: " + destination
                    + " (" + (kept / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB, model zip "
                    + zip.Length + " bytes)");
                // Explorer opens with the file selected only after a dialog save; a failure to
                // start it is ignored.
                if (string.IsNullOrEmpty(folder))
                    try { Process.Start("explorer.exe", "/select,\"" + destination + "\""); }
                    catch (Exception) { }
                // Notes are joined with "; " in a third tab field, which is left off when there
                // are none.
                return "ok\t" + destination + (notes.Count > 0 ? "\t" + string.Join("; ", notes) : "");
            }
            catch (Exception error)
            {
                // Any failure inside the export, including the resource update, is logged and
                // returned as fail with the exception's message.
                log("program of " + request.Name + " not saved: " + error.Message);
                return "fail\t" + error.Message;
            }
            finally
            {
                // The working folder is deleted on success and failure alike; a delete that fails
                // leaves it in the temp folder without changing the result.
                try { Directory.Delete(work, true); } catch (Exception) { }
            }
        }

        // The model's folder as a zip, entries forward-slashed, the player reads it back.
        static byte[] Zip(string dir)
        {
            // root ends with exactly one separator, so cutting its length off a full file path
            // leaves the relative path: site\js\app.js becomes js/app.js.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive
                // writes the zip's central directory, so ToArray must come after this using ends;
                // ordinal sorting keeps the entry order the same from run to run.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        string inside = Path.GetFullPath(file).Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                        using (Stream target = zip.CreateEntry(inside, CompressionLevel.Optimal).Open())
                        using (FileStream source = File.OpenRead(file))
                            source.CopyTo(target);
                    }
                return ms.ToArray();
            }
        }

        // One update of the copy's resources, end to end: never an open update left
        // behind, and never half a file kept - a failed write is discarded.
        static void Update(string exe, Action<IntPtr> puts)
        {
            // A zero handle means the file could not be opened; the Win32 error is read at once,
            // before another call can change it.
            IntPtr h = BeginUpdateResource(exe, false);
            if (h == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "the program file could not be opened for its model");
            // If a put throws, the update is closed with discard so the copy keeps its original
            // resources, and the exception goes on to Run.
            try { puts(h); }
            catch (Exception) { EndUpdateResource(h, true); throw; }
            // Only a put sequence that completes is committed; a failed commit also throws, so Run
            // never copies a file whose update did not finish.
            if (!EndUpdateResource(h, false))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "the program file could not be written");
        }

        static void Put(IntPtr h, IntPtr type, string name, byte[] data)
        {
            // Any failure becomes a Win32Exception, which Update turns into a discarded update.
            if (!UpdateResource(h, type, name, 0, data, (uint)data.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "the model could not be put into the program file");
        }

        static void PutId(IntPtr h, int type, int id, byte[] data)
        {
            // With null data the call deletes the resource at that id. A failure then is not
            // thrown, so removing an id the player does not have does no harm, while a failure
            // writing real data throws.
            if (!UpdateResourceId(h, new IntPtr(type), new IntPtr(id), 0,
                                  data, (uint)(data == null ? 0 : data.Length)) && data != null)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "the icon could not be put into the program file");
        }

        // The image as the PNGs of a set of sizes: cut to the middle square, drawn at
        // each size, with rounded corners from 24 pixels up. The window's own 16 and
        // 32 pixel icons are among them, so what sits in the title bar is the model's too.
        static List<byte[]> IconImages(string picture)
        {
            List<byte[]> pngs = new List<byte[]>();
            using (Bitmap all = new Bitmap(picture))
            {
                // The crop is the largest centred square: a 640x480 picture gives side 480 and a
                // crop at x 80, y 0.
                int side = Math.Min(all.Width, all.Height);
                Rectangle crop = new Rectangle((all.Width - side) / 2, (all.Height - side) / 2, side, side);
                // One PNG per entry of IconSizes, in that order; PutIcon relies on the same order
                // to label each image with its size.
                foreach (int size in IconSizes)
                {
                    using (Bitmap icon = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(icon))
                    using (GraphicsPath corner = new GraphicsPath())
                    using (MemoryStream png = new MemoryStream())
                    {
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        // The corner radius is 16 percent of the side: about 41 pixels at 256 and
                        // about 4 at 24. Size 16 has none and is drawn as a plain square.
                        float radius = size >= 24 ? size * 0.16f : 0f;
                        // end is the last pixel index, so the path and its outline stay inside the
                        // bitmap.
                        float end = size - 1;
                        if (radius > 0)
                        {
                            // The four quarter arcs go clockwise from the top left, and
                            // CloseFigure joins them with the straight edges between.
                            corner.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                            corner.AddArc(end - radius * 2, 0, radius * 2, radius * 2, 270, 90);
                            corner.AddArc(end - radius * 2, end - radius * 2, radius * 2, radius * 2, 0, 90);
                            corner.AddArc(0, end - radius * 2, radius * 2, radius * 2, 90, 90);
                            corner.CloseFigure();
                        }
                        else corner.AddRectangle(new RectangleF(0, 0, end, end));
                        // The brush tiles the scaled square from the bitmap's origin; since that
                        // square is exactly size by size, each pixel inside the path takes the
                        // matching pixel of the picture.
                        using (Bitmap small = Scaled(all, crop, size))
                        using (TextureBrush fill = new TextureBrush(small))
                            g.FillPath(fill, corner);
                        // A translucent dark outline, size/64 wide but never under one pixel: 4
                        // pixels at 256, while 48 gives 0.75 and is raised to 1.
                        using (Pen ring = new Pen(Color.FromArgb(110, 40, 48, 60), Math.Max(1f, size / 64f)))
                            g.DrawPath(ring, corner);
                        icon.Save(png, ImageFormat.Png);
                        pngs.Add(png.ToArray());
                    }
                }
            }
            return pngs;
        }

        // The crop drawn at n x n, bicubic, mirrored at the edges so the border pixels
        // do not fade - every size is its own drawing of the model.
        static Bitmap Scaled(Bitmap src, Rectangle crop, int n)
        {
            // The caller owns and disposes the returned bitmap.
            Bitmap icon = new Bitmap(n, n, PixelFormat.Format32bppArgb);
            using (Graphics cut = Graphics.FromImage(icon))
            {
                cut.InterpolationMode = InterpolationMode.HighQualityBicubic;
                cut.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (ImageAttributes wrap = new ImageAttributes())
                {
                    // Tiling flipped at the edges gives the bicubic filter picture pixels, not
                    // transparent ones, to blend with at the crop's border.
                    wrap.SetWrapMode(WrapMode.TileFlipXY);
                    cut.DrawImage(src, new Rectangle(0, 0, n, n), crop.X, crop.Y, crop.Width, crop.Height,
                                  GraphicsUnit.Pixel, wrap);
                }
            }
            return icon;
        }

        // The text beside the program: a general introduction, then one section for each
        // link - its own description, or its name, kind and address when it has none.
        static string InterfaceText(string title, string exe, string version, JArray comm)
        {
            StringBuilder text = new StringBuilder();
            // The date is the export's day in yyyy-MM-dd, the same form as player.json's made
            // field.
            text.Append(title).Append(" - its interface to other systems\r\n")
                .Append("The program ").Append(exe).Append(" (made with MeltaVik ")
                .Append(version).Append(" on ")
                .Append(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(")\r\n\r\n")
                .Append("The program runs a model of the machine. These links work in it as they will on the real machine, so the\r\n")
                .Append("other side - an ERP, a MES, a line controller - can be written and tested before the machine is there. Whoever\r\n")
                .Append("runs the program allows the links once; its Connections window (the button with two arrows in its window)\r\n")
                .Append("shows each link's state and every message, and changes an address to point a link at your own system.\r\n")
                .Append("A server's address ':port' means every network card of the PC (Windows' firewall asks once), '127.0.0.1:port'\r\n")
                .Append("only that PC.\r\n");
            // Each comm entry is read by its doc, name, kind and address fields; a missing name,
            // kind or address shows as empty in the fallback line.
            foreach (JToken item in comm)
            {
                string doc = (string)item["doc"];
                string dash = (string)item["name"] + " - " + (string)item["kind"] + ", " + (string)item["address"];
                // Line endings in a description are made CRLF throughout: CRLF pairs are first
                // folded to LF so they are not doubled, then every LF is expanded.
                text.Append("\r\n------------------------------------------------------------------------------\r\n")
                    .Append((doc ?? dash).Replace("\r\n", "\n").Replace("\n", "\r\n"))
                    .Append("\r\n");
            }
            return text.ToString();
        }

        static void PutIcon(IntPtr h, List<byte[]> pngs)
        {
            using (MemoryStream directory = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(directory))
            {
                // The group resource starts with a header: reserved 0, type 1 for icons, then the
                // image count. Each 14-byte entry follows, its id matching the RT_ICON resource
                // written alongside.
                w.Write((ushort)0);
                w.Write((ushort)1);
                w.Write((ushort)pngs.Count);
                for (int i = 0; i < pngs.Count; i++)
                {
                    int size = IconSizes[i];
                    // A width or height byte of 0 stands for 256, as the format has only one byte
                    // for each.
                    w.Write((byte)(size >= 256 ? 0 : size));
                    w.Write((byte)(size >= 256 ? 0 : size));
                    w.Write((byte)0);                             // colours: none
                    w.Write((byte)0);
                    w.Write((ushort)1);                           // one plane
                    w.Write((ushort)32);                          // 32 bits a pixel
                    // The byte count is the PNG's own length, since each image is stored as the
                    // PNG data itself.
                    w.Write((uint)pngs[i].Length);
                    w.Write((ushort)(i + 1));                     // the icon resource it points at
                    PutId(h, RT_ICON, i + 1, pngs[i]);
                }
                // Ids after the new images, up to TemplateIcons, are deleted: with five images id
                // 6 goes, so no leftover image of the player stays in the copy.
                for (int i = pngs.Count + 1; i <= TemplateIcons; i++)
                    PutId(h, RT_ICON, i, null);                   // what the template made
                w.Flush();
                // The group is written last, once its directory is complete, under IconGroup, so
                // it lists only the images just written.
                PutId(h, RT_GROUP_ICON, IconGroup, directory.ToArray());
            }
        }

        static string Json(string s)
        {
            StringBuilder b = new StringBuilder("\"");
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
