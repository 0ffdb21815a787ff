/*
 * Passwords of the blocks' logins by server address and user: in memory for this run and, when
 * the user asks to remember one, in a file encrypted for this user on this PC (DPAPI). Refused and
 * Declined record, for this run, a password the server turned down and a question the user
 * cancelled; a new password clears both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace MeltaVik.Standalone.Comm
{
    public static class Logins
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, string> run = new Dictionary<string, string>();
        static readonly HashSet<string> refused = new HashSet<string>(), declined = new HashSet<string>();
        static Dictionary<string, string> saved;
        static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "logins.dat");

        /// <summary>The server of an address, for display and comparison: host:port of a URL, else the address.</summary>
        public static string Server(string address)
        {
            // A REST block's key carries "rest:" before its URL; an address that is not a URL, such
            // as "host:port", is its own server.
            string a = (address ?? "").Trim();
            if (a.StartsWith("rest:", StringComparison.Ordinal)) a = a.Substring(5);
            Uri u;
            if (Uri.TryCreate(a, UriKind.Absolute, out u) && u.Host.Length > 0) return u.Port > 0 ? u.Host + ":" + u.Port : u.Host;
            return a;
        }
        public static bool SameServer(string a, string b) { return string.Equals(Server(a), Server(b), StringComparison.OrdinalIgnoreCase); }
        static string Key(string a, string u) { return (a ?? "").Trim().ToLowerInvariant() + "\n" + (u ?? ""); }

        public static string Get(string address, string user)
        {
            // This run's password wins over a kept one, so a password given without Remember is used.
            string k = Key(address, user), p;
            lock (gate) return run.TryGetValue(k, out p) || Saved().TryGetValue(k, out p) ? p : null;
        }
        public static void Put(string address, string user, string password, bool remember)
        {
            if (password == null) { Forget(address, user); return; }
            string k = Key(address, user);
            lock (gate)
            {
                // A new password clears the refusal and the cancelled question; without Remember an
                // older kept one is taken off the file too.
                run[k] = password; refused.Remove(k); declined.Remove(k);
                if (remember) Saved()[k] = password; else Saved().Remove(k);
                Store();
            }
        }
        public static void Forget(string address, string user)
        {
            string k = Key(address, user);
            lock (gate) { run.Remove(k); Saved().Remove(k); refused.Remove(k); Store(); }
        }
        public static bool IsSaved(string address, string user) { lock (gate) return Saved().ContainsKey(Key(address, user)); }
        public static bool Refused(string address, string user) { lock (gate) return refused.Contains(Key(address, user)); }
        public static void Refuse(string address, string user) { lock (gate) refused.Add(Key(address, user)); }
        public static bool Declined(string address, string user) { lock (gate) return declined.Contains(Key(address, user)); }
        public static void Decline(string address, string user) { lock (gate) declined.Add(Key(address, user)); }

        static Dictionary<string, string> Saved()
        {
            if (saved != null) return saved;
            // Read once; a file that cannot be decrypted (another user, another PC) counts as empty.
            saved = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(File))
                    saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File), null, DataProtectionScope.CurrentUser))) ?? saved;
            }
            catch (Exception) { }
            return saved;
        }
        static void Store()
        {
            // A failed write keeps the passwords for this run only.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllBytes(File, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(saved)), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }
    }
}
