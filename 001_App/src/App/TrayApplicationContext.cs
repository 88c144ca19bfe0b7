/*
 * Runs the app from the notification area. It builds the shared settings, gamma controller,
 * crosshair, overlay and main panel, then wires a tray menu and balloon tips to their events.
 * Closing the panel starts an asynchronous shutdown. That shutdown stops hooks and timers,
 * restores display and system state on a worker thread, waits for the scan and power helpers to go
 * idle, and then ends the message loop. Dispose skips the objects the shutdown has already
 * disposed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App2;
using TweakGuard;
using AppText=App.Text.StringTable;

namespace App {
    internal sealed class TrayApplicationContext : System.Windows.Forms.ApplicationContext, IDisposable {
        private readonly AppSettings settings; private readonly CrosshairOverlay crosshair; private readonly MainForm panel; private readonly CrosshairOverlayForm overlay; private readonly GammaController gamma;
        private readonly NotifyIcon trayIcon; private readonly ContextMenuStrip trayMenu; private readonly PowerStatePoller optimizationDeferred; private readonly ScanCoordinator tweakGuard;
        /// <summary>
        /// The exiting flag makes shutdown run once and tells Dispose which objects
        /// RestoreSystemState has already disposed.
        /// </summary>
        private readonly BackgroundPriorityManager backgroundPriority; private readonly ToolStripMenuItem crosshairItem; private Icon ownedTrayIcon; private bool exiting;

        /// <summary>
        /// The overlay is created before the panel because the panel takes it as an argument.
        /// </summary>
        public TrayApplicationContext(bool startMinimized, AppSettings stored) {
            settings=stored; gamma=new GammaController(); crosshair=new CrosshairOverlay(settings); overlay=new CrosshairOverlayForm(settings,crosshair,gamma,null);
            panel=new MainForm(settings,crosshair,gamma,overlay);
            backgroundPriority=new BackgroundPriorityManager(); panel.AttachResourceMode(backgroundPriority);
            trayMenu=new ContextMenuStrip(); trayMenu.Items.Add(AppText.GetCachedString1091(),null,delegate { panel.RestoreWindow(); });
            trayMenu.Items.Add(AppText.GetCachedString1092(),null,delegate { overlay.ToggleOverlay(NativeMethods.FindHostWindow()); });
            crosshairItem=new ToolStripMenuItem(); crosshairItem.Click+=delegate { crosshair.SetEnabled(!settings.CrosshairEnabled); };
            // This subscription keeps the crosshair menu text in step with each saved change.
            // Dispose removes it.
            settings.Changed+=OnSettingsChanged; trayMenu.Items.Add(crosshairItem);
            trayMenu.Items.Add(AppText.GetCachedString1093(),null,delegate { gamma.Reset(); }); trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(AppText.GetCachedString1094(),null,delegate { ExitIfPanelEnabled(); });
            ownedTrayIcon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Falls back to the generic application icon when none can be extracted from the
            // executable.
            trayIcon=new NotifyIcon { Text=AppText.GetCachedString237(), Icon=ownedTrayIcon==null ? SystemIcons.Application : ownedTrayIcon, Visible=true, ContextMenuStrip=trayMenu };
            optimizationDeferred = new PowerStatePoller();
            panel.DeferredOptimization = optimizationDeferred;
            tweakGuard = new ScanCoordinator(panel);
            panel.Guard = tweakGuard;
            optimizationDeferred.Completed += delegate(string report) {
                trayIcon.ShowBalloonTip(3500,AppText.GetCachedString237(),report,ToolTipIcon.Info);
            };
            panel.MemoryNotice+=delegate(string text) { trayIcon.ShowBalloonTip(3500,AppText.GetCachedString237(),text,ToolTipIcon.Info); };
            trayIcon.DoubleClick+=delegate { panel.RestoreWindow(); };
            panel.MinimizedToTray+=delegate {
                // The hint balloon appears at most once: only while notifications are on and it
                // has not yet been shown. The flag is saved so that it also holds across restarts.
                if (settings.TrayNotifications && settings.TrayHintShown == false) { trayIcon.ShowBalloonTip(2500,AppText.GetCachedString237(),AppText.GetCachedString1097(),ToolTipIcon.Info); settings.TrayHintShown=true; settings.SaveAndNotify(); }
            };
            panel.FormClosed+=delegate { BeginExitCleanup(); };
            UpdateCrosshairItem();
            // Reading Handle creates the panel's window without showing it, so the panel exists
            // even when the app starts hidden in the tray.
            if (settings.StartMinimized || startMinimized) { IntPtr ignored=panel.Handle; panel.ShowInTaskbar=false; }
            else panel.Show();
        }

        public void UpdatePanel() {
            if (panel.Visible) panel.Update();
        }

        public void ActivatePanel() { if (panel.Visible) panel.Activate(); }

        private void UpdateCrosshairItem() {
            crosshairItem.Text=settings.CrosshairEnabled ? AppText.GetCachedString1096() : AppText.GetCachedString1095();
        }

        private void OnSettingsChanged(object sender, EventArgs e) { UpdateCrosshairItem(); }

        /// <summary>
        /// The Enabled check ignores exit requests while the panel is disabled.
        /// </summary>
        internal void ExitIfPanelEnabled() {
            if (!panel.IsDisposed && panel.Enabled) panel.ExitApplication();
        }

        /// <summary>
        /// Unlike ExitIfPanelEnabled, this ignores panel.Enabled and only checks that the panel is
        /// not disposed.
        /// </summary>
        internal void RedrawPanel() {
            if (!panel.IsDisposed) panel.ExitApplication();
        }

        [System.Diagnostics.DebuggerStepThrough]
        private async void BeginExitCleanup() {
            if (exiting) return; exiting=true; trayIcon.Visible=false;
            gamma.RemoveFocusHook(); backgroundPriority.Detach(); tweakGuard.Pause(); optimizationDeferred.StopTimer(); overlay.Close(); crosshair.Close();
            try { await Task.Run(delegate { RestoreSystemState(); }); while (tweakGuard.Busy || optimizationDeferred.Busy) await Task.Delay(30); }
            catch (System.Exception) { }
            finally { tweakGuard.Dispose(); optimizationDeferred.Dispose(); ExitThread(); }
        }
        /// <summary>
        /// When shutdown has run, backgroundPriority and gamma were already disposed in
        /// RestoreSystemState, so they are skipped here.
        /// </summary>
        public void Dispose() {
            settings.Changed-=OnSettingsChanged; trayIcon.Dispose(); trayMenu.Dispose();
            if (exiting == false) backgroundPriority.Dispose(); if (ownedTrayIcon!=null) ownedTrayIcon.Dispose(); panel.Dispose(); overlay.Dispose(); crosshair.Dispose(); if (exiting == false) gamma.Dispose(); base.Dispose();
        }

        private void RestoreSystemState() {
            // The nested finally blocks run gamma and background cleanup even if an earlier step
            // throws. In that case the exception then propagates and the settings are not saved.
            try { DisplayModes.RestoreOriginal(); } finally { try { gamma.Dispose(); } finally { backgroundPriority.Dispose(); } } settings.SaveToFile(); }
    }
}
