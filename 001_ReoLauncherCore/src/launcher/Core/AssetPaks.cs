using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outbreak.Launcher;

public sealed record InstalledAssetPak(
    string File,
    AssetPakManifest? Manifest,
    string? Error);

public sealed record AssetIndexEntry(
    string Path,
    string Name,
    long Offset,
    long Size,
    bool IsArchive);

public sealed record AssetArchive(
    string File,
    long Size,
    long LastWriteUtcTicks);

public sealed record AssetIndex(
    int Format,
    string Game,
    string ElfSha256,
    List<AssetArchive> Archives,
    List<AssetIndexEntry> Entries);

public sealed record PreparedAsset(
    string Path,
    string File,
    long Size,
    string BaseSha256,
    string Sha256,
    string Pack);
