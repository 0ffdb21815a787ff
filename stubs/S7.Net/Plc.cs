/*
 * STAND-IN for the S7 library (S7netplus, namespace S7.Net), which no registry here serves, and for
 * the S7 PLC itself, which is not here either. It carries only the members MeltaVik's S7 driver
 * calls. A Plc at a loopback address reaches a PLC memory kept in this process, one per host and
 * port, that outlives each Plc: inputs, outputs, flags and data blocks, zero-filled and grown on
 * demand. Values are big-endian as in an S7; a string is [max, length, characters]. It agrees to a
 * PDU of 960 bytes, and a read whose response would pass that fails as a whole. Any other
 * address fails at OpenAsync: this build speaks no ISO-on-TCP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using S7.Net.Types;

namespace S7.Net
{
    /// <summary>
    /// Only the members the driver names are defined; S7netplus has more CPU types, memory areas
    /// and variable types.
    /// </summary>
    public enum CpuType { S7300, S7400, S71200, S71500 }
    public enum DataType { Input, Output, Memory, DataBlock }
    public enum VarType { Bit, Byte, Word, DWord, Int, DInt, Real, LReal, S7String }

    public class PlcException : Exception { public PlcException(string message) : base(message) { } }

    public class Plc
    {
        static readonly Dictionary<string, Dictionary<string, List<byte>>> plcs = new Dictionary<string, Dictionary<string, List<byte>>>();
        readonly string ip;
        readonly int port;
        Dictionary<string, List<byte>> memory;

        /// <summary>
        /// The CPU type, rack and slot are ignored here, whereas S7netplus keeps them for its
        /// connection handshake.
        /// </summary>
        public Plc(CpuType cpu, string ip, int port, short rack, short slot) { this.ip = ip; this.port = port; }
        /// <summary>
        /// Both timeouts are stored but never used in this stub, unlike S7netplus, which applies
        /// them to its socket.
        /// </summary>
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public int MaxPDUSize { get; private set; }

        /// <summary>
        /// No network connection is opened: only a loopback host is accepted, mapped to memory in
        /// this process that is shared per host and port. S7netplus connects over TCP and
        /// negotiates the PDU size, which is fixed here at 960.
        /// </summary>
        public Task OpenAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            IPAddress a;
            bool local = string.Equals(ip, "localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(ip, out a) && IPAddress.IsLoopback(a));
            if (!local) throw new PlcException("cannot reach " + ip + ":" + port + ": this build has no ISO-on-TCP, only the stand-in PLC at a loopback address");
            lock (plcs)
            {
                string key = ip.ToLowerInvariant() + ":" + port;
                if (!plcs.TryGetValue(key, out memory)) plcs[key] = memory = new Dictionary<string, List<byte>>();
            }
            MaxPDUSize = 960;
            return Task.FromResult(0);
        }
        /// <summary>
        /// Only drops the memory reference, where S7netplus closes its TCP connection.
        /// </summary>
        public void Close() { memory = null; }

        public Task<List<DataItem>> ReadMultipleVarsAsync(List<DataItem> dataItems, CancellationToken cancellationToken = default(CancellationToken))
        {
            // a response: 14 bytes, then per item 4 and its data, padded to even
            int size = 14 + dataItems.Sum(d => 4 + (Size(d) + 1 & ~1));
            if (size > MaxPDUSize) throw new PlcException("the response of " + size + " bytes is larger than the PDU of " + MaxPDUSize);
            lock (plcs) foreach (DataItem d in dataItems) d.Value = Get(d);
            return Task.FromResult(dataItems);
        }
        public Task WriteAsync(params DataItem[] dataItems)
        {
            lock (plcs) foreach (DataItem d in dataItems) Set(d);
            return Task.FromResult(0);
        }

        List<byte> Area(DataItem d, int end)
        {
            if (memory == null) throw new PlcException("not connected");
            string key = d.DataType + (d.DataType == DataType.DataBlock ? d.DB.ToString() : "");
            List<byte> m;
            if (!memory.TryGetValue(key, out m)) memory[key] = m = new List<byte>();
            while (m.Count < end) m.Add(0);
            return m;
        }
        static int Size(DataItem d)
        {
            switch (d.VarType)
            {
                case VarType.Bit: case VarType.Byte: return 1;
                case VarType.Word: case VarType.Int: return 2;
                case VarType.LReal: return 8;
                case VarType.S7String: return d.Count + 2;
                default: return 4;
            }
        }
        object Get(DataItem d)
        {
            var m = Area(d, d.StartByteAdr + Size(d));
            byte[] b = m.Skip(d.StartByteAdr).Take(Size(d)).ToArray();
            switch (d.VarType)
            {
                case VarType.Bit: return ((b[0] >> d.BitAdr) & 1) != 0;
                case VarType.Byte: return b[0];
                case VarType.S7String: return Encoding.ASCII.GetString(b, 2, Math.Min(b[1], b.Length - 2));
            }
            Array.Reverse(b);
            switch (d.VarType)
            {
                case VarType.Word: return BitConverter.ToUInt16(b, 0);
                case VarType.Int: return BitConverter.ToInt16(b, 0);
                case VarType.DWord: return BitConverter.ToUInt32(b, 0);
                case VarType.DInt: return BitConverter.ToInt32(b, 0);
                case VarType.LReal: return BitConverter.ToDouble(b, 0);
                default: return BitConverter.ToSingle(b, 0);
            }
        }
        void Set(DataItem d)
        {
            var m = Area(d, d.StartByteAdr + Size(d));
            byte[] b;
            switch (d.VarType)
            {
                case VarType.Bit:
                    m[d.StartByteAdr] = (bool)d.Value ? (byte)(m[d.StartByteAdr] | (1 << d.BitAdr)) : (byte)(m[d.StartByteAdr] & ~(1 << d.BitAdr));
                    return;
                case VarType.Byte: b = new[] { (byte)d.Value }; break;
                case VarType.S7String:
                    byte[] t = Encoding.ASCII.GetBytes((string)d.Value ?? "");
                    if (t.Length > d.Count || d.Count > 254) throw new PlcException("the text is longer than the string's " + d.Count + " characters");
                    b = new byte[] { (byte)d.Count, (byte)t.Length }.Concat(t).ToArray();
                    break;
                case VarType.Word: b = BitConverter.GetBytes((ushort)d.Value); break;
                case VarType.Int: b = BitConverter.GetBytes((short)d.Value); break;
                case VarType.DWord: b = BitConverter.GetBytes((uint)d.Value); break;
                case VarType.DInt: b = BitConverter.GetBytes((int)d.Value); break;
                case VarType.LReal: b = BitConverter.GetBytes((double)d.Value); break;
                default: b = BitConverter.GetBytes((float)d.Value); break;
            }
            if (d.VarType != VarType.Byte && d.VarType != VarType.S7String) Array.Reverse(b);
            for (int i = 0; i < b.Length; i++) m[d.StartByteAdr + i] = b[i];
        }
    }
}

namespace S7.Net.Types
{
    public class DataItem
    {
        public DataType DataType { get; set; }
        public VarType VarType { get; set; }
        public int DB { get; set; }
        public int StartByteAdr { get; set; }
        public byte BitAdr { get; set; }
        public int Count { get; set; } = 1;
        public object Value { get; set; }
    }
}
