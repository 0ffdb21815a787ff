/*
 * Receives JSON envelopes from the model, handles them one at a time by their op field, and keeps
 * one worker per Connection block, stream server and REST block in step with the latest
 * configuration. A config envelope may first pass through ConfigGate. Configure then rebuilds or
 * updates the Runners, and ConfigureStreams splits the stream entries between text servers, REST
 * blocks and the remaining stream servers. REST blocks open only after AskNet approves a
 * description of them; only one question is open at a time, and the newest configuration waits for
 * its answer. Outgoing envelopes go through Send, which tries the HostLink first and falls back to
 * the post callback. A static holder list shared by every hub in the process keeps two models from
 * opening the same connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>The model's communication: the Connection blocks the model holds.
    /// One loop per block talks while the model runs. One global clock
    /// (<see cref="CommHub.Now"/>) stamps the samples sent to the model.</summary>
    public sealed partial class CommHub : IDisposable
    {
        /// <param name="post">delivers a JSON envelope towards the model when the link cannot.</param>
        public CommHub(Action<string> post) { this.post = post; try { link = new HostLink(OnMessage, Resync); } catch (Exception) { link = null; } }

        /// <summary>The address the process is reachable at. Null when the link could not be started.</summary>
        public string LinkUrl { get { return link != null ? link.Url : null; } }
        /// <summary>True while the link is up.</summary>
        public bool LinkUp { get { return link != null && link.Up; } }

        /// <summary>
        /// Milliseconds on one static stopwatch, so every hub and runner in the process stamps
        /// samples on the same monotonic scale.
        /// </summary>
        public static double Now { get { return clock.Elapsed.TotalMilliseconds; } }

        /// <summary>Feeds the last configuration again, so a changed gate is applied.</summary>
        public void Reapply() { lock (gate) { if (lastConfig != null) Take((JObject)lastConfig.DeepClone()); } }
        /// <summary>
        /// Guards every dictionary and the REST-ask fields below. OnMessage, Reapply, Resync,
        /// Relink, Dispose and the AskNet continuation all take it, so envelopes and
        /// reconfigurations never run at the same time.
        /// </summary>
        private readonly object gate = new object();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        // The ports this run must not open (MELTAVIK_COMM_DENY).
        private static readonly System.Collections.Generic.HashSet<int> denied = DenyList();
        /// <summary>
        /// Write envelopes for blocks that have no Runner yet, keyed by block name. Only the latest
        /// one per block is kept, and Configure replays or drops them.
        /// </summary>
        private readonly Dictionary<string, JObject> early = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Runner> runners = new Dictionary<string, Runner>();
        private readonly Dictionary<string, LidarServer> streams = new Dictionary<string, LidarServer>();
        private readonly Dictionary<string, TextServer> texts = new Dictionary<string, TextServer>();
        private readonly Dictionary<string, RestServer> rservers = new Dictionary<string, RestServer>();
        private readonly Dictionary<string, RestClient> rclients = new Dictionary<string, RestClient>();
        /// <summary>
        /// Question texts, as built in ConfigureRest, that AskNet approved; an identical later REST
        /// configuration opens without asking again.
        /// </summary>
        private readonly HashSet<string> netAllowed = new HashSet<string>();
        private string netAsking;          // the network blocks an ask is open for (null is none)
        private string netRefused;         // an ask that was said no to — stop asking again
        private JArray restWaiting;        // a config that arrived while the model was asking
        private readonly Action<string> post;
        private readonly HostLink link;
        /// <summary>Ask before REST blocks use the network; the question lists them.</summary>
        public Func<string, Task<bool>> AskNet;
        public Func<TrustQuestion, Task<string>> AskTrust;
        public Func<LoginQuestion, Task<LoginAnswer>> AskLogin;
        /// <summary>May change a config before it is applied; a returned null keeps the original.</summary>
        public Func<JObject, JObject> ConfigGate;
        /// <summary>
        /// Copy of the last config envelope before ConfigGate changed it. It is stored only while a
        /// gate is set, and Reapply feeds it through again.
        /// </summary>
        private JObject lastConfig;
        /// <summary>Sees every envelope: true for one going out, false for one coming in.</summary>
        public Action<JObject, bool> Tap;
        // The runners that hold a connection, across every hub of this process: a block
        // must not open what another model's block already holds.
        private static readonly object holdGate = new object();
        /// <summary>
        /// Held adds entries when it finds no clash, and Release removes them.
        /// </summary>
        private static readonly List<Runner> holders = new List<Runner>();

        /// <summary>
        /// Handed to HostLink as its resync callback. It re-sends each runner's current state and
        /// clears its problem key, so that runner's next poll re-sends its problems too.
        /// </summary>
        private void Resync()
        {
            lock (gate)
                foreach (Runner r in runners.Values) r.Resend();
        }

        /// <summary>
        /// An address starting with rest: only makes every REST server and client Forget. Any other
        /// address restarts the OPC UA runners whose server matches by Logins.SameServer, or every
        /// OPC UA runner when the address is null.
        /// </summary>
        public void Relink(string address)
        {
            if (address != null && address.StartsWith("rest:", StringComparison.Ordinal))
            {
                lock (gate)
                {
                    foreach (RestServer s in rservers.Values) s.Forget();
                    foreach (RestClient c in rclients.Values) c.Forget();
                }
                return;
            }
            lock (gate)
                foreach (Runner r in runners.Values)
                    if (r.Cfg.Protocol == "OPC UA" && (address == null || Logins.SameServer(r.Cfg.Address, address)))
                        r.Relink();
        }

        internal void Send(JObject o)
        {
            // The tap sees the envelope before serialization, and its exceptions are swallowed so
            // an observer cannot stop delivery.
            if (Tap != null) { try { Tap(o, true); } catch (Exception) { } }
            string text;
            try { text = o.ToString(Formatting.None); }
            catch (Exception) { return; }
            // When there is no link or its Send returns false, the text goes to the post callback
            // instead; an exception there drops the envelope.
            if (link != null && link.Send(text)) return;
            try { post(text); } catch (Exception) { }
        }

        /// <summary>
        /// Returns a refusal text when a runner of another hub already holds the same connection;
        /// otherwise it registers me and returns null. A match needs equal protocol and options and
        /// the same address, trimmed and compared without case. Runners of the same hub never clash
        /// with each other.
        /// </summary>
        private static string Held(Runner me)
        {
            // A signal is identified by its address, or by its name when the address is empty.
            Func<Signal, string> id = (s) => string.IsNullOrEmpty(s.Address) ? (s.Name ?? "") : s.Address;
            lock (holdGate)
            {
                foreach (Runner other in holders)
                {
                    if (other == me || other.Hub == me.Hub) continue;
                    BlockConfig far = other.Cfg, self = me.Cfg;
                    if (far.Protocol != self.Protocol || far.Options != self.Options) continue;
                    if (!string.Equals((far.Address ?? "").Trim(), (self.Address ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    // A TCP or UDP connection is the whole port; other protocols clash only
                    // when both blocks write the same signal.
                    bool exclusive = far.Protocol == "TCP" || far.Protocol == "UDP";
                    // Only written signals (Read false) are compared, and empty ids never clash.
                    // Example: two S7 blocks at the same address that both write address
                    // DB1.DBX0.0 clash, and DB1.DBX0.0 is named; if one of them only reads it,
                    // both may connect.
                    string clash = exclusive ? null
                        : far.Signals.Where(s => !s.Read).Select(id)
                              .FirstOrDefault(x => x.Length > 0 && self.Signals.Any(t => !t.Read
                                                     && string.Equals(id(t), x, StringComparison.OrdinalIgnoreCase)));
                    if (exclusive || clash != null)
                        return "not opened: " + other.Hub.Title() + " (its block " + far.Name + ") is connected to " + far.Protocol + " " + far.Address
                            + (exclusive ? "" : " and writes the same signals (" + clash + " ...)") + " - disconnect it there; this block then connects by itself";
                }
                // Loop calls Held on every reconnect, and the Contains check keeps a single entry
                // per runner.
                if (!holders.Contains(me)) holders.Add(me);
                return null;
            }
        }
        private static void Release(Runner me) { lock (holdGate) holders.Remove(me); }

        public void OnMessage(string json)
        {
            // Parse exceptions are not caught here and reach the caller. The lock is taken only
            // for a well-formed object.
            JObject m = JObject.Parse(json);
            lock (gate) Take(m);
        }

        /// <summary>
        /// Handles one envelope by its op; callers hold gate. Envelopes that name an unknown block
        /// are dropped, except write (parked in early) and rc and browse (answered with an error).
        /// </summary>
        private void Take(JObject m)
        {
            string op = (string)m["op"];
            // The original is saved before the gate runs, so Reapply can pass it through a changed
            // gate. A null from the gate keeps the envelope as received.
            if (op == "config" && ConfigGate != null)
            {
                lastConfig = (JObject)m.DeepClone();
                m = ConfigGate(m) ?? m;
            }
            // The tap sees the incoming envelope after the gate, which is what gets applied.
            if (Tap != null) { try { Tap(m, false); } catch (Exception) { } }
            if (op == "config")
            {
                Configure((JArray)m["blocks"] ?? new JArray());
                // This runs even when the streams key is absent. A null list then closes every
                // stream, text and REST server.
                ConfigureStreams((JArray)m["streams"]);
                return;
            }
            if (op == "scan")
            {
                LidarServer s;
                if (streams.TryGetValue((string)m["b"] ?? "", out s)) s.OnScan(m);
            }
            else if (op == "stx")
            {
                TextServer t;
                if (texts.TryGetValue((string)m["b"] ?? "", out t)) t.OnSend(m);
            }
            else if (op == "rp")
            {
                RestServer s;
                // A reply goes first to the server it names. When that server is unknown or does
                // not accept the reply, every server is offered it until one accepts.
                if (!rservers.TryGetValue((string)m["b"] ?? "", out s) || !s.OnReply(m))
                    foreach (RestServer any in rservers.Values)
                        if (any.OnReply(m)) return;
            }
            else if (op == "rc")
            {
                RestClient c;
                if (rclients.TryGetValue((string)m["b"] ?? "", out c)) { c.OnCall(m); return; }
                // A call with no open client is answered at once with status 0, so the model does
                // not wait. The error text tells a network refusal apart from a client that is not
                // open.
                Send(new JObject { ["op"] = "rr", ["b"] = m["b"], ["id"] = m["id"], ["status"] = 0,
                    ["error"] = netRefused != null ? "not allowed to use the network (asked when the model opened)" : "the client is not open yet" });
            }
            else if (op == "write")
            {
                Runner r;
                // Writes for a block without a runner are parked in early, one per block name, the
                // latest replacing any older one.
                if (!runners.TryGetValue((string)m["b"] ?? "", out r)) { early[(string)m["b"] ?? ""] = m; return; }
                if (m["raw"] != null)
                {
                    // The raw frame is decoded from base64 when enc is b64; otherwise it is the
                    // text's UTF-8 bytes. It replaces any frame the runner has not sent yet.
                    r.QueueRaw((string)m["enc"] == "b64" ? Convert.FromBase64String((string)m["raw"]) : Encoding.UTF8.GetBytes((string)m["raw"]));
                    return;
                }
                r.Queue((JObject)m["d"]);
            }
            else if (op == "peek")
            {
                Runner r;
                if (!runners.TryGetValue((string)m["b"], out r)) return;
                // Each item becomes an address paired with its type, or with an empty type when
                // none is given.
                r.Peek(m.Value<int>("id"), ((JArray)m["items"] ?? new JArray())
                    .Select(x => new KeyValuePair<string, string>((string)x["address"], (string)x["type"] ?? "")).ToList());
            }
            else if (op == "browse")
            {
                Runner r;
                string block = (string)m["b"];
                int id = m.Value<int>("id");
                if (runners.TryGetValue(block, out r)) { r.Browse(id, (string)m["path"] ?? ""); return; }
                Send(new JObject { ["op"] = "browse", ["b"] = block, ["id"] = id, ["err"] = "no such Connection block" });
            }
        }

        /// <summary>
        /// Builds a BlockConfig with these defaults: cycle 20 ms and at least 1, frame at least 0,
        /// send mode cycle unless it is change, security None, trust ask unless it is any, user
        /// trimmed. Signals default to read and type REAL, and types are upper-cased, so real and
        /// REAL are the same.
        /// </summary>
        public static BlockConfig Parse(JObject b)
        {
            var c = new BlockConfig
            {
                Name = (string)b["name"],
                Protocol = (string)b["protocol"],
                Address = (string)b["address"] ?? "",
                Options = (string)b["options"] ?? "",
                Cycle = Math.Max(1, b.Value<int?>("cycle") ?? 20),
                Payload = (string)b["payload"] ?? "",
                Frame = Math.Max(0, b.Value<int?>("frame") ?? 0),
                Send = (string)b["send"] == "change" ? "change" : "cycle",
                Security = (string)b["security"] ?? "None",
                User = ((string)b["user"] ?? "").Trim(),
                Trust = (string)b["trust"] == "any" ? "any" : "ask"
            };
            foreach (JObject s in (JArray)b["signals"] ?? new JArray())
                c.Signals.Add(new Signal
                {
                    Name = (string)s["name"],
                    Dir = (string)s["dir"] == "write" ? "write" : "read",
                    Type = ((string)s["type"] ?? "REAL").ToUpperInvariant(),
                    Address = (string)s["address"] ?? ""
                });
            return c;
        }

        /// <summary>
        /// Runners whose names are gone are disposed first. A block whose link is unchanged
        /// (SameLink) keeps its runner and connection: only its signals, cycle, frame and send mode
        /// change, and its state is re-sent. Any other change disposes the old runner and starts a
        /// new one, which connects again.
        /// </summary>
        private void Configure(JArray blocks)
        {
            List<BlockConfig> cfgs = blocks.Select(b => Parse((JObject)b)).ToList();
            foreach (string name in runners.Keys.ToList())
                if (!cfgs.Any(c => c.Name == name)) { runners[name].Dispose(); runners.Remove(name); }
            foreach (BlockConfig c in cfgs)
            {
                Runner r;
                if (runners.TryGetValue(c.Name, out r) && r.Cfg.SameLink(c)) { r.Update(c); r.Resend(); }
                else
                {
                    if (r != null) r.Dispose();
                    runners[c.Name] = new Runner(this, c);
                }
            }
            // Writes that arrived before their block existed.
            foreach (string key in early.Keys.ToList())
            {
                JObject m = early[key];
                // Each entry is removed before it is replayed. A write whose block still has no
                // runner is lost rather than kept for a later configuration.
                early.Remove(key);
                if (runners.ContainsKey(key)) Take(m);
            }
        }

        /// <summary>
        /// Entries without a name are ignored. A stream server is rebuilt only when its address
        /// changes; otherwise it is updated in place.
        /// </summary>
        private void ConfigureStreams(JArray list)
        {
            JArray all = list ?? new JArray();
            ConfigureTexts(all.Where(x => (string)x["protocol"] == "tcp-text")
                .Select(x => TextServer.Config.Parse((JObject)x)).Where(c => !string.IsNullOrEmpty(c.Name)).ToList());
            ConfigureRest(new JArray(all.Where(x => ((string)x["protocol"] ?? "").StartsWith("rest-"))));
            List<LidarServer.Config> lidars = all.Where(x => (string)x["protocol"] != "tcp-text" && !((string)x["protocol"] ?? "").StartsWith("rest-"))
                .Select(x => LidarServer.Config.Parse((JObject)x)).Where(c => !string.IsNullOrEmpty(c.Name)).ToList();
            foreach (string name in streams.Keys.ToList())
                if (!lidars.Any(c => c.Name == name)) { streams[name].Dispose(); streams.Remove(name); }
            foreach (LidarServer.Config c in lidars)
            {
                LidarServer s;
                if (streams.TryGetValue(c.Name, out s) && s.Address == c.Address) s.Update(c);
                else
                {
                    if (s != null) s.Dispose();
                    streams[c.Name] = new LidarServer(this, c);
                }
            }
        }

        private void ConfigureTexts(List<TextServer.Config> cfgs)
        {
            foreach (string name in texts.Keys.ToList())
                if (!cfgs.Any(c => c.Name == name)) { texts[name].Dispose(); texts.Remove(name); }
            foreach (TextServer.Config c in cfgs)
            {
                TextServer t;
                // A text server is rebuilt when its address or port changed, and updated in place
                // otherwise.
                if (texts.TryGetValue(c.Name, out t) && t.Address == c.Address && t.Port == c.Port) t.Update(c);
                else
                {
                    if (t != null) t.Dispose();
                    texts[c.Name] = new TextServer(this, c);
                }
            }
        }

        /// <summary>
        /// The question text lists each REST block on its own line, sorted so the same blocks
        /// always give the same text. An address starting with a colon, such as :8080, reads as
        /// every network card:8080.
        /// </summary>
        private void ConfigureRest(JArray list)
        {
            string what = string.Join("\n", list.Select(x => (string)x["protocol"] == "rest-server"
                    ? "REST server " + (string)x["name"] + ": listens on " + (((string)x["address"] ?? "").StartsWith(":") ? "every network card" + (string)x["address"] : (string)x["address"])
                    : "REST client " + (string)x["name"] + ": calls " + (string)x["base"])
                .OrderBy(t => t, StringComparer.Ordinal));
            // Asks only when there are REST blocks, a handler is set and this exact text was not
            // allowed before. With no REST blocks, the empty list goes straight to ApplyRest and
            // closes them all.
            if (what.Length > 0 && AskNet != null && !netAllowed.Contains(what))
            {
                // The newest list always waits here, so the last configuration received during an
                // open question is the one applied when the answer comes.
                restWaiting = list;
                // A text that was refused is not asked again: its blocks are closed and reported
                // as errors. A changed set of blocks gives a different text and is asked afresh.
                if (what == netRefused) { RestRefused(list); return; }
                if (netAsking != null) return;
                netAsking = what;
                AskNet(what).ContinueWith(t =>
                {
                    lock (gate)
                    {
                        // Anything but a completed true answer, including a faulted or cancelled
                        // ask, counts as a refusal.
                        if (t.Status == TaskStatus.RanToCompletion && t.Result) netAllowed.Add(what);
                        else netRefused = what;
                        netAsking = null;
                        JArray waiting = restWaiting;
                        restWaiting = null;
                        // Running ConfigureRest again with the waiting list applies it, refuses
                        // it, or asks again when the blocks changed while the question was open.
                        if (waiting != null) ConfigureRest(waiting);
                    }
                });
                return;
            }
            restWaiting = null;
            ApplyRest(list);
        }

        /// <summary>
        /// Closes every REST block and reports each listed one to the model as an error with no
        /// clients.
        /// </summary>
        private void RestRefused(JArray list)
        {
            ApplyRest(new JArray());
            foreach (JToken b in list)
                Send(new JObject { ["op"] = "sstate", ["b"] = b["name"], ["state"] = "error",
                    ["msg"] = "not opened: not allowed when the model opened (open it again to be asked again)", ["clients"] = 0 });
        }

        private void ApplyRest(JArray list)
        {
            List<RestServer.Config> servers = list.Where(x => (string)x["protocol"] == "rest-server")
                .Select(x => RestServer.Config.Parse((JObject)x)).Where(c => !string.IsNullOrEmpty(c.Name)).ToList();
            List<RestClient.Config> clients = list.Where(x => (string)x["protocol"] == "rest-client")
                .Select(x => RestClient.Config.Parse((JObject)x)).Where(c => !string.IsNullOrEmpty(c.Name)).ToList();
            foreach (string name in rservers.Keys.ToList())
                if (!servers.Any(c => c.Name == name)) { rservers[name].Dispose(); rservers.Remove(name); }
            foreach (RestServer.Config c in servers)
            {
                RestServer s;
                // A server is rebuilt only when its address changed. Clients are always updated in
                // place.
                if (rservers.TryGetValue(c.Name, out s) && s.Address == c.Address) s.Update(c);
                else
                {
                    if (s != null) s.Dispose();
                    rservers[c.Name] = new RestServer(this, c);
                }
            }
            foreach (string name in rclients.Keys.ToList())
                if (!clients.Any(c => c.Name == name)) { rclients[name].Dispose(); rclients.Remove(name); }
            foreach (RestClient.Config c in clients)
            {
                RestClient r;
                if (rclients.TryGetValue(c.Name, out r)) r.Update(c);
                else rclients[c.Name] = new RestClient(this, c);
            }
        }

        /// <summary>
        /// The link is disposed outside gate. Then, under gate, every worker is disposed, the maps
        /// are cleared and parked writes are discarded.
        /// </summary>
        public void Dispose()
        {
            if (link != null) link.Dispose();
            lock (gate)
            {
                foreach (Runner r in runners.Values) r.Dispose();
                runners.Clear();
                foreach (LidarServer s in streams.Values) s.Dispose();
                streams.Clear();
                foreach (TextServer t in texts.Values) t.Dispose();
                texts.Clear();
                foreach (RestServer s in rservers.Values) s.Dispose();
                rservers.Clear();
                foreach (RestClient c in rclients.Values) c.Dispose();
                rclients.Clear();
                early.Clear();
            }
        }
    }
}
