using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    // The window's dispose and statistics handlers, the dialog helpers, and the dialogs and cards
    // built around the nested closure classes of MainForm.ToolDialogs, MainForm.FindingsPage and
    // the small MainForm pieces.
    internal sealed partial class MainForm : Form
    {
        private void OnFormDisposed(object sender, EventArgs e) { AppSettings(); }

        private void RunStatisticsWork(object sender, DoWorkEventArgs e) { e.Result = (systemMonitor ?? (systemMonitor = new SystemMonitor())).Sample((bool)e.Argument); }

        private void OnStatisticsCompleted(object sender, RunWorkerCompletedEventArgs e) { if (e.Error == null) OnStatisticsSampled((SystemSample)e.Result); }

        private void OnRefreshRequested(object sender, EventArgs e) { PollStatistics(); }

        private static void AttachHandleCreated(Form f) { f.HandleCreated += new DarkTitleBarFallback { dialog = f }.ApplyDarkTitleWithFallback; }

        private Form CreateDialog(string title, int width, int height)
        {
            var dialog = new Form
            {
                Text = title, ClientSize = new Size(width, height), BackColor = BackgroundColor, ForeColor = TextMain,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Font
            };
            ApplyDpiScaling(dialog);
            return dialog;
        }

        /// <summary>Runs the action and shows any failure in a message titled like the dialog.</summary>
        private static void InvokeSafely(Form owner, Action action)
        {
            try { action(); }
            catch (Exception error) { MessageDialog.CreateMessageDialog(owner, error.Message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }
        }

        private void AttachWaveView()
        {
            var handler = new WaveHandler { Owner = this };
            handler.wave = new WeightPulseTitle(motion) { Dock = DockStyle.Fill, BackColor = BackgroundColor, ForeColor = TextMain };
            handler.resize = handler.OnTick;
            Resize += handler.resize;
            content.Disposed += handler.UnsubscribeResize;
            content.Controls.Add(handler.wave);
        }

        private void ShowDriverDialog(bool drivers)
        {
            var holder = new ReportDialogHolder();
            using (holder.dialog = CreateDialog(drivers ? StringTable.GetCachedString302() : StringTable.LoadText453(), 695, 453))
            {
                var handlers = new ReportHandlers { reportDialog = holder, driverFlag = new DriverFlag { drivers = drivers } };
                handlers.report = new HexTextBox { Location = new Point(SectionCardPadding, SectionCardPadding), Size = new Size(658, 372), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Panel, ForeColor = TextMain, Text = StringTable.GetCachedString305() };
                handlers.check = CreateButton(StringTable.GetCachedString349(), 190); handlers.check.Location = new Point(SectionCardPadding, 401);
                var support = CreateButton(StringTable.GetCachedString352(), 190); support.Location = new Point(218, 401);
                handlers.load = handlers.CheckForUpdates;
                handlers.check.Click += handlers.ShowReport;
                support.Click += handlers.OpenSupport;
                // The report itself is built once the dialog is visible.
                holder.dialog.Shown += handlers.HideReport;
                holder.dialog.Controls.AddRange(new Control[] { handlers.report, handlers.check, support });
                // Each vendor gets a button that opens its driver page.
                for (int i = 0; i < SystemReporter.DriverLinks.Length; i++)
                {
                    var link = CreateButton(SystemReporter.DriverLinks[i].Key, 80); link.Location = new Point(418 + i * 89, 401);
                    link.Click += new UrlOpener { url = SystemReporter.DriverLinks[i].Value }.OpenUrl;
                    holder.dialog.Controls.Add(link);
                }
                holder.dialog.ShowDialog(this);
            }
        }

        private void ShowBackupNote() { MessageDialog.CreateMessageDialog(this, StringTable.BackupNote(), StringTable.GetCachedString328(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }

        private void ShowRestoreNote() { MessageDialog.CreateMessageDialog(this, StringTable.RestoreNote(), StringTable.GetCachedString329(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }

        private void ShowCleanupNote() { MessageDialog.CreateMessageDialog(this, StringTable.CleanupNote(), StringTable.GetCachedString341(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }

        private void ShowUpdateNote() { MessageDialog.CreateMessageDialog(this, StringTable.UpdateNote(), StringTable.LoadText402(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }

        private void ShowNotesDialog(IWin32Window owner)
        {
            var host = new DialogHost { mainForm = this };
            using (host.dialog = CreateDialog(StringTable.LoadText455(), 720, 560))
            {
                var panel = new ComparePanel { dialogHost = host, archive = new CaptureStore(settings.DataDirectory) };
                panel.notes = new HexTextBox { Location = new Point(SectionCardPadding, 20), Width = 330, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
                panel.run = CreateButton(StringTable.LoadText455(), 160); panel.run.Location = new Point(360, 16);
                panel.import = CreateButton(StringTable.GetCachedString787(), 172); panel.import.Location = new Point(530, 16);
                panel.history = CreateButton(StringTable.GetCachedString785(), 200); panel.history.Location = new Point(SectionCardPadding, 58);
                panel.saved = CreateButton(StringTable.akE(), 200); panel.saved.Location = new Point(228, 58);
                panel.choice = new StyledComboBox { Location = new Point(438, 62), Width = 264 };
                panel.choice.Items.AddRange(new object[] { StringTable.ake(), StringTable.akF() });
                panel.choice.SelectedIndex = 0;
                panel.status = AddLabel(host.dialog, StringTable.GetCachedString38(), SectionCardPadding, 102, TextMuted, 8.5f);
                panel.graph = new LineChart(300) { Location = new Point(SectionCardPadding, 126), Size = new Size(684, 200) };
                panel.output = new HexTextBox { Location = new Point(SectionCardPadding, 336), Size = new Size(684, 206), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Panel, ForeColor = TextMain };
                host.dialog.Controls.AddRange(new Control[] { panel.notes, panel.run, panel.import, panel.history, panel.saved, panel.choice, panel.graph, panel.output });
                panel.redraw = panel.ShowComparison;
                panel.start = panel.StartRun;
                panel.run.Click += panel.RunWithoutFile;
                panel.import.Click += panel.BrowseAndRun;
                panel.history.Click += host.OnScanClick;
                panel.saved.Click += panel.PickAndCompare;
                panel.choice.SelectedIndexChanged += panel.OnRedrawClick;
                host.dialog.FormClosing += panel.BlockClose;
                panel.redraw();
                host.dialog.ShowDialog(owner ?? this);
            }
        }

        private void ShowServiceList(Form owner, Action<string, MemoryStatus> completed)
        {
            var callbacks = new CleanupCallbacks { mainForm = this, completed = completed };
            var handler = new CleanupDialogHandler { callbacks = callbacks };
            using (handler.dialog = CreateDialog(StringTable.xA(), 635, 360))
            {
                var panel = new ExclusionListPanel { dialogHandler = handler, callbacks = callbacks };
                panel.info = AddLabel(handler.dialog, StringTable.GetCachedString305(), SectionCardPadding, 14, TextMuted, 8.5f);
                panel.list = new CheckedListBox { Location = new Point(SectionCardPadding, 40), Size = new Size(599, 260), BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
                panel.close = CreateButton(StringTable.xA(), 160); panel.close.Location = new Point(SectionCardPadding, 312);
                panel.allow = CreateButton(StringTable.GetCachedString812(), 160); panel.allow.Location = new Point(188, 312);
                var allowlist = CreateButton(StringTable.LoadText691(), 180); allowlist.Location = new Point(358, 312);
                // Both actions wait for a checked program.
                panel.close.Enabled = panel.allow.Enabled = false;
                panel.list.ItemCheck += panel.OnItemCheck;
                panel.close.Click += panel.CleanSelected;
                panel.allow.Click += panel.AllowSelected;
                allowlist.Click += handler.OnClick;
                handler.dialog.Shown += panel.ScanExclusions;
                handler.dialog.Controls.AddRange(new Control[] { panel.list, panel.close, panel.allow, allowlist });
                handler.dialog.ShowDialog(owner);
            }
        }

        private void ShowRestoreDialog(Form owner)
        {
            var page = new FindingsPage { Owner = this, Holder = new DialogHolder() };
            using (page.Holder.dialog = CreateDialog(StringTable.GetCachedString826(), 640, 420))
            {
                page.findings = Guard.Report == null ? new TweakFinding[0] : Guard.Report.Findings.ToArray();
                page.list = new CheckedListBox { Location = new Point(SectionCardPadding, SectionCardPadding), Size = new Size(604, 200), BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
                foreach (TweakFinding finding in page.findings) page.list.Items.Add(finding.Entry.Record.Name, false);
                page.details = new HexTextBox { Location = new Point(SectionCardPadding, 228), Size = new Size(604, 130), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Panel, ForeColor = TextMain, Text = Guard.Error ?? StringTable.GetCachedString38() };
                page.restore = CreateButton(StringTable.LoadText396(), 172); page.restore.Location = new Point(SectionCardPadding, 370);
                page.restore.Enabled = false;
                page.list.SelectedIndexChanged += page.ShowSelectedDetails;
                page.list.ItemCheck += page.OnItemCheck;
                page.restore.Click += page.OnApply;
                page.Holder.dialog.Controls.AddRange(new Control[] { page.list, page.details, page.restore });
                page.Holder.dialog.ShowDialog(owner);
            }
        }

        /// <summary>The guard card: its switch, stored entry count, last check, and check and findings buttons.</summary>
        private Panel CreateSettingsCard()
        {
            var state = new StatusCard { Owner = this };
            state.card = CreatePanel(SectionMaxWidth, 96, 0, 0);
            state.description = AddLabel(state.card, StringTable.GetCachedString826(), SectionCardPadding, 10, TextMain, 11f);
            state.count = AddLabel(state.card, StringTable.GetCachedString38(), SectionCardPadding, 40, TextMuted, 8.5f);
            state.last = AddLabel(state.card, StringTable.GetCachedString38(), SectionCardPadding, 64, TextMuted, 8.5f);
            state.description.AutoSize = state.last.AutoSize = false;
            state.description.Height = state.last.Height = 24;
            state.description.AutoEllipsis = state.last.AutoEllipsis = true;
            // The switch does not flip itself; ToggleGuard stores the new state and reads it back.
            state.toggle = new ToggleButton { Size = new Size(46, 22), AutoCheck = false, BackColor = Panel };
            state.check = CreateButton(StringTable.GetCachedString863(), 130); state.check.Height = 28;
            state.details = CreateButton(StringTable.LoadText396(), 130); state.details.Height = 28;
            state.lastDetail = new ToolTip();
            state.card.Controls.AddRange(new Control[] { state.toggle, state.check, state.details });
            state.layout = state.PositionControls;
            state.update = state.RefreshStatus;
            state.change = state.ToggleGuard;
            state.toggle.Click += state.OnToggleChanged;
            state.check.Click += OnGuardClicked;
            state.details.Click += state.OnCheckClick;
            state.card.Resize += state.OnResized;
            state.card.VisibleChanged += state.OnVisibleChanged;
            state.card.Disposed += state.DisposeTooltip;
            if (Guard != null)
            {
                Guard.Updated += state.update;
                state.card.HandleDestroyed += state.OnHandleDestroyed2;
            }
            state.layout();
            state.update();
            return state.card;
        }

        /// <summary>The memory card: live and measured memory, the meter, clean and close buttons, and auto clean.</summary>
        private Panel CreateMemoryCard(Form owner)
        {
            var state = new MemoryPanel { mainForm = this, owner = owner };
            state.memory = CreatePanel(SectionMaxWidth - SectionCardPadding * 2, 295, 0, 0);
            state.memory.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            state.headline = AddLabel(state.memory, StringTable.GetCachedString38(), 20, 14, TextMain, 14f);
            state.available = AddLabel(state.memory, StringTable.GetCachedString38(), 20, 52, TextMain, 9.5f);
            state.beforeLabel = AddLabel(state.memory, StringTable.GetCachedString38(), 20, 76, TextMuted, 8.5f);
            state.meter = new ToggleSwitch(motion) { Location = new Point(20, 104), Height = 14 };
            state.detail = AddLabel(state.memory, StringTable.GetCachedString38(), 20, 130, TextMuted, 8.5f);
            state.detail.AutoSize = false; state.detail.Height = 60;
            state.clear = CreateButton(StringTable.LoadText689(), 180);
            state.select = CreateButton(StringTable.xA(), 180);
            state.auto = CreateCheckBox(StringTable.ChecklistRow3(), settings.MemoryAutoClean, 20, 0);
            state.policy = AddLabel(state.memory, StringTable.LoadText662(), 20, 0, TextMuted, 8f);
            state.policy.AutoSize = false;
            state.memory.Controls.AddRange(new Control[] { state.meter, state.clear, state.select, state.auto });
            state.showAvailable = state.ShowAvailable;
            state.update = state.ShowMemory;
            state.arrange = state.LayoutControls;
            state.clear.Click += OnRestoreClicked;
            state.select.Click += state.CleanMemory;
            state.auto.CheckedChanged += state.ToggleAutoClean;
            MemoryUpdated += state.update;
            state.memory.Disposed += state.Unsubscribe;
            state.memory.Resize += state.RequestArrange;
            state.update();
            state.arrange();
            return state.memory;
        }

        /// <summary>The application card on the settings page: elevation, autostart, notifications, memory use and tweak count.</summary>
        private Panel CreateStartupCard(ContentPage page)
        {
            var state = new StatusCardPanel { mainForm = this };
            state.card = CreatePanel(800, 300, 0, 0);
            state.heading = AddLabel(state.card, StringTable.GetCachedString796(), 20, 16, TextMain, 11f);
            state.status = AddLabel(state.card, StringTable.GetCachedString38(), 20, 0, TextMuted, 9.5f);
            state.admin = CreateButton(StringTable.ElevationPromptTitle(), 215);
            // Autostart stays disabled until its registered state has been read.
            state.startup = CreateCheckBox(StringTable.GetCachedString301(), false, 20, 0);
            state.startup.Enabled = false;
            state.notifications = CreateCheckBox(StringTable.GetCachedString1097(), settings.TrayNotifications, 20, 0);
            state.usage = AddLabel(state.card, StringTable.GetCachedString38(), 20, 0, TextMuted, 9.5f);
            state.backup = AddLabel(state.card, StringTable.GetCachedString38(), 20, 0, TextMuted, 9.5f);
            state.refresh = CreateButton(StringTable.GetCachedString321(), 160);
            state.card.Controls.AddRange(new Control[] { state.admin, state.startup, state.notifications, state.refresh });
            state.arrange = state.Arrange;
            state.update = state.UpdateMemoryUsage;
            state.read = state.RefreshBackup;
            state.admin.Click += state.UpdateStatus;
            state.startup.CheckedChanged += state.ToggleStartup;
            state.notifications.CheckedChanged += state.SaveNotifications;
            state.refresh.Click += state.OnReadClick;
            state.status.TextChanged += state.RequestArrange;
            state.card.Resize += state.OnResize;
            page.Controls.Add(state.card);
            state.read();
            return state.card;
        }
    }
}
