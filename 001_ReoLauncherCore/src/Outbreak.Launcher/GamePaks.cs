/*
 * Stores a game's disc files in the asset pack without duplicating bytes that exported assets
 * already hold, and rebuilds them again. Plan defines one layout shared by Write and Rebuild:
 * stretches of a file's own zip entry interleaved with exported assets. Write hashes every byte of
 * each file but stores only the gaps, and records the hashes in game/game.json. Read loads that
 * manifest and assets.json. CheckExecutable, Verify and Ensure rebuild files and compare their
 * SHA-256 with the recorded values. Ensure rebuilds into a staging folder under a lock file, then
 * moves it to a folder keyed by the PAK's identity.
 */
namespace Outbreak.Launcher;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Playing from the original asset pack: besides the exported assets it holds every disc file, an archive
/// as the bytes between its exported assets. A pak import rebuilds the disc files and checks each one.
/// </summary>
public static class GamePaks
{
    private const string Header = "game/game.json";

    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private sealed record Manifest(int Format, string Game, string ElfSha256, ImportedFile[] Files);

    private sealed record AssetList(List<OriginalAssetEntry> Entries);

    /// <summary>A stretch of a disc file: the next bytes of its own member, or an exported asset less its first Skip bytes.</summary>
    private readonly record struct Part(long Length, OriginalAssetEntry? Asset, long Skip);

    private static InvalidDataException Invalid(string message, string game) =>
        new(message + " " + DiscValidation.RequiredFor(game));

    private static string Hex(IncrementalHash hash) => Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

    // The exported assets of this file in order; overlapping assets only add the bytes past the previous one.
    private static List<Part> Plan(string name, long length, IEnumerable<OriginalAssetEntry> assets, string game)
    {
        var parts = new List<Part>();
        long at = 0;
        // Only assets whose first path segment is this file name count, in source-offset order.
        // Example: a 100-byte file with asset A at 10 (20 bytes) and asset B at 25 (15 bytes)
        // gives: gap 10; A 20 with skip 0; B 10 with skip 5, since bytes 25–29 came from A; then
        // gap 60.
        foreach (var asset in assets.Where(a => a.Path.Split('/')[0] == name).OrderBy(a => a.SourceOffset))
        {
            // The end test is written as offset > length - bytes, which avoids adding offset and
            // bytes.
            if (asset.SourceOffset < 0 || asset.Bytes < 0 || asset.SourceOffset > length - asset.Bytes)
                throw Invalid("The game PAK is damaged: an asset lies outside " + name + ".", game);
            var end = asset.SourceOffset + asset.Bytes;
            // An asset lying wholly inside bytes already covered adds no part.
            if (end <= at) continue;
            if (asset.SourceOffset > at) parts.Add(new(asset.SourceOffset - at, null, 0));
            parts.Add(new(end - Math.Max(at, asset.SourceOffset), asset, Math.Max(0, at - asset.SourceOffset)));
            at = end;
        }
        if (at < length) parts.Add(new(length - at, null, 0));
        return parts;
    }

    /// <summary>
    /// Any change to the PAK's path (compared case-insensitively), length or write time makes an
    /// existing import not match.
    /// </summary>
    private static bool Matches(ImportManifest? m, FileInfo pak, string game) =>
        m is { Version: 2 } && m.Game == game &&
        string.Equals(m.Source, pak.FullName, StringComparison.OrdinalIgnoreCase) &&
        m.SourceLength == pak.Length && m.SourceWriteTicks == pak.LastWriteTimeUtc.Ticks &&
        m.ElfSha256 == DiscImport.ExpectedElf(game);

