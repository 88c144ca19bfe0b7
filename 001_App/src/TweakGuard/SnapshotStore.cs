/*
 * Writes snapshots of one specifically named file into a subfolder beside it. Each snapshot is
 * named after a truncated SHA-256 digest of its bytes, so saving the same content twice writes to
 * the same path. Saving reads the written file back and compares it with the input. Listing
 * collects the snapshot files that match a name pattern, leaves out any whose digest equals that
 * of the live file, adds the live file itself, and sorts newest first. Reading checks the digest
 * again for files whose names match a digest pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using App;
using App.Text;
using App2;

namespace TweakGuard {
    /// <summary>
    /// Keeps snapshots of a file in a folder beside it, named by the SHA-256 digest of their
    /// content, lists them newest first and verifies the digest when one is read back.
    /// </summary>
    internal static class SnapshotStore {
        /// <summary>
        /// Caption is one of two fixed labels, marking either a stored snapshot or the live file.
        /// Saved holds UTC and is shown in local time.
        /// </summary>
        internal sealed class SnapshotEntry {
            internal string Path;
            internal string Caption;
            internal DateTime Saved;
            public override string ToString() {
                return Saved.ToLocalTime().ToString(StringTable.GetCachedString105()) + StringTable.GetCachedString37() + Caption;
            }
        }

        private static string SnapshotDirectory(string file) {
            return Path.Combine(Path.GetDirectoryName(file), StringTable.aIe());
        }

        private static string Digest(byte[] content) {
            using (SHA256 sha = SHA256.Create()) {
                // Takes the first 14 of the 32 hash bytes. BitConverter.ToString formats them as
                // dash-separated uppercase hex, then one substring is replaced and the result is
                // lowercased.
                return BitConverter.ToString(sha.ComputeHash(content), 0, 14).Replace(StringTable.YT(), StringTable.GetCachedString38()).ToLowerInvariant();
            }
        }

        internal static void SaveSnapshot(string file, byte[] content) {
            // Files with any other name are silently not snapshotted; the name is compared without
            // regard to case.
            if (!string.Equals(Path.GetFileName(file), StringTable.LoadText511(), StringComparison.OrdinalIgnoreCase)) return;
            string directory = SnapshotDirectory(file);
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, Digest(content) + StringTable.aIF());
            FileHelper.WriteFileAtomically(target, content);
            // The bytes on disk are compared with the input after the write, and
            // InvalidDataException is thrown when they differ.
            if (!File.ReadAllBytes(target).SequenceEqual(content)) throw new InvalidDataException(StringTable.aIf());
        }

        internal static SnapshotEntry[] ListSnapshots(string file) {
            string directory = SnapshotDirectory(file);
            string live = CrosshairUtilities.ResolveImagePath(file);
            var entries = new List<SnapshotEntry>();
            // When the live file does not exist, liveDigest is null, no snapshot is excluded and
            // no live entry is added.
            string liveDigest = File.Exists(live) ? Digest(File.ReadAllBytes(live)) : null;
            if (Directory.Exists(directory)) foreach (string path in Directory.EnumerateFiles(directory, StringTable.aIG())) {
                // A snapshot whose digest name equals the live file's digest duplicates the
                // current content, so it is left out of the list.
                if (Path.GetFileNameWithoutExtension(path) != liveDigest && Regex.IsMatch(Path.GetFileName(path), StringTable.aIg()))
                    entries.Add(new SnapshotEntry { Path = path, Saved = File.GetLastWriteTimeUtc(path), Caption = StringTable.aIH() });
            }
            if (liveDigest != null) entries.Add(new SnapshotEntry { Path = live, Saved = File.GetLastWriteTimeUtc(live), Caption = StringTable.aIh() });
            // Sorted newest first; entries with equal times are ordered by path, ignoring case.
            return entries.OrderByDescending(SavedOf).ThenBy(PathOf, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal static byte[] ReadSnapshot(SnapshotEntry entry) {
            byte[] content = File.ReadAllBytes(entry.Path);
            string name = Path.GetFileNameWithoutExtension(entry.Path);
            // Only names that match the digest pattern are checked against a fresh digest. Other
            // entries, such as the live file, are returned as read.
            if (Regex.IsMatch(name, StringTable.aII()) && Digest(content) != name) throw new InvalidDataException(StringTable.aIi());
            return content;
        }
        private static DateTime SavedOf(SnapshotEntry entry) { return entry.Saved; }
        private static string PathOf(SnapshotEntry entry) { return entry.Path; }
    }
}
