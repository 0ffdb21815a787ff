/*
 * Turns the design's XML into axis, cam and scene data for the editor. CamOf reads an axis entry's
 * cam profile, and CamAt evaluates it. AxisOf combines the profile with the axis range, scale and
 * offset to find the drive range and start value. Shows walks child items recursively to decide
 * visibility. NodeKeys hands out keys in two passes over one list of records: first leaf names,
 * then ancestor paths, with a final pass that keeps keys unique. GravityUp picks the scene's up
 * axis from the gravity vector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        #region cams and axis drives
        /// <summary>
        /// The cam profile an axis entry carries, or null. 'Err' describes what of
        /// the profile could not be taken over as drawn, or is empty.
        /// </summary>
        static CamInfo CamOf(XElement k)
        {
            XElement cam = k.Element("Cam");
            if (cam == null) return null;
            CamInfo ci = new CamInfo();
            int w = 1, rs = 1;
            if (!string.IsNullOrEmpty(A(cam, "Wrap"))) w = IntOr0(A(cam, "Wrap"));
            // Without a Reset attribute, the Wrap value moves into Reset and Wrap falls back to 1.
            // So a lone Wrap="0" gives Reset 0, Wrap 1, which counts as "continue".
            if (string.IsNullOrEmpty(A(cam, "Reset"))) { int t = w; w = rs; rs = t; }
            else rs = IntOr0(A(cam, "Reset"));
            // Any pairing outside the four with both values in 0 or 1 becomes "restart". For
            // example, Reset 3 with Wrap 0 restarts every period, and the next statement records
            // that approximation.
            ci.Repeat = rs == 1 && w == 1 ? "restart" : rs > 1 && w == 0 ? "restart"
                : rs == 0 && w == 1 ? "continue" : rs == 0 && w == 0 ? "off" : "restart";
            bool canon = rs == 1 && w == 1 || rs == 1 && w == 0
                || rs == 0 && w == 1 || rs == 0 && w == 0;
            string approx = canon ? ""
                : "a cam that repeats every " + Math.Max(rs, w) + " periods (Reset " + rs + ", Wrap " + w + ") is taken as one that "
                  + (ci.Repeat == "restart" ? "restarts every period" : "goes on");

            // Only a value of exactly two space-separated numbers is taken as the start point;
            // anything else gives 0, 0.
            string[] s = (A(cam, "Start") ?? "").Split(' ');
            ci.X0 = s.Length == 2 ? FloatOr0(s[0]) : 0;
            ci.Y0 = s.Length == 2 ? FloatOr0(s[1]) : 0;
            // A single compound child stands for its own children, read in order.
            List<XElement> kids = cam.Elements().ToList();
            if (kids.Count == 1 && kids[0].Name.LocalName == "Compound")
                kids = kids[0].Elements().ToList();
            foreach (XElement e in kids)
            {
                string shape;
                if (!CAM_SHAPES.TryGetValue(e.Name.LocalName, out shape))
                {
                    // Only the first approximation found is kept, so later notes never overwrite
                    // an earlier one.
                    if (approx == "") approx = "a " + e.Name.LocalName + " piece in its cam is left out";
                    continue;
                }
                string dx = (A(e, "DX") ?? "").Trim(), dy = (A(e, "DY") ?? "").Trim();
                if (dx == "") dx = "0";
                if (dy == "") dy = "0";
                // Pieces whose DX is zero, negative or unparsable are dropped, so every kept piece
                // has Dx > 0. CamAt divides by that value.
                if (FloatOr0(dx) > 0)
                    ci.Pieces.Add(new CamPiece { Shape = shape, DX = dx, DY = dy,
                        Dx = FloatOr0(dx), Dy = FloatOr0(dy) });
                else if (approx == "") approx = "a piece of no length in its cam is left out";
            }
            // This message replaces any earlier note, because AxisOf ignores a cam without pieces.
            if (ci.Pieces.Count == 0) approx = "its cam has no pieces: the part moves by KinActual";
            ci.Err = approx;
            return ci;
        }

        /// <summary>The value the profile gives at x, with its clamping and wrapping.</summary>
        static double CamAt(CamInfo cam, double x)
        {
            List<CamPiece> ps = cam.Pieces;
            double w = 0, dy = 0;
            // w is the length of one period and dy is the rise over one period. Both are sums over
            // all pieces.
            foreach (CamPiece p in ps) { w += p.Dx; dy += p.Dy; }
            if (ps.Count == 0 || w <= 0) return cam.Y0;
            // per counts whole periods since X0 and can be negative before the start. Outside
            // "off", p0 is the offset into the current period.
            double u = x - cam.X0, per = Math.Floor(u / w);
            double p0 = Math.Min(Math.Max(cam.Repeat == "off" ? u : u - per * w, 0), w);  // 'off' clamps
            double acc = 0, accY = 0, pb = 0, pbY = 0;
            // The loop leaves pc as the last piece starting at or before p0, with pb and pbY as
            // its start coordinates. When p0 equals w, that is the last piece with t = 1.
            CamPiece pc = ps[0];
            foreach (CamPiece p in ps)
            {
                if (acc > p0) break;
                pc = p; pb = acc; pbY = accY; acc += p.Dx; accY += p.Dy;
            }
            double t = Math.Min(Math.Max((p0 - pb) / pc.Dx, 0), 1);
            // "lin" is linear, "cos" is a half-cosine ease, and any other shape uses the quintic
            // 10t³−15t⁴+6t⁵. Each runs from 0 at t=0 to 1 at t=1.
            double e = pc.Shape == "lin" ? t
                     : pc.Shape == "cos" ? (1 - Math.Cos(Math.PI * t)) / 2
                     : t * t * t * (10 + t * (-15 + 6 * t));
            // Worked example: one lin piece with DX 2 and DY 4, X0=Y0=0, "continue", x=5. Then
            // per=2, p0=1, t=0.5, so the result is 2·4 + 4·0.5 = 10.
            return cam.Y0 + (cam.Repeat == "continue" ? per * dy : 0) + pbY + pc.Dy * e;
        }

        /// <summary>
        /// The axis a kinematics component drives, or null when it moves no axis at all.
        /// </summary>
        static AxisInfo AxisOf(XElement item, bool virt = false)
        {
            XElement k = item.Element("Kinematic");
            // Non-virtual calls accept only axes listed in AXES, and virtual calls accept only
            // Axis="Virtual". A virtual axis gets kind 'v' and index 0.
            if (k == null || A(k, "Type") != "SingleAxis" || (A(k, "Axis") == "Virtual") != virt
                || (!virt && (A(k, "Axis") == null || !AXES.ContainsKey(A(k, "Axis"))))) return null;
            KeyValuePair<char, int> axis = virt ? new KeyValuePair<char, int>('v', 0) : AXES[A(k, "Axis")];
            Func<string, double, double> num = (n, dflt) => F(A(k, n), dflt);
            // A zero scale would collapse the drive range, so it becomes 1.
            double scale = num("Scale", 1); if (scale == 0) scale = 1;
            double off = num("Offset", 0);
            double lo = Math.Min(num("Min", 0), num("Max", 0)), hi = Math.Max(num("Min", 0), num("Max", 0));
            // A negative scale reverses the ends, so dl and dh are reordered after mapping. Min
            // -90, Max 90, scale 1 on a rotary axis gives a half range of 90, so the axis is
            // limited.
            double d1 = lo * scale + off, d2 = hi * scale + off;
            double dl = Math.Min(d1, d2), dh = Math.Max(d1, d2);
            // Limited only while the range is a small one: below 100 for rotary
            // axes, below 5 for the others.
            bool ctl = (dh - dl) / 2 < (axis.Key == 'r' ? 100 : 5);
            // 'Reset' is the position the axis starts a run at: the cam profile's
            // value there when it has one.
            CamInfo cam = CamOf(k);
            double r = num("AxisReset", 0);
            double dv;
            if (cam != null && cam.Pieces.Count > 0)
            {
                // With a cam, the start is clamped in axis units before the profile is evaluated.
                // Without one, the mapped drive value is clamped to dl..dh instead.
                if (ctl) r = Math.Min(Math.Max(r, lo), hi);
                dv = CamAt(cam, r) * scale + off;
            }
            else
            {
                dv = r * scale + off;
                if (ctl) dv = Math.Min(Math.Max(dv, dl), dh);
            }
            XElement drive = k.Element("Drive");
            AxisInfo ai = new AxisInfo { Kind = axis.Key, I = axis.Value, Scale = scale, Off = off,
                Limited = ctl, Dl = dl, Dh = dh, D = dv, Lo = lo, Hi = hi, Reset = r, Cam = cam,
                Drive = drive != null ? A(drive, "Type", "") : "" };
            // Params come from every Param below Drive at any depth. A later Param with the same
            // Name overwrites an earlier one, and a missing Name is stored under "".
            if (drive != null) foreach (XElement p in drive.Descendants("Param"))
                ai.Params[A(p, "Name") ?? ""] = A(p, "Value");
            return ai;
        }
        #endregion

        #region scene walk
        /// <summary>
        /// Whether an item is seen at all: some child item is visible, or holds a
        /// visible one. A TransientSource collision child makes an item a source;
        /// under a source, Dynamic children that are not sources themselves are skipped.
        /// </summary>
        static bool Shows(XElement item, bool inSource)
        {
            foreach (XElement ch in Kids(item, "Item"))
            {
                // An item counts as a source when any direct PhysicsCollision child has Type
                // TransientSource.
                bool src = Kids(ch, "PhysicsCollision").Any(pc => A(pc, "Type") == "TransientSource");
                bool bodyThere = inSource || src;
                // A skipped child's whole subtree is ignored, even if it holds visible items.
                if (bodyThere && A(ch, "BodyType") == "Dynamic" && !src) continue;
                // A missing Visible attribute counts as visible. The item's own Visible is never
                // consulted, only its descendants'.
                if (A(ch, "Visible") != "0" || Shows(ch, bodyThere)) return true;
            }
            return false;
        }

        /// <summary>
        /// Gives every node a key: its leaf name, and where leaf names collide,
        /// the shortest run of ancestor names that tells them apart; failing
        /// that, a running number.
        /// </summary>
        static void NodeKeys(List<Rec> recs, string rootName)
        {
            Dictionary<string, int> used = new Dictionary<string, int>();
            // A name cleaned for a key: blanks become underscores, and [ ] . : / are dropped.
            Func<string, string> Clean = name => LoaderDrop.Replace(Blank.Replace(name, "_"), "");
            // Key yields the cleaned name the first time it is seen, then name_1, name_2 and so on
            // for repeats.
            Func<string, string> Key = name => {
                string k = Clean(name);
                int n;
                if (used.TryGetValue(k, out n)) return (used[k] = n + 1) > 0 ? k + "_" + (n + 1) : k;
                used[k] = 0;
                return k;
            };
            // Reserving the root name first means a node whose leaf matches it gets a suffixed
            // LName.
            if (!string.IsNullOrEmpty(rootName)) Key(rootName);
            // Each Own record is placed right after its owner and is keyed like any other node.
            // This reassigns only the local list.
            recs = recs.SelectMany(r => r.Own != null ? new[] { r, r.Own } : new[] { r }).ToList();
            foreach (Rec r in recs) r.LName = Key(r.Leaf);
            OMap<List<Rec>> groups = new OMap<List<Rec>>();
            foreach (Rec r in recs)
            {
                string leaf = Clean(r.Leaf);
                if (!groups.Has(leaf)) groups.Put(leaf, new List<Rec>());
                groups.Get(leaf).Add(r);
            }
            foreach (KeyValuePair<string, List<Rec>> kv in groups)
            {
                string name = kv.Key;
                List<Rec> grp = kv.Value;
                if (grp.Count == 1) { grp[0].Key = grp[0].LName; continue; }
                List<List<string>> anc = new List<List<string>>();
                foreach (Rec r in grp)
                {
                    List<string> list = new List<string>();  // nearest first
                    for (Rec p = r.Parent; p != null; p = p.Parent) list.Add(p.LName);
                    anc.Add(list);
                }
                List<string> keys = null;
                // For each depth d, a key is the nearest d ancestor LNames, root-first, joined
                // with "/" and ending in the name. Two "Grip" nodes under "Left" and "Right"
                // become "Left/Grip" and "Right/Grip" at depth 1.
                for (int depth = 1; depth <= 16; depth++)
                {
                    int d = depth;
                    List<string> ks = anc.Select(a =>
                    {
                        var ls = a.Take(d).Reverse().ToList(); ls.Add(name);
                        return string.Join("/", ls);
                    }).ToList();
                    if (ks.Distinct().Count() == ks.Count) { keys = ks; break; }
                    // Once every chain is shorter than d, deeper keys cannot differ, so the search
                    // stops early rather than running to 16.
                    if (anc.All(a => a.Count < d)) break;
                }
                // identical ancestry: number them in order
                if (keys == null)
                    keys = grp.Select((r, i) => name + "#" + (i + 1)).ToList();
                for (int i = 0; i < grp.Count; i++) grp[i].Key = keys[i];
            }

            // Keys stay unique: a clash gets underscores appended.
            HashSet<string> final = new HashSet<string>();
            // Records are processed in list order, so the first record to claim a key keeps it,
            // and later clashes get "_", "__" and so on.
            foreach (Rec r in recs)
            {
                string candidate = r.Key;
                while (final.Contains(candidate)) candidate += "_";
                final.Add(candidate);
                r.Key = candidate;
            }
        }
        #endregion

        #region scene walk helpers
        /// <summary>
        /// The up axis: "z" when gravity is mostly along Z, else "y".
        /// </summary>
        internal static string GravityUp(XElement root)
        {
            XElement sim = root.Descendants("SimulationProperties").FirstOrDefault();
            double gy, gz;
            // If either component does not parse, the result is "y".
            if (!double.TryParse(A(sim, "GravityY", "0"), NumberStyles.Float, IC, out gy)
                || !double.TryParse(A(sim, "GravityZ", "0"), NumberStyles.Float, IC, out gz))
                return "y";
            // Z wins only when its magnitude is strictly larger, so gy=0, gz=-9.81 gives "z", and
            // a tie gives "y".
            return Math.Abs(gz) > Math.Abs(gy) ? "z" : "y";
        }
        #endregion
    }
}
