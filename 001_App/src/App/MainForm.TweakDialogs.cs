/*
 * Builds the modal dialogs and message texts used around setting changes: describing an applied or
 * restored change, re-applying after the live state drifted, picking tweaks, reverting everything,
 * composing a profile, and showing system, log, import and display-mode windows. Each dialog moves
 * its working state into small holder, panel or handler objects whose methods are wired to control
 * and BackgroundWorker events before ShowDialog blocks. Results those handlers leave behind, such
 * as the reboot list, are read after ShowDialog returns. Several dialogs pause Guard while open
 * and set its flag again in a finally block, so the pause is undone even when something throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Text;
using App2;
using TweakGuard;

namespace App {
internal sealed partial class MainForm : Form {
    /// <summary>
    /// Collects up to three parts: the risk text unless it equals the skipped value, an admin
    /// marker when RequiresAdmin is set, and at most one restart marker. For that marker, a
    /// ConfigKey wins over RequiresWindowsRestart, which wins over RequiresRestart. Null parts are
    /// dropped before joining, so a tweak that needs admin and an app restart, with the skipped
    /// risk value, yields exactly two parts and one separator.
    /// </summary>
    private static string JoinFlags(SettingDefinition tweak){
        string separator=StringTable.GetCachedString37();
        return string.Join(separator,new[]{tweak.Risk==StringTable.LoadText576()?null:tweak.Risk,tweak.RequiresAdmin?StringTable.LoadText716():null,tweak.ConfigKey!=null?StringTable.LoadText719():tweak.RequiresWindowsRestart?StringTable.LoadText718():tweak.RequiresRestart?StringTable.LoadText717():null}.Where(IsNotNullText).ToArray());
    }
    /// <summary>
    /// Restore outcomes are first mapped back to Enable or Disable when the recorded value matches
    /// one of the tweak's values. Only an unmatched Restore gets the generic restore text naming
    /// the destination.
    /// </summary>
    internal static string DescribeChange(TweakOutcome outcome){
        var tweak=outcome.Tweak; var action=outcome.Action;
        if(action==TweakAction.Restore){
            if(tweak.ConfigKey!=null){
                // Config-key tweaks compare Record.Before with the string form of each value. If
                // both values print the same, Disable wins because it is checked second.
                if(outcome.Record.Before==Convert.ToString(tweak.EnabledValue))action=TweakAction.Enable;
                if(outcome.Record.Before==Convert.ToString(tweak.DisabledValue))action=TweakAction.Disable;
            } else if(!tweak.PowerSetting){ var currentState=GpuEntry.ParseState(outcome.Record.After); var disabledState=TweakService.GetDisabledRegistryValue(tweak); if(currentState.SameAs(new RegistryState(tweak.EnabledValue,tweak.Kind))) action=TweakAction.Enable; else if(disabledState!=null && currentState.SameAs(disabledState)) action=TweakAction.Disable; }
            if(action==TweakAction.Restore) return StringTable.LoadText720()+outcome.Destination+StringTable.LoadText721();
        }
        // A handful of ids have fixed texts. Any other tweak reuses its Description with trailing
        // periods trimmed and a suffix appended.
        if(action==TweakAction.Enable){
            if(tweak.Id==StringTable.LoadText722()) return StringTable.LoadText723();
            if(tweak.Id==StringTable.LoadText724()) return StringTable.LoadText725();
            if(tweak.Id==StringTable.LoadText726()) return StringTable.LoadText727();
            if(tweak.Id==StringTable.LoadText728()) return StringTable.LoadText729();
            // object.Equals against a boxed int only matches an EnabledValue that is itself an int
            // 1. A long or string 1 falls through to the generic text.
            if(tweak.Id==StringTable.GetCachedString363() && object.Equals(tweak.EnabledValue,1)) return StringTable.LoadText730();
            if(tweak.Id==StringTable.LoadText731()) return StringTable.LoadText732();
            return tweak.Description.TrimEnd('.')+StringTable.LoadText569();
        }
        // Only Disable reaches this point, because Enable returned above and an unresolved Restore
        // returned earlier.
        if(tweak.Id==StringTable.GetCachedString363() && object.Equals(tweak.EnabledValue,1)) return StringTable.LoadText733();
        string disabledEffect;
        // A per-id entry in DisabledTweakEffects overrides both generic disabled texts.
        if(DisabledTweakEffects.TryGetValue(tweak.Id, out disabledEffect)) return disabledEffect;
        if(tweak.PowerSetting) return StringTable.LoadText734()+outcome.Destination+StringTable.LoadText735();
        return StringTable.LoadText736()+outcome.Destination+StringTable.LoadText737()+tweak.Name+StringTable.LoadText721();
    }
    /// <summary>
    /// Runs the request while Guard is paused. If it throws InvalidOperationException, the tweak's
    /// current state is re-read through ApplyTweak with the default journal. The exception is
    /// rethrown unless the observed state really changed within the same scope. If it changed, the
    /// user is asked before the refreshed request runs. A refreshed outcome without a record
    /// returns its Reason, or a fixed text when Reason is null.
    /// </summary>
    private string ApplyWithFallback(IWin32Window owner,TweakOutcome outcome,ElevatedChannel channel){
        // The earlier paused value is kept so that a caller that had already paused Guard still
        // finds it paused afterwards.
        bool guardWasPaused=Guard!=null && Guard.Paused;
        if(Guard!=null) Guard.Paused=true;
        try{
            try{return TweakOperations.ExecuteRequest(outcome,channel);}
            catch(InvalidOperationException){
                var refreshed=TweakApplier.ApplyTweak(outcome.Tweak,RecordJournal.OpenDefault(),outcome.Action);
                // A bare throw rethrows the original exception with its stack, rather than a new
                // one.
                if(refreshed.Observed==outcome.Observed || refreshed.Scope!=outcome.Scope) throw;
                if(refreshed.Record==null) return refreshed.Reason ?? StringTable.LoadText738();
                // Button2 is the default, so pressing Enter declines. Any answer other than Yes
                // returns a text and runs nothing.
                if(MessageDialog.CreateMessageDialog(owner,StringTable.LoadText739()+outcome.Actual+StringTable.LoadText740()+BuildTweakMessage(refreshed),outcome.Tweak.Name,MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2,new[]{refreshed.ActionName,StringTable.LoadText741()})!=DialogResult.Yes) return StringTable.LoadText742();
                return TweakOperations.ExecuteRequest(refreshed,channel);
            }
        } finally { if(Guard!=null) Guard.Paused=guardWasPaused; }
    }
    /// <summary>
    /// Opens the tweak list, whose loading runs on a BackgroundWorker started through the dialog's
    /// Shown handler. After it closes, the page may be released and restart prompts may follow for
    /// the tweaks the handlers queued in state.reboot.
    /// </summary>
    private void ShowTweakPicker(){
        var state=new RebootState(); state.Host=this;
        // The dialog is refused while Guard reports Busy, so two change sessions never overlap.
        if(Guard!=null && Guard.Busy){ MessageDialog.CreateMessageDialog(this,StringTable.LoadText743(),StringTable.LoadText744(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null); return; }
        state.reboot=new List<SettingDefinition>();
        state.changed=false; state.loaded=false;
        // Size is the smaller of a fixed size and two thirds of the working area. A 1280×720 area
        // gives 853×480 instead of 885×526. MinimumSize still forces at least 445×340.
        var area=Screen.FromControl(this).WorkingArea;
        var holder=new RestoreDialogHolder();
        using(holder.dialog=new Form {Text=StringTable.LoadText744(),ClientSize=new Size(Math.Min(885,area.Width*2/3),Math.Min(526,area.Height*2/3)),MinimumSize=new Size(445,340),AutoScaleDimensions=new SizeF(96f,96f),AutoScaleMode=AutoScaleMode.Dpi,BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,MinimizeBox=false}) {
        var handler=new RestoreWorkerHandler {DialogHolder=holder,State=state};
        using(handler.worker=new BackgroundWorker()) {
        var panel=new TweakListPanel {WorkerHandler=handler,DialogHolder=holder,State=state};
        AttachHandleCreated(holder.dialog);
        panel.summary=new Label{Text=StringTable.LoadText745(),Dock=DockStyle.Fill,ForeColor=TextMuted,Margin=new Padding(0,0,0,6),UseCompatibleTextRendering=true,TextAlign=ContentAlignment.MiddleLeft};
        panel.rows=new CheckedListBox {Dock=DockStyle.Fill,BackColor=Panel,ForeColor=TextMain,Margin=Padding.Empty,HorizontalScrollbar=true,CheckOnClick=true,IntegralHeight=false,AccessibleName=StringTable.LoadText746()};
        panel.detail=new HexTextBox {Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,AccessibleName=StringTable.LoadText747(),BackColor=Panel,ForeColor=TextMain,Margin=new Padding(0,8,0,0)};
        // The apply button gets fixed light colors in place of the theme colors the other buttons
        // keep.
        panel.apply=CreateButton(StringTable.GetCachedString748(),194); panel.apply.BackColor=Color.FromArgb(247,246,249); panel.apply.ForeColor=Color.FromArgb(20,20,21);
        panel.mark=CreateButton(StringTable.GetCachedString749(),185); var close=CreateButton(StringTable.LoadText667(),105); close.DialogResult=DialogResult.Cancel;
        // Setting CancelButton lets Escape close the dialog through the Cancel result.
        holder.dialog.CancelButton=close;
        var buttons=new FlowLayoutPanel {Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(0,9,0,0)};
        foreach(var button in new[]{panel.apply,panel.mark,close}) { button.Margin=new Padding(0,0,8,6); buttons.Controls.Add(button); }
        // Four rows: a 52-pixel summary, a list that takes all remaining height, an 85-pixel
        // detail box, and an auto-sized button strip that may wrap.
        var layout=new TableLayoutPanel {Dock=DockStyle.Fill,Padding=new Padding(SectionCardPadding,14,SectionCardPadding,12),ColumnCount=1,RowCount=4};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,85f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(panel.summary,0,0); layout.Controls.Add(panel.rows,0,1); layout.Controls.Add(panel.detail,0,2); layout.Controls.Add(buttons,0,3);
        // Apply and mark start disabled.
        panel.apply.Enabled=panel.mark.Enabled=false; holder.dialog.Controls.Add(layout);
        panel.rows.SelectedIndexChanged+=panel.OnSelectionChanged;
        panel.rows.ItemCheck+=panel.OnItemCheck;
        panel.mark.Click+=panel.OnMarkClicked;
        // The work itself runs in this form's OnLoadTweaksWork, while completion lands on the
        // panel, which owns the list controls.
        handler.worker.DoWork+=OnLoadTweaksWork;
        handler.worker.RunWorkerCompleted+=panel.OnLoaded;
        panel.apply.Click+=panel.OnApplyClicked;
        holder.dialog.FormClosing+=handler.OnClosing;
        holder.dialog.Shown+=handler.OnShown;
        holder.dialog.ShowDialog(this);
        }
        }
        // This runs only after the using blocks have disposed the dialog and worker. A page is
        // released only when something changed and that page is the one currently shown.
        if(state.changed && object.Equals(content.Tag,StringTable.LoadText425())) ReleasePage(StringTable.LoadText425());
        // ApplyTweaks returns at once when none of the queued tweaks needs a restart.
        ApplyTweaks(state.reboot);
    }
    /// <summary>
    /// Asks twice, first refusing while Guard is busy and then asking for confirmation with No as
    /// the default. After that it shows a progress window driven by a worker that reports progress.
    /// </summary>
    internal void ConfirmRevertAll(){
        if(Guard!=null && Guard.Busy){ MessageDialog.CreateMessageDialog(this,StringTable.GetCachedString750(),StringTable.GetCachedString751(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null); return; }
        if(MessageDialog.CreateMessageDialog(this,StringTable.GetCachedString752(),StringTable.GetCachedString753(),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,null)!=DialogResult.Yes) return;
        // Unlike ApplyWithFallback, the finally below sets Paused back to false rather than to its
        // earlier value.
        if(Guard!=null) Guard.Paused=true;
        try{
        var closer=new CloseHandler();
        using(closer.dialog=new Form {Text=StringTable.GetCachedString753(),ClientSize=new Size(690,385),BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent}) {
        var exporter=new ExportWorker {CloseHandler=closer};
        using(exporter.worker=new BackgroundWorker {WorkerReportsProgress=true}) {
        var panel=new ExportPanel {Worker=exporter,CloseHandler=closer,Host=this};
        ApplyDpiScaling(closer.dialog);
        panel.results=new HexTextBox {Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Panel,ForeColor=TextMain,Text=StringTable.GetCachedString754()+Environment.NewLine};
        // Close starts disabled.
        panel.close=CreateButton(StringTable.LoadText667(),130); panel.close.Dock=DockStyle.Bottom; panel.close.Enabled=false; panel.close.Click+=closer.OnClick;
        closer.dialog.Controls.AddRange(new Control[]{panel.results,panel.close});
        closer.dialog.FormClosing+=exporter.OnClosing;
        exporter.worker.DoWork+=exporter.DoWork;
        exporter.worker.ProgressChanged+=panel.OnProgress;
        exporter.worker.RunWorkerCompleted+=panel.OnCompleted;
        closer.dialog.Shown+=exporter.OnShown;
        closer.dialog.ShowDialog(this);
        }}} finally { if(Guard!=null) Guard.Paused=false; }
        // The two cached pages are dropped only after the dialog closes normally. An exception
        // skips this line.
        RemoveCachedPage(StringTable.LoadText425()); RemoveCachedPage(StringTable.LoadText423());
    }
    private void ShowProfileDialog(string path){
        var pathHolder=new PathHolder();
        pathHolder.path=path;
        pathHolder.Host=this;
        pathHolder.path=ReadConfigValue(StringTable.LoadText511());
        var holder=new ExportDialogHolder2();
        using(holder.dialog=new Form {Text=StringTable.GetCachedString755(),ClientSize=new Size(820,611),BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false}) {
        var panel=new ConfigPanel {DialogHolder=holder,PathHolder=pathHolder};
        AddLabel(holder.dialog,StringTable.GetCachedString756(),SectionCardPadding,17,TextMuted,9f);
        var selectDefaults=CreateButton(StringTable.GetCachedString757(),144); selectDefaults.Location=new Point(SectionCardPadding,45); holder.dialog.Controls.Add(selectDefaults);
        var selectAll=CreateButton(StringTable.GetCachedString758(),138); selectAll.Location=new Point(171,45); holder.dialog.Controls.Add(selectAll);
        var clearSelection=CreateButton(StringTable.GetCachedString759(),115); clearSelection.Location=new Point(318,45); holder.dialog.Controls.Add(clearSelection);
        AddLinkLabel(holder.dialog,StringTable.GetCachedString760(),450,53,StringTable.GetCachedString761());
        AddLinkLabel(holder.dialog,StringTable.GetCachedString762(),559,53,StringTable.GetCachedString763());
        panel.rows=new CheckedListBox {Location=new Point(SectionCardPadding,91),Size=new Size(784,84),CheckOnClick=true,BackColor=Panel,ForeColor=TextMain,HorizontalScrollbar=true,Font=FontLoader.GetFontByName(8.7f,StringTable.LoadText442())};
        // One row is added per entry of CommandLineBuilder.Arguments, with the text built by
        // GetPairText.
        panel.rows.Items.AddRange(CommandLineBuilder.Arguments.Select<KeyValuePair<string,string>,object>(GetPairText).ToArray());
        holder.dialog.Controls.Add(panel.rows);
        AddLabel(holder.dialog,StringTable.GetCachedString764(),SectionCardPadding,183,TextMuted,8.5f);
        AddLabel(holder.dialog,StringTable.GetCachedString765(),SectionCardPadding,206,TextMuted,8.5f);
        ApplyDpiScaling(holder.dialog);
        panel.output=new HexTextBox {Location=new Point(SectionCardPadding,231),Width=784,ReadOnly=true,BackColor=Panel,ForeColor=TextMain,Font=FontLoader.GetFontByName(9f,StringTable.LoadText442())};
        holder.dialog.Controls.Add(panel.output);
        panel.length=AddLabel(holder.dialog,StringTable.GetCachedString38(),SectionCardPadding,267,TextMuted,8.5f);
        panel.copy=CreateButton(StringTable.GetCachedString766(),174); panel.copy.Location=new Point(628,262); holder.dialog.Controls.Add(panel.copy);
        // The update and choose delegates point at panel methods, so event handlers and the
        // initial call share one code path.
        panel.update=panel.ShowSummary;
        panel.rows.ItemCheck+=panel.OnItemChecked;
        panel.choose=panel.SetSelection;
        selectDefaults.Click+=panel.OnSelectDefaults;
        selectAll.Click+=panel.OnSelectAll;
        clearSelection.Click+=panel.OnClearSelection;
        panel.copy.Click+=panel.OnCopyClicked;
        // Called once before the dialog is shown, so the output and length fields are filled on
        // first display.
        panel.update(-1,false);
        AddLabel(holder.dialog,StringTable.GetCachedString767(),SectionCardPadding,314,TextMain,11f);
        // The profile must exist before show runs the preview two steps later.
        panel.profile=ProfileManager.CreateDefaultProfile();
        panel.ConfigOutput=new HexTextBox {Location=new Point(SectionCardPadding,343),Size=new Size(784,198),ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BackColor=Panel,ForeColor=TextMain};
        holder.dialog.Controls.Add(panel.ConfigOutput);
        panel.apply=CreateButton(StringTable.GetCachedString768(),200); panel.apply.Location=new Point(SectionCardPadding,556); holder.dialog.Controls.Add(panel.apply);
        panel.restore=CreateButton(StringTable.GetCachedString769(),208); panel.restore.Location=new Point(228,556); holder.dialog.Controls.Add(panel.restore);
        panel.show=panel.RefreshPreview;
        panel.apply.Click+=panel.ApplyProfile;
        panel.restore.Click+=panel.DeleteProfile;
        panel.show();
        holder.dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Restart names are de-duplicated, so two tweaks with the same name prompt once.
    /// ConditionalInvoker receives the confirmation, the restart prompt and RunSystemTool together.
    /// Any exception from them is shown as a message, not propagated.
    /// </summary>
    private void ApplyTweaks(IEnumerable<SettingDefinition> tweaks){
        var confirmation=new NameConfirmation {mainForm=this};
        confirmation.names=tweaks.Where(NeedsRestart).Select(GetName).Distinct().ToArray();
        if(confirmation.names.Length==0) return;
        try{ ConditionalInvoker.InvokeIfAllTrue(confirmation.Confirm,ConfirmRestart,RunSystemTool); }
        catch(Exception ex){ MessageDialog.CreateMessageDialog(this,ex.Message,StringTable.LoadText718(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null); }
    }
    /// <summary>
    /// Returns true only when the user picks OK and GameProcess.IsRunning reports false. A running
    /// process shows a notice and returns false.
    /// </summary>
    private bool ConfirmOverwrite(Form owner,string name){
        if(MessageDialog.CreateMessageDialog(owner,StringTable.GetCachedString770()+name,StringTable.GetCachedString771(),MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,new[]{StringTable.GetCachedString772(),StringTable.LoadText543()})!=DialogResult.OK) return false;
        if(!GameProcess.IsRunning()) return true;
        MessageDialog.CreateMessageDialog(owner,StringTable.GetCachedString773(),StringTable.LoadText533(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);
        return false;
    }
    private void ShowSystemInfo(Form owner){
        var hardware=HardwareInfo.Load();
        var area=Screen.PrimaryScreen.Bounds;
        // The alternate policy text is used only when the GPU string contains both substrings,
        // ignoring case.
        string policy=hardware.Gpu.IndexOf(StringTable.GetCachedString226(),StringComparison.OrdinalIgnoreCase)>=0 && hardware.Gpu.IndexOf(StringTable.GetCachedString774(),StringComparison.OrdinalIgnoreCase)>=0 ? StringTable.GetCachedString776() : StringTable.GetCachedString775();
        // Resolution comes from the primary screen's full bounds, not its working area.
        MessageDialog.CreateMessageDialog(owner,string.Concat(new object[]{StringTable.LoadText434(),hardware.Cpu,StringTable.GetCachedString777(),hardware.Gpu,StringTable.GetCachedString778(),hardware.Ram,StringTable.GetCachedString779(),area.Width,StringTable.GetCachedString780(),area.Height,StringTable.LoadText527(),policy,StringTable.GetCachedString781()}),StringTable.LoadText518(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);
    }
    /// <summary>
    /// The config path is copied into the reader before Shown starts the worker, so the worker
    /// never reads settings itself.
    /// </summary>
    private void ShowConfigLog(){
        var handler=new DialogHandler {mainForm=this};
        using(handler.dialog=new Form {Text=StringTable.LoadText454(),ClientSize=new Size(695,453),BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false}) {
        var reader=new ConfigReadWorker {dialogHandler=handler};
        AddLabel(handler.dialog,StringTable.GetCachedString782(),SectionCardPadding,SectionCardPadding,TextMuted,9.5f);
        ApplyDpiScaling(handler.dialog);
        reader.output=new HexTextBox {Location=new Point(SectionCardPadding,51),Size=new Size(658,339),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Panel,ForeColor=TextMain,Text=StringTable.GetCachedString783()};
        handler.dialog.Controls.Add(reader.output);
        var close=CreateButton(StringTable.GetCachedString784(),158); close.Location=new Point(SectionCardPadding,401);
        close.Click+=handler.OnClick;
        handler.dialog.Controls.Add(close);
        reader.worker=new BackgroundWorker();
        reader.configPath=settings.ConfigPath;
        reader.worker.DoWork+=reader.ReadConfig;
        reader.worker.RunWorkerCompleted+=reader.ShowResult;
        handler.dialog.Shown+=reader.StartWorker;
        handler.dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// handlers.refresh runs once before ShowDialog so the output box is already filled when the
    /// dialog appears.
    /// </summary>
    private void ShowImportDialog(Form owner){
        var holder=new ImportDialogHolder();
        using(holder.dialog=new Form {Text=StringTable.GetCachedString785(),ClientSize=new Size(680,470),BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false}) {
        var handlers=new ImportHandlers {importDialog=holder};
        AddLabel(holder.dialog,StringTable.GetCachedString786(),SectionCardPadding,SectionCardPadding,TextMuted,8.5f);
        ApplyDpiScaling(holder.dialog);
        handlers.output=new HexTextBox {Location=new Point(SectionCardPadding,58),Size=new Size(644,337),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Panel,ForeColor=TextMain};
        holder.dialog.Controls.Add(handlers.output);
        handlers.refresh=handlers.ShowSummary;
        handlers.import=CreateButton(StringTable.GetCachedString787(),177); handlers.import.Location=new Point(SectionCardPadding,411);
        holder.dialog.Controls.Add(handlers.import);
        handlers.import.Click+=handlers.BrowseAndImport;
        handlers.refresh();
        holder.dialog.ShowDialog(owner);
        }
    }
    /// <summary>
    /// Any exception while listing modes or building and showing the dialog is reported in a
    /// message box rather than escaping.
    /// </summary>
    private void ShowOriginalPicker(){
        try{
        var holder=new SettingsDialogHolder();
        using(holder.dialog=new Form {Text=StringTable.GetCachedString788(),ClientSize=new Size(510,195),BackColor=BackgroundColor,ForeColor=TextMain,Font=Font,StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false}) {
        var theme=new ThemeHandlers {settingsDialog=holder};
        AddLabel(holder.dialog,StringTable.GetCachedString789(),SectionCardPadding,19,TextMuted,8.5f);
        theme.choices=new StyledComboBox {Location=new Point(SectionCardPadding,56),Width=296};
        var modes=DisplayModes.GetAvailableModes();
        theme.current=DisplayModes.GetCurrentMode();
        theme.choices.Items.AddRange(modes.Cast<object>().ToArray());
        // Preselects the first mode that IsCurrentTheme accepts. When none matches, the first
        // listed mode is used, and an empty list leaves apply disabled.
        theme.choices.SelectedItem=modes.FirstOrDefault(theme.IsCurrentTheme);
        if(theme.choices.SelectedIndex<0 && theme.choices.Items.Count>0) theme.choices.SelectedIndex=0;
        holder.dialog.Controls.Add(theme.choices);
        var apply=CreateButton(StringTable.GetCachedString790(),172); apply.Location=new Point(322,52);
        holder.dialog.Controls.Add(apply);
        apply.Enabled=theme.choices.Items.Count>0;
        theme.restore=CreateButton(StringTable.LoadText396(),172); theme.restore.Location=new Point(SectionCardPadding,105);
        holder.dialog.Controls.Add(theme.restore);
        // Restore is enabled only when DisplayModes.HasOriginal is set when the dialog opens.
        theme.restore.Enabled=DisplayModes.HasOriginal;
        theme.note=AddLabel(holder.dialog,StringTable.GetCachedString791(),SectionCardPadding,155,TextMuted,8.5f);
        apply.Click+=theme.ApplyTheme;
        theme.restore.Click+=theme.RefreshNote;
        holder.dialog.ShowDialog(this);
        }
        } catch(Exception error) { MessageDialog.CreateMessageDialog(this,error.Message,StringTable.GetCachedString792(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null); }
    }
}
}
