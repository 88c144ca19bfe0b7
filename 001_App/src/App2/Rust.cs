namespace App2
{
    /// <summary>
    /// Names that belong to Steam and to the game's install layout (registry keys and values,
    /// library files and manifest keys), not to this program's own text.
    /// </summary>
    internal static class Rust
    {
        // Steam's registry entries.
        internal const string SteamPath = @"Software\Valve\Steam";
        internal const string InstallValue = "InstallPath";
        internal const string PathValue = "SteamPath";
        internal const string ExecutableValue = "SteamExe";
        internal const string UriProtocol = @"Software\Classes\steam\Shell\Open\Command";
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 252490";
        // The game folder (…\steamapps\common\<folder>) that Steam records for the uninstaller.
        internal const string UninstallStringValue = "InstallLocation";

        // Steam's folders and files.
        internal const string SteamRoot = "Steam";
        internal const string SteamExecutable = "steam.exe";
        internal const string SteamFolder = "steamapps";
        internal const string SteamConfig = "config";
        internal const string Common = "common";
        internal const string Folders = "libraryfolders.vdf";
        internal const string Manifest = "appmanifest_252490.acf";

        // Keys and tokens of Steam's manifest files.
        internal const string AppState = "AppState";
        internal const string AppId = "appid";
        internal const string Installdir = "installdir";
        internal const string LibraryFolders = "libraryfolders";
        internal const string LibraryPath = "path";
        internal const string OpenBrace = "{";
        internal const string CloseBrace = "}";
        internal const string Directory = "..";

        // The game's own layout.
        internal const string Executable = "RustClient.exe";
        internal const string Config = "cfg";

        // Text file plumbing: a carriage return also ends a line, and temporary files get a suffix.
        internal const string Tab = "\r";
        internal const string Temporary = ".tmp";
    }
}
