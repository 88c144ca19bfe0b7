/*
 * Plain data holders with public fields and no logic: OptimizationRecord holds string details of
 * one change, including Before and After values, and OptimizationEntry pairs display text and
 * flags with a record.
 */
using System.ComponentModel;
using System.Management;
using System.Windows.Forms;

namespace RustCompanion
{
    public sealed class OptimizationRecord
    {
        public string Kind;
        public string Target;
        public string Name;
        public string Before;
        public string After;
        public string Identity;
        public string Scope;
        public string Failure;
        public string Batch;
    }
}

namespace TweakGuard
{
    sealed class OptimizationEntry
    {
        public string Name;
        public string Detail;
        public string Source;
        public string State;
        public string Category;
        public string Publisher;
        public bool ActualEnabled;
        public RustCompanion.OptimizationRecord Record;
        public string ConfigKey;
        public bool Recommended;

        /// <summary>
        /// Text conversions of an entry, such as list controls calling ToString, show only its
        /// Name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
