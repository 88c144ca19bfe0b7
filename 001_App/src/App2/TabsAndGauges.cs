/*
 * Custom-drawn WinForms controls animated through a shared MotionController: a step indicator with
 * circles, check marks and a progress line; a numeric gauge with a sparkline and a bar; and a
 * segmented tab strip whose highlight pill slides between buttons. A wrapper for the Windows
 * multimedia timer period follows. Each animated control sets spring targets in a setter, then
 * hands MotionController two callbacks. The step callback advances the springs and reports whether
 * any still moves. The finish callback snaps them to their targets. Painting reads the current
 * spring positions rather than the targets, so drawn values lag and ease toward new states.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Text;
namespace App2{sealed class StepIndicator:Control{readonly string[]titles;readonly Label[]labels;readonly StepState[]states;readonly Spring[]fills,checks,pops;readonly Spring line=new Spring(0,160,22);int current=-1;readonly double[]checkDelay;static readonly Color Track=Color.FromArgb(58,58,61),Accent=Color.FromArgb(96,211,147),Muted=Color.FromArgb(172,172,177),Ink=Color.FromArgb(248,248,248);readonly MotionController motion;public StepIndicator(MotionController motion,string[]titles){this.motion=motion;this.titles=titles;int n=titles.Length;states=new StepState[n];labels=new Label[n];checkDelay=new double[n];fills=Enumerable.Range(0,n).Select(_=>new Spring(0,260,24)).ToArray();checks=Enumerable.Range(0,n).Select(_=>new Spring(0,140,20)).ToArray();pops=Enumerable.Range(0,n).Select(_=>new Spring(1,500,14)).ToArray();SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);AccessibleName=StringTable.TP();for(int i=0;i<n;i++){labels[i]=new Label{Text=titles[i],TextAlign=ContentAlignment.TopCenter,AutoEllipsis=true,UseMnemonic=false,ForeColor=Muted,Font=FontLoader.GetFontByName(8f,StringTable.LoadText456())};Controls.Add(labels[i]);}}
/// <summary>
/// Returns early when neither the current index nor any state changed, so repeated calls do not
/// restart the animation. A negative current means no active step, and the progress line then runs
/// to the last step.
/// </summary>
public void SetStates(int current,StepState[]actualStates){bool same=this.current==current&&states.SequenceEqual(actualStates);if(same)return;this.current=current;line.Target=current<0?states.Length-1:current;
// Only a step that becomes Completed in this call gets a check delay and a pop. Its circle
// restarts at 70% radius with upward velocity, so it overshoots and settles at 1. Active steps get
// a stiffer fill spring. states[a] is updated before the accessible name is built, so the Skipped
// test sees the new state.
for(int a=0;a<states.Length;a++){bool completed=actualStates[a]==StepState.Completed,active=a==current;if(completed&&states[a]!=StepState.Completed){checkDelay[a]=.12;pops[a].Position=.7;pops[a].Velocity=6;}else if(!completed)checkDelay[a]=0;fills[a].SetSpring(active?300:260,active?26:24);fills[a].Target=completed||active?1:0;checks[a].Target=completed?1:0;states[a]=actualStates[a];labels[a].ForeColor=active?Ink:completed?Accent:Muted;labels[a].AccessibleName=titles[a]+StringTable.GetCachedString295()+(active?StringTable.TR():completed?StringTable.Tq():states[a]==StepState.Skipped?StringTable.TQ():StringTable.Tp());}
// The step callback keeps the animation alive while any spring is unsettled or any check delay is
// still counting down; each delay shrinks by the elapsed amount a, and the check spring is not
// stepped until its delay runs out. The finish callback clears delays, snaps every spring to its
// target and restores pop scale 1.
AccessibleDescription=string.Join(StringTable.Tr(),labels.Select(_=>_.AccessibleName));AccessibilityNotifyClients(AccessibleEvents.DescriptionChange,-1);motion.StartSpring(this,a=>{bool b=line.Step(a,.001);for(int c=0;c<states.Length;c++){b|=fills[c].Step(a,.001);b|=pops[c].Step(a,.001);if(checkDelay[c]>0){checkDelay[c]-=a;b=true;}else b|=checks[c].Step(a,.001);}Invalidate();return b;},()=>{line.Reset(line.Target);for(int a=0;a<states.Length;a++){checkDelay[a]=0;fills[a].Reset(fills[a].Target);checks[a].Reset(checks[a].Target);pops[a].Reset(1);}Invalidate();});}
/// <summary>
/// Each label gets an equal column from i*Width/n to (i+1)*Width/n, inset 2 px on each side, below
/// a DPI-scaled 36 px band for the circles. The top is capped at Height, so a very short control
/// yields zero-height labels. The null checks cover layout that runs while the constructor is still
/// adding labels.
/// </summary>
protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);if(labels==null)return;for(int i=0;i<labels.Length;i++)if(labels[i]!=null){int left=i*Width/labels.Length,right=(i+1)*Width/labels.Length;int top=Math.Min(Height,DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this),36));labels[i].SetBounds(left+2,top,Math.Max(0,right-left-4),Math.Max(0,Height-top));}}
/// <summary>
/// Step centers sit at step*(i+0.5): with 4 steps and Width 400 they are 50, 150, 250 and 350. The
/// accent line ends at step*(0.5+line.Position), clamped to the last index, so a position of 1.5
/// ends at 200, midway between steps two and three. The rim is skipped once fill reaches 0.98, so a
/// filled circle shows none; skipped inactive steps get a dotted muted rim.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Width<10||Height<10)return;Graphics g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;float scale=DrawingHelpers.GetDpi(this)/96f;float step=(float)Width/titles.Length;float centerY=17*scale;using(Pen track=new Pen(Track,2*scale))using(Pen accent=new Pen(Accent,2*scale)){g.DrawLine(track,step/2,centerY,Width-step/2,centerY);g.DrawLine(accent,step/2,centerY,step*(.5f+(float)Math.Max(0,Math.Min(states.Length-1,line.Position))),centerY);}for(int i=0;i<states.Length;i++){float center=step*(i+.5f),radius=12.5f*scale*(float)pops[i].Position;bool completed=states[i]==StepState.Completed,active=i==current,skipped=states[i]==StepState.Skipped;float fill=(float)Math.Max(0,Math.Min(1,fills[i].Position));Color fillColor=MotionController.Blend(Color.FromArgb(28,28,30),active?Ink:Accent,fill);using(SolidBrush brush=new SolidBrush(fillColor))using(Pen circle=new Pen(skipped&&!active?Muted:Track,scale)){if(skipped&&!active)circle.DashStyle=System.Drawing.Drawing2D.DashStyle.Dot;g.FillEllipse(brush,center-radius,centerY-radius,2*radius,2*radius);if(fill<.98f)g.DrawEllipse(circle,center-radius,centerY-radius,2*radius,2*radius);}
// The check mark is drawn in two strokes. The short one grows while the check spring goes from 0
// to 0.5, and the long one from 0.5 to 1, so 0.75 gives a full short stroke and half of the long
// one. Other steps show their 1-based number or the skipped glyph. The text turns dark once the
// fill passes 0.55.
if(completed&&!active){float check=(float)Math.Max(0,Math.Min(1,checks[i].Position));using(Pen checkPen=new Pen(Color.FromArgb(17,31,23),2*scale){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round}){float first=Math.Min(1,check*2);if(first>0)g.DrawLine(checkPen,center-radius*.42f,centerY,center-radius*.42f+radius*.3f*first,centerY+radius*.29f*first);if(check>.5f)g.DrawLine(checkPen,center-radius*.12f,centerY+radius*.29f,center-radius*.12f+radius*.55f*(check*2-1),centerY+radius*.29f-radius*.69f*(check*2-1));}}else{var mark=fill>.55f?Color.FromArgb(22,22,22):Ink;TextRenderer.DrawText(g,skipped&&!active?StringTable.TS():(i+1).ToString(),labels[i].Font,Rectangle.Round(new RectangleF(center-radius,centerY-radius,2*radius,2*radius)),mark,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);}}}}
/// <summary>
/// Up to 12 history values are kept, each drawn by its own spring. SetValue clamps the input to
/// 0..100 and drops the oldest entry once 12 are stored. After that the springs keep their indices,
/// so each point glides from its old value toward the value that shifted into its slot.
/// </summary>
sealed class ValueGauge:Control{readonly MotionController motion;readonly Font valueFont,suffixFont;public static readonly Color Accent=Color.FromArgb(96,211,147),Muted=Color.FromArgb(184,184,189);readonly Spring value=new Spring(0,160,22);readonly Spring[]samples;readonly List<int>history;readonly double[]delay;string status=StringTable.Ts();int goal=-1;public ValueGauge(MotionController motion){valueFont=FontLoader.GetFontByName(25f,StringTable.LoadText520());suffixFont=FontLoader.GetFontByName(9f,StringTable.LoadText456());samples=Enumerable.Range(0,12).Select(_=>new Spring(0,200,17)).ToArray();history=new List<int>(12);delay=new double[12];this.motion=motion;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);AccessibleName=StringTable.LoadText441();}public void SetValue(int fps,DateTime when){goal=Math.Max(0,Math.Min(100,fps));status=StringTable.TT()+when.ToString(StringTable.Tt());if(history.Count==12)history.RemoveAt(0);history.Add(goal);
for(int i=0;i<history.Count;i++){ if(i==history.Count-1)samples[i].Reset(i==0?0:samples[i-1].Position);samples[i].Target=history[i];delay[i]=i*.03;}value.Target=goal;UpdateDescription();motion.StartSpring(this,a=>{bool b=value.Step(a,.035);for(int i=0;i<history.Count;i++){if(delay[i]>0){delay[i]-=a;b=true;}else b|=samples[i].Step(a,.035);}Invalidate();return b;},()=>{value.Reset(value.Target);for(int i=0;i<history.Count;i++){delay[i]=0;samples[i].Reset(samples[i].Target);}Invalidate();});}
/// <summary>
/// goal stays -1 until the first SetValue, which selects the placeholder description; after that
/// the description is the value followed by the status.
/// </summary>
public void SetStatus(string value){status=value;UpdateDescription();Invalidate();}void UpdateDescription(){AccessibleDescription=(goal<0?StringTable.GetCachedString38():goal+StringTable.TU())+status;AccessibilityNotifyClients(AccessibleEvents.DescriptionChange,-1);}
/// <summary>
/// scale maps a 108 px design height to the current height, so every offset below is a proportion
/// of Height. The large number shows the animated position, rounded and clamped, rather than goal,
/// so it counts toward each new value.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Width<20||Height<20)return;Graphics g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;float scale=Height/108f;string text=goal<0?StringTable.Tu():Math.Round(Math.Max(0,Math.Min(100,value.Position))).ToString();Rectangle primary=new Rectangle(0,0,Width,(int)(49*scale));TextRenderer.DrawText(g,text,valueFont,primary,ForeColor,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
// The suffix starts 5 scaled px after the measured width of the number. The sparkline takes the
// right 40% of the width, and only when there is history and more than 120 scaled px remain past
// the suffix start. The bar fill is the track width times position/100: a 200 px track at position
// 45 fills 90 px.
int labelWidth=TextRenderer.MeasureText(g,text,valueFont,Size.Empty,TextFormatFlags.NoPadding).Width;Rectangle suffix=new Rectangle(labelWidth+(int)(5*scale),(int)(23*scale),Width-labelWidth,(int)(20*scale));TextRenderer.DrawText(g,StringTable.TV(),suffixFont,suffix,Muted,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);if(history.Count>0&&Width>suffix.X+(int)(120*scale))SparkChart(g,new RectangleF(Width*.6f,6*scale,Width*.4f-3,48*scale));Rectangle track=new Rectangle(0,(int)(65*scale),Math.Max(0,Width-1),Math.Max(3,(int)(5*scale)));using(SolidBrush rail=new SolidBrush(Color.FromArgb(52,52,55)),fill=new SolidBrush(Accent)){g.FillRectangle(rail,track);g.FillRectangle(fill,track.X,track.Y,(float)(track.Width*Math.Max(0,Math.Min(100,value.Position))/100),track.Height);}TextRenderer.DrawText(g,status,Font,new Rectangle(0,(int)(79*scale),Width,(int)(24*scale)),Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);}
/// <summary>
/// Points are spaced evenly across the chart, and y rises from the bottom in proportion to
/// value/100; a single point sits at the right edge. With two or more points, the area under the
/// line is closed along the bottom, shaded with a vertical gradient that fades to transparent, and
/// then the line is drawn. The dot marks the newest point.
/// </summary>
void SparkChart(Graphics g,RectangleF chart){PointF[]pts=new PointF[history.Count];for(int i=0;i<pts.Length;i++)pts[i]=new PointF(pts.Length==1?chart.Right:chart.X+chart.Width*i/(pts.Length-1),chart.Bottom-(float)Math.Max(0,Math.Min(100,samples[i].Position))*chart.Height/100);if(pts.Length>1){using(Pen spark=new Pen(Accent,1.3f)){using(System.Drawing.Drawing2D.LinearGradientBrush shade=new System.Drawing.Drawing2D.LinearGradientBrush(chart,Color.FromArgb(68,Accent),Color.FromArgb(0,Accent),System.Drawing.Drawing2D.LinearGradientMode.Vertical)){using(System.Drawing.Drawing2D.GraphicsPath area=new System.Drawing.Drawing2D.GraphicsPath()){area.AddLines(pts);area.AddLine(pts[pts.Length-1],new PointF(chart.Right,chart.Bottom));area.AddLine(chart.Right,chart.Bottom,chart.Left,chart.Bottom);area.CloseFigure();g.FillPath(shade,area);g.DrawLines(spark,pts);}}}}PointF last=pts[pts.Length-1];using(SolidBrush dot=new SolidBrush(Accent))g.FillEllipse(dot,last.X-2.5f,last.Y-2.5f,5,5);}
/// <summary>
/// The two fonts created in the constructor are released here together with the control.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){valueFont.Dispose();suffixFont.Dispose();}base.Dispose(disposing);}}
/// <summary>
/// All buttons share one highlight pill. The position and width springs hold its left edge and
/// width in strip coordinates, and each TabButton paints the slice that falls on it. Three
/// fixed-percentage columns hold the tabs.
/// </summary>
sealed class SegmentedTabs:TableLayoutPanel{readonly MotionController motion;Button selected;bool initialized;readonly Spring position=new Spring(0,380,30),width=new Spring(0,380,30);public SegmentedTabs(MotionController motion){this.motion=motion;BackColor=DrawingHelpers.InputFill;ColumnCount=3;RowCount=1;ColumnStyles.Add(new ColumnStyle(SizeType.Percent,29));ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));ColumnStyles.Add(new ColumnStyle(SizeType.Percent,39));RowStyles.Add(new RowStyle(SizeType.Percent,100));Padding=new Padding(4);SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);}
/// <summary>
/// Each tab goes into the next column, chosen by Controls.Count. Hovering, focusing or clicking
/// moves the highlight, so the pill follows the mouse as well as the selection. The last tab added
/// becomes selected until one of those events fires.
/// </summary>
public Button AddTab(string text){Button action=new TabButton(this){Text=text,Font=FontLoader.GetFontByName(7.7f,StringTable.LoadText456()),Margin=Padding.Empty,Dock=DockStyle.Fill};Controls.Add(action,Controls.Count,0);action.MouseEnter+=(a,b)=>MoveHighlight(action);action.Enter+=(a,b)=>MoveHighlight(action);action.Click+=(a,b)=>MoveHighlight(action);selected=action;return action;}
/// <summary>
/// Disabled buttons are ignored. The targets are the button's bounds within the strip.
/// </summary>
void MoveHighlight(Button button){if(!button.Enabled)return;selected=button;position.Target=button.Left;width.Target=button.Width;motion.StartSpring(this,StepHighlight,FinishHighlight);}
/// <summary>
/// The first layout, or any layout while hidden, snaps the pill to the selected button without
/// animation, so it does not slide in from 0. Later layouts, such as resizes, animate the pill to
/// the button's new bounds.
/// </summary>
protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);if(selected==null||selected.Width<=0)return;if(!initialized||!Visible){position.Reset(selected.Left);width.Reset(selected.Width);initialized=true;}else MoveHighlight(selected);}
/// <summary>
/// Every button is invalidated on each step because the pill may cross any of them. The
/// non-short-circuit | makes both springs advance; the step returns true while either is still
/// moving.
/// </summary>
void InvalidateTabs(){foreach(Control c in Controls)c.Invalidate();}bool StepHighlight(double e){bool moving=position.Step(e,.04)|width.Step(e,.04);InvalidateTabs();return moving;}void FinishHighlight(){position.Reset(position.Target);width.Reset(width.Target);InvalidateTabs();}
/// <summary>
/// pressed is set only for the left mouse button. It is cleared on mouse up, or when capture is
/// lost without a mouse up, so the pill does not stay in its pressed shade.
/// </summary>
sealed class TabButton:Button{readonly SegmentedTabs strip;bool pressed;public TabButton(SegmentedTabs strip){this.strip=strip;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);}protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);Invalidate();}protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);pressed=e.Button==MouseButtons.Left;Invalidate();}protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);pressed=false;Invalidate();}protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture){pressed=false;Invalidate();}}
/// <summary>
/// The pill rectangle is the strip-level position minus this button's Left, so each button draws
/// only the part of the pill over itself and the rest is clipped. Together the buttons form one
/// pill that can straddle two of them mid-move. A corner radius of half the height gives fully
/// rounded ends.
/// </summary>
protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.Clear(strip.BackColor);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;int width=(int)Math.Round(strip.width.Position);if(width>4&&Height>5){Rectangle square=new Rectangle((int)Math.Round(strip.position.Position)-Left,1,width,Height-3);using(var path=SegmentButton.CreateRoundedRectangle(square,Height/2))using(var brush=new SolidBrush(pressed?Color.FromArgb(65,65,68):Color.FromArgb(49,49,53)))g.FillPath(brush,path);}TextRenderer.DrawText(g,Text,Font,ClientRectangle,Enabled?Color.White:ValueGauge.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);if(Focused&&ShowFocusCues)DrawingHelpers.DrawRoundedOutline(g,DrawingHelpers.GetDpi(this),DrawingHelpers.GetInnerBounds(this),DrawingHelpers.Focus);}}}
/// <summary>
/// GetMinimumPeriod returns 0 when timeGetDevCaps returns nonzero (failure), when it reports a
/// minimum of 0, or when the minimum exceeds the maximum. The size 8 passed is that of TimeCaps,
/// two 32-bit fields.
/// </summary>
sealed class TimerResolution:IDisposable{[System.Runtime.InteropServices.DllImport("winmm.dll")]static extern uint timeGetDevCaps(out TimeCaps c,uint size);[System.Runtime.InteropServices.DllImport("winmm.dll")]static extern uint timeBeginPeriod(uint p);[System.Runtime.InteropServices.DllImport("winmm.dll")]static extern uint timeEndPeriod(uint p);[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]struct TimeCaps{public uint Minimum,Maximum;}uint request;public uint Requested=>request;internal static uint GetMinimumPeriod(){TimeCaps c;return timeGetDevCaps(out c,8)!=0||c.Minimum==0||c.Minimum>c.Maximum?0:c.Minimum;}
/// <summary>
/// Enabling is idempotent: an existing request returns true without calling timeBeginPeriod again.
/// The granted period is stored so that disabling ends the same period. If timeEndPeriod fails,
/// request is kept and false is returned, so a later call can retry.
/// </summary>
public bool SetHighResolution(bool enable){if(enable){if(request!=0)return true;uint p=GetMinimumPeriod();if(p==0||timeBeginPeriod(p)!=0)return false;request=p;}else if(request!=0){if(timeEndPeriod(request)!=0)return false;request=0;}return true;}
/// <summary>
/// Times 17 one-millisecond sleeps with Stopwatch and returns the median in milliseconds. After
/// sorting, index 8 is the exact middle of the odd count, so a few outlying samples do not move the
/// result.
/// </summary>
internal static double MeasureTimerJitter(){double[]s=new double[17];for(int i=0;i<s.Length;i++){long t=System.Diagnostics.Stopwatch.GetTimestamp();Thread.Sleep(1);s[i]=(System.Diagnostics.Stopwatch.GetTimestamp()-t)*1000.0/System.Diagnostics.Stopwatch.Frequency;}Array.Sort(s);return s[s.Length/2];}
/// <summary>
/// Ends any active period request; does nothing if none is active.
/// </summary>
public void Dispose(){SetHighResolution(false);}}}
