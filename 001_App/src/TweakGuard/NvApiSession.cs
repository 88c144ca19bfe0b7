/*
 * Opens a session with a GPU driver library loaded from the system directory, loads the driver
 * profile tied to a chosen game executable, and reads, checks and writes four fixed settings in
 * that profile. Every native entry point is fetched by numeric id through one query export and
 * wrapped in a delegate, and every nonzero status goes through Check and becomes an
 * InvalidOperationException. TuneGpu reports each setting's state and builds records, ApplyRecord
 * later reads or writes a value under such a record, and ProbeSetting changes one setting and puts
 * it back. Setting values travel as strings whose prefix ReadSetting builds and WriteSetting
 * parses, so stored values round-trip between them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Text;
using RustCompanion;

namespace TweakGuard
{
    /// <summary>
    /// Calls the local GPU driver API through exports resolved by id and edits the driver profile of the selected game executable.
    /// Missing exports or nonzero API results fail the edit.
    /// </summary>
    sealed class NvApiSession : IDisposable
    {
        const int UnicodeBytes = 4096;
        /// <summary>
        /// Size of one value slot in the native structures. The offsets below follow from it: 4100
        /// for the id, 4104 for the type, 4108 for the location, 4112 for the predefined flag and
        /// 8220 for the current value.
        /// </summary>
        const int UnionBytes = 4 * 1025;
        const int SettingIdOffset = UnionBytes;
        const int SettingTypeOffset = UnionBytes + 4;
        const int LocationOffset = UnionBytes + 8;
        const int PredefinedOffset = UnionBytes + 12;
        const int CurrentOffset = 2 * UnionBytes + 20;
        const int SettingSize = 12320;
        const int ProfileSize = 4 * 1025 + 16;
        const int ApplicationSize = 5 * 4096 + 12;
        /// <summary>
        /// Room for a 12-byte header plus 101 slots of 4100 bytes, which is 414112 bytes. GetValues
        /// reads up to 100 values starting at the second slot.
        /// </summary>
        const int ValuesSize = 12 + UnionBytes * 101;
        /// <summary>
        /// Status that ReadSetting treats as "not set in this profile" rather than as an error.
        /// </summary>
        const int SettingNotFound = -160;
        readonly IntPtr library;
        IntPtr session, profile;
        /// <summary>
        /// Set only after the initialize export succeeds, so Dispose calls the matching shutdown
        /// export only when needed.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Filled by the constructor: Driver is the formatted version, Name is the profile name,
        /// and Identity is a hash of the profile name and its application paths.
        /// </summary>
        public string Driver, Name, Identity;

        /// <summary>
        /// Key is stored as OptimizationRecord.Target and looked up again by ApplyRecord. Id is
        /// passed to the native exports, and Value is the value TuneGpu proposes.
        /// </summary>
        sealed class SettingDefinition
        {
            public string Key, Label, Detail;
            public uint Id, Value;
            public bool Recommended;
        }

        /// <summary>
        /// Fixed list of settings that TuneGpu walks and that ApplyRecord and ProbeSetting search
        /// by Key.
        /// </summary>
        static readonly SettingDefinition[] Settings = new[]
        {
            new SettingDefinition
            {
                Key = StringTable.afj(), Id = 276089202, Value = 0, Label = "configured texture filtering quality",
                Recommended = true, Detail = "Uses the graphics driver texture filtering quality configured for this Rust profile"
            },
            new SettingDefinition
            {
                Key = StringTable.afM(), Id = 13510289, Value = 20, Label = "configured Anisotropic filtering level",
                Detail = "Uses the graphics driver AF level configured for this Rust profile"
            },
            new SettingDefinition
            {
                Key = StringTable.afK(), Id = 10011052, Value = 0, Label = "texture filtering Adaptive Sampling",
                Detail = "Uses the graphics driver filtering Adaptive Sampling configured for this Rust profile"
            },
            new SettingDefinition
            {
                Key = StringTable.GetCachedString12(), Id = 274197361, Value = 1, Label = "AA_BEHAVIOR_FLAGS",
                Detail = "Uses the graphics driver anti-aliasing behavior configured for this Rust profile"
            }
        };

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        private NvApiSession(string path)
        {
            // The path must exist and its file name must match the expected executable name.
            // Otherwise no native call is made.
            if (!File.Exists(path) || !Path.GetFileName(path).Equals(StringTable.XF(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A file named Rust's 'start_protected_64.exe' was not found");
            }
            // The library is loaded by full system-directory path. A zero handle means the load
            // failed.
            library = LoadLibraryEx(Path.Combine(Environment.SystemDirectory, StringTable.aFU()), IntPtr.Zero, 2048);
            if (library == IntPtr.Zero) throw new InvalidOperationException("The local GPU API is unavailable");
            try
            {
                // Initialization must come first. Setting initialized right after it lets Dispose
                // undo exactly what succeeded if a later step throws.
                Check(GetExport<InitializeFunc>(22079528)());
                initialized = true;
                using (var version = new NativeBuffer(64))
                {
                    uint driverVersion;
                    Check(GetExport<GetDriverVersionFunc>(690399917)(out driverVersion, version.Pointer));
                    // Splits the packed version number into two parts. For example, 53141 becomes
                    // "531" plus "41", giving "531.41".
                    Driver = driverVersion / 100 + "." + (driverVersion % 100).ToString("00", CultureInfo.InvariantCulture);
                }
                // The session is opened, passed to a session-level export, and then used to load
                // the profile for the full executable path.
                Check(GetExport<OpenSessionFunc>(110417198)(out session));
                Check(GetExport<SessionFunc>(928890219)(session));
                // The buffer header carries size and version. For ApplicationSize 20492 with
                // version 4, the header is 20492 | 4<<16 = 282636.
                using (var appInfo = new NativeBuffer(ApplicationSize, 4)) Check(GetExport<LoadProfileFunc>(4008011442)(session, Path.GetFullPath(path), out profile, appInfo.Pointer));
                using (var info = new NativeBuffer(ProfileSize, 1))
                {
                    // This export fills the profile info buffer. The profile name starts at offset
                    // 4, and the application count is read at offset 4108.
                    Check(GetExport<SetSettingFunc>(1640853462)(session, profile, info.Pointer));
                    Name = info.ReadString(4);
                    int count = info.ReadInt32(LocationOffset);
                    // Profiles with no applications or with more than eight are rejected before
                    // any enumeration.
                    if (count < 1 || count > 8) throw new InvalidOperationException("The selected GPU driver profile is unreadable");
                    var applications = new List<string>();
                    for (uint index = 0; index < count; index++)
                    {
                        using (var app = new NativeBuffer(ApplicationSize, 4))
                        {
                            uint returned = 1;
                            // Applications are fetched one at a time by index, with a requested
                            // count of 1. Any other returned count aborts.
                            Check(GetExport<EnumProfileAppFunc>(2141329210)(session, profile, index, ref returned, app.Pointer));
                            if (returned != 1) throw new InvalidOperationException("The GPU driver profile path is unreadable");
                            var text = app.ReadString(8);
                            // Forward slashes are turned into backslashes so Path.GetFileName
                            // splits the path correctly.
                            var name = Path.GetFileName(text.Replace('/', '\\'));
                            // Every application in the profile must carry one of two allowed file
                            // names. A single other name rejects the whole profile.
                            if (!name.Equals(StringTable.XF(), StringComparison.OrdinalIgnoreCase) && !name.Equals(StringTable.aCA(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The graphics driver profile contains an unrelated executable path: " + name);
                            applications.Add(text);
                        }
                    }
                    // At least one of the listed paths must carry the same name as the executable
                    // checked at the start.
                    if (!applications.Any(IsRustExecutable)) throw new InvalidOperationException("The selected profile's graphics driver path does not contain the selected Rust executable");
                    // The paths are sorted case-insensitively before hashing, so the order the
                    // driver lists them in does not change Identity. ApplyRecord compares this
                    // value to detect a changed profile.
                    using (var sha = SHA256.Create()) Identity = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Name + "\r\n" + string.Join("\r\n", applications.OrderBy(SortKey, StringComparer.OrdinalIgnoreCase)))));
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Looks up the query export by name on every call, asks it for the address of the given
        /// id, and wraps that address in a delegate of type T. A zero result from either step
        /// throws.
        /// </summary>
        T GetExport<T>(uint id) where T : class
        {
            var getAddress = GetProcAddress(library, StringTable.aFx());
            if (getAddress == IntPtr.Zero) throw new InvalidOperationException("The local GPU API is unavailable");
            var address = ((QueryExportFunc)Marshal.GetDelegateForFunctionPointer(getAddress, typeof(QueryExportFunc)))(id);
            if (address == IntPtr.Zero) throw new InvalidOperationException("The local GPU driver lacks a required exported API 0x" + id.ToString("X"));
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }
        /// <summary>
        /// Zero means success. Otherwise the code tries to fetch a text message for the status into
        /// a 64-byte buffer, keeps the default text if that call fails, and throws with both the
        /// number and the message.
        /// </summary>
        void Check(int result)
        {
            if (result == 0) return;
            var message = StringTable.GetCachedString38();
            using (var error = new NativeBuffer(64)) if (GetExport<GetErrorFunc>(1814889612)(result, error.Pointer) == 0) message = Marshal.PtrToStringAnsi(error.Pointer);
            throw new InvalidOperationException("The local GPU API failed: " + result + " " + message);
        }
        /// <summary>
        /// Returns the setting as a string and the raw number through current. current stays
        /// uint.MaxValue when the setting is not found, and DescribeValue shows that case
        /// separately.
        /// </summary>
        string ReadSetting(SettingDefinition definition, out uint current)
        {
            current = uint.MaxValue;
            using (var setting = new NativeBuffer(SettingSize, 1))
            {
                var result = GetExport<GetSettingValueFunc>(1941930808)(session, profile, definition.Id, setting.Pointer);
                // A missing setting is not an error here. It returns the same marker string that
                // WriteSetting maps to the first reset export.
                if (result == SettingNotFound) return StringTable.nL();
                Check(result);
                // Only setting type 0 is handled, because the value is read as a plain 32-bit
                // number at offset 8220.
                if (setting.ReadInt32(SettingTypeOffset) != 0) throw new InvalidOperationException("Unsupported GPU driver setting type");
                current = (uint)setting.ReadInt32(CurrentOffset);
                // A nonzero location gives the same marker as a missing setting, even though
                // current has already been read.
                if (setting.ReadInt32(LocationOffset) != 0) return StringTable.nL();
                // The prefix depends on the predefined flag. WriteSetting uses this prefix to
                // choose between a reset and a direct write.
                return (setting.ReadInt32(PredefinedOffset) != 0 ? StringTable.afa() : StringTable.afA()) + current;
            }
        }
        void EnsureOffered(SettingDefinition definition)
        {
            if (!GetValues(definition.Id).Contains(definition.Value)) throw new InvalidOperationException("The local GPU API did not offer the required setting value");
        }
        /// <summary>
        /// count goes in as the capacity (100) and comes back as the number of values. Value i is
        /// read at 12 + 4100*(i+1), so the first value is at 4112.
        /// </summary>
        uint[] GetValues(uint id)
        {
            using (var data = new NativeBuffer(ValuesSize, 1))
            {
                uint count = 100;
                Check(GetExport<EnumValuesFunc>(784572304)(id, ref count, data.Pointer));
                // A nonzero word at offset 8, or a count above capacity, rejects the list.
                if (data.ReadInt32(8) != 0 || count > 100) throw new InvalidOperationException("The local GPU API returned an unreadable value list");
                return Enumerable.Range(0, (int)count).Select(index => (uint)data.ReadInt32(12 + UnionBytes * (index + 1))).ToArray();
            }
        }
        public static void TuneGpu(GpuEntry entry, string path)
        {
            // A null Gpu is replaced by a fallback string before the search. If the required text
            // is absent, only a note is written and no native session is opened.
            if ((entry.Gpu ?? StringTable.GetCachedString38()).IndexOf(StringTable.GetCachedString226(), StringComparison.OrdinalIgnoreCase) < 0) { entry.Notes[3] = "The local GPU API is available only with the matching RTX GPU"; return; }
            using (var api = new NvApiSession(path))
            {
                entry.Notes[3] = entry.Gpu + " supports driver " + api.Driver + " for " + api.Name + ": " + path;
                // Options can be marked recommended only when the earlier configuration is present
                // and holds allowed values.
                bool recommended = entry.ConfigBefore != null && GpuEntry.HoldsAllowedValues(entry.ConfigBefore);
                foreach (var definition in Settings)
                {
                    var option = new OptimizationEntry { Name = definition.Label, Source = "graphics settings", State = "detectable" };
                    // Errors are caught per setting, so one failing setting records its message in
                    // Detail and the loop goes on. The option is still added.
                    try
                    {
                        api.EnsureOffered(definition);
                        uint current;
                        var before = api.ReadSetting(definition, out current);
                        // A missing setting leaves current at uint.MaxValue. That never equals a
                        // target value, so the setting shows as "needs change".
                        option.State = current == definition.Value ? "current" : "needs change";
                        option.Detail = "Currently " + DescribeValue(definition, current) + "; Rust value " + DescribeValue(definition, definition.Value) + ". " + definition.Detail + (definition.Recommended ? "" : " Primary optimization: method-specific local GPU driver profile change.");
                        // A record is built only when a change is needed. Before holds the
                        // ReadSetting string, and After holds the plain-value prefix followed by
                        // the target number.
                        if (current != definition.Value)
                        {
                            option.Recommended = definition.Recommended && recommended;
                            option.Record = new OptimizationRecord
                            {
                                Kind = StringTable.nN(), Target = definition.Key, Scope = path, Identity = api.Identity,
                                Name = "Graphics driver " + definition.Label, Before = before, After = StringTable.afA() + definition.Value
                            };
                        }
                    }
                    catch (Exception error) { option.Detail = error.Message; }
                    entry.Options[3].Add(option);
                }
                // These four extra entries are added after the driver settings, with fixed texts
                // and no records.
                foreach (var textureName in new[] { "Mipmap sampling", StringTable.aff() })
                    entry.Options[3].Add(new OptimizationEntry { Name = textureName, Source = StringTable.LoadText508(), State = StringTable.afG(), Detail = StringTable.afg() });
                foreach (var graphicsName in new[] { "Shadow distance", StringTable.afh() })
                    entry.Options[3].Add(new OptimizationEntry { Name = graphicsName, State = StringTable.afI(), Source = StringTable.GetCachedString226(), Detail = StringTable.afi() });
            }
        }
        /// <summary>
        /// uint.MaxValue marks a setting that could not be read. Some keys map 0, 1 or 20 to named
        /// texts, and any other value is shown as a number.
        /// </summary>
        static string DescribeValue(SettingDefinition definition, uint value)
        {
            if (value == uint.MaxValue) return StringTable.afJ();
            if (definition.Key == StringTable.afj() || definition.Key == StringTable.afK())
            {
                if (value == 1) return StringTable.afk();
                if (value == 0) return StringTable.afL();
            }
            if (definition.Key == StringTable.GetCachedString12() && value == 1) return StringTable.afl();
            if (definition.Key == StringTable.afM() && value == 20) return StringTable.afm();
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// With value null, the method only returns the current stored string. Otherwise, expected
        /// must match the stored string before value is written, read back, and the session export
        /// is called.
        /// </summary>
        public static string ApplyRecord(OptimizationRecord record, string expected, string value)
        {
            var definition = Settings.FirstOrDefault(item => item.Key == record.Target);
            // Only records whose After equals the prefix plus the setting's own target value are
            // accepted.
            if (definition == null || record.After != StringTable.afA() + definition.Value) throw new System.IO.InvalidDataException("The current GPU driver setting is an untracked local method state");
            using (var api = new NvApiSession(record.Scope))
            {
                // A profile whose name or application list changed since the record was made
                // yields a different hash and is refused.
                if (api.Identity != record.Identity) throw new InvalidOperationException("The selected Rust driver profile identity changed");
                uint current;
                var stored = api.ReadSetting(definition, out current);
                if (value == null) return stored;
                if (stored != expected) throw new InvalidOperationException("The GPU driver value changed before the restore");
                api.WriteSetting(definition, value);
                if (api.ReadSetting(definition, out current) != value) throw new InvalidOperationException("The local GPU API did not restore Rust's GPU driver value");
                api.Check(api.GetExport<SessionFunc>(4240211476).Invoke(api.session));
            }
            // A fresh session reopens the profile to confirm that the identity and the written
            // value still hold after the first session is disposed.
            using (var api = new NvApiSession(record.Scope)) if (api.Identity != record.Identity || api.ReadSetting(definition, out _) != value) throw new InvalidOperationException("The local GPU API did not persist the selected setting");
            return value;
        }
        /// <summary>
        /// Maps the string forms from ReadSetting back to calls. The not-found marker goes to one
        /// reset export, the predefined prefix goes to another reset export, and the plain prefix
        /// is parsed and written.
        /// </summary>
        void WriteSetting(SettingDefinition definition, string value)
        {
            if (value == StringTable.nL()) { Check(GetExport<ResetSettingFunc>(3835847522).Invoke(session, profile, definition.Id)); return; }
            if (value.StartsWith(StringTable.afa(), StringComparison.Ordinal)) { Check(GetExport<ResetSettingFunc>(1408251934).Invoke(session, profile, definition.Id)); return; }
            uint parsed;
            // The number is parsed from index 6 onward. A value with another prefix, or text that
            // does not parse, is rejected.
            if (!value.StartsWith(StringTable.afA(), StringComparison.Ordinal) || !uint.TryParse(value.Substring(6), out parsed)) throw new System.IO.InvalidDataException("The recorded GPU driver value is unsupported");
            // The value must be in the list the driver offers for this setting id.
            if (!GetValues(definition.Id).Contains(parsed)) throw new InvalidOperationException("The local GPU API does not offer predefined value " + parsed + " for " + definition.Label + StringTable.LoadText569());
            using (var setting = new NativeBuffer(SettingSize, 1))
            {
                // The write buffer is zeroed except for the version header, the setting id at 4100
                // and the value at 8220.
                setting.WriteInt32(SettingIdOffset, definition.Id);
                setting.WriteInt32(CurrentOffset, parsed);
                Check(GetExport<SetSettingFunc>(1467863554).Invoke(session, profile, setting.Pointer));
            }
        }

        internal static string ProbeSetting(string path, string key = "textures")
        {
            // Single throws unless exactly one setting has the key.
            var setting = Settings.Single(item => item.Key == key);
            string original;
            using (var api = new NvApiSession(path))
            {
                uint before;
                original = api.ReadSetting(setting, out before);
                // The probe writes a value that differs from the current one. It uses the Rust
                // value unless that is already set, and then falls back to 0 or 1 depending on the
                // Rust value.
                var after = StringTable.afA() + (before == setting.Value ? (setting.Value == 0 ? 1U : 0U) : setting.Value);
                api.WriteSetting(setting, after);
                if (api.ReadSetting(setting, out before) != after) throw new InvalidOperationException("The verification probe did not change the GPU setting");
                // original may be the not-found marker or a predefined string, and WriteSetting
                // turns either into a reset.
                api.WriteSetting(setting, original);
                if (api.ReadSetting(setting, out before) != original) throw new InvalidOperationException("The restore probe did not return the GPU setting");
            }
            // A separate session confirms that the restored value survives the end of the first
            // session.
            using (var api = new NvApiSession(path))
            {
                uint current;
                if (api.ReadSetting(setting, out current) != original) throw new InvalidOperationException("The driver did not keep the restored GPU setting");
                return api.Name + " - " + api.Driver + " driver profile restored and verified";
            }
        }

        /// <summary>
        /// Ends the session first and the initialization second, and frees the library in finally
        /// even if either export throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Fields are cleared after each step so a second Dispose call does not repeat
                // them.
                if (session != IntPtr.Zero) { GetExport<SessionFunc>(3671707640)(session); session = IntPtr.Zero; }
                if (initialized) { GetExport<InitializeFunc>(3526090110)(); initialized = false; }
            }
            finally
            {
                FreeLibrary(library);
            }
        }

        static bool IsRustExecutable(string path) => Path.GetFileName(path.Replace('/', '\\')).Equals(StringTable.XF(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Identity sort key, so paths are ordered by their full text.
        /// </summary>
        static string SortKey(string path) => path;

        /// <summary>
        /// Unmanaged buffer that is zero-filled on creation and freed on Dispose.
        /// </summary>
        sealed class NativeBuffer : IDisposable
        {
            public readonly IntPtr Pointer;
            public NativeBuffer(int size, int version = 0)
            {
                Pointer = Marshal.AllocHGlobal(size);
                Marshal.Copy(new byte[size], 0, Pointer, size);
                // A nonzero version writes a header at offset 0, with the size in the low 16 bits
                // and the version above it. For ProfileSize 4116 with version 1, the header is
                // 69652.
                if (version != 0) WriteInt32(0, (uint)(size | version << 16));
            }
            public int ReadInt32(int offset) => Marshal.ReadInt32(Pointer, offset);
            public void WriteInt32(int offset, uint value) => Marshal.WriteInt32(Pointer, offset, (int)value);
            /// <summary>
            /// Reads up to 2048 UTF-16 characters and cuts at the first NUL.
            /// </summary>
            public string ReadString(int offset) => Marshal.PtrToStringUni(IntPtr.Add(Pointer, offset), 2048).Split('\0')[0];
            public void Dispose() => Marshal.FreeHGlobal(Pointer);
        }

        /// <summary>
        /// All native entry points use the cdecl convention and return an int status, except the
        /// query export, which returns an address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int InitializeFunc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OpenSessionFunc(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr QueryExportFunc(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionFunc(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] delegate int LoadProfileFunc(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string application, out IntPtr profile, IntPtr applicationInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetDriverVersionFunc(out uint version, IntPtr branch);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetSettingFunc(IntPtr session, IntPtr profile, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetSettingValueFunc(IntPtr session, IntPtr profile, uint settingId, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int EnumProfileAppFunc(IntPtr session, IntPtr profile, uint startIndex, ref uint count, IntPtr application);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int EnumValuesFunc(uint settingId, ref uint count, IntPtr values);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ResetSettingFunc(IntPtr session, IntPtr profile, uint settingId);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetErrorFunc(int status, IntPtr message);
    }

    /// <summary>
    /// Exception that carries only a message.
    /// </summary>
    sealed class ProfileException : Exception { public ProfileException(string message) : base(message) { } }
}
