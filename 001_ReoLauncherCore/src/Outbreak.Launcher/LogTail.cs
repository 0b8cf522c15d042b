/*
 * Returns the end of a log file, at most maximumBytes, as UTF-8 text, opening it with sharing that
 * lets another process keep writing or delete it. When the read starts mid-file, the partial first
 * line is dropped.
 */
using System.IO;
using System.Text;

namespace Outbreak.Launcher;

public static class LogTail
{
    public static string Read(string path, int maximumBytes = 131072)
    {
        if (maximumBytes is < 4 or > 1_048_576)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // E.g. a 200,000-byte file with the default limit starts at 68,928.
        var start = Math.Max(0, file.Length - maximumBytes);
        file.Position = start;
        var bytes = new byte[Math.Min(maximumBytes, file.Length - start)];
        var read = 0;
        // Stops early if the file shrinks, so read can be less than the buffer length.
        while (read < bytes.Length)
        {
            var count = file.Read(bytes, read, bytes.Length - read);
            if (count <= 0)
            {
                break;
            }
            read += count;
        }
        var skip = 0;
        if (start > 0)
        {
            while (skip < read && bytes[skip] != '\n')
            {
                skip++;
            }
            // If the window has no newline, the whole buffer is kept rather than returning
            // nothing.
            skip = skip < read ? skip + 1 : 0;
        }
        return Encoding.UTF8.GetString(bytes, skip, read - skip);
    }
}
