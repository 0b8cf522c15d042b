/*
 * Runs a separate performance monitor beside a launched game and reports its progress. The
 * SlowdownSession constructor puts a mapping name and a random session id into the game's start
 * environment, so it must run before that start info launches the game. Start writes plan.json
 * describing the running game and relaunches the launcher with --slowdown-monitor and that plan
 * path. Watch then polls status.json and exposes it through Status, and MarkProblem signals the
 * monitor through a request file. SlowdownIdentity checks that a plan's pid still matches the
 * recorded start time, image and user.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Outbreak.Launcher;

internal static class SlowdownIdentity
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int length);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);
    /// <summary>
    /// Both paths are made absolute and compared without case, so relative and absolute spellings
    /// of one file match.
    /// </summary>
    internal static bool SameImage(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A reused pid would differ in start time or image, so both are checked. On any failure the
    /// Process is disposed and the exception rethrown, so the caller owns it only on success.
    /// </summary>
    internal static Process Verify(SlowdownPlan plan)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var process = Process.GetProcessById(plan.Pid);
        try
        {
            // The length is passed by reference: it goes in as the buffer capacity in characters
            // and comes back as the written length.
            var length = 32768;
            var name = new StringBuilder(length);
            if (process.StartTime.ToUniversalTime().ToFileTimeUtc() != plan.Creation ||
                !QueryFullProcessImageName(process.Handle, 0, name, ref length) ||
                !SameImage(name.ToString(), plan.Image)) throw new IOException("The game process identity changed; refusing to attach.");
            // 0x0008 is TOKEN_QUERY, which is enough to read the token's user SID.
            if (!OpenProcessToken(process.Handle, 0x0008, out var token)) throw new IOException("Cannot verify game process owner.");
            using (token)
            using (var game = new WindowsIdentity(token.DangerousGetHandle()))
            using (var same = WindowsIdentity.GetCurrent()) if (game.User != same.User) throw new IOException("The game belongs to another user.");
            return process;
        }
        catch { process.Dispose(); throw; }
    }
}

public sealed class SlowdownSession : IDisposable
{
    private readonly string directory;
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the same id names the mapping and the
    /// environment variable.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly SlowdownTransport transport;
    private readonly bool strict;
    private Process? worker;
    /// <summary>
    /// The field is volatile because Watch swaps in whole new records from a background task while
    /// Status is read elsewhere.
    /// </summary>
    private volatile SlowdownStatus status = new("starting", "Waiting for the independent monitor.");
    public SlowdownStatus Status => status;
    internal SlowdownSession(string logs, ProcessStartInfo start, bool strict = false)
    {
        this.strict = strict;
        directory = Path.Combine(logs, "performance"); Directory.CreateDirectory(directory);
        var name = "Local\\REO-slowdown-" + session;
        transport = new(name, session);
        start.Environment["REO_SLOWDOWN_MAP"] = name;
        start.Environment["REO_SLOWDOWN_SESSION"] = session;
    }
    internal void Start(Process game, string image, string sha256, string gameId)
    {
        var plan = new SlowdownPlan(session, "Local\\REO-slowdown-" + session, game.Id,
            game.StartTime.ToUniversalTime().ToFileTimeUtc(), Path.GetFullPath(image), sha256, gameId, strict);
        SlowdownMonitor.AtomicJson(Path.Combine(directory, "plan.json"), plan);
        var self = Environment.ProcessPath ?? throw new IOException("Launcher executable identity unavailable.");
        var listed = new ProcessStartInfo(self) { UseShellExecute = false, CreateNoWindow = true };
        // Under the dotnet host, ProcessPath is dotnet itself, so the entry assembly path must
        // come before the monitor arguments.
        if (Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            listed.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        listed.ArgumentList.Add("--slowdown-monitor"); listed.ArgumentList.Add(Path.Combine(directory, "plan.json"));
        worker = Process.Start(listed) ?? throw new IOException("Could not start the performance monitor.");
        _ = Watch();
    }
    /// <summary>
    /// Polls every 500 ms until the worker exits. If the state is still "starting" after 20
    /// seconds, for example at 20.5 s, it becomes "unavailable". A later read of status.json can
    /// replace that state again.
    /// </summary>
    private async Task Watch()
    {
        var stopped = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                var file = Path.Combine(directory, "status.json");
                if (File.Exists(file)) status = JsonSerializer.Deserialize<SlowdownStatus>(await File.ReadAllTextAsync(file))!;
                if (worker!.HasExited)
                {
                    // A nonzero exit keeps the last detail but puts a stop notice in front of it.
                    if (worker.ExitCode != 0) status = status with { State = "unavailable", Detail = "Performance monitor stopped. " + status.Detail };
                    worker.Dispose();
                    break;
                }
                if (Stopwatch.GetElapsedTime(stopped).TotalSeconds > 20 && status.State == "starting")
                    status = status with { State = "unavailable", Detail = "Monitor startup has not completed." };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                status = status with { State = "unavailable", Detail = "Cannot read monitor status: " + error.Message };
            }
            await Task.Delay(500);
        }
    }
    public void MarkProblem()
    {
        // Requests are refused until the monitor reports one of the two recording states.
        if (status.State is not ("recording" or "limited recording"))
            throw new IOException("The performance monitor is not ready.");
        // OpenOrCreate followed by truncation reuses any existing file. The sharing flags let the
        // monitor read or delete it at the same time.
        using var stream = new FileStream(Path.Combine(directory, "mark.request"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.SetLength(0);
    }
    /// <summary>
    /// This replaces the whole record, so Saved and Latest go back to their defaults.
    /// </summary>
    internal void Failed(Exception error) => status = new("unavailable", "Performance diagnostics error: " + error.Message);
    public void Dispose() => transport.Dispose();
}
public sealed record SlowdownStatus(string State, string Detail, int Saved = 0, string? Latest = null);
