/*
 * Picks one diagnostic, update or check mode from the command-line flags and otherwise starts the
 * Avalonia desktop app. The monitor and analyze modes match only when there are exactly two
 * arguments. The later modes look for their flag anywhere in the arguments and are tested in a
 * fixed order, so the first match wins. Each mode returns its own exit code, and caught exceptions
 * go to stderr and become exit code 1.
 */
using Avalonia;

namespace Outbreak.Launcher.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The list pattern needs exactly two elements. Exceptions from the monitor are not caught
        // here.
        if (args is [var monitorMarker, var monitorPath] && monitorMarker == "--slowdown-monitor")
            return SlowdownMonitor.Run(monitorPath).GetAwaiter().GetResult();
        if (args is [var analyzeMarker, var analyzePath] && analyzeMarker == "--analyze-slowdown")
        {
            try
            {
                // Offline diagnostic entrypoint. It never launches or contacts the game.
                SlowdownAnalyzer.Write(analyzePath);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                // A completed negative result is still a success; only invalid input exits nonzero.
                return 1;
            }
        }
        if (args is [var analyzeTraceMarker, var analyzeTracePath]
            && analyzeTraceMarker == "--analyze-slowdown-trace")
        {
            try
            {
                // Offline diagnostic entrypoint. It never launches or contacts the game.
                SlowdownTrace.Analyze(analyzeTracePath);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                // A completed negative result is still a success; only invalid input exits nonzero.
                return 1;
            }
        }
        // From here on, flags are found at any position, so extra arguments do not stop a mode
        // from being chosen.
        var updateWorker = Array.IndexOf(args, "--apply-update");
        if (updateWorker >= 0)
        {
            const int failure = 1;
            if (!OperatingSystem.IsWindows())
            {
                Console.Error.WriteLine("Automatic update installation is only supported on Windows.");
                return failure;
            }
            // The plan path must exist and must not look like another flag. For example,
            // "--apply-update --verbose" is rejected.
            if (updateWorker + 1 >= args.Length || args[updateWorker + 1].StartsWith("--"))
            {
                Console.Error.WriteLine("--apply-update requires an update plan file.");
                return failure;
            }
            // The worker's own result becomes the process exit code. Only an exception is turned
            // into the failure code.
            try { return UpdateWorker.Run(args[updateWorker + 1]).GetAwaiter().GetResult(); }
            catch (Exception exception) { Console.Error.WriteLine(exception); return failure; }
        }
        if (args.Contains("--update-worker-check"))
        {
            try { return UpdateWorkerChecks.Run(args).GetAwaiter().GetResult(); }
            catch (Exception exception) { Console.Error.WriteLine(exception); return 1; }
        }
        if (args.Contains("--display-check"))
        {
            var displayAvailable = PlatformRuntime.DisplayAvailable();
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { displayAvailable }));
            // Stable exit codes let the POSIX wrapper distinguish absent display from software failure.
            return displayAvailable ? 0 : 2;
        }
        // Both flags go to the same entry point, which runs the service test whenever
        // "--service-check" is present.
        if (args.Contains("--runtime-check") || args.Contains("--service-check"))
        {
            try { return IntegrationChecks.Run(args).GetAwaiter().GetResult(); }
            catch (Exception exception) { Console.Error.WriteLine(exception); return 1; }
        }
        if (args.Contains("--headless-check"))
        {
            try { return HeadlessChecks.Run(args); }
            catch (Exception exception)
            {
                // Under GitHub Actions this also emits a workflow error annotation. The percent
                // sign is encoded first so the later "%0A" escapes are not encoded again. Carriage
                // returns are dropped and newlines become "%0A" so the whole trace stays on one
                // annotation line.
                if (Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true")
                    Console.WriteLine("::error title=Headless check::" + exception.ToString()
                        .Replace("%", "%25").Replace("\r", "").Replace("\n", "%0A"));
                Console.Error.WriteLine(exception);
                return 1;
            }
        }
        // With no recognised flag, the GUI starts and receives the full argument list.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // The platform backend is chosen at runtime, and Avalonia's own log goes to the trace
        // listeners.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}
