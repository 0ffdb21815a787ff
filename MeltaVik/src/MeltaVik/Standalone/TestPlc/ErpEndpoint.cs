using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeltaVik.Standalone.Comm;

namespace MeltaVik.Standalone.TestPlc
{
    /// <summary>
    /// A stand-in ERP for the order-line sample. It is a web server, not a PLC, and has no PLC tags. It serves its board
    /// at / and keeps its own list of orders in Documents\MeltaVik\Samples\Order_Line_ERP\erp-orders.json.
    ///   it calls the machine:  POST /orders {id, customer, product} · GET /orders/{id} · GET /status every 3 s
    ///   the machine calls it:  PUT /api/orders/{id}/done {station} -> 200 {invoice} | 404
    /// Use it or the sample's erp.mjs (Node.js), not both on one port.
    /// </summary>
    public sealed class ErpEndpoint : TestEndpoint
    {
        public override string Key { get { return "erp"; } }
        public override string Title { get { return "ERP (REST)"; } }
        public override string Sample { get { return "Order line with an ERP (REST)"; } }
        public override string HostLabel { get { return "Listen on:"; } }
        public override int DefaultPort { get { return 8090; } }
        public override string OptionLabel { get { return "Machine:"; } }
        public override string DefaultOption { get { return "http://127.0.0.1:8080/api"; } }
        public override int OptionWidth { get { return 200; } }
        public override bool UsesPlcValues { get { return false; } }

        /// <summary>
        /// A new array of delegates is built each time the getter is read; both buttons act on the
        /// running instance's state.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, Action>> Buttons
        {
            get
            {
                return new[]
                {
                    new KeyValuePair<string, Action>("Open the ERP page", delegate
                    {
                        // Url stays null until StartAsync sets it, so this does nothing before the
                        // server starts, and any failure to open the page is ignored.
                        if (Url != null) { try { Process.Start(Url); } catch (Exception) { } }
                    }),
                    new KeyValuePair<string, Action>("Forget the orders", delegate
                    {
                        // Numbering restarts at 1001, and PushOrders overwrites the file with an
                        // empty array and clears every board's list.
                        lock (og) { orders.Clear(); nextId = 1001; }
                        PushOrders();
                        Log("the orders forgotten", 8);
                    }),
                };
            }
        }

        public ErpEndpoint(PlcState st) : base(st) { }

        // Shared by every ERP: a web client must never hang on a connect
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        /// <summary>
        /// The Unix epoch, so Now gives milliseconds since 1970 in UTC.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// seq numbers each logged message and t0 is the instant their t offsets count from;
        /// StartAsync resets both.
        /// </summary>
        private int seq;
        private DateTime t0;

        // All under og: the panel's thread and the connections write to them
        private readonly List<JObject> orders = new List<JObject>();
        /// <summary>
        /// log holds at most 400 messages, because Note drops the oldest; clients holds the open
        /// event streams.
        /// </summary>
        private readonly List<JObject> log = new List<JObject>();
        private readonly List<Client> clients = new List<Client>();
        private readonly object og = new object();
        /// <summary>
        /// A one-slot gate, so whole NewOrder calls run one at a time and one order's add, send and
        /// mark steps never interleave with another's.
        /// </summary>
        private readonly SemaphoreSlim making = new SemaphoreSlim(1, 1);

        // The machine's last known state, and where the machine and this ERP are served
        private JObject machine = new JObject { ["online"] = false, ["text"] = "not asked yet" };
        /// <summary>
        /// machineUrl never ends in a slash, so paths such as /orders are appended to it directly.
        /// </summary>
        private string machineUrl = "";
        private string erpUrl = "";

        // The orders are numbered on from here
        private int nextId = 1001;

