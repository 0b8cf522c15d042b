using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

/// <summary>The co-op choices of the settings: which games go online, the host address, the player name.</summary>
internal static partial class OnlineOptions
{
    internal const string ProfileFile = "reo-network-profile.json";

    /// <summary>
    /// Only the shape is checked here. Group values above 255 are rejected after parsing.
    /// </summary>
    [GeneratedRegex(@"^\d{1,3}(\.\d{1,3}){3}$")]
    private static partial Regex DottedQuad();

    /// <summary>The openSNAP game plugin that serves one edition.</summary>
    internal static string ServerPlugin(string game) => game switch
    {
        "file1" => "outbreak",
        "file2" => "outbreak2",
        _ => throw new ArgumentException("Unknown game edition.", nameof(game)),
    };

    internal static bool Supported(string game) => game is "file1" or "file2";

    /// <summary>An IPv4 address in plain decimal form; <paramref name="normalized"/> drops spaces and leading zeros.</summary>
    internal static bool TryHost(string? text, out string normalized)
    {
        normalized = "";
        text = (text ?? "").Trim();
        if (!DottedQuad().IsMatch(text)) return false;
        // A group of three digits or fewer always fits an int.
        var parts = text.Split('.').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        // 0.x.x.x names no host; 224 and above are multicast, reserved and broadcast.
        if (parts.Any(p => p > 255) || parts[0] == 0 || parts[0] >= 224) return false;
        normalized = string.Join('.', parts);
        return true;
    }

    /// <summary>A player name the game accepts: 1 to 10 letters or digits.</summary>
    internal static bool ValidUsername(string? name) =>
        name is { Length: > 0 and <= 10 } && name.All(char.IsAsciiLetterOrDigit);

    /// <summary>Why the co-op settings cannot be used, or null.</summary>
    internal static string? Error(Settings settings)
    {
        var mode = settings.ResolvedCoopMode;
        if (mode == "offline") return null;
        if (!Supported(settings.Game.Id)) return "Co-op is not available for this game.";
        if (mode == "join" && string.IsNullOrWhiteSpace(settings.CoopHost))
            return "Enter the host's address, or search for games.";
        // Host mode also needs a valid address, the one friends connect to.
        if (!TryHost(settings.CoopHost, out _))
            return mode == "host"
                ? "Choose the LAN, VPN or public IPv4 address your friends will use."
                : "Enter the host's IPv4 address, such as 192.168.1.20.";
        if (!ValidUsername(settings.AccountUsername))
            return "Choose a player name of 1 to 10 letters or digits.";
        return null;
    }

    internal static bool Configured(Settings settings) =>
        settings.ResolvedCoopMode != "offline" && Error(settings) == null;

    /// <summary>The game's network environment; empty for an offline start.</summary>
    internal static Dictionary<string, string> LaunchEnvironment(Settings settings)
    {
        if (!Configured(settings)) return [];
        // Configured has already validated the host, so the result needs no check.
        TryHost(settings.CoopHost, out var host);
        return new()
        {
            ["REO_COOP_HOST"] = host,
            ["REO_COOP_USERNAME"] = settings.AccountUsername,
            ["REO_COOP_AUTO_ACCOUNT"] = "1",
        };
    }

    /// <summary>
    /// Writes the network profile of an online start into the leased card (the game reads it from REO_MC0_ROOT)
    /// and returns its marker; an offline start removes it, so no earlier identity is carried over.
    /// </summary>
    internal static string? PrepareMemoryCard(Settings settings, string cardFolder, FileStream lease)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cardFolder));
        // The caller must hold the lock file "<card folder>.reo-lock". The comparison ignores
        // case.
        if (!string.Equals(lease.Name, folder + ".reo-lock", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The memory card is not reserved for this game.");
        var profile = Path.Combine(folder, ProfileFile);
        if (!Configured(settings))
        {
            // Deleting a profile that does not exist is not an error.
            File.Delete(profile);
            return null;
        }
        TryHost(settings.CoopHost, out var host);
        var marker = $"{settings.Game.Id}:{settings.ResolvedCoopMode}:{host}:{settings.AccountUsername}";
        // Written to a temp file and then moved, so the game never reads a half-written profile.
        File.WriteAllText(profile + ".tmp", JsonSerializer.Serialize(new
        {
            Game = settings.Game.Id, Mode = settings.ResolvedCoopMode, Host = host, Username = settings.AccountUsername,
        }));
        File.Move(profile + ".tmp", profile, true);
        return marker;
    }
}
