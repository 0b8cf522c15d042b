using System.Diagnostics;

namespace Outbreak.Launcher;

/// <summary>Builds the private Python 3.12 environment that a server package of the "external-python" kind runs in.</summary>
internal static class ServerPythonSetup
{
    /// <summary>Returns the environment's python, creating it in home/server-python from an installed Python 3.12.</summary>
    internal static async Task<string> Ensure(
        string home,
        string source,
        string requirements,
        IProgress<string>? progress,
        CancellationToken cancel,
        IProgress<ImportProgress>? setupProgress)
    {
        // Always home/server-python; it is rebuilt from scratch when its check fails.
        var environment = Path.Combine(home, "server-python");
        var python = Path.Combine(environment, "Scripts", "python.exe");
        void Report(int step, string stage)
        {
            progress?.Report(stage + "...");
            setupProgress?.Report(new ImportProgress(step, 4, stage, "Preparing server"));
        }
        // An existing environment is reused only if its check passes. Only IOException leads to a
        // rebuild; other errors propagate.
        if (File.Exists(python))
        {
            try
            {
                await HostedServer.CheckExternalPython(python, source, cancel);
                return python;
            }
            catch (IOException)
            {
                // An interrupted or outdated environment is built again.
            }
        }
        Report(0, "Finding Python 3.12");
        string? runtime = null;
        // Tried in order, and the first that runs and asserts 3.12 wins. A wrong version fails the
        // assert, exits non-zero, and Run throws IOException.
        foreach (var (file, prefix) in new (string, string[])[]
        {
            (Path.Combine(home, "server-python-runtime", "python.exe"), []),
            ("py", ["-3.12"]),
            ("python3.12", []),
            ("python", []),
        })
        {
            try
            {
                // sys.executable gives the real interpreter path, so the venv is not created
                // through the py launcher.
                runtime = (await Run(file, cancel, [.. prefix, "-c",
                    "import sys; assert sys.version_info[:2] == (3,12); print(sys.executable)"])).Trim();
                break;
            }
            catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception) { }
        }
        if (string.IsNullOrEmpty(runtime))
            throw new IOException("Hosting needs Python 3.12. Install it from python.org, then try again.");
        Report(1, "Creating the server environment");
        // The old environment goes first, so a broken one is not half reused.
        if (Directory.Exists(environment)) Directory.Delete(environment, true);
        await Run(runtime, cancel, "-m", "venv", environment);
        Report(2, "Installing the server packages");
        // The environment's own python, so packages land in it.
        await Run(python, cancel, "-m", "pip", "install", "--disable-pip-version-check", "--no-input", "-r", requirements);
        Report(3, "Checking the server environment");
        await HostedServer.CheckExternalPython(python, source, cancel);
        setupProgress?.Report(new ImportProgress(4, 4, "Server environment ready", "Preparing server"));
        return python;
    }

    static async Task<string> Run(string file, CancellationToken cancel, params string[] arguments)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // PYTHON* variables such as PYTHONPATH or PYTHONHOME would change which modules and paths
        // the child uses.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("PYTHON", StringComparison.OrdinalIgnoreCase)).ToArray())
            start.Environment.Remove(key);
        using var process = Process.Start(start) ?? throw new IOException("Could not start " + file + ".");
        // Both pipes are drained while the process runs, so a full pipe cannot block it.
        var output = process.StandardOutput.ReadToEndAsync(cancel);
        var errors = process.StandardError.ReadToEndAsync(cancel);
        try { await process.WaitForExitAsync(cancel); }
        catch (OperationCanceledException)
        {
            // The whole tree is killed, including children started by pip.
            process.Kill(true);
            throw;
        }
        var error = (await errors).Trim();
        if (process.ExitCode != 0)
            throw new IOException("Server setup failed: " + error[Math.Max(0, error.Length - 1200)..]);
        return await output;
    }
}
