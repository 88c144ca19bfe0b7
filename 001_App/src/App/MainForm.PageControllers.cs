/*
 * Nested controllers and helpers behind the main window's pages and frame. They cover the driver
 * update list, a recent-record list, a choice-driven tweak dialog, a power plan dialog, the custom
 * caption buttons and resize grips, deferred page building and a generic background loader. The
 * owner wires each controller by filling its public fields with controls and delegates, and their
 * handlers run as UI events. Slow work goes through LoadInBackground or LoadIntoView, and a
 * completion callback then writes results back into the controller's fields and re-renders. The
 * tweak and power plan controllers disable their action panels while work runs, and their closing
 * handlers cancel form closing until the panels are re-enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Text;
using RustCompanion;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class DriversPage
        {
            /// <summary>
            /// Every item must carry a non-null Update, because the Windows check, the confirmation
            /// text and the grouping key all read it directly. When any item needs Windows, nothing
            /// is installed and the user is only offered to open a target. Otherwise the user
            /// confirms once, accepts the terms of each update identity, and then the whole batch
            /// goes to the elevated channel in one request.
            /// </summary>
            public void RunUpdates(DriverUpdate[] items)
            {
                // An empty batch returns before any dialog is shown.
                if (items.Length == 0) return;
                // The predicate delegate is cached in a static field on first use and shared by
                // every page instance. If any one item needs Windows, the entire batch is
                // abandoned.
                if (items.Any(hasUpdateFilter ?? (hasUpdateFilter = NeedsWindowsRestart)))
                {
                    // The message names the title of the first item's update, and the method
                    // returns whether or not the user accepts.
                    if (Host.Confirm(StringTable.GetCachedString3660(), StringTable.GetCachedString3661() + items[0].Update.Title + StringTable.GetCachedString3662())) Host.OpenTarget(StringTable.GetCachedString848(), StringTable.GetCachedString38());
                    return;
                }
                // The confirmation lists one line per item, built by BuildSearchText and joined
                // with a separator. Declining stops before any terms are shown.
                if (!Host.Confirm(StringTable.GetCachedString3663(),
                    string.Join(StringTable.GetCachedString131(), items.Select(driverName ?? (driverName = BuildSearchText))) +
                    StringTable.GetCachedString3664())) return;
                // Items are grouped by update identity, ignoring case, so "ABC" and "abc" form one
                // group and its terms are shown only once.
                foreach (IGrouping<string, DriverUpdate> entries in items.GroupBy(driverVendor ?? (driverVendor = GetIdentity), StringComparer.OrdinalIgnoreCase))
                {
                    // The terms text is taken from the first item of the group and stands for the
                    // whole group.
                    string terms = entries.First().Update.Terms;
                    if (!string.IsNullOrWhiteSpace(terms))
                    {
                        // No is the default button, and any answer other than Yes aborts the
                        // entire run, including groups already accepted.
                        if (App2.MessageDialog.CreateMessageDialog(Host, terms, StringTable.GetCachedString3665() + entries.First().Update.Title, MessageBoxButtons.YesNo,
                            MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2, new[] { StringTable.GetCachedString3666(), StringTable.LoadText543() }) != DialogResult.Yes) return;
                        // A SHA-256 Base64 hash of the terms is stored on every item in the group,
                        // not the terms text itself.
                        foreach (DriverUpdate item in entries) item.Update.AcceptedTerms = DriverCatalog.ComputeSha256Base64(terms);
                    }
                }
                // The first delegate produces the result text and the second receives it to report
                // it and reload the list.
                Host.LoadIntoView<string>(view, delegate
                {
                    return Host.RunAndLog(StringTable.GetCachedString302(), StringTable.GetCachedString3892(), delegate
                    {
                        // The using block disposes the channel whether RequestUpdates returns or
                        // throws.
                        using (TweakGuard.ElevatedChannel channel = new TweakGuard.ElevatedChannel())
                        {
                            // Only ProfileException is turned into text, one line per item. For
                            // items A and B with the error message "denied", that gives
                            // "A<sep>denied" and "B<sep>denied" on two lines. Any other exception
                            // leaves the delegate.
                            try { return channel.RequestUpdates(items); }
                            catch (TweakGuard.ProfileException error) { return string.Join(Environment.NewLine, items.Select(item => item.Name + StringTable.GetCachedString3908() + error.Message)); }
                        }
                    });
                },
                    delegate(string result)
                    {
                        App2.MessageDialog.CreateMessageDialog(Host, result, StringTable.GetCachedString3893(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
                        // After the report the list reloads with false, the same flag
                        // AutoLoadIfEmpty passes, while an explicit load request passes true.
                        load(false);
                    });
            }

            /// <summary>
            /// Opens the installer path resolved for the selected row, and does nothing when the
            /// resolver returns null.
            /// </summary>
            public void OpenSelectedLink(object sender, EventArgs e)
            {
                DriverUpdate selected = view.GetSelectedTag<DriverUpdate>(); string path = DriverCatalog.ResolveInstallerPath(selected);
                if (path != null) Host.OpenTarget(path, StringTable.GetCachedString38());
            }

            public void OnLoadRequested(object sender, EventArgs e) { load(true); }

            public void OnSelectionChanged(object sender, EventArgs e)
            {
                // Every row's Tag must hold a DriverUpdate, which ToListViewItem guarantees. An
                // empty selection produces an empty array.
                update(view.List.SelectedItems.Cast<ListViewItem>().Select(driverFromRow ?? (driverFromRow = GetTaggedRecord)).ToArray());
            }

            public void ShowAvailableUpdates(object sender, EventArgs e)
            {
                // Takes every loaded driver that has an update not needing Windows, whatever the
                // current search, group, filter or selection.
                update(data.Where(isChecked ?? (isChecked = IsUpdatable)).ToArray());
            }

            public void OnSearchChanged(object sender, EventArgs e) { render(); }
            public void OnGroupChanged(object sender, EventArgs e) { render(); }
            public void OnFilterChanged(object sender, EventArgs e) { render(); }
            public void OnSelectAllRequested(object sender, EventArgs e) { select(); }
            /// <summary>
            /// Loads only the first time the view is visible with no data. data must already be a
            /// non-null array.
            /// </summary>
            public void AutoLoadIfEmpty(object sender, EventArgs e) { if (view.Visible && data.Length == 0) load(false); }
            private static DriverUpdate GetItemRecord(ListViewItem row) { return (DriverUpdate)row.Tag; }
            private static bool HasUpdateInfo(DriverUpdate driver) { return driver.Update != null; }
            private static bool IsNotWindowsOnly(DriverUpdate driver) { return !driver.Update.NeedsWindows; }
            private static bool HasCompatibleUpdate(DriverUpdate driver) { return driver.Update != null && !driver.Update.NeedsWindows; }

            /// <summary>
            /// The search box is matched against name, vendor, version and group. Index 0 in either
            /// combo means no restriction. Any other index needs an exact, case-sensitive match, so
            /// group "Display" keeps only drivers whose Group is exactly "Display".
            /// </summary>
            public bool MatchesFilters(DriverUpdate driver)
            {
                return view.Matches(new[] { driver.Name, driver.Vendor, driver.Version, driver.Group }) &&
                       (group.SelectedIndex == 0 || driver.Group == group.Text) &&
                       (filter.SelectedIndex == 0 || driver.Status == filter.Text);
            }

            /// <summary>
            /// Builds six columns. Without an update, the fourth column shows a placeholder and the
            /// fifth shows the vendor. With an update, they show the update's display text and a
            /// fixed string. The record rides along in Tag for the selection handlers.
            /// </summary>
            private static ListViewItem ToListViewItem(DriverUpdate driver)
            {
                return new ListViewItem(new[] { driver.Name, driver.Group, driver.Version,
                    driver.Update == null ? StringTable.GetCachedString2017() : driver.Update.Display,
                    driver.Update == null ? driver.Vendor : StringTable.GetCachedString353(),
                    driver.Status }) { Tag = driver };
            }

            private static bool HasUpdateDetails(DriverUpdate driver) { return driver.Update != null; }
            private static bool NeedsWindowsRestart(DriverUpdate driver) { return driver.Update.NeedsWindows; }
            /// <summary>
            /// Produces one line of the install confirmation: name, version and update display
            /// text, joined by fixed separators.
            /// </summary>
            private static string BuildSearchText(DriverUpdate driver) { return driver.Name + StringTable.GetCachedString37() + driver.Version + StringTable.GetCachedString31() + driver.Update.Display; }
            /// <summary>
            /// Grouping key used by RunUpdates to show each set of terms once.
            /// </summary>
            private static string GetIdentity(DriverUpdate driver) { return driver.Update.Identity; }
            private static DriverUpdate GetTaggedRecord(ListViewItem row) { return (DriverUpdate)row.Tag; }
            private static bool IsUpdatable(DriverUpdate driver) { return driver.Update != null && !driver.Update.NeedsWindows; }
            /// <summary>
            /// Lazily created delegate caches, filled with the ?? pattern on first use and shared
            /// across all instances.
            /// </summary>
            private static Func<DriverUpdate, bool> hasUpdateFilter, isChecked;
            private static Func<DriverUpdate, string> driverName, driverVendor;
            private static Func<ListViewItem, DriverUpdate> driverFromRow;

            /// <summary>
            /// Pairs a scan with its completion. LoadScan runs the scan with the updates flag, and
            /// ApplyScan hands the result and the same flag to the owning page and re-renders.
            /// </summary>
            private sealed class ScanLoader
            {
                public DriversPage owner;
                public bool updates;

                public DriverUpdate[] LoadScan() { return DriverCatalog.ScanDrivers(updates); }

                public void ApplyScan(DriverUpdate[] items)
                {
                    // data and scanned are set together so the flag always describes the array it
                    // sits beside.
                    owner.data = items; owner.scanned = updates;
                    owner.render();
                }
            }
        }
        /// <summary>
        /// Shows rows read from the data directory. LoadRows reads them in the view's loader,
        /// SetRows stores them and calls render, and RefreshList filters and counts what is shown.
        /// </summary>
        private sealed class PackageListController
        {
            public ResultPanel view; public string[][] rows; public Action render; public Action load;
            public MainForm Owner;
            private static Func<string[], ListViewItem> itemConverter;

            public void RefreshList()
            {
                // Each row array becomes both the item text and its Tag, so ShowDetail can read
                // the full row back.
                view.SetItems(rows.Where(MatchesRow).Select(itemConverter ?? (itemConverter = ToRowItem)));
                // The count is taken after filtering, so it reflects visible rows, not all loaded
                // rows.
                view.Status.Text = StringTable.GetCachedString3667() + view.List.Items.Count + StringTable.GetCachedString3668();
            }

            public void LoadRows() { Owner.LoadIntoView<string[][]>(view, LoadPackageRows, SetRows); }
            public void OnRenderRequested(object sender, EventArgs e) { render(); }
            /// <summary>
            /// Writes each cell of the selected row on its own line. With no selection the detail
            /// text is left unchanged.
            /// </summary>
            public void ShowDetail(object sender, EventArgs e) { string[] row = view.GetSelectedTag<string[]>(); if (row != null) view.Detail.Text = string.Join(Environment.NewLine, row); }
            /// <summary>
            /// Reloads every time this fires while the view is visible, not only on the first
            /// showing.
            /// </summary>
            public void OnVisibleLoad(object sender, EventArgs e) { if (view.Visible) load(); }
            /// <summary>
            /// Only rows of exactly four cells are shown, so a three-cell row is skipped even if it
            /// matches the search.
            /// </summary>
            public bool MatchesRow(string[] row) { return row.Length == 4 && view.Matches(row); }

            private static ListViewItem ToRowItem(string[] row) { return new ListViewItem(row) { Tag = row }; }

            private string[][] LoadPackageRows() { return AuditLog.ReadRecent(Owner.settings.DataDirectory); }
            public void SetRows(string[][] loaded) { rows = loaded; render(); }
        }
        /// <summary>
        /// Forwards layout changes to the action-row fitting helper, and relays layout events to
        /// the fit handler with a null sender.
        /// </summary>
        private sealed class LayoutRefresher
        {
            public TableLayoutPanel layout; public FlowLayoutPanel actions; public EventHandler fit;
            public void OnLayoutChanged(object sender, EventArgs e) { ColumnListPanel.FitActionsRow(layout, actions, 1, 34); }
            public void OnLayoutFit(object sender, LayoutEventArgs e) { fit(null, EventArgs.Empty); }
        }
        private sealed class DialogHolder2 { public Form dialog; }
        /// <summary>
        /// Runs one named value change in the background. A null choice skips the confirmation, and
        /// any other choice picks its own confirmation text.
        /// </summary>
        private sealed class ActionPanelController
        {
            public DialogHolder2 dialogHolder; public HexTextBox status; public FlowLayoutPanel actions; public Action<string> run;
            public MainForm mainForm;
            public void RunChoice(string choice)
            {
                bool isPrimary = choice == StringTable.GetCachedString1081();
                // Three confirmation texts are chosen by choice: the primary string, the string
                // also used by RunAlternate, and one text for any other value.
                if (choice != null && !mainForm.Confirm(dialogHolder.dialog.Text, isPrimary ? StringTable.GetCachedString3671() : choice == StringTable.GetCachedString1044() ? StringTable.GetCachedString3670() : StringTable.GetCachedString3669())) return;
                // Disabling the actions both blocks a second run and makes OnClosingWhileBusy
                // cancel closing until a callback re-enables them.
                actions.Enabled = false; status.Text = StringTable.GetCachedString3672();
                // Success and failure both re-enable the actions. Success shows the result, and
                // failure shows the innermost exception's message.
                LoadInBackground<string>(dialogHolder.dialog, delegate { return TweakGuard.TweakOperations.ApplyValueChange(choice); },
                    delegate(string result) { actions.Enabled = true; status.Text = result; },
                    delegate(Exception error) { actions.Enabled = true; status.Text = error.GetBaseException().Message; });
            }

            /// <summary>
            /// The default run passes null, so it starts without asking for confirmation.
            /// </summary>
            public void RunDefault() { run(null); }
            public void RunAlternate() { run(StringTable.GetCachedString1044()); }
            public void RunSecondary() { run(StringTable.GetCachedString1045()); }
            public void RunPrimary() { run(StringTable.GetCachedString1081()); }
            public void OnClosingWhileBusy(object sender, FormClosingEventArgs e) { if (!actions.Enabled) e.Cancel = true; }
        }
        private sealed class SchemeDialogHolder { public Form dialog; }
        /// <summary>
        /// Power plan dialog. StartReadScheme reads the active plan in the background and
        /// ApplySchemeState sets which buttons apply. WriteScheme changes the plan, stores the
        /// outcome and reads the state again so the buttons follow the new plan.
        /// </summary>
        private sealed class PowerSchemeController
        {
            public SchemeDialogHolder dialogHolder; public HexTextBox status; public string scheme; public string outcome;
            public Action render; public FlowLayoutPanel actions; public Button apply, balanced, undo;
            public Action read; public Action<bool, bool> write;
            public MainForm mainForm;
            private static Func<Tuple<Guid, string, bool, bool, bool>> schemeReader;
            private static Func<OptimizationRecord, bool> targetPredicate;
            /// <summary>
            /// outcome must be non-null. A non-empty outcome is appended after one blank line, so
            /// scheme "X" with outcome "done" shows X, an empty line, then done.
            /// </summary>
            public void UpdateStatusText() { status.Text = scheme + (outcome.Length > 0 ? Environment.NewLine + Environment.NewLine + outcome : StringTable.GetCachedString38()); }

            public void StartReadScheme()
            {
                // The buttons stay disabled until ApplySchemeState decides each one.
                // ShowSchemeError does not enable them again.
                apply.Enabled = balanced.Enabled = undo.Enabled = false;
                LoadInBackground(dialogHolder.dialog, schemeReader ?? (schemeReader = ReadSchemeState), ApplySchemeState, ShowSchemeError);
            }

            public void WriteScheme(bool rollback, bool useBalanced)
            {
                // rollback takes precedence over useBalanced when choosing the confirmation text.
                if (!mainForm.Confirm(dialogHolder.dialog.Text, rollback ? StringTable.GetCachedString3675() : useBalanced ? StringTable.GetCachedString3674() : StringTable.GetCachedString3673())) return;
                actions.Enabled = false;
                // The plan change runs through RunAndLog inside the background delegate. Both
                // callbacks re-enable the actions, store the outcome, render and then call read so
                // the buttons match the new plan.
                LoadInBackground<string>(dialogHolder.dialog, delegate { return mainForm.RunAndLog(StringTable.GetCachedString43(), StringTable.LoadText397(), delegate { return TweakGuard.TweakOperations.SetPowerPlan(rollback, useBalanced); }); },
                    delegate(string result) { outcome = result; render(); actions.Enabled = true; read(); },
                    delegate(Exception error) { actions.Enabled = true; outcome = error.GetBaseException().Message; render(); read(); });
            }

            public void OnApplyClicked(object sender, EventArgs e) { write(false, false); }
            public void OnBalancedClicked(object sender, EventArgs e) { write(false, true); }
            public void OnUndoClicked(object sender, EventArgs e) { write(true, false); }
            public void OnFormClosing3(object sender, FormClosingEventArgs e) { if (!actions.Enabled) e.Cancel = true; }
            public void OnReadRequested(object sender, EventArgs e) { read(); }

            /// <summary>
            /// Item1 is the active plan, and Item2 is its friendly name, or the GUID text when that
            /// lookup returns null. Item3 and Item5 are true when the high-performance and balanced
            /// plans return a friendly name. Item4 is true when the journal holds a matching
            /// record.
            /// </summary>
            private static Tuple<Guid, string, bool, bool, bool> ReadSchemeState()
            {
                Guid active = TweakGuard.PowerPlanNative.GetActivePlanGuid(); Guid current = active;
                return Tuple.Create(current, TweakGuard.PowerPlanNative.GetPlanFriendlyName(active) ?? active.ToString(), TweakGuard.PowerPlanNative.GetPlanFriendlyName(TweakGuard.PowerPlanNative.HighPerformance) != null,
                    TweakGuard.RecordJournal.OpenDefault().Entries.Any(targetPredicate ?? (targetPredicate = IsTargetRecord)), TweakGuard.PowerPlanNative.GetPlanFriendlyName(TweakGuard.PowerPlanNative.Balanced) != null);
            }

            public void ApplySchemeState(Tuple<Guid, string, bool, bool, bool> state)
            {
                scheme = StringTable.GetCachedString3676() + state.Item2;
                // Locked when a game is active and bit 0 of GameModules is set: 3 locks and 2 does
                // not.
                bool locked = mainForm.gameActive && (mainForm.settings.GameModules & 1) != 0;
                // Apply needs the high-performance plan to exist but not be active. Balanced needs
                // that plan to be active and balanced to exist. Undo needs a journal record. So
                // with high-performance active, apply is off and balanced may be on.
                apply.Enabled = !locked && state.Item3 && state.Item1 != TweakGuard.PowerPlanNative.HighPerformance;
                undo.Enabled = !locked && state.Item4;
                balanced.Enabled = !locked && state.Item5 && state.Item1 == TweakGuard.PowerPlanNative.HighPerformance;
                if (locked) scheme += Environment.NewLine + StringTable.GetCachedString3677();
                // When the high-performance plan is missing, a note is added to the status text so
                // the disabled apply button has an explanation.
                if (!state.Item3) scheme += Environment.NewLine + StringTable.GetCachedString3678();
                render();
            }

            public void ShowSchemeError(Exception error) { scheme = error.GetBaseException().Message; render(); }
            /// <summary>
            /// Matches journal records by both kind and target strings, and ReadSchemeState uses it
            /// to enable undo.
            /// </summary>
            private static bool IsTargetRecord(OptimizationRecord record) { return record.Kind == StringTable.GetCachedString12() && record.Target == StringTable.LoadText375(); }
        }
        private sealed class WindowButtonLayout
        {
            public CardPanel top; public AnimatedButton close, min, preferences; public MainForm mainForm;
            /// <summary>
            /// Lays out the buttons from the right edge leftward. With a client width of 800, a
            /// close button 40 wide and a scaled gap of 4, close sits at x = 800 - 40 - 8 = 752.
            /// Minimize sits one gap to its left, and preferences one gap further.
            /// </summary>
            public void PositionButtons(object sender, EventArgs e)
            {
                float dpi = DrawingHelpers.GetDpi(mainForm); int gap = DrawingHelpers.ScaleByDpi(dpi, 4), offsetY = DrawingHelpers.ScaleByDpi(dpi, 8);
                close.Location = new Point(top.ClientSize.Width - close.Width - 2 * gap, offsetY);
                min.Location = new Point(close.Left - min.Width - gap, offsetY);
                preferences.Location = new Point(min.Left - preferences.Width - gap, offsetY);
            }
        }
        private sealed class ResizeGripLayout
        {
            public Panel[] grips;
            public Point origin;
            public Rectangle initial;
            public EdgeFlags dragging;
            public EventHandler place;
            public MainForm mainForm;
            /// <summary>
            /// grips[0] to grips[3] are the left, top, right and bottom strips. The side strips
            /// stop one grip size short of each end, so the top and bottom strips cover the
            /// corners. Max(0, …) keeps sizes non-negative on tiny windows. A 400x300 client with a
            /// grip size of 5 puts the left strip at (0,5,5,290) and the bottom at (0,295,400,5).
            /// </summary>
            public void LayoutGrips(object sender, EventArgs e)
            {
                int gripSize = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(mainForm), 5), width, height; Size clientSize = mainForm.ClientSize; width = clientSize.Width; height = mainForm.ClientSize.Height;
                grips[0].SetBounds(0, gripSize, gripSize, Math.Max(0, height - 2 * gripSize));
                grips[1].SetBounds(0, 0, width, gripSize);
                grips[2].SetBounds(Math.Max(0, width - gripSize), gripSize, gripSize, Math.Max(0, height - 2 * gripSize));
                grips[3].SetBounds(0, Math.Max(0, height - gripSize), width, gripSize);
            }

            /// <summary>
            /// A DPI change reruns placement, because the grip thickness is scaled from the current
            /// DPI.
            /// </summary>
            public void OnDpiChanged(object sender, DpiChangedEventArgs e) { place(mainForm, EventArgs.Empty); }
        }
        /// <summary>
        /// One handler per grip. Drag state lives in the shared ResizeGripLayout, so only one drag
        /// is tracked at a time.
        /// </summary>
        private sealed class ResizeGripHandler
        {
            public ResizeGripLayout parent; public EdgeFlags edge; public Panel grip;

            public void UpdateCursor(object sender, MouseEventArgs e)
            {
                // While dragging, the window is resized only from the grip holding capture, using
                // the cursor offset from the drag origin: an origin of (100,100) and a cursor at
                // (130,90) give (30,-10).
                if (parent.dragging != EdgeFlags.None)
                {
                    if (grip.Capture) parent.mainForm.ResizeWindow(parent.initial, parent.dragging, Point.Subtract(Cursor.Position, new Size(parent.origin)));
                    return;
                }
                // When no drag is active, a hit test picks the cursor. Top-left and bottom-right
                // corners get NWSE, other corners get NESW, pure left or right gets WE, and
                // everything else, including no edge, gets NS.
                EdgeFlags edgeHit = parent.mainForm.HitTestEdge(edge, parent.mainForm.PointToClient(grip.PointToScreen(e.Location)));
                bool horizontal = (edgeHit & (EdgeFlags.Left | EdgeFlags.Right)) != 0, vertical = (edgeHit & (EdgeFlags.Top | EdgeFlags.Bottom)) != 0;
                grip.Cursor = horizontal && vertical ? (edgeHit == (EdgeFlags.Left | EdgeFlags.Top) || edgeHit == (EdgeFlags.Right | EdgeFlags.Bottom) ? Cursors.SizeNWSE : Cursors.SizeNESW) : horizontal ? Cursors.SizeWE : Cursors.SizeNS;
            }

            public void BeginDrag(object sender, MouseEventArgs e)
            {
                // Drags start only with the left button on a normal window, so a maximized or
                // minimized window ignores them.
                if (e.Button != MouseButtons.Left || parent.mainForm.WindowState != FormWindowState.Normal) return;
                // The screen origin, starting bounds and hit edges are recorded before capture, so
                // every later move is measured against the same start.
                parent.origin = grip.PointToScreen(e.Location);
                parent.initial = parent.mainForm.Bounds;
                parent.dragging = parent.mainForm.HitTestEdge(edge, parent.mainForm.PointToClient(parent.origin));
                grip.Capture = true;
            }

            /// <summary>
            /// Releasing the button only drops capture. FinishDrag does the final resize once
            /// capture is gone.
            /// </summary>
            public void EndDragCapture(object sender, MouseEventArgs e) { grip.Capture = false; }

            public void FinishDrag(object sender, EventArgs e)
            {
                // FinishDrag waits while capture is held and ignores calls when no drag is active,
                // so repeated events finish a drag only once.
                if (grip.Capture || parent.dragging == EdgeFlags.None) return;
                // The drag state is cleared before the last resize so further mouse moves fall
                // back to cursor hit testing.
                EdgeFlags finished = parent.dragging; parent.dragging = EdgeFlags.None;
                if (parent.mainForm.WindowState == FormWindowState.Normal) parent.mainForm.ResizeWindow(parent.initial, finished, Point.Subtract(Cursor.Position, new Size(parent.origin)));
                parent.mainForm.OnResizeEnd(EventArgs.Empty);
            }
        }
        private sealed class TextWidthMeasurer
        {
            public float dpi;
            /// <summary>
            /// Returns the text width plus a DPI-scaled padding of 16.
            /// </summary>
            public int MeasureLabelWidth(StyleButton button) { return TextRenderer.MeasureText(button.Text, button.Font).Width + DrawingHelpers.ScaleByDpi(dpi, 16); }
        }
        private sealed class PageRefreshHandler
        {
            public ContentPage page; public MainForm mainForm;
            /// <summary>
            /// Recenters only when this page is the one currently shown.
            /// </summary>
            public void RefreshIfCurrent(object sender, EventArgs e) { if (ReferenceEquals(mainForm.content, page)) mainForm.CenterContent(); }
        }
        /// <summary>
        /// Builds a page lazily on its first paint while it is current. A placeholder message shows
        /// until then and is replaced by the error text if building fails. BuildPage clears the
        /// placeholder, builds with layout suspended, records base positions, centers and animates
        /// the heading.
        /// </summary>
        private sealed class PageBuilder
        {
            public Label message;
            public Action build;
            public bool queued;
            public PaintEventHandler afterPaint;
            public Action<Action> ready;
            public string savedPath;
            public MainForm mainForm;
            public ContentPage page;
            public string name;

            public void OnPagePaint(object sender, PaintEventArgs e)
            {
                // The queued flag stops repeated paints from posting more than one build.
                if (build == null || queued || !ReferenceEquals(mainForm.content, page)) return;
                // BeginInvoke moves the build out of the paint handler into a later message.
                queued = true; page.BeginInvoke((MethodInvoker)BuildPage);
            }

            public void SetBuild(Action buildAction) { build = buildAction; page.Invalidate(); }

            /// <summary>
            /// Shows the error under the placeholder and adds a restore button, which releases the
            /// page by name.
            /// </summary>
            public void ShowBuildError(Exception error)
            {
                message.Text = StringTable.GetCachedString3679() + error.GetBaseException().Message;
                AnimatedButton restore = mainForm.CreateButton(StringTable.GetCachedString3680(), 115); restore.Location = new Point(message.Left, message.Bottom + 8);
                restore.Click += OnRestoreClicked; page.Controls.Add(restore);
            }

            /// <summary>
            /// The path, the profile list and the file check are computed now and captured, and the
            /// returned delegate builds and registers the page later.
            /// </summary>
            public Action CreateProfileRestore()
            {
                string path = MainForm.ReadConfigFileValue(savedPath, StringTable.LoadText511());
                List<App2.MetadataRecord> profiles = App2.ProfileManager.GetBuiltInProfiles();
                bool canRestore = File.Exists(CrosshairUtilities.ResolveImagePath(path));
                return delegate { mainForm.BuildKeyBindPage(path, profiles, canRestore); mainForm.RegisterPage(page, name, StringTable.LoadText511(), path); };
            }

            /// <summary>
            /// Same as the profile variant, but it uses the command catalog and checks for the
            /// metadata file instead of the image file.
            /// </summary>
            public Action CreateDefinitionRestore()
            {
                string path = MainForm.ReadConfigFileValue(savedPath, StringTable.LoadText561());
                List<App2.CommandEntry> definitions = App2.CommandCatalog.CreateCatalog();
                bool canRestore = File.Exists(App2.MetadataFile.GetMetadataPath(path));
                return delegate { mainForm.BuildKeyBindPage(path, definitions, canRestore); mainForm.RegisterPage(page, name, StringTable.LoadText561(), path); };
            }

            public void ShowItems(List<SettingDefinition> items) { ready(delegate { mainForm.BuildCompareDialog(items); }); }

            public void BuildPage()
            {
                queued = false;
                // queued is cleared first, and the paint handler is still attached when this
                // returns early, so a page that was switched away builds on its next paint as the
                // current page.
                if (page.IsDisposed || !ReferenceEquals(mainForm.content, page) || !page.Visible) return;
                // Detaches the paint trigger so the build never repeats. The placeholder is also
                // dropped from the centering table and disposed.
                page.Paint -= afterPaint; mainForm.pageBaseLeft.Remove(message); message.Dispose();
                page.SuspendLayout();
                // ResumeLayout runs in finally, so layout resumes even when build throws.
                try { build(); }
                finally { page.ResumeLayout(true); }
                // Records each control's Left as the base position that centering offsets from.
                foreach (Control control in page.Controls) mainForm.pageBaseLeft[control] = control.Left;
                mainForm.CenterContent();
                if (page.Viewport != null) page.Viewport.UpdateScrollRange();
                // Tweens the heading offset from 5 to 0 with a duration argument of 140.
                mainForm.motion.StartTween(page, 5F, 0F, 140, page.SetHeadingOffset);
            }

            public void OnRestoreClicked(object sender, EventArgs e) { mainForm.ReleasePage(name); }
        }
        /// <summary>
        /// Runs read in DoWork and hands its value to present through the completed event. The
        /// worker is disposed on completion.
        /// </summary>
        private sealed class BackgroundLoader<T0>
        {
            public BackgroundWorker worker;
            public Control target;
            public Func<T0> read;
            public Action<T0> present;
            public Action<Exception> failed;

            public void OnDoWork(object sender, DoWorkEventArgs e) { e.Result = read(); }

            public void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                // When the target control is gone, the result or error is dropped without calling
                // any callback.
                worker.Dispose(); if (target.IsDisposed) return;
                // Result is read only when Error is null, since reading it after a failure throws.
                // An error with no failed callback is ignored.
                if (e.Error == null) present((T0)e.Result); else { if (failed != null) failed(e.Error); }
            }
        }
        /// <summary>
        /// Stacks the category strip, the filter flow and the list at one centered content width,
        /// and stretches the list to the bottom of the visible area.
        /// </summary>
        private sealed class FiltersLayout
        {
            public EventHandler layout;
            public MainForm mainForm;
            public ContentPage page;
            public PillStrip category;
            public FlowLayoutPanel filters;
            public Control list;
            public Action<int> sizeFilters;

            public void LayoutFilters(object sender, EventArgs e)
            {
                float dpi = DrawingHelpers.GetDpi(mainForm); int width = mainForm.GetMaxContentWidth(page), left, gap, listTop, bottom;
                // Centers the column: a client width of 1000 with a content width of 800 gives
                // left = 100.
                Size clientSize = page.ClientSize; left = (clientSize.Width - width) / 2; gap = DrawingHelpers.ScaleByDpi(dpi, 8);
                sizeFilters(width);
                category.Location = new Point(left, mainForm.GetBodyTop(page));
                category.FitToWidth(width, 30);
                filters.SetBounds(left, category.Bottom + gap, width, filters.GetPreferredSize(new Size(width, 0)).Height);
                listTop = filters.Bottom + gap;
                // The viewport's height is used when the page scrolls, so the list fits the
                // visible area rather than the scrolled content.
                int viewHeight; if (page.Viewport != null) { Size viewportSize = page.Viewport.ClientSize; viewHeight = viewportSize.Height; }
                else { viewHeight = page.ClientSize.Height; }
                bottom = viewHeight;
                // The list fills the rest of the height minus the bottom padding, with a minimum
                // of 182 scaled. A view height of 700, a top of 200 and padding of 20 give 480.
                list.SetBounds(left, listTop, width, Math.Max(DrawingHelpers.ScaleByDpi(dpi, 182), bottom - listTop - page.Padding.Bottom));
                if (ReferenceEquals(mainForm.content, page)) mainForm.CenterContent();
            }

            /// <summary>
            /// Relayout is skipped for a disposed page.
            /// </summary>
            public void OnPageResized(object sender, EventArgs e) { if (!page.IsDisposed) layout(page, EventArgs.Empty); }
        }
        private sealed partial class DashboardPage
        {
            public ContentPage page;
            public CardPanel upper;
            public Panel score;
            public App2.ValueGauge scoreView;
            public App2.SegmentedTabs scoreActions;
            public Button refresh;
            public Panel specs;
            public string[] names;
            public Label[] specValues;
            public Panel performance;
            public Label graphTitle;
            public AnimatedButton hardware;
            public AnimatedButton drivers;
            public AnimatedButton diagnostics;
            public ToggleButton gameMode;
            public Panel actions;
            public Panel actionRow;
            public Control[] gameActions;
            public int[] gameActionWidths;
            public Checklist.ChecklistPanel gameStatus;
            public Label cpuLegend;
            public Label gpuLegend;
            public App2.UsageGraph graph;
            public Label graphStart;
            public Label graphEnd;
            public Label cpu;
            public Label ram;
            public Label disk;
            public Label gpu;
            public Label processes;
            public Action updateScore;
            public Action<bool> openOptimization;
            public Label[] metrics;
            public Label[] specNames;
            public bool checklistOpen;
            public Action stackOverview;
            public Action arrange;
            public Action readGameStatus;
            public Action syncGameMode;
            public MainForm Owner;
            /// <summary>
            /// Static delegate caches filled on first use and shared across instances.
            /// </summary>
            private static Func<int> heightGetter;
            private static Func<SettingDefinition, bool> ScanFilter;
            private static Func<Label, int> LabelBottomSelector;

            public void OnModeToggled(object sender, EventArgs e) { Owner.SetBackgroundResourceMode(gameMode.Checked); }

            /// <summary>
            /// Disables refresh and shows a status text, then computes the score in the background.
            /// The loader is bound to the score panel, so results arriving after it is disposed are
            /// dropped.
            /// </summary>
            public void RefreshScore()
            {
                refresh.Enabled = false; scoreView.SetStatus(StringTable.GetCachedString2013());
                LoadInBackground<int>(score, heightGetter ?? (heightGetter = ComputeScore), OnScoreUpdated, OnScoreFailed);
            }

            public void OnUpdateScoreClicked(object sender, EventArgs e) { updateScore(); }

            /// <summary>
            /// Shows the wizard modally and disposes it afterward. When it ran an operation, two
            /// cached pages are removed so they are built again. The score is refreshed whether or
            /// not anything ran.
            /// </summary>
            public void OpenOptimization(bool restoreMode)
            {
                using (TweakGuard.WizardForm wizard = new TweakGuard.WizardForm(Owner.settings.ConfigPath, Owner.ShowNotesDialog, Owner.DeferredOptimization, restoreMode, Owner.PickInstallation, Owner.settings.EconomicalInterface))
                {
                    wizard.ShowDialog(Owner); if (wizard.RanOperation) { Owner.RemoveCachedPage(StringTable.LoadText425()); Owner.RemoveCachedPage(StringTable.LoadText423()); }
                }
                updateScore();
            }
        }
    }
}
