/*
 * Plays the model's side of a hub's WebSocket link in tests. The constructor connects, then starts
 * a background loop that rebuilds each message from its frames, parses it as JSON and appends it
 * to a shared list. Wait and Op poll that list under its lock until a matching envelope turns up
 * or the time runs out. Send writes one JSON object as a single text message. The static helpers
 * build the config, block and signal objects that tests send. Envelopes pile up until Clear, so
 * Wait can return one that arrived before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    /// <summary>Plays the model: a WebSocket client on a hub's LinkUrl that keeps every envelope it gets.</summary>
    sealed class ModelLink : IDisposable {
        readonly ClientWebSocket ws = new ClientWebSocket();
        /// <summary>
        /// Shared by the receive loop and the test thread, so every read and write takes lock(got).
        /// </summary>
        readonly List<JObject> got = new List<JObject>();
        public ModelLink(string url) {
            // Wait(5000) does not throw when the connect is slow; the state check on the next line
            // is what fails the test if the socket is not open within 5 s.
            ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(5000);
            Assert.Equal(WebSocketState.Open, ws.State);
            Task.Run(async () => {
                // This 1 MiB buffer is reused for every frame. The frames are collected in m, so
                // messages longer than the buffer still arrive whole.
                var buf = new byte[1 << 20];
                try {
                    while (ws.State == WebSocketState.Open) {
                        var m = new List<byte>(); WebSocketReceiveResult r;
                        do { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None); m.AddRange(buf.Take(r.Count)); } while (!r.EndOfMessage);
                        // A close frame ends the loop. A message that is not a JSON object makes
                        // Parse throw, and the empty catch then ends the loop silently.
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        lock (got) got.Add(JObject.Parse(Encoding.UTF8.GetString(m.ToArray())));
                    }
                } catch (Exception) { }
            });
        }
        /// <summary>
        /// ClientWebSocket allows only one send in flight, so sends are serialised on ws. The call
        /// blocks until the frame has gone out.
        /// </summary>
        public void Send(JObject o) {
            lock (ws) ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(o.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while the loop keeps adding.
        /// </summary>
        public JObject[] All { get { lock (got) return got.ToArray(); } }
        /// <summary>The first envelope that fits, waiting up to ms for it.</summary>
        public JObject Wait(Func<JObject, bool> fits, int ms = 8000) {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) {
                // FirstOrDefault picks the earliest envelope that fits, so an older match wins
                // over a newer one unless Clear was called in between.
                JObject o; lock (got) o = got.FirstOrDefault(fits);
                if (o != null) return o;
                Thread.Sleep(20);
            }
            // The timeout message lists the last eight envelopes, newest first, as compact JSON.
            throw new TimeoutException("no such envelope; got: " + string.Join("\n", All.Select(x => x.ToString(Newtonsoft.Json.Formatting.None)).Reverse().Take(8)));
        }
        /// <summary>
        /// Matches on the envelope's op and b fields, plus an optional extra test.
        /// </summary>
        public JObject Op(string op, string b, Func<JObject, bool> fits = null, int ms = 8000) =>
            Wait(o => (string)o["op"] == op && (string)o["b"] == b && (fits == null || fits(o)), ms);
        public void Clear() { lock (got) got.Clear(); }
        /// <summary>
        /// Abort drops the connection without a close handshake, which also ends the receive loop.
        /// </summary>
        public void Dispose() { try { ws.Abort(); } catch (Exception) { } }

        public static JObject Block(string name, string protocol, string address, object more = null) {
            var b = new JObject { ["name"] = name, ["protocol"] = protocol, ["address"] = address };
            // Merge copies the properties of an anonymous object into the block. For example, new
            // { frame = 8 } adds "frame": 8 next to name, protocol and address.
            if (more != null) b.Merge(JObject.FromObject(more));
            return b;
        }
        public static JObject Sig(string name, string address, string type = "REAL", string dir = "read") =>
            new JObject { ["name"] = name, ["address"] = address, ["type"] = type, ["dir"] = dir };
        /// <summary>
        /// Null arrays become empty ones, so a config always carries both "blocks" and "streams".
        /// </summary>
        public static JObject Config(JArray blocks, JArray streams = null) =>
            new JObject { ["op"] = "config", ["blocks"] = blocks ?? new JArray(), ["streams"] = streams ?? new JArray() };
    }
}
