/*
 * The MCP server coding agents connect to: JSON-RPC over HTTP POST /mcp on 127.0.0.1, built on
 * HttpWire the way RestServer serves. Every request needs "Bearer <token>" with the token of the
 * moment; initialize hands out a session id; notifications get 202. The backend (the editor)
 * answers instructions, the tool list and tool calls; an McpError becomes a JSON-RPC error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MeltaVik.Standalone.Comm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Mcp
{
    internal sealed class McpServer : IDisposable
    {
        const int MaxBody = 16 << 20;
        readonly TcpListener listener;
        readonly Func<string> token;
        readonly IMcpBackend backend;
        readonly Action<string> log;
        volatile bool disposed;

        public McpServer(int port, Func<string> token, IMcpBackend backend, Action<string> log)
        {
            this.token = token; this.backend = backend; this.log = log;
            // Loopback only: no other PC reaches it. A port in use throws here, to the caller.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }
        public bool Running => !disposed;

        /// <summary>JSON as it was written: dates stay text and decimals keep their digits.</summary>
        public static JToken ParseJson(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                return JToken.ReadFrom(r);
        }

        async Task Accept()
        {
            while (!disposed)
            {
                TcpClient c;
                // Dispose stops the listener, which ends the wait with an exception.
                try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { if (disposed) break; continue; }
                var _ = Task.Run(() => Serve(c));
            }
        }

        async Task Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (var ns = c.GetStream())
                {
                    c.NoDelay = true;
                    // Requests on a kept-alive connection are answered in turn; a malformed one gets 400
                    // and ends the connection, and a fault in the handler 500.
                    var rd = new HttpWire.Reader(ns);
                    while (!disposed)
                    {
                        HttpWire.Request req;
                        try { req = await HttpWire.ReadRequest(rd, ns, MaxBody).ConfigureAwait(false); }
                        catch (InvalidDataException e) { await HttpWire.Write(ns, HttpWire.Json(400, e.Message), false).ConfigureAwait(false); break; }
                        if (req == null) break;
                        HttpWire.Response r;
                        try { r = await Handle(req).ConfigureAwait(false); }
                        catch (Exception e) { r = HttpWire.Json(500, "internal error: " + e.Message); }
                        await HttpWire.Write(ns, r, req.KeepAlive).ConfigureAwait(false);
                        if (!req.KeepAlive) break;
                    }
                }
            }
            catch (Exception) { }
        }

        async Task<HttpWire.Response> Handle(HttpWire.Request req)
        {
            string path = req.Path.Split('?')[0];
            if (path != "/mcp") return HttpWire.Json(404, "no " + path + " here: the MCP server is at /mcp");
            if (req.Method != "POST") return HttpWire.Json(405, "POST JSON-RPC to /mcp").Header("Allow", "POST");
            // The token is read for each request, so a new one refuses the old at once; no token
            // yet refuses every request.
            string now = token();
            if (string.IsNullOrEmpty(now) || !RestSecrets.Same(req.H("Authorization"), "Bearer " + now))
                return HttpWire.Json(401, "wrong or missing token: copy the connection again from Tools > Connect an AI agent").Header("WWW-Authenticate", "Bearer");
            JToken body;
            try { body = ParseJson(System.Text.Encoding.UTF8.GetString(req.Body)); }
            catch (Exception e) { return Reply(Error(null, -32700, "not JSON: " + e.Message), null); }
            // A batch is answered as an array in its order, a single request as one object; an
            // initialize among them makes the session that goes back in the header.
            string session = req.H("Mcp-Session-Id"), made = null;
            JArray batch = body as JArray;
            var answers = new JArray();
            foreach (JToken one in batch ?? new JArray(body))
            {
                JObject m = one as JObject;
                if (m == null) { answers.Add(Error(null, -32600, "not a JSON-RPC request")); continue; }
                string method = (string)m["method"];
                if (method == "initialize") made = session = Guid.NewGuid().ToString("N");
                JObject a = await Call(m, method, session).ConfigureAwait(false);
                if (m["id"] != null) answers.Add(a);
            }
            // Only notifications: accepted, with no body.
            if (answers.Count == 0) return new HttpWire.Response { Status = 202 };
            return Reply(batch != null ? (JToken)answers : answers[0], made);
        }

        static HttpWire.Response Reply(JToken body, string session)
        {
            var r = new HttpWire.Response { Body = body.ToString(Formatting.None) };
            return session != null ? r.Header("Mcp-Session-Id", session) : r;
        }
        static JObject Error(JToken id, int code, string message)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        async Task<JObject> Call(JObject m, string method, string session)
        {
            JObject p = m["params"] as JObject ?? new JObject();
            try
            {
                JToken result;
                switch (method)
                {
                    case "initialize":
                        result = new JObject {
                            ["protocolVersion"] = (string)p["protocolVersion"] ?? "2025-03-26",
                            ["capabilities"] = new JObject { ["tools"] = new JObject() },
                            ["serverInfo"] = new JObject { ["name"] = "meltavik", ["version"] = backend.ServerVersion },
                            ["instructions"] = await backend.Instructions().ConfigureAwait(false) };
                        break;
                    case "ping": result = new JObject(); break;
                    case "tools/list": result = new JObject { ["tools"] = await backend.Tools().ConfigureAwait(false) }; break;
                    case "tools/call":
                        if ((string)p["name"] == null) throw new McpError(-32602, "tools/call needs params.name");
                        result = await backend.CallTool((string)p["name"], p["arguments"] as JObject ?? new JObject(), session).ConfigureAwait(false);
                        break;
                    default:
                        if (m["id"] == null) return null;   // a notification: nothing to answer
                        throw new McpError(-32601, "no method " + method);
                }
                return new JObject { ["jsonrpc"] = "2.0", ["id"] = m["id"], ["result"] = result };
            }
            // The backend's own errors keep their codes; anything else is logged and sent as an internal error.
            catch (McpError e) { return Error(m["id"], e.Code, e.Message); }
            catch (Exception e) { log("mcp " + method + ": " + e.Message); return Error(m["id"], -32603, e.Message); }
        }

        public void Dispose()
        {
            disposed = true;
            try { listener.Stop(); } catch (Exception) { }
        }
    }
}
