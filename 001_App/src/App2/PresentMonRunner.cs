/*
 * Runs one frame-time measurement against the game's windowed process with an external tool and
 * returns the parsed result as a FrameCapture. CaptureFrames finds the process id and checks that
 * the tool exists. It then hashes the tool, starts it with a per-run session name and temp output
 * path, and waits a bounded time. Failures become typed exceptions, with CaptureBlockedException
 * raised when the non-elevated tool's error output contains a marker text. The temp output is
 * deleted in a finally block whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;

namespace App2
{
    /// <summary>
    /// Carries no message or data; it only signals that a non-elevated run failed and its error
    /// output contained the blocked marker.
    /// </summary>
    internal sealed class CaptureBlockedException : Exception
    {
    }

    // One measurement: attaches the bundled PresentMon build to the game process, then reads
    // back what it recorded. When elevated it is launched through the shell with the "runas" verb.
    internal static class PresentMonRunner
    {
        private const string Tool = "PresentMon-2.6.0-x64.exe";
        private const string Digest = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";

        public static FrameCapture CaptureFrames(string label, bool elevated)
        {
            Process[] rust = Process.GetProcessesByName(StringTable.GameProcessName());
            int id;
            try
            {
                // Only a process with a main window is chosen, and when there are several, the
                // first in the returned array wins.
                Process window = rust.FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
                if (window == null)
                    throw new InvalidOperationException(StringTable.GameWindowMissing());
                id = window.Id;
            }
            finally
            {
                // Every returned Process is disposed, the chosen one included, because only its
                // copied id is used afterwards.
                foreach (Process listed in rust)
                    listed.Dispose();
            }

            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.ToolFolder(), StringTable.ToolFileName());
            if (!File.Exists(tool))
                throw new System.IO.FileNotFoundException(StringTable.ToolMissing());

            {
                // One GUID names both the tool session and the temp output file, so the same value
                // can later stop that session.
                string session = Guid.NewGuid().ToString(StringTable.GetCachedString99());
                string outputDir = Path.Combine(Path.GetTempPath(), StringTable.TempFilePrefix() + session + StringTable.TempFileExtension());

                // Shell execution is needed for the elevation verb but cannot redirect streams, so
                // standard error is redirected and the window suppressed only in the non-elevated
                // case.
                ProcessStartInfo s = new ProcessStartInfo(tool,
                    StringTable.ToolArgumentsProcess() + id.ToString(CultureInfo.InvariantCulture) + StringTable.ToolArgumentsSession() + session + StringTable.ToolArgumentsOutput() + outputDir + StringTable.ToolArgumentsEnd())
                {
                    UseShellExecute = elevated,
                    CreateNoWindow = !elevated,
                    RedirectStandardError = !elevated,
                    Verb = elevated ? StringTable.GetCachedString70() : StringTable.GetCachedString38(),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(tool)
                };

                try
                {
                    Task<string> errorOutput;
                    // The tool file stays open with read-only sharing from hashing until the
                    // process has started and finished, so it cannot be rewritten between the
                    // digest check and the launch.
                    using (FileStream credential = File.Open(tool, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (SHA256 hash = SHA256.Create())
                    {
                        // BitConverter yields hyphen-separated uppercase hex, and removing the
                        // hyphens gives the plain form compared ordinally, so letter case must
                        // match the expected digest.
                        if (!String.Equals(BitConverter.ToString(hash.ComputeHash(credential)).Replace(StringTable.Hyphen(), StringTable.GetCachedString38()), StringTable.ToolDigest(), StringComparison.Ordinal))
                            throw new InvalidDataException(StringTable.ToolDigestMismatch());
                        using (Process discovery = Process.Start(s))
                        {
                            // drained while the tool runs, so a full pipe cannot stall it
                            errorOutput = elevated ? null : discovery.StandardError.ReadToEndAsync();
                            // The tool gets 28 seconds. On timeout only the non-elevated process
                            // is killed, given 1.5 s to exit and has its session stopped, and a
                            // TimeoutException follows in both cases.
                            if (!discovery.WaitForExit(28000))
                            {
                                if (!elevated)
                                {
                                    discovery.Kill();
                                    discovery.WaitForExit(1500);
                                    // a killed run can leave its trace session behind: stop it explicitly
                                    using (Process stop = Process.Start(new ProcessStartInfo(tool, StringTable.StopSessionArguments() + session + StringTable.StopSessionArgumentsEnd()) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(tool) }))
                                        stop.WaitForExit(1500);
                                }
                                throw new TimeoutException(StringTable.ToolTimeout());
                            }
                            // A zero exit code alone is not success: the output file must also
                            // exist.
                            if (discovery.ExitCode != 0 || !File.Exists(outputDir))
                            {
                                // Elevated runs have no captured error text, so only the exit code
                                // is reported for them, while otherwise Result waits for the whole
                                // standard error text.
                                string detail = errorOutput == null ? StringTable.ToolExited() + discovery.ExitCode : errorOutput.Result.Trim();
                                if (!elevated && detail.IndexOf(StringTable.CaptureBlockedMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                                    throw new CaptureBlockedException();
                                throw new InvalidOperationException(StringTable.ToolFailedPrefix() + detail + StringTable.ToolFailedSuffix());
                            }
                        }
                    }

                    // The label passed to SampleHistory.ParseSamples is the caller's label, a
                    // separator, and the five characters starting at index 11 of the tool file
                    // name.
                    return SampleHistory.ParseSamples(outputDir, label + StringTable.LabelSeparator() + StringTable.ToolFileName().Substring(11, 5));
                }
                finally
                {
                    // IO and access errors from the deletion are swallowed so they never replace
                    // the returned capture or the exception already propagating.
                    try { File.Delete(outputDir); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
