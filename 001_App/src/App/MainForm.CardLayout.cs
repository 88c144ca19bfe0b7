/*
 * Sizes a card's controls from its current width and DPI, and sends both card-resize and
 * resize-request events to one shared resize callback.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm:Form{
private sealed partial class CardLayout{
/// <summary>
/// Widths are clamped to at least 1 so a card narrower than the scaled margin never gets a zero or
/// negative width; captures is placed from selectModules' final bounds, so selectModules must be
/// positioned first.
/// </summary>
public void ArrangeControls(){float dpi=DrawingHelpers.GetDpi(card);Func<int,int> X=x=>DrawingHelpers.ScaleByDpi(dpi,x);foreach(Label label in labels)label.Width=Math.Max(1,card.Width-X(49));standby.AutoSize=false;standby.Size=new Size(Math.Max(1,card.Width-X(SectionSidePadding)),X(19));standby.AutoEllipsis=true;selectModules.SetBounds(X(14),X(207),X(218),X(29));captures.SetBounds(selectModules.Right+X(8),selectModules.Top,X(145),selectModules.Height);}
public void OnCardResized(object sender,EventArgs eventArgs){resize.Invoke();}
public void OnResizeRequested(object sender,EventArgs eventArgs){resize.Invoke();}
}
}}
