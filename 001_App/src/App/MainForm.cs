/*
 * Builds the utility page and the list pages under it, and supplies the small helpers those pages
 * share. The utility page is a pill strip of six sections over a frame. Each list page is a
 * ResultPanel whose buttons, filters and list events are wired to a per-page context object that
 * keeps that page's state and does its work. Shared helpers append styled controls to a panel's
 * action row, run loads in the background while the panel is disabled, and run an action with its
 * outcome written to the audit log. Section and search requests that arrive before their page
 * exists are stored, then replayed when the page registers its handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;
using TweakGuard;

namespace App {
internal sealed partial class MainForm : Form {
 	/// <summary>
 	/// Set when the utility page and the optimizations list are built. While either is null,
 	/// requests for it are stored instead of sent.
 	/// </summary>
 	private Action<string> utilitySelect,focusUtilityStartup;
 // The run action of AddActionButton for buttons that need none of their own; what such a button
 // does, if anything, is in its Click handler.
 private static readonly Action NoAction=delegate{};
 /// <summary>
 /// Hooked to the utility page's Disposed event, so later requests are stored rather than sent to
 /// disposed controls. It clears both handlers, including the one the optimizations list
 /// registered.
 /// </summary>
 private void ResetUtilityHandlers(object sender,EventArgs e){utilitySelect=null;focusUtilityStartup=null;}
 /// <summary>
 /// Each holds only the latest unhandled request; a newer request overwrites an older one, and the
 /// builder that consumes it sets it back to null.
 /// </summary>
 private string requestedUtilitySection,requestedStartupFocus;
 /// <summary>
 /// Forwards the section to the optimizations list's search if that list is built; otherwise keeps
 /// it until BuildOptimizationsPage replays it.
 /// </summary>
 void RequestStartupFocus(string section) {
 if(focusUtilityStartup!=null){focusUtilityStartup(section);return;}
 requestedStartupFocus=section;
 }
 /// <summary>
 /// Same pattern as RequestStartupFocus; a stored section becomes the first section shown the next
 /// time BuildUtilityPage runs.
 /// </summary>
 void SelectUtilitySection(string section) {
 if(utilitySelect!=null){utilitySelect(section);return;}
 requestedUtilitySection=section;
 }
 internal ScanCoordinator Guard; internal BackgroundPriorityManager ResourceMode; internal PowerStatePoller DeferredOptimization;
 /// <summary>
 /// SectionBodyTop is the y offset of the section pill strip, below the heading and subtitle.
 /// </summary>
 private const Int32 SectionSubtitleTop=73,SectionBodyTop=107,SectionMaxWidth=980;
 private const Int32 SectionSidePadding=28;
 internal const Int32 SectionCardPadding=18,SectionControlGap=8;
 /// <summary>
 /// Takes the attribute value by reference together with its size in bytes, and returns an HRESULT
 /// where zero means success.
 /// </summary>
 [DllImport("dwmapi.dll",EntryPoint="DwmSetWindowAttribute")] private static extern Int32 DwmSetWindowAttribute(IntPtr window,Int32 attribute,ref Int32 value,Int32 size);
 private readonly AppSettings settings;private readonly CrosshairOverlay crosshair;private readonly GammaController gamma;private readonly global::App2.CrosshairOverlayForm overlay;
 private readonly System.Windows.Forms.Panel pageHost;private ContentPage content;private readonly Label footer;private readonly ToolTip textHints;private readonly PillStrip navigation;private readonly System.Collections.Generic.List<SegmentButton> navButtons;private readonly System.Collections.Generic.Dictionary<string,ContentPage> pageCache;private readonly System.Collections.Generic.Dictionary<Control,Int32> pageBaseLeft;
 private global::App2.SystemMonitor systemMonitor;private readonly BackgroundWorker statisticsWorker;private readonly System.Windows.Forms.Timer statisticsTimer;private readonly MotionController motion;private Action<global::App2.SystemSample> overviewUpdater;private long lastPageSwitchMs;private IntPtr previousWindow;private bool hotkeysReady,forceExit;
 private EventHandler layoutChangedHandler;private bool selectingPage;
 private readonly global::App2.TimerResolution timerResolution;private readonly System.Windows.Forms.Timer memoryTimer;private global::App2.MemoryStatus memoryBefore,memoryAfter,memoryLive;private string memoryAction;private bool memoryBusy,memoryUnderPressure,memoryMeasured;
 private int autoCloseVersion;
 private string timerError;private bool gameActive,memoryAutoCompleted,memoryAutoRunning,memoryReadUnavailable;
 private string memoryAutoError;
 private Action gameModeUpdatedHandlers;private Action memoryChanged;private Action pendingSaveAction;
 private Action<string> memoryNoticeHandlers;
 /// <summary>
 /// Builds the column of heading, pill strip and frame, then adds one pill per section. It wires
 /// the strip to the context, registers the navigate handler, opens the requested or first section,
 /// and runs layout once.
 /// </summary>
 private void BuildUtilityPage(){
 string[] sections;
 string selected;
 var context=new LayoutContext();
 context.mainForm=this;
 context.page=content;
 context.column=new CardPanel{BackColor=BackgroundColor};
 AddHeading(StringTable.GetCachedString296(),StringTable.GetCachedString297(),context.column);
 // Moves the second heading part flush with the column's left edge.
 context.page.HeadingParts[1].Left=0;
 context.nav=new PillStrip(motion,true){
 BackColor=BackgroundColor,Location=new System.Drawing.Point(0,SectionBodyTop),
 AccessibleName=StringTable.GetCachedString298()};
 context.frame=CreatePanel(1,1,0,0);
 context.column.Controls.AddRange(new Control[]{context.nav,context.frame});
 context.page.Controls.Add(context.column);
 sections=new[]{StringTable.GetCachedString299(),StringTable.GetCachedString300(),
  StringTable.GetCachedString301(),StringTable.GetCachedString302(),
  StringTable.GetCachedString303(),StringTable.GetCachedString304()};
 // Every section pill is 110 by 34.
 foreach(var section in sections)
 context.nav.AddPill(section,110,34).SolidKeyboardFocus=true;
 // The pane dictionary and show action are set before the strip's selection handler and NavigateTo
 // can be called, so those handlers find them ready.
 context.panes=new System.Collections.Generic.Dictionary<string,Control>();
 context.show=new Action<string>(context.ShowPane);
 context.nav.SelectedIndexChanged+=context.OnNavSelected;
 utilitySelect=new Action<string>(context.NavigateTo);
 // Ties the handler reset to this page's lifetime, so a rebuilt page registers fresh handlers.
 context.page.Disposed+=ResetUtilityHandlers;
 context.layout=new Action(context.LayoutPage);
 context.page.SizeChanged+=context.OnLayoutChanged;
 // With no viewport, only the page's own size changes trigger relayout.
 if(context.page.Viewport!=null)context.page.Viewport.SizeChanged+=context.OnPageResized;
 // The stored request is used once. It is cleared before navigating, and utilitySelect is already
 // set by then, so any new request goes straight to the page.
 selected=requestedUtilitySection??sections[0];
 requestedUtilitySection=null;
 utilitySelect(selected);
 // Layout runs after the first section is selected, so the pane just shown is included.
 context.layout();
 }

 /// <summary>
 /// Launch failures that derive from SystemException are shown in a dialog with the innermost
 /// exception's message. Exceptions of other types propagate to the caller.
 /// </summary>
 private void OpenTarget(
 string target,
 string arguments=""){try{ProcessLauncher.Open(
 target,arguments);}catch(SystemException exception){global::App2.MessageDialog.CreateMessageDialog(this,
 exception.GetBaseException().Message,StringTable.GetCachedString296(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);}}

 /// <summary>
 /// The run action is wrapped in a ButtonClickContext and invoked on Click; pages that handle Click
 /// themselves pass NoAction. Buttons are appended in call order with an 8 pixel gap to the right
 /// and below, and the button is returned so callers can restyle it or add handlers.
 /// </summary>
 private Button AddActionButton(FlowLayoutPanel panel, String text, Int32 width, Action run) {
 var context=new ButtonClickContext();context.run=run;AnimatedButton button=CreateButton(text,width);button.Margin=new Padding(0,0,8,8);button.Click+=context.OnRunInvoked;panel.Controls.Add(button);return button;
 }
 /// <summary>
 /// The top margin of 5, which buttons do not have, lowers the box within the flow row; width is
 /// set explicitly after creation.
 /// </summary>
 private CheckBox AddActionCheckBox(FlowLayoutPanel panel, String text, Boolean isChecked, Int32 width) {
 FlatCheckBox checkBox=CreateCheckBox(text,isChecked,0,0);checkBox.Width=width;checkBox.Margin=new Padding(0,5,8,8);panel.Controls.Add(checkBox);return checkBox;
 }
 /// <summary>
 /// Selects index 0 at once, so at least one value must be passed.
 /// </summary>
 private StyledComboBox AddActionComboBox(FlowLayoutPanel panel, Int32 width, params String[] values) {
 StyledComboBox comboBox=new StyledComboBox{Width=width,Margin=new Padding(0,5,8,8)};comboBox.Items.AddRange(values);comboBox.SelectedIndex=0;panel.Controls.Add(comboBox);return comboBox;
 }
 /// <summary>
 /// A disabled action row means a load is already running, so a second call returns without doing
 /// anything, as does a call on a disposed view. Actions and list are disabled and a status text is
 /// shown. LoadInBackground then reports to the success or failure callback, and context.ready
 /// re-enables the controls.
 /// </summary>
 private void LoadIntoView<T>(ResultPanel view, Func<T> load, Action<T> show) {
 var context=new AsyncLoadContext<T>();context.view=view;context.show=show;
 if(context.view.IsDisposed||!context.view.Actions.Enabled)return;context.view.Actions.Enabled=context.view.List.Enabled=false;context.view.Status.Text=StringTable.GetCachedString305();context.ready=new Action(context.EnableControls);LoadInBackground<T>(context.view,load,new Action<T>(context.OnSucceeded),new Action<Exception>(context.OnFailed));
 }
 /// <summary>
 /// Whatever happens, a result string is produced and appended to the audit log under the data
 /// directory. A ProfileException contributes its message unchanged. A Win32Exception with native
 /// code 1223 gets its own fixed text. Other Win32 errors and all remaining exceptions get a common
 /// prefix plus the message. Exceptions thrown by the logging itself are not caught.
 /// </summary>
 private String RunAndLog(String action, String target, Func<String> run) {
 String result;try{result=run();}catch(ProfileException error){result=error.Message;}catch(System.ComponentModel.Win32Exception error){result=error.NativeErrorCode==1223?StringTable.GetCachedString73():StringTable.GetCachedString36()+error.Message;}catch(Exception error){result=StringTable.GetCachedString36()+error.GetBaseException().Message;}
 AuditLog.Append(settings.DataDirectory,action,target,result);return result;
 }
 /// <summary>
 /// The default button is No, so pressing Enter does not confirm.
 /// </summary>
 private Boolean Confirm(String title, String message) {
 return global::App2.MessageDialog.CreateMessageDialog(this,message,title,MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2,null)==DialogResult.Yes;
 }
 /// <summary>
 /// FilesPage holds the page state. The list is checkable and filled from FileScanner.Categories,
 /// and the page then starts a background folder lookup. Only the first button gets the light
 /// colour scheme.
 /// </summary>
 private Control BuildCleanupPage() {
 var page=new FilesPage();
 page.mainForm=this;
 // Column fractions .31, .23 and .46 add up to 1.00 of the list width.
 page.view=new ResultPanel(new[]{StringTable.GetCachedString306(),StringTable.GetCachedString307(),StringTable.GetCachedString308()},new Single[]{.31f,.23f,.46f},true);
 var scan=AddActionButton(page.view.Actions,StringTable.GetCachedString309(),150,NoAction);
 scan.BackColor=System.Drawing.Color.WhiteSmoke;
 scan.ForeColor=BackgroundColor;
 var repair=AddActionButton(page.view.Actions,StringTable.GetCachedString310(),126,NoAction);
 AddActionButton(page.view.Actions,StringTable.GetCachedString311(),210,ShowProgramsDialog);
 page.system=AddActionButton(page.view.Actions,StringTable.GetCachedString312(),165,NoAction);
 // No plan exists before a scan, so the plan starts null and recycling starts off.
 page.plan=null;page.recycle=false;page.view.List.CheckBoxes=true;
 // Items are added before the check and selection handlers are attached, so the initial check
 // states from ByDefault raise no handler calls.
 page.view.List.Items.AddRange(FileScanner.Categories.Select<CleanupCategory,ListViewItem>(CreateUtilityItem).ToArray());
 page.view.List.ItemCheck+=page.OnItemChecking;
 page.view.List.ItemChecked+=page.OnItemChecked;
 page.view.List.SelectedIndexChanged+=page.OnSelectionChanged;
 // The button starts disabled; only the handlers wired here can enable it later.
 page.system.Enabled=false;page.system.Click+=page.OnOpenFolderClicked;
 page.folder=settings.DataDirectory;page.confirm=new Action(page.OnCleanClicked);
 page.scan=new Action<Boolean>(page.StartScan);
 repair.Click+=page.OnScanClicked;
 scan.Click+=page.OnScanAllClicked;
 page.view.Status.Text=StringTable.GetCachedString313();
 // No failure callback is passed for this lookup.
 LoadInBackground<string[]>(page.view,new Func<string[]>(page.FindFolderMatch),new Action<string[]>(page.OnFolderMatched),null);
 return page.view;
 }
 private static ListViewItem CreateUtilityItem(CleanupCategory category) {
 // A category that opens a system page shows that page in the second column.
 return new ListViewItem(new[]{category.Name,category.NativePage??StringTable.GetCachedString38(),category.Hint}){Tag=category,Checked=category.ByDefault};
 }
 /// <summary>
 /// Shows a modal dialog and disposes it when the dialog closes. The list starts empty and is first
 /// filled from the Shown event, so loading begins once the window is visible. The open button
 /// stays disabled until a selection handler enables it.
 /// </summary>
 private void ShowProgramsDialog() {
 using(var dialog=new Form{Text=StringTable.GetCachedString311(),ClientSize=new Size(720,500),MinimumSize=new Size(520,380),AutoScaleDimensions=new SizeF(96F,96F),AutoScaleMode=AutoScaleMode.Dpi,StartPosition=FormStartPosition.CenterParent,BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,ShowInTaskbar=false})
{var context=new HistoryPageContext();context.Host=this;context.view=new ResultPanel(new[]{StringTable.GetCachedString314(),StringTable.GetCachedString315(),StringTable.GetCachedString316(),StringTable.GetCachedString317(),StringTable.GetCachedString318()},new[]{.34F,.22F,.16F,.12F,.16F},false){Dock=DockStyle.Fill};context.view.Actions.Controls.Add(context.view.Search);
 context.order=AddActionCheckBox(context.view.Actions,StringTable.GetCachedString319(),false,147);
 context.open=AddActionButton(context.view.Actions,StringTable.GetCachedString320(),116,NoAction);var reload=AddActionButton(context.view.Actions,StringTable.GetCachedString321(),112,NoAction);
 context.entries=new InstalledProduct[0];
 context.render=new Action(context.RefreshList);
 context.load=new Action(context.Reload);
 context.open.Enabled=false;context.view.List.SelectedIndexChanged+=context.OnSelectionChanged;context.open.Click+=context.OnUninstallClicked;context.view.Search.TextChanged+=context.OnSearchChanged;context.order.CheckedChanged+=context.OnFilterChanged;reload.Click+=context.OnReloadClicked;
 dialog.Controls.Add(context.view);dialog.Shown+=context.OnReloadRequested;dialog.ShowDialog(this);}}
 /// <summary>
 /// Wires a ResultPanel to an OptimizationPageContext. A mode combo, a name box limited to 80
 /// characters and five action buttons are added. Changing the mode or the panel's visibility
 /// triggers the context's handlers, and those handlers do the loading.
 /// </summary>
 private Control BuildRestorePointsPage() {
 var context=new OptimizationPageContext();context.Host=this;
 // Column fractions .53, .26 and .21 sum to 1.00.
 context.view=new ResultPanel(new[]{StringTable.GetCachedString322(),StringTable.GetCachedString323(),StringTable.GetCachedString318()},new Single[]{.53f,.26f,.21f},false);
 context.mode=AddActionComboBox(context.view.Actions,177,StringTable.GetCachedString324(),StringTable.GetCachedString325());context.name=new HexTextBox{Width=149,MaxLength=80,Margin=new Padding(0,5,8,8),BackColor=Panel,ForeColor=TextMain,AccessibleName=StringTable.GetCachedString326()};
 context.view.Actions.Controls.Add(context.name);
 context.create=AddActionButton(context.view.Actions,StringTable.GetCachedString327(),135,NoAction);context.restore=AddActionButton(context.view.Actions,StringTable.GetCachedString328(),199,ShowBackupNote);AddActionButton(context.view.Actions,StringTable.GetCachedString329(),142,ShowRestoreNote);context.remove=AddActionButton(context.view.Actions,StringTable.GetCachedString330(),129,NoAction);
 context.elevated=AddActionButton(context.view.Actions,StringTable.GetCachedString331(),150,NoAction);
 var show=AddActionButton(context.view.Actions,StringTable.GetCachedString321(),107,NoAction);
 context.showPoints=new Action<DeviceRecord[]>(context.ShowPoints);
 context.elevated.Click+=context.OnShowClicked;
 context.load=new Action<Boolean>(context.SetLoading);
 context.view.List.SelectedIndexChanged+=context.OnSelectionChanged;
 context.create.Click+=context.OnCreateClicked;
 context.remove.Click+=context.OnDeleteClicked;
 show.Click+=context.OnRestoreClicked;
 context.mode.SelectedIndexChanged+=context.OnRefreshClicked;context.view.VisibleChanged+=context.OnVisibleChanged;
 return context.view;
 }
 /// <summary>
 /// Wires a filterable, searchable list to a TweakPageContext. The page registers
 /// focusUtilityStartup, replays any stored search request once and clears it, then calls selection
 /// so the apply and undo buttons start in a state that matches the empty list.
 /// </summary>
 private Control BuildOptimizationsPage() {
 var context=new TweakPageContext();context.Host=this;
 // Column fractions .32, .23, .25 and .2 sum to 1.00.
 context.view=new ResultPanel(new[]{StringTable.GetCachedString332(),StringTable.GetCachedString333(),StringTable.GetCachedString315(),StringTable.GetCachedString334()},new Single[]{.32f,.23f,.25f,.2f},false);
 context.view.Actions.Controls.Add(context.view.Search);
 context.filter=AddActionComboBox(context.view.Actions,151,StringTable.GetCachedString335(),StringTable.GetCachedString336(),StringTable.GetCachedString337(),StringTable.GetCachedString338());
 var refresh=AddActionButton(context.view.Actions,StringTable.GetCachedString321(),109,NoAction);context.apply=AddActionButton(context.view.Actions,StringTable.GetCachedString339(),111,NoAction);context.undo=AddActionButton(context.view.Actions,StringTable.GetCachedString340(),107,NoAction);
 AddActionButton(context.view.Actions,StringTable.GetCachedString341(),171,ShowCleanupNote);
 // Entries and saved records start as empty arrays rather than null, so the render and selection
 // code can run before the first load.
 context.entries=new OptimizationEntry[0];context.saved=new RustCompanion.OptimizationRecord[0];
 context.summary=StringTable.GetCachedString38();
 // Whether the selected entries may be changed is decided by CanChangeEntry.
 context.canChange=new Func<OptimizationEntry,Boolean>(CanChangeEntry);
 context.selection=new Action(context.UpdateButtons);
 context.render=new Action(context.RefreshList);
 context.load=new Action(context.LoadData);
 context.change=new Action<Boolean>(context.ChangeTweak);
 refresh.Click+=context.OnLoadClicked;context.apply.Click+=context.OnDisableClicked;context.undo.Click+=context.OnEnableClicked;context.view.Search.TextChanged+=context.OnRenderRequested;
 context.filter.SelectedIndexChanged+=context.OnSearchChanged;context.view.List.SelectedIndexChanged+=context.OnSelectionChanged;context.view.VisibleChanged+=context.OnVisibleChanged;focusUtilityStartup=new Action<string>(context.ApplySearch);if(requestedStartupFocus!=null){focusUtilityStartup(requestedStartupFocus);requestedStartupFocus=null;}context.selection();
 return context.view;
 }
 /// <summary>
 /// True only for a non-null entry that has a record and whose Category equals one specific string;
 /// null input gives false.
 /// </summary>
 internal static bool CanChangeEntry(OptimizationEntry entry) {
 return entry!=null&&entry.Record!=null&&entry.Category==StringTable.GetCachedString342();
 }
 /// <summary>
 /// Records match when all four fields match; if either record is null the result is false, even
 /// when both are null.
 /// </summary>
 internal static bool IsSameRecord(RustCompanion.OptimizationRecord first, RustCompanion.OptimizationRecord second) {
 return first!=null&&second!=null&&first.Kind==second.Kind&&first.Scope==second.Scope&&first.Target==second.Target&&first.Identity==second.Identity;
 }
 /// <summary>
 /// Wires a list with six columns, a group combo with eight choices and a filter combo with five to
 /// a DriversPage. Data starts empty and unscanned, select sets the initial button states, and
 /// VisibleChanged lets the page load when it is first shown.
 /// </summary>
 private Control BuildDriversPage() {
 var context=new DriversPage();context.Host=this;
 // Column fractions .25, .14, .14, .18, .15 and .14 sum to 1.00.
 context.view=new ResultPanel(new[]{StringTable.GetCachedString343(),StringTable.GetCachedString306(),StringTable.GetCachedString344(),StringTable.GetCachedString345(),StringTable.GetCachedString333(),StringTable.GetCachedString346()},new Single[]{.25F,.14F,.14F,.18F,.15F,.14F},true);
 context.view.Actions.Controls.Add(context.view.Search);
 context.group=AddActionComboBox(context.view.Actions,132,StringTable.GetCachedString347(),StringTable.GetCachedString216(),StringTable.GetCachedString217(),StringTable.GetCachedString218(),StringTable.GetCachedString219(),StringTable.GetCachedString222(),StringTable.GetCachedString221(),StringTable.GetCachedString223());
 context.filter=AddActionComboBox(context.view.Actions,139,StringTable.GetCachedString348(),StringTable.GetCachedString192(),StringTable.GetCachedString193(),StringTable.GetCachedString195(),StringTable.GetCachedString194());
 var load=AddActionButton(context.view.Actions,StringTable.GetCachedString349(),156,NoAction);
 context.install=AddActionButton(context.view.Actions,StringTable.GetCachedString350(),143,NoAction);context.install.BackColor=System.Drawing.Color.WhiteSmoke;context.install.ForeColor=BackgroundColor;context.all=AddActionButton(context.view.Actions,StringTable.GetCachedString351(),132,NoAction);context.supplier=AddActionButton(context.view.Actions,StringTable.GetCachedString352(),152,NoAction);AddActionButton(context.view.Actions,StringTable.GetCachedString353(),144,()=>ShowDriverDialog(true));
 context.data=new DriverUpdate[0];
 context.scanned=false;
 context.select=new Action(context.UpdateButtons);
 context.render=new Action(context.RenderList);
 context.load=new Action<Boolean>(context.LoadDrivers);
 context.update=new Action<DriverUpdate[]>(context.RunUpdates);
 context.supplier.Click+=context.OpenSelectedLink;load.Click+=context.OnLoadRequested;context.install.Click+=context.OnSelectionChanged;context.all.Click+=context.ShowAvailableUpdates;
 context.view.Search.TextChanged+=context.OnSearchChanged;context.group.SelectedIndexChanged+=context.OnGroupChanged;context.filter.SelectedIndexChanged+=context.OnFilterChanged;context.view.List.SelectedIndexChanged+=context.OnSelectAllRequested;context.view.VisibleChanged+=context.AutoLoadIfEmpty;
 context.select();
 return context.view;
 }
 /// <summary>
 /// Unlike the other pages, the refresh button calls controller.load directly through
 /// AddActionButton's run action, not through a Click handler. Rows start as an empty array until
 /// the first load.
 /// </summary>
 private Control BuildPackagesPage() {
 var controller=new PackageListController();controller.Owner=this;
 // Column fractions .2, .19, .24 and .37 sum to 1.00.
 controller.view=new ResultPanel(new[]{StringTable.GetCachedString318(),StringTable.GetCachedString354(),StringTable.GetCachedString355(),StringTable.GetCachedString356()},new Single[]{.2F,.19F,.24F,.37F},false);
 controller.view.Actions.Controls.Add(controller.view.Search);
 controller.rows=new string[0][];
 controller.render=new Action(controller.RefreshList);
 controller.load=new Action(controller.LoadRows);
 AddActionButton(controller.view.Actions,StringTable.GetCachedString321(),109,controller.load);controller.view.Search.TextChanged+=controller.OnRenderRequested;
 controller.view.List.SelectedIndexChanged+=controller.ShowDetail;
 controller.view.VisibleChanged+=controller.OnVisibleLoad;return controller.view;
 }
 /// <summary>
 /// Maps a raw status string to a display label. Several raw values share a label: two map to one
 /// label and four to another. Null or any value not listed gives null.
 /// </summary>
 internal static String MapStatusLabel(String status) {
 if(status==null)return null;
 if(status==StringTable.GetCachedString357()||status==StringTable.GetCachedString358())return StringTable.GetCachedString369();
 if(status==StringTable.GetCachedString359()||status==StringTable.GetCachedString360()||status==StringTable.GetCachedString361()||status==StringTable.GetCachedString362())return StringTable.GetCachedString77();
 if(status==StringTable.GetCachedString363())return StringTable.GetCachedString370();
 if(status==StringTable.GetCachedString364())return StringTable.GetCachedString182();
 if(status==StringTable.GetCachedString365())return StringTable.GetCachedString371();
 if(status==StringTable.GetCachedString366())return StringTable.GetCachedString372();
 if(status==StringTable.GetCachedString367())return StringTable.GetCachedString373();
 if(status==StringTable.GetCachedString368())return StringTable.LoadText374();
 return null;
}
 /// <summary>
 /// A status counts as known when it has a label or equals one of seven further raw values that
 /// have no label of their own.
 /// </summary>
 internal static Boolean IsKnownStatus(String status) {
 return MapStatusLabel(status)!=null||status==StringTable.LoadText375()||status==StringTable.LoadText376()||status==StringTable.LoadText377()||status==StringTable.LoadText378()||status==StringTable.LoadText379()||status==StringTable.LoadText380()||status==StringTable.LoadText381();
 }
 }
}
