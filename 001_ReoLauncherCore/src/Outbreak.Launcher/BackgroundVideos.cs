/*
 * Extracts two demonstration videos for a supported game edition from the imported disc's
 * NETBIO01.DAT archive and transcodes each to MP4 in a cache folder beside the import. Prepare is
 * the entry point: it first tries ReadCache, then takes a single-slot semaphore, checks the cache
 * again and calls ConvertArchive. ConvertArchive uses Entry to locate each clip in a nested AFS
 * table, hashes the raw bytes against the edition's expected digest, and runs Transcode on each
 * clip. It then writes a videos.json manifest that ReadCache later checks file by file, and an
 * empty array means no videos are available.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class BackgroundVideos
{
    /// <summary>
    /// Stored in each manifest and compared by ReadCache, so changing it makes every existing cache
    /// count as missing and forces a new conversion.
    /// </summary>
    internal const int CacheFormat = 2;
    /// <summary>
    /// Single-slot gate, so only one caller in this process converts at a time.
    /// </summary>
    private static readonly SemaphoreSlim converter = new(1);
    internal record Clip(int Index, string SourceSha256);
    internal record Profile(int Count, Clip[] Clips);
    internal record Range(long Offset, long Length);
    internal record CachedClip(string File, long Bytes, string Sha256, string SourceSha256);
    internal record Manifest(int Format, string Game, string ElfSha256, CachedClip[] Clips);
    /// <summary>
    /// Count is the number of entries expected in entry 0's inner AFS table, and each Clip names an
    /// inner index and the SHA-256 of its raw bytes; any other game throws.
    /// </summary>
    internal static Profile For(string game) => game switch
    {
        "file1" => new(422,
            [new Clip(412, "8f3d870f720b590c963c98bd318ef83b743d1fa88288bc4ac57269f9cafaed47"),
            new Clip(413, "aa6ed7c77501568962042f54a784bc27aa42b119a48354db91c28faa332f1bf5")]),
        "file2" => new(1853,
            [new Clip(1833, "16dfdd83bac8dbdd918a35a805c0612673f6208fb7d1d2ea1bbe13435fb68bd0"),
            new Clip(1834, "77672971aa5446114dc68df825d80a7b1afbe9f77ed0e23dc7786181c88d9c95")]),
        _ => throw new InvalidDataException("Unsupported background video edition.")
    };
    internal static string Folder(string import) => Path.Combine(import, "background-videos-v1");
    internal static async Task<string[]> Prepare(string import, string game, string home, CancellationToken cancel, IProgress<ImportProgress>? progress = null)
    {
        ImportManifest? disc = JsonSerializer.Deserialize<ImportManifest>(await File.ReadAllTextAsync(Path.Combine(import, "import.json"), cancel), (JsonSerializerOptions?)null);
        // A missing or mismatched import manifest (version, game or ELF hash) yields no videos
        // rather than an error.
        if (disc?.Version != 1 || disc.Game != game || disc.ElfSha256 != DiscImport.ExpectedElf(game)) return [];
        string folder = Folder(import);
        string[] existing = await ReadCache(folder, game, cancel).ConfigureAwait(false);
        if (existing.Length != 0) return existing;
        // The cache is read again after the semaphore is taken, because a caller that held it may
        // have just finished the same conversion.
        await converter.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            existing = await ReadCache(folder, game, cancel).ConfigureAwait(false);
            if (existing.Length != 0) return existing;
            await using FileStream archive = File.OpenRead(Path.Combine(import, "data", "NETBIO01.DAT"));
            // Entry 0 of the outer archive is itself an AFS table holding the clips; checking
            // every clip's index here makes a malformed archive throw before
            // BackgroundVideoTool.Ensure is called.
            Range sound = Entry(archive, new(0, archive.Length), 0);
            foreach (Clip clip in For(game).Clips) Entry(archive, sound, clip.Index, For(game).Count);
            string tool = await BackgroundVideoTool.Ensure(home, cancel, progress).ConfigureAwait(false);
            return await ConvertArchive(archive, new(0, archive.Length), game, folder, tool, cancel, progress).ConfigureAwait(false);
        }
        finally { converter.Release(); }
    }
    internal static async Task<string[]> ReadCache(string folder, string game, CancellationToken cancel)
    {
        try
        {
            string manifest = Path.Combine(folder, "videos.json");
            // The manifest is moved in last by ConvertArchive, so its absence means no finished
            // cache.
            if (!File.Exists(manifest)) return [];
            Manifest? value = JsonSerializer.Deserialize<Manifest>(await File.ReadAllTextAsync(manifest, cancel), (JsonSerializerOptions?)null);
            Profile profile = For(game);
            if (value?.Format != CacheFormat || value.Game != game || value.ElfSha256 != DiscImport.ExpectedElf(game)
                || value.Clips.Length != 2) return [];
            for (int i = 0; i < 2; i++)
            {
                CachedClip clip = value.Clips[i];
                string source = Path.Combine(folder, clip.File);
                // A clip is rejected if its name contains a directory part, its source digest
                // differs from the profile, or its size or output hash has changed; any one
                // failure discards the whole cache.
                if (clip.SourceSha256 != profile.Clips[i].SourceSha256 || Path.GetFileName(clip.File) != clip.File || !File.Exists(source)
                    || new FileInfo(source).Length != clip.Bytes || await BackgroundVideoTool.Hash(source, cancel) != clip.Sha256) return [];
            }
            return [.. value.Clips.Select(c => Path.Combine(folder, c.File))];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }
    internal static Range Entry(Stream input, Range archive, int index = 0, int? expectedCount = null)
    {
        // The extent must lie inside the stream and hold at least the 8-byte header of "AFS\0"
        // plus a little-endian entry count.
        if (!input.CanSeek || archive.Offset < 0 || archive.Length < 8 || archive.Offset > input.Length - archive.Length)
            throw new InvalidDataException("Invalid AFS extent.");
        Span<byte> header = stackalloc byte[8];
        input.Position = archive.Offset;
        input.ReadExactly(header);
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        // Each table entry is 8 bytes (offset, length). With count 422, the table ends at byte 8 +
        // 422 × 8 = 3384, and entry 412 is read from 8 + 412 × 8 = 3304 past the archive start.
        long tableEnd = 8L + count * 8L;
        if (!header[..4].SequenceEqual("AFS\0"u8) || count is 0 or > 10000 || tableEnd > archive.Length
            || index < 0 || index >= count || expectedCount is not null && count != expectedCount.Value)
            throw new InvalidDataException("Unexpected AFS video table.");
        input.Position = archive.Offset + 8L + index * 8L;
        input.ReadExactly(header);
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(header);
        long length = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        // Entry offsets are relative to the archive start; data may not overlap the table, be
        // empty, or run past the extent.
        if (offset < tableEnd || length == 0 || offset > archive.Length - length) throw new InvalidDataException("AFS video lies outside its archive.");
        return new(archive.Offset + offset, length);
    }
    internal static async Task<string[]> ConvertArchive(Stream archive, Range extent, string game, string folder, string tool, CancellationToken cancel, IProgress<ImportProgress>? progress = null)
    {
        Profile profile = For(game);
        Range sound = Entry(archive, extent, 0);
        Directory.CreateDirectory(folder);
        // A uniquely named staging folder inside the cache folder keeps partial output away from
        // the final file names.
        string staging = Path.Combine(folder, ".prepare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        List<CachedClip> clips = [];
        try
        {
            for (int i = 0; i < profile.Clips.Length; i++)
            {
                cancel.ThrowIfCancellationRequested();
                Clip clip = profile.Clips[i];
                // The first argument counts clips already finished, so the first report is 0 of 2.
                progress?.Report(new(i, profile.Clips.Length, $"Preparing background video {i+1} of {profile.Clips.Length} · one-time setup", "Preparing background videos"));
                Range movie = Entry(archive, sound, clip.Index, profile.Count);
                // Each clip is capped at 64 MiB before anything is copied.
                if (movie.Length > 64L * 1024 * 1024) throw new InvalidDataException("Oversized demonstration video.");
                // The same raw file name is reused for each clip and overwritten by
                // FileMode.Create.
                string source = Path.Combine(staging, "demo.sfd");
                string name = $"demo-{i+1}.mp4";
                string output = Path.Combine(staging, name);
                archive.Position = movie.Offset;
                using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    await using (FileStream destination = new(source, FileMode.Create, FileAccess.Write))
                    {
                        byte[] bytes = new byte[64 * 1024]; long left = movie.Length;
                        while (left > 0)
                        {
                            // Reads are capped at the bytes left in the entry, so the copy stops
                            // exactly at its end; the cast is safe because the cap is at most 64
                            // KiB.
                            int count = await archive.ReadAsync(bytes.AsMemory(0, (int)Math.Min(left, bytes.Length)), cancel);
                            if (count == 0) throw new EndOfStreamException();
                            hash.AppendData(bytes, 0, count); await destination.WriteAsync(bytes.AsMemory(0, count), cancel); left -= count;
                        }
                    }
                    // The digest is compared as lowercase hex, the form the profile uses.
                    if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != clip.SourceSha256)
                        throw new InvalidDataException("The demonstration video does not match this disc revision.");
                    await Transcode(tool, source, output, cancel).ConfigureAwait(false);
                    // The size and hash of the transcoded file are what ReadCache checks later.
                    clips.Add(new(name, new FileInfo(output).Length, await BackgroundVideoTool.Hash(output, cancel), clip.SourceSha256));
                }
            }
            cancel.ThrowIfCancellationRequested();
            // Clips are moved before the manifest is written, so a manifest never names clips that
            // have not been moved yet.
            foreach (CachedClip clip in clips) File.Move(Path.Combine(staging, clip.File), Path.Combine(folder, clip.File), true);
            string manifest = Path.Combine(staging, "videos.json");
            await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(new Manifest(CacheFormat, game, DiscImport.ExpectedElf(game), [.. clips])), cancel);
            File.Move(manifest, Path.Combine(folder, "videos.json"), true);
            return [.. clips.Select(c => Path.Combine(folder, c.File))];
        }
        finally
        {
            // Deletion happens only when the staging path's parent is the cache folder, on success
            // and failure alike.
            if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(folder)) Directory.Delete(staging, true);
        }
    }
    internal static async Task Transcode(string tool, string source, string output, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        ProcessStartInfo start = new(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // Keeps only the first video stream, drops audio, subtitles, data and metadata, encodes
        // H.264 at CRF 20 in yuv420p, and moves the MP4 index to the front.
        foreach (string a in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-threads", "2", "-i", source,
            "-map", "0:v:0", "-an", "-sn", "-dn", "-map_metadata", "-1", "-c:v", "libx264", "-preset", "medium", "-crf", "20",
            "-pix_fmt", "yuv420p", "-threads", "2", "-movflags", "+faststart", output }) start.ArgumentList.Add(a);
        using Process process = Process.Start(start) ?? throw new IOException("Could not start background converter.");
        // Lowering priority is best effort, and failure to set it is ignored.
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        using CancellationTokenRegistration cancellation = cancel.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        });
        // Both pipes are drained before waiting so the child cannot block on a full output buffer.
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            await Task.WhenAll(stderr, stdout).ConfigureAwait(false);
            // A zero exit code is not enough: the output must exist and be at least 32 bytes, and
            // the error includes up to 600 characters of stderr.
            if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length < 32)
                throw new IOException("Could not convert demonstration video: " + (await stderr)[..Math.Min((await stderr).Length, 600)]);
        }
        finally
        {
            // If the wait ended by exception, the process is killed and reaped before it is
            // disposed.
            if (!process.HasExited) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync().ConfigureAwait(false); }
        }
    }
}
