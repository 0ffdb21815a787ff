/*
 * STAND-IN for the PLC devices MeltaVik's ADS and TwinLink drivers talk to (a TwinCAT runtime, a
 * TwinLink gateway): a console program holding named variables in memory, given on its command
 * line as name:TYPE. It answers
 *   - AMS/TCP (default port 48898): the port connect, ReadState, Read, Write and ReadWrite for a
 *     handle by name (0xF003), a value by handle (0xF005), symbol info by name (0xF007) and the
 *     symbol upload (0xF00F, 0xF00B), and the sum commands that carry many of these at once: sum
 *     read (0xF080, and 0xF083 with each value's length), sum write (0xF081) and sum read-write
 *     (0xF082), each sub-request answered as its single request with a result of its own; an
 *     unknown name gets 0x710. The first time it answers each sum command it says so on its
 *     standard output;
 *   - a WebSocket (default port 8710, path /ws): the commands var.sub, var.writes, var.modules,
 *     var.list and role.plant, answered by id, and var.update events when a variable changes.
 * A line "set NAME VALUE" on its standard input changes a variable as the PLC program would.
 * Start: mono PlcDevice.exe [--ads PORT] [--ws PORT] MAIN.Speed:REAL MAIN.Run:BOOL GVL.Count:DINT
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeltaVik.Standalone.Comm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlcDevice
{
    sealed class Var { public string Name, Type; public uint Handle; public object Value; }

    static class Program
    {
        static readonly object gate = new object();
        static readonly List<Var> vars = new List<Var>();
        static readonly List<KeyValuePair<Stream, HashSet<string>>> watchers = new List<KeyValuePair<Stream, HashSet<string>>>();
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static int Main(string[] args)
        {
            int ads = 48898, ws = 8710;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--ads" && i + 1 < args.Length) ads = int.Parse(args[++i], IC);
                else if (args[i] == "--ws" && i + 1 < args.Length) ws = int.Parse(args[++i], IC);
                else
                {
                    string[] p = args[i].Split(':');
                    string type = p.Length > 1 ? p[1].ToUpperInvariant() : "REAL";
                    vars.Add(new Var { Name = p[0], Type = type, Handle = (uint)(vars.Count + 1), Value = type == "BOOL" ? (object)false : type == "STRING" ? (object)"" : 0.0 });
                }
            }
            var adsL = new TcpListener(IPAddress.Loopback, ads); adsL.Start();
            var wsL = new TcpListener(IPAddress.Loopback, ws); wsL.Start();
            Task.Run(() => Accept(adsL, ServeAds));
            Task.Run(() => Accept(wsL, ServeWs));
            Console.WriteLine("PlcDevice: ADS on 127.0.0.1:" + ads + ", TwinLink on ws://127.0.0.1:" + ws + "/ws, " + vars.Count + " variables");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ' }, 3);
                Var v = w.Length == 3 && w[0] == "set" ? Find(w[1]) : null;
                if (v == null) { Console.WriteLine("? set NAME VALUE"); continue; }
                Set(v, v.Type == "BOOL" ? (object)(w[2] == "1" || w[2].ToLowerInvariant() == "true") : v.Type == "STRING" ? (object)w[2] : double.Parse(w[2], IC));
                Console.WriteLine(v.Name + " = " + w[2]);
            }
            return 0;
        }

        static Var Find(string name) { lock (gate) return vars.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)); }
        static void Set(Var v, object value)
        {
            lock (gate) v.Value = value;
            Push(v);
        }

        static async Task Accept(TcpListener l, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient c = await l.AcceptTcpClientAsync();
                c.NoDelay = true;
                var _ = Task.Run(() => { try { serve(c); } catch (Exception) { } finally { c.Close(); } });
            }
        }

        // ---- AMS/TCP ----
        static int Size(string type) => type == "BOOL" || type == "SINT" || type == "USINT" || type == "BYTE" ? 1 : type == "INT" || type == "UINT" || type == "WORD" ? 2 : type == "LREAL" ? 8 : type == "STRING" ? 81 : 4;
        static byte[] Bytes(Var v)
        {
            object x; lock (gate) x = v.Value;
            double d = x is bool ? ((bool)x ? 1 : 0) : x is double ? (double)x : 0;
            switch (v.Type)
            {
                case "BOOL": return new[] { (byte)((bool)x ? 1 : 0) };
                case "SINT": return new[] { unchecked((byte)(sbyte)d) };
                case "USINT": case "BYTE": return new[] { (byte)d };
                case "INT": return BitConverter.GetBytes((short)d);
                case "UINT": case "WORD": return BitConverter.GetBytes((ushort)d);
                case "DINT": return BitConverter.GetBytes((int)d);
                case "UDINT": case "DWORD": return BitConverter.GetBytes((uint)d);
                case "LREAL": return BitConverter.GetBytes(d);
                case "STRING": { var b = new byte[81]; var t = Encoding.ASCII.GetBytes((string)x); Array.Copy(t, b, Math.Min(80, t.Length)); return b; }
                default: return BitConverter.GetBytes((float)d);
            }
        }
        static object FromBytes(Var v, byte[] b)
        {
            switch (v.Type)
            {
                case "BOOL": return b[0] != 0;
                case "SINT": return (double)(sbyte)b[0];
                case "USINT": case "BYTE": return (double)b[0];
                case "INT": return (double)BitConverter.ToInt16(b, 0);
                case "UINT": case "WORD": return (double)BitConverter.ToUInt16(b, 0);
                case "DINT": return (double)BitConverter.ToInt32(b, 0);
                case "UDINT": case "DWORD": return (double)BitConverter.ToUInt32(b, 0);
                case "LREAL": return BitConverter.ToDouble(b, 0);
                case "STRING": { int end = Array.IndexOf(b, (byte)0); return Encoding.ASCII.GetString(b, 0, end < 0 ? b.Length : end); }
                default: return (double)BitConverter.ToSingle(b, 0);
            }
        }
        static byte[] U32(params uint[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

        static void ServeAds(TcpClient c)
        {
            var s = c.GetStream();
            byte[] netId = { 127, 0, 0, 1, 1, 1 };
            while (true)
            {
                byte[] head = WebSocketFrames.Exactly(s, 6);
                if (head == null) return;
                ushort tcpCmd = BitConverter.ToUInt16(head, 0);
                int len = (int)BitConverter.ToUInt32(head, 2);
                byte[] body = WebSocketFrames.Exactly(s, len);
                if (body == null) return;
                if (tcpCmd == 0x1000)
                {
                    var reply = new byte[] { 0x00, 0x10, 8, 0, 0, 0 }.Concat(netId).Concat(BitConverter.GetBytes((ushort)32905)).ToArray();
                    s.Write(reply, 0, reply.Length);
                    continue;
                }
                if (tcpCmd != 0 || len < 32) continue;
                ushort cmd = BitConverter.ToUInt16(body, 16);
                byte[] data = body.Skip(32).ToArray();
                byte[] answer = Answer(cmd, data);
                var ams = new byte[32];
                Array.Copy(body, 8, ams, 0, 8);        // the requester becomes the target
                Array.Copy(body, 0, ams, 8, 8);        // and this device the source
                BitConverter.GetBytes(cmd).CopyTo(ams, 16);
                BitConverter.GetBytes((ushort)5).CopyTo(ams, 18);
                BitConverter.GetBytes((uint)answer.Length).CopyTo(ams, 20);
                Array.Copy(body, 28, ams, 28, 4);      // the invoke id
                var packet = new byte[] { 0, 0 }.Concat(BitConverter.GetBytes((uint)(32 + answer.Length))).Concat(ams).Concat(answer).ToArray();
                lock (s) s.Write(packet, 0, packet.Length);
            }
        }

        const uint NotSupported = 0x701, NotFound = 0x710;
        static readonly HashSet<uint> sumsSeen = new HashSet<uint>();
        static byte[] Answer(ushort cmd, byte[] d)
        {
            // ReadState always answers ADS state 5 (run) with device state 0 here, where a TwinCAT
            // runtime reports the state it is actually in.
            if (cmd == 4) return U32(0).Concat(new byte[] { 5, 0, 0, 0 }).ToArray();    // run
            uint group = d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0, offset = d.Length >= 8 ? BitConverter.ToUInt32(d, 4) : 0;
            if (cmd == 9 && group >= 0xF080 && group <= 0xF083) return Sum(group, (int)offset, d);
            if (cmd == 2)
            {
                // The upload info for 0xF00F fills only the symbol count and the table size. The
                // data type counts that a TwinCAT runtime also reports stay 0 here.
                uint length = BitConverter.ToUInt32(d, 8);
                byte[] got;
                if (group == 0xF005) { Var v; lock (gate) v = vars.FirstOrDefault(x => x.Handle == offset); if (v == null) return U32(NotFound); got = Bytes(v); }
                else if (group == 0xF00F) got = U32((uint)vars.Count, (uint)Table().Length, 0, 0, 0, 0);
                else if (group == 0xF00B) got = Table();
                else return U32(NotSupported);
                got = got.Take((int)Math.Min(length, (uint)got.Length)).ToArray();
                return U32(0, (uint)got.Length).Concat(got).ToArray();
            }
            if (cmd == 3)
            {
                // A write to 0xF006, which a TwinCAT runtime takes as releasing a handle, gets
                // 0x701 here, like every group but 0xF005.
                if (group != 0xF005) return U32(NotSupported);
                Var v; lock (gate) v = vars.FirstOrDefault(x => x.Handle == offset);
                if (v == null) return U32(NotFound);
                uint n = BitConverter.ToUInt32(d, 8);
                byte[] value = d.Skip(12).Take((int)n).ToArray();
                if (value.Length < (v.Type == "STRING" ? 1 : Size(v.Type))) return U32(0x705);
                Set(v, FromBytes(v, value.Concat(new byte[Size(v.Type)]).ToArray()));
                return U32(0);
            }
            if (cmd == 9)
            {
                uint writeLen = BitConverter.ToUInt32(d, 12);
                string name = Encoding.ASCII.GetString(d, 16, (int)writeLen).TrimEnd('\0');
                if (group == 0xF003 || group == 0xF007)
                {
                    Var v = Find(name);
                    if (v == null) return U32(NotFound);
                    byte[] got = group == 0xF003 ? U32(v.Handle) : U32(0xF005, v.Handle, (uint)Size(v.Type));
                    return U32(0, (uint)got.Length).Concat(got).ToArray();
                }
                return U32(NotSupported);
            }
            // Device notifications and any other command get 0x701 here, where a TwinCAT runtime
            // serves notifications.
            return U32(NotSupported);
        }

        /// <summary>
        /// A sum command of n sub-requests, each answered as its single request: the results (and,
        /// for 0xF082 and 0xF083, the lengths) first, then the data. A sum read lays each value out
        /// at the length asked for, a sum read-write at the length it has.
        /// </summary>
        static byte[] Sum(uint group, int n, byte[] d)
        {
            lock (sumsSeen) if (sumsSeen.Add(group)) Console.WriteLine("ADS sum command 0x" + group.ToString("X") + " answered (" + n + " sub-requests)");
            int head = group == 0xF082 ? 16 : 12, data = 16 + n * head;
            var results = new MemoryStream();
            var values = new MemoryStream();
            for (int i = 0; i < n; i++)
            {
                int at = 16 + i * head;
                uint g = BitConverter.ToUInt32(d, at), o = BitConverter.ToUInt32(d, at + 4), length = BitConverter.ToUInt32(d, at + 8);
                uint written = group == 0xF082 ? BitConverter.ToUInt32(d, at + 12) : group == 0xF081 ? length : 0;
                byte[] value = d.Skip(data).Take((int)written).ToArray();
                data += (int)written;
                byte[] a = group == 0xF081 ? Answer(3, U32(g, o, length).Concat(value).ToArray())
                    : group == 0xF082 ? Answer(9, U32(g, o, length, written).Concat(value).ToArray())
                    : Answer(2, U32(g, o, length));
                // A single answer is the result, then (when it holds data) the length and the data.
                byte[] got = a.Length > 8 ? a.Skip(8).ToArray() : new byte[0];
                results.Write(a, 0, 4);
                if (group == 0xF082 || group == 0xF083) results.Write(BitConverter.GetBytes((uint)got.Length), 0, 4);
                if (group == 0xF082) values.Write(got, 0, got.Length);
                else if (group != 0xF081) values.Write(got.Concat(new byte[length]).Take((int)length).ToArray(), 0, (int)length);
            }
            byte[] all = results.ToArray().Concat(values.ToArray()).ToArray();
            return U32(0, (uint)all.Length).Concat(all).ToArray();
        }

        /// <summary>The symbol upload: one entry per variable.</summary>
        static byte[] Table()
        {
            var m = new MemoryStream();
            lock (gate)
                foreach (Var v in vars)
                {
                    byte[] name = Encoding.ASCII.GetBytes(v.Name), type = Encoding.ASCII.GetBytes(v.Type == "STRING" ? "STRING(80)" : v.Type);
                    int length = 30 + name.Length + 1 + type.Length + 1 + 1;
                    var e = new BinaryWriter(m);
                    // Each entry gives 0xF005 and the handle as its group and offset, and 0 as its
                    // data type and flags. A TwinCAT runtime gives the symbol's own index group,
                    // offset and type code instead.
                    e.Write((uint)length); e.Write(0xF005u); e.Write(v.Handle); e.Write((uint)Size(v.Type)); e.Write(0u); e.Write(0u);
                    e.Write((ushort)name.Length); e.Write((ushort)type.Length); e.Write((ushort)0);
                    e.Write(name); e.Write((byte)0); e.Write(type); e.Write((byte)0); e.Write((byte)0);
                }
            return m.ToArray();
        }

        // ---- TwinLink (JSON over a WebSocket) ----
        static JToken Json(Var v) { object x; lock (gate) x = v.Value; return x is bool ? new JValue((bool)x) : x is string ? new JValue((string)x) : new JValue((double)x); }

        static void ServeWs(TcpClient c)
        {
            Stream s = c.GetStream();
            if (!WebSocketFrames.Accept(s)) return;
            var subs = new HashSet<string>();
            lock (watchers) watchers.Add(new KeyValuePair<Stream, HashSet<string>>(s, subs));
            try
            {
                string text;
                while ((text = WebSocketFrames.ReadText(s)) != null)
                {
                    JObject m; try { m = JObject.Parse(text); } catch (JsonException) { continue; }
                    if ((string)m["t"] != "cmd") continue;
                    JObject p = m["p"] as JObject ?? new JObject();
                    var resp = new JObject { ["t"] = "resp", ["id"] = m["id"], ["ok"] = true };
                    var update = new JObject();
                    switch ((string)m["cmd"])
                    {
                        case "var.sub":
                            var failed = new JArray();
                            foreach (string n in p["names"] ?? new JArray())
                            {
                                Var v = Find(n);
                                if (v == null) { failed.Add(new JObject { ["name"] = n, ["err"] = "no such variable" }); continue; }
                                lock (subs) subs.Add(v.Name);
                                update[n] = Json(v);
                            }
                            resp["failed"] = failed;
                            break;
                        case "var.writes":
                            var bad = new JArray();
                            foreach (JProperty w in (p["vals"] as JObject ?? new JObject()).Properties())
                            {
                                Var v = Find(w.Name);
                                if (v == null) { bad.Add(new JObject { ["name"] = w.Name, ["err"] = "no such variable" }); continue; }
                                Set(v, v.Type == "BOOL" ? (object)(w.Value.Type == JTokenType.Boolean ? (bool)w.Value : (double)w.Value != 0) : v.Type == "STRING" ? (object)(string)w.Value : (double)w.Value);
                            }
                            resp["failed"] = bad;
                            break;
                        case "var.modules":
                            lock (gate) resp["modules"] = new JArray(vars.Where(v => v.Name.Contains('.')).Select(v => v.Name.Substring(0, v.Name.IndexOf('.'))).Distinct());
                            break;
                        case "var.list":
                            string module = (string)p["module"] ?? "";
                            lock (gate) resp["vars"] = new JArray(vars.Where(v => module.Length == 0 ? !v.Name.Contains('.') : v.Name.StartsWith(module + ".")).Select(v => new JObject { ["name"] = v.Name, ["type"] = v.Type }));
                            break;
                        case "role.plant": break;
                        default: resp["ok"] = false; resp["err"] = "unknown command " + m["cmd"]; break;
                    }
                    lock (s) WebSocketFrames.Write(s, 1, Encoding.UTF8.GetBytes(resp.ToString(Formatting.None)));
                    if (update.Count > 0) lock (s) WebSocketFrames.Write(s, 1, Encoding.UTF8.GetBytes(new JObject { ["t"] = "evt", ["ev"] = "var.update", ["d"] = update }.ToString(Formatting.None)));
                }
            }
            finally { lock (watchers) watchers.RemoveAll(w => w.Key == s); }
        }

        /// <summary>A var.update to every connection that subscribed the variable.</summary>
        static void Push(Var v)
        {
            List<KeyValuePair<Stream, HashSet<string>>> to;
            lock (watchers) to = watchers.ToList();
            foreach (var w in to)
            {
                bool wants; lock (w.Value) wants = w.Value.Contains(v.Name);
                if (!wants) continue;
                try { lock (w.Key) WebSocketFrames.Write(w.Key, 1, Encoding.UTF8.GetBytes(new JObject { ["t"] = "evt", ["ev"] = "var.update", ["d"] = new JObject { [v.Name] = Json(v) } }.ToString(Formatting.None))); }
                catch (Exception) { }
            }
        }
    }
}
