/*
 * Moves raw bytes between the simulation and one controller without interpreting them, over TCP or
 * UDP. For TCP it either dials out or waits for one inbound connection. ConnectAsync sets up the
 * socket and starts a detached receive loop. The loop cuts incoming bytes into frames (whole
 * reads, fixed-size blocks or complete JSON documents) and hands each one to Keep. Keep offers a
 * frame to the FrameArrived handler first and otherwise parks it as the single latest frame for
 * TakeFrame. A receive failure is stored in error, after which TakeFrame and SendRawAsync throw
 * it, and Close cancels the loop before tearing down the sockets.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// A socket: raw TCP or raw UDP. We do not know what the PLC program onto the other end
    /// - so we only move bytes: what arrived gets delivered, what must be sent gets sent.
    /// No DB, no header, no mapped data - only the bytes.
    /// </summary>
    public sealed class SocketDriver : Driver
    {
        #region attributes

        private readonly bool udp;
        private TcpClient tcp;                // the accepted connection (TCP)
        private TcpListener listener;         // waiting for THE client (TCP)
        private NetworkStream net;
        private UdpClient uc;                // UDP session
        private IPEndPoint remote;            // where we send (UDP)
        private CancellationTokenSource rx;   // stops the receive loop
        private readonly object gate = new object();
        /// <summary>
        /// Holds only one frame: a newer one overwrites an unread older one, and TakeFrame clears
        /// it.
        /// </summary>
        private RawFrame latest;              // the last unread frame
        /// <summary>
        /// Set by the receive loops and never cleared here, so once it holds a message every later
        /// TakeFrame and SendRawAsync throws with it.
        /// </summary>
        private string error;                 // what should be brought to the user

        #endregion

        #region properties

        /// <summary>
        /// Always true: this driver delivers byte frames rather than signal values, which is why
        /// ReadAsync and WriteAsync below do nothing.
        /// </summary>
        public override bool RawFrames { get { return true; } }
        /// <summary>The payload is JSON: telegrams are cut at the end of each document.</summary>
        private bool Json { get { return string.Equals(Cfg.Payload, "json", StringComparison.OrdinalIgnoreCase); } }

        #endregion

        #region helpers

        public SocketDriver(bool udp) { this.udp = udp; }

        #endregion

        #region public methods
        /// <summary>Client: connect and start receiving. address is host:port</summary>
        public override async Task ConnectAsync(CancellationToken ct)
        {
            // A null address becomes empty, and HostPort gets 2000 as the port to fall back on.
            var a = (Cfg.Address ?? "").Trim();
            int port; string host;
            Driver.HostPort(a, 2000, out host, out port);

            // Created before any loop starts so Close can cancel it; the loops' catch blocks check
            // its cancellation to tell a deliberate Close from a real failure.
            rx = new CancellationTokenSource();
            if (udp)
            {
                var lp = Cfg.OptInt("listen", 0);   // "Receive on port": pin it down if the PLC extracts the port
                // With listen unset or 0 the OS picks the local port; a positive value binds that
                // exact port.
                uc = lp > 0 ? new UdpClient(lp) : new UdpClient(0);
                try { uc.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); } catch { }   // so an ICMP error does not kill the loop
                IPAddress ip;
                // A host name resolves to its first IPv4 address; First throws if there is none,
                // so the connect fails.
                if (!IPAddress.TryParse(host, out ip)) ip = (await Dns.GetHostAddressesAsync(host)).First(i => i.AddressFamily == AddressFamily.InterNetwork);
                remote = new IPEndPoint(ip, port);
                // The loop runs detached, so its failures reach the caller only through error, not
                // through this task.
                var _ = Task.Run(() => ReceiveUdp(rx.Token));
                return;
            }

            // "listen" in the address: "listen :2000" / "listen 0.0.0.0:2000" - waits for the PLC
            if (a.StartsWith(":") || a.StartsWith("listen", StringComparison.OrdinalIgnoreCase))
            {
                var any = IPAddress.Any;
                var rest = a.StartsWith("listen", StringComparison.OrdinalIgnoreCase) ? a.Substring(6).TrimStart(' ', '=', ':') : "";
                if (rest.Contains(":")) { string h; int p; Driver.HostPort(rest, port, out h, out p); IPAddress ip; if (IPAddress.TryParse(h, out ip)) { any = ip; port = p; } }
                listener = new TcpListener(any, port);
                listener.Start();
                var wait = listener.AcceptTcpClientAsync();
                // Stopping the listener on cancellation ends the pending accept, so a cancelled
                // connect does not wait forever for a PLC.
                using (ct.Register(() => { try { listener.Stop(); } catch { } }))
                    tcp = await wait;
            }
            else
            {
                tcp = new TcpClient { NoDelay = true };
                await Driver.WithTimeout(tcp.ConnectAsync(host, port), 4000, "TCP " + host + ":" + port);
            }
            net = tcp.GetStream();
            var __ = Task.Run(() => ReceiveTcp(rx.Token));
        }

        /// <summary>
        /// One telegram has arrived. Onto the screen's side only while the model is there to read it -
        /// otherwise it WAITS for it to cross over: drop it, and the program that answers the PLC stops.
        /// </summary>
        private void Keep(byte[] frame)
        {
            // A handler that returns true has taken the frame, and it is not stored.
            var f = new RawFrame { Bytes = frame, At = CommHub.Now };
            var cold = FrameArrived;
            if (cold != null && cold(f)) return;
            // Otherwise the frame replaces whatever was stored, under the same lock TakeFrame
            // uses.
            lock (gate) latest = f;
        }

        private async Task ReceiveTcp(CancellationToken ct)
        {
            // One read takes at most 64 KiB; pending and cutter carry partial frames over to the
            // next read.
            var buf = new byte[65536];
            var pending = new List<byte>();
            var cutter = new JsonCutter();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var n = await net.ReadAsync(buf, 0, buf.Length, ct);
                    // Zero bytes means the peer closed. The loop ends and no more frames arrive;
                    // the message differs when the connection came from a listener.
                    if (n <= 0) { error = listener != null ? "the client left - listening again" : "the other side closed the connection"; return; }
                    if (Json)
                    {
                        // Json is checked for every chunk, so a payload change applies from the
                        // next read; one chunk can yield zero, one or several documents.
                        foreach (var doc in cutter.Feed(buf, n)) Keep(doc);
                        continue;
                    }
                    var sz = Cfg.Frame; // 0 = one chunk = one frame
                    // Without a frame size each read is one frame however the stream split it;
                    // bytes left over from a fixed-size setting are discarded.
                    if (sz <= 0) { Keep(buf.Take(n).ToArray()); pending.Clear(); continue; }
                    for (int i = 0; i < n; i++) pending.Add(buf[i]);
                    // Example: with frame size 4, a 10-byte read gives two 4-byte frames, and 2
                    // bytes wait in pending for the next read.
                    while (pending.Count >= sz) { Keep(pending.GetRange(0, sz).ToArray()); pending.RemoveRange(0, sz); }
                }
            }
            catch (Exception ex)
            {
                // After Close cancels the token, the exception from the closed stream is expected
                // and not reported.
                if (!ct.IsCancellationRequested)
                    error = listener != null ? "the client left (" + ex.Message.TrimEnd('.') + ") - listening again" : ex.Message;
            }
        }

        /// <summary>
        /// A JSON document is done when its braces are back in balance. It knows that a brace
        /// inside a string is not a brace - a recipe name can hold one and must not cut it short.
        /// </summary>
        private sealed class JsonCutter
        {
            /// <summary>
            /// These fields persist between Feed calls, so a document split across two TCP reads is
            /// completed by the second call.
            /// </summary>
            private readonly List<byte> doc = new List<byte>();
            private int depth;
            private bool inStr, esc;

            public IEnumerable<byte[]> Feed(byte[] b, int n)
            {
                var out_ = new List<byte[]>();
                for (int i = 0; i < n; i++)
                {
                    var c = b[i];
                    // Outside a document, bytes before the next opening brace or bracket are
                    // dropped, such as newlines between documents.
                    if (depth == 0 && c != '{' && c != '[') continue; // between two documents: noise
                    doc.Add(c);
                    if (inStr)
                    {
                        // Inside a string a backslash makes the next byte ordinary, so an escaped
                        // quote does not end the string; braces here never change depth.
                        if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false;
                    }
                    else
                    {
                        if (c == '"') inStr = true;
                        else if (c == '{' || c == '[') depth++;
                        else if (c == '}' || c == ']')
                        {
                            depth--;
                            // Example: for {"n":"a}b"} the } inside quotes is skipped, and only
                            // the final } brings depth back to 0 and emits the whole 11-byte
                            // document.
                            if (depth == 0) { out_.Add(doc.ToArray()); doc.Clear(); }
                        }
                        // Past the size cap the partial document is discarded and scanning
                        // restarts as if between documents.
                        if (doc.Count > 4194304) { doc.Clear(); depth = 0; inStr = false; } // not JSON after all
                    }
                }
                return out_;
            }
        }

        private async Task ReceiveUdp(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Each datagram is one frame. ReceiveAsync takes no token, so only closing uc
                    // ends the wait.
                    var r = await uc.ReceiveAsync();
                    Keep(r.Buffer);
                }
            }
            catch (Exception ex) { if (!ct.IsCancellationRequested) error = ex.Message; }
        }

        public override RawFrame TakeFrame()
        {
            if (error != null) throw new InvalidOperationException(error);
            // Returns null when nothing has arrived since the last call.
            lock (gate) { var f = latest; latest = null; return f; }
        }

        /// <summary>Send the bytes as they are - TCP stream, or one datagram per burst.</summary>
        public override async Task SendRawAsync(byte[] frame, CancellationToken ct)
        {
            if (error != null) throw new InvalidOperationException(error);
            // Null or empty frames are ignored rather than sent.
            if (frame == null || frame.Length == 0) return;
            // For UDP the whole array goes as one datagram to the endpoint resolved in
            // ConnectAsync.
            if (udp) await uc.SendAsync(frame, frame.Length, remote);
            else await net.WriteAsync(frame, 0, frame.Length, ct);
        }

        public override Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            return Task.FromResult(new Dictionary<string, object>());
        }

        public override Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            return Task.FromResult(0);
        }

        public override void Close()
        {
            // Cancel comes first, so loops woken by the closing sockets see the cancellation and
            // leave error unset.
            try { if (rx != null) rx.Cancel(); } catch { }
            try { if (tcp != null) tcp.Close(); } catch { }
            try { if (listener != null) listener.Stop(); } catch { }
            try { if (uc != null) uc.Close(); } catch { }
            // Nulling the fields makes a second Close skip them; rx and error stay as they are.
            tcp = null; listener = null; uc = null; net = null;
        }

        #endregion
    }
}
