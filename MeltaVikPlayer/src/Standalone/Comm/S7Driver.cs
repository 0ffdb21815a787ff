/*
 * Connects the simulation to a Siemens S7 controller and moves signal values in both directions.
 * ConnectAsync opens the session and parses every configured signal address into a cached
 * DataItem, so a bad address fails at connect time; ReadAsync and WriteAsync then look items up by
 * address and type and work on copies, leaving the cache untouched. Reads go out in batches of up
 * to 16 that fit the PDU and each value passes through ForPage; writes go one at a time with the
 * value clamped to the target type's range. Close ends the session.
 */
using S7.Net;
using S7.Net.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    // Siemens S7 (TCP port 102). Equipment options:
    // cpu (1200/1500 = S7-1200/1500 family, 300, 400), rack, slot.
    public sealed class S7Driver : Driver
    {
        private Plc plc;
        /// <summary>
        /// Parsed address templates keyed by the normalized address plus "|" plus the signal type,
        /// so one address read as two types gets two entries.
        /// </summary>
        private readonly Dictionary<string, DataItem> items = new Dictionary<string, DataItem>();

        public override async Task ConnectAsync(System.Threading.CancellationToken ct)
        {
            string host; int port;
            HostPort(Cfg.Address, 102, out host, out port);
            // Any cpu value other than 1200, 300 or 400 falls back to the S7-1500 family.
            var cpu = Cfg.Opt("cpu", "1500");
            var type = cpu == "1200" ? CpuType.S71200
                     : cpu == "300" ? CpuType.S7300
                     : cpu == "400" ? CpuType.S7400
                     : CpuType.S71500;
            // Slot defaults to 2 for an S7-300 and 1 otherwise; rack defaults to 0.
            plc = new Plc(type, host, port, (short)Cfg.OptInt("rack", 0), (short)Cfg.OptInt("slot", type == CpuType.S7300 ? 2 : 1));
            plc.ReadTimeout = 3000;
            plc.WriteTimeout = 3000;
            // Opening is bounded to 5000 ms, while each later read or write gets the 3000 ms
            // limits set above.
            await WithTimeout(plc.OpenAsync(ct), 5000, "S7 " + host);

            // Cleared and rebuilt on each connect so the cache matches the current signal list;
            // Item throws FormatException on the first unparsable address.
            items.Clear();
            foreach (var s in Cfg.Signals) Item(s);
        }

        private DataItem Item(Signal s)
        {
            // DB4.DBD8 DB4.DBX8.1 M10 M10.3 MW20 MD20 IW0 I0.1 QW0 Q0.2. Address noise
            // (spaces, lower case) must not matter.
            string a = (s.Address ?? "").Trim().ToUpperInvariant();
            DataItem it;
            if (items.TryGetValue(a + "|" + s.Type, out it)) return it;

            // The DB form needs the X, B, W or D size letter; the memory and I/O form takes it
            // optionally, and only its bit suffix, not that letter, affects the chosen type.
            Match db = Regex.Match(a, @"^DB(\d+)\.DB([XBWD])(\d+)(?:\.(\d))?$");
            Match mk = Regex.Match(a, @"^(M|I|E|Q|A)([XBWD]?)(\d+)(?:\.(\d))?$");
            if (!db.Success && !mk.Success) throw new FormatException(s.Name + ": \"" + s.Address + "\" is not an S7 address (DB1.DBD4, M10.0, MW20, I0.1, Q0.0)");

            it = new DataItem { Count = 1 };
            if (db.Success)
            {
                it.DataType = DataType.DataBlock;
                it.DB = int.Parse(db.Groups[1].Value, CultureInfo.InvariantCulture);
                it.StartByteAdr = int.Parse(db.Groups[3].Value, CultureInfo.InvariantCulture);
                it.BitAdr = (byte)(db.Groups[4].Success ? int.Parse(db.Groups[4].Value) : 0);
            }
            else
            {
                // I/E inputs, Q/A outputs, M memory, all read/write here.
                string m = mk.Groups[1].Value;
                it.DataType = m == "M" ? DataType.Memory
                            : (m == "I" || m == "E") ? DataType.Input
                            : DataType.Output;
                it.StartByteAdr = int.Parse(mk.Groups[3].Value, CultureInfo.InvariantCulture);
                it.BitAdr = (byte)(mk.Groups[4].Success ? int.Parse(mk.Groups[4].Value) : 0);
            }

            if ((db.Success && db.Groups[2].Value == "X") || (mk.Success && mk.Groups[4].Success) ||
                (s.Type == "BOOL" && !(db.Success && db.Groups[2].Value != "X")))
            {
                it.VarType = VarType.Bit;
            }
            else
            {
                switch (s.Type)
                {
                    case "SINT": case "BYTE": case "USINT": it.VarType = VarType.Byte; break;
                    case "INT": it.VarType = VarType.Int; break;
                    case "UINT": case "WORD": it.VarType = VarType.Word; break;
                    case "DINT": it.VarType = VarType.DInt; break;
                    case "UDINT": case "DWORD": it.VarType = VarType.DWord; break;
                    case "LREAL": it.VarType = VarType.LReal; break;
                    // Strings are read with a count of 254 characters.
                    case "STRING": it.VarType = VarType.S7String; it.Count = 254; break;
                    case "BOOL": it.VarType = VarType.Byte; break;
                    // REAL and any unlisted type are treated as a 32-bit real.
                    default: it.VarType = VarType.Real; break;
                }
            }
            items[a + "|" + s.Type] = it;
            return it;
        }

        /// <summary>
        /// Copies only the address and type fields, so a read or write never sets Value on the
        /// cached template.
        /// </summary>
        private static DataItem Copy(DataItem it)
        {
            // Read results come back on the item itself; keep one per signal.
            return new DataItem { DataType = it.DataType, DB = it.DB, StartByteAdr = it.StartByteAdr, BitAdr = it.BitAdr, VarType = it.VarType, Count = it.Count };
        }

        /// <summary>
        /// The bytes an item takes in a read's response: 4 of header and its data, made even.
        /// </summary>
        private static int Bytes(DataItem it)
        {
            int n;
            switch (it.VarType)
            {
                case VarType.Bit: case VarType.Byte: n = 1; break;
                case VarType.Word: case VarType.Int: n = 2; break;
                case VarType.LReal: n = 8; break;
                case VarType.S7String: n = it.Count + 2; break;
                default: n = 4; break;
            }
            return 4 + (n + 1 & ~1);
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, System.Threading.CancellationToken ct)
        {
            var outp = new Dictionary<string, object>();
            var list = read.ToList();
            // Signals go out up to 16 per request, e.g. 40 signals make requests of 16, 16 and 8,
            // and fewer where the response (14 bytes, then 4 a item and its data, made even) would
            // pass the PDU the PLC agreed to; results are keyed by signal name, so a later signal
            // with the same name overwrites an earlier one.
            for (int i = 0, n; i < list.Count; i += n)
            {
                int size = 14;
                for (n = 0; n < 16 && i + n < list.Count; n++)
                {
                    int b = Bytes(Item(list[i + n]));
                    if (n > 0 && size + b > plc.MaxPDUSize) break;
                    size += b;
                }
                var batch = list.Skip(i).Take(n).ToList();
                var reqs = batch.Select(s => Copy(Item(s))).ToList();
                // A failing batch throws out of the method, discarding results already gathered
                // from earlier batches.
                await plc.ReadMultipleVarsAsync(reqs, ct);
                for (int j = 0; j < batch.Count; j++) outp[batch[j].Name] = ForPage(batch[j].Type, batch[j].Type == "SINT" && reqs[j].Value is byte ? (sbyte)(byte)reqs[j].Value : reqs[j].Value);
            }
            return outp;
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> values, System.Threading.CancellationToken ct)
        {
            foreach (var kv in values)
            {
                var it = Copy(Item(kv.Key));
                // Every write uses a count of 1, except strings, which keep the 254 set when the
                // item was parsed.
                if (it.VarType != VarType.S7String) it.Count = 1;
                double d = Num(kv.Value);
                switch (it.VarType)
                {
                    case VarType.Bit: it.Value = Bool(kv.Value); break;
                    // Numbers are rounded and clamped into the target range: 300 written to a Byte
                    // becomes 255, -5 to a Word becomes 0, and Math.Round sends 2.5 to 2.
                    case VarType.Byte: it.Value = kv.Key.Type == "SINT" ? (byte)(sbyte)Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, Math.Round(d))) : (byte)Math.Max(0, Math.Min(255, Math.Round(d))); break;
                    case VarType.Int: it.Value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(d))); break;
                    case VarType.Word: it.Value = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(d))); break;
                    case VarType.DInt: it.Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(d))); break;
                    case VarType.DWord: it.Value = (uint)Math.Max(0, Math.Min(uint.MaxValue, Math.Round(d))); break;
                    case VarType.LReal: it.Value = d; break;
                    case VarType.S7String: it.Value = Convert.ToString(kv.Value, CultureInfo.InvariantCulture); break;
                    default: it.Value = (float)d; break;
                }
                // Writes go out one by one in order; if one fails, the ones before it have already
                // been applied.
                await plc.WriteAsync(it);
            }
        }

        public override void Close()
        {
            // Errors while closing are ignored, and plc is cleared so the next ConnectAsync builds
            // a new Plc.
            try { if (plc != null) plc.Close(); } catch (Exception) { }
            plc = null;
        }
    }
}
