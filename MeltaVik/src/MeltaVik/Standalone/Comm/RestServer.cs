/*
 * Runs a small HTTP listener that turns each incoming request into an "rq" message for the model,
 * sent through the hub, and writes the model's matching reply back as the HTTP response. The
 * constructor binds the port and starts the accept loop. Each connection then gets its own task,
 * which reads requests one after another for as long as keep-alive holds. Handle pairs a request
 * with its reply through a generated id kept in the pending map, and OnReply, called from the
 * hub's read loop, completes that entry. Credentials are checked against a secret that is fetched
 * once and cached until Update or Forget clears it, and Dispose answers every request still
 * waiting with 503.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// A plain http:// server that passes every call to one of the model's blocks: the call
    /// becomes a question ("rq") for the block named in the config, the model's formulas
    /// answer it, and the answer goes back to whoever asked.
    ///
    /// There can be a lock on it: "none", "bearer token" (the Authorization header), "API key"
    /// (a header of its own) or "basic". The secret is looked up in the stored logins, else
    /// asked for on this PC. A model that answers nothing costs the caller the block's Timeout
    /// (504), not a hang.
    /// </summary>
    public sealed class RestServer : IDisposable
    {
        public const int DefaultPort = 8080;
        /// <summary>
        /// 1,048,576 bytes, the body limit handed to HttpWire.ReadRequest for every request.
        /// </summary>
        public const int MaxBody = 1024 * 1024;

        /// <summary>
        /// Static, so ids such as "h1" and "h2" are unique across every server in the process;
        /// Interlocked is needed because Handle runs on many connection tasks at once.
        /// </summary>
        static int nextId;

        readonly CommHub hub;
        Config cfg;
        TcpListener listener;
        volatile bool disposed;
        string secret; // the Password, once looked up or asked; null until then
        /// <summary>
        /// Requests waiting for the model, keyed by id. OnReply, the timeout branch of Handle and
        /// Dispose all remove entries with TryRemove, so only one of them gets to settle a given
        /// request.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> pending =
            new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();

        public RestServer(CommHub hub, Config c)
        {
            this.hub = hub;
            cfg = c;
            try
            {
                // The Address with DefaultPort is resolved to the endpoint that both the port
                // check and the listener use.
                var ep = TextServer.Endpoint(c.Address, DefaultPort);
                var why = CommHub.DeniedPort(ep.Port);
                // A denied port leaves listener null and starts no accept loop; the object still
                // exists, so Update, Forget and Dispose keep working.
                if (why != null) { State("error", why); return; }
                where = (c.Address.StartsWith(":") ? "every network card" : ep.Address.ToString())
                    + ":" + ep.Port;
                listener = new TcpListener(ep);
                listener.Start();
                // The accept loop runs on the thread pool, so the constructor returns as soon as
                // the listener has started.
                Task.Run(Accept);
                State("listening", "http://" + where + c.Base
                    + (c.Auth != "none" ? " (" + c.Auth + ")" : ""));
            }
            catch (Exception e) { State("error", e.Message); listener = null; }
        }

        public string Address { get { return cfg.Address; } }

        /// <summary>
        /// Filled in by the constructor, e.g. "every network card:8080" when Address starts with
        /// ":", otherwise the bound IP and port; used only in the listening message.
        /// </summary>
        string where = "";

        /// <summary>
        /// Base and Timeout changes take effect on the next request, because Handle copies cfg once
        /// at its start.
        /// </summary>
        public void Update(Config c)
        {
            if (c.Auth != cfg.Auth || c.User != cfg.User) secret = null; // whose password is asked for changed
            cfg = c;
        }

        /// <summary>
        /// The next request that needs credentials fetches the secret again through
        /// RestSecrets.Get.
        /// </summary>
        public void Forget() { secret = null; }

        async Task Accept()
        {
            // Dispose sets disposed and stops the listener, so the pending accept throws and the
            // catch turns that into a break; other accept errors are simply retried.
            while (!disposed)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { if (disposed) break; continue; }
                // Not awaited: each connection is served concurrently, and Serve swallows its own
                // exceptions.
                Task.Run(() => Serve(c));
            }
        }

        async Task Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (var ns = c.GetStream())
                {
                    c.NoDelay = true; // one small packet per way, not a wait for the packet to fill
                    var rd = new HttpWire.Reader(ns);
                    // Requests on one connection are handled strictly in order: the next request
                    // is read only after the previous response has been written.
                    while (!disposed)
                    {
                        HttpWire.Request req;
                        try { req = await HttpWire.ReadRequest(rd, ns, MaxBody).ConfigureAwait(false); }
                        catch (System.IO.InvalidDataException e)
                        {
                            // A malformed request gets a 400 without keep-alive, and the
                            // connection then ends.
                            await HttpWire.Write(ns, HttpWire.Json(400, e.Message), false).ConfigureAwait(false);
                            break;
                        }
                        if (req == null) break;
                        HttpWire.Response r;
                        // An exception from Handle becomes a 500, so the caller still receives an
                        // answer on this connection.
                        try { r = await Handle(req).ConfigureAwait(false); }
                        catch (Exception e) { r = HttpWire.Json(500, "internal error: " + e.Message); }
                        bool keep = req.KeepAlive;
                        await HttpWire.Write(ns, r, keep).ConfigureAwait(false);
                        if (!keep) break;
                    }
                }
            }
            catch (Exception) { } // a client that went away
        }

        async Task<HttpWire.Response> Handle(HttpWire.Request req)
        {
            // A local copy keeps one request on one config, even if Update swaps cfg while this
            // method awaits.
            var c = cfg;
            // OPTIONS is answered before any credential check and never reaches the model.
            if (req.Method == "OPTIONS")
                return new HttpWire.Response { Status = 204 }
                    .Header("Allow", "GET, POST, PUT, PATCH, DELETE, OPTIONS");
            if (c.Auth != "none")
            {
                var why = await Authorized(c, req).ConfigureAwait(false);
                if (why != null)
                    return HttpWire.Json(401, why)
                        .Header("WWW-Authenticate", c.Auth == "basic" ? "Basic realm=\"meltavik\"" : "Bearer realm=\"meltavik\"");
            }

            var id = "h" + Interlocked.Increment(ref nextId);
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = tcs;
            var hs = new JObject();
            // Names that differ only in case collapse to one entry, and the later one wins.
            foreach (var h in req.Headers) hs[h.Key.ToLowerInvariant()] = h.Value; // one lower-case name each
            hub.Send(new JObject
            {
                ["op"] = "rq", ["b"] = c.Name, ["id"] = id,
                ["method"] = req.Method, ["target"] = req.Path,
                ["headers"] = hs, ["body"] = System.Text.Encoding.UTF8.GetString(req.Body),
            });
            // With Timeout 5000, a model that stays silent for 5 s lets the delay win.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(c.Timeout)).ConfigureAwait(false);
            if (done != tcs.Task)
            {
                TaskCompletionSource<JObject> x;
                // TryRemove decides the race with OnReply. If it succeeds, "rgone" tells the model
                // to drop the question. If it fails, OnReply removed the entry, and an answer that
                // is already set is used below instead of the 504.
                if (pending.TryRemove(id, out x))
                    hub.Send(new JObject { ["op"] = "rgone", ["b"] = c.Name, ["id"] = id });
                if (!tcs.Task.IsCompleted)
                    return HttpWire.Json(504, "the simulation did not answer within " + c.Timeout
                        + " ms - is it running? (" + c.Name + "'s Timeout)");
            }
            // TaskCreationOptions.RunContinuationsAsynchronously above: the reply comes off the
            // hub's read loop, and must not run the rest of this method there - it writes back to
            // the caller. A slow or dead caller would otherwise back into the loop.
            var m = await tcs.Task.ConfigureAwait(false);
            // Any field the model leaves out falls back: status 200, an empty body, JSON as the
            // type.
            var r = new HttpWire.Response
            {
                Status = m.Value<int?>("status") ?? 200,
                Body = (string)m["body"] ?? "",
                Type = (string)m["type"] ?? "application/json; charset=utf-8",
            };
            var ah = m["headers"] as JObject;
            // The model's headers are added after the defaults; a null value is sent as an empty
            // string.
            if (ah != null) foreach (var h in ah.Properties()) r.Header(h.Name, (string)h.Value ?? "");
            return r;
        }

        /// <summary>The finished question's answer, from the hub's read loop. Unknown id
        /// (the caller's wait ended first, or a second answer) is simply no: one already won.</summary>
        public bool OnReply(JObject m)
        {
            TaskCompletionSource<JObject> tcs;
            // A reply without an id is looked up as "", which never matches, because every id
            // starts with "h".
            if (!pending.TryRemove((string)m["id"] ?? "", out tcs)) return false;
            tcs.TrySetResult(m);
            return true;
        }

        async Task<string> Authorized(Config c, HttpWire.Request req)
        {
            // A single read of the field, so a concurrent Forget cannot turn it null halfway
            // through this check.
            var s = secret;
            if (s == null)
            {
                s = await RestSecrets.Get(hub, "rest:" + c.Address, c.User, c.Name).ConfigureAwait(false);
                secret = s; // null = declined: the next call asks again
            }
            if (string.IsNullOrEmpty(s))
                return c.Name + " has no secret yet (Auth " + c.Auth + "): the program asks for it on this PC";
            var auth = req.H("Authorization") ?? "";
            string got = null;
            if (c.Auth == "bearer token")
            {
                if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    got = auth.Substring(7).Trim();
            }
            else if (c.Auth == "API key") got = req.H(c.KeyHeader);
            else if (c.Auth == "basic" && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Substring(6) skips "Basic ". The decoded text is split at its first colon,
                    // so the password may itself contain colons, while the user part must equal
                    // c.User exactly.
                    var raw = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(auth.Substring(6).Trim()));
                    int i = raw.IndexOf(':');
                    if (i >= 0 && raw.Substring(0, i) == c.User) got = raw.Substring(i + 1);
                }
                catch (Exception) { } // not base64 - wrong credentials, which it is
            }
            // A header that is present but wrong reports "wrong credentials", and an absent one
            // "no credentials".
            return got != null && RestSecrets.Same(got, s)
                ? null
                : (got == null ? "no credentials (" + c.Auth + ")" : "wrong credentials");
        }

        /// <summary>
        /// Every state change goes both to the log and, as "sstate", to the model; clients is
        /// always 0 here.
        /// </summary>
        void State(string st, string msg)
        {
            hub.Log(cfg.Name + ": " + st + " - " + msg);
            hub.Send(new JObject
            {
                ["op"] = "sstate", ["b"] = cfg.Name, ["state"] = st, ["msg"] = msg, ["clients"] = 0,
            });
        }

        public void Dispose()
        {
            // Set before Stop, so the accept loop sees it as soon as the stopped listener makes
            // the accept throw.
            disposed = true;
            try { if (listener != null) listener.Stop(); }
            catch (Exception) { }
            listener = null;
            // A snapshot of the keys, because entries are removed during the loop; every waiting
            // Handle returns this 503 body.
            foreach (var id in pending.Keys.ToList())
            {
                TaskCompletionSource<JObject> tcs;
                if (pending.TryRemove(id, out tcs))
                    tcs.TrySetResult(new JObject { ["status"] = 503, ["body"] = "{\"error\":\"the model closed or changed\"}" });
            }
        }

        public sealed class Config
        {
            public string Name, Address;
            public string Base = "/api";
            public string Auth = "none";
            public string User = "", KeyHeader = "X-API-Key";
            public int Timeout = 5000; // 5 s: the "not even running" guard
            /// <summary>
            /// Address is trimmed. Timeout has a floor of 100 ms: 20 becomes 100, and a missing
            /// value becomes 5000. A missing name stays null.
            /// </summary>
            public static Config Parse(JObject o)
            {
                return new Config
                {
                    Name = (string)o["name"],
                    Address = ((string)o["address"] ?? "").Trim(),
                    Base = (string)o["base"] ?? "/api",
                    Auth = (string)o["auth"] ?? "none",
                    User = (string)o["user"] ?? "",
                    KeyHeader = (string)o["keyHeader"] ?? "X-API-Key",
                    Timeout = Math.Max(100, o.Value<int?>("timeout") ?? 5000),
                };
            }
        }
    }
}
