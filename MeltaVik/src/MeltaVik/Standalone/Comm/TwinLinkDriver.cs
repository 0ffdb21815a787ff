/*
 * Keeps one WebSocket session to the PLC. Commands go out as JSON "cmd" messages that carry a
 * numbered id, and a background receive loop matches each "resp" back to its waiting caller by
 * that id. The same loop caches "var.update" values by variable name. ConnectAsync opens the
 * socket, resets the per-session state, starts the loop and subscribes every read signal.
 * ReadAsync answers only from that cache, while WriteAsync and BrowseAsync are single command
 * round trips. Names the PLC refuses are kept and retried, and per-signal trouble is reported in
 * Problems.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// TwinLink: a WebSocket link to the PLC (port 8710 unless the address names one).
    /// Variables are subscribed and written by name; the PLC pushes value updates.
    /// </summary>
    public sealed class TwinLinkDriver : Driver
    {
        private ClientWebSocket ws;
        /// <summary>
        /// Last command id handed out; only Cmd advances it, atomically.
        /// </summary>
        private int id;
        /// <summary>
        /// Cancels the receive loop; a new one is made on every connect.
        /// </summary>
        private CancellationTokenSource rx;
        /// <summary>
        /// Set by the receive loop when the link drops; ReadAsync rethrows it.
        /// </summary>
        private string error;
        /// <summary>
        /// Callers waiting for a response, keyed by command id; Cmd adds and removes entries,
        /// Receive completes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending =
            new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        /// <summary>
        /// Latest pushed value per trimmed variable name, held as bool, string or double.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent Cmd calls queue here.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Throttle clocks for the plant role and subscribe retries; MinValue makes the first check
        /// fire at once.
        /// </summary>
        private DateTime plantAt = DateTime.MinValue, subAt = DateTime.MinValue;
        // names an earlier subscribe refused, put again about every three seconds so a
        // variable appears on its own once the PLC has it
        private readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Names the PLC accepted; RefreshAsync skips them because their subscriptions still stand.
        /// </summary>
        private readonly HashSet<string> subscribed = new HashSet<string>();

        public override async Task ConnectAsync(CancellationToken ct)
        {
            string u = (Cfg.Address ?? "").Trim();
            if (!u.StartsWith("ws", StringComparison.OrdinalIgnoreCase)) u = "ws://" + u + (u.Contains("/") ? "" : (u.Contains(":") ? "" : ":8710") + "/ws");
            ws = new ClientWebSocket();
            await WithTimeout(ws.ConnectAsync(new Uri(u), ct), 4000, "TwinLink " + u);
            // All per-session state is reset here, so a reconnect never shows values or problems
            // from the previous session.
            rx = new CancellationTokenSource();
            error = null;
            values.Clear();
            missing.Clear();
            subscribed.Clear();
            Problems.Clear();
            // The loop must run before Subscribe, because Cmd waits for a "resp" that only the
            // loop delivers.
            _ = Task.Run(() => Receive(rx.Token));
            await Subscribe(Cfg.Signals.Where(s => s.Read).Select(s => s.Address.Trim()).Distinct().ToArray(), ct);
        }

        private async Task Subscribe(string[] names, CancellationToken ct)
        {
            // The retry clock restarts even for an empty batch, so ReadAsync waits about three
            // seconds before the next retry.
            subAt = DateTime.UtcNow;
            if (names.Length == 0) return;
            // Cmd throws if the whole command is rejected; per-name refusals come back in "failed"
            // instead.
            var r = await Cmd("var.sub", new JObject { ["names"] = new JArray(names) }, ct);
            // a name the PLC does not know is refused, the rest of the batch still took
            JArray failed = r["failed"] as JArray;
            HashSet<string> refused = new HashSet<string>(failed == null ? System.Linq.Enumerable.Empty<string>()
                : failed.Select(f => (string)f["name"]));
            // For names [A, B] with B refused, missing ends as {B} and subscribed gains A.
            foreach (string n in names)
                if (refused.Contains(n)) { missing.Add(n); }
                else { missing.Remove(n); subscribed.Add(n); }
            // Problems is keyed by signal name, so two read signals on the same address both get
            // the message.
            foreach (Signal s in Cfg.Signals.Where(s => s.Read && names.Contains(s.Address.Trim())))
                if (refused.Contains(s.Address.Trim()))
                    Problems[s.Name] = "not on the PLC: " + s.Address.Trim() + " - pick it in the Server tab; a variable no code uses is not created on the PLC, and a new one needs a transfer";
                else Problems.Remove(s.Name);
        }

        private async Task<JObject> Cmd(string cmd, JObject p, CancellationToken ct)
        {
            int id = Interlocked.Increment(ref this.id);
            // Continuations run asynchronously so the caller's code never runs on the receive
            // loop, which would stall further receiving.
            TaskCompletionSource<JObject> tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so a response that arrives quickly still finds its entry.
            pending[id] = tcs;
            byte[] b = Encoding.UTF8.GetBytes(new JObject { ["t"] = "cmd", ["id"] = id, ["cmd"] = cmd, ["p"] = p ?? new JObject() }.ToString(Newtonsoft.Json.Formatting.None));
            await sendLock.WaitAsync(ct);
            try { await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, ct); }
            finally { sendLock.Release(); }
            JObject r;
            // The entry is dropped on response, timeout or failure alike; a late response then
            // finds no entry and is ignored.
            try { r = await WithTimeout(tcs.Task, 4000, "TwinLink " + cmd); }
            finally { pending.TryRemove(id, out var _); }
            // A missing "ok" reads as null, not false, and counts as success.
            if (r.Value<bool?>("ok") == false) throw new InvalidOperationException(cmd + ": " + (string)r["err"]);
            return r;
        }

        private async Task Receive(CancellationToken ct)
        {
            // A message larger than the buffer arrives in several chunks that are appended in sb
            // until EndOfMessage.
            byte[] b = new byte[1 << 16];
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    StringBuilder sb = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(b), ct);
                        if (r.MessageType == WebSocketMessageType.Close) { error = "the PLC closed the connection"; return; }
                        sb.Append(Encoding.UTF8.GetString(b, 0, r.Count));
                    } while (!r.EndOfMessage);
                    JObject j;
                    // A message that is not valid JSON is skipped and the loop keeps running.
                    try { j = JObject.Parse(sb.ToString()); } catch (Exception) { continue; }
                    string t = (string)j["t"];
                    if (t == "resp")
                    {
                        if (pending.TryGetValue(j.Value<int>("id"), out var tcs)) tcs.TrySetResult(j);
                    }
                    else if (t == "evt" && (string)j["ev"] == "var.update" && j["d"] is JObject d)
                    {
                        // JSON true stays bool, a string stays string, anything else is cast to
                        // double, so 42 is stored as 42.0.
                        foreach (JProperty p in d.Properties()) values[p.Name] = p.Value.Type == JTokenType.Boolean ? (object)(bool)p.Value : p.Value.Type == JTokenType.String ? (string)p.Value : (object)(double)p.Value;
                    }
                }
            }
            catch (Exception e) { if (!ct.IsCancellationRequested) error = e.Message; }
        }

        public override async Task RefreshAsync(CancellationToken ct)
        {
            // a signal added since the connect, or one the PLC refused, is asked for fresh
            // here - the signals that did resolve are not asked again, their subscriptions still stand
            Problems.Clear();
            // Clearing missing means only names not yet subscribed are asked again below.
            missing.Clear();
            await Subscribe(Cfg.Signals.Where(s => s.Read).Select(s => s.Address.Trim()).Distinct()
                .Where(a => !subscribed.Contains(a)).ToArray(), ct);
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            // a dead link never echoes the last value
            if (error != null) throw new InvalidOperationException(error);
            // Only when some signal is an output, and at most about every three seconds; plantAt
            // moves before the call, so a refusal is not retried on every read.
            if (Cfg.Signals.Any(s => !s.Read) && (DateTime.UtcNow - plantAt).TotalSeconds > 3)
            {
                plantAt = DateTime.UtcNow;
                try { await Cmd("role.plant", new JObject(), ct); }
                catch (Exception e) { throw new InvalidOperationException("writes refused: " + e.Message); }
            }
            if (missing.Count > 0 && (DateTime.UtcNow - subAt).TotalSeconds > 3)
                await Subscribe(missing.ToArray(), ct);
            Dictionary<string, object> r = new Dictionary<string, object>();
            // The result is keyed by signal name; a signal with no update yet is left out rather
            // than given a default.
            foreach (Signal s in read)
                if (values.TryGetValue(s.Address.Trim(), out object v)) r[s.Name] = ForPage(s.Type, v);
            return r;
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> vals, CancellationToken ct)
        {
            JObject m = new JObject();
            // Keyed by trimmed address, so two signals on one address send only the last value.
            foreach (KeyValuePair<Signal, object> kv in vals) m[kv.Key.Address.Trim()] = kv.Key.Type == "BOOL" ? new JValue(Bool(kv.Value)) : new JValue(Num(kv.Value));
            JArray failed = (await Cmd("var.writes", new JObject { ["vals"] = m }, ct))["failed"] as JArray;
            // Grouping by name keeps a repeated name in "failed" from making ToDictionary throw;
            // its first error text is kept.
            Dictionary<string, string> bad = failed == null ? new Dictionary<string, string>()
                : failed.GroupBy(f => (string)f["name"]).ToDictionary(g => g.Key, g => (string)g.First()["err"]);
            foreach (KeyValuePair<Signal, object> kv in vals)
                if (bad.TryGetValue(kv.Key.Address.Trim(), out string why)) Problems[kv.Key.Name] = "not written: " + why;
                else if (Problems.ContainsKey(kv.Key.Name) && Problems[kv.Key.Name].StartsWith("not written")) Problems.Remove(kv.Key.Name);
        }

        public override async Task<List<BrowseItem>> BrowseAsync(string path, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(path))
            {
                // the root: the global variables first, then every module the PLC lists
                var mods = (await Cmd("var.modules", new JObject(), ct))["modules"];
                // Path "/" stands for the global variables and is sent to var.list as an empty
                // module name.
                List<BrowseItem> r = new List<BrowseItem> { new BrowseItem { Name = "Global variables", Folder = true, Path = "/" } };
                foreach (string m in mods) r.Add(new BrowseItem { Name = m, Folder = true, Path = m });
                return r;
            }
            JArray vars = (JArray)(await Cmd("var.list", new JObject { ["module"] = path == "/" ? "" : path }, ct))["vars"];
            return vars.Select(x => new { Full = (string)x["name"], Type = (string)x["type"] }).Select(x =>
            {
                // Only the first colon splits, so "Main:Speed" shows as "Speed" and keeps
                // "Main:Speed" as its address.
                int c = x.Full.IndexOf(':');
                return new BrowseItem { Name = c >= 0 ? x.Full.Substring(c + 1) : x.Full, Address = x.Full, Type = x.Type };
            }).ToList();
        }

        public override void Close()
        {
            // The loop is cancelled first, so the exception caused by the abort is not recorded as
            // a link error.
            try { rx?.Cancel(); } catch (Exception) { }
            try { ws?.Abort(); ws?.Dispose(); } catch (Exception) { }
            ws = null;
        }
    }
}
