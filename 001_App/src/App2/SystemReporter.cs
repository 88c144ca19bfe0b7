/*
 * Builds text reports about the local machine from WMI queries, one firmware API call and a
 * late-bound COM object, with every literal drawn from StringTable. Each public method runs one or
 * more queries through QueryWmi, which hands every result object to a small formatter and keeps
 * only non-blank strings. JoinLines then merges each list into lines, with a placeholder when the
 * list is empty. BuildSystemReport also reports a firmware label to its caller through an out
 * parameter. GetLicenseStatus filters COM entries against device IDs gathered from WMI and
 * releases every COM object it touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using App.Text;

namespace App2
{
    internal static class SystemReporter
    {
        /// <summary>
        /// SetLastError is off, so only the returned bool and the out value are used; no Win32
        /// error code is read.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFirmwareType", SetLastError = false)]
        private static extern bool GetFirmwareType(out uint firmwareType);

        /// <summary>
        /// The comparison ignores case, and a null value never matches, so a missing identifier
        /// yields aCv.
        /// </summary>
        public static string ResolveFirmwareLabel(string value)
        {
            if (string.Equals(value, StringTable.aCu(), System.StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.aCV();
            }
            return StringTable.aCv();
        }

        // 하드웨어 정보
        public static string BuildSystemReport(out string firmwareLabel)
        {
            var info = HardwareInfo.Load();
            var identifierScope = StringTable.GetCachedString200();
            var identifierQuery = StringTable.aCW();
            // FirstOrDefault gives null when the query returns nothing or fails inside QueryWmi,
            // which ResolveFirmwareLabel maps to its fallback label.
            var identifier = System.Linq.Enumerable.FirstOrDefault(QueryWmi(identifierScope, identifierQuery, item => ReadIdentifier(item)));
            firmwareLabel = ResolveFirmwareLabel(identifier);

            uint firmwareType;
            // A value of 2, then 1, each picks its own label; any other value, or a failed call,
            // falls back to LoadText557, the same placeholder JoinLines uses for empty lists.
            var firmware = GetFirmwareType(out firmwareType) ? (firmwareType == 2 ? StringTable.aCX() : (firmwareType == 1 ? StringTable.aCw() : StringTable.LoadText557())) : StringTable.LoadText557();
            var versionScope = StringTable.GetCachedString200();
            var versionQuery = StringTable.aCx();
            var versionEntries = QueryWmi(versionScope, versionQuery, item => FormatNameWithDate(item));
            var statusScope = StringTable.aBy();
            var statusQuery = StringTable.aBZ();
            var statusEntries = QueryWmi(statusScope, statusQuery, item => FormatStatusEntry(item));
            var capacityScope = StringTable.GetCachedString200();
            var capacityQuery = StringTable.aCY();
            var capacityEntries = QueryWmi(capacityScope, capacityQuery, item => FormatCapacityEntry(item));

            // The report is one concatenation, so the separators from StringTable fix both the
            // order of sections and their layout; SystemReport.QueryDriverRecords runs as part of
            // building it.
            return StringTable.aCy() + info.Board + StringTable.aCZ() + JoinLines(versionEntries) + StringTable.aCz() + firmware + StringTable.acA() + info.Cpu + StringTable.GetCachedString37() + info.Topology + StringTable.aca()
                + info.Gpu + StringTable.acB() + info.Ram + StringTable.GetCachedString131() + JoinLines(capacityEntries) + StringTable.acb() + info.Drives + StringTable.GetCachedString131() + JoinLines(statusEntries) + StringTable.GetCachedString131() + SystemReport.QueryDriverRecords() + StringTable.acC() + info.Windows;
        }

        // LAN 카드
        public static string BuildDriverSummary()
        {
            var adapterScope = StringTable.GetCachedString200();
            var adapterQuery = StringTable.acc();
            var adapters = QueryWmi(adapterScope, adapterQuery, item => FormatAdapterEntry(item));
            var header = StringTable.acD();
            // Distinct drops exact duplicates (case-sensitive), and OrderBy on the entry itself
            // sorts with the default culture-aware string comparer.
            return header + JoinLines(adapters.Distinct().OrderBy(entry => SortKey(entry)));
        }

        public static string GetLicenseStatus()
        {
            var deviceScope = StringTable.GetCachedString200();
            var deviceQuery = StringTable.acd();
            // The set ignores case, so a COM entry ID matches a WMI device ID that differs only in
            // letter case.
            var deviceIds = new HashSet<string>(QueryWmi(deviceScope, deviceQuery, item => ReadDeviceId(item)), System.StringComparer.OrdinalIgnoreCase);
            object session = null;
            object searcher = null;
            object result = null;
            object entries = null;

            try
            {
                // Passing true makes GetTypeFromProgID throw if the ProgID is not registered; that
                // exception, like any from the late-bound calls below, is not caught here and
                // reaches the caller after the finally block releases what was created.
                session = System.Activator.CreateInstance(System.Type.GetTypeFromProgID(StringTable.GetCachedString235(), true));
                searcher = session.GetType().InvokeMember(StringTable.GetCachedString238(), System.Reflection.BindingFlags.InvokeMethod, null, session, null);
                result = searcher.GetType().InvokeMember(StringTable.GetCachedString241(), System.Reflection.BindingFlags.InvokeMethod, null, searcher, new object[] { StringTable.GetCachedString242() });

                // Any result value other than 2 returns GetCachedString244 at once; the finally
                // block still releases the objects made so far.
                if ((int)result.GetType().InvokeMember(StringTable.GetCachedString243(), System.Reflection.BindingFlags.GetProperty, null, result, null) != 2)
                {
                    return StringTable.GetCachedString244();
                }

                entries = result.GetType().InvokeMember(StringTable.GetCachedString245(), System.Reflection.BindingFlags.GetProperty, null, result, null);
                var matches = new System.Collections.Generic.List<string>();
                // The Count-style property is re-read through reflection on every pass, and
                // entries are fetched by zero-based index.
                for (var index = 0; index < (int)entries.GetType().InvokeMember(StringTable.GetCachedString263(), System.Reflection.BindingFlags.GetProperty, null, entries, null); index++)
                {
                    var entry = entries.GetType().InvokeMember(StringTable.GetCachedString247(), System.Reflection.BindingFlags.InvokeMethod, null, entries, new object[] { index });
                    try
                    {
                        var entryId = entry.GetType().InvokeMember(StringTable.GetCachedString248(), System.Reflection.BindingFlags.GetProperty, null, entry, null) as string;
                        if (!string.IsNullOrWhiteSpace(entryId) && deviceIds.Contains(entryId))
                        {
                            matches.Add(entry.GetType().InvokeMember(StringTable.GetCachedString250(), System.Reflection.BindingFlags.GetProperty, null, entry, null) as string);
                        }
                    }
                    finally
                    {
                        // Each entry is released as soon as it has been read, even when reading
                        // its properties throws.
                        ReleaseComObject(entry);
                    }
                }

                return matches.Count > 0 ? StringTable.ace() + JoinLines(matches.Distinct()) : StringTable.acE();
            }
            finally
            {
                // Release runs in reverse order of creation, and null slots are skipped, so an
                // early return or exception leaves no reference held.
                ReleaseComObject(entries);
                ReleaseComObject(result);
                ReleaseComObject(searcher);
                ReleaseComObject(session);
            }
        }

        private static void ReleaseComObject(object instance)
        {
            // FinalReleaseComObject drops the runtime wrapper's whole reference count, so the
            // object must not be used after this call; plain managed objects are left alone.
            if (instance != null && System.Runtime.InteropServices.Marshal.IsComObject(instance))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance);
            }
        }

        /// <summary>
        /// ManagementException and UnauthorizedAccessException are swallowed, so the caller gets
        /// whatever was collected before the failure, possibly an empty list; other exceptions
        /// propagate.
        /// </summary>
        private static System.Collections.Generic.List<string> QueryWmi(string scope, string query, System.Func<ManagementObject, string> selector)
        {
            var results = new System.Collections.Generic.List<string>();
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(scope, query))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject item in collection)
                        {
                            // Each ManagementObject is disposed right after its selector runs, so
                            // selectors must copy out what they need as strings.
                            using (item)
                            {
                                var value = selector(item);
                                // Null, empty and whitespace results are dropped here, which is
                                // how formatters such as FormatAdapterEntry reject an item by
                                // returning null.
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    results.Add(value);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Management.ManagementException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            return results;
        }

        private static string JoinLines(System.Collections.Generic.IEnumerable<string> lines)
        {
            var joined = string.Join(System.Environment.NewLine, lines);
            // An empty sequence joins to an empty string, which becomes the LoadText557
            // placeholder rather than a blank section.
            return string.IsNullOrEmpty(joined) ? StringTable.LoadText557() : joined;
        }

        private static string ReadIdentifier(System.Management.ManagementObject item)
        {
            // Convert.ToString on a missing (null) property gives an empty string, not null.
            return System.Convert.ToString(item[StringTable.UE()]);
        }

        private static string FormatNameWithDate(System.Management.ManagementObject item)
        {
            var date = System.Convert.ToString(item[StringTable.acF()]);
            // The date is read as a string starting yyyyMMdd: characters 6–7, 4–5 and 0–3 are
            // reordered into day, month, year joined by LoadText569; shorter or missing values get
            // the GetCachedString38 suffix instead.
            return System.Convert.ToString(item[StringTable.acf()]) + (date.Length >= 8 ? StringTable.GetCachedString37() + date.Substring(6, 2) + StringTable.LoadText569() + date.Substring(4, 2) + StringTable.LoadText569() + date.Substring(0, 4) : StringTable.GetCachedString38());
        }

        private static string FormatStatusEntry(System.Management.ManagementObject item)
        {
            var code = System.Convert.ToString(item[StringTable.abS()]);
            // Three known code values each map to their own label, and any other value, including
            // an empty one, maps to abU.
            return System.Convert.ToString(item[StringTable.abu()]) + StringTable.GetCachedString37() + (code == StringTable.GetCachedString23() ? StringTable.abs() : (code == StringTable.GetCachedString60() ? StringTable.abT() : (code == StringTable.Mo() ? StringTable.abt() : StringTable.abU())));
        }

        private static string FormatCapacityEntry(System.Management.ManagementObject item)
        {
            // The size is divided by 1073741824 (2^30) to give binary gigabytes, so 2147483648
            // bytes becomes 2; a null size converts to 0.
            return string.Format(StringTable.acG(), item[StringTable.acg()], System.Convert.ToDouble(item[StringTable.acH()]) / 1073741824, item[StringTable.ach()]);
        }

        private static string FormatAdapterEntry(System.Management.ManagementObject item)
        {
            var kind = System.Convert.ToString(item[StringTable.GetCachedString203()]);
            var detail = System.Convert.ToString(item[StringTable.GetCachedString207()]);
            var name = System.Convert.ToString(item[StringTable.GetCachedString202()]);
            var deviceId = System.Convert.ToString(item[StringTable.GetCachedString198()]);

            // Items without a name are rejected before any kind mapping.
            if (name.Length == 0)
            {
                return null;
            }

            // The first branch needs both the kind match and the device ID prefix; an item whose
            // kind fails every branch is rejected by the final else.
            if (kind == StringTable.GetCachedString215() && deviceId.StartsWith(StringTable.GetCachedString220(), System.StringComparison.OrdinalIgnoreCase))
            {
                kind = StringTable.GetCachedString222();
            }
            else if (kind == StringTable.GetCachedString208())
            {
                kind = StringTable.acI();
            }
            else if (kind == StringTable.GetCachedString210())
            {
                kind = StringTable.aci();
            }
            else if (kind == StringTable.GetCachedString209() && (deviceId.StartsWith(StringTable.GetCachedString220(), System.StringComparison.OrdinalIgnoreCase) || deviceId.StartsWith(StringTable.acJ(), System.StringComparison.OrdinalIgnoreCase)))
            {
                kind = StringTable.GetCachedString217();
            }
            else
            {
                return null;
            }

            // The output carries the remapped kind, not the raw WMI value, plus a property read
            // directly without string conversion.
            return string.Format(StringTable.acj(), kind, name, item[StringTable.GetCachedString206()], detail);
        }

        /// <summary>
        /// Returns the entry unchanged, so the summary sorts on the full formatted line.
        /// </summary>
        private static string SortKey(string entry)
        {
            return entry;
        }

        /// <summary>
        /// Three fixed pairs built once at type initialisation; nothing in this class reads them.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] DriverLinks = new[]
        {
            new System.Collections.Generic.KeyValuePair<string, string>(StringTable.GetCachedString226(), StringTable.acK()),
            new System.Collections.Generic.KeyValuePair<string, string>(StringTable.GetCachedString225(), StringTable.ack()),
            new System.Collections.Generic.KeyValuePair<string, string>(StringTable.GetCachedString224(), StringTable.acL())
        };

        /// <summary>
        /// Reads the same property FormatAdapterEntry uses as its device ID, feeding the lookup set
        /// in GetLicenseStatus.
        /// </summary>
        private static string ReadDeviceId(System.Management.ManagementObject item)
        {
            return System.Convert.ToString(item[StringTable.GetCachedString198()]);
        }
    }
}
