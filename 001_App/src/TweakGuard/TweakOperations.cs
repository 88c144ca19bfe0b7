/*
 * Applies, re-applies and rolls back recorded changes (OptimizationRecord items) by driving
 * RecordJournal.RunBatch with read and write callbacks, most of which go through an
 * ElevatedChannel that each call creates and disposes before it returns. One record at a time can
 * be queued in a deferred XML file when GameProcess.IsRunning reports true; ApplyDeferredOnStartup
 * later moves it onto its target, or writes the failure message back into the same file. Every
 * operation that writes the journal or the deferred file holds the static Gate lock, except
 * ApplyRecordsCore, which ApplyRecords calls while already holding it. Single-record methods stamp
 * a new batch id built from UTC ticks and a new GUID, and restores pass a belongs predicate that
 * picks out the journal entries concerned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    internal static class TweakOperations
    {
        /// <summary>
        /// Location of the single deferred-record file, under the user's local application data
        /// folder. HasDeferred treats the file's existence as the queue flag, and WriteDeferred
        /// creates the folder on first use.
        /// </summary>
        private static string DeferredPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    StringTable.LoadText606(), StringTable.aGe());
            }
        }

        /// <summary>True when a deferred change is queued.</summary>
        public static bool HasDeferred
        {
            get { return File.Exists(DeferredPath); }
        }

        /// <summary>True when there is an applied run to undo, online or deferred.</summary>
        public static bool HasRollback
        {
            // The deferred check runs first, and || short-circuits, so the journal is opened only
            // when no deferred file exists.
            get { return HasDeferred || RecordJournal.OpenDefault().HasChanges; }
        }

        /// <summary>
        /// Held across each whole operation, including every callback RunBatch makes, so two
        /// operations never interleave journal or deferred-file work. Monitor locks are re-entrant,
        /// so a callback on the same thread can still call back in.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Built once and shared by ReadDeferred and WriteDeferred. The deferred file holds exactly
        /// one serialized OptimizationRecord.
        /// </summary>
        private static readonly XmlSerializer DeferredSerializer =
            new XmlSerializer(typeof(OptimizationRecord));

        /// <summary>
        /// Rolls back the journal, then brings each tweak snapshot and each stored aGG or nN entry
        /// back to its target value, collecting failures rather than stopping on them. A final pass
        /// marks as failed any stored nU entry that nothing handled.
        /// </summary>
        public static TweakReport ApplyAll(Action<string, int, int> progress)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                // Starts false so that if the first Load throws, the finally block does not switch
                // the store on.
                bool guardEnabled = false;
                try
                {
                    // The store is disabled before its entries are read, so nothing acts on them
                    // while this method re-applies them; it is switched on again if it was on.
                    guardEnabled = TweakStore.Load().Enabled;
                    TweakStore.SetEnabled(false);
                    // Read from a fresh Load after disabling and frozen into an array. The final
                    // check further down reloads the store instead of using this array.
                    OptimizationRecord[] recorded = TweakStore.Load().Entries
                        .Select(GetRecord).ToArray();
                    // The deferred file is deleted before the journal rollback. The message is
                    // sent only when a file was actually removed.
                    if (ClearDeferred()) progress(StringTable.aGF(), 0, 0);

                    RecordJournal history = RecordJournal.OpenDefault();
                    TweakReport result = new TweakReport();

                    // Wraps the broker write so that every write during the rollback, and every
                    // direct write in the loop below, adds its Target to ChangedTweaks when the
                    // kind is nO, nU or TF.
                    Action<OptimizationRecord, string, string> write = delegate(OptimizationRecord item, string before, string after)
                    {
                        broker.WriteRecord(item, before, after);
                        if (item.Kind == StringTable.nO() || item.Kind == StringTable.nU() || item.Kind == StringTable.TF())
                        {
                            result.ChangedTweaks.Add(item.Target);
                        }
                    };
                    // An empty record list with rollback set to true. Cancellation never fires,
                    // failures go into result.Failed, and the last two arguments are null; other
                    // calls fill them with a batch id and a matching predicate. Here reads go
                    // through broker.RequestTweak.
                    history.RunBatch(new OptimizationRecord[0], true, delegate { return false; }, broker.RequestTweak, write, progress,
                        delegate(OptimizationRecord item) { result.Failed.Add(item); }, null, null);
                    // The nothing-to-do message is sent only when the store had no entries and the
                    // journal shows no changes after the rollback.
                    if (recorded.Length == 0 && !history.HasChanges) progress(StringTable.aGf(), 0, 0);

                    List<OptimizationRecord> saved = new List<OptimizationRecord>();
                    // Snapshots every tweak that FindTweakById still resolves. A snapshot that
                    // throws becomes a failed nU record keyed by the tweak id, and the loop
                    // carries on; a null snapshot is skipped without a message.
                    foreach (global::App.SettingDefinition job in global::App.TweakService.GetAllTweaks().Where(x => global::App.TweakService.FindTweakById(x.Id) != null))
                    {
                        try
                        {
                            OptimizationRecord state = global::App.TweakService.GetSnapshotRecord(job);
                            if (state != null) saved.Add(state);
                        }
                        catch (Exception ex)
                        {
                            result.Failed.Add(new OptimizationRecord { Kind = StringTable.nU(), Target = job.Id, Name = job.Name });
                            progress(job.Name + StringTable.GetCachedString856() + ex.Message, 0, 0);
                        }
                    }

                    // Snapshots are processed first, then the stored aGG and nN entries. Any item
                    // for which the journal already holds an equivalent is skipped without a
                    // message.
                    foreach (OptimizationRecord item in saved.Concat(recorded.Where(delegate(OptimizationRecord x) { return x.Kind == StringTable.aGG() || x.Kind == StringTable.nN(); })))
                    {
                        if (history.ContainsEquivalent(item)) continue;
                        try
                        {
                            if (item.Kind == StringTable.aGG())
                            {
                                // aGG items need their Scope to resolve to an existing file.
                                // Otherwise the item fails before anything is read.
                                string file = global::App.CrosshairUtilities.ResolveImagePath(item.Scope);
                                if (!File.Exists(file)) throw new InvalidOperationException(StringTable.aGg());

                                string current;
                                // A missing key leaves current null, and that null is still passed
                                // to EncodeValue for the comparison.
                                ProfileManager.ReadSettingsFile(file).TryGetValue(item.Target, out current);
                                string state = TweakRestorer.ReadObserved(item);

                                // Nothing is written when the observed state already matches the
                                // encoded file value. When it differs, it must equal After, and
                                // RestoreProfile is then asked to rewrite only that key, with a
                                // check that the observed state still equals After.
                                if (state != TweakStore.EncodeValue(current))
                                {
                                    if (state != item.After) throw new InvalidOperationException(StringTable.aGH());
                                    ProfileManager.RestoreProfile(item.Scope, new[] { item.Target }, delegate { return TweakRestorer.ReadObserved(item) == item.After; });
                                }
                            }
                            else
                            {
                                // Other kinds move from After back to Before, while TF moves from
                                // Before to After. Example: a TF item with Before "0" and After
                                // "1" that reads "0" is written to "1"; if it already reads "1",
                                // nothing is written.
                                string expected = GpuEntry.ReadRecord(item);
                                string to = item.Kind == StringTable.TF() ? item.After : item.Before;
                                string fromState = item.Kind == StringTable.TF() ? item.Before : item.After;
                                if (expected != to)
                                {
                                    // A value matching neither end makes the item fail instead of
                                    // being overwritten.
                                    if (expected != fromState) throw new InvalidOperationException(StringTable.aGh());
                                    // Goes through the wrapper, so the target is also added to
                                    // ChangedTweaks. The read-back on the next line confirms the
                                    // write took effect.
                                    write(item, expected, to);
                                    if (GpuEntry.ReadRecord(item) != to) throw new IOException(StringTable.aGI());
                                }
                            }

                            // Reached once the value is at its target, whether or not a write was
                            // needed. TF items run the tweak's Restore action, and the others are
                            // reapplied through TweakStore.ApplyRecord.
                            if (item.Kind == StringTable.TF())
                            {
                                global::App.TweakService.ApplyTweakAction(global::App.TweakService.FindTweakById(item.Target), item.Before, item.After, TweakAction.Restore);
                            }
                            else
                            {
                                TweakStore.ApplyRecord(item, true);
                            }
                            progress(item.Name + StringTable.aGi(), 0, 0);
                        }
                        catch (Exception ex)
                        {
                            result.Failed.Add(item);
                            progress(item.Name + StringTable.GetCachedString856() + ex.Message, 0, 0);
                        }
                    }

                    // Reloads the store and reports each nU entry that has no snapshot with the
                    // same Target and no journal equivalent. Such entries are marked failed
                    // without any attempt to apply them.
                    foreach (OptimizationRecord item in TweakStore.Load().Entries.Select(GetRecord)
                        .Where(delegate(OptimizationRecord x) { return x.Kind == StringTable.nU() && !saved.Any(delegate(OptimizationRecord y) { return y.Target == x.Target; }) && !history.ContainsEquivalent(x); }))
                    {
                        result.Failed.Add(item);
                        progress(item.Name + StringTable.aGJ(), 0, 0);
                    }

                    result.HasChanges = history.HasChanges;
                    return result;
                }
                finally
                {
                    // The store is turned back on only if it was on at the start. The broker is
                    // disposed on success and on failure.
                    if (guardEnabled) TweakStore.SetEnabled(true);
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs ApplyRecordsCore with the default journal, the broker's read and write,
        /// GameProcess.IsRunning as the defer test, and delegates over the deferred file.
        /// </summary>
        public static TweakReport ApplyRecords(IEnumerable<OptimizationRecord> records, bool rollback, Func<bool> cancelled, Action<string, int, int> progress)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                try
                {
                    RecordJournal history = RecordJournal.OpenDefault();

                    OptimizationRecord deferred = rollback ? ReadDeferred() : null;
                    string batch = history.LatestBatch;
                    // The batch to roll back is the journal's latest, unless the deferred record's
                    // batch compares ordinally equal or greater. A missing deferred batch counts
                    // as GetCachedString38's value. An ordinal compare ranks a null latest batch
                    // below any string.
                    if (deferred != null && StringComparer.Ordinal.Compare(deferred.Batch ?? StringTable.GetCachedString38(), batch) >= 0) batch = deferred.Batch ?? StringTable.GetCachedString38();
                    // The clear delegate deletes the deferred file only when its batch is the one
                    // being rolled back. && short-circuits, so ClearDeferred is not called
                    // otherwise.
                    return ApplyRecordsCore(history, records, rollback, cancelled, broker.RequestTweak, broker.WriteRecord, global::App.GameProcess.IsRunning,
                        delegate(OptimizationRecord item) { QueueDeferred(item); }, delegate { return deferred != null && (deferred.Batch ?? StringTable.GetCachedString38()) == batch && ClearDeferred(); }, progress, batch);
                }
                finally
                {
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs one record through RunBatch, with offlineSystem passed as the rollback flag, and
        /// returns the collected progress text. In that mode a journal entry must exist, looked up
        /// by scope and target for Zu and by id and scheme otherwise; the lookup serves only that
        /// check.
        /// </summary>
        internal static string ApplyRecord(OptimizationRecord item, bool offlineSystem)
        {
            // The broker is disposed before the lock is released, on every exit path.
            lock (Gate)
            using (ElevatedChannel broker = new ElevatedChannel())
            {
                RecordJournal history = RecordJournal.OpenDefault();
                OptimizationRecord entry = item.Kind == StringTable.Zu() ? history.FindScopedRecord(item.Scope, item.Target) : history.FindByIdAndScheme(item.Target, item.Scope);
                // Kind and Target must match exactly, but Scope is compared case-insensitively.
                Func<OptimizationRecord, bool> belongs = delegate(OptimizationRecord x) { return x.Kind == item.Kind && x.Target == item.Target && string.Equals(x.Scope, item.Scope, StringComparison.OrdinalIgnoreCase); };
                if (offlineSystem && entry == null) throw new InvalidOperationException(StringTable.aah());

                List<string> messages = new List<string>();
                bool failed = false;
                // Overwrites any batch id the caller's record already had. Reads go straight to
                // GpuEntry.ReadRecord, while writes go through the broker.
                item.Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
                history.RunBatch(new[] { item }, offlineSystem, delegate { return false; }, GpuEntry.ReadRecord, broker.WriteRecord,
                    delegate(string text, int _, int __) { messages.Add(text); },
                    delegate { failed = true; }, null, belongs);
                // A failure whose messages include GetCachedString73's text returns that text
                // alone instead of throwing.
                if (failed && messages.Any(delegate(string text) { return text.Contains(StringTable.GetCachedString73()); })) return StringTable.GetCachedString73();
                // A failure, or a run that produced no message at all, throws with every message
                // joined by newlines. An empty message list gives an empty exception message.
                if (failed || messages.Count == 0) throw new InvalidOperationException(String.Join(Environment.NewLine, messages));
                return String.Join(Environment.NewLine, messages);
            }
        }

        /// <summary>
        /// Returns the journal entries of the latest batch, treating a missing batch as
        /// GetCachedString38's value. The result is empty when the deferred batch sorts strictly
        /// after the latest journal batch; unlike ApplyRecords, equal batches still return the
        /// entries.
        /// </summary>
        internal static OptimizationRecord[] GetDeferredBatchEntries()
        {
            lock (Gate)
            {
                RecordJournal history = RecordJournal.OpenDefault();
                OptimizationRecord deferred = ReadDeferred();
                string batch = history.LatestBatch;
                if (deferred != null && StringComparer.Ordinal.Compare(deferred.Batch ?? StringTable.GetCachedString38(), batch) > 0) return new OptimizationRecord[0];
                return history.Entries.Where(delegate(OptimizationRecord x) { return (x.Batch ?? StringTable.GetCachedString38()) == batch; }).ToArray();
            }
        }

        /// <summary>
        /// A null state only reports the current value. GetCachedString1081 restores the earlier
        /// value. Any other state must pass ModuleControl.IsValidState and is then applied.
        /// </summary>
        internal static string ApplyValueChange(string state)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                try
                {
                    OptimizationRecord record = new OptimizationRecord { Kind = StringTable.GetCachedString364(), Target = StringTable.GetCachedString364(), Name = StringTable.LoadText390(), Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99()) };
                    RecordJournal history = RecordJournal.OpenDefault();
                    bool restore = state == StringTable.GetCachedString1081();
                    // Restoring with no matching journal entry returns the aGK message without
                    // reading or writing. The finally block still disposes the broker.
                    if (restore && !history.Entries.Any(delegate(OptimizationRecord x) { return x.Kind == record.Kind && x.Target == record.Target; })) return StringTable.aGK();

                    // Before is read through the broker on every path. The query path returns one
                    // of two messages depending on whether that value equals GetCachedString1044.
                    record.Before = broker.RequestTweak(record);
                    if (state == null) return record.Before == StringTable.GetCachedString1044() ? StringTable.aGL() : StringTable.aGk();
                    // Validation is skipped for a restore, whose state is the GetCachedString1081
                    // marker rather than a real value.
                    if (!restore && !global::App.ModuleControl.IsValidState(state)) throw new InvalidDataException(StringTable.aGl());
                    record.After = state;

                    List<string> results = new List<string>();
                    // No failure callback is passed, so the joined progress text is the only sign
                    // of a failed change.
                    history.RunBatch(new[] { record }, restore, delegate { return false; }, broker.RequestTweak, broker.WriteRecord,
                        delegate(string text, int _, int __) { results.Add(text); }, null, null,
                        delegate(OptimizationRecord x) { return x.Kind == record.Kind && x.Target == record.Target; });
                    return String.Join(Environment.NewLine, results);
                }
                finally
                {
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Records the active plan GUID as Before and the Balanced or HighPerformance GUID as
        /// After. A restore requires a matching journal entry and runs RunBatch in rollback mode,
        /// filtered by belongs.
        /// </summary>
        internal static string SetPowerPlan(bool restore, bool balanced = false)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                try
                {
                    RecordJournal history = RecordJournal.OpenDefault();
                    Func<OptimizationRecord, bool> belongs = delegate(OptimizationRecord x) { return x.Kind == StringTable.GetCachedString12() && x.Target == StringTable.LoadText375(); };
                    if (restore && !history.Entries.Any(belongs)) throw new InvalidOperationException(StringTable.aGM());

                    // The active plan is read and a new batch is stamped even on a restore. Before
                    // and After are GUID strings.
                    OptimizationRecord record = new OptimizationRecord { Kind = StringTable.GetCachedString12(), Target = StringTable.LoadText375(), Name = StringTable.aGm(),
                        Before = PowerPlanNative.GetActivePlanGuid().ToString(), After = (balanced ? PowerPlanNative.Balanced : PowerPlanNative.HighPerformance).ToString(),
                        Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99()) };
                    List<string> lines = new List<string>();
                    history.RunBatch(new[] { record }, restore, delegate { return false; }, GpuEntry.ReadRecord, broker.WriteRecord,
                        delegate(string text, int _, int __) { lines.Add(text); }, null, null, belongs);
                    return String.Join(Environment.NewLine, lines);
                }
                finally
                {
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Matching journal entries are found with MainForm.IsSameRecord. A restore with none
        /// throws before anything is written.
        /// </summary>
        internal static string ApplyTweak(OptimizationRecord entry, bool restore)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                try
                {
                    RecordJournal history = RecordJournal.OpenDefault();
                    Func<OptimizationRecord, bool> belongs = delegate(OptimizationRecord x) { return global::App.MainForm.IsSameRecord(x, entry); };
                    if (restore && !history.Entries.Any(belongs)) throw new InvalidOperationException(StringTable.aGN());
                    // Only an apply gets a new batch id, so a restore keeps the entry's existing
                    // batch.
                    if (!restore) entry.Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
                    List<string> results = new List<string>();
                    history.RunBatch(new[] { entry }, restore, delegate { return false; }, GpuEntry.ReadRecord, broker.WriteRecord,
                        delegate(string text, int _, int __) { results.Add(text); }, null, null, belongs);
                    return String.Join(Environment.NewLine, results);
                }
                finally
                {
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Matches na entries with the same Target and Identity. As with ApplyTweak, only an apply
        /// gets a new batch id.
        /// </summary>
        internal static string ApplyTask(OptimizationRecord task, bool restore)
        {
            lock (Gate)
            {
                ElevatedChannel broker = new ElevatedChannel();
                try
                {
                    RecordJournal history = RecordJournal.OpenDefault();
                    Func<OptimizationRecord, bool> belongs = delegate(OptimizationRecord x) { return x.Kind == StringTable.na() && x.Target == task.Target && x.Identity == task.Identity; };
                    if (restore && !history.Entries.Any(belongs)) throw new InvalidOperationException(StringTable.aGn());
                    if (!restore) task.Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
                    List<string> results = new List<string>();
                    history.RunBatch(new[] { task }, restore, delegate { return false; }, GpuEntry.ReadRecord, broker.WriteRecord,
                        delegate(string text, int _, int __) { results.Add(text); }, null, null, belongs);
                    return String.Join(Environment.NewLine, results);
                }
                finally
                {
                    broker.Dispose();
                }
            }
        }

        /// <summary>
        /// Carries out one outcome on a channel owned by the caller, which this method never
        /// disposes. A null Record throws before the lock is taken, with outcome.Reason or a
        /// default message.
        /// </summary>
        internal static string ExecuteRequest(TweakOutcome outcome, ElevatedChannel channel)
        {
            OptimizationRecord item = outcome.Record;
            if (item == null) throw new InvalidOperationException(outcome.Reason ?? StringTable.LoadText714());
            lock (Gate)
            {
                RecordJournal history = RecordJournal.OpenDefault();
                bool restore = outcome.Action == TweakAction.Restore;
                Func<OptimizationRecord, bool> belongs = delegate(OptimizationRecord x) { return x.Kind == item.Kind && x.Target == item.Target && String.Equals(x.Scope, item.Scope, StringComparison.OrdinalIgnoreCase); };
                // A restore of a non-TF item expects After and moves to Before. Every other case,
                // including any TF item, expects Before and moves to After. Example: a non-TF
                // restore with Before "a" and After "b" must currently read "b".
                string expected = restore && item.Kind != StringTable.TF() ? item.After : item.Before;
                string to = restore && item.Kind != StringTable.TF() ? item.Before : item.After;

                // The precondition is checked before any write, so a mismatch leaves everything
                // untouched.
                if (GpuEntry.ReadRecord(item) != expected) throw new InvalidOperationException(StringTable.aGO());

                try
                {
                    // TF items and all restores are written directly on the channel and verified
                    // by reading back. The journal cleanup then depends on the kind: TF removes nO
                    // entries for the target, Zu moves the key into the store, and others remove
                    // entries matching belongs.
                    if (item.Kind == StringTable.TF() || restore)
                    {
                        channel.WriteRecord(item, expected, to);
                        if (GpuEntry.ReadRecord(item) != to) throw new IOException(StringTable.aGo());
                        if (item.Kind == StringTable.TF())
                        {
                            global::App.TweakService.ApplyTweakAction(outcome.Tweak, expected, to, outcome.Action);
                            history.RemoveWhere(delegate(OptimizationRecord x) { return x.Kind == StringTable.nO() && x.Target == item.Target; });
                        }
                        else if (item.Kind == StringTable.Zu())
                        {
                            history.RemoveKeyFromTarget(item.Scope, item.Target);
                            TweakStore.AddRecord(item.Scope, item.Target);
                        }
                        else
                        {
                            history.RemoveWhere(belongs);
                        }
                    }
                    else
                    {
                        // A non-TF apply goes through RunBatch with a new batch and the same
                        // failure handling as ApplyRecord. A Zu key is added to the store only
                        // after success.
                        List<string> messages = new List<string>();
                        bool failed = false;
                        item.Batch = DateTime.UtcNow.Ticks.ToString(StringTable.aGj()) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
                        history.RunBatch(new[] { item }, false, delegate { return false; }, GpuEntry.ReadRecord, channel.WriteRecord,
                            delegate(string text, int _, int __) { messages.Add(text); }, delegate(OptimizationRecord failedItem) { failed = true; }, null, null);
                        if (failed && messages.Any(delegate(string text) { return text.Contains(StringTable.GetCachedString73()); })) return StringTable.GetCachedString73();
                        if (failed) throw new InvalidOperationException(String.Join(Environment.NewLine, messages));
                        if (item.Kind == StringTable.Zu())
                        {
                            TweakStore.AddRecord(item.Scope, item.Target);
                        }
                    }
                }
                catch (ProfileException ex)
                {
                    if (ex.Message.Contains(StringTable.GetCachedString73())) return StringTable.GetCachedString73();
                    throw;
                }
                return restore ? StringTable.aGQ() : outcome.Action == TweakAction.Disable ? StringTable.aGp() : StringTable.aGP();
            }
        }

        /// <summary>
        /// Takes every dependency as a parameter and holds no lock itself. ApplyRecords calls it
        /// while holding Gate. Rollback mode clears a matching deferred record, then rolls back the
        /// given batch.
        /// </summary>
        internal static TweakReport ApplyRecordsCore(RecordJournal journal, IEnumerable<OptimizationRecord> records, bool rollback, Func<bool> cancelled, Func<OptimizationRecord, string> read, Action<OptimizationRecord, string, string> write, Func<bool> shouldDefer, Action<OptimizationRecord> queueDeferred, Func<bool> clearDeferred, Action<string, int, int> progress, string batch = null)
        {
            TweakReport result = new TweakReport();
            if (rollback)
            {
                if (clearDeferred()) progress(StringTable.aGF(), 0, 0);
                journal.RunBatch(new OptimizationRecord[0], true, cancelled, read, write, progress, null, batch, null);
            }
            else
            {
                OptimizationRecord[] items = records.ToArray();
                // The only batch id formatted with InvariantCulture. It is shared by every item
                // that arrives without a batch, so one call forms one batch; the caller's records
                // are changed in place.
                string batchId = DateTime.UtcNow.Ticks.ToString(StringTable.aGj(), CultureInfo.InvariantCulture) + StringTable.YT() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
                foreach (OptimizationRecord item in items) { if (item.Batch == null) item.Batch = batchId; }
                for (int index = 0; index < items.Length; index++)
                {
                    // Checked before each item. Cancelling before the third of five items reports
                    // 2 of 5 and skips the rest.
                    if (cancelled()) { progress(StringTable.aFQ(), index, items.Length); break; }
                    OptimizationRecord item = items[index];
                    // Xe items are queued rather than applied while shouldDefer returns true, and
                    // shouldDefer is called afresh for each such item. A queueing failure marks
                    // only that item failed.
                    if (item.Kind == StringTable.Xe() && shouldDefer()) { try { queueDeferred(item); progress(item.Name + StringTable.aGq(), index + 1, items.Length); } catch (Exception ex) { result.Failed.Add(item); progress(item.Name + StringTable.aGR() + ex.Message, index + 1, items.Length); } }
                    else
                    {
                        // Declared inside the loop so each progress delegate captures its own
                        // count. The for-loop index is a single variable shared by all iterations.
                        int done = index + 1;
                        // Each item is its own RunBatch call with a never-cancel delegate, so
                        // cancellation takes effect only between items.
                        journal.RunBatch(new[] { item }, false,
                            delegate { return false; }, read, write, delegate(string text, int _, int __) { progress(text, done, items.Length); }, result.Failed.Add, null, null);
                    }
                }
            }
            result.HasChanges = journal.HasChanges;
            return result;
        }

        /// <summary>
        /// Only one deferred record can exist. An unfailed record with the same Target, Before and
        /// After makes this call do nothing, and any other unfailed record throws aGr. A failed
        /// record, or none, is overwritten. Kind is not compared.
        /// </summary>
        private static void QueueDeferred(OptimizationRecord record)
        {
            OptimizationRecord existing = ReadDeferred();
            if (existing != null && existing.Failure == null)
            {
                if (existing.Target == record.Target
                    && existing.Before == record.Before && existing.After == record.After) return;
                throw new InvalidOperationException(StringTable.aGr());
            }
            WriteDeferred(record);
        }

        /// <summary>
        /// Returns whether a file existed and was deleted, which lets callers send a message only
        /// when something was cleared.
        /// </summary>
        private static bool ClearDeferred()
        {
            if (!HasDeferred) return false;
            File.Delete(DeferredPath);
            return true;
        }

        /// <summary>
        /// Returns null when no file exists. Deserialization errors propagate to the caller.
        /// </summary>
        private static OptimizationRecord ReadDeferred()
        {
            if (!HasDeferred) return null;
            using (FileStream stream = File.OpenRead(DeferredPath))
            {
                return (OptimizationRecord)DeferredSerializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Serialization finishes in memory before anything is written, so the file is never
        /// written from a partially serialized stream.
        /// </summary>
        private static void WriteDeferred(OptimizationRecord record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DeferredPath));
            using (MemoryStream stream = new MemoryStream())
            {
                DeferredSerializer.Serialize(stream, record);
                RecordJournal.WriteAtomically(DeferredPath, stream.ToArray(), null);
            }
        }

        internal static string ApplyDeferredOnStartup()
        {
            // TryEnter with no timeout returns at once. When another thread holds Gate, this
            // startup attempt just returns null and does nothing.
            if (!Monitor.TryEnter(Gate)) return null;
            try
            {
                OptimizationRecord record = ReadDeferred();
                // A failed record is never retried automatically. GameProcess.IsRunning() returning true also
                // postpones it.
                if (record == null || record.Failure != null || global::App.GameProcess.IsRunning()) return null;
                try
                {
                    // Only Xe records are handled here. Any other kind throws aGS and is stored as
                    // the record's failure.
                    if (record.Kind == StringTable.Xe())
                    {
                        // The install path is checked against the record's Target before anything
                        // is moved.
                        Install.VerifyInstallPath(global::App.AppSettings.Load().ConfigPath, StringTable.LoadText511(), record.Target);
                        // Moves the record onto the value read now. A non-null result is a
                        // compensation record that must itself be journaled.
                        OptimizationRecord compensation = GpuEntry.MoveOnto(record, GpuEntry.ReadRecord(record));
                        string message = StringTable.aGs();
                        if (compensation != null)
                        {
                            // The compensation shares the deferred record's batch id. It is
                            // written through GpuEntry.WriteRecord directly, not a broker, and
                            // message keeps the last progress text.
                            compensation.Batch = record.Batch;
                            bool failed = false;
                            RecordJournal.OpenDefault().RunBatch(new[] { compensation }, false,
                                delegate { return false; },
                                GpuEntry.ReadRecord, GpuEntry.WriteRecord, delegate(string text, int _, int __) { message = text; },
                                delegate { failed = true; }, null, null);
                            if (failed) throw new InvalidOperationException(message);
                        }
                        // The deferred file is deleted only after the move, and any compensation,
                        // succeeded.
                        ClearDeferred();
                        return message;
                    }

                    throw new InvalidDataException(StringTable.aGS());
                }
                catch (Exception ex)
                {
                    record.Failure = ex.Message;
                    WriteDeferred(record);
                    return StringTable.aGT() + ex.Message;
                }
            }
            finally
            {
                Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Reads the file without taking Gate. Returns null when nothing is queued, and otherwise a
        /// failure uses the same aGT prefix that ApplyDeferredOnStartup returns.
        /// </summary>
        internal static string GetDeferredStatus()
        {
            OptimizationRecord record = ReadDeferred();
            if (record != null)
            {
                if (record.Failure != null) return StringTable.aGT() + record.Failure;
                return StringTable.aGt();
            }
            return null;
        }

        /// <summary>True when a deferred change is queued and has not failed.</summary>
        internal static bool HasSucceededDeferred()
        {
            // Like GetDeferredStatus, this reads the file without taking Gate.
            OptimizationRecord record = ReadDeferred();
            return record != null && record.Failure == null;
        }

        private static OptimizationRecord GetRecord(TweakGuardEntry entry)
        {
            return entry.Record;
        }
    }
}
