using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using App;
using App.Text;
using App2;
using RustCompanion;
using TweakGuard;
using Xunit;
using static WindowDriver;

// The tweak, record and game-mode jobs. Most of them stop in this build at a hidden text or a
// call Mono lacks; what runs here is the timer card's measurement and the rules below.
public class TweakJobTests
{
    [Fact]
    public void TimerCardMeasuresTheTimer()
    {
        string shown = null;
        WithWindow(new AppSettings(), window =>
        {
            OpenPreferences(window);
            Button gameMode = null;
            Pump(() => (gameMode = All<Button>(window).FirstOrDefault(button => button.Text == StringTable.LoadText648() && button.Visible)) != null);
            // The game mode dialog is modal, so the clicks inside it run from a timer.
            DateTime deadline = DateTime.Now.AddSeconds(30);
            bool measured = false;
            var user = new Timer { Interval = 100 };
            user.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Owner == window && form.Text == StringTable.LoadText666());
                MessageDialog result = Application.OpenForms.OfType<MessageDialog>().FirstOrDefault(form => dialog != null && form.Owner == dialog);
                if (result != null) { shown = All<RichTextBox>(result).Single().Text; result.Close(); }
                else if (dialog != null && !measured) { measured = true; All<Button>(dialog).Single(button => button.Text == StringTable.LoadText687()).PerformClick(); }
                else if (dialog != null && (shown != null || DateTime.Now > deadline)) { user.Stop(); dialog.Close(); }
            };
            user.Start();
            gameMode.PerformClick();
            user.Dispose();
        });
        Assert.NotNull(shown);
        Assert.StartsWith(StringTable.MeasureResultPrefix(), shown);
        Assert.EndsWith(StringTable.MeasureResultSuffix(), shown);
    }

    [Fact]
    public void RollbackUndoesTheJournalNewestFirst()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            // Two changes of one value: 0 to 1, then 1 to 2. Only the newest-first order brings it back to 0.
            var records = new List<OptimizationRecord>
            {
                new OptimizationRecord { Kind = StringTable.na(), Target = "value", Name = "first", Before = "0", After = "1" },
                new OptimizationRecord { Kind = StringTable.na(), Target = "value", Name = "second", Before = "1", After = "2" }
            };
            using (FileStream file = File.Create(path)) new XmlSerializer(typeof(List<OptimizationRecord>)).Serialize(file, records);
            string value = "2";
            var written = new List<string>();
            new RecordJournal(path).RunBatch(new OptimizationRecord[0], true, () => false, record => value,
                (record, before, after) => { value = after; written.Add(record.Name); }, (text, done, total) => { });
            Assert.Equal(new[] { "second", "first" }, written);
            Assert.Equal("0", value);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ValueThatDriftedBackAfterAnUpdateIsRestored()
    {
        var entry = new TweakGuardEntry { Record = new OptimizationRecord { Before = "0", After = "1" }, Version = "10", Matched = true };
        // An update put the original back: restored. A value of the user's own, or a change
        // without an update, is left alone.
        Assert.True(TweakRestorer.ShouldRestore(entry, "11", "0", true, true));
        Assert.False(TweakRestorer.ShouldRestore(entry, "11", "2", true, true));
        Assert.False(TweakRestorer.ShouldRestore(entry, "10", "0", true, true));
    }

    [Fact]
    public void TweakNotAvailableHereIsRefused()
    {
        var tweak = new SettingDefinition { Id = "t", Name = "t", Available = false, UnavailableReason = StringTable.GetCachedString1952() };
        TweakOutcome outcome = TweakApplier.ApplyTweak(tweak, new RecordJournal(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), TweakAction.Disable);
        Assert.Null(outcome.Record);
        Assert.Equal(tweak.UnavailableReason, outcome.Reason);
        using (var channel = new ElevatedChannel())
            Assert.Equal(tweak.UnavailableReason, Assert.Throws<InvalidOperationException>(() => TweakOperations.ExecuteRequest(outcome, channel)).Message);
    }

    [Fact]
    public void ProgramLoweredWhileTheGameRunsIsPutBack()
    {
        using (Process other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        using (var lowered = new BackgroundPriorityManager.LoweredProcess(other.Id, other.ProcessName))
            try
            {
                Assert.False(lowered.TryLower(null, new[] { other.ProcessName }));
                Assert.True(lowered.TryLower(null, null));
                other.Refresh();
                Assert.Equal(ProcessPriorityClass.BelowNormal, other.PriorityClass);
                Assert.True(lowered.TryRestore());
                other.Refresh();
                Assert.Equal(ProcessPriorityClass.Normal, other.PriorityClass);
            }
            finally { other.Kill(); }
    }
}
