/*
 * Builds the optimizer dialog and its cards for background resource mode, game modules, timer
 * resolution and memory, and runs automatic memory cleaning while a game is active. It also picks
 * the game installation and checks or rewrites its config files. Each card hands its controls to a
 * small helper object whose methods become event handlers; cards subscribe to the form's
 * long-lived GameModeUpdated or TimerUpdated events and detach in their Disposed handlers. The
 * memory path shares state on the form: ApplyMemoryTimer gates the timer, CheckMemoryPressure
 * starts one clean per low-memory episode, and CreateButton runs the clean through memoryBusy,
 * autoCloseVersion and the memoryChanged callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App2;
using Checklist;
using StringTable = App.Text.StringTable;

namespace App
{
#region Interface
sealed partial class MainForm : Form
{
    private void ShowOptimizerDialog()
    {
        Rectangle signalArea= Screen.FromControl(this).WorkingArea;
        // Dividing by the DPI scale puts the working area in 96-DPI units, which AutoScaleMode.Dpi
        // scales back up. For example, a 1920x1040 area at 144 DPI gives zoom 1.5, width min(1000,
        // 1280-44) = 1000 and height min(700, 693-90) = 603.
        float signalZoom= DrawingHelpers.GetDpi(this)/96f;
        var dialog=new Form{Text=StringTable.LoadText666(), BackColor=BackgroundColor, ForeColor=TextMain,
            Font=Font, StartPosition=FormStartPosition.CenterParent, ShowInTaskbar=false,
            MinimizeBox=false, AutoScaleDimensions=new SizeF(96f,96f),
            AutoScaleMode=AutoScaleMode.Dpi,
            ClientSize=new Size(Math.Min(1000,
                                         (int)(signalArea.Width/signalZoom)-44),
                                Math.Min(700,
                                         (int)(signalArea.Height/signalZoom)-90)),
            MinimumSize=new Size(525,368)};
        try
        {
            AttachHandleCreated(dialog);
            // Refreshes the memory snapshot before any card is built, so the cards created below
            // start from a current reading.
            memoryLive = MemoryStatus.ReadMemoryStatus();
            // The helper's fields are filled in step by step below; every event that calls into it
            // is wired only after all of them are set, so no handler sees a null control.
            var handlers = new FooterLayoutHandlers { DataDirectoryHandler = new DataDirectoryHandler { Form = this, dialog = dialog } };
            var canvas = handlers.canvas = new ContentPage(BackgroundColor) { Padding = new Padding(0, 0, 0, 15) };
            // The dialog hosts the wrapper rather than the canvas itself, so the canvas is reached
            // through handlers.viewport.
            handlers.viewport = new global::Checklist.PageWrapper(canvas);
            var game = handlers.game = BuildBackgroundCard(dialog);
            var guard = handlers.guard = CreateSettingsCard();
            var tasks = handlers.tasks = CreateButton(StringTable.GetCachedString303(), 183);
            tasks.Click += handlers.DataDirectoryHandler.OpenDataDirectory;
            canvas.Controls.AddRange(new Control[] { game, guard, tasks });
            var actions = handlers.footer = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = BackgroundColor };
            var close = handlers.close = CreateButton(StringTable.LoadText667(), 112);
            // Together with CancelButton, the Cancel result lets both the button and Esc end
            // ShowDialog.
            close.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(close);
            actions.Resize += handlers.LayoutClose;
            dialog.CancelButton = close;
            dialog.Controls.AddRange(new Control[] { handlers.viewport, actions });
            // The arrange delegate must be assigned before SizeChanged is hooked, because
            // OnArrange calls through it.
            handlers.arrange = handlers.LayoutContent;
            canvas.SizeChanged += handlers.OnArrange;
            game.SizeChanged += handlers.OnGameResized;
            // The viewport is refreshed on Shown, once the dialog's handle and first layout exist.
            dialog.Shown += handlers.RefreshViewport;
            // ShowDialog blocks until the dialog closes. Disposing it in finally also disposes the
            // cards, whose Disposed handlers detach them from the form's long-lived events.
            dialog.ShowDialog(this);
        }
        finally { dialog.Dispose(); }
    }

    /// <summary>
    /// Returns the background card with the game-module, timer and memory cards nested inside it.
    /// The owner form is passed on, so those cards' own dialogs open over the optimizer dialog.
    /// </summary>
    Panel BuildBackgroundCard(Form owner)
    {
        var panel = new ResourceModePanel { Form = this };
        var card = panel.card = CreatePanel(SectionMaxWidth, 405, 0, 0);
        AddLabel(card, StringTable.GetCachedString6(), SectionCardPadding, 13, TextMain, 14);
        var enabled = panel.enabled = CreateCheckBox(StringTable.LoadText668(), settings.BackgroundResourceMode,
                            SectionCardPadding, 48);
        panel.status = AddLabel(card, StringTable.GetCachedString38(), SectionCardPadding, 74,
                           Color.FromArgb(0x7D, 0xD2, 0x9B), 9);
        var programs = panel.programs = AddLabel(card, StringTable.GetCachedString38(), SectionCardPadding, 97,
                             TextMuted, 8.2f);
        // With AutoSize off and a fixed height of 34, long text is cut with an ellipsis instead of
        // growing the card and pushing the controls below it down.
        programs.AutoSize = false;
        programs.Height = 34;
        programs.AutoEllipsis = true;
        var disk = panel.disk = AddLabel(card, StringTable.LoadText669(), SectionCardPadding, 134,
                         TextMuted, 8);
        disk.AutoSize = false;
        disk.Height = 34;
        disk.AutoEllipsis = true;
        var options = panel.options = CreateButton(StringTable.LoadText670(), 117);
        options.Height = 29;
        var exclusions = panel.exclusions = CreatePanel(670, 86, SectionCardPadding, 170);
        AddLabel(exclusions, StringTable.LoadText671(), 12, 8, TextMuted, 8.5f);
        // The box starts from the stored exclusions; edits reach the settings only through the
        // save button's handler.
        var exclusionsText = panel.exclusionsText = new HexTextBox {
            Location = new Point(12, 29), Height = 27,
            Text = settings.BackgroundExclusions, BackColor = Panel,
            ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = StringTable.LoadText672()
        };
        var save = panel.save = CreateButton(StringTable.LoadText673(), 102);
        save.Height = 28;
        exclusions.Controls.AddRange(new Control[] { exclusionsText, save });
        // The exclusion editor starts hidden; it is placed at y 170, inside the card's layout.
        exclusions.Visible = false;
        var modules = panel.modules = BuildGameModeCard();
        var timer = panel.timer = BuildTimerCard(owner);
        var memory = panel.memory = CreateMemoryCard(owner);
        panel.programHint = new ToolTip();
        card.Controls.AddRange(new Control[] {
            enabled, options, exclusions, modules, timer, memory
        });
        // UpdateStatus shows the mode, the game state and the programs the manager lowered. The
        // handlers are detached on dispose, so the long-lived event does not keep a closed
        // dialog's controls alive.
        panel.update = panel.UpdateStatus;
        GameModeUpdated += panel.update;
        card.Disposed += panel.UnsubscribeAndDispose;
        enabled.CheckedChanged += panel.ToggleResourceMode;
        // ArrangeControls guards itself against the resize events its own bounds changes raise.
        panel.layout = panel.ArrangeControls;
        options.Click += panel.ToggleExclusionEditing;
        save.Click += panel.SaveExclusions;
        card.SizeChanged += panel.OnExclusionsResized;
        modules.SizeChanged += panel.OnModulesResized;
        // Running layout and then update once here makes the card correct before any resize or
        // GameModeUpdated event arrives.
        panel.layout();
        panel.update();
        return card;
    }

    /// <summary>
    /// The three module boxes map to bit flags 1, 2 and 4 of settings.GameModules, with one status
    /// label under each box.
    /// </summary>
    Panel BuildGameModeCard()
    {
        var layout = new CardLayout { Form = this };
        var card = layout.card = CreatePanel(500, 242, 0, 0);
        AddLabel(card, StringTable.LoadText674(), 14, 12, TextMain, 10);
        var toggle = layout.toggle = CreateCheckBox(StringTable.LoadText675(),
                            settings.GameLowerPriority, 14, 39);
        toggle.Width = 390;
        toggle.CheckedChanged += layout.ToggleLowerPriority;
        card.Controls.Add(toggle);
        var standby = layout.standby = AddLabel(card, StringTable.LoadText676(), 14, 191, TextMuted, 8.5f);
        // The WMI total is read off the UI thread; exactly one of the two callbacks receives the
        // value or the error.
        LoadInBackground<long?>(card, MemoryStatus.ReadWmiTotal, layout.ShowStandbyMemory, layout.ShowStandbyError);
        var values = layout.values = new[] { 1, 2, 4 };
        var names = new[] { StringTable.LoadText677(), StringTable.LoadText678(), StringTable.LoadText679() };
        var labels = layout.labels = new Label[3];
        var selectors = layout.selectors = new FlatCheckBox[3];
        for (int i = 0; i < values.Length; i++) {
            // A box starts checked when its bit is set. For example, GameModules = 5 (binary 101)
            // checks the first and third boxes and leaves the flag-2 box clear.
            var check = selectors[i] = CreateCheckBox(names[i],
                (settings.GameModules & values[i]) != 0, 14, 66 + i * 40);
            check.Width = 370;
            // Rows are 40 px apart: box i sits at y 66+40i and its label 22 px lower, so the third
            // pair ends near y 187, above the standby label at 191.
            labels[i] = AddLabel(card, StringTable.GetCachedString5(), 34, 88 + i * 40, TextMuted, 8.5f);
            labels[i].AutoSize = false;
            labels[i].Height = 19;
            labels[i].AutoEllipsis = true;
            card.Controls.Add(check);
            // Each toggle object keeps its own flag and box, so the handler does not depend on the
            // loop variable after the loop has ended.
            check.CheckedChanged += new GameModuleToggle { Layout = layout, flag = values[i], check = check }.OnToggled;
        }
        var captures = layout.captures = CreateButton(StringTable.LoadText680(), 145);
        captures.Location = new Point(14, 211);
        captures.Height = 26;
        captures.Click += OnShowStatusClicked;
        card.Controls.Add(captures);
        var selectModules = layout.selectModules = CreateButton(StringTable.LoadText681(), 218);
        selectModules.Click += OnResetSettingsClicked;
        card.Controls.Add(selectModules);
        // UpdateModules syncs the boxes from the settings and shows the running manager's module
        // states. It is raised through GameModeUpdated and once at creation.
        layout.update = layout.UpdateModules;
        GameModeUpdated += layout.update;
        card.Disposed += layout.UnsubscribeGameMode;
        layout.hints = new ToolTip();
        card.Disposed += layout.DisposeHints;
        // The standby label is added to the module labels so that every one of these labels
        // re-applies its tooltip whenever its text changes.
        foreach(var label in labels.Concat(new[]{standby}))
            label.TextChanged += new TooltipBinding { Layout = layout, label = label }.ApplyTooltip;
        layout.resize = layout.ArrangeControls;
        card.Resize += layout.OnCardResized;
        // Besides running on each Resize and once right away, arrangement is requested again when
        // the card's handle is created.
        card.HandleCreated += layout.OnResizeRequested;
        layout.resize();
        layout.update();
        return card;
    }

    /// <summary>
    /// Every += adds another handler, so calling this more than once would run each handler once
    /// per call.
    /// </summary>
    void WireEvents()
    {
        memoryTimer.Tick += OnCloseClicked;
        Shown += OnRefreshCompleted;
        VisibleChanged += OnInvokeActionClicked;
        Resize += OnPendingActionClicked;
        Disposed += OnFormClosing2;
    }

    /// <summary>
    /// High timer resolution is requested only while the setting is on and a game is active;
    /// otherwise it is released.
    /// </summary>
    private void ApplyTimerResolution()
    {
        bool activeRequest = settings.HoldTimerResolution && gameActive;
        // timerError is null on success. A failed request stores LoadText683 and a failed release
        // stores LoadText682, so the message tells which direction failed.
        timerError = timerResolution.SetHighResolution(activeRequest)?null:
            activeRequest?StringTable.LoadText683():StringTable.LoadText682();
        pendingSaveAction?.Invoke();
    }

    /// <summary>
    /// The TimerPanel holds all of the card's controls. Its read handler is subscribed to
    /// TimerUpdated and removed again on Disposed.
    /// </summary>
    Panel BuildTimerCard(Form owner)
    {
        var card = CreatePanel(480, 167, 0, 0);
        AddLabel(card, StringTable.LoadText684(), SectionCardPadding, 13, TextMain, 11);
        var requested = AddLabel(card, StringTable.GetCachedString38(), SectionCardPadding, 36,
                                TextMain, 16);
        var actual = AddLabel(card, StringTable.LoadText685(), SectionCardPadding, 71,
                             TextMuted, 8.5f);
        var scope = AddLabel(card, StringTable.GetCachedString38(), SectionCardPadding, 91,
                            TextMuted, 8);
        var toggle = CreateCheckBox(StringTable.LoadText686(), settings.HoldTimerResolution,
                             SectionCardPadding, 130);
        var measure = CreateButton(StringTable.LoadText687(), 166);
        measure.Height = 29;
        card.Controls.Add(toggle);
        card.Controls.Add(measure);
        var panel = new TimerPanel { Host = this, owner = owner, card = card, requested = requested, actual = actual,
            scope = scope, toggle = toggle, measure = measure };
        panel.read = panel.RefreshTimerInfo;
        TimerUpdated += panel.read;
        card.Disposed += panel.UnsubscribeTimer;
        // Returns early when the box already matches the setting, so syncing the box from read()
        // does not save again or re-apply the timer resolution.
        toggle.CheckedChanged += panel.OnHoldChanged;
        measure.Click += panel.OnMeasureClicked;
        panel.arrange = panel.LayoutControls;
        card.Resize += panel.OnArrangeRequested;
        // Controls are laid out before the first read, so the timer values fill labels that are
        // already in place.
        panel.arrange(); panel.read();
        return card;
    }

    private void ApplyMemoryTimer()
    {
        // The interval is 120000 ms (2 minutes) in economical mode and 60000 ms (1 minute)
        // otherwise.
        memoryTimer.Interval = settings.EconomicalInterface ? 120000 : 60000;
        memoryTimer.Enabled = settings.MemoryAutoClean && gameActive;

        // When the timer goes off, all pressure and auto-run state is cleared, so a later enable
        // starts from a clean state.
        if (!memoryTimer.Enabled) {
            memoryUnderPressure = false;
            memoryAutoCompleted = memoryAutoRunning = memoryReadUnavailable = false;
            memoryAutoError = null;
            // Bumping the version with Interlocked makes the change atomic; a clean already
            // running was started with the older value it captured.
            Interlocked.Increment(ref autoCloseVersion);
        }
        memoryChanged?.Invoke();
    }

    /// <summary>
    /// Runs on each timer tick. It returns at once when no game is active, auto-clean is off or a
    /// clean is already running.
    /// </summary>
    private void CheckMemoryPressure()
    {
        if (!gameActive || !settings.MemoryAutoClean || memoryBusy) return;
        MemoryStatus current = MemoryStatus.ReadMemoryStatus();
        bool unavailable = current == null;
        // Listeners are notified only when availability actually changes, not on every tick.
        if (memoryReadUnavailable != unavailable) {
            memoryReadUnavailable = unavailable;
            memoryChanged?.Invoke();
        }
        if (unavailable) return;
        // Once memory is no longer low, the episode ends: the flag clears and the next low reading
        // may start a new clean.
        if (!current.LowMemory) {
            if (memoryUnderPressure) {
                memoryUnderPressure = false;
                memoryChanged?.Invoke();
            }
            return;
        }
        // Only the first low reading of an episode starts a clean. Ticks low, low, ok, low start
        // cleans on the first and fourth ticks only.
        if (memoryUnderPressure) return;
        memoryUnderPressure = true;
        CreateButton(true, current);
    }

    /// <summary>
    /// Drops some cached pages, then starts a background clean. automatic is true only on the
    /// pressure path; before is reused from that reading when given.
    /// </summary>
    private void CreateButton(bool automatic, MemoryStatus before = null)
    {
        if (memoryBusy) return;
        // A manual call has no earlier reading, so a fresh one is taken as the baseline.
        before = before ?? MemoryStatus.ReadMemoryStatus();
        int released = 0;
        foreach (string key in new[] { StringTable.LoadText420(), StringTable.LoadText425(),
                                       StringTable.LoadText432(), StringTable.LoadText433() }) {
            ContentPage page;
            // The page currently shown in content is kept even if it is cached under one of these
            // keys; only other cached pages are removed and counted.
            if (pageCache.TryGetValue(key, out page) && !ReferenceEquals(page, content)) {
                RemoveCachedPage(key);
                released++;
            }
        }
        string action = (automatic ? StringTable.LoadText688() : StringTable.GetCachedString38()) +
            StringTable.LoadText689() + released + StringTable.LoadText569();
        // memoryBusy is set before the worker starts, so CheckMemoryPressure and further calls
        // return early while this run is in progress.
        memoryBusy = true;
        // The allowlist, exclusions and version are read on the UI thread now, so the worker uses
        // the values in force when the run began.
        HashSet<string> approved = GetMemoryAllowlist();
        string exclusions = settings.BackgroundExclusions;
        int version = autoCloseVersion;
        // Only automatic runs update the auto-run flags; a manual run leaves the state shown for
        // automatic cleaning as it is.
        if (automatic) {
            memoryAutoRunning = true;
            memoryAutoCompleted = false;
            memoryAutoError = null;
            memoryChanged?.Invoke();
        }
        // The worker clears the standby list and, on automatic runs, closes the approved programs;
        // its result is applied back on the UI thread.
        var cleaner = new MemoryCleanWorker { Host = this, automatic = automatic, before = before, action = action,
            approved = approved, exclusions = exclusions, version = version, worker = new BackgroundWorker() };
        cleaner.complete = cleaner.ApplyResult;
        cleaner.worker.DoWork += cleaner.DoWork;
        cleaner.worker.RunWorkerCompleted += cleaner.OnWorkerCompleted;
        cleaner.worker.RunWorkerAsync();
    }

    private void RecordMemoryMeasurement(string action, MemoryStatus before, MemoryStatus after = null)
    {
        memoryMeasured=true;
        memoryBefore=before;
        // When no after reading is given, a fresh one is taken now.
        memoryAfter=after ?? MemoryStatus.ReadMemoryStatus();
        // Trim removes the edge spaces that can come from joining the prefix, count and suffix
        // text.
        memoryAction=action.Trim();
        memoryChanged?.Invoke();
    }

    /// <summary>
    /// Splits the stored list on '|', drops empty entries and ignores case, so "a.exe|A.EXE||b.exe"
    /// gives two names. A null setting falls back to GetCachedString38.
    /// </summary>
    private HashSet<string> GetMemoryAllowlist()
    {
        return new HashSet<string>(
            (settings.MemoryCloseAllowlist ?? StringTable.GetCachedString38())
                .Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.OrdinalIgnoreCase);
    }

    private void ApplyTweaks(IEnumerable<string> names)
    {
        // The version is bumped before the new list is saved, so a clean started under the old
        // list carries an older version.
        Interlocked.Increment(ref autoCloseVersion);
        // Names are stored sorted without regard to case; GetMemoryAllowlist later reads this
        // value back by splitting on '|'.
        settings.MemoryCloseAllowlist = string.Join(StringTable.LoadText690(),
            names.OrderBy(KeepValue, StringComparer.OrdinalIgnoreCase));
        settings.SaveAndNotify();
    }

    /// <summary>
    /// Lists every allowed program already checked. Saving keeps only the boxes still checked, so
    /// unchecking a name removes it from the list.
    /// </summary>
    private void ShowAllowlistDialog(Form owner)
    {
        var dialog=new Form{Text=StringTable.LoadText691(), ClientSize=new Size(635,310),
            BackColor=BackgroundColor, ForeColor=TextMain, Font=Font,
            StartPosition=FormStartPosition.CenterParent, ShowInTaskbar=false,
            AutoScaleDimensions=new SizeF(96f,96f), AutoScaleMode=AutoScaleMode.Dpi,
            MinimumSize=new Size(440,285), MinimizeBox=false};
        try
        {
            AttachHandleCreated(dialog);
            var list = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Panel,
                ForeColor = TextMain, IntegralHeight = false, Margin = Padding.Empty,
                HorizontalScrollbar = true, CheckOnClick = true,
                AccessibleName = StringTable.LoadText692() };
            var hint = new Label { Text = StringTable.LoadText693(), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 0, 7),
                ForeColor = TextMuted };
            string[] names = GetMemoryAllowlist()
                .OrderBy(KeepPath, StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string name in names) list.Items.Add(name, true);
            // With no names the hint text changes and Save stays disabled, so an empty list cannot
            // be saved again.
            if (names.Length == 0) hint.Text = StringTable.LoadText694();
            var save = CreateButton(StringTable.LoadText673(), 120);
            save.BackColor = Color.FromArgb(247, 246, 249);
            save.ForeColor = Color.FromArgb(20, 20, 21);
            save.Enabled = names.Length > 0;
            save.Click += (sender, args) => {
                ApplyTweaks(list.CheckedItems.Cast<string>());
                // Setting DialogResult on a modal form closes it, which ends ShowDialog.
                dialog.DialogResult = DialogResult.OK;
            };
            var cancel = CreateButton(StringTable.LoadText543(), 113);
            cancel.DialogResult = DialogResult.Cancel;
            save.Margin = cancel.Margin = new Padding(0, 0, 8, 6);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                Margin = new Padding(0, 9, 0, 0) };
            buttons.Controls.AddRange(new Control[] { save, cancel });
            var table = new TableLayoutPanel { Dock = DockStyle.Fill,
                Padding = new Padding(SectionCardPadding, 14, SectionCardPadding, 12),
                ColumnCount = 1, RowCount = 3 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The rows are a 48 px hint, a list that takes the rest of the height, and a button
            // row sized to fit its wrapped buttons.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(hint, 0, 0);
            table.Controls.Add(list, 0, 1);
            table.Controls.Add(buttons, 0, 2);
            dialog.Controls.Add(table);
            dialog.CancelButton = cancel;
            dialog.ShowDialog(owner);
        }
        finally { dialog.Dispose(); }
    }

    private string ReadConfigValue(string name)
    {
        return ReadConfigFileValue(settings.ConfigPath, name);
    }

    /// <summary>
    /// Returns null when no known installation matches the path; otherwise the result comes from
    /// that installation's FindConfigFile.
    /// </summary>
    private static string ReadConfigFileValue(string path, string name)
    {
        Install install = Install.FindByPath(path);
        if (install != null) return install.FindConfigFile(name);
        return null;
    }

    private void RegisterPage(ContentPage page, string tab, string file, string displayed)
    {
        // The page is rebuilt (or dropped from the cache) only when the file path now found differs
        // from the one it shows, compared without regard to case. Read errors are ignored.
        page.RefreshOnShow = new ConfigLoader { Host = this, page = page, tab = tab, file = file, displayed = displayed }.Load;
    }

    private void ConfigureFromPath(string path)
    {
        // ReleasePage runs only when the user completed the picker; a cancelled picker returns
        // null and leaves the page as it is.
        if (PickInstallation(this) != null) ReleasePage(path);
    }

    /// <summary>
    /// Returns the chosen path, or null unless the dialog ends with OK. On success it saves
    /// ConfigPath and drops three cached pages, so they are rebuilt from the new installation.
    /// </summary>
    private string PickInstallation(IWin32Window owner)
    {
        var items = new InstallationList { installations = Install.GetAllInstalls() };
        List<Install> installations = items.installations;
        // The holder gives the picker and filters access to the dialog, which is created only
        // after the holder exists.
        var holder = new PathDialogHolder();
        var picker = new InstallationPicker { DialogHolder = holder, InstallationItems = items };
        var dialog=holder.dialog=new Form{Text=StringTable.LoadText695(), ClientSize=new Size(650,344),
            BackColor=BackgroundColor, ForeColor=TextMain, MinimumSize=new Size(440,305),
            Font=Font, StartPosition=FormStartPosition.CenterParent, ShowInTaskbar=false,
            AutoScaleDimensions=new SizeF(96f,96f), AutoScaleMode=AutoScaleMode.Dpi,
            MinimizeBox=false};
        try
        {
            AttachHandleCreated(dialog);
            var hint = new Label {
                Text = installations.Count == 0 ? StringTable.LoadText697() : StringTable.LoadText696(),
                Dock = DockStyle.Fill, ForeColor = TextMuted, UseCompatibleTextRendering = true,
                Margin = new Padding(0, 0, 0, 8), TextAlign = ContentAlignment.MiddleLeft };
            var list = new ListBox { Dock = DockStyle.Fill, Margin = Padding.Empty,
                BackColor = Panel, ForeColor = TextMain, HorizontalScrollbar = true,
                IntegralHeight = false, AccessibleName = StringTable.LoadText698() };
            foreach (Install installation in installations)
            {
                var filter = new InstallationFilter { Picker = picker, DialogHolder = holder, InstallationItems = items, installation = installation };
                // The two config names are checked for each installation. Any that IsUnlisted
                // reports are joined after LoadText699; with none, the label gets only
                // GetCachedString38.
                string missing = string.Join(StringTable.GetCachedString295(),
                    new[] { StringTable.LoadText511(), StringTable.LoadText561() }
                        .Where(filter.IsUnlisted));
                list.Items.Add(installation.Label + (missing.Length == 0
                    ? StringTable.GetCachedString38() : StringTable.LoadText699() + missing));
            }
            var use = CreateButton(StringTable.LoadText700(), 166);
            use.BackColor = Color.FromArgb(247, 246, 249);
            use.ForeColor = Color.FromArgb(20, 20, 21);
            var browse = CreateButton(StringTable.LoadText701(), 127);
            var openFile = CreateButton(StringTable.LoadText702(), 150);
            var cancel = CreateButton(StringTable.LoadText543(), 104);
            cancel.DialogResult = DialogResult.Cancel;
            dialog.CancelButton = cancel;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Margin = new Padding(0, 9, 0, 0) };
            foreach (var button in new[] { use, browse, openFile, cancel })
            {
                button.Margin = new Padding(0, 0, 8, 6);
                buttons.Controls.Add(button);
            }
            var table = new TableLayoutPanel { Dock = DockStyle.Fill,
                Padding = new Padding(SectionCardPadding, 14, SectionCardPadding, 12),
                ColumnCount = 1, RowCount = 3 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(hint, 0, 0);
            table.Controls.Add(list, 0, 1);
            table.Controls.Add(buttons, 0, 2);
            dialog.Controls.Add(table);
            picker.list = list; picker.use = use;
            // A picked path is checked before the dialog closes; an invalid one keeps it open.
            picker.accept = picker.SelectPath;
            // Use stays disabled until a selection exists; with exactly one installation,
            // selecting it up front lets Enter accept at once.
            use.Enabled = false;
            list.SelectedIndexChanged += picker.OnSelectionChanged;
            use.Click += picker.OnItemActivated;
            list.DoubleClick += picker.OnListDoubleClick;
            browse.Click += picker.OnBrowseFolder;
            openFile.Click += picker.OnOpenFile;
            if (installations.Count == 1) list.SelectedIndex = 0;
            dialog.AcceptButton = use;
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
            string selected = picker.selected;
            settings.ConfigPath = selected;
            settings.SaveAndNotify();
            RemoveCachedPage(StringTable.LoadText423());
            RemoveCachedPage(StringTable.LoadText424());
            RemoveCachedPage(StringTable.LoadText425());
            return selected;
        }
        finally { dialog.Dispose(); }
    }

    private bool VerifyConfigFile(IWin32Window owner, string path, string key, string value)
    {
        // The file is located again from the saved ConfigPath, and the path argument is replaced
        // by that result.
        path = ReadConfigValue(StringTable.LoadText561());
        Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText561(), path);
        MetadataFile.ValidateKeyValue(key, value);
        byte[] original = File.ReadAllBytes(path);
        string current = MetadataFile.FindValue(FileHelper.ReadAllLines(original), key);
        // If the stored value already matches exactly, it returns true without asking or writing.
        if (string.Equals(current, value, StringComparison.Ordinal)) return true;
        string message = StringTable.LoadText703() + key.Trim() + StringTable.LoadText704() +
            (current.Length == 0 ? StringTable.LoadText705() : current) +
            StringTable.GetCachedString31() + value;
        // Cancel is the default button, so pressing Enter leaves the file unchanged and returns
        // false.
        if (MessageDialog.CreateMessageDialog(owner, message, StringTable.LoadText706(),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                new[] { StringTable.LoadText707(), StringTable.LoadText543() }) != DialogResult.OK)
            return false;
        // The install path is checked again after the prompt, since any amount of time may pass
        // while the dialog is open; the original bytes read earlier are handed to WriteValue.
        Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText561(), path);
        MetadataFile.WriteValue(path, key, value, original);
        return true;
    }

    /// <summary>
    /// Resolves the file from the settings and takes a byte snapshot. After the user says Yes, it
    /// checks the path and bytes again and only then calls onReplaced.
    /// </summary>
    private void ReplaceConfigFile(string path, string name, Action<string> onReplaced)
    {
        path = ReadConfigValue(name);
        Install.VerifyInstallPath(settings.ConfigPath, name, path);
        byte[] expected = FileHelper.ReadFileBytes(path, name);
        if (MessageDialog.CreateMessageDialog(this,
                StringTable.LoadText708() + name + StringTable.LoadText709(), StringTable.LoadText710(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2,
                new[] { StringTable.LoadText396(), StringTable.LoadText543() }) != DialogResult.Yes)
            return;
        Install.VerifyInstallPath(settings.ConfigPath, name, path);
        // If the file changed while the prompt was open, it throws and onReplaced is never called.
        if (!File.ReadAllBytes(path).SequenceEqual(expected))
            throw new InvalidOperationException(name + StringTable.LoadText711());
        onReplaced(path);
        MessageDialog.CreateMessageDialog(this,
            StringTable.LoadText712() + name + StringTable.LoadText713(), StringTable.GetCachedString237(),
            MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
    }

    /// <summary>
    /// Returns true only when a record exists and the user presses the action button.
    /// </summary>
    private bool ConfirmTweak(TweakOutcome outcome)
    {
        SettingDefinition tweak = outcome.Tweak;
        // Without a record, the tweak cannot be applied; the reason, or a default text, is shown
        // and false is returned.
        if (outcome.Record == null)
        {
            MessageDialog.CreateMessageDialog(this, outcome.Reason ?? StringTable.LoadText714(), tweak.Name,
                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
            return false;
        }
        string message = BuildTweakMessage(outcome);
        // Only the risk level equal to LoadText576 gets a question icon with the action as
        // default; every other level gets a warning icon with Cancel as default.
        MessageBoxIcon icon = tweak.Risk == StringTable.LoadText576()
            ? MessageBoxIcon.Question : MessageBoxIcon.Exclamation;
        MessageBoxDefaultButton defaultButton = icon == MessageBoxIcon.Exclamation
            ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
        return MessageDialog.CreateMessageDialog(this, message, tweak.Name, MessageBoxButtons.OKCancel,
            icon, defaultButton, new[] { outcome.ActionName, StringTable.LoadText543() }) == DialogResult.OK;
    }

    private static string BuildTweakMessage(TweakOutcome outcome)
    {
        string flags = JoinFlags(outcome.Tweak);
        // Builds the change description, then the actual value and the destination, and adds flags
        // only when JoinFlags returns a non-empty string.
        return DescribeChange(outcome) + StringTable.LoadText715() + outcome.Actual +
            StringTable.GetCachedString31() + outcome.Destination +
            (flags.Length == 0 ? StringTable.GetCachedString38() : StringTable.GetCachedString131() + flags);
    }
}
#endregion
}
