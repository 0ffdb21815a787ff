/*
 * Turns the model's constraint items into motion components, parent edits and readout pins for the
 * dynamic parts they join. Each constraint is first reduced to a kind (hinge, ball, weld or slide)
 * with an axis index, then its world frame is recorded once from each dynamic side's point of
 * view. A repeated loop gives each joined part a role in a fixed order of preference, and a part
 * counts as anchored once it is non-dynamic, a lever or a weld. Levers that no link or cylinder
 * uses afterwards are demoted to welds, and hinge position and speed pins are added only for the
 * levers that remain. Notes and per-role counts are written last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        internal partial class Behaviour
        {
            private void Constraints()
            {
                // Maps each record's Serial to the record so that a constraint's ItemA, ItemB and
                // Owner values can be resolved; a later record with the same serial replaces an
                // earlier one.
                var byKey = new Dictionary<string, Rec>();
                foreach (var r in recs)
                {
                    var ser = A(r.Item, "Serial");
                    if (ser != null) byKey[ser] = r;
                }
                // Shapes are indexed by serial so that a "Shared" shape can be followed through
                // its SerialRef to the element that carries the COM matrix.
                var shapes = new Dictionary<string, XElement>();
                foreach (var s in root.Descendants("Shape"))
                {
                    var ser = A(s, "Serial");
                    if (ser != null) shapes[ser] = s;
                }
                // Returns the record's world matrix multiplied by its shape's 16-value COM matrix,
                // taken from the local shape first and then from the referenced shared shape.
                // Without a shape or a full 16-value matrix, the plain world matrix is returned.
                Func<Rec, double[]> wdm = r =>
                {
                    var sx = r.Item.Element("Shape");
                    if (sx == null) return r.World;
                    XElement src = null;
                    if (A(sx, "Type") == "Shared")
                    {
                        var i = A(sx, "SerialRef");
                        if (i != null) shapes.TryGetValue(i, out src);
                    }
                    else src = sx;
                    var m = A(sx, "COM");
                    if (string.IsNullOrEmpty(m) && src != null) m = A(src, "COM");
                    var v = Nums(m ?? "");
                    // Any count other than 16, including an empty or unparsable value, falls back
                    // to the unmodified world matrix.
                    return v.Length != 16 ? r.World : Mul(r.World, v);
                };
                // Returns the joint kind and axis index, where 0 to 2 mean X to Y to Z, and -1
                // means the kind has no axis; a null kind marks a type that cannot be mapped.
                Func<XElement, Tuple<string, int>> kind = tail =>
                {
                    var t = A(tail, "Type") ?? "";
                    if (t == "Rotational Joint" || t == "Rotational Axis")
                    {
                        var ax = tail.Element("Axis");
                        var d = ax != null ? A(ax, "Dir") : null;
                        if (d == null) d = "";
                        // An absent or empty Dir defaults rotation to Z, and a first letter other
                        // than X, Y or Z also falls back to index 2.
                        if (d.Length == 0) d = "Z";
                        var i = "XYZ".IndexOf(char.ToUpperInvariant(d[0]));
                        return Tuple.Create("hinge", i >= 0 ? i : 2);
                    }
                    if (t == "Ball Joint") return Tuple.Create("ball", -1);
                    if (t == "Fixed Joint") return Tuple.Create("weld", -1);
                    if (t == "Translational Axis" || t == "Translational Joint")
                    {
                        var ax = tail.Element("Axis");
                        var d = ax != null ? A(ax, "Dir") : null;
                        if (d == null) d = "";
                        if (d.Length == 0) d = "X";
                        var i = "XYZ".IndexOf(char.ToUpperInvariant(d[0]));
                        return Tuple.Create("slide", i >= 0 ? i : 0);
                    }
                    // Each Axis element that is not locked counts as free, and indices 0 to 2 are
                    // translations while 3 to 5 are rotations. For example, if only I=4 is free,
                    // the joint becomes a hinge about axis 1 (Y).
                    if (t == "6 DOF Joint")
                    {
                        var used = new HashSet<int>();
                        foreach (var a in Kids(tail, "Axis"))
                        {
                            if (A(a, "Use") == "Locked Axis") continue;
                            int i;
                            if (!int.TryParse(A(a, "I") ?? "-1", NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) i = -1;
                            used.Add(i);
                        }
                        var tr = new[] { 0, 1, 2 }.Count(used.Contains);
                        var rots = Enumerable.Range(3, 3).Where(used.Contains).ToList();
                        // When all six axes are free the joint restrains nothing, so it is skipped
                        // instead of being reported as dropped.
                        if (used.Count == 6) return Tuple.Create("none", -1);
                        if (tr == 0 && rots.Count == 0) return Tuple.Create("weld", -1);
                        if (tr == 0 && rots.Count == 1) return Tuple.Create("hinge", rots[0] - 3);
                        if (tr == 0) return Tuple.Create("ball", -1);
                        // Any other mix, such as one translation together with a rotation or two
                        // translations, reaches the null result and is reported as left out.
                        if (tr == 1 && rots.Count == 0) return Tuple.Create("slide", new[] { 0, 1, 2 }.First(used.Contains));
                    }
                    return Tuple.Create<string, int>(null, -1);
                };
                // conns lists, for each dynamic record, every partner with the joint kind, the
                // world origin and the unit axis, where the axis is null unless the joint is a
                // hinge or slide.
                var conns = new Dictionary<Rec, List<Tuple<Rec, string, double[], double[]>>>();
                var dropped = new List<string>();
                var hinges = new List<Tuple<string, Rec, Rec, Rec>>();
                // Keyed by the ordered pair of records, this holds the constraint element, whether
                // the key's first record was ItemA, the signed offset along the slide axis, and
                // the axis index.
                var sldInfo = new Dictionary<Tuple<Rec, Rec>, Tuple<XElement, bool, double, int>>();
                foreach (var m in root.Descendants("SubModel"))
                {
                    if (A(m, "Class") != "Constraints") continue;
                    foreach (var cn in Kids(m, "Item"))
                    {
                        var typ = A(cn, "Type");
                        Rec pa, pb;
                        byKey.TryGetValue(A(cn, "ItemA") ?? "", out pa);
                        byKey.TryGetValue(A(cn, "ItemB") ?? "", out pb);
                        // The joint frame is FrameOnA expressed relative to ItemA's COM-adjusted
                        // world matrix; it must have 16 values or the constraint is skipped along
                        // with unresolved items.
                        var ext = Kids(cn, "Trafo").FirstOrDefault(t => A(t, "Name") == "FrameOnA");
                        var cm = ext != null ? Nums(A(ext, "Matrix") ?? "") : new double[0];
                        if (pa == null || pb == null || cm.Length != 16)
                        {
                            Notes.Add("constraint " + typ + " between " + A(cn, "ItemA") + " and " + A(cn, "ItemB") + ": an item is not in the model");
                            continue;
                        }
                        // A missing CollisionAB counts as "1", so collision between the two parts
                        // is turned off unless the attribute is exactly "0".
                        if ((A(cn, "CollisionAB") ?? "1") != "0") nocoll.Add(Tuple.Create(pa, pb));
                        // Joints between two parts that are both non-dynamic or hung take no
                        // further part, apart from the collision pair added just above.
                        Func<Rec, bool> dyn = x => x.Body == "Dynamic" && !hung.Contains(x);
                        if (!dyn(pa) && !dyn(pb)) continue;
                        var kt = kind(cn);
                        if (kt.Item1 == "none") continue;
                        if (kt.Item1 == null)
                        {
                            dropped.Add("constraint " + typ + " between " + pa.Path + " and " + pb.Path + " is left out");
                            continue;
                        }
                        // Matrices are laid out as rows, so elements 12 to 14 are the world origin
                        // and row k, at elements 4k to 4k+2, is the direction of axis k.
                        var ca = Mul(wdm(pa), cm);
                        var org = new[] { ca[12], ca[13], ca[14] };
                        double[] dir = kt.Item1 == "hinge" || kt.Item1 == "slide" ? Unit(new[] { ca[kt.Item2 * 4], ca[kt.Item2 * 4 + 1], ca[kt.Item2 * 4 + 2] }) : null;
                        // The joint is stored once from each end, but only the dynamic end gets an
                        // entry, so a static partner never appears as a key in conns.
                        foreach (var pr in new[] { new[] { pa, pb }, new[] { pb, pa } })
                        {
                            if (pr[0].Body != "Dynamic") continue;
                            List<Tuple<Rec, string, double[], double[]>> link;
                            if (!conns.TryGetValue(pr[0], out link)) conns[pr[0]] = link = new List<Tuple<Rec, string, double[], double[]>>();
                            link.Add(Tuple.Create(pr[1], kt.Item1, org, dir));
                        }
                        if (kt.Item1 == "hinge")
                        {
                            Rec own;
                            byKey.TryGetValue(A(cn, "Owner") ?? "", out own);
                            hinges.Add(Tuple.Create(A(cn, "Name"), own, pa, pb));
                        }
                        // The offset is the projection of the FrameOnB origin minus the FrameOnA
                        // origin onto the slide axis. If FrameOnB is missing, cb equals ca and the
                        // offset is 0.
                        if (kt.Item1 == "slide")
                        {
                            var extB = Kids(cn, "Trafo").FirstOrDefault(t => A(t, "Name") == "FrameOnB");
                            var cmB = extB != null ? Nums(A(extB, "Matrix") ?? "") : new double[0];
                            var cb = cmB.Length == 16 ? Mul(wdm(pb), cmB) : ca;
                            double pos = 0;
                            for (var i = 0; i < 3; i++) pos += (cb[12 + i] - ca[12 + i]) * dir[i];
                            sldInfo[Tuple.Create(pa, pb)] = Tuple.Create(cn, true, pos, kt.Item2);
                            sldInfo[Tuple.Create(pb, pa)] = Tuple.Create(cn, false, pos, kt.Item2);
                        }
                    }
                }
                // With no joints on dynamic parts there is nothing to solve, so only the dropped
                // joints are reported.
                if (conns.Count == 0) { Notes.AddRange(dropped); return; }
                // coupled keeps the order of recs, which makes every pass and every tie-break
                // below deterministic.
                var coupled = recs.Where(r => conns.ContainsKey(r)).ToList();
                var role = new Dictionary<Rec, string>();
                var pvt = new Dictionary<Rec, double[]>();
                var lcomp = new Dictionary<Rec, Tuple<Comp, string>>();
                var lup = new Dictionary<Rec, Rec>();
                // A part can serve as an anchor once it is not dynamic or once it has become a
                // lever or a weld; links, cylinders, force slides and followers never anchor other
                // parts.
                Func<Rec, bool> known = r => r.Body != "Dynamic" || (role.TryGetValue(r, out var v) && (v == "lever" || v == "weld"));
                // A parent edit is queued only when the record is not already under that parent.
                Action<Rec, Rec> hang = (r, under) => { if (r.Parent != under) edits.Add(new[] { "parent", r.Key, under.Key }); };
                Action<Rec, Rec> weld = (r, under) => { role[r] = "weld"; hang(r, under); mech.Add(r); };
                // Walks the ancestors and collects the direction of each translational axis on the
                // way. It returns null when the chain meets a dynamic, mech, chained or held
                // record, or any axis whose kind is not 't'.
                Func<Rec, List<double[]>> chainv = r => { var ans = new List<double[]>(); for (; r != null; r = r.Parent) { if (r.Body == "Dynamic" || mech.Contains(r) || chained.Contains(r) || held.Contains(r)) return null; if (r.Axis != null) { if (r.Axis.Kind != 't') return null; var i = r.Axis.I; ans.Add(Unit(new[] { r.World[i * 4], r.World[i * 4 + 1], r.World[i * 4 + 2] })); } } return ans; };
                Func<double[], double[], double> dot = (p, q) => p[0] * q[0] + p[1] * q[1] + p[2] * q[2];
                // Each round applies the passes in a fixed order, and any progress restarts them.
                // If none of them progress, a single lever, or failing that a fallback weld, is
                // added. Every round either sets at least one new role or ends the loop, so the
                // loop finishes.
                while (true)
                {
                    var progress = false;
                    foreach (var p in coupled)
                    {
                        if (role.ContainsKey(p)) continue;
                        var to = conns[p].FirstOrDefault(q => q.Item2 == "weld" && known(q.Item1));
                        if (to != null) { weld(p, to.Item1); progress = true; }
                    }
                    foreach (var p in coupled)
                    {
                        var c = conns[p];
                        // A force slide needs exactly one connection, which must be a slide to an
                        // anchored part whose constraint has a ForceDrive element.
                        if (role.ContainsKey(p) || c.Count != 1 || c[0].Item2 != "slide" || !known(c[0].Item1)) continue;
                        var s = sldInfo[Tuple.Create(p, c[0].Item1)];
                        if (s.Item1.Element("ForceDrive") == null) continue;
                        Rec so;
                        // Without a resolvable Owner, the moving part itself becomes the owner.
                        if (!byKey.TryGetValue(A(s.Item1, "Owner") ?? "", out so)) so = p;
                        ForceJoint(p, c[0].Item1, c[0].Item4, s.Item1, s.Item2, s.Item3, s.Item4, so);
                        role[p] = "force"; hang(p, c[0].Item1); mech.Add(p); progress = true;
                    }
                    foreach (var p in coupled)
                    {
                        var c = conns[p];
                        // A link is a part held by exactly two hinge or ball joints whose far ends
                        // are both anchored.
                        if (role.ContainsKey(p) || c.Count != 2) continue;
                        if (c.Any(q => q.Item2 != "hinge" && q.Item2 != "ball")) continue;
                        if (!c.All(q => known(q.Item1))) continue;
                        // The ends are swapped so that an end whose partner is a lever pivot comes
                        // second, unless both partners are levers. The first pin then takes its
                        // axis from c[0]'s lever pivot when neither joint supplies an axis.
                        if (pvt.ContainsKey(c[1].Item1) && !pvt.ContainsKey(c[0].Item1)) c = new List<Tuple<Rec, string, double[], double[]>> { c[1], c[0] };
                        var pt = c.Where(q => q.Item4 != null).Select(q => q.Item4).FirstOrDefault();
                        // The pin axis is the first joint axis present; otherwise it is the lever
                        // pivot axis of the first partner, and otherwise it is (0,1,0).
                        if (pt == null && !pvt.TryGetValue(c[0].Item1, out pt)) pt = new[] { 0.0, 1.0, 0.0 };
                        var pa = PinAt(c[0].Item1, (c[0].Item2 == "hinge" ? "Hinge_" : "Ball_") + p.Key + "_A", c[0].Item3, pt);
                        var pb = PinAt(c[1].Item1, (c[1].Item2 == "hinge" ? "Hinge_" : "Ball_") + p.Key + "_B", c[1].Item3, pt);
                        var lk = NewComp("Link", p.Key); lk.Props.Put("Object", p.Key); lk.Props.Put("A", pa); lk.Props.Put("B", pb);
                        role[p] = "link"; mech.Add(p); progress = true;
                    }
                    foreach (var p in coupled)
                    {
                        if (role.ContainsKey(p)) continue;
                        var sj = conns[p].Where(q => q.Item2 == "slide").ToList();
                        // A cylinder pairs a part with exactly one slide to another coupled part
                        // that still has no role, and each of the two must also be hinged to an
                        // anchored part.
                        if (sj.Count != 1 || role.ContainsKey(sj[0].Item1) || !conns.ContainsKey(sj[0].Item1)) continue;
                        var other = sj[0].Item1;
                        var wall = conns[p].FirstOrDefault(q => q.Item2 == "hinge" && known(q.Item1));
                        var wall2 = conns[other].FirstOrDefault(q => q.Item2 == "hinge" && known(q.Item1));
                        if (wall == null || wall2 == null) continue;
                        var ave = wall.Item3[0] - wall2.Item3[0];
                        var ave2 = wall.Item3[1] - wall2.Item3[1];
                        var ave3 = wall.Item3[2] - wall2.Item3[2];
                        // The length is the distance between the two hinge origins multiplied by
                        // 1000. For example, origins 0.25 apart give 250, and lengths under 1 are
                        // skipped.
                        var len = Math.Sqrt(ave * ave + ave2 * ave2 + ave3 * ave3) * 1000;
                        if (len < 1) continue;
                        var bs = PinAt(wall.Item1, "Base_" + p.Key, wall.Item3, wall.Item4);
                        var en = PinAt(wall2.Item1, "End_" + p.Key, wall2.Item3, wall2.Item4);
                        var cy = NewComp("Cylinder", p.Key);
                        cy.Props.Put("Barrel", p.Key); cy.Props.Put("Rod", other.Key);
                        cy.Props.Put("Base", bs); cy.Props.Put("End", en);
                        cy.Props.Put("Drive", "free");
                        // The stroke limits are 0.2 and 3 times that length, rounded to one
                        // decimal; 250 gives 50.0 to 750.0.
                        cy.Props.Put("MinLength", Math.Round(len * 0.2, 1)); cy.Props.Put("MaxLength", Math.Round(len * 3.0, 1));
                        // Both records get the "cyl" role, which is why the cylinder count is
                        // halved at the end.
                        role[p] = "cyl"; role[other] = "cyl"; mech.Add(p); mech.Add(other); progress = true;
                    }
                    foreach (var p in coupled)
                    {
                        var c = conns[p];
                        if (role.ContainsKey(p) || c.Count != 2) continue;
                        if (c.Any(q => q.Item2 != "slide")) continue;
                        // A cross slide needs two slides to different partners whose axes are
                        // perpendicular to within 0.001.
                        if (c[0].Item1 == c[1].Item1 || Math.Abs(dot(c[0].Item4, c[1].Item4)) > 0.001) continue;
                        foreach (var pick in new[] { 0, 1 })
                        {
                            var follower = c[pick].Item1;
                            var wall = c[1 - pick].Item1;
                            var ora = c[pick].Item4;
                            var slider = chainv(follower);
                            var holder = chainv(wall);
                            // When zUp is set, the axis is remapped as (x, -z, y) before the
                            // dominant component is chosen, so that the axis letter matches the
                            // other convention.
                            var zv = zUp ? new[] { ora[0], -ora[2], ora[1] } : ora;
                            int ai = 0;
                            for (var k = 1; k < 3; k++) if (Math.Abs(zv[k]) > Math.Abs(zv[ai])) ai = k;
                            // Each end is tried in turn as the follower. The axis must be aligned
                            // with a single axis, both ancestor chains must be plain translational
                            // ones, and every slider-chain axis must be perpendicular to the joint
                            // axis.
                            if (slider == null || holder == null || Math.Abs(zv[ai]) < 0.999 || slider.Any(v => Math.Abs(dot(v, ora)) > 0.001)) continue;
                            hang(p, follower);
                            role[p] = "cross"; mech.Add(p);
                            var f = NewComp("Follow", p.Key); f.Props.Put("Object", p.Key); f.Props.Put("Target", wall.Key); f.Props.Put("Axes", "XYZ".Substring(ai, 1));
                            progress = true; break;
                        }
                    }
                    // Cheaper exact matches are retried first, and only when they all stall is a
                    // new lever or weld added to unblock further passes.
                    if (progress) continue;
                    Rec best = null; Tuple<Rec, string, double[], double[]> bestTo = null;
                    foreach (var p in coupled)
                    {
                        if (role.ContainsKey(p)) continue;
                        var to2 = conns[p].FirstOrDefault(q => q.Item2 == "hinge" && known(q.Item1));
                        if (to2 == null) continue;
                        // The part with the most connections wins, and ties go to the earliest in
                        // coupled because the comparison is strict.
                        if (best == null || conns[p].Count > conns[best].Count) { best = p; bestTo = to2; }
                    }
                    if (best != null)
                    {
                        var pv = PinAt(bestTo.Item1, "Pivot_" + best.Key, bestTo.Item3, bestTo.Item4);
                        var lv = NewComp("Lever", best.Key);
                        lv.Props.Put("Object", best.Key); lv.Props.Put("Pivot", pv);
                        lcomp[best] = Tuple.Create(lv, pv); lup[best] = bestTo.Item1;
                        role[best] = "lever"; pvt[best] = bestTo.Item4; mech.Add(best); hang(best, bestTo.Item1);
                        // The new lever is now an anchor, so the passes run again before any other
                        // lever is picked.
                        continue;
                    }
                    // This fallback welds the first unassigned part that has a hinge, ball or weld
                    // to an anchor. It runs only when no part has a hinge to an anchored part.
                    Rec slv = null, log = null;
                    foreach (var p in coupled)
                    {
                        if (role.ContainsKey(p)) continue;
                        var to2 = conns[p].FirstOrDefault(x => (x.Item2 == "hinge" || x.Item2 == "ball" || x.Item2 == "weld") && known(x.Item1));
                        if (to2 != null) { slv = p; log = to2.Item1; break; }
                    }
                    if (slv == null) break;
                    weld(slv, log);
                }
                // Collects the node of every pin that a link or cylinder uses, so that levers
                // feeding such a body can be told apart.
                var usedByBody = new HashSet<string>();
                foreach (var c in Comps)
                {
                    if (c.Type != "Link" && c.Type != "Cylinder") continue;
                    foreach (var pn in new[] { "A", "B", "Base", "End" })
                        if (c.Props.Has(pn))
                        {
                            var nm = c.Props.Get(pn) as string;
                            foreach (var pd in pinList) if (pd.Name == nm) usedByBody.Add(pd.Node);
                        }
                }
                foreach (var p in coupled)
                {
                    string rl;
                    // A lever whose key is not among those pin nodes loses its Lever component and
                    // pivot pin and is counted as a weld. Its parent edit stays, and the entries
                    // in lup and pvt remain.
                    if (!role.TryGetValue(p, out rl) || rl != "lever" || usedByBody.Contains(p.Key)) continue;
                    var z = lcomp[p];
                    Comps.Remove(z.Item1);
                    pinList.RemoveAll(q => q.Name == z.Item2);
                    role[p] = "weld";
                }
                foreach (var hg in hinges)
                {
                    // Each hinge is checked in both directions, with the lever under ItemA read as
                    // is and the lever under ItemB negated, and pins are added only for a lever
                    // whose recorded parent is the hinge's other part.
                    foreach (var dir in new[] { Tuple.Create(hg.Item4, hg.Item3, ""), Tuple.Create(hg.Item3, hg.Item4, "-") })
                    {
                        string rl; Rec up;
                        if (!string.IsNullOrEmpty(hg.Item1) && hg.Item2 != null && role.TryGetValue(dir.Item1, out rl) && rl == "lever" && lup.TryGetValue(dir.Item1, out up) && up == dir.Item2)
                        {
                            var lc = lcomp[dir.Item1].Item1;
                            var prp = hg.Item1 + "_Position";
                            // Existing pins with the same name on the owner are left untouched.
                            // Otherwise the lever's Angle and Speed are read through the same
                            // scaling expression, with the sign prefix applied.
                            if (!hg.Item2.Pins.ContainsKey(prp)) { var p = NewPin(hg.Item2, prp); p.Read = new Read { C = lc, Pin = "Angle", Conv = "(" + dir.Item3 + "a / 57.2957795130823)" }; p.T = "num"; }
                            var prv = hg.Item1 + "_Velocity";
                            if (!hg.Item2.Pins.ContainsKey(prv)) { var p = NewPin(hg.Item2, prv); p.Read = new Read { C = lc, Pin = "Speed", Conv = "(" + dir.Item3 + "a / 57.2957795130823)" }; p.T = "num"; }
                        }
                    }
                }
                // Parts that are coupled but still have no role and are not held are reported as
                // left free.
                var stuck = coupled.Where(r => !role.ContainsKey(r) && !held.Contains(r)).ToList();
                // At most eight names are listed, each made of the last two segments of the
                // record's Full path, with "..." added when more remain.
                if (stuck.Count > 0) Notes.Add(stuck.Count + " part(s) joined only by slides or to other free parts are left free bodies: " + string.Join(", ", stuck.Take(8).Select(r => string.Join("/", r.Full.Skip(Math.Max(0, r.Full.Count - 2))))) + (stuck.Count > 8 ? " ..." : ""));
                Notes.AddRange(dropped);
                // Levers and links are always written, even as zero, while cylinders and welds are
                // written only when present; force slides and followers are not counted.
                Stats["levers"] = role.Values.Count(v => v == "lever");
                Stats["links"] = role.Values.Count(v => v == "link");
                var cyln = role.Values.Count(v => v == "cyl");
                if (cyln > 0) Stats["cylinders"] = cyln / 2;
                var wld = role.Values.Count(v => v == "weld");
                if (wld > 0) Stats["welds"] = wld;
            }
        }
    }
}
