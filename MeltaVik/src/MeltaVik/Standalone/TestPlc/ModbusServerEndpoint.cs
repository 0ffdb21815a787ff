/*
 * Serves Modbus TCP on its own listener. Each connection reads MBAP-framed requests, and under the
 * shared Gate it copies the simulation into the register and coil tables, answers from those
 * tables and passes writes that touch the model's output addresses back to PlcState. Refresh
 * always runs before Answer, so reads see the current simulation, and anything the model writes to
 * HR0-5 or CO0 is overwritten on the next request. Each decoded request becomes a row in the base
 * class's seen-table, and Traffic adds a live dump of the mapped addresses.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    // 502
    public sealed class ModbusServerEndpoint : TestEndpoint
    {
        /// <summary>
        /// One table serves both holding and input registers (FC3 and FC4), and the other serves
        /// both coils and discrete inputs (FC1 and FC2); every bounds check is against these
        /// lengths.
        /// </summary>
        readonly ushort[] hr = new ushort[10000];
        readonly bool[] co = new bool[10000];

        public ModbusServerEndpoint(PlcState st) : base(st) { }

        public override string Key => "modbus";
        public override string Title => "Modbus server";
        public override string Sample => "Crank on Modbus TCP";
        public override int DefaultPort => 502;
        public override string Map(string option) =>
            "Modbus TCP server (the model is the master and polls it), any unit id, REAL = two registers, high word first:\r\n" +
            "  HR0-1  angle REAL (Var1)    HR2  counter INT    HR4-5  Var2 REAL    CO0  running      - the model reads them\r\n" +
            "  HR10-11  yoke REAL (mm)     CO5  lamp                                                  - the model writes them";

        public override Task StartAsync(string host, int port, string option)
        {
            ClearSeen();
            Url = host + ":" + port;
            // Listen returns once the listener is up, and Serve then runs once per accepted
            // connection.
            return Listen(host, port, Serve);
        }

        /// <summary>
        /// Copies the simulation into the read addresses under Gate, so a request never sees a
        /// half-written REAL. Example: Var1 = 1.0 gives big-endian bytes 3F 80 00 00, so HR0 =
        /// 0x3F80 and HR1 = 0x0000.
        /// </summary>
        void Refresh()   // under Gate
        {
            byte[] b = Real(St.Var1, true);
            hr[0] = (ushort)((b[0] << 8) | b[1]); hr[1] = (ushort)((b[2] << 8) | b[3]);
            hr[2] = (ushort)St.Counter;
            byte[] c = Real(St.Var2, true);
            hr[4] = (ushort)((c[0] << 8) | c[1]); hr[5] = (ushort)((c[2] << 8) | c[3]);
            co[0] = St.Running;
        }

        async Task Serve(TcpClient t, CancellationToken ct)
        {
            var s = t.GetStream();
            var head = new byte[7];
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadAll(s, head, 7, ct)) return;        // MBAP: tid pid len unit
                // The length counts the unit id plus the PDU, so the PDU is len - 1 bytes. A
                // length under 2 (no function code) or over 260 ends the connection instead of
                // being answered.
                int len = (head[4] << 8) | head[5];
                if (len < 2 || len > 260) return;
                var pdu = new byte[len - 1];
                if (!await ReadAll(s, pdu, pdu.Length, ct)) return;

                byte[] resp;
                // Refresh and Answer share one lock, so neither another connection nor Traffic can
                // change the tables between the refresh and the reply.
                lock (Gate) { Refresh(); resp = Answer(pdu); }

                var frame = new byte[7 + resp.Length];
                // The transaction and protocol ids are echoed so the master can match the reply,
                // and the new length again counts the unit id, hence the + 1.
                Array.Copy(head, frame, 4);
                frame[4] = (byte)((resp.Length + 1) >> 8); frame[5] = (byte)(resp.Length + 1);
                frame[6] = head[6];                                 // echo the unit id
                Array.Copy(resp, 0, frame, 7, resp.Length);
                await s.WriteAsync(frame, 0, frame.Length, ct);
            }
        }

        /// <summary>
        /// Loops until exactly n bytes have arrived, because one read may return fewer. A read of 0
        /// means the peer closed, and the false result makes Serve return quietly.
        /// </summary>
        static async Task<bool> ReadAll(NetworkStream s, byte[] b, int n, CancellationToken ct)
        {
            int got = 0;
            while (got < n)
            {
                int k = await s.ReadAsync(b, got, n - got, ct);
                if (k <= 0) return false;
                got += k;
            }
            return true;
        }

        /// <summary>
        /// Builds the reply PDU for one request. A successful write reply echoes the first five PDU
        /// bytes: function code, address, and value or quantity. Address and quantity fall back to
        /// 0 on a short PDU, so a truncated read request is refused with code 3.
        /// </summary>
        byte[] Answer(byte[] p)     // under Gate
        {
            int fc = p[0];
            int a = p.Length >= 3 ? (p[1] << 8) | p[2] : 0;
            int q = p.Length >= 5 ? (p[3] << 8) | p[4] : 0;
            Func<int, byte[]> ex = code => new byte[] { (byte)(fc | 0x80), (byte)code };   // 1 illegal fc, 2 illegal address, 3 illegal value

            switch (fc)
            {
                case 1:
                case 2:     // read coils / discrete inputs
                    if (q < 1 || q > 2000) return ex(3);
                    if (a + q > co.Length) return ex(2);
                    // Bits pack LSB first. For q = 10 there are (10 + 7) / 8 = 2 data bytes, and
                    // coil a + 9 lands in bit 1 of the second byte.
                    var bits = new byte[2 + (q + 7) / 8];
                    bits[0] = (byte)fc; bits[1] = (byte)((q + 7) / 8);
                    for (int i = 0; i < q; i++) if (co[a + i]) bits[2 + i / 8] |= (byte)(1 << (i % 8));
                    Note(fc, a, q, "→ " + Hex(bits, 2, bits.Length - 2));
                    return bits;
                case 3:
                case 4:     // read holding / input registers
                    // At 125 registers the byte count 2 * q = 250 still fits in the single count
                    // byte.
                    if (q < 1 || q > 125) return ex(3);
                    if (a + q > hr.Length) return ex(2);
                    var regs = new byte[2 + 2 * q];
                    regs[0] = (byte)fc; regs[1] = (byte)(2 * q);
                    for (int i = 0; i < q; i++) { regs[2 + 2 * i] = (byte)(hr[a + i] >> 8); regs[3 + 2 * i] = (byte)hr[a + i]; }
                    Note(fc, a, q, "→ " + Hex(regs, 2, regs.Length - 2));
                    return regs;
                case 5:     // write coil
                    if (a >= co.Length) return ex(2);
                    // Only 0xFF00 sets the coil, and any other value, 0x0000 included, clears it.
                    co[a] = q == 0xFF00;
                    Note(fc, a, 1, "← " + (co[a] ? "1" : "0"));
                    Took(a, 1, true);
                    return p.Take(5).ToArray();
                case 6:     // write register
                    if (a >= hr.Length) return ex(2);
                    hr[a] = (ushort)q;
                    Note(fc, a, 1, "← " + Hex(p, 3, 2));
                    Took(a, 1, false);
                    return p.Take(5).ToArray();
                case 15:    // write coils
                    // The packed bits start at p[6], after the address, the quantity and the byte
                    // count, and must cover (q + 7) / 8 bytes.
                    if (q < 1 || q > 1968 || p.Length < 6 + (q + 7) / 8) return ex(3);
                    if (a + q > co.Length) return ex(2);
                    for (int i = 0; i < q; i++) co[a + i] = ((p[6 + i / 8] >> (i % 8)) & 1) == 1;
                    Note(fc, a, q, "← " + Hex(p, 6, (q + 7) / 8));
                    Took(a, q, true);
                    return p.Take(5).ToArray();
                case 16:    // write registers
                    if (q < 1 || q > 123 || p.Length < 6 + 2 * q) return ex(3);
                    if (a + q > hr.Length) return ex(2);
                    for (int i = 0; i < q; i++) hr[a + i] = (ushort)((p[6 + 2 * i] << 8) | p[7 + 2 * i]);
                    Note(fc, a, q, "← " + Hex(p, 6, 2 * q));
                    Took(a, q, false);
                    return p.Take(5).ToArray();
            }
            Log("FC" + fc + "  exception 01: function code not taken");
            return ex(1);
        }

        /// <summary>
        /// Files a request under a key such as "FC3 HR0-5" (the range appears only when q &gt; 1),
        /// so repeated polls update one row instead of filling the log.
        /// </summary>
        void Note(int fc, int a, int q, string what, string extra = null)
        {
            string kind = fc == 1 || fc == 5 || fc == 15 ? "CO" : fc == 4 ? "IR" : fc == 2 ? "DI" : "HR";
            string key = "FC" + fc + " " + kind + a + (q > 1 ? "-" + (a + q - 1) : "");
            if (what.StartsWith("exception")) Log(key + "  " + what); else Seen(key, what);
        }

        /// <summary>
        /// Reports a model write to PlcState only when the written range covers an output: coil 5
        /// (lamp) or either half of HR10-11 (yoke). Example: an FC6 write to HR11 gives a=11 and
        /// q=1, so 11 &lt;= 11 and 10 &lt; 12 both hold, and the yoke REAL is rebuilt from HR10 and
        /// HR11.
        /// </summary>
        void Took(int a, int q, bool coils)
        {
            if (coils) { if (a <= 5 && 5 < a + q) St.FromModel("Modbus TCP", null, co[5], null); }
            else if (a <= 11 && 10 < a + q)
                St.FromModel("Modbus TCP", ToReal(new[] { (byte)(hr[10] >> 8), (byte)hr[10], (byte)(hr[11] >> 8), (byte)hr[11] }, 0, true), null, null);
        }

        /// <summary>
        /// Refreshes first so the read addresses shown match the simulation, then decodes HR10-11
        /// the same way Took does.
        /// </summary>
        public override string Traffic()
        {
            string regs;
            lock (Gate)
            {
                Refresh();
                byte[] c = { (byte)(hr[10] >> 8), (byte)hr[10], (byte)(hr[11] >> 8), (byte)hr[11] };
                regs = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "HR0-1 {0:X4} {1:X4} = {2}   HR2 = {3}   HR4-5 = {4}   CO0 = {5}\r\n" +
                    "HR10-11 {6:X4} {7:X4} = {8}   CO5 = {9}",
                    hr[0], hr[1], F(St.Var1), hr[2], F(St.Var2), co[0] ? 1 : 0, hr[10], hr[11], F(ToReal(c, 0, true)), co[5] ? 1 : 0);
            }
            return regs + "\r\n\r\n" + base.Traffic();
        }
    }
}
