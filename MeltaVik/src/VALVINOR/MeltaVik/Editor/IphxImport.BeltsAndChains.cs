/*
 * Converts imported simulation records into editor parts for belts, chains, carts and rails.
 * FlushSeams gives belt boxes whose tops line up and whose footprints touch a "box" collision
 * shape. ChainObjects collects each chain's objects and its curve, and ChainComponents then turns
 * every chain into a joint, a rail and one MoveAlongCurve component per object. TrackCars groups
 * cars under a shared carrier, and Rails builds either one rail per curve piece or joined tracks.
 * NearestRail searches the rails list, so it only finds rails added before it is called.
 */
using System;
using System.IO;
using System.Linq;

namespace VALVINOR.MeltaVik.Editor {
    public static partial class IphxImport {
        internal partial class Behaviour {
            private void FlushSeams() {
                // flat holds the two axes other than the up axis; for up axis 2 it is {0, 1}.
                var ax = upAxis; var flat = new[] { 0, 1, 2 }.Where(k => k != ax).ToArray();
                var bx = new System.Collections.Generic.List<Tuple<PhysicsEntry, double[], double[]>>();
                foreach (var f in physics) {
                    string body; double[][] box;
                    // Only plain hull belts are considered, those with no BeltCenter, a serial and
                    // an axis-aligned box body.
                    if (!f.Belt || f.BeltCenter != null || f.Coll != "hull" || f.R.Serial == null) continue;
                    if (!cbody.TryGetValue(f.R.Serial, out body) || body != "AABB-Box") continue;
                    if (!gbox.TryGetValue(f.R.Serial, out box)) continue;
                    var bm = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                    var bq = new[] { double.MinValue, double.MinValue, double.MinValue };
                    // Each of the eight box corners is moved into world space, and the world-space
                    // bounds are taken over all of them, so a rotated box still gets bounds that
                    // contain it.
                    for (var s = 0; s < 2; s++) for (var t = 0; t < 2; t++) for (var u = 0; u < 2; u++) {
                        var w = Point(f.R.World, new[] { box[s][0], box[t][1], box[u][2] });
                        for (var v = 0; v < 3; v++) { bm[v] = Math.Min(bm[v], w[v]); bq[v] = Math.Max(bq[v], w[v]); }
                    }
                    bx.Add(Tuple.Create(f, bm, bq));
                }
                var hits = new System.Collections.Generic.HashSet<PhysicsEntry>();
                // Every pair is tested once. A box can be marked by several pairs, and the HashSet
                // keeps each one only once.
                for (var p = 0; p < bx.Count; p++) for (var q = p + 1; q < bx.Count; q++) {
                    var ex = bx[p]; var fx = bx[q];
                    // Tops must agree on the up axis to within 0.0005.
                    if (Math.Abs(ex.Item3[ax] - fx.Item3[ax]) > 0.0005) continue;
                    // The footprints count as touching when, on both flat axes, the overlap is
                    // more than -0.002. Spans 0..1 and 1.001..2 give 1 - 1.001 = -0.001, so a gap
                    // of up to 0.002 still counts.
                    if (flat.All(k => Math.Min(ex.Item3[k], fx.Item3[k]) - Math.Max(ex.Item2[k], fx.Item2[k]) > -0.002)) {
                        hits.Add(ex.Item1);
                        hits.Add(fx.Item1);
                    }
                }
                // Types are changed only after all pairs are tested, so a change cannot affect the
                // pairs still to be checked.
                foreach (var f in hits) f.Coll = "box";
            }

