using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == StringTable.GetCachedString1076())
            {
                // Exit code 5 signals that the process is not elevated.
                Environment.ExitCode = ElevationHelper.IsElevated ? 0 : 5;
                return;
            }
            if (args.Length == 3 && args[0] == StringTable.GetCachedString1077())
            {
                Environment.ExitCode = TweakService.ApplyTweakSelection(args[1], args[2]);
                return;
            }
            if (args.Length == 3 && args[0] == StringTable.GetCachedString1078())
            {
                Environment.ExitCode = ElevatedChannel.RunWorker(args[1], args[2]);
                return;
            }
            // The third argument must be one of two tokens, and the second one selects the flag
            // passed to ApplyTweakById.
            if (args.Length == 3 && args[0] == StringTable.GetCachedString1079() && (args[2] == StringTable.GetCachedString1080() || args[2] == StringTable.GetCachedString1081()))
            {
                Environment.ExitCode = TweakService.ApplyTweakById(args[1], args.Length > 2 && args[2] == StringTable.GetCachedString1081());
                return;
            }
            if (args.Length > 0 && (args[0] == StringTable.GetCachedString1082() || args[0] == StringTable.GetCachedString1083()))
            {
                // The self-test modes run with the store suppressed and skip the single-instance
                // mutex.
                TweakStore.Suppressed = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Environment.ExitCode = SelfTestRunner.RunSelfTests(args[0] == StringTable.GetCachedString1082());
                return;
            }
            if (args.Length == 1 && args[0] == StringTable.GetCachedString1084())
            {
                Environment.ExitCode = LauncherContext.SignalExistingInstance();
                return;
            }
            bool created;
            // Only one instance may own the named mutex; a second launch exits quietly.
            using (new System.Threading.Mutex(true, StringTable.GetCachedString1085(), out created))
            {
                if (!created)
                {
                    return;
                }
                if (args.Length == 1 && args[0] == StringTable.GetCachedString1086())
                {
                    var report = new List<string>();
                    try
                    {
                        var collected = TweakOperations.ApplyAll((file, done, total) => report.Add(file));
                        // Exit code 0 needs both no failures and no pending changes; anything else
                        // gives 1.
                        Environment.ExitCode = collected.Failed.Count == 0 && !collected.HasChanges ? 0 : 1;
                    }
                    catch (Exception ex)
                    {
                        report.Add(ex.Message);
                        Environment.ExitCode = 1;
                    }
                    MessageDialog.CreateMessageDialog(string.Join(Environment.NewLine, report), StringTable.GetCachedString1087(),
                        MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    return;
                }
                // The config file is created with defaults only when it is missing.
                if (!File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
                {
                    ConfigDefaults.Create();
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                FontLoader.LoadEmbeddedFonts();
                try
                {
                    using (var context = new LauncherContext(args.Length == 1 && args[0] == StringTable.GetCachedString1088()))
                    {
                        Application.Run(context);
                        if (context.LicenseExitReason != null)
                        {
                            MessageDialog.CreateMessageDialog(context.LicenseExitReason, StringTable.GetCachedString1089(),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string directory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        StringTable.LoadText606());
                    Directory.CreateDirectory(directory);
                    File.WriteAllText(Path.Combine(directory, StringTable.GetCachedString1090()), ex.ToString(),
                        System.Text.Encoding.UTF8);
                }
            }
        }
    }
}
