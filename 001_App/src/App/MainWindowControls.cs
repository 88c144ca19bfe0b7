/*
 * Provides two animated WinForms controls and the Spring type that moves them. Each Spring pulls a
 * Position toward a Target with damping. PillStrip is a wrapping row of SegmentButtons with one
 * selection highlight, and two springs slide its left and right edges between buttons. Slider2 is
 * an integer slider whose thumb, trailing value bubble, bubble lift and thumb size are each driven
 * by a spring. Both controls hand a per-frame step callback and a snap callback to
 * MotionController.StartSpring; each step returns true while any spring is still moving.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Text;

namespace App
{
	internal sealed class Spring
	{
		public double Position;
		public double Target;
		public double Velocity;
		public double Stiffness;
		public double Damping;

		public Spring(double position, double stiffness, double damping)
		{
			Reset(position);
			SetSpring(stiffness, damping);
		}

		public void Reset(double position)
		{
			Position = Target = position;
			Velocity = 0;
		}

		public void SetSpring(double stiffness, double damping)
		{
			Stiffness = stiffness;
			Damping = damping;
		}

		/// <summary>
		/// Splits delta into four semi-implicit Euler substeps, updating velocity first and then
		/// position with the new velocity, which keeps stiff springs such as 900 stable at
		/// frame-sized deltas. Settling needs the distance to be within epsilon and the speed
		/// within 8×epsilon. With epsilon .2 that means distance ≤ .2 and |velocity| ≤ 1.6; the
		/// spring then lands exactly on Target with zero velocity and returns false.
		/// </summary>
		public bool Step(double delta, double epsilon)
		{
			double h = delta / 4;
			for (int i = 0; i < 4; i++)
			{
				Velocity += (-Stiffness * (Position - Target) - Damping * Velocity) * h;
				Position += Velocity * h;
			}
			if (Math.Abs(Position - Target) > epsilon || Math.Abs(Velocity) > epsilon * 8)
			{
				return true;
			}
			Reset(Target);
			return false;
		}
	}

	internal sealed class PillStrip : FlowLayoutPanel
	{
		private readonly MotionController motion;
		private SegmentButton selection;
		/// <summary>
		/// The leading spring is the indicator's left edge and trailing is its right edge;
		/// SetSelection swaps their stiffness depending on the direction of travel.
		/// </summary>
		private readonly Spring leading = new Spring(0, 620, 40);
		private readonly Spring trailing = new Spring(0, 170, 19);
		private readonly bool fit;
		/// <summary>
		/// The indicator's top and height are copied from the selected button only when it snaps,
		/// so only horizontal movement is ever animated.
		/// </summary>
		private int row;
		private int height;

		public event EventHandler SelectedIndexChanged;
		/// <summary>
		/// This is the child index among all Controls, including hidden or disabled buttons.
		/// </summary>
		public int SelectedIndex => selection == null ? -1 : Controls.GetChildIndex(selection);
		public string SelectedText => selection == null ? string.Empty : selection.Text;

		public PillStrip(MotionController Motion, bool FitToAvailableWidth = false) : base()
		{
			motion = Motion;
			fit = FitToAvailableWidth;
			AccessibleRole = AccessibleRole.PageTabList;
			FlowDirection = FlowDirection.LeftToRight;
			WrapContents = true;
			Margin = Padding.Empty;
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		public SegmentButton AddPill(string text, int width, int height)
		{
			var button = new SegmentButton
			{
				Text = text,
				Size = new Size(width, height),
				Motion = motion,
				PillStrip = this,
				AccessibleRole = AccessibleRole.PageTab,
				SolidKeyboardFocus = true,
				Margin = new Padding(0, 0, 8, 6)
			};
			// Clicks pass user=true, so disabled buttons are refused and SelectedIndexChanged is
			// raised.
			button.Click += delegate { SetSelection(button, true); };
			Controls.Add(button);
			return button;
		}

		public void SelectByCaption(string caption)
		{
			// If no caption matches, existing is null and the selection is cleared; no event fires
			// because this path is programmatic.
			SegmentButton existing = Controls.OfType<SegmentButton>().FirstOrDefault(item => item.Text == caption);
			SetSelection(existing, false);
		}

		private void SetSelection(SegmentButton requested, bool user)
		{
			// Reselecting the current button does nothing.
			if (selection == requested || (user && requested != null && !requested.Enabled))
			{
				return;
			}
			SegmentButton outgoing = selection;
			selection = requested;
			if (outgoing != null)
			{
				outgoing.Selected = false;
			}
			if (requested != null)
			{
				requested.Selected = true;
			}
			if (requested == null)
			{
				// GetIndicatorBounds is already empty once selection is null, so SnapIndicator
				// cannot repaint the old highlight; the outgoing button's area is invalidated here
				// instead.
				if (outgoing != null)
				{
					Invalidate(Rectangle.Inflate(GetButtonBounds(outgoing), 3, 3), true);
				}
				SnapIndicator();
			}
			else if (outgoing == null || row != GetButtonBounds(requested).Top)
			{
				// The first selection, or a jump to another wrapped row, snaps directly because
				// the row cannot be animated.
				SnapIndicator();
			}
			else
			{
				Rectangle target = GetButtonBounds(requested);
				// Direction is measured against the previous destination rather than the current
				// position, so rapid clicks follow where the indicator is heading.
				bool forward = target.Left > leading.Target;
				// Moving right, the right edge gets the stiff 620/40 spring and the left edge the
				// soft 170/19 one, so the front edge leads and the back edge trails, stretching
				// the pill; moving left mirrors this.
				leading.SetSpring(forward ? 170 : 620, forward ? 19 : 40);
				trailing.SetSpring(forward ? 620 : 170, forward ? 40 : 19);
				leading.Target = target.Left;
				trailing.Target = target.Right;
				motion.StartSpring(this, StepIndicator, SnapIndicator);
			}
			if (user && SelectedIndexChanged != null)
			{
				SelectedIndexChanged(this, EventArgs.Empty);
			}
		}

		public void MoveSelection(SegmentButton selected, int Direction)
		{
			var items = Controls.OfType<SegmentButton>().Where(IsSelectable).ToArray();
			int index = Array.IndexOf(items, selected);
			if (index < 0 || items.Length < 2)
			{
				return;
			}
			// Wraps around among visible, enabled buttons. With 3 items, index 0 and Direction -1:
			// (0 - 1 + 3) % 3 = 2, the last button.
			var target = items[(index + Direction + items.Length) % items.Length];
			target.Focus();
			target.ShowKeyboardFocus();
			SetSelection(target, true);
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			// Layout can move buttons, so the indicator is re-placed at once and any glide in
			// progress ends at the new location.
			SnapIndicator();
		}

		private static Rectangle GetButtonBounds(SegmentButton button)
		{
			// Inner bounds are in button coordinates; offsetting by Location converts them to
			// strip coordinates.
			Rectangle result = DrawingHelpers.GetInnerBounds(button);
			result.Offset(button.Location);
			return result;
		}

		private Rectangle GetIndicatorBounds()
		{
			if (selection == null)
			{
				return Rectangle.Empty;
			}
			int left = (int)Math.Round(leading.Position);
			// The width is forced to at least 2 px so the rectangle never inverts when the
			// trailing spring overshoots past the leading one.
			return Rectangle.FromLTRB(left, row, Math.Max(left + 2, (int)Math.Round(trailing.Position)), row + height);
		}

		private void SnapIndicator()
		{
			// The old bounds are read before the springs are reset so both the old and the new
			// area get repainted.
			Rectangle old = GetIndicatorBounds();
			if (selection != null)
			{
				Rectangle target = GetButtonBounds(selection);
				row = target.Top;
				height = target.Height;
				leading.Reset(target.Left);
				trailing.Reset(target.Right);
			}
			InvalidateIndicator(old);
		}

		private bool StepIndicator(double delta)
		{
			Rectangle old = GetIndicatorBounds();
			const double epsilon = .2;
			// Both springs are stepped every frame; the result is true while either one still
			// moves.
			bool left = leading.Step(delta, epsilon);
			bool right = trailing.Step(delta, epsilon);
			InvalidateIndicator(old);
			return left || right;
		}

		private void InvalidateIndicator(Rectangle previous)
		{
			Rectangle dirty = GetIndicatorBounds();
			// The old and new areas are unioned and grown by 2 px to cover antialiased edges. The
			// selected button is also repainted because it draws the inverted label that depends
			// on the indicator's position.
			Rectangle changed = previous.IsEmpty ? dirty : dirty.IsEmpty ? previous
				: Rectangle.Union(previous, dirty);
			if (!changed.IsEmpty)
			{
				Invalidate(Rectangle.Inflate(changed, 2, 2), true);
			}
			if (selection != null)
			{
				selection.Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			PaintIndicator(e.Graphics, Point.Empty);
		}

		internal void PaintIndicator(Graphics graphics, Point parentOrigin)
		{
			Rectangle bounds = GetIndicatorBounds();
			if (bounds.IsEmpty || bounds.Width < 2 || bounds.Height < 2)
			{
				return;
			}
			// parentOrigin moves the strip-space indicator into the caller's coordinates; OnPaint
			// passes Point.Empty.
			bounds.Offset(-parentOrigin.X, -parentOrigin.Y);
			using (GraphicsPath path = DrawingHelpers.CreateRoundedPath(bounds, DrawingHelpers.GetDpi(this), 10))
			using (var brush = new SolidBrush(DrawingHelpers.Active))
			{
				graphics.FillPath(brush, path);
			}
		}

		/// <summary>
		/// Draws the label twice: first in the given color, then clipped to the indicator's rounded
		/// shape in a dark color. The text therefore changes color exactly where the sliding pill
		/// covers it, even mid-animation. The indicator is moved into the child's coordinates, and
		/// Save/Restore removes the clip afterwards.
		/// </summary>
		internal void PaintLabel(Graphics graphics, SegmentButton child, Rectangle textBounds, Color color)
		{
			TextRenderer.DrawText(graphics, child.Text, child.Font, textBounds, color,
				TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
				TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
				TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

			Rectangle leadingBounds = GetIndicatorBounds();
			if (leadingBounds.IsEmpty || leadingBounds.Width < 2 || leadingBounds.Height < 2)
			{
				return;
			}
			leadingBounds.Offset(-child.Left, -child.Top);
			if (!leadingBounds.IntersectsWith(textBounds))
			{
				return;
			}
			GraphicsState previous = graphics.Save();
			using (GraphicsPath overlay = DrawingHelpers.CreateRoundedPath(leadingBounds, DrawingHelpers.GetDpi(child), 10))
			{
				graphics.SetClip(overlay, CombineMode.Intersect);
				Color selectedText = child.Enabled ? Color.FromArgb(16, 14, 20)
					: Color.FromArgb(93, 87, 103);
				TextRenderer.DrawText(graphics, child.Text, child.Font, textBounds, selectedText,
					TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
					TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
					TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
			}
			graphics.Restore(previous);
		}

		/// <summary>
		/// Only acts when the strip was built with FitToAvailableWidth. It sizes each button to its
		/// text plus 22 scaled px, with a minimum of 72 scaled px and a cap of the available width
		/// minus margins. It then replays the wrapping to count rows. Example: width 300 and totals
		/// of 108 each gives 216 on the first row; adding 108 makes 324 &gt; 300, so rows is 2.
		/// </summary>
		public void FitToWidth(int availableWidth, int buttonHeight)
		{
			if (!fit)
			{
				return;
			}
			int rowWidth = 0;
			int rows = 1;
			int margin = 0;
			float dpiScale = DrawingHelpers.GetDpi(this);
			SuspendLayout();
			// With a handle, text is measured on the control's Graphics with NoPadding; without
			// one, the overload that needs no Graphics is used.
			using (Graphics measurementGraphics = IsHandleCreated ? CreateGraphics() : null)
			{
				// The foreach casts every child to SegmentButton, so all children must be
				// SegmentButtons.
				foreach (SegmentButton button in Controls)
				{
					// A hidden strip reports every child as not Visible, so hidden buttons are
					// skipped only while the strip itself is shown.
					if (!button.Visible && Visible) continue;
					int measuredWidth;
					if (measurementGraphics != null)
					{
						Size textMetrics = TextRenderer.MeasureText(measurementGraphics,
							button.Text, button.Font, Size.Empty,
							(TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding));
						measuredWidth = textMetrics.Width;
					}
					else
					{
						measuredWidth = TextRenderer.MeasureText(button.Text, button.Font).Width;
					}
					int textWidth = measuredWidth;
					int preferredWidth = Math.Max(DrawingHelpers.ScaleByDpi(dpiScale, 72), textWidth + DrawingHelpers.ScaleByDpi(dpiScale, 22));
					// Math.Max(1, …) keeps the width positive when the available width is smaller
					// than the margins.
					int width = Math.Max(1, Math.Min(availableWidth - button.Margin.Horizontal, preferredWidth));
					button.Size = new Size(width, buttonHeight);
					int total = width + button.Margin.Horizontal;
					margin = Math.Max(margin, button.Margin.Vertical);
					// The rowWidth > 0 test means the first button on a row never wraps, even if
					// it is too wide.
					if (rowWidth > 0 && rowWidth + total > availableWidth)
					{
						rows++;
						rowWidth = 0;
					}
					rowWidth += total;
				}
			}
			// The height uses the largest vertical margin seen for every row.
			Size = new Size(availableWidth, rows * (buttonHeight + margin));
			ResumeLayout(true);
		}

		private static bool IsSelectable(SegmentButton button) => button.Visible && button.Enabled;
	}

	/// <summary>
	/// Integer slider with a clamped Value. ValueChanged fires on each change, while ValueCommitted
	/// fires once per user interaction: drag end, focus loss, disabling, hiding, or 175 ms after
	/// the last key.
	/// </summary>
	internal sealed class Slider2 : Control
	{
		private readonly MotionController motion;
		/// <summary>
		/// thumb is the drawn x position, dropX is the bubble's x position as it chases the thumb,
		/// drop is the 0–1 lift progress of the bubble, and scale is the thumb size factor.
		/// </summary>
		private readonly Spring thumb = new Spring(0, 900, 50);
		private readonly Spring dropX = new Spring(0, 260, 18);
		private readonly Spring drop = new Spring(0, 420, 22);
		private readonly Spring scale = new Spring(1, 520, 16);
		private readonly Timer commitTimer = new Timer { Interval = 175 };
		private int minimum;
		private int maximum = 100;
		private int value;
		private bool dragging;
		private bool lifted;
		private bool hover;
		/// <summary>
		/// pending is set when user input changes the value and cleared once ValueCommitted has
		/// reported it.
		/// </summary>
		private bool pending;

		public event EventHandler ValueChanged;
		public event EventHandler ValueCommitted;

		/// <summary>
		/// The setters keep minimum ≤ maximum, raising Maximum if needed, and re-clamp the current
		/// value.
		/// </summary>
		public int Minimum { get => minimum; set { minimum = value; maximum = Math.Max(maximum, minimum); SetValueCore(this.value, false); } }
		public int Maximum { get => maximum; set { maximum = Math.Max(minimum, value); SetValueCore(this.value, false); } }
		public int Value { get => value; set => SetValueCore(value, false); }
		private float Unit => (float)DrawingHelpers.GetDpi(this) / 96f;
		private float Edge => Math.Min(Width / 3f, 11 * Unit);
		private float Span => Math.Max(1, Width - 2 * Edge);
		private float TrackY => Height - Math.Min(12 * Unit, Height / 3f);
		/// <summary>
		/// Maps the value linearly onto the track. With Width 200 and Unit 1: Edge = 11 and Span =
		/// 178, so value 25 of 0–100 gives 11 + 44.5 = 55.5. Equal bounds give Edge.
		/// </summary>
		private double Position => Edge + (maximum == minimum ? 0 : Span * (double)(value - minimum) / (maximum - minimum));

		public Slider2(MotionController Motion)
		{
			motion = Motion;
			AccessibleRole = AccessibleRole.Slider;
			TabStop = true;
			Cursor = Cursors.Hand;
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Font = FontLoader.GetFontByName(8, StringTable.LoadText456());
			commitTimer.Tick += OnCommitTimerTick;
		}

		/// <summary>
		/// Clamps the value first. Programmatic calls (immediate=false) snap the thumb and bubble
		/// into place and never set pending. User calls leave the springs for the caller to animate
		/// and mark pending. Events fire only when the value actually differs.
		/// </summary>
		private void SetValueCore(int requested, bool immediate)
		{
			requested = Math.Max(minimum, Math.Min(maximum, requested));
			bool changed = value != requested;
			value = requested;
			if (!immediate)
			{
				thumb.Reset(Position);
				dropX.Reset(Position);
				Invalidate();
			}
			if (!changed)
			{
				return;
			}
			if (immediate)
			{
				pending = true;
			}
			EventHandler handler;
			if ((handler = ValueChanged) != null)
			{
				handler(this, EventArgs.Empty);
			}
			if (IsHandleCreated)
			{
				AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
			}
		}

		public void CommitValue()
		{
			// Stops the debounce timer and raises ValueCommitted only if a user change is
			// outstanding.
			commitTimer.Stop();
			if (!pending)
			{
				return;
			}
			pending = false;
			EventHandler committed;
			if ((committed = ValueCommitted) != null)
			{
				committed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Ends a drag (committing it) and snaps the springs, so no animation runs on a slider
		/// that is leaving the screen.
		/// </summary>
		public void SuspendTransition()
		{
			EndDrag();
			SnapAnimation();
		}

		protected override AccessibleObject CreateAccessibilityInstance() => new SliderAccessibleObject(this);

		protected override bool IsInputKey(Keys keyData)
		{
			// Claiming these keys makes them reach OnKeyDown instead of moving focus.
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
					return true;
				default:
					return base.IsInputKey(keyData);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// The page step is a tenth of the range, at least 1: 0–100 gives 10, and 0–5 gives 1.
			int step = Math.Max(1, (maximum - minimum) / 10);
			int requested = value;
			switch (e.KeyCode)
			{
				case Keys.Left:
				case Keys.Down: requested--; break;
				case Keys.Right:
				case Keys.Up: requested++; break;
				case Keys.PageUp: requested += step; break;
				case Keys.PageDown: requested -= step; break;
				case Keys.Home: requested = minimum; break;
				case Keys.End: requested = maximum; break;
				default: return;
			}
			e.Handled = e.SuppressKeyPress = true;
			// Out-of-range requests such as End+1 are clamped by SetValueCore.
			SetValueFromKeyboard(requested);
		}

		/// <summary>
		/// Also used by the accessibility setter. Lifts the bubble, glides the thumb on a softer
		/// spring, and restarts the timer so the commit fires 175 ms after the last key. The timer
		/// stays stopped when nothing is pending.
		/// </summary>
		private void SetValueFromKeyboard(int requested)
		{
			lifted = true;
			SetValueCore(requested, true);
			thumb.SetSpring(420, 34);
			thumb.Target = Position;
			Animate();
			commitTimer.Stop();
			if (pending)
			{
				commitTimer.Start();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || !Enabled)
			{
				return;
			}
			dragging = true;
			commitTimer.Stop();
			Focus();
			// Capture keeps move and up events coming after the pointer leaves the control.
			Capture = true;
			thumb.SetSpring(900, 50);
			DragTo(e.X);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (dragging)
			{
				DragTo(e.X);
			}
		}

		/// <summary>
		/// The value follows the pointer, clamped to the track. Past either end the thumb target
		/// stretches elastically toward at most 8 units. Example with Unit 1, 20 px past the end:
		/// 20 × .55 / 8 = 1.375, and 8 × (1 − 1/2.375) ≈ 4.6 px.
		/// </summary>
		private void DragTo(int pointerX)
		{
			double beyond = pointerX - Edge;
			double free = beyond < 0 ? beyond : Math.Max(0, beyond - Span);
			double resistance = 8 * Unit;
			double drag = Math.Sign(free) * resistance * (1 - 1 / (Math.Abs(free) * .55 / resistance + 1));
			SetValueCore(minimum + (int)Math.Round(Math.Max(0, Math.Min(1, beyond / Span)) * (maximum - minimum)), true);
			thumb.Target = Position + drag;
			Animate();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Left)
			{
				EndDrag();
			}
		}
		protected override void OnMouseCaptureChanged(EventArgs e)
		{
			base.OnMouseCaptureChanged(e);
			// Losing capture to another window ends the drag just like a button release does.
			if (!Capture)
			{
				EndDrag();
			}
		}

		private void EndDrag()
		{
			if (!dragging)
			{
				return;
			}
			// dragging is cleared before Capture is released, so the capture-changed callback this
			// triggers returns early in EndDrag.
			dragging = false;
			Capture = false;
			// A soft spring lets the thumb settle back from any elastic overshoot.
			thumb.SetSpring(300, 14);
			thumb.Target = Position;
			Animate();
			CommitValue();
		}

		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Animate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Animate(); }
		/// <summary>
		/// OnMouseDown sets dragging before calling Focus, so focus gained by a click does not lift
		/// the bubble, while keyboard focus does.
		/// </summary>
		protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); lifted = !dragging; Animate(); }
		protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); lifted = false; Animate(); CommitValue(); }
		/// <summary>
		/// Position depends on Width, so a resize re-places the thumb and bubble without animating.
		/// </summary>
		protected override void OnResize(EventArgs e) { base.OnResize(e); if (thumb != null) { thumb.Reset(Position); dropX.Reset(Position); } }
		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			if (!Enabled)
			{
				EndDrag();
				CommitValue();
			}
			Invalidate();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			if (!Visible && commitTimer != null && !IsDisposed && !Disposing)
			{
				EndDrag();
				CommitValue();
			}
		}

		private void Animate()
		{
			// The bubble rises while dragging or lifted, and the thumb grows to 1.16 while
			// dragging or 1.08 on hover.
			drop.Target = dragging || lifted ? 1 : 0;
			scale.Target = dragging ? 1.16 : hover ? 1.08 : 1;
			motion.StartSpring(this, StepAnimation, SnapAnimation);
		}

		private void SnapAnimation()
		{
			thumb.Reset(thumb.Target);
			dropX.Reset(thumb.Target);
			drop.Reset(drop.Target);
			scale.Reset(scale.Target);
			Invalidate();
		}

		private bool StepAnimation(double delta)
		{
			// The bubble chases the thumb's current position each frame, so it trails behind it.
			dropX.Target = thumb.Position;
			// The non-short-circuit | makes all four springs step every frame.
			bool active = thumb.Step(delta, .1) | dropX.Step(delta, .1)
				| drop.Step(delta, .008) | scale.Step(delta, .008);
			Invalidate();
			return active;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.Clear(BackColor);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			float unit = Unit;
			float y = TrackY;
			float x = (float)thumb.Position;
			// The full track is drawn first, then the filled part up to the thumb, capped at the
			// track end because the thumb can overshoot.
			using (var track = new Pen(Color.FromArgb(109, 104, 119), Math.Max(2, 3 * unit)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
			{
				graphics.DrawLine(track, Edge, y, Edge + Span, y);
				if (x > Edge)
				{
					track.Color = Enabled ? DrawingHelpers.Active : Color.Gray;
					graphics.DrawLine(track, Edge, y, Math.Min(x, Edge + Span), y);
				}
			}
			// Motion stretches the thumb horizontally and squashes it vertically, by up to 40%; a
			// velocity of 480 gives 1.2.
			float speed = 1 + (float)Math.Min(.40, Math.Abs(thumb.Velocity) / 2400);
			float radius = (float)scale.Position * 6 * unit;
			if (Focused && Enabled)
			{
				float halo = radius + 3 * unit;
				using (var pen = new Pen(DrawingHelpers.Focus, Math.Max(1, 1.25f * unit)))
				{
					graphics.DrawEllipse(pen, x - halo, y - halo, 2 * halo, 2 * halo);
				}
			}
			using (var brush = new SolidBrush(Enabled ? DrawingHelpers.Active : Color.FromArgb(150, 145, 160)))
			{
				graphics.FillEllipse(brush, x - radius * speed, y - radius / speed, 2 * radius * speed, 2 * radius / speed);
				if (Enabled)
				{
					DrawValueBubble(graphics, brush, x, y, unit);
				}
			}
		}

		/// <summary>
		/// Grows the bubble with lift progress, clamps its center inside the control, and raises it
		/// above the thumb. It draws a neck joining bubble and thumb below .91 progress, and shows
		/// the text only past .52.
		/// </summary>
		private void DrawValueBubble(Graphics graphics, Brush brush, float x, float y, float unit)
		{
			float progress = (float)Math.Max(0, Math.Min(1, drop.Position));
			if (progress < .025f)
			{
				return;
			}
			string text = Value.ToString(CultureInfo.CurrentCulture);
			int measuredWidth = TextRenderer.MeasureText(graphics, text, Font, Size.Empty,
				TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
			float labelWidth = Math.Max(27 * unit, measuredWidth + 9 * unit) * (.5f + .5f * progress);
			int labelHeight = Math.Max(8, (int)(17 * unit * (.55f + .45f * progress)));
			float center = Math.Max(labelWidth / 2 + 1, Math.Min(Width - labelWidth / 2 - 1, (float)dropX.Position));
			float top = Math.Max(1, y - labelHeight * .5f - (labelHeight * .64f + 7 * unit) * progress);
			var pill = new Rectangle((int)(center - labelWidth / 2), (int)top, Math.Max(4, (int)labelWidth), labelHeight);

			if (progress < .91f)
			{
				float neck = Math.Max(1, 4 * unit * (1 - progress));
				graphics.FillPolygon(brush, new[]
				{
					new PointF(center - neck, pill.Bottom - 2),
					new PointF(center + neck, pill.Bottom - 2), new PointF(x + neck, y),
					new PointF(x - neck, y),
				});
			}
			using (GraphicsPath path = SegmentButton.CreateRoundedRectangle(pill, labelHeight / 2))
			{
				graphics.FillPath(brush, path);
			}
			if (progress > .52f)
			{
				TextRenderer.DrawText(graphics, text, Font, pill, Color.FromArgb(16, 14, 20),
					TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
					TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
					TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
			}
		}

		/// <summary>
		/// The slider owns both its commit timer and the font it loaded in the constructor.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				commitTimer.Dispose();
				Font.Dispose();
			}
		}

		private void OnCommitTimerTick(object sender, EventArgs e) => CommitValue();

		private sealed class SliderAccessibleObject : ControlAccessibleObject
		{
			private readonly Slider2 slider;
			public SliderAccessibleObject(Slider2 owner) : base(owner) { slider = owner; }
			public override string Value
			{
				get => slider.Value.ToString(CultureInfo.CurrentCulture);
				// The value only changes when the slider is enabled and the text parses as an
				// integer. It goes through the keyboard path, so it animates and is committed
				// through the timer.
				set { int parsed; if (slider.Enabled && int.TryParse(value, out parsed)) { slider.SetValueFromKeyboard(parsed); } }
			}
		}
	}
}
