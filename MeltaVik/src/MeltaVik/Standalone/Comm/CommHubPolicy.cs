/*
 * Holds the hub's log and title hooks and a run-wide deny list of ports, read once from the
 * MELTAVIK_COMM_DENY environment variable. Denied works out every port a block could bind from
 * its configuration and returns a refusal for the first denied one, which Runner.Loop turns into
 * an error state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Comm
{
    public sealed partial class CommHub : IDisposable
    {
        /// <summary>
        /// Log lines are dropped by default, and Held uses Title to name this hub when it refuses
        /// another hub's block.
        /// </summary>
        public System.Action<string> Log = s => { };
        public System.Func<string> Title = () => "another open model";
        internal static string DeniedPort(int port)
        {
            return denied.Contains(port) ? "not opened: port " + port + " is denied in this run (MELTAVIK_COMM_DENY)" : null;
        }
        private static HashSet<int> DenyList()
        {
            var s = new HashSet<int>();
            // Tokens are split on comma, semicolon or space, and empty, non-numeric and
            // non-positive tokens are skipped. Example: "502, 4840" gives 502, an empty token and
            // 4840, so the set is {502, 4840}.
            foreach (string t in (Environment.GetEnvironmentVariable("MELTAVIK_COMM_DENY") ?? "").Split(new[] { ',', ';', ' ' }))
            { int p; if (int.TryParse(t.Trim(), out p) && p > 0) s.Add(p); }
            return s;
        }
        /// <summary>Why a block must not be opened in this run, or null.</summary>
        internal static string Denied(BlockConfig c)
        {
            // When no port is denied, Ports is not computed at all.
            if (denied.Count == 0) return null;
            foreach (int p in Ports(c))
                if (denied.Contains(p)) return "not opened: port " + p + " is denied in this run (MELTAVIK_COMM_DENY)";
            return null;
        }
        // Which ports a block can end up binding: those in its Address, or a well-known one when it chose none
        // — plus a UDP block's own receive port.
        private static List<int> Ports(BlockConfig c)
        {
            var o = new List<int>();
            string a = (c.Address ?? "").Trim();
            foreach (Match m in Regex.Matches(a, @":(\d{1,5})(?!\d)")) o.Add(int.Parse(m.Groups[1].Value));
            bool ws = a.StartsWith("ws", StringComparison.OrdinalIgnoreCase);
            if (c.Protocol == "TwinLink")
            {
                // A TwinLink address that neither starts with ws nor contains a slash is dialled at
                // 8710 when it names no port, so "host" gives 8710 and "host:9000" gives 9000. A ws
                // URL with no port gets 443 for wss and 80 otherwise.
                if (!ws && a.IndexOf('/') < 0) { if (o.Count == 0) o.Add(8710); }
                else if (o.Count == 0) o.Add(a.StartsWith("wss", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
            }
            else if (o.Count == 0) o.Add(c.Protocol == "OPC UA" ? 4840 : c.Protocol == "S7" ? 102 : c.Protocol == "ADS" ? 48898
                : c.Protocol == "TCP" || c.Protocol == "UDP" ? 2000 : 502);
            // A positive listen option on a UDP block adds its receive port.
            if (c.Protocol == "UDP" && c.OptInt("listen", 0) > 0) o.Add(c.OptInt("listen", 0));
            return o;
        }
    }
}
