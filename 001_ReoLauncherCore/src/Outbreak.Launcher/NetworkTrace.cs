using System.Text.Json;

namespace Outbreak.Launcher;

/// <summary>
/// The developer network trace. The game appends one JSON record a line to coop-trace.raw.jsonl (REO_COOP_TRACE_FILE);
/// the launcher opens and closes the trace with its own records and, after the game, keeps the whole records in
/// coop-trace.jsonl (a game that is stopped can leave a cut last line).
/// </summary>
internal static class NetworkTrace
{
    const string Raw = "coop-trace.raw.jsonl";
    const string Trace = "coop-trace.jsonl";

    static string Record(string kind) =>
        JsonSerializer.Serialize(new { source = "launcher", kind, utc = DateTime.UtcNow }) + "\n";

    /// <summary>
    /// Appending leaves any records the game has already written in place.
    /// </summary>
    internal static void Start(string logs) => File.AppendAllText(Path.Combine(logs, Raw), Record("start"));

    internal static void Finish(string logs)
    {
        var raw = Path.Combine(logs, Raw);
        // Without a raw trace, no coop-trace.jsonl is written.
        if (!File.Exists(raw)) return;
        var whole = new List<string>();
        var dropped = 0;
        // Blank lines are skipped and not counted as dropped.
        foreach (var line in File.ReadLines(raw).Where(l => l.Trim().Length > 0))
        {
            try
            {
                using var record = JsonDocument.Parse(line);
                // A cut line that still parses as a bare value, not an object, is dropped too.
                if (record.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
                whole.Add(line);
            }
            catch (JsonException) { dropped++; }
        }
        // The count covers the launcher's start record but not this finish record.
        whole.Add(JsonSerializer.Serialize(new { source = "launcher", kind = "finish", utc = DateTime.UtcNow, records = whole.Count, dropped }));
        File.WriteAllLines(Path.Combine(logs, Trace), whole);
    }
}
