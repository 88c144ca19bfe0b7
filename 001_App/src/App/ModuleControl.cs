using System;
using System.Diagnostics;
using System.IO;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    internal static class ModuleControl
    {
        private static string Module
        {
            get { return Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString1043()); }
        }

        internal static bool Supported
        {
            // Requires build 19041 or later and the module file to be present in the system
            // directory.
            get { return PowerPlanNative.WindowsBuild >= 19041 && File.Exists(Module); }
        }

        internal static bool IsValidState(string value)
        {
            return value == StringTable.GetCachedString1044() || value == StringTable.GetCachedString1045();
        }

        internal static string ReadState()
        {
            // A null value means read only: the script is sent without a set clause and just
            // reports the current state.
            return Apply(null);
        }

        internal static void VerifyRecord(RustCompanion.OptimizationRecord record, string actual, string observed)
        {
            VerifyRecordWith(record, actual, observed, () => ReadState(), value => Apply(value));
        }

        internal static void VerifyRecordWith(RustCompanion.OptimizationRecord record, string actual, string observed,
            Func<string> current, Func<string, string> revert)
        {
            // A stale backup must not be written back over a value changed after it was captured.
            if (record.Target != StringTable.GetCachedString364() || !IsValidState(record.Before) || !IsValidState(record.After) ||
                record.Before == record.After || (actual != record.Before || observed != record.After) &&
                (actual != record.After || observed != record.Before))
            {
                throw new InvalidDataException(StringTable.GetCachedString1046());
            }
            // The live state must still equal the one the caller checked against; if it changed
            // since then, nothing is written.
            if (current() != actual)
            {
                throw new InvalidOperationException(StringTable.GetCachedString1047());
            }
            // Revert returns the state read back after the write, so a mismatch means the change
            // did not take effect.
            if (revert(observed) != observed)
            {
                throw new IOException(StringTable.GetCachedString1048());
            }
        }

        private static string Apply(string value)
        {
            // Both reading and writing need elevation, and both fail on unsupported systems.
            if (!Supported || !ElevationHelper.IsElevated)
            {
                throw new InvalidOperationException(StringTable.GetCachedString1049());
            }
            if (value != null && !IsValidState(value))
            {
                throw new InvalidDataException(StringTable.GetCachedString1050());
            }
            // The module path is escaped for the script, and the value is checked by IsValidState
            // above before it is placed in the text.
            string command = StringTable.GetCachedString1051() +
                Module.Replace(StringTable.GetCachedString102(), StringTable.GetCachedString103()) + StringTable.GetCachedString1052() + (value == null ? StringTable.GetCachedString38() : StringTable.GetCachedString1053() + value + StringTable.GetCachedString1054()) + StringTable.GetCachedString1055();
            // The script goes in as base64 of UTF-16LE text, which keeps quotes and spaces from
            // being split into separate arguments.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString67()),
                StringTable.GetCachedString68() + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            startInfo.EnvironmentVariables[StringTable.GetCachedString1056()] = Path.GetDirectoryName(Path.GetDirectoryName(Module));
            using (var process = Process.Start(startInfo))
            {
                // Drain stdout before WaitForExit: an unread pipe can fill up and deadlock the child.
                string observed = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                // Success needs both a zero exit code and stdout that is exactly one valid state.
                if (process.ExitCode != 0 || !IsValidState(observed))
                {
                    throw new InvalidOperationException(StringTable.GetCachedString1057() + (observed.Length == 0 ? StringTable.GetCachedString1058() : observed));
                }
                return observed;
            }
        }
    }

    internal static class PolicyFile
    {
        internal static string GetPolicyConflict(SettingDefinition tweak)
        {
            // Only registry paths with the policy prefix are checked; any other tweak gets null,
            // meaning no conflict.
            if (tweak.RegistryPath == null || !tweak.RegistryPath.StartsWith(StringTable.GetCachedString1059(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string path = Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString1060(),
                tweak.RequiresAdmin ? StringTable.GetCachedString1062() : StringTable.GetCachedString1061(), StringTable.GetCachedString1063());
            try
            {
                var info = new FileInfo(path);
                long length = info.Length;
                DateTime stamp = info.LastWriteTimeUtc;
                CachedFile cached;
                lock (Cache)
                {
                    // The parsed file is reused until its size or its UTC write time changes. The
                    // lock keeps parsing and the cache update together across threads.
                    if (!Cache.TryGetValue(path, out cached) || cached.Stamp != stamp || cached.Length != length)
                    {
                        // Files over 16 MiB (16 * 1024 * 1024 = 16,777,216 bytes) are rejected
                        // before they are read.
                        if (length > 16 * 1024 * 1024)
                        {
                            throw new InvalidDataException(StringTable.GetCachedString1064());
                        }
                        cached = new CachedFile { Stamp = stamp, Length = length, Values = ParsePolicyEntries(File.ReadAllBytes(path)) };
                        Cache[path] = cached;
                    }
                }
                string prefix = tweak.RegistryPath + StringTable.LoadText690();
                // A conflict is reported when the value itself is listed, or its prefixed form, or
                // either of the two key-wide entries.
                if (cached.Values.Contains(prefix + tweak.ValueName) ||
                    cached.Values.Contains(prefix + StringTable.GetCachedString1065() + tweak.ValueName) ||
                    cached.Values.Contains(prefix + StringTable.GetCachedString1066()) || cached.Values.Contains(prefix + StringTable.GetCachedString1067()))
                {
                    return StringTable.GetCachedString1068();
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException ex)
            {
                return StringTable.GetCachedString1069() + ex.Message;
            }
            catch (InvalidDataException ex)
            {
                return StringTable.GetCachedString1070() + ex.Message;
            }
            catch (UnauthorizedAccessException)
            {
                return StringTable.GetCachedString1071();
            }
            return null;
        }

        private sealed class CachedFile
        {
            internal DateTime Stamp;
            internal long Length;
            internal System.Collections.Generic.HashSet<string> Values;
        }

        private static readonly System.Collections.Generic.Dictionary<string, CachedFile> Cache =
            new System.Collections.Generic.Dictionary<string, CachedFile>();

        // Parses the key and value names of a registry policy file; malformed or oversized data is rejected.
        internal static System.Collections.Generic.HashSet<string> ParsePolicyEntries(byte[] data)
        {
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // The header must carry this exact signature and version 1.
                if (reader.ReadUInt32() != 1734693456u || reader.ReadUInt32() != 1)
                {
                    throw new InvalidDataException(StringTable.GetCachedString1072());
                }
                // Each entry is [key;value;type;size;data] in UTF-16 units, and only the key and
                // value names are kept.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    Expect(reader, '[');
                    string parent = ReadName(reader);
                    string child = ReadName(reader);
                    reader.ReadUInt32();
                    Expect(reader, ';');
                    uint valueLength = reader.ReadUInt32();
                    Expect(reader, ';');
                    // The 2 reserves room for the closing ']' character. Comparing as unsigned
                    // against the bytes left stops the skip from running past the end.
                    if (valueLength > reader.BaseStream.Length - reader.BaseStream.Position - 2)
                    {
                        throw new InvalidDataException(StringTable.GetCachedString1073());
                    }
                    reader.BaseStream.Position += valueLength;
                    Expect(reader, ']');
                    names.Add(parent + StringTable.LoadText690() + child);
                }
            }
            return names;
        }

        private static string ReadName(BinaryReader reader)
        {
            var value = new System.Text.StringBuilder();
            ushort current;
            while ((current = reader.ReadUInt16()) != 0)
            {
                // A name is capped at 32767 characters, so corrupt data without a terminator
                // cannot grow the name without limit.
                if (value.Length >= 32767)
                {
                    throw new InvalidDataException(StringTable.GetCachedString1074());
                }
                value.Append((char)current);
            }
            Expect(reader, ';');
            return value.ToString();
        }

        private static void Expect(BinaryReader reader, char value)
        {
            if (reader.ReadUInt16() != value)
            {
                throw new InvalidDataException(StringTable.GetCachedString1075());
            }
        }
    }
}
