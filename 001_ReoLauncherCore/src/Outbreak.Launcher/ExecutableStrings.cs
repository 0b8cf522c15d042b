namespace Outbreak.Launcher;

/// <summary>The session file of executable string replacements (executable-strings.bin) the game applies at start.</summary>
public static class ExecutableStrings
{
    private const int Format = 1;
    private static ReadOnlySpan<byte> Magic => "REOSTRS\0"u8;

    /// <summary>Writes the magic, the format, the count, then each string's address, byte count and bytes (terminator included).</summary>
    internal static void Write(string file, IEnumerable<KeyValuePair<uint, byte[]>> strings)
    {
        // Sorting by address makes the file identical for the same set of strings.
        var ordered = strings.OrderBy(pair => pair.Key).ToList();
        // File.Create truncates any existing file.
        using var writer = new BinaryWriter(File.Create(file));
        writer.Write(Magic);
        // RequiredCapability reads this value right after the magic; format 1 gives
        // "[EXECUTABLE-STRINGS-1]".
        writer.Write(Format);
        writer.Write(ordered.Count);
        foreach (var (address, bytes) in ordered)
        {
            writer.Write(address);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    /// <summary>The marker a game build must contain to read this file's format.</summary>
    public static string RequiredCapability(string binFile)
    {
        using var reader = new BinaryReader(File.OpenRead(binFile));
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new IOException("The executable strings file is invalid.");
        return $"[EXECUTABLE-STRINGS-{reader.ReadInt32()}]";
    }
}
