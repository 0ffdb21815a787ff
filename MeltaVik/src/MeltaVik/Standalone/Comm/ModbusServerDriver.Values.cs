/*
 * The value side of ModbusServerDriver: the model's signals read what the masters wrote into the
 * coils and registers, and the model's writes fill them for the masters to read. Multi-register
 * values are big-endian, high word first unless swap=words; a value shorter than a register sits
 * in its low byte.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    public sealed partial class ModbusServerDriver
    {
        /// <summary>The reply PDU of a register read: function code, byte count, the registers (unset ones read 0).</summary>
        byte[] ReadRegs(byte fc, Area a, int start, int qty)
        {
            var v = new byte[2 + 2 * qty];
            v[0] = fc; v[1] = (byte)(2 * qty);
            for (int i = 0; i < qty; i++)
            {
                // The register areas follow the two bit areas, hence the index less 2.
                ushort r;
                regs[(int)a - 2].TryGetValue(start + i, out r);
                v[2 + 2 * i] = (byte)(r >> 8); v[3 + 2 * i] = (byte)r;
            }
            return v;
        }

        public override Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            var r = new Dictionary<string, object>();
            lock (gate)
                foreach (Signal s in read)
                {
                    // A signal whose address did not parse has no entry and is left out.
                    Addr a;
                    if (!addr.TryGetValue(s, out a)) continue;
                    if (IsBits(a.Area)) { bool b; bits[(int)a.Area].TryGetValue(a.Index, out b); r[s.Name] = ForPage(s.Type, b); continue; }
                    Dictionary<int, ushort> area = regs[(int)a.Area - 2];
                    ushort w;
                    // An address with a bit (HR3.5) reads that bit of the register.
                    if (a.Bit >= 0) { area.TryGetValue(a.Index, out w); r[s.Name] = ForPage(s.Type, ((w >> a.Bit) & 1) != 0); continue; }
                    // The registers are joined high word first (or reversed with swap=words), and a type
                    // shorter than them is taken from the end, the low bytes.
                    int n = Regs(s, a);
                    var raw = new byte[2 * n];
                    for (int i = 0; i < n; i++)
                    {
                        area.TryGetValue(a.Index + (swapWords ? n - 1 - i : i), out w);
                        raw[2 * i] = (byte)(w >> 8); raw[2 * i + 1] = (byte)w;
                    }
                    r[s.Name] = ForPage(s.Type, Decode(s.Type, raw, Math.Max(0, raw.Length - SizeOf(s.Type)), true));
                }
            return Task.FromResult(r);
        }

        public override Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            lock (gate)
                foreach (KeyValuePair<Signal, object> kv in values)
                {
                    Addr a;
                    if (!addr.TryGetValue(kv.Key, out a)) continue;
                    if (IsBits(a.Area)) { bits[(int)a.Area][a.Index] = Bool(kv.Value); continue; }
                    Dictionary<int, ushort> area = regs[(int)a.Area - 2];
                    if (a.Bit >= 0)
                    {
                        // Only the bit changes; the rest of the register keeps what a master wrote.
                        ushort w; area.TryGetValue(a.Index, out w);
                        area[a.Index] = Bool(kv.Value) ? (ushort)(w | (1 << a.Bit)) : (ushort)(w & ~(1 << a.Bit));
                        continue;
                    }
                    int n = Regs(kv.Key, a);
                    // The value is right-aligned in the registers, as ReadAsync reads it back.
                    byte[] v = Encode(kv.Key.Type, kv.Value, true);
                    var raw = new byte[2 * n];
                    Array.Copy(v, 0, raw, Math.Max(0, raw.Length - v.Length), Math.Min(v.Length, raw.Length));
                    for (int i = 0; i < n; i++)
                        area[a.Index + (swapWords ? n - 1 - i : i)] = (ushort)((raw[2 * i] << 8) | raw[2 * i + 1]);
                }
            return Task.FromResult(0);
        }
    }
}
