/*
 * STAND-IN for the OPC UA library LibUA (namespaces LibUA, LibUA.Core, LibUA.Server), which no
 * registry here serves. It carries only the types and members MeltaVik's OPC UA driver and its
 * Test PLC server call. Client and server talk over TCP with a framing of their own (Wire below),
 * not the OPC UA binary protocol, and with no message security: a Sign mode fails with a message
 * that says so. This file holds the value types and enums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LibUA.Core
{
    /// <summary>
    /// The values match OPC UA status codes, but only a small part of the codes the standard
    /// defines are listed here.
    /// </summary>
    public enum StatusCode : uint
    {
        Good = 0,
        BadSecurityChecksFailed = 0x80130000, BadCertificateInvalid = 0x80120000, BadCertificateTimeInvalid = 0x80140000,
        BadCertificateIssuerTimeInvalid = 0x80150000, BadCertificateUriInvalid = 0x80170000, BadCertificateUseNotAllowed = 0x80180000,
        BadCertificateUntrusted = 0x801A0000, BadUserAccessDenied = 0x801F0000, BadIdentityTokenInvalid = 0x80200000,
        BadIdentityTokenRejected = 0x80210000, BadNodeIdInvalid = 0x80330000, BadNodeIdUnknown = 0x80340000,
        BadAttributeIdInvalid = 0x80350000, BadNotReadable = 0x803A0000, BadNotWritable = 0x803B0000, BadOutOfRange = 0x803C0000,
        BadContinuationPointInvalid = 0x804A0000, BadSecurityPolicyRejected = 0x80550000, BadTooManySessions = 0x80560000,
        BadTypeMismatch = 0x80740000, BadTcpSecureChannelUnknown = 0x807F0000, BadConnectionRejected = 0x80AC0000,
    }
    public enum SecurityPolicy { Invalid = 0, None, Basic256, Basic128Rsa15, Basic256Sha256 }
    public static class Types
    {
        /// <summary>Indexed by SecurityPolicy.</summary>
        public static readonly string[] SLSecurityPolicyUris = {
            "invalid", "http://opcfoundation.org/UA/SecurityPolicy#None", "http://opcfoundation.org/UA/SecurityPolicy#Basic256",
            "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15", "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256" };
    }
    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }
    public enum ApplicationType { Server = 0, Client = 1 }
    public enum UserTokenType { Anonymous = 0, UserName = 1 }
    public enum NodeIdNetType : byte { Numeric, String, Guid, ByteString }
    public enum NodeAttribute { BrowseName = 3, DisplayName = 4, Description = 5, Value = 13, DataType = 14, ValueRank = 15, AccessLevel = 17, UserAccessLevel = 18 }
    public enum UAConst : uint { HierarchicalReferences = 33, Organizes = 35, HasTypeDefinition = 40, HasComponent = 47, BaseObjectType = 58, BaseDataVariableType = 63, ObjectsFolder = 85, Server_NamespaceArray = 2255 }
    /// <summary>
    /// Only the Object and Variable classes exist here; OPC UA also defines Method, ObjectType,
    /// VariableType, ReferenceType, DataType and View (4 through 128), which neither a node nor a
    /// browse mask can express in this stub.
    /// </summary>
    [Flags] public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2 }
    public enum BrowseDirection { Forward = 0 }
    public enum BrowseResultMask { All = 0x3F }
    [Flags] public enum AccessLevel : byte { None = 0, CurrentRead = 1, CurrentWrite = 2 }
    public enum ValueRank { Scalar = -1 }

    public sealed class NodeId : IEquatable<NodeId>
    {
        public ushort NamespaceIndex { get; private set; }
        public NodeIdNetType IdType { get; private set; }
        public uint NumericIdentifier { get; private set; }
        public string StringIdentifier { get; private set; }
        public byte[] ByteStringIdentifier { get; private set; }
        public NodeId(uint id) : this(0, id) { }
        public NodeId(UAConst id) : this(0, (uint)id) { }
        public NodeId(ushort ns, uint id) { NamespaceIndex = ns; IdType = NodeIdNetType.Numeric; NumericIdentifier = id; }
        public NodeId(ushort ns, string id) { NamespaceIndex = ns; IdType = NodeIdNetType.String; StringIdentifier = id; }
        public NodeId(ushort ns, byte[] id, NodeIdNetType type) { NamespaceIndex = ns; IdType = type; ByteStringIdentifier = id; }

        /// <summary>"i=85", "s=Name", "g=…", "b=…", each with an optional "ns=N;" first; null when it is none</summary>
        public static NodeId TryParse(string s)
        {
            s = (s ?? "").Trim();
            ushort ns = 0;
            if (s.StartsWith("ns=")) { int semi = s.IndexOf(';'); if (semi < 0 || !ushort.TryParse(s.Substring(3, semi - 3), out ns)) return null; s = s.Substring(semi + 1); }
            if (s.Length < 2 || s[1] != '=') return null;
            string v = s.Substring(2);
            try
            {
                switch (s[0])
                {
                    case 'i': uint n; return uint.TryParse(v, out n) ? new NodeId(ns, n) : null;
                    case 's': return new NodeId(ns, v);
                    case 'g': return new NodeId(ns, Guid.Parse(v).ToByteArray(), NodeIdNetType.Guid);
                    case 'b': return new NodeId(ns, Convert.FromBase64String(v), NodeIdNetType.ByteString);
                }
            }
            catch (FormatException) { }
            return null;
        }
        public override string ToString()
        {
            string id = IdType == NodeIdNetType.Numeric ? "i=" + NumericIdentifier : IdType == NodeIdNetType.String ? "s=" + StringIdentifier
                : IdType == NodeIdNetType.Guid ? "g=" + new Guid(ByteStringIdentifier) : "b=" + Convert.ToBase64String(ByteStringIdentifier);
            return NamespaceIndex == 0 ? id : "ns=" + NamespaceIndex + ";" + id;
        }
        public bool Equals(NodeId o) { return o != null && ToString() == o.ToString(); }
        public override bool Equals(object o) { return Equals(o as NodeId); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    public struct QualifiedName
    {
        public ushort NamespaceIndex;
        public string Name;
        public QualifiedName(ushort ns, string name) { NamespaceIndex = ns; Name = name; }
    }
    public class LocalizedText
    {
        public string Text;
        public LocalizedText(string text) { Text = text; }
    }

    public class DataValue
    {
        public object Value;
        public uint? StatusCode;
        public DateTime? SourceTimestamp, ServerTimestamp;
        public DataValue(object value, StatusCode? statusCode = null, DateTime? sourceTimestamp = null, DateTime? serverTimestamp = null)
        { Value = value; StatusCode = (uint?)statusCode; SourceTimestamp = sourceTimestamp; ServerTimestamp = serverTimestamp; }
    }
    public class ReadValueId
    {
        public NodeId NodeId { get; }
        public NodeAttribute AttributeId { get; }
        /// <summary>
        /// indexRange and dataEncoding are accepted and dropped, so a read always addresses the
        /// whole value; in the OPC UA ReadValueId both are kept, and an index range selects part of
        /// an array value.
        /// </summary>
        public ReadValueId(NodeId nodeId, NodeAttribute attribute, string indexRange, QualifiedName dataEncoding) { NodeId = nodeId; AttributeId = attribute; }
    }
    public class WriteValue
    {
        public NodeId NodeId { get; }
        public NodeAttribute AttributeId { get; }
        public DataValue Value { get; }
        /// <summary>
        /// indexRange is accepted and dropped, so a write always targets the whole value, whereas
        /// an OPC UA WriteValue can use it to write part of an array.
        /// </summary>
        public WriteValue(NodeId nodeId, NodeAttribute attribute, string indexRange, DataValue value) { NodeId = nodeId; AttributeId = attribute; Value = value; }
    }

    public class ApplicationDescription
    {
        public string ApplicationUri, ProductUri, GatewayServerUri, DiscoveryProfileUri;
        public LocalizedText ApplicationName;
        public ApplicationType Type;
        public string[] DiscoveryUrls;
        public ApplicationDescription(string appUri, string productUri, LocalizedText name, ApplicationType type, string gateway, string discoveryProfile, string[] discoveryUrls)
        { ApplicationUri = appUri; ProductUri = productUri; ApplicationName = name; Type = type; GatewayServerUri = gateway; DiscoveryProfileUri = discoveryProfile; DiscoveryUrls = discoveryUrls; }
    }
    public class UserTokenPolicy
    {
        public string PolicyId, IssuedTokenType, IssuerEndpointUrl, SecurityPolicyUri;
        public UserTokenType TokenType;
        public UserTokenPolicy(string policyId, UserTokenType type, string issuedType, string issuerUrl, string policyUri)
        { PolicyId = policyId; TokenType = type; IssuedTokenType = issuedType; IssuerEndpointUrl = issuerUrl; SecurityPolicyUri = policyUri; }
    }
    public class EndpointDescription
    {
        public string EndpointUrl, SecurityPolicyUri, TransportProfileUri;
        public ApplicationDescription Server;
        public byte[] ServerCertificate;
        public MessageSecurityMode SecurityMode;
        public UserTokenPolicy[] UserIdentityTokens;
        public byte SecurityLevel;
        public EndpointDescription(string url, ApplicationDescription server, byte[] cert, MessageSecurityMode mode, string policyUri, UserTokenPolicy[] tokens, string transport, byte level)
        { EndpointUrl = url; Server = server; ServerCertificate = cert; SecurityMode = mode; SecurityPolicyUri = policyUri; UserIdentityTokens = tokens; TransportProfileUri = transport; SecurityLevel = level; }
    }
    public class UserIdentityAnonymousToken
    {
        public string PolicyId;
        public UserIdentityAnonymousToken(string policyId) { PolicyId = policyId; }
    }
    public class UserIdentityUsernameToken
    {
        public string PolicyId, Username, Algorithm;
        public byte[] PasswordHash;
        public UserIdentityUsernameToken(string policyId, string username, byte[] passwordHash, string algorithm)
        { PolicyId = policyId; Username = username; PasswordHash = passwordHash; Algorithm = algorithm; }
    }

    public class BrowseDescription
    {
        public NodeId Id, ReferenceType;
        public BrowseDirection Direction;
        public bool IncludeSubtypes;
        public uint NodeClassMask;
        public BrowseResultMask ResultMask;
        public BrowseDescription(NodeId id, BrowseDirection direction, NodeId referenceType, bool includeSubtypes, uint nodeClassMask, BrowseResultMask resultMask)
        { Id = id; Direction = direction; ReferenceType = referenceType; IncludeSubtypes = includeSubtypes; NodeClassMask = nodeClassMask; ResultMask = resultMask; }
    }
    public class ReferenceDescription
    {
        public NodeId ReferenceTypeId, TargetId;
        public QualifiedName BrowseName;
        public LocalizedText DisplayName;
        public NodeClass NodeClass;
    }
    public class BrowseResult
    {
        public uint StatusCode;
        public byte[] ContinuationPoint;
        public ReferenceDescription[] Refs;
    }

    public class ReferenceNode
    {
        public NodeId ReferenceType, Target;
        public bool IsInverse;
        public ReferenceNode(NodeId referenceType, NodeId target, bool isInverse) { ReferenceType = referenceType; Target = target; IsInverse = isInverse; }
    }
    public class Node
    {
        public NodeId Id;
        public QualifiedName BrowseName;
        public LocalizedText DisplayName, Description;
        public List<ReferenceNode> References = new List<ReferenceNode>();
        public virtual NodeClass Class { get { return NodeClass.Unspecified; } }
        protected Node(NodeId id, QualifiedName browseName, LocalizedText displayName, LocalizedText description)
        { Id = id; BrowseName = browseName; DisplayName = displayName; Description = description; }
    }
    public class NodeObject : Node
    {
        public NodeObject(NodeId id, QualifiedName browseName, LocalizedText displayName, LocalizedText description, uint writeMask, uint userWriteMask, byte eventNotifier)
            : base(id, browseName, displayName, description) { }
        public override NodeClass Class { get { return NodeClass.Object; } }
    }
    public class NodeVariable : Node
    {
        public AccessLevel AccessLevel, UserAccessLevel;
        public NodeId DataType;
        public ValueRank ValueRank;
        public NodeVariable(NodeId id, QualifiedName browseName, LocalizedText displayName, LocalizedText description, uint writeMask, uint userWriteMask,
            AccessLevel accessLevel, AccessLevel userAccessLevel, double minimumSamplingInterval, bool historizing, NodeId dataType, ValueRank valueRank)
            : base(id, browseName, displayName, description) { AccessLevel = accessLevel; UserAccessLevel = userAccessLevel; DataType = dataType; ValueRank = valueRank; }
        public override NodeClass Class { get { return NodeClass.Variable; } }
    }

    /// <summary>The stand-in's own framing: a message is an object[] behind its length, each value behind a type tag.</summary>
    internal static class Wire
    {
        public static void Send(Stream s, params object[] message)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m, Encoding.UTF8);
            Put(w, message);
            byte[] body = m.ToArray();
            lock (s) { s.Write(BitConverter.GetBytes(body.Length), 0, 4); s.Write(body, 0, body.Length); s.Flush(); }
        }
        /// <summary>The next message, or null when the stream ended.</summary>
        public static object[] Receive(Stream s, int max)
        {
            byte[] n = Exactly(s, 4);
            if (n == null) return null;
            int len = BitConverter.ToInt32(n, 0);
            if (len < 0 || len > max) throw new InvalidDataException("a message of " + len + " bytes");
            byte[] body = Exactly(s, len);
            return body == null ? null : (object[])Get(new BinaryReader(new MemoryStream(body), Encoding.UTF8));
        }
        static byte[] Exactly(Stream s, int n)
        {
            var b = new byte[n]; int got = 0;
            while (got < n) { int r = s.Read(b, got, n - got); if (r <= 0) return null; got += r; }
            return b;
        }
        static void Put(BinaryWriter w, object v)
        {
            if (v == null) { w.Write((byte)0); return; }
            if (v is Enum) v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
            switch (v)
            {
                case bool x: w.Write((byte)1); w.Write(x); return;
                case sbyte x: w.Write((byte)2); w.Write(x); return;
                case byte x: w.Write((byte)3); w.Write(x); return;
                case short x: w.Write((byte)4); w.Write(x); return;
                case ushort x: w.Write((byte)5); w.Write(x); return;
                case int x: w.Write((byte)6); w.Write(x); return;
                case uint x: w.Write((byte)7); w.Write(x); return;
                case long x: w.Write((byte)8); w.Write(x); return;
                case ulong x: w.Write((byte)9); w.Write(x); return;
                case float x: w.Write((byte)10); w.Write(x); return;
                case double x: w.Write((byte)11); w.Write(x); return;
                case string x: w.Write((byte)12); w.Write(x); return;
                case DateTime x: w.Write((byte)13); w.Write(x.ToBinary()); return;
                case byte[] x: w.Write((byte)14); w.Write(x.Length); w.Write(x); return;
                case NodeId x:
                    w.Write((byte)16); w.Write(x.NamespaceIndex); w.Write((byte)x.IdType);
                    if (x.IdType == NodeIdNetType.Numeric) w.Write(x.NumericIdentifier);
                    else if (x.IdType == NodeIdNetType.String) w.Write(x.StringIdentifier ?? "");
                    else { w.Write(x.ByteStringIdentifier.Length); w.Write(x.ByteStringIdentifier); }
                    return;
                case LocalizedText x: w.Write((byte)17); Put(w, x.Text); return;
                case QualifiedName x: w.Write((byte)18); w.Write(x.NamespaceIndex); Put(w, x.Name); return;
                case Array x: w.Write((byte)15); w.Write(x.Length); foreach (object e in x) Put(w, e); return;
            }
            throw new NotSupportedException("the OPC UA stand-in carries no " + v.GetType().Name);
        }
        static object Get(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadBoolean();
                case 2: return r.ReadSByte();
                case 3: return r.ReadByte();
                case 4: return r.ReadInt16();
                case 5: return r.ReadUInt16();
                case 6: return r.ReadInt32();
                case 7: return r.ReadUInt32();
                case 8: return r.ReadInt64();
                case 9: return r.ReadUInt64();
                case 10: return r.ReadSingle();
                case 11: return r.ReadDouble();
                case 12: return r.ReadString();
                case 13: return DateTime.FromBinary(r.ReadInt64());
                case 14: return r.ReadBytes(r.ReadInt32());
                case 15: { var a = new object[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = Get(r); return a; }
                case 16:
                    {
                        ushort ns = r.ReadUInt16(); var t = (NodeIdNetType)r.ReadByte();
                        return t == NodeIdNetType.Numeric ? new NodeId(ns, r.ReadUInt32()) : t == NodeIdNetType.String ? new NodeId(ns, r.ReadString())
                            : new NodeId(ns, r.ReadBytes(r.ReadInt32()), t);
                    }
                case 17: return new LocalizedText((string)Get(r));
                case 18: { ushort ns = r.ReadUInt16(); return new QualifiedName(ns, (string)Get(r)); }
            }
            throw new InvalidDataException("not a message of the OPC UA stand-in");
        }

        // The structures, as arrays of plain values.
        public static object[] Of(ApplicationDescription a) { return a == null ? null : new object[] { a.ApplicationUri, a.ProductUri, a.ApplicationName, (int)a.Type, a.GatewayServerUri, a.DiscoveryProfileUri, a.DiscoveryUrls }; }
        public static ApplicationDescription App(object o)
        {
            var a = (object[])o;
            return a == null ? null : new ApplicationDescription((string)a[0], (string)a[1], (LocalizedText)a[2], (ApplicationType)(int)a[3], (string)a[4], (string)a[5], ((object[])a[6])?.Cast<string>().ToArray());
        }
        public static object[] Of(EndpointDescription e)
        {
            return new object[] { e.EndpointUrl, Of(e.Server), e.ServerCertificate, (int)e.SecurityMode, e.SecurityPolicyUri,
                (e.UserIdentityTokens ?? new UserTokenPolicy[0]).Select(t => new object[] { t.PolicyId, (int)t.TokenType, t.IssuedTokenType, t.IssuerEndpointUrl, t.SecurityPolicyUri }).ToArray(),
                e.TransportProfileUri, e.SecurityLevel };
        }
        public static EndpointDescription Endpoint(object o)
        {
            var a = (object[])o;
            return new EndpointDescription((string)a[0], App(a[1]), (byte[])a[2], (MessageSecurityMode)(int)a[3], (string)a[4],
                ((object[])a[5]).Cast<object[]>().Select(t => new UserTokenPolicy((string)t[0], (UserTokenType)(int)t[1], (string)t[2], (string)t[3], (string)t[4])).ToArray(),
                (string)a[6], (byte)a[7]);
        }
        public static object[] Of(DataValue d) { return new object[] { d.Value, d.StatusCode, d.SourceTimestamp, d.ServerTimestamp }; }
        public static DataValue Value(object o)
        {
            var a = (object[])o;
            return new DataValue(a[0], (StatusCode?)(uint?)a[1], (DateTime?)a[2], (DateTime?)a[3]);
        }
        public static object[] Of(BrowseResult b)
        {
            return new object[] { b.StatusCode, b.ContinuationPoint, (b.Refs ?? new ReferenceDescription[0])
                .Select(d => new object[] { d.ReferenceTypeId, d.TargetId, d.BrowseName, d.DisplayName, (int)d.NodeClass }).ToArray() };
        }
        public static BrowseResult Browsed(object o)
        {
            var a = (object[])o;
            return new BrowseResult { StatusCode = (uint)a[0], ContinuationPoint = (byte[])a[1], Refs = ((object[])a[2]).Cast<object[]>()
                .Select(d => new ReferenceDescription { ReferenceTypeId = (NodeId)d[0], TargetId = (NodeId)d[1], BrowseName = (QualifiedName)d[2], DisplayName = (LocalizedText)d[3], NodeClass = (NodeClass)(int)d[4] }).ToArray() };
        }
    }
}
