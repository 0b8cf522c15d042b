/*
 * Plain settable data types describing an asset pack: identifying text, a format number, a target
 * executable hash, and lists of file replacements and executable string replacements. No behavior
 * lives in either class.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Outbreak.Launcher;

public sealed class AssetReplacement
{
    public string Path { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the other strings here, which default to empty.
    /// </summary>
    public string? BaseSha256 { get; set; }
}

public sealed class AssetPakManifest
{
    public int Format { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string Game { get; set; } = "";
    public string ElfSha256 { get; set; } = "";
    public List<AssetReplacement> Replace { get; set; } = [];
    public List<ExecutableStringReplacement> Strings { get; set; } = [];
}
