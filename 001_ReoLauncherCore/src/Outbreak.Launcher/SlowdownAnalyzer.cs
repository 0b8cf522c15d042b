/*
 * Turns a recorded slowdown incident into a list of classified findings and writes them as
 * findings.json and report.md in the incident's bundle folder. Write loads the incident, enforces
 * schema and size limits, then calls Analyze. Analyze reports only what the measured records show.
 * It covers the records near the trigger, game-clock runs that advanced too slowly or had an
 * over-long single update, and the five slowest frame captures. It adds evidence limitations for
 * telemetry loss or a recorded error, and always leaves the root cause unknown.
 */
using System.Text.Json;
namespace Outbreak.Launcher;
/// <summary>Correlate only measured intervals symptoms with measured frame phases.</summary>
public static class SlowdownAnalyzer
{
    /// <summary>Classify evidence without inferring a hidden root cause.</summary>
    public static SlowdownReport Analyze(SlowdownIncident incident)
    {
        var policy = SlowdownPolicy.For(incident.Process.Strict);
        var findings = new List<SlowdownFinding>();
        // The first finding cites records within three seconds of the trigger time, measured as 3
        // × frequency ticks. Without a handshake the frequency defaults to 1, so the window
        // shrinks to three ticks.
        findings.Add(new SlowdownFinding("measured symptom", incident.Trigger == "manual" ? "The player marked a problem; automatic thresholds need not have been crossed." : $"Incident trigger: {incident.Trigger}. This describes an observation, not a root cause.", incident.Records.Where(x => Math.Abs((long)x.Record.Time - incident.TriggerTime) < (incident.Handshake?.Frequency ?? 1) * 3L).Select(x => x.Id).ToArray(), Array.Empty<string>()));
        // Timing findings need a clock rate. With no handshake or a zero frequency, only the
        // trigger finding and any limitations are produced.
        long frequency = incident.Handshake?.Frequency ?? 0;
        if (frequency > 0)
        {
            // Kinds 1 and 4 are the game-clock observations. They are walked in record order.
            var clocks = incident.Records.Where(x => x.Record.Kind is 1u or 4u).ToList();
            // first starts the current ratio window, previous is the last accepted clock record,
            // and lateSequence is the record where the clock last changed.
            SlowdownEvidence? first = null, previous = null, lateSequence = null;
            var lateCount = 0;
            foreach (var item in clocks)
            {
                // An ineligible record breaks continuity, so all three anchors are cleared and the
                // next eligible record starts a new run.
                if (!SlowdownDetector.Eligible(item.Record))
                {
                    lateSequence = previous = first = null;
                    continue;
                }
                // A new run begins when the loss epoch changes or the detector sees a gap, so
                // intervals are never measured across lost telemetry.
                if (previous is null || previous.LossEpoch != item.LossEpoch || !SlowdownDetector.Continuous(previous.Record, item.Record))
                    first = lateSequence = item;
                else if (item.Record.A != previous.Record.A || item.Record.B != previous.Record.B)
                {
                    // Only strict runs look for late updates, capped at 20 findings. The interval
                    // runs from the previous clock change to this one and is compared with the
                    // policy's per-record limit.
                    if (incident.Process.Strict && lateSequence is { } sequenceStart && lateCount < 20)
                    {
                        double frameSeconds = (double)(item.Record.Time - sequenceStart.Record.Time) / frequency;
                        if (frameSeconds > SlowdownPolicy.LateUpdateSeconds(item.Record))
                        {
                            // The expected quantum is the byte at bits 16–23 of C, in 1/60 s
                            // units: a value of 2 prints 33.3 ms.
                            findings.Add(new SlowdownFinding("measured symptom", $"One original update interval occupied {frameSeconds * 1000.0:F1} ms; expected quantum is {(byte)(item.Record.C >> 16) / 60.0 * 1000.0:F1} ms. This can be hidden by an average FPS reading.", new[] { sequenceStart.Id, item.Id }, new[] { "recomp/overrides/reo_game_clock_observer.h" }));
                            lateCount++;
                        }
                    }
                    lateSequence = item;
                }
                first ??= item;
                var a = first.Record;
                var b = item.Record;
                // Host seconds elapsed since the window start, converted from ticks with the
                // handshake frequency.
                double seconds = (double)(b.Time - a.Time) / frequency;
                if (seconds >= policy.ClockWindow)
                {
                    // Game seconds per host second, with A counted in 1/60 s. If A advanced 90
                    // over 2.0 s, the ratio is 1.5 / 2.0 = 0.75, which is reported when it falls
                    // below the policy ratio.
                    double clockRatio = (b.A - a.A) / 60.0 / seconds;
                    if (clockRatio < policy.ClockRatio)
                        findings.Add(new SlowdownFinding("measured symptom", $"Original clock advanced {(b.A - a.A) / 60.0:F3} game seconds in {seconds:F3} host seconds; duplicate actor callbacks do not count as updates.", new[] { first.Id, item.Id }, new[] { "recomp/overrides/reo_game_clock_observer.h", "tools/analyze_game_clock.py" }));
                    // The window restarts at this record whether or not a finding was added, so
                    // consecutive windows do not overlap.
                    first = item;
                }
                previous = item;
            }
            // Kind 2 records are frame captures, with A holding their duration in ticks. Only
            // those at or above the policy's frame-work threshold count, and the five longest are
            // reported.
            foreach (var item in incident.Records.Where(x => x.Record.Kind == 2u && x.Record.A >= (ulong)(frequency * policy.FrameWork)).OrderByDescending(x => x.Record.A).Take(5))
            {
                var r = item.Record;
                // If flag bit 0 is clear, scanout was not reached. Otherwise the largest of B, C
                // and D names the phase, and ties go to B, then C.
                var part = (r.Flags & 1u) == 0
                    ? "capture (scanout boundary was not reached)"
                    : r.B >= r.C && r.B >= r.D ? "capture preparation / GS flush / scanout" : r.C >= r.D ? "presentation call (may include CPU, driver, and waits)" : "capture tail";
                findings.Add(new SlowdownFinding("measured bottleneck", $"Frame capture occupied {r.A * 1000.0 / frequency:F1} ms; largest measured phase: {part}. Phase completion flags={r.Flags}. This is host wall time, not GPU execution time.", new[] { item.Id }, new[] { "tools/parallel_gs_backend/parallel_backend.cpp: capture", "runtime/gs/frame_pacing.h" }));
            }
        }
        // The top bit of Capabilities marks a producer overflow. Either that or ring drops means
        // the clock runs above may have hidden gaps.
        if (incident.Dropped != 0 || (incident.Capabilities & 0x80000000u) != 0)
            findings.Add(new SlowdownFinding("evidence limitation", $"Telemetry loss: {incident.Dropped} full-ring drops; producer overflow={(incident.Capabilities & 0x80000000u) != 0}. Clock continuity is not established across loss.", Array.Empty<long>(), Array.Empty<string>()));
        if (incident.Error is not null)
            findings.Add(new SlowdownFinding("evidence limitation", incident.Error, Array.Empty<long>(), Array.Empty<string>()));
        // Partial mirrors an incomplete incident. The verdict and unknowns are fixed text because
        // nothing here confirms a cause.
        return new SlowdownReport("Root cause unknown; no controlled fix/retest has confirmed a cause.", !incident.Complete, findings, new[] { "No automatic stack suspension or game-memory dump was performed.", "A missing clock hook can mean loading, pause, a blocked worker, or missing coverage.", "Frame phases include CPU and driver waits; GPU timestamps, VU work attribution, and input replay are unavailable.", "A candidate fix needs an independently recorded retest of the same game, room, settings and interaction; this bundle is not a deterministic replay." });
    }

