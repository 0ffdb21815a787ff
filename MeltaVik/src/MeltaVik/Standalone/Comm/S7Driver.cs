/*
 * Reads and writes values in an S7 PLC through S7.Net, translating each signal's text address into
 * a cached DataItem. ConnectAsync opens the connection and then parses every configured signal, so
 * a bad address fails at connect time. ReadAsync copies the cached items and reads them in pages
 * of up to 16 that fit the PDU. WriteAsync clamps each value to its item's type and writes it on
 * its own. Close drops the connection, but the item cache stays until the next connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using S7.Net;
using S7.Net.Types;

namespace MeltaVik.Standalone.Comm
{
    // Siemens S7 over ISO-on-TCP (port 102 by default), via S7.Net. The driver's address is the
    // plain TCP `host:port`; the PLC's rack and slot are per driver, not per signal.
    public sealed class S7Driver : Driver
    {
        /// <summary>
        /// Set by ConnectAsync and cleared by Close, so reads and writes need a successful connect
        /// first.
        /// </summary>
        Plc plc;
        /// <summary>
        /// Keyed by the upper-cased address plus the signal type, so one address under two types
        /// gets two items.
        /// </summary>
        readonly Dictionary<string, DataItem> items = new Dictionary<string, DataItem>();

        public override async Task ConnectAsync(CancellationToken ct)
        {
            string host; int port;
            HostPort(Cfg.Address, 102, out host, out port);
            var cpu = Cfg.Opt("cpu", "1500");
            // Only "1200", "300" and "400" pick other models. Any other value, including unknown
            // ones, selects S7-1500.
            var type = cpu == "1200" ? CpuType.S71200 : cpu == "300" ? CpuType.S7300 : cpu == "400" ? CpuType.S7400 : CpuType.S71500;
            // Rack defaults to 0, and slot defaults to 2 for S7-300 and to 1 otherwise.
            plc = new Plc(type, host, port, (short)Cfg.OptInt("rack", 0), (short)Cfg.OptInt("slot", type == CpuType.S7300 ? 2 : 1));
            plc.ReadTimeout = 3000; plc.WriteTimeout = 3000;
            // Opening is limited to 5 s, and each later read or write to 3 s.
            await WithTimeout(plc.OpenAsync(ct), 5000, "S7 " + host);
            items.Clear();
            foreach (var s in Cfg.Signals) Item(s);
        }

        /// <summary>
        /// Returns the cached item when one exists. Otherwise it parses the address once and caches
        /// the result.
        /// </summary>
        DataItem Item(Signal s)
        {
            string addr = (s.Address ?? "").Trim().ToUpperInvariant();
            string key = addr + "|" + s.Type;
            DataItem d;
            if (items.TryGetValue(key, out d)) return d;

            // Accepts "DB1.DBD4" (DB 1, width D, byte 4) and "DB1.DBX0.3" (bit 3). The width
            // letter sets the DataItem only through the bit test below.
            var db = Regex.Match(addr, @"^DB(\d+)\.DB([XBWD])(\d+)(?:\.(\d))?$");
            // "MW20" gives area M, width W and byte 20. "I0.1" gives area I, no width letter, byte
            // 0 and bit 1.
            var mem = Regex.Match(addr, @"^(M|I|E|Q|A)([XBWD]?)(\d+)(?:\.(\d))?$");
            if (!db.Success && !mem.Success)
                throw new FormatException(s.Name + ": \"" + s.Address + "\" is not an S7 address (DB1.DBD4, M10.0, MW20, I0.1, Q0.0)");

            d = new DataItem { Count = 1 };
            if (db.Success)
            {
                d.DataType = DataType.DataBlock;
                d.DB = int.Parse(db.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                d.StartByteAdr = int.Parse(db.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                d.BitAdr = (byte)(db.Groups[4].Success ? int.Parse(db.Groups[4].Value) : 0);
            }
            else
            {
                string area = mem.Groups[1].Value;
                // E counts as an input, and Q or A count as outputs.
                d.DataType = area == "M" ? DataType.Memory : area == "I" || area == "E" ? DataType.Input : DataType.Output;
                d.StartByteAdr = int.Parse(mem.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                d.BitAdr = (byte)(mem.Groups[4].Success ? int.Parse(mem.Groups[4].Value) : 0);
            }

            // The item becomes a single bit for any DBX address, any memory address with a ".n"
            // suffix, or a BOOL signal. The exception is a BOOL on a DB address with a B, W or D
            // width: "DB1.DBB2" typed BOOL is not forced to a bit.
            bool forceBit = (db.Success && db.Groups[2].Value == "X") || (mem.Success && mem.Groups[4].Success) || (s.Type == "BOOL" && !(db.Success && db.Groups[2].Value != "X"));
            if (forceBit)
            {
                d.VarType = VarType.Bit;
            }
            else switch (s.Type)
            {
                case "SINT": case "BYTE": case "USINT": d.VarType = VarType.Byte; break;
                case "INT": d.VarType = VarType.Int; break;
                case "UINT": case "WORD": d.VarType = VarType.Word; break;
                case "DINT": d.VarType = VarType.DInt; break;
                case "UDINT": case "DWORD": d.VarType = VarType.DWord; break;
                case "LREAL": d.VarType = VarType.LReal; break;
                case "STRING": d.VarType = VarType.S7String; d.Count = 254; break;
                // Reached only by that exception, a BOOL on a byte, word or double-word DB
                // address.
                case "BOOL": d.VarType = VarType.Byte; break;
                // Any type not listed, including an absent one, is read as a REAL.
                default: d.VarType = VarType.Real; break;
            }
            items[key] = d;
            return d;
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            var vals = new Dictionary<string, object>();
            // Fresh DataItems per read — S7.Net stores the read Value into them, so sharing the
            // cached ones across concurrent reads would tear.
            var list = read.ToList();
            // Read in pages of up to 16 items per request. A page ends sooner where its response (14
            // bytes, then 4 a item and its data, made even) would pass the PDU the PLC agreed to.
            for (int p = 0, n; p < list.Count; p += n)
            {
                int size = 14;
                for (n = 0; n < 16 && p + n < list.Count; n++)
                {
                    int b = Bytes(Item(list[p + n]));
                    if (n > 0 && size + b > plc.MaxPDUSize) break;
                    size += b;
                }
                var part = list.Skip(p).Take(n).ToList();
                var di = part.Select(s => { var b = Item(s); return new DataItem { DataType = b.DataType, DB = b.DB, StartByteAdr = b.StartByteAdr, BitAdr = b.BitAdr, VarType = b.VarType, Count = b.Count }; }).ToList();
                await plc.ReadMultipleVarsAsync(di, ct);
                // Results are stored by signal name, so a later signal with the same name
                // overwrites an earlier one. ForPage receives the signal type with each raw value.
                for (int i = 0; i < part.Count; i++) vals[part[i].Name] = ForPage(part[i].Type, part[i].Type == "SINT" && di[i].Value is byte ? (sbyte)(byte)di[i].Value : di[i].Value);
            }
            return vals;
        }

        /// <summary>
        /// The bytes an item takes in a read's response: 4 of header and its data, made even.
        /// </summary>
        static int Bytes(DataItem d)
        {
            int n;
            switch (d.VarType)
            {
                case VarType.Bit: case VarType.Byte: n = 1; break;
                case VarType.Word: case VarType.Int: n = 2; break;
                case VarType.LReal: n = 8; break;
                case VarType.S7String: n = d.Count + 2; break;
                default: n = 4; break;
            }
            return 4 + (n + 1 & ~1);
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            foreach (var kv in values)
            {
                // Item can throw FormatException for a bad address before anything is written.
                var u = Item(kv.Key);
                // Convert the value to the exact CLR type of the item's VarType, clamped to its range.
                var di = new DataItem { DataType = u.DataType, DB = u.DB, StartByteAdr = u.StartByteAdr, BitAdr = u.BitAdr, VarType = u.VarType, Count = u.Count };
                // Math.Round uses banker's rounding, and values are then clamped. For example, 300
                // becomes 255 as a Byte, 2.5 rounds to 2, -1.5 becomes 0 as a Word, and 40000
                // becomes 32767 as an Int.
                double n = Num(kv.Value);
                switch (di.VarType)
                {
                    case VarType.Bit: di.Value = Bool(kv.Value); break;
                    case VarType.Byte: di.Value = kv.Key.Type == "SINT" ? unchecked((byte)(sbyte)Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, Math.Round(n)))) : (byte)Math.Max(0, Math.Min(255, Math.Round(n))); break;
                    case VarType.Int: di.Value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(n))); break;
                    case VarType.Word: di.Value = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(n))); break;
                    case VarType.DInt: di.Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(n))); break;
                    case VarType.DWord: di.Value = (uint)Math.Max(0, Math.Min(uint.MaxValue, Math.Round(n))); break;
                    case VarType.LReal: di.Value = n; break;
                    case VarType.S7String: di.Value = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    default: di.Value = (float)n; break;
                }
                // One request is sent per value, in list order. The token is not passed on, and a
                // failure stops the remaining writes.
                await plc.WriteAsync(new[] { di });
            }
        }

        public override void Close()
        {
            // Errors while closing are swallowed so that Close always leaves plc null.
            try { if (plc != null) plc.Close(); } catch (Exception) { }
            plc = null;
        }
    }
}
