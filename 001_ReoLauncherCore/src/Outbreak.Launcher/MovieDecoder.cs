using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Outbreak.Launcher;

// Whether the graphics card decodes the game's MPEG-2 movies, which card, and why not.
public sealed record MovieDecoderChoice(bool Gpu, string GpuName, string Reason)
{
    // A choice made in Graphics stands; otherwise movies go to a verified card while the setting allows it.
    public bool UseGpu(bool enabled, bool? explicitChoice) => explicitChoice ?? (enabled && Gpu);
}

public static class MovieDecoder
{
    /// <summary>
    /// Only a check that ran to the end is cached. A failed encode or a caught error is retried on
    /// the next call.
    /// </summary>
    static MovieDecoderChoice? known;

    // FFmpeg (bundled, or the system's: Debian's package ffmpeg) makes a short MPEG-2 clip and decodes it
    // through the platform's video API with the frames kept on the card; that only succeeds in hardware.
    public static async Task<MovieDecoderChoice> Choose(CancellationToken cancel)
    {
        if (known is not null) return known;
        // D3D11VA is used on Windows, VideoToolbox on macOS, and VA-API everywhere else.
        var api = OperatingSystem.IsWindows() ? "d3d11va" : OperatingSystem.IsMacOS() ? "videotoolbox" : "vaapi";
        var clip = Path.Combine(Path.GetTempPath(), "reo-movie-check-" + Guid.NewGuid().ToString("N") + ".m2v");
        try
        {
            var ffmpeg = PlatformServices.Ffmpeg();
            // Encodes a one-second 320x240 test pattern to decode in the next step.
            if ((await Run(ffmpeg, cancel, "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30:duration=1", "-c:v", "mpeg2video", "-y", clip)).Code != 0)
                return new(false, "", "Movie decoder check failed");
            var (code, log) = await Run(ffmpeg, cancel, "-v", "verbose", "-hwaccel", api, "-hwaccel_output_format", api, "-i", clip, "-f", "null", "-");
            // The card name comes from whichever of the two log forms matched. It can be found
            // even when decoding failed.
            var card = Regex.Match(log, @"Using device [0-9a-fA-F]{4}:[0-9a-fA-F]{4} \((.+?)\)\.?\r?$|VAAPI driver: (.+?)\.?\r?$", RegexOptions.Multiline);
            var name = card.Success ? (card.Groups[1].Success ? card.Groups[1].Value : card.Groups[2].Value) : "";
            return known = code == 0 ? new(true, name, "Hardware MPEG-2 decoder available") : new(false, name, "No hardware MPEG-2 decoder found");
        }
        catch (Exception error) when (error is IOException or Win32Exception) { return new(false, "", "Movie decoder check failed"); }
        finally { File.Delete(clip); }
    }

    static async Task<(int Code, string Log)> Run(string ffmpeg, CancellationToken cancel, params string[] arguments)
    {
        var start = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        // -nostdin keeps FFmpeg from waiting on console input.
        foreach (var argument in new[] { "-hide_banner", "-nostdin" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start FFmpeg.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The process is stopped after 20 seconds or when the caller cancels, whichever comes
        // first.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // Stderr is read to the end before waiting, so a full pipe cannot stall FFmpeg.
            var log = await process.StandardError.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token);
            return (process.ExitCode, log);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            // A cancel from the caller surfaces as OperationCanceledException. A timeout becomes
            // an IOException, which Choose turns into a failed check.
            cancel.ThrowIfCancellationRequested();
            throw new IOException("FFmpeg did not finish the movie decoder check.");
        }
    }
}
