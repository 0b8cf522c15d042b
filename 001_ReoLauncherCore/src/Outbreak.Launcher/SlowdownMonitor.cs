/*
 * Supervises one launched game process for slowdowns. Run validates a plan.json file and confirms
 * both the process and its executable hash, then polls every 100 ms until the process exits. Each
 * pass drains native samples into a 30-second rolling window and samples process health twice a
 * second. Detector triggers, manual mark requests or silence open one pending incident, which
 * snapshots both windows, gathers five seconds of follow-up and is saved as partial and then final
 * JSON through AtomicJson. status.json is rewritten about every half second, LatestReport finds
 * the newest report folder, and Export zips a report folder with any continuous trace files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

public static class SlowdownMonitor
{
    /// <summary>
    /// Shared by every status, incident and partial write, so all of them come out indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Serializes the whole value into a sibling .tmp file first and then renames it over the
    /// target with overwrite. Readers of the target therefore see the old complete JSON or the new
    /// one, never the write in progress.
    /// </summary>
    public static void AtomicJson<T>(string file, T value)
    {
        var temp = file + ".tmp";
        File.WriteAllText(
            temp,
            JsonSerializer.Serialize(value, Json)
        );
        File.Move(temp, file, true);
    }

    /// <summary>
    /// Returns 0 after the loop ends with the game's exit, or 1 when any exception escapes.
    /// Capture, Finish, Write and WritePartial are local functions that share these locals, so
    /// incident state is only reachable inside Run.
    /// </summary>
    public static async Task<int> Run(string planFile)
    {
        // Status, lock, mark request, incidents and trace all live in the plan's own folder.
        var directory = Path.GetDirectoryName(Path.GetFullPath(planFile))!;
        int saved = 0;
        string? latest = null;
        // Capture sets pending and pendingDirectory together and Finish clears them together, so
        // at most one incident is open at a time.
        SlowdownIncident? pending = null;
        string? pendingDirectory = null;
        // Stays null until the native recorder answers; the loop retries it on every pass.
        SlowdownHandshake? handshake = null;
        try
        {
            if (!OperatingSystem.IsWindows())
                throw new IOException(
                    "Live monitoring currently requires Windows."
                );
            // Only a file literally named plan.json of at most 16 * 1024 = 16,384 bytes is parsed.
            if (
                Path.GetFileName(planFile) != "plan.json"
                || new FileInfo(planFile).Length > 16 * 1024
            )
                throw new IOException("Invalid monitor plan.");
            var plan =
                JsonSerializer.Deserialize<SlowdownPlan>(
                    File.ReadAllText(planFile)
                ) ?? throw new IOException("Missing monitor plan.");
            // The session must be a GUID in 32-hex-digit N form, the map name must be exactly
            // Local\REO-slowdown- followed by that session, and the game must be file1 or file2.
            if (
                !Guid.TryParseExact(plan.Session, "N", out var _)
                || plan.Map != @"Local\REO-slowdown-" + plan.Session
                || plan.Game is not ("file1" or "file2")
            )
                throw new IOException("Invalid session identity.");
            // The returned Process supplies health samples and exit detection, and it is disposed
            // when the try block is left.
            using var process = SlowdownIdentity.Verify(plan);
            using (
                var executable = new FileStream(
                    plan.Image,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read
                )
            )
            {
                // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison
                // accepts a plan hash written in either case. The image is opened with read
                // sharing and closed as soon as it is hashed.
                if (
                    !Convert.ToHexString(SHA256.HashData(executable))
                        .Equals(
                            plan.Sha256,
                            StringComparison.OrdinalIgnoreCase
                        )
                )
                    throw new IOException(
                        "The launched executable hash changed."
                    );
            }
            using var transport = new SlowdownTransport(plan.Map, null);
            // A second monitor must be rejected before truncating the first
            // session's bounded diagnostic ring or status file.
            using var _ = new FileStream(
                Path.Combine(directory, "monitor.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.Read
            );
            // Rolling pre-trigger context: records keeps at most 16,000 samples and neither queue
            // keeps rows older than 30 seconds. Capture copies both queues into a new incident.
            var records = new Queue<SlowdownEvidence>();
            var health = new Queue<SlowdownHealth>();
            // The detector works in Stopwatch ticks; the second argument is true only for file1,
            // and strict plans enable the sensitive mode the status text mentions.
            var detector = new SlowdownDetector(
                Stopwatch.Frequency,
                plan.Game == "file1",
                plan.Strict
            );
            // Only strict sessions keep a continuous trace, capped at 128L << 20 = 134,217,728
            // bytes; the first Flush runs before any sample, with no handshake and zero drops.
            using var trace = plan.Strict ? new SlowdownTrace(directory, plan, 128L << 20) : null;
            trace?.Flush(null, 0, false);
            // number numbers rows across the session starting at 1, lossEpoch counts detected
            // losses, and the last* values are Stopwatch timestamps that throttle health, status
            // and partial writes.
            long number = 0,
                lossEpoch = 0,
                lastHealth = 0,
                lastStatus = 0,
                lastPartial = 0;
            ulong dropped = 0;
            uint capabilities = 0;
            var ended = false;
            bool budgetExhausted = false;
            // Strict sessions may save up to 100 incidents and others 20; Capture also stops once
            // incident JSON in the folder totals 128 MiB.
            int maximumReports = plan.Strict ? 100 : 20;
            while (true)
            {
                var now = Stopwatch.GetTimestamp();
                // Once a handshake arrives it is kept; until then only process health is recorded.
                handshake ??= transport.Handshake(plan);
                if (handshake is not null)
                {
                    // Capabilities may grow after phase telemetry starts.
                    capabilities = transport.Read32(12);
                    // The stored copy is refreshed so incidents, status and trace flushes carry
                    // the latest capability bits.
                    handshake = handshake with
                    {
                        Capabilities = capabilities,
                    };
                    // Drain returns the samples queued since the last pass, along with the
                    // transport's running drop counter.
                    var samples = transport.Drain(out var currentDropped);
                    // A changed drop counter, or bit 0x8000_0000 in capabilities, tells the
                    // detector that evidence is missing and starts a new loss epoch. For example,
                    // if the counter goes from 3 to 5, this pass's rows get the next epoch number.
                    // While that bit stays set, this repeats on every pass.
                    if (
                        currentDropped != dropped
                        || (capabilities & 0x8000_0000) != 0
                    )
                    {
                        detector.Lost();
                        ++lossEpoch;
                    }
                    dropped = currentDropped;
                    foreach (var sample in samples)
                    {
                        var record = sample.Record;
                        // ++number gives Ids 1, 2, 3 and so on, in drain order across the whole
                        // session.
                        var row = new SlowdownEvidence(
                            ++number,
                            record,
                            lossEpoch,
                            sample.ThreadId,
                            sample.Ring
                        );
                        trace?.Append(row);
                        records.Enqueue(row);
                        // Oldest rows go first: while the count exceeds 16,000, or while the
                        // oldest Time lies more than 30 seconds of ticks before now. At a
                        // Frequency of 10,000,000, a row stamped 300,000,001 ticks before now is
                        // dropped.
                        while (
                            records.Count > 16_000
                            || records.Count > 0 &&
                               now - (long)records.Peek().Record.Time > 30L * Stopwatch.Frequency
                        ) records.Dequeue();
                        // While an incident is open, each new sample is also appended to it up to
                        // 25,000 rows; past that point only its Error is set.
                        if (pending is not null)
                        {
                            if (pending.Records.Count < 25_000)
                                pending.Records.Add(row);
                            else
                                // Preserve chronology up to the cap and label
                                // the retained incident as truncated, rather
                                // than producing a gap that analysis cannot
                                // distinguish from missing source coverage.
                                pending = pending with
                                {
                                    Error =
                                        "Incident record limit reached; follow-up evidence is truncated.",
                                };
                        }
                        // The row is already queued and appended before it is observed, so a row
                        // that trips the detector sits inside the window Capture copies, and its
                        // own Time becomes the trigger time.
                        var trigger = detector.Observe(record);
                        if (trigger is not null)
                            Capture(trigger, (long)record.Time);
                    }
                }
                // Health is sampled at most once per Frequency / 2 ticks, that is, twice a second.
                if (now - lastHealth >= Stopwatch.Frequency / 2)
                {
                    lastHealth = now;
                    // Refresh drops cached Process values so CPU time, working set and thread
                    // count are current. An InvalidOperationException, such as one raised when
                    // reading an exited process, skips this sample without stopping the monitor.
                    try
                    {
                        process.Refresh();
                        var row = new SlowdownHealth(
                            now,
                            process.TotalProcessorTime.TotalMilliseconds,
                            process.WorkingSet64,
                            process.Threads.Count,
                            null
                        );
                        health.Enqueue(row);
                        trace?.Append(row);
                        // An open incident takes at most 1,000 health rows, and later ones are
                        // simply not added to it.
                        if (pending is not null && pending.Health.Count < 1000)
                            pending.Health.Add(row);
                    }
                    catch (InvalidOperationException) { }
                    // Health has no count cap, only the 30-second age limit.
                    while (
                        health.Count > 0 &&
                        now - health.Peek().Time > 30L * Stopwatch.Frequency
                    ) health.Dequeue();
                }
                // mark.request is a one-shot manual trigger: it is deleted and then captured as
                // manual. If an incident is already open, Capture ignores it and the request is
                // consumed anyway.
                var request = Path.Combine(directory, "mark.request");
                if (File.Exists(request))
                {
                    File.Delete(request);
                    Capture("manual", now);
                }
                // Silence can raise a trigger from elapsed time alone, when samples stop arriving,
                // so this capture is stamped with now instead of a record time.
                var stopped = detector.Silence(now);
                if (stopped is not null)
                    Capture(stopped, now);
                // The partial file is rewritten at most once per second while an incident is open.
                // The incident completes once 5 seconds of ticks have passed since its trigger
                // time, which is 50,000,000 ticks at a Frequency of 10,000,000.
                if (pending is not null && now - lastPartial > Stopwatch.Frequency)
                {
                    WritePartial();
                    lastPartial = now;
                }
                // A native request can arrive microseconds before process
                // exit. Always finalize finite pre/post capture; never elide
                // requested post evidence merely because the game ends.
                if (
                    pending is not null
                    && now - pending.TriggerTime >= 5L * Stopwatch.Frequency
                )
                    Finish(true);
                // Status is rewritten at most twice a second.
                if (now - lastStatus >= Stopwatch.Frequency / 2)
                {
                    lastStatus = now;
                    // Any drop since startup, or the loss bit, keeps the session marked lossy from
                    // then on.
                    bool lossy = dropped != 0 || (capabilities & 0x8000_0000) != 0;
                    // The state reads recording only with a handshake, both bits 2 and 4 set
                    // ((capabilities & 6) == 6), budget left, no loss and an uncapped trace. For
                    // example, capabilities 0x6 gives recording and 0x4 gives limited recording.
                    string state = handshake is null ||
                                   (capabilities & 6) != 6 ||
                                   budgetExhausted ||
                                   lossy ||
                                   trace?.Capped == true
                        ? "limited recording"
                        : "recording";
                    // The first matching case wins: exhausted budget, then no handshake, then
                    // neither bit, then bit 4 missing, then bit 2 missing. Going by these
                    // messages, bit 2 marks the clock hook and bit 4 marks frame instrumentation,
                    // so 0x4 with file2 reports an unverified original clock.
                    string dataLimitation = budgetExhausted
                        ? "Session report limit reached. Start a new session to save further incidents."
                        : handshake is null
                        ? "Process health only; native recorder handshake has not arrived. Rebuild the game for clock and frame evidence."
                        : (capabilities & 6) == 0
                        ? "Native transport and process health; waiting for clock/frame instrumentation."
                        : (capabilities & 4) == 0
                        ? "Verified clock and process health; waiting for frame instrumentation."
                        : (capabilities & 2) == 0
                        ? plan.Game == "file2"
                            ? "Frame timing and process health; File #2 original clock is not verified."
                            : "Frame timing and process health; original-clock hook is unavailable."
                        : "Verified original clock, frame phases and process health. Reports stay on this computer.";
                    if (lossy)
                        dataLimitation += " Telemetry loss detected; coverage is limited.";
                    // trace! is safe to dereference here because strict plans always create the
                    // trace.
                    if (plan.Strict)
                        dataLimitation += trace!.Capped
                            ? " Continuous trace limit reached; incident detection continues."
                            : " Sensitive detection and continuous evidence are enabled.";
                    // The trace is flushed with the current handshake and drop count before the
                    // status is published.
                    trace?.Flush(handshake, dropped, false);
                    Write(state, dataLimitation);
                }
                // ended is tested before HasExited is read, so once the exit is seen the loop
                // makes one more full pass. That pass drains the last samples and writes health
                // and status before breaking.
                if (ended)
                    break;
                ended = process.HasExited;
                if (!ended)
                    await Task.Delay(100);
            }
            // A nonzero exit code with no open incident is captured as process-exit-<code>; if an
            // incident is already open, the exit is not recorded separately.
            if (process.ExitCode != 0 && pending is null)
                Capture(
                    "process-exit-" + process.ExitCode,
                    Stopwatch.GetTimestamp()
                );
            // Any incident still open at this point, including a process-exit capture just made,
            // is saved as incident.partial.json because its follow-up window did not finish.
            Finish(false);
            // The final trace flush is marked as last and is followed by the continuous analysis.
            trace?.Flush(handshake, dropped, true);
            if (trace is not null) SlowdownTrace.Analyze(directory);
            Write("stopped", "Game exited; available evidence was preserved.");
            return 0;

            // Returns without effect while an incident is open. It sets budgetExhausted instead
            // when saved has reached maximumReports, or when incident*.json files anywhere under
            // the folder, partials included, total at least 128L << 20 bytes.
            void Capture(string reason, long time)
            {
                if (pending is not null)
                    return;
                if (
                    saved >= maximumReports ||
                    Directory
                        .EnumerateFiles(
                            directory,
                            "incident*.json",
                            SearchOption.AllDirectories
                        )
                        .Sum(f => new FileInfo(f).Length) >= 128L << 20
                )
                {
                    budgetExhausted = true;
                    return;
                }
                // The folder name takes the form yyyyMMdd-HHmmss-fff in UTC plus the first 8 hex
                // digits of a new GUID, so two captures in the same millisecond still differ.
                var incident =
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") +
                    "-" +
                    Guid.NewGuid().ToString("N")[..8];
                pendingDirectory = Path.Combine(directory, incident);
                Directory.CreateDirectory(pendingDirectory);
                // The incident starts with copies of both windows and the current drop count and
                // capabilities, with Complete false and no error. Later rows go only into its own
                // lists.
                pending = new SlowdownIncident(
                    incident,
                    plan,
                    handshake,
                    reason,
                    time,
                    false,
                    dropped,
                    capabilities,
                    [.. records],
                    [.. health],
                    null,
                    1
                );
                // The partial is already complete forensic JSON. The derived
                // analysis is written only after Finish().
                WritePartial();
            }

            // Stamps the latest handshake, drops and capabilities, writes incident.json when
            // complete or incident.partial.json otherwise, and runs the analyzer. It then counts
            // the folder toward the budget, records it as latest and clears pending so Capture can
            // open another incident.
            void Finish(bool complete)
            {
                if (pending is null)
                    return;
                pending = pending with
                {
                    Complete = complete,
                    Handshake = handshake,
                    Dropped = dropped,
                    Capabilities = capabilities,
                };
                AtomicJson(
                    Path.Combine(
                        pendingDirectory!,
                        complete ? "incident.json" : "incident.partial.json"
                    ),
                    pending
                );
                SlowdownAnalyzer.Write(pendingDirectory!);
                // The partial is removed only after incident.json and the analysis have been
                // written.
                if (complete)
                    File.Delete(
                        Path.Combine(
                            pendingDirectory!,
                            "incident.partial.json"
                        )
                    );
                latest = pendingDirectory;
                ++saved;
                pending = null;
                pendingDirectory = null;
            }
        }
        catch (Exception ex)
        {
            // Failure path: any open incident is saved as partial with the exception message and
            // analyzed, then the status becomes unavailable. Errors during this are swallowed so
            // that 1 is still returned.
            try
            {
                if (pending is not null && pendingDirectory is not null)
                {
                    AtomicJson(
                        Path.Combine(
                            pendingDirectory,
                            "incident.partial.json"
                        ),
                        pending with
                        {
                            Error = ex.Message,
                        }
                    );
                    SlowdownAnalyzer.Write(pendingDirectory);
                }
                Write("unavailable", "Performance diagnostics error: " + ex.Message);
            }
            catch { }
            return 1;
        }

        // As a local function it reads the current saved count and latest folder every time it
        // writes status.json.
        void Write(string state, string detail) =>
            AtomicJson(
                Path.Combine(directory, "status.json"),
                new SlowdownStatus(state, detail, saved, latest)
            );

        // Does nothing when no incident is open, so callers need no check of their own.
        void WritePartial()
        {
            if (pending is not null)
                AtomicJson(
                    Path.Combine(
                        pendingDirectory!,
                        "incident.partial.json"
                    ),
                    pending
                );
        }
    }

    /// <summary>
    /// Searches every subfolder for report.md and continuous-metadata.json and returns the folder
    /// of the most recently written one by UTC time. Returns null if the folder is missing or
    /// neither file exists.
    /// </summary>
    public static string? LatestReport(string sessions)
    {
        if (!Directory.Exists(sessions))
            return null;
        return Enumerable
            .Concat(
                Directory.EnumerateFiles(
                    sessions,
                    "report.md",
                    SearchOption.AllDirectories
                ),
                Directory.EnumerateFiles(
                    sessions,
                    "continuous-metadata.json",
                    SearchOption.AllDirectories
                )
            )
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault();
    }

    public static void Export(string bundle, string destination)
    {
        // Only the listed report files are packaged; other diagnostics that
        // happen to share the folder are left out.
        string[] exact =
        [
            "incident.json",
            "incident.partial.json",
            "findings.json",
            "report.md",
        ];
        // A destination whose parent is the bundle folder itself, compared ignoring case, is
        // refused so the archive is not written into the report folder.
        var target = Path.GetFullPath(destination);
        var bundleDirectory = Path.GetFullPath(bundle);
        if (
            bundleDirectory.Equals(
                Path.GetDirectoryName(target),
                StringComparison.OrdinalIgnoreCase
            )
        )
            throw new IOException(
                "Choose an export destination outside the report folder."
            );
        // The zip is built under a unique temporary name beside the target and moved over it only
        // once closed. The finally block deletes that temporary if anything throws first.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                // Missing files among the four are skipped rather than treated as an error.
                foreach (var name in exact)
                {
                    var file = Path.Combine(bundle, name);
                    if (File.Exists(file))
                        archive.CreateEntryFromFile(file, name);
                }
                // Metadata comes from incident.json, or from incident.partial.json when no final
                // file exists.
                var incident = Path.Combine(bundle, "incident.json");
                if (!File.Exists(incident))
                    incident = Path.Combine(bundle, "incident.partial.json");
                var metadata = File.Exists(incident)
                    ? JsonSerializer.Deserialize<SlowdownIncident>(
                        File.ReadAllText(incident)
                    )
                    : null;
                // A bundle counts as continuous-only when there is no incident metadata but
                // continuous-metadata.json is present.
                bool continuous =
                    metadata == null
                    && File.Exists(
                        Path.Combine(bundle, "continuous-metadata.json")
                    );
                if (metadata is null && !continuous)
                {
                    throw new IOException(
                        "No performance evidence was found in this folder."
                    );
                }
                // A continuous trace that tripped its 128 MiB integrity cap
                // still contains event/loss records. Copy the exact bounded
                // ledger rather than certifying an incomplete bundle as empty.
                if (metadata?.Process.Strict == true || continuous)
                {
                    // A strict incident reads the trace files from its parent session folder,
                    // while a continuous-only bundle holds them itself; either way they are stored
                    // under session/ in the zip.
                    var root = continuous
                        ? Path.GetFullPath(bundle)
                        : Path.GetDirectoryName(Path.GetFullPath(bundle))!;
                    foreach (
                        var name in new[]
                        {
                            "continuous.csv",
                            "continuous-health.csv",
                            "continuous-metadata.json",
                            "continuous-analysis.json",
                            "continuous-report.txt",
                        }
                    )
                    {
                        var path = Path.Combine(root, name);
                        if (!File.Exists(path))
                            continue;
                        // The file is opened with ReadWrite and Delete sharing so a live writer is
                        // not blocked. The length is fixed up front and exactly that many bytes
                        // are copied in 1 << 16 = 65,536-byte chunks. Files over 128 MiB are
                        // refused, and a read that returns 0 early means the file shrank, so the
                        // export fails.
                        using var source = new FileStream(
                            path,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete
                        );
                        long length = source.Length;
                        if (length > 128L << 20)
                            throw new IOException(
                                "Continuous trace exceeds the export limit."
                            );
                        using var destinationStream = archive
                            .CreateEntry("session/" + name)
                            .Open();
                        var buffer = new byte[1 << 16];
                        while (length > 0)
                        {
                            var count = source.Read(
                                buffer,
                                0,
                                (int)Math.Min(buffer.Length, length)
                            );
                            if (count == 0)
                                throw new IOException(
                                    "Continuous trace changed during export."
                                );
                            destinationStream.Write(buffer, 0, count);
                            length -= count;
                        }
                    }
                }
            }
            // The finished zip replaces any existing target, and afterwards the temporary no
            // longer exists, so the finally block has nothing to delete.
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
