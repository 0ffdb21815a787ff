/*
 * Reads a project's control scripts and connections into the simulator model. ParseScript splits a
 * script into declarations and a body, and renames declarations whose names differ only in letter
 * case. Plc walks every Connection element and turns each one into a Port. The port is bound to a
 * component input, a script variable or a pin's reader, and a note is added wherever nothing can
 * be bound. The helpers find which script writes or reads a component's slot through CONNECT
 * declarations, and DropDangling removes script components that refer to dropped scripts, all
 * sharing the enclosing class's scripts, recs, Notes, Ports and Comps.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        internal partial class Behaviour
        {
            /// <summary>
            /// A Script is returned even when the text lacks the DEFINITIONS and STATEMENTS
            /// markers; then only Problem is set and the body stays unset.
            /// </summary>
            Script ParseScript(Rec rec, string text)
            {
                var s = new Script { Rec = rec, Text = text };
                // Line comments starting with // are removed, but a quoted string on one line is
                // matched first and kept whole, so a // inside quotes survives; the rest is then
                // split at the first STATEMENTS: after DEFINITIONS:.
                var mm = System.Text.RegularExpressions.Regex.Match
                    (System.Text.RegularExpressions.Regex.Replace(text.Replace("\r", ""),
                        "(\"[^\"\\n]*\")|//[^\\n]*", m => m.Groups[1].Success ? m.Groups[1].Value : ""),
                    "DEFINITIONS:(.*?)STATEMENTS:(.*)$", System.Text.RegularExpressions.RegexOptions.Singleline);
                if (!mm.Success) { s.Problem = "no DEFINITIONS/STATEMENTS"; return s; }
                foreach (System.Text.RegularExpressions.Match dm in DeclRe.Matches(mm.Groups[1].Value))
                {
                    var k = dm.Groups[3].Value; var args = dm.Groups[4].Value.Trim();
                    // A CONNECT argument stays one string with quote marks and spaces trimmed,
                    // while other declarations split at the first comma only, so "int, 5" gives
                    // Type INT and Init 5 and an initial value may itself contain commas.
                    if (k == "CONNECT") s.Decls.Put(dm.Groups[2].Value, new Decl { Kind = k, Arg = args.Trim('"', '\'', '„', '“', '”', ' ') });
                    else { var a = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(args.Split(new[] { ',' }, 2), x => x.Trim()));
                        s.Decls.Put(dm.Groups[2].Value, new Decl { Kind = k, Type = a[0].ToUpperInvariant(), Init = a.Length > 1 ? a[1] : "" }); }
                }
                // A trailing END; that closes the statements is dropped from the body.
                var body = System.Text.RegularExpressions.Regex.Replace(mm.Groups[2].Value.Trim(), "\\bEND\\s*;\\s*$", "");
                // Maps each upper-cased name to the spelling that currently owns it, so names
                // differing only in case are caught.
                var used = new System.Collections.Generic.Dictionary<string, string>();
                // The keys are copied first because renaming replaces entries of Decls inside the
                // loop.
                foreach (var n in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(s.Decls, p => p.Key)))
                {
                    string keep;
                    if (!used.TryGetValue(n.ToUpperInvariant(), out keep)) { used[n.ToUpperInvariant()] = n; continue; }
                    // the name that is neither an INPUT nor an OUTPUT is the one renamed
                    Func<string, bool> free = s2 => s.Decls.Get(s2).Kind != "INPUT" && s.Decls.Get(s2).Kind != "OUTPUT";
                    // When both clashing names are INPUT or OUTPUT, neither is renamed and the
                    // clash stays.
                    var old = free(n) ? n : free(keep) ? keep : null; if (old == null) continue;
                    var rename = old; var i = 2;
                    // The candidate starts as the old name, which is always already taken, so the
                    // first try is old_2; it counts up past any taken name or any word already in
                    // the body in any case, e.g. Speed becomes Speed_3 if Speed_2 occurs.
                    while (used.ContainsKey(rename.ToUpperInvariant())
                        || System.Text.RegularExpressions.Regex.IsMatch(body, "(?<![\\w.])" + System.Text.RegularExpressions.Regex.Escape(rename) + "(?!\\w)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { rename = old + "_" + i++; }
                    // Matches only the exact spelling as a whole word not preceded by a dot, so
                    // member accesses like X.Speed and the other-case twin are left alone.
                    var ren = new System.Text.RegularExpressions.Regex("(?<![\\w.])" + System.Text.RegularExpressions.Regex.Escape(old) + "(?!\\w)");
                    body = ren.Replace(body, match => rename);
                    // Initial values can refer to other declarations, so they are rewritten with
                    // the same pattern.
                    foreach (var p2 in s.Decls) if (!string.IsNullOrEmpty(p2.Value.Init)) p2.Value.Init = ren.Replace(p2.Value.Init, match => rename);
                    var at = s.Decls.FindIndex(p => p.Key == old);
                    s.Decls[at] = new System.Collections.Generic.KeyValuePair<string, Decl>(rename, s.Decls[at].Value);
                    // The upper-cased key goes back to the name that kept its spelling, and the
                    // new name is registered so a later clash cannot reuse it.
                    used[n.ToUpperInvariant()] = old == keep ? n : keep;
                    used[rename.ToUpperInvariant()] = rename;
                }
                s.Body = body; return s;
            }

            void Plc()
            {
                // Tags are keyed by record path and tag name joined with a newline, the same form
                // built from a Physics item below.
                var tags = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<Rec, XElement>>();
                foreach (var rec in recs) foreach (var t in Kids(rec.Item, "ControlTag")) tags[rec.Path + "\n" + A(t, "Name")] = new System.Collections.Generic.KeyValuePair<Rec, XElement>(rec, t);
                var byPath = new System.Collections.Generic.Dictionary<string, Rec>(); foreach (var rec in recs) byPath[rec.Path] = rec;
                var vtype = new System.Collections.Generic.Dictionary<string, string>();
                // Types by variable name from RxVar and TxVar elements, used when no tag gives a
                // type.
                foreach (var tag in new[] { "RxVar", "TxVar" }) foreach (var v in root.Descendants(tag)) if (A(v, "Name") != null) vtype[A(v, "Name")] = A(v, "Type");
                // Holds ids already handled, so a later connection with the same id is skipped.
                var done = new System.Collections.Generic.HashSet<string>();
                var plcName = new System.Text.RegularExpressions.Regex("^Physics://physics/(.*)\\?(.*)$");
                foreach (var con in root.DescendantsAndSelf("Connection"))
                {
                    var w = A(con, "WriteItem") ?? ""; var r = A(con, "ReadItem") ?? "";
                    if (w.Length == 0 || r.Length == 0) continue;
                    var po = w.StartsWith("ComTcp") || !w.StartsWith("Physics");
                    var plc = po ? w : r; var model = po ? r : w;
                    var id = plc.Contains("?") ? plc.Substring(plc.IndexOf('?') + 1) : plc;
                    // Connections whose model side is not a Physics item are skipped without a
                    // note.
                    var mm = plcName.Match(model); if (!mm.Success || done.Contains(id)) continue;
                    System.Collections.Generic.KeyValuePair<Rec, XElement> prog; Rec tr;
                    var inProg = tags.TryGetValue(mm.Groups[1].Value + "\n" + mm.Groups[2].Value, out prog);
                    string type; string prop;
                    if (inProg && !string.IsNullOrEmpty(A(prog.Value, "AliasFor")))
                    {
                        tr = Target(prog.Key, A(prog.Value, "AliasFor", ""), out prop); // a tag may alias another tag's component
                        if (tr == null)
                        {
                            Notes.Add("PLC " + id + ": " + A(prog.Value, "AliasFor") + " not found"); continue;
                        }
                        type = A(prog.Value, "Type");
                    }
                    else if (inProg || byPath.ContainsKey(mm.Groups[1].Value)) { tr = byPath[mm.Groups[1].Value]; prop = mm.Groups[2].Value; type = inProg ? A(prog.Value, "Type") : vtype.TryGetValue(id, out var u) ? u : null; }
                    else { Notes.Add("PLC " + id + ": " + model + " is not in the model"); continue; }
                    // The id is marked before binding, so a connection whose binding fails below
                    // still blocks later ones with the same id.
                    done.Add(id);
                    if (string.IsNullOrEmpty(type)) vtype.TryGetValue(id, out type);
                    var port = new Port { Id = id, Dir = po ? "toPlc" : "toModel", Type = ST((type ?? "").ToUpperInvariant(), "REAL"), Label = tr.Leaf + "?" + prop };
                    var p = PinOf(tr, prop);
                    var decl = System.Linq.Enumerable.FirstOrDefault(scripts, sc => sc.Rec == tr && sc.Decls.Has(prop));
                    var tw = TagWriter(tr, prop);// a script that writes a variable through a CONNECT, and the CONNECT name it writes it with
                    // Toward the PLC, a source is taken in this order: a pin's reader outside any
                    // script, a script writing the slot through a CONNECT, then the record's
                    // script's own OUTPUT or LOCAL of that name.
                    if (po)
                    {
                        if (p != null && p.Read != null && !p.Read.InScript) port.From = Ref(p.Read);
                        else if (tw != null) { port.Script = tw.Value.Key; port.ScriptSym = tw.Value.Value; }
                        else if (decl != null && (decl.Decls.Get(prop).Kind == "OUTPUT" || decl.Decls.Get(prop).Kind == "LOCAL")) { port.Script = decl; port.ScriptSym = prop; }
                        else { Notes.Add("PLC " + id + ": nothing gives " + tr.Leaf + "?" + prop); continue; }
                    }
                    else if (p != null && p.CanWrite)
                    {
                        var C = p.WriteC; var k = p.WriteK;
                        // When SurfaceVelocityEnabled is already fed by a port, the speed is only
                        // noted; the port is still added below but drives no input.
                        if (C.Type == "PhysicsControl" && prop == "Speed" && (C.Inputs.Get("SurfaceVelocityEnabled") ?? "").StartsWith("@port:"))
                        { Notes.Add("PLC " + id + ": the PLC also switches " + tr.Leaf + " (ConvForward, at ConvMaxSpeed) - the speed is not wired"); }
                        else
                        {
                            // Substring(6) strips the "@port:" prefix to name the other port, and
                            // the conveyor then runs at VMax while the PLC switches it.
                            if (C.Type == "PhysicsControl" && prop == "ConvForward" && (C.Inputs.Get("SurfaceVelocity") ?? "").StartsWith("@port:"))
                            { Notes.Add("PLC " + id + ": switches " + tr.Leaf + " at ConvMaxSpeed - its speed " + C.Inputs.Get("SurfaceVelocity").Substring(6) + " is not wired"); C.Inputs.Put("SurfaceVelocity", C.VMax); }
                            C.Inputs.Put(k, "@port:" + id); Direct(C, k);
                            // The pin's enable input, if any, is held at 1, except for ConvForward
                            // on a PhysicsControl.
                            if (p.EnableC != null && !(C.Type == "PhysicsControl" && prop == "ConvForward")) p.EnableC.Inputs.Put(p.EnableK, "1");
                        }
                    }
                    else if (decl != null && decl.Decls.Get(prop).Kind == "INPUT") decl.Decls.Get(prop).Plc = id;
                    else { Notes.Add("PLC " + id + ": nothing takes " + tr.Leaf + "?" + prop); continue; }
                    Ports.Add(port);
                }
            }

            /// <summary>
            /// Returns the record's first tag with that name and no AliasFor, or null.
            /// </summary>
            static XElement FreeTag(Rec tr, string prop) { return System.Linq.Enumerable.FirstOrDefault(Kids(tr.Item, "ControlTag"), t => A(t, "Name") == prop && string.IsNullOrEmpty(A(t, "AliasFor"))); }

            /// <summary>
            /// True when some script assigns the given value to a CONNECT resolving to this record
            /// and property; value is a regex fragment, so "TRUE|1" matches Motor := TRUE; and
            /// Motor := 1;.
            /// </summary>
            bool ScriptSets(Rec tr, string prop, string value)
            {
                string p;
                foreach (var sc in scripts)
                    foreach (var d in sc.Decls)
                        if (d.Value.Kind == "CONNECT" && System.Text.RegularExpressions.Regex.IsMatch(sc.Body,
                            "\\b" + System.Text.RegularExpressions.Regex.Escape(d.Key) + "\\s*:=\\s*(?:" + value + ")\\s*;")
                            && Target(sc.Rec, d.Value.Arg, out p) == tr && p == prop) return true;
                return false;
            }

            /// <summary>The script that writes a slot's value through one of its own CONNECTs, and the CONNECT's name.
            /// Only reached when the slot's variable is not a pin and writing it straight to the tag overrides no pin.</summary>
            System.Collections.Generic.KeyValuePair<Script, string>? TagWriter(Rec tr, string prop)
            {
                // A slot that is a pin, or that has no tag without an alias, has no tag writer.
                if (prop == null || tr.Pins.ContainsKey(prop) || FreeTag(tr, prop) == null) return null;
                // Scripts are searched in order and the first match wins.
                foreach (var sc in scripts)
                    foreach (var d in sc.Decls)
                        if (d.Value.Kind == "CONNECT" && Assigns(sc.Body, d.Key) && Target(sc.Rec, d.Value.Arg, out var p) == tr && p == prop)
                            return new System.Collections.Generic.KeyValuePair<Script, string>(sc, d.Key);
                return null;
            }

            /// <summary>
            /// Repeats until no pass finds any: a script whose Code reads CompName. of a named
            /// script without a component loses its component too, which can strand further
            /// scripts; every pass clears at least one component, so the loop ends.
            /// </summary>
            void DropDangling()
            {
                while (true)
                {
                    var dangling = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(scripts, sc => sc.Comp == null && !string.IsNullOrEmpty(sc.CompName)));
                    var kept = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Script, Script>>();
                    foreach (var sc in scripts) if (sc.Comp != null) foreach (var d in dangling)
                        if (System.Text.RegularExpressions.Regex.IsMatch((string)sc.Comp.Props.Get("Code"), "(?<![\\w.])" + System.Text.RegularExpressions.Regex.Escape(d.CompName) + "\\."))
                            kept.Add(new System.Collections.Generic.KeyValuePair<Script, Script>(sc, d));
                    if (kept.Count == 0) return;
                    foreach (var kv in kept) if (kv.Key.Comp != null)
                    { Notes.Add("script " + kv.Key.Rec.Path + ": reads " + kv.Value.Rec.Path + ", which is left out"); Comps.Remove(kv.Key.Comp); kv.Key.Comp = null; }
                }
            }

            /// <summary>
            /// The name is made once and cached in CompName, so later calls return the same name.
            /// </summary>
            string SName(Script sc) { if (string.IsNullOrEmpty(sc.CompName)) sc.CompName = Name("S_" + sc.Rec.Key); return sc.CompName; }

            /// <summary>Whether a declared symbol's value is ever assigned</summary>
            static bool Assigns(string body, string sym)
            {
                // An optional .digits suffix counts a write such as Flags.3 := TRUE as assigning
                // Flags, while \b keeps MyFlags := from matching.
                return System.Text.RegularExpressions.Regex.IsMatch(body,
                    "\\b" + System.Text.RegularExpressions.Regex.Escape(sym) + "(?:\\.\\d+)?\\s*:=");
            }

            /// <summary>
            /// For each CONNECT the script assigns, the first other script on the target record
            /// declaring that property is marked, if it is an INPUT, as fed by this script under
            /// the CONNECT name; unresolved targets and pins are skipped.
            /// </summary>
            void LinkScript(Script sc)
            {
                string p;
                foreach (var d in sc.Decls)
                {
                    if (d.Value.Kind != "CONNECT" || !Assigns(sc.Body, d.Key)) continue;
                    var t = Target(sc.Rec, d.Value.Arg, out p);
                    if (t == null || t.Pins.ContainsKey(p)) continue;
                    var f = System.Linq.Enumerable.FirstOrDefault(scripts, o => o.Rec == t && o.Decls.Has(p) && !ReferenceEquals(o, sc));
                    if (f != null && f.Decls.Get(p).Kind == "INPUT") { f.Decls.Get(p).Feed = sc; f.Decls.Get(p).FeedSym = d.Key; }
                }
            }

            static string ReplaceFirst(string s, string what, string with)
            {
                // The search is ordinal and case-sensitive, and s is returned unchanged when what
                // is absent; e.g. ReplaceFirst("a.b.c", ".", "_") gives "a_b.c".
                var i = s.IndexOf(what, System.StringComparison.Ordinal);
                return i < 0 ? s : s.Substring(0, i) + with + s.Substring(i + what.Length);
            }
        }
    }
}
