using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Microsoft.Win32;
using Xunit;
using static WindowDriver;

// The dashboard, tools, settings and tray jobs, opened in the main window as TrayApplicationContext
// builds it behind the licence. Jobs that stop here at a hidden text or a call Mono lacks (score,
// reports, restore points, startup entries, drivers, task list, capture, capture import) have no
// test; the rules below are the parts of them that really run.
public class ToolsJobTests
{
    [Fact]
    public void DashboardShowsTheLiveProcessCount()
    {
        using (var session = new Session())
        {
            Label processes = null;
            Pump(() => (processes = All<Label>(session.Window).FirstOrDefault(label => label.Tag is Label caption && caption.Text == StringTable.LoadText467())) != null
                && int.TryParse(processes.Text, out int count) && count > 0);
            Assert.True(int.Parse(processes.Text) > 0);
        }
    }

    [Fact]
    public void CleanupPlansOnlyTheOldFilesOfTheChosenCategory()
    {
        using (var session = new Session())
        {
            string folder = Path.Combine(session.Settings.DataDirectory, StringTable.GetCachedString147());
            Directory.CreateDirectory(folder);
            string old = Write(folder, "old" + StringTable.GetCachedString165(), -8);
            Write(folder, "recent" + StringTable.GetCachedString165(), 0); Write(folder, "other.txt", -8);
            ResultPanel pane = session.OpenTool(StringTable.GetCachedString299());
            Click(pane, StringTable.GetCachedString310());
            Pump(() => pane.Actions.Enabled && pane.Status.Text.StartsWith(StringTable.PlanStatusPrefix()));
            Assert.DoesNotContain(old, pane.Detail.Text);
            foreach (ListViewItem row in pane.List.Items) row.Checked = ReferenceEquals(row.Tag, FileScanner.Categories[2]);
            Click(pane, StringTable.GetCachedString310());
            Pump(() => pane.Actions.Enabled && pane.Status.Text.StartsWith(StringTable.PlanStatusPrefix()));
            Assert.StartsWith(StringTable.PlanStatusPrefix() + 1 + StringTable.PlanRecycleLabel(), pane.Status.Text);
            Assert.EndsWith(old, pane.Detail.Text);
        }
    }

    [Fact]
    public void InstalledProgramsListTheRegisteredPrograms()
    {
        string key = StringTable.GetCachedString78() + "\\" + Guid.NewGuid().ToString("N");
        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(key)) entry.SetValue(StringTable.GetCachedString80(), "Listed program");
        try
        {
            using (var session = new Session())
            {
                ResultPanel pane = session.OpenTool(StringTable.GetCachedString299());
                string[] shown = session.WhileModal(() => Click(pane, StringTable.GetCachedString311()),
                    dialog => All<ListView>(dialog).SelectMany(list => list.Items.Cast<ListViewItem>()).Select(row => row.Text).ToArray());
                Assert.Contains("Listed program", shown);
            }
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void RestorePointsNoteButtonShowsItsNote()
    {
        using (var session = new Session())
        {
            ResultPanel pane = session.OpenTool(StringTable.GetCachedString300());
            Pump(() => pane.Actions.Enabled);
            string[] shown = session.WhileModal(() => Click(pane, StringTable.GetCachedString329()),
                dialog => All<RichTextBox>(dialog).Select(box => box.Text).Concat(new[] { dialog.Text }).ToArray());
            Assert.Equal(new[] { StringTable.RestoreNote(), StringTable.GetCachedString329() }, shown);
        }
    }

    [Fact]
    public void ActivityLogListsTheRecordsOfItsFile()
    {
        using (var session = new Session())
        {
            Directory.CreateDirectory(session.Settings.DataDirectory);
            File.WriteAllText(Path.Combine(session.Settings.DataDirectory, StringTable.GetCachedString63()), "when\tarea\ttarget\tresult" + Environment.NewLine);
            ResultPanel pane = session.OpenTool(StringTable.GetCachedString304());
            Pump(() => pane.List.Items.Count > 0);
            Assert.Equal(new[] { "when", "area", "target", "result" }, pane.List.Items.Cast<ListViewItem>().Single().SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text));
        }
    }

