using System;
using System.IO;

/// Where the launcher keeps its state. Windows: beside the launcher when that
/// folder is writable (portable install). Otherwise, and always on Linux (an
/// AppImage mount is read-only): the per-user data folder ($XDG_DATA_HOME or
/// ~/.local/share on Linux, %LOCALAPPDATA% on Windows), under Outbreak-Launcher.
internal static class BTO_LauncherPaths
{
    private static string _root;

    public static string BaseDir()
    {
        // Trailing separators are trimmed so the report code can compare Root() with BaseDir() as
        // plain strings.
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    internal static string Root()
    {
        // Chosen once per process. The writability probe is not repeated.
        if (_root == null)
            _root = LauncherPlatform.IsWindows && DirIsWritable(BaseDir()) ? BaseDir()
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Outbreak-Launcher");
        return _root;
    }

    private static string Sub(string name)
    {
        string dir = Path.Combine(Root(), name);
        // Created on every call, so callers can write straight into the returned folder.
        Directory.CreateDirectory(dir);
        return dir;
    }

    // launcher.json, installed.json, show.flag
    public static string DataDir() { return Sub("data"); }
    // cas/xx/sha blob store
    public static string CacheDir() { return Sub("cache"); }
    // self-update downloads
    public static string TempDir() { return Sub("temp"); }
    public static string LogsDir() { return Sub("logs"); }

    public static bool DirIsWritable(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            // A uniquely named, empty probe file is written and removed. Any failure reads as not
            // writable.
            string probe = Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, new byte[0]);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
