/*
 * Turns the saved settings into one immutable set of graphics values: the fullscreen flag, output
 * size, GPU movie choice, and a map of REO_* environment variables held as strings. Numbers are
 * formatted with the invariant culture, so the text does not depend on the host locale.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
namespace Outbreak.Launcher;
/// <summary>Validated graphics-control values used by settings and both launch paths.</summary>
internal sealed record GraphicsOptions(
    bool Fullscreen,
    OutputSize Output,
    bool GpuMovies,
    bool? GpuMoviesChoice,
    IReadOnlyDictionary<string, string> Environment)
{
    /// <summary>
    /// Each call builds a fresh map with the same fixed set of keys. Switches become "1"/"0" or
    /// filter names.
    /// </summary>
    internal static GraphicsOptions From(Settings settings)
    {
        static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
        // Two decimals, invariant: a brightness of 120 becomes 120 / 100.0 = 1.2, written as
        // "1.20".
        static string Decimal(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
        // The same size feeds both the width/height entries and the Output member, so the two
        // cannot disagree.
        OutputSize output = DisplayOptions.Size(settings.WindowSize);
        // Brightness is clamped to 50–150 before scaling, so 200 yields "1.50". A non-finite gamma
        // falls back to 1.0, and a finite one is clamped to 0.5–2.0. GPU memory logging is on only
        // when the internal resolution is above 1.
        var values = new Dictionary<string, string>
        {
            ["REO_VIF1_ASYNC"] = settings.AsyncVif ? "1" : "0",
            ["REO_DISPLAY_ASPECT"] = settings.ResolvedAspect,
            ["REO_WIDESCREEN"] = settings.ResolvedWidescreen ? "1" : "0",
            ["REO_DISPLAY_FIT"] = settings.ResolvedFit,
            ["REO_VSYNC"] = settings.ResolvedVSync,
            ["REO_DISPLAY_FILTER"] = settings.LinearFilter ? "linear" : "nearest",
            ["REO_WINDOW_WIDTH"] = Number(output.Width),
            ["REO_WINDOW_HEIGHT"] = Number(output.Height),
            ["REO_TEXTURE_FILTER"] = settings.TextureLinear ? "linear" : "original",
            ["REO_INTERNAL_RESOLUTION"] = Number(settings.ResolvedInternalResolution),
            ["REO_PERFORMANCE_OVERLAY"] = settings.PerformanceOverlay ? "1" : "0",
            ["REO_GPU_MEMORY_LOG"] = settings.ResolvedInternalResolution > 1 ? "1" : "0",
            ["REO_TEXTURE_ANISOTROPY"] = Number(settings.ResolvedAnisotropy),
            ["REO_POST_AA"] = settings.ResolvedAntiAliasing,
            ["REO_BRIGHTNESS"] = Decimal(Math.Clamp(settings.Brightness, 50, 150) / 100.0),
            ["REO_GAMMA"] = Decimal(double.IsFinite(settings.Gamma) ? Math.Clamp(settings.Gamma, 0.5, 2.0) : 1.0),
        };
        return new(settings.Fullscreen, output, settings.GpuMovies, settings.GpuMoviesChoice, values);
    }
}
