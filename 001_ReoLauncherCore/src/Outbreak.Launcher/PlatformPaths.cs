/*
 * Works out where the launcher and game live on each OS: platform and runtime identifiers, the
 * native build folder, the per-user data directory, the project root and the game executable.
 * GameExecutable ties these together. Packaged Windows installs go to LocalGameBuild. Otherwise
 * the JSON build record from NativeRecord is checked first, and the conventional build path under
 * the root is the fallback. NativeRecord reads only the first record file that exists and resolves
 * its relative path entries against that file's directory.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Outbreak.Launcher;

public static class PlatformPaths
{
    public static string Platform => OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
    /// <summary>
    /// For example, a 64-bit Intel Linux process gives "linux-x64", because the architecture enum
    /// name is lowercased.
    /// </summary>
    public static string RuntimeId => Platform + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    public static string BuildFolder => OperatingSystem.IsWindows() ? "build-ninja" : OperatingSystem.IsMacOS() ? "build-macos" : "build-" + Platform;

    public static string DataHome(string root)
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(root, "data");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", "Application Support", "OutbreakRecomp");
        // When XDG_DATA_HOME is unset this becomes ~/.local/share/OutbreakRecomp.
        return Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.Combine(home, ".local", "share"), "OutbreakRecomp");
    }

    public static string FindRoot(string start)
    {
        // Walks upward from start, so the nearest ancestor holding any one of the three marker
        // files wins.
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "native-build.json")) ||
                File.Exists(Path.Combine(dir.FullName, "CMakeLists.txt")) ||
                File.Exists(Path.Combine(dir.FullName, "distribution.json")))
                return dir.FullName;
        // When no ancestor has a marker, start comes back unchanged rather than null.
        return start;
    }

    public static Dictionary<string, string> NativeRecord(string root)
    {
        // The record beside the launcher binary is tried first. The build-tree record is
        // build-macos/macos-build.json on macOS and build-<platform>/native-build.json elsewhere,
        // which on Windows is build-win, not BuildFolder.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "native-build.json"),
            Path.Combine(root, OperatingSystem.IsMacOS() ? "build-macos" : "build-" + Platform,
                OperatingSystem.IsMacOS() ? "macos-build.json" : "native-build.json")
        };
        foreach (var file in candidates)
        {
            if (!File.Exists(file))
                continue;
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            // Only string-valued properties are kept; numbers, booleans and nested objects are
            // dropped.
            var values = json.RootElement.EnumerateObject()
                .Where(property => property.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(property => property.Name, property => property.Value.GetString()!);
            // A relative entry such as "recomp/reo_recomp" in /x/build-linux/native-build.json
            // becomes /x/build-linux/recomp/reo_recomp.
            foreach (var key in new[] { "executable", "driver", "data", "iso", "file2Executable", "file2Data", "file2Iso" })
                if (values.TryGetValue(key, out var value) && !Path.IsPathRooted(value))
                    values[key] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, value));
            // The first existing candidate is returned even if it lacks some keys; later
            // candidates are never read.
            return values;
        }
        return null;
    }

    public static string GameExecutable(string root, string game)
    {
        if (OperatingSystem.IsWindows() && AppLayout.Packaged(root))
            return LocalGameBuild.TargetPath(root, game);
        if (game == "file1")
        {
            var packaged = NativeRecord(root);
            if (packaged is not null)
                return packaged["executable"];
        }
        if (game == "file2")
        {
            var packaged = NativeRecord(root);
            if (packaged is not null && packaged.TryGetValue("file2Executable", out var executable))
                return executable;
        }
        // For example, file2 on Linux resolves to root/build-linux/recomp/reo_recomp_file2, and
        // file1 on Windows resolves to root/build-ninja/recomp/reo_recomp.exe.
        var file = game == "file2" ? "reo_recomp_file2" : "reo_recomp";
        return Path.Combine(root, BuildFolder, "recomp",
            file + (OperatingSystem.IsWindows() ? ".exe" : ""));
    }
}
