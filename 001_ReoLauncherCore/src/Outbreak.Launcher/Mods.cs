/*
 * Keeps each game's JSON mods as one file per mod id. Parse reads a file and Validate checks it;
 * Load applies both to every file, and Import applies them to one file before copying it in.
 * Selected, ConsolidateRandomizers and the bundled randomizer setup build on Load, with the order
 * of Settings.ActiveMods deciding which mod wins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace Outbreak.Launcher;

// The JSON mods of each game, kept as <storage>/mods/<game>/<id>.json.
public static class Mods
{
    const string BundledRandomizer = "randomizer";
    /// <summary>
    /// One set of options serves reading and writing: keys match in any case when read, are written
    /// camelCase and indented, and null members are left out.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    public static string FolderFor(string game, string? home = null) => Path.Combine(home ?? Settings.Home, "mods", game);

    static ModManifest Parse(string file)
    {
        // Size is checked before reading, so a file over 1,048,576 bytes is never loaded into
        // memory.
        if (new FileInfo(file).Length > 1_048_576) throw new IOException("Mod file exceeds 1 MB.");
        // A file holding only JSON null deserializes to null; it is turned into a JsonException so
        // it gets the same not-a-mod message.
        try { return JsonSerializer.Deserialize<ModManifest>(File.ReadAllText(file), Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new IOException($"{Path.GetFileName(file)} is not a mod file."); }
    }

    static void Validate(ModManifest manifest, string game)
    {
        if (manifest.Format != 1) throw new IOException("This mod needs another launcher version (mod format " + manifest.Format + ").");
        // A null id is tested as empty and fails: the first character must be a lower-case letter
        // or digit, and up to 63 more may follow.
        if (!Regex.IsMatch(manifest.Id ?? "", "^[a-z0-9][a-z0-9._-]{0,63}$"))
            throw new IOException("A mod id is 1 to 64 lower-case letters, digits, dots, dashes or underscores.");
        if (string.IsNullOrWhiteSpace(manifest.Name)) throw new IOException("The mod has no name.");
        if (!string.IsNullOrEmpty(manifest.ElfSha256) && !manifest.ElfSha256.Equals(DiscImport.ExpectedElf(game), StringComparison.OrdinalIgnoreCase))
            throw new IOException("This mod is made for another game executable.");
        if (manifest.Patches is null || manifest.Patches.Contains(null!)) throw new IOException("The mod's patches are not a list of patches.");
        // The result of Cheats.Line is discarded; only an exception thrown for a patch stops
        // validation here.
        foreach (var patch in manifest.Patches) Cheats.Line(patch);
        if (manifest.ExamineMessages is not null) ValidateExamineMessages(manifest.ExamineMessages);
        if (manifest.ItemRandomizer?.Mode is { } items && items is not ("shuffle" or "global"))
            throw new IOException("Unknown item randomizer mode: " + items);
        if (manifest.EnemyRandomizer?.Mode is { } enemies && enemies is not ("zombieProfiles" or "enemyTypes"))
            throw new IOException("Unknown enemy randomizer mode: " + enemies);
    }

    // Every mod file of the game; an unreadable or invalid one, or a second file with a used id, carries its error.
    public static List<InstalledMod> Load(string? home, string game)
    {
        var folder = FolderFor(game, home);
        var result = new List<InstalledMod>();
        if (!Directory.Exists(folder)) return result;
        var ids = new HashSet<string>();
        // Files are visited in case-insensitive name order, so the later name carries the
        // duplicate error: with a.json and b.json both using id x, b.json gets it.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            ModManifest? manifest = null;
            try
            {
                // The manifest is kept once parsed, so a file that parses but fails validation
                // still shows its manifest beside the error; a parse failure leaves it null.
                manifest = Parse(file);
                Validate(manifest, game);
                if (!ids.Add(manifest.Id)) throw new IOException($"Another mod file already uses the id {manifest.Id}.");
                result.Add(new(file, manifest, ""));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { result.Add(new(file, manifest, error.Message)); }
        }
        return result;
    }

    // Checks a mod file and copies it into the game's mods as <id>.json, replacing an older copy.
    public static InstalledMod Import(string source, string? home, string game)
    {
        var manifest = Parse(source);
        Validate(manifest, game);
        var folder = FolderFor(game, home);
        var target = Path.Combine(folder, manifest.Id + ".json");
        // A different file already holding this id blocks the import, even one listed with an
        // error; the file at the target name is simply replaced.
        if (Load(home, game).FirstOrDefault(mod => mod.Manifest?.Id == manifest.Id && mod.File != target) is { } other)
            throw new IOException($"The mod {manifest.Id} is already installed as {Path.GetFileName(other.File)}.");
        Directory.CreateDirectory(folder);
        // The copy lands in a uniquely named temp file and is then moved over the target, so the
        // target is never half written; the finally removes the temp file if copy or move fails.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(source, temp);
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return new(target, manifest, "");
    }

    // Turns the mod off and moves its file to the Recycle Bin or Trash; a missing mod only loses its entry.
    public static void Delete(Settings settings, InstalledMod mod, bool missing)
    {
        // The previous list is copied so that, if moving the file away throws, the catch can
        // restore and save it before rethrowing.
        var before = settings.ActiveMods.ToList();
        if (mod.Manifest is { } manifest) settings.ActiveMods.RemoveAll(id => id == manifest.Id);
        settings.Save();
        if (missing) return;
        try
        {
            if (!OperatingSystem.IsWindows()) PlatformServices.Trash(mod.File);
            else FileSystem.DeleteFile(mod.File, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }
        catch { settings.ActiveMods = before; settings.Save(); throw; }
    }

    // The enabled mods of the selected game, in the order they were enabled.
    public static List<ModManifest> Selected(Settings settings)
    {
        var installed = Load(null, settings.Game.Id);
        // Distinct keeps the first position of a repeated id; an id with no valid installed file
        // throws instead of being skipped.
        return settings.ActiveMods.Distinct().Select(id =>
            installed.FirstOrDefault(mod => mod.Manifest?.Id == id && string.IsNullOrEmpty(mod.Error))?.Manifest
            ?? throw new IOException($"The enabled mod {id} is missing or invalid. Import it again or untick it in Mods.")).ToList();
    }

    // The session folder keeps the mods a launch used, with the seeds it drew.
    public static void SaveSession(IEnumerable<ModManifest> mods, string logs) =>
        File.WriteAllText(Path.Combine(logs, "mods.json"), JsonSerializer.Serialize(mods.ToList(), Json));

    public static ExamineMessages? SelectedExamineMessages(IEnumerable<ModManifest> mods)
    {
        var timing = mods.Where(mod => mod.ExamineMessages is not null).ToList();
        if (timing.Count > 1)
            throw new IOException($"{timing[0].Name} and {timing[1].Name} both change examine message timing. Enable only one of them.");
        return timing.FirstOrDefault()?.ExamineMessages;
    }

    public static void ValidateExamineMessages(ExamineMessages messages)
    {
        // IsFinite rejects NaN and infinities; the allowed range is above 0 up to 10, so 10 passes
        // and 0 fails.
        if (!double.IsFinite(messages.DurationMultiplier) || messages.DurationMultiplier <= 0 || messages.DurationMultiplier > 10)
            throw new IOException("Examine message timing needs a duration multiplier above 0 and at most 10.");
    }

    static IEnumerable<string> Randomizers(ModManifest manifest) =>
        new[] { manifest.ItemRandomizer is null ? null : "item", manifest.WeaponShuffle is null ? null : "weapon", manifest.EnemyRandomizer is null ? null : "enemy" }
            .OfType<string>();

    // A launch runs one item, one weapon and one enemy randomizer: of enabled mods bringing the same kind,
    // the first enabled stays on. True when the selection changed.
    public static bool ConsolidateRandomizers(Settings settings)
    {
        var installed = Load(null, settings.Game.Id).Where(mod => mod.Manifest is not null && mod.Error == "").ToList();
        var taken = new HashSet<string>();
        // RemoveAll walks ActiveMods in order, so the first mod claiming a kind keeps it: with a
        // (item, enemy), b (enemy) and c (weapon), b is removed and c stays. A clash in any one
        // kind removes the whole mod; an id without a valid file stays.
        return settings.ActiveMods.RemoveAll(id =>
        {
            if (installed.FirstOrDefault(mod => mod.Manifest!.Id == id)?.Manifest is not { } manifest) return false;
            var kinds = Randomizers(manifest).ToList();
            if (kinds.Any(taken.Contains)) return true;
            taken.UnionWith(kinds);
            return false;
        }) > 0;
    }

    // The launcher's randomizer is installed once for each game; a user who deletes it keeps it deleted.
    public static bool EnsureBundledRandomizer(Settings settings)
    {
        var game = settings.Game.Id;
        var editions = settings.BundledModEditions ??= [];
        // Once a game is in BundledModEditions, the randomizer is never written again for it, even
        // after the user deletes it.
        if (editions.Contains(game)) return false;
        // An existing file with the randomizer id, valid or not, is left untouched; the game is
        // still marked as done below.
        if (!Load(null, game).Any(mod => mod.Manifest?.Id == BundledRandomizer))
        {
            Directory.CreateDirectory(FolderFor(game));
            File.WriteAllText(Path.Combine(FolderFor(game), BundledRandomizer + ".json"), JsonSerializer.Serialize(new ModManifest
            {
                Format = 1, Id = BundledRandomizer, Name = "Randomizer", Version = "1.0",
                Description = "Shuffles items, weapons and zombies from one seed.",
                ItemRandomizer = new(), WeaponShuffle = new(), EnemyRandomizer = new()
            }, Json));
        }
        editions.Add(game);
        return true;
    }
}
