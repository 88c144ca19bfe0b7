/*
 * Event-handler classes for MainForm's tool dialogs. Each one holds the controls and state that
 * one dialog's handlers need, so its methods can be wired up directly as event delegates. Slow
 * work runs on a BackgroundWorker: reading a config report, importing a sample file, building a
 * system report, closing processes, or capturing and parsing frame data. The completion handlers
 * here dispose the worker and skip UI updates once their dialog or form is disposed. Holder
 * objects such as ImportDialogHolder, ReportDialogHolder, DriverFlag and CleanupCallbacks are
 * shared by reference between a handler and its workers, so a value set on one is seen by all.
 * Failures are shown through MessageDialog or written into a label or text box.
 */
namespace App
{
	using App.Text;
	using App2;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;

	internal sealed partial class MainForm : Form
	{
		private sealed partial class ConfigPanel
		{
			/// <summary>
			/// Reads the configured path, verifies it and reads the file bytes once. It then
			/// formats the differences between the parsed settings and this profile's values. It
			/// writes only when that text is non-empty and the user confirms. The path is verified
			/// again after the modal prompt, right before writing, and show() then refreshes the
			/// panel. Any exception is reported in a message dialog.
			/// </summary>
			public void ApplyProfile(object sender, EventArgs e)
			{
				try
				{
					// The path is stored on the shared PathHolder, so the latest resolved path
					// stays available to the other handlers that use it.
					this.PathHolder.path = this.PathHolder.Host.ReadConfigValue(StringTable.LoadText511());
					Install.VerifyInstallPath(this.PathHolder.Host.settings.ConfigPath, StringTable.LoadText511(), this.PathHolder.path);
					byte[] array = FileHelper.ReadFileBytes(this.PathHolder.path, StringTable.LoadText511());
					string text = ProfileManager.FormatChanges(ProfileManager.ParseSettings(FileHelper.ReadAllLines(array)), this.profile.Values);
					// An empty change text ends the handler without prompting or writing anything.
					if (text.Length == 0 || !this.PathHolder.Host.ConfirmOverwrite(this.DialogHolder.dialog, text))
					{
						return;
					}
					Install.VerifyInstallPath(this.PathHolder.Host.settings.ConfigPath, StringTable.LoadText511(), this.PathHolder.path);
					// Passes the bytes read before the prompt, together with every key of the
					// profile.
					ProfileManager.ApplyProfile(this.PathHolder.path, this.profile, this.profile.Values.Keys, array);
					this.show();
				}
				catch (Exception ex)
				{
					MessageDialog.CreateMessageDialog(this.DialogHolder.dialog, ex.Message, StringTable.aKM(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
				}
			}

			/// <summary>
			/// Asks a Yes/No question with No as the default button. Only Yes goes on to resolve,
			/// verify and restore the profile's keys, passing null as the last argument where
			/// ApplyProfile passes the file bytes.
			/// </summary>
			public void DeleteProfile(object sender, EventArgs e)
			{
				try
				{
					if (MessageDialog.CreateMessageDialog(this.DialogHolder.dialog, StringTable.aKm(), StringTable.aKN(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, null) != DialogResult.Yes)
					{
						return;
					}
					this.PathHolder.path = this.PathHolder.Host.ReadConfigValue(StringTable.LoadText511());
					Install.VerifyInstallPath(this.PathHolder.Host.settings.ConfigPath, StringTable.LoadText511(), this.PathHolder.path);
					ProfileManager.RestoreProfile(this.PathHolder.path, this.profile.Values.Keys, null);
					this.show();
				}
				catch (Exception ex)
				{
					MessageDialog.CreateMessageDialog(this.DialogHolder.dialog, ex.Message, StringTable.aKn(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
				}
			}

			private static string KeyOf(KeyValuePair<string, string> pair)
			{
				return pair.Key;
			}

			private static string NameOf(KeyValuePair<string, string> pair)
			{
				return pair.Key;
			}

			/// <summary>
			/// Joins key and value with a separator taken from the string table.
			/// </summary>
			private static string KeyAndValue(KeyValuePair<string, string> pair)
			{
				return pair.Key + StringTable.LoadText541() + pair.Value;
			}

			private sealed class RowCheckFilter
			{
				public MainForm.ConfigPanel handlers;

				public MainForm.ExportDialogHolder2 dialogState;

				public MainForm.PathHolder session;

				public int index;

				public bool check;

				/// <summary>
				/// The row at index reports the stored check value. Every other row reads its live
				/// state from GetItemChecked. Example: with index 2 and check true, row 2 yields
				/// true whatever the list shows, while row 0 yields the list's own state.
				/// </summary>
				public bool IsRowChecked(KeyValuePair<string, string> pair, int row)
				{
					bool result;
					if (row != this.index)
					{
						result = this.handlers.rows.GetItemChecked(row);
					}
					else
					{
						result = this.check;
					}
					return result;
				}
			}
		}

		private sealed class NameConfirmation
		{
			public string[] names;

			public MainForm mainForm;

			/// <summary>
			/// Lists the names one per line after a prefix text, with custom button captions and
			/// Cancel as the default. It returns true only when OK is chosen.
			/// </summary>
			public bool Confirm()
			{
				return MessageDialog.CreateMessageDialog(this.mainForm, StringTable.aKO() + string.Join(Environment.NewLine, this.names), StringTable.aKo(), MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, new string[]
				{
					StringTable.aKP(),
					StringTable.aKp()
				}) == DialogResult.OK;
			}
		}

		private sealed class DialogHandler
		{
			public Form dialog;

			public MainForm mainForm;

			/// <summary>
			/// Opens the import dialog with this handler's dialog as its owner.
			/// </summary>
			public void OnClick(object sender, EventArgs e)
			{
				this.mainForm.ShowImportDialog(this.dialog);
			}
		}

		private sealed class ConfigReadWorker
		{
			public MainForm.DialogHandler dialogHandler;

			public HexTextBox output;

			public BackgroundWorker worker;

			public string configPath;

			/// <summary>
			/// Runs on a thread-pool thread. The report string reaches ShowResult through e.Result.
			/// </summary>
			public void ReadConfig(object sender, DoWorkEventArgs e)
			{
				e.Result = SystemReport.BuildReport(this.configPath);
			}

			public void ShowResult(object sender, RunWorkerCompletedEventArgs e)
			{
				bool disposed = this.dialogHandler.dialog.IsDisposed;
				if (!disposed)
				{
					// Error is checked first because reading e.Result on a failed run throws
					// instead of returning a value.
					this.output.Text = ((e.Error != null) ? e.Error.Message : ((string)e.Result));
				}
				// The worker is disposed whether or not the dialog is still open.
				this.worker.Dispose();
			}

			/// <summary>
			/// RunWorkerAsync throws InvalidOperationException if the worker is still busy.
			/// </summary>
			public void StartWorker(object sender, EventArgs e)
			{
				this.worker.RunWorkerAsync();
			}
		}

		private sealed class ImportDialogHolder
		{
			/// <summary>
			/// Shared by reference, so a dialog assigned after the handlers are created is still
			/// seen by them and by each ImportWorker.
			/// </summary>
			public Form dialog;
		}

		private sealed class ImportHandlers
		{
			public MainForm.ImportDialogHolder importDialog;

			public HexTextBox output;

			public Action refresh;

			public AnimatedButton import;

			private sealed class ImportWorker
			{
				public MainForm.ImportHandlers handlers;

				public MainForm.ImportDialogHolder importDialog;

				public string path;

				public BackgroundWorker worker;

				/// <summary>
				/// Reads a summary of the chosen file and appends it to the history, all on the
				/// worker thread.
				/// </summary>
				public void ImportFile(object sender, DoWorkEventArgs e)
				{
					SampleHistory.AppendHistory(SampleHistory.ReadSummary(this.path));
				}

				public void FinishImport(object sender, RunWorkerCompletedEventArgs e)
				{
					// The worker is disposed before the check, so it is released even when the
					// dialog has already been closed.
					this.worker.Dispose();
					bool disposed = this.importDialog.dialog.IsDisposed;
					if (!disposed)
					{
						// Re-enables the button that BrowseAndImport disabled. On success the
						// history is refreshed; otherwise the exception message is shown.
						this.handlers.import.Enabled = true;
						bool succeeded = e.Error == null;
						if (succeeded)
						{
							this.handlers.refresh();
						}
						else
						{
							MessageDialog.CreateMessageDialog(this.importDialog.dialog, e.Error.Message, StringTable.aLY(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
						}
					}
				}
			}

			public void ShowSummary()
			{
				// Replaces the output text with the full stored history rather than appending to
				// it.
				this.output.Text = SampleHistory.ReadHistory();
			}

			/// <summary>
			/// Shows a file picker owned by the import dialog. On OK, the chosen path is copied
			/// into a new ImportWorker and the import button is disabled until FinishImport runs.
			/// The picker is disposed in the finally block even if ShowDialog throws, and the
			/// worker has already taken its path by then.
			/// </summary>
			public void BrowseAndImport(object sender, EventArgs e)
			{
				OpenFileDialog openFileDialog = new OpenFileDialog();
				try
				{
					openFileDialog.Filter = StringTable.aKQ();
					bool cancelled = openFileDialog.ShowDialog(this.importDialog.dialog) != DialogResult.OK;
					if (!cancelled)
					{
						MainForm.ImportHandlers.ImportWorker importWorker = new MainForm.ImportHandlers.ImportWorker();
						importWorker.handlers = this;
						importWorker.importDialog = this.importDialog;
						importWorker.path = openFileDialog.FileName;
						this.import.Enabled = false;
						importWorker.worker = new BackgroundWorker();
						importWorker.worker.DoWork += importWorker.ImportFile;
						importWorker.worker.RunWorkerCompleted += importWorker.FinishImport;
						importWorker.worker.RunWorkerAsync();
					}
				}
				finally
				{
					IDisposable disposable = openFileDialog;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
		}

		private sealed class SettingsDialogHolder
		{
			public Form dialog;
		}

		private sealed class ThemeHandlers
		{
			public MainForm.SettingsDialogHolder settingsDialog;

			public StyledComboBox choices;

			public DisplayModes.DeviceMode current;

			public AnimatedButton restore;

			public Label note;

			public bool IsCurrentTheme(DisplayModes.ModeEntry entry)
			{
				// A predicate that matches a mode entry against the mode captured in current.
				return DisplayModes.SameMode(entry.Value, this.current);
			}

			/// <summary>
			/// Switches to the selected mode through the confirmation flow. Restore is enabled only
			/// while an original mode is held. The note then shows the mode read back from the
			/// system, not the item that was picked, so a change that was reverted shows the mode
			/// actually in effect. Any exception message goes into the note.
			/// </summary>
			public void ApplyTheme(object sender, EventArgs e)
			{
				try
				{
					DisplayModes.ChangeModeWithConfirmation(this.settingsDialog.dialog, ((DisplayModes.ModeEntry)this.choices.SelectedItem).Value);
					this.restore.Enabled = DisplayModes.HasOriginal;
					this.note.Text = StringTable.aKq() + new DisplayModes.ModeEntry(DisplayModes.GetCurrentMode());
				}
				catch (Exception ex)
				{
					this.note.Text = ex.Message;
				}
			}

			public void RefreshNote(object sender, EventArgs e)
			{
				// Restores the original mode and picks the note text by whether that succeeded.
				// The restore button then follows HasOriginal again.
				this.note.Text = (DisplayModes.RestoreOriginal() ? StringTable.aKr() : StringTable.aKR());
				this.restore.Enabled = DisplayModes.HasOriginal;
			}
		}

		private sealed class StatusCardPanel
		{
			public Panel card;

			public Label heading;

			public Label status;

			public AnimatedButton admin;

			public FlatCheckBox startup;

			public FlatCheckBox notifications;

			public bool syncing;

			public Label usage;

			public Label backup;

			public AnimatedButton refresh;

			public bool arranging;

			public Action arrange;

			public Action update;

			public Action read;

			public MainForm mainForm;

			public void UpdateStatus(object sender, EventArgs e)
			{
				try
				{
					// RelaunchElevated yields a nullable int. Null, zero and any other value each
					// select a different status text.
					int? num = ElevationHelper.RelaunchElevated(StringTable.GetCachedString1076());
					this.status.Text = ((!num.HasValue) ? StringTable.aKT() : ((num.Value == 0) ? StringTable.aKs() : StringTable.aKS()));
				}
				catch (Exception ex)
				{
					MessageDialog.CreateMessageDialog(this.mainForm, ex.Message, StringTable.GetCachedString796(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
				}
			}

			public void SaveNotifications(object sender, EventArgs e)
			{
				// Writes the checkbox state into settings and saves right away.
				this.mainForm.settings.TrayNotifications = this.notifications.Checked;
				this.mainForm.settings.SaveAndNotify();
			}

			/// <summary>
			/// Setting Checked below can raise this handler again. The syncing flag turns that
			/// nested call into a no-op, so it does not write the registration a second time.
			/// </summary>
			public void ToggleStartup(object sender, EventArgs e)
			{
				if (!this.syncing)
				{
					try
					{
						StartupRegistration.SetEnabled(this.startup.Checked);
					}
					catch (Exception ex)
					{
						MessageDialog.CreateMessageDialog(this.mainForm, ex.Message, StringTable.GetCachedString301(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
					}
					this.syncing = true;
					// Re-reads the real registration state, so the checkbox matches the system
					// even when SetEnabled threw.
					this.startup.Checked = StartupRegistration.IsEnabled();
					this.syncing = false;
				}
			}

			/// <summary>
			/// Stacks the card's controls from top to bottom under the heading, using a DPI-scaled
			/// padding of 20 and gap of 8. The arranging flag stops re-entry while moving or
			/// resizing controls raises events that call arrange again. The finally block clears it
			/// even on an exception.
			/// </summary>
			public void Arrange()
			{
				if (!this.arranging)
				{
					this.arranging = true;
					try
					{
						float dpi = DrawingHelpers.GetDpi(this.mainForm);
						int padding = DrawingHelpers.ScaleByDpi(dpi, 20);
						int gap = DrawingHelpers.ScaleByDpi(dpi, 8);
						// Content width is the card width minus padding on both sides, with a
						// floor of 1. Example: if padding scales to 20 on a 300-wide card, the
						// width is 260; a card narrower than 40 gives 1.
						int width = Math.Max(1, this.card.Width - 2 * padding);
						// A MaximumSize height of 0 leaves height unlimited, so auto-sized labels
						// wrap at this width and grow downward.
						this.status.MaximumSize = (this.usage.MaximumSize = (this.backup.MaximumSize = new Size(width, 0)));
						this.status.Location = new Point(padding, this.heading.Bottom + gap);
						this.admin.Location = new Point(padding, this.status.Bottom + gap);
						this.startup.FitToWidth(width);
						this.notifications.FitToWidth(width);
						this.startup.Location = new Point(padding, this.admin.Bottom + gap);
						this.notifications.Location = new Point(padding, this.startup.Bottom + gap);
						this.usage.Location = new Point(padding, this.notifications.Bottom + gap);
						this.backup.Location = new Point(padding, this.usage.Bottom + gap);
						this.refresh.Location = new Point(padding, this.backup.Bottom + gap);
						// The card grows or shrinks to end one padding below the last button.
						this.card.Height = this.refresh.Bottom + padding;
					}
					finally
					{
						this.arranging = false;
					}
				}
			}

			public void RequestArrange(object sender, EventArgs e)
			{
				this.arrange();
			}

			public void OnResize(object sender, EventArgs e)
			{
				this.arrange();
			}

			public void UpdateMemoryUsage()
			{
				using (Process currentProcess = Process.GetCurrentProcess())
				{
					// Working set and private bytes are divided by 1048576 to give MiB. Example:
					// 524288000 bytes shows as 500.
					this.usage.Text = string.Format(StringTable.aKt(), currentProcess.WorkingSet64 / 1048576.0, currentProcess.PrivateMemorySize64 / 1048576.0);
				}
				this.arrange();
			}

			/// <summary>
			/// Calls update, disables refresh and shows a loading text. LoadBackupCount then runs
			/// in the background, and either ApplyBackupInfo or ShowBackupError re-enables refresh
			/// when it finishes.
			/// </summary>
			public void RefreshBackup()
			{
				this.update();
				this.refresh.Enabled = false;
				this.backup.Text = StringTable.aKU();
				MainForm.LoadInBackground<Tuple<bool, int>>(this.card, new Func<Tuple<bool, int>>(MainForm.StatusCardPanel.LoadBackupCount), new Action<Tuple<bool, int>>(this.ApplyBackupInfo), new Action<Exception>(this.ShowBackupError));
			}

			public void OnReadClick(object sender, EventArgs e)
			{
				this.read();
			}

			private static Tuple<bool, int> LoadBackupCount()
			{
				// Item1 is whether startup registration is on, and Item2 is the number of
				// available tweaks.
				return Tuple.Create<bool, int>(StartupRegistration.IsEnabled(), TweakService.GetAvailableTweaks().Count);
			}

			public void ApplyBackupInfo(Tuple<bool, int> info)
			{
				// Guards the programmatic Checked change so that ToggleStartup does not write the
				// registration back.
				this.syncing = true;
				this.startup.Checked = info.Item1;
				this.syncing = false;
				this.startup.Enabled = (this.refresh.Enabled = true);
				this.backup.Text = StringTable.aKu() + info.Item2;
				this.arrange();
			}

			public void ShowBackupError(Exception error)
			{
				this.refresh.Enabled = true;
				// GetBaseException gives the innermost exception's message. The startup checkbox
				// is not re-enabled on this path.
				this.backup.Text = StringTable.aKV() + error.GetBaseException().Message;
				this.arrange();
			}
		}

		private sealed class DriverFlag
		{
			/// <summary>
			/// Shared by reference between ReportHandlers, its workers and UrlOpener. It chooses
			/// the driver summary over the system report.
			/// </summary>
			public bool drivers;
		}

		private sealed class ReportDialogHolder
		{
			public Form dialog;
		}

		private sealed class ReportHandlers
		{
			public MainForm.ReportDialogHolder reportDialog;

			public MainForm.DriverFlag driverFlag;

			public HexTextBox report;

			public AnimatedButton check;

			public string baseReport;

			public string support;

			public Action<bool> load;

			private sealed class UpdateCheckWorker
			{
				public MainForm.ReportHandlers handlers;

				public MainForm.ReportDialogHolder reportDialog;

				public MainForm.DriverFlag driverFlag;

				public BackgroundWorker starter;

				public bool updates;

				public void RunCheck(object sender, DoWorkEventArgs e)
				{
					// When updates is true it fetches license status. Otherwise it builds the
					// driver summary if drivers is set, or the system report, which also stores
					// the support value on handlers from the worker thread.
					e.Result = ((!this.updates) ? (this.driverFlag.drivers ? SystemReporter.BuildDriverSummary() : SystemReporter.BuildSystemReport(out this.handlers.support)) : SystemReporter.GetLicenseStatus());
				}

				public void FinishCheck(object sender, RunWorkerCompletedEventArgs e)
				{
					this.starter.Dispose();
					bool disposed = this.reportDialog.dialog.IsDisposed;
					if (!disposed)
					{
						this.handlers.check.Enabled = true;
						// On failure the text is a prefix plus the error message. A failed normal
						// run therefore becomes the stored baseReport.
						string text = (e.Error == null) ? ((string)e.Result) : (StringTable.aLy() + e.Error.Message);
						if (!this.updates)
						{
							this.handlers.baseReport = text;
						}
						// An updates result is placed above the stored report with a blank line
						// between them. Example: "A" and baseReport "B" give "A", an empty line,
						// then "B". A normal run shows only the new baseReport.
						this.handlers.report.Text = (this.updates ? (text + Environment.NewLine + Environment.NewLine + this.handlers.baseReport) : this.handlers.baseReport);
					}
				}
			}

			public void OpenSupport(object sender, EventArgs e)
			{
				// In driver mode it opens a fixed string-table target. Otherwise it opens the
				// support value captured by the last system report.
				Process.Start(this.driverFlag.drivers ? StringTable.GetCachedString848() : this.support);
			}

			/// <summary>
			/// Disables the check button until FinishCheck re-enables it. The updates argument
			/// travels with the worker, so it chooses both the work and how the result is merged.
			/// </summary>
			public void CheckForUpdates(bool updates)
			{
				MainForm.ReportHandlers.UpdateCheckWorker checkWorker = new MainForm.ReportHandlers.UpdateCheckWorker();
				checkWorker.handlers = this;
				checkWorker.reportDialog = this.reportDialog;
				checkWorker.driverFlag = this.driverFlag;
				checkWorker.updates = updates;
				this.check.Enabled = false;
				checkWorker.starter = new BackgroundWorker();
				checkWorker.starter.DoWork += checkWorker.RunCheck;
				checkWorker.starter.RunWorkerCompleted += checkWorker.FinishCheck;
				checkWorker.starter.RunWorkerAsync();
			}

			public void ShowReport(object sender, EventArgs e)
			{
				// Shows the cached report under a prefix without re-running the check, then calls
				// load with true. HideReport calls load with false.
				this.report.Text = StringTable.aKv() + this.baseReport;
				this.load(true);
			}

			public void HideReport(object sender, EventArgs e)
			{
				this.load(false);
			}
		}

		private sealed class UrlOpener
		{
			public MainForm.ReportHandlers handlers;

			public MainForm.ReportDialogHolder reportDialog;

			public MainForm.DriverFlag driverFlag;

			public string url;

			public void OpenUrl(object sender, EventArgs e)
			{
				// Process.Start hands the url to the shell to open.
				Process.Start(this.url);
			}
		}

		private sealed class MemoryPanel
		{
			public Panel memory;

			public Label headline;

			public Label available;

			public Label beforeLabel;

			public ToggleSwitch meter;

			public AnimatedButton clear;

			public AnimatedButton select;

			public Label detail;

			public FlatCheckBox auto;

			public Label policy;

			public Action<MemoryStatus> showAvailable;

			public Action update;

			public Action arrange;

			public MainForm mainForm;

			public Form owner;

			public void ShowAvailable(MemoryStatus status)
			{
				// A null status shows a placeholder text and an empty meter.
				if (status == null)
				{
					this.available.Text = StringTable.aKW();
					this.meter.SetValue(0f);
				}
				else
				{
					// Byte counts are divided by 1073741824 to give GiB. The meter gets the
					// available fraction. Example: 4 GiB free of 16 GiB gives 0.25.
					this.available.Text = string.Format(StringTable.aKw(), status.Available / 1073741824.0, status.Total / 1073741824.0);
					this.meter.SetValue((float)(status.Available / (double)status.Total));
				}
			}

			/// <summary>
			/// Syncs the auto-clean checkbox from settings. Once a cleanup has been measured, it
			/// shows the before-to-after change, the earlier free memory (or a placeholder when no
			/// before reading exists), the action text and the after reading. Otherwise it shows
			/// the live reading.
			/// </summary>
			public void ShowMemory()
			{
				this.auto.Checked = this.mainForm.settings.MemoryAutoClean;
				bool memoryMeasured = this.mainForm.memoryMeasured;
				if (memoryMeasured)
				{
					this.headline.Text = MemoryStatus.DescribeChange(this.mainForm.memoryBefore, this.mainForm.memoryAfter);
					this.beforeLabel.Text = ((this.mainForm.memoryBefore == null) ? StringTable.GetCachedString38() : (StringTable.aKX() + MemoryStatus.FormatGigabytes(this.mainForm.memoryBefore.Available)));
					this.detail.Text = this.mainForm.memoryAction;
					this.showAvailable(this.mainForm.memoryAfter);
				}
				else
				{
					this.headline.Text = ((this.mainForm.memoryLive == null) ? StringTable.aKY() : (MemoryStatus.FormatGigabytes(this.mainForm.memoryLive.Available) + StringTable.aKx()));
					this.showAvailable(this.mainForm.memoryLive);
				}
			}

			public void CleanMemory(object sender, EventArgs e)
			{
				// Opens the service list owned by this panel's form. When a cleanup finishes
				// there, it calls back into CleanAndReport.
				this.mainForm.ShowServiceList(this.owner, new Action<string, MemoryStatus>(this.CleanAndReport));
			}

			public void ToggleAutoClean(object sender, EventArgs e)
			{
				// Writes only on a real change. The programmatic assignment in ShowMemory sets the
				// same value, so it does not trigger ApplySettingsChanges.
				if (this.mainForm.settings.MemoryAutoClean != this.auto.Checked)
				{
					this.mainForm.settings.MemoryAutoClean = this.auto.Checked;
					this.mainForm.ApplySettingsChanges();
				}
			}

			public void Unsubscribe(object sender, EventArgs e)
			{
				// Detaches update from MemoryUpdated, so the main form stops calling into this
				// panel.
				this.mainForm.MemoryUpdated -= this.update;
			}

			public void LayoutControls()
			{
				int width = this.memory.ClientSize.Width;
				// Below 810 pixels of client width, the buttons and checkbox move under the meter
				// at fixed rows 205 and 252, and the meter spans the width minus 40. When wider,
				// they sit 400 pixels from the right edge near the top, and the meter is width
				// minus 445. Example: a width of 1000 puts clear at x 600 and makes the meter 555
				// wide.
				bool narrow = width < 810;
				if (narrow)
				{
					this.clear.Location = new Point(20, 205);
					this.select.Location = new Point(this.clear.Right + 10, this.clear.Top);
					this.auto.Location = new Point(20, 252);
					// The policy label fills the space to the right of the checkbox, but is never
					// narrower than 60.
					this.policy.SetBounds(this.auto.Right + 8, this.auto.Top + 4, Math.Max(60, width - this.auto.Right - 26), 29);
					this.meter.Width = width - 40;
					this.detail.Width = width - 40;
				}
				else
				{
					this.clear.Location = new Point(width - 400, 43);
					this.select.Location = new Point(this.clear.Right + 10, this.clear.Top);
					this.auto.Location = new Point(width - 400, 91);
					this.policy.SetBounds(this.auto.Right + 8, this.auto.Top + 4, Math.Max(60, width - this.auto.Right - 26), 29);
					this.meter.Width = width - 445;
					this.detail.Width = width - 40;
				}
			}

			public void RequestArrange(object sender, EventArgs e)
			{
				this.arrange();
			}

			private void CleanAndReport(string action, MemoryStatus before)
			{
				// Records the action and before-snapshot with a null after value.
				this.mainForm.RecordMemoryMeasurement(action, before, null);
			}
		}

		private sealed class CleanupCallbacks
		{
			/// <summary>
			/// Shared by the dialog handler, the list panel and each CleanupWorker, so they all
			/// reach the same form and completion callback.
			/// </summary>
			public MainForm mainForm;

			public Action<string, MemoryStatus> completed;
		}

		private sealed class CleanupDialogHandler
		{
			public MainForm.CleanupCallbacks callbacks;

			public Form dialog;

			public void OnClick(object sender, EventArgs e)
			{
				// Opens the allowlist dialog with this cleanup dialog as its owner.
				this.callbacks.mainForm.ShowAllowlistDialog(this.dialog);
			}
		}

		private sealed class ExclusionListPanel
		{
			public MainForm.CleanupDialogHandler dialogHandler;

			public MainForm.CleanupCallbacks callbacks;

			public CheckedListBox list;

			public Label info;

			public AnimatedButton close;

			public AnimatedButton allow;

			private sealed class CleanupWorker
			{
				public MainForm.ExclusionListPanel panel;

				public MainForm.CleanupDialogHandler dialogHandler;

				public MainForm.CleanupCallbacks callbacks;

				public ProcessSnapshot[] selected;

				public MemoryStatus before;

				public BackgroundWorker worker;

				public void RunCleanup(object sender, DoWorkEventArgs e)
				{
					// Closes the selected processes on the worker thread. The returned string
					// becomes the completion message.
					e.Result = ProcessSnapshot.CloseProcesses(this.selected, null);
				}

				public void FinishCleanup(object sender, RunWorkerCompletedEventArgs e)
				{
					// After disposing the worker, it acts only while the main form exists. It
					// closes the cleanup dialog if that is still open, then passes either the
					// error message or the result, along with the earlier memory snapshot, to
					// completed.
					this.worker.Dispose();
					bool isDisposed = this.callbacks.mainForm.IsDisposed;
					if (!isDisposed)
					{
						if (!this.dialogHandler.dialog.IsDisposed)
						{
							this.dialogHandler.dialog.Close();
						}
						this.callbacks.completed((e.Error != null) ? e.Error.Message : ((string)e.Result), this.before);
					}
				}
			}

			public void OnItemCheck(object sender, ItemCheckEventArgs e)
			{
				// ItemCheck fires before CheckedItems is updated, so the pending change is counted
				// by hand. Example: with one item checked, unchecking it gives 0 and disables both
				// buttons.
				this.close.Enabled = (this.allow.Enabled = ((this.list.CheckedItems.Count + ((e.NewValue == CheckState.Checked) ? 1 : -1)) > 0));
			}

			/// <summary>
			/// Asks Yes/No with No as the default, and only when something is checked. The selected
			/// executable paths are merged into the allowlist set, which ignores duplicates. Then
			/// ApplyTweaks is called, and the info label shows the resulting distinct count.
			/// </summary>
			public void AllowSelected(object sender, EventArgs e)
			{
				ProcessSnapshot[] selected = this.list.CheckedItems.Cast<ProcessSnapshot>().ToArray<ProcessSnapshot>();
				if (selected.Length != 0 && MessageDialog.CreateMessageDialog(this.dialogHandler.dialog, StringTable.aKy(), StringTable.GetCachedString812(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, null) == DialogResult.Yes)
				{
					HashSet<string> hashSet = this.callbacks.mainForm.GetMemoryAllowlist();
					hashSet.UnionWith(selected.Select(new Func<ProcessSnapshot, string>(MainForm.ExclusionListPanel.PathOf)));
					this.callbacks.mainForm.ApplyTweaks(hashSet);
					this.info.Text = StringTable.aKZ() + hashSet.Count + StringTable.LoadText569();
				}
			}

			public void ScanExclusions(object sender, EventArgs e)
			{
				// Runs LoadExclusions off the UI thread. Either ShowExclusions or ShowError
				// handles the outcome on the dialog.
				MainForm.LoadInBackground<List<ProcessSnapshot>>(this.dialogHandler.dialog, new Func<List<ProcessSnapshot>>(this.LoadExclusions), new Action<List<ProcessSnapshot>>(this.ShowExclusions), new Action<Exception>(this.ShowError));
			}

			/// <summary>
			/// Takes a snapshot of the checked processes and asks Yes/No with No as the default.
			/// After confirmation, the memory reading is taken before any process is closed. The
			/// list and both buttons are then disabled, and they stay that way because
			/// FinishCleanup closes the dialog.
			/// </summary>
			public void CleanSelected(object sender, EventArgs e)
			{
				MainForm.ExclusionListPanel.CleanupWorker cleanup = new MainForm.ExclusionListPanel.CleanupWorker();
				cleanup.panel = this;
				cleanup.dialogHandler = this.dialogHandler;
				cleanup.callbacks = this.callbacks;
				cleanup.selected = this.list.CheckedItems.Cast<ProcessSnapshot>().ToArray<ProcessSnapshot>();
				if (cleanup.selected.Length != 0 && MessageDialog.CreateMessageDialog(this.dialogHandler.dialog, StringTable.aKz(), StringTable.xA(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, null) == DialogResult.Yes)
				{
					cleanup.before = MemoryStatus.ReadMemoryStatus();
					this.close.Enabled = (this.allow.Enabled = (this.list.Enabled = false));
					cleanup.worker = new BackgroundWorker();
					cleanup.worker.DoWork += cleanup.RunCleanup;
					cleanup.worker.RunWorkerCompleted += cleanup.FinishCleanup;
					cleanup.worker.RunWorkerAsync();
				}
			}

			private static string PathOf(ProcessSnapshot process)
			{
				return process.Path;
			}

			private List<ProcessSnapshot> LoadExclusions()
			{
				// Finds the running processes that match the configured background exclusions.
				return ProcessSnapshot.FindProcesses(this.callbacks.mainForm.settings.BackgroundExclusions);
			}

			public void ShowExclusions(List<ProcessSnapshot> processes)
			{
				// AddRange adds the found processes to the items already in the list. The info
				// text depends only on whether any were found.
				this.list.Items.AddRange(processes.Cast<object>().ToArray<object>());
				this.info.Text = ((processes.Count == 0) ? StringTable.aka() : StringTable.akA());
			}

			public void ShowError(Exception error)
			{
				this.info.Text = error.Message;
			}
		}

		private sealed class DialogHost
		{
			public Form dialog;

			public MainForm mainForm;

			public void OnScanClick(object sender, EventArgs e)
			{
				// Opens the import dialog with this host's dialog as its owner.
				this.mainForm.ShowImportDialog(this.dialog);
			}
		}

		private sealed partial class ComparePanel
		{
			public MainForm.DialogHost dialogHost;

			public HexTextBox notes;

			public AnimatedButton run;

			public AnimatedButton import;

			public AnimatedButton history;

			public AnimatedButton saved;

			public Label status;

			public CaptureStore archive;

			public LineChart graph;

			public StyledComboBox choice;

			public HexTextBox output;

			public FrameCapture first;

			public FrameCapture second;

			public bool busy;

			public Action redraw;

			public Action<string, bool> start;

			private sealed partial class CompareWorker
			{
				public MainForm.ComparePanel Owner;

				public MainForm.DialogHost Host;

				public string description;

				public BackgroundWorker worker;

				public string path;

				public bool elevated;

				public void RunCompare(object sender, DoWorkEventArgs e)
				{
					// With no path, it captures frames live using the description and elevation
					// flag. With a path, it parses samples from the file and falls back to a
					// default label when the description is empty.
					e.Result = ((this.path == null) ? PresentMonRunner.CaptureFrames(this.description, this.elevated) : SampleHistory.ParseSamples(this.path, (this.description.Length == 0) ? StringTable.GetCachedString817() : this.description));
				}
			}

			public void ShowComparison()
			{
				// Index 0 of choice graphs the first capture and any other index graphs the
				// second. A missing capture graphs an empty series.
				FrameCapture capture = this.choice.SelectedIndex == 0 ? this.first : this.second;
				this.graph.SetSamples((capture == null) ? new double[0] : capture.Frames);
				this.output.Text = ((this.first == null) ? StringTable.akB() : this.first.Summarize());
				if (this.second != null)
				{
					// When a second capture exists, its summary and its difference from the first
					// are appended after the first's summary.
					this.output.AppendText(StringTable.LoadText715() + this.second.Summarize() + StringTable.LoadText715() + this.second.DescribeDifference(this.first));
				}
			}

			public void OnRedrawClick(object sender, EventArgs e)
			{
				this.redraw();
			}

			public void BlockClose(object sender, FormClosingEventArgs e)
			{
				// Only user-initiated closes are cancelled while a run is busy. Closes for other
				// reasons go ahead.
				if (this.busy && e.CloseReason == CloseReason.UserClosing)
				{
					e.Cancel = true;
				}
			}

			/// <summary>
			/// Live capture needs a non-empty trimmed description; without one, it shows a prompt
			/// and focuses the notes box instead. File runs need no description. When starting, it
			/// sets busy and disables all four action buttons.
			/// </summary>
			public void StartRun(string path, bool elevated)
			{
				MainForm.ComparePanel.CompareWorker compare = new MainForm.ComparePanel.CompareWorker();
				compare.Owner = this;
				compare.Host = this.dialogHost;
				compare.path = path;
				compare.elevated = elevated;
				compare.description = this.notes.Text.Trim();
				if (compare.path == null && compare.description.Length == 0)
				{
					this.status.Text = StringTable.akb();
					this.notes.Focus();
				}
				else
				{
					this.busy = true;
					this.run.Enabled = (this.import.Enabled = (this.history.Enabled = (this.saved.Enabled = false)));
					this.status.Text = ((compare.path == null) ? StringTable.akc() : StringTable.akC());
					compare.worker = new BackgroundWorker();
					compare.worker.DoWork += compare.RunCompare;
					compare.worker.RunWorkerCompleted += compare.OnWorkerCompleted;
					compare.worker.RunWorkerAsync();
				}
			}

			public void RunWithoutFile(object sender, EventArgs e)
			{
				// A null path selects the live-capture branch of RunCompare.
				this.start(null, false);
			}

			/// <summary>
			/// Uses the same file filter as the import picker and starts a file-based run only on
			/// OK. The picker is disposed in finally.
			/// </summary>
			public void BrowseAndRun(object sender, EventArgs e)
			{
				OpenFileDialog openFileDialog = new OpenFileDialog();
				try
				{
					openFileDialog.Filter = StringTable.aKQ();
					if (openFileDialog.ShowDialog(this.dialogHost.dialog) == DialogResult.OK)
					{
						this.start(openFileDialog.FileName, false);
					}
				}
				finally
				{
					IDisposable disposable = openFileDialog;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}

			public void PickAndCompare(object sender, EventArgs e)
			{
				// Runs PickFiles through InvokeSafely against the compare dialog.
				MainForm.InvokeSafely(this.dialogHost.dialog, new Action(this.PickFiles));
			}

			public void PickFiles()
			{
				string[] array = this.archive.ListCaptures();
				// Comparing needs at least two saved captures. With fewer, it only shows a
				// message.
				if (array.Length < 2)
				{
					MessageDialog.CreateMessageDialog(this.dialogHost.dialog, StringTable.akD(), StringTable.akd(), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
				}
				else
				{
					MainForm.ComparePanel.PickerOkHandler pickerHandler = new MainForm.ComparePanel.PickerOkHandler();
					pickerHandler.Owner = this;
					pickerHandler.Host = this.dialogHost;
					pickerHandler.picker = this.dialogHost.mainForm.CreateDialog(StringTable.akE(), 595, 158);
					try
					{
						MainForm.ComparePanel.SelectionChangeHandler selection = new MainForm.ComparePanel.SelectionChangeHandler();
						selection.PickerHandler = pickerHandler;
						selection.Owner = this;
						selection.Host = this.dialogHost;
						selection.one = new StyledComboBox
						{
							Location = new Point(16, SectionCardPadding),
							Width = 561,
							AccessibleName = StringTable.ake()
						};
						selection.two = new StyledComboBox
						{
							Location = new Point(16, 64),
							Width = 561,
							AccessibleName = StringTable.akF()
						};
						// Display names are the file names without extension. The names array
						// stays parallel to array, so each SelectedIndex maps back to a full path.
						string[] names = array.Select(new Func<string, string>(MainForm.ComparePanel.FileNameOf)).ToArray<string>();
						selection.one.Items.AddRange(names);
						selection.two.Items.AddRange(names);
						// The defaults choose two different entries. Example: with captures a and
						// b, the first box picks b and the second picks a, so first becomes b and
						// second a.
						selection.one.SelectedIndex = 1;
						selection.two.SelectedIndex = 0;
						selection.use = this.dialogHost.mainForm.CreateButton(StringTable.LoadText505(), 124);
						selection.use.Location = new Point(453, 106);
						pickerHandler.picker.Controls.AddRange(new Control[]
						{
							selection.one,
							selection.two,
							selection.use
						});
						selection.one.SelectedIndexChanged += selection.UpdateUseEnabled;
						selection.two.SelectedIndexChanged += selection.OnSelectionChanged;
						selection.use.Click += pickerHandler.ConfirmPicker;
						pickerHandler.picker.AcceptButton = selection.use;
						bool cancelled = pickerHandler.picker.ShowDialog(this.dialogHost.dialog) != DialogResult.OK;
						if (!cancelled)
						{
							// Both captures are loaded only after OK. Setting choice to 1 makes
							// the graph show the second one, and redraw refreshes the view.
							FrameCapture firstCapture = this.archive.Load(array[selection.one.SelectedIndex]);
							FrameCapture secondCapture = this.archive.Load(array[selection.two.SelectedIndex]);
							this.first = firstCapture;
							this.second = secondCapture;
							this.choice.SelectedIndex = 1;
							this.status.Text = StringTable.akf();
							this.redraw();
						}
					}
					finally
					{
						// The picker form is disposed even when loading a capture throws.
						IDisposable disposable = pickerHandler.picker;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
			}

			private static string FileNameOf(string path)
			{
				return Path.GetFileNameWithoutExtension(path);
			}
		}
	}
}
