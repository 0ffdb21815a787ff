/*
 * Runs a Modbus TCP server whose coils, inputs and registers are tied to the simulation's signals.
 * ConnectAsync reads the settings, BuildMap turns each signal address into cells in one of four
 * areas, and a listener starts an accept loop that gives each master its own Serve task. Serve
 * reads MBAP frames, filters by unit id, hands each PDU to Handle and writes the reply. Handle
 * checks the function code, the quantity and the Allowed ranges, then reads or changes the bits
 * and regs dictionaries. The gate lock is shared by the map swap, the value dictionaries, the
 * client list, the counters and Status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// The simulator as a Modbus TCP SERVER: masters connect to the listen port (Address, default 502)
    /// and read or write the coils, discrete inputs, holding and input registers that the program's
    /// signals name.
    ///
    /// <para>Addresses: HR100, IR3, CO5, DI0, %MW100, %IW3, HR100.3 (a bit of a register), or modicon
    /// style 400101 (4 holding, 3 input, 1 discrete input, 0 coil; numbered from 1).</para>
    ///
    /// <para>Settings: <c>unit</c> (slave id to answer to, default any), <c>fc</c> (function codes to
    /// allow, default 1,2,3,4,5,6,15,16,23), <c>swap=words</c>, <c>open=1</c> (also serve registers
    /// no signal names; writes still only where the master may write).</para>
    /// </summary>
    public sealed partial class ModbusServerDriver : Driver
    {
        /// <summary>
        /// The numeric values index map directly, so the order Coil, Discrete, Holding, Input must
        /// stay as it is.
        /// </summary>
        enum Area { Coil = 0, Discrete = 1, Holding = 2, Input = 3 }
        /// <summary>
        /// Bit -1 means the whole coil or register; 0 and up selects one bit of a register.
        /// </summary>
        sealed class Addr { public Area Area; public int Index; public int Bit = -1; }
        /// <summary>
        /// Allowed refuses a master write to any cell whose MasterWrites is false.
        /// </summary>
        sealed class Cell { public Signal Sig; public bool MasterWrites; }

        readonly object gate = new object();
        /// <summary>
        /// Index 0 holds coils and index 1 holds discrete inputs, matching Area values; Handle
        /// writes coils through index 0.
        /// </summary>
        readonly Dictionary<int, bool>[] bits = { new Dictionary<int, bool>(), new Dictionary<int, bool>() }; // Coil, Discrete
        /// <summary>
        /// Handle writes holding registers through index 0.
        /// </summary>
        readonly Dictionary<int, ushort>[] regs = { new Dictionary<int, ushort>(), new Dictionary<int, ushort>() }; // Holding, Input
        /// <summary>
        /// Not readonly because BuildMap replaces the whole array under gate instead of editing it.
        /// </summary>
        Dictionary<int, Cell>[] map = NewMap();   // per area: register number -> the signal using it (written on refresh too)
        /// <summary>
        /// Only signals that mapped without a problem get an entry; BuildMap reads it to compare
        /// the bit of a signal already in a slot.
        /// </summary>
        readonly Dictionary<Signal, Addr> addr = new Dictionary<Signal, Addr>();
        /// <summary>
        /// Keyed by remote endpoint text; Serve adds the key on connect and removes it when the
        /// connection ends, and Status lists the keys.
        /// </summary>
        readonly Dictionary<string, string> clients = new Dictionary<string, string>();
        TcpListener listener;
        CancellationTokenSource run;
        string where = "";
        /// <summary>
        /// 0 means requests for any unit id are answered.
        /// </summary>
        byte unit;
        bool swapWords, open;
        HashSet<int> fcs;
        /// <summary>
        /// Counted under gate in Serve; a reply counts as an exception when its function code has
        /// the high bit set.
        /// </summary>
        long requests, exceptions;

        static Dictionary<int, Cell>[] NewMap() { return new[] { new Dictionary<int, Cell>(), new Dictionary<int, Cell>(), new Dictionary<int, Cell>(), new Dictionary<int, Cell>() }; }
        static bool IsBits(Area a) { return a == Area.Coil || a == Area.Discrete; }

        /// <summary>
        /// Examples: "hr100.3" becomes Holding, Index 100, Bit 3; "%IW3" becomes Input 3; "400101"
        /// becomes Holding 100.
        /// </summary>
        static Addr Parse(string a)
        {
            a = (a ?? "").Trim().ToUpperInvariant();
            // Prefix addresses are zero-based as written.
            var m = Regex.Match(a, @"^(HR|IR|CO|DI|%MW|%IW)\s*(\d+)(?:\.(\d+))?$");
            if (m.Success)
            {
                string p = m.Groups[1].Value;
                Area area = (p == "HR" || p == "%MW") ? Area.Holding : (p == "IR" || p == "%IW") ? Area.Input : (p == "CO" ? Area.Coil : Area.Discrete);
                return new Addr { Area = area, Index = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    Bit = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : -1 };
            }
            // The first digit picks the area and the remaining four or five digits are one-based;
            // Math.Max keeps "40000" at index 0.
            m = Regex.Match(a, @"^([0134])(\d{4,5})(?:\.(\d+))?$"); // modicon style: 40001 holding, 3x input, 1x discrete, 0x coil
            if (m.Success)
            {
                Area area = m.Groups[1].Value == "4" ? Area.Holding : m.Groups[1].Value == "3" ? Area.Input : m.Groups[1].Value == "0" ? Area.Coil : Area.Discrete;
                return new Addr { Area = area, Index = Math.Max(0, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1),
                    Bit = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : -1 };
            }
            // BuildMap catches this and records the message as that signal's problem.
            throw new FormatException("\"" + a + "\" is not a Modbus address (HR100, IR3, CO5, DI0, HR100.3, or 400101)");
        }
        /// <summary>
        /// Bit areas and single register bits take one register; otherwise the SizeOf result is
        /// halved, so 4 gives two registers and 1 still gives one.
        /// </summary>
        static int Regs(Signal s, Addr a) { return IsBits(a.Area) || a.Bit >= 0 ? 1 : Math.Max(1, SizeOf(s.Type) / 2); }

        /// <summary>
        /// Builds the new map in a local array and records one problem per refused signal; handlers
        /// keep using the old map until the swap at the end, so they never see a half-built one.
        /// </summary>
        void BuildMap()
        {
            var n = NewMap();
            addr.Clear(); Problems.Clear();
            foreach (var s in Cfg.Signals)
            {
                Addr a;
                try { a = Parse(s.Address); } catch (FormatException ex) { Problems[s.Name] = ex.Message; continue; }
                // Stored as MasterWrites on each cell and compared when two signals share a
                // register.
                bool mw = s.Read;
                // A master can only write coils and holding registers, so a signal that needs
                // master writes elsewhere is refused.
                if (mw && (a.Area == Area.Discrete || a.Area == Area.Input))
                { Problems[s.Name] = "the master cannot write " + (a.Area == Area.Discrete ? "a discrete input" : "an input register") + " - make it a coil (CO) or a holding register (HR)"; continue; }
                if (IsBits(a.Area) && a.Bit >= 0)
                { Problems[s.Name] = "a coil or discrete input is one bit already: no .bit"; continue; }
                int r = Regs(s, a);
                string taken = null;
                // A slot already held counts as taken unless both signals use a .bit, the bits
                // differ and both have the same MasterWrites; so HR10.0 and HR10.1 can share
                // register 10, but HR10 and HR10.1 conflict. The first signal in Cfg.Signals order
                // keeps the slot.
                for (int i = 0; i < r && taken == null; i++)
                {
                    Cell prev;
                    if (n[(int)a.Area].TryGetValue(a.Index + i, out prev) && !(a.Bit >= 0 && addr[prev.Sig].Bit >= 0 && addr[prev.Sig].Bit != a.Bit && prev.MasterWrites == mw))
                        taken = prev.Sig.Name;
                }
                if (taken != null) { Problems[s.Name] = s.Address + " is taken by " + taken + " already"; continue; }
                // Every register a multi-register signal spans gets a cell pointing to that
                // signal, so a later overlap at any of them is caught.
                for (int i = 0; i < r; i++) n[(int)a.Area][a.Index + i] = new Cell { Sig = s, MasterWrites = mw };
                addr[s] = a;
            }
            // The swap is done under gate so that Allowed, which runs inside Handle's lock, sees
            // either the old map or the new one.
            lock (gate) map = n;
        }

        /// <summary>
        /// Returns an already completed task; the listener keeps running in the accept loop until
        /// Close or the caller's token stops it.
        /// </summary>
        public override Task ConnectAsync(CancellationToken ct)
        {
            // An empty address becomes ":502": all interfaces on port 502.
            string hp = (Cfg.Address ?? "").Trim(); if (hp.Length == 0) hp = ":502";
            string host; int port; HostPort(hp, 502, out host, out port);
            IPAddress ip;
            if (hp.Length == 0 || hp.StartsWith(":") || hp.StartsWith("*") || host == "0.0.0.0") ip = IPAddress.Any;
            else if (!IPAddress.TryParse(host, out ip)) ip = System.Net.Dns.GetHostAddresses(host).First(x => x.AddressFamily == AddressFamily.InterNetwork);
            unit = (byte)Math.Max(0, Math.Min(255, Cfg.OptInt("unit", 0)));
            swapWords = Cfg.Opt("swap", "").Equals("words", StringComparison.OrdinalIgnoreCase);
            open = Cfg.Opt("open", "") == "1" || Cfg.Opt("open", "").Equals("true", StringComparison.OrdinalIgnoreCase);
            string fc = Cfg.Opt("fc", "");
            // Splits on spaces, '/', '|', '+' and then on commas, so "3,6 16" allows 3, 6 and 16;
            // a part that is not a number makes int.Parse throw.
            fcs = new HashSet<int>(string.IsNullOrWhiteSpace(fc) ? new[] { 1, 2, 3, 4, 5, 6, 15, 16, 23 } : fc.Split(' ', '/', '|', '+').SelectMany<string, string>(x => x.Split(',')).Where(x => x.Trim().Length > 0).Select(x => int.Parse(x.Trim(), CultureInfo.InvariantCulture)));
            // Built before Start so the first request already finds the map.
            BuildMap();
            listener = new TcpListener(ip, port);
            try { listener.Start(); }
            catch (SocketException e) { throw new InvalidOperationException("cannot listen on " + ip + ":" + port + " - " + (e.SocketErrorCode == SocketError.AddressAlreadyInUse ? "another program uses that port" : e.Message)); }
            where = (ip.Equals(IPAddress.Any) ? "" : ip.ToString()) + ":" + port.ToString(CultureInfo.InvariantCulture);
            // Linked so both the caller's token and Close stop the accept loop and every Serve
            // task.
            run = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Not awaited: accepting runs in the background.
            AcceptLoop(run.Token);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Picks up changed signal addresses without restarting the listener; the values in bits
        /// and regs stay as they are.
        /// </summary>
        public override Task RefreshAsync(CancellationToken ct) { BuildMap(); return Task.FromResult(0); }

        public override string Status
        {
            get
            {
                // With no master connected and nothing refused this reads "Modbus TCP server on
                // :502 · no master connected".
                lock (gate)
                    return "Modbus TCP server on " + where + (unit > 0 ? " (unit " + unit + ")" : "") + " · " + (clients.Count == 0 ? "no master connected" : clients.Count == 1 ? "master " + clients.Keys.First() : clients.Count + " masters: " + string.Join(", ", clients.Keys))
                        + (exceptions > 0 ? " · " + exceptions + " refused request" + (exceptions > 1 ? "s" : "") : "");
            }
        }

        async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient c;
                // Stopping the listener in Close makes the accept throw, which ends the loop.
                try { c = await listener.AcceptTcpClientAsync(); } catch (Exception) { break; }
                c.NoDelay = true;
                // Not awaited, so several masters are served at once.
                Serve(c, ct);
            }
        }
        async Task Serve(TcpClient c, CancellationToken ct)
        {
            string who = ((IPEndPoint)c.Client.RemoteEndPoint).ToString();
            lock (gate) clients[who] = "";
            try
            {
                using (c)
                {
                    var net = c.GetStream();
                    // Closing the client on cancel makes a pending read fail, so the loop leaves
                    // through the catch below.
                    using (ct.Register(() => { try { c.Close(); } catch (Exception) { } }))
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            // Bytes 4-5 hold the length of the unit byte plus the PDU, so a length
                            // of 6 means a 5-byte PDU such as a function 3 read.
                            byte[] head = await ReadExactly(net, 7, ct);          // MBAP header: transaction, protocol, length, unit
                            if (head == null) return;
                            int len = (head[4] << 8) | head[5];
                            // Below 2 there is no function code and above 260 the frame is too
                            // long for Modbus, so the connection is dropped instead of answered.
                            if (len < 2 || len > 260) return;
                            byte[] pdu = await ReadExactly(net, len - 1, ct);
                            if (pdu == null) return;
                            // Unit ids 0 and 255 are always accepted; any other id that differs
                            // from a configured unit gets exception 0x0B.
                            if (unit > 0 && head[6] != unit && head[6] != 0 && head[6] != 255)
                            { await Reply(net, head, new[] { (byte)(pdu[0] | 0x80), (byte)0x0B }, ct); continue; } // wrong unit: gateway target failed to respond
                            byte[] answer = Handle(pdu);
                            lock (gate) { requests++; if ((answer[0] & 0x80) != 0) exceptions++; }
                            await Reply(net, head, answer, ct);
                        }
                    }
                }
            }
            catch (Exception) { }
            finally { lock (gate) clients.Remove(who); }
        }
        /// <summary>
        /// Echoes the transaction id and unit id, leaves the protocol id zero and sets the length
        /// to the PDU plus the unit byte.
        /// </summary>
        static async Task Reply(NetworkStream net, byte[] head, byte[] pdu, CancellationToken ct)
        {
            var f = new byte[7 + pdu.Length];
            f[0] = head[0]; f[1] = head[1]; f[4] = (byte)((pdu.Length + 1) >> 8); f[5] = (byte)(pdu.Length + 1); f[6] = head[6];
            Array.Copy(pdu, 0, f, 7, pdu.Length);
            await net.WriteAsync(f, 0, f.Length, ct);
        }
        /// <summary>
        /// Returns null if the peer closes before n bytes arrive, even in the middle of a frame.
        /// </summary>
        static async Task<byte[]> ReadExactly(NetworkStream net, int n, CancellationToken ct)
        {
            var b = new byte[n]; int got = 0;
            while (got < n) { int r = await net.ReadAsync(b, got, n - got, ct); if (r <= 0) return null; got += r; }
            return b;
        }
        /// <summary>
        /// The reply echoes the function code with its high bit set plus the code: 1 illegal
        /// function, 2 illegal address, 3 illegal value.
        /// </summary>
        static byte[] Ex(byte fc, byte code) { return new[] { (byte)(fc | 0x80), code }; }
        static int U16(byte[] b, int at) { return (b[at] << 8) | b[at + 1]; }
        /// <summary>
        /// Addresses must lie in 0..65535. Open mode allows reads anywhere and writes anywhere
        /// except at cells the master may not write; otherwise every address must be mapped, and
        /// writes also need MasterWrites.
        /// </summary>
        bool Allowed(Area a, int start, int count, bool write)
        {
            if (start < 0 || start + count > 0x10000) return false;
            if (open) { if (!write) return true; for (int i = 0; i < count; i++) { Cell x; if (map[(int)a].TryGetValue(start + i, out x) && !x.MasterWrites) return false; } return true; }
            for (int i = 0; i < count; i++) { Cell x; if (!map[(int)a].TryGetValue(start + i, out x) || (write && !x.MasterWrites)) return false; }
            return true;
        }
        /// <summary>
        /// The whole request runs under gate, so it sees one map and cannot interleave with another
        /// master's write.
        /// </summary>
        byte[] Handle(byte[] p)
        {
            byte fc = p[0];
            // The code must be both in the configured set and one of the codes handled below.
            if (!fcs.Contains(fc) || !new[] { 1, 2, 3, 4, 5, 6, 15, 16, 23 }.Contains(fc)) return Ex(fc, 1);
            lock (gate)
            {
                try
                {
                    switch (fc)
                    {
                        case 1: case 2:
                        {
                            int start = U16(p, 1), qty = U16(p, 3); Area a = fc == 1 ? Area.Coil : Area.Discrete;
                            if (qty < 1 || qty > 2000) return Ex(fc, 3);
                            if (!Allowed(a, start, qty, false)) return Ex(fc, 2);
                            // Bits are packed LSB first: 10 coils give 2 data bytes, and coil i
                            // goes to byte i/8, bit i%8; bits never written read as 0.
                            var v = new byte[2 + (qty + 7) / 8]; v[0] = fc; v[1] = (byte)((qty + 7) / 8);
                            for (int i = 0; i < qty; i++) { bool b; if (bits[(int)a].TryGetValue(start + i, out b) && b) v[2 + i / 8] |= (byte)(1 << (i % 8)); }
                            return v;
                        }
                        case 3: case 4:
                        {
                            int start = U16(p, 1), qty = U16(p, 3); Area a = fc == 3 ? Area.Holding : Area.Input;
                            if (qty < 1 || qty > 125) return Ex(fc, 3);
                            if (!Allowed(a, start, qty, false)) return Ex(fc, 2);
                            return ReadRegs(fc, a, start, qty);
                        }
                        case 5:
                        {
                            int at = U16(p, 1), v = U16(p, 3);
                            // Only FF00 (on) and 0000 (off) are valid values.
                            if (v != 0xFF00 && v != 0) return Ex(fc, 3);
                            if (!Allowed(Area.Coil, at, 1, true)) return Ex(fc, 2);
                            bits[0][at] = v == 0xFF00;
                            // A write reply echoes the function code, the address and the value or
                            // quantity.
                            return p.Take(5).ToArray();
                        }
                        case 6:
                        {
                            int at = U16(p, 1);
                            if (!Allowed(Area.Holding, at, 1, true)) return Ex(fc, 2);
                            regs[0][at] = (ushort)U16(p, 3);
                            return p.Take(5).ToArray();
                        }
                        case 15:
                        {
                            int at = U16(p, 1), qty = U16(p, 3);
                            // The byte count must be ceil(qty/8): 10 coils need a count of 2 and a
                            // PDU of at least 8 bytes.
                            if (qty < 1 || qty > 1968 || p.Length < 6 + (qty + 7) / 8 || p[5] != (qty + 7) / 8) return Ex(fc, 3);
                            if (!Allowed(Area.Coil, at, qty, true)) return Ex(fc, 2);
                            for (int i = 0; i < qty; i++) bits[0][at + i] = (p[6 + i / 8] >> (i % 8) & 1) != 0;
                            return p.Take(5).ToArray();
                        }
                        case 16:
                        {
                            int at = U16(p, 1), qty = U16(p, 3);
                            // Two registers need a byte count of 4 and a PDU of at least 10 bytes.
                            if (qty < 1 || qty > 123 || p[5] != 2 * qty || p.Length < 6 + 2 * qty) return Ex(fc, 3);
                            if (!Allowed(Area.Holding, at, qty, true)) return Ex(fc, 2);
                            for (int i = 0; i < qty; i++) regs[0][at + i] = (ushort)U16(p, 6 + 2 * i);
                            return p.Take(5).ToArray();
                        }
                        case 23:
                        {
                            int rs = U16(p, 1), rq = U16(p, 3), ws = U16(p, 5), wq = U16(p, 7);
                            // The write data starts at byte 10 after read start, read count, write
                            // start, write count and byte count; the write is done before the
                            // read, so the reply shows the new values.
                            if (rq < 1 || rq > 125 || wq < 1 || wq > 121 || p[9] != 2 * wq || p.Length < 10 + 2 * wq) return Ex(fc, 3);
                            if (!Allowed(Area.Holding, ws, wq, true) || !Allowed(Area.Holding, rs, rq, false)) return Ex(fc, 2);
                            for (int i = 0; i < wq; i++) regs[0][ws + i] = (ushort)U16(p, 10 + 2 * i);
                            return ReadRegs(fc, Area.Holding, rs, rq);
                        }
                    }
                }
                catch (IndexOutOfRangeException) { return Ex(fc, 3); } // a request shorter than its own header says
            }
            return Ex(fc, 0x01);
        }

        /// <summary>
        /// Cancelling first closes every client socket; stopping the listener then ends the accept
        /// loop. Both are guarded, so calling Close before ConnectAsync or twice does not throw.
        /// </summary>
        public override void Close()
        {
            try { if (run != null) run.Cancel(); } catch (Exception) { }
            try { if (listener != null) listener.Stop(); } catch (Exception) { }
            listener = null;
        }
    }
}