    /// <summary>
    /// A quick check with no hashing: the manifest must match the current PAK and the executable
    /// must exist. Unknown game ids and file errors give false.
    /// </summary>
    public static bool Ready(Settings settings, string? gameId)
    {
        try
        {
            var game = GameDefinition.Find(gameId ?? settings.Game.Id);
            var folder = settings.ImportFolder(game.Id);
            var pak = settings.GetGameSource(game.Id);
            return folder.Length != 0 && File.Exists(pak) &&
                   Matches(DiscImport.Manifest(folder), new FileInfo(pak), game.Id) &&
                   File.Exists(Path.Combine(folder, "data", game.ElfName));
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Adds the disc files of <paramref name="data"/> to the pack being exported.</summary>
    public static void Write(ZipArchive writer, string data, string game, List<OriginalAssetEntry> exported,
        IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        // Ordinal order makes the entry order and the manifest's file order the same on every run.
        var paths = Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList();
        long total = paths.Sum(p => new FileInfo(p).Length), done = 0;
        var files = new List<ImportedFile>();
        var buffer = new byte[1 << 20];
        foreach (var path in paths)
        {
            var name = Path.GetRelativePath(data, path).Replace('\\', '/');
            using var input = File.OpenRead(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Asset-covered bytes are still read and hashed, only not written (see the Asset check
            // below). That way the recorded hash covers the whole disc file.
            using (var output = writer.CreateEntry("game/" + name, CompressionLevel.Fastest).Open())
                foreach (var part in Plan(name, input.Length, exported, game))
                    for (var left = part.Length; left > 0;)
                    {
                        cancel.ThrowIfCancellationRequested();
                        var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        // A read of zero before the planned length means the file shrank after its
                        // length was taken.
                        if (read == 0) throw new IOException("A game file changed while it was packed: " + name);
                        hash.AppendData(buffer, 0, read);
                        if (part.Asset is null) output.Write(buffer, 0, read);
                        left -= read;
                        done += read;
                    }
            files.Add(new(name, input.Length, Hex(hash)));
            progress?.Report(new(done, total, name, "Packing game files"));
        }
        // The executable's hash is taken from the hashes just computed, and pack writing fails if
        // the executable is missing.
        var elf = files.SingleOrDefault(f => f.Name == GameDefinition.Find(game).ElfName)
            ?? throw new IOException("The imported game has no executable to pack.");
        // The manifest is written after every file entry, once all hashes are known.
        using var header = writer.CreateEntry(Header, CompressionLevel.Fastest).Open();
        JsonSerializer.Serialize(header, new Manifest(1, game, elf.Sha256, [.. files]), Json);
    }

    private static (Manifest Manifest, List<OriginalAssetEntry> Assets) Read(ZipArchive archive, string game)
    {
        T Load<T>(string name)
        {
            var entry = archive.GetEntry(name);
            // Entries over 64 MiB are treated as missing rather than deserialized.
            if (entry is null || entry.Length > 64L * 1024 * 1024)
                throw Invalid("This is not a game PAK: " + name + " is missing.", game);
            using var stream = entry.Open();
            return JsonSerializer.Deserialize<T>(stream, Json) ?? throw Invalid("The game PAK is damaged: " + name + ".", game);
        }
        var manifest = Load<Manifest>(Header);
        if (manifest.Format != 1 || manifest.Game != game || manifest.Files is not { Length: > 0 } ||
            manifest.Files.Any(f => f is null || !DiscImport.SafeRelative(f.Name) || f.Length < 0))
            throw Invalid(manifest.Game is "file1" or "file2" && manifest.Game != game
                ? "Wrong game selected: this PAK holds the other game." : "The game PAK's file list is invalid.", game);
        // A null asset list counts as empty, so the file is rebuilt from its own entry alone.
        return (manifest, Load<AssetList>("assets.json").Entries ?? []);
    }

    // Rebuilds one disc file into output and returns its SHA-256.
    private static string Rebuild(ZipArchive archive, ImportedFile file, List<OriginalAssetEntry> assets, string game,
        Stream output, byte[] buffer, Action<int> advance, CancellationToken cancel)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The file's own entry is read sequentially across all gap parts, so parts must come in
        // Plan's order.
        using var own = (archive.GetEntry("game/" + file.Name) ?? throw Invalid("The game PAK is missing " + file.Name + ".", game)).Open();
        void Copy(Stream source, long count, bool keep, string name)
        {
            for (var left = count; left > 0;)
            {
                cancel.ThrowIfCancellationRequested();
                var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0) throw Invalid("The game PAK is damaged: " + name + " is truncated.", game);
                if (keep)
                {
                    output.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                    advance(read);
                }
                left -= read;
            }
        }
        foreach (var part in Plan(file.Name, file.Length, assets, game))
        {
            // Each asset part opens a fresh entry stream, which is why Skip is read and thrown
            // away first.
            using var asset = part.Asset is null ? null
                : (archive.GetEntry(part.Asset.File) ?? throw Invalid("The game PAK is missing " + part.Asset.Path + ".", game)).Open();
            // Skip bytes are the overlap already written by the previous asset. They are read but
            // not written, hashed or counted. Gap parts have Skip 0.
            Copy(asset ?? own, part.Skip, false, part.Asset?.Path ?? file.Name);
            Copy(asset ?? own, part.Length, true, part.Asset?.Path ?? file.Name);
        }
        // Bytes left in the own entry after every gap means it is longer than the plan expects.
        if (own.Read(buffer, 0, 1) != 0) throw Invalid("The game PAK is damaged: " + file.Name + " is too long.", game);
        return Hex(hash);
    }

    // The executable must be the supported one, as for a disc.
    private static void CheckExecutable(ZipArchive archive, string game, Manifest manifest, List<OriginalAssetEntry> assets, byte[] buffer)
    {
        var expected = DiscImport.ExpectedElf(game);
        var elf = manifest.Files.SingleOrDefault(f => f.Name == GameDefinition.Find(game).ElfName)
            ?? throw Invalid("The game PAK has no game executable.", game);
        // Three checks must all give the expected hash: the manifest's stated one, the file
        // entry's, and the hash of the bytes actually rebuilt. This makes a forged manifest alone
        // insufficient.
        if (manifest.ElfSha256 != expected || elf.Sha256 != expected ||
            Rebuild(archive, elf, assets, game, Stream.Null, buffer, _ => { }, default) != expected)
            throw Invalid("Unsupported revision or modified/damaged executable in the game PAK; its SHA-256 does not match the supported build.", game);
    }

    /// <summary>Checks the chosen PAK's game and executable (the files themselves are checked when it is imported).</summary>
    public static void Check(string file, string game)
    {
        using var archive = ZipFile.OpenRead(file);
        var (manifest, assets) = Read(archive, game);
        // Only the executable is rebuilt here. That is much cheaper than Verify, which rebuilds
        // every file.
        CheckExecutable(archive, game, manifest, assets, new byte[1 << 20]);
    }

    /// <summary>Rebuilds every disc file of a written pack and checks it, then its executable.</summary>
    public static void Verify(ZipArchive archive, string game, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var (manifest, assets) = Read(archive, game);
        var buffer = new byte[1 << 20];
        long total = manifest.Files.Sum(f => f.Length), done = 0;
        foreach (var file in manifest.Files)
            if (Rebuild(archive, file, assets, game, Stream.Null, buffer, n => done += n, cancel) != file.Sha256)
                throw Invalid("The game PAK is damaged: " + file.Name + " does not match its checksum.", game);
            else progress?.Report(new(done, total, file.Name, "Verifying game PAK"));
        CheckExecutable(archive, game, manifest, assets, buffer);
    }

    /// <summary>Imports a game PAK into imports/&lt;game&gt;/pak-&lt;key&gt;, or reuses <paramref name="folder"/> when it already holds it.</summary>
    public static Task<ImportedDisc> Ensure(string pak, string game, IProgress<ImportProgress>? progress,
        CancellationToken cancel, string folder) => Task.Run(() =>
    {
        // The full path is what Matches and the key compare, so relative and absolute spellings
        // agree.
        var file = new FileInfo(Path.GetFullPath(pak));
        var definition = GameDefinition.Find(game);
        var verification = "Verified game PAK: " + definition.Name;
        ImportedDisc? Reuse(string candidate) =>
            candidate.Length != 0 && DiscImport.Manifest(candidate) is { } m && Matches(m, file, game) &&
            DiscImport.Complete(candidate, m, definition)
                ? new(candidate, Path.Combine(candidate, "data", definition.ElfName), m.Files.Length, m.Files.Sum(f => f.Length), true)
                { Verification = verification }
                : null;
        // The caller's folder is tried before the archive is even opened.
        if (Reuse(folder) is { } current) return current;

        progress?.Report(new(0, 0, "Checking game, region and executable revision", "Checking PAK"));
        using var archive = ZipFile.OpenRead(file.FullName);
        var (manifest, assets) = Read(archive, game);
        var buffer = new byte[1 << 20];
        // The executable is checked before any lock is taken or anything is written to disk.
        CheckExecutable(archive, game, manifest, assets, buffer);

        var root = Path.Combine(Settings.Home, "imports", game);
        Directory.CreateDirectory(root);
        // FileShare.None keeps the lock file exclusive until the import returns. A second import
        // of the same game elsewhere fails to open it.
        using var _ = new FileStream(Path.Combine(root, "import.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var expected = DiscImport.ExpectedElf(game);
        // The same PAK file gives the same key and folder; a changed path, length, write time or
        // expected executable gives a new one.
        var key = "pak-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{file.FullName}\n{file.Length}\n{file.LastWriteTimeUtc.Ticks}\n{expected}"))).ToLowerInvariant();
        var destination = Path.Combine(root, key);
        // Checked again under the lock, in case another import finished while this one waited.
        if (Reuse(destination) is { } existing) return existing;

        long total = manifest.Files.Sum(f => f.Length), done = 0;
        var staging = Path.Combine(root, key + ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // Requires the total of the file lengths plus 64 MiB of free space.
            if (new DriveInfo(Path.GetPathRoot(staging)!).AvailableFreeSpace < total + 64L * 1024 * 1024)
                throw new IOException("Not enough disk space to import this game PAK.");
            foreach (var entry in manifest.Files)
            {
                var target = Path.Combine(staging, "data", entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew throws if the target already exists, so a name repeated in the
                // manifest fails instead of being overwritten.
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                    if (Rebuild(archive, entry, assets, game, output, buffer, n => done += n, cancel) != entry.Sha256)
                        throw Invalid("The game PAK is damaged: " + entry.Name + " does not match its checksum.", game);
                progress?.Report(new(done, total, entry.Name, "Importing"));
            }
            cancel.ThrowIfCancellationRequested();
            var imported = new ImportManifest(2, game, file.FullName, file.Length, file.LastWriteTimeUtc.Ticks,
                expected, manifest.Files);
            // import.json goes into staging before the move, so the destination appears complete
            // in a single Move.
            File.WriteAllText(Path.Combine(staging, "import.json"), JsonSerializer.Serialize(imported,
                new JsonSerializerOptions { WriteIndented = true }));
            // A destination that failed Reuse is renamed aside, not deleted.
            if (Directory.Exists(destination))
                Directory.Move(destination, destination + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(staging, destination);
            progress?.Report(new(total, total, "Imported", "Importing"));
            return new ImportedDisc(destination, Path.Combine(destination, "data", definition.ElfName),
                manifest.Files.Length, total, false) { Verification = verification };
        }
        finally
        {
            // After a successful move, staging no longer exists. Otherwise it is deleted only when
            // its parent is the imports root.
            if (Directory.Exists(staging) &&
                Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(root))
                Directory.Delete(staging, true);
        }
    }, cancel);
}
