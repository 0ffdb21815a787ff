/*
 * Runs the test PLC window, which holds one PlcState and hands it to every protocol endpoint, to
 * the gantry and water-jet tabs and to the crank's sliders, so whatever a slider, a script command
 * or a connected model writes is what every other side reads. A 50 ms timer drives everything
 * visible: it advances Var1 when it turns by itself and refreshes the machine tab in view, and
 * every 200 ms it also updates the model's values, each running endpoint's status and the trace of
 * the tab in view. Starting and stopping go through StartPage and StopPage, which run an
 * endpoint's start off the UI thread and keep its tab's controls in step. Only one instance exists
 * at a time, reached through Open and Current. It moves between docked and floating by
 * re-parenting itself, and every way of closing ends in Shutdown, which stops the timer and all
 * endpoints once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MeltaVik.Standalone.TestPlc
{
    /// <summary>
    /// The test PLC: the other side of the samples' connections, next to the model.
    ///
    /// The tabs are the protocols it can serve and read (OPC UA server, Modbus TCP server
    /// and client, a raw binary socket, a JSON one, UDP, an ERP/MES mock) plus the PLCs of
    /// the gantry and the water jet; below them the values the model reads and writes.
    ///
    /// It docks into the program window on its test PLC side, or floats as its own
    /// resizable window; the head's button switches between the two and the choice is
    /// remembered. Docked, it's a control in the host's <c>TestPlcSide</c> with Fill;
    /// closing it stops every endpoint either way.
    /// </summary>
    public sealed class TestPlcForm : Form
    {
        /// <summary>
        /// The single open instance. Open builds a new one when this is null or disposed, and
        /// Shutdown clears it only while it still points at the instance shutting down.
        /// </summary>
        public static TestPlcForm Current { get; private set; }
        /// <summary>
        /// The OPC UA endpoint's server, which State reads the url and client count from.
        /// </summary>
        public OpcTestServer Server => opc.Server;

        /// <summary>
        /// Span of the crank sliders in degrees. Var1 itself is kept unbounded and only folded into
        /// 0..360 for its slider, and one slider unit is a tenth of a degree.
        /// </summary>
        const double SliderMax = 360.0;                 // one full turn
        /// <summary>
        /// Kept as its own field because the gantry and water-jet tabs and State report on it
        /// directly. It is also first in eps, so its page is pages[0], which StopServer relies on.
        /// </summary>
        readonly OpcUaEndpoint opc;
        /// <summary>
        /// The controls of one protocol tab, tied to its endpoint. Busy is true only while
        /// StartPage awaits the endpoint's start, so a second start during that time returns
        /// "starting" and doesn't start the endpoint twice.
        /// </summary>
        sealed class Page
        {
            public TestEndpoint Ep; public TabPage Tab; public ComboBox Host; public NumericUpDown Port;
            public Control Option; public Button Start; public Label Status; public TextBox Map, Traffic;
            public bool Busy;
        }
        /// <summary>
        /// Every endpoint is constructed with this same instance, and the machine tabs and crank
        /// read and write it too. A value set here is therefore what every protocol serves, and the
        /// Var3 display reads what a model wrote back.
        /// </summary>
        readonly PlcState st = new PlcState();
        /// <summary>
        /// All endpoints in tab order; Shutdown stops each of them.
        /// </summary>
        readonly List<TestEndpoint> eps = new List<TestEndpoint>();
        /// <summary>
        /// One page per endpoint, in the same order as eps.
        /// </summary>
        readonly List<Page> pages = new List<Page>();
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        readonly TrackBar[] sliders = new TrackBar[2];
        readonly Label[] valueLbls = new Label[2];
        /// <summary>
        /// The true Var1 and Var2, rounded to two decimals by Set; the sliders only show them
        /// modulo one turn.
        /// </summary>
        readonly double[] values = new double[2];
        readonly CheckBox turn = new CheckBox { Text = "Turn by itself", AutoSize = true };
        /// <summary>
        /// Degrees per second for the self-turning Var1; a negative rate turns it backwards, and
        /// Turn clamps script rates to the same ±720.
        /// </summary>
        readonly NumericUpDown speed = new NumericUpDown { Minimum = -720, Maximum = 720, Value = 90, DecimalPlaces = 0, Width = 60 };
        readonly CheckBox running = new CheckBox { Text = "Running", AutoSize = true, Checked = true };
        readonly Label counter = new Label { AutoSize = true, ForeColor = Color.DimGray };
        readonly Label var3 = new Label { Text = "---", Font = new Font("Consolas", 26f, FontStyle.Bold), ForeColor = Color.FromArgb(51, 255, 102),
            BackColor = Color.Black, TextAlign = ContentAlignment.MiddleRight, BorderStyle = BorderStyle.Fixed3D, Dock = DockStyle.Fill };
        readonly Label var3Via = new Label { Dock = DockStyle.Bottom, Height = 34, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Drives Tick. The slower text refreshes are throttled inside Tick to every 200 ms.
        /// </summary>
        readonly Timer poll = new Timer { Interval = 50 };
        Panel crankBody;                                // hidden on Gantry/Water jet tabs (fixed height 176)
        // the gantry tab: its model machine, its values over OPC UA
        readonly TrackBar[] gSl = new TrackBar[3];
        readonly Label[] gMm = new Label[3], gInc = new Label[3];
        readonly CheckBox gSpindle = new CheckBox { Text = "Spindle on", AutoSize = true };
        readonly ComboBox gProg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        readonly NumericUpDown gFeed = new NumericUpDown { Minimum = 10, Maximum = 250, Value = 100, Increment = 10, Width = 60 };
        readonly Label gDoing = new Label { AutoSize = true, ForeColor = Color.FromArgb(40, 90, 150), Margin = new Padding(0, 8, 0, 0) };
        readonly Label gServer = new Label { AutoSize = true, Margin = new Padding(0, 7, 10, 0) };
        readonly Button gStart = new Button { Text = "Start the OPC UA server", AutoSize = true };
        /// <summary>
        /// True while GantryTick copies the gantry's state into its sliders and spindle box, so
        /// their change handlers don't send those same values back to the gantry as if they had
        /// been moved by hand.
        /// </summary>
        bool gSetting;
        // the water jet tab: its five axes, its jet, its programs
        readonly TrackBar[] wjSl = new TrackBar[5];
        readonly Label[] wjVal = new Label[5];
        readonly CheckBox wjWater = new CheckBox { Text = "Water on", AutoSize = true };
        readonly CheckBox wjAbr = new CheckBox { Text = "Abrasive on", AutoSize = true };
        readonly ComboBox wjProg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        readonly ComboBox wjPlate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        readonly NumericUpDown wjX = new NumericUpDown { Minimum = 0, Maximum = 3000, Increment = 10, Width = 64 };
        readonly NumericUpDown wjY = new NumericUpDown { Minimum = 0, Maximum = 1400, Increment = 10, Width = 64 };
        readonly NumericUpDown wjFeed = new NumericUpDown { Minimum = 50, Maximum = 5000, Value = 600, Increment = 50, Width = 64 };
        readonly Label wjDoing = new Label { AutoSize = true, ForeColor = Color.FromArgb(40, 90, 150), Margin = new Padding(0, 8, 0, 0) };
        readonly Label wjServer = new Label { AutoSize = true, Margin = new Padding(0, 7, 10, 0) };
        readonly Button wjStart = new Button { Text = "Start the OPC UA server", AutoSize = true };
        /// <summary>
        /// The water-jet counterpart of gSetting, also raised by ShowCentre while it fills the
        /// centre and plate boxes.
        /// </summary>
        bool wjSetting;
        /// <summary>
        /// Index of the water-jet slider the mouse is holding, or -1 for none. WaterJetTick skips
        /// that slider so the axis's reported position doesn't pull it away from under the pointer.
        /// </summary>
        int wjDrag = -1;
        /// <summary>
        /// Time of the last slow refresh in Tick; MinValue makes the very first tick refresh at
        /// once.
        /// </summary>
        DateTime lastShown = DateTime.MinValue;
        /// <summary>
        /// Time Var1's self-turning was last advanced. It is reset whenever the turn box changes,
        /// so a rate starts from that moment and not from when the box was last checked.
        /// </summary>
        DateTime lastTurn = DateTime.UtcNow;
        /// <summary>
        /// The owner as a test PLC host, or null when Open's owner isn't one. Without a host the
        /// form can only float: DockIn returns at once and the dock button is hidden.
        /// </summary>
        ITestPlcHost host;
        /// <summary>
        /// Makes Shutdown run only once, since FormClosed, Disposed and CloseTestPlc can each reach
        /// it.
        /// </summary>
        bool shut;
        /// <summary>
        /// True while Set moves a crank slider, so OnSlider ignores the ValueChanged that causes.
        /// </summary>
        bool setting;
        readonly Panel head = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(2, 2, 0, 4) };
        readonly Label headTitle = new Label { Text = "Test PLC", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 6, 10, 0) };
        readonly Button dockBtn = new Button { AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
        readonly Button closeBtn = new Button { Text = "Close", AutoSize = true };
        public bool Docked { get; private set; }
        TabPage gantryTab, wjTab;
        /// <summary>
        /// Holds "docked" or "floating". SaveChoice writes it and WantDocked reads it, under the
        /// user's local application data.
        /// </summary>
        static string ChoiceFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MeltaVik", "Standalone", "testplc.txt");

        /// <summary>Open the test PLC (or bring the open one forward), docked or floating
        /// as last chosen, optionally on the tab <paramref name="tab"/>.</summary>
        public static TestPlcForm Open(IWin32Window owner, string tab = null)
        {
            // A disposed instance counts as none, so after a close the next Open builds a fresh
            // one with new endpoints.
            if (Current == null || Current.IsDisposed)
            {
                // host is assigned in the initializer, before DockIn or FloatOut, because both of
                // them read it.
                Current = new TestPlcForm { host = owner as ITestPlcHost };
                // Docks only with a host and when the stored choice isn't floating. Otherwise it
                // floats, passing first so that this default opening isn't saved as the user's
                // choice.
                if (Current.host != null && WantDocked()) Current.DockIn();
                else Current.FloatOut(true);
            }
            else if (Current.Docked)
            {
                // The side may have been hidden while the form stayed docked in it, so it is shown
                // again before focus moves there.
                Current.host.ShowTestPlcSide(true);
                Current.Focus();
            }
            else
            {
                if (Current.WindowState == FormWindowState.Minimized) Current.WindowState = FormWindowState.Normal;
                Current.Activate();
            }
            // Runs for a new and an existing instance alike; an unknown key leaves the selected
            // tab as it is.
            if (tab != null) Current.ShowTab(tab);
            return Current;
        }

        /// <summary>
        /// Docked is the default: a missing file, a read that throws, or any content other than
        /// "floating" after trimming all give true.
        /// </summary>
        static bool WantDocked()
        {
            try { return !File.Exists(ChoiceFile) || File.ReadAllText(ChoiceFile).Trim() != "floating"; }
            catch { return true; }
        }

        /// <summary>
        /// Records the current side in ChoiceFile so the next Open takes the same one. The folder
        /// is created first, so the first save on a fresh profile doesn't fail, and any file error
        /// is swallowed so a failed save never stops the switch itself.
        /// </summary>
        void SaveChoice()
        {
            if (host == null || host.TestRun) return;       // test runs leave the user's choice alone
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ChoiceFile));
                File.WriteAllText(ChoiceFile, Docked ? "docked" : "floating");
            }
            catch { }
        }

        /// <summary>Move into the program window's test PLC side.</summary>
        public void DockIn()
        {
            // With no host there is nowhere to dock, and docking twice would add the form to the
            // side a second time.
            if (host == null || Docked) return;
            // Hidden while it turns into a child control: no longer top-level, no border, no
            // taskbar button, and no minimum size, so Fill can shrink it below the floating
            // window's 760×560.
            if (Visible) Hide();
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            MinimumSize = Size.Empty;
            Dock = DockStyle.Fill;
            // Added to the host's side and the side shown before Docked is set, so UpdateHead then
            // labels the button for floating.
            host.TestPlcSide.Controls.Add(this);
            host.ShowTestPlcSide(true);
            Docked = true;
            UpdateHead();
            // Shown again only once its layout has changed, and then the choice is saved.
            Show();
            SaveChoice();
        }

        /// <summary>Move out onto a window of its own, near where it was docked.</summary>
        public void FloatOut(bool first = false)
        {
            // The docked area is captured in screen coordinates while the form still sits in the
            // side, because after removal it no longer has that place. Floating from a floating or
            // new form gives an empty rectangle.
            var was = Docked ? RectangleToScreen(ClientRectangle) : Rectangle.Empty;
            if (Docked)
            {
                Hide();
                host.TestPlcSide.Controls.Remove(this);
                host.ShowTestPlcSide(false);
            }
            Docked = false;
            Dock = DockStyle.None;
            TopLevel = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = true;
            // The floating minimum comes back, and the client size is reset to 820×600 whatever
            // size the docked form had.
            MinimumSize = new Size(760, 560);
            ClientSize = new Size(820, 600);
            // Example: docked at screen (900, 200), the window opens at (860, 170); docked at (20,
            // 10), it clamps to (0, 0). Without a docked rectangle it centres on the screen.
            if (was.Width > 0)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(Math.Max(0, was.Left - 40), Math.Max(0, was.Top - 30));
            }
            else StartPosition = FormStartPosition.CenterScreen;
            UpdateHead();
            Show();
            // The first opening isn't saved; a switch made with the head's button is.
            if (!first) SaveChoice();
        }

        /// <summary>
        /// The dock button only makes sense with a host. The bold title shows only when docked,
        /// since a floating window carries its title in its own bar.
        /// </summary>
        void UpdateHead()
        {
            dockBtn.Visible = host != null;
            dockBtn.Text = Docked ? "Float as a window" : "Dock in the program window";
            headTitle.Visible = Docked;
        }

        /// <summary>
        /// Stops the timer first so no Tick runs against endpoints being stopped. Each endpoint's
        /// Stop sits in its own try, so one failing doesn't leave the others running.
        /// </summary>
        void Shutdown()
        {
            if (shut) return;
            shut = true;
            poll.Stop();
            foreach (var ep in eps)
            {
                try { ep.Stop(); } catch { }
            }
            if (Current == this) Current = null;
        }

        /// <summary>Close it, docked or floating.</summary>
        public void CloseTestPlc()
        {
            // A floating form closes normally and FormClosed runs Shutdown. A docked one is shut
            // down, taken out of the side, the side hidden, and then disposed; the Disposed
            // handler then finds shut already set.
            if (!Docked) { Close(); return; }
            Shutdown();
            host.TestPlcSide.Controls.Remove(this);
            host.ShowTestPlcSide(false);
            Dispose();
        }

        /// <summary>
        /// Private, so instances come only through Open. It builds the endpoints, their pages, the
        /// machine tabs, the crank body and the head, and starts the poll timer last.
        /// </summary>
        TestPlcForm()
        {
            Text = "Test PLC";
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; ShowInTaskbar = true;
            MinimumSize = new Size(760, 560);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font; Font = new Font("Segoe UI", 9f);
            // If the executable's icon can't be read, the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Built first and placed first in eps, so its page is pages[0] and its tab is the
            // first one.
            opc = new OpcUaEndpoint(st);
            eps.AddRange(new TestEndpoint[]
            {
                opc, new ModbusServerEndpoint(st), new ModbusClientEndpoint(st),
                new TcpBinaryEndpoint(st), new JsonEndpoint(st), new UdpEndpoint(st), new ErpEndpoint(st)
            });
            foreach (var ep in eps) pages.Add(MakePage(ep));
            var all = pages.Select(p => p.Tab).ToList();            // one tab per protocol...
            gantryTab = MakeGantryTab();
            all.Insert(1, gantryTab);                               // ...then the gantry's machine
            wjTab = MakeWaterJetTab();
            all.Insert(2, wjTab);                                   // and the water jet's
            tabs.TabPages.AddRange(all.ToArray());

            // Two rows of name, slider and value for Var1 and Var2, and a third row spanning all
            // columns for the turn, speed and running controls.
            var grid = new TableLayoutPanel { ColumnCount = 3, RowCount = 3, Dock = DockStyle.Fill, Padding = new Padding(4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            string[] names = { "Var1 (angle)", "Var2" };
            for (int i = 0; i < 2; i++)
            {
                // A copy for the handler: the loop's variable is shared across iterations, so a
                // closure over it would see 2 when the slider moves.
                int ii = i;
                // Units are tenths of a degree: 0..3600 is one turn, with a tick every 45°, 1° per
                // arrow key and 15° per page.
                sliders[i] = new TrackBar
                {
                    Minimum = 0, Maximum = 3600, TickFrequency = 450, SmallChange = 10, LargeChange = 150,
                    Width = 260, AutoSize = false, Height = 34,
                };
                valueLbls[i] = new Label
                {
                    Text = "0.00", Font = new Font("Consolas", 11f), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill
                };
                sliders[i].ValueChanged += (s, e) => OnSlider(ii);
                grid.Controls.Add(new Label { Text = names[i], TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, i);
                grid.Controls.Add(sliders[i], 1, i);
                grid.Controls.Add(valueLbls[i], 2, i);
            }
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            turn.Margin = new Padding(0, 4, 6, 0);
            row.Controls.Add(turn);
            row.Controls.Add(new Label { Text = "at", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            row.Controls.Add(speed);
            row.Controls.Add(new Label { Text = "°/s", AutoSize = true, Margin = new Padding(4, 6, 14, 0) });
            running.Margin = new Padding(0, 4, 10, 0);
            row.Controls.Add(running);
            counter.Margin = new Padding(0, 6, 0, 0);
            row.Controls.Add(counter);
            grid.Controls.Add(row, 0, 2);
            grid.SetColumnSpan(row, 3);

            var inBox = new GroupBox { Text = "PLC outputs (the model reads them)", Width = 470, Dock = DockStyle.Left,
                Padding = new Padding(8, 4, 8, 4) };
            inBox.Controls.Add(grid);
            var outBox = new GroupBox { Text = "From the model: Var3 (the yoke, mm)", Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 6) };
            outBox.Controls.Add(var3);
            outBox.Controls.Add(var3Via);
            var body = crankBody = new Panel { Dock = DockStyle.Bottom, Height = 176, Padding = new Padding(0, 8, 0, 0) };
            // the crank's values mean nothing on the gantry's and the water jet's tabs,
            // nor on a protocol's that doesn't use them: there the body is hidden
            tabs.SelectedIndexChanged += (s, e)
                => body.Visible = tabs.SelectedTab != gantryTab && tabs.SelectedTab != wjTab
                   && !pages.Any(x => x.Tab == tabs.SelectedTab && !x.Ep.UsesPlcValues);
            var gap = new Panel { Dock = DockStyle.Left, Width = 8 };
            body.Controls.Add(outBox);
            body.Controls.Add(gap);
            body.Controls.Add(inBox);
            // Below 780 px of width the outputs box moves above the Var3 box and the body grows
            // from 176 to 306. The early return skips every resize that doesn't cross that width,
            // e.g. going from 800 to 790.
            Resize += (s, e) =>
            {
                var stacked = ClientSize.Width < 780;
                if (stacked == (inBox.Dock == DockStyle.Top)) return;
                SuspendLayout();
                inBox.Dock = stacked ? DockStyle.Top : DockStyle.Left;
                // This height only counts when the box docks at the top; docked left, it spans the
                // body's height.
                inBox.Height = 168;
                gap.Visible = !stacked;
                body.Height = stacked ? 306 : 176;
                ResumeLayout(true);
            };
            Padding = new Padding(10);

            var headRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            headRow.Controls.Add(headTitle);
            headRow.Controls.Add(dockBtn);
            headRow.Controls.Add(closeBtn);
            head.Controls.Add(headRow);
            // The head's button toggles sides, and each direction saves the new choice.
            dockBtn.Click += (s, e) => { if (Docked) FloatOut(); else DockIn(); };
            closeBtn.Click += (s, e) => CloseTestPlc();
            // Fill is added first and the head last: the last-added control is docked first, so
            // the head sits on top, the crank body at the bottom, and the tabs take the rest.
            Controls.Add(tabs);
            Controls.Add(body);
            Controls.Add(head);
            ClientSize = new Size(820, 600);

            // Restarting the clock here means that checking the box doesn't jump Var1 by the whole
            // time it was unchecked.
            turn.CheckedChanged += (s, e) => lastTurn = DateTime.UtcNow;
            // The Running box writes straight into the shared state, which the endpoints serve.
            running.CheckedChanged += (s, e) => st.Running = running.Checked;
            poll.Tick += (s, e) => Tick();
            // From here Tick runs for the whole life of the instance, docked or floating, until
            // Shutdown stops it.
            poll.Start();
            // The floating close path; a docked close goes through the Disposed handler below.
            FormClosed += (s, e) => Shutdown();
            Disposed += (s, e) => Shutdown();       // a docked close happens through Dispose
        }

        /// <summary>
        /// Loopback and the any-address come first, then the machine's own IPv4 addresses without
        /// loopback, each address once and sorted as text. If the lookup throws, only the first two
        /// are offered. As an iterator, the lookup runs only when MakePage enumerates it.
        /// </summary>
        static IEnumerable<string> LocalAddresses()
        {
            yield return "127.0.0.1"; yield return "0.0.0.0";
            var seen = new List<string>();
            try
            {
                foreach (var a in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a)) seen.Add(a.ToString());
            }
            catch { }
            foreach (var a in seen.Distinct().OrderBy(x => x)) yield return a;
        }

        /// <summary>One of the protocol tabs: host/port/Start, its option, its buttons,
        /// its status, its map, its trace on the wire.</summary>
        Page MakePage(TestEndpoint ep)
        {
            // The tab's tooltip and its info line name the sample this endpoint is the counterpart
            // of.
            var p = new Page { Ep = ep, Tab = new TabPage(ep.Title)
            {
                Padding = new Padding(8), ToolTipText = "the other side of the sample " + ep.Sample,
            } };
            p.Host = new ComboBox { Width = 130 };
            // Endpoints that serve on a local address list the machine's addresses; the others
            // list only loopback. The box stays editable, so any host can be typed in.
            if (ep.HostIsLocal) p.Host.Items.AddRange(LocalAddresses().Cast<object>().ToArray());
            else p.Host.Items.Add("127.0.0.1");
            p.Host.Text = ep.DefaultHost;
            // Minimum and Maximum are set before Value in the initializer: with the default
            // maximum of 100, a port such as 502 set first would be out of range and throw.
            p.Port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = ep.DefaultPort, Width = 70 };
            p.Start = new Button { Text = "Start", AutoSize = true, Margin = new Padding(14, 2, 0, 0) };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false };
            bar.Controls.Add(new Label { Text = ep.HostLabel, AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            bar.Controls.Add(p.Host);
            bar.Controls.Add(new Label { Text = "Port:", AutoSize = true, Margin = new Padding(14, 7, 4, 0) });
            bar.Controls.Add(p.Port);
            // The option appears only when the endpoint names one: a fixed list of choices becomes
            // a drop-down, otherwise a text box as wide as the endpoint asks.
            if (ep.OptionLabel != null)
            {
                bar.Controls.Add(new Label { Text = ep.OptionLabel, AutoSize = true, Margin = new Padding(14, 7, 4, 0) });
                if (ep.OptionChoices != null)
                {
                    var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
                    c.Items.AddRange(ep.OptionChoices);
                    c.SelectedItem = ep.DefaultOption;
                    p.Option = c;
                }
                else p.Option = new TextBox { Text = ep.DefaultOption, Width = ep.OptionWidth };
                // Changing the option, by choice or by typing, rebuilds the map text, so the map
                // always describes the option the next start will use.
                p.Option.TextChanged += (s, e) => p.Map.Text = ep.Map(OptionOf(p));
                bar.Controls.Add(p.Option);
            }
            bar.Controls.Add(p.Start);
            p.Status = new Label { Text = "● Stopped", ForeColor = Color.DimGray, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
            p.Map = new TextBox { ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control,
                ForeColor = Color.FromArgb(60, 60, 60), Dock = DockStyle.Top, Height = 76,
                Font = new Font("Consolas", 8.5f), Text = ep.Map(ep.DefaultOption), WordWrap = false };
            p.Traffic = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f),
                BackColor = Color.FromArgb(248, 250, 252), ScrollBars = ScrollBars.Both, WordWrap = false };
            var sampleInfo = new Label
            {
                Text = "The other side of the sample \"" + ep.Sample + "\" (File › Samples) - start it here, open the sample, and the model connects.",
                Dock = DockStyle.Top, Height = 20, ForeColor = Color.FromArgb(40, 90, 150),
            };
            var traffic = new Label { Text = "On the wire:", Dock = DockStyle.Top, Height = 18, ForeColor = Color.DimGray };
            // The trace fills and is added first, and the Top controls follow bottom to top. The
            // tab thus reads, top to bottom: the sample line, the host bar, the button row if any,
            // the status, the map, "On the wire:" and the trace.
            p.Tab.Controls.Add(p.Traffic);
            p.Tab.Controls.Add(traffic);
            p.Tab.Controls.Add(p.Map);
            p.Tab.Controls.Add(p.Status);
            // The endpoint's buttons are read once; the row exists only when there is at least
            // one. Each button's text is the key, and its action is the value.
            var buttons = ep.Buttons.ToList();
            if (buttons.Count > 0)
            {
                var bf = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false };
                foreach (var btn in buttons)
                {
                    var b = new Button { Text = btn.Key, AutoSize = true, Margin = new Padding(0, 2, 8, 0) };
                    var act = btn.Value;
                    b.Click += (s, e) => act();
                    bf.Controls.Add(b);
                }
                p.Tab.Controls.Add(bf);
            }
            p.Tab.Controls.Add(bar);
            p.Tab.Controls.Add(sampleInfo);
            // The one button toggles. StartPage's returned message is ignored here, since it has
            // already written the outcome into the status label.
            p.Start.Click += async (s, e) => { if (ep.Running) StopPage(p); else await StartPage(p); };
            return p;
        }

        /// <summary>
        /// Gives the option as the endpoint gets it: "" when there is no option or nothing is
        /// chosen, otherwise the chosen item or the trimmed text.
        /// </summary>
        static string OptionOf(Page p)
        {
            if (p.Option == null) return "";
            if (p.Option is ComboBox c) return (string)c.SelectedItem ?? "";
            return p.Option.Text.Trim();
        }

        /// <summary>
        /// "gantry" and "waterjet" pick the machine tabs, any other key an endpoint's tab; an
        /// unknown key changes nothing.
        /// </summary>
        void ShowTab(string key)
        {
            if (key == "gantry") { tabs.SelectedTab = gantryTab; return; }
            if (key == "waterjet") { tabs.SelectedTab = wjTab; return; }
            var p = pages.FirstOrDefault(x => x.Ep.Key == key);
            if (p != null) tabs.SelectedTab = p.Tab;
        }

        /// <summary>
        /// The gantry's tab: its model machine, its values over OPC UA - the same
        /// figures as the gantry tutorial's PLC (increments of an encoder of 4096 per
        /// motor revolution, a ball screw per axis), a program to run, the home button,
        /// the server switch.
        /// </summary>
        TabPage MakeGantryTab()
        {
            var tab = new TabPage("Gantry") { Padding = new Padding(8),
                ToolTipText = "the gantry tutorial's PLC: three axes and their encoders, over OPC UA" };
            // The gantry is captured by the handlers below, which all act on this one shared
            // instance.
            var g = st.Gantry;
            var intro = new Label
            {
                Dock = DockStyle.Top, Height = 64, ForeColor = Color.FromArgb(60, 60, 60),
                Text = "A three-axis gantry as its PLC sees it (the gantry tutorial). Each axis's "
                       + "position in mm from its home, and what its encoder reports: 4096 increments "
                       + "per motor revolution, on a ball screw of 20 mm (X, Y) or 10 mm (Z) lead - Z "
                       + "counts downwards. The OPC UA server serves the increments: ns=2;s=Gantry.X, "
                       + "Gantry.Y, Gantry.Z (Int32) and ns=2;s=Gantry.Spindle (Boolean).",
            };
            var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            head.Controls.Add(gServer);
            head.Controls.Add(gStart);
            // StartServer selects the OPC UA tab on its way, so the gantry tab is selected again
            // once the start has finished.
            gStart.Click += async (s, e) => { await StartServer(); tabs.SelectedTab = gantryTab; };
            var axes = new TableLayoutPanel { Dock = DockStyle.Top, Height = 120, ColumnCount = 5 };
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 3; i++)
            {
                int ii = i;
                // Units are tenths of a millimetre: an axis with 500 mm of travel gets 0..5000
                // with a tick every 625, 1 mm per arrow key and 25 mm per page.
                gSl[i] = new TrackBar
                {
                    Minimum = 0, Maximum = (int)(GantryPlc.Travel[i] * 10),
                    TickFrequency = (int)(GantryPlc.Travel[i] * 10 / 8), SmallChange = 10, LargeChange = 250,
                    Width = 160, AutoSize = false, Height = 34,
                };
                gMm[i] = new Label { Text = "0.0 mm", Font = new Font("Consolas", 10.5f), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
                gInc[i] = new Label { Text = "0 inc", Font = new Font("Consolas", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(31, 111, 235),
                    TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
                // Only a hand-made move reaches the gantry; GantryTick's own writes are filtered
                // out by gSetting.
                gSl[i].ValueChanged += (s, e) => { if (!gSetting) g.Set(ii, gSl[ii].Value / 10.0); };
                axes.Controls.Add(new Label { Text = GantryPlc.Axes[i], Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, i);
                axes.Controls.Add(gSl[i], 1, i);
                axes.Controls.Add(gMm[i], 2, i);
                axes.Controls.Add(gInc[i], 3, i);
                // The resolution label is 4096 divided by the lead: a 20 mm lead gives "204.8
                // inc/mm" and a 10 mm lead "409.6 inc/mm".
                axes.Controls.Add(new Label { Text = (4096.0 / GantryPlc.Lead[i]).ToString("0.0", CultureInfo.InvariantCulture) + " inc/mm", ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(8, 0, 0, 0) }, 4, i);
            }
            var prog = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 4) };
            gProg.Items.AddRange(GantryPlc.Programs); gProg.SelectedIndex = 0;
            var go = new Button { Text = "Run", AutoSize = true };
            var stop = new Button { Text = "Stop", AutoSize = true };
            var home = new Button { Text = "Home", AutoSize = true };
            // The feed box is copied in before Run, so a program starts at the feed shown.
            go.Click += (s, e) => { g.Feed = (double)gFeed.Value; g.Run((string)gProg.SelectedItem); };
            stop.Click += (s, e) => g.Stop();
            home.Click += (s, e) => g.Home();
            gFeed.ValueChanged += (s, e) => g.Feed = (double)gFeed.Value;       // at once, not only at Run
            gSpindle.CheckedChanged += (s, e) => { if (!gSetting) g.Spindle = gSpindle.Checked; };
            gSpindle.Margin = new Padding(0, 6, 18, 0);
            prog.Controls.Add(gSpindle);
            prog.Controls.Add(new Label { Text = "Program", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            prog.Controls.Add(gProg);
            prog.Controls.Add(new Label { Text = "feed", AutoSize = true, Margin = new Padding(10, 7, 4, 0) });
            prog.Controls.Add(gFeed);
            prog.Controls.Add(new Label { Text = "mm/s", AutoSize = true, Margin = new Padding(4, 7, 10, 0) });
            prog.Controls.Add(go); prog.Controls.Add(stop); prog.Controls.Add(home);
            var note = new Label
            {
                Dock = DockStyle.Top, Height = 40, ForeColor = Color.DimGray,
                Text = "A program goes up, over to its start, down into the workpiece with the spindle on (Z 112 mm), "
                       + "along its path at the feed, up and home. Moving a slider stops it. The other side of the "
                       + "sample \"Gantry on OPC UA\" (File › Samples) and of the gantry tutorial.",
            };
            var doing = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
            doing.Controls.Add(gDoing);
            // Docked in reverse: intro on top, then the server line, the axes, the program row,
            // the doing line and the note.
            tab.Controls.Add(note);
            tab.Controls.Add(doing);
            tab.Controls.Add(prog);
            tab.Controls.Add(axes);
            tab.Controls.Add(head);
            tab.Controls.Add(intro);
            // Sizes the two wrapped texts to their current width (at least 100 px) plus 6 px, on
            // every resize and when the tab appears, so they neither clip nor leave gaps.
            Action fit = () =>
            {
                foreach (var l in new[] { intro, note })
                    l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(Math.Max(100, l.Width), 0), TextFormatFlags.WordBreak).Height + 6;
            };
            tab.Resize += (s, e) => fit();
            tab.VisibleChanged += (s, e) => fit();
            return tab;
        }

        /// <summary>
        /// Called from Tick only while the gantry tab is in view. It copies the gantry's positions,
        /// increments and spindle into the controls under gSetting, then shows what it is doing and
        /// the server's state.
        /// </summary>
        void GantryTick()
        {
            var g = st.Gantry;
            gSetting = true;
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    double mm = g.Pos(i);
                    gMm[i].Text = mm.ToString("0.0", CultureInfo.InvariantCulture) + " mm";
                    // The thousands separator becomes a space: 123456 turns into "123,456" and
                    // then "123 456 inc".
                    gInc[i].Text = GantryPlc.Inc(i, mm).ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ") + " inc";
                    // The position is rounded to slider units and clamped into the slider's range,
                    // since a TrackBar throws on a value outside it; the slider is written only
                    // when it differs, so it doesn't fire needless change events.
                    int want = (int)Math.Round(mm * 10);
                    if (gSl[i].Value != want) gSl[i].Value = Math.Max(gSl[i].Minimum, Math.Min(gSl[i].Maximum, want));
                }
                if (gSpindle.Checked != g.Spindle) gSpindle.Checked = g.Spindle;
            }
            finally { gSetting = false; }
            var doing = g.Doing;
            gDoing.Text = doing.Length > 0 ? "▶ " + doing : "Idle";
            // The label is rewritten only when the text changes, so a steady state doesn't reset
            // it every 50 ms. The start button shows only while the server is down.
            var state = opc.Running ? "● Served at " + (opc.Server.Url ?? "").TrimEnd('/') + " - " + opc.Status
                                    : "● The OPC UA server is not running:";
            if (gServer.Text != state) { gServer.Text = state; gServer.ForeColor = opc.Running ? Color.ForestGreen : Color.Firebrick; }
            gStart.Visible = !opc.Running;
        }

        /// <summary>The `gantry` script command: run a program, Square when the name is unknown.</summary>
        public void GantryRun(string name)
        {
            // Compared without regard to case; a null or unknown name runs Square.
            var p = GantryPlc.Programs.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? "Square";
            tabs.SelectedTab = gantryTab;
            gProg.SelectedItem = p;
            st.Gantry.Feed = (double)gFeed.Value;
            st.Gantry.Run(p);
        }

        /// <summary>The `gantry set` command: move an axis (mm), or switch the spindle.</summary>
        public void GantrySet(string axis, double mm)
        {
            // A null axis becomes "" and matches nothing; "x" is raised to "X" before the lookup.
            // Any name that is neither an axis nor "spindle" does nothing.
            int i = Array.IndexOf(GantryPlc.Axes, (axis ?? "").ToUpperInvariant());
            if (i >= 0) { st.Gantry.Set(i, mm); return; }
            if (string.Equals(axis, "spindle", StringComparison.OrdinalIgnoreCase)) st.Gantry.Spindle = mm != 0;
        }

        public void GantryHome() { st.Gantry.Home(); }
        public void ShowTabOf(string key) => ShowTab(key);

        /// <summary>
        /// Builds the water-jet tab in the same pattern as the gantry's: five jog sliders in
        /// tenths, the jet's switches and feed, and a program row with plate and centre. Its
        /// handlers write straight into the shared water jet unless wjSetting marks the write as
        /// the tab's own refresh.
        /// </summary>
        TabPage MakeWaterJetTab()
        {
            var tab = new TabPage("Water jet") { Padding = new Padding(8),
                ToolTipText = "the water jet's PLC: five axes, the water and the abrasive, over OPC UA" };
            var w = st.WaterJet;
            var intro = new Label
            {
                Dock = DockStyle.Top, Height = 64, ForeColor = Color.FromArgb(60, 60, 60),
                Text = "The water jet of the sample \"Water jet on OPC UA\" as its PLC runs it: the "
                       + "machine's five axes - X Y Z in mm, the head's tilt B and turn C in degrees, "
                       + "the positions its axis Joints take - and the jet. The OPC UA server serves "
                       + "them: ns=2;s=WaterJet.X, .Y, .Z, .B, .C (Double), .Water, .Abrasive, .Busy "
                       + "(Boolean), .Runs (Int32), .Program (String). The model cuts wherever the "
                       + "nozzle goes with the water on.",
            };
            var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            head.Controls.Add(wjServer);
            head.Controls.Add(wjStart);
            // As on the gantry tab, the water-jet tab is selected again after StartServer has
            // switched to the OPC UA tab.
            wjStart.Click += async (s, e) => { await StartServer(); tabs.SelectedTab = wjTab; };
            var axes = new TableLayoutPanel { Dock = DockStyle.Top, Height = 186, ColumnCount = 3 };
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 226));
            axes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            string[] unit = { " mm", " mm", " mm", "°", "°" };
            for (int i = 0; i < 5; i++)
            {
                int ii = i;
                // Each axis's range times ten, with a tick every eighth of it: an axis from -90 to
                // 90 gets -900..900 with a tick every 225.
                wjSl[i] = new TrackBar
                {
                    Minimum = (int)(WaterJetPlc.Min[i] * 10), Maximum = (int)(WaterJetPlc.Max[i] * 10),
                    TickFrequency = (int)((WaterJetPlc.Max[i] - WaterJetPlc.Min[i]) * 10 / 8),
                    SmallChange = 10, LargeChange = 100, Width = 220, AutoSize = false, Height = 32,
                };
                wjVal[i] = new Label { Text = "0.0" + unit[i], Font = new Font("Consolas", 10.5f), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
                wjSl[i].MouseDown += (s, e) => wjDrag = ii;         // a slider is held while its axis is dragged
                wjSl[i].MouseUp += (s, e) => wjDrag = -1;
                wjSl[i].ValueChanged += (s, e) => { if (!wjSetting) w.Jog(ii, wjSl[ii].Value / 10.0); };
                axes.Controls.Add(new Label { Text = WaterJetPlc.Axes[i], Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, i);
                axes.Controls.Add(wjSl[i], 1, i);
                axes.Controls.Add(wjVal[i], 2, i);
            }
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 4) };
            wjWater.Margin = wjAbr.Margin = new Padding(0, 6, 18, 0);
            // The jet switches are guarded like the sliders, so WaterJetTick's syncing doesn't
            // switch the jet back.
            wjWater.CheckedChanged += (s, e) => { if (!wjSetting) w.Water = wjWater.Checked; };
            wjAbr.CheckedChanged += (s, e) => { if (!wjSetting) w.Abrasive = wjAbr.Checked; };
            row.Controls.Add(wjWater);
            row.Controls.Add(wjAbr);
            row.Controls.Add(new Label { Text = "feed", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            row.Controls.Add(wjFeed);
            row.Controls.Add(new Label { Text = "mm/min", AutoSize = true, Margin = new Padding(4, 7, 10, 0) });
            // The feed is applied at once, even during a program, and not only at Run.
            wjFeed.ValueChanged += (s, e) => w.Feed = (double)wjFeed.Value;
            var prog = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 4) };
            wjProg.Items.AddRange(WaterJetPlc.Programs); wjProg.SelectedIndex = 0;
            wjPlate.Items.AddRange(WaterJetPlc.Plates); wjPlate.SelectedIndex = 0;
            // changing the plate takes its start point on its own
            wjPlate.SelectedIndexChanged += (s, e) => { if (!wjSetting) { w.ChoosePlate(wjPlate.SelectedIndex); ShowCentre(); } };
            wjX.ValueChanged += (s, e) => { if (!wjSetting) w.CenterX = (double)wjX.Value; };
            wjY.ValueChanged += (s, e) => { if (!wjSetting) w.CenterY = (double)wjY.Value; };
            var go = new Button { Text = "Run", AutoSize = true };
            var stop = new Button { Text = "Stop", AutoSize = true };
            var home = new Button { Text = "Home", AutoSize = true };
            // Feed first, so the program runs at the feed shown; ShowCentre afterwards, so the
            // boxes show the centre and plate the water jet holds once Run has been called.
            go.Click += (s, e) => { w.Feed = (double)wjFeed.Value; w.Run((string)wjProg.SelectedItem); ShowCentre(); };
            stop.Click += (s, e) => w.Stop();
            home.Click += (s, e) => w.Home();
            prog.Controls.Add(new Label { Text = "Program", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            prog.Controls.Add(wjProg);
            prog.Controls.Add(new Label { Text = "on", AutoSize = true, Margin = new Padding(8, 7, 4, 0) });
            prog.Controls.Add(wjPlate);
            prog.Controls.Add(new Label { Text = "at X", AutoSize = true, Margin = new Padding(8, 7, 4, 0) });
            prog.Controls.Add(wjX);
            prog.Controls.Add(new Label { Text = "Y", AutoSize = true, Margin = new Padding(6, 7, 4, 0) });
            prog.Controls.Add(wjY);
            prog.Controls.Add(go);
            prog.Controls.Add(stop);
            prog.Controls.Add(home);
            var note = new Label
            {
                Dock = DockStyle.Top, Height = 54, ForeColor = Color.DimGray,
                Text = "A program cuts its shape on the plate at X Y (its centre, mm on the table): up, over to the pierce point, "
                       + "down, the water and the abrasive on, a second of piercing, the lead-in and the contour at the feed, the "
                       + "water off, up - holes before the outline - then home; the next place on the plate comes up for the next "
                       + "run. Bevel square tilts the head 30° (the TCP keeps the jet on the path). A slider jogs its axis: with "
                       + "the water on it cuts as it goes.",
            };
            var doing = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
            doing.Controls.Add(wjDoing);
            tab.Controls.Add(note);
            tab.Controls.Add(doing);
            tab.Controls.Add(prog);
            tab.Controls.Add(row);
            tab.Controls.Add(axes);
            tab.Controls.Add(head);
            tab.Controls.Add(intro);
            Action fit = () =>
            {
                foreach (var l in new[] { intro, note })
                    l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(Math.Max(100, l.Width), 0), TextFormatFlags.WordBreak).Height + 6;
            };
            tab.Resize += (s, e) => fit();
            tab.VisibleChanged += (s, e) => fit();
            // Fills the centre and plate boxes from the water jet's state instead of leaving the
            // boxes' own defaults.
            ShowCentre();
            return tab;
        }

        /// <summary>
        /// Copies the water jet's centre and plate into their boxes under wjSetting. The centre is
        /// clamped to the boxes' ranges, since NumericUpDown throws outside them: a centre X of
        /// 3200 shows as 3000.
        /// </summary>
        void ShowCentre()
        {
            var w = st.WaterJet;
            wjSetting = true;
            try
            {
                wjX.Value = (decimal)Math.Max(0, Math.Min(3000, w.CenterX));
                wjY.Value = (decimal)Math.Max(0, Math.Min(1400, w.CenterY));
                if (wjPlate.SelectedIndex != w.PlateIndex) wjPlate.SelectedIndex = w.PlateIndex;
            }
            finally { wjSetting = false; }
        }

        /// <summary>
        /// Called from Tick only while the water-jet tab is in view. It reads the five axes once
        /// per tick, shows the first three in mm and the last two in degrees, moves every slider
        /// except the one being dragged, and syncs the jet switches.
        /// </summary>
        void WaterJetTick()
        {
            var w = st.WaterJet;
            var p = w.AxesNow();
            wjSetting = true;
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    wjVal[i].Text = p[i].ToString("0.0", CultureInfo.InvariantCulture) + (i < 3 ? " mm" : "°");
                    int want = (int)Math.Round(p[i] * 10);
                    if (i != wjDrag && wjSl[i].Value != want) wjSl[i].Value = Math.Max(wjSl[i].Minimum, Math.Min(wjSl[i].Maximum, want));
                }
                if (wjWater.Checked != w.Water) wjWater.Checked = w.Water;
                if (wjAbr.Checked != w.Abrasive) wjAbr.Checked = w.Abrasive;
            }
            finally { wjSetting = false; }
            var doing = w.Doing;
            // Example: idle after three programs, the line reads "Idle    programs run: 3".
            wjDoing.Text = (doing.Length > 0 ? "▶ " + doing : "Idle") + "    programs run: " + w.Runs;
            var state = opc.Running ? "● Served at " + (opc.Server.Url ?? "").TrimEnd('/') + " - " + opc.Status
                                    : "● The OPC UA server is not running:";
            if (wjServer.Text != state) { wjServer.Text = state; wjServer.ForeColor = opc.Running ? Color.ForestGreen : Color.Firebrick; }
            wjStart.Visible = !opc.Running;
        }

        /// <summary>The `waterjet` script command:
        ///   waterjet run [<b>program</b>]    |  waterjet set <b>axis</b> <b>value</b>
        ///   waterjet water 0|1               |  waterjet abrasive 0|1
        ///   waterjet plate 0|1               |  waterjet feed <b>mm/min</b>
        ///   waterjet at <b>x</b> <b>y</b>   (the program's centre)
        ///   waterjet home | stop             - answers the state as json.</summary>
        public string WaterJetDo(string[] a)
        {
            // Every command first selects the water-jet tab. An empty array, an unknown command or
            // one with too few words changes nothing, and State's JSON is returned in every case.
            var w = st.WaterJet;
            var inv = CultureInfo.InvariantCulture;
            tabs.SelectedTab = wjTab;
            var cmd = a.Length > 0 ? a[0] : "";
            if (cmd == "run")
            {
                // The program name is the rest of the words, so "run Bevel square" gives "Bevel
                // square".
                var name = string.Join(" ", a.Skip(1));
                wjProg.SelectedItem = WaterJetPlc.Programs.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))
                                      ?? wjProg.SelectedItem;
                // The combo shows the matching program and keeps its selection when none matches;
                // an empty name runs Circle.
                w.Run(name.Length > 0 ? name : "Circle");
                ShowCentre();
            }
            else if (cmd == "set" && a.Length > 2)
            {
                int i = Array.IndexOf(WaterJetPlc.Axes, a[1].ToUpperInvariant());
                // Numbers are read in the invariant culture, so "12.5" works on any locale; text
                // that isn't a number throws out of the method.
                if (i >= 0) w.Jog(i, double.Parse(a[2], inv));
            }
            else if (cmd == "water" && a.Length > 1) w.Water = a[1] != "0";
            else if (cmd == "abrasive" && a.Length > 1) w.Abrasive = a[1] != "0";
            else if (cmd == "plate" && a.Length > 1)
            {
                // 1 picks the second plate and any other number the first; a word that isn't a
                // number throws.
                w.ChoosePlate(int.Parse(a[1]) == 1 ? 1 : 0);
                ShowCentre();
            }
            else if (cmd == "at" && a.Length > 2)
            {
                w.CenterX = double.Parse(a[1], inv);
                w.CenterY = double.Parse(a[2], inv);
                ShowCentre();
            }
            else if (cmd == "feed" && a.Length > 1)
            {
                // Clamped to the box's range before it is set: 10000 becomes 5000 and 20 becomes
                // 50. The water jet then takes the clamped value.
                wjFeed.Value = Math.Max(wjFeed.Minimum, Math.Min(wjFeed.Maximum, decimal.Parse(a[1], inv)));
                w.Feed = (double)wjFeed.Value;
            }
            else if (cmd == "home") w.Home();
            else if (cmd == "stop") w.Stop();
            return State();
        }

        /// <summary>Start the protocol <b>key</b>, optionally on another host, port or
        /// option; answers "" when it runs, else what went wrong.</summary>
        public async System.Threading.Tasks.Task<string> StartProtocol(string key, string atHost = null, int atPort = 0, string option = null)
        {
            // An unknown key is answered with a message rather than an exception. The host, port
            // and option given replace what the tab shows before the start.
            var p = pages.FirstOrDefault(x => x.Ep.Key == key);
            if (p == null) return "no protocol " + key;
            if (atHost != null) p.Host.Text = atHost;
            if (atPort > 0) p.Port.Value = atPort;
            if (option != null && p.Option != null)
            {
                if (p.Option is ComboBox c) c.SelectedItem = option;
                else p.Option.Text = option;
            }
            // The tab comes into view first, so its status and trace can be followed while it
            // starts.
            tabs.SelectedTab = p.Tab;
            return await StartPage(p);
        }

        /// <summary>Start the OPC UA server (also the Gantry and Water jet tabs' buttons).</summary>
        public System.Threading.Tasks.Task<string> StartServer(string atHost = null, int atPort = 0)
            => StartProtocol("opcua", atHost, atPort);

        /// <summary>
        /// Returns "" when the endpoint already runs or has started, "starting" while a start is
        /// underway, and otherwise the error's message. The page's inputs are read on the UI thread
        /// before the await, and the start button and wait cursor are released in every case.
        /// </summary>
        async System.Threading.Tasks.Task<string> StartPage(Page p)
        {
            if (p.Ep.Running) return "";
            if (p.Busy) return "starting";
            var h = p.Host.Text.Trim();
            // An empty host box falls back to the endpoint's default host.
            if (h.Length == 0) h = p.Ep.DefaultHost;
            int port = (int)p.Port.Value;
            var opt = OptionOf(p);
            p.Busy = true; UseWaitCursor = true; p.Start.Enabled = false;
            p.Status.Text = "● Starting…"; p.Status.ForeColor = Color.DimGray;
            try
            {
                // The start runs on a pool thread so one that blocks doesn't freeze the window.
                // The await resumes on the UI thread, where SetRunning updates the controls.
                await System.Threading.Tasks.Task.Run(() => p.Ep.StartAsync(h, port, opt));
                SetRunning(p, true); return "";
            }
            catch (Exception ex)
            {
                // Whatever the failed start left open is stopped, and an error from that is
                // ignored.
                try { p.Ep.Stop(); } catch { }
                var msg = ex.GetBaseException().Message;
                // Socket errors, "in use" and invalid-endpoint messages get a hint about the port,
                // e.g. "... another program may already use port 4840 ...".
                if (ex.GetBaseException() is System.Net.Sockets.SocketException
                    || msg.IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("BadTcpEndpointUrlInvalid", StringComparison.OrdinalIgnoreCase) >= 0)
                    msg += " - another program may already use port " + port + " (a PLC simulation, a server of its own?): "
                           + "choose another port, and the same in the model's Connection block";
                p.Status.Text = "● Not started: " + msg;
                p.Status.ForeColor = Color.Firebrick;
                // The log takes the whole exception; the status shows only the innermost message.
                MainForm.Log("test PLC " + p.Ep.Key + ": " + ex);
                return msg;
            }
            finally { p.Busy = false; UseWaitCursor = false; p.Start.Enabled = true; }
        }

        /// <summary>
        /// Does nothing for an endpoint that isn't running. The controls are updated only while the
        /// form isn't disposed.
        /// </summary>
        void StopPage(Page p)
        {
            if (!p.Ep.Running) return;
            p.Ep.Stop();
            if (!IsDisposed) SetRunning(p, false);
        }

        /// <summary>Stop the OPC UA server (the first tab's endpoint).</summary>
        public void StopServer() => StopPage(pages[0]);

        /// <summary>
        /// Host, port and option are locked while the endpoint runs, the button turns into Stop,
        /// the tab's title gets a dot, and the map is rebuilt. The running status itself comes from
        /// Tick.
        /// </summary>
        void SetRunning(Page p, bool on)
        {
            p.Host.Enabled = p.Port.Enabled = !on;
            if (p.Option != null) p.Option.Enabled = !on;
            p.Start.Text = on ? "Stop" : "Start";
            p.Tab.Text = (on ? "● " : "") + p.Ep.Title;
            p.Map.Text = p.Ep.Map(OptionOf(p));
            if (!on) { p.Status.Text = "● Stopped"; p.Status.ForeColor = Color.DimGray; }
        }

        /// <summary>
        /// Reads the slider in degrees. Moving Var1 by hand ends its self-turning and keeps its
        /// whole turns: with Var1 at 725 and the slider moved to 10, (725 - 10) / 360 rounds to 2,
        /// so Var1 becomes 730 and not 10.
        /// </summary>
        void OnSlider(int i)
        {
            if (setting) return;
            double v = sliders[i].Value / 10.0;
            if (i == 0)
            {
                turn.Checked = false;                               // you took it from its hand
                v += SliderMax * Math.Round((values[0] - v) / SliderMax);
            }
            Set(i, v);
        }

        /// <summary>
        /// Rounds to two decimals, stores into the shared state, and shows the slider at the angle
        /// folded into 0..360. For -30, (-30 % 360 + 360) % 360 is 330, so the slider goes to 3300.
        /// Writing under setting keeps OnSlider from taking that as a hand move.
        /// </summary>
        void Set(int i, double v)
        {
            values[i] = Math.Round(v, 2);
            if (i == 0) st.Var1 = values[0]; else st.Var2 = values[1];
            valueLbls[i].Text = values[i].ToString("0.00", CultureInfo.InvariantCulture);
            double pos = ((values[i] % SliderMax) + SliderMax) % SliderMax;
            setting = true;
            try { sliders[i].Value = Math.Max(sliders[i].Minimum, Math.Min(sliders[i].Maximum, (int)Math.Round(pos * 10))); }
            finally { setting = false; }
        }

        /// <summary>
        /// Every 50 ms: turn Var1, then refresh the machine tab in view. Every 200 ms: the counter,
        /// Var3 and how it was written, each running endpoint's status, and the trace of the tab in
        /// view.
        /// </summary>
        void Tick()
        {
            var now = DateTime.UtcNow;
            // Advances by rate times elapsed time: at 90°/s and a 50 ms tick, Var1 grows by 4.5°.
            if (turn.Checked) Set(0, values[0] + (double)speed.Value * (now - lastTurn).TotalSeconds);
            // The clock moves every tick, turning or not, so a later turn doesn't catch up on time
            // spent unchecked.
            lastTurn = now;
            if (tabs.SelectedTab == gantryTab) GantryTick();
            if (tabs.SelectedTab == wjTab) WaterJetTick();
            // Everything below runs at most every 200 ms.
            if ((now - lastShown).TotalMilliseconds < 200) return;
            lastShown = now;
            counter.Text = "counter " + st.Counter;
            double y = st.Yoke;
            // NaN means no value yet; it shows as "---" with "nothing written yet" under it.
            var3.Text = double.IsNaN(y) ? "---" : y.ToString("0.00", CultureInfo.InvariantCulture);
            var3Via.Text = double.IsNaN(y) ? "nothing written yet"
                                           : "last written by " + st.Via + "    lamp " + (st.Lamp ? "●" : "○") + "    run " + (st.Run ? "●" : "○");
            foreach (var p in pages)
            {
                if (!p.Ep.Running) continue;
                // Only running endpoints get their status refreshed, and the label is written only
                // when it changes.
                var s = "● " + p.Ep.Url + " - " + p.Ep.Status;
                if (p.Status.Text != s) { p.Status.Text = s; p.Status.ForeColor = Color.ForestGreen; }
                if (p.Tab == tabs.SelectedTab)                      // the tab in view is the one to read
                {
                    var text = p.Ep.Traffic();
                    if (p.Traffic.Text != text) p.Traffic.Text = text;
                }
            }
        }

        /// <summary>Set Var1, Var2 or Running as if by hand.</summary>
        public void SetValue(string name, double v)
        {
            if (name == "Var1") { turn.Checked = false; Set(0, v); }    // taken from its hand
            else if (name == "Var2") Set(1, v);
            else if (name == "Running") running.Checked = v != 0;
        }

        /// <summary>Turn Var1 by itself at the rate (°/s, clamped to ±720); 0 stops it.</summary>
        public void Turn(double degPerSecond)
        {
            // Zero stops the turning and keeps the rate; any other rate is clamped, e.g. 1000
            // becomes 720, and turning starts.
            if (degPerSecond == 0) { turn.Checked = false; return; }
            speed.Value = (decimal)Math.Max(-720, Math.Min(720, degPerSecond));
            turn.Checked = true;
        }

        /// <summary>The trace on the wire of the protocol <b>key</b>, "" for an unknown one.</summary>
        public string Traffic(string key)
        {
            // An unknown key gives "" instead of an error.
            var p = pages.FirstOrDefault(x => x.Ep.Key == key);
            return p != null ? p.Ep.Traffic() : "";
        }

        /// <summary>
        /// The whole test PLC as one JSON object, built by hand: the OPC UA server, the crank's
        /// values, each protocol keyed by its key, then the gantry and the water jet. Strings go
        /// through JsonConvert so quotes and control characters are escaped.
        /// </summary>
        public string State()
        {
            // NaN becomes null, which JSON can hold and NaN not; other numbers use the round-trip
            // "R" format in the invariant culture, so they read back exactly.
            Func<double, string> num = x => double.IsNaN(x) ? "null" : x.ToString("R", CultureInfo.InvariantCulture);
            var protos = string.Join(",", pages.Select(p => "\"" + p.Ep.Key + "\":{\"running\":" + (p.Ep.Running ? "true" : "false")
                + ",\"clients\":" + p.Ep.Clients + ",\"status\":" + Newtonsoft.Json.JsonConvert.SerializeObject(p.Ep.Status ?? "") + "}"));
            return "{\"running\":" + (opc.Running ? "true" : "false") + ",\"url\":\"" + opc.Server.Url + "\",\"clients\":" + opc.Server.Clients
                + ",\"var1\":" + num(values[0]) + ",\"var2\":" + num(values[1]) + ",\"var3\":" + num(st.Yoke)
                + ",\"lamp\":" + (st.Lamp ? "true" : "false") + ",\"run\":" + (st.Run ? "true" : "false")
                + ",\"via\":" + Newtonsoft.Json.JsonConvert.SerializeObject(st.Via)
                + ",\"turning\":" + (turn.Checked ? "true" : "false") + ",\"docked\":" + (Docked ? "true" : "false")
                + ",\"protocols\":{" + protos + "}"
                // the gantry's axes (mm and encoder increments), its spindle and its program
                + ",\"gantry\":{\"x\":" + num(st.Gantry.Pos(0)) + ",\"y\":" + num(st.Gantry.Pos(1)) + ",\"z\":" + num(st.Gantry.Pos(2))
                + ",\"ix\":" + st.Gantry.Increments(0) + ",\"iy\":" + st.Gantry.Increments(1) + ",\"iz\":" + st.Gantry.Increments(2)
                + ",\"spindle\":" + (st.Gantry.Spindle ? "true" : "false")
                + ",\"program\":" + Newtonsoft.Json.JsonConvert.SerializeObject(st.Gantry.Program)
                + ",\"shown\":" + (tabs.SelectedTab == gantryTab ? "true" : "false") + "}"
                // the water jet's five axes, its jet, its program state, its centre and plate
                + ",\"waterjet\":{\"axes\":[" + string.Join(",", st.WaterJet.AxesNow().Select(x => num(Math.Round(x, 3)))) + "]"
                + ",\"water\":" + (st.WaterJet.Water ? "true" : "false") + ",\"abrasive\":" + (st.WaterJet.Abrasive ? "true" : "false")
                + ",\"busy\":" + (st.WaterJet.Busy ? "true" : "false") + ",\"runs\":" + st.WaterJet.Runs
                + ",\"program\":" + Newtonsoft.Json.JsonConvert.SerializeObject(st.WaterJet.Program)
                + ",\"doing\":" + Newtonsoft.Json.JsonConvert.SerializeObject(st.WaterJet.Doing)
                + ",\"at\":[" + num(st.WaterJet.CenterX) + "," + num(st.WaterJet.CenterY) + "],\"plate\":" + st.WaterJet.PlateIndex
                + ",\"shown\":" + (tabs.SelectedTab == wjTab ? "true" : "false") + "}}";
        }
    }
}
