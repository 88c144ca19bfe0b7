/*
 * Runs tweak scans on a BackgroundWorker and reports each outcome through the Updated event. A
 * full scan starts 60 s after construction; power resume, display setting changes and changes to
 * the manifest file each request a refresh, and a restartable 4 s timer folds a burst of requests
 * into one scan. StartFindingsScan rechecks a supplied set of findings against the last report's
 * data instead of running a full check. System and file watcher events arrive on other threads and
 * are marshalled to the owner control's thread with BeginInvoke before touching the timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TweakGuard {
    internal sealed class ScanCoordinator : IDisposable {
        public bool Busy { get { return worker.IsBusy; } }
        public bool Paused { get; set; }
        public TweakScanReport Report { get; private set; }
        public string Error { get; private set; }
        public event Action Updated;

        private readonly Control owner;
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Fires once, 60 s after construction, for the initial full scan.
        /// </summary>
        private readonly Timer startup = new Timer { Interval = 60 * 1000 };
        /// <summary>
        /// Debounce timer: every refresh request restarts it, so the scan begins 4 s after the last
        /// request of a burst.
        /// </summary>
        private readonly Timer resumed = new Timer { Interval = 4 * 1000 };
        private FileSystemWatcher manifestWatcher;
        /// <summary>
        /// Reason handed to the next debounced scan; RequestRefresh decides when it is replaced.
        /// </summary>
        private string pendingReason = App.Text.StringTable.PowerResumeReason();
        private bool disposed;
        private bool subscribed;

        public ScanCoordinator(Control owner) {
            this.owner = owner;
            // Forces handle creation so RequestRefresh can BeginInvoke onto the owner's thread
            // from watcher and system event threads.
            _ = owner.Handle;
            worker.DoWork += OnDoWork;
            worker.RunWorkerCompleted += OnWorkCompleted;
            startup.Tick += OnStartupTick;
            resumed.Tick += OnResumedTick;
            try {
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                // subscribed is set right after the first subscription, so Dispose unsubscribes
                // even if the second one threw; removing a handler never added does nothing.
                subscribed = true;
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            } catch (SystemException) {
            }

            WatchManifest();
            startup.Start();
        }

        private void WatchManifest() {
            try {
                string path = VersionInfo.GetManifestPath();
                // Without an existing manifest directory no watcher is created and manifest
                // changes never trigger a refresh.
                if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) {
                    return;
                }

                // Watching only the manifest's file name, including Created and Renamed, also
                // catches a file replaced by rename; repeated Changed events for one write are
                // absorbed by the debounce.
                manifestWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                manifestWatcher.Changed += OnManifestChanged;
                manifestWatcher.Created += OnManifestChanged;
                manifestWatcher.Renamed += OnManifestChanged;
                manifestWatcher.EnableRaisingEvents = true;
            } catch (SystemException) {
                if (manifestWatcher != null) {
                    manifestWatcher.Dispose();
                    manifestWatcher = null;
                }
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e) {
            if (e.Mode == PowerModes.Resume) {
                RequestRefresh(App.Text.StringTable.PowerResumeReason());
            }
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e) {
            RequestRefresh(App.Text.StringTable.DisplayChangeReason());
        }

        private void OnManifestChanged(object sender, FileSystemEventArgs e) {
            RequestRefresh(App.Text.StringTable.ManifestChangeReason());
        }

        private void RequestRefresh(string reason) {
            if (disposed || owner.IsDisposed) {
                return;
            }

            try {
                owner.BeginInvoke((Action)delegate {
                    if (disposed) {
                        return;
                    }
                    // The first reason of a burst is kept, except that a power-resume reason
                    // always wins: a display change then a manifest change within 4 s keeps the
                    // display reason, and a resume after them replaces it.
                    if (!resumed.Enabled || reason == App.Text.StringTable.PowerResumeReason()) {
                        pendingReason = reason;
                    }

                    resumed.Stop();
                    resumed.Start();
                });
            } catch (InvalidOperationException) {
            }
        }

        private void RaiseUpdated() {
            if (Updated != null) {
                Updated();
            }
        }

        public void StartScan(string vendor, bool refreshSensors) {
            // Requests made while disposed, paused or busy are dropped, not queued.
            if (disposed || Paused || worker.IsBusy) {
                return;
            }

            // A null third item selects the full check in OnDoWork; raising Updated right after
            // lets listeners see Busy as true.
            worker.RunWorkerAsync(Tuple.Create(vendor, refreshSensors, (TweakScanReport)null));
            RaiseUpdated();
        }

        public void StartFindingsScan(IEnumerable<TweakFinding> findings) {
            if (disposed || Paused || worker.IsBusy || Report == null) {
                return;
            }

            // The recheck reuses the previous report's Data with the given findings copied into a
            // list.
            var data = new TweakScanReport {
                Data = Report.Data,
                Findings = findings.ToList(),
            };
            worker.RunWorkerAsync(Tuple.Create(App.Text.StringTable.FindingsScanReason(), false, data));
            RaiseUpdated();
        }

        public void Dispose() {
            disposed = true;
            if (subscribed) {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            }

            if (manifestWatcher != null) {
                manifestWatcher.Dispose();
            }
            startup.Dispose();
            resumed.Dispose();
            worker.Dispose();
        }

        public void Pause() {
            // Clearing Paused does not restart the timers, so a startup scan not yet fired is not
            // run until another refresh request arrives.
            Paused = true;
            startup.Stop();
            resumed.Stop();
        }

        /// <summary>
        /// Static and run on the worker thread, so it reads only the argument tuple and touches no
        /// instance state.
        /// </summary>
        private static void OnDoWork(object sender, DoWorkEventArgs e) {
            var args = (Tuple<string, bool, TweakScanReport>)e.Argument;
            e.Result = args.Item3 == null ? TweakRestorer.Check(args.Item1, args.Item2) : TweakRestorer.RecheckFindings(args.Item3);
        }

        private void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (disposed) {
                return;
            }

            // Error is cleared on success; a failed run or a null result leaves the previous
            // Report in place.
            Error = e.Error == null ? null : e.Error.Message;
            if (e.Error == null && e.Result != null) {
                Report = (TweakScanReport)e.Result;
            }
            RaiseUpdated();
        }

        private void OnStartupTick(object sender, EventArgs e) {
            startup.Stop();
            StartScan(App.Text.StringTable.StartupReason(), true);
        }

        private void OnResumedTick(object sender, EventArgs e) {
            // Returning without stopping leaves the timer running, so the scan is retried every 4
            // s until the worker is idle.
            if (worker.IsBusy) {
                return;
            }

            resumed.Stop();
            StartScan(pendingReason, true);
        }
    }
}
