/*
 * Click handlers and small helpers for the main window. Most handlers forward to another MainForm
 * method that opens a page, dialog or tool; others count tweaks, edit crosshair values in the
 * shared settings object, or start external processes. Several paths end with
 * settings.SaveAndNotify, which runs after any gamma or resource step so the saved state includes
 * it. The nested classes hold state for delegates and event handlers. LayoutContext builds pages
 * on demand, caches them and sizes them for the DPI. AsyncLoadContext writes a background result
 * or error into a ResultPanel. FilesPage runs a cleanup flow: check categories, scan into a plan,
 * confirm, then clean.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Dark-theme palette of near-black panels and near-white text; TextMuted comes from
        /// DrawingHelpers rather than being fixed here.
        /// </summary>
        private static readonly Color BackgroundColor = Color.FromArgb(7, 7, 7);
        private static readonly Color Panel = Color.FromArgb(21, 21, 21);
        private static readonly Color Border = Color.FromArgb(65, 65, 65);
        private static readonly Color TextMain = Color.FromArgb(248, 248, 248);
        private static readonly Color TextMuted = DrawingHelpers.Muted;
        private static readonly Color Accent = Color.FromArgb(218, 218, 218);
        /// <summary>
        /// Built by collection initializer, which calls Add for each pair. If two StringTable keys
        /// come out equal, the static initializer throws and MainForm cannot be used. Lookups use
        /// the default case-sensitive ordinal comparer.
        /// </summary>
        private static readonly Dictionary<string, string> DisabledTweakEffects = new Dictionary<string, string>
        {
            { StringTable.GetCachedString363(), StringTable.GetCachedString864() },
            { StringTable.GetCachedString865(), StringTable.GetCachedString866() },
            { StringTable.GetCachedString867(), StringTable.GetCachedString868() },
            { StringTable.GetCachedString362(), StringTable.GetCachedString869() },
            { StringTable.GetCachedString870(), StringTable.GetCachedString871() },
            { StringTable.GetCachedString872(), StringTable.GetCachedString873() },
            { StringTable.GetCachedString874(), StringTable.GetCachedString875() },
            { StringTable.LoadText724(), StringTable.GetCachedString876() },
            { StringTable.GetCachedString877(), StringTable.GetCachedString878() },
            { StringTable.GetCachedString361(), StringTable.GetCachedString879() },
            { StringTable.GetCachedString880(), StringTable.GetCachedString881() },
            { StringTable.GetCachedString882(), StringTable.GetCachedString883() },
            { StringTable.GetCachedString884(), StringTable.GetCachedString885() },
            { StringTable.GetCachedString886(), StringTable.GetCachedString887() },
            { StringTable.GetCachedString888(), StringTable.GetCachedString889() },
            { StringTable.GetCachedString890(), StringTable.GetCachedString891() },
            { StringTable.GetCachedString892(), StringTable.GetCachedString893() },
            { StringTable.GetCachedString894(), StringTable.GetCachedString895() },
            { StringTable.GetCachedString896(), StringTable.GetCachedString897() },
            { StringTable.GetCachedString898(), StringTable.GetCachedString899() },
            { StringTable.GetCachedString900(), StringTable.GetCachedString901() },
            { StringTable.GetCachedString902(), StringTable.GetCachedString903() },
            { StringTable.GetCachedString904(), StringTable.GetCachedString905() },
            { StringTable.GetCachedString906(), StringTable.GetCachedString907() },
            { StringTable.LoadText726(), StringTable.GetCachedString908() },
            { StringTable.GetCachedString909(), StringTable.GetCachedString910() },
            { StringTable.GetCachedString911(), StringTable.GetCachedString912() },
            { StringTable.GetCachedString913(), StringTable.GetCachedString914() },
            { StringTable.GetCachedString915(), StringTable.GetCachedString916() },
            { StringTable.GetCachedString917(), StringTable.GetCachedString918() },
            { StringTable.GetCachedString919(), StringTable.GetCachedString920() },
            { StringTable.GetCachedString921(), StringTable.GetCachedString922() },
            { StringTable.GetCachedString923(), StringTable.GetCachedString924() },
            { StringTable.GetCachedString925(), StringTable.GetCachedString926() },
            { StringTable.GetCachedString927(), StringTable.GetCachedString928() },
            { StringTable.GetCachedString929(), StringTable.GetCachedString930() },
            { StringTable.GetCachedString931(), StringTable.GetCachedString932() },
            { StringTable.GetCachedString933(), StringTable.GetCachedString934() },
            { StringTable.GetCachedString935(), StringTable.GetCachedString936() },
            { StringTable.LoadText722(), StringTable.GetCachedString937() },
            { StringTable.GetCachedString938(), StringTable.GetCachedString939() },
            { StringTable.GetCachedString940(), StringTable.GetCachedString941() },
            { StringTable.GetCachedString942(), StringTable.GetCachedString943() },
            { StringTable.GetCachedString944(), StringTable.GetCachedString945() },
            { StringTable.GetCachedString946(), StringTable.GetCachedString947() },
            { StringTable.GetCachedString948(), StringTable.GetCachedString949() },
            { StringTable.GetCachedString950(), StringTable.GetCachedString951() },
            { StringTable.GetCachedString952(), StringTable.GetCachedString953() },
            { StringTable.GetCachedString954(), StringTable.GetCachedString955() },
            { StringTable.GetCachedString956(), StringTable.GetCachedString957() },
            { StringTable.GetCachedString958(), StringTable.GetCachedString959() },
            { StringTable.GetCachedString960(), StringTable.GetCachedString961() },
            { StringTable.GetCachedString962(), StringTable.GetCachedString963() },
            { StringTable.GetCachedString964(), StringTable.GetCachedString965() },
            { StringTable.GetCachedString966(), StringTable.GetCachedString967() },
            { StringTable.GetCachedString968(), StringTable.GetCachedString969() },
            { StringTable.GetCachedString970(), StringTable.GetCachedString971() },
            { StringTable.GetCachedString972(), StringTable.GetCachedString973() },
            { StringTable.GetCachedString974(), StringTable.GetCachedString975() },
            { StringTable.GetCachedString976(), StringTable.GetCachedString977() },
            { StringTable.GetCachedString978(), StringTable.GetCachedString979() },
            { StringTable.GetCachedString980(), StringTable.GetCachedString981() },
            { StringTable.GetCachedString982(), StringTable.GetCachedString983() },
            { StringTable.GetCachedString984(), StringTable.GetCachedString985() },
            { StringTable.GetCachedString986(), StringTable.GetCachedString987() },
            { StringTable.GetCachedString988(), StringTable.GetCachedString989() },
            { StringTable.GetCachedString990(), StringTable.GetCachedString991() },
            { StringTable.GetCachedString992(), StringTable.GetCachedString993() },
            { StringTable.GetCachedString994(), StringTable.GetCachedString995() },
            { StringTable.GetCachedString996(), StringTable.GetCachedString997() },
            { StringTable.GetCachedString998(), StringTable.GetCachedString999() },
            { StringTable.GetCachedString1000(), StringTable.GetCachedString1001() },
            { StringTable.GetCachedString1002(), StringTable.GetCachedString1003() },
            { StringTable.GetCachedString1004(), StringTable.GetCachedString1005() },
            { StringTable.GetCachedString1006(), StringTable.GetCachedString1007() },
            { StringTable.GetCachedString1008(), StringTable.GetCachedString1009() },
            { StringTable.GetCachedString1010(), StringTable.GetCachedString1011() },
            { StringTable.LoadText731(), StringTable.GetCachedString1012() },
            { StringTable.GetCachedString1013(), StringTable.GetCachedString1014() },
            { StringTable.GetCachedString1015(), StringTable.GetCachedString1016() },
            { StringTable.GetCachedString1017(), StringTable.GetCachedString1018() },
            { StringTable.GetCachedString1019(), StringTable.GetCachedString1020() },
            { StringTable.GetCachedString1021(), StringTable.GetCachedString1022() },
            { StringTable.GetCachedString1023(), StringTable.GetCachedString1024() },
            { StringTable.GetCachedString1025(), StringTable.GetCachedString1026() },
            { StringTable.GetCachedString1027(), StringTable.GetCachedString1028() },
            { StringTable.GetCachedString1029(), StringTable.GetCachedString1030() },
            { StringTable.GetCachedString1031(), StringTable.GetCachedString1032() },
            { StringTable.GetCachedString1033(), StringTable.GetCachedString1034() },
            { StringTable.GetCachedString1035(), StringTable.GetCachedString1036() },
            { StringTable.GetCachedString1037(), StringTable.GetCachedString1038() },
            { StringTable.GetCachedString1039(), StringTable.GetCachedString1040() },
            { StringTable.GetCachedString1041(), StringTable.GetCachedString1042() }
        };

        /// <summary>
        /// Only calls ShowDriverDialog with false; nothing in this handler closes the form.
        /// </summary>
        private void OnExitClicked(object sender, EventArgs e)
        {
            ShowDriverDialog(false);
        }

        /// <summary>
        /// Switches page first, then picks a section. The section key is the same string that
        /// LayoutContext.ShowPane maps to BuildDriversPage.
        /// </summary>
        private void OnLoadSettingsClicked(object sender, EventArgs e)
        {
            ShowPage(StringTable.GetCachedString296());
            SelectUtilitySection(StringTable.GetCachedString302());
        }

        private void OnRefreshClicked(object sender, EventArgs e)
        {
            ShowConfigLog();
        }

        private void OnApplyDefaultsClicked(object sender, EventArgs e)
        {
            ShowNotesDialog(null);
        }

        /// <summary>
        /// Counts tweaks again on every click. With 12 tweaks passing IsApplicableTweak, the
        /// message is the prefix, then "12", then the suffix.
        /// </summary>
        private void OnShowSummaryClicked(object sender, EventArgs e)
        {
            string prefix = StringTable.GetCachedString850();
            int count = TweakService.GetAllTweaks().Count(IsApplicableTweak);
            string suffix = StringTable.GetCachedString851();
            MessageDialog.CreateMessageDialog(this, prefix + count + suffix, StringTable.LoadText441(),
                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
        }

        /// <summary>
        /// All three conditions must hold. The tweak must be Available, its Risk must not equal one
        /// fixed text, and its category must match one fixed text unless Game is set. So an
        /// available Game tweak of another risk passes in any category, and an unavailable one
        /// never passes. Both string tests use ==, which is ordinal and case-sensitive.
        /// </summary>
        private static bool IsApplicableTweak(SettingDefinition tweak)
        {
            return tweak.Available && tweak.Risk != StringTable.LoadText578()
                && (tweak.Category == StringTable.GetCachedString852() || tweak.Game);
        }

        /// <summary>
        /// The new state is the inverse of what settings records, not what the crosshair object
        /// reports.
        /// </summary>
        private void OnToggleCrosshairClicked(object sender, EventArgs e) { crosshair.SetEnabled(!settings.CrosshairEnabled); }
        private void OnSaveClicked(object sender, EventArgs e) { ShowCanvasDialog(); }
        private void OnCrosshairPreviewClicked(object sender, EventArgs e) { crosshair.SetStyle(StringTable.LoadText474(), this); }
        private void OnCrosshairHideClicked(object sender, EventArgs e) { crosshair.BrowseImage(this); }

        /// <summary>
        /// The dialog opens on the current settings colour, and FullOpen shows the custom-colour
        /// area at once. Only OK applies a colour; cancel or close leaves settings as they were.
        /// The using block disposes the dialog either way.
        /// </summary>
        private void OnPickColorClicked(object sender, EventArgs e)
        {
            using (ColorDialog colorDialog = new ColorDialog
            {
                Color = settings.Color,
                FullOpen = true
            })
            {
                if (colorDialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetCrosshairColor(colorDialog.Color);
                }
            }
        }

        /// <summary>
        /// These setters only write to settings and do not call SaveAndNotify. The values persist
        /// when a later path such as ApplyCrosshairSettings or OnSaveSettingsClicked saves.
        /// </summary>
        private void SetSize(int value) { settings.Size = value; }
        private void SetThickness(int value) { settings.Thickness = value; }
        private void SetGap(int value) { settings.Gap = value; }
        private void SetOpacity(int value) { settings.Opacity = value; }
        /// <summary>
        /// FromArgb with three arguments sets alpha to 255, so this fixed colour is fully opaque.
        /// </summary>
        private void OnUseDefaultColorClicked(object sender, EventArgs e) { SetCrosshairColor(Color.FromArgb(120, 255, 170)); }

        private void OnCrosshairResetClicked(object sender, EventArgs e)
        {
            // Same call as OnCrosshairHideClicked: BrowseImage on the crosshair, with this form
            // passed in.
            crosshair.BrowseImage(this);
        }

        private static object GetScreenDeviceName(Screen screen) { return screen.DeviceName; }

        /// <summary>
        /// The gamma step runs only when a request is flagged. The save runs every time, after
        /// gamma, so the saved state includes any applied request.
        /// </summary>
        private void ApplyCrosshairSettings()
        {
            if (gamma.Requested) { gamma.ApplyRequest(settings); }
            settings.SaveAndNotify();
        }

        /// <summary>
        /// UseShellExecute lets the shell choose a handler for the Tag text, such as the default
        /// browser for a URL. Exceptions from Process.Start are not caught here.
        /// </summary>
        private static void OpenLinkInBrowser(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Convert.ToString(((Control)sender).Tag))
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Named selectors that can be passed to LINQ as method groups in place of lambdas.
        /// </summary>
        private static string GetTweakId(MetadataRecord record) { return record.Id; }
        private static string GetTweakCategory(MetadataRecord record) { return record.Category; }

        private void OnShowHomePageClicked(object sender, EventArgs e)
        {
            ConfigureFromPath(StringTable.LoadText423());
        }

        /// <summary>
        /// Cancelling the file dialog does nothing. Any exception from the dialog, LoadProfile or
        /// ReleasePage is shown as an error message instead of propagating. ReleasePage runs only
        /// if LoadProfile returned normally.
        /// </summary>
        private void OnImportFileClicked(object sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = StringTable.GetCachedString853() })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        ProfileManager.LoadProfile(dialog.FileName);
                        // Uses the same key that OnShowHomePageClicked passes to
                        // ConfigureFromPath.
                        ReleasePage(StringTable.LoadText423());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialog.CreateMessageDialog(this, ex.Message, StringTable.LoadText504(), MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1, null);
            }
        }
        private static string GetGroupKey(CheckDefinition definition) { return definition.Key; }
        /// <summary>
        /// Excludes exactly one record id, compared ordinally with ==.
        /// </summary>
        private static bool IsNotDefaultTweak(MetadataRecord record) { return record.Id != StringTable.GetCachedString854(); }
        private static IEnumerable<KeyValuePair<string, string>> GetTweakValues(MetadataRecord record) { return record.Values; }
        private static string GetPairKeyOfValue(KeyValuePair<string, string> pair) { return pair.Key; }

        /// <summary>
        /// Uses the group key as both the key and the label; the group comes from
        /// CheckDefinition.ResolveGroup. Values are de-duplicated in first-seen order, so pairs
        /// (A,1), (A,2), (A,1) give A with values [1, 2].
        /// </summary>
        private static CheckDefinition CreateTweakGroup(IGrouping<string, KeyValuePair<string, string>> group)
        {
            return new CheckDefinition(CheckDefinition.ResolveGroup(group.Key), group.Key, group.Key,
                group.Select(GetPairValue).Distinct().ToArray());
        }
        /// <summary>
        /// GetGroupName and GetGroupSummary both return Group.
        /// </summary>
        private static string GetGroupName(CheckDefinition definition) { return definition.Group; }
        private static string GetGroupLabel(CheckDefinition definition) { return definition.Label; }
        private static string GetGroupSummary(CheckDefinition definition) { return definition.Group; }
        private static string GetPairValue(KeyValuePair<string, string> pair) { return pair.Value; }
        private static string GetPairKey(KeyValuePair<string, string> pair) { return pair.Key; }
        /// <summary>
        /// Joins key, a fixed separator and value into one display string.
        /// </summary>
        private static string GetPairDisplayText(KeyValuePair<string, string> pair) { return pair.Key + StringTable.LoadText541() + pair.Value; }
        private static string KeepText(string value) { return value; }
        private static string GetPairName(KeyValuePair<string, string> pair) { return pair.Key; }
        private static bool IsAvailableTweak(MetadataRecord record) { return record.Available; }
        private static bool IsTweakAvailable(MetadataRecord record) { return record.Available; }
        private static string GetFileId(CommandEntry entry) { return entry.Id; }
        private static string GetFileCategory(CommandEntry entry) { return entry.Category; }

        private void OnShowLogClicked(object sender, EventArgs e)
        {
            ConfigureFromPath(StringTable.LoadText424());
        }

        /// <summary>
        /// Requires FileApply, and a DefaultKey that is neither null nor empty.
        /// </summary>
        private static bool HasDefaultFileKey(CommandEntry entry) { return entry.FileApply && !string.IsNullOrEmpty(entry.DefaultKey); }
        private static bool IsFileApply(CommandEntry entry) { return entry.FileApply; }
        /// <summary>
        /// Despite sharing a name with the CheckDefinition builder above, this overload is a
        /// predicate: true when a group has two or more entries. For example, three entries with
        /// one Id give true, and a single entry gives false.
        /// </summary>
        private static bool CreateTweakGroup(IGrouping<string, CommandEntry> group) { return group.Count() > 1; }
        private static string GetFileGroupKey(IGrouping<string, CommandEntry> group) { return group.Key; }
        private static string GetTweakGroup(SettingDefinition tweak) { return tweak.Category; }
        private static string KeepLabel(string value) { return value; }

        private void OnReloadTweaksClicked(object sender, EventArgs e)
        {
            ShowTweakPicker();
        }

        private void OnShowDetailsClicked(object sender, EventArgs e)
        {
            RunBenchmark();
        }

        /// <summary>
        /// Returns a bool telling whether Status equals one fixed text. It shares its name with the
        /// int-returning GetBodyTop(page) used in LayoutPage, and overload resolution picks by
        /// argument type.
        /// </summary>
        private static bool GetBodyTop(TweakState state) { return state.Status == StringTable.GetCachedString855(); }

        /// <summary>
        /// Same body as OpenLinkInBrowser: shell-executes the sender's Tag.
        /// </summary>
        private static void OpenHelpLink(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Convert.ToString(((Control)sender).Tag))
            {
                UseShellExecute = true
            });
        }

        private void OnOpenLogClicked(object sender, EventArgs e) { ShowOptimizerDialog(); }

        /// <summary>
        /// Resource settings are applied before the save, so the save records them.
        /// </summary>
        private void SaveAndRefresh()
        {
            ApplyResourceSettings();
            settings.SaveAndNotify();
        }

        private void OnSaveSettingsClicked(object sender, EventArgs e) { settings.SaveAndNotify(); }

        /// <summary>
        /// The string argument is unused; the signature only fits an Action&lt;string&gt; callback.
        /// BeginInvoke queues RefreshGameState on the UI thread and returns at once, so a worker
        /// thread can call this.
        /// </summary>
        private void RefreshOnUiThread(string value)
        {
            if (IsDisposed || Disposing) { return; }
            // A tweak can complete after the form has closed. Ignore only that exit race.
            try { BeginInvoke(new Action(RefreshGameState)); }
            catch (InvalidOperationException) { }
        }

        private void OnShowStatusClicked(object sender, EventArgs e)
        {
            OpenTarget(StringTable.GetCachedString372(), StringTable.GetCachedString38());
        }

        /// <summary>
        /// Game defaults are written into settings first; ApplySettingsChanges then acts on them.
        /// </summary>
        private void OnResetSettingsClicked(object sender, EventArgs e)
        {
            settings.ApplyDefaultGameTweaks();
            ApplySettingsChanges();
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            CheckMemoryPressure();
        }

        /// <summary>
        /// Timer resolution is applied before the memory timer.
        /// </summary>
        private void OnRefreshCompleted(object sender, EventArgs e)
        {
            ApplyTimerResolution();
            ApplyMemoryTimer();
        }

        /// <summary>
        /// The null check makes a click with no pending action a no-op. OnPendingActionClicked does
        /// the same.
        /// </summary>
        private void OnInvokeActionClicked(object sender, EventArgs e)
        {
            if (pendingSaveAction != null) { pendingSaveAction(); }
        }

        private void OnPendingActionClicked(object sender, EventArgs e)
        {
            if (pendingSaveAction != null) { pendingSaveAction(); }
        }

        /// <summary>
        /// Interlocked makes the increment atomic even if other threads use autoCloseVersion. It
        /// runs before both timers are disposed.
        /// </summary>
        private void OnFormClosing2(object sender, EventArgs e)
        {
            Interlocked.Increment(ref autoCloseVersion);
            memoryTimer.Dispose();
            timerResolution.Dispose();
        }
        private static string KeepValue(string value) { return value; }
        private static string KeepPath(string value) { return value; }
        /// <summary>
        /// Only null is rejected; an empty string passes.
        /// </summary>
        private static bool IsNotNullText(string value) { return !(value == null); }

        /// <summary>
        /// Runs as a BackgroundWorker DoWork handler, so it touches no controls and returns data
        /// only through e.Result. An exception here surfaces as the worker's completion error. The
        /// journal is attached to the resolver before any tweak is resolved.
        /// </summary>
        private static void OnLoadTweaksWork(object sender, DoWorkEventArgs e)
        {
            RecordResolver resolver = new RecordResolver();
            resolver.history = RecordJournal.OpenDefault();
            List<SettingDefinition> tweaks = TweakService.GetAllTweaks();
            TweakOutcome[] outcomes = tweaks.Select(resolver.Resolve)
                .Where(IsAppliedOrRestorable)
                .OrderBy(IsUnrecorded)
                .ThenBy(GetTweakName)
                .ToArray();
            e.Result = outcomes;
        }

        /// <summary>
        /// Keeps applied outcomes, and restore outcomes that have a journal record. A restore with
        /// no record is dropped.
        /// </summary>
        private static bool IsAppliedOrRestorable(TweakOutcome outcome) { return outcome.Applied || (outcome.Action == TweakAction.Restore && outcome.Record != null); }
        /// <summary>
        /// As a sort key, false orders before true, so recorded outcomes come first, then by name.
        /// Example: recorded "B", unrecorded "A" and recorded "A" sort to recorded A, recorded B,
        /// unrecorded A.
        /// </summary>
        private static bool IsUnrecorded(TweakOutcome outcome) { return outcome.Record == null; }
        private static string GetTweakName(TweakOutcome outcome) { return outcome.Tweak.Name; }
        private static object GetPairText(KeyValuePair<string, string> pair) { return pair.Key + StringTable.GetCachedString856() + pair.Value; }
        private static bool NeedsRestart(SettingDefinition tweak) { return tweak.RequiresWindowsRestart; }
        private static string GetName(SettingDefinition tweak) { return tweak.Name; }

        /// <summary>
        /// The default button is No, so pressing Enter does not confirm. Only Yes returns true;
        /// closing the dialog returns false.
        /// </summary>
        private bool ConfirmRestart()
        {
            return MessageDialog.CreateMessageDialog(this, StringTable.GetCachedString857(), StringTable.GetCachedString858(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, null)
                == DialogResult.Yes;
        }

        /// <summary>
        /// Steps run in order: save settings, restore display modes, restore gamma. The || stops at
        /// the first failure, so gamma is not restored if display modes fail. Either failure throws
        /// before the process starts. The system-directory tool then runs with no window.
        /// WaitForExit blocks the caller until it ends, and a non-zero exit code throws with that
        /// code appended.
        /// </summary>
        private void RunSystemTool()
        {
            settings.SaveAndNotify();
            if (!DisplayModes.RestoreOriginal() || !gamma.Restore()) { throw new InvalidOperationException(StringTable.GetCachedString859()); }
            using (Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString860()), StringTable.GetCachedString861()) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) { throw new InvalidOperationException(StringTable.GetCachedString862() + process.ExitCode); }
            }
        }

        private void OnRestoreClicked(object sender, EventArgs e) { CreateButton(false, null); }
        private void OnGuardClicked(object sender, EventArgs e) { Guard.StartScan(StringTable.GetCachedString863(), false); }

        /// <summary>
        /// Holds the state for one tabbed content page. Every field must be set before its handlers
        /// fire; panes, frame, nav, show and layout are used without null checks.
        /// </summary>
        private sealed class LayoutContext
        {
            public ContentPage page;
            public CardPanel column;
            public PillStrip nav;
            public Panel frame;
            public Dictionary<string, Control> panes;
            public Action<string> show;
            public Action layout;
            public MainForm mainForm;

            /// <summary>
            /// Every pane is hidden first, so only the chosen one stays visible. A pane is built
            /// once per key and then reused. Add runs only after TryGetValue fails, so a key is
            /// never added twice.
            /// </summary>
            public void ShowPane(string key)
            {
                foreach (Control pane in panes.Values) { pane.Hide(); }
                Control control;
                if (!panes.TryGetValue(key, out control))
                {
                    // Any key that matches none of the named panes falls through to the activity
                    // log pane, so an unknown key still gets a pane and is cached under that key.
                    if (key == StringTable.GetCachedString299()) { control = mainForm.BuildCleanupPage(); }
                    else if (key == StringTable.GetCachedString300()) { control = mainForm.BuildRestorePointsPage(); }
                    else if (key == StringTable.GetCachedString301()) { control = mainForm.BuildOptimizationsPage(); }
                    else if (key == StringTable.GetCachedString302()) { control = mainForm.BuildDriversPage(); }
                    else if (key == StringTable.GetCachedString303()) { control = new OptimizationForm(mainForm.settings.DataDirectory, true); }
                    else { control = mainForm.BuildPackagesPage(); }
                    // Hidden and docked before it joins the frame, so a new pane does not flash
                    // before Show and BringToFront. BringToFront puts it on top among the frame's
                    // other fill-docked panes.
                    control.Hide();
                    control.Dock = DockStyle.Fill;
                    panes.Add(key, control);
                    frame.Controls.Add(control);
                }
                control.Show();
                control.BringToFront();
            }

            /// <summary>
            /// The strip's selected caption is the pane key. NavigateTo moves the highlight first,
            /// so the strip matches the pane that show opens.
            /// </summary>
            public void OnNavSelected(object sender, EventArgs e) { show(nav.SelectedText); }
            public void NavigateTo(string key) { nav.SelectByCaption(key); show(key); }

            /// <summary>
            /// The column is centred: a page 1200 wide with a content width of 900 gives left =
            /// 150, and integer division drops a half pixel. At 144 DPI the scale is 1.5, so the
            /// gap below the nav is 27 px. Minimum height is the larger of Math.Round(652.5), which
            /// is 652 under round-half-to-even, and 435 × horizontal padding / 56; 112 px of
            /// padding gives 870. The frame takes the larger of that minimum and what is left of
            /// the viewport. A null viewport counts as 0, so the minimum applies. SuspendLayout and
            /// ResumeLayout batch the moves into one pass.
            /// </summary>
            public void LayoutPage()
            {
                int width = mainForm.GetMaxContentWidth(page);
                int left = (page.ClientSize.Width - width) / 2;
                int viewportHeight = page.Viewport == null ? 0 : page.Viewport.ClientSize.Height;
                column.SuspendLayout();
                column.SetBounds(left, 0, width, column.Height);
                float scale = DrawingHelpers.GetDpi(mainForm) / 96f;
                nav.Top = mainForm.GetBodyTop(page);
                nav.FitToWidth(width, 34);
                int frameTop = nav.Bottom + (int)Math.Round(18f * scale);
                int minHeight = Math.Max((int)Math.Round(435f * scale), 435 * page.Padding.Horizontal / 56);
                frame.SetBounds(0, frameTop, width, Math.Max(minHeight, viewportHeight - frameTop - page.Padding.Bottom));
                // The column grows to the frame's bottom so the page can scroll to it.
                column.Height = frame.Bottom;
                column.ResumeLayout(true);
            }

            public void OnLayoutChanged(object sender, EventArgs e) { layout(); }
            /// <summary>
            /// Skipped once the page is disposed, so a late resize does not lay out dead controls.
            /// </summary>
            public void OnPageResized(object sender, EventArgs e) { if (!page.IsDisposed) { layout(); } }
        }

        private sealed class ButtonClickContext
        {
            public Action run;
            public void OnRunInvoked(object sender, EventArgs e) { run(); }
        }

        /// <summary>
        /// Both success and failure call ready first, so its step always runs before the view is
        /// filled. On failure, GetBaseException takes the innermost exception's message, and Detail
        /// copies the status text.
        /// </summary>
        private sealed class AsyncLoadContext<TResult>
        {
            public Action ready;
            public ResultPanel view;
            public Action<TResult> show;

            public void EnableControls() { view.Actions.Enabled = view.List.Enabled = true; }
            public void OnSucceeded(TResult result) { ready(); show(result); }
            public void OnFailed(Exception error)
            {
                ready(); view.Status.Text = StringTable.GetCachedString36() + error.GetBaseException().Message; view.Detail.Text = view.Status.Text;
            }
        }

        private sealed partial class FilesPage
        {
            /// <summary>
            /// plan holds the last scan result; null means there is no current plan, and
            /// OnCleanClicked will do nothing. recycle is set by StartScan.
            /// </summary>
            public ResultPanel view;
            public Button system;
            public ScanResult plan;
            public bool recycle;
            public string folder;
            public Action confirm;
            public Action<bool> scan;
            public MainForm mainForm;

            /// <summary>
            /// Assumes every row's Tag is a CleanupCategory; any other Tag throws on the cast. Rows
            /// with a NativePage, or with one fixed name, are forced unchecked and keep the plan.
            /// Any other check change discards the plan, so cleaning needs a new scan.
            /// </summary>
            public void OnItemChecking(object sender, ItemCheckEventArgs e)
            {
                CleanupCategory selected = (CleanupCategory)view.List.Items[e.Index].Tag;
                if (selected.NativePage != null || selected.Name == StringTable.GetCachedString188()) { e.NewValue = CheckState.Unchecked; return; }
                plan = null; view.Status.Text = StringTable.GetPlanResetText();
            }

            public void OnItemChecked(object sender, ItemCheckedEventArgs e) { view.List.Invalidate(); }

            /// <summary>
            /// The system button is enabled only for a selected category with a NativePage. With
            /// nothing selected, it is disabled and Detail keeps its text.
            /// </summary>
            public void OnSelectionChanged(object sender, EventArgs e)
            {
                CleanupCategory selected = view.GetSelectedTag<CleanupCategory>(); system.Enabled = selected != null && selected.NativePage != null;
                if (selected != null) { view.Detail.Text = selected.Hint; }
            }

            public void OnOpenFolderClicked(object sender, EventArgs e)
            {
                CleanupCategory selected = view.GetSelectedTag<CleanupCategory>();
                // Opens the native page, then appends an audit entry under the cleanup key so the
                // action is recorded.
                if (selected != null && selected.NativePage != null) { mainForm.OpenTarget(selected.NativePage, StringTable.GetCachedString38()); AuditLog.Append(mainForm.settings.DataDirectory, StringTable.GetCachedString299(), selected.Name, StringTable.GetNativePageNote()); }
            }

            public void OnCleanClicked()
            {
                CleanupState state = new CleanupState();
                state.Page = this;
                state.current = plan;
                // Returns with no dialog when there is no plan, or when the plan has zero files
                // and zero recycle items.
                if (state.current == null || state.current.Files.Count + state.current.RecycleItems == 0) { return; }
                string ids = string.Join(StringTable.GetCachedString131(), view.List.CheckedItems.Cast<ListViewItem>().Select(state.BuildRowText));
                if (!mainForm.Confirm(StringTable.GetCachedString309(), ids + StringTable.GetCleanSizeLabel() + FileScanner.FormatSize(state.current.Bytes) + StringTable.GetCleanFilesLabel()
                    + state.current.Files.Count + StringTable.GetCleanRecycleLabel() + state.current.RecycleItems + StringTable.GetCleanConfirmEnd())) { return; }
                // The second prompt appears only if the scan flagged recycle and found recycle
                // items; && short-circuits it otherwise. Declining gives false.
                state.UseRecycleBin = recycle && state.current.RecycleItems > 0
                    && mainForm.Confirm(StringTable.GetCachedString178(), StringTable.GetRecycleConfirmStart() + state.current.RecycleItems + StringTable.GetRecycleSizeLabel() + FileScanner.FormatSize(state.current.RecycleBytes) + StringTable.GetRecycleConfirmEnd());
                // Example: 0 files and 5 recycle items, with the recycle prompt declined, stops
                // here. The plan is kept, so a later click asks again.
                if (state.current.Files.Count == 0 && !state.UseRecycleBin) { return; }
                // The owner handle is captured before the load begins. The plan is cleared, so a
                // second click cannot re-run it until a new scan fills plan.
                state.owner = mainForm.Handle; plan = null;
                mainForm.LoadIntoView<string>(view, state.BuildSummary, state.ShowDetail);
            }

            /// <summary>
            /// The plan is cleared up front, so even an empty selection leaves no stale plan. The
            /// HashSet drops duplicate row texts.
            /// </summary>
            public void StartScan(bool start)
            {
                PlanRenderer renderer = new PlanRenderer();
                renderer.Page = this;
                renderer.start = start;
                plan = null;
                renderer.ids = new HashSet<string>(
                    view.List.CheckedItems.Cast<ListViewItem>().Select(GetItemText));
                if (renderer.ids.Count == 0) { view.Status.Text = StringTable.GetNothingSelectedText(); return; }
                // recycle is true when the checked rows include the same text that titles the
                // recycle prompt in OnCleanClicked.
                recycle = renderer.ids.Contains(StringTable.GetCachedString178());
                mainForm.LoadIntoView<ScanResult>(view, renderer.CreatePlan, renderer.ShowPlan);
            }

            public void OnScanClicked(object sender, EventArgs e) { scan(false); }
            public void OnScanAllClicked(object sender, EventArgs e) { scan(true); }

            public string[] FindFolderMatch()
            {
                // FirstOrDefault gives null when no record matches, and OnFolderMatched treats
                // null as nothing to show.
                return AuditLog.ReadRecent(folder).FirstOrDefault(IsMatchingRecord);
            }

            public void OnFolderMatched(string[] record)
            {
                // Shows the last cleanup only when there is a record, no pending plan, and an
                // enabled actions panel. A record from FindFolderMatch has exactly four fields, so
                // indexes 0 and 3 exist.
                if (record == null || plan != null || !view.Actions.Enabled) { return; }
                view.Status.Text = StringTable.GetLastCleanupLabel() + record[0]; view.Detail.Text = record[3];
            }

            private static string GetItemText(ListViewItem item) { return item.Text; }

            private static bool IsMatchingRecord(string[] record)
            {
                // A match needs exactly four fields, the cleanup key in the second, and a fixed
                // ordinal prefix on the fourth.
                return record.Length == 4 && record[1] == StringTable.GetCachedString299()
                    && record[3].StartsWith(StringTable.GetCleanupRecordPrefix(), StringComparison.Ordinal);
            }

            private sealed partial class CleanupState
            {
                /// <summary>
                /// Per-clean state: the owning page, the plan at the time of the click, the user's
                /// recycle-bin choice and the owner window handle.
                /// </summary>
                public FilesPage Page;
                public ScanResult current;
                public bool UseRecycleBin;
                public nint owner;
                private static Func<CleanupFile, long> bytesSelector;
                private static Func<string, string> keySelector;
            }
        }
    }
}
