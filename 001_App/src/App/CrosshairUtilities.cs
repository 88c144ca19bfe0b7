/*
 * Helpers that build a crosshair image path from a base string and clear stored state for a path.
 */
using System;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    static class CrosshairUtilities
    {
        public static string ResolveImagePath(string current)
        {
            if (!String.IsNullOrEmpty(current))
            {
                return current + StringTable.ImagePathSuffix();
            }
            return StringTable.GetCachedString38();
        }

        /// <summary>
        /// Restores the path from its sidecar using a table string, then removes its TweakStore
        /// records.
        /// </summary>
        public static void RecordEvent(string path)
        {
            FileHelper.RestoreFromSidecar(path, StringTable.LoadText511());
            TweakStore.RemovePathRecords(path);
        }
    }
}
