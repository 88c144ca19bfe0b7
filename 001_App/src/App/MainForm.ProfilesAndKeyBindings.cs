/*
 * Nested helper objects here hold the state and event handlers behind several MainForm dialogs and
 * pages: saving edited options back into a profile file, laying out option rows, acting on,
 * comparing and exporting profiles, the key-binding page, and the tweak scan page. Each class
 * keeps its controls and shared context objects in public fields, and its methods are attached as
 * event handlers or delegates, so those fields must be set before any handler fires. Saving reads
 * the target file again, refuses if any edited key changed on disk, asks the user to confirm a
 * change summary and only then writes. The scan controller starts scans with Task.Run, hands
 * results back to the UI thread through BeginInvoke and keeps one cancellation source per running
 * scan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Backs the profile edit dialog: Changes holds the pending edits and the values they were
        /// made against, Context the profile file and the owning form, and dialog is the form that
        /// reports any error and is closed on success.
        /// </summary>
        private sealed class SaveProfileHandler
        {
            public MainForm.ProfileChangeTracker Changes;

            public MainForm.ProfileFileContext Context;

            public Form dialog;

            public SaveProfileHandler()
            {
            }

            public void OpenSettingsDialog(object sender, EventArgs e)
            {
                this.Context.Owner.ShowSystemInfo(this.dialog);
            }

            /// <summary>
            /// Writes pending edits into the profile file after a conflict check and a user
            /// confirmation. With no pending edits it returns at once and leaves the dialog open.
            /// </summary>
            public void SaveChanges(object sender, EventArgs e)
            {
                if (this.Changes.pending.Count == 0)
                {
                    return;
                }
                try
                {
                    // The diff state carries the freshly parsed file so its IsChanged method can
                    // be passed as a predicate to Any below.
                    MainForm.SaveProfileHandler.ProfileDiffState diff = new MainForm.SaveProfileHandler.ProfileDiffState();
                    diff.Owner = this;
                    diff.Changes = this.Changes;
                    diff.Context = this.Context;
                    // The path is checked against the configured install location before the file
                    // is read.
                    Install.VerifyInstallPath(this.Context.Owner.settings.ConfigPath, StringTable.LoadText511(), this.Context.path);
                    // The raw bytes are kept and passed to ApplyProfile later, so the write is
                    // based on exactly the contents that were parsed and compared here.
                    byte[] contents = File.ReadAllBytes(this.Context.path);
                    diff.latest = ProfileManager.ParseSettings(FileHelper.ReadAllLines(contents));
                    // Conflict check: if any edited key is missing from the file or now differs
                    // from the value the edit started from, the save is abandoned with an
                    // exception that the catch block shows. Example: X was off when edited to on,
                    // but the file now says auto, so the save stops.
                    if (this.Changes.pending.Keys.Any<string>(new Func<string, bool>(diff.IsChanged)))
                    {
                        throw new InvalidOperationException(StringTable.aJz());
                    }
                    string summary = ProfileManager.FormatChanges(diff.latest, this.Changes.pending);
                    // An empty summary means nothing would change; returning here, like a declined
                    // confirmation, leaves the dialog open and writes nothing.
                    if (summary.Length == 0 || !this.Context.Owner.ConfirmOverwrite(this.dialog, summary))
                    {
                        return;
                    }
                    // The path is checked again because the confirmation dialog above can wait on
                    // the user for any length of time before the write.
                    Install.VerifyInstallPath(this.Context.Owner.settings.ConfigPath, StringTable.LoadText511(), this.Context.path);
                    MetadataRecord profile = new MetadataRecord();
                    profile.Id = StringTable.ajA();
                    profile.Name = StringTable.LoadText519();
                    profile.Values = this.Changes.pending;
                    // Only the pending keys are applied, using the bytes read before the conflict
                    // check.
                    ProfileManager.ApplyProfile(this.Context.path, profile, this.Changes.pending.Keys, contents);
                    // Setting DialogResult on a modal form closes it, so the dialog ends only
                    // after a successful write.
                    this.dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception exception)
                {
                    // Any failure, including a detected conflict, is shown over the dialog, which
                    // stays open with the edits intact.
                    MessageDialog.CreateMessageDialog(this.dialog, exception.Message, StringTable.LoadText519(), MessageBoxButtons.OK);
                }
            }

            private sealed class ProfileDiffState
            {
                public MainForm.SaveProfileHandler Owner;

                public MainForm.ProfileChangeTracker Changes;

                public MainForm.ProfileFileContext Context;

                public Dictionary<string, string> latest;

                public ProfileDiffState()
                {
                }

                /// <summary>
                /// True when the key is gone from the file or its file value differs from
                /// Changes.current for that key. Example: current {A=1}, file {A=2} gives true;
                /// file {A=1} gives false.
                /// </summary>
                public bool IsChanged(string k)
                {
                    if (!this.latest.ContainsKey(k))
                    {
                        return true;
                    }
                    return this.latest[k] != this.Changes.current[k];
                }
            }
        }

        /// <summary>
        /// Shows only the option rows of the selected group and stacks the visible ones vertically
        /// in the rows panel.
        /// </summary>
        private sealed class OptionRowLayout
        {
            public MainForm.SaveProfileHandler Owner;

            public MainForm.ProfileChangeTracker Changes;

            public MainForm.ProfileFileContext Context;

            public StyledComboBox groups;

            public CardPanel rows;

            public List<KeyValuePair<CheckDefinition, System.Windows.Forms.Control>> optionRows;

            public OptionRowLayout()
            {
            }

            /// <summary>
            /// Selection index 0 shows every row; any other index shows only rows whose Group
            /// equals the combo box text.
            /// </summary>
            public void RelayoutRows(object sender, EventArgs e)
            {
                this.rows.SuspendLayout();
                // Scrolling back to the top first makes the Location values below count from the
                // top of the content rather than from the scrolled view.
                this.rows.AutoScrollPosition = System.Drawing.Point.Empty;
                // Rows start 8 pixels down and each visible row takes 39 pixels, so three visible
                // rows sit at 8, 47 and 86; hidden rows keep their old position and take no space.
                int top = 8;
                foreach (KeyValuePair<CheckDefinition, System.Windows.Forms.Control> keyValuePair in this.optionRows)
                {
                    bool visible = this.groups.SelectedIndex == 0 || keyValuePair.Key.Group == this.groups.Text;
                    keyValuePair.Value.Visible = visible;
                    if (visible)
                    {
                        keyValuePair.Value.Location = new System.Drawing.Point(0, top);
                        top = top + 39;
                    }
                }
                this.rows.ResumeLayout();
            }
        }

        /// <summary>
        /// Records one option's combo box choice into the shared pending edits.
        /// </summary>
        private sealed class ChoiceChangedHandler
        {
            public MainForm.OptionRowLayout Layout;

            public MainForm.SaveProfileHandler Owner;

            public MainForm.ProfileChangeTracker Changes;

            public MainForm.ProfileFileContext Context;

            public string key;

            public StyledComboBox choice;

            public ChoiceChangedHandler()
            {
            }

            public void ApplyChoice(object sender, EventArgs e)
            {
                // Index 0, or -1 with no selection, means no change: the key is removed from
                // pending so it is neither written nor checked for conflicts. Any other choice
                // stores the displayed text.
                if (this.choice.SelectedIndex <= 0)
                {
                    this.Changes.pending.Remove(this.key);
                    return;
                }
                this.Changes.pending[this.key] = this.choice.Text;
            }
        }

        /// <summary>
        /// Menu actions for one profile; Save and SaveAs differ only in the flag passed to
        /// ApplyProfileFile.
        /// </summary>
        private sealed class ProfileActions
        {
            public MainForm Owner;

            public MetadataRecord profile;

            public string path;

            public ProfileActions()
            {
            }

            public void Open(object sender, EventArgs e)
            {
                this.Owner.ShowProfileDetails(this.profile);
            }

            public void Save(object sender, EventArgs e)
            {
                this.Owner.ApplyProfileFile(this.profile, this.path, false);
            }

            public void SaveAs(object sender, EventArgs e)
            {
                this.Owner.ApplyProfileFile(this.profile, this.path, true);
            }
        }

        /// <summary>
        /// Holds the path of the file a backup was taken from.
        /// </summary>
        private sealed class BackupInfo
        {
            public string path;

            public BackupInfo()
            {
            }
        }

        /// <summary>
        /// Pairs a file's bytes as they were read with the settings parsed from a backup.
        /// </summary>
        private sealed class BackupFile
        {
            public MainForm.BackupInfo Info;

            public byte[] source;

            public Dictionary<string, string> backup;

            public BackupFile()
            {
            }

            /// <summary>
            /// Keys absent from the backup yield a fixed fallback text instead of throwing.
            /// </summary>
            public string GetBackupValue(string k)
            {
                if (!this.backup.ContainsKey(k))
                {
                    return StringTable.aja();
                }
                return this.backup[k];
            }

            /// <summary>
            /// Reads the file again and compares it byte for byte with the stored bytes; any edit
            /// since reading, even one that keeps the same settings, gives false.
            /// </summary>
            public bool IsUnchanged()
            {
                byte[] array = File.ReadAllBytes(this.Info.path);
                return array.SequenceEqual<byte>(this.source);
            }
        }

        /// <summary>
        /// Shared list of profiles that the comparer's combo box indexes refer to.
        /// </summary>
        private sealed class AvailableProfiles
        {
            public List<MetadataRecord> available;

            public AvailableProfiles()
            {
            }
        }

        /// <summary>
        /// Shows a side-by-side text diff of the two profiles picked in the left and right combo
        /// boxes; both change handlers call refresh, which is expected to lead to UpdateDiff.
        /// </summary>
        private sealed class ProfileComparer
        {
            public MainForm.AvailableProfiles Profiles;

            public StyledComboBox left;

            public StyledComboBox right;

            public HexTextBox output;

            public Action refresh;

            public ProfileComparer()
            {
            }

            /// <summary>
            /// Both combo box indexes must be valid positions in the available list, since they are
            /// used directly as list indexes.
            /// </summary>
            public void UpdateDiff()
            {
                MainForm.ProfileComparer.ComparisonContext context = new MainForm.ProfileComparer.ComparisonContext();
                context.Owner = this;
                context.Profiles = this.Profiles;
                context.LeftProfile = this.Profiles.available[this.left.SelectedIndex];
                context.RightProfile = this.Profiles.available[this.right.SelectedIndex];
                // The key set ignores case, so keys differing only in case across the two profiles
                // produce one line.
                HashSet<string> keys = new HashSet<string>(context.LeftProfile.Values.Keys, StringComparer.OrdinalIgnoreCase);
                keys.UnionWith(context.RightProfile.Values.Keys);
                // One line per key, ordered by key; each shows the key, the left value and the
                // right value, with a placeholder on the side missing the key. Example: left
                // {A=1}, right {B=2} gives a line for A with 1 and the placeholder, then a line
                // for B with the placeholder and 2.
                this.output.Text = string.Join(Environment.NewLine, keys.OrderBy<string, string>((string key) => key).Select<string, string>(new Func<string, string>(context.FormatLine)));
            }

            public void OnLeftChanged(object sender, EventArgs e)
            {
                this.refresh();
            }

            public void OnRightChanged(object sender, EventArgs e)
            {
                this.refresh();
            }

            private sealed class ComparisonContext
            {
                public MainForm.ProfileComparer Owner;

                public MainForm.AvailableProfiles Profiles;

                public MetadataRecord LeftProfile;

                public MetadataRecord RightProfile;

                public ComparisonContext()
                {
                }

                public string FormatLine(string k)
                {
                    return k + StringTable.aLX() + (this.LeftProfile.Values.ContainsKey(k) ? this.LeftProfile.Values[k] : StringTable.Tu()) + StringTable.aLx() + (this.RightProfile.Values.ContainsKey(k) ? this.RightProfile.Values[k] : StringTable.Tu());
                }
            }
        }

        /// <summary>
        /// Shared list of profiles that the export combo box indexes refer to.
        /// </summary>
        private sealed class ExportSource
        {
            public List<MetadataRecord> available;

            public ExportSource()
            {
            }
        }

        /// <summary>
        /// Holds the selection dialog that export closes on success.
        /// </summary>
        private sealed class ExportDialogHolder
        {
            public Form select;

            public ExportDialogHolder()
            {
            }
        }

        /// <summary>
        /// Exports the profile selected in box to a file the user picks.
        /// </summary>
        private sealed class ExportHandler
        {
            public MainForm.ExportDialogHolder Holder;

            public MainForm.ExportSource Source;

            public StyledComboBox box;

            public ExportHandler()
            {
            }

            public void OnExportClick(object sender, EventArgs e)
            {
                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = StringTable.GetCachedString853();
                    // The suggested file name is the profile's name plus a fixed suffix.
                    saveFileDialog.FileName = this.Source.available[this.box.SelectedIndex].Name + StringTable.aIF();
                    if (saveFileDialog.ShowDialog(this.Holder.select) == DialogResult.OK)
                    {
                        // The selected index is read again after the save dialog closes, so it
                        // must still point into the available list; a successful save also closes
                        // the selection dialog.
                        ProfileManager.SaveProfile(this.Source.available[this.box.SelectedIndex], saveFileDialog.FileName);
                        this.Holder.select.DialogResult = DialogResult.OK;
                    }
                }
            }
        }

        /// <summary>
        /// State and handlers of the key-binding page. Cards are created lazily per definition id,
        /// and each card's bind-state label is updated once the active bindings are loaded.
        /// </summary>
        private sealed class KeyBindingsPage
        {
            /// <summary>
            /// Per definition id: the selection check box, the key text box and the bind-state
            /// label, filled in as cards are built.
            /// </summary>
            public Dictionary<string, System.Windows.Forms.CheckBox> selected;

            public Dictionary<string, System.Windows.Forms.TextBox> keys;

            public Dictionary<string, System.Windows.Forms.Label> bindStates;

            /// <summary>
            /// Stays null until SetActiveBinds or ClearActiveBinds runs; until then bind states are
            /// not resolved.
            /// </summary>
            public Dictionary<string, string> activeBinds;

            public Action<CommandEntry> refreshState;

            /// <summary>
            /// One lazy card per definition id; ApplyFilter looks every shown definition up here,
            /// so each definition needs an entry.
            /// </summary>
            public Dictionary<string, Lazy<System.Windows.Forms.Control>> cards;

            public HexTextBox search;

            public PillStrip category;

            public System.Windows.Forms.Label pathLabel;

            public CardLayoutPanel grid;

            public Action rebuild;

            /// <summary>
            /// The entries whose default keys LoadBindings reads from the keys file.
            /// </summary>
            public CommandEntry[] working;

            public MainForm Owner;

            public string keysPath;

            public List<CommandEntry> definitions;

            public bool canRestore;

            public KeyBindingsPage()
            {
            }

            /// <summary>
            /// Resolves a card's bind-state label once. It acts only when bindings are loaded, the
            /// card's label exists and it still shows its initial text, so a label already resolved
            /// or changed by other actions is left alone.
            /// </summary>
            public void RefreshBindState(CommandEntry definition)
            {
                System.Windows.Forms.Label label;
                if (this.activeBinds != null && this.bindStates.TryGetValue(definition.Id, out label) && label.Text == StringTable.LoadText556())
                {
                    string text;
                    // Matches when the file binds the definition's default key (a fallback string
                    // if null) to the definition's action, ignoring case; otherwise the label gets
                    // the other outcome text.
                    label.Text = (this.activeBinds.TryGetValue(definition.DefaultKey ?? StringTable.GetCachedString38(), out text) && string.Equals(text, definition.Action, StringComparison.OrdinalIgnoreCase) ? StringTable.GetCachedString32() : StringTable.ajB());
                }
            }

            /// <summary>
            /// The card is built on first access to the Lazy's Value; CardFactory captures this
            /// page and the definition for that later call.
            /// </summary>
            public Lazy<System.Windows.Forms.Control> CreateCard(CommandEntry definition)
            {
                MainForm.KeyBindingsPage.CardFactory factory = new MainForm.KeyBindingsPage.CardFactory();
                factory.Owner = this;
                factory.definition = definition;
                return new Lazy<System.Windows.Forms.Control>(new Func<System.Windows.Forms.Control>(factory.Build));
            }

            /// <summary>
            /// The search box shows a placeholder in muted color when empty; entering clears it and
            /// switches to the main text color.
            /// </summary>
            public void OnSearchEnter(object sender, EventArgs e)
            {
                if (this.search.Text == StringTable.LoadText548())
                {
                    this.search.Text = StringTable.GetCachedString38();
                    this.search.ForeColor = MainForm.TextMain;
                }
            }

            /// <summary>
            /// Leaving with an empty box restores the placeholder, which ApplyFilter treats as no
            /// query.
            /// </summary>
            public void OnSearchLeave(object sender, EventArgs e)
            {
                if (this.search.Text.Length == 0)
                {
                    this.search.Text = StringTable.LoadText548();
                    this.search.ForeColor = MainForm.TextMuted;
                }
            }

            public void OnSaveKeys(object sender, EventArgs e)
            {
                this.Owner.ApplySelectedKeys(this.definitions, this.selected, this.keys, this.keysPath);
            }

            public void OnResetKeys(object sender, EventArgs e)
            {
                this.Owner.ShowEditDialog(this.keysPath);
            }

            /// <summary>
            /// Replaces the keys file, with ClearMetadata as the action passed in, then releases
            /// the page; any failure is shown instead of propagating.
            /// </summary>
            public void OnRestoreDefaults(object sender, EventArgs e)
            {
                try
                {
                    this.Owner.ReplaceConfigFile(this.keysPath, StringTable.LoadText561(), new Action<string>(MetadataFile.ClearMetadata));
                    this.Owner.ReleasePage(StringTable.LoadText424());
                }
                catch (Exception exception)
                {
                    MessageDialog.CreateMessageDialog(this.Owner, exception.Message, StringTable.LoadText710(), MessageBoxButtons.OK);
                }
            }

            /// <summary>
            /// Leaves 8 pixels of margin but never drops below 1 pixel, so a width of 5 gives 1.
            /// </summary>
            public void ResizePathLabel(int width)
            {
                this.pathLabel.Width = Math.Max(1, width - 8);
            }

            /// <summary>
            /// Narrows the definitions by category and search text and hands the matching lazy
            /// cards to the grid.
            /// </summary>
            public void ApplyFilter()
            {
                IEnumerable<CommandEntry> definitions = this.definitions;
                string text;
                // The placeholder counts as an empty query; real input is trimmed.
                if (this.search.Text == StringTable.LoadText548())
                {
                    text = StringTable.GetCachedString38();
                }
                else
                {
                    text = this.search.Text.Trim();
                }
                string query = text;
                // Index 0 of the category pills means all categories.
                if (this.category.SelectedIndex > 0)
                {
                    // SelectedText is the text of the selected category pill.
                    definitions = from definition in definitions
                                  where definition.Category == this.category.SelectedText
                                  select definition;
                }
                if (query.Length > 0)
                {
                    // The query is searched case-insensitively in one string built from name,
                    // description, action and category, so a match in any of these fields keeps
                    // the definition.
                    definitions = from definition in definitions
                                  where (definition.Name + StringTable.of() + definition.Description + StringTable.of() + definition.Action + StringTable.of() + definition.Category).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                                  select definition;
                }
                // The LINQ chain is deferred, so filtering runs when SetCards enumerates it; cards
                // not yet built are built then only if the grid reads their Value.
                this.grid.SetCards(from definition in definitions
                                   select this.cards[definition.Id]);
            }

            public void OnSearchChanged(object sender, EventArgs e)
            {
                this.rebuild();
            }

            public void OnRebuildClick(object sender, EventArgs e)
            {
                this.rebuild();
            }

            /// <summary>
            /// Reads from the keys file the values of each distinct default key in working, so
            /// shared keys are requested once.
            /// </summary>
            public Dictionary<string, string> LoadBindings()
            {
                string path = this.keysPath;
                CommandEntry[] working = this.working;
                return MetadataFile.ReadValues(path, (from entry in working
                                                      select entry.DefaultKey).Distinct<string>());
            }

            /// <summary>
            /// Stores the loaded bindings and resolves every definition's bind state.
            /// </summary>
            public void SetActiveBinds(Dictionary<string, string> binds)
            {
                this.activeBinds = binds;
                foreach (CommandEntry obj in this.definitions)
                {
                    this.refreshState(obj);
                }
            }

            /// <summary>
            /// On a load failure the exception is ignored and an empty map is used, so each label
            /// still showing its initial text gets the no-match outcome rather than staying
            /// unresolved.
            /// </summary>
            public void ClearActiveBinds(Exception exception)
            {
                this.activeBinds = new Dictionary<string, string>();
                foreach (CommandEntry obj in this.definitions)
                {
                    this.refreshState(obj);
                }
            }

            /// <summary>
            /// Deferred builder behind each lazy card.
            /// </summary>
            private sealed class CardFactory
            {
                public MainForm.KeyBindingsPage Owner;

                public CommandEntry definition;

                public CardFactory()
                {
                }

                public System.Windows.Forms.Control Build()
                {
                    System.Windows.Forms.Control result = this.Owner.Owner.BuildTweakCard(this.definition, this.Owner.keysPath, this.Owner.canRestore, this.Owner.selected, this.Owner.keys, this.Owner.bindStates);
                    // The state is refreshed right after building so a card made after the
                    // bindings loaded shows its resolved state; its label is registered by
                    // BuildTweakCard before this call.
                    this.Owner.refreshState(this.definition);
                    return result;
                }
            }
        }

        /// <summary>
        /// Handlers of one key-binding card, working on its key text box and state label for one
        /// definition and keys file.
        /// </summary>
        private sealed class DefinitionActions
        {
            public HexTextBox key;

            public System.Windows.Forms.Label state;

            public MainForm Owner;

            public CommandEntry definition;

            public string path;

            public DefinitionActions()
            {
            }

            public void ShowDetails(object sender, EventArgs e)
            {
                // The detail text shows the action resolved for the current key text, or a
                // fallback line when that is null or empty, followed by side effects and the
                // source note.
                string text = this.definition.ResolveAction(this.key.Text);
                MessageDialog.CreateMessageDialog(this.Owner, this.definition.Description + StringTable.ajb() + (string.IsNullOrEmpty(text) ? StringTable.ajC() : text) + StringTable.ajc() + this.definition.SideEffects + StringTable.LoadText530() + this.definition.SourceNote, this.definition.Name);
            }

            public void ApplyDefinition(object sender, EventArgs e)
            {
                // After copying, the state label is set to a fixed text.
                this.Owner.CopyTweakValue(this.definition, this.key.Text);
                this.state.Text = StringTable.ajD();
            }

            public void ApplyIfValid(object sender, EventArgs e)
            {
                // The page is released only when ApplyTweak reports success.
                if (this.Owner.ApplyTweak(this.definition, this.key.Text, this.path))
                {
                    this.Owner.ReleasePage(StringTable.LoadText424());
                }
            }

            public void RestoreFromFile(object sender, EventArgs e)
            {
                try
                {
                    // The keys file path is checked against the configured install location before
                    // anything is imported into it.
                    Install.VerifyInstallPath(this.Owner.settings.ConfigPath, StringTable.LoadText561(), this.path);
                    MetadataFile.ImportSidecarValue(this.path, this.key.Text);
                    this.state.Text = StringTable.ajd();
                }
                catch (Exception exception)
                {
                    MessageDialog.CreateMessageDialog(this.Owner, exception.Message, StringTable.LoadText710(), MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Reads the selection and key text of cards by definition id.
        /// </summary>
        private sealed class SelectionReader
        {
            public Dictionary<string, System.Windows.Forms.CheckBox> selected;

            public Dictionary<string, System.Windows.Forms.TextBox> keys;

            public SelectionReader()
            {
            }

            public bool IsSelected(CommandEntry definition)
            {
                // A definition with no check box, for example one whose card was never built,
                // counts as not selected.
                return this.selected.ContainsKey(definition.Id) && this.selected[definition.Id].Checked;
            }

            public string GetKeyText(CommandEntry definition)
            {
                // Expects a key text box for the definition; the dictionary indexer throws
                // KeyNotFoundException otherwise.
                return this.keys[definition.Id].Text;
            }
        }

        /// <summary>
        /// Target file and owning form for the import dialog.
        /// </summary>
        private sealed class ImportSource
        {
            public MainForm Owner;

            public string path;

            public ImportSource()
            {
            }
        }

        private sealed class ImportDialogHolder2
        {
            public Form dialog;

            public ImportDialogHolder2()
            {
            }
        }

        /// <summary>
        /// Handlers of the import dialog's key and action fields.
        /// </summary>
        private sealed class ImportHandler
        {
            public MainForm.ImportDialogHolder2 DialogHolder;

            public MainForm.ImportSource Source;

            public HexTextBox key;

            public HexTextBox action;

            public ImportHandler()
            {
            }

            public void CopyToClipboard(object sender, EventArgs e)
            {
                try
                {
                    // Validation runs first, so nothing reaches the clipboard when the pair is
                    // rejected; the error is shown instead.
                    MetadataFile.ValidateKeyValue(this.key.Text, this.action.Text);
                    // The action text has one fixed string replaced by another before it is
                    // wrapped with the key between fixed delimiters.
                    Clipboard.SetText(StringTable.WV() + this.key.Text + StringTable.Wv() + this.action.Text.Replace(StringTable.WU(), StringTable.Wt()) + StringTable.WU());
                }
                catch (Exception exception)
                {
                    MessageDialog.CreateMessageDialog(this.DialogHolder.dialog, exception.Message, StringTable.GetCachedString237(), MessageBoxButtons.OK);
                }
            }

            public void Confirm(object sender, EventArgs e)
            {
                try
                {
                    // The dialog closes only when VerifyConfigFile returns true; a false result
                    // keeps it open, and exceptions are shown over it.
                    if (this.Source.Owner.VerifyConfigFile(this.DialogHolder.dialog, this.Source.path, this.key.Text, this.action.Text))
                    {
                        this.DialogHolder.dialog.DialogResult = DialogResult.OK;
                    }
                }
                catch (Exception exception)
                {
                    MessageDialog.CreateMessageDialog(this.DialogHolder.dialog, exception.Message, StringTable.GetCachedString237(), MessageBoxButtons.OK);
                }
            }
        }

        private sealed partial class ScanController
        {
            /// <summary>
            /// Latest evaluated state per tweak id; filters, the details message and the error copy
            /// all read from it.
            /// </summary>
            public Dictionary<string, TweakState> scanResults;

            public HexTextBox search;

            public PillStrip category;

            public StyledComboBox risk;

            public StyledComboBox stateFilter;

            public AnimatedButton scan;

            public AnimatedButton cancel;

            public AnimatedButton errors;

            public SlimProgressBar progress;

            public System.Windows.Forms.Label summaryLabel;

            public TweakCardGrid list;

            public ContentPage page;

            public Action rebuild;

            /// <summary>
            /// Reset to zero when a scan starts.
            /// </summary>
            public int scannedCount;

            /// <summary>
            /// Non-null while a scan is in progress; StartScanAsync refuses to start another until
            /// OnScanFinished clears it.
            /// </summary>
            public CancellationTokenSource currentScan;

            /// <summary>
            /// Delegate for running an update on the UI thread.
            /// </summary>
            public Action<Action> post;

            /// <summary>
            /// Called by the start button and by CheckGuard to begin a scan.
            /// </summary>
            public Action startScan;

            public MainForm Owner;

            public List<SettingDefinition> allTweaks;

            public ScanController()
            {
            }

            /// <summary>
            /// Placeholder handling of the search box, matching the key-binding page but with this
            /// page's own placeholder text.
            /// </summary>
            public void OnSearchEnter(object sender, EventArgs e)
            {
                if (this.search.Text == StringTable.LoadText574())
                {
                    this.search.Text = StringTable.GetCachedString38();
                    this.search.ForeColor = MainForm.TextMain;
                }
            }

            public void OnSearchLeave(object sender, EventArgs e)
            {
                if (this.search.Text.Length == 0)
                {
                    this.search.Text = StringTable.LoadText574();
                    this.search.ForeColor = MainForm.TextMuted;
                }
            }

            /// <summary>
            /// Keeps the summary label within the available width minus its margins, capped at a
            /// DPI-scaled 570 and at least 1 pixel.
            /// </summary>
            public void ResizeSummary(int width)
            {
                this.summaryLabel.Width = Math.Min(DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this.Owner), 570), Math.Max(1, width - this.summaryLabel.Margin.Horizontal));
                // Height is the wrapped text height plus 4, but never less than the DPI-scaled
                // SectionSidePadding.
                this.summaryLabel.Height = Math.Max(DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this.Owner), SectionSidePadding), TextRenderer.MeasureText(this.summaryLabel.Text, this.summaryLabel.Font, new Size(this.summaryLabel.Width, 0), TextFormatFlags.WordBreak).Height + 4);
            }

            /// <summary>
            /// Builds the visible tweak list from all tweaks by category, risk, state and search
            /// text, then hands it to the list.
            /// </summary>
            public void ApplyFilters()
            {
                MainForm.ScanController.ScanFilter filter = new MainForm.ScanController.ScanFilter();
                filter.Controller = this;
                string title;
                if (this.search.Text == StringTable.LoadText574())
                {
                    title = StringTable.GetCachedString38();
                }
                else
                {
                    title = this.search.Text.Trim();
                }
                filter.query = title;
                filter.selectedCategory = this.category.SelectedText;
                IEnumerable<SettingDefinition> enumerable = this.allTweaks;
                // As on the key-binding page, index 0 of the category and risk selectors means no
                // filter.
                if (this.category.SelectedIndex > 0)
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.InCategory));
                }
                filter.selectedRisk = this.risk.SelectedItem as string;
                if (this.risk.SelectedIndex > 0 && filter.selectedRisk != null)
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.HasRisk));
                }
                // The state selector picks at most one state predicate by comparing its text with
                // each option's label; text matching no label adds no state filter.
                string text = this.stateFilter.SelectedItem as string;
                if (text == StringTable.LoadText580())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.IsApplied));
                }
                else if (text == StringTable.LoadText581())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.IsScanned));
                }
                else if (text == StringTable.LoadText582())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.IsInTool));
                }
                else if (text == StringTable.LoadText583())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.NeedsAttention));
                }
                else if (text == StringTable.LoadText584())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.IsAdminOnlyUnavailable));
                }
                else if (text == StringTable.LoadText585())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(ScanController.NeedsRestart));
                }
                else if (text == StringTable.LoadText586())
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.IsCompletedWithStatus));
                }
                if (filter.query.Length > 0)
                {
                    enumerable = enumerable.Where(new Func<SettingDefinition, bool>(filter.MatchesSearch));
                }
                // OrderBy on a bool sorts false before true and is stable, so tweaks for which
                // IsUnavailable is false come first, each group keeping its filtered order.
                this.list.SetItems(enumerable.OrderBy<SettingDefinition, bool>(new Func<SettingDefinition, bool>(filter.IsUnavailable)));
            }

            /// <summary>
            /// Applies or reverts one tweak on the UI thread, reports the outcome, and then always
            /// re-evaluates the tweak so its card matches the system.
            /// </summary>
            public void RunTweak(SettingDefinition tweak, App2.TweakAction truth)
            {
                try
                {
                    try
                    {
                        // While the guard is busy nothing is applied; only a notice is shown,
                        // though the finally block still refreshes the tweak.
                        if (this.Owner.Guard != null && this.Owner.Guard.Busy)
                        {
                            MessageDialog.CreateMessageDialog(this.Owner, StringTable.LoadText743(), tweak.Name);
                        }
                        else
                        {
                            // The outcome is prepared against the default journal, and nothing
                            // further happens unless the user confirms it.
                            TweakOutcome outcome = TweakApplier.ApplyTweak(tweak, RecordJournal.OpenDefault(), truth);
                            if (this.Owner.ConfirmTweak(outcome))
                            {
                                // For tweaks needing a Windows restart, the state is captured
                                // before applying so it can be compared afterwards.
                                string text = tweak.RequiresWindowsRestart ? TweakService.GetCurrentState(tweak) : null;
                                string message;
                                // The elevated channel is disposed as soon as ApplyWithFallback
                                // returns.
                                using (ElevatedChannel channel = new ElevatedChannel())
                                {
                                    message = this.Owner.ApplyWithFallback(this.Owner, outcome, channel);
                                }
                                // The message is shown when it equals one fixed text or lacks a
                                // fixed ending; otherwise, only for a restart-requiring tweak
                                // whose state changed since before the apply, the tweak is passed
                                // to ApplyTweaks.
                                if (message == StringTable.GetCachedString73())
                                {
                                    MessageDialog.CreateMessageDialog(this.Owner, message, tweak.Name);
                                }
                                else if (!message.EndsWith(StringTable.ajE(), StringComparison.Ordinal))
                                {
                                    MessageDialog.CreateMessageDialog(this.Owner, message, tweak.Name);
                                }
                                else if (tweak.RequiresWindowsRestart && text != TweakService.GetCurrentState(tweak))
                                {
                                    this.Owner.ApplyTweaks(new SettingDefinition[] { tweak });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.CreateMessageDialog(this.Owner, ex.Message, StringTable.LoadText540());
                    }
                }
                finally
                {
                    // Runs on every path, including errors and the busy case, so the stored state
                    // always reflects what is read back now.
                    TweakState result = TweakScanner.EvaluateTweak(tweak, new Func<SettingDefinition, string>(TweakService.GetCurrentState), new Func<SettingDefinition, bool>(TweakService.IsEnabled));
                    try
                    {
                        // Whether a snapshot exists is best effort: a SystemException leaves the
                        // freshly evaluated value in place.
                        result.HasSnapshot = TweakApplier.HasCurrentState(tweak, RecordJournal.OpenDefault());
                    }
                    catch (SystemException)
                    {
                    }
                    // The stored result is replaced, the card repainted and the filtered list
                    // rebuilt, since the tweak may now fall in or out of the state filter.
                    this.scanResults[tweak.Id] = result;
                    this.list.InvalidateItemById(tweak.Id);
                    this.rebuild();
                }
            }

            /// <summary>
            /// Shows a details message for a tweak unless the owner's HandleAction takes care of it
            /// first.
            /// </summary>
            public void ShowUnavailable(SettingDefinition tweak)
            {
                if (this.Owner.HandleAction(tweak))
                {
                    return;
                }
                string text;
                try
                {
                    // A failed state read puts the exception message in the text instead of
                    // aborting the dialog.
                    text = TweakService.GetCurrentState(tweak);
                }
                catch (Exception ex)
                {
                    text = ex.Message;
                }
                // Reads scanResults with the indexer, so the tweak must already have a scan
                // result.
                MessageDialog.CreateMessageDialog(this.Owner, tweak.Effect + StringTable.aje() + tweak.Category + StringTable.ajF() + text + ((this.scanResults[tweak.Id].Unavailability == null) ? StringTable.GetCachedString38() : (StringTable.ajf() + this.scanResults[tweak.Id].Unavailability)) + StringTable.ajG() + (this.scanResults[tweak.Id].HasSnapshot ? StringTable.ajH() : StringTable.ajg()) + StringTable.ajh() + Convert.ToString(tweak.EnabledValue) + StringTable.ajI() + tweak.Risk + StringTable.aji() + (tweak.RequiresAdmin ? StringTable.ajj() : StringTable.ajJ()) + StringTable.ajK() + (tweak.RequiresRestart ? StringTable.ajj() : StringTable.ajJ()) + StringTable.GetCachedString11() + (tweak.UnavailableReason ?? StringTable.GetCachedString38()), tweak.Name);
            }

            /// <summary>
            /// The filter, risk, state and list change handlers all just call rebuild.
            /// </summary>
            public void OnFilterChanged(object sender, EventArgs e)
            {
                this.rebuild();
            }

            public void OnRiskChanged(object sender, EventArgs e)
            {
                this.rebuild();
            }

            public void OnStateChanged(object sender, EventArgs e)
            {
                this.rebuild();
            }

            public void OnListChanged(object sender, EventArgs e)
            {
                this.rebuild();
            }

            /// <summary>
            /// Queues an update on the UI thread through the owner's BeginInvoke, wrapped in a
            /// PageRefresher that also holds this controller.
            /// </summary>
            public void PostToUi(Action update)
            {
                MainForm.ScanController.PageRefresher refresher = new MainForm.ScanController.PageRefresher();
                refresher.Controller = this;
                refresher.update = update;
                try
                {
                    this.Owner.BeginInvoke(new Action(refresher.Refresh));
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke throws InvalidOperationException when the form has no handle;
                    // the update is dropped silently only while the form is closing, disposed or
                    // not yet created, and rethrown otherwise.
                    if (this.Owner.IsDisposed || this.Owner.Disposing || !this.Owner.IsHandleCreated)
                    {
                        return;
                    }
                    throw;
                }
            }

            /// <summary>
            /// Starts a background scan unless one is running: a new cancellation source is stored
            /// as currentScan, counters and progress are reset and the buttons switched before the
            /// worker runs on the thread pool.
            /// </summary>
            public void StartScanAsync()
            {
                MainForm.ScanController.ScanWorker worker = new MainForm.ScanController.ScanWorker();
                worker.Controller = this;
                if (this.currentScan != null)
                {
                    return;
                }
                worker.cancellation = new CancellationTokenSource();
                worker.token = worker.cancellation.Token;
                // Storing the source before Task.Run means a second click during start-up already
                // sees a running scan and returns.
                this.currentScan = worker.cancellation;
                this.scannedCount = 0;
                this.progress.Value = 0;
                this.scan.Text = StringTable.ajk();
                this.scan.Enabled = false;
                this.cancel.Enabled = true;
                this.summaryLabel.Text = StringTable.ajL();
                Task.Run(new Action(worker.Run));
            }

            public void OnStartClick(object sender, EventArgs e)
            {
                this.startScan();
            }

            /// <summary>
            /// Requests cancellation of the running scan; with no scan running it does nothing.
            /// </summary>
            public void OnCancelScan(object sender, EventArgs e)
            {
                if (this.currentScan != null)
                {
                    this.currentScan.Cancel();
                }
            }

            /// <summary>
            /// Collects the name and error of every result with the failure status, one per line,
            /// or shows a fixed message when there are none.
            /// </summary>
            public void OnCopyResults(object sender, EventArgs e)
            {
                string text = string.Join(Environment.NewLine, (from result in this.scanResults.Values
                                                                 where ScanController.IsFailure(result)
                                                                 select ScanController.DescribeError(result)));
                MessageDialog.CreateMessageDialog(this.Owner, string.IsNullOrEmpty(text) ? StringTable.ajl() : text, StringTable.LoadText586());
            }

            /// <summary>
            /// Cancels and disposes the scan's source and clears currentScan, which lets the next
            /// StartScanAsync proceed; a second call returns early.
            /// </summary>
            public void OnScanFinished(object sender, EventArgs e)
            {
                if (this.currentScan == null)
                {
                    return;
                }
                this.currentScan.Cancel();
                this.currentScan.Dispose();
                this.currentScan = null;
            }

            /// <summary>
            /// Starts a scan when the guard is idle and has a report whose reason equals one fixed
            /// text or that has any finding with the failed status; Guard must not be null here.
            /// </summary>
            public void CheckGuard()
            {
                if (!this.Owner.Guard.Busy && this.Owner.Guard.Report != null && (this.Owner.Guard.Report.Data.Reason == StringTable.aHp() || this.Owner.Guard.Report.Findings.Any(new Func<TweakFinding, bool>(ScanController.IsFindingFailed))))
                {
                    this.startScan();
                }
            }

            /// <summary>
            /// Static predicates used as delegates by the filters and the error copy.
            /// </summary>
            private static bool NeedsRestart(SettingDefinition tweak)
            {
                return tweak.RequiresWindowsRestart;
            }

            private static bool IsFailure(TweakState result)
            {
                return result.Status == StringTable.GetCachedString855();
            }

            private static string DescribeError(TweakState result)
            {
                return result.Tweak.Name + StringTable.GetCachedString146() + result.Error;
            }

            private static bool IsFindingFailed(TweakFinding finding)
            {
                return finding.Status == StringTable.aHn();
            }

            private sealed partial class ScanFilter
            {
                /// <summary>
                /// Captures the filter inputs once per ApplyFilters call so its methods can be used
                /// as LINQ predicates.
                /// </summary>
                public MainForm.ScanController Controller;

                public string query;

                public string selectedCategory;

                public string selectedRisk;

                public ScanFilter()
                {
                }

                /// <summary>
                /// Plain string equality: category and risk must match exactly, including case.
                /// </summary>
                public bool InCategory(SettingDefinition tweak)
                {
                    return tweak.Category == this.selectedCategory;
                }

                public bool HasRisk(SettingDefinition tweak)
                {
                    return tweak.Risk == this.selectedRisk;
                }

                /// <summary>
                /// Tweaks with no scan result never pass this or the other state predicates below.
                /// </summary>
                public bool IsApplied(SettingDefinition tweak)
                {
                    return this.Controller.scanResults.ContainsKey(tweak.Id) && this.Controller.scanResults[tweak.Id].Status == StringTable.GetCachedString32();
                }

                /// <summary>
                /// Passes for either of two status values.
                /// </summary>
                public bool IsScanned(SettingDefinition tweak)
                {
                    return this.Controller.scanResults.ContainsKey(tweak.Id) && (this.Controller.scanResults[tweak.Id].Status == StringTable.aAQ() || this.Controller.scanResults[tweak.Id].Status == StringTable.aAq());
                }

                public bool IsInTool(SettingDefinition tweak)
                {
                    return this.Controller.scanResults.ContainsKey(tweak.Id) && this.Controller.scanResults[tweak.Id].InTool;
                }

                /// <summary>
                /// Passes for either of two status values.
                /// </summary>
                public bool NeedsAttention(SettingDefinition tweak)
                {
                    return this.Controller.scanResults.ContainsKey(tweak.Id) && (this.Controller.scanResults[tweak.Id].Status == StringTable.aAR() || this.Controller.scanResults[tweak.Id].Status == StringTable.mg());
                }
            }
        }
    }
}
