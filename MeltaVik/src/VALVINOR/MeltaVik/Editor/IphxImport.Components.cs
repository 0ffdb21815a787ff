/*
 * Turns the model's records into editor components and wires each signal name as a pin that writes
 * into a component input or reads one of its outputs. The per-record builders (sensors, pose,
 * navigator, extruder, scanner) each add one component keyed by the record, while TrackComponents,
 * NoCollide and CollisionFlags work over the whole model at once. They share the records, the
 * touchedBy signal sets, the gbox geometry boxes and the Notes list, which collects what could not
 * be carried over. CollisionFlags leaves alone any record that already has a Collision pin, so
 * call order decides which component feeds that signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        internal partial class Behaviour
        {
            private void TrackComponents()
            {
                // trackRails groups driven rail pieces by track title, and trackDrive holds the
                // first car on each title, which becomes the one velocity source for it.
                var trackRails = new Dictionary<string, List<RailPiece>>();
                var trackDrive = new Dictionary<string, Comp>();
                foreach (RailPiece rp in railPieces)
                {
                    HashSet<string> t;
                    // A rail piece counts only if it is driven, belongs to a track, and its
                    // RailSpeed signal (suffixed with the piece name) appears in touchedBy for its
                    // record.
                    if (!rp.Drive || rp.Track == null || !touchedBy.TryGetValue(rp.Rec, out t)
                        || !t.Contains("RailSpeed" + rp.Name)) continue;
                    // In network mode every rail shares the title "net", so one car drives the
                    // speed of all driven rails.
                    string title = network ? "net" : rp.Track;
                    if (!trackRails.ContainsKey(title)) trackRails[title] = new List<RailPiece>();
                    trackRails[title].Add(rp);
                }
                foreach (KeyValuePair<Rec, List<Rec>> de in carriers)
                {
                    var col0 = de.Key;
                    var cars = de.Value;
                    Func<Rec, XElement> car = r => Kids(r.Item, "Interactor").First(i => A(i, "ActionElement") == "TrackCar");
                    // The lead car is the first one whose TrackCar interactor has a non-empty
                    // Drive; otherwise it is the first car of the group.
                    Rec lead = cars.FirstOrDefault(c => !string.IsNullOrEmpty(A(car(c), "Drive"))) ?? cars[0];
                    string curve = NearestRail(lead);
                    if (curve == null) { Notes.Add(lead.Path + ": a track car without a rail near it stays where it is"); continue; }
                    XElement c0 = car(lead);
                    string title = network ? "net" : curve;
                    var p = NewComp("TrackCar", lead.Key);
                    p.Props.Put("Object", lead.Key);
                    p.Props.Put("Curve", curve);
                    // An empty DriveVel gives 1.0, so Speed becomes 1000; Accel and Decel get the
                    // same factor of 1000.
                    p.Props.Put("Speed", (string.IsNullOrEmpty(A(c0, "DriveVel")) ? 1.0 : F(A(c0, "DriveVel"), 1)) * 1000.0);
                    p.Props.Put("Accel", F(A(c0, "DriveAcc"), 0) * 1000.0);
                    p.Props.Put("Decel", F(A(c0, "DriveDec"), 0) * 1000.0);
                    if (network)
                    {
                        p.Props.Put("Rails", "Rail:");
                        Pin dh = NewPin(lead, "CarDiverterHint"); dh.WriteC = p; dh.WriteK = "Hint"; dh.T = "str";
                        Pin dn = NewPin(lead, "CarActualName"); dn.Read = new Read { C = p, Pin = "Branch" }; dn.T = "str";
                    }
                    Pin pf = NewPin(lead, "CarDrvForward"); pf.WriteC = p; pf.WriteK = "Forward"; pf.T = "bool";
                    Pin pb = NewPin(lead, "CarDrvBack"); pb.WriteC = p; pb.WriteK = "Back"; pb.T = "bool";
                    // Missing options split into a single empty entry, so the Contains checks
                    // below are simply false.
                    string[] opts = (A(c0, "ActionElementOptions") ?? "").Split(',');
                    Pin pc = NewPin(lead, "CarOpenClutch"); pc.WriteC = p; pc.WriteK = "Release"; pc.T = "bool";
                    if (opts.Contains("Clutch") && !string.IsNullOrEmpty(A(c0, "Friction")))
                        p.Props.Put("Friction", F(A(c0, "Friction"), 0));
                    // The existing rule is kept by checking touchedBy for the lead only: a driven
                    // CarOpenClutch leaves Release without a default input.
                    if (opts.Contains("ClutchDefaultOpen"))
                    {
                        // an open clutch by default, unless something drives CarOpenClutch
                        HashSet<string> t;
                        if (!(touchedBy.TryGetValue(lead, out t) && t.Contains("CarOpenClutch")))
                            p.Inputs.Put("Release", "1");
                    }
                    // A title is present only if a driven rail on it has a touched speed signal;
                    // the car then follows the rail velocity instead of its own Speed, Accel and
                    // Decel.
                    if (trackRails.ContainsKey(title))
                    {
                        p.Props.Drop("Speed"); p.Props.Drop("Accel"); p.Props.Drop("Decel");
                        p.Props.Put("UseVelocity", true);
                        if (trackDrive.ContainsKey(title))
                            p.Inputs.Put("Velocity", "@" + trackDrive[title].Name + ".Speed");
                        else
                        {
                            var rps = trackRails[title];
                            // The sign comes from the first piece only, e.g. Dir -1 gives scale
                            // -1000, so a Speed of 500 reads back on the rail signal as -0.5.
                            double scale = 1000.0 * rps[0].Dir;
                            trackDrive[title] = p;
                            p.Props.Put("Scale", scale);
                            foreach (RailPiece rp in rps)
                            {
                                // Each rail speed signal writes the car's Velocity input and reads
                                // its Speed divided by the same scale, so the round trip keeps the
                                // signal's units and sign.
                                Pin px = NewPin(rp.Rec, "RailSpeed" + rp.Name); px.WriteC = p;
                                px.WriteK = "Velocity"; px.Read = new Read { C = p, Pin = "Speed", Conv = "(a / " + G6(scale) + ")" }; px.T = "num";
                            }
                            // Pieces running against the first one still share its scale, which is
                            // why a note is left.
                            if (rps.Any(rp => rp.Dir != rps[0].Dir))
                                Notes.Add("rails: the pieces of " + curve + " run different ways - their speed goes the way " + rps[0].Rec.Path + " runs");
                        }
                    }
                    // Every other car in the group becomes a follower chained to the lead's
                    // Position rather than driven on its own.
                    var follow = cars.Where(c => c != lead).ToList();
                    foreach (Rec fol in follow)
                    {
                        var q = NewComp("TrackCar", fol.Key);
                        q.Props.Put("Object", fol.Key);
                        // A follower without a rail of its own near it uses the lead's curve.
                        q.Props.Put("Curve", NearestRail(fol) ?? curve);
                        q.Inputs.Put("Follow", "@" + p.Name + ".Position");
                        // A follower has no clutch of its own, so its CarOpenClutch signal is
                        // dropped.
                        Pin fl = NewPin(fol, "CarOpenClutch"); fl.Drop = true; fl.T = "bool";
                        if (network)
                        {
                            q.Props.Put("Rails", "Rail:");
                            Pin fh = NewPin(fol, "CarDiverterHint"); fh.WriteC = q; fh.WriteK = "Hint"; fh.T = "str";
                            Pin fn = NewPin(fol, "CarActualName"); fn.Read = new Read { C = q, Pin = "Branch" }; fn.T = "str";
                        }
                    }
                    var carry = new HashSet<Rec>();
                    // Everything Sub yields for any car already moves with that car and is
                    // excluded from the span walk below.
                    foreach (Rec dr in cars) foreach (Rec bd in Sub(dr)) carry.Add(bd);
                    // Hang is set only for a single car whose carrier is in hung; with followers,
                    // bodies span between cars instead.
                    if (follow.Count == 0 && hung.Contains(col0)) p.Props.Put("Hang", col0.Key);
                    var cs = new List<Rec> { col0 };
                    var spans = new HashSet<Rec>();
                    while (cs.Count > 0)
                    {
                        // Depth-first walk of the carrier's subtree using a stack; children are
                        // pushed before the skip test, so the kids of skipped bodies are still
                        // visited, and a parent is always handled before its own kids.
                        Rec b = cs[cs.Count - 1]; cs.RemoveAt(cs.Count - 1); cs.AddRange(b.Kids);
                        if (b.Body != "Dynamic" || carry.Contains(b)) continue;
                        if (follow.Count > 0)
                        {
                            bool parent = false;
                            // The walk climbs through parents but stops once it reaches the
                            // carrier (r is set to null there), so spans outside this carrier
                            // never count; the object cast forces a reference comparison.
                            for (Rec r = b.Parent; r != null; r = ((object)r == col0 ? null : r.Parent)) if (spans.Contains(r)) parent = true;
                            if (parent) continue;  // its parent already spans between the cars
                            var s = NewComp("Span", b.Key);
                            s.Props.Put("Object", b.Key);
                            s.Props.Put("A", lead.Key);
                            // A span always runs between the lead and the first follower, whatever
                            // the number of cars.
                            s.Props.Put("B", follow[0].Key);
                            spans.Add(b);
                        }
                        else if (!hung.Contains(b))
                            Notes.Add(b.Path + ": hangs from one track car only and stays where it is");
                    }
                }
            }

            private void NoCollide()
            {
                var beh = new Dictionary<Rec, string>();
                // beh maps each physics record to its behaviour; a later entry for the same record
                // overwrites an earlier one.
                foreach (PhysicsEntry en in physics) beh[en.R] = en.Beh;
                // owner climbs parents up to the nearest record that has a physics entry, or gives
                // null when there is none.
                Func<Rec, Rec> owner = r => { while (r != null && !beh.ContainsKey(r)) r = r.Parent; return r; };
                foreach (var cp in nocoll)
                {
                    Rec a = owner(cp.Item1), b = owner(cp.Item2);
                    // Pairs whose sides have no physics owner, or share one owner, add nothing.
                    if (a == null || b == null || a == b) continue;
                    // Each pair is tried both ways, and only a dynamic side records the other, so
                    // a dynamic/static pair lists the static key once on the dynamic body.
                    foreach (Rec[] pr in new[] { new[] { a, b }, new[] { b, a } })
                    {
                        if (beh[pr[0]] != "dynamic") continue;
                        List<string> l;
                        if (!nocollideOf.TryGetValue(pr[0], out l)) nocollideOf[pr[0]] = l = new List<string>();
                        // Keys are added once, so repeated pairs leave no duplicates.
                        if (!l.Contains(pr[1].Key)) l.Add(pr[1].Key);
                    }
                }
            }

            // a mask is read as an unsigned 32-bit value and kept as int
            private void CollisionFlags()
            {
                // Examples: "1" gives 1; "-1" masks to 4294967295, which is at least 0x80000000,
                // so 2^32 is taken off and it becomes -1; "4294967295" also gives -1.
                Func<string, int> bits = s => { long v = (long)FloatOr0(s) & 0xFFFFFFFFL; return (int)(v >= 0x80000000L ? v - 0x100000000L : v); };
                // Only non-template records with a CollisionDetection element take part.
                var obj = recs.Where(r => r.Item.Element("CollisionDetection") != null && !r.Template)
                              .Select(r => Tuple.Create(r, r.Item.Element("CollisionDetection"))).ToList();
                string[] sigs = { "Collision", "CollisionRisingEdge", "CollisionFallingEdge" };
                string[] outs = { "Collision", "RisingEdge", "FallingEdge" };
                // tr holds the records whose collision signals are touched; if there are none, no
                // flag components are made at all.
                var tr = obj.Where(x => { HashSet<string> t; return touchedBy.TryGetValue(x.Item1, out t) && sigs.Any(t.Contains); })
                            .ToList();
                if (tr.Count == 0) return;
                // A missing Mask is read as "-1", i.e. all 32 bits set, so such a record wants
                // every group.
                var wanted = tr.Select(x => bits(A(x.Item2, "Mask") ?? "-1")).ToList();
                foreach (Tuple<Rec, XElement> x in obj)
                {
                    Rec r = x.Item1;
                    // A missing Group is read as "1".
                    int my = bits(A(x.Item2, "Group") ?? "1");
                    bool owns = tr.Any(y => y.Item1 == r);
                    // A record gets a flag if it owns a touched signal or if its group overlaps
                    // any wanted mask; e.g. group 4 against masks 3 and 8 gives 0 both times and
                    // is skipped.
                    if (!owns && !wanted.Any(m => (my & m) != 0)) continue;
                    var f = NewComp("CollisionFlag", "CF_" + r.Key);
                    f.Props.Put("Object", r.Key);
                    f.Props.Put("Index", my);
                    f.Props.Put("Mask", bits(A(x.Item2, "Mask") ?? "-1"));
                    // A record that already has a Collision pin, such as the one CollisionSensor
                    // makes, keeps it, and none of the three pins is created.
                    if (owns && !r.Pins.ContainsKey("Collision"))
                        for (int k = 0; k < 3; k++)
                        {
                            Pin pn = NewPin(r, sigs[k]);
                            pn.Read = new Read { C = f, Pin = outs[k] }; pn.T = "bool";
                        }
                }
            }

            // ---- components -------------------------------------------------

            /// <summary>A collision sensor: a box over the part it sensed, reporting what
            /// struck it - the car carrying the part is ignored.</summary>
            private void CollisionSensor(Rec r)
            {
                double[][] g;
                // Unlike the other sensors, a missing geometry box ends here without a note.
                if (r.Serial == null || !gbox.TryGetValue(r.Serial, out g)) return;
                var lo = g[0]; var hi = g[1];
                // The center is the midpoint of the box corners, placed in world space through the
                // record's World transform.
                var c = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
                var v = NewComp("VolumeSensor", r.Key);
                v.Props.Put("Center", Point(r.World, c));
                // Each extent is scaled by 1000 and held at a minimum of 1, so a flat side of
                // 0.0005 becomes 1 rather than 0.5 or zero.
                v.Props.Put("Size", Enumerable.Range(0, 3).Select(k => Math.Max(1.0, (hi[k] - lo[k]) * 1000)).ToArray());
                v.Props.Put("Attach", r.Key);
                v.Props.Put("Detects", "moving");
                Rec o;
                // The carrier found in carrierOf is ignored, so the car holding the part never
                // triggers it.
                if (carrierOf.TryGetValue(r, out o)) v.Props.Put("Ignore", o.Key);
                Pin p = NewPin(r, "Collision"); p.Read = new Read { C = v, Pin = "SensorOut" }; p.T = "bool";
            }

            /// <summary>A light barrier: a volume sensor over its geometry.</summary>
            private void Barrier(Rec r)
            {
                double[][] g;
                if (r.Serial == null || !gbox.TryGetValue(r.Serial, out g)) { Notes.Add(r.Path + ": a light barrier without geometry is left out"); return; }
                var lo = g[0]; var hi = g[1];
                var c = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
                // Same box rule as the collision sensor: extents times 1000, each at least 1.
                var size = Enumerable.Range(0, 3).Select(k => Math.Max(1.0, (hi[k] - lo[k]) * 1000)).ToArray();
                var v = NewComp("VolumeSensor", r.Key);
                v.Props.Put("Center", Point(r.World, c));
                v.Props.Put("Size", size);
                v.Props.Put("Attach", r.Key);
                Pin p = NewPin(r, "IR"); p.Read = new Read { C = v, Pin = "SensorOut" }; p.T = "bool";
            }

            /// <summary>A component that finds a part: a box on the part, with its
            /// location on request.</summary>
            private void Tracker(Rec r, bool locate)
            {
                double[][] g;
                if (r.Serial == null || !gbox.TryGetValue(r.Serial, out g)) { Notes.Add(r.Path + ": a tracking sensor without geometry is left out"); return; }
                var lo = g[0]; var hi = g[1];
                var c = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
                var v = NewComp("VolumeSensor", r.Key);
                v.Props.Put("Center", Point(r.World, c));
                v.Props.Put("Size", Enumerable.Range(0, 3).Select(k => Math.Max(1.0, (hi[k] - lo[k]) * 1000)).ToArray());
                v.Props.Put("Attach", r.Key);
                if (locate) v.Props.Put("Locate", true);
                Pin p = NewPin(r, "IsTracking"); p.Read = new Read { C = v, Pin = "SensorOut" }; p.T = "bool";
                if (!locate) return;
                // When the part's own X axis points negative in world space, s becomes "-", which
                // flips the X reading and mirrors the angle below.
                string s = OwnDir(r.World, new[] { 1.0, 0, 0 })[0] < 0 ? "-" : "";
                Pin rg = NewPin(r, "Recognition"); rg.T = "num";
                // Recognition is a three-part vector: X and Y offsets divided by 1000 plus the box
                // center, and the angle scaled by ARC_FINE, or π minus that when flipped.
                rg.Vec = new[] {
                    new Read { C = v, Pin = "PartX", Conv = "(" + s + "a / 1000 + " + G6(c[0]) + ")" },
                    new Read { C = v, Pin = "PartY", Conv = "(a / 1000 + " + G6(c[1]) + ")" },
                    new Read { C = v, Pin = "PartAngle", Conv = s == "" ? "(a * " + G6(ARC_FINE) + ")"
                                                       : "(" + G6(Math.PI) + " - a * " + G6(ARC_FINE) + ")" } };
                Pin id = NewPin(r, "SourceID"); id.Read = new Read { C = v, Pin = "SourceNo" }; id.T = "num";
            }

            /// <summary>A pose: what drives the object (TrafoDrive) and/or what is read
            /// of it (TrafoSensor).</summary>
            private void Pose(Rec r, HashSet<string> t)
            {
                // The object is driven only if TrafoDrive is touched; otherwise the Pose is set
                // not to drive and only the sensor pin below is made.
                bool drv = t.Contains("TrafoDrive");
                var p = NewComp("Pose", r.Key);
                p.Props.Put("Object", r.Key);
                if (!drv) p.Props.Put("Drive", false);
                if (drv)
                {
                    // M is read as a 4x4 matrix with the translation at M[12..14]; yaw, pitch and
                    // roll are extracted from its rotation part.
                    double[] M = r.Loc;
                    // The clamp keeps Asin inside [-1, 1], since rounding can push -M[2] just past
                    // it and Asin would then give NaN.
                    double pitch = Math.Asin(Math.Max(-1, Math.Min(1, -M[2])));
                    double yaw, roll;
                    if (Math.Abs(Math.Cos(pitch)) > 1e-9) { yaw = Math.Atan2(M[1], M[0]); roll = Math.Atan2(M[6], M[10]); }
                    else { yaw = Math.Atan2(-M[4], M[5]); roll = 0; }
                    Pin pd = NewPin(r, "TrafoDrive"); pd.T = "num";
                    // The drive pin writes X, Y, Z scaled by 1000 and A, B, C converted from
                    // radians to degrees (57.29... is 180/π).
                    pd.PoseW = "XYZABC".Select(k => new Read { C = p, Pin = k.ToString(),
                            Conv = "XYZ".IndexOf(k) >= 0 ? "(a * 1000)" : "(a * 57.2957795130823)" }).ToArray();
                    // The initial pose takes the raw translation and the radian angles from the
                    // current local matrix, in the order yaw, pitch, roll.
                    pd.PoseInit = new[] { M[12], M[13], M[14], yaw, pitch, roll };
                }
                Pin ps = NewPin(r, "TrafoSensor"); ps.T = "num";
                // The sensor reads the World outputs back with the inverse conversions: divided by
                // 1000 and degrees to radians (0.01745... is π/180).
                ps.PoseR = "XYZABC".Select(k => new Read { C = p, Pin = "World" + k,
                        Conv = "XYZ".IndexOf(k) >= 0 ? "(a / 1000)" : "(a * 0.0174532925199433)" }).ToArray();
            }

            /// <summary>A navigator: a component that steers its model: the command
            /// signals in, the actuals out.</summary>
            private void Navigation(Rec r)
            {
                var nav = NewComp("Navigator", r.Key);
                // Each row gives the signal, the navigator input and the write conversion: lengths
                // and speeds times 1000, angles radians to degrees.
                foreach (string[] io in new[] {
                    new[] { "Start_X", "StartX", "(a * 1000)" }, new[] { "Start_Y", "StartY", "(a * 1000)" },
                    new[] { "Start_A", "StartA", "(a * 57.2957795130823)" },
                    new[] { "Target_X", "TargetX", "(a * 1000)" }, new[] { "Target_Y", "TargetY", "(a * 1000)" },
                    new[] { "Target_A", "TargetA", "(a * 57.2957795130823)" },
                    new[] { "Target_Speed", "Speed", "(a * 1000)" }, new[] { "Target_Radius", "Radius", "(a * 1000)" },
                    new[] { "RetractDistance", "Retract", "(a * 1000)" } })
                { Pin cp = NewPin(r, io[0]); cp.WriteC = nav; cp.WriteK = io[1]; cp.WConv = io[2]; cp.T = "num"; }
                Pin tg = NewPin(r, "Trigger"); tg.WriteC = nav; tg.WriteK = "Trigger"; tg.T = "bool";
                Pin ab = NewPin(r, "AbortMotion"); ab.WriteC = nav; ab.WriteK = "Abort"; ab.T = "bool";
                // These two signals have no counterpart on the navigator and are dropped.
                foreach (string a in new[] { "RetractFlags", "Target_Hint" })
                { Pin pn = NewPin(r, a); pn.Drop = true; pn.T = "num"; }
                // Actual values are read back with the inverse conversions; steering, state and
                // finished pass through with no conversion.
                foreach (string[] io in new[] {
                    new[] { "Actual_X", "X", "(a / 1000)" }, new[] { "Actual_Y", "Y", "(a / 1000)" },
                    new[] { "Actual_A", "A", "(a * 0.0174532925199433)" }, new[] { "Actual_Speed", "ActSpeed", "(a / 1000)" },
                    new[] { "Actual_PathLength", "PathLength", "(a / 1000)" }, new[] { "Actual_PathPos", "PathPos", "(a / 1000)" },
                    new[] { "Actual_SteeringAngle", "Steering", null },
                    new[] { "State", "State", null }, new[] { "Finished", "Finished", null } })
                { Pin cp = NewPin(r, io[0]); cp.Read = new Read { C = nav, Pin = io[1], Conv = io[2] }; cp.T = "num"; }
            }

            /// <summary>An extruder: a strand of the sketch's cross-section, pushed out
            /// along its main direction at a speed and cut on request.</summary>
            private void Extruder(Rec r, XElement pc)
            {
                var d = new[] { F(A(pc, "DX"), 0), F(A(pc, "DY"), 0), F(A(pc, "DZ"), 0) };
                // The axis is the largest component of D; ties keep the lower index, so D = (0,
                // -2, 1) gives "-Y" and an all-zero D gives "+X".
                int ax = 0; for (int i = 1; i < 3; i++) if (Math.Abs(d[i]) > Math.Abs(d[ax])) ax = i;
                string sign = d[ax] < 0 ? "-" : "+", axis = "XYZ"[ax].ToString();
                var sk = pc.Element("Sketch");
                // Without a sketch the size list starts empty.
                var size = sk != null ? Kids(sk, "Parameter").Select(q => F(A(q, "Value"), 0)).ToList() : new List<double>();
                if (sk != null && A(sk, "Type") != "Rectangle") Notes.Add(r.Path + ": a strand of profile " + A(sk, "Type") + " is made a box");
                // Two fallbacks are appended so size[0] and size[1] always exist: with no
                // parameters Height is 100 and Width is 50, and with one parameter p Height is
                // p×1000 and Width is 100.
                size.AddRange(new[] { 0.1, 0.05 });
                double speed = F(A(pc, "Speed"), 0) * 1000;
                var p = NewComp("Extruder", r.Key);
                p.Props.Put("Object", r.Key);
                p.Props.Put("Along", sign + axis);
                p.Props.Put("Width", size[1] * 1000);
                p.Props.Put("Height", size[0] * 1000);
                // A zero Speed sets no initial input; OutputSpeed can still write one at run time.
                if (speed != 0) p.Inputs.Put("Speed", G6(speed));
                Pin po = NewPin(r, "OutputSpeed"); po.WriteC = p; po.WriteK = "Speed"; po.WConv = "(a * 1000)"; po.T = "num";
                Pin pcut = NewPin(r, "Cut"); pcut.WriteC = p; pcut.WriteK = "Cut"; pcut.T = "bool";
            }

            /// <summary>An ID scanner: a volume sensor reporting the sensed source.</summary>
            private void Scanner(Rec r)
            {
                double[][] g;
                if (r.Serial == null || !gbox.TryGetValue(r.Serial, out g)) { Notes.Add(r.Path + ": an ID scanner without geometry is left out"); return; }
                var lo = g[0]; var hi = g[1];
                // Same center and size rule as the other volume sensors; this one feeds both the
                // sensed source and the presence bit.
                var c = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
                var v = NewComp("VolumeSensor", r.Key);
                v.Props.Put("Center", Point(r.World, c));
                v.Props.Put("Size", Enumerable.Range(0, 3).Select(k => Math.Max(1.0, (hi[k] - lo[k]) * 1000)).ToArray());
                v.Props.Put("Attach", r.Key);
                Pin s = NewPin(r, "Source"); s.Read = new Read { C = v, Pin = "SensedSource" }; s.T = "str";
                Pin p = NewPin(r, "IR"); p.Read = new Read { C = v, Pin = "SensorOut" }; p.T = "bool";
            }

            /// <summary>
            /// A body's round collision shape is a sphere or a cylinder - but only
            /// if none of its children carries geometry of its own.
            /// </summary>
            private string RoundColl(Rec r)
            {
                // Any child with a non-empty Serial rules out a round shape, so null is returned
                // before the body's own shape is checked.
                if (r.Kids.Any(k => !string.IsNullOrEmpty(k.Serial))) return null;
                string g;
                // A collision body entry starting with "Cylinder" wins first; only a cylinder is
                // read from cbody, and a sphere comes from Shape alone.
                if (r.Serial != null && cbody.TryGetValue(r.Serial, out g) && g != null
                    && g.StartsWith("Cylinder")) return "cylinder";
                if (r.Shape == "Cylinder") return "cylinder";
                if (r.Shape == "Sphere")   return "sphere";
                return null;
            }
        }
    }
}
