/*
 * Reads a cell file into an XML tree, whether gzip-compressed or plain, then turns attribute and
 * element text into geometry. Number lists come from text or from base64-packed 32-bit values.
 * Curves are walked segment by segment into world-space point lists with a moving orientation
 * frame, and Chain then joins those pieces into open or closed polylines. Primitive shapes are
 * written as flat position, normal and index lists, and ComApply can then move them by a COM
 * matrix. All 4×4 matrices are 16 values in column-major order with the translation in elements
 * 12–14; FlattenPoses rewrites pose assignments in control code and Json writes results as text.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    /// <summary>
    /// Reads <c>.iphx</c> cells (gzip-compressed or plain XML) and turns their curves,
    /// poses and primitive shapes into geometry.
    /// </summary>
    public static partial class IphxImport
    {
        private const double ARC_FINE = 0.017453292519943295;
        private const double LANE = 0.3;
        private const double HOLD_GAP = 0.02;
        private const string EVAL_JS = @"\beval_js\s*\((?:'(?:\$.|[^'$])*'|[^;'()]|\((?:'(?:\$.|[^'$])*'|[^;'()])*\))*\)\s*;";

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
        /// separator, so "1,5" throws FormatException.
        /// </summary>
        internal static double Parse(string s) =>
            double.Parse(s, NumberStyles.Float, IC); // throws on a broken value
        /// <summary>
        /// Null or empty text gives the default, so F("", 1) is 1 and F("2.5", 1) is 2.5; any other
        /// text goes through Parse and can throw.
        /// </summary>
        internal static double F(string s, double d) => string.IsNullOrEmpty(s) ? d : Parse(s);

        /// <summary>
        /// Text between NUM matches is skipped without error, unlike Data, which turns a bad token
        /// into NaN; null or empty text gives an empty array.
        /// </summary>
        internal static double[] Nums(string text) =>
            string.IsNullOrEmpty(text) ? new double[] { }
            : NUM.Matches(text).Cast<Match>().Select(m => Parse(m.Value)).ToArray();
        /// <summary>
        /// All whitespace is removed before splitting on commas, even inside a value: "1 2,3"
        /// becomes [12, 3], and empty tokens are dropped, so "1,,2," gives [1, 2].
        /// </summary>
        internal static List<double> Data(string text)
        {
            var R = new List<double>();
            if (string.IsNullOrEmpty(text)) return R;
            var filtered = new StringBuilder(text.Length);
            foreach (char ch in text) if (!char.IsWhiteSpace(ch)) filtered.Append(ch);
            // a broken token → NaN, not a clean 0
            foreach (string t in filtered.ToString().Split(','))
                if (t.Length > 0)
                    R.Add(double.TryParse(t, NumberStyles.Float, IC, out double v) ? v : double.NaN);
            return R;
        }
        // The binary encoding (<c>Format="b64"</c>) carries 32-bit floats or unsigned ints.
        internal static List<double> MeshData(XElement tm, string tag, bool ints = false)
        {
            // A null element or a missing child tag gives an empty list rather than an error.
            XElement d = tm == null ? null : tm.Element(tag);
            if (d == null) return new List<double>();
            XAttribute fmt = d.Attribute("Format");
            // Without Format="b64" the element text is read as a comma list through Data.
            if (fmt == null || fmt.Value != "b64") return Data((string)d);
            var clean = new StringBuilder(d.Value.Length);
            foreach (char ch in d.Value) if (!char.IsWhiteSpace(ch)) clean.Append(ch);
            byte[] bytes;
            // Text that isn't valid base64 gives an empty list instead of an exception.
            try { bytes = System.Convert.FromBase64String(clean.ToString()); }
            catch (FormatException) { return new List<double>(); }
            // Only whole 4-byte groups are read, so 10 bytes give 2 values. BitConverter reads
            // them in the machine's byte order.
            int n = bytes.Length / 4;
            var R = new List<double>(n);
            for (int i = 0; i < n; i++)
                R.Add(ints
                    ? BitConverter.ToUInt32(bytes, 4 * i)
                    : BitConverter.ToSingle(bytes, 4 * i)); // float.NaN lands as NaN
            return R;
        }
        /// <summary>
        /// Rounds to 6 decimals with banker's rounding, then keeps 6 significant digits:
        /// 1234567.891 becomes "1.23457e+06", and -0.0000004 rounds to -0 and is written as "0".
        /// </summary>
        internal static string G6(double v)
        {
            double r = Math.Round(v, 6, MidpointRounding.ToEven);
            if (r == 0) r = 0; // -0 and +0 → +0
            // lowercase exponent
            return r.ToString("G6", IC).Replace("E", "e");
        }
        static string Rt(double v) => v.ToString("R", IC); // round-trip

        /// <summary>
        /// Rewrites assignments to the given aliases (<c>alias := ...</c> or
        /// <c>alias.origin := ...</c>) into one assignment per component, when the right side
        /// is another alias or a <c>POSE6</c>/<c>VEC3</c> literal. Longer names are matched first.
        /// </summary>
        internal static string FlattenPoses(string body, Dictionary<string, string> sh)
        {
            // Longer names come first so the alternation takes "p10" rather than stopping at "p1".
            // The ordinal tie-break makes the pattern the same on every run, and Regex.Escape
            // keeps dots and other symbols literal.
            string names = string.Join("|", sh.Keys.OrderBy(s => -s.Length).ThenBy(s => s, StringComparer.Ordinal)
                .Select(Regex.Escape));
            string rf = "(" + names + @")(?:\s*\.\s*(origin))?";
            // The lookbehind stops a match inside a longer identifier or after a member dot, so
            // "tool.p1 := ..." is left as it is. The right side runs to the first semicolon.
            string re = "(?<![\\w.])" + rf + @"\s*:=\s*([^;]*);";
            return Regex.Replace(body, re, m =>
            {
                // A ".origin" target only takes x, y and z; otherwise the dictionary value lists
                // the target's component letters, e.g. "xyzabc".
                string comps = m.Groups[2].Success ? "xyz" : sh[m.Groups[1].Value];
                string rhs = m.Groups[3].Value.Trim();
                var src = new Dictionary<char, string>();
                // The right side must be exactly one alias, optionally with ".origin". Each
                // component then refers to the source alias, e.g. "Q.x".
                Match alias = Regex.Match(rhs, "^(?:" + rf + ")\\z");
                if (alias.Success)
                {
                    string srcComps = alias.Groups[2].Success ? "xyz" : sh[alias.Groups[1].Value];
                    foreach (char k in srcComps)
                        src[k] = alias.Groups[1].Value + "." + k;
                }
                else
                {
                    // Singleline lets the literal's arguments span several lines. They are split
                    // on every comma.
                    Match lit = Regex.Match(rhs, @"^(?:POSE6|VEC3)\s*\((.*)\)\z", RegexOptions.Singleline);
                    // Any other right side, such as an expression or a call, leaves the statement
                    // unchanged.
                    if (!lit.Success) return m.Value;
                    string[] vals = lit.Groups[1].Value.Split(',');
                    // Values map in order to x, y, z, a, b, c, and anything past the sixth is
                    // ignored.
                    for (int i = 0; i < vals.Length && i < 6; i++) src["xyzabc"[i]] = vals[i].Trim();
                }
                // Only components that both sides have are written. With sh["P"]="xyzabc", "P :=
                // VEC3(1, 2, 3);" becomes "P.x := 1; P.y := 2; P.z := 3;". If no component
                // overlaps, the statement is replaced by an empty string.
                return string.Join(" ", comps.Where(src.ContainsKey).Select(k =>
                    m.Groups[1].Value + "." + k + " := " + src[k] + ";"));
            });
        }

        /// <summary>
        /// Element (row i, column j) sits at j*4+i. The product is a·b, so when a point is
        /// transformed by the result, b acts first.
        /// </summary>
        static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int j = 0; j < 4; j++)
                for (int i = 0; i < 4; i++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + i] * b[j * 4 + k];
                    r[j * 4 + i] = s;
                }
            return r;
        }
        /// <summary>
        /// Transforms a point by the 3×4 part of a column-major matrix, adding the translation in
        /// elements 12–14; the bottom row is ignored, with no perspective divide.
        /// </summary>
        static double[] Point(double[] m, double[] p) => new[] {
            m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12],
            m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13],
            m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14] };
        /// <summary>
        /// Takes the determinant of the upper 3×3. If it is negative, the matrix mirrors, and a new
        /// array with X negated is returned; otherwise the same array d comes back.
        /// </summary>
        static double[] OwnDir(double[] m, double[] d) =>
            m[0] * (m[5] * m[10] - m[6] * m[9]) + m[1] * (m[6] * m[8] - m[4] * m[10])
            + m[2] * (m[4] * m[9] - m[5] * m[8]) < 0
                ? new[] { -d[0], d[1], d[2] } : d; // mirrored world
        /// <summary>
        /// Gives the rows of the rotation for a quaternion (x, y, z, w) without normalizing it; (0,
        /// 0, 0, 1) gives the identity.
        /// </summary>
        static double[][] QMat(double x, double y, double z, double w) => new[] {
            new[] {1-2*(y*y+z*z), 2*(x*y-z*w), 2*(x*z+y*w)},
            new[] {2*(x*y+z*w), 1-2*(x*x+z*z), 2*(y*z-x*w)},
            new[] {2*(x*z-y*w), 2*(y*z+x*w), 1-2*(x*x+y*y)}};
        static double Dist(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Gives the rows of a right-handed rotation by t radians about X (ax 0), Y (ax 1) or Z
        /// (any other value).
        /// </summary>
        static double[][] AxisRot(int ax, double t)
        {
            double c = Math.Cos(t), s = Math.Sin(t);
            if (ax == 0) return new[] { new[] {1.0, 0, 0}, new[] {0, c, -s}, new[] {0, s, c} };
            if (ax == 1) return new[] { new[] {c, 0, s}, new[] {0.0, 1, 0}, new[] {-s, 0, c} };
            return new[] { new[] {c, -s, 0.0}, new[] {s, c, 0}, new[] {(double)0, 0, 1} };
        }

        static List<double[]> WalkCurve(XElement cv, List<string> notes, string where,
                                        double fine = 0)
        {
            // Pos holds x, y, z and then an optional quaternion at indices 3–6. Missing
            // coordinates become 0, and fewer than 7 values give the identity orientation.
            double[] pos = Nums(A(cv, "Pos"));
            double[] p = { pos.Length > 0 ? pos[0] : 0, pos.Length > 1 ? pos[1] : 0, pos.Length > 2 ? pos[2] : 0 };
            double[][] r = pos.Length >= 7 ? QMat(pos[3], pos[4], pos[5], pos[6])
                                           : QMat(0, 0, 0, 1);
            var path = new List<double[]> { (double[])p.Clone() };
            var segs = Kids(cv, "Segment").ToList();
            string first = segs.Count > 0 ? A(segs[0], "Type") : "";
            // The first segment's type fixes one axis for the whole curve (Line_Y or Arc_X → 1,
            // Line_Z or Arc_Y → 2, else 0). Every arc is looked up in ArcPlane with this axis,
            // e.g. key "Arc_Z 0".
            int axis = first == "Line_Y" || first == "Arc_X" ? 1
                     : first == "Line_Z" || first == "Arc_Y" ? 2 : 0;
            foreach (XElement seg in segs)
            {
                string t = A(seg, "Type");
                double dl = F(A(seg, "Delta"), 0), rad = F(A(seg, "Radius"), 0);
                // Steps is truncated and raised to at least 1, so "0" gives 1 and "3.7" gives 3.
                int steps = Math.Max(1, (int)F(A(seg, "Steps"), 1));
                if (t == "Line_X" || t == "Line" || t == "Line_Y" || t == "Line_Z")
                {
                    int ax = t == "Line_Y" ? 1 : t == "Line_Z" ? 2 : 0;
                    // A line moves Delta along column ax of the current frame and adds one point;
                    // the frame itself doesn't change.
                    p = new[] { p[0] + r[0][ax] * dl, p[1] + r[1][ax] * dl, p[2] + r[2][ax] * dl };
                    path.Add((double[])p.Clone());
                }
                else if (ArcPlane.TryGetValue(t + " " + axis.ToString(), out double[] arc))
                {
                    // Per its use here, arc[0] is the plane's axis index and arc[1..3] an offset
                    // direction in the local frame.
                    int plane = (int)arc[0];
                    // With fine > 0, each step turns at most fine radians: Delta 1.0 with fine
                    // 0.25 gives at least 4 steps.
                    if (fine > 0) steps = Math.Max(steps,
                        (int)Math.Ceiling(Math.Abs(dl) / fine));
                    var ortho = new[] { arc[1], arc[2], arc[3] };
                    // cross is alongAx × ortho; together with ortho it spans the arc's plane.
                    var alongAx = new[] { plane == 0 ? 1.0 : 0, plane == 1 ? 1.0 : 0, plane == 2 ? 1.0 : 0 };
                    var cross = new[] { alongAx[1] * ortho[2] - alongAx[2] * ortho[1],
                                        alongAx[2] * ortho[0] - alongAx[0] * ortho[2],
                                        alongAx[0] * ortho[1] - alongAx[1] * ortho[0] };
                    // amp takes the sign of Delta, so a negative Delta bends the other way.
                    double amp = dl >= 0 ? rad : -rad;
                    for (int i = 1; i <= steps; i++)
                    {
                        // th runs from Delta/steps up to Delta. Each offset is zero at th = 0, so
                        // the arc starts at p, which stays fixed inside this loop; offsets are
                        // rotated by r before being added.
                        double th = dl * i / steps;
                        var d = new double[3];
                        for (int k = 0; k < 3; k++)
                            d[k] = amp * ((1 - Math.Cos(th)) * ortho[k] - Math.Sin(th) * cross[k]);
                        path.Add(new[] { p[0] + r[0][0] * d[0] + r[0][1] * d[1] + r[0][2] * d[2],
                                         p[1] + r[1][0] * d[0] + r[1][1] * d[1] + r[1][2] * d[2],
                                         p[2] + r[2][0] * d[0] + r[2][1] * d[1] + r[2][2] * d[2] });
                    }
                    // The next segment starts at the arc's last point. The frame is
                    // right-multiplied by AxisRot(plane, Delta), so later segments continue in the
                    // turned local frame.
                    p = (double[])path[path.Count - 1].Clone();
                    double[][] R = AxisRot(plane, dl);
                    var nr = new double[3][];
                    for (int i = 0; i < 3; i++)
                        nr[i] = new[] { r[i][0] * R[0][0] + r[i][1] * R[1][0] + r[i][2] * R[2][0],
                                        r[i][0] * R[0][1] + r[i][1] * R[1][1] + r[i][2] * R[2][1],
                                        r[i][0] * R[0][2] + r[i][1] * R[1][2] + r[i][2] * R[2][2] };
                    r = nr;
                }
                else if (t == "Arc_X" || t == "Arc_Y" || t == "Arc_Z")
                    notes.Add(where + ": a curve segment " + t + " on a curve along "
                              + "XYZ"[axis] + " turns in no plane - left out, as in Industrial Physics");
                else
                    notes.Add(where + ": a curve segment of type " + t + " is left out");
            }
            // Always holds at least the start point, in world coordinates. Skipped segments only
            // add entries to notes, which is never cleared here.
            return path;
        }

        // Endpoints within tol count as joined.
        static List<KeyValuePair<List<double[]>, bool>> Chain(List<List<double[]>> pieces, double tol)
        {
            // tol is inclusive, so 0 joins only exactly equal points. Every piece must hold at
            // least one point.
            Func<double[], double[], bool> same = (a, b) => Dist(a, b) <= tol;
            var used = new bool[pieces.Count];
            var result = new List<KeyValuePair<List<double[]>, bool>>();
            // Greedy: each unused piece seeds a path, and passes over the unused pieces repeat
            // until one adds nothing. A piece touching either end is attached, reversed if needed,
            // without its shared point, so the result depends on input order. Input lists aren't
            // changed, but point arrays are shared.
            for (int i = 0; i < pieces.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var path = new List<double[]>(pieces[i]);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int j = 0; j < pieces.Count; j++)
                    {
                        if (used[j]) continue;
                        List<double[]> q = pieces[j];
                        if (same(path[path.Count - 1], q[0])) { path.AddRange(q.Skip(1)); }
                        else if (same(path[path.Count - 1], q[q.Count - 1]))
                        { var rq = new List<double[]>(q); rq.Reverse(); path.AddRange(rq.Skip(1)); }
                        else if (same(path[0], q[q.Count - 1])) { path = q.Take(q.Count - 1).Concat(path).ToList(); }
                        else if (same(path[0], q[0]))
                        { var rq = new List<double[]>(q); rq.Reverse(); path = rq.Take(rq.Count - 1).Concat(path).ToList(); }
                        else continue;
                        used[j] = grew = true;
                    }
                }
                // A path is closed when it has more than 3 points and its ends coincide. The
                // repeated last point is dropped, so a square traced as 5 points comes back as 4
                // points flagged true.
                bool closed = path.Count > 3 && same(path[0], path[path.Count - 1]);
                result.Add(new KeyValuePair<List<double[]>, bool>(
                    closed ? path.Take(path.Count - 1).ToList() : path, closed));
            }
            return result;
        }

        // Poses are 16 values; the translation sits in elements 12–14.
        static double[] Translation(double[] v)
        {
            // Cloned so the writes below don't change IDENT.
            double[] r = (double[])IDENT.Clone();
            r[12] = v[0]; r[13] = v[1]; r[14] = v[2];
            return r;
        }
        /// <summary>
        /// Angle in radians. For axis 2, column 0 becomes (c, sn, 0) and column 1 (-sn, c, 0), a
        /// counterclockwise turn about Z; axes 0 and 1 turn Y toward Z and Z toward X.
        /// </summary>
        static double[] Rotation(int axis, double a)
        {
            double c = Math.Cos(a), sn = Math.Sin(a);
            double[] r = (double[])IDENT.Clone();
            int axX = axis == 1 ? 2 : axis == 0 ? 1 : 0, axY = axis == 0 ? 2 : axis == 1 ? 0 : 1;
            r[axX * 4 + axX] = c; r[axX * 4 + axY] = sn;
            r[axY * 4 + axX] = -sn; r[axY * 4 + axY] = c;
            return r;
        }
        static double[] Unit(double[] v)
        {
            double n = Math.Sqrt(v.Sum(x => x * x));
            // A zero vector comes back as zeros instead of NaN.
            if (n == 0) n = 1;
            return v.Select(x => x / n).ToArray();
        }
        static bool IsIdent(double[] m)
        {
            // Values are compared exactly, so a matrix only close to IDENT counts as not identity.
            for (int i = 0; i < 16; i++) if (m[i] != IDENT[i]) return false;
            return true;
        }

        // ----- file → XML ------------------------------------------------------

        public static XElement ReadRoot(string src)
        {
            // Two bytes are read first to look for the gzip header 0x1F 0x8B. The file is then
            // opened again so the parser starts at byte 0. A file shorter than two bytes keeps
            // zeros and is read as plain XML.
            byte[] head = new byte[2];
            using (var f = File.OpenRead(src)) f.Read(head, 0, 2);
            using (var f = File.OpenRead(src))
            {
                if (head[0] == 0x1F && head[1] == 0x8B)
                    using (var g = new GZipStream(f, CompressionMode.Decompress))
                        return XDocument.Load(g).Root;
                return XDocument.Load(f).Root;
            }
        }

        /// <summary>
        /// A null element or a missing attribute gives null.
        /// </summary>
        static string A(XElement e, string name) { var a = e == null ? null : e.Attribute(name); return a == null ? null : a.Value; }
        static string A(XElement e, string name, string d) { return A(e, name) ?? d; }
        /// <summary>
        /// Unlike the three-argument A, an empty string also falls back to d.
        /// </summary>
        static string Or(string s, string d) { return string.IsNullOrEmpty(s) ? d : s; }
        /// <summary>
        /// Only direct children are returned, and e must not be null.
        /// </summary>
        static IEnumerable<XElement> Kids(XElement e, string tag) { return e.Elements(tag); }

        // ----- JSON, written by hand ------------------------------------------

        static void Json(StringBuilder b, object v)
        {
            // The order matters: string is tested before the IEnumerable case, or text would
            // become an array of characters. JObj is also tested first, so it always becomes an
            // object.
            if (v == null) { b.Append("null"); return; }
            if (v is string) { JsonString(b, (string)v); return; }
            if (v is bool) { b.Append((bool)v ? "true" : "false"); return; }
            // int and long are written as integers. Other numeric types such as float or decimal
            // reach the exception below.
            if (v is int || v is long) { b.Append(System.Convert.ToInt64(v).ToString(IC)); return; }
            // "R" formatting writes the shortest text that reads back as the same double.
            if (v is double) { b.Append(Rt((double)v)); return; }
            if (v is JObj)
            {
                b.Append('{'); bool first = true;
                foreach (KeyValuePair<string, object> kv in (JObj)v)
                {
                    if (!first) b.Append(',');
                    first = false; JsonString(b, kv.Key); b.Append(':'); Json(b, kv.Value);
                }
                b.Append('}'); return;
            }
            if (v is System.Collections.IEnumerable)
            {
                b.Append('[');
                bool first = true;
                foreach (object x in (System.Collections.IEnumerable)v)
                {
                    if (!first) b.Append(',');
                    first = false; Json(b, x);
                }
                b.Append(']'); return;
            }
            throw new ArgumentException("JSON: " + v.GetType());
        }
        static void JsonString(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (ch < 32 || ch > 126) b.Append("\\u").Append(((int)ch).ToString("x4"));
                        else b.Append(ch);
                        break;
                }
            }
            b.Append('"');
        }

        // ---- primitive axis direction → local axes: X→(0,1,2) Z→(2,0,1) Y→(1,2,0)
        // cyclically.
        internal static int[] PrimAxes(string axisDir)
        {
            // a, a+1, a+2 – one formula, all three cases
            int a = axisDir == "X-Axis" ? 0 : axisDir == "Z-Axis" ? 2 : 1;
            // Any other string, null included, falls back to Y.
            return new[] { a, (a + 1) % 3, (a + 2) % 3 };
        }

        /// <summary>
        /// va lands on the primitive's axis: with ax [2,0,1], (va, vb, vc) is appended as (vb, vc,
        /// va).
        /// </summary>
        static void Put(List<double> L, int[] ax, double va, double vb, double vc)
        {
            var p = new double[3]; p[ax[0]] = va; p[ax[1]] = vb; p[ax[2]] = vc;
            L.Add(p[0]); L.Add(p[1]); L.Add(p[2]);
        }

        static void CylinderMesh(double r, double hh, string axisDir,
                                 List<double> P, List<double> N, List<int> I)
        {
            // hh is the half-height. Side vertex pairs sit at 2i and 2i+1 counted from 0, so P
            // must be empty on entry; cap indices use P.Count / 3.
            int[] A = PrimAxes(axisDir);
            int n = RING.Length;
            foreach (double[] q in RING)
            {
                Put(P, A, -hh, r * q[0], r * q[1]);
                Put(P, A, hh, r * q[0], r * q[1]);
                Put(N, A, 0, q[0], q[1]);
                Put(N, A, 0, q[0], q[1]);
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Each side quad between ring entries i and i+1 becomes two triangles, and j wraps
                // the last quad back to entry 0.
                I.AddRange(new[] { 2 * i, 2 * j, 2 * j + 1, 2 * i, 2 * j + 1, 2 * i + 1 });
            }
            // Caps get their own centre and ring vertices so their normals lie along the axis,
            // apart from the radial side normals. The bottom cap uses the opposite winding to the
            // top. The cylinder ends with 4n+2 vertices.
            foreach (double sgn in new[] { 1.0, -1.0 })
            {
                int c = P.Count / 3;
                Put(P, A, sgn * hh, 0, 0); Put(N, A, sgn, 0, 0);
                foreach (double[] q in RING) { Put(P, A, sgn * hh, r * q[0], r * q[1]); Put(N, A, sgn, 0, 0); }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    if (sgn > 0) I.AddRange(new[] { c, c + 1 + i, c + 1 + j });
                    else I.AddRange(new[] { c, c + 1 + j, c + 1 + i });
                }
            }
        }

        static void ConeMesh(double r, double height, string axisDir,
                             List<double> P, List<double> N, List<int> I)
        {
            int[] A = PrimAxes(axisDir);
            int n = RING.Length;
            // The apex sits at +hh on the axis and the rim at -hh.
            double hh = height / 2, lat = Math.Sqrt(r * r + height * height);
            // The normal has an axial part r/lat and a radial part height/lat, so r = 1 and height
            // = 1 give about 0.707 each. A zero-size cone falls back to a normal along the axis.
            double rr = lat > 0 ? r / lat : 1, hz = lat > 0 ? height / lat : 0; // cone normal
            for (int i = 0; i < n; i++)
            {
                double ax = RING[i][0], ay = RING[i][1], bx = RING[(i + 1) % n][0], by = RING[(i + 1) % n][1];
                double qx = ax + bx, qy = ay + by, len = Math.Sqrt(qx * qx + qy * qy);
                // The apex normal points along the bisector of the two rim directions; if they
                // cancel, the first direction is used.
                if (len > 0) { qx /= len; qy /= len; } else { qx = ax; qy = ay; }
                int c = P.Count / 3;
                // Each side triangle has its own three vertices, so normals are not shared between
                // triangles.
                Put(P, A, -hh, r * ax, r * ay); Put(P, A, -hh, r * bx, r * by); Put(P, A, hh, 0, 0);
                Put(N, A, rr, hz * ax, hz * ay); Put(N, A, rr, hz * bx, hz * by); Put(N, A, rr, hz * qx, hz * qy);
                I.AddRange(new[] { c, c + 1, c + 2 });
            }
            // The bottom cap adds a centre and a ring with normals along the negative axis, so the
            // cone has 4n+1 vertices.
            int b = P.Count / 3; // the flat bottom
            Put(P, A, -hh, 0, 0); Put(N, A, -1, 0, 0);
            foreach (double[] q in RING) { Put(P, A, -hh, r * q[0], r * q[1]); Put(N, A, -1, 0, 0); }
            for (int i = 0; i < n; i++) I.AddRange(new[] { b, b + 1 + (i + 1) % n, b + 1 + i });
        }

        static void SphereMesh(double r, List<double> P, List<double> N, List<int> I)
        {
            // Y is the pole axis, since h goes to index 1. Indices start at 0, so P must be empty
            // on entry.
            int[] A = PrimAxes("Y-Axis");
            int n = RING.Length;
            for (int k = 0; k <= 12; k++)
            {
                // Rows k = 0..12 read RING entries 18..23 and then 0..6 (k = 6 reads entry 0), so
                // RING needs at least 24 entries.
                int lat = ((k - 6) % 24 + 24) % 24;
                double ss = RING[lat][0], h = RING[lat][1];
                foreach (double[] q in RING)
                {
                    var n3 = new List<double>();
                    Put(n3, A, h, ss * q[0], ss * q[1]);
                    // Each normal is the unscaled direction, and the position is that direction
                    // times r. The sphere has 13n vertices.
                    P.Add(r * n3[0]); P.Add(r * n3[1]); P.Add(r * n3[2]);
                    N.Add(n3[0]); N.Add(n3[1]); N.Add(n3[2]);
                }
            }
            for (int k = 0; k < 12; k++)
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n, a0 = k * n + i, b0 = k * n + j, c0 = (k + 1) * n + j, d0 = (k + 1) * n + i;
                    // The band below row 0 adds only the a, c, d triangle, and the band at k = 11
                    // only a, b, c.
                    if (k > 0) I.AddRange(new[] { a0, b0, c0 });
                    if (k < 11) I.AddRange(new[] { a0, c0, d0 });
                }
        }

        static void BoxMesh(double hx, double hy, double hz, List<double> P, List<double> N, List<int> I)
        {
            // outs lists the two other axes in cyclic order for each face axis.
            var outs = new[] { new[] { 1, 2 }, new[] { 2, 0 }, new[] { 0, 1 } };
            var quad = new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
            for (int axis = 0; axis < 3; axis++)
                foreach (int sgn in new[] { 1, -1 })
                {
                    var n3 = new double[3]; n3[axis] = sgn;
                    int a = outs[axis][0], b = outs[axis][1];
                    int c = P.Count / 3;
                    foreach (int[] q in quad)
                    {
                        // Flipping the second coordinate on negative faces keeps every face
                        // counterclockwise when seen from outside. The box has 24 vertices and 36
                        // indices, and indices start at P.Count / 3.
                        var p = new double[3]; p[axis] = sgn; p[a] = q[0]; p[b] = q[1] * sgn;
                        P.Add(p[0] * hx); P.Add(p[1] * hy); P.Add(p[2] * hz);
                        N.AddRange(n3);
                    }
                    I.AddRange(new[] { c, c + 1, c + 2, c, c + 2, c + 3 });
                }
        }

        // Applies the 16-value COM matrix (translation in elements 12–14) to the mesh
        // positions and, without translation, to the normals.
        static void ComApply(XElement sh, ref List<double> P, ref List<double> N)
        {
            double[] c = Nums(A(sh, "COM"));
            // Any length other than 16 also leaves the mesh unchanged, without a note.
            if (c.Length != 16 || IsIdent(c)) return; // identity is the default case
            // New lists replace the caller's through ref, and the original list objects are not
            // modified. Trailing values beyond a multiple of 3 are dropped.
            var vo = new List<double>(P.Count); var no = new List<double>(N.Count);
            for (int i = 0; i + 2 < P.Count; i += 3)
            {
                double vx = P[i], vy = P[i + 1], vz = P[i + 2];
                for (int k = 0; k < 3; k++)
                    vo.Add(c[k] * vx + c[4 + k] * vy + c[8 + k] * vz + c[12 + k]);
            }
            // Normals use the same upper 3×3 without renormalizing, so a scaling matrix changes
            // their length.
            for (int i = 0; i + 2 < N.Count; i += 3)
            {
                double vx = N[i], vy = N[i + 1], vz = N[i + 2];
                for (int k = 0; k < 3; k++)
                    no.Add(c[k] * vx + c[4 + k] * vy + c[8 + k] * vz);
            }
            P = vo; N = no;
        }

        /// <summary>
        /// Null or unparsable text gives 0 instead of throwing like Parse.
        /// </summary>
        static int IntOr0(string s) =>
            int.TryParse(s, NumberStyles.Integer, IC, out int v) ? v : 0;
        static double FloatOr0(string s) =>
            double.TryParse(s, NumberStyles.Float, IC, out double v) ? v : 0;
    }
}
