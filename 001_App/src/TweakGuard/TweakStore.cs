/*
 * Keeps the saved guard data: an XML file of entries, each holding an optimization record, a
 * Revision id, the version it was recorded under and whether it matched at the last scan. Every
 * read and write goes through Access. Access holds a per-user named mutex while it loads the file,
 * runs a callback on the data and, when asked, saves the result atomically. The apply and remove
 * methods turn applied or reverted tweaks into records and add or drop entries through
 * UpdateRecords. WriteReport merges a scan's results back and appends to a log file, while
 * EncodeValue and DecodeValue convert values to and from the stored form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using App;
using App.Text;
using Localization = App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    internal static class TweakStore
    {
        /// <summary>
        /// Returns a snapshot read under the lock. Changes made to it are not saved, except through
        /// WriteReport, which copies them onto a fresh load by Revision.
        /// </summary>
        public static TweakGuardData Load()
        {
            return Access<TweakGuardData>(data => data, false);
        }

        public static void SetEnabled(bool enabled)
        {
            Access<object>(delegate(TweakGuardData data)
            {
                data.Enabled = enabled;
                return null;
            }, true);
        }

        /// <summary>
        /// Serializes all access to the data file across processes for the current user, since the
        /// mutex name includes the user's SID. A wait longer than 6000 milliseconds throws
        /// TimeoutException. An AbandonedMutexException means a previous holder exited without
        /// releasing the mutex; the wait has still acquired it, so the work carries on.
        /// </summary>
        private static T Access<T>(Func<TweakGuardData, T> action, bool save)
        {
            using (Mutex namedMutex = new Mutex(false, Localization.StringTable.aHb() + GpuEntry.CurrentUserSid()))
            {
                try
                {
                    if (!namedMutex.WaitOne(6000))
                    {
                        throw new TimeoutException(Localization.StringTable.aHC());
                    }
                }
                catch (AbandonedMutexException)
                {
                    // ignored
                }
                try
                {
                    TweakGuardData tweakGuardData;
                    using (FileStream fileStream = File.Exists(FilePath) ? File.OpenRead(FilePath) : null)
                    {
                        // With no file yet, the starting data comes from
                        // TweakService.LoadTweakGuardData.
                        tweakGuardData = fileStream == null ? TweakService.LoadTweakGuardData() : (TweakGuardData)Serializer.Deserialize(fileStream);
                    }
                    T result = action(tweakGuardData);
                    if (save)
                    {
                        // The data is serialized into memory first and then handed whole to
                        // RecordJournal.WriteAtomically, so a serializer exception leaves the file
                        // untouched.
                        Directory.CreateDirectory(Folder);
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            Serializer.Serialize(memoryStream, tweakGuardData);
                            RecordJournal.WriteAtomically(FilePath, memoryStream.ToArray(), null);
                        }
                    }
                    return result;
                }
                finally
                {
                    // Released in finally, so a throwing callback still frees the mutex for other
                    // processes.
                    namedMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Two records describe the same setting when Kind matches exactly and Target and Scope
        /// match ignoring case; a null Scope is compared as GetCachedString38().
        /// </summary>
        internal static bool IsSameRecord(OptimizationRecord first, OptimizationRecord second)
        {
            return first.Kind == second.Kind && string.Equals(first.Target, second.Target, StringComparison.OrdinalIgnoreCase) && string.Equals(first.Scope ?? Localization.StringTable.GetCachedString38(), second.Scope ?? Localization.StringTable.GetCachedString38(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds or removes entries for a batch of records inside one locked update. The enumerable
        /// is copied to an array once, so a lazy query runs a single time. Versions are detected
        /// only when adding, and only for the first record's kind; callers pass either one record
        /// or records of a single kind. All exceptions are swallowed, so tracking never interrupts
        /// the operation that triggered it.
        /// </summary>
        private static void UpdateRecords(IEnumerable<OptimizationRecord> records, bool remove)
        {
            if (Suppressed)
            {
                return;
            }
            OptimizationRecord[] items = System.Linq.Enumerable.ToArray(records);
            if (items.Length == 0)
            {
                return;
            }
            VersionInfo versions = remove ? null : VersionInfo.Detect(items[0].Kind);
            try
            {
                Access<object>(delegate(TweakGuardData data)
                {
                    for (int index = 0; index < items.Length; index++)
                    {
                        OptimizationRecord item = items[index];
                        // When adding, a record whose Before equals After changed nothing and is
                        // skipped; when removing, every record is dropped. An added record first
                        // replaces any entry for the same setting, then gets a new Revision and
                        // starts as matched.
                        if (remove || !(item.Before == item.After))
                        {
                            data.Entries.RemoveAll(entry => IsSameRecord(item, entry.Record));
                            if (!remove)
                            {
                                data.Entries.Add(new TweakGuardEntry
                                {
                                    Record = item,
                                    Revision = Guid.NewGuid().ToString(Localization.StringTable.GetCachedString99()),
                                    Matched = true,
                                    Version = versions.GetVersion(item)
                                });
                            }
                        }
                    }
                    return null;
                }, true);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public static void ApplyRecord(OptimizationRecord record, bool remove)
        {
            UpdateRecords(new OptimizationRecord[]
            {
                record
            }, remove);
        }

        /// <summary>
        /// Builds one aGG() record per key by comparing that key's value in the before and after
        /// dictionaries; a key missing on either side is encoded from null. Scope is the full path,
        /// so IsSameRecord and RemovePathRecords compare the same form.
        /// </summary>
        public static void ApplyFileChanges(string path, Dictionary<string, string> before, Dictionary<string, string> after, IEnumerable<string> keys, bool remove)
        {
            if (Suppressed)
            {
                return;
            }
            UpdateRecords(System.Linq.Enumerable.Select(keys, delegate(string key)
            {
                string beforeValue;
                before.TryGetValue(key, out beforeValue);
                string afterValue;
                after.TryGetValue(key, out afterValue);
                return new OptimizationRecord
                {
                    Kind = Localization.StringTable.aGG(),
                    Target = key,
                    Scope = Path.GetFullPath(path),
                    Name = Localization.StringTable.aLK() + key,
                    Before = EncodeValue(beforeValue),
                    After = EncodeValue(afterValue)
                };
            }), remove);
        }

        /// <summary>
        /// Drops every aGG() entry whose Scope equals the full form of path, ignoring case. The
        /// entries are read in one locked access and removed in a second.
        /// </summary>
        public static void RemovePathRecords(string path)
        {
            if (Suppressed)
            {
                return;
            }
            try
            {
                UpdateRecords(Load().Entries
                    .Where(entry => entry.Record.Kind == Localization.StringTable.aGG() && string.Equals(entry.Record.Scope, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    .Select(entry => entry.Record), true);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Removes any entry of the aGG() kind with this scope and target; only Kind, Target and
        /// Scope take part in IsSameRecord.
        /// </summary>
        internal static void AddRecord(string scope, string target)
        {
            UpdateRecords(new OptimizationRecord[]
            {
                new OptimizationRecord
                {
                    Kind = Localization.StringTable.aGG(),
                    Scope = scope,
                    Target = target
                }
            }, true);
        }

        /// <summary>
        /// Turns an applied tweak into guard entries according to its kind. nO() records are stored
        /// as nU() records carrying only Target, Name, Before and After, and nN() records are
        /// stored unchanged. Xe() records describe a whole file: Target is the path, Identity lists
        /// the changed keys separated by '|', and Before and After are file contents parsed into
        /// settings. Other kinds are ignored.
        /// </summary>
        public static void ApplyTweak(OptimizationRecord record, bool remove)
        {
            if (Suppressed)
            {
                return;
            }
            try
            {
                if (record.Kind == Localization.StringTable.nO())
                {
                    ApplyRecord(new OptimizationRecord
                    {
                        Kind = Localization.StringTable.nU(),
                        Target = record.Target,
                        Name = record.Name,
                        Before = record.Before,
                        After = record.After
                    }, remove);
                }
                else if (record.Kind == Localization.StringTable.nN())
                {
                    ApplyRecord(record, remove);
                }
                else if (record.Kind == Localization.StringTable.Xe())
                {
                    IEnumerable<string> enumerable = (record.Identity ?? Localization.StringTable.GetCachedString38()).Split(new[]
                    {
                        '|'
                    }, StringSplitOptions.RemoveEmptyEntries);
                    ApplyFileChanges(record.Target, ProfileManager.ParseSettings(GpuEntry.SplitLines(record.Before)), ProfileManager.ParseSettings(GpuEntry.SplitLines(record.After)), enumerable, remove);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Keeps null distinct from any string: null maps to GetCachedString38(), and any other
        /// value maps to the Tm() prefix followed by its UTF-8 bytes in Base64.
        /// </summary>
        internal static string EncodeValue(string value)
        {
            if (value == null)
            {
                return Localization.StringTable.GetCachedString38();
            }
            return Localization.StringTable.Tm() + Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Turns a stored value into readable text. An empty value gives abd(), and aGG() values
        /// are Base64-decoded after their first character. nU() values are parsed by
        /// GpuEntry.ParseState. For other kinds, nL() is shown as afJ() and anything else is
        /// returned unchanged.
        /// </summary>
        internal static string DecodeValue(OptimizationRecord record, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Localization.StringTable.abd();
            }
            if (record.Kind == Localization.StringTable.aGG())
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(1)));
            }
            if (record.Kind == Localization.StringTable.nU())
            {
                return GpuEntry.ParseState(value).AsText();
            }
            if (!(value == Localization.StringTable.nL()))
            {
                return value;
            }
            return Localization.StringTable.afJ();
        }

        /// <summary>
        /// Saves a scan result. Only Version and Matched are copied onto the entries found by
        /// Revision in a fresh load, so entries added or removed during the scan stay as they are
        /// now. report.Data is then pointed at the saved data.
        /// </summary>
        internal static void WriteReport(TweakScanReport report, string reason)
        {
            Access<object>(delegate(TweakGuardData data)
            {
                foreach (TweakGuardEntry entry in report.Data.Entries)
                {
                    TweakGuardEntry tweakGuardEntry = data.Entries.FirstOrDefault(candidate => candidate.Revision == entry.Revision);
                    if (tweakGuardEntry != null)
                    {
                        tweakGuardEntry.Version = entry.Version;
                        tweakGuardEntry.Matched = entry.Matched;
                    }
                }
                data.LastCheck = DateTime.Now;
                data.Reason = reason;
                data.Summary = report.Data.Summary;
                data.WindowsVersion = report.Data.WindowsVersion;
                data.DriverVersion = report.Data.DriverVersion;
                data.RustVersion = report.Data.RustVersion;
                report.Data = data;
                return null;
            }, true);
            // After the lock is released, two kinds of lines are appended to the log file in
            // Folder: one header line with the time, reason and summary, and one line per finding
            // with its name and status.
            File.AppendAllLines(Path.Combine(Folder, Localization.StringTable.aHc()), new string[]
            {
                DateTime.Now.ToString(Localization.StringTable.Tm()) + Localization.StringTable.of() + reason + Localization.StringTable.GetCachedString37() + report.Data.Summary
            }.Concat(System.Linq.Enumerable.Select(report.Findings, (TweakFinding finding) => finding.Entry.Record.Name + Localization.StringTable.GetCachedString37() + finding.Status)), Encoding.UTF8);
        }

        /// <summary>
        /// When true, every record-tracking method returns without touching the store; Load,
        /// SetEnabled and WriteReport still work.
        /// </summary>
        public static bool Suppressed;

        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.StringTable.LoadText606());

        private static readonly string FilePath = Path.Combine(Folder, Localization.StringTable.aHD());

        /// <summary>
        /// One serializer is built once and reused for every load and save.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TweakGuardData));
    }
}
