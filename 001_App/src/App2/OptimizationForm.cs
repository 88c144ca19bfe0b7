/*
 * Shows the entries of a system scan in a searchable, filterable list with a detail pane, and lets
 * the user change or restore a selected entry that has an `Optional` record. `Start` runs the scan
 * and reads past optimization records from the journal on a background worker. `Apply` then
 * rebuilds the list, and `RefreshSelection` updates the buttons and details for the current row.
 * `Mutate` confirms with the user, applies the change on a worker, writes an audit line when a
 * journal folder was given, and rescans. The shared `busy` flag keeps a scan and a change from
 * overlapping, and `writing` keeps the form open while a change is running.
 */
namespace App2 {
    using App;
    using App.Text;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using TweakGuard;


    internal sealed class OptimizationForm : Form {
        private static readonly Color Surface = Color.FromArgb(22, 22, 22), Ink = Color.FromArgb(242, 242, 242), Muted = Color.FromArgb(181, 181, 186);

        private readonly ListView list; private readonly StyledComboBox filter; private readonly TextBox search, detail; private readonly Label summary;
        /// <summary>
        /// Past journal records of the optimization kind; they decide whether Restore is offered
        /// for the selected entry.
        /// </summary>
        private readonly Button reload, change, restore, issues; private ScanReport snapshot; private RustCompanion.OptimizationRecord[] history = new RustCompanion.OptimizationRecord[0];
        /// <summary>
        /// `Changed` becomes true after any successful change, for callers to check once the form
        /// closes; a null `journalFolder` turns off audit logging.
        /// </summary>
        private bool busy, writing; internal bool Changed { get; private set; } private readonly string journalFolder;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

