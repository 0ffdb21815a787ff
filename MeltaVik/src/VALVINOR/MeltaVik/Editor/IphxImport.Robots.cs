/*
 * Converts one robot controller element into a Robot component that drives the robot's Joint
 * components, plus a Structured Text Script component that runs its programs. RobotRc first
 * gathers the controller's parameters and resolves each axis to a Joint, stopping for the whole
 * robot at the first axis without one. It then maps actuators and sensors either to pins or to the
 * inputs and outputs of other scripts, and adds handshake pins. Writing the script's Code is
 * queued on robotJobs, so it happens only when that list's jobs run, and then it reads other
 * scripts' Code. Ref gives the binding text for a read, and converted reads share one Expression
 * block through exprs.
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
    {
        internal partial class Behaviour
        {
            // ================================================================= ROBOT ==

            // A robot's programs become one CASE over a step counter in a generated script:
            // step = program * 1000 + command, and step 0 is idle.
            private void RobotRc(Rec r, XElement mc)
            {
                // The record's path; every note about this robot names it.
                string where = r.Path;
                // Parameters are keyed by their Key attribute, and a missing Key becomes the empty
                // string. When two parameters share a key, the later one overwrites the earlier.
                var prm = new Dictionary<string, string>();
                foreach (XElement paramEl in Kids(mc, "Parameter"))
                    prm[A(paramEl, "Key") ?? ""] = A(paramEl, "Value");
                // Returns null for an absent key, so callers can chain defaults through Or.
                Func<string, string> parameter = k =>
                {
                    string value;
                    return prm.TryGetValue(k, out value) ? value : null;
                };

                // every axis has to drive a Joint, else the robot is left out
                string pinName;
                // The joints are kept in axis order, and list index j later becomes the target
                // TargetJ(j+1).
                var joints = new List<Tuple<Rec, Comp>>();
                // Axes are read from axis[0].path upward and stop at the first absent index, with
                // at most 64. For example, if axis[0] to axis[5] exist and axis[6] does not, the
                // robot gets six joints. A gap at axis[2] stops the loop at two joints even when
                // axis[3] exists.
                for (int axisNo = 0; axisNo < 64; axisNo++)
                {
                    string path = parameter("axis[" + axisNo.ToString() + "].path");
                    if (path == null)
                        break;
                    Rec axisRec = Target(r, path, out pinName);
                    Pin axisPin = PinOf(axisRec, pinName);
                    // The joint is the component that the axis pin writes into, and a pin that
                    // cannot write yields no joint.
                    Comp joint = axisPin != null && axisPin.CanWrite ? axisPin.WriteC : null;
                    // A single unusable axis drops the whole robot. Nothing has been created by
                    // this point, because components are made only after the loop. Axis must be
                    // set, since poseOf needs its scale, offset and kind.
                    if (joint == null || joint.Type != "Joint" || axisRec.Axis == null)
                    {
                        Notes.Add("robot " + where + ": axis " + axisNo.ToString() + " (" + path + ") has no Joint - the robot is left out");
                        return;
                    }
                    joints.Add(Tuple.Create(axisRec, joint));
                }
                // A controller with no axis parameters at all is skipped without a note.
                if (joints.Count == 0)
                    return;

                // Each joint record's KinActual and KinTarget pins get NoWrite when present, and
                // records without them are left unchanged.
                foreach (Tuple<Rec, Comp> jointEntry in joints)
                {
                    foreach (string kin in new[] { "KinActual", "KinTarget" })
                    {
                        Pin kinPin;
                        if (jointEntry.Item1.Pins.TryGetValue(kin, out kinPin))
                            kinPin.NoWrite = true;
                    }
                }

                // The tool name comes from the CurrentTool parameter, then the CurrentTool
                // attribute, then the empty string. A Tool with that name is preferred, otherwise
                // the first Tool is used.
                string toolName = Or(parameter("CurrentTool"), Or(A(mc, "CurrentTool"), ""));
                XElement tool = Kids(mc, "Tool").FirstOrDefault(t => A(t, "Name") == toolName)
                             ?? Kids(mc, "Tool").FirstOrDefault();
                // A tool with no Path gives no toolRec, so the Tool property is not set.
                Rec toolRec = tool != null && !string.IsNullOrEmpty(A(tool, "Path")) ? Resolve(r, A(tool, "Path")) : null;
                // Program elements without children are dropped, so program number i+1 always
                // refers to progs[i] among non-empty programs only.
                List<XElement> progs = Kids(mc, "Program").Where(p => p.Elements().Any()).ToList();
                // JointMoves is set when any Coords of type Axes appears anywhere in any program.
                bool jointMoves = progs.Any(p => p.Descendants("Coords").Any(co => A(co, "Type") == "Axes"));

                Comp robot = NewComp("Robot", r.Key);
                string robotName = robot.Name;
                robot.Props.Put("Joints", string.Join(" ", joints.Select(j => j.Item2.Name)));
                robot.Props.Put("Base", r.Key);
                if (toolRec != null)
                    robot.Props.Put("Tool", toolRec.Key);
                // The Orientation is "full" only with six or more joints; fewer joints give "about
                // Z".
                robot.Props.Put("Orientation", joints.Count >= 6 ? "full" : "about Z");
                if (jointMoves)
                    robot.Props.Put("JointMoves", true);
                robot.Props.Put("Solver", "auto");
                robot.Props.Put("Angles", "Z Y X");

                // The script stays empty until the queued job writes its Code.
                Comp rc = NewComp("Script", "RC_" + r.Key);
                rc.Props.Put("Language", "Structured Text");
                rc.Props.Put("Code", "");

                // acts maps an actuator name to ("pin", pin, null) for a direct write, or to
                // ("out", null, output name) for a new output of this script. sens maps a sensor
                // name to (read expression, null, null), or to (null, script, pin name) for
                // another script's output.
                var acts = new Dictionary<string, Tuple<string, Pin, string>>();
                var sens = new Dictionary<string, Tuple<string, Script, string>>();
                var outs = new List<string>();
                // The source is Comp.Pin. When the read has a conversion, ReplaceFirst is applied
                // to the conversion with "a" and that source.
                Func<Pin, string> readExpr = p =>
                {
                    string src = p.Read.C.Name + "." + p.Read.Pin;
                    if (p.Read.Conv == null)
                        return src;
                    return ReplaceFirst(p.Read.Conv, "a", src);
                };

                foreach (XElement actEl in Kids(mc, "Actuator"))
                {
                    string actPin;
                    Rec actRec = Target(r, A(actEl, "Path") ?? "", out actPin);
                    Pin pin = PinOf(actRec, actPin);
                    // The script fallback is looked for only when the actuator's pin is missing or
                    // cannot be written: a script on the same record that declares an INPUT of
                    // that name.
                    Script inScript = (pin == null || !pin.CanWrite) && actRec != null
                        ? scripts.FirstOrDefault(s => s.Rec == actRec && s.Decls.Has(actPin) && s.Decls.Get(actPin).Kind == "INPUT")
                        : null;
                    if (pin != null && pin.CanWrite)
                    {
                        acts[A(actEl, "Name") ?? ""] = Tuple.Create("pin", pin, (string)null);
                    }
                    else if (inScript != null)
                    {
                        // The other script's input takes its value from this new boolean output,
                        // so S and R commands drive it by setting the output. An actuator that
                        // matches neither case stays out of acts, and its commands become skipped
                        // steps.
                        string outName = Ident(Or(A(actEl, "Name"), actPin));
                        outs.Add(outName);
                        acts[A(actEl, "Name") ?? ""] = Tuple.Create("out", (Pin)null, outName);
                        inScript.Decls.Get(actPin).Src = rc.Name + "." + outName;
                    }
                }

                foreach (XElement senEl in Kids(mc, "Sensor"))
                {
                    string senPin;
                    Rec senRec = Target(r, A(senEl, "Path") ?? "", out senPin);
                    Pin pin = PinOf(senRec, senPin);
                    // Sensors mirror the actuators: a pin without a Read falls back to a script
                    // OUTPUT of the same name, and sensorRef checks that output again when the
                    // code is built.
                    Script outScript = (pin == null || pin.Read == null) && senRec != null
                        ? scripts.FirstOrDefault(s => s.Rec == senRec && s.Decls.Has(senPin) && s.Decls.Get(senPin).Kind == "OUTPUT")
                        : null;
                    if (pin != null && pin.Read != null)
                        sens[A(senEl, "Name") ?? ""] = Tuple.Create(readExpr(pin), (Script)null, (string)null);
                    else if (outScript != null)
                        sens[A(senEl, "Name") ?? ""] = Tuple.Create((string)null, outScript, senPin);
                }

                // the controller's handshake: inputs written into the script, outputs read from it
                foreach (string[] io in new[] { new[] { "AutoEnable", "bool" }, new[] { "AutoStart", "bool" }, new[] { "AutoTgtProg", "str" }, new[] { "Speed", "num" } })
                {
                    // These handshake inputs are pins on the controller record that write into the
                    // script variable of the same name, with the given type.
                    Pin pin = NewPin(r, io[0]);
                    pin.WriteC = rc;
                    pin.WriteK = io[0];
                    pin.T = io[1];
                }
                foreach (string[] io in new[] { new[] { "AutoReady", "bool" }, new[] { "AutoBusy", "bool" }, new[] { "AutoCurProg", "str" }, new[] { "Moving", "bool" } })
                {
                    Pin pin = NewPin(r, io[0]);
                    // These handshake outputs are pins that read the script variable of the same
                    // name.
                    pin.Read = new Read { C = rc, Pin = io[0] };
                    pin.T = io[1];
                }
                // Override goes straight to the Robot component and not through the script.
                Pin overridePin = NewPin(r, "Override");
                overridePin.WriteC = robot;
                overridePin.WriteK = "Override";
                overridePin.T = "num";

                // a pose as target assignments: joint targets ("J") or a cartesian target ("C")
                Func<XElement, Tuple<List<string>, string>> poseOf = coords =>
                {
                    var values = new Dictionary<int, double>();
                    foreach (XElement coord in coords.Elements("Coord"))
                    {
                        string text = A(coord, "Value");
                        double parsed;
                        // Values are keyed by the Coord's No, truncated to an integer, and the
                        // last duplicate wins. The texts nan and inf become NaN, so the whole pose
                        // is rejected. Any other unparsable text becomes 0.
                        values[(int)FloatOr0(A(coord, "No"))] = text == "nan" || text == "-nan" || text == "inf" || text == "-inf"
                            ? double.NaN
                            : double.TryParse(text, NumberStyles.Float, IC, out parsed) ? parsed : 0;
                    }
                    if (values.Values.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
                        return Tuple.Create((List<string>)null, (string)null);

                    // A coordinate number that is not present reads as 0.
                    Func<int, double> at = k =>
                    {
                        double found;
                        return values.TryGetValue(k, out found) ? found : 0;
                    };
                    var lines = new List<string>();
                    if (A(coords, "Type") == "Axes")
                    {
                        // At most six joint targets are written, from coordinates 0 to 5. Each
                        // value is scaled, offset and reduced by D, then turned from radians to
                        // degrees for rotary axes, or multiplied by 1000 otherwise. For example, a
                        // rotary value of 1.5708 with Scale 1 and Off and D at 0 gives about 90.
                        for (int j = 0; j < Math.Min(6, joints.Count); j++)
                        {
                            AxisInfo axis = joints[j].Item1.Axis;
                            double unit = axis.Kind == 'r' ? 180 / Math.PI : 1000;
                            lines.Add(robotName + ".TargetJ" + (j + 1).ToString() + " := " + G6((at(j) * axis.Scale + axis.Off - axis.D) * unit) + ";");
                        }
                        return Tuple.Create(lines, "J");
                    }

                    // orientation quaternion -> rotation matrix -> Z Y X angles
                    double qx = at(3);
                    double qy = at(4);
                    double qz = at(5);
                    double qw = at(6);
                    double norm = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                    // This guards the division. An all-zero quaternion stays zero, which makes m
                    // the identity matrix and all three angles 0.
                    if (norm == 0)
                        norm = 1;
                    qx /= norm;
                    qy /= norm;
                    qz /= norm;
                    qw /= norm;
                    // The rotation matrix is stored row by row, so m[6] is row 3, column 1.
                    double[] m =
                    {
                        1 - 2 * (qy * qy + qz * qz), 2 * (qx * qy - qz * qw),     2 * (qx * qz + qy * qw),
                        2 * (qx * qy + qz * qw),     1 - 2 * (qx * qx + qz * qz), 2 * (qy * qz - qx * qw),
                        2 * (qx * qz - qy * qw),     2 * (qy * qz + qx * qw),     1 - 2 * (qx * qx + qy * qy)
                    };
                    // The clamp keeps rounding just beyond ±1 from turning Asin into NaN.
                    double pitch = Math.Asin(Math.Max(-1, Math.Min(1, -m[6])));
                    double yaw, roll;
                    // When cos(pitch) is near zero, yaw and roll cannot be separated, so roll is
                    // fixed at 0 and yaw is taken from m[1] and m[4]. For example, the quaternion
                    // (0,0,0,1) gives pitch 0, yaw Atan2(0,1) = 0 and roll 0.
                    if (Math.Abs(Math.Cos(pitch)) > 1e-9)
                    {
                        yaw = Math.Atan2(m[3], m[0]);
                        roll = Math.Atan2(m[7], m[8]);
                    }
                    else
                    {
                        yaw = Math.Atan2(-m[1], m[4]);
                        roll = 0;
                    }
                    double deg = 180 / Math.PI;
                    // A is the rotation about Z, B about Y and C about X, matching the "Z Y X"
                    // Angles property.
                    foreach (Tuple<string, double> t in new[]
                    {
                        Tuple.Create("X", at(0) * 1000), Tuple.Create("Y", at(1) * 1000), Tuple.Create("Z", at(2) * 1000),
                        Tuple.Create("A", yaw * deg), Tuple.Create("B", pitch * deg), Tuple.Create("C", roll * deg)
                    })
                    {
                        lines.Add(robotName + ".Target" + t.Item1 + " := " + G6(t.Item2) + ";");
                    }
                    return Tuple.Create(lines, "C");
                };

                robotJobs.Add(() =>
                {
                    // Returns the condition text, or null when the sensor is unknown. A
                    // script-output sensor counts only if that script has a component whose
                    // current Code declares the name at the start of a line inside VAR_OUTPUT.
                    Func<string, string> sensorRef = name =>
                    {
                        Tuple<string, Script, string> sensor;
                        if (!sens.TryGetValue(name ?? "", out sensor))
                            return null;
                        if (sensor.Item2 == null)
                            return sensor.Item1;
                        Comp comp = sensor.Item2.Comp;
                        if (comp == null)
                            return null;
                        Match varOutput = Regex.Match((string)comp.Props.Get("Code"), "VAR_OUTPUT(.*?)END_VAR", RegexOptions.Singleline);
                        if (!varOutput.Success || !Regex.IsMatch(varOutput.Groups[1].Value, "(?m)^\\s*" + Regex.Escape(sensor.Item3) + "\\s*:"))
                            return null;
                        return comp.Name + "." + sensor.Item3;
                    };

                    // body collects the CASE branches, missing collects unresolved signal names,
                    // and nanPoints counts rejected poses.
                    var body = new List<string>();
                    var missing = new HashSet<string>();
                    int nanPoints = 0;
                    for (int prog = 1; prog <= progs.Count; prog++)
                    {
                        XElement progEl = progs[prog - 1];
                        List<XElement> cmds = progEl.Elements().ToList();
                        // Program 2 starts at step 2000. With three commands in program 1, the
                        // steps are 1000, 1001 and 1002, and step 1002 advances to 0, which also
                        // clears AutoBusy.
                        int firstStep = prog * 1000;
                        body.Add("(* " + (A(progEl, "Name") ?? "").Replace("*", "") + " *)");
                        for (int ci = 0; ci < cmds.Count; ci++)
                        {
                            XElement cmd = cmds[ci];
                            string type = A(cmd, "Type");
                            int step = firstStep + ci;
                            int next = ci + 1 < cmds.Count ? firstStep + ci + 1 : 0;
                            string advance = "step := " + next.ToString() + ";" + (next == 0 ? " AutoBusy := FALSE;" : "");
                            XElement cmdCoords = cmd.Element("Coords");

                            // A move with no Coords reaches the final else branch and only
                            // advances.
                            if ((type == "Ptp" || type == "Lin" || type == "Circ") && cmdCoords != null)
                            {
                                Tuple<List<string>, string> pose = poseOf(cmdCoords);
                                // A rejected pose still takes up its step as a plain advance, so
                                // step numbers and jump targets stay the same.
                                if (pose.Item1 == null)
                                {
                                    nanPoints++;
                                    body.Add(step.ToString() + ": " + advance);
                                    continue;
                                }
                                XElement motion = cmdCoords.Element("Motion");
                                // Only Lin and Circ moves to a cartesian pose are linear. Joint
                                // poses never set Linear or Speed.
                                bool linear = type != "Ptp" && pose.Item2 == "C";
                                // The speed factor comes from SpeedCpTrans, defaults to 1, and 0
                                // is replaced by 1. A factor of 0.5 writes "Speed * 500", so the
                                // default Speed of 0.25 gives 125.
                                double speed = motion != null && A(motion, "SpeedCpTrans") != null ? FloatOr0(A(motion, "SpeedCpTrans")) : 1;
                                if (speed == 0)
                                    speed = 1;
                                var assigns = new List<string>(pose.Item1);
                                if (pose.Item2 == "C")
                                    assigns.Add(robotName + ".Linear := " + (linear ? "TRUE" : "FALSE") + ";");
                                if (linear)
                                    assigns.Add(robotName + ".Speed := Speed * " + G6(1000 * speed) + ";");
                                string call = pose.Item2 == "J" ? "MoveJoints" : "Move";
                                bool wait = A(cmd, "Wait") != "0";
                                // The move is a two-phase handshake. While issued is false and the
                                // robot is not Busy, the step writes the targets, pulses the call
                                // TRUE and sets issued. On later cycles it drops the call and
                                // waits for Done or Error, then clears issued before advancing.
                                // All steps share issued, so it must be false when a step is left.
                                body.Add(step.ToString() + ": IF NOT issued THEN IF NOT " + robotName + ".Busy THEN " + string.Join(" ", assigns) + " " + robotName + "." + call + " := TRUE; issued := TRUE; END_IF");
                                // With Wait="0", the "TRUE OR" makes the step advance on the cycle
                                // after the pulse, without waiting for Done.
                                body.Add("      ELSE " + robotName + "." + call + " := FALSE; IF " + (wait ? "" : "TRUE OR ") + "(" + robotName + ".Done OR " + robotName + ".Error) THEN issued := FALSE; " + advance + " END_IF END_IF");
                                continue;
                            }

                            if (type == "S" || type == "R")
                            {
                                string value = type == "S" ? "TRUE" : "FALSE";
                                Tuple<string, Pin, string> act;
                                if (!acts.TryGetValue(A(cmd, "Signal") ?? "", out act))
                                {
                                    missing.Add(A(cmd, "Signal"));
                                    body.Add(step.ToString() + ": " + advance);
                                }
                                else if (act.Item1 == "pin")
                                {
                                    // writers is shared by everything that claims a target, keyed
                                    // by component and key, and the first claimer owns it. If
                                    // another writer already owns it, the command becomes a plain
                                    // advance and the signal is reported.
                                    string key = act.Item2.WriteC.Name + "\n" + act.Item2.WriteK;
                                    string writer;
                                    if (!writers.TryGetValue(key, out writer))
                                        writers[key] = writer = "robot " + where;
                                    if (writer != "robot " + where)
                                    {
                                        missing.Add(A(cmd, "Signal"));
                                        body.Add(step.ToString() + ": " + advance);
                                    }
                                    else
                                    {
                                        body.Add(step.ToString() + ": " + act.Item2.WriteC.Name + "." + act.Item2.WriteK + " := " + value + "; " + advance);
                                        Direct(act.Item2.WriteC, act.Item2.WriteK);
                                    }
                                }
                                else
                                {
                                    // An actuator mapped to a script output assigns this script's
                                    // own output variable.
                                    body.Add(step.ToString() + ": " + act.Item3 + " := " + value + "; " + advance);
                                }
                            }
                            else if (type == "W" || type == "WN")
                            {
                                // W waits until the sensor is true and WN until it is false. An
                                // unresolved sensor turns the step into a plain advance and adds a
                                // note.
                                string cond = sensorRef(A(cmd, "Signal"));
                                if (cond == null)
                                {
                                    missing.Add(A(cmd, "Signal"));
                                    body.Add(step.ToString() + ": " + advance);
                                }
                                else
                                {
                                    body.Add(step.ToString() + ": IF " + (type == "WN" ? "NOT " : "") + cond + " THEN " + advance + " END_IF");
                                }
                            }
                            else if (type == "Jump" || type == "JN")
                            {
                                // The jump target is a command index within the same program,
                                // clamped to the valid range. For example, target 7 in a
                                // five-command program 1 gives step 1004, and a negative target
                                // gives 1000. JN jumps when the sensor is false and advances
                                // otherwise.
                                int jumpTo = (int)FloatOr0(A(cmd, "JumpTarget"));
                                int jumpStep = firstStep + Math.Max(0, Math.Min(cmds.Count - 1, jumpTo));
                                if (type == "JN")
                                {
                                    string cond = sensorRef(A(cmd, "Signal"));
                                    if (cond == null)
                                    {
                                        missing.Add(A(cmd, "Signal"));
                                        body.Add(step.ToString() + ": " + advance);
                                    }
                                    else
                                    {
                                        body.Add(step.ToString() + ": IF NOT " + cond + " THEN step := " + jumpStep.ToString() + "; ELSE " + advance + " END_IF");
                                    }
                                }
                                else
                                {
                                    body.Add(step.ToString() + ": step := " + jumpStep.ToString() + ";");
                                }
                            }
                            else
                            {
                                // Any other command type is a step that only advances.
                                body.Add(step.ToString() + ": " + advance);
                            }
                        }
                    }

                    // Names are sorted ordinally, and a missing Signal attribute is shown as "?".
                    if (missing.Count > 0)
                        Notes.Add("robot " + where + ": its program uses signals that are not in the model (skipped): "
                                  + string.Join(", ", missing.Select(x => x ?? "?").OrderBy(x => x, StringComparer.Ordinal)));
                    if (nanPoints > 0)
                        Notes.Add("robot " + where + ": " + nanPoints.ToString() + " point(s) of its program are not numbers (nan) - skipped");

                    List<string> names = progs.Select(p => A(p, "Name") ?? "").ToList();
                    // The starting program comes from the CurrentProgram parameter, then the
                    // CurrentProgram attribute, then the first program's name, and is empty when
                    // there are no programs.
                    string current = Or(parameter("CurrentProgram"), Or(A(mc, "CurrentProgram"), names.Count > 0 ? names[0] : ""));
                    // the program starts by itself unless a script of the cell writes its AutoStart
                    string startPin;
                    // Auto-run is off only if some cell script has a CONNECT declaration that
                    // resolves to this record's AutoStart and assigns that declaration in its
                    // body.
                    bool autoRun = !scripts.Any(sc => sc.Decls.Any(d =>
                        d.Value.Kind == "CONNECT"
                        && Regex.IsMatch(sc.Body, "\\b" + Regex.Escape(d.Key) + "\\s*:=")
                        && Target(sc.Rec, d.Value.Arg, out startPin) == r
                        && startPin == "AutoStart"));

                    // Each program name selects the first step of its program, with quotes escaped
                    // as $'. For names A and B, the result is "IF AutoTgtProg = 'A' THEN step :=
                    // 1000; ELSIF AutoTgtProg = 'B' THEN step := 2000;".
                    string dispatch = string.Join(" ", names.Select((n, i) =>
                        "ELSIF AutoTgtProg = '" + n.Replace("'", "$'") + "' THEN step := " + ((i + 1) * 1000).ToString() + ";"));
                    if (dispatch.Length > 0)
                        dispatch = dispatch.Substring(3);       // the first ELSIF becomes IF

                    var code = new List<string>();
                    code.Add("(* Industrial Physics robot program" + (names.Count > 1 ? "s" : "") + " of " + where + " (" + A(mc, "Vendor") + " " + A(mc, "Model") + "), run by the Robot " + robotName + ": step = program x 1000 + command *)");
                    code.Add("VAR_INPUT");
                    code.Add("\tAutoEnable : BOOL := " + (autoRun ? "TRUE" : "FALSE") + ";");
                    code.Add("\tAutoStart : BOOL;");
                    code.Add("\tAutoTgtProg : STRING := '" + current.Replace("'", "$'") + "';");
                    code.Add("\tSpeed : LREAL := 0.25;      (* m/s, a linear move's (times its SpeedCpTrans) *)");
                    code.Add("END_VAR");
                    code.Add("VAR_OUTPUT");
                    code.Add("\tAutoReady : BOOL;");
                    code.Add("\tAutoBusy : BOOL;");
                    code.Add("\tAutoCurProg : STRING;");
                    code.Add("\tMoving : BOOL;");
                    code.AddRange(outs.Select(o => "\t" + o + " : BOOL;"));
                    // With auto-run, first is TRUE for one cycle, so go sees a rising edge on the
                    // first scan and starts by itself. A start is taken only at step 0 with
                    // AutoEnable. An unknown AutoTgtProg leaves step at 0 and AutoBusy false.
                    // Clearing AutoEnable aborts any step.
                    code.AddRange(new[]
                    {
                        "END_VAR",
                        "VAR",
                        "\tstep : DINT := 0;",
                        "\tissued : BOOL;",
                        "\tgo : R_TRIG;",
                        "\tfirst : BOOL := " + (autoRun ? "TRUE" : "FALSE") + ";",
                        "END_VAR",
                        "go(CLK := AutoStart OR first);",
                        "first := FALSE;",
                        "IF step = 0 AND go.Q AND AutoEnable THEN",
                        dispatch.Length > 0 ? "\t" + dispatch + " END_IF" : "",
                        "\tIF step > 0 THEN AutoBusy := TRUE; AutoCurProg := AutoTgtProg; END_IF",
                        "END_IF",
                        "IF NOT AutoEnable THEN step := 0; AutoBusy := FALSE; issued := FALSE; END_IF",
                        "CASE step OF"
                    });
                    code.AddRange(body.Select(l => "\t" + l));
                    code.AddRange(new[]
                    {
                        "END_CASE",
                        "AutoReady := AutoEnable AND step = 0;",
                        "Moving := " + robotName + ".Busy;"
                    });
                    // Empty lines are removed, such as the dispatch line when there are no
                    // programs.
                    rc.Props.Put("Code", string.Join("\n", code.Where(l => l.Length > 0)) + "\n");
                });

                int robots;
                // Counts the robots converted, starting at 1 the first time.
                Stats["robots"] = Stats.TryGetValue("robots", out robots) ? robots + 1 : 1;
            }

            /// <summary>A binding to a read pin; a converted read goes through one shared Expression block.</summary>
            private string Ref(Read read)
            {
                // An unconverted read binds directly to the source pin.
                if (read.Conv == null)
                    return "@" + read.C.Name + "." + read.Pin;
                // The key includes the conversion, so reads of the same pin with the same
                // conversion reuse one Expression block, while a different conversion gets its own
                // block.
                string key = read.C.Name + "|" + read.Pin + "|" + read.Conv;
                Comp expr;
                if (!exprs.TryGetValue(key, out expr))
                {
                    expr = NewComp("Expression", read.C.Name + "_" + read.Pin);
                    expr.Props.Put("Expression", read.Conv);
                    expr.Inputs.Put("a", "@" + read.C.Name + "." + read.Pin);
                    exprs[key] = expr;
                }
                return "@" + expr.Name + ".Result";
            }
        }
    }
}
