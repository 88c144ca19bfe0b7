/*
 * Builds two pages of the main form and the dialogs that change the game config file. One page
 * picks a display and gamma preset, and the other lists profile records as cards. Each builder
 * makes a small state object (GammaPage, ProfilesPage, ProfileChangeTracker, BackupInfo and
 * others) that holds the controls and shared fields, and attaches that object's methods as event
 * handlers, so page state lives there rather than on the form. When profiles are applied or
 * restored, the config path comes from ReadConfigValue and is checked with
 * Install.VerifyInstallPath before reading. It is checked again after the user confirms a preview,
 * right before writing. The profile page is then released so it is rebuilt, and any exception is
 * shown in a message dialog instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Layout;
using App.Text;
using App2;

namespace App {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Builds the display page into the shared content panel. The heading is added first, and
        /// every later control hangs off d so its handlers can reach each other through that
        /// object.
        /// </summary>
        private void BuildMainPage() {
            var d = new GammaPage();
            d.Owner = this;
            AddHeading(StringTable.LoadText422(), StringTable.LoadText494(), null);
            d.page = content;
            d.card = CreatePanel(920, 540, 0, SectionBodyTop);
            d.page.Controls.Add(d.card);
            AddLabel(d.card, StringTable.LoadText495(), 22, SectionCardPadding, TextMain, 9.5f);
            d.displays = new StyledComboBox { Location = new Point(22, 42), Width = 260 };
            // One entry per attached screen, converted by GetScreenDeviceName, so the items are
            // device-name strings that can be matched against the saved setting.
            d.displays.Items.AddRange(Screen.AllScreens.Select<Screen, object>(GetScreenDeviceName).ToArray());
            d.displays.SelectedItem = settings.GammaDisplay;
            // If the saved name matches no screen, SelectedIndex stays -1. The primary screen is
            // used only when nothing was saved, so a saved but now absent display leaves the box
            // empty rather than silently switching.
            if(d.displays.SelectedIndex < 0 && String.IsNullOrEmpty(settings.GammaDisplay)) d.displays.SelectedItem = Screen.PrimaryScreen.DeviceName;
            d.restore = CreateButton(StringTable.LoadText496(), 236);
            d.modes = CreateButton(StringTable.GetCachedString788(), 236);
            d.card.Controls.AddRange(new Control[] { d.displays, d.restore, d.modes });
            d.presets = new FlowLayoutPanel { Location = new Point(22, 92), WrapContents = true, BackColor = Panel };
            // These labels are created at y 0 because their final position is set by d.layout,
            // which runs at the end and again on resize.
            d.master = AddLabel(d.card, StringTable.GetCachedString38(), 22, 0, TextMain, 9.5f);
            d.track = new Slider2(motion) { Minimum = 0, Maximum = 100, Value = settings.GammaColorMaster, BackColor = Panel, AccessibleName = StringTable.LoadText497() };
            d.values = AddLabel(d.card, StringTable.GetCachedString38(), 22, 0, TextMuted, 9.5f);
            d.onlyRust = CreateCheckBox(StringTable.LoadText498(), settings.GammaRustOnly, 22, 0);
            d.limits = AddLabel(d.card, StringTable.LoadText499(), 22, 0, TextMuted, 9.5f);
            d.state = AddLabel(d.card, StringTable.GetCachedString38(), 22, 0, TextMain, 9.5f);
            d.card.Controls.AddRange(new Control[] { d.presets, d.track, d.onlyRust });
            // Attached after CreateCheckBox has already set the initial checked state from
            // settings, so building the page does not raise the change handler.
            d.onlyRust.CheckedChanged += d.OnRustOnlyChanged;
            d.sync = d.SyncGammaState;
            // One button per imported preset. The preset travels in Tag so that the single shared
            // OnPresetClicked handler can tell which button was pressed.
            foreach(var preset in GammaPresets.GetImported()) {
                var button = CreateButton(preset.Name, 215);
                button.Tag = preset;
                button.Margin = new Padding(0, 0, 8, 8);
                button.Click += d.OnPresetClicked;
                d.presets.Controls.Add(button);
            }
            d.displays.SelectionChangeCommitted += d.OnDisplaySelectionChanged;
            // The slider feeds two handlers: ValueChanged for every intermediate value and
            // ValueCommitted for the final one. applyMaster is assigned before the commit handler
            // is attached, so it is set by the time that handler can run.
            d.track.ValueChanged += d.OnMasterTrackChanged;
            d.applyMaster = ApplyCrosshairSettings;
            d.track.ValueCommitted += d.OnApplyMasterClicked;
            d.restore.Click += d.OnRestoreClicked;
            d.modes.Click += d.OnModesClicked;
            d.layout = d.LayoutGammaCard;
            // The same refresh delegate is subscribed to settings and to the gamma status source.
            // Those objects outlive this page and hold a reference to d through the delegate, so
            // page disposal is hooked to DetachEvents as the point where the page's links are torn
            // down.
            d.refresh = d.OnGammaSettingsChanged;
            settings.Changed += d.refresh;
            gamma.StatusChanged += d.refresh;
            d.page.Disposed += d.DetachEvents;
            d.page.Resize += d.OnGammaResized;
            // sync runs once before layout, so the first layout pass sees the state that sync
            // applied to the controls.
            d.sync();
            d.layout();
        }

        /// <summary>
        /// The target URL is stored in Tag rather than captured, so one shared OpenLinkInBrowser
        /// handler serves every link label.
        /// </summary>
        private void AddLinkLabel(Control parent, string text, int x, int y, string url) { var link = new LinkLabel { Text = text, Location = new Point(x, y), AutoSize = true, LinkColor = Accent, ActiveLinkColor = Color.White, VisitedLinkColor = Accent, Font = FontLoader.GetFont(7.5f, FontStyle.Regular), Tag = url }; link.LinkClicked += OpenLinkInBrowser; parent.Controls.Add(link); }

        /// <summary>
        /// path may be null when no config file is known. That disables the edit button and turns
        /// the path label into a warning. canRestore only gates the restore-style button.
        /// </summary>
        private void BuildKeyBindPage(string path, List<MetadataRecord> profiles, bool canRestore) {
            var d = new ProfilesPage();
            d.path = path;
            d.profiles = profiles;
            d.canRestore = canRestore;
            d.Owner = this;
            AddHeading(StringTable.LoadText423(), StringTable.LoadText500(), null);
            // Cards are keyed by tweak id and wrapped in Lazy, so a card control is created only
            // when its Value is first read. ToDictionary throws on two profiles with the same id,
            // which aborts building the page.
            d.cards = d.profiles.ToDictionary<MetadataRecord, string, Lazy<Control>>(GetTweakId, d.CreateLazyCard);
            // The width is clamped to at least 300 and at most SectionMaxWidth. For example, a
            // client width of 200 gives max(300, 196) = 300, and a width of 2000 is capped by
            // SectionMaxWidth.
            var cards = new FlowLayoutPanel { Location = new Point(0, SectionBodyTop), Height = 76, Width = Math.Min(SectionMaxWidth, Math.Max(300, content.ClientSize.Width - 4)), BackColor = BackgroundColor, WrapContents = true, FlowDirection = FlowDirection.LeftToRight };
            content.Controls.Add(cards);
            // The box starts with the same text as its accessible name, in the muted color. The
            // focus enter and leave handlers attached next run on every focus change of the box.
            d.search = new HexTextBox { Width = 145, Height = 32, ForeColor = TextMuted, BorderStyle = BorderStyle.FixedSingle, Font = FontLoader.GetFont(9f, FontStyle.Regular), Text = StringTable.LoadText501(), AccessibleName = StringTable.LoadText501(), Margin = new Padding(0, 2, 10, 6) };
            d.search.GotFocus += d.OnSearchEnter;
            d.search.LostFocus += d.OnSearchLeave;
            cards.Controls.Add(d.search);
            // Tabs are built from every profile's category as returned by GetTweakCategory.
            d.category = CreateCategoryTabs(StringTable.LoadText502(), d.profiles.Select<MetadataRecord, string>(GetTweakCategory));
            content.Controls.Add(d.category);
            // Every toolbar button gets the same 0,0,10,6 margin, so spacing in the flow panel
            // stays even as buttons wrap.
            var refresh = CreateButton(StringTable.LoadText503(), 125); refresh.Margin = new Padding(0, 0, 10, 6); refresh.Click += OnShowHomePageClicked; cards.Controls.Add(refresh);
            var backup = CreateButton(StringTable.LoadText504(), 82); backup.Margin = new Padding(0, 0, 10, 6); backup.Click += OnImportFileClicked; cards.Controls.Add(backup);
            var apply = CreateButton(StringTable.LoadText505(), 86); apply.Margin = new Padding(0, 0, 10, 6); apply.Click += d.OnImportProfiles; cards.Controls.Add(apply);
            var restore = CreateButton(StringTable.LoadText506(), 82); restore.Margin = new Padding(0, 0, 10, 6); restore.Click += d.OnExportProfiles; cards.Controls.Add(restore);
            // Enabled only when the caller reports that a restore is possible.
            var factory = CreateButton(StringTable.LoadText507(), 132); factory.Margin = new Padding(0, 0, 10, 6); factory.Enabled = d.canRestore; factory.Click += d.OnOpenFileClicked; cards.Controls.Add(factory);
            var editor = CreateButton(StringTable.LoadText508(), 137); editor.Margin = new Padding(0, 0, 10, 6); editor.Enabled = d.path != null; editor.Click += d.OnRemoveProfile; cards.Controls.Add(editor);
            // The flow break after this button forces the path label onto its own line below the
            // buttons.
            var custom = CreateButton(StringTable.LoadText509(), 158); custom.Margin = new Padding(0, 0, 10, 6); custom.Click += d.OnOpenProfileFolder; cards.Controls.Add(custom); cards.SetFlowBreak(custom, true);
            // A null or empty path shows a fixed text in a light red color instead of a path. The
            // fixed width with AutoEllipsis truncates long paths visually.
            d.pathLabel = new Label { AutoSize = false, Width = 920, Height = 22, Text = String.IsNullOrEmpty(d.path) ? StringTable.LoadText510() : d.path, ForeColor = String.IsNullOrEmpty(d.path) ? Color.FromArgb(255, 130, 130) : TextMuted, Font = FontLoader.GetFont(7.8f, FontStyle.Regular), Margin = new Padding(0, 3, 0, 0), AutoEllipsis = true };
            cards.Controls.Add(d.pathLabel);
            // The grid starts below the toolbar and takes the remaining height, with a floor of
            // 200. For example, a client height of 500 gives 336, and 300 gives max(200, 136) =
            // 200.
            d.grid = new CardLayoutPanel { Location = new Point(0, 160), Size = new Size(Math.Min(SectionMaxWidth, Math.Max(300, content.ClientSize.Width - 4)), Math.Max(200, content.ClientSize.Height - 164)), Anchor = AnchorStyles.Top | AnchorStyles.Bottom };
            content.Controls.Add(d.grid);
            var border = content;
            // The tooltip carries the full label text, since AutoEllipsis may cut it off on
            // screen.
            textHints.SetToolTip(d.pathLabel, d.pathLabel.Text);
            // Ties the tabs, toolbar and grid to the content panel's sizing. SetPathLabelWidth is
            // passed so the path label can follow width changes.
            BindFilterLayout(border, d.category, cards, d.grid, d.SetPathLabelWidth);
            // rebuild is assigned before the search and category handlers can fire, then called
            // once so the grid is filled on first show.
            d.rebuild = d.LayoutProfileGrid;
            d.search.TextChanged += d.OnSettingsRebuild;
            d.category.SelectedIndexChanged += d.OnCatalogRebuild;
            d.rebuild();
        }

        /// <summary>
        /// Opens a modal editor with one drop-down per known config key. The trackers are shared by
        /// every row handler and by the save handler, so choices made in rows are visible when
        /// saving.
        /// </summary>
        private void ShowOptionsDialog(string path) {
            var file = new ProfileFileContext();
            file.path = path;
            file.Owner = this;
            try {
                var changed = new ProfileChangeTracker();
                changed.FileContext = file;
                // The path argument is replaced by the configured value, and that value is
                // verified before the file is read.
                file.path = ReadConfigValue(StringTable.LoadText511());
                Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText511(), file.path);
                changed.current = ProfileManager.ReadSettingsFile(file.path);
                // Verified definitions keyed case-insensitively by group key. Two definitions
                // whose keys differ only in case make ToDictionary throw, which ends in the catch
                // below.
                changed.confirmed = CheckDefinition.Verified.ToDictionary<CheckDefinition, string>(GetGroupKey, StringComparer.OrdinalIgnoreCase);
                // Collects every key/value pair from non-default built-in profiles and groups them
                // by key, ignoring case, so "Key" and "key" merge into one group. Groups passing
                // IsUnconfirmed become CheckDefinitions and the verified ones are appended. The
                // combined set is filtered by IsCurrentEntry and sorted by name, then label.
                var categories = ProfileManager.GetBuiltInProfiles()
                    .Where<MetadataRecord>(IsNotDefaultTweak)
                    .SelectMany<MetadataRecord, KeyValuePair<string, string>>(GetTweakValues)
                    .GroupBy<KeyValuePair<string, string>, string>(GetPairKeyOfValue, StringComparer.OrdinalIgnoreCase)
                    .Where(changed.IsUnconfirmed)
                    .Select<IGrouping<string, KeyValuePair<string, string>>, CheckDefinition>(CreateTweakGroup)
                    .Concat(changed.confirmed.Values)
                    .Where(changed.IsCurrentEntry)
                    .OrderBy<CheckDefinition, string>(GetGroupName)
                    .ThenBy<CheckDefinition, string>(GetGroupLabel)
                    .ToArray();
                // Starts empty and case-insensitive. The row handlers and SaveChanges share it
                // through changed.
                changed.pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var handler = new SaveProfileHandler();
                handler.Changes = changed;
                handler.Context = file;
                // The dialog is created before the inner try, so the finally below disposes it
                // whatever happens while building or showing it.
                handler.dialog = new Form { Text = StringTable.LoadText512(), ClientSize = new Size(610, 555), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = BackgroundColor, ForeColor = TextMain, Font = Font, ShowInTaskbar = false, MaximizeBox = false, MinimizeBox = false };
                try {
                    var layout = new OptionRowLayout();
                    layout.Owner = handler;
                    layout.Changes = changed;
                    layout.Context = file;
                    ApplyDpiScaling(handler.dialog);
                    AddLabel(handler.dialog, StringTable.LoadText513(), SectionCardPadding, 12, TextMuted, 8.5f);
                    layout.groups = new StyledComboBox { Location = new Point(SectionCardPadding, 36), Width = 200 };
                    // The first entry is a fixed text ahead of the group names. Duplicate group
                    // summaries are dropped with the default, case-sensitive comparer.
                    layout.groups.Items.Add(StringTable.LoadText514());
                    foreach(var group in categories.Select<CheckDefinition, string>(GetGroupSummary).Distinct()) layout.groups.Items.Add(group);
                    handler.dialog.Controls.Add(layout.groups);
                    layout.rows = new CardPanel { Location = new Point(SectionCardPadding, 69), Size = new Size(574, 425), BackColor = Panel, AutoScroll = true };
                    handler.dialog.Controls.Add(layout.rows);
                    layout.optionRows = new List<KeyValuePair<CheckDefinition, Control>>();
                    foreach(var key in categories) {
                        var option = new ChoiceChangedHandler();
                        option.Layout = layout;
                        option.Owner = handler;
                        option.Changes = changed;
                        option.Context = file;
                        option.key = key.Key;
                        string label;
                        // TryGetValue leaves label null when the key is absent from the current
                        // file. That selects a different first item text than a present key, which
                        // shows its current value.
                        changed.current.TryGetValue(option.key, out label);
                        var row = new Panel { Size = new Size(539, 37), BackColor = Panel };
                        AddLabel(row, key.Label, 12, 7, TextMain, 8.5f);
                        option.choice = new StyledComboBox { Location = new Point(304, 3), Width = 225, AccessibleName = key.Label };
                        option.choice.Items.Add(label == null ? StringTable.LoadText516() : StringTable.LoadText515() + label);
                        foreach(var value in key.Values) option.choice.Items.Add(value);
                        // Index 0 stands for the current state. SelectionChangeCommitted is raised
                        // only by user selection, so this assignment does not call ApplyChoice.
                        option.choice.SelectedIndex = 0;
                        option.choice.SelectionChangeCommitted += option.ApplyChoice;
                        row.Controls.Add(option.choice);
                        layout.rows.Controls.Add(row);
                        // Each definition is paired with its row, so RelayoutRows can show or
                        // place rows by group.
                        layout.optionRows.Add(new KeyValuePair<CheckDefinition, Control>(key, row));
                    }
                    layout.groups.SelectedIndexChanged += layout.RelayoutRows;
                    // Set after the handler is attached. The change from -1 to 0 raises
                    // SelectedIndexChanged and runs the first row layout.
                    layout.groups.SelectedIndex = 0;
                    var saveButton = CreateButton(StringTable.LoadText517(), 185);
                    saveButton.Location = new Point(SectionCardPadding, 506);
                    handler.dialog.Controls.Add(saveButton);
                    var settingsButton = CreateButton(StringTable.LoadText518(), 204);
                    settingsButton.Location = new Point(220, 506);
                    handler.dialog.Controls.Add(settingsButton);
                    settingsButton.Click += handler.OpenSettingsDialog;
                    saveButton.Click += handler.SaveChanges;
                    // Only an OK result releases the profile page so it is rebuilt with the new
                    // file contents. A cancelled dialog leaves it as is.
                    if(handler.dialog.ShowDialog(this) == DialogResult.OK) ReleasePage(StringTable.LoadText423());
                } finally {
                    if(handler.dialog != null) handler.dialog.Dispose();
                }
            } catch (Exception ex) { MessageDialog.CreateMessageDialog(this, ex.Message, StringTable.LoadText519(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, null); }
        }

        /// <summary>
        /// Builds one card with name, author, description and a value count. Apply needs an
        /// available profile and a known path, and the third button needs an available profile and
        /// canRestore.
        /// </summary>
        private Control CreateProfileCard(MetadataRecord profile, string path, bool canRestore) {
            var actions = new ProfileActions(); actions.profile = profile; actions.path = path; actions.Owner = this; var card = new RowLayoutPanel { BackColor = Panel, AccessibleName = actions.profile.Name }; card.CreateLabel(actions.profile.Name, TextMain, 12f, StringTable.LoadText520()); card.CreateLabel(StringTable.LoadText521() + actions.profile.Author, TextMuted, 9f, StringTable.LoadText442()); card.CreateLabel(actions.profile.Description, TextMain, 9.5f, StringTable.LoadText442()); card.CreateLabel(actions.profile.Values.Count + StringTable.LoadText522() + actions.profile.Expected, Color.FromArgb(134, 218, 172), 9f, StringTable.LoadText442()); var inspect = CreateButton(StringTable.LoadText523(), 80); inspect.Click += actions.Open; var apply = CreateButton(StringTable.LoadText524(), 100); apply.BackColor = DrawingHelpers.Active; apply.ForeColor = BackgroundColor; apply.Enabled = actions.profile.Available && actions.path != null; apply.Click += actions.Save; var factory = CreateButton(StringTable.LoadText396(), 133); factory.Enabled = actions.profile.Available && canRestore; factory.Click += actions.SaveAs; card.AddRow(new Control[] { inspect, apply, factory }); return card; }

        /// <summary>
        /// Values are sorted by key and listed one per line, with a fixed text when there are none.
        /// An empty source gets a fallback text, and unavailable profiles get a warning icon.
        /// </summary>
        private void ShowProfileDetails(MetadataRecord profile) { var details = profile.Values.Count == 0 ? StringTable.LoadText525() : String.Join(Environment.NewLine, profile.Values.OrderBy<KeyValuePair<string, string>, string>(GetPairKey).Select<KeyValuePair<string, string>, string>(GetPairDisplayText)); var source = String.IsNullOrEmpty(profile.Source) ? StringTable.LoadText526() : profile.Source; var message = profile.Purpose + StringTable.LoadText527() + profile.Description + StringTable.LoadText528() + profile.Expected + StringTable.LoadText529() + profile.Compatibility + StringTable.LoadText530() + source + StringTable.LoadText531() + profile.CheckedDate + StringTable.LoadText527() + details; MessageDialog.CreateMessageDialog(this, message, profile.Name, MessageBoxButtons.OK, profile.Available ? MessageBoxIcon.Information : MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, null); }

        /// <summary>
        /// The game-running check comes before any dialog, so nothing is read or asked while the
        /// game is open.
        /// </summary>
        private void ApplyProfileFile(MetadataRecord profile, string path, bool restore) {
            var info = new BackupInfo();
            info.path = path;
            info.path = ReadConfigValue(StringTable.LoadText511());
            if(GameProcess.IsRunning()) { MessageDialog.CreateMessageDialog(this, StringTable.LoadText532(), StringTable.LoadText533(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); return; }
            var keys = PickCheckedItems(profile, restore ? StringTable.LoadText535() : StringTable.LoadText534());
            // null means the picker was cancelled and an empty list means everything was
            // unchecked. Both return without a message.
            if(keys == null || keys.Count == 0) return;
            try {
                Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText511(), info.path);
                if(restore) {
                    var backupFile = new BackupFile();
                    backupFile.Info = info;
                    // Restore builds a preview from the current file and the backup file at the
                    // path from ResolveImagePath. Each chosen key maps to its backup value, and
                    // FormatChanges keeps only real differences.
                    backupFile.source = File.ReadAllBytes(info.path);
                    var baseValues = ProfileManager.ParseSettings(FileHelper.ReadAllLines(backupFile.source));
                    backupFile.backup = ProfileManager.ReadSettingsFile(CrosshairUtilities.ResolveImagePath(info.path));
                    var values = ProfileManager.FormatChanges(baseValues, keys.ToDictionary<string, string, string>(KeepText, backupFile.GetBackupValue, StringComparer.OrdinalIgnoreCase));
                    // An empty preview ends a restore silently, while the apply branch shows a
                    // message for the same case.
                    if(values.Length == 0 || !ConfirmOverwrite(this, values)) return;
                    // Verified again because time may pass while the confirmation dialog waits for
                    // the user.
                    Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText511(), info.path);
                    ProfileManager.RestoreProfile(info.path, keys, backupFile.IsUnchanged);
                } else {
                    // The bytes read here feed both the preview and ApplyProfile, so the write
                    // uses the same content the user confirmed.
                    var bytes = File.ReadAllBytes(info.path);
                    var current = ProfileManager.ParseSettings(FileHelper.ReadAllLines(bytes));
                    var changed = ProfileManager.BuildApplyChanges(profile, keys, current);
                    var patch = ProfileManager.FormatChanges(current, changed);
                    if(patch.Length == 0) { MessageDialog.CreateMessageDialog(this, StringTable.LoadText536(), StringTable.LoadText423(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null); return; }
                    if(!ConfirmOverwrite(this, patch)) return;
                    Install.VerifyInstallPath(settings.ConfigPath, StringTable.LoadText511(), info.path);
                    ProfileManager.ApplyProfile(info.path, profile, keys, bytes);
                }
                // On success in either branch the matching message is shown and the profile page
                // is released so it is rebuilt.
                MessageDialog.CreateMessageDialog(this, restore ? StringTable.LoadText538() : StringTable.LoadText537(), StringTable.LoadText539(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
                ReleasePage(StringTable.LoadText423());
            } catch (Exception ex) { MessageDialog.CreateMessageDialog(this, ex.Message, StringTable.LoadText540(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, null); }
        }

        /// <summary>
        /// Returns null on cancel, otherwise the keys of the checked items, possibly none. Every
        /// item starts checked.
        /// </summary>
        private List<string> PickCheckedItems(MetadataRecord profile, string title) {
            var dialog = new Form { Text = title, ClientSize = new Size(560, 430), BackColor = BackgroundColor, ForeColor = TextMain, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Font };
            // Items are stored as key, separator and value, and the key is read back as the text
            // before the first separator. A key that contains the separator text would come back
            // cut short.
            try { var list = new CheckedListBox { Location = new Point(16, 16), Size = new Size(528, 350), BackColor = Color.FromArgb(28, 28, 32), ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true }; foreach(var item in profile.Values.OrderBy<KeyValuePair<string, string>, string>(GetPairName)) list.Items.Add(item.Key + StringTable.LoadText541() + item.Value, true); ApplyDpiScaling(dialog); var apply = CreateButton(StringTable.LoadText542(), 120); apply.Location = new Point(294, 380); apply.DialogResult = DialogResult.OK; var cancel = CreateButton(StringTable.LoadText543(), 110); cancel.Location = new Point(426, 380); cancel.DialogResult = DialogResult.Cancel; dialog.Controls.Add(list); dialog.Controls.Add(apply); dialog.Controls.Add(cancel); dialog.AcceptButton = apply; dialog.CancelButton = cancel; if(dialog.ShowDialog(this) != DialogResult.OK) return null; var result = new List<string>(); foreach(var item in list.CheckedItems) result.Add(Convert.ToString(item).Split(new[] { StringTable.LoadText541() }, StringSplitOptions.None)[0]); return result; } finally { dialog?.Dispose(); }
        }
    }
}
