namespace Outbreak.Launcher;

/// <summary>A string of the game executable an asset pack replaces, named by its address in the original executable.</summary>
public sealed class ExecutableStringReplacement
{
    public uint Address { get; set; }
    /// <summary>
    /// Defaults to empty, so a replacement without text never holds null.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>The original text the replacement was made for; checked when given.</summary>
    public string? Original { get; set; }
}
