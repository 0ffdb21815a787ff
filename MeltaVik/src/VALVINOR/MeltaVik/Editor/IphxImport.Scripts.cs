/*
 * Turns one imported behaviour script into a Structured Text Script component of the twin, or into
 * a note when some part of it has no counterpart. Poses and vectors are flattened first. Then one
 * pass over the declarations sorts each into VAR or VAR_OUTPUT declarations, reads placed before
 * the body and writes to cells placed after it, and drops connections the twin lacks along with
 * their assignments. The body is then rewritten into twin syntax and checked for constructs that
 * cannot be translated. Writes to a cell go through the shared writers map, so each cell is
 * written only by the first script that claims it and is emitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        internal partial class Behaviour
        {
            /// <summary>
            /// A note followed by a return stops the script, and no component is added for it. The
            /// notes about a left-out write or left-out eval_js calls let emission go on.
            /// </summary>
            void EmitScript(Script sc)
            {
                string prop;
                Rec r = sc.Rec;
                // The record's path names the script in every note and in the header of the
                // emitted code.
                string name = r.Path;
                if (sc.Problem != null)
                {
                    Notes.Add("script " + name + ": " + sc.Problem); return;
                }

                var body = sc.Body;

                // A connection to a pose or a vector of the plant, and a pose or a vector the script declares, is
                // flattened into six or three names of its own of type real, and the index accesses of the source
                // script are replaced by those names.
                var poseFlat = new Dictionary<string, string>();
                foreach (var dc in sc.Decls)
                {
                    if (dc.Value.Kind == "CONNECT")
                    {
                        string p;
                        // Target resolves the connection argument to a record and puts the
                        // property name in p. Only pins with a pose or a vector are flattened
                        // here; every other connection is handled in the main loop.
                        Rec fac = Target(r, dc.Value.Arg, out p);
                        Pin pin = fac != null ? PinOf(fac, p) : null;
                        // A pin with a Vec gets three names even if it also has a pose.
                        if (pin != null && (pin.PoseR != null || pin.PoseW != null || pin.Vec != null)) poseFlat[dc.Key] = pin.Vec == null ? "xyzabc" : "xyz";
                    }
                    else if (dc.Value.Type == "POSE6" || dc.Value.Type == "VEC3")
                        poseFlat[dc.Key] = dc.Value.Type == "POSE6" ? "xyzabc" : "xyz";
                }
                // The usage tests below all run on the flattened body.
                if (poseFlat.Count > 0) body = FlattenPoses(body, poseFlat);

                // the names the body uses with a bit access (x.07)
                var used = new HashSet<string>(Regex.Matches(body, @"(?<![\w.])([A-Za-z_]\w*)\.\d+\b").Cast<Match>().Select(mm => mm.Groups[1].Value));
                // consts collects the reads placed before the body, outs the writes placed after
                // it, local the VAR declarations and locl the VAR_OUTPUT declarations. dropped
                // collects the names whose assignments are cut from the body at the end.
                var consts = new List<string>();
                var outs = new List<string>();
                var locl = new List<string>();
                var local = new List<string>();
                var dropped = new HashSet<string>();
                var claims = new List<string>();
                foreach (var d in sc.Decls)
                {
                    string name2 = d.Key;
                    Decl d2 = d.Value;
                    if (d.Value.Kind == "PROPERTY")
                    {
                        if (!Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b")) continue; // a declaration the body never uses is dead
                        // A PROPERTY the body does use stops the whole script, not just this
                        // declaration.
                        Notes.Add("script " + name + ": " + name2 + " is a PROPERTY() of an item - not translated"); return;
                    }
                    if (d.Value.Kind == "CONNECT")
                    {
                        // Target runs before the use test so that prop is set. prop is the
                        // variable declared at the top and is reused by every connection.
                        Rec fac = Target(r, d.Value.Arg, out prop);
                        if (!Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b")) continue; // a connection the body never uses is dead
                        if (fac == null) { Notes.Add("script " + name + ": " + d.Value.Arg + " not found"); return; }
                        Pin pin = PinOf(fac, prop);

                        // a signal the twin does not have is dropped from the script, the assignments that write it with it
                        if (pin != null && pin.Drop) { dropped.Add(name2); if (!Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*:=)")) continue; local.Add(name2 + " : " + (pin.T == "bool" ? "BOOL" : "LREAL") + ";"); continue; }

                        // A plants pose is six series in the twin, so a use of the whole pose cannot be rebound to one cell.
                        if (pin != null)
                        {
                            if (pin.PoseR != null || pin.PoseW != null)
                            {
                                // Any mention not followed by a single component letter, such as
                                // passing the pose on whole, stops the script. After this test
                                // every mention has the form name.x.
                                if (Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*\.\s*[xyzabcXYZABC]\b)")) { Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " is used as a whole"); return; }
                                string n2 = name2;
                                // The letter is lowered, so a.Z and a.z become the same variable
                                // a_z.
                                body = Regex.Replace(body, @"\b" + Regex.Escape(name2) + @"\s*\.\s*([xyzabcXYZABC])\b", mm => n2 + "_" + mm.Groups[1].Value.ToLowerInvariant());
                                for (int k = 0; k < 6; k++)
                                {
                                    string rn = name2 + "_" + "xyzabc"[k];
                                    // Only the components the body mentions get a variable and a
                                    // read or write.
                                    if (Regex.IsMatch(body, @"\b" + rn + @"\b"))
                                    {
                                        // A readable pose wins: when PoseR is set the component is
                                        // only read and never written back, even if the body
                                        // assigns it.
                                        if (pin.PoseR != null) { consts.Add(rn + " := " + ReplaceFirst(pin.PoseR[k].Conv, "a", pin.PoseR[k].C.Name + "." + pin.PoseR[k].Pin) + ";"); local.Add(rn + " : LREAL;"); }
                                        else
                                        {
                                            // A written component starts at the pose's initial
                                            // value rather than at a read of the cell.
                                            local.Add(rn + " : LREAL := " + G6(pin.PoseInit[k]) + ";");
                                            // writers is keyed by the cell name and pin joined
                                            // with a newline. A later script that writes the same
                                            // cell gets a note, and its write is left out while
                                            // its body still assigns the local.
                                            if (Regex.IsMatch(body, @"\b" + rn + @"\s*:=")) { var rd = pin.PoseW[k]; string tk = rd.C.Name + "\n" + rd.Pin; string own; if (!writers.TryGetValue(tk, out own)) { own = name; claims.Add(tk); } if (own != name) Notes.Add("script " + name + ": " + rd.C.Name + "." + rd.Pin + " is written by the script of " + own + " already - this write is left out"); else outs.Add(rd.C.Name + "." + rd.Pin + " := " + ReplaceFirst(rd.Conv, "a", rn) + ";"); }
                                        }
                                    }
                                }
                                continue;
                            }
                        }

                        // A vector of three real cells is handled just like a pose: each cell becomes a variable of its
                        // own read from that cell.
                        if (pin != null && pin.Vec != null)
                        {
                            // This is the same whole-use test as for a pose, but with the three
                            // letters only.
                            if (Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*\.\s*[xyzXYZ]\b)")) { Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " is used as a whole"); return; }
                            string n2 = name2;
                            body = Regex.Replace(body, @"\b" + Regex.Escape(name2) + @"\s*\.\s*([xyzXYZ])\b", mm => n2 + "_" + mm.Groups[1].Value.ToLowerInvariant());
                            for (int k = 0; k < 3; k++)
                            {
                                string rn = name2 + "_" + "xyz"[k];
                                string tgt = pin.Vec[k].C.Name + "." + pin.Vec[k].Pin;
                                if (Regex.IsMatch(body, @"\b" + rn + @"\b"))
                                {
                                    // A vector is only read. An assignment to a component stays
                                    // local and is not written back.
                                    consts.Add(rn + " := " + ReplaceFirst(pin.Vec[k].Conv, "a", tgt) + ";");
                                    local.Add(rn + " : LREAL;");
                                }
                            }
                            continue;
                        }

                        // A property with no cell may be one another script of the same item declares.
                        Script sa = scripts.FirstOrDefault(o => o.Rec == fac && o.Decls.Has(prop) && o != sc);
                        // reads counts any mention not followed by :=, so x := x + 1 both reads
                        // and assigns x. These two flags decide every branch below.
                        bool assigned = Assigns(body, name2);
                        bool reads = Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*:=)");
                        // a property with no cell may be a tag a script writes
                        var rs = pin != null ? default : TagWriter(fac, prop);
                        // When a pin exists it decides everything. The tag writer and the other
                        // script declaring prop are only looked at when there is no pin.
                        if (pin != null)
                        {
                            // A pin type other than bool, str or int becomes LREAL.
                            string ty = pin.T == "bool" ? "BOOL" : pin.T == "str" ? "STRING" : pin.T == "int" ? "DINT" : "LREAL";
                            // A pin with no read cell that the script reads but never assigns is
                            // read back from its write cell instead.
                            if (reads && pin.Read == null && !assigned)
                            {
                                if (!pin.CanWrite) { Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " cannot be read"); return; }
                                consts.Add(name2 + " := " + pin.WriteC.Name + "." + pin.WriteK + ";");
                            }
                            // Both parts can apply. A pin with a read cell that the script also
                            // assigns gets a leading read and a trailing write.
                            if (reads && pin.Read != null) { string rd = pin.Read.C.Name + "." + pin.Read.Pin; consts.Add(name2 + " := " + (pin.Read.Conv != null ? ReplaceFirst(pin.Read.Conv, "a", rd) : rd) + ";"); }
                            // With NoWrite the assignments are cut from the body, but a leading
                            // read, if any, stays.
                            if (assigned && pin.NoWrite) dropped.Add(name2); // a signal the twin does not have is left alone
                            else if (assigned)
                            {
                                if (!pin.CanWrite) { Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " cannot be written"); return; }
                                // Direct is called only for the write the script owns. The claim
                                // goes into writers only when the component is emitted.
                                string k = pin.WriteC.Name + "\n" + pin.WriteK; string own; if (!writers.TryGetValue(k, out own)) { own = name; claims.Add(k); } if (own != name) Notes.Add("script " + name + ": " + pin.WriteC.Name + "." + pin.WriteK + " is written by the script of " + own + " already - this write is left out"); else { outs.Add(pin.WriteC.Name + "." + pin.WriteK + " := " + (pin.WConv != null ? ReplaceFirst(pin.WConv, "a", name2) : name2) + ";"); Direct(pin.WriteC, pin.WriteK); }
                                // A write cell with no Drive property counts as position.
                                var dv = pin.WriteC.Props.Get("Drive") as string ?? "position";
                                // For a Set pin whose cell is driven by position or forward/back
                                // and has neither a Forward nor a Back input, the drive settings
                                // are removed from that cell. This and the enable below happen
                                // whether or not this script's write was kept.
                                if (pin.Set) { if (dv == "forward/back" || dv == "position") { if (!pin.WriteC.Inputs.Has("Forward") && !pin.WriteC.Inputs.Has("Back")) { foreach (var p in new[] { "Drive", "MaxSpeed", "MaxAccel" }) pin.WriteC.Props.Drop(p); } } }
                                if (pin.EnableC != null) pin.EnableC.Inputs.Put(pin.EnableK, "1");
                            }
                            // Every name bound to a pin is declared as a plain VAR of the mapped
                            // type, whatever its direction.
                            local.Add(name2 + " : " + ty + ";"); continue;
                        }
                        // A tag written by this very script is exposed as VAR_OUTPUT. A tag
                        // written by another script is read from that script's symbol. Its type
                        // comes from the tag's Type attribute, or LREAL when it has none.
                        if (rs != null) { if (rs.Value.Key == sc) { locl.Add(name2 + " : " + StType((A(FreeTag(fac, prop), "Type") ?? "").ToUpperInvariant(), "LREAL") + ";"); continue; } if (rs != null) { consts.Add(name2 + " := " + SName(rs.Value.Key) + "." + rs.Value.Value + ";"); local.Add(name2 + " : " + StType((A(FreeTag(fac, prop), "Type") ?? "").ToUpperInvariant(), "LREAL") + ";"); continue; } }
                        // Another script of the same item declares prop. If this script assigns
                        // that script's INPUT, it declares the name as its own VAR_OUTPUT. If it
                        // reads that INPUT, it repeats the input's source, trying the PLC
                        // variable, then Feed, then Src. If it reads an OUTPUT or LOCAL, it reads
                        // that script's symbol. Any other combination stops the script.
                        if (sa != null) { Decl wd = sa.Decls.Get(prop); string wty = wd.Kind != "CONNECT" ? StType(wd.Type ?? "", "LREAL") : "LREAL"; if (assigned && wd.Kind == "INPUT") { locl.Add(name2 + " : " + wty + ";"); continue; } if (reads && wd.Kind == "INPUT" && (!string.IsNullOrEmpty(wd.Plc) || wd.Feed != null || wd.Src != null)) { consts.Add(name2 + " := " + (!string.IsNullOrEmpty(wd.Plc) ? "PLC." + wd.Plc : wd.Feed != null ? SName(wd.Feed) + "." + wd.FeedSym : wd.Src) + ";"); local.Add(name2 + " : " + wty + ";"); continue; } if (reads && (wd.Kind == "OUTPUT" || wd.Kind == "LOCAL")) { consts.Add(name2 + " := " + SName(sa) + "." + prop + ";"); local.Add(name2 + " : " + wty + ";"); continue; } Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " is not translated"); return; }
                        // A property the twin keeps per script gets a local of the listed type and
                        // no source.
                        if (OWN_PROPS.ContainsKey(prop)) { local.Add(name2 + " : " + OWN_PROPS[prop] + ";"); continue; }

                        // A property the twin ignores is dropped from the script
                        if (IGNORED.Contains(prop) || prop == "Key") { dropped.Add(name2); continue; }
                        Notes.Add("script " + name + ": " + fac.Leaf + "?" + prop + " has no counterpart"); return;
                    }

                    // A pose the script declares goes out as six real variables, each initialised from its POSE6(...)
                    // literal.
                    if (d.Value.Type == "POSE6")
                    {
                        if (Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*\.\s*[xyzabcXYZABC]\b)")) { Notes.Add("script " + name + ": the pose " + name2 + " is used as a whole"); return; }
                        // For example, POSE6(0, 0, 250, 0, 0, 90) gives x 0, z 250 and c 90, with
                        // the parts copied as written. A missing literal, or one that does not
                        // split into exactly six parts, gives six zeros.
                        var comps = Regex.Match(d.Value.Init ?? "", @"^POSE6\s*\((.*)\)\s*$", RegexOptions.Singleline);
                        var vals = comps.Success ? comps.Groups[1].Value.Split(',').Select(x => x.Trim()).ToList() : new List<string>();
                        if (vals.Count != 6) vals = Enumerable.Repeat("0", 6).ToList();
                        string n2 = name2;
                        body = Regex.Replace(body, @"\b" + Regex.Escape(name2) + @"\s*\.\s*([xyzabcXYZABC])\b", mm => n2 + "_" + mm.Groups[1].Value.ToLowerInvariant());
                        // An OUTPUT pose goes to VAR_OUTPUT; any other kind goes to VAR.
                        for (int k = 0; k < 6; k++) (d.Value.Kind == "OUTPUT" ? locl : local).Add(name2 + "_" + "xyzabc"[k] + " : LREAL := " + vals[k] + ";");
                        continue;
                    }
                    // A vector goes out the same way.
                    if (d.Value.Type == "VEC3")
                    {
                        if (Regex.IsMatch(body, @"\b" + Regex.Escape(name2) + @"\b(?!\s*\.\s*[xyzXYZ]\b)")) { Notes.Add("script " + name + ": the vector " + name2 + " is used as a whole"); return; }
                        var comps = Regex.Match(d.Value.Init ?? "", @"^VEC3\s*\((.*)\)\s*$", RegexOptions.Singleline);
                        var vals = comps.Success ? comps.Groups[1].Value.Split(',').Select(x => x.Trim()).ToList() : new List<string>();
                        // Vectors follow the same rule: anything but exactly three parts gives
                        // three zeros.
                        if (vals.Count != 3) vals = new List<string> { "0", "0", "0" };
                        string n2 = name2;
                        body = Regex.Replace(body, @"\b" + Regex.Escape(name2) + @"\s*\.\s*([xyzXYZ])\b", mm => n2 + "_" + mm.Groups[1].Value.ToLowerInvariant());
                        for (int k = 0; k < 3; k++) (d.Value.Kind == "OUTPUT" ? locl : local).Add(name2 + "_" + "xyz"[k] + " : LREAL := " + vals[k] + ";");
                        continue;
                    }
                    // StType falls back to LREAL for a type it cannot map.
                    string ty2 = StType(d.Value.Type, "LREAL");
                    string val = d.Value.Init ?? "";
                    // The initial value is normalised per type. For BOOL, TRUE or 1 in any case
                    // gives TRUE, and anything else, empty included, gives FALSE. For STRING the
                    // outer quotes are stripped and an inner quote becomes $', so "it's" gives
                    // 'it$'s'. Numbers lose an f suffix and get a leading zero, so .5f gives 0.5,
                    // and empty gives 0.
                    if (ty2 == "BOOL") val = val.ToUpperInvariant() == "TRUE" || val.ToUpperInvariant() == "1" ? "TRUE" : "FALSE";
                    else if (ty2 == "STRING") val = "'" + val.Trim().Trim('"', '\'').Replace("'", "$'") + "'";
                    else val = val.ToUpperInvariant() == "TRUE" ? "1" : val.ToUpperInvariant() == "FALSE" || val.Length == 0 ? "0" : Regex.Replace(Regex.Replace(val, @"(?<![\w.])(\d+\.\d*|\.\d+|\d+)[fF]\b", "$1"), @"(?<![\w.)\]])\.(\d)", "0.$1");
                    string dv2 = name2 + " : " + ty2 + " := " + val + ";";
                    // An OUTPUT goes to VAR_OUTPUT, where another script reading it takes it as
                    // script name dot symbol.
                    if (d.Value.Kind == "OUTPUT") locl.Add(dv2); else local.Add(dv2);
                    if (d.Value.Kind == "INPUT")
                    {
                        // An input takes its source in this order: the PLC variable, then the
                        // feeding script's symbol, then Src as written. With none of these it
                        // keeps its initial value.
                        if (!string.IsNullOrEmpty(d.Value.Plc)) consts.Add(name2 + " := PLC." + d.Value.Plc + ";");
                        else if (d.Value.Feed != null) consts.Add(name2 + " := " + SName(d.Value.Feed) + "." + d.Value.FeedSym + ";");
                        else if (d.Value.Src != null) consts.Add(name2 + " := " + d.Value.Src + ";");
                    }
                }
                // the assignments of each dropped variable go with it
                foreach (var n in dropped) body = Regex.Replace(body, @"\b" + Regex.Escape(n) + @"(?:\s*\.\s*\w+)?\s*:=[^;]*;", "");
                // Double-quoted strings become single-quoted, with inner quotes escaped as $'. A
                // string that runs over a line break is left as it is.
                body = Regex.Replace(body, "\"([^\"\\n]*)\"", mm => "'" + mm.Groups[1].Value.Replace("'", "$'") + "'");
                // The match ignores case, so True and TRUE both become TRUE.
                body = Regex.Replace(body, @"\btrue\b", "TRUE", RegexOptions.IgnoreCase);
                body = Regex.Replace(body, @"\bfalse\b", "FALSE", RegexOptions.IgnoreCase);

                // the built-in TIME is the twin's SIM_TIME
                body = Regex.Replace(body, @"\bTIME\b(?!_)", "SIM_TIME");
                // The same number rules as for initial values now apply to the body: 1.5f gives
                // 1.5 and .25 gives 0.25. A dot after a word, a closing parenthesis or a bracket
                // is a member access and is left alone.
                body = Regex.Replace(body, @"(?<![\w.])(\d+\.\d*|\.\d+|\d+)[fF]\b", "$1");
                body = Regex.Replace(body, @"(?<![\w.)\]])\.(\d)", "0.$1");
                // a PLC variable whose name is not an identifier cannot be read by a script
                var plcRead = consts.Select(l => Regex.Match(l, @" := PLC\.(.*);$")).Where(mm => mm.Success && !Regex.IsMatch(mm.Groups[1].Value, "^[A-Za-z_][A-Za-z0-9_]*$")).Select(mm => mm.Groups[1].Value).FirstOrDefault();
                // A PLC source that is not a plain identifier, such as Motor.Speed, stops the
                // script. Only the first such name is reported.
                if (plcRead != null) { Notes.Add("script " + name + ": reads the PLC variable '" + plcRead + "', a name no script can use"); return; }
                // In a conversion call such as INT_TO_REAL, each type name is passed through ST
                // with itself as the fallback. Only upper-case names match.
                body = Regex.Replace(body, @"\b([A-Z]+\d*)_TO_([A-Z]+\d*)\b", mm => ST(mm.Groups[1].Value, mm.Groups[1].Value) + "_TO_" + ST(mm.Groups[2].Value, mm.Groups[2].Value));

                // eval_js is Industrial Physics' own JavaScript, which the twin does not have: its calls are left out,
                // and a script that still uses it is not translated.
                if (Regex.IsMatch(body, @"\beval_js\s*\("))
                {
                    // EVAL_JS removes the calls it matches. Any eval_js left over is a use it
                    // could not match, and that stops the script.
                    body = Regex.Replace(body, EVAL_JS, "");
                    if (Regex.IsMatch(body, @"\beval_js\b")) { Notes.Add("script " + name + ": calls eval_js (Industrial Physics' JavaScript) - not translated"); return; }
                    Notes.Add("script " + name + ": its eval_js calls (Industrial Physics' JavaScript) are left out");
                }

                // bit access is only translated on a variable declared as an integer
                var kind = new Dictionary<string, string>();
                // Each declaration is split at its first colon and cut at :=, so cnt : DINT := 0;
                // maps CNT to DINT. This relies on every declaration being written as name : type.
                foreach (var dl in local.Concat(locl)) { var p = dl.Split(new[] { ':' }, 2); kind[p[0].Trim().ToUpperInvariant()] = p[1].Split(new[] { ":=" }, System.StringSplitOptions.None)[0].Trim(' ', ';').ToUpperInvariant(); }
                // The test ignores case. A bit-accessed name with no VAR or VAR_OUTPUT declaration
                // counts as not an integer.
                if (used.Any(n => { string t; return !kind.TryGetValue(n.ToUpperInvariant(), out t) || !INT_TYPES.Contains(t); })) { Notes.Add("script " + name + ": bit access (x.07) of a value that is not an integer is not translated"); return; }

                // Industrial Physics' own clock and load have no counterpart in the twin.
                string clock = new[] { "SYSTEM_TIME", "SIMULATION_LOAD", "MAXIMUM_LOAD" }.FirstOrDefault(n => Regex.IsMatch(body, @"(?<![\w.])" + n + @"(?!\w)"));
                // SYSTEM_TIME survives the TIME rewrite, because the word boundary does not match
                // after an underscore, so this test still finds it.
                if (clock != null) { Notes.Add("script " + name + ": uses " + clock + " (Industrial Physics' own clock or load) - not translated"); return; }

                // PI, RAD2DEG and DEG2RAD are Industrial Physics' constants; a script that uses them without declaring
                // them gets them declared.
                foreach (var c in new[] { new[] { "PI", "3.14159265358979" }, new[] { "RAD2DEG", "57.2957795130823" }, new[] { "DEG2RAD", "0.0174532925199433" } })
                    if (Regex.IsMatch(body, @"(?<![\w.])" + c[0] + @"(?!\w)") && !kind.ContainsKey(c[0])) local.Add(c[0] + " : LREAL := " + c[1] + ";");
                // Blank lines are removed and trailing blanks cut, so the test below sees only
                // code.
                body = string.Join("\n", body.Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.TrimEnd()));

                // A script that assigns nothing is left out.
                if (!body.Contains(":=") && outs.Count == 0) return;

                // Reads come before the body and writes after it. The body therefore sees the
                // values just read, and the cells receive the values of its last assignments.
                var code = new List<string>();
                code.Add("(* Industrial Physics model script of " + name + " *)");
                if (local.Count > 0) { code.Add("VAR"); code.AddRange(local.Select(l => "\t" + l)); code.Add("END_VAR"); }
                if (locl.Count > 0) { code.Add("VAR_OUTPUT"); code.AddRange(locl.Select(l => "\t" + l)); code.Add("END_VAR"); }
                code.AddRange(consts);
                code.Add(body);
                code.AddRange(outs);
                // SName gives the name other scripts use to read this script's symbols.
                var s = new Comp { Type = "Script", Name = SName(sc) };
                s.Props.Put("Language", "Structured Text");
                // The code always ends with a newline.
                s.Props.Put("Code", string.Join("\n", code) + "\n");
                // A script that controls the plant runs with the io-image.
                if (sc.IsControl) s.Props.Put("IoImage", true);
                foreach (var ck in claims) writers[ck] = name;
                Comps.Add(s); sc.Comp = s;
            }
            /// <summary>
            /// Escapes text for XML. &amp; is replaced first, so the entities added after it are
            /// not escaped again; a&lt;b gives a&amp;lt;b.
            /// </summary>
            static string Esc(string s) => s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
            /// <summary>
            /// Formats a property value as text. Arrays become G6 numbers joined by spaces, bools
            /// become lower-case true or false, ints are written in the culture IC, and anything
            /// else uses ToString.
            /// </summary>
            static string Val(object v) => v is double[] ? string.Join(" ", ((double[])v).Select(G6)) : v is bool ? ((bool)v ? "true" : "false") : v is double ? G6((double)v) : v is int ? ((int)v).ToString(IC) : v.ToString();
        }
    }
}
