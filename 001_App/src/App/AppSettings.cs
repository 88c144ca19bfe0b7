/*
 * Holds the app's user settings in public fields with built-in defaults and stores them as a UTF-8
 * text file of key=value lines. Load picks between the current file and a legacy location, and
 * LoadFrom fills a fresh instance from whichever exists. Each line is matched against the known
 * keys, and values that fail to parse leave that field at its default. SaveToFile writes every
 * field back in the same key=value form, and SaveAndNotify also raises Changed so that listeners
 * can refresh after each save.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using AppText=App.Text.StringTable;

namespace App {
    internal sealed class AppSettings {
        /// <summary>
        /// These initial values are the defaults that LoadFrom keeps for any key that is missing
        /// from the file or fails to parse.
        /// </summary>
        public string Style = AppText.GetCachedString1184(); public Color Color=Color.FromArgb(120,255,170); public int Size=18,Thickness=2,Gap=4,Opacity=100;
        public bool Outline=true; public string ImagePath=AppText.GetCachedString38();
        public bool AlwaysShow=false,StartMinimized=false;
        internal Rectangle WindowBounds;
        public bool CloseToTray=true,TrayNotifications=true,TrayHintShown=false,CrosshairEnabled=true;
        public string ConfigPath=AppText.GetCachedString38(),GammaProfile=AppText.GetCachedString1185();
        public bool GammaRustOnly=true; public string GammaDisplay=AppText.GetCachedString38(); public string BackgroundExclusions=AppText.GetCachedString1186();
        public bool BackgroundResourceMode=false,MemoryAutoClean=true,HoldTimerResolution=true,GameLowerPriority=true,EconomicalInterface=false; public int GameModules=7;
        public string MemoryCloseAllowlist=AppText.GetCachedString38();
        public int GammaIntensity=45,GammaColorMaster=100,GammaBrightness=50,GammaContrast=50,GammaGamma=50,GammaSaturation=50,GammaTemperature=50,GammaRed=50,GammaGreen=50,GammaBlue=50;
        public int OverlayKey=121,FullPanelKey=121,InteractionKey=119,GammaKey=113;
        internal int DrawnCrosshairRevision;
        /// <summary>
        /// The default storage folder sits under the user's local application data directory.
        /// </summary>
        private static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),AppText.LoadText606()); } }
        private static string FilePath { get { return Path.Combine(Folder,AppText.GetCachedString1098()); } }
        internal string SaveDirectory { get; set; }
        /// <summary>
        /// A non-null SaveDirectory redirects both the data files and SaveToFile away from the
        /// default folder.
        /// </summary>
        internal string DataDirectory { get { return SaveDirectory ?? Folder; } }
        internal string DrawnCrosshairPath { get { return Path.Combine(DataDirectory,AppText.GetCachedString1099()); } }
        /// <summary>
        /// Resolves to the drawn crosshair file or to the user's ImagePath, depending on which of
        /// two style values Style equals. Any other style gives null.
        /// </summary>
        internal string SelectedCrosshairImage { get { return Style==AppText.LoadText474() ? DrawnCrosshairPath : (Style==AppText.LoadText482() ? ImagePath : null); } }
        /// <summary>
        /// The legacy file is used only when the current file is missing and the legacy one exists.
        /// Otherwise the current path is passed on, even if it does not exist.
        /// </summary>
        public static AppSettings Load() {
            string legacy=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),AppText.GetCachedString1100(),AppText.GetCachedString1098());
            string path=!File.Exists(FilePath) && File.Exists(legacy) ? legacy : FilePath;
            return LoadFrom(path);
        }
        /// <summary>
        /// A missing file yields an instance with every default in place rather than an error.
        /// </summary>
        internal static AppSettings LoadFrom(string path) {
            AppSettings s=new AppSettings();
            if (!File.Exists(path)) return s;
            foreach (string line in File.ReadAllLines(path,Encoding.UTF8)) {
                // Splits at the first '=', so the value may itself contain '=': "k=a=b" gives key
                // "k" and value "a=b". Lines with no '=' or with an empty key (sep is -1 or 0) are
                // skipped.
                int sep=line.IndexOf('='); if (sep<1) continue; string key=line.Substring(0,sep),value=line.Substring(sep+1);
                // Keys that match nothing are ignored, and when a key appears twice the later line
                // wins. The color is read as a full ARGB int, which matches what ToArgb writes.
                if (key==AppText.GetCachedString1101()) s.Style=value; else if (key==AppText.GetCachedString1102() && int.TryParse(value,out int color)) s.Color=Color.FromArgb(color);
                else if (key==AppText.GetCachedString1103() && int.TryParse(value,out color)) s.Size=color; else if (key==AppText.GetCachedString1104() && int.TryParse(value,out color)) s.Thickness=color;
                else if (key==AppText.GetCachedString1105() && int.TryParse(value,out color)) s.Gap=color; else if (key==AppText.GetCachedString1106() && int.TryParse(value,out color)) s.Opacity=color;
                else if (key==AppText.GetCachedString1107() && bool.TryParse(value,out bool outline)) s.Outline=outline; else if (key==AppText.GetCachedString1108()) s.ImagePath=value;
                else if (key==AppText.GetCachedString1109() && bool.TryParse(value,out bool b)) s.AlwaysShow=b; else if (key==AppText.GetCachedString1110() && bool.TryParse(value,out b)) s.StartMinimized=b;
                else if (key==AppText.GetCachedString1111()) {
                    // The saved bounds must be exactly four comma-separated integers, or the line
                    // is ignored.
                    string[] parts=value.Split(',');
                    // Width and height must be 1..32768 and |x|, |y| at most 65536. Otherwise
                    // WindowBounds stays an empty Rectangle. The casts to long keep Math.Abs from
                    // throwing on int.MinValue. "100,50,800,600" is accepted, while "0,0,0,600" is
                    // rejected because its width is 0.
                    if (parts.Length==4 && int.TryParse(parts[0],out int wx) && int.TryParse(parts[1],out int wy) && int.TryParse(parts[2],out int ww) && int.TryParse(parts[3],out int wh) && ww>0 && wh>0 && ww<=32768 && wh<=32768 && Math.Abs((long)wx)<=65536 && Math.Abs((long)wy)<=65536) s.WindowBounds=new Rectangle(wx,wy,ww,wh);
                }
                else if (key==AppText.GetCachedString1112() && bool.TryParse(value,out b)) s.CloseToTray=b; else if (key==AppText.GetCachedString1113() && bool.TryParse(value,out b)) s.TrayHintShown=b;
                else if (key==AppText.GetCachedString1114() && bool.TryParse(value,out b)) s.TrayNotifications=b; else if (key==AppText.GetCachedString1115() && bool.TryParse(value,out b)) s.CrosshairEnabled=b;
                else if (key==AppText.GetCachedString1116()) s.ConfigPath=value;
                else if (key==AppText.GetCachedString1117()) s.GammaProfile=value;
                else if (key==AppText.GetCachedString1118() && bool.TryParse(value,out b)) s.GammaRustOnly=b;
                else if (key==AppText.GetCachedString1119()) s.GammaDisplay=value;
                else if (key==AppText.GetCachedString1120() && bool.TryParse(value,out b)) s.BackgroundResourceMode=b;
                else if (key==AppText.GetCachedString1121()) s.BackgroundExclusions=value;
                else if (key==AppText.GetCachedString1122() && bool.TryParse(value,out b)) s.MemoryAutoClean=b;
                else if (key==AppText.GetCachedString1123() && bool.TryParse(value,out b)) s.GameLowerPriority=b;
                else if (key==AppText.GetCachedString1124() && int.TryParse(value,out color)) s.GameModules=color&7;
                else if (key==AppText.GetCachedString1125() && bool.TryParse(value,out b)) s.HoldTimerResolution=b;
                else if (key==AppText.GetCachedString1126() && bool.TryParse(value,out b)) s.EconomicalInterface=b;
                else if (key==AppText.GetCachedString1127()) s.MemoryCloseAllowlist=value;
                else if (key==AppText.GetCachedString1128() && int.TryParse(value,out color)) s.GammaIntensity=color;
                else if (key==AppText.GetCachedString1129() && int.TryParse(value,out color)) s.GammaColorMaster=Math.Max(0,Math.Min(100,color));
                else if (key==AppText.GetCachedString1130() && int.TryParse(value,out color)) s.GammaBrightness=color;
                else if (key==AppText.GetCachedString1131() && int.TryParse(value,out color)) s.GammaContrast=color;
                else if (key==AppText.GetCachedString1132() && int.TryParse(value,out color)) s.GammaGamma=color;
                else if (key==AppText.GetCachedString1133() && int.TryParse(value,out color)) s.GammaSaturation=color;
                else if (key==AppText.GetCachedString1134() && int.TryParse(value,out color)) s.GammaTemperature=color;
                else if (key==AppText.GetCachedString1135() && int.TryParse(value,out color)) s.GammaRed=color;
                else if (key==AppText.GetCachedString1136() && int.TryParse(value,out color)) s.GammaGreen=color;
                else if (key==AppText.GetCachedString1137() && int.TryParse(value,out color)) s.GammaBlue=color;
                else if (key==AppText.GetCachedString1138() && int.TryParse(value,out color)) s.OverlayKey=color;
                else if (key==AppText.GetCachedString1139() && int.TryParse(value,out color)) s.FullPanelKey=color;
                else if (key==AppText.GetCachedString1140() && int.TryParse(value,out color)) s.InteractionKey=color;
                else if (key==AppText.GetCachedString1141() && int.TryParse(value,out color)) s.GammaKey=color;
            }
            // AlwaysShow is forced off after every load, whatever the file holds.
            s.AlwaysShow=false;
            return s;
        }
        /// <summary>
        /// Sets the four game-related options back to the same values as their field defaults.
        /// </summary>
        internal void ApplyDefaultGameTweaks() {
            GameLowerPriority=true; HoldTimerResolution=true; MemoryAutoClean=true; GameModules=7;
        }
        /// <summary>
        /// Raised only by SaveAndNotify. Saving through SaveToFile alone does not fire it.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Writes the file before raising Changed, so handlers that reload or read the file see the
        /// new values.
        /// </summary>
        public void SaveAndNotify() {
            this.SaveToFile();
            if (Changed != null) Changed(this,EventArgs.Empty);
        }
        /// <summary>
        /// Creates the folder if needed, then overwrites the file as a whole. Load does not look at
        /// SaveDirectory, so a file saved there must be read back with LoadFrom.
        /// </summary>
        internal void SaveToFile() {
            string folder=SaveDirectory ?? Folder; Directory.CreateDirectory(folder);
            // Bools are written as "True"/"False", which bool.TryParse accepts on load. A
            // never-set WindowBounds is written as all zeros, which the loader then rejects
            // because the width is 0.
            File.WriteAllLines(Path.Combine(folder,AppText.GetCachedString1098()),new string[] {AppText.GetCachedString1142()+Style,AppText.GetCachedString1143()+Color.ToArgb(),AppText.GetCachedString1144()+Size,AppText.GetCachedString1145()+Thickness,AppText.GetCachedString1146()+Gap,AppText.GetCachedString1147()+Opacity,AppText.GetCachedString1148()+Outline,AppText.GetCachedString1149()+ImagePath,AppText.GetCachedString1150()+AlwaysShow,AppText.GetCachedString1151()+StartMinimized,AppText.GetCachedString1152()+string.Join(AppText.GetCachedString1153(),new object[] {WindowBounds.X,WindowBounds.Y,WindowBounds.Width,WindowBounds.Height}),AppText.GetCachedString1154()+CloseToTray,AppText.GetCachedString1155()+TrayHintShown,AppText.GetCachedString1156()+TrayNotifications,AppText.GetCachedString1157()+CrosshairEnabled,AppText.GetCachedString1158()+ConfigPath,AppText.GetCachedString1159()+GammaProfile,AppText.GetCachedString1160()+GammaRustOnly,AppText.GetCachedString1161()+GammaDisplay,AppText.GetCachedString1162()+BackgroundResourceMode,AppText.GetCachedString1163()+BackgroundExclusions,AppText.GetCachedString1164()+MemoryAutoClean,AppText.GetCachedString1165()+GameLowerPriority,AppText.GetCachedString1166()+GameModules,AppText.GetCachedString1167()+HoldTimerResolution,AppText.GetCachedString1168()+EconomicalInterface,AppText.GetCachedString1169()+MemoryCloseAllowlist,AppText.GetCachedString1170()+GammaIntensity,AppText.GetCachedString1171()+GammaColorMaster,AppText.GetCachedString1172()+GammaBrightness,AppText.GetCachedString1173()+GammaContrast,AppText.GetCachedString1174()+GammaGamma,AppText.GetCachedString1175()+GammaSaturation,AppText.GetCachedString1176()+GammaTemperature,AppText.GetCachedString1177()+GammaRed,AppText.GetCachedString1178()+GammaGreen,AppText.GetCachedString1179()+GammaBlue,AppText.GetCachedString1180()+OverlayKey,AppText.GetCachedString1181()+FullPanelKey,AppText.GetCachedString1182()+InteractionKey,AppText.GetCachedString1183()+GammaKey},Encoding.UTF8);
        }
    }
}
