/*
 * Installs, updates, uninstalls and self-tests a per-user Windows application whose payload files
 * are embedded as manifest resources in this executable. Main picks one mode: the self-test flag,
 * running under the name Uninstall.exe, a quiet command-line install, or a WinForms dialog. Both
 * install routes validate the target with CheckDestination, ask a running copy to exit through
 * StopApp, and then call Install. Install stages the resources in a temporary subfolder, swaps
 * them in with backups, writes a shortcut and an HKCU uninstall key, and undoes the swaps and
 * registry changes if a step fails. RegisteredFolder reads InstallLocation back from that key so
 * that an update stays in the existing folder. Shortcut and key paths are passed as parameters,
 * which lets TestInstall run the whole cycle against a temporary sandbox and a throwaway key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    /// <summary>
    /// Used when nothing is registered and no --directory argument is given.
    /// </summary>
    static readonly string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WELLANO");
    /// <summary>
    /// Written by Register and removed by RemoveInstallation only when the registered folder
    /// matches.
    /// </summary>
    static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WELLANO.lnk");
    /// <summary>
    /// Key under HKCU whose InstallLocation value decides whether a run is a fresh install or an
    /// update of that folder.
    /// </summary>
    const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELLANO";
    /// <summary>
    /// Relative payload paths, each mapped to a manifest resource name by Resource. Every install
    /// and verify step appends Uninstall.exe to this list, but RemoveInstallation deletes only
    /// these entries, so the running uninstaller is left for QueueUninstallerRemoval.
    /// </summary>
    static readonly string[] Files =
    {
        "WELLANO.exe", "WELLANO.exe.config", "Montserrat-OFL.txt", "Sector034-LICENSE.txt",
        "Ak47-Rust-License.txt", @"tools\PresentMon-2.6.0-x64.exe", @"tools\PresentMon-LICENSE.txt"
    };

    /// <summary>
    /// A single-threaded apartment is needed for the WinForms dialogs, FolderBrowserDialog and the
    /// WScript.Shell COM object used by CreateShortcut.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Besides skipping the dialog, this flag sends errors to stderr instead of a message box.
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Требуется Windows x64.");
            // The self-test uses its own sandbox folder and registry key and never touches the
            // real installation.
            if (Array.IndexOf(args, "--self-test-installer") >= 0) { TestInstall(); return 0; }
            // The payload's Uninstall.exe is this program under that name: it removes the folder it runs from.
            string self = Assembly.GetExecutingAssembly().Location;
            // A running executable cannot delete its own file, so after the files and registration
            // are removed, a separate process is queued to delete Uninstall.exe and the folder
            // once this process has exited.
            if (Path.GetFileName(self).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)) { string folder = Path.GetDirectoryName(self); StopApp(folder); RemoveInstallation(folder, Shortcut, Registration); QueueUninstallerRemoval(folder); return 0; }
            // Null on a fresh install; otherwise it is the only folder CheckDestination will
            // accept.
            string installed = RegisteredFolder(Registration);
            if (quiet)
            {
                int directory = Array.IndexOf(args, "--directory");
                // A trailing --directory with no value is an error rather than a fallback to the
                // default folder.
                if (directory >= 0 && directory == args.Length - 1) throw new ArgumentException("После --directory укажите путь.");
                // Order of preference: an explicit --directory value, then the registered folder,
                // then DefaultFolder.
                string folder = CheckDestination(directory >= 0 ? args[directory + 1] : installed ?? DefaultFolder, installed);
                StopApp(folder);
                Install(folder, Shortcut, Registration);
            }
            else ShowInstaller(installed);
            return 0;
        }
        catch (Exception exception)
        {
            // In quiet and self-test modes no window is shown and the message goes to stderr; the
            // exit code is 1 in every failure case.
            if (!quiet && Array.IndexOf(args, "--self-test-installer") < 0) RustCompanion.AppDialog.Show(exception.Message, "WELLANO", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            else Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Normalizes a candidate folder and returns its full path without a trailing separator, or
    /// throws on the first rule it breaks; the UI worker, quiet mode and the self-test all call it
    /// right before Install.
    /// </summary>
    static string CheckDestination(string value, string installed)
    {
        // A null value becomes an empty string, which then fails the rooted-path check below.
        value = Environment.ExpandEnvironmentVariables((value ?? "").Trim());
        // Only drive-letter paths like "D:\Apps" or "D:/Apps" pass; relative, UNC and device paths
        // are rejected.
        if (!Path.IsPathRooted(value) || value.Length < 3 || value[1] != ':' || (value[2] != '\\' && value[2] != '/'))
            throw new ArgumentException("Укажите полный путь к папке на локальном диске.");
        string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
        string root = Path.GetPathRoot(full + Path.DirectorySeparatorChar);
        // A drive root is rejected: "C:\" trims to "C:", the root is "C:\" (length 3), and 2 <= 3
        // fails the check.
        if (full.Length <= root.Length || full.Length > 175)
            throw new ArgumentException("Укажите отдельную папку с более коротким путём.");
        string system = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The added backslash makes "C:\Windows\X" match while a sibling such as "C:\Windows2"
        // does not.
        if (full.Equals(system, StringComparison.OrdinalIgnoreCase) || full.StartsWith(system + "\\", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Выберите папку вне каталога Windows.");
        // This is thrown as InvalidOperationException rather than ArgumentException, and
        // TestInstall relies on that type to detect a second-copy attempt.
        if (installed != null && !string.Equals(full, installed.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Обновление устанавливается в существующую папку WELLANO.");
        // Walks from the target up to the drive root. A missing component gets attributes 0 and
        // passes, while an existing junction, symlink or file anywhere on the chain aborts.
        for (DirectoryInfo current = new DirectoryInfo(full); current != null; current = current.Parent)
        {
            FileAttributes attributes = current.Exists ? current.Attributes : File.Exists(current.FullName) ? File.GetAttributes(current.FullName) : 0;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || File.Exists(current.FullName)) throw new ArgumentException("Путь содержит файл или ссылку на другую папку.");
        }
        string[] paths = Files.Concat(new[] { "Uninstall.exe" }).ToArray();
        // One MiB of headroom; the length of each embedded resource is added in the loop below.
        long required = 1048576;
        foreach (string path in paths)
        {
            string target = Path.Combine(full, path);
            // An existing directory at any payload path is always rejected. An existing file is
            // allowed only during an update and only if it is not a reparse point, so updates may
            // overwrite ordinary files.
            if (Directory.Exists(target) || (File.Exists(target) && (installed == null || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)))
                throw new IOException("В выбранной папке уже занят путь " + path + ". Выберите другую папку.");
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource(path))) required += resource.Length;
        }
        string tools = Path.Combine(full, "tools");
        // Install writes into tools, so that subfolder must not redirect elsewhere even when the
        // target itself is plain.
        if (Directory.Exists(tools) && (File.GetAttributes(tools) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка tools перенаправлена в другое место.");
        DriveInfo drive = new DriveInfo(root);
        // Network and optical drives are refused, and so is a drive that is not ready.
        if (!drive.IsReady || drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom)
            throw new IOException("Выбранный диск недоступен для установки.");
        // The size is reported in whole MiB rounded up: 5,500,000 bytes is 5.25 MiB and shows as
        // 6.
        if (drive.AvailableFreeSpace < required) throw new IOException("На диске недостаточно места. Нужно " + Math.Ceiling(required / 1048576.0) + " МБ.");
        return full;
    }

    /// <summary>
    /// Modal dialog for install or update. In update mode the path box is read-only and Browse is
    /// disabled, so only the registered folder can be chosen. The main button first runs the
    /// install and, after success, launches the app.
    /// </summary>
    static void ShowInstaller(string installed)
    {
        Color black = Color.FromArgb(14, 14, 16), panel = Color.FromArgb(29, 29, 33);
        using (Form dialog = new Form
        {
            Text = "Установка WELLANO", ClientSize = new Size(580, 265), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = black,
            ForeColor = Color.White, Font = new Font("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Font
        })
        {
            Label title = new Label { Text = installed == null ? "Установка WELLANO" : "Обновление WELLANO", Font = new Font(dialog.Font.FontFamily, 16, FontStyle.Bold), AutoSize = true, Location = new Point(22, 14) };
            Label pathLabel = new Label { Text = "Папка установки", AutoSize = true, Location = new Point(22, 58) };
            TextBox path = new TextBox { Text = installed ?? DefaultFolder, BackColor = panel, ForeColor = Color.White, ReadOnly = installed != null, AccessibleName = pathLabel.Text, Bounds = new Rectangle(22, 82, 425, 29) };
            Button browse = new Button { Text = "Обзор…", Bounds = new Rectangle(456, 80, 102, 32), Enabled = installed == null };
            Label status = new Label { Bounds = new Rectangle(22, 124, 536, 44), ForeColor = Color.Gainsboro };
            ProgressBar progress = new ProgressBar { Bounds = new Rectangle(22, 174, 536, 11), AccessibleName = "Ход установки" };
            Button cancel = new Button { Text = "Отмена", Bounds = new Rectangle(316, 208, 106, 36), DialogResult = DialogResult.Cancel };
            Button install = new Button { Text = installed == null ? "Установить" : "Обновить", Bounds = new Rectangle(432, 208, 126, 36), BackColor = Color.White, ForeColor = black };
            foreach (Button button in new[] { browse, cancel, install })
            {
                if (button != install) { button.BackColor = panel; button.ForeColor = Color.White; }
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(78, 76, 86);
            }
            dialog.Controls.AddRange(new Control[] { title, pathLabel, path, browse, status, progress, cancel, install });
            dialog.AcceptButton = install; dialog.CancelButton = cancel;
            browse.Click += delegate
            {
                using (FolderBrowserDialog folder = new FolderBrowserDialog { Description = "Выберите папку для WELLANO", ShowNewFolderButton = true })
                {
                    // The browser opens at the typed folder only when it exists; otherwise it
                    // keeps its own default.
                    if (Directory.Exists(path.Text)) folder.SelectedPath = path.Text;
                    if (folder.ShowDialog(dialog) == DialogResult.OK) path.Text = folder.SelectedPath;
                }
            };
            // busy blocks closing while the worker runs, done turns the main button into "Open",
            // and target holds the validated folder to launch.
            bool busy = false, done = false;
            string target = null;
            status.Text = installed == null ? "Установка для текущего пользователя." : "Настройки и резервные копии сохранятся.";
            // Blocks closing by the title bar or Alt+F4 while files are being swapped, since an
            // interrupted Install would skip its own rollback.
            dialog.FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            install.Click += delegate
            {
                if (done)
                {
                    // The folder returned by CheckDestination is used, not the raw text box value.
                    ProcessStartInfo open = new ProcessStartInfo(Path.Combine(target, "WELLANO.exe")) { WorkingDirectory = target, UseShellExecute = true };
                    using (Process.Start(open)) { }
                    dialog.Close();
                    return;
                }
                // The text is read here on the UI thread, because DoWork runs on a pool thread and
                // must not touch controls.
                string selected = path.Text;
                busy = true; path.Enabled = browse.Enabled = install.Enabled = cancel.Enabled = false;
                status.Text = "Проверка папки и свободного места…"; progress.Value = 0;
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                // Any exception from validation, StopApp or Install ends up in e.Error of
                // RunWorkerCompleted instead of crashing the dialog.
                worker.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    string folder = CheckDestination(selected, installed);
                    worker.ReportProgress(3, "Подготовка к установке…");
                    StopApp(folder);
                    // Install's callback goes through ReportProgress, so ProgressChanged updates
                    // the controls on the UI thread that created the worker.
                    Install(folder, Shortcut, Registration, delegate(int percent, string stage) { worker.ReportProgress(percent, stage); });
                    e.Result = folder;
                };
                worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    progress.Value = e.ProgressPercentage; status.Text = (string)e.UserState;
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
                {
                    worker.Dispose(); busy = false; install.Enabled = cancel.Enabled = true;
                    // On failure the base exception's text is shown and the path becomes editable
                    // again; Browse is re-enabled only for a fresh install.
                    if (e.Error != null) { status.Text = e.Error.GetBaseException().Message; path.Enabled = true; browse.Enabled = installed == null; return; }
                    // The worker's result is the normalized folder, kept for the "Open" click.
                    done = true; target = (string)e.Result;
                    progress.Value = 100; status.Text = "WELLANO установлен. Настройки пользователя сохранены.";
                    cancel.Text = "Закрыть"; install.Text = "Открыть";
                };
                worker.RunWorkerAsync();
            };
            dialog.ShowDialog();
        }
    }

    // Changes are staged in a temporary directory, swapped per file with backups, and rolled back if any step fails.
    static void Install(string folder, string shortcut, string registration, Action<int, string> report = null)
    {
        // The staging folder sits inside the target, so File.Replace and File.Move stay on one
        // volume; the GUID keeps repeated runs from colliding.
        string staging = Path.Combine(folder, ".install-" + Guid.NewGuid().ToString("N"));
        // Paths whose live file has already been swapped, in order, so rollback can undo them in
        // reverse.
        List<string> changed = new List<string>();
        // When rollback itself fails, the staging folder with its backups is kept and its path
        // goes into the error text.
        bool appliedRegistration = false, rollbackFailed = false;
        // The old shortcut is copied into staging before Register overwrites it.
        string previousShortcut = Path.Combine(staging, "shortcut.previous");
        // Stays null if the key did not exist before, which tells rollback to delete the key
        // rather than restore it.
        Dictionary<string, Tuple<object, RegistryValueKind>> previousRegistration = null;
        try
        {
            string[] paths = Files.Concat(new[] { "Uninstall.exe" }).ToArray();
            // Extraction reports 5–44 percent: with 8 paths, 5 + 45*index/8 gives 5, 10, 16, 21,
            // 27, 33, 38, 44 by integer division.
            for (int index = 0; index < paths.Length; index++)
            {
                if (report != null) report(5 + 45 * index / paths.Length, "Распаковка файлов…");
                // Every resource is extracted before any live file is touched, so a missing
                // resource fails with nothing to undo.
                Extract(staging, paths[index]);
            }
            foreach (string path in paths)
            {
                string destination = Path.Combine(folder, path), source = Path.Combine(staging, path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // File.Replace puts the staged file in place and leaves the old live file in
                // staging under ".previous", the name rollback looks for.
                if (File.Exists(destination)) File.Replace(source, destination, source + ".previous");
                else File.Move(source, destination);
                // A path is recorded only after its swap succeeded; a failed swap leaves the live
                // file as it was.
                changed.Add(path);
                // The swap phase reports 55 to 90 percent in steps of 5 for 8 paths.
                if (report != null) report(50 + 40 * changed.Count / paths.Length, "Установка файлов…");
            }
            if (File.Exists(shortcut)) File.Copy(shortcut, previousShortcut);
            using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(registration))
            {
                // Values are read unexpanded and with their kinds, so rollback can write back the
                // same data and types.
                if (existing != null) previousRegistration = existing.GetValueNames().ToDictionary(
                    name => name, name => Tuple.Create(existing.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), existing.GetValueKind(name)));
            }
            // Set before Register runs, so a partly written shortcut or key is also undone.
            appliedRegistration = true;
            Register(folder, shortcut, registration);
            if (report != null) report(100, "WELLANO установлен.");
        }
        catch (Exception exception)
        {
            List<Exception> rollbackErrors = new List<Exception>();
            // Reverse order restores files in the opposite order to how they were swapped.
            foreach (string path in changed.AsEnumerable().Reverse())
            {
                try
                {
                    string backup = Path.Combine(staging, path) + ".previous", live = Path.Combine(folder, path);
                    // A backup means the file existed before and is restored; no backup means the
                    // install created it, so it is deleted.
                    if (File.Exists(backup)) File.Replace(backup, live, null);
                    else File.Delete(live);
                }
                catch (Exception error) { rollbackErrors.Add(error); }
            }
            if (appliedRegistration)
            {
                try
                {
                    if (File.Exists(previousShortcut)) File.Copy(previousShortcut, shortcut, true);
                    else File.Delete(shortcut);
                    // Passing false means a missing key does not throw.
                    if (previousRegistration == null) Registry.CurrentUser.DeleteSubKeyTree(registration, false);
                    else using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registration))
                    {
                        // Values added by the failed run are deleted first, then every old value
                        // is written back.
                        foreach (string name in key.GetValueNames()) if (!previousRegistration.ContainsKey(name)) key.DeleteValue(name, false);
                        foreach (KeyValuePair<string, Tuple<object, RegistryValueKind>> value in previousRegistration)
                            key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
                    }
                }
                catch (Exception error) { rollbackErrors.Add(error); }
            }
            rollbackFailed = rollbackErrors.Count > 0;
            // Rollback errors are wrapped together with the original failure and the staging path;
            // the finally block then keeps staging for manual recovery.
            if (rollbackFailed) throw new IOException("Сбой установки: " + exception.Message + " Ошибки отката: " + string.Join(" ", rollbackErrors.Select(error => error.Message)) + " Резервные файлы: " + staging, exception);
            // With a clean rollback the original exception is rethrown with its stack intact.
            throw;
        }
        finally
        {
            // Cleanup is best effort: IO and access errors are swallowed so they cannot hide the
            // result of the install.
            if (!rollbackFailed && Directory.Exists(staging)) try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Writes the shortcut and the uninstall entry that the Windows programs list reads; Install
    /// saves the previous values before calling this.
    /// </summary>
    static void Register(string folder, string shortcut, string registration)
    {
        string exe = Path.Combine(folder, "WELLANO.exe"), uninstall = Path.Combine(folder, "Uninstall.exe");
        CreateShortcut(shortcut, exe);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registration))
        {
            key.SetValue("DisplayName", "WELLANO");
            // Three version parts, for example 1.4.2 from assembly version 1.4.2.0.
            key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            key.SetValue("Publisher", "WELLANO");
            key.SetValue("InstallLocation", folder);
            key.SetValue("DisplayIcon", exe);
            // The path is quoted so folders containing spaces work; the quiet variant adds
            // --quiet, which sends uninstall errors to stderr.
            key.SetValue("UninstallString", "\"" + uninstall + "\"");
            key.SetValue("QuietUninstallString", "\"" + uninstall + "\" --quiet");
            // DWORD 1 hides the modify and repair options.
            key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        }
    }

    /// <summary>
    /// Runs install, update, failed-update rollback, the installed app's own self-test and
    /// uninstall inside a temporary sandbox and a random HKCU key, and throws on the first check
    /// that fails.
    /// </summary>
    static void TestInstall()
    {
        string root = "WELLANO-SetupTest-" + Guid.NewGuid().ToString("N");
        string sandbox = Path.Combine(Path.GetTempPath(), root);
        string folder = Path.Combine(sandbox, "Проверка установки");
        string shortcut = Path.Combine(sandbox, "WELLANO.lnk");
        string registration = @"Software\" + root;
        try
        {
            folder = CheckDestination(folder, null);
            List<int> progress = new List<int>();
            Install(folder, shortcut, registration, delegate(int percent, string status) { progress.Add(percent); });
            // Requires at least 5 reports, a final 100 and never-decreasing percentages.
            if (progress.Count < 5 || progress.Last() != 100 || !progress.SequenceEqual(progress.OrderBy(n => n))) throw new IOException("Не подтверждён прогресс установки.");
            if (!File.Exists(shortcut)) throw new IOException("Ярлык не создан.");
            // Checks that the registered folder round-trips and is accepted as the update target.
            if (CheckDestination(RegisteredFolder(registration), folder) != folder) throw new IOException("Путь обновления не сохранён.");
            // A different folder must throw InvalidOperationException; if CheckDestination
            // returns, the IOException thrown here escapes the catch and fails the test.
            try { CheckDestination(Path.Combine(sandbox, "Other"), folder); throw new IOException("Обновление допустило установку второй копии."); }
            catch (InvalidOperationException) { }
            VerifyInstallation(folder, registration);
            // Stands for user data outside the install folder; it must stay byte-identical through
            // update and uninstall.
            string settings = Path.Combine(sandbox, "Профиль", "settings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            byte[] preserved = { 1, 2, 3, 4 };
            File.WriteAllBytes(settings, preserved);
            // Overwriting a payload file checks that the update restores it, which
            // VerifyInstallation compares byte for byte.
            File.WriteAllText(Path.Combine(folder, "Montserrat-OFL.txt"), "old");
            Install(folder, shortcut, registration);
            VerifyInstallation(folder, registration);
            if (!File.ReadAllBytes(settings).SequenceEqual(preserved)) throw new IOException("Обновление изменило настройки.");
            string executable = Path.Combine(folder, "WELLANO.exe"), replaced = Path.Combine(folder, "Montserrat-OFL.txt");
            byte[] original = { 0, 1, 2, 3 };
            File.WriteAllBytes(executable, original);
            // The FileShare.None lock makes replacing this file fail partway through an update.
            // WELLANO.exe comes earlier in Files, so it must come back as these 4 bytes.
            using (FileStream locked = File.Open(replaced, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                bool rejected = false;
                try { Install(folder, shortcut, registration); }
                catch (IOException) { rejected = true; }
                if (!rejected || !File.ReadAllBytes(executable).SequenceEqual(original)) throw new IOException("Нарушен откат неудачного обновления.");
            }
            // With the lock released, a normal update must succeed and leave the files matching
            // the resources.
            Install(folder, shortcut, registration);
            VerifyInstallation(folder, registration);
            if (Run(Path.Combine(folder, "WELLANO.exe"), "--self-test-core") != 0) throw new IOException("Self-test установленной сборки не пройден.");
            // A non-payload file in the install folder must survive uninstall.
            string userFile = Path.Combine(folder, "keep.txt");
            File.WriteAllText(userFile, "keep");
            RemoveInstallation(folder, shortcut, registration);
            if (File.Exists(executable) || File.Exists(shortcut) || RegisteredFolder(registration) != null || !File.Exists(userFile) || !File.ReadAllBytes(settings).SequenceEqual(preserved))
                throw new IOException("Удаление повредило данные или оставило приложение зарегистрированным.");
        }
        finally
        {
            // Cleanup always runs, whether or not a check failed.
            Registry.CurrentUser.DeleteSubKeyTree(registration, false);
            if (Directory.Exists(sandbox)) Directory.Delete(sandbox, true);
        }
        Console.WriteLine("INSTALLER SELF-TEST OK: clean extraction, shortcut, registration, update, failed-update rollback, installed EXE self-test, uninstall and preservation of user files");
    }

    /// <summary>
    /// The registered InstallLocation must equal the folder by exact ordinal comparison, and every
    /// payload file must match its resource byte for byte.
    /// </summary>
    static void VerifyInstallation(string folder, string registration)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registration))
            if (key == null || (string)key.GetValue("InstallLocation") != folder) throw new IOException("Не подтверждена запись установщика.");
        foreach (string path in Files.Concat(new[] { "Uninstall.exe" }))
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource(path)))
            using (MemoryStream payload = new MemoryStream())
            {
                resource.CopyTo(payload);
                if (!File.ReadAllBytes(Path.Combine(folder, path)).SequenceEqual(payload.ToArray())) throw new IOException("Файл не совпал с ресурсом: " + path);
            }
        }
    }

    static int Run(string file, string arguments)
    {
        // Runs without a shell or window, in the executable's own folder, and blocks until it
        // exits.
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file), CreateNoWindow = true }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// A present executable is asked to exit with --shutdown; any nonzero exit code aborts before
    /// files are replaced or removed.
    /// </summary>
    static void StopApp(string folder)
    {
        string executable = Path.Combine(folder, "WELLANO.exe");
        if (File.Exists(executable) && Run(executable, "--shutdown") != 0)
            throw new InvalidOperationException("Закройте WELLANO через меню в трее и повторите операцию.");
    }

    static void RemoveEmpty(string folder)
    {
        // Deletes only an empty folder and is not recursive.
        if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
    }

    static string RegisteredFolder(string registration)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registration))
        {
            string folder = key == null ? null : key.GetValue("InstallLocation") as string;
            // A missing key, a non-string value or a blank value all count as not installed.
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
    }

    /// <summary>
    /// The registered state is read before anything is deleted. The shortcut and key are removed
    /// only when the registry points to this folder, so removing a stray copy leaves a registered
    /// installation in place. Files not named here are kept.
    /// </summary>
    static void RemoveInstallation(string folder, string shortcut, string registration)
    {
        bool registered = string.Equals(RegisteredFolder(registration), folder, StringComparison.OrdinalIgnoreCase);
        // The autostart value is removed only when it is exactly this executable with --tray.
        RemoveStartupEntry(Path.Combine(folder, "WELLANO.exe"));
        foreach (string path in Files) File.Delete(Path.Combine(folder, path));
        // These two names are not in Files but are deleted too; a missing file does not make
        // File.Delete throw.
        File.Delete(Path.Combine(folder, "Three-License.txt"));
        File.Delete(Path.Combine(folder, "WebView2-License.txt"));
        if (registered)
        {
            File.Delete(shortcut);
            Registry.CurrentUser.DeleteSubKeyTree(registration, false);
        }
        RemoveEmpty(Path.Combine(folder, "tools"));
    }

    /// <summary>
    /// Starts a hidden PowerShell that waits up to 30 seconds for this process, then tries up to 50
    /// times, 200 ms apart, to delete Uninstall.exe, and removes the folder only if it is empty.
    /// </summary>
    static void QueueUninstallerRemoval(string folder)
    {
        int current; using (Process process = Process.GetCurrentProcess()) current = process.Id;
        // Single quotes are doubled because the folder is placed inside a PowerShell single-quoted
        // literal.
        string script = "$root='" + folder.Replace("'", "''") + "'; Wait-Process -Id " + current +
                        " -Timeout 30 -ErrorAction SilentlyContinue; $file=Join-Path $root 'Uninstall.exe'; " +
                        "for($i=0;$i -lt 50 -and [IO.File]::Exists($file);$i++){ try { [IO.File]::Delete($file) } catch { Start-Sleep -Milliseconds 200 } }; " +
                        "if([IO.Directory]::Exists($root) -and [IO.Directory]::GetFileSystemEntries($root).Length -eq 0){ [IO.Directory]::Delete($root) }";
        // EncodedCommand takes Base64 of UTF-16LE text, so the script needs no command-line
        // quoting.
        ProcessStartInfo startup = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true };
        using (Process.Start(startup)) { }
    }

    static void RemoveStartupEntry(string exe)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            if (key != null && string.Equals(key.GetValue("WELLANO") as string, "\"" + exe + "\" --tray", StringComparison.OrdinalIgnoreCase)) key.DeleteValue("WELLANO", false);
    }

    /// <summary>
    /// "tools\PresentMon-LICENSE.txt" maps to "WELLANO.Setup.tools.PresentMon-LICENSE.txt".
    /// </summary>
    static string Resource(string path) { return "WELLANO.Setup." + path.Replace('\\', '.'); }

    /// <summary>
    /// Writes to a uniquely named .tmp file first and then moves or replaces it, so the output name
    /// never holds a half-written file; finally removes the .tmp if it was left behind.
    /// </summary>
    static void Extract(string folder, string relative)
    {
        string output = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource(relative)))
            using (FileStream file = File.Create(temporary))
            {
                // The check comes after File.Create, so the empty .tmp is deleted by the finally
                // block.
                if (input == null) throw new IOException("Ресурс отсутствует: " + relative);
                input.CopyTo(file);
            }
            if (File.Exists(output)) File.Replace(temporary, output, null); else File.Move(temporary, output);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static void CreateShortcut(string shortcut, string exe)
    {
        // WScript.Shell is created late-bound through its ProgID; both COM objects are released in
        // finally blocks even if Save throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        try
        {
            dynamic link = shell.CreateShortcut(shortcut);
            try { link.TargetPath = exe; link.WorkingDirectory = Path.GetDirectoryName(exe); link.Description = "WELLANO"; link.Save(); }
            finally { Marshal.FinalReleaseComObject(link); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
