/*
 * Simulates the cutter's controller without a background thread: each public call takes the lock
 * and first calls Advance, which plays the queued moves forward by the stopwatch time since the
 * last call. Run, Home and Jog cancel whatever is queued, enqueue moves and dwells through Go, and
 * Run and Home then call Begin to record the program and its step count. Advance dequeues each
 * move, applies its water and abrasive flags and interpolates the stored tool array linearly.
 * AxesOf turns that array into the controller's coordinates and ToolOf turns them back.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq;

namespace MeltaVik.Standalone.TestPlc
{
    // The water jet's controller: X, Y and Z carry a head that tilts by B and turns by C.
    // The nozzle sits Pivot + Standoff from the rotary centre along the head's axis.
    // Programs queue timed moves and dwells, which the clock plays out as it is read.
    public sealed class WaterJetPlc
    {
        /// <summary>
        /// Min and Max are indexed in the same order as Axes; within the shown code only Jog clamps
        /// to them.
        /// </summary>
        public static readonly string[] Axes = { "X", "Y", "Z", "B", "C" };
        public static readonly double[] Min = { 0, 0, -300, -60, -720 };
        public static readonly double[] Max = { 3000, 1400, 0, 60, 720 };
        /// <summary>
        /// Run looks a name up here case-insensitively to report the canonical spelling, but the
        /// cutting paths come from Shape's own lower-case cases.
        /// </summary>
        public static readonly string[] Programs = { "Circle", "Square", "Star", "Flange", "Bevel square" };

        // The blanks being cut, each with its top and the spots a program is cut at in turn.
        public sealed class Plate { public string Name; public double Top; public double[][] Spots; public override string ToString() => Name; }
        /// <summary>
        /// Plate 2 is at index 0, so it is the default blank; its Grid gives 8 spots, and plate 1's
        /// gives 28.
        /// </summary>
        public static readonly Plate[] Plates = {
            new Plate { Name = "Plate 2 - aluminium 8 mm", Top = 8,
                Spots = Grid(new[] {2400.0, 2700.0}, new[] {280.0, 520.0, 760.0, 1000.0}) },
            new Plate { Name = "Plate 1 - stainless 3 mm", Top = 3,
                Spots = Grid(new[] {300.0, 550, 800, 1050, 1300, 1550, 1800}, new[] {300.0, 550, 800, 1050}) },
        };
        /// <summary>
        /// Y is the outer loop, so spots run along X first: xs {2400, 2700} and ys {280, 520} give
        /// (2400,280), (2700,280), (2400,520), (2700,520).
        /// </summary>
        static double[][] Grid(double[] xs, double[] ys) =>
            ys.SelectMany(y => xs.Select(x => new[] { x, y })).ToArray();

        public int PlateIndex { get; set; }   // which blank the next run goes into

        /// <summary>
        /// Feed is per minute, but Rapid, ZSpeed and the divided Feed are per second, and TurnSpeed
        /// is degrees per second; Lift also serves as the bevel program's B tilt.
        /// </summary>
        public const double Pivot = 120, Standoff = 3, TipRest = 200, Rapid = 300, ZSpeed = 80, TurnSpeed = 90, Lift = 30,
            PierceTime = 1,                   // a second with water and abrasive before the line follows
            Kerf = 1,                         // the cut lags the program's line on the inside and leads it on the outside
            OffDwell = 0.1;                   // the dwell when there is nothing to move
        const double K2 = Kerf / 2;
        /// <summary>
        /// With B at zero AxesOf gives Z = 197 + 123 - 200 - 120 = 0, the top of Z's range.
        /// </summary>
        const double HomeZ = TipRest - Standoff;  // the head straight up, Z at zero

        readonly object gate = new object();
        /// <summary>
        /// Kept in the frame ToolOf produces, not in controller axes; only Advance writes it, so
        /// moves that change B or C are straight lines here but not in AxesOf's output.
        /// </summary>
        readonly double[] tool = { 0, 0, HomeZ, 0, 0 };
        readonly Queue<Move> moves = new Queue<Move>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// An empty program means idle; say keeps the last non-null Say of a dequeued move.
        /// </summary>
        string program = "", say = "";
        public double Feed { get; set; } = 600;       // the cutting feed, per minute
        public double CenterX { get; set; } = 2400;   // where a Run puts itself
        public double CenterY { get; set; } = 280;
        public bool MoveOn { get; set; } = true;      // after a program, cut the same one in the next spot

        public double[] AxesNow() { lock (gate) { Advance(); return AxesOf(tool); } }
        /// <summary>
        /// Each call advances the clock and builds all five axes, so separate Pos calls can read
        /// slightly different instants.
        /// </summary>
        public double Pos(int axis) => AxesNow()[axis];
        public bool Water
        {
            get { lock (gate) { Advance(); return water; } }
            set { lock (gate) { Advance(); water = value; } }
        }
        public bool Abrasive
        {
            get { lock (gate) { Advance(); return abrasive; } }
            set { lock (gate) { Advance(); abrasive = value; } }
        }
        public bool Busy { get { lock (gate) { Advance(); return now != null || moves.Count > 0; } } }
        public string Program { get { lock (gate) { Advance(); return program; } } }
        public string Doing
        {
            get
            {
                lock (gate)
                {
                    Advance();
                    // Step counts dequeued moves and steps is the queue length when Begin ran, so
                    // step never passes steps for a program built before Begin.
                    return program.Length == 0 ? "" : program + ": " + say + " (" + Math.Min(step, steps) + " of " + steps + ")";
                }
            }
        }
        /// <summary>
        /// Advance only increments this when a program started with counted true empties its queue,
        /// so Home never adds to it.
        /// </summary>
        public int Runs { get { lock (gate) { Advance(); return runs; } } }
        bool water, abrasive;
        int step, steps, runs;
        bool counts;

        /// <summary>
        /// One lock gives a consistent snapshot of axes and flags; axes needs room for five values.
        /// </summary>
        public void Read(double[] axes, out bool w, out bool a, out bool busy)
        {
            lock (gate) { Advance(); Array.Copy(AxesOf(tool), axes, 5); w = water; a = abrasive; busy = now != null || moves.Count > 0; }
        }

        public object Value(string name)
        {
            // Only names with the nine-character "WaterJet." prefix match anything; null or any
            // other name becomes an empty key and returns null.
            string key = name != null && name.StartsWith("WaterJet.") ? name.Substring(9) : "";
            int axis = Array.IndexOf(Axes, key);
            if (axis >= 0) return Pos(axis);
            switch (key)
            {
                case "Water": return Water; case "Abrasive": return Abrasive; case "LowPressure": return false;
                case "Busy": return Busy; case "Runs": return Runs; case "Program": return Program;
                default: return null;
            }
        }

        // From where the tool is, with wherever the head now points.
        public static double[] AxesOf(double[] t)
        {
            // B tilts the head from vertical and C turns it, giving the unit vector (cos C sin B,
            // sin C sin B, cos B); with B at zero only Z moves, and Z = t[2] + 123 - 320.
            double b = t[3] * Math.PI / 180, c = t[4] * Math.PI / 180, l = Pivot + Standoff;
            double dx = Math.Cos(c) * Math.Sin(b), dy = Math.Sin(c) * Math.Sin(b), dz = Math.Cos(b);
            return new[] { t[0] + l * dx, t[1] + l * dy, t[2] + l * dz - TipRest - Pivot, t[3], t[4] };
        }
        // The same, from the coordinates the controller takes.
        static double[] ToolOf(double[] ax)
        {
            double b = ax[3] * Math.PI / 180, c = ax[4] * Math.PI / 180, l = Pivot + Standoff;
            // Subtracts the same offset AxesOf adds, so AxesOf(ToolOf(ax)) returns ax.
            return new[] { ax[0] - l * Math.Cos(c) * Math.Sin(b), ax[1] - l * Math.Sin(c) * Math.Sin(b),
                           ax[2] + TipRest + Pivot - l * Math.Cos(b), ax[3], ax[4] };
        }

        /// <summary>
        /// Cancels any program without touching water or abrasive, then moves the one axis to the
        /// clamped value.
        /// </summary>
        public void Jog(int axis, double v)
        {
            lock (gate) { Advance(); StopLocked();
                double[] ax = AxesOf(tool); ax[axis] = Math.Max(Min[axis], Math.Min(Max[axis], v));
                // With water on the jog moves at the cutting feed; otherwise Z jogs at ZSpeed and
                // the other axes at Rapid.
                Go(ToolOf(ax), water ? Feed / 60 : axis == 2 ? ZSpeed : Rapid, null, null, "jog " + Axes[axis]); }
        }

        // The EmergencyStop trigger: stop everything, pump off.
        public void Stop() { lock (gate) { Advance(); StopLocked(); water = false; abrasive = false; } }

        // Drops the running program and every queued move; the head stays where it is.
        void StopLocked() { moves.Clear(); now = null; program = ""; say = ""; counts = false; }

        // Water off, up with the head straightened, then home: X and Y at zero, Z at the top.
        public void Home()
        {
            lock (gate) { Advance(); StopLocked();
                // A dwell with both flags false, so the pump stops before any motion.
                Go(null, OffDwell, false, false, "water off");
                double[] top = (double[])Last().Clone(); top[2] = HomeZ; top[3] = 0; top[4] = 0;  // up and straightened before the head goes home
                Go(top, ZSpeed, null, null, "up, the head straight");
                // In the tool frame this point is all zeros in controller axes, since HomeZ maps
                // to Z = 0.
                Go(new double[] { 0, 0, HomeZ, 0, 0 }, Rapid, null, null, "home");
                // Not counted, so a finished Home leaves Runs unchanged.
                Begin("Home", false);
            }
        }

        // Cuts the named program at CenterX, CenterY on the chosen plate: each contour is
        // pierced and cut with water and abrasive, then the head goes home.
        public void Run(string name)
        {
            lock (gate) { Advance(); StopLocked();
                // An out-of-range PlateIndex is clamped here rather than rejected.
                var p = Plates[Math.Max(0, Math.Min(Plates.Length - 1, PlateIndex))];
                var contours = Shape(name, CenterX, CenterY);
                // An unknown name has already cancelled the running program; the head stops where
                // it is and the water state is kept.
                if (contours == null) return;

                // Heights are in the tool frame: on the aluminium plate cut is 8 and safe is 38.
                double cut = p.Top, safe = cut + Lift;
                // Converts the feed to per second, with a floor of 1 per minute: 600 becomes 10.
                double f = Math.Max(1, Feed) / 60;
                Go(null, OffDwell, false, false, null);
                // Never lowers the head; if it is already above safe it stays there.
                double[] up = (double[])Last().Clone(); up[2] = Math.Max(up[2], safe);
                Go(up, ZSpeed, null, null, "up");
                int i = 0;
                foreach (var c in contours)
                {
                    i++;
                    string what = c.What + (contours.Count > 1 ? " (" + i + " of " + contours.Count + ")" : "");
                    // The head is tilted and turned to the contour's B and C0 during this travel,
                    // so the descent and pierce change no angle.
                    Go(new[] { c.Pierce[0], c.Pierce[1], safe, c.B, c.C0 }, Rapid, null, null, "to the pierce point of " + what);
                    Go(new[] { c.Pierce[0], c.Pierce[1], cut, c.B, c.C0 }, ZSpeed, null, null, "down");
                    Go(null, PierceTime, true, true, "water and abrasive on: piercing");
                    foreach (var pt in c.Path)
                        Go(new[] { pt[0], pt[1], cut, c.B, pt.Length > 2 ? pt[2] : c.C0 }, f, null, null, "cutting " + what);
                    Go(null, OffDwell, false, false, "water off");
                    double[] up2 = (double[])Last().Clone(); up2[2] = safe;
                    Go(up2, ZSpeed, null, null, "up");
                }
                // Straightening happens on the way up, before the rapid home, exactly as Home does
                // it.
                double[] home = (double[])Last().Clone(); home[2] = HomeZ; home[3] = 0; home[4] = 0;
                Go(home, ZSpeed, null, null, "up, the head straight");
                Go(new double[] { 0, 0, HomeZ, 0, 0 }, Rapid, null, null, "home");

                Begin(Programs.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? name, true);
                // The centre moves on as soon as the program is queued, so CenterX and CenterY
                // already name the next spot while this one is cut.
                if (MoveOn) NextSpot(p);
            }
        }
        void NextSpot(Plate p)
        {
            // If the centre matches no spot within 1, at is -1 and the first spot is chosen; after
            // the last spot it wraps to the first.
            int at = Array.FindIndex(p.Spots, s => Math.Abs(s[0] - CenterX) < 1 && Math.Abs(s[1] - CenterY) < 1);
            var next = p.Spots[(at + 1) % p.Spots.Length]; CenterX = next[0]; CenterY = next[1];
        }

        public void ChoosePlate(int i)
        {
            // Resets the centre to the plate's first spot but leaves a running program alone.
            lock (gate) { PlateIndex = Math.Max(0, Math.Min(Plates.Length - 1, i)); CenterX = Plates[PlateIndex].Spots[0][0]; CenterY = Plates[PlateIndex].Spots[0][1]; }
        }

        // What is cut next: one closed path at the cutting height, B and C0 what they
        // will be there, and the pierce point it is entered from.
        sealed class Contour { public string What; public double[] Pierce; public double B, C0; public List<double[]> Path = new List<double[]>(); }

        /// <summary>
        /// Holes are offset inward and outer edges outward by half the kerf; a hole is pierced at
        /// its centre, an outer edge 6 below its bottom point.
        /// </summary>
        static Contour Circle(string what, double cx, double cy, double r, bool hole)
        {
            double pr = hole ? r - K2 : r + K2;
            var c = new Contour { What = what, Pierce = hole ? new[] { cx, cy } : new[] { cx, cy - pr - 6 } };
            // Segments are about 2 long, at least 24: the D80 disc has radius 40.5, circumference
            // 254.5 and 128 segments; a D16 hole of radius 7.5 gets the minimum 24.
            int n = Math.Max(24, (int)Math.Ceiling(2 * Math.PI * pr / 2));
            // The loop runs to n inclusive so the path ends where it began, at the bottom point
            // straight above an outer pierce point.
            for (int i = 0; i <= n; i++)
            {
                double a = -Math.PI / 2 + 2 * Math.PI * i / n;
                c.Path.Add(new[] { cx + pr * Math.Cos(a), cy + pr * Math.Sin(a) });
            }
            return c;
        }

        static List<Contour> Shape(string name, double cx, double cy)
        {
            var list = new List<Contour>();
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "circle":
                    list.Add(Circle("the disc D80", cx, cy, 40, false));
                    return list;
                case "square":
                    // Half-side plus half-kerf, 50.5, so the cut lies outside the 100 square; the
                    // path starts and ends mid bottom edge.
                    double h = 50 + K2;
                    var sq = new Contour { What = "the square 100 x 100", Pierce = new[] { cx, cy - h - 6 } };
                    sq.Path.Add(new[] { cx, cy - h }); sq.Path.Add(new[] { cx + h, cy - h }); sq.Path.Add(new[] { cx + h, cy + h });
                    sq.Path.Add(new[] { cx - h, cy + h }); sq.Path.Add(new[] { cx - h, cy - h }); sq.Path.Add(new[] { cx, cy - h });
                    list.Add(sq);
                    return list;
                case "star":
                    // The star carries no kerf offset; it is pierced 10 below its lowest inner
                    // point.
                    var st = new Contour { What = "the star", Pierce = new[] { cx, cy - 24 - 10 } };
                    for (int k = 0; k <= 10; k++)
                    {
                        // Eleven points 36 degrees apart from 270, even ones at radius 24 and odd
                        // ones at 60; k = 10 reaches 630, back at the start.
                        double a = (270 + 36 * k) * Math.PI / 180, r = k % 2 == 0 ? 24 : 60;
                        st.Path.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) });
                    }
                    list.Add(st);
                    return list;
                case "flange":
                    // The four D16 holes on radius 55 at 45, 135, 225 and 315 degrees, then the
                    // bore, are queued before the outer D160 edge.
                    for (int k = 0; k < 4; k++)
                    {
                        double a = (45 + 90 * k) * Math.PI / 180;
                        list.Add(Circle("a bolt hole D16", cx + 55 * Math.Cos(a), cy + 55 * Math.Sin(a), 8, true));
                    }
                    list.Add(Circle("the bore D40", cx, cy, 20, true));
                    list.Add(Circle("the flange D160", cx, cy, 80, false));
                    return list;
                case "bevel square":
                    // Tilted 30 by B with no kerf offset; C holds steady along each edge and turns
                    // 90 in place at each corner.
                    var be = new Contour { What = "the bevelled square", Pierce = new[] { cx, cy - 50 - 8 }, B = Lift, C0 = 90 };
                    be.Path.Add(new[] { cx, cy - 50, 90.0 });
                    double[][] corners = { new[] { cx + 50, cy - 50.0 }, new[] { cx + 50, cy + 50.0 }, new[] { cx - 50, cy + 50.0 }, new[] { cx - 50, cy - 50.0 } };
                    for (int k = 0; k < 4; k++)
                    {
                        // Corners get C 90, 180, 270 and 360 on arrival and 180, 270, 360 and 450
                        // on leaving, so the path turns one full circle, within C's 720 limit.
                        double c = 90 + 90 * k;
                        be.Path.Add(new[] { corners[k][0], corners[k][1], c });
                        be.Path.Add(new[] { corners[k][0], corners[k][1], c + 90 });
                    }
                    be.Path.Add(new[] { cx, cy - 50, 450.0 });
                    list.Add(be);
                    return list;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The end of the last queued move, else the current move's target, else the tool; each new
        /// move starts from where the previous one ends.
        /// </summary>
        double[] Last() => moves.Count > 0 ? moves.Last().To : now != null ? now.To : tool;

        void Go(double[] to, double speedOrDwell, bool? w, bool? a, string what)
        {
            // A null target makes a dwell where the head will be; the clone keeps later edits to
            // Last's array out of queued moves.
            var m = new Move { To = (double[])(to ?? Last()).Clone(), Water = w, Abrasive = a, Say = what };
            // The floor at OffDwell keeps every move's speed positive, which Advance uses to tell
            // moves from dwells and to divide by.
            if (to == null) m.Dwell = speedOrDwell; else m.Speed = Math.Max(OffDwell, speedOrDwell);
            moves.Enqueue(m);
        }
        void Begin(string name, bool counted)
        {
            // Called after the moves are queued, so steps is their count; resetting last keeps the
            // time spent building the queue from being played.
            program = name; steps = moves.Count; step = 0; counts = counted;
            last = clock.Elapsed.TotalSeconds;
        }

        Move now;
        double[] from;
        double tNow, tAll;
        double last;

        void Advance()
        {
            // A clock that reads earlier than last gives a zero step rather than running moves
            // backwards.
            double t = clock.Elapsed.TotalSeconds, dt = Math.Max(0, t - last);
            last = t;
            while (true)
            {
                if (now == null)
                {
                    // Finishing the queue clears the program and counts a run only for counted
                    // programs.
                    if (moves.Count == 0) { if (program.Length > 0) { if (counts) runs++; program = ""; say = ""; counts = false; } return; }
                    now = moves.Dequeue(); step++;
                    if (now.Say != null) say = now.Say;
                    if (now.Water.HasValue) water = now.Water.Value;
                    if (now.Abrasive.HasValue) abrasive = now.Abrasive.Value;
                    from = (double[])tool.Clone(); tNow = 0;
                    // Time for the path through the three translations, or for turning
                    // the head's angles at TurnSpeed, whichever is slower.
                    double lin = Math.Sqrt(Enumerable.Sum(Enumerable.Range(0, 3), i => (now.To[i] - from[i]) * (now.To[i] - from[i])));
                    // The larger of the B and C changes in degrees; with TurnSpeed 90, a 180 turn
                    // takes 2 seconds however short the linear path.
                    double ang = Math.Max(Math.Abs(now.To[3] - from[3]), Math.Abs(now.To[4] - from[4]));
                    // For example, 300 of travel at Rapid 300 takes 1 second; a dwell takes its
                    // Dwell, and a zero dwell finishes at once with q set to 1.
                    tAll = now.Speed > 0 ? Math.Max(lin / now.Speed, ang / TurnSpeed) : now.Dwell;
                }
                // Spends the elapsed time on the current move and keeps the rest, so one call can
                // finish several moves.
                double k = Math.Min(tAll - tNow, dt); tNow += k; dt -= k;
                double q = tAll > 0 ? tNow / tAll : 1;
                for (int i = 0; i < 5; i++) tool[i] = from[i] + (now.To[i] - from[i]) * q;
                // Unfinished moves stop here; the small tolerance lets rounding in tNow still
                // count as finished.
                if (tNow < tAll - 1e-12) break;
                // Snaps to the exact target so rounding does not build up from move to move.
                Array.Copy(now.To, tool, 5); now = null;
            }
        }

        /// <summary>
        /// A positive Speed makes this a move, otherwise it is a Dwell; null flags leave water and
        /// abrasive as they are.
        /// </summary>
        sealed class Move { public double[] To; public double Speed, Dwell; public bool? Water, Abrasive; public string Say; }
    }
}
