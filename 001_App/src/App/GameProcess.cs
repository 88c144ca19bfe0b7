using System.Diagnostics;
using App.Text;

namespace App
{
    internal static class GameProcess
    {
        /// <summary>The game is running: a process with its name exists. Every handle is disposed.</summary>
        internal static bool IsRunning()
        {
            Process[] game = Process.GetProcessesByName(StringTable.GameProcessName());
            foreach (Process listed in game)
                listed.Dispose();
            return game.Length > 0;
        }
    }
}
