using System.Collections.Generic;

namespace App2
{
    /// <summary>A settings-file profile: its description and the key/value pairs it writes.</summary>
    internal sealed class MetadataRecord
    {
        public string Id;
        public string Category;
        public string Name;
        public string Author;
        public string Purpose;
        public string Description;
        public string Expected;
        public string Compatibility;
        public string Source;
        public string CheckedDate;
        public Dictionary<string, string> Values;
        /// <summary>A profile without values has nothing to apply.</summary>
        public bool Available { get { return Values != null && Values.Count > 0; } }
    }
}
