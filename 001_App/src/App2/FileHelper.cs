/*
 * Reads, edits and safely replaces a settings file's bytes. ReadAllLines and ReplaceLines decode
 * strictly as UTF-8 unless a byte order mark says otherwise, and ReplaceLines re-encodes edited
 * lines in the document's own encoding, preamble and first line ending. ReplaceFileIfChanged
 * guards a write: it refuses while App.GameProcess reports the game running and when the file on
 * disk no longer matches the bytes the caller read earlier. Before writing it keeps a sidecar copy
 * and a snapshot, then re-reads the file to confirm the result. RestoreFromSidecar sends the
 * sidecar's bytes back through that same guarded path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;
using TweakGuard;

namespace App2
{
    static class FileHelper
    {
        /// <summary>
        /// Each thread sees its own value, null by default, so the self-test exclusion only affects
        /// the thread that set it.
        /// </summary>
        [ThreadStatic]
        internal static string SelfTestDirectory;

        internal static bool ShouldProcessPath(string path)
        {
            // Paths under the self-test folder skip the running-process check entirely, so test
            // writes proceed while the game runs.
            if (SelfTestDirectory != null
                && Path.GetFullPath(path).StartsWith(SelfTestDirectory, StringComparison.OrdinalIgnoreCase))
                return false;
            return App.GameProcess.IsRunning();
        }

        internal static string[] ReadAllLines(byte[] data)
        {
            var lines = new List<string>();
            using (var reader = Open(data))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            return lines.ToArray();
        }

        static StreamReader Open(byte[] data)
        {
            // The strict UTF8Encoding throws on invalid bytes instead of substituting, and BOM
            // detection lets a UTF-16 or UTF-32 mark switch the decoder.
            return new StreamReader(new MemoryStream(data), new UTF8Encoding(false, true), true);
        }

        // The lines replace the whole text; the document's encoding, BOM and
        // line ending are kept.
        internal static byte[] ReplaceLines(byte[] data, IEnumerable<string> changed)
        {
            using (var reader = Open(data))
            {
                var whole = reader.ReadToEnd();
                // CurrentEncoding only reflects BOM detection after reading has started, so
                // ReadToEnd must run first.
                var encoding = reader.CurrentEncoding;
                var preamble = encoding.GetPreamble();
                // The first break found sets the style for the whole output; for "a\r\nb\nc" every
                // joined line uses "\r\n".
                var ending = Regex.Match(whole, @"\r\n|\r|\n").Value;
                // A text with no line break at all falls back to the platform's newline.
                if (ending.Length == 0) ending = Environment.NewLine;
                var text = string.Join(ending, changed.ToArray());
                // A trailing ending is restored only when the original ended with one of these two
                // markers, and never for an empty result.
                if (text.Length > 0 && (whole.EndsWith(StringTable.GetCachedString11()) || whole.EndsWith(Rust.Tab)))
                    text += ending;

                var edited = encoding.GetBytes(text);
                // GetBytes never emits the preamble, so it is put back only when the original
                // bytes actually began with it.
                return preamble.Length > 0 && data.Take(preamble.Length).SequenceEqual(preamble)
                    ? preamble.Concat(edited).ToArray() : edited;
            }
        }

        internal static byte[] ReadFileBytes(string path, string setting)
        {
            // The file name must equal the setting name apart from case; any mismatch reports the
            // setting as missing.
            if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetFileName(path), setting, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(path))
                throw new FileNotFoundException(setting + " is missing.");
            return File.ReadAllBytes(path);
        }

        internal static string WriteSidecar(string configuration, byte[] data)
        {
            // The sidecar location is derived from the configuration path by
            // App.CrosshairUtilities.ResolveImagePath.
            var path = App.CrosshairUtilities.ResolveImagePath(configuration);
            WriteFileAtomically(path, data);
            return path;
        }

        internal static void WriteFileAtomically(string path, byte[] data)
        {
            // An existing target is left as is, so the first sidecar written for a file is never
            // overwritten by later saves.
            if (File.Exists(path)) return;

            // The temporary file sits in the target's folder so the move stays on one volume.
            var temp = Path.Combine(Path.GetDirectoryName(path),
                Guid.NewGuid().ToString(StringTable.GetCachedString99()).Substring(0, 22) + Rust.Temporary);
            try
            {
                File.WriteAllBytes(temp, data);
                try
                {
                    File.Move(temp, path); // atomic, and fails rather than clobbering a concurrent write
                }
                catch (IOException)
                {
                    // If the move failed but the target now exists, another writer won; its
                    // content is kept and the error is dropped.
                    if (!File.Exists(path)) throw;
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static void ReplaceFileIfChanged(string path, byte[] before, byte[] after, Func<bool> unchanged = null,
                                  bool keep = true, Func<bool> isRunning = null)
        {
            // Callers can inject the running test; by default it is ShouldProcessPath for this
            // file.
            var running = isRunning ?? (() => ShouldProcessPath(path));
            // The same check runs before writing and is handed to RecordJournal.WriteAtomically,
            // so both conditions are tested against the file at that point too.
            Action check = () =>
            {
                if (running())
                    throw new InvalidOperationException(Path.GetFileName(path) + " is still being edited while Unturned is running; quit Unturned first.");
                if ((unchanged != null && !unchanged()) || !before.SequenceEqual(File.ReadAllBytes(path)))
                    throw new InvalidOperationException(Path.GetFileName(path) + " changed while Unturned was running; quit Unturned and try again.");
            };

            check();
            // Identical content writes nothing, not even a sidecar or snapshot, though the check
            // above has already run.
            if (before.SequenceEqual(after))
                return;
            if (keep) WriteSidecar(path, before);
            SnapshotStore.SaveSnapshot(path, before);

            RecordJournal.WriteAtomically(path, after, check);

            // Re-reading after the write catches a concurrent writer whose bytes ended up on disk
            // instead of ours.
            if (!File.ReadAllBytes(path).SequenceEqual(after))
                throw new IOException(
                    "Unturned edited " + Path.GetFileName(path) + " while it was being saved. It was not the last writer; press Save again once it has finished.");
        }

        internal static void RestoreFromSidecar(string path, string setting)
        {
            // The live file's current bytes become the baseline, and the sidecar's bytes are
            // written with no new sidecar kept.
            var before = ReadFileBytes(path, setting);
            var sidecar = App.CrosshairUtilities.ResolveImagePath(path);
            if (!File.Exists(sidecar))
                throw new FileNotFoundException("No saved copy of " + setting + " was found.");
            ReplaceFileIfChanged(path, before, File.ReadAllBytes(sidecar), null, false, null);
        }
    }
}
