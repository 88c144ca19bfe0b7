/*
 * Changes the screen's display mode under a timed user confirmation, and tints the whole screen
 * with a color matrix, reading the state back after each Win32 write to check it. DisplayModes
 * lists modes that match the current color depth, orientation and flags. It tests a chosen mode
 * with CDS_TEST, applies it, and reverts unless the user keeps it within fifteen seconds. The
 * static field original remembers the first mode replaced, so RestoreOriginal can return to it
 * later. ColorEffect remembers the matrix it last wrote and the one it replaced, and drops that
 * record instead of overwriting when the screen effect no longer matches. Dispose resets the
 * effect before releasing the Magnification API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using App.Text;


namespace App2
{
    /// <summary>
    /// Changes a display device's refresh-rate setting and guards the change with a
    /// confirmation prompt.  The rate is held with <see cref="ChangeDisplaySettingsEx"/>
    /// using the CDS_FULLSCREEN flag, so it lasts only for the lifetime of this process
    /// and is restored by Windows when the process exits.
    /// </summary>
    internal static class DisplayModes
    {
        /// <summary>
        /// An index of -1 asks for the settings currently in effect, and a null device name selects
        /// the default display device; indexes from 0 upward walk the list of modes the driver
        /// offers.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int index, ref DeviceMode mode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ChangeDisplaySettingsEx(string device, ref DeviceMode mode, IntPtr window, uint flags, IntPtr param);
        /// <summary>
        /// CDS_TEST only validates a mode without applying it, which ChangeModeWithConfirmation
        /// does before any real change.
        /// </summary>
        const uint CDS_TEST = 2, CDS_FULLSCREEN = 4;

        /// <summary>
        /// Mode in effect before the first change made by this process, or null while nothing is
        /// recorded. It survives kept changes, so after several of them it still holds the first
        /// mode; it is cleared by a successful RestoreOriginal or by reverting the change that
        /// recorded it.
        /// </summary>
        static DeviceMode? original;

        public static bool HasOriginal { get { return original.HasValue; } }

        /// <summary>
        /// Flattened Win32 DEVMODE layout that keeps the printer members of its unions; field order
        /// and sizes must match the native structure because the API reads and writes it by
        /// position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DeviceMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public uint Fields;
            public int PositionX, PositionY;
            public uint Orientation, FixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form;
            public short LogPixels;
            public uint Bits, Width, Height, Flags, Frequency;
            public uint ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2;
            public uint PanningWidth, PanningHeight;
        }

        // A selectable display mode as shown to the user.
        internal sealed class ModeEntry
        {
            public readonly DeviceMode Value;
            public ModeEntry(DeviceMode value) { Value = value; }
            public override string ToString()
            {
                // For example "1920 × 1080 · 144 Hz".
                return Value.Width + " × " + Value.Height + " · " + Value.Frequency + " Hz";
            }
        }

        private static DeviceMode Info()
        {
            // Size tells the API which DEVMODE version the buffer holds; DriverExtra stays 0, so
            // no driver-private bytes are expected after it.
            return new DeviceMode { Size = (short)Marshal.SizeOf(typeof(DeviceMode)) };
        }

        /// <summary>Returns the refresh rate of the monitor hosting <paramref name="host"/>, or 0 when it cannot be read.</summary>
        internal static int GetRefreshRate(Control host)
        {
            // Windows reports 0 or 1 for the hardware default rate; those values and a failed read
            // all come back as 0, so callers can treat 0 as unknown.
            DeviceMode mode = Info();
            return EnumDisplaySettings(Screen.FromControl(host).DeviceName,
                -1, ref mode) && mode.Frequency > 1
                ? (int)mode.Frequency : 0;
        }

        /// <summary>Returns the display mode currently in effect.</summary>
        internal static DeviceMode GetCurrentMode()
        {
            DeviceMode mode = Info();
            // Unlike GetRefreshRate, this reads the default device rather than the monitor under a
            // control.
            if (!EnumDisplaySettings(null, -1, ref mode))
                throw new InvalidOperationException("Could not read the current refresh rate.");
            return mode;
        }

        /// <summary>Whether two modes have the same resolution, refresh rate, color depth and orientation.</summary>
        internal static bool SameMode(DeviceMode left, DeviceMode right)
        {
            // Position and the Flags field are not compared, so two modes that differ only there
            // count as the same.
            return left.Width == right.Width
                && left.Height == right.Height
                && left.Frequency == right.Frequency
                && left.Bits == right.Bits
                && left.Orientation == right.Orientation;
        }

        /// <summary>Returns distinct display modes matching the current color depth, orientation and flags, largest first.</summary>
        public static List<ModeEntry> GetAvailableModes()
        {
            DeviceMode current = GetCurrentMode();
            List<ModeEntry> distinct = new List<ModeEntry>();
            // 4096 caps the walk; EnumDisplaySettings failing at an index marks the end of the
            // list.
            for (int index = 0; index < 4096; index++)
            {
                DeviceMode mode = Info();
                if (!EnumDisplaySettings(null, index, ref mode))
                    break;

                // Keeping only modes with the current color depth, orientation and flags means a
                // switch alters just resolution or rate. Zero frequencies are skipped, and the Any
                // check drops duplicates with a linear scan per mode.
                if (mode.Bits == current.Bits && mode.Orientation == current.Orientation &&
                    mode.Flags == current.Flags && mode.Frequency > 0 &&
                    !distinct.Any(d => SameMode(d.Value, mode))) {
                    distinct.Add(new ModeEntry(mode));
                }
            }

            // Example: 1920×1080 at 144 Hz, then 1920×1080 at 60 Hz, then 1280×720 at 60 Hz.
            return distinct.OrderByDescending(m => m.Value.Width)
                .ThenByDescending(m => m.Value.Height)
                .ThenByDescending(m => m.Value.Frequency)
                .ToList();
        }

        /// <summary>
        /// Applies <paramref name="wanted"/>, asks the user to confirm it within fifteen
        /// seconds, and restores the previous mode if confirmation is not received; it
        /// throws when that restoration fails.
        /// The original is recorded before the change so a partially committed
        /// ChangeDisplaySettingsEx still has a restoration target.
        /// </summary>
        public static void ChangeModeWithConfirmation(Form owner, DeviceMode wanted)
        {
            DeviceMode current = GetCurrentMode();
            // Choosing the mode already in effect does nothing and records nothing.
            if (SameMode(wanted, current))
                return;

            // A rejected test throws before original is touched, so there is nothing to undo.
            if (ChangeDisplaySettingsEx(null, ref wanted, IntPtr.Zero, CDS_TEST, IntPtr.Zero) != 0)
                throw new InvalidOperationException("Windows rejected the selected refresh rate.");

            // previous keeps the value held before this call, so a revert can put original back
            // exactly; current is recorded only when nothing older is held.
            DeviceMode? previous = original;
            original = previous ?? current;
            bool accepted = false;
            try
            {
                // Reading the mode back catches a call that returns success yet leaves a different
                // mode in effect; the throw still passes through the finally block, which restores
                // current.
                if (ChangeDisplaySettingsEx(null, ref wanted, IntPtr.Zero, CDS_FULLSCREEN, IntPtr.Zero) != 0 ||
                    !SameMode(wanted, GetCurrentMode())) {
                    throw new InvalidOperationException("Windows did not expose the selected refresh-rate mode.");
                }

                // Time is measured with a stopwatch rather than by counting ticks, so a delayed
                // tick cannot stretch the fifteen seconds.
                Stopwatch started = Stopwatch.StartNew();
                using (MessageDialog prompt = new MessageDialog(
                    "Keep this refresh rate?",
                    "If the screen does not recover, press Revert. WELLANO restores the original rate automatically after 15 seconds.",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                    true, new string[] { "Keep", "Revert" }))
                using (Timer countdown = new Timer { Interval = 125 })
                {
                    prompt.StartPosition = FormStartPosition.CenterScreen;
                    prompt.TopMost = true;
                    // displayed holds the last number shown, so the text changes once per second
                    // rather than on every 125 ms tick.
                    int displayed = 15;
                    countdown.Tick += delegate {
                        int remaining = 15 - (int)started.Elapsed.TotalSeconds;
                        // Setting DialogResult on a modal form closes it, so ShowDialog returns
                        // Cancel and the mode is reverted.
                        if (remaining <= 0)
                            prompt.DialogResult = DialogResult.Cancel;
                        else if (remaining != displayed) {
                            prompt.SetMessageText("You have " + remaining + " seconds to keep this refresh rate.");
                            displayed = remaining;
                        }
                    };
                    countdown.Start();
                    // The Forms timer ticks on the UI thread while ShowDialog runs its message
                    // loop. Keep counts only before 15 seconds have elapsed, so a click that lands
                    // as time runs out still reverts.
                    accepted = prompt.ShowDialog(owner) == DialogResult.OK && started.Elapsed.TotalSeconds < 15;
                }
            }
            finally
            {
                // Reached on Revert, on timeout, on any exception from the try block, and on a
                // Keep pressed too late.
                if (!accepted)
                {
                    // current is the mode from just before this call, not original, so undoing a
                    // second change returns to the first changed mode. If the restore fails,
                    // original keeps its value and RestoreOriginal can try again.
                    if (!Restore(current))
                        throw new InvalidOperationException(StringTable.aCf());
                    // When previous was null this clears the record, since the screen is back
                    // where it started.
                    original = previous;
                }
            }
        }

        private static bool Restore(DeviceMode target)
        {
            try
            {
                // Success needs both a zero return and a matching read-back; GetCurrentMode
                // throwing counts as failure.
                return ChangeDisplaySettingsEx(null, ref target, IntPtr.Zero, CDS_FULLSCREEN, IntPtr.Zero) == 0
                    && SameMode(target, GetCurrentMode());
            }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Restores the recorded default; reports failures so exit can retry instead of releasing its only way to do so.</summary>
        public static bool RestoreOriginal()
        {
            // With nothing recorded there is nothing to undo, so this reports success.
            if (!original.HasValue) return true;
            try
            {
                // original is cleared only after a verified restore, so a failed attempt leaves it
                // for a later retry.
                if (!Restore(original.Value)) return false;
                original = null;
                return true;
            }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Applies a saturation and warmth color matrix to the whole screen through the
    /// Magnification API, and restores the effect that was there before on reset or dispose.
    /// </summary>
    internal sealed class ColorEffect : IDisposable
    {
        public const string Source = "https://learn.microsoft.com/en-us/windows/win32/api/magnification/nf-magnification-magsetfullscreencoloreffect";

        /// <summary>
        /// original is the effect found before the first write and is non-null exactly while this
        /// instance owns a change; applied is the matrix last written or put back.
        /// </summary>
        float[] original, applied;
        /// <summary>
        /// Set once MagInitialize succeeds; after a failed initialize it stays false, each TryApply
        /// tries again, and ReadEffect returns null meanwhile.
        /// </summary>
        bool initialized;

        [DllImport("Magnification.dll")]
        static extern bool MagInitialize();

        [DllImport("Magnification.dll")]
        static extern bool MagUninitialize();

        [DllImport("Magnification.dll")]
        static extern bool MagGetFullscreenColorEffect([Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 25)] float[] effect);

        [DllImport("Magnification.dll")]
        static extern bool MagSetFullscreenColorEffect([In, MarshalAs(UnmanagedType.LPArray, SizeConst = 25)] float[] effect);

        public bool Active { get { return original != null; } }

        /// <summary>Saturation offset for the selected preset, scaled by the intensity and color sliders.</summary>
        internal static int ComputeSaturation(App.AppSettings settings)
        {
            GammaPreset preset = GammaPresets.FromCatalogState(settings);
            if (preset.Name == StringTable.Lu())
                return 0;
            double scale = LookSettings.ToUnitFraction(settings.GammaIntensity) * LookSettings.ToUnitFraction(settings.GammaColorMaster);
            // Without calibration the preset value is centred on 50 and stretched so that 70 above
            // it maps to 100: Saturation 85 gives 35 × 100 / 70 = 50.
            double saturation = preset.Calibration == null
                ? (preset.Saturation - 50) * 100.0 / 70.0
                : preset.Calibration.Saturation;
            // If both fractions were 0.5, scale is 0.25 and 50 becomes 12.5, which rounds to 12
            // because Math.Round rounds halves to even by default.
            return (int)Math.Round(saturation * scale);
        }

        /// <summary>Builds a 5×5 matrix that scales saturation around Rec. 709 luminance and tilts red against blue.</summary>
        internal static float[] BuildColorMatrix(int saturation, double warmth = 0.0)
        {
            // factor 1 leaves colors unchanged, above 1 boosts saturation, and below 1 pulls
            // channels toward luminance; saturation -100 gives factor 0.
            float factor = 1f + saturation / 100f;
            float[] luminance = { 0.2126f, 0.7152f, 0.0722f };
            // Warmth raises the red column and lowers the blue column by the same amount, so
            // warmth 0.1 gives gains of 1.1 and 0.9.
            float[] channel = { (float)(1.0 + warmth), 1f, (float)(1.0 - warmth) };
            float[] matrix = new float[25];
            // Entries are stored row-major at row × 5 + column. With factor 0, each column holds
            // the weights 0.2126, 0.7152 and 0.0722 times that column's gain, giving gray. With
            // factor 1, only the diagonal channel gains remain.
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    matrix[row * 5 + column] = ((1f - factor) * luminance[row] + (row == column ? factor : 0f)) * channel[column];
            // Index 18 is the alpha diagonal and 24 the homogeneous corner; the offset row stays
            // zero.
            matrix[18] = matrix[24] = 1f;
            return matrix;
        }

        public bool TryApply(int saturation, double warmth, CalibrationProfile profile, out string message)
        {
            message = StringTable.GetCachedString38();
            // A zero request means no effect, so it is handled as a reset to whatever was there
            // before.
            if (saturation == 0 && warmth == 0.0)
                return TryReset(out message);
            // Remote sessions are refused before any Magnification call is made.
            if (SystemInformation.TerminalServerSession)
            {
                message = StringTable.aCG();
                return false;
            }
            try
            {
                if (!initialized) initialized = MagInitialize();
                float[] current = ReadEffect();
                if (current == null)
                {
                    message = StringTable.aCg();
                    return false;
                }
                // Someone else changed the screen effect since it was last applied here.
                if (!SameMatrix(current, applied ?? BuildColorMatrix(0, 0.0)))
                {
                    // The screen no longer shows what this instance last wrote, or the identity
                    // before any write, so another program changed it. The record is dropped
                    // rather than overwriting that change or later restoring over it.
                    original = applied = null;
                    message = StringTable.aCH();
                    return false;
                }
                bool calibrated = profile != null && profile.HasTransfer;
                float[] wanted = calibrated ? profile.GetColorMatrix(saturation) : BuildColorMatrix(saturation, warmth);
                // When the wanted matrix is already on screen, nothing is written and the record
                // is left as it is.
                if (SameMatrix(current, wanted))
                {
                    message = Describe(saturation, warmth, calibrated);
                    return true;
                }
                if (!MagSetFullscreenColorEffect(wanted))
                {
                    message = StringTable.aCh();
                    return false;
                }
                // Only the first successful write records original, so a chain of adjustments
                // still resets to the effect found at the start.
                original = original ?? current;
                applied = wanted;
                // Reading back confirms the write took effect. On a mismatch, the previous effect
                // is written back, and applied follows it only if that also reads back correctly;
                // if it equals original, no change is left to own.
                if (!SameMatrix(ReadEffect(), wanted))
                {
                    if (MagSetFullscreenColorEffect(current) && SameMatrix(ReadEffect(), current))
                    {
                        applied = current;
                        if (SameMatrix(current, original)) original = applied = null;
                    }
                    message = StringTable.aCI();
                    return false;
                }
                message = Describe(saturation, warmth, calibrated);
                return true;
            }
            catch (DllNotFoundException)
            {
                // These cover Magnification.dll, or the export being called, not existing on the
                // machine.
                message = StringTable.aCi();
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                message = StringTable.aCJ();
                return false;
            }
        }

        public bool TryReset(out string message)
        {
            message = StringTable.GetCachedString38();
            // With nothing recorded there is no change of ours to undo.
            if (original == null) return true;
            float[] current = ReadEffect();
            // A screen that differs from what was written means another program changed it; the
            // record is forgotten and the screen left alone, which still counts as success. A
            // failed read gives null, skips this check, and the restore is attempted.
            if (current != null && !SameMatrix(current, applied))
            {
                original = applied = null;
                message = StringTable.aCj();
                return true;
            }
            // original is cleared only after the restore reads back as written, so a failure keeps
            // it for another attempt, such as the one in Dispose.
            if (!MagSetFullscreenColorEffect(original) || !SameMatrix(ReadEffect(), original))
            {
                message = StringTable.aCK();
                return false;
            }
            original = applied = null;
            message = StringTable.aCk();
            return true;
        }

        private float[] ReadEffect()
        {
            float[] effect = new float[25];
            // A fresh buffer is returned on each call, so callers can keep it as original or
            // applied without a later read overwriting it.
            if (!initialized || !MagGetFullscreenColorEffect(effect)) return null;
            return effect;
        }

        private static string Describe(int saturation, double warmth, bool calibrated)
        {
            if (calibrated) return string.Format(StringTable.aCL(), saturation);
            return string.Format(StringTable.aCl(), saturation, warmth * 100.0);
        }

        private static bool SameMatrix(float[] left, float[] right)
        {
            // Elements match within 0.0001 to absorb float rounding; a null on either side, such
            // as a failed read, never matches.
            return left != null && right != null
                && left.Zip(right, (x, y) => Math.Abs(x - y) < 0.0001f).All(same => same);
        }

        public void Dispose()
        {
            string message;
            // The reset runs while the API is still initialized, because ReadEffect returns null
            // once initialized is false; its message is discarded.
            TryReset(out message);
            if (initialized)
            {
                MagUninitialize();
                initialized = false;
            }
        }
    }
}
