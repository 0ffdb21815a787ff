/******************************************************************************

	The variables the PLC holds.  Nothing here is part of the product:
	it is a PLC to drive the machine from, so that the machine has
	something to connect to.

******************************************************************************/

using System;

namespace MeltaVik.Standalone.TestPlc
{
	/// <summary>
	/// Keeps the test PLC's shared values behind one lock: two plain variables, a running flag, and
	/// the yoke, lamp and run values from whichever model last called FromModel. It also owns the
	/// gantry and water-jet controllers.
	/// </summary>
	public sealed class PlcState
	{
		private readonly object gate = new object();
		private readonly DateTime t0 = DateTime.UtcNow;

		public readonly GantryPlc Gantry = new GantryPlc();
		public readonly WaterJetPlc WaterJet = new WaterJetPlc();

		private double var1;
		private double var2;
		/// <summary>
		/// Stays NaN until a model reports a yoke.
		/// </summary>
		private double yoke = double.NaN;

		private bool lamp;
		private bool run;
		private bool running = true;

		private string via = "";

		public double Var1 { get { lock (gate) return var1; } set { lock (gate) var1 = value; } }
		public double Var2 { get { lock (gate) return var2; } set { lock (gate) var2 = value; } }

		public bool Running { get { lock (gate) return running; } set { lock (gate) running = value; } }

		/// <summary>
		/// Tenths of seconds since construction, wrapping at 30000: after 3001.5 s it reads 15.
		/// </summary>
		public int Counter => (int) ((DateTime.UtcNow - t0).TotalSeconds * 10) % 30000;

		public double Yoke { get { lock (gate) return yoke; } }

		public bool Lamp { get { lock (gate) return lamp; } }
		public bool Run { get { lock (gate) return run; } }

		// Which model moved the yokes last, so a screen that shows the
		// PLC can say what is being run rather than just the numbers.
		public string Via { get { lock (gate) return via; } }

		/// <summary>
		/// A null argument leaves its field unchanged, but via is always overwritten. All fields
		/// change under one lock, so a reader never sees half an update.
		/// </summary>
		public void FromModel(string from, double? y, bool? l = null, bool? r = null)
		{
			lock (gate)
			{
				if (y.HasValue) yoke = y.Value;
				if (l.HasValue) lamp = l.Value;
				if (r.HasValue) run = r.Value;
				via = from;
			}
		}
	}
}
