/*
 * Checks the mod lifecycle: importing a JSON manifest, loading it, applying its examine timing and
 * patches at launch, and deleting it. It also covers validation messages and randomizer
 * consolidation. Storage points at a temporary folder, and XDG_DATA_HOME is redirected so deleted
 * mods land in a Trash under that folder; Dispose restores the variable. Examine is one valid
 * manifest, and each invalid case is made by a single text replacement in it.
 */
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

[Collection("Storage")]
public sealed class ModTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mods-").FullName;
    /// <summary>
    /// Kept so Dispose can put back the caller's value, including null when it was unset.
    /// </summary>
    private readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ModTests()
    {
        // Deleted mods go to the Trash (gio on Linux): keep it inside the test folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        Storage.Configure(Path.Combine(folder, "root"), Path.Combine(folder, "home"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(folder, true);
    }

    private string Write(string name, string json)
    {
        var file = Path.Combine(folder, name);
        File.WriteAllText(file, json);
        return file;
    }

    private const string Examine = """
        {"format":1,"id":"slow-examine","name":"Slow examine","examineMessages":{"durationMultiplier":2},
         "patches":[{"address":"0x0025A0F4","value":"3E8","size":4}]}
        """;

    [Fact]
    public void ImportedModLoadsLaunchesAndDeletes()
    {
        // Import stores the mod under its id, which is why the loaded file is slow-examine.json
        // with no error.
        Mods.Import(Write("download.json", Examine), null, "file1");
        var mod = Assert.Single(Mods.Load(null, "file1"));
        Assert.Equal(("slow-examine.json", ""), (Path.GetFileName(mod.File), mod.Error));
        var settings = new Settings();
        settings.ActiveMods.Add("slow-examine");
        var selected = Mods.Selected(settings);
        Assert.Equal(2, Mods.SelectedExamineMessages(selected)!.DurationMultiplier);
        var cheats = Cheats.Export(settings, folder, selected);
        // A 4-byte mod patch is exported as a "word" EE patch, with its value padded to eight hex
        // digits.
        Assert.Equal(["patch=1,EE,0025A0F4,word,000003E8"], File.ReadAllLines(cheats));
        // Delete also drops the mod from the saved settings and moves its file to the Trash.
        Mods.Delete(settings, mod, false);
        Assert.Empty(Mods.Load(null, "file1"));
        Assert.Contains("\"EnabledMods\": []", File.ReadAllText(Path.Combine(folder, "home", "settings.json")));
        Assert.True(File.Exists(Path.Combine(folder, "data", "Trash", "files", "slow-examine.json")));
    }

    [Theory]
    [InlineData("\"format\":1", "\"format\":2", "This mod needs another launcher version (mod format 2).")]
    [InlineData("slow-examine", "Slow Examine", "A mod id is 1 to 64 lower-case letters, digits, dots, dashes or underscores.")]
    [InlineData("\"format\":1", "\"format\":1,\"elfSha256\":\"00\"", "This mod is made for another game executable.")]
    [InlineData("\"durationMultiplier\":2", "\"durationMultiplier\":0", "Examine message timing needs a duration multiplier above 0 and at most 10.")]
    [InlineData("\"size\":4", "\"size\":3", "A mod patch writes 1, 2 or 4 bytes, not 3.")]
    [InlineData("3E8", "1FFFFFFFF", "A mod patch needs a hexadecimal address and a value of 4 bytes.")]
    [InlineData("\"patches\":[", "\"patches\":null,\"list\":[", "The mod's patches are not a list of patches.")]
    [InlineData("\"patches\":[", "\"patches\":[null,", "The mod's patches are not a list of patches.")]
    public void InvalidModsAreRefused(string from, string to, string message)
    {
        // Each replacement breaks one rule. The refusal must leave nothing imported.
        var error = Assert.Throws<IOException>(() => Mods.Import(Write("mod.json", Examine.Replace(from, to)), null, "file1"));
        Assert.Equal(message, error.Message);
        Assert.Empty(Mods.Load(null, "file1"));
    }

    [Fact]
    public void BundledRandomizerInstallsOnceAndOneRandomizerStaysEnabled()
    {
        var settings = new Settings();
        // The first call installs the bundled randomizer and reports true; the second finds it
        // present and reports false.
        Assert.True(Mods.EnsureBundledRandomizer(settings));
        Assert.False(Mods.EnsureBundledRandomizer(settings));
        Mods.Import(Write("items.json", """{"format":1,"id":"items","name":"Items","itemRandomizer":{"mode":"global"}}"""), null, "file1");
        settings.ActiveMods.AddRange(["items", "randomizer", "slow-examine"]);
        // With "items" and the bundled "randomizer" both active, the bundled one is dropped and
        // true is returned.
        Assert.True(Mods.ConsolidateRandomizers(settings));
        Assert.Equal(["items", "slow-examine"], settings.ActiveMods);
        // slow-examine was never imported in this test, so Selected refuses the settings.
        Assert.Equal("The enabled mod slow-examine is missing or invalid. Import it again or untick it in Mods.",
            Assert.Throws<IOException>(() => Mods.Selected(settings)).Message);
    }
}
