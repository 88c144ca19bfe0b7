/*
 * Detects and undoes drift in recorded optimizations. Check loads the guarded entries from
 * TweakStore, reads each record's live value through ReadObserved, and flags every entry that no
 * longer equals its recorded After value. ShouldRestore picks the flagged entries that are put
 * back automatically after the version tied to their kind changes, and Restore rewrites them one
 * at a time through a shared ElevatedChannel. RunRestore wraps each attempt and turns exceptions
 * into a finding status, and RecheckFindings retries the still-restorable findings of an earlier
 * report. Both scans end with TweakStore.WriteReport, which saves the updated entries and summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App;
using App.Text;
using Localization = App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    internal static class TweakRestorer
    {
        /// <summary>
        /// Decides whether a drifted entry is put back automatically. All of these must hold: the
        /// guard is enabled, the record's kind is restorable, the entry matched its After value at
        /// the previous scan, the stored and current versions are both known and differ, and the
        /// live value is exactly the recorded Before value. Example: stored version A, current B,
        /// Before x, After y. A live value of x returns true, while a live value of z returns false
        /// because something other than a plain reset changed it.
        /// </summary>
        internal static bool ShouldRestore(TweakGuardEntry entry, string version, string actual, bool enabled, bool restorable)
        {
            if (!enabled || !restorable || !entry.Matched || string.IsNullOrEmpty(entry.Version) || string.IsNullOrEmpty(version) || entry.Version == version)
            {
                return false;
            }
            return actual == entry.Record.Before && actual != entry.Record.After;
        }

        /// <summary>
        /// A record counts as restorable in three cases. Its kind is nU() and TweakService still
        /// finds the setting with no status reason. Its kind is nN(). Or its kind is aGG() and some
        /// available built-in profile defines its Target key. Every other kind yields false.
        /// </summary>
        private static bool IsRestorable(OptimizationRecord record)
        {
            if (record.Kind == Localization.StringTable.nU())
            {
                SettingDefinition setting = TweakService.FindTweakById(record.Target);
                return setting != null && TweakService.GetStatusReason(setting) == null;
            }
            if (record.Kind == Localization.StringTable.nN())
            {
                return true;
            }
            return !(record.Kind != Localization.StringTable.aGG()) && ProfileManager.GetBuiltInProfiles().Any((MetadataRecord profile) => profile.Available && profile.Values.ContainsKey(record.Target));
        }

        /// <summary>
        /// Reads the value a record has on the system now, in the same encoding as its Before and
        /// After strings, so the two can be compared directly. Unknown kinds throw
        /// InvalidDataException.
        /// </summary>
        internal static string ReadObserved(OptimizationRecord record)
        {
            if (record.Kind == Localization.StringTable.nU())
            {
                return TweakService.ReadOptimizedValue(record);
            }
            if (record.Kind == Localization.StringTable.nN())
            {
                return NvApiSession.ApplyRecord(record, null, null);
            }
            if (record.Kind != Localization.StringTable.aGG())
            {
                throw new InvalidDataException(Localization.StringTable.aHF());
            }
            // For the aGG() kind the settings file is read only while the game process is not
            // running and the file at Scope exists. Otherwise this throws, and Check turns the
            // exception into an error finding.
            if (App.GameProcess.IsRunning())
            {
                throw new InvalidOperationException(Localization.StringTable.aHf());
            }
            if (!File.Exists(record.Scope))
            {
                throw new FileNotFoundException(Localization.StringTable.aHG());
            }
            // A missing key leaves text null, which EncodeValue turns into GetCachedString38()
            // rather than the prefixed Base64 form.
            string text;
            ProfileManager.ReadSettingsFile(record.Scope).TryGetValue(record.Target, out text);
            return TweakStore.EncodeValue(text);
        }

        /// <summary>
        /// Writes record.After back, but only if the live value still equals observed, the value
        /// seen when the finding was made. It throws on a mismatch, or when the value read
        /// afterwards is not After, so callers learn of failure only through exceptions.
        /// </summary>
        internal static void Restore(OptimizationRecord record, string observed, ElevatedChannel channel)
        {
            // For the aGG() kind the install path is checked against the configured path before
            // anything is read.
            if (record.Kind == Localization.StringTable.aGG())
            {
                Install.VerifyInstallPath(AppSettings.Load().ConfigPath, Localization.StringTable.LoadText511(), record.Scope);
            }
            if (TweakRestorer.ReadObserved(record) != observed)
            {
                throw new InvalidOperationException(Localization.StringTable.aEh());
            }
            if (record.Kind == Localization.StringTable.aGG())
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                string text = TweakStore.DecodeValue(record, record.After);
                // Rejects the write when there is no After value, when Target (or
                // GetCachedString38() for null) fails the aHg() pattern, or when the decoded text
                // holds a double quote, carriage return, line feed or NUL character.
                if (string.IsNullOrEmpty(record.After) || !Regex.IsMatch(record.Target ?? Localization.StringTable.GetCachedString38(), Localization.StringTable.aHg()) || text.IndexOfAny(new[]
                {
                    '"',
                    '\r',
                    '\n',
                    '\0'
                }) >= 0)
                {
                    throw new InvalidOperationException(Localization.StringTable.aHH());
                }
                dictionary[record.Target] = text;
                // Only the one Target key is written. The callback repeats the install-path check
                // and the observed-value comparison, and its result is passed to ApplyChecked.
                ProfileManager.ApplyChecked(record.Scope, dictionary, delegate
                {
                    Install.VerifyInstallPath(AppSettings.Load().ConfigPath, Localization.StringTable.LoadText511(), record.Scope);
                    return TweakRestorer.ReadObserved(record) == observed;
                });
            }
            else
            {
                // Other kinds go through the elevated channel as a copy of the record whose Before
                // is the observed value, so the write is described as going from the live value to
                // After.
                channel.WriteRecord(new OptimizationRecord
                {
                    Kind = record.Kind,
                    Name = record.Name,
                    Target = record.Target,
                    Scope = record.Scope,
                    Identity = record.Identity,
                    Before = observed,
                    After = record.After
                }, observed, record.After);
            }
            // Reading again confirms the write took effect; a restore that ran without error but
            // left a different value still fails.
            if (TweakRestorer.ReadObserved(record) != record.After)
            {
                throw new InvalidOperationException(Localization.StringTable.aHh());
            }
        }

        /// <summary>
        /// Scans every guarded entry and restores the eligible ones. It returns null without
        /// writing anything when an automatic scan finds the guard disabled, or when reason equals
        /// aHI() and the Rust version has not changed. In all other cases the report is saved
        /// through WriteReport.
        /// </summary>
        public static TweakScanReport Check(string reason, bool automatic)
        {
            TweakGuardData data = TweakStore.Load();
            TweakScanReport report = new TweakScanReport
            {
                Data = data
            };
            if (automatic && !data.Enabled)
            {
                return null;
            }
            VersionInfo versions = VersionInfo.Detect(null);
            if (reason == Localization.StringTable.aHI() && !VersionChanged(data.RustVersion, versions.Rust))
            {
                return null;
            }
            // Collects the labels of components whose version changed, first from the stored
            // global versions and then from each entry's own stored version; the set drops
            // duplicates.
            HashSet<string> hashSet = new HashSet<string>();
            if (VersionChanged(data.WindowsVersion, versions.Windows))
            {
                hashSet.Add(Localization.StringTable.no());
            }
            if (VersionChanged(data.DriverVersion, versions.Driver))
            {
                hashSet.Add(Localization.StringTable.aHi());
            }
            if (VersionChanged(data.RustVersion, versions.Rust))
            {
                hashSet.Add(Localization.StringTable.OX());
            }
            // A detection that returned null keeps the stored version, so a source that cannot be
            // read never counts as a change on the next scan.
            data.WindowsVersion = (versions.Windows ?? data.WindowsVersion);
            data.DriverVersion = (versions.Driver ?? data.DriverVersion);
            data.RustVersion = (versions.Rust ?? data.RustVersion);
            int errors = 0;
            List<TweakFinding> list = new List<TweakFinding>();
            foreach (TweakGuardEntry entry in data.Entries)
            {
                OptimizationRecord record = entry.Record;
                string version = versions.GetVersion(record);
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(entry.Version) && version != entry.Version)
                {
                    // The label is picked by the record's kind, mapped the same way as
                    // VersionInfo.GetVersion: nU() to the no() label, nN() to aHi(), and any other
                    // kind to OX().
                    hashSet.Add((record.Kind == Localization.StringTable.nU()) ? Localization.StringTable.no() : ((record.Kind == Localization.StringTable.nN()) ? Localization.StringTable.aHi() : Localization.StringTable.OX()));
                }
                try
                {
                    string actual = TweakRestorer.ReadObserved(record);
                    if (actual != record.After)
                    {
                        TweakFinding finding = new TweakFinding
                        {
                            Entry = entry,
                            Actual = actual,
                            CanRestore = true,
                            Status = Localization.StringTable.aHJ()
                        };
                        report.Findings.Add(finding);
                        // ShouldRestore must see entry.Matched and entry.Version from the previous
                        // scan, so this call has to stay ahead of the updates below.
                        if (ShouldRestore(entry, version, actual, data.Enabled, IsRestorable(record)))
                        {
                            finding.Status = Localization.StringTable.aHj();
                            list.Add(finding);
                        }
                    }
                    // Matched and Version are refreshed for every readable entry; an unknown
                    // current version leaves the stored one in place.
                    entry.Matched = (actual == record.After);
                    if (!string.IsNullOrEmpty(version))
                    {
                        entry.Version = version;
                    }
                }
                catch (Exception ex)
                {
                    // A read failure becomes a finding whose status is the exception message, and
                    // it adds to the error count.
                    report.Findings.Add(new TweakFinding
                    {
                        Entry = entry,
                        Status = ex.Message
                    });
                    errors++;
                }
            }
            int restored = 0;
            if (list.Count > 0)
            {
                // The store is reloaded so that nothing is restored if the guard was switched off,
                // or the entry removed, after the scan began. Entries are matched by Revision.
                TweakGuardData current = TweakStore.Load();
                using (ElevatedChannel channel = new ElevatedChannel())
                {
                    // OrderBy puts false before true, so entries that don't need elevation are
                    // restored first, all through the one channel.
                    foreach (TweakFinding finding in list.OrderBy(item => GpuEntry.RequiresElevation(item.Entry.Record)))
                    {
                        if (!current.Enabled || !current.Entries.Any((TweakGuardEntry stored) => stored.Revision == finding.Entry.Revision))
                        {
                            finding.CanRestore = false;
                            finding.Status = Localization.StringTable.aHK();
                        }
                        else if (RunRestore(finding, delegate()
                        {
                            Restore(finding.Entry.Record, finding.Actual, channel);
                        }, true))
                        {
                            restored++;
                        }
                        else
                        {
                            errors++;
                        }
                    }
                }
            }
            // Changed component labels are appended to the reason in sorted order.
            if (hashSet.Count > 0)
            {
                reason = reason + Localization.StringTable.aHk() + string.Join(Localization.StringTable.GetCachedString295(), hashSet.OrderBy(value => value));
            }
            // The summary holds four counts, each after its own label from aHL() to aHm():
            // entries, restored entries, findings still restorable, and errors.
            data.Summary = string.Concat(new object[]
            {
                Localization.StringTable.aHL(),
                data.Entries.Count,
                Localization.StringTable.aHl(),
                restored,
                Localization.StringTable.aHM(),
                report.Findings.Count((TweakFinding item) => item.CanRestore),
                Localization.StringTable.aHm(),
                errors
            });
            TweakStore.WriteReport(report, reason);
            return report;
        }

        /// <summary>
        /// Runs one restore and records the outcome on the finding. On success the entry is marked
        /// matched and the finding is closed. On failure the status gets a prefix that tells
        /// ProfileException apart from other errors, CanRestore is left unchanged so the finding
        /// can be retried, and false is returned.
        /// </summary>
        internal static bool RunRestore(TweakFinding finding, Action action, bool automatic)
        {
            try
            {
                action();
                finding.Entry.Matched = true;
                finding.CanRestore = false;
                finding.Status = (automatic ? Localization.StringTable.aHn() : Localization.StringTable.aHN());
                return true;
            }
            catch (ProfileException ex)
            {
                finding.Status = Localization.StringTable.aHO() + ex.Message;
            }
            catch (Exception ex2)
            {
                finding.Status = Localization.StringTable.aHo() + ex2.Message;
            }
            return false;
        }

        /// <summary>
        /// Both versions must be known to count as a change. (null, "2") and ("1", "1") give false,
        /// while ("1", "2") gives true.
        /// </summary>
        private static bool VersionChanged(string previous, string current)
        {
            return !string.IsNullOrEmpty(previous) && !string.IsNullOrEmpty(current) && previous != current;
        }

        /// <summary>
        /// Retries the findings of an earlier report that are still marked restorable, against a
        /// fresh copy of the store.
        /// </summary>
        public static TweakScanReport RecheckFindings(TweakScanReport previous)
        {
            TweakGuardData data = TweakStore.Load();
            TweakScanReport report = new TweakScanReport
            {
                Data = data
            };
            int restored = 0;
            using (ElevatedChannel channel = new ElevatedChannel())
            {
                foreach (TweakFinding finding in previous.Findings.Where((TweakFinding item) => item.CanRestore))
                {
                    // Entries are matched by Revision; a finding whose entry has since been
                    // removed is left out of the new report.
                    TweakGuardEntry entry = data.Entries.FirstOrDefault((TweakGuardEntry stored) => stored.Revision == finding.Entry.Revision);
                    if (entry != null)
                    {
                        TweakFinding retry = new TweakFinding
                        {
                            Entry = entry,
                            Actual = finding.Actual,
                            CanRestore = true
                        };
                        // The old Actual value is the expected live value, so Restore throws if
                        // the setting changed again after the earlier scan.
                        if (RunRestore(retry, delegate()
                        {
                            Restore(entry.Record, finding.Actual, channel);
                        }, false))
                        {
                            restored++;
                        }
                        report.Findings.Add(retry);
                    }
                }
            }
            // This summary reports only the restored count and the findings still restorable.
            data.Summary = string.Concat(new object[]
            {
                Localization.StringTable.aHP(),
                restored,
                Localization.StringTable.aHM(),
                report.Findings.Count((TweakFinding item) => item.CanRestore)
            });
            TweakStore.WriteReport(report, Localization.StringTable.aHp());
            return report;
        }
    }
}
