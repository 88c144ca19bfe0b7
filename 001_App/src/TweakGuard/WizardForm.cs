/*
 * Runs a five-step modal wizard that finds optimization entries, lets the user pick which to
 * change, and then applies or rolls them back on a background worker. The `scan` worker loads the
 * grouped entries into `inventory`: `Options` and `Notes` are indexed by step. Checkbox edits
 * record the user's picks in the shared `chosen` set. `Render` is the central refresh: it sets the
 * heading, help text and links, then calls `Rebuild` for the list and `UpdateCommands` for the
 * buttons. On the last step, `StartApply` turns `chosen` into records for the `operation` worker.
 * `OperationFinished` then enables retry of failed records or rollback.
 */
using System;
using System.    Collections.    Generic;
using System.  ComponentModel;
using System.  Diagnostics;
using System.        Drawing;
using System.              IO;
using System.         Linq;
using System.  Management;
using System.      Runtime.   InteropServices;
using System.         Threading;
using System.     Windows.Forms;
using App;
using App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    internal sealed partial class WizardForm:Form
    {public bool RanOperation{get;private set;}
        private readonly Label heading=new Label(),help=new Label();
        /// <summary>
        /// One state per step, sized from `Titles`, passed to `stepProgress` so it can show which
        /// steps were completed or skipped.
        /// </summary>
        private readonly StepState[]visited=new StepState[Titles.Length];
        private readonly StepIndicator stepProgress;
        private readonly TextBox filter=new HexTextBox();
        private readonly StyledComboBox stateFilter=new StyledComboBox();
        private readonly TableLayoutPanel filters=new TableLayoutPanel();
        private readonly ListView list;
        private readonly ColumnListPanel grid;
        private readonly FlowLayoutPanel footer;
        /// <summary>
        /// Toggles `showConfigKeys`, which `Rebuild` reads when choosing what the detail box shows
        /// on step 2.
        /// </summary>
        private readonly Button configDetails=CreateButton(StringTable.ShowConfigKeysText(),190);
        private readonly TextBox detail=new HexTextBox(),results=new HexTextBox();
        private readonly FlowLayoutPanel links=new FlowLayoutPanel();
        private readonly TableLayoutPanel layout=new TableLayoutPanel();
        private readonly Button back=CreateButton(StringTable.BackText()),skip=CreateButton(StringTable.SkipText(),112),next=CreateButton(StringTable.NextText(),174),
            rollback=CreateButton(StringTable.RollbackText(),124),stop=CreateButton(StringTable.StopText(),112),retry=CreateButton(StringTable.RetryFailedText(),154);
        private readonly SlimProgressBar progress=new SlimProgressBar{AccessibleName=StringTable.ProgressAccessibleName()};
        /// <summary>
        /// `scan` tells three kinds of request apart by argument type: none for the first load, a
        /// bool for a system rescan, and a string for a new config path. `operation` reports
        /// progress and can be cancelled.
        /// </summary>
        private readonly BackgroundWorker scan=new BackgroundWorker(),
            operation=new BackgroundWorker{WorkerReportsProgress=true,WorkerSupportsCancellation=true};
        /// <summary>
        /// The meaning of membership depends on the step. On steps 0 and 1 an entry is here when
        /// its state should flip from `ActualEnabled`. On later steps an entry is here when it
        /// should be applied.
        /// </summary>
        private readonly HashSet<OptimizationEntry>chosen=new HashSet<OptimizationEntry>();
        /// <summary>
        /// Install path passed to `GpuEntry.Load` and `Install.VerifyInstallPath`;
        /// `ChooseRustInstall` replaces it and rescans.
        /// </summary>
        private string config;
        private readonly Action<IWin32Window> showBenchmark;
        private readonly PowerStatePoller deferred;
        /// <summary>
        /// Changes the window title, the step-4 heading and the `GpuEntry.Load` call.
        /// </summary>
        private readonly bool maximum;
        private readonly Func<IWin32Window,string>chooseRust;
        /// <summary>
        /// Null until the first scan succeeds; most of `Render`, `Rebuild` and `UpdateCommands`
        /// branch on this.
        /// </summary>
        private GpuEntry inventory;
        /// <summary>
        /// `historyReady` is true only when the first load read the rollback state without error;
        /// `StartApply` refuses to run without it.
        /// </summary>
        private bool historyReady,hasRollback;
        /// <summary>
        /// Records the last apply reported as failed; the retry button resubmits exactly these.
        /// </summary>
        private RustCompanion.OptimizationRecord[]failed=new RustCompanion.OptimizationRecord[0];
        /// <summary>
        /// Current step, 0 to 4; `Advance` never moves it past 4.
        /// </summary>
        private int step;
        /// <summary>
        /// `binding` mutes the `ItemCheck` handler while `Rebuild` sets checkboxes in code.
        /// `finished` swaps the list for the results box. `closing` makes late scan completions do
        /// nothing.
        /// </summary>
        private bool binding,finished,closing,showConfigKeys;
        private string scanError,historyError;
        private static readonly Color Background=Color.FromArgb(12,12,12),Surface=Color.FromArgb(23,23,23),Ink=Color.FromArgb(245,245,245),Muted=Color.FromArgb(180,180,180);
        /// <summary>
        /// Five titles; index 4 is the apply step, and the length also sizes `visited`.
        /// </summary>
        private static readonly string[]Titles=new[]{StringTable.FirstStepTitle(),StringTable.GetCachedString303(),StringTable.ConfigStepTitle(),StringTable.GpuStepTitle(),StringTable.ApplyStepTitle()};
        [DllImport("dwmapi.dll")]private static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
        /// <summary>
        /// u is the config path, v the benchmark callback, w an optional poller, x the maximum
        /// mode, y an optional install chooser, z sets `Economical` on the motion controller.
        /// </summary>
        public WizardForm(string u,Action<IWin32Window>v,PowerStatePoller w=null,bool x=false,Func<IWin32Window,string>y=null,bool z=false)
        {
            config=u;showBenchmark=v;deferred=w;maximum=x;chooseRust=y;
            Text =x ? StringTable.MaximumWizardTitle() : StringTable.WizardTitle();AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(760,604);MinimumSize=new Size(575,504);
            BackColor =Background;ForeColor =Ink;Font=FontLoader.GetFontByName(9.0F,StringTable.LoadText442());StartPosition=FormStartPosition.CenterParent;ShowInTaskbar =false;MinimizeBox =false;MaximizeBox =false;
            layout.Dock=DockStyle.Fill;layout.ColumnCount=1;layout.RowCount=9;layout.Padding=new Padding(20,14,20,12);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            // The motion controller is owned by this form and disposed with it.
            var motion=new MotionController(this){Economical=z};Disposed+=delegate{motion.Dispose();};
            stepProgress=new StepIndicator(motion,Titles){Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Background};
            // Nine rows: step indicator, heading, help, filters, list area (the one percent row,
            // taking the leftover space), detail, links, progress and footer. `Render` divides row
            // 0's current height by 68 to get the DPI scale for rows 3 and 5.
            foreach (var height in new[]{68,39,53,33,0,75,31,17,42})layout.RowStyles.Add(height==0 ? new RowStyle(SizeType.Percent,100F) :new RowStyle(SizeType.Absolute,height));
            StyleLabel(heading,21,StringTable.LoadText600());
            StyleLabel(help,9,StringTable.LoadText442());help.ForeColor =Muted;
            StyleTextBox(filter);StyleTextBox(detail);StyleTextBox(results);filter.AccessibleName=StringTable.FilterAccessibleName();
            // Four filter choices; index 0 is the default, and `Advance` resets to it on each step
            // change.
            stateFilter.Dock=DockStyle.Fill;stateFilter.Items.AddRange(new object[]{StringTable.LoadText579(),StringTable.GetCachedString336(),StringTable.GetCachedString337(),StringTable.StateFilterSelectedText()});stateFilter.SelectedIndex=0;
            filters.Dock=DockStyle.Fill;filters.Margin=Padding.Empty;filters.ColumnCount=2;filters.RowCount=1;
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170F));
            filters.Controls.Add(filter,0,0);filters.Controls.Add(stateFilter,1,0);
            detail.Multiline=true;detail.ReadOnly=true;detail.AccessibleName=StringTable.DetailAccessibleName();
            results.Multiline=true;results.ReadOnly=true;results.ScrollBars=ScrollBars.Vertical;results.AccessibleName=StringTable.ResultsAccessibleName();
            list=new ListView{View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,CheckBoxes=true,AccessibleName=StringTable.ListAccessibleName()};
            // `IsCheckableItem` decides per row whether the panel treats it as checkable, so
            // placeholder and unmanaged rows get no checkbox.
            grid=new ColumnListPanel(list,new[]{StringTable.NameColumnHeader(),StringTable.GetCachedString333(),StringTable.GetCachedString323(),StringTable.GetCachedString334()},IsCheckableItem){Dock=DockStyle.Fill};
            list.SelectedIndexChanged +=delegate{detail.Text =list.SelectedItems.Count ==0 ? StringTable.GetCachedString38() : ((OptimizationEntry)list.SelectedItems[0].Tag).Detail;};
            // On steps 0–1 a checkbox shows the wanted final state, so an entry is chosen only
            // when that state differs from `ActualEnabled`. Example: if ActualEnabled is true,
            // unchecking selects it (will disable) and checking again removes it. From step 2 on,
            // checked simply means chosen. Rows without a record or config key are forced back to
            // unchecked.
            list.ItemCheck +=delegate(object o,ItemCheckEventArgs e){if (binding)return;var option=(OptimizationEntry)list.Items[e.Index].Tag;
                if(!CanToggle(option)){e.NewValue =CheckState.Unchecked;return;}
                var enabled=e.NewValue ==CheckState.Checked;var select=step < 2 ? enabled !=option.ActualEnabled : enabled;
                if (select)chosen.Add(option);else chosen.Remove(option);
                // Only on steps 0–1 does the state column change with the pick, showing the
                // pending enable or disable from `DescribeState`.
                if(step < 2)list.Items[e.Index].SubItems[3].Text =DescribeState(option);UpdateCommands();};
            links.Dock =DockStyle.Fill;links.WrapContents =true;links.Margin =Padding.Empty;
            progress.Dock =DockStyle.Fill;progress.Margin=new Padding(0,1,0,4);
            footer=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,Margin=Padding.Empty};
            // The flow runs right to left, so `next` sits at the right edge and the rest line up
            // to its left.
            footer.Controls.AddRange(new Control[]{next,skip,back,rollback,stop,retry});
            // The grid and the results box share one cell; `Render` brings the active one to the
            // front and hides the other.
            var middle=new Panel{Dock=DockStyle.Fill};middle.Controls.AddRange(new Control[]{grid,results});
            layout.Controls.Add(stepProgress,0,0);layout.Controls.Add(heading,0,1);layout.Controls.Add(help,0,2);layout.Controls.Add(middle,0,4);
            layout.Controls.Add(detail,0,5);
            var details=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty};
            configDetails.Height=27;details.Controls.Add(configDetails);var options=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};options.Controls.AddRange(new Control[]{filters,details});
            layout.Controls.Add(options,0,3);layout.Controls.Add(links,0,6);layout.Controls.Add(progress,0,7);layout.Controls.Add(footer,0,8);Controls.Add(layout);
            // Row heights depend on wrapped text and on the link and footer layout, so any of
            // these changes triggers a new measurement.
            layout.Resize +=delegate{UpdateReadingHeights();};help.TextChanged +=delegate{UpdateReadingHeights();};heading.TextChanged +=delegate{UpdateReadingHeights();};links.Layout +=delegate{UpdateReadingHeights();};footer.Layout +=delegate{UpdateReadingHeights();};
            back.Click +=delegate{if(step >0){step--;Render();}};
            // Removes the current step's entries from `chosen` so nothing from a skipped step gets
            // applied, then moves on and marks the step skipped.
            skip.Click +=delegate{if (inventory !=null)chosen.ExceptWith(inventory.Options[step]);Advance(StepState.Skipped);};
            // The same button closes the finished wizard, advances steps 0–3, and starts the apply
            // on step 4.
            next.Click +=delegate{if (finished){Close();return;}if(step <4){Advance(StepState.Completed);return;}StartApply(false);};
            // Stop only requests cancellation; `OperationStopped` is polled by `ApplyRecords` to
            // notice it. The button is disabled so it cannot be pressed twice.
            rollback.Click +=delegate{StartApply(true);};retry.Click +=delegate{StartApply(false,failed);};stop.Click +=delegate{operation.CancelAsync();stop.Enabled =false;};
            filter.TextChanged +=delegate{Rebuild();};stateFilter.SelectedIndexChanged +=delegate{Rebuild();};
            configDetails.Click +=delegate{showConfigKeys =!showConfigKeys;Render();};
            // The poller reports changes in pending operations; the handler is detached again in
            // `Disposed`.
            if(deferred !=null)deferred.Completed +=HandleHistoryChange;
            // String request: inspect the new config with a fresh entry that keeps only the
            // current GPU name; `ScanFinished` copies back groups 2–3. Bool request:
            // `GpuEntry.ScanSystem`. No argument: full load, where a failure reading the rollback
            // state becomes a message instead of failing the load.
            scan.DoWork +=delegate(object o,DoWorkEventArgs e){if (e.Argument is string){var probe=new GpuEntry{Gpu =inventory.Gpu};probe.Inspect((string)e.Argument);e.Result =probe;return;}
                if (e.Argument is bool){e.Result =GpuEntry.ScanSystem();return;}var hasHistory=false;string failure=null;
                try{hasHistory =TweakOperations.HasRollback;}catch(Exception error){failure =error.Message;}e.Result =Tuple.Create(GpuEntry.Load(config,maximum),hasHistory,failure);};
            scan.RunWorkerCompleted +=ScanFinished;
			// Runs on the worker thread; the callbacks also run there, and `ReportProgress` takes
			// messages to the UI thread.
			operation.DoWork +=delegate(object o,DoWorkEventArgs e){var inputs =(Tuple<RustCompanion.OptimizationRecord[],bool>) e.Argument;
                e.Result =TweakOperations.ApplyRecords(inputs.Item1,inputs.Item2,OperationStopped,OperationProgress);};
			// Each progress message is appended to the results log, so the log keeps the full run.
			operation.ProgressChanged +=delegate(object o,ProgressChangedEventArgs e){progress.Value =e.ProgressPercentage;results.AppendText(e.UserState +Environment.NewLine);};
			operation.RunWorkerCompleted +=OperationFinished;
            // While an apply runs, closing is refused and cancellation is requested instead, so
            // the user must close again once it ends. Otherwise `closing` is set so `ScanFinished`
            // ignores scans that finish late.
            FormClosing +=delegate(object o,FormClosingEventArgs e){if (!operation.IsBusy){closing =true;return;}operation.CancelAsync();stop.Enabled =false;e.Cancel =true;};
			// The first load starts only once the form is shown, so `Render` then shows the
			// scanning text.
			Shown +=delegate
            {scan.RunWorkerAsync();Render();};Disposed +=delegate
            {if (deferred !=null)deferred.Completed -=HandleHistoryChange;scan.Dispose();operation.Dispose();};Render();
        }

        /// <summary>
        /// Runs when the poller reports a change. It rereads whether rollback is possible and keeps
        /// the old value if reading fails. After an apply, it echoes the message into the log and
        /// help text.
        /// </summary>
        private void HandleHistoryChange(string where) {
            try {
                hasRollback =TweakOperations.HasRollback;
            } catch {
            }
            if (finished) {
                results.AppendText(where + Environment.NewLine);
                help.Text =where;
            }
            UpdateCommands();
        }

		/// <summary>
		/// Set on every new native handle, because a recreated handle would lose the attribute.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{base.OnHandleCreated(e);int v=1;DwmSetWindowAttribute(Handle,20,ref v,4);}
		private static void StyleLabel(Label a,float b,string c){a.Dock=DockStyle.Fill;
            a.TextAlign =ContentAlignment.MiddleLeft;a.Margin=Padding.Empty;
            a.Font =FontLoader.GetFontByName(b,c);a.UseCompatibleTextRendering =true;}
		private static void StyleTextBox(TextBox a){a.Dock=DockStyle.Fill;a.BackColor =Surface;a.ForeColor =Ink;}
		/// <summary>
		/// Static so the readonly button fields can be built in their initializers.
		/// </summary>
		private static Button CreateButton(string text,int width=90)=>new AnimatedButton{Text=text,Width=width,Height=34,ForeColor=Ink,BackColor=Surface,FlatStyle=FlatStyle.Flat,Font=FontLoader.GetFontByName(8.8F,StringTable.LoadText456()),FlatAppearance={BorderColor=Color.FromArgb(95,95,95)}};
        /// <summary>
        /// Clearing the filters can trigger `Rebuild` through their change handlers before the
        /// final `Render`.
        /// </summary>
        private void Advance(StepState u) {visited[step] =u;filter.Clear();stateFilter.SelectedIndex =0;if (step < 4)step++;Render();}

        /// <summary>
        /// An entry can be acted on if it has an operation record or a config key; the placeholder
        /// rows built by `Rebuild` have neither.
        /// </summary>
        private bool CanToggle(OptimizationEntry u) {return u.Record !=null ||u.ConfigKey != null;}

        private bool IsCheckableItem(ListViewItem u) {return u.Tag is OptimizationEntry && CanToggle((OptimizationEntry)u.Tag);}

        /// <summary>
        /// On steps 0–1, a chosen entry shows the pending change: if currently disabled it will be
        /// enabled, otherwise disabled. Every other case shows the entry's own `State`, or the
        /// fallback when that is null.
        /// </summary>
        private string DescribeState(OptimizationEntry u) {
            if (step >1 || !CanToggle(u) || !chosen.Contains(u))return u.State ??StringTable.GetCachedString38();
            if(!u.ActualEnabled )return StringTable.WillEnableText();return StringTable.WillDisableText();
        }
        /// <summary>
        /// Later steps give the category column weight 0, matching `Rebuild`, which leaves that
        /// column blank after step 1.
        /// </summary>
        private void UpdateColumns(){if (step < 2)grid.SetColumnWeights(new[]{39,23,17,21});else grid.SetColumnWeights(new[]{49,26,0,25});}
		/// <summary>
		/// Skipped until all nine rows exist and the layout has width. Heading and help are
		/// measured word-wrapped to the padded width with no height limit, and each keeps a
		/// DPI-scaled minimum. The links row collapses when empty, and the progress row shows only
		/// while an apply runs.
		/// </summary>
		private void UpdateReadingHeights()
		{if(layout.RowStyles.Count <9||layout.ClientSize.Width <=0)return;var scale =DrawingHelpers.GetDpi(this);
			var width =Math.Max(1,layout.ClientSize.Width -layout.Padding.Horizontal);var proposed =new Size(width,32767);
			const TextFormatFlags flags =TextFormatFlags.WordBreak |TextFormatFlags.NoPrefix |TextFormatFlags.TextBoxControl;
			SetRowHeight(1,Math.Max(DrawingHelpers.ScaleByDpi(scale,39),TextRenderer.MeasureText(heading.Text,heading.Font,proposed,flags).Height +4));
			SetRowHeight(2,Math.Max(DrawingHelpers.ScaleByDpi(scale,40),TextRenderer.MeasureText(help.Text,help.Font,proposed,flags).Height +8));
            ColumnListPanel.FitActionsRow(layout,footer,8,40);
			if(links.Controls.Count ==0)SetRowHeight(6,0);else ColumnListPanel.FitActionsRow(layout,links,6,28);SetRowHeight(7,operation.IsBusy ?DrawingHelpers.ScaleByDpi(scale,17):0);}
		/// <summary>
		/// Writes only on change, since this runs from Layout handlers and every write starts a new
		/// layout.
		/// </summary>
		private void SetRowHeight(int u,int v){if (layout.RowStyles[u].Height !=v)layout.RowStyles[u].Height=v;}
		private void Render()
		{heading.Text=maximum&&step==4?StringTable.LoadText457():Titles[step];var texts=new[]{StringTable.StepHelp0(),StringTable.StepHelp1(),StringTable.StepHelp2(),StringTable.StepHelp3(),StringTable.StepHelp4()};
			// Help text priority: scanning or rescanning, then the step help once an inventory
			// exists, then the scan error or a generic failure text.
			help.Text=scan.IsBusy ?(inventory==null ?StringTable.ScanningText():StringTable.RescanningText()):inventory !=null ?texts[step]:scanError ?? StringTable.ScanFailedText();
            // Filters appear only on steps 0–1; the config-keys button only on step 2 when there
            // are config entries; both only before the apply.
            var changed =step <2 && inventory != null && !finished;
            var configurations =step ==2 && inventory !=null && inventory.Options[2].Count >0 && !finished;filters.Visible =changed;filters.Enabled =changed;
            configDetails.Parent.Visible =configurations;configDetails.Text =showConfigKeys ? StringTable.HideConfigKeysText() : StringTable.ShowConfigKeysText();
            // Example: if DPI scaling made row 0 102 high, scale is 1.5, and the filter row
            // becomes 49.5 and the detail row 112.5.
            var scale =layout.RowStyles[0].Height /68F;layout.RowStyles[3].Height =changed ||configurations ?33F *scale :0;UpdateColumns();
			detail.ScrollBars=ScrollBars.Vertical;
			grid.Visible =!finished;detail.Visible =!finished;layout.RowStyles[5].Height =finished ?0 :75F *scale;results.Visible =finished;
			// Disposing a link also removes it from `links`, so the loop empties the panel one
			// control at a time.
			if (finished)results.BringToFront() ;else grid.BringToFront() ;while(links.Controls.Count>0)links.Controls[0].Dispose();
			if (inventory!=null)
			{if(step == 0)AddUrlLink(StringTable.FirstStepLinkText(),StringTable.GetCachedString847());
				// Links that start a rescan are hidden while `scan` is busy, since a second
				// `RunWorkerAsync` on a busy worker throws.
				if(step ==1&&!scan.IsBusy)AddLink(StringTable.OpenOptimizationsLinkText(),()=>OpenOptimizations());
                if(step==2&&chooseRust!=null&&!scan.IsBusy)AddLink(StringTable.LoadText503(),()=>ChooseRustInstall());
				if(step==3)AddGpuLinks();
				if(step==4){if(maximum)AddLink(StringTable.CopyLaunchOptionsLinkText(),()=>CopyLaunchOptions());AddUrlLink(StringTable.ApplyStepLinkText(),StringTable.GetCachedString77());
					AddLink(StringTable.LoadText455(),()=>ShowBenchmark());AddUrlLink(StringTable.ApplyStepSecondLinkText(),StringTable.ApplyStepSecondUrl());
				}}
			// `UpdateCommands` runs after `Rebuild` and may replace the step-4 help with the
			// selected count.
			Rebuild();UpdateCommands();UpdateReadingHeights();
		}
        /// <summary>
        /// Each vendor link is added when its name occurs in the GPU string, ignoring case, so
        /// several can appear; the driver link is always added last.
        /// </summary>
        private void AddGpuLinks()
        {string gpu=inventory.Gpu ?? StringTable.GetCachedString38();
			if(gpu.IndexOf(StringTable.GetCachedString226(),StringComparison.OrdinalIgnoreCase )>=0)
				AddUrlLink(StringTable.GpuVendorLinkText1(),StringTable.GpuVendorUrl1());
			if(gpu.IndexOf(StringTable.GetCachedString225(),StringComparison.OrdinalIgnoreCase )>=0 ||gpu.IndexOf(StringTable.GpuVendorAltName2(),StringComparison.OrdinalIgnoreCase )>=0)
				AddUrlLink(StringTable.GpuVendorLinkText2(),StringTable.GpuVendorUrl2());
			if(gpu.IndexOf(StringTable.GetCachedString224(),StringComparison.OrdinalIgnoreCase )>=0)
				AddUrlLink(StringTable.GpuVendorLinkText3(),StringTable.GpuVendorUrl3());
			AddUrlLink(StringTable.DriverLinkText(),StringTable.DriverUrl());}
        private void AddUrlLink(string u, string v)
        {var target =v;AddLink(u,()=> {using (Process.Start(new ProcessStartInfo(target){UseShellExecute=true})){}});}

		private void AddLink(string u,Action v)
		{var label =u;var link=new LinkLabel{Text=label,AutoSize=true,LinkColor=Ink,ActiveLinkColor=Color.White,VisitedLinkColor=Muted,Margin=new Padding(1,5,15,3)};
			// Any exception from the action is shown in a dialog titled with the link text,
			// instead of leaving the click handler.
			link.LinkClicked +=delegate {try{v();}catch(Exception x){MessageDialog.CreateMessageDialog(this,x.Message,label,MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);}};
			links.Controls.Add(link);}
		/// <summary>
		/// Groups are tested in order and the first match wins. Pattern 10 counts only at position
		/// 0, and the two prefixes are matched case-sensitively, unlike the other patterns.
		/// </summary>
		internal static string ClassifySource(string u) {
			if (u.IndexOf(StringTable.SourcePattern1(),StringComparison.OrdinalIgnoreCase)>=0
				||u.IndexOf(StringTable.SourcePattern2(),StringComparison.OrdinalIgnoreCase)>=0)
				return StringTable.SourceCategory1();
			if (u.IndexOf(StringTable.SourcePattern3(),StringComparison.OrdinalIgnoreCase)>=0)
				return StringTable.SourceCategory2();
			if (u.IndexOf(StringTable.SourcePattern4(),StringComparison.OrdinalIgnoreCase)>=0
				||u.IndexOf(StringTable.SourcePattern5(),StringComparison.OrdinalIgnoreCase)>=0
				||u.IndexOf(StringTable.SourcePattern6(),StringComparison.OrdinalIgnoreCase)>=0
				||u.StartsWith(StringTable.SourcePrefix1())||u.StartsWith(StringTable.SourcePrefix2()))
				return StringTable.SourceCategory3();
			if (u.IndexOf(StringTable.SourcePattern7(),StringComparison.OrdinalIgnoreCase)>=0
				||u.IndexOf(StringTable.SourcePattern8(),StringComparison.OrdinalIgnoreCase)>=0
				||u.IndexOf(StringTable.SourcePattern9(),StringComparison.OrdinalIgnoreCase) >=0
				||u.IndexOf(StringTable.SourcePattern10(),StringComparison.OrdinalIgnoreCase) ==0
				||u.IndexOf(StringTable.SourcePattern11(),StringComparison.OrdinalIgnoreCase)>=0)
				return StringTable.SourceCategory4();
			return StringTable.SourceCategoryOther();
		}

		private void Rebuild()
		{if(finished)return;binding=true;list.BeginUpdate();try{
            // Rows come from `GetVisibleItems`, which reflects the current step and filters.
            // Checkboxes are turned on only if some row can be toggled.
            list.Items.Clear();var values =GetVisibleItems().ToList();list.CheckBoxes =values.Any(CanToggle);
            if(values.Count ==0 &&inventory!=null)
            {var name =step <=1 && inventory.Options[step].Count >0 ? StringTable.NothingMatchesText() :step ==2 && inventory.ConfigBefore !=null ?inventory.Options[2].Count ==0 ? StringTable.ConfigNoChangesText() :StringTable.ConfigNoMatchText() : step == 3 ? StringTable.NoGpuItemsText() : StringTable.NothingFoundText();
                values.Add(new OptimizationEntry{Name=name,Detail=inventory.Notes[step]??name});}
            foreach(var u in values){
            var managed =CanToggle(u);
            var item=new ListViewItem(u.Name){Tag=u,ForeColor=managed ?Ink:Muted,ToolTipText=u.Name};
            item.SubItems.Add(u.Source??StringTable.GetCachedString38());
            item.SubItems.Add(step >1?StringTable.GetCachedString38():u.Category??StringTable.UncategorizedText());item.SubItems.Add(DescribeState(u));
            // On steps 0–1 the box shows the resulting state: checked when ActualEnabled differs
            // from chosen. Example: enabled and unchosen shows checked; enabled and chosen shows
            // unchecked. A state image index of -1 hides the box on unmanaged rows.
            list.Items.Add(item);if(managed)item.Checked=step < 2 ? !(u.ActualEnabled ==chosen.Contains(u)) :chosen.Contains(u);else item.StateImageIndex =-1;}
            // The step's note wins; otherwise the first row's detail is shown.
            detail.Text=inventory!=null ?inventory.Notes[step]??(values.Count==0 ?StringTable.GetCachedString38():values[0].Detail):StringTable.GetCachedString38();
            // When config keys are hidden but some are chosen, the first row is selected so its
            // detail stays visible.
            if(step ==2&&!showConfigKeys&&inventory !=null&&inventory.Options[2].Any(chosen.Contains)&&values.Count >0){list.Items[0].Selected =true;detail.Text =values[0].Detail;}
            // On the apply step, a failure to read the history replaces the detail so the disabled
            // Apply is explained.
            if(step ==4&&historyError !=null)detail.Text =StringTable.HistoryErrorPrefix() +historyError;
            }finally{list.EndUpdate();binding=false;}}
        private void UpdateCommands()
		{var busy=operation.IsBusy;if(finished&& !busy)visited[Titles.Length-1]=StepState.Completed;stepProgress.SetStates(finished&& !busy ? -1 : step,visited);
			// The count covers every chosen entry from all steps, including flips picked on steps
			// 0–1.
			if(step ==4&&inventory !=null &&!finished)help.Text =StringTable.SelectedCountPrefix()+chosen.Count +StringTable.SelectedCountSuffix();
			back.Enabled =step >0 &&!finished &&!busy;skip.Visible =step <4 &&!finished;skip.Enabled =!scan.IsBusy;
            next.Text=finished?StringTable.LoadText667():step==4?StringTable.ApplyText():StringTable.NextText();next.BackColor =Color.White;next.ForeColor =Color.Black;
            // Apply needs a loaded inventory and a readable history; rollback is offered only when
            // both hold and a rollback exists.
            next.Enabled =!busy &&!scan.IsBusy &&(finished ||step <4 ||(inventory !=null &&historyReady));rollback.Visible =step==4&&historyReady&&hasRollback &&!busy;
            retry.Visible =finished &&!busy &&failed.Length >0;
            // Stop stays disabled once a cancel is pending, until the worker ends.
            stop.Visible =busy;if(busy)stop.Enabled =!operation.CancellationPending;progress.Visible =busy;
            UpdateReadingHeights();
		}
        /// <summary>
        /// u selects rollback and v holds records to retry. A fresh apply builds records in order:
        /// groups 0–1, one config record for the chosen keys, then groups from 3 on. A rollback
        /// sends an empty list with the flag set.
        /// </summary>
        private void StartApply(bool u, RustCompanion.OptimizationRecord[]v =null)
        {if(operation.IsBusy||!historyReady)return;var records =new List<RustCompanion.OptimizationRecord>();
            if(v !=null)records.AddRange(v);
            else if(!u){
                records.AddRange(inventory.Options.Take(2).SelectMany(a=>a).Where(a=>chosen.Contains(a)&&a.Record!=null).Select(a=>a.Record));
                var options=inventory.Options[2].Where(chosen.Contains).Select(a=>a.ConfigKey).ToArray();
                if(options.Length>0)
                {try
                    {Install.VerifyInstallPath(config,StringTable.LoadText511(),inventory.ConfigPath);
                        var record=GpuEntry.CreateConfigRecord(inventory.ConfigPath,inventory.ConfigBefore,options);
                        if(record!=null)records.Add(record);
                    }catch(Exception x)
                    {MessageDialog.CreateMessageDialog(this,x.Message,StringTable.ConfigStepTitle(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);return;}
                }
                records.AddRange(inventory.Options.Skip(3).SelectMany(a=>a).Where(a=>chosen.Contains(a)&&a.Record!=null).Select(a=>a.Record));
                // With nothing to apply, the wizard finishes without starting the worker; the help
                // text is set after `Render` because `Render` overwrites it.
                if(records.Count==0){finished =true;results.Text =StringTable.NothingToApplyResult();Render();help.Text =StringTable.NothingToApplyHelp();return;}
            }
            // Retried config-file records are checked again against the current install path
            // before anything runs.
            if(v !=null)
                foreach(var end in v.Where(a=>a.Kind==StringTable.ConfigFileKind()))
                {try{Install.VerifyInstallPath(config,StringTable.LoadText511(),end.Target);}
                    catch (Exception x){MessageDialog.CreateMessageDialog(this,x.Message,StringTable.ConfigStepTitle(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);return;}
                }
            // The rollback prompt defaults to No.
            if (u && MessageDialog.CreateMessageDialog(this,StringTable.RollbackConfirmText(),Titles[4],MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,null)!=DialogResult.Yes)return;
            // Without elevation, the user sees every record that needs it (for a rollback, the
            // pending deferred entries) and can cancel. If this check throws, the apply is not
            // started.
            if(!ElevationHelper.IsElevated){string[]changed;try{changed=(u ?TweakOperations.GetDeferredBatchEntries() :records.ToArray()).Where(GpuEntry.RequiresElevation).Select(a=>a.Name).ToArray();
                }catch(Exception x){MessageDialog.CreateMessageDialog(this,x.GetBaseException().Message,StringTable.ElevationCheckFailedTitle(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);return;}
                if(changed.Length>0&&MessageDialog.CreateMessageDialog(this,StringTable.ElevationPromptPrefix()+string.Join(StringTable.GetCachedString131(),changed),StringTable.ElevationPromptTitle(),MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1,null)!=DialogResult.OK)return;}
            // `finished` is set before `Render` so the results view takes over at once.
            finished =true;RanOperation =true;progress.Value=0;
            // A retry keeps the earlier log and adds a separator below it.
            if(v==null)results.Clear();
            else results.AppendText(Environment.NewLine +StringTable.RetrySeparator() +Environment.NewLine);
            operation.RunWorkerAsync(Tuple.Create(records.ToArray(),u));Render();help.Text =u ? StringTable.RollingBackText() : StringTable.ApplyingText();}
        /// <summary>
        /// Ignored once the form is closing or disposed. An error only sets `scanError` and keeps
        /// any existing inventory.
        /// </summary>
        private void ScanFinished(object sender, RunWorkerCompletedEventArgs e) {
            if (closing || IsDisposed)return;
            if (e.Error !=null)scanError =e.Error.Message;
            else if (e.Result is ScanReport report){
                // Group 1's picks are dropped before the merge so replaced entries do not stay
                // chosen. Recommended entries that can be toggled are then chosen again.
                chosen.ExceptWith(inventory.Options[1]);inventory.Merge(report);
                foreach(var option in inventory.Options[1].Where(a=>a.Recommended && CanToggle(a)))
                    chosen.Add(option);
            } else if (e.Result is GpuEntry scanned) {
                // A config inspect replaces only groups 2 and 3, their notes and the config path
                // and contents; picks in other groups stay.
                for (int i =2; i <=3; i++) {
                    chosen.ExceptWith(inventory.Options[i]);inventory.Options[i].Clear();
                    inventory.Options[i].AddRange(scanned.Options[i]);inventory.Notes[i] =scanned.Notes[i];
                    foreach(var option in inventory.Options[i].Where(a=>a.Recommended && CanToggle(a)))
						chosen.Add(option);
                }inventory.ConfigPath =scanned.ConfigPath;inventory.ConfigBefore =scanned.ConfigBefore;
            }
            else {
                // The first load sets the inventory and rollback state; `historyReady` is true
                // only if reading the history failed with no message.
                var value =(Tuple<GpuEntry,bool,string>) e.Result;inventory =value.Item1;hasRollback =value.Item2;historyError =value.Item3;historyReady =historyError ==null;
                // Recommended entries that can be toggled start out chosen in every group.
                foreach(var option in inventory.Options.SelectMany(a=>a).Where(a=>a.Recommended &&CanToggle(a)))chosen.Add(option);
            }Render();
        }

        private void OperationFinished(object sender, RunWorkerCompletedEventArgs e) {
            // On a worker error, `failed` keeps its old contents; on success it holds the failures
            // from this run.
            if (e.Error !=null)results.AppendText(StringTable.OperationErrorPrefix() +e.Error.Message +Environment.NewLine);
            else{var value =(TweakReport)e.Result;failed =value.Failed.ToArray();hasRollback =value.HasChanges ||TweakOperations.HasDeferred;}
            // Starts the poller's timer so it can report later changes to pending operations.
            if (deferred!=null)deferred.StartTimer();
            help.Text=TweakOperations.HasDeferred ? StringTable.DeferredPendingText() :hasRollback ? StringTable.RollbackAvailableText():StringTable.FinishedText();UpdateCommands();
        }

        private bool OperationStopped() {return operation.CancellationPending;}

        /// <summary>
        /// Converts a position into a percentage with integer division. Example: v=3, w=8 gives 37.
        /// A total of zero reports 0 instead of dividing.
        /// </summary>
        private void OperationProgress(string u, int v, int w) {operation.ReportProgress(w==0?0:v*100/w,u);}

        private void OpenOptimizations() {
            // The system rescan starts only if the dialog reports a change.
            using (var dialog =new OptimizationForm(null,false)){dialog.ShowDialog(this);if(!dialog.Changed)return;}
            scan.RunWorkerAsync(true);Render();
        }

        private void ChooseRustInstall() {
            // A null selection means the user cancelled. A new path clears the old scan error and
            // is rescanned through the string request.
            var selection=chooseRust(this);if(selection==null)return;config=selection;scanError=null;scan.RunWorkerAsync(config);Render();	
        }
        private void CopyLaunchOptions()
        {Clipboard.SetText(StringTable.LaunchOptions());MessageDialog.CreateMessageDialog(this,StringTable.LaunchOptionsCopiedText(),StringTable.LoadText509(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);}
        /// <summary>
        /// Opens the benchmark through the callback given to the constructor, with this form as
        /// owner.
        /// </summary>
        private void ShowBenchmark()
        {showBenchmark(this);}
    }
}
