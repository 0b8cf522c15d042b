using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Outbreak.Launcher;

static class StaleImports
{
    static bool Inside(string path, string folder)
    {
        string value = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
            owner = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // The separator added before StartsWith keeps "C:\ab" from counting as inside "C:\a".
        // Trimming lets "C:\a\" equal "C:\a".
        return value.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).Equals(
                Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks both directions: a configured file inside the backup, or the backup inside a
    /// configured path. Blank settings are ignored.
    /// </summary>
    static bool Protected(string path, Settings settings) => new[]
    {
        settings.ImportedFile1, settings.ImportedFile2, settings.Iso, settings.SecondIso, settings.GamePakFile1,
        settings.GamePakFile2, settings.Exe, settings.SecondExe, settings.MemoryCardFile1, settings.MemoryCardFile2
    }.Any(p => !string.IsNullOrWhiteSpace(p) && (Inside(p, path) || Inside(path, p)));

    internal sealed record Candidate(string Path, string Source, long Bytes);

    static Candidate Read(string path, string parent, string game, Settings settings, CancellationToken cancel)
    {
        path = Path.GetFullPath(path);
        parent = Path.GetFullPath(parent);
        // A backup must be directly inside this game's folder, have a
        // content-hash name, and not be in use by the current settings.
        // Irrelevant directories are kept.
        if (!string.Equals(Path.GetDirectoryName(path), parent, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(path), @"\A(?:pak-)?[0-9a-f]{64}\z") || Protected(path, settings)) return null;
        // Links are refused rather than read, deleted, or followed.
        Storage.CheckLinks(path);
        string manifest = Path.Combine(path, "import.json");
        // A missing manifest or one over 1 MiB (1,048,576 bytes) is skipped before it is read.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1048576) return null;
        Storage.CheckLinks(manifest);
        ImportManifest import = JsonSerializer.Deserialize<ImportManifest>(File.ReadAllText(manifest));
        // A "pak-" name requires manifest version 2; a bare hash requires version 1.
        int wanted = Path.GetFileName(path).StartsWith("pak-", StringComparison.Ordinal) ? 2 : 1;
        // A candidate lists 1 to 100,000 files, names this game's ELF, has it under data, and its
        // recorded source is not inside the backup.
        if (import?.Version != wanted || import.Files is not { Length: > 0 and <= 100_000 } || import.Game != game ||
            import.ElfSha256 != DiscImport.ExpectedElf(game) || string.IsNullOrWhiteSpace(import.Source) ||
            !import.Files.All(f => f is not null && !string.IsNullOrWhiteSpace(f.Name) && f.Length >= 0 && f.Sha256?.Length == 64) ||
            !import.Files.Any(f => f.Name == GameDefinition.Find(game).ElfName) || !File.Exists(Path.Combine(path, "data", GameDefinition.Find(game).ElfName)) ||
            Inside(import.Source, path)) return null;
        string data = Path.Combine(path, "data");
        // Only these files may exist; assets.json is allowed but not required. Any other file
        // keeps the whole backup.
        HashSet<string> known = new(StringComparer.OrdinalIgnoreCase) { manifest, Path.Combine(path, "assets.json") };
        foreach (ImportedFile f in import.Files)
        {
            string full = Path.GetFullPath(Path.Combine(data, f.Name));
            // Manifest names can be adversarial.  Skip any backup whose
            // manifest names a file outside the extraction root.
            if (!Inside(full, data)) return null;
            known.Add(full);
        }
        long bytes = 0;
        // No SearchOption.AllDirectories: enumerate manually so each entry can
        // be verified before recursing or summing length. This also refuses a
        // link before a recursive walk can escape.
        Stack<DirectoryInfo> stack = new();
        stack.Push(new DirectoryInfo(path));
        while (stack.TryPop(out DirectoryInfo folder))
        {
            // Cancellation is checked once per folder visited.
            cancel.ThrowIfCancellationRequested();
            foreach (FileSystemInfo entry in folder.EnumerateFileSystemInfos())
            {
                if (!Inside(entry.FullName, path) || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked files or folders cannot be cleaned: " + path);
                if (entry is DirectoryInfo child) stack.Push(child);
                else if (!known.Contains(entry.FullName)) throw new IOException("Unknown files are kept: " + path);
                else bytes = checked(bytes + ((FileInfo)entry).Length);
            }
        }
        return new(path, import.Source, bytes);
    }

    // Candidates are the direct children of this game's import folder.
    // Malformed entries are left alone. A cancelled scan deletes nothing.
    internal static List<Candidate> Find(Settings settings, string game, string home = null, CancellationToken cancel = default)
    {
        string root = Path.GetFullPath(Path.Combine(home ?? Settings.Home, "imports", GameDefinition.Find(game).Id));
        // A game with no import folder yields an empty list, not an error.
        if (!Directory.Exists(root)) return new();
        Storage.CheckLinks(root);
        List<Candidate> result = new();
        foreach (string path in Directory.EnumerateDirectories(root))
        {
            cancel.ThrowIfCancellationRequested();
            try { if (Read(path, root, game, settings, cancel) is { } c) result.Add(c); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or OverflowException) { }
        }
        return result;
    }

    // Each candidate is checked again under this game's import folder before
    // it is deleted. Returns the paths that were skipped.
    internal static List<string> Remove(IEnumerable<Candidate> candidates, Settings settings, string game, string home = null)
    {
        string root = Path.GetFullPath(Path.Combine(home ?? Settings.Home, "imports", GameDefinition.Find(game).Id));
        Storage.CheckLinks(root);
        // The import lock is held exclusively while removing.
        using FileStream _lock = File.Open(Path.Combine(root, "import.lock"), FileMode.OpenOrCreate);
        List<string> skipped = new();
        foreach (Candidate c in candidates)
        {
            try
            {
                // A candidate may have changed between scan and removal.
                // Never delete one that no longer checks out; skip it instead.
                if (Read(c.Path, root, game, settings, default) is null) { skipped.Add(c.Path); continue; }
                // Recursive delete runs only after Read has just walked this tree and found no
                // links or unknown files.
                Directory.Delete(Path.GetFullPath(c.Path), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or OverflowException) { skipped.Add(c.Path); }
        }
        return skipped;
    }
}
