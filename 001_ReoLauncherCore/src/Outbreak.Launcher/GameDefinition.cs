namespace Outbreak.Launcher;

/// <summary>A supported game: its id, title, boot executable and the folders older layouts kept it in.</summary>
public sealed record GameDefinition(string Id, string Name, string ElfName, string DataFolder, string PlayFolder)
{
    /// <summary>
    /// Find compares ids exactly and case-sensitively, and returns only the first match, so each id
    /// must appear once here.
    /// </summary>
    private static readonly GameDefinition[] Games =
    [
        new("file1", "Outbreak File #1", "SLUS_207.65", "data", "play"),
        new("file2", "Outbreak File #2", "SLUS_209.84", "data-file2", "play-file2"),
    ];

    /// <summary>The game with this id (throws for unknown ids).</summary>
    public static GameDefinition Find(string id) =>
        Games.FirstOrDefault(game => game.Id == id) ?? throw new ArgumentException("Unknown game: " + id, nameof(id));
}
