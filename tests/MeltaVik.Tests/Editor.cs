using System;
using System.Linq;
using System.Windows.Forms;
using MeltaVik.Standalone;
using Xunit;

namespace MeltaVik.Tests {
    /// <summary>The editor's window under a test: the licence reminder answered with Continue, then the test's body on its thread.</summary>
    static class Editor {
        public static void Run(Action<MainForm> body) {
            Ui.Run(() => {
                var f = new MainForm();
                Exception err = null;
                bool started = false;
                var t = new Timer { Interval = 50 };
                t.Tick += (s, e) => {
                    Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "MeltaVik - licence");
                    if (d != null) { d.DialogResult = DialogResult.Cancel; return; }
                    if (started || f.Web.CoreWebView2 == null || !f.Visible) return;
                    started = true; t.Stop();
                    try { body(f); } catch (Exception x) { err = x; }
                    f.Close();
                };
                t.Start();
                Application.Run(f);
                if (err != null) throw new Exception(err.Message, err);
            }, 120000);
        }
        /// <summary>The page posts kind\tid\tpayload; the host's reply, waited for.</summary>
        public static string Ask(MainForm f, string kind, string payload, int ms = 15000) {
            string id = Guid.NewGuid().ToString("N").Substring(0, 6), head = kind + "\t" + id + "\t";
            f.Web.CoreWebView2.DeliverFromPage(head + payload);
            string reply = null;
            Assert.True(Ui.Until(() => (reply = f.Web.CoreWebView2.Posted.FirstOrDefault(p => p.StartsWith(head))) != null, ms), "no reply to " + kind);
            return reply.Substring(head.Length);
        }
        /// <summary>The first thing the host said unasked of that kind that fits.</summary>
        public static string Told(MainForm f, string kind, Func<string, bool> fits, int ms = 15000) {
            string got = null;
            Assert.True(Ui.Until(() => (got = f.Web.CoreWebView2.Posted.FirstOrDefault(p => p.StartsWith(kind + "\t\t") && fits(p.Substring(kind.Length + 2)))) != null, ms), "nothing told as " + kind);
            return got.Substring(kind.Length + 2);
        }
        /// <summary>From now on, acts on the next window with that caption and clicks the button act returns, null to wait (a timer: it runs inside the window's own loop).</summary>
        public static void On(string caption, Func<Form, Button> act) {
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) => {
                Form q = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == caption);
                Button b = q == null ? null : act(q);
                if (b == null) return;
                t.Stop(); b.PerformClick();
            };
            t.Start();
        }
        /// <summary>From now on, clicks the button of the next message box with that caption.</summary>
        public static void Answer(string caption, string button) => On(caption, q => Ui.Find<Button>(q, x => x.Text.Replace("&", "") == button));
    }
}
