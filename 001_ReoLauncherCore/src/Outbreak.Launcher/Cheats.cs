using System.Globalization;

namespace Outbreak.Launcher;

// A cheat the user switches on: one the game carries out itself (its patch list is empty and its id is
// its manifest line), or a [group] of a PCSX2 .pnach file. Unsupported groups write where the game
// cannot (IOP memory, 64-bit or big-endian writes).
public sealed record CheatGroup(string Id, string Name, bool Supported, IReadOnlyList<string> Patches);

public static class Cheats
{
    /// <summary>
    /// A null Game means every game. A built-in's id is the manifest line written for it.
    /// </summary>
    static readonly (string Id, string Name, string? Game)[] Builtin =
    [
        ("builtin unlock", "Unlock everything", null),
        ("builtin points", "Max results points", null),
        ("builtin escape", "Infinite escape time", null),
        ("builtin file3", "Unlock File #3 characters", "file2")
    ];
    static readonly string[] Types = ["byte", "short", "word", "extended", "double", "beshort", "beword", "bedouble"];

    public static string Folder(string game) => Path.Combine(Settings.Home, "cheats", game);

    public static List<CheatGroup> Load(string game)
    {
        // Built-ins come first, then .pnach files in case-insensitive name order. A malformed file
        // throws out of Load.
        var groups = Builtin.Select(cheat => new CheatGroup(cheat.Id, cheat.Name, cheat.Game is null || cheat.Game == game, [])).ToList();
        if (Directory.Exists(Folder(game)))
            foreach (var file in Directory.EnumerateFiles(Folder(game), "*.pnach").Order(StringComparer.OrdinalIgnoreCase))
                groups.AddRange(Parse(File.ReadAllText(file), Path.GetFileName(file)));
        return groups;
    }

    /// <summary>
    /// Accepts 1 to digits hex digits with no 0x prefix.
    /// </summary>
    static bool Hex(string text, int digits) =>
        text.Length > 0 && text.Length <= digits && text.All(Uri.IsHexDigit);

    // PCSX2 .pnach text: [Group] headers (patches before the first belong to a group named after the file),
    // patch=place,cpu,address,type,value lines, other key=value lines (gametitle, author, description…)
    // and // comments. Refuses anything else, malformed patches and a file without patches.
    public static List<CheatGroup> Parse(string text, string name)
    {
        var groups = new List<(string Name, List<string> Patches, bool Supported)>();
        var group = Path.GetFileNameWithoutExtension(name);
        var number = 0;
        foreach (var raw in text.Split('\n'))
        {
            number++;
            var line = raw.Trim();
            if (line.IndexOf("//", StringComparison.Ordinal) is var comment and >= 0) line = line[..comment].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                group = line[1..^1].Trim();
                if (group.Length == 0) throw new IOException($"{name} line {number}: a cheat group needs a name.");
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals <= 0) throw new IOException($"{name} line {number} is not .pnach text.");
            // Other key=value lines are skipped. A line without '=' or starting with '=' is
            // refused.
            if (!line[..equals].Trim().Equals("patch", StringComparison.OrdinalIgnoreCase)) continue;
            var fields = line[(equals + 1)..].Split(',', StringSplitOptions.TrimEntries);
            if (fields.Length != 5 || fields[0] is not ("0" or "1" or "2") || fields[1].ToUpperInvariant() is not ("EE" or "IOP")
                || !Hex(fields[2], 8) || !Types.Contains(fields[3].ToLowerInvariant()) || !Hex(fields[4], 16))
                throw new IOException($"{name} line {number}: expected patch=place,EE|IOP,address,type,value.");
            var type = fields[3].ToLowerInvariant();
            var cpu = fields[1].ToUpperInvariant();
            // A group exists only once it has a patch. A repeated [name] in one file adds to the
            // same group.
            var index = groups.FindIndex(existing => existing.Name == group);
            if (index < 0)
            {
                groups.Add((group, new List<string>(), true));
                index = groups.Count - 1;
            }
            // Normalised, for example patch=1,ee,2034ab,Word,ff becomes
            // patch=1,EE,002034AB,word,FF.
            groups[index].Patches.Add($"patch={fields[0]},{cpu},{uint.Parse(fields[2], NumberStyles.HexNumber):X8},{type},{fields[4].ToUpperInvariant()}");
            // Indexes above 3 are double and the big-endian types.
            if (cpu != "EE" || Array.IndexOf(Types, type) > 3) groups[index] = groups[index] with { Supported = false };
        }
        if (groups.Count == 0) throw new IOException($"{name} contains no cheats.");
        // The id is prefixed with the file name, so equal group names in different files stay
        // distinct.
        return groups.Select(cheat => new CheatGroup(name + "/" + cheat.Name, cheat.Name, cheat.Supported, cheat.Patches)).ToList();
    }

    // A mod's memory patch as a .pnach line written every frame.
    internal static string Line(ModPatch patch)
    {
        // Strips an optional 0x. A null value becomes "", which Hex rejects.
        static string Value(string? text) => text?.StartsWith("0x", StringComparison.OrdinalIgnoreCase) == true ? text[2..] : text ?? "";
        var type = patch.Size switch { 1 => "byte", 2 => "short", 4 => "word", _ => throw new IOException($"A mod patch writes 1, 2 or 4 bytes, not {patch.Size}.") };
        if (patch.When != "frame") throw new IOException($"Unknown mod patch timing: {patch.When}");
        if (!Hex(Value(patch.Address), 8) || !Hex(Value(patch.Value), patch.Size * 2))
            throw new IOException($"A mod patch needs a hexadecimal address and a value of {patch.Size} bytes.");
        // The value is always printed with 8 digits, so a 2-byte value of 0x1F becomes 0000001F.
        return $"patch=1,EE,{uint.Parse(Value(patch.Address), NumberStyles.HexNumber):X8},{type},{uint.Parse(Value(patch.Value), NumberStyles.HexNumber):X8}";
    }

    // Writes the session's cheat manifest (the enabled cheats, all off unless cheats are on, only
    // Unlock everything in co-op, then the mods' patches) and returns its path, or "" when it would be empty.
    public static string Export(Settings settings, string logs, IEnumerable<ModManifest> mods)
    {
        // Every coop mode other than "offline" counts as online.
        var online = settings.ResolvedCoopMode != "offline";
        var lines = new List<string>();
        if (settings.CheatsEnabled)
            foreach (var cheat in Load(settings.Game.Id))
                if (cheat.Supported && settings.EnabledCheats.Contains(cheat.Id) && (!online || cheat.Id == "builtin unlock"))
                    lines.AddRange(cheat.Patches.Count == 0 ? [cheat.Id] : cheat.Patches);
        lines.AddRange(mods.SelectMany(mod => mod.Patches).Select(Line));
        if (lines.Count == 0) return "";
        var file = Path.Combine(logs, "cheats.pnach");
        File.WriteAllLines(file, lines);
        return file;
    }
}
