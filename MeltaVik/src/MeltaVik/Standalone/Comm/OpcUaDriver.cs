/*
 * Opens an OPC UA session to a controller and then reads, writes and inspects its variables by
 * node id. ConnectAsync asks the server for its endpoints without security and picks one. It then
 * settles trust in the server certificate and the login token, opens the channel and session,
 * loads the namespace table and resolves every signal's address. A static lock makes concurrent
 * drivers ask the person one question at a time. ReadAsync, WriteAsync and PeekAsync go through
 * Call, which needs the client set by ConnectAsync and cleared by Close; per-signal failures land
 * in Problems instead of failing the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibUA;
using LibUA.Core;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>An OPC UA client of its own, OPC UA Binary over opc.tcp on LibUA. The
    /// server is asked which endpoints it offers and the one with the chosen security
    /// is taken. Its certificate is checked against the trusted ones or put to the
    /// person. The login comes from the configuration, from the stored logins or
    /// from the person.</summary>
    public sealed class OpcUaDriver : Driver
    {
        /// <summary>
        /// Loads the application certificate off the calling thread, so a caller can show or export
        /// it without connecting.
        /// </summary>
        public static Task<X509Certificate2> OwnCertificate()
        {
            return Task.Run(() => OpcCerts.Own("MeltaVik", null).Certificate);
        }

        /// <summary>
        /// Static, so it is shared by every driver in the process: only one trust or password
        /// question is open at a time, and a waiting driver rechecks after getting the lock.
        /// </summary>
        private static readonly SemaphoreSlim askLock = new SemaphoreSlim(1, 1);

        /// <summary>Seconds the client waits for the server to answer.</summary>
        private const int WaitSeconds = 10;

        /// <summary>
        /// Order is preference, and the array index is used as a rank. Under Sign or
        /// SignAndEncrypt, an endpoint or user token whose policy is not in here is not chosen by
        /// rank.
        /// </summary>
        private static readonly string[] Strongest = new string[]
        {
            PolicyUri(SecurityPolicy.Basic256Sha256), PolicyUri(SecurityPolicy.Basic256),
            PolicyUri(SecurityPolicy.Basic128Rsa15)
        };

        /// <summary>
        /// The array index equals the OPC UA built-in type id, e.g. index 1 is Boolean and index 11
        /// is Double.
        /// </summary>
        private static readonly string[] BuiltIn = new string[]
        {
            "Null", "Boolean", "SByte", "Byte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64",
            "Float", "Double", "String", "DateTime", "Guid", "ByteString", "XmlElement", "NodeId",
            "ExpandedNodeId", "StatusCode", "QualifiedName", "LocalizedText", "ExtensionObject",
            "DataValue", "Variant", "DiagnosticInfo"
        };

        /// <summary>
        /// Indexed by namespace number, as the server reports it. It stays empty until ConnectAsync
        /// has read it, so every nsu= address fails before then.
        /// </summary>
        private string[] namespaces = new string[0];
        private UaClient client;
        /// <summary>
        /// Caches parsed node ids by their address after nsu= rewriting, including failed parses
        /// stored as null. It is cleared on connect and refresh because the server's namespace
        /// numbers may differ between sessions.
        /// </summary>
        private readonly Dictionary<string, NodeId> nodes = new Dictionary<string, NodeId>();
        private string status = "";
        /// <summary>
        /// The user name of the current login, or empty when anonymous. Identity and AskedIdentity
        /// set it before ActivateSession, and Refused reads it to judge a failed login.
        /// </summary>
        private string who = "";

        /// <summary>
        /// In an OPC UA status code the top bit marks Bad severity; Good and Uncertain codes pass
        /// as not bad.
        /// </summary>
        private static bool Bad(uint code)
        {
            return (code & 0x80000000u) != 0u;
        }

        /// <summary>
        /// A missing status code counts as not bad.
        /// </summary>
        private static bool Bad(uint? code)
        {
            return code.HasValue && Bad(code.Value);
        }

        /// <summary>
        /// Named codes print by their enum name; any other code prints as eight hex digits, e.g.
        /// 0x80AB0000 gives "0x80AB0000".
        /// </summary>
        private static string Code(uint code)
        {
            if (!Enum.IsDefined(typeof(StatusCode), code)) { return "0x" + code.ToString("X8"); }
            return ((StatusCode)code).ToString();
        }

        private static string Code(StatusCode code)
        {
            return Code((uint)code);
        }

        public override async Task ConnectAsync(CancellationToken ct)
        {
            // The own certificate is loaded first because both the endpoint query and the session
            // client present it.
            var own = await Task.Run(() => OpcCerts.Own("MeltaVik", null), ct);
            string addr = (Cfg.Address ?? "").Trim();
            if (!addr.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase)) { addr = "opc.tcp://" + addr; }
            Uri url = new Uri(addr);
            string host = url.DnsSafeHost;
            int port = url.Port > 0 ? url.Port : 4840;
            // Any Security text other than the two named ones means no security.
            var mode = Cfg.Security == "Sign" ? MessageSecurityMode.Sign
                : Cfg.Security == "Sign & encrypt" ? MessageSecurityMode.SignAndEncrypt
                : MessageSecurityMode.None;

            var ep = await Endpoint(own, host, port, mode, ct);

            // Only the leaf of the server's certificate chain is kept. It is passed both to the
            // trust check and to OpenSecureChannel.
            byte[] leaf = OpcCerts.Leaf(ep.ServerCertificate);
            X509Certificate2 server = (leaf == null || leaf.Length == 0)
                ? null : new X509Certificate2(leaf);
            if (mode == MessageSecurityMode.None)
            {
                // nothing is signed, so the certificate is only noted
                if (server != null) { OpcCerts.Passed[server.Thumbprint] = true; }
            }
            else
            {
                await TrustServer(server, ep, ct);
            }

            object token;
            SecurityPolicy? tokenPolicy;
            // A null token here means a user is named but no usable password is on file. An
            // identity the server cannot take at all has already thrown.
            Identity(ep, ct, out token, out tokenPolicy);
            if (token == null)
            {
                // a named token exists and no login is on file: ask the person and keep what he gives
                token = await AskedIdentity(ep, ct);
                tokenPolicy = TokenPolicy(ep);
            }

            // The channel policy comes from the chosen endpoint, not from the configuration.
            SecurityPolicy policy = Policy(ep.SecurityPolicyUri);
            var c = new UaClient(host, port, own);
            try
            {
                // The four steps must run in this order: the transport, then the secure channel,
                // then the session, then the activation with the login token. Each failure throws
                // with a message tailored by step, and Refused reads who for the login step.
                await Task.Run(() =>
                {
                    StatusCode sc = c.Connect();
                    if (sc != StatusCode.Good) { throw new Exception(Unreached(host, port, sc)); }
                    sc = c.OpenSecureChannel(mode, policy, leaf);
                    if (sc != StatusCode.Good) { throw new Exception(Refused((uint)sc, mode, "channel")); }
                    var app = new ApplicationDescription(own.AppUri, "urn:meltavik",
                        new LocalizedText("MeltaVik"), ApplicationType.Client, null, null, null);
                    sc = c.CreateSession(app, "MeltaVik " + Cfg.Name, 6);
                    if (sc != StatusCode.Good) { throw new Exception(Refused((uint)sc, mode, "session")); }
                    sc = c.ActivateSession(token, new string[] { "en" }, tokenPolicy);
                    if (sc != StatusCode.Good) { throw new Exception(Refused((uint)sc, mode, "login")); }
                }, ct);
            }
            catch (Exception) { try { c.Dispose(); } catch (Exception) { } throw; }
            // client must be set before Namespaces, because the read goes through Call, which uses
            // client.
            client = c;
            namespaces = await Namespaces(ct);
            // No security and no user gives an empty status. Otherwise the result reads, e.g.,
            // "Sign & encrypt Basic256Sha256, user op", or "no security, user op".
            status = (mode == MessageSecurityMode.None && who.Length == 0) ? ""
                : (mode == MessageSecurityMode.None ? "no security" : ModeName(mode) + " " + PolicyName(ep.SecurityPolicyUri))
                  + (who.Length > 0 ? ", user " + who : "");
            nodes.Clear();
            Problems.Clear();
            // Signals are resolved only after the namespace table is loaded, so nsu= addresses get
            // this server's numbers.
            foreach (Signal s in Cfg.Signals) { Node(s); }
        }

        public override string Status { get { return status; } }

        private static string PolicyUri(SecurityPolicy p) { return Types.SLSecurityPolicyUris[(int)p]; }

        /// <summary>
        /// An exact match of the URI at index 1 or above maps to that enum value. A null or empty
        /// URI gives None, and any other URI, including one found at index 0, gives Invalid.
        /// </summary>
        private static SecurityPolicy Policy(string uri)
        {
            int i = Array.IndexOf(Types.SLSecurityPolicyUris, uri ?? "");
            return i > 0 ? (SecurityPolicy)i : (string.IsNullOrEmpty(uri) ? SecurityPolicy.None : SecurityPolicy.Invalid);
        }

        private static string ModeName(MessageSecurityMode m)
        {
            return m == MessageSecurityMode.SignAndEncrypt ? "Sign & encrypt" : m == MessageSecurityMode.Sign ? "Sign" : "None";
        }

        /// <summary>
        /// Takes the text after the last '#', e.g. ".../SecurityPolicy#Basic256" gives "Basic256".
        /// A URI with no '#' is returned whole.
        /// </summary>
        private static string PolicyName(string uri)
        {
            int i = (uri ?? "").LastIndexOf('#');
            return i < 0 ? (uri ?? "") : uri.Substring(i + 1);
        }

        private static string Unreached(string host, int port, StatusCode st)
        {
            return "no OPC UA server answers at " + host + ":" + port + " (" + Code((uint)st) + "): is the server running, the address and port right, a firewall in the way?";
        }

        /// <summary>The endpoints the server lists, asked over a channel without
        /// security; of those on opc.tcp with the chosen security mode the one with
        /// the strongest policy MeltaVik speaks is taken, then the one with the
        /// highest security level.</summary>
        private async Task<EndpointDescription> Endpoint(OwnCert own, string host, int port,
            MessageSecurityMode mode, CancellationToken ct)
        {
            // Endpoints whose URL is not opc.tcp are dropped before selection, since the client
            // speaks only that transport.
            var eps = (await Task.Run(() =>
            {
                // a channel with no security and no certificate is all the asking takes
                using (var c = new UaClient(host, port, own))
                {
                    StatusCode sc = c.Connect();
                    if (sc != StatusCode.Good) { throw new Exception(Unreached(host, port, sc)); }
                    sc = c.OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
                    if (sc != StatusCode.Good)
                    {
                        throw new Exception("the server at " + host + ":" + port + " opened no channel to ask for its endpoints (" + Code((uint)sc) + ")");
                    }
                    EndpointDescription[] r;
                    sc = c.GetEndpoints(out r, new string[] { "en" });
                    // The query channel is closed before its result is checked; a failing
                    // Disconnect does not hide the GetEndpoints result.
                    try { c.Disconnect(); } catch (Exception) { }
                    if (sc != StatusCode.Good)
                    {
                        throw new Exception("the server at " + host + ":" + port + " did not list its endpoints (" + Code((uint)sc) + ")");
                    }
                    return r ?? new EndpointDescription[0];
                }
            }, ct)).Where(e => (e.EndpointUrl ?? "").StartsWith("opc.tcp", StringComparison.OrdinalIgnoreCase)).ToList();

            // Worked example with mode SignAndEncrypt and two endpoints: Basic256 at level 3 and
            // Basic256Sha256 at level 1. Basic256Sha256 has rank 0 in Strongest and wins, because
            // security level only breaks ties between equal ranks.
            string none = PolicyUri(SecurityPolicy.None);
            // of the endpoints with the chosen security: the strongest policy MeltaVik
            // speaks first, then the highest security level the server gives
            var best = eps.Where(e => e.SecurityMode == mode
                && (mode == MessageSecurityMode.None ? e.SecurityPolicyUri == none
                    : Array.IndexOf(Strongest, e.SecurityPolicyUri) >= 0))
                .OrderBy(e => mode == MessageSecurityMode.None ? 0 : Array.IndexOf(Strongest, e.SecurityPolicyUri))
                .ThenByDescending(e => e.SecurityLevel)
                .FirstOrDefault();
            if (best == null)
            {
                // say what it offers instead of failing the connection in silence
                string offers = string.Join("; ", eps.GroupBy(e => e.SecurityMode).OrderBy(g => g.Key)
                    .Select(g => ModeName(g.Key) + (g.Key == MessageSecurityMode.None ? ""
                        : " (" + string.Join(", ", g.Select(e => PolicyName(e.SecurityPolicyUri)).Distinct()) + ")")));
                throw new Exception(
                    (mode == MessageSecurityMode.None ? "the server has no endpoint without security (Security None)"
                        : "the server has no endpoint with Security " + ModeName(mode)
                            + " that MeltaVik speaks (Basic256Sha256, Basic256, Basic128Rsa15)")
                    + " - it offers " + (offers.Length > 0 ? offers : "no opc.tcp endpoint") + ": set Security to one of them");
            }
            return best;
        }

        /// <summary>Whether the server's certificate is trusted: already accepted, in
        /// the trusted store, let through by the configuration, or asked of the person.</summary>
        private async Task TrustServer(X509Certificate2 server, EndpointDescription ep, CancellationToken ct)
        {
            // A secured endpoint without a certificate can't be trusted, so this fails at once.
            if (server == null) { throw new Exception("the server sent no certificate for its endpoint with security"); }
            string tp = server.Thumbprint;
            // Accepted, once set, skips every later check for this thumbprint for the rest of the
            // run.
            if (OpcCerts.Accepted.ContainsKey(tp)) { return; }
            if (OpcCerts.In("trusted", tp)) { OpcCerts.Accepted[tp] = true; return; }
            // Trust "any" and unsecured connections only record the thumbprint in Passed. It is
            // not made Accepted, so the check runs again on the next connect.
            if (Cfg.Trust == "any") { OpcCerts.Passed[tp] = true; return; }
            string why = "MeltaVik does not trust the server's certificate \"" + OpcCerts.Name(server) + "\" (thumbprint " + tp + ")";
            string later = " - trust it with Certificates... in the Connection block, or set ServerCert to accept any";
            // A "no" given earlier in this run is not asked again, so several blocks that
            // reconnect don't keep prompting.
            if (OpcCerts.Declined.ContainsKey(tp))
            {
                throw new Exception(why + ": you said no in this run" + later);
            }
            var ask = Hub == null ? null : Hub.AskTrust;
            // Without an AskTrust handler there is no one to ask, so an unknown certificate fails
            // the connection.
            if (ask == null) { throw new Exception(why + " yet" + later); }
            await askLock.WaitAsync(ct);
            try
            {
                // a second block to the same server asks once for both
                if (OpcCerts.Accepted.ContainsKey(tp)) { return; }
                if (OpcCerts.In("trusted", tp)) { OpcCerts.Accepted[tp] = true; return; }
                if (OpcCerts.Declined.ContainsKey(tp))
                {
                    throw new Exception(why + ": you said no in this run" + later);
                }
                // Any answer other than "trust" (stored for good) or "once" (accepted for this run
                // only) rejects the certificate and fails the connection.
                string how = await ask(new TrustQuestion { Block = Cfg.Name, Address = Cfg.Address,
                    Mode = ModeName(ep.SecurityMode), Policy = PolicyName(ep.SecurityPolicyUri), Certificate = server });
                if (how == "trust") { OpcCerts.Trust(server); }
                else if (how == "once") { OpcCerts.Accepted[tp] = true; }
                else { OpcCerts.Reject(server); throw new Exception(why + ": not trusted (Cancel)" + later); }
            }
            finally { askLock.Release(); }
        }

        /// <summary>The token to log in with: anonymous, or a user name out of the
        /// Options or the Connection block with its password; no token when the
        /// password for the user in the Connection block has to be asked for.</summary>
        private void Identity(EndpointDescription ep, CancellationToken ct, out object token,
            out SecurityPolicy? tokenPolicy)
        {
            // An endpoint that lists no user token policies is treated as offering none, so both
            // anonymous and named come out null.
            UserTokenPolicy anonymous = (ep.UserIdentityTokens ?? new UserTokenPolicy[0]).FirstOrDefault(t => t.TokenType == UserTokenType.Anonymous);
            UserTokenPolicy named = NamedToken(ep);
            string user = Cfg.User ?? "";
            string address = Cfg.Address;
            // who and both outputs are reset first, so a return without a token leaves them empty.
            who = "";
            token = null;
            tokenPolicy = null;
            // With no User in the Connection block, a user= entry in the Options is tried first,
            // then anonymous.
            if (user.Length == 0)
            {
                string puser = Cfg.Opt("user", "");
                if (puser.Length > 0)
                {
                    // a login out of the Options block: only with a token that takes a user name
                    if (named == null)
                    {
                        throw new Exception("the server takes no user name and password on this endpoint (Security " + ModeName(ep.SecurityMode) + "): take user= out of the Options");
                    }
                    who = puser;
                    token = UserToken(ep, named, puser, Cfg.Opt("password", ""), out tokenPolicy);
                }
                else if (anonymous == null && named != null)
                {
                    // no anonymous token: a user has to be named
                    throw new Exception("the server lets no anonymous user in: give User in the Connection block (the password is asked for)");
                }
                else { token = new UserIdentityAnonymousToken(anonymous != null ? anonymous.PolicyId : "0"); }
                return;
            }
            if (named == null)
            {
                throw new Exception("the server takes no user name and password on this endpoint (Security " + ModeName(ep.SecurityMode) + "): clear User"
                    + (anonymous != null ? " to connect anonymously" : ""));
            }
            string pw = Logins.Get(address, user);
            // A missing password or one the server refused last time returns no token, so
            // ConnectAsync goes on to ask the person.
            if (pw == null || Logins.Refused(address, user)) { return; }
            who = user;
            token = UserToken(ep, named, user, pw, out tokenPolicy);
        }

        /// <summary>A person is asked for a named login the server takes and Logins
        /// has no right one on file. Refusal and "no" are both stops, said apart.</summary>
        private async Task<object> AskedIdentity(EndpointDescription ep, CancellationToken ct)
        {
            UserTokenPolicy named = NamedToken(ep);
            SecurityPolicy? ignore;
            // The result is discarded. The call only makes sure the token's policy is one the
            // client speaks, and throws before anyone is asked for a password that could not be
            // sent.
            UserToken(ep, named, "", "", out ignore);
            string user = Cfg.User ?? "";
            string address = Cfg.Address;
            // The wording depends on whether the stored password was refused by the server or
            // there is none.
            string none = Logins.Refused(address, user) ? "the server refused " + user + "'s password"
                : "no password for user " + user + " on this PC";
            if (Logins.Declined(address, user))
            {
                throw new Exception(none + " (Cancel): give it with Password... in the Connection block");
            }
            var ask = Hub == null ? null : Hub.AskLogin;
            if (ask == null) { throw new Exception(none + ": give it with Password... in the Connection block"); }
            await askLock.WaitAsync(ct);
            string pw;
            try
            {
                // Checked again under the lock: another block may have stored the password while
                // this one waited.
                pw = Logins.Get(address, user);
                if (pw == null || Logins.Refused(address, user))
                {
                    if (Logins.Declined(address, user))
                    {
                        throw new Exception(none + " (Cancel): give it with Password... in the Connection block");
                    }
                    var a = await ask(new LoginQuestion { Block = Cfg.Name, Address = address, User = user, Refused = Logins.Refused(address, user) });
                    // A null answer means Cancel. It is recorded so this run stops asking for this
                    // address and user.
                    if (a == null) { Logins.Decline(address, user); throw new Exception(none + " (Cancel): give it with Password... in the Connection block"); }
                    // The password is stored before the login is tried. A wrong one is flagged
                    // later by Refused through Logins.Refuse.
                    Logins.Put(address, user, a.Password, a.Remember);
                    pw = a.Password;
                }
            }
            finally { askLock.Release(); }
            who = user;
            return UserToken(ep, named, user, pw, out ignore);
        }

        /// <summary>A name and password sent the way this token says: RSA-15 under
        /// Basic128Rsa15, RSA-OAEP under the other policies, clear text under None.</summary>
        private static UserIdentityUsernameToken UserToken(EndpointDescription ep, UserTokenPolicy t,
            string user, string password, out SecurityPolicy? tokenPolicy)
        {
            // A token's own policy URI takes precedence; an empty one falls back to the endpoint's
            // policy.
            string pu = !string.IsNullOrEmpty(t.SecurityPolicyUri) ? t.SecurityPolicyUri : ep.SecurityPolicyUri;
            SecurityPolicy p = Policy(pu);
            if (p == SecurityPolicy.Invalid)
            {
                throw new Exception("the server wants the password encrypted with " + PolicyName(pu)
                    + ", which MeltaVik does not speak (Basic256Sha256, Basic256, Basic128Rsa15)");
            }
            // a token's own policy overrides the endpoint's, and even None keeps it: the password then goes in the clear
            tokenPolicy = p == SecurityPolicy.None ? (SecurityPolicy?)null : p;
            // These are the XML Encryption algorithm URIs for RSA PKCS#1 v1.5 and RSA-OAEP. A null
            // algorithm sends the UTF-8 password bytes unencrypted.
            string alg = p == SecurityPolicy.Basic128Rsa15 ? "http://www.w3.org/2001/04/xmlenc#rsa-1_5"
                : (p == SecurityPolicy.None ? null : "http://www.w3.org/2001/04/xmlenc#rsa-oaep");
            return new UserIdentityUsernameToken(t.PolicyId, user, Encoding.UTF8.GetBytes(password ?? ""), alg);
        }

        /// <summary>The token that takes a user name: the one with the strongest
        /// policy MeltaVik speaks, then one under None, otherwise the first.</summary>
        private static UserTokenPolicy NamedToken(EndpointDescription ep)
        {
            var named = (ep.UserIdentityTokens ?? new UserTokenPolicy[0]).Where(t => t.TokenType == UserTokenType.UserName).ToArray();
            UserTokenPolicy best = null;
            int ken = int.MaxValue;
            foreach (var t in named)
            {
                string pu = !string.IsNullOrEmpty(t.SecurityPolicyUri) ? t.SecurityPolicyUri : ep.SecurityPolicyUri;
                int i = Array.IndexOf(Strongest, pu);
                // Ranks 0 to 2 come from Strongest, None ranks 3, and anything else ranks
                // int.MaxValue. Worked example: tokens under Basic256 (rank 1) and None (rank 3)
                // give the Basic256 one. Since only a rank below the current best is taken, tokens
                // that are all unsupported leave best null, and the first named token is returned.
                if (i < 0) { i = Policy(pu) == SecurityPolicy.None ? Strongest.Length : int.MaxValue; }
                if (i < ken) { best = t; ken = i; }
            }
            return best ?? named.FirstOrDefault();
        }

        /// <summary>The policy the named login's password is sent under, or none when
        /// it goes in the clear.</summary>
        private static SecurityPolicy? TokenPolicy(EndpointDescription ep)
        {
            UserTokenPolicy named = NamedToken(ep);
            if (named == null) { return null; }
            // An Invalid policy maps to no token policy, the same as None.
            SecurityPolicy p = Policy(!string.IsNullOrEmpty(named.SecurityPolicyUri) ? named.SecurityPolicyUri : ep.SecurityPolicyUri);
            return (p == SecurityPolicy.None || p == SecurityPolicy.Invalid) ? (SecurityPolicy?)null : p;
        }

        /// <summary>A server refuses with its own words for its own reasons, which
        /// does not tell why MeltaVik was turned away - so first what it says, then
        /// what to do about it.</summary>
        private string Refused(uint c, MessageSecurityMode mode, string step)
        {
            string till = Code(c);
            // BadUserAccessDenied, BadIdentityTokenRejected, BadIdentityTokenInvalid
            if (c == 0x801F0000u || c == 0x80210000u
                || c == 0x80200000u || (step == "login" && who.Length > 0))
            {
                // Logins.Refuse marks the stored password as refused. On the next connect Identity
                // then returns no token, and the person is asked again.
                if ((Cfg.User ?? "").Length > 0) { Logins.Refuse(Cfg.Address, Cfg.User); return "the server refused user " + Cfg.User + " (" + till + "): a wrong user name or password? The next try asks for the password again - or Password... in the Connection block"; }
                if (who.Length > 0) { return "the server refused user " + who + " (" + till + "): give User in the Connection block and its password with Password..."; }
                return "the server lets no anonymous user in (" + till + "): give User in the Connection block";
            }
            // BadCertificateTimeInvalid, BadCertificateIssuerTimeInvalid
            if (c == 0x80140000u || c == 0x80150000u)
            {
                return "a certificate is out of its validity time (" + till + "): check the server's clock - a PLC whose clock is behind refuses a certificate made today";
            }
            // With security on, any failure in the channel step, and the listed
            // certificate-related codes in later steps, are reported as the server not trusting
            // this client.
            if (mode != MessageSecurityMode.None && (step == "channel"
                || c == 0x80130000u || c == 0x801A0000u
                || c == 0x80120000u || c == 0x80180000u
                || c == 0x80170000u || c == 0x807F0000u))
            {
                return "the server refused the secure connection (" + till + "): most often it does not trust MeltaVik's certificate yet - export it with Certificates... in the Connection block and trust it in the server (a B&R PLC: add it to the OPC UA server's trusted certificates in Automation Studio; many servers also keep a refused client among their rejected certificates, to be moved to the trusted ones)";
            }
            // BadSecurityPolicyRejected
            if (c == 0x80550000u)
            {
                return "the server rejected the security policy (" + till + "): try another Security";
            }
            return "the server refused the " + (step == "channel" ? "connection" : step == "session" ? "session" : "login") + " (" + till + ")";
        }

        /// <summary>Every node id is checked anew and the tags tried again.</summary>
        public override Task RefreshAsync(CancellationToken ct)
        {
            // Clearing first drops cached ids and stale problems. Signals the namespace table now
            // resolves differently are parsed again; the table itself is not reread here.
            nodes.Clear();
            Problems.Clear();
            foreach (Signal s in Cfg.Signals) { Node(s); }
            return Task.FromResult(0);
        }

        /// <summary>What the server writes in a NodeId's grammar. Namespace 0 may go
        /// unnamed.</summary>
        public static NodeId ParseNodeId(string text)
        {
            // Accepted forms: "ns=2;s=Machine.Speed" gives namespace 2 with a string id.
            // "ns=3;i=1001" gives namespace 3 with numeric id 1001. With no ns= prefix, namespace
            // 0 is used. An ns value that is not a number or is above 65535 gives null.
            string t = (text ?? "").Trim();
            if (t.Length == 0) { return null; }
            // ns= is the server's own numbering
            ushort ns = 0;
            string rest = t;
            if (t.StartsWith("ns=", StringComparison.OrdinalIgnoreCase))
            {
                int sep = t.IndexOf(';');
                if (sep < 0 || !ushort.TryParse(t.Substring(3, sep - 3), out ns)) { return null; }
                rest = t.Substring(sep + 1);
            }
            // A string id is taken verbatim after "s=", so ';' or '=' inside the name stay part of
            // it, e.g. "s=A;B" gives the id "A;B".
            if (rest.StartsWith("s=", StringComparison.OrdinalIgnoreCase)) { return new NodeId(ns, rest.Substring(2)); }
            NodeId parsed = NodeId.TryParse(rest);
            if (parsed == null) { return null; }
            // The id kind is parsed without the namespace prefix, then rebuilt with the namespace
            // read above. Non-numeric, non-string kinds keep their raw identifier bytes.
            return parsed.IdType == NodeIdNetType.Numeric
                ? new NodeId(ns, parsed.NumericIdentifier)
                : new NodeId(ns, parsed.ByteStringIdentifier, parsed.IdType);
        }

        private NodeId Node(Signal s)
        {
            NodeId id;
            string wanted = (s.Address ?? "").Trim();
            // a signal copied from another PLC names a namespace this server may not have
            string gone = UnknownNamespace(ref wanted);
            // An unknown namespace is reported as a problem and is not cached, so a later refresh
            // can resolve it.
            if (gone != null) { Problems[s.Name] = gone; return null; }
            if (!nodes.TryGetValue(wanted, out id)) { nodes[wanted] = id = ParseNodeId(wanted); }
            if (id == null)
            {
                // Every lookup of a cached null id sets this problem again, so it persists until
                // the address is changed.
                Problems[s.Name] = "\"" + s.Address + "\" is not a NodeId (ns=2;s=Machine.Speed, nsu=urn:...;s=..., ns=3;i=1001): pick the node in the Server tab";
            }
            return id;
        }

        /// <summary>An nsu= address follows the namespace: it is rewritten with this
        /// server's number for it. An address written with a number of its own is left
        /// as it is. Returns why when the server has no such namespace.</summary>
        private string UnknownNamespace(ref string address)
        {
            if (!address.StartsWith("nsu=", StringComparison.OrdinalIgnoreCase)) { return null; }
            int sep = address.IndexOf(';');
            // An empty URI ("nsu=;...") or an address without ';' is left unchanged; ParseNodeId
            // then rejects it.
            if (sep <= 4) { return null; }
            int ns = Array.IndexOf(namespaces, address.Substring(4, sep - 4));
            if (ns < 0) { return "the server has no namespace \"" + address.Substring(4, sep - 4) + "\": pick the node in the Server tab"; }
            // Worked example: "nsu=urn:x;s=A", where "urn:x" is at index 2 of the server's table,
            // becomes "ns=2;s=A".
            address = "ns=" + ns + address.Substring(sep);
            return null;
        }

        private static string Why(uint sc)
        {
            // Worked example: 0x803B0400 masks to 0x803B0000 and gives the "cannot be written"
            // note.
            uint c = sc & 0xFFFF0000;
            // the high 16 bits name the code, the low ones hold flags
            if (c == 0x801F0000u) // BadUserAccessDenied
            {
                return " - the server does not let this user do it (log in as another one: User in the Connection block, or give the user the right in the server - a B&R PLC: a role such as BR_Engineer to read and write, BR_Observer to read)";
            }
            if (c == 0x803B0000u) { return " - the node cannot be written"; }
            if (c == 0x803A0000u) { return " - the node cannot be read"; }
            if (c == 0x80340000u || c == 0x80330000u)
            {
                return " - the server has no such node: pick it in the Server tab";
            }
            if (c == 0x80740000u)
            {
                return " - the value's type does not fit the node: give the signal the node's data type (the Server tab shows it)";
            }
            if (c == 0x803C0000u) { return " - the value is out of the node's range"; }
            if (c == 0x80350000u) { return " - the node is not a variable"; }
            return "";
        }

        private async Task<T> Call<T>(string what, Func<UaClient, Tuple<StatusCode, T>> f, CancellationToken ct)
        {
            // client is copied once, so a Close during the call neither nulls the reference in use
            // nor lets a later read pick up a new one.
            UaClient c = client;
            if (c == null || !c.IsConnected) { throw new Exception("the connection to the server is closed"); }
            Tuple<StatusCode, T> r = await Task.Run(() => f(c), ct);
            // Only the overall service status throws here; the status of each item is left to the
            // caller.
            if (r.Item1 != StatusCode.Good) { throw new Exception(what + ": " + Code((uint)r.Item1)); }
            return r.Item2;
        }

        private Task<DataValue[]> Read(ReadValueId[] ids, CancellationToken ct)
        {
            return Call("read", c =>
            {
                DataValue[] vs;
                StatusCode sc = c.Read(ids, out vs);
                return Tuple.Create(sc, vs ?? new DataValue[0]);
            }, ct);
        }

        private static ReadValueId ReadId(NodeId n, NodeAttribute a)
        {
            // The empty QualifiedName asks for the default data encoding, and the null index range
            // asks for the whole value.
            return new ReadValueId(n, a, null, new QualifiedName(0, null));
        }

        private async Task<string[]> Namespaces(CancellationToken ct)
        {
            try
            {
                // Reads the server's NamespaceArray, the node whose value lists the namespace URIs
                // by index.
                var vs = await Read(new[] { ReadId(new NodeId(UAConst.Server_NamespaceArray), NodeAttribute.Value) }, ct);
                if (vs.Length == 0 || !(vs[0].Value is Array)) { return new string[0]; }
                return ((Array)vs[0].Value).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
            }
            catch (Exception) { return new string[0]; }
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct)
        {
            var result = new Dictionary<string, object>();
            // Signals whose address does not resolve are skipped; Node has already recorded their
            // problem.
            var ok = read.Where(s => Node(s) != null).ToList();
            if (ok.Count == 0) { return result; }
            DataValue[] vs = await Read(ok.Select(s => ReadId(Node(s), NodeAttribute.Value)).ToArray(), ct);
            // Answers are matched to signals by position; a short answer leaves the remaining
            // signals without a value and without a changed problem.
            for (int i = 0; i < ok.Count && i < vs.Length; i++)
            {
                DataValue dv = vs[i];
                if (Bad(dv.StatusCode))
                {
                    // A bad item gets no entry in the result, and the previous value is not
                    // carried over.
                    Problems[ok[i].Name] = "not read: " + Code(dv.StatusCode.Value) + Why(dv.StatusCode.Value);
                    continue;
                }
                Problems.Remove(ok[i].Name);
                result[ok[i].Name] = ForPage(ok[i].Type, dv.Value);
            }
            return result;
        }

        /// <summary>
        /// Each integer type is rounded and then clamped to its range. For example, "INT" with
        /// 40000.4 rounds to 40000, which clamps to 32767, and "BYTE" with -3 gives 0. Unknown
        /// types, including REAL, are sent as float.
        /// </summary>
        private static object Typed(string type, object v)
        {
            // a scaled value arrives as a number; the node keeps its declared type
            double d = Num(v);
            switch (type)
            {
                case "BOOL": return Bool(v);
                case "SINT": return (sbyte)Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, Math.Round(d)));
                case "BYTE":
                case "USINT": return (byte)Math.Max(0, Math.Min(255, Math.Round(d)));
                case "INT": return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(d)));
                case "UINT":
                case "WORD": return (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(d)));
                case "DINT": return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(d)));
                case "UDINT":
                case "DWORD": return (uint)Math.Max(0, Math.Min(uint.MaxValue, Math.Round(d)));
                case "LREAL": return d;
                case "STRING": return Convert.ToString(v, CultureInfo.InvariantCulture);
                default: return (float)d;
            }
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct)
        {
            var ok = values.Where(kv => Node(kv.Key) != null).ToList();
            if (ok.Count == 0) { return; }
            // Each value is converted to the signal's declared type, because a server may reject a
            // write whose variant type differs from the node's.
            var ws = ok.Select(kv => new WriteValue(Node(kv.Key), NodeAttribute.Value, null,
                new DataValue(Typed(kv.Key.Type, kv.Value), null, null, null)))
                .ToArray();
            uint[] cs = await Call("write", c =>
            {
                uint[] sc;
                StatusCode st = c.Write(ws, out sc);
                return Tuple.Create(st, sc ?? new uint[0]);
            }, ct);
            // Per-item write codes come back in request order; a good code clears the signal's
            // earlier problem.
            for (int i = 0; i < ok.Count && i < cs.Length; i++)
            {
                if (Bad(cs[i]))
                {
                    Problems[ok[i].Key.Name] = "not written: " + Code(cs[i]) + Why(cs[i]);
                }
                else { Problems.Remove(ok[i].Key.Name); }
            }
        }

        private static byte AsByte(object v)
        {
            // A null or an unconvertible value becomes 0, and so does an out-of-range one, since
            // Convert.ToByte throws there.
            if (v == null) { return 0; }
            try { return Convert.ToByte(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Bit 0 of an access level is read and bit 1 is write, e.g. 3 gives "RW", 2 gives "W" and
        /// 0 gives "".
        /// </summary>
        private static string Acc(byte a)
        {
            return ((a & 0x1) != 0 ? "R" : "") + ((a & 0x2) != 0 ? "W" : "");
        }

        private BrowseItem Ident(BrowseItem it, NodeId id)
        {
            it.Ns = id.NamespaceIndex;
            // A namespace index past the loaded table gives an empty URI.
            it.NsUri = id.NamespaceIndex < namespaces.Length ? namespaces[id.NamespaceIndex] ?? "" : "";
            it.IdType = id.IdType == NodeIdNetType.Numeric ? "i" : id.IdType == NodeIdNetType.String ? "s"
                : id.IdType == NodeIdNetType.Guid ? "g" : "b";
            // other than numeric and string ids, the identifier is what follows the
            // kind's = in the NodeId's text
            string s = id.ToString();
            // When the text starts with "ns=", the search for '=' starts after the first ';', so
            // the namespace's own '=' is skipped. If no '=' is found, the whole text is used.
            int k = s.IndexOf('=', s.StartsWith("ns=") ? s.IndexOf(';') + 1 : 0);
            it.Identifier = id.IdType == NodeIdNetType.Numeric ? id.NumericIdentifier.ToString(CultureInfo.InvariantCulture)
                : id.IdType == NodeIdNetType.String ? id.StringIdentifier : k >= 0 ? s.Substring(k + 1) : s;
            return it;
        }

        /// <summary>Node ids as asked for, each answered with its value or with the
        /// status code it read with: one bad id does not fail the lot.</summary>
        public override async Task<Dictionary<string, object>> PeekAsync(IList<KeyValuePair<string, string>> items, CancellationToken ct)
        {
            var outp = new Dictionary<string, object>();
            var ok = new List<KeyValuePair<string, NodeId>>();
            foreach (var kv in items)
            {
                // Keys are trimmed and nsu= rewritten only for parsing. The answer is keyed by the
                // original text, and items that don't parse are left out of it.
                string text = (kv.Key ?? "").Trim();
                NodeId id = UnknownNamespace(ref text) == null ? ParseNodeId(text) : null;
                if (id != null) { ok.Add(new KeyValuePair<string, NodeId>(kv.Key, id)); }
            }
            if (ok.Count == 0) { return outp; }
            DataValue[] cs = await Read(ok.Select(x => ReadId(x.Value, NodeAttribute.Value)).ToArray(), ct);
            for (int i = 0; i < ok.Count && i < cs.Length; i++)
            {
                DataValue dv = cs[i];
                object v = dv.Value;
                // Display mapping: a bad status shows as "(" + code name + ")", booleans and
                // strings pass through, and other convertible values except DateTime go through
                // Num. Null shows as "", an array of 3 as "[3 values]", and localized text as its
                // text.
                outp[ok[i].Key] = Bad(dv.StatusCode) ? (object)("(" + Code(dv.StatusCode.Value) + ")")
                    : (v is bool || v is string) ? v
                        : v is IConvertible && !(v is DateTime) ? (object)Num(v)
                            : v == null ? "" : v is Array ? "[" + ((Array)v).Length + " values]"
                                : v is LocalizedText ? ((LocalizedText)v).Text ?? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            return outp;
        }

        private static string TypeOf(NodeId dt)
        {
            // Only namespace 0 numeric ids are mapped; any other data type, and ids 8 to 10
            // (Int64, UInt64, Float), fall to REAL.
            if (dt == null || dt.NamespaceIndex != 0 || dt.IdType != NodeIdNetType.Numeric) { return "REAL"; }
            switch (dt.NumericIdentifier)
            {
                case 1: return "BOOL"; case 2: return "SINT"; case 3: return "USINT"; case 4: return "INT";
                case 5: return "UINT"; case 6: return "DINT"; case 7: return "UDINT"; case 11: return "LREAL";
                case 12: return "STRING"; default: return "REAL";
            }
        }

        public override void Close()
        {
            // client is cleared before disconnecting, so a Call made during or after Close throws
            // "closed" and does not use a client being torn down.
            UaClient c = client;
            client = null;
            if (c == null) { return; }
            // Disconnect first: Dispose alone drops the socket without closing the
            // session and the secure channel, which the server would keep open.
            try { c.Disconnect(); } catch (Exception) { }
            try { c.Dispose(); } catch (Exception) { }
        }

        /// <summary>A LibUA client that identifies itself with MeltaVik's own
        /// application certificate and a key taken from it.</summary>
        private sealed class UaClient : LibUA.Client
        {
            private readonly X509Certificate2 cert;
            private readonly RSA key;

            /// <summary>
            /// The certificate and key are captured here and returned by the overrides below, which
            /// the base class uses for channel security.
            /// </summary>
            public UaClient(string host, int port, OwnCert own) : base(host, port, WaitSeconds, 262144)
            {
                cert = own.Certificate;
                // one key for the whole lifetime: every channel of this connection renews with it
                key = own.NewKey();
            }

            public override X509Certificate2 ApplicationCertificate { get { return cert; } }
            public override RSA ApplicationPrivateKey { get { return key; } }
        }
    }
}
