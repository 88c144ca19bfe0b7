/*
 * Draws a scrollable grid of setting cards and turns mouse, keyboard and accessibility input into
 * change or details requests. Layout derives column count, card width, left margin and scroll
 * range from width and DPI. The scroll bar's Value is the vertical pixel offset, and Cell uses it
 * to map a card index to its on-screen rectangle, so painting, hit testing and accessibility
 * bounds agree. Card state comes from the constructor's dictionary, keyed by item Id, which must
 * hold every shown Id. Input converges on Select, ChangeSelected and OpenDetails, which raise
 * ChangeRequested and DetailsRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using App2;

namespace TweakGuard
{
    internal sealed class TweakCardGrid : Control
    {
        private const int HeightOfCard = 168;
        private const int Gap = 12;
        /// <summary>
        /// Row pitch before DPI scaling, equal to card height 168 plus gap 12; scroll offsets, row
        /// lookups and the scroll maximum are all multiples or remainders of its scaled value.
        /// </summary>
        private const int Stride = 180;
        private static readonly Color Surface = Color.FromArgb(21, 21, 21);
        private static readonly Color Ink = Color.FromArgb(248, 248, 248);
        private static readonly Color Muted = Color.FromArgb(168, 168, 168);
        private static readonly Color Green = Color.FromArgb(125, 210, 155);
        private static readonly Color Yellow = Color.FromArgb(220, 165, 70);
        private static readonly Color Red = Color.FromArgb(235, 100, 110);
        /// <summary>
        /// Held by reference and indexed directly by item Id in drawing, hover hints,
        /// ChangeSelected and accessibility names, so an item whose Id is missing throws
        /// KeyNotFoundException there.
        /// </summary>
        private readonly Dictionary<string, TweakState> results;
        private readonly Font caption = FontLoader.GetFontByName(7.6f, "Segoe UI");
        private readonly Font title = FontLoader.GetFontByName(9.2f, "Segoe UI");
        private readonly Font copy = FontLoader.GetFontByName(7.8f, "Segoe UI");
        private readonly SolidBrush surfaceBrush = new SolidBrush(Surface);
        private readonly SolidBrush inkBrush = new SolidBrush(Color.White);
        private readonly SolidBrush buttonBrush = new SolidBrush(Color.FromArgb(42, 42, 42));
        private readonly SolidBrush trackBrush = new SolidBrush(ToggleButton.Track);
        private readonly SolidBrush activeBrush = new SolidBrush(ToggleButton.OnTrack);
        private readonly Pen border = new Pen(Color.FromArgb(65, 65, 65));
        private readonly Pen focusBorder = new Pen(Color.FromArgb(158, 158, 177));
        /// <summary>
        /// Its Value is the number of content pixels scrolled off the top; Layout sets Viewport to
        /// the control height and Maximum to the total row height.
        /// </summary>
        private readonly ThemedScrollBar scroll = new ThemedScrollBar
        {
            TabStop = false, AccessibleName = "Card scroll position",
        };
        private readonly ToolTip tips = new ToolTip();
        private enum CardButtonKind { Open, Info, Restore }
        /// <summary>
        /// Starts as an empty array so length checks, painting and key handling work before the
        /// first SetItems call.
        /// </summary>
        private SettingDefinition[] items = new SettingDefinition[0];
        /// <summary>
        /// Yields an Id only for a selection the user made (click, key or accessibility action)
        /// with a valid index; an automatic default selection yields null, so SetItems does not try
        /// to keep it.
        /// </summary>
        private string Selection => selectionExplicit && selected >= 0 && selected < items.Length ? items[selected].Id : null;
        /// <summary>
        /// Starts at 1 so index-to-row divisions are valid before the first Layout.
        /// </summary>
        private int Columns = 1;
        /// <summary>
        /// -1 means no selected card; hover uses the same convention for the card under the mouse.
        /// </summary>
        private int selected = -1;
        private int hover = -1;
        private int cardWidth;
        private int left;
        /// <summary>
        /// Starts at 96 so Scale returns values unchanged until Layout reads the real DPI.
        /// </summary>
        private float dpi = 96;
        /// <summary>
        /// Compared together with hover in OnMouseMove to skip repainting and resetting the tooltip
        /// when neither changed.
        /// </summary>
        private string hoverHint;
        private bool selectionExplicit;
        public event System.Action<SettingDefinition, TweakAction> ChangeRequested;
        public event System.Action<SettingDefinition> DetailsRequested;
        public TweakCardGrid(Dictionary<string, TweakState> results)
        {
            this.results = results;
            BackColor = Color.FromArgb(7, 7, 7);
            AccessibleName = "Optimizations";
            TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Controls.Add(scroll);
            // Scrolling moves cards under a stationary mouse, so the hover index and tooltip are
            // dropped, and only the card area left of the scroll bar is repainted.
            scroll.ValueChanged += (sender, args) =>
            {
                hover = -1;
                tips.Hide(this);
                Invalidate(VisibleRegion);
            };
        }
        /// <summary>
        /// Replaces the card list while keeping the user's selection and the card at the top of the
        /// view, with its partial-row offset, when those still exist in the new list.
        /// </summary>
        public void SetItems(IEnumerable<SettingDefinition> value)
        {
            var arrangement = value.ToArray();
            // Without a comparer SequenceEqual uses each element's default equality; an equal
            // sequence leaves layout, selection and scroll untouched.
            if (items.SequenceEqual(arrangement)) return;
            var selection = Selection;
            var rows = Scale(Stride);
            // Index of the first card in the top visible row. Example at 96 DPI with 3 columns and
            // Value 400: 400 / 180 = 2, times 3 gives 6, so top is items[6].Id and offset is 400 %
            // 180 = 40.
            var start = scroll.Value / rows * Columns;
            var top = scroll.Value > 0 && start < items.Length ? items[start].Id : null;
            var offset = scroll.Value % rows;
            items = arrangement;
            // When the previous selection is absent or was never explicit, the first card becomes
            // selected but stays non-explicit.
            selected = Array.FindIndex(items, item => item.Id == selection);
            if (selected < 0)
            {
                selectionExplicit = false;
                if (items.Length > 0) selected = 0;
            }
            hover = -1;
            // Runs before restoring the position so Columns, DPI and Maximum reflect the new item
            // count.
            Layout();
            var row = Array.FindIndex(items, item => item.Id == top);
            // Example: if the old top card is now at index 10 with 3 columns, Value becomes 10 / 3
            // * 180 + 40 = 580. Offset is capped below one stride because Layout may have shrunk
            // the scaled stride; an absent top card, or a view that was at the top, resets to 0.
            scroll.Value = row < 0 ? 0 : row / Columns * Scale(Stride) + Math.Min(offset, Scale(Stride) - 1);
        }
        /// <summary>
        /// Repaints only the part of the named card that is on screen; unknown Ids and cards
        /// scrolled out of view cause no repaint.
        /// </summary>
        public void InvalidateItemById(string id)
        {
            var index = Array.FindIndex(items, item => item.Id == id);
            if (index < 0) return;
            var region = Rectangle.Intersect(Cell(index), VisibleRegion);
            if (!region.IsEmpty) Invalidate(region);
        }
        private int Scale(int value) => DrawingHelpers.ScaleByDpi(dpi, value);
        /// <summary>
        /// Card area: the full height and the width minus a right-hand strip kept for the scroll
        /// bar, clamped at zero.
        /// </summary>
        private Rectangle VisibleRegion
            => new Rectangle(0, 0, Math.Max(0, Width - Scale(14)), Height);
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Layout();
        }
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            if (message.Msg == 0x02E3) Layout();
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Layout();
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Layout();
        }
        /// <summary>
        /// Recomputes geometry and keeps the scroll position tied to content. The first visible
        /// card and the fraction of a row scrolled past are captured before DPI and column count
        /// change, then reapplied.
        /// </summary>
        private void Layout()
        {
            // Skips layout for tiny sizes, leaving the previous geometry in place.
            if (scroll == null || Width < 20 || Height < 1) return;
            var oldRows = Scale(Stride);
            var row = scroll.Value / oldRows * Columns;
            var rowOffset = (double)(scroll.Value % oldRows) / oldRows;
            // A view scrolled to its bottom stays pinned to the bottom after relayout instead of
            // keeping a proportional offset.
            var atEnd = scroll.Value > 0 && scroll.Value == scroll.Maximum - scroll.Viewport;
            dpi = DrawingHelpers.GetDpi(this);
            var usable = Math.Max(1, Width - Scale(28));
            // Example at 96 DPI with Width 700: usable is 672, which is at least 650, so 3
            // columns; cardWidth is (672 - 24) / 3 = 216, and left is (686 - 672) / 2 = 7,
            // centring the cards.
            Columns = usable >= Scale(900) ? 4 : usable >= Scale(650) ? 3 : usable >= Scale(398) ? 2 : 1;
            var gap = Scale(Gap);
            cardWidth = Math.Max(1, (usable - (Columns - 1) * gap) / Columns);
            left = Math.Max(Scale(2), (VisibleRegion.Width - (Columns * cardWidth + (Columns - 1) * gap)) / 2);
            var scrollWidth = Scale(Gap);
            scroll.SetBounds(Width - scrollWidth, 0, scrollWidth, Height);
            scroll.Viewport = Height;
            var stride = Scale(Stride);
            // Row count is a ceiling division, e.g. 10 items in 3 columns give 4 rows and a
            // Maximum of 720 at 96 DPI.
            scroll.Maximum = ((items.Length + Columns - 1) / Columns) * stride;
            // row is a card index from the old column count; dividing by the new Columns gives
            // that card's new row. Example: index 6 with offset fraction 40/180 becomes row 3 in 2
            // columns, so Value is 540 + 40 = 580.
            scroll.Value = atEnd ? scroll.Maximum
                : row / Columns * stride
                    + (int)Math.Round(rowOffset * stride);
            // Hidden whenever every row fits within the control height.
            scroll.Visible = scroll.Maximum > Height;
            Invalidate();
        }
        private Rectangle Cell(int index)
        {
            var column = index % Columns;
            var row = index / Columns;
            // Subtracting the scroll offset puts the rectangle in control coordinates; cards above
            // the view get a negative Top.
            return new Rectangle(left + column * (cardWidth + Scale(Gap)), row * Scale(Stride) - scroll.Value, cardWidth, Scale(HeightOfCard));
        }
        private Rectangle Detail(Rectangle cell) => Button(cell, 13, 11, 38, 20);
        private Rectangle Info(Rectangle cell) => Button(cell, 13, 131, 27, 25);
        private Rectangle Restore(Rectangle cell) => Button(cell, 47, 131, 27, 25);
        /// <summary>
        /// right is the unscaled distance from the cell's right edge to the button's right edge.
        /// Info sits 13 from the edge, and Restore at 47 sits left of it with a 7-pixel space (13 +
        /// 27 + 7).
        /// </summary>
        private Rectangle Button(Rectangle cell, int right, int top, int width, int height)
            => new Rectangle(cell.Right - Scale(right + width), cell.Top + Scale(top), Scale(width), Scale(height));
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clipping to the card area keeps painting out of the scroll bar strip.
            var drawing = Rectangle.Intersect(e.ClipRectangle, VisibleRegion);
            if (drawing.Width <= 0 || drawing.Height <= 0) return;
            if (items.Length == 0)
            {
                TextRenderer.DrawText(e.Graphics, "No results match the current search or filter.",
                title, VisibleRegion, Muted,
                TextFormatFlags.Default | TextFormatFlags.EndEllipsis
                | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            if (cardWidth < 4) return;
            // Only rows overlapping the clip are visited. Example with Value 400, clip rows 0 to
            // 499, stride 180 and 3 columns: firstRow 2, so indices 6 to 14 (capped at the item
            // count) are tested.
            var firstRow = Math.Max(0, (scroll.Value + drawing.Top) / Scale(Stride));
            var first = firstRow * Columns;
            var last = Math.Min(items.Length, ((scroll.Value + drawing.Bottom - 1) / Scale(Stride) + 1) * Columns);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (var index = first; index < last; index++)
            {
                var cell = Cell(index);
                if (cell.IntersectsWith(drawing)) Draw(e.Graphics, index, cell);
            }
        }
        /// <summary>
        /// Paints one card. The switch and restore button look usable only when the setting is
        /// available, its current value is known, no operation is running and there is no error.
        /// </summary>
        private void Draw(Graphics graphics, int index, Rectangle cell)
        {
            var item = items[index];
            var state = results[item.Id];
            var availableForAction = item.Available && state.CurrentValue != OptimizationStates.Unknown
                && state.Status != OptimizationStates.Working && state.Error == null;
            using (var surface = SegmentButton.CreateRoundedRectangle(
                new Rectangle(cell.X, cell.Y, cell.Width - 1, cell.Height - 1), Scale(17)))
            {
                graphics.FillPath(surfaceBrush, surface);
                graphics.DrawPath(hover == index ? focusBorder : border, surface);
            }
            // The focus outline needs the selection, keyboard focus and the system's focus-cue
            // setting together; hover only changes the border pen.
            if (selected == index && Focused && ShowFocusCues)
                DrawingHelpers.DrawRoundedOutline(graphics, dpi, cell, DrawingHelpers.Focus);
            var meta = "Safety: " + item.Risk
                + (item.RequiresAdmin ? " · admin" : "")
                + (item.RequiresRestart ? " · restart" : "");
            Text(graphics, item.Category.ToUpperInvariant(), caption, Muted, cell,
                Gap, 11, cell.Width - Scale(70), 19);
            Text(graphics, item.Name, title, Ink, cell, Gap, 33, cell.Width - Scale(24), 42, true);
            Text(graphics, state.Unavailability ?? item.Description, copy,
                state.Unavailable ? Yellow : Muted, cell, Gap, 77, cell.Width - Scale(24), 35, true);
            Text(graphics, meta, caption,
                item.Risk == OptimizationRisk.Advanced ? Red : item.Risk == OptimizationRisk.Moderate ? Yellow : Green,
                cell, Gap, 112, cell.Width - Scale(24), 18);
            Text(graphics, state.Status, caption,
                state.Applied ? Green : state.Error != null ? Red : !item.Available ? Yellow : Muted,
                cell, Gap, 137, cell.Width - Scale(90), 19);
            var detail = Detail(cell);
            // Settings handled in the tool, or unavailable ones with a status known to MainForm,
            // get an open-arrow button instead of a switch, matching ChangeSelected, which opens
            // details for them.
            if (state.InTool || state.Unavailable && MainForm.IsKnownStatus(item.Id))
                Action(graphics, detail, CardButtonKind.Open, true);
            else
                ToggleButton.DrawSwitch(graphics, detail, state.Applied, state.Applied ? activeBrush : trackBrush,
                availableForAction && state.Blocked == null ? inkBrush : buttonBrush);
            Action(graphics, Restore(cell), CardButtonKind.Restore, availableForAction && state.HasSnapshot);
            Action(graphics, Info(cell), CardButtonKind.Info, true);
        }
        private void Action(Graphics graphics, Rectangle rectangle, CardButtonKind action, bool active)
        {
            using (var button = SegmentButton.CreateRoundedRectangle(rectangle, Scale(8)))
            {
                graphics.FillPath(buttonBrush, button);
                graphics.DrawPath(border, button);
            }
            // Glyphs are drawn around the button centre with offsets in 96-DPI units multiplied by
            // k, so they scale with the button.
            var x = rectangle.Left + rectangle.Width * .5f;
            var y = rectangle.Top + rectangle.Height * .5f;
            var k = dpi / 96f;
            using (var pen = new Pen(active ? Ink : Muted, Math.Max(1, 1.2f * k)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                if (action == CardButtonKind.Open)
                {
                    graphics.DrawLine(pen, x - 5 * k, y, x + 4 * k, y);
                    graphics.DrawLines(pen, new[] { new PointF(x + k, y - 3 * k), new PointF(x + 4 * k, y), new PointF(x + k, y + 3 * k) });
                }
                else if (action == CardButtonKind.Restore)
                {
                    graphics.DrawArc(pen, x - 4 * k, y - 4 * k, 8 * k, 8 * k, 212, 268);
                    graphics.DrawLines(pen, new[] { new PointF(x - 4 * k, y - 5 * k), new PointF(x - 4 * k, y - k), new PointF(x, y - k) });
                }
                else
                {
                    graphics.DrawLine(pen, x, y - k, x, y + 4 * k);
                    graphics.DrawLine(pen, x, y - 4 * k, x, y - 3.8f * k);
                }
            }
        }
        /// <summary>
        /// x, y and height are unscaled offsets scaled here, while width must already be in device
        /// pixels; callers pass cell.Width minus a scaled margin. Wrapped text breaks on words,
        /// other text stays on one line, and both end in an ellipsis when clipped.
        /// </summary>
        private void Text(Graphics graphics, string text, Font font, Color color, Rectangle cell,
            int x, int y, int width, int height, bool wrap = false)
        {
            if (width <= 0 || string.IsNullOrEmpty(text)) return;
            TextRenderer.DrawText(graphics, text, font,
                new Rectangle(cell.X + Scale(x), cell.Y + Scale(y), width, Scale(height)), color,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.EndEllipsis
                | (wrap ? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl : TextFormatFlags.SingleLine));
        }
        /// <summary>
        /// Returns the index of the card under a point in control coordinates, or -1. The final
        /// Contains check rejects gaps between cards. Example with left 7, cardWidth 216 and gap
        /// 12: X 230 gives column (230 - 7) / 228 = 0, but card 0 ends at 223, so the result is -1.
        /// </summary>
        private int IndexAt(Point point)
        {
            if (point.X < left || point.X >= VisibleRegion.Width || cardWidth <= 0) return -1;
            var column = (point.X - left) / (cardWidth + Scale(Gap));
            var index = ((point.Y + scroll.Value) / Scale(Stride)) * Columns + column;
            return column < Columns && index >= 0 && index < items.Length && Cell(index).Contains(point)
                ? index : -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var next = IndexAt(e.Location);
            string nextHint = null;
            if (next >= 0)
            {
                var cell = Cell(next);
                var state = results[items[next].Id];
                var restore = Restore(cell);
                // The hint depends on which part of the card is under the mouse: the restore
                // button, the switch or open button, or elsewhere on the card, which shows the
                // name with the unavailability reason or description.
                nextHint = restore.Contains(e.Location) ? state.HasSnapshot ? "Restore saved value" : "No saved value"
                    : Detail(cell).Contains(e.Location) ? (state.InTool || state.Unavailable && MainForm.IsKnownStatus(items[next].Id) ? "Open in Windows " : "") + (state.Unavailability ?? (state.Applied ? "Set this optimization to Off" : "Set this optimization to On")) + (items[next].RequiresAdmin ? " (requires administrator)" : "")
                    : items[next].Name + Environment.NewLine + (state.Unavailability ?? items[next].Description);
            }
            // Returning early avoids resetting the tooltip and repainting on every mouse move
            // within the same region.
            if (hover == next && hoverHint == nextHint) return;
            // Both the old and new hovered cards are repainted so their border colours update.
            if (hover >= 0) Invalidate(Cell(hover));
            hover = next;
            hoverHint = nextHint;
            tips.SetToolTip(this, nextHint);
            if (hover >= 0) Invalidate(Cell(hover));
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (hover >= 0) Invalidate(Cell(hover));
            hover = -1;
            base.OnMouseLeave(e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollByWheelDelta(e.Delta);
            base.OnMouseWheel(e);
        }
        /// <summary>
        /// Each standard wheel notch (delta 120) scrolls 54 scaled pixels, downward for negative
        /// deltas. Returns whether the scroll value actually changed.
        /// </summary>
        internal bool ScrollByWheelDelta(int delta)
        {
            var old = scroll.Value;
            scroll.Value -= delta * Scale(54) / 120;
            return old != scroll.Value;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var index = IndexAt(e.Location);
            if (e.Button != MouseButtons.Left || index < 0) return;
            Focus();
            // Selecting before hit-testing the buttons makes ChangeSelected and OpenDetails act on
            // the clicked card; a click elsewhere on the card only selects it.
            Select(index);
            var cell = Cell(index);
            if (Info(cell).Contains(e.Location)) OpenDetails();
            else if (Restore(cell).Contains(e.Location)) ChangeSelected(true);
            else if (Detail(cell).Contains(e.Location)) ChangeSelected();
        }
        /// <summary>
        /// Claims the navigation keys and Return so they reach OnKeyDown instead of moving focus
        /// between controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                case Keys.Home:
                case Keys.End:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Return:
                    return true;
            }
            return base.IsInputKey(keyData);
        }
        /// <summary>
        /// Moves the selection through the linear index order, so Left and Right continue across
        /// rows, and the result is clamped to the first and last card. Space toggles, R restores
        /// and Return opens details.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (items.Length == 0) return;
            var next = selected;
            switch (e.KeyCode)
            {
                case Keys.Left: next--; break;
                case Keys.Right: next++; break;
                case Keys.Up: next -= Columns; break;
                case Keys.Down: next += Columns; break;
                case Keys.Home: next = 0; break;
                case Keys.End: next = items.Length - 1; break;
                // A page is the number of whole rows fitting in the height, at least one. Example:
                // Height 600 at 96 DPI with 3 columns moves 3 * 3 = 9 cards.
                case Keys.PageUp: next -= Math.Max(1, Height / Scale(Stride)) * Columns; break;
                case Keys.PageDown: next += Math.Max(1, Height / Scale(Stride)) * Columns; break;
                case Keys.Space: e.Handled = true; ChangeSelected(); return;
                case Keys.R: e.Handled = true; ChangeSelected(true); return;
                case Keys.Return: e.Handled = true; OpenDetails(); return;
                default: base.OnKeyDown(e); return;
            }
            e.Handled = true;
            Select(Math.Max(0, Math.Min(items.Length - 1, next)));
            var cell = Cell(selected);
            // Scrolls just enough to bring the newly selected card fully into view, aligning it
            // with the top or bottom edge.
            if (cell.Top < 0) scroll.Value += cell.Top;
            else if (cell.Bottom > Height) scroll.Value += cell.Bottom - Height;
        }
        /// <summary>
        /// Marks the selection as explicit so SetItems keeps it, and repaints both the old and new
        /// cards.
        /// </summary>
        private void Select(int index)
        {
            if (selected >= 0) Invalidate(Cell(selected));
            selected = index;
            selectionExplicit = true;
            Invalidate(Cell(index));
            // The framework adds one to the child id because id 0 refers to the list itself.
            AccessibilityNotifyClients(AccessibleEvents.Focus, index);
        }
        /// <summary>
        /// A forced call requests Restore and ignores any block. Otherwise, cards handled in the
        /// tool or unavailable with a known status open details instead, and other cards request
        /// Enable or Disable chosen from state.Applied. No event is raised while the setting is
        /// unavailable, running, unknown or in error.
        /// </summary>
        private void ChangeSelected(bool? forcedApply = null)
        {
            if (selected < 0 || ChangeRequested == null) return;
            var item = items[selected];
            var state = results[item.Id];
            if (forcedApply != true
                && (state.InTool || state.Unavailable && MainForm.IsKnownStatus(item.Id)))
            {
                OpenDetails();
                return;
            }
            if (item.Available && state.Status != OptimizationStates.Working
                && state.CurrentValue != OptimizationStates.Unknown && state.Error == null
                && (forcedApply == true || state.Blocked == null))
                ChangeRequested(item, forcedApply == true ? TweakAction.Restore : state.Applied ? TweakAction.Enable : TweakAction.Disable);
        }
        private void OpenDetails()
        {
            if (selected >= 0 && DetailsRequested != null) DetailsRequested(items[selected]);
        }
        /// <summary>
        /// Card-level accessibility objects let screen readers list and focus individual cards,
        /// which have no child controls of their own.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance()
            => new CardGridAccessibility(this);
        /// <summary>
        /// Releases the fonts, brushes, pens and tooltip the control created; the scroll bar is a
        /// child control and is disposed through Controls by the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var resource in new IDisposable[] { caption, title, copy, surfaceBrush, inkBrush,
                    buttonBrush, trackBrush, activeBrush, border, focusBorder, tips })
                    resource.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Presents the grid as a list whose children are created on each request, one per current
        /// item.
        /// </summary>
        private sealed class CardGridAccessibility : ControlAccessibleObject
        {
            private readonly TweakCardGrid view;
            public CardGridAccessibility(TweakCardGrid owner) : base(owner)
            {
                view = owner;
            }
            public override AccessibleRole Role => AccessibleRole.List;
            public override int GetChildCount() => view.items.Length;
            public override AccessibleObject GetChild(int index)
                => index < 0 || index >= view.items.Length ? null : new CardItemAccessibility(view, index);
        }

        /// <summary>
        /// A lightweight view of one card by index. Its name, bounds and state are computed from
        /// the grid on every call, so they follow scrolling and status changes.
        /// </summary>
        private sealed class CardItemAccessibility : AccessibleObject
        {
            private readonly TweakCardGrid view;
            private readonly int index;
            public CardItemAccessibility(TweakCardGrid owner, int index)
            {
                view = owner;
                this.index = index;
            }
            public override AccessibleRole Role => AccessibleRole.ListItem;
            public override AccessibleObject Parent => view.AccessibilityObject;
            public override string Name
            {
                get { return view.items[index].Name + StringTable.GetCachedString37() + view.results[view.items[index].Id].Status; }
                // The name is derived from the card, so assignments are ignored.
                set { }
            }
            public override string DefaultAction => StringTable.DefaultActionText();
            public override void DoDefaultAction()
            {
                // Mirrors Return on a focused card: select it, then request its details.
                view.Select(index);
                view.OpenDetails();
            }
            public override Rectangle Bounds => view.RectangleToScreen(view.Cell(index));
            /// <summary>
            /// Off-screen is reported when the card's rectangle lies outside the visible card area
            /// after scrolling.
            /// </summary>
            public override AccessibleStates State
                => AccessibleStates.Selectable
                    | (view.selected == index ? AccessibleStates.Selected : AccessibleStates.None)
                    | (view.Cell(index).IntersectsWith(view.VisibleRegion) ? AccessibleStates.None : AccessibleStates.Offscreen);
        }
    }
}
