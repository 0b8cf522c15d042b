/*
 * Finds cover artwork and fetches it from a configured server. DownloadMissing reads artwork.json,
 * checks it with Parse and stores it as the local list. It then streams each file that
 * DownloadCurrent finds absent or different into a temporary file, verifies it and moves it into
 * place. Downloads and DownloadsCurrent reread that stored list, so after a failed run they still
 * report files that are not current. DiscIdentity and CacheKey are separate helpers: one reads a
 * disc's serial and region, the other builds a string that changes with the files it names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Outbreak.Launcher.Desktop;

/// <summary>
/// Cover, spine and disc artwork: what ships beside the launcher (<see cref="Folder"/>) and what is
/// downloaded into storage (<see cref="DownloadFolder"/>). The artwork server lists its files with
/// their sizes and SHA-256 in <c>artwork.json</c>; a download counts only while it matches that list.
/// The server's address is the REO_ARTWORK_SERVER setting (environment); without it nothing is downloaded.
/// </summary>
internal static partial class GameArtwork
{
    internal sealed record DownloadProgress(double Percent, string Detail);
    internal sealed record Download(string Name, long Size, string Sha256);
    internal sealed record Identity(string Serial, string Region);
    /// <summary>
    /// Shape of artwork.json: a files array. Parse matches the property name without regard to
    /// case.
    /// </summary>
    private sealed record Manifest(Download[] Files);

    private const string ManifestName = "artwork.json";
    /// <summary>
    /// Largest accepted size of one listed file, 32 MiB.
    /// </summary>
    private const long MaxFile = 32L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static string Folder => Path.Combine(AppContext.BaseDirectory, "artwork");
    internal static string DownloadFolder => Path.Combine(Settings.Home, "artwork");

    /// <summary>The server's list as last downloaded; empty before the first download.</summary>
    internal static IReadOnlyList<Download> Downloads
    {
        get
        {
            try
            {
                string file = Path.Combine(DownloadFolder, ManifestName);
                return File.Exists(file) ? Parse(File.ReadAllBytes(file)) : [];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { return []; }
        }
    }

    /// <summary>Changes whenever one of the paths (a disc image or an artwork folder) changes.</summary>
    internal static string CacheKey(IEnumerable<string> paths) => string.Join("\n", paths.Select(path =>
        File.Exists(path) ? $"{path}|{new FileInfo(path).Length}|{File.GetLastWriteTimeUtc(path).Ticks}"
        : Directory.Exists(path) ? $"{path}|{Directory.GetLastWriteTimeUtc(path).Ticks}" : path));

    /// <summary>Serial and region of the disc in an ISO, read from its SYSTEM.CNF; a plain NTSC-U default otherwise.</summary>
    internal static Identity DiscIdentity(int edition, string iso)
    {
        try
        {
            if (File.Exists(iso))
            {
                using DiscImage image = new(iso);
                DiscEntry? config = image.Entries.FirstOrDefault(entry => !entry.Directory &&
                    entry.Name.Equals("SYSTEM.CNF", StringComparison.OrdinalIgnoreCase));
                Match boot = config is null ? Match.Empty : BootPattern().Match(image.ReadText(config, 16384));
                if (boot.Success)
                {
                    // For example, BOOT2 = cdrom0:\SLUS_123.45;1 gives SLUS-12345. The first four
                    // letters decide the region: SLUS or SCUS ntsc-u, SLES or SCES pal, and any
                    // other ntsc-j.
                    string serial = $"{boot.Groups[1].Value}-{boot.Groups[2].Value}{boot.Groups[3].Value}".ToUpperInvariant();
                    return new(serial, serial[..4] switch
                    {
                        "SLUS" or "SCUS" => "ntsc-u",
                        "SLES" or "SCES" => "pal",
                        _ => "ntsc-j"
                    });
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { }
        // For example, edition 2 gives serial file2.
        return new($"file{edition}", "ntsc-u");
    }

    /// <summary>
    /// Groups are four letters, three digits and two digits. An optional 0 after cdrom and any
    /// folder prefix before the file name are allowed.
    /// </summary>
    [GeneratedRegex(@"BOOT2\s*=\s*cdrom0?:[\\/]*(?:[^\r\n]*[\\/])?([A-Za-z]{4})_(\d{3})\.(\d{2})", RegexOptions.IgnoreCase)]
    private static partial Regex BootPattern();

    /// <summary>
    /// The size is checked first, so a file of the wrong length is rejected without hashing. The
    /// hex digest is compared without regard to case.
    /// </summary>
    internal static bool DownloadCurrent(string folder, Download expected)
    {
        string file = Path.Combine(folder, expected.Name);
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length != expected.Size)
                return false;
            using FileStream stream = File.OpenRead(file);
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// False while no list has been stored, since an empty list cannot count as up to date.
    /// </summary>
    internal static bool DownloadsCurrent() =>
        Downloads is { Count: > 0 } downloads && downloads.All(item => DownloadCurrent(DownloadFolder, item));

    /// <summary>Fetches the server's list, then each listed file that is missing or differs, verified before it is kept.</summary>
    internal static async Task DownloadMissing(HttpClient client, IProgress<DownloadProgress> progress, CancellationToken cancel)
    {
        string setting = Environment.GetEnvironmentVariable("REO_ARTWORK_SERVER") ?? "";
        if (!Uri.TryCreate(setting.EndsWith('/') ? setting : setting + "/", UriKind.Absolute, out Uri? server) ||
            server.Scheme is not ("http" or "https"))
            throw new IOException("No artwork server is set (REO_ARTWORK_SERVER).");
        progress.Report(new(0, "Checking artwork"));
        byte[] list = await client.GetByteArrayAsync(new Uri(server, ManifestName), cancel);
        IReadOnlyList<Download> files = Parse(list);
        string folder = DownloadFolder;
        Directory.CreateDirectory(folder);
        // The list is stored before any file is fetched. If a download then fails, Downloads
        // already holds the new list and DownloadsCurrent reports false.
        await Save(Path.Combine(folder, ManifestName), list, cancel);
        Download[] missing = files.Where(item => !DownloadCurrent(folder, item)).ToArray();
        // The total is at least 1, so the percentage never divides by zero, even when nothing is
        // missing.
        long total = Math.Max(1, missing.Sum(item => item.Size)), done = 0;
        byte[] buffer = new byte[81920];
        foreach (Download item in missing)
        {
            // A fresh name for each attempt. With FileMode.CreateNew, writing fails instead of
            // reusing a file that already exists.
            string temp = Path.Combine(folder, item.Name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(new Uri(server, item.Name), HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    await using Stream input = await response.Content.ReadAsStreamAsync(cancel);
                    await using FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write);
                    long received = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancel)) > 0)
                    {
                        received += count;
                        // The download stops as soon as it exceeds the listed size, before more is
                        // written.
                        if (received > item.Size)
                            throw new IOException($"The artwork {item.Name} is larger than listed.");
                        await output.WriteAsync(buffer.AsMemory(0, count), cancel);
                        // Percent counts finished files plus this file's bytes. For example, 1 MiB
                        // done and 1 MiB received out of 4 MiB gives 50.
                        progress.Report(new(100d * (done + received) / total, "Downloading " + item.Name));
                    }
                }
                // The temporary file is checked under its own name with the listed size and hash,
                // before it replaces anything.
                if (!DownloadCurrent(folder, item with { Name = Path.GetFileName(temp) }))
                    throw new IOException($"The artwork {item.Name} did not match its SHA-256.");
                File.Move(temp, Path.Combine(folder, item.Name), true);
                done += item.Size;
            }
            finally
            {
                // After a successful move the temporary path no longer exists, and File.Delete on
                // a missing file does nothing. Otherwise this removes the partial download.
                File.Delete(temp);
            }
        }
        progress.Report(new(100, "Artwork up to date"));
    }

    /// <summary>
    /// Writes a temporary file beside the target and then moves it over the target.
    /// </summary>
    private static async Task Save(string file, byte[] bytes, CancellationToken cancel)
    {
        string temp = file + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, cancel);
        File.Move(temp, file, true);
    }

    // Only plain file names of images and their layouts, with a size and a SHA-256 each.
    private static IReadOnlyList<Download> Parse(byte[] bytes)
    {
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(bytes, Json); }
        catch (JsonException exception) { throw new InvalidDataException("Invalid artwork list: " + exception.Message); }
        // Any bad item rejects the whole list. Bad means: a null name or hash, a name outside
        // NamePattern, a name equal to artwork.json, a size outside 1..MaxFile, or a hash that is
        // not 64 hex digits. Names that repeat when case is ignored also reject it.
        if (manifest?.Files is not { } files || files.Any(item => item?.Name is null || item.Sha256 is null ||
                !NamePattern().IsMatch(item.Name) || item.Name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) || item.Size is <= 0 or > MaxFile || !HashPattern().IsMatch(item.Sha256)) ||
            files.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
            throw new InvalidDataException("Invalid artwork list.");
        return files;
    }

    /// <summary>
    /// A name starts with a letter or digit and has no slash and only one dot, so every download
    /// stays directly inside the folder.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]*\.(png|jpg|json)$")]
    private static partial Regex NamePattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex HashPattern();
}
