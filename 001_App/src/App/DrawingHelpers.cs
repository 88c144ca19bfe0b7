using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// DPI scaling, rounded shapes and the shared colours of the dark controls.
    /// </summary>
    internal static class DrawingHelpers
    {
        /// <summary>Accent fill; text on it is dark (16, 14, 20).</summary>
        public static readonly Color Active = Color.FromArgb(200, 188, 255);
        /// <summary>Focus ring on dark surfaces.</summary>
        public static readonly Color Focus = Color.FromArgb(184, 171, 245);
        /// <summary>Focus ring on Active fills.</summary>
        public static readonly Color DarkFocus = Color.FromArgb(80, 63, 134);
        public static readonly Color Muted = Color.FromArgb(168, 168, 168);
        public static readonly Color InputFill = Color.FromArgb(29, 29, 33);
        public static readonly Color InputLine = Color.FromArgb(65, 65, 65);

        /// <summary>
        /// The window's DPI (96 = 100 %). Before the handle exists, or where GetDpiForWindow is
        /// missing or fails, the screen's or the control's device context answers.
        /// </summary>
        public static float GetDpi(Control control)
        {
            if (control.IsHandleCreated)
            {
                try { uint dpi = App2.MessageDialog.GetDpiForWindow(control.Handle); if (dpi != 0) return dpi; } catch (EntryPointNotFoundException) { }
            }
            using (Graphics graphics = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero)) return graphics.DpiX;
        }

        public static int ScaleByDpi(float dpi, int value) => App2.MessageDialog.ScaleValue(dpi, value);

        /// <summary>The client area less one scaled pixel each side, so a stroke along it is not clipped.</summary>
        public static Rectangle GetInnerBounds(Control control)
        {
            int inset = Math.Max(1, ScaleByDpi(GetDpi(control), 1));
            return new Rectangle(inset, inset, Math.Max(0, control.Width - 2 * inset - 1), Math.Max(0, control.Height - 2 * inset - 1));
        }

        public static GraphicsPath CreateRoundedPath(Rectangle bounds, float dpi, int radius) => SegmentButton.CreateRoundedRectangle(bounds, ScaleByDpi(dpi, radius));

        public static void DrawRoundedOutline(Graphics graphics, float dpi, Rectangle bounds, Color color)
        {
            using (GraphicsPath path = CreateRoundedPath(bounds, dpi, 8))
            using (var pen = new Pen(color, Math.Max(1f, 1.5f * dpi / 96f))) graphics.DrawPath(pen, path);
        }

        public static void PaintRoundedCard(Graphics graphics, float dpi, Rectangle bounds, Color fill, Color border, bool drawBorder, int radius)
        {
            SmoothingMode previous = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = CreateRoundedPath(bounds, dpi, radius))
            {
                using (var brush = new SolidBrush(fill)) graphics.FillPath(brush, path);
                if (drawBorder) using (var pen = new Pen(border, Math.Max(1, ScaleByDpi(dpi, 1)))) graphics.DrawPath(pen, path);
            }
            graphics.SmoothingMode = previous;
        }
    }
}
