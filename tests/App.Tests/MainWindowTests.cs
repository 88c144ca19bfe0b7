using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Xunit;
using static WindowDriver;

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
        string[] shown = ShowPage(window => Navigate(window, StringTable.LoadText421()), page => All<StyleButton>(page).Select(button => (string)button.Tag));
        Assert.Equal(CrosshairOverlay.Styles, shown);
    }

    [Fact]
    public void GammaPageShowsThePresets()
    {
        string[] shown = ShowPage(window => Navigate(window, StringTable.LoadText422()), page => All<Button>(page).Select(button => button.Tag).OfType<GammaPreset>().Select(preset => preset.Name));
        Assert.Equal(GammaPresets.GetImported().Select(preset => preset.Name), shown);
    }

    [Fact]
    public void ToolsPageListsTheCleanupCategories()
    {
        string[] shown = ShowPage(window => Navigate(window, StringTable.GetCachedString296()), page => All<ListView>(page).SelectMany(list => list.Items.Cast<ListViewItem>()).Select(item => item.Text));
        Assert.Equal(FileScanner.Categories.Select(category => category.Name), shown);
    }

    [Fact]
    public void SettingsPageShowsTheSavedHotkeysAsRegistered()
    {
        var settings = new AppSettings { OverlayKey = (int)Keys.F6, FullPanelKey = (int)Keys.F7, InteractionKey = (int)Keys.F9, GammaKey = (int)Keys.F5 };
        Action<MainForm> preferences = window => OpenPreferences(window);
        string[] shown = ShowPage(preferences, page => All<ComboBox>(page).Select(box => box.Text)
            .Concat(All<Label>(page).Select(label => label.Text).Where(text => text == StringTable.LoadText646() || text == StringTable.LoadText647())), settings);
        Assert.Equal(new[] { "F6", "F7", "F9", "F5", StringTable.LoadText647() }, shown);
    }

    // Pages are built after their first paint, so messages are pumped until the page shows rows.
    static string[] ShowPage(Action<MainForm> open, Func<ContentPage, IEnumerable<string>> rows, AppSettings settings = null)
    {
        using (var session = new Session(settings))
        {
            open?.Invoke(session.Window);
            string[] shown = new string[0];
            Pump(() =>
            {
                ContentPage page = All<ContentPage>(session.Window).FirstOrDefault(candidate => candidate.Visible);
                if (page != null) shown = rows(page).ToArray();
                return shown.Length > 0;
            });
            return shown;
        }
    }
}
