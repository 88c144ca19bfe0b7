/*
 * Draws a flat button whose face and label drift toward the pointer, driven by five springs; the
 * face can also shrink while pressed. Mouse, keyboard, focus and enable events set spring targets
 * and call StartVisualFrame. That method either hands the Visual step callback to the
 * MotionController or, with no controller, snaps the springs through CompleteImmediately. Visual
 * advances the springs and invalidates, and both paint paths read the spring positions. The
 * controller constructor selects the pill-and-arrow look; otherwise PaintFace draws a rounded face
 * from BackColor and FlatAppearance, or a window glyph in place of the text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
/// <summary>
/// Flat button whose face follows the pointer through springs. Built with a MotionController it
/// is the unlock form's pill with a label and an arrow; otherwise the face takes BackColor and the
/// FlatAppearance border. Motion may be null, then every spring snaps at once.
/// </summary>
sealed class AnimatedButton:Button
{
  public global::App.MotionController Motion{get;set;}
  public WindowGlyph Glyph{get;set;}
  /// <summary>The face shrinks while pressed only when set.</summary>
  public bool SpringPress{get;set;}
  /// <summary>
  /// Set only by the MotionController constructor; it chooses the pill painting in OnPaint over
  /// PaintFace.
  /// </summary>
  readonly bool arrowStyle;
  bool hovering,pressed;
  /// <summary>
  /// x and y offset the face in pixels, and labelX and labelY offset the label. press is the face's
  /// scale factor, with target 1 at rest and .94 while held.
  /// </summary>
  readonly global::App.Spring x=new global::App.Spring(0,170,13),y=new global::App.Spring(0,170,13),labelX=new global::App.Spring(0,220,15),labelY=new global::App.Spring(0,220,15),press=new global::App.Spring(1,400,18);
  internal AnimatedButton()
  {
    FlatStyle=FlatStyle.Flat;
    Cursor=Cursors.Hand;
    // UserPaint hands all drawing to OnPaint, and double buffering keeps the per-frame
    // invalidation from Visual from flickering.
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);
  }
  internal AnimatedButton(global::App.MotionController u):this()
  {
    Motion=u;arrowStyle=SpringPress=true;
    FlatAppearance.BorderSize=0;
  }
  protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);hovering=true;Invalidate();}
  protected override void OnMouseMove(MouseEventArgs e)
  {
    base.OnMouseMove(e);
    // Maps the pointer to -1..1 on each axis, with Math.Max guarding a zero size. Example: Width
    // 200 and e.X 150 give dx=.5, so the face target is 3.5px right and the label target is 1.8px.
    float dx=2f*e.X/Math.Max(1,Width)-1f,dy=2f*e.Y/Math.Max(1,Height)-1f;
    x.Target=dx*Width*.035;y.Target=dy*Height*.066;
    labelX.Target=dx*Width*.018;labelY.Target=dy*Height*.033;
    StartVisualFrame();
  }
  protected override void OnMouseLeave(EventArgs e)
  {
    base.OnMouseLeave(e);
    // Leaving recentres every offset but keeps any press in place.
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
    // pressed is cleared before base.OnMouseUp, so the face is already releasing when the button
    // handles the click.
    if(e.Button==MouseButtons.Left)Press(false);
    base.OnMouseUp(e);
  }
  protected override void OnMouseCaptureChanged(EventArgs e)
  {
    base.OnMouseCaptureChanged(e);
    // Losing capture while held, for example when another window takes the mouse, would otherwise
    // leave the face stuck pressed.
    if(!Capture&&pressed)Press(false);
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
  /// Disabling drops hover and press and snaps every spring, so a disabled button never rests
  /// mid-animation.
  /// </summary>
  protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);if(!Enabled){hovering=pressed=false;press.Target=1;CompleteImmediately();}Invalidate();}
  void Press(bool down)
  {
    pressed=down;
    if(SpringPress)press.Target=down?.94:1;
    // A release before the shrink has nearly settled (position still under .99) gets a velocity of
    // 3 as a push back toward full size.
    if(SpringPress&&!down&&press.Position<.99)press.Velocity=3;
    StartVisualFrame();
  }
  void StartVisualFrame()
  {
    // With no controller the offsets jump to zero, so the face follows the pointer only when
    // Motion is set.
    if(Motion==null)CompleteImmediately();else Motion.StartSpring(this,Visual,CompleteImmediately);
  }
  bool Visual(double dt)
  {
    // Uses the non-short-circuit | so that every spring steps on each frame; with || the springs
    // after the first moving one would freeze.
    bool moving=x.Step(dt,.045)|y.Step(dt,.045)|labelX.Step(dt,.045)|labelY.Step(dt,.045)|press.Step(dt,.0015);
    Invalidate();
    return moving;
  }
  void CompleteImmediately()
  {
    // press resets to its target rather than to 1, so a button that is still held stays shrunk.
    x.Reset(0);y.Reset(0);labelX.Reset(0);labelY.Reset(0);press.Reset(press.Target);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e)
  {
    if(!arrowStyle){PaintFace(e.Graphics);return;}
    var g=e.Graphics;g.Clear(BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
    // The pill covers 86% by 76% of the control, scaled by press. Example: 200x50 at press .94
    // gives about 161.7 by 35.7 before rounding.
    float w=Width*.86f*(float)press.Position,h=Height*.76f*(float)press.Position;
    var pill=Rectangle.Round(new RectangleF((Width-w)/2f+(float)x.Position,(Height-h)/2f+(float)y.Position,w,h));
    if(pill.Width<1||pill.Height<1)return;
    var fill=!Enabled?Color.FromArgb(46,46,52):hovering?Color.White:global::App.DrawingHelpers.Active;
    if(Enabled&&pressed)fill=global::App.MotionController.Blend(fill,Color.FromArgb(172,160,212),.25f);
    using(var p=global::App.SegmentButton.CreateRoundedRectangle(pill,pill.Height/2))
    using(var b=new SolidBrush(fill))g.FillPath(b,p);
    if(Focused&&ShowFocusCues)global::App.DrawingHelpers.DrawRoundedOutline(g,global::App.DrawingHelpers.GetDpi(this),pill,global::App.DrawingHelpers.DarkFocus);
    var ink=Enabled?Color.FromArgb(21,21,25):Color.FromArgb(169,169,178);
    var size=TextRenderer.MeasureText(Text,Font,Size.Empty,TextFormatFlags.NoPadding);
    // Centres text, gap and arrow as one group inside the pill, then adds the label offset. At
    // Height 50 the arrow is 11.5px and the gap 7.5px.
    float arrow=Height*.23f,gap=Height*.15f,left=pill.Left+(pill.Width-size.Width-gap-arrow)/2f+(float)labelX.Position,mid=pill.Top+pill.Height/2f+(float)labelY.Position;
    TextRenderer.DrawText(g,Text,Font,new Point((int)Math.Round(left),(int)Math.Round(mid-size.Height/2f)),ink,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
    float lineStart=left+size.Width+gap,lineEnd=lineStart+arrow;
    using(var pen=new Pen(ink,Math.Max(1,Height/28f)){StartCap=LineCap.Round,EndCap=LineCap.Round})
    {
      g.DrawLine(pen,lineStart,mid,lineEnd,mid);
      // The arrowhead is two strokes reaching back 40% of the arrow length and 38% of it up and
      // down.
      g.DrawLines(pen,new[]{new PointF(lineEnd-arrow*.4f,mid-arrow*.38f),new PointF(lineEnd,mid),new PointF(lineEnd-arrow*.4f,mid+arrow*.38f)});
    }
  }
  /// <summary>
  /// Rounded face in BackColor (the parent's colour when transparent) with the FlatAppearance
  /// border; hover lightens and a press darkens it. A window glyph replaces the text when set.
  /// </summary>
  void PaintFace(Graphics g)
  {
    // Clears with the parent's colour so the corners outside the rounded face blend with the
    // parent.
    var back=Parent==null?BackColor:Parent.BackColor;
    g.Clear(back);g.SmoothingMode=SmoothingMode.AntiAlias;
    float dpi=DrawingHelpers.GetDpi(this);
    var inner=DrawingHelpers.GetInnerBounds(this);
    float w=inner.Width*(float)press.Position,h=inner.Height*(float)press.Position;
    // Centres the face in the inner bounds, scales it by press and shifts it by the x and y
    // offsets.
    var face=Rectangle.Round(new RectangleF(inner.X+(inner.Width-w)/2f+(float)x.Position,inner.Y+(inner.Height-h)/2f+(float)y.Position,w,h));
    if(face.Width<2||face.Height<2)return;
    var fill=BackColor.A==0?back:BackColor;
    // Disabled wins over pressed, and pressed wins over hover.
    fill=!Enabled?MotionController.Blend(fill,back,.5f):pressed?MotionController.Blend(fill,Color.Black,.15f):hovering?MotionController.Blend(fill,Color.White,.12f):fill;
    using(var p=DrawingHelpers.CreateRoundedPath(face,dpi,8))
    {
      using(var b=new SolidBrush(fill))g.FillPath(b,p);
      if(FlatAppearance.BorderSize>0)using(var pen=new Pen(FlatAppearance.BorderColor.IsEmpty?DrawingHelpers.InputLine:FlatAppearance.BorderColor,DrawingHelpers.ScaleByDpi(dpi,FlatAppearance.BorderSize)))g.DrawPath(pen,p);
    }
    if(Focused&&ShowFocusCues)DrawingHelpers.DrawRoundedOutline(g,dpi,face,DrawingHelpers.Focus);
    var ink=Enabled?ForeColor:Color.FromArgb(169,169,178);
    // The face already includes x and y, so subtracting them leaves the label moved by exactly
    // labelX and labelY.
    var label=face;label.Offset((int)Math.Round(labelX.Position-x.Position),(int)Math.Round(labelY.Position-y.Position));
    if(Glyph==WindowGlyph.None){TextRenderer.DrawText(g,Text,Font,label,ink,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);return;}
    // The glyph half-size is 5px at 96 DPI and scales with DPI.
    float s=5*dpi/96f,cx=label.Left+label.Width/2f,cy=label.Top+label.Height/2f;
    using(var pen=new Pen(ink,Math.Max(1,1.4f*dpi/96f)){StartCap=LineCap.Round,EndCap=LineCap.Round})
    {
      if(Glyph==WindowGlyph.Close){g.DrawLine(pen,cx-s,cy-s,cx+s,cy+s);g.DrawLine(pen,cx-s,cy+s,cx+s,cy-s);}
      else if(Glyph==WindowGlyph.Minimize)g.DrawLine(pen,cx-s,cy,cx+s,cy);
      else
      {
        // Settings: a ring with eight short teeth.
        g.DrawEllipse(pen,cx-s*.55f,cy-s*.55f,s*1.1f,s*1.1f);
        // Eight teeth at 45-degree steps, each running from .85 to 1.2 times the half-size.
        for(int i=0;i<8;i++){float c=(float)Math.Cos(i*Math.PI/4),n=(float)Math.Sin(i*Math.PI/4);g.DrawLine(pen,cx+c*s*.85f,cy+n*s*.85f,cx+c*s*1.2f,cy+n*s*1.2f);}
      }
    }
  }
}
/// <summary>What an AnimatedButton draws instead of its text.</summary>
enum WindowGlyph{None,Close,Minimize,Settings}
}
