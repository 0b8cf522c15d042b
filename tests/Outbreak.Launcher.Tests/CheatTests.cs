/*
 * Checks that .pnach cheat text parses into named groups with their patches, that malformed text
 * is refused with a message, and that enabled cheats are exported to a file. Each test points
 * Storage at a fresh temporary folder in the constructor and deletes it in Dispose. The "Storage"
 * collection keeps these tests from running alongside other classes that reconfigure Storage. The
 * shared Pnach text holds an unnamed leading patch, a named group whose patch has a trailing
 * comment, and an IOP group.
 */
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

[Collection("Storage")]
public sealed class CheatTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("cheats-").FullName;

    /// <summary>
    /// Storage gets a root and a home inside the temporary folder, so cheat folders and settings
    /// never reach a real install.
    /// </summary>
    public CheatTests() => Storage.Configure(Path.Combine(folder, "root"), Path.Combine(folder, "home"));

    public void Dispose() => Directory.Delete(folder, true);

    private const string Pnach = """
        gametitle=Resident Evil Outbreak (SLUS-20765)
        // always on
        patch=1,EE,0025a0f4,word,1
        [Infinite Health]
        author=someone
        patch=1,ee,2025A0F4,extended,000003E8 // health
        [Sound]
        patch=0,IOP,00001000,short,0001
        """;

    [Fact]
    public void PnachGroupsParseWithTheirPatches()
    {
        // Expected: the leading patch falls into a group named after the file stem "outbreak".
        // "ee" becomes "EE" and the address is upper-cased. The trailing // comment is dropped.
        // The IOP group parses but is marked unsupported.
        var groups = Cheats.Parse(Pnach, "outbreak.pnach");
        Assert.Equal([
            ("outbreak.pnach/outbreak", true, "patch=1,EE,0025A0F4,word,1"),
            ("outbreak.pnach/Infinite Health", true, "patch=1,EE,2025A0F4,extended,000003E8"),
            ("outbreak.pnach/Sound", false, "patch=0,IOP,00001000,short,0001")],
            groups.Select(group => (group.Id, group.Supported, Assert.Single(group.Patches))));
    }

    [Theory]
    [InlineData("gametitle=Outbreak\n", "a.pnach contains no cheats.")]
    [InlineData("[Health]\npatch=1,EE,2025A0F4,word\n", "a.pnach line 2: expected patch=place,EE|IOP,address,type,value.")]
    [InlineData("[ ]\npatch=1,EE,0,word,1\n", "a.pnach line 1: a cheat group needs a name.")]
    [InlineData("\u007fELF\u0001\u0001\n", "a.pnach line 1 is not .pnach text.")]
    public void MalformedPnachIsRefused(string text, string message) =>
        Assert.Equal(message, Assert.Throws<IOException>(() => Cheats.Parse(text, "a.pnach")).Message);

    [Fact]
    public void CoopSessionsExportOnlyUnlockEverything()
    {
        Directory.CreateDirectory(Cheats.Folder("file1"));
        File.WriteAllText(Path.Combine(Cheats.Folder("file1"), "outbreak.pnach"), Pnach);
        var settings = new Settings { CheatsEnabled = true, EnabledCheats = ["builtin unlock", "builtin file3", "outbreak.pnach/Infinite Health", "outbreak.pnach/Sound"] };
        // With cheats on and no coop mode, the file holds "builtin unlock" and the Infinite Health
        // patch. "builtin file3" and the unsupported Sound group are not written.
        Assert.Equal(["builtin unlock", "patch=1,EE,2025A0F4,extended,000003E8"], File.ReadAllLines(Cheats.Export(settings, folder, [])));
        settings.CoopMode = "host";
        // In host coop mode only the unlock builtin stays in the exported file.
        Assert.Equal(["builtin unlock"], File.ReadAllLines(Cheats.Export(settings, folder, [])));
        settings.CheatsEnabled = false;
        // With cheats turned off, Export writes nothing and returns an empty path.
        Assert.Equal("", Cheats.Export(settings, folder, []));
    }
}
