/*
 * Converts each character of a StringTable string into its own outline GraphicsPath and centres
 * the resulting word in the control. Each letter has a weight spring between 300 and 820. A focus
 * spring, measured as a fraction across the word, sweeps back and forth by itself, or follows the
 * pointer while it is over the word. Each Step sets every letter's target weight from a Gaussian
 * of its distance to the focus. Painting maps each weight to fill brightness and to an outline
 * stroke of matching width, and it re-measures the paths whenever ClientSize changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;

namespace TweakGuard {
    /// <summary>
    /// A centred word drawn as letter outlines. A slow sweep travels across it, and while the
    /// pointer rests on the word the sweep follows the pointer instead: letters near the focus
    /// swell in weight and brighten along a Gaussian falloff.
    /// </summary>
    internal sealed class WeightPulseTitle : Control {
        private const string Caption = "Soon";
        private readonly MotionController motion;
        private readonly Font typeface = FontLoader.GetFontByName(48, StringTable.LoadText520());
        /// <summary>
        /// weights, letters and centers each have one slot per character of the displayed string,
        /// all with the same index.
        /// </summary>
        private readonly Spring[] weights = new Spring[StringTable.aIE().Length];
        /// <summary>
        /// Starts at -0.2, just left of the word, so the first sweep enters from outside.
        /// </summary>
        private readonly Spring focus = new Spring(-0.2, 150, 22);
        private readonly GraphicsPath[] letters = new GraphicsPath[StringTable.aIE().Length];
        private readonly float[] centers = new float[StringTable.aIE().Length];
        /// <summary>
        /// The word's bounds in client coordinates, used for pointer hit testing and for converting
        /// the pointer position into a focus fraction.
        /// </summary>
        private RectangleF typography;
        /// <summary>
        /// ClientSize at the last Measure; painting measures again when the size differs.
        /// </summary>
        private Size measured;
        /// <summary>
        /// Glyph size in pixels passed to AddString; below 1 nothing is laid out or painted.
        /// </summary>
        private float em;
        private double elapsed;
        private bool pointing;

        internal WeightPulseTitle(MotionController motion) {
            this.motion = motion;
            AccessibleName = StringTable.aIE();
            AccessibleRole = AccessibleRole.StaticText;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            for (int i = 0; i < weights.Length; i++) weights[i] = new Spring(300, 260, 22);
        }

        internal void StartAnimation() {
            // The animation starts only once the control is visible and has a handle; the handle
            // and visibility handlers retry when either condition becomes true.
            if (Visible && IsHandleCreated) motion.StartSpring(this, Step, Reset);
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            StartAnimation();
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible) StartAnimation();
            else pointing = false;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            RectangleF bounds = typography;
            pointing = bounds.Contains(e.Location);
            // Converts the pointer's x position into a fraction across the word. Example: bounds
            // Left 100 and Width 200 with e.X 150 gives 0.25.
            if (pointing) focus.Target = (e.X - bounds.Left) / bounds.Width;
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            pointing = false;
        }

        // Without the pointer the focus sweeps across the word every 4.6s; each letter's weight
        // follows a Gaussian of its distance to the focus. The animation keeps running.
        private bool Step(double delta) {
            elapsed += delta;
            // 0.5 - 0.5cos runs 0 → 1 → 0 over 4.6 s and is stretched to -0.06 → 1.06, so the
            // focus passes beyond both ends. At 2.3 s it reaches 1.06.
            if (!pointing) focus.Target = -0.06 + 1.12 * (0.5 - 0.5 * Math.Cos(elapsed * 2 * Math.PI / 4.6));
            focus.Step(delta, 0.001);
            for (int i = 0; i < weights.Length; i++) {
                // Distance is measured in units of 0.13 of the word's width. A letter one unit
                // from the focus targets 300 + 520/e ≈ 491, and a letter at the focus targets 820.
                double distance = (centers[i] - focus.Position) / 0.13;
                weights[i].Target = 300 + 520 * Math.Exp(-distance * distance);
                weights[i].Step(delta, 0.5);
            }
            Invalidate();
            return true;
        }

        private void Reset() {
            // Settle callback: restores the start state, with the focus off to the left and every
            // weight at 300.
            elapsed = 0; focus.Reset(-0.2);
            foreach (Spring weight in weights) weight.Reset(300);
            Invalidate();
        }

        private void Measure(Graphics g) {
            measured = ClientSize;
            // Em size is 76 px scaled by DPI, capped at a quarter of the width. Example: at 96 DPI
            // and Width 400 it is min(76, 94.1) = 76.
            em = Math.Min(76 * DrawingHelpers.GetDpi(this) / 96, Width / 4.25f);
            // measured is already updated, so a control that is too small is not measured again
            // until ClientSize changes.
            if (em < 1) return;
            float left = 0; RectangleF union = RectangleF.Empty;
            for (int i = 0; i < letters.Length; i++) {
                if (letters[i] != null) letters[i].Dispose();
                letters[i] = new GraphicsPath();
                letters[i].AddString(StringTable.aIE()[i].ToString(), typeface.FontFamily, (int)typeface.Style, em, new PointF(left, 0), StringFormat.GenericTypographic);
                RectangleF bounds = letters[i].GetBounds();
                centers[i] = bounds.Left + bounds.Width / 2;
                union = i == 0 ? bounds : RectangleF.Union(union, bounds);
                // The next letter starts 0.12 em after the right edge of the previous glyph's ink
                // bounds, not after its advance width.
                left = bounds.Right + em * 0.12f;
            }
            // Offsets that centre the union of all glyph bounds in the client area.
            float offsetX = (Width - union.Width) / 2 - union.Left, offsetY = (Height - union.Height) / 2 - union.Top;
            typography = new RectangleF(union.Left + offsetX, union.Top + offsetY, union.Width, union.Height);
            using (Matrix shift = new Matrix()) {
                shift.Translate(offsetX, offsetY);
                // Moves each path into client space and rewrites its centre as a 0..1 fraction of
                // the word's width, the same scale used by the focus.
                for (int i = 0; i < letters.Length; i++) { letters[i].Transform(shift); centers[i] = (centers[i] - union.Left) / union.Width; }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (measured != ClientSize) Measure(e.Graphics);
            if (em < 1) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Color.White))
            using (Pen pen = new Pen(Color.White) { LineJoin = LineJoin.Round }) {
                for (int i = 0; i < letters.Length; i++) {
                    // Weight 300 maps to 0 and 820 maps to 1, clamped because the springs can
                    // overshoot.
                    double weight = Math.Max(0, Math.Min(1, (weights[i].Position - 300) / 520));
                    // Fill goes from (185,185,190) at rest to white at full weight.
                    brush.Color = Color.FromArgb((int)(185 + 70 * weight), (int)(185 + 70 * weight), (int)(190 + 65 * weight));
                    e.Graphics.FillPath(brush, letters[i]);
                    if (weight >= 0.01) {
                        // The stroke thickens the glyph up to 0.065 em; for example about 4.9 px
                        // at em 76. It is skipped below weight 0.01.
                        pen.Color = brush.Color; pen.Width = (float)(em * 0.065 * weight);
                        e.Graphics.DrawPath(pen, letters[i]);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing) {       // no child Timers/forms: just paths and font
            if (disposing) {
                foreach (GraphicsPath path in letters) if (path != null) path.Dispose();
                typeface.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
