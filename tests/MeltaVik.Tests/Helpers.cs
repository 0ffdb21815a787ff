using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeltaVik.Tests {
    /// <summary>A temporary folder, deleted at the end.</summary>
    sealed class TempDir : IDisposable {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mvtest-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string this[string name] => System.IO.Path.Combine(Path, name);
        public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
    }

    static class Ui {
        // One STA thread for every window of the test run: Mono's WinForms keeps its
        // synchronization context on the first thread that used it.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Ui() {
            var t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "test UI" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
        /// <summary>Runs body on the UI thread (WinForms), rethrowing what it throws.</summary>
        public static void Run(Action body, int timeoutMs = 60000) {
            Exception err = null;
            var done = new ManualResetEventSlim();
            work.Add(() => { try { body(); } catch (Exception x) { err = x; } finally { done.Set(); } });
            Assert.True(done.Wait(timeoutMs), "the UI thread did not end in time");
            if (err != null) throw new Exception("on the UI thread: " + err.Message, err);
        }
        /// <summary>The first control of that kind under c that fits.</summary>
        public static T Find<T>(System.Windows.Forms.Control c, Func<T, bool> fits = null) where T : System.Windows.Forms.Control {
            var todo = new System.Collections.Generic.Stack<System.Windows.Forms.Control>(new[] { c });
            while (todo.Count > 0) { var x = todo.Pop(); if (x is T y && (fits == null || fits(y))) return y; foreach (System.Windows.Forms.Control k in x.Controls) todo.Push(k); }
            return null;
        }
        /// <summary>Pumps messages until done() holds or the time runs out.</summary>
        public static bool Until(Func<bool> done, int timeoutMs = 10000) {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done()) { if (DateTime.UtcNow > end) return false; System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }
    }

    static class Net {
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    }
}
