/*
 * Builds simulation components (Joint, Cam, Sine, PhysicsControl) from imported scene records and
 * hangs named pins on each record; a pin either writes into a component input or reads a component
 * output through a small conversion expression. Joint is the entry for a motion axis: it hands cam
 * axes to CamAxis, which calls Joint back with a synthesized axis for the master, and it calls
 * Vibration for vibration drives. Belt picks between a velocity belt and IndexBelt. ForceJoint
 * builds force-driven or position-controlled cylinders. Components are collected in Comps and pins
 * in each record's pin table or pinList.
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
        internal partial class Behaviour
        {
            // One prismatic or revolute Joint per axis, plus the pins that drive and read it.
            private Comp Joint(Rec r, AxisInfo chain = null, string pre = "Kin", string bse = null)
            {
                // Only a top-level call checks for a cam. The master axis that CamAxis passes as
                // chain skips this check, so the master cannot re-enter CamAxis.
                if (chain == null)
                {
                    // r.Axis wins over r.VAxis. At least one of them must be non-null, or the .Cam
                    // access throws.
                    AxisInfo ca0 = r.Axis ?? r.VAxis;
                    // cam axis: a master Joint driving a Cam instead of a single Joint
                    if (ca0.Cam != null && ca0.Cam.Pieces.Count > 0) return CamAxis(r, ca0);
                    // A cam with no pieces falls through to a plain joint, and its error text is
                    // kept as a note.
                    if (ca0.Cam != null) Notes.Add(r.Path + ": " + ca0.Cam.Err);
                }
                // A virtual joint (a chain call or no real axis) is not bound to an object or axis
                // direction. It gets near-unbounded limits when unlimited, and its initial
                // Forward/Back inputs come from the parameters.
                bool virt = chain != null || r.Axis == null;
                AxisInfo a = chain ?? r.Axis ?? r.VAxis;
                bool rev = a.Kind == 'r';
                double f = rev ? 57.29577951308232 : 1000.0;
                // Revolute axes use the unit vector of coordinate a.I. Prismatic axes take the
                // first three values of the a.I-th group of four in r.Loc and normalise them.
                double[] L0 = r.Loc; double[] ax = new double[] { 0, 0, 0 }; ax[a.I] = 1.0;
                if (!rev) ax = Unit(new double[] { L0[a.I * 4], L0[a.I * 4 + 1], L0[a.I * 4 + 2] });
                // Source units are turned into component units by f. Example, prismatic with Scale
                // 1, Off 0.2 and D 0.05: scale is 1000 and off is (0.2-0.05)*1000 = 150.
                double scale = a.Scale * f, off = (a.Off - a.D) * f;

                Comp c = NewComp("Joint", bse ?? r.Key);
                if (!virt) c.Props.Put("Object", r.Key);
                c.Props.Put("JointType", rev ? "revolute" : "prismatic");
                if (!virt) c.Props.Put("Axis", ax);
                c.Props.Put("Scale", scale);
                c.Props.Put("Offset", off);
                // Limits are measured from D in the same units. Example: Dl 0.1, Dh 0.3 and D 0.05
                // give Min 50 and Max 250.
                if (a.Limited) { c.Props.Put("Min", (a.Dl - a.D) * f); c.Props.Put("Max", (a.Dh - a.D) * f); }
                else if (virt) { c.Props.Put("Min", -1e12); c.Props.Put("Max", 1e12); }
                // Reads an axis parameter as a number; a missing key gives 0.
                Func<string, double> G = k => { string v; return a.Params.TryGetValue(k, out v) ? F(v, 0) : 0; };
                // A null Drive is looked up as the empty string. Any drive found in VALVES counts
                // as driven and reports its valve kind as the Drive property.
                string valveKind = VALVES.TryGetValue(a.Drive ?? "", out string vk) ? vk : null;
                bool driven = a.Drive == "BitMotor" || a.Drive == "RampedBitMotor" || valveKind != null;
                bool speeder = a.Drive == "MotionCurveMotor";
                // Speed limits are only written when the MaxSpeed parameter is positive. They are
                // multiplied by |scale| so a negative scale cannot make the limit negative.
                if (((a.Drive == "PositioningMotor" || a.Drive == "BitMotor" || a.Drive == "RampedBitMotor"
                    || valveKind != null) || speeder) && G(pre + "MaxSpeed") > 0)
                {
                    c.Props.Put("MaxSpeed", G(pre + "MaxSpeed") * Math.Abs(scale));
                    // MotionCurveMotor reads its acceleration from "MaxAccel" and the other drives
                    // from "Accel". BitMotor never receives MaxAccel.
                    double acc = G(pre + (speeder ? "MaxAccel" : "Accel"));
                    if (a.Drive != "BitMotor" && acc > 0) c.Props.Put("MaxAccel", acc * Math.Abs(scale));
                }
                if (driven) c.Props.Put("Drive", valveKind ?? "forward/back");
                // Inverts the joint transform so pins see source units, and is left null when the
                // transform is identity. Example: off 150 and scale 1000 turn a = 350 into 0.2.
                string conv = Math.Abs(off) < 1e-9 && Math.Abs(scale - 1) < 1e-9 ? null : "((a - " + G6(off) + ") / " + G6(scale) + ")";
                Pin p;
                // Only one pin writes the joint's Value. PositioningMotor uses Target,
                // MotionCurveMotor uses TargetPos, and every other drive uses Actual with Set on.
                if (a.Drive == "PositioningMotor") {
                    p = NewPin(r, pre + "Target"); p.WriteC = c; p.WriteK = "Value"; p.T = "num";
                }
                else if (speeder) {
                    p = NewPin(r, pre + "TargetPos"); p.WriteC = c; p.WriteK = "Value"; p.T = "num";
                }
                else {
                    p = NewPin(r, pre + "Actual"); p.WriteC = c; p.WriteK = "Value"; p.T = "num"; p.Set = true;
                }
                // In the else branch the Actual pin created just above is reused, so that one pin
                // both writes Value and reads Actual.
                p = PinOf(r, pre + "Actual") ?? NewPin(r, pre + "Actual");
                p.Read = new Read { C = c, Pin = "Actual", Conv = conv }; p.T = "num";
                p = NewPin(r, pre + "Axis");
                // Gives the raw axis coordinate: it undoes only f and adds D back, and ignores
                // Scale and Off.
                p.Read = new Read { C = c, Pin = "Actual", Conv = "(a / " + G6(f) + " + " + G6(a.D) + ")" }; p.T = "num";
                p = NewPin(r, pre + "Reached"); p.Read = new Read { C = c, Pin = "Reached" }; p.T = "bool";
                if (a.Drive == "PositioningMotor")
                {
                    p = NewPin(r, pre + "Delta");
                    // Remaining distance, computed as the target Value minus the converted actual.
                    // It is evaluated in script because it refers to the component's own Value by
                    // name.
                    p.Read = new Read { C = c, Pin = "Actual", Conv = "(-(a - " + G6(off) + ") / " + G6(scale) + " + " + c.Name + ".Value)", InScript = true };
                    p.T = "num";
                }
                // A vibration drive replaces the Value input with a sine output.
                if (a.Drive == "VibrationMotor") Vibration(r, c, a);
                p = NewPin(r, pre + "MaxSpeed"); p.WriteC = c; p.WriteK = "SpeedLimit"; p.T = "num";
                // A negative Scale swaps Forward/Back, AtMin/AtMax and the directional inhibits,
                // so the pins keep the source's direction.
                bool neg = a.Scale < 0;
                p = NewPin(r, pre + "Forward"); p.WriteC = c; p.WriteK = neg ? "Back" : "Forward"; p.T = "bool";
                p = NewPin(r, pre + "Back"); p.WriteC = c; p.WriteK = neg ? "Forward" : "Back"; p.T = "bool";
                p = NewPin(r, pre + "AtFront"); p.Read = new Read { C = c, Pin = neg ? "AtMin" : "AtMax" }; p.T = "bool";
                p = NewPin(r, pre + "AtBack"); p.Read = new Read { C = c, Pin = neg ? "AtMax" : "AtMin" }; p.T = "bool";
                foreach (string[] w in new[] { new[] { "Inhibit", "Inhibit" }, new[] { "InhibitPos", neg ? "InhibitNeg" : "InhibitPos" }, new[] { "InhibitNeg", neg ? "InhibitPos" : "InhibitNeg" } })
                { p = NewPin(r, pre + w[0]); p.WriteC = c; p.WriteK = w[1]; p.T = "bool"; }
                p = NewPin(r, pre + "Speed");
                p.Read = new Read { C = c, Pin = "Speed", Conv = "(a / " + G6(scale) + ")" }; p.T = "num";
                // Only virtual joints preset Forward or Back from parameters. The preset is
                // skipped when the drive isn't driven, when Inhibit is TRUE, or when the pin name
                // is listed in touchedBy for this record.
                if (virt)
                {
                    HashSet<string> tb; if (!touchedBy.TryGetValue(r, out tb)) tb = new HashSet<string>();
                    string v; bool inhibited = a.Params.TryGetValue(pre + "Inhibit", out string iv) && (iv ?? "").ToUpperInvariant() == "TRUE";
                    if (driven && !inhibited && !tb.Contains(pre + "Forward") && a.Params.TryGetValue(pre + "Forward", out v))
                        if ((v ?? "").ToUpperInvariant() == "TRUE") c.Inputs.Put(neg ? "Back" : "Forward", "1");
                    if (driven && !inhibited && !tb.Contains(pre + "Back") && a.Params.TryGetValue(pre + "Back", out v))
                        if ((v ?? "").ToUpperInvariant() == "TRUE") c.Inputs.Put(neg ? "Forward" : "Back", "1");
                }
                return c;
            }

            // A master Joint driving a Cam, with the axis' own Joint following the cam output.
            private Comp CamAxis(Rec r, AxisInfo a)
            {
                CamInfo cm = a.Cam;
                // The master runs in raw source units shifted by -Reset.
                double ret = a.Reset;
                // the master axis, shifted by -Reset
                AxisInfo m = new AxisInfo { Kind = 'v', I = 0, Scale = 0.001, Off = 0, Limited = a.Limited,
                                            Dl = a.Lo * 0.001, Dh = a.Hi * 0.001, D = ret * 0.001, Drive = a.Drive, Params = a.Params };
                // Traced through Joint: kind 'v' is non-revolute, so f is 1000 and scale is
                // 0.001*1000 = 1. Offset becomes -Reset and the limits become Lo-Reset and
                // Hi-Reset. A non-null chain keeps Joint from recursing into CamAxis.
                Comp master = Joint(r, m, "Kin", r.Key + "_Master");
                // A driven master gets zero offset. Otherwise, with a non-zero Reset and no Value
                // input yet set, the master's Value starts at Reset.
                if (master.Props.Has("Drive")) master.Props.Put("Offset", 0.0);
                else if (Math.Abs(ret) > 1e-12 && !master.Inputs.Has("Value")) master.Inputs.Put("Value", G6(ret));
                Comp cam = NewComp("Cam", r.Key + "_Cam");
                // One profile line per piece, written as "Shape DX DY".
                cam.Props.Put("Profile", string.Join("\n", cm.Pieces.Select(q => q.Shape + " " + q.DX + " " + q.DY)));
                // "restart" is never written; only other repeat modes are stored.
                if (cm.Repeat != "restart") cam.Props.Put("Repeat", cm.Repeat);
                // MasterStart is measured from Reset, matching the master's shifted coordinate.
                if (Math.Abs(cm.X0 - ret) > 1e-12) cam.Props.Put("MasterStart", cm.X0 - ret);
                if (Math.Abs(cm.Y0) > 1e-12) cam.Props.Put("OutStart", cm.Y0);
                // "@Name.Pin" wires the cam's Master input to the master joint's Actual output.
                cam.Inputs.Put("Master", "@" + master.Name + ".Actual");
                Pin pp = NewPin(r, "KinGearBoxOut"); pp.Read = new Read { C = cam, Pin = "Out" }; pp.T = "num";
                if (cm.Err != "") Notes.Add(r.Path + ": " + cm.Err);
                // Without a real axis only the master and the cam exist. Either way, the master is
                // what the caller receives.
                if (r.Axis == null) return master;
                // the follower's own axis is driven off the cam output in native units
                bool rev = a.Kind == 'r';
                double f = rev ? 57.29577951308232 : 1000.0;
                double[] L0 = r.Loc; double[] ax = new double[] { 0, 0, 0 }; ax[a.I] = 1.0;
                if (!rev) ax = Unit(new double[] { L0[a.I * 4], L0[a.I * 4 + 1], L0[a.I * 4 + 2] });
                // Repeats Joint's geometry and units for the follower, but with no limits and with
                // Value taken from the cam output.
                Comp j = NewComp("Joint", r.Key);
                j.Props.Put("Object", r.Key);
                j.Props.Put("JointType", rev ? "revolute" : "prismatic");
                j.Props.Put("Axis", ax);
                j.Props.Put("Scale", a.Scale * f);
                j.Props.Put("Offset", (a.Off - a.D) * f);
                j.Props.Put("Min", -1e12); j.Props.Put("Max", 1e12);
                j.Inputs.Put("Value", "@" + cam.Name + ".Out");
                pp = NewPin(r, "KinAxis");
                pp.Read = new Read { C = j, Pin = "Actual", Conv = "(a / " + G6(f) + " + " + G6(a.D) + ")" }; pp.T = "num";
                return master;
            }

            // A Sine component drives the joint's value.
            private void Vibration(Rec r, Comp j, AxisInfo a)
            {
                // Missing parameters give 0, so amplitude, frequency or phase default to zero.
                Func<string, double> G = k => { string v; return a.Params.TryGetValue(k, out v) ? F(v, 0) : 0; };
                Comp sw = NewComp("Sine", r.Key + "_Swing");
                sw.Props.Put("Amplitude", G("KinAmplitude"));
                sw.Props.Put("Frequency", G("KinFrequency"));
                // Phase is converted from radians to degrees.
                sw.Props.Put("Phase", G("KinPhaseOffset") * 180.0 / Math.PI);
                // Replaces any Value input that Joint set on the joint.
                j.Inputs.Put("Value", "@" + sw.Name + ".Out");
            }

            /// <summary>
            /// Drops Accel from a PhysicsControl when SurfaceVelocity is the key written directly;
            /// every other case is left untouched.
            /// </summary>
            private static void Direct(Comp c, string k) { if (c.Type == "PhysicsControl" && k == "SurfaceVelocity") c.Props.Drop("Accel"); }

            private void Belt(Rec r, XElement pc, XElement sd)
            {
                Dictionary<string, string> prm = new Dictionary<string, string>();
                // Maps each Param's Name to its Value. A missing Name is stored under the empty
                // key, and a later duplicate overwrites an earlier one.
                if (sd != null) foreach (XElement q in sd.Descendants("Param")) prm[A(q, "Name") ?? ""] = A(q, "Value");
                Func<string, double> G = k => { string v; return prm.TryGetValue(k, out v) ? F(v, 0) : 0; };
                double vmax = G("ConvMaxSpeed");
                // ConvMaxSpeed outside (0, 5] falls back to the element's Speed attribute, and a
                // zero result becomes 1.0. Example: ConvMaxSpeed 8 with Speed 0 gives 1.0.
                if (vmax <= 0 || vmax > 5) vmax = F(A(pc, "Speed"), 0);
                if (vmax == 0) vmax = 1.0;
                // Positioning belts are built by IndexBelt with the same parameter reader and
                // speed.
                if (sd != null && A(sd, "Type") == "PositioningSpeedMotor") { IndexBelt(r, G, vmax); return; }
                Comp c = NewComp("PhysicsControl", r.Key);
                c.Props.Put("Object", r.Key);
                // Scale 1000 pairs with the "(a / 1000)" conversions on the read pins.
                c.Props.Put("Scale", 1000);
                // Acceleration is capped at 50 before scaling, so 80 is stored as 50000.
                if (G("ConvAccel") > 0) c.Props.Put("Accel", Math.Min(G("ConvAccel"), 50) * 1000);
                c.Inputs.Put("SurfaceVelocity", G6(vmax));
                // The velocity is preset but disabled; ConvForward switches it on through the
                // enable input.
                c.Inputs.Put("SurfaceVelocityEnabled", "0");
                c.VMax = G6(vmax);

                Pin p = NewPin(r, "ConvForward"); p.WriteC = c; p.WriteK = "SurfaceVelocityEnabled"; p.T = "bool";
                p = NewPin(r, "ConvBack"); p.WriteC = c; p.WriteK = "Backward"; p.T = "bool";
                // Speed both writes the velocity and reads the actual speed. Its EnableC/EnableK
                // point at the same enable input that ConvForward writes.
                p = NewPin(r, "Speed"); p.WriteC = c; p.WriteK = "SurfaceVelocity"; p.T = "num";
                p.Read = new Read { C = c, Pin = "Speed", Conv = "(a / 1000)" };
                p.EnableC = c; p.EnableK = "SurfaceVelocityEnabled";

                p = NewPin(r, "ConvActualSpeed"); p.Read = new Read { C = c, Pin = "Speed", Conv = "(a / 1000)" }; p.T = "num";
                p = NewPin(r, "ConvActualPos"); p.Read = new Read { C = c, Pin = "Position", Conv = "(a / 1000)" }; p.T = "num";
            }

            private void IndexBelt(Rec r, Func<string, double> G, double vmax)
            {
                Comp c = NewComp("PhysicsControl", r.Key);
                c.Props.Put("Object", r.Key);
                c.Props.Put("Mode", "position");
                c.Props.Put("Scale", 1000);
                // Takes the smaller positive value of ConvMaxAccel and ConvMaxDecel, capped at 50,
                // or 0 when neither is positive. Example: 20 and 0 give 20; 80 and 60 give 50.
                double acc = Math.Min(new[] { G("ConvMaxAccel"), G("ConvMaxDecel") }.Where(x => x > 0).DefaultIfEmpty(0).Min(), 50);
                if (acc > 0) c.Props.Put("Accel", Math.Min(acc, 50) * 1000);
                c.Inputs.Put("SurfaceVelocity", G6(vmax));
                // The initial target is the remaining distance, ConvTargetPos minus ConvActualPos.
                c.Inputs.Put("Target", G6(G("ConvTargetPos") - G("ConvActualPos")));
                c.VMax = G6(vmax);
                Pin p = NewPin(r, "ConvTargetPos"); p.WriteC = c; p.WriteK = "Target"; p.T = "num";
                p = NewPin(r, "ConvMaxSpeed"); p.WriteC = c; p.WriteK = "SurfaceVelocity"; p.T = "num";
                p = NewPin(r, "ConvReached"); p.Read = new Read { C = c, Pin = "Reached" }; p.T = "bool";
                p = NewPin(r, "ConvActualSpeed"); p.Read = new Read { C = c, Pin = "Speed", Conv = "(a / 1000)" }; p.T = "num";
                p = NewPin(r, "ConvActualPos"); p.Read = new Read { C = c, Pin = "Position", Conv = "(a / 1000)" }; p.T = "num";
            }

            // A Dynamic body outside the source with a TrackCar interactor is a car.
            private static bool IsCar(Rec r)
            {
                return r.Body == "Dynamic" && !r.InSource
                      && Kids(r.Item, "Interactor").Any(i => A(i, "ActionElement") == "TrackCar");
            }
            /// <summary>
            /// Pre-order walk that yields r, then each child's subtree depth-first.
            /// </summary>
            private static IEnumerable<Rec> Sub(Rec r) { yield return r; foreach (Rec c in r.Kids) foreach (Rec d in Sub(c)) yield return d; }

            private Comp ForceJoint(Rec r, Rec partner, double[] ax, XElement c, bool isA, double x0, int k, Rec owner)
            {
                // Needs a ForceDrive child; DriveParam values are read through FloatOr0, and the
                // last of any duplicate names wins.
                XElement d = c.Element("ForceDrive");
                string ty = A(d, "Type") ?? "";
                Dictionary<string, double> prm = new Dictionary<string, double>();
                foreach (XElement q in d.Elements("DriveParam")) prm[A(q, "Name") ?? ""] = FloatOr0(A(q, "Value"));
                Func<string, double, double> G = (n, dflt) => prm.TryGetValue(n, out double v) ? v : dflt;
                // local axis to world
                double[] ax2 = isA ? ax.Select(x => -x).ToArray() : ax.ToArray();
                // isA flips the axis. The axis is then rotated into world space by the upper 3x3
                // of the partner's World matrix, laid out in groups of four.
                double[] w = partner.World;
                double[] wx = new double[3];
                for (int j = 0; j < 3; j++) wx[j] = w[j * 4] * ax2[0] + w[j * 4 + 1] * ax2[1] + w[j * 4 + 2] * ax2[2];

                // Built directly rather than through NewComp, and added to Comps explicitly on
                // each return path.
                Comp cx1 = new Comp { Type = "Joint", Name = Name(r.Key) };
                cx1.Props.Put("Object", r.Key);
                cx1.Props.Put("JointType", "prismatic");
                cx1.Props.Put("Axis", Unit(wx));
                cx1.Props.Put("Scale", 1000.0);
                XElement lm = Kids(c, "Axis").FirstOrDefault(e => A(e, "I") == null || A(e, "I") == k.ToString(IC));
                if (lm != null && A(lm, "Use") == "Limited Axis")
                {
                    double lo = FloatOr0(A(lm, "Lower")), hi = FloatOr0(A(lm, "Upper"));
                    // Limits are ordered and made relative to x0. Example: Lower 0.3, Upper 0.1
                    // and x0 0.1 give Min 0 and Max 200.
                    cx1.Props.Put("Min", (Math.Min(lo, hi) - x0) * 1000);
                    cx1.Props.Put("Max", (Math.Max(lo, hi) - x0) * 1000);
                }
                XElement mass = r.Item.Element("Mass");
                // A missing or zero mass is treated as 1.
                double m = mass != null ? FloatOr0(A(mass, "Mass")) : 0; if (m == 0) m = 1.0;
                string nm = A(c, "Name") ?? "";

                // PID and cascaded drives become position-controlled joints with target and
                // position pins, and take no force or valve settings.
                if (ty.Contains("PID") || ty.Contains("Cascaded"))
                {
                    if (G("Vel", 0) > 0) cx1.Props.Put("MaxSpeed", prm["Vel"] * 1000);
                    if (G("Acc", 0) > 0) cx1.Props.Put("MaxAccel", prm["Acc"] * 1000);
                    Comps.Add(cx1);
                    foreach (string pn in new[] { "JointTarget", "Joint_TGT_POS" })
                    { Pin tp = NewPin(owner, pn); tp.WriteC = cx1; tp.WriteK = "Value"; tp.T = "num"; }
                    Pin lp = NewPin(owner, "JointLeadPos"); lp.Read = new Read { C = cx1, Pin = "Actual", Conv = "(a / 1000)" }; lp.T = "num";
                    lp = NewPin(owner, nm + "_Position"); lp.Read = new Read { C = cx1, Pin = "Actual", Conv = "(a / 1000)" }; lp.T = "num";
                    return cx1;
                }
                cx1.Props.Put("Drive", "force");
                // The first matching substring wins, in the order shown; no match gives "none".
                string valve = ty.Contains("SingleAction") ? "single-acting" : ty.Contains("Bistable") ? "bistable"
                    : ty.Contains("Monostable") ? "monostable" : ty.Contains("Locked") ? "5/3 locked"
                    : ty.Contains("Free") ? "5/3 free" : "none";
                cx1.Props.Put("Valve", valve);
                if (valve != "none")
                {
                    // The bore comes from the extend diameters and the rod from the retract ones.
                    // Example: ExtendMaxDia 0.05, RetractMinDia 0.02 and the other defaults give
                    // bore 50 and rod sqrt(0.0025-0.0021)*1000 = 20.
                    double bore = Math.Sqrt(Math.Max(0, Math.Pow(G("ExtendMaxDia", HOLD_GAP), 2) - Math.Pow(G("ExtendMinDia", 0), 2)));
                    double rin = Math.Max(0, Math.Pow(G("RetractMaxDia", bore), 2) - Math.Pow(G("RetractMinDia", 0), 2));
                    cx1.Props.Put("Bore", bore * 1000);
                    cx1.Props.Put("RodDiameter", Math.Sqrt(Math.Max(0, bore * bore - rin)) * 1000);
                    // The Pressure parameter is divided by 100000, so the default 600000 gives 6.
                    // The JointPressure pin applies the same division.
                    cx1.Props.Put("Pressure", G("Pressure", 600000) / 100000);
                    if (valve == "single-acting") cx1.Props.Put("ReturnForce", G("SpringForce", 0));
                }
                cx1.Props.Put("Mass", m);
                XElement sp = root.Descendants("SimulationProperties").FirstOrDefault();
                double cl = 0, ca = 0;
                // Both global damping attributes must parse, but only the linear one is used.
                bool csh = sp != null && double.TryParse(A(sp, "GlobalCoeffLinearDamping"), NumberStyles.Float, IC, out cl)
                        && double.TryParse(A(sp, "GlobalCoeffAngularDamping"), NumberStyles.Float, IC, out ca);
                // Example: Damping 2, mass 3 and linear coefficient 0.5 give 2 + 3*0.5 = 3.5; the
                // coefficient is clamped to [0, 1].
                double cexp = G("Damping", 0) + (csh ? m * Math.Min(1, Math.Max(0, cl)) : 0);
                if (cexp > 0) cx1.Props.Put("Damping", cexp);
                if (ty == "SpringWithLimitStop")
                {
                    cx1.Props.Put("Spring", G("SpringRate", 0));
                    // PreLoad adds SpringRate*x0, and SpringUntil is StartPoint measured from x0
                    // in scaled units.
                    cx1.Props.Put("PreLoad", G("PreLoad", 0) + G("SpringRate", 0) * x0);
                    cx1.Props.Put("SpringUntil", (G("StartPoint", 0) - x0) * 1000);
                }
                Comps.Add(cx1);
                Pin px2 = NewPin(owner, "JointMoveOut"); px2.WriteC = cx1; px2.WriteK = "Forward"; px2.T = "bool";
                px2 = NewPin(owner, "JointMoveIn"); px2.WriteC = cx1; px2.WriteK = "Back"; px2.T = "bool";
                px2 = NewPin(owner, "JointPressure"); px2.WriteC = cx1; px2.WriteK = "SetPressure"; px2.T = "num"; px2.WConv = "(a / 100000)";
                px2 = NewPin(owner, nm + "_Force"); px2.WriteC = cx1; px2.WriteK = "Force"; px2.T = "num";
                px2 = NewPin(owner, "JointIsOut"); px2.Read = new Read { C = cx1, Pin = "AtMax" }; px2.T = "bool";
                // The same pin object is also stored under the name-prefixed key.
                owner.Pins[nm + "_IsOut"] = px2;
                px2 = NewPin(owner, "JointIsIn"); px2.Read = new Read { C = cx1, Pin = "AtMin" }; px2.T = "bool";
                owner.Pins[nm + "_IsIn"] = px2;
                px2 = NewPin(owner, nm + "_Velocity"); px2.Read = new Read { C = cx1, Pin = "Speed", Conv = "(a / 1000)" }; px2.T = "num";
                px2 = NewPin(owner, nm + "_Position"); px2.Read = new Read { C = cx1, Pin = "Actual", Conv = "(a / 1000)" }; px2.T = "num";

                return cx1;
            }

            // Registers a pin definition under a unique name, suffixing _2, _3, ... on collisions.
            private string PinAt(Rec rec, string bse, double[] at, double[] axis)
            {
                string u = Ident(bse), n = u;
                // Counts up until the name is free. Example: if "Foo" and "Foo_2" are taken, the
                // result is "Foo_3".
                for (int i = 2; pinList.Any(q => q.Name == n); i++) n = u + "_" + i;
                pinList.Add(new PinDef { Name = n, Node = rec.Key, At = at, Axis = axis });
                return n;
            }
        }
    }
}
