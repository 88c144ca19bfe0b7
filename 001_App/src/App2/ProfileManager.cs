/*
 * Keeps named sets of setting values (three built-in profiles plus one imported from a file) and
 * applies selected values to a settings file or restores them from a backup copy. ParseSettings
 * turns text lines into a case-insensitive key/value dictionary. BuildApplyChanges filters a
 * profile's values by the selected keys and the key rules. WriteValues merges the result into the
 * file's original bytes through MergeLines. After each write the file is read again and compared,
 * and the change is recorded with TweakStore. Two static values are shared: MaximumSnapshot,
 * loaded once from an embedded resource, and imported, which LoadProfile sets and
 * GetBuiltInProfiles appends.
 */
using System;
using System.Collections.Generic;
using App.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace App2
{
    internal static class ProfileManager
    {
        /// <summary>
        /// Keys that IsSupportedKey rejects but that are still allowed in some cases.
        /// BuildApplyChanges matches them case-insensitively, and only for profiles with id lW or
        /// wV whose value equals MaximumSnapshot. ApplyChecked uses a plain Contains, so its match
        /// is ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] ExtraPerformanceKeys = new[]
        {
            StringTable.Xb(),
            StringTable.XC(),
            StringTable.Xc(),
            StringTable.MS(),
            StringTable.wu(),
            StringTable.XD(),
            StringTable.Xd(),
            StringTable.XE()
        };
        /// <summary>
        /// Loaded when the class is first used. If LoadMaximum throws, it surfaces as a
        /// TypeInitializationException on any later access to ProfileManager.
        /// </summary>
        private static readonly Dictionary<string, string> MaximumSnapshot = LoadMaximum();
        private static MetadataRecord imported;

        /// <summary>
        /// Builds a new list on every call. The first profile gets its own copy of MaximumSnapshot,
        /// so edits to its Values do not reach the shared snapshot. The other two are built from
        /// literal key/value pairs.
        /// </summary>
        public static List<MetadataRecord> GetBuiltInProfiles()
        {
            var list = new List<MetadataRecord>
            {
                CreateProfile(StringTable.lW(), StringTable.WW(), StringTable.WW(), StringTable.GetCachedString237(), StringTable.Ww(), StringTable.WX(), StringTable.Wx(), StringTable.WY(), new Dictionary<string, string>(MaximumSnapshot, StringComparer.OrdinalIgnoreCase)),
                CreateProfile(StringTable.lw(), StringTable.Wy(), StringTable.Wy(), StringTable.GetCachedString237(), StringTable.WZ(), StringTable.Wz(), StringTable.wA(), StringTable.wa(), Dict(StringTable.wB(), StringTable.GetCachedString60(), StringTable.wb(), StringTable.NK(), StringTable.lg(), StringTable.NK(), StringTable.wC(), StringTable.NK(), StringTable.MP(), StringTable.wc(), StringTable.wD(), StringTable.wd(), StringTable.wE(), StringTable.GetCachedString60(), StringTable.MB(), StringTable.GetCachedString60(), StringTable.Nm(), StringTable.GetCachedString23(), StringTable.we(), StringTable.GetCachedString60(), StringTable.wF(), StringTable.wf(), StringTable.wG(), StringTable.qs(), StringTable.wg(), StringTable.wH(), StringTable.wh(), StringTable.GetCachedString60())),
                CreateProfile(StringTable.lX(), StringTable.wI(), StringTable.wI(), StringTable.GetCachedString237(), StringTable.wi(), StringTable.wJ(), StringTable.wj(), StringTable.wa(), Dict(StringTable.wB(), StringTable.Mo(), StringTable.wb(), StringTable.NJ(), StringTable.lg(), StringTable.NJ(), StringTable.wC(), StringTable.NK(), StringTable.MP(), StringTable.wK(), StringTable.wD(), StringTable.Mo(), StringTable.wE(), StringTable.Mo(), StringTable.MB(), StringTable.Mo(), StringTable.Nm(), StringTable.GetCachedString23(), StringTable.we(), StringTable.GetCachedString60(), StringTable.wF(), StringTable.wk(), StringTable.wG(), StringTable.wL(), StringTable.wg(), StringTable.qs(), StringTable.wh(), StringTable.Mo()))
            };
            // The same imported instance is appended on every call until the next LoadProfile
            // replaces it.
            if (imported != null) list.Add(imported);
            return list;
        }

        /// <summary>
        /// Keeps only keys that pass IsSupportedKey. It throws if none remain, so a file of only
        /// unsupported keys imports nothing. Each call overwrites the single imported profile,
        /// because the Id is fixed and the field holds one record.
        /// </summary>
        public static MetadataRecord LoadProfile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(StringTable.wl());
            var raw = ReadSettingsFile(path);
            var values = raw
                .Where(x => IsSupportedKey(x.Key))
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            if (values.Count == 0) throw new InvalidOperationException(StringTable.wM());
            imported = new MetadataRecord
            {
                Id = StringTable.GetCachedString854(),
                Category = StringTable.wm(),
                Name = Path.GetFileNameWithoutExtension(path),
                Author = StringTable.wN(),
                Purpose = StringTable.wn(),
                Description = StringTable.wO(),
                Expected = StringTable.wo(),
                Compatibility = StringTable.LoadText511(),
                Source = path,
                CheckedDate = DateTime.Now.ToString(StringTable.wP()),
                Values = values
            };
            return imported;
        }

        /// <summary>
        /// A caller can pass original bytes so that the before state and the base of the write come
        /// from the same snapshot. Without them, the file is read here. The return value is the
        /// backup path that RestoreProfile later reads from.
        /// </summary>
        public static string ApplyProfile(string path, MetadataRecord profile, IEnumerable<string> keys, byte[] original = null)
        {
            var data = original ?? FileHelper.ReadFileBytes(path, StringTable.LoadText511());
            var before = ParseSettings(FileHelper.ReadAllLines(data));
            var after = BuildApplyChanges(profile, keys, before);
            if (after.Count == 0) throw new InvalidOperationException(StringTable.wp());
            WriteValues(path, data, after, null);
            var applied = ReadSettingsFile(path);
            // Checks the write on disk. For example, if after holds A=2 but the re-read file has
            // A=1 or no A, the write is reported as failed.
            if (after.Any(x => !applied.ContainsKey(x.Key) || applied[x.Key] != x.Value)) throw new IOException(StringTable.wQ());
            global::TweakGuard.TweakStore.ApplyFileChanges(path, before, applied, after.Keys, false);
            return global::App.CrosshairUtilities.ResolveImagePath(path);
        }

        /// <summary>
        /// A null selectedKeys means every key in the profile. A profile whose Id is ajA may only
        /// change keys already present in installed, and each must be a supported key or a
        /// key/value pair listed in CheckDefinition.Verified. Any other profile is limited to
        /// supported keys, plus ExtraPerformanceKeys for ids lW and wV when the value matches
        /// MaximumSnapshot. For example, an lW profile with an extra key whose value differs from
        /// the snapshot has that key dropped.
        /// </summary>
        internal static Dictionary<string, string> BuildApplyChanges(MetadataRecord profile, IEnumerable<string> selectedKeys, Dictionary<string, string> installed)
        {
            if (profile == null || !profile.Available) throw new InvalidOperationException(StringTable.wq());
            var keys = new HashSet<string>(selectedKeys ?? profile.Values.Keys, StringComparer.OrdinalIgnoreCase);
            return profile.Values
                .Where(x => keys.Contains(x.Key)
                    && (
                        (
                        profile.Id == StringTable.ajA()
                            ? installed.ContainsKey(x.Key) && (IsSupportedKey(x.Key) || CheckDefinition.Verified.Any(y => y.Key == x.Key && y.Values.Contains(x.Value)))
                            : IsSupportedKey(x.Key)
                              || ((profile.Id == StringTable.lW() || profile.Id == StringTable.wV())
                                 && ExtraPerformanceKeys.Contains(x.Key, StringComparer.OrdinalIgnoreCase)
                                 && MaximumSnapshot.ContainsKey(x.Key)
                                 && MaximumSnapshot[x.Key] == x.Value)
                        )
                    ))
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// keys must not be null, because the HashSet constructor throws on a null collection.
        /// Selected keys that have a value in the backup are written back. Selected keys that the
        /// backup lacks are removed from the live file.
        /// </summary>
        public static void RestoreProfile(string path, IEnumerable<string> keys, Func<bool> confirm = null)
        {
            var backupPath = global::App.CrosshairUtilities.ResolveImagePath(path);
            if (!File.Exists(backupPath)) throw new FileNotFoundException(StringTable.wR());
            var old = ReadSettingsFile(backupPath);
            var selected = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            var values = old.Where(x => selected.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            // These keys were absent when the backup was taken, so restoring means deleting their
            // lines.
            var restoredSelected = new HashSet<string>(selected.Where(x => !old.ContainsKey(x)), StringComparer.OrdinalIgnoreCase);
            WriteValues(path, FileHelper.ReadFileBytes(path, StringTable.LoadText511()), values, restoredSelected, confirm);
            var restored = ReadSettingsFile(path);
            // The restore fails if a key meant for removal is still present or if any restored
            // value differs on disk.
            if (restoredSelected.Any(restored.ContainsKey) || values.Any(a => !restored.ContainsKey(a.Key) || restored[a.Key] != a.Value))
                throw new IOException(StringTable.wr());
            global::TweakGuard.TweakStore.ApplyFileChanges(path, old, restored, selected, true);
        }

        /// <summary>
        /// Writes sorted lines in the same line format MergeLines uses, UTF-8 without a byte order
        /// mark, so LoadProfile can read the file back.
        /// </summary>
        public static void SaveProfile(MetadataRecord profile, string path)
        {
            if (profile == null || !profile.Available) throw new InvalidOperationException(StringTable.wq());
            File.WriteAllLines(path, profile.Values.OrderBy(x => x.Key).Select(x => x.Key + StringTable.Wv() + x.Value + StringTable.WU()).ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// A missing file gives an empty dictionary instead of an exception. A later check of
        /// written values then fails on every key.
        /// </summary>
        public static Dictionary<string, string> ReadSettingsFile(string path) { return File.Exists(path) ? ParseSettings(File.ReadLines(path)) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        private static Dictionary<string, string> LoadMaximum()
        {
            // The resource text is split on '\n' only, so a trailing '\r' is left on each line for
            // the ParseSettings pattern to handle.
            using (var stream = typeof(ProfileManager).Assembly.GetManifestResourceStream(StringTable.wS()))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return ParseSettings(reader.ReadToEnd().Split('\n'));
        }

        /// <summary>
        /// Lines that do not match the pattern are skipped. Regex group 1 is the key and group 2 is
        /// the value. A repeated key keeps its last value, and keys that differ only in case are
        /// treated as one key.
        /// </summary>
        internal static Dictionary<string, string> ParseSettings(IEnumerable<string> lines)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var match = Regex.Match(line, StringTable.ws());
                if (match.Success) values[match.Groups[1].Value] = match.Groups[2].Value;
            }
            return values;
        }

        /// <summary>
        /// Lists only keys in updated that are new or have changed, sorted by key. A key missing
        /// from current shows the aja text as its old value. Keys present only in current are not
        /// listed. For example, current {A:1} with updated {A:2,B:3} gives two lines, one for A and
        /// one for B.
        /// </summary>
        internal static string FormatChanges(IDictionary<string, string> current, IDictionary<string, string> updated)
        {
            return string.Join(Environment.NewLine, updated.OrderBy(x => x.Key)
                .Where(x => !current.ContainsKey(x.Key) || current[x.Key] != x.Value)
                .Select(x => x.Key + StringTable.GetCachedString146() + (current.ContainsKey(x.Key) ? current[x.Key] : StringTable.aja()) + StringTable.GetCachedString31() + x.Value));
        }

        /// <summary>
        /// Takes seven keys from MaximumSnapshot. Keys that the snapshot lacks are simply left out.
        /// Id wV gets the same extra-key allowance as lW in BuildApplyChanges.
        /// </summary>
        internal static MetadataRecord CreateDefaultProfile()
        {
            var keys = new HashSet<string>(new[]
            {
                StringTable.MS(),
                StringTable.wT(),
                StringTable.wt(),
                StringTable.wb(),
                StringTable.wU(),
                StringTable.lg(),
                StringTable.wu()
            }, StringComparer.OrdinalIgnoreCase);
            return new MetadataRecord
            {
                Id = StringTable.wV(),
                Name = StringTable.wv(),
                Values = MaximumSnapshot
                    .Where(x => keys.Contains(x.Key))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// A null name is replaced by a fixed string before the checks. The exclusion tests run
        /// first, so a name matching an allowed prefix is still rejected if it contains an excluded
        /// fragment.
        /// </summary>
        public static bool IsSupportedKey(string name)
        {
            var key = (name ?? StringTable.GetCachedString38()).ToLowerInvariant();
            if (key.Contains(StringTable.Or()) || key.Contains(StringTable.OS()) || key.StartsWith(StringTable.Os()) || key.Contains(StringTable.wW())) return false;
            return key.StartsWith(StringTable.ww()) || key.StartsWith(StringTable.wX()) || key.StartsWith(StringTable.wx()) || key.StartsWith(StringTable.wY()) ||
                key.StartsWith(StringTable.wy()) || key.StartsWith(StringTable.wZ()) || key.StartsWith(StringTable.wz());
        }

        /// <summary>
        /// Rejects the whole batch if the file name is not the expected one or if any single value
        /// is outside the allowed sets. Unlike ApplyProfile, it does not re-read the file
        /// afterward.
        /// </summary>
        internal static void ApplyChecked(string path, Dictionary<string, string> values, Func<bool> confirm)
        {
            if (!Path.GetFileName(path).Equals(StringTable.LoadText511(), StringComparison.OrdinalIgnoreCase) ||
                values.Any(x => !IsSupportedKey(x.Key)
                    && !ExtraPerformanceKeys.Contains(x.Key)
                    && !CheckDefinition.Verified.Any(y => y.Key == x.Key && y.Values.Contains(x.Value)))) throw new InvalidOperationException(StringTable.XA());
            WriteValues(path, FileHelper.ReadFileBytes(path, StringTable.LoadText511()), values, null, confirm);
        }

        private static void WriteValues(string path, byte[] original, Dictionary<string, string> values, HashSet<string> removed, Func<bool> confirm = null)
        {
            var updated = MergeLines(FileHelper.ReadAllLines(original), values, removed);
            // ReplaceLines rebuilds the bytes from the original and the merged lines. The file is
            // replaced only when the result differs.
            FileHelper.ReplaceFileIfChanged(path, original, FileHelper.ReplaceLines(original, updated), confirm, true, null);
        }

        /// <summary>
        /// Keeps the order and text of lines that do not match the pattern. Every occurrence of a
        /// key in values is rewritten, and every occurrence of a key in restoreMissing is dropped.
        /// Values never seen in the file are appended at the end. For example, lines [comment, A 1,
        /// B 2] with values {A:5, C:7} and restoreMissing {B} become [comment, A 5, C 7].
        /// </summary>
        internal static List<string> MergeLines(IEnumerable<string> lines, Dictionary<string, string> values, HashSet<string> restoreMissing)
        {
            var result = new List<string>();
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var match = Regex.Match(line, StringTable.ws());
                if (!match.Success)
                {
                    result.Add(line);
                    continue;
                }
                var key = match.Groups[1].Value;
                // If a key is in both sets, its lines are dropped here and then appended again by
                // the loop below.
                if (restoreMissing != null && restoreMissing.Contains(key)) continue;
                string value;
                if (values.TryGetValue(key, out value))
                {
                    result.Add(key + StringTable.Wv() + value + StringTable.WU());
                    written.Add(key);
                }
                else result.Add(line);
            }
            // Appended in the dictionary's enumeration order, not sorted.
            foreach (var missing in values)
                if (!written.Contains(missing.Key))
                    result.Add(missing.Key + StringTable.Wv() + missing.Value + StringTable.WU());
            return result;
        }

        private static MetadataRecord CreateProfile(string id, string category, string name, string author, string purpose, string description, string expected, string compatibility, Dictionary<string, string> values)
        {
            return new MetadataRecord
            {
                Id = id,
                Category = category,
                Name = name,
                Author = author,
                Purpose = purpose,
                Description = description,
                Expected = expected,
                Compatibility = compatibility,
                Source = StringTable.Xa(),
                CheckedDate = StringTable.XB(),
                Values = values
            };
        }

        /// <summary>
        /// Reads the arguments as key, value pairs. An odd trailing argument is ignored, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Dict(params string[] values)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i + 1 < values.Length; i += 2) result[values[i]] = values[i + 1];
            return result;
        }
    }
}
