/*
 * The editor's main window: its log, its title with the licence state, its menu and the licence
 * reminder at the start, where the skills installed by an earlier version are brought up to date.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeltaVik.Standalone.TestPlc;

namespace MeltaVik.Standalone {
    public partial class MainForm : Form, ITestPlcHost {
        /// <summary>The folder of the editor's own files: the log, settings.json, testplc.txt.</summary>
        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "Standalone");
        public static string LogFile => Path.Combine(Folder, "MeltaVik.log");
        static readonly object logGate = new object();

        /// <summary>Appends a line to the log file; callable from any thread, never throws.</summary>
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
            fileMenu.DropDownItems.Add("Import a &cell (.iphx)…", null, (s, e) => { string f = Pick("Import a cell", "Cell (*.iphx)|*.iphx|All files (*.*)|*.*"); if (f != null) ImportCell(f); });
            fileMenu.DropDownItems.Add("Import &Parasolid (.x_t)…", null, async (s, e) => { string f = Pick("Import a Parasolid part", "Parasolid text (" + ParasolidImport.Filter + ")|" + ParasolidImport.Filter + "|All files (*.*)|*.*"); if (f != null) await ImportParasolid(f); }).Available = ParasolidImport.Available;
            // The detail level a Parasolid part is read at, kept in settings.json; the ticked one is the stored one.
            ParasolidImport.Setting = (string)Settings["parasolidDetail"] ?? "auto";
            var detail = new ToolStripMenuItem("Parasolid &detail") { Available = ParasolidImport.Available };
            foreach (string d in ParasolidImport.Details) detail.DropDownItems.Add(d, null, (s, e) => { ParasolidImport.Setting = d; Store("parasolidDetail", d); });
            detail.DropDownOpening += (s, e) => { foreach (ToolStripMenuItem i in detail.DropDownItems) i.Checked = i.Text == ParasolidImport.Setting; };
            toolsMenu.DropDownItems.Add("Test &PLC…", null, (s, e) => TestPlcForm.Open(this));
            toolsMenu.DropDownItems.Add("Connect an &AI agent…", null, (s, e) => Mcp.McpDialog.Open(this));
            toolsMenu.DropDownItems.Add(detail);
            helpMenu.DropDownItems.Add("&Licence…", null, (s, e) => { using (Form f = Licence.Dialog(false, ShowTitle)) f.ShowDialog(this); });
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, toolsMenu, helpMenu });
            MainMenuStrip = menu;
            Controls.Add(TestPlcSide);
            Controls.Add(menu);
            StartPage();
            ShowTitle();
            Log("start " + Application.ProductVersion + ", " + Licence.AboutLine());
            // The skills installed by an earlier MeltaVik follow the program, off the window's thread.
            System.Threading.Tasks.Task.Run(() => { string done = Mcp.SkillInstaller.UpdateInstalled(null); if (done.Length > 0) McpLog("skills: " + done); });
            // A licence file copied in while the editor runs shows once the window is activated.
            Activated += (s, e) => { if (Licence.Changed()) { Licence.Reload(); ShowTitle(); } };
            // The reminder comes once the window shows, so it has an owner to centre on.
            Shown += (s, e) => { if (!Licence.Current.Ok) using (Form f = Licence.Dialog(true, ShowTitle)) f.ShowDialog(this); };
            Load += (s, e) => { if (McpOn) McpRestart(); };
            FormClosed += (s, e) => { if (mcp != null) mcp.Dispose(); Log("end"); };
        }

        string Pick(string title, string filter) {
            using (var d = new OpenFileDialog { Title = title, Filter = filter }) return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        }

        /// <summary>A cell into a GLB and a .sim3d beside it; the page opens the model.</summary>
        internal VALVINOR.MeltaVik.Editor.IphxResult ImportCell(string src) {
            try {
                var r = VALVINOR.MeltaVik.Editor.IphxImport.Convert(src, Path.ChangeExtension(src, ".glb"), null, null);
                Log("import " + src + ": " + r.Summary);
                foreach (string n in r.Notes) Log("import: " + n);
                Tell("open", r.Sim3d);
                MessageBox.Show(this, r.Summary + (r.Notes.Count > 0 ? "\n\nNot carried over:\n" + string.Join("\n", r.Notes.Take(20)) : ""), "MeltaVik - import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return r;
            } catch (Exception x) {
                Log("import " + src + " failed: " + x.Message);
                MessageBox.Show(this, Path.GetFileName(src) + " was not imported: " + x.Message, "MeltaVik - import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>A Parasolid part into a GLB beside it; the page opens the GLB.</summary>
        internal async System.Threading.Tasks.Task<ParasolidImport.Result> ImportParasolid(string xt) {
            string glb = Path.ChangeExtension(xt, ".glb");
            var r = await ParasolidImport.ConvertAsync(xt, glb, p => Log("parasolid: " + p), System.Threading.CancellationToken.None);
            if (r.Ok) {
                Log("parasolid " + xt + ": " + r.Note);
                Tell("open", glb);
                MessageBox.Show(this, string.Join("\n\n", new[] { r.Note, r.Warning, r.Detail }.Where(t => !string.IsNullOrEmpty(t))), "MeltaVik - Parasolid", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else {
                Log("parasolid " + xt + " failed: " + r.Error);
                MessageBox.Show(this, Path.GetFileName(xt) + " was not imported: " + r.Error, "MeltaVik - Parasolid", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return r;
        }

        void ShowTitle() { Text = "MeltaVik" + Licence.TitleSuffix; }

        /// <summary>The right-hand side the Test PLC docks into; hidden until it does.</summary>
        public Panel TestPlcSide { get; } = new Panel { Dock = DockStyle.Right, Width = 560, Visible = false };
        public void ShowTestPlcSide(bool on) { TestPlcSide.Visible = on; }
        /// <summary>True while a test drives the editor: the Test PLC's docked or floating choice is then not saved.</summary>
        public bool TestRun { get; internal set; }
    }
}
