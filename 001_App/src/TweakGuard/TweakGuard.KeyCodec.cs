/*
 * Turns free-typed license key text into a canonical key and back into a grouped display form.
 * Normalizing upper-cases the text, keeps only A–Z and 0–9, and truncates it to 12 characters, or
 * to the owner prefix length plus 32 when the filtered text starts with the owner prefix;
 * formatting splits the body after any prefix into groups of four.
 */
using System;
using System.Linq;

namespace TweakGuard {
    internal static class KeyCodec {
        private const string OwnerPrefix = "OWNER";

        public static bool HasOwnerPrefix(string license) {
            return license.StartsWith(App.Text.StringTable.OwnerKeyPrefix(), StringComparison.Ordinal);
        }

        public static string NormalizeKey(string text) {
            string key = text.ToUpperInvariant();
            string value = new string(key.Where(IsKeyChar).ToArray());
            // The prefix test runs on the filtered text, so the length cap depends on the cleaned
            // value; shorter input is returned unpadded and IsCanonicalLength then rejects it.
            int normalizedLength = HasOwnerPrefix(value) ? App.Text.StringTable.OwnerKeyPrefix().Length + 32 : 12;
            return value.Substring(0, Math.Min(normalizedLength, value.Length));
        }

        public static bool IsCanonicalLength(string key) {
            return key.Length == (HasOwnerPrefix(key) ? App.Text.StringTable.OwnerKeyPrefix().Length + 32 : 12);
        }

        public static string FormatKey(string key) {
            bool owner = HasOwnerPrefix(key);
            string body = owner ? key.Substring(App.Text.StringTable.OwnerKeyPrefix().Length) : key;
            // (Length + 3) / 4 rounds up, so a 12-character body gives three groups of four and a
            // 10-character body gives three groups, the last holding 2 characters.
            string grouped = string.Join(App.Text.StringTable.GroupSeparator(), Enumerable.Range(0, (body.Length + 3) / 4).Select(delegate(int index) {
                return body.Substring(index * 4, Math.Min(4, body.Length - index * 4));
            }));

            if (!owner) {
                return grouped;
            }

            return App.Text.StringTable.OwnerKeyPrefix() + (grouped.Length > 0 ? App.Text.StringTable.GroupSeparator() + grouped : App.Text.StringTable.GetCachedString38());
        }

        private static bool IsKeyChar(char c) {
            return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }
}
