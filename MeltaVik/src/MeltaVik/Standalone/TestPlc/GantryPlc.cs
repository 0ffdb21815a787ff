/******************************************************************************

	A gantry router that behaves like a machine, not like a variable: each
	axis has a travel and a lead, a move has a speed, and a move takes the
	time the machine says it takes.  Ask where it is while it moves and it
	is somewhere in between, which is what a real controller reports.

******************************************************************************/

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MeltaVik.Standalone.TestPlc
{
	/// <summary>
	/// Models a three-axis router whose position is worked out from elapsed time rather than stored
	/// as it is commanded. Set, Stop, Home and Run queue straight-line moves through Go, and Run
	/// and Home then call Begin. Every reader first calls Advance under the shared lock. Advance
	/// spends the time since its last call walking the queue at each move's speed and interpolating
	/// the axes. Each command first advances and clears the queue, so a new command takes over from
	/// wherever the machine has got to.
	/// </summary>
	public sealed class GantryPlc
	{
		// 4096 increments a revolution over the lead
		public const int IncPerRev = 4096;

		// mm/s
		public const double Rapid = 250;
		/// <summary>
		/// Z grows downwards. Run and Home send Z to 0 for "up", ApproachZ is the height where the
		/// spindle starts, and CutZ, 12 mm lower, is "into the workpiece". All three lie within Z's
		/// 125 mm travel.
		/// </summary>
		public const double SafeZ = 0;
		public const double ApproachZ = 100;
		public const double CutZ = 112;

		public static readonly string[] Axes = { "X", "Y", "Z" };

		// mm of travel per axis revolution
		public static readonly double[] Lead = { 20, 20, 10 };
		/// <summary>
		/// Set clamps a position to 0..Travel[axis] for that axis.
		/// </summary>
		public static readonly double[] Travel = { 800, 500, 125 };

		/// <summary>
		/// These are the names Path accepts, matched case-insensitively.
		/// </summary>
		public static readonly string[] Programs = { "Square", "Circle", "Pocket" };

		// Increments per revolution derive from lead (mm per rev).
		public static int Inc(int axis, double mm)
			=> (int) Math.Round(mm * IncPerRev / Lead[axis]);

		/// <summary>
		/// Guards every field below; Advance and StopLocked assume it is held.
		/// </summary>
		private readonly object gate = new object();
		private readonly double[] pos = new double[3];
		private readonly Queue<Move> moves = new Queue<Move>();
		/// <summary>
		/// Time source for Advance; last holds the seconds on this clock already consumed.
		/// </summary>
		private readonly Stopwatch clock = Stopwatch.StartNew();

		private string program = "";
		private string say = "";

		/// <summary>
		/// The move being executed. from is its start point, done is the mm covered so far out of
		/// its length, step counts the dequeued moves and steps is the total that Begin recorded.
		/// </summary>
		private Move now;
		private double[] from;
		private double done;
		private double length;
		private double last;
		private bool spindle;
		private int step;
		private int steps;

		/// <summary>
		/// Cutting speed in mm/s. Run reads it when it queues moves, so a change only affects later
		/// programs.
		/// </summary>
		public double Feed { get; set; } = 100;

		public double Pos(int axis)
		{
			lock (gate)
			{
				Advance();
				return pos[axis];
			}
		}

		/// <summary>
		/// Takes the live position and converts it through Inc. X at 100 mm gives 100·4096/20 =
		/// 20480, and Z at 112 mm gives 45875.2, which rounds to 45875.
		/// </summary>
		public int Increments(int axis) => Inc(axis, Pos(axis));

		public bool Spindle
		{
			// The setter does not advance; the next dequeued move that carries a spindle state
			// overrides it.
			get { lock (gate) { Advance(); return spindle; } }
			set { lock (gate) { spindle = value; } }
		}

		public string Program
		{
			get { lock (gate) { Advance(); return program; } }
		}

		// What the controller is reporting back: which program is
		// running and which of the steps has been done.
		public string Doing
		{
			get
			{
				lock (gate)
				{
					Advance();
					// For Square, Path gives 5 points: 4 cutting moves plus 6 framing moves makes
					// 10 steps, so a report reads "Square: cutting (5 of 10)". Math.Min keeps step
					// from showing past steps.
					return program.Length == 0
						? ""
						: program + ": " + say + " (" + Math.Min(step, steps) + " of " + steps + ")";
				}
			}
		}

		/// <summary>
		/// Stops the program and jumps instantly; Set(0, 900) puts X at 800, and -5 puts it at 0.
		/// </summary>
		public void Set(int axis, double mm)
		{
			lock (gate)
			{
				Advance();
				// Advancing first freezes the axes at their interpolated point rather than where
				// the last read left them.
				StopLocked();
				pos[axis] = Math.Max(0, Math.Min(Travel[axis], mm));
			}
		}

		public void Stop()
		{
			lock (gate)
			{
				Advance();
				StopLocked();
			}
		}

		/// <summary>
		/// Leaves pos and spindle untouched, so the spindle keeps its last state after a stop.
		/// </summary>
		private void StopLocked()
		{
			moves.Clear();

			now = null;
			program = "";
			say = "";
		}

		public void Home()
		{
			lock (gate)
			{
				Advance();
				StopLocked();

				// Raises Z before moving X and Y so the tool clears first; null axes keep their
				// value.
				Go(null, null, 0, Rapid, false, "up");
				Go(0, 0, null, Rapid, null, "home");

				Begin("Home");
			}
		}

		public void Run(string name)
		{
			lock (gate)
			{
				Advance();
				// Stopping happens before the name is checked, so an unknown name still halts a
				// running program and leaves the machine idle.
				StopLocked();

				var path = Path(name);

				if (path == null)
					return;

				Go(null, null, 0, Rapid, null, "up");
				Go(path[0][0], path[0][1], null, Rapid, null, "to the start");
				Go(null, null, ApproachZ, Rapid, true, "down, the spindle on");
				// Plunges at a quarter of Feed: at 100 mm/s the 12 mm plunge runs at 25 mm/s and
				// takes 0.48 s.
				Go(null, null, CutZ, Feed / 4, null, "into the workpiece");

				for (int i = 1; i < path.Count; i++)
					Go(path[i][0], path[i][1], null, Feed, null, "cutting");

				Go(null, null, 0, Rapid, false, "up, the spindle off");
				Go(0, 0, null, Rapid, null, "home");

				Begin(name);
			}
		}

		// The shapes the machine cuts, in millimetres.  A shape the
		// machine doesn't know is refused rather than cut into something.
		private static List<double[]> Path(string name)
		{
			var path = new List<double[]>();

			// A null name is treated as empty and matches nothing.
			switch ((name ?? "").ToLowerInvariant())
			{
				case "square":
					path.Add(new[] { 200.0, 120 });
					path.Add(new[] { 600.0, 120 });
					path.Add(new[] { 600.0, 380 });
					path.Add(new[] { 200.0, 380 });
					path.Add(new[] { 200.0, 120 });
					return path;

				case "circle":
					// Makes 73 points at 5° steps; i = 0 and i = 72 coincide, so the circle
					// closes. It spans X 260..540 and Y 110..390.
					for (int i = 0; i <= 72; i++)
					{
						double a = i * Math.PI * 2 / 72;
						path.Add(new[] { 400 + 140 * Math.Cos(a), 250 + 140 * Math.Sin(a) });
					}
					return path;

				case "pocket":
					// Makes nine passes 25 mm apart from Y 150 to 350, alternating direction, so
					// each pass starts where the last ended.
					for (int b = 0; b <= 8; b++)
					{
						double y = 150 + b * 25;

						if (b % 2 == 0)
						{
							path.Add(new[] { 250.0, y });
							path.Add(new[] { 550.0, y });
						}
						else
						{
							path.Add(new[] { 550.0, y });
							path.Add(new[] { 250.0, y });
						}
					}
					return path;
			}

			return null;
		}

		private void Go(double? x, double? y, double? z, double speed, bool? sp, string what)
		{
			// A move starts from the last queued target; with an empty queue it starts from the
			// current position.
			var from = moves.Count > 0 ? moves.Last().To : (double[]) pos.Clone();
			var to = new[] { x ?? from[0], y ?? from[1], z ?? from[2] };

			// The 1 mm/s floor keeps Advance's division by Speed away from zero.
			moves.Enqueue(new Move { To = to, Speed = Math.Max(1, speed), Spindle = sp, Say = what });
		}

		private void Begin(string name)
		{
			program = name;

			steps = moves.Count;
			step = 0;
			last = clock.Elapsed.TotalSeconds;
		}

		/// <summary>
		/// dt can span several moves. With 5 mm left at 250 mm/s (0.02 s) and dt = 0.1 s, the
		/// remaining 0.08 s goes into the next move.
		/// </summary>
		private void Advance()
		{
			var now = clock.Elapsed.TotalSeconds;
			var dt = Math.Max(0, now - last);
			last = now;

			while (dt > 0)
			{
				if (this.now == null)
				{
					if (moves.Count == 0)
					{
						// An emptied queue ends the program, so Program and Doing go blank.
						if (program.Length > 0)
						{
							program = "";
							say = "";
						}
						return;
					}

					this.now = moves.Dequeue();

					step++;
					say = this.now.Say;

					if (this.now.Spindle != null)
						spindle = this.now.Spindle.Value;

					from = (double[]) pos.Clone();
					done = 0;
					// Euclidean distance, so Speed is the tool's speed along the line, not per
					// axis.
					length = Math.Sqrt(Enumerable.Range(0, 3).Sum(i
						=> (this.now.To[i] - from[i]) * (this.now.To[i] - from[i])));
				}

				double got = Math.Min(length - done, this.now.Speed * dt);
				done += got;
				dt -= got / this.now.Speed;

				// Every axis finishes together: all are driven by the
				// same fraction of the move.
				double f = length > 0 ? done / length : 1;
				for (int i = 0; i < 3; i++)
					pos[i] = from[i] + (this.now.To[i] - from[i]) * f;

				// Snaps to the target to absorb rounding left by the division.
				if (done >= length - 1e-9)
				{
					for (int i = 0; i < 3; i++) pos[i] = this.now.To[i];
					this.now = null;
				}
			}
		}

		/// <summary>
		/// Spindle null leaves the spindle as it is; Say is what Doing reports while the move runs.
		/// </summary>
		private sealed class Move
		{
			public double[] To;
			public double Speed;
			public bool? Spindle;
			public string Say;
		}
	}
}
