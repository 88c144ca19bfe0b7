/*
 * Drives a launch-option panel and a config preview. Checking rows rebuilds the joined option
 * text, its length label and the copy button's enabled state, while preset buttons pass key arrays
 * to choose, which checks matching rows and then calls update with -1. RefreshPreview compares the
 * settings file at the held path with the profile's values and enables apply and restore from the
 * result.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App2;
using R=App.Text.StringTable;

namespace App{internal sealed partial class MainForm{
private sealed class PathHolder{public MainForm Host;public string path;}
private sealed class ExportDialogHolder2{public Form dialog;}
private sealed partial class ConfigPanel{public ExportDialogHolder2 DialogHolder;public PathHolder PathHolder;public CheckedListBox rows;public HexTextBox output;public Label length;public AnimatedButton copy;public Action<int,bool> update;public Action<string[]> choose;public MetadataRecord profile;public HexTextBox ConfigOutput;public AnimatedButton apply;public AnimatedButton restore;public Action show;
/// <summary>
/// ItemCheck fires before the list's checked state changes, so OnItemChecked hands the index and
/// new value to update. SetSelection reads Arguments by row position, so rows must list Arguments
/// in the same order and count, and passing -1 marks a bulk change rather than one row.
/// </summary>
public void ShowSummary(int index,bool check){output.Text=CommandLineBuilder.JoinRequestedKeys(CommandLineBuilder.Arguments.Where(new RowCheckFilter{handlers=this,dialogState=DialogHolder,session=PathHolder,index=index,check=check}.IsRowChecked).Select(KeyOf));length.Text=R.LengthPrefix()+output.Text.Length+R.LengthSuffix();copy.Enabled=output.Text.Length>0;}public void OnItemChecked(object sender,ItemCheckEventArgs eventArgs){update(eventArgs.Index,eventArgs.NewValue==CheckState.Checked);}public void SetSelection(string[] selection){for(int index=0;index<rows.Items.Count;index++){bool check=Array.IndexOf(selection,CommandLineBuilder.Arguments[index].Key)>=0;rows.SetItemChecked(index,check);}update(-1,false);}public void OnSelectDefaults(object sender,EventArgs eventArgs){choose(new[]{R.DefaultLaunchOption()});}
/// <summary>
/// A clipboard failure is shown in a message dialog owned by the held dialog instead of
/// propagating.
/// </summary>
public void OnSelectAll(object sender,EventArgs eventArgs){choose(new[]{R.ExtraLaunchOption(),R.DefaultLaunchOption()});}public void OnClearSelection(object sender,EventArgs eventArgs){choose(new string[0]);}public void OnCopyClicked(object sender,EventArgs eventArgs){try{Clipboard.SetText(output.Text);}catch(Exception exception){MessageDialog.CreateMessageDialog(DialogHolder.dialog,exception.Message,R.CopyFailedCaption());}}
/// <summary>
/// A missing or empty path shows only the missing-config text and disables both buttons; otherwise
/// the sorted profile values are followed by a blank line and either the no-differences text or the
/// heading and differences. Apply also needs at least one difference, and restore needs the path
/// from ResolveImagePath to exist.
/// </summary>
public void RefreshPreview(){bool present=!string.IsNullOrEmpty(PathHolder.path)&&File.Exists(PathHolder.path);var values=ProfileManager.ReadSettingsFile(PathHolder.path);string differences=ProfileManager.FormatChanges(values,profile.Values);this.ConfigOutput.Text=present?string.Join(Environment.NewLine,profile.Values.OrderBy(NameOf).Select(KeyAndValue))+Environment.NewLine+Environment.NewLine+(differences.Length==0?R.NoDifferencesText():R.DifferencesHeading()+Environment.NewLine+differences):R.ConfigMissingText();apply.Enabled=present&&differences.Length>0;restore.Enabled=present&&File.Exists(CrosshairUtilities.ResolveImagePath(PathHolder.path));}
}
}}
