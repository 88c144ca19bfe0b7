/*
 * Parses a delimited capture log into one series of sample values and keeps a short newest-first
 * text history. ParseSamples finds its columns by header name, keeps rows for two executable
 * names, groups values by the gpu and pid columns and returns the largest group as a FrameCapture,
 * which ReadSummary summarizes. AppendHistory puts a new line at the top of a file under local
 * application data, keeping at most 30 lines, which ReadHistory returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace App2
{
    internal static class SampleHistory
    {
        /// <summary>
        /// Computed once when the class is first used; AppendHistory creates its folder on demand.
        /// </summary>
        private static readonly string HistoryPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), App.Text.StringTable.LoadText606(), App.Text.StringTable.aCC());

        public static string ReadSummary(string path)
        {
            return ParseSamples(path, App.Text.StringTable.GetCachedString38()).Summarize();
        }

        /// <summary>
        /// Rejects files over 64 MiB (64L &lt;&lt; 20 is 67108864 bytes) before parsing. Every
        /// rejection, whether no header, a missing column, more than 256 groups or fewer than two
        /// samples in the largest group, is an InvalidDataException.
        /// </summary>
        internal static FrameCapture ParseSamples(string path, string sampleLabel)
        {
            if (new System.IO.FileInfo(path).Length > 64L << 20) {
                throw new System.IO.InvalidDataException(App.Text.StringTable.abv());
            }
            var accepted = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();
            using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(path)) {
                parser.SetDelimiters(new[] { App.Text.StringTable.Le() });
                var header = parser.ReadFields();
                if (header == null) {
                    throw new System.IO.InvalidDataException(App.Text.StringTable.abW());
                }
                int application = Array.IndexOf(header, App.Text.StringTable.abw());
                int gpu = Array.IndexOf(header, App.Text.StringTable.abX());
                int pid = Array.IndexOf(header, App.Text.StringTable.abx());
                int fps = Array.IndexOf(header, App.Text.StringTable.abY());
                // The value column falls back through two other header names, in order, before the
                // file is rejected.
                if (fps < 0) {
                    fps = Array.IndexOf(header, App.Text.StringTable.aby());
                }
                if (fps < 0) {
                    fps = Array.IndexOf(header, App.Text.StringTable.abZ());
                }
                if (application < 0 || gpu < 0 || pid < 0 || fps < 0) {
                    throw new System.IO.InvalidDataException(App.Text.StringTable.abz());
                }
                // Rows must reach the highest column index: with columns at 0, 3, 5 and 9 a row
                // needs at least 10 fields, and shorter rows are skipped.
                int required = Math.Max(Math.Max(application, gpu), Math.Max(pid, fps));
                while (!parser.EndOfData) {
                    var row = parser.ReadFields();
                    if (row == null || row.Length <= required) {
                        continue;
                    }
                    var executable = System.IO.Path.GetFileName(row[application]);
                    if (!executable.Equals(App.Text.StringTable.XF(), StringComparison.OrdinalIgnoreCase) && !executable.Equals(App.Text.StringTable.aCA(), StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // Parsed with the invariant culture, so a comma decimal separator fails; only
                    // values above 0 and up to 60000 are kept.
                    if (!double.TryParse(row[fps], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || value <= 0 || value > 60000) {
                        continue;
                    }
                    // Each gpu and pid pair gets its own list of values.
                    string key = row[gpu] + App.Text.StringTable.xF() + row[pid];
                    if (!accepted.TryGetValue(key, out var rows)) {
                        if (accepted.Count >= 256) {
                            throw new System.IO.InvalidDataException(App.Text.StringTable.aCa());
                        }
                        accepted[key] = rows = new System.Collections.Generic.List<double>();
                    }
                    rows.Add(value);
                }
            }
            var largest = accepted.Values.OrderByDescending(row => row.Count).FirstOrDefault();
            if (largest == null || largest.Count < 2) {
                throw new System.IO.InvalidDataException(App.Text.StringTable.aCB());
            }
            return new FrameCapture(largest.ToArray(), sampleLabel, null);
        }

        public static string ReadHistory()
        {
            if (!System.IO.File.Exists(HistoryPath)) {
                return App.Text.StringTable.aCb();
            }
            return string.Join(System.Environment.NewLine, System.Linq.Enumerable.Take(System.IO.File.ReadLines(HistoryPath), 30));
        }

        public static void AppendHistory(string formatted)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(HistoryPath));
            // Keeps 29 old lines so the new one makes 30, the same number ReadHistory returns.
            var recent = System.IO.File.Exists(HistoryPath) ? System.IO.File.ReadLines(HistoryPath).Take(29).ToArray() : new string[0];
            var staging = HistoryPath + App.Text.StringTable.LoadText569() + Guid.NewGuid().ToString(App.Text.StringTable.GetCachedString99()) + App.Text.StringTable.Lw();
            try {
                // Writes to a uniquely named staging file first, then swaps it in with
                // File.Replace, or moves it when no history exists yet; the finally block removes
                // the staging file if either step left it behind.
                System.IO.File.WriteAllLines(staging, new[] { formatted }.Concat(recent), System.Text.Encoding.UTF8);
                if (System.IO.File.Exists(HistoryPath)) {
                    System.IO.File.Replace(staging, HistoryPath, null);
                }
                else {
                    System.IO.File.Move(staging, HistoryPath);
                }
            }
            finally {
                if (System.IO.File.Exists(staging)) {
                    System.IO.File.Delete(staging);
                }
            }
        }
    }
}
