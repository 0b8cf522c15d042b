/*
 * Loads game artwork from disk and turns it into Avalonia images for display. The case and disc
 * lookups build candidate file stems from the disc identity and try them in a fixed order across
 * the two artwork folders. Each returns the first image that decodes. A wide wrap image is cut
 * into front, back and spine, using either a JSON layout beside it or default proportions. Load is
 * the guarded decoder that every lookup goes through, and the remaining helpers post-process
 * images that are already loaded.
 */
namespace Outbreak.Launcher.Desktop.Controls;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

static class ArtworkLoader {
    internal static Case? LoadCase(int edition, string iso) {
        var identity = GameArtwork.DiscIdentity(edition, iso);
        // Stems run from most to least specific: serial, then edition with region, edition alone,
        // and edition with ntsc-u. Distinct drops repeats, such as when the region is already
        // ntsc-u.
        var names = new[] { identity.Serial, $"file{edition}-{identity.Region}", $"file{edition}", $"file{edition}-ntsc-u" }.Distinct();
        var folders = new[] { GameArtwork.Folder, GameArtwork.DownloadFolder };
        foreach (var stem in names)
        {
            foreach (var folder in folders)
            {
                foreach (var extension in new[] { ".jpg", ".png" })
                {
                    var path = Path.Combine(folder, stem + "-wrap" + extension);
                    // The wrap is decoded at full size (width 0) so that crop rectangles use the
                    // wrap's own pixel coordinates.
                    using var decoded = Load(path, 0);
                    if (decoded is null) continue;
                    var width = decoded.PixelSize.Width;
                    var height = decoded.PixelSize.Height;
                    // Only landscape images count as wraps, so a portrait or square file falls
                    // through to the next extension.
                    if (width <= height) continue;

                    var jsonPath = Path.ChangeExtension(path, ".json");
                    Layout layout;
                    if (File.Exists(jsonPath))
                        layout = JsonSerializer.Deserialize<Layout>(File.ReadAllText(jsonPath),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                    else
                    {
                        // Without a JSON layout, the spine is 14/284 of the width and the rest is
                        // split evenly, with the back on the left and the front on the right. For
                        // example, width 2840 gives a spine of 140 and sides of 1350: back
                        // 0..1350, spine 1350..1490, front 1490..2840.
                        var spineWidth = (int)Math.Round(width * 14d / 284d);
                        var side = (width - spineWidth) / 2;
                        layout = new(
                            [side + spineWidth, 0, width - side - spineWidth, height],
                            [0, 0, side, height], [side, 0, spineWidth, height]);
                    }

                    // A rectangle is x, y, width, height. It must be non-negative and non-empty
                    // and must fit inside the image, and long arithmetic keeps x plus width from
                    // overflowing int.
                    bool Valid(int[]? rect) => rect is { Length: 4 } && rect.All(v => v >= 0)
                        && rect[2] > 0 && rect[3] > 0 && rect[0] + (long)rect[2] <= width && rect[1] + (long)rect[3] <= height;
                    // If any of the three rectangles fails, this wrap is skipped and the search
                    // moves on.
                    if (layout is not null && Valid(layout.Front) && Valid(layout.Back) && Valid(layout.Spine))
                        return new(
                            CropPixels(decoded, new(layout.Front![0], layout.Front[1], layout.Front[2], layout.Front[3])),
                            CropPixels(decoded, new(layout.Back![0], layout.Back[1], layout.Back[2], layout.Back[3])),
                            CropPixels(decoded, new(layout.Spine![0], layout.Spine[1], layout.Spine[2], layout.Spine[3])));
                }

                // A separate cover is tried only after both wrap extensions have failed in this
                // folder, and it is decoded to width 1200.
                var bitmap = Load(Path.Combine(folder, stem + "-cover.jpg")) ?? Load(Path.Combine(folder, stem + "-cover.png"));
                // Back and spine may be null here, since Named searches both folders for the same
                // stem.
                if (bitmap is not null) return new(bitmap, Named("back"), Named("spine"));

                // Spine images keep full size while the others are capped at width 1200. Because
                // Select is lazy, FirstOrDefault stops after the first successful load.
                IImage? Named(string name) => folders
                    .SelectMany(f => new[] { Path.Combine(f, $"{stem}-{name}.jpg"), Path.Combine(f, $"{stem}-{name}.png") })
                    .Select(file => Load(file, name == "spine" ? 0 : 1200))
                    .FirstOrDefault(candidate => candidate is not null);
            }
        }

        return null;
    }

    internal static Bitmap? LoadDisc(int edition, string iso)
    {
        var identity = GameArtwork.DiscIdentity(edition, iso);
        var names = new[] { identity.Serial, $"file{edition}-{identity.Region}", $"file{edition}", $"file{edition}-ntsc-u" }.Distinct();
        // The folder loop is outermost here, unlike in LoadCase, so any stem in the main folder
        // wins over the download folder, and png is tried before jpg.
        foreach (var folder in new[] { GameArtwork.Folder, GameArtwork.DownloadFolder })
        foreach (var stem in names)
        foreach (var extension in new[] { ".png", ".jpg" })
        {
            var disc = Load(Path.Combine(folder, stem + "-disc" + extension), 0);
            if (disc is not null) return disc;
        }
        return null;
    }

    internal static Bitmap? LoadVerifiedDownloadedDisc(int edition)
    {
        // SingleOrDefault throws if more than one download entry has this name.
        var expected = GameArtwork.Downloads.SingleOrDefault(item => item.Name == $"file{edition}-ntsc-u-disc.png");
        // The file is loaded only when DownloadCurrent accepts it, and null is returned otherwise.
        return expected is not null && GameArtwork.DownloadCurrent(GameArtwork.DownloadFolder, expected)
            ? Load(Path.Combine(GameArtwork.DownloadFolder, expected.Name), 0)
            : null;
    }

    // Crops without scaling and preserves PNG transparency.
    private static Bitmap CropPixels(Bitmap source, PixelRect rect)
    {
        // The buffer length passed below is the target stride times the row count, which lets
        // CopyPixels fill the locked memory row by row.
        var target = new WriteableBitmap(rect.Size, new(96, 96), source.Format ?? PixelFormat.Bgra8888, source.AlphaFormat ?? AlphaFormat.Premul);
        using (var buffer = target.Lock())
            source.CopyPixels(rect, buffer.Address, buffer.RowBytes * rect.Height, buffer.RowBytes);
        return target;
    }

    internal static Bitmap? Load(string path, int decodeWidth = 1200) {
        try {
            // Missing files and files over 32 MiB return null, and IO, argument or
            // unsupported-format errors while decoding also return null, so callers only need to
            // test for null.
            if (!File.Exists(path) || new FileInfo(path).Length > 32L * 1024 * 1024) return null;
            using var stream = File.OpenRead(path);
            // A positive decodeWidth downscales during decoding, while 0 keeps the native size.
            return decodeWidth > 0
                ? Bitmap.DecodeToWidth(stream, decodeWidth, BitmapInterpolationMode.HighQuality)
                : new Bitmap(stream);
        }
        catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException) { return null; }
    }

