/*
 * Runs one Connection block on its own task. Loop checks the deny list and the holders, connects a
 * Driver, then either polls signals on the block's cycle or hands over to RawLoop to stream
 * frames, and it retries after errors. The hub's thread puts writes, raw frames, browse and peek
 * requests into concurrent queues and calls Kick, which ends the loop's current Sleep early.
 * State, problems, data, browse and peek answers and rate statistics go back through hub.Send;
 * state and problems are sent only when they change. Dispose cancels the loop and releases its
 * hold on the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
public sealed partial class CommHub
    {
        private sealed class Runner : IDisposable
        {
            private readonly CommHub hub;
            public BlockConfig Cfg;
            public CommHub Hub { get { return hub; } }
            /// <summary>
            /// Field initializers run before this body, so cts already exists when the loop task
            /// starts.
            /// </summary>
            public Runner(CommHub hub, BlockConfig cfg) { this.hub = hub; Cfg = cfg; Task.Run(() => Loop(cts.Token)); }
            private readonly CancellationTokenSource cts = new CancellationTokenSource();
            private int kicked;                          // a kick arrived since the last Sleep
            private TaskCompletionSource<bool> waiter;   // the Sleep a kick ends early
            /// <summary>
            /// The flag is set first, so a kick that lands before Sleep publishes its waiter is
            /// still caught by Sleep's second check.
            /// </summary>
            private void Kick() { Interlocked.Exchange(ref kicked, 1); var w = Volatile.Read(ref waiter); if (w != null) w.TrySetResult(true); }
            /// <summary>Waits until the given time, or less when kicked.</summary>
            private Task Sleep(double until)
            {
                // A pending kick, or a deadline less than 0.02 ms away, returns at once and clears
                // the flag.
                if (Interlocked.Exchange(ref kicked, 0) == 1 || until - Now <= 0.02) return Task.FromResult(true);
                // Because continuations run asynchronously, the loop does not resume on the thread
                // that called Kick.
                var w = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Volatile.Write(ref waiter, w);
                // This check runs after the waiter is published. A Kick between the first check
                // and Volatile.Write completed the old waiter, so only this flag still records it.
                if (Interlocked.Exchange(ref kicked, 0) == 1) w.TrySetResult(true);
                else Ticker.At(until, w);
                return w.Task;
            }
            private int busIn, busOut;     // reads / writes since the last stats sample
            private double statAt;         // when the last stats sample went out
            private volatile bool refresh; // the signals changed (Update): the driver refreshes them
            private volatile bool relink;  // asked to reconnect
            /// <summary>
            /// The last value written per signal name, replayed in full after every connect.
            /// </summary>
            private readonly ConcurrentDictionary<string, object> desired = new ConcurrentDictionary<string, object>();
            /// <summary>
            /// Writes waiting for the next pass; the loop collapses them to the last value per
            /// name.
            /// </summary>
            private readonly ConcurrentQueue<KeyValuePair<string, object>> queue = new ConcurrentQueue<KeyValuePair<string, object>>();
            private readonly ConcurrentQueue<KeyValuePair<int, string>> browses = new ConcurrentQueue<KeyValuePair<int, string>>();
            private readonly ConcurrentQueue<KeyValuePair<int, List<KeyValuePair<string, string>>>> peeks = new ConcurrentQueue<KeyValuePair<int, List<KeyValuePair<string, string>>>>();
            public void Peek(int id, List<KeyValuePair<string, string>> items)
            { peeks.Enqueue(new KeyValuePair<int, List<KeyValuePair<string, string>>>(id, items)); }
            /// <summary>
            /// Sends the driver's problems only when their sorted key=value text changes. Setting
            /// problems to null forces the next call to send and log them.
            /// </summary>
            private void Problems(Driver d)
            {
                string key = string.Join("\n", d.Problems.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
                if (key == problems) return;
                problems = key;
                hub.Send(new JObject { ["op"] = "problems", ["b"] = Cfg.Name, ["p"] = JObject.FromObject(d.Problems) });
                foreach (var pr in d.Problems) hub.Log(Cfg.Name + "." + pr.Key + ": " + pr.Value);
            }
            /// <summary>Sends the read and write rates, at most once a second.</summary>
            private void Stats(bool start)
            {
                // Example: 50 reads over 1250 ms give 40.0 per second. With start true, the
                // counters and the time are only reset, so the first sample covers just the
                // connected time.
                double now = Now, span = now - statAt;
                if (!start && span < 1000) return;
                int reads = Interlocked.Exchange(ref busIn, 0), writes = Interlocked.Exchange(ref busOut, 0);
                if (!start)
                    hub.Send(new JObject { ["op"] = "stats", ["b"] = Cfg.Name,
                        ["in"] = Math.Round(reads * 1000 / span, 1), ["out"] = Math.Round(writes * 1000 / span, 1) });
                statAt = now;
            }
            /// <summary>
            /// Re-sends the current state, if State has set one yet, and clears the problem key so
            /// the next poll re-sends the problems.
            /// </summary>
            public void Resend()
            {
                if (state.Length > 0) hub.Send(new JObject { ["op"] = "state", ["b"] = Cfg.Name, ["state"] = state, ["msg"] = msg });
                problems = null;
            }
            /// <summary>
            /// Changes only the fields that need no new connection, in the Cfg object the loop
            /// reads. refresh makes the loop have the driver refresh its signal list.
            /// </summary>
            public void Update(BlockConfig c)
            {
                Cfg.Signals = c.Signals;
                Cfg.Cycle = c.Cycle;
                Cfg.Frame = c.Frame;
                Cfg.Send = c.Send;
                refresh = true;
            }
            /// <summary>
            /// Only the newest raw frame is kept: a frame queued before the previous one was sent
            /// replaces it.
            /// </summary>
            byte[] rawOut; volatile bool rawNew;
            private string problems = "", state = "", msg = "";
            /// <summary>
            /// Holds at most one permit. Relink releases it to end the two-second retry wait early.
            /// </summary>
            private readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
            public void Relink()
            {
                relink = true;
                // The count check and the try cover another release racing this one, which would
                // go past the maximum of one.
                try { if (wake.CurrentCount == 0) wake.Release(); } catch (Exception) { }
                Kick();
            }
            public void QueueRaw(byte[] frame) { rawOut = frame; rawNew = true; Kick(); }
            public void Queue(JObject d)
            {
                if (d == null) return;
                foreach (var p in d.Properties())
                {
                    object v = Value(p.Value);
                    desired[p.Name] = v;   // remembered for the re-connect — writes are idempotent
                    queue.Enqueue(new KeyValuePair<string, object>(p.Name, v));
                }
                // Kick wakes the loop so the write goes out now instead of at the next cycle.
                Kick();
            }
            public void Browse(int id, string path)
            {
                browses.Enqueue(new KeyValuePair<int, string>(id, path));
                // Before the connection is up, the request is answered at once, with the message,
                // or else the state, as the reason.
                if (state != "connected") Answer(id, null, "not connected yet: " + (msg.Length > 0 ? msg : state));
                Kick();
            }
            /// <summary>
            /// Booleans and strings are kept as they are, null becomes 0, and any other token is
            /// cast to double.
            /// </summary>
            private static object Value(JToken t)
            {
                if (t.Type == JTokenType.Boolean) return (bool)t;
                if (t.Type == JTokenType.String) return (string)t;
                return t.Type == JTokenType.Null ? 0d : (double)t;
            }
            private void State(string s, string m)
            {
                if (s == state && m == msg) return;
                state = s; msg = m ?? "";
                hub.Send(new JObject { ["op"] = "state", ["b"] = Cfg.Name, ["state"] = s, ["msg"] = msg });
                hub.Log(Cfg.Name + ": " + s + (msg.Length > 0 ? " - " + msg : ""));
            }
            /// <summary>
            /// Folders carry folder true and their path, which is also sent as nodeId. Leaves carry
            /// address and type, plus a path (falling back to the address) when they can be
            /// expanded. Optional strings are sent only when non-empty, and ns only when it is zero
            /// or above.
            /// </summary>
            private void Answer(int id, List<BrowseItem> items, string err)
            {
                var o = new JObject { ["op"] = "browse", ["b"] = Cfg.Name, ["id"] = id };
                if (err != null) o["err"] = err;
                else o["items"] = new JArray(items.Select(x =>
                {
                    var j = new JObject { ["name"] = x.Name };
                    if (x.Folder) { j["folder"] = true; j["path"] = x.Path; }
                    else
                    {
                        j["address"] = x.Address; j["type"] = x.Type;
                        if (x.Expandable) j["path"] = x.Path ?? x.Address;   // OPC UA subtree: ask for its children
                    }
                    foreach (var kv in new[] { new KeyValuePair<string, string>("dataType", x.DataType),
                                               new KeyValuePair<string, string>("access", x.Access),
                                               new KeyValuePair<string, string>("userAccess", x.UserAccess),
                                               new KeyValuePair<string, string>("desc", x.Desc),
                                               new KeyValuePair<string, string>("nodeClass", x.NodeClass),
                                               new KeyValuePair<string, string>("nsUri", x.NsUri),
                                               new KeyValuePair<string, string>("idType", x.IdType),
                                               new KeyValuePair<string, string>("identifier", x.Identifier),
                                               new KeyValuePair<string, string>("nodeId", x.Folder ? x.Path : null) })
                        if (!string.IsNullOrEmpty(kv.Value)) j[kv.Key] = kv.Value;
                    if (x.Ns >= 0) j["ns"] = x.Ns;
                    return j;
                }));
                hub.Send(o);
            }
            private async Task Loop(CancellationToken ct)
            {
                while (!ct.IsCancellationRequested)
                {
                    // relink is cleared at the start of each attempt, so only a request made
                    // during this attempt ends it.
                    Driver drv = null; relink = false;
                    try
                    {
                        // Deny and holder refusals are thrown, so they end in the error state and
                        // the retry wait like any connect failure. Held also registers this runner
                        // when nothing clashes.
                        string deny = CommHub.Denied(Cfg);
                        if (deny != null) throw new InvalidOperationException(deny);
                        string held = CommHub.Held(this);
                        if (held != null) throw new InvalidOperationException(held);
                        State("connecting", Cfg.Protocol + " " + Cfg.Address);
                        drv = Driver.Create(Cfg); drv.Hub = hub;
                        if (drv.RawFrames)
                            drv.FrameArrived = f => { Interlocked.Increment(ref busIn); if (!hub.LinkUp) return false; SendFrame(f); return true; };
                        await drv.ConnectAsync(ct);
                        string status = drv.Status;   // shown WITH the connection ("Connected (2 of 2)")
                        State("connected", status);
                        // Clearing the key makes Problems send the new driver's problems even when
                        // they match the last ones sent.
                        problems = null; Problems(drv);
                        if (drv.RawFrames)
                        {
                            // RawLoop returns on cancellation or relink. continue still runs finally,
                            // which disposes the driver, and skips the retry wait.
                            await RawLoop(drv, ct);
                            continue;
                        }
                        // Writes the model issued while the port was down, from desired.
                        KeyValuePair<string, object> dq;
                        while (queue.TryDequeue(out dq)) { }   // everything in it is already in desired
                        // Every remembered write whose name matches a write signal in the current
                        // list is sent; names that are no longer configured are skipped.
                        var pend = desired.Select(kv => new KeyValuePair<Signal, object>(
                            Cfg.Signals.FirstOrDefault(s => s.Name == kv.Key && !s.Read), kv.Value)).Where(kv => kv.Key != null).ToList();
                        if (pend.Count > 0) await drv.WriteAsync(pend, ct);
                        double next = Now;
                        Stats(true);
                        // Each pass writes queued values, reads when a read is due, then answers
                        // browse and peek requests, so those run only between polls on this task.
                        while (!ct.IsCancellationRequested && !relink)
                        {
                            // After Update, the driver refreshes its signal list, and the problems
                            // are re-sent in case they changed.
                            if (refresh) { refresh = false; await drv.RefreshAsync(ct); problems = null; }
                            var batch = new Dictionary<string, object>();
                            KeyValuePair<string, object> kv;
                            while (queue.TryDequeue(out kv)) batch[kv.Key] = kv.Value;
                            var sigs = Cfg.Signals;   // one list for both halves of the poll
                            if (batch.Count > 0)
                            {
                                await drv.WriteAsync(batch.Select(x => new KeyValuePair<Signal, object>(
                                    sigs.FirstOrDefault(s => s.Name == x.Key && !s.Read), x.Value)).Where(x => x.Key != null).ToList(), ct)
                                    ;
                                // busOut counts one per batch, not one per signal.
                                Interlocked.Increment(ref busOut);
                            }
                            if (Now >= next)
                            {
                                var values = await drv.ReadAsync(sigs.Where(s => s.Read).ToList(), ct);
                                Interlocked.Increment(ref busIn);
                                if (values.Count > 0) hub.Send(new JObject { ["op"] = "data", ["b"] = Cfg.Name, ["ts"] = Math.Round(Now, 2),
                                    ["d"] = JObject.FromObject(values) });
                                Problems(drv);
                                if (drv.Status != status) { status = drv.Status; State("connected", status); }
                                // Example with cycle 20: next 100 becomes 120. If the read ended
                                // at 175, next becomes 176 instead, so no catch-up reads follow.
                                next += Cfg.Cycle;
                                if (next < CommHub.Now) next = CommHub.Now + 1;   // no backlog after a long stall
                            }
                            {
                                KeyValuePair<int, string> br;
                                while (browses.TryDequeue(out br))
                                    try { int id = br.Key; var items = await drv.BrowseAsync(br.Value, ct); Answer(id, items, null); }
                                    catch (Exception ex) { Answer(br.Key, null, ex.Message); }
                            }
                            {   KeyValuePair<int, List<KeyValuePair<string, string>>> pk;
                                while (peeks.TryDequeue(out pk))
                                {
                                    var o = new JObject { ["op"] = "peek", ["b"] = Cfg.Name, ["id"] = pk.Key };
                                    try
                                    {
                                        o["v"] = JObject.FromObject(await drv.PeekAsync(pk.Value, ct));
                                    }
                                    catch (Exception ex) { o["err"] = ex.Message; }
                                    hub.Send(o);
                                }
                            }
                            Stats(false);
                            // Kick ends the sleep early, so queued writes, browses and peeks do
                            // not wait for the cycle.
                            await Sleep(next);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (Exception ex)
                    {
                        // An AggregateException is unwrapped so the state shows the underlying
                        // message.
                        Exception fault = ex is AggregateException ? ex.GetBaseException() : ex;
                        State("error", fault.Message);
                    }
                    finally { if (drv != null) drv.Dispose(); }
                     // After a relink request, the driver is already disposed and the next attempt
                     // starts at once. Otherwise the loop waits up to two seconds, or until Relink
                     // or cancellation.
                     if (!relink)
                     {
                        // Retry after a while, sooner when asked to reconnect.
                        try { await wake.WaitAsync(2000, ct); }
                        catch (OperationCanceledException) { }
                        drv = null;
                     }
                }
                // Leaving the loop frees the connection for other hubs' blocks.
                CommHub.Release(this);
            }
            private async Task RawLoop(Driver drv, CancellationToken ct)
            {
                // Sent every cycle, or, when the block sends on change, when new data arrived
                // (at most once per cycle).
                if (rawOut != null)   // send the current output once at start
                {
                    rawNew = false;   // output known now — don't send it a second time in the first cycle
                    await drv.SendRawAsync(rawOut, ct);
                }
                // last is the time of the last send, which change mode uses; next is the cyclic
                // deadline.
                double last = Now, next = last + Cfg.Cycle;
                Stats(true);
                while (!ct.IsCancellationRequested && !relink)
                {
                    double cyc = Cfg.Cycle;   // re-read each pass — the model may re-tune it
                    double now = Now;
                    bool cyclic = Cfg.Send == "cycle";
                    if (cyclic && now >= next)
                    {
                        // The flag is cleared before the send, so data arriving during the send
                        // goes out next time.
                        var o = rawOut; rawNew = false;
                        if (o != null) { await drv.SendRawAsync(o, ct); last = Now; Interlocked.Increment(ref busOut); }
                        next += cyc;
                        if (next < CommHub.Now) next = CommHub.Now + cyc;   // no backlog after a slow send
                    }
                    else if (!cyclic && rawNew && (now - last) >= cyc)
                    {
                        // Change mode sends when new data arrived and at least one cycle has
                        // passed since the last send. Example: cycle 20, last send at 100, new
                        // data at 105: the loop sleeps until 120 and sends then.
                        rawNew = false;
                        var o = rawOut;
                        if (o != null) { await drv.SendRawAsync(o, ct); last = Now; Interlocked.Increment(ref busOut); }
                    }
                    // At most one incoming frame is forwarded per pass.
                    var f = drv.TakeFrame();
                    if (f != null) SendFrame(f);
                    { KeyValuePair<int, string> br;
                        // Raw protocols have no variables, so every browse request gets the same
                        // error.
                        while (browses.TryDequeue(out br)) Answer(br.Key, null, Cfg.Protocol + " has no variables to list: lay the frame out in the card (Frames)"); }
                    Stats(false);
                    // Cyclic mode sleeps until the next deadline. Change mode sleeps until one
                    // cycle after the last send when data is waiting, and one cycle otherwise; a
                    // Kick from QueueRaw ends the sleep early.
                    await Sleep(cyclic ? next : (rawNew ? (last + cyc) : (CommHub.Now + cyc)));
                }
            }
            private void SendFrame(RawFrame f)
            {
                // A json payload is sent as UTF-8 text and anything else as base64, and enc tells
                // the model which.
                bool text = string.Equals(Cfg.Payload, "json", StringComparison.OrdinalIgnoreCase);
                hub.Send(new JObject { ["op"] = "data", ["b"] = Cfg.Name, ["ts"] = Math.Round(f.At, 2),
                    ["raw"] = text ? Encoding.UTF8.GetString(f.Bytes) : Convert.ToBase64String(f.Bytes),
                    ["enc"] = text ? "text" : "b64" });
            }
            /// <summary>
            /// Kick ends a pending Sleep, so the loop sees the cancellation without waiting for its
            /// deadline.
            /// </summary>
            public void Dispose() { CommHub.Release(this); try { cts.Cancel(); } catch (Exception) { } Kick(); }
        }
    }
}
