/*
 * Reads HTTP/1.1 requests from a stream and writes responses back, sized for a small local JSON
 * interface. A connection owns one Reader, and ReadRequest is called repeatedly with it: each call
 * skips stray blank lines, parses the request line and headers, then collects a fixed-length or
 * chunked body, leaving any bytes of the next pipelined request in the Reader's buffer. Callers
 * build a Response, often through Json, take keep-alive from Request.KeepAlive and pass both to
 * Write, which sends head and body and flushes. Timeouts and size limits turn slow or oversized
 * input into exceptions instead of unbounded waits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    // ONE copy of the HTTP/1.1 wire format: a request parser and a response writer.
    // Reasons on the way out, pipelining (the next request may already be in the
    // reader's buffer), keep-alive, casing in and out, repeated headers and chunked
    // bodies on the way in.
    internal static class HttpWire
    {
        /// <summary>
        /// IdleMs bounds the wait for the first line of each request, RequestMs every later line
        /// and body read; each applies per socket read, so a client that keeps trickling bytes
        /// restarts the clock each time.
        /// </summary>
        public const int IdleMs = 60000;     // between keep-alive requests
        public const int RequestMs = 15000;  // from the request line in
        /// <summary>
        /// Total characters allowed across the request line and header lines, counted without their
        /// line endings.
        /// </summary>
        public const int MaxHeaders = 32 * 1024;

        /// <summary>
        /// Builds an error reply whose body is a one-line JSON object, e.g. Json(404, "no such
        /// signal") gives status 404 with body {"error":"no such signal"}.
        /// </summary>
        public static Response Json(int status, string message)
        {
            return new Response { Status = status, Body = new JObject { ["error"] = message }.ToString(Formatting.None) };
        }

        public sealed class Response
        {
            public int Status = 200;
            public string Body = "";
            public string Type = "application/json; charset=utf-8";
            /// <summary>
            /// Sent in order after the fixed headers; duplicates are kept, so one name may appear
            /// twice on the wire.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            public Response Header(string n, string v) { Headers.Add(new KeyValuePair<string, string>(n, v)); return this; }
        }

        public sealed class Request
        {
            public string Method, Path, Version;
            /// <summary>
            /// Case-insensitive keys, so lookups through H match whatever casing the client sent.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];

            /// <summary>
            /// Returns null for an absent header, which KeepAlive and the body detection in
            /// ReadRequest treat as not set.
            /// </summary>
            public string H(string name) { string v; return Headers.TryGetValue(name, out v) ? v : null; }

            public bool KeepAlive
            {
                get
                {
                    // HTTP/1.1 stays open unless the client sent Connection: close; any other
                    // version stays open only with Connection: keep-alive. The whole header value
                    // is compared.
                    return Version == "HTTP/1.1"
                        ? !"close".Equals(H("Connection"), StringComparison.OrdinalIgnoreCase)
                        : "keep-alive".Equals(H("Connection"), StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        // What the client hasn't read: bytes already pulled off the socket (the next
        // pipelined request) must survive until the following call.
        public sealed class Reader
        {
            private readonly Stream s;
            private readonly byte[] buf = new byte[16 * 1024];
            private int pos, len;
            public Reader(Stream s) { this.s = s; }

            /// <summary>
            /// Replaces the buffer contents with one socket read; callers only call it once pos has
            /// reached len, so no unread byte is overwritten. Returns false when the peer has
            /// closed the stream.
            /// </summary>
            private async Task<bool> Fill(int ms)
            {
                var read = s.ReadAsync(buf, 0, buf.Length);
                if (await Task.WhenAny(read, Task.Delay(ms)).ConfigureAwait(false) != read)
                {
                    // The timed-out read is still pending; observing its exception keeps a later
                    // fault from surfacing as an unobserved task exception.
                    read.ContinueWith(x => { var _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException();
                }
                len = await read.ConfigureAwait(false);
                pos = 0;
                return len > 0;
            }

            /// <summary>
            /// Reads one line byte by byte, one char per byte, and strips a CR before the LF. At
            /// end of stream it returns the partial line, or null if nothing was read, which lets
            /// ReadRequest tell a clean close from a truncated request.
            /// </summary>
            public async Task<string> Line(int ms, int max)
            {
                var sb = new StringBuilder();
                for (; ; )
                {
                    if (pos >= len && !await Fill(ms).ConfigureAwait(false))
                        return sb.Length > 0 ? sb.ToString() : null;
                    var b = buf[pos++];
                    if (b == '\n')
                    {
                        if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                        return sb.ToString();
                    }
                    // The check runs before appending, so a line may hold up to max characters, CR
                    // included, before the next byte throws.
                    if (sb.Length >= max) throw new InvalidDataException("header line too long");
                    sb.Append((char)b);
                }
            }

            /// <summary>
            /// Copies exactly n bytes, first from what is buffered and then from further reads; a
            /// stream that ends early throws rather than returning a short array.
            /// </summary>
            public async Task<byte[]> Bytes(int n, int ms)
            {
                var r = new byte[n];
                int got = 0;
                while (got < n)
                {
                    if (pos >= len && !await Fill(ms).ConfigureAwait(false)) throw new EndOfStreamException();
                    int take = Math.Min(n - got, len - pos);
                    Buffer.BlockCopy(buf, pos, r, got, take);
                    pos += take;
                    got += take;
                }
                return r;
            }
        }

        private static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
        {
            { 200, "OK" }, { 201, "Created" }, { 202, "Accepted" }, { 204, "No Content" },
            { 400, "Bad Request" }, { 401, "Unauthorized" }, { 403, "Forbidden" }, { 404, "Not Found" },
            { 405, "Method Not Allowed" }, { 409, "Conflict" }, { 413, "Payload Too Large" },
            { 422, "Unprocessable Entity" }, { 500, "Internal Server Error" }, { 503, "Service Unavailable" },
            { 504, "Gateway Timeout" },
        };

        public static async Task Write(Stream ns, Response r, bool keep)
        {
            // A 204 never carries a body even if Body was set; a null Body sends an empty one.
            var body = r.Status == 204 ? new byte[0] : Encoding.UTF8.GetBytes(r.Body ?? "");
            string reason;
            // Codes missing from the table still get a reason phrase, so the status line always
            // has three parts.
            if (!Reasons.TryGetValue(r.Status, out reason)) reason = "Status";

            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(reason).Append("\r\n");
            if (body.Length > 0) sb.Append("Content-Type: ").Append(r.Type).Append("\r\n");
            // Content-Length is always sent, 0 included, so a keep-alive client knows where the
            // response ends.
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\nServer: MeltaVik\r\n");
            foreach (var h in r.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            sb.Append(keep ? "Connection: keep-alive\r\nKeep-Alive: timeout=5\r\n" : "Connection: close\r\n");
            sb.Append("\r\n");

            // ASCII encoding turns any non-ASCII character in a header name or value into '?'.
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            await ns.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            // Head and body go out as two writes, then a flush, so the whole response is on the
            // wire before the next request is read.
            if (body.Length > 0) await ns.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await ns.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the connection closes before a request line arrives; everything else
        /// throws, InvalidDataException for malformed or oversized input and EndOfStreamException
        /// or TimeoutException for a stalled client.
        /// </summary>
        public static async Task<Request> ReadRequest(Reader rd, Stream ns, int maxBody)
        {
            string first = await rd.Line(IdleMs, 8192).ConfigureAwait(false);
            // Blank lines before the request line are skipped, such as a stray CRLF left after a
            // previous body.
            while (first != null && first.Length == 0)
                first = await rd.Line(IdleMs, 8192).ConfigureAwait(false);
            if (first == null) return null;

            var parts = first.Split(' ');
            // Splitting on single spaces means a request line with doubled spaces is rejected.
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.")) throw new InvalidDataException("not an HTTP request");

            var rq = new Request { Method = parts[0].ToUpperInvariant(), Path = parts[1], Version = parts[2] };
            int read = first.Length;
            for (;;)
            {
                var line = await rd.Line(RequestMs, 8192).ConfigureAwait(false);
                if (line == null) throw new EndOfStreamException();
                if (line.Length == 0) break;

                read += line.Length;
                if (read > MaxHeaders) throw new InvalidDataException("headers too large");
                int i = line.IndexOf(':');
                if (i <= 0) throw new InvalidDataException("bad header line");
                string name = line.Substring(0, i).Trim(), val = line.Substring(i + 1).Trim(), prev;
                // Splits on the first colon, so values may contain colons; a repeated header such
                // as two Accept lines becomes one value joined with ", ".
                rq.Headers[name] = rq.Headers.TryGetValue(name, out prev) ? prev + ", " + val : val;
            }

            var enc = rq.H("Transfer-Encoding");
            var cl = rq.H("Content-Length");
            // When Transfer-Encoding names chunked, Content-Length is ignored entirely.
            bool chunked = enc != null && enc.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            long length = 0;
            if (!chunked && cl != null)
            {
                if (!long.TryParse(cl, out length) || length < 0) throw new InvalidDataException("bad Content-Length");
            }
            // Checked before anything is read, so a large declared length fails without consuming
            // the body.
            if (length > maxBody) throw new InvalidDataException("body too large");

            // The interim 100 Continue is sent only when a body is actually expected.
            if ((chunked || length > 0) && "100-continue".Equals(rq.H("Expect"), StringComparison.OrdinalIgnoreCase))
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await ns.WriteAsync(go, 0, go.Length).ConfigureAwait(false);
            }

            if (chunked)
            {
                var body = new MemoryStream();
                for (;;)
                {
                    var size = await rd.Line(RequestMs, 1024).ConfigureAwait(false);
                    if (size == null) throw new EndOfStreamException();
                    int semi = size.IndexOf(';');
                    // Chunk extensions after ';' are dropped, e.g. "1a;x=y" is read as hex 1a, a
                    // 26-byte chunk.
                    if (semi >= 0) size = size.Substring(0, semi);
                    int n;
                    if (!int.TryParse(size.Trim(), System.Globalization.NumberStyles.HexNumber, null, out n) || n < 0)
                        throw new InvalidDataException("bad chunk size");
                    if (n == 0)
                    {
                        // trailers, ignored
                        for (;;)
                        {
                            var t = await rd.Line(RequestMs, 8192).ConfigureAwait(false);
                            // Trailer lines are read and discarded up to the blank line that ends
                            // the message, or end of stream.
                            if (string.IsNullOrEmpty(t)) break;
                        }
                        break;
                    }
                    // The running total is checked before each chunk is read, so many small chunks
                    // cannot exceed maxBody either.
                    if (body.Length + n > maxBody) throw new InvalidDataException("body too large");
                    var chunk = await rd.Bytes(n, RequestMs).ConfigureAwait(false);
                    body.Write(chunk, 0, chunk.Length);
                    // Consumes the line ending that follows each chunk's data.
                    var _crlf = await rd.Line(RequestMs, 16).ConfigureAwait(false);
                }
                rq.Body = body.ToArray();
            }
            else if (length > 0)
            {
                // The cast cannot overflow because length has already been limited to maxBody, an
                // int.
                rq.Body = await rd.Bytes((int)length, RequestMs).ConfigureAwait(false);
            }
            return rq;
        }
    }
}
