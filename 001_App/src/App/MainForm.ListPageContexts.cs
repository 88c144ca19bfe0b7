/*
 * Each nested class here holds one page's controls, loaded data and delegates such as render,
 * load, selection and change, which the event handlers forward to. Loading follows one pattern:
 * Host.LoadIntoView runs a loader function for a view and hands its result to a callback, which
 * stores the data and redraws the list. Actions that change something ask Host.Confirm first, run
 * the work through Host.RunAndLog, then show the returned text and usually reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RustCompanion;
using TweakGuard;
using App2;
using static App.Text.StringTable;
namespace App;
internal sealed partial class MainForm:Form
{
private sealed partial class FilesPage
{
private sealed partial class CleanupState
{
/// <summary>
/// Builds a row label of category name, separator and the summed size of all current files in that
/// category. A category whose files are 1,000 and 2,000 bytes passes 3,000 to FormatSize; a
/// category with no files sums to 0.
/// </summary>
public string BuildRowText(ListViewItem ba)
{
var bc=ba.Text;
var bb=bc+GetCachedString37()+FileScanner.FormatSize(this.current.Files.Where(ld=>ld.Category==bc).Sum(ld=>ld.Bytes));
// The row whose text equals this cached string shows the recycle-bin total in place of the
// per-category sum.
if(ba.Text==GetCachedString178())bb=bc+GetCachedString37()+FileScanner.FormatSize(this.current.RecycleBytes);
return bb;
}
/// <summary>
/// Passes FormatTotal to the host's RunAndLog as the work, labelled with the cleanup action name,
/// and returns RunAndLog's result.
/// </summary>
public string BuildSummary()=>Page.mainForm.RunAndLog(GetCachedString299(),CleanupActionName(),FormatTotal);
public void ShowDetail(string ba)
{
Page.view.Status.Text=CleanupDoneAt()+DateTime.Now.ToString(GetCachedString105());
// Each note is appended after its own cached prefix; with no notes the detail is just the given
// text.
Page.view.Detail.Text=ba+string.Concat(this.current.Notes.Select(ld=>GetCachedString131()+ld));
return;
}
public string FormatTotal()=>FileScanner.BuildReport(this.current,this.UseRecycleBin,this.owner).ToString();
}
/// <summary>
/// Holds the page, the selected ids and a start flag; CreatePlan is meant as a loader and ShowPlan
/// as the callback for its result.
/// </summary>
private sealed class PlanRenderer
{
public FilesPage Page;
public HashSet<string> ids;
public bool start;
public ScanResult CreatePlan()=>FileScanner.Scan(this.Page.folder,this.ids);
public void ShowPlan(ScanResult ba)
{
// The plan is stored on the page before rendering, so it is already set when confirm is invoked at
// the end.
this.Page.plan=ba;
this.Page.view.Status.Text=PlanStatusPrefix()+ba.Files.Count+PlanRecycleLabel()+ba.RecycleItems+GetCachedString37()+FileScanner.FormatSize(ba.Bytes);
// One line per category with its file count and total size, followed by the scan notes as extra
// lines.
this.Page.view.Detail.Text=string.Join(Environment.NewLine,ba.Files.GroupBy(ld=>ld.Category).Select(le=>le.Key+GetCachedString37()+le.Count()+GetCachedString37()+FileScanner.FormatSize(le.Sum(lf=>lf.Bytes))).Concat(ba.Notes));
// At most 50 paths are listed and the header shows that capped count, so a plan of 120 files lists
// and reports 50.
if(ba.Files.Any())this.Page.view.Detail.AppendText($"{PlanFilesHeader()}{Math.Min(50,ba.Files.Count)}{PlanFilesHeaderEnd()}{string.Join(Environment.NewLine,ba.Files.Take(50).Select(ld=>ld.Path))}");
if(ba.RecycleItems>0)this.Page.view.Detail.AppendText($"{PlanRecycleHeader()}{ba.RecycleItems}{PlanRecycleSize()}{FileScanner.FormatSize(ba.RecycleBytes)}");
// With start set, confirmation follows immediately after the plan is shown.
if(this.start)this.Page.confirm.Invoke();
return;
}
}
}
/// <summary>
/// Lists installed products; SetEntries stores a loaded array and calls render, and the event
/// handlers only forward to the render and load delegates.
/// </summary>
private sealed class HistoryPageContext
{
public ResultPanel view;
public System.Windows.Forms.CheckBox order;
public Button open;
public InstalledProduct[] entries;
public Action render;
public Action load;
public MainForm Host;
public void RefreshList()
{
var bb=this.entries.Where(MatchesFilter);
// Products with unknown size sort as -1 and so come last; with the box unchecked the filtered
// entries keep their loaded order.
if(this.order.Checked)bb=bb.OrderByDescending(ld=>ld.Bytes==null ? -1 : ld.Bytes.Value);
this.view.SetItems(bb.Select(ld=>new ListViewItem(new[]{ld.Name,ld.Publisher,ld.Version,ld.Bytes==null ? UnknownValue() : FileScanner.FormatSize(ld.Bytes.Value),ld.Date}){Tag=ld}));
// Status counts every loaded entry, not only the filtered rows, and unknown sizes add 0 to the
// total.
this.view.Status.Text=ProductsCountPrefix()+this.entries.Length+ProductsTotalLabel()+FileScanner.FormatSize(this.entries.Sum(ld=>ld.Bytes ?? 0))+ProductsTotalSuffix();
return;
}
public void Reload()=>Host.LoadIntoView(view,InstalledProduct.GetInstalled,new Action<InstalledProduct[]>(SetEntries));
public void OnSelectionChanged(object ba,EventArgs bb)
{
var bc=view.GetSelectedTag<InstalledProduct>();
open.Enabled=bc!=null;
view.Detail.Text=bc==null ? GetCachedString38() : bc.Name+GetCachedString131()+(bc.Product==null ? ProductUnknownNote() : ProductKnownNote());
return;
}
public void OnUninstallClicked(object ba,EventArgs bb)
{
var bc=view.GetSelectedTag<InstalledProduct>();
// Built before the check but run only after the user confirms; it uses the captured selection.
var bf=new Func<string>(delegate
{
ProcessLauncher.Uninstall(bc);
return UninstallStarted();
});
// Does nothing when no product is selected or the user declines.
if(bc==null || !Host.Confirm(UninstallTitle(),UninstallPromptStart()+bc.Name+ConfirmQuestionEnd()))return;
view.Detail.Text=Host.RunAndLog(GetCachedString299(),bc.Name,bf);
return;
}
public void OnSearchChanged(object ba,EventArgs bb)=>render();
public void OnFilterChanged(object ba,EventArgs bb)=>render();
public void OnReloadClicked(object ba,EventArgs bb)=>load();
public void OnReloadRequested(object ba,EventArgs bb)=>load();
public bool MatchesFilter(InstalledProduct ba)=>this.view.Matches(new[]{ba.Name,ba.Publisher,ba.Version});
public void SetEntries(InstalledProduct[] ba)
{
entries=ba;
render();
return;
}
}
/// <summary>
/// Shows either device records or journal and snapshot entries, chosen by the mode combo box; load
/// takes true for the journal view.
/// </summary>
private sealed class OptimizationPageContext
{
public ResultPanel view;
public StyledComboBox mode;
public HexTextBox name;
public Button create;
public Button restore;
public Button remove;
public Button elevated;
public Action<DeviceRecord[]> showPoints;
public Action<bool> load;
public MainForm Host;
public void ShowPoints(DeviceRecord[] ba)
{
view.SetItems(ba.Select(ld=>new ListViewItem(new[]{ld.Name,ld.TypeName,ld.DisplayDate}){Tag=ld}));
// Registry state is read again on every render and appended to the count.
view.Status.Text=PointsCountPrefix()+ba.Length+GetCachedString37()+DeviceRecord.ReadRegistryState();
view.Detail.Text=PointsHint();
}
public void OnShowClicked(object ba,EventArgs bb)=>Host.LoadIntoView(view,DeviceRecord.LoadExportedEntries,showPoints);
public void SetLoading(bool ba)
{
// Loading the journal view disables name, create, restore and elevated; remove starts disabled in
// both views until a selection enables it.
this.name.Enabled=this.create.Enabled=this.restore.Enabled=this.elevated.Enabled=!ba;
this.remove.Enabled=false;
if(!ba)
{
Host.LoadIntoView(view,DeviceRecord.QueryEntries,showPoints);
}
else
{
// The config path is read here and captured by the loader below.
var configured=Host.settings.ConfigPath;
// Journal entries are tagged with the entry itself, snapshots with the config file path; snapshots
// are added only when an install is found and the path is non-empty.
Host.LoadIntoView(view,()=>{var items=new List<ListViewItem>();var builtIn=RecordJournal.OpenDefault().Entries;items.AddRange(builtIn.Select(ld=>new ListViewItem(new[]{ld.Name,JournalSource(),ld.Batch==null ? UnknownValue() : HasBatchValue()}){Tag=ld}));var script=Install.FindByPath(configured);var path=script==null ? null : script.FindConfigFile(LoadText511());if(!string.IsNullOrEmpty(path))items.AddRange(SnapshotStore.ListSnapshots(path).Select(ld=>new ListViewItem(new[]{ld.ToString(),LoadText511(),SnapshotKind()}){Tag=path}));return items;},new Action<List<ListViewItem>>(ShowLoadedPoints));
}
}
public void OnSelectionChanged(object ba,EventArgs bb)
{
var bc=view.GetSelectedTag<DeviceRecord>();
remove.Enabled=bc!=null;
// With no record selected the previous detail text stays.
if(bc==null)return;
view.Detail.Text=bc.Name+PointIdLabel()+bc.Id+GetCachedString37()+bc.DisplayDate;
}
public void OnCreateClicked(object ba,EventArgs bb)
{
// Trimmed first, so a name of only spaces counts as empty.
var title=this.name.Text.Trim();
var bf=new Func<string>(delegate
{
return Host.RunAndLog(GetCachedString300(),title,()=>DeviceRecord.RunCommand(title));
});
// Shows the result in a dialog, then reloads the device record view.
var bc=new Action<string>(ld=>{MessageDialog.CreateMessageDialog(Host,ld,CreatePointTitle(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);this.load(false);});
if(title.Length==0)
{
view.Detail.Text=PointNameRequired();
name.Focus();
return;
}
Host.LoadIntoView(view,bf,bc);
}
public void OnDeleteClicked(object ba,EventArgs bb)
{
var bc=view.GetSelectedTag<DeviceRecord>();
var bf=new Action<string>(ld=>{MessageDialog.CreateMessageDialog(Host,ld,DeletePointTitle(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);this.load(false);});
if(bc==null || !Host.Confirm(DeletePointTitle(),$"{DeletePointPromptStart()}{bc.Name}{DeletePointPromptDate()}{bc.DisplayDate}{QuestionEnd()}"))return;
// The record's ComputeSignature is passed as the work that RunAndLog runs.
Host.LoadIntoView(view,()=>Host.RunAndLog(GetCachedString300(),$"{DeletePointAction()}{bc.Name}{LoadText430()}",bc.ComputeSignature),bf);
}
/// <summary>
/// Index 1 of the mode box loads the journal view; any other index loads device records.
/// </summary>
public void OnRestoreClicked(object ba,EventArgs bb)=>load(mode.SelectedIndex==1);
public void OnRefreshClicked(object ba,EventArgs bb)=>load(mode.SelectedIndex==1);
public void OnVisibleChanged(object ba,EventArgs bb)
{
// Loads only when the page becomes visible with an empty list, so returning to a filled page does
// not reload.
if(view.Visible && view.List.Items.Count==0)load(mode.SelectedIndex==1);
return;
}
public void ShowLoadedPoints(List<ListViewItem> ba)
{
view.SetItems(ba);
view.Status.Text=RecordsCountPrefix()+ba.Count;
view.Detail.Text=RecordsHint();
}
}
/// <summary>
/// Lists tweak entries with saved records and a summary; SetData stores the loader's tuple and
/// calls render.
/// </summary>
private sealed class TweakPageContext
{
public ResultPanel view;
public StyledComboBox filter;
public Button apply;
public Button undo;
public OptimizationEntry[] entries;
public OptimizationRecord[] saved;
public string summary;
public Func<OptimizationEntry,bool> canChange;
public Action selection;
public Action render;
public Action load;
public Action<bool> change;
public MainForm Host;
public void UpdateButtons()
{
var at=view.GetSelectedTag<OptimizationEntry>();
bool au=at!=null && at.ActualEnabled;
this.apply.Enabled=this.canChange(at);
// Undo also requires a saved record that matches the selected entry's record.
this.undo.Enabled=this.canChange(at) && saved.Any(aw=>MainForm.IsSameRecord(aw,at.Record));
// No selection gives the default label; a currently enabled entry offers turning off, otherwise
// the other label.
this.apply.Text=at==null ? GetCachedString339() : au ? TurnOffLabel() : LoadText394();
if(at!=null)this.view.Detail.Text=(canChange(at) ? ChangeableNote() : LockedNotePrefix()+at.Category)+Environment.NewLine+at.Detail;
return;
}
public void RefreshList()
{
view.SetItems(entries.Where(MatchesFilter).Select(ld=>new ListViewItem(new[]{ld.Name,ld.Source,ld.Publisher ?? UnknownPublisher(),ld.State}){Tag=ld}));
view.Status.Text=ShownCountPrefix()+view.List.Items.Count+ShownOfLabel()+entries.Length+GetCachedString37()+summary;
// Selection state is recomputed because the list items were just replaced.
selection();
return;
}
public void LoadData()
{
// Takes the scanner's first option list and first note, plus the journal entries, as one tuple.
Host.LoadIntoView(view,()=>{var scanner=new GpuEntry();scanner.Scan();return Tuple.Create(scanner.Options[0].ToArray(),RecordJournal.OpenDefault().Entries,scanner.Notes[0]);},new Action<Tuple<OptimizationEntry[],OptimizationRecord[],string>>(SetData));
return;
}
public void ChangeTweak(bool restore)
{
string action=null;
OptimizationEntry at=view.GetSelectedTag<OptimizationEntry>();
if(!canChange(at))return;
if(restore)action=RestoreActionLabel();
else action=at.ActualEnabled?TurnOffLabel():LoadText394();
// Adds an admin note to the prompt when the record needs elevation and the process is not
// elevated.
string am=GpuEntry.RequiresElevation(at.Record) && !ElevationHelper.IsElevated ? AdminRequiredNote() : GetCachedString38();
if(!Host.Confirm(GetCachedString301(),$"{action}{ActionSubjectSeparator()}{at.Name}{ConfirmQuestionEnd()}{am}"))return;
var bm=new Action<string>(d=>{MessageDialog.CreateMessageDialog(Host,d,GetCachedString301(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);load();});
// The callback shows the result dialog and then reloads the whole list.
Host.LoadIntoView(view,()=>Host.RunAndLog(GetCachedString301(),action+ActionNameSeparator()+at.Name,()=>TweakOperations.ApplyTweak(at.Record,restore)),bm);
}
public void OnLoadClicked(object ba,EventArgs bb)=>load();
public void OnDisableClicked(object ba,EventArgs bb)=>change(false);
public void OnEnableClicked(object ba,EventArgs bb)=>change(true);
public void OnRenderRequested(object ba,EventArgs bb)=>render();
public void OnSearchChanged(object ba,EventArgs bb)=>render();
public void OnSelectionChanged(object ba,EventArgs bb)=>selection();
public void OnVisibleChanged(object ba,EventArgs bb)
{
// Loads on first show while no entries exist, so entries must be set before the page becomes
// visible.
if(view.Visible && entries.Length==0)load();
return;
}
public void ApplySearch(string ft)
{
// Resets the filter to index 0 so the search is not hidden by a state filter.
filter.SelectedIndex=0;
view.Search.Text=ft;
}
/// <summary>
/// Index 0 shows all, index 3 shows only entries that cannot be changed, indices 1 and 2 match
/// State against the filter's text. At index 3 a changeable entry falls to the last line and is
/// rejected.
/// </summary>
public bool MatchesFilter(OptimizationEntry ba)
{
if(!view.Matches(new[]{ba.Name,ba.Source,ba.Publisher,ba.Detail}))return false;
if(filter.SelectedIndex==0)return true;
if(filter.SelectedIndex==3 && !canChange(ba))return true;
return filter.SelectedIndex<3 && ba.State==filter.Text;
}
public void SetData(Tuple<OptimizationEntry[],OptimizationRecord[],string> ba)
{
entries=ba.Item1;
saved=ba.Item2;
summary=ba.Item3;
render();
}
}
private sealed partial class DriversPage
{
public ResultPanel view;
public StyledComboBox group;
public StyledComboBox filter;
public Button install;
public Button all;
public Button supplier;
public DriverUpdate[] data;
public bool scanned;
public Action select;
public Action render;
public Action<bool> load;
public Action<DriverUpdate[]> update;
public MainForm Host;
public void UpdateButtons()
{
var bk=this.view.List.SelectedItems.Cast<ListViewItem>().Select(GetItemRecord).ToArray();
var bd=bk.FirstOrDefault();
// Install needs at least one selection, update info on all of them, and for multiple selections
// none marked Windows-only.
this.install.Enabled=bk.Length>0 && bk.All(HasUpdateInfo) && (bk.Length==1 || bk.All(IsNotWindowsOnly));
this.all.Enabled=this.data.Any(HasCompatibleUpdate);
// Resolved from the first selected record, which is null when nothing is selected.
var bc=DriverCatalog.ResolveInstallerPath(bd);
this.supplier.Enabled=bk.Length==1 && bc!=null;
// Shows an update title if present, otherwise whether a check found nothing or has not run; the
// supplier is named as Windows Update when the path starts with the prefix, else by the
// installer's file name.
if(bd!=null)view.Detail.Text=bd.Name+GetCachedString37()+bd.Vendor+DriverVersionLabel()+bd.Version+GetCachedString37()+bd.Hardware.FirstOrDefault()+GetCachedString131()+(bd.Update==null ? bd.Checked ? NoUpdateFound() : NotCheckedYet() : bd.Update.Title+UpdateAvailableSuffix()+(bd.Update.NeedsWindows ? RequiresWindowsUpdateNote() : GetCachedString38()))+(bc==null ? GetCachedString38() : SupplierLabel()+(bc.StartsWith(WindowsUpdatePrefix(),StringComparison.Ordinal) ? WindowsUpdateName() : Path.GetFileNameWithoutExtension(bc)+LoadText569()));
return;
}
public void RenderList()
{
view.SetItems(data.Where(MatchesFilters).Select(ToListViewItem));
// Counts all drivers and those with update details, not just the filtered rows, and adds a note
// until a scan has run.
view.Status.Text=DriversCountPrefix()+data.Length+DriverUpdatesLabel()+data.Count(HasUpdateDetails)+(scanned ? GetCachedString38() : NotScannedNote());
select();
return;
}
public void LoadDrivers(bool ba)
{
// The loader object carries the page and the flag, so LoadScan and ApplyScan share them.
var bb=new ScanLoader();
bb.owner=this;
bb.updates=ba;
Host.LoadIntoView(view,bb.LoadScan,new Action<DriverUpdate[]>(bb.ApplyScan));
}
}
}
