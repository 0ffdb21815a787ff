/*
 * Writes a model as a site the viewer can open: the viewer's web files, the model's text as
 * <Name>.sim3d, the files the model names (found through resolve) and a page and a README that open
 * it. PlayerExport builds a player's bundle from the same site. SafeName makes a file name of
 * anything the page sends; Parse reads the page's player message, one JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static class ViewerExport
    {
        /// <summary>What the page sends to export a model: its name and text, its links (JSON) and how it starts.</summary>
        public sealed class Request
        {
            public string Name, Text, Plc;
            public bool Tutor, Present, Worker;
        }

        /// <summary>A file name: the extension kept, folders and characters a name may not hold dropped, never empty.</summary>
        public static string SafeName(string name)
        {
            string n = (name ?? "").Replace('\\', '/').Split('/').Last();
            n = new string(n.Where(c => c >= ' ' && !Path.GetInvalidFileNameChars().Contains(c) && "<>:\"|?*".IndexOf(c) < 0).ToArray()).Trim();
            if (Path.GetFileNameWithoutExtension(n).Trim().Trim('.').Length == 0) n = "model" + Path.GetExtension(n);
            return n;
        }

        /// <summary>{"name", "text", "plc", "tutor", "present", "worker"}; throws when it is not that</summary>
        public static Request Parse(string payload)
        {
            JObject o;
            try { o = JObject.Parse(payload ?? ""); }
            catch (Exception x) { throw new FormatException("the page's model did not come through (" + x.Message + ")"); }
            var r = new Request { Name = (string)o["name"], Text = (string)o["text"], Plc = (string)o["plc"] ?? "",
                Tutor = (bool?)o["tutor"] ?? false, Present = (bool?)o["present"] ?? false, Worker = (bool?)o["worker"] ?? true };
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrEmpty(r.Text)) throw new FormatException("the page sent no model (a name and its text)");
            r.Name = Path.GetFileNameWithoutExtension(SafeName(r.Name + ".sim3d"));
            return r;
        }

        // The endings of the files a model names (its geometry, pictures, films, sounds, pages).
        static readonly string[] Files = { ".glb", ".gltf", ".bin", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".mp4", ".webm", ".mp3", ".wav", ".ogg", ".html", ".pdf", ".json" };

        /// <summary>Every file under from into the same place under to, subfolders made, files there replaced.</summary>
        public static void CopyFolder(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string at = Path.Combine(to, f.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(at));
                File.Copy(f, at, true);
            }
        }

        public static void Export(string webRoot, string siteDir, Request r, Func<string, string> resolve, List<string> notes)
        {
            Directory.CreateDirectory(siteDir);
            if (Directory.Exists(webRoot)) CopyFolder(webRoot, siteDir);
            else notes.Add("the viewer's files were not found (" + webRoot + ")");
            string model = r.Name + ".sim3d";
            File.WriteAllText(Path.Combine(siteDir, model), r.Text, new UTF8Encoding(false));
            IEnumerable<string> named;
            try { named = XDocument.Parse(r.Text).Descendants().Attributes().Select(a => a.Value.Trim()); }
            catch (Exception x) { named = new string[0]; notes.Add("the model's text is not XML (" + x.Message + "): no files went along"); }
            foreach (string n in named.Where(v => v.Length > 0 && !v.Contains("://") && !Path.IsPathRooted(v) && Files.Contains(Path.GetExtension(v).ToLowerInvariant())).Distinct())
            {
                string from = resolve != null ? resolve(n) : null;
                string to = Path.GetFullPath(Path.Combine(siteDir, n));
                if (!to.StartsWith(Path.GetFullPath(siteDir) + Path.DirectorySeparatorChar)) { notes.Add(n + " lies outside the model's folder: left out"); continue; }
                if (from == null || !File.Exists(from)) { notes.Add(n + " was not found: left out"); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
            }
            File.WriteAllText(Path.Combine(siteDir, "viewer.html"), "<!DOCTYPE html>\n<meta charset=\"utf-8\">\n<title>" + WebUtility.HtmlEncode(r.Name)
                + "</title>\n<meta http-equiv=\"refresh\" content=\"0; url=index.html?model=" + Uri.EscapeDataString(model) + "\">\n<a href=\"index.html?model=" + Uri.EscapeDataString(model) + "\">Open " + WebUtility.HtmlEncode(r.Name) + "</a>\n");
            File.WriteAllText(Path.Combine(siteDir, "README.txt"), r.Name + " - a MeltaVik model for the web viewer.\r\nServe this folder with a web server and open viewer.html; the model is " + model + ".\r\n");
        }
    }
}
