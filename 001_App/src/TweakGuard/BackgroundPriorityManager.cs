using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using App;
using App.Text;
using Microsoft.Win32.SafeHandles;

namespace TweakGuard
{
    /// <summary>
    /// Game mode: while the game runs, the user's other background programs (except the
    /// exclusions) run at BelowNormal priority and the game modules are applied; everything is
    /// put back when the game ends, the mode is switched off, or on Detach. Polls every 2 s on a
    /// pool thread, so Updated may be raised off the UI thread.
    /// </summary>
    internal sealed class BackgroundPriorityManager : IDisposable
    {
        private readonly object gate = new object();
        private readonly Dictionary<int, LoweredProcess> lowered = new Dictionary<int, LoweredProcess>();
        private readonly Timer timer;
        private volatile bool enabled, lowerPriority, detached;
        private volatile HashSet<string> exclusions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event Action<string> Updated;
        /// <summary>The names of the programs lowered now, or the last error.</summary>
        public string Status { get; private set; }
        public OptimizationManager Modules { get; set; }
        public bool Active { get; private set; }
        public int AffectedCount { get { lock (lowered) return lowered.Count; } }

        public BackgroundPriorityManager()
        {
            Status = string.Empty;
            timer = new Timer(Poll, null, 2000, 2000);
        }

        /// <summary>exclusions: comma-separated program names, an .exe suffix optional.</summary>
        public void SetEnabled(bool enabled, string exclusions, bool lowerPriority)
        {
            this.exclusions = App2.ProcessSnapshot.ParseNames(exclusions);
            this.enabled = enabled; this.lowerPriority = lowerPriority;
            if (!detached) timer.Change(0, 2000);
        }

        private void Poll(object state)
        {
            // A tick that comes while the previous one still runs is skipped.
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                if (detached) return;
                string before = Status; bool wasActive = Active;
                bool changed = false;
                try
                {
                    Active = enabled && GameProcess.IsRunning();
                    OptimizationManager modules = Modules;
                    changed = modules != null && modules.Refresh(Active, journal => { });
                    if (Active && lowerPriority) LowerBackground(); else RestoreAll();
                    lock (lowered) Status = string.Join(StringTable.GetCachedString295(), lowered.Values.Select(item => item.Name));
                }
                catch (Exception ex) { Status = ex.GetBaseException().Message; }
                if (changed || wasActive != Active || before != Status)
                {
                    Action<string> handler = Updated;
                    if (handler != null) handler(Status);
                }
            }
            finally { Monitor.Exit(gate); }
        }

        private void LowerBackground()
        {
            string game = StringTable.GameProcessName();
            IntPtr foreground = NativeMethods.GetForegroundWindow();
            HashSet<string> skipped = exclusions;
            int self, session;
            using (Process current = Process.GetCurrentProcess()) { self = current.Id; session = current.SessionId; }
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                foreach (Process process in Process.GetProcesses())
                    using (process)
                        try
                        {
                            lock (lowered) if (lowered.ContainsKey(process.Id)) continue;
                            // The game itself, this program, other sessions and the window in front stay as they are.
                            if (process.Id == self || process.SessionId != session || string.Equals(process.ProcessName, game, StringComparison.OrdinalIgnoreCase)
                                || (foreground != IntPtr.Zero && process.MainWindowHandle == foreground)) continue;
                            var item = new LoweredProcess(process.Id, process.ProcessName);
                            if (item.TryLower(identity.User, skipped)) lock (lowered) lowered[process.Id] = item;
                            else item.Dispose();
                        }
                        catch (InvalidOperationException) { }   // it exited as we looked
                        catch (ArgumentException) { }
                        catch (Win32Exception) { }              // access denied: not ours to change
            // Programs that have ended are forgotten; excluded ones are put back.
            lock (lowered)
                foreach (var pair in lowered.Where(pair => pair.Value.HasExited || skipped.Contains(pair.Value.Name)).ToArray())
                {
                    pair.Value.TryRestore(); pair.Value.Dispose(); lowered.Remove(pair.Key);
                }
        }

        private void RestoreAll()
        {
            lock (lowered)
            {
                foreach (var item in lowered.Values) { item.TryRestore(); item.Dispose(); }
                lowered.Clear();
            }
        }

        /// <summary>Stops polling and puts every program and module back.</summary>
        public void Detach()
        {
            lock (gate)
            {
                if (detached) return;
                detached = true;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                RestoreAll();
                Active = false;
                if (Modules != null) Modules.Refresh(false, journal => { });
            }
        }

        public void Dispose()
        {
            Detach();
            timer.Dispose();
        }

        /// <summary>One program whose priority was lowered, and the way back.</summary>
        internal sealed class LoweredProcess : IDisposable
        {
            private readonly Process process;
            private bool isLowered;
            public readonly string Name;

            public LoweredProcess(int processId, string name)
            {
                process = Process.GetProcessById(processId);
                Name = name;
            }

            public bool HasExited { get { try { return process.HasExited; } catch (Win32Exception) { return false; } } }

            /// <summary>
            /// Lowers a Normal-priority program of user (any owner when null) that is not among
            /// the excluded names; false when it is left alone.
            /// </summary>
            public bool TryLower(SecurityIdentifier user, ICollection<string> excluded)
            {
                try
                {
                    if (excluded != null && excluded.Contains(Name)) return false;
                    if (user != null && !user.Equals(Owner())) return false;
                    process.Refresh();
                    if (process.PriorityClass != ProcessPriorityClass.Normal) return false;
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    isLowered = true;
                    return true;
                }
                catch (InvalidOperationException) { return false; }
                catch (Win32Exception) { return false; }
            }

            /// <summary>Puts a lowered program back to Normal unless someone else changed it since; true when nothing is left to undo.</summary>
            public bool TryRestore()
            {
                if (!isLowered) return true;
                try
                {
                    process.Refresh();
                    if (!process.HasExited && process.PriorityClass == ProcessPriorityClass.BelowNormal)
                        process.PriorityClass = ProcessPriorityClass.Normal;
                    isLowered = false;
                    return true;
                }
                catch (InvalidOperationException) { isLowered = false; return true; }   // it has exited
                catch (Win32Exception) { return false; }
            }

            private SecurityIdentifier Owner()
            {
                SafeAccessTokenHandle token;
                // 8 is TOKEN_QUERY.
                if (!ElevatedChannel.OpenProcessToken(process.SafeHandle, 8u, out token)) return null;
                using (token)
                using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                    return identity.User;
            }

            public void Dispose() { process.Dispose(); }
        }
    }
}
