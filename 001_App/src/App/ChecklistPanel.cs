/*
 * Provides two custom-painted controls: a toggle switch and a checklist card with six rows.
 * ToggleButton is a CheckBox that tracks hover, mouse-press and key-press state and paints a
 * rounded track, a knob and then its text. ChecklistPanel holds six rows, each with a heading
 * label and a detail label. Callers push each row's state through SetRow and then call
 * UpdateSummary, which refreshes the count and moves pending rows to the top. When a row flips
 * between done and not done, SetRow starts a spring run on the shared MotionController;
 * AnimateRows advances the run and OnPaint draws each row's box, tick and underline from the
 * spring positions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;

namespace App
{
	/// <summary>
	/// A checkbox drawn as a pill-shaped switch. Its three flags only pick a tint, and Checked
	/// decides which side the knob sits on.
	/// </summary>
	internal class ToggleButton : CheckBox
	{
		internal ToggleButton()
		{
			// Button appearance together with UserPaint lets OnPaint draw the whole control; the
			// accessible role still reports a checkable button.
			this.Appearance = Appearance.Button;
			this.AccessibleRole = AccessibleRole.CheckButton;
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
			base.Cursor = Cursors.Hand;
		}

		/// <summary>
		/// Track colour while unchecked; OnTrack is the colour while checked. Both are tinted in
		/// OnPaint according to state.
		/// </summary>
		internal static readonly Color Track = Color.FromArgb(65, 61, 74);

		internal static readonly Color OnTrack = Color.FromArgb(126, 108, 220);

		private bool hovered;

		/// <summary>
		/// True only while the left mouse button is held down over the control.
		/// </summary>
		private bool pressed;

		/// <summary>
		/// True while Return or Space is held, so keyboard presses get the same darker look as
		/// mouse presses.
		/// </summary>
		private bool keyPressed;

		protected override void OnMouseEnter(System.EventArgs e)
		{
			this.hovered = true;
			this.Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(System.EventArgs e)
		{
			// Leaving the control also clears pressed, so the darker look does not stay after the
			// pointer is dragged out.
			this.hovered = (this.pressed = false);
			this.Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.pressed = (e.Button == MouseButtons.Left);
			this.Invalidate();
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			this.pressed = false;
			this.Invalidate();
			base.OnMouseUp(e);
		}

		protected override void OnMouseCaptureChanged(System.EventArgs e)
		{
			// If mouse capture is lost while pressed, no MouseUp may follow, so the pressed state
			// is cleared here.
			if (!this.Capture && this.pressed)
			{
				this.pressed = false;
				this.Invalidate();
			}
			base.OnMouseCaptureChanged(e);
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Returning true for Return sends the key to OnKeyDown instead of letting the form
			// handle it as a dialog key.
			return keyData == Keys.Return || base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Return with no modifiers toggles the control once through OnClick. The keyPressed
			// guard ignores auto-repeat key-downs until OnKeyUp, and marking the event handled
			// keeps the base class from also acting on it.
			if (e.KeyCode == Keys.Return && e.Modifiers == Keys.None)
			{
				e.Handled = (e.SuppressKeyPress = true);
				if (!this.keyPressed && this.Enabled)
				{
					this.keyPressed = true;
					this.Invalidate();
					this.OnClick(System.EventArgs.Empty);
				}
				return;
			}
			// Space only sets the pressed look here; the toggle itself is left to the base
			// handling.
			if (e.KeyCode == Keys.Space && this.Enabled)
			{
				this.keyPressed = true;
				this.Invalidate();
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
			{
				this.keyPressed = false;
				this.Invalidate();
			}
			base.OnKeyUp(e);
		}

		protected override void OnGotFocus(System.EventArgs e)
		{
			base.OnGotFocus(e);
			this.Invalidate();
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			// Focus is leaving, so the matching KeyUp would go to another control and the flag
			// would never clear.
			this.keyPressed = false;
			base.OnLostFocus(e);
			this.Invalidate();
		}

		protected override void OnEnabledChanged(System.EventArgs e)
		{
			base.OnEnabledChanged(e);
			if (!this.Enabled)
			{
				// Clears every interaction flag so a control that is enabled again does not come
				// back looking hovered or pressed.
				this.hovered = (this.pressed = (this.keyPressed = false));
			}
			this.Invalidate();
		}

		/// <summary>
		/// Draws a pill-shaped track with a round knob at the left or right end. For a height of
		/// 20: the corner radius is 10, inset = max(1, round(3)) = 3, and knob = 14; when on, the
		/// knob's x is Right − 14 − 3. Bounds under 4 px in either direction draw nothing.
		/// </summary>
		internal static void DrawSwitch(Graphics graphics, Rectangle bounds, bool on, Brush trackBrush, Brush knobBrush)
		{
			if (bounds.Width < 4 || bounds.Height < 4)
			{
				return;
			}
			using (GraphicsPath graphicsPath = SegmentButton.CreateRoundedRectangle(bounds, bounds.Height / 2))
			{
				graphics.FillPath(trackBrush, graphicsPath);
			}
			int inset = Math.Max(1, (int)Math.Round(bounds.Height * 0.15));
			int knob = bounds.Height - 2 * inset;
			graphics.FillEllipse(knobBrush, on ? (bounds.Right - knob - inset) : (bounds.Left + inset), bounds.Y + inset, knob, knob);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(this.BackColor);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			float dpi = DrawingHelpers.GetDpi(this);
			// The track is 20 px high at 96 DPI, capped to Height − 2. The rectangle starts 4 px
			// in and is 38 px wide, centred vertically.
			int trackHeight = Math.Min(this.Height - 2, DrawingHelpers.ScaleByDpi(dpi, 20));
			Rectangle track = new Rectangle(DrawingHelpers.ScaleByDpi(dpi, 4), (this.Height - trackHeight) / 2, DrawingHelpers.ScaleByDpi(dpi, 38), trackHeight);
			Color color = this.Checked ? ToggleButton.OnTrack : ToggleButton.Track;
			// Order of priority: disabled fades half-way to the background, pressed darkens by
			// 18%, and hover lightens by 15%.
			if (!this.Enabled)
			{
				color = MotionController.Blend(color, this.BackColor, 0.5f);
			}
			else if (this.pressed || this.keyPressed)
			{
				color = MotionController.Blend(color, Color.Black, 0.18f);
			}
			else if (this.hovered)
			{
				color = MotionController.Blend(color, Color.White, 0.15f);
			}
			using (SolidBrush brush = new SolidBrush(color))
			{
				using (SolidBrush brush2 = new SolidBrush(this.Enabled ? DrawingHelpers.Active : Color.FromArgb(150, 145, 160)))
				{
					ToggleButton.DrawSwitch(e.Graphics, track, this.Checked, brush, brush2);
				}
			}
			int textLeft = track.Right + DrawingHelpers.ScaleByDpi(dpi, 8);
			Color textColor = this.Enabled ? this.ForeColor : Color.FromArgb(153, 150, 163);
			// The text starts 8 scaled pixels to the right of the track and is skipped when the
			// control is too narrow to show any of it.
			if (this.Width > textLeft)
			{
				TextRenderer.DrawText(e.Graphics, this.Text, this.Font, new Rectangle(textLeft, 0, this.Width - textLeft, this.Height), textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}
			if (this.Focused && this.ShowFocusCues)
			{
				DrawingHelpers.DrawRoundedOutline(e.Graphics, dpi, DrawingHelpers.GetInnerBounds(this), DrawingHelpers.Focus);
			}
		}
	}
}

namespace Checklist
{
	/// <summary>
	/// Card that lists six fixed steps. Each step has a mark in a 36 px left gutter and two text
	/// lines to its right, and done steps sink below pending ones after each UpdateSummary.
	/// </summary>
	internal sealed class ChecklistPanel : CardPanel
	{
		internal ChecklistPanel(MotionController motion)
		{
			// The order of this array is the index order SetRow uses, whatever order the rows are
			// shown in.
			this.rows = new ChecklistRow[]
			{
				new ChecklistRow(StringTable.ChecklistRow1()),
				new ChecklistRow(StringTable.ChecklistRow2()),
				new ChecklistRow(StringTable.ChecklistRow3()),
				new ChecklistRow(StringTable.ChecklistRow4()),
				new ChecklistRow(StringTable.ChecklistRow5()),
				new ChecklistRow(StringTable.ChecklistRow6())
			};
			this.statusHints = new ToolTip();
			this.heading = new HintLabel
			{
				Text = StringTable.ChecklistHeading()
			};
			this.summary = new HintLabel
			{
				TextAlign = ContentAlignment.MiddleRight
			};
			this.motion = motion;
			// displayRows starts as the same array as rows; UpdateSummary later replaces it with a
			// sorted copy.
			this.displayRows = this.rows;
			this.Controls.Add(this.heading);
			this.Controls.Add(this.summary);
			// ListHeight: 25 for the heading plus 6 rows of 39 comes to 259, plus a small margin.
			this.Height = ListHeight;
			foreach (ChecklistRow row in this.rows)
			{
				row.Heading.BackColor = (row.Detail.BackColor = this.BackColor);
				this.Controls.AddRange(new Control[]
				{
					row.Heading,
					row.Detail
				});
			}
			// The ToolTip is not in Controls, so it is disposed here together with the panel.
			this.Disposed += delegate(object sender, EventArgs e)
			{
				this.statusHints.Dispose();
			};
		}

		/// <summary>
		/// ListHeight scaled to the current DPI. Before the handle exists, the DPI comes from the
		/// parent form.
		/// </summary>
		internal int PreferredListHeight
		{
			get
			{
				return DrawingHelpers.ScaleByDpi(this.GetCurrentDpi(), ListHeight);
			}
		}

		/// <summary>
		/// The detail text is updated whenever it differs, even if the state stays the same. Done
		/// is applied || alreadyDone, so alreadyDone can mark a row done without counting it as
		/// applied. Reordering is only flagged here and carried out in UpdateSummary.
		/// </summary>
		internal void SetRow(int index, bool applied, string detail, bool alreadyDone = false)
		{
			ChecklistRow row = this.rows[index];
			if (row.Detail.Text != detail)
			{
				row.Detail.Text = detail;
				row.Detail.AccessibleDescription = detail;
				this.UpdateHint(row.Detail);
			}
			bool done = applied || alreadyDone;
			if (row.Done == done && row.Applied == applied)
			{
				return;
			}
			bool doneChanged = row.Done != done;
			this.orderDirty |= doneChanged;
			row.Applied = applied;
			row.Done = done;
			// When both flags are true, applied wins for the accessible state text.
			row.Heading.AccessibleDescription = (applied ? StringTable.ChecklistStateApplied() : (alreadyDone ? StringTable.ChecklistStateAlreadyDone() : StringTable.ChecklistStatePending()));
			// A row that was already done, or a change only to Applied, snaps straight to its
			// resting look with no animation.
			if (alreadyDone || !doneChanged)
			{
				row.Reset();
				this.Invalidate();
				return;
			}
			// Elapsed = 0 restarts the staggered timing in AnimateRows. Pop scales the mark in
			// OnPaint, so starting it at 0.7 (done) or 0.85 (undone) with velocity 5 shrinks the
			// box at the start of the run.
			row.Elapsed = 0.0;
			row.Fill.Target = done ? 1 : 0;
			row.Pop.Position = (done ? 0.7 : 0.85);
			row.Pop.Velocity = 5.0;
			if (!done)
			{
				// Turning undone retracts the tick and underline at once; turning done sets their
				// targets later, in AnimateRows.
				row.Check.Target = (row.Line.Target = 0.0);
			}
			// The action passed after AnimateRows snaps every row to its resting state and
			// repaints.
			this.motion.StartSpring(this, new Func<double, bool>(this.AnimateRows), delegate()
			{
				foreach (ChecklistRow other in this.rows)
				{
					other.Reset();
				}
				this.Invalidate();
			});
			this.Invalidate();
		}

		/// <summary>
		/// The visible text counts done rows, while the accessible description and tooltip count
		/// applied rows, for example done "4" of 6 against applied "3" of 6.
		/// </summary>
		internal void UpdateSummary()
		{
			string text = StringTable.ChecklistDonePrefix() + this.rows.Count((ChecklistRow d) => d.Done) + StringTable.CountSeparator() + this.rows.Length;
			if (this.summary.Text != text)
			{
				this.summary.Text = text;
			}
			string description = StringTable.ChecklistAppliedPrefix() + this.rows.Count((ChecklistRow d) => d.Applied) + StringTable.CountSeparator() + this.rows.Length;
			if (this.summary.AccessibleDescription != description)
			{
				this.summary.AccessibleDescription = description;
				this.statusHints.SetToolTip(this.summary, description);
			}
			if (!this.orderDirty)
			{
				return;
			}
			this.orderDirty = false;
			// OrderBy is stable and false sorts before true, so pending rows come first and each
			// group keeps its original order.
			this.displayRows = this.rows.OrderBy((ChecklistRow d) => d.Done).ToArray<ChecklistRow>();
			this.LayoutRows();
			this.Invalidate();
		}

		/// <summary>
		/// Advances every row's springs by elapsed seconds. A done row gets its tick target 0.08 s
		/// after the change and its underline target after 0.16 s.
		/// </summary>
		private bool AnimateRows(double elapsed)
		{
			bool running = false;
			foreach (ChecklistRow row in this.rows)
			{
				row.Elapsed += elapsed;
				if (row.Done)
				{
					if (row.Elapsed >= 0.08)
					{
						row.Check.Target = 1.0;
					}
					if (row.Elapsed >= 0.16)
					{
						row.Line.Target = 1.0;
					}
				}
				// The run keeps going while a done row is still under 0.16 s, because its
				// underline target is not set yet. It also keeps going while any spring's Step
				// returns true; the non-short-circuit | makes sure all four springs step every
				// frame.
				running |= (row.Done && row.Elapsed < 0.16);
				running |= (row.Fill.Step(elapsed, 0.006) | row.Pop.Step(elapsed, 0.006) | row.Check.Step(elapsed, 0.006) | row.Line.Step(elapsed, 0.006));
			}
			this.Invalidate();
			return running;
		}

		protected override void OnResize(EventArgs eventargs)
		{
			base.OnResize(eventargs);
			this.LayoutRows();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			this.LayoutRows();
		}

		protected override void OnDpiChangedAfterParent(EventArgs eventargs)
		{
			base.OnDpiChangedAfterParent(eventargs);
			this.LayoutRows();
		}

		protected override void OnBackColorChanged(EventArgs eventargs)
		{
			// These fields are still null if a BackColor change arrives before the constructor
			// body has assigned them.
			if (this.heading != null)
			{
				this.heading.BackColor = (this.summary.BackColor = this.BackColor);
			}
			if (this.rows != null)
			{
				foreach (ChecklistRow row in this.rows)
				{
					row.Heading.BackColor = (row.Detail.BackColor = this.BackColor);
				}
			}
			base.OnBackColorChanged(eventargs);
		}

		/// <summary>
		/// At 96 DPI the text column starts at x = 36. Row i starts at y = 25 + 39·i, with the
		/// heading 17 px high and the detail line directly below it. The summary takes the
		/// rightmost 124 px of the top line, and the heading gets the rest minus a 10 px gap.
		/// </summary>
		private void LayoutRows()
		{
			if (this.displayRows == null)
			{
				return;
			}
			float dpi = this.GetCurrentDpi();
			int left = DrawingHelpers.ScaleByDpi(dpi, TextInset);
			int width = Math.Max(1, this.Width - left);
			int lineHeight = DrawingHelpers.ScaleByDpi(dpi, 17);
			int summaryWidth = Math.Min(this.Width, DrawingHelpers.ScaleByDpi(dpi, 124));
			int summaryLeft = this.Width - summaryWidth;
			this.summary.SetBounds(summaryLeft, 0, summaryWidth, lineHeight);
			this.heading.SetBounds(0, 0, Math.Max(0, summaryLeft - DrawingHelpers.ScaleByDpi(dpi, 10)), lineHeight);
			for (int i = 0; i < this.displayRows.Length; i++)
			{
				ChecklistRow row = this.displayRows[i];
				int top = DrawingHelpers.ScaleByDpi(dpi, HeadingHeight + i * RowHeight);
				row.Heading.SetBounds(left, top, width, lineHeight);
				row.Detail.SetBounds(left, top + lineHeight, width, lineHeight);
				// Widths may have changed, so tooltips are rechecked for truncation.
				this.UpdateHint(row.Detail);
			}
		}

		private void UpdateHint(HintLabel label)
		{
			// The tooltip appears only when the text is cut off; null removes it.
			this.statusHints.SetToolTip(label, label.NeedsHint ? label.Text : null);
		}

		protected override void OnPaint(PaintEventArgs paintEventArgs)
		{
			base.OnPaint(paintEventArgs);
			Graphics graphics = paintEventArgs.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			float dpi = DrawingHelpers.GetDpi(this);
			float scale = dpi / 96f;
			using (SolidBrush lineBrush = new SolidBrush(ChecklistPanel.Success))
			{
				// Row slot i is drawn from displayRows, so marks line up with the labels placed by
				// LayoutRows. The clip keeps each mark inside its own row's gutter.
				for (int i = 0; i < this.rows.Length; i++)
				{
					ChecklistRow row = this.displayRows[i];
					int top = DrawingHelpers.ScaleByDpi(dpi, HeadingHeight + i * RowHeight);
					int bottom = DrawingHelpers.ScaleByDpi(dpi, HeadingHeight + (i + 1) * RowHeight);
					int markTop = top + DrawingHelpers.ScaleByDpi(dpi, 1);
					GraphicsState rowState = graphics.Save();
					graphics.SetClip(new Rectangle(0, top, DrawingHelpers.ScaleByDpi(dpi, TextInset), bottom - top), CombineMode.Intersect);
					GraphicsState markState = graphics.Save();
					// The origin moves to the mark's centre, (17, top + 1 + 11) in 96-DPI units,
					// and is then scaled by both DPI and Pop. That makes the pop grow and shrink
					// the box around its centre.
					graphics.TranslateTransform(17f * scale, markTop + 11f * scale);
					graphics.ScaleTransform(scale * (float)row.Pop.Position, scale * (float)row.Pop.Position);
					// The 22×22 box fades from dark grey to Success as Fill goes from 0 to 1.
					using (SolidBrush fillBrush = new SolidBrush(MotionController.Blend(Color.FromArgb(48, 48, 54), ChecklistPanel.Success, ChecklistPanel.Progress(row.Fill))))
					{
						using (GraphicsPath graphicsPath = SegmentButton.CreateRoundedRectangle(new Rectangle(-11, -11, 22, 22), 6))
						{
							graphics.FillPath(fillBrush, graphicsPath);
						}
					}
					using (Pen pen = new Pen(Color.FromArgb(18, 28, 22), 2f)
					{
						StartCap = LineCap.Round,
						EndCap = LineCap.Round
					})
					{
						// The first third of the tick's progress draws the short stroke from
						// (−5,0) to (−1,4). The rest draws the long stroke toward (6,−4). At check
						// = 0.5 the short stroke is complete and the long one ends at (0.75, 2).
						float check = ChecklistPanel.Progress(row.Check);
						if (check > 0f)
						{
							graphics.DrawLine(pen, -5f, 0f, -5f + 4f * Math.Min(1f, check * 3f), 4f * Math.Min(1f, check * 3f));
						}
						if (check > 0.33333334f)
						{
							graphics.DrawLine(pen, -1f, 4f, -1f + 7f * (check - 0.33333334f) * 1.5f, 4f - 8f * (check - 0.33333334f) * 1.5f);
						}
					}
					graphics.Restore(markState);
					// The underline sits 28 units below the mark's top. It grows to 20 units wide
					// with the Line spring and is at least 1 px thick.
					graphics.FillRectangle(lineBrush, 7f * scale, markTop + 28f * scale, 20f * scale * ChecklistPanel.Progress(row.Line), Math.Max(1f, scale));
					graphics.Restore(rowState);
				}
			}
		}

		/// <summary>
		/// Before the handle exists the control's own DPI may not be known yet, so the parent
		/// form's is used when there is one.
		/// </summary>
		private float GetCurrentDpi()
		{
			Control control;
			if (!base.IsHandleCreated)
			{
				control = this.FindForm();
				if (control == null)
				{
					control = this;
				}
			}
			else
			{
				control = this;
			}
			return DrawingHelpers.GetDpi(control);
		}

		private static float Progress(Spring spring)
		{
			// Springs can overshoot, so positions are clamped to 0..1 before they are used as
			// blend factors or lengths.
			return (float)Math.Max(0.0, Math.Min(1.0, spring.Position));
		}

		private const int HeadingHeight = 25;

		private const int RowHeight = 39;

		private const int TextInset = 36;

		internal const int ListHeight = 263;

		private static readonly Color Success = Color.FromArgb(119, 217, 159);

		private readonly MotionController motion;

		private readonly ChecklistRow[] rows;

		private readonly ToolTip statusHints;

		private readonly HintLabel heading;

		private readonly HintLabel summary;

		/// <summary>
		/// The order in which rows are laid out and painted; rows keeps the fixed SetRow order.
		/// </summary>
		private ChecklistRow[] displayRows;

		/// <summary>
		/// Set when a row's Done flag changes, and cleared when UpdateSummary re-sorts.
		/// </summary>
		private bool orderDirty;

		/// <summary>
		/// A single-line label that paints itself with ellipsis. NeedsHint measures with the same
		/// flags as painting, so the tooltip appears exactly when text is truncated.
		/// </summary>
		private sealed class HintLabel : Label
		{
			internal HintLabel()
			{
				this.SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			}

			internal bool NeedsHint
			{
				get
				{
					return TextRenderer.MeasureText(this.Text, this.Font, System.Drawing.Size.Empty, Format).Width > this.ClientSize.Width;
				}
			}

			protected override void OnPaint(PaintEventArgs paintEventArgs)
			{
				paintEventArgs.Graphics.Clear(this.BackColor);
				// Only MiddleRight is honoured as right alignment; every other alignment draws
				// left-aligned and vertically centred.
				TextFormatFlags textFormatFlags = (this.TextAlign == ContentAlignment.MiddleRight) ? TextFormatFlags.Right : TextFormatFlags.Default;
				TextRenderer.DrawText(paintEventArgs.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, Format | textFormatFlags | TextFormatFlags.PreserveGraphicsClipping);
			}

			private const TextFormatFlags Format = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
		}

		private sealed class ChecklistRow
		{
			internal ChecklistRow(string text)
			{
				this.Heading = new HintLabel
				{
					Text = text,
					ForeColor = Color.WhiteSmoke
				};
				this.Detail = new HintLabel
				{
					ForeColor = DrawingHelpers.Muted
				};
			}

			/// <summary>
			/// Jumps every spring to its end value for the current Done state. Elapsed = 1.0 is
			/// already past both stagger thresholds, so AnimateRows treats the row as finished.
			/// </summary>
			internal void Reset()
			{
				this.Fill.Reset(this.Done ? 1 : 0);
				this.Pop.Reset(1.0);
				this.Check.Reset(this.Done ? 1 : 0);
				this.Line.Reset(this.Done ? 1 : 0);
				this.Elapsed = 1.0;
			}

			internal readonly HintLabel Heading;

			internal readonly HintLabel Detail;

			internal readonly Spring Fill = new Spring(0.0, 300.0, 24.0);

			internal readonly Spring Pop = new Spring(1.0, 520.0, 13.0);

			internal readonly Spring Check = new Spring(0.0, 160.0, 20.0);

			internal readonly Spring Line = new Spring(0.0, 140.0, 22.0);

			internal bool Done;

			internal bool Applied;

			/// <summary>
			/// Seconds since the row's last done or undone change; it drives the tick and underline
			/// stagger.
			/// </summary>
			internal double Elapsed;
		}
	}
}
