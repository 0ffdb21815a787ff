/*
 * Exchanges the TCP binary frames as UDP datagrams through one socket bound to host and port. One
 * background task receives datagrams and passes the yoke and lamp to the shared state. Another
 * sends a fresh frame every 20 ms to the endpoint named in the option. Both loops stop when the
 * token source is cancelled, which also closes the socket. The last datagram each way is kept as
 * text under Gate for Traffic.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    /// UDP carries the TCP binary frames, datagram by datagram — the same record, no connection.
    public sealed class UdpEndpoint : TestEndpoint
    {
        /// <summary>
        /// Never changed in this class, so UDP frames are always big-endian.
        /// </summary>
        bool big = true;
        string tx = "", rx = "";

        public UdpEndpoint(PlcState st) : base(st) { }

        public override string Key => "udp";
        public override string Title => "UDP";
        public override string Sample => "Crank on UDP datagrams";
        public override string HostLabel => "Listen on:";
        public override int DefaultPort => 2001;
        public override string OptionLabel => "Send to:";
        public override string[] OptionChoices => null;
        public override string DefaultOption => "127.0.0.1:2002";

        public override string Map(string option) =>
            "UDP datagrams, 8 bytes, big-endian - the TCP binary frames:\r\n" +
            $"  sends every 20 ms to {(string.IsNullOrEmpty(option) ? "127.0.0.1:2002" : option)}:  bytes 0-3 angle REAL · 4-5 counter INT · byte 6 bit 0 running\r\n" +
            "  takes on its own port:            bytes 0-3 yoke REAL (mm) · byte 4 bit 0 lamp";

        public override Task StartAsync(string host, int port, string option)
        {
            // The option is host, then a colon and a port; with no port part, 2002 is used. A port
            // that is not a number throws here, before anything starts.
            var parts = (string.IsNullOrEmpty(option) ? "127.0.0.1:2002" : option).Split(':');
            var dest = new IPEndPoint(Ip(parts[0]), parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 2002);
            // Binding happens here, so a busy port throws from StartAsync before either task
            // starts.
            var u = new UdpClient(new IPEndPoint(Ip(host), port));
            // Windows reports an earlier datagram's failure as ICMP unreachable on the next one.
            try { u.Client.IOControl((IOControlCode)unchecked((int)0x9800000C), new byte[] { 0, 0, 0, 0 }, null); } catch { }
            var cts = new CancellationTokenSource(); Cts = cts;
            Url = $"{host}:{port} → {dest}";
            // Closing the socket on cancel ends a pending ReceiveAsync, which the receive loop
            // then treats as the stop.
            cts.Token.Register(() => { try { u.Close(); } catch { } });
            Status = "sending to " + dest + ", nothing received yet";
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    UdpReceiveResult r;
                    // A receive error while running is ignored and the loop waits again; after
                    // cancel the loop ends.
                    try { r = await u.ReceiveAsync(); } catch { if (cts.IsCancellationRequested) break; continue; }
                    var f = r.Buffer;
                    // Datagrams under 4 bytes are dropped. A 4-byte datagram updates the yoke with
                    // the lamp passed as null. Short frames are zero-padded to 8 bytes for display
                    // only.
                    if (f.Length >= 4)
                    {
                        St.FromModel("UDP", ToReal(f, 0, big), f.Length > 4 ? (bool?)((f[4] & 1) == 1) : null);
                        lock (Gate) rx = TcpBinaryEndpoint.Fields(f.Length >= 8 ? f : f.Concat(new byte[8 - f.Length]).ToArray(), big, false) + "   from " + r.RemoteEndPoint;
                        // Status and Clients change only when the first usable datagram arrives.
                        Status = "sending to " + dest + ", receiving from " + r.RemoteEndPoint;
                        Clients = 1;
                    }
                }
            });
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    var f = TcpBinaryEndpoint.Frame(St, big);
                    // A failed send is logged and the next frame is tried 20 ms later.
                    try { await u.SendAsync(f, 8, dest); lock (Gate) tx = TcpBinaryEndpoint.Fields(f, big, true); }
                    catch (Exception ex) { if (cts.IsCancellationRequested) break; Log("send: " + ex.GetBaseException().Message, 8); }
                    try { await Task.Delay(20, cts.Token); } catch { break; }
                }
            });
            return Task.FromResult(0);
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
