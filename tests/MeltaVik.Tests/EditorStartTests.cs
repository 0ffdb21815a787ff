/*
 * Starts the editor with an empty licence folder and checks three things: the window title marks a
 * trial, a licence reminder appears with Continue as its default button, and both the start and
 * the trial state reach the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeltaVik.Standalone;
using Xunit;

namespace MeltaVik.Tests {
    public class EditorStartTests {
        [Fact]
        public void StartShowsTrialTitleTheReminderAndLogs() {
            using (var dir = new TempDir()) {
                // The variable points licence lookup at the empty folder, and Reload makes the
                // already loaded licence state follow it.
                Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", dir.Path);
                Licence.Reload();
                // The log may already hold earlier runs, so its current length is kept and only
                // the text appended after it is searched below.
                string before = File.Exists(MainForm.LogFile) ? File.ReadAllText(MainForm.LogFile) : "";
                string title = null, button = null;
                Ui.Run(() => {
                    var f = new MainForm();
                    var t = new Timer { Interval = 100 };
                    // Every 100 ms the timer looks for the reminder. On first sight it records the
                    // main title and default button, then cancels the dialog. Once the dialog has
                    // gone it closes the main form, which ends Application.Run.
                    t.Tick += (s, e) => {
                        Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "MeltaVik - licence");
                        if (d != null && button == null) { title = f.Text; button = ((Button)d.AcceptButton).Text; d.DialogResult = DialogResult.Cancel; }
                        else if (d == null && button != null) { t.Stop(); f.Close(); }
                    };
                    t.Start();
                    Application.Run(f);
                });
                Assert.Equal("MeltaVik (trial version)", title);
                Assert.Equal("Continue", button);
                string log = File.ReadAllText(MainForm.LogFile).Substring(before.Length);
                Assert.Contains("start ", log);
                Assert.Contains("Trial version: no licence", log);
                Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", null);
            }
        }
    }
}
