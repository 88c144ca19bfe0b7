/*
 * Drives the application's startup and shutdown as a WinForms application context. An unlock form
 * is shown first; when it reports an authorized license, settings are loaded off the UI thread, a
 * tray context takes over and the form closes. A timer then checks the license locally and
 * revalidates it periodically, recording an exit reason once when it lapses. A named auto-reset
 * event lets a later launch ask this instance to exit, and SignalExistingInstance is that later
 * launch's side.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TweakGuard {
	internal sealed class LauncherContext : ApplicationContext {
		private const string ExitEvent = "Local\\WELLANO.Shutdown";

		public string LicenseExitReason { get; private set; }

		private readonly EventWaitHandle exitSignal;
		private readonly RegisteredWaitHandle exitWait;
		private readonly Control dispatcher;
		private readonly UnlockForm splash;
		private global::App.TrayApplicationContext companion;
		private bool handedOff;
		private bool checking;
		/// <summary>
		/// Milliseconds of licensePoll time before the next server validation: 20 s after a
		/// success, 5 s after a retryable failure.
		/// </summary>
		private int nextLicenseCheck = 20 * 1000;
		private LicenseClient license;
		private readonly System.Windows.Forms.Timer licenseTimer = new System.Windows.Forms.Timer { Interval = 500 };
		private readonly Stopwatch licensePoll = Stopwatch.StartNew();

		public LauncherContext(bool startInTray) : this(startInTray, Load) { }
		internal LauncherContext(bool startInTray, Func<global::App.AppSettings> loadSettings) {
			dispatcher = new Control();
			// Reading Handle creates the hidden control's window on this thread, so thread-pool
			// callbacks can marshal back here through BeginInvoke.
			_ = dispatcher.Handle;
			exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEvent);
			exitWait = ThreadPool.RegisterWaitForSingleObject(exitSignal, OnExitSignaled, null, Timeout.Infinite, false);

			splash = new UnlockForm();
			splash.FormClosed += OnSplashClosed;
			licenseTimer.Tick += OnLicenseTimerTick;
			splash.Unlocked += async delegate(LicenseClient authorized) {
				try {
					Task<global::App.AppSettings> loaded = Task.Run(loadSettings);
					// Loading runs in parallel with a 480 ms delay, so the unlock form stays up at
					// least that long; the continuation resumes on the UI thread.
					await Task.WhenAll(loaded, Task.Delay(480));
					if (splash.IsDisposed) return;
					if (!authorized.IsValid) {
						splash.ShowError(App.Text.StringTable.NotLicensedMessage());
						return;
					}

					license = authorized;
					companion = new global::App.TrayApplicationContext(startInTray, loaded.Result);
					companion.ThreadExit += delegate { ExitThread(); };
					companion.UpdatePanel();
					// handedOff must be true before Close, otherwise OnSplashClosed would end the
					// application thread.
					handedOff = true;
					splash.Close();
					companion.ActivatePanel();
					licensePoll.Restart();
					licenseTimer.Start();
				} catch (Exception ex) {
					if (!splash.IsDisposed) splash.ShowError(App.Text.StringTable.LaunchFailedMessage() + ex.Message);
				}
			};
			splash.Show();
		}

		private async void OnLicenseTimerTick(object sender, EventArgs e) {
			if (LicenseExitReason != null || companion == null) return;

			// Local validity is checked every tick; a deadline-based end picks the trial or
			// expired message, any other end the generic one.
			if (!license.IsValid) {
				ExitForLicense(license.LicenseEndsAtDeadline
					? license.Trial ? App.Text.StringTable.TrialEndedMessage() : App.Text.StringTable.LicenseExpiredMessage()
					: App.Text.StringTable.LicenseEndedMessage());
				return;
			}
			// The handler is async void and returns at its await while the timer keeps ticking, so
			// checking stops overlapping validations.
			if (checking || licensePoll.ElapsedMilliseconds < nextLicenseCheck) return;
			checking = true;
			try {
				await license.ValidateAsync();
				nextLicenseCheck = 20 * 1000;
			} catch (ProtocolException lex) {
				// Non-retryable failures end the session; retryable ones retry after 5 s, and the
				// finally restarts the poll so intervals count from completion.
				if (!lex.Retryable) ExitForLicense(lex.Message);
				else nextLicenseCheck = 5 * 1000;
			} finally {
				licensePoll.Restart();
				checking = false;
			}
		}

		private void ExitForLicense(string reason) {
			// Only the first reason is kept; the timer stops and the panel is redrawn, while the
			// tray context keeps running.
			if (LicenseExitReason != null) return;
			LicenseExitReason = reason;
			licenseTimer.Stop();
			companion.RedrawPanel();
		}

		private static global::App.AppSettings Load() {
			global::App2.GammaPresets.GetImported();
			global::App2.GammaPresetFile.MigrateFolder();
			global::App.AppSettings settings = global::App.AppSettings.Load();
			settings.GammaProfile = global::App2.GammaPresets.FindByName(settings.GammaProfile).Name;
			return settings;
		}

		/// <summary>
		/// Returns 0 when no instance mutex exists or the signaled instance releases it within 15
		/// s, and 2 when the exit event can't be opened or the wait times out; an abandoned mutex
		/// counts as released.
		/// </summary>
		public static int SignalExistingInstance() {
			Mutex mutex;
			if (!Mutex.TryOpenExisting(App.Text.StringTable.GetCachedString1085(), out mutex)) {
				return 0;
			}

			using (mutex) {
				EventWaitHandle exitSignal;
				if (!EventWaitHandle.TryOpenExisting(ExitEvent, out exitSignal)) {
					return 2;
				}

				using (exitSignal) {
					exitSignal.Set();
				}

				try {
					if (!mutex.WaitOne(15 * 1000)) {
						return 2;
					}
				} catch (AbandonedMutexException) {
				}

				mutex.ReleaseMutex();
				return 0;
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				licenseTimer.Dispose();
				exitWait.Unregister(null);
				exitSignal.Dispose();
				dispatcher.Dispose();
				if (companion != null) {
					companion.Dispose();
				}
				splash.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Runs on a thread pool thread; BeginInvoke marshals the exit to the UI thread, and the
		/// exception is swallowed once the dispatcher's handle is gone.
		/// </summary>
		private void OnExitSignaled(object sender, bool timedOut) {
			try {
				dispatcher.BeginInvoke((Action)delegate {
					if (companion != null) {
						companion.ExitIfPanelEnabled();
					} else {
						splash.Close();
					}
				});
			} catch (InvalidOperationException) {
			}
		}

		private void OnSplashClosed(object sender, FormClosedEventArgs e) {
			if (!handedOff) {
				ExitThread();
			}
		}
	}
}
