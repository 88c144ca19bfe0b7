/*
 * Runs TweakOperations.ApplyAll on a worker once the dialog is shown, appending each reported
 * label to the results box. On completion, close is enabled and either the error or the failure
 * count is shown, then tweaks whose ids appear in ChangedTweaks go to ApplyTweaks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TweakGuard;
using R=App.Text.StringTable;

namespace App{internal sealed partial class MainForm{
private sealed class ExportWorker{public CloseHandler CloseHandler;public BackgroundWorker worker;
public void OnClosing(object sender,FormClosingEventArgs eventArgs){eventArgs.Cancel=worker.IsBusy;}
/// <summary>
/// ReportProgress always passes 0 as the percentage; only the label is used.
/// </summary>
public void DoWork(object sender,DoWorkEventArgs eventArgs){eventArgs.Result=TweakOperations.ApplyAll((string label,int value,int total)=>worker.ReportProgress(0,label));}
public void OnShown(object sender,EventArgs eventArgs){worker.RunWorkerAsync();}
}
private sealed class ExportPanel{public ExportWorker Worker;public CloseHandler CloseHandler;public HexTextBox results;public AnimatedButton close;public MainForm Host;
public void OnProgress(object sender,ProgressChangedEventArgs eventArgs){results.AppendText(eventArgs.UserState+Environment.NewLine);}public void OnCompleted(object sender,RunWorkerCompletedEventArgs eventArgs){close.Enabled=true;if(eventArgs.Error!=null){results.AppendText(eventArgs.Error.Message+Environment.NewLine);return;}var run=(TweakReport)eventArgs.Result;results.AppendText(R.ExportFailedPrefix()+run.Failed.Count+R.LoadText569()+Environment.NewLine);Host.ApplyTweaks(TweakService.GetAllTweaks().Where(tweak=>run.ChangedTweaks.Contains(tweak.Id)));}
}
}}
