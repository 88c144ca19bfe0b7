/*
 * Builds the main window's content pages and keeps them laid out and fed with live statistics.
 * ShowPage picks a page key and either hands a build method straight to a PageBuilder or runs a
 * slow read on a BackgroundWorker through LoadInBackground. Cached pages are dropped and rebuilt
 * through ReleasePage and RemoveCachedPage. CenterContent shifts undocked controls using the base
 * left positions stored in pageBaseLeft. Samples go from PollStatistics through the statistics
 * worker to OnStatisticsSampled, which updates the footer and, on the overview page, forwards each
 * sample to overviewUpdater.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;
using TweakGuard;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Puts a placeholder label on the page first, so the page shows something while a build or
        /// load is pending, then dispatches on the exact (ordinal, case-sensitive) page name. Three
        /// keys read data off the UI thread, with the result going to builder.ready (SetBuild) or
        /// ShowItems and any exception going to ShowBuildError. The other known keys pass a build
        /// method directly to ready. Any name that matches none of them falls through to
        /// BuildSettingsPage.
        /// </summary>
        private void ShowPage(ContentPage page, string name)
        {
            var builder = new PageBuilder();
            builder.page = page;
            builder.name = name;
            builder.mainForm = this;
            builder.message = AddLabel(builder.page, StringTable.LoadText428(), 15, 19, TextMuted, 9.5f);
            // The page name is part of the placeholder's accessible name, so each page's loading
            // label can be told apart.
            builder.message.AccessibleName = StringTable.LoadText429() + builder.name + StringTable.LoadText430();
            builder.build = null;
            builder.queued = false;
            builder.afterPaint = null;
            // Keeping the subscribed paint handler in a field lets the builder reach the same
            // delegate later.
            builder.afterPaint = builder.OnPagePaint;
            builder.page.Paint += builder.afterPaint;
            builder.ready = builder.SetBuild;
            System.Action<System.Exception> failed = builder.ShowBuildError;
            // Captures the config path at the time the build starts, so the builder keeps the
            // value from that moment.
            builder.savedPath = settings.ConfigPath;
            string key = builder.name;
            if (key == StringTable.LoadText423()) LoadInBackground<System.Action>(builder.page, builder.CreateProfileRestore, builder.ready, failed);
            else if (key == StringTable.LoadText424()) LoadInBackground<System.Action>(builder.page, builder.CreateDefinitionRestore, builder.ready, failed);
            else if (key == StringTable.LoadText425()) LoadInBackground<List<SettingDefinition>>(builder.page, TweakService.GetAllTweaks, builder.ShowItems, failed);
            else if (key == StringTable.LoadText421()) builder.ready(BuildCrosshairPage);
            else if (key == StringTable.LoadText422()) builder.ready(BuildMainPage);
            else if (key == StringTable.LoadText426()) builder.ready(AttachWaveView);
            else if (key == StringTable.GetCachedString296()) builder.ready(BuildUtilityPage);
            else if (key == StringTable.LoadText431()) builder.ready(BuildGeneratorPage);
            else if (key == StringTable.LoadText432()) builder.ready(BuildLogPage);
            else if (key == StringTable.LoadText433()) builder.ready(BuildAboutPage);
            else builder.ready(BuildSettingsPage);
        }

        /// <summary>
        /// Skips sampling while the form is hidden or minimized. In that case it stops the timer
        /// and completes all running animations, and this method never restarts the timer.
        /// Otherwise it starts the worker only if it is idle, so a tick that arrives during a
        /// sample is dropped rather than queued. The worker argument is true when economical mode
        /// is off or when the overview page is current. It is false only on other pages with
        /// economical mode on.
        /// </summary>
        private void PollStatistics()
        {
            if (!Visible || WindowState == FormWindowState.Minimized) { statisticsTimer.Stop(); motion.FinishAll(); }
            else if (!statisticsWorker.IsBusy) statisticsWorker.RunWorkerAsync(!settings.EconomicalInterface || object.Equals(content?.Tag, StringTable.LoadText420()));
        }

        /// <summary>
        /// Disposes the statistics worker unconditionally, while systemMonitor is null-checked
        /// because it may never have been created.
        /// </summary>
        private void AppSettings()
        {
            statisticsWorker.Dispose();
            systemMonitor?.Dispose();
        }

        private void OnStatisticsSampled(global::App2.SystemSample sample)
        {
            // A sample may come without memory data; only a non-null value replaces memoryLive.
            if (sample.Memory != null)
            {
                memoryLive = sample.Memory;
                // The memoryChanged callback fires only while memoryMeasured is still false, and
                // only when a callback is set.
                if (!memoryMeasured && memoryChanged != null) memoryChanged();
            }
            // CPU and RAM are always present. Disk and GPU are nullable; a missing value shows a
            // placeholder string instead of a number and its unit text. All four numbers share one
            // format string.
            string text = StringTable.LoadText434() + sample.Cpu.ToString(StringTable.GetCachedString23()) + StringTable.LoadText435() + sample.Ram.ToString(StringTable.GetCachedString23()) + StringTable.LoadText436() + (sample.Disk != null ? sample.Disk.Value.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438() : StringTable.LoadText437()) + StringTable.LoadText439() + (sample.Gpu != null ? sample.Gpu.Value.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438() : StringTable.LoadText437());
            // Assigns only when the text differs, which avoids a relayout and repaint of the
            // footer on every identical sample.
            if (footer.Text != text) footer.Text = text;
            // Convert.ToString turns a null Tag into an empty string, so a page without a tag
            // never matches the overview key. Samples reach overviewUpdater only while the
            // overview page is shown.
            if (content != null && System.Convert.ToString(content.Tag) == StringTable.LoadText420() && overviewUpdater != null)
                overviewUpdater(sample);
        }

        /// <summary>
        /// Forces a fresh build of a page. Removing the cached entry first means the cache no
        /// longer holds the old page when ShowPage runs for the same name.
        /// </summary>
        private void ReleasePage(string name)
        {
            this.RemoveCachedPage(name);
            this.ShowPage(name);
        }

        /// <summary>
        /// Does nothing when the name is not cached. Otherwise it drops the cache entry, forgets
        /// the stored base left of each direct child, and disposes the page.
        /// </summary>
        private void RemoveCachedPage(string name)
        {
            if (pageCache.TryGetValue(name, out var page))
            {
                pageCache.Remove(name);
                // Only the page's direct children are removed from pageBaseLeft; entries for
                // nested controls stay in the dictionary.
                foreach (System.Windows.Forms.Control control in page.Controls)
                {
                    pageBaseLeft.Remove(control);
                }
                // A page with a Viewport disposes the viewport instead of itself; in WinForms,
                // disposing a control also disposes its child controls.
                if (page.Viewport == null) page.Dispose();
                else page.Viewport.Dispose();
            }
        }

        /// <summary>
        /// Walks the whole control tree depth-first and closes every combo box whose list is open,
        /// including combo boxes nested inside panels.
        /// </summary>
        private static void ClearDroppedDowns(System.Windows.Forms.Control parent)
        {
            foreach (System.Windows.Forms.Control child in parent.Controls)
            {
                if (child is System.Windows.Forms.ComboBox combo && combo.DroppedDown) combo.DroppedDown = false;
                if (child.HasChildren) ClearDroppedDowns(child);
            }
        }

        /// <summary>
        /// Runs read in the worker's DoWork and passes its result to present, or the exception to
        /// failed, from RunWorkerCompleted. When the worker is started from the UI thread, that
        /// completion runs back on the UI thread. The loader object holds the target, the callbacks
        /// and the worker together for the lifetime of the job.
        /// </summary>
        private static void LoadInBackground<T>(System.Windows.Forms.Control target, Func<T> read, System.Action<T> present, System.Action<Exception> failed)
        {
            var loader = new BackgroundLoader<T>();
            loader.target = target;
            loader.read = read;
            loader.present = present;
            loader.failed = failed;
            loader.worker = new System.ComponentModel.BackgroundWorker();
            loader.worker.DoWork += loader.OnDoWork;
            loader.worker.RunWorkerCompleted += loader.OnWorkCompleted;
            loader.worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns early when there is no content or it has no children. The utility and overview
        /// pages are never shifted.
        /// </summary>
        private void CenterContent()
        {
            if (content == null || content.Controls.Count == 0) return;
            string tag = System.Convert.ToString(content.Tag);
            if (tag == StringTable.GetCachedString296() || tag == StringTable.LoadText420()) return;
            // Example: with a client width of 1400 and a maximum content width of 1000, the offset
            // is (1400 - 1000) / 2 = 200. A page narrower than the cap gives a negative
            // difference, which Max clamps to 0.
            int offset = System.Math.Max(0, (content.ClientSize.Width - this.GetMaxContentWidth(content)) / 2);
            // On list-style pages, card grids, flow panels and text boxes keep their own position,
            // and only the other controls are centered.
            bool keepsLists = tag == StringTable.LoadText425() || tag == StringTable.LoadText424() || tag == StringTable.LoadText423() || tag == StringTable.LoadText432();
            foreach (System.Windows.Forms.Control control in content.Controls)
            {
                // Docked controls are placed by their dock style and are left alone.
                if (control.Dock != DockStyle.None) continue;
                if (keepsLists && (control is CardLayoutPanel || control is TweakCardGrid || control is System.Windows.Forms.FlowLayoutPanel || control is System.Windows.Forms.TextBox)) continue;
                // Controls with no recorded base left are not moved. Using the stored base keeps
                // repeated calls from adding the offset more than once.
                if (pageBaseLeft.TryGetValue(control, out int baseLeft)) control.Left = baseLeft + offset;
            }
        }

        /// <summary>
        /// Returns the smaller of the DPI-scaled SectionMaxWidth and the control's client width
        /// minus its horizontal padding, never less than 1. Example: with a scaled cap of 1000 and
        /// a client width of 800 with 20 px padding on each side, the result is 760.
        /// </summary>
        private int GetMaxContentWidth(System.Windows.Forms.Control control)
        {
            int maxWidth = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), SectionMaxWidth);
            return System.Math.Min(maxWidth, System.Math.Max(1, control.ClientSize.Width - control.Padding.Horizontal));
        }

        /// <summary>
        /// The body starts at the DPI-scaled SectionBodyTop. When heading parts exist, it moves
        /// down to 14 scaled pixels below the second part, whichever is lower. A non-null
        /// HeadingParts must have at least two entries.
        /// </summary>
        private int GetBodyTop(ContentPage page)
        {
            int top = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), SectionBodyTop);
            return page.HeadingParts == null ? top : System.Math.Max(top, page.HeadingParts[1].Bottom + DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 14));
        }

        /// <summary>
        /// One FiltersLayout handler reacts to the page's Resize and VisibleChanged, and to the
        /// viewport's size changes when there is a viewport. It runs once right away so the filters
        /// are placed before the first resize. The handler is returned so the caller can call it
        /// again or unsubscribe it.
        /// </summary>
        private EventHandler BindFilterLayout(ContentPage page, PillStrip category, System.Windows.Forms.FlowLayoutPanel filters, System.Windows.Forms.Control list, System.Action<int> sizeFilters)
        {
            var filtersLayout = new FiltersLayout();
            filtersLayout.page = page;
            filtersLayout.category = category;
            filtersLayout.filters = filters;
            filtersLayout.list = list;
            filtersLayout.sizeFilters = sizeFilters;
            filtersLayout.mainForm = this;
            filtersLayout.layout = filtersLayout.LayoutFilters;
            filtersLayout.page.Resize += filtersLayout.layout;
            filtersLayout.page.VisibleChanged += filtersLayout.layout;
            if (filtersLayout.page.Viewport != null) filtersLayout.page.Viewport.SizeChanged += filtersLayout.OnPageResized;
            filtersLayout.layout(filtersLayout.page, System.EventArgs.Empty);
            return filtersLayout.layout;
        }

        /// <summary>
        /// Builds into the current content page, so content must already be set. Heading, score
        /// card, specs card, action row and performance card are created first, and the click
        /// handlers are wired after that. Then the score is refreshed, overviewUpdater is set so
        /// sampled statistics reach the dashboard, and hardware specs load in the background.
        /// Layout and event hooks come last, and the method ends with an immediate poll so the page
        /// does not wait for the next timer tick.
        /// </summary>
        private void BuildOverviewPage()
        {
            var dashboard = new DashboardPage();
            dashboard.Owner = this;
            dashboard.page = content;
            this.AddHeading(StringTable.LoadText420(), StringTable.LoadText440(), null);
            dashboard.upper = new CardPanel { BackColor = BackgroundColor };
            dashboard.score = CreatePanel(300, 205, 10, 10); dashboard.upper.Controls.Add(dashboard.score);
            AddLabel(dashboard.score, StringTable.LoadText441(), 16, 14, TextMain, 11f);
            dashboard.scoreView = new global::App2.ValueGauge(motion) { Location = new System.Drawing.Point(16, 42), Size = new System.Drawing.Size(268, 108), ForeColor = TextMain, Font = FontLoader.GetFontByName(8f, StringTable.LoadText442()) };
            dashboard.scoreActions = new global::App2.SegmentedTabs(motion) { Location = new System.Drawing.Point(14, 153), Size = new System.Drawing.Size(272, 36) };
            dashboard.refresh = dashboard.scoreActions.AddTab(StringTable.GetCachedString321()); var copyScore = dashboard.scoreActions.AddTab(StringTable.LoadText443()); var saveReport = dashboard.scoreActions.AddTab(StringTable.LoadText444());
            dashboard.score.Controls.AddRange(new System.Windows.Forms.Control[] { dashboard.scoreView, dashboard.scoreActions });
            dashboard.specs = CreatePanel(650, 205, 320, 10); dashboard.upper.Controls.Add(dashboard.specs);
            AddLabel(dashboard.specs, StringTable.LoadText445(), 16, 12, TextMain, 11f);
            dashboard.names = new[] { StringTable.LoadText446(), StringTable.LoadText447(), StringTable.GetCachedString216(), StringTable.LoadText448(), StringTable.LoadText449(), StringTable.GetCachedString219(), StringTable.LoadText450() };
            dashboard.specValues = new System.Windows.Forms.Label[dashboard.names.Length];
            for (int i = 0; i < dashboard.names.Length; i++)
            {
                // Seven spec names in a three-column grid: index 4 gives column 1 and row 1, so x
                // = 16 + 210 = 226 and y = 44 + 52 = 96. Each value label sits SectionCardPadding
                // below its caption.
                int column = i % 3, row = i / 3, x = 16 + column * 210, y = 44 + row * 52;
                AddLabel(dashboard.specs, dashboard.names[i], x, y, TextMuted, 7.6f);
                dashboard.specValues[i] = AddLabel(dashboard.specs, StringTable.LoadText451(), x, y + SectionCardPadding, TextMain, 8.2f);
                // A fixed 195x32 size with ellipsis stops long hardware names from spilling into
                // the next column.
                dashboard.specValues[i].AutoSize = false;
                dashboard.specValues[i].Size = new System.Drawing.Size(195, 32);
                dashboard.specValues[i].AutoEllipsis = true;
            }

            dashboard.performance = CreatePanel(SectionMaxWidth, 285, 0, 309);
            dashboard.graphTitle = AddLabel(dashboard.performance, StringTable.LoadText452(), SectionCardPadding, 14, TextMain, 11f);
            dashboard.hardware = this.CreateButton(StringTable.LoadText453(), 165);
            dashboard.hardware.Location = new System.Drawing.Point(482, 14);
            dashboard.performance.Controls.Add(dashboard.hardware);
            dashboard.hardware.Click += new System.EventHandler(this.OnExitClicked);
            dashboard.drivers = this.CreateButton(StringTable.GetCachedString302(), 96);
            dashboard.drivers.Location = new System.Drawing.Point(655, 14);
            dashboard.performance.Controls.Add(dashboard.drivers);
            dashboard.drivers.Click += new System.EventHandler(this.OnLoadSettingsClicked);
            dashboard.diagnostics = this.CreateButton(StringTable.LoadText454(), 144);
            dashboard.diagnostics.Location = new System.Drawing.Point(760, 14);
            dashboard.performance.Controls.Add(dashboard.diagnostics);
            dashboard.diagnostics.Click += new System.EventHandler(this.OnRefreshClicked);
            var optimize = this.CreateButton(StringTable.LoadText455(), 152); optimize.Click += new System.EventHandler(this.OnApplyDefaultsClicked);
            dashboard.gameMode = new ToggleButton { Text = StringTable.GetCachedString6(), BackColor = Panel, ForeColor = TextMain, Size = new System.Drawing.Size(171, 34), Font = FontLoader.GetFontByName(9f, StringTable.LoadText456()), Checked = settings.BackgroundResourceMode };
            dashboard.gameMode.CheckedChanged += new System.EventHandler(dashboard.OnModeToggled);
            var optimizeStack = this.CreateButton(StringTable.LoadText457(), 218); optimizeStack.BackColor = DrawingHelpers.Active; optimizeStack.ForeColor = BackgroundColor;
            var revertSystem = this.CreateButton(StringTable.LoadText458(), 213); revertSystem.ForeColor = System.Drawing.Color.FromArgb(247, 173, 177);
            dashboard.actions = CreatePanel(SectionMaxWidth, 66, 0, 0);
            dashboard.actionRow = new System.Windows.Forms.Panel { BackColor = Panel };
            dashboard.gameActions = new System.Windows.Forms.Control[] { dashboard.gameMode, optimizeStack, optimize, revertSystem };
            // These widths match the sizes given to the toggle and the three buttons above, in the
            // same order as gameActions. Both arrays must stay in step.
            dashboard.gameActionWidths = new int[] { 171, 218, 152, 213 };
            dashboard.actionRow.Controls.AddRange(dashboard.gameActions);
            dashboard.gameStatus = new global::Checklist.ChecklistPanel(motion) { BackColor = Panel, ForeColor = TextMain, Font = FontLoader.GetFontByName(8.5f, StringTable.LoadText456()) };
            dashboard.actions.Controls.AddRange(new System.Windows.Forms.Control[] { dashboard.actionRow, dashboard.gameStatus });
            dashboard.cpuLegend = AddLabel(dashboard.performance, StringTable.LoadText459(), SectionCardPadding, 42, System.Drawing.Color.FromArgb(124, 92, 230), 8f);
            dashboard.gpuLegend = AddLabel(dashboard.performance, StringTable.LoadText460(), 66, 42, System.Drawing.Color.FromArgb(190, 190, 198), 8f);
            dashboard.graph = new global::App2.UsageGraph { Location = new System.Drawing.Point(SectionCardPadding, 62), Size = new System.Drawing.Size(455, 178) };
            dashboard.performance.Controls.Add(dashboard.graph);
            dashboard.graphStart = AddLabel(dashboard.performance, StringTable.LoadText461(), SectionCardPadding, 244, TextMuted, 7.5f);
            dashboard.graphEnd = AddLabel(dashboard.performance, StringTable.LoadText462(), 430, 244, TextMuted, 7.5f);
            dashboard.cpu = CreateLabelPair(dashboard.performance, StringTable.LoadText463(), 500, 58);
            dashboard.ram = CreateLabelPair(dashboard.performance, StringTable.LoadText464(), 500, 101);
            dashboard.disk = CreateLabelPair(dashboard.performance, StringTable.LoadText465(), 500, 144);
            dashboard.gpu = CreateLabelPair(dashboard.performance, StringTable.LoadText466(), 500, 187);
            dashboard.processes = CreateLabelPair(dashboard.performance, StringTable.LoadText467(), 742, 58);
            var cores = CreateLabelPair(dashboard.performance, StringTable.LoadText468(), 742, 101);
            var disks = CreateLabelPair(dashboard.performance, StringTable.LoadText469(), 742, 144);
            // The cores and disks values show a placeholder text here and are not updated by this
            // method.
            cores.Text = StringTable.LoadText437(); disks.Text = StringTable.LoadText437();
            content.Controls.Add(dashboard.upper);
            content.Controls.Add(dashboard.actions);
            content.Controls.Add(dashboard.performance);

            dashboard.updateScore = dashboard.RefreshScore;
            dashboard.refresh.Click += new System.EventHandler(dashboard.OnUpdateScoreClicked);
            copyScore.Click += new System.EventHandler(this.OnShowSummaryClicked);
            dashboard.openOptimization = dashboard.OpenOptimization;
            saveReport.Click += new System.EventHandler(dashboard.OnGameModeOff);
            optimizeStack.Click += new System.EventHandler(dashboard.OnGameModeOn);
            revertSystem.Click += new System.EventHandler(dashboard.OnRescanClicked);

            dashboard.updateScore();
            // From here on, OnStatisticsSampled forwards each sample to ShowSnapshot while the
            // overview tag is current.
            overviewUpdater = dashboard.ShowSnapshot;
            // Spec loading runs on a worker. ShowSpecs receives the HardwareInfo, or
            // ShowSpecsError receives the exception, once it completes.
            LoadInBackground<global::App2.HardwareInfo>(dashboard.specs, global::App2.HardwareInfo.Load, dashboard.ShowSpecs, dashboard.ShowSpecsError);

            // Metric labels in fixed order: cpu, ram, disk, gpu, processes, cores, disks.
            dashboard.metrics = new System.Windows.Forms.Label[] { dashboard.cpu, dashboard.ram, dashboard.disk, dashboard.gpu, dashboard.processes, cores, disks };
            // Collected after the value labels were added, so IsSpecLabel decides which labels in
            // the specs card count as spec names.
            dashboard.specNames = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<System.Windows.Forms.Label>(dashboard.specs.Controls), dashboard.IsSpecLabel));
            dashboard.checklistOpen = settings.BackgroundResourceMode;
            // The checklist starts visible only when background resource mode is already on.
            dashboard.gameStatus.Visible = dashboard.checklistOpen;
            dashboard.stackOverview = dashboard.LayoutSections;
            dashboard.arrange = dashboard.LayoutDashboard;
            dashboard.readGameStatus = dashboard.RefreshGameStatusLayout;
            dashboard.syncGameMode = dashboard.SyncGameModeState;
            // The dashboard subscribes to form-level events, and DetachEvents is wired to the
            // page's Disposed event.
            GameModeUpdated += dashboard.syncGameMode;
            TimerUpdated += dashboard.readGameStatus;
            MemoryUpdated += dashboard.readGameStatus;
            dashboard.page.Disposed += new System.EventHandler(dashboard.DetachEvents);
            dashboard.page.Resize += new System.EventHandler(dashboard.OnPanelResized);
            dashboard.page.VisibleChanged += new System.EventHandler(dashboard.OnPageShown);
            // Runs the first layout and game mode sync before the first poll, so the first sample
            // lands on an arranged page.
            dashboard.arrange();
            dashboard.syncGameMode();
            this.PollStatistics();
        }

        /// <summary>
        /// Puts a muted caption at (x, y) and a right-aligned 70x24 value label 150 px to its
        /// right. The value's Tag holds its caption label so callers can reach the pair from the
        /// value alone. Only the value label is returned.
        /// </summary>
        private static System.Windows.Forms.Label CreateLabelPair(System.Windows.Forms.Control parent, string caption, int x, int y)
        {
            var title = AddLabel(parent, caption, x, y, TextMuted, 8f);
            var value = AddLabel(parent, StringTable.LoadText470(), x + 150, y, TextMain, 10f);
            value.AutoSize = false; value.Size = new System.Drawing.Size(70, 24); value.TextAlign = System.Drawing.ContentAlignment.TopRight; value.Tag = title;
            return value;
        }

        private void SetCrosshairColor(System.Drawing.Color color)
        {
            // Rebuilding from R, G and B alone gives alpha 255, so any alpha in the chosen color
            // is dropped.
            settings.Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            // The setting is saved first, and then the overlay is redrawn from the stored value.
            settings.SaveAndNotify();
            crosshair.UpdateOverlay();
        }

        /// <summary>
        /// Builds into the current content page. A fixed 920x554 layout panel holds the action
        /// buttons, a style picker menu, a settings card and a preview card. The card has style
        /// buttons, color swatches, hex entry, four sliders and an outline box. Its controls follow
        /// settings.Changed and the overlay's visibility through SyncControls, and DetachEvents is
        /// wired to the card's Disposed event. The layout is added to the page last and is sized
        /// from the page width.
        /// </summary>
        private void BuildCrosshairPage()
        {
            var crosshairPage = new CrosshairPage();
            crosshairPage.Owner = this;
            crosshairPage.page = content;
            crosshairPage.layout = new CardPanel { Size = new System.Drawing.Size(920, 554), BackColor = BackgroundColor };
            this.AddHeading(StringTable.LoadText421(), StringTable.LoadText471(), crosshairPage.layout);
            crosshairPage.choose = this.CreateButton(StringTable.LoadText472(), 165);
            crosshairPage.toggle = this.CreateButton(StringTable.GetCachedString38(), 187); crosshairPage.toggle.Click += new System.EventHandler(this.OnToggleCrosshairClicked);
            var remove = this.CreateButton(StringTable.LoadText473(), 172); remove.Click += new System.EventHandler(this.OnSaveClicked);
            // A wrapping flow panel lets the three buttons move to a new line when the width is
            // too small, and each button keeps a 9 px right and 8 px bottom margin.
            crosshairPage.crosshairActions = new System.Windows.Forms.FlowLayoutPanel { Location = new System.Drawing.Point(0, SectionBodyTop), BackColor = BackgroundColor, WrapContents = true };
            foreach (var button in new[] { crosshairPage.choose, crosshairPage.toggle, remove })
            {
                button.Margin = new System.Windows.Forms.Padding(0, 0, 9, 8);
                crosshairPage.crosshairActions.Controls.Add(button);
            }

            crosshairPage.layout.Controls.Add(crosshairPage.crosshairActions);
            crosshairPage.state = AddLabel(crosshairPage.layout, StringTable.GetCachedString38(), 2, 0, TextMuted, 8.7f);

            crosshairPage.picker = new System.Windows.Forms.ContextMenuStrip { BackColor = Panel, ForeColor = TextMain, ShowImageMargin = false, Font = FontLoader.GetFontByName(9f, StringTable.LoadText456()) };
            crosshairPage.entries = new List<System.Windows.Forms.ToolStripMenuItem>();
            // The drop-down menu lists only the first four styles, then a saved-drawing item and
            // one more item with its own click handler. Each style item keeps its style name in
            // Tag for its handler.
            foreach (var style in CrosshairOverlay.Styles.Take(4))
            {
                var itemHandler = new CrosshairMenuItemHandler();
                itemHandler.Owner = crosshairPage;
                itemHandler.item = new System.Windows.Forms.ToolStripMenuItem(style) { Tag = style };
                itemHandler.item.Click += new System.EventHandler(itemHandler.OnClick);
                crosshairPage.picker.Items.Add(itemHandler.item);
                crosshairPage.entries.Add(itemHandler.item);
            }

            crosshairPage.savedDrawing = new System.Windows.Forms.ToolStripMenuItem(StringTable.LoadText474());
            crosshairPage.savedDrawing.Click += new System.EventHandler(this.OnCrosshairPreviewClicked);
            crosshairPage.picker.Items.Add(crosshairPage.savedDrawing);
            crosshairPage.picker.Items.Add(StringTable.LoadText475(), null, new System.EventHandler(this.OnCrosshairHideClicked));
            crosshairPage.choose.Click += new System.EventHandler(crosshairPage.OnPickerOpening);
            crosshairPage.layout.Disposed += new System.EventHandler(crosshairPage.DisposePicker);

            // The settings card and the preview card are both 438x444; the preview starts at x =
            // 482, leaving a 44 px gap.
            crosshairPage.card = CreatePanel(438, 444, 0, 0); crosshairPage.preview = CreatePanel(438, 444, 482, 0);
            crosshairPage.layout.Controls.Add(crosshairPage.card); crosshairPage.layout.Controls.Add(crosshairPage.preview);
            AddLabel(crosshairPage.card, StringTable.LoadText476(), 20, 16, TextMain, 14f); AddLabel(crosshairPage.card, StringTable.LoadText477(), 218, 16, TextMain, 14f);

            var styles = CrosshairOverlay.Styles;
            // Six labels are indexed by style position, so Styles must not have more than six
            // entries.
            var names = new[] { StringTable.LoadText478(), StringTable.LoadText479(), StringTable.LoadText480(), StringTable.LoadText481(), StringTable.LoadText482(), StringTable.LoadText474() };
            crosshairPage.styleButtons = new List<StyleButton>();
            for (int i = 0; i < styles.Length; i++)
            {
                var styleHandler = new CrosshairStyleButtonHandler();
                styleHandler.Owner = crosshairPage;
                // Two columns of style buttons, 98 px apart, and rows 33 px apart. Index 3 lands
                // at (118, 83). Indexes 2 and 4 are 92 wide and the rest are 74. Tag holds the
                // style value for the click handler.
                styleHandler.button = new StyleButton { Text = names[i], Tag = styles[i], FilledSelection = false, Size = new System.Drawing.Size(i == 2 || i == 4 ? 92 : 74, 30), Location = new System.Drawing.Point(20 + (i % 2) * 98, 50 + (i / 2) * 33) };
                styleHandler.button.Click += new System.EventHandler(styleHandler.OnClick);
                crosshairPage.styleButtons.Add(styleHandler.button);
                crosshairPage.card.Controls.Add(styleHandler.button);
            }

            crosshairPage.color = this.CreateButton(StringTable.LoadText483(), 96); crosshairPage.color.Location = new System.Drawing.Point(318, 12); crosshairPage.color.Click += new System.EventHandler(this.OnPickColorClicked); crosshairPage.card.Controls.Add(crosshairPage.color);
            var colors = new[] { System.Drawing.Color.Red, System.Drawing.Color.FromArgb(255, 242, 0), System.Drawing.Color.FromArgb(0, 255, 26), System.Drawing.Color.White, System.Drawing.Color.FromArgb(238, 0, 255), System.Drawing.Color.FromArgb(0, 149, 255) };
            crosshairPage.swatches = new List<System.Windows.Forms.Button>();
            // Six 26 px swatches step by 32 px from x = 218 (218, 250, ..., 378), leaving 6 px
            // between them.
            int swatchX = 218;
            foreach (var swatchColor in colors)
            {
                var colorHandler = new CrosshairColorHandler();
                colorHandler.Owner = crosshairPage;
                // The swatch's Tag carries its color to the click handler. The accessible name
                // comes from ColorTranslator.ToHtml, which gives a name for named colors such as
                // White and a hex code for the others.
                colorHandler.button = new AnimatedButton { Location = new System.Drawing.Point(swatchX, 50), Size = new System.Drawing.Size(26, 26), BackColor = swatchColor, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Tag = swatchColor, AccessibleName = System.Drawing.ColorTranslator.ToHtml(swatchColor) };
                colorHandler.button.FlatAppearance.BorderSize = 0;
                colorHandler.button.Click += new System.EventHandler(colorHandler.OnClick);
                crosshairPage.swatches.Add(colorHandler.button);
                crosshairPage.card.Controls.Add(colorHandler.button);
                swatchX += 32;
            }
            AddLabel(crosshairPage.card, StringTable.LoadText484(), 218, 88, TextMuted, 9.5f);
            crosshairPage.hex = new HexTextBox { Location = new System.Drawing.Point(258, 85), Width = 112, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = FontLoader.GetFont(9.5f, System.Drawing.FontStyle.Regular) };
            crosshairPage.hex.KeyDown += new System.Windows.Forms.KeyEventHandler(crosshairPage.OnHexKeyDown);
            crosshairPage.card.Controls.Add(crosshairPage.hex);

            // Slider ranges are size 2 to 50, thickness 1 to 8, gap 0 to 30 and opacity 10 to 100,
            // each starting from the stored setting. Each slider's setter method receives the
            // changes.
            crosshairPage.sizeTrack = this.AddSlider(crosshairPage.card, StringTable.GetCachedString317(), 20, 152, 2, 50, settings.Size, this.SetSize);
            crosshairPage.thicknessTrack = this.AddSlider(crosshairPage.card, StringTable.LoadText485(), 20, 213, 1, 8, settings.Thickness, this.SetThickness);
            crosshairPage.gapTrack = this.AddSlider(crosshairPage.card, StringTable.LoadText486(), 20, 274, 0, 30, settings.Gap, this.SetGap);
            crosshairPage.opacityTrack = this.AddSlider(crosshairPage.card, StringTable.LoadText487(), 20, 335, 10, 100, settings.Opacity, this.SetOpacity);
            crosshairPage.outline = CreateCheckBox(StringTable.LoadText488(), settings.Outline, 20, 406); crosshairPage.outline.CheckedChanged += new System.EventHandler(crosshairPage.OnOutlineChanged); crosshairPage.card.Controls.Add(crosshairPage.outline);
            crosshairPage.resetColor = this.CreateButton(StringTable.LoadText489(), 142); crosshairPage.resetColor.ForeColor = System.Drawing.Color.FromArgb(255, 125, 125);
            crosshairPage.resetColor.Click += new System.EventHandler(this.OnUseDefaultColorClicked);
            crosshairPage.card.Controls.Add(crosshairPage.resetColor);

            AddLabel(crosshairPage.preview, StringTable.LoadText490(), 20, 16, TextMain, 14f);
            AddLabel(crosshairPage.preview, StringTable.LoadText491(), 20, 53, TextMuted, 9.5f);
            crosshairPage.canvas = new CrosshairPreview(settings) { Location = new System.Drawing.Point(20, 86), BackColor = System.Drawing.Color.Black };
            crosshairPage.preview.Controls.Add(crosshairPage.canvas);
            // Every slider change asks the preview canvas to repaint, so it tracks values while
            // dragging.
            foreach (var track in new[] { crosshairPage.sizeTrack, crosshairPage.thicknessTrack, crosshairPage.gapTrack, crosshairPage.opacityTrack }) track.ValueChanged += new System.EventHandler(crosshairPage.OnCanvasRepaint);
            crosshairPage.import = this.CreateButton(StringTable.LoadText492(), 66); crosshairPage.import.AccessibleName = StringTable.LoadText493(); crosshairPage.import.Click += new System.EventHandler(this.OnCrosshairResetClicked); crosshairPage.preview.Controls.Add(crosshairPage.import);
            // The card layout runs once now and again on every size change of the layout panel.
            crosshairPage.resize = crosshairPage.LayoutCrosshairCard;
            crosshairPage.layout.SizeChanged += new System.EventHandler(crosshairPage.OnResizeRequested);
            crosshairPage.resize();

            crosshairPage.syncCrosshair = crosshairPage.SyncControls;
            // SyncControls runs on settings changes and overlay visibility changes, and once now
            // so the controls start out matching the stored settings.
            settings.Changed += crosshairPage.syncCrosshair;
            crosshair.VisibleChanged += crosshairPage.syncCrosshair;
            crosshairPage.card.Disposed += new System.EventHandler(crosshairPage.DetachEvents);
            crosshairPage.syncCrosshair(this, System.EventArgs.Empty);
            crosshairPage.page.Controls.Add(crosshairPage.layout);
            crosshairPage.widthForPage = crosshairPage.GetPageWidth;
            // The width is set after the layout is added to the page, and again on each page
            // Resize.
            crosshairPage.layout.Width = crosshairPage.widthForPage();
            crosshairPage.page.Resize += new System.EventHandler(crosshairPage.OnPageWidthChanged);
        }
    }
}