        /// <summary>
        /// With `nested`, the form is hosted as a child control. It has no border, no title row, no
        /// Close button and no DPI autoscaling, and its row heights are tighter.
        /// </summary>
        public OptimizationForm(string folder = null, bool nested = false) {
            list = new ListView(); filter = new StyledComboBox(); search = new HexTextBox(); detail = new HexTextBox(); summary = new Label(); journalFolder = folder;
            reload = Button(StringTable.GetCachedString321()); change = Button(StringTable.GetCachedString339()); restore = Button(StringTable.GetCachedString340()); issues = Button(StringTable.LoadText589());
            if (nested) { TopLevel = false; FormBorderStyle = FormBorderStyle.None; }
            Text = StringTable.GetCachedString303(); ClientSize = new Size(885, 545); MinimumSize = nested ? Size.Empty : new Size(625, 420);
            AutoScaleDimensions = new SizeF(96f, 96f);
            AutoScaleMode = nested ? AutoScaleMode.None : AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(12, 12, 12); ForeColor = Ink; Font = FontLoader.GetFontByName(9f,StringTable.LoadText442()); StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = nested ? new Padding(18) : new Padding(18, 14, 18, 14), ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row 3 (the list) takes the remaining height as a percentage; the others are fixed,
            // with row 0 at zero height when nested because no title is added.
            int[] heights = nested ? new[] { 0, 34, 30, 0, 96, 39 } : new[] { 32, 34, 24, 0, 122, 39 };
            for (int i = 0; i < heights.Length; i++) layout.RowStyles.Add(i == 3 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, heights[i]));
            if (!nested) layout.Controls.Add(new Label { Text = StringTable.OptimizationTitle(), Font = FontLoader.GetFontByName(14f,StringTable.LoadText520()), ForeColor = Ink, Dock = DockStyle.Fill, UseCompatibleTextRendering = true }, 0, 0);
            search.BackColor = Surface; search.ForeColor = Ink; search.AccessibleName = StringTable.SearchAccessibleName();
            filter.AccessibleName = StringTable.FilterAccessibleName(); filter.Items.AddRange(new object[] { StringTable.FilterAllEntries(), StringTable.FilterChangeableEntries(), StringTable.FilterEnabledEntries(), StringTable.FilterDisabledEntries(), StringTable.FilterHiddenEntries() }); filter.SelectedIndex = 0;
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
            toolbar.Controls.AddRange(new Control[] { search, filter, reload });
            summary.Dock = DockStyle.Fill; summary.ForeColor = Muted; summary.AutoEllipsis = true;
            list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false; list.AccessibleName = StringTable.ListAccessibleName();
            var dt = new ColumnListPanel(list, new[] { StringTable.NameColumn(), StringTable.FolderColumn(), StringTable.AuthorColumn(), StringTable.GetCachedString334() }, null);
            dt.Dock = DockStyle.Fill;
            dt.SetColumnWeights(new[] { 35, 27, 20, 18 });
            detail.Dock = DockStyle.Fill; detail.Multiline = true; detail.ReadOnly = true; detail.ScrollBars = ScrollBars.Vertical;
            detail.BackColor = Surface; detail.ForeColor = Ink; detail.AccessibleName = StringTable.DetailAccessibleName();
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true };
            var close = Button(StringTable.LoadText667()); close.DialogResult = DialogResult.Cancel;
            // A nested form has no dialog to cancel, so the Close button is discarded.
            if (nested) close.Dispose(); else { CancelButton = close; footer.Controls.Add(close); }
            footer.Controls.AddRange(new Control[] { restore, change, issues });
            layout.Controls.Add(toolbar, 0, 1); layout.Controls.Add(summary, 0, 2); layout.Controls.Add(dt, 0, 3); layout.Controls.Add(detail, 0, 4); layout.Controls.Add(footer, 0, 5);
            summary.Margin = dt.Margin = detail.Margin = footer.Margin = new Padding(0, 8, 0, 0);
            search.Margin = filter.Margin = new Padding(0, 5, 8, 8); reload.Margin = Padding.Empty;
            foreach (Control x in footer.Controls) x.Margin = new Padding(8, 0, 0, 8);
            // Sizes the toolbar from the inner width. Take a scale where the widths stay 115, 211
            // and 116, with gaps of 8 + 8 = 16. At width 800, the filter gets 211 and search gets
            // 800 − 211 − 116 − 16 = 457. At width 400, which is below 458, search takes 392 and
            // wraps onto its own line, and the filter gets min(211, 276) = 211.
            Action fit = () => { float s = DrawingHelpers.GetDpi(layout); int width = Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal);
                Padding m = search.Margin;
                int gaps=m.Horizontal+filter.Margin.Horizontal;
                int minSearch=DrawingHelpers.ScaleByDpi(s,115),maxFilter=DrawingHelpers.ScaleByDpi(s,211),maxReload=DrawingHelpers.ScaleByDpi(s,116);
                if(width<minSearch+maxFilter+maxReload+gaps){ search.Width=Math.Max(1,width-search.Margin.Horizontal); filter.Width=Math.Max(1,Math.Min(maxFilter,width-filter.Margin.Horizontal-maxReload)); }
                else { filter.Width=maxFilter; search.Width=width-maxFilter-maxReload-gaps; }
                reload.Width=maxReload;
                // Row heights are recomputed because the wrapping toolbar, footer and summary
                // label can change height after widths change.
                ColumnListPanel.FitActionsRow(layout,toolbar,1,34); ColumnListPanel.FitActionsRow(layout,footer,5,39); ColumnListPanel.FitLabelRow(layout,summary,2); };
            layout.Resize += delegate { fit(); }; toolbar.Layout += delegate { ColumnListPanel.FitActionsRow(layout,toolbar,1,34); }; footer.Layout += delegate { ColumnListPanel.FitActionsRow(layout,footer,5,39); }; VisibleChanged += delegate { if (Visible) fit(); }; summary.TextChanged += delegate { ColumnListPanel.FitLabelRow(layout,summary,2); };
            Controls.Add(layout);
            fit();
            search.TextChanged += (_, __) => Apply(); filter.SelectedIndexChanged += (_, __) => Apply();
            list.SelectedIndexChanged += (_, __) => RefreshSelection(); reload.Click += (_, __) => Start();
            change.Click += (_, __) => Mutate(false); restore.Click += (_, __) => Mutate(true);
            issues.Click += (_, __) => { if (snapshot != null) MessageDialog.CreateMessageDialog(this, string.Join(StringTable.GetCachedString131(), snapshot.Issues), StringTable.IssuesTitle(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); };
            // The first scan waits for `Shown` so the window appears before the background work
            // starts.
            issues.Enabled = false; Shown += delegate { Start(); }; FormClosing += (_, e) => { if (writing) e.Cancel = true; }; RefreshSelection();
        }
        /// <summary>
        /// Sets DWM attribute 20 to 1 each time a window handle is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); int value=1; DwmSetWindowAttribute(Handle,20,ref value,4); }
        /// <summary>
        /// Builds every action button with the same size, colours, font and flat border.
        /// </summary>
        private static Button Button(string text) { var button = new AnimatedButton { Text = text, Size = new Size(111, 30), BackColor = Surface, ForeColor = Ink, Font = FontLoader.GetFontByName(8f,StringTable.LoadText456()), FlatStyle = FlatStyle.Flat }; button.FlatAppearance.BorderColor = Color.FromArgb(83, 83, 88); return button; }

        /// <summary>
        /// The `busy` guard keeps repeated Reload clicks from starting overlapping scans;
        /// `RefreshSelection` then disables Change and Restore.
        /// </summary>
        private void Start() {
            if (busy) return; busy = true; reload.Enabled = false; summary.Text = StringTable.ScanningText(); RefreshSelection();
            // A journal read failure becomes an entry in the scan's issues instead of failing the
            // whole scan.
            var worker = new BackgroundWorker(); worker.DoWork += (_, e) => { var value=GpuEntry.ScanSystem(); RustCompanion.OptimizationRecord[] all=new RustCompanion.OptimizationRecord[0]; try { all=RecordJournal.OpenDefault().Entries.Where(x => x.Kind == StringTable.OptimizationKind()).ToArray(); } catch (Exception ex) { value.Issues.Add(StringTable.HistoryReadFailedPrefix()+ex.Message); } e.Result = Tuple.Create(value, all); };
            worker.RunWorkerCompleted += (_, e) => { worker.Dispose(); if (IsDisposed||Disposing) return; busy = false; reload.Enabled = true;
                // On failure, the previous `snapshot` and `history` stay in place and only the
                // summary shows the error.
                if (e.Error != null) { summary.Text = StringTable.ScanFailedPrefix() + e.Error.Message; RefreshSelection(); return; }
                Tuple<ScanReport, RustCompanion.OptimizationRecord[]> result=(Tuple<ScanReport, RustCompanion.OptimizationRecord[]>)e.Result; snapshot=result.Item1; history=result.Item2; Apply(); }; worker.RunWorkerAsync();
        }

        /// <summary>
        /// Each list item's `Tag` holds its scanned entry, set in `Apply`.
        /// </summary>
        private ModuleInfo Selected { get { return list.SelectedItems.Count == 0 ? null : (ModuleInfo)list.SelectedItems[0].Tag; } }

        /// <summary>
        /// The selected path is kept so the same entry is reselected after the list is rebuilt.
        /// </summary>
        private void Apply() { if (snapshot == null) return; string path = Selected == null ? null : Selected.Path;
            string text = search.Text.Trim(); int guaranteed = snapshot.Entries.Count(x => x.Optional != null);
            list.BeginUpdate();
            try { list.Items.Clear(); foreach (var x in snapshot.Entries) {
                // Filter indices: 1 keeps changeable entries, 2 and 3 split entries on one state
                // value, and 4 keeps hidden ones; 0 keeps everything.
                if (filter.SelectedIndex == 1 && x.Optional == null) continue;
                if (filter.SelectedIndex == 2 && x.State == StringTable.GetCachedString337()) continue; if (filter.SelectedIndex == 3 && x.State != StringTable.GetCachedString337()) continue; if (filter.SelectedIndex == 4 && !x.Hidden) continue;
                // An empty or all-space search matches every entry; otherwise any of the five
                // fields must contain the text, ignoring case.
                if (text.Length > 0 && !new[] { x.Path, x.Author, x.Company, x.Description, x.Actions }.Any(v => v != null && v.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)) continue;
                var item = new ListViewItem(new[] { x.Name, x.Folder, x.Author, x.State }); item.Tag = x; item.ToolTipText = x.Path + Environment.NewLine + x.Description; list.Items.Add(item); item.Selected = x.Path == path;
            } } finally { list.EndUpdate(); list.Invalidate(); }
            // Counts cover the whole snapshot, not just the shown rows. For example, 40 entries
            // with 12 changeable give 12 changeable and 28 fixed.
            summary.Text = StringTable.SummaryTotalPrefix()+snapshot.Entries.Count + StringTable.SummaryShownPrefix() + list.Items.Count + StringTable.SummaryChangeablePrefix() + guaranteed + StringTable.SummaryFixedPrefix() + (snapshot.Entries.Count - guaranteed) + StringTable.SummaryIssuesPrefix() + snapshot.Issues.Count; issues.Enabled = snapshot.Issues.Count > 0; RefreshSelection(); }

        private void RefreshSelection() {
            // Change needs an idle form and a selected entry that has an `Optional` record.
            var selected = Selected; var option = selected == null ? null : selected.Optional; change.Enabled = !busy && option != null;
            // Restore also needs a journal record with the same target and identity.
            restore.Enabled = !busy && option != null && history.Any(x => x.Target == option.Record.Target && x.Identity == option.Record.Identity);
            // The label shows the disable verb when the entry is currently enabled, and the other
            // verb otherwise.
            change.Text = option == null ? StringTable.GetCachedString339() : option.ActualEnabled ? StringTable.DisableVerb() : StringTable.LoadText394();
            detail.Text = selected == null ? StringTable.NoSelectionText() : selected.Path + (selected.Hidden ? StringTable.HiddenSuffix() : StringTable.GetCachedString38())+StringTable.AuthorPrefix() + selected.Author + (string.IsNullOrEmpty(selected.Company) ? StringTable.GetCachedString38() : StringTable.CompanyPrefix()+selected.Company)+StringTable.GetCachedString131() + selected.Description + StringTable.GetCachedString131() + selected.Actions + StringTable.GetCachedString131() + (selected.Restriction ?? StringTable.NoRestrictionText());
        }
        /// <summary>
        /// The verb is chosen here, before the worker runs, so the confirmation, the audit line and
        /// the result dialog all use the same one.
        /// </summary>
        private void Mutate(bool restoreChange) { var entry = Selected; if (busy || entry == null || entry.Optional == null) return; var option = entry.Optional; var verb = restoreChange ? StringTable.RestoreVerb() : option.ActualEnabled ? StringTable.DisableVerb() : StringTable.LoadText394();
            // The confirmation defaults to its second button, so pressing Enter cancels.
            if (MessageDialog.CreateMessageDialog(this, verb + StringTable.ConfirmPrefix()+entry.Name + StringTable.ConfirmSuffix(), StringTable.GetCachedString303(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, null) != DialogResult.Yes) return;
            // The list is disabled so the selection can't change while the chosen record is being
            // applied.
            busy = writing = true; reload.Enabled = list.Enabled = false; RefreshSelection(); var worker = new BackgroundWorker();
            // A failure is logged with its message and then rethrown, so the completion handler
            // sees it as `e.Error` and shows a warning.
            worker.DoWork += (_, e) => { try { string result = TweakOperations.ApplyTask(option.Record, restoreChange); if (journalFolder != null) AuditLog.Append(journalFolder, StringTable.GetCachedString303(), verb + StringTable.GetCachedString37() + entry.Name, result); e.Result = result; } catch (Exception ex) { if (journalFolder != null) AuditLog.Append(journalFolder, StringTable.GetCachedString303(), verb + StringTable.GetCachedString37() + entry.Name, StringTable.GetCachedString36() + ex.Message); throw; } };
            // A fresh scan follows every attempt, so the states and restore options reflect what
            // actually changed.
            worker.RunWorkerCompleted += (_, e) => { worker.Dispose(); if (IsDisposed||Disposing) return; busy = false; writing = false; list.Enabled = true; if(e.Error==null) Changed = true; MessageDialog.CreateMessageDialog(this, e.Error == null ? (string)e.Result : e.Error.Message, StringTable.GetCachedString303(), MessageBoxButtons.OK, e.Error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, null); Start(); }; worker.RunWorkerAsync();
        }
    }
}
