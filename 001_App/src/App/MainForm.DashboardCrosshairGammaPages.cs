/*
 * Implements the event handlers, state sync and DPI-aware layout for four settings pages, each a
 * nested class that holds its controls as public fields and reaches the form through Owner. The
 * dashboard page shows live system samples, hardware specs and a 50–100 score. The crosshair page
 * edits style, colour, size, gap, opacity and outline. The gamma page applies display presets, and
 * the profiles page filters a grid of lazily built cards. Settings flow one way: handlers write
 * Owner.settings and call SaveAndNotify, and the sync methods copy settings back into controls
 * only when they differ, so programmatic updates do not save again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Text;
using App2;

namespace App
{
    sealed partial class MainForm : Form
    {
        sealed partial class DashboardPage
        {
            public void OnGameModeOff(object s, EventArgs e) { openOptimization.Invoke(false); }
            public void OnGameModeOn(object s, EventArgs e) { openOptimization.Invoke(true); }
            /// <summary>
            /// Reverts everything through the owner first, then recomputes the score.
            /// </summary>
            public void OnRescanClicked(object s, EventArgs e) { Owner.ConfirmRevertAll(); updateScore.Invoke(); }
            /// <summary>
            /// Disk and GPU readings are nullable: a missing value shows a fallback text instead of
            /// a number. CPU and GPU also go to the history graph, where the GPU may be null.
            /// </summary>
            public void ShowSnapshot(App2.SystemSample a)
            {
                cpu.Text = a.Cpu.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438();
                ram.Text = a.Ram.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438();
                disk.Text = a.Disk.HasValue ? a.Disk.Value.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438() : StringTable.LoadText437();
                gpu.Text = a.Gpu.HasValue ? a.Gpu.Value.ToString(StringTable.GetCachedString23()) + StringTable.LoadText438() : StringTable.LoadText437();
                processes.Text = a.Processes.ToString();
                graph.AddSample(a.Cpu, a.Gpu);
            }
            public void ShowSpecs(HardwareInfo a)
            {
                string[] values
                     = new string[] { a.Cpu, a.Topology, a.Gpu, a.Ram, a.Board, a.Drives, a.Windows };
                // Relies on specValues holding at least seven labels, filled in the fixed order of
                // the array above. Each label's tooltip repeats its full text, which matters when
                // a long value is cut off at the label width.
                for (int i = 0; i < values.Length; i++) { specValues[i].Text = values[i]; Owner.textHints.SetToolTip(specValues[i], values[i]); }
            }
            public void ShowSpecsError(Exception e)
            {
                foreach (var label in specValues) { label.Text = StringTable.LoadText557(); }
            }
            /// <summary>
            /// Tests whether the label's current text matches an entry of names, so it works on
            /// text rather than on control identity.
            /// </summary>
            public bool IsSpecLabel(Label label) { return Array.IndexOf(names, label.Text) >= 0; }
            public void LayoutSections()
            {
                var dpi = DrawingHelpers.GetDpi(Owner);
                int q = DrawingHelpers.ScaleByDpi(dpi, 12);
                // The actions card grows to include the game status list only while the checklist
                // is open; otherwise it ends just below the button row.
                actions.Height = (checklistOpen ? gameStatus.Bottom : actionRow.Bottom) + q;
                // The sections are restacked top to bottom in this order, each one 12 scaled
                // pixels below the one above, so actions must be sized before upper and
                // performance are moved.
                upper.Top = actions.Bottom + q;
                performance.Top = upper.Bottom + q;
            }
            public void LayoutDashboard()
            {
                const int SpecificationWidth = 830;
                var scaler = new DashboardDpiScaler { Owner = this, dpi = DrawingHelpers.GetDpi(Owner) };
                Func<int, int> scale = scaler.Scale;
                // captionOffset centres the content column in the page; when the page is narrower
                // than commonWidth it is clamped to 0 rather than going negative.
                int commonWidth = Owner.GetMaxContentWidth(page), railPadding = scale(SectionCardPadding), columnGap = scale(12), captionOffset = Math.Max(0, page.ClientSize.Width - commonWidth) / 2;
                if (page.HeadingParts != null) { foreach (Control c in page.HeadingParts) c.Left = captionOffset; }
                // Below 830 scaled pixels the score and spec cards stack vertically instead of
                // sitting side by side, and the performance section switches to its tall layout.
                bool stackedRail = commonWidth < scale(SpecificationWidth);
                actions.SetBounds(captionOffset, Owner.GetBodyTop(page), commonWidth, actions.Height);
                int actionInner = Math.Max(1, commonWidth - 2 * railPadding), x = 0, y = 0, rowHeight = scale(34);
                for (int i = 0; i < gameActions.Length; i++) {
                    Control c = gameActions[i];
                    int width = Math.Min(scale(gameActionWidths[i]), actionInner);
                    // Buttons flow left to right and wrap only when at least one button is already
                    // on the row. With actionInner 500, widths 200 and a 9 px gap, buttons land at
                    // x 0 and 209, and the third (418+200>500) wraps to a new row. A single button
                    // wider than the row is first clamped to actionInner.
                    if (x > 0 && x + width > actionInner) { x = 0; y += rowHeight + scale(8); }
                    c.SetBounds(x, y, width, rowHeight); x += width + scale(9);
                }
                actionRow.SetBounds(railPadding, scale(14), actionInner, y + rowHeight);
                gameStatus.SetBounds(railPadding, actionRow.Bottom + scale(10), actionInner, gameStatus.PreferredListHeight);

                score.SetBounds(0, 0, stackedRail ? commonWidth : scale(302), scale(198));
                scoreView.SetBounds(railPadding, scale(41), score.Width - 2 * railPadding, scale(104));
                scoreActions.SetBounds(railPadding, scale(148), score.Width - 2 * railPadding, scale(36));
                // Specs take the remaining width beside the score card, or the full width when
                // stacked. They use two columns below 517 scaled pixels and three otherwise, and
                // the row count is a ceiling division: 7 values in 3 columns give 3 rows.
                int specificationOffset = stackedRail ? 0 : score.Right + columnGap, specificationWidth = commonWidth - specificationOffset,
                    specificationColumns = specificationWidth < scale(517) ? 2 : 3, columnWidth = Math.Max(1, (specificationWidth - 2 * railPadding) / specificationColumns),
                    specificationRows = (specValues.Length + specificationColumns - 1) / specificationColumns;
                // The spec card is at least 198 scaled pixels tall so it matches the score card.
                // With 7 values in 2 columns (4 rows) it grows to 40+42·4 = 208.
                specs.SetBounds(specificationOffset, stackedRail ? score.Bottom + columnGap : 0, specificationWidth,
                    Math.Max(scale(198), scale(40 + 42 * specificationRows)));

                for (int i = 0; i < specValues.Length; i++) {
                    // Items fill row by row: index i goes to column i % columns and row i /
                    // columns, and each value label sits 15 scaled pixels below its name.
                    int cx = railPadding + i % specificationColumns * columnWidth, cy = scale(40 + 42 * (i / specificationColumns));
                    specNames[i].Location = new Point(cx, cy); specValues[i].SetBounds(cx, cy + scale(15), Math.Max(1, columnWidth - scale(8)), scale(25));
                }

                upper.SetBounds(captionOffset, actions.Bottom + columnGap, commonWidth, Math.Max(score.Bottom, specs.Bottom));
                performance.SetBounds(captionOffset, upper.Bottom + columnGap, commonWidth, scale(stackedRail ? 464 : 293));
                stackOverview();
                // When not stacked, the three buttons are right-aligned as a group, but never left
                // of the padding. When stacked, they start at the padding just below the graph
                // title.
                int s = stackedRail ? graphTitle.Bottom + scale(10) : scale(12), buttonsWidth = hardware.Width + drivers.Width + diagnostics.Width + 3 * columnGap;
                hardware.Location = new Point(stackedRail ? railPadding : Math.Max(railPadding, commonWidth - buttonsWidth), s);
                drivers.Location = new Point(hardware.Right + columnGap, s);
                diagnostics.Location = new Point(drivers.Right + columnGap, s);
                cpuLegend.Top = gpuLegend.Top = stackedRail ? hardware.Bottom + scale(9) : scale(48);
                // The graph takes the full inner width when stacked, or about half the content
                // width beside the metrics.
                int graphLeft = stackedRail ? commonWidth - 2 * railPadding : commonWidth / 2 - scale(36);
                graph.SetBounds(railPadding, cpuLegend.Bottom + scale(5), Math.Max(1, graphLeft), scale(stackedRail ? 154 : 170));
                graphStart.Top = graphEnd.Top = graph.Bottom + scale(4); graphEnd.Left = graph.Right - graphEnd.Width;
                int colWidth = (commonWidth - (stackedRail ? 2 * railPadding : graph.Right + scale(42))) / 2;
                for (int i = 0; i < metrics.Length; i++) {
                    // Metrics fill columns of four: index i goes to column i / 4 and row i % 4, 39
                    // scaled pixels apart. Each metric's Tag must be its caption Label, placed at
                    // the column's left edge.
                    int labX = (stackedRail ? railPadding : graph.Right + scale(20)) + i / 4 * colWidth, labY = (stackedRail ? graphEnd.Bottom + scale(12) : graph.Top) + i % 4 * scale(39);
                    ((Label)metrics[i].Tag).Location = new Point(labX, labY);
                    // The value control is right-aligned inside its column, 10 scaled pixels from
                    // the edge.
                    metrics[i].Location = new Point(labX + colWidth - metrics[i].Width - scale(10), labY);
                }
                // The performance card only grows here, so the lowest caption label plus padding
                // always fits, whichever preset height was set above.
                performance.Height = Math.Max(performance.Height, metrics.Max(GetLabelBottom) + railPadding);
            }
            public void RefreshGameStatusLayout() { Owner.RefreshStatusRows(gameStatus); }
            public void SyncGameModeState()
            {
                gameMode.Checked = Owner.settings.BackgroundResourceMode; readGameStatus();
                // The checkbox and status are refreshed on every call. The visibility change and
                // restacking run only when the stored mode differs from checklistOpen.
                if (checklistOpen == Owner.settings.BackgroundResourceMode) return;
                checklistOpen = Owner.settings.BackgroundResourceMode; gameStatus.Visible = checklistOpen; stackOverview();
            }
            /// <summary>
            /// Must unsubscribe the same delegate instances that were attached to the owner's
            /// events, or the page stays referenced and keeps reacting after it is gone.
            /// </summary>
            public void DetachEvents(object s, EventArgs e) { Owner.GameModeUpdated -= syncGameMode; Owner.TimerUpdated -= readGameStatus; Owner.MemoryUpdated -= readGameStatus; }
            public void OnPanelResized(object s, EventArgs e) { arrange(); }
            public void OnPageShown(object s, EventArgs e) { if (page.Visible) arrange(); }
            public void OnPageResized(object s, EventArgs e) { arrange(); }
            /// <summary>
            /// Counts only scannable tweaks; a tweak whose state check throws counts as not passed.
            /// The score runs from 50 to 100, and an empty list gives 50. Example: 1 of 4 passing
            /// gives 50·1/4 = 12.5, which Math.Round's default to-even rounding makes 12, so the
            /// score is 62.
            /// </summary>
            static int ComputeScore() { var items = TweakService.GetAllTweaks().Where(IsScannable).ToArray(); int passed = 0; foreach (var item in items) { try { if (TweakService.IsEnabled(item)) passed++; } catch { } } return items.Length == 0 ? 50 : 50 + (int)Math.Round(50.0 * passed / items.Length); }
            /// <summary>
            /// Both the success and failure callbacks re-enable the refresh button, so a failed
            /// scan cannot leave it disabled.
            /// </summary>
            public void OnScoreUpdated(int score) { refresh.Enabled = true; scoreView.SetValue(score, DateTime.Now); }
            public void OnScoreFailed(Exception e) { refresh.Enabled = true; scoreView.SetStatus(StringTable.aJu()); }
            /// <summary>
            /// A tweak qualifies only if available, not of the excluded risk level, and either in
            /// the named category or flagged as a game tweak.
            /// </summary>
            static bool IsScannable(SettingDefinition i) { return i.Available && i.Risk != StringTable.LoadText578() && (i.Category == StringTable.GetCachedString852() || i.Game); }
            static int GetLabelBottom(Label l) { return l.Bottom; }

            /// <summary>
            /// Captures the DPI once per layout pass so every Scale call in LayoutDashboard uses
            /// the same factor.
            /// </summary>
            sealed class DashboardDpiScaler
            {
                public DashboardPage Owner;
                public float dpi;
                public DashboardDpiScaler() { }
                public int Scale(int value) { return DrawingHelpers.ScaleByDpi(dpi, value); }
            }
        }

        sealed class CrosshairPage
        {
            public ContentPage page;
            public CardPanel layout;
            public AnimatedButton choose, toggle;
            public FlowLayoutPanel crosshairActions;
            public Label state;
            public ContextMenuStrip picker;
            public List<ToolStripMenuItem> entries;
            public ToolStripMenuItem savedDrawing;
            public Panel card, preview;
            public List<StyleButton> styleButtons;
            public AnimatedButton color;
            public List<Button> swatches;
            public HexTextBox hex;
            public Slider2 sizeTrack, thicknessTrack, gapTrack, opacityTrack;
            public FlatCheckBox outline;
            public AnimatedButton resetColor;
            public CrosshairPreview canvas;
            public AnimatedButton import;
            public Action resize;
            public EventHandler syncCrosshair;
            public Func<int> widthForPage;
            public MainForm Owner;
            public void OnPickerOpening(object s, EventArgs e)
            {
                // Check marks are recomputed each time the menu opens, by matching each entry's
                // string Tag against the stored style.
                foreach (ToolStripMenuItem item in entries) { item.Checked = (string)item.Tag == Owner.settings.Style; }
                // The saved-drawing entry is usable only while the drawn crosshair file exists on
                // disk.
                savedDrawing.Enabled = System.IO.File.Exists(Owner.settings.DrawnCrosshairPath);
                savedDrawing.Checked = Owner.settings.Style == StringTable.LoadText474();
                // Opens the menu just under the choose button with a fixed, unscaled 4 px gap.
                picker.Show(choose, new Point(0, choose.Height + 4));
            }
            public void DisposePicker(object s, EventArgs e) { picker.Dispose(); }
            public void OnHexKeyDown(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                // Suppressing the key press stops the Return from being handled further by the
                // text box.
                e.SuppressKeyPress = true;
                // Accepts exactly '#' plus six hex digits. For example, "#FF8000" parses to
                // 0xFF8000, and alpha is forced to 255 so the colour is always opaque. Any other
                // length, a missing '#' or a non-hex digit brings up the message dialog instead.
                if (hex.Text.Length == 7 && hex.Text[0] == '#' && int.TryParse(hex.Text.Substring(1), NumberStyles.HexNumber, null, out int c)) Owner.SetCrosshairColor(Color.FromArgb(255, Color.FromArgb(c)));
                else MessageDialog.CreateMessageDialog(Owner, StringTable.aJV(), StringTable.GetCachedString237(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
            }
            public void OnOutlineChanged(object s, EventArgs e)
            {
                // When the checkbox already matches the setting, as it does after SyncControls
                // sets it, the early return avoids saving and notifying again in a loop.
                if (Owner.settings.Outline == outline.Checked)
                {
                    return;
                }
                // Order matters: the setting is stored and saved before the overlay redraws from
                // it.
                Owner.settings.Outline = outline.Checked; Owner.settings.SaveAndNotify(); Owner.crosshair.UpdateOverlay();
            }
            public void OnCanvasRepaint(object s, EventArgs e) { canvas.Invalidate(); }
            public void LayoutCrosshairCard()
            {
                const Int32 CrosshairSideMargin = 20;
                var scaler = new CrosshairDpiScaler { Owner = this, dpi = DrawingHelpers.GetDpi(Owner) };
                Func<int, int> b = scaler.Scale;
                int sectionWidth = layout.Width;
                crosshairActions.Top = Owner.GetBodyTop(page);
                crosshairActions.Width = sectionWidth;
                crosshairActions.Height = crosshairActions.GetPreferredSize(new Size(sectionWidth, 0)).Height;
                state.Top = crosshairActions.Bottom;
                state.MaximumSize = new Size(Math.Max(1, sectionWidth), 0);
                // sampleRight is the right edge of the colour button or the rightmost swatch, plus
                // the side margin. Two cards side by side need twice that plus the padding between
                // them.
                int y = state.Bottom + b.Invoke(12), railPadding = b.Invoke(SectionCardPadding), roundedPickerGap = b.Invoke(CrosshairSideMargin),
                    sampleRight = Math.Max(color.Right, swatches.Max(GetButtonRight)) + roundedPickerGap, twoColumnsWidth = 2 * sampleRight + railPadding;
                // Side-by-side needs at least 896 scaled pixels and room for both colour rows;
                // otherwise the preview drops below the settings card.
                bool sideBySide = sectionWidth >= Math.Max(b.Invoke(896), twoColumnsWidth);
                int gridBottom = Math.Max(b.Invoke(396), opacityTrack.Bottom + b.Invoke(6));
                // The settings card is at least 444 scaled pixels tall and extends to the outline
                // checkbox or the reset button plus a margin. When stacked, the preview starts one
                // card height plus padding further down.
                outline.Top = gridBottom + b.Invoke(7); int contentHeight = Math.Max(b.Invoke(444), Math.Max(outline.Bottom, gridBottom + resetColor.Height) + roundedPickerGap); int cardWidth = sideBySide ? (sectionWidth - railPadding) / 2 : sectionWidth, cardY = sideBySide ? y : y + contentHeight + railPadding;
                // The preview matches the card height when side by side, and is a fixed 370 scaled
                // pixels when stacked.
                card.SetBounds(0, y, cardWidth, contentHeight); preview.SetBounds(sideBySide ? cardWidth + railPadding : 0, cardY, cardWidth, sideBySide ? contentHeight : b.Invoke(370));
                int actionRight = cardWidth - roundedPickerGap;
                resetColor.Location = new Point(actionRight - resetColor.Width, gridBottom); import.Location = new Point(actionRight - import.Width, b.Invoke(14));
                // The canvas leaves 86 scaled pixels above for the header and 20 below (106 − 86),
                // and is clamped to at least 1 px.
                canvas.SetBounds(roundedPickerGap, b.Invoke(86), Math.Max(1, cardWidth - 2 * roundedPickerGap), Math.Max(1, preview.Height - b.Invoke(106)));
                foreach (Slider2 c in new[] { sizeTrack, thicknessTrack, gapTrack, opacityTrack }) c.Width = Math.Max(1, cardWidth - 2 * roundedPickerGap);
                // The outer layout ends at the preview, which is the lowest element in both
                // arrangements.
                layout.Height = preview.Bottom;
            }
            public void OnResizeRequested(object s, EventArgs e) { resize.Invoke(); }
            public void SyncControls(object s, EventArgs e)
            {
                toggle.Text = Owner.settings.CrosshairEnabled ? StringTable.GetCachedString1096() : StringTable.GetCachedString1095(); toggle.BackColor = Owner.settings.CrosshairEnabled ? Color.FromArgb(29, 29, 29) : MainForm.TextMain; toggle.ForeColor = Owner.settings.CrosshairEnabled ? MainForm.TextMain : MainForm.BackgroundColor;
                state.Text = !Owner.settings.CrosshairEnabled ? StringTable.aJw() : Owner.crosshair.Visible ? StringTable.aJW() : StringTable.aJv();
                // Style buttons are matched to the setting by their string Tag. The
                // drawn-crosshair button is enabled only while its file exists.
                foreach (StyleButton styleButton in styleButtons) { styleButton.Selected = (string)styleButton.Tag == Owner.settings.Style; if ((string)styleButton.Tag == StringTable.LoadText474()) styleButton.Enabled = System.IO.File.Exists(Owner.settings.DrawnCrosshairPath); }
                // Swatch Tags hold Colors and are compared by ARGB value, so the selected swatch
                // gets a 2 px white border and all others none.
                foreach (Button swatch in swatches) { swatch.FlatAppearance.BorderColor = Color.White; swatch.FlatAppearance.BorderSize = ((Color)swatch.Tag).ToArgb() == Owner.settings.Color.ToArgb() ? 2 : 0; }
                string value = StringTable.tW() + Owner.settings.Color.R.ToString(StringTable.tw()) + Owner.settings.Color.G.ToString(StringTable.tw()) + Owner.settings.Color.B.ToString(StringTable.tw());
                // Controls are assigned only when they differ from the settings, so their change
                // handlers do not fire and save again for values that already match.
                if (hex.Text != value) hex.Text = value; if (outline.Checked != Owner.settings.Outline) outline.Checked = Owner.settings.Outline;
                // Stored values are clamped into each slider's Minimum..Maximum range before
                // assignment, so an out-of-range setting is shown at the nearest end.
                if (sizeTrack.Value != Owner.settings.Size) sizeTrack.Value = Math.Max(sizeTrack.Minimum, Math.Min(sizeTrack.Maximum, Owner.settings.Size));
                if (thicknessTrack.Value != Owner.settings.Thickness) thicknessTrack.Value = Math.Max(thicknessTrack.Minimum, Math.Min(thicknessTrack.Maximum, Owner.settings.Thickness));
                if (gapTrack.Value != Owner.settings.Gap) gapTrack.Value = Math.Max(gapTrack.Minimum, Math.Min(gapTrack.Maximum, Owner.settings.Gap)); if (opacityTrack.Value != Owner.settings.Opacity) opacityTrack.Value = Math.Max(opacityTrack.Minimum, Math.Min(opacityTrack.Maximum, Owner.settings.Opacity)); canvas.Invalidate();
            }
            public void DetachEvents(object s, EventArgs e) { Owner.settings.Changed -= syncCrosshair; Owner.crosshair.VisibleChanged -= syncCrosshair; }
            public int GetPageWidth() { return Owner.GetMaxContentWidth(page); }
            public void OnPageWidthChanged(object s, EventArgs e)
            {
                // Recentres only when this page is the one currently shown as the form's content.
                layout.Width = widthForPage(); if (ReferenceEquals(Owner.content, page)) Owner.CenterContent();
            }
            static int GetButtonRight(Button button) { return button.Right; }

            sealed class CrosshairDpiScaler
            {
                public CrosshairPage Owner;
                public float dpi;
                public int Scale(int value) { return DrawingHelpers.ScaleByDpi(dpi, value); }
            }
        }

        /// <summary>
        /// Holds one menu item per instance so the shared click handler can read that item's style
        /// Tag; the style is set on the page owner's crosshair.
        /// </summary>
        sealed class CrosshairMenuItemHandler
        {
            public CrosshairPage Owner;
            public ToolStripMenuItem item;
            public CrosshairMenuItemHandler() { }
            public void OnClick(object s, EventArgs e) { Owner.Owner.crosshair.SetStyle((string)item.Tag, Owner.Owner); }
        }
        /// <summary>
        /// One instance per style button; its Tag supplies the style name passed to SetStyle.
        /// </summary>
        sealed class CrosshairStyleButtonHandler
        {
            public CrosshairPage Owner;
            public StyleButton button;
            public void OnClick(object s, EventArgs e) { Owner.Owner.crosshair.SetStyle((string)this.button.Tag, Owner.Owner); }
        }
        /// <summary>
        /// One instance per colour button; its Tag must hold a Color, which is applied directly.
        /// </summary>
        sealed class CrosshairColorHandler
        {
            public CrosshairPage Owner;
            public AnimatedButton button;
            public void OnClick(object s, EventArgs e) { Owner.Owner.SetCrosshairColor((Color)this.button.Tag); }
        }

        sealed class GammaPage
        {
            public ContentPage page;
            public Panel card;
            public StyledComboBox displays;
            public AnimatedButton restore, modes;
            public FlowLayoutPanel presets;
            public Label master;
            public Slider2 track;
            public Label values;
            public FlatCheckBox onlyRust;
            public Label limits;
            public Label state;
            public Action sync, applyMaster, layout;
            public EventHandler refresh;
            public MainForm Owner;
            public GammaPage() { }
            public void OnRustOnlyChanged(object s, EventArgs e)
            {
                // The new flag is applied immediately only if a gamma request is pending, and is
                // then saved either way.
                Owner.settings.GammaRustOnly = onlyRust.Checked; if (Owner.gamma.Requested) Owner.gamma.ApplyRequest(Owner.settings); Owner.settings.SaveAndNotify();
            }
            public void SyncGammaState()
            {
                // An unmatched source yields the first message. Otherwise one of two formats is
                // chosen by whether the calibration has a transfer curve, both filled with the
                // profile name and the computed saturation.
                var profile = GammaPresets.FindByName(Owner.settings.GammaProfile); var m = profile.Source; master.Text = StringTable.aJX() + track.Value + StringTable.LoadText438();
                // The status label hides when both the last status and the fallback text are
                // empty.
                values.Text = m == null ? StringTable.aJy() : profile.Calibration.HasTransfer ? string.Format(StringTable.aJY(), profile.Name, ColorEffect.ComputeSaturation(Owner.settings)) : string.Format(StringTable.aJx(), profile.Name, ColorEffect.ComputeSaturation(Owner.settings)); state.Text = Owner.gamma.LastStatus ?? StringTable.GetCachedString38(); state.Visible = state.Text.Length > 0;
                foreach (Button candidate in presets.Controls)
                {
                    // Each preset button's Tag must be a GammaPreset; the one whose name matches
                    // the resolved profile is drawn as active.
                    bool selected = ((GammaPreset)candidate.Tag).Name == profile.Name;
                    candidate.BackColor = selected ? DrawingHelpers.Active : DrawingHelpers.InputFill;
                    candidate.ForeColor = selected ? MainForm.BackgroundColor : MainForm.TextMain;
                }
            }
            public void OnPresetClicked(object s, EventArgs e)
            {
                // Nothing is applied without a chosen display; only a message is shown.
                if (displays.SelectedIndex < 0)
                {
                    state.Text = StringTable.aJZ(); return;
                }
                // Display, profile and a full intensity of 100 are written to settings before
                // ApplyRequest, which takes the settings object, and saved after.
                Owner.settings.GammaDisplay = (string)displays.SelectedItem; Owner.settings.GammaProfile = ((GammaPreset)((Control)s).Tag).Name; Owner.settings.GammaIntensity = 100; Owner.gamma.ApplyRequest(Owner.settings); Owner.settings.SaveAndNotify();
            }
            public void OnDisplaySelectionChanged(object s, EventArgs e)
            {
                // While gamma is requested or active, the current ramp must be reset before the
                // display may change. If the reset fails, the combo box is put back to the saved
                // display and the view resynced, leaving settings untouched.
                if ((Owner.gamma.Requested || Owner.gamma.Active) && !Owner.gamma.Reset())
                {
                    displays.SelectedItem = Owner.settings.GammaDisplay;
                    sync();
                    return;
                }
                Owner.settings.GammaDisplay = (string)displays.SelectedItem; Owner.settings.SaveAndNotify();
            }
            public void OnMasterTrackChanged(object s, EventArgs e) { Owner.settings.GammaColorMaster = track.Value; sync(); }
            public void OnApplyMasterClicked(object s, EventArgs e) { applyMaster(); }
            public void OnRestoreClicked(object s, EventArgs e)
            {
                // The profile is changed and saved only after a successful reset; on failure, sync
                // refreshes the view so the gamma status is shown.
                if (Owner.gamma.Reset())
                {
                    Owner.settings.GammaProfile = StringTable.Lu(); Owner.settings.SaveAndNotify();
                }

                else sync();
            }
            public void OnModesClicked(object s, EventArgs e) { Owner.ShowOriginalPicker(); }
            public void LayoutGammaCard()
            {
                var scaler = new GammaDpiScaler { Owner = this, dpi = DrawingHelpers.GetDpi(Owner) }; Func<int, int> dp = scaler.Scale;
                int gutter = dp(20), buttonGap = dp(8); card.Width = Owner.GetMaxContentWidth(page); card.Top = Owner.GetBodyTop(page);
                // Preset columns are one per 180 scaled pixels, between 1 and 3. With usable 500
                // that gives 2 columns, each (500 − 8) / 2 = 246 px wide.
                int usable = Math.Max(1, card.Width - 2 * gutter), columns = Math.Min(3, Math.Max(1, usable / dp(180)));
                foreach (Button button in presets.Controls) { button.Margin = new Padding(0, 0, buttonGap, buttonGap); button.Size = new Size(Math.Max(1, (usable - buttonGap * (columns - 1)) / columns), dp(34)); }
                displays.AccessibleName = StringTable.LoadText495();
                displays.SetBounds(gutter, dp(43), Math.Min(usable, dp(265)), displays.PreferredHeight);
                // The flow panel is one button gap wider than usable, so the last column's right
                // margin still fits and buttons do not wrap early. Height is the row count, a
                // ceiling division, times 42 scaled pixels.
                presets.SetBounds(gutter, dp(92), usable + buttonGap, (presets.Controls.Count + columns - 1) / columns * dp(42));
                bool stacked = usable < dp(526);
                // Below 526 scaled pixels the restore button moves under the presets; otherwise it
                // sits at the card's top-right.
                restore.SetBounds(stacked ? gutter : card.Width - gutter - dp(236), stacked ? presets.Bottom + buttonGap : dp(40), Math.Min(usable, dp(236)), dp(34));
                master.Location = new Point(gutter, Math.Max(presets.Bottom, restore.Bottom) + dp(10));
                track.SetBounds(gutter, master.Bottom + dp(2), usable, dp(38));
                values.MaximumSize = limits.MaximumSize = state.MaximumSize = new Size(usable, 0);
                values.Location = new Point(gutter, track.Bottom + buttonGap);
                onlyRust.FitToWidth(usable); onlyRust.Location = new Point(gutter, values.Bottom + buttonGap);
                limits.Location = new Point(gutter, onlyRust.Bottom + dp(5));
                modes.SetBounds(gutter, limits.Bottom + buttonGap, Math.Min(usable, dp(236)), dp(34));
                state.Location = new Point(gutter, modes.Bottom + dp(12));
                // The card ends at the status label only when it has text, so an empty status
                // leaves no blank space.
                card.Height = (state.Text.Length > 0 ? state.Bottom : modes.Bottom) + gutter;
            }
            public void OnGammaSettingsChanged(object s, EventArgs e)
            {
                // Layout runs after sync because the refreshed texts can change label heights and
                // so the card height.
                if (track.Value != Owner.settings.GammaColorMaster) track.Value = Owner.settings.GammaColorMaster; sync(); layout();
            }
            public void DetachEvents(object s, EventArgs e) { Owner.settings.Changed -= refresh; Owner.gamma.StatusChanged -= refresh; }
            /// <summary>
            /// Relayouts first, then recentres only when this page is the current content.
            /// </summary>
            public void OnGammaResized(object s, EventArgs e) { layout(); if (ReferenceEquals(Owner.content, page)) Owner.CenterContent(); }

            sealed class GammaDpiScaler
            {
                public GammaPage Owner;
                public float dpi;
                public int Scale(int value) { return DrawingHelpers.ScaleByDpi(dpi, value); }
            }
        }

        sealed class ProfilesPage
        {
            /// <summary>
            /// Maps profile Id to a lazily created card; a card is built only the first time the
            /// grid asks for it.
            /// </summary>
            public Dictionary<string, Lazy<Control>> cards;
            public HexTextBox search;
            public PillStrip category;
            public Label pathLabel;
            public CardLayoutPanel grid;
            public Action rebuild;
            public MainForm Owner;
            public string path;
            public List<MetadataRecord> profiles;
            public bool canRestore;
            public ProfilesPage() { }
            public Lazy<Control> CreateLazyCard(MetadataRecord p)
            {
                var factory = new ProfileCardFactory { Owner = this, Profile = p };
                // The factory captures this page and the profile; path and canRestore are read
                // when the card is first built.
                return new Lazy<Control>(factory.CreateCard);
            }
            /// <summary>
            /// The search box uses its placeholder text as a hint: entering clears it and restores
            /// the normal colour, and leaving an empty box puts the placeholder back in muted
            /// colour.
            /// </summary>
            public void OnSearchEnter(object s, EventArgs e) { if (search.Text == StringTable.LoadText501()) { search.Text = StringTable.GetCachedString38(); search.ForeColor = MainForm.TextMain; } }
            public void OnSearchLeave(object s, EventArgs e) { if (search.Text.Length == 0) { search.Text = StringTable.LoadText501(); search.ForeColor = MainForm.TextMuted; } }
            public void OnImportProfiles(object s, EventArgs e) { Owner.BuildCompareDialog(profiles); }
            public void OnExportProfiles(object s, EventArgs e) { Owner.BuildSelectDialog(profiles); }
            public void OnOpenFileClicked(object s, EventArgs e)
            {
                try
                {
                    // The page is released only if the config file replacement did not throw; any
                    // exception message is shown in a dialog instead.
                    Owner.ReplaceConfigFile(path, StringTable.LoadText511(), CrosshairUtilities.RecordEvent); Owner.ReleasePage(StringTable.LoadText423());
                }
                catch (Exception exception) { MessageDialog.CreateMessageDialog(Owner, exception.Message, StringTable.LoadText710(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }
            }
            public void OnRemoveProfile(object s, EventArgs e) { Owner.ShowOptionsDialog(path); }
            public void OnOpenProfileFolder(object s, EventArgs e) { Owner.ShowProfileDialog(path); }
            /// <summary>
            /// Keeps the label 8 px narrower than the given width, but at least 1 px.
            /// </summary>
            public void SetPathLabelWidth(int width) { pathLabel.Width = Math.Max(1, width - 8); }
            public void LayoutProfileGrid()
            {
                var filter = new ProfileFilter { Owner = this };
                // The placeholder text counts as an empty query; otherwise the query is trimmed.
                filter.query = search.Text == StringTable.LoadText501() ? StringTable.GetCachedString38() : search.Text.Trim();
                IEnumerable<MetadataRecord> filtered = profiles;
                // Category index 0 applies no category filter. Both filters are lazy and are
                // applied only when SetCards enumerates the results.
                if (category.SelectedIndex > 0) filtered = filtered.Where(filter.MatchesCategory);
                if (filter.query.Length > 0) filtered = filtered.Where(filter.MatchesQuery);
                grid.SetCards(filtered.Select(filter.GetCardLazy));
            }
            public void OnSettingsRebuild(object s, EventArgs e) { rebuild(); }
            public void OnCatalogRebuild(object s, EventArgs e) { rebuild(); }

            sealed class ProfileCardFactory
            {
                public ProfilesPage Owner;
                public MetadataRecord Profile;
                public Control CreateCard() { return Owner.Owner.CreateProfileCard(Profile, Owner.path, Owner.canRestore); }
            }
            sealed class ProfileFilter
            {
                public ProfilesPage Owner;
                public string query;
                /// <summary>
                /// Compares against the pill strip's selected text exactly, case included.
                /// </summary>
                public bool MatchesCategory(MetadataRecord p) { return p.Category == Owner.category.SelectedText; }
                /// <summary>
                /// Joins name, author, description and category with a separator and looks for the
                /// query anywhere in the result, ignoring case, so a match can span any of these
                /// fields.
                /// </summary>
                public bool MatchesQuery(MetadataRecord p) { return (p.Name + StringTable.of() + p.Author + StringTable.of() + p.Description + StringTable.of() + p.Category).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0; }

                /// <summary>
                /// Every filtered profile's Id must be a key in cards, or the dictionary lookup
                /// throws.
                /// </summary>
                public Lazy<Control> GetCardLazy(MetadataRecord p) { return Owner.cards[p.Id]; }
            }
        }

        sealed class ProfileFileContext
        {
            public MainForm Owner;
            public string path;
            public ProfileFileContext() { }
        }
        sealed class ProfileChangeTracker
        {
            public ProfileFileContext FileContext;
            public Dictionary<string, string> current;
            public Dictionary<string, CheckDefinition> confirmed;
            public Dictionary<string, string> pending;
            public ProfileChangeTracker() { }
            /// <summary>
            /// A group counts as unconfirmed when its key has no entry in confirmed.
            /// </summary>
            public bool IsUnconfirmed(IGrouping<string, KeyValuePair<string, string>> g) { return !confirmed.ContainsKey(g.Key); }
            /// <summary>
            /// True when the check's key is present in current.
            /// </summary>
            public bool IsCurrentEntry(CheckDefinition c) { return current.ContainsKey(c.Key); }
        }
    }
}
