using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using App;
using App.Text;

namespace App2
{
    /// <summary>
    /// Reads the machine's physical memory through GetPerformanceInfo.  This reports
    /// physical totals and the instantaneous availability reported by Windows; sustained
    /// low availability is evidence of pressure, not proof of a particular leak.
    /// </summary>
    internal sealed class MemoryStatus
    {
        [DllImport("psapi.dll")]
        static extern bool GetPerformanceInfo(ref PerformanceInformation info, uint cb);

        [StructLayout(LayoutKind.Sequential)]
        struct PerformanceInformation
        {
            public uint Size;
            public UIntPtr CommitTotal, CommitLimit, CommitPeak;
            public UIntPtr PhysicalTotal, PhysicalAvailable, SystemCache;
            public UIntPtr KernelTotal, KernelPaged, KernelNonpaged;
            public UIntPtr PageSize;
            public uint HandleCount, ProcessCount, ThreadCount;
        }

        public long Total, Available, Cache;
        public long Used { get { return Total - Available; } }
        /// <summary>
        /// Divides by Total with no guard; instances from ReadMemoryStatus always have a nonzero
        /// Total.
        /// </summary>
        public double UsedPercent { get { return 100.0 * Used / Total; } }
        public bool LowMemory
        {
            // Warn at or below the larger of 512 MiB and ten percent: small systems need a
            // practical floor, while large systems need more than an arbitrary fixed reserve.
            get { return Total > 0 && Available <= Math.Max(512L * 1024 * 1024, Total / 10); }
        }

        public static string FormatGigabytes(long bytes)
        {
            return (bytes / 1073741824.0).ToString("0.0") + " GB";
        }

        /// <summary>Human-readable direction and magnitude of a memory change.</summary>
        public static string DescribeChange(MemoryStatus before, MemoryStatus after)
        {
            if (before == null || after == null) return "no reading";
            long delta = after.Available - before.Available;
            long magnitude = Math.Abs(delta);
            // Changes under about 0.05 GB get two decimals so a small but nonzero change does not
            // print as 0.0 GB.
            string text = magnitude > 0 && magnitude < 53687091
                ? (magnitude / 1073741824.0).ToString("0.00") + " GB"
                : FormatGigabytes(magnitude);
            // Only losses carry the word "available"; gains and a zero change print with a plus
            // sign.
            return delta >= 0 ? "+" + text : "-" + text + " available";
        }

        public static MemoryStatus ReadMemoryStatus()
        {
            PerformanceInformation info = new PerformanceInformation {
                Size = (uint)Marshal.SizeOf(typeof(PerformanceInformation)) };
            // A zero physical total is taken as a failed read, which also keeps UsedPercent from
            // dividing by zero.
            if (!GetPerformanceInfo(ref info, info.Size) || info.PhysicalTotal == UIntPtr.Zero)
                return null;
            // The structure counts pages, not bytes, so every figure is multiplied by the page
            // size.
            long page = (long)info.PageSize.ToUInt64();
            return new MemoryStatus {
                Total = (long)info.PhysicalTotal.ToUInt64() * page,
                Available = (long)info.PhysicalAvailable.ToUInt64() * page,
                Cache = (long)info.SystemCache.ToUInt64() * page,
            };
        }

        /// <summary>Sum of three WMI values of the first result, or null when the query fails.</summary>
        internal static long? ReadWmiTotal()
        {
            try
            {
                using (ManagementObjectSearcher search =
                        new ManagementObjectSearcher(StringTable.GetCachedString200(), StringTable.aCo()))
                using (ManagementObjectCollection modules = search.Get())
                    foreach (ManagementObject module in modules)
                        using (module) return Convert.ToInt64(module[StringTable.abq()])
                            + Convert.ToInt64(module[StringTable.abR()])
                            + Convert.ToInt64(module[StringTable.abr()]);
            }
            catch (SystemException) { }
            return null;
        }
    }

    /// <summary>
    /// A horizontal bar meter.  The fill animates between successive values rather than snapping.
    /// </summary>
    internal sealed class ToggleSwitch : Control
    {
        readonly MotionController motion;
        float amount, target;

