using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App;
using App.Text;
using IO = System.IO.File;
namespace App2
{
    // Locally saved gamma settings.
    internal sealed class GammaPresetFile
    {
        /// <summary>
        /// Public extension used when presets are exported; the local store names files separately.
        /// </summary>
        public const string Extension = ".wellano-gamma";
        const string Format = "WELLANO Gamma 1";
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadText606(), StringTable.aAN());
        public readonly string Name;
        public readonly int[] Values;
        public readonly int Hotkey;

        /// <summary>
        /// Values hold nine numbers: eight colour sliders from 25 to 75, then intensity from 0 to
        /// 100. A nonzero hotkey must be a virtual-key code in 0x70..0x7B.
        /// </summary>
        public GammaPresetFile(string name, int[] values, int hotkey = 0)
        {
            name = (name ?? StringTable.GetCachedString38()).Trim();
            // The name is limited to 48 characters and must be valid inside a file name, since it
            // also forms temporary paths.
            if (name.Length == 0 || name.Length > 48 || name.Any(char.IsControl)
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(StringTable.LoadText569()))
            {
                throw new InvalidDataException(StringTable.aAI());
            }
            if (values.Length != 9 || values.Take(8).Any(value => value < 25 || value > 75)
                || values[8] < 0 || values[8] > 100)
            {
                throw new InvalidDataException(StringTable.aAi());
            }
            if (hotkey != 0 && (hotkey < 0x70 || hotkey > 0x7B))
            {
                throw new InvalidDataException(StringTable.aAJ());
            }
            Name = name;
            // Copied so later changes to the caller's array cannot bypass validation.
            Values = (int[])values.Clone();
            Hotkey = hotkey;
        }
        public static GammaPresetFile CreateFromCatalog(string name, AppSettings settings, int hotkey = 0)
        {
            GammaPreset values = GammaPresets.FromCatalogState(settings);
            return new GammaPresetFile(name, new[]
            {
                values.Brightness, values.Contrast, values.Gamma, values.Saturation, values.Temperature,
                values.Red, values.Green, values.Blue, settings.GammaIntensity
            }, hotkey);
        }
        public void ApplyTo(AppSettings settings)
        {
            settings.GammaProfile = StringTable.mt();
            settings.GammaBrightness = Values[0]; settings.GammaContrast = Values[1]; settings.GammaGamma = Values[2];
            settings.GammaSaturation = Values[3]; settings.GammaTemperature = Values[4];
            settings.GammaRed = Values[5]; settings.GammaGreen = Values[6]; settings.GammaBlue = Values[7];
            settings.GammaIntensity = Values[8];
        }
        private string LocalPath
        {
            get
            {
                // The file name comes from URL-safe base64 of the upper-cased name, so names
                // differing only in case map to the same file and overwrite each other. For
                // example, "ab" and "AB" both become "QUI".
                string id = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Name.ToUpperInvariant()))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return Path.Combine(Folder, id + StringTable.aAj());
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Local saves keep the hotkey; exports via SaveAs write zero so imports don't bind
            // keys unexpectedly.
            this.Write(LocalPath, true);
        }
        public void SaveAs(string path) { this.Write(path, false); }
        private void Write(string path, bool includeHotkey)
        {
            // Data is written to a unique temporary file first, then swapped in, so a crash never
            // leaves a half-written preset.
            string temporary = path + StringTable.LoadText569() + Guid.NewGuid().ToString(StringTable.GetCachedString99()) + StringTable.Lw();
            try
            {
                IO.WriteAllLines(temporary, new[]
                {
                    StringTable.aAK(), Name, string.Join(StringTable.Le(), Values.Select(value => value.ToString(CultureInfo.InvariantCulture))),
                    (includeHotkey ? Hotkey : 0).ToString(CultureInfo.InvariantCulture)
                }, System.Text.Encoding.UTF8);
                if (IO.Exists(path)) IO.Replace(temporary, path, null); else IO.Move(temporary, path);
            }
            finally
            {
                // Runs on both success and failure; after a successful move or replace, the
                // temporary file is already gone.
                if (IO.Exists(temporary)) IO.Delete(temporary);
            }
        }
        public static GammaPresetFile Load(string path)
        {
            // The 2 KB cap rejects oversized files before they are read into memory.
            if (new FileInfo(path).Length > 2048) throw new InvalidDataException(StringTable.aAk());
            string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            if (lines.Length != 4 || lines[0] != StringTable.aAK()) throw new InvalidDataException(StringTable.aAL());
            // Parse errors surface as FormatException or OverflowException; the constructor
            // rechecks ranges and count.
            int[] values = lines[2].Split(',').Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            return new GammaPresetFile(lines[1], values, int.Parse(lines[3], CultureInfo.InvariantCulture));
        }
        public static List<GammaPresetFile> LoadAll()
        {
            List<GammaPresetFile> result = new List<GammaPresetFile>();
            if (!Directory.Exists(Folder)) return result;
            // One unreadable or invalid file is skipped so it cannot hide the others.
            foreach (string path in Directory.EnumerateFiles(Folder, StringTable.aAl()))
            {
                try { result.Add(Load(path)); }
                catch (IOException) { }
                catch (InvalidDataException) { }
                catch (ArgumentException) { }
                catch (FormatException) { }
                catch (OverflowException) { }
                catch (UnauthorizedAccessException) { }
            }
            return result.OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        /// <summary>
        /// Runs once: an existing backup folder means migration already happened. The old folder is
        /// moved aside, and any legacy file is copied without overwriting.
        /// </summary>
        public static void MigrateFolder()
        {
            string backup = Folder + StringTable.aAM();
            if (Directory.Exists(backup)) return;
            if (Directory.Exists(Folder)) Directory.Move(Folder, backup);
            else Directory.CreateDirectory(backup);
            string legacy = Path.Combine(Path.GetDirectoryName(Folder), StringTable.GetCachedString1098());
            if (IO.Exists(legacy)) IO.Copy(legacy, Path.Combine(backup, StringTable.aAm()), false);
        }
        public override string ToString() { return Name; }
    }
}
