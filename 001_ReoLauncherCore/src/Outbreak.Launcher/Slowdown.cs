/*
 * Detects gameplay slowdown from a stream of SlowdownRecord samples. Kind 1 records are clock
 * samples, kind 2 are frames, kind 3 toggles warmup and kind 4 resets tracking. SlowdownPolicy
 * supplies thresholds chosen by strictness. Each record goes through SlowdownDetector.Observe, and
 * Silence is polled to catch missing records. Both return a reason string or null through one
 * shared latch that throttles repeats.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Outbreak.Launcher;

public sealed record SlowdownFinding(string Classification, string Summary, long[] Evidence, string[] Sources);
public sealed record SlowdownIncident(string Id, SlowdownPlan Process, SlowdownHandshake? Handshake,
	string Trigger, long TriggerTime, bool Complete, ulong Dropped, uint Capabilities,
	List<SlowdownEvidence> Records, List<SlowdownHealth> Health, string? Error = null, uint Schema = 1);

public sealed record SlowdownReport(string Verdict, bool Partial, List<SlowdownFinding> Findings, string[] Unknowns);

internal sealed record SlowdownPolicy(double ClockWindow, double ClockRatio, double FrameWork,
	double PresentationGap, double Silence)
{
	/// <summary>
	/// Strict mode tightens every threshold. It uses a 1 s clock window, a 0.9 ratio, 40 ms frame
	/// work, a 40 ms gap and 2 s silence, against 2 s, 0.75, 150 ms, 250 ms and 5 s.
	/// </summary>
	internal static SlowdownPolicy For(bool strict) => strict
		? new(1, 0.9, .04, .04, 2)
		: new(2, .75, .15, .25, 5);

	internal static double LateUpdateSeconds(SlowdownRecord clock)
	{
		// Eligible records carry 1 or 2 in this byte, so a 2 yields 2/60*1.5 = 0.05 s and a 1
		// yields exactly the 0.025 s floor.
		var fps = (byte)(clock.C >> 16);
		return Math.Max(0.025, fps / 60.0 * 1.5);
	}
}

/// <summary>Protocol-independent ratio, hitch, and silence detector.</summary>
internal sealed class SlowdownDetector(long frequency, bool requireClock, bool strict = false)
{
	private readonly SlowdownPolicy policy = SlowdownPolicy.For(strict);
	private SlowdownRecord? first, previous, lastUpdate;
	private ulong lastFrame, lastClock, lastPresented;
	private long lastSymptom, lastWarmupEnd;
	private bool warmup, latched, lastFrameVisible;

	internal static bool Eligible(SlowdownRecord r) =>
		r.Kind == 1 && (byte)(r.C >> 24) == 2 && (byte)(r.C >> 32) == 0 && (byte)(r.C >> 40) == 0 &&
		(ushort)r.C == (byte)(r.C >> 48) && (((byte)(r.C >> 16)) is 1 or 2);

	internal static bool Continuous(SlowdownRecord before, SlowdownRecord after)
	{
		// The mask compares the top 16 and low 24 bits of C. A or B may advance only as a plain
		// repeat, or as A growing by the step byte while B grows by one.
		if (!Eligible(before) || !Eligible(after) || (before.C & 0xffff000000ffffffUL) != (after.C & 0xffff000000ffffffUL) ||
			(byte)before.D != (byte)after.D || after.Time <= before.Time) return false;
		return (after.A == before.A && after.B == before.B) ||
			(after.A == before.A + (ulong)(byte)(after.C >> 16) && after.B == before.B + 1);
	}

	internal void Lost()
	{
		first = previous = lastUpdate = null;
		lastClock = lastFrame = lastPresented = 0;
		lastFrameVisible = false;
	}

	private string? Symptom(string reason, long time)
	{
		// lastSymptom moves on every call, even suppressed ones. A reason is therefore re-sent
		// only after more than ten seconds of frequency ticks with no symptom at all.
		bool send = !latched || time - lastSymptom > 10 * frequency;
		latched = true;
		lastSymptom = time;
		return send ? reason : null;
	}

	internal string? Observe(SlowdownRecord record)
	{
		// This is checked, so it throws if Time exceeds long.MaxValue.
		long arrival = checked((long)record.Time);
		// lastWarmupEnd lets frame checks stay silent for one second after warmup ends.
		if (record.Kind == 3) { warmup = record.A != 0; if (!warmup) lastWarmupEnd = arrival; Lost(); return null; }
		if (record.Kind == 4) { Lost(); return null; }
		if (record.Kind == 1)
		{
			lastClock = record.Time;
			string? symptom = null;
			if (previous is { } prior && Continuous(prior, record))
			{
				if (record.A != prior.A || record.B != prior.B)
				{
					// Only in strict mode, the gap since the last advancing clock sample is
					// compared to LateUpdateSeconds.
					if (strict && !warmup && lastUpdate is { } old && (double)(record.Time - old.Time) / frequency > SlowdownPolicy.LateUpdateSeconds(record))
						symptom = Symptom("original-update-hitch", arrival);
					lastUpdate = record;
				}
			}
			else { first = lastUpdate = record; }
			previous = record;
			// previous is already updated here, so continuity still carries across warmup.
			if (!Eligible(record) || warmup) { first = null; lastUpdate = null; return null; }
			var start = first ??= record;
			double duration = (double)(record.Time - start.Time) / frequency;
			if (duration >= policy.ClockWindow)
			{
				// This is A's advance per 60 per second. For example, 90 over 2 s gives 0.75,
				// which is not below the lenient limit, and the window then restarts at this
				// record.
				double clockRatio = (record.A - start.A) / 60.0 / duration;
				first = record;
				if (clockRatio < policy.ClockRatio) return symptom ?? Symptom("original-clock-slowdown", arrival);
			}
			return symptom;
		}
		if (record.Kind == 2)
		{
			var previousFrame = lastPresented;
			lastFrame = record.Time;
			if (record.Flags == 3u) { lastFrameVisible = true; lastPresented = record.Time; }
			else if ((record.Flags & 1u) != 0) { lastFrameVisible = false; lastPresented = 0; }
			// When a clock is required in lenient mode, the frame needs an eligible clock sample
			// no later than itself and under two seconds older.
			bool fresh = strict || !requireClock || (previous is { } last && Eligible(last) &&
				record.Time >= last.Time && record.Time - last.Time < (ulong)(2 * frequency));
			if (warmup || unchecked(arrival - lastWarmupEnd) < frequency || !fresh || record.Flags != 3) return null;
			if (record.A >= (ulong)(frequency * policy.FrameWork)) return Symptom("frame-work-hitch", arrival);
			// The gap is measured from the prior presented frame's time, captured before this
			// record overwrote it.
			if (previousFrame != 0 && record.Time > previousFrame && record.Time - previousFrame >= (ulong)(frequency * policy.PresentationGap))
				return Symptom("presentation-gap", arrival);
		}
		return null;
	}

	internal string? Silence(long time)
	{
		if (!warmup && previous is { } clock && Eligible(clock) && lastClock != 0 && time - (long)lastClock > policy.Silence * frequency)
			return Symptom("gameplay-observation-gap", time);
		// Presentation silence counts only while the last frame was visible.
		if ((strict || !requireClock) && !warmup && lastFrameVisible && lastFrame != 0 && time - (long)lastFrame > policy.Silence * frequency)
			return Symptom("presentation-observation-gap", time);
		return null;
	}
}
