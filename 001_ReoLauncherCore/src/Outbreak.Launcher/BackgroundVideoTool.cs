/*
 * Keeps a hash-pinned converter executable available for background video work, downloading and
 * unpacking it on Windows when no verified copy exists. Ensure checks for a cached executable
 * first. Otherwise it streams the archive to a temporary zip and hands it to Install, which
 * verifies the zip and extracts it. Cached is a lookup that never blocks. Both methods share one
 * semaphore and a set of paths whose SHA-256 already matched ExecutableHash.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outbreak.Launcher;

static class BackgroundVideoTool
{
    // A typed exact tag of gyan.dev's immutable Essentials release; no redirect-controlled
    // "current/release" URL or newest-version updater is ever followed.
    internal const string Version = "ffmpeg-9.0.2-essentials_build";
    internal const string Url = "https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-9.0.2-essentials_build.zip";
    internal const string ArchiveHash = "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba";
    internal const string ExecutableHash = "3256173f3f8bffd7df12227c68adf68025edb1832273a9530688a7bb1ed8edec";
    /// <summary>
    /// The exact archive size. A mismatched Content-Length is rejected against it, it caps the
    /// streamed download, and the finished zip must match it before hashing.
    /// </summary>
    const long ArchiveBytes = 114_768_076;
    /// <summary>
    /// A single-slot gate that serializes Cached and Ensure, including their changes to the
    /// verified set, which is a plain HashSet.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Paths that already matched ExecutableHash in this process, so later lookups skip rehashing
    /// the whole executable.
    /// </summary>
    static readonly HashSet<string> verified = new(StringComparer.OrdinalIgnoreCase);
    internal static string Folder(string home) =>
        Path.Combine(home, "media-tools", Version);
    internal static string Cached(string home)
    {
        // Wait(0) does not wait: while Ensure holds the gate, for example during a download, this
        // returns null.
        if (!gate.Wait(0)) return null;
        try {
            var path = Path.Combine(Folder(home), "ffmpeg.exe");
            if (!File.Exists(path)) return null;
            if (!verified.Contains(path)) {
                using var stream = File.OpenRead(path);
                // A file with a different hash is reported as absent rather than deleted. Ensure
                // will later download a copy and move it over this file.
                if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != ExecutableHash)
                    return null;
                verified.Add(path);
            }
            return path;
        } finally { gate.Release(); }
    }

    internal static async Task<string> Ensure(string home, CancellationToken cancel,
        IProgress<ImportProgress> progress = null)
    {
        if (!OperatingSystem.IsWindows()) return PlatformServices.Ffmpeg();
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try {
            var folder = Folder(home);
            var exe = Path.Combine(folder, "ffmpeg.exe");
            if (verified.Contains(exe) && File.Exists(exe)) return exe;
            // A present file that is not yet in the set is hashed once. On a mismatch, control
            // falls through to a fresh download.
            if (File.Exists(exe) && await Hash(exe, cancel) == ExecutableHash) {
                verified.Add(exe);
                return exe;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            // The random suffix keeps downloads from colliding, and FileMode.CreateNew below fails
            // rather than reusing an existing file.
            var zip = folder + ".download-" + Guid.NewGuid().ToString("N") + ".zip";
            try {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                deadline.CancelAfter(TimeSpan.FromMinutes(8));
                // Replacing the caller's token means Install also stops once the eight-minute
                // deadline passes.
                cancel = deadline.Token;
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(8) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("NORRADOR-Launcher/1.0");
                using var response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                progress?.Report(new(0, ArchiveBytes, "Downloading background video converter",
                    "Preparing background videos"));
                if (response.Content.Headers.ContentLength is long announced
                    && announced != ArchiveBytes)
                    throw new IOException("Unexpected background converter download.");
                using var input = await response.Content.ReadAsStreamAsync(cancel);
                using (var output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write)) {
                    var buffer = new byte[65536];
                    long total = 0, reported = 0; int read;
                    while ((read = await input.ReadAsync(buffer, cancel)) != 0) {
                        total += read;
                        if (total > ArchiveBytes) throw new IOException("Oversized background converter download.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                        // Progress is reported after each further 512 KiB and once at the exact
                        // end. For example, at 52,428,800 bytes the text reads "50 / 109 MiB",
                        // because 114,768,076 / 1,048,576 truncates to 109.
                        if (total - reported >= 512 * 1024 || total == ArchiveBytes) {
                            progress?.Report(new(total, ArchiveBytes, "Downloading background video converter · " +
                                $"{total / 1048576} / {ArchiveBytes / 1048576} MiB",
                                "Preparing background videos"));
                            reported = total;
                        }
                    }
                    if (total != ArchiveBytes) throw new IOException("Incomplete background converter download.");
                }
                await Install(zip, home, cancel).ConfigureAwait(false);
                // No rehash is needed here, because Install already checked the extracted
                // executable against ExecutableHash.
                verified.Add(exe);
                return exe;
            } finally { if (File.Exists(zip)) File.Delete(zip); }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Checks the zip's size and SHA-256 before opening it. Each extracted file goes to a unique
    /// temporary name and replaces its destination only after the copy (and, for the executable,
    /// the hash check) succeeds.
    /// </summary>
    internal static async Task Install(string zip, string home, CancellationToken cancel)
    {
        if (new FileInfo(zip).Length != ArchiveBytes || await Hash(zip, cancel) != ArchiveHash)
            throw new IOException("Background converter verification failed.");
        var folder = Folder(home);
        Directory.CreateDirectory(folder);
        using var archive = ZipFile.OpenRead(zip);
        foreach (var name in new[] { "LICENSE", "README.txt", "ffmpeg.exe" }) {
            // Only the executable sits under bin/. All three entries are looked up beneath a
            // top-level folder named after Version.
            var archiveName = name.EndsWith(".exe") ? "bin/" + name : name;
            var entry = archive.GetEntry(Version + "/" + archiveName)
                ?? throw new IOException("Background converter archive is incomplete.");
            // Entries larger than 120,000,000 bytes, or with these attribute bits set, are refused
            // before any data is read from them.
            if (entry.Length > 120_000_000 || (entry.ExternalAttributes & 0x400) != 0
                || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new IOException("Invalid background converter entry.");
            var destination = Path.Combine(folder, name);
            var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var input = entry.Open())
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                    await input.CopyToAsync(output, cancel).ConfigureAwait(false);
                if (name == "ffmpeg.exe" && await Hash(temp, cancel) != ExecutableHash)
                    throw new IOException("Background converter executable verification failed.");
                File.Move(temp, destination, overwrite: true);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // The provenance note is written only after all three files are in place.
        await File.WriteAllTextAsync(Path.Combine(folder, "SOURCE.txt"),
            $"Downloaded from {Url}\nSHA-256: {ArchiveHash}\nBuild/source information: https://www.gyan.dev/ffmpeg/builds/\nFFmpeg source: https://github.com/FFmpeg/FFmpeg/commit/946fcce07b\n", cancel);
    }

    /// <summary>
    /// Returns lowercase hex, the same form as the hash constants, so a plain string comparison
    /// works.
    /// </summary>
    internal static async Task<string> Hash(string path, CancellationToken cancel)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel)).ToLowerInvariant();
    }
}
