/*
 * Record shapes for monitored evidence: native timing samples tagged with loss epoch and origin,
 * plus process health snapshots.
 */
namespace Outbreak.Launcher;

public sealed record SlowdownEvidence(
    long Id,
    SlowdownRecord Record,
    long LossEpoch = 0,
    uint ThreadId = 0,
    int Ring = 0
);
public sealed record SlowdownHealth(
    long Time,
    double CpuMilliseconds,
    long WorkingSet,
    int Threads,
    bool? Responding
);
