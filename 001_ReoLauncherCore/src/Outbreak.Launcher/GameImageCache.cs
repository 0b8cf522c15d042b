/*
 * Builds a content-addressed copy of the game's runtime files under the launcher home and returns
 * the copied executable's path and SHA-256. Prepare hashes every source file, sorts the files by
 * destination, and names the folder after the SHA-256 of the sorted "destination:hash" listing, so
 * an identical file set reuses one folder and any changed file produces a new one. Each file is
 * then either checked against an existing cached copy or copied through a uniquely named temporary
 * file and renamed into place.
 */
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

internal static class GameImageCache
{
    public record Input(string Source, string Destination);

    public record Result(string Image, string Sha256);

    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        if (stream.Length >= 1 << 20)
        {
            using var buffered = new BufferedStream(stream, 1 << 20);
            return Convert.ToHexString(SHA256.HashData(buffered)).ToLowerInvariant();
        }
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static Result Prepare(string home, IEnumerable<Input> files, CancellationToken cancel)
    {
        var prepared = files.Select(file => (file, Hash(file.Source)))
            .OrderBy(file => file.file.Destination, StringComparer.OrdinalIgnoreCase).ToArray();
        // Destinations are compared case-insensitively, so "a.dll" and "A.DLL" count as
        // duplicates.
        if (prepared.Select(file => file.file.Destination).Distinct(StringComparer.OrdinalIgnoreCase).Count() != prepared.Length)
            throw new IOException("Duplicate game runtime files.");
        var listing = string.Join("\n", prepared.Select(file => file.file.Destination + ":" + file.Item2));
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(listing))).ToLowerInvariant();
        var root = LocalGameBuild.Inside(home, id);
        Directory.CreateDirectory(root);
        foreach (var (file, wanted) in prepared)
        {
            cancel.ThrowIfCancellationRequested();
            var cached = LocalGameBuild.Inside(root, file.Destination);
            if (File.Exists(cached))
            {
                if (Hash(cached) != wanted) throw new IOException("A cached game runtime file failed verification.");
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
            // The random suffix gives every copy its own temporary file, and the hash check after
            // copying catches a source that changed after it was first hashed.
            var temporary = cached + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(file.Source, temporary, false);
                if (Hash(temporary) != wanted) throw new IOException("The selected game build changed while copying.");
                // If another process already moved a verified copy into place, the failed move is
                // accepted; any other failure propagates.
                try { File.Move(temporary, cached, false); }
                catch (IOException) when (File.Exists(cached) && Hash(cached) == wanted) { }
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // Single throws unless exactly one entry has this destination, compared case-sensitively
        // here.
        var executable = prepared.Single(file => file.file.Destination == "reo_launcher_game.exe");
        return new Result(Path.Combine(root, executable.file.Destination), executable.Item2);
    }
}
