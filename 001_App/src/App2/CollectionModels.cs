/*
 * Builds a plain-text diagnostic report and holds a fixed table of check definitions.
 * CheckDefinition is a read-only record of group, key, label and allowed values; Verified lists
 * the entries, and ResolveGroup maps a raw group string onto one of the group strings the table
 * uses. SystemReport.BuildReport appends sections in a fixed order: management queries run through
 * QueryManagement, a sleep-timing sample, the largest processes by working set, output parsed from
 * two tools in the system directory, and folder sizes under an install location. The query, tool
 * and folder helpers catch the failures they expect and return fallback text, so such a failure
 * leaves one section short instead of ending the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App2
{
    /// <summary>
    /// Holds one check: the group it is shown under, its key, a label and the values it may take.
    /// The fields are readonly, but Values keeps the array it was given, so its elements can still
    /// be changed.
    /// </summary>
    internal sealed class CheckDefinition
    {
        public readonly string Key;
        public readonly string Group;
        public readonly string Label;
        public readonly string[] Values;
        /// <summary>
        /// Parameters come in group, key, label order, unlike the field order; the remaining
        /// arguments become Values, an empty array when none are passed.
        /// </summary>
        public CheckDefinition(string group, string key, string label, params string[] values)
        {
            Group = group;
            Key = key;
            Label = label;
            Values = values;
        }

        /// <summary>
        /// Shorthand for the common case of a check whose values are exactly NK() and NJ(), in that
        /// order.
        /// </summary>
        private static CheckDefinition CreateDefault(string group, string key, string label)
        {
            return new CheckDefinition(group, key, label,
                App.Text.StringTable.NK(),
                App.Text.StringTable.NJ());
        }

        /// <summary>
        /// Tests run top to bottom and the first match wins, falling back to aas() when nothing
        /// matches. A null group fails the two equality tests and then throws a
        /// NullReferenceException at the first StartsWith call. These StartsWith calls take no
        /// StringComparison, so they compare with the current culture.
        /// </summary>
        public static string ResolveGroup(string group) {
            if (group == App.Text.StringTable.wU()) {
                return App.Text.StringTable.aaO();
            }
            if (group == App.Text.StringTable.Nm()) {
                return App.Text.StringTable.aao();
            }
            if (group.StartsWith(App.Text.StringTable.aaP())) {
                return App.Text.StringTable.Oc();
            }
            if (group == App.Text.StringTable.aap()) {
                return App.Text.StringTable.Oe();
            }
            if (group == App.Text.StringTable.we() || group == App.Text.StringTable.wB()) {
                return App.Text.StringTable.aaQ();
            }
            // Order matters between this test and the next: a group with the wX() prefix maps to
            // aaR() unless it also starts with aaq(); those fall through and map to aaS() below,
            // as does an exact aar().
            if (group.StartsWith(App.Text.StringTable.wX()) && !group.StartsWith(App.Text.StringTable.aaq())) {
                return App.Text.StringTable.aaR();
            }
            if (group.StartsWith(App.Text.StringTable.wX()) || group == App.Text.StringTable.aar()) {
                return App.Text.StringTable.aaS();
            }
            return App.Text.StringTable.aas();
        }

        /// <summary>
        /// Built once when the class is first used; the array reference is readonly but its slots
        /// are not. Entries for one group sit next to each other, and Values lengths range from
        /// two, for CreateDefault entries, up to seven.
        /// </summary>
        public static readonly CheckDefinition[] Verified = new[] {
            new CheckDefinition(App.Text.StringTable.aas(), App.Text.StringTable.XE(), App.Text.StringTable.aaT(), App.Text.StringTable.GetCachedString23(), App.Text.StringTable.wH(), App.Text.StringTable.qs()),
            new CheckDefinition(App.Text.StringTable.aas(), App.Text.StringTable.Xd(), App.Text.StringTable.aat(), App.Text.StringTable.aaU(), App.Text.StringTable.wf(), App.Text.StringTable.wH()),
            CreateDefault(App.Text.StringTable.aas(), App.Text.StringTable.aau(), App.Text.StringTable.aaV()),
            CreateDefault(App.Text.StringTable.aas(), App.Text.StringTable.aav(), App.Text.StringTable.aaW()),
            CreateDefault(App.Text.StringTable.aas(), App.Text.StringTable.aaw(), App.Text.StringTable.aaX()),
            new CheckDefinition(App.Text.StringTable.aas(), App.Text.StringTable.XD(), App.Text.StringTable.aax(), App.Text.StringTable.GetCachedString23(), App.Text.StringTable.GetCachedString60()),
            new CheckDefinition(App.Text.StringTable.Oe(), App.Text.StringTable.aaY(), App.Text.StringTable.aay(), App.Text.StringTable.GetCachedString60(), App.Text.StringTable.Mo(), App.Text.StringTable.aaZ(), App.Text.StringTable.aaz(), App.Text.StringTable.aBA()),
            CreateDefault(App.Text.StringTable.Oc(), App.Text.StringTable.aBa(), App.Text.StringTable.aBB()),
            CreateDefault(App.Text.StringTable.Oc(), App.Text.StringTable.aBb(), App.Text.StringTable.aBC()),
            CreateDefault(App.Text.StringTable.Oc(), App.Text.StringTable.aBc(), App.Text.StringTable.aBD()),
            CreateDefault(App.Text.StringTable.aaS(), App.Text.StringTable.aBd(), App.Text.StringTable.aBE()),
            CreateDefault(App.Text.StringTable.aaS(), App.Text.StringTable.zk(), App.Text.StringTable.zL()),
            CreateDefault(App.Text.StringTable.aaS(), App.Text.StringTable.zJ(), App.Text.StringTable.aBe()),
            CreateDefault(App.Text.StringTable.aaS(), App.Text.StringTable.zh(), App.Text.StringTable.aBF()),
            CreateDefault(App.Text.StringTable.aaQ(), App.Text.StringTable.lF(), App.Text.StringTable.aBf()),
            new CheckDefinition(App.Text.StringTable.aaQ(), App.Text.StringTable.lE(), App.Text.StringTable.aBG(), App.Text.StringTable.GetCachedString23(), App.Text.StringTable.GetCachedString60(), App.Text.StringTable.Mo(), App.Text.StringTable.aBg()),
            CreateDefault(App.Text.StringTable.aaQ(), App.Text.StringTable.aBH(), App.Text.StringTable.aBh()),
            CreateDefault(App.Text.StringTable.aaR(), App.Text.StringTable.aBI(), App.Text.StringTable.aBi()),
            CreateDefault(App.Text.StringTable.aaR(), App.Text.StringTable.aBJ(), App.Text.StringTable.aBj()),
            CreateDefault(App.Text.StringTable.aaR(), App.Text.StringTable.aBK(), App.Text.StringTable.aBk()),
            CreateDefault(App.Text.StringTable.aaR(), App.Text.StringTable.aBL(), App.Text.StringTable.aBl()),
            new CheckDefinition(App.Text.StringTable.aao(), App.Text.StringTable.OD(), App.Text.StringTable.aBM(), App.Text.StringTable.GetCachedString23(), App.Text.StringTable.GetCachedString60(), App.Text.StringTable.Mo()),
            new CheckDefinition(App.Text.StringTable.aao(), App.Text.StringTable.aBm(), App.Text.StringTable.aBN(), App.Text.StringTable.GetCachedString60(), App.Text.StringTable.Mo(), App.Text.StringTable.aBg()),
            new CheckDefinition(App.Text.StringTable.aao(), App.Text.StringTable.Xb(), App.Text.StringTable.aBn(), App.Text.StringTable.GetCachedString23(), App.Text.StringTable.aBO(), App.Text.StringTable.lz(), App.Text.StringTable.aBo(), App.Text.StringTable.aBP(), App.Text.StringTable.aBp(), App.Text.StringTable.aBQ()),
            CreateDefault(App.Text.StringTable.aao(), App.Text.StringTable.Xc(), App.Text.StringTable.aBq()),
            CreateDefault(App.Text.StringTable.aao(), App.Text.StringTable.XC(), App.Text.StringTable.aBR()),
            CreateDefault(App.Text.StringTable.aaO(), App.Text.StringTable.aBr(), App.Text.StringTable.aBS()),
            new CheckDefinition(App.Text.StringTable.aaO(), App.Text.StringTable.MS(), App.Text.StringTable.aBs(), App.Text.StringTable.aBT(), App.Text.StringTable.aBt(), App.Text.StringTable.aBU(), App.Text.StringTable.aBu(), App.Text.StringTable.aBV()),
            CreateDefault(App.Text.StringTable.LoadText635(), App.Text.StringTable.zd(), App.Text.StringTable.zE()),
            CreateDefault(App.Text.StringTable.LoadText635(), App.Text.StringTable.zQ(), App.Text.StringTable.zq()),
            CreateDefault(App.Text.StringTable.LoadText635(), App.Text.StringTable.zr(), App.Text.StringTable.aBv()),
            new CheckDefinition(App.Text.StringTable.LoadText635(), App.Text.StringTable.ZT(), App.Text.StringTable.aBW(), App.Text.StringTable.aaU(), App.Text.StringTable.Zt(), App.Text.StringTable.Nh(), App.Text.StringTable.aBA()),
        };
    }
    /// <summary>
    /// Stateless helpers; every call queries the machine afresh, so two reports can differ.
    /// </summary>
    internal static class SystemReport
    {
        /// <summary>
        /// Each helper returns its own text, often several lines, and AppendLine adds a line break
        /// after it. installPath is used only by the folder section. Sections appear in call order,
        /// with the bare AppendLine calls separating them.
        /// </summary>
        public static string BuildReport(string installPath)
        {
            var output = new System.Text.StringBuilder();
            // Each row is one property as text, a separator and DescribeState's wording for
            // another property read as an integer. Convert.ToString turns a null property into an
            // empty string and Convert.ToInt32 turns it into 0, which falls to DescribeState's
            // default.
            output.AppendLine(QueryManagement(App.Text.StringTable.GetCachedString200(), App.Text.StringTable.aBw(), m => Convert.ToString(m[App.Text.StringTable.LoadText410()]) + App.Text.StringTable.GetCachedString146() + DescribeState(Convert.ToInt32(m[App.Text.StringTable.abP()])), App.Text.StringTable.aBX()));
            // Samples how long a 1 ms sleep really takes, 24 times. The thread wakes only when the
            // system timer allows, so the average and maximum reported below show how coarse that
            // timer currently is; with a 15.6 ms tick both figures come out near 15.6.
            var timerTimes = new System.Collections.Generic.List<double>();
            for (int i = 0; i < 24; i++) {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                System.Threading.Thread.Sleep(1);
                timerTimes.Add(clock.Elapsed.TotalMilliseconds);
            }
            output.AppendLine(string.Format(App.Text.StringTable.aBx(), timerTimes.Average(), timerTimes.Max()));
            // Divides byte counts by 1073741824, that is 2^30, to give GiB: a first property of
            // 17179869184 shows as 16. The second figure sums three properties before dividing; a
            // null property converts to 0 and adds nothing.
            output.AppendLine(QueryManagement(App.Text.StringTable.GetCachedString200(), App.Text.StringTable.aBY(), m =>
                string.Format(App.Text.StringTable.abp(), Convert.ToDouble(m[App.Text.StringTable.abQ()]) / 1073741824, (Convert.ToDouble(m[App.Text.StringTable.abq()]) + Convert.ToDouble(m[App.Text.StringTable.abR()]) + Convert.ToDouble(m[App.Text.StringTable.abr()])) / 1073741824),
                App.Text.StringTable.GetCachedString803()));
            output.AppendLine(QueryManagement(App.Text.StringTable.aBy(), App.Text.StringTable.aBZ(), DescribeSetting, App.Text.StringTable.aBz()));
            output.AppendLine(QueryDriverRecords());
            output.AppendLine();
            output.AppendLine(App.Text.StringTable.abA());
            var memory = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>();
            // Each Process object is disposed through the using block. Ids 0 to 4 are skipped,
            // which on Windows leaves out the idle and System processes. A process that has exited
            // or whose details are refused throws when read and is simply left out.
            foreach (var process in System.Diagnostics.Process.GetProcesses()) {
                using (process) {
                    try {
                        if (process.Id > 4) {
                            memory.Add(new System.Collections.Generic.KeyValuePair<string, long>(process.ProcessName, process.WorkingSet64));
                        }
                    }
                    catch (InvalidOperationException) {
                    }
                    catch (System.ComponentModel.Win32Exception) {
                    }
                }
            }
            // Keeps the twelve largest working sets, biggest first, shown in MiB: 524288000 bytes
            // becomes 500 before the aba() format is applied.
            foreach (var item in memory.OrderByDescending(m => m.Value).Take(12)) {
                output.AppendLine(string.Format(App.Text.StringTable.aba(), item.Key, item.Value / 1048576.0));
            }
            output.AppendLine();
            output.AppendLine(App.Text.StringTable.abB());
            output.AppendLine(QueryManagement(App.Text.StringTable.GetCachedString200(), App.Text.StringTable.abb(), m => Convert.ToString(m[App.Text.StringTable.LoadText410()]) + App.Text.StringTable.GetCachedString856() + Convert.ToString(m[App.Text.StringTable.abV()]), App.Text.StringTable.nm()));
            output.AppendLine();
            output.AppendLine(QueryCommandEntries());
            output.AppendLine();
            output.AppendLine(DescribeInstallFolders(installPath));
            output.AppendLine();
            output.AppendLine(App.Text.StringTable.abC());
            return output.ToString();
        }

        /// <summary>
        /// Maps codes 1, 2 and 3 to their own text; every other value, including the 0 produced
        /// from a null property, gets the default text.
        /// </summary>
        private static string DescribeState(int code)
        {
            switch (code) {
                case 1:
                    return App.Text.StringTable.abc();
                case 2:
                    return App.Text.StringTable.abD();
                case 3:
                    return App.Text.StringTable.abd();
                default:
                    return App.Text.StringTable.GetCachedString1058();
            }
        }

        /// <summary>
        /// Reads one property as text and compares it, in order, with three table strings; the
        /// first exact, case-sensitive match picks the wording and anything else gets abU(). The
        /// row is another property, a separator and that wording.
        /// </summary>
        private static string DescribeSetting(System.Management.ManagementObject item)
        {
            string value = Convert.ToString(item[App.Text.StringTable.abS()]);
            string description;
            if (value == App.Text.StringTable.GetCachedString23()) {
                description = App.Text.StringTable.abs();
            }
            else if (value == App.Text.StringTable.GetCachedString60()) {
                description = App.Text.StringTable.abT();
            }
            else if (value == App.Text.StringTable.Mo()) {
                description = App.Text.StringTable.abt();
            }
            else {
                description = App.Text.StringTable.abU();
            }
            return Convert.ToString(item[App.Text.StringTable.abu()]) + App.Text.StringTable.GetCachedString146() + description;
        }

        /// <summary>
        /// Runs a tool from the system directory with a fixed argument string and lists the
        /// distinct first fields of the matching rows it prints. Start, timeout, exit-code, read
        /// and parse failures end in the abF() or abf() text instead of an exception.
        /// </summary>
        private static string QueryCommandEntries()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.Environment.SystemDirectory, App.Text.StringTable.abE()), App.Text.StringTable.abe()) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            try {
                using (var process = System.Diagnostics.Process.Start(startInfo)) {
                    // Starts reading standard output before waiting, so the child cannot block on
                    // a full output pipe while this method waits for it to exit.
                    var reading = process.StandardOutput.ReadToEndAsync();
                    // Allows 3500 ms for exit, then kills the process and returns the timeout
                    // text.
                    if (!process.WaitForExit(3500)) {
                        process.Kill();
                        return App.Text.StringTable.abF();
                    }
                    // A non-zero exit code and output not fully read within another 1000 ms are
                    // treated alike.
                    if (process.ExitCode != 0 || !reading.Wait(1000)) {
                        return App.Text.StringTable.abf();
                    }
                    using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new System.IO.StringReader(reading.Result))) {
                        parser.SetDelimiters(new[] { App.Text.StringTable.Le() });
                        var entries = new System.Collections.Generic.List<string>();
                        while (!parser.EndOfData) {
                            var fields = parser.ReadFields();
                            // Keeps the first field of rows with at least three fields that starts
                            // with GetCachedString150() and does not start with abG(); only the
                            // second test ignores case, the first uses the current culture.
                            if (fields.Length >= 3 && fields[0].StartsWith(App.Text.StringTable.GetCachedString150()) && !fields[0].StartsWith(App.Text.StringTable.abG(), StringComparison.OrdinalIgnoreCase)) {
                                entries.Add(fields[0]);
                            }
                        }
                        // The count includes duplicates, but the listing is deduplicated and
                        // capped at 30: 45 matching rows with 40 distinct names report 45 and list
                        // the first 30 distinct ones.
                        return App.Text.StringTable.abg() + entries.Count + (entries.Count == 0 ? App.Text.StringTable.GetCachedString38() : System.Environment.NewLine + string.Join(System.Environment.NewLine, entries.Distinct().Take(30)));
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception) {
            }
            catch (InvalidOperationException) {
            }
            catch (Microsoft.VisualBasic.FileIO.MalformedLineException) {
            }
            return App.Text.StringTable.abf();
        }

        /// <summary>
        /// Runs a second system tool, only when its file exists, and reformats each seven-field
        /// output line. A missing tool, a start failure and output without any seven-field line all
        /// return the same abh() text.
        /// </summary>
        internal static string QueryDriverRecords()
        {
            string toolPath = System.IO.Path.Combine(System.Environment.SystemDirectory, App.Text.StringTable.abH());
            if (!System.IO.File.Exists(toolPath)) {
                return App.Text.StringTable.abh();
            }
            try {
                var startInfo = new System.Diagnostics.ProcessStartInfo(toolPath, App.Text.StringTable.abI()) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = System.Diagnostics.Process.Start(startInfo)) {
                    var reading = process.StandardOutput.ReadToEndAsync();
                    // Allows 2500 ms before killing the process.
                    if (!process.WaitForExit(2500)) {
                        process.Kill();
                        return App.Text.StringTable.abi();
                    }
                    if (process.ExitCode != 0) {
                        return App.Text.StringTable.abJ();
                    }
                    var records = new System.Collections.Generic.List<string>();
                    // Splits on CR and LF, dropping empty lines, then on plain commas with each
                    // field trimmed. Quotes get no special handling, so a quoted field holding a
                    // comma yields extra parts and that line is skipped.
                    foreach (var line in reading.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                        var fields = line.Split(',').Select(field => field.Trim()).ToArray();
                        if (fields.Length == 7) {
                            records.Add(string.Format(App.Text.StringTable.abj(), fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6]));
                        }
                    }
                    if (records.Count > 0) {
                        return string.Join(System.Environment.NewLine, records);
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception) {
            }
            catch (InvalidOperationException) {
            }
            return App.Text.StringTable.abh();
        }

        /// <summary>
        /// Sizes up to four subfolders of the folder Install.FindByPath gives for installPath. A
        /// null result or null Folder returns the abK() text, and an IO or access error anywhere
        /// drops all partial output for a single error line.
        /// </summary>
        private static string DescribeInstallFolders(string installPath)
        {
            try {
                var node = Install.FindByPath(installPath);
                if (node == null || node.Folder == null) {
                    return App.Text.StringTable.abK();
                }
                var output = new System.Collections.Generic.List<string>();
                foreach (var auxiliarySource in new[] { App.Text.StringTable.abk(), App.Text.StringTable.YF(), App.Text.StringTable.GetCachedString147(), App.Text.StringTable.abL() }) {
                    // Only subfolders that exist are listed; each gets its own byte and entry
                    // totals.
                    var physicalPath = System.IO.Path.Combine(node.Folder, auxiliarySource);
                    if (System.IO.Directory.Exists(physicalPath)) {
                        long bytes = 0;
                        int fileCount = 0;
                        // Depth-first walk with an explicit stack, so deep trees cannot overflow
                        // the call stack. Reparse points such as junctions and symbolic links are
                        // skipped, never followed, which also keeps a link back to a parent from
                        // looping forever; a starting folder that is itself one counts as empty.
                        var pending = new System.Collections.Generic.Stack<string>();
                        pending.Push(physicalPath);
                        while (pending.Count > 0 && fileCount < 10000) {
                            var current = pending.Pop();
                            if ((System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0) {
                                continue;
                            }
                            foreach (var item in System.IO.Directory.EnumerateFileSystemEntries(current)) {
                                // fileCount counts directories as well as files, and the entry
                                // that reaches 10000 is neither sized nor pushed; the outer loop
                                // then stops as well.
                                if (++fileCount >= 10000) {
                                    break;
                                }
                                var attr = System.IO.File.GetAttributes(item);
                                if ((attr & System.IO.FileAttributes.ReparsePoint) != 0) {
                                    continue;
                                }
                                if ((attr & System.IO.FileAttributes.Directory) != 0) {
                                    pending.Push(item);
                                }
                                else {
                                    bytes += new System.IO.FileInfo(item).Length;
                                }
                            }
                        }
                        // Size is shown in MiB through the abl() format: 3145728 bytes is 3. abM()
                        // is appended when the walk hit the 10000-entry cap, so the size is then a
                        // lower bound.
                        output.Add(auxiliarySource + App.Text.StringTable.GetCachedString146() + (bytes / 1048576.0).ToString(App.Text.StringTable.abl()) + App.Text.StringTable.GetCachedString163() + (fileCount >= 10000 ? App.Text.StringTable.abM() : App.Text.StringTable.GetCachedString38()));
                    }
                }
                // Lines from existing subfolders are joined with the GetCachedString295()
                // separator; when none exist, abN() follows the abm() header instead.
                return App.Text.StringTable.abm() + (output.Count == 0 ? App.Text.StringTable.abN() : string.Join(App.Text.StringTable.GetCachedString295(), output));
            }
            catch (System.IO.IOException) {
                return App.Text.StringTable.abn();
            }
            catch (System.UnauthorizedAccessException) {
                return App.Text.StringTable.abO();
            }
        }

        /// <summary>
        /// Runs one management query in the given scope and turns each returned object into a row
        /// through projection, disposing each object after use. Rows are joined with line breaks;
        /// no rows, ManagementException, UnauthorizedAccessException and COMException all return
        /// fallback followed by abo(). Exceptions of other types, including those thrown by
        /// projection, pass to the caller.
        /// </summary>
        private static string QueryManagement(string scope, string query, Func<System.Management.ManagementObject, string> projection, string fallback)
        {
            try {
                var rows = new System.Collections.Generic.List<string>();
                using (var searcher = new System.Management.ManagementObjectSearcher(scope, query))
                using (var collection = searcher.Get()) {
                    foreach (System.Management.ManagementObject item in collection) {
                        using (item) {
                            rows.Add(projection(item));
                        }
                    }
                }
                return rows.Count == 0 ? fallback + App.Text.StringTable.abo() : string.Join(System.Environment.NewLine, rows);
            }
            catch (System.Management.ManagementException) {
                return fallback + App.Text.StringTable.abo();
            }
            catch (System.UnauthorizedAccessException) {
                return fallback + App.Text.StringTable.abo();
            }
            catch (System.Runtime.InteropServices.COMException) {
                return fallback + App.Text.StringTable.abo();
            }
        }

    }
}
