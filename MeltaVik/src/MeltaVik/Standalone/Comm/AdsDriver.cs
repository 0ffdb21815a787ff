/*
 * Carries a simulation's signal values to and from a TwinCAT PLC as ADS requests over one TCP
 * connection. ConnectAsync opens the socket, settles both net ids, clears the per-connection
 * caches and starts Receive, which hands every answer to the Request waiting under its invoke id.
 * ReadAsync, WriteAsync and PeekAsync turn signal addresses into handles, through Handle or the
 * batched Handles. They then read or write by handle, in sum commands until the PLC refuses one
 * and singly after that, keeping each signal's failure in Problems. The handles, refusals, sizes
 * and the sum flags are shared by all of these and are reset only by a new connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// Beckhoff TwinCAT over ADS (TCP 48898).
    /// A symbol is looked up by its path once for a handle, and then read and written by that handle - in sum commands, many symbols a packet, where the PLC takes them, one by one where it does not.
    /// </summary>
    public sealed class AdsDriver : Driver
    {
        /// <summary>
        /// Replaced by Open on every connect and reconnect; Close drops it and sets it to null.
        /// </summary>
        TcpClient tcp;
        NetworkStream net;
        byte[] target, source;       // the net ids - 6 bytes each, where the packet goes and where it comes from
        ushort targetPort, sourcePort = 32905;
        /// <summary>
        /// Counts up once per request, so each packet's answer can be matched to it; it is not
        /// reset on reconnect.
        /// </summary>
        uint invoke;
        readonly ConcurrentDictionary<uint, TaskCompletionSource<byte[]>> pending = new ConcurrentDictionary<uint, TaskCompletionSource<byte[]>>();
        readonly ConcurrentDictionary<uint, long> answerMax = new ConcurrentDictionary<uint, long>();   // by invoke id - the most bytes the answer's body can have for what was asked
        /// <summary>
        /// Cancelled by Close, so the receive loop ending on the closed stream does not count as a
        /// connection failure.
        /// </summary>
        CancellationTokenSource rx;
        readonly Dictionary<string, uint> handles = new Dictionary<string, uint>();        // symbol path - the handle TwinCAT gave it
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);                         // the replies come back by invoke id - the sends go one at a time
        /// <summary>
        /// Set by the receive loop when the stream fails; from then on ReadAsync and PeekAsync
        /// throw it, until ConnectAsync clears it.
        /// </summary>
        string error;
        List<Sym> symbols;                                                                 // all of them, the names with the dots in, fetched once for BrowseAsync

        /// <summary>Whether the sum commands are used - turned off for the rest of the connection once the PLC refuses one.</summary>
        bool sum = true;

        /// <summary>Whether the sum read answers with each value's length beside its result; turned off when the PLC refuses that group.</summary>
        bool readEx = true;

        /// <summary>Takes an AMS net id like 5.1.2.3.1.1 - apart into 6 bytes.</summary>
        static byte[] NetId(string s)
        {
            // A null address is read as empty, so it reaches the count check and gets the same
            // FormatException as any text without six dotted parts.
            var b = (s ?? "").Trim().Split('.');
            if (b.Length != 6)
            {
                throw new FormatException("\"" + s + "\" is not an AMS NetId (like 5.1.2.3.1.1)");
            }
            // Each part must parse as a byte: "5.1.2.3.1.1" gives {5,1,2,3,1,1}, and a part such
            // as "300" makes byte.Parse throw.
            return b.Select(x => byte.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        public override async Task ConnectAsync(CancellationToken ct)
        {
            // The address may carry its own TCP port; 48898 is the one used when it does not.
            string host; int port; HostPort(Cfg.Address, 48898, out host, out port);
            targetPort = (ushort)Cfg.OptInt("port", 851);               // 851 the first TwinCAT 3 PLC runtime - TwinCAT 2 PLCs are 801 and up
            await Open(host, port);
            var remoteIp = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address;
            var localIp = ((IPEndPoint)tcp.Client.LocalEndPoint).Address;

            // on the loopback address the net ids are the ones TwinCAT's own router gives (PortConnect); elsewhere each side's net id is its IP with .1.1 after it - unless netid= / local= give them
            var routerId = (byte[])null;
            // Reset here because PortConnect may have overwritten it on an earlier connect.
            sourcePort = 32905;

            // The router is asked only on loopback, and only when no local= option fixes the
            // source net id. It runs before the receive loop starts, because PortConnect reads the
            // stream itself and the two would otherwise take each other's bytes.
            if (IPAddress.IsLoopback(remoteIp) && Cfg.Opt("local", "") == "")
            {
                routerId = await PortConnect();
                if (routerId == null)
                {
                    // With no usable router reply, the stream may hold part of an answer or may
                    // have had a read cancelled on it, so the connection is opened afresh before
                    // any AMS packet is sent.
                    await Open(host, port);
                }
            }
            target = Cfg.Opt("netid", "") != "" ? NetId(Cfg.Opt("netid", "")) : (routerId ?? NetId(remoteIp.MapToIPv4() + ".1.1"));
            source = Cfg.Opt("local", "") != "" ? NetId(Cfg.Opt("local", "")) : (routerId ?? NetId(localIp.MapToIPv4() + ".1.1"));
            // Handles, sizes and refusals belong to the PLC session that gave them, so none of
            // them is carried over into a new connection.
            handles.Clear();
            symbols = null;
            error = null;
            Problems.Clear();
            refused.Clear();
            sizes.Clear();
            // Only the text "0" turns the sum commands off; a missing or any other value leaves
            // them on.
            sum = Cfg.Opt("sum", "") != "0";       // sum=0 turns the sum commands off
            readEx = true;

            rx = new CancellationTokenSource();
            // The loop must be running before the first Request, because a request's task is
            // completed only by this loop.
            Task.Run(() => Receive(rx.Token));
            // The exception filter rewrites only a loopback failure that is not an ADS answer. An
            // AdsError, which means the PLC did answer, and every failure on a remote address pass
            // through unchanged.
            try
            {
                await ReadState(ct);     // a first request, so a refusal shows while connecting
            }
            catch (Exception e) when   // on this PC a failure that is not an ADS answer most likely means TCP loopback is off
                (IPAddress.IsLoopback(remoteIp) && !(e is AdsError))
            {
                throw new InvalidOperationException(e.Message + " - TwinCAT on this PC takes ADS over TCP only with TCP loopback on: a DWORD EnableAmsTcpLoopback = 1 in HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Beckhoff\\TwinCAT3\\System, then restart TwinCAT");
            }
        }

        async Task Open(string host, int port)
        {
            // Lets a reconnect, or the second open after a failed PortConnect, drop the earlier
            // socket first; a failure while closing it is ignored.
            if (tcp != null)
            {
                try { tcp.Close(); } catch (Exception) { }
            }
            tcp = new TcpClient { NoDelay = true };
            await WithTimeout(tcp.ConnectAsync(host, port), 4000, "ADS " + host + ":" + port);   // four seconds rather than the much longer wait the system gives
            net = tcp.GetStream();
        }

        /// <summary>The "port connect" packet to TwinCAT's router: its reply gives the net id and the port this connection talks as. Null when no such reply comes.</summary>
        async Task<byte[]> PortConnect()
        {
            try
            {
                // The two-byte command 0x1000 is written low byte first (0x00, 0x10), followed by
                // the four-byte length 2 and two data bytes of zero.
                var req = new byte[] { 0x00, 0x10, 0x02, 0, 0, 0, 0, 0 };                    // tcpCmd 0x1000, length 2, two zero bytes
                await net.WriteAsync(req, 0, req.Length);
                var head = new byte[6];
                using (var cts = new CancellationTokenSource(1500))     // a router that does not answer is given a second and a half
                {
                    await Fill(head, 6, cts.Token);
                    // The head holds the same command and a length, both little-endian. Any other
                    // command, or a length outside 8 to 64 bytes, is taken as no router reply and
                    // gives null.
                    uint length = BitConverter.ToUInt32(head, 2);
                    if (BitConverter.ToUInt16(head, 0) != 0x1000 || length < 8 || length > 64)
                    {
                        return null;
                    }
                    var reply = new byte[length];
                    await Fill(reply, (int)length, cts.Token);
                    // In the reply body the first six bytes are the net id and the next two are
                    // the port this connection is to send as; both are used in every later AMS
                    // header.
                    sourcePort = BitConverter.ToUInt16(reply, 6);
                    return reply.Take(6).ToArray();                     // the net id the port got
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>One request, one answer: the invoke id keeps the answers apart, so several can be out at once - the send lock is held only for putting the packet out, not for the answer.</summary>
        async Task<byte[]> Request(ushort cmd, byte[] data, CancellationToken ct)
        {
            // Ids start at 1 and only grow within a run, so an answer that arrives after its
            // request has given up finds no pending entry and is skipped by the receive loop.
            var id = ++invoke;
            var ams = new byte[38 + data.Length];                       // TCP header (6), then the AMS header: target id (6) + port (2), source id (6) + port (2), command (2), state flags (2), data length (4), error (4), invoke id (4)
            // Bytes 0-1, the TCP command, stay zero, which marks an AMS packet. The length counts
            // the 32-byte AMS header plus the data, so a 12-byte read request gives 44 in a
            // 50-byte packet. The AMS error field at 30-33 is also left zero.
            BitConverter.GetBytes((uint)(32 + data.Length)).CopyTo(ams, 2);   // the TCP header - the length of what follows it
            target.CopyTo(ams, 6);
            BitConverter.GetBytes(targetPort).CopyTo(ams, 12);
            source.CopyTo(ams, 14);
            BitConverter.GetBytes(sourcePort).CopyTo(ams, 20);
            BitConverter.GetBytes(cmd).CopyTo(ams, 22);
            BitConverter.GetBytes((ushort)4).CopyTo(ams, 24);    // state 4: a request
            BitConverter.GetBytes((uint)data.Length).CopyTo(ams, 26);
            BitConverter.GetBytes(id).CopyTo(ams, 34);
            data.CopyTo(ams, 38);

            // RunContinuationsAsynchronously keeps the awaiting caller from running on the receive
            // loop's thread when that loop completes the task. An answer limit is set for every
            // request: a 4-byte read gets 8 + 4 = 12 body bytes, and write or read-state answers
            // get 8.
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // a read or read-write answers with its result, the length read and at most the length asked for; the others with 8 bytes at most
            answerMax[id] = (cmd == 2 || cmd == 9) && data.Length >= 12 ? 8L + BitConverter.ToUInt32(data, 8) : 8L;
            // The entries are added before the packet goes out, so an answer that comes back at
            // once still finds its waiter and its limit.
            pending[id] = tcs;
            // The lock keeps two packets' bytes from being interleaved on the stream when requests
            // run at the same time.
            await sendLock.WaitAsync(ct);
            try
            {
                await net.WriteAsync(ams, 0, ams.Length, ct);
            }
            finally
            {
                sendLock.Release();
            }

            byte[] r;
            try
            {
                // A request with no answer within three seconds fails, and the finally block below
                // still removes its entries.
                r = await WithTimeout(tcs.Task, 3000, "ADS");
            }
            finally
            {
                // Both entries go whatever the outcome, so a late answer to this id is skipped
                // rather than delivered.
                TaskCompletionSource<byte[]> gone;
                pending.TryRemove(id, out gone);
                long most;
                answerMax.TryRemove(id, out most);
            }
            // The body's first four bytes are the command's own result. Callers catch only
            // AdsError and record it for the one signal; a lower non-zero code is thrown as a
            // plain InvalidOperationException and ends the whole read or write call.
            uint err = BitConverter.ToUInt32(r, 0);
            if (err >= 0x700)                                       // from 0x700 up the codes are the device's own - the symbol not found, the size off - and aimed at the symbol
            {
                throw new AdsError("ADS error 0x" + err.ToString("x") + AdsText(err));
            }
            if (err != 0)
            {
                throw new InvalidOperationException("ADS error 0x" + err.ToString("x") + AdsText(err));
            }
            return r;                                               // the answer's own fields, its 4-byte result first
        }

        /// <summary>A hint for the few codes that say where the trouble is, in brackets - nothing for the rest.</summary>
        static string AdsText(uint e)
        {
            switch (e)
            {
                case 6: return " (the target port is not found: port= ?)";
                case 7: return " (the target machine is not found: is there a route to this PC?)";
                case 0x710: return " (the symbol is not found)";
                case 0x701: return " (the service is not supported)";
                case 0x705: return " (a wrong size)";
            }
            return "";
        }

        /// <summary>
        /// Runs for the life of the connection: it reads one packet at a time and completes the
        /// pending request whose invoke id the packet carries.
        /// </summary>
        async Task Receive(CancellationToken ct)
        {
            var tcpHead = new byte[6];
            var amsHead = new byte[32];
            try
            {
                // Each pass takes a 6-byte TCP header, then either skips a packet that is not AMS
                // or reads its 32-byte AMS header and its body.
                while (!ct.IsCancellationRequested)
                {
                    await Fill(tcpHead, 6, ct);
                    ushort tcpCmd = BitConverter.ToUInt16(tcpHead, 0);
                    uint len = BitConverter.ToUInt32(tcpHead, 2);
                    // The TCP command must be zero, and the length must at least cover the AMS
                    // header; any other packet is read past whole, so the stream stays aligned on
                    // the next header.
                    if (tcpCmd != 0 || len < 32)         // not an AMS packet
                    {
                        await Skip(len, ct);
                        continue;
                    }
                    await Fill(amsHead, 32, ct);

                    // The header is copied to offset 6 so the error code (30) and invoke id (34)
                    // are read at the same offsets Request wrote them to.
                    var ams = new byte[38];              // the AMS header where it sits in a sent packet, so the offsets are the same as in Request
                    Array.Copy(amsHead, 0, ams, 6, 32);
                    uint errorCode = BitConverter.ToUInt32(ams, 30);
                    uint invokeId = BitConverter.ToUInt32(ams, 34);
                    // The body length is the TCP length minus the AMS header. A 4-byte read answer
                    // has TCP length 44 and a body of 12, which is within its limit of 12.
                    long bodyLength = (long)len - 32;

                    TaskCompletionSource<byte[]> tcs;
                    long most;
                    // An answer's body is read only when a request waits for it and fits that
                    // request's limit; otherwise it is skipped unread, so a bad length field never
                    // sizes an allocation.
                    if (!pending.TryGetValue(invokeId, out tcs) || !answerMax.TryGetValue(invokeId, out most) || bodyLength > most)
                    {
                        await Skip(bodyLength, ct);      // no request waits for it, or it is longer than its request allows
                        if (tcs != null)
                        {
                            tcs.TrySetException(new InvalidOperationException("ADS: an answer longer than its request allows"));
                        }
                        continue;
                    }
                    // A body of zero length is not read at all, and the waiter gets an empty
                    // array.
                    var data = new byte[bodyLength];
                    if (data.Length > 0)
                    {
                        await Fill(data, data.Length, ct);
                    }

                    {
                        // An error in the AMS header fails the request with a plain
                        // InvalidOperationException, never an AdsError, so it is not recorded as
                        // one signal's refusal.
                        if (errorCode != 0)
                        {
                            tcs.TrySetException(new InvalidOperationException("ADS error 0x" + errorCode.ToString("x") + AdsText(errorCode)));
                        }
                        else
                        {
                            tcs.TrySetResult(data);       // the answer body, its result first
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On a real failure, such as the stream closing or a read error, the message is
                // kept for ReadAsync and PeekAsync and every waiting request fails with it at
                // once. On Close's cancellation nothing is recorded.
                if (!ct.IsCancellationRequested)
                {
                    error = e.Message;
                    foreach (var p in pending.Values)
                    {
                        p.TrySetException(e);
                    }
                }
            }
        }

        /// <summary>Reads past n bytes of the stream without keeping them.</summary>
        async Task Skip(long n, CancellationToken ct)
        {
            // The bytes go through a 4096-byte buffer in chunks; skipping 10000 bytes takes reads
            // of 4096, 4096 and 1808.
            var b = new byte[4096];
            while (n > 0)
            {
                int k = (int)Math.Min(n, b.Length);
                await Fill(b, k, ct);
                n -= k;
            }
        }

        async Task Fill(byte[] b, int n, CancellationToken ct)
        {
            // A stream read may return fewer bytes than asked, so the loop keeps reading until
            // exactly n bytes are in the buffer, starting at its front.
            int got = 0;
            while (got < n)
            {
                int r = await net.ReadAsync(b, got, n - got, ct);
                // A read of zero bytes means the other side closed the connection, which the
                // receive loop records as the connection's error.
                if (r <= 0)
                {
                    throw new InvalidOperationException("ADS: the connection closed");
                }
                got += r;
            }
        }

        /// <summary>
        /// Sent once at connect, so a bad route, port or net id shows up as an error there and not
        /// on the first scan.
        /// </summary>
        Task<byte[]> ReadState(CancellationToken ct)
        {
            return Request(4, new byte[0], ct);                  // read state - answers with the ADS state and the device state
        }

        /// <summary>A read by index group and offset - for a symbol by handle (group 0xF005) the offset is the handle.</summary>
        async Task<byte[]> Read(uint group, uint offset, uint length, CancellationToken ct)
        {
            // The request is group, offset and length, each four bytes little-endian.
            var req = new byte[12];
            BitConverter.GetBytes(group).CopyTo(req, 0);
            BitConverter.GetBytes(offset).CopyTo(req, 4);
            BitConverter.GetBytes(length).CopyTo(req, 8);
            var r = await Request(2, req, ct);                   // read - the answer brings the length that was actually read first
            // The answer is the result at 0, the length actually read at 4 and the data from 8.
            // The length PLC reports is copied as is, and callers compare it to what they need.
            uint got = BitConverter.ToUInt32(r, 4);
            var data = new byte[got];
            Array.Copy(r, 8, data, 0, (int)got);
            return data;
        }

        /// <summary>
        /// The write carries its value after a 12-byte header of group, offset and value length;
        /// its answer is just the result.
        /// </summary>
        Task<byte[]> Write(uint group, uint offset, byte[] value, CancellationToken ct)
        {
            var req = new byte[12 + value.Length];
            BitConverter.GetBytes(group).CopyTo(req, 0);
            BitConverter.GetBytes(offset).CopyTo(req, 4);
            BitConverter.GetBytes((uint)value.Length).CopyTo(req, 8);
            value.CopyTo(req, 12);
            return Request(3, req, ct);                          // write
        }

        async Task<byte[]> ReadWrite(uint group, uint offset, uint readLen, byte[] value, CancellationToken ct)
        {
            // The header is group, offset, the length to read and the length written, followed by
            // the written data.
            var req = new byte[16 + value.Length];
            BitConverter.GetBytes(group).CopyTo(req, 0);
            BitConverter.GetBytes(offset).CopyTo(req, 4);
            BitConverter.GetBytes(readLen).CopyTo(req, 8);
            BitConverter.GetBytes((uint)value.Length).CopyTo(req, 12);
            value.CopyTo(req, 16);
            var r = await Request(9, req, ct);                   // read-write - the handle lookups and the sum commands
            // As with Read, the answer's length field decides how much data comes back, and the
            // data starts after the 8 bytes of result and length.
            uint got = BitConverter.ToUInt32(r, 4);
            var data = new byte[got];
            Array.Copy(r, 8, data, 0, (int)got);
            return data;
        }

        /// <summary>
        /// Gets one symbol's handle for a single read or write: from the cache, or else one
        /// handle-by-name request, with refusals remembered.
        /// </summary>
        async Task<uint> Handle(string name, CancellationToken ct)
        {
            uint h;
            // Handles in the cache are not checked against the PLC here; a failed read or write
            // through one removes it, so the next call looks it up again.
            if (handles.TryGetValue(name, out h))
            {
                return h;
            }
            KeyValuePair<double, string> refusal;
            // Within its refusal time, a refused name throws the stored message again without a
            // request to the PLC.
            if (refused.TryGetValue(name, out refusal) && CommHub.Now < refusal.Key)   // a symbol the PLC refused is not looked up again until its refusal runs out
            {
                throw new AdsError(refusal.Value);
            }
            try
            {
                // The name is sent as ASCII with a terminating nul, and 4 bytes, the handle, are
                // asked back.
                var r = await ReadWrite(0xF003, 0, 4, Encoding.ASCII.GetBytes(name + "\0"), ct);  // handle by name: the name in the write, the handle in the answer
                h = BitConverter.ToUInt32(r, 0);
                handles[name] = h;
                refused.Remove(name);
                return h;
            }
            catch (AdsError e)
            {
                // Only an AdsError, meaning the PLC answered and refused the name, is remembered.
                // A timeout or a dropped connection is not, so the name is tried again on the next
                // call.
                refused[name] = new KeyValuePair<double, string>(CommHub.Now + RefusedMs, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes v little-endian at b[at..at+3]; 0x12345678 puts 78, 56, 34, 12.
        /// </summary>
        static void Put(byte[] b, int at, uint v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }

        /// <summary>The text an ADS result is given as - in the same form as one that comes off the packet's own result, so a symbol that fails inside a sum reads the same as one that fails on its own.</summary>
        static string Err(uint e)
        {
            // Matches the text Request throws for the same code, so Why finds "0x710" or "0x705"
            // in both.
            return "ADS error 0x" + e.ToString("x") + AdsText(e);
        }

        /// <summary>Why there is no handle for a symbol: its own refusal when there is one, else a generic text.</summary>
        string Refusal(string name)
        {
            KeyValuePair<double, string> r;
            // The stored refusal already has its code in its text, so Why can add the matching
            // hint to it.
            return refused.TryGetValue(name, out r) ? (r.Value + Why(r.Value)) : "no handle for the symbol";
        }

        /// <summary>The PLC refused a sum command: from now on every signal is asked for on its own.</summary>
        void NoSum(Exception e)
        {
            // Stays off until the next ConnectAsync reads the sum option again.
            sum = false;
            if (Hub != null)
            {
                Hub.Log(Cfg.Name + ": the PLC does not take ADS sum commands (" + e.Message + ") - every signal is asked for on its own from now on");
            }
        }

        /// <summary>Looks up the handles of the names that have none and are not refused, in sum read-write commands: for each name its handle and its symbol info, which gives its size. A name that fails is refused for RefusedMs.</summary>
        async Task Handles(IEnumerable<string> names, CancellationToken ct)
        {
            // The one time is used both for the expiry check and for the new refusals, so the
            // whole call works to a single clock reading.
            double now = CommHub.Now;
            var need = new List<string>();
            // Duplicates are dropped so each name is sent only once, even when several signals
            // share one address.
            foreach (var n in names.Distinct())
            {
                if (!handles.ContainsKey(n))
                {
                    KeyValuePair<double, string> refusal;
                    if (!refused.TryGetValue(n, out refusal) || now >= refusal.Key)   // a refusal that has run out is asked again
                    {
                        need.Add(n);
                    }
                }
            }
            // 250 names make 500 sub-commands, as many as SumMax allows in one sum command.
            for (int at = 0; at < need.Count; at += 250)   // 250 names a command
            {
                var part = need.GetRange(at, Math.Min(250, need.Count - at));
                var names8 = part.Select(n => Encoding.ASCII.GetBytes(n + "\0")).ToArray();
                int subs = part.Count * 2;                 // two sub-commands a name: the handle, then the symbol info
                // Each name is written twice, once after each of its two sub-commands. The names
                // "MAIN.a" (7 bytes with nul) and "MAIN.bb" (8) give 4 headers of 16 bytes plus 2
                // x 15 name bytes, which is 94 bytes in all.
                var req = new byte[subs * 16 + 2 * names8.Sum(x => x.Length)];
                int data = subs * 16;
                for (int i = 0; i < part.Count; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        // Each 16-byte sub-command header is group at 0, offset at 4 (left zero),
                        // the length to read at 8 and the name's length at 12.
                        int s = (i * 2 + j) * 16;
                        Put(req, s, j == 0 ? 0xF003u : 0xF007u);   // handle by name, then symbol info by name
                        // The handle sub-command asks for 4 bytes and the info sub-command for 12,
                        // which is why 16 data bytes a name are asked back.
                        Put(req, s + 8, j == 0 ? 4u : 12u);
                        Put(req, s + 12, (uint)names8[i].Length);
                        names8[i].CopyTo(req, data);
                        data += names8[i].Length;
                    }
                }
                // the answer: a result and a length for each sub-command, then the data of each
                var r = await ReadWrite(0xF082, (uint)subs, (uint)(subs * 8 + part.Count * 16), req, ct);
                // The results and lengths must all be there, or no answer can be parsed; the
                // AdsError makes the caller give up sum commands.
                if (r.Length < subs * 8)
                {
                    throw new AdsError("a short answer to a sum command");
                }
                // The data follows the 8-byte result-and-length pairs, in sub-command order: name
                // i's handle pair is at i*16 and its info pair at i*16+8.
                int resultAt = subs * 8;
                for (int i = 0; i < part.Count; i++)
                {
                    // A handle is taken only on a zero result with at least 4 bytes that all lie
                    // inside the answer.
                    uint resultH = BitConverter.ToUInt32(r, i * 16);
                    uint lenH = BitConverter.ToUInt32(r, i * 16 + 4);
                    if (resultH == 0 && lenH >= 4 && resultAt + 4 <= r.Length)
                    {
                        handles[part[i]] = BitConverter.ToUInt32(r, resultAt);
                        refused.Remove(part[i]);
                    }
                    else
                    {
                        // A zero result with too little data is recorded as a wrong size (0x705),
                        // so the name still gets a refusal text that Why can explain.
                        refused[part[i]] = new KeyValuePair<double, string>(now + RefusedMs, Err(resultH != 0 ? resultH : 0x705));
                    }
                    // The cursor moves by the length the PLC reports for each sub-command, whether
                    // it failed or not, so the next one's data is read at the right offset.
                    resultAt += (int)lenH;
                    uint sizeResult = BitConverter.ToUInt32(r, i * 16 + 8);
                    uint sizeLen = BitConverter.ToUInt32(r, i * 16 + 12);
                    // The size is the third four-byte field of the info data. When the info
                    // failed, any older size is removed, so TooSmall does not judge by a stale
                    // value.
                    if (sizeResult == 0 && sizeLen >= 12 && resultAt + 12 <= r.Length)
                    {
                        sizes[part[i]] = BitConverter.ToUInt32(r, resultAt + 8);   // the symbol's size in bytes
                    }
                    else
                    {
                        sizes.Remove(part[i]);
                    }
                    resultAt += (int)sizeLen;
                }
            }
        }

        /// <summary>A symbol other than a text whose size is smaller than the signal's type.</summary>
        bool TooSmall(Signal s)
        {
            uint n;
            // A symbol with no known size is never too small. An INT signal at a 1-byte symbol is
            // too small and is failed without asking the PLC, while a STRING is never failed this
            // way.
            return s.Type != "STRING" && sizes.TryGetValue(s.Address.Trim(), out n) && (long)n < Len(s);
        }

        static int Len(Signal s)
        {
            // A text is read at a fixed 81 bytes; every other type takes its length from SizeOf.
            return s.Type == "STRING" ? 81 : SizeOf(s.Type);
        }

        /// <summary>What a read asks for: a text its symbol's size when that is shorter than the 81 bytes a text is read with, else Len.</summary>
        int ReadLen(Signal s)
        {
            uint n;
            return s.Type == "STRING" && sizes.TryGetValue(s.Address.Trim(), out n) && n > 0 && n < 81 ? (int)n : Len(s);
        }

        /// <summary>One symbol's value off the bytes read of it - a text stops at its first nul.</summary>
        static object Value(Signal s, byte[] b, int at, int n)
        {
            if (s.Type == "STRING")
            {
                // The nul is searched for only within the n bytes read; with no nul, all n bytes
                // are decoded.
                int end = Array.IndexOf(b, (byte)0, at, n);
                return Encoding.Default.GetString(b, at, end < 0 ? n : end - at);
            }
            // Any other type is decoded from offset at with the same false flag that Raw passes to
            // Encode.
            return ForPage(s.Type, Decode(s.Type, b, at, false));
        }

        /// <summary>What a signal's value is sent as - a text with a nul after it.</summary>
        static byte[] Raw(Signal s, object v)
        {
            // A text's length depends on its value, so a sum write carries each value at its own
            // length.
            return s.Type == "STRING"
                ? Encoding.Default.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture) + "\0")
                : Encode(s.Type, v, false);
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            // The failure is the one the receive loop recorded; it stays until ConnectAsync clears
            // it.
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }
            return await ReadAll(read, Problems, ct);
        }

        /// <summary>One read of the symbols: in sum commands where the PLC takes them, else one by one.</summary>
        async Task<Dictionary<string, object>> ReadAll(IList<Signal> read, Dictionary<string, string> problems, CancellationToken ct)
        {
            // Holds values by signal name; a signal that could not be read is left out rather than
            // given a default value.
            var got = new Dictionary<string, object>();
            bool ok = false;
            // A single signal always goes the one-by-one way, so the sum read is used only when it
            // saves requests.
            if (sum && read.Count > 1)
            {
                try
                {
                    await ReadSum(read, got, problems, ct);
                    ok = true;
                }
                catch (AdsError e)
                {
                    NoSum(e);
                    got.Clear();                   // some may have been read: the single reads below read them all again
                }
            }
            if (!ok)
            {
                foreach (var s in read)
                {
                    try
                    {
                        // Each signal is read on its own, in order; an AdsError affects only that
                        // signal, while any other exception ends the loop and the call.
                        uint h = await Handle(s.Address.Trim(), ct);
                        if (s.Type == "STRING" && !sizes.ContainsKey(s.Address.Trim()))
                        {
                            try
                            {
                                // symbol info by name: the symbol's size is its third four-byte field
                                var info = await ReadWrite(0xF007, 0, 12, Encoding.ASCII.GetBytes(s.Address.Trim() + "\0"), ct);
                                if (info.Length >= 12)
                                {
                                    sizes[s.Address.Trim()] = BitConverter.ToUInt32(info, 8);
                                }
                            }
                            catch (AdsError)
                            {
                                // no size known: the text is read at its usual length
                            }
                        }
                        int n = ReadLen(s);
                        var d = await Read(0xF005, h, (uint)n, ct);      // by value handle - offset is the handle, not an address
                        // a read shorter than the type is a wrong size, not a value
                        if (d.Length < (s.Type == "STRING" ? 1 : n))
                        {
                            // With n = 4, a read that returns 2 bytes fails here as a wrong size.
                            // A text needs only one byte, because Value stops at its nul.
                            throw new AdsError(Err(0x705));
                        }
                        // Math.Min keeps a longer answer from being decoded past the type's
                        // length.
                        got[s.Name] = Value(s, d, 0, Math.Min(n, d.Length));
                        if (problems != null)
                        {
                            problems.Remove(s.Name);
                        }
                    }
                    catch (AdsError e)
                    {
                        handles.Remove(s.Address.Trim());    // looked up again next time rather than read through one the PLC has let go
                        if (problems != null)
                        {
                            problems[s.Name] = "not read: " + e.Message + Why(e.Message);
                        }
                    }
                }
            }
            return got;
        }

        /// <summary>A whole scan in sum reads: the handles are looked up first; a symbol with no handle, or too small for its type, fails on its own, and the rest are read SumMax a command.</summary>
        async Task ReadSum(IList<Signal> read, Dictionary<string, object> got, Dictionary<string, string> problems, CancellationToken ct)
        {
            // All of the scan's handles and sizes are settled in the first commands, so the reads
            // below need no handle lookups between them.
            await Handles(read.Select(s => s.Address.Trim()), ct);
            var ask = new List<Signal>();
            foreach (var s in read)
            {
                // A signal left with no handle gets its own message and is not sent. It stays out
                // of the result, and the others are still read.
                if (!handles.ContainsKey(s.Address.Trim()))
                {
                    if (problems != null)
                    {
                        problems[s.Name] = "not read: " + Refusal(s.Address.Trim());
                    }
                }
                else if (TooSmall(s))
                {
                    if (problems != null)
                    {
                        problems[s.Name] = "not read: " + Err(0x705) + Why(Err(0x705));   // reading it would run over the symbol's end
                    }
                }
                else
                {
                    ask.Add(s);
                }
            }
            // Each chunk is one sum command of at most SumMax symbols. An AdsError from any chunk
            // leaves the chunks before it in got, and ReadAll clears them.
            for (int at = 0; at < ask.Count; at += SumMax)
            {
                var part = ask.GetRange(at, Math.Min(SumMax, ask.Count - at));
                var len = part.Select(ReadLen).ToArray();
                // Each request entry is 12 bytes: group, handle and the length to read.
                int all = len.Sum();
                var req = new byte[part.Count * 12];
                for (int i = 0; i < part.Count; i++)
                {
                    Put(req, i * 12, 0xF005);
                    Put(req, i * 12 + 4, handles[part[i].Address.Trim()]);
                    Put(req, i * 12 + 8, (uint)len[i]);
                }
                // With readEx, the answer has 8 bytes per symbol (result and length read); the
                // plain sum read has only the 4-byte result, so the asked length is taken as what
                // was read.
                int head = readEx ? 8 : 4;             // the answer's header per symbol: the result and the length read, or the result alone
                byte[] r;
                try
                {
                    // A REAL of 4 bytes and a STRING symbol of 21 bytes ask for 2 x 8 + 25 = 41
                    // bytes with readEx, or 2 x 4 + 25 = 33 without it.
                    r = await ReadWrite(readEx ? 0xF083u : 0xF080u, (uint)part.Count, (uint)(part.Count * head + all), req, ct);
                }
                catch (AdsError)
                {
                    // A refusal of the plain sum read goes up to ReadAll, which then turns sum
                    // commands off.
                    if (!readEx)
                    {
                        throw;
                    }
                    readEx = false;                    // the plain sum read, from now on
                    head = 4;
                    r = await ReadWrite(0xF080, (uint)part.Count, (uint)(part.Count * head + all), req, ct);
                }
                // A short answer can't be cut into symbols, so the whole sum read is given up as a
                // refusal.
                if (r.Length < part.Count * head + all)
                {
                    throw new AdsError("a short answer to a sum command");
                }
                // The data starts after all the per-symbol headers. In the 41-byte example, the
                // REAL's data is at 16 and the STRING's at 20.
                int at2 = part.Count * head;
                for (int i = 0; i < part.Count; i++)
                {
                    var s = part[i];
                    uint errno = BitConverter.ToUInt32(r, i * head);
                    // The PLC's reported length is capped at the asked length, so a value is never
                    // decoded into the next symbol's bytes.
                    int gotLen = head == 8 ? (int)Math.Min(len[i], BitConverter.ToUInt32(r, i * head + 4)) : len[i];
                    // A zero result with fewer bytes than the type needs becomes a wrong size; a
                    // text needs only one byte.
                    if (errno == 0 && gotLen < (s.Type == "STRING" ? 1 : len[i]))
                    {
                        errno = 0x705;   // shorter than the signal's type
                    }
                    if (errno == 0)
                    {
                        got[s.Name] = Value(s, r, at2, gotLen);
                        if (problems != null)
                        {
                            problems.Remove(s.Name);
                        }
                    }
                    else
                    {
                        handles.Remove(s.Address.Trim());    // looked up again next time rather than read through one the PLC has let go
                        if (problems != null)
                        {
                            problems[s.Name] = "not read: " + Err(errno) + Why(Err(errno));
                        }
                    }
                    // The data is laid out by the asked lengths, so the cursor moves by len[i]
                    // whatever length was reported or whether the symbol failed.
                    at2 += len[i];
                }
                r = null;
            }
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            // As with reads, a single value always goes through a single write.
            if (sum && values.Count > 1)
            {
                try
                {
                    await WriteSum(values, ct);
                    return;
                }
                catch (AdsError e)
                {
                    NoSum(e);
                    // the single writes below: some may have been sent already
                }
            }
            // These writes clear or set each signal's Problems entry on their own; a failure that
            // is not an AdsError ends the loop and the call.
            foreach (var kv in values)
            {
                try
                {
                    // The handle comes through the same cache and refusal rules as single reads.
                    uint h = await Handle(kv.Key.Address.Trim(), ct);
                    await Write(0xF005, h, Raw(kv.Key, kv.Value), ct);
                    Problems.Remove(kv.Key.Name);
                }
                catch (AdsError e)
                {
                    handles.Remove(kv.Key.Address.Trim());  // and looked up again next time rather than written through one the PLC has let go
                    Problems[kv.Key.Name] = "not written: " + e.Message + Why(e.Message);
                }
            }
        }

        /// <summary>A symbol that has no handle fails on its own, and the rest are written in sum writes, SumMax a command.</summary>
        async Task WriteSum(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            // All the handles are looked up first, so the sum writes that follow are by handle
            // only.
            await Handles(values.Select(kv => kv.Key.Address.Trim()), ct);
            var put = new List<KeyValuePair<Signal, byte[]>>();
            foreach (var kv in values)
            {
                if (handles.ContainsKey(kv.Key.Address.Trim()))
                {
                    put.Add(new KeyValuePair<Signal, byte[]>(kv.Key, Raw(kv.Key, kv.Value)));
                }
                else
                {
                    Problems[kv.Key.Name] = "not written: " + Refusal(kv.Key.Address.Trim());
                }
            }
            // Each chunk is one sum write of at most SumMax values. An AdsError in a later chunk
            // leaves the earlier chunks written.
            for (int at = 0; at < put.Count; at += SumMax)
            {
                var part = put.GetRange(at, Math.Min(SumMax, put.Count - at));
                // The values go in at their encoded lengths, so the request grows with the text
                // values in it.
                int all = part.Sum(x => x.Value.Length);
                // the headers (group, handle, length) first, then the values one after the other
                var req = new byte[part.Count * 12 + all];
                // A value of 4 bytes and one of 6 bytes give 24 bytes of headers, with the values
                // at 24 and at 28.
                int data = part.Count * 12;
                for (int i = 0; i < part.Count; i++)
                {
                    Put(req, i * 12, 0xF005);
                    Put(req, i * 12 + 4, handles[part[i].Key.Address.Trim()]);
                    Put(req, i * 12 + 8, (uint)part[i].Value.Length);
                    part[i].Value.CopyTo(req, data);
                    data += part[i].Value.Length;
                }
                // Only one 4-byte result per symbol comes back, so 4 bytes are asked per symbol.
                var r = await ReadWrite(0xF081, (uint)part.Count, (uint)(part.Count * 4), req, ct);
                if (r.Length < part.Count * 4)
                {
                    throw new AdsError("a short answer to a sum command");
                }
                for (int i = 0; i < part.Count; i++)
                {
                    var s = part[i].Key;
                    // A non-zero result drops that handle, so the next write looks the symbol up
                    // again, and the signal gets its own message.
                    uint writeAns = BitConverter.ToUInt32(r, i * 4);
                    if (writeAns == 0)
                    {
                        Problems.Remove(s.Name);
                    }
                    else
                    {
                        handles.Remove(s.Address.Trim());
                        Problems[s.Name] = "not written: " + Err(writeAns) + Why(Err(writeAns));
                    }
                }
            }
        }

        /// <summary>Reads the named symbols, each as its given type - REAL when none is given.</summary>
        public override async Task<Dictionary<string, object>> PeekAsync(IList<KeyValuePair<string, string>> items, CancellationToken ct)
        {
            // The connection's failure ends the peek as it ends a scan.
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }
            // Each item's key is used as both the signal name and the symbol path, so the result
            // is keyed by path.
            var signals = items.Select(it => new Signal
            {
                Name = it.Key, Dir = "read", Type = string.IsNullOrEmpty(it.Value) ? "REAL" : it.Value, Address = it.Key
            }).ToList();
            // With no problems dictionary, a peek leaves the scan's Problems alone, but it still
            // shares handles, refusals, sizes and the sum flags.
            return await ReadAll(signals, null, ct);
        }

        /// <summary>What a refused address most likely wants changing: the symbol not found, or a wrong size for the signal's type.</summary>
        static string Why(string m)
        {
            // Goes by the code in the message text, so it works for the text Request throws as
            // well as the one Err builds.
            if (m.Contains("0x710"))
            {
                return ": pick the symbol in the Server tab";
            }
            if (m.Contains("0x705"))
            {
                return ": give the signal the symbol's data type (the Server tab shows it)";
            }
            return "";
        }

        /// <summary>TwinCAT's symbol table, uploaded once, shown one level of the dotted names at a time.</summary>
        public override async Task<List<BrowseItem>> BrowseAsync(string path, CancellationToken ct)
        {
            // The table is uploaded on the first browse after a connect, which resets it to null,
            // and every later path is served from that list.
            if (symbols == null)
            {
                // Only the first 8 of the 24 bytes are used: the count at 0 and the table's length
                // at 4.
                var info = await Read(0xF00F, 0, 24, ct);        // the upload info: the symbols' count and the table's length
                uint count = BitConverter.ToUInt32(info, 0);
                uint length = BitConverter.ToUInt32(info, 4);
                // The whole table is asked for at the length the upload info gave.
                var raw = await Read(0xF00B, 0, length, ct);     // the read of the whole table
                var all = new List<Sym>();
                int at = 0;
                // Each entry must hold at least its 30 header bytes, and parsing ends after count
                // entries or when fewer bytes remain.
                for (uint i = 0; i < count && at + 30 <= raw.Length; i++)
                {
                    // Within an entry, the code reads the entry's length at 0, the size at 12, the
                    // name's length at 24 and the type's length at 26.
                    int entryLength = (int)BitConverter.ToUInt32(raw, at);
                    uint size = BitConverter.ToUInt32(raw, at + 12);
                    int nameLength = BitConverter.ToUInt16(raw, at + 24);
                    int typeLength = BitConverter.ToUInt16(raw, at + 26);
                    string name = Encoding.ASCII.GetString(raw, at + 30, nameLength);
                    // The type comes one byte after the name, past the name's nul, and is read at
                    // the length given at 26.
                    string type = Encoding.ASCII.GetString(raw, at + 31 + nameLength, typeLength);
                    all.Add(new Sym { Name = name, Type = type, Size = size });
                    // The entry read so far is kept, but a length of zero or less can't lead to
                    // the next one.
                    if (entryLength <= 0)                        // a broken length ends the table here
                    {
                        break;
                    }
                    at += entryLength;
                }
                symbols = all;
            }
            // The empty path lists the top level. With "MAIN", the symbols "MAIN.fb.x" and
            // "MAIN.y" give a folder "fb" and, when its type maps, a variable "y".
            string prefix = string.IsNullOrEmpty(path) ? "" : path + ".";
            var items = new List<BrowseItem>();
            var folders = new HashSet<string>();
            foreach (var s in symbols.Where(x => x.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                string rest = s.Name.Substring(prefix.Length);
                int dot = rest.IndexOf('.');
                // A dot past the first character makes a folder, and each folder appears once
                // however many symbols are under it.
                if (dot > 0)
                {
                    string folder = rest.Substring(0, dot);
                    if (folders.Add(folder))
                    {
                        items.Add(new BrowseItem { Name = folder, Folder = true, Path = prefix + folder });
                    }
                }
                else
                {
                    // a variable of a type the client maps; the rest are left out
                    string type = PlcType(s.Type);
                    // Only variables whose types PlcType maps are listed; folders are listed
                    // whatever their contents.
                    if (type != null)
                    {
                        items.Add(new BrowseItem { Name = rest, Address = s.Name, Type = type });
                    }
                }
            }
            // Folders come first and then variables, each sorted by name without regard to case.
            return items.OrderBy(x => x.Folder ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The type names the client maps - STRING(n) as STRING, BIT as BOOL - and null for the rest.</summary>
        static string PlcType(string t)
        {
            // The match ignores case and a null type, and the result is always upper-case.
            t = (t ?? "").ToUpperInvariant();
            // Any type starting with STRING, such as STRING(80), is a text.
            if (t.StartsWith("STRING"))
            {
                return "STRING";
            }
            if (new[] { "BOOL", "SINT", "INT", "DINT", "USINT", "UINT", "UDINT", "BYTE", "WORD", "DWORD", "REAL", "LREAL" }.Contains(t))
            {
                return t;
            }
            // A type the client has no mapping for, such as TIME, gives null and is left out of
            // the browse list.
            return t == "BIT" ? "BOOL" : null;
        }

        /// <summary>
        /// One entry of the uploaded table, with the name given in full, dots included.
        /// </summary>
        sealed class Sym
        {
            public string Name, Type;
            public uint Size;
        }

        /// <summary>
        /// Marks a refusal by the PLC, a result from 0x700 up or a sum answer too short to parse.
        /// Callers record it for the one signal, or give up sum commands, while other exceptions
        /// pass through to the caller.
        /// </summary>
        class AdsError : InvalidOperationException
        {
            public AdsError(string m) : base(m)
            {
            }
        }

        /// <summary>
        /// The receive loop is cancelled before the socket is closed, so it does not record the
        /// close as a connection error.
        /// </summary>
        public override void Close()
        {
            // Each step swallows its own exception, so a half-closed or never-opened connection
            // still closes without throwing.
            try { if (rx != null) { rx.Cancel(); } } catch (Exception) { }
            try { if (tcp != null) { tcp.Close(); } } catch (Exception) { }
            tcp = null; net = null;
        }

        /// <summary>Symbols a sum command.</summary>
        const int SumMax = 500;

        /// <summary>How long, in milliseconds, a symbol the PLC refused is not asked for again.</summary>
        const double RefusedMs = 1000;

        /// <summary>The symbols there is no handle for: until when they are not asked for again, and what their refusal said.</summary>
        readonly Dictionary<string, KeyValuePair<double, string>> refused = new Dictionary<string, KeyValuePair<double, string>>();

        /// <summary>The symbols' sizes in bytes, from the handle lookups.</summary>
        readonly Dictionary<string, uint> sizes = new Dictionary<string, uint>();
    }
}
