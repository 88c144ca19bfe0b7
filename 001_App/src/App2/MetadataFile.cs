using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;

namespace App2
{
    /// <summary>
    /// The game's key-bindings file (LoadText561), one binding line a key. The counterpart of
    /// ProfileManager for the settings file: writes go through FileHelper, which keeps the first
    /// original as a sidecar backup next to the file.
    /// </summary>
    internal static class MetadataFile
    {
        public static string BuildMetadataLine(string key, string action)
        {
            return StringTable.WV() + key + StringTable.Wv() + action.Replace(StringTable.WU(), StringTable.Wt()) + StringTable.WU();
        }

        /// <summary>Throws for a key or action that cannot be written as one binding line.</summary>
        public static void ValidateKeyValue(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Trim().Any(char.IsWhiteSpace) || key.Contains(StringTable.WU())
                || string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidOperationException(StringTable.XA());
        }

        /// <summary>The bound action of the last line for key, or "" when none binds it.</summary>
        public static string FindValue(IEnumerable<string> lines, string key)
        {
            string found = string.Empty;
            foreach (var line in lines)
            {
                string lineKey, action;
                if (ParseLine(line, out lineKey, out action) && Same(lineKey, key)) found = action;
            }
            return found;
        }

        public static string ReadFileValue(string path, string key)
        {
            return FindValue(FileHelper.ReadAllLines(FileHelper.ReadFileBytes(path, StringTable.LoadText561())), key);
        }

        public static Dictionary<string, string> ReadValues(string path, IEnumerable<string> keys)
        {
            var lines = FileHelper.ReadAllLines(FileHelper.ReadFileBytes(path, StringTable.LoadText561()));
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys) values[key] = FindValue(lines, key);
            return values;
        }

        /// <summary>
        /// Binds key to value. When original is given, it is the content the caller showed and the
        /// file must still hold it; otherwise the file is read now.
        /// </summary>
        public static void WriteValue(string path, string key, string value, byte[] original)
        {
            ValidateKeyValue(key, value);
            Write(path, original ?? FileHelper.ReadFileBytes(path, StringTable.LoadText561()), key, value);
        }

        /// <summary>
        /// Takes key's binding back from the backup; a key the backup does not bind is unbound.
        /// </summary>
        public static void ImportSidecarValue(string path, string key)
        {
            var backup = GetMetadataPath(path);
            if (!File.Exists(backup)) throw new FileNotFoundException(StringTable.wR());
            var value = FindValue(FileHelper.ReadAllLines(File.ReadAllBytes(backup)), key);
            Write(path, FileHelper.ReadFileBytes(path, StringTable.LoadText561()), key, value.Length == 0 ? null : value);
        }

        /// <summary>Puts the whole file back as the backup holds it.</summary>
        public static void ClearMetadata(string path)
        {
            FileHelper.RestoreFromSidecar(path, StringTable.LoadText561());
        }

        /// <summary>The backup (sidecar) path of the file.</summary>
        public static string GetMetadataPath(string path)
        {
            return global::App.CrosshairUtilities.ResolveImagePath(path);
        }

        /// <summary>
        /// Lines binding key are replaced where they stand (or dropped for a null value); a key not
        /// bound yet is appended. Other lines are kept as they are.
        /// </summary>
        private static void Write(string path, byte[] original, string key, string value)
        {
            var lines = new List<string>();
            bool written = false;
            foreach (var line in FileHelper.ReadAllLines(original))
            {
                string lineKey, action;
                if (!ParseLine(line, out lineKey, out action) || !Same(lineKey, key)) lines.Add(line);
                else if (value != null) { lines.Add(BuildMetadataLine(key.Trim(), value)); written = true; }
            }
            if (value != null && !written) lines.Add(BuildMetadataLine(key.Trim(), value));
            FileHelper.ReplaceFileIfChanged(path, original, FileHelper.ReplaceLines(original, lines), null, true, null);
        }

        /// <summary>Reads a line written by BuildMetadataLine back into its key and action.</summary>
        private static bool ParseLine(string line, out string key, out string action)
        {
            key = action = null;
            var text = line.Trim();
            if (!text.StartsWith(StringTable.WV(), StringComparison.OrdinalIgnoreCase)) return false;
            var rest = text.Substring(StringTable.WV().Length);
            int split = rest.IndexOf(StringTable.Wv(), StringComparison.Ordinal);
            if (split < 0) return false;
            key = rest.Substring(0, split).Trim();
            action = rest.Substring(split + StringTable.Wv().Length);
            if (action.EndsWith(StringTable.WU(), StringComparison.Ordinal)) action = action.Substring(0, action.Length - StringTable.WU().Length);
            action = action.Replace(StringTable.Wt(), StringTable.WU());
            return true;
        }

        private static bool Same(string left, string right)
        {
            return string.Equals(left, (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
