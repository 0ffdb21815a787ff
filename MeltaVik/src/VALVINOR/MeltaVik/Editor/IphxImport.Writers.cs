/*
 * The rest of the importer's glTF writer (buffers, materials, indices and the GLB file) and of
 * its Behaviour: its state, the constructor that builds it, item paths, pins, component names,
 * and the .sim3d text. Item paths are "a/b/c?Property", relative to the item that holds them:
 * "." stays, ".." is the parent, a name is the child with that name; a leading
 * "Physics://physics/" starts from the top. A collision body's kind is Shape/@CollisionBody.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        private partial class Glb
        {
            public MemoryStream Bin = new MemoryStream();
            /// <summary>
            /// Views, Acc and Meshes become the bufferViews, accessors and meshes arrays, and an
            /// entry's position in its list is its glTF index.
            /// </summary>
            public List<JObj> Views = new List<JObj>(), Acc = new List<JObj>(), Meshes = new List<JObj>();
            readonly List<JObj> materials = new List<JObj>();
            /// <summary>
            /// Maps a colour key to its index in materials, which Write emits in the same order, so
            /// the index names the right material.
            /// </summary>
            readonly Dictionary<string, int> materialOf = new Dictionary<string, int>();

            /// <summary>One material per colour: the same RGBA gives the same index.</summary>
            public int Material(double[] rgba)
            {
                // The key joins each channel as G6 gives it, with commas, so two colours that give
                // the same text share one material: asking twice for [1,0,0,1] returns the same
                // index.
                string key = string.Join(",", rgba.Select(G6));
                int i;
                if (materialOf.TryGetValue(key, out i)) return i;
                // Every material is non-metallic with roughness 0.8; only the base colour differs.
                var m = new JObj().Set("pbrMetallicRoughness", new JObj().Set("baseColorFactor", rgba.ToList()).Set("metallicFactor", 0.0).Set("roughnessFactor", 0.8));
                // Any alpha below 1 switches the material to blending; rgba needs at least four
                // entries or this line throws.
                if (rgba[3] < 1) m.Set("alphaMode", "BLEND");
                materials.Add(m);
                return materialOf[key] = materials.Count - 1;
            }

            /// <summary>A SCALAR index accessor: 32-bit when wide, else 16-bit.</summary>
            public int Indices(List<int> idx, bool wide)
            {
                // Two bytes per index when narrow, four when wide: 3 indices give 6 or 12 bytes.
                var bytes = new byte[idx.Count * (wide ? 4 : 2)];
                // Narrow mode keeps only the low 16 bits of each index, so wide must be chosen
                // whenever any index exceeds 65535.
                for (int i = 0; i < idx.Count; i++)
                    if (wide) Buffer.BlockCopy(BitConverter.GetBytes((uint)idx[i]), 0, bytes, i * 4, 4);
                    else Buffer.BlockCopy(BitConverter.GetBytes((ushort)idx[i]), 0, bytes, i * 2, 2);
                // In glTF, 34963 is the element-array-buffer target and 5125 and 5123 are unsigned
                // int and unsigned short, matching the byte width chosen above.
                Acc.Add(new JObj().Set("bufferView", View(bytes, 34963)).Set("componentType", wide ? 5125 : 5123).Set("count", idx.Count).Set("type", "SCALAR"));
                return Acc.Count - 1;
            }

            /// <summary>The GLB: header, the JSON chunk (padded with spaces) and the BIN chunk (padded with zeros).</summary>
            public void Write(string path, List<JObj> nodes, List<int> roots, JObj sceneExtras, SortedSet<string> extensionsUsed)
            {
                Pad();
                // A single scene, index 0, whose nodes are the roots' node indices; sceneExtras
                // rides along as its extras.
                var doc = new JObj().Set("asset", new JObj().Set("version", "2.0").Set("generator", "MeltaVik iphx import"))
                    .Set("scene", 0).Set("scenes", new List<JObj> { new JObj().Set("nodes", roots).Set("extras", sceneExtras) })
                    .Set("nodes", nodes);
                // Empty arrays are left out of the JSON, so a model with no geometry gets no
                // meshes, accessors, bufferViews or buffers.
                if (Meshes.Count > 0) doc.Set("meshes", Meshes);
                if (materials.Count > 0) doc.Set("materials", materials);
                if (Acc.Count > 0) doc.Set("accessors", Acc);
                if (Views.Count > 0) doc.Set("bufferViews", Views);
                if (Bin.Length > 0) doc.Set("buffers", new List<JObj> { new JObj().Set("byteLength", (int)Bin.Length) });
                if (extensionsUsed.Count > 0) doc.Set("extensionsUsed", extensionsUsed.ToList());
                var sb = new StringBuilder();
                Json(sb, doc);
                // The JSON chunk must end on a 4-byte boundary: 1001 bytes of text get 3 spaces
                // and become 1004.
                var json = new List<byte>(Encoding.UTF8.GetBytes(sb.ToString()));
                while (json.Count % 4 != 0) json.Add((byte)' ');
                byte[] bin = Bin.ToArray();
                using (var f = new BinaryWriter(File.Create(path)))
                {
                    // BinaryWriter writes little-endian, as GLB requires; these are the GLB magic
                    // and container version 2.
                    f.Write(0x46546C67u); f.Write(2u);
                    // Total length is the 12-byte header plus the JSON chunk's 8-byte header and
                    // data, plus 8 and the data for BIN when present: JSON 1004 and BIN 256 give
                    // 12+8+1004+8+256 = 1288.
                    f.Write((uint)(12 + 8 + json.Count + (bin.Length > 0 ? 8 + bin.Length : 0)));
                    f.Write((uint)json.Count); f.Write(0x4E4F534Au); f.Write(json.ToArray());
                    // With an empty buffer the BIN chunk is left out altogether, matching the
                    // length computed above.
                    if (bin.Length > 0) { f.Write((uint)bin.Length); f.Write(0x004E4942u); f.Write(bin); }
                }
            }
        }

        internal partial class Behaviour
        {
            /// <summary>
            /// A flat list of every item; those whose Parent is null are the top level that Resolve
            /// searches.
            /// </summary>
            readonly List<Rec> recs;
            readonly XElement root;
            readonly Dictionary<string, double[][]> gbox;
            readonly bool zUp;
            int upAxis = 1;
            int laneUp;
            bool network;
            public readonly List<string> Notes = new List<string>();
            /// <summary>
            /// Notes and Stats are public so the caller can read them after construction.
            /// </summary>
            public readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
            readonly List<PhysicsEntry> physics = new List<PhysicsEntry>();
            readonly List<Script> scripts = new List<Script>();
            readonly List<Comp> Comps = new List<Comp>();
            readonly List<Port> Ports = new List<Port>();
            readonly List<string[]> edits = new List<string[]>();
            Dictionary<Rec, HashSet<string>> touchedBy = new Dictionary<Rec, HashSet<string>>();
            /// <summary>
            /// Moved reads chained; the other sets are not read here.
            /// </summary>
            HashSet<Rec> chained = new HashSet<Rec>(), chainParts = new HashSet<Rec>(), held = new HashSet<Rec>(), mech = new HashSet<Rec>(), hung = new HashSet<Rec>(), ownParts = new HashSet<Rec>();
            readonly List<KeyValuePair<Rec, List<Rec>>> carriers = new List<KeyValuePair<Rec, List<Rec>>>();
            readonly Dictionary<Rec, Rec> carrierOf = new Dictionary<Rec, Rec>();
            /// <summary>
            /// CollisionBody value by Shape Serial, filled in the constructor before Build runs.
            /// </summary>
            readonly Dictionary<string, string> cbody = new Dictionary<string, string>();
            readonly List<List<Comp>> virtualMade = new List<List<Comp>>();
            readonly List<Action> robotJobs = new List<Action>();
            readonly List<Tuple<Rec, Rec>> nocoll = new List<Tuple<Rec, Rec>>();
            readonly Dictionary<Rec, List<string>> nocollideOf = new Dictionary<Rec, List<string>>();
            readonly List<Rail> rails = new List<Rail>();
            readonly List<RailPiece> railPieces = new List<RailPiece>();
            readonly List<ChainDef> chains = new List<ChainDef>();
            readonly HashSet<string> groups = new HashSet<string>();
            List<double[][]> lanes = new List<double[][]>();
            readonly List<PinDef> pinList = new List<PinDef>();
            readonly Dictionary<string, Comp> exprs = new Dictionary<string, Comp>();
            readonly Dictionary<string, string> writers = new Dictionary<string, string>();   // "Comp\nInput"
            /// <summary>
            /// Every identifier Name has handed out, compared ordinally so names differing only in
            /// case are distinct.
            /// </summary>
            readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            // Script declarations "Name : KIND(args);", sequence conditions "A<axis>#<command><±offset>" and "T<time>".
            static readonly Regex DeclRe = new Regex(@"(^|;|\s)\s*([A-Za-z_][A-Za-z0-9_]*)\s*:\s*(CONNECT|INPUT|OUTPUT|LOCAL|PROPERTY)\s*\(((?:[^()]|\([^()]*\))*)\)\s*;", RegexOptions.Multiline);
            /// <summary>
            /// "A2#Home+10.5" gives axis 2, command Home and offset +10.5; the signed offset is
            /// required, so "A2#Home" does not match.
            /// </summary>
            static readonly Regex CondCmd = new Regex(@"^\s*A(\d+)#(\w+)([+-]\d+(?:\.\d+)?)\s*$");
            /// <summary>
            /// "T1.5" gives "T" in the first group and the time 1.5 in the second.
            /// </summary>
            static readonly Regex CondAxis = new Regex(@"^\s*(T)(\d+(?:\.\d+)?)\s*$");

            public Behaviour(List<Rec> recs, XElement root, Dictionary<string, double[][]> gbox, string up)
            {
                // Only an exact lowercase "z" sets zUp.
                this.recs = recs; this.root = root; this.gbox = gbox; zUp = up == "z";
                // Shapes where A gives null for Serial or for CollisionBody are skipped; a
                // repeated Serial keeps the last value.
                foreach (XElement sh in root.Descendants("Shape"))
                    if (A(sh, "Serial") != null && A(sh, "CollisionBody") != null) cbody[A(sh, "Serial")] = A(sh, "CollisionBody");
                Build();
            }

            /// <summary>The item a path names from an item, and in prop the property after "?"; null when none.</summary>
            Rec Target(Rec from, string path, out string prop)
            {
                path = path ?? "";
                // The last "?" splits off the property: "../Arm?Position" resolves "../Arm" with
                // prop "Position"; without "?" prop is "" and the whole path is resolved.
                int q = path.LastIndexOf('?');
                prop = q >= 0 ? path.Substring(q + 1) : "";
                return Resolve(from, q >= 0 ? path.Substring(0, q) : path);
            }
            Rec Resolve(Rec from, string path)
            {
                path = path ?? "";
                Rec at = from;
                const string top = "Physics://physics/";
                IEnumerable<Rec> level = null;
                // After the prefix the search starts among the top-level items, with no current
                // item.
                if (path.StartsWith(top)) { path = path.Substring(top.Length); at = null; level = recs.Where(r => r.Parent == null); }
                foreach (string part in path.Split('/'))
                {
                    // Empty parts from leading, trailing or doubled slashes are skipped like ".",
                    // so "" and "./" return from itself.
                    if (part.Length == 0 || part == ".") continue;
                    // ".." above the top gives null; stepping up from a top-level item leaves at
                    // null and makes the next name search the top level.
                    if (part == "..") { if (at == null) return null; at = at.Parent; level = null; if (at == null) level = recs.Where(r => r.Parent == null); continue; }
                    // The first child with that Leaf wins when names repeat; with no current item
                    // the top level is searched.
                    at = (level ?? (at != null ? at.Kids : recs.Where(r => r.Parent == null))).FirstOrDefault(k => k.Leaf == part);
                    level = null;
                    if (at == null) return null;
                }
                return at;
            }

            /// <summary>
            /// Null when the item or name is null or the item has no such pin.
            /// </summary>
            Pin PinOf(Rec r, string name) { Pin p; return r != null && name != null && r.Pins.TryGetValue(name, out p) ? p : null; }
            /// <summary>
            /// Replaces any pin already under that name.
            /// </summary>
            Pin NewPin(Rec r, string name) { return r.Pins[name] = new Pin(); }
            /// <summary>
            /// Components are written to the .sim3d in the order they are made here.
            /// </summary>
            Comp NewComp(string type, string baseName) { var c = new Comp { Type = type, Name = Name(baseName) }; Comps.Add(c); return c; }
            /// <summary>An identifier not handed out before: base, base_2, base_3, ….</summary>
            string Name(string baseName)
            {
                string b = Ident(baseName ?? ""), n = b;
                // The first free of "Motor", "Motor_2", "Motor_3", …; a later base of "Motor_2"
                // then gets "Motor_2_2".
                for (int i = 2; !names.Add(n); i++) n = b + "_" + i;
                return n;
            }
            /// <summary>The item moves with something other than its own axis: an ancestor has an axis, is chained or is driven.</summary>
            bool Moved(Rec r)
            {
                // Starts at the parent, so the item's own Axis does not count.
                for (Rec p = r.Parent; p != null; p = p.Parent)
                {
                    HashSet<string> t;
                    if (p.Axis != null || chained.Contains(p) || (touchedBy.TryGetValue(p, out t) && t.Contains("TrafoDrive"))) return true;
                }
                return false;
            }

            /// <summary>The model as the player reads it: its bodies, components, rails, points, edits and PLC signals.</summary>
            public string Sim3d(string title, string glbFileName, string up, string plc, string guideXml)
            {
                var o = new List<string>();
                // A null value drops the attribute; any other value gets a leading space and is
                // passed through Val and Esc.
                Func<string, object, string> at = (k, v) => v == null ? "" : " " + k + "=\"" + Esc(Val(v)) + "\"";
                // Plc is always written, as an empty string when null, while a null title, model
                // or up drops its attribute.
                o.Add("<MeltaVik" + at("Title", title) + at("Plc", plc ?? "") + at("Model", glbFileName) + at("Up", up) + ">");
                foreach (PhysicsEntry p in physics)
                {
                    List<string> nc;
                    // Belt attributes only appear for belts, and NoCollide lists the names joined
                    // with spaces.
                    o.Add("  <Body" + at("Node", p.R.Key) + at("Behaviour", p.Beh) + at("Collider", p.Coll) + at("Friction", p.Friction) + at("Mass", p.Mass)
                        + (p.Belt ? at("Belt", true) + at("BeltDir", p.BeltDir) + at("BeltCenter", p.BeltCenter) + at("BeltSpeed", p.BeltSpeed) : "")
                        + (nocollideOf.TryGetValue(p.R, out nc) ? at("NoCollide", string.Join(" ", nc)) : "") + "/>");
                }
                foreach (Comp c in Comps)
                {
                    // String properties holding a newline become child elements below; all the
                    // rest become attributes.
                    var text = c.Props.Where(kv => kv.Value is string && ((string)kv.Value).Contains("\n")).ToList();
                    string head = "  <" + c.Type + at("Name", c.Name) + at("Group", c.Group) + at("VMax", c.VMax)
                        + string.Concat(c.Props.Where(kv => !text.Contains(kv)).Select(kv => at(kv.Key, kv.Value)));
                    // Self-closing when there are neither multi-line properties nor inputs.
                    if (text.Count == 0 && c.Inputs.Count == 0) { o.Add(head + "/>"); continue; }
                    o.Add(head + ">");
                    foreach (var kv in text) o.Add("    <" + kv.Key + ">" + Esc((string)kv.Value) + "</" + kv.Key + ">");
                    // All inputs go as the attributes of one In element.
                    if (c.Inputs.Count > 0) o.Add("    <In" + string.Concat(c.Inputs.Select(kv => at(kv.Key, kv.Value))) + "/>");
                    o.Add("  </" + c.Type + ">");
                }
                foreach (Rail r in rails)
                    o.Add("  <Rail" + at("Name", r.Name) + at("Closed", r.Closed) + at("Attach", r.Attach) + at("Points", r.Points.SelectMany(x => x).ToArray()) + "/>");
                foreach (PinDef p in pinList)
                    o.Add("  <Point" + at("Name", p.Name) + at("Node", p.Node) + at("At", p.At) + at("Axis", p.Axis) + "/>");
                foreach (string[] e in edits)
                    o.Add("  <Edit" + at("Op", e[0]) + at("Node", e[1]) + at("Under", e[2]) + "/>");
                // groups is a HashSet, so the order of Group lines is not fixed.
                foreach (string g in groups) o.Add("  <Group" + at("Name", g) + "/>");
                foreach (Port p in Ports)
                    o.Add("  <Port" + at("Id", p.Id) + at("Dir", p.Dir) + at("Type", p.Type) + at("Label", p.Label) + at("From", p.From)
                        + (p.Script != null ? at("Script", p.Script.CompName) + at("ScriptSym", p.ScriptSym) : "") + "/>");
                // The guide text is inserted unescaped, just before the closing tag.
                if (!string.IsNullOrEmpty(guideXml)) o.Add(guideXml);
                o.Add("</MeltaVik>");
                // Lines are joined with "\n" and the text ends with a newline.
                return string.Join("\n", o) + "\n";
            }
        }
    }
}
