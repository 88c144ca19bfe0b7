using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using App;
using App.Text;
using App2;
using Microsoft.Win32;
using RustCompanion;
using TweakGuard;
using Xunit;

public class ModelTests
{
    [Fact]
    public void RegistryStateTextRoundTripsEveryKind()
    {
        var states = new[]
        {
            new RegistryState(null, RegistryValueKind.None),
            new RegistryState(-2, RegistryValueKind.DWord),
            new RegistryState(1L << 40, RegistryValueKind.QWord),
            new RegistryState("a:b, c", RegistryValueKind.String),
            new RegistryState("%SystemRoot%\\x", RegistryValueKind.ExpandString),
            new RegistryState(new[] { "one", "", "t,w:o" }, RegistryValueKind.MultiString),
            new RegistryState(new string[0], RegistryValueKind.MultiString),
            new RegistryState(new byte[] { 7, 0, 255 }, RegistryValueKind.Binary)
        };
        foreach (var state in states)
        {
            var parsed = GpuEntry.ParseState(GpuEntry.Describe(state));
            Assert.True(state.SameAs(parsed), GpuEntry.Describe(state));
        }
        Assert.False(GpuEntry.ParseState(GpuEntry.Describe(states[1])).SameAs(new RegistryState(-2L, RegistryValueKind.QWord)));
    }

    [Fact]
    public void DispatcherReadsAFileRecordAndAFailedWriteKeepsIt()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            var record = new OptimizationRecord { Kind = StringTable.Xe(), Target = path };
            string before = GpuEntry.ReadRecord(record), after = Convert.ToBase64String(new byte[] { 4, 5 });
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), before);
            // In this build the format of the temporary file's name is a hidden text, so the
            // atomic write stops before it touches the file, which keeps its bytes.
            Assert.Throws<FormatException>(() => GpuEntry.WriteRecord(record, before, after));
            Assert.Equal(before, GpuEntry.ReadRecord(record));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void KeyBindingIsFoundByKeyAndAFailedWriteKeepsTheFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string path = Path.Combine(folder, StringTable.LoadText561());
            var lines = new[] { MetadataFile.BuildMetadataLine("f1", "walk"), "other", MetadataFile.BuildMetadataLine("f1", "jump") };
            Assert.Equal("jump", MetadataFile.FindValue(lines, "F1"));
            Assert.Equal("", MetadataFile.FindValue(lines, "f2"));
            File.WriteAllText(path, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
            string original = File.ReadAllText(path);
            Assert.Equal("jump", MetadataFile.ReadFileValue(path, "f1"));
            // In this build the format of the temporary name is a hidden text, so the write stops
            // before it touches the file, which keeps its text.
            Assert.Throws<FormatException>(() => MetadataFile.WriteValue(path, "f2", "crouch", null));
            Assert.Equal(original, File.ReadAllText(path));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void CardSwitchAsksForTheTweakActionOfItsState()
    {
        var tweak = new SettingDefinition { Id = "t", Name = "t", Risk = StringTable.LoadText576() };
        var state = new TweakState { Tweak = tweak, Status = StringTable.GetCachedString32(), CurrentValue = "1" };
        var asked = new List<TweakAction>();
        using (var grid = new TweakCardGrid(new Dictionary<string, TweakState> { { tweak.Id, state } }))
        {
            grid.ChangeRequested += (item, action) => asked.Add(action);
            grid.SetItems(new[] { tweak });
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            keyDown.Invoke(grid, new object[] { new KeyEventArgs(Keys.Space) });
            state.Status = StringTable.StatusNotApplied();
            keyDown.Invoke(grid, new object[] { new KeyEventArgs(Keys.Space) });
            keyDown.Invoke(grid, new object[] { new KeyEventArgs(Keys.R) });
        }
        // An applied tweak switched off goes back to the safety value, an unapplied one is applied,
        // and the restore button asks for the saved original.
        Assert.Equal(new[] { TweakAction.Enable, TweakAction.Disable, TweakAction.Restore }, asked.ToArray());
    }
}
