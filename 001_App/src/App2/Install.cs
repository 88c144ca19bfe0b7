/*
 * Finds the game installation folders on this machine and the configuration folder of each. Roots
 * gathers candidate Steam roots from four registry base keys and the Program Files folders.
 * Libraries expands each root into its library folders, and ScanForInstalls keeps those whose app
 * manifest carries AppId and whose folder holds the executable. FindMatchingInstall and FromPath
 * then map a user-chosen path onto one install. ReadManifest and Branch form a small tokenizer and
 * recursive parser for Steam's manifest text, and return null rather than throwing on any
 * malformed input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Text;
using Microsoft.Win32;

namespace App2
{
    // Self-contained locator for the right Rust install.
    sealed class Install
    {
        /// <summary>
        /// Compared as an exact string with the manifest's app id value.
        /// </summary>
        const string AppId = "252490";
        /// <summary>
        /// Null for a configuration-only install built by FromPath.
        /// </summary>
        internal string Folder;
        internal string ConfigFolder;
        internal string Executable;
        /// <summary>
        /// Null when the install came from a user path instead of a library scan.
        /// </summary>
        internal string Manifest;

        /// <summary>
        /// Every path comparison, set and manifest key lookup here is ordinal and ignores case.
        /// </summary>
        static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

        internal string FindConfigFile(string name)
        {
            var path = Path.Combine(ConfigFolder, name);
            return File.Exists(path) ? path : null;
        }

        internal string Label { get { return Folder ?? ConfigFolder; } }

        internal static Install FindByPath(string path)
        {
            return FindMatchingInstall(path, GetAllInstalls());
        }

        internal static List<Install> GetAllInstalls()
        {
            return ScanForInstalls(Roots());
        }

        internal static string FindFirstExistingFile()
        {
            return Roots().Select(root => Path.Combine(root, Rust.SteamExecutable)).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Matching order: a known install whose folder, config folder or named config file equals
        /// the path, then FromPath, then the only install if exactly one exists; with two installs
        /// and an unknown or null path the result is null.
        /// </summary>
        internal static Install FindMatchingInstall(string path, IList<Install> installs)
        {
            var selected = NormalizePath(path);
            if (selected != null)
            {
                var known = installs.FirstOrDefault(candidate => Paths.Equals(candidate.Folder, selected)
                    || Paths.Equals(candidate.ConfigFolder, selected)
                    || Paths.Equals(Path.Combine(candidate.ConfigFolder, StringTable.LoadText511()), selected));
                if (known != null) return known;

                var installed = FromPath(selected);
                if (installed != null) return installed;
            }
            return installs.Count == 1 ? installs[0] : null;
        }

        internal static Install FromPath(string path)
        {
            path = NormalizePath(path);
            if (path == null) return null;

            // A config file directly inside a Rust.Config folder whose parent holds the executable
            // resolves to that full install, with no manifest.
            if (File.Exists(path) && Paths.Equals(Path.GetFileName(path), StringTable.LoadText511()))
            {
                var config = Path.GetDirectoryName(path);
                var folder = Path.GetDirectoryName(config);
                if (Paths.Equals(Path.GetFileName(config), Rust.Config)
                    && File.Exists(Path.Combine(folder, Rust.Executable)))
                    return Registered(folder, null);

                // A config file anywhere under a Rust.SteamFolder ancestor that failed the test
                // above is rejected rather than treated as standalone.
                for (var steam = Directory.GetParent(path); steam != null; steam = steam.Parent)
                    if (Paths.Equals(steam.Name, Rust.SteamFolder))
                        return null;

                return new Install { ConfigFolder = config };
            }

            // A directory counts only if Registered finds the executable in it.
            return Directory.Exists(path) ? Registered(path, null) : null;
        }

        internal static List<Install> ScanForInstalls(IEnumerable<string> roots)
        {
            var installs = new List<Install>();
            var seen = new HashSet<string>(Paths);
            foreach (var root in roots)
            {
                foreach (var library in Libraries(root))
                {
                    // One library can be listed by several roots; the set makes each one scanned
                    // once.
                    if (!seen.Add(library)) continue;

                    var steam = Path.Combine(library, Rust.SteamFolder);
                    var manifest = Path.Combine(steam, Rust.Manifest);
                    var parsed = ReadManifest(manifest);
                    var state = parsed == null ? null : parsed.GetNode(Rust.AppState);
                    // Skips libraries whose manifest is missing, unparsable, lacks the app state
                    // node or names another app.
                    if (state == null || state.GetString(Rust.AppId) != AppId) continue;

                    var folder = state.GetString(Rust.Installdir);
                    // Invalid file-name characters include the separators, so the combined path
                    // always stays one level under Rust.Common.
                    if (string.IsNullOrWhiteSpace(folder) || folder == StringTable.LoadText569()
                        || folder == Rust.Directory || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        continue;

                    var candidate = Registered(Path.Combine(steam, Rust.Common, folder), manifest);
                    // Two libraries pointing at the same folder still yield one install.
                    if (candidate != null && !installs.Any(existing => Paths.Equals(existing.Folder, candidate.Folder)))
                        installs.Add(candidate);
                }
            }
            return installs;
        }

        static Install Registered(string folder, string manifest)
        {
            var executable = Path.Combine(folder, Rust.Executable);
            if (!File.Exists(executable)) return null;

            return new Install
            {
                Folder = folder,
                ConfigFolder = Path.Combine(folder, Rust.Config),
                Executable = executable,
                Manifest = manifest
            };
        }

        static IEnumerable<string> Roots()
        {
            var roots = new HashSet<string>(Paths);
            // Two hives times two views gives four base keys, each read independently.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    {
                        using (var steam = root.OpenSubKey(Rust.SteamPath))
                        if (steam != null)
                        {
                            Add(roots, steam.GetValue(Rust.InstallValue) as string);
                            Add(roots, steam.GetValue(Rust.PathValue) as string);
                            SteamExecutable(roots, steam.GetValue(Rust.ExecutableValue) as string);
                        }

                        using (var protocol = root.OpenSubKey(Rust.UriProtocol))
                        if (protocol != null) SteamExecutable(roots, protocol.GetValue(StringTable.GetCachedString38()) as string);

                        using (var uninstall = root.OpenSubKey(Rust.UninstallKey))
                        {
                            var uninstaller = uninstall == null ? null
                                : NormalizePath(uninstall.GetValue(Rust.UninstallStringValue) as string);
                            var folder = uninstaller == null ? null : Directory.GetParent(uninstaller);
                            var libraryCommon = folder == null ? null : folder.Parent;
                            if (uninstaller != null && folder != null && libraryCommon != null
                                && libraryCommon.Parent != null && Paths.Equals(folder.Name, Rust.Common)
                                && Paths.Equals(libraryCommon.Name, Rust.SteamFolder))
                                roots.Add(libraryCommon.Parent.FullName);
                        }
                    }
                }
                catch (SystemException) { }
            }

            foreach (var special in new[] { Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.ProgramFiles })
            {
                var programs = Environment.GetFolderPath(special);
                // GetFolderPath returns an empty string when the folder does not exist on this
                // system.
                if (programs.Length > 0) Add(roots, Path.Combine(programs, Rust.SteamRoot));
            }
            return roots;
        }

        static void Add(HashSet<string> roots, string path)
        {
            var resolved = NormalizePath(path);
            if (resolved != null) roots.Add(resolved);
        }

        static void SteamExecutable(HashSet<string> roots, string value)
        {
            var path = NormalizePath(value);
            if (path != null && Paths.Equals(Path.GetFileName(path), Rust.SteamExecutable))
                Add(roots, Path.GetDirectoryName(path));
        }

        internal static string NormalizePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Surrounding quotes and forward slashes are normalized, so "\"C:/Steam/x.exe\""
            // becomes C:\Steam\x.exe.
            value = value.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar);
            // Only absolute paths pass: those starting with this prefix or with a drive letter,
            // colon and separator; relative paths give null.
            if (!value.StartsWith(StringTable.GetCachedString157())
                && (value.Length < 3 || value[1] != ':' || value[2] != Path.DirectorySeparatorChar))
                return null;

            try
            {
                var full = Path.GetFullPath(value);
                // Trailing separators are trimmed except on a bare root, so "C:\" stays but
                // "C:\Steam\" becomes "C:\Steam".
                return full.Length == Path.GetPathRoot(full).Length
                    ? full : full.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (SystemException) { return null; }
        }

        internal static void VerifyInstallPath(string path, string expected, string actual)
        {
            var install = FindByPath(path);
            // FindConfigFile returns null for a missing file, so an absent config never equals
            // actual.
            if (actual == null || install == null || !Paths.Equals(actual, install.FindConfigFile(expected)))
                throw new InvalidOperationException(expected + " is not present in the selected Rust installation.");
        }

        sealed class ConfigNode
        {
            /// <summary>
            /// Values are either a string or a nested ConfigNode; a repeated key keeps its last
            /// value.
            /// </summary>
            internal readonly Dictionary<string, object> Entries = new Dictionary<string, object>(Paths);

            internal ConfigNode GetNode(string name)
            {
                object value;
                // A key holding the other kind of value reads as null.
                return Entries.TryGetValue(name, out value) ? value as ConfigNode : null;
            }

            internal string GetString(string name)
            {
                object value;
                return Entries.TryGetValue(name, out value) ? value as string : null;
            }
        }

        static ConfigNode ReadManifest(string path)
        {
            if (!File.Exists(path)) return null;

            try
            {
                var text = File.ReadAllText(path);
                var tokens = new List<string>();
                var quoted = new List<bool>();
                var at = 0;
                // Every character must belong to some token or whitespace; if anything else lies
                // before the next match the whole file is rejected.
                while (at < text.Length)
                {
                    // Match from the current offset may find a token further on; the gap before it
                    // is checked next.
                    var token = Token.Match(text, at);
                    var start = token.Success ? token.Index : text.Length;
                    if (!string.IsNullOrWhiteSpace(text.Substring(at, start - at))) return null;
                    if (!token.Success) break;

                    at = start + token.Length;
                    // Quoted strings unescape any backslash pair to its second character, so \"
                    // becomes " and \\ becomes \.
                    if (token.Groups[1].Success)
                    {
                        tokens.Add(Regex.Replace(token.Groups[1].Value, @"\\(.)",
                            match => match.Groups[1].Value));
                        quoted.Add(false);
                    }
                    else if (token.Groups[2].Success || token.Groups[3].Success)
                    {
                        tokens.Add(token.Groups[2].Success ? token.Groups[2].Value : token.Groups[3].Value);
                        // Despite its name the flag is true only for brace tokens; quoted strings
                        // and bare words both count as plain text.
                        quoted.Add(token.Groups[2].Success);
                    }
                }

                var next = 0;
                return Branch(tokens, quoted, ref next, 0);
            }
            catch (SystemException) { return null; }
        }

        /// <summary>
        /// Alternatives, in order: a double-quoted string with backslash escapes, a single brace,
        /// or a run of characters that are not whitespace, braces or quotes.
        /// </summary>
        static readonly Regex Token = new Regex(@"""((?:\\.|[^""\\])*)""|([{}])|([^\s{}""]+)",
            RegexOptions.Compiled);

        static ConfigNode Branch(List<string> tokens, List<bool> quoted, ref int next, int depth)
        {
            // Depths 0 through 32 are allowed; anything deeper aborts, and ReadManifest turns that
            // into null.
            if (depth > 32) throw new InvalidDataException("Steam manifest nesting exceeds the bounded parser.");

            var value = new ConfigNode();
            while (next < tokens.Count)
            {
                // A closing brace ends the current level; at depth 0 it falls through and fails as
                // an invalid sequence.
                if (quoted[next] && tokens[next] == Rust.CloseBrace && depth > 0)
                {
                    next++;
                    return value;
                }

                // Each entry needs a plain-text name followed by another token.
                if (quoted[next] || next + 1 == tokens.Count)
                    throw new InvalidDataException("Steam manifest contains an invalid token sequence.");

                var name = tokens[next++];
                // An opening brace starts a nested node, a plain token is a string value, and a
                // closing brace here is an error.
                if (quoted[next] && tokens[next] == Rust.OpenBrace)
                {
                    next++;
                    value.Entries[name] = Branch(tokens, quoted, ref next, depth + 1);
                }
                else if (!quoted[next])
                    value.Entries[name] = tokens[next++];
                else
                    throw new InvalidDataException("Steam manifest contains an unknown quoted token.");
            }
            // Running out of tokens inside a nested level means an unclosed brace.
            if (depth != 0) throw new InvalidDataException("Steam manifest is missing a closing brace.");
            return value;
        }

        // The root itself, then every numbered library entry listed in either
        // of the two library folder files.
        static IEnumerable<string> Libraries(string steam)
        {
            // The root is yielded lazily before the library files are read, so a caller sees it
            // even if those files are unreadable.
            steam = NormalizePath(steam);
            if (steam == null) yield break;
            yield return steam;

            var files = new[]
            {
                Path.Combine(steam, Rust.SteamFolder, Rust.Folders),
                Path.Combine(steam, Rust.SteamConfig, Rust.Folders)
            };
            foreach (var file in files)
            {
                var config = ReadManifest(file);
                var section = config == null ? null : config.GetNode(Rust.LibraryFolders);
                if (section == null) continue;

                foreach (var entry in section.Entries)
                {
                    uint number;
                    // Only entries with unsigned-integer keys are libraries; other keys in the
                    // section are ignored.
                    if (!uint.TryParse(entry.Key, out number)) continue;

                    var node = entry.Value as ConfigNode;
                    // An entry may be a node holding the path or the path string itself.
                    var path = NormalizePath(node != null ? node.GetString(Rust.LibraryPath) : entry.Value as string);
                    if (path != null) yield return path;
                }
            }
        }
    }
}
