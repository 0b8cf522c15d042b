/*
 * Reads rumble strengths from a shared memory view and sends them to one Xbox slot through the
 * supplied writer. A 100 ms timer zeroes the motors when updates stop. Update, the timer check and
 * Dispose all lock on gate, and each one stops the current slot before switching away or shutting
 * down. Trace separately logs changes in requested rumble and DualSense output to
 * controller-rumble.jsonl.
 */
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace Outbreak.Launcher;

internal sealed class ControllerRumble : IDisposable
{
    internal const uint Magic = 0x52454F52; internal const uint Timeout = 750;
    private readonly object gate = new(); private readonly Action<uint,ushort,ushort> xboxWriter;
    private readonly Timer watchdog; private long updated; private uint? activeXbox; private PadRumble? sent; private bool disposed;
    internal ControllerRumble(Action<uint,ushort,ushort> xboxWriter) { this.xboxWriter = xboxWriter; watchdog = new(_ => CheckTimeout(Environment.TickCount64), null, 100, 100); }
    /// <summary>
    /// Uses a sequence counter at offset 36 where an odd value means a write is in progress. The
    /// payload counts only if the counter is unchanged after the reads, and up to 8 tries are made
    /// before giving up with default.
    /// </summary>
    internal static PadRumble Read(MemoryMappedViewAccessor view, bool enabled, uint now, int sessionStartSequence = 0)
    {
        if (!enabled || view.ReadUInt32(32) != Magic) return default;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int before = view.ReadInt32(36); if ((before & 1) != 0) continue; Thread.MemoryBarrier(); uint timestamp = view.ReadUInt32(40); var value = new PadRumble(view.ReadUInt16(44), view.ReadUInt16(46)); Thread.MemoryBarrier();
            // Returns default when nothing has been written since the session began, or when the
            // data is stale. For example, with now 2000 and timestamp 1000, the gap of 1000
            // exceeds 750. Unsigned subtraction keeps this correct across tick wraparound.
            if (before == view.ReadInt32(36)) return before == sessionStartSequence || now - timestamp > Timeout ? default : value;
        }
        return default;
    }
    internal void Update(InputDevice device, PadRumble value)
    { lock (gate) { if (disposed) return; updated = Environment.TickCount64; uint? next = device.Available && device.Kind == "xbox" && device.Id.StartsWith("xbox:") && uint.TryParse(device.Id.AsSpan(5), out uint slot) && slot < 4 ? slot : null; if (activeXbox != next) { if (activeXbox is { } old) xboxWriter(old, 0, 0); activeXbox = next; sent = null; } if (activeXbox is { } active && sent != value) { xboxWriter(active, value.Left, value.Right); sent = value; } } }
    /// <summary>
    /// Fires only if a non-zero value was sent and no Update arrived for over 750 ms. Setting sent
    /// to default makes a later non-zero value get written again.
    /// </summary>
    internal void CheckTimeout(long now) { lock (gate) { if (!disposed && now - updated > Timeout && activeXbox is { } active && sent is { } value && value != default) { xboxWriter(active, 0, 0); sent = default; } } }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return; disposed=true; if (activeXbox is { } active) xboxWriter(active, 0, 0);
            activeXbox = null; sent = null;
        }
        // The timer is disposed outside the lock so that a callback already waiting on gate cannot
        // deadlock.
        watchdog.Dispose();
    }
    internal static async Task Trace(System.Diagnostics.Process process,Controller controller,string logs)
    {
        try
        {
            using var stream = new StreamWriter(Path.Combine(logs,"controller-rumble.jsonl")) { AutoFlush = true };
            Controller.RumbleObservation? previous = null; DualSenseLight.Output? previousOutput = null;
            long exitedAt = 0;
            while (controller.GameProcessId == process.Id)
            {
                Controller.RumbleObservation? requested = controller.RumbleOutput; DualSenseLight.Output? output = controller.LastDualSenseOutput;
                if (requested != previous || output != previousOutput) { await stream.WriteLineAsync(JsonSerializer.Serialize(new{Time=DateTime.UtcNow,RequestedRumble=requested,DualSenseOutput=output})).ConfigureAwait(false); previous = requested; previousOutput = output; }
                // Keeps logging for 1 s after the game exits so the final output changes are
                // captured.
                if (process.HasExited) { if (exitedAt == 0) exitedAt = Environment.TickCount64; if (Environment.TickCount64 - exitedAt >= 1000) break; }
                await Task.Delay(20).ConfigureAwait(false);
            }
        }
        catch(Exception ex) when(ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
