/*
 * Manages memory-card profile folders: creating them, zipping backups and removing them from
 * settings. Profiles live in <guid>/data folders, and Acquire's exclusive sibling .reo-lock file
 * guards a folder while it is zipped or deleted. Deletion trashes only folders that CanRecycle
 * accepts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic.FileIO;

namespace Outbreak.Launcher;

public record MemoryCardOption(string Name, string Folder)
{
    public override string ToString() => Name;
}

public static class MemoryCards
{
    internal static bool CanRecycle(string folder)
    {
        var managed = Path.GetFullPath(Path.Combine(Settings.Home, "memory-cards"));
        folder = Path.GetFullPath(folder);
        var relative = Path.GetRelativePath(managed, folder).Split(Path.DirectorySeparatorChar);
        // Only <memory-cards>/<32-hex-digit guid>/data qualifies; a path outside the root gives a
        // relative path with ".." and fails.
        if (relative.Length != 2 || !Guid.TryParseExact(relative[0], "N", out _) || relative[1] != "data") return false;
        // Walks up to the managed root; a reparse point anywhere on the way, including the root
        // itself, rejects the folder.
        for (var current = new DirectoryInfo(folder); current != null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            if (current.FullName.Equals(managed, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal static void DeleteProfile(Settings settings, string root, MemoryCardOption card)
    {
        var target = Path.GetFullPath(card.Folder);
        // Refuses the default card and any folder that is not in the settings list.
        if (Same(Settings.DefaultCardFolder(root)) || !settings.MemoryCards.Any(c => Same(c.Folder))) throw new IOException("The default memory card cannot be removed.");
        var recyclable = CanRecycle(target) && Directory.Exists(target);
        using var lockHandle = recyclable ? Acquire(target) : null;
        var before = settings.MemoryCards.ToList();
        var selection = settings.CardFolder(root);
        settings.MemoryCards = settings.MemoryCards.Where(c => !Same(c.Folder)).ToList();
        if (Same(selection)) settings.SelectCard(Settings.DefaultCardFolder(root));
        // Settings are saved before anything is deleted. A failed save restores the list and
        // selection in memory, and a failed trash restores them and saves again.
        try { settings.Save(); } catch { settings.MemoryCards = before; settings.SelectCard(selection); throw; }
        // Folders outside the managed layout are only removed from the list and stay on disk.
        try { if (recyclable) { if (!OperatingSystem.IsWindows()) PlatformServices.Trash(target); else FileSystem.DeleteDirectory(target, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException); } }
        catch { settings.MemoryCards = before; settings.SelectCard(selection); settings.Save(); throw; }
        bool Same(string path) => Path.GetFullPath(path).Equals(target, StringComparison.OrdinalIgnoreCase);
    }

    public static void Backup(string folder, string destination)
    {
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        destination = Path.GetFullPath(destination);
        // Rejects a destination that is inside the folder being zipped.
        if (destination.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            destination.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a backup location outside the memory-card folder.");
        if (!Directory.Exists(folder)) throw new IOException("The selected memory-card folder is missing.");
        using var lockHandle = Acquire(folder);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Zipping into a unique temporary sibling and then moving it keeps a failed zip from
        // touching the destination.
        try { System.IO.Compression.ZipFile.CreateFromDirectory(folder, temporary); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static MemoryCardOption Create(string name, string? home = null)
    {
        name = name.Trim();
        if (name.Length == 0 || name.Length > 64) throw new IOException("Enter a card name of 1–64 characters.");
        // When no home is given, this builds the layout that CanRecycle accepts.
        var folder = Path.Combine(home ?? Path.Combine(Settings.Home, "memory-cards"), Guid.NewGuid().ToString("N"), "data");
        Directory.CreateDirectory(folder);
        return new(name, folder);
    }

    public static FileStream Acquire(string folder)
    {
        Directory.CreateDirectory(folder);
        // A folder named data becomes data.reo-lock beside it; FileShare.None makes a second open
        // fail until this stream is disposed.
        return new(folder.TrimEnd(Path.DirectorySeparatorChar) + ".reo-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
