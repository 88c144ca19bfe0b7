/*
 * Drives a repeating `frame` callback on the owner control's UI thread at a set rate. It prefers a
 * background thread that sleeps on a kernel waitable timer and posts each frame through
 * `BeginInvoke`. If that timer can't be created, it falls back to a WinForms timer. `SetFrameRate`
 * starts, retunes or stops it, and `Dispose` wakes the thread so it exits and frees both wait
 * handles.
 */
namespace App2 {
    using App.Text;
    using System;
    using System.Diagnostics;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Management;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;

    internal sealed class FrameTimer : IDisposable {
        private readonly Control owner;
        private readonly Action frame;
        private readonly System.Windows.Forms.Timer fallback;
        private readonly AutoResetEvent wake;
        private readonly EventWaitHandle deadline;
        private readonly Thread thread;
        /// <summary>
        /// Frame period in 100-ns units; zero means stopped.
        /// </summary>
        private int intervalTicks;
        /// <summary>
        /// Bumped on every rate change so that waits and posted frames from an older rate are
        /// dropped.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set to 1 while a frame is queued on the UI thread, so frames never stack up behind a
        /// busy message loop.
        /// </summary>
        private int pending;
        private int disposed;
        private long lastFrame;

        public bool Running { get { return Volatile.Read(ref intervalTicks) > 0; } }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern IntPtr CreateWaitableTimerEx(IntPtr attributes,string name,uint flags,uint access);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool SetWaitableTimer(Microsoft.Win32.SafeHandles.SafeWaitHandle timer,ref long due,int period,IntPtr completion,IntPtr argument,bool resume);

        public FrameTimer(Control owner, Action frame) {
            this.owner = owner; this.frame = frame; fallback = new System.Windows.Forms.Timer(); wake = new AutoResetEvent(false);
            fallback.Tick += delegate { if (Running) this.frame(); };
            // A zero handle leaves `deadline` and `thread` null, which sends `SetFrameRate` and
            // `Dispose` down their fallback paths.
            IntPtr handle = CreateWaitableTimerEx(IntPtr.Zero,null,2,0x00100002); if (handle == IntPtr.Zero) return;
            deadline = new EventWaitHandle(false,EventResetMode.AutoReset) { SafeWaitHandle=new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle,true) };
            thread = new Thread(Loop) { IsBackground = true, Name = StringTable.FrameTimerThreadName() }; thread.Start();
        }

        public void SetFrameRate(int per) {
            // At 60 per second: 10,000,000 / 60 rounds to 166667 ticks, and the fallback interval
            // becomes round(16.67) = 17 ms.
            int ticks = per <= 0 ? 0 : (int)Math.Round(10000000d / per);
            if (Interlocked.Exchange(ref intervalTicks, ticks) == ticks) return;
            // Zeroing `lastFrame` makes the next wait run a full period rather than subtracting
            // time from the old rate.
            Interlocked.Increment(ref generation); Interlocked.Exchange(ref lastFrame, 0);
            if (deadline == null) { fallback.Stop(); if (ticks > 0) { fallback.Interval = Math.Max(1, (int)Math.Round(ticks / 10000d)); fallback.Start(); } }
            else Post();
        }

        private void Loop() {
            var handles = new WaitHandle[] { wake, deadline };
            try { while (Volatile.Read(ref disposed) == 0) {
                int ticks = Volatile.Read(ref intervalTicks), version = Volatile.Read(ref generation);
                // Idle until `Post` signals a new rate, a finished frame or disposal.
                if (ticks == 0 || Volatile.Read(ref pending) != 0) { wake.WaitOne(); continue; }
                long last = Interlocked.Read(ref lastFrame);
                long elapsedTicks = last == 0 ? 0 : (Stopwatch.GetTimestamp() - last) * 10000000L / Stopwatch.Frequency;
                // The negative value asks for a relative due time. For example, a 166667-tick
                // period with 100000 ticks already elapsed waits 66667 ticks, and the wait is
                // never less than 1 tick.
                long due = -Math.Max(1, ticks - elapsedTicks);
                // If arming the timer fails, it waits on `wake` for the same span in milliseconds
                // (6 ms in the example above); index 0 means woken early, 1 means due.
                int which = SetWaitableTimer(deadline.SafeWaitHandle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false) ? WaitHandle.WaitAny(handles) : (wake.WaitOne(Math.Max(1, (int)(-due / 10000))) ? 0 : 1);
                if (which == 1 && version == Volatile.Read(ref generation) && Volatile.Read(ref disposed) == 0) {
                    Interlocked.Exchange(ref pending, 1);
                    // The UI-side check repeats the generation and disposal tests, stamps
                    // `lastFrame` before running the callback, then clears `pending` and wakes the
                    // loop to schedule the next frame.
                    try { owner.BeginInvoke(() => { try { if (Volatile.Read(ref disposed) == 0 && version == generation && Running) { Interlocked.Exchange(ref lastFrame,Stopwatch.GetTimestamp()); frame(); } } finally { Interlocked.Exchange(ref pending, 0); if (Volatile.Read(ref disposed) == 0) Post(); } }); }
                    catch (InvalidOperationException) { Interlocked.Exchange(ref pending, 0); wake.WaitOne(16); }
                }
            }} finally { deadline.Dispose(); wake.Dispose(); }
        }

        public void Dispose() {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Without a thread, nothing else would release `wake`; with one, `Post` lets the loop
            // see `disposed` and run its `finally`.
            fallback.Dispose(); if (thread == null) { wake.Dispose(); return; } Post();
        }

        /// <summary>
        /// The loop's `finally` may already have disposed `wake`, so a late signal is ignored.
        /// </summary>
        private void Post() { try { wake.Set(); } catch (ObjectDisposedException) { } }
    }
}
