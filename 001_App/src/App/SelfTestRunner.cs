/*
 * Runs a self-check of the application's settings, profile, journal, registry, colour, licence and
 * UI components in a throwaway temp folder and returns a process exit code: 0 when every check
 * passes, 1 on the first failure. RunSelfTests creates a uniquely named root folder and points
 * FileHelper.SelfTestDirectory at it. It then calls the private Test* helpers, the SmokeChecks
 * methods and many inline checks in a fixed sequence. Each check throws an Exception on a
 * mismatch, and one catch turns that into a console error line. Registry helpers work under
 * freshly generated subkeys of HKEY_CURRENT_USER and delete them in finally blocks. The
 * interactive flag gates the window-focus checks, which pump the message loop through
 * Application.DoEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Text;
using App2;
using Microsoft.Win32;
using RustCompanion;
using TweakGuard;

namespace App
{
    /// <summary>
    /// Entry point for the self-test mode; every member is static, and the only state shared
    /// between runs is FileHelper.SelfTestDirectory, which RunSelfTests sets and clears.
    /// </summary>
    internal static class SelfTestRunner
    {
        /// <summary>
        /// Builds root/name and returns it. Directory.CreateDirectory does nothing if the folder
        /// already exists, so calling this twice with the same name returns the same path without
        /// an error.
        /// </summary>
        private static string CreateSubdirectory(string root, string name)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs every check in order and stops at the first exception, so a later check never runs
        /// once an earlier one fails. Returns 0 after the summary line is printed and 1 after the
        /// error message is printed. Pass interactive as false on machines without a usable
        /// desktop, because the focus and drop-down checks need real foreground windows.
        /// </summary>
        public static int RunSelfTests(bool interactive)
        {
            // A new Guid is appended to a fixed prefix so two concurrent runs, or a run after a
            // crashed one, never share a folder; the format string only controls how the Guid is
            // rendered.
            string root = Path.Combine(Path.GetTempPath(), StringTable.lB() + Guid.NewGuid().ToString(StringTable.GetCachedString99()));
            Directory.CreateDirectory(root);
            try
            {
                // The trailing separator is added so the value ends in a directory separator. It
                // is set before any check runs and reset to null in finally, so it is only
                // non-null while the tests are running.
                FileHelper.SelfTestDirectory = root + Path.DirectorySeparatorChar;
                // Runs first, before any other registry check, and works on its own random subkey,
                // so it cannot see values left by other checks.
                TestRegistryKindChanges();
                // Each SmokeChecks call receives either the root or its own subfolder from
                // CreateSubdirectory, so their files do not collide with the inline checks below,
                // which write directly under root.
                SmokeChecks.VerifyConfigFileEditing(root);
                SmokeChecks.VerifyRegistryTweaks(root, TweakService.GetAllTweaks());
                SmokeChecks.VerifyMainWindowOpens(interactive);
                SmokeChecks.VerifyWindowBoundsSave(CreateSubdirectory(root, StringTable.lb()));
                SmokeChecks.VerifyPasswordDialogLayout(root);
                SmokeChecks.VerifyPowerPlanTweaks(root);
                // The private helpers each get a separate named subfolder; they create their own
                // files inside it and rely on the finally block below to remove everything.
                TestRegistryRoundTrip(CreateSubdirectory(root, StringTable.lC()));
                TestFileJournal(CreateSubdirectory(root, StringTable.lc()));
                TestBatchRetry(CreateSubdirectory(root, StringTable.lD()));
                TestMotionAndConfigJournal(CreateSubdirectory(root, StringTable.ld()));
                // IsAllowedValue truth table: the first two key/value pairs must be rejected, the
                // same key as the first with a different value must be accepted, and a null value
                // for a fourth key must be accepted. Any other combination fails the run.
                if (GpuEntry.IsAllowedValue(StringTable.lE(), StringTable.le()) || GpuEntry.IsAllowedValue(StringTable.lF(), StringTable.lf()) || !GpuEntry.IsAllowedValue(StringTable.lE(), StringTable.lG()) || !GpuEntry.IsAllowedValue(StringTable.lg(), null))
                {
                    throw new Exception(StringTable.lH());
                }
                TestRestoreAndRegistryBinary(CreateSubdirectory(root, StringTable.lh()));
                TestLicenseAndPriority();
                // Intensity and master both at 100 means the preset's saturation should pass
                // through unscaled, so ComputeSaturation must return exactly 100. The named
                // preset's calibration must report a saturation of exactly 223.
                var gammaSettings = new AppSettings { GammaProfile = StringTable.lI(), GammaIntensity = 100, GammaColorMaster = 100 };
                if (ColorEffect.ComputeSaturation(gammaSettings) != 100 || GammaPresets.FindByName(StringTable.li()).Calibration.Saturation != 223)
                {
                    throw new Exception(StringTable.lJ());
                }
                // The matrix is read as 25 floats in five rows of five, so index r*5+c is row r,
                // column c. Indices 4, 9 and 14 are the last column of the first three rows, and
                // 18 and 24 are the last two diagonal entries.
                float[] colorMatrix = GammaPresets.FromCatalogState(gammaSettings).Calibration.GetColorMatrix(100);
                // Beyond the fixed entries, each of the first three columns must sum to 1 over the
                // first three rows; for column 0 that is indices 0, 5 and 10. Entry 0 must also
                // exceed 1. The 0.0001 tolerance absorbs float rounding.
                if (colorMatrix[0] <= 1f || colorMatrix[4] != 0f || colorMatrix[9] != 0f || colorMatrix[14] != 0f || colorMatrix[18] != 1f || colorMatrix[24] != 1f || Enumerable.Range(0, 3).Any(column => Math.Abs(colorMatrix[column] + colorMatrix[column + 5] + colorMatrix[column + 10] - 1f) > 0.0001))
                {
                    throw new Exception(StringTable.lj());
                }
                // Same settings object with the master set to 0: the computed saturation must
                // collapse to 0 regardless of the preset, which shows the master value scales the
                // result.
                gammaSettings.GammaColorMaster = 0;
                if (ColorEffect.ComputeSaturation(gammaSettings) != 0)
                {
                    throw new Exception(StringTable.lK());
                }
                // Reads live system memory, so only ranges are checked: available between 0 and
                // total, cache non-negative, and used percent within 0..100. A null result also
                // fails.
                var memory = MemoryStatus.ReadMemoryStatus();
                if (memory == null || memory.Available < 0 || memory.Available > memory.Total || memory.Cache < 0 || memory.UsedPercent < 0 || memory.UsedPercent > 100)
                {
                    throw new Exception(StringTable.lk());
                }
                // Comparing a snapshot with itself must give exactly the fixed prefix plus
                // FormatGigabytes(0). 1073741824 bytes is 2^30, so a 1 GiB difference against an
                // empty snapshot must end with the expected suffix text.
                if (MemoryStatus.DescribeChange(memory, memory) != StringTable.lL() + MemoryStatus.FormatGigabytes(0) || !MemoryStatus.DescribeChange(new MemoryStatus { Available = 1073741824 }, new MemoryStatus()).EndsWith(StringTable.ll()))
                {
                    throw new Exception(StringTable.lM());
                }
                // Error code 1223 must be classed as a user cancellation and 5 must not.
                // ApplyTweakSelection must return -1 for the given pair of inputs.
                if (!ElevationHelper.IsUserCancelled(1223) || ElevationHelper.IsUserCancelled(5) || TweakService.ApplyTweakSelection(StringTable.GetCachedString1080(), StringTable.lm()) != -1)
                {
                    throw new Exception(StringTable.lN());
                }
                // The marshalled size of DisplayModes.DeviceMode must stay at exactly 220 bytes;
                // adding, removing or retyping a field changes this size and fails the run.
                if (Marshal.SizeOf(typeof(DisplayModes.DeviceMode)) != 220)
                {
                    throw new Exception(StringTable.ln());
                }
                string samplesPath = Path.Combine(root, StringTable.lO());
                // Writes five fixed sample lines; ReadSummary and ParseSamples below both read
                // this same file.
                File.WriteAllLines(samplesPath, new[] { StringTable.lo(), StringTable.lP(), StringTable.lp(), StringTable.lQ(), StringTable.lq() });
                string summary = SampleHistory.ReadSummary(samplesPath);
                if (!summary.Contains(StringTable.lR()) || !summary.EndsWith(StringTable.lr()))
                {
                    throw new Exception(StringTable.lS());
                }
                // ParseSamples takes a label as its second argument; the parsed average must be
                // exactly 20 and the text from Summarize must contain that same label.
                FrameCapture capture = SampleHistory.ParseSamples(samplesPath, StringTable.ls());
                if (capture.AverageFps != 20 || !capture.Summarize().Contains(StringTable.ls()))
                {
                    throw new Exception(StringTable.lT());
                }
                // The config file sits in its own subfolder with four known lines. originalConfig
                // is the byte-for-byte baseline that every later restore step in this method is
                // compared against.
                string configDirectory = Path.Combine(root, StringTable.lt());
                Directory.CreateDirectory(configDirectory);
                string configPath = Path.Combine(configDirectory, StringTable.LoadText511());
                File.WriteAllLines(configPath, new[] { StringTable.lU(), StringTable.lu(), StringTable.lV(), StringTable.lv() });
                string originalConfig = File.ReadAllText(configPath);
                // The built-in profile list must contain exactly three ids, in this order;
                // SequenceEqual also fails if a fourth profile is added.
                List<MetadataRecord> profiles = ProfileManager.GetBuiltInProfiles();
                if (!profiles.Select(profile => profile.Id).SequenceEqual(new[] { StringTable.lW(), StringTable.lw(), StringTable.lX() }))
                {
                    throw new Exception(StringTable.lx());
                }
                // Each profile is applied with all its keys and then undone before the next, so
                // every iteration starts from originalConfig rather than from the previous
                // profile's output.
                foreach (var appliedProfile in profiles)
                {
                    ProfileManager.ApplyProfile(configPath, appliedProfile, appliedProfile.Values.Keys, null);
                    Dictionary<string, string> readback = ProfileManager.ReadSettingsFile(configPath);
                    // After applying, every profile value must read back exactly. Two keys the
                    // profiles do not set must keep their original values, and one original line
                    // must still be present verbatim, so unrelated content survives.
                    if (appliedProfile.Values.Any(pair => !readback.ContainsKey(pair.Key) || readback[pair.Key] != pair.Value) || readback[StringTable.lY()] != StringTable.ly() || readback[StringTable.lZ()] != StringTable.lz() || !File.ReadAllText(configPath).Contains(StringTable.lv()))
                    {
                        throw new Exception(StringTable.MA() + appliedProfile.Name);
                    }
                    // The check that follows requires the file text to equal originalConfig after
                    // this call, so at this point the call must fully undo the profile just
                    // applied.
                    CrosshairUtilities.RecordEvent(configPath);
                    if (File.ReadAllText(configPath) != originalConfig)
                    {
                        throw new Exception(StringTable.Ma() + appliedProfile.Name);
                    }
                }
                // Single throws unless exactly one profile has this id. Only one key is passed, so
                // only that key may change.
                var partialProfile = profiles.Single(profile => profile.Id == StringTable.lw());
                ProfileManager.ApplyProfile(configPath, partialProfile, new[] { StringTable.MB() }, null);
                string partialConfig = File.ReadAllText(configPath);
                // The new value must appear, and the three other original lines checked below must
                // all survive the one-key apply.
                if (!partialConfig.Contains(StringTable.Mb()))
                {
                    throw new Exception(StringTable.MC());
                }
                if (!partialConfig.Contains(StringTable.lU()))
                {
                    throw new Exception(StringTable.Mc());
                }
                if (!partialConfig.Contains(StringTable.lv()))
                {
                    throw new Exception(StringTable.MD());
                }
                if (!partialConfig.Contains(StringTable.lV()))
                {
                    throw new Exception(StringTable.Md());
                }
                // Undoing the partial apply must again produce exactly the original text, not just
                // equivalent settings.
                CrosshairUtilities.RecordEvent(configPath);
                if (File.ReadAllText(configPath) != originalConfig)
                {
                    throw new Exception(StringTable.ME());
                }
                string metadataPath = Path.Combine(root, StringTable.LoadText561());
                // UTF-8 without a byte-order mark, so the exact-text comparisons below are not
                // thrown off by a BOM.
                File.WriteAllLines(metadataPath, new[] { StringTable.Me(), StringTable.MF() }, new UTF8Encoding(false));
                string originalMetadata = File.ReadAllText(metadataPath);
                // The written key must read back unchanged, and the second pre-existing key in the
                // file must keep its original value.
                MetadataFile.WriteValue(metadataPath, StringTable.Mf(), StringTable.MG(), null);
                if (MetadataFile.ReadFileValue(metadataPath, StringTable.Mf()) != StringTable.MG())
                {
                    throw new Exception(StringTable.Mg());
                }
                if (MetadataFile.ReadFileValue(metadataPath, StringTable.MH()) != StringTable.Mh())
                {
                    throw new Exception(StringTable.MI());
                }
                // ImportSidecarValue must replace the key's value with the one it imports, which
                // differs from the value written at 149.
                MetadataFile.ImportSidecarValue(metadataPath, StringTable.Mf());
                if (MetadataFile.ReadFileValue(metadataPath, StringTable.Mf()) != StringTable.Mi())
                {
                    throw new Exception(StringTable.MJ());
                }
                // A second key is written and ClearMetadata is called; the file must then match
                // its original text exactly, so clearing removes both keys that were written.
                MetadataFile.WriteValue(metadataPath, StringTable.Mj(), StringTable.MK(), null);
                MetadataFile.ClearMetadata(metadataPath);
                if (File.ReadAllText(metadataPath) != originalMetadata)
                {
                    throw new Exception(StringTable.Mk());
                }
                // Command ids must be unique and there must be at least 12 commands; the grouping
                // catches any duplicate id.
                List<CommandEntry> commands = CommandCatalog.CreateCatalog();
                if (commands.GroupBy(command => command.Id).Any(group => group.Count() != 1) || commands.Count < 12)
                {
                    throw new Exception(StringTable.ML());
                }
                // First is used for this id, while 178 and 193 use Single, which also throws if
                // more than one command has that id.
                if (commands.First(command => command.Id == StringTable.OQ()).FileApply)
                {
                    throw new Exception(StringTable.Ml());
                }
                var fileCommand = commands.Single(command => command.Id == StringTable.Oq());
                // The file-applied command must be flagged FileApply, and resolving its own
                // DefaultKey must give the expected action string.
                if (!fileCommand.FileApply || fileCommand.ResolveAction(fileCommand.DefaultKey) != StringTable.MM())
                {
                    throw new Exception(StringTable.Mm());
                }
                // Stores the command's action under its default key, reads it back, and then
                // ClearMetadata must return the file to its original text.
                MetadataFile.WriteValue(metadataPath, fileCommand.DefaultKey, fileCommand.Action, null);
                if (MetadataFile.ReadFileValue(metadataPath, fileCommand.DefaultKey) != fileCommand.Action)
                {
                    throw new Exception(StringTable.MN());
                }
                MetadataFile.ClearMetadata(metadataPath);
                if (File.ReadAllText(metadataPath) != originalMetadata)
                {
                    throw new Exception(StringTable.Mn());
                }
                if (commands.Single(command => command.Id == StringTable.OR()).FileApply)
                {
                    throw new Exception(StringTable.MO());
                }
                // The full profile must contain exactly 47 values, two specific keys must hold
                // fixed values, and no key may contain either of two substrings or start with a
                // given prefix.
                var fullProfile = ProfileManager.GetBuiltInProfiles().First(profile => profile.Id == StringTable.lW());
                if (fullProfile.Values.Count != 47 || fullProfile.Values[StringTable.MB()] != StringTable.Mo() || fullProfile.Values[StringTable.MP()] != StringTable.Mp() || fullProfile.Values.Keys.Any(key => key.Contains(StringTable.Or()) || key.Contains(StringTable.OS()) || key.StartsWith(StringTable.Os())))
                {
                    throw new Exception(StringTable.MQ());
                }
                var currentSettings = ProfileManager.ReadSettingsFile(configPath);
                // FormatChanges compares the current file against the full profile; its text must
                // mention one expected difference and must not mention a second setting.
                var changes = ProfileManager.FormatChanges(currentSettings, fullProfile.Values);
                if (!changes.Contains(StringTable.Mq()) || changes.Contains(StringTable.MR()))
                {
                    throw new Exception(StringTable.Mr());
                }
                // Only two keys are applied. The new values must appear, and the three original
                // lines must survive untouched.
                ProfileManager.ApplyProfile(configPath, fullProfile, new[] { StringTable.MP(), StringTable.MS() }, null);
                string appliedConfig = File.ReadAllText(configPath);
                if (!appliedConfig.Contains(StringTable.Ms()) || !appliedConfig.Contains(StringTable.MT()) || !appliedConfig.Contains(StringTable.lU()) || !appliedConfig.Contains(StringTable.lV()) || !appliedConfig.Contains(StringTable.lv()))
                {
                    throw new Exception(StringTable.Mt());
                }
                // RestoreProfile receives the same two keys; restoring them must reproduce
                // originalConfig exactly.
                ProfileManager.RestoreProfile(configPath, new[] { StringTable.MP(), StringTable.MS() }, null);
                if (File.ReadAllText(configPath) != originalConfig)
                {
                    throw new Exception(StringTable.MU());
                }
                // The default profile must hold exactly 7 values.
                var defaultProfile = ProfileManager.CreateDefaultProfile();
                if (defaultProfile.Values.Count != 7)
                {
                    throw new Exception(StringTable.Mu());
                }
                ProfileManager.ApplyProfile(configPath, defaultProfile, defaultProfile.Values.Keys, null);
                // Once the default profile is applied, FormatChanges against the same values must
                // return an empty string, meaning nothing differs.
                if (ProfileManager.FormatChanges(ProfileManager.ReadSettingsFile(configPath), defaultProfile.Values).Length != 0)
                {
                    throw new Exception(StringTable.MV());
                }
                ProfileManager.RestoreProfile(configPath, defaultProfile.Values.Keys, null);
                if (File.ReadAllText(configPath) != originalConfig)
                {
                    throw new Exception(StringTable.Mv());
                }
                // The input repeats its last key twice; the joined result must equal one fixed
                // string. An empty array must give another fixed string.
                if (CommandLineBuilder.JoinRequestedKeys(new[] { StringTable.MW(), StringTable.Mw(), StringTable.MX(), StringTable.MX() }) != StringTable.Mx() || CommandLineBuilder.JoinRequestedKeys(Array.Empty<string>()) != StringTable.GetCachedString38())
                {
                    throw new Exception(StringTable.MY());
                }
                int rebootCalls = 0;
                // Case 1: the first condition is false and the second throws, so InvokeIfAllTrue
                // must stop at the first false and never evaluate the rest.
                if (ConditionalInvoker.InvokeIfAllTrue(() => false, () => { throw new Exception(StringTable.OT()); }, () => rebootCalls++)
                    || ConditionalInvoker.InvokeIfAllTrue(() => true, () => false, () => rebootCalls++)
                    || !ConditionalInvoker.InvokeIfAllTrue(() => true, () => true, () => rebootCalls++)
                    || rebootCalls != 1)
                {
                    throw new Exception(StringTable.My());
                }
                string profilePath = Path.Combine(root, StringTable.MZ());
                // A profile file with four lines, written without a BOM.
                File.WriteAllLines(profilePath, new[] { StringTable.Mb(), StringTable.Mz(), StringTable.mA(), StringTable.ma() }, new UTF8Encoding(false));
                var loadedProfile = ProfileManager.LoadProfile(profilePath);
                // LoadProfile must keep one known key and drop two other keys and any key starting
                // with the excluded prefix.
                if (!loadedProfile.Values.ContainsKey(StringTable.MB()) || loadedProfile.Values.ContainsKey(StringTable.lZ()) || loadedProfile.Values.ContainsKey(StringTable.lY()) || loadedProfile.Values.Keys.Any(key => key.StartsWith(StringTable.Os())))
                {
                    throw new Exception(StringTable.mB());
                }
                var tweaks = TweakService.GetAllTweaks();
                string[] restartTweaks = new[] { StringTable.LoadText726(), StringTable.GetCachedString925(), StringTable.GetCachedString921() };
                // The ids of tweaks that need a Windows restart are sorted with the default string
                // comparer and must match this array exactly. The array must therefore be kept in
                // that sorted order and updated whenever such a tweak is added or removed.
                if (!tweaks.Where(tweak => tweak.RequiresWindowsRestart).Select(tweak => tweak.Id).OrderBy(id => id).SequenceEqual(restartTweaks))
                {
                    throw new Exception(StringTable.mb());
                }
                // Any issue fails the run; only the first one goes into the message.
                List<string> issues = TweakScanner.CollectIssues(tweaks);
                if (issues.Count > 0)
                {
                    throw new Exception(StringTable.mC() + issues[0]);
                }
                // Four hand-built tweaks cover each outcome once: two available registry tweaks,
                // one unavailable tweak with a reason, and one tweak whose state read will throw.
                var sampleTweaks = new List<SettingDefinition>
                {
                    new SettingDefinition { Id = StringTable.mc(), Name = StringTable.mD(), Category = StringTable.md(), Risk = StringTable.LoadText576(), Available = true, RegistryPath = StringTable.md(), ValueName = StringTable.mE(), EnabledValue = 1 },
                    new SettingDefinition { Id = StringTable.me(), Name = StringTable.mF(), Category = StringTable.md(), Risk = StringTable.LoadText576(), Available = true, RegistryPath = StringTable.md(), ValueName = StringTable.GetCachedString76(), EnabledValue = 1 },
                    new SettingDefinition { Id = StringTable.mf(), Name = StringTable.mG(), Category = StringTable.md(), Risk = StringTable.LoadText576(), Available = false, UnavailableReason = StringTable.mg() },
                    new SettingDefinition { Id = StringTable.mH(), Name = StringTable.mh(), Category = StringTable.md(), Risk = StringTable.LoadText576(), Available = true, RegistryPath = StringTable.md(), ValueName = StringTable.mI(), EnabledValue = 1 }
                };
                // The state reader throws for the last tweak and returns one of two strings for
                // the rest, and the predicate marks only the first tweak as applied. Each of the
                // four counters must come out at exactly 1.
                var report = TweakScanner.EvaluateAll(sampleTweaks, () => false, null, tweak =>
                {
                    if (tweak.Id == StringTable.mH())
                    {
                        throw new InvalidOperationException(StringTable.Oj());
                    }
                    return tweak.Id == StringTable.mc() ? StringTable.GetCachedString60() : StringTable.GetCachedString23();
                }, tweak => tweak.Id == StringTable.mc(), null);
                if (report.Applied != 1 || report.NotApplied != 1 || report.Unavailable != 1 || report.Errors != 1)
                {
                    throw new Exception(StringTable.mi());
                }
                bool cancelRequested = false;
                // The progress callback sets the cancel flag after the first tweak reports. The
                // report must come back Cancelled with exactly one result, so cancellation is
                // checked between tweaks and stops the loop before the second.
                var cancelledReport = TweakScanner.EvaluateAll(sampleTweaks, () => cancelRequested, (position, state) => cancelRequested = true, tweak => StringTable.GetCachedString23(), tweak => false, null);
                if (!cancelledReport.Cancelled || cancelledReport.Results.Count != 1)
                {
                    throw new Exception(StringTable.mJ());
                }
                // Every id in this list must exist in the catalogue. Each id is reported by name,
                // so a failure shows which tweak is missing.
                string[] requiredIds = new[] { StringTable.GetCachedString898(), StringTable.GetCachedString900(), StringTable.GetCachedString927(), StringTable.GetCachedString929(), StringTable.GetCachedString931(), StringTable.GetCachedString902(), StringTable.GetCachedString970(), StringTable.GetCachedString366(), StringTable.GetCachedString904(), StringTable.GetCachedString906(), StringTable.LoadText726(), StringTable.LoadText375(), StringTable.mj(), StringTable.LoadText380(), StringTable.GetCachedString972(), StringTable.LoadText381(), StringTable.GetCachedString909(), StringTable.GetCachedString911(), StringTable.GetCachedString915(), StringTable.LoadText376(), StringTable.LoadText379(), StringTable.LoadText378(), StringTable.GetCachedString913() };
                foreach (string requiredId in requiredIds)
                {
                    if (!tweaks.Any(tweak => tweak.Id == requiredId))
                    {
                        throw new Exception(StringTable.mK() + requiredId);
                    }
                }
                // This id must appear exactly once, and the grouping below then requires every id
                // in the catalogue to be unique.
                if (tweaks.Count(tweak => tweak.Id == StringTable.GetCachedString898()) != 1)
                {
                    throw new Exception(StringTable.mk());
                }
                if (tweaks.GroupBy(tweak => tweak.Id).Any(group => group.Count() != 1))
                {
                    throw new Exception(StringTable.mL());
                }
                // Each listed category must contain at least one tweak.
                string[] requiredCategories = new[] { StringTable.ml(), StringTable.GetCachedString852(), StringTable.mM(), StringTable.mm(), StringTable.mN() };
                foreach (string category in requiredCategories)
                {
                    if (!tweaks.Any(tweak => tweak.Category == category))
                    {
                        throw new Exception(StringTable.mn() + category);
                    }
                }
                // Every available tweak that is not a power setting must have either a registry
                // path or a config key.
                if (tweaks.Any(tweak => tweak.Available && !tweak.PowerSetting && string.IsNullOrEmpty(tweak.RegistryPath) && string.IsNullOrEmpty(tweak.ConfigKey)))
                {
                    throw new Exception(StringTable.mO());
                }
                // Exactly three imported presets with distinct names.
                var presets = GammaPresets.GetImported();
                if (presets.Count != 3 || presets.GroupBy(preset => preset.Name).Any(group => group.Count() != 1))
                {
                    throw new Exception(StringTable.mo());
                }
                // Each row holds Saturation, Vibrance, Clarity and Warmth, in that order, for the
                // presets that have a Source, in catalogue order.
                int[][] expectedLooks = { new[] { 100, 100, 60, 5 }, new[] { 100, 100, 100, 0 }, new[] { 14, 0, 0, 0 } };
                var looks = presets.Where(preset => preset.Source != null).Select(preset => preset.Source).ToArray();
                // FindByName must return the named preset with a matching Source name, resolve a
                // second name to a preset with a different name, and return a preset without a
                // Source for the third name.
                if (looks.Length != expectedLooks.Length
                    || GammaPresets.FindByName(StringTable.li()).Source.Name != StringTable.li()
                    || GammaPresets.FindByName(StringTable.mP()).Name != StringTable.lI()
                    || GammaPresets.FindByName(StringTable.mp()).Source != null)
                {
                    throw new Exception(StringTable.mQ());
                }
                // A new AppSettings must have GammaRustOnly set to true.
                if (!new AppSettings().GammaRustOnly)
                {
                    throw new Exception(StringTable.mq());
                }
                for (int lookIndex = 0; lookIndex < looks.Length; lookIndex++)
                {
                    var look = looks[lookIndex];
                    int[] expected = expectedLooks[lookIndex];
                    // The four values must match the expected row. The gamma factor must be 1,
                    // there must be no hotkey, and all nine other adjustments must be 0.
                    if (!expected.SequenceEqual(new[] { look.Saturation, look.Vibrance, look.Clarity, look.Warmth })
                        || look.GammaFactor != 1 || look.Hotkey != null
                        || new[] { look.Brightness, look.Contrast, look.Exposure, look.Shadows, look.Darkness, look.Highlights, look.Blacks, look.Whites, look.SCurve }.Any(value => value != 0)
                        || look.ScaledSaturation(-1) != 0 || look.ScaledVibrance(0) != 0 || look.ScaledSaturation(50) != look.Saturation * 0.5 || look.ScaledVibrance(50) != look.Vibrance * 0.5 || look.ScaledSaturation(100) != look.Saturation || look.ScaledVibrance(101) != look.Vibrance)
                    {
                        throw new Exception(StringTable.mR() + look.Name);
                    }
                }
                // 3 channels × 256 levels × 2 bytes = 1536 bytes, laid out as three consecutive
                // 512-byte channel blocks.
                byte[] identityRamp = new byte[256 * 3 * 2];
                for (int channel = 0; channel < 3; channel++)
                {
                    for (int level = 0; level < 256; level++)
                    {
                        // Multiplying by 257 spreads 0..255 over the full 16-bit range: 255 × 257
                        // = 65535. For example, channel 1, level 10 is stored at offset 512 + 20 =
                        // 532 with the value 2570.
                        ushort sample = (ushort)(level * 257);
                        // The bytes follow BitConverter's platform byte order, and the ramp is
                        // read back with BitConverter.ToUInt16, so writing and reading agree.
                        byte[] sampleBytes = BitConverter.GetBytes(sample);
                        int offset = channel * 512 + level * 2;
                        identityRamp[offset] = sampleBytes[0];
                        identityRamp[offset + 1] = sampleBytes[1];
                    }
                }
                var calibration = GammaPresets.FindByName(StringTable.mr()).Calibration;
                // At level 0 this calibration's matrix must equal the one built by
                // BuildColorMatrix(0, 0.0). Its tone curve must keep 0, 0.9375 and 1 unchanged and
                // lift 0.125 above 0.16.
                if (!calibration.GetColorMatrix(0).SequenceEqual(ColorEffect.BuildColorMatrix(0, 0.0)) || calibration.ApplyTone(0.0, 0, 1.0) != 0.0 || calibration.ApplyTone(0.125, 0, 1.0) <= 0.16 || calibration.ApplyTone(0.9375, 0, 1.0) != 0.9375 || calibration.ApplyTone(1.0, 0, 1.0) != 1.0)
                {
                    throw new Exception(StringTable.mS());
                }
                // Each preset except one is applied at its recommended intensity to the identity
                // ramp, and the result is checked per channel.
                foreach (var candidate in presets.Where(preset => preset.Name != StringTable.Lu()))
                {
                    var presetSettings = new AppSettings { GammaProfile = candidate.Name, GammaIntensity = candidate.RecommendedIntensity };
                    byte[] ramp = GammaController.BuildRamp(identityRamp, presetSettings);
                    bool changed = false;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // previous is reset to -1 for each channel, so the non-decreasing check
                        // compares levels only within one channel, never across the boundary
                        // between channel blocks.
                        int previous = -1;
                        for (int level = 0; level < 256; level++)
                        {
                            int offset = channel * 512 + level * 2;
                            int adjusted = BitConverter.ToUInt16(ramp, offset);
                            int original = BitConverter.ToUInt16(identityRamp, offset);
                            if (adjusted < previous)
                            {
                                throw new Exception(StringTable.ms() + candidate.Name);
                            }
                            // No single entry may move by more than 32768, which is half the
                            // 16-bit range.
                            if (Math.Abs(adjusted - original) > 32768)
                            {
                                throw new Exception(StringTable.mT() + candidate.Name);
                            }
                            if (adjusted != original)
                            {
                                changed = true;
                            }
                            previous = adjusted;
                        }
                    }
                    // A preset may leave the ramp unchanged only if it is the one named exception
                    // or has a Source whose Warmth is 0. Any other unchanged preset fails the run.
                    if (!changed && candidate.Name != StringTable.mt() && (candidate.Source == null || candidate.Source.Warmth != 0))
                    {
                        throw new Exception(StringTable.mU() + candidate.Name);
                    }
                }
                // These two settings differ only in GammaSaturation (25 vs 75); the ramps must be
                // identical, so saturation must not affect the gamma ramp.
                var lowSaturation = new AppSettings { GammaProfile = StringTable.mt(), GammaIntensity = 50, GammaSaturation = 25 };
                var highSaturation = new AppSettings { GammaProfile = StringTable.mt(), GammaIntensity = 50, GammaSaturation = 75 };
                if (!GammaController.BuildRamp(identityRamp, lowSaturation).SequenceEqual(GammaController.BuildRamp(identityRamp, highSaturation)))
                {
                    throw new Exception(StringTable.mu());
                }
                string presetPath = Path.Combine(root, StringTable.mV());
                // Saves a preset file built from lowSaturation, reloads it and applies it to fresh
                // settings. The name, intensity 50, saturation 25 and profile must survive the
                // round trip, and Hotkey must read 0.
                GammaPresetFile.CreateFromCatalog(StringTable.mv(), lowSaturation, 114).SaveAs(presetPath);
                var presetFile = GammaPresetFile.Load(presetPath);
                var restoredSettings = new AppSettings();
                presetFile.ApplyTo(restoredSettings);
                if (presetFile.Name != StringTable.mv() || presetFile.Hotkey != 0 || restoredSettings.GammaIntensity != 50 || restoredSettings.GammaSaturation != 25 || restoredSettings.GammaProfile != StringTable.mt())
                {
                    throw new Exception(StringTable.mW());
                }
                bool invalidRejected = false;
                try
                {
                    // Nine values whose first is 0: the constructor must reject them with
                    // InvalidDataException. Any other exception type escapes and fails the run.
                    new GammaPresetFile(StringTable.mw(), new[] { 0, 50, 50, 50, 50, 50, 50, 50, 50 }, 0);
                }
                catch (InvalidDataException)
                {
                    invalidRejected = true;
                }
                if (!invalidRejected)
                {
                    throw new Exception(StringTable.mX());
                }
                // The created title must be a GlyphLabel at least 100 pixels wide; the using block
                // disposes the control.
                using (var title = FontLoader.CreateTitle(StringTable.LoadText419()))
                {
                    if (!(title is GlyphLabel) || title.Width < 100)
                    {
                        throw new Exception(StringTable.mx());
                    }
                }
                // Each of the three sources must yield a non-empty line.
                var line = RandomLinePicker.PickRandom(StringTable.LoadText597());
                if (String.IsNullOrEmpty(line))
                {
                    throw new Exception(StringTable.mY());
                }
                if (String.IsNullOrEmpty(RandomLinePicker.PickRandom(StringTable.LoadText598())) || String.IsNullOrEmpty(RandomLinePicker.PickRandom(StringTable.LoadText599())))
                {
                    throw new Exception(StringTable.my());
                }
                foreach (float scale in new[] { 1.0f, 1.25f, 1.5f })
                {
                    // Worked example at 1.25: (int)162.5 = 162 and (int)52.5 = 52, so the button
                    // is 162×52 and its centre is (81,26). The top-left corner must be outside the
                    // button's hit area and the centre inside it.
                    using (var button = new SegmentButton { Size = new Size((int)(130 * scale), (int)(42 * scale)) })
                    {
                        if (button.IsPointInside(Point.Empty) || !button.IsPointInside(new Point(button.Width / 2, button.Height / 2)))
                        {
                            throw new Exception(StringTable.mZ() + scale);
                        }
                    }
                }
                if (interactive)
                {
                    // The host starts TopMost so it can win the foreground; TopMost is cleared
                    // only after WaitForForeground confirms it, so later checks are not skewed by
                    // the host staying on top.
                    using (var host = new Form { Text = StringTable.mz(), StartPosition = FormStartPosition.CenterScreen, Size = new Size(260, 120), TopMost = true })
                    using (var comboBox = new StyledComboBox { Location = new Point(10, 10), Width = 200 })
                    {
                        comboBox.Items.AddRange(new object[] { StringTable.NA(), StringTable.Na(), StringTable.NB() });
                        comboBox.SelectedIndex = 0;
                        host.Controls.Add(comboBox);
                        host.Show();
                        host.Activate();
                        Application.DoEvents();
                        WaitForForeground(host);
                        host.TopMost = false;
                        TestDropDownStaysOpen(comboBox);
                        // The crosshair is disabled so only the overlay window's focus behaviour
                        // is tested. The lambda gives the overlay the host's handle on demand.
                        var overlaySettings = new AppSettings { CrosshairEnabled = false };
                        using (var gamma = new GammaController())
                        using (var overlay = new CrosshairOverlay(overlaySettings))
                        using (var overlayForm = new CrosshairOverlayForm(overlaySettings, overlay, gamma, () => host.Handle))
                        {
                            // Foreground is taken again because the drop-down test may have moved
                            // focus; WaitForForeground requires a stable 220 ms hold before the
                            // toggle.
                            host.Activate();
                            NativeMethods.SetForegroundWindow(host.Handle);
                            Application.DoEvents();
                            WaitForForeground(host);
                            // Toggling the overlay must leave the host in the foreground. The
                            // first check catches focus stolen by the overlay, the second catches
                            // focus lost to any other window.
                            overlayForm.ToggleOverlay(host.Handle);
                            Application.DoEvents();
                            IntPtr foreground = NativeMethods.GetForegroundWindow();
                            if (foreground == overlayForm.Handle)
                            {
                                throw new Exception(StringTable.Nb());
                            }
                            if (foreground != host.Handle)
                            {
                                throw new Exception(StringTable.NC());
                            }
                            // TakeFocus must bring the overlay to the foreground. The combo box
                            // found as the only one inside the only CardPanel must then stay open,
                            // and a second TakeFocus must hand the foreground back to the host.
                            overlayForm.TakeFocus();
                            Application.DoEvents();
                            if (NativeMethods.GetForegroundWindow() != overlayForm.Handle)
                            {
                                throw new Exception(StringTable.Nc());
                            }
                            TestDropDownStaysOpen(overlayForm.Controls.OfType<CardPanel>().Single().Controls.OfType<StyledComboBox>().Single());
                            overlayForm.TakeFocus();
                            Application.DoEvents();
                            if (NativeMethods.GetForegroundWindow() != host.Handle)
                            {
                                throw new Exception(StringTable.ND());
                            }
                        }
                    }
                }
                using (var monitor = new SystemMonitor())
                {
                    // The monitor gets 80 ms after construction before sampling. CPU and RAM must
                    // each fall within 0..100.
                    Thread.Sleep(80);
                    var sampleResult = monitor.Sample(true);
                    if (sampleResult.Cpu < 0 || sampleResult.Cpu > 100 || sampleResult.Ram < 0 || sampleResult.Ram > 100)
                    {
                        throw new Exception(StringTable.Nd());
                    }
                }
                // The summary includes the number of catalogue tweaks, and a suffix is added when
                // interactive checks ran.
                Console.WriteLine(StringTable.NE() + tweaks.Count + StringTable.Ne() + (interactive ? StringTable.NF() : StringTable.GetCachedString38()));
                return 0;
            }
            catch (Exception error)
            {
                // Only the exception message is printed, so each failure message must be specific
                // enough to identify its check.
                Console.Error.WriteLine(StringTable.Nf() + error.Message);
                return 1;
            }
            finally
            {
                // Runs after either return. The delete is in its own try with an empty catch, so a
                // locked file left by a test cannot change the exit code already chosen.
                FileHelper.SelfTestDirectory = null;
                try { Directory.Delete(root, true); } catch { }
            }
        }

        /// <summary>
        /// Checks spring animation, slider clamping and commit events, and a journalled config-file
        /// tweak that must refuse writes whose expected state no longer matches the file.
        /// </summary>
        private static void TestMotionAndConfigJournal(string directory)
        {
            // Both springs start at 0 and target 100 with different constants. After one 0.03
            // step, the spring built with 620 and 40 must be further along than the one built with
            // 170 and 19.
            var fastSpring = new Spring(0, 620, 40) { Target = 100 };
            var slowSpring = new Spring(0, 170, 19) { Target = 100 };
            fastSpring.Step(0.03, 0.2);
            slowSpring.Step(0.03, 0.2);
            if (fastSpring.Position <= slowSpring.Position)
            {
                throw new Exception(StringTable.NG());
            }
            fastSpring.Target = 0;
            // 150 steps of 0.016 is 2.4 seconds of simulated time. Position and velocity must then
            // be exactly 0, not just close, so the spring must come to rest at the target.
            for (int step = 0; step < 150; step++)
            {
                fastSpring.Step(0.016, 0.2);
            }
            if (fastSpring.Position != 0 || fastSpring.Velocity != 0)
            {
                throw new Exception(StringTable.Ng());
            }
            using (var form = new Form())
            using (var motion = new MotionController(form))
            using (var slider = new Slider2(motion) { Minimum = 2, Maximum = 50, Value = 18, Size = new Size(180, 42) })
            {
                int commits = 0;
                slider.ValueCommitted += (sender, args) => commits++;
                // 150 is above Maximum 50 and must be clamped to 50. Neither this assignment nor
                // the following CommitValue may raise ValueCommitted.
                slider.Value = 150;
                slider.CommitValue();
                if (slider.Value != 50 || commits != 0)
                {
                    throw new Exception(StringTable.NH());
                }
                // Setting the value through the accessibility object must give 14 and raise
                // exactly one commit. The second CommitValue with no change in between must not
                // raise another event.
                slider.AccessibilityObject.Value = StringTable.Nh();
                slider.CommitValue();
                slider.CommitValue();
                if (slider.Value != 14 || commits != 1)
                {
                    throw new Exception(StringTable.NI());
                }
            }
            string configPath = Path.Combine(directory, StringTable.LoadText511());
            File.WriteAllText(configPath, StringTable.Ni());
            // Single requires exactly one catalogue tweak with this config key; the record built
            // from it targets the test config file.
            var configTweak = TweakCatalog.GetTweaks().Single(candidate => candidate.ConfigKey == StringTable.Ot());
            var record = TweakCatalog.MakeRecord(configTweak, configPath, StringTable.NJ());
            var journal = new RecordJournal(Path.Combine(directory, StringTable.Nj()));
            // Applies the record through the journal. The read delegate calls ApplyRecordInternal
            // with null before/after, the write delegate passes the expected before and the new
            // after.
            journal.RunBatch(new[] { record }, false, () => false,
                entry => TweakCatalog.ApplyRecordInternal(entry, null, null, false),
                (entry, before, after) => TweakCatalog.ApplyRecordInternal(entry, before, after, false),
                (message, done, total) => { },
                entry => { throw new Exception(StringTable.OU()); },
                null, null);
            // After the batch, a read must report the applied value and the journal must hold a
            // record for this file and key.
            if (TweakCatalog.ApplyRecordInternal(record, null, null, false) != StringTable.NK()
                || journal.FindScopedRecord(configPath, configTweak.ConfigKey) == null)
            {
                throw new Exception(StringTable.Nk());
            }
            try
            {
                // The last argument is true here; with these states the call must throw
                // InvalidOperationException. The plain Exception thrown next is not caught by that
                // handler, so reaching it fails the run.
                TweakCatalog.ApplyRecordInternal(record, StringTable.NK(), StringTable.NJ(), true);
                throw new Exception(StringTable.NL());
            }
            catch (InvalidOperationException)
            {
            }
            // Text is appended to the file outside the journal; a write expecting the earlier
            // state must then be refused with InvalidOperationException.
            File.AppendAllText(configPath, StringTable.Nl());
            try
            {
                TweakCatalog.ApplyRecordInternal(record, StringTable.NJ(), StringTable.NK(), false);
                throw new Exception(StringTable.NM());
            }
            catch (InvalidOperationException)
            {
            }
            // The second argument is true here. Afterwards the file must still start with its
            // original text, the key appended at 588 must still be readable, and the journal must
            // hold no pending changes.
            journal.RunBatch(new[] { record }, true, () => false,
                entry => TweakCatalog.ApplyRecordInternal(entry, null, null, false),
                (entry, before, after) => TweakCatalog.ApplyRecordInternal(entry, before, after, false),
                (message, done, total) => { },
                entry => { throw new Exception(StringTable.Ou()); },
                null, null);
            if (!File.ReadAllText(configPath).StartsWith(StringTable.Ni(), StringComparison.Ordinal) || !ProfileManager.ReadSettingsFile(configPath).ContainsKey(StringTable.Nm()) || journal.HasChanges)
            {
                throw new Exception(StringTable.NN());
            }
        }

        /// <summary>
        /// Polls every 20 ms for up to 8 s and returns once the form has stayed in the foreground
        /// for 220 ms in a row. For example, if the form gains the foreground at 100 ms, loses it
        /// at 200 ms and regains it at 300 ms, the method returns at about 520 ms.
        /// </summary>
        private static void WaitForForeground(Form form)
        {
            var stopwatch = Stopwatch.StartNew();
            long foregroundSince = -1;
            while (stopwatch.ElapsedMilliseconds < 8000)
            {
                Application.DoEvents();
                if (NativeMethods.GetForegroundWindow() != form.Handle)
                {
                    // Any moment away from the foreground resets the timer, so a brief flash of
                    // focus does not count.
                    foregroundSince = -1;
                }
                else if (foregroundSince < 0)
                {
                    foregroundSince = stopwatch.ElapsedMilliseconds;
                }
                else if (stopwatch.ElapsedMilliseconds - foregroundSince >= 220)
                {
                    return;
                }
                Thread.Sleep(20);
            }
            // Reached only when 8 s pass without a 220 ms stable hold.
            throw new Exception(StringTable.Nn());
        }

        /// <summary>
        /// Checks licence-key formatting, endpoint parsing, remaining-time arithmetic, the hold
        /// timer and lowering and restoring a real child process's priority.
        /// </summary>
        private static void TestLicenseAndPriority()
        {
            // Two keys must format to fixed text after normalisation, and only the second must
            // have the canonical length. The endpoint must resolve to a loopback address. With
            // 3000 ms reported and 120 ms elapsed, 3000 − 120 = 2880 ms must remain.
            if (KeyCodec.FormatKey(KeyCodec.NormalizeKey(StringTable.NO())) != StringTable.No()
                || KeyCodec.FormatKey(KeyCodec.NormalizeKey(StringTable.NP())) != StringTable.Np()
                || !KeyCodec.IsCanonicalLength(KeyCodec.NormalizeKey(StringTable.NP()))
                || KeyCodec.IsCanonicalLength(KeyCodec.NormalizeKey(StringTable.NQ()))
                || !LicenseClient.NormalizeEndpoint(StringTable.Nq()).IsLoopback
                || LicenseClient.ReadRemainingMs(new Dictionary<string, object> { { StringTable.NR(), 3000 } }, TimeSpan.FromMilliseconds(120)) != 2880)
            {
                throw new Exception(StringTable.Nr());
            }
            try
            {
                // This endpoint must be rejected with ProtocolException. The plain Exception on
                // the next line bypasses that handler, so reaching it fails the run.
                LicenseClient.NormalizeEndpoint(StringTable.NS());
                throw new Exception(StringTable.Ns());
            }
            catch (ProtocolException)
            {
            }
            var holdTimer = new HoldTimer();
            // The threshold is 120000 ms of continuous holding. The hold starts at 0, so 119999 is
            // not enough and 120000 is.
            if (holdTimer.HasHeldFor(true, 0)
                || holdTimer.HasHeldFor(true, 119999)
                || !holdTimer.HasHeldFor(true, 120000)
                || holdTimer.HasHeldFor(false, 120001)
                || holdTimer.HasHeldFor(true, 120002)
                || holdTimer.HasHeldFor(true, 240001)
                || !holdTimer.HasHeldFor(true, 240002))
            {
                throw new Exception(StringTable.NT());
            }
            // The child runs with no window and no shell, so its priority can be read from the
            // Process object. Dispose order at the end releases lowered before identity and child.
            using (var child = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, StringTable.Nt()), StringTable.NU()) { UseShellExecute = false, CreateNoWindow = true }))
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            using (var lowered = new BackgroundPriorityManager.LoweredProcess(child.Id, StringTable.Nu()))
            {
                // The priority is set to Normal first, so the BelowNormal check and the later
                // return to Normal test what TryLower and TryRestore changed rather than whatever
                // priority the child started with.
                child.PriorityClass = ProcessPriorityClass.Normal;
                try
                {
                    // Lowering takes the current user's SID; after Refresh the priority must read
                    // BelowNormal.
                    if (!lowered.TryLower(identity.User, null))
                    {
                        throw new Exception(StringTable.NV());
                    }
                    child.Refresh();
                    if (child.PriorityClass != ProcessPriorityClass.BelowNormal)
                    {
                        throw new Exception(StringTable.Nv());
                    }
                }
                finally
                {
                    // Restoring runs in finally, so the child goes back to its priority even when
                    // the lowering checks threw. A failed restore throws its own exception, which
                    // replaces any earlier one.
                    if (!lowered.TryRestore())
                    {
                        throw new Exception(StringTable.NW());
                    }
                }
                child.Refresh();
                if (child.PriorityClass != ProcessPriorityClass.Normal)
                {
                    throw new Exception(StringTable.Nw());
                }
                // The child must exit on its own within 6 s.
                if (!child.WaitForExit(6000))
                {
                    throw new Exception(StringTable.NX());
                }
            }
        }

        /// <summary>
        /// Focuses the combo box, opens its list, and fails if the list closes at any point during
        /// about 5.1 s of message pumping. The static AnyDropDownOpen flag must be true while the
        /// list is open and false once it closes.
        /// </summary>
        private static void TestDropDownStaysOpen(StyledComboBox comboBox)
        {
            if (!comboBox.Focus())
            {
                throw new Exception(StringTable.Nx());
            }
            comboBox.DroppedDown = true;
            Application.DoEvents();
            if (!comboBox.DroppedDown)
            {
                throw new Exception(StringTable.NY());
            }
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < 5100)
            {
                Application.DoEvents();
                if (!comboBox.DroppedDown)
                {
                    // The message includes how many milliseconds the list stayed open before
                    // closing.
                    throw new Exception(StringTable.Ny() + stopwatch.ElapsedMilliseconds + StringTable.LoadText661());
                }
                Thread.Sleep(20);
            }
            if (!StyledComboBox.AnyDropDownOpen)
            {
                throw new Exception(StringTable.NZ());
            }
            comboBox.DroppedDown = false;
            Application.DoEvents();
            if (StyledComboBox.AnyDropDownOpen)
            {
                throw new Exception(StringTable.Nz());
            }
        }

        /// <summary>
        /// Runs a journal over a file record and three records whose writes throw, then checks
        /// apply, reopening from disk, external edits, revert and cancellation.
        /// </summary>
        private static void TestFileJournal(string directory)
        {
            string path = Path.Combine(directory, StringTable.LoadText511());
            // The original bytes start with a UTF-8 byte-order mark, so the exact byte comparisons
            // later also show the mark was kept.
            byte[] originalBytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(StringTable.nA())).ToArray();
            File.WriteAllBytes(path, originalBytes);
            // The record carries the whole file as Base64 plus one setting key.
            var fileRecord = GpuEntry.CreateConfigRecord(path, Convert.ToBase64String(originalBytes), new[] { StringTable.MB() });
            var taskRecord = new OptimizationRecord { Kind = StringTable.na(), Name = StringTable.nB(), Before = StringTable.GetCachedString60(), After = StringTable.GetCachedString23() };
            var failedRecord = new OptimizationRecord { Kind = StringTable.nb(), Name = StringTable.nC(), Before = StringTable.GetCachedString60(), After = StringTable.GetCachedString23() };
            var otherRecord = new OptimizationRecord { Kind = StringTable.nb(), Name = StringTable.nc(), Before = StringTable.GetCachedString60(), After = StringTable.GetCachedString23() };
            var messages = new List<string>();
            string journalPath = Path.Combine(directory, StringTable.nD());
            var journal = new RecordJournal(journalPath);
            string taskState = StringTable.GetCachedString60();
            // Records of the file kind read the file's current bytes as Base64, task records read
            // taskState, and everything else reads a fixed string.
            Func<OptimizationRecord, string> readState = entry =>
            {
                if (entry.Kind == StringTable.Xe())
                {
                    return Convert.ToBase64String(File.ReadAllBytes(path));
                }
                return entry.Kind == StringTable.na() ? taskState : StringTable.GetCachedString60();
            };
            Action<OptimizationRecord, string, string> writeState = (entry, before, after) =>
            {
                // Records of the file kind are written atomically. A task record switching to the
                // second state throws OperationCanceledException, because IsUserCancelled(1223) is
                // required to be true at 78. failedRecord throws IOException, and any other record
                // throws InvalidOperationException.
                if (entry.Kind == StringTable.Xe())
                {
                    RecordJournal.WriteAtomically(path, Convert.FromBase64String(after), null);
                    return;
                }
                if (entry.Kind == StringTable.na() && after == StringTable.GetCachedString23() && ElevationHelper.IsUserCancelled(1223))
                {
                    throw new OperationCanceledException(StringTable.akk());
                }
                if (ReferenceEquals(entry, failedRecord))
                {
                    throw new IOException(StringTable.nd());
                }
                throw new InvalidOperationException(StringTable.akL());
            };
            Action<string, int, int> report = (message, done, total) => messages.Add(message);
            // Records run in the order failed, file, task, other. Exactly three progress messages
            // must arrive: the first carries the IOException text and the third a fixed marker.
            // The file must also hold the two expected lines afterwards.
            journal.RunBatch(new[] { failedRecord, fileRecord, taskRecord, otherRecord }, false, () => false, readState, writeState, report, null, null, null);
            if (messages.Count != 3 || !messages[0].Contains(StringTable.nd()) || !messages[2].Contains(StringTable.nE()) || !File.ReadAllText(path).Contains(StringTable.lu()) || !File.ReadAllText(path).Contains(StringTable.lv()))
            {
                throw new Exception(StringTable.ne());
            }
            // A new journal over the same path shows the record was saved to disk. The file is
            // then edited in place and extra text is appended before reverting.
            var reopened = new RecordJournal(journalPath);
            File.WriteAllText(path, File.ReadAllText(path).Replace(StringTable.lu(), StringTable.Mb()) + StringTable.nF());
            messages.Clear();
            reopened.RunBatch(new OptimizationRecord[0], true, () => false, readState, writeState, report, null, null, null);
            // After this revert the journal must still have changes, the file must contain the
            // expected text, and some message must mention the expected marker.
            if (!reopened.HasChanges || !File.ReadAllText(path).Contains(StringTable.nf()) || !messages.Any(text => text.Contains(StringTable.OV())))
            {
                throw new Exception(StringTable.nG());
            }
            // With the file set back to exactly the recorded After bytes, the revert must succeed.
            // The bytes must equal the original, BOM included, and a journal freshly read from
            // disk must report no changes either.
            File.WriteAllBytes(path, Convert.FromBase64String(fileRecord.After));
            reopened.RunBatch(new OptimizationRecord[0], true, () => false, readState, writeState, report, null, null, null);
            if (reopened.HasChanges || !File.ReadAllBytes(path).SequenceEqual(originalBytes) || new RecordJournal(journalPath).HasChanges)
            {
                throw new Exception(StringTable.ng());
            }
            reopened.RunBatch(new[] { fileRecord }, false, () => false, readState, writeState, report, null, null, null);
            // Text is appended after a fresh apply. After the revert the journal must be clear,
            // and the file must still contain both checked strings.
            File.AppendAllText(path, StringTable.nH());
            reopened.RunBatch(new OptimizationRecord[0], true, () => false, readState, writeState, report, null, null, null);
            if (reopened.HasChanges || !File.ReadAllText(path).Contains(StringTable.nh()) || !File.ReadAllText(path).Contains(StringTable.nI()))
            {
                throw new Exception(StringTable.ni());
            }
            File.WriteAllBytes(path, originalBytes);
            // The cancel delegate returns true from the start; the batch must make no change and
            // leave the original bytes in place.
            reopened.RunBatch(new[] { fileRecord }, false, () => true, readState, writeState, report, null, null, null);
            if (reopened.HasChanges || !File.ReadAllBytes(path).SequenceEqual(originalBytes))
            {
                throw new Exception(StringTable.nJ());
            }
        }

        /// <summary>
        /// Simulates state in a dictionary to check that failed records are returned for retry, a
        /// file record is held as pending, and a later revert undoes every applied write.
        /// </summary>
        private static void TestBatchRetry(string directory)
        {
            var values = new Dictionary<string, string> { { StringTable.nj(), StringTable.nK() }, { StringTable.na(), StringTable.nK() }, { StringTable.nk(), StringTable.nL() }, { StringTable.nl(), StringTable.nM() } };
            var firstRecord = new OptimizationRecord { Kind = StringTable.nj(), Target = StringTable.nj(), Name = StringTable.nm(), Before = StringTable.nK(), After = StringTable.me() };
            var taskRecord = new OptimizationRecord { Kind = StringTable.na(), Target = StringTable.na(), Name = StringTable.nB(), Before = StringTable.nK(), After = StringTable.me() };
            var thirdRecord = new OptimizationRecord { Kind = StringTable.nN(), Target = StringTable.nk(), Name = StringTable.GetCachedString226(), Before = StringTable.nL(), After = StringTable.nn() };
            var fourthRecord = new OptimizationRecord { Kind = StringTable.nO(), Target = StringTable.nl(), Name = StringTable.no(), Before = StringTable.nM(), After = StringTable.nP() };
            string content = Convert.ToBase64String(Encoding.UTF8.GetBytes(StringTable.nA()));
            var fileRecord = GpuEntry.CreateConfigRecord(Path.Combine(directory, StringTable.LoadText511()), content, new[] { StringTable.MB() });
            var journal = new RecordJournal(Path.Combine(directory, StringTable.np()));
            OptimizationRecord pending = null;
            bool reject = true;
            int writes = 0;
            // Each target's state lives in the values dictionary keyed by Target.
            Func<OptimizationRecord, string> readState = entry => values[entry.Target];
            Action<OptimizationRecord, string, string> writeState = (entry, before, after) =>
            {
                // A write whose expected before-state differs from the stored value throws
                // InvalidOperationException, like a concurrent-change check.
                if (values[entry.Target] != before)
                {
                    throw new InvalidOperationException(StringTable.akl());
                }
                // While reject is true, the task target fails with ProfileException and one other
                // target fails with IOException. The writes counter counts only successful writes.
                if (reject && entry.Target == StringTable.na())
                {
                    throw new ProfileException(StringTable.Ov());
                }
                if (reject && entry.Target == StringTable.nl())
                {
                    throw new IOException(StringTable.akM());
                }
                values[entry.Target] = after;
                writes++;
            };
            Action<string, int, int> report = (message, done, total) => { };
            // Returns whether a record was pending and clears it, so a second call returns false.
            Func<bool> consumePending = () =>
            {
                bool hadPending = pending != null;
                pending = null;
                return hadPending;
            };
            // Expected: only the first and third records write (2 writes), the file record is
            // handed to the pending callback instead of being written, and Failed lists the task
            // and fourth targets in input order.
            var result = TweakOperations.ApplyRecordsCore(journal, new[] { firstRecord, taskRecord, fileRecord, thirdRecord, fourthRecord }, false, () => false, readState, writeState, () => true, entry => pending = entry, consumePending, report, null);
            if (writes != 2 || !ReferenceEquals(pending, fileRecord) || values[StringTable.nk()] != StringTable.nn()
                || !result.Failed.Select(entry => entry.Target).SequenceEqual(new[] { StringTable.na(), StringTable.nl() }))
            {
                throw new Exception(StringTable.nQ());
            }
            string updatedContent = Convert.ToBase64String(Encoding.UTF8.GetBytes(StringTable.nq()));
            // Moving the file record onto new content must make that content its Before, and its
            // After must decode to text containing the expected line.
            var updated = GpuEntry.MoveOnto(fileRecord, updatedContent);
            if (updated.Before != updatedContent || !Encoding.UTF8.GetString(Convert.FromBase64String(updated.After)).Contains(StringTable.nR()))
            {
                throw new Exception(StringTable.nr());
            }
            bool rejected = false;
            try
            {
                // Moving onto this other content must throw InvalidOperationException.
                GpuEntry.MoveOnto(fileRecord, Convert.ToBase64String(Encoding.UTF8.GetBytes(StringTable.nS())));
            }
            catch (InvalidOperationException)
            {
                rejected = true;
            }
            if (!rejected)
            {
                throw new Exception(StringTable.ns());
            }
            reject = false;
            // With rejection off, only the two failed records are retried: writes goes from 2 to
            // 4, nothing fails, and the task target holds the value it was given.
            var retried = TweakOperations.ApplyRecordsCore(journal, result.Failed, false, () => false, readState, writeState, () => true, entry => pending = entry, consumePending, report, null);
            if (writes != 4 || retried.Failed.Count != 0 || values[StringTable.na()] != StringTable.me())
            {
                throw new Exception(StringTable.nT());
            }
            // The revert undoes all four applied records, taking writes from 4 to 8. Afterwards no
            // changes may remain, nothing may be pending, and the third and fourth targets must
            // hold their original values.
            var reverted = TweakOperations.ApplyRecordsCore(journal, new OptimizationRecord[0], true, () => false, readState, writeState, () => false, entry => pending = entry, consumePending, report, null);
            if (writes != 8 || reverted.HasChanges || pending != null
                || values[StringTable.nk()] != StringTable.nL()
                || values[StringTable.nl()] != StringTable.nM())
            {
                throw new Exception(StringTable.nt());
            }
        }

        /// <summary>
        /// Checks when a recorded tweak may be restored, how a failed restore is reported, checked
        /// config writes, source classification and binary registry values for startup approval.
        /// </summary>
        private static void TestRestoreAndRegistryBinary(string directory)
        {
            var record = new OptimizationRecord { Kind = StringTable.nU(), Target = StringTable.GetCachedString904(), Before = StringTable.GetCachedString38(), After = StringTable.nu() };
            var entry = new TweakGuardEntry { Record = record, Matched = true, Version = StringTable.nV() };
            // Restore is allowed only with the first version argument, which differs from the
            // entry's own version, a current state equal to Before, and both flags true. Changing
            // any one of these must block it.
            if (!TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.GetCachedString38(), true, true) || TweakRestorer.ShouldRestore(entry, StringTable.nV(), StringTable.GetCachedString38(), true, true) || TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.nW(), true, true) || TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.GetCachedString38(), false, true) || TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.GetCachedString38(), true, false))
            {
                throw new Exception(StringTable.nw());
            }
            // An unmatched entry must never be restored, even with the inputs that were accepted
            // above.
            entry.Matched = false;
            if (TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.GetCachedString38(), true, true))
            {
                throw new Exception(StringTable.nX());
            }
            // With Before changed, restore follows the new value: a current state equal to it is
            // allowed and the old one is refused.
            entry.Record.Before = StringTable.nx();
            entry.Matched = true;
            if (!TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.nx(), true, true) || TweakRestorer.ShouldRestore(entry, StringTable.nv(), StringTable.GetCachedString38(), true, true))
            {
                throw new Exception(StringTable.nY());
            }
            var finding = new TweakFinding { Entry = entry, CanRestore = true };
            string stored = StringTable.nx();
            // When the restore action throws, RunRestore must return false, keep CanRestore set,
            // leave stored unchanged and put the expected marker in Status.
            if (TweakRestorer.RunRestore(finding, () => { throw new ProfileException(StringTable.Ov()); }, true) || !finding.CanRestore || stored != StringTable.nx() || !finding.Status.Contains(StringTable.nE()))
            {
                throw new Exception(StringTable.ny());
            }
            // A successful action must return true, clear CanRestore and update stored.
            if (!TweakRestorer.RunRestore(finding, () => stored = StringTable.nu(), true) || finding.CanRestore || stored != StringTable.nu())
            {
                throw new Exception(StringTable.nZ());
            }
            string configDirectory = Path.Combine(directory, StringTable.nz());
            Directory.CreateDirectory(configDirectory);
            string configPath = Path.Combine(configDirectory, StringTable.LoadText511());
            File.WriteAllText(configPath, StringTable.OA());
            var values = new Dictionary<string, string> { { StringTable.MB(), StringTable.Mo() } };
            // Writes one value through ApplyChecked with a check that returns true. The written
            // value, an unrelated original key and an expected line must all be present
            // afterwards.
            ProfileManager.ApplyChecked(configPath, values, () => true);
            var readback = ProfileManager.ReadSettingsFile(configPath);
            if (readback[StringTable.MB()] != StringTable.Mo() || readback[StringTable.lZ()] != StringTable.Oa() || !File.ReadAllText(configPath).Contains(StringTable.nR()))
            {
                throw new Exception(StringTable.OB());
            }
            try
            {
                // The check appends to the file before returning true, so the file changes under
                // the write; this must end in InvalidOperationException.
                ProfileManager.ApplyChecked(configPath, values, () => { File.AppendAllText(configPath, StringTable.Nl()); return true; });
                throw new Exception(StringTable.Ob());
            }
            catch (InvalidOperationException)
            {
            }
            // The key appended by the check must still read its value, so the refused write did
            // not overwrite the file.
            if (ProfileManager.ReadSettingsFile(configPath)[StringTable.Nm()] != StringTable.GetCachedString60())
            {
                throw new Exception(StringTable.OC());
            }
            // Three sources must each map to their own fixed class string.
            if (WizardForm.ClassifySource(StringTable.MB()) != StringTable.Oc() || WizardForm.ClassifySource(StringTable.OD()) != StringTable.Od() || WizardForm.ClassifySource(StringTable.OE()) != StringTable.Oe())
            {
                throw new Exception(StringTable.OF());
            }
            // 12 bytes: byte 0 is 7, bytes 1–3 stay 0, and bytes 4–11 hold the 64-bit value 12345
            // in BitConverter's byte order.
            byte[] rawBytes = new byte[12];
            rawBytes[0] = 7;
            Array.Copy(BitConverter.GetBytes(12345L), 0, rawBytes, 4, 8);
            var stringState = new RegistryState(StringTable.Of(), RegistryValueKind.String);
            var binaryState = new RegistryState(rawBytes, RegistryValueKind.Binary);
            var converted = GpuEntry.ToggleStartupApproval(StringTable.nj(), StringTable.OG(), stringState, binaryState);
            // Toggling must turn the first byte from 7 into 6 and keep the original binary state
            // as Before. A one-byte binary value must yield no record.
            if (converted == null || ((byte[])GpuEntry.ParseState(converted.After).Value)[0] != 6
                || !binaryState.SameAs(GpuEntry.ParseState(converted.Before))
                || GpuEntry.ToggleStartupApproval(StringTable.nj(), StringTable.OG(), stringState, new RegistryState(new byte[] { 7 }, RegistryValueKind.Binary)) != null)
            {
                throw new Exception(StringTable.Og());
            }
            // Toggling the converted state must turn the first byte from 6 back into 7.
            var convertedBack = GpuEntry.ToggleStartupApproval(StringTable.nj(), StringTable.OG(), stringState, GpuEntry.ParseState(converted.After));
            if (convertedBack == null || ((byte[])GpuEntry.ParseState(convertedBack.After).Value)[0] != 7)
            {
                throw new Exception(StringTable.OH());
            }
            // A fresh random subkey under HKEY_CURRENT_USER; finally deletes the whole tree, and
            // passing false means a missing key does not throw.
            string subkey = StringTable.Oh() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
            var hive = Registry.CurrentUser;
            try
            {
                binaryState.Write(hive, subkey, StringTable.OI());
                // Writes the converted state and then the original; reading back must give exactly
                // the original binary state.
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.OI(), binaryState, GpuEntry.ParseState(converted.After));
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.OI(), GpuEntry.ParseState(converted.After), binaryState);
                if (!binaryState.SameAs(RegistryState.Read(hive, subkey, StringTable.OI())))
                {
                    throw new Exception(StringTable.Oi());
                }
            }
            finally
            {
                hive.DeleteSubKeyTree(subkey, false);
            }
        }

        /// <summary>
        /// Moves one registry value through missing, expandable string, DWORD, back to expandable
        /// string, then back to missing. Each change alters the value kind.
        /// </summary>
        private static void TestRegistryKindChanges()
        {
            string subkey = StringTable.OJ() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
            var hive = Registry.CurrentUser;
            try
            {
                // The subkey was just generated, so this read describes a value that does not
                // exist yet and is used as the missing state below.
                var missing = RegistryState.Read(hive, subkey, StringTable.Oj());
                var expandState = new RegistryState(StringTable.OK(), RegistryValueKind.ExpandString);
                var dwordState = new RegistryState(42, RegistryValueKind.DWord);
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.Oj(), missing, expandState);
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.Oj(), expandState, dwordState);
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.Oj(), dwordState, expandState);
                // After the DWORD stage, the value must be back to the expandable string with its
                // kind intact.
                if (!expandState.SameAs(RegistryState.Read(hive, subkey, StringTable.Oj())))
                {
                    throw new Exception(StringTable.Ok());
                }
                // Setting the missing state must delete the value, not write an empty one.
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.Oj(), expandState, missing);
                if (RegistryState.Read(hive, subkey, StringTable.Oj()).Exists)
                {
                    throw new Exception(StringTable.OL());
                }
            }
            finally
            {
                hive.DeleteSubKeyTree(subkey, false);
            }
        }

        /// <summary>
        /// Applies a real catalogue tweak to a test subkey, checks that a stale expected state is
        /// refused, restores the saved state, and round-trips a startup-approval multi-value.
        /// </summary>
        private static void TestRegistryRoundTrip(string directory)
        {
            var tweak = TweakService.GetAllTweaks().Single(candidate => candidate.Id == StringTable.LoadText722());
            var enabled = new RegistryState(tweak.EnabledValue, tweak.Kind);
            var disabled = TweakService.GetDisabledRegistryValue(tweak);
            var missing = new RegistryState(null, RegistryValueKind.None);
            // The disabled value must box to Int32 1 for Equals to match. ResolveAction with null
            // must give Disable when the flag is false and Restore when it is true.
            // SelectRegistryValue with these three arguments must return the missing state.
            if (disabled == null
                || !Equals(disabled.Value, 1)
                || TweakApplier.ResolveAction(null, false) != App2.TweakAction.Disable
                || TweakApplier.ResolveAction(null, true) != App2.TweakAction.Restore
                || !TweakService.SelectRegistryValue(enabled, missing, enabled).SameAs(missing))
            {
                throw new Exception(StringTable.Ol());
            }
            var hive = Registry.CurrentUser;
            string subkey = StringTable.OJ() + Guid.NewGuid().ToString(StringTable.GetCachedString99());
            try
            {
                enabled.Write(hive, subkey, StringTable.OM());
                RegistryState saved = null;
                // The fourth argument is the state the registry is expected to hold. The callback
                // must capture the previous state, equal to enabled, and the registry must now
                // hold disabled.
                TweakService.ApplyRegistryState(hive, subkey, StringTable.OM(), enabled, GpuEntry.Describe(enabled), disabled, null, state => saved = state);
                if (saved == null || !saved.SameAs(enabled) || !disabled.SameAs(RegistryState.Read(hive, subkey, StringTable.OM())))
                {
                    throw new Exception(StringTable.Om());
                }
                bool rejected = false;
                try
                {
                    // The call again expects enabled while the registry holds disabled, so it must
                    // throw InvalidOperationException and leave the registry value unchanged.
                    TweakService.ApplyRegistryState(hive, subkey, StringTable.OM(), enabled, GpuEntry.Describe(enabled), missing, saved, state => { });
                }
                catch (InvalidOperationException)
                {
                    rejected = true;
                }
                if (!rejected || !disabled.SameAs(RegistryState.Read(hive, subkey, StringTable.OM())))
                {
                    throw new Exception(StringTable.ON());
                }
                // Expecting disabled and writing the saved state must bring back the enabled
                // value.
                TweakService.ApplyRegistryState(hive, subkey, StringTable.OM(), disabled, GpuEntry.Describe(disabled), saved, saved, state => { });
                if (!enabled.SameAs(RegistryState.Read(hive, subkey, StringTable.OM())))
                {
                    throw new Exception(StringTable.On());
                }
                var expandState = new RegistryState(StringTable.OO(), RegistryValueKind.ExpandString);
                // With no existing value, the record's Before must be the fixed empty marker, its
                // Identity must parse back to the expandable string, and its After must be a
                // binary value whose first byte is 3.
                var record = GpuEntry.ToggleStartupApproval(StringTable.nj(), StringTable.Oo(), expandState, missing);
                if (record == null || record.Before != StringTable.GetCachedString38() || !expandState.SameAs(GpuEntry.ParseState(record.Identity)) || ((byte[])GpuEntry.ParseState(record.After).Value)[0] != 3)
                {
                    throw new Exception(StringTable.OP());
                }
                var multiState = GpuEntry.ParseState(record.After);
                // Writes the parsed state into a missing value and then sets it back to missing;
                // afterwards the value must not exist.
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.nj(), missing, multiState);
                TweakService.SetRegistryValueSafely(hive, subkey, StringTable.nj(), multiState, missing);
                if (RegistryState.Read(hive, subkey, StringTable.nj()).Exists)
                {
                    throw new Exception(StringTable.Op());
                }
            }
            finally
            {
                hive.DeleteSubKeyTree(subkey, false);
            }
        }
    }
}
