/*
 * Locates helper runtimes for the launcher and sends memory cards to the system Trash. Server and
 * BundledFfmpeg both read platform-services.json, resolving its relative entries against the
 * directory that holds it. When that file or its entries are absent, they fall back to build-tree
 * or conventional locations. Ffmpeg searches synchronously. PrepareFfmpeg returns the same bundled
 * or system tool, but on Windows it delegates to BackgroundVideoTool.Ensure instead of only
 * reading a cached copy.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class PlatformServices
{
    /// <summary>
    /// Called only on macOS from Trash.
    /// </summary>
    [DllImport("Reo.Platform", EntryPoint = "reo_trash_path")]
    private static extern int TrashMac([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// Prefix holds the leading arguments passed to Executable.
    /// </summary>
    internal sealed record Runner(string Executable, string Source, string[] Prefix);

    internal static Runner Server(string root)
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "platform-services.json");
        if (File.Exists(packaged))
        {
            using var json = JsonDocument.Parse(File.ReadAllText(packaged));
            var server = json.RootElement.GetProperty("server");
            // A missing "executable" or "source" key throws from GetProperty instead of falling
            // back to the build tree.
            string Resolve(string key) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, server.GetProperty(key).GetString()!));
            return new(Resolve("executable"), Resolve("source"), ["--server-worker"]);
        }
        var source = Path.Combine(root, "build-macos", "opensnap-source");
        var python = Path.Combine(root, "build-macos", "launcher-env", "bin", "python");
        // The build-tree fallback needs both the virtual-environment Python and run.py; Python
        // then runs worker.py unbuffered through -u.
        if (File.Exists(python) && File.Exists(Path.Combine(source, "run.py")))
            return new(python, source, ["-u", Path.Combine(root, "network", "server", "worker.py"), "--server-worker"]);
        throw new IOException("The bundled server runtime is missing. Build the shared launcher package, including its server tools.");
    }

    internal static string BundledFfmpeg(string directory)
    {
        var metadata = Path.Combine(directory, "platform-services.json");
        if (File.Exists(metadata))
        {
            using var json = JsonDocument.Parse(File.ReadAllText(metadata));
            if (json.RootElement.TryGetProperty("ffmpeg", out var source))
            {
                var bundled = Path.GetFullPath(Path.Combine(directory, source.GetString()!));
                // The metadata entry is used only if its file exists; otherwise the tools folder
                // is checked, and null is returned when neither exists.
                if (File.Exists(bundled)) return bundled;
            }
        }
        var conventional = Path.Combine(directory, "tools", OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
        return File.Exists(conventional) ? conventional : null;
    }

    internal static string Ffmpeg()
    {
        var bundled = BundledFfmpeg(AppContext.BaseDirectory);
        if (bundled is not null) return bundled;
        if (OperatingSystem.IsWindows())
        {
            var cached = BackgroundVideoTool.Cached(Settings.Home);
            if (cached is not null) return cached;
        }
        else foreach (var path in new[] { "/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg", "/usr/bin/ffmpeg" }) if (File.Exists(path)) return path;
        throw new IOException("Background videos need the bundled FFmpeg tool. Rebuild the launcher package or install FFmpeg.");
    }

    internal static Task<string> PrepareFfmpeg(CancellationToken cancel)
    {
        // Cancellation is checked only once here; the non-Windows path then finishes
        // synchronously.
        cancel.ThrowIfCancellationRequested();
        var bundled = BundledFfmpeg(AppContext.BaseDirectory);
        if (bundled is not null) return Task.FromResult(bundled);
        return !OperatingSystem.IsWindows()
            ? Task.FromResult(Ffmpeg())
            : BackgroundVideoTool.Ensure(Settings.Home, cancel);
    }

    internal static void Trash(string path)
    {
        if (OperatingSystem.IsMacOS())
        {
            // The native helper signals failure with a return value of zero.
            if (TrashMac(path) == 0)
                throw new IOException("macOS could not move the memory card to the Trash.");
            return;
        }
        var start = new ProcessStartInfo("gio") { UseShellExecute = false, RedirectStandardError = true };
        start.ArgumentList.Add("trash");
        // "--" keeps a path that starts with a dash from being read as a gio option.
        start.ArgumentList.Add("--");
        start.ArgumentList.Add(path);
        using var process = Process.Start(start) ?? throw new IOException("Could not open the system Trash service.");
        // Reading stderr to the end before waiting keeps a full pipe from blocking the child while
        // WaitForExit waits on it.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero gio exit becomes an IOException that carries the captured stderr text.
        if (process.ExitCode != 0)
            throw new IOException("Could not move the card to the Trash: " + error);
    }
}
