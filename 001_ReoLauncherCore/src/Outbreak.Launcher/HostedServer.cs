/*
 * Starts and supervises a Python-based server for one game edition. The server runs as four child
 * processes (app, web, game, bootstrap), and each is launched from the same executable with a role
 * argument and its own environment, all sharing one state folder. Start locates the interpreter
 * and sources through Locate, checks that the ports are free and takes an exclusive lock file. It
 * then launches the roles in a fixed order, pumps their output into log files, and polls for up to
 * 20 seconds until the TCP listeners accept connections and the UDP ports are bound. Any failure
 * during Start calls Dispose, which kills the processes in reverse order, waits for the pumps,
 * releases the lock and clears Address.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

/// <summary>Owns the openSNAP app, web, game, and bootstrap processes of one hosted server.</summary>
internal sealed class HostedServer : IDisposable
{
    /// <summary>
    /// Kept in launch order app, web, game, bootstrap; the failure report in Start maps an index in
    /// this list to a name using that same order.
    /// </summary>
    private readonly List<Process> processes = [];
    /// <summary>
    /// Holds two pump tasks per process, one for stdout and one for stderr, which Dispose and the
    /// failure path wait on.
    /// </summary>
    private readonly List<Task> pumps = [];
    /// <summary>
    /// Exclusive handle on server.lock in the state folder. A second host using the same folder
    /// fails to open it, and that failure is caught by Start, which then disposes.
    /// </summary>
    private FileStream? lease;
    /// <summary>
    /// Linked to the caller's token for the current Start, so Dispose can cancel a startup that is
    /// still in progress.
    /// </summary>
    private CancellationTokenSource? startup;
    public string Address { get; private set; } = "";
    /// <summary>
    /// Dispose does not reset this, so it keeps the last edition; Start compares it only while
    /// Running.
    /// </summary>
    public string GameId { get; private set; } = "file1";

    /// <summary>
    /// Requires exactly four live processes, so a partially launched server, or one where any role
    /// has exited, reads as not running.
    /// </summary>
    public bool Running => processes.Count == 4 && processes.All(p => !p.HasExited);

    /// <summary>
    /// Gives each edition its own folder so their databases, logs and locks never collide; any
    /// other id throws.
    /// </summary>
    internal static string StateFolder(string home, string game) => game switch
    {
        "file1" => Path.Combine(home, "hosted-server"),
        "file2" => Path.Combine(home, "hosted-server-file2"),
        _ => throw new ArgumentException("Unknown game edition.", nameof(game)),
    };

    internal static Dictionary<string, string> EditionEnvironment(string game, string host, int port)
    {
        string plugin = OnlineOptions.ServerPlugin(game);
        string listenHost = IPAddress.IsLoopback(IPAddress.Parse(host)) ? host : "0.0.0.0";
        return new()
        {
            ["OPENSNAP_BOOTSTRAP_HOST"] = listenHost,
            ["OPENSNAP_GAME_HOST"]      = listenHost,
            ["OPENSNAP_CAPCOM_APP_HOST"]= listenHost,
            ["OPENSNAP_WEB_HOST"]       = listenHost,
            ["OPENSNAP_BOOTSTRAP_GAMES"]= plugin,
            ["OPENSNAP_GAME_PLUGIN"]    = plugin,
            ["OPENSNAP_WEB_GAME_PLUGIN"]= plugin,
            ["OPENSNAP_GAME_SERVER_MAP"]= JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [plugin] = new { host, port },
            }),
        };
    }

    /// <summary>
    /// Detects a bound UDP port by trying to bind it: success means free, and the probe socket is
    /// released at once by using. AddressAlreadyInUse means another socket holds it, and any other
    /// socket error propagates.
    /// </summary>
    private static bool UdpListening(int port, IPAddress? bindAddress = null)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try { socket.Bind(new IPEndPoint(bindAddress ?? IPAddress.Any, port)); return false; }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse) { return true; }
    }

    /// <summary>
    /// Tries to connect within 250 ms. Refusal or timeout yields false, but if the caller's own
    /// token was cancelled, that cancellation is rethrown instead of reported as not listening.
    /// </summary>
    private static async Task<bool> TcpListening(
        string address,
        int port,
        CancellationToken cancel)
    {
        using var socket = new TcpClient(AddressFamily.InterNetwork);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(250);
        try
        {
            await socket.ConnectAsync(address, port, timeout.Token);
            return true;
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException)
        {
            cancel.ThrowIfCancellationRequested();
            return false;
        }
    }

    internal static async Task<bool> ServicesReady(
        string advertisedAddress,
        int signup,
        int app,
        int bootstrap,
        int game,
        CancellationToken cancel)
    {
        var advertised = IPAddress.Parse(advertisedAddress);
        bool selectedOnly = IPAddress.IsLoopback(advertised);
        string localAddress = selectedOnly ? advertised.ToString() : "127.0.0.1";
        var bindAddress = selectedOnly ? advertised : IPAddress.Any;
        // The app probe runs only after the signup probe succeeds, and the UDP probes only after
        // both TCP probes do, so an early failure skips the rest.
        bool ready = await TcpListening(localAddress, signup, cancel);
        if (ready)
        {
            ready = await TcpListening(localAddress, app, cancel);
        }
        return ready && UdpListening(bootstrap, bindAddress) && UdpListening(game, bindAddress);
    }

    public static string SuggestedAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
        ?.ToString() ?? "127.0.0.1";

    public async Task Start(
        string root,
        string address,
        CancellationToken cancel = default,
        string? stateHome = null,
        int portOffset = 0,
        string? componentRoot = null,
        IProgress<string>? progress = null,
        IProgress<ImportProgress>? setupProgress = null,
        string game = "file1")
    {
        string plugin = OnlineOptions.ServerPlugin(game);
        // Starting again while running is a no-op for the same edition, but throws if a different
        // edition is requested.
        if (Running)
        {
            if (GameId != game)
            {
                throw new IOException("Stop the hosted game before switching editions.");
            }
            return;
        }
        // Clears out processes left over from a run that has since died before a new run starts.
        if (processes.Count > 0) Dispose();
        startup?.Dispose();
        // Rebinding cancel to the linked token lets Dispose abort every await and loop below.
        startup = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cancel = startup.Token;
        if (!OnlineOptions.TryHost(address, out string normalized))
            throw new IOException("Choose the LAN, VPN or public IPv4 address your friends will use.");
        // The upper bound keeps the highest fixed port in range: 10127 + 55000 = 65127.
        if (portOffset < 0 || portOffset > 55000)
            throw new ArgumentOutOfRangeException(nameof(portOffset));
        var data = StateFolder(stateHome ?? Settings.Home, game);
        Directory.CreateDirectory(data);
        try
        {
            // Process exit releases this handle, just like the ports owned by the bootstrap and game servers.
            lease = new FileStream(Path.Combine(data, "server.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var ports = HostNetworking.Current;
            // Checked before any process starts, so a conflict fails fast with the owning
            // program's name instead of a service crash.
            CheckPorts(portOffset);
            var (exe, src) = await Locate(root, cancel, componentRoot, stateHome ?? Settings.Home, progress, setupProgress);
            progress?.Report("Starting server services...");
            setupProgress?.Report(new ImportProgress(0, 0, "Starting server services", "Starting server"));
            // The first element of each role is its name for logs and errors, and this order must
            // match the name array used when a process exits. The web role also receives the
            // plugin.
            foreach (var role in new[] { new[] { "app", "capcom" }, new[] { "web", "--web-plugin", plugin }, new[] { "game" }, new[] { "bootstrap" } })
            {
                cancel.ThrowIfCancellationRequested();
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = data,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // On other platforms the runner's prefix arguments and the source path come first.
                // On Windows the executable is Python, run with -u so output reaches the logs
                // unbuffered.
                if (!OperatingSystem.IsWindows())
                {
                    foreach (string argument in PlatformServices.Server(root).Prefix) psi.ArgumentList.Add(argument);
                    psi.ArgumentList.Add(src);
                }
                else
                {
                    psi.ArgumentList.Add("-u");
                    psi.ArgumentList.Add(Path.Combine(src, "run.py"));
                }
                foreach (string argument in role) psi.ArgumentList.Add(argument);
                // Removes inherited OPENSNAP_ and PYTHON variables so the launcher's environment
                // cannot leak settings into the server; ToArray avoids changing the collection
                // while enumerating it.
                foreach (string key in psi.Environment.Keys.Where(k => k.StartsWith("OPENSNAP_", StringComparison.OrdinalIgnoreCase)
                                                                    || k.StartsWith("PYTHON", StringComparison.OrdinalIgnoreCase)).ToArray())
                    psi.Environment.Remove(key);
                var env = psi.Environment;
                // Runs before the explicit assignments below, so any of the same keys set here are
                // overwritten by them.
                Storage.ProcessEnvironment(psi, stateHome);
                env["PYTHONPATH"] = src;
                // The vendor folder, when present, is searched after the source folder.
                if (Directory.Exists(Path.Combine(src, "vendor"))) env["PYTHONPATH"] += Path.PathSeparator + Path.Combine(src, "vendor");
                env["PYTHONNOUSERSITE"] = "1";
                env["PYTHONDONTWRITEBYTECODE"] = "1";
                env["OPENSNAP_LOG_LEVEL"] = "info";
                // Only the game role writes the metrics file.
                if (role[0] == "game") env["OPENSNAP_NATIVE_METRICS_FILE"] = Path.Combine(data, "network-metrics.jsonl");
                // Empty repository choices keep this private server deterministic.
                env["OPENSNAP_ENV_FILE"] = Path.Combine(data, "launcher-empty.env");
                env["OPENSNAP_ENV_DIST_FILE"] = Path.Combine(data, "launcher-empty.dist");
                env["OPENSNAP_DATA_DIR"] = Path.Combine(src, "data");
                env["OPENSNAP_STORAGE_BACKEND"] = "sqlite";
                env["OPENSNAP_SQLITE_PATH"] = Path.Combine(data, "opensnap.db");
                env["OPENSNAP_WEB_HTTPS_HOST"] = "";
                env["OPENSNAP_WEB_HTTPS_CERTFILE"] = "";
                env["OPENSNAP_WEB_HTTPS_KEYFILE"] = "";
                env["OPENSNAP_BOOTSTRAP_ADVERTISE_HOST"] = normalized;
                env["OPENSNAP_GAME_ADVERTISE_HOST"] = normalized;
                // Keep signup traffic distinct from the supported game application listener.
                env["OPENSNAP_BOOTSTRAP_PORT"]   = (9090  + portOffset).ToString();
                env["OPENSNAP_GAME_PORT"]        = (ports.Game + portOffset).ToString();
                env["OPENSNAP_CAPCOM_APP_PORT"]  = (10127 + portOffset).ToString();
                env["OPENSNAP_WEB_PORT"]         = (ports.Signup + portOffset).ToString();
                // Applied last, so the edition's host and plugin values override anything set
                // earlier.
                foreach (var (key, value) in EditionEnvironment(game, normalized, ports.Game + portOffset))
                    env[key] = value;
                // Each process is recorded as soon as it starts, so a later failure's Dispose also
                // kills it.
                var process = Process.Start(psi) ?? throw new IOException("Could not start the server.");
                processes.Add(process);
                string name = role[0];
                // Each start overwrites that role's log files; AutoFlush keeps them current for
                // the failure report.
                pumps.Add(GameSession.Pump(process.StandardOutput, new StreamWriter(Path.Combine(data, $"{name}-stdout.log")) { AutoFlush = true }));
                pumps.Add(GameSession.Pump(process.StandardError, new StreamWriter(Path.Combine(data, $"{name}-stderr.log")) { AutoFlush = true }));
            }
            var deadline = Stopwatch.StartNew();
            // Polls every 100 ms for at most 20 seconds, and checks for exits before readiness so
            // a crash is reported with its cause.
            while (deadline.Elapsed < TimeSpan.FromSeconds(20))
            {
                cancel.ThrowIfCancellationRequested();
                if (processes.Any(p => p.HasExited))
                {
                    int failed = processes.FindIndex(p => p.HasExited);
                    string name = new[] { "app", "web", "game", "bootstrap" }[failed];
                    // Give stderr a short chance to flush before reporting the reason.
                    _ = await Task.WhenAny(Task.WhenAll(pumps), Task.Delay(1000, cancel));
                    string reason = "";
                    try
                    {
                        // The reason is the last three non-blank stderr lines joined with " | ",
                        // cut to 600 characters. If the log cannot be read, the message points to
                        // the logs instead.
                        var lines = File.ReadAllLines(Path.Combine(data, $"{name}-stderr.log"))
                            .Where(l => l.Trim().Length > 0).TakeLast(3);
                        reason = string.Join(" | ", lines);
                    }
                    catch (IOException) { }
                    throw new IOException("The " + name + " service stopped" +
                        (reason.Length > 0 ? ": " + reason[..Math.Min(reason.Length, 600)] : ". See the hosted-server logs."));
                }
                if (await ServicesReady(
                        normalized,
                        ports.Signup + portOffset,
                        10127 + portOffset,
                        9090 + portOffset,
                        ports.Game + portOffset,
                        cancel))
                {
                    // Address and GameId are set only here, once every service answers.
                    Address = normalized; GameId = game; return;
                }
                await Task.Delay(100, cancel);
            }
            throw new IOException("The server did not become ready. Check its logs and port availability.");
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Skips the LAN discovery port. TCP ports are checked against active listeners and UDP ports
    /// with a bind probe. On a conflict, owner descriptions are named when found and raw
    /// port/protocol pairs otherwise. The advice differs when 9090 or 10127 is involved, since the
    /// message treats those as fixed for the game.
    /// </summary>
    internal static void CheckPorts(int portOffset = 0)
    {
        var requirements = HostNetworking.Ports
            .Where(p => p.Number != LanDiscovery.Port)
            .Select(p => (Port: p.Number + portOffset, p.Protocol)).ToList();
        var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
        var ports = requirements
            .Where(w => w.Protocol == "TCP"
                ? ipProperties.GetActiveTcpListeners().Any(e => e.Port == w.Port)
                : UdpListening(w.Port))
            .ToList();
        if (ports.Count == 0) return;
        var owners = HostNetworking.PortOwners(ports);
        string detail = owners.Count > 0 ? string.Join("; ", owners) : string.Join(", ", ports.Select(b => $"{b.Port} {b.Protocol}"));
        bool fixedClient = ports.Any(b => b.Port == portOffset + 9090 || b.Port == portOffset + 10127);
        throw new IOException("Ports already in use: " + detail + ". " +
            (fixedClient
                ? "Ports 9090 and 10127 are built into the game, so close that program first."
                : "Close that program, or choose other ports under Ports."));
    }

    /// <summary>
    /// Returns the executable and the server source folder. On Windows a manifest in the package
    /// drives verification and interpreter choice; without one, a developer source tree is tried.
    /// </summary>
    private static async Task<(string exe, string source)> Locate(string root, CancellationToken cancel, string? componentRoot, string home, IProgress<string>? progress, IProgress<ImportProgress>? setupProgress)
    {
        if (!OperatingSystem.IsWindows())
        {
            var runner = PlatformServices.Server(root);
            return (runner.Executable, runner.Source);
        }
        // Release layout: verify and use the private network-server package.
        var payload = componentRoot ?? Path.Combine(root, "network-server");

        // Rejects any manifest path that resolves outside the payload folder, such as "../x". The
        // payload folder itself is also rejected, because a trailing separator is required.
        string Within(string relative)
        {
            string full = Path.GetFullPath(Path.Combine(payload, relative));
            if (!full.StartsWith(Path.GetFullPath(payload) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid server package path.");
            }
            return full;
        }

        var manifest = Path.Combine(payload, "server-manifest.json");
        if (File.Exists(manifest))
        {
            // Format 1 names a bundled Python in the manifest. Format 2 requires an external
            // Python, chosen below.
            var json = JsonDocument.Parse(await File.ReadAllTextAsync(manifest, cancel));
            int format = json.RootElement.GetProperty("format").GetInt32();
            if (format is not (1 or 2))
            {
                throw new IOException("Unsupported server package.");
            }
            // Every listed file is hashed with SHA-256 and compared as hex, ignoring case; a
            // missing file throws from OpenRead before any comparison.
            foreach (var entry in json.RootElement.GetProperty("files").EnumerateArray())
            {
                string file = Within(entry.GetProperty("path").GetString()!);
                await using var stream = File.OpenRead(file);
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel));
                if (!hash.Equals(entry.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Server package verification failed. Extract a complete release.");
                }
            }
            string source = Within(json.RootElement.GetProperty("source").GetString()!);
            if (format == 2)
            {
                if (json.RootElement.GetProperty("runtime").GetString() != "external-python")
                {
                    throw new IOException("Unsupported server Python configuration.");
                }
                // Looks first in the process environment, then the user environment, then the
                // default path under the home folder.
                string? requested = Environment.GetEnvironmentVariable("NORRADOR_SERVER_PYTHON") ??
                    Environment.GetEnvironmentVariable("NORRADOR_SERVER_PYTHON", EnvironmentVariableTarget.User) ??
                    Path.Combine(home, "server-python", "Scripts", "python.exe");
                string external = Path.GetFullPath(Environment.ExpandEnvironmentVariables(requested!));
                // A usable external Python is returned at once. A failed check falls through to
                // ServerPythonSetup.Ensure, which prepares a private environment; cancellation is
                // not caught and propagates.
                if (File.Exists(external))
                {
                    try
                    {
                        await CheckExternalPython(external, source, cancel);
                        return (external, source);
                    }
                    catch (IOException)
                    {
                        progress?.Report("Preparing a private server environment...");
                    }
                }
                // Also reached when the external Python file does not exist.
                string requirements = Within(json.RootElement.GetProperty("requirements").GetString()!);
                return (await ServerPythonSetup.Ensure(home, source, requirements, progress, cancel, setupProgress), source);
            }
            string python = Within(json.RootElement.GetProperty("python").GetString()!);
            return (python, source);
        }
        // Source-tree fallback for developer runs.
        if (!AppLayout.Packaged(root))
        {
            var python = Path.Combine(root, "build-ninja/coop-research/openSNAP/.venv/Scripts/python.exe");
            var source = Path.Combine(root, "build-ninja/coop-research/openSNAP");
            if (File.Exists(python) && File.Exists(Path.Combine(source, "run.py")))
            {
                return (python, source);
            }
        }
        throw new IOException("Hosting files are missing. Extract the complete release, including its network-server folder.");
    }

    /// <summary>
    /// Runs an inline script that asserts Python 3.12 and imports the modules the server needs. A
    /// nonzero exit becomes an IOException carrying up to 1200 characters of stderr.
    /// </summary>
    internal static async Task CheckExternalPython(string python, string source, CancellationToken cancel)
    {
        var psi = new ProcessStartInfo(python)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = source,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string key in psi.Environment.Keys.Where(k =>
            k.StartsWith("PYTHON", StringComparison.OrdinalIgnoreCase) ||
            k.StartsWith("OPENSNAP_", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            psi.Environment.Remove(key);
        }
        psi.Environment["PYTHONPATH"] = source;
        psi.Environment["PYTHONNOUSERSITE"] = "1";
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        psi.ArgumentList.Add("-B");
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(
            "import sys; assert sys.version_info[:2] == (3,12), 'Python 3.12 is required'; " +
            "import sqlite3, ssl, flask, cryptography, dnslib; " +
            "from opensnap_web.signup import SignupService");
        using Process process = Process.Start(psi) ?? throw new IOException("Could not check server Python.");
        // Both streams are read while the process runs, so a full output pipe cannot stall it
        // before exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // After 15 seconds the process tree is killed and a timeout IOException is thrown, unless
        // the caller's own token caused the cancellation.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(true);
            cancel.ThrowIfCancellationRequested();
            throw new IOException("Server Python check timed out. See network-server/README.md.");
        }
        _ = await output;
        string error = (await errors).Trim();
        if (process.ExitCode != 0)
        {
            throw new IOException("Server Python dependencies are missing or incompatible. " +
                "Install network-server/requirements.txt in the environment described in " +
                "network-server/README.md.\n" + error[..Math.Min(error.Length, 1200)]);
        }
    }

    /// <summary>
    /// Cancels any running Start, then kills each process tree in reverse launch order, waiting up
    /// to 2 seconds for each to exit. Afterwards it waits up to 2 seconds for the pumps, releases
    /// the lock and clears Address.
    /// </summary>
    public void Dispose()
    {
        startup?.Cancel();
        foreach (var process in processes.AsEnumerable().Reverse())
        {
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(2000); } }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) when (process.HasExited) { }
            finally { process.Dispose(); }
        }
        processes.Clear();
        try { Task.WaitAll([.. pumps], 2000); } catch (AggregateException) { }
        pumps.Clear();
        lease?.Dispose();
        lease = null;
        Address = "";
    }
}