            private void ChainObjects() {
                // The lambdas start as null so that each one can call itself on child records.
                Func<Rec, bool> draws = null, acts = null;
                // A record is visible content if it is not hidden and either has a serial with no
                // Own, or has such a descendant.
                draws = (Rec x) => !x.Hidden && (x.Serial != null && x.Own == null || x.Kids.Any(k => draws(k)));
                acts = (Rec x) => Kids(x.Item, "PhysicsCollision").Any() || x.Kids.Any(k => acts(k));
                foreach (var r in recs) foreach (var m in Kids(r.Item, "MotionControl")) {
                    if (A(m, "Type") != "ChainObject") continue;
                    var cd = m.Element("ChainData");
                    var objs = new System.Collections.Generic.List<ChainObj>();
                    foreach (var o in (cd != null ? Kids(cd, "Object") : Enumerable.Empty<System.Xml.Linq.XElement>())) {
                        var rr = Resolve(r, A(o, "Path") ?? "");
                        // Objects that resolve to nothing, or that neither draw nor have collision
                        // anywhere below them, are dropped.
                        if (rr == null || !(draws(rr) || acts(rr))) continue;
                        objs.Add(new ChainObj { R = rr, At = F(A(o, "Offset"), 0), NoRot = A(o, "NoRotation") == "1" });
                    }
                    if (objs.Count == 0) continue;
                    Rec owner; System.Xml.Linq.XElement cv;
                    // Segments placed directly under ChainData make the chain its own curve owner.
                    // Otherwise the curve is looked up by CurveName in the CurveMaps of the record
                    // at CurvePath, which defaults to the chain itself.
                    if (cd != null && Kids(cd, "Segment").Any()) { owner = r; cv = cd; }
                    else {
                        owner = Resolve(r, string.IsNullOrEmpty(A(m, "CurvePath")) ? "." : A(m, "CurvePath"));
                        cv = owner == null ? null : Kids(owner.Item, "CurveMap").SelectMany(cm => Kids(cm, "Curve"))
                            .FirstOrDefault(c => A(c, "Name") == A(m, "CurveName"));
                    }
                    if (cv == null || !Kids(cv, "Segment").Any()) {
                        Notes.Add(r.Path + ": a chain without its line (curve " + (string.IsNullOrEmpty(A(m, "CurveName")) ? "-" : A(m, "CurveName")) + ") is left out");
                        continue;
                    }
                    chains.Add(new ChainDef { Rec = r, Mc = m, CvRec = owner, Cv = cv, Objs = objs });
                    foreach (var o in objs) {
                        chained.Add(o.R);
                        // chained holds only the object records, while chainParts holds every
                        // record in each object's subtree.
                        foreach (var u in Sub(o.R)) chainParts.Add(u);
                    }
                }
            }

