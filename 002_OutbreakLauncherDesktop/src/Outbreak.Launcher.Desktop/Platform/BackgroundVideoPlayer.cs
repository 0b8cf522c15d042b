/*
 * Plays a looping list of clips across two surfaces, driven by media events. SetPlaylist and
 * Suspend stop both surfaces and start again; Start opens the next clip on the shown surface. When
 * a clip ends, the following one opens on the other surface. Once that clip opens, Opened raises
 * it above the old one and either fades it in or shows it at once, closing the old surface
 * afterwards. A shared generation counter lets Stop and later queues cancel a close that a pending
 * fade would make.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

/// <summary>
/// Plays a playlist of background clips on two video surfaces: the next clip opens on the hidden
/// surface and fades in over the current one once its first frame is shown, so clips follow each
/// other without a gap. Suspending closes both decoders.
/// </summary>
internal sealed class BackgroundVideoPlayer : IDisposable
{
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(600);
    private readonly VideoSurface[] surfaces;
    private readonly Action changed;
    private string key = "";
    private string[] clips = [];
    /// <summary>
    /// current is the index of the surface shown, and next is the index of the clip to open next.
    /// failures counts failures since the last successful open. generation changes on every queue
    /// and stop.
    /// </summary>
    private int current, next, failures, generation;
    /// <summary>
    /// Starts suspended, so nothing plays until Suspend(false) is called.
    /// </summary>
    private bool suspended = true, held, disposed;

    public BackgroundVideoPlayer(VideoSurface first, VideoSurface second, Action onChanged)
    {
        surfaces = [first, second];
        changed = onChanged;
        foreach (VideoSurface surface in surfaces)
        {
            surface.Opacity = 0;
            surface.MediaOpened += (_, _) => Opened(surface);
            surface.MediaEnded += (_, _) => Ended(surface);
            surface.MediaFailed += (_, message) => Failed(surface, message);
        }
    }

    public bool HasVideo => !suspended && surfaces[current].HasVideo;
    public string? LastError { get; private set; }

    public void SetPlaylist(string playlist, string[] files)
    {
        // The same playlist key with the same files is ignored, so playback is not restarted.
        if (disposed || (playlist == key && files.SequenceEqual(clips)))
            return;
        key = playlist;
        clips = files;
        next = 0;
        failures = 0;
        LastError = null;
        Stop();
        Start();
        changed();
    }

    public void Suspend(bool value)
    {
        if (disposed || suspended == value)
            return;
        suspended = value;
        if (value)
            Stop();
        else
            Start();
        changed();
    }

    // Held during window moves and sizes: frames stop, the decoders stay open.
    public void Hold(bool value)
    {
        held = value;
        // Only surfaces with media open are paused or resumed.
        foreach (VideoSurface surface in surfaces.Where(surface => surface.MediaPath is not null))
            if (value)
                surface.Pause();
            else
                surface.Play();
    }

    public void Dispose()
    {
        disposed = true;
        Stop();
    }

    // Opens the next clip when nothing is playing.
    private void Start()
    {
        // Does nothing while any surface still has media, so it cannot open a second clip beside
        // one that is playing.
        if (suspended || disposed || clips.Length == 0 || surfaces.Any(surface => surface.MediaPath is not null))
            return;
        Queue(current);
    }

    private void Queue(int index)
    {
        VideoSurface surface = surfaces[index];
        // Bumping generation stops an earlier fade's completion from closing a surface that is now
        // in use.
        generation++;
        Show(surface, 0);
        surface.Open(clips[next]);
        // The clip index wraps around; with three clips the order is 0, 1, 2, 0 and so on.
        next = (next + 1) % clips.Length;
        if (!held)
            surface.Play();
    }

    private void Stop()
    {
        generation++;
        foreach (VideoSurface surface in surfaces)
        {
            surface.Close();
            Show(surface, 0);
        }
    }

    private static void Show(VideoSurface surface, double opacity)
    {
        surface.StopAnimation(Visual.OpacityProperty);
        surface.Opacity = opacity;
    }

    private void Opened(VideoSurface surface)
    {
        int index = Array.IndexOf(surfaces, surface);
        VideoSurface previous = surfaces[current];
        failures = 0;
        current = index;
        surface.ZIndex = 1;
        previous.ZIndex = 0;
        // There is no fade when the same surface reopened, when the previous surface has no
        // picture, or when client-area animation is off. The new surface is then shown at full
        // opacity straight away.
        if (ReferenceEquals(previous, surface) || !previous.HasVideo || !SystemParameters.ClientAreaAnimation)
        {
            Show(surface, 1);
            if (!ReferenceEquals(previous, surface))
                previous.Close();
        }
        else
        {
            // If Stop or another Queue runs before the fade ends, generation no longer matches and
            // the previous surface is left open.
            int fading = generation;
            surface.Animate(Visual.OpacityProperty, 0, 1, Fade, completed: () =>
            {
                if (generation == fading)
                    previous.Close();
            });
        }
        changed();
    }

    private void Ended(VideoSurface surface)
    {
        if (suspended || disposed || surfaces[current] != surface)
            return;
        // The last frame stays up until the following clip shows its first one.
        Queue(1 - current);
    }

    private void Failed(VideoSurface surface, string message)
    {
        LastError = message;
        surface.Close();
        Show(surface, 0);
        // On a failure, the next clip is tried on the same surface until the count of failures in
        // a row reaches the number of clips. With three clips, playback stops at the third
        // failure.
        if (!suspended && !disposed && ++failures < clips.Length)
            Queue(Array.IndexOf(surfaces, surface));
        changed();
    }
}
