using App.Text;

namespace TweakGuard
{
    /// <summary>Status and value texts a tweak card compares with.</summary>
    internal static class OptimizationStates
    {
        /// <summary>The current value written when reading the tweak failed.</summary>
        public static string Unknown { get { return StringTable.UnknownValue(); } }
        /// <summary>The status shown before the first scan has finished.</summary>
        public static string Working { get { return StringTable.LoadText556(); } }
    }

    /// <summary>The two upper risk levels; LoadText576 is the safe one.</summary>
    internal static class OptimizationRisk
    {
        public static string Moderate { get { return StringTable.LoadText577(); } }
        public static string Advanced { get { return StringTable.LoadText578(); } }
    }
}
