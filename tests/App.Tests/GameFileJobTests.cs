using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Xunit;
using static WindowDriver;

// The game-file jobs, opened in the main window as TrayApplicationContext builds it behind the
// licence. No installation is ever found on Linux through the registry (Install normalises a path
// twice, and an absolute Linux path fails its drive-letter form), so every job that reads or
// writes the game's settings or keys file has no test; neither have apply (hidden settings pattern), restore (hidden
// Guid format of the atomic write), import and export (hidden file-dialog filter). What runs is
// below.
public class GameFileJobTests
{
    [Fact]
    public void LibraryScanReadsSteamsManifestsWithTheirWhitespace()
    {
        string working = Environment.CurrentDirectory, folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
        try
        {
            // Drive-letter roots, as Steam records them; Mono resolves them under the working folder.
            string steam = Path.GetFullPath("C:/Steam"), games = Path.Combine(Path.GetFullPath("C:/Games"), Rust.SteamFolder);
            string game = Path.Combine(games, Rust.Common, "RustGame");
            Directory.CreateDirectory(Path.Combine(steam, Rust.SteamFolder));
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, Rust.Executable), "");
            File.WriteAllText(Path.Combine(steam, Rust.SteamFolder, Rust.Folders), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"C:/Games\"\n\t}\n}\n");
            File.WriteAllText(Path.Combine(games, Rust.Manifest), "\"AppState\"\r\n{\r\n\t\"appid\"\t\t\"252490\"\r\n\t\"installdir\"\t\t\"RustGame\"\r\n}\r\n");
            Assert.Equal(new[] { game }, Install.ScanForInstalls(new[] { "C:/Steam" }).Select(install => install.Folder));
        }
        finally { Environment.CurrentDirectory = working; }
    }

    [Fact]
    public void ProfilesPageComparesTwoProfiles()
    {
        using (var session = new Session())
        {
            ContentPage page = session.Open(StringTable.LoadText423(), StringTable.LoadText505());
            string[] rows = session.WhileModal(() => Click(page, StringTable.LoadText505()), dialog => All<TextBox>(dialog).Single().Lines);
            MetadataRecord[] shown = ProfileManager.GetBuiltInProfiles().Where(profile => profile.Available).Take(2).ToArray();
            Func<MetadataRecord, string, string> value = (profile, key) => profile.Values.ContainsKey(key) ? profile.Values[key] : StringTable.Tu();
            Assert.Equal(shown[0].Values.Keys.Union(shown[1].Values.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(key => key)
                .Select(key => key + StringTable.aLX() + value(shown[0], key) + StringTable.aLx() + value(shown[1], key)), rows);
        }
    }

    [Fact]
    public void LaunchOptionsBuilderJoinsTheCheckedArguments()
    {
        using (var session = new Session())
        {
            ContentPage page = session.Open(StringTable.LoadText423(), StringTable.LoadText509());
            string[] line = session.WhileModal(() => Click(page, StringTable.LoadText509()), dialog =>
            {
                CheckedListBox rows = All<CheckedListBox>(dialog).Single();
                rows.SetItemChecked(0, true);
                rows.SetItemChecked(2, true);
                return All<TextBox>(dialog).Where(box => !box.Multiline).Select(box => box.Text).ToArray();
            });
            Assert.Equal(CommandLineBuilder.Arguments[0].Key + StringTable.ArgumentSeparator() + CommandLineBuilder.Arguments[2].Key, line.Single());
        }
    }

    [Fact]
    public void KeyBindingsPageFindsABindingByItsName()
    {
        using (var session = new Session())
        {
            ContentPage page = session.Open(StringTable.LoadText424(), StringTable.LoadText550());
            CommandEntry wanted = CommandCatalog.CreateCatalog()[5];
            All<TextBox>(page).Single(box => box.AccessibleName == StringTable.LoadText548()).Text = wanted.Name;
            Assert.Equal(new[] { wanted.Name }, All<Control>(page).Where(card => card.Visible && card is App.Layout.RowLayoutPanel).Select(card => card.AccessibleName));
        }
    }

    [Fact]
    public void MalformedBindingIsRefused()
    {
        using (var session = new Session())
        {
            ContentPage page = session.Open(StringTable.LoadText424(), StringTable.LoadText550());
            string[] refusal = session.WhileModal(() => Click(page, StringTable.LoadText550()), edit =>
            {
                MessageDialog shown = Application.OpenForms.OfType<MessageDialog>().FirstOrDefault(dialog => dialog.Owner == edit);
                if (shown != null) { string text = All<RichTextBox>(shown).Single().Text; shown.Close(); return new[] { text }; }
                List<TextBox> boxes = All<TextBox>(edit).ToList();
                if (boxes[0].Text.Length > 0) return new string[0];
                boxes[0].Text = "F 5";
                boxes[1].Text = "bind";
                Button copy = All<Button>(edit).Single(button => button.Text == StringTable.LoadText559());
                copy.BeginInvoke((MethodInvoker)copy.PerformClick);
                return new string[0];
            });
            Assert.Equal(new[] { StringTable.XA() }, refusal);
        }
    }

    [Fact]
    public void NameGeneratorGivesANameFromItsList()
    {
        using (var session = new Session())
        {
            ContentPage page = session.OpenFromMenu(StringTable.LoadText431(), StringTable.LoadText601());
            Click(page, StringTable.LoadText601());
            Assert.Equal(RandomLinePicker.PickRandom(StringTable.LoadText597()), All<TextBox>(page).Single(box => box.ReadOnly).Text);
        }
    }

    [Fact]
    public void LogPageShowsTheNewestLinesFirst()
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadText606(), StringTable.LoadText607());
        string older = "older " + Guid.NewGuid().ToString("N"), newer = "newer " + Guid.NewGuid().ToString("N");
        bool existed = File.Exists(log);
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.AppendAllLines(log, new[] { older, newer });
        try
        {
            using (var session = new Session())
            {
                ContentPage page = session.OpenFromMenu(StringTable.LoadText432(), StringTable.LoadText432());
                TextBox shown = null;
                Pump(() => (shown = All<TextBox>(page).FirstOrDefault()) != null && shown.Text.Contains(older));
                Assert.True(shown.Text.IndexOf(newer) < shown.Text.IndexOf(older));
            }
        }
        finally { if (existed) File.WriteAllLines(log, File.ReadAllLines(log).Where(line => line != older && line != newer)); else File.Delete(log); }
    }
}
