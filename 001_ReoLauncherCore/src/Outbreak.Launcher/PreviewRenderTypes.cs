/*
 * Declares immutable records for preview rendering: the settings passed in, a rendered frame with
 * its pixel buffer and sizes, and a time value for each stage.
 */
namespace Outbreak.Launcher;

/// <summary>
/// Window size defaults to 1280 by 720, and cover preview is off, when callers leave them out.
/// </summary>
internal sealed record PreviewRenderOptions(
    int InternalResolution,
    bool TextureLinear,
    int Anisotropy,
    string AntiAliasing,
    string Aspect,
    bool Widescreen,
    string ScreenFit,
    bool LinearFilter,
    int Brightness,
    double Gamma,
    int WindowWidth = 1280,
    int WindowHeight = 720,
    bool CoverPreview = false);

/// <summary>
/// Equality between two frames compares the Bgra arrays by reference, not by their bytes.
/// </summary>
internal sealed record PreviewFrame(int Width, int Height, byte[] Bgra, int RenderWidth, int RenderHeight);

internal sealed record PreviewRenderTimings(
    double Background,
    double Animation,
    double Geometry,
    double Antialiasing,
    double Presentation);
