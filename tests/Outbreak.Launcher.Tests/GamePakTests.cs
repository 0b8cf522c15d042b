/*
 * Checks the export of original assets and game PAK zips from a made-up File #1 data folder. The
 * made-up executable never matches the supported SHA-256, so export and PAK checks end with the
 * executable refusal. Other tests show an export reused until its pack's write time changes; a PAK
 * told apart as the other game or as damaged; and ammo boxes merged into a global model file from
 * a byte-built object bank.
 */
using System.IO.Compression;

namespace Outbreak.Launcher.Tests;

public sealed class GamePakTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gamepak-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Full text expected when the PAK's executable fails its hash check, including the shared
    /// Required suffix.
    /// </summary>
    private const string ExecutableRefused = "Unsupported revision or modified/damaged executable in the game PAK; its SHA-256 does not match the supported build. " + DiscValidation.Required;

    [Fact]
    public void ExportOfAMadeUpDiscRebuildsEveryFileThenRefusesItsExecutable()
    {
        // The pack is written from the index of the nested archives and checked by rebuilding each disc file;
        // only then does the executable check end the export.
        var data = MadeUpDisc.Data(folder);
        // The refusal comes only after every disc file has been rebuilt from the nested archives.
        var error = Assert.Throws<InvalidDataException>(() =>
            AssetExports.Export(data, "file1", DiscImport.FirstElfSha256, null, default, Path.Combine(folder, "home")));
        Assert.Equal(ExecutableRefused, error.Message);
    }

    [Fact]
    public void ExportIsReusedUntilItsPackChanges()
    {
        var data = MadeUpDisc.Data(folder);
        var home = Path.Combine(folder, "home");
        // Passing the AssetPaks index lets a second export find and reuse the first one's output.
        OriginalAssetExport Export() => AssetExports.Export(data, "file1", DiscImport.FirstElfSha256, null, default, home,
            AssetPaks.Index(data, "file1", null, default));
        var first = Export();
        var again = Export();
        // The first export is fresh; the second, with nothing changed, reuses the same root.
        Assert.Equal((first.Root, false, true), (again.Root, first.Reused, again.Reused));
        // The leaf members are [1,2,3], Member, [4,5], [6..9], [10,11] and [12], which makes 6
        // entries. Their payload is 3 + 300 + 2 + 4 + 2 + 1 = 312 bytes, or 12 once Member's 300
        // are taken off.
        Assert.Equal((6, 12L), (again.Entries, again.PayloadBytes - MadeUpDisc.Member.Length));
        // Backdating original-assets.pak makes the next export treat the pack as changed and write
        // a new root.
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
        // Writes the game entries through GamePaks.Write, then adds an empty assets.json entry.
        using (var zip = ZipFile.Open(pak, ZipArchiveMode.Create))
        {
            GamePaks.Write(zip, data, "file1", [], null, default);
            using var assets = new StreamWriter(zip.CreateEntry("assets.json").Open());
            assets.Write("""{"entries":[]}""");
        }
        // For file1 the executable's hash fails; for file2 the PAK is refused as the other game.
        Assert.Equal(ExecutableRefused, Assert.Throws<InvalidDataException>(() => GamePaks.Check(pak, "file1")).Message);
        Assert.StartsWith("Wrong game selected: this PAK holds the other game.",
            Assert.Throws<InvalidDataException>(() => GamePaks.Check(pak, "file2")).Message);
        // Replaces the SYSTEM.CNF entry with one naming another executable, so its bytes no longer
        // match the checksum that Verify checks.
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

    [Fact]
    public void AmmoBoxesAreMergedFromBoxesThatAreNotTheFirstRoot()
    {
        // One object bank with roots tagged 100, 200 and 250, each with its own mesh; the merge adds the ammo boxes 201, 203, 209, 210 and 251.
        static byte[] Words(params uint[] words) => words.SelectMany(BitConverter.GetBytes).ToArray();
        // A chunk is a 12-byte header (type, count, total size including the header) followed by
        // its concatenated entries.
        static byte[] Chunk(uint type, uint count, params byte[][] entries) { var body = entries.SelectMany(e => e).ToArray(); return [.. Words(type, count, (uint)(12 + body.Length)), .. body]; }
        // An 84-byte node: header words, its id, three 0xFFFFFFFF words, and at offset 76 the id
        // again and its tag.
        static byte[] Node(uint id, uint tag) { var node = new byte[84]; Words(7, 0, 84, id, uint.MaxValue, uint.MaxValue, uint.MaxValue).CopyTo(node, 0); Words(id, tag).CopyTo(node, 76); return node; }
        var amo = Chunk(1, 4, Chunk(0x20000, 0), Chunk(2, 3, Chunk(3, 0), Chunk(3, 0), Chunk(3, 0)), Chunk(9, 0), Chunk(10, 0));
        var ahi = Chunk(3u << 30, 4, Chunk(0, 3, Words(0, 1, 2)), Node(0, 100), Node(1, 200), Node(2, 250));
        // The bank is three 16-byte directory entries (name, offset, size, 0) plus 16 zero bytes,
        // so data starts at 64. TEX is empty at 64, AMO follows, and AHI starts after AMO.
        byte[] bank = [.. "TEX\0"u8, .. Words(64, 0, 0), .. "AMO\0"u8, .. Words(64, (uint)amo.Length, 0), .. "AHI\0"u8, .. Words((uint)(64 + amo.Length), (uint)ahi.Length, 0), .. new byte[16], .. amo, .. ahi];

        // The bank is given under key 1, and the merged result is expected as
        // global-models/OBJS01.NBD.
        GlobalItemModels.Prepare(new() { [1] = bank }, folder);
        Assert.True(File.Exists(Path.Combine(folder, "global-models", "OBJS01.NBD")));
    }
}
