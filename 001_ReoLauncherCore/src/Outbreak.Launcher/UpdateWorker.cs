/*
 * Runs as a separate updater process that installs a staged release into a launcher folder and
 * then restarts the launcher. Run validates a plan file and takes an exclusive lock in the target.
 * It then signals readiness, waits for the launching process to exit, and installs only if
 * commit.json exists. InstallFiles backs up every file it will touch, writes the manifest last,
 * and restores the backup in reverse if any step or the final validation fails. The outcome goes
 * to result.json, whose path is passed to the restarted launcher.
 */
namespace Outbreak.Launcher;
using System.Diagnostics;
using System.Text.Json;

public static class UpdateWorker
{
    /// <summary>
    /// Copies package files from source into target and deletes unmodified files the package no
    /// longer lists. checkpoint receives the number of paths processed so far. After a full
    /// rollback the original error is rethrown. A partial rollback throws an AggregateException
    /// holding that error and every restore error.
    /// </summary>
    public static void InstallFiles(string source, string target, string backup,
        Version version, Action<int> checkpoint = null)
    {
        var package = Updates.Validate(source, version);
        if (package.Any(file => Storage.ProtectedUpdatePath(target, file.Path)))
            throw new IOException("The update package must not replace your storage folder or storage location settings.");
        var current = Updates.Inventory(target);
        var wanted = package.Select(file => file.Path).Append("package-manifest.json")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file counts as obsolete only if the inventory lists it, it is not protected storage,
        // and its current hash still equals the inventory hash. Locally edited files are left
        // alone.
        var obsolete = current.Where(file => !Storage.ProtectedUpdatePath(target, file.Path)
                && !wanted.Contains(file.Path)
                && File.Exists(Updates.SafePath(target, file.Path))
                && Updates.Sha(Updates.SafePath(target, file.Path))
                    .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            .Select(file => file.Path).ToList();
        var changed = wanted.Concat(obsolete).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Directory.CreateDirectory(backup);
        var original = new List<Change>();
        // File.Copy without overwrite throws if the backup already holds a path, and this happens
        // before any target file changes.
        foreach (var relative in changed) {
            var destination = Updates.SafePath(target, relative);
            var existed = File.Exists(destination);
            if (existed) {
                var copy = Updates.SafePath(backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(destination, copy);
            }
            original.Add(new(relative, existed));
        }
        // Written beside the backup folder, rollback.json lists each changed path and whether it
        // existed before the update.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(backup), "rollback.json"),
            JsonSerializer.Serialize(original, Updates.Json));
        var completed = new List<Change>();
        try {
            // A package may contain many individually verified files, but the manifest is the
            // single commit marker. Move it last so an interrupted update can never look complete.
            foreach (var relative in changed.OrderBy(p => p == "package-manifest.json" ? 2
                : p == "distribution.json" ? 1 : 0)) {
                var destination = Updates.SafePath(target, relative);
                if (wanted.Contains(relative)) {
                    var origin = Updates.SafePath(source, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Copying to a temporary name and then moving it means a failed copy leaves
                    // the old file intact.
                    var temp = destination + ".norrador-new-" + Guid.NewGuid().ToString("N");
                    try {
                        File.Copy(origin, temp);
                        File.Move(temp, destination, overwrite: true);
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                else File.Delete(destination);
                // Only finished steps are recorded, so rollback never touches the path whose step
                // threw.
                completed.Add(original.First(c => c.Path == relative));
                checkpoint?.Invoke(completed.Count);
            }
            // A package that fails validation once installed is rolled back like any other failed
            // step.
            Updates.Validate(target, version);
        } catch (Exception failure) {
            var restoreErrors = new List<Exception>();
            // Undo runs newest first. Files that existed before are copied back from the backup,
            // and new ones are deleted. Errors are collected so that every remaining file still
            // gets a restore attempt.
            foreach (var item in completed.AsEnumerable().Reverse()) {
                try {
                    var destination = Updates.SafePath(target, item.Path);
                    if (item.Existed)
                        File.Copy(Updates.SafePath(backup, item.Path),
                            destination, overwrite: true);
                    else if (File.Exists(destination)) File.Delete(destination);
                } catch (Exception restore) { restoreErrors.Add(restore); }
            }
            if (restoreErrors.Count > 0)
                throw new AggregateException("Update failed; some files could not be restored. "
                    + "The previous files are in " + backup,
                    new[] { failure }.Concat(restoreErrors));
            throw;
        }
    }

    record Change(string Path, bool Existed);

    /// <summary>
    /// The work folder must be a 32-hex-digit Guid directly under the updates folder, the plan must
    /// be work/plan.json, and the source must be work/new. The target must be a packaged install
    /// that is neither a source tree nor inside the work folder. The plan version must compare
    /// strictly newer than the installed tag.
    /// </summary>
    static UpdatePlan ReadPlan(string file)
    {
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(file), Updates.Json)
            ?? throw new IOException("Missing update plan.");
        var home = Storage.Resolve(plan.Target,
            Environment.GetEnvironmentVariable("NORRADOR_UPDATE_DATA_HOME"));
        var work = Path.GetFullPath(plan.Work);
        var updates = Path.Combine(home, "updates");
        if (!string.Equals(Path.GetDirectoryName(work), updates, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(work), "N", out _)
            || Path.GetFullPath(file) != Path.Combine(work, "plan.json")
            || Path.GetFullPath(plan.Source) != Path.Combine(work, "new"))
            throw new IOException("Update plan is outside the owned staging directory.");
        Updates.SafePath(updates, Path.GetFileName(work) + "/plan.json");
        if (File.Exists(Path.Combine(plan.Target, "CMakeLists.txt")) || !AppLayout.Packaged(plan.Target)
            || plan.Target.StartsWith(work, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The updater cannot replace a source checkout or staging directory.");
        if (Updates.CompareReleaseTags(plan.Version, Updates.InstalledReleaseTag(plan.Target)) <= 0)
            throw new IOException("Update would not install a newer version.");
        Storage.Configure(plan.Target, home);
        return plan;
    }
    /// <summary>
    /// Returns 0 after a successful install and 1 on failure. It returns 2 when cancel.json appears
    /// or commit.json is missing, and then writes no result.json.
    /// </summary>
    public static async Task<int> Run(string file)
    {
    UpdatePlan plan = null;
        var parentExited = false;
        var restored = true;
        string failure = null;
        try {
            plan = ReadPlan(file);
            Updates.Validate(plan.Source,
                Updates.ReleaseVersion(plan.Version),
                expectedVersion: plan.Version);
            // The exclusive lock stays held through waiting and installing, so a second updater
            // opening the same lock file fails.
            using (new FileStream(Updates.SafePath(plan.Target, ".norrador-update.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None)) {
                var ready = Path.Combine(plan.Work, "ready.json");
                // Writing to a temporary name and then moving it keeps readers from seeing a
                // half-written ready.json.
                File.WriteAllText(ready + ".tmp", JsonSerializer.Serialize(new { pid = Environment.ProcessId }));
                File.Move(ready + ".tmp", ready);
                try {
                    // The pid is waited on only if its start time matches the plan, so a reused
                    // pid skips the wait. An ArgumentException from a process that is already gone
                    // is also treated as an exit.
                    using var parent = Process.GetProcessById(plan.ParentPid);
                    var parentStart = parent.StartTime;
                    if (parentStart.ToUniversalTime().Ticks == plan.ParentStarted) {
                        // cancel.json is polled every 200 ms. After 90 seconds
                        // ThrowIfCancellationRequested throws into the outer catch while
                        // parentExited is still false.
                        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                        var exit = parent.WaitForExitAsync(deadline.Token);
                        while (!exit.IsCompleted) {
                            if (File.Exists(Path.Combine(plan.Work, "cancel.json"))) return 2;
                            await Task.WhenAny(exit, Task.Delay(200, deadline.Token)).ConfigureAwait(false);
                            deadline.Token.ThrowIfCancellationRequested();
                        }
                        await exit.ConfigureAwait(false);
                    }
                }
                catch (ArgumentException) { }
                parentExited = true;
                if (!File.Exists(Path.Combine(plan.Work, "commit.json"))) return 2;
                await Task.Run(() => InstallFiles(plan.Source, plan.Target,
                    Path.Combine(plan.Work, "backup"),
                    Updates.ReleaseVersion(plan.Version))).ConfigureAwait(false);
            }
        } catch (Exception error) {
            failure = error.Message;
            // Only an AggregateException from InstallFiles means files were left unrestored.
            restored = error is not AggregateException;
            // Without a plan there is no work folder to report to, so the error goes only to
            // standard error.
            if (plan is null) { Console.Error.WriteLine(error); return 1; }
        }
        var result = Path.Combine(plan.Work, "result.json");
        File.WriteAllText(result, JsonSerializer.Serialize(new {
            success = failure is null, version = plan.Version,
            error = failure, restored, backup = Path.Combine(plan.Work, "backup"),
            target = plan.Target, completedAt = DateTime.UtcNow }, Updates.Json));
        // The launcher is restarted only once the parent exited, so a timed-out wait starts
        // nothing.
        if (parentExited) {
            var info = new ProcessStartInfo(Path.Combine(plan.Target, "Outbreak.Launcher.exe")) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = plan.Target };
            info.ArgumentList.Add(failure is null ? "--update-complete" : "--update-failed");
            info.ArgumentList.Add(result);
            info.ArgumentList.Add("--data-home");
            info.ArgumentList.Add(Settings.Home);
            // The child launcher gets the data home explicitly through --data-home instead of
            // inheriting the override variable.
            info.Environment.Remove("NORRADOR_UPDATE_DATA_HOME");
            using var child = Process.Start(info);
            // restart.json is written only when a process actually started, and it records that
            // process's pid.
            if (child is not null)
                File.WriteAllText(Path.Combine(plan.Work, "restart.json"),
                    JsonSerializer.Serialize(new { pid = child.Id, program = info.FileName }));
        }
        return failure is null ? 0 : 1;
    }
}
