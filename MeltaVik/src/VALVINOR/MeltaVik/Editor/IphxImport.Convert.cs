/*
 * Reads the machine-model XML, picks the Physics model and indexes every mesh-bearing Shape by its
 * serial so that items can refer to shared geometry. Convert then walks the Item tree depth-first
 * and builds one glTF node per item. Each referenced shape becomes position, normal and index
 * accessors only once, and a mesh is reused whenever the same geometry and material recur.
 * Alongside the nodes it builds a Rec per item with local and world matrices, axis data and
 * visibility flags. After the GLB is written, these Recs go to Behaviour, which produces the
 * scenario text, while the result's Stats count items, meshes, instances, triangles and skipped or
 * suppressed shapes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualBasic;
using System.Globalization;
using System.Collections.Generic;

namespace VALVINOR.MeltaVik.Editor {
    /// <summary>
    /// .iphx geometry -> a runnable Simulate 3D scenario: a GLB with the meshes and one node per item,
    /// plus the matching .sim3d file.
    /// </summary>
    public static partial class IphxImport {
        /// <summary>
        /// Invariant culture, so number text does not depend on the machine's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Matches one signed decimal number with an optional fraction and exponent, e.g. "-1.5e3",
        /// ".25" or "7.".
        /// </summary>
        private static readonly Regex NUM = new Regex(@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

        /// <summary>
        /// The sixteen values of the 4x4 identity matrix; Convert clones it before use, so the
        /// shared array is never edited.
        /// </summary>
        private static readonly double[] IDENT = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        /// <summary>
        /// Diffuse RGB that color treats as an unset default, replacing it with the ambient colour
        /// when the two differ.
        /// </summary>
        private static readonly double[] CadDefault = { 0.792157, 0.819608, 0.933333 };

        private static readonly Dictionary<string, double[]> ArcPlane = new Dictionary<string, double[]> {
            { "Arc_Z 0", new[] { 2, 0, 1, 0.0 } }, { "Arc_Z 1", new[] { 2, -1, 0, 0.0 } },
            { "Arc_Y 0", new[] { 2, 0, 1, 0.0 } }, { "Arc_Y 1", new[] { 2, -1, 0, 0.0 } },
            { "Arc_Y 2", new[] { 1, 1, 0, 0.0 } }, { "Arc_X 1", new[] { 0, 0, 0, 1.0 } },
            { "Arc_X 2", new[] { 0, 0, -1, 0.0 } },
        };
        /// <summary>
        /// Twenty-four unit-circle points as (cos, sin) pairs, running counterclockwise from (1, 0)
        /// in equal steps.
        /// </summary>
        private static readonly double[][] RING = new[] {
            new[] { 1, 0.0 }, new[] { .9659258262890683, .25881904510252074 }, new[] { .8660254037844387, .49999999999999994 },
            new[] { .7071067811865476, .7071067811865476 }, new[] { .5000000000000001, .8660254037844386 },
            new[] { .25881904510252074, .9659258262890683 }, new[] { 0, 1.0 }, new[] { -.25881904510252085, .9659258262890683 },
            new[] { -.4999999999999998, .8660254037844387 }, new[] { -.7071067811865475, .7071067811865476 },
            new[] { -.8660254037844387, .49999999999999994 }, new[] { -.9659258262890682, .258819045102521 },
            new[] { -1.0, 0.0 }, new[] { -.9659258262890683, -.2588190451025208 }, new[] { -.8660254037844386, -.5000000000000001 },
            new[] { -.7071067811865477, -.7071067811865475 }, new[] { -.5000000000000004, -.8660254037844385 },
            new[] { -.25881904510252063, -.9659258262890683 }, new[] { 0, -1.0 }, new[] { .2588190451025203, -.9659258262890684 },
            new[] { .5000000000000001, -.8660254037844386 }, new[] { .7071067811865474, -.7071067811865477 },
            new[] { .8660254037844384, -.5000000000000004 }, new[] { .9659258262890683, -.2588190451025207 },
        };
        /// <summary>
        /// Shape types meshed from their size parameters rather than from stored triangle data.
        /// </summary>
        internal static readonly string[] PRIMITIVES = { "Box", "Cylinder", "Cone", "Sphere" };

        /// <summary>
        /// Maps a joint axis name to its kind ('t' translation, 'r' rotation) and its axis index,
        /// 0, 1 or 2 for X, Y, Z.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<char, int>> AXES = new Dictionary<string, KeyValuePair<char, int>> {
            { "TransX", new KeyValuePair<char, int>('t', 0) }, { "TransY", new KeyValuePair<char, int>('t', 1) },
            { "TransZ", new KeyValuePair<char, int>('t', 2) }, { "RotX", new KeyValuePair<char, int>('r', 0) },
            { "RotY", new KeyValuePair<char, int>('r', 1) }, { "RotZ", new KeyValuePair<char, int>('r', 2) },
        };
        private static readonly Dictionary<string, string> CAM_SHAPES = new Dictionary<string, string> {
            { "Lin", "lin" }, { "Cos", "cos" }, { "P5", "p5" },
        };
        /// <summary>
        /// Matches square brackets, dot, colon and slash.
        /// </summary>
        private static readonly Regex LoaderDrop = new Regex(@"[\[\].:/]");
        private static readonly Regex Blank = new Regex(@"\s");
        /// <summary>
        /// Collision types that count as solid in Collides; any other type, such as
        /// TransientSource, does not.
        /// </summary>
        private static readonly string[] SOLID = { "Normal", "MovingSurface", "RotatingSurface" };
        private static readonly Dictionary<string, string> VALVES = new Dictionary<string, string> {
            { "ValveX2Monostable", "spring-return valve" }, { "ValveX2Bistable", "bistable valve" },
        };
        private static readonly HashSet<string> IGNORED = new HashSet<string> {
            "ColorMap", "CleanUp", "HUD_ON", "Color", "Opacity", "Visible", "TextOffset",
        };
        private static readonly Dictionary<string, string> OWN_PROPS = new Dictionary<string, string> {
            { "DebugFlags", "DINT" }, { "TargetXDim", "LREAL" }, { "TargetYDim", "LREAL" }, { "TargetZDim", "LREAL" },
            { "KinTargetTimeHint", "LREAL" }, { "KinTargetVel", "LREAL" }, { "KinTargetAcc", "LREAL" },
            { "DisplayText", "STRING" }, { "TextSize", "LREAL" }, { "TextFlags", "DINT" },
            { "TextPixelOffsetX", "LREAL" }, { "TextPixelOffsetY", "LREAL" }, { "TextColor", "STRING" },
            { "UseTrigger", "BOOL" }, { "Acceleration", "LREAL" }, { "RotSpeed", "LREAL" }, { "RotAcc", "LREAL" },
            { "JointSpeed", "LREAL" }, { "JointAcc", "LREAL" }, { "Window", "LREAL" },
        };
        /// <summary>
        /// Maps sized scalar type names to IEC 61131-3 elementary types, e.g. UINT16 to UINT and
        /// FLOAT64 to LREAL; ST falls back to a caller default for any other name.
        /// </summary>
        private static readonly Dictionary<string, string> ST_TYPE = new Dictionary<string, string> {
            { "BOOL", "BOOL" }, { "UINT8", "USINT" }, { "INT8", "SINT" }, { "UINT16", "UINT" }, { "INT16", "INT" },
            { "UINT32", "UDINT" }, { "INT32", "DINT" }, { "UINT64", "ULINT" }, { "INT64", "LINT" },
            { "FLOAT32", "REAL" }, { "FLOAT64", "LREAL" },
        };
        private static readonly HashSet<string> INT_TYPES = new HashSet<string> {
            "SINT", "INT", "DINT", "LINT", "USINT", "UINT", "UDINT", "ULINT", "BYTE", "WORD", "DWORD", "LWORD",
        };

        /// <summary>
        /// Ordered JSON object: keys keep their insertion order, and Set replaces a value in place,
        /// so rewriting a key never moves it.
        /// </summary>
        public class JObj : List<KeyValuePair<string, object>> {
            public JObj Set(string k, object v) {
                int i = FindIndex(p => p.Key == k);
                if (i >= 0) this[i] = new KeyValuePair<string, object>(k, v); else Add(new KeyValuePair<string, object>(k, v));
                return this;
            }
        }

        private partial class Glb {
            /// <summary>
            /// Pads the binary chunk with zero bytes to a multiple of four, so each buffer view
            /// starts on the 4-byte boundary glTF requires for float and index data.
            /// </summary>
            private void Pad() {
                while (Bin.Length % 4 != 0) Bin.WriteByte(0);
            }

            /// <summary>
            /// Appends data as a new view on buffer 0 and returns its index; padding runs first so
            /// byteOffset is the aligned start, e.g. a 10-byte chunk grows to 12 and the view
            /// begins at 12.
            /// </summary>
            private int View(byte[] data, int target) {
                Pad();
                Views.Add(new JObj().Set("buffer", 0).Set("byteOffset", (int)Bin.Length).Set("byteLength", data.Length).Set("target", target));
                Bin.Write(data, 0, data.Length);
                return Views.Count - 1;
            }

            /// <summary>
            /// Stores values as 32-bit floats in a VEC3 accessor of componentType 5126 (FLOAT) and
            /// returns the accessor index; values must hold whole xyz triples, because count is
            /// values.Count / 3.
            /// </summary>
            public int Floats(IList<double> values, int target, bool minmax) {
                var bytes = new byte[values.Count * 4];
                for (int i = 0; i < values.Count; i++) Buffer.BlockCopy(BitConverter.GetBytes((float)values[i]), 0, bytes, i * 4, 4);
                var acc = new JObj().Set("bufferView", View(bytes, target)).Set("componentType", 5126)
                    .Set("count", values.Count / 3).Set("type", "VEC3");
                // glTF needs min and max on POSITION accessors, so positions pass true and normals
                // pass false.
                if (minmax) {
                    var min = new List<double>(); var max = new List<double>();
                    for (int k = 0; k < 3; k++) {
                        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                        for (int i = k; i < values.Count; i += 3) { if (values[i] < lo) lo = values[i]; if (values[i] > hi) hi = values[i]; }
                        min.Add(lo); max.Add(hi);
                    }
                    acc.Set("min", min).Set("max", max);
                }
                Acc.Add(acc);
                return Acc.Count - 1;
            }
        }

        /// <summary>Convert. <paramref name="up"/> is "y", "z" or "auto" (taken from the gravity).</summary>
        public static IphxResult Convert(string src, string outGlb, string title, string plc, string up = "auto", string guideXml = null) {
            var root = ReadRoot(src);
            // Any up value other than "y" or "z", including "auto", is replaced by the axis
            // derived from the gravity.
            if (up != "y" && up != "z") up = GravityUp(root);
            // Falls back to the whole document when no model has Class Physics.
            var physics = root.DescendantsAndSelf("Model").FirstOrDefault(m => A(m, "Class") == "Physics") ?? root;

            var shapes = new Dictionary<string, XElement>();
            // A later shape with the same serial replaces an earlier one, and a shape without a
            // serial cannot be referenced.
            foreach (var sh in physics.Descendants("Shape")) {
                var t = A(sh, "Type"); var sn = A(sh, "Serial");
                if (!string.IsNullOrEmpty(sn) && (t == "Trimesh" || PRIMITIVES.Contains(t))) shapes[sn] = sh;
            }

            var res = new IphxResult(); var stats = res.Stats;
            // Counters start at zero so the increments below always find their key; "suppressed"
            // is created later, only when needed.
            foreach (var k in new[] { "items", "meshes", "instances", "triangles", "skipped" }) stats[k] = 0;

            var g = new Glb();
            // geom caches accessor triples per serial, gbox keeps each shape's bounds for
            // Behaviour, and meshIx maps a geometry-plus-material key to a mesh index.
            var geom = new Dictionary<string, int[]>();
            var gbox = new Dictionary<string, double[][]>();
            var meshIx = new Dictionary<string, int>();
            var nodes = new List<JObj>();
            var usedExt = new SortedSet<string>(StringComparer.Ordinal);
            var recs = new List<Rec>();

            // Builds the accessors for a serial once and caches the result, null included, so a
            // shape that fails validation is not retried for every item that shares it. The triple
            // is position, normal (-1 if absent) and index.
            Func<string, int[]> geometry = serial => {
                serial = serial ?? "";
                if (geom.ContainsKey(serial)) return geom[serial];
                XElement sh; shapes.TryGetValue(serial, out sh);
                int[] got = null;
                if (sh != null && A(sh, "Type") == "Trimesh") {
                    var tm = sh.Element("Trimesh");
                    var P = MeshData(tm, "VertexData");
                    var bd = MeshData(tm, "TriangleData", true).Select(x => (int)x).ToList();
                    var N = MeshData(tm, "NormalData");
                    Func<double, bool> finite = x => !double.IsNaN(x) && !double.IsInfinity(x);
                    // A non-finite coordinate marks its whole vertex bad (value index / 3), drops
                    // every triangle that touches that vertex and is then zeroed. E.g. a NaN at
                    // value index 7 marks vertex 2, so every triangle using vertex 2 goes.
                    if (!P.All(finite)) {
                        var bad = new HashSet<int>(Enumerable.Range(0, P.Count).Where(k => !finite(P[k])).Select(k => k / 3));
                        var clean = new List<int>();
                        for (int k = 0; k + 2 < bd.Count; k += 3)
                            if (!bad.Contains(bd[k]) && !bad.Contains(bd[k + 1]) && !bad.Contains(bd[k + 2])) clean.AddRange(new[] { bd[k], bd[k + 1], bd[k + 2] });
                        bd = clean; P = P.Select(x => finite(x) ? x : 0.0).ToList(); N = N.Select(x => finite(x) ? x : 0.0).ToList();
                    }
                    int nv = P.Count / 3;
                    // Degenerate means even the widest axis spans less than 1e-9, so all vertices
                    // sit at one point.
                    bool degenerate = nv > 0 && Enumerable.Range(0, 3).Max(k => {
                        double lo = double.MaxValue, hi = double.MinValue;
                        for (int t = k; t < P.Count; t += 3) { lo = Math.Min(lo, P[t]); hi = Math.Max(hi, P[t]); }
                        return hi - lo; }) < 1e-9;
                    // Only meshes with in-range indices, whole triangles and real extent are
                    // emitted; otherwise got stays null and the item is counted as skipped.
                    if (nv > 0 && bd.Count > 0 && bd.Max() < nv && bd.Count % 3 == 0 && !degenerate) {
                        var used = bd.Distinct().OrderBy(x => x).ToList();
                        // Drops vertices that no triangle uses and renumbers the rest densely:
                        // with used = {0, 2, 5}, index 5 becomes 2. Normals are remapped only when
                        // they match the positions one to one.
                        if (used.Count < nv) {
                            var remap = new Dictionary<int, int>();
                            for (int k = 0; k < used.Count; k++) remap[used[k]] = k;
                            if (N.Count == P.Count) N = used.SelectMany(o => new[] { N[3 * o], N[3 * o + 1], N[3 * o + 2] }).ToList();
                            P = used.SelectMany(o => new[] { P[3 * o], P[3 * o + 1], P[3 * o + 2] }).ToList();
                            bd = bd.Select(i => remap[i]).ToList(); nv = used.Count;
                        }
                        // ComApply runs before writing, so the accessors and the stored bounds
                        // both reflect its result.
                        ComApply(sh, ref P, ref N);
                        int pa = g.Floats(P.Take(nv * 3).ToList(), 34962, true);
                        // Normals are written only when there is one per position; otherwise the
                        // primitive gets no NORMAL attribute.
                        int na = N.Count == P.Count ? g.Floats(N, 34962, false) : -1;
                        // The flag is true only when the vertex count exceeds 65535, the largest
                        // 16-bit index.
                        int ia = g.Indices(bd, nv > 65535);
                        got = new[] { pa, na, ia };
                        stats["triangles"] += bd.Count / 3;
                        gbox[serial] = Bounds(P);
                    }
                } else if (sh != null && PRIMITIVES.Contains(A(sh, "Type"))) {
                    // A missing size attribute defaults to 0.5, or to 1 for a cone's height; any
                    // other primitive type is meshed as a sphere.
                    var P = new List<double>(); var N = new List<double>(); var T = new List<int>();
                    switch (A(sh, "Type")) {
                        case "Box": BoxMesh(F(A(sh, "HX"), .5), F(A(sh, "HY"), .5), F(A(sh, "HZ"), .5), P, N, T); break;
                        case "Cylinder": CylinderMesh(F(A(sh, "Radius"), .5), F(A(sh, "HalfHeight"), .5), A(sh, "AxisDir"), P, N, T); break;
                        case "Cone": ConeMesh(F(A(sh, "Radius"), .5), F(A(sh, "Height"), 1), A(sh, "AxisDir"), P, N, T); break;
                        default: SphereMesh(F(A(sh, "Radius"), .5), P, N, T); break;
                    }
                    ComApply(sh, ref P, ref N);
                    got = new[] { g.Floats(P, 34962, true), g.Floats(N, 34962, false), g.Indices(T, false) };
                    stats["triangles"] += T.Count / 3;
                    gbox[serial] = Bounds(P);
                }
                geom[serial] = got;
                return got;
            };

            // Returns RGBA from the Diffuse element, else the Color element, else 0.7 grey. A
            // diffuse within 0.004 of CadDefault on all channels yields to a differing ambient, so
            // diffuse (0.792, 0.820, 0.933) with ambient (1, 0, 0) gives red. Alpha is Opacity
            // under Various, default 1.
            Func<XElement, double[]> color = item => {
                var ap = item.Element("Appearance");
                var diff = ap != null ? ap.Element("Diffuse") : null; var amb = ap != null ? ap.Element("Ambient") : null;
                var various = ap != null ? ap.Element("Various") : null;
                if (diff == null && ap != null) diff = ap.Element("Color");
                var rgb = diff != null ? new[] { F(A(diff, "R", "0.7"), .7), F(A(diff, "G", "0.7"), .7), F(A(diff, "B", "0.7"), .7) } : new[] { .7, .7, .7 };
                if (amb != null && Enumerable.Range(0, 3).All(k => Math.Abs(rgb[k] - CadDefault[k]) < .004)) {
                    var av = new[] { F(A(amb, "R", "0"), 0.0), F(A(amb, "G", "0"), 0.0), F(A(amb, "B", "0"), 0.0) };
                    if (Enumerable.Range(0, 3).Any(k => Math.Abs(av[k] - rgb[k]) > .004)) rgb = av;
                }
                return new[] { rgb[0], rgb[1], rgb[2], various != null ? F(A(various, "Opacity", "1"), 1) : 1.0 };
            };

            // For z-up, world matrices start from a column-major turn that takes Z up to glTF's Y
            // up. It is the same -90 degree turn about X that the wrapper root node gets below, so
            // Rec.World matches the written scene.
            double[] top = up != "z" ? IDENT : new double[] { 1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 };

            Func<XElement, List<string>, Rec, bool, int> itemNode = null;
            // Emits the node for one item and then, recursively, its children, returning the node
            // index or -1 when suppressed. inSource becomes true at a TransientSource spawn pad
            // and stays true for all its descendants.
            itemNode = (item, path, parent, inSource) => {
                string suppress = A(item, "Suppress");
                // A suppressed item adds itself and every nested item to the suppressed count and
                // is left out of the node tree entirely.
                if (!string.IsNullOrEmpty(suppress) && suppress != "0") {
                    stats["suppressed"] = (stats.ContainsKey("suppressed") ? stats["suppressed"] : 0) + item.DescendantsAndSelf("Item").Count();
                    return -1;
                }
                ++stats["items"];
                // TransientSource marks the spawn pad; its dynamics are the pad's, not a template's.
                bool transient = Kids(item, "PhysicsCollision").Any(pc => A(pc, "Type") == "TransientSource");
                inSource |= transient;
                // hidden applies only to Visible = 0 items that are not templates, and Shows must
                // also agree.
                bool hidden = A(item, "Visible") == "0"
                    && !(inSource && A(item, "BodyType") == "Dynamic" && !transient) && Shows(item, inSource);
                var nm = Or(A(item, "Name"), "item");
                var n = new JObj().Set("name", nm)
                    .Set("extras", new JObj().Set("iphx", A(item, "Serial", "")).Set("body", A(item, "BodyType", "")));
                XElement trafo = item.Element("Trafo");
                double[] loc = trafo != null ? Nums(A(trafo, "Matrix")) : new double[0];
                // A missing Trafo, or one that does not parse to exactly 16 numbers, falls back to
                // identity.
                if (loc.Length != 16) loc = (double[])IDENT.Clone();
                var own = AxisOf(item, false);
                // A nonzero offset on the item's own axis is multiplied onto the right of the
                // Trafo as a translation or a rotation about that axis index.
                if (own != null && Math.Abs(own.D) > 1e-12) {
                    var step = new double[3]; step[own.I] = own.D;
                    loc = Mul(loc, own.Kind == 't' ? Translation(step) : Rotation(own.I, own.D));
                }
                // An identity matrix is left out, since glTF nodes default to identity.
                if (!IsIdent(loc)) n.Set("matrix", loc.ToList());

                XElement shape = item.Element("Shape");
                string sserial = null; string stype = shape != null ? A(shape, "Type") : null;
                if (shape != null && (stype == "Trimesh" || stype == "Shared" || PRIMITIVES.Contains(stype))) {
                    // A Shared shape names another shape's serial through SerialRef and so reuses
                    // that shape's geometry.
                    sserial = stype == "Shared" ? A(shape, "SerialRef") : A(shape, "Serial");
                    var gm = geometry(sserial);
                    if (gm != null) {
                        int mat = g.Material(color(item));
                        // The key joins the three accessor indices and the material, and a repeat
                        // reuses the mesh and counts as an instance. Two items with the same
                        // serial and colour share one mesh; a different colour gives a second mesh
                        // over the same accessors.
                        string key = gm[0] + "," + gm[1] + "," + gm[2] + "|" + mat;
                        if (!meshIx.ContainsKey(key)) {
                            var attrs = new JObj().Set("POSITION", gm[0]);
                            if (gm[1] >= 0) attrs.Set("NORMAL", gm[1]);
                            var prim = new JObj().Set("attributes", attrs).Set("indices", gm[2]).Set("material", mat);
                            g.Meshes.Add(new JObj().Set("name", nm).Set("primitives", new List<JObj> { prim }));
                            meshIx[key] = g.Meshes.Count - 1; stats["meshes"]++;
                        } else stats["instances"]++;
                        n.Set("mesh", meshIx[key]);
                    } else stats["skipped"]++;
                }

                var full = new List<string>(path); full.Add(nm);
                string typ = A(item, "BodyType", "");
                // A template is a dynamic body inside a spawn pad, other than the pad itself.
                bool template = inSource && typ == "Dynamic" && !transient;
                // vis hides the whole node, for invisible items and templates; items flagged
                // hidden are excluded here, because only their mesh is hidden below.
                bool vis = (A(item, "Visible") == "0" || template) && !hidden;
                if (vis)
                {
                    n.Set("extensions", new JObj().Set("KHR_node_visibility", new JObj().Set("visible", false)));
                    usedExt.Add("KHR_node_visibility");
                }
                JObj own_ = null;
                int mslot = n.FindIndex(p => p.Key == "mesh");
                // For hidden items, the mesh moves to an invisible child named with "_shape", so
                // the item node itself and its children stay visible.
                if (hidden && mslot >= 0) {
                    var mi = n[mslot].Value;
                    n.RemoveAt(mslot);
                    own_ = new JObj().Set("name", nm + "_shape").Set("mesh", mi)
                        .Set("extensions", new JObj().Set("KHR_node_visibility", new JObj().Set("visible", false)));
                    usedExt.Add("KHR_node_visibility");
                }
                // Type and axis come from the indexed shapes, so for a Shared reference they are
                // those of the referenced shape.
                bool hasShape = sserial != null && shapes.TryGetValue(sserial, out XElement shapeEl);
                string shapeType = hasShape ? A(shapes[sserial], "Type") : null;
                string primAxis = hasShape ? A(shapes[sserial], "AxisDir") : null;

                var rec = new Rec { Item = item, Full = full, Parent = parent, Loc = loc, Axis = own,
                    VAxis = AxisOf(item, true),
                    Serial = sserial, Shape = shapeType, PrimAxis = primAxis,
                    World = Mul(parent != null ? parent.World : top, loc),
                    Hidden = vis, Template = template, InSource = inSource, Body = typ };
                // The "_shape" child gets a minimal Rec under this one; it is not added to recs or
                // Kids and is reachable only through Own.
                if (own_ != null) rec.Own = new Rec { Full = new List<string>(full) { nm + "_shape" }, Parent = rec };
                if (parent != null) parent.Kids.Add(rec);
                recs.Add(rec);
                // Indices depend on this order: the item's node is added before any child, and the
                // "_shape" node is added right after it, so it is always me + 1.
                nodes.Add(n); int me = nodes.Count - 1;
                var childIx = new List<int>();
                if (own_ != null) { nodes.Add(own_); childIx.Add(me + 1); }
                foreach (var child in Kids(item, "Item")) { int ci = itemNode(child, full, rec, inSource); if (ci >= 0) childIx.Add(ci); }
                // Only kept children are listed, because suppressed ones returned -1.
                if (childIx.Count > 0) n.Set("children", childIx);
                return me;
            };

            // Top-level items become scene roots, and suppressed ones are dropped.
            var scene = Kids(physics, "Item").Select(c => itemNode(c, new List<string>(), null, false)).Where(k => k >= 0).ToList();
            var rootsIx = scene;
            string title_ = Path.GetFileNameWithoutExtension(src);
            // For z-up, a wrapper named after the source file turns the whole scene -90 degrees
            // about X and becomes the single root.
            if (up == "z") {
                nodes.Add(new JObj().Set("name", title_).Set("rotation", new List<double> { -Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5) }).Set("children", scene));
                rootsIx = new List<int> { nodes.Count - 1 };
            }
            g.Write(outGlb, nodes, rootsIx, new JObj().Set("source", Path.GetFileName(src)).Set("up", up), usedExt);
            // Reads the written file back for its size in bytes.
            stats["bytes"] = (int)new FileInfo(outGlb).Length;
            // Counts items hidden as a whole and items whose mesh moved to a "_shape" child.
            stats["hidden"] = recs.Count(r => r.Hidden || r.Own != null);

            // The wrapper title is passed only for z-up, the only case where the wrapper node
            // exists.
            NodeKeys(recs, up == "z" ? title_ : null);
            var beh = new Behaviour(recs, root, gbox, up);
            var sim = beh.Sim3d(string.IsNullOrEmpty(title) ? title_ : title, Path.GetFileName(outGlb), up, plc, guideXml);

            res.Glb = outGlb;
            // The scenario sits next to the GLB, with the same base name and the .sim3d extension.
            res.Sim3d = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outGlb)), Path.GetFileNameWithoutExtension(outGlb) + ".sim3d");
            // Writes CRLF line endings and UTF-8 without a byte-order mark.
            File.WriteAllText(res.Sim3d, sim.Replace("\n", "\r\n"), new UTF8Encoding(false));
            // Behaviour's counters are merged in and overwrite any key with the same name.
            foreach (var kv in beh.Stats) stats[kv.Key] = kv.Value;
            res.Notes.AddRange(beh.Notes);
            return res;
        }

        /// <summary>
        /// Returns axis-aligned bounds as {min xyz, max xyz} over a flat xyz list; with no points,
        /// each entry stays at positive or negative infinity.
        /// </summary>
        private static double[][] Bounds(List<double> P) {
            var lo = new double[3]; var hi = new double[3];
            for (int k = 0; k < 3; k++) {
                double mn = double.PositiveInfinity, mx = double.NegativeInfinity;
                for (int i = k; i < P.Count; i += 3) { if (P[i] < mn) mn = P[i]; if (P[i] > mx) mx = P[i]; }
                lo[k] = mn; hi[k] = mx;
            }
            return new[] { lo, hi };
        }

        /// <summary>
        /// True when the item is not Immaterial and has at least one collision of a solid type.
        /// </summary>
        private static bool Collides(XElement item) {
            return A(item, "BodyType") != "Immaterial"
                && Kids(item, "PhysicsCollision").Any(pc => SOLID.Contains(A(pc, "Type")));
        }

        /// <summary>
        /// Spells out umlauts and ß, turns each run of other non-identifier characters into one
        /// underscore, trims edge underscores, makes an empty result "x" and prefixes a leading
        /// digit with "_". E.g. " 3 Förder.Band" gives "_3_Foerder_Band".
        /// </summary>
        internal static string Ident(string s) {
            var b = new StringBuilder();
            foreach (char c in s.Trim()) {
                switch (c) { case 'ä': b.Append("ae"); break; case 'ö': b.Append("oe"); break;
                    case 'ü': b.Append("ue"); break; case 'Ä': b.Append("Ae"); break; case 'Ö': b.Append("Oe"); break;
                    case 'Ü': b.Append("Ue"); break; case 'ß': b.Append("ss"); break; default: b.Append(c); break; }
            }
            s = Regex.Replace(b.ToString(), @"[^A-Za-z0-9_]+", "_").Trim('_');
            if (s.Length == 0) s = "x";
            return char.IsDigit(s[0]) ? "_" + s : s;
        }

        /// <summary>
        /// Returns the IEC type for t, or d when t is null or not in ST_TYPE.
        /// </summary>
        private static string ST(string t, string d) { string r; return t != null && ST_TYPE.TryGetValue(t, out r) ? r : d; }
        /// <summary>
        /// STRING passes through unchanged; every other name goes through ST.
        /// </summary>
        private static string StType(string t, string d) { return t == "STRING" ? "STRING" : ST(t, d); }
    }
}
