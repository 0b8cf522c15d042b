/*
 * Finds the launcher's installation root and maps a game to its executable and working folders.
 */
namespace Outbreak.Launcher;

public static class AppLayout {
    public static bool Packaged(string root) => File.Exists(Path.Combine(root, "distribution.json"));
    public static string FindRoot(string start) {
        // Walks upward from start to the filesystem root. Because && binds tighter than ||, a
        // folder matches if it has distribution.json, or if it has both a recomp folder and
        // CMakeLists.txt.
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            if (Packaged(dir.FullName) || Directory.Exists(Path.Combine(dir.FullName, "recomp")) &&
                File.Exists(Path.Combine(dir.FullName, "CMakeLists.txt")))
                return Path.TrimEndingDirectorySeparator(dir.FullName);
        throw new DirectoryNotFoundException("The launcher installation is incomplete. Extract the complete release archive to a folder.");
    }
    public static string Native(string root, string game) => PlatformPaths.GameExecutable(root, game);
    /// <summary>
    /// Built from Settings.Home, not root; for example, game "x" gives Home/play/x.
    /// </summary>
    public static string Work(string root, string game) => Path.Combine(Settings.Home, "play", game);
}
public record StorageProgress(long Copied, long Total, string File);
