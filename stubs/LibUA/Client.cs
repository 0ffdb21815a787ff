/*
 * STAND-IN (see Core.cs): the OPC UA client. Each call is one request and one answer in the
 * stand-in's framing, on the connection Connect opened. There is no message security: a Sign mode
 * throws. The password of a user token travels as the bytes given, whatever the token's policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LibUA.Core;

namespace LibUA
{
    public class Client : IDisposable
    {
        readonly string target;
        readonly int port, timeoutSeconds, maxMessageSize;
        TcpClient tcp;
        NetworkStream net;

        public Client(string target, int port, int timeoutSeconds, int maxMessageSize)
        { this.target = target; this.port = port; this.timeoutSeconds = timeoutSeconds; this.maxMessageSize = maxMessageSize; }

        public virtual X509Certificate2 ApplicationCertificate { get { return null; } }
        public virtual RSA ApplicationPrivateKey { get { return null; } }
        public bool IsConnected { get { return tcp != null && tcp.Connected; } }

        /// <summary>Opens the connection and reads the server's greeting.</summary>
        public StatusCode Connect()
        {
            try
            {
                tcp = new TcpClient { NoDelay = true };
                if (!tcp.ConnectAsync(target, port).Wait(timeoutSeconds * 1000)) { Dispose(); return StatusCode.BadConnectionRejected; }
                tcp.ReceiveTimeout = tcp.SendTimeout = timeoutSeconds * 1000;
                net = tcp.GetStream();
                object[] hello = Wire.Receive(net, maxMessageSize);
                var st = hello == null ? StatusCode.BadConnectionRejected : (StatusCode)(uint)hello[0];
                if (st != StatusCode.Good) Dispose();
                return st;
            }
            catch (Exception) { Dispose(); return StatusCode.BadConnectionRejected; }
        }

        public StatusCode OpenSecureChannel(MessageSecurityMode mode, SecurityPolicy policy, byte[] serverCert)
        {
            // Any policy other than None or Invalid throws too, even with mode None; LibUA's
            // client itself can open signed and encrypted channels.
            if (mode != MessageSecurityMode.None || (policy != SecurityPolicy.None && policy != SecurityPolicy.Invalid))
                throw new NotSupportedException("this build's OPC UA stand-in has no message security (Sign, Sign & encrypt): use Security None");
            return Call("open").Item1;
        }
        public StatusCode GetEndpoints(out EndpointDescription[] endpoints, string[] locales)
        {
            var r = Call("endpoints", "opc.tcp://" + target + ":" + port + "/");
            endpoints = r.Item1 == StatusCode.Good ? ((object[])r.Item2[1]).Select(Wire.Endpoint).ToArray() : null;
            return r.Item1;
        }
        public StatusCode CreateSession(ApplicationDescription app, string name, int timeout) { return Call("session", Wire.Of(app), name).Item1; }
        public StatusCode ActivateSession(object token, string[] locales, SecurityPolicy? tokenPolicy = null)
        {
            var a = token as UserIdentityAnonymousToken;
            var u = token as UserIdentityUsernameToken;
            return Call("activate", (object)(a != null ? new object[] { "anonymous", a.PolicyId }
                : u != null ? new object[] { "user", u.PolicyId, u.Username, u.PasswordHash, u.Algorithm } : null)).Item1;
        }
        public StatusCode Read(ReadValueId[] ids, out DataValue[] values)
        {
            var r = Call("read", (object)ids.Select(x => new object[] { x.NodeId, (int)x.AttributeId }).ToArray());
            values = r.Item1 == StatusCode.Good ? ((object[])r.Item2[1]).Select(Wire.Value).ToArray() : null;
            return r.Item1;
        }
        public StatusCode Write(WriteValue[] values, out uint[] results)
        {
            var r = Call("write", (object)values.Select(x => new object[] { x.NodeId, (int)x.AttributeId, Wire.Of(x.Value) }).ToArray());
            results = r.Item1 == StatusCode.Good ? ((object[])r.Item2[1]).Cast<uint>().ToArray() : null;
            return r.Item1;
        }
        public StatusCode Browse(BrowseDescription[] what, uint maxReferences, out BrowseResult[] results)
        {
            var r = Call("browse", (object)what.Select(x => new object[] { x.Id, x.ReferenceType, x.IncludeSubtypes, x.NodeClassMask }).ToArray());
            results = r.Item1 == StatusCode.Good ? ((object[])r.Item2[1]).Select(Wire.Browsed).ToArray() : null;
            return r.Item1;
        }
        /// <summary>The stand-in hands out no continuation points, so none is valid.</summary>
        public StatusCode BrowseNext(IList<byte[]> continuationPoints, bool release, out BrowseResult[] results)
        {
            // Answers without contacting the server and always returns Good, where LibUA's client
            // sends the points to the server.
            results = continuationPoints.Select(c => new BrowseResult { StatusCode = (uint)StatusCode.BadContinuationPointInvalid, Refs = new ReferenceDescription[0] }).ToArray();
            return StatusCode.Good;
        }
        public StatusCode Disconnect()
        {
            var st = IsConnected ? Call("close").Item1 : StatusCode.Good;
            Dispose();
            return st;
        }

        Tuple<StatusCode, object[]> Call(string op, params object[] args)
        {
            if (net == null) return Tuple.Create(StatusCode.BadTcpSecureChannelUnknown, (object[])null);
            try
            {
                Wire.Send(net, new object[] { op }.Concat(args).ToArray());
                object[] r = Wire.Receive(net, maxMessageSize);
                if (r == null) { Dispose(); return Tuple.Create(StatusCode.BadConnectionRejected, (object[])null); }
                return Tuple.Create((StatusCode)(uint)r[0], r);
            }
            catch (Exception) { Dispose(); return Tuple.Create(StatusCode.BadConnectionRejected, (object[])null); }
        }

        public void Dispose()
        {
            try { if (tcp != null) tcp.Close(); } catch (Exception) { }
            tcp = null; net = null;
        }
    }
}
