using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    /// <summary>A double-buffered panel drawn as a rounded card of its BackColor on the parent's colour.</summary>
    internal class CardPanel : Panel
    {
        public CardPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            DrawingHelpers.PaintRoundedCard(e.Graphics, DrawingHelpers.GetDpi(this), ClientRectangle, BackColor, BackColor, false, 10);
        }
    }

    /// <summary>
    /// A scrolling grid of cards. SetCards shows the given cards in order; each card is built on
    /// first use and kept by the caller, so cards dropped by a filter are removed, not disposed.
    /// Cards share the width of a column; each row is as tall as its tallest card.
    /// </summary>
    internal sealed class CardLayoutPanel : Panel
    {
        private Control[] cards = new Control[0];

        public CardLayoutPanel() { AutoScroll = true; DoubleBuffered = true; }

        public void SetCards(IEnumerable<Lazy<Control>> source)
        {
            Control[] next = source.Select(card => card.Value).ToArray();
            SuspendLayout();
            foreach (Control old in cards.Except(next)) Controls.Remove(old);
            foreach (Control card in next) if (card.Parent != this) Controls.Add(card);
            cards = next;
            AutoScrollPosition = Point.Empty;
            ResumeLayout(true);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            float dpi = DrawingHelpers.GetDpi(this);
            int gap = DrawingHelpers.ScaleByDpi(dpi, 12);
            int width = Math.Max(1, ClientSize.Width);
            // Columns are at least 280 logical pixels wide.
            int columns = Math.Max(1, (width + gap) / (DrawingHelpers.ScaleByDpi(dpi, 280) + gap));
            int cardWidth = Math.Max(1, (width - (columns - 1) * gap) / columns);
            int top = 0;
            for (int first = 0; first < cards.Length; first += columns)
            {
                int rowHeight = 0;
                for (int i = first; i < Math.Min(cards.Length, first + columns); i++)
                {
                    cards[i].Width = cardWidth;
                    cards[i].Location = new Point((i - first) * (cardWidth + gap) + AutoScrollPosition.X, top + AutoScrollPosition.Y);
                    rowHeight = Math.Max(rowHeight, cards[i].Height);
                }
                top += rowHeight + gap;
            }
            // The base lays out the scroll range from the cards just placed.
            base.OnLayout(e);
        }
    }
}

namespace App.Layout
{
    /// <summary>
    /// A card of stacked rows: labels wrapped to the card's width and rows of controls side by
    /// side. The card's height follows its rows.
    /// </summary>
    internal sealed class RowLayoutPanel : CardPanel
    {
        public RowLayoutPanel() { Padding = new Padding(16); }

        public Label CreateLabel(string text, Color color, float size, string fontFamily)
        {
            Font font = FontLoader.GetFontByName(size, fontFamily);
            var label = new Label { Text = text, ForeColor = color, Font = font, UseMnemonic = false, AutoSize = false };
            label.Disposed += delegate { font.Dispose(); };
            Controls.Add(label);
            return label;
        }

        public void AddRow(Control[] row)
        {
            var flow = new FlowLayoutPanel { WrapContents = true, Margin = Padding.Empty };
            flow.Controls.AddRange(row);
            Controls.Add(flow);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int gap = DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this), 6);
            int width = Math.Max(1, ClientSize.Width - Padding.Horizontal), top = Padding.Top;
            foreach (Control row in Controls)
            {
                int height = row is Label
                    ? TextRenderer.MeasureText(row.Text, row.Font, new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height
                    : row.GetPreferredSize(new Size(width, 0)).Height;
                row.SetBounds(Padding.Left, top, width, height);
                top += height + gap;
            }
            Height = top - (Controls.Count > 0 ? gap : 0) + Padding.Bottom;
        }
    }
}
