/*
 * Polls a Modbus TCP server in a reconnecting loop. StartAsync starts a background task that dials
 * the model, then every 50 ms sends three requests through Ask: write the angle to holding
 * registers, write the running flag to a coil, and read the yoke back from input registers. Ask
 * wraps each PDU in an MBAP header, reads the complete reply, logs a refusal once per request and
 * records each exchange with Seen. Any failure drops the connection, shows its message as Status
 * and retries after 2 s until the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    /// A Modbus TCP CLIENT: the Workbench endpoint is the master, the model's Connection the
    /// slave, and they are introduced by address — set the Connection's listen port to 1502.
    /// Over and over again, every 50 ms: write the angle as a holding-register REAL, write the
    /// running flag to a coil, read the yoke's position back as an input-register REAL.
    ///
    /// Register addresses are in the Modbus convention (0-65535); the
    /// Workbench's map: Var1 ↔ HR0-1, running ↔ CO0, yoke ↔ IR0-1.
    public sealed class ModbusClientEndpoint : TestEndpoint
    {
        /// <summary>
        /// Transaction id, incremented before each request. As a ushort it wraps from 65535 to 0.
        /// Only the background loop calls Ask, one request at a time.
        /// </summary>
        ushort tid;
        /// <summary>
        /// Last exception text per request key (such as "FC16 HR0-1"), so a repeated refusal is not
        /// logged again; read and written under Gate.
        /// </summary>
        readonly Dictionary<string, string> last = new Dictionary<string, string>();

        public ModbusClientEndpoint(PlcState st) : base(st) { }

        public override string Key => "mbclient";
        public override string Title => "Modbus client";
        public override string Sample => "Crank as Modbus TCP server";
        public override string HostLabel => "The model's server:";
        public override bool HostIsLocal => false;
        public override int DefaultPort => 1502;

        public override string Map(string option) =>
            "Modbus TCP client (the PLC is the master; the model is the server and answers), unit 1, every 50 ms:\r\n" +
            "  FC16 write HR0-1  angle REAL (Var1, high word first)    FC5 write CO0  running\r\n" +
            "  FC4  read  IR0-1  the yoke's position REAL (mm)";

        public override Task StartAsync(string host, int port, string option)
        {
            // The loop and the registration below use this local source; cancelling it ends the
            // retry loop and closes an open socket.
            var cts = new CancellationTokenSource(); Cts = cts;
            Url = $"{host}:{port}"; ClearSeen();
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        using var cli = new TcpClient();
                        Status = "connecting to " + Url;
                        var dial = cli.ConnectAsync(host, port);
                        // Racing the connect against a 2 s delay bounds the wait; losing the race,
                        // or a socket left unconnected, becomes an error that the catch below
                        // shows as Status before retrying.
                        if (await Task.WhenAny(dial, Task.Delay(2000, cts.Token)) != dial || !cli.Connected)
                            throw new Exception($"no answer from {Url} - is the model's Connection (Modbus TCP server) running?");
                        // Awaiting the finished dial rethrows its fault, if it has one.
                        await dial;
                        cli.NoDelay = true;
                        Clients = 1; Status = "connected to the model at " + Url;
                        var s = cli.GetStream();
                        // Cancelling closes the client, so a pending read or write fails at once
                        // and the attempt leaves through the catch; the registration is disposed
                        // with the attempt.
                        using var kick = cts.Token.Register(() => { try { cli.Close(); } catch { } });
                        while (!cts.IsCancellationRequested)
                        {
                            // HR0: the angle, REAL, high word first.
                            var a = Real(St.Var1, true);
                            await Ask(s, new byte[] { 0x10, 0, 0, 0, 2, 4, a[0], a[1], a[2], a[3] },
                                $"FC16 HR0-1 ← {Hex(a, 0, 4)} ({F(St.Var1, "0.00")})", cts.Token);
                            // CO0: running. 0xFF00 = ON.
                            await Ask(s, new byte[] { 0x05, 0, 0, (byte)(St.Running ? 0xFF : 0x00), 0 },
                                "FC5 CO0 ← " + (St.Running ? "1" : "0"), cts.Token);
                            // IR0: the yoke's position back.
                            var r = await Ask(s, new byte[] { 0x04, 0, 0, 0, 2 }, "FC4 IR0-1", cts.Token);
                            // Ask returns null on an exception reply; a normal FC4 reply is
                            // function, byte count, then four data bytes, so the REAL starts at
                            // offset 2.
                            if (r is not null && r.Length >= 6 && r[0] == 0x04)
                                St.FromModel("Modbus TCP (client)", ToReal(r, 2, true));
                            await Task.Delay(50, cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        Clients = 0;
                        // A stop leaves without logging or setting Status.
                        if (cts.IsCancellationRequested) break;
                        // Logged only when the message changes, so a model that stays down does
                        // not add a line on every retry.
                        if (Status != ex.GetBaseException().Message) Log(ex.GetBaseException().Message, 8);
                        Status = ex.GetBaseException().Message;
                    }
                    // Wait 2 s between attempts; cancellation during the wait ends the loop.
                    try { await Task.Delay(2000, cts.Token); } catch { break; }
                }
            });
            // Returns at once; all work runs on the background task.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Sends one request and reads the next reply from the stream. Returns the reply PDU, or
        /// null for a Modbus exception reply.
        /// </summary>
        async Task<byte[]> Ask(NetworkStream s, byte[] pdu, string what, CancellationToken ct)
        {
            var id = ++tid;
            var req = new byte[7 + pdu.Length];
            // MBAP header: bytes 0-1 transaction id, bytes 2-3 protocol id left zero, bytes 4-5
            // the length of unit id plus PDU, byte 6 unit 1. The 10-byte FC16 PDU gives length 11
            // and a 17-byte request.
            req[0] = (byte)(id >> 8); req[1] = (byte)id;
            req[4] = (byte)((pdu.Length + 1) >> 8); req[5] = (byte)(pdu.Length + 1);
            req[6] = 1;
            Array.Copy(pdu, 0, req, 7, pdu.Length);
            await s.WriteAsync(req, 0, req.Length, ct);
            var head = new byte[7];
            // ReadAsync may return fewer bytes than asked, so this loops until all seven header
            // bytes are in; 0 means the peer closed.
            for (int off = 0; off < 7;) { int n = await s.ReadAsync(head, off, 7 - off, ct); if (n <= 0) throw new Exception("the model closed the connection"); off += n; }
            // The header length counts the unit id, so the PDU is one byte shorter. An FC4 reply
            // with length 7 gives a 6-byte PDU.
            var ans = new byte[((head[4] << 8) | head[5]) - 1];
            for (int off = 0; off < ans.Length;) { int n = await s.ReadAsync(ans, off, ans.Length - off, ct); if (n <= 0) throw new Exception("the model closed the connection"); off += n; }
            // A set high bit in the function code marks an exception reply, with the exception
            // code in the next byte.
            string result = (ans[0] & 0x80) != 0
                ? $"exception {ans[1]:00}" + (ans[1] == 2 ? " (no signal of the model maps that address)" :
                                              ans[1] == 1 ? " (function code not taken)" : "")
                : ans[0] == 0x04 ? "→ " + Hex(ans, 2, ans.Length - 2) + " (" + F(ToReal(ans, 2, true), "0.00") + ")" : "ok";
            // The first two words of what form the key for Seen and for the refusal log. The rest
            // of the text becomes the tail.
            var verb = string.Join(" ", what.Split(' ').Take(2));
            var tail = what.Substring(verb.Length).Trim();
            if ((ans[0] & 0x80) != 0)
            {
                // A refusal is logged once, not every cycle.
                string prior;
                lock (Gate)
                {
                    last.TryGetValue(verb, out prior);
                    last[verb] = result;
                }
                if (prior != result) Log(verb + "  " + result, 8);
            }
            Seen(verb, (tail.Length > 0 ? tail + "  " : "") + result);
            // Callers test for null instead of the exception bit.
            return (ans[0] & 0x80) != 0 ? null : ans;
        }

        /// <summary>
        /// Puts the current angle and its register bytes ahead of the base's record.
        /// </summary>
        public override string Traffic() =>
            $"angle {F(St.Var1, "0.00")} → HR0-1 {Hex(Real(St.Var1, true), 0, 4)}   running {(St.Running ? 1 : 0)} → CO0\r\n\r\n" + base.Traffic();
    }
}
