using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using RustCompanion;
using App.Text;

namespace App
{
    /// <summary>
    /// Launcher for System32 tools and shell targets with one already-quoted argument string.
    /// </summary>
    static class ProcessLauncher
    {
        internal static void Open(string command, string arguments = "") // SRP: generic argv launcher remains separate from administrator relaunch.
        {
            // A bare file name with this suffix is anchored to System32, so a same-named file in
            // the working directory or PATH is not started.
            if (command.EndsWith(StringTable.GetCachedString66(), StringComparison.OrdinalIgnoreCase) && Path.GetFileName(command) == command)
                command = Path.Combine(Environment.SystemDirectory, command);
            ProcessStartInfo info = new ProcessStartInfo(command, arguments);
            info.UseShellExecute = true;
            using (Process p = Process.Start(info)) { }
        }

        /// <summary>
        /// Runs PowerShell as Administrator (mutating, so UAC is appropriate).
        /// Returns the outcome, or a cancellation text when the user declined UAC;
        /// PowerShell errors arrive as a non-zero exit code.
        /// </summary>
        internal static string RunElevated(string script)
        {
            string powershell = Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString67());
            // The script is passed Base64-encoded as UTF-16, the encoding PowerShell expects for
            // an encoded command, so quotes in the script need no escaping.
            ProcessStartInfo info = new ProcessStartInfo(powershell,
                StringTable.GetCachedString68() + Convert.ToBase64String(Encoding.Unicode.GetBytes(StringTable.GetCachedString69() + script)))
            { UseShellExecute = true, Verb = StringTable.GetCachedString70(), WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                using (Process process = Process.Start(info))
                {
                    // Blocks the calling thread until the elevated process ends.
                    process.WaitForExit();
                    return process.ExitCode == 0 ? StringTable.GetCachedString72() : StringTable.GetCachedString71() + process.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Only a declined UAC prompt becomes a result text; every other start failure
                // propagates.
                if (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: user dismissed UAC
                    return StringTable.GetCachedString73();
                throw;
            }
        }

        /// <summary>
        /// Runs one MSI uninstall as a direct msiexec process, so argv arrives
        /// at msiexec with no PowerShell quoting in between; other programs
        /// fall back to a fixed shell target.
        /// </summary>
        internal static void Uninstall(InstalledProduct program)
        {
            // A verified ProductCode goes straight to msiexec; entries without one get the fixed
            // shell target.
            if (program.Product.HasValue)
                Open(Path.Combine(Environment.SystemDirectory, StringTable.GetCachedString74()),
                    StringTable.GetCachedString75() + program.Product.Value.ToString(StringTable.GetCachedString76()));
            else
                Open(StringTable.GetCachedString77(), StringTable.GetCachedString38());
        }
    }
}
