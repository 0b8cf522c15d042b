/*
 * Polls the game process's memory for a health sample, turns it into a pad light colour, and
 * pushes that colour to the controller while the controller is still bound to this process. Each
 * changed sample is appended as a JSON line to controller-health.jsonl in the logs folder. When
 * the loop ends, the light goes back to blue, but only if the controller still belongs to the
 * process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class ControllerHealth
{
    internal readonly record struct Sample(int Phase, int Slot, bool Active, int Health, int Maximum);

    /// <summary>
    /// Any sample outside phase 2, slot 0–3, an active state, or a sane health range gives blue.
    /// For Maximum 100: Health 24 is red (96&lt;100), 50 is yellow (100&lt;=100), and 51 is green.
    /// </summary>
    internal static PadLight Color(Sample sample)
    {
        if (sample.Phase != 2 || sample.Slot is < 0 or >= 4 || !sample.Active ||
            sample.Maximum is <= 0 or >= 0x7fff || sample.Health < 0 || sample.Health > sample.Maximum)
            return PadLight.Blue;
        if (sample.Health * 4 < sample.Maximum) return PadLight.Red;
        if (sample.Health * 2 <= sample.Maximum) return PadLight.Yellow;
        return PadLight.Green;
    }

    internal static async Task Run(Process process, string elf, Controller controller, string logs)
    {
        GuestMemory? memory = null;
        Sample? previous = null;
        try
        {
            using var trace = new StreamWriter(Path.Combine(logs, "controller-health.jsonl")) { AutoFlush = true };
            while (!process.HasExited)
            {
                Sample? sample = null;
                try
                {
                    // The memory handle is opened lazily and kept between polls; an IOException
                    // drops it so the next pass reopens it.
                    memory ??= GuestMemory.Open(process, elf);
                    sample = memory.ReadHealth();
                }
                catch (IOException)
                {
                    memory?.Dispose();
                    memory = null;
                }
                var color = sample is { } value ? Color(value) : PadLight.Blue;
                // Stops before touching the light once the controller has moved to another game
                // process.
                if (controller.GameProcessId != process.Id) break;
                controller.SetHealthLight(color);
                if (sample != previous)
                {
                    await trace.WriteLineAsync(JsonSerializer.Serialize(new { Time = DateTime.UtcNow, Sample = sample, Controller = color, Applied = true }));
                    previous = sample;
                }
                // Polls every 250 ms while memory is readable and backs off to 2 s while it is
                // not.
                await Task.Delay(memory is null ? 2000 : 250).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        finally
        {
            memory?.Dispose();
            if (controller.GameProcessId == process.Id) controller.SetHealthLight(PadLight.Blue);
        }
    }
}
