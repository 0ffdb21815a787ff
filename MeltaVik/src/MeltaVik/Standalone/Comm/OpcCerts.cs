/*
 * The program's own certificate, made on first use with its private key and kept as a PKCS#12 file,
 * and the folders of server certificates the user trusted or rejected, one DER file each named by
 * its thumbprint. Accepted, Declined and Passed record this run's answers; the HTTPS callback and
 * the runners write them from other threads. The certificate is built with Mono.Security, since
 * CertificateRequest is not supported on Mono.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security.X509.Extensions;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>A certificate of this program with the means to make its private key.</summary>
    public sealed class OwnCert
    {
        public X509Certificate2 Certificate;
        public string AppUri;
        /// <summary>A fresh RSA object holding the certificate's private key.</summary>
        public RSA NewKey()
        {
            // A copy, so a caller may dispose it without touching the certificate's own key.
            var r = RSA.Create();
            r.ImportParameters(((RSA)Certificate.PrivateKey).ExportParameters(true));
            return r;
        }
    }

    public static class OpcCerts
    {
        /// <summary>Thumbprints accepted for this run (trusted, or "once").</summary>
        public static readonly ConcurrentDictionary<string, bool> Accepted = new ConcurrentDictionary<string, bool>();
        /// <summary>Thumbprints the user said no to in this run.</summary>
        public static readonly ConcurrentDictionary<string, bool> Declined = new ConcurrentDictionary<string, bool>();
        /// <summary>Thumbprints let through without a question (Trust any, or no security).</summary>
        public static readonly ConcurrentDictionary<string, bool> Passed = new ConcurrentDictionary<string, bool>();
        static readonly object gate = new object();

        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "pki");
        /// <summary>The folder of the "own", "trusted" or "rejected" certificates.</summary>
        public static string Folder(string which) { return Path.Combine(Root, which); }

        /// <summary>The program's certificate for appName, made with its key on first use (under pki, or the default folder).</summary>
        public static OwnCert Own(string appName, string pki = null)
        {
            // One file per application name, with the characters a file name may not hold left out.
            string dir = pki != null ? Path.Combine(pki, "own") : Folder("own");
            string file = Path.Combine(dir, string.Concat(appName.Split(Path.GetInvalidFileNameChars())) + ".pfx");
            lock (gate)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(file, Make(appName));
                }
                // Exportable, so NewKey can copy the private key out.
                var c = new X509Certificate2(File.ReadAllBytes(file), "", X509KeyStorageFlags.Exportable);
                return new OwnCert { Certificate = c, AppUri = AppUri(c) };
            }
        }
        static byte[] Make(string appName)
        {
            string host = Dns.GetHostName();
            var rsa = new RSACryptoServiceProvider(2048);
            var b = new Mono.Security.X509.X509CertificateBuilder(3);
            // The serial is random and kept positive (its top bit clear), as DER requires.
            byte[] serial = Guid.NewGuid().ToByteArray(); serial[0] &= 0x7F;
            b.SerialNumber = serial;
            b.IssuerName = b.SubjectName = "CN=" + appName.Replace(",", " ") + ", DC=" + host;
            // Valid from yesterday, so a peer whose clock is a little behind still takes it.
            b.NotBefore = DateTime.UtcNow.AddDays(-1);
            b.NotAfter = DateTime.UtcNow.AddYears(5);
            b.SubjectPublicKey = rsa;
            b.Hash = "SHA256";
            // OPC UA finds the application URI in the subject alternative name, beside the host name.
            b.Extensions.Add(new SubjectAltNameExtension(null, new[] { host }, null, new[] { "urn:" + host + ":" + appName.Replace(" ", "") }));
            var p12 = new Mono.Security.X509.PKCS12 { Password = "" };
            p12.AddCertificate(new Mono.Security.X509.X509Certificate(b.Sign(rsa)));
            p12.AddPkcs8ShroudedKeyBag(rsa);
            return p12.GetBytes();
        }

        /// <summary>The application URI in the certificate's subject alternative name; "" when there is none.</summary>
        public static string AppUri(X509Certificate2 c)
        {
            try
            {
                // 2.5.29.17 is the subject alternative name.
                var ext = new Mono.Security.X509.X509Certificate(c.RawData).Extensions["2.5.29.17"];
                return ext == null ? "" : new SubjectAltNameExtension(ext).UniformResourceIdentifiers.FirstOrDefault() ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>The first certificate of a DER chain (a server may send its whole chain).</summary>
        public static byte[] Leaf(byte[] chain)
        {
            // The first DER SEQUENCE is cut out by its length: one byte, or 0x80 plus the count of
            // the big-endian bytes that follow. Anything that is not a SEQUENCE is kept as it is.
            if (chain == null || chain.Length < 2 || chain[0] != 0x30) return chain;
            int len = chain[1], head = 2;
            if ((len & 0x80) != 0) { int n = len & 0x7F; len = 0; for (int i = 0; i < n; i++) len = (len << 8) | chain[2 + i]; head = 2 + n; }
            int total = head + len;
            if (total >= chain.Length) return chain;
            var one = new byte[total];
            Array.Copy(chain, one, total);
            return one;
        }

        static string FileOf(string folder, string thumbprint) { return Path.Combine(Folder(folder), thumbprint + ".der"); }
        public static bool In(string folder, string thumbprint) { return File.Exists(FileOf(folder, thumbprint)); }

        public static IEnumerable<KeyValuePair<string, X509Certificate2>> List(string folder)
        {
            string dir = Folder(folder);
            if (!Directory.Exists(dir)) yield break;
            // Files that are not certificates are passed over.
            foreach (string f in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                X509Certificate2 c = null;
                try { c = new X509Certificate2(File.ReadAllBytes(f)); } catch (Exception) { }
                if (c != null) yield return new KeyValuePair<string, X509Certificate2>(f, c);
            }
        }

        public static void Trust(X509Certificate2 c)
        {
            // A certificate stands in one folder at a time, and this run's answer follows the file.
            Put("trusted", c); Drop("rejected", c);
            Declined.TryRemove(c.Thumbprint, out bool _); Accepted[c.Thumbprint] = true;
        }
        public static void Reject(X509Certificate2 c)
        {
            Put("rejected", c); Drop("trusted", c);
            Accepted.TryRemove(c.Thumbprint, out bool _); Declined[c.Thumbprint] = true;
        }
        public static void Forget(X509Certificate2 c)
        {
            Drop("trusted", c); Drop("rejected", c);
            Accepted.TryRemove(c.Thumbprint, out bool _); Declined.TryRemove(c.Thumbprint, out _); Passed.TryRemove(c.Thumbprint, out _);
        }
        static void Put(string folder, X509Certificate2 c) { Directory.CreateDirectory(Folder(folder)); File.WriteAllBytes(FileOf(folder, c.Thumbprint), c.RawData); }
        static void Drop(string folder, X509Certificate2 c) { string f = FileOf(folder, c.Thumbprint); if (File.Exists(f)) File.Delete(f); }

        /// <summary>The certificate's common name, else its subject.</summary>
        public static string Name(X509Certificate2 c)
        {
            string n = c.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(n) ? c.Subject : n;
        }
        public static string Describe(X509Certificate2 c)
        {
            var s = new StringBuilder();
            s.Append("Name: ").Append(Name(c)).Append("\r\nSubject: ").Append(c.Subject).Append("\r\nIssued by: ").Append(c.Issuer)
             .Append("\r\nValid: ").Append(c.NotBefore.ToString("yyyy-MM-dd")).Append(" to ").Append(c.NotAfter.ToString("yyyy-MM-dd"))
             .Append("\r\nThumbprint: ").Append(c.Thumbprint);
            string uri = AppUri(c);
            if (uri.Length > 0) s.Append("\r\nApplication: ").Append(uri);
            return s.ToString();
        }
    }
}
