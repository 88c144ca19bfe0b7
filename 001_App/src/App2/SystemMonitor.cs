/*
 * Supplies three kinds of data: a catalog of command entries, random lines read from embedded text
 * resources, and readings of the machine. HardwareInfo.Load runs one-off WMI queries for a static
 * hardware summary. SystemMonitor is meant to be polled: each Sample measures CPU from the change
 * in GetSystemTimes since the previous reading, so one instance must live across calls and be
 * disposed to release its performance counters. UsageGraph takes CPU and optional GPU percentages
 * through AddSample and plots the last 60 seconds of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using App.Text;

namespace App2 {
    /// <summary>
    /// Data record for one catalog command, built by CommandCatalog.Create; FileApply starts as
    /// true for an entry built any other way.
    /// </summary>
    internal sealed class CommandEntry {
        public string Id, Category, Name, Description, DefaultKey, Action, SideEffects, SourceUrl, SourceNote;
        public bool FileApply = true;
        /// <summary>
        /// Three cases: with no Action the method returns a table string rather than null; with no
        /// key it returns Action as is; otherwise key and Action go to
        /// MetadataFile.BuildMetadataLine.
        /// </summary>
        public string ResolveAction(string key)
        {
            if (string.IsNullOrEmpty(Action)) return StringTable.GetCachedString38();
            if (string.IsNullOrEmpty(key)) return Action;
            return MetadataFile.BuildMetadataLine(key, Action);
        }
    }

    /// <summary>
    /// Builds the command catalog from table strings through a chain of Create overloads, each of
    /// which ends in the full ten-argument form.
    /// </summary>
    internal static class CommandCatalog
    {
        public const string KeybindSource = "https://wiki.facepunch.com/rust/Keybinds";
        public const string CommandsSource = "https://wiki.facepunch.com/rust/useful_commands";
        const string CommunitySource = "https://steamcommunity.com/sharedfiles/filedetails/?id=3102040919";

        /// <summary>
        /// Returns a new list on each call, so a caller can change entries or reorder the list
        /// without affecting any other caller's copy.
        /// </summary>
        public static List<CommandEntry> CreateCatalog()
        {
            return new List<CommandEntry> {
                Create(StringTable.GetCachedString2101(), StringTable.LoadText420(), StringTable.GetCachedString2102(), StringTable.GetCachedString2103(), StringTable.GetCachedString38(), StringTable.GetCachedString2104(), StringTable.GetCachedString2105(), StringTable.GetCachedString2106(), StringTable.GetCachedString2107(), false), Create(StringTable.GetCachedString2108(), StringTable.LoadText420(), StringTable.GetCachedString2109(), StringTable.GetCachedString2110(), StringTable.GetCachedString2111(), StringTable.GetCachedString2112(), StringTable.GetCachedString2113(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true),
                Create(StringTable.GetCachedString2115(), StringTable.LoadText420(), StringTable.GetCachedString2116(), StringTable.GetCachedString2117(), StringTable.GetCachedString2118(), StringTable.GetCachedString2119(), StringTable.GetCachedString2120(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true), Create(StringTable.GetCachedString1488(), StringTable.GetCachedString852(), StringTable.GetCachedString2121(), StringTable.GetCachedString2122(), StringTable.GetCachedString2123(), StringTable.GetCachedString2124(), StringTable.GetCachedString2125(), StringTable.GetCachedString2114(), StringTable.GetCachedString2126(), false),
                Create(StringTable.GetCachedString2127(), StringTable.GetCachedString2128(), StringTable.GetCachedString2129(), StringTable.GetCachedString2130(), StringTable.GetCachedString1259(), StringTable.GetCachedString1260(), StringTable.GetCachedString2131(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true), Create(StringTable.GetCachedString2132(), StringTable.GetCachedString2128(), StringTable.GetCachedString2133(), StringTable.GetCachedString2134(), StringTable.GetCachedString2135(), StringTable.GetCachedString2136(), StringTable.GetCachedString2137(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true),
                Create(StringTable.GetCachedString2138(), StringTable.LoadText635(), StringTable.GetCachedString2139(), StringTable.GetCachedString2140(), StringTable.GetCachedString2141(), StringTable.GetCachedString2142(), StringTable.GetCachedString2143(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true), Create(StringTable.GetCachedString2144(), StringTable.LoadText635(), StringTable.GetCachedString2145(), StringTable.GetCachedString2146(), StringTable.GetCachedString2147(), StringTable.GetCachedString2148(), StringTable.GetCachedString2149(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true),
                Create(StringTable.GetCachedString2150(), StringTable.GetCachedString2151(), StringTable.GetCachedString2152(), StringTable.GetCachedString2153(), StringTable.GetCachedString1262(), StringTable.GetCachedString1263(), StringTable.GetCachedString2154(), StringTable.GetCachedString2114(), StringTable.GetCachedString2155(), true), Create(StringTable.GetCachedString2156(), StringTable.GetCachedString2157(), StringTable.GetCachedString2158(), StringTable.GetCachedString2159(), StringTable.GetCachedString2160(), StringTable.GetCachedString2161(), StringTable.GetCachedString2162(), StringTable.GetCachedString2114(), StringTable.GetCachedString2163(), true),
                Create(StringTable.GetCachedString2164(), StringTable.GetCachedString2157(), StringTable.GetCachedString2165(), StringTable.GetCachedString2166(), StringTable.GetCachedString2160(), StringTable.GetCachedString2167(), StringTable.GetCachedString2168(), StringTable.GetCachedString2114(), StringTable.GetCachedString2163(), true), Create(StringTable.GetCachedString2169(), StringTable.GetCachedString2170(), StringTable.GetCachedString2171(), StringTable.GetCachedString2172(), StringTable.GetCachedString2173(), StringTable.GetCachedString2174(), StringTable.GetCachedString2175(), StringTable.GetCachedString2114(), StringTable.GetCachedString2176(), true),
                Create(StringTable.GetCachedString2177(), StringTable.GetCachedString1325(), StringTable.GetCachedString2178(), StringTable.GetCachedString2179(), StringTable.GetCachedString2180(), StringTable.GetCachedString2181(), StringTable.GetCachedString2182(), StringTable.GetCachedString2114(), StringTable.GetCachedString2107(), true), Create(StringTable.GetCachedString2183(), StringTable.GetCachedString852(), StringTable.GetCachedString2184(), StringTable.GetCachedString2185(), StringTable.GetCachedString1267(), StringTable.GetCachedString1268(), StringTable.GetCachedString2186(), StringTable.GetCachedString2106(), StringTable.GetCachedString2187(), true),
                Create(StringTable.GetCachedString2188(), StringTable.LoadText635(), StringTable.GetCachedString2189(), StringTable.GetCachedString2190(), StringTable.GetCachedString38(), StringTable.GetCachedString38(), StringTable.GetCachedString2191(), StringTable.GetCachedString2114(), StringTable.LoadText526(), false), Create(StringTable.GetCachedString2192(), StringTable.LoadText635(), StringTable.GetCachedString2193(), StringTable.GetCachedString2194(), StringTable.GetCachedString23(), StringTable.GetCachedString2195(), StringTable.GetCachedString2196()),
                Create(StringTable.GetCachedString2197(), StringTable.LoadText635(), StringTable.GetCachedString2198(), StringTable.GetCachedString2199(), StringTable.GetCachedString2200(), StringTable.GetCachedString2201(), StringTable.GetCachedString2202()), Create(StringTable.GetCachedString2203(), StringTable.GetCachedString2170(), StringTable.GetCachedString2204(), StringTable.GetCachedString2205(), StringTable.GetCachedString2160(), StringTable.GetCachedString2206(), StringTable.GetCachedString2207()),
                Create(StringTable.GetCachedString2208(), StringTable.GetCachedString2157(), StringTable.GetCachedString2209(), StringTable.GetCachedString2210(), StringTable.GetCachedString2211(), StringTable.GetCachedString2212(), StringTable.GetCachedString2213(), false), Create(StringTable.GetCachedString2214(), StringTable.GetCachedString2157(), StringTable.GetCachedString2215(), StringTable.GetCachedString2216(), StringTable.GetCachedString2217(), StringTable.GetCachedString2218(), StringTable.GetCachedString2219(), false),
                Create(StringTable.GetCachedString2220(), StringTable.GetCachedString2128(), StringTable.GetCachedString2221(), StringTable.GetCachedString2222(), StringTable.GetCachedString2223(), StringTable.GetCachedString2224(), StringTable.GetCachedString2225()), Create(StringTable.GetCachedString2226(), StringTable.GetCachedString1325(), StringTable.GetCachedString2227(), StringTable.GetCachedString2228(), StringTable.GetCachedString2229(), StringTable.GetCachedString2230(), StringTable.GetCachedString2231()),
                Create(StringTable.GetCachedString2232(), StringTable.GetCachedString2170(), StringTable.GetCachedString2233(), StringTable.GetCachedString2234(), StringTable.GetCachedString1277(), StringTable.GetCachedString2235(), StringTable.GetCachedString2236(), false), Create(StringTable.GetCachedString2237(), StringTable.GetCachedString2157(), StringTable.GetCachedString2238(), StringTable.GetCachedString2239(), StringTable.GetCachedString2240(), StringTable.GetCachedString2241(), StringTable.GetCachedString2242(), false),
                Create(StringTable.GetCachedString2243(), StringTable.GetCachedString2157(), StringTable.GetCachedString2244(), StringTable.GetCachedString2245(), StringTable.GetCachedString2050(), StringTable.GetCachedString2246(), StringTable.GetCachedString2247(), false), Create(StringTable.GetCachedString2248(), StringTable.GetCachedString2249(), StringTable.GetCachedString105(), StringTable.GetCachedString2250(), StringTable.GetCachedString2251()),
                Create(StringTable.GetCachedString1490(), StringTable.GetCachedString2252(), StringTable.GetCachedString2253(), StringTable.GetCachedString2254(), StringTable.GetCachedString2255()), Create(StringTable.GetCachedString2256(), StringTable.GetCachedString2257(), StringTable.GetCachedString2258(), StringTable.GetCachedString2259(), StringTable.GetCachedString2260()),
                Create(StringTable.GetCachedString2261(), StringTable.GetCachedString2262(), StringTable.GetCachedString1259(), StringTable.GetCachedString2263(), StringTable.GetCachedString2264()), Create(StringTable.GetCachedString2265(), StringTable.GetCachedString2266(), StringTable.GetCachedString2267(), StringTable.GetCachedString2268(), StringTable.GetCachedString2269()),
                Create(StringTable.GetCachedString2270(), StringTable.GetCachedString2271(), StringTable.GetCachedString2272(), StringTable.GetCachedString2273(), StringTable.GetCachedString2274()), Create(StringTable.GetCachedString2275(), StringTable.GetCachedString2276(), StringTable.GetCachedString2223(), StringTable.GetCachedString2277(), StringTable.GetCachedString2278()),
                Create(StringTable.GetCachedString2279(), StringTable.GetCachedString2280(), StringTable.GetCachedString2281(), StringTable.GetCachedString2282(), StringTable.GetCachedString2283()), Create(StringTable.GetCachedString2284(), StringTable.GetCachedString2285(), StringTable.GetCachedString2286(), 1840822026, 10),
                Create(StringTable.GetCachedString1489(), StringTable.GetCachedString2287(), StringTable.GetCachedString2288(), 1079279582, 10), Create(StringTable.GetCachedString2289(), StringTable.GetCachedString2290(), StringTable.GetCachedString2050(), -742865266, 10),
                Create(StringTable.GetCachedString2291(), StringTable.GetCachedString2292(), StringTable.GetCachedString2123(), -1878475007, 10), Create(StringTable.GetCachedString2293(), StringTable.GetCachedString2294(), StringTable.GetCachedString2253(), -265876753, 999),
                Create(StringTable.GetCachedString2295(), StringTable.GetCachedString2296(), StringTable.GetCachedString2297(), -592016202, 100)
            };
        }
        /// <summary>
        /// Seven-argument form: takes the same source URL and source note from the table for every
        /// entry built this way, and FileApply is true unless a caller passes false.
        /// </summary>
        static CommandEntry Create(string id, string category, string name, string description, string defaultKey, string action, string sideEffects, bool fileApply = true)
        {
            return Create(id, category, name, description, defaultKey, action, sideEffects, StringTable.GetCachedString2298(), StringTable.GetCachedString2299(), fileApply);
        }
        /// <summary>
        /// Callers pass action before description here, the reverse of the full form. Category,
        /// side effects, source URL and note come from the table, and FileApply is always false.
        /// </summary>
        static CommandEntry Create(string id, string name, string defaultKey, string action, string description)
        {
            return Create(id, StringTable.GetCachedString2300(), name, description, defaultKey, action, StringTable.GetCachedString2301(), StringTable.GetCachedString2298(), StringTable.GetCachedString2302(), false);
        }
        /// <summary>
        /// Builds the action text as a table prefix, then value in invariant culture, then a
        /// separator, then limit. For example, value -742865266 with limit 10 gives the prefix,
        /// "-742865266", the separator and "10", with no group separators from the current culture.
        /// FileApply is always true.
        /// </summary>
        static CommandEntry Create(string id, string name, string defaultKey, int value, int limit)
        {
            return Create(id, StringTable.GetCachedString2303(), name, StringTable.GetCachedString2304(), defaultKey, StringTable.GetCachedString2305() + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetCachedString1519() + limit, StringTable.GetCachedString2306(), StringTable.GetCachedString2114(), StringTable.GetCachedString2307(), true);
        }
        /// <summary>
        /// Only this overload creates a CommandEntry; the others fill in defaults and call it.
        /// </summary>
        static CommandEntry Create(string id, string category, string name, string description, string defaultKey, string action, string sideEffects, string sourceUrl, string sourceNote, bool fileApply)
        {
            return new CommandEntry { Id = id, Category = category, Name = name, Description = description, DefaultKey = defaultKey, Action = action, SideEffects = sideEffects, SourceUrl = sourceUrl, SourceNote = sourceNote, FileApply = fileApply };
        }
    }

    /// <summary>
    /// Returns a random line from one of three embedded text resources and loads each resource once
    /// per process.
    /// </summary>
    internal static class RandomLinePicker
    {
        /// <summary>
        /// Cache holds the cleaned lines per kind string; one shared Random serves every pick.
        /// </summary>
        static readonly Random Random = new Random(); static readonly Dictionary<string, string[]> Cache = new Dictionary<string, string[]>();

        /// <summary>
        /// If a resource holds no usable lines, Random.Next(0) returns 0 and indexing the empty
        /// array throws IndexOutOfRangeException.
        /// </summary>
        public static string PickRandom(string kind)
        {
            var lines = LoadLines(kind);
            return lines[Random.Next(lines.Length)];
        }

        /// <summary>
        /// On the first call for a kind, the method reads the resource and stores the array; later
        /// calls return the stored array.
        /// </summary>
        static string[] LoadLines(string kind)
        {
            string[] lines;
            if (Cache.TryGetValue(kind, out lines)) return lines;
            // One of two table strings selects the first or second resource name; any other kind,
            // including unknown ones, falls through to the third.
            var resource = kind == StringTable.LoadText597() ? StringTable.GetCachedString2076() : kind == StringTable.LoadText599() ? StringTable.GetCachedString2075() : StringTable.GetCachedString2074();
            // The manifest name is a table prefix, the resource name and a table suffix. A missing
            // resource yields a null stream, which makes the StreamReader constructor throw. The
            // text is split on two separators, then trimmed, emptied lines dropped and duplicates
            // removed, in that order.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetCachedString2077() + resource + StringTable.GetCachedString100()))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                lines = reader.ReadToEnd().Split(new[] { StringTable.GetCachedString131(), StringTable.GetCachedString11() }, StringSplitOptions.RemoveEmptyEntries).Select(TrimLine).Where(IsNotEmpty).Distinct().ToArray();
            // The key is the kind as passed, so two kinds that map to the same resource are cached
            // separately.
            Cache[kind] = lines;
            return lines;
        }
        static string TrimLine(string line) { return line.Trim(); }
        static bool IsNotEmpty(string line) { return line.Length > 0; }
    }

    /// <summary>
    /// Static hardware summary as display strings.
    /// </summary>
    internal sealed class HardwareInfo
    {
        /// <summary>
        /// Every field starts as the same placeholder text, which stays in place when its query
        /// fails or returns nothing.
        /// </summary>
        public string Cpu = StringTable.LoadText557(), Topology = StringTable.LoadText557(), Gpu = StringTable.LoadText557(), Ram = StringTable.LoadText557(), Board = StringTable.LoadText557(), Drives = StringTable.LoadText557(), Windows = StringTable.LoadText557();

        /// <summary>
        /// Runs six independent WMI queries, each in its own try with an empty catch. A failure in
        /// one section leaves only that field at its placeholder and the others still fill in.
        /// </summary>
        public static HardwareInfo Load()
        {
            var info = new HardwareInfo();
            // Only the first result is used (break). Topology joins two properties of that item
            // with table separators.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2078())) foreach (ManagementObject item in searcher.Get()) { info.Cpu = Convert.ToString(item[StringTable.LoadText410()]).Trim(); info.Topology = Convert.ToString(item[StringTable.GetCachedString2079()]) + StringTable.GetCachedString2080() + Convert.ToString(item[StringTable.GetCachedString2081()]) + StringTable.GetCachedString2082(); break; } } catch { }
            // Takes every result, skips blank names, removes duplicates and joins the rest into
            // one string. With no names left, Gpu keeps its placeholder.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2083())) { var names = new List<string>(); foreach (ManagementObject item in searcher.Get()) { var name = Convert.ToString(item[StringTable.LoadText410()]).Trim(); if (name.Length > 0) names.Add(name); } if (names.Count > 0) info.Gpu = string.Join(StringTable.GetCachedString295(), names.Distinct().ToArray()); } } catch { }
            // Divides a byte count by 1073741824 (2^30) and rounds to one decimal: 17179869184
            // becomes 16 and 8482922496 becomes 7.9. The number is turned into text with the
            // current culture, so the decimal mark can vary.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2084())) foreach (ManagementObject item in searcher.Get()) { info.Ram = Math.Round(Convert.ToDouble(item[StringTable.GetCachedString2085()]) / 1073741824.0, 1) + StringTable.GetCachedString164(); break; } } catch { }
            // Joins two properties of the first result with a separator, then trims, so a missing
            // second property leaves no dangling separator at the end.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2086())) foreach (ManagementObject item in searcher.Get()) { info.Board = (Convert.ToString(item[StringTable.GetCachedString2087()]) + StringTable.GetCachedString1519() + Convert.ToString(item[StringTable.GetCachedString2088()])).Trim(); break; } } catch { }
            // One entry per result: a name, a table separator and a size in whole units of 2^30
            // bytes. For example, 512110190592 bytes gives 476.94, which rounds to 477.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2089())) { var drives = new List<string>(); foreach (ManagementObject item in searcher.Get()) drives.Add((Convert.ToString(item[StringTable.GetCachedString2090()]) + StringTable.GetCachedString2091() + Math.Round(Convert.ToDouble(item[StringTable.GetCachedString1103()]) / 1073741824.0) + StringTable.GetCachedString2092()).Trim()); if (drives.Count > 0) info.Drives = string.Join(StringTable.GetCachedString295(), drives.ToArray()); } } catch { }
            // Only the first result's property is kept.
            try { using (var searcher = new ManagementObjectSearcher(StringTable.GetCachedString2093())) foreach (ManagementObject item in searcher.Get()) { info.Windows = Convert.ToString(item[StringTable.GetCachedString2094()]).Trim(); break; } } catch { }
            return info;
        }
    }

    /// <summary>
    /// One reading from SystemMonitor.Sample. Cpu and Ram are percentages from 0 to 100.
    /// </summary>
    internal sealed class SystemSample
    {
        public double Cpu, Ram;
        /// <summary>
        /// Null when the sample was not detailed or no counter could be read.
        /// </summary>
        public double? Disk, Gpu;
        /// <summary>
        /// May be up to five seconds old, and stays at the last value, or 0 before any read, when
        /// detailed is false.
        /// </summary>
        public int Processes;
        /// <summary>
        /// Filled only in detailed samples, from App2.MemoryStatus.ReadMemoryStatus.
        /// </summary>
        public MemoryStatus Memory;
    }

    /// <summary>
    /// Keeps the baselines and counters that give rate readings their meaning. Create it once, call
    /// Sample repeatedly, and dispose it at the end.
    /// </summary>
    internal sealed class SystemMonitor : IDisposable
    {
        /// <summary>
        /// Returns cumulative idle, kernel and user times in 100-nanosecond FILETIME units. Kernel
        /// time includes idle time.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes")]
        static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

        /// <summary>
        /// The caller must set dwLength to the struct size before the call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", CharSet = CharSet.Auto)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        /// <summary>
        /// Two 32-bit halves of a 64-bit tick count, combined by ToUInt64.
        /// </summary>
        struct FileTime { public uint dwLowDateTime, dwHighDateTime; }

        /// <summary>
        /// Field order and types must match the native MEMORYSTATUSEX layout, because the struct is
        /// passed by reference to GlobalMemoryStatusEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct MemoryStatus { public uint dwLength, dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; }

        /// <summary>
        /// lastIdle, lastKernel and lastUser hold the previous GetSystemTimes totals. disk is null
        /// when its counter could not be created.
        /// </summary>
        ulong lastIdle, lastKernel, lastUser; PerformanceCounter disk;
        /// <summary>
        /// lastProcessRead starts at MinValue, so the first detailed sample always counts
        /// processes.
        /// </summary>
        int cachedProcesses; DateTime lastProcessRead = DateTime.MinValue; readonly List<PerformanceCounter> gpu = new List<PerformanceCounter>();
        /// <summary>
        /// Each counter is primed with one NextValue call, because the first reading of a rate
        /// counter gives no useful value.
        /// </summary>
        public SystemMonitor()
        {
            // The counter is opened read-only. On any failure it is disposed and left null, which
            // Sample then treats as having no disk reading.
            try { disk = new PerformanceCounter(StringTable.GetCachedString2095(), StringTable.GetCachedString2096(), StringTable.GetCachedString2097(), true); disk.NextValue(); } catch { if (disk != null) disk.Dispose(); disk = null; }
            // Counters are created only when 24 or fewer instances match. Inside that limit a
            // failing instance is skipped, so gpu may end up holding fewer counters than there
            // were matches.
            try { var category = new PerformanceCounterCategory(StringTable.GetCachedString2098()); var instances = category.GetInstanceNames(); var matching = instances.Where(IsGpuInstance).ToArray(); if (matching.Length <= 24) foreach (var instance in matching) try { var counter = new PerformanceCounter(StringTable.GetCachedString2098(), StringTable.GetCachedString2099(), instance, true); counter.NextValue(); gpu.Add(counter); } catch { } } catch { }
            // Sets the CPU baseline now. Without it, last* would be zero and the first Sample
            // would report the average since boot.
            ReadCpuUsage();
        }
        /// <summary>
        /// With detailed false, the method reads only CPU and RAM and reuses the cached process
        /// count. That keeps frequent polling cheap.
        /// </summary>
        public SystemSample Sample(bool detailed = true)
        {
            var sample = new SystemSample { Cpu = ReadCpuUsage() };
            // dwLength must be set or GlobalMemoryStatusEx fails.
            MemoryStatus status = new MemoryStatus { dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            // dwMemoryLoad is already a whole percentage. A failed call reports 0 rather than
            // leaving the value unset.
            sample.Ram = GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : 0;
            // When disk is null the call throws inside the try and Disk stays null. A real reading
            // is clamped to the range 0 to 100.
            if (detailed) try { sample.Disk = Math.Max(0, Math.Min(100, disk.NextValue())); } catch { }
            // Sums all matching GPU instances, then clamps: readings of 40 and 75 give 100.
            if (detailed && gpu.Count > 0) try { sample.Gpu = Math.Max(0, Math.Min(100, gpu.Sum(ReadCounter))); } catch { }
            // Counts processes at most once every five seconds, disposing each Process handle. If
            // GetProcesses throws, lastProcessRead is not updated, so the next detailed sample
            // tries again.
            if (detailed && (DateTime.UtcNow - lastProcessRead).TotalSeconds >= 5) { try { var processes = Process.GetProcesses(); cachedProcesses = processes.Length; foreach (var process in processes) process.Dispose(); lastProcessRead = DateTime.UtcNow; } catch { } }
            sample.Processes = cachedProcesses;
            if (detailed) sample.Memory = App2.MemoryStatus.ReadMemoryStatus();
            return sample;
        }
        /// <summary>
        /// Returns busy time as a share of elapsed time since the last call, then stores the new
        /// totals as the next baseline.
        /// </summary>
        double ReadCpuUsage()
        {
            FileTime idleTime, kernelTime, userTime;
            // On failure the method returns 0 and keeps the old baseline, so the next success
            // measures across the whole gap.
            if (!GetSystemTimes(out idleTime, out kernelTime, out userTime)) return 0;
            var idle = ToUInt64(idleTime); var kernel = ToUInt64(kernelTime); var user = ToUInt64(userTime);
            // Kernel plus user is the total elapsed time, because kernel time includes idle. For
            // example, deltas of kernel 1000, user 500 and idle 900 give total 1500 and busy 600,
            // which is 40 percent.
            var total = kernel - lastKernel + (user - lastUser); var idleDelta = idle - lastIdle;
            lastIdle = idle; lastKernel = kernel; lastUser = user;
            // Two calls inside the same clock tick give total 0, which returns 0 instead of
            // dividing by zero.
            return total == 0 ? 0 : Math.Max(0, Math.Min(100, 100d * (total - idleDelta) / total));
        }
        /// <summary>
        /// Releases the counters. Clearing gpu makes a later GPU read see no counters.
        /// </summary>
        public void Dispose() { if (disk != null) disk.Dispose(); foreach (var counter in gpu) counter.Dispose(); gpu.Clear(); }
        /// <summary>
        /// The high half shifts left 32 bits and is ORed with the low half.
        /// </summary>
        static ulong ToUInt64(FileTime time) { return ((ulong)time.dwHighDateTime << 32) | time.dwLowDateTime; }
        /// <summary>
        /// Case-insensitive substring match against one table string.
        /// </summary>
        static bool IsGpuInstance(string instance) { return instance.IndexOf(StringTable.GetCachedString2100(), StringComparison.OrdinalIgnoreCase) >= 0; }
        static double ReadCounter(PerformanceCounter counter) { return counter.NextValue(); }
    }

    /// <summary>
    /// Double-buffered control that draws CPU and optional GPU percentages over a 60-second window,
    /// with the newest sample at the right edge.
    /// </summary>
    internal sealed class UsageGraph : Control
    {
        /// <summary>
        /// Each item holds the sample time (UTC), the CPU value and an optional GPU value. Items
        /// are oldest first.
        /// </summary>
        readonly Queue<Tuple<DateTime, double, double?>> samples = new Queue<Tuple<DateTime, double, double?>>();
        /// <summary>
        /// Double buffering avoids flicker when AddSample invalidates on every sample.
        /// </summary>
        public UsageGraph() { DoubleBuffered = true; BackColor = Color.FromArgb(20, 20, 23); }
        public void AddSample(double cpu, double? gpu)
        {
            // After enqueuing, old items are dropped until at most 60 remain and none is older
            // than 60 seconds. The item just added is never older than that cutoff, so Peek never
            // runs on an empty queue.
            var now = DateTime.UtcNow;
            samples.Enqueue(Tuple.Create(now, cpu, gpu));
            while (samples.Count > 60 || samples.Peek().Item1 < now.AddSeconds(-60)) samples.Dequeue();
            // Requests a repaint so the new point appears.
            Invalidate();
        }
        /// <summary>
        /// Draws three grid lines, then the CPU line, then the GPU line on top of it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // A height of at least 2 keeps the grid step Height / 2 at 1 or more. A step of 0
            // would never end the loop below.
            base.OnPaint(e); if (Height < 2 || Width < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The lines fall at 0, Height / 2 and twice that step. With Height 101 the step is 50,
            // so the lines fall at y = 0, 50 and 100.
            using (var gridPen = new Pen(Color.FromArgb(48, 48, 54))) for (int y = 0; y <= Height; y += Height / 2) e.Graphics.DrawLine(gridPen, 0, y, Width, y);
            // At least two samples are needed to draw a line.
            if (samples.Count < 2) return;
            // Places the x axis relative to the newest sample, not the current time, so the graph
            // does not drift between samples.
            var end = samples.Last().Item1;
            // CPU in purple, using every sample.
            DrawSeries(e.Graphics, samples.Select(sample => ToPoint(end, sample.Item1, sample.Item2)).ToArray(), Color.FromArgb(124, 92, 230));
            // Samples without a GPU value are left out rather than drawn as 0.
            DrawSeries(e.Graphics, samples.Where(sample => sample.Item3.HasValue).Select(sample => ToPoint(end, sample.Item1, sample.Item3.Value)).ToArray(), Color.FromArgb(190, 190, 198));
        }
        /// <summary>
        /// x runs from Width - 1 at age 0 down to 0 at age 60 seconds. y runs from Height - 1 at 0
        /// percent up to 1 at 100 percent. With Width 121 and Height 50, a 30-second-old sample at
        /// 25 percent maps to (60, 37).
        /// </summary>
        PointF ToPoint(DateTime end, DateTime time, double value)
        {
            return new PointF(
                (float)((Width - 1) * (1 - (end - time).TotalSeconds / 60d)),
                (float)((Height - 2) * (1 - Math.Max(0, Math.Min(100, value)) / 100d)) + 1
            );
        }
        /// <summary>
        /// Graphics.DrawLines throws when given fewer than two points, so shorter series are
        /// skipped.
        /// </summary>
        static void DrawSeries(Graphics graphics, PointF[] points, Color color)
        {
            if (points.Length < 2) return;
            using (var pen = new Pen(color, 1.5f)) graphics.DrawLines(pen, points);
        }
    }
}
