/*
 * Holds small helper objects whose methods MainForm attaches to control events or calls as layout
 * callbacks, each keeping references to the form and the controls it touches. The heading and
 * footer helpers size and place controls in DPI-scaled pixels from the current client width. The
 * slider and drawing-dialog helpers push control values into the crosshair overlay or the ink
 * canvas. The unsubscribe helpers detach a stored delegate, so the field must hold the same
 * delegate instance that was added.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using App.Text;
using App2;

namespace App {
    internal sealed partial class MainForm : Form {
        private sealed class HeadingLayout {
            public ContentPage page;
            public Control heading;
            public int preferredWidth;
            public Label description;
            public Action Fit;
            public MainForm Form;
            public string subtitle;
            public Control surface;
            /// <summary>
            /// Available width is the form's maximum content width when the heading sits directly
            /// on the page, otherwise the surface's client width minus its horizontal padding,
            /// floored at 1. For example, a 500-wide surface with 40 padding gives 460. The heading
            /// takes the scaled preferred width but is cut to that 460 if wider, and its height is
            /// 56 scaled. The description wraps at the inner width less 4 scaled pixels and is
            /// never shorter than the scaled card padding.
            /// </summary>
            public void FitHeading() { float scale = DrawingHelpers.GetDpi(Form); int innerWidth = surface == page ? Form.GetMaxContentWidth(page) : Math.Max(1, surface.ClientSize.Width - surface.Padding.Horizontal); heading.Size = new Size(Math.Min(DrawingHelpers.ScaleByDpi(scale, preferredWidth), innerWidth), DrawingHelpers.ScaleByDpi(scale, 56)); int textWidth = Math.Max(1, innerWidth - DrawingHelpers.ScaleByDpi(scale, 4)); int measuredHeight = TextRenderer.MeasureText(subtitle, description.Font, new Size(textWidth, 0), TextFormatFlags.WordBreak).Height; description.Top = DrawingHelpers.ScaleByDpi(scale, SectionSubtitleTop); description.Size = new Size(textWidth, Math.Max(DrawingHelpers.ScaleByDpi(scale, SectionCardPadding), measuredHeight)); }
            /// <summary>
            /// Adapter so the Fit delegate can be attached where an EventHandler is required.
            /// </summary>
            public void OnFit(object sender, EventArgs e) { Fit(); }
        }
        private sealed class SliderLabelUpdater {
            public Label label;
            public Slider2 track;
            public MainForm Form;
            public string name;
            public Action<int> change;
            /// <summary>
            /// The label shows name, a separator string and the current value. The value then goes
            /// to change, and the crosshair overlay is refreshed only after change has run.
            /// </summary>
            public void UpdateValue(object sender, EventArgs e) { label.Text = name + StringTable.LoadText650() + track.Value; change(track.Value); Form.crosshair.UpdateOverlay(); }
        }
        private sealed class DarkTitleBar2 {
            public System.Windows.Forms.Form dialog;
            /// <summary>
            /// Passes a 4-byte int of 1 by reference for window attribute 20 on the dialog's
            /// handle. The last argument must match the size of that int.
            /// </summary>
            public void EnableDarkTitle(object sender, EventArgs e) { int enabled = 1; MainForm.DwmSetWindowAttribute(dialog.Handle, 20, ref enabled, 4); }
        }
        private sealed class CanvasDialogState {
            public DarkTitleBar2 DialogHost;
            public InkPad canvas;
            public Panel sample;
            public Label thickness;
            public Slider2 slider;
            public AnimatedButton undo;
            public AnimatedButton clear;
            public AnimatedButton save;
            public MainForm Form;
            /// <summary>
            /// All three buttons follow HasInk, so this must be called after any stroke, undo or
            /// clear to keep them in step.
            /// </summary>
            public void UpdateButtons() { undo.Enabled = clear.Enabled = save.Enabled = canvas.HasInk; }
            public void PickColor(object sender, EventArgs e) {
                using (ColorDialog dialog = new ColorDialog { Color = canvas.Ink, FullOpen = true }) {
                    // The chosen colour goes to both the canvas ink and the sample swatch only on
                    // OK, so the two never disagree. Cancel leaves both unchanged.
                    if (dialog.ShowDialog(DialogHost.dialog) == DialogResult.OK) { sample.BackColor = canvas.Ink = dialog.Color; }
                }
            }
            /// <summary>
            /// The slider value becomes the stroke weight, and the label repeats it after a prefix
            /// string.
            /// </summary>
            public void ChangeThickness(object sender, EventArgs e) { canvas.Weight = slider.Value; thickness.Text = StringTable.ajQ() + slider.Value; }
            public void Undo(object sender, EventArgs e) { canvas.UndoStroke(); }
            public void Clear(object sender, EventArgs e) { canvas.ClearWithFade(); }
            public void Save(object sender, EventArgs e) {
                // A null snapshot returns early and leaves the dialog open. Otherwise the image
                // goes to the crosshair and DialogResult is set to OK. IO and access errors are
                // shown in a message dialog and the dialog stays open.
                try { using (var imported = canvas.Snapshot()) { if (imported == null) { return; } Form.crosshair.SaveDrawnImage(imported); } DialogHost.dialog.DialogResult = DialogResult.OK; }
                catch (IOException ex) { MessageDialog.CreateMessageDialog(DialogHost.dialog, ex.Message, StringTable.ajq(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }
                catch (UnauthorizedAccessException ex) { MessageDialog.CreateMessageDialog(DialogHost.dialog, ex.Message, StringTable.ajq(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); }
            }
            public void HandleKeys(object sender, KeyEventArgs e) {
                // Escape closes the dialog and Ctrl+Z removes the last stroke. Any other key
                // returns before suppression and passes through normally.
                if (e.KeyCode == Keys.Escape) { DialogHost.dialog.Close(); }
                else if (e.Control && e.KeyCode == Keys.Z) { canvas.UndoStroke(); }
                else { return; }
                // Only the two handled keys reach this line, so only they are kept from the
                // focused control.
                e.SuppressKeyPress = true;
            }
        }
        private sealed class ModeUnsubscriber {
            public MainForm Form;
            public Action<string> update;
            public void Unsubscribe(object sender, System.EventArgs e) { mode.Updated -= update; }
            public global::TweakGuard.BackgroundPriorityManager mode;
        }
        private sealed class DataDirectoryHandler {
            public MainForm Form;
            public System.Windows.Forms.Form dialog;
            /// <summary>
            /// Opens OptimizationForm on the configured data directory as a modal child of dialog
            /// and disposes it when it closes.
            /// </summary>
            public void OpenDataDirectory(object sender, EventArgs e) { using (var custom = new OptimizationForm(Form.settings.DataDirectory, false)) { custom.ShowDialog(dialog); } }
        }
        private sealed class FooterLayoutHandlers {
            public DataDirectoryHandler DataDirectoryHandler;
            public System.Windows.Forms.Panel footer;
            public AnimatedButton close;
            /// <summary>
            /// Right-aligns the close button with a 16-pixel scaled margin and centres it
            /// vertically in the footer.
            /// </summary>
            public void LayoutClose(object sender, EventArgs e) { float scale = DrawingHelpers.GetDpi(footer); close.Location = new Point(footer.Width - close.Width - DrawingHelpers.ScaleByDpi(scale, 16), (footer.Height - close.Height) / 2); }
            public System.Action arrange;
            public ContentPage canvas;
            public System.Windows.Forms.Panel game;
            public System.Windows.Forms.Panel guard;
            public AnimatedButton tasks;
            public global::Checklist.PageWrapper viewport;
            /// <summary>
            /// Stacks game, guard (96 scaled tall) and tasks top to bottom with 12-scaled gaps,
            /// inside 16-scaled side margins. The shared width is floored at 1.
            /// </summary>
            public void LayoutContent() { float scale = DrawingHelpers.GetDpi(canvas); int horizontal = DrawingHelpers.ScaleByDpi(scale, 16), vertical = DrawingHelpers.ScaleByDpi(scale, 12), width = Math.Max(1, canvas.ClientSize.Width - 2 * horizontal); game.Location = new Point(horizontal, DrawingHelpers.ScaleByDpi(scale, 14)); game.Width = width; guard.SetBounds(horizontal, game.Bottom + vertical, width, DrawingHelpers.ScaleByDpi(scale, 96)); tasks.Location = new Point(horizontal, guard.Bottom + vertical); }
            public void OnArrange(object sender, EventArgs e) { arrange(); }
            /// <summary>
            /// Only the tops move, so a change in game's height pushes guard and tasks down without
            /// recomputing any widths.
            /// </summary>
            public void OnGameResized(object sender, EventArgs e) { int gap = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(game), 12); guard.Top = game.Bottom + gap; tasks.Top = guard.Bottom + gap; }
            /// <summary>
            /// The scroll range is refreshed before arrange and again after it, so the final range
            /// reflects the positions arrange produced.
            /// </summary>
            public void RefreshViewport(object sender, EventArgs e) { viewport.UpdateScrollRange(); arrange(); viewport.UpdateScrollRange(); }
        }
    }
}
