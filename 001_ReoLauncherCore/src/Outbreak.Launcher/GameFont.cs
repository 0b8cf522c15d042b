/*
 * Extracts a 20-dot font atlas from the game's NETBIO00.DAT archive, checks its size and SHA-256
 * against the edition, unpacks the 95 printable ASCII glyphs into 2-bit pixel grids, and has
 * BitmapTypeface turn them into a TrueType file. Ensure is the entry point: ReadAtlas feeds
 * Decode, which finds each glyph's position in the atlas through GlyphIndex's Shift-JIS mapping.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

// The strict Shift-JIS atlas is not full Unicode text: Latin is full-width forms,
// apostrophes are U+2019, quotations are U+201D, and spaces are U+3000.
internal static class GameFont {
    internal const string FamilyName = "Outbreak Dialogue UI";
    internal static byte[] ReadAtlas(string import, string game) {
        // Each supported edition has its own entry number and expected hash; any other game value
        // throws before the archive is opened.
        var (index, sha) = game == "file1"
            ? (553, "f0bbf9de1d7a2a96617ca96b7051f8f0de11691c9ab996383c05e28efec5e2d1")
            : game == "file2"
                ? (581, "1afb94d38e1bb5b7506479a48e7484f8d6d8b10f24fccf6f090d2fd0f3011df8")
                : throw new InvalidDataException("Unsupported font edition.");
        using var file = File.OpenRead(Path.Combine(import, "data", "NETBIO00.DAT"));
        var root = BackgroundVideos.Entry(file, new(0, file.Length), 0);
        var range = BackgroundVideos.Entry(file, root, index);
        // 780800 bytes is 7808 glyphs of 100 bytes each: 20 rows of 5 bytes, since 20 pixels at 2
        // bits fill 40 bits.
        if (range.Length != 780800) throw new InvalidDataException("Unexpected game font size.");
        var data = new byte[(int)range.Length];
        file.Position = range.Offset;
        file.ReadExactly(data);
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsupported game font data.");
        return data;
    }

    internal static int GlyphIndex(char ascii) {
        if (ascii is < ' ' or > '~') throw new ArgumentOutOfRangeException(nameof(ascii));
        // Code page 932 is not available on .NET Core until this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var glyph = ascii == ' ' ? '\u3000' : ascii == '\'' ? '’' : ascii == '"' ? '”' : (char)(ascii + 65248);
        var bytes = Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback).GetBytes(new[] { glyph });
        if (bytes.Length != 2) throw new InvalidDataException("Missing double-byte font character.");
        // Slots run 188 per lead byte, for trail bytes 0x40 to 0xFC without 0x7F. Example: '!'
        // becomes U+FF01, bytes 0x81 0x49, giving 0*188+73-64 = 9, so its bitmap starts at byte
        // 900.
        var value = ((bytes[0] < 160 ? bytes[0] - 0x81 : bytes[0] - 0xC1) * 188) + bytes[1] - 64
            - (bytes[1] > 127 ? 1 : 0);
        if (value is < 0 or >= 7808) throw new InvalidDataException("Font character outside table.");
        return value;
    }

    internal static byte[,,] Decode(byte[] data) {
        if (data.Length != 780800) throw new InvalidDataException("Invalid 20-dot game font length.");
        var result = new byte[95, 20, 20];
        for (var code = 32; code <= 126; ++code) {
            var glyph = GlyphIndex((char)code) * 100;
            for (var y = 0; y < 20; ++y)
                for (var x = 0; x < 20; ++x)
                    // 2bpp texels are packed high bits first within each byte: x0 in bits 6-7.
                    result[code - 32, x, y] = (byte)((data[glyph + (y * 5) + (x >> 2)] >> (6 - (2 * (x & 3)))) & 3);
        }
        return result;
    }

    internal static string Ensure(string import, string game, string home) {
        var bytes = BitmapTypeface.Build(Decode(ReadAtlas(import, game)), FamilyName);
        var directory = Path.Combine(home, "game-fonts");
        var path = Path.Combine(directory, "dialogue-gothic-v2.ttf");
        Directory.CreateDirectory(directory);
        // The font is rebuilt on every call, but the file is written only when it is missing or
        // differs; writing to a unique temp file and then moving it keeps a partly written file
        // from replacing a good one.
        if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length
            || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, true);
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        return path;
    }
}
