using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using App;
using App.Text;
using IO = System.IO.File;
namespace App2
{
    internal static class GammaPresets
    {
        public const string CheckedDate = "10.11.2026";
        public const string FacepunchSource = "https://support.facepunchstudios.com/hc/en-us/articles/24444483513373-Failed-to-initialize-Reshade";
        public const string MicrosoftSource = "https://learn.microsoft.com/en-us/windows/win32/api/wingdi/nf-wingdi-setdevicegammaramp";
        public const string NvidiaSource = "https://www.nvidia.com/content/Control-Panel-Help/vLatest/en-us/mergedProjects/nvdsp/CS_Adjust_Color_Settings_Advanced.htm";
        public const string AmdSource = "https://www.amd.com/en/resources/support-articles/faqs/DH3-037.html";
        static readonly GammaPreset Neutral = Create(StringTable.Lu(), StringTable.aAP(), 50, 50, 50, 50, 50, 50, 50, 50, 0);
        /// <summary>
        /// Built-in presets are read once, on first use, from embedded resources in ordinal name
        /// order so the list order is stable.
        /// </summary>
        static readonly Lazy<List<GammaPreset>> Imported = new Lazy<List<GammaPreset>>(() =>
        {
            System.Reflection.Assembly assembly = typeof(GammaPresets).Assembly;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<GammaPreset> result = new List<GammaPreset>();
            foreach (string resourceName in assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(StringTable.aAo(), StringComparison.Ordinal))
                .OrderBy(name => name, StringComparer.Ordinal))
            {
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resourceName), System.Text.Encoding.UTF8))
                {
                    LookSettings profile = new LookSettings(serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
                    result.Add(FromSource(profile.Name, profile));
                }
            }
            // Exactly three presets with distinct names, ignoring case, are required; otherwise
            // first access throws and the lazy value caches that failure.
            if (result.Count != 3
                || result.Select(profile => profile.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3)
            {
                throw new InvalidDataException(StringTable.aAn());
            }
            return result;
        });
        public static IReadOnlyList<GammaPreset> GetImported() { return Imported.Value.AsReadOnly(); }
        public static GammaPreset FromCatalogState(AppSettings settings)
        {
            if (settings.GammaProfile == StringTable.mt())
            {
                return new GammaPreset
                {
                    Name = settings.GammaProfile,
                    Brightness = settings.GammaBrightness, Contrast = settings.GammaContrast,
                    Gamma = settings.GammaGamma, Saturation = settings.GammaSaturation,
                    Temperature = settings.GammaTemperature, Red = settings.GammaRed,
                    Green = settings.GammaGreen, Blue = settings.GammaBlue,
                    RecommendedIntensity = settings.GammaIntensity, IsCustom = true
                };
            }
            // Unknown names fall back to the neutral preset rather than null.
            return FindByName(settings.GammaProfile);
        }
        public static GammaPreset FindByName(string name)
        {
            if (name == StringTable.mP()) name = StringTable.lI();
            return GetImported().FirstOrDefault(profile => profile.Name == name) ?? Neutral;
        }
        private static GammaPreset FromSource(string name, LookSettings source)
        {
            if (name == StringTable.mP()) name = StringTable.lI();
            // Source offsets are mapped onto a 0..100 scale centred on 50. Source gamma is centred
            // on 100, saturation is divided by 4 and warmth by 2. For example, saturation 40
            // becomes 60, and warmth -10 becomes 45.
            GammaPreset result = Create(
                name, StringTable.aAO(), 50 + source.Brightness, 50 + source.Contrast, 50 + (source.Gamma - 100), 50 + (int)Math.Round(source.Saturation / 4.0),
                50 + (int)Math.Round(source.Warmth / 2.0), 50, 50, 50, 100);
            result.Source = source;
            // Throws KeyNotFoundException if no calibration entry shares the preset name.
            result.Calibration = CalibrationProfile.GetProfile(name);
            return result;
        }
        private static GammaPreset Create(string name, string description, int brightness, int contrast, int gamma, int saturation, int temperature,
            int red, int green, int blue, int intensity)
        {
            return new GammaPreset
            {
                Name = name, Description = description, Brightness = brightness, Contrast = contrast,
                Gamma = gamma, Saturation = saturation, Temperature = temperature, Red = red,
                Green = green, Blue = blue, RecommendedIntensity = intensity
            };
        }
    }
    internal sealed class GammaPreset
    {
        public string Name;
        public string Description;
        public int Brightness, Contrast, Gamma, Saturation, Temperature, Red, Green, Blue, RecommendedIntensity;
        public bool IsCustom;
        public LookSettings Source;
        public CalibrationProfile Calibration;
    }
    internal sealed class CalibrationProfile
    {
        /// <summary>
        /// Thirty-three knots cover 0..255 in steps of 8, so position/8 plus one never exceeds the
        /// last index.
        /// </summary>
        private static readonly int[] Midtones = { 0, 0, 0, 0, 0, -242, -1221, -1977, -2501, -2794, -2865, -2728, -2409, -1936, -1343, -669, 45, 756, 1422, 2002, 2458, 2756, 2867, 2770, 2448, 1895, 1111, 105, 0, 0, 0, 0, 0 };
        private static readonly Dictionary<string, CalibrationProfile> Profiles = LoadProfiles();
        public readonly int Saturation;
        public readonly double Warmth;
        private readonly double[] matrix, tone;
        public bool HasTransfer { get { return matrix != null; } }
        private sealed class ProfileFile { public int Version { get; set; } public string ColorSpace { get; set; } public Dictionary<string, ProfileEntry> Profiles { get; set; } }
        private sealed class ProfileEntry { public string Name { get; set; } public double[] Matrix { get; set; } public double[] Tone { get; set; } }
        private static Dictionary<string, CalibrationProfile> LoadProfiles()
        {
            Dictionary<string, CalibrationProfile> result = new Dictionary<string, CalibrationProfile>(StringComparer.Ordinal);
            result.Add(StringTable.li(), new CalibrationProfile(223, 0));
            using (StreamReader reader = new StreamReader(typeof(CalibrationProfile).Assembly.GetManifestResourceStream(StringTable.zx()), System.Text.Encoding.UTF8))
            {
                ProfileFile document = new JavaScriptSerializer().Deserialize<ProfileFile>(reader.ReadToEnd());
                // Resource failures surface as exceptions during static initialisation, making the
                // type unusable.
                if (document.Version != 1 || document.ColorSpace != StringTable.zY())
                    throw new InvalidDataException(StringTable.zy());
                foreach (ProfileEntry profile in document.Profiles.Values)
                {
                    // Tone curves must start at 0, end at 1 and never decrease, so interpolation
                    // stays monotonic within 0..1.
                    if (profile.Matrix.Length != 9 || profile.Tone.Length < 2
                        || profile.Tone[0] != 0 || profile.Tone.Last() != 1
                        || !profile.Tone.SequenceEqual(profile.Tone.OrderBy(value => value)))
                    {
                        throw new InvalidDataException(StringTable.zZ());
                    }
                    // Duplicate names throw from Dictionary.Add.
                    result.Add(profile.Name, new CalibrationProfile(100, 0, profile.Matrix, profile.Tone));
                }
            }
            return result;
        }
        private CalibrationProfile(int saturation, double warmth, double[] matrix = null, double[] tone = null)
        {
            Saturation = saturation; Warmth = warmth;
            this.matrix = matrix; this.tone = tone;
        }
        public static CalibrationProfile GetProfile(string name) { return Profiles[name]; }
        /// <summary>
        /// Blends each colour-matrix cell from its starting value towards the calibration matrix by
        /// the intensity fraction. It needs a profile with a matrix; the built-in entry has none.
        /// </summary>
        public float[] GetColorMatrix(int intensity)
        {
            float[] pointer = ColorEffect.BuildColorMatrix(0, 0);
            double amount = LookSettings.ToUnitFraction(intensity);
            for (int component = 0; component < 3; ++component)
            {
                for (int output = 0; output < 3; ++output)
                {
                    // The colour matrix uses five-wide rows; the source matrix is stored
                    // component-major, three by three.
                    int index = output * 5 + component;
                    pointer[index] += (float)((matrix[component * 3 + output] - pointer[index]) * amount);
                }
            }
            return pointer;
        }
        public double ApplyTone(double value, int channel, double strength)
        {
            if (tone == null) return value + LookupMidtoneOffset(value, 100) * strength;
            double position = Math.Max(0, Math.Min(1, value)) * (tone.Length - 1);
            // The index is clamped so that a value of exactly 1 uses the final segment instead of
            // reading past the end.
            int index = Math.Min(tone.Length - 2, (int)position);
            double lutTone = tone[index] + (tone[index + 1] - tone[index]) * (position - index);
            return value + (lutTone - value) * strength;
        }
        public static double LookupMidtoneOffset(double value, int percent)
        {
            double position = Math.Max(0, Math.Min(255, value * 255)) / 8;
            int index = (int)position;
            double delta = Midtones[index] + (Midtones[index + 1] - Midtones[index]) * (position - index);
            // Offsets are in 1/65535 units, scaled by a percentage. For example, a knot of 2867 at
            // 100 percent gives about 0.0437.
            return delta / 65535 * percent / 100;
        }
    }
    internal sealed class LookSettings
    {
        public readonly string Name;
        public readonly int Saturation, Vibrance, Clarity, Warmth;
        public readonly int Gamma, Brightness, Contrast, Exposure;
        public readonly int Shadows, Darkness, Highlights, Blacks, Whites, SCurve;
        public readonly string Hotkey;

        public LookSettings(Dictionary<string, object> settings)
        {
            // Any missing key throws, and integers must deserialize as Int32 or the cast fails.
            this.Name = (string)settings[StringTable.zz()];
            this.Hotkey = (string)settings[StringTable.aAA()];
            var adjustments = (Dictionary<string, object>)settings[StringTable.aAa()];
            this.Saturation = (int)adjustments[StringTable.aAB()];
            this.Vibrance = (int)adjustments[StringTable.aAb()];
            this.Clarity = (int)adjustments[StringTable.aAC()];
            this.Warmth = (int)adjustments[StringTable.aAc()];
            this.Gamma = (int)adjustments[StringTable.aAD()];
            this.Brightness = (int)adjustments[StringTable.aAd()];
            this.Contrast = (int)adjustments[StringTable.aAE()];
            this.Exposure = (int)adjustments[StringTable.aAe()];
            this.Shadows = (int)adjustments[StringTable.aAF()];
            this.Darkness = (int)adjustments[StringTable.aAf()];
            this.Highlights = (int)adjustments[StringTable.aAG()];
            this.Blacks = (int)adjustments[StringTable.aAg()];
            this.Whites = (int)adjustments[StringTable.aAH()];
            this.SCurve = (int)adjustments[StringTable.aAh()];
        }

        public double GammaFactor { get { return this.Gamma / 100.0; } }

        /// <summary>
        /// Clamps to 0..100, so 150 gives 1.0 and -5 gives 0.
        /// </summary>
        public static double ToUnitFraction(int level) { return Math.Max(0, Math.Min(100, level)) / 100.0; }
        public double ScaledSaturation(int level) { return this.Saturation * ToUnitFraction(level); }
        public double ScaledVibrance(int level) { return this.Vibrance * ToUnitFraction(level); }
    }
}
