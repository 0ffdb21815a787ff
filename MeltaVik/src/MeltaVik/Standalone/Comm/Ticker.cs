/*
 * Wakes tasks at precise deadlines from a single background thread. At records a deadline with its
 * TaskCompletionSource, starts the thread and a high-resolution waitable timer on first use, and
 * signals changed so the thread rechecks. Run completes every entry within 0.020 ms of its
 * deadline and drops entries that their callers already completed. It then sleeps until the
 * nearest remaining deadline, on the timer or on a millisecond wait when there is no timer.
 * Deadlines and CommHub.Now count in milliseconds, since Run converts them at 10000 units of 100
 * ns each.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Comm
{
    /// <summary>
    /// The rigs' clock. Task.Delay on Windows stops where the OS clock ticks - 15.6 ms by
    /// default - so a cycle of two milliseconds ran at the speed of the jam. Every wait for a
    /// precise cycle goes through here: one thread, sleeping until the next deadline, on a
    /// Windows waitable timer.
    /// </summary>
    internal static class Ticker
    {
        #region constants

        private const uint HIGH_RESOLUTION = 0x2;
        private const uint TIMER_ALL_ACCESS = 0x1F0003;
        private const uint INFINITE = 0xFFFFFFFF;

        #endregion

        #region attributes

        private static readonly object gate = new object();
        /// <summary>
        /// An unordered list of deadline and waiter pairs; Run scans all of it on every wake.
        /// </summary>
        private static readonly List<KeyValuePair<double, TaskCompletionSource<bool>>> due = new List<KeyValuePair<double, TaskCompletionSource<bool>>>();
        /// <summary>
        /// Set by At whenever a deadline is added, so a sleeping Run recomputes its wait.
        /// </summary>
        private static readonly AutoResetEvent changed = new AutoResetEvent(false);
        private static Thread thread;
        /// <summary>
        /// Zero when no high-resolution timer could be made; Run then falls back to plain timed
        /// waits.
        /// </summary>
        private static IntPtr timer;

        #endregion

        #region private methods
        /// <summary>A waitable timer with high resolution - 100 ns depths, best depth -100 ns units.</summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);

        /// <summary>"due" must keep its sign: negative = a time away, positive = a time to the moment.</summary>
        [DllImport("kernel32.dll", EntryPoint = "SetWaitableTimer", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr routine, IntPtr arg, bool resume);

        /// <summary>Wait until something happens. INFINITE - until the handle fires, whatever comes first.</summary>
        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint ms);

        [DllImport("kernel32.dll", EntryPoint = "WaitForMultipleObjects", SetLastError = true)]
        private static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool all, uint ms);

        /// <summary>Without a waitable timer: 1 ms depths or the sleep stays at 15.6.</summary>
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint ms);

        /// <summary>The one thread: takes what is at the deadline, then sleeps until it is next.</summary>
        private static void Run()
        {
            // The handle of changed, waited on together with the timer so that a new deadline cuts
            // the sleep short.
            var stop = changed.SafeWaitHandle.DangerousGetHandle();
            var hs = new[] { timer, stop };
            var fire = new List<TaskCompletionSource<bool>>();
            while (true)
            {
                double soon = -1;
                lock (gate)
                {
                    var now = CommHub.Now;
                    // Walks backwards so RemoveAt does not shift entries not yet visited.
                    for (int i = due.Count - 1; i >= 0; i--)
                    {
                        var t = due[i].Value;
                        // A kit that left before the train arrived withdrew its place: its
                        // deadline must not wake the clock for nothing.
                        if (t.Task.IsCompleted) { due.RemoveAt(i); continue; }
                        var away = due[i].Key - now;
                        // Anything within 0.020 ms of its deadline fires now rather than after
                        // another sleep; the rest set soon to the nearest remaining distance.
                        if (away <= 0.020) { fire.Add(t); due.RemoveAt(i); }
                        else if (soon < 0 || away < soon) soon = away;
                    }
                }
                // Completed outside the lock, since TrySetResult can run a waiter's continuation
                // on this thread and that continuation may call At.
                foreach (var t in fire) t.TrySetResult(true);
                fire.Clear();

                // With no deadline pending, the thread sleeps until At signals changed. The plain
                // waits are the event's own, since kernel32 is not there on every system.
                if (soon < 0) changed.WaitOne();
                else if (timer != IntPtr.Zero)
                {
                    // The negative value makes the wait relative; example: soon = 1.5 gives
                    // -15000, a wait of 1.5 ms.
                    long due = -(long)(soon * 10000);            // away, in 100 ns units
                    // The thread wakes on whichever comes first, the timer or changed; if arming
                    // fails, the wait is rounded up to whole milliseconds, so 1.2 becomes 2.
                    if (SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
                        WaitForMultipleObjects(2, hs, false, INFINITE);
                    else changed.WaitOne((int)Math.Ceiling(soon));
                }
                else changed.WaitOne((int)Math.Ceiling(soon));
            }
        }

        /// <summary>When a deadline has come: the waiter is WOKEN - not just asked - and sleeps until the next.</summary>
        public static void At(double at, TaskCompletionSource<bool> t)
        {
            lock (gate)
            {
                due.Add(new KeyValuePair<double, TaskCompletionSource<bool>>(at, t));
                if (thread == null)
                {
                    // Created once, with the first deadline, under the same lock that adds it.
                    try { timer = CreateWaitableTimerExW(IntPtr.Zero, null, HIGH_RESOLUTION, TIMER_ALL_ACCESS); }
                    catch (Exception) { timer = IntPtr.Zero; }
                    // Without the timer the system timer period is set to 1 ms, so the millisecond
                    // waits are not stretched to the default tick.
                    if (timer == IntPtr.Zero) { try { timeBeginPeriod(1); } catch (Exception) { } }
                    // As a background thread it does not keep the process alive; above-normal
                    // priority helps it wake on time.
                    thread = new Thread(Run) { IsBackground = true, Name = "MeltaVik comm clock", Priority = ThreadPriority.AboveNormal };
                    thread.Start();
                }
            }
            // Signalled outside the lock; an AutoResetEvent wakes the thread once even when
            // several At calls set it.
            changed.Set();
        }
        #endregion
    }
}
