using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App;
using App.Text;
using RustCompanion;
using TweakGuard;
using IO = System.IO.File;
namespace App2
{
    /// <summary>
    /// Catalog of fixed config-file tweaks; each entry maps one config key to an enabled value and
    /// a derived disabled value, and every tweak requires a restart.
    /// </summary>
    internal static class TweakCatalog
    {
        private static readonly SettingDefinition[] Options =
        {
            Fixed(StringTable.ZX(), StringTable.Zx(), StringTable.ZY(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.Ot(), StringTable.Zy(), StringTable.ZZ(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.Zz(), StringTable.zA(), StringTable.za(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zB(), StringTable.zb(), StringTable.zC(), StringTable.NK(), StringTable.LoadText577()),
            Fixed(StringTable.Zs(), StringTable.zc(), StringTable.zD(), StringTable.Mo(), StringTable.LoadText576()),
            Fixed(StringTable.zd(), StringTable.zE(), StringTable.ze(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.zF(), StringTable.zf(), StringTable.zG(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.wT(), StringTable.zg(), StringTable.zH(), StringTable.GetCachedString23(), StringTable.LoadText576()),
            Fixed(StringTable.zh(), StringTable.zI(), StringTable.zi(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.zJ(), StringTable.zj(), StringTable.zK(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zk(), StringTable.zL(), StringTable.zl(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.zM(), StringTable.zm(), StringTable.zN(), StringTable.NK(), StringTable.LoadText576()),
            Fixed(StringTable.ZT(), StringTable.zn(), StringTable.zO(), StringTable.Nh(), StringTable.LoadText576()),
            Fixed(StringTable.zo(), StringTable.zP(), StringTable.zp(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zQ(), StringTable.zq(), StringTable.zR(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zr(), StringTable.zS(), StringTable.zs(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zT(), StringTable.zt(), StringTable.zU(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zu(), StringTable.zV(), StringTable.zv(), StringTable.NJ(), StringTable.LoadText576()),
            Fixed(StringTable.zW(), StringTable.zw(), StringTable.zX(), StringTable.NJ(), StringTable.LoadText576()),
        };
        public static IEnumerable<SettingDefinition> GetTweaks()
        {
            // Returns fresh copies so callers cannot mutate the shared static definitions.
            return Options.Select(option => Fixed(option.ConfigKey, option.Name, option.Description, (string)option.EnabledValue, option.Risk));
        }
        private static SettingDefinition Fixed(string configKey, string name, string description, string enabledValue, string risk = "Безопасно")
        {
            return new SettingDefinition
            {
                Id = StringTable.ZR() + configKey.Replace('.', '-'), Category = StringTable.OX(), Name = name, ConfigKey = configKey,
                Description = description, Effect = StringTable.Zr() + configKey + StringTable.ZS(), EnabledValue = enabledValue,
                DisabledValue = Off(configKey, enabledValue), Risk = risk, RequiresRestart = true
            };
        }
        /// <summary>
        /// Boolean-style values flip to their opposite; three keys have fixed off values; any other
        /// key has no disabled value and yields null.
        /// </summary>
        private static string Off(string configKey, string value)
        {
            if (value == StringTable.NJ()) return StringTable.NK();
            if (value == StringTable.NK()) return StringTable.NJ();
            if (configKey == StringTable.Zs()) return StringTable.GetCachedString23();
            if (configKey == StringTable.ZT()) return StringTable.Zt();
            if (configKey == StringTable.wT()) return StringTable.qs();
            return null;
        }
        internal static string GetConfigScope()
        {
            // Null when no install matches the configured path or it has no config file; callers
            // treat null as unavailable.
            Install id = Install.FindByPath(AppSettings.Load().ConfigPath);
            return id == null ? null : id.FindConfigFile(StringTable.LoadText511());
        }
        public static string GetCurrentValue(SettingDefinition option)
        {
            string path = GetConfigScope();
            string current;
            // A missing file or missing key both report the same unavailable marker.
            return path == null || !ProfileManager.ReadSettingsFile(path).TryGetValue(option.ConfigKey, out current) ? StringTable.TD() : current;
        }
        public static string GetBeforeValue(SettingDefinition option)
        {
            string local = GetConfigScope();
            if (local == null) return null;
            OptimizationRecord stored = RecordJournal.OpenDefault().FindScopedRecord(local, option.ConfigKey);
            return stored == null ? null : stored.Before;
        }
        public static OptimizationRecord CreateCurrentRecord(SettingDefinition option)
        {
            string local = GetConfigScope();
            string current;
            if (local == null || !ProfileManager.ReadSettingsFile(local).TryGetValue(option.ConfigKey, out current))
                throw new System.InvalidOperationException(StringTable.ZU());
            return MakeRecord(option, local, current);
        }
        internal static OptimizationRecord MakeRecord(SettingDefinition option, string localProgram, string currentValue)
        {
            return new OptimizationRecord
            {
                Kind = StringTable.Zu(), Name = option.Name, Target = option.ConfigKey,
                Scope = localProgram, Before = currentValue, After = (string)option.EnabledValue
            };
        }
        /// <summary>
        /// Restores or applies a recorded value with checks in a fixed order: record shape, then
        /// value shape, then game state, then the file's actual contents. Passing a null current
        /// only reads the live value and never writes.
        /// </summary>
        internal static string ApplyRecordInternal(OptimizationRecord record, string expectedCurrent, string current, bool rustRunning)
        {
            SettingDefinition option = Options.FirstOrDefault(candidate => candidate.ConfigKey == record.Target);
            // The record must name a key from this catalog and point at an absolute path whose
            // file name matches the expected config file, so a tampered record cannot redirect the
            // write elsewhere.
            if (option == null || !Path.IsPathRooted(record.Scope) || !Path.GetFileName(record.Scope).Equals(StringTable.LoadText511(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringTable.ZV());
            // The value to write must be one of the two recorded values and must not contain
            // quotes, line breaks or NUL, which could break the line format or inject extra keys.
            if (current != null && (current != record.Before && current != record.After || current.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0))
                throw new InvalidDataException(StringTable.Zv());
            // An After value is accepted only if it still matches this tweak's known enabled or
            // disabled value.
            if (current != null && current == record.After
                && current != (string)option.EnabledValue && current != (string)option.DisabledValue)
                throw new InvalidDataException(StringTable.ZW());
            // Writing while the game runs is refused, because the game may overwrite the file or
            // hold it open.
            if (current != null && rustRunning)
                throw new System.InvalidOperationException(StringTable.LoadText532());
            byte[] original = IO.ReadAllBytes(record.Scope);
            var arguments = GpuEntry.SplitLines(Convert.ToBase64String(original));
            string actual;
            if (!ProfileManager.ParseSettings(arguments).TryGetValue(option.ConfigKey, out actual)) actual = StringTable.Rw();
            // Read-only mode returns the parsed value, or the missing-key marker, before any
            // expectation check.
            if (current == null) return actual;
            // Optimistic check: if the file changed since the caller read it, abort instead of
            // overwriting someone else's edit.
            if (actual != expectedCurrent) throw new System.InvalidOperationException(StringTable.Zw());
            var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> removals = null;
            // The missing-key marker means the key was absent before, so restoring it removes the
            // line instead of writing the marker text.
            if (current == StringTable.Rw()) removals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { option.ConfigKey };
            else updates.Add(option.ConfigKey, current);
            byte[] restored = FileHelper.ReplaceLines(original, ProfileManager.MergeLines(arguments, updates, removals));
            // The original bytes are passed so the replace can compare contents and skip the write
            // when nothing changed.
            FileHelper.ReplaceFileIfChanged(record.Scope, original, restored, null, true, () => rustRunning || FileHelper.ShouldProcessPath(record.Scope));
            return current;
        }
        public static string ApplyRecord(OptimizationRecord record, string expectedCurrent, string current)
        {
            // The running-game check is made only when a write is requested; reads never query the
            // process state.
            return ApplyRecordInternal(record, expectedCurrent, current, current != null && App.GameProcess.IsRunning());
        }
    }
}
