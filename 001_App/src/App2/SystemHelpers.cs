/*
 * Holds the system-level helpers used by the tweak code. They check and request administrator
 * rights, take snapshots of registry values that can be written back and compared, and run a
 * restore only when two conditions hold. They also build the list of known launch arguments and
 * manage the current user's startup Run-key entry. StartupRegistration uses RegistryState to read
 * its entry and TweakService.SetRegistryValueSafely to change it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using App;
using App.Text;

namespace App2
{
    static class ElevationHelper
    {
        public static bool IsElevated
        {
            get
            {
                // The identity is disposed after the role check; membership is tested against the
                // built-in Administrators role.
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Starts this executable again through the shell with the GetCachedString70 verb and
        /// blocks until it exits. Returns its exit code, or null when the user cancels.
        /// </summary>
        public static int? RelaunchElevated(String arguments)
        {
            try
            {
                var info = new ProcessStartInfo(Application.ExecutablePath, arguments)
                {
                    UseShellExecute = true,
                    Verb = StringTable.GetCachedString70(),
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                using (var process = Process.Start(info))
                {
                    // Process.Start can return null when no new process is started; that case
                    // becomes an exception instead of a missing exit code.
                    if (process == null) throw new InvalidOperationException(StringTable.ElevationStartFailed());
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                if (IsUserCancelled(ex.NativeErrorCode)) return null;
                throw;
            }
        }

        /// <summary>
        /// 1223 is the Win32 ERROR_CANCELLED code, which the shell start reports when the elevation
        /// prompt is declined.
        /// </summary>
        internal static bool IsUserCancelled(Int32 code) { return code == 1223; }
    }

    /// <summary>
    /// Snapshot of one registry value; a null Value means the value is absent, and Kind is then
    /// None.
    /// </summary>
    sealed class RegistryState
    {
        public readonly Object Value;
        public readonly Microsoft.Win32.RegistryValueKind Kind;
        public bool Exists { get { return Value != null; } }

        public RegistryState(Object value, Microsoft.Win32.RegistryValueKind kind)
        {
            Value = value;
            Kind = kind;
        }

        public static RegistryState Read(Microsoft.Win32.RegistryKey root, String path, String name)
        {
            using (var key = root.OpenSubKey(path))
            {
                // DoNotExpandEnvironmentNames keeps %VAR% references as stored, so writing the
                // snapshot back does not replace them with expanded text.
                var value = key == null ? null : key.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value == null ? new RegistryState(null, Microsoft.Win32.RegistryValueKind.None) : new RegistryState(value, key.GetValueKind(name));
            }
        }

        /// <summary>
        /// Writing an absent state deletes the value. A missing key or value is tolerated, because
        /// DeleteValue is called with false.
        /// </summary>
        public void Write(Microsoft.Win32.RegistryKey root, String path, String name)
        {
            if (Exists)
                using (var key = root.CreateSubKey(path))
                    key.SetValue(name, Value, Kind);
            else
                using (var key = root.OpenSubKey(path, true))
                    if (key != null) key.DeleteValue(name, false);
        }

        public Boolean SameAs(RegistryState other)
        {
            // Two absent states are equal. Present ones need the same Kind and structural
            // equality, so byte or string arrays compare element by element: two separate {1, 2}
            // arrays are equal.
            return Exists == other.Exists && (!Exists || (Kind == other.Kind && StructuralComparisons.StructuralEqualityComparer.Equals(Value, other.Value)));
        }

        public String AsText()
        {
            if (!Exists) return StringTable.UnavailableValue();
            var values = Value as Array;
            // Array values such as multi-string or binary data are joined with the
            // GetCachedString295 separator; the absent state returns the UnavailableValue marker.
            return values == null ? Convert.ToString(Value) : String.Join(StringTable.GetCachedString295(), values.Cast<Object>().Select<Object, String>(Convert.ToString));
        }
    }

    static class ConditionalInvoker
    {
        public static Boolean InvokeIfAllTrue(Func<Boolean> unchanged, Func<Boolean> current, Action restore)
        {
            // Short-circuits: current is not called when unchanged is false, and restore runs only
            // if both return true.
            if (!unchanged() || !current()) return false;
            restore();
            return true;
        }
    }

    static class CommandLineBuilder
    {
        public const String UnitySource = "https://docs.unity.com/en-us/engine/6000.3/manual/unity-editor/command-line-arguments/player";
        public const String SteamSource = "https://help.steampowered.com/en/faqs/view/7D01-D2DD-D75E-2955";
        public static readonly KeyValuePair<String, String>[] Arguments =
        {
            new KeyValuePair<String, String>(StringTable.FirstArgument(), StringTable.FirstArgumentNote()),
            new KeyValuePair<String, String>(StringTable.SecondArgument(), StringTable.SecondArgumentNote()),
            new KeyValuePair<String, String>(StringTable.ThirdArgument(), StringTable.ThirdArgumentNote())
        };

        /// <summary>
        /// Output keeps the order of Arguments, not the request order, and drops unknown or
        /// repeated keys; matching is case-sensitive.
        /// </summary>
        public static String JoinRequestedKeys(IEnumerable<String> requested)
        {
            var known = new HashSet<String>(requested, StringComparer.Ordinal);
            return String.Join(StringTable.ArgumentSeparator(), Arguments.Where(arg => known.Contains(arg.Key)).Select(arg => arg.Key));
        }
    }

    static class StartupRegistration
    {
        private const String RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const String Entry = "WELLANO";
        private static String Command { get { return StringTable.StartupCommandPrefix() + Application.ExecutablePath + StringTable.StartupCommandSuffix(); } }

        public static Boolean IsEnabled()
        {
            // Enabled only when the Run entry is a string equal to the expected command, ignoring
            // case; a value of another type counts as disabled.
            return String.Equals(RegistryState.Read(Microsoft.Win32.Registry.CurrentUser, RunKey, Entry).Value as String, Command, StringComparison.OrdinalIgnoreCase);
        }

        public static void SetEnabled(Boolean enabled)
        {
            var current = RegistryState.Read(Microsoft.Win32.Registry.CurrentUser, RunKey, Entry);
            // An existing entry under this name with a different command is not overwritten; an
            // exception is thrown instead.
            if (current.Exists && !String.Equals(current.Value as String, Command, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(StringTable.StartupConflict());
            // Disabling passes an absent state, which RegistryState.Write turns into deleting the
            // value.
            TweakService.SetRegistryValueSafely(Microsoft.Win32.Registry.CurrentUser, RunKey, Entry, current, enabled ? new RegistryState(Command, Microsoft.Win32.RegistryValueKind.String) : new RegistryState(null, Microsoft.Win32.RegistryValueKind.None));
        }
    }
}
