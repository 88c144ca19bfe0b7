// File: RecordJournal.cs
using RustCompanion;
using App.Text;
using App2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Serialization;
namespace TweakGuard
{
    /// <summary>
    /// Keeps a list of OptimizationRecord entries in memory and mirrors it to an XML file at path;
    /// every method that changes the list saves the whole list again, and RunBatch uses the journal
    /// to apply changes or roll them back.
    /// </summary>
    sealed class RecordJournal
    {
        /// <summary>
        /// One static serializer is shared by the constructor and Save, because building an
        /// XmlSerializer for a type is costly.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<OptimizationRecord>));
        readonly string path;
        readonly List<OptimizationRecord> records;
        public bool HasChanges { get { return records.Count > 0; } }
        /// <summary>
        /// Null batches count as StringTable.GetCachedString38(); RecordTimestamp returns its
        /// input, so this is the ordinally greatest batch string, or null when the journal is
        /// empty.
        /// </summary>
        public string LatestBatch { get { return records.Select(RecordBatch).OrderBy(RecordTimestamp, StringComparer.Ordinal).LastOrDefault(); } }
        
        /// <summary>
        /// True when any stored record matches under any of the three rules in
        /// EntryMatcher.MatchesEntry.
        /// </summary>
        public bool ContainsEquivalent(OptimizationRecord record)
        {
            var matcher = new EntryMatcher();
            matcher.entry = record; return records.Any(matcher.MatchesEntry);
        }
        sealed class EntryMatcher{
            public RustCompanion.OptimizationRecord entry;
            public bool MatchesEntry(RustCompanion.OptimizationRecord candidate){
                // A candidate matches when TweakStore.IsSameRecord says so, or when it has kind
                // nO, the entry has kind nU and the targets are equal, or when it has kind Xe, the
                // entry has kind aGG, the candidate Target equals the entry Scope ignoring case
                // and the entry Target is one of the '|'-separated names in the candidate
                // Identity.
                if (!TweakStore.IsSameRecord(candidate, entry)) { if (!(candidate.Kind == StringTable.nO() && entry.Kind == StringTable.nU() && candidate.Target == entry.Target)) { if (candidate.Kind == StringTable.Xe() && entry.Kind == StringTable.aGG() && string.Equals(candidate.Target, entry.Scope, StringComparison.OrdinalIgnoreCase)) return (candidate.Identity ?? StringTable.GetCachedString38()).Split('|').Contains(entry.Target, StringComparer.OrdinalIgnoreCase); return false; } } return true;
            }
        }
        public IEnumerable<OptimizationRecord> EnumerateLatestChanges() { 
            // Reversing first puts the newest records first, so First() in each group (kind plus
            // separator plus target, ignoring case) is the most recently appended record of the
            // three listed kinds whose After equals GetCachedString38().
            return records.AsEnumerable().Reverse().Where(delegate (RustCompanion.OptimizationRecord record) { return (record.Kind == StringTable.nj() || record.Kind == StringTable.aEJ() || record.Kind == StringTable.aEi()) && record.After == StringTable.GetCachedString38(); }).GroupBy(delegate (RustCompanion.OptimizationRecord record) { return record.Kind + StringTable.LoadText690() + record.Target; }, StringComparer.OrdinalIgnoreCase).Select(delegate (IGrouping<string, RustCompanion.OptimizationRecord> group) { return group.First(); }); 
        }
        /// <summary>
        /// Key comparison is exact and path comparison ignores case; returns null when no record of
        /// kind Zu matches.
        /// </summary>
        internal OptimizationRecord FindScopedRecord(string scopePath, string key)
        {
            var matcher = new ScopedKeyMatcher();
            matcher.path = scopePath;
            matcher.key = key; return records.FirstOrDefault(matcher.MatchesPathKey);
        }
        sealed class ScopedKeyMatcher{
            public string path;
            public string key;
            public bool MatchesPathKey(RustCompanion.OptimizationRecord record){ return record.Kind == StringTable.Zu() && record.Target == key && string.Equals(record.Scope, path, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// All three comparisons are exact; returns null when nothing matches.
        /// </summary>
        internal OptimizationRecord FindByIdAndScheme(string id, string scheme)
        {
            var matcher = new IdSchemeMatcher();
            matcher.id = id;
            matcher.scheme = scheme; return records.FirstOrDefault(matcher.MatchesIdScheme);
        }
        sealed class IdSchemeMatcher{
            public string id;
            public string scheme;
            public bool MatchesIdScheme(RustCompanion.OptimizationRecord record){ return record.Kind == StringTable.aEg() && record.Target == id && record.Scope == scheme; }
        }
        /// <summary>
        /// A copy, so callers can loop over it while the journal removes records; the records
        /// themselves are shared.
        /// </summary>
        internal OptimizationRecord[] Entries { get { return records.ToArray(); } }
        internal void RemoveWhere(Func<OptimizationRecord, bool> predicate)
        {
            var filter = new PredicateFilter();
            filter.matches = predicate;
            // Saves only when at least one record was removed.
            if (records.RemoveAll(filter.MatchesPredicate) > 0) Save();
        }
        sealed class PredicateFilter{
            public Func<RustCompanion.OptimizationRecord, bool> matches;
            public bool MatchesPredicate(RustCompanion.OptimizationRecord record){ return matches(record); }
        }
        /// <summary>
        /// First drops Zu records for the key under the path, then removes the key from each Xe
        /// record whose Target is the path. Example: Identity "a|b" with key "A" leaves "b" and
        /// rewrites Before, while Identity "a" leaves nothing and the record is deleted.
        /// </summary>
        internal void RemoveKeyFromTarget(string targetPath, string key)
        {
            var matcher = new PathKeyMatcher();
            matcher.path = targetPath;
            matcher.key = key;
            int removed = records.RemoveAll(matcher.MatchesKey);
            bool changed = removed > 0;
            // ToArray takes a snapshot because the loop may remove records from the list it reads.
            foreach (OptimizationRecord record in records.Where(matcher.MatchesScopedTarget).ToArray()) { var keys = (record.Identity ?? StringTable.GetCachedString38()).Split('|'); if (keys.Contains(matcher.key, StringComparer.OrdinalIgnoreCase)) { record.Identity = string.Join(StringTable.LoadText690(), keys.Where(matcher.IsOtherKey)); if (record.Identity.Length == 0) records.Remove(record); else record.Before = RemoveKeyFromValue(record.Before, record.After, matcher.key); changed = true; } }
            if (changed) Save();
        }
        sealed class PathKeyMatcher{
            public string path;
            public string key; 
        public bool MatchesKey(RustCompanion.OptimizationRecord record){ return record.Kind == StringTable.Zu() && record.Target == key && string.Equals(record.Scope, path, StringComparison.OrdinalIgnoreCase); } 
        public bool MatchesScopedTarget(RustCompanion.OptimizationRecord record){ return record.Kind == StringTable.Xe() && string.Equals(record.Target, path, StringComparison.OrdinalIgnoreCase); } 
        public bool IsOtherKey(string candidate){ return !string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase); } 
        }
        /// <summary>
        /// Before holds Base64 text. If After sets the key, its After value is merged into Before's
        /// lines; otherwise the key is marked for removal. The merged lines are written back into
        /// the decoded Before bytes, and the result is encoded again.
        /// </summary>
        static string RemoveKeyFromValue(string before, string after, string key)
        {
            var beforeLines = GpuEntry.SplitLines(before);
            string value;
            var afterSettings = ProfileManager.ParseSettings(GpuEntry.SplitLines(after));
            var restore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> remove = null;
            if (afterSettings.TryGetValue(key, out value)) restore.Add(key, value);
            else remove = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key };
            return Convert.ToBase64String(FileHelper.ReplaceLines(Convert.FromBase64String(before), ProfileManager.MergeLines(beforeLines, restore, remove)));
        }
        public RecordJournal(string filePath)
        {
            path = filePath;
            // A missing file gives an empty journal. A file that does not deserialize makes the
            // constructor throw.
            using (var stream = File.Exists(filePath) ? File.OpenRead(filePath) : null) records = stream == null ? new List<OptimizationRecord>() : (List<OptimizationRecord>)Serializer.Deserialize(stream);
        }
        /// <summary>
        /// The file sits in the user's LocalApplicationData folder, under a folder and file name
        /// taken from StringTable.
        /// </summary>
        public static RecordJournal OpenDefault() { return new RecordJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadText606(), StringTable.aFp())); }
        