        /// <summary>The ERP's own file: Documents\MeltaVik\Samples\Order_Line_ERP\erp-orders.json</summary>
        public static string DataFile
        {
            // MELTAVIK_DOCS, when set and not empty, replaces the documents root; otherwise the
            // Personal folder plus MeltaVik is used.
            get
            {
                string d = Environment.GetEnvironmentVariable("MELTAVIK_DOCS");
                string docs = !string.IsNullOrEmpty(d) ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MeltaVik");
                return Path.Combine(docs, "Samples", "Order_Line_ERP", "erp-orders.json");
            }
        }

        // The board's page, from the program's samples folder
        private static string PageFile
        {
            // The page is read from disk on every request, so an edit to it shows on the next page
            // load.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "Order_Line_ERP", "erp.html"); }
        }

        /// <summary>
        /// The option is not used; the text is the same for every machine address.
        /// </summary>
        public override string Map(string option)
        {
            return "Stand-in ERP, a web server - not a PLC. Its orders are kept beside the sample: Samples\\Order_Line_ERP\\erp-orders.json\r\n" +
                "  it calls the machine (the model's RestServer):  POST /orders {id, customer, product} · GET /orders/{id} · GET /status (3 s)\r\n" +
                "  the machine calls it (RestClient, BaseUrl = here + /api):  PUT /api/orders/{id}/done {station} -> 200 {invoice} | 404\r\n" +
                "The same ERP as the sample's erp.mjs (Node.js): use one of the two, not both on one port.";
        }

