using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Xunit;
using static WindowDriver;

// The crosshair, in-game panel and display jobs, started as a user starts them in the main window
// that TrayApplicationContext opens behind the licence, or through its hotkey handler. The display
// they change is the one the Windows stand-in keeps, read back through the program's own imports.
public class DisplayJobTests
{
    [Fact]
    public void CrosshairPageStyleColourAndSizeReachTheSettingsAndThePreview()
    {
        var settings = new AppSettings();
        WithWindow(settings, window =>
        {
            Open(window, StringTable.LoadText421(), () => All<CrosshairPreview>(window).Any());
            All<StyleButton>(window).First(button => (string)button.Tag == StringTable.CircleStyle()).PerformClick();
            All<Button>(window).First(button => button.AccessibleName == ColorTranslator.ToHtml(Color.Red)).PerformClick();
            Slider2 size = All<Slider2>(window).First(slider => slider.AccessibleName == StringTable.GetCachedString317());
            size.AccessibilityObject.Value = "40";
            size.CommitValue();
            Assert.Equal(new object[] { StringTable.CircleStyle(), Color.Red.ToArgb(), 40 }, new object[] { settings.Style, settings.Color.ToArgb(), settings.Size });
            CrosshairPreview preview = All<CrosshairPreview>(window).Single();
            using (var shown = new Bitmap(preview.Width, preview.Height))
            {
                preview.DrawToBitmap(shown, new Rectangle(Point.Empty, preview.Size));
                int x = preview.Width / 2, y = preview.Height / 2;
                Assert.Equal(Color.Black.ToArgb(), shown.GetPixel(x, y).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(x + 20, y).ToArgb());
            }
        });
    }

    [Fact]
    public void CrosshairToggleOnThePageTurnsTheOverlayOffAndShowsItsState()
    {
        var settings = new AppSettings();
        WithWindow(settings, window =>
        {
            Open(window, StringTable.LoadText421(), () => All<CrosshairPreview>(window).Any());
            All<Button>(window).First(button => button.Text == StringTable.GetCachedString1096()).PerformClick();
            Assert.False(settings.CrosshairEnabled);
            Assert.Contains(StringTable.aJw(), All<Label>(window).Select(label => label.Text));
            Assert.Contains(StringTable.GetCachedString1095(), All<Button>(window).Select(button => button.Text));
        });
    }

    [Fact]
    public void GammaPresetAppliedFromThePageReportsTheControllersStatusAndResetsToNone()
    {
        var settings = new AppSettings { GammaRustOnly = false };
        WithWindow(settings, window =>
        {
            Open(window, StringTable.LoadText422(), () => All<Button>(window).Any(button => button.Tag is GammaPreset));
            ComboBox displays = All<StyledComboBox>(window).Single();
            Commit(displays, 0);
            byte[] original = DisplayRamp();
            GammaPreset preset = GammaPresets.GetImported()[1];
            All<Button>(window).First(button => button.Tag == preset).PerformClick();
            Assert.Equal(preset.Name, settings.GammaProfile);
            Assert.DoesNotContain(StringTable.GetCachedString859(), All<Label>(window).Select(label => label.Text));
            byte[] applied = GammaController.BuildRamp(original, settings);
            Assert.NotEqual(original, applied);
            Assert.Equal(applied, DisplayRamp());
            // The gamma hotkey puts the display back, and a second press applies the preset again.
            Hotkey(window, 0x7D2);
            Assert.Equal(original, DisplayRamp());
            Hotkey(window, 0x7D2);
            Assert.Equal(applied, DisplayRamp());
            All<Button>(window).First(button => button.Text == StringTable.LoadText496()).PerformClick();
            Assert.Equal(StringTable.Lu(), settings.GammaProfile);
            Assert.Equal(original, DisplayRamp());
        });
    }

    [Fact]
    public void InGamePanelFromItsHotkeyAppliesAProfileAndSetsTheCrosshairColour()
    {
        // The display as the gamma page saves it; the default name is hidden text, which names no display.
        var settings = new AppSettings { GammaRustOnly = false, GammaDisplay = Screen.PrimaryScreen.DeviceName };
        WithWindow(settings, window =>
        {
            Hotkey(window, 0x7DA);
            CrosshairOverlayForm panel = Application.OpenForms.OfType<CrosshairOverlayForm>().Single();
            Assert.True(panel.Visible);
            Commit(All<StyledComboBox>(panel).Single(), 2);
            byte[] original = DisplayRamp();
            All<Button>(panel).First(button => button.Text == StringTable.GammaApply()).PerformClick();
            Assert.Equal(GammaPresets.GetImported()[2].Name, settings.GammaProfile);
            Assert.Equal(GammaController.BuildRamp(original, settings), DisplayRamp());
            All<SegmentButton>(panel).First(button => button.Text == StringTable.LoadText421()).PerformClick();
            All<Button>(panel).First(button => button.BackColor.ToArgb() == Color.Magenta.ToArgb()).PerformClick();
            Assert.Equal(Color.Magenta.ToArgb(), settings.Color.ToArgb());
            Hotkey(window, 0x7DA);
            Assert.False(panel.Visible);
        });
    }