    [Fact]
    public void SettingsPageStoresTheChangedOptions()
    {
        using (var session = new Session())
        {
            OpenPreferences(session.Window);
            ContentPage page = null;
            Pump(() => (page = All<ContentPage>(session.Window).FirstOrDefault(candidate => candidate.Visible && All<ComboBox>(candidate).Any())) != null);
            All<ComboBox>(page).Last().SelectedItem = Keys.F3;
            Check(page, StringTable.LoadText642(), true);
            Check(page, StringTable.LoadText643(), false);
            Check(page, StringTable.LoadText636(), true);
            All<TextBox>(page).Single(box => box.Text == session.Settings.BackgroundExclusions).Text = "other.exe";
            session.Window.ValidateChildren();
            Assert.Equal((int)Keys.F3, session.Settings.GammaKey);
            Assert.True(session.Settings.StartMinimized && !session.Settings.CloseToTray && session.Settings.EconomicalInterface);
            Assert.Equal("other.exe", session.Settings.BackgroundExclusions);
            string[] saved = File.ReadAllLines(Path.Combine(session.Settings.DataDirectory, StringTable.GetCachedString1098()));
            Assert.Subset(new HashSet<string>(saved), new HashSet<string> { StringTable.GetCachedString1183() + (int)Keys.F3, StringTable.GetCachedString1151() + true,
                StringTable.GetCachedString1154() + false, StringTable.GetCachedString1168() + true, StringTable.GetCachedString1163() + "other.exe" });
        }
    }

    [Fact]
    public void TrayMenuTogglesTheCrosshairAndExitSavesTheSettings()
    {
        using (var session = new Session())
        {
            var menu = (ContextMenuStrip)typeof(TrayApplicationContext).GetField("trayMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session.Tray);
            string file = Path.Combine(session.Settings.DataDirectory, StringTable.GetCachedString1098());
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == StringTable.GetCachedString1096()).PerformClick();
            Assert.False(session.Settings.CrosshairEnabled);
            File.Delete(file);
            bool ended = false;
            session.Tray.ThreadExit += delegate { ended = true; };
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == StringTable.GetCachedString1094()).PerformClick();
            Pump(() => ended);
            Assert.True(session.Window.IsDisposed);
            Assert.Contains(StringTable.GetCachedString1157() + false, File.ReadAllLines(file));
        }
    }

    [Fact]
    public void CaptureFileGivesTheFrameTimesOfTheGamesLargestSeries()
    {
        string path = Path.GetTempFileName(), d = StringTable.Le();
        File.WriteAllLines(path, new[]
        {
            string.Join(d, StringTable.abw(), StringTable.abX(), StringTable.abx(), StringTable.abY()),
            string.Join(d, StringTable.XF(), "0", "7", "16.5"), string.Join(d, StringTable.XF(), "0", "7", "0"), string.Join(d, StringTable.XF(), "0", "7", "70000"),
            string.Join(d, "other.exe", "0", "7", "5"), string.Join(d, StringTable.XF(), "0", "7", "17.25"), string.Join(d, StringTable.XF(), "0", "9", "40")
        });
        try { Assert.Equal(new[] { 16.5, 17.25 }, SampleHistory.ParseSamples(path, "run").Frames); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void StartWithTheSystemWritesAndRemovesTheRunValue()
    {
        Func<string, string> constant = name => (string)typeof(StartupRegistration).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        string run = constant("RunKey"), entry = constant("Entry");
        Assert.False(StartupRegistration.IsEnabled());
        try
        {
            StartupRegistration.SetEnabled(true);
            Assert.Equal(StringTable.StartupCommandPrefix() + Application.ExecutablePath + StringTable.StartupCommandSuffix(), Registry.CurrentUser.OpenSubKey(run).GetValue(entry));
            Assert.True(StartupRegistration.IsEnabled());
        }
        finally { StartupRegistration.SetEnabled(false); }
        Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue(entry));
    }

    static string Write(string folder, string name, int days)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, name);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(days));
        return path;
    }

    static void Check(Control parent, string text, bool value) { All<CheckBox>(parent).First(box => box.Text == text && box.Visible).Checked = value; }
}
