/*
 * Reads HTTP/1.1 requests from a connection stream and writes responses back to it. ReadRequest
 * pulls bytes through a Reader whose buffer can hold bytes that belong to the next request, so one
 * Reader must serve every request on the same connection. Waiting for a request line uses IdleMs,
 * and every later read of that request uses RequestMs. The header block is capped by MaxHeaders
 * and the body by the caller's maxBody. Write sends the status line and headers as one buffer,
 * then the body, then flushes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    // Hand-rolled HTTP/1.1: request parsing and response writing with per-operation deadlines
    // and bounded header and body sizes.
    internal static class HttpWire
    {
        // How long a connection may wait for the first line of its next request.
        public const int IdleMs = 60_000;

        // A request that started must finish promptly: every further read of it gets this deadline.
        public const int RequestMs = 15_000;

        // Cap on the total size of the header block.
        public const int MaxHeaders = 32_768;

        /// <summary>
        /// Builds an error reply with the given status and a compact body such as {"error":"..."},
        /// keeping the default JSON content type.
        /// </summary>
        public static Response Json(int status, string message)
        {
            return new Response
            {
                Status = status,
                Body = new JObject { ["error"] = message }.ToString(Newtonsoft.Json.Formatting.None)
            };
        }

        public sealed class Request
        {
            /// <summary>
            /// ReadRequest upper-cases Method and stores Path (query included) and Version exactly
            /// as sent.
            /// </summary>
            public string Method, Path, Version;
            /// <summary>
            /// Header lookup ignores case, and ReadRequest joins a repeated header's values with ",
            /// ".
            /// </summary>
            public readonly Dictionary<string, string> Headers
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];

            /// <summary>
            /// Returns null when the header is absent.
            /// </summary>
            public string H(string name) { string v; return Headers.TryGetValue(name, out v) ? v : null; }

            // HTTP/1.1 is persistent unless it says otherwise; 1.0 is the reverse.
            public bool KeepAlive
            {
                get
                {
                    // The whole Connection value is compared without regard to case. A 1.1 request
                    // with no Connection header stays open, and any version other than exactly
                    // "HTTP/1.1" stays open only on "keep-alive".
                    return Version == "HTTP/1.1"
                        ? "close".Equals(H("Connection"), StringComparison.OrdinalIgnoreCase) == false
                        : "keep-alive".Equals(H("Connection"), StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public sealed class Response
        {
            public int Status = 200;
            /// <summary>
            /// Type is sent only when the encoded body is not empty.
            /// </summary>
            public string Body = "", Type = "application/json; charset=utf-8";
            /// <summary>
            /// A list keeps duplicate names, and Write emits each entry verbatim after its fixed
            /// headers.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Returns the same response so calls can be chained.
            /// </summary>
            public Response Header(string n, string v) { Headers.Add(new KeyValuePair<string, string>(n, v)); return this; }
        }

        // Buffered reader over the stream. One read per wakeup, and the deadline is per read
        // operation rather than a socket option.
        public sealed class Reader
        {
            /// <summary>
            /// Bytes from pos up to len are received but not yet consumed.
            /// </summary>
            private readonly byte[] buf = new byte[16384];
            private readonly Stream s;
            private int pos, len;

            public Reader(Stream s) { this.s = s; }

            /// <summary>
            /// Called only once the buffer is used up, because it overwrites the whole buffer. It
            /// returns false when the stream reports end (0 bytes). On timeout the pending read is
            /// left running and TimeoutException is thrown.
            /// </summary>
            private async Task<bool> Fill(int ms)
            {
                var read = s.ReadAsync(buf, 0, buf.Length);
                if (await Task.WhenAny(read, Task.Delay(ms)).ConfigureAwait(false) != read)
                {
                    // The abandoned read may still fault later; observe its exception so it does
                    // not surface as an unobserved task exception.
                    read.ContinueWith(_ => { var ignored = _.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException();
                }
                int n = await read.ConfigureAwait(false);
                len = n; pos = 0;
                return len > 0;
            }

            // Ends at LF, with a trailing CR stripped. Null at end of stream when nothing was read.
            // Bounded by max, so a client that never ends a line cannot grow the buffer forever.
            public async Task<string> Line(int ms, int max)
            {
                var sb = new StringBuilder();
                for (;;)
                {
                    // If the stream ends partway through a line, the partial text is returned as
                    // the last line.
                    if (pos >= len && !(await Fill(ms).ConfigureAwait(false))) return sb.Length > 0 ? sb.ToString() : null;
                    byte b = buf[pos++];
                    if (b == '\n')
                    {
                        // A bare LF also ends a line, so only one trailing CR is removed.
                        if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                        return sb.ToString();
                    }
                    // The check comes before the append, so a line of exactly max characters is
                    // accepted. With max 16, a 17th character before the LF throws. A CR counts
                    // toward the limit.
                    if (sb.Length >= max) throw new InvalidDataException("header line too long");
                    // Each byte becomes one char (0–255), so multi-byte UTF-8 text arrives as
                    // separate chars.
                    sb.Append((char)b);
                }
            }

            /// <summary>
            /// Serves buffered bytes first and refills as needed. Each refill gets its own ms
            /// deadline, so a large body may take longer than ms in total. For example, 20000 bytes
            /// need at least two 16384-byte fills. A stream that ends early throws
            /// EndOfStreamException.
            /// </summary>
            public async Task<byte[]> Bytes(int n, int ms)
            {
                var r = new byte[n];
                int got = 0;
                while (got < n)
                {
                    if (pos >= len && !(await Fill(ms).ConfigureAwait(false))) throw new EndOfStreamException();
                    int take = Math.Min(n - got, len - pos);
                    Buffer.BlockCopy(buf, pos, r, got, take);
                    pos += take;
                    got += take;
                }
                return r;
            }
        }

        /// <summary>
        /// Returns null only when the connection ends before any request line. Malformed input
        /// throws InvalidDataException, truncation throws EndOfStreamException, and a stalled peer
        /// throws TimeoutException. ns is written only for the 100 Continue reply.
        /// </summary>
        public static async Task<Request> ReadRequest(Reader rd, Stream ns, int maxBody)
        {
            // Waiting for the next request on a kept-alive connection uses the idle deadline.
            string line = await rd.Line(IdleMs, 8192).ConfigureAwait(false);
            while (line != null && line.Length == 0) // RFC 7230: tolerate empty lines between requests
                line = await rd.Line(IdleMs, 8192).ConfigureAwait(false);
            if (line == null) return null;

            var parts = line.Split(' ');
            // Splitting on single spaces means "GET  / HTTP/1.1" with a double space yields four
            // parts and is rejected.
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.")) throw new InvalidDataException("not an HTTP request");

            var q = new Request { Method = parts[0].ToUpperInvariant(), Path = parts[1], Version = parts[2] };
            // total counts the characters of the request line and the header lines, without their
            // line endings.
            int total = line.Length;

            for (;;)
            {
                string h = await rd.Line(RequestMs, 8192).ConfigureAwait(false);
                if (h == null) throw new EndOfStreamException();
                if (h.Length == 0) break;                       // end of block
                total += h.Length;
                if (total > MaxHeaders) throw new InvalidDataException("headers too large");
                int c = h.IndexOf(':');
                if (c <= 0) throw new InvalidDataException("bad header line");
                var name = h.Substring(0, c).Trim();
                var value = h.Substring(c + 1).Trim();
                string prev;
                // A repeated header such as two Accept lines becomes "a, b".
                q.Headers[name] = q.Headers.TryGetValue(name, out prev) ? prev + ", " + value : value;
            }

            var te = q.H("Transfer-Encoding");
            var cl = q.H("Content-Length");
            // When chunked appears, Content-Length is ignored entirely.
            bool chunked = te != null && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            long declared = 0;
            // Rejects a non-numeric value such as "abc" and a negative one such as "-1". With no
            // Content-Length the body is empty.
            if (!chunked && cl != null && (!long.TryParse(cl, out declared) || declared < 0))
                throw new InvalidDataException("bad Content-Length");
            // Because declared cannot exceed maxBody, the cast to int when reading the body cannot
            // overflow.
            if (declared > maxBody) throw new InvalidDataException("body too large");

            // Answer an Expect: 100-continue probe before reading the body.
            if ((chunked || declared > 0) && "100-continue".Equals(q.H("Expect"), StringComparison.OrdinalIgnoreCase))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await ns.WriteAsync(cont, 0, cont.Length).ConfigureAwait(false);
            }

            if (chunked)
            {
                var body = new MemoryStream();
                for (;;)
                {
                    string sz = await rd.Line(RequestMs, 1024).ConfigureAwait(false);
                    if (sz == null) throw new EndOfStreamException();
                    // Chunk extensions are dropped, so "1a;x=y" becomes "1a", which is 26 bytes.
                    int semi = sz.IndexOf(';'); if (semi >= 0) sz = sz.Substring(0, semi);
                    int n;
                    // Hex parsing can wrap into negatives: "FFFFFFFF" parses to -1, and that case
                    // is rejected here.
                    if (!int.TryParse(sz.Trim(), NumberStyles.HexNumber, null, out n) || n < 0) throw new InvalidDataException("bad chunk size");
                    // Trailer lines are read up to the first empty line, or until the stream ends.
                    if (n == 0)                                  // trailers: drained, then ignored
                        while (!string.IsNullOrEmpty(await rd.Line(RequestMs, 8192).ConfigureAwait(false))) { }
                    if (n == 0) break;
                    // The running total is checked before the chunk is read, so an oversized chunk
                    // is never buffered.
                    if (body.Length + n > maxBody) throw new InvalidDataException("body too large");
                    var b = await rd.Bytes(n, RequestMs).ConfigureAwait(false);
                    body.Write(b, 0, b.Length);
                    // Consumes the rest of the line after the chunk data, normally just CRLF.
                    await rd.Line(RequestMs, 16).ConfigureAwait(false); // the CRLF ending the chunk
                }
                q.Body = body.ToArray();
            }
            else if (declared > 0)
            {
                q.Body = await rd.Bytes((int)declared, RequestMs).ConfigureAwait(false);
            }
            return q;
        }

        /// <summary>
        /// Any status code not in this table gets the reason phrase "Status".
        /// </summary>
        static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
        {
            { 200, "OK"}, {201, "Created"}, {202, "Accepted"}, {204, "No Content"},
            {400, "Bad Request"}, {401, "Unauthorized"}, {403, "Forbidden"}, {404, "Not Found"},
            {405, "Method Not Allowed"}, {409, "Conflict"}, {413, "Payload Too Large"},
            {422, "Unprocessable Entity"}, {500, "Internal Server Error"}, {503, "Service Unavailable"},
            {504, "Gateway Timeout"}
        };

        /// <summary>
        /// keep only chooses which Connection headers are sent, and closing the connection is left
        /// to the caller. A 204 sends no body even if Body is set. Content-Length is always
        /// present, including 0. The header text is ASCII-encoded, so non-ASCII characters in
        /// header values become '?'.
        /// </summary>
        public static async Task Write(Stream ns, Response r, bool keep)
        {
            // The header block is assembled and written as one buffer, then the body follows.
            byte[] body = r.Status == 204 ? new byte[0] : Encoding.UTF8.GetBytes(r.Body ?? "");
            string reason;
            if (!Reasons.TryGetValue(r.Status, out reason)) reason = "Status";
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(reason).Append("\r\n");
            if (body.Length > 0) head.Append("Content-Type: ").Append(r.Type).Append("\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Cache-Control: no-store\r\nServer: MeltaVik\r\n");
            foreach (var kv in r.Headers) head.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            head.Append(keep ? "Connection: keep-alive\r\nKeep-Alive: timeout=5\r\n" : "Connection: close\r\n");
            head.Append("\r\n");
            var all = Encoding.ASCII.GetBytes(head.ToString());
            await ns.WriteAsync(all, 0, all.Length).ConfigureAwait(false);
            if (body.Length > 0) await ns.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await ns.FlushAsync().ConfigureAwait(false);
        }
    }
}
