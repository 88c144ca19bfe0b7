/*
 * An owner-drawn flat Button that paints either a cross or an eye icon, chosen once at
 * construction. Hover, mouse press, Space press and the focus cue are tracked in separate flags,
 * which select the background fill and the ink colour; every change to them repaints. For the eye,
 * SetRevealed gives a Spring a new target and hands StepReveal and SettleReveal to the
 * MotionController. The spring's position, clamped to 0..1, enlarges the pupil and retracts the
 * strike-through line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using App.Text;

namespace TweakGuard {
    /// <summary>
    /// A flat icon button: a cross, or an eye whose pupil grows and whose strike-through
    /// withdraws as the revealed state springs in.
    /// </summary>
    internal sealed class PasswordRevealButton : Button {
        private readonly MotionController motion;
        /// <summary>
        /// Chooses the glyph: true draws the animated eye, false draws a static cross.
        /// </summary>
        private readonly bool eye;
        private bool hover;
        private bool down;
        /// <summary>
        /// Tracks a held Space key, which Button treats as a press, so the pressed fill also
        /// appears for keyboard activation. It is cleared on key up, on focus loss and when the
        /// button is disabled.
        /// </summary>
        private bool keyDown;
        /// <summary>
        /// Position 0 is the hidden state and 1 is revealed.
        /// </summary>
        private readonly Spring reveal = new Spring(0, 300, 24);

        internal PasswordRevealButton(MotionController motion, bool eye) {
            this.motion = motion;
            this.eye = eye;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        internal void SetRevealed(bool revealed) {
            // Sets the spring's target to 1 or 0, switches the accessible name to match, and lets
            // the MotionController drive the spring through the two callbacks.
            reveal.Target = revealed ? 1 : 0;
            AccessibleName = revealed ? StringTable.aIa() : StringTable.aIA();
            motion.StartSpring(this, StepReveal, SettleReveal);
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hover = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            down = e.Button == MouseButtons.Left;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            // Cleared before base handling, so anything that runs during base.OnMouseUp sees the
            // button as released.
            down = false;
            base.OnMouseUp(e);
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // Losing capture without a mouse up, for example when capture moves to another window,
            // would otherwise leave the pressed fill stuck.
            if (!Capture) down = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e) {
            keyDown = false;
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space && Enabled) {
                keyDown = true;
                Invalidate();
            }
        }

        protected override void OnKeyUp(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space) {
                keyDown = false;
                Invalidate();
            }
            base.OnKeyUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            // A disabled button shows no hover or press state, and the flags do not carry over
            // when it is enabled again.
            if (!Enabled) hover = down = keyDown = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float dpi = DrawingHelpers.GetDpi(this);
            Rectangle bounds = DrawingHelpers.GetInnerBounds(this);
            bool focusCue = Focused && ShowFocusCues;
            // The background card is drawn only when the button is enabled and in some interactive
            // state; in other cases only the cleared BackColor is visible.
            if (Enabled && (hover || down || keyDown || focusCue)) {
                Color fill = down || keyDown ? Color.FromArgb(61, 55, 76) : Color.FromArgb(42, 39, 50);
                DrawingHelpers.PaintRoundedCard(g, dpi, bounds, fill, fill, false, 10);
                if (focusCue) DrawingHelpers.DrawRoundedOutline(g, dpi, bounds, DrawingHelpers.Focus);
            }
            // Icon coordinates are in a 28-unit square centred on the control and scaled to its
            // smaller side. Example: 30x30 gives a scale of about 1.07, so the eye spanning x
            // -8..8 becomes about 17 px wide.
            float scale = Math.Min(Width, Height) / 28f;
            g.TranslateTransform(Width / 2f, Height / 2f);
            g.ScaleTransform(scale, scale);
            Color ink = Enabled ? (hover || focusCue ? DrawingHelpers.Active : Color.FromArgb(193, 190, 202)) : Color.FromArgb(132, 128, 145);
            using (Pen pen = new Pen(ink, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                if (!eye) {
                    g.DrawLine(pen, -4, -4, 4, 4);
                    g.DrawLine(pen, -4, 4, 4, -4);
                    return;
                }
                using (GraphicsPath outline = new GraphicsPath()) {
                    // Two mirrored Beziers from (-8,0) to (8,0) form the almond outline, one above
                    // the axis and one below.
                    outline.AddBezier(-8, 0, -4, -6, 4, -6, 8, 0);
                    outline.AddBezier(8, 0, 4, 6, -4, 6, -8, 0);
                    g.DrawPath(pen, outline);
                }
                // The spring may overshoot, so its position is clamped to 0..1 before use.
                float open = (float)Math.Max(0, Math.Min(1, reveal.Position));
                // The pupil radius grows from 1.2 when hidden to 2.0 when revealed.
                float radius = 1.2f + open * 0.8f;
                g.DrawEllipse(pen, -radius, -radius, 2f * radius, 2f * radius);
                // The strike runs from (-7,5) toward (7,-5) and shrinks back toward its start as
                // the eye opens. At open 0.5 it ends at (0,0), and it is no longer drawn from
                // 0.995.
                if (open < 0.995f) g.DrawLine(pen, -7f, 5f, -7f + 14f * (1f - open), 5f - 10f * (1f - open));
            }
        }

        private bool StepReveal(double elapsed) {
            // Returns the spring's own moving flag to the MotionController and repaints on every
            // step.
            bool moving = reveal.Step(elapsed, 0.005);
            Invalidate();
            return moving;
        }

        private void SettleReveal() {
            // Snaps the spring exactly onto its target, so the final frame is drawn at the rest
            // position.
            reveal.Reset(reveal.Target);
            Invalidate();
        }
    }
}
