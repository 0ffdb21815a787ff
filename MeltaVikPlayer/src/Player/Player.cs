/*
 * Reads a zipped model bundle either from a PAYLOAD raw-data resource in the running executable or
 * from a zip file. It names the bundle by a short SHA-256 prefix of its bytes and parses its
 * player.json into a PlayerInfo with its list of links. Unpack extracts the bundle into a folder
 * named after the model and that hash. It extracts into a per-process temporary folder and writes
 * a .complete marker last, so a finished folder is reused and a half-written one is redone; it
 * then prunes older unpacks of the same model. ConnectionsForm shows a PlayerComm's links, polls
 * it every 300 ms for state and new log lines, and lets the operator readdress, log in, allow and
 * save.
 */
using LibUA;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using S7.Net;
using MeltaVik.Standalone;
using MeltaVik.Standalone.Comm;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MeltaVik.Player
{
// The model bundle carried by the program: a zip holding player.json and the model's files.
internal sealed class Payload
{
	/// <summary>
	/// The whole bundle's bytes, kept so Unpack can reread the entries after From has parsed
	/// player.json.
	/// </summary>
	public byte[] Zip;
	/// <summary>
	/// Twelve lowercase hex characters; the same bytes always give the same folder name, and any
	/// changed byte gives a new one.
	/// </summary>
	public string Hash;
	public PlayerInfo Info;
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr GetModuleHandle(string name);
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr FindResource(IntPtr module, string name, IntPtr type);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr LoadResource(IntPtr module, IntPtr info);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr LockResource(IntPtr data);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern uint SizeofResource(IntPtr module, IntPtr info);
	/// <summary>
	/// The Win32 raw-data resource type, passed as an integer ID rather than a string.
	/// </summary>
	static readonly IntPtr RT_RCDATA = (IntPtr)10;

	/// <summary>
	/// Looks in the current executable's module (GetModuleHandle with null); returns null when
	/// there is no resource so the caller can fall back to a file, and throws when the resource
	/// exists but is empty.
	/// </summary>
	public static Payload FromResource()
	{
		IntPtr m = GetModuleHandle(null);
		IntPtr r = FindResource(m, "PAYLOAD", RT_RCDATA);
		if (r == IntPtr.Zero) return null; // the bare compiled host: no model yet
		uint size = SizeofResource(m, r);
		IntPtr data = LockResource(LoadResource(m, r));
		if (data == IntPtr.Zero || size == 0) throw new InvalidDataException("the resource PAYLOAD is empty");
		byte[] zip = new byte[size];
		// LockResource points into the loaded image, so the bytes are copied into a managed array
		// that a MemoryStream can read.
		Marshal.Copy(data, zip, 0, (int)size);
		return From(zip);
	}
	/// <summary>
	/// Reads the whole file into memory; I/O exceptions propagate to the caller.
	/// </summary>
	public static Payload FromFile(string zip) { return From(File.ReadAllBytes(zip)); }
	/// <summary>
	/// Hashes the raw bytes before opening them as a zip; a non-zip input throws from ZipArchive,
	/// and a zip without player.json throws InvalidDataException.
	/// </summary>
	static Payload From(byte[] zip)
	{
		Payload p = new Payload(); p.Zip = zip;
		// Take(6) with "x2" gives 12 hex characters, for example first bytes 0x0a and 0xff start
		// the name with "0aff".
		using (SHA256 sha = SHA256.Create()) p.Hash = string.Concat(sha.ComputeHash(zip).Take(6).Select(b => b.ToString("x2"))); // the folder name
		using (ZipArchive z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
		{
			ZipArchiveEntry e = z.GetEntry("player.json");
			if (e == null) throw new InvalidDataException("player.json is missing");
			using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8)) p.Info = ParseInfo(r.ReadToEnd());
		}
		return p;
	}
	/// <summary>
	/// Numbers and strings both pass through Convert.ToString with the invariant culture; S falls
	/// back to def when a key is missing, null or blank after trimming, and otherwise returns the
	/// trimmed text.
	/// </summary>
	static PlayerInfo ParseInfo(string json)
	{
		Dictionary<string, object> o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
		string S(string k, string def) { object x; return o.TryGetValue(k, out x) && x != null && Convert.ToString(x, CultureInfo.InvariantCulture).Trim().Length > 0 ? Convert.ToString(x, CultureInfo.InvariantCulture).Trim() : def; }
		PlayerInfo p = new PlayerInfo();
		// A missing format counts as 1, a non-integer value makes int.Parse throw, and only values
		// above 1 are rejected.
		p.Format = int.Parse(S("format", "1"), CultureInfo.InvariantCulture);
		if (p.Format > 1) throw new InvalidDataException("the model was made by a newer MeltaVik (player format " + p.Format + ")");
		// Name must be set first because the Title and Model defaults derive from it: name "Press"
		// with no title or model gives Title "Press" and Model "Press.sim3d".
		p.Name = S("name", p.Name);
		p.Title = S("title", p.Name);
		p.Model = S("model", p.Name + ".sim3d");
		// Start and Core keep the PlayerInfo defaults "run" and "worker" when absent.
		p.Start = S("start", p.Start);
		p.Core = S("core", p.Core);
		p.MeltaVik = S("meltavik", "");
		p.Made = S("made", "");
		{
			object c;
			// Only a JSON array, which the serializer yields as an ArrayList, is read; any other
			// shape leaves Comm empty.
			if (o.TryGetValue("comm", out c) && c is ArrayList) foreach (object it in (ArrayList)c)
			{
				Dictionary<string, object> d = it as Dictionary<string, object>;
				// Unlike S, T returns "" for a missing or null key and does not trim.
				string T(string k) { object x; return d.TryGetValue(k, out x) && x != null ? Convert.ToString(x, CultureInfo.InvariantCulture) : ""; }
				// Entries that are not objects or have an empty name are skipped; duplicate names
				// are kept as they come.
				if (d != null && T("name").Length > 0) p.Comm.Add(new CommItem { Name = T("name"), Kind = T("kind"), Address = T("address"), Doc = T("doc") });
			}
		}
		return p;
	}

	// Unpack the bundled model files into models\<name>-<hash>, then
	// throw away the older unpacks of the same model.
	public string Unpack(string models)
	{
		// The same cleaned name builds this folder and the prefix matched when pruning below.
		string safe = Safe(Info.Name);
		string dir = Path.Combine(models, safe + "-" + Hash);
		// The marker is written last into the temporary folder, so its presence means a fully
		// extracted folder.
		string ready = Path.Combine(dir, ".complete");
		Directory.CreateDirectory(models);
		if (!File.Exists(ready)) // (re)unpack when the model's inside changed
		{
			Stopwatch sw = Stopwatch.StartNew();
			// The process ID keeps two Players that extract at the same time in separate folders;
			// a leftover from an earlier run with the same ID is wiped first.
			string tmp = dir + ".part" + Process.GetCurrentProcess().Id;
			if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
			Directory.CreateDirectory(tmp);
			// The trailing separator stops the prefix check from accepting a sibling that merely
			// starts with the same text, such as "x.part12" against "x.part123".
			string full = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
			using (ZipArchive z = new ZipArchive(new MemoryStream(Zip), ZipArchiveMode.Read))
			{
				foreach (ZipArchiveEntry e in z.Entries)
				{
					// GetFullPath resolves ".." segments, so an entry like "../a.txt" lands
					// outside the temporary folder, fails the check and aborts the whole unpack.
					string to = Path.GetFullPath(Path.Combine(tmp, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
					if (!to.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("a file outside the model's folder: " + e.FullName);
					// Names ending in "/" are directory entries; file entries overwrite anything
					// already there.
					if (e.FullName.EndsWith("/")) Directory.CreateDirectory(to);
					else { Directory.CreateDirectory(Path.GetDirectoryName(to)); e.ExtractToFile(to, true); }
				}
			}
			File.WriteAllText(Path.Combine(tmp, ".complete"), Hash);
			// Any earlier folder without a marker is removed and the temporary folder renamed into
			// place. If that fails but another process has meanwhile completed the folder, this
			// copy is discarded and theirs is used; otherwise the error propagates.
			try { if (Directory.Exists(dir)) Directory.Delete(dir, true); Directory.Move(tmp, dir); }
			catch (Exception) { if (!File.Exists(ready)) throw; try { Directory.Delete(tmp, true); } catch (Exception) { } } // a second Player is running: its folder unpacked the same bytes
			Log.Write("unpacked " + Zip.Length + " bytes into " + dir + " in " + sw.ElapsedMilliseconds + " ms");
		}
		// Pruning runs on every call, including when the folder was already unpacked. Only this
		// model's own folders, <name>-<12 hex> and their .part leftovers, not "<name>-Line-…".
		foreach (string old in Directory.GetDirectories(models, safe + "-*"))
			if (!string.Equals(old, dir, StringComparison.OrdinalIgnoreCase)
				&& System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(old), "^" + System.Text.RegularExpressions.Regex.Escape(safe) + "-[0-9a-f]{12}(\\.part[0-9]+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
				&& (!Path.GetFileName(old).Contains(".part") || Directory.GetCreationTimeUtc(old) <= DateTime.UtcNow.AddHours(-1))) // not by another Player unpacking
			{
				// A folder that cannot be deleted stays, and deletion is tried again on a later
				// run.
				try { Directory.Delete(old, true); Log.Write("removed the older " + old); } catch (Exception) { } // still running elsewhere: it goes on the next run
			}
		return dir;
	}
	/// <summary>
	/// Replaces invalid file-name characters and spaces with '_' and trims leading and trailing
	/// dots and underscores: "My Press: v2" becomes "My_Press__v2", and null or all-dot input
	/// becomes "model".
	/// </summary>
	public static string Safe(string name)
	{
		string s = new string((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c).ToArray()).Trim('.', '_');
		return s.Length > 0 ? s : "model";
	}
}
/// <summary>
/// Field values are the defaults ParseInfo keeps when player.json leaves a key out.
/// </summary>
internal sealed class PlayerInfo
{
	public int Format = 1;
	public string Name = "model", Title = "MeltaVik model", Model = "model.sim3d", Start = "run", Core = "worker", MeltaVik = "", Made = "";
	public List<CommItem> Comm = new List<CommItem>(); // the machine's links to other systems
}
/// <summary>
/// Address is the exported address; ConnectionsForm shows it as "As exported", while comm.Address
/// gives the one in use.
/// </summary>
internal sealed class CommItem { public string Name = "", Kind = "", Address = "", Doc = ""; }

// The model's links to other systems: whether they are allowed, and the window
// that tells the operator what is listening, what to send and where.
internal sealed class ConnectionsForm : Form
{
	readonly PlayerComm comm;
	readonly string title;
	/// <summary>
	/// Cursor passed by ref to comm.Since so each poll receives only the lines added after the
	/// previous one.
	/// </summary>
	int at;
	readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill, ShowItemToolTips = true };
	readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
	readonly Label closed = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 34, Padding = new Padding(8, 4, 8, 4), BackColor = Color.FromArgb(255, 244, 214), Visible = false, Text = "The links are closed: they were not allowed on this PC. Allow… opens them." };
	readonly Button bAddr = new Button { Text = "Change address…", AutoSize = true };
	readonly Button bLogin = new Button { Text = "Login…", AutoSize = true };
	readonly Button bApi = new Button { Text = "API description", AutoSize = true };
	readonly Button bDoc = new Button { Text = "Interface…", AutoSize = true };
	readonly Button bAllow = new Button { Text = "Allow…", AutoSize = true };
	readonly Button bCerts = new Button { Text = "Certificates…", AutoSize = true };
	readonly CheckBox follow = new CheckBox { Text = "Follow the newest", Checked = true, AutoSize = true, Margin = new Padding(8, 7, 8, 0) };
	/// <summary>
	/// A Windows Forms timer, so UpdateView runs on the UI thread.
	/// </summary>
	readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };

	/// <summary>
	/// Builds the layout, adds one row per link with the Link as its Tag, wires the events, then
	/// starts polling.
	/// </summary>
	public ConnectionsForm(PlayerComm comm, string title)
	{
		this.comm = comm;
		this.title = title;
		Text = "Connections - " + title;
		Font = SystemFonts.MessageBoxFont;
		Size = new Size(980, 640);
		MinimumSize = new Size(640, 400);
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
		log.Font = new Font(FontFamily.GenericMonospace, 9f);
		Label intro = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 52, Padding = new Padding(8, 8, 8, 4), Text = "The machine's links to other systems. They work as they will on the real machine: point a link at your own system with Change address…, then watch every message below. A server's address :port listens on every network card of this PC, 127.0.0.1:port on this PC only." };
		list.Columns.Add("Link", 120);
		list.Columns.Add("Kind", 130);
		list.Columns.Add("Address on this PC", 250);
		list.Columns.Add("State", 420);
		FlowLayoutPanel side = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(6, 0, 6, 0), WrapContents = false };
		foreach (Button b in new[] { bAddr, bLogin, bApi, bDoc, bCerts, bAllow })
		{
			b.MinimumSize = new Size(140, 0);
			side.Controls.Add(b);
		}
		Panel top = new Panel { Dock = DockStyle.Fill };
		top.Controls.Add(list);
		top.Controls.Add(side);
		FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(4) };
		Button bClear = new Button { Text = "Clear", AutoSize = true };
		Button bSave = new Button { Text = "Save the log…", AutoSize = true };
		Button bClose = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
		bar.Controls.Add(bClear);
		bar.Controls.Add(bSave);
		bar.Controls.Add(follow);
		bar.Controls.Add(bClose);
		Label caption = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 24, Padding = new Padding(4, 6, 4, 0), Text = "Messages  (->  the machine sends,  <-  it receives; a frame sent again and again is shown when it changes)" };
		Panel bottom = new Panel { Dock = DockStyle.Fill };
		bottom.Controls.Add(log);
		bottom.Controls.Add(caption);
		bottom.Controls.Add(bar);
		SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel1 };
		split.Panel1.Controls.Add(top);
		split.Panel2.Controls.Add(bottom);
		// Controls added later dock first, so intro sits at the very top, the closed banner below
		// it, and the split fills the rest; the same rule puts side at the right of list and bar
		// under the log.
		Controls.Add(split);
		Controls.Add(closed);
		Controls.Add(intro);
		Load += (s, e) =>
		{
			// Sizes the upper pane to fit every row plus the header, or the button column if
			// taller: three links with 18-pixel rows give 28 + 18 × 4 = 100. At least 160 pixels
			// are left for the log, and a rejected distance on a tiny form is ignored.
			int row = list.Items.Count > 0 ? list.GetItemRect(0).Height : 18;
			int want = Math.Max(side.GetPreferredSize(Size.Empty).Height + 6, 28 + row * (list.Items.Count + 1));
			try { split.SplitterDistance = Math.Max(60, Math.Min(want, split.Height - 160)); } catch (InvalidOperationException) { }
		};
		CancelButton = bClose;
		bClose.Click += (s, e) => Close();
		foreach (PlayerComm.Link l in comm.Links)
			list.Items.Add(new ListViewItem(new[] { l.Item.Name, l.Item.Kind, "", "" }) { Tag = l });
		if (list.Items.Count > 0) list.Items[0].Selected = true;
		list.SelectedIndexChanged += (s, e) => Buttons();
		list.DoubleClick += (s, e) => ChangeAddress();
		bAddr.Click += (s, e) => ChangeAddress();
		bLogin.Click += (s, e) => Login();
		bApi.Click += (s, e) => Api();
		bDoc.Click += (s, e) => Doc();
		// Relinks with null after a certificate change, where Login passes a single credentials
		// key.
		bCerts.Click += (s, e) => { if (OpcUaDialogs.Certificates(this)) comm.Hub.Relink(null); };
		bAllow.Click += (s, e) =>
		{
			// No is the default button, so pressing Enter does not allow the links.
			if (MessageBox.Show(this, Question(comm), title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				comm.Allow(true, true);
			UpdateView();
		};
		// Clears both the stored messages and the box.
		bClear.Click += (s, e) => { comm.Clear(); log.Clear(); };
		bSave.Click += (s, e) => SaveLog();
		timer.Tick += (s, e) => UpdateView();
		timer.Start();
		// Disposing the timer stops ticks from reaching a closed form.
		FormClosed += (s, e) => timer.Dispose();
		UpdateView();
	}

	/// <summary>
	/// Static so the same wording can be asked before this window exists; comm.What() lists the
	/// links.
	/// </summary>
	public static string Question(PlayerComm comm)
	{
		return "This machine model talks to other systems over the network:\n\n" + comm.What() + "\n\nAllow it? Allow it only if you trust whoever sent you this program. The addresses can be changed under Connections (the button with two arrows).\n(Asked once on this PC; a changed list asks again.)";
	}

	/// <summary>
	/// Null when nothing is selected; every Tag is a Link, set in the constructor.
	/// </summary>
	PlayerComm.Link Sel { get { return list.SelectedItems.Count > 0 ? (PlayerComm.Link)list.SelectedItems[0].Tag : null; } }

	/// <summary>
	/// Login is enabled only for REST links, API only for a REST server once links are allowed, and
	/// Certificates only for REST and OPC UA clients.
	/// </summary>
	void Buttons()
	{
		PlayerComm.Link l = Sel;
		bAddr.Enabled = l != null;
		bDoc.Enabled = l != null;
		bLogin.Enabled = l != null && l.Rest;
		bApi.Enabled = l != null && l.Item.Kind == "REST server" && comm.Allowed;
		bCerts.Enabled = l != null && (l.Item.Kind == "REST client" || l.Item.Kind == "OPC UA client");
	}

	/// <summary>
	/// A cell is written only when its text differs, so unchanged rows are left alone on each 300
	/// ms tick.
	/// </summary>
	void UpdateView()
	{
		closed.Visible = !comm.Allowed;
		bAllow.Visible = !comm.Allowed;
		foreach (ListViewItem it in list.Items)
		{
			PlayerComm.Link l = (PlayerComm.Link)it.Tag;
			string addr = comm.Address(l) + (comm.Own(l) ? "  (yours)" : "");
			// For example State "running", no Msg, Rate "2/s" on a REST server with 5 requests
			// gives "running  · 2/s  · 5 requests".
			string state = l.State + (l.Msg.Length > 0 ? " - " + l.Msg : "") + (l.Rate.Length > 0 ? "  · " + l.Rate : "")
				+ (l.Rest ? "  · " + (l.Server ? l.In + " requests" : l.Out + " calls") : "");
			if (it.SubItems[2].Text != addr) it.SubItems[2].Text = addr;
			if (it.SubItems[3].Text != state) { it.SubItems[3].Text = state; it.ToolTipText = l.Item.Name + ": " + state; }
		}
		Buttons();
		List<string> lines = comm.Since(ref at);
		if (lines.Count > 0)
		{
			// Past 400000 characters the box is emptied; the full log is still in comm.All for
			// saving.
			if (log.TextLength > 400000) log.Clear();
			// When following is off, the reader's selection is restored and scrolled to; otherwise
			// AppendText leaves the caret at the end, showing the newest lines.
			int start = log.SelectionStart, length = log.SelectionLength;
			log.AppendText(string.Join("\r\n", lines) + "\r\n");
			if (!follow.Checked) { log.SelectionStart = start; log.SelectionLength = length; log.ScrollToCaret(); }
		}
	}

	void ChangeAddress()
	{
		PlayerComm.Link l = Sel;
		if (l == null) return;
		// Servers, REST clients, UDP links and the rest each get their own hint.
		string hint = l.Server ? "Where it listens: :port = every network card of this PC (Windows' firewall asks once), 127.0.0.1:port = this PC only."
			: l.Item.Kind == "REST client" ? "The address of your system's API, the start of every call: http://192.168.1.20:8090/api or https://erp.example.com/api."
			: l.Item.Kind == "UDP" ? "Where it sends: the other system's address and port, 192.168.1.20:2000 (options such as listen= stay as exported)."
			: "The other system's address: 192.168.1.20:2000 (a host name works too).";
		using (Form dlg = new Form { Text = "Address of " + l.Item.Name, StartPosition = FormStartPosition.CenterParent, Size = new Size(560, 220), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, Font = Font })
		{
			Label what = new Label { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 10, 10, 0), Text = l.Item.Name + " - " + l.Item.Kind + ". " + hint };
			TextBox box = new TextBox { Dock = DockStyle.Top, Text = comm.Address(l) };
			Panel boxPanel = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(10, 4, 10, 4) };
			boxPanel.Controls.Add(box);
			Label exported = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(10, 2, 10, 0), ForeColor = SystemColors.GrayText, Text = "As exported: " + (l.Item.Address.Length > 0 ? l.Item.Address : "(none)") };
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
			Button asExported = new Button { Text = "As exported", AutoSize = true };
			asExported.Click += (s, e) => box.Text = l.Item.Address;
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			buttons.Controls.Add(asExported);
			dlg.Controls.Add(exported);
			dlg.Controls.Add(boxPanel);
			dlg.Controls.Add(what);
			dlg.Controls.Add(buttons);
			dlg.AcceptButton = ok;
			dlg.CancelButton = cancel;
			// SetAddress runs only on OK when the trimmed text differs from the current address,
			// and it receives the untrimmed text.
			if (dlg.ShowDialog(this) == DialogResult.OK && box.Text.Trim() != comm.Address(l)) comm.SetAddress(l, box.Text);
		}
		UpdateView();
	}

	void Login()
	{
		PlayerComm.Link l = Sel;
		if (l == null || !l.Rest) return;
		// A link without config is treated as using no login.
		JObject cfg = comm.Config(l);
		string auth = cfg == null ? "none" : ((string)cfg["auth"] ?? "none");
		string user = cfg == null ? "" : ((string)cfg["user"] ?? "");
		if (auth == "none") { MessageBox.Show(this, l.Item.Name + " uses no login.", Text); return; }
		string key = "rest:" + (l.Item.Kind == "REST client" && auth == "OAuth2 client credentials" && cfg != null && ((string)cfg["tokenUrl"] ?? "").Length > 0
			? (string)cfg["tokenUrl"] : comm.Address(l));
		if (OpcUaDialogs.EditLogin(this, key, user)) comm.Hub.Relink(key);
	}

	void Api()
	{
		PlayerComm.Link l = Sel;
		if (l == null || l.Item.Kind != "REST server") return;
		JObject cfg = comm.Config(l);
		string addr = comm.Address(l);
		string basePath = cfg == null ? "" : ((string)cfg["base"] ?? "");
		string url = "http://" + (addr.StartsWith(":", StringComparison.Ordinal) ? "127.0.0.1" + addr : addr) + basePath.TrimEnd('/') + "/openapi.json";
		// On .NET Framework, Process.Start with a URL opens it in the default handler; a failure
		// is shown together with the URL.
		try { Process.Start(url); }
		catch (Exception ex) { MessageBox.Show(this, url + "\n\n" + ex.Message, Text); }
	}

	void Doc()
	{
		PlayerComm.Link l = Sel;
		if (l == null) return;
		// Uses the link's Doc text, or name, kind and address when it has none, and normalizes
		// line endings so "a\nb" and "a\r\nb" both become "a\r\nb" for the TextBox.
		string Describe(PlayerComm.Link x) { return (x.Item.Doc.Length > 0 ? x.Item.Doc : x.Item.Name + " - " + x.Item.Kind + ", " + x.Item.Address).Replace("\r\n", "\n").Replace("\n", "\r\n"); }
		string text = Describe(l);
		using (Form dlg = new Form { Text = "Interface of " + l.Item.Name, StartPosition = FormStartPosition.CenterParent, Size = new Size(760, 520), ShowInTaskbar = false, Font = Font })
		{
			TextBox view = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text, Font = log.Font, BackColor = SystemColors.Window };
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
			Button bClose = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };
			Button bSaveAll = new Button { Text = "Save all links…", AutoSize = true };
			// Saves every link's description, not just the selected one, with a blank line between
			// them.
			bSaveAll.Click += (s, e) => SaveText("Save the interface", title + " - interface.txt", string.Join("\r\n\r\n", comm.Links.Select(Describe)) + "\r\n");
			buttons.Controls.Add(bClose);
			buttons.Controls.Add(bSaveAll);
			dlg.Controls.Add(view);
			dlg.Controls.Add(buttons);
			dlg.AcceptButton = bClose;
			dlg.ShowDialog(this);
		}
	}

	/// <summary>
	/// comm.All is the whole log, including lines the box dropped at its size limit.
	/// </summary>
	void SaveLog() { SaveText("Save the message log", title + " - messages.txt", comm.All()); }

	void SaveText(string what, string name, string text)
	{
		using (SaveFileDialog dlg = new SaveFileDialog { Title = what })
		{
			dlg.FileName = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
			dlg.Filter = "Text (*.txt)|*.txt";
			dlg.DefaultExt = "txt";
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			// A failed write is shown in a message box instead of being thrown.
			try { File.WriteAllText(dlg.FileName, text); }
			catch (Exception ex) { MessageBox.Show(this, ex.Message, what); }
		}
	}
}
}
