using System.Diagnostics;
using System.IO;
using App2;
using Xunit;

// Each test starts the built program (beside the test assembly, with its .exe.config and
// libwinapi.so) in one command-line mode, as its callers do, and reads the exit code. The flags
// are the accessors' names in this build.
public class StartModeTests
{
    [Fact]
    public void ElevationProbeAnswersWithTheProcessElevation()
    {
        Assert.Equal(ElevationHelper.IsElevated ? 0 : 5, Run("GetCachedString1076"));
    }

    [Fact]
    public void StopWithNoRunningCopyExitsZero()
    {
        Assert.Equal(0, Run("GetCachedString1084"));
    }

    [Fact]
    public void BrokerRefusesAPipeIdThatIsNoGuid()
    {
        Assert.Equal(5, Run("GetCachedString1078 S-1-5-21-1 pipe"));
    }

    [Fact]
    public void TweakSelectionRefusesAnUnknownOperation()
    {
        // -1, as the exit status of a Linux process.
        Assert.Equal(255, Run("GetCachedString1077 operation 1"));
    }

    static int Run(string arguments)
    {
        string exe = typeof(App.Program).Assembly.Location;
        using (Process child = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }))
        {
            Assert.True(child.WaitForExit(60000));
            return child.ExitCode;
        }
    }
}
