/*
 * The editor's main window: its log, its title with the licence state, its menu and the licence
 * reminder at the start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using MeltaVik.Standalone.TestPlc;

namespace MeltaVik.Standalone {
    public partial class MainForm : Form, ITestPlcHost {
        /// <summary>the folder of the editor's own files: the log, settings.json, testplc.txt</summary>
        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "Standalone");
        public static string LogFile => Path.Combine(Folder, "MeltaVik.log");
        static readonly object logGate = new object();

        /// <summary>appends a line to the log file; callable from any thread, never throws</summary>
        public static void Log(string line) {
            lock (logGate) {
                try {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
                } catch (Exception) { }
            }
        }

        internal readonly MenuStrip menu = new MenuStrip();
        internal readonly ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
        internal readonly ToolStripMenuItem toolsMenu = new ToolStripMenuItem("&Tools");
        internal readonly ToolStripMenuItem helpMenu = new ToolStripMenuItem("&Help");

        public MainForm() {
            Width = 1280; Height = 800;
            StartPosition = FormStartPosition.CenterScreen;
            toolsMenu.DropDownItems.Add("Test &PLC…", null, (s, e) => TestPlcForm.Open(this));
            toolsMenu.DropDownItems.Add("Connect an &AI agent…", null, (s, e) => Mcp.McpDialog.Open(this));
            helpMenu.DropDownItems.Add("&Licence…", null, (s, e) => { using (Form f = Licence.Dialog(false, ShowTitle)) f.ShowDialog(this); });
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, toolsMenu, helpMenu });
            MainMenuStrip = menu;
            Controls.Add(TestPlcSide);
            Controls.Add(menu);
            StartPage();
            ShowTitle();
            Log("start " + Application.ProductVersion + ", " + Licence.AboutLine());
            // The reminder comes once the window shows, so it has an owner to centre on.
            Shown += (s, e) => { if (!Licence.Current.Ok) using (Form f = Licence.Dialog(true, ShowTitle)) f.ShowDialog(this); };
            Load += (s, e) => { if (McpOn) McpRestart(); };
            FormClosed += (s, e) => { if (mcp != null) mcp.Dispose(); Log("end"); };
        }

        void ShowTitle() { Text = "MeltaVik" + Licence.TitleSuffix; }

        /// <summary>the right-hand side the Test PLC docks into; hidden until it does</summary>
        public Panel TestPlcSide { get; } = new Panel { Dock = DockStyle.Right, Width = 560, Visible = false };
        public void ShowTestPlcSide(bool on) { TestPlcSide.Visible = on; }
        /// <summary>true while a test drives the editor: the Test PLC's docked or floating choice is then not saved</summary>
        public bool TestRun { get; internal set; }
    }
}
