/*
 * Keeps one flag bit of the GameModules mask in step with a checkbox, returning early when the bit
 * already matches so settings are only reapplied on a real change.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class GameModuleToggle{public CardLayout Layout;public int flag;public FlatCheckBox check;
public void OnToggled(object sender,EventArgs eventArgs){if((Layout.Form.settings.GameModules&flag)!=0==check.Checked)return;Layout.Form.settings.GameModules=check.Checked?Layout.Form.settings.GameModules|flag:Layout.Form.settings.GameModules&~flag;Layout.Form.ApplySettingsChanges();}
}
}}
