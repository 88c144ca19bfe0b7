/*
 * Plain data for a guard check: an enabled flag, last check time, reason, summary and Windows,
 * driver and Rust versions, plus entries pairing a record with revision, version and match flag.
 */
using System;
using System.Collections.Generic;

namespace RustCompanion
{
    public sealed class TweakGuardEntry
    {
        public RustCompanion.OptimizationRecord Record;
        public string Revision, Version;
        public bool Matched;
    }

    public sealed class TweakGuardData
    {
        public bool Enabled;
        public System.DateTime LastCheck;
        public string Reason, Summary;
        public string WindowsVersion, DriverVersion, RustVersion;
        public List<TweakGuardEntry> Entries = new List<TweakGuardEntry>();
    }
}
