/*
 * Builds and runs the borderless main window: a custom top strip with logo, window buttons, a
 * preferences button and a wrapping strip of page pills, a page host with cached pages, a footer
 * and four edge grips for resizing. Action ids are routed to small dialogs, a system info box or
 * confirmed external targets. Tray behaviour, saved bounds, global hotkeys (registered on each new
 * handle and dispatched from WndProc) and the statistics timer all revolve around the current page
 * in content and settings.WindowBounds. The constructor wires everything, and HandleFirstShow then
 * either goes to the tray or loads the first page and starts polling.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;

namespace App
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Compares the id against a fixed set of ids in order, and each match does its own work
        /// and returns true. Ids with no match fall through to MapStatusLabel. A return of false
        /// means nothing was shown or opened here.
        /// </summary>
        private bool HandleAction(SettingDefinition action)
        {
            string message;
            string id = action.Id;
            if (id != null)
            {
                if (id == StringTable.GetCachedString364())
                {
                    // Without module support the setup dialog is replaced by opening an external
                    // target.
                    if (ModuleControl.Supported) this.ShowSetupDialog(); else this.OpenTarget(StringTable.GetCachedString182(), StringTable.GetCachedString38());
                    return true;
                }
                if (id == StringTable.LoadText377())
                {
                    this.ShowPage(StringTable.GetCachedString296()); this.SelectUtilitySection(StringTable.GetCachedString301()); this.RequestStartupFocus(StringTable.LoadText382());
                    return true;
                }
                if (id == StringTable.LoadText375()) { this.ShowAdvancedDialog(); return true; }
                if (id == StringTable.LoadText376()) { this.ShowOptimizerDialog(); return true; }
                if (id == StringTable.LoadText378()) { this.ShowDisplayInfo(); return true; }
                if (id == StringTable.LoadText379())
                {
                    // These three ids ask for confirmation first. A declined prompt still returns
                    // true, so the action counts as handled.
                    if (this.Confirm(action.Name, StringTable.LoadText383())) this.OpenTarget(StringTable.LoadText384(), StringTable.GetCachedString38());
                    return true;
                }
                if (id == StringTable.LoadText380())
                {
                    if (this.Confirm(action.Name, StringTable.LoadText385())) this.OpenTarget(StringTable.LoadText386(), StringTable.GetCachedString38());
                    return true;
                }
                if (id == StringTable.LoadText381())
                {
                    if (this.Confirm(action.Name, StringTable.LoadText387())) this.OpenTarget(StringTable.LoadText388(), StringTable.GetCachedString38());
                    return true;
                }
            }
            // If no label is mapped, or the action is available with no status reason, nothing
            // happens and false is returned. For example, an unavailable action with a mapped
            // label and no reason asks for confirmation using its Description plus a fixed suffix,
            // then opens the mapped target.
            message = MapStatusLabel(action.Id);
            if (message == null || action.Available && TweakService.GetStatusReason(action) == null) return false;
            if (this.Confirm(action.Name, (TweakService.GetStatusReason(action) ?? action.Description) + StringTable.LoadText389()))
                this.OpenTarget(message, StringTable.GetCachedString38());
            return true;
        }

        /// <summary>
        /// Turns a dialog into a sizable, DPI-scaled two-row table: the read-only output box fills
        /// the stretching top row and a wrapping button panel sits in the bottom row. It returns
        /// that panel so callers can add buttons. Because it runs after the caller's initializer,
        /// Sizable replaces the FixedDialog style the callers set, and MinimumSize caps how far the
        /// dialog can shrink.
        /// </summary>
        private static FlowLayoutPanel CreateActionsPanel(Form dialog, TextBox output)
        {
            dialog.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            dialog.AutoScaleMode = AutoScaleMode.Dpi;
            dialog.MinimumSize = new Size(385, 224);
            dialog.FormBorderStyle = FormBorderStyle.Sizable;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // 40 is only the starting height of the button row; the refresher below enlarges it.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
            output.Dock = DockStyle.Fill; output.Multiline = true; output.ScrollBars = ScrollBars.Vertical; output.ReadOnly = true; output.Margin = new Padding(0, 0, 0, 8);
            layout.Controls.Add(output, 0, 0); layout.Controls.Add(actions, 0, 1); dialog.Controls.Add(layout);
            // The actions row grows to hold every line of wrapped buttons. This also runs on the
            // panel's own Layout, so the row fits when buttons are added before any resize.
            LayoutRefresher refresher = new LayoutRefresher { layout = layout, actions = actions };
            // The resize handler is kept in a field so the same delegate instance is both hooked
            // here and available to the refresher itself.
            refresher.fit = refresher.OnLayoutChanged;
            layout.Resize += refresher.fit; actions.Layout += refresher.OnLayoutFit;
            return actions;
        }

        /// <summary>
        /// The holder lets the controller reach the dialog it lives in. The controller gets the
        /// status box as output and the panel returned by CreateActionsPanel. It is then given four
        /// buttons (widths 117, 105, 115 and 151 before scaling), each bound to one of its run
        /// methods. The dialog is modal, and the using block disposes it once ShowDialog returns.
        /// </summary>
        private void ShowSetupDialog()
        {
            DialogHolder2 holder = new DialogHolder2();
            using (Form dialog = new Form { Text = StringTable.LoadText390(), ClientSize = new Size(540, 192), StartPosition = FormStartPosition.CenterParent, BackColor = BackgroundColor, ForeColor = TextMain, Font = this.Font, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                holder.dialog = dialog;
                ActionPanelController controller = new ActionPanelController();
                controller.dialogHolder = holder;
                controller.mainForm = this;
                controller.status = new HexTextBox { AccessibleName = StringTable.LoadText391(), Text = StringTable.LoadText392() };
                controller.actions = CreateActionsPanel(dialog, controller.status);
                // Assigned before any button exists, so a click always finds the run delegate set.
                controller.run = controller.RunChoice;
                this.AddActionButton(controller.actions, StringTable.LoadText393(), 117, controller.RunDefault);
                this.AddActionButton(controller.actions, StringTable.LoadText394(), 105, controller.RunAlternate);
                this.AddActionButton(controller.actions, StringTable.LoadText395(), 115, controller.RunSecondary);
                this.AddActionButton(controller.actions, StringTable.LoadText396(), 151, controller.RunPrimary);
                // Lets the controller veto or handle closing while its work is in progress.
                dialog.FormClosing += controller.OnClosingWhileBusy;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Same layout as the setup dialog, but three buttons are created with NoAction and kept in
        /// controller fields; their real Click handlers are attached afterwards. Reading starts on
        /// Shown, so it begins only once the dialog is on screen.
        /// </summary>
        private void ShowAdvancedDialog()
        {
            SchemeDialogHolder holder = new SchemeDialogHolder();
            using (Form dialog = new Form { Text = StringTable.LoadText397(), ClientSize = new Size(536, 215), StartPosition = FormStartPosition.CenterParent, BackColor = BackgroundColor, ForeColor = TextMain, Font = this.Font, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
            {
                holder.dialog = dialog;
                PowerSchemeController controller = new PowerSchemeController();
                controller.dialogHolder = holder;
                controller.mainForm = this;
                controller.status = new HexTextBox { AccessibleName = StringTable.LoadText398(), Text = StringTable.LoadText399() };
                // Both fields start from the same table string that the rest of this file passes
                // as the second argument to OpenTarget.
                controller.scheme = StringTable.GetCachedString38(); controller.outcome = StringTable.GetCachedString38();
                controller.render = controller.UpdateStatusText;
                controller.actions = CreateActionsPanel(dialog, controller.status);
                controller.apply = this.AddActionButton(controller.actions, StringTable.LoadText394(), 112, NoAction);
                controller.balanced = this.AddActionButton(controller.actions, StringTable.LoadText400(), 151, NoAction);
                controller.undo = this.AddActionButton(controller.actions, StringTable.LoadText401(), 160, NoAction);
                // The fourth button needs no controller state and calls ShowUpdateNote directly.
                this.AddActionButton(controller.actions, StringTable.LoadText402(), 150, ShowUpdateNote);
                controller.read = controller.StartReadScheme;
                controller.write = controller.WriteScheme;
                controller.apply.Click += controller.OnApplyClicked;
                controller.balanced.Click += controller.OnBalancedClicked;
                controller.undo.Click += controller.OnUndoClicked;
                dialog.FormClosing += controller.OnFormClosing3;
                // Hooked to Shown rather than run here, because ShowDialog blocks and the read
                // should start with the window visible.
                dialog.Shown += controller.OnReadRequested;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs a WMI query and builds one line per returned object: its name, a separator and a
        /// memory text. The memory text starts as a fixed default and is replaced only when a
        /// registry value can be read. Any exception, whether from the query, the registry or the
        /// dialog, ends in a message box showing the innermost exception message under the same
        /// title.
        /// </summary>
        private void ShowDisplayInfo()
        {
            try
            {
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(StringTable.LoadText403()))
                using (System.Management.ManagementObjectCollection gpus = searcher.Get())
                    foreach (System.Management.ManagementObject gpu in gpus)
                        using (gpu)
                        {
                            // Convert.ToString turns a missing property into an empty string, so
                            // StartsWith below does not throw on it.
                            string pnp = System.Convert.ToString(gpu[StringTable.LoadText404()]), vram = StringTable.LoadText405();
                            if (pnp.StartsWith(StringTable.GetCachedString220(), System.StringComparison.OrdinalIgnoreCase))
                            {
                                // The registry path is assembled from the device id read above,
                                // under HKEY_LOCAL_MACHINE.
                                global::App2.RegistryState adapter = global::App2.RegistryState.Read(Microsoft.Win32.Registry.LocalMachine, StringTable.LoadText406() + pnp + StringTable.LoadText407(),
                                    StringTable.LoadText408());
                                // Only an existing int value replaces the default text; any other
                                // type keeps it.
                                if (adapter.Exists && adapter.Value is int) vram = StringTable.LoadText409() + adapter.AsText();
                            }
                            lines.Add(System.Convert.ToString(gpu[StringTable.LoadText410()]) + StringTable.GetCachedString37() + vram);
                        }
                global::App2.MessageDialog.CreateMessageDialog(this, string.Join(Environment.NewLine, lines) + StringTable.LoadText411(), StringTable.LoadText412(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
            }
            catch (Exception ex)
            {
                global::App2.MessageDialog.CreateMessageDialog(this, ex.GetBaseException().Message, StringTable.LoadText412(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
            }
        }

        /// <summary>
        /// Add and remove are lock-free. Each reads the current delegate, builds the combined or
        /// reduced one and swaps it in with CompareExchange. The loop retries if another thread
        /// changed the field between the read and the swap, so no subscription is lost.
        /// MinimizeToTray raises it.
        /// </summary>
        public event EventHandler MinimizedToTray
        {
            add { EventHandler handler = layoutChangedHandler; EventHandler comparand;
                do { comparand = handler; EventHandler updated = (EventHandler)global::System.Delegate.Combine(comparand, value);
                    handler = global::System.Threading.Interlocked.CompareExchange(ref layoutChangedHandler, updated, comparand);
                } while ((object)handler != (object)comparand); }
            remove { EventHandler handler = layoutChangedHandler; EventHandler comparand;
                do { comparand = handler; EventHandler updated = (EventHandler)global::System.Delegate.Remove(comparand, value);
                    handler = global::System.Threading.Interlocked.CompareExchange(ref layoutChangedHandler, updated, comparand);
                } while ((object)handler != (object)comparand); }
        }

        public MainForm(AppSettings appSettings, CrosshairOverlay crosshairOverlay, GammaController gammaController, global::App2.CrosshairOverlayForm overlayForm)
        {
            // Collections and timers are created before anything that might use them during
            // layout.
            textHints = new ToolTip { ShowAlways = true };
            navButtons = new System.Collections.Generic.List<SegmentButton>();
            pageCache = new System.Collections.Generic.Dictionary<string, ContentPage>();
            pageBaseLeft = new System.Collections.Generic.Dictionary<Control, int>();
            timerResolution = new global::App2.TimerResolution();
            memoryTimer = new System.Windows.Forms.Timer();
            // Holds the top strip and its buttons so PositionButtons can place them whenever the
            // strip resizes.
            WindowButtonLayout buttons = new WindowButtonLayout();
            buttons.mainForm = this;
            settings = appSettings; crosshair = crosshairOverlay; gamma = gammaController; overlay = overlayForm;
            motion = new MotionController(this) { Economical = appSettings.EconomicalInterface };
            this.WireEvents(); statisticsWorker = new System.ComponentModel.BackgroundWorker();
            statisticsWorker.DoWork += this.RunStatisticsWork; statisticsWorker.RunWorkerCompleted += this.OnStatisticsCompleted;
            // The statistics refresh runs every 4 s in the economical interface and every 1 s
            // otherwise.
            statisticsTimer = new System.Windows.Forms.Timer { Interval = appSettings.EconomicalInterface ? 4000 : 1000 };
            // Layout stays suspended until ResumeLayout further down. With FormBorderStyle.None
            // there is no system frame, so the top strip acts as the title bar and the grips
            // provide resizing.
            statisticsTimer.Tick += this.OnRefreshRequested; SuspendLayout(); Text = StringTable.GetCachedString237(); ClientSize = new Size(1100, 760); MinimumSize = new Size(600, 500); BackColor = BackgroundColor; ForeColor = TextMain; Font = FontLoader.GetFont(9.5F, FontStyle.Regular); AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true; KeyPreview = true;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = global::System.Drawing.Icon.ExtractAssociatedIcon(global::System.Windows.Forms.Application.ExecutablePath); } catch { }

            buttons.top = new CardPanel { Dock = DockStyle.Top, Height = 112, BackColor = BackgroundColor };
            global::TweakGuard.SpinnerView logo = new global::TweakGuard.SpinnerView { AccessibleName = StringTable.LoadText413(), Location = new Point(24, 14), Size = new Size(66, 30), BackColor = buttons.top.BackColor };
            global::TweakGuard.LogoView title = new global::TweakGuard.LogoView { AccessibleName = StringTable.GetCachedString237(), Location = new Point(98, 12), Size = new Size(124, 35), BackColor = buttons.top.BackColor };
            buttons.close = this.CreateButtonWithHeight(StringTable.LoadText414(), 44, 32);
            buttons.close.Glyph = WindowGlyph.Close; buttons.close.AccessibleName = StringTable.LoadText415(); buttons.close.Click += this.OnCloseRequested;
            buttons.min = this.CreateButtonWithHeight(StringTable.GetCachedString128(), 44, 32);
            buttons.min.Glyph = WindowGlyph.Minimize; buttons.min.AccessibleName = StringTable.LoadText416(); buttons.min.Click += this.OnMinimizeRequested;
            // The initial 900 width is temporary; LayoutNavButtons sets the real width and the
            // pill sizes.
            navigation = new PillStrip(motion, false) { Location = new Point(SectionCardPadding, 59), Size = new Size(900, 46), BackColor = buttons.top.BackColor, AccessibleName = StringTable.LoadText417() };
            buttons.preferences = this.CreateButtonWithHeight(StringTable.LoadText418(), 42, 32);
            buttons.preferences.AccessibleName = StringTable.LoadText419();
            buttons.preferences.Glyph = WindowGlyph.Settings; buttons.preferences.Click += this.OnAboutRequested;
            // Eight pages get a pill. The last key is the page HandleAction opens together with a
            // utility section.
            string[] pages = { StringTable.LoadText420(), StringTable.LoadText421(), StringTable.LoadText422(), StringTable.LoadText423(), StringTable.LoadText424(), StringTable.LoadText425(), StringTable.LoadText426(), StringTable.GetCachedString296() };
            foreach (string page in pages)
            {
                SegmentButton button = navigation.AddPill(page, 130, 42);
                button.SolidKeyboardFocus = true;
                navButtons.Add(button);
            }

            navigation.SelectedIndexChanged += this.OnNavigationChanged;
            buttons.top.Controls.Add(logo); buttons.top.Controls.Add(title); buttons.top.Controls.Add(buttons.close); buttons.top.Controls.Add(buttons.min); buttons.top.Controls.Add(buttons.preferences); buttons.top.Controls.Add(navigation);
            EventHandler topLayout = buttons.PositionButtons;
            // Called once right away so the buttons are placed before the first Resize event.
            buttons.top.Resize += topLayout; topLayout(buttons.top, EventArgs.Empty);

            // Pressing on the empty strip, the title or the logo starts a window drag.
            buttons.top.MouseDown += this.OnTitleMouseDown; title.MouseDown += this.OnTitleMouseDown; logo.MouseDown += this.OnTitleMouseDown;
            footer = new Label { Dock = DockStyle.Bottom, Height = 32, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = TextMuted, BackColor = Color.FromArgb(27, 27, 30), Font = FontLoader.GetFont(8.5F, FontStyle.Regular), Text = StringTable.LoadText427() };
            pageHost = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = BackgroundColor, Padding = new Padding(0, SectionCardPadding, 0, 0) };
            // Docking works from the most recently added control back, so the top strip and the
            // footer claim their edges first and the fill host gets what is left.
            Controls.Add(pageHost); Controls.Add(footer); Controls.Add(buttons.top);
            Resize += this.OnWindowResized; VisibleChanged += this.OnVisibilityChanged;
            pageHost.Resize += this.OnLayoutRefresh;
            this.CreateResizeGrips(); ResizeEnd += this.OnCardsRefresh;
            // A saved rectangle is clamped to the working area of the screen it is on, so a window
            // saved on a screen that has since shrunk still opens fully visible.
            if (!appSettings.WindowBounds.IsEmpty) { StartPosition = FormStartPosition.Manual; Bounds = FitRectangleToArea(appSettings.WindowBounds, Screen.FromRectangle(appSettings.WindowBounds).WorkingArea); }
            ResumeLayout(true);
            // Runs after ResumeLayout so it measures the final client width.
            this.LayoutNavButtons();
            Shown += this.HandleFirstShow;
            Disposed += this.OnFormDisposed;
        }

        private void OnCloseRequested(object sender, EventArgs e) { Close(); }
        private void OnMinimizeRequested(object sender, EventArgs e) { WindowState = FormWindowState.Minimized; }
        // The preferences button opens the settings page (ShowPage builds it for any key that is
        // not a page of its own, and this one is its heading) and drops a menu of the other pages
        // that have no nav button: the name generator, the log and about. A second click or a pick
        // closes the menu.
        private Panel preferencesMenu;
        /// <summary>
        /// Each click first shows the settings page, which returns at once if that page is already
        /// current. The menu is created on first use, and later clicks only move it and toggle its
        /// visibility.
        /// </summary>
        private void OnAboutRequested(object sender, EventArgs e)
        {
            this.ShowPage(StringTable.LoadText419());
            Control button = (Control)sender;
            if (preferencesMenu == null)
            {
                preferencesMenu = new Panel { Visible = false, Size = new Size(220, 3 * 44), BackColor = Color.FromArgb(29, 29, 32) };
                // Docked to the top, the item added last sits highest, so they are added bottom up.
                foreach (string key in new[] { StringTable.LoadText433(), StringTable.LoadText432(), StringTable.LoadText431() })
                {
                    // The foreach variable is fresh on each pass, so each item's handler opens its
                    // own key.
                    Button item = CreateMenuButton(key); item.Click += delegate { preferencesMenu.Hide(); this.ShowPage(key); };
                    preferencesMenu.Controls.Add(item);
                }
                Controls.Add(preferencesMenu);
            }
            // Setting X to button.Width minus the menu width lines the menu's right edge up with
            // the button's right edge, directly below it. For example, with a 42-wide button and a
            // 220-wide menu the offset is -178.
            preferencesMenu.Location = PointToClient(button.PointToScreen(new Point(button.Width - preferencesMenu.Width, button.Height)));
            preferencesMenu.Visible = !preferencesMenu.Visible; preferencesMenu.BringToFront();
        }
        /// <summary>
        /// selectingPage is set while ShowPage itself selects a pill, which prevents a second,
        /// re-entrant page switch.
        /// </summary>
        private void OnNavigationChanged(object sender, EventArgs e) { if (!selectingPage) this.ShowPage(navigation.SelectedText); }
        private void OnWindowResized(object sender, EventArgs e) { this.LayoutNavButtons(); this.OnVisibilityChanged(sender, e); }
        // PollStatistics stops the timer by itself while the window is hidden or minimized; it is
        // started again here once the window can be seen and its first page exists.
        private void OnVisibilityChanged(object sender, EventArgs e)
        {
            // Polls once immediately so the figures are fresh, rather than waiting a full
            // interval.
            if (Visible && WindowState != FormWindowState.Minimized && content != null && !statisticsTimer.Enabled) { this.PollStatistics(); statisticsTimer.Start(); }
        }
        // A PageWrapper sizes the page it holds; the unwrapped page follows the host here.
        private void OnLayoutRefresh(object sender, EventArgs e)
        {
            foreach (ContentPage page in pageCache.Values) if (page.Viewport == null) page.Size = pageHost.ClientSize;
            this.CenterContent();
        }
        /// <summary>
        /// Bounds are saved at the end of each move or resize, not on every intermediate step.
        /// </summary>
        private void OnCardsRefresh(object sender, EventArgs e) { this.SaveWindowBounds(); }
        // Posted by WndProc on WM_DPICHANGED. Form.DpiChanged and DpiChangedAfterParent exist only
        // from .NET 4.7 (Mono's Windows Forms has neither), so the grips, which follow
        // ClientSizeChanged, are placed again from here.
        private void RefreshAll() { this.LayoutNavButtons(); this.OnLayoutRefresh(this, EventArgs.Empty); this.OnClientSizeChanged(EventArgs.Empty); }

        /// <summary>
        /// Bounds are saved on every close attempt. A user close with close-to-tray enabled is
        /// cancelled and sent to the tray instead. ExitApplication sets forceExit so its Close goes
        /// through, and other close reasons such as shutdown always proceed.
        /// </summary>
        protected override void OnFormClosing(global::System.Windows.Forms.FormClosingEventArgs e)
        {
            this.SaveWindowBounds();
            if (!forceExit && settings.CloseToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; this.MinimizeToTray(); return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops polling and hides the window before trimming the working set, then notifies
        /// MinimizedToTray subscribers.
        /// </summary>
        private void MinimizeToTray()
        {
            this.SaveWindowBounds(); statisticsTimer.Stop();
            ShowInTaskbar = false; this.Hide(); NativeMethods.TrimWorkingSet();
            if (layoutChangedHandler != null) layoutChangedHandler(this, global::System.EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing once the form is disposed. Otherwise it restores the saved, clamped bounds,
        /// loads the first page if none exists yet, and polls immediately before restarting the
        /// timer.
        /// </summary>
        public void RestoreWindow()
        {
            if (IsDisposed) return;
            ShowInTaskbar = true; WindowState = FormWindowState.Normal;
            if (!settings.WindowBounds.IsEmpty) Bounds = FitRectangleToArea(settings.WindowBounds, Screen.FromRectangle(settings.WindowBounds).WorkingArea);
            Show(); Activate(); this.EnsureContentLoaded(); this.PollStatistics(); statisticsTimer.Start();
        }
        public void ExitApplication() { forceExit = true; Close(); }

        /// <summary>
        /// Hotkeys belong to a window handle, so they are registered again each time a handle is
        /// created.
        /// </summary>
        protected override void OnHandleCreated(global::System.EventArgs e) { base.OnHandleCreated(e); this.RegisterHotkeys(); }
        protected override void OnHandleDestroyed(global::System.EventArgs e)
        {
            // All four ids are released while the handle is still valid.
            NativeMethods.UnregisterHotKey(Handle, 0x7D2); NativeMethods.UnregisterHotKey(Handle, 0x7DA); NativeMethods.UnregisterHotKey(Handle, 0x7DB); NativeMethods.UnregisterHotKey(Handle, 0x7D8); base.OnHandleDestroyed(e);
        }
        private void RegisterHotkeys()
        {
            // Earlier registrations of the same ids on this handle are cleared first so the new
            // keys from settings take their place.
            NativeMethods.UnregisterHotKey(Handle, 0x7D2); NativeMethods.UnregisterHotKey(Handle, 0x7DA); NativeMethods.UnregisterHotKey(Handle, 0x7DB); NativeMethods.UnregisterHotKey(Handle, 0x7D8);
            bool reticle = NativeMethods.RegisterHotKey(Handle, 0x7D2, 0, (uint)settings.GammaKey);
            bool overlayKey = NativeMethods.RegisterHotKey(Handle, 0x7DA, 0, (uint)settings.OverlayKey);
            // Only this key uses modifier 2, which is MOD_CONTROL in the Win32 RegisterHotKey API;
            // the other three take no modifier.
            bool panel = NativeMethods.RegisterHotKey(Handle, 0x7DB, 2u, (uint)settings.FullPanelKey);
            bool interactionRules = NativeMethods.RegisterHotKey(Handle, 0x7D8, 0, (uint)settings.InteractionKey);
            // True only when all four keys registered, so a single key already taken elsewhere
            // makes it false.
            hotkeysReady = reticle && overlayKey && panel && interactionRules;
        }

        /// <summary>
        /// Creates one thin panel per edge, each with its own handler that shares the layout's drag
        /// state (origin, initial bounds, edges being dragged). The grips are brought to the front
        /// so docked content does not cover them. They are placed now and again on every
        /// ClientSizeChanged.
        /// </summary>
        private void CreateResizeGrips()
        {
            ResizeGripLayout layout = new ResizeGripLayout();
            layout.mainForm = this;
            EdgeFlags[] edges = new[] { EdgeFlags.Left, EdgeFlags.Top, EdgeFlags.Right, EdgeFlags.Bottom };
            layout.grips = new global::System.Windows.Forms.Panel[edges.Length];
            layout.origin = Point.Empty; layout.initial = Rectangle.Empty; layout.dragging = default(EdgeFlags);
            for (int index = 0; index < edges.Length; index++)
            {
                ResizeGripHandler handler = new ResizeGripHandler();
                handler.parent = layout;
                handler.edge = edges[index];
                handler.grip = new global::System.Windows.Forms.Panel { BackColor = Color.FromArgb(12, 12, 13), TabStop = false };
                layout.grips[index] = handler.grip; Controls.Add(handler.grip); handler.grip.BringToFront();
                handler.grip.MouseMove += handler.UpdateCursor;
                handler.grip.MouseDown += handler.BeginDrag;
                handler.grip.MouseUp += handler.EndDragCapture;
                handler.grip.MouseCaptureChanged += handler.FinishDrag;
            }
            layout.place = layout.LayoutGrips;
            ClientSizeChanged += layout.place; layout.place(this, EventArgs.Empty);
        }
        /// <summary>
        /// On the top and bottom grips, a pointer within the DPI-scaled 12-pixel band at either end
        /// adds a corner bit: 1 near the left end and 4 near the right end. For example, with a
        /// band of 12 and width 1100, X = 5 adds 1, X = 1090 adds 4 and X = 500 leaves the edge
        /// unchanged. Side grips return their edge as is.
        /// </summary>
        private EdgeFlags HitTestEdge(EdgeFlags edge, Point location)
        {
            switch (edge)
            {
                case EdgeFlags.Top:
                case EdgeFlags.Bottom:
                    int edgeBand = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 12);
                    return (EdgeFlags)((int)edge | (location.X < edgeBand ? 1 : location.X >= ClientSize.Width - edgeBand ? 4 : 0));
                default: return edge;
            }
        }
        /// <summary>
        /// Starts from the bounds captured at drag start plus the total pointer delta. Only the
        /// dragged edges move, and each stops where width or height would fall below MinimumSize.
        /// For example, with left 100, right 800, minimum width 600 and delta.X +300 on the left
        /// edge, left becomes min(200, 400) = 200.
        /// </summary>
        private void ResizeWindow(Rectangle bounds, EdgeFlags edges, Point delta)
        {
            int left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom;
            if ((edges & EdgeFlags.Left) != 0) left = System.Math.Min(right - MinimumSize.Width, left + delta.X);
            if ((edges & EdgeFlags.Right) != 0) right = System.Math.Max(left + MinimumSize.Width, right + delta.X);
            if ((edges & EdgeFlags.Top) != 0) top = System.Math.Min(bottom - MinimumSize.Height, top + delta.Y);
            if ((edges & EdgeFlags.Bottom) != 0) bottom = System.Math.Max(top + MinimumSize.Height, bottom + delta.Y);
            Rectangle rectangle = Rectangle.FromLTRB(left, top, right, bottom);
            // Bounds is assigned only when it changes, which avoids a layout pass for a mouse move
            // that changes nothing.
            if (rectangle != Bounds) Bounds = rectangle;
        }
        /// <summary>
        /// Shrinks the rectangle to fit the area, then slides it inside. For example, bounds (1800,
        /// 100, 600×500) in area (0, 0, 1920×1040) keeps width 600 and gets X = max(0, min(1800,
        /// 1320)) = 1320; Y stays 100.
        /// </summary>
        internal static Rectangle FitRectangleToArea(Rectangle bounds, Rectangle area)
        {
            int width = System.Math.Min(bounds.Width, area.Width);
            int height = System.Math.Min(bounds.Height, area.Height);
            return new Rectangle(
                System.Math.Max(area.Left, System.Math.Min(bounds.X, area.Right - width)),
                System.Math.Max(area.Top, System.Math.Min(bounds.Y, area.Bottom - height)),
                width, height);
        }
        /// <summary>
        /// Only a visible window in the normal state is recorded, so minimized or maximized
        /// geometry never overwrites the saved bounds.
        /// </summary>
        private void SaveWindowBounds()
        { if (Visible && WindowState == FormWindowState.Normal) settings.WindowBounds = Bounds; }

        protected override void WndProc(ref global::System.Windows.Forms.Message m)
        {
            // WM_HOTKEY carries the registered id in WParam; each id maps to one action.
            if (m.Msg == 0x0312)
            {
                if (m.WParam.ToInt32() == 0x7D2) this.ToggleGamma();
                if (m.WParam.ToInt32() == 0x7DA) overlay.ToggleOverlay(NativeMethods.GetForegroundWindow());
                if (m.WParam.ToInt32() == 0x7DB) this.RenderSupport();
                if (m.WParam.ToInt32() == 0x7D8) overlay.TakeFocus();
            }
            base.WndProc(ref m);
            // After WM_DPICHANGED has been processed, RefreshAll is posted rather than called, so
            // it runs once the new size and scale are in place.
            if (m.Msg == 0x02E0 && IsHandleCreated && !Disposing) BeginInvoke(new global::System.Windows.Forms.MethodInvoker(this.RefreshAll));
        }
        /// <summary>
        /// Clamps the starting bounds to the current screen's working area before the window first
        /// appears.
        /// </summary>
        protected override void OnLoad(global::System.EventArgs e) { base.OnLoad(e); Bounds = FitRectangleToArea(Bounds, Screen.FromRectangle(Bounds).WorkingArea); }
        private void HandleFirstShow(object sender, global::System.EventArgs e)
        {
            // The overlay is updated whichever path is taken.
            if (settings.StartMinimized) this.MinimizeToTray();
            else { this.EnsureContentLoaded(); this.PollStatistics(); statisticsTimer.Start(); }
            crosshair.UpdateOverlay();
        }
        private void EnsureContentLoaded() { if (content == null) this.ShowPage(StringTable.LoadText420()); }
        /// <summary>
        /// Acts as a toggle. When shown and not minimized, it remembers the foreground window, goes
        /// to the tray and hands focus back to that window, unless it was this form. Otherwise it
        /// restores the window.
        /// </summary>
        private void RenderSupport()
        {
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                previousWindow = NativeMethods.GetForegroundWindow();
                this.MinimizeToTray();
                if (previousWindow != IntPtr.Zero && previousWindow != Handle)
                    NativeMethods.SetForegroundWindow(previousWindow);
                return;
            }
            this.RestoreWindow();
        }
        private void ToggleGamma()
        { if (gamma.Requested) gamma.Reset(); else gamma.ApplyRequest(settings); }
        /// <summary>
        /// Needs at least one nav button, since it reads navButtons[0] and takes a Max over the
        /// list. It fits as many columns of the widest label (at least 82 scaled) as the width
        /// allows, then balances the rows. For example, 8 buttons with room for 3 columns give 3
        /// rows with 2 per row plus 1 for the first 2 rows, which makes 3, 3, 2.
        /// </summary>
        private void LayoutNavButtons()
        {
            TextWidthMeasurer measurer = new TextWidthMeasurer();
            if (navigation == null) return;
            measurer.dpi = DrawingHelpers.GetDpi(this);
            int available = Math.Max(1, ClientSize.Width - 2 * navigation.Left);
            int gap = navButtons[0].Margin.Right;
            int preferred = Math.Max(DrawingHelpers.ScaleByDpi(measurer.dpi, 82), navButtons.Max(new Func<SegmentButton, int>(measurer.MeasureLabelWidth)));
            int columns = Math.Max(1, Math.Min(navButtons.Count, available / (preferred + gap)));
            int rows = (navButtons.Count + columns - 1) / columns;
            // Spreading the buttons as evenly as possible avoids a last row with a single button;
            // 8 buttons in 7 columns give 2 rows of 4.
            int baseColumns = navButtons.Count / rows, remainder = navButtons.Count % rows;
            int rowHeight = navButtons[0].Height + navButtons[0].Margin.Bottom;
            navigation.SuspendLayout();
            navigation.Width = available; navigation.Height = rows * rowHeight;
            // The top strip grows or shrinks to the pill rows plus a small scaled margin.
            navigation.Parent.Height = navigation.Bottom + DrawingHelpers.ScaleByDpi(measurer.dpi, 5);
            int buttonIndex = 0;
            for (int row = 0; row < rows; row++)
            {
                int rowColumns = baseColumns + (row < remainder ? 1 : 0);
                for (int column = 0; column < rowColumns; column++)
                {
                    // Integer edges make the columns fill exactly the available width. For
                    // example, 1000 split into 3 gives edges 0, 333, 666 and 1000, so widths of
                    // 333, 333 and 334, each less the gap.
                    int left = column * available / rowColumns;
                    int right = (column + 1) * available / rowColumns;
                    navButtons[buttonIndex++].Width = Math.Max(1, right - left - gap);
                }
            }
            navigation.ResumeLayout(true);
            navigation.PerformLayout();
        }
        private void ShowPage(string key)
        {
            // Asking for the page already shown does nothing.
            if (content != null && !content.IsDisposed && Equals(content.Tag, key)) return;

            System.Diagnostics.Stopwatch switchWork = System.Diagnostics.Stopwatch.StartNew();
            if (content != null && !content.IsDisposed)
            {
                // The old page's tween is finished and any open dropdown is closed before it is
                // hidden, so neither is left running or floating over the new page.
                motion.FinishTween(content);
                if (StyledComboBox.AnyDropDownOpen) ClearDroppedDowns(content);
                // A wrapped page is hidden through its viewport, which holds it.
                if (content.Viewport == null) content.Hide(); else content.Viewport.Hide();
            }
            pageHost.SuspendLayout();
            selectingPage = true;
            // The finally block clears the flag even if selection throws, so later pill clicks
            // still switch pages.
            try { navigation.SelectByCaption(key); }
            finally { selectingPage = false; }

            ContentPage built;
            // A cached page is reused as is; TryGetValue leaves built null when nothing is cached,
            // and that null is checked further down.
            if (pageCache.TryGetValue(key, out built))
            {
                content = built;
            }
            else
            {
                PageRefreshHandler refresh = new PageRefreshHandler();
                refresh.mainForm = this;
                content = new ContentPage(BackgroundColor) { Visible = false, Padding = new Padding(SectionSidePadding, 20, SectionSidePadding, 24), Tag = key };
                content.Size = pageHost.ClientSize;
                refresh.page = content;
                content.Resize += refresh.RefreshIfCurrent;
                pageCache[key] = content;

                // Every page except one is put inside a PageWrapper; that one is added to the host
                // directly.
                bool activityAware = key != StringTable.LoadText426();
                if (activityAware) pageHost.Controls.Add(new global::Checklist.PageWrapper(content) { Visible = false });
                else pageHost.Controls.Add(content);
                // The first page has its own builder; every other key goes to the ShowPage
                // overload that fills a given page.
                if (key == StringTable.LoadText420()) this.BuildOverviewPage();
                else this.ShowPage(content, key);
                // Records each child's Left as it was right after building.
                foreach (Control child in content.Controls) pageBaseLeft[child] = child.Left;
            }
            content.Show();
            if (content.Viewport == null) content.BringToFront();
            else { content.Viewport.Show(); content.Viewport.BringToFront(); content.Viewport.ResetScroll(); }
            this.CenterContent();
            pageHost.ResumeLayout(true);

            // A local copy is captured by the tween so the animation keeps targeting this page
            // even if content later changes.
            ContentPage next = content; next.Invalidate();
            if (next.HeadingParts != null)
                motion.StartTween(next, 5F, 0F, 140, v => next.SetHeadingOffset(v));
            // Only a page taken from the cache refreshes on show; a page just built is already
            // current.
            if (ReferenceEquals(built, next) && next.RefreshOnShow != null)
                next.RefreshOnShow();
            switchWork.Stop();
            // The time of the whole switch, including any build, is kept in lastPageSwitchMs.
            lastPageSwitchMs = switchWork.ElapsedMilliseconds;
        }
    }
}
