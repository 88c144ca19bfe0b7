using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;
using App2;

namespace App
{
    /// <summary>
    /// Applies the selected gamma preset as a device gamma ramp on the chosen display, and its
    /// saturation through the screen colour effect. With GammaRustOnly it follows the game's focus.
    /// The ramp read before the first apply is put back on restore, reset or dispose.
    /// </summary>
    internal sealed class GammaController : IDisposable
    {
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateDC(string driver, string device, string output, IntPtr mode);

        [DllImport("gdi32.dll")]
        static extern bool GetDeviceGammaRamp(IntPtr dc, byte[] ramp);

        [DllImport("gdi32.dll")]
        static extern bool SetDeviceGammaRamp(IntPtr dc, byte[] ramp);

        readonly ColorEffect effect = new ColorEffect();
        AppSettings settings;
        Timer focusTimer;
        byte[] original;
        string device;
        bool shown;

        public bool Requested { get; private set; }
        public bool Active { get { return original != null || effect.Active; } }
        public string LastStatus { get; private set; }
        public event EventHandler StatusChanged;

        /// <summary>
        /// Adjusts each channel of the given ramp (3×256 UInt16 at channel*512+level*2) by the
        /// preset's tone, gamma, contrast, brightness, warmth and channel values, scaled by the
        /// intensity. Saturation is left to the colour effect. Every step is non-decreasing and no
        /// level moves more than half the range from the given ramp.
        /// </summary>
        public static byte[] BuildRamp(byte[] identityRamp, AppSettings settings)
        {
            GammaPreset preset = GammaPresets.FromCatalogState(settings);
            double amount = LookSettings.ToUnitFraction(settings.GammaIntensity);
            double brightness = (preset.Brightness - 50) / 100.0 * amount, contrast = Math.Max(0, 1 + (preset.Contrast - 50) / 50.0 * amount);
            double exponent = Math.Pow(2, (50 - preset.Gamma) / 50.0 * amount), warmth = (preset.Temperature - 50) / 100.0 * amount;
            double[] gains = { 1 + warmth + (preset.Red - 50) / 100.0 * amount, 1 + (preset.Green - 50) / 100.0 * amount, 1 - warmth + (preset.Blue - 50) / 100.0 * amount };
            byte[] ramp = new byte[identityRamp.Length];
            for (int channel = 0; channel < 3; channel++)
            {
                for (int level = 0; level < 256; level++)
                {
                    int offset = channel * 512 + level * 2, before = BitConverter.ToUInt16(identityRamp, offset);
                    double value = before / 65535.0;
                    if (preset.Calibration != null) value = preset.Calibration.ApplyTone(value, channel, amount);
                    value = ((Math.Pow(Math.Max(0, value), exponent) - 0.5) * contrast + 0.5 + brightness) * Math.Max(0, gains[channel]);
                    int adjusted = Math.Max(Math.Max(0, before - 32768), Math.Min(Math.Min(65535, before + 32768), (int)Math.Round(value * 65535)));
                    BitConverter.GetBytes((ushort)adjusted).CopyTo(ramp, offset);
                }
            }
            return ramp;
        }

        public void ApplyRequest(AppSettings settings)
        {
            this.settings = settings;
            Requested = true;
            if (settings.GammaRustOnly)
            {
                if (focusTimer == null)
                {
                    focusTimer = new Timer { Interval = 250 };
                    focusTimer.Tick += OnFocusTick;
                }
                focusTimer.Start();
            }
            else RemoveFocusHook();
            Update();
        }

        /// <summary>Forgets the request and puts the display back; false when that failed.</summary>
        public bool Reset()
        {
            Requested = false;
            RemoveFocusHook();
            return RestoreDevice();
        }

        /// <summary>Puts the display back but keeps the request.</summary>
        public bool Restore() { shown = false; return RestoreDevice(); }

        public void RemoveFocusHook()
        {
            if (focusTimer == null) return;
            focusTimer.Dispose();
            focusTimer = null;
        }

        public void Dispose()
        {
            RemoveFocusHook();
            RestoreDevice();
            effect.Dispose();
        }

        static bool GameFocused()
        {
            IntPtr game = NativeMethods.FindHostWindow();
            return game != IntPtr.Zero && NativeMethods.GetForegroundWindow() == game;
        }

        void OnFocusTick(object sender, EventArgs e) { if (GameFocused() != shown) Update(); }

        void Update()
        {
            shown = Requested && (!settings.GammaRustOnly || GameFocused());
            if (shown) Apply();
            else if (RestoreDevice() && Requested) SetStatus(StringTable.GammaPending());
        }

        void Apply()
        {
            string name = string.IsNullOrEmpty(settings.GammaDisplay) ? Screen.PrimaryScreen.DeviceName : settings.GammaDisplay;
            IntPtr dc = CreateDC(name, null, null, IntPtr.Zero);
            bool applied = dc != IntPtr.Zero;
            if (applied)
            {
                try
                {
                    if (original == null)
                    {
                        byte[] current = new byte[256 * 3 * 2];
                        if (GetDeviceGammaRamp(dc, current)) { original = current; device = name; }
                    }
                    applied = original != null && SetDeviceGammaRamp(dc, BuildRamp(original, settings));
                }
                finally { NativeMethods.DeleteDC(dc); }
            }
            GammaPreset preset = GammaPresets.FromCatalogState(settings);
            string message;
            effect.TryApply(ColorEffect.ComputeSaturation(settings), preset.Calibration == null ? 0.0 : preset.Calibration.Warmth, preset.Calibration, out message);
            SetStatus(applied ? message : StringTable.GetCachedString859());
        }

        bool RestoreDevice()
        {
            bool restored = true;
            if (original != null)
            {
                IntPtr dc = CreateDC(device, null, null, IntPtr.Zero);
                restored = dc != IntPtr.Zero && SetDeviceGammaRamp(dc, original);
                if (dc != IntPtr.Zero) NativeMethods.DeleteDC(dc);
                if (restored) original = null;
            }
            string message;
            restored &= effect.TryReset(out message);
            SetStatus(restored ? message : StringTable.GetCachedString859());
            return restored;
        }

        void SetStatus(string status)
        {
            LastStatus = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