            private void ChainComponents() {
                foreach (var c in chains) {
                    var r = c.Rec; var owner = c.CvRec; var m = c.Mc; var p = r.Path;
                    // Curve points are placed in world space using the owner's start transform.
                    var pts = WalkCurve(c.Cv, Notes, p, ARC_FINE).Select(q => Point(owner.World, q)).ToList();
                    // A path of more than three points whose ends lie within 0.01 is treated as a
                    // loop, and the repeated end point is removed.
                    var closed = pts.Count > 3 && Dist(pts[0], pts[pts.Count - 1]) <= 0.01;
                    if (closed) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count < 2) { Notes.Add(p + ": a chain whose line has no length is left out"); continue; }
                    // The curve is sampled once, so a moving owner only produces a note.
                    if (Moved(owner) || owner.Axis != null)
                        Notes.Add(p + ": the chain's line stays where it is at the start");
                    var az = m.Element("AxisData"); var dr = m.Element("Drive");
                    Func<string, double, double> g = (k, dflt) => az != null ? F(A(az, k), dflt) : dflt;
                    // A zero scale is replaced by 1.
                    var scale = g("Scale", 1); if (scale == 0) scale = 1;
                    var off = g("Offset", 0);
                    // The reset value is scaled only when UseResetValue is "1". With ResetValue 2
                    // and Scale 0.5, rz is 1.
                    var rz = az != null && A(az, "UseResetValue") == "1" ? g("ResetValue", 0) * scale : 0;
                    var ai = new AxisInfo { Kind = 'v', I = 0, Scale = scale, Off = off, Limited = false, Dl = 0, Dh = 0, D = off,
                        Drive = dr != null ? (A(dr, "Type", "") ?? "") : "" };
                    if (dr != null) foreach (var pa in dr.Descendants("Param")) ai.Params[A(pa, "Name") ?? ""] = A(pa, "Value");
                    var j = Joint(r, ai, "Chain", null);
                    // The chain's actual pin is renamed to ChainDrvActual. A new ChainPos pin
                    // takes over its read source, and the old pin now writes the joint's Value.
                    var act = r.Pins["ChainActual"];
                    r.Pins.Remove("ChainActual");
                    r.Pins["ChainDrvActual"] = act;
                    var pos = NewPin(r, "ChainPos");
                    pos.Read = act.Read; pos.T = "num";
                    act.WriteC = j; act.WriteK = "Value"; act.Set = true;
                    var spd = r.Pins["ChainSpeed"];
                    spd.WriteC = j; spd.WriteK = "SpeedLimit";
                    string name = j.Name; groups.Add(name); j.Group = name;
                    var cname = name; int seq = 2;
                    // The rail name must be unique among rails already added. A taken name "J"
                    // becomes "J_2", then "J_3".
                    while (rails.Any(q => q.Name == cname)) { cname = name + "_" + seq; seq++; }
                    rails.Add(new Rail { Name = cname, Closed = closed, Points = pts });
                    foreach (var o in c.Objs) {
                        var cm = NewComp("MoveAlongCurve", o.R.Key);
                        cm.Props.Put("Object", o.R.Key); cm.Props.Put("Curve", cname);
                        // ZeroAt is (object offset + reset + axis offset) times 1000. With At 0.5,
                        // rz 0 and off 0.1 this gives 600.
                        cm.Props.Put("Zero", "distance"); cm.Props.Put("ZeroAt", (o.At + rz + off) * 1000);
                        cm.Props.Put("UseVelocity", false); cm.Props.Put("KeepOffset", true);
                        if (o.NoRot) cm.Props.Put("KeepOrientation", true);
                        // Every object follows the joint's Actual, so all objects on the chain
                        // move together.
                        cm.Inputs.Put("Position", "@" + j.Name + ".Actual");
                        cm.Group = name;
                    }
                    Stats["chains"] = (Stats.TryGetValue("chains", out int z) ? z : 0) + 1;
                }
            }

            private void TrackCars() {
                var cnt = new System.Collections.Generic.Dictionary<Rec, int>();
                Func<Rec, int> count = null;
                // cnt maps every record to the number of cars in its subtree, including itself.
                count = r => { var n = IsCar(r) ? 1 : 0; foreach (var k in r.Kids) n += count(k); cnt[r] = n; return n; };
                foreach (var r in recs) if (r.Parent == null) count(r);
                // Returns true when g has a 6 DOF Joint to a part outside the given set whose axes
                // 3, 4 and 5 are all "Locked Axis". Joints with both ends inside the set are
                // ignored.
                Func<Rec, System.Collections.Generic.List<Rec>, bool> ispins = (g, inside) => {
                    var nm = new System.Collections.Generic.HashSet<string>(inside.Select(x => A(x.Item, "Serial") ?? ""));
                    var gs = A(g.Item, "Serial");
                    foreach (var cm in root.Descendants("SubModel")) {
                        if (A(cm, "Class") != "Constraints") continue;
                        foreach (var u in Kids(cm, "Item")) {
                            var ca = A(u, "ItemA"); var cb2 = A(u, "ItemB");
                            if (A(u, "Type") != "6 DOF Joint" || gs == null) continue;
                            if (ca != gs && cb2 != gs) continue;
                            if (nm.Contains(ca ?? "") && nm.Contains(cb2 ?? "")) continue;
                            var lk = new System.Collections.Generic.HashSet<int>();
                            foreach (var ax in Kids(u, "Axis"))
                                if (A(ax, "Use") == "Locked Axis") { int i; if (int.TryParse(A(ax, "I") ?? "-1", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i)) lk.Add(i); }
                            if (lk.Contains(3) && lk.Contains(4) && lk.Contains(5)) return true;
                        }
                    }
                    return false;
                };
                var dealt = new System.Collections.Generic.HashSet<Rec>();
                foreach (var z in recs.Where(IsCar)) {
                    if (dealt.Contains(z)) continue;
                    // The carrier climbs upward while the parent's subtree holds at most two cars.
                    // If a car sits in a cart whose parent holds two cars, and the grandparent
                    // holds three, the climb stops at the parent.
                    Rec pa = z; while (pa.Parent != null && cnt[pa.Parent] <= 2) pa = pa.Parent;
                    var all = Sub(pa).Where(IsCar).ToList();
                    // Every car under the carrier is marked as handled, so the group is built only
                    // once.
                    foreach (var c0 in all) dealt.Add(c0);
                    // A carrier counts as hung only if it has exactly one car, is not that car
                    // itself, is Dynamic, and is pinned outside its subtree.
                    var body = all.Count == 1 && !ReferenceEquals(pa, all[0]) &&
                        pa.Body == "Dynamic" && ispins(pa, Sub(pa).ToList());
                    // Every record under the carrier, not only the cars, is mapped to it. Dynamic
                    // records are also added to held.
                    foreach (var c0 in Sub(pa)) {
                        carrierOf[c0] = pa;
                        if (c0.Body == "Dynamic") held.Add(c0);
                        if (body) hung.Add(c0);
                    }
                    carriers.Add(new System.Collections.Generic.KeyValuePair<Rec, System.Collections.Generic.List<Rec>>(pa, all));
                }
            }

