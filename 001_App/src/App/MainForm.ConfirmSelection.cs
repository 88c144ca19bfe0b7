/*
 * On confirm, applies the tweaks named by the checked items, then sets the dialog result to OK,
 * which closes the dialog when shown modally.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class ConfigDialogHolder{public Form dialog;}
private sealed class ConfirmSelection{public ConfigDialogHolder DialogHolder;public CheckedListBox list;public MainForm Host;
public void OnConfirm(object sender,EventArgs eventArgs){Host.ApplyTweaks(list.CheckedItems.Cast<string>());DialogHolder.dialog.DialogResult=DialogResult.OK;}
}
}}
