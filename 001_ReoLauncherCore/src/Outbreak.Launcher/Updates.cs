using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

// A published release as the release server lists it: its tag, whether it is a release candidate,
// whether the game is rebuilt once after installing it, and its package archive.
public sealed record LauncherRelease(string Tag, bool Prerelease, bool RequiresRebuild, PackageFile Package);

public static class Updates
{
    // The release server; REO_RELEASE_SERVER points a run or test at another one (stubs/release).
    const string DefaultServer = "https://updates.example/reo/";
    const string Manifest = "package-manifest.json";
    const string Distribution = "distribution.json";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    static Uri Server
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("REO_RELEASE_SERVER");
            if (string.IsNullOrWhiteSpace(value)) return new(DefaultServer);
            if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var server) || server.Scheme is not ("http" or "https"))
                throw new IOException("REO_RELEASE_SERVER must be an http or https address.");
            return server;
        }
    }

    public static HttpClient Client()
    {
        var client = new HttpClient { BaseAddress = Server };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OutbreakLauncher/1.0 (https://reo-launcher.example)");
        return client;
    }

    // The newest published release above the installed one; release candidates only on the RC channel.
    public static async Task<LauncherRelease?> Check(HttpClient client, Version installed, CancellationToken cancel, bool prerelease, string? installedTag)
    {
        // Without a tag the version is used: 1.0.20 becomes "v1.0.20".
        var current = installedTag ?? "v" + installed;
        List<LauncherRelease>? releases;
        try { releases = await client.GetFromJsonAsync<List<LauncherRelease>>("releases?from=" + Uri.EscapeDataString(current), Json, cancel); }
        catch (JsonException error) { throw new IOException("The release server sent an invalid release list.", error); }
        if (releases is null) throw new IOException("The release server sent no release list.");
        // Returns null when no release is newer. MaxBy uses the same tag order as the filter.
        return releases.Where(release => (prerelease || !release.Prerelease) && CompareReleaseTags(release.Tag, current) > 0)
            .MaxBy(release => release.Tag, Comparer<string>.Create(CompareReleaseTags));
    }

    /// <summary>
    /// Accepts an optional "v", two or three numeric parts, and an optional "-suffix" of letters,
    /// digits and dots.
    /// </summary>
    static readonly Regex Tag = new(@"^v?(\d+\.\d+(?:\.\d+)?)(?:-([0-9A-Za-z.]+))?$");

    static (Version Version, string? Suffix) SplitTag(string tag)
    {
        var match = Tag.Match(tag ?? "");
        if (!match.Success) throw new IOException($"Invalid release tag: {tag}");
        return (ParseVersion(match.Groups[1].Value), match.Groups[2].Success ? match.Groups[2].Value : null);
    }

    // v1.0.20-rc1 < v1.0.20-rc2 < v1.0.20-rc10 < v1.0.20 < v1.0.21.
    public static int CompareReleaseTags(string a, string b)
    {
        var (left, leftSuffix) = SplitTag(a);
        var (right, rightSuffix) = SplitTag(b);
        var order = left.CompareTo(right);
        // Different versions decide the order alone. Equal suffixes, including both absent, give
        // the version order.
        if (order != 0 || leftSuffix == rightSuffix) return order;
        // A final release ranks above any suffixed tag of the same version.
        if (leftSuffix is null || rightSuffix is null) return leftSuffix is null ? 1 : -1;
        // Each suffix splits into a text part and trailing digits. The text part is compared
        // ordinally and the digits numerically, so "rc10" beats "rc2".
        var x = Regex.Match(leftSuffix, @"^(.*?)(\d*)$");
        var y = Regex.Match(rightSuffix, @"^(.*?)(\d*)$");
        order = string.CompareOrdinal(x.Groups[1].Value, y.Groups[1].Value);
        if (order != 0) return order;
        // The "0" prefix makes a suffix without digits count as 0, so "beta" < "beta1". A digit
        // run beyond decimal's range throws OverflowException.
        return decimal.Parse("0" + x.Groups[2].Value).CompareTo(decimal.Parse("0" + y.Groups[2].Value));
    }

    public static Version ReleaseVersion(string tag) => SplitTag(tag).Version;

    public static Version ParseVersion(string text)
    {
        if (!Version.TryParse(text?.TrimStart('v'), out var version))
            throw new IOException($"Invalid launcher version: {text}");
        return new(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    static string? DistributionValue(string root, string key)
    {
        var file = Path.Combine(root, Distribution);
        if (!File.Exists(file)) return null;
        using var document = JsonDocument.Parse(File.ReadAllText(file));
        // A missing key or a non-string value gives null.
        return document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    // A source checkout has no distribution.json: it reports the version it was built as.
    public static Version InstalledVersion(string root) => AppLayout.Packaged(root)
        ? ParseVersion(DistributionValue(root, "version") ?? throw new IOException("distribution.json names no version."))
        : ParseVersion(typeof(Updates).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// An empty releaseTag falls back to "v" plus the version, just like a missing one.
    /// </summary>
    public static string InstalledReleaseTag(string root) =>
        DistributionValue(root, "releaseTag") is { Length: > 0 } tag ? tag : "v" + InstalledVersion(root);

    // An installed release candidate keeps receiving release candidates.
    public static bool PrereleaseChannel(string root) => SplitTag(InstalledReleaseTag(root)).Suffix is not null;

    public static string BuildLabel(string root)
    {
        // Only file and JSON errors become "Unknown version"; anything else propagates.
        try { return AppLayout.Packaged(root) ? "Version " + InstalledReleaseTag(root).TrimStart('v') : "Development build"; }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return "Unknown version"; }
    }

    // The update worker holds this lock while it replaces the installation.
    public static bool InstallationBusy(string root)
    {
        try
        {
            using var lease = new FileStream(Path.Combine(root, ".norrador-update.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return true; }
    }

    public static string Sha(string file)
    {
        using var stream = File.OpenRead(file);
        // Lowercase hex; every comparison ignores case anyway.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    // A package-relative path under root: no rooted, empty, "." or ".." parts and no links on the way.
    public static string SafePath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':')
            || relative.Split('/', '\\').Any(part => part is "" or "." or ".."))
            throw new IOException($"The update contains an invalid path: {relative}");
        var baseRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(baseRoot, relative));
        // The separator in the prefix test stops a sibling such as "root2" from passing as inside
        // "root".
        if (!path.StartsWith(baseRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"The update path escapes its folder: {relative}");
        // Walks from the file up to the root, checking each element that already exists. Parts to
        // be created later are skipped.
        for (FileSystemInfo? info = new FileInfo(path); info != null && !info.FullName.Equals(baseRoot, StringComparison.OrdinalIgnoreCase);
             info = info is FileInfo file ? file.Directory : ((DirectoryInfo)info).Parent)
            if (info.Exists && BuildPathLinks.Redirects(info.FullName, info.Attributes))
                throw new IOException($"Update paths must not traverse symbolic links or junctions: {info.FullName}");
        return path;
    }

    // The files a package or an installation lists in its package-manifest.json (none without one).
    public static IEnumerable<PackageFile> Inventory(string folder)
    {
        var manifest = Path.Combine(folder, Manifest);
        if (!File.Exists(manifest)) return [];
        try { return JsonSerializer.Deserialize<List<PackageFile>>(File.ReadAllText(manifest), Json) ?? []; }
        catch (JsonException error) { throw new IOException("The package manifest is invalid.", error); }
    }

    // Every listed file present with its size and SHA-256, distribution.json among them, of this version (and tag).
    public static IEnumerable<PackageFile> Validate(string folder, Version version, string? expectedVersion = null)
    {
        if (!File.Exists(Path.Combine(folder, Manifest))) throw new IOException("The update package has no package manifest.");
        var files = Inventory(folder).ToList();
        // distribution.json is required because the version checks below read it.
        if (!files.Any(file => file.Path == Distribution)) throw new IOException("The update package has no distribution.json.");
        foreach (var file in files)
        {
            var path = SafePath(folder, file.Path);
            // Size is compared first, so a wrong-sized file is rejected without hashing.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || !Sha(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Update file is missing or damaged: {file.Path}");
        }
        if (InstalledVersion(folder) != version) throw new IOException($"The update package is not version {version}.");
        if (expectedVersion is not null && InstalledReleaseTag(folder) != expectedVersion)
            throw new IOException($"The update package is not release {expectedVersion}.");
        return files;
    }

    // Copies the installed launcher into the work folder and starts it as the update worker
    // (--apply-update <Work>/plan.json), handing over the storage folder; returns once it is ready.
    public static async Task StartWorker(UpdatePlan plan, CancellationToken cancel)
    {
        Validate(plan.Source, ReleaseVersion(plan.Version), plan.Version);
        var helper = Path.Combine(plan.Work, "helper");
        Directory.CreateDirectory(helper);
        foreach (var file in Directory.EnumerateFiles(plan.Target))
        {
            var name = Path.GetFileName(file);
            if (name == "Outbreak.Launcher.exe" || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".deps.json") || name.EndsWith(".runtimeconfig.json"))
                File.Copy(file, Path.Combine(helper, name), true);
        }
        var planFile = Path.Combine(plan.Work, "plan.json");
        File.WriteAllText(planFile, JsonSerializer.Serialize(plan, Json));
        var start = new ProcessStartInfo(Path.Combine(helper, "Outbreak.Launcher.exe"))
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = helper };
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(planFile);
        // ReadPlan resolves the storage home from this variable.
        start.Environment["NORRADOR_UPDATE_DATA_HOME"] = Settings.Home;
        using var worker = Process.Start(start) ?? throw new IOException("Could not start the update worker.");
        var ready = Path.Combine(plan.Work, "ready.json");
        try
        {
            while (!File.Exists(ready))
            {
                // A worker that exits before writing ready.json is reported with its exit code
                // rather than awaited forever.
                if (worker.HasExited) throw new IOException($"The update worker stopped before it was ready (exit code {worker.ExitCode}).");
                await Task.Delay(50, cancel);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the worker and its child processes are killed.
            if (!worker.HasExited) worker.Kill(true);
            throw;
        }
    }
}
