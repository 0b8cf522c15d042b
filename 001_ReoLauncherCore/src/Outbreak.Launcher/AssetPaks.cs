/*
 * Manages asset packs, which are zip files carrying an asset-pak.json manifest and kept under the
 * home folder's mods/asset-paks. Load and Import both run every pack through Read's validation,
 * and Selected narrows the loaded packs to the enabled ones of the current game. Index walks the
 * disc's AFS archives, nested ones included, into a flat list of members keyed by paths such as
 * "NETBIO00.DAT/0/491". Prepare uses that index to check each replacement against the disc by
 * SHA-256 and extracts the replacements into an overlay folder with an overlay.json listing. It
 * also gathers string patches for the executable into executable-strings.bin.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

/// <summary>
/// One .pak file on disk. Load gives it a manifest and an empty Error when Read succeeds, or a null
/// manifest and the exception's message otherwise.
/// </summary>
public sealed record InstalledAssetPak(
    string File,
    AssetPakManifest? Manifest,
    string? Error);

/// <summary>
/// Path is the archive file name followed by one "/index" per nesting level. Offset is absolute
/// within that disc file. IsArchive marks a member that itself parsed as an AFS table.
/// </summary>
public sealed record AssetIndexEntry(
    string Path,
    string Name,
    long Offset,
    long Size,
    bool IsArchive);

/// <summary>
/// One disc archive file as returned by AssetExports.Snapshot, which Index copies into the
/// AssetIndex it returns.
/// </summary>
public sealed record AssetArchive(
    string File,
    long Size,
    long LastWriteUtcTicks);

/// <summary>
/// Index always builds this with Format 1 and the expected executable hash for the game rather than
/// a measured one.
/// </summary>
public sealed record AssetIndex(
    int Format,
    string Game,
    string ElfSha256,
    List<AssetArchive> Archives,
    List<AssetIndexEntry> Entries);

/// <summary>
/// One extracted replacement that Prepare lists in overlay.json. File is the overlay file name such
/// as "00000.bin", BaseSha256 hashes the disc original, Sha256 hashes the extracted file, and Pack
/// is the manifest id.
/// </summary>
public sealed record PreparedAsset(
    string Path,
    string File,
    long Size,
    string BaseSha256,
    string Sha256,
    string Pack);

/// <summary>
/// Installed asset packs: .pak files with an asset-pak.json manifest whose assets and executable strings
/// replace the original ones. A launch copies the enabled packs' assets into a session overlay for the game.
/// </summary>
public static class AssetPaks
{
    private const string ManifestEntry = "asset-pak.json";

    /// <summary>
    /// These options are shared by manifest parsing, where names are matched case-insensitively,
    /// and by overlay.json output, which uses camel-case names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static string Folder => FolderIn(Settings.Home);

    private static string FolderIn(string home) => Path.Combine(home, "mods", "asset-paks");

    /// <summary>
    /// The attribute lets callers treat the checked condition as true afterwards, so non-null
    /// checks carry over. Throwing IOException puts every validation failure under the exceptions
    /// that Load and Import handle.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool value, string message)
    {
        if (!value) throw new IOException(message);
    }

    /// <summary>Every installed pack; a pack that cannot be used has no manifest and says why.</summary>
    public static List<InstalledAssetPak> Load()
    {
        // A missing folder means no packs rather than an error.
        if (!Directory.Exists(Folder)) return [];
        // Sorting by name, ignoring case, gives a fixed order because enumeration order is not
        // defined.
        return [.. Directory.EnumerateFiles(Folder, "*.pak").Order(StringComparer.OrdinalIgnoreCase).Select(file =>
        {
            // A failure keeps the file listed with its message. Exceptions other than these three
            // propagate.
            try { return new InstalledAssetPak(file, Read(file), ""); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            { return new InstalledAssetPak(file, null, ex.Message); }
        })];
    }

    /// <summary>The enabled packs of the selected game, in the order they were enabled.</summary>
    public static List<InstalledAssetPak> Selected(Settings settings) =>
        [.. Load().Where(p => p.Manifest?.Game == settings.Game.Id && settings.EnabledAssetPaks.Contains(p.Manifest.Id))
            .OrderBy(p => settings.EnabledAssetPaks.IndexOf(p.Manifest!.Id))];

    /// <summary>Checks a pack and installs it as &lt;id&gt;.pak, replacing an older copy of the same pack.</summary>
    public static InstalledAssetPak Import(string source, string? home, CancellationToken cancel)
    {
        // A null home falls back to the configured home folder.
        var folder = FolderIn(home ?? Settings.Home);
        Directory.CreateDirectory(folder);
        // The leading dot, the ".tmp" ending and the GUID keep this copy out of Load's "*.pak"
        // filter and away from other imports.
        var temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Validation reads this copy, so the bytes that were checked are exactly the bytes
            // that get installed.
            File.Copy(source, temporary);
            cancel.ThrowIfCancellationRequested();
            AssetPakManifest manifest;
            // A corrupt zip surfaces from ZipFile as InvalidDataException and is rewrapped as
            // IOException. Read's own checks already throw IOException.
            try { manifest = Read(temporary); }
            catch (InvalidDataException ex) { throw new IOException("This asset pack is damaged: " + ex.Message, ex); }
            // The installed name comes from the manifest id, not the source file name, so
            // re-importing a pack with the same id overwrites it.
            var target = Path.Combine(folder, manifest.Id + ".pak");
            File.Move(temporary, target, true);
            return new(target, manifest, "");
        }
        finally
        {
            // This removes the copy when validation or cancellation stopped the import. After a
            // successful move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static AssetPakManifest Read(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        var entry = zip.GetEntry(ManifestEntry);
        // The manifest must be non-empty and at most 1 MiB (1 << 20 = 1,048,576 bytes).
        Require(entry is { Length: > 0 and <= 1 << 20 }, "This asset pack has no " + ManifestEntry + ".");
        AssetPakManifest? manifest;
        using (var stream = entry.Open())
            try { manifest = JsonSerializer.Deserialize<AssetPakManifest>(stream, Json); }
            catch (JsonException ex) { throw new IOException("This asset pack's manifest is invalid: " + ex.Message, ex); }
        // The id pattern allows 1 to 64 characters starting with a letter or digit, which keeps it
        // usable as the file name Import gives the pack.
        Require(manifest is { Format: 1 } && manifest.Replace is not null && manifest.Strings is not null &&
            Regex.IsMatch(manifest.Id ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"),
            "This asset pack's manifest needs format 1 and an id of letters, digits, '.', '_' and '-'.");
        Require(manifest.Game is "file1" or "file2", "This asset pack names no supported game.");
        // The pack must name the exact executable hash DiscImport expects for the game.
        Require(manifest.ElfSha256 == DiscImport.ExpectedElf(manifest.Game), "This asset pack was made for another revision of the game.");
        // Each replacement must be non-null, must have a path not already listed (compared
        // ordinally), and must point at an entry present in the zip.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in manifest.Replace)
            Require(item is not null && paths.Add(item.Path) && zip.GetEntry(item.File) is not null,
                "This asset pack lists a missing or repeated asset: " + item?.Path);
        // Thanks to &&, DistinctBy only runs once every string is known to be non-null with text.
        // A count drop, such as 3 strings with 2 distinct addresses, means a repeated address.
        Require(manifest.Strings.All(s => s?.Text is not null) && manifest.Strings.DistinctBy(s => s.Address).Count() == manifest.Strings.Count,
            "This asset pack lists an executable string twice or without text.");
        return manifest;
    }

    /// <summary>
    /// The AFS archives of the disc (NETBIO*.DAT) and every member, nested archives included: a member's path is its
    /// archive's path and its index ("NETBIO00.DAT/0/491"), its offset is in the disc file, its name from the archive's name table.
    /// </summary>
    public static AssetIndex Index(string data, string game, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var archives = AssetExports.Snapshot(data, game);
        var entries = new List<AssetIndexEntry>();
        // This 8-byte buffer is reused by every Table probe: 4 magic bytes, then the little-endian
        // member count.
        var header = new byte[8];
        foreach (var archive in archives)
        {
            progress?.Report(new(entries.Count, 0, archive.File, "Indexing original assets"));
            using var file = File.OpenRead(Path.Combine(data, archive.File));
            byte[] Read(long offset, int count)
            {
                var bytes = new byte[count];
                file.Position = offset;
                file.ReadExactly(bytes);
                return bytes;
            }
            // An archive's table, or null when this extent is not a readable AFS archive.
            (uint Offset, uint Size)[]? Table(long origin, long length)
            {
                // 16 bytes is the smallest extent that holds the header plus one table entry.
                if (length < 16) return null;
                file.Position = origin;
                file.ReadExactly(header);
                var count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                // The table of count 8-byte entries must fit after the header; for example, count
                // 3 needs 8 + 24 = 32 bytes.
                if (!header.AsSpan(0, 4).SequenceEqual("AFS\0"u8) || count is < 1 or > 65_536 || 8L + count * 8L > length) return null;
                var table = Read(origin + 8, count * 8);
                var members = new (uint Offset, uint Size)[count];
                for (var i = 0; i < count; i++)
                {
                    members[i] = (BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 8)), BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 8 + 4)));
                    // Every non-empty member must start after the table and end inside the extent.
                    // Subtracting from length avoids adding offset and size. One bad member
                    // rejects the whole extent as an archive.
                    if (members[i].Size != 0 && (members[i].Offset < 8L + count * 8L || members[i].Offset > length - members[i].Size)) return null;
                }
                return members;
            }
            // The 8 bytes after the member table hold the name table's offset (relative to origin)
            // and its size. Any name that cannot be read stays "".
            string[] Names(long origin, long length, int count)
            {
                var names = new string[count];
                Array.Fill(names, "");
                if (8L + count * 8L + 8 > length) return names;
                var table = Read(origin + 8 + count * 8L, 8);
                long at = BinaryPrimitives.ReadUInt32LittleEndian(table), size = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(4));
                // Each name record is 48 bytes, so count 10 needs at least 480. An offset of 0
                // means there is no name table.
                if (at == 0 || size < count * 48L || at > length - count * 48L) return names;
                var records = Read(origin + at, count * 48);
                for (var i = 0; i < count; i++)
                {
                    var name = records.AsSpan(i * 48, 32);
                    var end = name.IndexOf((byte)0);
                    // A name is the record's first 32 bytes up to the first zero byte, decoded as
                    // Latin-1 and trimmed.
                    names[i] = Encoding.Latin1.GetString(end < 0 ? name : name[..end]).Trim();
                }
                return names;
            }
            // Members are recorded in table order, and each readable nested archive is walked
            // right after its own entry, depth-first.
            void Walk(string path, long origin, long length, (uint Offset, uint Size)[] members, int depth)
            {
                var names = Names(origin, length, members.Length);
                for (var i = 0; i < members.Length; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Empty members are skipped but keep their index, so paths always use the
                    // original member numbers.
                    if (members[i].Size == 0) continue;
                    Require(entries.Count < 200_000, "The game's archives hold too many assets.");
                    long offset = origin + members[i].Offset, size = members[i].Size;
                    // Beyond 8 levels of nesting, members are recorded as plain assets without
                    // probing.
                    var nested = depth < 8 ? Table(offset, size) : null;
                    entries.Add(new(path + "/" + i, names[i], offset, size, nested is not null));
                    if (nested is not null) Walk(path + "/" + i, offset, size, nested, depth + 1);
                }
            }
            // The whole file must be an AFS archive, unlike nested members, which silently count
            // as plain data when they don't parse.
            var top = Table(0, file.Length);
            Require(top is not null, "The asset archive is not an AFS archive: " + archive.File);
            Walk(archive.File, 0, file.Length, top!, 0);
        }
        return new(1, game, DiscImport.ExpectedElf(game), archives, entries);
    }

    private static string Sha(string discRoot, AssetIndexEntry entry)
    {
        // The disc file is the first path segment, and the hash covers the member's bytes streamed
        // in 1 MiB chunks.
        using var file = File.OpenRead(Path.Combine(discRoot, entry.Path[..entry.Path.IndexOf('/')]));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        file.Position = entry.Offset;
        for (var left = entry.Size; left > 0;)
        {
            var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            // A read of zero bytes before Size is reached means the disc file is shorter than the
            // index says.
            Require(read > 0, "The imported game data is truncated: " + entry.Path);
            hash.AppendData(buffer, 0, read);
            left -= read;
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Copies the packs' assets into &lt;logs&gt;/asset-overlay (with overlay.json listing them) and writes their string
    /// replacements to &lt;logs&gt;/executable-strings.bin. Returns the overlay folder, or "" when no asset is replaced.
    /// </summary>
    public static string Prepare(IReadOnlyList<InstalledAssetPak> paks, string discRoot, string game, string logs,
        CancellationToken cancel = default)
    {
        // With no packs, nothing is written and "" tells the caller there is no overlay.
        if (paks.Count == 0) return "";
        // The disc is re-indexed on every call, and entries are keyed by path for lookups.
        var index = Index(discRoot, game, null, cancel).Entries.ToDictionary(e => e.Path, StringComparer.Ordinal);
        var overlay = Path.Combine(logs, "asset-overlay");
        var prepared = new List<PreparedAsset>();
        var strings = new Dictionary<uint, (byte[] Bytes, string Pack)>();
        // Executable string references are read lazily, only once a pack has strings, and then
        // reused for later packs.
        Dictionary<uint, ElfString>? references = null;
        foreach (var pak in paks)
        {
            var manifest = pak.Manifest;
            Require(manifest is not null && string.IsNullOrEmpty(pak.Error),
                string.IsNullOrEmpty(pak.Error) ? "Invalid asset pack: " + pak.File : pak.Error);
            Require(manifest.Game == game && manifest.ElfSha256 == DiscImport.ExpectedElf(game),
                $"The asset pack {manifest.Name} belongs to another game.");
            using var zip = ZipFile.OpenRead(pak.File);
            foreach (var item in manifest.Replace)
            {
                cancel.ThrowIfCancellationRequested();
                // Only leaf assets can be replaced; nested archives themselves cannot.
                Require(index.TryGetValue(item.Path, out var original) && !original.IsArchive,
                    $"The asset pack {manifest.Name} replaces an asset the game does not have: {item.Path}");
                // Duplicates within one pack were rejected by Read, so this catches two enabled
                // packs claiming the same path.
                var owner = prepared.Find(p => p.Path == item.Path);
                Require(owner is null, $"The asset packs {owner?.Pack} and {manifest.Id} both replace {item.Path}. Enable only one of them.");
                var baseSha = Sha(discRoot, original);
                // BaseSha256 is optional; when given, it must match the disc original, ignoring
                // case.
                Require(item.BaseSha256 is null || item.BaseSha256.Equals(baseSha, StringComparison.OrdinalIgnoreCase),
                    $"The asset pack {manifest.Name} was made for different game files ({item.Path}).");
                var member = zip.GetEntry(item.File);
                Require(member is not null, $"The asset pack {manifest.Name} is missing {item.File}.");
                Directory.CreateDirectory(overlay);
                // Files are numbered by position, so the first asset is "00000.bin", the second
                // "00001.bin", and so on.
                var file = $"{prepared.Count:D5}.bin";
                using var hash = SHA256.Create();
                using (var input = member.Open())
                using (var output = File.Create(Path.Combine(overlay, file)))
                using (var hashing = new CryptoStream(output, hash, CryptoStreamMode.Write))
                    input.CopyTo(hashing);
                // The using block has closed the CryptoStream, which finalizes the hash and
                // flushes the file, before the hash and the file length are read here.
                prepared.Add(new(item.Path, file, new FileInfo(Path.Combine(overlay, file)).Length, baseSha,
                    Convert.ToHexString(hash.Hash!).ToLowerInvariant(), manifest.Id));
            }
            foreach (var text in manifest.Strings)
            {
                // Duplicate addresses keep their first reference.
                references ??= ElfStringReferences.Read(Path.Combine(discRoot, GameDefinition.Find(game).ElfName), cancel)
                    .DistinctBy(s => s.Address).ToDictionary(s => s.Address);
                Require(references.TryGetValue(text.Address, out var original),
                    $"The asset pack {manifest.Name} replaces no string of the executable at 0x{text.Address:X8}.");
                Require(text.Original is null || text.Original == original.Text,
                    $"The asset pack {manifest.Name} was made for different text at 0x{text.Address:X8}.");
                Require(text.Text.All(char.IsAscii) && !text.Text.Contains('\0'),
                    $"The asset pack {manifest.Name} has a string that is not plain ASCII at 0x{text.Address:X8}.");
                // Capacity counts the terminating zero, so a capacity of 12 allows 11 characters.
                Require(text.Text.Length < original.Capacity,
                    $"The asset pack {manifest.Name} has a string too long for 0x{text.Address:X8}: at most {original.Capacity - 1} characters.");
                // When the lookup fails, other is default, but the message is only used when it
                // succeeds.
                Require(!strings.TryGetValue(text.Address, out var other),
                    $"The asset packs {other.Pack} and {manifest.Id} both replace the string at 0x{text.Address:X8}. Enable only one of them.");
                // A zero terminator is appended to the ASCII bytes, which is why NUL characters
                // are refused above.
                strings[text.Address] = ([.. Encoding.ASCII.GetBytes(text.Text), 0], manifest.Id);
            }
        }
        // The strings file is written even when no asset is replaced, so string-only packs still
        // return "" while patching the executable.
        if (strings.Count > 0)
            ExecutableStrings.Write(Path.Combine(logs, "executable-strings.bin"), strings.Select(s => KeyValuePair.Create(s.Key, s.Value.Bytes)));
        if (prepared.Count == 0) return "";
        // overlay.json records the format, game and expected executable hash along with every
        // prepared asset, in extraction order.
        File.WriteAllText(Path.Combine(overlay, "overlay.json"), JsonSerializer.Serialize(
            new { format = 1, game, elfSha256 = DiscImport.ExpectedElf(game), assets = prepared }, Json));
        return overlay;
    }
}
