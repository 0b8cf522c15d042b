/*
 * Self-checks for DeveloperOptions that report each condition with a description through the
 * caller's check callback instead of throwing. They cover defaults from an empty settings
 * document, a JSON round trip through Settings, and the variable map for an online File #1 launch,
 * an offline File #2 launch and all-off options.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class DeveloperOptionsTests
{
    internal static void Run(Action<bool, string> check)
    {
        // An empty object models settings saved before developer options existed; the pattern
        // passes only if Developer comes back non-null with Any false.
        var defaults = JsonSerializer.Deserialize<Settings>("{}")!;
        check(defaults.Developer is { Any: false }, "Older settings start with every developer recording off");

        var saved = new DeveloperOptions
        {
            NetworkTrace = true,
            TransportLog = true,
            SnapTrace = true,
            FrameTiming = true,
            GameClock = true,
            CriServerTiming = true
        };
        var roundTrip = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings { Developer = saved }))!.Developer!;
        check(roundTrip.NetworkTrace && roundTrip.TransportLog && roundTrip.SnapTrace && roundTrip.FrameTiming && roundTrip.GameClock && roundTrip.CriServerTiming,
            "Developer recordings persist");

        var logs = Path.Combine("x", "session");
        var environment = saved.Environment(logs, true, "file1");
        check(environment["REO_COOP_TRACE_FILE"] == Path.Combine(logs, "coop-trace.raw.jsonl") &&
            environment["REO_NET_TRACE"] == "1" &&
            environment["REO_SNAP_TRACE"] == "1" &&
            environment["REO_FRAME_PACING_FILE"] == Path.Combine(logs, "frames.csv") &&
            environment["REO_GAME_CLOCK_FILE"] == Path.Combine(logs, "clock.csv") &&
            environment["REO_GAME_CLOCK_SECONDS"] == "600" &&
            environment["REO_CRI_SERVER_SLOW_MS"] == "20",
            "Developer recordings map to the native diagnostic switches inside the session folder");
        var file2Offline = saved.Environment(logs, false, "file2");
        // With one key left, the order-sensitive SequenceEqual proves nothing else was added.
        check(file2Offline.Keys.SequenceEqual(new[] { "REO_FRAME_PACING_FILE" }),
            "Offline launches skip network recordings and File #2 skips the File #1 clock and CRI observers");
        // Default options must give an empty map even for an online File #1 launch.
        check(new DeveloperOptions().Environment(logs, true, "file1").Count == 0,
            "No developer switch is set unless enabled");
    }
}
