/*
 * STAND-IN for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms), which
 * needs Windows and its Edge runtime. It carries the members MeltaVik's editor and player call and
 * draws nothing a browser would: no page is loaded or run. Members marked "stand-in's own" are not
 * WebView2's: through them a test plays the page and the browser (delivers a page message, reads
 * what the host posted, raises a resource request, a navigation, a frame or a DevTools event, and
 * answers the DevTools calls).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0 }
    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }

    public class CoreWebView2Environment
    {
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        { return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers ?? "" }; }
    }
    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        /// <summary>Stand-in's own: the headers as given, CRLF-separated.</summary>
        public string Headers { get; set; }
    }
    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> h;
        internal CoreWebView2HttpRequestHeaders(IDictionary<string, string> h) { this.h = new Dictionary<string, string>(h ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }
        public bool Contains(string name) { return h.ContainsKey(name); }
        public string GetHeader(string name) { string v; return h.TryGetValue(name, out v) ? v : null; }
    }
    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
    }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public int HttpStatusCode { get; internal set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get { return true; } }
    }
    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        public string ParameterObjectAsJson { get; internal set; }
        public string SessionId { get; internal set; }
    }
    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
        internal void Raise(object core, string json, string session)
        {
            var h = DevToolsProtocolEventReceived;
            if (h != null) h(core, new CoreWebView2DevToolsProtocolEventReceivedEventArgs { ParameterObjectAsJson = json, SessionId = session });
        }
    }
    public class CoreWebView2Frame
    {
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>Stand-in's own: the frame starts to load uri; true when a handler cancelled it.</summary>
        public bool RaiseNavigationStarting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            var h = NavigationStarting; if (h != null) h(this, e);
            return e.Cancel;
        }
        /// <summary>Stand-in's own: the frame's load ended.</summary>
        public void RaiseNavigationCompleted(bool success, CoreWebView2WebErrorStatus status, int httpStatus)
        {
            var h = NavigationCompleted;
            if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status, HttpStatusCode = httpStatus });
        }
    }
    public class CoreWebView2FrameCreatedEventArgs : EventArgs
    {
        public CoreWebView2Frame Frame { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly List<Regex> filters = new List<Regex>();
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        readonly List<string> posted = new List<string>();
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;

        public void Navigate(string uri) { Source = uri; }
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }
        public void PostWebMessageAsString(string message) { lock (posted) posted.Add(message); }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        { filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase)); }
        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver r;
            if (!receivers.TryGetValue(eventName, out r)) receivers[eventName] = r = new CoreWebView2DevToolsProtocolEventReceiver();
            return r;
        }
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) { return CallDevToolsProtocolMethodForSessionAsync("", methodName, parametersAsJson); }
        public Task<string> CallDevToolsProtocolMethodForSessionAsync(string sessionId, string methodName, string parametersAsJson)
        {
            lock (DevToolsCalls) DevToolsCalls.Add(methodName + " " + parametersAsJson);
            var answer = DevToolsAnswer;
            return Task.FromResult(answer != null ? answer(sessionId ?? "", methodName, parametersAsJson) ?? "{}" : "{}");
        }

        // The stand-in's own members.
        /// <summary>Stand-in's own: every string the host posted to the page, oldest first.</summary>
        public string[] Posted { get { lock (posted) return posted.ToArray(); } }
        /// <summary>Stand-in's own: the folder a virtual host name was mapped to, or null.</summary>
        public string FolderOf(string hostName) { string f; return folders.TryGetValue(hostName, out f) ? f : null; }
        /// <summary>Stand-in's own: the page posts a string to the host.</summary>
        public void DeliverFromPage(string message)
        {
            var h = WebMessageReceived; if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
        /// <summary>Stand-in's own: the page requests uri; the host's response when a filter takes it, else null.</summary>
        public CoreWebView2WebResourceResponse RaiseResourceRequest(string uri, string method = "GET", IDictionary<string, string> headers = null)
        {
            if (!filters.Any(f => f.IsMatch(uri))) return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = method, Headers = new CoreWebView2HttpRequestHeaders(headers) } };
            var h = WebResourceRequested; if (h != null) h(this, e);
            return e.Response;
        }
        /// <summary>Stand-in's own: the top-level document starts to load uri; true when a handler cancelled it.</summary>
        public bool RaiseNavigationStarting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            var h = NavigationStarting; if (h != null) h(this, e);
            if (!e.Cancel) Source = uri;
            return e.Cancel;
        }
        /// <summary>Stand-in's own: the page made an iframe.</summary>
        public CoreWebView2Frame RaiseFrameCreated()
        {
            var f = new CoreWebView2Frame();
            var h = FrameCreated; if (h != null) h(this, new CoreWebView2FrameCreatedEventArgs { Frame = f });
            return f;
        }
        /// <summary>Stand-in's own: a DevTools event, to the receiver of its name.</summary>
        public void RaiseDevToolsEvent(string eventName, string json, string sessionId = "")
        {
            CoreWebView2DevToolsProtocolEventReceiver r;
            if (receivers.TryGetValue(eventName, out r)) r.Raise(this, json, sessionId);
        }
        /// <summary>Stand-in's own: answers DevTools calls (session, method, parameters) with a JSON result; "{}" without it.</summary>
        public Func<string, string, string, string> DevToolsAnswer;
        /// <summary>Stand-in's own: the DevTools calls made, as "method parameters".</summary>
        public readonly List<string> DevToolsCalls = new List<string>();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The browser control: a plain control that draws nothing of a page.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public Uri Source
        {
            get { return CoreWebView2 != null ? new Uri(CoreWebView2.Source) : null; }
            set { if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri); }
        }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                var h = CoreWebView2InitializationCompleted; if (h != null) h(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.FromResult(0);
        }
    }
}
