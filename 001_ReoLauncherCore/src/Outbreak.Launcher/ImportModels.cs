using System.Text.Json.Serialization;

namespace Outbreak.Launcher;

/// <summary>Progress callback payload for archive imports.</summary>
public record ImportProgress(long Completed, long Total, string File, string Stage = "Importing")
{
    /// <summary>
    /// Zero Total reports 0 instead of NaN or infinity; multiplying by 100d first stays in double,
    /// so 3 of 8 gives 37.5.
    /// </summary>
    public double Percent => Total != 0 ? Completed * 100d / Total : 0d;
}

/// <summary>Result of a strict disc import.</summary>
public record ImportedDisc(string Root, string Elf, int Files, long Bytes, bool Reused)
{
    /// <summary>
    /// Defaults to an empty string, never null, when not set.
    /// </summary>
    public string Verification { get; init; } = "";
}

/// <summary>Disc cache manifest file record.</summary>
public record ImportedFile(string Name, long Length, string Sha256);

/// <summary>Disc cache manifest.</summary>
public record ImportManifest(int Version, string Game, string Source, long SourceLength,
    long SourceWriteTicks, string ElfSha256, ImportedFile[] Files);