    /// <summary>Validate schema/limits, atomically replace findings.json and write report.md.</summary>
    public static void Write(string bundle)
    {
        // A finished incident.json takes precedence. Otherwise the partial file left by an
        // interrupted run is analyzed.
        var incidentPath = Path.Combine(bundle, "incident.json");
        if (!File.Exists(incidentPath)) incidentPath = Path.Combine(bundle, "incident.partial.json");
        // The file size is checked before reading, so an oversized file is rejected without
        // loading it into memory.
        if (new FileInfo(incidentPath).Length > 32L * 1024 * 1024) throw new IOException("Incident exceeds the analyzer's input limit.");
        var incident = JsonSerializer.Deserialize<SlowdownIncident>(File.ReadAllText(incidentPath)) ?? throw new IOException("Missing incident.");
        // A missing handshake is allowed, and Analyze then skips timing analysis. A present one
        // must be schema 1 with a positive frequency.
        if (incident.Schema != 1 || incident.Handshake is { } handshake && (handshake.Schema != 1 || handshake.Frequency <= 0)) throw new IOException("Unsupported incident schema or clock frequency.");
        if (incident.Records.Count > 25000 || incident.Health.Count > 1000) throw new IOException("Incident exceeds the analyzer's record limit.");
        var report = Analyze(incident);
        // findings.json is written through the monitor's atomic helper before the Markdown is
        // built from the same report.
        SlowdownMonitor.AtomicJson(Path.Combine(bundle, "findings.json"), report);
        // Each finding becomes one bullet listing its evidence record IDs and source references.
        // The unknowns follow under their own heading.
        var markdown = $"# Performance incident {incident.Id}\n\n{report.Verdict}\n\n" +
                       (report.Partial ? "Partial bundle: the monitor or game ended before follow-up completed.\n\n" : "") +
                       string.Join("\n\n", report.Findings.Select(f => $"- **{f.Classification}**: {f.Summary}\n  Evidence IDs: {string.Join(", ", f.Evidence)}. Sources: {string.Join(", ", f.Sources)}")) +
                       "\n\n## Unknowns and retest\n\n" + string.Join("\n", report.Unknowns.Select(x => "- " + x)) +
                       "\n\nEvidence IDs refer to Records[].Id in incident.json (or incident.partial.json). Raw clock fields and phase values use schema 1 in docs/LIVE_SLOWDOWN_CHECKER.md.\n";
        File.WriteAllText(Path.Combine(bundle, "report.md"), markdown);
    }
}
