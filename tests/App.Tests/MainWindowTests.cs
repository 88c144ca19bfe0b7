using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Xunit;

// Each test opens the main window as TrayApplicationContext builds it once the licence is
// unlocked, goes to one page as a user does, and reads the rows that page shows.
public class MainWindowTests
{
    [Fact]
    public void DashboardShowsTheHardwareRows()
    {
        string[] shown = ShowPage(null, page => All<Label>(page).Select(label => label.Text));
        Assert.Subset(new HashSet<string>(shown), new HashSet<string> { StringTable.LoadText446(), StringTable.LoadText447(), StringTable.GetCachedString216(),
            StringTable.LoadText448(), StringTable.LoadText449(), StringTable.GetCachedString219(), StringTable.LoadText450() });
    }

    [Fact]
    public void CrosshairPageShowsOneButtonPerStyle()
    {
        string[] shown = ShowPage(Navigate(StringTable.LoadText421()), page => All<StyleButton>(page).Select(button => (string)button.Tag));
        Assert.Equal(CrosshairOverlay.Styles, shown);
    }

    [Fact]
    public void GammaPageShowsThePresets()
    {
        string[] shown = ShowPage(Navigate(StringTable.LoadText422()), page => All<Button>(page).Select(button => button.Tag).OfType<GammaPreset>().Select(preset => preset.Name));
        Assert.Equal(GammaPresets.GetImported().Select(preset => preset.Name), shown);
    }

    [Fact]
    public void ToolsPageListsTheCleanupCategories()
    {
        string[] shown = ShowPage(Navigate(StringTable.GetCachedString296()), page => All<ListView>(page).SelectMany(list => list.Items.Cast<ListViewItem>()).Select(item => item.Text));
        Assert.Equal(FileScanner.Categories.Select(category => category.Name), shown);
    }

    [Fact]
    public void SettingsPageShowsTheSavedHotkeys()
    {
        var settings = new AppSettings { OverlayKey = (int)Keys.F6, FullPanelKey = (int)Keys.F7, InteractionKey = (int)Keys.F9, GammaKey = (int)Keys.F5 };
        Action<MainForm> preferences = window => All<Button>(window).First(button => button.AccessibleName == StringTable.LoadText419()).PerformClick();
        string[] shown = ShowPage(preferences, page => All<ComboBox>(page).Select(box => box.Text), settings);
        Assert.Equal(new[] { "F6", "F7", "F9", "F5" }, shown);
    }

    static Action<MainForm> Navigate(string caption)
    {
        return window => All<SegmentButton>(window).First(button => button.Text == caption).PerformClick();
    }

    // Pages are built after their first paint, so messages are pumped until the page shows rows.
    static string[] ShowPage(Action<MainForm> open, Func<ContentPage, IEnumerable<string>> rows, AppSettings settings = null)
    {
        settings = settings ?? new AppSettings();
        settings.SaveDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using (new TrayApplicationContext(false, settings))
        {
            MainForm window = Application.OpenForms.OfType<MainForm>().Single();
            open?.Invoke(window);
            string[] shown = new string[0];
            for (DateTime end = DateTime.Now.AddSeconds(20); shown.Length == 0 && DateTime.Now < end; System.Threading.Thread.Sleep(10))
            {
                Application.DoEvents();
                ContentPage page = All<ContentPage>(window).FirstOrDefault(candidate => candidate.Visible);
                if (page != null) shown = rows(page).ToArray();
            }
            return shown;
        }
    }

    static IEnumerable<T> All<T>(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T match) yield return match;
            foreach (T nested in All<T>(child)) yield return nested;
        }
    }
}
