/*
 * Records freehand strokes on a 256×256 canvas shown as a centred square. Pointer positions are
 * mapped into canvas units. With animations on, two springs chase the pointer, and Animate samples
 * the pen at about 60 steps per second, thinning the line as it speeds up; otherwise each move
 * adds a point directly. A finished stroke is committed: it is added to the list and drawn once
 * onto a bitmap. The stroke in progress is drawn over that bitmap on each paint. Snapshot,
 * UndoStroke and ClearWithFade each commit first, so they always see a complete stroke list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using App.Text;

namespace App
{
	internal sealed class InkPad : Control
	{
		/// <summary>
		/// True while a stroke is in progress or any committed stroke remains.
		/// </summary>
		internal bool HasInk
		{
			get
			{
				return this.active != null || this.strokes.Count > 0;
			}
		}

		internal event Action Changed;

		internal InkPad(MotionController motion)
		{
			this.motion = motion;
			this.BackColor = Color.FromArgb(22, 22, 24);
			this.Cursor = Cursors.Cross;
			this.AccessibleRole = AccessibleRole.Graphic;
			base.AccessibleName = StringTable.InkPadName();
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
		}

		/// <summary>
		/// The largest square that fits with 5 px spare on each side, centred. For a 300×200
		/// control, side = 190 at (55, 5).
		/// </summary>
		private System.Drawing.Rectangle Square
		{
			get
			{
				int side = Math.Max(1, Math.Min(this.Width, this.Height) - 10);
				return new System.Drawing.Rectangle((this.Width - side) / 2, (this.Height - side) / 2, side, side);
			}
		}

		/// <summary>
		/// Scales by 256 / side and clamps to 0..255. With side 190, a pointer 95 px into the
		/// square maps to about 128.
		/// </summary>
		private PointF ToCanvas(System.Drawing.Point point)
		{
			System.Drawing.Rectangle square = this.Square;
			float scale = Resolution / (float)square.Width;
			return new PointF(Math.Max(0f, Math.Min(255f, (point.X - square.Left) * scale)), Math.Max(0f, Math.Min(255f, (point.Y - square.Top) * scale)));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || !this.Square.Contains(e.Location))
			{
				return;
			}
			// Any running fade is finished, and a stroke still settling from the previous release
			// is committed, before the new stroke starts.
			this.motion.FinishTween(this);
			this.CommitStroke();
			PointF pointF = this.ToCanvas(e.Location);
			// Resetting the springs to the press point means the pen starts there instead of
			// travelling from the last stroke's end.
			this.penX.Reset((double)pointF.X);
			this.penY.Reset((double)pointF.Y);
			this.active = new Stroke
			{
				Color = this.Ink,
				Weight = this.Weight
			};
			this.penWidth = this.Weight;
			this.AddPoint();
			this.held = true;
			// Captured once per stroke, so changing the animation setting mid-stroke does not
			// switch paths.
			this.animateStroke = MotionController.AnimationsEnabled;
			this.Capture = true;
			this.RaiseChanged();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (this.held)
			{
				this.TrackPointer(e.Location);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button != MouseButtons.Left || !this.held)
			{
				return;
			}
			// The final position is tracked first. Animated strokes are then left to commit when
			// the pen settles in Animate.
			this.TrackPointer(e.Location);
			this.held = false;
			this.Capture = false;
			if (!this.animateStroke)
			{
				this.CommitStroke();
			}
		}

		protected override void OnMouseCaptureChanged(EventArgs e)
		{
			base.OnMouseCaptureChanged(e);
			// If capture is lost while the button is still down, for example to another window,
			// the stroke is committed right away. A normal release clears held before releasing
			// capture, so it does not reach this path.
			if (this.held && !this.Capture)
			{
				this.CommitStroke();
			}
		}

		private void TrackPointer(System.Drawing.Point point)
		{
			PointF pointF = this.ToCanvas(point);
			if (this.animateStroke)
			{
				this.penX.Target = pointF.X;
				this.penY.Target = pointF.Y;
				// The pen follows the pointer through springs; Animate commits the stroke once the
				// pen settles after release, and a run cut short commits it through the completion
				// action.
				this.motion.StartSpring(this, new Func<double, bool>(this.Animate), new Action(this.CommitStroke));
				return;
			}
			// Without animation the pen jumps straight to the pointer, and each move adds one
			// point.
			this.penX.Reset((double)pointF.X);
			this.penY.Reset((double)pointF.Y);
			this.AddPoint();
			this.Invalidate();
		}

		private bool Animate(double elapsed)
		{
			if (this.active == null)
			{
				return false;
			}
			// Splits the frame into ceil(elapsed·60) substeps, so 0.05 s gives 3 steps. Each step
			// adds a point, which keeps fast curves smooth.
			int steps = Math.Max(1, (int)Math.Ceiling(elapsed * 60.0));
			bool moving = false;
			for (int i = 0; i < steps; i++)
			{
				moving = (this.penX.Step(elapsed / steps, 0.12) | this.penY.Step(elapsed / steps, 0.12));
				double speed = Math.Sqrt(this.penX.Velocity * this.penX.Velocity + this.penY.Velocity * this.penY.Velocity);
				// Width eases 28% per substep toward Weight·(1 − 0.69·speedFactor). At 1800
				// units/s or faster the target is 31% of the weight, so a weight of 12 narrows to
				// about 3.7.
				float speedFactor = (float)Math.Min(1.0, speed / 1800.0);
				this.penWidth += (this.active.Weight * (1f - 0.69f * speedFactor) - this.penWidth) * 0.28f;
				this.AddPoint();
			}
			// Only after release and once the pen has stopped does the stroke commit; moving
			// reflects the last substep.
			if (!this.held && !moving)
			{
				this.CommitStroke();
			}
			this.Invalidate();
			return moving;
		}

		private void AddPoint()
		{
			if (this.active == null)
			{
				return;
			}
			PointF location = new PointF((float)this.penX.Position, (float)this.penY.Position);
			List<StrokePoint> points = this.active.Points;
			if (points.Count > 0)
			{
				PointF last = points[points.Count - 1].Location;
				// Points closer than 0.6 canvas units (summed x and y distance) to the last one
				// are dropped.
				if (Math.Abs(last.X - location.X) + Math.Abs(last.Y - location.Y) < 0.6)
				{
					return;
				}
			}
			points.Add(new StrokePoint
			{
				Location = location,
				Width = this.penWidth
			});
		}

		private void CommitStroke()
		{
			if (this.active == null)
			{
				return;
			}
			// Snapping the springs to their targets makes the stroke's last point land exactly
			// where the pointer was released.
			this.penX.Reset(this.penX.Target);
			this.penY.Reset(this.penY.Target);
			this.AddPoint();
			this.strokes.Add(this.active);
			// Each committed stroke is drawn onto the bitmap once, so painting does not redraw the
			// whole list.
			using (Graphics graphics = Graphics.FromImage(this.committed))
			{
				InkPad.DrawStroke(graphics, this.active);
			}
			this.active = null;
			this.held = false;
			this.Capture = false;
			this.Invalidate();
		}

		internal Bitmap Snapshot()
		{
			this.CommitStroke();
			if (!this.HasInk)
			{
				return null;
			}
			// Returns a separate copy of the canvas, or null when nothing has been drawn.
			return (Bitmap)this.committed.Clone();
		}

		internal void UndoStroke()
		{
			this.CommitStroke();
			if (this.strokes.Count == 0)
			{
				return;
			}
			// The bitmap cannot erase a single stroke, so it is cleared and all remaining strokes
			// are redrawn.
			this.strokes.RemoveAt(this.strokes.Count - 1);
			using (Graphics graphics = Graphics.FromImage(this.committed))
			{
				graphics.Clear(Color.Transparent);
				foreach (Stroke stroke in this.strokes)
				{
					InkPad.DrawStroke(graphics, stroke);
				}
			}
			this.RaiseChanged();
		}

		internal void ClearWithFade()
		{
			this.CommitStroke();
			if (this.strokes.Count == 0)
			{
				return;
			}
			this.motion.FinishTween(this);
			// The old canvas is copied into fading and faded by a tween from 1 to 0 over 420,
			// while the live canvas is emptied straight away.
			this.fading = (Bitmap)this.committed.Clone();
			this.strokes.Clear();
			using (Graphics graphics = Graphics.FromImage(this.committed))
			{
				graphics.Clear(Color.Transparent);
			}
			this.motion.StartTween(this, 1f, 0f, 420, new Action<float>(this.SetFade));
			this.RaiseChanged();
		}

		private void RaiseChanged()
		{
			this.Invalidate();
			if (this.Changed != null)
			{
				this.Changed();
			}
		}

		private static void DrawStroke(Graphics graphics, Stroke stroke)
		{
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			List<StrokePoint> points = stroke.Points;
			using (SolidBrush brush = new SolidBrush(stroke.Color))
			{
				using (Pen pen = new Pen(stroke.Color)
				{
					StartCap = LineCap.Round,
					EndCap = LineCap.Round
				})
				{
					// A single point is drawn as a dot with a diameter of 0.8 × its width.
					// Segments use the average width of their two ends, at least 1.
					if (points.Count == 1)
					{
						StrokePoint point = points[0];
						float radius = point.Width * 0.4f;
						graphics.FillEllipse(brush, point.Location.X - radius, point.Location.Y - radius, 2f * radius, 2f * radius);
					}
					for (int i = 1; i < points.Count; i++)
					{
						pen.Width = Math.Max(1f, (points[i - 1].Width + points[i].Width) / 2f);
						graphics.DrawLine(pen, points[i - 1].Location, points[i].Location);
					}
				}
			}
		}

		protected override void OnPaint(PaintEventArgs paintEventArgs)
		{
			base.OnPaint(paintEventArgs);
			Graphics graphics = paintEventArgs.Graphics;
			System.Drawing.Rectangle square = this.Square;
			using (Pen pen = new Pen(Color.FromArgb(62, 62, 70)))
			{
				graphics.DrawRectangle(pen, square);
			}
			float centerX = square.Left + square.Width / 2f;
			float centerY = square.Top + square.Height / 2f;
			using (Pen crossPen = new Pen(Color.FromArgb(115, 115, 128), 1f)
			{
				DashStyle = DashStyle.Dot
			})
			{
				graphics.DrawLine(crossPen, centerX - 12f, centerY, centerX + 12f, centerY);
				graphics.DrawLine(crossPen, centerX, centerY - 12f, centerX, centerY + 12f);
			}
			// Matrix33 scales alpha, so the old canvas is drawn at opacity fade.
			if (this.fading != null)
			{
				using (ImageAttributes imageAttributes = new ImageAttributes())
				{
					imageAttributes.SetColorMatrix(new ColorMatrix
					{
						Matrix33 = this.fade
					});
					graphics.DrawImage(this.fading, square, 0, 0, Resolution, Resolution, GraphicsUnit.Pixel, imageAttributes);
				}
			}
			graphics.DrawImage(this.committed, square);
			if (this.active != null)
			{
				// The stroke in progress is stored in canvas units, so it is mapped into the
				// square by translate and scale, and clipped to the square.
				GraphicsState state = graphics.Save();
				graphics.SetClip(square);
				graphics.TranslateTransform(square.Left, square.Top);
				graphics.ScaleTransform(square.Width / (float)Resolution, square.Height / (float)Resolution);
				InkPad.DrawStroke(graphics, this.active);
				graphics.Restore(state);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.committed.Dispose();
				if (this.fading != null)
				{
					this.fading.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void SetFade(float value)
		{
			this.fade = value;
			// Once the fade reaches 0 the copy is disposed, and OnPaint stops drawing it.
			if (value <= 0f && this.fading != null)
			{
				this.fading.Dispose();
				this.fading = null;
			}
			this.Invalidate();
		}

		private const int Resolution = 256;

		private readonly MotionController motion;

		/// <summary>
		/// Copy of the canvas taken at clear time; it is non-null only while fading.
		/// </summary>
		private Bitmap fading;

		private float fade;

		private readonly Spring penX = new Spring(0.0, 2600.0, 78.0);

		private readonly Spring penY = new Spring(0.0, 2600.0, 78.0);

		private readonly List<Stroke> strokes = new List<Stroke>();

		/// <summary>
		/// Holds every committed stroke in canvas units at Resolution × Resolution.
		/// </summary>
		private readonly Bitmap committed = new Bitmap(Resolution, Resolution, PixelFormat.Format32bppArgb);

		private Stroke active;

		/// <summary>
		/// True from mouse down until release, loss of capture or commit.
		/// </summary>
		private bool held;

		private bool animateStroke;

		private float penWidth;

		/// <summary>
		/// Ink and Weight are read at mouse down, so a change only affects the next stroke.
		/// </summary>
		internal Color Ink = Color.White;

		internal int Weight = 12;

		private sealed class Stroke
		{
			internal Color Color;

			internal float Weight;

			internal readonly List<StrokePoint> Points = new List<StrokePoint>();
		}

		private struct StrokePoint
		{
			internal PointF Location;

			/// <summary>
			/// Pen width at this point in canvas units; DrawStroke averages it with the
			/// neighbouring point.
			/// </summary>
			internal float Width;
		}
	}
}
