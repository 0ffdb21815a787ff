/*
 * Runs a TCP server that several PLCs connect to and exchanges text telegrams with them, framed
 * either as STX ... ETX or as one line each. Accept admits up to MaxClients connections and starts
 * one Read loop per client. Read cuts telegrams out of the byte stream, and Telegram forwards each
 * one to the hub as an srx message tagged with the client id. OnSend works in the other direction:
 * it frames the text of an ssend message and writes it to one client or to all. Drop, Report and
 * State keep the client table and the sstate status sent to the hub in step, and gate guards both
 * the table and cfg.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// A raw text socket the PLC talks to: 1 STX ... text ... 3 ETX (or one line per telegram).
    /// Inbound: handed to the model - srx. Outbound: we wrap the text and send it - ssend
    /// (from the model, or from a test page). Several PLCs at once, as commands.
    /// No DB, no header, no 8-byte fields - only text.
    /// </summary>
    public sealed class TextServer : IDisposable
    {
        #region constants

        /// <summary>
        /// Latin-1 maps each byte to one character and back, so telegram bytes pass through the
        /// text unchanged in both directions.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>The most PLCs at one time - more PLCs than that do not belong to this screen.</summary>
        public const int MaxClients = 8;
        /// <summary>One telegram this long is the PLC not sending one - cut it.</summary>
        public const int MaxTelegram = 65536;

        #endregion

        #region attributes

        private readonly CommHub hub;
        private readonly object gate = new object();
        /// <summary>
        /// Keyed by client id; ids come from nextId and are never reused, so an id the model holds
        /// never names a later client.
        /// </summary>
        private readonly Dictionary<int, Client> clients = new Dictionary<int, Client>();
        private TcpListener listener;
        private volatile bool disposed;
        private Config cfg;
        /// <summary>
        /// The last reported status, kept so State can skip sending an unchanged one.
        /// </summary>
        private string state = "", msg = "", where = "";
        private int lastClients = -1;
        private int nextId;

        #endregion

        #region properties

        /// <summary>
        /// These follow the latest Config from Update, which need not be the endpoint the listener
        /// was bound to.
        /// </summary>
        public string Address { get { return cfg.Address; } }
        public int Port { get { return cfg.Port; } }

        #endregion

        #region helpers

        /// <summary>Listen on an address. ":PORT" (or an empty address) answers on every network card.</summary>
        public TextServer(CommHub hub, Config c)
        {
            // Binding happens here. On failure the server keeps no listener and reports an error
            // state, with the port when it can be parsed, instead of throwing.
            this.hub = hub; cfg = c;
            try
            {
                // where is the text used in status messages: a leading colon shows as every
                // network card, otherwise the bound IP.
                var ep = Endpoint(c.Address, c.Port);
                where = (c.Address.StartsWith(":") ? "every network card" : ep.Address.ToString()) + ":" + ep.Port;
                listener = new TcpListener(ep);
                listener.Start();
                var _ = Task.Run(() => Accept());
                Report();
            }
            catch (Exception ex)
            {
                IPEndPoint ep = null;
                try { ep = Endpoint(c.Address, c.Port); } catch { }
                State("error", (ep != null ? "port " + ep.Port + ": " : "") + ex.Message, 0);
                listener = null;
            }
        }

        /// <summary>An address to listen on - "host:port", ":port", or a bare port.</summary>
        public static IPEndPoint Endpoint(string address, int defPort)
        {
            // Examples: "" gives loopback on defPort; ":2111" gives IPAddress.Any on 2111; ":x"
            // falls back to defPort; other forms go through HostPort. A port outside 1 to 65535
            // throws.
            var a = (address ?? "").Trim();
            if (a.Length == 0) return new IPEndPoint(IPAddress.Loopback, defPort);
            string host; int port;
            if (a.StartsWith(":")) { host = ""; port = int.TryParse(a.Substring(1), out port) ? port : defPort; }
            else Driver.HostPort(a, defPort, out host, out port);
            if (port <= 0 || port > 65535) throw new ArgumentException("no port in " + a);
            if (host.Length == 0 && a.StartsWith(":")) return new IPEndPoint(IPAddress.Any, port);
            IPAddress ip;
            // A host name resolves to its first IPv4 address; First throws when there is none.
            if (!IPAddress.TryParse(host, out ip))
                ip = Dns.GetHostAddresses(host).First(x => x.AddressFamily == AddressFamily.InterNetwork);
            return new IPEndPoint(ip, port);
        }

        #endregion

        #region public methods

        /// <summary>Take the new settings - a changed start/end the frame reader picks up from there.</summary>
        public void Update(Config c) { lock (gate) cfg = c; }

        private async Task Accept()
        {
            while (!disposed)
            {
                TcpClient tcp;
                // Accept errors after Dispose end the loop; any other error is retried with the
                // next accept.
                try { tcp = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { if (disposed) break; continue; }
                Client k = null;
                // The count check and the insert share one lock, so two simultaneous accepts
                // cannot both take the last free place.
                lock (gate)
                    if (clients.Count < MaxClients)
                    {
                        // SendTimeout limits the blocking writes in OnSend, so a stalled PLC
                        // cannot hold a send forever.
                        tcp.NoDelay = true; tcp.SendTimeout = 2000;
                        k = new Client { Id = ++nextId, Tcp = tcp, S = tcp.GetStream(), Ep = Convert.ToString(tcp.Client.RemoteEndPoint) };
                        clients[k.Id] = k;
                    }
                // Over the limit the socket is closed at once and only a log line records it; the
                // PLC just sees its connection end.
                if (k == null) { try { tcp.Close(); } catch { } hub.Log(cfg.Name + ": refused a client (" + MaxClients + " connected already)"); continue; }
                hub.Log(cfg.Name + ": " + k.Ep + " connected");
                Report();
                // Each client gets its own read loop, so a slow PLC does not hold up the others.
                var c = k;                                           // one reader per client
                var _ = Task.Run(() => Read(c));
            }
        }

        private async Task Read(Client k)
        {
            // "This reads from OUTSIDE the rig: inbound lines". One telegram can span two reads -
            // it is not done until the frame closes it.
            var buf = new byte[4096];
            // cur is null outside an STX...ETX pair; cur and line live across reads, so a read
            // ending with STX A B followed by a read of C ETX gives one telegram "ABC".
            List<byte> cur = null;
            List<byte> line = new List<byte>();
            try
            {
                while (!disposed)
                {
                    var n = await k.S.ReadAsync(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // The frame mode is read once per chunk, so a change made by Update applies
                    // from the next read on.
                    var asLine = cfg.Frame == "line";
                    for (int i = 0; i < n; i++)
                    {
                        // In STX mode byte 2 starts a fresh telegram and discards any unfinished
                        // one, byte 3 delivers it, and bytes outside such a pair are ignored.
                        var c = buf[i];
                        if (asLine)
                        {
                            // CR and LF both end a line and empty lines are skipped, so CR LF
                            // yields one telegram; bytes beyond MaxTelegram are dropped and the
                            // shortened telegram is still delivered.
                            if (c == '\r' || c == '\n') { if (line.Count > 0) { Telegram(k, line); line.Clear(); } }
                            else if (line.Count < MaxTelegram) line.Add(c);
                        }
                        else if (c == 2) cur = new List<byte>();
                        else if (c == 3) { if (cur != null) Telegram(k, cur); cur = null; }
                        else if (cur != null && cur.Count < MaxTelegram) cur.Add(c);
                    }
                }
            }
            catch (Exception) { }
            // Reached on peer close, read error or disposal; in every case Drop removes the
            // client.
            Drop(k);
        }

        /// <summary>One telegram: to the rig's model, tagged with who sent it.</summary>
        private void Telegram(Client k, List<byte> b)
        {
            // The message carries the server name, the client id and the decoded text, so the
            // model can answer the right PLC.
            hub.Send(new JObject { ["op"] = "srx", ["b"] = cfg.Name, ["c"] = k.Id, ["t"] = Latin1.GetString(b.ToArray()) });
        }

        private void Drop(Client k)
        {
            bool was;
            // Remove reports whether the client was still listed, so when OnSend and Read both
            // drop one client only the first one logs and reports.
            lock (gate) was = clients.Remove(k.Id);
            try { k.Tcp.Close(); } catch { }
            if (was && !disposed) { hub.Log(cfg.Name + ": " + k.Ep + " disconnected"); Report(); }
        }

        /// <summary>Wrap the text and send it - to every client, or just the one a test page aims at.</summary>
        public void OnSend(JObject m)
        {
            // A missing t sends an empty telegram made of only the framing bytes.
            var text = (string)m["t"] ?? "";
            var body = Latin1.GetBytes(text);
            var tele = new byte[body.Length + 2];
            // Example: "OK" becomes 4 bytes, 2 'O' 'K' 3 in STX mode or 'O' 'K' 13 10 in line
            // mode; both framings add exactly two bytes.
            if (cfg.Frame == "line") { Buffer.BlockCopy(body, 0, tele, 0, body.Length); tele[body.Length] = 13; tele[body.Length + 1] = 10; }
            else { tele[0] = 2; Buffer.BlockCopy(body, 0, tele, 1, body.Length); tele[tele.Length - 1] = 3; }
            // A c of 0, or none at all, means every client; an unknown id matches none and nothing
            // is sent.
            var c = (int?)m["c"] ?? 0;
            List<Client> to;
            // The list is copied under gate so the writes, which can block, happen outside the
            // lock.
            lock (gate) to = clients.Values.Where(k => c == 0 || k.Id == c).ToList();
            foreach (var k in to)
            {
                // The per-client lock stops two concurrent sends from interleaving bytes on one
                // connection; a failed write drops that client.
                try { lock (k.W) k.S.Write(tele, 0, tele.Length); }
                catch (Exception) { Drop(k); }
            }
        }

        /// <summary>Tell the model - and this screen - how many PLCs are talking to the port.</summary>
        private void Report()
        {
            int n; string who;
            lock (gate) { n = clients.Count; who = string.Join(", ", clients.Values.Select(k => k.Ep)); }
            // Example: two clients give "where - 2 clients ep1, ep2", with where as built in the
            // constructor.
            State("listening", where + " - " + (n == 0 ? "no PLC yet" : n + (n == 1 ? " client " : " clients ") + who), n);
        }

        private void State(string st, string m, int n)
        {
            // Nothing is sent when the state, the text and the count are all unchanged.
            if (st == state && m == msg && n == lastClients) return;
            // A change of the message text alone updates the hub but writes no log line.
            if (st != state || n != lastClients) hub.Log(cfg.Name + ": " + st + " - " + m);
            state = st; msg = m; lastClients = n;
            hub.Send(new JObject { ["op"] = "sstate", ["b"] = cfg.Name, ["state"] = st, ["msg"] = m, ["clients"] = n });
        }

        public void Dispose()
        {
            // Set first so that Accept stops instead of retrying when the stopped listener throws,
            // and so that Drop calls from ending Read loops log nothing.
            disposed = true;
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
            List<Client> all;
            // The table is emptied under the lock, and the sockets are closed outside it.
            lock (gate) { all = clients.Values.ToList(); clients.Clear(); }
            foreach (var k in all) { try { k.Tcp.Close(); } catch { } }
        }

        #endregion

        #region nested types

        /// <summary>What the model talks with - how a text device is fixed.</summary>
        public sealed class Config
        {
            public string Name, Address;
            /// <summary>How one telegram is told apart in the text: "stx" (1 ... 3) or "line".</summary>
            public string Frame = "stx";
            public int Port = 2111;
            public static Config Parse(JObject o)
            {
                // Any frame other than "line" becomes "stx"; a missing port becomes 2111 and a
                // missing address an empty string.
                return new Config
                {
                    Name = (string)o["name"], Address = ((string)o["address"] ?? "").Trim(),
                    Frame = (string)o["frame"] == "line" ? "line" : "stx",
                    Port = (int?)o["port"] ?? 2111,
                };
            }
        }

        /// <summary>One PLC that has connected. A TCP server takes several at once.</summary>
        private sealed class Client
        {
            public int Id;
            public TcpClient Tcp;
            public NetworkStream S;
            public string Ep;
            /// <summary>
            /// Guards writes to this client's stream; used by OnSend.
            /// </summary>
            public readonly object W = new object();
        }

        #endregion
    }
}
