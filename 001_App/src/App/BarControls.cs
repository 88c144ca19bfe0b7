using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>A thin rounded progress bar for Value 0..100.</summary>
    internal sealed class SlimProgressBar : Control
    {
        private int value;

        public int Value { get => value; set { value = Math.Max(0, Math.Min(100, value)); if (this.value == value) return; this.value = value; Invalidate(); } }

        public SlimProgressBar()
        {
            AccessibleRole = AccessibleRole.ProgressBar;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The track is at most 6 logical pixels tall, centred in the control.
            int height = Math.Min(Height - 1, DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 6));
            var track = new Rectangle(0, (Height - height) / 2, Width - 1, height);
            using (GraphicsPath path = SegmentButton.CreateRoundedRectangle(track, height / 2))
            using (var bare = new SolidBrush(Color.FromArgb(59, 59, 59))) e.Graphics.FillPath(bare, path);
            int extent = track.Width * value / 100;
            if (extent < 3) return;
            using (GraphicsPath path = SegmentButton.CreateRoundedRectangle(new Rectangle(track.X, track.Y, extent, height), height / 2))
            using (var fill = new SolidBrush(DrawingHelpers.Active)) e.Graphics.FillPath(fill, path);
        }
    }

    /// <summary>
    /// A slim vertical scroll bar over content of height Maximum seen through a window of height
    /// Viewport. Value is the content offset, always within 0..max(0, Maximum - Viewport).
    /// </summary>
    internal sealed class ThemedScrollBar : Control
    {
        private int value, maximum, viewport;
        private int dragOffset = -1;

        public event EventHandler ValueChanged;

        public int Maximum { get => maximum; set { maximum = Math.Max(0, value); Value = this.value; Invalidate(); } }
        public int Viewport { get => viewport; set { viewport = Math.Max(0, value); Value = this.value; Invalidate(); } }
        public int Value
        {
            get => value;
            set
            {
                value = Math.Max(0, Math.Min(Math.Max(0, maximum - viewport), value));
                if (this.value == value) return;
                this.value = value;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ThemedScrollBar()
        {
            AccessibleRole = AccessibleRole.ScrollBar;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>The thumb's share of the track is Viewport / Maximum, at least 24 pixels.</summary>
        private Rectangle Thumb
        {
            get
            {
                if (maximum <= viewport || maximum <= 0) return new Rectangle(0, 0, Width, Height);
                int length = Math.Max(Math.Min(24, Height), (int)((long)Height * viewport / maximum));
                int top = (int)((long)(Height - length) * value / (maximum - viewport));
                return new Rectangle(0, top, Width, length);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Rectangle thumb = Thumb;
            // A press beside the thumb centres the thumb on the pointer, then drags from there.
            if (e.Y < thumb.Top || e.Y >= thumb.Bottom) { ScrollTo(e.Y - thumb.Height / 2); thumb = Thumb; }
            dragOffset = e.Y - thumb.Top;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragOffset >= 0) ScrollTo(e.Y - dragOffset); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragOffset = -1; Capture = false; }
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragOffset = -1; }

        private void ScrollTo(int thumbTop)
        {
            int travel = Height - Thumb.Height;
            if (travel > 0) Value = (int)Math.Round((double)thumbTop * (maximum - viewport) / travel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            if (maximum <= viewport) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle thumb = Rectangle.Inflate(Thumb, -Math.Max(1, Width / 4), -1);
            if (thumb.Width < 1 || thumb.Height < 1) return;
            using (GraphicsPath path = SegmentButton.CreateRoundedRectangle(thumb, thumb.Width / 2))
            using (var brush = new SolidBrush(dragOffset >= 0 ? Color.FromArgb(140, 140, 146) : Color.FromArgb(88, 88, 94))) e.Graphics.FillPath(brush, path);
        }
    }
}
