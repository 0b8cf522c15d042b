using System.Buffers.Binary;

namespace Outbreak.Launcher;

/// <summary>The game's own controller picture for the binding page, and the unpacking of the game's compressed textures.</summary>
internal static class GameControllerArtwork
{
    internal const int Width = 172, Height = 116;

    /// <summary>
    /// Unpacks a compressed texture: a little-endian unpacked size, then LZSS groups of a flag byte (low bit first;
    /// 1 = a literal byte, 0 = a two-byte reference of a 12-bit window position and a 4-bit length of 3 to 18 bytes)
    /// over a zero-filled 4096-byte window written from position 4078.
    /// </summary>
    internal static byte[] DecompressTexture(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) throw new InvalidDataException("Truncated compressed texture.");
        // Writing starts at 4078, which is 4096 − 18.
        int size = BinaryPrimitives.ReadInt32LittleEndian(data), at = 4, written = 0, position = 4096 - 18;
        // Sizes over 16 MiB are refused before allocating.
        if (size is <= 0 or > 16 << 20) throw new InvalidDataException("Invalid compressed texture size.");
        var output = new byte[size];
        var window = new byte[4096];
        while (written < size)
        {
            if (at >= data.Length) throw new InvalidDataException("Truncated compressed texture.");
            // The 0x100 sentinel leaves the value 1 after eight shifts, which ends the group and
            // reads the next flag byte.
            for (int flags = data[at++] | 0x100; flags > 1 && written < size; flags >>= 1)
            {
                if ((flags & 1) != 0)
                {
                    if (at >= data.Length) throw new InvalidDataException("Truncated compressed texture.");
                    output[written++] = window[position++ & 4095] = data[at++];
                    continue;
                }
                if (at + 1 >= data.Length) throw new InvalidDataException("Truncated compressed texture.");
                // Low byte plus the high nibble of the second byte as bits 8-11; length is the low
                // nibble + 3. Bytes 0x34, 0x52 give position 0x534 and count 5.
                int from = data[at] | (data[at + 1] & 0xF0) << 4, count = (data[at + 1] & 15) + 3;
                at += 2;
                // Copying one byte at a time lets a reference overlap the bytes it is writing,
                // repeating a run.
                for (int i = 0; i < count && written < size; i++)
                {
                    byte value = window[(from + i) & 4095];
                    output[written++] = window[position++ & 4095] = value;
                }
            }
        }
        return output;
    }

    /// <summary>
    /// The controller picture of an import (the 172×116 TIM2 picture among the game's archive members) as BGRA pixels,
    /// doubled to 344×232 when <paramref name="large"/>; null when the import has none.
    /// </summary>
    internal static byte[]? LoadPixels(string import, string edition, bool large)
    {
        var data = Path.Combine(import, "data");
        // An empty import or a missing NETBIO00.DAT gives null before any index is built.
        if (import.Length == 0 || !File.Exists(Path.Combine(data, "NETBIO00.DAT"))) return null;
        var files = new Dictionary<string, FileStream>();
        try
        {
            var head = new byte[152];
            // The 152-byte lower bound fits the header reads below, up to picture + 24 = 152.
            foreach (var entry in AssetPaks.Index(data, edition, null, default).Entries.Where(e => !e.IsArchive && e.Size is >= 152 and <= 4 << 20))
            {
                // The first path segment names the data file; each file is opened once and
                // disposed in finally.
                var name = entry.Path[..entry.Path.IndexOf('/')];
                if (!files.TryGetValue(name, out var file)) files[name] = file = File.OpenRead(Path.Combine(data, name));
                file.Position = entry.Offset;
                file.ReadExactly(head);
                // The picture header is at 16 when byte 5 is 0, otherwise at 128.
                int picture = head[5] == 0 ? 16 : 128;
                if (!head.AsSpan(0, 4).SequenceEqual("TIM2"u8) || BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(picture + 20)) != Width ||
                    BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(picture + 22)) != Height) continue;
                var bytes = new byte[entry.Size];
                file.Position = entry.Offset;
                file.ReadExactly(bytes);
                var rgba = GamePreviewAssets.DecodeTexture(bytes).Rgba;
                int scale = large ? 2 : 1, width = Width * scale;
                var pixels = new byte[width * Height * scale * 4];
                for (int y = 0; y < Height * scale; y++)
                    for (int x = 0; x < width; x++)
                    {
                        // Nearest-neighbour doubling: each source pixel fills scale × scale
                        // targets. Red and blue swap to turn RGBA into BGRA.
                        int source = (y / scale * Width + x / scale) * 4, target = (y * width + x) * 4;
                        pixels[target] = rgba[source + 2];
                        pixels[target + 1] = rgba[source + 1];
                        pixels[target + 2] = rgba[source];
                        pixels[target + 3] = rgba[source + 3];
                    }
                // The first entry that matches is used.
                return pixels;
            }
            return null;
        }
        finally
        {
            foreach (var file in files.Values) file.Dispose();
        }
    }
}
