using System.Security.Cryptography;

namespace Outbreak.Launcher;

/// <summary>
/// Chooses the seed of each randomizer mod for a launch: the custom seed of its options, otherwise a new seed,
/// never the one this session's previous launch drew. One seed drives a mod's item, weapon and enemy randomizers.
/// </summary>
internal sealed class RandomizerSeeds
{
    /// <summary>
    /// Last seed per mod id. A random draw is repeated until it differs from it; custom seeds are
    /// recorded as well.
    /// </summary>
    private readonly Dictionary<string, uint> previous = new(StringComparer.Ordinal);

    internal List<ModManifest> ForLaunch(
        IEnumerable<ModManifest> mods,
        string coopMode,
        IReadOnlyDictionary<string, ModConfiguration> settingConfigurations)
    {
        // Seeds are written into the mods' randomizer objects, which the caller's manifests share.
        var result = mods.ToList();
        // Joining players use the host's seeds.
        if (coopMode == "join") return result;
        foreach (var mod in result.Where(ModConfiguration.SupportsSeed))
        {
            uint seed;
            // A custom seed is used as is, even when it equals the previous one.
            if (settingConfigurations.TryGetValue(mod.Id, out var options) && options is { UseCustomSeed: true })
                seed = options.Seed;
            else
                do seed = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
                while (previous.TryGetValue(mod.Id, out var last) && last == seed);
            previous[mod.Id] = seed;
            if (mod.ItemRandomizer is not null) mod.ItemRandomizer.Seed = seed;
            if (mod.WeaponShuffle is not null) mod.WeaponShuffle.Seed = seed;
            if (mod.EnemyRandomizer is not null) mod.EnemyRandomizer.Seed = seed;
        }
        return result;
    }

    /// <summary>"Name seed N" for each randomizer mod; null when none is selected.</summary>
    internal static string? Describe(IEnumerable<ModManifest> mods)
    {
        // All three randomizers share one seed after ForLaunch; the enemy randomizer is read only
        // when the other two are null.
        var seeds = mods.Where(ModConfiguration.SupportsSeed).Select(m =>
            $"{m.Name} seed {m.ItemRandomizer?.Seed ?? m.WeaponShuffle?.Seed ?? m.EnemyRandomizer!.Seed}").ToList();
        return seeds.Count == 0 ? null : string.Join(" · ", seeds);
    }
}
