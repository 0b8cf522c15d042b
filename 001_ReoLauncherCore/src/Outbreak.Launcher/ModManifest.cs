/*
 * Plain data classes describing a mod manifest: identity text, effects, optional randomizer and
 * message sections, and raw patches. Strings and lists start empty rather than null. InstalledMod
 * pairs a file with a manifest, an error text, or both.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Outbreak.Launcher;

public sealed class ModManifest
{
    public int Format { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string ElfSha256 { get; set; } = "";
    public List<string> Effects { get; set; } = new();
    /// <summary>
    /// Each optional section stays null unless set, so an absent section can be told apart from one
    /// with default values.
    /// </summary>
    public WeaponShuffle? WeaponShuffle { get; set; }
    public ItemRandomizer? ItemRandomizer { get; set; }
    public EnemyRandomizer? EnemyRandomizer { get; set; }
    public ExamineMessages? ExamineMessages { get; set; }
    public List<ModPatch> Patches { get; set; } = new();
}

public sealed class ExamineMessages { public double DurationMultiplier { get; set; } = 1; }
public sealed class EnemyRandomizer
{
    public uint Seed { get; set; }
    public string Mode { get; set; } = "zombieProfiles";
    public List<EnemyProfile> Pool { get; set; } = new();
    /// <summary>
    /// Defaults to one entry, 0, rather than an empty list.
    /// </summary>
    public List<int> SourceBehaviors { get; set; } = new() { 0 };
}
/// <summary>
/// Weight starts at 1 when unset; the other fields start at 0.
/// </summary>
public sealed class EnemyProfile { public int Type { get; set; } public int Model { get; set; } public int Health { get; set; } public int Behavior { get; set; } public int Posture { get; set; } public int Weight { get; set; } = 1; }
public sealed class ItemRandomizer
{
    public uint Seed { get; set; }
    public string Mode { get; set; } = "shuffle";
    public List<int> ExcludeItemTypes { get; set; } = new();
}
public sealed class WeaponShuffle { public uint Seed { get; set; } }
/// <summary>
/// When defaults to "frame"; Address and Value are kept as text.
/// </summary>
public sealed class ModPatch { public string When { get; set; } = "frame"; public string Address { get; set; } = ""; public string Value { get; set; } = ""; public int Size { get; set; } }
public sealed record InstalledMod(string File, ModManifest? Manifest, string? Error);
