/*
 * Holds the optional custom random seed for mods and its parsing rules.
 */
using System.Globalization;

namespace Outbreak.Launcher;

public sealed class ModConfiguration
{
    public bool UseCustomSeed { get; set; }
    public uint Seed { get; set; }

    /// <summary>
    /// NumberStyles.None accepts digits only, so " 42", "-1" and values over 4294967295 fail.
    /// </summary>
    internal static bool TrySeed(string text, out uint seed) => uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seed);

    internal static bool SupportsSeed(ModManifest manifest) => manifest.ItemRandomizer is not null || manifest.WeaponShuffle is not null || manifest.EnemyRandomizer is not null;
}
