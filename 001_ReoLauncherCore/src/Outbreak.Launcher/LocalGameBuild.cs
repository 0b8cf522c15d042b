/*
 * Builds or imports a native Windows executable for a game from a verified build kit and the
 * imported disc ELF, with one cache folder per combination of kit, ELF and architecture. Ensure
 * and ImportExisting first call ExpandPayload, which can unpack a digest-checked zip of the kit
 * into a per-identity folder. The verified paths then read and validate the kit manifest and
 * either run the kit's steps as child processes or copy the outputs of an existing build. Every
 * output tree is staged in a uniquely named folder, given a local-build.json receipt and moved
 * into the ready folder while an exclusive build.lock is held. Inside checks every relative path
 * taken from the kit, and RemoveIntermediates reclaims compile-only folders afterwards.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

/// <summary>
/// The class keeps no mutable state of its own; concurrent builds and unpacks coordinate only
/// through lock files opened with FileShare.None and through uniquely named staging folders.
/// </summary>
public static class LocalGameBuild
{
    /// <summary>
    /// Shared by manifest and receipt reads and receipt writes: property names match regardless of
    /// case, and receipts are written indented.
    /// </summary>
    readonly static JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public const string ManifestName = "build-kit.json";
    /// <summary>
    /// Compared with the full data folder path after trailing separators are trimmed.
    /// </summary>
    public const int MaxDataFolderLength = 150;
    /// <summary>
    /// Limit for the longest resolved build path in EnsureVerified, which is the work folder or any
    /// step tool path.
    /// </summary>
    const int MaxProcessPath = 245;
    // The manifests live at the release root (only the precompiled game is
    // withdrawn). Without a build kit these resolve to paths that do not exist.
    static string KitFolder(string root, string game = "file1") => PayloadFolder(root, game);
    /// <summary>
    /// True when the manifest is already in place, or when a payload archive and its published
    /// digest exist so that ExpandPayload can produce the manifest.
    /// </summary>
    public static bool Available(string root, string game = "file1") => File.Exists(Path.Combine(KitFolder(root, game), ManifestName)) || HasPayload(root, game);

    /// <summary>
    /// A non-null reason when <paramref name="dataFolder"/> is too deep for
    /// Windows to build the game; null when building there is expected to
    /// work. The data folder path must stay within 150 characters.
    /// </summary>
    public static string? DataFolderProblem(string dataFolder)
    {
        // The full path is measured with any trailing separator removed, so "D:\Outbreak\" and
        // "D:\Outbreak" both count 11. A path of 151 characters returns the message; one of 150
        // returns null.
        int length = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataFolder)).Length;
        return length > MaxDataFolderLength ? TooDeep(length) : null;
    }

    /// <summary>
    /// Shared by DataFolderProblem and the deep-path check in EnsureVerified, so both report the
    /// same wording and limit.
    /// </summary>
    static string TooDeep(int length) =>
        $"This folder is too deep for Windows to build the game (the data folder path is {length} characters; "
        + $"at most {MaxDataFolderLength}). Move the launcher folder somewhere shorter, such as D:\\Outbreak, "
        + "or choose a shorter storage folder in Game files.";
    /// <summary>
    /// Returns &lt;home&gt;/&lt;game&gt;/&lt;key&gt;/ready/reo_recomp.exe, where home defaults to
    /// Settings.Home/local-games. Callers take the parent once for the ready folder and twice for
    /// the per-key cache folder that holds build.lock, work and the staging folders.
    /// </summary>
    public static string TargetPath(string root, string game = "file1", string? home = null)
    {
        // Key the build folder on the kit identity, the expected ELF and the
        // architecture, so a changed kit selects a distinct executable.
        string kit = Path.Combine(KitFolder(root, game), ManifestName);
        // Identity comes from the digest published in distribution.json; without one it is the
        // SHA-256 of the manifest itself, and without a manifest it is a fixed placeholder string.
        // Any change to the identity or to the expected ELF changes the key and so the folder.
        string identity = PayloadIdentity(root, game) ?? (File.Exists(kit) ? Sha(kit) : "missing-build-kit");
        string key = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(identity + "\n" + DiscImport.ExpectedElf(game) + "\nwin-x64"))).ToLowerInvariant();
        return Path.Combine(home ?? Path.Combine(Settings.Home, "local-games"), game, key, "ready", "reo_recomp.exe");
    }
    /// <summary>
    /// Returns 64 lowercase hex characters. Digests are compared elsewhere with ordinal string
    /// equality, so a manifest or receipt only matches when its digest is written in lowercase as
    /// well.
    /// </summary>
    static string Sha(string file)
    {
        using var s = File.OpenRead(file);
        // Large files are hashed through 1 MiB reads; the digest is the same.
        if (s.Length >= 1 << 20) { using var buffered = new BufferedStream(s, 1 << 20); return Convert.ToHexString(SHA256.HashData(buffered)).ToLowerInvariant(); }
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }
    /// <summary>
    /// Resolves a relative path under root and returns the full path, or throws IOException. For
    /// example, "tools/a.exe" under C:\kit gives C:\kit\tools\a.exe, while "../x", "C:x", "a//b", a
    /// trailing slash or a blank string all throw. The colon test rejects drive-relative paths and
    /// alternate data stream names.
    /// </summary>
    public static string Inside(string root, string relative)
    {
        // Path.Combine accepts rooted and ".." input; reject it before touching
        // the filesystem, then verify the full path and each existing component.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') ||
            relative.Split('/', '\\').Any(p => p is "" or "." or "..")) throw new IOException($"The build kit contains an invalid relative path.");
        string baseRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string path = Path.GetFullPath(Path.Combine(baseRoot, relative));
        // The separator is appended before the prefix test so that a sibling such as C:\kit2 does
        // not pass for root C:\kit. The comparison ignores case.
        if (!path.StartsWith(baseRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The build kit path escapes its installation.");
        // The walk starts at the target and climbs one parent at a time. Components that do not
        // exist yet are skipped, and the root itself is tested before the loop stops, so a linked
        // root is rejected as well.
        FileSystemInfo? info = new FileInfo(path);
        while (info != null)
        {
            if (info.Exists && BuildPathLinks.Redirects(info.FullName, info.Attributes))
                throw new IOException($"Build-kit paths must not traverse symbolic links or junctions: {info.FullName}. " +
                    "Choose a storage folder without linked files or folders in Game files.");
            if (info.FullName.Equals(baseRoot, StringComparison.OrdinalIgnoreCase)) break;
            // A FileInfo steps to its containing directory and a DirectoryInfo to its parent; a
            // null parent also ends the loop.
            info = info is FileInfo f ? f.Directory : ((DirectoryInfo)info).Parent;
        }
        return path;
    }
    /// <summary>
    /// Deserializes build-kit.json and throws IOException unless it is format 1, declares win-x64,
    /// runs in an x64 process, names a runtime ABI, pins the expected ELF digest and has non-empty
    /// files, steps and outputs that include reo_recomp.exe. Only the shape of the records is
    /// checked here; file contents are hashed later by the caller.
    /// </summary>
    static LocalBuildKit ReadKit(string folder, string expectedElf, CancellationToken cancel)
    {
        var kit = JsonSerializer.Deserialize<LocalBuildKit>(File.ReadAllText(Path.Combine(folder, ManifestName)), Json)
            ?? throw new IOException("The local build kit is invalid.");
        if (kit.Format != 1 || kit.Architecture != "win-x64" ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 || string.IsNullOrWhiteSpace(kit.RuntimeAbi) ||
            kit.ElfSha256 != expectedElf || kit.Files is not { Length: > 0 } || kit.Steps is not { Length: > 0 } ||
            kit.Outputs is not { Length: > 0 } || !kit.Outputs.Contains("reo_recomp.exe", StringComparer.OrdinalIgnoreCase))
            throw new IOException("The local build kit is incompatible with this launcher.");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in kit.Files)
        {
            cancel.ThrowIfCancellationRequested();
            Inside(folder, file.Path);
            // Paths are unique without regard to case, and each digest must be exactly 64 hex
            // digits. Hex digits of either case pass here, but only lowercase digests will match
            // Sha later.
            if (!expected.Add(file.Path) || file.Sha256?.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new IOException("The build kit has invalid or duplicate file records.");
        }
        // A step's tool must be one of the listed files, so its contents are covered by the digest
        // check that EnsureVerified runs before any step.
        foreach (var step in kit.Steps)
            if (string.IsNullOrWhiteSpace(step.Name) || step.Arguments is null || !expected.Contains(step.Tool))
                throw new IOException("A build step names an unverified tool.");
        // Outputs are only path-checked here, against the kit folder; the build later resolves
        // them under its own output folder.
        foreach (var p in kit.Outputs) Inside(folder, p);
        return kit;
    }
    /// <summary>
    /// Accepts a folder only when its receipt matches this kit hash, ELF and architecture and has
    /// as many outputs as the kit. Every receipt entry must be distinct, listed by the kit and
    /// equal on disk to its recorded digest. With equal counts and distinct kit names, each kit
    /// output is therefore covered. Unreadable files, bad JSON and path rejections from Inside all
    /// return false rather than throwing.
    /// </summary>
    static bool Ready(string folder, string kitHash, LocalBuildKit kit)
    {
        try
        {
            var receipt = JsonSerializer.Deserialize<LocalBuildReceipt>(File.ReadAllText(Path.Combine(folder, "local-build.json")), Json);
            if (receipt is null || receipt.Format != 1 || receipt.KitSha256 != kitHash || receipt.ElfSha256 != kit.ElfSha256 ||
                receipt.Architecture != kit.Architecture || receipt.Outputs?.Length != kit.Outputs.Length) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in receipt.Outputs)
            {
                if (!seen.Add(file.Path) || !kit.Outputs.Contains(file.Path, StringComparer.OrdinalIgnoreCase) ||
                    Sha(Inside(folder, file.Path)) != file.Sha256) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    /// <summary>One-click build: unpacks the shipped build kit when needed, then
    /// builds the game from the imported disc.</summary>
    public static Task<string> Ensure(string root, ImportedDisc disc, IProgress<ImportProgress>? progress = null,
        CancellationToken cancel = default, string? home = null,
        Func<ProcessStartInfo, CancellationToken, Task<int>>? runner = null, string game = "file1") =>
        Task.Run(async () =>
        {
            // Unpacking has to come first because KitFolder may resolve to the folder that this
            // call creates under Settings.Home.
            ExpandPayload(root, progress, cancel, game);
            return await EnsureVerified(root, disc, DiscImport.ExpectedElf(game), progress, cancel, home, runner, game).ConfigureAwait(false);
        }, cancel);

    internal static async Task<string> EnsureVerified(string root, ImportedDisc disc, string expectedElf,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default, string? home = null,
        Func<ProcessStartInfo, CancellationToken, Task<int>>? runner = null, string game = "file1")
    {
        // Either the manifest or the payload is enough for Available; if neither produced a
        // manifest, ReadKit fails when it opens the file.
        string kitFolder = KitFolder(root, game);
        if (!Available(root, game))
            throw new IOException("This installation has no local build kit. The precompiled game download was withdrawn; " +
                "a compatible build kit is required.");
        progress?.Report(new ImportProgress(0, 0, "Checking local build files", "Preparing game"));
        var kit = ReadKit(kitFolder, expectedElf, cancel);
        // The manifest hash taken here is checked again after the file digests are verified and
        // after compilation, so a kit edited mid-build aborts the build instead of publishing.
        string hash = Sha(Path.Combine(kitFolder, ManifestName));
        // The caller must supply an imported disc with a non-null Elf; its contents must match the
        // digest that the kit pins.
        if (Sha(disc.Elf!) != kit.ElfSha256) throw new IOException("The imported ELF does not match this build kit.");

        // Example: an executable at …/local-games/file1/<key>/ready/reo_recomp.exe gives ready
        // …/<key>/ready and cache …/<key>.
        string executable = TargetPath(root, game, home);
        string ready = Path.GetDirectoryName(executable)!;
        string cache = Path.GetDirectoryName(ready)!;
        // Guard the deepest resolved build path, not only the data folder.
        string longest = new[] { Path.Combine(cache, "work") }.Concat(kit.Steps.Select(s => Inside(kitFolder, s.Tool)))
            .MaxBy(path => path.Length)!;
        // The candidates are the work folder and every resolved step tool; if the longest exceeds
        // 245 characters, the build stops with the same too-deep message.
        if (longest.Length > MaxProcessPath)
            throw new IOException(TooDeep(Path.GetFullPath(Settings.Home).Length));
        Directory.CreateDirectory(cache);
        // FileShare.None makes this an exclusive lease held until the method returns: a second
        // build of the same key fails to open the file with an IOException.
        using var lease = new FileStream(Path.Combine(cache, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Checked only after the lock is taken, so a build that finished while this one waited is
        // reused instead of being repeated.
        if (Ready(ready, hash, kit))
        {
            // A failed earlier import may have left a complete previous published tree.
            // Neither a fallback nor a later ready build should keep paying its space.
            RemoveIntermediates(cache);
            return executable;
        }
        // Tools are shared by every game version. Materialize them only after
        // the lock so a second build does not replace an executable in use.
        string? compilerHash = null;
        string? selectedCompiler = null;
        // The plan file is optional. When externalToolchain is true, the pinned compiler digest is
        // read from externalCompilerSha256; a non-boolean flag or a missing digest property throws
        // from JsonDocument.
        if (File.Exists(Path.Combine(kitFolder, "compile-plan.json")))
        {
            using var plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(kitFolder, "compile-plan.json")));
            if (plan.RootElement.TryGetProperty("externalToolchain", out var external) && external.GetBoolean())
                compilerHash = plan.RootElement.GetProperty("externalCompilerSha256").GetString();
        }
        int verified = 0;
        foreach (var file in kit.Files)
        {
            cancel.ThrowIfCancellationRequested();
            if (Sha(Inside(kitFolder, file.Path)) != file.Sha256) throw new IOException($"Build-kit file verification failed: {file.Path}");
            // Progress is reported every 100 files and on the last one; with 250 files it reports
            // at 100, 200 and 250.
            if (++verified % 100 == 0 || verified == kit.Files.Length)
                progress?.Report(new ImportProgress(verified, kit.Files.Length, "Checking build files", "First-run setup"));
        }
        if (hash != Sha(Path.Combine(kitFolder, ManifestName))) throw new IOException("The build kit changed during validation.");
        // An external compiler is accepted only together with the llvm-mingw toolchain value; its
        // resolved path is later passed to every step as REO_LLVM_MINGW.
        if (compilerHash is not null)
        {
            if (kit.Toolchain != "llvm-mingw") throw new IOException("Incompatible compiler configuration in the build kit.");
            selectedCompiler = await PortableCompilerSetup.Ensure(compilerHash, progress, cancel).ConfigureAwait(false);
        }
        // A null toolchain skips compiler setup; "msvc" runs CompilerSetup.Ensure; "llvm-mingw"
        // relies on the environment set below; any other value throws.
        if (kit.Toolchain == "msvc")
        {
            progress?.Report(new ImportProgress(0, kit.Steps.Length, "Checking compiler tools", "First-run setup"));
            await CompilerSetup.Ensure(cancel).ConfigureAwait(false);
        }
        else if (kit.Toolchain is not null && kit.Toolchain != "llvm-mingw")
            throw new IOException("The build kit requests an unsupported compiler toolchain.");
        string work = Path.Combine(cache, "work"), output = Path.Combine(work, "output");
        // Adoption runs before the work folder exists because AdoptPreviousObjects returns early
        // when work/objects is already there.
        AdoptPreviousObjects(cache, work);
        Directory.CreateDirectory(work);
        Directory.CreateDirectory(output);
        // The same worker count fills {jobs} and appears in the compile progress text.
        int jobs = BuildResources.WorkerCount();
        var values = new Dictionary<string, string>
        {
            ["{kit}"] = kitFolder, ["{work}"] = work, ["{output}"] = output, ["{elf}"] = disc.Elf!,
            ["{disc}"] = Path.Combine(disc.Root!, "data"), ["{jobs}"] = jobs.ToString()
        };
        // Every known placeholder is first removed from a copy, and any brace still left throws,
        // so unknown placeholders and stray literal braces are both rejected. Values are inserted
        // only after the check, so braces inside real paths cannot trigger it. Example: "-j{jobs}"
        // with 8 workers becomes "-j8"; "{tmp}" throws.
        string Substitute(string arg)
        {
            if (values.Keys.Aggregate(arg, (text, key) => text.Replace(key, "", StringComparison.Ordinal)).IndexOfAny(['{', '}']) >= 0)
                throw new IOException("A build step contains an unknown substitution.");
            foreach (var (key, value) in values) arg = arg.Replace(key, value, StringComparison.Ordinal);
            return arg;
        }
        // Turns tool output into progress: "Compiled 12/340 …" reports 12 of 340. The prefixes
        // Generating, Precompiling and Linking switch the stage with no count; all other lines are
        // only logged.
        void Progress(string line)
        {
            var match = Regex.Match(line, @"^Compiled (\d+)/(\d+)");
            if (match.Success)
                progress?.Report(new ImportProgress(long.Parse(match.Groups[1].Value), long.Parse(match.Groups[2].Value),
                    $"Building your game - up to {jobs} parallel workers", "Compiling native code"));
            else if (line.StartsWith("Generating ", StringComparison.Ordinal))
                progress?.Report(new ImportProgress(0, 0, "Reading game instructions", "Generating native code"));
            else if (line.StartsWith("Precompiling ", StringComparison.Ordinal))
                progress?.Report(new ImportProgress(0, 0, "Preparing shared headers for faster compilation", "Preparing compilation"));
            else if (line.StartsWith("Linking ", StringComparison.Ordinal))
                progress?.Report(new ImportProgress(0, 0, "Finishing your game build", "Linking"));
        }
        for (int i = 0; i < kit.Steps.Length; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var step = kit.Steps[i];
            progress?.Report(new ImportProgress(i, kit.Steps.Length, step.Name, "Building native code"));
            // The tool runs from its verified full path inside the work folder, with both streams
            // redirected and decoded as UTF-8 so that Run can log them and read their lines.
            var start = new ProcessStartInfo(Inside(kitFolder, step.Tool)) { WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // Storage.ProcessEnvironment is applied first, so the Python and toolchain variables
            // set next take precedence over anything it set.
            Storage.ProcessEnvironment(start, home);
            start.Environment["PYTHONUTF8"] = "1"; start.Environment["PYTHONIOENCODING"] = "utf-8";
            foreach (var arg in step.Arguments!) start.ArgumentList.Add(Substitute(arg));
            // The toolchain is chosen in this order: the portable compiler from setup, the process
            // variable, then the user-level variable. It is only passed on when non-blank.
            string? toolchain = selectedCompiler ?? Environment.GetEnvironmentVariable("REO_LLVM_MINGW")
                ?? Environment.GetEnvironmentVariable("REO_LLVM_MINGW", EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(toolchain)) start.Environment["REO_LLVM_MINGW"] = toolchain;
            // An injected runner replaces Run completely, so no step log is written by this code
            // in that case and the log read below may find nothing.
            int code = runner is null
                ? await Run(start, Path.Combine(cache, $"step-{i:D3}.log"), cancel, Progress).ConfigureAwait(false)
                : await runner(start, cancel).ConfigureAwait(false);
            if (code != 0)
            {
                string log = Path.Combine(cache, $"step-{i:D3}.log");
                string? tail = null;
                // The whole log is read on a best-effort basis; if it is missing or locked, the
                // failure message is built without it.
                try { tail = File.ReadAllText(log); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw new IOException(BuildFailure.Message(step.Name, code, cache, tail));
            }
        }
        cancel.ThrowIfCancellationRequested();
        // Outputs are hashed where the steps wrote them; a missing output makes the file open
        // inside Sha throw.
        var files = kit.Outputs.Select(name => new BuildKitFile(name, Sha(Inside(output, name)))).ToArray();
        string produced = Inside(output, "reo_recomp.exe");
        // The 64-byte minimum guarantees that IsPe's 4-byte read at offset 0x3C stays inside the
        // file.
        if (new FileInfo(produced).Length < 64 || !IsPe(produced))
            throw new IOException("The local build did not produce a Windows executable.");
        if (hash != Sha(Path.Combine(kitFolder, ManifestName))) throw new IOException("The build kit changed during compilation.");
        // A fresh GUID keeps the staging folder from colliding with leftovers, which
        // RemoveIntermediates later clears through the ready-* pattern.
        string staging = Path.Combine(cache, "ready-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        foreach (var file in files)
        {
            string destination = Inside(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(Inside(output, file.Path), destination);
            // Each copy is re-hashed against the digest taken from the output folder, so the
            // receipt only records bytes that really reached the staging folder.
            if (Sha(destination) != file.Sha256) throw new IOException("A local build output changed during publication.");
        }
        // The receipt is written last, so a staging tree that is cut short has no record and Ready
        // rejects it.
        File.WriteAllText(Path.Combine(staging, "local-build.json"), JsonSerializer.Serialize(
            new LocalBuildReceipt(1, hash, kit.ElfSha256, kit.Architecture, files), Json));
        cancel.ThrowIfCancellationRequested();
        // The old tree is renamed rather than deleted, so the ready name is only briefly absent;
        // RemoveIntermediates removes the renamed copy through the ready.previous-* pattern.
        if (Directory.Exists(ready)) Directory.Move(ready, $"{ready}.previous-{Guid.NewGuid():N}");
        Directory.Move(staging, ready);
        RemoveIntermediates(cache);
        progress?.Report(new ImportProgress(kit.Steps.Length, kit.Steps.Length, "Ready", "Building native code"));
        return executable;
    }
    /// <summary>
    /// Move the most recently built sibling's objects into a fresh cache
    /// rather than compiling them again; the donor's build lock proves no
    /// build is mid-write there.
    /// </summary>
    internal static void AdoptPreviousObjects(string cache, string work)
    {
        // Sibling folders are the other per-key caches of the same game. The one whose
        // work/objects was written most recently becomes the donor.
        string objects = Path.Combine(work, "objects");
        if (Directory.Exists(objects)) return;
        string? donor = Directory.EnumerateDirectories(Path.GetDirectoryName(cache)!)
            .Where(d => !Path.GetFullPath(d).Equals(Path.GetFullPath(cache), StringComparison.OrdinalIgnoreCase) &&
                        Directory.Exists(Path.Combine(d, "work", "objects")))
            .OrderByDescending(d => Directory.GetLastWriteTimeUtc(Path.Combine(d, "work", "objects"))).FirstOrDefault();
        if (donor is null) return;
        try
        {
            // Holding the donor's lock while moving means a running build there blocks adoption:
            // the IOException is swallowed and compilation starts with no objects.
            using var held = new FileStream(Path.Combine(donor, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Directory.CreateDirectory(work);
            Directory.Move(Path.Combine(donor, "work", "objects"), objects);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* share if idle, else rebuild */ }
    }

    /// <summary>
    /// Drop the folders only a compile needs — the intermediate trees in the
    /// work dir, superseded launcher builds, and the work folders of siblings
    /// whose build lock is free (no build is running in them). Lock-guarded:
    /// a folder a concurrent build holds is skipped, not touched.
    /// </summary>
    internal static long RemoveIntermediates(string cache)
    {
        long freed = 0;
        // Skips missing folders and reparse points, so a linked folder's target is never deleted.
        // Sizes are summed before deletion but only added once the delete succeeds, and failures
        // are ignored.
        void Remove(string path)
        {
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            try { long size = new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); Directory.Delete(path, recursive: true); freed += size; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Returns the number of bytes freed, summed from the file lengths of the deleted trees.
        string work = Path.Combine(cache, "work");
        // work/objects is kept: later builds reuse it.
        foreach (string name in new[] { "output", "project", "precompiled-headers" })
            Remove(Path.Combine(work, name));
        // These patterns match renamed earlier ready trees, unfinished build staging and
        // unfinished import staging; the ready folder itself matches none of them.
        foreach (string pattern in new[] { "ready.previous-*", "ready-*", "existing-*" })
            foreach (string p in Directory.EnumerateDirectories(cache, pattern))
                Remove(p);
        foreach (string sibling in Directory.EnumerateDirectories(Path.GetDirectoryName(cache)!))
        {
            // The current cache is skipped because its caller already holds its build.lock, and a
            // second exclusive open of it would fail.
            if (Path.GetFullPath(sibling).Equals(Path.GetFullPath(cache), StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Opening with OpenOrCreate creates a build.lock in a sibling that has none. If
                // the lock is held, the sibling is left alone; otherwise its whole work folder is
                // deleted, objects included.
                using var cacheLease = new FileStream(Path.Combine(sibling, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                Remove(Path.Combine(sibling, "work"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a build is running there */ }
        }
        return freed;
    }
    static bool IsPe(string file)
    {
        // Follows the PE layout: the "MZ" signature at offset 0, then the 32-bit header offset
        // stored at 0x3C.
        using var s = File.OpenRead(file); using var r = new BinaryReader(s); if (r.ReadUInt16() != 0x5A4D) return false;
        // Six bytes must remain after the header offset; with a 200-byte file, offset 194 passes
        // and offset 195 is rejected.
        s.Position = 0x3C; uint offset = r.ReadUInt32(); if (offset > s.Length - 6) return false;
        // Requires the "PE\0\0" signature followed by the x64 machine value.
        s.Position = offset; return r.ReadUInt32() == 0x00004550 && r.ReadUInt16() == 0x8664;
    }
    /// <summary>
    /// Runs one build tool, writes every stdout and stderr line to the log (overwriting it), passes
    /// each line to report and returns the exit code.
    /// </summary>
    static async Task<int> Run(ProcessStartInfo start, string log, CancellationToken cancel, Action<string>? report = null)
    {
        using var process = Process.Start(start) ?? throw new IOException("Cannot start build tool.");
        using var writer = new StreamWriter(log, false);
        // Both pumps share one writer, so the semaphore lets only one line be written at a time.
        // report runs outside the gate and may be called from both pumps at once.
        using var gate = new SemaphoreSlim(1);
        async Task Pump(StreamReader reader)
        {
            for (; ; )
            {
                string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                // A null line means the stream has closed, which happens when the process exits or
                // is killed.
                if (line is null) return;
                await gate.WaitAsync().ConfigureAwait(false);
                try { await writer.WriteLineAsync(line).ConfigureAwait(false); } finally { gate.Release(); }
                report?.Invoke(line);
            }
        }
        Task stdout = Pump(process.StandardOutput), stderr = Pump(process.StandardError);
        try { await process.WaitForExitAsync(cancel).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed. The wait uses no token, and both
            // pumps are drained before the cancellation is rethrown, so no task is left writing to
            // a disposed log.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(default).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            throw;
        }
        // Both streams are fully drained before the exit code is read, so the log is complete when
        // a failure message reads it.
        await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
        return process.ExitCode;
    }
    /// <summary>Validate and install a completed build folder without spending
    /// hours of CPU compiling it a second time. This is strictly offline and
    /// uses the exact pinned build-kit receipt as its source of truth.</summary>
    public static Task<string> ImportExisting(string root, string executable, IProgress<ImportProgress>? progress = null,
        CancellationToken cancel = default, string game = "file1") =>
        Task.Run(async () =>
        {
            ExpandPayload(root, progress, cancel, game);
            // No home is passed here, so the import always targets the default Settings.Home
            // location.
            return await ImportExistingVerified(root, executable, DiscImport.ExpectedElf(game), progress, cancel, game: game);
        }, cancel);
    /// <summary>
    /// Copies a completed build folder into this kit's ready folder after checking its receipt, its
    /// output digests and that the executable is PE. Digests are checked again while the data is
    /// copied and once more on the staged copy.
    /// </summary>
    internal static async Task<string> ImportExistingVerified(string root, string executable, string expectedElf,
        IProgress<ImportProgress>? progress = null, CancellationToken cancel = default, string? home = null, string game = "file1")
    {
        cancel.ThrowIfCancellationRequested();
        executable = Path.GetFullPath(executable);
        if (!Path.GetFileName(executable).Equals("reo_recomp.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose reo_recomp.exe from a completed launcher build.");
        // Inside with this exact file name only resolves the receipt next to the executable, and
        // rejects it if a link lies on the path.
        string source = Path.GetDirectoryName(executable)!, receiptPath = Inside(source, "local-build.json");
        if (!File.Exists(receiptPath))
            throw new IOException("This EXE has no local-build.json record. Select a completed launcher build and keep its entire build folder.");
        var kit = ReadKit(KitFolder(root, game), expectedElf, cancel);
        string kitManifest = Path.Combine(KitFolder(root, game), ManifestName), kitHash = Sha(kitManifest);
        progress?.Report(new ImportProgress(0, 0, "Checking build version, executable and companion files", "Checking existing build"));
        // Ready re-hashes every recorded output, so a build from another kit or ELF, or any edited
        // file, is rejected before anything is copied.
        if (!Ready(source, kitHash, kit) || !File.Exists(executable) || !IsPe(executable))
            throw new IOException("This build is incompatible, incomplete or modified. Use a completed build for this launcher's game version and build kit, or import your ISO to compile it.");
        var receipt = JsonSerializer.Deserialize<LocalBuildReceipt>(File.ReadAllText(receiptPath), Json)!;
        string target = TargetPath(root, game, home), ready = Path.GetDirectoryName(target)!, cache = Path.GetDirectoryName(ready)!;
        Directory.CreateDirectory(cache);
        using var lockFile = new FileStream(Path.Combine(cache, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // When the selected EXE already sits in this key's ready folder, there is nothing to copy.
        if (source.Equals(ready, StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report(new ImportProgress(1, 1, "Existing game build is ready; compilation skipped", "Checking existing build"));
            return target;
        }
        // The existing-<guid> name matches a cleanup pattern in RemoveIntermediates, so a folder
        // left behind by an aborted import is removed later.
        string staging = Inside(cache, "existing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // total covers all outputs, and done accumulates across files, so progress shows
            // overall bytes copied. One 1 MiB buffer is reused for every file.
            long total = receipt.Outputs.Sum(file => new FileInfo(Inside(source, file.Path)).Length), done = 0; var buffer = new byte[1 << 20];
            foreach (var file in receipt.Outputs)
            {
                cancel.ThrowIfCancellationRequested();
                string input = Inside(source, file.Path), output = Inside(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                using var inputStream = File.OpenRead(input);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew fails rather than overwriting if the destination already exists, so
                // duplicate names cannot silently replace each other.
                using var outputStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write);
                for (int count; (count = await inputStream.ReadAsync(buffer, cancel).ConfigureAwait(false)) != 0;)
                {
                    await outputStream.WriteAsync(buffer.AsMemory(0, count), cancel).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, count); done += count;
                    progress?.Report(new ImportProgress(done, total, "Copying " + file.Path, "Importing existing build"));
                }
                // The digest is taken from the bytes actually read during the copy, not from a
                // second read of the source.
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != file.Sha256) throw new IOException("The selected build changed while copying. Close tools modifying that folder and retry.");
            }
            File.WriteAllText(Path.Combine(staging, "local-build.json"), JsonSerializer.Serialize(receipt, Json));
            // The staged copy is checked by the same Ready test as before, and the manifest is
            // re-hashed, so changes made during the copy abort the import.
            if (!Ready(staging, kitHash, kit) || Sha(kitManifest) != kitHash) throw new IOException("The build or kit changed during import. Retry with an unchanged build folder.");
            cancel.ThrowIfCancellationRequested();
            // Swap the staged copy in, keeping the previous tree for rollback
            // if the move fails.
            string? previous = null;
            // The current tree is renamed aside first; if the move fails and ready is still
            // absent, the earlier tree is restored and the error rethrown.
            if (Directory.Exists(ready)) { previous = ready + ".previous-" + Guid.NewGuid().ToString("N"); Directory.Move(ready, previous); }
            try { Directory.Move(staging, ready); }
            catch { if (previous is not null && !Directory.Exists(ready)) Directory.Move(previous, ready); throw; }
            progress?.Report(new ImportProgress(1, 1, "Existing game build is ready; compilation skipped", "Checking existing build"));
            return target;
        }
        finally
        {
            // After a successful swap the staging folder no longer exists, so only failed imports
            // are deleted here, and only when the folder sits directly in cache.
            if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(cache))
                Directory.Delete(staging, recursive: true);
        }
    }
    /// <summary>
    /// Returns a top-level string property of distribution.json at the release root; a missing
    /// file, bad JSON, a missing key or a non-string value all give null.
    /// </summary>
    static string? DistributionValue(string root, string key)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "distribution.json")));
            return document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Exactly 64 hex digits of either case; null or any other length is rejected.
    /// </summary>
    static bool DigestString(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    // build-inputs-file2.zip has the same layout and keys as build-inputs.zip,
    // but prefixed keys in distribution.json (inputsSha256 ->
    // file2InputsSha256).
    static string PayloadKey(string key, string game) =>
        game == "file1" ? key : "file2" + char.ToUpperInvariant(key[0]) + key[1..];
    static string PayloadArchive(string root, string game) =>
        Path.Combine(root, game == "file1" ? "build-inputs.zip" : "build-inputs-file2.zip");
    // Digest of the shipped build-kit manifest, as published in distribution.json.
    static string? PayloadIdentity(string root, string game = "file1")
    {
        string? kit = DistributionValue(root, PayloadKey("kitSha256", game));
        return DigestString(kit) ? kit : null;
    }
    /// <summary>
    /// A release folder that already contains the manifest wins; otherwise the kit lives under
    /// Settings.Home/build-kits, named by the published digest, or by missing-&lt;game&gt; when
    /// there is none.
    /// </summary>
    static string PayloadFolder(string root, string game = "file1")
    {
        string release = Path.Combine(root, game == "file1" ? "build-kit" : "build-kit-file2");
        return File.Exists(Path.Combine(release, ManifestName)) ? release : Path.Combine(Settings.Home, "build-kits", PayloadIdentity(root, game) ?? $"missing-{game}");
    }
    /// <summary>
    /// Both the published kit digest and the archive file must exist; the archive's own digest is
    /// checked only during unpacking.
    /// </summary>
    static bool HasPayload(string root, string game = "file1") =>
        PayloadIdentity(root, game) is not null && File.Exists(PayloadArchive(root, game));

    internal static void ExpandPayload(string root, IProgress<ImportProgress>? progress, CancellationToken cancel, string game = "file1")
    {
        if (!HasPayload(root, game)) return;
        string kitFolder = PayloadFolder(root, game);
        string? identity = PayloadIdentity(root, game);
        // Nothing is done when the manifest at the target already hashes to the published
        // identity, so repeated calls are cheap.
        if (File.Exists(Path.Combine(kitFolder, ManifestName)) && Sha(Path.Combine(kitFolder, ManifestName)) == identity) return;
        string archivePath = PayloadArchive(root, game);
        progress?.Report(new ImportProgress(0, 0, "Checking setup archive", "Preparing build files"));
        string? archiveSha = DistributionValue(root, PayloadKey("inputsSha256", game));
        // The whole archive must match its published digest before any entry is read.
        if (!DigestString(archiveSha) || Sha(archivePath) != archiveSha) throw new IOException("Setup archive verification failed. Extract the complete release.");
        string cache = Path.GetDirectoryName(kitFolder)!;
        Directory.CreateDirectory(cache);
        // The per-identity lock serializes concurrent unpacks of the same kit; a second caller
        // fails to open it with an IOException.
        using var lockFile = new FileStream(Inside(cache, identity + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string staging = Inside(cache, identity + ".unpack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            // Limits of 25,000 entries and 1 GiB (1,073,741,824 bytes) of declared uncompressed
            // size are checked before extraction begins.
            if (archive.Entries.Count > 25000 || archive.Entries.Sum(e => e.Length) > 1L << 30) throw new IOException("Invalid setup archive size.");
            int written = 0;
            foreach (var entry in archive.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                if (entry.FullName.EndsWith('/')) continue;
                // Rejects entries whose Unix mode in the high 16 bits marks a symbolic link, and
                // entries carrying the Windows reparse-point attribute.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                    throw new IOException("Setup archive contains a link.");
                string destination = Inside(staging, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var input = entry.Open(); using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
                var buffer = new byte[1 << 16]; long copied = 0;
                for (int count; (count = input.Read(buffer)) != 0;)
                {
                    cancel.ThrowIfCancellationRequested(); copied += count;
                    // Bytes are counted against the declared entry length, so data beyond it
                    // throws during the copy and a shortfall throws afterwards.
                    if (copied > entry.Length) throw new IOException("Invalid setup archive entry size.");
                    output.Write(buffer, 0, count);
                }
                if (copied != entry.Length) throw new IOException("Incomplete setup archive entry.");
                // Only file entries are counted, while the total includes directory entries; with
                // 120 files, progress is reported at 50 and 100.
                if (++written % 50 == 0) progress?.Report(new ImportProgress(written, archive.Entries.Count, "Unpacking setup files", "Preparing build files"));
            }
            // The unpacked manifest must hash to the published identity, tying the extracted kit
            // to distribution.json.
            if (Sha(Path.Combine(staging, ManifestName)) != identity) throw new IOException("Setup manifest verification failed.");
            cancel.ThrowIfCancellationRequested();
            // An existing kit folder is renamed aside to a unique .previous-<guid> name rather
            // than deleted before the staged folder takes its place.
            if (Directory.Exists(kitFolder)) Directory.Move(kitFolder, kitFolder + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(staging, kitFolder);
        }
        finally
        {
            if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(cache))
                Directory.Delete(staging, recursive: true);
        }
    }
}
