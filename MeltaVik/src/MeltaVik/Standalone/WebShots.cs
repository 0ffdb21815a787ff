/*
 * Take runs a capture on a pool thread under the shared lock and turns any exception into a reply
 * starting with !. Shoot finds the renderer window and keeps a static DIB sized to its client
 * area. It prints the window into the DIB, scales the caller's box into client pixels and copies
 * that box out. Changed compares the box with the previous one tile by tile, Shoot picks between
 * no change, changed bands and the whole box, and Piece encodes each part into the reply. Problems
 * come back as ! replies, and a timer frees the DIB once captures stop.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LibUA;
using S7.Net;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Windows.Forms;

namespace MeltaVik.Standalone
{
    /// <summary>
    /// Captures the WebView's render window into a DIB with PrintWindow and diffs it against the previous
    /// capture in 32x32 tiles: unchanged pixels answer "=", a few changed bands ship as "R" with one picture
    /// per band, and a change covering most of the view ships the whole view as "K". Each piece is a PNG, or
    /// a JPEG once large pieces have shown themselves to be photographic. The DIB's alpha is ignored.
    /// One process-wide lock: the DIB is shared, and it is given back after ten seconds without a capture.
    /// </summary>
    internal sealed class WebShots
    {
        const uint PW_RENDERFULLCONTENT = 2;
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool GdiFlush();

        /// <summary>
        /// Static because the DIB, its DC and the idle timer are static; every instance and the
        /// timer take it before touching them.
        /// </summary>
        static readonly object gate = new object();
        public bool Busy;
        /// <summary>The previous capture's pixels, packed little-endian as 0xRRGGBB; null until the first one.</summary>
        int[] prev;
        /// <summary>
        /// Size of prev; a diff is tried only when the new box has the same size.
        /// </summary>
        int prevW, prevH;
        /// <summary>Set once a large PNG piece compressed poorly; from then on large pieces go out as JPEG,
        /// until a full capture is asked for.</summary>
        bool photo;
        /// <summary>
        /// Pixel count from which a piece counts as large. A piece of 400 by 250 is exactly 100000
        /// pixels and already counts.
        /// </summary>
        const int Large = 100000;
        /// <summary>The renderer's child window, which is what gets captured.</summary>
        IntPtr view;

        /// <summary>
        /// dx, dy, dw and dh give the box, and vw and vh the view size, in the caller's units. full
        /// forces the whole box out.
        /// </summary>
        public System.Threading.Tasks.Task<string> Take(IntPtr control, int dx, int dy, int dw, int dh, int vw, int vh, bool full)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try { lock (gate) return Shoot(control, dx, dy, dw, dh, vw, vh, full); }
                catch (System.Exception e) { return "!" + e.Message; }
            });
        }

        /// <summary>
        /// Shared DIB state: dc holds the DIB selected, bits points at its pixels, and all three
        /// are valid only until Free.
        /// </summary>
        static IntPtr dc, dib, bits;
        static int dibW, dibH;
        /// <summary>
        /// Null when the system has no JPEG encoder; Piece then keeps to PNG.
        /// </summary>
        static readonly System.Drawing.Imaging.ImageCodecInfo JpegCodec =
            System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        /// <summary>
        /// Environment.TickCount of the last capture. The timer compares by subtraction, which
        /// still works when the counter wraps.
        /// </summary>
        static int lastUse;
        static System.Threading.Timer idle;

        string Shoot(IntPtr control, int dx, int dy, int dw, int dh, int vw, int vh, bool full)
        {
            // The renderer window is looked up again when it was never found or has been
            // destroyed.
            if (view == IntPtr.Zero || !IsWindow(view)) view = ViewOf(control);
            RECT cr;
            // A client rectangle starts at 0,0, so R and B are the width and height; under 16
            // pixels either way counts as hidden.
            if (!IsWindowVisible(view) || !GetClientRect(view, out cr) || cr.R < 16 || cr.B < 16) return "!hidden";
            int cw = cr.R, ch = cr.B;
            if (dib == IntPtr.Zero || dibW != cw || dibH != ch)
            {
                Free();
                var bmi = new BITMAPINFO();
                // A negative height makes the DIB top-down. Row r then starts r*cw*4 bytes into
                // bits, with no padding at 32 bits per pixel.
                bmi.h.biSize = 40; bmi.h.biWidth = cw; bmi.h.biHeight = -ch; bmi.h.biPlanes = 1; bmi.h.biBitCount = 32; // top-down
                dc = CreateCompatibleDC(IntPtr.Zero);
                dib = CreateDIBSection(dc, ref bmi, 0, out bits, IntPtr.Zero, 0);
                // Free also deletes the DC just created, so nothing is left half made.
                if (dib == IntPtr.Zero || bits == IntPtr.Zero) { Free(); return "!no memory for the picture"; }
                SelectObject(dc, dib); dibW = cw; dibH = ch;
                // Created once. Every 5 seconds it frees the DIB if no capture has used it for
                // over 10 seconds, and it does this under gate so it cannot free the DIB
                // mid-capture.
                if (idle == null) idle = new System.Threading.Timer(_ => { lock (gate) if (dib != IntPtr.Zero && Environment.TickCount - lastUse > 10000) Free(); }, null, 5000, 5000);
            }
            lastUse = Environment.TickCount;
            if (!PrintWindow(view, dc, PW_RENDERFULLCONTENT)) return "!hidden";
            // Makes GDI finish drawing before the pixels are read straight from memory.
            GdiFlush();
            // Client pixels per caller unit: cw 1500 and vw 1000 give 1.5, so a box at dx 100 with
            // dw 200 becomes x 150, w 300. Scales within 1% of 1 are snapped to 1 so rounding
            // cannot shift the box by a pixel.
            double sx = vw > 0 ? (double)cw / vw : 1, sy = vh > 0 ? (double)ch / vh : 1;
            if (Math.Abs(sx - 1) < 0.01) sx = 1;
            if (Math.Abs(sy - 1) < 0.01) sy = 1;
            int x = (int)Math.Round(dx * sx), y = (int)Math.Round(dy * sy), w = (int)Math.Round(dw * sx), h = (int)Math.Round(dh * sy);
            // After scaling, the box must be at least 16 pixels each way and lie inside the client
            // area.
            if (x < 0 || y < 0 || w < 16 || h < 16 || x + w > cw || y + h > ch) return "!the box is outside the view";
            var px = new int[w * h];
            // Each box row is copied from byte ((y + r) * cw + x) * 4 of the DIB, in long
            // arithmetic so large views cannot overflow.
            for (int r = 0; r < h; r++) Marshal.Copy(new IntPtr(bits.ToInt64() + ((long)(y + r) * cw + x) * 4), px, r * w, w);
            bool any = false;
            // The alpha byte is masked off so it never counts as a change; a box of only zero
            // pixels means nothing has been painted.
            for (int i = 0; i < px.Length; i++) { int c = px[i] & 0xFFFFFF; if (c != 0) any = true; px[i] = c; }
            if (!any) return "!black";
            // no diff against what went before: the first capture, a full one, or a different size
            bool tooLate = full || prev == null || prevW != w || prevH != h;
            // A full capture also ends JPEG mode, so the next large pieces try PNG again.
            if (full) photo = false;
            var tiles = tooLate ? null : Changed(prev, px, w, h);
            // Nothing changed: prev already equals this capture and is kept.
            if (!tooLate && tiles.Count == 0) return "=";
            if (!tooLate)
            {
                long total = 0;
                foreach (var t in tiles) total += (long)t.Width * t.Height;
                // Example: a 1000 by 800 box has 800000 pixels, so bands totalling over 400000
                // send the whole box as K.
                if (total * 2 > (long)w * h) tooLate = true; // past half the view, the whole view goes out
                else if (tiles.Count > MaxRects)
                {
                    // too many bands: one rectangle around them all, if that still covers under half the view
                    var one = tiles[0];
                    foreach (var t in tiles) one = Rectangle.Union(one, t);
                    if ((long)one.Width * one.Height * 2 > (long)w * h) tooLate = true;
                    else tiles = new System.Collections.Generic.List<System.Drawing.Rectangle> { one };
                }
            }
            var o = new StringBuilder(tooLate ? "K" : "R").Append('\t').Append(w).Append('\t').Append(h);
            if (tooLate) Piece(o, px, w, 0, 0, w, h);
            else foreach (var t in tiles) Piece(o, px, w, t.X, t.Y, t.Width, t.Height);
            // prev changes only when pictures go out; = and ! replies leave it as it was.
            prev = px; prevW = w; prevH = h;
            return o.ToString();
        }

        const int Tile = 32;
        const int MaxRects = 32;
        /// <summary>The changed areas between two pictures of the same size: runs of changed tiles in a row,
        /// joined downwards while the same run continues, each shrunk to the pixels that actually differ.</summary>
        internal static List<Rectangle> Changed(int[] a, int[] b, int w, int h)
        {
            // Tile counts round up: a width of 100 gives 4 tiles, the last one 4 pixels wide.
            int tx = (w + Tile - 1) / Tile, ty = (h + Tile - 1) / Tile;
            var all = new List<int[]>();          // finished runs, {x0,x1,y0,y1} in tiles
            var live = new List<int[]>();         // runs still open above this row
            for (int row = 0; row < ty; row++)
            {
                int y0 = row * Tile, y1 = Math.Min(h, y0 + Tile);
                // Column where the current run of changed tiles began, or -1 while none is open.
                int run = -1;
                var next = new List<int[]>();
                // one past the right edge as a sentinel that ends a trailing run the same way an unchanged tile does
                for (int col = 0; col <= tx; col++)
                {
                    bool diff = false;
                    if (col < tx)
                    {
                        int x0 = col * Tile, x1 = Math.Min(w, x0 + Tile);
                        for (int y = y0; y < y1 && !diff; y++)
                        {
                            int o2 = y * w;
                            for (int i = o2 + x0, e = o2 + x1; i < e; i++) if (a[i] != b[i]) { diff = true; break; }
                        }
                    }
                    if (diff) { if (run < 0) run = col; continue; }
                    if (run < 0) continue;
                    // The run covering tiles [run, col) continues a run from the row above only
                    // when both ends match; otherwise a new run starts. Example: tiles 2 and 3
                    // changed in rows 0 and 1 give one run {2,4,0,2}. If tiles 2 to 4 change in
                    // row 1 instead, the first run closes and {2,5,1,2} opens.
                    var open = live.FindIndex(r => r[0] == run && r[1] == col);
                    if (open >= 0) { var r = live[open]; r[3] = row + 1; next.Add(r); live.RemoveAt(open); }
                    else next.Add(new[] { run, col, row, row + 1 });
                    run = -1;
                }
                // Runs from the row above that nothing continued are finished.
                all.AddRange(live);
                live = next;
            }
            // Runs still open after the last row.
            all.AddRange(live);
            var @out = new List<Rectangle>(all.Count);
            foreach (var r in all)
            {
                // Tile bounds back to pixels, clipped at the right and bottom edges.
                int X0 = r[0] * Tile, X1 = Math.Min(w, r[1] * Tile), Y0 = r[2] * Tile, Y1 = Math.Min(h, r[3] * Tile);
                // Bounds start empty. Every run holds a tile with a differing pixel, so they are
                // always filled.
                int xmin = X1, xmax = X0 - 1, ymin = Y1, ymax = -1;
                for (int y = Y0; y < Y1; y++)
                {
                    int o2 = y * w, lo = -1, hi = -1;
                    for (int x = X0; x < X1; x++) if (a[o2 + x] != b[o2 + x]) { if (lo < 0) lo = x; hi = x; }
                    if (lo < 0) continue;
                    if (ymax < 0) ymin = y;
                    ymax = y;
                    if (lo < xmin) xmin = lo;
                    if (hi > xmax) xmax = hi;
                }
                @out.Add(new Rectangle(xmin, ymin, xmax - xmin + 1, ymax - ymin + 1));
            }
            return @out;
        }

        /// <summary>One piece of the picture as the protocol's tab line: a PNG, or a JPEG for a large piece
        /// once the pictures have shown themselves to be photographic.</summary>
        private void Piece(StringBuilder o, int[] px, int stride, int x, int y, int w, int h)
        {
            // PNG unless JPEG mode is on, an encoder exists and the piece has at least Large
            // pixels.
            bool png = !photo || JpegCodec == null || (long)w * h < Large;
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppRgb))
            {
                var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                // Rows are read from px at its stride and written at the bitmap's own Stride.
                try { for (int row = 0; row < h; row++) Marshal.Copy(px, (y + row) * stride + x, new IntPtr(d.Scan0.ToInt64() + (long)row * d.Stride), w); }
                finally { b.UnlockBits(d); }
                using (var s = new MemoryStream())
                {
                    if (png) b.Save(s, ImageFormat.Png);
                    else { using (var q = new EncoderParameters(1)) { q.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L); b.Save(s, JpegCodec, q); } }
                    // A large PNG over 0.7 bytes per pixel turns JPEG mode on for later pieces; at
                    // 100000 pixels that means more than 70000 bytes.
                    if (png && (long)w * h >= Large && s.Length > (long)w * h * 7 / 10) photo = true;
                    // Each piece adds one tab-separated line: format, x, y, w, h and the Base64
                    // bytes. GetBuffer may be longer than the data, so Length bounds it.
                    o.Append('\n').Append(png ? "png" : "jpeg").Append('\t').Append(x).Append('\t').Append(y).Append('\t').Append(w).Append('\t').Append(h).Append('\t').Append(Convert.ToBase64String(s.GetBuffer(), 0, (int)s.Length));
                }
            }
        }

        /// <summary>The window to capture: the largest visible Chrome_WidgetWin_0 child of the control,
        /// or the control itself when there is none.</summary>
        static IntPtr ViewOf(IntPtr control)
        {
            var best = IntPtr.Zero; long area = 0;
            // The callback returns true so every descendant is visited; among visible matches, the
            // largest client area wins.
            EnumChildWindows(control, (c, l) =>
            {
                var n = new StringBuilder(64); GetClassName(c, n, 64);
                RECT r;
                if (n.ToString() == "Chrome_WidgetWin_0" && IsWindowVisible(c) && GetClientRect(c, out r)
                    && (long)r.R * r.B > area) { area = (long)r.R * r.B; best = c; }
                return true;
            }, IntPtr.Zero);
            return best != IntPtr.Zero ? best : control;
        }

        /// <summary>
        /// Callers hold gate. Zeroed sizes make the next Shoot allocate again.
        /// </summary>
        static void Free()
        {
            if (dc != IntPtr.Zero) DeleteDC(dc);
            if (dib != IntPtr.Zero) DeleteObject(dib);
            dc = dib = bits = IntPtr.Zero; dibW = dibH = 0;
        }

        [StructLayout(LayoutKind.Sequential)] struct BITMAPINFOHEADER
        {
            public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
        }
        /// <summary>
        /// c0 fills the one-entry colour table that the structure declares; a 32-bit BI_RGB section
        /// takes no colours from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BITMAPINFO { public BITMAPINFOHEADER h; public uint c0; }
        /// <summary>
        /// Client rectangles start at 0,0, so R and B are read as width and height.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        delegate bool EnumProc(IntPtr hwnd, IntPtr l);
    }
}
