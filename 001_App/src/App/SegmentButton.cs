using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// A rounded choice button. Selected shows as an Active fill, or with FilledSelection off as
    /// an Active outline around the usual face.
    /// </summary>
    internal class StyleButton : Button
    {
        private bool selected;
        protected bool Hovered, Pressed;

        public bool FilledSelection { get; set; } = true;
        public bool Selected { get => selected; set { if (selected == value) return; selected = value; Invalidate(); } }

        public StyleButton()
        {
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            ForeColor = Color.WhiteSmoke;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { Hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hovered = Pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { Pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture && Pressed) { Pressed = false; Invalidate(); } base.OnMouseCaptureChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) Hovered = Pressed = false; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent == null ? BackColor : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float dpi = DrawingHelpers.GetDpi(this);
            Rectangle inner = DrawingHelpers.GetInnerBounds(this);
            bool filled = selected && FilledSelection;
            Color face = filled ? DrawingHelpers.Active : DrawingHelpers.InputFill;
            face = !Enabled ? MotionController.Blend(face, Color.Black, .3f) : Pressed ? MotionController.Blend(face, Color.Black, .15f) : Hovered ? MotionController.Blend(face, Color.White, .1f) : face;
            DrawingHelpers.PaintRoundedCard(g, dpi, inner, face, selected ? DrawingHelpers.Active : DrawingHelpers.InputLine, !filled, 8);
            Color ink = !Enabled ? Color.FromArgb(120, 118, 128) : filled ? Color.FromArgb(16, 14, 20) : ForeColor;
            TextRenderer.DrawText(g, Text, Font, inner, ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (Focused && ShowFocusCues) DrawingHelpers.DrawRoundedOutline(g, dpi, inner, filled ? DrawingHelpers.DarkFocus : DrawingHelpers.Focus);
        }
    }

    /// <summary>
    /// One pill of a PillStrip. The strip's sliding indicator and the two-tone label are painted
    /// by the strip in this button's coordinates; arrow keys move the strip's selection.
    /// </summary>
    internal sealed class SegmentButton : StyleButton
    {
        private bool keyboardFocus;

        public MotionController Motion { get; set; }
        public PillStrip PillStrip { get; set; }
        /// <summary>Keyboard focus shows as a solid ring rather than the dotted system cue.</summary>
        public bool SolidKeyboardFocus { get; set; }

        /// <summary>Shows the focus ring even when focus came from the mouse.</summary>
        public void ShowKeyboardFocus() { keyboardFocus = true; Invalidate(); }

        public bool IsPointInside(Point point)
        {
            using (GraphicsPath path = DrawingHelpers.CreateRoundedPath(DrawingHelpers.GetInnerBounds(this), DrawingHelpers.GetDpi(this), 10))
                return path.IsVisible(point);
        }

        /// <summary>
        /// A rectangle with quarter-circle corners of the given radius in pixels, capped at half the
        /// shorter side; a radius of 0 gives the plain rectangle.
        /// </summary>
        public static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Min(2 * radius, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0) { path.AddRectangle(bounds); return path; }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true; }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (PillStrip == null) return;
            int direction = e.KeyCode == Keys.Left || e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Right || e.KeyCode == Keys.Down ? 1 : 0;
            if (direction == 0) return;
            e.Handled = true;
            PillStrip.MoveSelection(this, direction);
        }

        protected override void OnLostFocus(EventArgs e) { keyboardFocus = false; base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (PillStrip == null) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            g.Clear(PillStrip.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float dpi = DrawingHelpers.GetDpi(this);
            Rectangle inner = DrawingHelpers.GetInnerBounds(this);
            if (Enabled && (Hovered || Pressed) && !Selected)
                using (GraphicsPath path = DrawingHelpers.CreateRoundedPath(inner, dpi, 10))
                using (var brush = new SolidBrush(Pressed ? Color.FromArgb(44, 43, 49) : Color.FromArgb(34, 33, 38))) g.FillPath(brush, path);
            PillStrip.PaintIndicator(g, Location);
            PillStrip.PaintLabel(g, this, inner, Enabled ? ForeColor : Color.FromArgb(120, 118, 128));
            if (Focused && (keyboardFocus || ShowFocusCues))
            {
                if (SolidKeyboardFocus) DrawingHelpers.DrawRoundedOutline(g, dpi, inner, Selected ? DrawingHelpers.DarkFocus : DrawingHelpers.Focus);
                else ControlPaint.DrawFocusRectangle(g, inner);
            }
        }
    }
}
