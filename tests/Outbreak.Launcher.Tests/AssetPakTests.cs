using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher.Tests;

public sealed class AssetPakTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("assetpak-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static readonly string MemberSha = Convert.ToHexString(SHA256.HashData(MadeUpDisc.Member)).ToLowerInvariant();

    private string Pak(string id, string path = "NETBIO00.DAT/0/1", string? baseSha = null, string text = "Press A",
        string elf = DiscImport.FirstElfSha256, bool member = true)
    {
        var file = Path.Combine(folder, id + ".source.pak");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var manifest = zip.CreateEntry("asset-pak.json").Open())
            JsonSerializer.Serialize(manifest, new
            {
                format = 1, id, name = id, version = "1.0", game = "file1", elfSha256 = elf,
                replace = new[] { new { path, file = "assets/new.bin", baseSha256 = baseSha ?? MemberSha } },
                strings = new[] { new { address = 0x400000, text, original = "Press START" } },
            });
        if (member)
            using (var asset = zip.CreateEntry("assets/new.bin").Open())
                asset.Write("replaced"u8);
        return file;
    }

    private InstalledAssetPak Import(string source) => AssetPaks.Import(source, Path.Combine(folder, "home"), default);

    [Fact]
    public void EnabledPakIsPreparedAsOverlayAndStrings()
    {
        var data = MadeUpDisc.Data(folder);
        var pak = Import(Pak("bigger-text"));
        var logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
        var overlay = AssetPaks.Prepare([pak], data, "file1", logs);
        var prepared = JsonDocument.Parse(File.ReadAllText(Path.Combine(overlay, "overlay.json"))).RootElement.GetProperty("assets")[0];
        Assert.Equal(("NETBIO00.DAT/0/1", MemberSha, "bigger-text"),
            (prepared.GetProperty("path").GetString(), prepared.GetProperty("baseSha256").GetString(), prepared.GetProperty("pack").GetString()));
        Assert.Equal("replaced"u8.ToArray(), File.ReadAllBytes(Path.Combine(overlay, prepared.GetProperty("file").GetString()!)));
        var strings = Path.Combine(logs, "executable-strings.bin");
        Assert.Equal("[EXECUTABLE-STRINGS-1]", ExecutableStrings.RequiredCapability(strings));
        Assert.EndsWith("Press A\0", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(strings)));
    }

    [Theory]
    [InlineData("NETBIO00.DAT/0", null, "Press A", false, "replaces an asset the game does not have: NETBIO00.DAT/0")]
    [InlineData("NETBIO00.DAT/0/1", "00", "Press A", false, "was made for different game files (NETBIO00.DAT/0/1).")]
    [InlineData("NETBIO00.DAT/0/1", null, "Press START!", false, "has a string too long for 0x00400000: at most 11 characters.")]
    [InlineData("NETBIO00.DAT/0/1", null, "Press A", true, "both replace NETBIO00.DAT/0/1. Enable only one of them.")]
    public void PrepareRefuses(string path, string? baseSha, string text, bool twice, string message)
    {
        var data = MadeUpDisc.Data(folder);
        List<InstalledAssetPak> paks = [Import(Pak("first", path, baseSha, text)), .. twice ? [Import(Pak("second"))] : Array.Empty<InstalledAssetPak>()];
        var error = Assert.Throws<IOException>(() => AssetPaks.Prepare(paks, data, "file1", folder));
        Assert.EndsWith(message, error.Message);
    }

    [Theory]
    [InlineData(DiscImport.SecondElfSha256, true, "This asset pack was made for another revision of the game.")]
    [InlineData(DiscImport.FirstElfSha256, false, "This asset pack lists a missing or repeated asset: NETBIO00.DAT/0/1")]
    public void ImportRefuses(string elf, bool member, string message)
    {
        Assert.Equal(message, Assert.Throws<IOException>(() => Import(Pak("refused", elf: elf, member: member))).Message);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(folder, "home", "mods", "asset-paks")));
    }
}
