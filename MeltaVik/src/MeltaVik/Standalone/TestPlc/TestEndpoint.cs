/*
 * Base class for the test controller channels. It holds the shared PlcState, the Gate lock, the
 * cancellation source that defines Running, and the request log shown in the UI. Subclasses call
 * Listen from StartAsync (or set Cts themselves), record decoded requests through Seen or Log, and
 * format values with the byte and float helpers. Stop cancels Cts, and every listener, client
 * socket and poll loop registered on that token ends with it. Seen, Log and Traffic take Gate, and
 * because Monitor locks are re-entrant, subclasses may call them while already holding Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    public abstract class TestEndpoint
    {
        protected readonly PlcState St;
        /// <summary>
        /// Shared lock for the log tables and for any state a subclass serves to several
        /// connections at once.
        /// </summary>
        protected readonly object Gate = new object();
        protected CancellationTokenSource Cts;
        readonly List<string> log = new List<string>();
        public string Status = "";
        public int Clients;

        protected TestEndpoint(PlcState st) { St = st; }

        public abstract string Key { get; }
        public abstract string Title { get; }
        public abstract string Sample { get; }
        public abstract int DefaultPort { get; }
        public abstract string Map(string option);
        public abstract Task StartAsync(string host, int port, string option);

        // Each channel words this however it likes; the defaults suit a host-and-port channel.
        public virtual string HostLabel => "IP / interface:";
        public virtual string DefaultHost => "127.0.0.1";
        public virtual bool HostIsLocal => true;
        public virtual string OptionLabel => null;                 // null: no second field
        public virtual string[] OptionChoices => null;             // null: a free text box
        public virtual string DefaultOption => "";
        public virtual int OptionWidth => 120;
        /// <summary>
        /// True from the moment Cts is assigned until Stop clears it.
        /// </summary>
        public bool Running => Cts != null;
        public string Url { get; protected set; }

        public virtual bool UsesPlcValues => true;

        public virtual IEnumerable<KeyValuePair<string, Action>> Buttons => Enumerable.Empty<KeyValuePair<string, Action>>();

        /// <summary>
        /// Keeps request kinds in first-seen order, so Traffic lists rows in a stable order, while
        /// seen holds each kind's latest data, count and time.
        /// </summary>
        readonly List<string> kinds = new List<string>();
        readonly Dictionary<string, Kind> seen = new Dictionary<string, Kind>();

        sealed class Kind { public string Data; public long N; public DateTime At; }

        // Decoded requests, refreshed under Gate.
        public virtual string Traffic()
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // Each row pads the kind to 14 and the last data to 34, then adds the count and
                // the age. Example: a kind last seen 75 s ago shows "1 min ago".
                var n = kinds.Select(k => { var c = seen[k]; return k.PadRight(14) + c.Data.PadRight(34) + ("×" + c.N).PadRight(9) + Ago(now - c.At); });
                var recent = log.ToList();
                return string.Join(Environment.NewLine, n) + (kinds.Count > 0 && recent.Count > 0 ? Environment.NewLine + Environment.NewLine : "") +
                    string.Join(Environment.NewLine, recent);
            }
        }

        protected void Seen(string kind, string data)
        {
            lock (Gate)
            {
                // A new kind is appended to kinds only once, and later calls just overwrite Data,
                // increase N and stamp At.
                if (!seen.TryGetValue(kind, out var x)) { seen[kind] = x = new Kind(); kinds.Add(kind); }
                x.Data = data; x.N++; x.At = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Only the seen-table is cleared, so the log lines survive a restart.
        /// </summary>
        protected void ClearSeen() { lock (Gate) { kinds.Clear(); seen.Clear(); } }

        static string Ago(TimeSpan t) => t.TotalSeconds < 1 ? "now" : t.TotalSeconds < 60 ? (int)t.TotalSeconds + " s ago" : (int)t.TotalMinutes + " min ago";

        public virtual void Stop()
        {
            // Cts is read and cleared before cancelling, so Running turns false at once and a
            // second Stop finds nothing to cancel. Cancel runs the registered callbacks that stop
            // the listener and close the clients.
            var c = Cts; Cts = null; Url = null; Clients = 0;
            if (c != null) { try { c.Cancel(); } catch { } }
            Status = "stopped";
        }

        /// <summary>
        /// Stamps each line with local time to the millisecond and drops the oldest lines until at
        /// most keep remain (8 by default).
        /// </summary>
        protected void Log(string line, int keep = 8)
        {
            lock (Gate)
            {
                log.Add(DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "  " + line);
                while (log.Count > keep) log.RemoveAt(0);
            }
        }

        /// <summary>
        /// The count is clamped to the bytes that exist: Hex(b, 2, 10) on a 6-byte array prints 4
        /// bytes, and an offset past the end prints nothing.
        /// </summary>
        protected static string Hex(byte[] b, int off, int n) => string.Join(" ", Enumerable.Range(off, Math.Max(0, Math.Min(n, b.Length - off))).Select(i => b[i].ToString("X2")));
        protected static string F(double x, string fmt = "0.00") => double.IsNaN(x) ? "-" : x.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A literal address is used as it stands, while a host name resolves to its first IPv4
        /// address; First throws if DNS returns none.
        /// </summary>
        protected static IPAddress Ip(string host)
        {
            if (IPAddress.TryParse(host, out var a)) return a;
            return Dns.GetHostAddresses(host).First(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }

        // IEEE-754, byte-swapped on the channels that want their bytes the other way round.
        protected static byte[] Real(double v, bool big) { var b = BitConverter.GetBytes((float)v); if (BitConverter.IsLittleEndian == big) Array.Reverse(b); return b; }
        /// <summary>
        /// Reads four bytes at off and reverses them when the requested order differs from the
        /// machine's, mirroring Real.
        /// </summary>
        protected static float ToReal(byte[] b, int off, bool big) { var t = new byte[4]; Array.Copy(b, off, t, 0, 4); if (BitConverter.IsLittleEndian == big) Array.Reverse(t); return BitConverter.ToSingle(t, 0); }
        protected static byte[] Int16(int v, bool big) { var b = BitConverter.GetBytes((short)v); if (BitConverter.IsLittleEndian == big) Array.Reverse(b); return b; }

        // One TCP listener, one handler per connection.
        // Stop cancels the token, which stops the listener and drops every client with it.
        protected async Task Listen(string host, int port, Func<TcpClient, CancellationToken, Task> serve)
        {
            var l = new TcpListener(Ip(host), port);
            l.Start();
            var c = new CancellationTokenSource();
            Cts = c;
            // Stopping the listener on cancel makes the pending AcceptTcpClientAsync throw, and
            // that is how the accept loop ends.
            c.Token.Register(() => { try { l.Stop(); } catch { } });
            Status = "waiting for the model to connect";
            await Task.Yield();
            _ = Task.Run(async () =>
            {
                while (!c.IsCancellationRequested)
                {
                    TcpClient t;
                    try { t = await l.AcceptTcpClientAsync(); }
                    catch { break; }    // the listener closing under us
                    t.NoDelay = true;
                    // Clients is changed with Interlocked because each connection's handler
                    // decrements it on its own thread.
                    Interlocked.Increment(ref Clients);
                    var peer = t.Client.RemoteEndPoint.ToString();
                    Log("connected: " + peer);
                    Status = "connected: " + peer;
                    _ = Task.Run(async () =>
                    {
                        // Errors after a Stop come from the socket being closed on purpose and are
                        // not logged.
                        try
                        {
                            // This registration closes the socket if Stop cancels while serve
                            // waits on a read. Disposing it when serve returns unhooks the
                            // callback.
                            using (c.Token.Register(() => { try { t.Close(); } catch { } }))
                                await serve(t, c.Token);    // the handler owns the stream
                        }
                        catch (Exception e) { if (!c.IsCancellationRequested) Log("connection ended: " + e.GetBaseException().Message); }
                        finally
                        {
                            try { t.Close(); } catch { }
                            // The status goes back to waiting only when the last client leaves and
                            // the endpoint is still running.
                            if (Interlocked.Decrement(ref Clients) == 0 && !c.IsCancellationRequested) Status = "waiting for the model to connect";
                        }
                    });
                }
            });
        }
    }
}
