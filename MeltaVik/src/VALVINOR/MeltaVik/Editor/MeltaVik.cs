/*
 * Builds model components and script-visible pins from imported cell records in three ways. Source
 * adds a part generator, with an optional volume sensor that reports a part in the mouth and an
 * optional repeating release timer. Sequence turns each curve's commands into one statement per
 * command, divides every time by the drive's MasterMaxSpeed, and wires each statement's axis to
 * the pin or script input that its Path reaches. RobotDelta checks that the EasyRob child records
 * are present, then places joints, links, elbow and wrist points from the world matrices and
 * exposes command and status pins on one Robot component. All three add to the shared physics,
 * scripts, Notes and edits collections, and Sequence and RobotDelta depend on scripts and pins
 * that were created earlier.
 */
using System;
using System.Web;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    /// <summary>
    /// Imports an Industrial Physics cell into the model:
    ///   a source becomes a source component, with a volume sensor for its IR and a release timer,
    ///   a sequence becomes a code script whose statements move the axes it drives,
    ///   and an EasyRob delta becomes joints, links and a delta Robot component with its pins.
    /// </summary>

    public static partial class IphxImport
    {
        /// <summary>
        /// One creation type's behaviours, turned into components and the pins the scripts read and write.
        /// </summary>
    internal partial class Behaviour
    {
        /// <summary>
        /// A source: a Source component that creates copies of the dynamic part beneath it, with its
        /// Trigger, NumReleased, IR and CountDown pins.
        /// </summary>
        private void Source(Rec r, XElement pc)
        {
            // the dynamic beneath it
            Rec body = r.Kids.FirstOrDefault(k => k.Body == "Dynamic") ?? r.Kids.FirstOrDefault(k => { Func<Rec, bool> dyn = null; dyn = (Rec x) => x.Body == "Dynamic" || x.Kids.Any(dyn); return dyn(k); });
            // Without a dynamic beneath it, a source that is not a prototype generator uses itself as the part.
            if (body == null && A(pc, "PrototypeGenerator") == "False" && r.Serial != null)
            {
                // The record then serves as both the source and the copied part.
                body = r;
                // and it gets a physics entry of its own, once
                if (!physics.Any(e => e.R == r)) physics.Add(new PhysicsEntry { R = r, Beh = "inactive", Coll = RoundColl(r) ?? "box", Friction = A(r.Item, "Friction", "0.5"), Mass = A(pc, "TransientMass") });
            }
            // Only a source that still has no part ends here, with a note and no component, pins
            // or timer.
            if (body == null) { Notes.Add(r.Path + ": a source without a Dynamic item under it is left out"); return; }
            Comp c = NewComp("Source", r.Key);
            c.Props.Put("Object", body.Key);
            // Only a RespectIR of "1" makes the source wait while occupied; any other value or
            // none keeps creating.
            c.Props.Put("WhenOccupied", A(pc, "RespectIR") == "1" ? "wait" : "create");
            // The Serial attribute is preferred as the Id, and the record's path is used when it
            // is missing.
            c.Props.Put("Id", Or(A(r.Item, "Serial"), r.Path));
            // A script writing Trigger sets the source's Execute input; the release timer below
            // may drive the same input.
            Pin fire = NewPin(r, "Trigger"); fire.WriteC = c; fire.WriteK = "Execute"; fire.T = "bool";
            // NumReleased is read-only for scripts and mirrors the source's Count.
            Pin rel = NewPin(r, "NumReleased"); rel.Read = new Read { C = c, Pin = "Count" }; rel.T = "num";
            // The eye that reports a part in the mouth: when a script reads this source's IR, the
            // source gets a volume sensor over its part's box whose Attach is the part, and its
            // SensorOut is this source's IR.
            double[][] bb;
            // The sensor is built only when a script touched this record's IR and the part has a
            // serial with a box; otherwise no IR pin exists for scripts to read.
            if (touchedBy.ContainsKey(r) && touchedBy[r].Contains("IR") && body.Serial != null
                && gbox.TryGetValue(body.Serial, out bb))
            {
                // bb[0] holds the box's low corner and bb[1] its high corner, both in the part's
                // own frame.
                double[] lo0 = bb[0], hi0 = bb[1];
                // The local box centre is mapped through the part's world matrix on the next line.
                double[] eyeC = new[] { (lo0[0] + hi0[0]) / 2, (lo0[1] + hi0[1]) / 2, (lo0[2] + hi0[2]) / 2 };
                Comp eye = NewComp("VolumeSensor", "IR_" + c.Name);
                eye.Props.Put("Center", Point(body.World, eyeC));
                // Each extent is multiplied by 1000 and held at 1 or more, so a 0.2 side gives 200
                // and a flat side gives 1 rather than 0.
                eye.Props.Put("Size", Enumerable.Range(0, 3).Select(k => Math.Max(1d, (hi0[k] - lo0[k]) * 1000d)).ToArray());
                // Attaching to the part lets the sensor move with it.
                eye.Props.Put("Attach", body.Key);
                // The IR pin reads SensorOut from the eye rather than from the source itself.
                Pin ir = NewPin(r, "IR"); ir.Read = new Read { C = eye, Pin = "SensorOut" }; ir.T = "bool";
            }
            // Without a trigger, a repeating timer of ReleaseTime fires the source, and its
            // remaining time is the CountDown pin.
            if (A(pc, "UseTrigger") != "1" && !ScriptSets(r, "UseTrigger", "TRUE|True|true|1"))
            {
                // The release timer is skipped when UseTrigger is "1" in the creation parameters
                // or when a script sets UseTrigger to a true literal, because then the Trigger pin
                // does the firing.
                Comp rt = NewComp("Timer", c.Name + "_Release");
                // ReleaseTime falls back to "1" when it is absent.
                rt.Props.Put("Interval", F(Or(A(pc, "ReleaseTime"), "1"), 1));
                rt.Props.Put("Repeat", true);
                // The timer's Output is bound to Execute, so each timer period releases one
                // firing.
                c.Inputs.Put("Execute", "@" + rt.Name + ".Output");
                // Scripts can read the time left before the next release.
                Pin cd = NewPin(r, "CountDown"); cd.Read = new Read { C = rt, Pin = "Remaining" }; cd.T = "num";
            }
        }

        /// <summary>
        /// Writes a Sequence component whose code has one statement per curve command, then points
        /// every driven axis at that component's output of the same name.
        /// </summary>
        private void Sequence(Rec r, XElement mc)
        {
            // The axes of the axis group, in their order; Master axes are left out.
            XElement ag = mc.Element("Config") != null ? mc.Element("Config").Element("AxisGroup") : null;
            // An axis group that is missing gives an empty list, and the method then returns
            // without adding anything.
            List<XElement> axes = ag != null ? ag.Elements().Where(a => A(a, "Use") != "Master").ToList() : new List<XElement>();
            XElement curveSet = mc.Descendants("CurveSet").FirstOrDefault();
            // A sequence with no curves or no usable axes adds no component.
            if (curveSet == null || axes.Count == 0) return;
            // A duplicate axis name, compared without case, takes a numbered form.
            Dictionary<int, string> axName = new Dictionary<int, string>();
            // The names are kept uppercased, so the case-blind check needs only plain set lookups.
            HashSet<string> used = new HashSet<string>();
            // drove keys are 1-based axis numbers, matching the curve positions and the axName
            // keys.
            Dictionary<int, Pin> drove = new Dictionary<int, Pin>();
            // These script inputs get their value from the sequence instead of being written
            // through a pin.
            Dictionary<int, Decl> drv = new Dictionary<int, Decl>();
            // This one out variable serves the axis targets and also the trigger lookup further
            // down.
            string ln = null;   // the pin name Target resolves
            for (int i = 0; i < axes.Count; i++)
            {
                // An axis without a name becomes axis1, axis2 and so on, by its position among the
                // non-Master axes.
                string nm = Ident(Or(A(axes[i], "Name"), "axis" + (i + 1)));
                string an = nm; int k = 2;
                // For the names X, x and X in turn the loop gives X, x_2 and X_3, because each
                // later name tries _2, _3 and so on until its uppercase form is free.
                while (used.Contains(an.ToUpperInvariant())) { an = nm + "_" + k; k++; }
                used.Add(an.ToUpperInvariant());
                axName[i + 1] = an;
                // ln receives the pin name that the axis's Path ends in on the target record.
                Rec tr = Target(r, A(axes[i], "Path", ""), out ln);
                Pin p = PinOf(tr, ln);
                // This fallback is tried only when the target record exists but has no such pin.
                if (p == null && tr != null)    // a variable of another script's: the statement reaches it there
                {
                    string prc = ln;
                    // Only an INPUT declaration in a script attached to that record qualifies.
                    Script ts = scripts.FirstOrDefault(b => b.Rec == tr && b.Decls.Has(prc) && b.Decls.Get(prc).Kind == "INPUT");
                    // Such an axis is neither noted nor added to drove.
                    if (ts != null) { drv[i + 1] = ts.Decls.Get(prc); continue; }
                }
                // A pin that is found but cannot be written is reported the same way as a missing
                // one.
                if (p == null || !p.CanWrite) Notes.Add("sequence " + r.Key + ": axis " + an + " drives " + A(axes[i], "Path") + ", which has no component");
                else drove[i + 1] = p;
            }
            string code = "// Industrial Physics sequence control of " + r.Path;
            // These are the names of the axes whose curve asks for a reset before the moves.
            List<string> resets = new List<string>();
            // The header comment is always statement 0, so the reset line can go in at index 1.
            List<string> stmts = new List<string> { code };
            List<XElement> cur = curveSet.Elements("Curve").ToList();
            // Times and offsets are divided by the drive's MasterMaxSpeed, 1 when it is missing or 0.
            double master = mc.Elements("Drive").Elements("Param").Where(p => A(p, "Name") == "MasterMaxSpeed")
                .Select(p => FloatOr0(A(p, "Value"))).FirstOrDefault();
            // When MasterMaxSpeed is missing, FirstOrDefault yields 0, which lands here too, so
            // times are never divided by zero.
            if (master == 0) master = 1;
            // Curve i belongs to axis i; curves past the last axis have no name and are skipped.
            for (int i = 1; i <= cur.Count; i++)
            {
                // Every non-Master axis has a name, so statements are also written for axes that
                // drive nothing.
                if (!axName.ContainsKey(i)) continue;
                XElement cv = cur[i - 1];
                if (A(cv, "ResetY") == "1") resets.Add(axName[i]);
                Dictionary<string, XElement> vx = new Dictionary<string, XElement>(), vy = new Dictionary<string, XElement>();
                // A repeated value name keeps the last element, and an unnamed value is stored
                // under the empty key.
                foreach (XElement v in cv.Elements("ValueX")) vx[A(v, "Name") ?? ""] = v;
                foreach (XElement v in cv.Elements("ValueY")) vy[A(v, "Name") ?? ""] = v;
                // A curve's commands: a time and a target, from named values or from DX, DY and AY,
                // then an optional condition.
                List<XElement> cmds = cv.Elements("Command").ToList();
                for (int j = 0; j < cmds.Count; j++)
                {
                    XElement cm = cmds[j];
                    double amt; string ln0;
                    // A command that names ValX takes its time and target from the named values,
                    // and otherwise from its DX, DY and AY attributes.
                    if (A(cm, "ValX") != null)
                    {
                        XElement vxv, vyv;
                        vx.TryGetValue(A(cm, "ValX"), out vxv); vy.TryGetValue(A(cm, "ValY") ?? "", out vyv);
                        // A command whose named value is missing is noted and dropped, and the
                        // rest of the curve goes on.
                        if (vxv == null || vyv == null) { Notes.Add("sequence " + r.Key + ": " + A(cm, "Name") + " of " + axName[i] + " names a value it does not define"); continue; }
                        amt = FloatOr0(A(vxv, "Val"));
                        // A ValY of Type Rel gives a relative "by" move, and any other type gives
                        // an absolute "to".
                        ln0 = (A(vyv, "Type") == "Rel" ? "by " : "to ") + G6(FloatOr0(A(vyv, "Val")));
                    }
                    else
                    {
                        // A missing DX counts as a duration of 0.
                        amt = F(Or(A(cm, "DX"), "0"), 0d);
                        // A DY makes the move relative; otherwise it goes to AY, which is 0 when
                        // missing.
                        ln0 = A(cm, "DY") != null ? "by " + G6(Parse(A(cm, "DY"))) : "to " + G6(F(Or(A(cm, "AY"), "0"), 0d));
                    }
                    string cd = A(cm, "Condition") ?? ""; string sfx = ""; Match m2, m3;
                    // The condition is tried first as a wait on another axis's command, then as a
                    // plain time.
                    if ((m2 = CondCmd.Match(cd)).Success)
                    {
                        // the offset, on the same scale as the times
                        double dy = Parse(m2.Groups[3].Value) / master;
                        // Group 1 is an axis number; an unknown number leaves an3 null, and the
                        // statement then names None.
                        string an3; axName.TryGetValue(int.Parse(m2.Groups[1].Value, IC), out an3);
                        // With an offset of 0.5 the suffix is " after Z#2 + 0.5", with -0.5 it is
                        // " - 0.5", and with 0 no offset is written.
                        sfx = " after " + (an3 ?? "None") + "#" + m2.Groups[2].Value + (dy > 0 ? " + " + G6(dy) : dy < 0 ? " - " + G6(-dy) : "");
                    }
                    else if ((m3 = CondAxis.Match(cd)).Success) sfx = (j == 0 ? " at " : " wait ") + G6(Parse(m3.Groups[2].Value) / master);
                    string lin = (A(cm, "Type") ?? "") == "Lin" ? " lin" : "";
                    // For axis Z with DX 2, DY 50 and a master of 4, the statement has the form "Z
                    // by 50 in 0.5"; "lin" and the condition suffix are appended when present.
                    stmts.Add(axName[i] + " " + ln0 + " in " + G6(amt / master) + lin + sfx);
                }
            }
            // All resets go on one line after the header, before every move.
            if (resets.Count > 0) stmts.Insert(1, "reset " + string.Join(", ", resets));
            // The trigger: the pin TriggerPath names starts the run on its edge; without one the sequence repeats.
            string tp = A(curveSet, "TriggerPath") ?? "";
            Rec tgt = tp.Length > 0 ? Target(r, tp, out ln) : null;
            // An empty TriggerPath skips the lookup, and the sequence then repeats.
            Pin start = tgt != null ? PinOf(tgt, ln) : null;
            // A trigger read inside a script is no trigger.
            if (start != null && start.Read != null && start.Read.InScript) start = null;
            Comp con = NewComp("Sequence", "SEQ_" + r.Key);
            // A trigger pin without a Read also falls back to repeat.
            con.Props.Put("Trigger", start != null && start.Read != null ? "Start edge" : "repeat");
            con.Props.Put("Code", string.Join("\n", stmts) + "\n");
            // The Start input is bound only in the same case as the Start edge mode.
            if (start != null && start.Read != null) con.Inputs.Put("Start", Ref(start.Read));
            // Script inputs take the sequence output named after their axis as their source.
            foreach (KeyValuePair<int, Decl> dv in drv) dv.Value.Src = con.Name + "." + axName[dv.Key];
            // Each written component input becomes a reference to the sequence output; an enable
            // input, where there is one, is set to "1" so the drive accepts it.
            foreach (KeyValuePair<int, Pin> dv in drove) { dv.Value.WriteC.Inputs.Put(dv.Value.WriteK, "@" + con.Name + "." + axName[dv.Key]); Direct(dv.Value.WriteC, dv.Value.WriteK); if (dv.Value.EnableC != null) dv.Value.EnableC.Inputs.Put(dv.Value.EnableK, "1"); }
        }

        // ---------- the delta robot: an EasyRob delta becomes joints, links and a Robot component ----------

        private void RobotDelta(Rec r)
        {
            // The path is used only in the note about missing links.
            string rn = r.Path;
            Dictionary<string, Rec> kid = new Dictionary<string, Rec>();
            // A repeated leaf name keeps the last child with that name.
            foreach (Rec k in r.Kids) kid[k.Leaf] = k;
            List<string> need = new List<string> { "MPLATE", "FLANGE_I", "LINK1_C1", "LINK1_C2", "LINK1_C3" };
            foreach (int ci in new[] { 1, 2, 3 }) foreach (string ch in new[] { "R", "L" }) need.Add("LINK2_C" + ci + ch);
            List<string> gone = need.Where(n => !kid.ContainsKey(n)).ToList();
            // All five fixed parts and the six LINK2 arms (C1 to C3, sides R and L) must be
            // present; otherwise nothing at all is created for the robot.
            if (gone.Count > 0) { Notes.Add("robot " + rn + ": an EasyRob delta without " + string.Join(", ", gone) + " - the robot is left out"); return; }
            // a record's world position, a unit column of its world matrix, and a dot product
            Func<Rec, double[]> wp = x => new[] { x.World[12], x.World[13], x.World[14] };
            // The world matrix is read with its axis columns at offsets 4i to 4i+2 and the
            // position at 12 to 14.
            Func<Rec, int, double[]> col = (x, i) => Unit(new[] { x.World[i * 4], x.World[i * 4 + 1], x.World[i * 4 + 2] });
            Func<double[], double[], double> dot = (a, b) => { double s = 0; for (int i = 0; i < 3; i++) s += a[i] * b[i]; return s; };
            double[] zr = col(r, 2);                    // the base's z axis
            Rec pl = kid["MPLATE"]; double[] ph = wp(pl);   // the platform's position
            List<Comp> joints = new List<Comp>();       // one per arm, then the platform's
            List<string> elb = new List<string>(), wright = new List<string>();
            foreach (int ci in new[] { 1, 2, 3 })
            {
                // bo is the arm's y axis; it is given to PinAt with every point placed on this
                // arm.
                Rec b = kid["LINK1_C" + ci]; double[] bo = col(b, 1);
                Comp jc = NewComp("Joint", b.Key);
                // Each upper arm turns about its own y axis.
                jc.Props.Put("Object", b.Key); jc.Props.Put("JointType", "revolute"); jc.Props.Put("Axis", new[] { 0d, 1d, 0d });
                joints.Add(jc);
                List<double[][]> ends = new List<double[][]>();     // per side: link2 origin, wrist point
                foreach (string ch in new[] { "R", "L" })
                {
                    Rec l2 = kid["LINK2_C" + ci + ch]; double[] lo = wp(l2); double[] ax = col(l2, 2);
                    double num = 0, den = 0;
                    // This solves for the point where the link's z line meets the plane through
                    // the platform that is normal to the base z axis.
                    for (int i = 0; i < 3; i++) { num += (ph[i] - lo[i]) * zr[i]; den += ax[i] * zr[i]; }
                    // For lo=(0,0,1), ax=(0,0,-1), zr=(0,0,1) and ph=(0,0,0.2), num=-0.8 and
                    // den=-1, so t=0.8 and the wrist lands at (0,0,0.2); a den of 0 is replaced by
                    // 1.
                    double t = num / (den != 0 ? den : 1);
                    double[] wr = new[] { lo[0] + ax[0] * t, lo[1] + ax[1] * t, lo[2] + ax[2] * t };
                    string eo = PinAt(b, "E" + ci + ch + "_" + r.Key, lo, bo);
                    string wa = PinAt(pl, "W" + ci + ch + "_" + r.Key, wr, bo);
                    Comp lk = NewComp("Link", l2.Key);
                    // Each link runs from its elbow point on the upper arm (A) to its wrist point
                    // on the platform (B).
                    lk.Props.Put("Object", l2.Key); lk.Props.Put("A", eo); lk.Props.Put("B", wa);
                    ends.Add(new[] { lo, wr });
                }
                // The arm's elbow is the midpoint of its two link origins, and its wrist is the
                // midpoint of its two wrist points, one per arm in the order C1 to C3.
                elb.Add(PinAt(b, "E" + ci + "_" + r.Key, Enumerable.Range(0, 3).Select(i => (ends[0][0][i] + ends[1][0][i]) / 2).ToArray(), bo));
                wright.Add(PinAt(pl, "W" + ci + "_" + r.Key, Enumerable.Range(0, 3).Select(i => (ends[0][1][i] + ends[1][1][i]) / 2).ToArray(), bo));
            }
            Rec fl = kid["FLANGE_I"];
            // both flanges go under the platform
            foreach (string wn in new[] { "FLANGE_O", "FLANGE_I" })
                if (kid.ContainsKey(wn) && kid[wn].Parent != pl) edits.Add(new[] { "parent", kid[wn].Key, pl.Key });
            // fr holds the base z axis in the flange's own axes, one dot product per flange
            // column.
            double[] fr = Enumerable.Range(0, 3).Select(i => dot(col(fl, i), zr)).ToArray();
            Comp pj = NewComp("Joint", fl.Key);
            pj.Props.Put("Object", fl.Key); pj.Props.Put("JointType", "revolute"); pj.Props.Put("Axis", OwnDir(fl.World, fr));
            // The joints list now holds the three arm joints followed by the platform joint, in
            // that order.
            joints.Add(pj);
            // the JOINT and ZOOM shaft: two links between the root and the platform, in opposite directions
            if (kid.ContainsKey("JOINT") && kid.ContainsKey("ZOOM"))
            {
                double[] pp = col(r, 0);                 // the base's x axis
                // The shaft runs from the JOINT record's position to the platform's position.
                double[] shaft = wp(kid["JOINT"]), foot = ph;
                string ps = PinAt(r, "Shaft_" + r.Key, shaft, pp);       // the shaft's point, at the root
                string pf = PinAt(pl, "ShaftFoot_" + r.Key, foot, pp);   // and the platform's
                Comp pc = NewComp("Link", kid["JOINT"].Key);
                pc.Props.Put("Object", kid["JOINT"].Key); pc.Props.Put("A", ps); pc.Props.Put("B", pf);
                Comp pn = NewComp("Link", kid["ZOOM"].Key);
                // ZOOM uses the same two points as JOINT with A and B swapped.
                pn.Props.Put("Object", kid["ZOOM"].Key); pn.Props.Put("A", pf); pn.Props.Put("B", ps);
            }
            Comp cell = NewComp("Robot", r.Key);
            cell.Props.Put("Kinematics", "delta");
            // The Joints, Elbows and Wrists properties are space-separated lists in arm order.
            cell.Props.Put("Joints", string.Join(" ", joints.Select(x => x.Name)));
            cell.Props.Put("Elbows", string.Join(" ", elb)); cell.Props.Put("Wrists", string.Join(" ", wright));
            cell.Props.Put("Platform", pl.Key); cell.Props.Put("Tool", pl.Key); cell.Props.Put("Base", r.Key);
            cell.Props.Put("JointSpeed", 1000); cell.Props.Put("TurnSpeed", 720);
            // the pins a program drives: the targets, the move and stop commands, speed, acceleration and override
            foreach (string[] ta in new[] { new[] { "tX", "TargetX" }, new[] { "tY", "TargetY" }, new[] { "tZ", "TargetZ" }, new[] { "tA", "TargetA" }, new[] { "tB", "TargetB" }, new[] { "tC", "TargetC" } })
            {
                Pin cp = NewPin(r, ta[0]); cp.WriteC = cell; cp.WriteK = ta[1]; cp.T = "num";
            }
            Pin mv = NewPin(r, "MoveCart"); mv.WriteC = cell; mv.WriteK = "Track"; mv.T = "bool";
            Pin rs = NewPin(r, "Reset"); rs.WriteC = cell; rs.WriteK = "Stop"; rs.T = "bool";
            // Speed and Acceleration pass the written value through (a * 1000), so a script value
            // of 0.5 arrives as 500.
            Pin sp = NewPin(r, "Speed"); sp.WriteC = cell; sp.WriteK = "Speed"; sp.WConv = "(a * 1000)"; sp.T = "num";
            Pin ac = NewPin(r, "Acceleration"); ac.WriteC = cell; ac.WriteK = "Accel"; ac.WConv = "(a * 1000)"; ac.T = "num";
            Pin ov = NewPin(r, "Override"); ov.WriteC = cell; ov.WriteK = "Override"; ov.T = "num";
            Pin bu = NewPin(r, "Moving"); bu.Read = new Read { C = cell, Pin = "Busy" }; bu.T = "bool";
            Pin er = NewPin(r, "Error"); er.Read = new Read { C = cell, Pin = "Error" }; er.T = "num";
            string[] cn = new[] { "cX", "cY", "cZ", "cA", "cB", "cC" };
            // cX to cC read the Robot's X, Y, Z, A, B and C outputs in that order.
            for (int i = 0; i < 6; i++) { Pin o = NewPin(r, cn[i]); o.Read = new Read { C = cell, Pin = "XYZABC".Substring(i, 1) }; o.T = "num"; }
            // InWindow compares the robot's Distance with the first CONNECT declaration that targets
            // this robot's Window, else with 1
            string dist = null;
            // Scripts are searched in list order, and only the first matching CONNECT declaration
            // is used.
            foreach (Script b in scripts) foreach (KeyValuePair<string, Decl> d in b.Decls)
                if (dist == null && d.Value.Kind == "CONNECT" && Target(b.Rec, d.Value.Arg, out string ln) == r && ln == "Window") dist = d.Key;
            // InWindow is true while Distance is no more than the named declaration, or no more
            // than 1 when no declaration is found.
            Pin win = NewPin(r, "InWindow"); win.Read = new Read { C = cell, Pin = "Distance", Conv = dist != null ? "(a <= " + dist + ")" : "(a <= 1)" }; win.T = "bool";
        }
    }
    }
}
