using App;
using App.Text;
namespace App2
{
    internal sealed class TweakState
    {
        public SettingDefinition Tweak;
        public string Status;
        public string CurrentValue;
        public string Error;
        public string Blocked;
        public bool HasSnapshot;
        public bool InTool { get { return this.Status == StringTable.LoadText582(); } }
        public bool Applied { get { return this.Status == StringTable.GetCachedString32(); } }
        /// <summary>
        /// A tweak already managed by the tool is never reported as unavailable, even if its other
        /// checks fail.
        /// </summary>
        public bool Unavailable { get { return !InTool && (!this.Tweak.Available || this.Blocked != null || this.Error != null || this.CurrentValue == StringTable.TD()); } }
        /// <summary>
        /// The first non-null reason wins in this order: error, block, tweak reason, then a generic
        /// message.
        /// </summary>
        public string Unavailability { get { return this.Error ?? this.Blocked ?? Tweak.UnavailableReason ?? (Unavailable ? StringTable.aAp() : null); } }
    }
}
