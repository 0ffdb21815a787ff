/*
 * Hosts the OPC UA test server and keeps it in step with the simulation. A background loop polls
 * PlcState every 10 ms and writes only the changed values into the server's nodes. Values the
 * model writes arrive through the Written event and go back to PlcState and the seen-table. There
 * is no TCP listener here, so StartAsync sets Cts itself, and Stop must also stop the server.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
    // 4840
    public sealed class OpcUaEndpoint : TestEndpoint
    {
        public readonly OpcTestServer Server = new OpcTestServer();

        public OpcUaEndpoint(PlcState st) : base(st)
        {
            // Every model write goes to FromModel as the first value and is recorded under "write
            // <node>" with the new value.
            Server.Written += (n, x) => { St.FromModel("OPC UA", x, null, null); Seen("write " + n, "← " + F(x)); };
            Server.Live = St.WaterJet.Value;
        }

        public override string Key => "opcua";
        public override string Title => "OPC UA";
        public override string Sample => "Crank on OPC UA";
        public override int DefaultPort => 4840;
        public override string Map(string option) =>
            "OPC UA server. Security None, Sign or Sign & encrypt (Basic256Sha256); anonymous, or User test with the password test.\r\n" +
            "Object Simulator in namespace 2 (urn:example:opcua:slider-server), all Double:\r\n" +
            "  ns=2;s=Var1  the angle (Var1 slider)        - the model reads it\r\n" +
            "  ns=2;s=Var2  Var2 slider                    - the model reads it\r\n" +
            "  ns=2;s=Var3  the yoke's position (mm)        - the model writes it\r\n" +
            "Object Gantry (the Gantry tab): ns=2;s=Gantry.X, Gantry.Y, Gantry.Z  Int32, encoder increments; ns=2;s=Gantry.Spindle  Boolean\r\n" +
            "Object WaterJet (the Water jet tab): ns=2;s=WaterJet.X, .Y, .Z, .B, .C  Double, mm / degrees; .Water, .Abrasive, .LowPressure, .Busy  Boolean; .Runs  Int32; .Program  String";

        public override async Task StartAsync(string host, int port, string option)
        {
            ClearSeen();
            await Server.StartAsync(host, port, St.Var1, St.Var2, null);
            var cts = new CancellationTokenSource();
            // Assigning Cts marks the endpoint as Running and gives Stop the token that ends the
            // poll loop.
            Cts = cts;
            Url = Server.Url.TrimEnd('/');
            _ = Task.Run(async () =>
            {
                // The last-written values start as sentinels (NaN, int.MinValue, null, -1), so the
                // first pass publishes the live values.
                double a = double.NaN, b = double.NaN;
                int[] gl = { int.MinValue, int.MinValue, int.MinValue };
                bool? spl = null;
                int wn = 0;
                double[] wax = new double[5], wl = { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
                bool?[] wf = new bool?[3];
                int wr = -1; string wp = null;
                while (!cts.IsCancellationRequested)
                {
                    // Comparing each value with the last one written keeps server writes down to
                    // actual changes on each 10 ms pass.
                    double x = St.Var1, y = St.Var2;
                    if (x != a) { Server.Write("Var1", x); a = x; }
                    if (y != b) { Server.Write("Var2", y); b = y; }
                    for (int i = 0; i < 3; i++)
                    {
                        int g = St.Gantry.Increments(i);
                        if (g != gl[i]) { Server.WriteValue(OpcTestServer.GantryNames[i], g); gl[i] = g; }
                    }
                    bool s = St.Gantry.Spindle;
                    if (s != spl) { Server.WriteValue("Gantry.Spindle", s); spl = s; }
                    St.WaterJet.Read(wax, out bool w, out bool bb, out bool bu);
                    for (int i = 0; i < 5; i++) if (wax[i] != wl[i]) { Server.WriteValue(OpcTestServer.WaterJetNames[i], wax[i]); wl[i] = wax[i]; }
                    bool[] wv = { w, bb, bu };
                    string[] wn2 = { "WaterJet.Water", "WaterJet.Abrasive", "WaterJet.Busy" };
                    for (int i = 0; i < 3; i++) if (wv[i] != wf[i]) { Server.WriteValue(wn2[i], wv[i]); wf[i] = wv[i]; }
                    int wrr = St.WaterJet.Runs; if (wrr != wr) { Server.WriteValue("WaterJet.Runs", wrr); wr = wrr; }
                    string wpp = St.WaterJet.Program; if (wpp != wp) { Server.WriteValue("WaterJet.Program", wpp); wp = wpp; }
                    // The client count and status text are refreshed on every fifth pass, roughly
                    // every 50 ms.
                    if ((wn++ % 5) == 0)
                        Status = (Clients = Server.Clients) == 0 ? "running - no client yet"
                            : Clients == 1 ? "running - 1 client connected" : "running - " + Clients + " clients connected";
                    // Cancellation makes Delay throw, which ends the loop, and Stop triggers it
                    // through base.Stop.
                    try { await Task.Delay(10, cts.Token); } catch { break; }
                }
            });
        }

        /// <summary>
        /// base.Stop cancels the poll loop and clears Url and Clients before the server itself is
        /// stopped.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            Server.Stop();
        }

        /// <summary>
        /// Reads the three Simulator nodes back from the server rather than from PlcState, so Var3
        /// shows what the model last wrote.
        /// </summary>
        public override string Traffic()
        {
            string seen = base.Traffic();
            return "Var1 = " + F(Server.Read("Var1")) + "   Var2 = " + F(Server.Read("Var2")) +
                "   Var3 = " + F(Server.Read("Var3")) + (seen.Length > 0 ? "\r\n\r\n" + seen : "");
        }
    }
}
