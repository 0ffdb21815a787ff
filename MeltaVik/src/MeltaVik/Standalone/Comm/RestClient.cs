/*
 * Carries the model's outbound calls to remote HTTP servers and answers each with an "rr" message
 * that holds the status, body and headers, or status 0 and a reason. OnCall moves every call onto
 * the thread pool. Call joins Base and path, adds the configured headers, the message's headers
 * and the credentials, then sends through one shared HttpClient. When that client's certificate
 * callback rejects a server, it records the certificate in the request's Properties, so Call can
 * ask the user through TrustOrFail and try again. Authorize gets the secret through RestSecrets,
 * which merges parallel login questions into one, and for OAuth2 it gets a cached token from
 * Token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// REST out of a simulation: the model asks for a method, a path under the block's base
    /// URL, a body and headers, and gets back ("rr") the status, the body and the headers -
    /// or status 0 and the reason the call failed. Calls run off the hub's read loop.
    /// </summary>
    public sealed class RestClient : IDisposable
    {
        // One client for every block: redirects are followed, compression accepted, the
        // system proxy used. One certificate check covers them all: what Windows accepts
        // passes, else the accepted and trusted lists decide; a certificate that passes
        // neither stops the call, the program asks Trust / once / Cancel, and the call retries.
        static readonly HttpClient http;
        const string SeenKey = "sim3d.tls"; // the Properties entry the callback writes the certificate into

        /// <summary>
        /// Checks run in order: no policy errors passes; then a thumbprint on the Accepted list;
        /// then the trusted store, unless the certificate was declined in this run. Anything else
        /// is recorded in the request's Seen and refused, which makes SendAsync throw
        /// HttpRequestException.
        /// </summary>
        static bool CheckCertificate(HttpRequestMessage rq, System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
            // With no certificate there is nothing to ask about: Seen stays empty, so Call's catch
            // filter does not take the failure.
            if (cert == null) return false;
            string tp = cert.Thumbprint;
            if (OpcCerts.Accepted.ContainsKey(tp)) return true;
            // Declined is checked first, so a certificate refused in this run is not brought back
            // through the store.
            if (!OpcCerts.Declined.ContainsKey(tp) && OpcCerts.In("trusted", tp))
            {
                OpcCerts.Accepted[tp] = true; // found in the trusted store: next time the list alone suffices
                return true;
            }
            object o; // not accepted: leave the certificate for the call to ask about
            if (rq != null && rq.Properties.TryGetValue(SeenKey, out o) && o is Seen)
            {
                ((Seen)o).Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.RawData);
                ((Seen)o).Errors = errors;
            }
            return false;
        }

        /// <summary>
        /// Every flag that is set adds one phrase, joined with "; ". Name mismatch plus chain
        /// errors gives two phrases, and a value with none of these flags falls back to the enum's
        /// own text.
        /// </summary>
        static string ErrorsText(System.Net.Security.SslPolicyErrors e)
        {
            var names = new List<string>();
            if ((e & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0) names.Add("it is made out to another name than the address");
            if ((e & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0) names.Add("no authority Windows knows signed it (self-signed, or a company's own authority)");
            if ((e & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != 0) names.Add("the server sent none");
            return names.Count > 0 ? string.Join("; ", names) : e.ToString();
        }

        /// <summary>
        /// A single permit shared by every client, so only one trust question is ever open in the
        /// process.
        /// </summary>
        static readonly SemaphoreSlim askLock;

        // One question at a time; a certificate answered while this one waited is not asked again.
        async Task TrustOrFail(Config c, Uri u, Seen seen)
        {
            var cert = seen.Cert;
            string tp = cert.Thumbprint;
            string why = "Windows does not trust the certificate of " + u.Host + ":" + u.Port
                + " \"" + OpcCerts.Name(cert) + "\" (" + ErrorsText(seen.Errors) + "; thumbprint " + tp + ")";
            // Checked before waiting on the lock, so a call for a certificate already refused
            // fails at once, without queuing behind another question.
            if (OpcCerts.Declined.ContainsKey(tp))
                throw new InvalidOperationException(why + ": you said no in this run - MeltaVik asks again after a restart");
            var ask = hub.AskTrust;
            if (ask == null)
                throw new InvalidOperationException(why + " - the program asks whether to trust it (not in a test run)");
            await askLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again under the lock: a call that waited while someone answered for the
                // same thumbprint returns or fails with no second question.
                if (OpcCerts.Accepted.ContainsKey(tp)) return;
                if (OpcCerts.Declined.ContainsKey(tp))
                    throw new InvalidOperationException(why + ": you said no in this run");
                var ans = await ask(new TrustQuestion
                {
                    Block = c.Name,
                    Address = u.GetLeftPart(UriPartial.Authority),
                    Mode = "HTTPS",
                    Policy = ErrorsText(seen.Errors),
                    Certificate = cert,
                }).ConfigureAwait(false);
                // "trust" stores the certificate through OpcCerts.Trust, and "once" accepts it
                // only for this run. Any other answer, including null, rejects it and throws,
                // which Call turns into status 0.
                if (ans == "trust") OpcCerts.Trust(cert);
                else if (ans == "once") OpcCerts.Accepted[tp] = true;
                else { OpcCerts.Reject(cert); throw new InvalidOperationException(why + ": not trusted (Cancel)"); }
                hub.Log(c.Name + ": the certificate of " + u.Host + ":" + u.Port + " "
                    + (ans == "trust" ? "trusted, kept on this PC" : "accepted until MeltaVik closes"));
            }
            finally { askLock.Release(); }
        }

        static RestClient()
        {
            // Runs once per process; every RestClient shares this client and its certificate
            // callback.
            var h = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseProxy = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = CheckCertificate, // one policy: Windows, the lists, then the question
            });
            h.Timeout = Timeout.InfiniteTimeSpan; // every call carries its own, from the block
            http = h;
            // Created here together with http, before any instance can call TrustOrFail.
            askLock = new SemaphoreSlim(1, 1);
        }

        readonly CommHub hub;
        Config cfg;
        volatile bool disposed;
        string secret; // the Password, once looked up or asked; null until then
        string token;  // OAuth2 only: the bearer, until shortly before its own expiry
        /// <summary>
        /// UTC time after which Token fetches again, even though token is still set.
        /// </summary>
        DateTime tokenUntil;

        public RestClient(CommHub hub, Config c)
        {
            this.hub = hub;
            cfg = c;
            Uri u;
            // A bad Base only reports an error; the object is still built, and each call reports
            // its own failure as status 0.
            if (!Uri.TryCreate(c.Base, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https"))
            {
                State("error", "BaseUrl is not an http:// or https:// address: " + c.Base);
                return;
            }
            State("ready", c.Base + (c.Auth != "none" ? " (" + c.Auth + ")" : ""));
        }

        public void Update(Config c)
        {
            // a different server or login: the secret is looked up again
            if (c.Auth != cfg.Auth || c.User != cfg.User || c.Base != cfg.Base || c.TokenUrl != cfg.TokenUrl)
            {
                secret = null;
                token = null; // a token is valid on the server it was given by, not on the next one asked for
            }
            cfg = c;
        }

        /// <summary>The remembered secret and token are dropped: the next call looks them up again.</summary>
        public void Forget()
        {
            secret = null;
            token = null;
        }

        public void OnCall(JObject m)
        {
            Task.Run(() => Call(m)); // the read loop must not wait for the network
        }

        async Task Call(JObject m)
        {
            // One config for the whole call, even if Update runs during one of its awaits.
            var c = cfg;
            var id = m["id"];
            // The id is set before anything can fail, so even an error reply reaches the right
            // question in the model.
            var answer = new JObject { ["op"] = "rr", ["b"] = c.Name, ["id"] = id };
            try
            {
                // Base ".../api/" with path "v1" gives ".../api/v1". A path the message leaves out
                // becomes "/", which Join appends as a trailing "/".
                var url = Join(c.Base, (string)m["path"] ?? "/");
                var u = new Uri(url);
                var why = CommHub.DeniedPort(u.Port);
                if (why != null) throw new InvalidOperationException(why);
                bool renewed = false; // an expired OAuth2 token gets one fresh one and one retry
                bool asked = false;   // one "do you trust it?" per call is plenty
                // Each flag allows at most one extra round, one for a trust question and one for a
                // token renewal. So by the third attempt every path either breaks with an answer
                // or throws.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // A fresh Seen for each attempt, so a certificate recorded earlier cannot
                    // trigger a second question.
                    var seen = new Seen();
                    // The Timeout covers the token fetch and the send of this one attempt; running
                    // out raises OperationCanceledException, which is reported as "no answer
                    // within".
                    using (var cts = new CancellationTokenSource(c.Timeout))
                    using (var rq = new HttpRequestMessage(new HttpMethod(((string)m["method"] ?? "GET").ToUpperInvariant()), u))
                    {
                        rq.Properties[SeenKey] = seen; // the certificate callback's memory
                        var body = (string)m["body"] ?? "";
                        // An empty body sends no content at all, and so no Content-Type.
                        if (body.Length > 0)
                            rq.Content = new StringContent(body, System.Text.Encoding.UTF8, MediaOf((string)m["type"]));
                        // Configured headers go first and the message's headers follow;
                        // TryAddWithoutValidation adds a second value rather than replacing the
                        // first.
                        foreach (var kv in HeaderList(c.Headers))
                            rq.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                        if (m["headers"] is JObject hs)
                            foreach (var kv in hs.Properties())
                                rq.Headers.TryAddWithoutValidation(kv.Name, (string)kv.Value ?? "");
                        // Runs on every attempt, so a renewed token or a trusted certificate from
                        // the round before is used straight away.
                        await Authorize(c, rq, cts.Token).ConfigureAwait(false);
                        HttpResponseMessage resp;
                        try { resp = await http.SendAsync(rq, cts.Token).ConfigureAwait(false); }
                        catch (HttpRequestException) when (seen.Cert != null && !asked)
                        {
                            asked = true;
                            resp = null; // ask, go round once more
                        }
                        if (resp == null)
                        {
                            // Returns once the certificate is accepted, and the loop sends again;
                            // a refusal throws and ends the call.
                            await TrustOrFail(c, u, seen).ConfigureAwait(false);
                            continue;
                        }
                        using (resp)
                        {
                            // The first 401 under OAuth2 drops the token and sends again with a
                            // fresh one; a second 401 goes back to the model unchanged.
                            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                && c.Auth == "OAuth2 client credentials" && !renewed)
                            {
                                token = null; // the server forgot or revoked it: fetch a new one, once
                                renewed = true;
                                continue;
                            }
                            answer["status"] = (int)resp.StatusCode;
                            answer["body"] = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var hs2 = new JObject();
                            // Names are lower-cased and multiple values joined with ", "; a
                            // content header with the same name as a response header overwrites
                            // it.
                            foreach (var kv in resp.Headers.Concat(resp.Content.Headers))
                                hs2[kv.Key.ToLowerInvariant()] = string.Join(", ", kv.Value);
                            answer["headers"] = hs2;
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                answer["status"] = 0;
                answer["error"] = "no answer within " + c.Timeout + " ms";
            }
            catch (Exception e)
            {
                answer["status"] = 0;
                answer["error"] = Why(e);
            }
            // After Dispose a finished call sends nothing back to the hub.
            if (!disposed) hub.Send(answer);
        }

        async Task Authorize(Config c, HttpRequestMessage rq, CancellationToken ct)
        {
            if (c.Auth == "none") return;
            // A single read of the field, so a concurrent Forget cannot clear it halfway.
            var s = secret;
            if (s == null)
            {
                // OAuth2 keys its secret to the token URL, the others to the base URL
                s = await RestSecrets.Get(hub, "rest:" + (c.Auth == "OAuth2 client credentials" && c.TokenUrl.Length > 0 ? c.TokenUrl : c.Base), c.User, c.Name).ConfigureAwait(false);
                secret = s;
            }
            // A declined login question, or no question possible, fails the call with this text
            // instead of sending without credentials.
            if (string.IsNullOrEmpty(s))
                throw new InvalidOperationException(c.Name + " has no secret yet (Auth " + c.Auth + "): the program asks for it on this PC");
            if (c.Auth == "bearer token")
                rq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s);
            else if (c.Auth == "API key")
                rq.Headers.TryAddWithoutValidation(c.KeyHeader, s);
            else if (c.Auth == "basic")
                rq.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(c.User + ":" + s)));
            else if (c.Auth == "OAuth2 client credentials")
                rq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token(c, ct).ConfigureAwait(false));
        }

        /// <summary>The one fetched token, until shortly before its own "expires_in" - or until
        /// the server said 401 (one fresh one, one retry).</summary>
        async Task<string> Token(Config c, CancellationToken ct)
        {
            // The cached token is reused until tokenUntil; Call and Forget clear it earlier by
            // setting it to null.
            if (token != null && DateTime.UtcNow < tokenUntil) return token;
            if (c.TokenUrl.Length == 0)
                throw new InvalidOperationException(c.Name + ": OAuth2 needs a TokenUrl");
            // Client credentials grant: User serves as client_id and the cached secret as
            // client_secret.
            var form = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("client_id", c.User),
                new KeyValuePair<string, string>("client_secret", secret),
            };
            if (c.Scope.Length > 0)
                form.Add(new KeyValuePair<string, string>("scope", c.Scope));
            using (var resp = await http.PostAsync(c.TokenUrl,
                new FormUrlEncodedContent(form), ct).ConfigureAwait(false))
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException("the token server said " + (int)resp.StatusCode
                        + ": " + (text.Length > 200 ? text.Substring(0, 200) : text));
                var m = JObject.Parse(text);
                token = (string)m["access_token"];
                if (string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("the token server gave no access_token");
                // expires_in minus 30 s, but at least 30 s: 3600 gives 3570, 45 gives 30, and a
                // missing value gives 3570.
                tokenUntil = DateTime.UtcNow.AddSeconds(Math.Max(30, (m.Value<int?>("expires_in") ?? 3600) - 30));
                return token;
            }
        }

        /// <summary>
        /// Exactly one slash joins the two: "x/" with "a" and "x" with "/a" both give "x/a"; an
        /// empty path returns Base without its trailing slashes.
        /// </summary>
        public static string Join(string b, string path)
        {
            var left = (b ?? "").TrimEnd('/');
            var right = (path ?? "");
            return right.Length == 0 ? left : left + (right.StartsWith("/") ? "" : "/") + right;
        }

        static string MediaOf(string type)
        {
            // Parameters are cut off, so "text/plain; charset=utf-8" becomes "text/plain"; null or
            // empty falls back to JSON. The charset comes from StringContent's UTF-8 encoding.
            var t = (type ?? "application/json").Split(';')[0].Trim();
            return t.Length > 0 ? t : "application/json";
        }

        /// <summary>"name: value; name: value" -> pairs. Parts without a name are skipped.</summary>
        public static IEnumerable<KeyValuePair<string, string>> HeaderList(string text)
        {
            // "A: 1; B: 2" yields (A, 1) and (B, 2). Line breaks also split parts, so a value can
            // never contain ';'. "x" and ": v" are skipped, because the colon must come after at
            // least one character.
            foreach (var part in (text ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf(':');
                if (i > 0) yield return new KeyValuePair<string, string>(part.Substring(0, i).Trim(), part.Substring(i + 1).Trim());
            }
        }

        static string Why(Exception ex)
        {
            var e = ex; // unwind the wrappers to what actually stopped
            while (e.InnerException != null && (e is HttpRequestException || e is AggregateException)) e = e.InnerException;
            if (e is AuthenticationException) return "the server's certificate is not trusted by Windows: " + e.Message;
            if (e is WebException w && w.Status == WebExceptionStatus.ConnectFailure) return "nobody answers at that address (" + w.Message + ")";
            return e.Message;
        }

        void State(string st, string msg)
        {
            hub.Log(cfg.Name + ": " + st + " - " + msg);
            hub.Send(new JObject
            {
                ["op"] = "sstate", ["b"] = cfg.Name, ["state"] = st, ["msg"] = msg, ["clients"] = 0,
            });
        }

        /// <summary>
        /// Only suppresses later replies; the shared HttpClient stays open for the other clients.
        /// </summary>
        public void Dispose() { disposed = true; }

        public sealed class Config
        {
            public string Name, Base;
            public string Auth = "none";
            public string User = "", KeyHeader = "X-API-Key", TokenUrl = "", Scope = "", Headers = "";
            public int Timeout = 5000;
            /// <summary>
            /// Base is trimmed; Timeout has the same 100 ms floor and 5000 default as the server's.
            /// </summary>
            public static Config Parse(JObject o)
            {
                return new Config
                {
                    Name = (string)o["name"],
                    Base = ((string)o["base"] ?? "").Trim(),
                    Auth = (string)o["auth"] ?? "none",
                    User = (string)o["user"] ?? "",
                    KeyHeader = (string)o["keyHeader"] ?? "X-API-Key",
                    TokenUrl = (string)o["tokenUrl"] ?? "",
                    Scope = (string)o["scope"] ?? "",
                    Headers = (string)o["headers"] ?? "",
                    Timeout = Math.Max(100, o.Value<int?>("timeout") ?? 5000),
                };
            }
        }

        /// <summary>
        /// A mailbox for one attempt: the certificate callback fills it through the request's
        /// Properties, and Call reads it after the send fails.
        /// </summary>
        sealed class Seen
        {
            public System.Security.Cryptography.X509Certificates.X509Certificate2 Cert;
            public System.Net.Security.SslPolicyErrors Errors;
        }
    }

    /// <summary>
    /// A block's secret: from the stored logins, else asked through the program's login
    /// question. Calls that need the same address and user while a question is open wait on
    /// that one question.
    /// </summary>
    internal static class RestSecrets
    {
        // the questions in flight, by address and user: a call that finds nothing stored while
        // a question is open waits on it instead of asking again
        static readonly ConcurrentDictionary<string, Task<string>> asking = new ConcurrentDictionary<string, Task<string>>();

        /// <summary>
        /// A stored login comes first. Otherwise callers asking for the same key and user share one
        /// question. With no AskLogin the result is null, which makes callers report that there is
        /// no secret.
        /// </summary>
        public static Task<string> Get(CommHub hub, string key, string user, string block)
        {
            var s = Logins.Get(key, user ?? "");
            if (s != null) return Task.FromResult(s);
            if (hub.AskLogin == null) return Task.FromResult<string>(null); // no window to ask from (a test run of the exe)
            // The key and the user are joined by a newline, so each pair gets its own slot.
            var k = key + "\n" + user;
            var t = asking.GetOrAdd(k, x => Ask(hub, key, user ?? "", block));
            // The entry is removed only while it still holds this very task, because the
            // collection's Remove matches the value as well. Once the question ends, the next call
            // starts fresh.
            t.ContinueWith(_ => ((ICollection<KeyValuePair<string, Task<string>>>)asking)
                .Remove(new KeyValuePair<string, Task<string>>(k, t)), TaskContinuationOptions.ExecuteSynchronously);
            return t;
        }

        static async Task<string> Ask(CommHub hub, string key, string user, string block)
        {
            var a = await hub.AskLogin(new LoginQuestion { Block = block, Address = key, User = user }).ConfigureAwait(false);
            if (a == null) return null; // Cancel: the call asks again next time
            // Remember is passed on to Logins.Put, which decides whether the password is kept for
            // later runs.
            Logins.Put(key, user, a.Password, a.Remember);
            return a.Password;
        }

        /// <summary>Compare without saying where they differ: a server that answers a wrong guess
        /// sooner than a right one tells the guess how far it was.</summary>
        public static bool Same(string a, string b)
        {
            var x = System.Text.Encoding.UTF8.GetBytes(a ?? "");
            var y = System.Text.Encoding.UTF8.GetBytes(b ?? "");
            // Different lengths already make r nonzero. The loop always runs over all of x,
            // wherever a difference lies, and i % y.Length keeps the index inside y when y is
            // shorter; an empty y is read as zeros. "ab" against "ab" gives 0; "ab" against "abc" gives
            // 2 ^ 3 = 1.
            int r = x.Length ^ y.Length;
            for (int i = 0; i < x.Length; i++) r |= x[i] ^ (y.Length > 0 ? y[i % y.Length] : 0);
            return r == 0;
        }
    }
}
