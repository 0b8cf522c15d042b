/*
 * Opens an ISO image read-only, and the constructor builds a flat index of every file and
 * directory before any other member can be used. If indexing throws, the stream is closed and the
 * exception rethrown. ReadIndex finds the primary volume descriptor, then walks directories
 * breadth-first from the root. Every record and name is validated, and loops, deep nesting,
 * case-insensitive duplicate paths and extents past the end of the file are rejected. Copy,
 * ReadText and Hash then read entry data through the same FileStream, so calls share one stream
 * position and must not run concurrently.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

/// <summary>One file in an ISO 9660 image.</summary>
/// <param name="Name">Full path from the root, with forward slashes.</param>
/// <param name="Offset">Byte offset of the file's data within the image.</param>
/// <param name="Length">Length of the file's data in bytes.</param>
/// <param name="Directory">True for a directory entry.</param>
public sealed record DiscEntry(string Name, long Offset, long Length, bool Directory);

/// <summary>Reads a PlayStation 2 disc image (a 2048-byte-sector ISO 9660 file) without mounting it.</summary>
public sealed class DiscImage : IDisposable
{
    /// <summary>
    /// Serves as both the required logical block size and the multiplier that turns a block number
    /// into a byte offset.
    /// </summary>
    private const int Sector = 2048;
    private readonly FileStream image;
    public IReadOnlyList<DiscEntry> Entries => entries;
    private readonly List<DiscEntry> entries = [];

    public DiscImage(string filename)
    {
        image = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        try { ReadIndex(); }
        catch { image.Dispose(); throw; }
    }

    private byte[] Read(long offset, int length)
    {
        // Written as offset > Length - length so offset + length cannot overflow; e.g. offset
        // 5000, length 2048, image 6000 gives 5000 > 3952 and throws.
        if (offset < 0 || length < 0 || offset > image.Length - length)
            throw new InvalidDataException("The ISO contains an invalid file extent.");
        byte[] buffer = new byte[length];
        image.Position = offset;
        image.ReadExactly(buffer);
        return buffer;
    }

    private static uint U32(ReadOnlySpan<byte> data) => BinaryPrimitives.ReadUInt32LittleEndian(data);
    /// <summary>
    /// ISO both-endian field: 4 little-endian bytes followed by the same value big-endian, so the
    /// span needs 8 bytes and any mismatch is rejected.
    /// </summary>
    private static uint Dual32(ReadOnlySpan<byte> data)
    {
        uint little = U32(data);
        if (little != BinaryPrimitives.ReadUInt32BigEndian(data[4..]))
            throw new InvalidDataException("The ISO contains an invalid directory record.");
        return little;
    }

    private static string Filename(ReadOnlySpan<byte> bytes)
    {
        // Only printable ASCII (0x20 to 0x7E) is accepted.
        if (bytes.Length == 0 || bytes.IndexOfAnyInRange((byte)0x00, (byte)0x1F) >= 0 || bytes.IndexOfAnyInRange((byte)0x7F, (byte)0xFF) >= 0)
            throw new InvalidDataException("The ISO contains an unsupported filename.");
        string name = Encoding.ASCII.GetString(bytes);
        // A version suffix is stripped only when it is exactly 1, so "DATA.BIN;1" becomes
        // "DATA.BIN", while ";2" or ";x" throws.
        int version = name.IndexOf(';');
        if (version >= 0)
        {
            if (!int.TryParse(name[(version + 1)..], out int number) || number != 1)
                throw new InvalidDataException("The ISO has unsupported file versions.");
            name = name[..version];
        }
        // Keeps the name usable as a single host file name: no dot names, trailing dot or space,
        // invalid characters or separators.
        if (name.Length == 0 || name.Length > 120 || name == "." || name == ".." || name.EndsWith('.') || name.EndsWith(' ') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new InvalidDataException("The ISO contains an unsafe filename.");
        // The stem before the first dot is checked, so "NUL.TXT" and "com3.dat" are rejected but
        // "COM0" and "COM10" pass.
        string stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9')
            throw new InvalidDataException("The ISO contains an unsupported device filename.");
        return name;
    }

    private void ReadIndex()
    {
        byte[]? descriptor = null;
        // Volume descriptors start at sector 16. Each sector read must carry "CD001" version 1,
        // and scanning stops at the primary descriptor (type 1), the terminator (255), or after 32
        // sectors.
        for (int sector = 16; sector < 48; sector++)
        {
            byte[] volume = Read(sector * (long)Sector, Sector);
            if (!volume.AsSpan(1, 5).SequenceEqual("CD001"u8) || volume[6] != 1)
                throw new InvalidDataException("Select a valid PS2 ISO image (ISO 9660, 2048-byte sectors).");
            if (volume[0] == 1) { descriptor = volume; break; }
            if (volume[0] == 255) break; // terminator
        }
        // The logical block size is stored at 128 (little-endian) and 130 (big-endian), and both
        // must be 2048.
        if (descriptor is null || BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(128)) != Sector ||
            BinaryPrimitives.ReadUInt16BigEndian(descriptor.AsSpan(130)) != Sector)
            throw new InvalidDataException("The ISO's filesystem is not supported.");
        // The volume size in blocks, at offset 80, must fit within the file.
        if ((long)Dual32(descriptor.AsSpan(80)) * Sector > image.Length)
            throw new InvalidDataException("The ISO image is truncated.");

        var queue = new Queue<(string Path, uint Lba, uint Length, int Depth)>();
        // The root directory record sits at offset 156 of the descriptor, with its extent at 158
        // and its length at 166.
        queue.Enqueue(("", Dual32(descriptor.AsSpan(158)), Dual32(descriptor.AsSpan(166)), 0));
        var directories = new HashSet<uint>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (queue.TryDequeue(out var directory))
        {
            // Revisiting an extent means a cycle; depth and the 16 MiB size cap bound the work,
            // and the cap keeps the checked int cast below from overflowing.
            if (directory.Depth > 32 || !directories.Add(directory.Lba) || directory.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("The ISO directory structure is invalid.");
            byte[] data = Read(directory.Lba * (long)Sector, checked((int)directory.Length));
            int position = 0;
            while (position < data.Length)
            {
                int length = data[position];
                if (length == 0)
                {
                    // A zero length byte means the rest of the sector is padding, so position 2100
                    // jumps to 4096.
                    position = (position / Sector + 1) * Sector; // records do not span sectors
                    continue;
                }
                // 33 fixed bytes plus at least one name byte.
                if (length < 34 || position + length > data.Length || position % Sector + length > Sector)
                    throw new InvalidDataException("The ISO directory is truncated.");
                var record = data.AsSpan(position, length);
                position += length;
                int nameLength = record[32];
                if (nameLength == 0 || 33 + nameLength > record.Length)
                    throw new InvalidDataException("The ISO filename record is invalid.");
                // Single-byte names 0 and 1 are the "." and ".." entries.
                if (nameLength == 1 && record[33] <= 1)
                    continue; // the current (0) and parent (1) directory references
                // Flag 0x80 marks multi-extent; bytes 26 and 27 are interleave fields; byte 1 is
                // extended attribute length.
                if ((record[25] & 0x80) != 0 || record[26] != 0 || record[27] != 0 || record[1] != 0)
                    throw new InvalidDataException("Multi-extent or interleaved ISOs are not supported.");
                string name = Filename(record.Slice(33, nameLength));
                string path = directory.Path.Length == 0 ? name : directory.Path + "/" + name;
                // Case-insensitive, so "A/b" and "a/B" conflict; the whole index is capped at
                // 100,000 names.
                if (!names.Add(path) || names.Count > 100_000)
                    throw new InvalidDataException("The ISO contains conflicting file paths.");
                uint lba = Dual32(record[2..]), dataLength = Dual32(record[10..]);
                long bytes = (long)lba * Sector;
                // Same overflow-safe comparison as Read, so Copy can trust the extent.
                if (bytes > image.Length - dataLength)
                    throw new InvalidDataException("The ISO file data is truncated.");
                // Directories are listed and also queued, so Entries ends up in breadth-first
                // order.
                bool directoryEntry = (record[25] & 0x02) != 0;
                entries.Add(new DiscEntry(path, bytes, dataLength, directoryEntry));
                if (directoryEntry)
                    queue.Enqueue((path, lba, dataLength, directory.Depth + 1));
            }
        }
    }

    /// <summary>Copies a file's bytes to <paramref name="destination"/>, optionally hashing them.</summary>
    public void Copy(DiscEntry entry, Stream destination, CancellationToken cancel, Action<int>? progress = null, IncrementalHash? hash = null)
    {
        image.Position = entry.Offset;
        long remaining = entry.Length;
        var buffer = new byte[1 << 20];
        while (remaining > 0)
        {
            cancel.ThrowIfCancellationRequested();
            // A 2.5 MiB file is read as 1 MiB, 1 MiB, then 0.5 MiB, with cancellation checked
            // before each chunk and progress given each chunk's byte count.
            int n = (int)Math.Min(buffer.Length, remaining);
            image.ReadExactly(buffer.AsSpan(0, n));
            destination.Write(buffer, 0, n);
            hash?.AppendData(buffer, 0, n);
            remaining -= n;
            progress?.Invoke(n);
        }
    }

    public string ReadText(DiscEntry entry, int maximumBytes)
    {
        // Oversized entries and directories are refused before any buffer is allocated.
        if (entry.Directory || entry.Length > maximumBytes)
            throw new InvalidDataException("The ISO boot configuration is invalid or oversized.");
        return Encoding.UTF8.GetString(Read(entry.Offset, checked((int)entry.Length)));
    }

    public string Hash(DiscEntry entry, CancellationToken cancel = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Copying to Stream.Null leaves only the SHA-256 hash, returned as 64 lowercase hex
        // characters.
        Copy(entry, Stream.Null, cancel, hash: sha);
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Entries stays readable, but later reads fail on the closed stream.
    /// </summary>
    public void Dispose() => image.Dispose();
}
