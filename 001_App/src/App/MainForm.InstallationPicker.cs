/*
 * Backs an installation-picking dialog: activating or double-clicking a row, browsing for a folder
 * and opening a file all pass a path to accept, and SelectPath validates a path through
 * Install.FromPath before closing the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using App2;
using R=App.Text.StringTable;

namespace App{internal sealed partial class MainForm{
private sealed class InstallationList{public List<Install> installations;}
private sealed class PathDialogHolder{public Form dialog;}
private sealed class InstallationPicker{public PathDialogHolder DialogHolder;public InstallationList InstallationItems;public ListBox list;public AnimatedButton use;public string selected;public Action<string> accept;
/// <summary>
/// An unrecognized path shows a message and leaves the dialog open; otherwise selected takes the
/// installation's Folder, falling back to FindConfigFile's result when Folder is null.
/// </summary>
public void SelectPath(string path){Install installation=Install.FromPath(path);if(installation==null){MessageDialog.CreateMessageDialog(DialogHolder.dialog,R.InvalidInstallText(),R.LoadText695());return;}selected=installation.Folder??installation.FindConfigFile(R.LoadText511());DialogHolder.dialog.DialogResult=DialogResult.OK;}
/// <summary>
/// SelectedIndex is -1 when no row is selected, which keeps use disabled.
/// </summary>
public void OnSelectionChanged(object sender,EventArgs eventArgs){use.Enabled=list.SelectedIndex>=0;}
/// <summary>
/// The row index maps straight into installations, so the list must be filled in the same order.
/// </summary>
public void OnItemActivated(object sender,EventArgs eventArgs){if(list.SelectedIndex>=0)accept.Invoke(InstallationItems.installations[list.SelectedIndex].Folder);}
public void OnListDoubleClick(object sender,EventArgs eventArgs){if(list.SelectedIndex>=0)accept.Invoke(InstallationItems.installations[list.SelectedIndex].Folder);}
public void OnBrowseFolder(object sender,EventArgs eventArgs){using(FolderBrowserDialog browser=new FolderBrowserDialog{Description=R.BrowseFolderDescription(),ShowNewFolderButton=false})if(browser.ShowDialog(DialogHolder.dialog)==DialogResult.OK)accept.Invoke(browser.SelectedPath);}
public void OnOpenFile(object sender,EventArgs eventArgs){using(OpenFileDialog picker=new OpenFileDialog{Filter=R.OpenFileFilter(),FileName=R.LoadText511(),CheckFileExists=true})if(picker.ShowDialog(DialogHolder.dialog)==DialogResult.OK)accept.Invoke(picker.FileName);}
}
/// <summary>
/// IsUnlisted is true when the installation has no config file with the given name.
/// </summary>
private sealed class InstallationFilter{public InstallationPicker Picker;public PathDialogHolder DialogHolder;public InstallationList InstallationItems;public Install installation;
public bool IsUnlisted(string name){return installation.FindConfigFile(name)==null;}
}
}}
