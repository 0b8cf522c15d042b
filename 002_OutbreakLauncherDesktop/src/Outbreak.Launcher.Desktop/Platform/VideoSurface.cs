/*
 * Open and the Position setter both go through Restart. Restart cancels the running decode, kills
 * its process, bumps a generation counter and starts Decode as a background task. Decode launches
 * ffmpeg and reads its stderr on a separate task to learn the frame size, rate and duration. It
 * then reads fixed-size frames from stdout, holds each one until the clock reaches it and the
 * surface is playing, and hands it to Present on the UI thread. The generation number captured by
 * each run lets Present and the final notifications ignore runs that have been superseded, and
 * processGate guards the process field, which the UI and decode threads both change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Outbreak.Launcher.Desktop;

/// <summary>
/// Plays a video file. FFmpeg decodes it into raw BGRA frames, which are paced against
/// a clock and copied into a bitmap owned by this control.
/// </summary>
public sealed partial class VideoSurface : Control, IDisposable
{
    /// <summary>
    /// Defaults to UniformToFill, so the video covers the control and is cropped in Render.
    /// </summary>
    public static readonly StyledProperty<Stretch> StretchProperty =
        AvaloniaProperty.Register<VideoSurface, Stretch>(nameof(Stretch), Stretch.UniformToFill);

    public Stretch Stretch { get => GetValue(StretchProperty); set => SetValue(StretchProperty, value); }

    public event EventHandler? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<string>? MediaFailed;

    /// <summary>
    /// Holds the task of the most recent Decode run; each Restart replaces it.
    /// </summary>
    internal Task DecodeCompletion { get; private set; } = Task.CompletedTask;

    private readonly object processGate = new();
    private readonly Stopwatch clock = new();
    private WriteableBitmap? bitmap;
    private CancellationTokenSource? decode;
    private Process? process;
    private bool opened, playing;
    /// <summary>
    /// Incremented by Close and Restart; each run captures its own value and compares it with this
    /// field before touching the bitmap or raising events.
    /// </summary>
    private int generation;
    /// <summary>
    /// start is the seek offset passed to ffmpeg, and shownFrames counts frames presented since
    /// that offset.
    /// </summary>
    private TimeSpan start;
    private double frameRate = 30;
    private long shownFrames;
    /// <summary>
    /// Completed while playing and replaced by Pause, so the decode loop awaits it whenever it must
    /// wait for playback.
    /// </summary>
    private TaskCompletionSource resume = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string? MediaPath { get; private set; }
    public bool HasVideo => opened && bitmap is not null;
    public TimeSpan? NaturalDuration { get; private set; }

    internal bool HasDecoder
    {
        // Locked because the decode thread sets and clears the process field through StartDecoder
        // and ReleaseDecoder.
        get { lock (processGate) return process is not null; }
    }

    public TimeSpan Position
    {
        // For example, a start of 10 s with 60 frames shown at 30 fps gives 12 s. frameRate is
        // taken from the clip when its first frame is presented.
        get => start + TimeSpan.FromSeconds(shownFrames / frameRate);
        set
        {
            if (MediaPath is null)
                return;
            // Negative values clamp to zero. The decoder restarts at the new offset only once the
            // clip has opened.
            start = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            shownFrames = 0;
            if (opened)
                Restart();
        }
    }

    public void Open(string path)
    {
        // Close kills the previous decoder, frees its bitmap and advances the generation before
        // the new path is stored. Open does not start playback; the first frame, and so
        // MediaOpened, waits for Play.
        Close();
        MediaPath = path;
        start = TimeSpan.Zero;
        Restart();
    }

    public void Play()
    {
        if (MediaPath is null)
            return;
        playing = true;
        // Starting the clock resumes from its elapsed time, and completing resume wakes a decode
        // loop that is waiting on it.
        clock.Start();
        resume.TrySetResult();
    }

    public void Pause()
    {
        playing = false;
        clock.Stop();
        // Only a completed source is replaced, so a loop already waiting on an uncompleted one
        // keeps waiting on that same instance.
        if (resume.Task.IsCompleted)
            resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Close()
    {
        // Advancing the generation first makes any Present call or final notification still in
        // flight from the old run do nothing.
        generation++;
        decode?.Cancel();
        decode?.Dispose();
        decode = null;
        Kill();
        MediaPath = null;
        NaturalDuration = null;
        opened = false;
        playing = false;
        clock.Reset();
        shownFrames = 0;
        resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Bitmap? old = bitmap;
        bitmap = null;
        // The field is cleared before disposal so that Render never draws a disposed bitmap.
        old?.Dispose();
        InvalidateVisual();
    }

    public void Dispose() => Close();

    private void Kill()
    {
        lock (processGate)
        {
            Process? child = process;
            process = null;
            if (child is not null)
                StopDecoder(child);
        }
    }

    private static void StopDecoder(Process child)
    {
        try
        {
            // Killing the whole tree also stops any processes ffmpeg started.
            if (!child.HasExited)
                child.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.ComponentModel.Win32Exception or COMException)
        {
            // The decoder may have finished first; there is nothing left to stop.
        }
    }

    private Process StartDecoder(ProcessStartInfo info, CancellationToken token)
    {
        lock (processGate)
        {
            // Checking the token inside the lock means a cancelled run never stores a process that
            // Kill has already passed by. Kill takes this same lock, so either it sees and stops
            // the new process, or this call throws.
            token.ThrowIfCancellationRequested();
            Process child = Process.Start(info) ??
                throw new IOException("Could not start the background-video decoder.");
            process = child;
            return child;
        }
    }

    private void ReleaseDecoder(Process child)
    {
        lock (processGate)
        {
            // A newer run may already have stored its own process, so the field is cleared only if
            // it still holds this child.
            if (ReferenceEquals(process, child))
                process = null;
            StopDecoder(child);
            child.Dispose();
        }
    }

    private void Restart()
    {
        // The old token is cancelled before its process is killed, so the old loop ends through
        // cancellation, raises no event, and cannot fail on the closed pipe.
        decode?.Cancel();
        decode?.Dispose();
        Kill();
        decode = new();
        clock.Reset();
        if (playing)
            clock.Start();
        // The path, offset and token are copied to locals so that Decode is unaffected by later
        // changes to the fields.
        string clip = MediaPath!;
        TimeSpan offset = start;
        CancellationToken token = decode.Token;
        int run = ++generation;
        DecodeCompletion = Decode(clip, offset, run, token);
    }

    /// <summary>
    /// Matches ffmpeg's duration line; for example "Duration: 00:01:30.50" gives 90.5 s.
    /// </summary>
    [GeneratedRegex(@"Duration: (\d+):(\d\d):(\d\d(?:\.\d+)?)")]
    private static partial Regex DurationPattern();

    /// <summary>
    /// Takes the first WxH pair of two to five digits after "Video:" as the frame size.
    /// </summary>
    [GeneratedRegex(@"Video: .*?, (\d{2,5})x(\d{2,5})")]
    private static partial Regex SizePattern();

    /// <summary>
    /// Takes the number before " fps", such as 29.97.
    /// </summary>
    [GeneratedRegex(@"([\d.]+) fps")]
    private static partial Regex RatePattern();

    private async Task Decode(string clip, TimeSpan offset, int run, CancellationToken token)
    {
        string? failure = null;
        bool ended = false;
        Process? child = null;
        try
        {
            // The string from PrepareFfmpeg is used as the program to start.
            ProcessStartInfo info = new(await PlatformServices.PrepareFfmpeg(token))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            List<string> arguments = ["-hide_banner", "-loglevel", "info", "-nostdin"];
            // Placing -ss before -i seeks on the input; the format "0.###" turns 12.3456 s into
            // "12.346".
            if (offset > TimeSpan.Zero)
                arguments.AddRange(["-ss", offset.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)]);
            // Drops the audio, subtitle and data streams and writes raw BGRA frames to stdout.
            arguments.AddRange(["-i", clip, "-an", "-sn", "-dn",
                "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1"]);
            foreach (string argument in arguments)
                info.ArgumentList.Add(argument);
            child = StartDecoder(info, token);

            TaskCompletionSource<(int Width, int Height, TimeSpan? Duration, double Rate)> header = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Stderr is drained concurrently, both to read the stream header and so that a full
            // pipe never stalls ffmpeg. Lines are appended while the log is under 4096 characters,
            // so the log can slightly exceed that.
            Task<string> errors = Task.Run(async () =>
            {
                StringBuilder log = new();
                TimeSpan? duration = null;
                while (await child.StandardError.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                {
                    if (log.Length < 4096)
                        log.AppendLine(line);
                    Match match = DurationPattern().Match(line);
                    // The header uses whatever duration was seen before the first usable Video
                    // line; a Duration line that comes later is not used.
                    if (match is { Success: true })
                        duration = TimeSpan.FromHours(int.Parse(match.Groups[1].Value)) +
                            TimeSpan.FromMinutes(int.Parse(match.Groups[2].Value)) +
                            TimeSpan.FromSeconds(double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
                    if (!line.Contains("Video:"))
                        continue;
                    match = SizePattern().Match(line);
                    if (match is not { Success: true })
                        continue;
                    // Falls back to 30 fps when no rate is found or the parsed rate is 1 or less.
                    double rate = 30;
                    Match rateMatch = RatePattern().Match(line);
                    if (rateMatch is { Success: true } &&
                        double.TryParse(rateMatch.Groups[1].Value, CultureInfo.InvariantCulture, out double parsed) &&
                        parsed > 1)
                        rate = parsed;
                    // TrySetResult keeps only the first matching video stream; later matches have
                    // no effect.
                    header.TrySetResult((int.Parse(match.Groups[1].Value),
                        int.Parse(match.Groups[2].Value), duration, rate));
                }
                // When stderr ends without a usable Video line, the header fails with the
                // collected log as its message. This has no effect if the header was already set.
                header.TrySetException(new IOException(log.ToString().Trim()));
                return log.ToString();
            }, token);

            (int width, int height, TimeSpan? clipDuration, double clipRate) = await
                header.Task.WaitAsync(token).ConfigureAwait(false);
            // One frame is width × height × 4 bytes; for example 1920×1080 needs 8,294,400 bytes.
            byte[] frame = new byte[width * height * 4];
            Stream output = child.StandardOutput.BaseStream;
            long index = 0;
            while (!token.IsCancellationRequested)
            {
                int count = 0;
                // Reads from a pipe may return partial chunks, so reading continues until one
                // whole frame is buffered or the stream ends.
                while (count < frame.Length)
                {
                    int n = await output.ReadAsync(frame.AsMemory(count), token).ConfigureAwait(false);
                    if (n == 0)
                        break;
                    count += n;
                }
                // A short read means end of stream. Trailing partial bytes are discarded, and the
                // clip counts as ended only if at least one full frame came before.
                if (count < frame.Length)
                {
                    ended = index > 0;
                    break;
                }
                // Frame index n is due at n / clipRate seconds on the clock; for example frame 90
                // at 30 fps is due at 3.0 s. Waits are capped at 50 ms so that a pause or
                // cancellation is noticed quickly.
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (!playing)
                    {
                        await resume.Task.WaitAsync(token).ConfigureAwait(false);
                        continue;
                    }
                    double due = index / clipRate;
                    double now = clock.Elapsed.TotalSeconds;
                    if (due > now)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(due - now, 0.05)), token)
                            .ConfigureAwait(false);
                        continue;
                    }
                    if (!playing)
                        continue;
                    break;
                }
                long shown = ++index;
                // The UI thread receives its own copy because the buffer is reused for the next
                // read.
                byte[] copy = frame.ToArray();
                // Present returns false while paused; the same frame is retried after resume
                // completes.
                while (!await Dispatcher.UIThread.InvokeAsync(() =>
                        Present(copy, width, height, shown, run, clipDuration, clipRate),
                        DispatcherPriority.Render))
                {
                    await resume.Task.WaitAsync(token).ConfigureAwait(false);
                }
            }
            // Reached when the stream produced no whole frame. The exit code and the stderr log
            // decide the message, with a fixed text when the log is empty.
            if (!ended && !token.IsCancellationRequested)
            {
                await child.WaitForExitAsync(token).ConfigureAwait(false);
                if (child.ExitCode != 0 || index == 0)
                    failure = (await errors.ConfigureAwait(false)).Trim();
                if (failure is { Length: 0 })
                    failure = "The background clip has no playable video.";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation means this run was superseded or closed, so no event is raised.
            return;
        }
        catch (Exception exception) when (exception is IOException or
            System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            failure = exception.Message;
        }
        finally
        {
            // The decoder is released on every exit path, including cancellation.
            if (child is not null)
                ReleaseDecoder(child);
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A newer source supersedes this one; its late “ended/failed” notification
            // must never fire handlers belonging to the new video.
            if (run != generation)
                return;
            if (failure is not null)
                MediaFailed?.Invoke(this, failure);
            else if (ended)
                MediaEnded?.Invoke(this, EventArgs.Empty);
        });
    }

    private bool Present(byte[] frame, int width, int height, long index, int run,
        TimeSpan? duration, double rate)
    {
        // A frame from a superseded run is dropped but reported as handled, so that run does not
        // wait on resume.
        if (run != generation)
            return true;
        if (!playing)
            return false;
        // The bitmap is recreated whenever the frame size changes.
        if (bitmap is null || bitmap.PixelSize.Width != width || bitmap.PixelSize.Height != height)
        {
            bitmap?.Dispose();
            bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }
        using (ILockedFramebuffer fb = bitmap.Lock())
        {
            // Rows are copied one at a time because the framebuffer's RowBytes may be larger than
            // width * 4.
            for (int y = 0; y < height; y++)
                Marshal.Copy(frame, y * width * 4, fb.Address + y * fb.RowBytes, width * 4);
        }
        shownFrames = index;
        InvalidateVisual();
        // Duration and rate are taken, and MediaOpened raised, on the first presented frame after
        // each Open.
        if (!opened)
        {
            NaturalDuration = duration;
            frameRate = rate;
            opened = true;
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    public override void Render(DrawingContext context)
    {
        if (bitmap is null)
            return;
        Rect source = new(bitmap.Size);
        Rect bounds = new(Bounds.Size);
        // For example, 1920×1080 into 800×600 with UniformToFill scales by 0.5556 to about
        // 1067×600, centred at x ≈ -133. The clip to the bounds crops the overflow.
        Size size = Stretch.CalculateSize(bounds.Size, source.Size);
        Rect target = new(bounds.Center.X - size.Width / 2, bounds.Center.Y - size.Height / 2,
            size.Width, size.Height);
        using DrawingContext.PushedState clip = context.PushClip(bounds);
        context.DrawImage(bitmap, source, target);
    }
}
