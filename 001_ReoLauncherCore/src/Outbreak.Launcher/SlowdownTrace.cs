/*
 * Records slowdown telemetry to two CSV files in a new directory and later analyzes them. The
 * class writes rows of clock, frame and health observations under one shared byte limit, and
 * writes a metadata JSON beside them on each Flush. Read streams rows back, tolerating a final
 * line cut off by a crash, and Analyze replays them through the detector to count frames, hitches
 * and triggers. Analyze depends on Flush having written the metadata, because it takes the schema,
 * frequency, plan and loss state from there.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
namespace Outbreak.Launcher;
/// <summary>Crash-preserving evidence: every preserved record, not a desktop utilization average.</summary>
internal sealed class SlowdownTrace : IDisposable
{
    private readonly string directory;
    private readonly SlowdownPlan plan;
    /// <summary>
    /// A byte budget shared by both CSV files, including their header lines.
    /// </summary>
    private readonly long limit;
    private readonly StreamWriter records, health;
    /// <summary>
    /// bytes adds one per character plus the newline. The rows are ASCII digits and commas in
    /// UTF-8, so this equals the bytes written.
    /// </summary>
    private long bytes, count, healthCount;
    internal bool Capped { get; private set; }
    /// <summary>
    /// CreateNew makes construction fail if either file already exists. If the second file cannot
    /// be opened, the first is closed before rethrowing.
    /// </summary>
    internal SlowdownTrace(string directory, SlowdownPlan plan, long limit = 128L * 1024 * 1024)
    {
        this.directory = directory;
        this.plan = plan;
        this.limit = limit;
        records = Open(directory, "continuous.csv");
        try
        {
            health = Open(directory, "continuous-health.csv");
        }
        catch
        {
            records.Dispose();
            throw;
        }
        // Headers go through Write, so they count against the limit like any row.
        Write(records, "id,loss_epoch,thread,ring,time,sequence,kind,flags,a,b,c,d,e");
        Write(health, "time,cpu_ms,working_set,threads");
    }
    private bool Write(StreamWriter writer, string line)
    {
        // Capped latches: once one line would pass the limit, every later line is refused, even a
        // shorter one. The 128 MiB default stops at the first line that would exceed 134,217,728
        // bytes.
        if (Capped || bytes + line.Length + 1 > limit) { Capped = true; return false; }
        writer.WriteLine(line);
        bytes += line.Length + 1;
        return true;
    }
    internal void Append(SlowdownEvidence evidence)
    {
        var r = evidence.Record;
        // Row counts rise only for lines actually written, so they stay correct after capping.
        if (Write(records, FormattableString.Invariant($"{evidence.Id},{evidence.LossEpoch},{evidence.ThreadId},{evidence.Ring},{r.Time},{r.Sequence},{r.Kind},{r.Flags},{r.A},{r.B},{r.C},{r.D},{r.E}"))) count++;
    }
    internal void Append(SlowdownHealth observation)
    {
        // "R" round-trip formatting keeps the CPU milliseconds value exact when it is parsed back.
        if (Write(health, FormattableString.Invariant($"{observation.Time},{observation.CpuMilliseconds:R},{observation.WorkingSet},{observation.Threads}"))) healthCount++;
    }
    internal void Flush(SlowdownHandshake handshake, ulong dropped, bool complete = false)
    {
        // Both writers are flushed before the metadata is replaced, so the counts it reports are
        // backed by data already handed to the files.
        records.Flush();
        health.Flush();
        // Frequency is Stopwatch.Frequency, and Analyze uses it to turn tick values into
        // milliseconds.
        SlowdownMonitor.AtomicJson(Path.Combine(directory, "continuous-metadata.json"), new { Schema = 1, Plan = plan, Handshake = handshake, Frequency = Stopwatch.Frequency, Policy = SlowdownPolicy.For(plan.Strict), Records = count, Health = healthCount, Bytes = bytes, Limit = limit, Capped, Dropped = dropped, Complete = complete });
    }
    public void Dispose() { records.Dispose(); health.Dispose(); }
    internal static IEnumerable<SlowdownEvidence> Read(string file)
    {
        bool terminated;
        // A non-empty file that does not end in '\n' has a partial last row, left by a writer that
        // stopped mid-line.
        using (var tail = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) if (tail.Length > 0) { tail.Seek(-1, SeekOrigin.End); terminated = tail.ReadByte() == '\n'; } else terminated = false;
        // ReadWrite sharing lets the trace be read while the writer still holds it open.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        if (reader.ReadLine() != "id,loss_epoch,thread,ring,time,sequence,kind,flags,a,b,c,d,e") throw new IOException("Unsupported continuous trace header.");
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            // The unterminated final line is skipped rather than parsed.
            if (reader.EndOfStream && !terminated) yield break;
            // Every row must have 13 unsigned integer fields and at most 512 characters; anything
            // else stops enumeration with an exception.
            var fields = line.Split(','); if (fields.Length != 13 || line.Length > 512) throw new IOException("Invalid continuous trace row.");
            var v = fields.Select(p => ulong.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The checked conversions throw if an ID, epoch, thread or ring value does not fit its
            // signed target type.
            yield return checked(new SlowdownEvidence((long)v[0], new SlowdownRecord(v[4], v[5], (uint)v[6], (uint)v[7], v[8], v[9], v[10], v[11], v[12]), (long)v[1], (uint)v[2], (int)v[3]));
        }
    }
    public static void Analyze(string directory)
    {
        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "continuous-metadata.json")));
        var root = metadata.RootElement;
        if (root.GetProperty("Schema").GetInt32() != 1) throw new IOException("Unsupported continuous trace schema.");
        long frequency = root.GetProperty("Frequency").GetInt64();
        if (frequency <= 0) throw new IOException("Invalid continuous trace frequency.");
        bool strict=root.GetProperty("Plan").GetProperty("Strict").GetBoolean();
        var policy = SlowdownPolicy.For(strict);
        // The plan's game name and strict flag configure the detector. The strict flag also
        // selects the policy thresholds.
        var detector=new SlowdownDetector(frequency,root.GetProperty("Plan").GetProperty("Game").GetString()=="file1",strict);
        long n=0,frames=0,hitches=0; double worst=0; long lossEpoch=-1; var triggers=new List<object>();
        foreach (var e in Read(Path.Combine(directory, "continuous.csv"))) { n++;
            // lossEpoch starts at -1, so the first record always resets the detector, as does
            // every later change of epoch.
            if (e.LossEpoch != lossEpoch) { detector.Lost(); lossEpoch = e.LossEpoch; }
            // Every kind 2 record updates the worst frame time. A hitch is counted only when flags
            // are exactly 3 and the duration reaches the policy threshold.
            var r=e.Record; if (r.Kind==2) { frames++; worst=Math.Max(worst,r.A*1000.0/frequency); if(r.Flags==3u&&r.A>=frequency*policy.FrameWork)hitches++; }
            // Silence is consulted only when Observe reports nothing for this record.
            var reason = detector.Observe(r) ?? detector.Silence(unchecked((long)r.Time));
            // At most 1000 triggers are stored, while the record total still counts every row.
            if (reason is not null && triggers.Count < 1000) triggers.Add(new { Evidence=e.Id, Time=r.Time, Reason=reason });
        }
        SlowdownMonitor.AtomicJson(Path.Combine(directory, "continuous-analysis.json"), new { Basis="Measured timing observations; root cause unknown.", Records=n,FrameScopes=frames,FrameWorkHitches=hitches,WorstFrameWorkMs=worst,Triggers=triggers,Complete=root.GetProperty("Complete").GetBoolean(),Capped=root.GetProperty("Capped").GetBoolean(),Dropped=root.GetProperty("Dropped").GetUInt64() });
        File.WriteAllText(Path.Combine(directory,"continuous-report.txt"),FormattableString.Invariant($"""
            Continuous performance evidence

            Root cause unknown.
            Records: {n}
            Frame scopes: {frames}
            Visible frame-work hitches: {hitches}
            Maximum frame work: {worst:F3} ms
            Complete acquisition: {root.GetProperty("Complete").GetBoolean()}
            Trace capped: {root.GetProperty("Capped").GetBoolean()}
            Dropped telemetry: {root.GetProperty("Dropped").GetUInt64()}

            See continuous-analysis.json for trigger evidence IDs and continuous.csv for every preserved observation. These are host timing observations, not GPU display timestamps.

            """));
    }
    /// <summary>
    /// A 64 KiB buffer, UTF-8 without a byte-order mark and "\n" line endings keep each character
    /// one byte and give Read's terminator check a single newline byte.
    /// </summary>
    private static StreamWriter Open(string directory, string name)
        => new(new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024), new UTF8Encoding(false))
        { NewLine = "\n" };
}
