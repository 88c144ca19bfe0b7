/*
 * Holds one measured run of frame times and turns it into FPS figures, and also stores runs on
 * disk and reads them back. FrameCapture sorts its frames slowest-first once, at construction, so
 * the 1% and 0.1% low figures can be taken from the head of that copy. Summarize and
 * DescribeDifference format those figures through StringTable. CaptureStore.Save writes a run as
 * magic string, binary date, conditions, count and raw doubles into an in-memory buffer and hands
 * it to an atomic write. Load reads the same layout back and rejects files whose size, count or
 * frame values fall outside fixed bounds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Text;

namespace App2
{
    // A set of frame times in milliseconds (one element of this is roughly one rendered frame)
    // along with what was being observed while measuring it, or empty for a plain run.
    internal sealed class FrameCapture
    {
        public readonly double[] Frames;
        public readonly string Conditions;
        internal readonly DateTime Measured;
        /// <summary>
        /// Copy of Frames ordered slowest (largest ms) first, built once in the constructor so each
        /// AverageLow call only takes a prefix instead of sorting again.
        /// </summary>
        private readonly double[] sorted;

        public double AverageFps
        {
            // Reciprocal of the mean frame time: a 16.67 ms mean gives 1000 / 16.67 ≈ 60 FPS. Like
            // MeanFrame, this throws InvalidOperationException from Average when Frames is empty.
            get { return 1000.0 / MeanFrame; }
        }

        internal double MeanFrame
        {
            get { return Frames.Average(); }
        }

        public FrameCapture(double[] frames, string conditions, DateTime? measured = null)
        {
            Frames = frames;
            Conditions = conditions;
            // A null date stamps the run with the current local time, while Load passes the stored
            // value so a reloaded run keeps the time it was measured.
            Measured = measured ?? DateTime.Now;
            sorted = frames.OrderByDescending(x => x).ToArray();
        }

        // the average FPS over the slowest 1/x of the frames; undefined when fewer than x frames are recorded
        private double? AverageLow(int reciprocal)
        {
            if (Frames.Length < reciprocal)
                return null;
            // The slice is rounded up so at least one frame is used: 250 frames with reciprocal
            // 100 give ceil(2.5) = 3 slowest frames, and a 40 ms mean over those gives 25 FPS.
            return 1000.0 / sorted.Take((int)Math.Ceiling(Frames.Length / (double)reciprocal)).Average();
        }

        private static string Fps(double? value)
        {
            // A null value, meaning too few frames for that low figure, is shown as fixed text
            // instead of a number.
            return value.HasValue ? value.Value.ToString(StringTable.FpsFormat()) : StringTable.LoadText557();
        }

        internal string DescribeDifference(FrameCapture baseline)
        {
            double? low100 = this.AverageLow(100);
            double? lowBaselineOnBaseline = baseline.AverageLow(100);
            // Nullable arithmetic makes the result null when either run has fewer than 100 frames,
            // which selects the unavailable text below instead of a formatted number.
            double? lowPercentDifference = (low100 - lowBaselineOnBaseline);

            return string.Format(StringTable.DifferenceFormat(),
                AverageFps - baseline.AverageFps,
                lowPercentDifference.HasValue ? lowPercentDifference.Value.ToString(StringTable.DifferenceNumberFormat()) : StringTable.DifferenceUnavailable(),
                MeanFrame - baseline.MeanFrame);
        }

        public string Summarize()
        {
            // Placeholders receive, in order: date, frame count, average FPS, 1% low, 0.1% low,
            // the number of frames slower than 50 ms (below 20 FPS), and the mean frame time.
            string report = string.Format(StringTable.ReportFormat(), this.Measured, this.Frames.Length, this.AverageFps, Fps(AverageLow(100)), Fps(AverageLow(1000)), (Frames.Count(x => x > 50.0)), this.MeanFrame);

            if (!String.IsNullOrEmpty(this.Conditions))
                return report + string.Format(StringTable.ReportConditionsFormat(), Frames.Sum() / 1000.0, this.Conditions);
            return report + StringTable.GetCachedString38();
        }
    }

    /// <summary>
    /// Where finished measurements are kept, one file each.
    /// </summary>
    internal sealed class CaptureStore
    {
        private const int MaximumFrames = 1000000; // roughly four hours at 60 FPS
        private readonly string folder;

        internal CaptureStore(string app)
        {
            // Every capture lives in one subfolder of the given directory, and that folder is
            // created on the first Save rather than here.
            folder = Path.Combine(app, StringTable.CaptureFolderName());
        }

        internal void Save(FrameCapture run)
        {
            // Same ceiling that Load enforces, so a saved run is not later rejected for its frame
            // count.
            if (run.Frames.Length > MaximumFrames)
                throw new InvalidDataException(StringTable.TooManyFrames());

            Directory.CreateDirectory(folder);
            // The first six characters of a new GUID keep two runs measured at the same instant
            // from colliding on one file name.
            string file = run.Measured.ToString(StringTable.FileDateFormat(), CultureInfo.InvariantCulture) + StringTable.FileNameSeparator() + Guid.NewGuid().ToString(StringTable.GetCachedString99()).Substring(0, 6);

            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                // Field order here is exactly the order Load reads: magic, the DateTime.ToBinary
                // value (which keeps the DateTime kind), conditions with null stored as the cached
                // string, an Int32 count, then one double per frame.
                writer.Write(StringTable.CaptureMagic());
                writer.Write(run.Measured.ToBinary());
                writer.Write(run.Conditions ?? StringTable.GetCachedString38());
                writer.Write(run.Frames.Length);
                foreach (double frame in run.Frames)
                    writer.Write((double)frame);
                writer.Flush();
                // The whole file is assembled in memory first so it is written in a single call
                // with the complete byte array.
                TweakGuard.RecordJournal.WriteAtomically(Path.Combine(folder, file + StringTable.CaptureExtension()), memory.ToArray(), null);
            }
        }

        internal string[] ListCaptures()
        {
            if (!Directory.Exists(folder))
                return new string[0];
            // Names are sorted descending with case-insensitive ordinal comparison, and only the
            // first 50 are returned.
            return Directory.EnumerateFiles(folder, StringTable.CaptureFilter())
                .OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToArray();
        }

        internal FrameCapture Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader file = new BinaryReader(stream))
            {
                // The size cap of 1,000,000 × 8 + 2048 = 8,002,048 bytes is checked before
                // anything is read, with the 2048 bytes leaving room for the header fields.
                if (stream.Length > MaximumFrames * sizeof(double) + 2048 || file.ReadString() != StringTable.CaptureMagic())
                    throw new InvalidDataException(StringTable.NotACapture());
                DateTime measured = DateTime.FromBinary(file.ReadInt64());
                string conditions = file.ReadString();
                int count = file.ReadInt32();
                // After the header exactly count doubles must remain: 1000 frames need 8000 bytes
                // left, and any other amount counts as truncated. Fewer than two frames is
                // rejected as well.
                if (count < 2 || count > MaximumFrames || stream.Length - stream.Position != count * sizeof(double))
                    throw new InvalidDataException(StringTable.TruncatedCapture());
                double[] frames = new double[count];
                for (int i = 0; i < count; i++)
                {
                    frames[i] = file.ReadDouble();
                    // The checks are written as negated comparisons so that NaN, which fails both,
                    // is rejected along with zero, negative values and times above 60000 ms.
                    if (!(frames[i] > 0.0) || !(frames[i] <= 60000.0))
                        throw new InvalidDataException(StringTable.InvalidFrameTime());
                }
                return new FrameCapture(frames, conditions, measured);
            }
        }
    }
}