    [Fact]
    public void DisplayModeDialogListsTheModesAppliesOneAndRevertsIt()
    {
        WithWindow(new AppSettings(), window =>
        {
            Open(window, StringTable.LoadText422(), () => All<Button>(window).Any(button => button.Tag is GammaPreset));
            DisplayModes.DeviceMode before = DisplayModes.GetCurrentMode(), during = before;
            DisplayModes.ModeEntry chosen = null;
            int listed = 0;
            DateTime end = DateTime.Now.AddSeconds(20);
            using (var answer = new Timer { Interval = 50 })
            {
                // The picker lists the modes and applies another one; its confirmation prompt is
                // answered with Revert once the new mode reads back as current.
                answer.Tick += delegate
                {
                    MessageDialog prompt = Application.OpenForms.OfType<MessageDialog>().FirstOrDefault();
                    Form picker = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == StringTable.GetCachedString788());
                    if (prompt != null)
                    {
                        during = DisplayModes.GetCurrentMode();
                        prompt.DialogResult = DialogResult.Cancel;
                    }
                    else if (picker != null && chosen == null)
                    {
                        ComboBox choices = All<StyledComboBox>(picker).Single();
                        listed = choices.Items.Count;
                        chosen = choices.Items.Cast<DisplayModes.ModeEntry>().First(entry => !DisplayModes.SameMode(entry.Value, before));
                        choices.SelectedItem = chosen;
                        picker.BeginInvoke((Action)(() => All<Button>(picker).First(button => button.Text == StringTable.GetCachedString790()).PerformClick()));
                    }
                    else if (picker != null && (!DisplayModes.SameMode(during, before) || DateTime.Now > end)) picker.Close();
                };
                answer.Start();
                All<Button>(window).First(button => button.Text == StringTable.GetCachedString788()).PerformClick();
            }
            Assert.Equal(DisplayModes.GetAvailableModes().Count, listed);
            Assert.True(listed > 1);
            Assert.True(DisplayModes.SameMode(chosen.Value, during));
            Assert.True(DisplayModes.SameMode(before, DisplayModes.GetCurrentMode()));
            Assert.False(DisplayModes.HasOriginal);
        });
    }

    [Fact]
    public void ColourEffectOfEveryPresetKeepsGreyGrey()
    {
        // The matrix ColorEffect.TryApply sets for each preset at full intensity and colour.
        List<float[]> matrices = GammaPresets.GetImported().Select(preset =>
        {
            int saturation = ColorEffect.ComputeSaturation(new AppSettings { GammaProfile = preset.Name, GammaIntensity = 100, GammaColorMaster = 100 });
            return preset.Calibration.HasTransfer ? preset.Calibration.GetColorMatrix(saturation) : ColorEffect.BuildColorMatrix(saturation);
        }).ToList();
        Assert.Contains(matrices, matrix => !matrix.SequenceEqual(ColorEffect.BuildColorMatrix(0)));
        // A grey (0.5, 0.5, 0.5) with alpha 1 and the homogeneous 1, as a row vector times the 5×5 matrix.
        float[] grey = { 0.5f, 0.5f, 0.5f, 1f, 1f };
        foreach (float[] matrix in matrices)
            for (int column = 0; column < 3; column++)
                Assert.Equal(0.5, Enumerable.Range(0, 5).Sum(row => grey[row] * matrix[row * 5 + column]), 4);
    }

    [Fact]
    public void GammaPresetFileGivesBackThePresetValuesInTheirPlaces()
    {
        var exported = new AppSettings { GammaProfile = StringTable.mt(), GammaBrightness = 30, GammaContrast = 35, GammaGamma = 40, GammaSaturation = 45,
            GammaTemperature = 55, GammaRed = 60, GammaGreen = 65, GammaBlue = 70, GammaIntensity = 80 };
        var imported = new AppSettings();
        GammaPresetFile.CreateFromCatalog(StringTable.mv(), exported).ApplyTo(imported);
        Func<AppSettings, int[]> values = s => new[] { s.GammaBrightness, s.GammaContrast, s.GammaGamma, s.GammaSaturation, s.GammaTemperature, s.GammaRed, s.GammaGreen, s.GammaBlue, s.GammaIntensity };
        Assert.Equal(values(exported), values(imported));
        Assert.Equal(StringTable.mt(), imported.GammaProfile);
    }

    static void Commit(ComboBox box, int index)
    {
        box.SelectedIndex = index;
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
    }

    // The gamma ramp the primary display holds, read through GammaController's own imports.
    static byte[] DisplayRamp()
    {
        const BindingFlags Imported = BindingFlags.NonPublic | BindingFlags.Static;
        IntPtr dc = (IntPtr)typeof(GammaController).GetMethod("CreateDC", Imported).Invoke(null, new object[] { Screen.PrimaryScreen.DeviceName, null, null, IntPtr.Zero });
        byte[] ramp = new byte[256 * 3 * 2];
        Assert.True((bool)typeof(GammaController).GetMethod("GetDeviceGammaRamp", Imported).Invoke(null, new object[] { dc, ramp }));
        NativeMethods.DeleteDC(dc);
        return ramp;
    }

    // The message Windows posts for a registered hotkey (WM_HOTKEY with the hotkey's id).
    static void Hotkey(MainForm window, int id)
    {
        typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(window, new object[] { Message.Create(window.Handle, 0x0312, new IntPtr(id), IntPtr.Zero) });
    }
}
