/*
 * Scans chosen categories of removable files and the recycle bin, then deletes them while
 * rechecking each file, and separately reads and acts on system entries through WMI and an
 * elevated helper. Scan walks folders through CollectFiles into one ScanResult, sharing a
 * case-insensitive set of seen paths and a cap of 100000 files across categories. BuildReport
 * takes that result, rechecks each file, deletes through an open handle, and tallies skips by
 * reason into a CleanupReport. Free space on the affected drives is measured before and after to
 * report a delta. DeviceRecord loads entries either from a WMI query or from a temporary file
 * written by an elevated command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using App.Text;

namespace App
{
	/// <summary>
	/// Holds one entry with a numeric Id and Type and raw Name and Date strings; both static
	/// loaders return arrays sorted by Id, highest first.
	/// </summary>
	internal sealed class DeviceRecord
	{
		internal int Id, Type;

		internal string Name, Date;

		/// <summary>
		/// Known Type codes 0, 1, 10, 12 and 13 map to fixed labels; any other code falls through
		/// to a prefix label with the number appended, so Type 5 gives the prefix followed by "5".
		/// </summary>
		internal string TypeName {
			get {
				switch (Type)
				{
				case 0:
					return StringTable.GetCachedString86();
				case 1:
					return StringTable.GetCachedString87();
				case 10:
					return StringTable.GetCachedString88();
				case 12:
					return StringTable.GetCachedString89();
				case 13:
					return StringTable.GetCachedString90();
				default:
					return StringTable.GetCachedString91() + Type;
				}
			}
		}

		/// <summary>
		/// Copies four properties of each WMI result into a record and disposes each
		/// ManagementObject right after copying. Convert.ToInt32 turns a null property into 0 and
		/// Convert.ToString turns it into an empty string, so missing values do not throw here.
		/// </summary>
		internal static DeviceRecord[] QueryEntries()
		{
			List<DeviceRecord> entries = new List<DeviceRecord>();

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher((StringTable.GetCachedString92()), (StringTable.GetCachedString93())))
			using (ManagementObjectCollection results = searcher.Get())
				foreach (ManagementObject item in results)
					using (item)
						entries.Add(new DeviceRecord { Id = Convert.ToInt32(item[StringTable.GetCachedString94()]), Type = Convert.ToInt32(item[StringTable.GetCachedString95()]), Name = Convert.ToString(item[StringTable.GetCachedString96()]), Date = Convert.ToString(item[StringTable.GetCachedString97()]) });

			return entries.OrderByDescending(entry => entry.Id).ToArray();
		}

		/// <summary>
		/// Has an elevated command write entries to a temp file, then parses it. Each non-empty
		/// line holds pipe-separated fields: decimal Id, decimal Type, then Name and Date as Base64
		/// of UTF-8, so a pipe inside a name cannot split the fields. A line with fewer than four
		/// fields or a bad number throws out of this method.
		/// </summary>
		internal static DeviceRecord[] LoadExportedEntries()
		{
			// A fresh GUID per call gives every call its own file name.
			string exportPath = Path.Combine(Path.GetTempPath(), StringTable.GetCachedString98() + Guid.NewGuid().ToString((StringTable.GetCachedString99())) + StringTable.GetCachedString100());

			try
			{
				// The path goes through the same replacement used on every value embedded in a
				// command string here.
				string command = StringTable.GetCachedString101() + exportPath.Replace((StringTable.GetCachedString102()), (StringTable.GetCachedString103())) + (StringTable.GetCachedString104());
				
				// Any output other than the expected value counts as failure and becomes the
				// exception message.
				string output = ProcessLauncher.RunElevated(command); if (output != (StringTable.GetCachedString72())) throw new InvalidOperationException(output);

				string[] lines = File.ReadAllLines(exportPath, Encoding.UTF8);
				
				return lines.Where(line => line.Length > 0)
					.Select(line => { string[] fields = line.Split('|'); return new DeviceRecord { Id = int.Parse(fields[0]), Type = int.Parse(fields[1]), Name = Encoding.UTF8.GetString(Convert.FromBase64String(fields[2])), Date = Encoding.UTF8.GetString(Convert.FromBase64String(fields[3])) }; })
					.OrderByDescending(entry => entry.Id).ToArray();
			}
			finally
			{
				// The finally block removes the temp file whether parsing succeeded or threw.
				if (File.Exists(exportPath)) File.Delete(exportPath);
			}
		}

		/// <summary>
		/// Date is parsed as a WMI datetime; a value the converter rejects with ArgumentException
		/// yields a fallback text instead of an exception.
		/// </summary>
		internal string DisplayDate { get { try { return ManagementDateTimeConverter.ToDateTime(Date).ToString(StringTable.GetCachedString105()); } catch (ArgumentException) { return StringTable.GetCachedString106(); } } }

		/// <summary>
		/// The first text is returned only when the key exists and its value equals a boxed int 1;
		/// a string "1" or a missing value fails Equals and gives the second text.
		/// </summary>
		internal static string ReadRegistryState()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StringTable.GetCachedString107()))
			if (key != null && Equals(key.GetValue(StringTable.GetCachedString108()), 1))
					return StringTable.GetCachedString109();

			return StringTable.GetCachedString110();
		}

		/// <summary>
		/// The escaped target is embedded twice in the elevated command. Output equal to the
		/// expected value maps to a success text, output ending in a fixed suffix maps to another
		/// fixed text, and anything else is returned raw.
		/// </summary>
		internal static string RunCommand(string target)
		{
			string escaped = target.Replace((StringTable.GetCachedString102()), (StringTable.GetCachedString103()));
			string command = StringTable.GetCachedString111() + escaped + StringTable.GetCachedString112() + escaped + StringTable.GetCachedString113();
			string output = ProcessLauncher.RunElevated(command);
			
			return output == (StringTable.GetCachedString72()) ? StringTable.GetCachedString116() : output.EndsWith(StringTable.GetCachedString114(), StringComparison.Ordinal) ? StringTable.GetCachedString115() : output;
		}

		/// <summary>
		/// Id is formatted with the invariant culture so its digits do not depend on the current
		/// culture; it appears three times in the command, with the escaped Date once.
		/// </summary>
		internal string ComputeSignature()
		{
			string id = Id.ToString((CultureInfo.InvariantCulture));
			string command = StringTable.GetCachedString117() + id + StringTable.GetCachedString118() + Date.Replace((StringTable.GetCachedString102()), (StringTable.GetCachedString103())) + StringTable.GetCachedString119() + id + StringTable.GetCachedString120() + id + StringTable.GetCachedString121();
			string output = ProcessLauncher.RunElevated(command);
			
			return output != StringTable.GetCachedString72() ? output : StringTable.GetCachedString122();
		}
	}

	/// <summary>
	/// Describes one selectable category; Scan matches selection by Name, and NativePage stays null
	/// unless given.
	/// </summary>
	internal sealed class CleanupCategory
	{
		internal readonly string Name, Hint, NativePage;

		internal readonly bool ByDefault;

		internal CleanupCategory(string name, string hint, bool byDefault = false, string nativePage = null) { Name = name; Hint = hint; ByDefault = byDefault; NativePage = nativePage; }
	}

	/// <summary>
	/// Written, Created and Bytes are the scan-time values that DeleteVerified compares again
	/// before deleting, so any change in between makes the file a skip. Root is the folder the walk
	/// started from, used to check the path still lies under it.
	/// </summary>
	internal sealed class CleanupFile
	{
		internal string Category, Root, Path, Browser;
		internal long Bytes;
		internal DateTime Written, Created;
	}

	internal sealed class ScanResult
	{
		internal long RecycleBytes, RecycleItems;
		/// <summary>
		/// Recomputed on every read by summing the list, with the recycle bin bytes added.
		/// </summary>
		internal long Bytes { get { return Files.Sum(file => file.Bytes) + RecycleBytes; } }
		internal readonly List<CleanupFile> Files = new List<CleanupFile>();
		internal readonly List<string> Notes = new List<string>();
	}

	internal sealed class CleanupReport
	{
		internal long Bytes, Files, Bin, Skipped;
		internal long? FreeSpaceDelta;

		internal readonly Dictionary<string, long> Reasons = new Dictionary<string, long>();
		
		/// <summary>
		/// TryGetValue leaves previous at 0 for a new reason, so the first skip for a reason stores
		/// 1 and the second stores 2; Skipped rises by the same count.
		/// </summary>
		internal void AddSkipped(string reason, long count = 1L) { Skipped += count; long previous; Reasons.TryGetValue(reason, out previous); Reasons[reason] = previous + count; }

		public override string ToString()
		{
			// A null FreeSpaceDelta prints a placeholder; otherwise one of two sign texts precedes
			// the size of the absolute value, so -2048 prints the negative text and then
			// FormatSize(2048).
			return (StringTable.GetCachedString123()) + Files + (StringTable.GetCachedString124()) + Bin + (StringTable.GetCachedString125()) + FileScanner.FormatSize(Bytes) + (StringTable.GetCachedString126()) + (FreeSpaceDelta == null ? StringTable.GetCachedString127() : (FreeSpaceDelta >= 0 ? StringTable.GetCachedString128() : StringTable.GetCachedString129()) + FileScanner.FormatSize(Math.Abs((long)FreeSpaceDelta))) + (StringTable.GetCachedString130()) + Skipped + string.Concat(Reasons.Select(reason => StringTable.GetCachedString131() + reason.Key + StringTable.GetCachedString37() + reason.Value));
		}
	}

	internal static class FileScanner
	{
		/// <summary>
		/// Joins the two 32-bit halves of a Windows FILETIME into one 100-nanosecond count
		/// comparable with DateTime.ToFileTimeUtc; High 1 and Low 5 give 4294967301.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct FileTime { internal uint Low, High; internal long ToLong() { return (long)High << 32 | Low; } }

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint length, uint flags);

		/// <summary>
		/// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout, so field order and sizes must stay
		/// as declared for the marshaler.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct FileInformation
		{
			[MarshalAs(UnmanagedType.I4)] internal FileAttributes Attributes;
			internal FileTime Created, Read, Written; internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
		}

		[DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInformation information);

		[DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int informationClass, ref byte information, uint size);

		/// <summary>
		/// Size must be set to the marshaled struct size before the call, which QueryRecycleBin
		/// does.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct RecycleBinInfo { public uint Size; public long Bytes, Items; }

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHQueryRecycleBin(string rootPath, ref RecycleBinInfo info);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHEmptyRecycleBin(IntPtr owner, string rootPath, uint flags);

		/// <summary>
		/// Scan acts on the first four entries by index, and only the first is selected by default;
		/// entries 4 to 6 carry a NativePage value.
		/// </summary>
		internal static readonly CleanupCategory[] Categories = new CleanupCategory[] { new CleanupCategory(StringTable.GetCachedString172(), StringTable.GetCachedString173(), true), new CleanupCategory(StringTable.GetCachedString174(), StringTable.GetCachedString175(), false), new CleanupCategory(StringTable.GetCachedString176(), StringTable.GetCachedString177(), false), new CleanupCategory(StringTable.GetCachedString178(), StringTable.GetCachedString179(), false), new CleanupCategory(StringTable.GetCachedString180(), StringTable.GetCachedString181(), false, StringTable.GetCachedString182()), new CleanupCategory(StringTable.GetCachedString183(), StringTable.GetCachedString184(), false, StringTable.GetCachedString185()), new CleanupCategory(StringTable.GetCachedString186(), StringTable.GetCachedString187(), false, StringTable.GetCachedString185()), new CleanupCategory(StringTable.GetCachedString188(), StringTable.GetCachedString189(), false) };

		/// <summary>
		/// One seen set serves every category, so a file reachable from two roots is listed once,
		/// under the first category that reaches it.
		/// </summary>
		internal static ScanResult Scan(string baseFolder, ISet<string> selected)
		{
			ScanResult result = new ScanResult(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// The two folders join the same relative part onto local app data and the Windows
			// folder; Distinct drops one if they are equal. Only files last written over a day ago
			// qualify.
			if (selected.Contains(Categories[0].Name))
				foreach (string folder in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetCachedString132()), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.GetCachedString132()) }.Distinct(StringComparer.OrdinalIgnoreCase))
					CollectFiles(result, seen, folder, Categories[0].Name, DateTime.UtcNow.AddDays(-1d), null, null);

			if (selected.Contains(Categories[1].Name))
			{
				string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

				// Each pair holds a process name and the parent folder of that browser's profiles
				// under local app data.
				string[][] browsers = { new[] { StringTable.GetCachedString133(), Path.Combine(localData, StringTable.GetCachedString134()) }, new[] { StringTable.GetCachedString135(), Path.Combine(localData, StringTable.GetCachedString136()) }, new[] { StringTable.GetCachedString137(), Path.Combine(localData, StringTable.GetCachedString138()) }, new[] { StringTable.GetCachedString139(), Path.Combine(localData , StringTable.GetCachedString140()) } };

				foreach (string[] browser in browsers)

				try
				{
					// A running browser is only noted and its cache skipped whole; otherwise
					// profiles are read only when the parent folder has no reparse point on its
					// path.
					if (IsRunning(browser[0])) result.Notes.Add(browser[0] + StringTable.GetCachedString141()); else //running
					if (Directory.Exists(browser[1]) && HasNoReparsePoint(browser[1])) foreach (string profile in Directory.GetDirectories(browser[1]))
					{
						string profileName = Path.GetFileName(profile);

						// Browsers other than the fourth take only profiles with one fixed name or
						// prefix; the fourth takes every profile with a different cache subfolder.
						// writtenBefore is now, so almost any file qualifies by age.
						if (browser[0] != (StringTable.GetCachedString139()) && profileName != (StringTable.GetCachedString142()) && !profileName.StartsWith(StringTable.GetCachedString143(), StringComparison.Ordinal)) continue;  string cacheFolder = browser[0] == (StringTable.GetCachedString139()) ? Path.Combine(profile, StringTable.GetCachedString145()) : Path.Combine(profile, StringTable.GetCachedString144()); CollectFiles(result, seen, cacheFolder, Categories[1].Name, DateTime.UtcNow, browser[0], null);
					}
				}
				catch (SystemException error)
				{ result.Notes.Add(browser[0] + StringTable.GetCachedString146() + error.Message); }
			}

			// Takes files under a fixed subfolder of baseFolder that are over seven days old and
			// pass the extension filter.
			if (selected.Contains(Categories[2].Name))
				CollectFiles(result, seen, Path.Combine(baseFolder, StringTable.GetCachedString147()), Categories[2].Name, DateTime.UtcNow.AddDays(-7d), null, HasCleanableExtension);

			// Only the bin's counts are recorded here; BuildReport compares them again before
			// emptying.
			if (selected.Contains(Categories[3].Name)) try
			{ RecycleBinInfo info = QueryRecycleBin(); result.RecycleBytes = info.Bytes; result.RecycleItems = info.Items; } catch (SystemException error) { result.Notes.Add(StringTable.GetCachedString148() + error.Message); }

			return result;
		}

		/// <summary>
		/// Walks depth first with an explicit stack instead of recursion. A folder that is
		/// protected or has a reparse point on its path is skipped before its children are pushed,
		/// so its whole subtree is left out. An exception in one folder ends only that folder, and
		/// these error notes stop once Notes holds 20.
		/// </summary>
		internal static void CollectFiles(ScanResult result, HashSet<string> seen, string root, string category, DateTime writtenBefore, string browser, Func<string, bool> filter)
		{
			var pending = new Stack<string>();

			if (!Directory.Exists(root))
				return;

			pending.Push(root);

			// The cap counts every file in the result, so categories scanned later can get fewer
			// slots.
			while (pending.Count > 0 && result.Files.Count < 100000)
			{
				string folder = pending.Pop();

				try
				{
					if (!HasNoReparsePoint(folder) || IsProtectedPath(folder)) continue;

					foreach (string subfolder in Directory.EnumerateDirectories(folder)) pending.Push(subfolder);

					foreach (string path in Directory.EnumerateFiles(folder))
					{
						if (result.Files.Count >= 100000)
							break;

						FileInfo info = new FileInfo(path);

						// seen.Add comes last, so a path is marked seen only after every other
						// test passes; the negated comparison keeps files written strictly before
						// the cutoff.
						if (!IsProtectedPath(path) && (filter == null || filter(path)) && (info.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) == 0 && !(info.LastWriteTimeUtc >= writtenBefore) && seen.Add(info.FullName))
							result.Files.Add(new CleanupFile { Category = category, Root = root, Path = info.FullName, Browser = browser, Written = info.LastWriteTimeUtc, Created = info.CreationTimeUtc, Bytes = info.Length });
					}
				}
				catch (SystemException error)
				{ if (result.Notes.Count < 20) result.Notes.Add(category + StringTable.GetCachedString146() + error.Message); }
			}

			if (result.Files.Count >= 100000)
				result.Notes.Add(StringTable.GetCachedString149());
		}

		/// <summary>
		/// Drives are the roots of the scanned files, plus every fixed and removable drive when the
		/// bin will be emptied, and free space is summed over them before and after. Each file
		/// passes location, reparse, protection and read-only checks, then a running-browser check,
		/// then DeleteVerified; an exception becomes its own skip reason and the loop goes on.
		/// </summary>
		internal static CleanupReport BuildReport(ScanResult scan, bool emptyRecycleBin, IntPtr owner)
		{
			CleanupReport report = new CleanupReport(); IEnumerable<string> roots = scan.Files.Select(entry => Path.GetPathRoot(entry.Path));

			if (emptyRecycleBin && scan.RecycleItems > 0) roots = roots.Concat(DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable).Select(drive => drive.Name));

			string[] drives = roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

			long? freeBefore = GetFreeSpace(drives);

			foreach (CleanupFile file in scan.Files) try
			{
				FileInfo info = new FileInfo(file.Path);

				// Trailing backslashes are trimmed from the root before a fixed text is appended,
				// so a root compares the same whether or not it ends in a backslash.
				if (!Path.GetFullPath(file.Path).StartsWith(Path.GetFullPath(file.Root).TrimEnd('\\') + StringTable.GetCachedString150(), StringComparison.OrdinalIgnoreCase) || !HasNoReparsePoint(info.FullName) || IsProtectedPath(info.FullName) || (info.Attributes & FileAttributes.ReadOnly) != 0) { report.AddSkipped(StringTable.GetCachedString151()); continue; }

				if (file.Browser != null && IsRunning(file.Browser)) { report.AddSkipped(StringTable.GetCachedString152()); continue; }

				if (!DeleteVerified(file)) { report.AddSkipped(StringTable.GetCachedString153()); continue; }

				report.Files++; report.Bytes += file.Bytes;
			}
			catch (SystemException error)
			{ report.AddSkipped(error.Message); }

			// The bin is emptied only if its counts still match the scan; otherwise every scanned
			// item counts as skipped. Flags 0x7 suppress confirmation, progress UI and sound, and
			// a null root covers all drives. Drops in items and bytes are clamped at zero, and a
			// failing HRESULT or leftover items add at least one skip.
			if (emptyRecycleBin && scan.RecycleItems > 0) try
			{ RecycleBinInfo before = QueryRecycleBin(); if (before.Items != scan.RecycleItems || before.Bytes != scan.RecycleBytes) report.AddSkipped(StringTable.GetCachedString154(), scan.RecycleItems); else { int hr = SHEmptyRecycleBin(owner, null, 0x00000007); RecycleBinInfo after = QueryRecycleBin(); report.Bin = Math.Max(0, before.Items - after.Items); report.Bytes += Math.Max(0, before.Bytes - after.Bytes); if (hr != 0 || after.Items > 0) report.AddSkipped(StringTable.GetCachedString155(), Math.Max(1, after.Items)); } }
			catch (SystemException error)
			{ report.AddSkipped(error.Message, scan.RecycleItems); }

			// Lifted subtraction makes the delta null if either measurement failed; 100 bytes free
			// before and 150 after gives +50.
			report.FreeSpaceDelta = GetFreeSpace(drives) - freeBefore;
			return report;
		}

		private static long? GetFreeSpace(string[] roots)
		{
			// Only ready drives are summed; a SystemException from any root yields null.
			try { return roots.Select(root => new DriveInfo(root)).Where(drive => drive.IsReady).Sum(drive => drive.TotalFreeSpace); }
			catch (SystemException) { return null; }
		}

		/// <summary>
		/// 0x10080 combines DELETE with FILE_READ_ATTRIBUTES, 3 is OPEN_EXISTING, and 0x200000
		/// opens a reparse point itself rather than its target.
		/// </summary>
		private const uint DeleteAndReadAttributes = 0x10080, OpenExisting = 3, OpenReparsePoint = 0x200000;
		private const FileAttributes UnsafeAttributes = FileAttributes.ReadOnly | FileAttributes.Directory | FileAttributes.ReparsePoint;

		/// <summary>
		/// Opens with share mode 0, so no one else can open the file between the checks and the
		/// delete. The final path from the handle must equal the scanned full path, and attributes,
		/// size and both timestamps must match scan values, or false is returned untouched. The
		/// delete is set on the handle and takes effect when it closes at the end of the using
		/// block; open or query failures throw Win32Exception for BuildReport to record.
		/// </summary>
		private static bool DeleteVerified(CleanupFile file)
		{
			using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFile(file.Path, DeleteAndReadAttributes, 0, IntPtr.Zero, OpenExisting, OpenReparsePoint, IntPtr.Zero))
			{
				if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());

				// A return value at or above this capacity means the path did not fit, and the
				// check below treats that as a mismatch.
				StringBuilder finalPath = new StringBuilder(32768);

				uint length = GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);

				if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());

				string resolved = finalPath.ToString();

				// When the resolved path begins with one of two fixed prefixes, its first eight
				// characters are replaced or its first four dropped, so it can be compared with
				// GetFullPath output.
				if (resolved.StartsWith(StringTable.GetCachedString156(), StringComparison.OrdinalIgnoreCase)) resolved = StringTable.GetCachedString157() + resolved.Substring(8); else if (resolved.StartsWith(StringTable.GetCachedString158(), StringComparison.Ordinal)) resolved = resolved.Substring(4);

				if (!GetFileInformationByHandle(handle, out FileInformation information)) throw new Win32Exception(Marshal.GetLastWin32Error());

				// Size joins the two halves, so SizeHigh 1 with SizeLow 0 means 4294967296 bytes.
				if (length >= finalPath.Capacity || !string.Equals(resolved, Path.GetFullPath(file.Path), StringComparison.OrdinalIgnoreCase) || (information.Attributes & UnsafeAttributes) != 0 || ((long)information.SizeHigh << 32 | information.SizeLow) != file.Bytes || information.Written.ToLong() != file.Written.ToFileTimeUtc() || information.Created.ToLong() != file.Created.ToFileTimeUtc()) return false;

				// Class 4 is FileDispositionInfo, and the byte 1 sets its DeleteFile flag.
				byte deleteFile = 0x01; if (!SetFileInformationByHandle(handle, 0x04, ref deleteFile, sizeof(byte))) throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			return true;
		}

		internal static bool IsRunning(string processName)
		{
			Process[] processes = Process.GetProcessesByName(processName);

			// Only the count matters, so each Process object is disposed at once.
			foreach(Process process in processes) process.Dispose();

			return processes.Length > 0;
		}

		/// <summary>
		/// The path is split on the directory separator; it is protected when any segment contains
		/// one fixed text or equals one of four others, ignoring case.
		/// </summary>
		private static bool IsProtectedPath(string path) { return path.Split(Path.DirectorySeparatorChar).Any(part => part.IndexOf(StringTable.GetCachedString167(), StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(part, StringTable.GetCachedString168(), StringComparison.OrdinalIgnoreCase) || string.Equals(part, StringTable.GetCachedString169(), StringComparison.OrdinalIgnoreCase) || string.Equals(part, StringTable.GetCachedString170(), StringComparison.OrdinalIgnoreCase) || string.Equals(part, StringTable.GetCachedString171(), StringComparison.OrdinalIgnoreCase)); }

		/// <summary>
		/// Checks the path and each parent up to the root, where GetDirectoryName returns null; a
		/// missing level makes GetAttributes throw, which callers catch as SystemException.
		/// </summary>
		private static bool HasNoReparsePoint(string path) { for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false; return true; }

		/// <summary>
		/// Thresholds rise by powers of 1024, so 1536 falls in the second branch as 1.5; sizes from
		/// 1 GiB up reuse the megabyte format string.
		/// </summary>
		internal static string FormatSize(long bytes)
		{
			if (bytes < 1024) return bytes + (StringTable.GetCachedString159());
			else if (bytes < 1024 * 1024)
			{ double kilobytes = bytes / 1024d; return kilobytes.ToString((StringTable.GetCachedString160())) + (StringTable.GetCachedString161()); }
			else if (bytes < 1024 * 1024 * 1024)
			{ double megabytes = bytes / 1024d / 1024; return megabytes.ToString((StringTable.GetCachedString162())) + (StringTable.GetCachedString163()); }
			return (bytes / 1024d / 1024 / 1024).ToString((StringTable.GetCachedString162())) + (StringTable.GetCachedString164());
		}

		/// <summary>
		/// Size is set before the call, and a nonzero HRESULT is rethrown as an exception; a null
		/// root covers all drives.
		/// </summary>
		private static RecycleBinInfo QueryRecycleBin() { var info = new RecycleBinInfo { Size = (uint)Marshal.SizeOf(typeof(RecycleBinInfo)) }; int hr = SHQueryRecycleBin(null, ref info); if (hr != 0) Marshal.ThrowExceptionForHR(hr); return info; }

		/// <summary>
		/// Accepts either of two endings, ignoring case.
		/// </summary>
		private static bool HasCleanableExtension(string path) { return path.EndsWith(StringTable.GetCachedString165(), StringComparison.OrdinalIgnoreCase) || path.EndsWith(StringTable.GetCachedString166(), StringComparison.OrdinalIgnoreCase); }
	}

	internal sealed class UpdateInfo
	{
		internal string
			Identity,
			Title,
			Version;
		internal int Revision;
		
		internal DateTime Date;

		/// <summary>
		/// The ?? operator binds looser than +, so a null Version yields the prefix text joined
		/// with the formatted Date.
		/// </summary>
		internal string Display { get { return Version ?? StringTable.GetCachedString190() + Date.ToString((StringTable.GetCachedString191())); } }

		internal bool NeedsWindows;

		internal string Terms = StringTable.GetCachedString38(), AcceptedTerms = StringTable.GetCachedString38();
	}

	internal sealed class DriverUpdate
	{
		internal string Id, Name, Group, Version, Vendor;

		internal string[] Hardware;

		internal DateTime Date;

		internal bool Checked;

		/// <summary>
		/// An attached Update chooses between two texts by NeedsWindows; without one, Checked picks
		/// between the other two.
		/// </summary>
		internal string Status
		{
			get
			{
				if (Update != null)
					return Update.NeedsWindows ? StringTable.GetCachedString193() : StringTable.GetCachedString192();
				else if (Checked)
					return StringTable.GetCachedString195();

				return StringTable.GetCachedString194();
			}
		}

		internal UpdateInfo Update;
	}
}
