/*
 * Shows timer resolution state on a card: RefreshTimerInfo fills the toggle and three labels from
 * the host's settings, timerResolution and timerError, and the hold toggle writes back to
 * settings. Jitter measurement runs in the background with the button disabled until the result or
 * error dialog handler re-enables it.
 */
using System;
using System.Drawing;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App2;
using R=App.Text.StringTable;
using K=App2.MessageDialog;

namespace App{internal sealed partial class MainForm{
private sealed class TimerPanel{public Panel card;public Label requested;public Label actual;public Label scope;public FlatCheckBox toggle;public AnimatedButton measure;public Action read;public Action arrange;public MainForm Host;public Form owner;
/// <summary>
/// timerError overrides every status text; Requested 0 means no request, giving the default and
/// held or released texts, and the background scope text appears only while a request is active and
/// the window is hidden or minimized.
/// </summary>
public void RefreshTimerInfo(){toggle.Checked=Host.settings.HoldTimerResolution;requested.Text=Host.timerResolution.Requested==0?R.TimerDefaultText():Host.timerResolution.Requested.ToString(R.TimerValueFormat())+R.LoadText661();actual.Text=Host.timerError??(Host.timerResolution.Requested!=0?R.TimerActiveText():Host.settings.HoldTimerResolution?R.TimerHeldText():R.TimerReleasedText());scope.Text=Host.timerResolution.Requested!=0&&(!Host.Visible||Host.WindowState==FormWindowState.Minimized)?R.TimerBackgroundScopeText():R.TimerScopeText();}
/// <summary>
/// Detaches read from TimerUpdated so a removed card stops receiving updates.
/// </summary>
public void UnsubscribeTimer(object sender,EventArgs eventArgs){Host.TimerUpdated-=read;}
public void OnHoldChanged(object sender,EventArgs eventArgs){if(Host.settings.HoldTimerResolution==toggle.Checked)return;Host.settings.HoldTimerResolution=toggle.Checked;Host.ApplySettingsChanges();}
public void OnMeasureClicked(object sender,EventArgs eventArgs){measure.Enabled=false;MainForm.LoadInBackground<double>(card,TimerResolution.MeasureTimerJitter,ShowMeasureResult,ShowMeasureError);}
/// <summary>
/// Labels wrap within the card width minus 36 scaled units, clamped to 1; measure sits 17 scaled
/// units from the right edge and 126 down.
/// </summary>
public void LayoutControls(){float dpi=DrawingHelpers.GetDpi(card);actual.MaximumSize=scope.MaximumSize=new System.Drawing.Size(Math.Max(1,card.Width-DrawingHelpers.ScaleByDpi(dpi,12*3)),0);measure.Location=new Point(card.Width-measure.Width-DrawingHelpers.ScaleByDpi(dpi,12+5),DrawingHelpers.ScaleByDpi(dpi,12*10+6));}
public void OnArrangeRequested(object sender,EventArgs eventArgs){arrange.Invoke();}
public void ShowMeasureResult(double value){measure.Enabled=true;K.CreateMessageDialog(owner,R.MeasureResultPrefix()+value.ToString(R.LoadText594())+R.MeasureResultSuffix(),R.MeasureResultCaption());}
public void ShowMeasureError(Exception e){measure.Enabled=true;K.CreateMessageDialog(owner,e.Message+R.MeasureErrorSuffix(),R.MeasureErrorCaption());}
}
}}
