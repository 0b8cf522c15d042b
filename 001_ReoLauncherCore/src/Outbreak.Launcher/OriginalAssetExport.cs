/*
 * Positional records carry asset export results: per-entry path, size, hash and offset, pack
 * totals, and the export root with its reuse flag.
 */
namespace Outbreak.Launcher;

public sealed record OriginalAssetEntry(string Path, string File, string Name, long Bytes, string Sha256, long SourceOffset);
public sealed record OriginalAssetPack(string File, int Entries, long PayloadBytes, long Bytes, long WriteTicks, string Sha256);
public sealed record OriginalAssetExport(string Root, int Entries, long PayloadBytes, bool Reused);
