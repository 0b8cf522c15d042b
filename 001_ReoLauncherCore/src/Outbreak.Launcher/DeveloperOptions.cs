/*
 * Holds the persisted developer recording switches and turns them into environment variables for
 * the game process, with every file output placed inside the given session log folder. Network
 * recordings need an online launch, and the clock and CRI observers are emitted only when game is
 * "file1".
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outbreak.Launcher;

public sealed class DeveloperOptions
{
    public bool NetworkTrace { get; set; }
    public bool TransportLog { get; set; }
    public bool SnapTrace { get; set; }
    public bool FrameTiming { get; set; }
    public bool GameClock { get; set; }
    public bool RecordSlowdowns { get; set; }
    public bool StrictSlowdowns { get; set; }
    public bool CriServerTiming { get; set; }

    /// <summary>
    /// Any is derived from the switches, so JsonIgnore keeps it out of the saved settings JSON.
    /// </summary>
    [JsonIgnore]
    public bool Any => NetworkTrace || TransportLog || SnapTrace || FrameTiming || GameClock || RecordSlowdowns || CriServerTiming;

    /// <summary>
    /// Builds a new map on every call and adds only enabled keys. With everything on, online and
    /// "file1", it yields nine variables, while offline "file2" leaves just the frame pacing file.
    /// </summary>
    internal Dictionary<string, string> Environment(string logs, bool online, string game)
    {
        var result = new Dictionary<string, string>();
        // Every optional network recording is unavailable offline.
        if (online && NetworkTrace)
        {
            result["REO_COOP_TRACE_FILE"] = Path.Combine(logs, "coop-trace.raw.jsonl");
        }
        if (online && TransportLog)
        {
            result["REO_NET_TRACE"] = "1";
        }
        if (online && SnapTrace)
        {
            result["REO_SNAP_TRACE"] = "1";
        }
        if (FrameTiming)
        {
            result["REO_FRAME_PACING_FILE"] = Path.Combine(logs, "frames.csv");
        }
        if (GameClock && game == "file1")
        {
            // The clock observer is File #1-only and records the first ten
            // game-minutes.
            result["REO_GAME_CLOCK_LOG"] = "1";
            result["REO_GAME_CLOCK_FROM_SECS"] = "0";
            result["REO_GAME_CLOCK_SECONDS"] = "600";
            result["REO_GAME_CLOCK_FILE"] = Path.Combine(logs, "clock.csv");
        }
        if (CriServerTiming && game == "file1")
        {
            result["REO_CRI_SERVER_SLOW_MS"] = "20";
        }
        return result;
    }
}
