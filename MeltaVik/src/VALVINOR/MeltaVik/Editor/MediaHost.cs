/*
 * Downloads a video the page names into a temporary folder owned by this host, on a background
 * thread, then answers WebView2 requests for the media host name from that file. The page drives
 * it through Handle with tab-separated messages. Start records an Item and starts Download, which
 * streams the body to disk and reports progress, then done or fail, through Answer on the UI
 * thread. OnRequest serves only items marked Done, reads one byte range per request, and caps each
 * partial answer at Chunk bytes. Drop and Dispose set Cancel, abort the request and delete files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VALVINOR.MeltaVik.Editor
{
    // Lets the page play a video that is only online: the page asks for a download, this host fetches
    // the file into a temporary folder and, once it is complete, answers requests to
    // http://media.<site>/... with it (in pieces when a range is asked for).
    public sealed class MediaHost : IDisposable
    {
        /// <summary>
        /// Maps each WebView2 core to its host, so repeat calls to For reuse one host and the
        /// resource filter and event handler are added only once; Dispose removes the entry.
        /// </summary>
        static readonly Dictionary<CoreWebView2, MediaHost> hosts = new Dictionary<CoreWebView2, MediaHost>();

        /// <summary>
        /// Returns the stored host for core unless it was disposed; otherwise it builds a new one
        /// that replaces the stale entry. The arguments after core only matter on creation, so a
        /// later call with another pageHost still gets the old host.
        /// </summary>
        public static MediaHost For(Control owner, CoreWebView2 core, string pageHost, Action<string, string> tell, Action<string> log)
        {
            lock (hosts)
            {
                MediaHost old;
                if (hosts.TryGetValue(core, out old) && !old.disposed) return old;
                var host = new MediaHost(owner, core, pageHost, tell, log);
                hosts[core] = host;
                return host;
            }
        }

        /// <summary>
        /// 500 MiB. It is checked against the declared Content-Length before anything is written,
        /// and against the running byte count while writing.
        /// </summary>
        public const long Cap = 500L * 1024 * 1024;
        /// <summary>
        /// Upper bound on one 206 answer, 4 MiB. A range such as bytes=0- reads at most that much
        /// into memory, and the player asks again for the rest.
        /// </summary>
        const int Chunk = 4 * 1024 * 1024;

        /// <summary>
        /// Shared between the download thread and the threads that call Drop, Dispose and
        /// OnRequest. Cancel and Done are volatile so each side sees the other's flag. File, Bytes
        /// and Type are set only after the whole body arrived.
        /// </summary>
        sealed class Item { public string Id, Url, Name, File, Type; public long Bytes; public volatile bool Cancel, Done; public HttpWebRequest Request; }

        readonly Control owner;
        readonly CoreWebView2 core;
        /// <summary>
        /// Downloads keyed by the page's id; every access is under lock(items).
        /// </summary>
        readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        readonly string mediaHost, origin, dir;
        readonly Action<string, string> tell;
        readonly Action<string> log;
        bool disposed;

        MediaHost(Control owner, CoreWebView2 core, string pageHost, Action<string, string> tell, Action<string> log)
        {
            this.owner = owner;
            this.core = core;
            this.tell = tell;
            this.log = log ?? (a => { });
            mediaHost = "media." + pageHost;
            origin = "http://" + pageHost;
            // Each host gets its own folder named by process id and tick count, so Dispose can
            // delete the whole folder without touching other hosts' files.
            string root = Path.Combine(Path.GetTempPath(), "MeltaVik", "media");
            dir = Path.Combine(root, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture));
            // Leftover folders not written for a day are removed; this host's folder is only
            // created by the first download.
            CleanOld(root);
            core.AddWebResourceRequestedFilter("http://" + mediaHost + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnRequest;
            // Closing the owning control disposes the host, which deletes its downloads.
            owner.Disposed += delegate { Dispose(); };
        }

        public void Handle(string payload)
        {
            var p = (payload ?? "").Split('\t');
            string type = p[0].Trim(), id = p.Length > 1 ? p[1].Trim() : "";
            if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]{1,40}$")) return;
            if (type == "fetch" && p.Length > 2) Start(id, p[2].Trim());
            else if (type == "cancel" || type == "drop") Drop(id);
        }

        void Start(string id, string url)
        {
            Uri u;
            // Relative links and schemes other than http and https, such as file:, get an
            // immediate fail reply.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            { Answer("fail\t" + id + "\tonly http and https links can be downloaded"); return; }
            var it = new Item { Id = id, Url = u.AbsoluteUri, Name = SafeName(u) };
            // A second fetch with an id already in use is ignored, and the earlier download keeps
            // running; the id must be dropped before it is reused.
            lock (items) { if (items.ContainsKey(id)) return; items[id] = it; }
            // A background thread keeps the UI responsive and does not keep the process alive on
            // exit.
            var th = new Thread(() => Download(it)); th.IsBackground = true; th.Name = "MeltaVik video " + id; th.Start();
        }

        /// <summary>
        /// On success it fills File, Bytes and Type, sets Done and sends
        /// "done\tid\turl\tbytes\ttype". On any error it removes the item, deletes the partial file
        /// and sends "fail\tid\treason". If Cancel was set, it returns without a message, and
        /// finally deletes the file.
        /// </summary>
        void Download(Item it)
        {
            string file = null;
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set when it is missing, keeping the
                // other flags; this affects every HttpWebRequest in the process.
                if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(it.Url);
                req.UserAgent = "MeltaVik";
                req.AllowAutoRedirect = true;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                // Storing the request lets Drop abort it; the Cancel check after it covers a Drop
                // that came before the request was stored.
                it.Request = req;
                if (it.Cancel) return;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Parameters are cut off, so "video/mp4; codecs=x" becomes "video/mp4". HTML
                    // pages and clearly non-video types are refused, while unknown or missing
                    // types are let through.
                    string mime = (resp.ContentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
                    if (mime.StartsWith("text/html") || mime.StartsWith("application/xhtml"))
                        throw new IOException("that link opens a web page, not a video file - use the link of the video file itself (it usually ends in .mp4 or .webm)");
                    if (mime.StartsWith("image/") || mime.StartsWith("text/") || mime == "application/pdf" || mime == "application/json")
                        throw new IOException("that link is not a video (the server says " + mime + ")");
                    // ContentLength is -1 when the server sends no length; the cap is then
                    // enforced only while reading, and progress reports a total of 0.
                    long total = resp.ContentLength;
                    if (total > Cap) throw new IOException("the video is " + Mb(total) + ": at most " + Mb(Cap) + " are downloaded - take a shorter piece of it");
                    Directory.CreateDirectory(dir);
                    // The file is named by the checked id; only the extension comes from the URL
                    // name or the content type.
                    file = Path.Combine(dir, it.Id + Ext(it.Name, mime));
                    long got = 0;
                    using (var src = resp.GetResponseStream())
                    using (var d = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        var buf = new byte[80 * 1024];
                        int n;
                        // MinValue makes the first block report at once; after that, progress goes
                        // out at most every 250 ms.
                        DateTime lastShout = DateTime.MinValue;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Returning here lets the using blocks close the file before finally
                            // deletes it.
                            if (it.Cancel) return;
                            d.Write(buf, 0, n);
                            got += n;
                            // Checked after the write, so at most one 80 kB buffer past the cap
                            // reaches disk before the catch deletes the file.
                            if (got > Cap) throw new IOException("the video is larger than " + Mb(Cap) + ": the download stopped there - take a shorter piece of it");
                            if ((DateTime.UtcNow - lastShout).TotalMilliseconds > 250)
                            {
                                lastShout = DateTime.UtcNow;
                                Answer("progress\t" + it.Id + "\t" + got.ToString(CultureInfo.InvariantCulture) + "\t" + Math.Max(0L, total).ToString(CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    if (got == 0) throw new IOException("the link gave no data");
                    // A short body is an error only when a length was declared; without one, any
                    // non-empty body counts as complete.
                    if (total > 0 && got < total) throw new IOException("the download broke off after " + Mb(got) + " of " + Mb(total));
                    it.Bytes = got; it.File = file; it.Type = VideoType(mime, it.Name);
                }
                // A Drop that arrives after the body finished must not mark the item done or
                // announce it.
                if (it.Cancel) return;
                it.Done = true;
                log("video for the assistant: " + it.Url + " (" + Mb(it.Bytes) + ") downloaded");
                // Only the id segment selects the item in OnRequest; the escaped name just makes
                // the address readable.
                Answer("done\t" + it.Id + "\thttp://" + mediaHost + "/" + it.Id + "/" + Uri.EscapeDataString(it.Name)
                    + "\t" + it.Bytes.ToString(CultureInfo.InvariantCulture) + "\t" + it.Type);
            }
            catch (Exception ex)
            {
                // An abort from Drop or Dispose surfaces here as an exception; since the page
                // asked for it, nothing is reported.
                if (it.Cancel) return;
                lock (items) items.Remove(it.Id);
                if (file != null) TryDelete(file);
                string why = ex is WebException ? WebWhy((WebException)ex) : ex.Message;
                log("video for the assistant: " + it.Url + " - " + why);
                Answer("fail\t" + it.Id + "\t" + why);
            }
            finally
            {
                if (it.Cancel && file != null) TryDelete(file);
            }
        }

        /// <summary>
        /// Removes the item first so OnRequest stops serving it, then flags and aborts the
        /// download. A finished file is deleted here, and an unfinished one by Download's finally.
        /// Unknown ids are ignored.
        /// </summary>
        void Drop(string id)
        {
            Item it;
            lock (items) { if (!items.TryGetValue(id, out it)) return; items.Remove(id); }
            it.Cancel = true;
            try { if (it.Request != null) it.Request.Abort(); } catch (Exception) { }
            if (it.File != null) TryDelete(it.File);
        }

        /// <summary>
        /// The first path segment is the id, so "/v1/clip.mp4" and "/v1/other" both select item v1.
        /// </summary>
        void OnRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri u;
            // Requests to other hosts are left for WebView2 to handle normally.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u)
                || !string.Equals(u.Host, mediaHost, StringComparison.OrdinalIgnoreCase)) return;
            string path = u.AbsolutePath.TrimStart('/');
            int slash = path.IndexOf('/');
            string id = slash < 0 ? path : path.Substring(0, slash);
            Item it;
            lock (items) items.TryGetValue(id, out it);
            var env = core.Environment;
            // CORS headers for the page origin only: they allow a Range request header and let the
            // page read the range headers of the answer.
            string head = "Access-Control-Allow-Origin: " + origin + "\r\n"
                        + "Access-Control-Allow-Headers: Range\r\n"
                        + "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\nVary: Origin";
            // A preflight needs no item, so OPTIONS on any path gets 204.
            if (e.Request.Method == "OPTIONS")
            {
                e.Response = env.CreateWebResourceResponse(null, 204, "No Content", head + "\r\nAccess-Control-Allow-Methods: GET, HEAD");
                return;
            }
            // Unknown, unfinished, dropped or deleted items all get 404, so a file still being
            // written is never served.
            if (it == null || !it.Done || it.File == null || !File.Exists(it.File))
            {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain\r\n" + head);
                return;
            }
            try
            {
                long total = new FileInfo(it.File).Length;
                long from = 0, to = total - 1;
                // Only a single range, "bytes=a-b", "bytes=a-" or "bytes=-n", is read, and
                // anything after it is ignored. A header that does not match gets the whole file
                // with 200.
                string range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
                bool partial = false;
                if (!string.IsNullOrEmpty(range))
                {
                    var m = Regex.Match(range, @"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)");
                    if (m.Success && (m.Groups[1].Length > 0 || m.Groups[2].Length > 0))
                    {
                        partial = true;
                        // On a 1000-byte file: bytes=100-199 gives 100..199; bytes=500- gives
                        // 500..999; bytes=-200 gives the last 200 bytes, 800..999; bytes=-5000
                        // starts at 0.
                        if (m.Groups[1].Length > 0)
                        {
                            from = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                            if (m.Groups[2].Length > 0) to = Math.Min(total - 1, long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                        }
                        else from = Math.Max(0L, total - long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                        // A start at or past the end, or an end before the start, gets 416 with
                        // the file size.
                        if (from >= total || to < from)
                        {
                            e.Response = env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "Content-Range: bytes */" + total.ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        // Example: bytes=0- on a 10 MiB file answers 0..4194303, with the full
                        // size in Content-Range.
                        to = Math.Min(to, from + Chunk - 1);
                    }
                }
                string tail = "Content-Type: " + it.Type + "\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n" + head;
                if (partial)
                {
                    var data = new byte[to - from + 1];
                    // ReadWrite and Delete sharing let a concurrent Drop still delete the file
                    // while it is read.
                    using (var src = new FileStream(it.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        src.Position = from;
                        int off = 0;
                        while (off < data.Length) { int n = src.Read(data, off, data.Length - off); if (n <= 0) break; off += n; }
                    }
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(data, false), 206, "Partial Content",
                        tail + "\r\nContent-Length: " + data.Length.ToString(CultureInfo.InvariantCulture)
                        + "\r\nContent-Range: bytes " + from.ToString(CultureInfo.InvariantCulture) + "-" + to.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Not disposed here, since WebView2 reads the stream after this handler
                    // returns.
                    var src = new FileStream(it.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    e.Response = env.CreateWebResourceResponse(src, 200, "OK", tail + "\r\nContent-Length: " + total.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                // IO errors, and a range number too large for long.Parse, end here with 500.
                e.Response = env.CreateWebResourceResponse(null, 500, "Error", "Content-Type: text/plain");
                log("video for the assistant: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands the message to tell on the UI thread under the "media" channel. It is dropped when
        /// the host is disposed, now or by the time the UI thread runs it, or when the owner has no
        /// handle or is gone.
        /// </summary>
        void Answer(string arg)
        {
            if (disposed) return;
            try { if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke((MethodInvoker)(() => { if (!disposed) tell("media", arg); })); } catch (Exception) { }
        }

        /// <summary>
        /// Runs once. It leaves the table only if it is still the registered host for core, unhooks
        /// the handler, cancels and aborts every download, then deletes its whole temp folder.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (hosts) { MediaHost old; if (hosts.TryGetValue(core, out old) && ReferenceEquals(old, this)) hosts.Remove(core); }
            try { core.WebResourceRequested -= OnRequest; } catch (Exception) { }
            List<Item> left;
            lock (items) { left = new List<Item>(items.Values); items.Clear(); }
            foreach (var it in left) { it.Cancel = true; try { if (it.Request != null) it.Request.Abort(); } catch (Exception) { } }
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (Exception) { }
        }

        /// <summary>
        /// Builds a name from the last URL segment: it is unescaped, runs of characters other than
        /// word characters, '.', '-' and space become '_', the edges are trimmed, an empty result
        /// becomes "video", and only the last 80 characters are kept so the extension survives.
        /// Example: "/clips/My%20Clip!.mp4" gives "My Clip_.mp4".
        /// </summary>
        static string SafeName(Uri u)
        {
            string last = ""; try { last = Uri.UnescapeDataString(u.Segments.Length > 0 ? u.Segments[u.Segments.Length - 1] : ""); } catch (Exception) { }
            last = Regex.Replace(last, @"[^\w.\- ]+", "_").Trim('.', ' ', '_');
            if (last.Length == 0) last = "video";
            return last.Length > 80 ? last.Substring(last.Length - 80) : last;
        }

        /// <summary>
        /// Keeps a listed video extension from the name; otherwise it chooses one from the content
        /// type, falling back to ".mp4".
        /// </summary>
        static string Ext(string name, string type)
        {
            string e = Path.GetExtension(name).ToLowerInvariant();
            if (Regex.IsMatch(e, @"^\.(mp4|m4v|webm|mov|mkv|ogv|ogg|avi)$")) return e;
            if (type == "video/webm") return ".webm";
            if (type == "video/ogg") return ".ogv";
            return ".mp4";
        }

        static string VideoType(string mime, string name)
        {
            if (mime.StartsWith("video/") && mime != "video/quicktime" && mime != "video/x-matroska") return mime;
            string e = Path.GetExtension(name).ToLowerInvariant();
            if (e == ".webm" || e == ".mkv") return "video/webm";
            if (e == ".ogv" || e == ".ogg") return "video/ogg";
            return "video/mp4";
        }

        /// <summary>
        /// Below 1 MiB the size is shown in whole kB, at least 1; below 10 MiB in MB with one
        /// decimal; above that in whole MB. Example: 5,500,000 bytes gives "5.2 MB", and 500 bytes
        /// gives "1 kB".
        /// </summary>
        static string Mb(long n)
        {
            if (n < 1048576) return Math.Max(1L, n / 1024).ToString(CultureInfo.InvariantCulture) + " kB";
            double v = n / 1048576.0;
            return v.ToString(n < 10485760 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Uses the HTTP status when the server answered, adding a login hint on 401 or 403;
        /// otherwise it gives a text for the kind of network failure.
        /// </summary>
        static string WebWhy(WebException ex)
        {
            var resp = ex.Response as HttpWebResponse;
            if (resp != null)
                return "the server answered " + ((int)resp.StatusCode).ToString() + " (" + resp.StatusDescription + ")"
                    + (resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.Unauthorized ? " - the video may need a login: save it and choose the file" : "");
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "the server was not found (no internet, or a proxy?)";
                case WebExceptionStatus.Timeout: return "the server did not answer in time";
                case WebExceptionStatus.ConnectFailure: return "no connection to the server";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "the secure connection failed (" + ex.Message + ")";
                case WebExceptionStatus.RequestCanceled: return "cancelled";
                default: return ex.Message;
            }
        }

        /// <summary>
        /// Errors are ignored, so a file still open elsewhere stays on disk.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

        /// <summary>
        /// Deletes subfolders of root not written for more than a day; every error is ignored so
        /// construction goes on.
        /// </summary>
        static void CleanOld(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (string d in Directory.GetDirectories(root))
                    try { if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-1)) Directory.Delete(d, true); } catch (Exception) { }
            }
            catch (Exception) { }
        }
    }
}
