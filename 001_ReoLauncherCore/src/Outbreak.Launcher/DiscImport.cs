/*
 * Checks a disc image against an expected root-ELF hash, then extracts its files into a per-game
 * import folder. The folder is named by a hash of the image path, size, write time and expected
 * hash. An import.json manifest beside the extracted data records the source identity and each
 * file's length and hash. Manifest parses and caches it, Matches compares it with the current
 * image, and Complete checks the extracted files. Ready answers from the manifest without reading
 * the disc. Ensure runs Extract on the thread pool, which reuses a matching complete folder or
 * fills a staging folder and moves it into place while holding a lock file.
 */
namespace Outbreak.Launcher;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Verified extraction of a game disc image into a cached import folder.</summary>
public static class DiscImport
{
    /// <summary>Verified root ELF hash of the first game.</summary>
    public const string FirstElfSha256 = "06bd5fd7243144cd30cdd0c0023763a369738cb91b177b35e85f6a4782b4ca46";

    /// <summary>Verified root ELF hash of the second game.</summary>
    public const string SecondElfSha256 = "5c0411a26247ef9974cd94b844ac5aecbcbf4705db543f51814aeed89da0fd8d";

    /// <summary>The built-in root-ELF hash for a catalogue game (throws for unknown ids).</summary>
    public static string ExpectedElf(string game) => game switch
    {
        "file1" => FirstElfSha256,
        "file2" => SecondElfSha256,
        _ => throw new ArgumentException("Unknown game", nameof(game)),
    };

    /// <summary>The expected root ELF for the configured game.</summary>
    public static string ExpectedElf(Settings settings, string? root) =>
        ExpectedElf(settings.Game.Id);

