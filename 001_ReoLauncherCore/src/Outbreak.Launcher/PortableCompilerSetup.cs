/*
 * Provides a folder holding the supported Windows x64 compiler, either an existing install found
 * on the machine or one downloaded and unpacked into a per-home cache. Ensure first searches
 * candidate folders from Candidates through FindExisting, then takes a file lock, reuses a valid
 * cache folder, or downloads the archive and extracts the allowed top-level components into a
 * staging folder. Every extracted file is hashed and recorded in a JSON receipt, and the staging
 * folder replaces the cache folder only after the file count and driver hash match.
 */
using System.IO.Compression;
using System.Text.Json;
namespace Outbreak.Launcher;

/// <summary>Installs and validates the one supported game compiler.</summary>
internal static partial class PortableCompilerSetup {
    private const string Name = "llvm-mingw-20251216-ucrt-x86_64", Url = "https://github.com/mstorsjo/llvm-mingw/releases/download/20251216/llvm-mingw-20251216-ucrt-x86_64.zip", ArchiveHash = "2d96a4b758f7f8deaec5065833fe025aa53cfc5f704d0524002510984da0ccf4", Driver = "bin/x86_64-w64-mingw32-clang++.exe";
    ///<summary>SHA-256 of the Windows compiler driver.</summary>
    internal const string CompilerHash = "f1377bd9c4e35669930d0fb2ebdc51cac1d1f4ca16638c0ed0d77c113bc195d3";
    private const long ArchiveBytes = 181343612;
    private record InstalledFile(string Path, long Bytes, string Sha256);
    private record Receipt(int Format, string ArchiveSha256, InstalledFile[] Files);
    /// <summary>Top-level archive folders and files that are extracted into the compiler cache.</summary>
    private static readonly HashSet<string> Components = new(StringComparer.Ordinal) { "bin", "include", "lib", "share", "x86_64-w64-mingw32", "LICENSE.TXT" };
    internal static async Task<string> Ensure(string expectedCompilerHash, IProgress<ImportProgress>? progress, CancellationToken cancel, string? home = null) {
        // Callers must pass the hash pinned in CompilerHash; any other value fails before any disk
        // or network work.
        if (expectedCompilerHash != CompilerHash) throw new IOException("This build kit needs a different compiler. Download a matching launcher release.");
        // Passing an explicit home skips the machine-wide search, so only the cache under that
        // home is used.
        if (home is null) {
            var existing = await FindExisting(Candidates(), progress, cancel);
            if (existing is not null) return existing;
        }
        var parent = CacheRoot(home ?? Settings.Home);
        Directory.CreateDirectory(parent);
        // The lock stream stays open until Ensure returns, so a second setup on the same cache
        // waits in Lock instead of unpacking alongside this one.
        using var lease = await Lock(LocalGameBuild.Inside(parent, "setup.lock"), progress, cancel);
        var folder = LocalGameBuild.Inside(parent, Name);
        if (await Valid(folder, progress, cancel)) return folder;
        var drive = new DriveInfo(Path.GetPathRoot(parent)!);
        // 1L << 30 is 1 GiB.
        if (drive.AvailableFreeSpace < 1L << 30) throw new IOException("Compiler setup needs about 1 GB of free disk space. Free some space and retry Import.");
        var zip = LocalGameBuild.Inside(parent, Name + ".zip.part");
        var staging = LocalGameBuild.Inside(parent, "unpack-" + Guid.NewGuid().ToString("N"));
        try {
            await Download(zip, progress, cancel);
            var files = new List<InstalledFile>();
            Directory.CreateDirectory(staging);
            using (var archive = ZipFile.OpenRead(zip)) {
                // Caps the archive at 20000 entries and 2 GiB of declared uncompressed data (2L <<
                // 30) before anything is written.
                if (archive.Entries.Count > 20000 || archive.Entries.Sum(e => e.Length) > 2L << 30) throw new IOException("Invalid compiler archive size.");
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
                var done = 0;
                foreach (var entry in entries) {
                    cancel.ThrowIfCancellationRequested();
                    // Every file entry must sit under a single top folder named after the release,
                    // which is then cut off to give the relative path.
                    if (!entry.FullName.StartsWith(Name + "/", StringComparison.Ordinal)) throw new IOException("Unexpected compiler archive layout.");
                    var rel = entry.FullName[(Name.Length + 1)..];
                    // Entries outside Components are skipped and not counted toward the expected
                    // file total.
                    if (!Components.Contains(rel.Split('/')[0])) continue;
                    // Rejects a relative path seen twice (compared case-insensitively), a Unix
                    // symlink mode (0xA000 in the upper 16 bits) or the Windows reparse-point flag
                    // (0x400).
                    if (!paths.Add(rel) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new IOException("Invalid compiler archive entry.");
                    var destination = LocalGameBuild.Inside(staging, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    // FileMode.CreateNew fails if the destination already exists inside the fresh
                    // staging folder.
                    using (var from = entry.Open()) using (var to = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) {
                        var buffer = new byte[65536];
                        long count = 0; int read;
                        while ((read = from.Read(buffer)) != 0) {
                            cancel.ThrowIfCancellationRequested(); count += read;
                            // The running count is checked against the entry's declared length, so
                            // extraction stops as soon as a stream yields more bytes than
                            // declared.
                            if (count > entry.Length) throw new IOException("Invalid compiler entry size.");
                            to.Write(buffer, 0, read); hash.AppendData(buffer, 0, read);
                        }
                        if (count != entry.Length) throw new IOException("Compiler archive is incomplete.");
                    }
                    files.Add(new(rel, entry.Length, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()));
                    // Progress is reported every 100 files against the fixed total of 5601.
                    if (++done % 100 == 0) progress?.Report(new(done, 5601, "Preparing Windows x64 build tools", "Preparing compiler"));
                }
            }
            // Exactly 5601 files must have been extracted, and the driver's recorded hash must
            // equal CompilerHash.
            if (files.Count != 5601 || files.SingleOrDefault(f => f.Path == Driver)?.Sha256 != CompilerHash) throw new IOException("Compiler archive does not match the supported build tools.");
            // The receipt is written into staging so it moves together with the files it
            // describes.
            await File.WriteAllTextAsync(Path.Combine(staging, "compiler-setup.json"), JsonSerializer.Serialize(new Receipt(1, ArchiveHash, [.. files])), cancel);
            // This is the last cancellation point; past it the folder swap runs without further
            // checks.
            cancel.ThrowIfCancellationRequested();
            // An existing cache folder is renamed aside with a unique suffix, not deleted, so the
            // move below finds the name free.
            if (Directory.Exists(folder)) Directory.Move(folder, folder + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(staging, folder);
            // The downloaded archive is removed only after the swap succeeds.
            File.Delete(zip);
            progress?.Report(new(1, 1, "Compiler ready", "Preparing compiler"));
            return folder;
        } finally {
            // After a successful move staging no longer exists; on failure it is deleted only when
            // it sits directly inside the cache parent.
            if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(parent)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Prefers home/toolchains; if that path is a link it falls back to home/compiler, and throws
    /// when both are links.
    /// </summary>
    internal static string CacheRoot(string home) {
        Storage.CheckLinks(home);
        var canonical = Path.Combine(home, "toolchains");
        if (!IsLink(canonical)) return canonical;
        var legacy = Path.Combine(home, "compiler");
        if (IsLink(legacy)) throw new IOException("Both compiler cache folders are linked: " + canonical + " and " + legacy + ". Use a regular folder for either cache and retry setup.");
        return legacy;
    }

    /// <summary>
    /// A path that does not exist counts as not a link.
    /// </summary>
    internal static bool IsLink(string path) {
        try { return BuildPathLinks.Redirects(path, File.GetAttributes(path)); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Yields folder paths that may be unnormalised; FindExisting expands variables, resolves them
    /// and removes duplicates.
    /// </summary>
    private static IEnumerable<string> Candidates() {
        // Precedence is explicit and stable: process, then user, then PATH, then common layouts.
        foreach (var scope in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User }) {
            // The process-scope value is yielded before the user-scope one.
            var value = Environment.GetEnvironmentVariable("NORRADOR_LLVM_MINGW", scope);
            if (!string.IsNullOrWhiteSpace(value)) yield return value;
        }
        foreach (var raw in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
            var folder = raw.Trim().Trim('"');
            // Only PATH entries whose last folder is named bin are used, and their parent is
            // yielded; for example "C:\x\bin\" becomes "C:\x\bin\/..", which GetFullPath later
            // turns into C:\x.
            if (folder.Length > 0 && Path.GetFileName(folder.TrimEnd('\\', '/')).Equals("bin", StringComparison.OrdinalIgnoreCase)) yield return folder + "/..";
        }
        // The system drive's Tools folder, Program Files and the user's Tools folder are each
        // tried with the full release name and then the short folder name.
        foreach (var parent in new[] { Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Tools"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Tools") })
            if (!string.IsNullOrEmpty(parent)) { yield return Path.Combine(parent, Name); yield return Path.Combine(parent, "llvm-mingw"); }
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop/apps/llvm-mingw/current");
    }

    /// <summary>
    /// Returns the first candidate whose driver matches CompilerHash and which has the archiver,
    /// resource compiler, C++ headers, windows.h and kernel32 import library, or null if none does.
    /// </summary>
    internal static async Task<string?> FindExisting(IEnumerable<string> candidates, IProgress<ImportProgress>? progress, CancellationToken cancel) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates) {
            cancel.ThrowIfCancellationRequested();
            try {
                var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate)));
                // Candidates are compared by full path ignoring case, so the same folder reached
                // twice is hashed once.
                if (!seen.Add(folder) || !File.Exists(Path.Combine(folder, Driver))) continue;
                progress?.Report(new(0, 0, "Checking an existing compiler", "Checking compiler"));
                if (await Hash(Path.Combine(folder, Driver), cancel) != CompilerHash || !File.Exists(Path.Combine(folder, "bin/llvm-ar.exe")) || !File.Exists(Path.Combine(folder, "bin/x86_64-w64-mingw32-windres.exe")) || !Directory.Exists(Path.Combine(folder, "include/c++")) || !File.Exists(Path.Combine(folder, "include/windows.h")) || !File.Exists(Path.Combine(folder, "x86_64-w64-mingw32/lib/libkernel32.a"))) continue;
                progress?.Report(new(1, 1, "Using existing LLVM/MinGW; no download needed", "Checking compiler"));
                return folder;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
        return null;
    }

    /// <summary>
    /// Returns the SHA-256 of the file as lowercase hex, the same form as CompilerHash and the
    /// receipt entries.
    /// </summary>
    private static async Task<string> Hash(string path, CancellationToken cancel) { await using var input = File.OpenRead(path); return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, cancel)).ToLowerInvariant(); }

    private static async Task<FileStream> Lock(string path, IProgress<ImportProgress>? progress, CancellationToken cancel) {
        while (true) {
            cancel.ThrowIfCancellationRequested();
            // FileShare.None makes the open fail while another process holds the lock.
            try { return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33) { progress?.Report(new(0, 0, "Waiting for another compiler setup", "Preparing compiler")); await Task.Delay(250, cancel); }
        }
    }

    private static async Task Download(string destination, IProgress<ImportProgress>? progress, CancellationToken cancel) {
        // The timeout is disabled, so only the cancellation token ends a slow transfer.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Outbreak-Launcher/1.0.21");
        // Expected size and hash go to CompilerDownload.Run, and an environment variable can name
        // a local archive to use.
        await CompilerDownload.Run(client, new(Url), destination, ArchiveBytes, ArchiveHash, CompilerDownloadOptions.FromEnvironment(), progress, cancel, Environment.GetEnvironmentVariable("NORRADOR_COMPILER_ARCHIVE"));
    }
}
