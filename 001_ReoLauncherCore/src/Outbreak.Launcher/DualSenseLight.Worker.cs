/*
 * Polls every 16 ms for the wanted target, read under gate. A change of device path or Bluetooth
 * mode, or no target at all, closes the current stream. It writes a report only when color or
 * rumble differ from what was last sent. Each successful write or failure is published through
 * output.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

internal sealed partial class DualSenseLight
{
    // Opens the selected DualSense, sends its light and rumble whenever they change, and stops
    // the motors when the pad is released or the launch ends. Only raw input (Windows) names a pad.
    private async Task Run()
    {
        FileStream? stream = null;
        Target? opened = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Target? wanted;
                lock (gate) wanted = Current(target, Environment.TickCount64);
                // Clearing LastSent and LastRumble here makes the next opened pad receive a full
                // report, even if its color matches the old pad.
                if (stream is not null && (wanted is null || wanted.Path != opened!.Path || wanted.Bluetooth != opened.Bluetooth))
                {
                    await StopMotors(stream, opened!).ConfigureAwait(false);
                    stream.Dispose();
                    (stream, opened, LastSent, LastRumble) = (null, null, null, null);
                }
                if (wanted is not null)
                {
                    try
                    {
                        if (stream is null)
                        {
                            var handle = CreateFile(wanted.Path, 0x40000000, 3, 0, 3, 0x40000000, 0);
                            if (handle.IsInvalid)
                            {
                                var error = Marshal.GetLastWin32Error();
                                handle.Dispose();
                                throw new IOException(new Win32Exception(error).Message);
                            }
                            stream = new FileStream(handle, FileAccess.Write, 0, true);
                            opened = wanted;
                            // The first report after opening is built with reset before the
                            // regular change check below runs.
                            await Write(stream, Report(wanted.Bluetooth, wanted.Color, reset: true), stop.Token).ConfigureAwait(false);
                        }
                        // Unchanged color and rumble send nothing, so steady state costs only the
                        // 16 ms poll.
                        if (LastSent != wanted.Color || LastRumble != wanted.Rumble)
                        {
                            await Write(stream, Report(wanted.Bluetooth, wanted.Color, rumble: wanted.Rumble), stop.Token).ConfigureAwait(false);
                            (LastSent, LastRumble, LastError) = (wanted.Color, wanted.Rumble, null);
                            // A whole new Output is published with Volatile.Write, so readers see
                            // one consistent snapshot without taking gate.
                            Volatile.Write(ref output, new Output(wanted.Color, wanted.Rumble, null));
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                        || exception is OperationCanceledException && !stop.IsCancellationRequested)
                    {
                        LastError = exception.Message;
                        Volatile.Write(ref output, new Output(wanted.Color, wanted.Rumble, exception.Message));
                        stream?.Dispose();
                        (stream, opened, LastSent, LastRumble) = (null, null, null, null);
                        // Waits a second before the next attempt to reopen. On stop, this delay
                        // throws and leaves the loop through the outer catch.
                        await Task.Delay(1000, stop.Token).ConfigureAwait(false);
                    }
                }
                await Task.Delay(16, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (stream is not null)
            {
                // This runs on cancellation too, so the motors are stopped before the handle
                // closes.
                await StopMotors(stream, opened!).ConfigureAwait(false);
                stream.Dispose();
            }
        }
    }
}
