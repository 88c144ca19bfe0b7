using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TweakGuard
{
/// <summary>
/// Flat button that draws a pill with a label and an arrow. The pill follows the pointer through
/// springs and shrinks while pressed.
/// </summary>
sealed class AnimatedButton:Button
{
  readonly global::App.MotionController motion;
  bool hovering;
  /// <summary>
  /// Press rests at a scale of 1. The pill offsets use softer springs than the label, so the label
  /// lags behind the pill.
  /// </summary>
  readonly global::App.Spring x=new global::App.Spring(0,170,13),y=new global::App.Spring(0,170,13),labelX=new global::App.Spring(0,220,15),labelY=new global::App.Spring(0,220,15),press=new global::App.Spring(1,400,18);
  internal AnimatedButton(global::App.MotionController u)
  {
    motion=u;
    FlatStyle=FlatStyle.Flat;
    FlatAppearance.BorderSize=0;
    Cursor=Cursors.Hand;
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);
  }
  protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);hovering=true;Invalidate();}
  protected override void OnMouseMove(MouseEventArgs e)
  {
    base.OnMouseMove(e);
    // Maps the pointer to the range -1 to 1 across the control; Math.Max guards against a zero
    // size.
    float dx=2f*e.X/Math.Max(1,Width)-1f,dy=2f*e.Y/Math.Max(1,Height)-1f;
    // At most 3.5% of the width and 6.6% of the height; the label moves about half as far.
    x.Target=dx*Width*.035;y.Target=dy*Height*.066;
    labelX.Target=dx*Width*.018;labelY.Target=dy*Height*.033;
    StartVisualFrame();
  }
  protected override void OnMouseLeave(EventArgs e)
  {
    base.OnMouseLeave(e);
    hovering=false;x.Target=y.Target=labelX.Target=labelY.Target=0;
    StartVisualFrame();
  }
  protected override void OnMouseDown(MouseEventArgs e)
  {
    base.OnMouseDown(e);
    if(e.Button==MouseButtons.Left)Press(true);
  }
  protected override void OnMouseUp(MouseEventArgs e)
  {
    // Press is released before base handling raises Click, so the rebound starts at once.
    if(e.Button==MouseButtons.Left)Press(false);
    base.OnMouseUp(e);
  }
  protected override void OnMouseCaptureChanged(EventArgs e)
  {
    base.OnMouseCaptureChanged(e);
    // Captures lost to other windows or dialogs would otherwise leave the button stuck in its
    // pressed state.
    if(!Capture&&press.Target!=1)Press(false);
  }
  protected override void OnKeyDown(KeyEventArgs e)
  {
    if(e.KeyCode==Keys.Space)Press(true);
    base.OnKeyDown(e);
  }
  protected override void OnKeyUp(KeyEventArgs e)
  {
    if(e.KeyCode==Keys.Space)Press(false);
    base.OnKeyUp(e);
  }
  protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Press(false);Invalidate();}
  protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
  /// <summary>
  /// Disabling snaps every spring to rest, so no animation runs on a disabled control.
  /// </summary>
  protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);if(!Enabled){hovering=false;press.Target=1;CompleteImmediately();}Invalidate();}
  void Press(bool down)
  {
    press.Target=down?.94:1;
    // Releasing from deep in a press adds outward velocity for a small overshoot bounce.
    if(!down&&press.Position<.99)press.Velocity=3;
    StartVisualFrame();
  }
  void StartVisualFrame()
  {
    motion.StartSpring(this,Visual,CompleteImmediately);
  }
  bool Visual(double dt)
  {
    // The non-short-circuit | makes every spring advance on every frame.
    bool moving=x.Advance(dt,.045)|y.Advance(dt,.045)|labelX.Advance(dt,.045)|labelY.Advance(dt,.045)|press.Advance(dt,.0015);
    Invalidate();
    return moving;
  }
  void CompleteImmediately()
  {
    x.Complete(0);y.Complete(0);labelX.Complete(0);labelY.Complete(0);press.Complete(press.Target);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e)
  {
    var g=e.Graphics;g.Clear(BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
    float w=Width*.86f*(float)press.Position,h=Height*.76f*(float)press.Position;
    var pill=Rectangle.Round(new RectangleF((Width-w)/2f+(float)x.Position,(Height-h)/2f+(float)y.Position,w,h));
    // Skips painting when a press or resize collapses the pill below one pixel.
    if(pill.Width<1||pill.Height<1)return;
    var fill=!Enabled?Color.FromArgb(46,46,52):hovering?Color.White:global::App.DrawingHelpers.Active;
    if(Enabled&&press.Target<1)fill=global::App.MotionController.Blend(fill,Color.FromArgb(172,160,212),.25f);
    using(var p=global::App.SegmentButton.CreateRoundedRectangle(pill,pill.Height/2))
    using(var b=new SolidBrush(fill))g.FillPath(b,p);
    if(Focused&&ShowFocusCues)global::App.DrawingHelpers.DrawRoundedOutline(g,global::App.DrawingHelpers.GetDpi(this),pill,global::App.DrawingHelpers.DarkFocus);
    var ink=Enabled?Color.FromArgb(21,21,25):Color.FromArgb(169,169,178);
    var size=TextRenderer.MeasureText(Text,Font,Size.Empty,TextFormatFlags.NoPadding);
    // The label and arrow are centred together inside the pill: text width, then gap, then arrow.
    float arrow=Height*.23f,gap=Height*.15f,left=pill.Left+(pill.Width-size.Width-gap-arrow)/2f+(float)labelX.Position,mid=pill.Top+pill.Height/2f+(float)labelY.Position;
    TextRenderer.DrawText(g,Text,Font,new Point((int)Math.Round(left),(int)Math.Round(mid-size.Height/2f)),ink,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
    float lineStart=left+size.Width+gap,lineEnd=lineStart+arrow;
    using(var pen=new Pen(ink,Math.Max(1,Height/28f)){StartCap=LineCap.Round,EndCap=LineCap.Round})
    {
      g.DrawLine(pen,lineStart,mid,lineEnd,mid);
      g.DrawLines(pen,new[]{new PointF(lineEnd-arrow*.4f,mid-arrow*.38f),new PointF(lineEnd,mid),new PointF(lineEnd-arrow*.4f,mid+arrow*.38f)});
    }
  }
}
}
