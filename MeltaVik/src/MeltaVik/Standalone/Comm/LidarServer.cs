/*
 * The stream server of every stream that is neither a text server nor a REST block: it listens on
 * its Address and hands each scan the model sends (op scan) to every connected client as one line
 * of JSON. Like TextServer it reports sstate with its clients to the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    public sealed class LidarServer : IDisposable
    {
        public const int DefaultPort = 2112;
        readonly CommHub hub;
        readonly object gate = new object();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        Config cfg;
        string where = "";
        volatile bool disposed;

        public string Address { get { return cfg.Address; } }

        public LidarServer(CommHub hub, Config c)
        {
            this.hub = hub; cfg = c;
            try
            {
                // The address is read as TextServer reads its own: ":port" listens on every network
                // card, and the state line says which.
                IPEndPoint ep = TextServer.Endpoint(c.Address, DefaultPort);
                where = (c.Address.StartsWith(":") ? "every network card" : ep.Address.ToString()) + ":" + ep.Port;
                listener = new TcpListener(ep);
                listener.Start();
                Task.Run(() => Accept());
                Report();
            }
            catch (Exception ex)
            {
                // A port in use or a bad address leaves the stream in error; the model is told
                // once and nothing listens.
                listener = null;
                hub.Send(new JObject { ["op"] = "sstate", ["b"] = c.Name, ["state"] = "error", ["msg"] = ex.Message, ["clients"] = 0 });
                hub.Log(c.Name + ": error - " + ex.Message);
            }
        }
        public void Update(Config c) { lock (gate) cfg = c; }

        async Task Accept()
        {
            while (!disposed)
            {
                TcpClient t;
                try { t = await listener.AcceptTcpClientAsync(); } catch (Exception) { if (disposed) return; continue; }
                // A client that stops reading holds a send for at most two seconds before it is dropped.
                t.NoDelay = true; t.SendTimeout = 2000;
                lock (gate) clients.Add(t);
                hub.Log(cfg.Name + ": " + t.Client.RemoteEndPoint + " connected");
                Report();
            }
        }

        /// <summary>Sends the scan, as one line of JSON, to every client.</summary>
        public void OnScan(JObject m)
        {
            byte[] line = Encoding.UTF8.GetBytes(m.ToString(Formatting.None) + "\n");
            // The clients are written outside the lock; one that fails is dropped and the model
            // told the new count.
            List<TcpClient> to;
            lock (gate) to = clients.ToList();
            foreach (TcpClient t in to)
            {
                try { t.GetStream().Write(line, 0, line.Length); }
                catch (Exception) { lock (gate) clients.Remove(t); try { t.Close(); } catch (Exception) { } Report(); }
            }
        }

        void Report()
        {
            int n;
            lock (gate) n = clients.Count;
            hub.Send(new JObject { ["op"] = "sstate", ["b"] = cfg.Name, ["state"] = "listening",
                ["msg"] = where + " - " + (n == 0 ? "no client yet" : n + (n == 1 ? " client" : " clients")), ["clients"] = n });
        }

        public void Dispose()
        {
            disposed = true;
            try { if (listener != null) listener.Stop(); } catch (Exception) { }
            lock (gate) { foreach (TcpClient t in clients) try { t.Close(); } catch (Exception) { } clients.Clear(); }
        }

        public sealed class Config
        {
            public string Name, Address;
            public static Config Parse(JObject o) { return new Config { Name = (string)o["name"], Address = ((string)o["address"] ?? "").Trim() }; }
        }
    }
}