            private void Rails() {
                var all = new System.Collections.Generic.List<System.Collections.Generic.List<double[]>>();
                foreach (var r in recs) foreach (var cm in Kids(r.Item, "CurveMap")) foreach (var c in Kids(cm, "Curve")) {
                    if (A(c, "Rail") != "1" || !Kids(c, "Segment").Any()) continue;
                    // Rail curves are walked with a fineness of 0. The local points are kept for
                    // rails that are attached to moving records.
                    var loc = WalkCurve(c, Notes, r.Path, 0);
                    var pts = loc.Select(q => Point(r.World, q)).ToList();
                    if (pts.Count < 2) continue;
                    all.Add(pts);
                    railPieces.Add(new RailPiece { Rec = r, Name = A(c, "Name") ?? "", Drive = A(c, "RailDrive") == "1", Pts = pts, Loc = loc });
                }
                // A piece counts as moving if it has an axis, is moved, or is touched by
                // TrafoDrive.
                bool mv2(Rec r2) => r2.Axis != null || Moved(r2) || (touchedBy.TryGetValue(r2, out var st) && st.Contains("TrafoDrive"));
                var ends = railPieces.Select(pp => pp.Pts[0]).Concat(railPieces.Select(pp => pp.Pts[pp.Pts.Count - 1])).ToList();
                // A network is used when some piece moves, when some end point has at least three
                // ends within 0.01 (its own end counts as one of them), or when a script refers to
                // the car hint names.
                network = all.Count > 0 && (railPieces.Any(rp => mv2(rp.Rec)) || ends.Any(pe => ends.Count(q => Dist(pe, q) <= 0.01) >= 3)
                    || scripts.Any(sc => System.Text.RegularExpressions.Regex.IsMatch(sc.Text ?? "", "\\?Car(DiverterHint|ActualName)\"")));
                if (network) {
                    var gn = new System.Collections.Generic.HashSet<string>();
                    foreach (var rp in railPieces) {
                        var r2 = rp.Rec; var mv = mv2(r2);
                        var pr = "Rail:" + r2.Key + ":" + (rp.Name.Length > 0 ? rp.Name : "rail");
                        var nm = pr; int sq = 2;
                        // Names are unique within this pass only. A repeat of "Rail:k:rail"
                        // becomes "Rail:k:rail_2".
                        while (gn.Contains(nm)) { nm = pr + "_" + sq; sq++; }
                        gn.Add(nm);
                        var closed = rp.Pts.Count > 3 && Dist(rp.Pts[0], rp.Pts[rp.Pts.Count - 1]) <= 0.01;
                        // A moving piece keeps local points and is attached to its record. WPts
                        // always holds the world points.
                        var path = mv ? rp.Loc : rp.Pts;
                        rails.Add(new Rail { Name = nm, Closed = closed, Points = closed ? path.Take(path.Count - 1).ToList() : path, Attach = mv ? rp.Rec.Key : "", WPts = rp.Pts });
                        rp.Track = nm; rp.Dir = 1;
                    }
                    Stats["rails"] = rails.Count; return;
                }
                // Chain joins the pieces whose ends lie within 0.01. Each result pairs the points
                // with a closed flag, and the resulting rails are named Rail, Rail_2, Rail_3 and
                // so on.
                var joined = Chain(all, 0.01);
                for (var i = 0; i < joined.Count; i++) rails.Add(new Rail { Name = i == 0 ? "Rail" : "Rail_" + (i + 1), Closed = joined[i].Value, Points = joined[i].Key });
                foreach (var rp in railPieces) {
                    // Only each piece's first segment is used to find the track it lies on.
                    var s = rp.Pts[0]; var e = rp.Pts[1];
                    var best = double.MaxValue; string bn = null; int bd = 0;
                    foreach (var c in rails) {
                        var wp = new System.Collections.Generic.List<double[]>(c.Points); if (c.Closed) wp.Add(c.Points[0]);
                        for (var i = 0; i + 1 < wp.Count; i++) {
                            // d1 scores the same direction and d2 the reversed direction, each as
                            // the sum of the two end distances. The lowest score wins, and it sets
                            // Dir to +1 or -1.
                            var d1 = Dist(wp[i], s) + Dist(wp[i + 1], e);
                            var d2 = Dist(wp[i], e) + Dist(wp[i + 1], s);
                            if (d1 < best) { best = d1; bn = c.Name; bd = 1; }
                            if (d2 < best) { best = d2; bn = c.Name; bd = -1; }
                        }
                    }
                    // A piece gets a track only if its best score is within HOLD_GAP.
                    if (bn != null && best <= HOLD_GAP) { rp.Track = bn; rp.Dir = bd; }
                }
                if (all.Count > 0) Stats["rails"] = rails.Count;
            }