    // Scales to at most 512 pixels high and reduces each colour channel to five bits with a 4x4
    // ordered dither; images that are not available are turned grey.
    internal static IImage Ps2Texture(IImage image, bool available) {
        // The scale never exceeds 1, so small images are not enlarged; for example, 1000x2048
        // becomes 250x512.
        var scale = Math.Min(1d, 512d / image.Size.Height);
        var width = Math.Max(1, (int)Math.Round(image.Size.Width * scale));
        var height = Math.Max(1, (int)Math.Round(image.Size.Height * scale));
        using var rendered = new RenderTargetBitmap(new(width, height), new(96, 96));
        using (var context = rendered.CreateDrawingContext()) context.DrawImage(image, new(0, 0, width, height));
        var texture = new WriteableBitmap(new(width, height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = texture.Lock())
        {
            rendered.CopyPixels(buffer);
            var bytes = new byte[buffer.RowBytes * height];
            Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
            int[] pattern = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
            {
                var offset = y * buffer.RowBytes + x * 4;
                // The 0..15 threshold is halved to 0..7, which stays below the step of 8 between
                // five-bit levels.
                var add = pattern[(y & 3) * 4 + (x & 3)] >> 1;
                for (var channel = 0; channel < 3; channel++)
                {
                    // Masking with 0xF8 keeps the top five bits, and OR-ing value>>5 refills the
                    // low bits so that 0xF8 maps to 0xFF. For example, 200 plus 3 is 203, which
                    // masks to 200 and becomes 206.
                    var value = Math.Clamp(bytes[offset + channel] + add, 0, 255) & 0xF8;
                    bytes[offset + channel] = (byte)(value | (value >> 5));
                }
                if (!available)
                {
                    // Bytes are stored in B, G, R order, so offset+2 is red, and the weights are
                    // Rec. 601 luma. Alpha is left unchanged.
                    var gray = (byte)Math.Clamp(Math.Round(bytes[offset + 2] * 0.299 + bytes[offset + 1] * 0.587 + bytes[offset] * 0.114), 0d, 255d);
                    bytes[offset] = bytes[offset + 1] = bytes[offset + 2] = gray;
                }
            }
            Marshal.Copy(bytes, 0, buffer.Address, bytes.Length);
        }
        return texture;
    }

    internal static IImage Backdrop(IImage image) {
        var width = image.Size.Width;
        var height = image.Size.Height;
        // The middle 72% of the height is kept after skipping the top 14%; for example, height
        // 1000 keeps rows 140..860.
        var top = (int)(height * 0.14);
        var cropHeight = Math.Max(1, (int)(height * 0.72));
        var crop = new RenderTargetBitmap(new(Math.Max(1, (int)width), cropHeight), new(96, 96));
        using (var context = crop.CreateDrawingContext())
            context.DrawImage(image, new Rect(0, top, width, cropHeight), new Rect(0, 0, width, cropHeight));
        return crop;
    }

    internal static WriteableBitmap FromBgra(byte[] bytes, int width, int height) {
        // The input must be tightly packed, unpremultiplied BGRA with width*4 bytes per row. It is
        // copied row by row because the destination stride can be larger.
        var result = new WriteableBitmap(new(width, height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var buffer = result.Lock();
        for (int row = 0; row < height; row++)
            Marshal.Copy(bytes, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
        return result;
    }

    /// <summary>
    /// Any of the three parts may be null when it is not found.
    /// </summary>
    internal sealed record Case(IImage? Front, IImage? Back, IImage? Spine);
    /// <summary>
    /// Each array is x, y, width, height in wrap pixels and is read from the JSON beside the wrap
    /// with case-insensitive names.
    /// </summary>
    private sealed record Layout(int[]? Front, int[]? Back, int[]? Spine);
}
