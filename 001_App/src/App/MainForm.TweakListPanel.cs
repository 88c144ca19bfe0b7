/*
 * Runs the restore list dialog: OnLoaded fills rows with TweakOutcome items from the worker and
 * summarizes them, selection shows details, and rows without a Record can't stay checked.
 * OnApplyClicked confirms the checked items, applies each through ApplyWithFallback over one
 * ElevatedChannel, and records changes and reboot needs in State before closing with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using App2;
using TweakGuard;
using R=App.Text.StringTable;

namespace App{internal sealed partial class MainForm{
private sealed class TweakListPanel{public RestoreWorkerHandler WorkerHandler;public RestoreDialogHolder DialogHolder;public RebootState State;public Label summary;public CheckedListBox rows;public HexTextBox detail;public AnimatedButton apply;public AnimatedButton mark;
/// <summary>
/// ItemCheck fires before CheckedIndices changes, so apply is enabled when the new state is checked
/// or another row is already checked; rows without a Record are forced back to unchecked.
/// </summary>
public void OnSelectionChanged(object sender,EventArgs eventArgs){TweakOutcome selected=rows.SelectedItem as TweakOutcome;if(selected==null)return;detail.Text=selected.Record==null?selected.Reason:BuildTweakMessage(selected);}public void OnItemCheck(object sender,ItemCheckEventArgs eventArgs){if(((TweakOutcome)rows.Items[eventArgs.Index]).Record==null)eventArgs.NewValue=CheckState.Unchecked;apply.Enabled=eventArgs.NewValue==CheckState.Checked||rows.CheckedIndices.Cast<int>().Any(index=>index!=eventArgs.Index);}public void OnMarkClicked(object sender,EventArgs eventArgs){for(int index=0;index<rows.Items.Count;index++)if(((TweakOutcome)rows.Items[index]).Record!=null)rows.SetItemChecked(index,true);}
public void OnLoaded(object sender,RunWorkerCompletedEventArgs eventArgs){if(DialogHolder.dialog.IsDisposed)return;
if(eventArgs.Error!=null){summary.Text=R.RestoreLoadFailedText();detail.Text=eventArgs.Error.Message+R.RestoreLoadFailedSuffix();return;}
// active counts recorded Restore items, isolated recorded Disable items, and the last figure is
// the rest; e.g. 10 items with 4 and 3 gives 3. loaded is set last so apply ignores clicks before
// results arrive.
TweakOutcome[] items=(TweakOutcome[])eventArgs.Result;rows.Items.AddRange(items);int active=items.Count(item=>item.Record!=null&&item.Action==TweakAction.Restore),isolated=items.Count(item=>item.Record!=null&&item.Action==TweakAction.Disable);summary.Text=string.Format(R.RestoreSummaryFormat(),items.Count(item=>item.Applied),active,isolated,items.Length-active-isolated);if(items.Length==0)detail.Text=R.RestoreEmptyText();else rows.SelectedIndex=0;mark.Enabled=active+isolated>0;State.loaded=true;}
/// <summary>
/// Nothing happens with no recorded selection or before loading; a busy host guard shows a message
/// and applies nothing.
/// </summary>
public void OnApplyClicked(object sender,EventArgs eventArgs){TweakOutcome[] selected=rows.CheckedItems.Cast<TweakOutcome>().Where(item=>item.Record!=null).ToArray();if(selected.Length==0||!State.loaded)return;if(State.Host.Guard!=null&&State.Host.Guard.Busy){MessageDialog.CreateMessageDialog(DialogHolder.dialog,R.LoadText743(),R.GetCachedString237());return;}
string listing=string.Join(Environment.NewLine+Environment.NewLine,selected.Select(item=>item.Tweak.Name+R.GetCachedString131()+BuildTweakMessage(item)));if(MessageDialog.CreateMessageDialog(DialogHolder.dialog,listing,R.RestoreConfirmCaption(),MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,new[]{R.GetCachedString748(),R.LoadText543()})!=DialogResult.OK)return;
var messages=new List<string>();
// A status ending in ChangedSuffix marks a change and adds the tweak to the reboot list if it
// needs a Windows restart; a failing item adds its message and the loop continues.
using(ElevatedChannel history=new ElevatedChannel())foreach(TweakOutcome item in selected){try{string status=State.Host.ApplyWithFallback(DialogHolder.dialog,item,history);messages.Add(item.Tweak.Name+R.GetCachedString856()+status);if(status.EndsWith(R.ChangedSuffix(),StringComparison.Ordinal)){State.changed=true;if(item.Tweak.RequiresWindowsRestart)State.reboot.Add(item.Tweak);}}catch(Exception exception){messages.Add(item.Tweak.Name+R.GetCachedString856()+exception.Message);}}
MessageDialog.CreateMessageDialog(DialogHolder.dialog,string.Join(Environment.NewLine,messages),R.RestoreResultCaption());DialogHolder.dialog.DialogResult=DialogResult.OK;}
}
}}
