using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    /// <summary>
    /// Short checks the self-test runs through the program's own classes. Each throws on failure,
    /// with the check's name as the message.
    /// </summary>
    internal static class SmokeChecks
    {
        public static void VerifyConfigFileEditing(string root)
        {
            // Rewriting a config file with its own lines must give back the same bytes: the BOM and
            // the line ending are kept.
            string path = Path.Combine(root, StringTable.LoadText511());
            byte[] original = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(StringTable.lU() + "\r\n" + StringTable.lu())).ToArray();
            File.WriteAllBytes(path, original);
            byte[] data = FileHelper.ReadFileBytes(path, StringTable.LoadText511());
            if (!FileHelper.ReplaceLines(data, FileHelper.ReadAllLines(data)).SequenceEqual(original))
                throw new Exception(nameof(VerifyConfigFileEditing));
            RecordJournal.WriteAtomically(path, FileHelper.ReplaceLines(data, new[] { StringTable.lu(), StringTable.lU() }), null);
            if (!File.ReadAllLines(path).SequenceEqual(new[] { StringTable.lu(), StringTable.lU() }))
                throw new Exception(nameof(VerifyConfigFileEditing));
        }

        public static void VerifyRegistryTweaks(string root, List<SettingDefinition> tweaks)
        {
            // Every available registry tweak names its value and its current state can be read.
            foreach (SettingDefinition tweak in tweaks.Where(tweak => tweak.Available && tweak.RegistryPath != null))
            {
                if (string.IsNullOrEmpty(tweak.ValueName) || TweakService.GetCurrentState(tweak) == null)
                    throw new Exception(nameof(VerifyRegistryTweaks) + StringTable.GetCachedString37() + tweak.Id);
            }
        }

        /// <summary>Interactive runs open the main window once and close it again.</summary>
        public static void VerifyMainWindowOpens(bool interactive)
        {
            if (!interactive) return;
            var settings = new AppSettings { CrosshairEnabled = false, StartMinimized = false };
            using (var gamma = new GammaController())
            using (var crosshair = new CrosshairOverlay(settings))
            using (var overlay = new CrosshairOverlayForm(settings, crosshair, gamma, () => IntPtr.Zero))
            using (var window = new MainForm(settings, crosshair, gamma, overlay))
            {
                window.Show();
                Application.DoEvents();
                if (!window.Visible || !window.IsHandleCreated)
                    throw new Exception(nameof(VerifyMainWindowOpens));
            }
        }

        public static void VerifyWindowBoundsSave(string dir)
        {
            // Saved bounds load back unchanged, and a window saved past the right edge of the work
            // area is moved back inside it at the same size.
            var saved = new AppSettings { SaveDirectory = dir, WindowBounds = new Rectangle(1800, 100, 400, 300) };
            saved.SaveToFile();
            Rectangle loaded = AppSettings.LoadFrom(Path.Combine(dir, StringTable.GetCachedString1098())).WindowBounds;
            if (loaded != saved.WindowBounds || MainForm.FitRectangleToArea(loaded, new Rectangle(0, 0, 1920, 1040)) != new Rectangle(1520, 100, 400, 300))
                throw new Exception(nameof(VerifyWindowBoundsSave));
        }

        public static void VerifyPasswordDialogLayout(string root)
        {
            // The key field's text box and reveal button lie inside the field without overlapping.
            using (var form = new UnlockForm())
            {
                form.CreateControl();
                PasswordBox field = form.Controls.OfType<PasswordBox>().Single();
                Control eye = field.Controls.OfType<PasswordRevealButton>().Single();
                if (!field.ClientRectangle.Contains(field.Input.Bounds) || !field.ClientRectangle.Contains(eye.Bounds) || field.Input.Bounds.IntersectsWith(eye.Bounds))
                    throw new Exception(nameof(VerifyPasswordDialogLayout));
            }
        }

        public static void VerifyPowerPlanTweaks(string root)
        {
            // Every power tweak is marked as one and is found again by its id.
            if (PowerSettings.GetTweaks().Any(tweak => !tweak.PowerSetting || TweakService.FindTweakById(tweak.Id) == null))
                throw new Exception(nameof(VerifyPowerPlanTweaks));
            // A written value that does not stick is rolled back to the original and reported.
            uint value = 0;
            bool refused = false;
            try { PowerSettings.ApplyWithVerify(0, 100, () => value, written => value = written == 100 ? 99 : written); }
            catch (InvalidOperationException) { refused = true; }
            if (!refused || value != 0)
                throw new Exception(nameof(VerifyPowerPlanTweaks));
        }
    }
}
