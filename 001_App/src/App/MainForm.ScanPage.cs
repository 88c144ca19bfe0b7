/*
 * Supports the tweak scan page and several smaller pages. ScanWorker.Run evaluates all tweaks and
 * routes each progress report, and the final completion, through Controller.post. Both check that
 * currentScan is still this worker's cancellation source, so reports from a replaced scan are
 * dropped. ScanFilter supplies the list predicates over scanResults. The remaining classes read a
 * log tail, copy or open generated text, and lay out and save the options page through
 * settings.SaveAndNotify.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Security.Principal;
using System.Collections.Generic;
using System.ServiceProcess;
using App.Text;
using App2;

namespace App {
    internal sealed partial class MainForm : Form {
        private sealed partial class ScanController {
            private sealed partial class ScanFilter {
                /// <summary>
                /// Indexes scanResults directly, so the tweak must already have a result or a
                /// KeyNotFoundException is raised. Returns true for admin-requiring tweaks whose
                /// result is not marked Unavailable.
                /// </summary>
                public bool IsAdminOnlyUnavailable(SettingDefinition tweak) { return tweak.RequiresAdmin && !Controller.scanResults[tweak.Id].Unavailable; }
                /// <summary>
                /// The ContainsKey guard makes unscanned tweaks return false. The status string
                /// compared here is the same one CompleteScan uses to enable the errors button.
                /// </summary>
                public bool IsCompletedWithStatus(SettingDefinition tweak) { return Controller.scanResults.ContainsKey(tweak.Id) && Controller.scanResults[tweak.Id].Status == StringTable.GetCachedString855(); }
                /// <summary>
                /// Name, description and category are joined and searched once with a
                /// case-insensitive ordinal match. An empty query matches every tweak, because
                /// IndexOf of an empty string returns 0.
                /// </summary>
                public bool MatchesSearch(SettingDefinition tweak) { return (tweak.Name + StringTable.of() + tweak.Description + StringTable.of() + tweak.Category).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0; }
                /// <summary>
                /// Same precondition as above: the tweak must already have an entry in scanResults.
                /// </summary>
                public bool IsUnavailable(SettingDefinition tweak) { return Controller.scanResults[tweak.Id].Unavailable; }
            }
            private sealed class PageRefresher {
                public ScanController Controller;
                public Action update;
                /// <summary>
                /// A refresh that arrives after the page is disposed does nothing.
                /// </summary>
                public void Refresh() { if (!Controller.page.IsDisposed) { update(); } }
            }
            private sealed class ScanWorker {
                /// <summary>
                /// Shared between the scanning call and the callbacks posted back to the UI. It
                /// carries either the report or the exception that ended the scan.
                /// </summary>
                private sealed class ScanState {
                    public ScanWorker Worker;
                    public ScanController Controller;
                    public ApplyReport result;
                    public Exception failure;
                    public bool IsCancellationRequested() { return Worker.token.IsCancellationRequested; }
                    public void CompleteScan() {
                        // Stale-completion guard: if a newer scan replaced currentScan, or it was
                        // cleared, this completion must not reset the buttons or dispose that
                        // scan's source.
                        if (!ReferenceEquals(Controller.currentScan, Worker.cancellation)) { return; }
                        // currentScan is cleared before its source is disposed. Scan is re-enabled
                        // and cancel disabled.
                        Controller.currentScan = null; Worker.cancellation.Dispose(); Controller.scan.Text = StringTable.LoadText587(); Controller.scan.Enabled = true; Controller.cancel.Enabled = false;
                        // A failure message wins over the report. A cancelled scan reports how
                        // many items arrived. A full run lists the report's counts and the elapsed
                        // time and forces progress to 100.
                        if (failure != null) { Controller.summaryLabel.Text = StringTable.ale() + failure.Message; }
                        else if (result.Cancelled) { Controller.summaryLabel.Text = StringTable.alF() + Controller.scannedCount + StringTable.alf(); }
                        else { Controller.summaryLabel.Text = StringTable.aHL() + result.Results.Count + StringTable.alG() + result.Applied + StringTable.alg() + result.NotApplied + StringTable.alH() + result.Results.Count(n => n.InTool) + StringTable.alh() + result.Unavailable + StringTable.alI() + result.Errors + StringTable.ali() + result.ElapsedMilliseconds + StringTable.alJ() + DateTime.Now.ToString(StringTable.Tt()); Controller.progress.Value = 100; }
                        // Errors is enabled exactly when some stored result has the error status
                        // string, and then the list is rebuilt.
                        Controller.errors.Enabled = Controller.scanResults.Values.Any(n => n.Status == StringTable.GetCachedString855()); Controller.rebuild();
                    }
                    public void ReportProgress(int percent, TweakState item) {
                        // Percent is clamped to 0–100, so 105 shows 100 and -3 shows 0. Each
                        // report counts one item, stores it by tweak id and repaints only that
                        // row, and the same stale-scan check drops reports from a replaced scan.
                        Controller.post(() => { if (!ReferenceEquals(Controller.currentScan, Worker.cancellation)) { return; } Controller.progress.Value = Math.Max(0, Math.Min(100, percent)); Controller.scannedCount++; Controller.scanResults[item.Tweak.Id] = item; Controller.list.InvalidateItemById(item.Tweak.Id); });
                    }
                }
                public ScanController Controller;
                public System.Threading.CancellationTokenSource cancellation;
                public System.Threading.CancellationToken token;
                public void Run() {
                    // Both result and failure start null; after Run, exactly one of them is set.
                    var b = new ScanState { Worker = this, Controller = Controller, result = null, failure = null };
                    // If the record journal cannot be opened, the SystemException is swallowed and
                    // h stays null. The current-state predicate then returns false for every tweak
                    // instead of aborting the scan. Cancellation is polled through token.
                    try { global::TweakGuard.RecordJournal h = null; try { h = global::TweakGuard.RecordJournal.OpenDefault(); } catch (SystemException) { } b.result = TweakScanner.EvaluateAll(Controller.allTweaks, () => b.IsCancellationRequested(), b.ReportProgress, TweakService.GetCurrentState, TweakService.IsEnabled, t => h != null && TweakApplier.HasCurrentState(t, h)); }
                    catch (Exception ex) { b.failure = ex; }
                    // Completion is posted whether evaluation finished or threw, so the UI buttons
                    // are reset in both cases.
                    Controller.post(() => b.CompleteScan());
                }
            }
        }
        private sealed class RefreshUnsubscriber {
            public ScanController Controller;
            public System.Action refreshAfterCheck;
            /// <summary>
            /// Removes the same refreshAfterCheck delegate that was added to Guard.Updated.
            /// </summary>
            public void Unsubscribe(object sender, EventArgs e) { Controller.Owner.Guard.Updated -= refreshAfterCheck; }
        }
        private sealed class LanguagePageState {
            public HexTextBox result;
            public StyledComboBox language;
            /// <summary>
            /// The result box receives whatever RandomLinePicker.PickRandom returns for the combo
            /// text.
            /// </summary>
            public void Translate(object sender, EventArgs e) { result.Text = RandomLinePicker.PickRandom(language.Text); }
            /// <summary>
            /// The length check skips the clipboard for empty text, since Clipboard.SetText rejects
            /// an empty string.
            /// </summary>
            public void CopyResult(object sender, EventArgs e) { if (result.Text.Length > 0) { Clipboard.SetText(result.Text); } }
            public AnimatedButton generate;
            public Label status;
            public void OpenResult(object sender, EventArgs e) {
                // If the result is empty, the generate button is clicked first so there is text to
                // copy. After copying, the first shell target is started, and if that throws the
                // second target is tried with its own status text. Any error, including one from
                // the fallback, shows its message in a reddish colour.
                try { if (result.Text.Length == 0) { generate.PerformClick(); } Clipboard.SetText(result.Text); try { Process.Start(new ProcessStartInfo(StringTable.ajM()) { UseShellExecute = true }); status.Text = StringTable.ajm(); } catch { Process.Start(new ProcessStartInfo(StringTable.ajN()) { UseShellExecute = true }); status.Text = StringTable.ajn(); } }
                catch (Exception ex) { status.Text = StringTable.oE() + ex.Message; status.ForeColor = Color.FromArgb(255, 140, 120); }
            }
        }
        private sealed class LogPageState {
            public string path;
            /// <summary>
            /// Reads every line, reverses them and keeps the newest 300, so the text runs
            /// newest-first. A missing file yields a placeholder string instead of an exception.
            /// </summary>
            public string ReadLogTail() { return File.Exists(path) ? string.Join(Environment.NewLine, new Queue<string>(File.ReadLines(path, Encoding.UTF8).Reverse().Take(300))) : StringTable.ajO(); }
            public void ShowLog(string text) { log.Text = text; }
            public ContentPage page; public HexTextBox log;
            /// <summary>
            /// Width is held between 500 and SectionMaxWidth and centred, in unscaled pixels. For
            /// example, a 700-wide page gives min(SectionMaxWidth, 696) and a left edge of 2 if
            /// SectionMaxWidth is larger. The top is fixed at 78 and the height is the client
            /// height minus 90, never below 300.
            /// </summary>
            public void LayoutLog(object sender, EventArgs e) { var width = Math.Min(SectionMaxWidth, Math.Max(500, page.ClientSize.Width - 4)); log.SetBounds(Math.Max(0, (page.ClientSize.Width - width) / 2), 78, width, Math.Max(300, page.ClientSize.Height - 90)); }
            /// <summary>
            /// The error's details are not shown; only a fixed message appears.
            /// </summary>
            public void ShowLogError(Exception error) { log.Text = StringTable.ajo(); }
        }
        private sealed class OptionsLayout {
            public ContentPage page; public Panel card;
            public Panel displayMode; public FlatCheckBox economicalMode; public Label modeHint; public Action applyMode;
            public MainForm Form;
            /// <summary>
            /// Economical mode slows the statistics timer from 1000 ms to 4000 ms and also
            /// reapplies the memory timer.
            /// </summary>
            public void ApplyEconomicalMode() { Form.motion.Economical = Form.settings.EconomicalInterface; Form.statisticsTimer.Interval = Form.settings.EconomicalInterface ? 4000 : 1000; modeHint.Text = Form.settings.EconomicalInterface ? StringTable.ajp() : StringTable.ajP(); Form.ApplyMemoryTimer(); }
            public void OnLayoutRequested(object sender, EventArgs e) { layout(); }
            /// <summary>
            /// The mode is applied to the running form before the setting is persisted.
            /// </summary>
            public void ToggleEconomicalMode(object sender, EventArgs e) { Form.settings.EconomicalInterface = economicalMode.Checked; applyMode(); Form.settings.SaveAndNotify(); }
            public Label overlayLabel; public ComboBox overlayKey;
            public Label fullLabel; public ComboBox fullKey;
            public Label interactionLabel; public ComboBox interactionKey;
            public Label gammaLabel; public ComboBox gammaKey;
            /// <summary>
            /// Each combo must have a Keys item selected, because a null SelectedItem cannot be
            /// unboxed. Hotkeys are re-registered only after all four keys are saved.
            /// </summary>
            public void SaveKeys(object sender, EventArgs e) { Form.settings.OverlayKey = (int)(Keys)overlayKey.SelectedItem; Form.settings.FullPanelKey = (int)(Keys)fullKey.SelectedItem; Form.settings.InteractionKey = (int)(Keys)interactionKey.SelectedItem; Form.settings.GammaKey = (int)(Keys)gammaKey.SelectedItem; Form.settings.SaveAndNotify(); Form.RegisterHotkeys(); }
            public FlatCheckBox start;
            public void ToggleStartMinimized(object sender, EventArgs e) { Form.settings.StartMinimized = start.Checked; Form.settings.SaveAndNotify(); }
            public FlatCheckBox closeToTray;
            public void ToggleCloseToTray(object sender, EventArgs e) { Form.settings.CloseToTray = closeToTray.Checked; Form.settings.SaveAndNotify(); }
            public Label help; public Label display; public Label status;
            /// <summary>
            /// Recentres only when this page is the form's current content.
            /// </summary>
            public void OnPageResized(object sender, EventArgs e) { layout(); if (ReferenceEquals(Form.content, page)) { Form.CenterContent(); } }
            public Panel advanced; public Panel resources; public Label gameTitle; public AnimatedButton gameSettings; public Label exclusionLabel; public HexTextBox exclusions;
            /// <summary>
            /// Stores the raw, untrimmed text and reconfigures resources without calling
            /// SaveAndNotify here.
            /// </summary>
            public void SaveExclusions(object sender, EventArgs e) { Form.settings.BackgroundExclusions = exclusions.Text; configureResources(); }
            public Label resourceStatus; public Action configureResources;
            public void ShowResourceStatus(string message) {
                // Skips the update when the form has no handle or is disposed. The rest is
                // marshalled through BeginInvoke, and an InvalidOperationException raised during
                // teardown is ignored.
                if (!Form.IsHandleCreated || Form.IsDisposed) { return; }
                // The resources panel is resized to end 20 scaled pixels below the status label,
                // then the content is recentred if this page is showing.
                try { Form.BeginInvoke(new Action(() => { if (resourceStatus.IsDisposed) { return; } resourceStatus.Text = message; resources.Height = resourceStatus.Bottom + DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(Form), 20); if (ReferenceEquals(Form.content, page)) { Form.CenterContent(); } })); } catch (InvalidOperationException) { }
            }
            public Action<string> onResourceUpdate;
            public void UnsubscribeResourceUpdate(object sender, EventArgs e) { Form.ResourceMode.Updated -= onResourceUpdate; }
            public Action layout;
            public void LayoutOptions() {
                float dpi = DrawingHelpers.GetDpi(Form);
                int Scale(int value) => DrawingHelpers.ScaleByDpi(dpi, value);
                int margin = Scale(20), columnGap = Scale(12);
                card.Width = Form.GetMaxContentWidth(page);
                // Keys and checkboxes stack into one column below 715 scaled pixels of content
                // width.
                int contentWidth = Math.Max(1, card.Width - 2 * margin); bool stacked = contentWidth < Scale(715);
                var labels = new[] { overlayLabel, interactionLabel, fullLabel, gammaLabel };
                var keys = new[] { overlayKey, interactionKey, fullKey, gammaKey };
                for (int i = 0; i < labels.Length; i++) {
                    // In two columns, overlay and interaction sit on the left and full and gamma
                    // at half width on the right, with rows given by i % 2. Stacked, all four go
                    // down the left. For example, wide with i = 3 gives the right column and y =
                    // 103 scaled.
                    int column = margin + (stacked || i < 2 ? 0 : contentWidth / 2), y = Scale(59 + 44 * (stacked ? i : i % 2));
                    // Each combo sits 188 scaled pixels right of its label and 4 higher.
                    labels[i].Location = new Point(column, y); keys[i].Location = new Point(column + Scale(188), y - Scale(4));
                }
                // Checkboxes start one gap below the lowest label or combo and take half the
                // content width each when not stacked.
                int checkGap = Scale(12), checkWidth = stacked ? contentWidth : Math.Max(1, (contentWidth - checkGap) / 2), labelTop = Math.Max(keys.Max(control => control.Bottom), labels.Max(control => control.Bottom)) + columnGap;
                start.FitToWidth(checkWidth); closeToTray.FitToWidth(checkWidth); start.Location = new Point(margin, labelTop); closeToTray.Location = new Point(stacked ? margin : margin + checkWidth + checkGap, stacked ? start.Bottom + columnGap : start.Top);
                // A MaximumSize with zero height caps the width while leaving the height free, so
                // these labels wrap at the content width.
                help.Location = new Point(margin, Math.Max(start.Bottom, closeToTray.Bottom) + columnGap); help.MaximumSize = display.MaximumSize = status.MaximumSize = new Size(contentWidth, 0);
                display.Location = new Point(margin, help.Bottom + columnGap); status.Location = new Point(margin, display.Bottom + columnGap); card.Height = status.Bottom + margin;
                economicalMode.FitToWidth(contentWidth); economicalMode.Location = new Point(margin, Scale(43)); modeHint.MaximumSize = new Size(contentWidth, 0); modeHint.Location = new Point(margin, economicalMode.Bottom + Scale(5));
                // Order matters from here on: display mode, card, advanced and resources each take
                // their top from the previous control's Bottom.
                displayMode.SetBounds(0, Form.GetBodyTop(page), card.Width, modeHint.Bottom + columnGap);
                card.Top = displayMode.Bottom + columnGap;
                advanced.SetBounds(0, card.Bottom + columnGap, card.Width, advanced.Height);
                gameSettings.Location = new Point(margin, gameTitle.Bottom + columnGap);
                exclusionLabel.MaximumSize = resourceStatus.MaximumSize = new Size(contentWidth, 0);
                exclusionLabel.Location = new Point(margin, gameSettings.Bottom + columnGap);
                exclusions.Location = new Point(margin, exclusionLabel.Bottom + Scale(5)); exclusions.Width = contentWidth;
                resourceStatus.Location = new Point(margin, exclusions.Bottom + columnGap);
                resources.SetBounds(0, advanced.Bottom + columnGap, card.Width, resourceStatus.Bottom + margin);
            }
            /// <summary>
            /// Keeps resources 12 scaled pixels below advanced when advanced changes height.
            /// </summary>
            public void PositionResources(object sender, EventArgs e) { resources.Top = advanced.Bottom + DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(Form), 12); }
        }
    }
}
