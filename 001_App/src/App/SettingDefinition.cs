using App.Text;
using Microsoft.Win32;
namespace App
{
    /// <summary>
    /// One tweak as the panel shows it: a registry value, a config key or a power setting.
    /// </summary>
    internal sealed class SettingDefinition
    {
        public string Id;
        public string Category;
        public string Name;
        public string Description;
        public string Effect;
        public string Risk;
        public string RegistryPath;
        public string ValueName;
        public string UnavailableReason;
        public string ConfigKey;
        public object EnabledValue;
        public object DisabledValue;
        public bool RequiresAdmin;
        public bool RequiresRestart;
        public bool Game;
        public bool PowerSetting;
        public bool Available = true;
        public RegistryValueKind Kind = RegistryValueKind.DWord;
        public bool RequiresWindowsRestart { get { return Id == StringTable.LoadText726() || Id == StringTable.GetCachedString925() || Id == StringTable.GetCachedString921(); } }
    }
}
