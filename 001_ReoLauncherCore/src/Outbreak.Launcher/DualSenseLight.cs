using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

/// <summary>
/// Owns the controller light for the complete launch.
/// </summary>
internal sealed partial class DualSenseLight : IDisposable
{
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    private readonly Task worker;
    private Target? target;
    private Output? output;
    internal string? LastError { get; private set; }
    internal PadLight? LastSent { get; private set; }
    internal PadRumble? LastRumble { get; private set; }
    internal Output? LastOutput => Volatile.Read(ref output);

    public DualSenseLight() => worker = Task.Run(Run);

    public void Update(string? path, bool bluetooth, PadLight color, PadRumble rumble = default)
    {
        lock (gate) target = path is null
            ? null
            : new Target(path, bluetooth, color, rumble, Environment.TickCount64);
    }

    /// <summary>
    /// Rumble older than 750 ms is zeroed but the colour is kept: set at 1000 and read at 1800
    /// gives 800, so the motors stop unless Update keeps arriving.
    /// </summary>
    internal static Target? Current(Target? requested, long now)
        => requested is { } value && now - value.Updated > 750
            ? value with { Rumble = default }
            : requested;

    internal static byte[] Report(bool bluetooth, PadLight color,
        bool reset = false, PadRumble? rumble = null)
    {
        // Bluetooth reports are 78 bytes with the payload at offset 2; USB reports are 48 bytes
        // with it at offset 1.
        byte[] report = new byte[bluetooth ? 78 : 48];
        int o = bluetooth ? 2 : 1;
        report[0] = bluetooth ? (byte)0x31 : (byte)0x02;
        if (bluetooth) report[1] = 2;
        report[o + 1] = reset ? (byte)0x08 : (byte)0x04;
        if (rumble is { } value && !reset)
        {
            report[o + 0] = 0x03;
            // Dropping the low 9 bits means 65535 gives 127.
            report[o + 2] = (byte)(value.Right >> 9);
            report[o + 3] = (byte)(value.Left >> 9);
        }
        // A reset report leaves the colour bytes zero.
        if (!reset) { report[o + 44] = color.R; report[o + 45] = color.G; report[o + 46] = color.B; }
        if (bluetooth)
        {
            // Reflected CRC-32 over one extra leading byte and the first 74 report bytes, stored
            // little-endian in bytes 74..77.
            static uint Crc(byte[] data, int length)
            {
                uint crc = uint.MaxValue;
                void Add(byte value)
                {
                    crc ^= value;
                    for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
                }
                Add(0xA2);
                for (int i = 0; i < length; i++) Add(data[i]);
                return ~crc;
            }
            BinaryPrimitives.WriteUInt32LittleEndian(report.AsSpan(74), Crc(report, 74));
        }
        return report;
    }

    private static async Task Write(FileStream stream, byte[] report, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A write that stalls for 500 ms is cancelled, so a hung device cannot block the worker
        // indefinitely.
        timeout.CancelAfter(500);
        await stream.WriteAsync(report, timeout.Token).ConfigureAwait(false);
    }

    private async Task StopMotors(FileStream stream, Target opened)
    {
        try
        {
            // The token is None so that motors are still stopped after shutdown has been
            // requested; failures are ignored.
            await Write(stream, Report(opened.Bluetooth, PadLight.Blue,
                rumble: default(PadRumble)), CancellationToken.None).ConfigureAwait(false);
            // Output is recorded only after the write succeeds.
            Volatile.Write(ref output, new Output(PadLight.Blue, default, null));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or OperationCanceledException) { }
    }

    internal sealed record Target(string Path, bool Bluetooth, PadLight Color,
        PadRumble Rumble, long Updated);
    internal sealed record Output(PadLight Color, PadRumble Rumble, string? Error);

    public void Dispose()
    {
        stop.Cancel();
        // Blocks until the worker has finished.
        worker.GetAwaiter().GetResult();
        stop.Dispose();
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access,
        uint share, nint security, uint creation, uint flags, nint template);
}
