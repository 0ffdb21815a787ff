/*
 * Holds the program's links, works out where each one points on this PC, and filters the link
 * setup that passes through the hub. The constructor loads per-program settings, and SetAddress
 * and Allow save them as JSON. Gate rewrites each config message before it is applied: it drops
 * every block and stream that has no matching link or that was not allowed, gives the rest this
 * PC's address, and reports why each dropped one is closed. Tap watches the traffic in both
 * directions and turns it into timestamped lines. Since and Clear read and trim those lines by
 * absolute line number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeltaVik.Standalone.Comm;

namespace MeltaVik.Player
{
    /// <summary>
    /// The program's network links. Each link has an address on this PC, which starts as the one it was exported with and can be changed; the changes and the allowance are kept in a settings file per program.
    ///
    /// Links are only opened when they are allowed on this PC; otherwise each one reports that it is not opened. Everything the links say is kept in a log for the Connections tab.
    /// </summary>
    internal sealed class PlayerComm : IDisposable
    {
        /// <summary>One of the program's links: the logical name it wires goes by, what it is, and where it is now.</summary>
        public sealed class Link
        {
            /// <summary>
            /// The link's exported description; its Name is matched against the "name" of config
            /// entries and the "b" of hub messages.
            /// </summary>
            public CommItem Item;
            /// <summary>Requests received (server links).</summary>
            public int In;
            /// <summary>
            /// Calls made, counted on each "rc" message.
            /// </summary>
            public int Out;
            /// <summary>
            /// Chosen by the end of Kind, ignoring case, so "TCP server" counts as a server.
            /// </summary>
            public bool Server { get { return Item.Kind.EndsWith("server", StringComparison.OrdinalIgnoreCase); } }
            public bool Rest { get { return Item.Kind.StartsWith("REST", StringComparison.Ordinal); } }
            /// <summary>
            /// Tap writes these, and Tap compares the new state and message with them before
            /// logging.
            /// </summary>
            public volatile String State = "";
            public volatile String Msg = "";
            /// <summary>Bytes in and out per second, for the rows that have them.</summary>
            public volatile String Rate = "";
        }

        public readonly CommHub Hub;
        public readonly List<PlayerComm.Link> Links = new List<PlayerComm.Link>();
        private readonly PlayerInfo info;
        private readonly String file;
        /// <summary>What this PC keeps apart from the exported program: an address per link's logical name, and the keys of the link sets that were allowed.</summary>
        private JObject saved;
        /// <summary>The config of each block or stream last passed on by the gate.</summary>
        private readonly Dictionary<String, JObject> cfgs = new Dictionary<String, JObject>();
        /// <summary>
        /// Gets each logged text without its timestamp; Add ignores any exception it throws.
        /// </summary>
        public System.Action<String> Out;
        private readonly Object logGate = new Object();
        private readonly List<String> lines = new List<String>();
        /// <summary>
        /// How many lines have been dropped from the front of lines, so that line numbers given out
        /// by Since stay absolute.
        /// </summary>
        private int gone;
        /// <summary>
        /// The last value seen per key, used by Seen.
        /// </summary>
        private readonly Dictionary<String, String> last = new Dictionary<String, String>();

        public PlayerComm(PlayerInfo info, Action<String> post)
        {
            this.info = info;
            foreach (CommItem it in info.Comm)
            {
                // Every link shows as waiting until the hub reports its state.
                Links.Add(new PlayerComm.Link { Item = it, State = "waiting", Msg = "for the model" });
            }
            // Named after the program, with each character that is not allowed in a file name
            // replaced by '_', e.g. "A/B" becomes "A_B.json".
            file = Path.Combine(Program.DataRoot, "comm", new String(info.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()) + ".json");
            // A missing or unparsable file starts empty settings, and the next Save overwrites the
            // file.
            try { saved = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject(); } catch (Exception) { saved = new JObject(); }
            // saved must already be loaded here, because Gate reads it through Address.
            Hub = new CommHub(post) { ConfigGate = Gate, Tap = Tap, Log = s => Log.Write("link: " + s) };
        }

        /// <summary>The address a link reaches on this PC: its own, and unless yet changed, what it left the builder with.</summary>
        public String Address(PlayerComm.Link l)
        {
            // No "addresses" object, or a missing or empty entry, falls back to the exported
            // address.
            JObject a = saved["addresses"] as JObject; String v = a != null ? (String)a[l.Item.Name] : null;
            return !String.IsNullOrEmpty(v) ? v : l.Item.Address;
        }

        /// <summary>
        /// SetAddress never stores an address equal to the exported one, so any difference means
        /// this PC has its own.
        /// </summary>
        public Boolean Own(PlayerComm.Link l) { return Address(l) != l.Item.Address; }

        public void SetAddress(PlayerComm.Link l, String address)
        {
            address = (address ?? "").Trim();
            if (l.Item.Kind == "TCP server" && address.Length > 0 && !address.StartsWith(":") && !address.StartsWith("listen", StringComparison.OrdinalIgnoreCase))
            {
                address = Regex.IsMatch(address, "^[0-9]+$") ? ":" + address : "listen " + address;
            }
            JObject a = saved["addresses"] as JObject ?? new JObject();
            // An empty address, or one equal to the exported one, removes the entry, so the link
            // returns to its exported address.
            if (address.Length == 0 || address == l.Item.Address) a.Remove(l.Item.Name); else a[l.Item.Name] = address;
            saved["addresses"] = a;
            Save();
            Add(l.Item.Name + ": address " + Address(l) + (Own(l) ? "" : " (as exported)"));
            Hub.Reapply();
        }

        /// <summary>The links, a line each, with what they are and where they point.</summary>
        public String What() { return String.Join("\n", Links.Select(l => l.Item.Name + " - " + l.Item.Kind + ": " + Where(l))); }
        /// <summary>Where one link points, in words a person's would be: a listener stands to receive (and the question is which cards), a client reaches what it was given, a watcher reads one place.</summary>
        public String Where(PlayerComm.Link l)
        {
            String a = Address(l);
            if (l.Server)
            {
                String port = a.StartsWith("listen", StringComparison.OrdinalIgnoreCase) ? a.Substring(6).TrimStart(' ', '=', ':') : a.TrimStart(':');
                // A port with a host is shown with that host, and a 127.* or localhost host is
                // marked as this PC only; a bare port means every card.
                return port.Contains(":") ? "listens on " + port + (port.StartsWith("127.", StringComparison.Ordinal) || port.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ? " (this PC only)" : "") : "listens on every network card, port " + port;
            }
            // Non-server links: a REST client calls, UDP sends, anything else connects, with a
            // placeholder when no address is set.
            return l.Item.Kind == "REST client" ? "calls " + a : (l.Item.Kind == "UDP" ? "sends to " + a : "connects to " + (a.Length > 0 ? a : "(no address yet)"));
        }
        private String Key()
        {
            using (SHA256 h = SHA256.Create())
            {
                // The first 32 hex digits of a SHA-256 over the name and What(); since What holds
                // every kind and address, changing any of them changes the key and an earlier
                // allowance no longer matches.
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(info.Name + "\n" + What()))).Replace("-", "").Substring(0, 32);
            }
        }

        /// <summary>Whether this set of links was allowed and remembered before.</summary>
        public Boolean AllowedBefore() { JArray a = saved["allowed"] as JArray; return a != null && a.Any(x => (String)x == Key()); }

        /// <summary>
        /// Only an allowance with remember is stored; a refusal leaves the stored keys as they are
        /// and only affects this session.
        /// </summary>
        public void Allow(Boolean yes, Boolean remember)
        {
            Allowed = yes;
            if (yes && remember)
            {
                JArray a = saved["allowed"] as JArray ?? new JArray();
                String k = Key();
                if (!a.Any(x => (String)x == k)) a.Add(k);
                while (a.Count > 20) a.RemoveAt(0);
                saved["allowed"] = a;
                Save();
            }
            Add(yes ? "the links are allowed on this PC" : "the links stay closed: not allowed on this PC (Connections: Allow)");
            Hub.Reapply();
        }
        /// <summary>Whether this machine's own network connections are opened at all.</summary>
        public Boolean Allowed { get; private set; }

        private void Save()
        {
            // Written as UTF-8 without a byte order mark; on failure the settings stay in memory
            // and the error is only logged.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, saved.ToString(), new UTF8Encoding(false)); }
            catch (Exception e) { Log.Write("comm settings not saved: " + e.Message); }
        }

        /// <summary>Keeps only the blocks and streams of this program's links, with this PC's addresses, and only when the links are allowed; each one left out reports why.</summary>
        private JObject Gate(JObject m)
        {
            // keep holds blocks and sk holds streams that pass; shut pairs each dropped name with
            // true for a stream, which selects the message sent back.
            JArray keep = new JArray(), sk = new JArray();
            List<KeyValuePair<String, Boolean>> shut = new List<KeyValuePair<String, Boolean>>();
            // A missing "blocks" array counts as empty, and entries that are not objects are
            // dropped.
            foreach (JObject b in (m["blocks"] as JArray ?? new JArray()).OfType<JObject>())
            {
                String name = (String)b["name"] ?? "";
                PlayerComm.Link l = Links.FirstOrDefault(x => x.Item.Name == name);
                if (l != null && Allowed)
                {
                    b["address"] = Address(l);
                    keep.Add(b);
                    // cfgs is locked here and in Config.
                    lock (cfgs) cfgs[name] = b;
                }
                else shut.Add(new KeyValuePair<String, Boolean>(name, false));
            }
            foreach (JObject s in (m["streams"] as JArray ?? new JArray()).OfType<JObject>())
            {
                String name = (String)s["name"] ?? "";
                String protocol = (String)s["protocol"] ?? "";
                PlayerComm.Link l = Links.FirstOrDefault(x => x.Item.Name == name);
                if (l != null && Allowed)
                {
                    // A REST client takes the address as "base"; every other stream takes it as
                    // "address".
                    if (protocol == "rest-client") s["base"] = Address(l); else s["address"] = Address(l);
                    sk.Add(s);
                    lock (cfgs) cfgs[name] = s;
                }
                else if (protocol.StartsWith("rest-", StringComparison.Ordinal)) shut.Add(new KeyValuePair<String, Boolean>(name, true));
            }
            m["blocks"] = keep;
            m["streams"] = sk;
            foreach (KeyValuePair<String, Boolean> k in shut)
            {
                // A known name was closed because links are not allowed here; an unknown name is
                // not one of this program's links.
                String why = Links.Any(x => x.Item.Name == k.Key) ? "not opened: not allowed on this PC (Connections: Allow)" : "not in this program: left out when it was exported (a link to the machine builder's own PLC or device)";
                // Streams get an "sstate" error with zero clients, blocks a "state" error.
                Hub.Send(k.Value ? (JObject)new JObject { ["op"] = "sstate", ["b"] = k.Key, ["state"] = "error", ["msg"] = why, ["clients"] = 0 } : new JObject { ["op"] = "state", ["b"] = k.Key, ["state"] = "error", ["msg"] = why });
            }
            // The message is changed in place and also returned.
            return m;
        }

        /// <summary>The config last passed on for a link, or null.</summary>
        public JObject Config(PlayerComm.Link l)
        {
            lock (cfgs) { JObject c; return cfgs.TryGetValue(l.Item.Name, out c) ? c : null; }
        }

        private void Tap(JObject m, Boolean toModel)
        {
            // Called for messages in both directions; toModel tells which way a message goes.
            String op = (String)m["op"] ?? "";
            String b = (String)m["b"] ?? "";
            PlayerComm.Link l = Links.FirstOrDefault(x => x.Item.Name == b);
            switch (op)
            {
                case "state": case "sstate":
                {
                    String state = (String)m["state"] ?? "", msg = (String)m["msg"] ?? "";
                    // A known link logs only when state or message change; names without a link
                    // are deduplicated through Seen under their own key.
                    if (l != null) { if (l.State == state && l.Msg == msg) break; l.State = state; l.Msg = msg; }
                    else if (!Seen(b + "\x01state", state + msg)) break;
                    Add(b + ": " + state + (msg.Length > 0 ? " - " + msg : ""));
                    break;
                }
                case "stats":
                    // Rates are stored on the link for the screen and not logged.
                    if (l != null) l.Rate = "in " + (String)m["in"] + "/s, out " + (String)m["out"] + "/s";
                    break;
                case "problems":
                    foreach (JProperty p in (m["p"] as JObject ?? new JObject()).Properties()) Add(b + "." + p.Name + ": " + (String)p.Value);
                    break;
                case "data":
                    // Data is logged only on its way to the model and write only on its way out,
                    // each with its own arrow.
                    if (toModel) Frame(b, "<-", m);
                    break;
                case "write":
                    if (!toModel) Frame(b, "->", m);
                    break;
                case "rq":
                    // Requests received are counted on "rq" and calls made on "rc".
                    if (l != null) l.In++;
                    Add(b + " <- " + (String)m["method"] + " " + (String)m["target"] + Body((String)m["body"]));
                    break;
                case "rp":
                    Add((b.Length > 0 ? b : "reply") + " -> " + (String)m["status"] + Body((String)m["body"]));
                    break;
                case "rc":
                    if (l != null) l.Out++;
                    Add(b + " -> " + (String)m["method"] + " " + (String)m["path"] + Body((String)m["body"]));
                    break;
                case "rr":
                {
                    String err = (String)m["error"];
                    // An error means the call got no reply, so status and body are shown only
                    // without one.
                    Add(b + " <- " + (String.IsNullOrEmpty(err) ? (String)m["status"] + Body((String)m["body"]) : "no answer: " + err));
                    break;
                }
            }
        }

        /// <summary>False when the value for this key is the same as the last one seen, so repeats are not logged again.</summary>
        private Boolean Seen(String key, String value)
        {
            lock (last)
            {
                String was;
                // The first value for a key returns true, repeats return false, and a changed
                // value returns true again.
                if (last.TryGetValue(key, out was) && was == value) return false;
                last[key] = value;
                return true;
            }
        }

        /// <summary>A frame either way, as text, as bytes in hex, or as named values.</summary>
        private void Frame(String b, String dir, JObject m)
        {
            String shown;
            if (m["raw"] != null)
            {
                String raw = (String)m["raw"] ?? "";
                // Base64 frames show byte count and hex, and invalid Base64 shows 0 bytes; other
                // text has its line breaks flattened.
                if ((String)m["enc"] == "b64")
                {
                    Byte[] bytes; try { bytes = Convert.FromBase64String(raw); } catch (Exception) { bytes = new Byte[0]; }
                    shown = bytes.Length + " bytes  " + Hex(bytes);
                }
                else shown = raw.Replace("\r", "").Replace("\n", " ");
            }
            else if (m["d"] is JObject)
            {
                shown = String.Join(", ", ((JObject)m["d"]).Properties().Select(p => p.Name + " = " + p.Value.ToString(Formatting.None)));
            }
            else return;
            // A frame identical to the last one in the same direction on the same link is not
            // logged again.
            if (!Seen(b + dir, shown)) return;
            Add(b + " " + dir + " " + Cut(shown));
        }

        private static String Hex(Byte[] x)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Shows at most 48 bytes: a 60-byte frame shows the first 48 and then an ellipsis.
            for (Int32 i = 0; i < x.Length && i < 48; i++) sb.Append(i > 0 ? " " : "").Append(x[i].ToString("X2"));
            if (x.Length > 48) sb.Append(" …");
            return sb.ToString();
        }
        private static String Body(String s)
        {
            s = (s ?? "").Replace("\r", "").Replace("\n", " ").Trim();
            return s.Length > 0 ? "  " + Cut(s) : "";
        }
        /// <summary>
        /// Longer text keeps its first 400 characters.
        /// </summary>
        private static String Cut(String s) { return s.Length <= 400 ? s : s.Substring(0, 400) + " …"; }

        /// <summary>The log the Connections tab shows: what the links say, in the order it was said.</summary>
        public void Add(String s)
        {
            // Local time as HH:mm:ss.fff, with culture-invariant separators.
            String line = DateTime.Now.ToString("HH':'mm':'ss'.'fff", CultureInfo.InvariantCulture) + "  " + s;
            lock (logGate)
            {
                lines.Add(line);
                // Past 3000 lines the oldest 1000 are dropped and counted in gone, so memory stays
                // bounded.
                if (lines.Count > 3000) { lines.RemoveRange(0, 1000); gone += 1000; }
            }
            // Out is copied first so that it is read once, and it is called outside the lock.
            Action<String> o = Out; if (o != null) { try { o(s); } catch (Exception) { } }
        }

        /// <summary>What has been said since a line number, and the line number now.</summary>
        public List<String> Since(ref Int32 at)
        {
            lock (logGate)
            {
                // at is an absolute line number: with gone 1000, 2000 lines and at 1500, it skips
                // 500, returns 1500 lines and sets at to 3000; an at from before gone returns
                // every kept line.
                List<String> r = lines.Skip(Math.Max(0, at - gone)).ToList();
                at = gone + lines.Count;
                return r;
            }
        }

        /// <summary>Everything in the log, as it is shown.</summary>
        public String All() { lock (logGate) return String.Join("\r\n", lines) + "\r\n"; }

        /// <summary>
        /// Cleared lines are counted in gone, so line numbers given out earlier still line up.
        /// </summary>
        public void Clear() { lock (logGate) { gone += lines.Count; lines.Clear(); } }

        public void Dispose() { Hub.Dispose(); }
    }
}
