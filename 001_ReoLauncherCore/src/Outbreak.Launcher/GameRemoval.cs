namespace Outbreak.Launcher;

internal static class GameRemoval
{
    public sealed record Target(string Path, string What);

    public static List<Target> Targets(string root, Settings settings, string game, bool saves, bool tools, string? home = null)
    {
        home ??= Settings.Home;
        var targets = new List<Target>
        {
            new(Path.Combine(home, "local-games", game), "built game and compile cache"),
            new(Path.Combine(home, "imports", game), "imported disc data"),
            new(Path.Combine(home, "play", game), "game working folder"),
            new(Path.Combine(home, "game-cache"), "prepared game image"),
            new(Path.Combine(home, "build-kits"), "unpacked build files")
        };
        if (saves)
        {
            var managed = Path.GetFullPath(Path.Combine(home, "memory-cards"));
            var prefix = game == "file2" ? "BASLUS-20984" : "BASLUS-20765";
            void Add(string folder)
            {
                folder = Path.GetFullPath(folder);
                // Only folders strictly inside the managed memory-cards root qualify, so a card
                // folder set elsewhere, or the root itself, is skipped.
                if (!folder.StartsWith(managed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder))
                    return;
                // Give up if the folder or any parent up to the managed root is a reparse point,
                // so a link cannot send deletion outside it.
                for (var item = new DirectoryInfo(folder); item is not null; item = item.Parent)
                {
                    if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        return;
                    if (item.FullName.Equals(managed, StringComparison.OrdinalIgnoreCase))
                        break;
                }
                targets.AddRange(Directory.EnumerateDirectories(folder).Where(path => Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(path => new Target(path, "this game's save data")));
            }
            Add(Path.Combine(managed, "default", game, "data"));
            Add(Path.Combine(managed, "default", "data"));
            Add(settings.CardFolder(root));
        }
        if (tools)
            foreach (var item in new[] { "toolchains", "server-python", "server-python-runtime", "server-tools", "media-tools" })
                targets.Add(new Target(Path.Combine(home, item), "build and hosting tools"));
        // Missing folders are dropped, and paths naming the same folder, ignoring case, collapse
        // to the first entry and keep its description.
        return targets.Where(target => Directory.Exists(target.Path)).GroupBy(target => Path.GetFullPath(target.Path), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }

    public static long Size(IEnumerable<Target> targets) => targets.Sum(target =>
    {
        // An unreadable tree counts as zero bytes instead of failing the whole total.
        try { return new DirectoryInfo(target.Path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return 0L; }
    });

    public static List<string> Remove(IEnumerable<Target> targets)
    {
        var failed = new List<string>();
        foreach (var target in targets)
        {
            try
            {
                // A link is deleted on its own, not recursively, so the folder it points to keeps
                // its contents.
                if ((File.GetAttributes(target.Path) & FileAttributes.ReparsePoint) != 0)
                    Directory.Delete(target.Path);
                else
                    Directory.Delete(target.Path, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // One failure doesn't stop the rest, and callers get back the paths that stayed.
                failed.Add(target.Path);
            }
        }
        return failed;
    }
}
