/*
 * STAND-IN (see Core.cs): the OPC UA server. Master accepts connections and serves each on its
 * own thread, handing the requests to the Application, whose handlers a server overrides. The
 * Application keeps the address space, which holds the Objects folder from the start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using LibUA.Core;
using Microsoft.Extensions.Logging;

namespace LibUA.Server
{
    public class Application
    {
        public struct SessionCreationInfo { public EndPoint Endpoint; }

        protected ConcurrentDictionary<NodeId, Node> AddressSpaceTable = new ConcurrentDictionary<NodeId, Node>();
        public Application()
        {
            var objects = new NodeObject(new NodeId(UAConst.ObjectsFolder), new QualifiedName(0, "Objects"), new LocalizedText("Objects"), new LocalizedText("Objects"), 0, 0, 0);
            AddressSpaceTable.TryAdd(objects.Id, objects);
        }

        public virtual X509Certificate2 ApplicationCertificate { get { return null; } }
        public virtual RSA ApplicationPrivateKey { get { return null; } }
        public virtual object SessionCreate(SessionCreationInfo sessionInfo) { return new object(); }
        public virtual bool SessionValidateClientUser(object session, object userIdentityToken) { return true; }
        public virtual void SessionRelease(object session) { }
        public virtual ApplicationDescription GetApplicationDescription(string endpointUrlHint) { return null; }
        public virtual IList<EndpointDescription> GetEndpointDescriptions(string endpointUrlHint) { return new EndpointDescription[0]; }

        /// <summary>The value of a node; a node the address space lacks is BadNodeIdUnknown.</summary>
        protected virtual DataValue HandleReadRequestInternal(NodeId id)
        {
            // Any node in the table, the Objects folder included, reads Good with a null value in
            // this stub; under OPC UA, reading Value on an Object node gives
            // BadAttributeIdInvalid.
            return AddressSpaceTable.ContainsKey(id) ? new DataValue(null, StatusCode.Good) : new DataValue(null, StatusCode.BadNodeIdUnknown);
        }
        public virtual DataValue[] HandleReadRequest(object session, ReadValueId[] ids)
        {
            return ids.Select(r =>
            {
                if (r.AttributeId == NodeAttribute.Value) return HandleReadRequestInternal(r.NodeId);
                Node n;
                if (!AddressSpaceTable.TryGetValue(r.NodeId, out n)) return new DataValue(null, StatusCode.BadNodeIdUnknown);
                var v = n as NodeVariable;
                switch (r.AttributeId)
                {
                    case NodeAttribute.BrowseName: return new DataValue(n.BrowseName, StatusCode.Good);
                    case NodeAttribute.DisplayName: return new DataValue(n.DisplayName, StatusCode.Good);
                    case NodeAttribute.Description: return new DataValue(n.Description, StatusCode.Good);
                }
                if (v == null) return new DataValue(null, StatusCode.BadAttributeIdInvalid);
                switch (r.AttributeId)
                {
                    case NodeAttribute.DataType: return new DataValue(v.DataType, StatusCode.Good);
                    case NodeAttribute.AccessLevel: return new DataValue((byte)v.AccessLevel, StatusCode.Good);
                    case NodeAttribute.UserAccessLevel: return new DataValue((byte)v.UserAccessLevel, StatusCode.Good);
                    case NodeAttribute.ValueRank: return new DataValue((int)v.ValueRank, StatusCode.Good);
                }
                // Every attribute not handled above, NodeId and NodeClass among them, ends here as
                // BadAttributeIdInvalid, while an OPC UA server answers NodeId and NodeClass for
                // every node.
                return new DataValue(null, StatusCode.BadAttributeIdInvalid);
            }).ToArray();
        }
        public virtual uint[] HandleWriteRequest(object session, WriteValue[] values)
        {
            return values.Select(v => (uint)StatusCode.BadNotWritable).ToArray();
        }
        // The hierarchical reference types: HierarchicalReferences, HasChild, Organizes,
        // HasEventSource, Aggregates, HasSubtype, HasProperty, HasComponent, HasNotifier.
        static readonly uint[] Hierarchical = { 33, 34, 35, 36, 44, 45, 46, 47, 48 };
        /// <summary>The forward references of each node, hierarchical ones when asked so, to targets of the classes in the mask.</summary>
        public virtual BrowseResult[] HandleBrowseRequest(object session, BrowseDescription[] what)
        {
            return what.Select(d =>
            {
                Node n;
                if (d.Id == null || !AddressSpaceTable.TryGetValue(d.Id, out n)) return new BrowseResult { StatusCode = (uint)StatusCode.BadNodeIdUnknown, Refs = new ReferenceDescription[0] };
                // With a null reference type, the filter below still keeps only hierarchical
                // references, whereas OPC UA returns references of all types in that case.
                // IncludeSubtypes widens only HierarchicalReferences, so a browse for HasChild
                // with subtypes matches HasChild alone; the standard would also match Aggregates,
                // HasSubtype, HasComponent and HasProperty.
                bool anyType = d.ReferenceType == null || (d.IncludeSubtypes && d.ReferenceType.Equals(new NodeId(UAConst.HierarchicalReferences)));
                var refs = new List<ReferenceDescription>();
                foreach (ReferenceNode r in n.References.Where(r => !r.IsInverse))
                {
                    if (anyType ? !(r.ReferenceType.NamespaceIndex == 0 && Hierarchical.Contains(r.ReferenceType.NumericIdentifier)) : !r.ReferenceType.Equals(d.ReferenceType)) continue;
                    Node t;
                    if (!AddressSpaceTable.TryGetValue(r.Target, out t)) continue;
                    if (d.NodeClassMask != 0 && ((uint)t.Class & d.NodeClassMask) == 0) continue;
                    refs.Add(new ReferenceDescription { ReferenceTypeId = r.ReferenceType, TargetId = t.Id, BrowseName = t.BrowseName, DisplayName = t.DisplayName, NodeClass = t.Class });
                }
                return new BrowseResult { StatusCode = (uint)StatusCode.Good, Refs = refs.ToArray() };
            }).ToArray();
        }
    }

    public class Master
    {
        readonly Application app;
        readonly int port, timeout, backlog, maxClients, maxMessageSize;
        readonly ILogger logger;
        TcpListener listener;
        int clients;

        public Master(Application app, int port, int timeout, int backlog, int maxClients, ILogger logger, int maxMessageSize)
        { this.app = app; this.port = port; this.timeout = timeout; this.backlog = backlog; this.maxClients = maxClients; this.logger = logger; this.maxMessageSize = maxMessageSize; }

        public void Start() { Start(IPAddress.Any); }
        public void Start(IPAddress address)
        {
            listener = new TcpListener(address, port);
            listener.Start(backlog);
            var l = listener;
            new Thread(() => Accept(l)) { IsBackground = true, Name = "OPC UA stand-in server" }.Start();
        }
        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l != null) l.Stop();
        }

        void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => Serve(c, l)) { IsBackground = true }.Start();
            }
        }
        void Serve(TcpClient c, TcpListener l)
        {
            object session = null;
            bool counted = false;
            try
            {
                c.NoDelay = true;
                var net = c.GetStream();
                if (Interlocked.Increment(ref clients) > maxClients) { counted = true; Wire.Send(net, (uint)StatusCode.BadTooManySessions); return; }
                counted = true;
                Wire.Send(net, (uint)StatusCode.Good);
                while (listener == l)
                {
                    object[] m = Wire.Receive(net, maxMessageSize);
                    if (m == null) return;
                    object[] answer;
                    switch ((string)m[0])
                    {
                        case "open": answer = new object[] { (uint)StatusCode.Good }; break;
                        case "endpoints": answer = new object[] { (uint)StatusCode.Good, app.GetEndpointDescriptions((string)m[1]).Select(Wire.Of).ToArray() }; break;
                        case "session":
                            if (session != null) app.SessionRelease(session);
                            session = app.SessionCreate(new Application.SessionCreationInfo { Endpoint = c.Client.RemoteEndPoint });
                            answer = new object[] { (uint)StatusCode.Good };
                            break;
                        case "activate":
                            var t = (object[])m[1];
                            object token = t == null ? null : (string)t[0] == "anonymous" ? (object)new UserIdentityAnonymousToken((string)t[1])
                                : new UserIdentityUsernameToken((string)t[1], (string)t[2], (byte[])t[3], (string)t[4]);
                            answer = new object[] { (uint)(session == null ? StatusCode.BadTcpSecureChannelUnknown
                                : app.SessionValidateClientUser(session, token) ? StatusCode.Good : StatusCode.BadUserAccessDenied) };
                            break;
                        case "read":
                            answer = new object[] { (uint)StatusCode.Good, app.HandleReadRequest(session, ((object[])m[1]).Cast<object[]>()
                                .Select(x => new ReadValueId((NodeId)x[0], (NodeAttribute)(int)x[1], null, new QualifiedName())).ToArray()).Select(Wire.Of).ToArray() };
                            break;
                        case "write":
                            answer = new object[] { (uint)StatusCode.Good, app.HandleWriteRequest(session, ((object[])m[1]).Cast<object[]>()
                                .Select(x => new WriteValue((NodeId)x[0], (NodeAttribute)(int)x[1], null, Wire.Value(x[2]))).ToArray()) };
                            break;
                        case "browse":
                            answer = new object[] { (uint)StatusCode.Good, app.HandleBrowseRequest(session, ((object[])m[1]).Cast<object[]>()
                                .Select(x => new BrowseDescription((NodeId)x[0], BrowseDirection.Forward, (NodeId)x[1], (bool)x[2], (uint)x[3], BrowseResultMask.All)).ToArray()).Select(Wire.Of).ToArray() };
                            break;
                        case "close":
                            Wire.Send(net, (uint)StatusCode.Good);
                            return;
                        default: answer = new object[] { (uint)StatusCode.BadTcpSecureChannelUnknown }; break;
                    }
                    Wire.Send(net, answer);
                }
            }
            catch (Exception x) { if (logger != null) logger.Log(LogLevel.Debug, 0, x.Message, x, (s, e) => s); }
            finally
            {
                if (session != null) try { app.SessionRelease(session); } catch (Exception) { }
                if (counted) Interlocked.Decrement(ref clients);
                try { c.Close(); } catch (Exception) { }
            }
        }
    }
}
