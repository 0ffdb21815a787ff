/*
 * Builds modal Windows Forms dialogs in code for the questions of a connection: whether to trust a
 * server certificate, which login to use, and which server certificates are kept. Each public
 * method makes a form through Dialog and Body and stacks labels, text boxes and button rows into
 * it. It wires clicks to set a local answer and close the form, blocks in ShowDialog, and returns
 * that answer after the form is disposed. Closing by the title bar or Escape leaves the answer at
 * its default, so every dialog reads as cancelled unless a button set something else. Certificate
 * text and kept logins come from OpcCerts and Logins, and the certificate dialog asks OpcUaDriver
 * for this program's own certificate before it opens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeltaVik.Standalone.Comm
{
    // The questions of a connection to an OPC UA or HTTPS server: trust its
    // certificate, log in to it, and the certificates kept on this PC.
    internal static class OpcUaDialogs
    {
        /// <summary>Runs a dialog on the owner's thread for a worker's question (the hub's AskTrust, AskLogin).</summary>
        public static Task<T> OnUi<T>(Control owner, Func<T> ask)
        {
            TaskCompletionSource<T> t = new TaskCompletionSource<T>();
            owner.BeginInvoke((Action)(() => { try { t.SetResult(ask()); } catch (Exception x) { t.SetException(x); } }));
            return t.Task;
        }

        /// <summary>
        /// Shared frame for every dialog: a fixed border with no minimize or maximize button,
        /// centred on the owner, and AutoSize with GrowAndShrink so the form takes the size of
        /// whatever the table holds.
        /// </summary>
        static Form Dialog(string title)
        {
            Form f = new Form
            {
                Text = "MeltaVik - " + title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Font,
                Font = new Font("Segoe UI", 9f),
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14)
            };
            // Taking the executable's icon can throw; the failure is swallowed and the form keeps
            // its default icon.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            return f;
        }

        static TableLayoutPanel Body(Form f)
        {
            // With a single column, each Controls.Add below puts its control on a new row under
            // the previous one.
            TableLayoutPanel t = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            f.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// UseMnemonic is off on these labels so an ampersand, as in "Sign &amp; encrypt" or in a
        /// server address, shows as written instead of underlining the next letter.
        /// </summary>
        static Label Head(string s, int top = 0) { return new Label { Text = s, AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Margin = new Padding(0, top, 0, 8) }; }
        /// <summary>
        /// A MaximumSize of 580 wide and 0 high makes the label wrap at 580 pixels and grow
        /// downward as far as the text needs.
        /// </summary>
        static Label Para(string s, int bottom = 6) { return new Label { Text = s, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(580, 0), Margin = new Padding(0, 0, 0, bottom) }; }
        /// <summary>
        /// Height is 15 pixels per line plus 8; text with one newline gets 3 from Lines and so 3 *
        /// 15 + 8 = 53 pixels, and anything taller scrolls.
        /// </summary>
        static TextBox Info(string s, int lines) { return new TextBox { Text = s, ReadOnly = true, TabStop = false, Multiline = true, WordWrap = true, Font = new Font("Consolas", 9f), Width = 580, Height = lines * 15 + 8, BackColor = SystemColors.Window, Margin = new Padding(0, 2, 0, 8), ScrollBars = ScrollBars.Vertical }; }
        static Button Btn(string s) { return new Button { Text = s, AutoSize = true, MinimumSize = new Size(86, 0), Margin = new Padding(0, 0, 6, 0) }; }
        /// <summary>
        /// WrapContents false keeps the buttons of a row side by side on one line.
        /// </summary>
        static FlowLayoutPanel Row(params Control[] cs) { FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) }; p.Controls.AddRange(cs); return p; }
        /// <summary>
        /// Counts the newline-separated parts plus one: "a\nb\nc" splits into 3 parts and returns
        /// 4.
        /// </summary>
        static int Lines(string s) { return s.Split('\n').Length + 1; }

        // Trust this server's certificate? "trust" keeps it on this PC for all programs,
        // "once" lets this session of this program through.
        public static string AskTrust(IWin32Window owner, TrustQuestion q)
        {
            using (Form f = Dialog("Server certificate"))
            {
                TableLayoutPanel l = Body(f);
                // Any Mode other than "HTTPS" is treated as an OPC UA security mode and gets the
                // Connection block wording.
                bool https = q.Mode == "HTTPS";
                l.Controls.Add(Head(https ? "Trust this HTTPS server?" : "Trust this OPC UA server?"));
                l.Controls.Add(Para(https
                    ? "The block " + q.Block + " calls " + q.Address + ". Windows does not trust the server's certificate: " + q.Policy + ". Trust it if it is your server's - a test ERP, a company's own authority: its administrator can tell you the thumbprint to compare."
                    : "The Connection block " + q.Block + " connects to " + q.Address + " with Security " + q.Mode + " (" + q.Policy + "). MeltaVik does not know the server's certificate yet. Trust it if it is your server's: the PLC's configuration shows the thumbprint to compare."));
                string info = OpcCerts.Describe(q.Certificate);
                l.Controls.Add(Info(info, Lines(info)));
                l.Controls.Add(Para((https
                    ? "Trust: kept on this PC; Certificates... in a RestClient or Connection block lists it. Accept once: until MeltaVik closes. Cancel: the call fails - MeltaVik asks again after a restart."
                    : "Trust: kept on this PC; Certificates... in a Connection block lists it. Accept once: until MeltaVik closes. Cancel: no connection - MeltaVik asks again after a restart, or trust it in Certificates..."), 6));
                Button trust = Btn("Trust");
                Button once = Btn("Accept once");
                Button cancel = Btn("Cancel");
                // Stays "cancel" unless Trust or Accept once is clicked, so closing the window or
                // pressing Escape also answers cancel.
                string answer = "cancel";
                trust.Click += (s, e) => { answer = "trust"; f.Close(); };
                once.Click += (s, e) => { answer = "once"; f.Close(); };
                cancel.Click += (s, e) => f.Close();
                f.CancelButton = cancel;
                // No AcceptButton is set and focus starts on Cancel, so pressing Enter at once
                // declines instead of trusting.
                f.Shown += (s, e) => cancel.Focus();
                l.Controls.Add(Row(trust, once, cancel));
                // ShowDialog blocks until a click handler closes the form; by then the handlers
                // have written answer.
                f.ShowDialog(owner);
                return answer;
            }
        }

        // Asks for the login of a connection; null if cancelled.
        public static LoginAnswer AskLogin(IWin32Window owner, LoginQuestion q)
        {
            // Not an edit, so the Forget button and the note about a kept password never appear
            // here.
            return Login(owner, q.Address, q.User, q.Block, q.Refused, false);
        }

        // Change or take off the login a server is kept with, from the OPC UA dialog.
        public static bool EditLogin(IWin32Window owner, string address, string user)
        {
            // A null answer means cancel, and nothing is stored. A null Password comes only from
            // the Forget button and goes to Logins.Forget. Any other answer, an empty password
            // included, goes to Logins.Put with the Remember choice.
            LoginAnswer a = Login(owner, address, user, null, false, true);
            if (a == null) return false;
            if (a.Password == null) Logins.Forget(address, user);
            else Logins.Put(address, user, a.Password, a.Remember);
            return true;
        }

        /// <summary>
        /// Shared by AskLogin and EditLogin. It returns null on cancel or window close, an answer
        /// with a null Password for Forget, and otherwise the typed text with the Remember box.
        /// </summary>
        static LoginAnswer Login(IWin32Window owner, string address, string user, string block, bool refused, bool edit)
        {
            // REST blocks log in too: the same dialog, the kept login and the same Forget button.
            bool rest = (address ?? "").StartsWith("rest:", StringComparison.Ordinal);
            using (Form f = Dialog(rest ? "REST login" : "OPC UA login"))
            {
                TableLayoutPanel l = Body(f);
                // Read before the form is built; together with edit it decides both the "replaces
                // it" sentence and whether the Forget button is shown.
                bool kept = Logins.IsSaved(address, user);
                l.Controls.Add(Head(rest
                    ? (user.Length > 0 ? "Secret for " + user : "Secret for " + block)
                    : "Password for " + user));
                // Substring(5) drops the "rest:" prefix checked above, so "rest:host/api" shows as
                // "host/api".
                l.Controls.Add(Para(rest
                    ? "The block " + block + " needs it for " + address.Substring(5) + (user.Length > 0 ? " (" + user + ")" : "") + ": a token, a key or a password, as its Auth says."
                      + (edit && kept ? " One is kept on this PC: a new one replaces it." : "")
                    : (block != null ? "The Connection block " + block + " logs in to " : "The server ") + Logins.Server(address) + " as " + user + "."
                      + (edit && kept ? " A password is kept on this PC for it: a new one replaces it." : "")));
                // Shown only when the question says the last password was refused; the password
                // box starts empty either way.
                if (refused) l.Controls.Add(new Label { Text = "The server refused the last password.", AutoSize = true, UseMnemonic = false, ForeColor = Color.Firebrick, Margin = new Padding(0, 0, 0, 6) });
                TextBox pw = new TextBox { UseSystemPasswordChar = true, Width = 300, Margin = new Padding(0, 2, 8, 0) };
                CheckBox show = new CheckBox { Text = "Show", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
                // Show switches masking both ways: checked shows the characters, unchecked masks
                // them again.
                show.CheckedChanged += (s, e) => pw.UseSystemPasswordChar = !show.Checked;
                l.Controls.Add(Row(new Label { Text = "Password", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 5, 8, 0) }, pw, show));
                // Checked by default, so clicking OK without touching it asks for the login to be
                // kept.
                CheckBox remember = new CheckBox { Text = "Remember on this PC - encrypted for your Windows user, never in the model file", AutoSize = true, Checked = true, Margin = new Padding(0, 8, 0, 8) };
                l.Controls.Add(remember);
                Button ok = Btn("OK");
                Button forget = Btn("Forget the kept password");
                Button cancel = Btn("Cancel");
                LoginAnswer result = null;
                // Enter in the password box also lands here through AcceptButton; an empty box
                // gives an empty string, not null.
                ok.Click += (s, e) => { result = new LoginAnswer { Password = pw.Text, Remember = remember.Checked }; f.Close(); };
                // A null Password is the marker that EditLogin reads as forget; Remember keeps its
                // default.
                forget.Click += (s, e) => { result = new LoginAnswer { Password = null }; f.Close(); };
                cancel.Click += (s, e) => f.Close();
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                l.Controls.Add(edit && kept ? Row(ok, forget, cancel) : Row(ok, cancel));
                f.Shown += (s, e) => pw.Focus();
                f.ShowDialog(owner);
                return result;
            }
        }

        // This program's certificate, and the trusted and rejected ones of the servers.
        // True if anything changed.
        public static bool Certificates(IWin32Window owner)
        {
            // Fetched before the form exists: the call runs on a pool thread while the UI thread
            // waits for its result. Any failure leaves own null and puts the innermost exception's
            // message in err.
            X509Certificate2 own = null; string err = "";
            try { own = Task.Run(() => OpcUaDriver.OwnCertificate()).GetAwaiter().GetResult(); }
            catch (Exception ex) { err = ex.GetBaseException().Message; }
            // Set only when a Trust, Reject or Remove action finishes without throwing; the caller
            // gets it after the dialog closes.
            bool changed = false;
            using (Form f = Dialog("OPC UA certificates"))
            {
                TableLayoutPanel l = Body(f);
                l.Controls.Add(Head("This program's certificate"));
                l.Controls.Add(Para("A server with security (Sign, Sign & encrypt) must trust it. Export it and add it to the server's trusted certificates - on a B&R PLC, to the OPC UA server's trusted certificates in the Automation Studio configuration. Many servers also keep a client they refused among their rejected certificates: move it to the trusted ones there."));
                // Without a certificate the box shows the error instead, and Export stays
                // disabled.
                string info = own != null ? OpcCerts.Describe(own) : "not made: " + err;
                l.Controls.Add(Info(info, Lines(info)));
                Button export = Btn("Export...");
                Button open = Btn("Open folder");
                // Export can be clicked only while own is non-null, so the handler reads
                // own.RawData directly.
                export.Enabled = own != null;
                export.Click += (s, e) =>
                {
                    using (SaveFileDialog d = new SaveFileDialog
                    {
                        Title = "Export MeltaVik's certificate", FileName = "MeltaVik.der",
                        Filter = "Certificate, DER (*.der)|*.der|Certificate, PEM (*.pem)|*.pem", OverwritePrompt = true
                    })
                    {
                        if (d.ShowDialog(f) != DialogResult.OK) return;
                        try
                        {
                            // The file name's extension picks the format, not the filter. A name
                            // ending in ".pem", in any case, gets Base64 of the DER bytes wrapped
                            // at 76 characters between BEGIN and END CERTIFICATE lines. Any other
                            // name gets the raw DER bytes.
                            if (d.FileName.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
                                File.WriteAllText(d.FileName, "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(own.RawData, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n");
                            else
                                File.WriteAllBytes(d.FileName, own.RawData);
                        }
                        catch (Exception ex) { MessageBox.Show(f, ex.Message, "MeltaVik", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
                    }
                };
                // The folder is created first so Explorer can open it even before anything is
                // stored there; the path is quoted for spaces, and any failure is ignored.
                open.Click += (s, e) => { try { string dir = OpcCerts.Folder("own"); Directory.CreateDirectory(dir); Process.Start("explorer.exe", "\"" + dir + "\""); } catch (Exception) { } };
                l.Controls.Add(Row(export, open));

                l.Controls.Add(Head("Server certificates", 14));
                l.Controls.Add(Para("Trusted: MeltaVik connects with security without asking (an OPC UA server; an HTTPS server a REST block calls). Rejected: one you said no to - asked about again after a restart."));
                ListView lv = new ListView
                {
                    View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                    Width = 580, Height = 140, Margin = new Padding(0, 2, 0, 6)
                };
                lv.Columns.Add("Name", 210); lv.Columns.Add("Status", 70); lv.Columns.Add("Valid until", 85); lv.Columns.Add("Thumbprint", 190);
                // Rebuilds the whole list, trusted entries first and then rejected ones. Each row
                // is tagged with its certificate, so the buttons act on the certificate object and
                // not on the row text.
                Action fill = () =>
                {
                    lv.Items.Clear();
                    foreach (string folder in new[] { "trusted", "rejected" })
                        foreach (System.Collections.Generic.KeyValuePair<string, X509Certificate2> e in OpcCerts.List(folder))
                        {
                            // Skips this program's own certificate by thumbprint if it lies in
                            // either folder, so it is never listed as a server's.
                            if (own != null && e.Value.Thumbprint == own.Thumbprint) continue;
                            ListViewItem li = new ListViewItem(new[] { OpcCerts.Name(e.Value), folder, e.Value.NotAfter.ToString("yyyy-MM-dd"), e.Value.Thumbprint }) { Tag = e.Value };
                            if (folder == "rejected") li.ForeColor = Color.Firebrick;
                            lv.Items.Add(li);
                        }
                };
                fill();
                l.Controls.Add(lv);
                TextBox detail = Info("", 7);
                l.Controls.Add(detail);
                Button trust = Btn("Trust");
                Button reject = Btn("Reject");
                Button remove = Btn("Remove");
                Button close = Btn("Close");
                // Keeps the buttons and the detail box in step with the selection. With nothing
                // selected, the three buttons are disabled and the box says whether the list is
                // empty or just unselected.
                Action sel = () =>
                {
                    X509Certificate2 c = lv.SelectedItems.Count > 0 ? (X509Certificate2)lv.SelectedItems[0].Tag : null;
                    trust.Enabled = reject.Enabled = remove.Enabled = c != null;
                    detail.Text = c != null ? OpcCerts.Describe(c)
                        : lv.Items.Count == 0
                            ? "No server certificates yet: a block with Security Sign or Sign & encrypt asks about its server's on the first connection."
                            : "Select a certificate.";
                };
                lv.SelectedIndexChanged += (s, e) => sel();
                // Runs one OpcCerts action on the selected certificate. changed is set only if the
                // action returns normally, and errors go to a message box. Either way the list is
                // rebuilt and sel runs; because fill clears every item, the selection is gone and
                // the buttons disable again.
                Action<Action<X509Certificate2>> act = a =>
                {
                    if (lv.SelectedItems.Count == 0) return;
                    try { a((X509Certificate2)lv.SelectedItems[0].Tag); changed = true; }
                    catch (Exception ex) { MessageBox.Show(f, ex.Message, "MeltaVik", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
                    fill(); sel();
                };
                // Each button hands its OpcCerts method to act, which supplies the selected
                // certificate.
                trust.Click += (s, e) => act(OpcCerts.Trust);
                reject.Click += (s, e) => act(OpcCerts.Reject);
                remove.Click += (s, e) => act(OpcCerts.Forget);
                close.Click += (s, e) => f.Close();
                // Escape and Close only close the dialog: each action has already been applied
                // when its button ran, so there is nothing to undo.
                f.CancelButton = close;
                f.Shown += (s, e) => close.Focus();
                // Called once before showing, since no selection event has fired yet: the buttons
                // start disabled and the detail box shows its hint.
                sel();
                l.Controls.Add(Row(trust, reject, remove));
                l.Controls.Add(Row(close));
                f.ShowDialog(owner);
            }
            // Read after the form is disposed; the handlers wrote it while the dialog ran.
            return changed;
        }
    }
}
