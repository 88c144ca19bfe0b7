/*
 * Tracks and reverts three Windows settings: the active power plan, the paused or running state of
 * one service, and a per-user DWORD registry value, each identified by a string-table key. Each
 * OptimizationManager.Refresh first resolves any entries left in the RollbackJournal, repeating
 * this until that recovery succeeds. It then either applies each setting's target value or
 * restores its saved one. Every change is journaled to disk before it is written and is verified
 * by reading it back. Outcomes are appended to the AuditLog text file in the same folder. Reads,
 * writes and checks go through delegates, which the four-argument constructor takes from the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using RustCompanion;
using TweakGuard;
using App.Text;

namespace App
{
    /// <summary>
    /// Append-only audit of every high-impact Windows change (power plan,
    /// service pause, background recording) with a local timestamp and the
    /// details of the change. Kept next to the journal; the newest 500 lines
    /// are read back.
    /// </summary>
    static class AuditLog
    {
        /// <summary>
        /// Locks only within this process; other processes writing the same file are not
        /// coordinated by it.
        /// </summary>
        static readonly object Gate = new object();

        static string LogFile(string folder)
        {
            return Path.Combine(folder, StringTable.GetCachedString63());
        }

        /// <summary>Appends one timestamped, tab-separated record.</summary>
        internal static void Append(string folder, string action, string status, string detail)
        {
            lock (Gate)
            {
                // IO and access failures are swallowed, so a failed append leaves no record and
                // does not reach the caller; other exception types still propagate.
                try
                {
                    // Creating the folder first lets an append succeed when the folder does not
                    // exist yet.
                    Directory.CreateDirectory(folder);
                    string file = LogFile(folder);
                    string separator = StringTable.GetCachedString64();
                    // Sanitize turns tabs and line breaks into spaces, so each record stays on one
                    // line and ReadRecent, which splits on tab, finds no tab inside a field.
                    string[] fields = { DateTime.Now.ToString(StringTable.GetCachedString65()), action, status, detail };
                    // UTF8Encoding(false) writes no byte-order mark, so appending to an existing
                    // file never puts one mid-file.
                    File.AppendAllText(file, string.Join(separator, fields.Select(Sanitize)) + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Up to 500 most recent records, newest first, split into fields.</summary>
        internal static string[][] ReadRecent(string folder)
        {
            lock (Gate)
            {
                string file = LogFile(folder);
                // A missing log yields an empty array rather than an exception.
                if (!File.Exists(file))
                    return new string[0][];
                // Reverse buffers every line so that Take keeps the last 500 written, newest
                // first.
                return File.ReadLines(file, Encoding.UTF8).Reverse().Take(500)
                    .Select(line => line.Split('\t')).ToArray();
            }
        }

        static string Sanitize(string value)
        {
            // Null becomes the string-table default before the replacements, so a null field is
            // still written.
            return (value ?? StringTable.GetCachedString38()).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    /// <summary>
    /// Write-ahead journal for every global Windows setting the app may change.
    /// Recovery restores an entry only while its intended value is still live,
    /// so an explicit user change wins over the old snapshot.
    /// </summary>
    sealed class RollbackJournal
    {
        static readonly XmlSerializer Format = new XmlSerializer(typeof(List<OptimizationRecord>));
        readonly string path;
        readonly List<OptimizationRecord> entries;

        /// <summary>
        /// Returns a copy, so callers can enumerate it while Add or Remove changes the list.
        /// </summary>
        internal OptimizationRecord[] Entries { get { return entries.ToArray(); } }

        internal RollbackJournal(string path)
        {
            this.path = path;
            // A missing file starts an empty journal; an existing file is deserialized whole, and
            // any deserializer exception escapes the constructor.
            using (FileStream stream = File.Exists(path) ? File.OpenRead(path) : null)
                entries = stream == null ? new List<OptimizationRecord>() : (List<OptimizationRecord>)Format.Deserialize(stream);
        }

        internal void Add(string key, string before, string after)
        {
            // Allows at most one entry per target: a second Add for the same key throws instead of
            // overwriting the saved Before value.
            if (entries.Any(e => e.Target == key))
                throw new InvalidOperationException(StringTable.GetCachedString0());
            OptimizationRecord record = new OptimizationRecord { Target = key, Before = before, After = after };
            entries.Add(record);
            // If saving fails, the record is taken back out so memory matches the file, then the
            // error is rethrown.
            try
            {
                Save();
            }
            catch
            {
                entries.Remove(record);
                throw;
            }
        }

        internal void Remove(string key)
        {
            // A key without an entry is a no-op.
            OptimizationRecord record = entries.FirstOrDefault(e => e.Target == key);
            if (record == null)
                return;
            entries.Remove(record);
            try
            {
                Save();
            }
            catch
            {
                // A failed save re-adds the record, at the end of the list rather than at its old
                // position.
                entries.Add(record);
                throw;
            }
        }

        /// <summary>
        /// Returns true with no conflict when the key has no entry, when the live value already
        /// equals Before, or when Before was written back and verified. Returns false with a
        /// conflict text when the live value is neither Before nor After; the entry is then dropped
        /// without any write.
        /// </summary>
        internal bool ResolveEntry(string key, Func<string> read, Action<string> write, out string conflict)
        {
            OptimizationRecord record = entries.FirstOrDefault(e => e.Target == key);
            conflict = null;
            if (record == null)
                return true;
            string current = read();
            // Example: Before "1", After "0", live "2". The live value matches neither, so it is
            // kept and only the journal entry is removed.
            if (current != record.After && current != record.Before)
            {
                conflict = StringTable.GetCachedString1() + record.Before + StringTable.GetCachedString2() + record.After
                    + StringTable.GetCachedString3() + current;
                Remove(key);
                return false;
            }
            // Writes Before only while the live value still equals After; when Before equals
            // After, nothing is written.
            if (current == record.After && current != record.Before)
            {
                write(record.Before);
                // A write that does not stick throws before Remove, so the entry stays for a later
                // attempt.
                if (read() != record.Before)
                    throw new IOException(StringTable.GetCachedString4());
            }
            Remove(key);
            return true;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Serializing into memory first means a serialization error happens before
            // RecordJournal.WriteAtomically touches the file.
            using (MemoryStream buffer = new MemoryStream())
            {
                Format.Serialize(buffer, entries);
                RecordJournal.WriteAtomically(path, buffer.ToArray(), null);
            }
        }
    }

    /// <summary>
    /// Keeps per-key state between Refresh calls. attempted marks keys already applied since they
    /// were last turned off. rollbackResults holds the last logged rollback outcome per key.
    /// recovered records that leftover journal entries were processed.
    /// </summary>
    sealed class OptimizationManager // SRP/DIP: Windows/services sit behind injected delegates; Refresh owns only polling and durable recovery.
    {
        /// <summary>
        /// Bit flags for SetOptions; All is 1 + 2 + 4.
        /// </summary>
        internal const int Power = 1, Search = 2, Captures = 4, All = 7;
        const string CapturePath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        const string CaptureValue = "HistoricalCaptureEnabled";
        internal const string Applied = "Применён", SearchStopped = "Индексатор уже остановлен";
        internal const string SearchPaused = "Индексатор уже на паузе", CaptureOff = "Фоновая запись уже отключена";
        internal const string CapturePolicyOff = "Фоновая запись уже отключена политикой Windows";
        readonly string folder;
        readonly Func<string, string> compatibility, read;
        readonly Action<string, string> write;
        readonly Func<bool> onMains;
        readonly HashSet<string> attempted = new HashSet<string>();
        readonly Dictionary<string, string> rollbackResults = new Dictionary<string, string>();
        RollbackJournal journal;
        int options;
        bool recovered;
        /// <summary>
        /// Volatile, so readers on other threads see the latest text Refresh wrote.
        /// </summary>
        volatile string powerStatus = StringTable.GetCachedString5(), searchStatus = StringTable.GetCachedString5(), captureStatus = StringTable.GetCachedString5();
        internal string PowerStatus { get { return powerStatus; } }
        internal string SearchStatus { get { return searchStatus; } }
        internal string CaptureStatus { get { return captureStatus; } }
        /// <summary>
        /// An unloaded journal counts as empty, and this check does not load it.
        /// </summary>
        internal bool HasPendingRollback { get { return journal != null && journal.Entries.Length != 0; } }

        internal OptimizationManager(string folder, Func<string, string> compatibility, Func<string, string> read,
            Action<string, string> write, Func<bool> onMains)
        {
            this.folder = folder;
            this.compatibility = compatibility;
            this.read = read;
            this.write = write;
            this.onMains = onMains;
        }

        /// <summary>The Windows-backed manager: the power plan, the indexer service and the capture value.</summary>
        internal OptimizationManager(string folder) : this(folder, CheckCompatibility, ReadCurrent, WriteValue, IsOnMains) { }

        internal void SetOptions(int value)
        {
            // Pairs with the Volatile.Read in Refresh, so options can change from another thread
            // between calls.
            Volatile.Write(ref options, value);
        }

        internal void WriteNote(string note)
        {
            AuditLog.Append(folder, StringTable.GetCachedString6(), note, StringTable.GetCachedString7());
        }

        /// <summary>
        /// A given detail replaces the code text entirely.
        /// </summary>
        internal void WriteResult(string action, uint code, string detail = null)
        {
            AuditLog.Append(folder, StringTable.GetCachedString6(), action,
                detail ?? StringTable.GetCachedString8() + code + StringTable.GetCachedString9());
        }

        internal RollbackJournal Journal
        {
            // Loaded lazily on first use. If loading throws, the field stays null and the next
            // access tries again.
            get { return journal ?? (journal = new RollbackJournal(Path.Combine(folder, StringTable.GetCachedString10()))); }
        }

        internal bool Refresh(bool enabled, Action<RollbackJournal> afterRecovery)
        {
            // Joins the three statuses into one snapshot; the return value reports whether any of
            // them changed during this call.
            string before = powerStatus + StringTable.GetCachedString11() + searchStatus + StringTable.GetCachedString11() + captureStatus;
            try
            {
                // Recovery resolves each key's leftover entry, then passes the journal to the
                // callback. If anything throws, recovered stays false and the next Refresh
                // retries.
                if (!recovered)
                {
                    foreach (string key in new[] { StringTable.GetCachedString12(), StringTable.GetCachedString13(), StringTable.GetCachedString14() })
                        Rollback(key);
                    afterRecovery(Journal);
                    recovered = true;
                }
                int selected = Volatile.Read(ref options);
                // When not on mains, the non-null blocked reason makes Apply roll the power plan
                // back instead of applying it.
                powerStatus = Apply(StringTable.GetCachedString12(), enabled, selected, Power, onMains() ? null : StringTable.GetCachedString15());
                searchStatus = Apply(StringTable.GetCachedString13(), enabled, selected, Search, null);
                captureStatus = Apply(StringTable.GetCachedString14(), enabled, selected, Captures, null);
            }
            catch (Exception ex)
            {
                // Any escaping exception sets all three statuses to the same error text.
                powerStatus = searchStatus = captureStatus = StringTable.GetCachedString16() + ex.GetBaseException().Message;
            }
            return before != powerStatus + StringTable.GetCachedString11() + searchStatus + StringTable.GetCachedString11() + captureStatus;
        }

        string Apply(string key, bool enabled, int selected, int flag, string blocked)
        {
            // Handles the off path: disabled, unselected or blocked. Clearing attempted lets the
            // key be applied again once conditions return.
            if (!enabled || (selected & flag) == 0 || blocked != null)
            {
                attempted.Remove(key);
                string restored = Rollback(key);
                // A conflict or rollback failure takes precedence over the generic status.
                if (restored != null)
                    return restored;
                // If the key is selected but off, this returns the blocked reason when enabled,
                // otherwise the default text. An unselected key gets its own text.
                if ((selected & flag) != 0)
                    return enabled ? StringTable.GetCachedString17() + blocked : StringTable.GetCachedString5();
                return StringTable.GetCachedString18();
            }
            // Already attempted: this only checks that the applied value is still live. If it
            // changed, the entry is resolved, and the key is not reapplied until attempted is
            // cleared.
            if (!attempted.Add(key))
            {
                try
                {
                    OptimizationRecord record = Journal.Entries.FirstOrDefault(e => e.Target == key);
                    if (record != null && read(key) != record.After)
                        return Rollback(key) ?? StringTable.GetCachedString19();
                }
                catch (Exception ex)
                {
                    return StringTable.GetCachedString20() + ex.GetBaseException().Message;
                }
                // Otherwise the previous status is kept, so an applied key is not rewritten on
                // every Refresh.
                return key == StringTable.GetCachedString12() ? powerStatus
                    : key == StringTable.GetCachedString13() ? searchStatus : captureStatus;
            }
            try
            {
                // An entry left unresolved blocks a new apply for that key.
                if (Journal.Entries.Any(e => e.Target == key))
                    return StringTable.GetCachedString21();
                string incompatible = compatibility(key);
                if (incompatible != null)
                    return incompatible;
                string current = read(key);
                // A stopped service counts as already off and is left alone without a journal
                // entry.
                if (key == StringTable.GetCachedString13() && current == ServiceControllerStatus.Stopped.ToString())
                    return StringTable.GetCachedString22();
                string target = key == StringTable.GetCachedString12() ? PowerPlanNative.HighPerformance.ToString()
                    : key == StringTable.GetCachedString13() ? StringTable.GetCachedString24() : StringTable.GetCachedString23();
                // Already at target, so nothing is journaled and a later rollback cannot touch a
                // value that was not changed here.
                if (current == target)
                    return key == StringTable.GetCachedString12() ? StringTable.GetCachedString27()
                        : key == StringTable.GetCachedString13() ? StringTable.GetCachedString26() : StringTable.GetCachedString25();
                // Clearing the last logged result makes the next rollback outcome for this key be
                // logged even if it repeats an earlier one.
                rollbackResults.Remove(key);
                // Journal before write: if the process ends after the write, the next recovery
                // finds the entry and restores the old value.
                Journal.Add(key, current, target);
                // A value that changed between the read and the journal save would make Before
                // stale, so this aborts; the catch then resolves the entry.
                if (read(key) != current)
                    throw new InvalidOperationException(StringTable.GetCachedString28());
                write(key, target);
                // A mismatch after writing throws into the catch below, which rolls back.
                if (read(key) != target)
                    throw new IOException(StringTable.GetCachedString29());
                AuditLog.Append(folder, StringTable.GetCachedString6(), ActionName(key),
                    StringTable.GetCachedString30() + current + StringTable.GetCachedString31() + target);
                return StringTable.GetCachedString32() + (key == StringTable.GetCachedString12() ? StringTable.GetCachedString35()
                    : key == StringTable.GetCachedString13() ? StringTable.GetCachedString34() : StringTable.GetCachedString33());
            }
            catch (Exception ex)
            {
                // Resolves whatever entry Add managed to save; a conflict or rollback error is
                // appended to the failure text.
                string restored = Rollback(key);
                return StringTable.GetCachedString36() + ex.GetBaseException().Message
                    + (restored == null ? StringTable.GetCachedString38() : StringTable.GetCachedString37() + restored);
            }
        }

        string Rollback(string key)
        {
            // Null tells Apply that there was nothing to restore, so it falls through to its own
            // status.
            if (!Journal.Entries.Any(e => e.Target == key))
                return null;
            try
            {
                string conflict;
                bool restored = Journal.ResolveEntry(key, () => read(key), value => write(key, value), out conflict);
                LogRollback(key, restored ? StringTable.GetCachedString39() : conflict);
                // Success is logged but returns null; a conflict returns its text.
                return restored ? null : conflict;
            }
            catch (Exception ex)
            {
                string failure = StringTable.GetCachedString40() + ex.GetBaseException().Message;
                LogRollback(key, failure);
                return failure;
            }
        }

        void LogRollback(string key, string result)
        {
            string last;
            // Identical consecutive outcomes for a key are logged once, so repeated Refresh calls
            // do not repeat audit lines.
            if (rollbackResults.TryGetValue(key, out last) && last == result)
                return;
            rollbackResults[key] = result;
            AuditLog.Append(folder, StringTable.GetCachedString6(), ActionName(key), result);
        }

        static string ActionName(string key)
        {
            if (key == StringTable.GetCachedString12())
                return StringTable.GetCachedString43();
            if (key == StringTable.GetCachedString13())
                return StringTable.GetCachedString42();
            return StringTable.GetCachedString41();
        }

        /// <summary>
        /// Returns null when the key may be changed, otherwise a reason. The power plan needs the
        /// high-performance scheme to exist. The service must be paused, stopped, or running and
        /// pausable. For the capture value, any policy value blocks the change, an int 0 with its
        /// own text. ReadCurrent's fallback marker also blocks it.
        /// </summary>
        static string CheckCompatibility(string key)
        {
            if (key == StringTable.GetCachedString12())
                return PowerPlanNative.GetPlanFriendlyName(PowerPlanNative.HighPerformance) != null ? null : StringTable.GetCachedString44();
            if (key == StringTable.GetCachedString13())
            {
                using (ServiceController service = new ServiceController(StringTable.GetCachedString45()))
                {
                    ServiceControllerStatus status = service.Status;
                    if (status == ServiceControllerStatus.Paused || status == ServiceControllerStatus.Stopped)
                        return null;
                    if (status != ServiceControllerStatus.Running)
                        return StringTable.GetCachedString46();
                    return service.CanPauseAndContinue ? null : StringTable.GetCachedString47();
                }
            }
            using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(StringTable.GetCachedString48()))
            {
                object value = policy == null ? null : policy.GetValue(StringTable.GetCachedString49());
                if (value is int && (int)value == 0)
                    return StringTable.GetCachedString50();
                if (value != null)
                    return StringTable.GetCachedString51();
            }
            return ReadCurrent(key) == StringTable.GetCachedString52() ? StringTable.GetCachedString53() : null;
        }

        /// <summary>
        /// Returns text so all three settings compare as strings: the active plan GUID, the service
        /// status enum name, or the DWORD as "0" or "1".
        /// </summary>
        static string ReadCurrent(string key)
        {
            if (key == StringTable.GetCachedString12())
                return PowerPlanNative.GetActivePlanGuid().ToString();
            if (key == StringTable.GetCachedString13())
                using (ServiceController service = new ServiceController(StringTable.GetCachedString45()))
                    return service.Status.ToString();
            using (RegistryKey capture = Registry.CurrentUser.OpenSubKey(StringTable.GetCachedString54()))
            {
                object value = capture == null ? null : capture.GetValue(StringTable.GetCachedString55());
                // A DWORD 1 gives "1"; a missing key, a string value or a DWORD 2 all give the
                // string-table marker.
                return value is int && ((int)value == 0 || (int)value == 1) ? value.ToString() : StringTable.GetCachedString52();
            }
        }

        static void WriteValue(string key, string value)
        {
            if (key == StringTable.GetCachedString12())
            {
                Guid plan;
                // Only a GUID naming an existing plan is activated.
                if (!Guid.TryParse(value, out plan) || PowerPlanNative.GetPlanFriendlyName(plan) == null)
                    throw new InvalidOperationException(StringTable.GetCachedString56());
                PowerPlanNative.SetActivePlan(plan);
                return;
            }
            if (key == StringTable.GetCachedString13())
            {
                using (ServiceController service = new ServiceController(StringTable.GetCachedString45()))
                {
                    if (!service.CanPauseAndContinue)
                        throw new InvalidOperationException(StringTable.GetCachedString57());
                    // Only two string-table states map to Pause or Continue; any other value
                    // throws before the service is touched.
                    if (value == StringTable.GetCachedString24())
                        service.Pause();
                    else if (value == StringTable.GetCachedString58())
                        service.Continue();
                    else
                        throw new InvalidOperationException(StringTable.GetCachedString59());
                    // The value is parsed back as a ServiceControllerStatus name. WaitForStatus
                    // throws if that state is not reached within four seconds.
                    service.WaitForStatus((ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), value), TimeSpan.FromSeconds(4));
                }
                return;
            }
            // Only two literal values are accepted, and the key must already hold an int value;
            // the key is never created here.
            if (value != StringTable.GetCachedString23() && value != StringTable.GetCachedString60())
                throw new InvalidOperationException(StringTable.GetCachedString61());
            using (RegistryKey capture = Registry.CurrentUser.OpenSubKey(StringTable.GetCachedString54(), true))
            {
                if (capture == null || !(capture.GetValue(StringTable.GetCachedString55()) is int))
                    throw new InvalidOperationException(StringTable.GetCachedString62());
                capture.SetValue(StringTable.GetCachedString55(), int.Parse(value), RegistryValueKind.DWord);
            }
        }

        static bool IsOnMains()
        {
            // An unknown line status counts as not on mains, which blocks the power-plan change.
            return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
        }
    }
}