            private string NearestRail(Rec r) {
                // The record's position is read from elements 12 to 14 of its world matrix.
                var pt = new[] { r.World[12], r.World[13], r.World[14] };
                string bn = null;
                // The starting limit of 1.0 means only rails closer than 1 can be returned.
                // Otherwise the result is null.
                var bd = 1.0;
                System.Func<double[], double[], double[], double> seg = (pp, a, c) => {
                    var eab = new[] { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
                    var l2 = eab[0] * eab[0] + eab[1] * eab[1] + eab[2] * eab[2];
                    // The point is projected onto the segment and t is clamped to 0..1; a
                    // zero-length segment uses its start point. For a=(0,0,0), c=(2,0,0) and
                    // p=(3,1,0), t=6/4 clamps to 1, so the distance is √2.
                    var t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((pp[0] - a[0]) * eab[0] + (pp[1] - a[1]) * eab[1] + (pp[2] - a[2]) * eab[2]) / l2));
                    return Dist(pp, new[] { a[0] + eab[0] * t, a[1] + eab[1] * t, a[2] + eab[2] * t });
                };
                foreach (var c in rails) {
                    // World points are used when a rail has them, so attached rails are measured
                    // in world space. Otherwise a closed rail gets its closing segment added.
                    var wp = c.WPts != null ? c.WPts : new System.Collections.Generic.List<double[]>(c.Points);
                    if (c.WPts == null && c.Closed) wp.Add(c.Points[0]);
                    var best = double.MaxValue;
                    for (var i = 0; i + 1 < wp.Count; i++) best = Math.Min(best, seg(pt, wp[i], wp[i + 1]));
                    if (best < bd) { bn = c.Name; bd = best; }
                }
                return bn;
            }
        }
    }
}
