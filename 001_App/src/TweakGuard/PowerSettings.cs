/*
 * Reads and changes Windows power plans and single AC power setting values through powrprof.dll,
 * and runs deferred tweak work in the background. PowerStatePoller runs
 * TweakOperations.ApplyDeferredOnStartup on a worker thread, driven by a UI timer, and reports
 * text through Completed. PowerPlanNative finds the active plan, checks whether the
 * high-performance plan exists, and switches plans only when the live plan matches an expected
 * value. PowerSettings maps a fixed table of settings to App.SettingDefinition entries and
 * captures before/after values as records. It restores those values through ApplyWithVerify, which
 * re-reads after each write and rolls back on a mismatch. Plan GUIDs and values travel as
 * invariant strings so they compare exactly against stored records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;
using App.Text;

namespace TweakGuard
{
    /// <summary>
    /// Polls every 1800 ms. Each tick starts one background pass unless a pass is still running.
    /// The timer stops when a pass throws or its second result is false, and StartTimer can start
    /// it again unless StopTimer was called.
    /// </summary>
    internal sealed class PowerStatePoller : IDisposable
    {
        /// <summary>
        /// The Windows Forms timer raises Tick on the thread that owns the message loop, so the
        /// IsBusy check and RunWorkerAsync in Tick run on that one thread.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1800 };
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private bool disposed;

        /// <summary>
        /// Raised with LastResult after a pass that threw or returned non-null text. A pass that
        /// returns null text raises nothing.
        /// </summary>
        public event Action<string> Completed;
        public string LastResult { get; private set; }
        public bool Busy { get { return worker.IsBusy; } }

        public PowerStatePoller()
        {
            timer.Tick += Tick;
            worker.DoWork += Collect;
            worker.RunWorkerCompleted += Complete;
            // Starting here means a poller created while nothing is deferred stays idle until
            // StartTimer is called again.
            StartTimer();
        }

        public void StartTimer()
        {
            // stopping is never reset, so after StopTimer this method does nothing. disposed
            // prevents starting a disposed timer.
            if (!disposed && !stopping && TweakOperations.HasDeferred) timer.Start();
        }

        private bool stopping;

        public void StopTimer()
        {
            // Tick checks this flag, so a tick raised after this point starts no new pass.
            stopping = true;
            timer.Stop();
        }

        public void Dispose()
        {
            // Complete checks this flag, so a pass that finishes after disposal changes no state
            // and raises no event.
            disposed = true;
            timer.Dispose();
            worker.Dispose();
        }

        private void Tick(object sender, EventArgs e) { if (!stopping && !worker.IsBusy) worker.RunWorkerAsync(); }
        /// <summary>
        /// Runs on the worker thread. The tuple carries the text result and HasSucceededDeferred so
        /// that Complete can decide whether to keep polling.
        /// </summary>
        private static void Collect(object sender, DoWorkEventArgs e) { string result = TweakOperations.ApplyDeferredOnStartup(); e.Result = Tuple.Create(result, TweakOperations.HasSucceededDeferred()); }

        private void Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (disposed) return;
            // An exception thrown in Collect arrives here. Polling stops and the exception message
            // becomes the result.
            if (e.Error != null)
            {
                timer.Stop();
                LastResult = e.Error.Message;
            }
            else
            {
                Tuple<string, bool> outcome = (Tuple<string, bool>)e.Result;
                // Example: a pass returning ("done", false) stops the timer and still publishes
                // "done". A pass returning (null, true) keeps polling and publishes nothing.
                if (!outcome.Item2) timer.Stop();
                if (outcome.Item1 == null) return;
                LastResult = outcome.Item1;
            }
            if (Completed != null) Completed(LastResult);
        }
    }

    /// <summary>
    /// Wraps the powrprof power-scheme calls and builds the plan-related checks. Calls pass
    /// IntPtr.Zero as the root key, and the get and set calls turn a non-zero return code into
    /// Win32Exception.
    /// </summary>
    internal static class PowerPlanNative
    {
        internal static readonly Guid Balanced = new Guid(StringTable.agf()), HighPerformance = new Guid(StringTable.agG());

        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
        private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicy);
        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerSetActiveScheme")]
        private static extern uint PowerSetActiveScheme(IntPtr rootPowerKey, ref Guid schemeGuid);
        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerReadFriendlyName")]
        private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subgroupGuid, IntPtr settingGuid, byte[] buffer, ref uint bufferSize);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr memory);

        public static int WindowsBuild
        {
            get
            {
                int build;
                // Returns 0 when the key is missing or the value does not parse as an integer, so
                // 0 means unknown.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringTable.aGU())) return key != null && int.TryParse(Convert.ToString(key.GetValue(StringTable.so())), out build) ? build : 0;
            }
        }

        public static string GetPowerSourceStatus()
        {
            try
            {
                // Only the first returned object is used, because the return inside the loop ends
                // the query. An empty result set, or any of the three caught exceptions, falls
                // through to the fallback text.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.aGu(), StringTable.aGV()))
                using (ManagementObjectCollection results = searcher.Get())
                    foreach (ManagementObject item in results)
                        using (item) return StringTable.aGv() + (Convert.ToBoolean(item[StringTable.aGW()]) ? StringTable.abc() : StringTable.abD()) +
                            StringTable.aGw() + (Convert.ToBoolean(item[StringTable.aGX()]) ? StringTable.aGY() : StringTable.aGx());
            }
            catch (ManagementException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Runtime.InteropServices.COMException) { }
            return StringTable.aGy();
        }

        public static void AddPowerChecks(List<OptimizationEntry> entries)
        {
            App2.RegistryState state = App2.RegistryState.Read(Microsoft.Win32.Registry.LocalMachine, StringTable.pZ(), StringTable.pz());
            entries.Add(new OptimizationEntry { Name = StringTable.aGZ(), State = StringTable.aGz(), Source = StringTable.no(), Detail = StringTable.agA() + (state.Exists ? state.AsText() : StringTable.ads()) + StringTable.aga() });
            entries.Add(new OptimizationEntry { Name = StringTable.agB(), State = StringTable.aGz(), Source = StringTable.OX(), Detail = StringTable.agb() });
            try
            {
                // changed is true when the high-performance plan has a readable friendly name,
                // which serves as the test that the plan exists on this machine.
                Guid active = GetActivePlanGuid(); bool changed = GetPlanFriendlyName(HighPerformance) != null;
                // State has three outcomes: plan absent, plan active, or plan present but
                // inactive. A record that switches from the active GUID to HighPerformance is
                // attached only in the last case. Example: if Balanced is active and the
                // high-performance plan exists, Before is the Balanced GUID string and After is
                // the HighPerformance one. Detail falls back to the GUID text when the plan name
                // is unreadable.
                entries.Add(new OptimizationEntry
                {
                    Name = StringTable.agC(),
                    Source = StringTable.LoadText402(),
                    State = !changed ? StringTable.LoadText557() : active == HighPerformance ? StringTable.aEB() : StringTable.LoadText577(),
                    Detail = StringTable.aEb() + (GetPlanFriendlyName(active) ?? active.ToString()) + StringTable.GetCachedString287() +
                        (changed ? StringTable.agD() : StringTable.agc()),
                    Record = changed && active != HighPerformance ? new RustCompanion.OptimizationRecord
                    {
                        Kind = StringTable.GetCachedString12(),
                        Target = StringTable.LoadText375(),
                        Name = StringTable.aGm(),
                        Before = active.ToString(),
                        After = HighPerformance.ToString()
                    } : null
                });
            }
            catch (Exception ex) { entries.Add(new OptimizationEntry { Name = StringTable.aGm(), State = StringTable.LoadText557(), Detail = ex.Message }); }
        }

        internal static Guid GetActivePlanGuid()
        {
            // The API allocates the returned GUID, and the finally block frees it with LocalFree
            // even if marshalling throws.
            IntPtr pointer; uint error = PowerGetActiveScheme(IntPtr.Zero, out pointer);
            if (error != 0) throw new System.ComponentModel.Win32Exception((int)error);
            try { return (Guid)System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(Guid)); }
            finally { LocalFree(pointer); }
        }

        internal static void SetActivePlan(Guid scheme)
        {
            uint error = PowerSetActiveScheme(IntPtr.Zero, ref scheme);
            if (error != 0) throw new System.ComponentModel.Win32Exception((int)error);
        }

        internal static string GetPlanFriendlyName(Guid scheme)
        {
            // The first call passes a null buffer only to learn the size in bytes. Its return code
            // is ignored, and a size of 0 is treated as failure.
            uint size = 0; PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size);
            // Sizes over 8192 bytes are refused before any buffer is allocated.
            if (size == 0 || size > 8192) return null;
            byte[] buffer = new byte[(int)size]; if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != 0) return null;
            // The name is UTF-16, and trailing NULs from the terminator are trimmed.
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>
        /// Switches between the two plan GUIDs in a record, in either direction, and returns the
        /// active GUID string read back afterwards. When desired is null it only reports the
        /// current plan.
        /// </summary>
        public static string ApplyOrRevertPlan(RustCompanion.OptimizationRecord record, string expected, string desired)
        {
            Guid before, after;
            // The record must name the plan target, hold two parseable GUIDs, and have After set
            // to HighPerformance or Balanced. Otherwise it is refused before any system call.
            if (record.Target != StringTable.LoadText375() || !Guid.TryParse(record.Before, out before) || !Guid.TryParse(record.After, out after) || after != HighPerformance && after != Balanced)
                throw new InvalidDataException(StringTable.agd());
            Guid actual = GetActivePlanGuid(); string current = actual.ToString();
            if (desired == null) return current;
            // current comes from Guid.ToString (lowercase, with hyphens), so expected must be in
            // that same form. If another process changed the plan after expected was read, this
            // throws instead of overwriting the change.
            if (current != expected) throw new InvalidOperationException(StringTable.agE());
            // The (expected, desired) pair must equal (Before, After) to apply or (After, Before)
            // to revert. Example: with Before=A and After=B, expected=B and desired=A passes the
            // second test, while expected=A and desired=A fails both and throws.
            if (expected != record.Before || desired != record.After) if (expected != record.After || desired != record.Before) throw new InvalidDataException(StringTable.age());
            Guid target = new Guid(desired);
            // A plan without a readable friendly name is treated as absent, so no switch to it is
            // attempted.
            if (GetPlanFriendlyName(target) == null) throw new InvalidOperationException(StringTable.agF());
            uint unsafe_ = PowerSetActiveScheme(IntPtr.Zero, ref target);
            if (unsafe_ != 0) throw new System.ComponentModel.Win32Exception((int)unsafe_);
            // Reading the plan back, rather than returning desired, reports what the system
            // actually made active.
            return GetActivePlanGuid().ToString();
        }
    }

    /// <summary>
    /// Holds the fixed list of AC power settings this code manages, each with the value it applies
    /// and the largest value accepted from a record.
    /// </summary>
    internal static class PowerSettings
    {
        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerReadACValueIndex")]
        private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, out uint valueIndex);
        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerWriteACValueIndex")]
        private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, uint valueIndex);
        [System.Runtime.InteropServices.DllImport("powrprof.dll", EntryPoint = "PowerReadACDefaultIndex")]
        private static extern uint PowerReadACDefaultIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, out uint defaultIndex);

        /// <summary>
        /// Subgroup and Key are GUID strings parsed on each use. Target is the applied value, and
        /// Maximum bounds the values read from records or defaults.
        /// </summary>
        private sealed class SettingDefinition { public string Id, Label, Subgroup, Key, Detail; public uint Target, Maximum; }
        /// <summary>
        /// 4294967295 equals uint.MaxValue, so that entry accepts every recorded value.
        /// </summary>
        private static readonly SettingDefinition[] Settings = new SettingDefinition[] {
            new SettingDefinition { Id = StringTable.LoadText728(), Label = StringTable.agl(), Subgroup = StringTable.agM(), Key = StringTable.agm(),
                Target = 100, Maximum = 100, Detail = StringTable.agN() },
            new SettingDefinition { Id = StringTable.agn(), Label = StringTable.agO(), Subgroup = StringTable.agM(), Key = StringTable.ago(),
                Target = 100, Maximum = 100, Detail = StringTable.agP() },
            new SettingDefinition { Id = StringTable.agp(), Label = StringTable.agQ(), Subgroup = StringTable.agq(), Key = StringTable.agR(),
                Target = 0, Maximum = 2, Detail = StringTable.agr() },
            new SettingDefinition { Id = StringTable.agK(), Label = StringTable.agS(), Subgroup = StringTable.ags(), Key = StringTable.agT(),
                Target = 0, Maximum = 4294967295, Detail = StringTable.agt() },
            new SettingDefinition { Id = StringTable.agk(), Label = StringTable.agU(), Subgroup = StringTable.agu(), Key = StringTable.agV(),
                Target = 0, Maximum = 1, Detail = StringTable.agv() }
        };

        /// <summary>
        /// Each call projects the table into new App.SettingDefinition objects.
        /// </summary>
        public static IEnumerable<global::App.SettingDefinition> GetTweaks() { return Settings.Select(CreateDefinition); }

        internal static string DescribeCurrentValue(global::App.SettingDefinition tweak)
        {
            // Single throws when the id is not in the table, so only ids produced by GetTweaks are
            // valid here.
            SettingDefinition setting = Settings.Single(item => item.Id == tweak.Id);
            uint current;
            // An unreadable setting (codes 2 or 50 in TryReadValue) yields the fallback text.
            // Other API errors propagate.
            return TryReadValue(setting, PowerPlanNative.GetActivePlanGuid(), out current) ? FormatValue(current) : StringTable.TD();
        }

        internal static string GetRecordedBefore(global::App.SettingDefinition tweak)
        {
            // Records are looked up per active scheme, so after a plan switch an earlier record
            // may not be found, and the method returns null.
            RustCompanion.OptimizationRecord record = RecordJournal.OpenDefault().FindByIdAndScheme(tweak.Id, PowerPlanNative.GetActivePlanGuid().ToString());
            return record == null ? null : record.Before;
        }

        internal static RustCompanion.OptimizationRecord CaptureRecord(global::App.SettingDefinition definition)
        {
            SettingDefinition setting = Settings.Single(item => item.Id == definition.Id);
            Guid scheme = PowerPlanNative.GetActivePlanGuid();
            uint before;
            if (!TryReadValue(setting, scheme, out before)) throw new System.InvalidOperationException(StringTable.agg());
            // Scope stores the scheme GUID, so RestoreRecord later writes to the same plan even if
            // the active plan has changed since.
            return new RustCompanion.OptimizationRecord
            {
                Kind = StringTable.aEg(),
                Target = setting.Id,
                Name = setting.Label,
                Scope = scheme.ToString(),
                Before = FormatValue(before),
                After = FormatValue(setting.Target)
            };
        }

        internal static string ReadNonTargetValue(string id)
        {
            SettingDefinition setting = Settings.Single(item => item.Id == id);
            // Reads the default AC index from the scheme given by StringTable.agf(), which is the
            // same GUID as PowerPlanNative.Balanced, not from the active scheme.
            Guid scheme = new Guid(StringTable.agf()), subgroup = new Guid(setting.Subgroup), key = new Guid(setting.Key);
            uint value;
            // Returns null when the read fails, when the default exceeds Maximum, or when it
            // equals Target, so only a default that differs from Target counts as an alternative
            // After value. Example: with Target 0 and Maximum 2, a default of 1 gives "1" and a
            // default of 0 gives null.
            return PowerReadACDefaultIndex(System.IntPtr.Zero, ref scheme, ref subgroup, ref key, out value) != 0 || value > setting.Maximum || value == setting.Target ? null : FormatValue(value);
        }

        private static bool TryReadValue(SettingDefinition setting, Guid scheme, out uint value)
        {
            Guid subgroup = new Guid(setting.Subgroup), key = new Guid(setting.Key);
            uint error = PowerReadACValueIndex(System.IntPtr.Zero, ref scheme, ref subgroup, ref key, out value);
            // Codes 2 and 50 are the Win32 file-not-found and not-supported errors. They are
            // treated as a missing setting rather than a failure.
            if (error == 2 || error == 50) return false;
            if (error != 0) throw new System.ComponentModel.Win32Exception((int)error);
            return true;
        }

        internal static string RestoreRecord(RustCompanion.OptimizationRecord record, string expected, string desired)
        {
            SettingDefinition setting = Settings.FirstOrDefault(item => item.Id == record.Target);
            Guid scheme; uint before, current, requested;
            // A record is accepted only if its target is known, Scope parses as a GUID, After is
            // either Target or the non-target default, and Before is a plain decimal within
            // Maximum. NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5"
            // fails.
            if (setting == null || !Guid.TryParse(record.Scope, out scheme) || (record.After != FormatValue(setting.Target) && record.After != ReadNonTargetValue(setting.Id)) ||
                !uint.TryParse(record.Before, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out before) || before > setting.Maximum)
                throw new InvalidDataException(StringTable.agH());
            if (!TryReadValue(setting, scheme, out current)) throw new InvalidOperationException(StringTable.agh());
            // When desired is null the call only reports the current value in the recorded scheme.
            if (desired == null) return FormatValue(current);
            // expected is compared as an invariant decimal string, so the caller must pass the
            // value exactly as FormatValue renders it.
            if (FormatValue(current) != expected || (desired != record.Before && desired != record.After) ||
                !uint.TryParse(desired, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out requested))
                throw new InvalidOperationException(StringTable.agI());
            // The read delegate throws if the setting has become unreadable, so ApplyWithVerify
            // never compares against a value it could not read.
            ApplyWithVerify(current, requested, () => { uint actual; if (!TryReadValue(setting, scheme, out actual)) throw new InvalidOperationException(StringTable.aLJ()); return actual; }, target => WriteValue(setting, scheme, target));
            return FormatValue(requested);
        }

        /// <summary>
        /// Writes requested only if the live value still equals original, then reads it back to
        /// confirm. On any failure it restores original and rethrows, or throws its own exception
        /// if the restore cannot be confirmed.
        /// </summary>
        internal static void ApplyWithVerify(uint original, uint requested, Func<uint> read, Action<uint> write)
        {
            if (read() != original) throw new InvalidOperationException(StringTable.agi());
            // Equal values need no write at all.
            if (original == requested) return;
            // The catch also handles the read-back mismatch thrown here. Example: with original
            // 100, requested 0, and a read-back of 50, the mismatch throws; the catch reads 50,
            // writes 100, reads 100 and rethrows the mismatch. If that last read still gave 50,
            // the rollback-failure exception would replace it.
            try { write(requested); if (read() != requested) throw new InvalidOperationException(StringTable.agJ()); }
            catch { if (read() != original) write(original); if (read() != original) throw new InvalidOperationException(StringTable.agj()); throw; }
        }

        private static void WriteValue(SettingDefinition setting, Guid scheme, uint value)
        {
            Guid subgroup = new Guid(setting.Subgroup), key = new Guid(setting.Key);
            uint error = PowerWriteACValueIndex(System.IntPtr.Zero, ref scheme, ref subgroup, ref key, value);
            if (error != 0) throw new System.ComponentModel.Win32Exception((int)error);
            // Setting the written scheme active again, when it is the active one, makes the system
            // apply the new value. Inactive schemes only store it.
            if (PowerPlanNative.GetActivePlanGuid() == scheme) PowerPlanNative.SetActivePlan(scheme);
        }

        private static string FormatValue(uint value)
        {
            // Invariant culture keeps these strings comparable with the invariant uint.TryParse
            // calls and with the stored record values.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string DescribeAllSettings()
        {
            Guid scheme = PowerPlanNative.GetActivePlanGuid();
            // Each entry is the id, a separator, and the value, with fallback text for a setting
            // that cannot be read. Any other read error propagates and aborts the whole
            // description.
            return string.Join(StringTable.GetCachedString295(), Settings.Select(s => s.Id + StringTable.TM() + (TryReadValue(s, scheme, out uint value) ? FormatValue(value) : StringTable.LoadText437())));
        }

        private static global::App.SettingDefinition CreateDefinition(SettingDefinition setting)
        {
            return new global::App.SettingDefinition {
                // The category depends on whether the id matches the fourth or fifth table entry.
                // EnabledValue carries Target, so callers see the value the tweak applies.
                Id = setting.Id, Category = (setting.Id == StringTable.agK() || setting.Id == StringTable.agk()) ? StringTable.mM() : StringTable.GetCachedString852(),
                Name = setting.Label, Description = setting.Detail, Effect = StringTable.agL(), EnabledValue = setting.Target,
                Risk = StringTable.LoadText577(), PowerSetting = true, RequiresAdmin = true
            };
        }
    }
}