        public ToggleSwitch(MotionController motion)
        {
            this.motion = motion;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public void SetValue(float value)
        {
            value = Math.Max(0f, Math.Min(1f, value));
            // Repeat values are ignored so they do not restart a running tween.
            if (Math.Abs(target - value) < 0.0001f) return;
            target = value;
            // The tween starts from the currently drawn amount, so a change mid-animation
            // continues smoothly instead of jumping.
            motion.StartTween(this, amount, target, 200, delegate(float next) { amount = next; Invalidate(); });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath track = SegmentButton.CreateRoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(223, 223, 223)))
            using (SolidBrush bare = new SolidBrush(Color.FromArgb(59, 59, 59))) {
                e.Graphics.FillPath(bare, track);
                int extent = (int)((Width - 1) * amount);
                // Fills narrower than 3 pixels are skipped, since a rounded path that small would
                // draw badly.
                if (extent >= 3)
                    using (GraphicsPath bar = SegmentButton.CreateRoundedRectangle(new Rectangle(0, 0, extent, Height - 1), Height / 2))
                        e.Graphics.FillPath(fill, bar);
            }
        }
    }

    /// <summary>
    /// Draws a polyline of recent samples with a three-line scale, downsampled to a fixed
    /// number of points.
    /// </summary>
    internal sealed class LineChart : Control
    {
        readonly int capacity;
        readonly System.Collections.Generic.List<double> points = new System.Collections.Generic.List<double>();
        double scale = 100.0;
        public LineChart(int capacity)
        {
            this.capacity = capacity;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(19, 19, 22);
        }

        public void SetSamples(System.Collections.Generic.IEnumerable<double> values)
        {
            points.Clear();
            double[] all = values.ToArray();
            if (all.Length > 0)
            {
                // Downsample rather than dropping the opening history.  A spike earlier in
                // the window remains represented by retaining the worst value in each bucket.
                scale = Math.Max(16.7, all.Max());
                // Ceiling division: 250 samples with capacity 100 gives buckets of 3, so 84
                // points.
                int width = (all.Length + capacity - 1) / capacity;
                for (int start = 0; start < all.Length; start += width)
                {
                    double worst = all[start];
                    for (int i = start + 1; i < Math.Min(all.Length, start + width); i++) worst = Math.Max(worst, all[i]);
                    points.Add(worst);
                }
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle area = new Rectangle(34, 4, Math.Max(1, Width - 41), Math.Max(1, Height - 22));
            using (Pen grid = new Pen(Color.FromArgb(49, 49, 58)))
            using (Pen line = new Pen(Color.FromArgb(150, 137, 250), 1.7f))
            using (SolidBrush text = new SolidBrush(Color.FromArgb(181, 181, 189))) {
                for (int step = 0; step < 3; step++) {
                    // Lines sit at the top, middle and bottom, labeled scale, half of it and 0.
                    int y = area.Top + step * area.Height / 2;
                    e.Graphics.DrawLine(grid, area.Left, y, area.Right, y);
                    e.Graphics.DrawString((scale * (2 - step) / 2.0).ToString("0"),
                        Font, text, 1, y - 3);
                }
                PointF? previous = null;
                for (int i = 0; i < points.Count; i++) {
                    // The divisor is at least 1, so a single point neither divides by zero; it
                    // sits at the left edge with nothing drawn.
                    float x = area.Left + area.Width * i / (float)Math.Max(1, points.Count - 1);
                    // Values above the scale are clipped to the top edge.
                    PointF current = new PointF(x, area.Bottom - (float)(Math.Min(scale, points[i]) * area.Height / scale));
                    if (previous.HasValue) e.Graphics.DrawLine(line, previous.Value, current);
                    previous = current;
                }
            }
        }
    }

    /// <summary>
    /// A running program that may be closed on request.
    /// The record carries the executable path and start time so the captured process can disappear
    /// and another process can reuse its PID without this tool naming the wrong program.
    /// </summary>
    internal sealed class ProcessSnapshot
    {
        readonly int id;
        readonly DateTime started;
        readonly string name;
        readonly long bytes;
        public readonly string Path;

        private ProcessSnapshot(Process process)
        {
            id = process.Id;
            name = process.ProcessName;
            started = process.StartTime;
            bytes = process.WorkingSet64;
            // Reading the main module can throw for protected or other-bitness processes;
            // FindProcesses catches that and skips the process.
            Path = process.MainModule.FileName;
        }

        public override string ToString()
        {
            return name + "  (PID " + id + ", " + (bytes / 1048576.0).ToString("0") + " MiB)";
        }

        /// <summary>
        /// Listed programs running in this session with a main window, other than this one, except
        /// the comma-separated protected names (an .exe suffix is optional); largest working set first.
        /// </summary>
        public static List<ProcessSnapshot> FindProcesses(string protectedNames)
        {
            HashSet<string> protectedOnes = ParseNames(protectedNames);
            int shellSession; using (Process self = Process.GetCurrentProcess()) shellSession = self.SessionId;
            IntPtr ownWindow = App.NativeMethods.GetForegroundWindow();
            List<ProcessSnapshot> found = new List<ProcessSnapshot>();
            foreach (Process p in Process.GetProcesses())
                using (p)
                    try
                    {
                        if (Names.Contains(p.ProcessName) && !protectedOnes.Contains(p.ProcessName)
                                && p.SessionId == shellSession && p.MainWindowHandle != IntPtr.Zero
                                && p.MainWindowHandle != ownWindow)
                            found.Add(new ProcessSnapshot(p));
                    }
                    catch (InvalidOperationException) { }   // it exited as we looked
                    catch (Win32Exception) { }              // access denied reading its path: assume it matters and leave it
            return found.OrderByDescending(c => c.bytes).ToList();
        }

        /// <summary>Comma-separated program names as a set; an .exe suffix is optional.</summary>
        internal static HashSet<string> ParseNames(string names)
        {
            return new HashSet<string>(
                (names ?? string.Empty).Split(',').Select(n => n.Trim())
                    .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Asks each candidate to close its window (a chance to save) and reports the outcome.</summary>
        public static string CloseProcesses(ProcessSnapshot[] wanted, Func<bool> ready = null)
        {
            int closed = 0, asked = 0;
            List<Process> waiting = new List<Process>();
            try
            {
                foreach (ProcessSnapshot c in wanted)
                {
                    if (ready != null && !ready()) break;
                    Process p = null;
                    try
                    {
                        p = Process.GetProcessById(c.id);
                        // The PID is only trusted when start time, name and path all still match,
                        // so a reused PID is never asked to close.
                        if (p.StartTime == c.started && Names.Contains(p.ProcessName)
                            && p.MainWindowHandle != App.NativeMethods.GetForegroundWindow()
                            && string.Equals(p.MainModule.FileName, c.Path,
                                StringComparison.OrdinalIgnoreCase)) {
                                // The caller's check is asked again just before closing, since the
                                // earlier matching work takes time.
                                if (ready == null || ready()) {
                                // Successfully asked processes stay open in the waiting list so
                                // their exit can be awaited; clearing p keeps the finally from
                                // disposing them.
                                if (p.CloseMainWindow()) { waiting.Add(p); p = null; asked++; } }
                        }
                    }
                    catch (ArgumentException) { }          // PID no longer exists
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    finally { if (p != null) p.Dispose(); }
                }
                // All asked programs share one 2.5-second grace period to exit.
                Stopwatch deadline = Stopwatch.StartNew();
                foreach (Process p in waiting)
                    try { if (p.WaitForExit(Math.Max(0, 2500 - (int)deadline.ElapsedMilliseconds))) closed++; }
                    catch (InvalidOperationException) { }
            }
            finally { foreach (Process p in waiting) p.Dispose(); }
            // "kept cleanup grace" counts programs asked to close, including those that had not
            // exited when the grace period ended.
            return closed + " closed · " + asked + " kept cleanup grace · " + wanted.Length + " found";
        }

        // Process names that may be offered for closing.
        static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            StringTable.GetCachedString133(), StringTable.GetCachedString135(), StringTable.GetCachedString139(), StringTable.aCq(),
            StringTable.GetCachedString137(), StringTable.aCR(), StringTable.aCr(), StringTable.aCS(),
            StringTable.aCs(), StringTable.aCT(), StringTable.aCt(), StringTable.aCU(),
        };
    }
}
