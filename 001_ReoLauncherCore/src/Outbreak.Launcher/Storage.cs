/*
 * Manages the folder that holds the launcher's user data: choosing it, locking it, moving it and
 * fixing stored paths after a move. Resolve decides the folder from an explicit request, a locator
 * JSON file or a platform default, and Home caches that answer until Configure replaces it.
 * Initialize checks the folder is writable and free of links, may hold an exclusive lock file, may
 * import legacy saves, then calls Rebase. Select moves data with CopyData, which copies into a
 * hidden staging folder with SHA-256 checks before renaming it into place, and then records the
 * new folder in the locator file. A marker file inside the data folder records the home and
 * installation paths it was last stamped with, so absolute paths in JSON settings and pyvenv.cfg
 * files can be rewritten when either changes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Outbreak.Launcher;

public static class Storage
{
    public const string LocatorName = "storage.json";
    public const string MarkerName = ".storage-location.json";
    /// <summary>
    /// Locator file contents; Format must be 1, and Folder may be absolute or relative to the
    /// launcher root.
    /// </summary>
    private sealed record Locator(int Format, string Folder);
    /// <summary>
    /// Marker contents: the home folder and installation root the data was last stamped with,
    /// compared by Rebase to detect a move.
    /// </summary>
    private sealed record Location(string Home, string Installation);
    /// <summary>
    /// Shared by every read and write here: camelCase and case-insensitive names, so
    /// {"format":1,"folder":"data"} maps onto Locator.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Cached resolved home; null until Configure runs or Home is first read.
    /// </summary>
    private static string? home;
    /// <summary>
    /// Held open with FileShare.None while an exclusive initialization is in effect, so another
    /// open of the same lock file fails; released by Close.
    /// </summary>
    private static FileStream? lease;
    /// <summary>
    /// On Windows the locator is storage.json in the launcher root; elsewhere it is
    /// launcher-location.json inside the default data home.
    /// </summary>
    private static string LocatorPath(string root) => System.OperatingSystem.IsWindows()
        ? Path.Combine(root, LocatorName)
        : Path.Combine(DefaultHome(root), "launcher-location.json");
    public static bool Initialized { get; private set; }
    /// <summary>
    /// The first read resolves from the root found above the executable's directory; Configure can
    /// set the value before that.
    /// </summary>
    public static string Home => home ??= Resolve(AppLayout.FindRoot(AppContext.BaseDirectory));
    public static string DefaultHome(string root) => PlatformPaths.DataHome(root);
    /// <summary>
    /// Normalizes for comparison: absolute form without a trailing separator, so "C:\data\" and
    /// "C:\data" compare equal.
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    private static bool Same(string a, string b) => Full(a).Equals(Full(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when path equals parent or lies below it, ignoring case. Appending the separator stops
    /// prefix matches: C:\ab is not within C:\a, but C:\a\b is.
    /// </summary>
    internal static bool Within(string path, string parent)
    {
        if (Same(path, parent)) return true;
        return Full(path).StartsWith(Full(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A non-blank requested path wins, then the locator file, then the platform default. Requested
    /// and located folders must not contain the launcher root; the default is returned without that
    /// check or an existence check.
    /// </summary>
    public static string Resolve(string root, string? requested = null)
    {
        string Validate(string path)
        {
            path = Full(path);
            // Rejects the root itself and any of its ancestors, e.g. root C:\apps\launcher with
            // request C:\apps; a folder inside the root is still allowed.
            if (Within(root, path)) throw new IOException("Choose a dedicated data folder, not the launcher folder or one of its parents.");
            return path;
        }
        if (!string.IsNullOrWhiteSpace(requested)) return Validate(requested);
        var file = LocatorPath(root);
        if (!File.Exists(file)) return DefaultHome(root);
        // Malformed JSON throws JsonException from the deserializer; only a literal null becomes
        // this IOException.
        var locator = JsonSerializer.Deserialize<Locator>(File.ReadAllText(file), Json) ?? throw new IOException("The storage location file is invalid.");
        if (locator.Format != 1 || string.IsNullOrWhiteSpace(locator.Folder)) throw new IOException("The storage location file is invalid.");
        // Relative folders are taken against the root, matching how Select stores a destination
        // that lies inside the root.
        var resolved = Validate(Path.IsPathFullyQualified(locator.Folder) ? locator.Folder : Path.Combine(root, locator.Folder));
        if (!Directory.Exists(resolved))
            throw new IOException($"Your selected storage folder is missing: {resolved}. Reconnect its drive or restore the folder before opening the launcher. The selection is in storage.json beside the launcher.");
        return resolved;
    }
    /// <summary>
    /// Replaces the cached home and clears Initialized, so Initialize has to run again for the new
    /// folder.
    /// </summary>
    public static void Configure(string root, string? requested = null)
    {
        home = Resolve(root, requested);
        Initialized = false;
    }
    public static Task Initialize(string root) => Initialize(root, false, null, CancellationToken.None);
    /// <summary>
    /// Works on Home rather than re-resolving from root; root is only used to find legacy saves and
    /// as the installation path that Rebase stamps.
    /// </summary>
    public static async Task Initialize(string root, bool importLegacy, IProgress<StorageProgress>? progress, CancellationToken cancel, bool exclusive = true)
    {
        CheckWritable(Home);
        // The lock file stays open until Close; FileShare.None makes a concurrent open of the same
        // file throw an IOException.
        if (exclusive) lease = new FileStream(Path.Combine(Home, ".storage.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Skipped for packaged installs. Each game's old saves folder is copied only when its
        // memory-card folder does not exist yet, so a rerun never overwrites imported data.
        if (importLegacy && !AppLayout.Packaged(root))
            foreach (var id in new[] { "file1", "file2" })
            {
                var old = Path.Combine(root, "build-ninja", GameDefinition.Find(id).PlayFolder, "saves");
                var target = Path.Combine(Home, "memory-cards", "default", id, "data");
                // stampLocation is false because these targets are subfolders of Home, not data
                // homes; the Rebase below stamps Home itself.
                if (Directory.Exists(old) && !Directory.Exists(target)) await CopyData(old, target, root, progress, cancel, false);
            }
        // Also runs on first start, when with no marker present it only writes one recording the
        // current home and root.
        await Rebase(Home, root, cancel);
        Initialized = true;
    }
    public static void Close()
    {
        lease?.Dispose();
        lease = null;
    }
    /// <summary>
    /// Throws if the folder cannot be created, sits under a link, or refuses a new file; the
    /// uniquely named probe is deleted when it closes.
    /// </summary>
    internal static void CheckWritable(string folder)
    {
        Directory.CreateDirectory(folder);
        CheckLinks(folder);
        using var probe = new FileStream(Path.Combine(folder, ".write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }
    /// <summary>
    /// Walks from path up through every ancestor to the drive root; entries that do not exist are
    /// skipped, so a folder yet to be created is judged only by its existing parents.
    /// </summary>
    internal static void CheckLinks(string path)
    {
        for (FileSystemInfo? entry = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path); entry != null; entry = entry is DirectoryInfo dir ? dir.Parent : ((FileInfo)entry).Directory)
            if (entry.Exists && !MacSystemLink(entry) && BuildPathLinks.Redirects(entry.FullName, entry.Attributes)) throw new IOException($"Choose a storage folder without symbolic links or junctions: {entry.FullName}");
    }
    /// <summary>
    /// Exempts the macOS /var, /tmp and /etc links that point at the same names under /private, so
    /// a folder under /tmp is not refused.
    /// </summary>
    private static bool MacSystemLink(FileSystemInfo entry) => OperatingSystem.IsMacOS()
        && entry.FullName is "/var" or "/tmp" or "/etc"
        && entry.ResolveLinkTarget(false)?.FullName == "/private" + entry.FullName;
    /// <summary>
    /// Depth-first walk with an explicit stack. Every subfolder goes into directories so empty ones
    /// can be recreated, a link anywhere in the tree aborts the walk, and lock files and the
    /// location marker stay out of the file list.
    /// </summary>
    private static List<FileInfo> Files(string folder, CancellationToken cancel, List<string> directories)
    {
        var files = new List<FileInfo>();
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new(folder));
        while (stack.TryPop(out var current))
        {
            cancel.ThrowIfCancellationRequested();
            foreach (var entry in current.EnumerateFileSystemInfos())
            {
                if (BuildPathLinks.Redirects(entry.FullName, entry.Attributes)) throw new IOException($"Cannot copy linked files or folders: {entry.FullName}");
                if (entry is DirectoryInfo directory)
                {
                    directories.Add(directory.FullName);
                    stack.Push(directory);
                }
                else if (entry.Name != ".storage.lock" && entry.Name != MarkerName && !entry.Name.EndsWith(".norrador-lock", StringComparison.OrdinalIgnoreCase))
                    files.Add((FileInfo)entry);
            }
        }
        return files;
    }
    /// <summary>
    /// Copies a data folder to a new or empty destination through a staging folder beside it, so
    /// destination appears only once every file is copied, verified and, with stampLocation,
    /// path-rewritten. installation is the launcher root written into the new marker.
    /// </summary>
    public static async Task CopyData(string source, string destination, string installation, IProgress<StorageProgress>? progress, CancellationToken cancel, bool stampLocation = true)
    {
        source = Full(source);
        destination = Full(destination);
        // Refuses overlap in either direction; a destination inside the source would otherwise be
        // copied into itself.
        if (Within(source, destination) || Within(destination, source)) throw new IOException("Choose a different folder outside the current storage folder.");
        if (!Directory.Exists(source)) throw new IOException("The current storage folder is missing.");
        CheckLinks(source);
        CheckLinks(destination);
        if (File.Exists(destination) || (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())) throw new IOException("That folder already contains files. Choose a new or empty folder for your launcher data.");
        // GetDirectoryName returns null for a root such as C:\, which has no parent to stage
        // beside.
        var parent = Path.GetDirectoryName(destination) ?? throw new IOException("Choose a data folder, not a drive root.");
        CheckWritable(parent);
        var directories = new List<string>();
        var files = Files(source, cancel, directories);
        var total = files.Sum(f => f.Length);
        long copied = 0;
        // Requires 16 MiB of headroom: 100 MiB of data needs more than 116 MiB free. Staging is
        // created beside destination, so this drive holds the staging copy too.
        if (new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace < total + 16 * 1024 * 1024) throw new IOException("There is not enough free space to copy your launcher data.");
        var staging = Path.Combine(parent, ".norrador-storage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // Directories are created first so that empty folders from the source survive the
            // copy.
            foreach (var directory in directories) Directory.CreateDirectory(Path.Combine(staging, Path.GetRelativePath(source, directory)));
            var buffer = new byte[1024 * 1024];
            foreach (var file in files)
            {
                cancel.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(source, file.FullName);
                var target = Path.Combine(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The hash covers the bytes as read from the source; after both streams close, the
                // written file is re-read and hashed, and any mismatch aborts the whole copy.
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous))
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.Asynchronous))
                {
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancel)) != 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, count), cancel);
                        hash.AppendData(buffer, 0, count);
                        copied += count;
                        // Progress reports cumulative bytes across all files against the overall
                        // total, tagged with the current relative path.
                        progress?.Report(new(copied, total, relative));
                    }
                }
                using (var check = File.OpenRead(target))
                {
                    var written = await SHA256.HashDataAsync(check, cancel);
                    if (!hash.GetHashAndReset().AsSpan().SequenceEqual(written)) throw new IOException($"Copy verification failed: {relative}");
                }
                // Carries the source modification time over to the copy.
                File.SetLastWriteTimeUtc(target, file.LastWriteTimeUtc);
            }
            // A source without a marker counts as stamped with its own path and the target
            // installation, so old and new roots match and only home paths get rewritten.
            var sourceLocation = ReadLocation(source) ?? new Location(source, installation);
            if (stampLocation)
            {
                await RewritePaths(staging, source, destination, sourceLocation.Installation, installation, cancel);
                await WriteJson(Path.Combine(staging, MarkerName), new Location(destination, Full(installation)), cancel);
            }
            cancel.ThrowIfCancellationRequested();
            // Directory.Move needs the destination absent, so the empty destination checked above
            // is removed non-recursively first.
            if (Directory.Exists(destination)) Directory.Delete(destination, false);
            Directory.Move(staging, destination);
        }
        finally
        {
            // Clears staging after any failure or cancellation; after a successful move it no
            // longer exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
    /// <summary>
    /// Does nothing when both folders are the same. The locator folder is checked before copying,
    /// so an unwritable locator fails before any data moves, and a destination inside root is
    /// stored relative to it.
    /// </summary>
    public static async Task Select(string root, string source, string destination, IProgress<StorageProgress>? progress, CancellationToken cancel)
    {
        if (Same(source, destination)) return;
        CheckWritable(Path.GetDirectoryName(LocatorPath(root))!);
        await CopyData(source, destination, root, progress, cancel);
        var stored = Within(destination, root) ? Path.GetRelativePath(root, destination) : Full(destination);
        await WriteJson(LocatorPath(root), new Locator(1, stored), cancel);
    }
    /// <summary>
    /// Returns null when the folder has no marker.
    /// </summary>
    private static Location? ReadLocation(string folder)
    {
        var file = Path.Combine(folder, MarkerName);
        return File.Exists(file) ? JsonSerializer.Deserialize<Location>(File.ReadAllText(file), Json) : null;
    }
    /// <summary>
    /// Rewrites absolute paths only when the marker names a different home or root, then always
    /// restamps the marker with the current full paths.
    /// </summary>
    internal static async Task Rebase(string folder, string root, CancellationToken cancel)
    {
        var old = ReadLocation(folder);
        if (old != null && (!Same(old.Home, folder) || !Same(old.Installation, root))) await RewritePaths(folder, old.Home, folder, old.Installation, root, cancel);
        await WriteJson(Path.Combine(folder, MarkerName), new Location(Full(folder), Full(root)), cancel);
    }
    /// <summary>
    /// Relative values pass through. A value under oldHome moves under newHome, e.g.
    /// /old/home/mods/a with newHome /new gives /new/mods/a. The home check comes first, so a home
    /// inside the old root follows the home; root paths move only when the root changed.
    /// </summary>
    internal static string RebasePath(string value, string oldHome, string newHome, string oldRoot, string newRoot)
    {
        if (!Path.IsPathFullyQualified(value)) return value;
        if (Within(value, oldHome)) return Path.Combine(newHome, Path.GetRelativePath(oldHome, value));
        if (!Same(oldRoot, newRoot) && Within(value, oldRoot)) return Path.Combine(newRoot, Path.GetRelativePath(oldRoot, value));
        return value;
    }
    /// <summary>
    /// Changes arrays and objects in place and returns the same node; any other value comes back
    /// unchanged.
    /// </summary>
    static JsonNode Rebase(JsonNode current, string oldHome, string newHome, string oldRoot, string newRoot) => current switch
    {
        JsonObject obj => RebaseObject(obj, oldHome, newHome, oldRoot, newRoot),
        JsonArray arr => RebaseArray(arr, oldHome, newHome, oldRoot, newRoot),
        _ => current
    };
    static JsonObject RebaseObject(JsonObject obj, string oldHome, string newHome, string oldRoot, string newRoot)
    {
        // Keys are copied to an array first because assigning obj[key] while enumerating obj would
        // alter the collection being enumerated. String values are rebased; any other non-null
        // node is walked recursively.
        foreach (var key in obj.Select(x => x.Key).ToArray())
            if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text)) obj[key] = RebasePath(text, oldHome, newHome, oldRoot, newRoot);
            else if (obj[key] is { } nested) Rebase(nested, oldHome, newHome, oldRoot, newRoot);
        return obj;
    }
    static JsonArray RebaseArray(JsonArray arr, string oldHome, string newHome, string oldRoot, string newRoot)
    {
        for (var i = 0; i < arr.Count; i++)
            if (arr[i] is JsonValue value && value.TryGetValue<string>(out var text)) arr[i] = RebasePath(text, oldHome, newHome, oldRoot, newRoot);
            else if (arr[i] is { } nested) Rebase(nested, oldHome, newHome, oldRoot, newRoot);
        return arr;
    }
    /// <summary>
    /// Rewrites settings.json, every import.json under imports and every setup.json under
    /// server-python and toolchains, then does case-insensitive text replacement in every
    /// pyvenv.cfg under server-python.
    /// </summary>
    private static async Task RewritePaths(string folder, string oldHome, string newHome, string oldRoot, string newRoot, CancellationToken cancel)
    {
        var files = new List<string>();
        var settings = Path.Combine(folder, "settings.json");
        if (File.Exists(settings)) files.Add(settings);
        foreach (var container in new[] { "imports", "server-python", "toolchains" })
        {
            var parent = Path.Combine(folder, container);
            if (Directory.Exists(parent)) files.AddRange(Directory.EnumerateFiles(parent, container == "imports" ? "import.json" : "setup.json", SearchOption.AllDirectories));
        }
        foreach (var file in files)
        {
            cancel.ThrowIfCancellationRequested();
            var node = JsonNode.Parse(await File.ReadAllTextAsync(file, cancel))!;
            Rebase(node, oldHome, newHome, oldRoot, newRoot);
            await WriteJson(file, node, cancel);
        }
        var python = Path.Combine(folder, "server-python");
        if (Directory.Exists(python)) foreach (var cfg in Directory.EnumerateFiles(python, "pyvenv.cfg", SearchOption.AllDirectories))
        {
            var text = await File.ReadAllTextAsync(cfg, cancel);
            // Unlike the JSON pass, this replaces every occurrence of the old path text, not only
            // whole path values.
            text = text.Replace(oldHome, newHome, StringComparison.OrdinalIgnoreCase);
            if (!Same(oldRoot, newRoot)) text = text.Replace(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase);
            await File.WriteAllTextAsync(cfg, text, cancel);
        }
    }
    /// <summary>
    /// Writes a uniquely named temp file beside the target and moves it over the target, so an
    /// interrupted write leaves the old file whole; the temp file is deleted if anything fails.
    /// </summary>
    internal static async Task WriteJson<T>(string file, T value, CancellationToken cancel)
    {
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, Json), cancel);
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, file, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// Points TMP and TEMP of the process to be started at a temp folder inside the given folder or
    /// Home, creating it if needed.
    /// </summary>
    public static void ProcessEnvironment(ProcessStartInfo start, string? folder = null)
    {
        var temp = Path.Combine(folder ?? Home, "temp");
        Directory.CreateDirectory(temp);
        start.Environment["TMP"] = start.Environment["TEMP"] = temp;
    }
    /// <summary>
    /// True when a path under root names the locator file or lies in the default data home or the
    /// resolved home. Resolve is reached when the first two checks fail, so an invalid locator or a
    /// missing folder throws instead of returning.
    /// </summary>
    internal static bool ProtectedUpdatePath(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return Same(full, Path.Combine(root, LocatorName)) || Within(full, DefaultHome(root)) || Within(full, Resolve(root));
    }
}
