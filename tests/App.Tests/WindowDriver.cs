using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;

// Drives the main window as TrayApplicationContext opens it behind the licence, as a user does:
// finds its controls, clicks them and pumps messages until the pages and dialogs fill in.
static class WindowDriver
{
    public static IEnumerable<T> All<T>(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T match) yield return match;
            foreach (T nested in All<T>(child)) yield return nested;
        }
    }

    public static void Click(Control parent, string text) { All<Button>(parent).First(button => button.Text == text).PerformClick(); }

    // Pages and lists fill in after paints and background loads, so messages are pumped until
    // the condition holds (at most 20 s).
    public static void Pump(Func<bool> done)
    {
        for (DateTime end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; System.Threading.Thread.Sleep(10)) Application.DoEvents();
    }

    // The nav button with the caption given.
    public static void Navigate(Control window, string caption) { All<SegmentButton>(window).First(button => button.Text == caption).PerformClick(); }

    // The preferences button: it shows the settings page and its menu.
    public static void OpenPreferences(Control window) { All<Button>(window).First(button => button.AccessibleName == StringTable.LoadText419()).PerformClick(); }

    // Pages are built after their first paint, so after the nav click messages are pumped until built holds.
    public static void Open(Control window, string caption, Func<bool> built)
    {
        Navigate(window, caption);
        Pump(built);
    }

    public static void WithWindow(AppSettings settings, Action<MainForm> job)
    {
        using (var session = new Session(settings))
            job(session.Window);
    }

    // The window as the tray context opens it, with its settings saved in a folder of its own.
    public sealed class Session : IDisposable
    {
        public readonly AppSettings Settings;
        public readonly TrayApplicationContext Tray;
        public readonly MainForm Window;

        public Session(AppSettings settings = null)
        {
            Settings = settings ?? new AppSettings();
            Settings.SaveDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Tray = new TrayApplicationContext(false, Settings);
            Window = Application.OpenForms.OfType<MainForm>().Single();
        }

        // The page a nav button shows, once it holds a control with the text given.
        public ContentPage Open(string nav, string button)
        {
            Navigate(Window, nav);
            return Shown(button);
        }

        // The page an item of the preferences button's menu shows.
        public ContentPage OpenFromMenu(string item, string button)
        {
            OpenPreferences(Window);
            All<Button>(Window).First(entry => entry.Text == item && entry.Visible).PerformClick();
            return Shown(button);
        }

        // The pane a section of the tools page shows.
        public ResultPanel OpenTool(string section)
        {
            Navigate(Window, StringTable.GetCachedString296());
            SegmentButton pill = null;
            Pump(() => (pill = All<SegmentButton>(Window).FirstOrDefault(button => button.Text == section)) != null);
            pill.PerformClick();
            ResultPanel pane = null;
            Pump(() => (pane = All<ResultPanel>(Window).FirstOrDefault(panel => panel.Visible)) != null);
            return pane;
        }

        ContentPage Shown(string button)
        {
            ContentPage page = null;
            Pump(() => (page = All<ContentPage>(Window).FirstOrDefault(candidate => candidate.Visible && All<Control>(candidate).Any(control => control.Text == button))) != null);
            return page;
        }

        // The dialog that open shows is modal, so it is read from a timer until read gives rows,
        // then closed.
        public string[] WhileModal(Action open, Func<Form, string[]> read)
        {
            string[] shown = new string[0];
            DateTime end = DateTime.Now.AddSeconds(20);
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Owner == Window && form.Visible);
                    if (dialog == null) return;
                    shown = read(dialog);
                    if (shown.Length > 0 || DateTime.Now > end) { timer.Stop(); dialog.Close(); }
                };
                timer.Start();
                open();
            }
            return shown;
        }

        public void Dispose() { Tray.Dispose(); }
    }
}
