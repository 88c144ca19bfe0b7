/*
 * Builds the tweak-related screens of the main window: two modal dialogs over metadata records (a
 * side-by-side compare and an export picker), a key-bindings page of per-command cards, a
 * key/action edit dialog, and a scan page over setting definitions. Each builder fills a small
 * holder object with its controls and wires that holder's methods as event handlers, so the later
 * behaviour runs through those holders rather than through MainForm. Applying bindings goes from
 * ApplySelectedKeys through ApplyTweak, which either writes through VerifyConfigFile or falls back
 * to CopyTweakValue. After a successful apply or edit, ReleasePage is called with the key-bindings
 * heading text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Layout;
using App.Text;
using App2;
using TweakGuard;

namespace App {
	internal sealed partial class MainForm : Form {
		/// <summary>
		/// Shows a modal dialog with two pickers over the same filtered records and one read-only
		/// output box. It needs at least two records that pass IsAvailableTweak and returns
		/// silently otherwise, so no dialog ever opens with a single entry.
		/// </summary>
		private void BuildCompareDialog(
			List<MetadataRecord> other) {
			AvailableProfiles Some = new AvailableProfiles();
			Some.available = other.Where(IsAvailableTweak).ToList();
			if (Some.available.Count < 2) {
				return;
			}
			// ShowDialog does not dispose the form when it closes, so the using block releases the
			// dialog and its child controls once the modal loop returns.
			using (Form dialog = new Form {
				Text = StringTable.LoadText544(),
				ClientSize = new Size(680, 500),
				BackColor = BackgroundColor,
				ForeColor = TextMain,
				StartPosition = FormStartPosition.CenterParent,
				Font = this.Font
			})
			{
				// ProfileComparer holds both pickers, the output box and the refresh delegate, and
				// its handlers work only on these fields.
				ProfileComparer Ctx = new ProfileComparer {
					Profiles = Some,
					left = new StyledComboBox {
						 Location = new Point(SectionCardPadding, SectionCardPadding),
						 Width = 250
					},
					right = new StyledComboBox {
						Location = new Point(290, SectionCardPadding),
						Width = 250
					}
				};
				foreach (MetadataRecord section in Some.available) {
					Ctx.left.Items.Add(section.Name);
					Ctx.right.Items.Add(section.Name);
				}

				// Both indices are set before the SelectedIndexChanged handlers are attached on
				// the lines below, so these assignments do not trigger a diff. Because at least
				// two items exist, the right index is Min(1, Count - 1) = 1. With three records,
				// for example, left starts at 0 and right at 1.
				Ctx.left.SelectedIndex = 0;
				Ctx.right.SelectedIndex = (
Math.Min(
1,
 Ctx.right.Items.Count -
1));
				Ctx.output = new HexTextBox {
					Location = new Point(SectionCardPadding, 62),
					Size = new Size(644, 420),
					Multiline = true,
					ReadOnly = true,
					ScrollBars = ScrollBars.Vertical,
					BackColor = Color.FromArgb(22, 22, 25),
					ForeColor = TextMain,
					BorderStyle = BorderStyle.FixedSingle,
					Font = FontLoader.GetFont(
8.3f, FontStyle.Regular)
				};
				// refresh must be assigned before the explicit first call below, which draws the
				// initial diff because the index setters above fired no handler.
				Ctx.refresh = Ctx.UpdateDiff;
				Ctx.left.SelectedIndexChanged += Ctx.OnLeftChanged;
				Ctx.right.SelectedIndexChanged += Ctx.OnRightChanged;
				dialog.Controls.Add(Ctx.left);
				dialog.Controls.Add(Ctx.right);
				dialog.Controls.Add(Ctx.output);
				Ctx.refresh();
				dialog.ShowDialog(this);
			}
		}
		/// <summary>
		/// Opens a modal picker over the records that pass IsTweakAvailable, a different predicate
		/// from the compare dialog's, and returns when none do. The first record is preselected.
		/// </summary>
		private void BuildSelectDialog(
			List<MetadataRecord> other) {
			ExportSource Some = new ExportSource();
			Some.available = other.Where(IsTweakAvailable).ToList();
			if (Some.available.Count == 0) {
				return;
			}
			// The form is stored in the holder so ExportHandler, which only receives the holder
			// and source, can reach the dialog from its click handler.
			ExportDialogHolder Ctx = new ExportDialogHolder();
			Ctx.select = new Form {
				Text = StringTable.LoadText545(),
				ClientSize = new Size(420, 130),
				BackColor = BackgroundColor,
				ForeColor = TextMain,
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false,
				MinimizeBox = false,
				ShowInTaskbar = false,
				Font = this.Font
			};
			// Disposes the picker after ShowDialog returns, whatever way it was closed.
			using (Ctx.select) {
				ExportHandler exportHandler = new ExportHandler();
				exportHandler.Holder = Ctx;
				exportHandler.Source = Some;
				exportHandler.box = new StyledComboBox { Location = new Point(16, 16), Width = 388 };
				foreach (MetadataRecord section in Some.available) {
					exportHandler.box.Items.Add(section.Name);
				}
				exportHandler.box.SelectedIndex = 0;
				ApplyDpiScaling(Ctx.select);
				AnimatedButton ok =
				this.CreateButton(StringTable.LoadText546(), 140);
				ok.Location = (new Point(
264,
75));
				ok.Click += exportHandler.OnExportClick;
				Ctx.select.Controls.Add(exportHandler.box);
				Ctx.select.Controls.Add(ok);
				Ctx.select.ShowDialog(
this);
			}
		}
		/// <summary>
		/// Builds the key-bindings page in content: a toolbar row, category tabs and a card grid.
		/// Its state and handlers live in a KeyBindingsPage instance, and the current bindings are
		/// loaded in the background.
		/// </summary>
		private void BuildKeyBindPage(string keysPath, List<CommandEntry> definitions, bool canRestore) {
			KeyBindingsPage page = new KeyBindingsPage();
			page.keysPath = keysPath;
			page.definitions = definitions;
			page.canRestore = canRestore;
			page.Owner = this;
			AddHeading(StringTable.LoadText424(), StringTable.LoadText547(), null);
			// These three maps are filled by BuildTweakCard, keyed by definition Id, when a card
			// is created.
			page.selected = new Dictionary<string, CheckBox>();
			page.keys = new Dictionary<string, TextBox>();
			page.bindStates = new Dictionary<string, Label>();
			// activeBinds stays null until the background load at the end of this method hands its
			// result to SetActiveBinds or ClearActiveBinds.
			page.activeBinds = null;
			page.refreshState = page.RefreshBindState;
			// Cards are created lazily through Lazy<Control>, so a card exists only once something
			// reads its Value. ToDictionary throws if GetFileId returns the same key for two
			// definitions.
			page.cards = page.definitions.ToDictionary<CommandEntry, string, Lazy<Control>>(
GetFileId,
page.CreateCard);
			// The width is clamped between 300 and SectionMaxWidth. For example, a 1000-pixel
			// content area gives 996, capped at SectionMaxWidth, and a 200-pixel area still gives
			// 300.
			FlowLayoutPanel section = new FlowLayoutPanel {
				Location = new Point(
 0,
 SectionBodyTop),
				Height = 76,
				Width = Math.Min(
 SectionMaxWidth,
 Math.Max(
  300,
  content.ClientSize.Width - 4)),
				BackColor = BackgroundColor,
				WrapContents = true,
				FlowDirection = FlowDirection.LeftToRight
			};
			content.Controls.Add(section);
			// The box starts with the same string as its accessible name, drawn in the muted
			// colour. Focus changes go to the page's enter and leave handlers.
			page.search = new HexTextBox {
				Width = 170,
				Height = 32,
				ForeColor = TextMuted,
				BorderStyle = BorderStyle.FixedSingle,
				Font = FontLoader.GetFont(9f, FontStyle.Regular),
				Text = StringTable.LoadText548(),
				AccessibleName = StringTable.LoadText548(),
				Margin = new Padding(
0,
2,
10,
6)
			};
			page.search.GotFocus += page.OnSearchEnter;
			page.search.LostFocus += page.OnSearchLeave;
			section.Controls.Add(page.search);
			// The pill strip gets one pill for the LoadText514 caption, selected first, followed
			// by one pill per distinct category of the definitions.
			page.category = CreateCategoryTabs(StringTable.LoadText514(), page.definitions.Select<CommandEntry, string>(
GetFileCategory));
			content.Controls.Add(page.category);
			AnimatedButton saveButton = this.CreateButton(StringTable.LoadText549(), 170);
			saveButton.Margin = new Padding(
0,
0,
10,
6
);
			saveButton.Click += page.OnSaveKeys;
			section.Controls.Add(saveButton);
			AnimatedButton resetButton = this.CreateButton(StringTable.LoadText550(), 105);
			resetButton.Margin = new Padding(
0,
0,
10,
6
);
			resetButton.Click += page.OnResetKeys;
			section.Controls.Add(resetButton);
			AnimatedButton logButton = this.CreateButton(StringTable.LoadText503(),
125
);
			logButton.Margin =
 new Padding(
0,
0,
10,
6
);
			logButton.Click += OnShowLogClicked;
			section.Controls.Add(logButton);
			AnimatedButton restoreButton = this.CreateButton(StringTable.LoadText507(),
145
);
			restoreButton.Margin = new Padding(
0,
0,
10,
6);
			// Restore stays disabled unless the caller says restoring is possible.
			restoreButton.Enabled = page.canRestore;
			restoreButton.Click += page.OnRestoreDefaults;
			section.Controls.Add(restoreButton);
			// When there is no keys path, the label shows LoadText551 in orange instead of the
			// path. AutoEllipsis can cut long paths, so the full text is also set as a tooltip
			// further down.
			page.pathLabel = new Label {
				AutoSize = false,
				Width = 920,
				Height = 22,
				Text = string.IsNullOrEmpty(page.keysPath) ? (StringTable.LoadText551()) : page.keysPath,
				ForeColor = ((string.IsNullOrEmpty(page.keysPath) ? (Color.FromArgb(225, 165, 75)) : TextMuted)),
				Font = FontLoader.GetFont(7.8f, FontStyle.Regular),
				Margin = new Padding(0, 3, 0, 0),
				AutoEllipsis = true
			};
			section.Controls.Add(page.pathLabel);
			// The grid sits at y = 160 and is 4 pixels shorter than the remaining client height,
			// with 200 as the minimum. A 600-pixel content area gives 436, and a 300-pixel one
			// gives 200.
			page.grid = new CardLayoutPanel {
				Location = new Point(
0,
 160),
				Size = new Size(
 Math.Min(
  SectionMaxWidth,
  Math.Max(
   300,
   content.ClientSize.Width - 4)),
 Math.Max(
200,
  content.ClientSize.Height -
164)),
				Anchor = (
AnchorStyles.Top |
AnchorStyles.Bottom)
			};
			content.Controls.Add(page.grid);
			ContentPage host = this.content;
			textHints.SetToolTip(page.pathLabel, page.pathLabel.Text);
			// BindFilterLayout ties the tabs, toolbar and grid to host's layout, and
			// ResizePathLabel is passed in so the path label is resized with them.
			BindFilterLayout(host, 
page.category,
 section, page.grid, page.ResizePathLabel);
			// rebuild is assigned and the search and category events are wired before the first
			// explicit rebuild call, so later filter changes go through the same ApplyFilter path.
			page.rebuild = page.ApplyFilter;
			page.search.TextChanged += page.OnSearchChanged;
			page.category.SelectedIndexChanged += page.OnRebuildClick;
			page.rebuild();
			// working holds only the definitions that pass HasDefaultFileKey, computed after the
			// initial rebuild.
			page.working = page.definitions.Where(HasDefaultFileKey).ToArray();
			// Hands the page's binding loader and its two result handlers to LoadInBackground,
			// tied to host, so the page is usable before the bindings arrive.
			LoadInBackground<Dictionary<string, string>>(
host, page.LoadBindings, page.SetActiveBinds, page.ClearActiveBinds);
		}
		/// <summary>
		/// Builds one card of rows: checkbox with category, name, description, key field, status
		/// line and four buttons. It registers the checkbox, key box and status label in the
		/// caller's maps under definition.Id. A repeated Id overwrites the earlier entry instead of
		/// throwing.
		/// </summary>
		private Control BuildTweakCard(CommandEntry definition, string path, bool canRestore, Dictionary<string, CheckBox> selected, Dictionary<string, TextBox> keys, Dictionary<string, Label> bindStates) {
			DefinitionActions actions = new DefinitionActions();
			actions.definition = definition;
			actions.path = path;
			actions.Owner = this;
			RowLayoutPanel card = new RowLayoutPanel {
				BackColor = Panel,
				AccessibleName = actions.definition.Name
			};
			// The checkbox, like the copy button, is disabled when the definition has no Action,
			// so such entries can never be selected for ApplySelectedKeys.
			FlatCheckBox check = new FlatCheckBox {
				AccessibleName = StringTable.LoadText552() + actions.definition.Name,
				BackColor = Panel,
				Enabled = !string.IsNullOrEmpty(actions.definition.Action)
			};
			Label categoryLabel = new Label {
				Text = actions.definition.Category,
				ForeColor = Accent,
				Font = FontLoader.GetFontByName(9f, StringTable.LoadText456()),
				UseMnemonic = false,
				TextAlign = ContentAlignment.MiddleLeft
			};
			card.AddRow(new Control[] { check, categoryLabel });
			selected[actions.definition.Id] = check;
			card.CreateLabel(actions.definition.Name, TextMain, 12f, StringTable.LoadText520());
			card.CreateLabel(actions.definition.Description, TextMuted, 9.5f, StringTable.LoadText442());
			// The key box starts with DefaultKey and is disabled when DefaultKey is empty.
			actions.key = new HexTextBox {
				Text = actions.definition.DefaultKey,
				BackColor = Color.FromArgb(27, 27, 31),
				ForeColor = TextMain,
				BorderStyle = BorderStyle.FixedSingle,
				AccessibleName = StringTable.LoadText553() + actions.definition.Name,
				Font = FontLoader.GetFontByName(9f, StringTable.LoadText442()),
				Enabled = !string.IsNullOrEmpty(actions.definition.DefaultKey)
			};
			Label keyLabel = new Label {
				Text = StringTable.LoadText554(),
				ForeColor = TextMuted,
				Font = FontLoader.GetFontByName(9f, StringTable.LoadText442())
			};
			card.AddRow(new Control[] { keyLabel, actions.key });
			keys[actions.definition.Id] = actions.key;
			// Status text picks LoadText557 when Action is empty, LoadText556 for FileApply and
			// LoadText555 otherwise. The colour depends only on FileApply, green when set and
			// orange when not, so an entry with FileApply but no Action shows the 557 text in
			// green.
			actions.state = card.CreateLabel(
				string.IsNullOrEmpty(actions.definition.Action) ? StringTable.LoadText557() : actions.definition.FileApply ? StringTable.LoadText556() : StringTable.LoadText555(),
				actions.definition.FileApply ? Color.FromArgb(134, 218, 172) : Color.FromArgb(225, 165, 75),
				9f,
				StringTable.LoadText442());
			bindStates[actions.definition.Id] = actions.state;
			AnimatedButton detailsButton = this.CreateButton(StringTable.LoadText523(), 80);
			detailsButton.AccessibleName = StringTable.LoadText558() + actions.definition.Name;
			detailsButton.Click += actions.ShowDetails;
			AnimatedButton copyButton = this.CreateButton(StringTable.LoadText559(), 100);
			copyButton.Enabled = !string.IsNullOrEmpty(actions.definition.Action);
			copyButton.Click += actions.ApplyDefinition;
			AnimatedButton applyButton = this.CreateButton(StringTable.LoadText524(), 100);
			// Apply needs both FileApply and a non-empty Action. Restore needs FileApply and
			// canRestore.
			applyButton.Enabled = actions.definition.FileApply && !string.IsNullOrEmpty(actions.definition.Action);
			applyButton.Click += actions.ApplyIfValid;
			AnimatedButton restoreButton = this.CreateButton(StringTable.LoadText396(), 133);
			restoreButton.Enabled = actions.definition.FileApply && canRestore;
			restoreButton.Click += actions.RestoreFromFile;
			card.AddRow(new Control[] { detailsButton, copyButton, applyButton, restoreButton });
			return card;
		}
		/// <summary>
		/// Puts the action, resolved for the given key, on the clipboard and confirms with a
		/// message. If ResolveAction yields null or empty, nothing is copied and no message
		/// appears.
		/// </summary>
		private void CopyTweakValue(CommandEntry definition, string key) {
			string value = definition.ResolveAction(key);
			if (string.IsNullOrEmpty(value)) {
				return;
			}
			Clipboard.SetText(value);
			MessageDialog.CreateMessageDialog(
this,
 StringTable.LoadText560(),
 definition.Name,
 MessageBoxButtons.OK,
 MessageBoxIcon.None,
 MessageBoxDefaultButton.Button1,
 null);
		}
		/// <summary>
		/// Returns true only when VerifyConfigFile returns true. Every other path copies the value
		/// or reports an error, then returns false.
		/// </summary>
		private bool ApplyTweak(CommandEntry definition, string key, string configPath) {
			configPath = ReadConfigValue(StringTable.LoadText561());
			// Definitions without FileApply are only copied, and they return false, so
			// ApplySelectedKeys counts them as failed.
			if (!definition.FileApply) {
				CopyTweakValue(definition, key);
				return false;
			}
			// If the game process is running or no config path is set, the value is still copied.
			// The message names which of the two cases applied, with the empty path taking
			// precedence.
			if (GameProcess.IsRunning() || string.IsNullOrEmpty(configPath)) {
				CopyTweakValue(definition, key);
				MessageDialog.CreateMessageDialog(
this,
 string.IsNullOrEmpty(configPath) ? StringTable.LoadText563() : StringTable.LoadText562(),
 definition.Name,
 MessageBoxButtons.OK,
 MessageBoxIcon.None,
 MessageBoxDefaultButton.Button1,
 null);
				return false;
			}
			// Any exception from VerifyConfigFile is shown with its message and becomes a false
			// result, so one bad entry does not stop the batch loop in ApplySelectedKeys.
			try {
				return VerifyConfigFile(this, configPath, key, definition.Action);
			} catch (Exception ex) {
				MessageDialog.CreateMessageDialog(
this,
 ex.Message,
 StringTable.LoadText564(),
 MessageBoxButtons.OK,
 MessageBoxIcon.Hand,
 MessageBoxDefaultButton.Button1,
 null);
				return false;
			}
		}
		/// <summary>
		/// Applies every checked definition with the key text from its card, after two checks that
		/// can stop it without applying anything: nothing checked, or conflicting keys.
		/// </summary>
		private void ApplySelectedKeys(List<CommandEntry> definitions, Dictionary<string, CheckBox> selected, Dictionary<string, TextBox> keys, string configPath) {
			SelectionReader reader = new SelectionReader();
			reader.selected = selected;
			reader.keys = keys;
			List<CommandEntry> chosen = definitions.Where(reader.IsSelected).ToList();
			if (chosen.Count == 0) {
				MessageDialog.CreateMessageDialog(
this,
 StringTable.LoadText565(),
 StringTable.GetCachedString237(),
 MessageBoxButtons.OK,
 MessageBoxIcon.None,
 MessageBoxDefaultButton.Button1,
 null);
				return;
			}
			// Only FileApply entries are grouped, by key text compared case-insensitively, so keys
			// "F5" and "f5" fall into one group. Each group that passes CreateTweakGroup adds one
			// GetFileGroupKey string to the list of conflicts.
			string[] conflicts = chosen
				.Where(IsFileApply)
				.GroupBy<CommandEntry, string>(reader.GetKeyText, StringComparer.OrdinalIgnoreCase)
				.Where(CreateTweakGroup)
				.Select<IGrouping<string, CommandEntry>, string>(GetFileGroupKey)
				.ToArray();
			// Any conflict aborts the whole batch, and the joined conflict strings are shown
			// instead.
			if (conflicts.Length > 0) {
				MessageDialog.CreateMessageDialog(
this,
 StringTable.LoadText566() + string.Join(StringTable.GetCachedString295(), conflicts),
 StringTable.GetCachedString237(),
 MessageBoxButtons.OK,
 MessageBoxIcon.None,
 MessageBoxDefaultButton.Button1,
 null);
				return;
			}
			int applied = 0;
			int failed = 0;
			foreach (CommandEntry definition in chosen) {
				// Every chosen definition must have a key box registered under its Id, or the
				// indexer throws. Example: three chosen, one without FileApply and two written →
				// applied 2, failed 1.
				if (ApplyTweak(definition, reader.keys[definition.Id].Text, configPath)) {
					applied++;
				} else {
					failed++;
				}
			}
			MessageDialog.CreateMessageDialog(
this,
 StringTable.LoadText567() + applied + StringTable.LoadText568() + failed + StringTable.LoadText569(),
 StringTable.LoadText424(),
 MessageBoxButtons.OK,
 MessageBoxIcon.None,
 MessageBoxDefaultButton.Button1,
 null);
			// The key-bindings page is released only when at least one apply succeeded.
			if (applied > 0) {
				ReleasePage(StringTable.LoadText424());
			}
		}
		/// <summary>
		/// Modal dialog with a key field, an action field and a note. Copy and confirm go to
		/// ImportHandler, which gets the dialog through the holder and the path through the source.
		/// </summary>
		private void ShowEditDialog(string path) {
			ImportSource source = new ImportSource();
			source.path = path;
			source.Owner = this;
			ImportDialogHolder2 holder = new ImportDialogHolder2();
			holder.dialog = new Form {
				Text = StringTable.LoadText570(),
				ClientSize = new Size(590, 245),
				BackColor = BackgroundColor,
				ForeColor = TextMain,
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false,
				MinimizeBox = false,
				ShowInTaskbar = false,
				Font = this.Font
			};
			// The dialog is disposed after ShowDialog returns, and the key-bindings page is
			// released only if it closed with DialogResult.OK.
			using (holder.dialog) {
				ImportHandler handler = new ImportHandler();
				handler.DialogHolder = holder;
				handler.Source = source;
				ApplyDpiScaling(holder.dialog);
				AddLabel(holder.dialog, StringTable.LoadText554(), SectionCardPadding, SectionCardPadding, TextMuted, 9.5f);
				handler.key = new HexTextBox {
					Location = new Point(SectionCardPadding, 42),
					Width = 180,
					BackColor = Color.FromArgb(27, 27, 31),
					ForeColor = TextMain,
					BorderStyle = BorderStyle.FixedSingle
				};
				AddLabel(holder.dialog, StringTable.GetCachedString355(), SectionCardPadding, 78, TextMuted, 9.5f);
				handler.action = new HexTextBox {
					Location = new Point(SectionCardPadding, 102),
					Width = 552,
					BackColor = Color.FromArgb(27, 27, 31),
					ForeColor = TextMain,
					BorderStyle = BorderStyle.FixedSingle
				};
				AddLabel(holder.dialog, StringTable.LoadText571(), SectionCardPadding, 137, Color.FromArgb(225, 165, 75), 8f);
				AnimatedButton copyButton = this.CreateButton(StringTable.LoadText559(), 120);
				copyButton.Location = new Point(318, 183);
				copyButton.Click += handler.CopyToClipboard;
				AnimatedButton confirmButton = this.CreateButton(StringTable.LoadText524(), 120);
				confirmButton.Location = new Point(450, 183);
				confirmButton.Click += handler.Confirm;
				holder.dialog.Controls.Add(handler.key);
				holder.dialog.Controls.Add(handler.action);
				holder.dialog.Controls.Add(copyButton);
				holder.dialog.Controls.Add(confirmButton);
				if (holder.dialog.ShowDialog(this) == DialogResult.OK) {
					ReleasePage(StringTable.LoadText424());
				}
			}
		}
		/// <summary>
		/// Returns a pill strip whose first pill, 100 wide, is the caption, followed by one
		/// 120-wide pill per distinct value. Distinct compares strings with default, case-sensitive
		/// equality. The caption pill starts selected.
		/// </summary>
		private PillStrip CreateCategoryTabs(string label, IEnumerable<string> values) {
			PillStrip c = new PillStrip(this.motion,
true
) {
				BackColor = BackgroundColor,
				AccessibleName = StringTable.LoadText572()
			};
			c.AddPill(label,
100,
 30);
			foreach (string item in values.Distinct(
)) {
				c.AddPill(item,
120,
 30);
			}
			c.SelectByCaption(label);
			return c;
		}
		/// <summary>
		/// Builds the scan page for setting definitions. It seeds a result for each definition,
		/// lays out filters and actions, and starts a scan through the ScanController that owns all
		/// state and handlers.
		/// </summary>
		private void BuildCompareDialog(List<SettingDefinition> allTweaks) {
			ScanController controller = new ScanController();
			controller.allTweaks = allTweaks;
			controller.Owner = this;
			AddHeading(StringTable.LoadText425(), StringTable.LoadText573(), null);
			// Results are keyed by Id, ignoring case, so two definitions whose Ids differ only in
			// case share one entry and the later one wins.
			controller.scanResults = new Dictionary<string,
 TweakState>(
StringComparer.OrdinalIgnoreCase
);
			foreach (SettingDefinition tw in controller.allTweaks) {
				// Available definitions get a fixed LoadText556 status without evaluation. All
				// others are evaluated right away by TweakScanner.EvaluateTweak with null for both
				// extra arguments.
				controller.scanResults[tw.Id] =
tw.Available
 ?
new TweakState {
					Tweak = tw,
					Status = StringTable.LoadText556()
				}
				:
				TweakScanner.EvaluateTweak(
					tw, null, null
				);
			}
			// The wrapping toolbar is 112 high, room for its controls to spill onto further rows
			// when the content is narrow. It uses the same width clamp as the key-bindings
			// toolbar.
			FlowLayoutPanel flow = new FlowLayoutPanel {
				Location = new Point(
0,
 SectionBodyTop),
				Height = 112,
				Width = Math.Min(
 SectionMaxWidth,
 Math.Max(
  300,
  this.content.ClientSize.Width - 4)),
				Anchor = (
AnchorStyles.Top),
				BackColor = BackgroundColor,
				WrapContents = true,
				FlowDirection = FlowDirection.LeftToRight,
				Margin = Padding.Empty,
				Padding = Padding.Empty
			};
			this.content.Controls.Add(flow);
			controller.search = new HexTextBox
			{
				Width = 170,
				Height = 32,
				ForeColor = TextMuted,
				BorderStyle = BorderStyle.FixedSingle,
				Font =
FontLoader.GetFont(
 9.2f, FontStyle.Regular),
				Text = StringTable.LoadText574(),
				AccessibleName = StringTable.LoadText574(),
				Margin = new Padding(
0,
 2,
 10,
 6)
			};
			controller.search.GotFocus += controller.OnSearchEnter;
			controller.search.LostFocus += controller.OnSearchLeave;
			flow.Controls.Add(controller.search);
			// Group names are ordered through KeepLabel before the tab strip removes duplicates.
			controller.category = CreateCategoryTabs(StringTable.LoadText514(), 
controller.allTweaks.Select<SettingDefinition, string>(GetTweakGroup)
 .OrderBy<string, string>(KeepLabel));
			content.Controls.Add(controller.category);
			controller.risk = new StyledComboBox {
				Width = 112,
				Font = FontLoader.GetFont(
8.5f, FontStyle.Regular),
				Margin = new Padding(0,
2,
10,
6)
			};
			// Four risk options and eight state options, each starting at index 0. The indices are
			// set before the SelectedIndexChanged handlers are wired below, so no filter handler
			// fires during setup.
			controller.risk.Items.AddRange(new object[] {
				StringTable.LoadText575(),
				StringTable.LoadText576(),
				StringTable.LoadText577(),
				StringTable.LoadText578()
			});
			controller.risk.SelectedIndex = 0;
			flow.Controls.Add(controller.risk);
			controller.stateFilter = new StyledComboBox {
				Width = 178,
				Font = FontLoader.GetFont(
8.1f, FontStyle.Regular),
				Margin = new Padding(
0,
 2,
 10,
 6)
			};
			controller.stateFilter.Items.AddRange(new object[] {
				StringTable.LoadText579(),
				StringTable.LoadText580(),
				StringTable.LoadText581(),
				StringTable.LoadText582(),
				StringTable.LoadText583(),
				StringTable.LoadText584(),
				StringTable.LoadText585(),
				StringTable.LoadText586()
			});
			controller.stateFilter.SelectedIndex = 0;
			flow.Controls.Add(controller.stateFilter);
			controller.scan = CreateButton(StringTable.LoadText587(), 158);
			controller.scan.SpringPress = true;
			controller.scan.Margin = new Padding(0, 0, 10, 6);
			flow.Controls.Add(controller.scan);
			controller.cancel = CreateButton(StringTable.LoadText543(), 78);
			controller.cancel.Margin = new Padding(0, 0, 0, 6);
			// Cancel starts disabled.
			controller.cancel.Enabled = false;
			flow.Controls.Add(controller.cancel);
			AnimatedButton back = CreateButton(StringTable.LoadText507(),
138
);
			back.Margin = new Padding(
0,
 0,
 10,
 6
);
			back.Click += OnReloadTweaksClicked;
			flow.Controls.Add(back);
			AnimatedButton restore = CreateButton(StringTable.LoadText588(), 125);
			restore.Margin = new Padding(0,
0,
10,
6
);
			restore.Click += OnShowDetailsClicked;
			flow.Controls.Add(restore);
			controller.errors = CreateButton(StringTable.LoadText589(), 82);
			controller.errors.Margin = new Padding(0,
0,
10,
6);
			// The errors button is enabled only if at least one seeded result passes GetBodyTop.
			controller.errors.Enabled = controller.scanResults.Values.Any(GetBodyTop);
			flow.Controls.Add(controller.errors);
			controller.progress = new SlimProgressBar {
				Width = 160,
				Height = SectionCardPadding,
				Margin = new Padding(0, 8, 10, 6),
				AccessibleName = StringTable.LoadText590()
			};
			flow.Controls.Add(controller.progress);
			controller.summaryLabel = new Label
			{
				Width = 480,
				Height = SectionSidePadding,
				ForeColor = TextMuted,
				Font = FontLoader.GetFont(
8.2f, FontStyle.Regular),
				Text = StringTable.LoadText591(),
				Margin = new Padding(
0,
6,
0,
4),
				TextAlign = ContentAlignment.MiddleLeft,
				UseMnemonic = false
			};
			flow.Controls.Add(controller.summaryLabel);
			// The grid receives the same scanResults dictionary the controller holds. BringToFront
			// puts it at the top of content's z-order.
			controller.list = new TweakCardGrid(
 controller.scanResults
);
			content.Controls.Add(controller.list);
			controller.list.BringToFront(
			);
			controller.page = content;
			// The layout handler returned by BindFilterLayout is also attached to the summary
			// label's TextChanged event, so a summary update reruns the same layout.
			EventHandler eventHandler = BindFilterLayout(controller.page, controller.category, flow, controller.list, controller.ResizeSummary);
			controller.summaryLabel.TextChanged +=
 eventHandler;
			controller.rebuild = controller.ApplyFilters;
			controller.list.ChangeRequested += controller.RunTweak;
			controller.list.DetailsRequested += controller.ShowUnavailable;
			controller.search.TextChanged += controller.OnFilterChanged;
			controller.category.SelectedIndexChanged += controller.OnRiskChanged;
			controller.risk.SelectedIndexChanged += controller.OnStateChanged;
			controller.stateFilter.SelectedIndexChanged += controller.OnListChanged;
			// The scan counter and current scan are reset, and post and startScan are assigned,
			// before the first startScan call below.
			controller.scannedCount = 0;
			controller.currentScan = null;
			controller.post = controller.PostToUi;
			controller.startScan = controller.StartScanAsync;
			controller.scan.Click += controller.OnStartClick;
			controller.cancel.Click += controller.OnCancelScan;
			controller.errors.Click += controller.OnCopyResults;
			// When the page is disposed, the controller's OnScanFinished runs.
			controller.page.Disposed += controller.OnScanFinished;
			controller.rebuild();
			controller.startScan();
			// Without a Guard, no update subscription is made. Otherwise the handler is kept in a
			// field where Unsubscribe can reach it, and Unsubscribe runs when the page is
			// disposed, tying the Guard.Updated subscription to the page's lifetime.
			if (Guard != null) {
				RefreshUnsubscriber unsubscriber = new RefreshUnsubscriber();
				unsubscriber.Controller = controller;
				unsubscriber.refreshAfterCheck = controller.CheckGuard;
				Guard.Updated += unsubscriber.refreshAfterCheck;
				controller.page.Disposed += unsubscriber.Unsubscribe;
			}
		}
	}
}
