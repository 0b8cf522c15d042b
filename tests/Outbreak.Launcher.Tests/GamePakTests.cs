using System.IO.Compression;

namespace Outbreak.Launcher.Tests;

public sealed class GamePakTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gamepak-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private const string ExecutableRefused = "Unsupported revision or modified/damaged executable in the game PAK; its SHA-256 does not match the supported build. " + DiscValidation.Required;

    [Fact]
    public void ExportOfAMadeUpDiscRebuildsEveryFileThenRefusesItsExecutable()
    {
        // The pack is written from the index of the nested archives and checked by rebuilding each disc file;
        // only then does the executable check end the export.
        var data = MadeUpDisc.Data(folder);
        var error = Assert.Throws<InvalidDataException>(() =>
            AssetExports.Export(data, "file1", DiscImport.FirstElfSha256, null, default, Path.Combine(folder, "home")));
        Assert.Equal(ExecutableRefused, error.Message);
    }

    [Fact]
    public void ExportIsReusedUntilItsPackChanges()
    {
        var data = MadeUpDisc.Data(folder);
        var home = Path.Combine(folder, "home");
        OriginalAssetExport Export() => AssetExports.Export(data, "file1", DiscImport.FirstElfSha256, null, default, home,
            AssetPaks.Index(data, "file1", null, default));
        var first = Export();
        var again = Export();
        Assert.Equal((first.Root, false, true), (again.Root, first.Reused, again.Reused));
        Assert.Equal((6, 12L), (again.Entries, again.PayloadBytes - MadeUpDisc.Member.Length));
        File.SetLastWriteTimeUtc(Path.Combine(first.Root, "original-assets.pak"), DateTime.UtcNow.AddHours(-1));
        var changed = Export();
        Assert.False(changed.Reused);
        Assert.NotEqual(first.Root, changed.Root);
    }

    [Fact]
    public void PakRefusesAnotherExecutableAnotherGameAndDamage()
    {
        var data = MadeUpDisc.Data(folder);
        var pak = Path.Combine(folder, "game.pak");
        using (var zip = ZipFile.Open(pak, ZipArchiveMode.Create))
        {
            GamePaks.Write(zip, data, "file1", [], null, default);
            using var assets = new StreamWriter(zip.CreateEntry("assets.json").Open());
            assets.Write("""{"entries":[]}""");
        }
        Assert.Equal(ExecutableRefused, Assert.Throws<InvalidDataException>(() => GamePaks.Check(pak, "file1")).Message);
        Assert.StartsWith("Wrong game selected: this PAK holds the other game.",
            Assert.Throws<InvalidDataException>(() => GamePaks.Check(pak, "file2")).Message);
        using (var zip = ZipFile.Open(pak, ZipArchiveMode.Update))
        {
            zip.GetEntry("game/SYSTEM.CNF")!.Delete();
            using var damaged = zip.CreateEntry("game/SYSTEM.CNF").Open();
            damaged.Write(MadeUpDisc.Cnf("SLUS_207.66"));
        }
        using var read = ZipFile.OpenRead(pak);
        Assert.StartsWith("The game PAK is damaged: SYSTEM.CNF does not match its checksum.",
            Assert.Throws<InvalidDataException>(() => GamePaks.Verify(read, "file1", null, default)).Message);
    }
}
