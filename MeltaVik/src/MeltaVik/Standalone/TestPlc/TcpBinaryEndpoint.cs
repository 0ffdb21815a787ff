/*
 * Serves the crank over TCP as fixed 8-byte frames. StartAsync fixes the byte order from the
 * option and hands Serve to Listen. Each accepted client gets Serve, which writes a fresh frame
 * every 20 ms while a reader task cuts the incoming bytes into 8-byte frames and passes the yoke
 * and lamp to the shared state. Frame and Fields are static so the UDP endpoint builds and shows
 * the same record. The last frame each way is kept as text under Gate for Traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    /// TCP binary: raw 8-byte frames in both directions.
    public sealed class TcpBinaryEndpoint : TestEndpoint
    {
        /// <summary>
        /// Byte order for both directions, set on each start and read by the serving tasks.
        /// </summary>
        bool big = true;
        string tx = "", rx = "";

        public TcpBinaryEndpoint(PlcState st) : base(st) { }

        public override string Key => "tcp";
        public override string Title => "TCP binary";
        public override string Sample => "Crank on TCP frames";
        public override int DefaultPort => 2000;
        public override string OptionLabel => "Byte order:";
        public override string[] OptionChoices => new[] { "big-endian", "little-endian" };
        public override string DefaultOption => "big-endian";

        public override string Map(string option) =>
            "TCP server, raw 8-byte frames, " + (option ?? "big-endian") + ":\r\n" +
            "  sends every 20 ms:  bytes 0-3 angle REAL · 4-5 counter INT · byte 6 bit 0 running · byte 7 free\r\n" +
            "  takes:              bytes 0-3 yoke REAL (mm) · byte 4 bit 0 lamp · bytes 5-7 free";

        public override Task StartAsync(string host, int port, string option)
        {
            // Any option other than "little-endian", including null, selects big-endian.
            big = option != "little-endian";
            Url = $"{host}:{port}";
            return Listen(host, port, Serve);
        }

        /// <summary>
        /// Layout: bytes 0-3 angle, bytes 4-5 counter, byte 6 running as 0 or 1, byte 7 left zero.
        /// Big-endian, a counter of 300 gives bytes 01 2C.
        /// </summary>
        internal static byte[] Frame(PlcState st, bool big)
        {
            var b = new byte[8];
            Array.Copy(TestEndpoint.Real(st.Var1, big), 0, b, 0, 4);
            Array.Copy(TestEndpoint.Int16(st.Counter, big), 0, b, 4, 2);
            b[6] = (byte)(st.Running ? 1 : 0);
            return b;
        }

        /// <summary>
        /// Formats a frame as hex groups plus its decoded values. Sent frames decode the counter in
        /// the chosen byte order. Callers pass at least 8 bytes, because the received layout shows
        /// bytes 5-7.
        /// </summary>
        internal static string Fields(byte[] f, bool big, bool sent) => sent
            ? $"{Hex(f, 0, 4)} | {Hex(f, 4, 2)} | {Hex(f, 6, 1)} | {Hex(f, 7, 1)}     angle {F(TestEndpoint.ToReal(f, 0, big), "0.00")} · counter {(big ? f[4] << 8 | f[5] : f[5] << 8 | f[4])} · running {f[6] & 1}"
            : $"{Hex(f, 0, 4)} | {Hex(f, 4, 1)} | {Hex(f, 5, 3)}     yoke {F(TestEndpoint.ToReal(f, 0, big), "0.00")} · lamp {(f.Length > 4 ? f[4] & 1 : 0)}";

        async Task Serve(System.Net.Sockets.TcpClient t, CancellationToken ct)
        {
            var s = t.GetStream();
            // Receive and send concurrently, so a client's input cannot block the sending.
            var reader = Task.Run(async () =>
            {
                var buf = new byte[4096]; var acc = new List<byte>();
                while (!ct.IsCancellationRequested)
                {
                    int n = await s.ReadAsync(buf, 0, buf.Length, ct);
                    if (n <= 0) break;
                    // Bytes accumulate across reads because TCP may split or join frames. Each
                    // full 8 bytes is taken as one frame, and a remainder waits for the next read.
                    acc.AddRange(buf.Take(n));
                    while (acc.Count >= 8)
                    {
                        var f = acc.Take(8).ToArray(); acc.RemoveRange(0, 8);
                        // The yoke comes from bytes 0-3 and the lamp from bit 0 of byte 4.
                        St.FromModel("TCP binary", ToReal(f, 0, big), (f[4] & 1) == 1);
                        lock (Gate) rx = Fields(f, big, false);
                    }
                }
            });
            // Sending stops on cancellation or once the reader ends, which it does when the client
            // closes.
            while (!ct.IsCancellationRequested && !reader.IsCompleted)
            {
                var f = Frame(St, big);
                await s.WriteAsync(f, 0, 8, ct);
                lock (Gate) tx = Fields(f, big, true);
                await Task.Delay(20, ct);
            }
        }

        public override string Traffic()
        {
            lock (Gate) return
                "sent      " + (tx.Length > 0 ? tx : "-") + "\r\n" +
                "received  " + (rx.Length > 0 ? rx : "- (nothing yet: the model sends when it is running)") + "\r\n\r\n" +
                base.Traffic();
        }
    }
}
