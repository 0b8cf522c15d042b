using System.Diagnostics;
using System.IO.Compression;

namespace Outbreak.Launcher;

// Checks the release server and installs a newer release. The package is downloaded into the storage
// folder's updates/<id>, verified against its published size and SHA-256, unpacked and validated, then
// installed over the launcher: in place, or on Windows (where a running program cannot be replaced)
// by the update worker once the launcher closes. Returns the installed tag, or null when up to date.
public static class ReoUpdater
{
    public sealed record UpdateProgress(double Percent, string Detail);

    /// <summary>
    /// Null when up to date, or for a quiet check outside a release package.
    /// </summary>
    public static async Task<string?> CheckAndInstall(string root, bool quiet, IProgress<UpdateProgress>? progress, CancellationToken cancel)
    {
        // A source checkout installs no packages; the automatic check stays silent there.
        if (!AppLayout.Packaged(root))
            return quiet ? null : throw new IOException("Use a release package to install updates.");
        using var client = Updates.Client();
        var release = await Updates.Check(client, Updates.InstalledVersion(root), cancel, Updates.PrereleaseChannel(root), Updates.InstalledReleaseTag(root));
        if (release is null) return null;
        var version = Updates.ReleaseVersion(release.Tag);
        // A unique work folder per run under the home's updates folder.
        var work = Path.Combine(Settings.Home, "updates", Guid.NewGuid().ToString("N"));
        var package = Path.Combine(work, "package.zip");
        var source = Path.Combine(work, "new");
        Directory.CreateDirectory(work);
        // Before installing starts, any failure deletes the work folder. After that it is kept,
        // since the backup folder lives there.
        var installing = false;
        try
        {
            progress?.Report(new(0, "Downloading " + release.Tag));
            using (var response = await client.GetAsync($"releases/{Uri.EscapeDataString(release.Tag)}/{Uri.EscapeDataString(release.Package.Path)}",
                HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancel);
                await using var output = File.Create(package);
                var buffer = new byte[1 << 16];
                long done = 0;
                for (int count; (count = await input.ReadAsync(buffer, cancel)) != 0;)
                {
                    // The download stops as soon as it exceeds the published size; a short file
                    // fails the check below.
                    if ((done += count) > release.Package.Bytes) throw new IOException("The update download is larger than published.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancel);
                    // Download covers 0–70 %, checking 70–85 %, installing 85–100 %. 35 of 70 MB
                    // reports 35 %.
                    progress?.Report(new(70.0 * done / Math.Max(1, release.Package.Bytes), "Downloading " + release.Tag));
                }
            }
            // Size and SHA-256 of the whole package are checked before any entry is extracted.
            if (new FileInfo(package).Length != release.Package.Bytes || !Updates.Sha(package).Equals(release.Package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The update download failed size or SHA-256 verification.");
            progress?.Report(new(70, "Checking " + release.Tag));
            using (var archive = ZipFile.OpenRead(package))
                foreach (var entry in archive.Entries.Where(entry => !entry.FullName.EndsWith('/')))
                {
                    cancel.ThrowIfCancellationRequested();
                    var destination = Updates.SafePath(source, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // ExtractToFile does not overwrite, so a duplicate entry aborts the update.
                    entry.ExtractToFile(destination);
                }
            // Used only to scale install progress; Math.Min caps that stage at 15 points.
            var files = Updates.Validate(source, version, release.Tag).Count() + 1;
            installing = true;
            progress?.Report(new(85, "Installing " + release.Tag));
            if (OperatingSystem.IsWindows())
            {
                using var self = Process.GetCurrentProcess();
                // The start time goes with the id, because an id alone can be reused by a later
                // process.
                await Updates.StartWorker(new(work, source, root, release.Tag, self.Id, self.StartTime.ToUniversalTime().Ticks), cancel);
                File.WriteAllText(Path.Combine(work, "commit.json"), "{}");
            }
            else
            {
                await Task.Run(() => UpdateWorker.InstallFiles(source, root, Path.Combine(work, "backup"), version,
                    done => progress?.Report(new(85 + Math.Min(15.0, 15.0 * done / files), "Installing " + release.Tag))), cancel);
                // The package and unpacked copy are removed after an in-place install; the backup
                // stays in the work folder.
                File.Delete(package);
                Directory.Delete(source, true);
            }
        }
        catch when (!installing)
        {
            Directory.Delete(work, true);
            throw;
        }
        // On Windows this is reported before the worker has replaced any file.
        progress?.Report(new(100, "Installed " + release.Tag));
        return release.Tag;
    }
}
