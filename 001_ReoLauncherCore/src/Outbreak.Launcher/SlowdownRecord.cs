using System;

namespace Outbreak.Launcher;

/// <summary>Fixed 64-byte user-space measurement record.</summary>
public readonly record struct SlowdownRecord(ulong Time, ulong Sequence, uint Kind, uint Flags,
    ulong A, ulong B, ulong C, ulong D, ulong E);

/// <summary>A committed record taken from a ring, with the thread and ring it came from.</summary>
/// <param name="Record">The measurement record.</param>
/// <param name="ThreadId">The thread that owns the ring.</param>
/// <param name="Ring">The ring index.</param>
internal sealed record SlowdownSample(SlowdownRecord Record, uint ThreadId, int Ring);

/// <summary>Expected identity of the recording session and the launched game process.</summary>
/// <param name="Session">The session identifier.</param>
/// <param name="Map">The map identifier.</param>
/// <param name="Pid">The process identifier.</param>
/// <param name="Creation">The process creation time.</param>
/// <param name="Image">The executable path.</param>
/// <param name="Sha256">The executable hash.</param>
/// <param name="Game">The game identifier.</param>
/// <param name="Strict">Whether strict checking is requested.</param>
public sealed record SlowdownPlan(string Session, string Map, int Pid, long Creation,
    string Image, string Sha256, string Game, bool Strict = false);

/// <summary>Handshake published by the native recorder.</summary>
/// <param name="Schema">The schema contract value being carried.</param>
/// <param name="Session">The session identifier.</param>
/// <param name="Pid">The process identifier.</param>
/// <param name="Creation">The process creation time.</param>
/// <param name="Image">The executable path.</param>
/// <param name="Sha256">The executable hash.</param>
/// <param name="Build">The recorder build text.</param>
/// <param name="Frequency">The timestamp frequency.</param>
/// <param name="Capabilities">The recorder capability flags.</param>
public sealed record SlowdownHandshake(uint Schema, string Session, int Pid, long Creation, string Image,
    string Sha256, string Build, long Frequency, uint Capabilities);
