using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TweakGuard
{
    /// <summary>
    /// Shows the banner scaled to fit, left-aligned. Without a banner resource it stays blank.
    /// </summary>
    internal sealed class LogoView : Control
    {
        private readonly Bitmap banner;

        public LogoView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.Graphic;
            TabStop = false;
            try { banner = BannerImage.LoadBanner(); }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (banner == null || banner.Width < 1 || banner.Height < 1) return;
            float scale = Math.Min((float)Width / banner.Width, (float)Height / banner.Height);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(banner, new RectangleF(0, (Height - banner.Height * scale) / 2, banner.Width * scale, banner.Height * scale));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && banner != null) banner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A turning arc in the accent colour. It turns only while visible and while the system
    /// allows animations; otherwise it rests.
    /// </summary>
    internal sealed class SpinnerView : Control
    {
        private readonly Timer turn = new Timer { Interval = 40 };
        private float angle;

        public SpinnerView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.Animation;
            TabStop = false;
            turn.Tick += delegate { angle = (angle + 12) % 360; if (!Visible || !App.MotionController.AnimationsEnabled) turn.Stop(); Invalidate(); };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            turn.Enabled = Visible && App.MotionController.AnimationsEnabled;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float dpi = App.DrawingHelpers.GetDpi(this), stroke = 3 * dpi / 96f, size = Math.Min(Width, Height) - stroke - 2;
            if (size < 2) return;
            var bounds = new RectangleF((Width - size) / 2, (Height - size) / 2, size, size);
            using (var track = new Pen(Color.FromArgb(52, 52, 55), stroke)) e.Graphics.DrawEllipse(track, bounds);
            using (var arc = new Pen(App.DrawingHelpers.Active, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round }) e.Graphics.DrawArc(arc, bounds, angle - 90, 100);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) turn.Dispose();
            base.Dispose(disposing);
        }
    }
}
