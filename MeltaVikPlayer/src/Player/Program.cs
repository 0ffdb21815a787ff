/*
 * The player's start, its log and its window. Main reads the model bundle from the program's own
 * PAYLOAD resource or, where there is none (a bare player, or a system without the resource API),
 * from the zip file named first on the command line; unpacks it under DataRoot and shows it. The
 * window holds the web view on the unpacked model, whose page reaches the links' hub through its
 * LinkUrl or through the web view's messages, asks once whether the links may be opened, and
 * opens the Connections window from its button.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using MeltaVik.Standalone.Comm;
using Microsoft.Web.WebView2.WinForms;

namespace MeltaVik.Player
{
internal static class Program
{
	public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "Player");

	[STAThread]
	static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Payload p = null;
		try
		{
			try { p = Payload.FromResource(); }
			catch (EntryPointNotFoundException) { }   // no resource API on this system: as no resource
			catch (DllNotFoundException) { }
			if (p == null && args.Length > 0) p = Payload.FromFile(args[0]);
			if (p == null) { MessageBox.Show("This player holds no model. Start it with a model bundle (a .zip) that MeltaVik saved.", "MeltaVik player", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
			string dir = p.Unpack(Path.Combine(DataRoot, "models"));
			Application.Run(new PlayerWindow(p.Info, dir));
			return 0;
		}
		catch (Exception x)
		{
			Log.Write("not started: " + x.Message);
			MessageBox.Show("The model could not be opened: " + x.Message, "MeltaVik player", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return 1;
		}
	}
}

internal static class Log
{
	static readonly object gate = new object();
	public static string File => Path.Combine(Program.DataRoot, "player.log");
	/// <summary>Appends a line to the player's log; from any thread, never throws.</summary>
	public static void Write(string line)
	{
		lock (gate)
		{
			try
			{
				Directory.CreateDirectory(Program.DataRoot);
				System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
			}
			catch (Exception) { }
		}
	}
}

internal sealed class PlayerWindow : Form
{
	internal readonly WebView2 Web = new WebView2 { Dock = DockStyle.Fill };
	internal readonly PlayerComm Comm;
	readonly PlayerInfo info;

	public PlayerWindow(PlayerInfo info, string dir)
	{
		this.info = info;
		Text = info.Title;
		Width = 1280; Height = 800;
		StartPosition = FormStartPosition.CenterScreen;
		// Posts come from any thread, the hub's lock held: BeginInvoke, never a waiting Invoke.
		Comm = new PlayerComm(info, s => { if (IsHandleCreated) BeginInvoke((Action)(() => { if (Web.CoreWebView2 != null) Web.CoreWebView2.PostWebMessageAsString(s); })); });
		Comm.Out = Log.Write;   // what the links say goes to player.log too
		Comm.Hub.AskTrust = q => OpcUaDialogs.OnUi(this, () => OpcUaDialogs.AskTrust(this, q));
		Comm.Hub.AskLogin = q => OpcUaDialogs.OnUi(this, () => OpcUaDialogs.AskLogin(this, q));
		ToolStrip bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
		ToolStripButton links = new ToolStripButton("⇄ Connections") { ToolTipText = "The model's links to other systems", Enabled = info.Comm.Count > 0 };
		links.Click += (s, e) => { using (ConnectionsForm f = new ConnectionsForm(Comm, info.Title)) f.ShowDialog(this); };
		bar.Items.Add(links);
		Controls.Add(Web);
		Controls.Add(bar);
		Load += async (s, e) =>
		{
			await Web.EnsureCoreWebView2Async();
			Web.CoreWebView2.WebMessageReceived += (o, m) =>
			{
				try { Comm.Hub.OnMessage(m.TryGetWebMessageAsString()); }
				catch (Exception x) { Log.Write("page message not taken: " + x.Message); }
			};
			string page = new Uri(Path.Combine(dir, "index.html")).AbsoluteUri + "?model=" + Uri.EscapeDataString(info.Model)
				+ "&start=" + Uri.EscapeDataString(info.Start) + "&core=" + Uri.EscapeDataString(info.Core) + "&link=" + Uri.EscapeDataString(Comm.Hub.LinkUrl ?? "");
			Web.CoreWebView2.Navigate(page);
			Log.Write("opened " + page);
		};
		Shown += (s, e) =>
		{
			if (Comm.Links.Count == 0) return;
			if (Comm.AllowedBefore()) { Comm.Allow(true, false); return; }
			bool yes = MessageBox.Show(this, ConnectionsForm.Question(Comm), info.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			Comm.Allow(yes, yes);
		};
		FormClosed += (s, e) => Comm.Dispose();
	}
}
}
