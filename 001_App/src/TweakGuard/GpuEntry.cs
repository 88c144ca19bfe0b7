using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using App;
using App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    /// <summary>
    /// The tuning inventory of the five-step wizard (0 power, 1 scheduled tasks, 2 config keys,
    /// 3 GPU driver, 4 apply) and the static helpers every record goes through: the text form of
    /// registry states, the read/write dispatch by record kind and the config-file records.
    /// </summary>
    internal sealed class GpuEntry
    {
        public string Gpu;
        public readonly List<OptimizationEntry>[] Options = Enumerable.Range(0, 5).Select(i => new List<OptimizationEntry>()).ToArray();
        public string[] Notes = new string[5];
        /// <summary>The settings file of the chosen install and its content (base64) when inspected; null when absent.</summary>
        public string ConfigPath, ConfigBefore;

        /// <summary>Full inventory: power (0), scheduled tasks (1), then the install's config and GPU (2, 3).</summary>
        public static GpuEntry Load(string config, bool maximum)
        {
            var entry = new GpuEntry { Gpu = HardwareInfo.Load().Gpu };
            entry.Scan();
            try { entry.Merge(ScanSystem()); }
            catch (Exception ex) { entry.Notes[1] = ex.Message; }
            entry.Inspect(config);
            // The maximum wizard preselects every change it can make in the power and config steps.
            if (maximum)
                foreach (var option in entry.Options[0].Concat(entry.Options[2]).Where(x => x.Record != null || x.ConfigKey != null))
                    option.Recommended = true;
            return entry;
        }

        /// <summary>Step 0: the power checks and the power source.</summary>
        public void Scan()
        {
            Options[0].Clear();
            PowerPlanNative.AddPowerChecks(Options[0]);
            Notes[0] = PowerPlanNative.GetPowerSourceStatus();
        }

        /// <summary>Step 1 from a system scan: the changeable tasks; the scan's issues become the note.</summary>
        public void Merge(ScanReport report)
        {
            Options[1].Clear();
            Options[1].AddRange(report.Entries.Where(x => x.Optional != null).Select(x => x.Optional));
            Notes[1] = report.Issues.Count == 0 ? null : string.Join(StringTable.GetCachedString131(), report.Issues);
        }

        /// <summary>
        /// Steps 2 and 3 for the install at path: the settings whose value differs from the
        /// maximum profile, and the GPU driver profile of the game executable.
        /// </summary>
        public void Inspect(string path)
        {
            Options[2].Clear(); Options[3].Clear(); Notes[2] = Notes[3] = null;
            Install install = string.IsNullOrEmpty(path) ? null : Install.FindByPath(path);
            ConfigPath = install == null ? null : install.FindConfigFile(StringTable.LoadText511());
            ConfigBefore = ConfigPath == null ? null : Convert.ToBase64String(File.ReadAllBytes(ConfigPath));
            if (ConfigBefore != null)
            {
                var installed = ProfileManager.ParseSettings(SplitLines(ConfigBefore));
                var recommended = ProfileManager.CreateDefaultProfile().Values;
                bool verified = HoldsAllowedValues(ConfigBefore);
                foreach (var target in ProfileManager.BuildApplyChanges(MaximumProfile(), null, installed))
                {
                    string current;
                    if (installed.TryGetValue(target.Key, out current) && current == target.Value) continue;
                    Options[2].Add(new OptimizationEntry
                    {
                        Name = target.Key, ConfigKey = target.Key, Source = WizardForm.ClassifySource(target.Key),
                        State = current ?? StringTable.Rw(),
                        Detail = ProfileManager.FormatChanges(installed, new Dictionary<string, string> { { target.Key, target.Value } }),
                        Recommended = verified && recommended.ContainsKey(target.Key)
                    });
                }
            }
            if (install == null || install.Executable == null) return;
            try { NvApiSession.TuneGpu(this, install.Executable); }
            catch (Exception ex) { Notes[3] = ex.Message; }
        }

        static MetadataRecord MaximumProfile()
        {
            return ProfileManager.GetBuiltInProfiles().First(profile => profile.Id == StringTable.lW());
        }

        // ---- Scheduled tasks (step 1 and the optimizations dialog) ----

        const string TaskService = "Schedule.Service";

        static dynamic TaskRoot()
        {
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID(TaskService, true));
            service.Connect();
            return service.GetFolder(@"\");
        }

        /// <summary>Every scheduled task, hidden ones included; a folder or task that cannot be read becomes an issue.</summary>
        public static ScanReport ScanSystem()
        {
            var report = new ScanReport();
            Collect(TaskRoot(), report);
            return report;
        }

        static void Collect(dynamic folder, ScanReport report)
        {
            string folderPath = folder.Path;
            try
            {
                foreach (dynamic task in folder.GetTasks(1))
                {
                    try { report.Entries.Add(DescribeTask(task, folderPath)); }
                    catch (Exception ex) { report.Issues.Add(folderPath + StringTable.GetCachedString856() + ex.Message); }
                }
                foreach (dynamic child in folder.GetFolders(0)) Collect(child, report);
            }
            catch (Exception ex) { report.Issues.Add(folderPath + StringTable.GetCachedString856() + ex.Message); }
        }

        static ModuleInfo DescribeTask(dynamic task, string folderPath)
        {
            dynamic definition = task.Definition;
            var commands = new List<string>();
            foreach (dynamic action in definition.Actions)
                if ((int)action.Type == 0) commands.Add(((string)action.Path + " " + (string)action.Arguments).Trim());
            bool enabled = task.Enabled;
            var module = new ModuleInfo
            {
                Name = task.Name, Folder = folderPath, Path = task.Path,
                Author = definition.RegistrationInfo.Author, Description = definition.RegistrationInfo.Description,
                Actions = string.Join(StringTable.GetCachedString131(), commands),
                State = enabled ? StringTable.GetCachedString336() : StringTable.GetCachedString337(),
                Hidden = definition.Settings.Hidden
            };
            module.Optional = new OptimizationEntry
            {
                Name = module.Name, Source = folderPath, Category = module.Author, State = module.State, Detail = module.Description,
                ActualEnabled = enabled,
                Record = new OptimizationRecord { Kind = StringTable.na(), Target = module.Path, Identity = module.Actions, Name = module.Name, Before = TaskState(enabled), After = TaskState(!enabled) }
            };
            return module;
        }

        static string TaskState(bool enabled) { return enabled ? StringTable.GetCachedString60() : StringTable.GetCachedString23(); }

        static string ApplyTask(OptimizationRecord record, string desired)
        {
            dynamic task = TaskRoot().GetTask(record.Target);
            if (desired != null) task.Enabled = desired == StringTable.GetCachedString60();
            return TaskState(task.Enabled);
        }

        // ---- Text form of registry states ----

        /// <summary>
        /// "Kind:value" with the value in invariant text; binary as base64, a multi-string as
        /// base64 items each ended by a comma. An absent value is the empty marker.
        /// </summary>
        public static string Describe(RegistryState state)
        {
            if (!state.Exists) return StringTable.GetCachedString38();
            string text;
            switch (state.Kind)
            {
                case RegistryValueKind.DWord: text = unchecked((int)Convert.ToInt64(state.Value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture); break;
                case RegistryValueKind.QWord: text = Convert.ToInt64(state.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString: text = Convert.ToString(state.Value, CultureInfo.InvariantCulture); break;
                case RegistryValueKind.MultiString: text = string.Concat(((string[])state.Value).Select(item => Convert.ToBase64String(Encoding.UTF8.GetBytes(item)) + ",")); break;
                default: text = Convert.ToBase64String((byte[])state.Value); break;
            }
            return state.Kind + ":" + text;
        }

        /// <summary>The inverse of Describe.</summary>
        public static RegistryState ParseState(string text)
        {
            if (string.IsNullOrEmpty(text) || text == StringTable.GetCachedString38()) return new RegistryState(null, RegistryValueKind.None);
            int split = text.IndexOf(':');
            if (split < 0) throw new InvalidDataException(StringTable.aHF());
            var kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), text.Substring(0, split));
            string value = text.Substring(split + 1);
            switch (kind)
            {
                case RegistryValueKind.DWord: return new RegistryState(int.Parse(value, CultureInfo.InvariantCulture), kind);
                case RegistryValueKind.QWord: return new RegistryState(long.Parse(value, CultureInfo.InvariantCulture), kind);
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString: return new RegistryState(value, kind);
                case RegistryValueKind.MultiString:
                    var items = value.Split(',');
                    return new RegistryState(items.Take(items.Length - 1).Select(item => Encoding.UTF8.GetString(Convert.FromBase64String(item))).ToArray(), kind);
                default: return new RegistryState(Convert.FromBase64String(value), kind);
            }
        }

        /// <summary>
        /// A startup entry's approval toggled: value is the entry itself, approved its 12-byte
        /// approval value (bit 0 of byte 0 set = disabled, bytes 4-11 the time it was disabled).
        /// An absent approval counts as enabled. Null when approved has another shape.
        /// </summary>
        public static OptimizationRecord ToggleStartupApproval(string kind, string name, RegistryState value, RegistryState approved)
        {
            byte[] current = approved.Value as byte[];
            if (approved.Exists && (approved.Kind != RegistryValueKind.Binary || current == null || current.Length != 12)) return null;
            byte[] next = current == null ? new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 } : (byte[])current.Clone();
            next[0] ^= 1;
            if ((next[0] & 1) != 0) Array.Copy(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, next, 4, 8);
            return new OptimizationRecord { Kind = kind, Target = name, Name = name, Identity = Describe(value), Before = Describe(approved), After = Describe(new RegistryState(next, RegistryValueKind.Binary)) };
        }

        // ---- Record dispatch by kind ----

        /// <summary>The live value of the record's target, in the form of its Before and After.</summary>
        public static string ReadRecord(OptimizationRecord record)
        {
            return Apply(record, null, null);
        }

        /// <summary>Moves the record's target from expected to desired.</summary>
        public static void WriteRecord(OptimizationRecord record, string expected, string desired)
        {
            Apply(record, expected, desired);
        }

        /// <summary>Each handler reads only when desired is null.</summary>
        static string Apply(OptimizationRecord record, string expected, string desired)
        {
            string kind = record.Kind;
            if (kind == StringTable.TF() || kind == StringTable.RegistryRecordKind()) return TweakService.ApplyOptimizationRecord(record, expected, desired);
            if (kind == StringTable.nU())
            {
                if (desired == null) return TweakService.ReadOptimizedValue(record);
                TweakService.RestoreOptimizedValue(record, expected, desired);
                return desired;
            }
            if (kind == StringTable.Zu()) return TweakCatalog.ApplyRecord(record, expected, desired);
            if (kind == StringTable.aEg()) return PowerSettings.RestoreRecord(record, expected, desired);
            if (kind == StringTable.GetCachedString12()) return PowerPlanNative.ApplyOrRevertPlan(record, expected, desired);
            if (kind == StringTable.nN()) return NvApiSession.ApplyRecord(record, expected, desired);
            if (kind == StringTable.na()) return ApplyTask(record, desired);
            if (kind == StringTable.GetCachedString364())
            {
                if (desired == null) return ModuleControl.ReadState();
                ModuleControl.VerifyRecord(record, expected, desired);
                return desired;
            }
            if (kind == StringTable.Xe())
            {
                if (desired == null) return Convert.ToBase64String(File.ReadAllBytes(record.Target));
                RecordJournal.WriteAtomically(record.Target, Convert.FromBase64String(desired), null);
                return desired;
            }
            throw new InvalidDataException(StringTable.aHF());
        }

        /// <summary>Records the elevated worker accepts: the Windows module and scheduled tasks.</summary>
        public static bool RequiresElevation(OptimizationRecord record)
        {
            return (record.Kind == StringTable.GetCachedString364() && record.Target == StringTable.GetCachedString364()) || record.Kind == StringTable.na();
        }

        /// <summary>The SID of the account this process runs as.</summary>
        public static string CurrentUserSid()
        {
            using (var identity = WindowsIdentity.GetCurrent()) return identity.User.Value;
        }

        // ---- Config-file records ----

        /// <summary>
        /// The settings file (content base64) with the keys set to the maximum profile's values,
        /// or null when it already holds them.
        /// </summary>
        public static OptimizationRecord CreateConfigRecord(string path, string before, string[] keys)
        {
            var profile = MaximumProfile().Values;
            var values = keys.Where(profile.ContainsKey).ToDictionary(key => key, key => profile[key], StringComparer.OrdinalIgnoreCase);
            string after = MergeContent(before, values, null);
            if (after == before) return null;
            return new OptimizationRecord { Kind = StringTable.Xe(), Target = path, Name = Path.GetFileName(path), Identity = string.Join("|", keys), Before = before, After = after };
        }

        /// <summary>
        /// The record moved onto the file's current content: its keys get their After values
        /// there. Null when they already hold them.
        /// </summary>
        public static OptimizationRecord MoveOnto(OptimizationRecord record, string current)
        {
            var target = Rebase(record, current, false);
            return target == current ? null : Copy(record, current, target);
        }

        /// <summary>For a rollback: the keys get their Before values back on the current content.</summary>
        public static OptimizationRecord MoveBackOnto(OptimizationRecord record, string current)
        {
            return Copy(record, current, Rebase(record, current, true));
        }

        /// <summary>
        /// The current content with the record's keys set as in its Before (back) or After (absent there = removed).
        /// Every key must still hold its Before or After value; one changed by someone else
        /// refuses the whole record.
        /// </summary>
        static string Rebase(OptimizationRecord record, string current, bool back)
        {
            var now = ProfileManager.ParseSettings(SplitLines(current));
            var before = ProfileManager.ParseSettings(SplitLines(record.Before));
            var after = ProfileManager.ParseSettings(SplitLines(record.After));
            var target = back ? before : after;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var removals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in (record.Identity ?? StringTable.GetCachedString38()).Split('|'))
            {
                string live, first, last, goal;
                now.TryGetValue(key, out live); before.TryGetValue(key, out first); after.TryGetValue(key, out last); target.TryGetValue(key, out goal);
                if (live != first && live != last) throw new InvalidOperationException(StringTable.aFr());
                if (goal == null) removals.Add(key); else values[key] = goal;
            }
            return MergeContent(current, values, removals);
        }

        static OptimizationRecord Copy(OptimizationRecord record, string before, string after)
        {
            return new OptimizationRecord { Kind = record.Kind, Target = record.Target, Name = record.Name, Identity = record.Identity, Scope = record.Scope, Before = before, After = after };
        }

        static string MergeContent(string content, Dictionary<string, string> values, HashSet<string> removals)
        {
            byte[] data = Convert.FromBase64String(content);
            return Convert.ToBase64String(FileHelper.ReplaceLines(data, ProfileManager.MergeLines(FileHelper.ReadAllLines(data), values, removals)));
        }

        /// <summary>The lines of a file given as base64.</summary>
        public static string[] SplitLines(string content)
        {
            return FileHelper.ReadAllLines(Convert.FromBase64String(content));
        }

        /// <summary>Whether every setting of the file (base64) holds a value its check allows.</summary>
        public static bool HoldsAllowedValues(string content)
        {
            return ProfileManager.ParseSettings(SplitLines(content)).All(setting => IsAllowedValue(setting.Key, setting.Value));
        }

        /// <summary>A value is allowed for a checked key only if the check lists it; unchecked keys allow any value.</summary>
        public static bool IsAllowedValue(string key, string value)
        {
            var check = CheckDefinition.Verified.FirstOrDefault(definition => definition.Key == key);
            return check == null || check.Values.Contains(value);
        }

        // ---- GPU ----

        /// <summary>The vendor named in the GPU description, or the description itself.</summary>
        public static string GetVendorName()
        {
            string gpu = HardwareInfo.Load().Gpu;
            if (gpu.IndexOf(StringTable.GetCachedString226(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetCachedString226();
            if (gpu.IndexOf(StringTable.GetCachedString225(), StringComparison.OrdinalIgnoreCase) >= 0 || gpu.IndexOf(StringTable.GpuVendorAltName2(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetCachedString225();
            if (gpu.IndexOf(StringTable.GetCachedString224(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetCachedString224();
            return gpu;
        }

        /// <summary>Only the two discrete-GPU vendors are supported.</summary>
        public static bool IsSupported()
        {
            string vendor = GetVendorName();
            return vendor == StringTable.GetCachedString226() || vendor == StringTable.GetCachedString225();
        }
    }
}
