/*
 * Bundles guard data with findings, each pairing an entry with its actual value, status and
 * whether it can be restored.
 */
using System.Collections.Generic;
using RustCompanion;
namespace TweakGuard
{
    internal sealed class TweakFinding
    {
        public TweakGuardEntry Entry;
        public string Actual, Status;
        public bool CanRestore;
    }
    internal sealed class TweakScanReport
    {
        public TweakGuardData Data;
        public List<TweakFinding> Findings = new List<TweakFinding>();
    }
}