        /// <summary>
        /// The order of steps matters: validate the port and the address, load the orders, start
        /// the listener, hook up the shutdown, reset the log, and only then start the loops that
        /// use them.
        /// </summary>
        public override async Task StartAsync(string host, int port, string option)
        {
            // Not a port the program's own comm uses
            string denied = CommHub.DeniedPort(port);
            // Throws before anything is opened, so a refused port leaves no listener behind.
            if (denied != null) throw new InvalidOperationException(denied);

            // The option is the machine's API address, the default when blank
            machineUrl = ((option ?? "").Trim().Length > 0 ? option.Trim() : DefaultOption).TrimEnd('/');
            Uri probe;
            // Only an absolute http or https address passes; anything else stops the start here.
            if (!Uri.TryCreate(machineUrl, UriKind.Absolute, out probe) || (probe.Scheme != "http" && probe.Scheme != "https"))
                throw new InvalidOperationException("Machine is not an http:// address: " + machineUrl);

            // Loaded before listening, so the first board's hello already lists the saved orders.
            Load();  // The orders are kept between sessions

            TcpListener l = new TcpListener(Ip(host), port);
            // Start throws if the port cannot be bound, and that happens before Cts is set or any
            // loop runs.
            l.Start();
            CancellationTokenSource cts = new CancellationTokenSource();
            Cts = cts;
            // Stopping the listener makes the pending accept fail so the accept loop breaks;
            // closing each stream and marking it Dead ends every Events loop.
            cts.Token.Register(delegate
            {
                try { l.Stop(); } catch (Exception) { }
                lock (og)
                {
                    foreach (Client c in clients) { c.Dead = true; try { c.S.Close(); } catch (Exception) { } }
                    clients.Clear();
                }
            });

            // Each message's t is measured in milliseconds from this instant.
            t0 = DateTime.UtcNow;
            seq = 0;
            lock (og) log.Clear();
            ClearSeen();

            string h = host == "0.0.0.0" ? "127.0.0.1" : host;
            Url = "http://" + h + ":" + port + "/";
            erpUrl = "http://" + h + ":" + port + "/api";
            machine = new JObject { ["online"] = false, ["text"] = "not asked yet" };
            Status = "listening · " + orders.Count + " orders";
            Log("ERP at " + Url + " - its API for the machine " + erpUrl + "; the machine: " + machineUrl, 8);

            // The two loops below are not awaited, so StartAsync's task completes once both are
            // launched, and they run until cancellation.
            await Task.Yield();

            // The listener: one task accepts, a task serves each connection
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    TcpClient t;
                    try { t = await l.AcceptTcpClientAsync(); }
                    catch (Exception) { break; }
                    // Small event frames and replies go out at once instead of waiting to be
                    // batched.
                    t.NoDelay = true;
                    // Each connection is served on its own task; Serve swallows its own failures,
                    // so one bad connection never ends the accept loop.
                    Task.Run(() => Serve(t, cts.Token));
                }
            });

            // The machine's state now and every 3 seconds after; each poll also pings the board streams
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    // Polling comes before the first delay, so the machine is asked as soon as the
                    // ERP starts; a cancelled delay ends the loop.
                    await Poll();
                    try { await Task.Delay(3000, cts.Token); }
                    catch (Exception) { break; }
                }
            });
        }

        /// <summary>
        /// Entries that are not JSON objects are skipped, and ids that are not integers are kept
        /// but leave the numbering alone.
        /// </summary>
        private void Load()
        {
            lock (og)
            {
                orders.Clear();
                nextId = 1001;
                try
                {
                    if (File.Exists(DataFile))
                    {
                        foreach (JObject o in JArray.Parse(File.ReadAllText(DataFile)).OfType<JObject>())
                        {
                            orders.Add(o);
                            int n;
                            if (int.TryParse((string)o["id"], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                nextId = Math.Max(nextId, n + 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read or parse error discards any orders already added, so the ERP starts
                    // empty rather than with half a file.
                    Log(DataFile + ": " + ex.Message + " - starting without orders", 8);
                    orders.Clear();
                }
            }
        }

        /// <summary>
        /// The JSON text is built under og from clones, and the file is written outside the lock so
        /// disk I/O never holds it; a failed write is only logged.
        /// </summary>
        private void Save()
        {
            string text;
            lock (og) text = new JArray(orders.Select(delegate(JObject o) { return (JObject)o.DeepClone(); })).ToString(Formatting.Indented);
            try
            {
                // Creates the sample folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
                File.WriteAllText(DataFile, text);
            }
            catch (Exception ex) { Log("orders not saved: " + ex.Message, 8); }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, the unit of created and shipped.
        /// </summary>
        private static long Now { get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; } }

        private JArray OrderList()
        {
            // Newest first by created, and an order without created sorts last as 0; the clones
            // keep callers and the boards from sharing tokens with the live orders.
            lock (og) return new JArray(orders.OrderByDescending(delegate(JObject o) { return (long?)o["created"] ?? 0; })
                .Select(delegate(JObject o) { return (JToken)o.DeepClone(); }));
        }

        private void PushOrders()
        {
            // Every change follows this path: file, then boards, then the panel's status line.
            Save();
            Broadcast(new JObject { ["type"] = "orders", ["orders"] = OrderList() });
            lock (og) Status = "listening · " + orders.Count + " orders · the machine " + (((bool?)machine["online"] ?? false) ? "answers" : "does not answer");
        }

        private void Broadcast(JObject ev)
        {
            // One SSE frame: "data: " plus single-line JSON plus a blank line; Formatting.None
            // keeps the JSON on the one data line the frame needs.
            byte[] b = Encoding.UTF8.GetBytes("data: " + ev.ToString(Formatting.None) + "\n\n");
            // Writes happen on a copy outside og, so a slow board never blocks the order lists; a
            // failed write marks the client Dead and drops it.
            Client[] cs; lock (og) cs = clients.ToArray();
            foreach (Client c in cs)
            {
                if (c.Dead) continue;
                // Per connection, so a ping and an event do not interleave
                try { lock (c.W) { c.S.Write(b, 0, b.Length); c.S.Flush(); } }
                catch (Exception) { c.Dead = true; lock (og) clients.Remove(c); }
            }
        }

        /// <summary>
        /// Blank text becomes JSON null and text that is not JSON becomes a string token, so a
        /// plain reply such as OK is still logged.
        /// </summary>
        private static JToken Parse(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return JValue.CreateNull();
            try { return JToken.Parse(t); } catch (Exception) { return t; }
        }

        /// <summary>
        /// Numbers and time-stamps a message, keeps it, then shows it on the panel and the boards;
        /// example line: "-&gt; POST /api/orders  201  12 ms", with status 0 when none is given.
        /// </summary>
        private void Note(JObject m)
        {
            string line;
            lock (og)
            {
                m["n"] = ++seq;
                m["t"] = (long)(DateTime.UtcNow - t0).TotalMilliseconds;
                log.Add(m);
                // On the 401st message the oldest is dropped, so the log always holds the last
                // 400.
                if (log.Count > 400) log.RemoveAt(0);
            }
            line = ((string)m["dir"] == "out" ? "-> " : "<- ") + m["method"] + " " + m["path"] + "  " + ((int?)m["status"] ?? 0) + "  " + m["ms"] + " ms";
            Seen((string)m["kind"], line);
            Log(line, 14);
            Broadcast(new JObject { ["type"] = "msg", ["msg"] = m });
        }

        /// <summary>
        /// Status 0 with Error set means no HTTP reply came back at all.
        /// </summary>
        private sealed class Answer { public int Status; public JToken Json; public string Error; }

        /// <summary>
        /// The only way requests reach the machine: path is appended to machineUrl, while the
        /// logged path is always shown as /api plus path.
        /// </summary>
        private async Task<Answer> ToMachine(string method, string path, JObject body, string kind)
        {
            DateTime started = DateTime.UtcNow;
            JObject m = new JObject { ["dir"] = "out", ["kind"] = kind, ["method"] = method, ["path"] = "/api" + path, ["req"] = body };
            // Read before the request, because Poll only updates machine after this call returns.
            bool wasOnline = (bool?)machine["online"] ?? false;
            try
            {
                Uri u = new Uri(machineUrl + path);
                // Checked for every request; a refused port goes to the catch below and returns
                // status 0 with its text.
                string denied = CommHub.DeniedPort(u.Port);
                if (denied != null) throw new InvalidOperationException(denied);

                using (HttpRequestMessage rq = new HttpRequestMessage(new HttpMethod(method), u))
                {
                    if (body != null) rq.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage r = await http.SendAsync(rq).ConfigureAwait(false))
                    {
                        string t = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                        m["status"] = (int)r.StatusCode;
                        m["res"] = Parse(t);
                        m["ms"] = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                        // A poll is noted only when the machine was last seen offline, so a run of
                        // good polls leaves one entry, the one where the machine comes back.
                        if (kind != "poll" || !wasOnline) Note(m);  // one ping only of a state that is back
                        return new Answer { Status = (int)r.StatusCode, Json = Parse(t) };
                    }
                }
            }
            catch (Exception ex)
            {
                Exception b = ex.GetBaseException();
                // TaskCanceledException here comes from the 6 s timeout; a refused connection gets
                // its own hint, and every other failure its base message.
                string err = ex is TaskCanceledException ? "no answer in 6 s"
                    : b is SocketException && ((SocketException)b).SocketErrorCode == SocketError.ConnectionRefused ? "nobody listens - is the model open and running in MeltaVik?"
                    : b.Message;
                m["status"] = 0;
                m["res"] = new JObject { ["error"] = err };
                m["ms"] = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                // A failed poll is noted only when the machine was last seen online, so a machine
                // that stays down does not fill the log every 3 s.
                if (kind != "poll" || wasOnline) Note(m);
                return new Answer { Status = 0, Error = err };
            }
        }

        /// <summary>
        /// One order: numbered and kept as new, sent to the machine, then marked sent (with the machine's queue) or
        /// not sent. Each change is pushed to the boards.
        /// </summary>
        private async Task<JObject> NewOrder(string customer, string product)
        {
            await making.WaitAsync().ConfigureAwait(false);
            try
            {
                Answer r;
                JObject order;
                lock (og)
                {
                    // The id is taken and advanced under og, so two orders never share one; an
                    // empty customer or product becomes Customer or Box, cut to 40 characters.
                    order = new JObject { ["id"] = (nextId++).ToString(CultureInfo.InvariantCulture), ["customer"] = Cut(customer, "Customer"),
                        ["product"] = Cut(product, "Box"), ["status"] = "new", ["created"] = Now, ["note"] = "" };
                    orders.Add(order);
                }
                // This first push shows the order as new before the slow call to the machine.
                PushOrders();
                r = await ToMachine("POST", "/orders", new JObject { ["id"] = order["id"], ["customer"] = order["customer"], ["product"] = order["product"] }, "order").ConfigureAwait(false);
                lock (og)
                {
                    // Any 2xx reply counts as sent; a reply such as {"queue": 3} leaves the note
                    // "queue 3".
                    if (r.Status >= 200 && r.Status < 300)
                    {
                        order["status"] = "sent";
                        JObject j = r.Json as JObject;
                        order["note"] = j != null && j["queue"] != null ? "queue " + j["queue"] : "";
                    }
                    else
                    {
                        order["status"] = "not sent";
                        // The note gives the failure text when no reply came, otherwise for
                        // example "HTTP 409".
                        order["note"] = r.Error ?? "HTTP " + r.Status;
                    }
                }
                PushOrders();
                // A clone is returned, so the caller's reply does not share tokens with the live
                // order.
                lock (og) return (JObject)order.DeepClone();
            }
            finally { making.Release(); }
        }

        /// <summary>
        /// Null or empty gives def; anything longer than 40 characters keeps only its first 40.
        /// </summary>
        private static string Cut(string s, string def)
        {
            s = string.IsNullOrEmpty(s) ? def : s;
            return s.Length <= 40 ? s : s.Substring(0, 40);
        }

        // Poll the machine's state and push it to the boards
        private async Task Poll()
        {
            Answer r = await ToMachine("GET", "/status", null, "poll").ConfigureAwait(false);
            JObject st = r.Json as JObject;
            if (r.Status == 200 && st != null)
            {
                JObject m = new JObject { ["online"] = true };
                // Every field of the machine's status is copied after online = true, so a status
                // field named online would replace that value.
                foreach (JProperty p in st.Properties()) m[p.Name] = p.Value;
                machine = m;
            }
            else
            {
                // Any reply other than 200 with a JSON object counts as offline, with the failure
                // text or HTTP code as its text.
                machine = new JObject { ["online"] = false, ["text"] = r.Error ?? "HTTP " + r.Status };
            }
            Broadcast(new JObject { ["type"] = "machine", ["machine"] = machine });
            lock (og) Status = "listening · " + orders.Count + " orders · the machine " + (r.Status == 200 ? "answers" : "does not answer");

            // A small ping on every stream, so a dead board is found
            byte[] b = Encoding.UTF8.GetBytes(": ping\n\n");
            Client[] cs; lock (og) cs = clients.ToArray();
            foreach (Client c in cs)
            {
                try { lock (c.W) { c.S.Write(b, 0, b.Length); c.S.Flush(); } }
                catch (Exception) { c.Dead = true; lock (og) clients.Remove(c); }
            }
            // Counts the copy minus the clients that were just found dead.
            Clients = cs.Count(delegate(Client x) { return !x.Dead; });
        }

        // ------------------------------------------------------------------------------------ the board

        /// <summary>A panel's outbound stream: the hello, then every message as an event</summary>
        private sealed class Client { public Stream S; public readonly object W = new object(); public volatile bool Dead; }

        /// <summary>
        /// Serves requests one after another on one connection for as long as keep-alive is asked;
        /// any failure simply ends the connection.
        /// </summary>
        private async Task Serve(TcpClient t, CancellationToken ct)
        {
            try
            {
                using (t)
                using (NetworkStream ns = t.GetStream())
                using (ct.Register(delegate { try { t.Close(); } catch (Exception) { } }))
                {
                    HttpWire.Reader rd = new HttpWire.Reader(ns);
                    while (!ct.IsCancellationRequested)
                    {
                        HttpWire.Request req;
                        try { req = await HttpWire.ReadRequest(rd, ns, 1 << 20).ConfigureAwait(false); }
                        catch (InvalidDataException ex) { await HttpWire.Write(ns, HttpWire.Json(400, ex.Message), false).ConfigureAwait(false); return; }
                        if (req == null) return;

                        // The query string is cut off before routing: /ui/state?x=1 is routed as
                        // /ui/state.
                        string p = req.Path; int q = p.IndexOf('?');
                        if (q >= 0) p = p.Substring(0, q);

                        // The SSE board: takes the connection and keeps the stream open
                        if (req.Method == "GET" && p == "/events") { await Events(ns, ct).ConfigureAwait(false); return; }

                        HttpWire.Response r;
                        try { r = await Handle(req, p).ConfigureAwait(false); }
                        catch (Exception ex) { r = HttpWire.Json(500, ex.Message); }
                        await HttpWire.Write(ns, r, req.KeepAlive).ConfigureAwait(false);
                        if (!req.KeepAlive) return;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The header and hello are written under c.W before the client joins clients, so no
        /// broadcast can reach the board ahead of its hello; the loop only waits, because Broadcast
        /// and Poll do the writing.
        /// </summary>
        private async Task Events(NetworkStream ns, CancellationToken ct)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\nConnection: keep-alive\r\nServer: MeltaVik\r\n\r\n");
            Client c = new Client { S = ns };
            JObject hello;
            byte[] data;
            lock (og)
            {
                // The hello holds everything a board needs to draw from scratch: both addresses,
                // the orders, the log and the machine's state.
                hello = new JObject { ["type"] = "hello", ["machineUrl"] = machineUrl, ["erpUrl"] = erpUrl,
                    ["orders"] = OrderList(), ["log"] = new JArray(log.Select(delegate(JObject x) { return (JToken)x.DeepClone(); })), ["machine"] = machine };
            }
            data = Encoding.UTF8.GetBytes("data: " + hello.ToString(Formatting.None) + "\n\n");
            lock (c.W) { ns.Write(head, 0, head.Length); ns.Write(data, 0, data.Length); ns.Flush(); }
            lock (og) clients.Add(c);
            Clients = clients.Count;
            while (!c.Dead && !ct.IsCancellationRequested)
            {
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch (Exception) { break; }
            }
            // Removed here too, for a stream that ended through cancellation rather than a failed
            // write.
            lock (og) clients.Remove(c);
        }

        private static HttpWire.Response Send(int status, JToken body) { return new HttpWire.Response { Status = status, Body = body.ToString(Formatting.None) }; }

        /// <summary>
        /// Routes by method and by the path without its query; the board's routes come first, then
        /// the machine's done route, then other /api paths.
        /// </summary>
        private async Task<HttpWire.Response> Handle(HttpWire.Request req, string p)
        {
            HttpWire.Response r;
            // Decoded once as UTF-8 for every route below that reads a body.
            string text = Encoding.UTF8.GetString(req.Body);

            // The board, from the program's samples folder
            if (req.Method == "GET" && (p == "/" || p == "/index.html"))
            {
                if (!File.Exists(PageFile)) return HttpWire.Json(404, "the ERP's page is not there: " + PageFile + " (the program's samples folder)");
                return new HttpWire.Response { Body = File.ReadAllText(PageFile, Encoding.UTF8), Type = "text/html; charset=utf-8" };
            }
            // Answers the browser's icon request with an empty 204 instead of a 404.
            if (req.Method == "GET" && p == "/favicon.ico") return new HttpWire.Response { Status = 204 };

            if (req.Method == "GET" && p == "/ui/state")
            {
                // The same snapshot as the hello, for a board that asks instead of listening.
                lock (og) return Send(200, new JObject { ["orders"] = OrderList(), ["log"] = new JArray(log.Select(delegate(JObject x) { return (JToken)x.DeepClone(); })), ["machine"] = machine });
            }

            // The board's Add button: up to 10 at once, numbered on and sent to the machine
            if (req.Method == "POST" && p == "/ui/orders")
            {
                JObject b = Parse(text) as JObject ?? new JObject();
                // Clamped to 1..10: 25 gives 10, 0 or -3 gives 1, and a missing count gives 1.
                int count = Math.Max(1, Math.Min(10, (int?)b["count"] ?? 1));
                JArray made = new JArray();
                // Awaited one at a time, so the orders are numbered and sent in order.
                for (int i = 0; i < count; i++) made.Add(await NewOrder((string)b["customer"], (string)b["product"]).ConfigureAwait(false));
                return Send(200, made);
            }

            // The board's Ask button: asks the machine for the order and notes the machine's state on it
            if (req.Method == "POST" && p.StartsWith("/ui/ask/", StringComparison.Ordinal))
            {
                // Substring(8) removes "/ui/ask/"; the id is unescaped here and escaped again for
                // the machine's path.
                string id = Uri.UnescapeDataString(p.Substring(8));
                Answer a = await ToMachine("GET", "/orders/" + Uri.EscapeDataString(id), null, "ask").ConfigureAwait(false);
                JObject j = a.Json as JObject;
                bool same = false;
                lock (og)
                {
                    JObject o = orders.FirstOrDefault(delegate(JObject x) { return (string)x["id"] == id; });
                    // The note changes, and the boards are pushed, only when the machine answered
                    // with an object that has a state; the board gets the raw answer either way.
                    if (o != null && j != null && j["state"] != null) { o["note"] = "machine: " + j["state"]; same = true; }
                }
                if (same) PushOrders();
                return Send(200, new JObject { ["status"] = a.Status, ["json"] = a.Json, ["error"] = a.Error });
            }

            // The machine reports an order done: the ERP ships it and answers with the invoice, or 404 for an unknown order
            if ((req.Method == "PUT" || req.Method == "POST") && p.StartsWith("/api/orders/", StringComparison.Ordinal) && p.EndsWith("/done", StringComparison.Ordinal))
            {
                DateTime started = DateTime.UtcNow;
                // 12 is the length of "/api/orders/" and 5 that of "/done": /api/orders/1003/done
                // gives the id 1003.
                string id = Uri.UnescapeDataString(p.Substring(12, p.Length - 12 - 5));
                JToken reqBody = Parse(text);
                int status;
                JObject body;
                bool done = false;
                lock (og)
                {
                    JObject o = orders.FirstOrDefault(delegate(JObject x) { return (string)x["id"] == id; });
                    done = o != null;
                    // An unknown id gets a 404 and changes no order.
                    if (o == null) { status = 404; body = new JObject { ["error"] = "the ERP has no order " + id }; }
                    else
                    {
                        JObject jb = reqBody as JObject;
                        // A second done report for the same id marks the order again with a new
                        // shipped time.
                        o["status"] = "shipped";
                        o["invoice"] = "INV-" + id;
                        o["shipped"] = Now;
                        // The station from the body, or ? when there is none.
                        o["note"] = "station " + (jb != null && jb["station"] != null ? (string)jb["station"] : "?");
                        status = 200;
                        body = new JObject { ["invoice"] = "INV-" + id, ["next"] = "ship" };
                    }
                }
                // Every done report is logged, including the 404s.
                Note(new JObject { ["dir"] = "in", ["kind"] = "done", ["method"] = req.Method, ["path"] = p, ["req"] = reqBody,
                    ["status"] = status, ["res"] = body, ["ms"] = (long)(DateTime.UtcNow - started).TotalMilliseconds });
                if (done) PushOrders();
                return Send(status, body);
            }

            // Other /api paths are logged as misses, so a wrong machine route shows on the board;
            // other unknown paths are not logged.
            if (p.StartsWith("/api/", StringComparison.Ordinal))
            {
                Note(new JObject { ["dir"] = "in", ["kind"] = "other", ["method"] = req.Method, ["path"] = p,
                    ["req"] = Parse(text), ["status"] = 404, ["res"] = new JObject { ["error"] = "no such route" }, ["ms"] = 0 });
                return HttpWire.Json(404, "no route " + req.Method + " " + p);
            }

            r = HttpWire.Json(404, "not found");
            return r;
        }
    }
}
