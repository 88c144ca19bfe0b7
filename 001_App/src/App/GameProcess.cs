using App.Text;

namespace App
{
    internal static class GameProcess
    {
        /// <summary>The game is running: a process with its name exists.</summary>
        internal static bool IsRunning()
        {
            return FileScanner.IsRunning(StringTable.GameProcessName());
        }
    }
}
