/*
 * Runs one non-modal dialog with two tab pages. The Server page switches the local MCP server on,
 * sets its port, shows its token and writes the connection into a chosen agent's configuration.
 * The Skills page merges the built-in skills with those of added sources and installs or removes
 * the ticked ones in per-agent folders. Server state stays in the host MainForm: each control
 * change calls a host setter and then Fill reads everything back, with the setting flag stopping
 * that read-back from calling the setters again. Skill actions rebuild the list through Items and
 * FillSkills and end in FitScreen. Static entry points drive the same code from a program,
 * SourceStep carrying places, project and ticks between calls in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MeltaVik.Standalone.Mcp
{
    // The dialog that connects coding agents - Claude Code, Codex, GitHub Copilot, Claude Desktop - to MeltaVik as an
    // MCP server, and installs their skills. The switch, the port and the token are kept by MainForm's Mcp* members.
    internal sealed class McpDialog : Form
    {
        /// <summary>
        /// The one open dialog, or null. FormClosed clears it, and Open also treats a disposed
        /// instance as absent.
        /// </summary>
        static McpDialog current;

        // One dialog at a time: opening it again brings the open one to the front.
        public static void Open(MainForm owner)
        {
            // Shown non-modal and owned by the host, so it stays above MainForm without blocking
            // it.
            if(current == null || current.IsDisposed)
            {
                current = new McpDialog(owner);
                current.Show(owner);
            }
            else
            {
                // The window is restored first so that Activate brings up a visible window, not a
                // minimized one.
                if(current.WindowState == FormWindowState.Minimized) current.WindowState = FormWindowState.Normal;
                current.Activate();
            }
        }

        // The dialog drawn to a picture, for checking the layout by eye: "skills:PATH" shows the skills page,
        // "install:PATH" shows it after installing the ticked skills, and "grow:PATH" after filling the skill state
        // with forty lines.
        public static void Picture(MainForm owner, string png)
        {
            // The prefix picks the case and is cut off: "install:" is 8 characters, "grow:" 5 and
            // "skills:" 7, so "install:C:\a.png" leaves "C:\a.png". A path with none of these
            // prefixes is used as it stands, and the Server page is drawn.
            bool install = png.StartsWith("install:"), grown = png.StartsWith("grow:"), preview = png.StartsWith("skills:");
            if(install) png = png.Substring(8); else if(grown) png = png.Substring(5); else if(preview) png = png.Substring(7);
            McpDialog d = new McpDialog(owner);
            // Placed far off screen and kept off the taskbar, so the dialog can be laid out and
            // drawn without the user seeing it.
            d.StartPosition = FormStartPosition.Manual; d.Location = new Point(-3000, -3000); d.ShowInTaskbar = false;
            // The using disposes the dialog even when drawing or saving throws; Close below is
            // reached only when they succeed.
            using(McpDialog show = d)
            {
                show.Show();                                                      // so its controls get their sizes before the measuring below
                Application.DoEvents();
                if(install || grown || preview) { show.tabs.SelectedIndex = 1; Application.DoEvents(); }    // the skills page, where these cases are
                if(install)
                {
                    // Setting Checked fires the CheckedChanged handlers, which run SkillState and
                    // rebuild the list before the install.
                    show.skillClaude.Checked = show.skillAgents.Checked = true;   // both places
                    show.forUser.Checked = true;
                    // quiet is false here, so a SKILL.md changed since it was installed still
                    // raises InstallSkill's question box.
                    show.InstallSkill();
                    Application.DoEvents();
                }
                if(grown)                                                         // one sentence per line, forty of them
                {
                    List<string> lines = new List<string>();
                    for(int i = 0; i < 40; i++) lines.Add("a sentence about one skill, as the dialog wrote one for each before 2.7");
                    // The long label raises the skills page's preferred height, so FitScreen has
                    // to cap the tab control at the room the screen leaves and let the page
                    // scroll.
                    show.skillState.Text = string.Join("\n", lines);
                    show.FitScreen();
                    Application.DoEvents();
                }
                // DrawToBitmap draws the form with its frame at its current size; the file is
                // always written as PNG, whatever its extension.
                using(Bitmap bmp = new Bitmap(show.Width, show.Height))
                {
                    show.DrawToBitmap(bmp, new Rectangle(0, 0, show.Width, show.Height));
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
                show.Close();
            }
        }

        // A read-only box you select from, in Consolas; with more than one line it wraps.
        static TextBox Box(int lines)
        {
            // The height is 17 pixels per line plus 4, so Box(6) is 106 pixels tall and Box(1) is
            // 21 pixels and single-line. Scroll bars are off here; the constructor turns on
            // vertical ones for config and notes.
            return new TextBox {
                ReadOnly = true, Multiline = lines > 1, WordWrap = true, Font = new Font("Consolas", 9F), Width = 560,
                Height = lines * 17 + 4, BackColor = SystemColors.Window, Margin = new Padding(0, 2, 6, 0), ScrollBars = ScrollBars.None
            };
        }

        /// <summary>
        /// MaximumSize 640 wide with height 0 makes the auto-sized label wrap at 640 pixels and
        /// grow downward; bottom is the gap left under the paragraph.
        /// </summary>
        static Label Para(string s, int bottom = 6)
        {
            return new Label { Text = s, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 0, 0, bottom) };
        }

        /// <summary>
        /// At least 76 pixels wide and growing with its text, with a 6-pixel gap to its right for
        /// the next button in a flow row.
        /// </summary>
        static Button Btn(string s)
        {
            return new Button { Text = s, AutoSize = true, MinimumSize = new Size(76, 0), Margin = new Padding(0, 0, 6, 0) };
        }

        /// <summary>
        /// A bold section heading with room above and below it.
        /// </summary>
        static Label Head(string s)
        {
            return new Label { Text = s, AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, 6, 0, 4) };
        }

        // One tab: a scrolling page holding a one-column table, which is what the pages' controls go into.
        TableLayoutPanel Page(string title)
        {
            // AutoScroll on the tab page lets a body taller than the tab control scroll. The body
            // docks to the top and sizes to its content, so its preferred size is what FitScreen
            // measures. The order of the Page calls fixes the tab indexes (Server 0, Skills 1)
            // that Picture and SourceStep select.
            TabPage page = new TabPage(title) { AutoScroll = true, Padding = new Padding(10, 8, 10, 6), UseVisualStyleBackColor = true };
            TableLayoutPanel body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            page.Controls.Add(body);
            tabs.TabPages.Add(page);
            pages.Add(body);
            return body;
        }

        /// <summary>
        /// Its Mcp* members hold the switch, port, token, chosen agent, skill project and sources.
        /// The dialog reads them in Fill and writes them only through those members.
        /// </summary>
        readonly MainForm host;
        bool setting;                                                          // when true: Fill sets the controls, their events leave MainForm alone
        bool filling;                                                          // when true: a list is being filled, its check events are ignored
        /// <summary>
        /// The constructor replaces this text before the box is shown.
        /// </summary>
        readonly CheckBox on = new CheckBox { Text = "Let coding tools connect (Claude Code and other MCP clients, on this PC only)", AutoSize = true, Margin = new Padding(0, 4, 0, 6) };
        /// <summary>
        /// Fill clamps the host's port into this range before setting Value, because NumericUpDown
        /// throws on a value outside Minimum and Maximum.
        /// </summary>
        readonly NumericUpDown port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Width = 80, Margin = new Padding(0, 0, 14, 0) };
        readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 3, 0, 0) };
        /// <summary>
        /// Items are added in AgentConfig.Ids order, so Agent can map the selected index straight
        /// back to an id.
        /// </summary>
        readonly ComboBox agent = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Margin = new Padding(0, 0, 0, 0) };
        // The connection, shaped for the chosen agent.
        readonly TextBox config = Box(6);
        readonly Label tokenHint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(4, 5, 0, 0) };
        readonly Label agentState = new Label { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 0, 0, 8) };
        /// <summary>
        /// What Copy puts on the clipboard when nothing is selected in config. Fill sets it from
        /// AgentConfig.Shown's out value and empties it when there is no token.
        /// </summary>
        string copyText = "";
        /// <summary>
        /// Every 500 ms the tick calls Status, so the line follows the server starting, stopping or
        /// failing. It runs on the UI thread and is stopped and disposed in FormClosed.
        /// </summary>
        readonly Timer tick = new Timer { Interval = 500 };
        // The skills page: the agents the skills are for, the sources, the skills, and where they go.
        readonly CheckBox skillClaude = new CheckBox { Text = "Claude Code (.claude\\skills)", AutoSize = true, Checked = true, Margin = new Padding(0, 2, 14, 0) };
        readonly CheckBox skillAgents = new CheckBox { Text = "Codex (.agents\\skills)", AutoSize = true, Margin = new Padding(0, 2, 14, 0) };
        readonly CheckBox skillCopilot = new CheckBox { Text = "GitHub Copilot (.copilot\\skills; a project: .github\\skills)", AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        /// <summary>
        /// Each row's Tag is the skill's Key string, the link from a row back to items and ticked.
        /// </summary>
        readonly ListView skillList = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, ShowGroups = true, HideSelection = false, Width = 640, Height = 230, Margin = new Padding(0, 2, 0, 2), HeaderStyle = ColumnHeaderStyle.Nonclickable };
        /// <summary>
        /// Each row's Tag is its SkillSource object, so checking or removing a row reaches the
        /// source itself.
        /// </summary>
        readonly ListView srcList = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, Width = 640, Height = 84, Margin = new Padding(0, 2, 0, 2), HeaderStyle = ColumnHeaderStyle.Nonclickable };
        readonly TextBox srcBox = new TextBox { Width = 400, Margin = new Padding(0, 2, 6, 0) };
        readonly TextBox search = new TextBox { Width = 180, Margin = new Padding(0, 2, 10, 0) };
        /// <summary>
        /// FillSkills reads the index as 0 All, 1 Installed, 2 Not installed, 3 Updates.
        /// </summary>
        readonly ComboBox show = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 1, 10, 0) };
        List<SkillSource> sources = new List<SkillSource>();                  // the skill sources, in load order
        List<SkillInstaller.Item> items = new List<SkillInstaller.Item>();     // every skill: MeltaVik's followed by the sources'
        /// <summary>
        /// The ticked skills' keys, kept apart from the rows so that ticks survive search,
        /// filtering and rebuilding. It can hold keys no longer in items, for example after a
        /// source is switched off, which is why SkillState counts only keys still present.
        /// </summary>
        readonly HashSet<string> ticked = new HashSet<string>();
        /// <summary>
        /// SkillRoots goes by forUser alone: when it is not checked, the project box decides the
        /// place.
        /// </summary>
        readonly RadioButton forUser = new RadioButton { AutoSize = true, Margin = new Padding(0, 2, 0, 0), Checked = true };
        readonly RadioButton forProject = new RadioButton { Text = "For one project folder:", AutoSize = true, Margin = new Padding(0, 4, 4, 0) };
        readonly TextBox projectBox = new TextBox { Width = 380, Margin = new Padding(0, 2, 6, 0) };
        readonly Label skillState = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(4, 5, 0, 0) };
        /// <summary>
        /// Its size is set only by FitScreen; the form grows and shrinks around it.
        /// </summary>
        readonly TabControl tabs = new TabControl { Margin = new Padding(0, 6, 0, 6) };
        readonly List<TableLayoutPanel> pages = new List<TableLayoutPanel>();
        readonly TextBox tokenBox = new TextBox { ReadOnly = true, Width = 290, Font = new Font("Consolas", 9F), BackColor = SystemColors.Window, Margin = new Padding(0, 1, 6, 0) };
        /// <summary>
        /// Filled from host.McpProjectNotes in Fill; Copy beside it copies it whole.
        /// </summary>
        readonly TextBox notes = Box(5);
        TableLayoutPanel table;                                                // the root table: the tab control takes what the screen allows (FitScreen)
        TableLayoutPanel foot;                                                 // the line below the tabs: Help and Close
        bool quiet;                                                            // when true: no message box from install or remove (a run of the dialog from a program)

        // What the earlier steps of SourceStep chose, for the next ones.
        static HashSet<string> testPlaces;
        static HashSet<string> testTicks;
        static string testProject;

        McpDialog(MainForm host)
        {
            this.host = host;
            Text = "MeltaVik - Connect an AI agent";
            // A fixed dialog without maximize or minimize boxes; its size comes from AutoSize, not
            // from the user.
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // With Font scaling and the Segoe UI font set before the controls are added, the
            // layout scales with the system text size.
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            // GrowAndShrink makes the window follow its root table, so changing tabs.Size in
            // FitScreen resizes the whole dialog.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            // If the executable's icon can't be read, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch(Exception) { }

            TableLayoutPanel col;
            // The root column holds, in this order, the status line, the tabs and the foot;
            // FitScreen measures the first and last to size the middle one.
            table = col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };

            // The status line wraps at 680 pixels, wider than the 640-pixel page content, since it
            // sits above the tabs.
            status.MaximumSize = new Size(680, 0); status.Margin = new Padding(0, 0, 0, 0);
            col.Controls.Add(status);
            col.Controls.Add(tabs);

            // Server
            TableLayoutPanel server = Page("Server");
            server.Controls.Add(Para("An AI coding agent - Claude Code, Codex, GitHub Copilot in VS Code, Claude Desktop - can work on the models open here: " +
                "read them, look at the 3D view, run the simulation and propose changes, on the subscription you have for that agent (no API key). " +
                "It connects to MeltaVik on this PC as an MCP server.", 6));
            on.Text = "Run the MCP server (coding tools on this PC can connect)"; server.Controls.Add(on);
            FlowLayoutPanel portRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            portRow.Controls.Add(new Label { Text = "Port", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            portRow.Controls.Add(port);
            portRow.Controls.Add(new Label { Text = "on 127.0.0.1 only (this PC). Default " + 8765 + ".", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 4, 0, 0) });
            server.Controls.Add(portRow);
            FlowLayoutPanel tokenRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
            Button newToken = Btn("New token");
            tokenRow.Controls.Add(new Label { Text = "Token", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            tokenRow.Controls.Add(tokenBox);
            tokenRow.Controls.Add(newToken);
            server.Controls.Add(tokenRow);
            server.Controls.Add(new Label { Text = "A new token stops the old one at once: give each agent the new one (Add to its configuration replaces its old entry).", AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(0, 0, 0, 6) });
            server.Controls.Add(Para("What an agent changes follows Preferences › AI assistant (ask before each change / change by itself / look only), " +
                "and every change shows in the Assistant tab with Undo. MeltaVik must be running while an agent uses it.", 4));
            server.Controls.Add(Head("Connect an agent (once; then start a new session of that agent)"));
            FlowLayoutPanel agentRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            agentRow.Controls.Add(new Label { Text = "Agent", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            // One entry per AgentConfig id, shown by its title.
            foreach(string id in AgentConfig.Ids) agent.Items.Add(AgentConfig.Title(id));
            agentRow.Controls.Add(agent);
            server.Controls.Add(agentRow);
            // The connection text can run longer than six lines, so it scrolls vertically inside
            // its fixed height.
            config.Width = 640; config.ScrollBars = ScrollBars.Vertical; config.Margin = new Padding(0, 0, 0, 4);
            server.Controls.Add(config);
            FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            Button copy = Btn("Copy");
            Button addTo = Btn("Add to its configuration");
            Button log = Btn("Open log");
            btns.Controls.Add(copy);
            btns.Controls.Add(addTo);
            btns.Controls.Add(log);
            btns.Controls.Add(tokenHint);
            server.Controls.Add(btns);
            server.Controls.Add(agentState);

            // Skills - the base skill, the per-topic ones, and the ones a skill source adds
            TableLayoutPanel skills = Page("Skills");
            skills.Controls.Add(Para("Skills are SKILL.md files an agent reads when a task needs them. MeltaVik's own come with this version: " +
                "a base skill (the tools, frames and units, how a change is written, the way to work) and one per topic. A skill source adds others - a GitHub repository " +
                "or a folder with skills\\<name>\\SKILL.md (your team's). Tick the skills, choose where and for which agents, then Install / Update and start a new session " +
                "of the agent. MeltaVik's skills follow the program: a newer MeltaVik brings the ones you installed up to its version.", 4));
            skills.Controls.Add(Head("Skill sources"));
            srcList.Columns.Add("Source", 330); srcList.Columns.Add("Version", 110); srcList.Columns.Add("State", 176);
            skills.Controls.Add(srcList);
            FlowLayoutPanel srcRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            Button srcAdd = Btn("Add"), srcRemove = Btn("Remove"), srcCheck = Btn("Check now");
            srcRow.Controls.Add(new Label { Text = "URL or folder", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            srcRow.Controls.Add(srcBox);
            srcRow.Controls.Add(srcAdd);
            srcRow.Controls.Add(srcRemove);
            srcRow.Controls.Add(srcCheck);
            skills.Controls.Add(srcRow);
            // The tooltip shows SkillSources.CacheRoot, where fetched repositories are kept.
            new ToolTip().SetToolTip(srcBox, "github.com/owner/repo, https://... (fetched with git into " + SkillSources.CacheRoot + "), or a folder on this PC or a share");
            skills.Controls.Add(Head("Skills"));
            FlowLayoutPanel filterRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
            Button tickAll = Btn("Tick all"), untickAll = Btn("Untick all");
            filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            filterRow.Controls.Add(search);
            filterRow.Controls.Add(new Label { Text = "Show", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
            filterRow.Controls.Add(show);
            filterRow.Controls.Add(tickAll);
            filterRow.Controls.Add(untickAll);
            skills.Controls.Add(filterRow);
            show.Items.AddRange(new object[] { "All", "Installed", "Not installed", "Updates" });
            show.SelectedIndex = 0;
            skillList.Columns.Add("Skill", 210); skillList.Columns.Add("Source", 150); skillList.Columns.Add("Version", 96); skillList.Columns.Add("Installed", 160);
            skills.Controls.Add(skillList);
            skills.Controls.Add(new Label { Text = "Tick the skills the agents should have, then Install / Update. Double-click a skill to read it.", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 0, 0, 4) });
            forUser.Text = "Install for me, in every folder: your user folder (%USERPROFILE%)";
            // A null project gives each agent's folder under the user profile, the same call
            // SkillRoots makes when forUser is checked.
            new ToolTip().SetToolTip(forUser, SkillInstaller.Root("claude", null) + "\n" + SkillInstaller.Root("agents", null) + "\n" + SkillInstaller.Root("copilot", null));
            notes.ScrollBars = ScrollBars.Vertical;
            // Both choices sit in one row, so checking one radio button unchecks the other.
            FlowLayoutPanel projectRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
            Button browse = Btn("Browse…");
            projectRow.Controls.Add(forUser);
            projectRow.Controls.Add(forProject);
            projectRow.Controls.Add(projectBox);
            projectRow.Controls.Add(browse);
            skills.Controls.Add(projectRow);
            FlowLayoutPanel agentsRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            agentsRow.Controls.Add(new Label { Text = "Agents", AutoSize = true, Margin = new Padding(0, 3, 8, 0) });
            agentsRow.Controls.Add(skillClaude); agentsRow.Controls.Add(skillAgents); agentsRow.Controls.Add(skillCopilot);
            skills.Controls.Add(agentsRow);
            // These run before the CheckedChanged handlers are attached, so they don't call
            // SkillState yet. If resolving or testing the path throws, the box stays unticked.
            try { skillAgents.Checked = File.Exists(Path.Combine(SkillInstaller.Root("agents", null), "meltavik", "SKILL.md")); } catch(Exception) { }
            try { skillCopilot.Checked = File.Exists(Path.Combine(SkillInstaller.Root("copilot", null), "meltavik", "SKILL.md")); } catch(Exception) { }
            FlowLayoutPanel skillRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
            Button install = Btn("Install / Update"), remove = Btn("Remove"), match = Btn("Match this model"), openFolder = Btn("Open folder");
            skillRow.Controls.Add(install);
            skillRow.Controls.Add(remove);
            skillRow.Controls.Add(match);
            skillRow.Controls.Add(openFolder);
            skills.Controls.Add(skillRow);
            new ToolTip().SetToolTip(remove, "Takes the ticked skills out of the folders above - only the ones MeltaVik installed");
            new ToolTip().SetToolTip(match, "Ticks the MeltaVik skills the model in front needs (by its components, PLC link, GLB, video, web pages)");
            skillState.MaximumSize = new Size(640, 0);
            skillState.Margin = new Padding(0, 2, 0, 10);
            skills.Controls.Add(skillState);
            skills.Controls.Add(Para("Notes for the CLAUDE.md (Claude Code) or AGENTS.md (Codex, GitHub Copilot) of the folder you start the agent in - " +
                "it reads that file in every session there. Copy them and fill in your own:", 2));
            FlowLayoutPanel notesRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            Button copyNotes = Btn("Copy");
            notesRow.Controls.Add(notes);
            notesRow.Controls.Add(copyNotes);
            skills.Controls.Add(notesRow);

            // checking a source's box sets its On flag; ignored while a list fills
            srcList.ItemChecked += (s, e) => {
                if(filling) return;
                // Rows without a SkillSource tag are ignored.
                SkillSource fs = e.Item.Tag as SkillSource;
                if(fs == null) return;
                // Saving first keeps the host's stored list in step. Items then adds or drops this
                // source's skills, and FillSkills redraws the list with the ticks kept.
                fs.On = e.Item.Checked;
                SaveSources(); Items(); FillSkills();
            };

            LinkLabel helpLink = new LinkLabel { Text = "Help: AI agents (Claude Code, Codex, GitHub Copilot, Claude Desktop)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            // Esc and Close both end in the Click handler below, which is what closes this
            // non-modal window.
            Button close = Btn("Close"); close.DialogResult = DialogResult.Cancel;
            foot = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = new Padding(0) };
            TableLayoutPanel row = foot;                                       // Help and Close: never cut (FitScreen)
            // The first column takes the spare width, which pushes Close to the right edge.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.Controls.Add(helpLink, 0, 0); row.Controls.Add(close, 1, 0);
            col.Controls.Add(row);
            Controls.Add(col);

            // The log is opened in Notepad; if that fails, a warning shows the reason and the
            // log's path.
            log.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + MainForm.LogFile + "\"") { UseShellExecute = true }); } catch(Exception x) { MessageBox.Show(this, "The log could not be opened: " + x.Message + "\n" + MainForm.LogFile, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            CancelButton = close;

            // The setting guard keeps Fill's own assignments to on.Checked and port.Value from
            // calling the host setters again. After a real change, Fill reads back what the host
            // made of it.
            on.CheckedChanged += (s, e) => { if(!setting) { host.McpSetEnabled(on.Checked); Fill(); } };
            port.ValueChanged += (s, e) => { if(!setting) { host.McpSetPort((int)port.Value); Fill(); } };
            // A selection is copied as it is; otherwise copyText, with every "\n" turned into
            // "\r\n" for Windows line ends.
            copy.Click += (s, e) => Copy(config.SelectionLength > 0 ? config.SelectedText : copyText.Replace("\n", "\r\n"));
            addTo.Click += (s, e) => AddToAgent();
            // An unknown or empty stored id falls back to the first agent.
            int ai = Array.IndexOf(AgentConfig.Ids, host.McpAgent);
            // Set before the SelectedIndexChanged handler is attached, so starting the dialog
            // doesn't write McpAgent back.
            agent.SelectedIndex = ai >= 0 ? ai : 0;
            agent.SelectedIndexChanged += (s, e) => { if(!setting) { host.McpAgent = Agent; Fill(); } };
            Activated += (s, e) => AgentState();                               // back in front: a change made to the file outside the dialog shows
            newToken.Click += (s, e) => {
                // Only OK goes on; the host makes the token and Fill shows it together with the
                // new connection text.
                if(MessageBox.Show(this, "Make a new token? The old one stops working at once: each agent you connected must get the new one (Add to its configuration).", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                host.McpNewToken(); Fill();
            };
            helpLink.LinkClicked += (s, e) => host.McpHelp();
            close.Click += (s, e) => Close();
            tick.Tick += (s, e) => Status();
            // The timer stops before the controls go away, so Status never runs on a closed
            // dialog. current is cleared only while it still points here, so a newer dialog's
            // reference is left alone.
            FormClosed += (s, e) => { tick.Stop(); tick.Dispose(); if(current == this) current = null; };

            // skills
            projectBox.Text = host.McpSkillProject;
            // Any change of place or agent recounts and redraws the skills, because the Installed
            // column depends on the chosen folders.
            forUser.CheckedChanged += (s, e) => SkillState();
            forProject.CheckedChanged += (s, e) => SkillState();
            skillClaude.CheckedChanged += (s, e) => SkillState();
            skillAgents.CheckedChanged += (s, e) => SkillState();
            skillCopilot.CheckedChanged += (s, e) => SkillState();
            // Only typing into the box (while it has focus) switches to the project place; text
            // set from code does not. The project box's text is set above before this handler is
            // attached.
            projectBox.TextChanged += (s, e) => { if(projectBox.Focused && !forProject.Checked) forProject.Checked = true; SkillState(); };
            // The order matters: Items needs the loaded sources, TickInstalled needs items and the
            // agent boxes, and the list itself is first drawn later, when Fill calls SkillState.
            sources = SkillSources.Load(host.McpSkillSources);
            Items();
            TickInstalled();
            FillSources();
            // The filling guard keeps FillSkills' rebuild, which sets Checked on fresh rows, from
            // writing back into ticked.
            skillList.ItemChecked += (s, e) => { if(filling) return; string key = (string)e.Item.Tag; if(e.Item.Checked) ticked.Add(key); else ticked.Remove(key); };
            skillList.DoubleClick += (s, e) => {
                if(skillList.SelectedItems.Count == 0) return;
                // The row's key finds the skill in items; a key that is no longer there does
                // nothing.
                SkillInstaller.Item it = items.FirstOrDefault(x => x.Key == (string)skillList.SelectedItems[0].Tag);
                if(it == null) return;
                // it.Src is the skill's source folder, so the text shown is the SKILL.md that
                // would be installed, not the copy already in place. A read failure is shown in
                // the window as the path and the message.
                string md = Path.Combine(it.Src, "SKILL.md"), txt;
                try { txt = File.ReadAllText(md); } catch(Exception x) { txt = "(" + md + ": " + x.Message + ")"; }
                ShowText(this, it.Name + " (" + it.Source + ")", txt);
            };
            search.TextChanged += (s, e) => FillSkills();
            show.SelectedIndexChanged += (s, e) => FillSkills();
            // Both buttons touch only the rows shown, so search and Show limit what gets ticked or
            // unticked.
            tickAll.Click += (s, e) => { foreach(ListViewItem li in skillList.Items) ticked.Add((string)li.Tag); FillSkills(); };
            untickAll.Click += (s, e) => { foreach(ListViewItem li in skillList.Items) ticked.Remove((string)li.Tag); FillSkills(); };
            remove.Click += (s, e) => RemoveSkills();
            // An async handler: the dialog may close while the host works, which MatchModel
            // checks.
            match.Click += async (s, e) => await MatchModel();
            openFolder.Click += (s, e) => {
                // null or no agents leaves the reason in the state line.
                var roots = SkillRoots(); if(roots == null || roots.Count == 0) { SkillState(); return; }
                // Only the first chosen place is opened. If that folder isn't made yet, the loop
                // climbs to its nearest existing ancestor and stops at the drive root, where
                // GetDirectoryName returns null.
                string path = roots[0].Value;
                while(!Directory.Exists(path) && Path.GetDirectoryName(path) != null) path = Path.GetDirectoryName(path);
                try { Process.Start("explorer.exe", "\"" + path + "\""); } catch(Exception) { }
            };
            // a source: fetched on demand - from Add and from Check now - its skills in the list beside MeltaVik's
            srcAdd.Click += async (s, e) => {
                // AddSource reports a problem in the state line and leaves the box untouched so
                // the text can be corrected.
                string bad = AddSource(srcBox.Text);
                if(bad.Length > 0) { skillState.Text = bad; FitScreen(); return; }
                srcBox.Text = "";
                // On success AddSource appended the source, so the last one is the new one. A
                // folder was already scanned inside AddSource; a repository is fetched here.
                SkillSource fresh = sources[sources.Count - 1];
                // Check now is disabled while fetching so a second fetch can't start beside this
                // one.
                if(fresh.IsRepo) { srcCheck.Enabled = false; await CheckSources(new[] { fresh }); srcCheck.Enabled = true; }
            };
            srcRemove.Click += (s, e) => {
                // Only rows with a SkillSource tag are removed. Skills already installed from them
                // stay in their folders.
                List<SkillSource> gone = srcList.SelectedItems.Cast<ListViewItem>().Select(x => x.Tag as SkillSource).Where(x => x != null).ToList();
                if(gone.Count == 0) { skillState.Text = "Select a source in the list to remove it (its installed skills stay; Remove below takes them out)."; return; }
                foreach(SkillSource x in gone)
                {
                    sources.Remove(x);
                    // A repository's fetched folder is deleted with it; if that fails, the folder
                    // is left and the removal goes on.
                    if(x.IsRepo) { try { if(Directory.Exists(x.Dir)) SkillSources.DeleteTree(x.Dir); } catch(Exception) { } }
                }
                SaveSources(); FillSources(); Items(); FillSkills();
                skillState.Text = "Removed " + string.Join(", ", gone.Select(x => x.Label)) + " from the sources.";
            };
            // Only sources switched on are fetched.
            srcCheck.Click += async (s, e) => { srcCheck.Enabled = false; await CheckSources(sources.Where(x => x.On).ToList()); srcCheck.Enabled = true; };
            browse.Click += (s, e) => {
                using(FolderBrowserDialog f = new FolderBrowserDialog { Description = "The folder you start the agent in (your project folder): the skill goes into its .claude\\skills or .agents\\skills", ShowNewFolderButton = false })
                {
                    // The browser starts at the current project folder when that exists.
                    if(Directory.Exists(projectBox.Text)) f.SelectedPath = projectBox.Text;
                    if(f.ShowDialog(this) == DialogResult.OK) { projectBox.Text = f.SelectedPath; forProject.Checked = true; }
                }
            };
            install.Click += (s, e) => InstallSkill();
            copyNotes.Click += (s, e) => Copy(notes.Text);

            // Fill reads the host's state and, through SkillState, draws the skills list.
            // FitScreen then sizes the tabs, and the timer starts last.
            Fill();
            FitScreen();
            tick.Start();
        }

        // The tabs get what the screen's working area leaves beside the status line and the Help / Close line; a page
        // that needs more scrolls. MELTAVIK_DIALOG_ROOM sets that room instead.
        void FitScreen()
        {
            // Nothing to size until the root table, the foot and at least one page exist.
            if(table == null || pages.Count == 0 || foot == null) return;
            // Once shown, the screen under the dialog's top centre is used; before that, the
            // screen under the cursor.
            Rectangle area = Screen.FromPoint(Visible ? new Point(Left + Width / 2, Top + 20) : Cursor.Position).WorkingArea;
            // A MELTAVIK_DIALOG_ROOM value is used only when it parses and is above 200;
            // otherwise the room is the working area less 48 pixels.
            int room = area.Height - 48, set;
            if(int.TryParse(Environment.GetEnvironmentVariable("MELTAVIK_DIALOG_ROOM"), out set) && set > 200) room = set;
            int wide = 0, high = 0;
            // The widest and tallest of all the pages, so the tab control keeps one size whichever
            // tab is in front.
            foreach(TableLayoutPanel p in pages)
            {
                Size want = p.GetPreferredSize(Size.Empty);
                wide = Math.Max(wide, want.Width);
                high = Math.Max(high, want.Height);
            }
            TabPage page = tabs.TabPages[0];
            // Room is left for a vertical scroll bar, so a page that scrolls doesn't also need a
            // horizontal one.
            int padW = page.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 12;
            int padH = page.Padding.Vertical + tabs.ItemSize.Height + 14;
            // Everything in the root column besides the tabs: the status line at its 680-pixel
            // wrap width, the foot, and their margins.
            int rest = status.GetPreferredSize(new Size(680, 0)).Height + status.Margin.Vertical + foot.GetPreferredSize(Size.Empty).Height + foot.Margin.Vertical + tabs.Margin.Vertical;
            int most = room - SystemInformation.CaptionHeight - Padding.Vertical - rest;
            // Example: a room of 992, a caption of 23, padding of 28 and rest of 80 give most =
            // 861. A page needing 1000 with padding gets 861 and scrolls; one needing 600 gets
            // 600. Height never drops below 180, even on a very small room.
            Size size = new Size(wide + padW, Math.Max(180, Math.Min(high + padH, most)));
            // Only a real change is assigned, so a repeat call doesn't set off another layout
            // pass.
            if(tabs.Size != size) tabs.Size = size;
            // If the grown window runs past the working area's bottom, it moves up, but never
            // above the area's top.
            if(Visible && Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        }

        // The skill folders chosen: one per ticked agent, in the user folder or the project; null when the project isn't a full path.
        List<KeyValuePair<string, string>> SkillRoots()
        {
            // A null project stands for the user folder when passed to SkillInstaller.Root.
            string project = null;
            if(!forUser.Checked)
            {
                // Surrounding spaces and quotes are trimmed, so a pasted "C:\work\app" with its
                // quotes still counts. Empty or relative text gives null.
                project = projectBox.Text.Trim().Trim('"');
                if(project.Length == 0 || !Path.IsPathRooted(project)) return null;
            }
            // An empty list means no agent is ticked; callers treat that apart from null, the
            // missing project.
            List<KeyValuePair<string, string>> roots = new List<KeyValuePair<string, string>>();
            if(skillClaude.Checked) roots.Add(new KeyValuePair<string, string>("claude", SkillInstaller.Root("claude", project)));
            if(skillAgents.Checked) roots.Add(new KeyValuePair<string, string>("agents", SkillInstaller.Root("agents", project)));
            if(skillCopilot.Checked) roots.Add(new KeyValuePair<string, string>("copilot", SkillInstaller.Root("copilot", project)));
            return roots;
        }

        // MeltaVik's skills, then those of the sources that are on; a name already there is not added again.
        void Items()
        {
            // BuiltIns comes first, so a source skill named like a built-in one (compared ignoring
            // case) is dropped; between sources, the earlier one in load order wins.
            items = SkillInstaller.BuiltIns();
            HashSet<string> names = new HashSet<string>(items.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            // Sources that are off contribute nothing; their ticks stay in ticked.
            foreach(SkillSource src in sources.Where(x => x.On))
                foreach(SkillInstaller.Item it in src.Skills)
                    if(names.Add(it.Name)) items.Add(it);
        }

        // The Installed column of one skill: one word when every folder says the same, else one per folder.
        static string InstalledText(SkillInstaller.Item it, List<KeyValuePair<string, string>> roots, out bool any, out bool older)
        {
            // any is true when the skill is there in any form in at least one place; older is true
            // when at least one place holds an older version.
            any = older = false;
            List<string> parts = new List<string>();
            foreach(KeyValuePair<string, string> root in roots)
            {
                // A skill's folder is the place's root joined with the skill's name, so the same
                // name from two sources shares one folder.
                string dir = Path.Combine(root.Value, it.Name), text;
                // OfFrom compares the installed copy with the skill's source folder; the branches
                // below turn its answer into the column text.
                SkillInstaller.State state = SkillInstaller.OfFrom(dir, it.Src);
                if(state == SkillInstaller.State.Current) text = "installed";
                else if(state == SkillInstaller.State.Older)
                {
                    string version = SkillInstaller.InstalledVersion(dir);
                    text = "older" + (version.Length > 0 ? " (" + version + ")" : "");
                    older = true;
                }
                else if(state == SkillInstaller.State.Changed) text = "changed by you";
                else text = "-";
                // A SKILL.md changed by the user counts as installed, so the Installed filter
                // shows it and TickInstalled ticks it.
                if(state == SkillInstaller.State.Current || state == SkillInstaller.State.Older || state == SkillInstaller.State.Changed) any = true;
                // Each part is prefixed with the first word of the place's title.
                parts.Add(SkillInstaller.PlaceTitle(root.Key).Split(' ')[0] + ": " + text);
            }
            // With no places, the column is empty and any and older stay false.
            if(parts.Count == 0) return "";
            // The text after ": " is compared across places: "installed" in every place gives just
            // "installed", while "installed" in one and "-" in another gives both parts. "older
            // (1.2)" and "older (1.3)" count as different, so they are listed per place too.
            List<string> kinds = parts.Select(x => x.Substring(x.IndexOf(": ") + 2)).Distinct().ToList();
            return kinds.Count == 1 ? kinds[0] : string.Join(", ", parts);
        }

        /// <summary>
        /// Rebuilds the skill rows from items, the search text and the Show filter; a row's check
        /// comes from ticked, not from the previous rows.
        /// </summary>
        void FillSkills()
        {
            // With no valid place every row still shows, with an empty Installed column, so the
            // Installed and Updates filters then show nothing.
            List<KeyValuePair<string, string>> roots = SkillRoots() ?? new List<KeyValuePair<string, string>>();
            string find = search.Text.Trim();
            int view = show.SelectedIndex;
            // While this is set, ItemChecked leaves ticked alone.
            filling = true;
            skillList.BeginUpdate();
            skillList.Items.Clear();
            skillList.Groups.Clear();
            Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
            // The fixed sections are added first, in SectionTitles order; a skill whose group is
            // not among them gets a new group appended after them.
            foreach(string title in SkillInstaller.SectionTitles) skillList.Groups.Add(groups[title] = new ListViewGroup(title));
            foreach(SkillInstaller.Item it in items)
            {
                // The search matches part of the name or of the source, ignoring case; an empty
                // search keeps every skill.
                if(find.Length > 0 && it.Name.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0 && it.Source.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool any, older;
                string installed = InstalledText(it, roots, out any, out older);
                if(view == 1 && !any) continue;                                // Installed
                if(view == 2 && any) continue;                                 // Not installed
                if(view == 3 && !older) continue;                              // Updates
                ListViewGroup group;
                if(!groups.TryGetValue(it.Group, out group)) skillList.Groups.Add(group = groups[it.Group] = new ListViewGroup(it.Group));
                // Built-in skills show "MeltaVik" as their source, others their source's label.
                skillList.Items.Add(new ListViewItem(new[] { it.Name, it.BuiltIn ? "MeltaVik" : it.Source, it.Version, installed }, group) { Tag = it.Key, Checked = ticked.Contains(it.Key) });
            }
            skillList.EndUpdate();
            filling = false;
        }

        // Ticks what is installed in the chosen folders; when nothing is, MeltaVik's own skills.
        void TickInstalled()
        {
            // Rebuilt from nothing: every skill present in any chosen place is ticked, whatever
            // ticks there were before.
            ticked.Clear();
            List<KeyValuePair<string, string>> roots = SkillRoots() ?? new List<KeyValuePair<string, string>>();
            foreach(SkillInstaller.Item it in items)
            {
                bool any, older;
                InstalledText(it, roots, out any, out older);
                if(any) ticked.Add(it.Key);
            }
            // Nothing installed, or no valid place, falls back to ticking only the built-in
            // skills.
            if(ticked.Count == 0)
                foreach(SkillInstaller.Item it in items.Where(x => x.BuiltIn)) ticked.Add(it.Key);
        }

        /// <summary>
        /// Rebuilds the source rows from sources, under the filling guard so that setting Checked
        /// doesn't change On.
        /// </summary>
        void FillSources()
        {
            filling = true;
            srcList.BeginUpdate();
            srcList.Items.Clear();
            // Each row shows the source's label, version and state as last set by Scan or Fetch.
            foreach(SkillSource src in sources) srcList.Items.Add(new ListViewItem(new[] { src.Label, src.Version, src.State }) { Tag = src, Checked = src.On });
            srcList.EndUpdate();
            filling = false;
        }

        /// <summary>
        /// Stores the sources in the host in the form SkillSources.Save returns; every change to
        /// sources or to their On flags goes through here.
        /// </summary>
        void SaveSources()
        {
            host.McpSkillSources = SkillSources.Save(sources);
        }

        // Adds a repository or a folder as a source; "" when it was added, else what was wrong.
        string AddSource(string spec)
        {
            // Trims spaces, then quotes.
            spec = (spec ?? "").Trim().Trim('"');
            if(spec.Length == 0) return "Write a GitHub address (github.com/owner/repo) or a folder into the box first.";
            // A repository address needs no existing folder; anything else must be a rooted folder
            // that exists.
            bool repo = SkillSources.IsRepo(spec);
            if(!repo)
            {
                bool rooted = false;
                // IsPathRooted can throw on characters not allowed in a path; such text counts as
                // not rooted and gets the no-folder message.
                try { rooted = Path.IsPathRooted(spec); } catch(Exception) { }
                if(!rooted || !Directory.Exists(spec)) return "There is no folder " + spec + " - write a folder on this PC or a share, or a repository's address (https://..., github.com/owner/repo).";
                // The full path without a trailing backslash, so the same folder written either
                // way gives the same Spec.
                spec = Path.GetFullPath(spec).TrimEnd('\\');
            }
            SkillSource src = new SkillSource { Spec = spec };
            // Duplicates are found by label, ignoring case.
            if(sources.Any(x => string.Equals(x.Label, src.Label, StringComparison.OrdinalIgnoreCase))) return src.Label + " is a source already.";
            // Scan runs right away; a repository's skills arrive only after the caller fetches it.
            SkillSources.Scan(src);
            sources.Add(src);
            SaveSources();
            FillSources();
            Items();
            FillSkills();
            skillState.Text = "Added " + src.Label + (repo ? " - fetching it…" : ": " + src.State + ".");
            host.McpLog("skill source added: " + src.Label);
            FitScreen();
            return "";
        }

        /// <summary>
        /// Fetches each given source, then saves and redraws both lists with one state line per
        /// source.
        /// </summary>
        async Task CheckSources(IList<SkillSource> list)
        {
            if(list.Count == 0) { skillState.Text = "No skill source to check (add one above)."; return; }
            // Every source is marked "checking…" and the list is redrawn before the first fetch,
            // so all of them show as pending.
            foreach(SkillSource src in list) src.State = "checking…";
            FillSources();
            // The fetches run one after another; awaiting on the UI thread keeps the dialog
            // responsive in between.
            foreach(SkillSource src in list) await SkillSources.Fetch(src);
            // The dialog may have closed during the fetches; then nothing else is touched.
            if(IsDisposed) return;
            SaveSources();
            FillSources();
            Items();
            FillSkills();
            // One line per source, for example "source A: <state>", and the log gets the same
            // lines joined with "; ".
            skillState.Text = string.Join("\n", list.Select(x => x.Label + ": " + x.State));
            host.McpLog("skill sources checked: " + skillState.Text.Replace("\n", "; "));
            FitScreen();
        }

        /// <summary>
        /// Redraws the list and puts the counts for the chosen places into the state line, or says
        /// what is missing.
        /// </summary>
        void SkillState()
        {
            // The redraw is skipped while items is still empty.
            if(items.Count > 0) FillSkills();
            List<KeyValuePair<string, string>> roots = SkillRoots();
            if(roots == null) { skillState.Text = "Choose the project folder (Browse…)."; return; }
            if(roots.Count == 0) { skillState.Text = "Tick the agents the skills are for."; return; }
            int installed = 0, older = 0;
            foreach(SkillInstaller.Item it in items)
            {
                bool any, old;
                InstalledText(it, roots, out any, out old);
                if(any) installed++;
                if(old) older++;
            }
            // Example: 12 skills, 3 of them present, 1 older and 5 ticked give "3 of 12 skills
            // installed there, 1 older (Install / Update brings them up to date). 5 ticked." Only
            // ticked keys still in items are counted.
            skillState.Text = installed + " of " + items.Count + " skills installed there" +
                (older > 0 ? ", " + older + " older (Install / Update brings them up to date)" : "") + ". " +
                ticked.Count(k => items.Any(x => x.Key == k)) + " ticked.";
            FitScreen();
        }

        /// <summary>
        /// The ticked skills in items order; keys of skills no longer listed are skipped.
        /// </summary>
        List<SkillInstaller.Item> Ticked()
        {
            return items.Where(x => ticked.Contains(x.Key)).ToList();
        }

        /// <summary>
        /// Installs every ticked skill into every chosen place, asking once about copies the user
        /// changed, then reports counts per place.
        /// </summary>
        void InstallSkill()
        {
            List<KeyValuePair<string, string>> roots = SkillRoots();
            if(roots == null || roots.Count == 0) { SkillState(); return; }
            List<SkillInstaller.Item> chosen = Ticked();
            if(chosen.Count == 0) { skillState.Text = "Tick the skills to install first (Tick all, or Match this model)."; return; }
            // The project is stored in the host only when installing into a project.
            if(forProject.Checked) host.McpSkillProject = projectBox.Text.Trim().Trim('"');
            bool replace = false;
            List<string> changed = new List<string>();
            // A first pass gathers every changed SKILL.md across all places, so there is one
            // question for all of them rather than one per skill.
            foreach(KeyValuePair<string, string> root in roots)
                foreach(SkillInstaller.Item it in chosen)
                    if(SkillInstaller.OfFrom(Path.Combine(root.Value, it.Name), it.Src) == SkillInstaller.State.Changed) changed.Add(Path.Combine(root.Value, it.Name));
            // The default answer is No; with quiet there is no question and replace stays false,
            // so changed copies are kept.
            if(changed.Count > 0 && !quiet)
            {
                // Only the first six paths are listed: nine changed copies show six paths and
                // "(and 3 more)".
                string which = string.Join("\n", changed.Take(6)) + (changed.Count > 6 ? "\n(and " + (changed.Count - 6) + " more)" : "");
                replace = MessageBox.Show(this, "The SKILL.md in\n" + which + "\ndiffers from the one MeltaVik wrote - you or another program changed it, or another skill of that name is there.\n\nReplace it? Your version is kept as SKILL.md.bak.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            List<string> lines = new List<string>(), errors = new List<string>();
            foreach(KeyValuePair<string, string> root in roots)
            {
                int added = 0, updated = 0, current = 0, kept = 0;
                foreach(SkillInstaller.Item it in chosen)
                {
                    string dir = Path.Combine(root.Value, it.Name), error;
                    // The state is read before installing, so the counts below can tell new,
                    // updated and already current apart.
                    SkillInstaller.State before = SkillInstaller.OfFrom(dir, it.Src);
                    // Built-in skills are stamped with the program's SkillInstaller.Version and
                    // "MeltaVik"; source skills with their own version and source label.
                    SkillInstaller.InstallFrom(dir, it.Src, replace, it.BuiltIn ? SkillInstaller.Version : it.Version, it.BuiltIn ? "MeltaVik" : it.Source, out error);
                    // An error on a skill that was Changed is counted as kept, since it means the
                    // copy was not replaced; other errors are gathered, and only the first is
                    // shown with a count of the rest.
                    if(error.Length > 0)
                    {
                        if(before != SkillInstaller.State.Changed) errors.Add(error);
                        else kept++;
                    }
                    else if(before == SkillInstaller.State.Current) current++;
                    else if(before == SkillInstaller.State.None) added++;
                    else updated++;
                }
                List<string> parts = new List<string>();
                if(added > 0) parts.Add(added + " new");
                if(updated > 0) parts.Add(updated + " updated");
                if(current > 0) parts.Add(current + " up to date already");
                if(kept > 0) parts.Add(kept + " changed by you, kept");
                // MarkKnown runs for every place whether or not its installs succeeded.
                SkillInstaller.MarkKnown(root.Value);
                lines.Add(root.Value + ": " + string.Join(", ", parts) + ".");
            }
            // The report is one line per place, then the first error if there was one, then the
            // reminder to start a new session.
            string said = string.Join("\n", lines) +
                (errors.Count > 0 ? "\n" + errors[0] + (errors.Count > 1 ? " (and " + (errors.Count - 1) + " more)" : "") : "") +
                "\nStart a new session of the agent to use them.";
            host.McpLog("skills: " + said.Replace("\n", " "));
            FillSkills();
            skillState.Text = said;
            FitScreen();
        }

        /// <summary>
        /// Removes the ticked skills from the chosen places after one question, then reports how
        /// many folders went and why others stayed.
        /// </summary>
        void RemoveSkills()
        {
            List<KeyValuePair<string, string>> roots = SkillRoots();
            if(roots == null || roots.Count == 0) { SkillState(); return; }
            // Only ticked skills whose SKILL.md exists in at least one chosen place are kept; the
            // rest need no removal.
            List<SkillInstaller.Item> there = Ticked().Where(it => roots.Any(r => File.Exists(Path.Combine(r.Value, it.Name, "SKILL.md")))).ToList();
            if(there.Count == 0) { skillState.Text = "None of the ticked skills is installed there."; return; }
            if(!quiet)
            {
                // The question names up to eight skills and lists every place.
                string ask = "Take " + there.Count + " skill" + (there.Count == 1 ? "" : "s") + " (" + string.Join(", ", there.Take(8).Select(x => x.Name)) + (there.Count > 8 ? ", …" : "") +
                    ") out of\n" + string.Join("\n", roots.Select(r => r.Value)) + "?\n\nOnly skills MeltaVik installed are removed; a SKILL.md changed since stays.";
                // The default answer is No; with quiet the question is skipped.
                if(MessageBox.Show(this, ask, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            int removed = 0;
            List<string> left = new List<string>();
            foreach(KeyValuePair<string, string> root in roots)
                foreach(SkillInstaller.Item it in there)
                {
                    string why;
                    // A non-empty return counts as a removed folder, and a non-empty why as one
                    // left behind; the report shows the first reason and a count of the rest.
                    if(SkillInstaller.Remove(Path.Combine(root.Value, it.Name), false, out why).Length > 0) removed++;
                    if(why.Length > 0) left.Add(why);
                }
            string said = "Removed " + removed + " skill folder" + (removed == 1 ? "" : "s") + "." +
                (left.Count > 0 ? " Left: " + left[0] + (left.Count > 1 ? " (and " + (left.Count - 1) + " more)" : "") : "");
            host.McpLog("skills: " + said);
            FillSkills();
            skillState.Text = said;
            FitScreen();
        }

        // Ticks the MeltaVik skills the model in front needs and unticks its other ones; the sources' ticks stay.
        async Task MatchModel()
        {
            // The host returns the names of the built-in skills the model in front needs, or null
            // when no model is open.
            List<string> need = await host.McpModelSkills();
            if(IsDisposed) return;
            if(need == null) { skillState.Text = "Open a model first (its tab in front): Match this model reads what it holds."; return; }
            // Only built-in skills are changed; ticks on source skills stay as they were.
            foreach(SkillInstaller.Item it in items.Where(x => x.BuiltIn))
            {
                if(need.Contains(it.Name)) ticked.Add(it.Key);
                else ticked.Remove(it.Key);
            }
            FillSkills();
            skillState.Text = "Ticked the " + need.Count + " MeltaVik skills this model needs: " + string.Join(", ", need) + ". Install / Update puts them in place; Remove takes the others out.";
            FitScreen();
        }

        // One step on the skills page from a program, in a dialog off screen that asks nothing; the places, the project and
        // the ticks carry over to the next step. Returns what the page shows, as JSON.
        internal static async Task<string> SourceStep(MainForm owner, string cmd)
        {
            // The first word is the verb and the rest, trimmed, is its argument: "tick a, b" gives
            // verb "tick" and argument "a, b", whose names are trimmed one by one.
            string verb = cmd.Split(' ')[0];
            string arg = cmd.Length > verb.Length ? cmd.Substring(verb.Length).Trim() : "";
            // Each step builds a fresh dialog, so the sources are read again from the host and
            // TickInstalled runs again before the saved ticks replace its result.
            McpDialog d = new McpDialog(owner) { StartPosition = FormStartPosition.Manual, Location = new Point(-3000, -3000), ShowInTaskbar = false };
            // quiet stops InstallSkill and RemoveSkills from asking, so they keep changed copies
            // and remove without confirming.
            d.quiet = true;
            string why = "";
            try
            {
                d.Show();
                Application.DoEvents();
                // The skills page, so a picture shows it and the list is laid out.
                d.tabs.SelectedIndex = 1;
                // The saved places are applied here. The "places" and "project" verbs only set the
                // statics, so they take effect from the next step on.
                if(testPlaces != null)
                {
                    d.skillClaude.Checked = testPlaces.Contains("claude");
                    d.skillAgents.Checked = testPlaces.Contains("agents");
                    d.skillCopilot.Checked = testPlaces.Contains("copilot");
                }
                // A saved project means the project place; otherwise the user folder.
                if(testProject != null) { d.projectBox.Text = testProject; d.forProject.Checked = true; }
                else d.forUser.Checked = true;
                // The saved ticks from the last step replace TickInstalled's choice.
                if(testTicks != null)
                {
                    d.ticked.Clear();
                    foreach(string key in testTicks) d.ticked.Add(key);
                }
                d.FillSkills();
                if(verb == "add")
                {
                    why = d.AddSource(arg);
                    // As with the Add button, a repository source is fetched at once.
                    if(why.Length == 0 && d.sources[d.sources.Count - 1].IsRepo) await d.CheckSources(new[] { d.sources[d.sources.Count - 1] });
                }
                else if(verb == "check") await d.CheckSources(d.sources.Where(x => x.On).ToList());
                else if(verb == "tick")
                {
                    // "all" ticks every listed skill, "none" clears them all, and any other text
                    // is a comma-separated list of names compared exactly, with case.
                    d.ticked.Clear();
                    if(arg == "all")
                    {
                        foreach(SkillInstaller.Item it in d.items) d.ticked.Add(it.Key);
                    }
                    else if(arg != "none")
                    {
                        // A name that matches no skill is passed over without a message.
                        foreach(string name in arg.Split(','))
                            foreach(SkillInstaller.Item it in d.items.Where(x => x.Name == name.Trim())) d.ticked.Add(it.Key);
                    }
                    d.FillSkills();
                }
                else if(verb == "match") await d.MatchModel();
                else if(verb == "install") d.InstallSkill();
                else if(verb == "remove") d.RemoveSkills();
                else if(verb == "unsource")
                {
                    // The source is removed by its exact label.
                    d.sources.RemoveAll(x => x.Label == arg);
                    d.SaveSources();
                    d.Items();
                    d.FillSkills();
                }
                else if(verb == "places") testPlaces = new HashSet<string>(arg.Split(','));
                else if(verb == "project") testProject = arg == "user" ? null : arg;
                else if(verb == "picture")
                {
                    d.FitScreen();
                    Application.DoEvents();
                    using(Bitmap bmp = new Bitmap(d.Width, d.Height))
                    {
                        d.DrawToBitmap(bmp, new Rectangle(0, 0, d.Width, d.Height));
                        bmp.Save(arg, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                else if(verb != "list")
                    why = "skillsrc: add <spec> | check | list | tick <names|all|none> | match | install | remove | unsource <label> | places <a,b> | project <folder|user> | picture <png>";
                // The ticks are saved for the next step whatever the verb was, "list" and errors
                // included.
                testTicks = new HashSet<string>(d.ticked);
                List<KeyValuePair<string, string>> roots = d.SkillRoots() ?? new List<KeyValuePair<string, string>>();
                // The JSON holds the error text (empty on success), the state line, every source
                // with its skills, every skill with its Installed text and tick, and how many rows
                // the filter shows.
                return JsonConvert.SerializeObject(new {
                    why,
                    state = d.skillState.Text,
                    sources = d.sources.Select(x => new { label = x.Label, on = x.On, version = x.Version, state = x.State, skills = x.Skills.Select(y => y.Name).ToArray() }).ToArray(),
                    skills = d.items.Select(x => {
                        bool any, older;
                        string installed = InstalledText(x, roots, out any, out older);
                        return new { name = x.Name, source = x.Source, version = x.Version, installed, ticked = d.ticked.Contains(x.Key) };
                    }).ToArray(),
                    shown = d.skillList.Items.Count
                });
            }
            finally
            {
                // Closing and disposing run even when a step throws, so no hidden dialog is left
                // behind.
                d.Close();
                d.Dispose();
            }
        }

        /// <summary>
        /// The chosen agent's id; a selected index of -1 is clamped to the first id.
        /// </summary>
        string Agent
        {
            get { return AgentConfig.Ids[Math.Max(0, Math.Min(AgentConfig.Ids.Length - 1, agent.SelectedIndex))]; }
        }

        /// <summary>
        /// Always the loopback address, with the port the host is using now.
        /// </summary>
        string Url
        {
            get { return "http://127.0.0.1:" + host.McpPortNow + "/mcp"; }
        }

        // What the chosen agent's configuration holds of this server.
        void AgentState()
        {
            string token = host.McpTokenNow;
            // With no token yet there is nothing to compare, so the line is empty; only a real
            // change is assigned, since Activated runs this often.
            string text = string.IsNullOrEmpty(token) ? "" : AgentConfig.Describe(Agent, AgentConfig.Of(Agent, Url, token, Application.ExecutablePath));
            if(agentState.Text != text) agentState.Text = text;
        }

        void AddToAgent()
        {
            string token = host.McpTokenNow;
            // The token is made the first time the server runs, so without one there is nothing to
            // write.
            if(string.IsNullOrEmpty(token)) { agentState.Text = "Tick Run the MCP server first: the connection needs a token, made the first time."; return; }
            string error;
            // Add returns what it did and sets error; the line shows the error when there is one,
            // and the log gets the same.
            string done = AgentConfig.Add(Agent, Url, token, Application.ExecutablePath, out error);
            agentState.Text = error.Length > 0 ? error : done;
            host.McpLog("agent " + Agent + ": " + (error.Length > 0 ? error : done));
        }

        // An agent's configuration from a program: "state" reads it, "add" writes this server into it. Returns JSON.
        internal static string AgentStep(string op, string id, string url, string token)
        {
            // An unknown id returns a JSON string giving the usage and the valid ids.
            if(Array.IndexOf(AgentConfig.Ids, id) < 0) return "\"agent: state|add " + string.Join("|", AgentConfig.Ids) + "\"";
            string exe = Application.ExecutablePath, done = "", error = "", copy;
            // The state is read before and after, so the caller can see what Add changed.
            AgentConfig.State before = AgentConfig.Of(id, url, token, exe);
            if(op == "add") done = AgentConfig.Add(id, url, token, exe, out error);
            AgentConfig.State after = AgentConfig.Of(id, url, token, exe);
            // The text the dialog would show, and through copy the text it would copy.
            string shown = AgentConfig.Shown(id, url, token, exe, out copy);
            return JsonConvert.SerializeObject(new {
                file = AgentConfig.FileOf(id), before = before.ToString(), done, error, after = after.ToString(),
                describe = AgentConfig.Describe(id, after), shown, copy
            });
        }

        // A text in a window of its own, to read.
        internal static void ShowText(IWin32Window owner, string title, string text)
        {
            Form f = new Form { Text = title, Size = new Size(820, 640), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, Font = new Font("Segoe UI", 9F) };
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch(Exception) { }
            // Line ends are made "\n" first, so text that already has "\r\n" doesn't become
            // "\r\r\n" when every "\n" is widened.
            TextBox box = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5F),
                Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), BackColor = SystemColors.Window
            };
            f.Controls.Add(box);
            // The caret goes to the start with nothing selected.
            box.Select(0, 0);
            f.Show(owner);
        }

        // The base skill's install from a program: "installall", "update", "install" or just its state, for the user
        // ("user") or a project folder. answer is "yes" or "no", with ":agents" for the Codex folder. Returns JSON.
        internal static string TestStep(string op, string where, string answer)
        {
            // "yes:agents" gives place "agents" and answer "yes"; "no" gives place "claude" and
            // answer "no".
            string place = answer.EndsWith(":agents") ? "agents" : "claude";
            if(answer.Contains(":")) answer = answer.Substring(0, answer.IndexOf(':'));
            // "user" means the user folder; anything else is used as the project folder.
            string project = where == "user" ? null : where;
            if(op == "installall")
            {
                string root = SkillInstaller.Root(place, project), fault;
                // InstallAll installs into the one root; its JSON also gives how many skill names
                // SkillInstaller knows.
                string all = SkillInstaller.InstallAll(root, answer == "yes", out fault);
                return JsonConvert.SerializeObject(new { root, done = all, error = fault, names = SkillInstaller.Names().Length });
            }
            if(op == "update") return JsonConvert.SerializeObject(new { done = SkillInstaller.UpdateInstalled(project) });
            // The other ops act on the base skill's folder, "meltavik", in the chosen place;
            // without "install" they only report its state.
            string dir = Path.Combine(SkillInstaller.Root(place, project), "meltavik");
            SkillInstaller.State before = SkillInstaller.Of(dir);
            string done = "", error = "";
            if(op == "install") done = SkillInstaller.Install(dir, answer == "yes", out error);
            return JsonConvert.SerializeObject(new {
                dir, before = before.ToString(), done, error, after = SkillInstaller.Of(dir).ToString(), describe = SkillInstaller.Describe(SkillInstaller.Of(dir))
            });
        }

        void Copy(string s)
        {
            // If the clipboard throws, for an empty text or while another process holds it, the
            // exception is swallowed and nothing is copied.
            try { Clipboard.SetText(s); } catch(Exception) { }
        }

        // The controls from MainForm's state: switch, port, token, the agent's text, the notes, and the states below them.
        void Fill()
        {
            // setting covers only the two controls whose events write to the host.
            setting = true;
            on.Checked = host.McpOn;
            // The host's port is clamped into the control's range, so an odd stored value can't
            // throw.
            port.Value = Math.Max(port.Minimum, Math.Min(port.Maximum, (decimal)host.McpPortNow));
            setting = false;
            string token = host.McpTokenNow;
            // Before the first token exists, the box shows a hint instead.
            tokenBox.Text = string.IsNullOrEmpty(token) ? "(made when the server first runs)" : token;
            // Without a token there is no connection text and nothing to copy. Otherwise the text
            // shaped for the chosen agent is shown with Windows line ends, and copyText gets
            // Shown's copy version.
            if(string.IsNullOrEmpty(token))
            {
                config.Text = "(tick Run the MCP server: the connection needs a token, made the first time)";
                copyText = "";
            }
            else config.Text = AgentConfig.Shown(Agent, Url, token, Application.ExecutablePath, out copyText).Replace("\n", "\r\n");
            // The "desktop" id gets a different hint, since its text holds no token.
            tokenHint.Text = Agent == "desktop" ? "No token in this text: the bridge reads it from MeltaVik." : "The text holds the token: keep it out of version control.";
            // The project notes come from the host each time, widened to Windows line ends.
            notes.Text = host.McpProjectNotes().Replace("\n", "\r\n");
            Status();
            AgentState();
            SkillState();
        }

        // The server's state line: green while it runs, red when it should run but doesn't, grey when off.
        void Status()
        {
            bool running;
            // The host gives the line's text and whether the server is running.
            string text = host.McpStatus(out running);
            if(status.Text != text) status.Text = text;
            // Green while running; red when switched on but not running; grey when switched off.
            status.ForeColor = running ? Color.FromArgb(30, 123, 52) : host.McpOn ? Color.FromArgb(176, 42, 26) : SystemColors.GrayText;
        }
    }
}
