/*
 * Runs an end-to-end Windows check of the launcher's update worker. It first confirms that
 * malformed --apply-update commands exit with code 1 without opening the UI. For each scenario it
 * builds a current installation and a candidate package on disk, starts the probe as the parent
 * process, and drives the worker through ready and then commit or cancel. It then checks the
 * installed version, the release tag, the untouched save file and the restart receipt. An optional
 * legacy-launcher scenario and a report.json follow. Storage is static shared state, so it is
 * closed before the parent is told to exit and again during cleanup.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Outbreak.Launcher.Desktop;

internal static class UpdateWorkerChecks
{
    /// <summary>
    /// Turns every failed check into an IOException, so each failure reaches Run's catch blocks the
    /// same way.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new IOException(message);
    }

    private static void Inventory(string root)
    {
        // Hashes every file under root except the manifest itself and records relative paths with
        // forward slashes. Any file changed later makes the manifest stale, which is why the
        // legacy scenario calls this again after swapping the exe.
        IEnumerable<PackageFile> files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(p => Path.GetFileName(p) != "package-manifest.json").Select(p => new PackageFile(Path.GetRelativePath(root, p).Replace('\\', '/'), new FileInfo(p).Length, Updates.Sha(p)));
        File.WriteAllText(Path.Combine(root, "package-manifest.json"), System.Text.Json.JsonSerializer.Serialize(files));
    }

    /// <summary>
    /// Builds one package directory. It writes marker files whose content is "version:name", copies
    /// runtime support files and the exe, and writes distribution.json before Inventory so the
    /// manifest covers it. Validate runs last, so a malformed fixture throws before any scenario
    /// starts.
    /// </summary>
    private static void Fixture(string root, string version, string probe, bool launcher, string? tag = null)
    {
        Directory.CreateDirectory(root);
        foreach (string name in new[] { "Outbreak.Launcher.dll", "Outbreak.Launcher.deps.json", "Outbreak.Launcher.runtimeconfig.json", "build-kit/build-kit.json" })
        {
            // The build-kit entry is nested, so its parent folder must exist before the write.
            string path = Updates.SafePath(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, version + ":" + name);
        }
        // The installation copies from the running launcher's own folder, while the candidate
        // copies from the probe's folder.
        string runtimeSupport = launcher ? AppContext.BaseDirectory : Path.GetDirectoryName(probe)!;
        foreach (string file in Directory.EnumerateFiles(runtimeSupport))
        {
            string name = Path.GetFileName(file);
            // Only the ".dll" suffix is matched case-insensitively; the two JSON suffixes must
            // match case exactly.
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".deps.json") || name.EndsWith(".runtimeconfig.json")) File.Copy(file, Path.Combine(root, name), true);
        }
        File.Copy(launcher ? Path.Combine(AppContext.BaseDirectory, "Outbreak.Launcher.exe") : probe, Path.Combine(root, "Outbreak.Launcher.exe"), true);
        // If hostfxr.dll is absent from the source folder, the publish is treated as single-file,
        // where the host is bundled into the exe.
        bool selfContained = !File.Exists(Path.Combine(runtimeSupport, "hostfxr.dll"));
        if (selfContained)
        {
            // A single-file exe has the runtime bundled, so anything at or below 1 MiB (1,048,576
            // bytes) means the wrong kind of publish was supplied.
            Require(new FileInfo(Path.Combine(root, "Outbreak.Launcher.exe")).Length > 1024 * 1024L, "Publish a self-contained single-file launcher and probe first.");
            // These extra files are created only for single-file packages.
            foreach (string name in new[] { "build-inputs.zip", "XINPUT1_4.dll", "REQUIREMENTS.md" }) File.WriteAllText(Path.Combine(root, name), "synthetic update fixture");
        }
        else
        {
            // A multi-file self-contained publish must have carried hostpolicy.dll over in the
            // copy loop above.
            Require(File.Exists(Path.Combine(root, "hostpolicy.dll")), "Publish the launcher and cross-test probe as self-contained Windows packages first.");
        }
        // releaseTag serializes as null when no tag is given, and deployment records which branch
        // was taken above.
        File.WriteAllText(Path.Combine(root, "distribution.json"), System.Text.Json.JsonSerializer.Serialize(new { schema = 2, releaseSchema = 2, source = "local-build", version, runtime = "win-x64", repository = "https://github.com/example-owner/reo", releaseTag = tag, deployment = selfContained ? "self-contained-single-file" : "self-contained" }));
        Inventory(root);
        Updates.Validate(root, Updates.ParseVersion(version));
    }

    private static Process Start(string executable, params string[] args)
    {
        // ArgumentList passes each argument separately, so paths with spaces such as "selected
        // storage" arrive intact.
        ProcessStartInfo info = new(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info) ?? throw new IOException("Could not start owned update fixture.");
    }

    /// <summary>
    /// Accepts null because a scenario may fail before its processes start. Kill(true) ends the
    /// whole process tree, and Dispose runs even if Kill throws.
    /// </summary>
    private static async Task Stop(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Passes only if the launcher exits with code 1 and never creates the sentinel directory that
    /// --headless-check was given.
    /// </summary>
    private static async Task RejectCommand(string output, params string[] args)
    {
        // A fresh GUID ("N" form, 32 hex digits) keeps each sentinel unique, so one call cannot
        // satisfy another.
        string sentinel = Path.Combine(output, "must-not-open-ui-" + Guid.NewGuid().ToString("N"));
        using Process rejected = Start(Path.Combine(AppContext.BaseDirectory, "Outbreak.Launcher.exe"), args.Append("--headless-check").Append(sentinel).ToArray());
        Exception? interaction = null;
        // A timeout after 20 seconds is captured rather than thrown at once, so the hung process
        // is killed before the exception is rethrown.
        try { await rejected.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
        catch (Exception exception) { interaction = exception; }
        if (!rejected.HasExited) { rejected.Kill(true); await rejected.WaitForExitAsync(); }
        if (interaction is not null) throw interaction;
        Require(rejected.ExitCode == 1 && !Directory.Exists(sentinel), "Invalid update command entered the UI/headless path instead of refusing the plan.");
    }

    internal static async Task<int> Run(string[] args)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows update-worker check.");
        int requested = Array.IndexOf(args, "--update-worker-check");
        // Two values must follow the flag: a fresh output directory and the probe executable.
        if (requested < 0 || requested + 2 >= args.Length) throw new ArgumentException("--update-worker-check <fresh-output> <cross-tests.exe>");
        string output = Path.GetFullPath(args[requested + 1]);
        string probe = Path.GetFullPath(args[requested + 2]);
        // Refusing an existing directory stops leftover files, such as an old ready.json, from
        // satisfying the checks.
        if (Directory.Exists(output)) throw new IOException("Choose a fresh updater-check directory.");
        Directory.CreateDirectory(output);
        // The prior value is saved here and restored in the outer finally. Child processes started
        // from here inherit the value set on the next line.
        string? priorGuiErrors = Environment.GetEnvironmentVariable("DOTNET_DISABLE_GUI_ERRORS");
        Environment.SetEnvironmentVariable("DOTNET_DISABLE_GUI_ERRORS", "1");
        try
        {
            // The first call gives no plan path and the second names a plan file that does not
            // exist; both must be refused.
            await RejectCommand(output, "--apply-update");
            await RejectCommand(output, "--apply-update", Path.Combine(output, "missing-plan.json"));
            string[] scenarios = ["cancel", "install", "rc-upgrade", "rc-to-stable"];
            int scenarioFilter = Array.IndexOf(args, "--scenario");
            if (scenarioFilter >= 0)
            {
                // A missing value or a name outside the four known scenarios throws instead of
                // silently running nothing.
                if (scenarioFilter + 1 >= args.Length || !scenarios.Contains(args[scenarioFilter + 1])) throw new ArgumentException("Unknown updater check scenario.");
                scenarios = [args[scenarioFilter + 1]];
            }
            foreach (string scenario in scenarios)
            {
                bool cancel = scenario == "cancel";
                // The rc- scenarios keep the version at 1.0.20 and vary only the tag. rc-upgrade
                // goes from v1.0.20-rc1 to v1.0.20-rc2, and rc-to-stable goes from v1.0.20-rc1 to
                // v1.0.20. The cancel and install scenarios go from 0.1.0 to 0.2.0 with no tags.
                bool releaseIdentity = scenario.StartsWith("rc-");
                string currentVersion = releaseIdentity ? "1.0.20" : "0.1.0";
                string candidateVersion = releaseIdentity ? "1.0.20" : "0.2.0";
                string? currentTag = releaseIdentity ? "v1.0.20-rc1" : null;
                string? candidateTag = scenario == "rc-upgrade" ? "v1.0.20-rc2" : releaseIdentity ? "v1.0.20" : null;
                string scenarioRoot = Path.Combine(output, scenario);
                string storage = Path.Combine(scenarioRoot, "selected storage");
                string install = Path.Combine(scenarioRoot, "installation");
                // The worker folder sits inside selected storage under a new GUID, so each run
                // gets a clean update folder.
                string workerRoot = Path.Combine(storage, "updates", Guid.NewGuid().ToString("N"));
                string next = Path.Combine(workerRoot, "new");
                string parent = Path.Combine(scenarioRoot, "parent-close");
                Fixture(install, currentVersion, probe, true, currentTag);
                Fixture(next, candidateVersion, probe, false, candidateTag);
                Storage.Configure(install, storage);
                await Storage.Initialize(install);
                // Written after Initialize and compared byte-for-byte later to prove the update
                // never touched storage.
                File.WriteAllText(Path.Combine(storage, "keep-save.txt"), "owned save fixture");
                // Declared outside the try so cleanup can stop whatever was started before a
                // failure.
                Process? parentProcess = null, worker = null;
                Exception? exceptionToThrow = null;
                using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(30));
                try
                {
                    parentProcess = Start(probe, "--update-parent-check", parent);
                    // With no tag the plan's tag is derived, for example "v" + "0.2.0" gives
                    // "v0.2.0". The parent's id and its UTC start ticks are both passed.
                    UpdatePlan plan = new(workerRoot, next, install, candidateTag ?? "v" + candidateVersion, parentProcess.Id, parentProcess.StartTime.ToUniversalTime().Ticks);
                    await Updates.StartWorker(plan, cancellation.Token);
                    using JsonDocument ready = JsonDocument.Parse(File.ReadAllText(Path.Combine(workerRoot, "ready.json")));
                    // The worker reports its own pid in ready.json, and the check attaches to that
                    // process.
                    worker = Process.GetProcessById(ready.RootElement.GetProperty("pid").GetInt32());
                    Require(!worker.HasExited && !parentProcess.HasExited, "Worker did not become ready while the parent and its storage lease remained active.");
                    File.WriteAllText(Path.Combine(workerRoot, cancel ? "cancel.json" : "commit.json"), "{}");
                    // Only a commit releases storage and tells the parent to exit; a cancel leaves
                    // both untouched.
                    if (!cancel)
                    {
                        Storage.Close();
                        File.WriteAllText(parent, "exit");
                    }
                    await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                    // A cancel must end with exit code 2 and a commit with exit code 0.
                    Require(worker.ExitCode == (cancel ? 2 : 0), "Unexpected update worker exit code.");
                    Require(Updates.InstalledVersion(install) == Updates.ParseVersion(cancel ? currentVersion : candidateVersion), "Canceled or committed update published the wrong version.");
                    if (releaseIdentity) Require(Updates.InstalledReleaseTag(install) == candidateTag, "Updater lost the RC or stable release identity.");
                    Require(File.ReadAllText(Path.Combine(storage, "keep-save.txt")) == "owned save fixture", "Updating touched selected storage.");
                    if (!cancel)
                    {
                        string restartReceipt = Path.Combine(install, "restart-check.json");
                        Stopwatch deadline = Stopwatch.StartNew();
                        while (!File.Exists(restartReceipt) && deadline.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(50);
                        using JsonDocument restart = JsonDocument.Parse(File.ReadAllText(restartReceipt));
                        string[] arguments = restart.RootElement.GetProperty("arguments").EnumerateArray().Select(v => v.GetString()!).ToArray();
                        // arguments[1] is not checked; arguments[3] must equal the storage path
                        // exactly.
                        Require(arguments[0] == "--update-complete" && arguments[2] == "--data-home" && arguments[3] == storage, "Restart lost the selected storage or success receipt.");
                    }
                    else
                    {
                        Require(!File.Exists(Path.Combine(workerRoot, "restart.json")), "Canceled update restarted the launcher.");
                    }
                }
                catch (Exception exception) { exceptionToThrow = exception; }
                // Cleanup runs after success and failure alike. Repeating Close and the "exit"
                // write is harmless, and the worker is stopped before its parent.
                Storage.Close();
                File.WriteAllText(parent, "exit");
                await Stop(worker);
                await Stop(parentProcess);
                if (exceptionToThrow is not null) throw exceptionToThrow;
            }
            int legacyIndex = Array.IndexOf(args, "--legacy-launcher");
            if (legacyIndex >= 0)
            {
                // The legacy launcher path is read from the argument right after the flag.
                string legacy = Path.GetFullPath(args[legacyIndex + 1]);
                string scenarioRoot = Path.Combine(output, "legacy-net8-to-net10");
                string storage = Path.Combine(scenarioRoot, "selected storage");
                string install = Path.Combine(scenarioRoot, "installation");
                string workerRoot = Path.Combine(storage, "updates", Guid.NewGuid().ToString("N"));
                string next = Path.Combine(workerRoot, "new");
                string parent = Path.Combine(scenarioRoot, "parent-close");
                Fixture(install, "1.0.20", probe, true, "v1.0.20-rc1");
                // The current launcher is replaced with the legacy exe, and Inventory is rerun so
                // the manifest hash matches the new file.
                File.Copy(legacy, Path.Combine(install, "Outbreak.Launcher.exe"), true);
                Inventory(install);
                Fixture(next, "1.0.21", probe, false, "v1.0.21");
                Storage.Configure(install, storage);
                await Storage.Initialize(install);
                File.WriteAllText(Path.Combine(storage, "keep-save.txt"), "owned save fixture");
                // storage.json records the storage selection (version 1) next to the installation.
                File.WriteAllText(Path.Combine(install, "storage.json"), System.Text.Json.JsonSerializer.Serialize(new { version = 1, path = storage }));

                Process? parentProcess = null, worker = null;
                Exception? exceptionToThrow = null;
                try
                {
                    bool refused = false;
                    parentProcess = Start(probe, "--update-parent-check", parent);
                    UpdatePlan unsafePlan = new(workerRoot, next, install, "v1.0.21", parentProcess.Id, parentProcess.StartTime.ToUniversalTime().Ticks);
                    using CancellationTokenSource unsafeTimeout = new(TimeSpan.FromSeconds(30));
                    // Only an IOException counts as refusal; any other exception falls through to
                    // the outer catch.
                    try { await Updates.StartWorker(unsafePlan, unsafeTimeout.Token); }
                    catch (IOException) { refused = true; }
                    Require(refused && !File.Exists(Path.Combine(workerRoot, "ready.json")), "Historical helper unexpectedly resolved selected storage without --data-home.");
                    Require(Updates.InstalledReleaseTag(install) == "v1.0.20-rc1", "Refused historical handoff changed the installation.");
                    // Runs the helper under workerRoot again with the same plan.json, this time
                    // adding an explicit --data-home.
                    worker = Start(Path.Combine(workerRoot, "helper", "Outbreak.Launcher.exe"), "--apply-update", Path.Combine(workerRoot, "plan.json"), "--data-home", storage);
                    Stopwatch ready = Stopwatch.StartNew();
                    while (!File.Exists(Path.Combine(workerRoot, "ready.json")) && !worker.HasExited && ready.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(50);
                    Require(File.Exists(Path.Combine(workerRoot, "ready.json")), "Historical worker did not accept explicit storage.");
                    File.WriteAllText(Path.Combine(workerRoot, "commit.json"), "{}");
                    Storage.Close();
                    File.WriteAllText(parent, "exit");
                    await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                    Require(worker.ExitCode == 0 && Updates.InstalledReleaseTag(install) == "v1.0.21", "Historical .NET 8 worker could not install the .NET 10 package.");
                    string restart = Path.Combine(install, "restart-check.json");
                    // Reuses the same stopwatch for the separate 15 s wait on the restart receipt.
                    ready.Restart();
                    while (!File.Exists(restart) && ready.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(50);
                    Require(File.Exists(restart) && File.ReadAllText(Path.Combine(storage, "keep-save.txt")) == "owned save fixture", "Runtime migration did not restart or preserve selected storage.");
                    using JsonDocument receipt = JsonDocument.Parse(File.ReadAllText(restart));
                    Require(receipt.RootElement.GetProperty("storage").GetString() == storage, "Historical restart lost the persistent storage selection.");
                }
                catch (Exception exception) { exceptionToThrow = exception; }
                finally { Storage.Close(); File.WriteAllText(parent, "exit"); }
                await Stop(worker);
                await Stop(parentProcess);
                if (exceptionToThrow is not null) throw exceptionToThrow;
            }
            // Reaching this line means every Require passed, so most flags are fixed at true. Only
            // the two legacy flags depend on whether that scenario ran.
            File.WriteAllText(Path.Combine(output, "report.json"), System.Text.Json.JsonSerializer.Serialize(new { invalidCommandRejected = true, selectedStoragePreserved = true, analysisFailureRejected = true, cancellationVerified = true, installRestarted = true, scenarios, explicitStorageCommand = true, runtimeMigrationVerified = legacyIndex >= 0, oldWorkerRefusedExplicitPlan = legacyIndex >= 0 }));
            return 0;
        }
        finally { Storage.Close(); Environment.SetEnvironmentVariable("DOTNET_DISABLE_GUI_ERRORS", priorGuiErrors); }
    }
}
