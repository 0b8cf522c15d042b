using System.Diagnostics;

namespace Outbreak.Launcher;

/// <summary>build-kit.json: the verified files of a local build kit and the steps that compile the game from the imported disc.</summary>
public sealed record LocalBuildKit(int Format, string Architecture, string RuntimeAbi, string ElfSha256,
    BuildKitFile[] Files, LocalBuildStep[] Steps, string[] Outputs, string? Toolchain);

/// <summary>One build step: a kit file run with its arguments ({kit}, {work}, {output}, {elf}, {disc}, {jobs} are substituted).</summary>
public sealed record LocalBuildStep(string Name, string Tool, string[]? Arguments);

public sealed record BuildKitFile(string Path, string Sha256);

/// <summary>local-build.json beside a finished build: the kit and executable it was built from and its outputs.</summary>
public sealed record LocalBuildReceipt(int Format, string KitSha256, string ElfSha256, string Architecture, BuildKitFile[] Outputs);

/// <summary>
/// LinkTarget is non-null only for symbolic links and junctions, so other reparse points are not
/// treated as redirects.
/// </summary>
internal static class BuildPathLinks
{
    /// <summary>True for a symbolic link or a junction; other reparse points (such as cloud placeholders) stay where they are.</summary>
    internal static bool Redirects(string path, FileAttributes attributes) =>
        (attributes & FileAttributes.ReparsePoint) != 0 &&
        ((attributes & FileAttributes.Directory) != 0 ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path)).LinkTarget is not null;
}

/// <summary>The Microsoft C++ build tools a "msvc" build kit compiles with (llvm-mingw kits use PortableCompilerSetup).</summary>
internal static class CompilerSetup
{
    /// <summary>
    /// This succeeds only on Windows, when vswhere reports the latest installation with the x86/x64
    /// VC tools and its VC\Tools\MSVC folder exists. Every other case, including other systems,
    /// ends in the exception below.
    /// </summary>
    internal static async Task Ensure(CancellationToken cancel)
    {
        var vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio", "Installer", "vswhere.exe");
        if (OperatingSystem.IsWindows() && File.Exists(vswhere))
        {
            var start = new ProcessStartInfo(vswhere) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // With -property installationPath, vswhere prints only the installation path, which is
            // trimmed and checked below.
            foreach (var argument in new[] { "-latest", "-products", "*", "-requires",
                "Microsoft.VisualStudio.Component.VC.Tools.x86.x64", "-property", "installationPath" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new IOException("Could not look for the Microsoft C++ build tools.");
            // Output is read before waiting for exit, so a full output pipe cannot stall vswhere.
            var installation = (await process.StandardOutput.ReadToEndAsync(cancel).ConfigureAwait(false)).Trim();
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
            if (process.ExitCode == 0 && installation.Length != 0 &&
                Directory.Exists(Path.Combine(installation, "VC", "Tools", "MSVC")))
                return;
        }
        throw new IOException("This build kit compiles with the Microsoft C++ build tools, which are not installed. " +
            "Install Visual Studio Build Tools with \"Desktop development with C++\", then press Play again.");
    }
}

/// <summary>
/// For example, 16 processors and 16 GiB give min(15, 8) = 8 workers. A single processor gives 0,
/// which Math.Max raises to 1.
/// </summary>
internal static class BuildResources
{
    /// <summary>Parallel compile workers: a processor is left to the system, and each worker gets 2 GiB of memory.</summary>
    internal static int WorkerCount() =>
        Math.Max(1, (int)Math.Min(Environment.ProcessorCount - 1, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (2L << 30)));
}

internal static class BuildFailure
{
    /// <summary>What the player sees when a build step fails: the step, its exit code, where its log is and the log's last lines.</summary>
    internal static string Message(string step, int exitCode, string cache, string? logTail)
    {
        // TrimEntries also strips the '\r' of CRLF logs. Blank lines are dropped and the last 12
        // kept. A null log adds nothing after the cache path.
        var lines = (logTail ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).TakeLast(12).ToArray();
        return $"The game build failed at \"{step}\" (exit code {exitCode}). Its logs are in {cache}." +
            (lines.Length == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, lines));
    }
}
