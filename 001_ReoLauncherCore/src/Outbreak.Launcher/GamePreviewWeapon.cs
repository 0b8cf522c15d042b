/*
 * Finds the standard handgun model and moves it with a hand joint. ReadFromSource walks the
 * candidate model banks lazily: either zip entries listed in a pack's assets.json, or the members
 * of the archive's top entry. It keeps those whose 48-byte header carries the TEX, AMO and AHI
 * tags and returns the first that DecodeHandgun accepts. Update then rewrites the shared vertex
 * arrays from bind copies taken at construction, so each call places the gun from its rest pose
 * for the given hand matrix.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

/// <summary>The original standard handgun (the first object of a TEX/AMO/AHI model bank in NETBIO00.DAT/0), held in Kevin's hand.</summary>
internal sealed class GamePreviewWeapon
{
    /// <summary>
    /// Upper bound on a bank's size, 2 MiB. Larger members are skipped before any byte of them is
    /// read.
    /// </summary>
    private const int MaxBank = 2 * 1024 * 1024;
    // The meshes share one position and one normal array; Update rewrites them from the bind copies.
    private readonly Vector3[] bindPositions, bindNormals, positions, normals;
    internal IEnumerable<PreviewTexture> Textures { get; }
    internal IEnumerable<PreviewMesh> Meshes { get; }
    /// <summary>The joint the handgun follows: the first of the hand joints (28-31) the original handgun motion animates.</summary>
    internal int HandJoint => 28;

    /// <summary>
    /// Takes the arrays of mesh 0 as the shared ones, so every mesh that uses those same arrays
    /// moves with Update.
    /// </summary>
    private GamePreviewWeapon(List<PreviewMesh> meshes, List<PreviewTexture> textures)
    {
        Meshes = meshes;
        Textures = textures;
        positions = meshes[0].Positions;
        normals = meshes[0].Normals;
        bindPositions = [.. positions];
        bindNormals = [.. normals];
    }

    /// <summary>
    /// Each vertex starts again from its bind copy, so repeated calls do not build on one another.
    /// A normal that collapses to near zero length under the matrix becomes UnitY instead of being
    /// normalised.
    /// </summary>
    internal void Update(Matrix4x4 handWorld)
    {
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = Vector3.Transform(bindPositions[i], handWorld);
            var normal = Vector3.TransformNormal(bindNormals[i], handWorld);
            normals[i] = normal.LengthSquared() > 0.00000001f ? Vector3.Normalize(normal) : Vector3.UnitY;
        }
    }

    /// <summary>The handgun from an asset pack or a NETBIO00.DAT: the first model bank there that decodes as the standard handgun.</summary>
    internal static GamePreviewWeapon? ReadFromSource(string source, string game)
    {
        // Only the file1 and file2 games, and only a source path that exists as a file, are
        // searched.
        if ((game is not "file1" and not "file2") || !File.Exists(source)) return null;
        // The enumerator opens the zip or archive lazily. Returning from inside the loop disposes
        // it, which closes the file.
        foreach (var bank in Banks(source))
            try
            {
                var (meshes, textures) = GamePreviewAssets.DecodeHandgun(bank);
                return new(meshes, textures);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException or IndexOutOfRangeException) { }
        return null;
    }

    /// <summary>
    /// A bank is recognised only by its header: the tags TEX, AMO and AHI, each ending in a zero
    /// byte, at offsets 0, 16 and 32.
    /// </summary>
    private static bool Bank(ReadOnlySpan<byte> head) =>
        head.Length >= 48 && head[..4].SequenceEqual("TEX\0"u8) && head.Slice(16, 4).SequenceEqual("AMO\0"u8) && head.Slice(32, 4).SequenceEqual("AHI\0"u8);

    private static IEnumerable<byte[]> Banks(string source)
    {
        var head = new byte[48];
        if (Path.GetExtension(source).Equals(".pak", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(source);
            // The index entry is read only if it is at most 32 MiB (32 << 20). A pack without it
            // yields nothing.
            if (zip.GetEntry("assets.json") is not { Length: <= 32 << 20 } index) yield break;
            using var stream = index.Open();
            using var document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) yield break;
            foreach (var item in entries.EnumerateArray())
            {
                // An entry counts only if its path is NETBIO00.DAT/0/ followed by digits, its file
                // names a zip entry, and that entry holds 48 to MaxBank bytes. Anything else in
                // the list is skipped.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("path", out var path) || path.ValueKind != JsonValueKind.String ||
                    !Regex.IsMatch(path.GetString()!, @"\ANETBIO00\.DAT/0/\d+\z") || !item.TryGetProperty("file", out var file) ||
                    file.ValueKind != JsonValueKind.String || zip.GetEntry(file.GetString()!) is not { Length: >= 48 and <= MaxBank } member) continue;
                // The header is read from one stream and the full bank from a fresh Open, so the
                // whole member is loaded only after the tags match.
                using (var input = member.Open()) input.ReadExactly(head);
                if (!Bank(head)) continue;
                var bank = new byte[member.Length];
                using (var input = member.Open()) input.ReadExactly(bank);
                yield return bank;
            }
            yield break;
        }
        // Sources other than a pack must be a file named NETBIO00.DAT.
        if (!Path.GetFileName(source).Equals("NETBIO00.DAT", StringComparison.OrdinalIgnoreCase)) yield break;
        using var archive = File.OpenRead(source);
        var rom = BackgroundVideos.Entry(archive, new(0, archive.Length));
        // The member count is the 32-bit little-endian value four bytes into the top entry.
        archive.Position = rom.Offset + 4;
        archive.ReadExactly(head.AsSpan(0, 4));
        var count = BinaryPrimitives.ReadInt32LittleEndian(head);
        // The count comes from the file, so the loop stops at 65,536 whatever it says. Members
        // whose entry cannot be read are skipped.
        for (int i = 0; i < count && i < 65_536; i++)
        {
            BackgroundVideos.Range member;
            try { member = BackgroundVideos.Entry(archive, rom, i); }
            catch (InvalidDataException) { continue; }
            if (member.Length is < 48 or > MaxBank) continue;
            archive.Position = member.Offset;
            archive.ReadExactly(head);
            if (!Bank(head)) continue;
            var bank = new byte[member.Length];
            archive.Position = member.Offset;
            archive.ReadExactly(bank);
            yield return bank;
        }
    }
}
