/*
 * Drives two settings cards for background resource and game-mode behaviour. ResourceModePanel
 * mirrors the form's settings into a checkbox and status labels and lets the user edit a
 * background exclusion list in a panel shown on demand. It also lays out its sub-panels in one or
 * two columns depending on card width. CardLayout reflects the lower-priority flag and the
 * GameModules bits into checkboxes and shows standby-memory figures or an error. Both keep an
 * update delegate for the form's GameModeUpdated event, which their unsubscribe handlers remove.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime;
using App.Text;
using App2;

namespace App {
    internal sealed partial class MainForm : Form {
        private sealed class ResourceModePanel {
            public Panel card;
            public FlatCheckBox enabled;
            public Label status;
            public Label programs;
            public Label disk;
            public AnimatedButton options;
            public Panel exclusions;
            public HexTextBox exclusionsText;
            public AnimatedButton save;
            public bool editExclusions;
            public Panel modules;
            public Panel timer;
            public Panel memory;
            public ToolTip programHint;
            public Action update;
            public void UpdateStatus() {
                // Writes Checked only when it differs from the setting, so no redundant change
                // flows back through ToggleResourceMode.
                if (enabled.Checked != Form.settings.BackgroundResourceMode) { enabled.Checked = Form.settings.BackgroundResourceMode; }
                // Three states: mode off, mode on with a game active, and mode on while idle.
                status.Text = !Form.settings.BackgroundResourceMode ? StringTable.LoadText658() : Form.gameActive ? StringTable.ajr() : StringTable.ajR();
                // The resource status text is shown only when the mode is on, ResourceMode exists
                // and its Status is non-empty; otherwise a fallback string appears.
                programs.Text = Form.settings.BackgroundResourceMode && Form.ResourceMode != null && !string.IsNullOrEmpty(Form.ResourceMode.Status) ? StringTable.ajs() + Form.ResourceMode.Status : StringTable.ajS();
                // The accessible description and tooltip are kept equal to the visible text.
                programs.AccessibleDescription = programs.Text; programHint.SetToolTip(programs, programs.Text);
            }
            public void UnsubscribeAndDispose(object sender, EventArgs e) { Form.GameModeUpdated -= update; programHint.Dispose(); }
            public MainForm Form;
            public void ToggleResourceMode(object sender, EventArgs e) { Form.SetBackgroundResourceMode(enabled.Checked); }
            public Action layout;
            public bool arranging;
            public void ArrangeControls() {
                // SetBounds below can resize exclusions or modules, whose resize handlers call
                // layout again. This flag makes any nested call return at once, and finally clears
                // it even if an exception escapes.
                if (arranging) { return; }
                arranging = true;
                try {
                    float dpi = DrawingHelpers.GetDpi(card);
                    int Scale(int value) => DrawingHelpers.ScaleByDpi(dpi, value);
                    // The wide two-column form is used from 880 scaled pixels up. Content width is
                    // the card width minus padding on both sides, floored at 1.
                    int width = card.Width, outer = Scale(SectionCardPadding), gap = Scale(10), contentWidth = Math.Max(1, width - 2 * outer); bool wide = width >= Scale(880);
                    options.Location = new Point(width - options.Width - outer, Scale(12));
                    programs.Width = disk.Width = contentWidth; exclusions.SetBounds(outer, Scale(170), contentWidth, Scale(86));
                    // The text box fills the space up to 22 scaled pixels left of the save button,
                    // with an 80-scaled minimum width.
                    save.Location = new Point(contentWidth - save.Width - Scale(12), Scale(27)); exclusionsText.Width = Math.Max(Scale(80), save.Left - Scale(22));
                    // Modules start below the exclusions panel only while it is being edited;
                    // otherwise they take its 170-scaled top.
                    int top = editExclusions ? exclusions.Bottom + gap : Scale(170);
                    modules.SetBounds(outer, top, contentWidth, Scale(242));
                    top = modules.Bottom + gap;
                    // When wide, timer is 336 scaled and memory sits 14 to its right on the same
                    // row. When narrow, both span the content width and memory drops below timer.
                    timer.SetBounds(outer, top, wide ? Scale(336) : contentWidth, Scale(167));
                    int left = wide ? timer.Right + Scale(14) : outer, memoryWidth = width - left - outer;
                    // Memory is 292 scaled tall when narrower than 810 scaled pixels and 211
                    // otherwise.
                    memory.SetBounds(left, wide ? top : timer.Bottom + gap, memoryWidth, memoryWidth < Scale(810) ? Scale(292) : Scale(211));
                    // The card grows to the lower of timer and memory plus 16 scaled pixels.
                    card.Height = Math.Max(timer.Bottom, memory.Bottom) + Scale(16);
                } finally { arranging = false; }
            }
            /// <summary>
            /// Opening the editor reloads the saved exclusions, which discards any unsaved text,
            /// and focuses the box. Layout reruns because the modules' top depends on
            /// editExclusions.
            /// </summary>
            public void ToggleExclusionEditing(object sender, EventArgs e) { editExclusions = !editExclusions; exclusions.Visible = editExclusions; if (editExclusions) { exclusionsText.Text = Form.settings.BackgroundExclusions; exclusionsText.Focus(); } layout(); }
            /// <summary>
            /// Saves the trimmed text, applies it, bumps autoCloseVersion atomically, and then
            /// persists and notifies. Focus moves to the options button because the focused text
            /// box is being hidden.
            /// </summary>
            public void SaveExclusions(object sender, EventArgs e) { Form.settings.BackgroundExclusions = exclusionsText.Text.Trim(); Form.ApplyResourceSettings(); Interlocked.Increment(ref Form.autoCloseVersion); Form.settings.SaveAndNotify(); editExclusions = false; exclusions.Hide(); layout(); options.Focus(); }
            public void OnExclusionsResized(object sender, EventArgs e) { layout(); }
            public void OnModulesResized(object sender, EventArgs e) { layout(); }
        }
        private sealed partial class CardLayout {
            public Panel card;
            public FlatCheckBox toggle;
            public Label standby;
            public int[] values;
            public Label[] labels;
            public FlatCheckBox[] selectors;
            public AnimatedButton captures;
            public AnimatedButton selectModules;
            public Action update;
            public MainForm Form;
            /// <summary>
            /// Returns early when the flag already matches, so programmatic updates from
            /// UpdateModules do not reapply settings.
            /// </summary>
            public void ToggleLowerPriority(object sender, EventArgs e) { if (Form.settings.GameLowerPriority == toggle.Checked) { return; } Form.settings.GameLowerPriority = toggle.Checked; Form.ApplySettingsChanges(); }
            /// <summary>
            /// A null byte count shows a placeholder; otherwise the gigabyte figure is wrapped in
            /// prefix and suffix strings.
            /// </summary>
            public void ShowStandbyMemory(long? bytes) { standby.Text = bytes == null ? StringTable.ajT() : StringTable.ajt() + MemoryStatus.FormatGigabytes(bytes.Value) + StringTable.ajU(); }
            /// <summary>
            /// The exception's base message goes only to the accessible description; the visible
            /// text is a fixed string.
            /// </summary>
            public void ShowStandbyError(Exception error) { standby.AccessibleDescription = error.GetBaseException().Message; standby.Text = StringTable.aju(); }
            public void UpdateModules() {
                toggle.Checked = Form.settings.GameLowerPriority;
                // Each selector is checked when its bit values[i] is set in GameModules, so
                // selectors must be at least as long as values.
                for (int i = 0; i < values.Length; i++) { selectors[i].Checked = (Form.settings.GameModules & values[i]) != 0; }
                // Disabled only when lower priority, timer hold and memory auto-clean are all on
                // and GameModules equals 7.
                selectModules.Enabled = !Form.settings.GameLowerPriority || !Form.settings.HoldTimerResolution || !Form.settings.MemoryAutoClean || Form.settings.GameModules != 7;
                // Module status labels keep their text when ResourceMode or its Modules is null,
                // while the checkboxes above are still updated.
                var modules = Form.ResourceMode == null ? null : Form.ResourceMode.Modules; if (modules == null) { return; }
                labels[0].Text = modules.PowerStatus; labels[1].Text = modules.SearchStatus; labels[2].Text = modules.CaptureStatus;
            }
            public ToolTip hints;
            public void UnsubscribeGameMode(object sender, EventArgs e) { Form.GameModeUpdated -= update; }
            public Action resize;
            public void DisposeHints(object sender, EventArgs e) { hints.Dispose(); }
        }
    }
}
