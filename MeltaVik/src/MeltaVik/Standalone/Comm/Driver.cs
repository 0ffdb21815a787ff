/*
 * The base of every Connection block's driver and the plain types the hub, the runners and the
 * drivers share: a block's configuration, its signals, raw frames, browse entries and the trust
 * and login questions. Create picks the driver by the block's protocol and keeps the very config
 * object it gets, since Runner.Update edits that one in place. The static helpers split addresses,
 * bound waits and turn values between the wire, the drivers and the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    public abstract class Driver : IDisposable
    {
        public BlockConfig Cfg { get; private set; }
        public CommHub Hub { get; set; }
        /// <summary>What is wrong with single signals, by signal name.</summary>
        public Dictionary<string, string> Problems { get; } = new Dictionary<string, string>();
        /// <summary>Offered each raw frame as it arrives; true when it was taken.</summary>
        public Func<RawFrame, bool> FrameArrived;

        public static Driver Create(BlockConfig cfg)
        {
            Driver d;
            switch (cfg.Protocol)
            {
                case "TCP": d = new SocketDriver(false); break;
                case "UDP": d = new SocketDriver(true); break;
                case "TwinLink": d = new TwinLinkDriver(); break;
                case "ADS": d = new AdsDriver(); break;
                case "Modbus TCP server": d = new ModbusServerDriver(); break;
                case "S7": d = new S7Driver(); break;
                case "OPC UA": d = new OpcUaDriver(); break;
                default: throw new NotSupportedException("unknown protocol \"" + cfg.Protocol + "\": this program speaks OPC UA, S7, ADS, TwinLink, TCP, UDP and Modbus TCP server");
            }
            d.Cfg = cfg;
            return d;
        }

        public abstract Task ConnectAsync(CancellationToken ct);
        public abstract Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct);
        public abstract Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct);
        public virtual Task RefreshAsync(CancellationToken ct) { return Task.FromResult(0); }
        public virtual Task<List<BrowseItem>> BrowseAsync(string path, CancellationToken ct)
        { throw new NotSupportedException(Cfg.Protocol + " cannot list its variables: type the addresses in"); }
        public virtual Task<Dictionary<string, object>> PeekAsync(IList<KeyValuePair<string, string>> items, CancellationToken ct)
        { throw new NotSupportedException(Cfg.Protocol + " cannot read single addresses"); }
        public virtual string Status { get { return ""; } }
        public virtual bool RawFrames { get { return false; } }
        public virtual RawFrame TakeFrame() { return null; }
        public virtual Task SendRawAsync(byte[] frame, CancellationToken ct) { throw new NotSupportedException(Cfg.Protocol + " sends no raw frames"); }
        public abstract void Close();
        public void Dispose() { Close(); }

        /// <summary>"host:port", "host", ":port" (no host) or a bare port.</summary>
        public static void HostPort(string address, int defaultPort, out string host, out int port)
        {
            string a = (address ?? "").Trim();
            host = a; port = defaultPort;
            int p;
            if (a.Length > 0 && a.All(char.IsDigit) && int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out p)) { host = ""; port = p; return; }
            int at = a.LastIndexOf(':');
            // An IPv6 address without brackets has more than one colon and no port.
            if (at < 0 || (a.IndexOf(':') != at && !a.StartsWith("["))) return;
            if (!int.TryParse(a.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out p)) return;
            host = a.Substring(0, at).Trim().TrimStart('[').TrimEnd(']'); port = p;
        }

        public static async Task WithTimeout(Task t, int ms, string what)
        {
            if (await Task.WhenAny(t, Task.Delay(ms)) != t)
            {
                var _ = t.ContinueWith(x => { var e = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException(what + ": no answer within " + (ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s");
            }
            await t;
        }
        public static async Task<T> WithTimeout<T>(Task<T> t, int ms, string what)
        {
            await WithTimeout((Task)t, ms, what);
            return t.Result;
        }

        /// <summary>A value as the page takes it: bool for BOOL, text for STRING, a number otherwise.</summary>
        public static object ForPage(string type, object raw)
        {
            if (type == "BOOL") return Bool(raw);
            if (type == "STRING") return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
            return Num(raw);
        }
        public static double Num(object v)
        {
            if (v == null) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is float) return double.Parse(((float)v).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            string s = v as string;
            if (s != null) { double d; return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : Bool(s) ? 1 : 0; }
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }
        public static bool Bool(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = v as string;
            if (s != null) { s = s.Trim().ToLowerInvariant(); double d; return s == "true" || s == "on" || (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d != 0); }
            return Num(v) != 0;
        }

        /// <summary>Bytes a value of the type takes on the wire (a STRING: 80 characters).</summary>
        public static int SizeOf(string type)
        {
            switch (type)
            {
                case "BOOL": case "SINT": case "BYTE": case "USINT": return 1;
                case "INT": case "UINT": case "WORD": return 2;
                case "LREAL": return 8;
                case "STRING": return 80;
                default: return 4;   // DINT, UDINT, DWORD, REAL
            }
        }
        /// <summary>Reads a value of the type at b[at]; bigEndian false is the PC's order (ADS).</summary>
        public static object Decode(string type, byte[] b, int at, bool bigEndian)
        {
            int n = SizeOf(type);
            if (type == "STRING") { int end = Array.IndexOf(b, (byte)0, at, Math.Min(n, b.Length - at)); return Encoding.UTF8.GetString(b, at, (end < 0 ? Math.Min(n, b.Length - at) : end - at)); }
            var x = new byte[n];
            Array.Copy(b, at, x, 0, n);
            if (bigEndian == BitConverter.IsLittleEndian) Array.Reverse(x);
            switch (type)
            {
                case "BOOL": return x[0] != 0;
                case "SINT": return (sbyte)x[0];
                case "BYTE": case "USINT": return x[0];
                case "INT": return BitConverter.ToInt16(x, 0);
                case "UINT": case "WORD": return BitConverter.ToUInt16(x, 0);
                case "DINT": return BitConverter.ToInt32(x, 0);
                case "UDINT": case "DWORD": return BitConverter.ToUInt32(x, 0);
                case "LREAL": return BitConverter.ToDouble(x, 0);
                default: return BitConverter.ToSingle(x, 0);
            }
        }
        /// <summary>A value (bool, number or text) as the type's bytes; whole numbers are rounded and held to the type's range.</summary>
        public static byte[] Encode(string type, object v, bool bigEndian)
        {
            if (type == "STRING")
            {
                var t = Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
                var s = new byte[SizeOf(type)];
                Array.Copy(t, s, Math.Min(t.Length, s.Length - 1));
                return s;
            }
            double d = Num(v);
            Func<double, double, double> held = (lo, hi) => Math.Max(lo, Math.Min(hi, Math.Round(d)));
            byte[] x;
            switch (type)
            {
                case "BOOL": x = new[] { (byte)(Bool(v) ? 1 : 0) }; break;
                case "SINT": x = new[] { unchecked((byte)(sbyte)held(sbyte.MinValue, sbyte.MaxValue)) }; break;
                case "BYTE": case "USINT": x = new[] { (byte)held(0, 255) }; break;
                case "INT": x = BitConverter.GetBytes((short)held(short.MinValue, short.MaxValue)); break;
                case "UINT": case "WORD": x = BitConverter.GetBytes((ushort)held(0, ushort.MaxValue)); break;
                case "DINT": x = BitConverter.GetBytes((int)held(int.MinValue, int.MaxValue)); break;
                case "UDINT": case "DWORD": x = BitConverter.GetBytes((uint)held(0, uint.MaxValue)); break;
                case "LREAL": x = BitConverter.GetBytes(d); break;
                default: x = BitConverter.GetBytes((float)d); break;
            }
            if (bigEndian == BitConverter.IsLittleEndian) Array.Reverse(x);
            return x;
        }
    }

    /// <summary>One value a block exchanges: read from the other side, or written to it.</summary>
    public sealed class Signal
    {
        public string Name, Dir, Type, Address;
        public bool Read { get { return Dir != "write"; } }
    }

    /// <summary>A Connection block as the model configures it.</summary>
    public sealed class BlockConfig
    {
        public string Name, Protocol, Address, Options, Payload, Send, Security, User, Trust;
        public int Cycle, Frame;
        public List<Signal> Signals { get; set; } = new List<Signal>();

        /// <summary>An option of the key=value list; entries are separated by ';' or line breaks.</summary>
        public string Opt(string key, string def)
        {
            foreach (string e in (Options ?? "").Split(';', '\n', '\r'))
            {
                int eq = e.IndexOf('=');
                if (eq > 0 && string.Equals(e.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return e.Substring(eq + 1).Trim();
            }
            return def;
        }
        public int OptInt(string key, int def)
        {
            int v;
            return int.TryParse(Opt(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>True when only what Runner.Update takes over (signals, cycle, frame, send mode) differs.</summary>
        public bool SameLink(BlockConfig o)
        {
            return o != null && Name == o.Name && Protocol == o.Protocol && Address == o.Address && Options == o.Options
                && Payload == o.Payload && Security == o.Security && User == o.User && Trust == o.Trust;
        }
    }

    public sealed class RawFrame
    {
        public byte[] Bytes;
        /// <summary>When it arrived, on CommHub.Now.</summary>
        public double At;
    }

    /// <summary>One entry of a block's variable list.</summary>
    public sealed class BrowseItem
    {
        public string Name, Path, Address, Type, DataType, Access, UserAccess, Desc, NodeClass, NsUri, IdType, Identifier;
        public bool Folder, Expandable;
        public int Ns = -1;
    }

    /// <summary>Asked when a server shows a certificate that is not trusted yet.</summary>
    public sealed class TrustQuestion
    {
        public string Block, Address, Mode, Policy;
        public X509Certificate2 Certificate;
    }
    public sealed class LoginQuestion
    {
        public string Block, Address, User;
        /// <summary>The password given before was refused.</summary>
        public bool Refused;
    }
    public sealed class LoginAnswer
    {
        /// <summary>Null: forget the kept one.</summary>
        public string Password;
        public bool Remember;
    }
}
