/*
 * Finds the character model for the preview. An import's NETBIO00.DAT is searched two entry levels
 * deep, and the chosen member is read whole under the MaxModel cap, then decoded and prepared.
 * Without that archive, the newest export pack is loaded instead, or null is returned.
 */
namespace Outbreak.Launcher;

internal static partial class GamePreviewAssets
{
    /// <summary>Kevin from an import's NETBIO00.DAT, or else from the newest original asset export of that game.</summary>
    internal static GamePreviewScene? Load(string source, string game, string home)
    {
        var archive = Path.Combine(source, "data", "NETBIO00.DAT");
        if (source.Length != 0 && File.Exists(archive))
        {
            byte[] model;
            using (var file = File.OpenRead(archive))
            {
                var top = BackgroundVideos.Entry(file, new(0, file.Length));
                var member = BackgroundVideos.Entry(file, top, game == "file2" ? 508 : 491);
                Require(member.Length is > 0 and <= MaxModel, "Oversized preview model.");
                model = new byte[member.Length];
                file.Position = member.Offset;
                file.ReadExactly(model);
            }
            return Prepare(Decode(model, archive), archive, game);
        }
        var exports = AssetExports.GameFolder(game, home);
        // Packs are looked for exactly two folder levels below the export folder. MaxBy gives null
        // when there are none, and then Load returns null.
        var pak = !Directory.Exists(exports) ? null : Directory.EnumerateDirectories(exports).SelectMany(Directory.EnumerateDirectories)
            .Select(folder => Path.Combine(folder, "original-assets.pak")).Where(File.Exists).MaxBy(File.GetLastWriteTimeUtc);
        return pak is null ? null : LoadPak(pak, game);
    }
}
