/*
 * Connects a simulation block to an OPC UA server and moves its signals to and from it.
 * ConnectAsync does the work in order: it asks an unsecured throwaway client for the server's
 * endpoints, picks one, settles trust in the server's certificate and the login token, and then
 * opens the channel and the session on the client it keeps. Only then does it read the server's
 * namespace array and resolve every signal's address into a cached NodeId. ReadAsync, WriteAsync,
 * PeekAsync and BrowseAsync all go through Call, which uses that single client off the calling
 * thread and reports per-signal failures in Problems. A static semaphore makes trust and password
 * dialogs from every block wait for one another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using LibUA;
using LibUA.Core;

namespace MeltaVik.Standalone.Comm
{
    // An OPC UA server is a tree of nodes, and a signal is one variable in it. A signal's Address
    // is a NodeId: ns=2;s=Machine.Speed, nsu=urn:...;s=Temperature, ns=3;i=1001. Pick them with
    // the Server tab's Browse.
    // The connection is made from the block's own settings: Address the server's opc.tcp:// URL,
    //   User     - a user name; its password is asked for when there is none, or when the server
    //              refused the one given before;
    //   Security - None, Sign or Sign & encrypt, and the strongest endpoint offering it;
    //   Trust    - "any" accepts any server certificate, otherwise only a trusted one, asking
    //              about a new one.
    public sealed class OpcUaDriver : Driver
    {
        const int WaitSeconds = 10;
        // Two blocks asking at once get one dialog after the other
        static readonly SemaphoreSlim askLock = new SemaphoreSlim(1, 1);
        // Strongest first; a secure endpoint with none of these is not taken
        static readonly string[] Strongest =
            { PolicyUri(SecurityPolicy.Basic256Sha256), PolicyUri(SecurityPolicy.Basic256), PolicyUri(SecurityPolicy.Basic128Rsa15) };
        /// <summary>
        /// These are the OPC UA built-in type names placed at their standard type ids: position 1
        /// is Boolean and position 12 is String. BrowseAsync looks up a variable's DataType id
        /// here, so the order must not change.
        /// </summary>
        static readonly string[] BuiltIn =
            { "Null", "Boolean", "SByte", "Byte", "Int16", "UInt16", "Int32", "UInt32", "Int64",
              "UInt64", "Float", "Double", "String", "DateTime", "Guid", "ByteString", "XmlElement",
              "NodeId", "ExpandedNodeId", "StatusCode", "QualifiedName", "LocalizedText",
              "ExtensionObject", "DataValue", "Variant", "DiagnosticInfo" };

        /// <summary>
        /// A client that presents the shared OwnCert certificate, and the key that own.NewKey()
        /// gives, to the stack when it opens a secure channel.
        /// </summary>
        sealed class UaClient : Client
        {
            readonly X509Certificate2 cert;
            readonly RSA key;
            /// <summary>
            /// WaitSeconds and the buffer figure are passed straight to the stack's Client
            /// constructor.
            /// </summary>
            public UaClient(string host, int port, OwnCert own) : base(host, port, WaitSeconds, 1 << 18) {
                cert = own.Certificate;
                key = own.NewKey();
            }
            public override X509Certificate2 ApplicationCertificate => cert;
            public override RSA ApplicationPrivateKey => key;
        }

        /// <summary>
        /// Null until a session has been fully activated, and set back to null by Close. Call reads
        /// it once per request.
        /// </summary>
        UaClient client;
        string[] namespaces = new string[0];   // the server's NamespaceArray, for nsu= and nice names
        /// <summary>
        /// Maps an address text, after any nsu= rewrite, to its NodeId. A text that names no NodeId
        /// is kept as null too, so it is parsed only once. The map is emptied on Connect and on
        /// Refresh.
        /// </summary>
        readonly Dictionary<string, NodeId> nodes = new Dictionary<string, NodeId>();
        string status = "";
        string who = "";                         // the user the session went in as, the status line's name

        // The certificate MeltaVik keeps for itself - the same one the session uses - for the
        // block's Certificates dialog to export.
        public static Task<X509Certificate2> OwnCertificate() =>
            Task.Run(() => OpcCerts.Own("MeltaVik").Certificate);

        // An OPC UA status code: its top bit says the call did not go through
        static bool Bad(uint code) => (code & 0x80000000u) != 0;
        /// <summary>
        /// A missing status code counts as good. ReadAsync and BrowseAsync rely on this for results
        /// that carry none.
        /// </summary>
        static bool Bad(uint? code) => code.HasValue && Bad(code.Value);
        // A status code is a 32 bit number: its name when it is one of this stack's names
        // (StatusCode), as itself in hex when it is not.
        static string Code(uint code) =>
            Enum.IsDefined(typeof(StatusCode), code) ? ((StatusCode)code).ToString() : "0x" + code.ToString("X8");
        static string Code(StatusCode code) => Code((uint)code);

        public override async Task ConnectAsync(CancellationToken ct) {
            // The client certificate is fetched on a worker thread because it may have to be
            // loaded or made first. The same OwnCert serves both the endpoint query and the
            // session.
            OwnCert own = await Task.Run(() => OpcCerts.Own("MeltaVik"), ct);
            // A bare PLC name or address becomes the OPC UA URL it means
            string opcu = (Cfg.Address ?? "").Trim();
            if (!opcu.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
                opcu = "opc.tcp://" + opcu;
            Uri url = new Uri(opcu);
            string host = url.DnsSafeHost;
            int port = url.Port > 0 ? url.Port : 4840;
            // Any Security text other than the two secure names, including an empty one, means no
            // security.
            MessageSecurityMode mode = Cfg.Security == "Sign" ? MessageSecurityMode.Sign
                : Cfg.Security == "Sign & encrypt" ? MessageSecurityMode.SignAndEncrypt : MessageSecurityMode.None;
            // The endpoint the server offers for that mode - found on an unsecured connection,
            // which is thrown away
            EndpointDescription ep = await Endpoint(own, host, port, mode, ct);
            // The DER bytes of the endpoint's own leaf certificate are what the secure channel is
            // opened with; the parsed copy is what the trust check reads
            byte[] leaf = OpcCerts.Leaf(ep.ServerCertificate);
            // With no leaf certificate the value stays null. TrustServer then refuses a secure
            // endpoint, while an unsecured one goes on without a certificate.
            X509Certificate2 server = leaf != null && leaf.Length > 0 ? new X509Certificate2(leaf) : null;
            if (mode == MessageSecurityMode.None) {
                // Nothing to trust: noted for its thumbprint
                if (server != null) OpcCerts.Passed[server.Thumbprint] = true;
            }
            else {
                await TrustServer(server, ep, ct);
            }
            // What the server lets in on this endpoint - anonymously, with the block's user name
            // and its kept password, or with the password asked for when there is none
            Identity(ep, ct, out object token, out SecurityPolicy? tokenPolicy);
            if (token == null) {
                token = await AskedIdentity(ep, ct);
                // The asked-for token's encryption policy comes from the same NamedToken choice
                // that AskedIdentity used to build it.
                tokenPolicy = TokenPolicy(ep);
            }
            // The secure channel uses the chosen endpoint's policy, not one taken from the block's
            // settings.
            SecurityPolicy policy = Policy(ep.SecurityPolicyUri);
            UaClient c = new UaClient(host, port, own);
            try {
                await Task.Run(() => {
                    // The steps must run in this order: TCP connect, secure channel, session, then
                    // activation with the login token. The first one that fails throws a message
                    // aimed at the user, and nothing after it runs.
                    StatusCode st = c.Connect();
                    if (st != StatusCode.Good)
                        throw new Exception(Unreached(host, port, st));
                    st = c.OpenSecureChannel(mode, policy, leaf);
                    if (st != StatusCode.Good) throw new Exception(Refused((uint)st, mode, "channel"));
                    var app = new ApplicationDescription(own.AppUri, "urn:meltavik",
                        new LocalizedText("MeltaVik"), ApplicationType.Client, null, null, null);
                    st = c.CreateSession(app, "MeltaVik " + Cfg.Name, 6);
                    if (st != StatusCode.Good) throw new Exception(Refused((uint)st, mode, "session"));
                    // The token policy is passed so the stack can encrypt the password. It is null
                    // when the password travels as plain UTF-8.
                    st = c.ActivateSession(token, new[] { "en" }, tokenPolicy);
                    if (st != StatusCode.Good) throw new Exception(Refused((uint)st, mode, "login"));
                }, ct);
            } catch (Exception) {
                // A half-made connection is closed again
                try { c.Dispose(); } catch (Exception) { }
                throw;
            }
            // The field is set only after activation succeeds, so Call never sees a half-made
            // session. It must be set before Namespaces, because Read goes through Call.
            client = c;
            namespaces = await Namespaces(ct);
            // For example, Sign with Basic256Sha256 and user op gives "Sign Basic256Sha256, user
            // op". None with user op gives "no security, user op", and None with no user gives an
            // empty status.
            status = (mode == MessageSecurityMode.None && who.Length == 0 ? ""
                : (mode == MessageSecurityMode.None ? "no security"
                    : ModeName(mode) + " " + PolicyName(ep.SecurityPolicyUri))) +
                (who.Length > 0 ? ", user " + who : "");
            nodes.Clear(); Problems.Clear();
            // This runs after the namespace array is read, so nsu= addresses can be resolved. A
            // signal whose address fails gets its entry in Problems now, before any cycle.
            foreach (Signal s in Cfg.Signals) Node(s);   // nodes are an address's business, not a cycle's
        }

        public override string Status => status;

        /// <summary>
        /// The enum value is the position of the policy's URI in the stack's own URI table, and
        /// Policy maps back through the same table.
        /// </summary>
        static string PolicyUri(SecurityPolicy p) => Types.SLSecurityPolicyUris[(int)p];
        static SecurityPolicy Policy(string uri) {
            // A URI found above the table's first slot maps to the policy with that number. A null
            // or empty URI means None, and anything else is Invalid, which callers turn into an
            // error.
            int i = Array.IndexOf(Types.SLSecurityPolicyUris, uri ?? "");
            return i > 0 ? (SecurityPolicy)i : (string.IsNullOrEmpty(uri) ? SecurityPolicy.None : SecurityPolicy.Invalid);
        }
        static string ModeName(MessageSecurityMode m) =>
            m == MessageSecurityMode.SignAndEncrypt ? "Sign & encrypt" :
            m == MessageSecurityMode.Sign ? "Sign" : "None";
        /// <summary>
        /// Keeps the text after the last '#', so a policy URI ending in #Basic256Sha256 shows as
        /// Basic256Sha256. Text without a '#' is returned whole.
        /// </summary>
        static string PolicyName(string uri) {
            int c = (uri ?? "").LastIndexOf('#');
            return c < 0 ? (uri ?? "") : uri.Substring(c + 1);
        }

        static string Unreached(string host, int port, StatusCode st) =>
            "no OPC UA server answers at " + host + ":" + port + " (" + Code(st) + "): is the server running, " +
            "the address and port right, a firewall in the way?";

        // The endpoint for a destination and a wanted mode, asked for on an unsecured connection
        async Task<EndpointDescription> Endpoint(OwnCert own, string host, int port,
                MessageSecurityMode mode, CancellationToken ct) {
            // The client here lives only for this query. The using block disposes it whether the
            // query succeeds or throws, and errors from Disconnect are ignored because the
            // endpoints are already in hand.
            var eps = (await Task.Run(() => {
                using (var c = new UaClient(host, port, own)) {
                    StatusCode st = c.Connect();
                    if (st != StatusCode.Good) throw new Exception(Unreached(host, port, st));
                    st = c.OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
                    if (st != StatusCode.Good)
                        throw new Exception("the server at " + host + ":" + port + " opened no channel to ask " +
                            "for its endpoints (" + Code(st) + ")");
                    EndpointDescription[] got;
                    st = c.GetEndpoints(out got, new[] { "en" });
                    try { c.Disconnect(); } catch (Exception) { }
                    if (st != StatusCode.Good)
                        throw new Exception("the server at " + host + ":" + port + " did not list its endpoints (" + Code(st) + ")");
                    return got ?? new EndpointDescription[0];
                }
            }, ct)).Where(e => (e.EndpointUrl ?? "").StartsWith("opc.tcp", StringComparison.OrdinalIgnoreCase)).ToList();
            // Among those of that mode, the strongest policy, then the highest security level
            string none = PolicyUri(SecurityPolicy.None);
            // Policy rank in Strongest comes first, and the server's SecurityLevel only breaks
            // ties. For example, Basic256Sha256 at level 1 beats Basic256 at level 3. For mode
            // None only the None policy URI qualifies.
            EndpointDescription ep = eps
                .Where(e => e.SecurityMode == mode && (mode == MessageSecurityMode.None
                    ? e.SecurityPolicyUri == none
                    : Array.IndexOf(Strongest, e.SecurityPolicyUri) >= 0))
                .OrderBy(e => mode == MessageSecurityMode.None ? 0 : Array.IndexOf(Strongest, e.SecurityPolicyUri))
                .ThenByDescending(e => e.SecurityLevel)
                .FirstOrDefault();
            if (ep == null) {
                // Builds the list of what the server offers, ordered by mode, for example "None;
                // Sign (Basic256Sha256); SignAndEncrypt (Basic256, Basic256Sha256)", so the user
                // can choose a Security setting that exists.
                string found = string.Join("; ", eps.GroupBy(e => e.SecurityMode).OrderBy(g => g.Key)
                    .Select(g => ModeName(g.Key) + (g.Key == MessageSecurityMode.None ? ""
                        : " (" + string.Join(", ", g.Select(e => PolicyName(e.SecurityPolicyUri)).Distinct()) + ")")));
                throw new Exception((mode == MessageSecurityMode.None
                    ? "the server has no endpoint without security (Security None)"
                    : "the server has no endpoint with Security " + ModeName(mode) + " that MeltaVik speaks" +
                      " (Basic256Sha256, Basic256, Basic128Rsa15)") +
                    " - it offers " + (found.Length > 0 ? found : "no opc.tcp endpoint") +
                    ": set Security to one of them");
            }
            return ep;
        }

        // The trust decision about the server on the endpoint that was picked: already accepted
        // or trusted, any when the block's Trust says so, otherwise asked about - and a
        // certificate refused in this run is not asked about again.
        async Task TrustServer(X509Certificate2 server, EndpointDescription ep, CancellationToken ct) {
            if (server == null)
                throw new Exception("the server sent no certificate for its endpoint with security");
            string thumbprint = server.Thumbprint;
            // The checks run from cheapest to most expensive: accepted in this run, then in the
            // trusted store, then Trust set to "any". Only after these does a dialog become
            // possible.
            if (OpcCerts.Accepted.ContainsKey(thumbprint)) return;
            if (OpcCerts.In("trusted", thumbprint)) { OpcCerts.Accepted[thumbprint] = true; return; }
            // A certificate let through by "any" is only noted in Passed and is not added to
            // Accepted or to the trusted store.
            if (Cfg.Trust == "any") { OpcCerts.Passed[thumbprint] = true; return; }
            string why = "MeltaVik does not trust the server's certificate \"" + OpcCerts.Name(server) +
                "\" (thumbprint " + thumbprint + ")";
            // A certificate the user refused earlier fails at once, so repeated reconnects do not
            // open the dialog again.
            if (OpcCerts.Declined.ContainsKey(thumbprint))
                throw new Exception(why + ": you said no in this run - trust it with Certificates... in the " +
                    "Connection block, or set ServerCert to accept any");
            // Without a hub that can ask, an unknown certificate cannot be accepted from here.
            Func<TrustQuestion, Task<string>> ask = Hub != null ? Hub.AskTrust : null;
            if (ask == null)
                throw new Exception(why + " yet - trust it with Certificates... in the Connection block, or set " +
                    "ServerCert to accept any");
            await askLock.WaitAsync(ct);
            try {
                // The same three checks are repeated under the lock, because another block may
                // have answered for the same certificate while this one waited.
                if (OpcCerts.Accepted.ContainsKey(thumbprint)) return;          // answered while waiting
                if (OpcCerts.In("trusted", thumbprint)) { OpcCerts.Accepted[thumbprint] = true; return; }
                if (OpcCerts.Declined.ContainsKey(thumbprint))
                    throw new Exception(why + ": you said no in this run - trust it with Certificates... in the " +
                        "Connection block, or set ServerCert to accept any");
                string answer = await ask(new TrustQuestion { Block = Cfg.Name, Address = Cfg.Address,
                    Mode = ModeName(ep.SecurityMode), Policy = PolicyName(ep.SecurityPolicyUri), Certificate = server });
                // "trust" hands the certificate to OpcCerts.Trust, and "once" only marks it
                // accepted. Any other answer, including a null one, rejects the certificate, so
                // later tries fail at the Declined check above.
                if (answer == "trust") OpcCerts.Trust(server);
                else if (answer == "once") OpcCerts.Accepted[thumbprint] = true;
                else { OpcCerts.Reject(server); throw new Exception(why + ": not trusted (Cancel) - trust it with Certificates... in the " +
                    "Connection block, or set ServerCert to accept any"); }
            } finally {
                // The lock is released in finally, so a throw or a cancelled dialog cannot leave
                // other blocks waiting forever.
                askLock.Release();
            }
        }

        // What the block offers the server the way in with: the block's user and its kept
        // password when the user is named, the Options' user= and password= when it is not,
        // anonymous otherwise. No token when the password is still to be asked for (AskedIdentity).
        void Identity(EndpointDescription ep, CancellationToken ct,
                out object token, out SecurityPolicy? tokenPolicy) {
            // Looks up the endpoint's anonymous policy and its preferred user-name policy. Either
            // may be null when the server lists no such token.
            var anon = (ep.UserIdentityTokens ?? new UserTokenPolicy[0]).FirstOrDefault(t => t.TokenType == UserTokenType.Anonymous);
            var named = NamedToken(ep);
            string user = Cfg.User ?? "";
            string address = Cfg.Address;
            // The user name is cleared first, so a failure or an anonymous login never keeps the
            // name from an earlier connect in the status or in Refused.
            who = "";
            token = null; tokenPolicy = null;
            // With no User set there are three cases. A user= option logs in with the option's
            // password. No anonymous policy but a user-name one is an error. Anything else goes in
            // anonymously, using policy id "0" when the server names no anonymous policy.
            if (user.Length == 0) {
                // A user name in the Options, and with it the password, means it wants to log in
                // all the same
                string opt = Cfg.Opt("user", "");
                if (opt.Length > 0) {
                    if (named == null)
                        throw new Exception("the server takes no user name and password on this endpoint (Security " +
                            ModeName(ep.SecurityMode) + "): take user= out of the Options");
                    who = opt;
                    token = UserToken(ep, named, opt, Cfg.Opt("password", ""), out tokenPolicy);
                }
                else if (anon == null && named != null) {
                    throw new Exception("the server lets no anonymous user in: give User in the Connection " +
                        "block (the password is asked for)");
                }
                else token = new UserIdentityAnonymousToken(anon != null ? anon.PolicyId : "0");
                return;
            }
            // A User that is set but has no user-name policy on this endpoint stops here, with a
            // hint about clearing User.
            if (named == null)
                throw new Exception("the server takes no user name and password on this endpoint (Security " +
                    ModeName(ep.SecurityMode) + "): clear User" +
                    (anon != null ? " to connect anonymously" : ""));
            string pass = Logins.Get(address, user);
            // Once refused, the password is asked for again
            if (pass == null || Logins.Refused(address, user)) return;          // asked for below
            who = user;
            token = UserToken(ep, named, user, pass, out tokenPolicy);
        }

        // The block's user with its password asked for - one dialog at a time, and not again in
        // this run once cancelled; the answer is kept as Logins is told to.
        async Task<object> AskedIdentity(EndpointDescription ep, CancellationToken ct) {
            var named = NamedToken(ep);
            SecurityPolicy? tokenPolicy;
            UserToken(ep, named, "", "", out tokenPolicy);                       // raises when the password's encryption is not one spoken here
            string user = Cfg.User ?? "";
            string address = Cfg.Address;
            // The message says whether the server turned the kept password down or none is kept.
            // Every error below reuses it.
            string none = Logins.Refused(address, user)
                ? "the server refused " + user + "'s password" : "no password for user " + user + " on this PC";
            if (Logins.Declined(address, user))
                throw new Exception(none + " (Cancel): give it with Password... in the Connection block");
            Func<LoginQuestion, Task<LoginAnswer>> ask = Hub != null ? Hub.AskLogin : null;
            if (ask == null)
                throw new Exception(none + ": give it with Password... in the Connection block");
            // This is the same semaphore that TrustServer uses, so a password dialog never
            // overlaps a certificate dialog from any block.
            await askLock.WaitAsync(ct);
            string pass;
            try {
                // Logins is checked again under the lock, because a dialog opened by another block
                // for the same address and user may already have supplied the password.
                pass = Logins.Get(address, user);
                if (pass == null || Logins.Refused(address, user)) {
                    // Answered while waiting for the dialog a block ahead of this one opened
                    if (Logins.Declined(address, user))
                        throw new Exception(none + " (Cancel): give it with Password... in the Connection block");
                    LoginAnswer answer = await ask(new LoginQuestion { Block = Cfg.Name, Address = address,
                        User = user, Refused = Logins.Refused(address, user) });
                    // A null answer means Cancel. Recording the decline makes later connects throw
                    // at the check above instead of asking again.
                    if (answer == null) { Logins.Decline(address, user); throw new Exception(none + " (Cancel): give it with Password... in the Connection block"); }
                    Logins.Put(address, user, answer.Password, answer.Remember);
                    pass = answer.Password;
                }
            } finally {
                askLock.Release();
            }
            who = user;
            // The token policy is dropped here because ConnectAsync works it out again with
            // TokenPolicy from the same endpoint.
            return UserToken(ep, named, user, pass, out _);
        }

        // The block's user and its password, to be encrypted under the token's security policy,
        // or the endpoint's when the token names none of its own.
        static UserIdentityUsernameToken UserToken(EndpointDescription ep, UserTokenPolicy t, string user,
                string password, out SecurityPolicy? tokenPolicy) {
            // The user-name policy's own security policy is used if it names one, otherwise the
            // endpoint's. An empty endpoint policy then means None, so the password is sent
            // unencrypted.
            string uri = !string.IsNullOrEmpty(t.SecurityPolicyUri) ? t.SecurityPolicyUri : ep.SecurityPolicyUri;
            SecurityPolicy policy = Policy(uri);
            if (policy == SecurityPolicy.Invalid)
                throw new Exception("the server wants the password encrypted with " + PolicyName(uri) +
                    ", which MeltaVik does not speak (Basic256Sha256, Basic256, Basic128Rsa15)");
            tokenPolicy = policy == SecurityPolicy.None ? (SecurityPolicy?)null : policy;
            // These are the XML-Encryption algorithm names the stack expects: RSA PKCS#1 v1.5 for
            // Basic128Rsa15, and RSA-OAEP for Basic256 and Basic256Sha256.
            string enc = policy == SecurityPolicy.None ? null
                : policy == SecurityPolicy.Basic128Rsa15 ? "http://www.w3.org/2001/04/xmlenc#rsa-1_5"
                : "http://www.w3.org/2001/04/xmlenc#rsa-oaep";
            return new UserIdentityUsernameToken(t.PolicyId, user,
                      System.Text.Encoding.UTF8.GetBytes(password ?? ""), enc);
        }

        // The endpoint's user name token, the strongest one first (a token's own policy, else the
        // endpoint's, else unsecured), or null
        static UserTokenPolicy NamedToken(EndpointDescription ep) {
            var named = (ep.UserIdentityTokens ?? new UserTokenPolicy[0])
                .Where(t => t.TokenType == UserTokenType.UserName).ToArray();
            UserTokenPolicy token = null; int ix = int.MaxValue;
            foreach (UserTokenPolicy t in named) {
                string uri = !string.IsNullOrEmpty(t.SecurityPolicyUri) ? t.SecurityPolicyUri : ep.SecurityPolicyUri;
                int i = Array.IndexOf(Strongest, uri);
                // The rank is the position in Strongest (0 to 2), then 3 for an unsecured token,
                // then int.MaxValue for a policy not spoken here. A tie keeps the earlier token.
                // If every token ranks int.MaxValue, none is chosen in the loop and the first one
                // is returned.
                if (i < 0) i = Policy(uri) == SecurityPolicy.None ? Strongest.Length : int.MaxValue;
                if (i < ix) { token = t; ix = i; }
            }
            return token ?? named.FirstOrDefault();
        }

        // The user name token's security policy (null when the password travels unencrypted)
        static SecurityPolicy? TokenPolicy(EndpointDescription ep) {
            var t = NamedToken(ep);
            if (t == null) return null;
            SecurityPolicy p = Policy(!string.IsNullOrEmpty(t.SecurityPolicyUri) ? t.SecurityPolicyUri : ep.SecurityPolicyUri);
            // Invalid maps to null here just as None does. The encryption check is made earlier,
            // in AskedIdentity's call to UserToken.
            return p != SecurityPolicy.None && p != SecurityPolicy.Invalid ? p : (SecurityPolicy?)null;
        }

        // A refusal the user can act on, told by its status code and the step that failed.
        string Refused(uint c, MessageSecurityMode mode, string step) {
            string raw = Code(c);
            // A login step that fails after a named user was offered counts as a refused user
            // whatever the code. Only then does the password get marked refused for the next try.
            if (c == (uint)StatusCode.BadUserAccessDenied || c == (uint)StatusCode.BadIdentityTokenRejected ||
                    c == (uint)StatusCode.BadIdentityTokenInvalid || (step == "login" && who.Length > 0)) {
                if ((Cfg.User ?? "").Length > 0) {
                    // The password is asked for again on the next try
                    Logins.Refuse(Cfg.Address, Cfg.User);
                    return "the server refused user " + Cfg.User + " (" + raw +
                        "): a wrong user name or password? The next try asks for the password again - or Password... " +
                        "in the Connection block";
                }
                return who.Length > 0
                    ? "the server refused user " + who + " (" + raw +
                        "): give User in the Connection block and its password with Password..."
                    : "the server lets no anonymous user in (" + raw + "): give User in the Connection block";
            }
            // A certificate-time error is checked before the generic secure-channel case, so the
            // clock hint wins even on a secured channel.
            if (c == (uint)StatusCode.BadCertificateTimeInvalid || c == (uint)StatusCode.BadCertificateIssuerTimeInvalid)
                return "a certificate is out of its validity time (" + raw +
                    "): check the server's clock - a PLC whose clock is behind refuses a certificate made today";
            // In a secure mode, any failure at the channel step and these certificate codes at any
            // step are reported as the server not trusting the client's certificate.
            if (mode != MessageSecurityMode.None &&
                (step == "channel" || c == (uint)StatusCode.BadSecurityChecksFailed || c == (uint)StatusCode.BadCertificateUntrusted ||
                    c == (uint)StatusCode.BadCertificateInvalid || c == (uint)StatusCode.BadCertificateUseNotAllowed ||
                    c == (uint)StatusCode.BadCertificateUriInvalid || c == (uint)StatusCode.BadTcpSecureChannelUnknown))
                return "the server refused the secure connection (" + raw +
                    "): most often it does not trust MeltaVik's certificate yet - export it with Certificates... in " +
                    "the Connection block and trust it in the server (a B&R PLC: add it to the OPC UA server's " +
                    "trusted certificates in Automation Studio; many servers also keep a refused client among their " +
                    "rejected certificates, to be moved to the trusted ones)";
            if (c == (uint)StatusCode.BadSecurityPolicyRejected)
                return "the server rejected the security policy (" + raw + "): try another Security";
            return "the server refused the " + (step == "channel" ? "connection" : step == "session" ? "session" : "login") +
                " (" + raw + ")";
        }

        public override Task RefreshAsync(CancellationToken ct) {
            // Every signal's address is resolved again and stale problems are cleared, so edited
            // addresses take effect without reconnecting.
            nodes.Clear(); Problems.Clear();
            foreach (Signal s in Cfg.Signals) Node(s);
            return Task.FromResult(0);
        }

        // ns=2;s=Machine.Speed, ns=3;i=1001, ns=2;b=...
        public static NodeId ParseNodeId(string a) {
            // For example, "ns=2;s=Machine.Speed" reads the "2" between ns= and the first ';' and
            // keeps "Machine.Speed" as it is. Any later ';' in a string id stays part of it.
            // Without ns= the namespace is 0.
            a = (a ?? "").Trim();
            if (a.Length == 0) return null;
            ushort ns = 0;
            string rest = a;
            if (a.StartsWith("ns=", StringComparison.OrdinalIgnoreCase)) {
                int semi = a.IndexOf(';');
                if (semi < 0) return null;
                // A namespace that is not a number from 0 to 65535, for example ns=x or ns=70000,
                // makes the address no NodeId.
                if (!ushort.TryParse(a.Substring(3, semi - 3), out ns)) return null;
                rest = a.Substring(semi + 1);
            }
            if (rest.StartsWith("s=", StringComparison.OrdinalIgnoreCase))
                return new NodeId(ns, rest.Substring(2));
            // The stack's parser reads only the identifier part. Its result is rebuilt below with
            // the namespace found above.
            var parsed = NodeId.TryParse(rest);                 // i=, g=, b=
            if (parsed == null) return null;
            return parsed.IdType == NodeIdNetType.Numeric ? new NodeId(ns, parsed.NumericIdentifier)
                : new NodeId(ns, parsed.ByteStringIdentifier, parsed.IdType);
        }

        // The NodeId an address names, cached; a problem recorded against the signal when it
        // names none.
        NodeId Node(Signal s) {
            NodeId id;
            string a = (s.Address ?? "").Trim();
            // An nsu= address is rewritten in place to its ns= form before the cache lookup. The
            // cache therefore keys on the index form, which holds only while the namespace array
            // from this connect is in use.
            string uri = UnknownNamespace(ref a);
            if (uri != null) { Problems[s.Name] = uri; return null; }
            // A null from ParseNodeId is cached as well, so a bad address is reported on every
            // call without being parsed again.
            if (!nodes.TryGetValue(a, out id)) nodes[a] = id = ParseNodeId(a);
            if (id == null) Problems[s.Name] = "\"" + s.Address +
                "\" is not a NodeId (ns=2;s=Machine.Speed, nsu=urn:...;s=..., ns=3;i=1001): pick the node in the Server tab";
            return id;
        }

        // nsu= maps through the server's own namespace array, read on Connect, to the index on
        // the wire
        string UnknownNamespace(ref string a) {
            // The name is used as it stands: the result is an error text when the namespace URI is
            // not on the server, and null in every other case.
            if (!a.StartsWith("nsu=", StringComparison.OrdinalIgnoreCase)) return null;
            int semi = a.IndexOf(';');
            if (semi <= 4) return null;
            // For example, with "urn:x" at position 2 of the server's array, "nsu=urn:x;s=T"
            // becomes "ns=2;s=T". A text with no URI before the ';' is left as it was.
            int ix = Array.IndexOf(namespaces, a.Substring(4, semi - 4));
            if (ix < 0) return "the server has no namespace \"" + a.Substring(4, semi - 4) + "\": pick the node in the Server tab";
            a = "ns=" + ix + a.Substring(semi);
            return null;
        }

        // A status from the read or write answer, by its 16-bit code
        static string Why(uint sc) {
            // The mask keeps the upper 16 bits, which name the status. Info bits in the lower half
            // therefore do not stop a match.
            uint e = sc & 0xFFFF0000u;
            if (e == (uint)StatusCode.BadUserAccessDenied)
                return " - the server does not let this user do it (log in as another one: User in the Connection " +
                    "block, or give the user the right in the server - a B&R PLC: a role such as BR_Engineer to read " +
                    "and write, BR_Observer to read)";
            if (e == (uint)StatusCode.BadNotWritable) return " - the node cannot be written";
            if (e == (uint)StatusCode.BadNotReadable) return " - the node cannot be read";
            if (e == (uint)StatusCode.BadNodeIdUnknown || e == (uint)StatusCode.BadNodeIdInvalid)
                return " - the server has no such node: pick it in the Server tab";
            if (e == (uint)StatusCode.BadTypeMismatch) return " - the value's type does not fit the node: give the " +
                "signal the node's data type (the Server tab shows it)";
            if (e == (uint)StatusCode.BadOutOfRange) return " - the value is out of the node's range";
            if (e == (uint)StatusCode.BadAttributeIdInvalid) return " - the node is not a variable";
            return "";
        }

        // Every call rides the session's own connection, off the calling thread
        async Task<T> Call<T>(string what, Func<UaClient, Tuple<StatusCode, T>> f, CancellationToken ct) {
            // The client is copied into a local first, so a Close that clears the field mid-call
            // cannot turn it null under the request.
            UaClient c = client;
            if (c == null || !c.IsConnected) throw new Exception("the connection to the server is closed");
            Tuple<StatusCode, T> got = await Task.Run(() => f(c), ct);
            // Only a failed service call throws here. The per-item status codes inside a good
            // answer are left for the caller.
            if (got.Item1 != StatusCode.Good) throw new Exception(what + ": " + Code(got.Item1));
            return got.Item2;
        }

        Task<DataValue[]> Read(ReadValueId[] ids, CancellationToken ct) =>
            Call("read", c => { DataValue[] o; StatusCode st = c.Read(ids, out o); return Tuple.Create(st, o ?? new DataValue[0]); }, ct);
        /// <summary>
        /// No index range and an empty data-encoding name are given, so the whole value is read in
        /// its default encoding.
        /// </summary>
        static ReadValueId ReadId(NodeId n, NodeAttribute a) =>
            new ReadValueId(n, a, null, new QualifiedName(0, null));

        // The server's NamespaceArray (nsu= maps through it), empty when the server gives none
        async Task<string[]> Namespaces(CancellationToken ct) {
            try {
                // Any failure, or a value that is not an array, yields an empty array. After that
                // every nsu= address is reported as an unknown namespace, not the connect failing.
                DataValue[] o = await Read(new[] { ReadId(new NodeId(UAConst.Server_NamespaceArray), NodeAttribute.Value) }, ct);
                return o.Length > 0 && o[0].Value is Array
                    ? ((Array)(object)o[0].Value).Cast<object>().Select(x => Convert.ToString(x)).ToArray() : new string[0];
            } catch (Exception) { return new string[0]; }
        }

        public override async Task<Dictionary<string, object>> ReadAsync(IList<Signal> read, CancellationToken ct) {
            var values = new Dictionary<string, object>();
            // Signals without a NodeId are left out of the request. Their problems are already
            // recorded by Node, and they get no value.
            var ok = read.Where(s => Node(s) != null).ToList();
            if (ok.Count == 0) return values;
            DataValue[] r = await Read(ok.Select(s => ReadId(Node(s), NodeAttribute.Value)).ToArray(), ct);
            // Results come back in request order, so the i-th answer belongs to the i-th signal
            // that had a NodeId. The shorter of the two lengths bounds the loop.
            for (int i = 0; i < ok.Count && i < r.Length; i++) {
                DataValue o = r[i];
                // A bad item keeps its signal out of the values and records why. A good one clears
                // any earlier problem for that signal.
                if (Bad(o.StatusCode)) Problems[ok[i].Name] = "not read: " + Code(o.StatusCode.Value) + Why(o.StatusCode.Value);
                else { Problems.Remove(ok[i].Name); values[ok[i].Name] = ForPage(ok[i].Type, o.Value); }
            }
            return values;
        }

        /// <summary>
        /// Rounds and clamps the number into the signal's type. For example, INT 40000.4 becomes
        /// 32767, BYTE -3 becomes 0, and DINT 2.5 becomes 2, since Math.Round rounds halves to
        /// even. An unknown type name is written as a float (REAL).
        /// </summary>
        static object Typed(string type, object v) {
            double d = Num(v);
            switch (type) {
                case "BOOL":   return Bool(v);
                case "SINT":   return (sbyte)Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, Math.Round(d)));
                case "BYTE": case "USINT": return (byte)Math.Max(0, Math.Min(byte.MaxValue, Math.Round(d)));
                case "INT":    return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(d)));
                case "UINT": case "WORD": return (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(d)));
                case "DINT":   return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(d)));
                case "UDINT": case "DWORD": return (uint)Math.Max(0, Math.Min(uint.MaxValue, Math.Round(d)));
                case "LREAL":  return d;
                case "STRING": return Convert.ToString(v, CultureInfo.InvariantCulture);
                default:       return (float)d;        // REAL
            }
        }

        public override async Task WriteAsync(IList<KeyValuePair<Signal, object>> values, CancellationToken ct) {
            var ok = values.Where(kv => Node(kv.Key) != null).ToList();
            if (ok.Count == 0) return;
            // Each write carries only a value, with no status or timestamps, converted by Typed to
            // the type the signal declares.
            var w = ok.Select(kv => new WriteValue(Node(kv.Key), NodeAttribute.Value, null,
                new DataValue(Typed(kv.Key.Type, kv.Value), null, null, null))).ToArray();
            uint[] o = await Call("write", c => { uint[] r; StatusCode st = c.Write(w, out r); return Tuple.Create(st, r ?? new uint[0]); }, ct);
            // The write status codes line up with the request by index, as in ReadAsync. Each one
            // sets or clears its signal's problem.
            for (int i = 0; i < ok.Count && i < o.Length; i++)
                if (Bad(o[i])) Problems[ok[i].Key.Name] = "not written: " + Code(o[i]) + Why(o[i]);
                else Problems.Remove(ok[i].Key.Name);
        }

        public override async Task<List<BrowseItem>> BrowseAsync(string path, CancellationToken ct) {
            // An empty path browses from the standard Objects folder. Any other path must parse as
            // a NodeId, so an nsu= path is refused here.
            NodeId id = string.IsNullOrEmpty(path) ? new NodeId(UAConst.ObjectsFolder) : ParseNodeId(path);
            if (id == null) throw new Exception("\"" + path + "\" is not a NodeId");
            // Browses forward along hierarchical references and their subtypes, keeping only
            // objects and variables, with all result fields.
            var br = new BrowseDescription(id, BrowseDirection.Forward, new NodeId(UAConst.HierarchicalReferences),
                true, (uint)(NodeClass.Object | NodeClass.Variable), BrowseResultMask.All);
            BrowseResult[] results = await Call("browse", c => { BrowseResult[] o; StatusCode st = c.Browse(new[] { br }, 1000, out o); return Tuple.Create(st, o ?? new BrowseResult[0]); }, ct);
            if (results.Length == 0) return new List<BrowseItem>();
            if (Bad(results[0].StatusCode)) throw new Exception("browse " + path + ": " + Code(results[0].StatusCode));
            var refs = new List<ReferenceDescription>(results[0].Refs ?? new ReferenceDescription[0]);
            byte[] cp = results[0].ContinuationPoint;
            // Continuation points fetch further pages of at most 1000 references each, for at most
            // 50 pages. An empty answer or an empty point ends the loop early.
            for (int guard = 0; cp != null && cp.Length > 0 && guard < 50; guard++) {
                byte[] at = cp;
                BrowseResult[] more = await Call("browse", c => { BrowseResult[] o; StatusCode st = c.BrowseNext(new List<byte[]> { at }, false, out o); return Tuple.Create(st, o ?? new BrowseResult[0]); }, ct);
                if (more.Length == 0) break;
                refs.AddRange(more[0].Refs ?? new ReferenceDescription[0]);
                cp = more[0].ContinuationPoint;
            }
            var items = new List<BrowseItem>();
            var vars = new List<KeyValuePair<ReferenceDescription, NodeId>>();
            foreach (ReferenceDescription d in refs) {
                NodeId target = d.TargetId;
                if (target == null) continue;
                // The display text is shown if present, otherwise the browse name, and otherwise
                // the NodeId text.
                string name = d.DisplayName != null && !string.IsNullOrEmpty(d.DisplayName.Text)
                    ? d.DisplayName.Text : d.BrowseName.Name ?? target.ToString();
                // Objects become folders straight away. Variables are gathered first so all their
                // attributes come back in a single read.
                if (d.NodeClass == NodeClass.Object)
                    items.Add(Ident(new BrowseItem { Name = name, Folder = true, Path = target.ToString(), NodeClass = "Object" }, target));
                else if (d.NodeClass == NodeClass.Variable)
                    vars.Add(new KeyValuePair<ReferenceDescription, NodeId>(d, target));
            }
            if (vars.Count > 0) {
                // The data type, the access rights, the description and the value rank: what the
                // Server tab's table and its expand arrows need
                var attrs = new[] { NodeAttribute.DataType, NodeAttribute.AccessLevel,
                    NodeAttribute.UserAccessLevel, NodeAttribute.Description, NodeAttribute.ValueRank };
                DataValue[] r = await Read(vars.SelectMany(v => attrs.Select(a => ReadId(v.Value, a))).ToArray(), ct);
                for (int i = 0; i < vars.Count; i++) {
                    // Results are flat, five per variable in attrs order. For example, the
                    // AccessLevel of the third variable (i = 2) sits at 2 * 5 + 1 = 11. A missing
                    // or bad attribute gives null.
                    Func<int, object> at = k => { int ix = i * attrs.Length + k;
                        return ix >= r.Length || Bad(r[ix].StatusCode) ? null : r[ix].Value; };
                    var type = at(0) as NodeId;
                    // A variable whose UserAccessLevel is unreadable shows the same rights as its
                    // AccessLevel.
                    byte acc = AsByte(at(1)), user = at(2) == null ? acc : AsByte(at(2));
                    var desc = at(3) as LocalizedText;
                    // A missing ValueRank counts as -1, meaning a scalar. A rank of 0 or more
                    // marks an array.
                    int rank = at(4) is int ? (int)at(4) : -1;
                    // A built-in type is a numeric id in namespace 0 from 1 to 25, which matches
                    // BuiltIn's positions. For example, i=11 shows as Double, or Double[] for an
                    // array.
                    bool builtIn = type != null && type.NamespaceIndex == 0 && type.IdType == NodeIdNetType.Numeric
                        && type.NumericIdentifier < BuiltIn.Length && type.NumericIdentifier >= 1;
                    string name = vars[i].Key.DisplayName != null && !string.IsNullOrEmpty(vars[i].Key.DisplayName.Text)
                        ? vars[i].Key.DisplayName.Text : vars[i].Key.BrowseName.Name ?? vars[i].Value.ToString();
                    items.Add(Ident(new BrowseItem { Name = name, Address = vars[i].Value.ToString(),
                        Type = TypeOf(type), NodeClass = "Variable",
                        DataType = type == null ? "" : (builtIn ? BuiltIn[(int)type.NumericIdentifier] + (rank >= 0 ? "[]" : "") : type.ToString()),
                        Access = Acc(acc), UserAccess = Acc(user), Desc = desc == null ? "" : desc.Text ?? "",
                        Expandable = !builtIn || rank >= 0, Path = vars[i].Value.ToString() }, vars[i].Value));
                }
            }
            // Folders come first, then everything is sorted by name without regard to case.
            return items.OrderBy(x => x.Folder ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Anything that does not convert to a byte counts as 0, which shows as no rights.
        /// </summary>
        static byte AsByte(object v) { try { return v == null ? (byte)0 : Convert.ToByte(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; } }
        /// <summary>
        /// Bit 0 of an OPC UA access level means readable and bit 1 means writable. For example, 3
        /// gives "RW", 1 gives "R" and 0 gives "".
        /// </summary>
        static string Acc(byte a) => ((a & 0x01) != 0 ? "R" : "") + ((a & 0x02) != 0 ? "W" : "");

        // The pieces of a NodeId for the page: namespace index and URI, the id type's letter
        // and the identifier
        BrowseItem Ident(BrowseItem it, NodeId id) {
            it.Ns = id.NamespaceIndex;
            // A namespace index beyond the array read on Connect gets an empty URI.
            it.NsUri = id.NamespaceIndex < namespaces.Length ? (namespaces[id.NamespaceIndex] ?? "") : "";
            it.IdType = id.IdType == NodeIdNetType.Numeric ? "i"
                : id.IdType == NodeIdNetType.String ? "s" : id.IdType == NodeIdNetType.Guid ? "g" : "b";
            // Without the namespace: the page puts it in front itself
            string n = id.ToString();
            // For an id such as "ns=2;g=...", the search for '=' starts after the ';', so only the
            // identifier after "g=" is kept. Numeric and string ids skip this and use their own
            // fields.
            int sep = n.IndexOf('=', n.StartsWith("ns=") ? n.IndexOf(';') + 1 : 0);
            it.Identifier = id.IdType == NodeIdNetType.Numeric ? id.NumericIdentifier.ToString(CultureInfo.InvariantCulture)
                : id.IdType == NodeIdNetType.String ? id.StringIdentifier : sep >= 0 ? n.Substring(sep + 1) : n;
            return it;
        }

        public override async Task<Dictionary<string, object>> PeekAsync(IList<KeyValuePair<string, string>> items, CancellationToken ct) {
            var values = new Dictionary<string, object>();
            var ok = new List<KeyValuePair<string, NodeId>>();
            foreach (var kv in items) {
                // Addresses that name an unknown namespace or no NodeId are left out of the answer
                // without an error. Results are keyed by the address text exactly as it was given.
                string a = (kv.Key ?? "").Trim(); string uri = UnknownNamespace(ref a);
                NodeId id = uri == null ? ParseNodeId(a) : null;
                if (id != null) ok.Add(new KeyValuePair<string, NodeId>(kv.Key, id));
            }
            if (ok.Count == 0) return values;
            DataValue[] r = await Read(ok.Select(x => ReadId(x.Value, NodeAttribute.Value)).ToArray(), ct);
            for (int i = 0; i < ok.Count && i < r.Length; i++) {
                DataValue o = r[i];
                object v = o.Value;
                // A bad status shows as its name in parentheses. Booleans and strings pass as they
                // are, and other convertible values except DateTime go through Num. Null becomes
                // empty, an array becomes its count such as "[4 values]", and localized text
                // becomes its text.
                values[ok[i].Key] = Bad(o.StatusCode) ? "(" + Code(o.StatusCode.Value) + ")"
                    : v is bool || v is string ? v
                    : v is IConvertible && !(v is DateTime) ? (object)Num(v)
                    : v == null ? "" : v is Array ? "[" + ((Array)v).Length + " values]"
                    : v is LocalizedText ? ((LocalizedText)v).Text ?? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            return values;
        }

        static string TypeOf(NodeId dt) {
            // Only the standard numeric types in namespace 0 get their own names. Float (i=10),
            // the 64-bit integers and every other type fall back to REAL.
            if (dt == null || dt.NamespaceIndex != 0 || dt.IdType != NodeIdNetType.Numeric) return "REAL";
            switch (dt.NumericIdentifier) {
                case 1: return "BOOL";      /* Boolean */   case 2: return "SINT";   /* SByte */   case 3: return "USINT";   /* Byte */
                case 4: return "INT";       /* Int16 */     case 5: return "UINT";   /* UInt16 */  case 6: return "DINT";    /* Int32 */
                case 7: return "UDINT";     /* UInt32 */    case 11: return "LREAL"; /* Double */  case 12: return "STRING"; /* String */
                default: return "REAL";
            }
        }

        public override void Close() {
            UaClient c = client;                 // unblocks Call (its check), and the session and the channel go with it
            // The field is cleared before disconnecting, so a Call that starts now fails with
            // "closed". Errors while shutting down are ignored, so Close never throws.
            client = null;
            if (c == null) return;
            try { c.Disconnect(); } catch (Exception) { }
            try { c.Dispose(); } catch (Exception) { }
        }
    }
}
