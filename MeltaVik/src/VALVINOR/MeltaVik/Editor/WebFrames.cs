/*
 * Lets outside pages load and keep their logins inside frames of the editor's web tab, by driving
 * the page through DevTools protocol sessions. Attach registers the event handlers. Watch then
 * prepares the page session, and every iframe target that attaches later is prepared the same way
 * in its own session, so nested frames are reached one level at a time. Requests are recorded as
 * they are sent, cookies refused as cross-site are set again, and paused document responses have
 * framing headers removed before they continue. Navigation and frame events report blocked
 * takeovers and load failures through Note.
 */
using LibUA;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace VALVINOR.MeltaVik.Editor {
    /// <summary>
    /// Built only through Attach; all state below belongs to one WebView2 and is keyed by DevTools
    /// session id, where the empty string is the page's own session.
    /// </summary>
    public sealed class WebFrames {
        /// <summary>
        /// Injected into every new document but acts only inside frames, because of the window.top
        /// test. In secure-capable origins each document.cookie write is rewritten, so "a=1;
        /// SameSite=Lax" becomes "a=1; SameSite=None; Secure". After the write, a cookie that has a
        /// value, is unexpired and matches the path but still does not appear in document.cookie
        /// posts one 'cookies' message to the top window.
        /// </summary>
        public const string CookieShim =
@"(function () {
  try {
    if (window === window.top || window.__sim3dCookies) return;
    Object.defineProperty(window, '__sim3dCookies', { value: true });
    var h = location.hostname, P = location.protocol;
    var safe = P === 'https:' || (P === 'http:' && (h === 'localhost' || /\.localhost$/.test(h) || /^127\.\d+\.\d+\.\d+$/.test(h) || h === '[::1]' || h === '::1'));
    var D = Document.prototype, d = Object.getOwnPropertyDescriptor(D, 'cookie');
    if (!d || !d.set || !d.get) return;
    var told = false;
    var fix = function (s) {
      var m = /;\s*samesite\s*=\s*([^;]*)/i.exec(s);
      if (!m) s += '; SameSite=None';
      else if (!/^\s*none\s*$/i.test(m[1])) s = s.replace(/;\s*samesite\s*=\s*[^;]*/i, '; SameSite=None');
      if (!/;\s*secure\s*(;|$)/i.test(s)) s += '; Secure';
      return s;
    };
    var check = function (doc, s) {
      if (told) return;
      var eq = s.indexOf('='), semi = s.indexOf(';'), name = s.slice(0, eq).trim(), val = s.slice(eq + 1, semi < 0 ? s.length : semi).trim();
      if (eq < 1 || !val) return;
      var ex = /;\s*expires\s*=\s*([^;]*)/i.exec(s), ma = /;\s*max-age\s*=\s*([^;]*)/i.exec(s), pa = /;\s*path\s*=\s*([^;]*)/i.exec(s);
      if ((ex && Date.parse(ex[1]) < Date.now()) || (ma && +ma[1] <= 0) || (pa && location.pathname.indexOf(pa[1].trim()) !== 0)) return;
      if (('; ' + d.get.call(doc)).indexOf('; ' + name + '=') >= 0) return;
      told = true;
      try { window.top.postMessage({ sim3dFrame: 'cookies', url: location.href }, '*'); } catch (e) { }
    };
    Object.defineProperty(D, 'cookie', { configurable: true, enumerable: d.enumerable, get: d.get, set: function (v) {
      var s = String(v);
      d.set.call(this, safe ? fix(s) : s);
      try { check(this, s); } catch (e) { }
    } });
    if (safe && window.CookieStore && CookieStore.prototype.set) {
      var cs = CookieStore.prototype.set;
      CookieStore.prototype.set = function (a, b) {
        var o = typeof a === 'string' ? { name: a, value: b } : Object.assign({}, a);
        o.sameSite = 'none';
        return cs.call(this, o);
      };
    }
  } catch (e) { }
})();";
        private readonly CoreWebView2 web;
        private readonly Action<string, string> tell;
        private readonly Action<string> log;
        /// <summary>
        /// Main frame id, filled in asynchronously by Watch; while it is null no request counts as
        /// the page's own document.
        /// </summary>
        private string topFrame;
        private readonly List<CoreWebView2DevToolsProtocolEventReceiver> receivers = new List<CoreWebView2DevToolsProtocolEventReceiver>();
        /// <summary>
        /// Turns false after the first setAutoAttach with a filter fails, so later sessions go
        /// straight to the plain call.
        /// </summary>
        private bool filterKnown = true;
        /// <summary>
        /// Child session id to target id, kept only for frames attached directly under the page
        /// session; OnPaused uses it to tell the tab's own frames from frames nested inside them.
        /// </summary>
        private readonly Dictionary<string, string> direct = new Dictionary<string, string>();
        /// <summary>
        /// Key is session plus "|" plus requestId, because request ids repeat across sessions; the
        /// value is url, resource type and frame id.
        /// </summary>
        private readonly Dictionary<string, string[]> requests = new Dictionary<string, string[]>();
        /// <summary>
        /// Same key as requests; holds the latest cookie re-setting task so OnPaused can wait for
        /// it.
        /// </summary>
        private readonly Dictionary<string, Task> cookieWork = new Dictionary<string, Task>();
        private readonly HashSet<string> cookieNoted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private WebFrames(CoreWebView2 web, Action<string, string> tell, Action<string> log) { this.web = web; this.tell = tell; this.log = log; }
        public static WebFrames Attach(CoreWebView2 web, Action<string, string> tell, Action<string> log) {
            // Setting MELTAVIK_WEBFRAMES to 0 disables all of this and the caller gets null.
            if (Environment.GetEnvironmentVariable("MELTAVIK_WEBFRAMES") == "0") return null;
            var f = new WebFrames(web, tell, log);
            f.On("Fetch.requestPaused", f.OnPaused);
            f.On("Target.attachedToTarget", f.OnAttached);
            f.On("Target.detachedFromTarget", f.OnDetached);
            f.On("Network.requestWillBeSent", f.OnRequest);
            f.On("Network.responseReceivedExtraInfo", f.OnExtraInfo);
            web.NavigationStarting += f.OnTopNavigation;
            web.FrameCreated += f.OnFrame;
            // Watch is async void, so Attach returns once Watch reaches its first await, before
            // the domains are enabled.
            f.Watch(); return f;
        }
        private void On(string name, EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> h) { var r = web.GetDevToolsProtocolEventReceiver(name); r.DevToolsProtocolEventReceived += h; receivers.Add(r); }
        /// <summary>
        /// "a.sim3d.local" matches but "xsim3d.local" does not, because a suffix match needs the
        /// leading dot.
        /// </summary>
        public static bool Own(string host) { return string.Equals(host, "sim3d.local", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".sim3d.local", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A null url becomes "" and fails TryCreate, so it counts as not external.
        /// </summary>
        private static bool External(string url, out Uri uri) { return Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !Own(uri.Host); }
        public static bool SecureCapable(Uri u) { if (u.Scheme == Uri.UriSchemeHttps) return true; var h = u.Host.Trim('[', ']').ToLowerInvariant(); return u.Scheme == Uri.UriSchemeHttp && (h == "localhost" || h.EndsWith(".localhost") || h == "::1" || Regex.IsMatch(h, @"^127\.\d+\.\d+\.\d+$")); }
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 }; }
        private static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        private static Dictionary<string, object> Parse(string json) { return Obj(Json().DeserializeObject(json)); }
        /// <summary>
        /// A null dictionary or a missing key both give null, so chained Get and Obj calls end in
        /// null instead of throwing.
        /// </summary>
        private static object Get(Dictionary<string, object> d, string k) { object v; return d == null || !d.TryGetValue(k, out v) ? null : v; }
        private static string Str(Dictionary<string, object> d, string k) { var v = Get(d, k); return v == null ? (string)null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
        private Task<string> Call(string session, string method, Dictionary<string, object> args) { return web.CallDevToolsProtocolMethodForSessionAsync(session, method, args == null ? "{}" : Json().Serialize(args)); }
        /// <summary>
        /// Reads alternating key and value; an odd trailing key is dropped.
        /// </summary>
        private static Dictionary<string, object> Args(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        /// <summary>
        /// Frame sessions pause Document, XHR and Fetch responses, and the page session only
        /// Documents, each for http and https, giving 6 or 2 patterns. Pausing at the Response
        /// stage makes headers available before the browser acts on them.
        /// </summary>
        private static object[] Patterns(bool frame) { var p = new List<object>(); foreach (var t in frame ? new[] { "Document", "XHR", "Fetch" } : new[] { "Document" }) foreach (var s in new[] { "http://*", "https://*" }) p.Add(Args("urlPattern", s, "resourceType", t, "requestStage", "Response")); return p.ToArray(); }
        private async void Watch() {
            try { topFrame = Str(Obj(Get(Obj(Get(Parse(await web.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}")), "frameTree")), "frame")), "id"); }
            catch (Exception x) { log("web frames: Page.getFrameTree: " + x.Message); }
            // The empty session id addresses the page itself.
            await Prepare("", false);
        }
        /// <summary>
        /// Each step has its own try so one failure does not skip the rest. Auto-attach comes last
        /// and waits for the debugger, so a new frame stays paused until OnAttached resumes it,
        /// which lets its interception be in place before it runs.
        /// </summary>
        private async Task Prepare(string session, bool frame) {
            var where = frame ? "in a frame" : "(page)";
            try { await Call(session, "Fetch.enable", Args("patterns", Patterns(frame))); }
            catch (Exception x) { log("web frames: Fetch.enable " + where + ": " + x.Message); }
            // Network events are needed for OnRequest and OnExtraInfo; zero buffer sizes keep no
            // response bodies in the Network domain.
            try { await Call(session, "Network.enable", Args("maxTotalBufferSize", 0, "maxResourceBufferSize", 0)); }
            catch (Exception x) { log("web frames: Network.enable " + where + ": " + x.Message); }
            try { await Call(session, "Page.enable", null); await Call(session, "Page.addScriptToEvaluateOnNewDocument", Args("source", CookieShim, "runImmediately", true)); }
            catch (Exception x) { log("web frames: cookie script " + where + ": " + x.Message); }
            if (filterKnown) {
                try { await Call(session, "Target.setAutoAttach", Args("autoAttach", true, "waitForDebuggerOnStart", true, "flatten", true, "filter", new object[] { Args("type", "iframe"), Args("type", "worker") })); return; }
                catch (Exception x) { filterKnown = false; log("web frames: setAutoAttach with a filter: " + x.Message + " - without"); }
            }
            try { await Call(session, "Target.setAutoAttach", Args("autoAttach", true, "waitForDebuggerOnStart", true, "flatten", true)); }
            catch (Exception x) { log("web frames: setAutoAttach: " + x.Message); }
        }
        /// <summary>
        /// Prepares only iframe targets, which in turn auto-attach their own children. Every
        /// attached target, including workers and failures, is resumed afterwards, since otherwise
        /// it would stay paused.
        /// </summary>
        private async void OnAttached(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            string sid = null;
            try {
                var target = Parse(e.ParameterObjectAsJson); var info = Obj(Get(target, "targetInfo")); sid = Str(target, "sessionId");
                // An empty parent SessionId means the frame was attached directly to the page
                // session.
                if (sid != null && Str(info, "type") == "iframe") { if (string.IsNullOrEmpty(e.SessionId)) direct[sid] = Str(info, "targetId") ?? ""; await Prepare(sid, true); }
            } catch (Exception x) { log("web frames: a frame attached: " + x.Message); }
            if (sid != null) try { await Call(sid, "Runtime.runIfWaitingForDebugger", null); } catch (Exception) { }
        }
        private void OnDetached(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            try { var d = Parse(e.ParameterObjectAsJson); var s = Str(d, "sessionId"); if (s != null) direct.Remove(s); }
            catch (Exception) { }
        }
        private void OnRequest(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            try {
                var d = Parse(e.ParameterObjectAsJson);
                var request = Obj(Get(d, "request"));
                var a = Str(request, "url");
                Uri external;
                if (!External(a, out external)) return;
                // a page keeps navigating and writing cookies for ever; nothing asks for the list back once the use
                // for it is over, so a long session must not keep it all
                if (requests.Count > 2000) { requests.Clear(); cookieWork.Clear(); }
                requests[e.SessionId + "|" + Str(d, "requestId")] = new[] { a, Str(d, "type"), Str(d, "frameId") };
            } catch (Exception) { }
        }
        /// <summary>
        /// Only recorded requests with at least one blocked cookie start work. A new task waits for
        /// any earlier one under the same key, so setCookie calls for one request run in order.
        /// </summary>
        private void OnExtraInfo(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            try {
                var d = Parse(e.ParameterObjectAsJson);
                var key = e.SessionId + "|" + Str(d, "requestId");
                string[] rq;
                object[] blocked = Get(d, "blockedCookies") as object[];
                if (!requests.TryGetValue(key, out rq) || blocked == null || blocked.Length == 0) return;
                Task earlier;
                cookieWork.TryGetValue(key, out earlier);
                cookieWork[key] = Recookie(e.SessionId ?? "", rq, blocked, earlier);
            } catch (Exception x) { log("web frames: cookies: " + x.Message); }
        }
        /// <summary>
        /// The domain is taken from the cookie, falling back to the request host.
        /// </summary>
        private async Task Recookie(string session, string[] rq, object[] blocked, Task prev) {
            if (prev != null) try { await prev; } catch (Exception) { }
            Uri uri;
            if (!External(rq[0], out uri)) return;
            var capable = SecureCapable(uri);
            int set = 0, refused = 0;
            foreach (object raw in blocked) {
                var bc = Obj(raw); var cookie = Obj(Get(bc, "cookie")); var reasons = Get(bc, "blockedReasons") as object[];
                if (cookie == null || reasons == null || reasons.Length == 0) continue;
                // only what came back because another site is asking and we can let that site have it - nothing is
                // given that was refused for any other reason
                if (!reasons.All(r => Convert.ToString(r).Contains("SameSite"))) continue;
                // SameSite=None needs Secure, so on a plain-http remote host the cookie is only
                // counted as refused.
                if (!capable) { refused++; continue; }
                var domain = Str(cookie, "domain") ?? uri.Host;
                var path = Str(cookie, "path") ?? "/";
                var a = Args("name", Str(cookie, "name"), "value", Str(cookie, "value") ?? "", "path", path,
                    "secure", true, "sameSite", "None", "httpOnly", Get(cookie, "httpOnly") is bool && (bool)Get(cookie, "httpOnly"));
                if (domain.StartsWith(".")) a["domain"] = domain; else a["url"] = uri.Scheme + "://" + uri.Authority + path;
                var session_ = Get(cookie, "session"); var expires = Get(cookie, "expires");
                // Expiry is copied only for non-session cookies with a positive time; an expires
                // of -1 leaves a session cookie.
                if (!(session_ is bool) || !(bool)session_) if (expires != null) { var t = Convert.ToDouble(expires, System.Globalization.CultureInfo.InvariantCulture); if (t > 0) a["expires"] = t; }
                try {
                    var r = Parse(await Call(session, "Network.setCookie", a));
                    // A reply with success false is logged and not counted; a reply without that
                    // field counts as set.
                    if (Get(r, "success") is bool && !(bool)Get(r, "success")) { log("web frame " + uri.Host + ": cookie " + Str(cookie, "name") + " not set again"); continue; }
                    set++;
                } catch (Exception x) { log("web frame " + uri.Host + ": cookie " + Str(cookie, "name") + ": " + x.Message); }
            }
            if (set > 0) log("web frame " + uri.Host + ": " + set + " cookie(s) of " + (rq[1] ?? "an answer") + " kept with SameSite=None; Secure (refused as third-party otherwise)");
            // Reported once per host for the lifetime of this object, since cookieNoted only
            // grows.
            if (refused > 0 && cookieNoted.Add(uri.Host)) Note("cookies", rq[0], "web frame " + uri.Host + ": its cookies cannot be kept inside the tab (plain http on another PC: SameSite=None needs Secure)");
        }
        /// <summary>
        /// MELTAVIK_WEBTRACE=1 logs every paused request.
        /// </summary>
        private static readonly bool Trace = Environment.GetEnvironmentVariable("MELTAVIK_WEBTRACE") == "1";
        /// <summary>
        /// Every paused request must end in fulfillRequest or continueRequest; id stays non-null
        /// until a fulfill succeeds, and the finally block continues the request otherwise.
        /// </summary>
        private async void OnPaused(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            var session = e.SessionId ?? "";
            string id = null;
            try {
                var d = Parse(e.ParameterObjectAsJson);
                id = Str(d, "requestId");
                var request = Obj(Get(d, "request"));
                var url = Str(request, "url"); var frame = Str(d, "frameId");
                var type = Str(d, "resourceType"); var net = Str(d, "networkId");
                object[] headers = Get(d, "responseHeaders") as object[];
                string inSession;
                // A missing status code is treated as 200.
                var code = Get(d, "responseStatusCode"); int status = code != null ? Convert.ToInt32(code) : 200;
                var thisPage = session.Length == 0 && topFrame != null && frame == topFrame;
                // In the page session every frame but the main one belongs to the tab; in a child
                // session only the frame of a directly attached target does.
                var thisTab = session.Length == 0 ? !thisPage : direct.TryGetValue(session, out inSession) && frame == inSession;
                if (Trace) log("web frames trace: paused " + type + " " + status + " " + url + " net " + net + " work " + (net != null && cookieWork.ContainsKey(session + "|" + net)));
                if (id == null || thisPage || !External(url, out Uri u)) return;
                var failed = Str(d, "responseErrorReason");
                // Aborted loads and failures of nested frames or sub-resources are not reported;
                // the return lets the finally block continue the request.
                if (failed != null) { if (failed != "Aborted" && thisTab && type == "Document") Note("failed", url + "\t" + failed, "web frame " + url + " did not load: " + failed); return; }
                Task work;
                // Gives the cookie re-setting for this network id up to 2 seconds, so cookies are
                // in place before the document goes on; a slower task keeps running unwaited.
                if (net != null && cookieWork.TryGetValue(session + "|" + net, out work)) { await Task.WhenAny(work, Task.Delay(2000)); cookieWork.Remove(session + "|" + net); }
                // Only documents that are not redirects are rewritten; redirects and other types
                // pass unchanged.
                if (headers == null || type != "Document" || (status >= 300 && status < 400)) return;
                var removed = new List<string>(); var keep = new List<object>();
                foreach (var raw in headers) {
                    var h = Obj(raw); var name = Str(h, "name") ?? ""; var value = Str(h, "value") ?? "";
                    if (string.Equals(name, "X-Frame-Options", StringComparison.OrdinalIgnoreCase)) { removed.Add("X-Frame-Options: " + value); continue; }
                    if (string.Equals(name, "Content-Security-Policy", StringComparison.OrdinalIgnoreCase)) {
                        string one, rest = WithoutFrameAncestors(value, out one);
                        if (one != null) { removed.Add(one); if (rest.Length == 0) continue; value = rest; }
                    }
                    // The body is sent back whole through fulfillRequest, so the old encoding and
                    // length headers would no longer describe it.
                    if (name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase) || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                    keep.Add(Args("name", name, "value", value));
                }
                // Nothing refused framing, so the response continues untouched.
                if (removed.Count == 0) return;
                var body = Parse(await Call(session, "Fetch.getResponseBody", Args("requestId", id)));
                var encoded = Get(body, "base64Encoded");
                // fulfillRequest takes base64, so a plain text body is encoded as UTF-8 first.
                var payload = encoded is bool && (bool)encoded ? Str(body, "body") : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Str(body, "body") ?? ""));
                var a = Args("requestId", id, "responseCode", status, "responseHeaders", keep.ToArray(), "body", payload);
                var phrase = Str(d, "responseStatusText"); if (!string.IsNullOrEmpty(phrase)) a["responsePhrase"] = phrase;
                // Clearing id stops the finally block from also continuing the request.
                await Call(session, "Fetch.fulfillRequest", a); id = null;
                var line = "web frame " + u.Host + (thisTab ? "" : " (a frame inside the page)") + ": shown although it refuses to be framed (" + string.Join(", ", removed.ToArray()) + ")";
                // Only the tab's own frames reach the listener; frames nested inside them are only
                // logged.
                if (thisTab) Note("unframed", u.AbsoluteUri + "\t" + string.Join(", ", removed.ToArray()), line); else log(line);
            } catch (Exception x) { log("web frames: " + x.Message); } finally { if (id != null) Resume(session, id); }
        }
        private async void Resume(string session, string id) { try { await Call(session, "Fetch.continueRequest", Args("requestId", id)); } catch (Exception x) { log("web frames: continueRequest: " + x.Message); } }
        /// <summary>
        /// Commas separate policies and semicolons directives. "default-src 'self'; frame-ancestors
        /// 'none', frame-ancestors 'self'" returns "default-src 'self'" with removed holding the
        /// last match, "CSP frame-ancestors 'self'". A policy left empty is dropped whole.
        /// </summary>
        public static string WithoutFrameAncestors(string csp, out string removed) {
            removed = null; var kept = new List<string>();
            foreach (var policy in csp.Split(',')) {
                var left = new List<string>();
                foreach (var d in policy.Split(';')) {
                    var t = d.Trim(); if (t.Length == 0) continue;
                    // Length 15 is that of "frame-ancestors", so the check needs the whole word
                    // and rejects longer directive names.
                    if (t.StartsWith("frame-ancestors", StringComparison.OrdinalIgnoreCase) && (t.Length == 15 || char.IsWhiteSpace(t[15]))) { removed = "CSP " + t; continue; }
                    left.Add(t);
                }
                if (left.Count > 0) kept.Add(string.Join("; ", left.ToArray()));
            }
            return string.Join(", ", kept.ToArray());
        }
        private void OnTopNavigation(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // Navigations to the editor's own host or to non-http schemes are allowed; only
            // external ones are cancelled.
            Uri u; if (!External(e.Uri, out u)) return;
            e.Cancel = true; Note("busted", e.Uri, "a page in the Web pages tab wanted to replace the whole window with " + e.Uri + " - stopped");
        }
        private void OnFrame(object sender, CoreWebView2FrameCreatedEventArgs e) {
            var f = e.Frame; string link = null;
            // Remembers the last URL the frame started, since the completion arguments used below
            // carry no URL.
            f.NavigationStarting += (s, x) => link = x.Uri;
            f.NavigationCompleted += (s, x) => {
                Uri u; if (x.IsSuccess || x.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || link == null || !External(link, out u)) return;
                // The status is read inside a try, so a read that throws leaves 0.
                int code = 0; try { code = x.HttpStatusCode; } catch (Exception) { }
                if (x.WebErrorStatus == CoreWebView2WebErrorStatus.Unknown && code == 0) return;
                // A known error status wins; otherwise, for example, Unknown with 404 gives "HTTP
                // 404", and Unknown with 200 gives "refused to be shown here".
                var why = x.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown ? x.WebErrorStatus.ToString() : code >= 400 ? "HTTP " + code : "refused to be shown here";
                Note("failed", link + "\t" + why, "web frame " + link + " did not load: " + why);
            };
        }
        /// <summary>
        /// The line is always logged first; an exception from the listener is swallowed so it
        /// cannot stop the handler that called Note.
        /// </summary>
        private void Note(string kind, string detail, string line) { log(line); try { tell(kind, detail); } catch (Exception) { } }
    }
}
