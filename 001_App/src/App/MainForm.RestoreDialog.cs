/*
 * Holds restore-dialog state: tweaks needing a reboot, whether anything changed, and whether
 * loading finished. The dialog starts its worker once shown and cancels closing while the worker
 * is busy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class RebootState{public List<SettingDefinition> reboot;public bool changed;public bool loaded;public MainForm Host;}
private sealed class RestoreDialogHolder{public Form dialog;}
private sealed class RestoreWorkerHandler{public RestoreDialogHolder DialogHolder;public RebootState State;public BackgroundWorker worker;
public void OnClosing(object sender,FormClosingEventArgs eventArgs){if(worker.IsBusy)eventArgs.Cancel=true;}public void OnShown(object sender,EventArgs eventArgs){worker.RunWorkerAsync();}
}
}}
