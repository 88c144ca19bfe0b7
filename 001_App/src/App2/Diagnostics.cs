/*
 * Evaluates tweaks and prepares their changes. TweakScanner turns each SettingDefinition into a
 * TweakState: available tweaks go through the caller's getter and checker delegates, and some
 * unavailable ones get an explanation from WMI, power-plan, timer or GpuEntry probes. EvaluateAll
 * gathers these rows into an ApplyReport with cancellation, progress and timing, and CollectIssues
 * checks a tweak list for duplicates and missing metadata. TweakApplier.ApplyTweak reads a tweak's
 * current value and picks a destination from values saved in the RecordJournal. When a change is
 * needed and nothing blocks it, it returns a TweakOutcome carrying an OptimizationRecord; a null
 * Record means nothing will be changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using App;
using App.Text;
using RustCompanion;
using TweakGuard;

namespace App2
{
    /// <summary>
    /// Result of one EvaluateAll pass; the counters recount Results by Status string on every read,
    /// so they stay correct if Results is edited afterwards.
    /// </summary>
    sealed class ApplyReport
    {
        public readonly List<TweakState> Results = new List<TweakState>();
        public bool Cancelled;
        /// <summary>
        /// Wall-clock time of the whole pass, including cancelled passes, measured by the Stopwatch
        /// in EvaluateAll.
        /// </summary>
        public long ElapsedMilliseconds;

        /// <summary>
        /// Counts rows whose Status is StringTable.GetCachedString32(), the status EvaluateTweak
        /// sets when the checker returns true.
        /// </summary>
        public int Applied { get { return Results.Count(r => r.Status == StringTable.GetCachedString32()); } }
        public int NotApplied { get { return Results.Count(r => r.Status == StringTable.StatusNotApplied() || r.Status == StringTable.StatusPending()); } }
        public int Unavailable { get { return Results.Count(r => r.Status == StringTable.StatusUnavailable() || r.Status == StringTable.StatusRestricted()); } }
        /// <summary>
        /// Counts rows whose Status is GetCachedString855(), which both catch blocks in
        /// EvaluateTweak assign.
        /// </summary>
        public int Errors { get { return Results.Count(r => r.Status == StringTable.GetCachedString855()); } }
    }

    static class TweakScanner
    {
        /// <summary>
        /// Builds one TweakState. Unavailable tweaks return early, after optional diagnostics.
        /// Available tweaks read the current value through getter and are classed as unavailable,
        /// applied or not applied; an exception there yields the error status and UnknownValue.
        /// </summary>
        public static TweakState EvaluateTweak(SettingDefinition tweak, Func<SettingDefinition, string> getter, Func<SettingDefinition, bool> checker)
        {
            var result = new TweakState { Tweak = tweak };
            if (!tweak.Available)
            {
                result.Status = StringTable.StatusUnavailable();
                result.CurrentValue = StringTable.NotAvailableValue();
                // The diagnostic probes run only when a getter is passed. Each id test is a
                // separate if, and a probe may upgrade Status to LoadText582 together with an
                // explanatory Blocked text.
                if (getter != null)
                {
                    try
                    {
                        // For these two ids, every package row from the WMI query is listed. The
                        // tweak is blocked with the full name list when no row's LoadText404
                        // property contains the id's package fragment.
                        if (tweak.Id == StringTable.LoadText381() || tweak.Id == StringTable.LoadText380())
                        {
                            using (var app = new ManagementObjectSearcher(StringTable.LoadText403()))
                            using (var packages = app.Get())
                            {
                                var names = new List<string>();
                                var gameBarInUse = tweak.Id == StringTable.LoadText381() ? StringTable.GameBarPackageFragment() : StringTable.GameDvrPackageFragment();
                                var gameBarInstalled = false;
                                foreach (ManagementObject package in packages)
                                {
                                    using (package)
                                    {
                                        names.Add(Convert.ToString(package[StringTable.LoadText410()]));
                                        if (Convert.ToString(package[StringTable.LoadText404()]).IndexOf(gameBarInUse, StringComparison.OrdinalIgnoreCase) >= 0)
                                            gameBarInstalled = true;
                                    }
                                }
                                // Listing every package name found lets the message show what is
                                // installed when the expected one is missing.
                                if (!gameBarInstalled)
                                    result.Blocked = StringTable.MissingPackagesPrefix()
                                        + (tweak.Id == StringTable.LoadText381() ? StringTable.GetCachedString225() : StringTable.GetCachedString226())
                                        + StringTable.MissingPackagesInfix() + string.Join(StringTable.GetCachedString295(), names) + StringTable.LoadText569();
                            }
                        }
                        // The Blocked reason depends only on whether the StringTable.SteamQuery()
                        // WMI query returns any rows.
                        if (tweak.Id == StringTable.SteamTweakId() || tweak.Id == StringTable.SteamLaunchTweakId())
                        {
                            using (var query = new ManagementObjectSearcher(StringTable.SteamQuery()))
                            using (var found = query.Get())
                                result.Blocked = found.Count == 0 ? StringTable.SteamIdleReason() : StringTable.SteamActiveReason();
                        }
                        if (tweak.Id == StringTable.GetCachedString364())
                        {
                            if (ModuleControl.Supported)
                            {
                                result.Status = StringTable.LoadText582();
                                result.Blocked = StringTable.ModuleSupportedReason();
                            }
                            else
                                result.Blocked = StringTable.ModuleUnsupportedReason();
                        }
                        // If the HighPerformance plan has no friendly name, it is treated as
                        // missing; otherwise the active plan's name, or its GUID text when it has
                        // none, becomes CurrentValue.
                        if (tweak.Id == StringTable.LoadText375())
                        {
                            if (PowerPlanNative.GetPlanFriendlyName(PowerPlanNative.HighPerformance) == null)
                                result.Blocked = StringTable.HighPerformanceMissing();
                            else
                            {
                                var active = PowerPlanNative.GetActivePlanGuid();
                                result.CurrentValue = PowerPlanNative.GetPlanFriendlyName(active) ?? active.ToString();
                                result.Status = StringTable.LoadText582();
                                result.Blocked = StringTable.ActivePlanPrefix() + result.CurrentValue + StringTable.ActivePlanSuffix();
                            }
                        }
                        // A minimum timer period of 0 is taken as "not available"; any other value
                        // is shown with the LoadText661 suffix.
                        if (tweak.Id == StringTable.LoadText376())
                        {
                            var period = TimerResolution.GetMinimumPeriod();
                            if (period == 0u)
                                result.Blocked = StringTable.TimerUnavailable();
                            else
                            {
                                result.Status = StringTable.LoadText582();
                                result.CurrentValue = period + StringTable.LoadText661();
                                result.Blocked = StringTable.TimerPrefix() + result.CurrentValue + StringTable.TimerSuffix();
                            }
                        }
                        if (tweak.Id == StringTable.LoadText377())
                        {
                            var plan = new GpuEntry();
                            plan.Scan();
                            // Only the first options group, the power checks, is searched.
                            var pluggedIn = plan.Options[0].FirstOrDefault(PluggedInSupported);
                            if (pluggedIn != null)
                            {
                                result.Status = StringTable.LoadText582();
                                result.CurrentValue = pluggedIn.State;
                                result.Blocked = StringTable.PowerOptionPrefix() + pluggedIn.State + StringTable.PowerOptionSuffix();
                            }
                            else
                                result.Blocked = StringTable.PowerOptionMissing();
                        }
                    }
                    catch (Exception ex)
                    {
                        // GetBaseException unwraps nested exceptions so that the innermost message
                        // is shown, both as Error and as the Blocked reason.
                        result.Error = ex.GetBaseException().Message;
                        result.Blocked = result.Error;
                        result.Status = StringTable.GetCachedString855();
                    }
                }
                return result;
            }

            try
            {
                // The Blocked reason from TweakService takes part in the status: a
                // NotAvailableValue reading or any non-null reason gives StatusUnavailable before
                // checker is consulted.
                result.CurrentValue = getter(tweak);
                result.Blocked = TweakService.GetStatusReason(tweak);
                // The checker is called only when the value is readable and there is no blocking
                // reason, because the conditional short-circuits.
                result.Status = result.CurrentValue == StringTable.NotAvailableValue() || result.Blocked != null ? StringTable.StatusUnavailable() : checker(tweak) ? StringTable.GetCachedString32() : StringTable.StatusNotApplied();
            }
            catch (Exception ex)
            {
                result.Status = StringTable.GetCachedString855();
                result.Error = ex.Message;
                result.CurrentValue = StringTable.UnknownValue();
            }
            return result;
        }

        /// <summary>
        /// Evaluates tweaks in order and reports progress after each one. The enumerable is copied
        /// to a list first so that its count is known for percentages.
        /// </summary>
        public static ApplyReport EvaluateAll(IEnumerable<SettingDefinition> tweaks, Func<bool> cancelled, Action<int, TweakState> progress, Func<SettingDefinition, string> getter, Func<SettingDefinition, bool> checker, Func<SettingDefinition, bool> snapshot = null)
        {
            var result = new ApplyReport();
            var stopwatch = Stopwatch.StartNew();
            var list = tweaks.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                // Cancellation is checked before each tweak. Rows already added stay in the report
                // and Cancelled is set.
                if (cancelled != null && cancelled())
                {
                    result.Cancelled = true;
                    break;
                }
                var tweak = list[i];
                var row = EvaluateTweak(tweak, getter, checker);
                // The snapshot delegate is asked only for available tweaks; other rows keep the
                // default HasSnapshot.
                if (snapshot != null && tweak.Available) row.HasSnapshot = snapshot(tweak);
                result.Results.Add(row);
                // Integer percentage of tweaks done: with 3 tweaks, the calls report 33, 66 and
                // 100.
                if (progress != null) progress((i + 1) * 100 / Math.Max(1, list.Count), row);
            }
            stopwatch.Stop();
            result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Returns one message per problem found; an empty list means no issues. A tweak can add
        /// several messages.
        /// </summary>
        public static List<string> CollectIssues(IEnumerable<SettingDefinition> tweaks)
        {
            var problems = new List<string>();
            var list = tweaks.ToList();
            // Ids are compared case-insensitively, so "a" and "A" are reported as one duplicate
            // group.
            foreach (var group in list.GroupBy(TargetIdentity, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
                problems.Add(StringTable.DuplicateIdPrefix() + group.Key);
            // Only available registry tweaks, those with no ConfigKey that are not power settings,
            // are compared by their RegistryIdentity target.
            foreach (var group in list.Where(t => t.Available && t.ConfigKey == null && !t.PowerSetting).GroupBy(RegistryIdentity, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
                problems.Add(StringTable.DuplicateTargetPrefix() + group.Key);
            foreach (var tweak in list)
            {
                if (string.IsNullOrWhiteSpace(tweak.Id) || string.IsNullOrWhiteSpace(tweak.Name) || string.IsNullOrWhiteSpace(tweak.Category))
                    problems.Add(StringTable.IncompleteMetadataPrefix() + (tweak.Id ?? StringTable.MissingIdText()));
                // A registry tweak needs both a non-blank RegistryPath and a non-null ValueName;
                // an empty ValueName is accepted.
                if (tweak.Available && !tweak.PowerSetting && string.IsNullOrEmpty(tweak.ConfigKey) && (string.IsNullOrWhiteSpace(tweak.RegistryPath) || tweak.ValueName == null))
                    problems.Add(StringTable.MissingRegistryTargetPrefix() + tweak.Id);
                if (tweak.Available && tweak.EnabledValue == null)
                    problems.Add(StringTable.MissingEnabledValuePrefix() + tweak.Id);
                // Risk must equal exactly one of three StringTable values; null or any other text
                // is reported.
                if (tweak.Risk != StringTable.LoadText576() && tweak.Risk != StringTable.LoadText577() && tweak.Risk != StringTable.LoadText578())
                    problems.Add(StringTable.InvalidRiskPrefix() + tweak.Id);
            }
            return problems;
        }

        private static bool PluggedInSupported(OptimizationEntry option) { return string.Equals(option.Name, StringTable.LoadText382(), StringComparison.OrdinalIgnoreCase) && MainForm.CanChangeEntry(option); }
        private static string TargetIdentity(SettingDefinition tweak) { return tweak.Id; }
        /// <summary>
        /// Prefixes machine or user scope so that the same path and value name in different hives
        /// do not count as duplicates.
        /// </summary>
        private static string RegistryIdentity(SettingDefinition tweak) { return (tweak.RequiresAdmin ? StringTable.MachineScopeText() : StringTable.UserScopeText()) + StringTable.LoadText690() + tweak.RegistryPath + StringTable.LoadText690() + tweak.ValueName; }
    }

    /// <summary>
    /// Plan for one tweak built by TweakApplier; Record is non-null only when a change is ready to
    /// be applied.
    /// </summary>
    sealed class TweakOutcome
    {
        public SettingDefinition Tweak;
        public OptimizationRecord Record;
        public TweakAction Action;
        public string Actual;
        public string Destination;
        public string Reason;
        public string Scope;
        public string Observed;
        public bool Applied;

        /// <summary>
        /// With no Record, the plan is "nothing to do" and shows LoadText557, the same text
        /// ApplyTweak uses as the initial Actual.
        /// </summary>
        public string ActionName
        {
            get
            {
                if (Record == null) return StringTable.LoadText557();
                return Action == TweakAction.Restore ? StringTable.LoadText396() : Action == TweakAction.Disable ? StringTable.DisableActionText() : StringTable.LoadText394();
            }
        }

        /// <summary>
        /// Two layouts: without a record it shows the name, current value, action and Reason; with
        /// a record, the destination plus admin and restart flags.
        /// </summary>
        public override string ToString()
        {
            return Tweak.Name + StringTable.PairSeparator() + Actual + (Record == null
                ? StringTable.PairSeparator() + ActionName + StringTable.GetCachedString146() + Reason
                : StringTable.GetCachedString31() + Destination + StringTable.PairSeparator() + ActionName + (Tweak.RequiresAdmin ? StringTable.AdminRequiredText() : StringTable.GetCachedString38()) + (Tweak.RequiresWindowsRestart ? StringTable.RestartRequiredText() : StringTable.GetCachedString38()));
        }
    }

    static class TweakApplier
    {
        /// <summary>
        /// Entry point for planning a change. Exceptions are caught and their message becomes
        /// Reason, so callers get an outcome with a null Record instead of an exception.
        /// </summary>
        internal static TweakOutcome ApplyTweak(SettingDefinition tweak, RecordJournal store, TweakAction? action)
        {
            var result = new TweakOutcome { Tweak = tweak, Actual = StringTable.LoadText557() };
            try
            {
                if (!tweak.Available) { result.Reason = tweak.UnavailableReason; return result; }
                // Tweaks with a ConfigKey and power settings take the string-based path; all
                // others are treated as registry values.
                return tweak.ConfigKey != null || tweak.PowerSetting ? PreparePower(result, store, action) : PrepareRegistry(result, store, action);
            }
            catch (Exception ex) { result.Reason = ex.Message; return result; }
        }

        /// <summary>
        /// Reads the live registry value, picks a destination RegistryState and, when a change is
        /// allowed, fills in Record with before and after descriptions.
        /// </summary>
        private static TweakOutcome PrepareRegistry(TweakOutcome result, RecordJournal store, TweakAction? action)
        {
            var tweak = result.Tweak;
            var current = GpuEntry.ParseState(TweakService.ReadRegistryString(tweak));
            result.Observed = GpuEntry.Describe(current);
            result.Actual = Text(current.AsText());
            var enabled = new RegistryState(tweak.EnabledValue, tweak.Kind);
            // Applied reflects only whether the current value matches EnabledValue, whatever
            // action is later chosen.
            result.Applied = TweakService.MatchesEnabledValue(tweak, current);
            var restore = TweakService.ResolveRegistryValue(tweak, store);
            var safety = TweakService.GetDisabledRegistryValue(tweak);
            // Without an explicit action, Restore is chosen only when a saved value exists and
            // differs from the current value.
            result.Action = ResolveAction(action, restore != null && !current.SameAs(restore));
            // Restore targets the saved value, Disable targets EnabledValue, and any other action
            // targets the value from GetDisabledRegistryValue.
            var destination = result.Action == TweakAction.Restore ? restore : result.Action == TweakAction.Disable ? enabled : safety;
            if (destination == null) { result.Reason = result.Action == TweakAction.Restore ? StringTable.NoRestoreValue() : StringTable.NoTargetValue(); return result; }
            result.Destination = Text(destination.AsText());
            // Stops with LoadText714 when the value is already at the destination, so no record is
            // created for a no-op.
            if (current.SameAs(destination)) { result.Reason = StringTable.LoadText714(); return result; }
            if (result.Action == TweakAction.Restore)
            {
                // The assignment inside the condition stores the block reason; a non-null reason
                // ends planning without a record.
                if ((result.Reason = TweakService.GetBlockReason(tweak)) != null) return result;
            }
            // Non-restore actions are checked for a status reason first, then for a conflict with
            // the current value.
            if (result.Action != TweakAction.Restore) { result.Reason = TweakService.GetStatusReason(tweak) ?? TweakService.GetConflictReason(tweak, current); if (result.Reason != null) return result; }
            result.Scope = result.Action == TweakAction.Restore ? StringTable.GetCachedString1081() : result.Action == TweakAction.Disable ? StringTable.OptimizationScope() : StringTable.SafetyScope();
            result.Record = new OptimizationRecord { Kind = StringTable.RegistryRecordKind(), Target = tweak.Id, Name = tweak.Name, Scope = result.Scope, Before = GpuEntry.Describe(current), After = GpuEntry.Describe(destination) };
            return result;
        }

        /// <summary>
        /// String version of PrepareRegistry. The captured record's Before is the current value and
        /// its After is the target. The record object itself is edited and returned as Record.
        /// </summary>
        private static TweakOutcome PreparePower(TweakOutcome result, RecordJournal store, TweakAction? action)
        {
            var tweak = result.Tweak;
            var record = tweak.PowerSetting ? PowerSettings.CaptureRecord(tweak) : TweakCatalog.CreateCurrentRecord(tweak);
            result.Scope = record.Scope;
            result.Observed = record.Before;
            result.Actual = record.Before;
            // Applied is true when the current value already equals the captured target.
            result.Applied = record.Before == record.After;
            var restore = tweak.PowerSetting ? RuntimeRestore(store, record) : GuardedRestore(store, record);
            // DisabledValue is used only if it is a string; otherwise disabled is null, which ends
            // planning for that action below.
            var disabled = tweak.PowerSetting ? PowerSettings.ReadNonTargetValue(tweak.Id) : tweak.DisabledValue as string;
            result.Action = ResolveAction(action, restore != null && restore != result.Actual);
            var destination = result.Action == TweakAction.Restore ? restore : result.Action == TweakAction.Disable ? record.After : disabled;
            if (destination == null) { result.Reason = result.Action == TweakAction.Restore ? StringTable.NoPowerRestoreValue() : StringTable.NoPowerTargetValue(); return result; }
            result.Destination = Text(destination);
            if (result.Actual == destination) { result.Reason = StringTable.LoadText714(); return result; }
            if (result.Action == TweakAction.Restore)
            {
                // Restoring a power setting is refused when its current value is neither the
                // target nor the disabled value, meaning it has changed since it was captured.
                if (tweak.PowerSetting && result.Actual != record.After && result.Actual != disabled)
                {
                    result.Reason = StringTable.PowerChangedReason();
                    return result;
                }
                // For a restore, the record is flipped. After gets the value being replaced and
                // Before gets the restore value; for power settings the check above has already
                // limited the current value to disabled or record.After.
                record.After = tweak.PowerSetting ? result.Actual == disabled ? disabled : record.After : result.Actual;
                record.Before = destination;
            }
            else record.After = destination;
            result.Record = record;
            return result;
        }

        /// <summary>
        /// An explicit action always wins; otherwise the choice is Restore or Disable.
        /// </summary>
        internal static TweakAction ResolveAction(TweakAction? action, bool restoreAvailable) { return action ?? (restoreAvailable ? TweakAction.Restore : TweakAction.Disable); }
        /// <summary>
        /// Reports whether a saved value exists to restore, checking ConfigKey first, then
        /// PowerSetting, then the registry. Any SystemException counts as false.
        /// </summary>
        internal static bool HasCurrentState(SettingDefinition tweak, RecordJournal store)
        {
            try
            {
                if (tweak.ConfigKey != null) return GuardedRestore(store, TweakCatalog.CreateCurrentRecord(tweak)) != null;
                if (tweak.PowerSetting) return RuntimeRestore(store, PowerSettings.CaptureRecord(tweak)) != null;
                return TweakService.ResolveRegistryValue(tweak, store) != null;
            }
            catch (SystemException) { return false; }
        }

        /// <summary>
        /// Returns the first non-null value, for example {null, "x", "y"} gives "x"; with none, it
        /// returns fallback.
        /// </summary>
        internal static string FirstOrFallback(IEnumerable<string> values, string fallback) { return values.FirstOrDefault(value => value != null) ?? fallback; }
        private static string RuntimeRestore(RecordJournal store, OptimizationRecord record)
        {
            var stored = store.FindByIdAndScheme(record.Target, record.Scope);
            return stored == null ? null : stored.Before;
        }
        /// <summary>
        /// Looks for a saved config value, first in the journal and then in a guard record that
        /// points to a settings file. It returns null when none is found, or the UnavailableValue
        /// marker when a source exists but lacks the key.
        /// </summary>
        private static string GuardedRestore(RecordJournal store, OptimizationRecord current)
        {
            // Matches applied records with the same target and scope, or backup records whose
            // Target is this scope and whose pipe-separated Identity list contains this target.
            // The first non-null extracted value wins.
            var stored = FirstOrFallback(store.Entries
                .Where(entry => (entry.Kind == StringTable.AppliedRecordKind() && entry.Target == current.Target && string.Equals(entry.Scope, current.Scope, StringComparison.OrdinalIgnoreCase))
                    || (entry.Kind == StringTable.BackupRecordKind() && string.Equals(entry.Target, current.Scope, StringComparison.OrdinalIgnoreCase) && (entry.Identity ?? StringTable.GetCachedString38()).Split('|').Contains(current.Target, StringComparer.OrdinalIgnoreCase)))
                .Select(entry => StoredValue(entry, current)), null);
            if (stored != null) return stored;
            var guarded = TweakStore.Load().Entries.FirstOrDefault(entry => entry.Record.Kind == StringTable.GuardRecordKind() && entry.Record.Target == current.Target && string.Equals(entry.Record.Scope, current.Scope, StringComparison.OrdinalIgnoreCase));
            if (guarded == null) return null;
            // The guard record supplies no value itself; the value is read again from the settings
            // file resolved from the scope, if that file exists.
            var path = CrosshairUtilities.ResolveImagePath(current.Scope);
            if (!File.Exists(path)) return null;
            string fallback;
            return !ProfileManager.ReadSettingsFile(path).TryGetValue(current.Target, out fallback) ? StringTable.UnavailableValue() : fallback;
        }
        /// <summary>
        /// Applied records store the value directly in Before; backup records store multi-line
        /// settings text, which is parsed so that this target's key can be looked up.
        /// </summary>
        private static string StoredValue(OptimizationRecord entry, OptimizationRecord current)
        {
            if (entry.Kind == StringTable.AppliedRecordKind()) return entry.Before;
            string value;
            return !ProfileManager.ParseSettings(GpuEntry.SplitLines(entry.Before)).TryGetValue(current.Target, out value) ? StringTable.UnavailableValue() : value;
        }
        /// <summary>
        /// Swaps the internal UnavailableValue marker for display text; any other value passes
        /// through unchanged.
        /// </summary>
        private static string Text(string value) { return value == StringTable.UnavailableValue() ? StringTable.SavedValueUnavailable() : value; }
    }
}
