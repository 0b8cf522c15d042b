/*
 * Runs one of two self-tests chosen by command-line flags and writes the outcome to report.json in
 * a directory named by the caller. With "--service-check" it starts a local hosted server and
 * registers a throwaway account through the signup endpoint. Otherwise it runs the
 * "--runtime-check" path, which launches the game from the native record and polls its logs for a
 * gameplay marker. Before either path, Storage is pointed at a data folder under the output
 * directory, and the outer finally closes it. A four-minute token bounds both paths, and any
 * exception writes a failure report and is rethrown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Outbreak.Launcher.Desktop;

internal static class IntegrationChecks
{
    internal static async Task<int> Run(string[] args)
    {
        var service = Array.IndexOf(args, "--service-check") is var serviceIndex && serviceIndex >= 0;
        var marker = service ? "--service-check" : "--runtime-check";
        // The output directory is the argument right after the chosen marker. If the marker is the
        // last argument, the index runs past the array and throws before any report is written.
        var output = Path.GetFullPath(args[Array.IndexOf(args, marker) + 1]);
        Directory.CreateDirectory(output);
        // Deleting any earlier report first means a report found afterwards comes only from this
        // run. File.Delete does nothing when the file is absent.
        File.Delete(Path.Combine(output, "report.json"));
        var root = PlatformPaths.FindRoot(AppContext.BaseDirectory);
        Storage.Configure(root, Path.Combine(output, "data"));
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        try
        {
            if (service)
            {
                using var server = new HostedServer();
                await server.Start(root, "127.0.0.1", deadline.Token, Settings.Home, 32000,
                    null, null, null, "file1");
                if (!server.Running) throw new IOException("Four server workers did not start.");
                using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
                var username = "test" + Guid.NewGuid().ToString("N")[..5];
                var password = Guid.NewGuid().ToString("N")[..15];
                var endpoint = new Uri("http://127.0.0.1:42128/reweb/signup/create_id.html");
                // Registering the same name twice with the same password must succeed both times,
                // and the report records this as reconnected.
                await AutomaticAccount.Register(client, endpoint, username, password, deadline.Token);
                await AutomaticAccount.Register(client, endpoint, username, password, deadline.Token);
                var rejected = false;
                // Only AccountNameTakenException counts as a rejection of the wrong password. Any
                // other exception goes to the failure report instead.
                try { await AutomaticAccount.Register(client, endpoint, username, "wrongpassword12",
                    deadline.Token); }
                catch (AccountNameTakenException) { rejected = true; }
                if (!rejected) throw new IOException("Server accepted the wrong credential.");
                File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new {
                    success = true, ports = 4,
                    authenticated = true, reconnected = true, wrongCredentialRejected = true }));
                return 0;
            }
            var current = PlatformPaths.NativeRecord(root) ?? throw new IOException("Native game record missing.");
            var settings = new Settings { Exe = current["executable"], Iso = current["iso"],
                InputDeviceId = "keyboard", CoopMode = "offline", AntiAliasing = false,
                GpuMovies = false, LauncherBackgroundMovies = false };
            using var controller = new Controller();
            controller.Configure(settings);
            var game = new GameSession();
            try
            {
                await game.Launch(root, settings, controller, "gameplay", null, deadline.Token);
                var stopwatch = Stopwatch.StartNew();
                var reachedGameplay = false;
                // Polls every 500 ms for up to about 100 seconds and stops early if the process
                // exits. Each pass rereads both log files in full, so a marker written to either
                // one is found.
                while (game.Running && stopwatch.Elapsed.TotalSeconds < 100)
                {
                    await Task.Delay(500, deadline.Token);
                    var logs = File.ReadAllText(Path.Combine(game.Logs, "stderr.log"))
                        + File.ReadAllText(Path.Combine(game.Logs, "stdout.log"));
                    if (logs.Contains("[TEST-ROUTE] reached gameplay"))
                    {
                        reachedGameplay = true;
                        break;
                    }
                }
                // The game is stopped before the verdict is checked, so a run that misses the
                // marker does not leave the process running.
                if (game.Process is { } running) await PlatformRuntime.Stop(running);
                if (!reachedGameplay)
                    throw new IOException($"Common GameSession did not reach gameplay. Inspect {game.Logs}");
                File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new {
                    success = true, gameplay = true,
                    logs = game.Logs, executable = game.Process.StartInfo.FileName,
                    exitCode = game.Process.ExitCode }));
                return 0;
            }
            finally { if (game.Process is { HasExited: false } leftOver)
                await PlatformRuntime.Stop(leftOver); }
        }
        catch (Exception exception)
        {
            // Writes the failure report with the message and UTC time, then rethrows so Program
            // prints the exception and returns 1.
            File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new {
                success = false, error = exception.Message, time = DateTime.UtcNow }));
            throw;
        }
        finally { Storage.Close(); }
    }
}
