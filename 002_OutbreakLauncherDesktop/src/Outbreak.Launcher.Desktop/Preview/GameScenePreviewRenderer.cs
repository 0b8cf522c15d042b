/*
 * Renders the preview scene in software and returns a BGRA image of the game window. Render clears
 * colour and depth, animates the scene and rasterises each triangle with perspective-correct
 * texture and light. It can then smooth edges, and Present resamples the frame into the output
 * size through a brightness and gamma curve. Meshes that share a position array are projected once
 * per frame. Mip chains are cached per texture until a different scene object arrives. The color,
 * smoothed and depth arrays are reused while the pixel count of the internal frame stays the same.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Outbreak.Launcher.Desktop;

/// <summary>
/// Software renderer of the graphics page's preview. It poses the scene at a time, draws it into the
/// game's 512×448 frame times the internal resolution with the chosen texture filter, anisotropy and
/// anti-aliasing, places that frame in the game's window by aspect, widescreen camera and screen fit,
/// applies the display filter, brightness and gamma, and returns the window scaled to the preview.
/// Its buffers are kept from frame to frame; one frame is rendered at a time.
/// </summary>
internal sealed class GameScenePreviewRenderer
{
    private const int NativeWidth = 512, NativeHeight = 448;
    /// <summary>
    /// The vertical field of view, 40 degrees in radians.
    /// </summary>
    private const float FieldOfView = 40f * MathF.PI / 180f;
    /// <summary>
    /// A fixed light direction. Only its angle to each normal matters.
    /// </summary>
    private static readonly Vector3 Light = Vector3.Normalize(new(-0.45f, 0.6f, 0.75f));

    private sealed record Level(int Width, int Height, byte[] Rgba);
    /// <summary>
    /// X and Y are pixel positions and Z is depth after the divide by w. U, V and Light are already
    /// multiplied by InverseW, so they interpolate linearly on screen and are divided back per
    /// pixel.
    /// </summary>
    private readonly record struct Vertex(float X, float Y, float Z, float InverseW, float U, float V, float Light);

    /// <summary>
    /// Keyed by object identity, so two equal-looking textures get separate mip chains.
    /// </summary>
    private readonly Dictionary<PreviewTexture, Level[]> levels = new(ReferenceEqualityComparer.Instance);
    private GamePreviewScene? lastScene;
    /// <summary>
    /// Pixels are packed as 0x00RRGGBB; see Pack and Unpack.
    /// </summary>
    private uint[] color = [], smoothed = [];
    private float[] depth = [];

    internal PreviewFrame Render(GamePreviewScene scene, PreviewRenderOptions options, double seconds, int width, int height,
        float yaw, float pitch, float zoom)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Only 2 and 4 are honoured and any other value gives 1. For example, 4 renders 2048×1792.
        int scale = options.InternalResolution is 2 or 4 ? options.InternalResolution : 1;
        int renderWidth = NativeWidth * scale, renderHeight = NativeHeight * scale;
        float aspect = Ratio(options.Aspect);
        // Mip chains belong to the previous scene's textures, so they are dropped when the scene
        // object changes.
        if (!ReferenceEquals(scene, lastScene))
        {
            levels.Clear();
            lastScene = scene;
        }
        Clear(renderWidth, renderHeight);
        scene.Animate(seconds);
        // The projection uses the chosen aspect only with widescreen on; otherwise 4:3. Present
        // uses the chosen aspect to place the frame in either case.
        Draw(scene, options, renderWidth, renderHeight, options.Widescreen ? aspect : 4f / 3f, yaw, pitch, zoom);
        if (options.AntiAliasing is "fxaa" or "smaa")
            Smooth(renderWidth, renderHeight, options.AntiAliasing == "smaa");
        return new(width, height, Present(options, renderWidth, renderHeight, aspect, width, height), renderWidth, renderHeight);
    }

    private static float Ratio(string aspect)
    {
        string[] parts = aspect.Split(':');
        return parts.Length == 2 && float.TryParse(parts[0], out float w) && float.TryParse(parts[1], out float h) && w > 0 && h > 0
            ? w / h : 4f / 3f;
    }

    // A dim backdrop, lighter at the top, and an empty depth buffer.
    private void Clear(int width, int height)
    {
        // New arrays are made only when the pixel count changes. Every pixel is refilled below, so
        // reused arrays hold nothing stale.
        if (color.Length != width * height)
        {
            color = new uint[width * height];
            smoothed = new uint[width * height];
            depth = new float[width * height];
        }
        for (int y = 0; y < height; y++)
        {
            // The colour moves linearly from the top colour in row 0 towards the bottom colour in
            // the last row.
            float t = y / (float)height;
            color.AsSpan(y * width, width).Fill(Pack(new Vector3(0.16f, 0.15f, 0.135f) * (1 - t) + new Vector3(0.05f, 0.047f, 0.043f) * t));
        }
        // Depth 1 is the far plane, so anything drawn passes the first depth test.
        depth.AsSpan().Fill(1);
    }

    private void Draw(GamePreviewScene scene, PreviewRenderOptions options, int width, int height, float projectionAspect,
        float yaw, float pitch, float zoom)
    {
        Vector3 center = (scene.Minimum + scene.Maximum) / 2;
        float radius = (scene.Maximum - scene.Minimum).Length() / 2;
        // An empty or broken bounding box falls back to a unit sphere at the origin.
        if (!float.IsFinite(radius) || radius <= 0)
            (center, radius) = (Vector3.Zero, 1);
        // This distance fits the bounding sphere into the vertical view with 5% margin, and zoom
        // divides it. For example, radius 1 gives 1 / sin 20° × 1.05 ≈ 3.07, and zoom 2 halves
        // that.
        float distance = radius / MathF.Sin(FieldOfView / 2) * 1.05f / Math.Clamp(zoom, 0.1f, 10f);
        // The model is moved to its centre, turned by yaw about Y, then tilted by pitch about X.
        Matrix4x4 world = Matrix4x4.CreateTranslation(-center) * Matrix4x4.CreateRotationY(yaw * MathF.PI / 180) *
            Matrix4x4.CreateRotationX(pitch * MathF.PI / 180);
        // The near plane at 1% of the radius and the far plane at distance plus twice the radius
        // enclose the whole sphere.
        Matrix4x4 camera = world * Matrix4x4.CreateTranslation(0, 0, -distance) *
            Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, projectionAspect, radius * 0.01f, distance + radius * 2);
        // Projections are cached per position array for this frame only, keyed by identity.
        Dictionary<Vector3[], Vertex?[]> projected = new(ReferenceEqualityComparer.Instance);
        foreach (PreviewMesh mesh in scene.Meshes)
        {
            if (!projected.TryGetValue(mesh.Positions, out Vertex?[]? vertices))
                projected[mesh.Positions] = vertices = Project(mesh, world, camera, width, height);
            // A texture index outside the scene's list draws the mesh untextured, in white.
            Level[]? texture = mesh.TextureIndex >= 0 && mesh.TextureIndex < scene.Textures.Count ? Levels(scene.Textures[mesh.TextureIndex]) : null;
            // Indices are read in threes and a leftover one or two are ignored. A triangle with
            // any culled vertex is skipped whole, without clipping.
            for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
                if (vertices[mesh.Indices[i]] is { } a && vertices[mesh.Indices[i + 1]] is { } b && vertices[mesh.Indices[i + 2]] is { } c)
                    Triangle(a, b, c, mesh, texture, options, width, height);
        }
    }

    // Screen position, depth and per-vertex light; null for vertices behind the near plane.
    private static Vertex?[] Project(PreviewMesh mesh, Matrix4x4 world, Matrix4x4 camera, int width, int height)
    {
        Vertex?[] result = new Vertex?[mesh.Positions.Length];
        for (int i = 0; i < result.Length; i++)
        {
            Vector4 clip = Vector4.Transform(new Vector4(mesh.Positions[i], 1), camera);
            // Vertices with w near zero, or nearer than the near plane (clip Z below 0), are
            // culled.
            if (clip.W <= 1e-6f || clip.Z < 0)
                continue;
            float inverse = 1 / clip.W;
            // Missing normals or texture coordinates fall back to +Z and (0, 0).
            Vector3 normal = i < mesh.Normals.Length ? Vector3.TransformNormal(mesh.Normals[i], world) : Vector3.UnitZ;
            Vector2 uv = i < mesh.TexCoords.Length ? mesh.TexCoords[i] : Vector2.Zero;
            // Ambient 0.38 plus 0.72 diffuse, so a fully lit face reaches 1.10 before Pack clamps
            // it.
            float light = 0.38f + 0.72f * MathF.Max(0, Vector3.Dot(Vector3.Normalize(normal), Light));
            // Maps normalised X and Y to pixels with Y flipped. For example, with width 512, x of
            // -1 gives pixel 0 and x of +1 gives 512.
            result[i] = new((clip.X * inverse + 1) * 0.5f * width, (1 - clip.Y * inverse) * 0.5f * height, clip.Z * inverse,
                inverse, uv.X * inverse, uv.Y * inverse, light * inverse);
        }
        return result;
    }

    private void Triangle(Vertex a, Vertex b, Vertex c, PreviewMesh mesh, Level[]? texture, PreviewRenderOptions options, int width, int height)
    {
        // Twice the signed screen area. Its sign is the winding, and both windings are drawn.
        float area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
        // Degenerate or non-finite triangles are skipped, since the gradients divide by this area.
        if (!float.IsFinite(area) || MathF.Abs(area) < 1e-8f)
            return;
        int left = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
        int right = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
        int top = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
        int bottom = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
        // Screen-space gradients of the attributes that are affine on screen (each divided by w).
        (float X, float Y) Gradient(float va, float vb, float vc) =>
            (((vb - va) * (c.Y - a.Y) - (vc - va) * (b.Y - a.Y)) / area, ((vc - va) * (b.X - a.X) - (vb - va) * (c.X - a.X)) / area);
        var (zx, zy) = Gradient(a.Z, b.Z, c.Z);
        var (qx, qy) = Gradient(a.InverseW, b.InverseW, c.InverseW);
        var (ux, uy) = Gradient(a.U, b.U, c.U);
        var (vx, vy) = Gradient(a.V, b.V, c.V);
        var (lx, ly) = Gradient(a.Light, b.Light, c.Light);
        // Multiplying each edge test by the sign makes it hold for either winding.
        float sign = MathF.Sign(area);
        ReadOnlySpan<(Vertex, Vertex)> edges = [(a, b), (b, c), (c, a)];
        for (int y = top; y <= bottom; y++)
        {
            // The row's pixel centres inside all three edges.
            float py = y + 0.5f, from = left + 0.5f, to = right + 0.5f;
            foreach (var (p, q) in edges)
            {
                // Each edge cuts the row's span at its crossing with this row and keeps the
                // triangle's side. A horizontal edge with the row outside it empties the span.
                float slope = sign * (q.Y - p.Y), offset = sign * ((q.X - p.X) * (py - p.Y) + (q.Y - p.Y) * p.X);
                if (slope > 0)
                    to = MathF.Min(to, offset / slope);
                else if (slope < 0)
                    from = MathF.Max(from, offset / slope);
                else if (offset < 0)
                    to = float.NegativeInfinity;
            }
            // Covers only pixels whose centres lie within the span.
            for (int x = Math.Max(left, (int)MathF.Ceiling(from - 0.5f)); x <= right && x + 0.5f <= to; x++)
            {
                float dx = x + 0.5f - a.X, dy = py - a.Y;
                float z = a.Z + zx * dx + zy * dy;
                int at = y * width + x;
                // Depth test: a pixel at equal or greater depth is kept as it is.
                if (z >= depth[at])
                    continue;
                // q is the interpolated 1/w. Dividing by it gives perspective-correct u, v and
                // light.
                float q = a.InverseW + qx * dx + qy * dy;
                float u = (a.U + ux * dx + uy * dy) / q, v = (a.V + vx * dx + vy * dy) / q;
                Vector4 texel = texture is null ? Vector4.One
                    : Sample(texture, u, v, (ux - u * qx) / q, (uy - u * qy) / q, (vx - v * qx) / q, (vy - v * qy) / q, options);
                // Texels with alpha under one half are discarded without writing depth, so
                // surfaces behind them still show.
                if (texel.W < 0.5f)
                    continue;
                depth[at] = z;
                color[at] = Pack(new Vector3(texel.X, texel.Y, texel.Z) * ((a.Light + lx * dx + ly * dy) / q));
            }
        }
    }

    /// <summary>
    /// Builds the chain down to 1×1 by averaging 2×2 blocks, with the last row and column repeated
    /// at the edge and the average rounded. For example, 64×32 gives 7 levels: 64×32, 32×16, 16×8,
    /// 8×4, 4×2, 2×1 and 1×1.
    /// </summary>
    private Level[] Levels(PreviewTexture texture)
    {
        if (levels.TryGetValue(texture, out Level[]? chain))
            return chain;
        List<Level> list = [new(texture.Width, texture.Height, texture.Rgba)];
        while (list[^1] is { } last && (last.Width > 1 || last.Height > 1))
        {
            int w = Math.Max(1, last.Width / 2), h = Math.Max(1, last.Height / 2);
            byte[] pixels = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int channel = 0; channel < 4; channel++)
                    {
                        int sum = 0;
                        for (int k = 0; k < 4; k++)
                            sum += last.Rgba[(Math.Min(y * 2 + k / 2, last.Height - 1) * last.Width + Math.Min(x * 2 + k % 2, last.Width - 1)) * 4 + channel];
                        pixels[(y * w + x) * 4 + channel] = (byte)((sum + 2) / 4);
                    }
            list.Add(new(w, h, pixels));
        }
        return levels[texture] = [.. list];
    }

    // Original filtering reads the nearest texel. Linear filtering reads the mip level that fits the
    // pixel's footprint, with up to Anisotropy bilinear taps along the footprint's long axis.
    private static Vector4 Sample(Level[] chain, float u, float v, float dudx, float dudy, float dvdx, float dvdy, PreviewRenderOptions options)
    {
        Level top = chain[0];
        if (!options.TextureLinear)
            return Texel(top, (int)MathF.Floor(u * top.Width), (int)MathF.Floor(v * top.Height));
        // The pixel's footprint in top-level texels, along screen x and along screen y.
        Vector2 alongX = new(dudx * top.Width, dvdx * top.Height), alongY = new(dudy * top.Width, dvdy * top.Height);
        Vector2 major = alongX.LengthSquared() >= alongY.LengthSquared() ? alongX : alongY;
        float longest = MathF.Max(major.Length(), 1e-6f), shortest = MathF.Max(MathF.Min(alongX.Length(), alongY.Length()), 1e-6f);
        // Taps match the footprint's elongation, rounded up and capped by Anisotropy. For example,
        // a footprint 8 by 2 texels with anisotropy 16 gives 4 taps, and lod is log2(8/4) = 1, so
        // level 1 is read.
        int taps = Math.Clamp((int)MathF.Ceiling(longest / shortest), 1, Math.Max(1, options.Anisotropy));
        float lod = MathF.Log2(longest / taps);
        // The level is rounded to the nearest one and clamped to the chain; a non-finite lod uses
        // level 0.
        Level level = chain[Math.Clamp((int)MathF.Round(float.IsFinite(lod) ? lod : 0), 0, chain.Length - 1)];
        Vector4 sum = Vector4.Zero;
        for (int tap = 0; tap < taps; tap++)
        {
            // The taps are spread evenly along the long axis around the pixel. With 4 taps the
            // offsets are -0.375, -0.125, 0.125 and 0.375.
            float offset = (tap + 0.5f) / taps - 0.5f;
            sum += Bilinear(level, u + offset * major.X / top.Width, v + offset * major.Y / top.Height);
        }
        return sum / taps;
    }

    private static Vector4 Bilinear(Level level, float u, float v)
    {
        // Texel centres lie at half-integer positions, hence the 0.5 shift before flooring.
        float x = u * level.Width - 0.5f, y = v * level.Height - 0.5f;
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        return Vector4.Lerp(Vector4.Lerp(Texel(level, x0, y0), Texel(level, x0 + 1, y0), fx),
            Vector4.Lerp(Texel(level, x0, y0 + 1), Texel(level, x0 + 1, y0 + 1), fx), fy);
    }

    /// <summary>
    /// Coordinates wrap around both ways, so textures repeat. For example, x = -1 on a width of 8
    /// reads column 7.
    /// </summary>
    private static Vector4 Texel(Level level, int x, int y)
    {
        x %= level.Width;
        y %= level.Height;
        int at = ((y < 0 ? y + level.Height : y) * level.Width + (x < 0 ? x + level.Width : x)) * 4;
        return new Vector4(level.Rgba[at], level.Rgba[at + 1], level.Rgba[at + 2], level.Rgba[at + 3]) / 255f;
    }

    // Edge smoothing of the finished frame. FXAA blends a pixel on a contrasting edge with both of
    // its neighbours across the edge; SMAA, with a higher threshold, only with the one it contrasts with most.
    private void Smooth(int width, int height, bool sharp)
    {
        Array.Copy(color, smoothed, color.Length);
        // FXAA takes the lower contrast threshold, so it touches more pixels than SMAA.
        float threshold = sharp ? 0.1f : 0.0625f;
        // Border pixels are skipped, since each test reads all four neighbours.
        for (int y = 1; y < height - 1; y++)
            for (int x = 1; x < width - 1; x++)
            {
                int at = y * width + x;
                float middle = Luma(color[at]), north = Luma(color[at - width]), south = Luma(color[at + width]);
                float west = Luma(color[at - 1]), east = Luma(color[at + 1]);
                float range = MathF.Max(middle, MathF.Max(MathF.Max(north, south), MathF.Max(west, east))) -
                    MathF.Min(middle, MathF.Min(MathF.Min(north, south), MathF.Min(west, east)));
                if (range < threshold)
                    continue;
                // A larger vertical second difference means a horizontal edge, so the pixel blends
                // with its north and south neighbours; otherwise with west and east.
                bool horizontal = MathF.Abs(north + south - 2 * middle) >= MathF.Abs(west + east - 2 * middle);
                int before = horizontal ? at - width : at - 1, after = horizontal ? at + width : at + 1;
                Vector3 self = Unpack(color[at]);
                Vector3 blended = !sharp ? (Unpack(color[before]) + Unpack(color[after])) / 2
                    : MathF.Abs(Luma(color[before]) - middle) >= MathF.Abs(Luma(color[after]) - middle) ? Unpack(color[before]) : Unpack(color[after]);
                smoothed[at] = Pack(Vector3.Lerp(self, blended, 0.5f));
            }
        (color, smoothed) = (smoothed, color);
    }

    // The window: the frame placed by screen fit and aspect, black elsewhere; the preview shows the
    // window covering (or, without CoverPreview, fitted into) its own size, averaging each pixel's footprint.
    private byte[] Present(PreviewRenderOptions options, int renderWidth, int renderHeight, float aspect, int width, int height)
    {
        double windowWidth = Math.Max(1, options.WindowWidth), windowHeight = Math.Max(1, options.WindowHeight);
        double pictureWidth, pictureHeight;
        // stretch fills the window. fill covers it keeping the aspect, which can crop. center fits
        // without scaling the frame above its own height. Any other value fits inside the window.
        // For example, with a 1920×1080 window at 4:3, the default gives 1440×1080 and fill gives
        // 1920×1440.
        switch (options.ScreenFit)
        {
            case "stretch":
                (pictureWidth, pictureHeight) = (windowWidth, windowHeight);
                break;
            case "fill":
                pictureWidth = Math.Max(windowWidth, windowHeight * aspect);
                pictureHeight = pictureWidth / aspect;
                break;
            case "center":
                pictureHeight = Math.Min(renderHeight, Math.Min(windowHeight, windowWidth / aspect));
                pictureWidth = pictureHeight * aspect;
                break;
            default:
                pictureWidth = Math.Min(windowWidth, windowHeight * aspect);
                pictureHeight = pictureWidth / aspect;
                break;
        }
        double pictureLeft = (windowWidth - pictureWidth) / 2, pictureTop = (windowHeight - pictureHeight) / 2;
        // The window-to-output scale. CoverPreview crops the window to fill the output; otherwise
        // the window is letterboxed.
        double scale = options.CoverPreview ? Math.Max(width / windowWidth, height / windowHeight) : Math.Min(width / windowWidth, height / windowHeight);
        double originX = (width - windowWidth * scale) / 2, originY = (height - windowHeight * scale) / 2;
        // The number of frame pixels per output pixel along the denser axis, rounded up and held
        // to 1..4. For example, a 2048-wide frame in a 1440-wide picture at scale 0.5 needs 3.
        int samples = Math.Clamp((int)Math.Ceiling(Math.Max(renderWidth / pictureWidth, renderHeight / pictureHeight) / scale), 1, 4);
        // Where each sample of each output column and row falls in the frame; -1 outside the picture or the window.
        float[] Positions(int count, double origin, double window, double start, double extent, int frame)
        {
            float[] result = new float[count * samples];
            for (int i = 0; i < result.Length; i++)
            {
                // The output index plus the sub-sample fraction is mapped into the window and then
                // across the picture. For example, with one sample, column 10 at origin 0 and
                // scale 1 is read at window x 10.5.
                double inWindow = (i / samples + (i % samples + 0.5) / samples - origin) / scale, along = (inWindow - start) / extent;
                result[i] = inWindow >= 0 && inWindow < window && along >= 0 && along < 1 ? (float)(along * frame) : -1;
            }
            return result;
        }
        float[] columns = Positions(width, originX, windowWidth, pictureLeft, pictureWidth, renderWidth);
        float[] rows = Positions(height, originY, windowHeight, pictureTop, pictureHeight, renderHeight);
        // Bilinear filtering applies only when each output pixel takes one sample.
        bool filtered = options.LinearFilter && samples == 1;
        byte[] curve = new byte[256];
        // Brightness is a percentage on the input, clamped to 1. A non-finite gamma counts as 1,
        // and gamma is held to 0.5..2. For example, brightness 100 and gamma 2 turn 64 into about
        // 128.
        for (int i = 0; i < 256; i++)
            curve[i] = (byte)Math.Round(255 * Math.Pow(Math.Clamp(i / 255.0 * options.Brightness / 100.0, 0, 1),
                1 / Math.Clamp(double.IsFinite(options.Gamma) ? options.Gamma : 1, 0.5, 2)));
        byte[] output = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int red = 0, green = 0, blue = 0;
                if (filtered)
                {
                    if (columns[x] >= 0 && rows[y] >= 0)
                    {
                        // The 0.5 shift makes the filter read between pixel centres.
                        Vector3 value = Filtered(columns[x] - 0.5f, rows[y] - 0.5f, renderWidth, renderHeight) * 255 + new Vector3(0.5f);
                        (red, green, blue) = ((int)value.X, (int)value.Y, (int)value.Z);
                    }
                }
                else
                {
                    // Display pixels smaller than frame pixels average the frame pixels they cover.
                    for (int sy = y * samples; sy < (y + 1) * samples; sy++)
                        for (int sx = x * samples; sx < (x + 1) * samples; sx++)
                            if (columns[sx] >= 0 && rows[sy] >= 0)
                            {
                                uint value = color[(int)rows[sy] * renderWidth + (int)columns[sx]];
                                red += (int)(value >> 16 & 255);
                                green += (int)(value >> 8 & 255);
                                blue += (int)(value & 255);
                            }
                    // Samples outside the picture add black to the average, so edge pixels of the
                    // picture darken in part.
                    int count = samples * samples;
                    (red, green, blue) = ((red + count / 2) / count, (green + count / 2) / count, (blue + count / 2) / count);
                }
                int at = (y * width + x) * 4;
                // Written in BGRA order, the layout GpuPreviewView copies into its Bgra8888
                // bitmap.
                output[at] = curve[Math.Min(blue, 255)];
                output[at + 1] = curve[Math.Min(green, 255)];
                output[at + 2] = curve[Math.Min(red, 255)];
                output[at + 3] = 255;
            }
        return output;
    }

    private Vector3 Filtered(float x, float y, int width, int height)
    {
        // Neighbour indices are clamped, so the last row and column repeat.
        int x0 = Math.Clamp((int)MathF.Floor(x), 0, width - 1), y0 = Math.Clamp((int)MathF.Floor(y), 0, height - 1);
        int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
        float fx = Math.Clamp(x - x0, 0, 1), fy = Math.Clamp(y - y0, 0, 1);
        return Vector3.Lerp(Vector3.Lerp(Unpack(color[y0 * width + x0]), Unpack(color[y0 * width + x1]), fx),
            Vector3.Lerp(Unpack(color[y1 * width + x0]), Unpack(color[y1 * width + x1]), fx), fy);
    }

    private static uint Pack(Vector3 rgb)
    {
        // Adding 0.5 before truncation rounds each channel to the nearest step.
        Vector3 c = Vector3.Clamp(rgb, Vector3.Zero, Vector3.One) * 255 + new Vector3(0.5f);
        return (uint)c.X << 16 | (uint)c.Y << 8 | (uint)c.Z;
    }

    private static Vector3 Unpack(uint value) => new Vector3(value >> 16 & 255, value >> 8 & 255, value & 255) / 255f;

    /// <summary>
    /// Weights are the Rec. 601 luma weights, giving 0 to 1.
    /// </summary>
    private static float Luma(uint value) => ((value >> 16 & 255) * 0.299f + (value >> 8 & 255) * 0.587f + (value & 255) * 0.114f) / 255f;
}
