/*
 * Serves JSON lines over TCP. Each client accepted by Listen gets Serve, which writes a status
 * object every 50 ms. A reader task splits the incoming UTF-8 text at newlines, parses each line
 * and passes cmd.yoke and cmd.run to the shared state. A key that is missing or has the wrong type
 * is passed as null, so one line can update one value and leave the other. The last line each way
 * and its decoded values are kept under Gate for Traffic.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.TestPlc
{
    /// Line-delimited JSON in both directions.
    public sealed class JsonEndpoint : TestEndpoint
    {
        /// <summary>
        /// rxValues holds the decoded form of rx.
        /// </summary>
        string tx = "", rx = "", rxValues = "";

        public JsonEndpoint(PlcState st) : base(st) { }

        public override string Key => "json";
        public override string Title => "TCP JSON";
        public override string Sample => "Crank on JSON over TCP";
        public override int DefaultPort => 2003;

        public override string Map(string option) =>
            "TCP server, one JSON document per line (a new line after each):\r\n" +
            "  sends every 50 ms:  {\"payload\": {\"angle\": <Var1>, \"count\": <counter>, \"var2\": <Var2>}, \"ok\": <running>, \"tag\": \"A1\"}\r\n" +
            "  takes:              {\"cmd\": {\"yoke\": <mm>, \"run\": <bool>}} - any of the two, any order, other keys ignored";

        public override Task StartAsync(string host, int port, string option)
        {
            Url = $"{host}:{port}";
            return Listen(host, port, Serve);
        }

        async Task Serve(System.Net.Sockets.TcpClient t, CancellationToken ct)
        {
            var s = t.GetStream();
            var reader = Task.Run(async () =>
            {
                var buf = new byte[8192]; var line = new StringBuilder();
                while (!ct.IsCancellationRequested)
                {
                    int n = await s.ReadAsync(buf, 0, buf.Length, ct);
                    if (n <= 0) break;
                    foreach (char c in Encoding.UTF8.GetString(buf, 0, n))
                    {
                        // A line keeps at most 65536 characters; the rest is dropped, and the
                        // newline still ends the line.
                        if (c != '\n') { if (line.Length < 65536) line.Append(c); continue; }
                        // Trim also removes a carriage return before the newline, so CRLF lines
                        // work; blank lines are skipped.
                        var doc = line.ToString().Trim(); line.Clear();
                        if (doc.Length == 0) continue;
                        // The raw line is shown even when it fails to parse.
                        lock (Gate) rx = doc;
                        try
                        {
                            var o = JObject.Parse(doc);
                            var yokeToken = o.SelectToken("cmd.yoke");
                            var runToken = o.SelectToken("cmd.run");
                            // Only JSON numbers count: the string "12" gives null, while the
                            // integer 12 is read as 12.0.
                            double? yoke = yokeToken != null && (yokeToken.Type == JTokenType.Float || yokeToken.Type == JTokenType.Integer)
                                ? yokeToken.Value<double>() : (double?)null;
                            // Only a JSON true or false counts; the string "true" gives null.
                            bool? run = runToken != null && runToken.Type == JTokenType.Boolean
                                ? runToken.Value<bool>() : (bool?)null;
                            St.FromModel("TCP JSON", yoke, null, run);
                            lock (Gate)
                                rxValues = "cmd.yoke → " + (yoke.HasValue ? F(yoke.Value, "0.00") : "(not in this line)") +
                                           "   cmd.run → " + (run.HasValue ? (run.Value ? "true" : "false") : "(not in this line)");
                        }
                        catch (Exception ex) { Log("not JSON: " + doc + " (" + ex.Message + ")", 8); }
                    }
                }
            });
            while (!ct.IsCancellationRequested && !reader.IsCompleted)
            {
                // Values are rounded to three decimals, ok carries the running flag and tag is a
                // fixed string.
                var doc = new JObject
                {
                    ["payload"] = new JObject { ["angle"] = Math.Round(St.Var1, 3), ["count"] = St.Counter, ["var2"] = Math.Round(St.Var2, 3) },
                    ["ok"] = St.Running,
                    ["tag"] = "A1"
                };
                // Formatting.None keeps the document on one line, which the newline framing needs.
                var line = doc.ToString(Newtonsoft.Json.Formatting.None);
                var b = Encoding.UTF8.GetBytes(line + "\n");
                await s.WriteAsync(b, 0, b.Length, ct);
                lock (Gate) tx = line;
                await Task.Delay(50, ct);
            }
        }

        /// <summary>
        /// The decoded values get a line of their own under the raw received line.
        /// </summary>
        public override string Traffic()
        {
            lock (Gate) return
                "sent      " + (tx.Length > 0 ? tx : "-") + "\r\n" +
                "received  " + (rx.Length > 0 ? rx : "- (nothing yet: the model sends when a value changes)") +
                (rxValues.Length > 0 ? "\r\n          " + rxValues : "") + "\r\n\r\n" +
                base.Traffic();
        }
    }
}