    /// <summary>
    /// Parsed manifests keyed by folder path, ignoring case, shared by all callers and guarded by
    /// locking the dictionary itself; only non-null manifests are stored, so a missing one is
    /// re-read on every call.
    /// </summary>
    private static readonly Dictionary<string, ImportManifest?> manifests =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the cached manifest if there is one, without rereading the file; otherwise parses
    /// folder/import.json and returns null when it is missing, unreadable or not valid JSON.
    /// </summary>
    internal static ImportManifest? Manifest(string folder)
    {
        lock (manifests)
        {
            if (manifests.TryGetValue(folder, out var known))
            {
                return known;
            }
            try
            {
                var value = JsonSerializer.Deserialize<ImportManifest>(
                    File.ReadAllText(Path.Combine(folder, "import.json")));
                if (value is not null)
                {
                    manifests[folder] = value; // cache only a real manifest
                }
                return value;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// True only for version 1, the same game id, the same source path ignoring case, and the
    /// file's current length and UTC write ticks, so touching or resizing the image breaks the
    /// match; a given expected hash must equal the stored one exactly.
    /// </summary>
    private static bool Matches(
        ImportManifest? m, string source, FileInfo file, GameDefinition game,
        string? expected = null) =>
        m is { Version: 1 } && m.Game == game.Id &&
        string.Equals(m.Source, source, StringComparison.OrdinalIgnoreCase) &&
        m.SourceLength == file.Length && m.SourceWriteTicks == file.LastWriteTimeUtc.Ticks &&
        (expected is null || m.ElfSha256 == expected);

    /// <summary>
    /// Cheap readiness test that reads no disc data: the manifest must match and the root ELF must
    /// exist, but other files are not checked and nothing is rehashed; IO, access and argument
    /// errors, including an unknown game id, give false.
    /// </summary>
    public static bool Ready(Settings settings, string? gameId = null)
    {
        if (settings.UsesGamePak(gameId))
        {
            return GamePaks.Ready(settings, gameId);
        }
        try
        {
            var game = GameDefinition.Find(gameId ?? settings.Game.Id);
            var folder = settings.ImportFolder(game.Id);
            // An empty import folder or a missing image means nothing usable has been imported.
            if (folder.Length == 0 || !File.Exists(settings.GetIso(game.Id)))
            {
                return false;
            }
            var file = new FileInfo(settings.GetIso(game.Id));
            return Matches(Manifest(folder), file.FullName, file, game,
                       ExpectedElf(game.Id)) &&
                   File.Exists(Path.Combine(folder, "data", game.ElfName));
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every entry must have a safe relative name and a file of the recorded length under data;
    /// only the root ELF is rehashed and compared, ignoring case, with the manifest's hash.
    /// </summary>
    internal static bool Complete(string folder, ImportManifest m, GameDefinition game)
    {
        var data = Path.Combine(folder, "data");
        foreach (var entry in m.Files)
        {
            // Rejects an entry that could point outside the data folder before it is used in a
            // path.
            if (!SafeRelative(entry.Name))
            {
                return false;
            }
            var file = new FileInfo(Path.Combine(data, entry.Name));
            if (!file.Exists || file.Length != entry.Length)
            {
                return false;
            }
        }
        using var stream = File.OpenRead(Path.Combine(data, game.ElfName));
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(m.ElfSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a non-empty, unrooted name whose segments split on '/' or '\' are non-empty, not "."
    /// or "..", and free of invalid file-name characters; "a/b.bin" passes, while "a//b" and "../x"
    /// fail.
    /// </summary>
    internal static bool SafeRelative(string name) =>
        !Path.IsPathRooted(name) && name.Length > 0 &&
        !name.Split('/', '\\').Any(
            p => p is "" or "." or ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0);

    /// <summary>
    /// Cancel stops a task that has not started yet and is also checked inside Extract; home
    /// replaces the default imports folder under Settings.Home.
    /// </summary>
    public static Task<ImportedDisc> Ensure(
        string iso, GameDefinition game, string expectedElf,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancel = default, string? home = null) =>
        Task.Run(() => Extract(iso, game, expectedElf, progress, cancel, home), cancel);

    private static ImportedDisc Extract(
        string iso, GameDefinition game, string expectedElf,
        IProgress<ImportProgress>? progress, CancellationToken cancel, string? home)
    {
        // A full path keeps the folder key and the manifest's Source the same however the path was
        // given.
        iso = Path.GetFullPath(iso);
        var file = new FileInfo(iso);
        progress?.Report(new(0, 0, "Checking game, region and executable revision",
            "Checking ISO"));
        using var image = new DiscImage(iso);
        var verified = DiscValidation.Check(image, game, expectedElf, cancel);
        var hash = verified.Sha256;
        // The hash recorded as the manifest's ElfSha256 comes from this validation, not from the
        // extracted file.
        progress?.Report(new(1, 1, verified.Description, "Checking ISO"));

        var root = Path.Combine(home ?? Path.Combine(Settings.Home, "imports"), game.Id);
        Directory.CreateDirectory(root);
        // Held with FileShare.None until Extract returns, so a second import of the same game
        // fails to open the lock instead of racing.
        using var _ = new FileStream(Path.Combine(root, "import.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);

        // Changing the path, size, write time or expected hash yields a different 64-character
        // lowercase folder name.
        var exactKey = $"{iso}\n{file.Length}\n{file.LastWriteTimeUtc.Ticks}\n{expectedElf}";
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exactKey))).ToLowerInvariant();
        var destination = Path.Combine(root, key);
        var knownManifest = Manifest(destination);
        // When the keyed folder does not match, any sibling folder, including renamed-aside ones,
        // that holds a matching, complete import is reused.
        if (!Matches(knownManifest, iso, file, game, expectedElf))
        {
            foreach (var candidate in Directory.EnumerateDirectories(root))
            {
                // never inspect, follow, or delete a reparse point or junction
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                var m = Manifest(candidate);
                // Complete runs only after Matches succeeds, so m is non-null here.
                if (Matches(m, iso, file, game, expectedElf) && Complete(candidate, m!, game))
                {
                    return new(candidate, Path.Combine(candidate, "data", game.ElfName),
                        m!.Files.Length, m.Files.Sum(f => f.Length), true)
                    { Verification = verified.Description };
                }
            }
        }
        // The keyed folder is reused only after Complete has rehashed its ELF.
        if (Matches(knownManifest, iso, file, game, expectedElf) &&
            Complete(destination, knownManifest!, game))
        {
            return new(destination, Path.Combine(destination, "data", game.ElfName),
                knownManifest!.Files.Length, knownManifest.Files.Sum(f => f.Length), true)
            { Verification = verified.Description };
        }

        // Only file entries count toward the total used for the space check and progress.
        var total = image.Entries.Where(e => !e.Directory).Sum(e => e.Length);
        // The random suffix keeps staging folders from colliding, and placing them in root keeps
        // the final move on the same volume.
        var staging = Path.Combine(root, key + ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(staging)!);
            // Requires the data size plus 64 MiB; a 4096 MiB disc needs at least 4160 MiB free.
            if (drive.AvailableFreeSpace < total + 64L * 1024 * 1024)
            {
                throw new IOException("Not enough disk space to import this disc.");
            }
            var data = Path.Combine(staging, "data");
            Directory.CreateDirectory(data);
            var imported = new List<ImportedFile>();
            long copied = 0;
            var reportClock = Stopwatch.StartNew();
            progress?.Report(new(0, total, "Reading disc", "Importing"));
            foreach (var entry in image.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                var target = Path.Combine(data, entry.Name);
                if (entry.Directory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var hashing = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew throws if the target already exists instead of overwriting it.
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1 << 20);
                // The callback adds each chunk's byte count n and reports at most once per 100 ms;
                // hashing receives the copied bytes.
                image.Copy(entry, output, cancel, n =>
                {
                    copied += n;
                    if (reportClock.ElapsedMilliseconds >= 100)
                    {
                        progress?.Report(new(copied, total, entry.Name, "Importing"));
                        reportClock.Restart();
                    }
                }, hashing);
                output.Flush();
                // The per-file SHA-256 is stored as lowercase hex.
                imported.Add(new(entry.Name, entry.Length,
                    Convert.ToHexString(hashing.GetHashAndReset()).ToLowerInvariant()));
            }
            cancel.ThrowIfCancellationRequested();
            // The manifest is written only after every file is copied, so an interrupted staging
            // folder has no import.json.
            var manifest = new ImportManifest(1, game.Id, iso, file.Length, file.LastWriteTimeUtc.Ticks,
                hash, imported.ToArray());
            File.WriteAllText(Path.Combine(staging, "import.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions
                { WriteIndented = true }));
            // A stale destination is renamed aside with a random suffix rather than deleted, and
            // it stays in root.
            if (Directory.Exists(destination))
            {
                Directory.Move(destination,
                    destination + ".previous-" + Guid.NewGuid().ToString("N"));
            }
            Directory.Move(staging, destination);
            // Updating the cache lets later Ready and Manifest calls see the new import without
            // rereading it.
            lock (manifests) manifests[destination] = manifest;
            progress?.Report(new(total, total, "Imported", "Importing"));
            return new(destination, Path.Combine(destination, "data", game.ElfName),
                imported.Count, total, false) { Verification = verified.Description };
        }
        finally
        {
            // Runs on success, failure and cancellation; after a successful move staging no longer
            // exists, and only a direct child of root is ever deleted.
            if (Directory.Exists(staging) &&
                Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(root))
            {
                Directory.Delete(staging, true);
            }
        }
    }
}
