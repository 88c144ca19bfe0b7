using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;

namespace Checklist
{
    /// <summary>
    /// Fills its parent and shows a ContentPage through a vertical scroll window. The page keeps
    /// the wrapper's width and grows to its content; UpdateScrollRange measures it again after
    /// the page was laid out. Disposing the wrapper disposes the page with it.
    /// </summary>
    internal sealed class PageWrapper : Panel
    {
        private readonly ContentPage page;
        private readonly ThemedScrollBar scroll = new ThemedScrollBar { TabStop = false };

        public PageWrapper(ContentPage page)
        {
            this.page = page;
            page.Viewport = this;
            Dock = DockStyle.Fill;
            BackColor = page.BackColor;
            page.Location = Point.Empty;
            Controls.Add(page);
            Controls.Add(scroll);
            scroll.BringToFront();
            scroll.ValueChanged += delegate { page.Top = -scroll.Value; };
        }

        /// <summary>The page is as tall as the wrapper or as its lowest child plus bottom padding.</summary>
        public void UpdateScrollRange()
        {
            int content = page.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max() + page.Padding.Bottom;
            int height = Math.Max(ClientSize.Height, content);
            if (page.Height != height) page.Height = height;
            int width = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 8);
            scroll.SetBounds(ClientSize.Width - width, 0, width, ClientSize.Height);
            scroll.Viewport = ClientSize.Height;
            scroll.Maximum = height;
            scroll.Visible = height > ClientSize.Height;
            page.Top = -scroll.Value;
        }

        public void ResetScroll() => scroll.Value = 0;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (page.Width != ClientSize.Width) page.Width = ClientSize.Width;
            UpdateScrollRange();
        }

        /// <summary>One wheel notch of 120 scrolls 54 pixels at 96 DPI.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            scroll.Value -= e.Delta * DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 54) / 120;
        }
    }
}
