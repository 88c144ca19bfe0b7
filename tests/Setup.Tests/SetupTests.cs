using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The installer's modes run as Setup.exe processes (under Mono, on the display xvfb-run gives);
// Install and RemoveInstallation are called through reflection on a temporary folder.
public class SetupTests
{
    static string Run(string arguments, out int exit)
    {
        var start = new ProcessStartInfo(typeof(Setup).Assembly.Location, arguments) { UseShellExecute = false, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            // Mono's X11 layer may first warn on stderr ("Could not set X locale modifiers"); the
            // installer's own message is the last line.
            string error = process.StandardError.ReadToEnd().Trim().Split('\n').Last();
            process.WaitForExit();
            exit = process.ExitCode;
            return error;
        }
    }

    static object Call(string name, params object[] args)
    {
        try { return typeof(Setup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void DirectoryWithoutPathIsAnError()
    {
        Assert.Equal("После --directory укажите путь.", Run("--quiet --directory", out int exit));
        Assert.Equal(1, exit);
    }

    [Fact]
    public void PathWithoutDriveLetterIsRefused()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Equal("Укажите полный путь к папке на локальном диске.", Run("--quiet --directory \"" + folder + "\"", out int exit));
        Assert.Equal(1, exit);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void SelfTestStopsAtTheDriveLetterRuleOnMono()
    {
        // Its sandbox is a temp folder, which has no drive letter here.
        Assert.Equal("Укажите полный путь к папке на локальном диске.", Run("--self-test-installer", out int exit));
        Assert.Equal(1, exit);
    }

    [Fact]
    public void InstallRollsBackWithoutComAndRemoveInstallationKeepsUserFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), "SetupTests-" + Guid.NewGuid().ToString("N"));
        string shortcut = Path.Combine(folder, "app.lnk"), registration = @"Software\" + Path.GetFileName(folder);
        string[] payload = ((string[])typeof(Setup).GetField("Files", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Concat(new[] { "Uninstall.exe" }).ToArray();
        try
        {
            // Every file is put in place, then the shortcut's COM object (WScript.Shell) is missing
            // on Mono: Install rolls back its files and registration and rethrows.
            Assert.Throws<NotImplementedException>(() => Call("Install", folder, shortcut, registration, null));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.Null(Registry.CurrentUser.OpenSubKey(registration));
            // The state Install leaves on Windows, made from the same payload.
            foreach (string path in payload) Call("Extract", folder, path);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registration)) key.SetValue("InstallLocation", folder);
            File.WriteAllText(shortcut, "");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), "keep");
            Call("RemoveInstallation", folder, shortcut, registration);
            // Uninstall.exe stays for QueueUninstallerRemoval, which needs PowerShell.
            Assert.Equal(new[] { "Uninstall.exe", "keep.txt" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Null(Registry.CurrentUser.OpenSubKey(registration));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(registration, false);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
