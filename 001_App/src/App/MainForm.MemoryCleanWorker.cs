/*
 * Runs a memory clean on a BackgroundWorker: DoWork clears the standby list, closes approved
 * processes on automatic runs, and measures memory before and after, packing text, a skipped
 * count, the new status and any error into a Tuple. OnWorkerCompleted disposes the worker and
 * moves completion onto the UI thread, where ApplyResult updates the host's busy and auto-clean
 * state and records the measurement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App2;
using R=App.Text.StringTable;

namespace App{internal sealed partial class MainForm{
private sealed class MemoryCleanWorker{public string action;public HashSet<string> approved;public string exclusions;public int version;public BackgroundWorker worker;public Action<RunWorkerCompletedEventArgs> complete;public MainForm Host;public bool automatic;public MemoryStatus before;
public void DoWork(object sender,DoWorkEventArgs eventArgs){long? totalBefore=MemoryStatus.ReadWmiTotal();string standby;string error=null;
// A Win32Exception becomes both the standby text and the error, so the run still continues to the
// process step.
try{standby=AdminChecker.ClearStandbyList();}catch(Win32Exception exception){standby=error=R.StandbyErrorPrefix()+exception.Message;}
// Only automatic runs search for processes; IsCurrentVersion lets CloseProcesses check whether
// autoCloseVersion has moved on.
List<ProcessSnapshot> found=automatic?ProcessSnapshot.FindProcesses(exclusions):new List<ProcessSnapshot>();ProcessSnapshot[] closing=found.Where(IsApproved).ToArray();string closed=closing.Length==0?R.GetCachedString38():ProcessSnapshot.CloseProcesses(closing,IsCurrentVersion);
MemoryStatus after=MemoryStatus.ReadMemoryStatus();long? totalAfter=MemoryStatus.ReadWmiTotal();string change=totalBefore.HasValue&&totalAfter.HasValue?R.MemoryChangePrefix()+MemoryStatus.FormatGigabytes(totalBefore.Value)+R.GetCachedString31()+MemoryStatus.FormatGigabytes(totalAfter.Value)+R.LoadText569():R.GetCachedString38();
// Item2 counts found processes that were not approved; e.g. 5 found with 3 approved gives 2.
eventArgs.Result=Tuple.Create(standby+R.ResultSeparator()+closed+change,found.Count-closing.Length,after,error);}
/// <summary>
/// Only an automatic run whose version still matches autoCloseVersion, while the game is active and
/// auto clean is enabled, updates the auto-clean status fields.
/// </summary>
public void ApplyResult(RunWorkerCompletedEventArgs eventArgs){if(Host.IsDisposed||Host.Disposing)return;Host.memoryBusy=false;bool current=automatic&&Host.gameActive&&Host.settings.MemoryAutoClean&&version==Host.autoCloseVersion;if(automatic)Host.memoryAutoRunning=false;
if(eventArgs.Error!=null){if(current)Host.memoryAutoError=R.AutoCleanErrorPrefix()+eventArgs.Error.Message;Host.RecordMemoryMeasurement(action+R.ActionErrorSeparator()+eventArgs.Error.Message,before,null);return;}
var result=(Tuple<string,int,MemoryStatus,string>)eventArgs.Result;if(current){Host.memoryAutoCompleted=result.Item4==null;Host.memoryAutoError=result.Item4;}
bool low=result.Item2>0&&result.Item3!=null&&result.Item3.LowMemory;Host.RecordMemoryMeasurement(action+R.ResultSeparator()+result.Item1+(low?R.LowMemoryNote():R.GetCachedString38()),before,result.Item3);
if(low&&Host.settings.TrayNotifications&&(!Host.Visible||Host.WindowState==FormWindowState.Minimized)&&Host.memoryNoticeHandlers!=null)Host.memoryNoticeHandlers.Invoke(R.LowMemoryNotice());}
/// <summary>
/// The host checks run first because BeginInvoke needs a live window handle; an
/// InvalidOperationException from a form closing meanwhile is swallowed.
/// </summary>
public void OnWorkerCompleted(object sender,RunWorkerCompletedEventArgs eventArgs){worker.Dispose();if(Host.IsDisposed||Host.Disposing||!Host.IsHandleCreated)return;if(!Host.InvokeRequired){complete.Invoke(eventArgs);return;}try{Host.BeginInvoke(new Action(()=>complete.Invoke(eventArgs)));}catch(InvalidOperationException){}}
public bool IsApproved(ProcessSnapshot process){return approved.Contains(process.Path);}
public bool IsCurrentVersion(){return Volatile.Read(ref Host.autoCloseVersion)==version;}
}
}}
