using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Mcp
{
    internal static class StdioBridge
    {
        /// <summary>
        /// Lock that keeps concurrent Forward tasks from interleaving the bytes of their lines on
        /// the shared output stream.
        /// </summary>
        private static readonly object gate = new object();
        private static Stream output;
        /// <summary>
        /// Holds the last Mcp-Session-Id seen in a reply; tasks read and replace it without the
        /// lock, so a request carries whichever id was written most recently.
        /// </summary>
        private static volatile string session;
        /// <summary>
        /// Stays 0 when --mcp-port is absent or unparsable, which makes Settings fall back to the
        /// settings file.
        /// </summary>
        private static int portArg;
        private static string tokenArg;
        // The answer when MeltaVik is not there: what the user has to do to enable it.
        private const string HowTo = "start MeltaVik and tick Tools > Connect an AI agent"
            + " > Let coding tools connect, then reconnect this server";
        private static string SettingsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MeltaVik", "Standalone", "settings.json");

        /// <summary>
        /// Returns 0 once standard input reaches its end and the pending tasks finish or three
        /// seconds pass.
        /// </summary>
        public static int Run(string[] args)
        {
            int a = Array.IndexOf(args, "--mcp-port");
            int b = Array.IndexOf(args, "--mcp-token");
            // Each value is the argument after its flag, and a flag given last is ignored;
            // "--mcp-port 9000" sets portArg to 9000, while "--mcp-port x" leaves it 0.
            if (a >= 0 && a + 1 < args.Length)
                int.TryParse(args[a + 1], out portArg);
            if (b >= 0 && b + 1 < args.Length)
                tokenArg = args[b + 1];
            // Independent calls may be in flight at once; the connection limit bounds them.
            System.Net.ServicePointManager.DefaultConnectionLimit = 32;
            System.Net.ServicePointManager.Expect100Continue = false;
            // Opened once here, before any Forward task can call Write.
            output = Console.OpenStandardOutput();

            // Requests are issued on their own task, in the order read, so independent
            // calls are in flight at once. "initialize" is the exception: this loop waits
            // until its answer has been written before reading more.
            var pending = new List<Task>();
            using (StreamReader stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                string line;
                while ((line = stdin.ReadLine()) != null)
                {
                    // Whitespace-only lines produce no request and no answer.
                    if (line.Trim().Length == 0)
                        continue;
                    // A fresh local per iteration, so each task captures its own message.
                    string msg = line;
                    Task t = Task.Run(() => Forward(msg));
                    // A plain substring test, so any line with the quoted word, even as a
                    // parameter value, also blocks; waiting lets the initialize reply store its
                    // session id before later requests read session.
                    if (msg.IndexOf("\"initialize\"", StringComparison.Ordinal) >= 0)
                        t.Wait();
                    // Finished tasks are pruned on each line, so the list holds only those still
                    // running.
                    pending.RemoveAll(x => x.IsCompleted);
                    pending.Add(t);
                }
            }
            // Do not make the app wait on an answer the client is no longer listening for.
            try
            {
                // After 3000 ms this returns without throwing; the catch covers tasks that
                // faulted.
                Task.WaitAll(pending.ToArray(), 3000);
            }
            catch (Exception)
            {
            }
            return 0;
        }

        // The explicit port and token from the command line are taken as given; otherwise
        // they are read from the settings file MeltaVik writes. "on" is whether the
        // agent connection is enabled there.
        private static void Settings(out int port, out string token, out bool on)
        {
            // Defaults are port 8765, an empty token and enabled, and a command-line port keeps
            // the enabled default.
            port = 8765; token = ""; on = true;
            if (portArg > 0)
            {
                port = portArg;
                token = tokenArg ?? "";
                return;
            }
            try
            {
                JObject o = JObject.Parse(File.ReadAllText(SettingsFile));
                // A missing or out-of-range mcpPort keeps 8765; for example, 70000 fails the range
                // check.
                int p = o.Value<int?>("mcpPort") ?? port;
                if (p > 0 && p < 65536)
                    port = p;
                token = o.Value<string>("mcpToken") ?? "";
                // Only an explicit true enables the connection; a missing or null mcpEnabled
                // counts as off.
                on = o.Value<bool?>("mcpEnabled") == true;
            }
            catch (Exception)
            {
                // A missing or unreadable file or invalid JSON counts as disabled; port and token
                // keep whatever they held when the failure happened.
                on = false;
            }
        }

        private static void Forward(string msg)
        {
            int port;
            string token;
            bool on;
            // Read anew for each message, so edits to the settings file apply to the next request.
            Settings(out port, out token, out on);
            string response = null;
            string error = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/mcp");
                req.Method = "POST";
                // MeltaVik is taken to be local: a proxy can neither help nor answer for it.
                req.Proxy = null;
                // Each request opens its own connection.
                req.KeepAlive = false;
                // Correct answers can take as long as they honestly take; a limit on them
                // would only truncate an answer that is being produced.
                req.Timeout = -1;
                req.ReadWriteTimeout = -1;
                req.ContentType = "application/json";
                req.Accept = "application/json, text/event-stream";
                req.Headers["Authorization"] = "Bearer " + token;
                // Read once into a local, so the header gets one consistent value even if another
                // task replaces session meanwhile.
                string sid = session;
                if (!string.IsNullOrEmpty(sid))
                    req.Headers["Mcp-Session-Id"] = sid;
                byte[] body = Encoding.UTF8.GetBytes(msg);
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Any reply carrying the header replaces the shared session, including replies
                    // to concurrent requests.
                    string sid2 = resp.Headers["Mcp-Session-Id"];
                    if (!string.IsNullOrEmpty(sid2))
                        session = sid2;
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        response = r.ReadToEnd();
                }
            }
            catch (WebException we)
            {
                HttpWebResponse hr = we.Response as HttpWebResponse;
                // With no HTTP response the connection itself failed; the text depends on whether
                // the settings say the agent connection is enabled.
                if (hr == null)
                {
                    error = on
                        ? "MeltaVik does not answer on port " + port + ": " + HowTo + "."
                        : "MeltaVik does not let coding tools connect: " + HowTo + ".";
                }
                else
                {
                    int status = (int)hr.StatusCode;
                    string text = "";
                    // The error body is read on a best-effort basis, and a failure leaves text
                    // empty.
                    try { using (StreamReader r = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) text = r.ReadToEnd(); }
                    catch (Exception) { }
                    hr.Close();
                    // MeltaVik's refusal and answer alike are protocol messages, and
                    // travelling as such is what lets the host give them as answers.
                    if (text.IndexOf("\"jsonrpc\"", StringComparison.Ordinal) >= 0)
                        response = text;
                    else
                        error = status == 401
                            ? "MeltaVik on port " + port + " refuses this program's token: is another MeltaVik (another Windows user's, or a test) on that port?"
                            : "MeltaVik answered " + status + ": " + text;
                }
            }
            catch (Exception e)
            {
                // Covers any other failure, such as one while reading the reply body.
                error = "The bridge to MeltaVik failed: " + e.Message;
            }

            if (error != null)
            {
                // One error line per request id; a batch of two requests and a notification yields
                // two lines, and a notification alone yields none.
                foreach (JToken id in Ids(msg))
                    Write(new JObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = id,
                        ["error"] = new JObject { ["code"] = -32000, ["message"] = error }
                    }.ToString(Newtonsoft.Json.Formatting.None));
                return;
            }
            // An empty reply, as for a notification, writes nothing.
            if (string.IsNullOrWhiteSpace(response))
                return;
            // The protocol is one JSON object per line; MeltaVik's pretty-printed ones
            // are therefore re-serialized on the way out.
            if (response.IndexOf('\n') >= 0 || response.IndexOf('\r') >= 0)
            {
                try
                {
                    // Parsed and written back out in compact form on one line.
                    response = McpServer.ParseJson(response).ToString(Newtonsoft.Json.Formatting.None);
                }
                catch (Exception)
                {
                    // If parsing fails, line breaks become spaces so the reply still fits on one
                    // line.
                    response = response.Replace("\r", " ").Replace("\n", " ");
                }
            }
            Write(response);
        }

        /// <summary>
        /// Returns the ids of the requests in msg, whether it is one object or a batch array;
        /// entries need both a method and a non-null id, so notifications and responses are left
        /// out, and unparseable text gives an empty list.
        /// </summary>
        private static List<JToken> Ids(string msg)
        {
            var list = new List<JToken>();
            try
            {
                JToken j = McpServer.ParseJson(msg);
                foreach (JToken t in j is JArray ? (IEnumerable<JToken>)j : new[] { j })
                {
                    JObject o = t as JObject;
                    if (o != null && o["method"] != null && o["id"] != null && o["id"].Type != JTokenType.Null)
                        list.Add(o["id"]);
                }
            }
            catch (Exception) { }
            return list;
        }

        private static void Write(string line)
        {
            // The appended newline ends the message; the text is encoded before the lock is taken.
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            lock (gate)
            {
                try
                {
                    // Write and Flush happen under the lock, so each line reaches the client
                    // whole.
                    output.Write(b, 0, b.Length);
                    output.Flush();
                }
                catch (Exception)
                {
                    // Nothing still listening for it.
                }
            }
        }
    }
}
