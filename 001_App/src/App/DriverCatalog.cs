/*
 * Lists installed drivers by joining two WMI queries on a shared device identifier, then matches
 * them against updates offered by a late-bound COM session and can download and install a chosen
 * set. ScanDrivers builds the DriverUpdate list; in check mode it runs Combine without an inbox,
 * so each driver only gets its best offer recorded. BuildSummary is the install path: it re-scans,
 * checks the caller's selection against the fresh scan, and calls Combine with a merged inbox so
 * Combine installs. It then scans again to report versions before and after. Combine holds every
 * COM object in locals and releases them in its finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;

namespace App {
    /// <summary>
    /// Stateless helper; all methods are static and share only the read-only Tagged table.
    /// </summary>
    internal static class DriverCatalog {
        private const string Query = "IsInstalled=0 and IsHidden=0 and Type='Driver'";

        /// <summary>
        /// With check true, the scan also queries for offers and marks every returned driver as
        /// checked, even those that received no Update.
        /// </summary>
        internal static DriverUpdate[] ScanDrivers(bool check) {
            // Keys are compared case-insensitively so identifiers from the two queries join
            // regardless of casing.
            Dictionary<string, string[]> devices = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher hardware = new ManagementObjectSearcher(StringTable.GetCachedString196())) {
                using (ManagementObjectCollection collection = hardware.Get()) {
                    foreach (ManagementObject entity in collection) {
                        using (entity) {
                            // Each value merges two properties that may be a string array, a
                            // single string or something else, which Items turns into zero or more
                            // strings. A later row with the same identifier overwrites the earlier
                            // one.
                            devices[Convert.ToString(entity[StringTable.GetCachedString197()])] = DriverCatalog.Items(entity[StringTable.GetCachedString198()]).Concat(DriverCatalog.Items(entity[StringTable.GetCachedString199()])).Where(DriverCatalog.NonBlank).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        }
                    }
                }
            }

            List<DriverUpdate> drivers = new List<DriverUpdate>();
            using (ManagementObjectSearcher driver = new ManagementObjectSearcher(StringTable.GetCachedString200(), StringTable.GetCachedString201())) {
                using (ManagementObjectCollection driverEntities = driver.Get()) {
                    foreach (ManagementObject driverEntity in driverEntities) {
                        using (driverEntity) {
                            string name = Convert.ToString(driverEntity[StringTable.GetCachedString202()]);
                            string id = Convert.ToString(driverEntity[StringTable.GetCachedString197()]);
                            // Rows without a name, without an identifier, or whose device has no
                            // hardware strings are dropped. The empty-array check matters because
                            // IsNewerUpdate can only match through these strings.
                            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) || !devices.TryGetValue(id, out string[] hardware) || hardware.Length == 0) {
                                continue;
                            }

                            string bucket = DriverCatalog.Category(Convert.ToString(driverEntity[StringTable.GetCachedString203()]), id);
                            // Convert.ToString returns an empty string for a null property, so the
                            // length check below is enough to guard Substring.
                            string date = Convert.ToString(driverEntity[StringTable.GetCachedString204()]);
                            DateTime parsed = DateTime.MinValue;
                            if (date.Length >= 8) {
                                // Only the first eight characters are parsed. On a failed parse
                                // TryParseExact leaves parsed at DateTime.MinValue, which later
                                // code treats as an unknown date.
                                DateTime.TryParseExact(date.Substring(0, 8), StringTable.GetCachedString205(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
                            }

                            drivers.Add(new DriverUpdate {
                                Id = id,
                                Name = name,
                                Group = bucket,
                                Version = Convert.ToString(driverEntity[StringTable.GetCachedString206()]),
                                Vendor = Convert.ToString(driverEntity[StringTable.GetCachedString207()]),
                                Hardware = hardware,
                                Date = parsed
                            });
                        }
                    }
                }
            }

            // Duplicate identifiers keep the first row reported. The result is sorted by category
            // label, then by name, both with the default string comparer.
            DriverUpdate[] results = drivers.GroupBy(DriverCatalog.Id, StringComparer.OrdinalIgnoreCase).Select(DriverCatalog.First).OrderBy(DriverCatalog.Group).ThenBy(DriverCatalog.Name).ToArray();
            if (check) {
                DriverCatalog.Combine(results, null);
                foreach (DriverUpdate driver in results) {
                    driver.Checked = true;
                }
            }
            return results;
        }

        /// <summary>
        /// The lookup in Category uppercases its input, and this dictionary uses the default
        /// case-sensitive comparer, so a key only matches if it is stored in uppercase.
        /// </summary>
        private static readonly Dictionary<string, int> Tagged = new Dictionary<string, int>(8) {
            { StringTable.GetCachedString208(), 0 },
            { StringTable.GetCachedString209(), 1 },
            { StringTable.GetCachedString210(), 2 },
            { StringTable.GetCachedString211(), 3 },
            { StringTable.GetCachedString212(), 4 },
            { StringTable.GetCachedString213(), 5 },
            { StringTable.GetCachedString214(), 6 },
            { StringTable.GetCachedString215(), 7 }
        };

        /// <summary>
        /// Maps a class key to a display label through the Tagged index. Indexes 2 and 3 share one
        /// label and 4 to 6 share another. Index 7 chooses between two labels by a prefix of the
        /// device identifier, and unknown keys fall through to a default label.
        /// </summary>
        private static string Category(string guid, string hardware) {
            if (DriverCatalog.Tagged.TryGetValue(guid.ToUpperInvariant(), out int group)) {
                switch (group) {
                    case 0: return StringTable.GetCachedString216();
                    case 1: return StringTable.GetCachedString217();
                    case 2:
                    case 3: return StringTable.GetCachedString218();
                    case 4:
                    case 5:
                    case 6: return StringTable.GetCachedString219();
                    case 7: return hardware.StartsWith(StringTable.GetCachedString220(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetCachedString222() : StringTable.GetCachedString221();
                }
            }
            return StringTable.GetCachedString223();
        }

        /// <summary>
        /// Normalises a property value: a string array is returned as is, a lone string becomes a
        /// one-element sequence, and null or any other type yields nothing.
        /// </summary>
        private static IEnumerable<string> Items(object value) {
            if (value is string[] values) {
                return values;
            }
            return value is string text ? new[] { text } : Array.Empty<string>();
        }

        /// <summary>
        /// An offer applies only when its hardware string is one of the driver's own strings. When
        /// both versions parse, System.Version compares component by component, so "1.10" beats
        /// "1.2". Otherwise the offer must be dated on a later day, and a driver with an unknown
        /// date never qualifies.
        /// </summary>
        internal static bool IsNewerUpdate(DriverUpdate driver, string hardware, UpdateInfo entry) {
            if (string.IsNullOrWhiteSpace(hardware) || !driver.Hardware.Contains(hardware, StringComparer.OrdinalIgnoreCase)) {
                return false;
            }

            if (Version.TryParse(driver.Version, out Version current) && Version.TryParse(entry.Version, out Version candidate)) {
                return candidate > current;
            }
            return entry.Date.Date > driver.Date.Date && driver.Date != DateTime.MinValue;
        }

        /// <summary>
        /// Produces a 44-character Base64 SHA-256 digest of the UTF-8 bytes. Combine compares these
        /// digests with each driver's stored AcceptedTerms before installing.
        /// </summary>
        internal static string ComputeSha256Base64(string value) {
            if (string.IsNullOrEmpty(value)) {
                return StringTable.GetCachedString38();
            }
            using (SHA256 hash = SHA256.Create()) {
                return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// Returns null for a null driver or for hardware that matches none of the three prefix
        /// checks.
        /// </summary>
        internal static string ResolveInstallerPath(DriverUpdate driver) {
            if (driver == null) {
                return null;
            }
            // Vendor checks run in a fixed order, so a driver whose strings match several prefixes
            // is assigned to the first vendor that matches.
            string vendor = driver.Hardware.Any(DriverCatalog.MatchesFirstVendor) ? StringTable.GetCachedString226() : driver.Hardware.Any(DriverCatalog.MatchesSecondVendor) ? StringTable.GetCachedString225() : driver.Hardware.Any(DriverCatalog.MatchesThirdVendor) ? StringTable.GetCachedString224() : null;
            if (vendor == null) {
                return null;
            }
            string folder = vendor == StringTable.GetCachedString226() ? StringTable.GetCachedString228() : vendor == StringTable.GetCachedString225() ? StringTable.GetCachedString227() : null;
            // A local file is only looked for under Program Files for two of the vendors and only
            // for drivers in one category. The path is returned only if it names an existing file,
            // not a folder.
            if (folder != null && driver.Group == StringTable.GetCachedString216()) {
                string download = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), folder);
                if (File.Exists(download)) {
                    return download;
                }
            }
            if (vendor == StringTable.GetCachedString224()) {
                return StringTable.GetCachedString229();
            }
            // Enumerable.First throws InvalidOperationException if no entry in DriverLinks has a
            // key equal to the vendor.
            return App2.SystemReporter.DriverLinks.First(pair => pair.Key == vendor).Value;
        }

        internal static string BuildSummary(DriverUpdate[] drivers) {
            // Uses the parameterless ScanDrivers, which scans without querying offers, as the
            // listing step.
            return DriverCatalog.BuildSummary(drivers, DriverCatalog.ScanDrivers, DriverCatalog.Combine);
        }

        /// <summary>
        /// The list and combine delegates let the scan and install steps be swapped out. Between
        /// one and 256 drivers are accepted; anything else throws before any scan.
        /// </summary>
        internal static string BuildSummary(DriverUpdate[] drivers, Func<DriverUpdate[]> list, Func<DriverUpdate[], UpdateInfo[], string> combine) {
            if (drivers.Length == 0 || drivers.Length > 256) {
                throw new InvalidOperationException(StringTable.GetCachedString230());
            }

            // Re-scanning ensures each selection still exists with the same version it had when
            // chosen. A driver changed since then, or one with no Update attached, aborts the
            // whole call before anything is installed.
            DriverUpdate[] current = list();
            List<DriverUpdate> selected = new List<DriverUpdate>();
            foreach (DriverUpdate picked in drivers) {
                DriverUpdate resolved = current.FirstOrDefault(driver => string.Equals(driver.Id, picked.Id, StringComparison.OrdinalIgnoreCase));
                if (resolved == null || picked.Update == null || resolved.Version != picked.Version) {
                    throw new InvalidOperationException(StringTable.GetCachedString231() + picked.Id + StringTable.GetCachedString232());
                }
                // The offer is copied onto the freshly scanned object so Combine works with
                // current hardware strings and dates.
                resolved.Update = picked.Update;
                selected.Add(resolved);
            }

            // Drivers sharing one update identity produce a single inbox entry; the first one seen
            // in selection order is kept. Combine later requires the number of distinct identities
            // it queues to equal this array's length.
            UpdateInfo[] merge = selected.Select(DriverCatalog.Update).GroupBy(DriverCatalog.Identity, StringComparer.OrdinalIgnoreCase).Select(DriverCatalog.Latest).ToArray();
            string outcome = combine(selected.ToArray(), merge);

            string summary;
            try {
                // A failure in this second scan does not hide the install outcome. Its message is
                // appended instead, so the install result is always reported.
                Dictionary<string, DriverUpdate> after = list().ToDictionary(DriverCatalog.DeviceId, StringComparer.OrdinalIgnoreCase);
                // Each line pairs the version before install with the version found now; a driver
                // missing from the new scan gets the missing-driver text.
                summary = outcome + StringTable.GetCachedString233() + string.Join(StringTable.GetCachedString131(), selected.Select(driver => driver.Name + StringTable.GetCachedString37() + driver.Version + StringTable.GetCachedString31() + (after.TryGetValue(driver.Id, out DriverUpdate updated) ? updated.Version : StringTable.GetMissingDriverText())));
            }
            catch (Exception recheck) {
                summary = outcome + StringTable.GetCachedString234() + recheck.GetBaseException().Message;
            }
            return summary;
        }

        /// <summary>
        /// Has two modes. With a null inbox it only searches and records on each target the best
        /// newer offer. Otherwise it queues only offers matching the targets' recorded identity and
        /// revision, then downloads, installs and returns one status line per update. Every COM
        /// exception is rethrown as InvalidOperationException.
        /// </summary>
        private static string Combine(DriverUpdate[] targets, UpdateInfo[] inbox) {
            // All COM references are declared before the try so the outer finally can release
            // whichever were created when a step throws.
            object session = null;
            object searcher = null;
            object search = null;
            object found = null;
            object selected = null;
            object installer = null;
            object downloader = null;
            object download = null;
            object installation = null;

            try {
                session = Activator.CreateInstance(Type.GetTypeFromProgID(StringTable.GetCachedString235(), true));
                DriverCatalog.Member(session, StringTable.GetCachedString236(), BindingFlags.SetProperty, StringTable.GetCachedString237());
                searcher = DriverCatalog.Member(session, StringTable.GetCachedString238(), BindingFlags.InvokeMethod);
                DriverCatalog.Member(searcher, StringTable.GetCachedString239(), BindingFlags.SetProperty, true);
                DriverCatalog.Member(searcher, StringTable.GetCachedString240(), BindingFlags.SetProperty, false);
                search = DriverCatalog.Member(searcher, StringTable.GetCachedString241(), BindingFlags.InvokeMethod, StringTable.GetCachedString242());
                // A search status other than 2 is treated as failure and aborts the run.
                if ((int)DriverCatalog.Member(search, StringTable.GetCachedString243(), BindingFlags.GetProperty) != 2) {
                    throw new InvalidOperationException(StringTable.GetCachedString244());
                }
                found = DriverCatalog.Member(search, StringTable.GetCachedString245(), BindingFlags.GetProperty);
                // The update collection is only needed for installing, so the scan-only mode never
                // creates it.
                if (inbox != null) {
                    selected = Activator.CreateInstance(Type.GetTypeFromProgID(StringTable.GetCachedString246(), true));
                }

                // identities stops the same update from being queued twice. matched records which
                // targets found their chosen update, for the completeness check after the loop.
                HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The Count property is read through COM again on each pass of the loop.
                for (int index = 0; index < (int)DriverCatalog.Member(found, StringTable.GetCachedString263(), BindingFlags.GetProperty); index++) {
                    object item = DriverCatalog.Member(found, StringTable.GetCachedString247(), BindingFlags.InvokeMethod | BindingFlags.GetProperty, index);
                    object identity = null;
                    object behavior = null;
                    // The inner finally releases the per-item COM objects on every path, including
                    // the continue statements and any exception.
                    try {
                        string hardware = (string)DriverCatalog.Member(item, StringTable.GetCachedString248(), BindingFlags.GetProperty);
                        if (string.IsNullOrWhiteSpace(hardware)) {
                            continue;
                        }

                        identity = DriverCatalog.Member(item, StringTable.GetCachedString249(), BindingFlags.GetProperty);
                        string title = (string)DriverCatalog.Member(item, StringTable.GetCachedString250(), BindingFlags.GetProperty);
                        // The version is taken from the first capture group of a pattern run on
                        // the title. Without a match it stays null, and IsNewerUpdate then falls
                        // back to comparing dates.
                        Match version = Regex.Match(title, StringTable.GetCachedString251(), RegexOptions.CultureInvariant);
                        behavior = DriverCatalog.Member(item, StringTable.GetCachedString252(), BindingFlags.GetProperty);
                        UpdateInfo data = new UpdateInfo {
                            Identity = (string)DriverCatalog.Member(identity, StringTable.GetCachedString253(), BindingFlags.GetProperty),
                            Revision = (int)DriverCatalog.Member(identity, StringTable.GetCachedString254(), BindingFlags.GetProperty),
                            Title = title,
                            Version = version.Success ? version.Groups[1].Value : null,
                            Date = (DateTime)DriverCatalog.Member(item, StringTable.GetCachedString255(), BindingFlags.GetProperty),
                            NeedsWindows = (bool)DriverCatalog.Member(behavior, StringTable.GetCachedString256(), BindingFlags.GetProperty),
                            Terms = !(bool)DriverCatalog.Member(item, StringTable.GetCachedString257(), BindingFlags.GetProperty) ? (string)DriverCatalog.Member(item, StringTable.GetCachedString258(), BindingFlags.GetProperty) : StringTable.GetCachedString38()
                        };
                        // An item whose flag is false but which has blank terms is marked
                        // NeedsWindows, so install mode refuses it.
                        if (!(bool)DriverCatalog.Member(item, StringTable.GetCachedString257(), BindingFlags.GetProperty) && string.IsNullOrWhiteSpace(data.Terms)) {
                            data.NeedsWindows = true;
                        }

                        DriverUpdate[] candidates = targets.Where(driver => DriverCatalog.IsNewerUpdate(driver, hardware, data)).ToArray();
                        if (candidates.Length == 0) {
                            continue;
                        }

                        if (inbox == null) {
                            foreach (DriverUpdate candidate in candidates) {
                                if (candidate.Update != null) {
                                    // An offer replaces a driver's existing one only if it is
                                    // strictly newer, by version when both parse and otherwise by
                                    // date. Example: a stored 2.0 followed by an offer of 1.9
                                    // keeps 2.0.
                                    if (!(Version.TryParse(candidate.Update.Version, out Version current) && Version.TryParse(data.Version, out Version offered) ? offered > current : data.Date > candidate.Update.Date)) {
                                        continue;
                                    }
                                }
                                candidate.Update = data;
                            }
                        }
                        else {
                            // Only targets whose stored update has the same identity and revision
                            // as this item accept it. Their Update is never null here, because
                            // BuildSummary rejects selections without one.
                            DriverUpdate[] chosen = candidates.Where(driver => string.Equals(driver.Update.Identity, data.Identity, StringComparison.OrdinalIgnoreCase) && driver.Update.Revision == data.Revision).ToArray();
                            if (chosen.Length == 0) {
                                continue;
                            }

                            if (data.NeedsWindows) {
                                throw new InvalidOperationException(StringTable.GetCachedString259());
                            }

                            // Every target taking this update must carry the digest of these exact
                            // terms, so terms that change between scan and install abort the run.
                            if (data.Terms.Length > 0) {
                                if (chosen.Any(driver => driver.Update.AcceptedTerms != DriverCatalog.ComputeSha256Base64(data.Terms))) {
                                    throw new InvalidOperationException(StringTable.GetCachedString260());
                                }
                            }

                            foreach (DriverUpdate target in chosen) {
                                matched.Add(target.Id);
                            }
                            // Example: two drivers served by one update mark both as matched, but
                            // the item is added to the collection only once.
                            if (!identities.Add(data.Identity)) {
                                continue;
                            }
                            DriverCatalog.Member(selected, StringTable.GetCachedString261(), BindingFlags.InvokeMethod, item);
                        }
                    }
                    finally {
                        DriverCatalog.Release(behavior);
                        DriverCatalog.Release(identity);
                        DriverCatalog.Release(item);
                    }
                }

                if (inbox == null) {
                    return StringTable.GetCachedString38();
                }

                // Example: an inbox of 3 identities with 4 targets needs exactly 3 distinct
                // identities queued and all 4 targets matched; any shortfall aborts before
                // downloading.
                if (identities.Count != inbox.Length || matched.Count != targets.Length) {
                    throw new InvalidOperationException(StringTable.GetCachedString264());
                }

                installer = DriverCatalog.Member(session, StringTable.GetCachedString265(), BindingFlags.InvokeMethod);
                // Either of two installer flags being true aborts before any download starts.
                if ((bool)DriverCatalog.Member(installer, StringTable.GetCachedString266(), BindingFlags.GetProperty)) {
                    throw new InvalidOperationException(StringTable.GetCachedString267());
                }
                if ((bool)DriverCatalog.Member(installer, StringTable.GetCachedString268(), BindingFlags.GetProperty)) {
                    throw new InvalidOperationException(StringTable.GetCachedString269());
                }

                for (int index = 0; index < (int)DriverCatalog.Member(selected, StringTable.GetCachedString263(), BindingFlags.GetProperty); index++) {
                    object update = DriverCatalog.Member(selected, StringTable.GetCachedString247(), BindingFlags.InvokeMethod | BindingFlags.GetProperty, index);
                    try {
                        // Each queued update whose flag is false has a method invoked on it before
                        // the download is attempted.
                        if (!(bool)DriverCatalog.Member(update, StringTable.GetCachedString257(), BindingFlags.GetProperty)) {
                            DriverCatalog.Member(update, StringTable.GetCachedString270(), BindingFlags.InvokeMethod);
                        }
                    }
                    finally {
                        DriverCatalog.Release(update);
                    }
                }

                downloader = DriverCatalog.Member(session, StringTable.GetCachedString271(), BindingFlags.InvokeMethod);
                DriverCatalog.Member(downloader, StringTable.GetCachedString245(), BindingFlags.SetProperty, selected);
                download = DriverCatalog.Member(downloader, StringTable.GetCachedString272(), BindingFlags.InvokeMethod);
                // A download status other than 2 aborts the run; the extra property is formatted
                // with the shared format string and added to the message.
                if ((int)DriverCatalog.Member(download, StringTable.GetCachedString243(), BindingFlags.GetProperty) != 2) {
                    throw new InvalidOperationException(StringTable.GetCachedString273() + ((int)DriverCatalog.Member(download, StringTable.GetCachedString274(), BindingFlags.GetProperty)).ToString(StringTable.GetCachedString275(), CultureInfo.InvariantCulture));
                }

                DriverCatalog.Member(installer, StringTable.GetCachedString245(), BindingFlags.SetProperty, selected);
                // This property is set to false before the install method is invoked.
                DriverCatalog.Member(installer, StringTable.GetCachedString276(), BindingFlags.SetProperty, false);
                installation = DriverCatalog.Member(installer, StringTable.GetCachedString277(), BindingFlags.InvokeMethod);

                List<string> lines = new List<string>();
                for (int index = 0; index < (int)DriverCatalog.Member(selected, StringTable.GetCachedString263(), BindingFlags.GetProperty); index++) {
                    object result = null;
                    object update = null;
                    try {
                        // Results are fetched by the same index as the queued collection, so each
                        // status line pairs with that update's title.
                        result = DriverCatalog.Member(installation, StringTable.GetCachedString278(), BindingFlags.InvokeMethod, index);
                        update = DriverCatalog.Member(selected, StringTable.GetCachedString247(), BindingFlags.InvokeMethod | BindingFlags.GetProperty, index);
                        string title = (string)DriverCatalog.Member(update, StringTable.GetCachedString250(), BindingFlags.GetProperty);
                        string separator = StringTable.GetCachedString37();
                        string status;
                        // Any status other than 2 reports the status number and the formatted
                        // extra property; a status of 2 gets a fixed success text.
                        if ((int)DriverCatalog.Member(result, StringTable.GetCachedString243(), BindingFlags.GetProperty) != 2) {
                            status = StringTable.GetCachedString279() + (int)DriverCatalog.Member(result, StringTable.GetCachedString243(), BindingFlags.GetProperty) + StringTable.GetCachedString280() + ((int)DriverCatalog.Member(result, StringTable.GetCachedString274(), BindingFlags.GetProperty)).ToString(StringTable.GetCachedString275(), CultureInfo.InvariantCulture);
                        }
                        else {
                            status = StringTable.GetCachedString281();
                        }
                        lines.Add(title + separator + status);
                    }
                    finally {
                        DriverCatalog.Release(update);
                        DriverCatalog.Release(result);
                    }
                }

                // An extra closing line is added when this boolean property of the installation
                // result is true.
                if ((bool)DriverCatalog.Member(installation, StringTable.GetCachedString282(), BindingFlags.GetProperty)) {
                    lines.Add(StringTable.GetCachedString283());
                }
                return string.Join(Environment.NewLine, lines);
            }
            catch (COMException problem) {
                // ErrorCode is reinterpreted as unsigned so it can be compared with the literals.
                // Five codes share one prefix, one code gets another, and all other codes get the
                // default prefix.
                uint code = (uint)problem.ErrorCode;
                string prefix = code == 2149842975u || code == 2149859372u || code == 2147954407u || code == 2147954402u || code == 2147954429u ? StringTable.GetCachedString285() : code == 2147942405u ? StringTable.GetCachedString284() : StringTable.GetCachedString38();
                string message = prefix + StringTable.GetCachedString286() + problem.ErrorCode.ToString(StringTable.GetCachedString275(), CultureInfo.InvariantCulture) + StringTable.GetCachedString287() + problem.Message;
                // The new exception carries only the composed message, not the original COM
                // exception, so callers handle a single exception type.
                throw new InvalidOperationException(message);
            }
            finally {
                // Release happens in reverse order of creation; Release skips nulls, so objects
                // never created are harmless here.
                DriverCatalog.Release(installation);
                DriverCatalog.Release(installer);
                DriverCatalog.Release(download);
                DriverCatalog.Release(downloader);
                DriverCatalog.Release(selected);
                DriverCatalog.Release(found);
                DriverCatalog.Release(search);
                DriverCatalog.Release(searcher);
                DriverCatalog.Release(session);
            }
        }

        /// <summary>
        /// Late-bound call through reflection. When the COM object itself throws, the inner
        /// COMException is rethrown with its original stack so Combine's catch can see it; other
        /// failures propagate unchanged.
        /// </summary>
        private static object Member(object target, string name, BindingFlags flags, params object[] arguments) {
            try {
                return target.GetType().InvokeMember(name, flags, null, target, arguments);
            }
            catch (TargetInvocationException failure) when (failure.InnerException is COMException) {
                ExceptionDispatchInfo.Capture(failure.InnerException).Throw();
                // Never reached, since Throw always throws; it gives the catch block a throwing
                // exit.
                throw;
            }
        }

        /// <summary>
        /// Ignores null and non-COM values, so it can be called for every slot whatever step
        /// failed.
        /// </summary>
        private static void Release(object value) {
            if (value != null && Marshal.IsComObject(value)) {
                Marshal.ReleaseComObject(value);
            }
        }

        private static bool NonBlank(string value) {
            return !string.IsNullOrWhiteSpace(value);
        }

        private static string Id(DriverUpdate driver) {
            return driver.Id;
        }

        /// <summary>
        /// Keeps the first driver reported for each identifier.
        /// </summary>
        private static DriverUpdate First(IGrouping<string, DriverUpdate> group) {
            return group.First();
        }

        private static string Group(DriverUpdate driver) {
            return driver.Group;
        }

        private static string Name(DriverUpdate driver) {
            return driver.Name;
        }

        private static bool MatchesFirstVendor(string value) {
            return value.StartsWith(StringTable.GetCachedString288(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesSecondVendor(string value) {
            return value.StartsWith(StringTable.GetCachedString289(), StringComparison.OrdinalIgnoreCase) || value.StartsWith(StringTable.GetCachedString290(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesThirdVendor(string value) {
            return value.StartsWith(StringTable.GetCachedString291(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scan without offers; used as BuildSummary's default listing step.
        /// </summary>
        private static DriverUpdate[] ScanDrivers() {
            return ScanDrivers(false);
        }

        private static UpdateInfo Update(DriverUpdate driver) {
            return driver.Update;
        }

        private static string Identity(UpdateInfo entry) {
            return entry.Identity;
        }

        /// <summary>
        /// Keeps the first entry of each identity group, in selection order.
        /// </summary>
        private static UpdateInfo Latest(IGrouping<string, UpdateInfo> group) {
            return group.First();
        }

        /// <summary>
        /// Key for the version lookup after install; ToDictionary throws on duplicate identifiers,
        /// which the catch in BuildSummary reports.
        /// </summary>
        private static string DeviceId(DriverUpdate driver) {
            return driver.Id;
        }
    }
}