        public void RunBatch(IEnumerable<OptimizationRecord> items, bool rollback, Func<bool> isCancelled, Func<OptimizationRecord, string> readValue, Action<OptimizationRecord, string, string> applyValue, Action<string, int, int> report, Action<OptimizationRecord> onFailed = null, string rollbackBatch = null, Func<OptimizationRecord, bool> rollbackFilter = null)
        {
            var rollbackState = new RollbackFilter();
            rollbackState.rollbackBatch = rollbackBatch;
            rollbackState.rollbackFilter = rollbackFilter;
            // A rollback takes stored records in reverse, so newer changes are undone before older
            // ones. The array is a snapshot, because rollback removes records while looping.
            var batch = rollback ? records.Where(rollbackState.IsInRollbackScope).Reverse().ToArray() : items.ToArray(); int done = 0;
            foreach (OptimizationRecord item in batch)
            {
                // Checked before each item. On cancellation it reports the count done so far and
                // returns, leaving later items untouched.
                if (isCancelled()) { report(StringTable.aFQ(), done, batch.Length); return; }
                bool added = false; string status;
                try
                {
                    // Applying moves a value from Before to After; rolling back moves it from
                    // After to Before.
                    var expected = rollback ? item.After : item.Before; var target = rollback ? item.Before : item.After; var current = readValue(item);
                    // For Xe records whose value has drifted, GpuEntry.MoveBackOnto computes new
                    // expected and target values from the current one.
                    if (rollback && item.Kind == StringTable.Xe() && current != target) { var adjusted = GpuEntry.MoveBackOnto(item, current); expected = adjusted.Before; target = adjusted.After; }
                    // Already at target means no write. On rollback the record is still removed
                    // below.
                    if (current == target) status = rollback ? StringTable.aFR() : StringTable.aFq();
                    else
                    {
                        // A value that is neither expected nor target fails the item through the
                        // general catch.
                        if (current != expected) throw new InvalidOperationException(StringTable.aFr());
                        // Unless an identical record exists, the record is saved before the change
                        // is written, so an interrupted apply still leaves something to roll back.
                        // If that save fails, the record is taken out of memory and the error
                        // rethrown.
                        if (!rollback && !records.Any(delegate (RustCompanion.OptimizationRecord existing){ return existing.Batch == item.Batch && existing.Kind == item.Kind && existing.Target == item.Target && existing.Scope == item.Scope && existing.Before == item.Before && existing.After == item.After; })) { records.Add(item); try { Save(); added = true; } catch { records.Remove(item); throw; } }
                        // Reading the value back confirms the write before TweakStore is told
                        // about it.
                        applyValue(item, expected, target); if (readValue(item) != target) throw new InvalidOperationException(StringTable.aFS()); if (!rollback) TweakStore.ApplyTweak(item, false);
                        status = rollback ? StringTable.GetCachedString837() : StringTable.aFs();
                    }
                    // If saving fails after the removal, the record is appended again (not at its
                    // old position) and the error goes to the general catch.
                    if (rollback) { TweakStore.ApplyTweak(item, true); records.Remove(item); try { Save(); } catch { records.Add(item); throw; } }
                }
                catch (OperationCanceledException error) { report(item.Name + StringTable.GetCachedString856() + error.Message, done, batch.Length); break; }
                catch (ProfileException error)
                {
                    // Only a ProfileException undoes a record added in this pass; a failed save
                    // here is swallowed and the record restored.
                    if (added) { records.Remove(item); try { Save(); } catch { records.Add(item); } }
                    if (onFailed != null) onFailed(item); status = StringTable.aFT() + error.Message;
                }
                catch (Exception error)
                {
                    // Other failures keep any record already added and report the message after
                    // StringTable.oE().
                    if (onFailed != null) onFailed(item); status = StringTable.oE() + error.Message;
                }
                // Counts failed items as well as successful ones; a cancelled item is not counted.
                done++; report(item.Name + StringTable.GetCachedString856() + status, done, batch.Length);
            }
        }
        sealed class RollbackFilter{
            public string rollbackBatch;
            public Func<RustCompanion.OptimizationRecord, bool> rollbackFilter;
            public bool IsInRollbackScope(RustCompanion.OptimizationRecord record){
                // A null rollbackBatch selects every batch, and a null record batch compares as
                // GetCachedString38(); the filter, when given, must also accept the record.
                if (rollbackBatch == null || (record.Batch ?? StringTable.GetCachedString38()) == rollbackBatch) return rollbackFilter == null || rollbackFilter(record);
                return false;
            }
        }
        /// <summary>
        /// The list is serialized into memory first, so a serialization error never touches the
        /// file.
        /// </summary>
        void Save() { Directory.CreateDirectory(Path.GetDirectoryName(path)); using (var stream = new MemoryStream()) { Serializer.Serialize(stream, records); WriteAtomically(path, stream.ToArray(), null); } }
        /// <summary>
        /// The temp file is named after the target plus a new Guid, so it lands in the same folder.
        /// beforeReplace runs once the data is written but before the swap. The finally block
        /// deletes the temp file if the replace or move did not consume it.
        /// </summary>
        internal static void WriteAtomically(string filePath, byte[] data, Action beforeReplace)
        {
            string tempPath = filePath + StringTable.LoadText569() + Guid.NewGuid().ToString(StringTable.GetCachedString99()) + StringTable.Lw();
            try
            {
                File.WriteAllBytes(tempPath, data);
                if (beforeReplace != null) beforeReplace();
                if (File.Exists(filePath)) File.Replace(tempPath, filePath, null);
                else File.Move(tempPath, filePath);
            }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
        static string RecordBatch(OptimizationRecord record) { return record.Batch ?? StringTable.GetCachedString38(); }
        static string RecordTimestamp(string batch) { return batch; }
    }
}
