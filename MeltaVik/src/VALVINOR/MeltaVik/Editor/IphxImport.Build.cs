/*
 * Converts each scene record into physics entries, components and signal pins, then runs the
 * passes that need the whole model. Active scripts are gathered first. The properties that script
 * connections, control tags and motion-control axes reach are collected into touchedBy. That map
 * decides body behaviour, belt drives, poses and push buttons in the per-record loop. Later passes
 * add motion controls, the PLC, linked and emitted scripts and deferred robot jobs, then prune
 * unused virtual axes and count results into Stats. WorldBox, InLane, Holds and Quiet serve
 * QuietItems, which reads the finished physics list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    { internal partial class Behaviour
        {
            /// <summary>
            /// The order of steps matters: the touched map and the helpers before the loop must be
            /// ready before the loop reads held, mech, chained and mv, and QuietItems must run
            /// after every physics entry exists.
            /// </summary>
            private void Build()
            {
                foreach (var r in recs)
                    foreach (var el in Kids(r.Item, "Script"))
                    {
                        // A script is skipped only when IsActive is exactly "0".
                        if (A(el, "IsActive", "1") == "0") continue;
                        // Null or whitespace-only text yields no script, so no ParseScript call is
                        // made for it.
                        if ((A(el, "Text") ?? "").Trim().Length > 0)
                        {
                            var sc = ParseScript(r, A(el, "Text"));
                            sc.IsControl = A(el, "IsControl") == "1";
                            scripts.Add(sc);
                        }
                    }
                // Which properties of each object are reached by a script connection, a control tag or a motion axis.
                var touched = new Dictionary<Rec, HashSet<string>>();
                // A null target is ignored; the set is created on first use, and a property named
                // twice is kept once.
                Action<Rec, string> on = (t, prop) =>
                {
                    if (t == null) return;
                    if (!touched.ContainsKey(t)) touched[t] = new HashSet<string>();
                    touched[t].Add(prop);
                };
                // Only CONNECT declarations count; Target resolves the argument relative to the
                // script's own record and hands back the property name through its out parameter.
                foreach (var sc in scripts)
                    foreach (var kv in sc.Decls)
                        if (kv.Value.Kind == "CONNECT") { string p; on(Target(sc.Rec, kv.Value.Arg, out p), p); }
                foreach (var r in recs)
                    foreach (var ct in Kids(r.Item, "ControlTag")) { string p; on(Target(r, A(ct, "AliasFor", ""), out p), p); }
                // A motion control's axis reads the object it is tied to, just as a drive does.
                foreach (var r in recs)
                    foreach (var mc in Kids(r.Item, "MotionControl"))
                        foreach (var ax in mc.Descendants("Axis")) { string p; on(Target(r, A(ax, "Path", ""), out p), p); }
                // Kept in a field so the helpers called after this can read it too.
                touchedBy = touched;
                TrackCars();
                ChainObjects();
                Constraints();
                foreach (var r in recs)
                {
                    var el = r.Item;
                    // An untouched object gets an empty set, so every mv.Contains check below is
                    // false for it.
                    var mv = touched.ContainsKey(r) ? touched[r] : new HashSet<string>();
                    var pcs = Kids(el, "PhysicsCollision").ToList();
                    var coll = pcs.Select(pc => A(pc, "Type")).ToList();

                    // Templates, and dynamic components inside a source, skip everything in the
                    // else branch: no body, sensors, grippers or buttons. Only a template gets an
                    // inactive entry here.
                    if (r.Template || (r.InSource && r.Body == "DynamicComponent"))
                    {
                        if (r.Template)
                        {
                            // The template takes the mass its source gives the parts it creates.
                            string sm = r.Parent == null ? null :
                                Kids(r.Parent.Item, "PhysicsCollision")
                                    .Where(pc => A(pc, "Type") == "TransientSource").Select(pc => A(pc, "TransientMass")).FirstOrDefault();
                            // Mass is null when there is no parent or the parent has no
                            // TransientSource; the collider falls back to box when RoundColl gives
                            // none.
                            physics.Add(new PhysicsEntry { R = r, Beh = "inactive", Coll = RoundColl(r) ?? "box", Friction = A(el, "Friction", "0.5"), Mass = sm });
                        }
                    }
                    else
                    {
                        var solid = Collides(el);
                        string body = r.Body;
                        // Chosen in order: Dynamic wins even for a non-solid object;
                        // DynamicComponent and non-solid objects get no behaviour. Otherwise the
                        // object is kinematic when its body says so, it is moved, it has an axis,
                        // it is chained or its TrafoDrive is reached, and fixed in all other
                        // cases.
                        string beh = body == "Dynamic" ? "dynamic"
                            : body == "DynamicComponent" ? null
                            : !solid ? null
                            : body == "Kinematic" || Moved(r) || r.Axis != null || chained.Contains(r) || mv.Contains("TrafoDrive") ? "kinematic"
                            : "fixed";
                        // A dynamic body that is held, moved by the machinery or chained is moved kinematically.
                        if (beh == "dynamic" && (held.Contains(r) || mech.Contains(r) || chained.Contains(r))) beh = "kinematic";
                        // A null behaviour means no physics entry, but belts, joints, sensors and
                        // buttons below are still built.
                        var pe = beh == null ? null : new PhysicsEntry { R = r, Beh = beh, Friction = A(el, "Friction", "0.5") };
                        foreach (var pc in pcs)
                        {
                            if (A(pc, "Type") == "MovingSurface")
                            {
                                var sd = pc.Element("SpeedDrive");
                                // A belt counts as driven when it has a SpeedDrive element or a
                                // script, tag or axis reaches its Speed or ConvForward.
                                bool driven = sd != null || mv.Contains("Speed") || mv.Contains("ConvForward");
                                // A driven belt's speed is left at 0 because Belt supplies it; a
                                // fixed one is scaled by 1000, so Speed 0.25 becomes 250.
                                if (pe != null)
                                { pe.Belt = true; pe.BeltDir = OwnDir(r.World, new[] { F(A(pc, "DX"), 0), F(A(pc, "DY"), 0), F(A(pc, "DZ"), 0) });
                                  pe.BeltSpeed = driven ? 0 : F(A(pc, "Speed"), 0) * 1000; }
                                // Belt runs even when the object has no physics entry.
                                if (driven)
                                    Belt(r, pc, sd);
                            }
                            else if (A(pc, "Type") == "RotatingSurface" && pe != null)
                            {
                                // The offset is padded or cut to exactly three values, so "0.1
                                // 0.2" becomes 0.1, 0.2, 0.
                                var off = Nums(A(pc, "Offset")).Concat(new double[3]).Take(3).ToArray();
                                pe.Belt = true; pe.BeltDir = OwnDir(r.World, new[] { F(A(pc, "DX"), 0), F(A(pc, "DY"), 0), F(A(pc, "DZ"), 0) });
                                // Speed is turned from radians to degrees, so 1 becomes about
                                // 57.3.
                                pe.BeltSpeed = F(A(pc, "Speed"), 0) * 180 / Math.PI;
                                pe.BeltCenter = off.Select(v => v * 1000).ToArray();
                                if (pc.Element("SpeedDrive") != null || mv.Contains("Speed") || mv.Contains("ConvForward") || mv.Contains("ConvBack"))
                                    Notes.Add(r.Path + ": a rotating surface turns at its fixed Speed (its drive is left out)");
                            }
                        }
                        // A kinematic body that is not a moving surface and has no primitive shape
                        // gets a mesh collider.
                        bool beltMesh = beh == "kinematic" && !coll.Contains("MovingSurface") && !PRIMITIVES.Contains(r.Shape);
                        // A fixed, non-belt body whose collision body kind is Native Body or
                        // Concave Triangle Mesh also gets a mesh.
                        bool meshBody = beh == "fixed" && pe != null && !pe.Belt && r.Serial != null
                            && cbody.TryGetValue(r.Serial, out var cbK)
                            && (cbK == "Native Body" || cbK == "Concave Triangle Mesh");
                        // A dynamic body takes its round collider or a box; a held non-dynamic
                        // body takes a box; the rest take mesh or hull. The overrides below run
                        // after this and in this order, so the last matching one wins, and the
                        // turning-surface rule replaces the rail rule.
                        if (pe != null) pe.Coll = (beh == "dynamic" || held.Contains(r)) ? ((beh == "dynamic" ? RoundColl(r) : null) ?? "box") : (meshBody || beltMesh ? "mesh" : "hull");
                        // A kinematic chain part with a box body keeps the box.
                        if (pe != null && beh == "kinematic" && chainParts.Contains(r) && r.Serial != null && cbody.TryGetValue(r.Serial, out var cbA)
                            && cbA == "AABB-Box") pe.Coll = "box";
                        // An object with a curve on rail 1 gets no collider.
                        if (pe != null
                            && Kids(el, "CurveMap").SelectMany(cm => Kids(cm, "Curve")).Any(cv => A(cv, "Rail") == "1")) pe.Coll = "none";
                        // A turning surface takes a cylinder when its body is one, otherwise a box.
                        if (pe != null && pe.Belt && pe.BeltCenter != null)
                            { string cbE; pe.Coll = r.Serial != null && cbody.TryGetValue(r.Serial, out cbE) && cbE != null && cbE.StartsWith("Cylinder") ? "cylinder" : "box"; }
                        // Added only after every collider override has been applied.
                        if (pe != null) physics.Add(pe);
                        // A real axis always gets a kinematic joint. A virtual axis gets one only
                        // if it has a drive or a cam with pieces and something reaches the object.
                        if (r.Axis != null) Joint(r, null, "Kin", null);
                        else if (r.VAxis != null && (!string.IsNullOrEmpty(r.VAxis.Drive) || (r.VAxis.Cam != null && r.VAxis.Cam.Pieces.Count > 0)) && mv.Count > 0)
                        {
                            // The count before Joint marks where its new components start, so
                            // Skip(mark) captures exactly them for the pruning pass at the end.
                            int mark = Comps.Count;
                            Joint(r, null, "Kin", null);
                            virtualMade.Add(Comps.Skip(mark).ToList());
                        }
                        // A pose is set up only when a transform drive or sensor property is
                        // reached.
                        if (mv.Contains("TrafoDrive") || mv.Contains("TrafoSensor")) Pose(r, mv);
                        foreach (var pc in pcs)
                        {
                            var type = A(pc, "Type");
                            // A Normal collision becomes a sensor only when the object also has a
                            // CollisionDetection element.
                            if (type == "LightBarrier") Barrier(r);
                            else if (type == "Normal" && el.Element("CollisionDetection") != null) CollisionSensor(r);
                            else if (type == "TransientSource") Source(r, pc);
                            else if (type == "IDScanner") Scanner(r);
                            else if (type == "ContinuousSource") Extruder(r, pc);
                            else if (type == "CuttingBlade")
                            {
                                // The Cut pin writes the Cutter's Cut input.
                                var bl = NewComp("Cutter", r.Key);
                                bl.Props.Put("Object", r.Key);
                                var cut = NewPin(r, "Cut"); cut.WriteC = bl; cut.WriteK = "Cut"; cut.T = "bool";
                            }
                            else if (type == "Recognition2D1D" || type == "Tracking6D") Tracker(r, type == "Recognition2D1D");
                            else if (type == "TransientSink")
                            {
                                // The sink takes the parts that touch the object; its Deactivate
                                // pin writes the sink's input of the same name.
                                var sk = NewComp("Sink", r.Key);
                                sk.Props.Put("Object", r.Key);
                                sk.Props.Put("Takes", "touching");
                                var dea = NewPin(r, "Deactivate"); dea.WriteC = sk; dea.WriteK = "Deactivate"; dea.T = "bool";
                            }
                            else if (type == "GripperSuppression")
                            {
                                // The zone is the owning record's key when Own is set, otherwise
                                // the object's own key.
                                NewComp("ReleaseZone", r.Key).Props.Put("Zone", r.Own != null ? r.Own.Key : r.Key);
                            }
                            else if (type == "CompliantGripper")
                            {
                                // A gripper whose config does not hold all directions is a guide and is left out;
                                // config bit 0x400 catches the part when gripping starts, otherwise while it is on it.
                                if ((int.Parse(Or(A(pc, "Config"), "1008"), CultureInfo.InvariantCulture) & 0x3F0) != 0x3F0)
                                {
                                    // For example, Config 992 (0x3E0) lacks bit 0x10 and lands
                                    // here. The Gripper and Vacuum pins are made with Drop set, so
                                    // references to them still find a pin.
                                    Notes.Add(r.Path + ": a gripper that leaves the product a free direction (a guide) is left out");
                                    var gp = NewPin(r, "Gripper"); gp.Drop = true; gp.T = "bool";
                                    var vc = NewPin(r, "Vacuum"); vc.Drop = true; vc.T = "bool";
                                }
                                else
                                {
                                    // The default 1008 is exactly 0x3F0: all direction bits set,
                                    // catch while on, and no constant grip.
                                    int cfg = int.Parse(Or(A(pc, "Config"), "1008"), CultureInfo.InvariantCulture);
                                    var gr = NewComp("Gripper", r.Key);
                                    gr.Props.Put("Zone", r.Key);
                                    gr.Props.Put("Catch", (cfg & 0x400) != 0 ? "on grip" : "while on");
                                    if (r.InSource)
                                    {
                                        // A template's gripper works in the copies made from it.
                                        gr.Props.Put("InCopies", true);
                                        // Without this entry a template gripper object with no
                                        // body of its own would have no physics entry.
                                        if (pe == null) physics.Add(new PhysicsEntry { R = r, Beh = "inactive", Coll = "none", Friction = A(el, "Friction", "0.5") });
                                    }
                                    // The default -1 and any 0 or negative value set no MaxParts.
                                    int mx = int.Parse(Or(A(pc, "MaxNumProducts"), "-1"), CultureInfo.InvariantCulture);
                                    if (mx > 0) gr.Props.Put("MaxParts", mx);          // a gripper given the parts it holds at one time, no more
                                    // For example, Config 1009 (0x3F1) sets the Grip input to "1".
                                    if ((int.Parse(Or(A(pc, "Config"), "1008"), CultureInfo.InvariantCulture) & 1) != 0)
                                        gr.Inputs.Put("Grip", "1");                    // Config bit 0 keeps the gripper holding
                                    // Priority is stored only when it is nonzero.
                                    int prio = int.Parse(Or(A(pc, "Priority"), "0"), CultureInfo.InvariantCulture);
                                    if (prio != 0) gr.Props.Put("Priority", prio);
                                    // The Gripper pin drives Grip, and the Vacuum pin reads back
                                    // the gripper's Gripped output.
                                    var gin = NewPin(r, "Gripper"); gin.WriteC = gr; gin.WriteK = "Grip"; gin.T = "bool";
                                    var gout = NewPin(r, "Vacuum"); gout.Read = new Read { C = gr, Pin = "Gripped" }; gout.T = "bool";
                                }
                                // Every compliant gripper, guide or not, gets a Priority pin with
                                // Drop set.
                                var pr = NewPin(r, "Priority"); pr.Drop = true; pr.T = "num";
                            }
                        }
                        // Buttons and lamps: the whole body is one push button that shows the lamp colour.
                        if (mv.Contains("ButtonPress") || mv.Contains("ButtonToggle"))
                        {
                            // When both ButtonPress and ButtonToggle are reached, the button is a
                            // toggle but its pressed state goes out on the ButtonPress pin.
                            var b = NewComp("PushButton", r.Key);
                            b.Props.Put("Object", r.Key);
                            if (mv.Contains("ButtonToggle")) b.Props.Put("Mode", "toggle");   // a toggle stays pressed
                            b.Props.Put("Color", LampColor(r));
                            var p = NewPin(r, mv.Contains("ButtonPress") ? "ButtonPress" : "ButtonToggle");
                            p.Read = new Read { C = b, Pin = "Pressed" }; p.T = "bool";
                            // The Key pin writes the button's Light input as an integer.
                            var k = NewPin(r, "Key"); k.WriteC = b; k.WriteK = "Light"; k.T = "int";
                        }
                    }
                }
                NoCollide();
                FlushSeams();
                Rails();
                TrackComponents();
                ChainComponents();
                // Needs the complete physics list, since it reads each part's behaviour and the
                // belt boxes.
                QuietItems();
                CollisionFlags();
                foreach (var r in recs)
                    foreach (var mc in Kids(r.Item, "MotionControl"))
                    {
                        // Only these four type, technology and vendor combinations are built;
                        // Navigation is matched whatever the Type, and any other motion control is
                        // ignored.
                        if (A(mc, "Type") == "SequenceControl") Sequence(r, mc);
                        else if (A(mc, "Type") == "GenericRC" && A(mc, "Technology") == "RobotControl") RobotRc(r, mc);
                        else if (A(mc, "Type") == "GenericRC" && A(mc, "Technology") == "EasyRob" && A(mc, "Vendor") == "Pkm_Delta") RobotDelta(r);
                        else if (A(mc, "Technology") == "Navigation") Navigation(r);
                    }
                Plc();
                // Every script is linked before any is emitted.
                foreach (var sc in scripts) LinkScript(sc);
                foreach (var sc in scripts) EmitScript(sc);
                DropDangling();
                // Robot jobs are deferred actions and run only after scripts and dangling pins are
                // settled.
                foreach (var act in robotJobs) act();
                foreach (var made in virtualMade)       // a virtual axis whose components nothing else refers to is taken away
                {
                    var names = made.Select(m => m.Name).ToList();
                    // A virtual axis is kept if any other component has an input starting with
                    // "@Name." or a Script whose code has "Name." not preceded by a word character
                    // or dot. For example, an input "@Ax1.Pos" keeps a component named Ax1.
                    if (!Comps.Any(c => !made.Contains(c) && names.Any(n => c.Inputs.Any(kv => kv.Value != null && kv.Value.StartsWith("@" + n + ".")) ||
                        (c.Type == "Script" && (Regex.IsMatch(c.Props.Get("Code") as string ?? "", @"(?<![\w.])" + Regex.Escape(n) + @"\.")))))) Comps.RemoveAll(made.Contains);
                }
                Stats["physics"] = physics.Count();
                Stats["components"] = Comps.Count;
                Stats["ports"] = Ports.Count;
                Stats["scripts"] = scripts.Count(sc => sc.Comp != null);
                // A script counts as left out when no component was made for it.
                Stats["scripts_left_out"] = scripts.Count(sc => sc.Comp == null);
            }

        // The world-space bounding box of the object's local box.
        private double[][] WorldBox(Rec r)
        {
            // Null when the object has no serial or no stored box; b[0] and b[1] are the two
            // opposite corners.
            if (r.Serial == null || !gbox.TryGetValue(r.Serial, out var b)) return null;
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            // The eight corners of the local box under the object's world matrix.
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
            {
                // Every corner is transformed, so a rotated box grows: a unit square turned 45°
                // spans about 1.41.
                var c = Point(r.World, new[] { b[x][0], b[y][1], b[z][2] });
                for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], c[i]); hi[i] = Math.Max(hi[i], c[i]); }
            }
            // Returned as lo and hi corners.
            return new[] { lo, hi };
        }

        private bool InLane(Rec r)
        {
            // Only objects whose BodyType is Immaterial can lie in a lane.
            if (A(r.Item, "BodyType") != "Immaterial") return false;
            var box = WorldBox(r);
            if (box == null) return false;
            // laneUp is set by QuietItems, so this must run after it.
            int up = laneUp;
            foreach (var lane in lanes)
            {
                // The object must reach no lower than 0.01 below the lane top and start no higher
                // than LANE above it.
                if (box[1][up] < lane[1][up] - 0.01 || box[0][up] > lane[1][up] + LANE) continue;   // on top of the lane
                bool grazes = true;
                for (int i = 0; i < 3; i++)
                    if (i != up && Math.Min(box[1][i], lane[1][i]) - Math.Max(box[0][i], lane[0][i]) <= 0.01) grazes = false;
                if (grazes) return true;
            }
            return false;
        }

        // Objects below a part that add nothing to it but carry geometry are made inactive with no collider.
        private void QuietItems()
        {
            var own = new Dictionary<Rec, string>();               // the part, and its body behaviour
            // If a record has several entries, the last one's behaviour is kept.
            foreach (var pe in physics) own[pe.R] = pe.Beh;
            // Only records with a non-inactive entry count as parts for Quiet's child check.
            ownParts = new HashSet<Rec>(physics.Where(p => p.Beh != "inactive").Select(p => p.R));
            laneUp = upAxis;
            // Only belt entries with a known world box form lanes.
            lanes = physics.Where(p => p.Belt).Select(p => WorldBox(p.R)).Where(b => b != null).ToList();
            var drop = new HashSet<Rec>();
            foreach (var r in recs)
            {
                // Records that already have their own entry are never dropped here.
                if (own.ContainsKey(r)) continue;
                var path = new List<Rec>();
                for (var a = r.Parent; a != null; a = a.Parent) path.Add(a);
                // The nearest ancestor that has a physics entry.
                var pr = path.FirstOrDefault(own.ContainsKey);     // the nearest part the object belongs to
                // A record whose ancestor was already dropped is skipped. Because recs is walked
                // in its given order, this check only takes effect when a parent comes before its
                // children. The owner's kinematic behaviour makes it a tool, and a record is
                // dropped only if it is quiet and has geometry.
                if (path.Any(drop.Contains) || pr == null || !(Quiet(r, own[pr] == "kinematic", pr, out bool geo) && geo)) continue;
                drop.Add(r);
                physics.Add(new PhysicsEntry { R = r, Beh = "inactive", Coll = "none", Friction = "0.5" });
            }
        }

        // An object is held when it is no lower than the gap under the owner's top and overlaps it across the floor.
        private bool Holds(Rec r, Rec owner)
        {
            var b = WorldBox(r);
            var o = WorldBox(owner);
            // The object's bottom may sit no more than HOLD_GAP below the owner's top.
            if (b == null || o == null || b[0][laneUp] < o[1][laneUp] - HOLD_GAP) return false;
            for (int i = 0; i < 3; i++)
                if (i != laneUp && Math.Min(b[1][i], o[1][i]) - Math.Max(b[0][i], o[0][i]) <= 0.01) return false;
            return true;
        }

        private bool Quiet(Rec r, bool tool, Rec owner, out bool geo)            // geo: the object or one below it has a shape
        {
            // Any shape other than EmptyShape counts as geometry.
            geo = r.Shape != null && r.Shape != "EmptyShape";
            // Any PhysicsCollision element, or a No Collision Body, makes the object count as
            // collisionless.
            bool nocol = Kids(r.Item, "PhysicsCollision").Any()
                || (r.Serial != null && cbody.TryGetValue(r.Serial, out var cn) && cn == "No Collision Body");
            bool grips = Kids(r.Item, "PhysicsCollision").Any(pc => A(pc, "Type") == "CompliantGripper");
            // A non-colliding object is quiet if it has no geometry, its owner is not a tool, it
            // is collisionless or it lies in a lane. A gripper on a tool must also be held by the
            // owner.
            bool empty = !Collides(r.Item) && (!geo || !tool || nocol || InLane(r))
                && (!(tool && grips) || Holds(r, owner));
            foreach (var k in r.Kids)
            {
                bool g;
                // Each child is always visited, so geo reflects the whole subtree even after empty
                // turns false.
                bool down = Quiet(k, tool, owner, out g);
                // A child keeps its parent quiet if the child is quiet, or if it is an active part
                // and the parent has a PhysicsCollision element.
                empty = empty && (down || (ownParts.Contains(k) && Kids(r.Item, "PhysicsCollision").Any()));
                geo |= g;
            }
            return empty;
        }

        // A button's lamp shows the first "1: #rrggbb" colour its scripts give it.
        private static string LampColor(Rec r)
        {
            foreach (var el in Kids(r.Item, "Script"))
            {
                // Scripts are searched in order; for example "1: #FF0000" yields "#ff0000".
                var m = Regex.Match(A(el, "Text") ?? "", @"1:\s*(#[0-9A-Fa-f]{6})");
                if (m.Success) return m.Groups[1].Value.ToLowerInvariant();
            }
            // The fallback colour when no script gives one.
            return "#ffcc00";
        }
        }
    }
}
