/*
 * Runs the launcher's background artwork download and its updater check-and-install flow, which
 * can be cancelled, and shows the result of an earlier update passed on the command line. It also
 * sizes the window and remembers its size and state, and runs a self-check of the movie-decoder
 * settings. The artworkDownloading and updating flags both feed RefreshArtworkActivity, so the
 * artwork indicator yields to import, host-setup and update activity. Heavy work runs in Task.Run,
 * while Progress<T> posts reports to the context where it was constructed, and each report checks
 * IsLoaded before touching controls. InitializeWindowLayout must run before the window opens,
 * because it attaches the Opened, PropertyChanged, Closing and Closed handlers that turn the saved
 * outer size into a client size and later save it back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    async Task DownloadArtworkAsync()
    {
        // The flag is set before the first await, so a second call made while the first is still
        // checking returns at once and the download runs at most once per window.
        if (artworkDownloadStarted) return;
        artworkDownloadStarted = true;
        try
        {
            // If DownloadsCurrent reports true or cancellation was already requested, nothing is
            // fetched, but the finally block still runs and reloads the artwork.
            if (await Task.Run(GameArtwork.DownloadsCurrent) || artworkCancellation.IsCancellationRequested) return;
            artworkDownloading = true;
            var progress = new Progress<GameArtwork.DownloadProgress>(value =>
            {
                // Reports can arrive after the window has closed, and then no control is touched.
                if (!IsLoaded) return;
                ArtworkDownloadProgress.Value = Math.Clamp(value.Percent, 0, 100);
                ArtworkDownloadDetail.Text = value.Detail;
                RefreshArtworkActivity();
            });
            RefreshArtworkActivity();
            // The client is disposed when the try block exits, after DownloadMissing completes or
            // throws.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("OutbreakLauncher/1.0 (https://reo-launcher.example)");
            await GameArtwork.DownloadMissing(client, progress, artworkCancellation.Token);
        }
        catch (Exception error) when (
            error is IOException or HttpRequestException or UnauthorizedAccessException or OperationCanceledException) { }
        finally
        {
            // This runs on the early return and on a swallowed IO, HTTP, access or cancellation
            // error as well, so the indicator is always cleared.
            artworkDownloading = false;
            RefreshArtworkActivity();
            // Artwork is reloaded with its load key cleared, and only while the window is still
            // loaded.
            if (IsLoaded)
            {
                artworkLoadKey = "";
                await LoadArtworkAsync();
            }
        }
    }

    /// <summary>
    /// Example: during an update the indicator collapses even while artwork is downloading, and the
    /// finally block of CheckAndInstallUpdate calls this again so it can reappear.
    /// </summary>
    void RefreshArtworkActivity() => ArtworkActivity.Visibility = artworkDownloading &&
        ImportActivity.Visibility != Visibility.Visible && HostSetupActivity.Visibility != Visibility.Visible && !updating
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The refresh button handler runs a non-quiet check.
    /// </summary>
    async void CheckForUpdates(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await CheckAndInstallUpdate(false);
    }

    async Task CheckAndInstallUpdate(bool quiet)
    {
        // While an update runs, a second request is ignored.
        if (updating) return;
        updating = true;
        refreshButton.IsEnabled = false;
        RefreshArtworkActivity();
        // The previous source is disposed before it is replaced, and the finally block nulls it,
        // so CancelUpdate does nothing when no update is running.
        updateCancellation?.Dispose();
        updateCancellation = new CancellationTokenSource();
        cancelUpdateButton.IsEnabled = true;
        updateProgress.Value = 0;
        updateDetail.Text = "Checking for updates…";
        updateActivity.IsVisible = true;
        try
        {
            var progress = new Progress<ReoUpdater.UpdateProgress>(value =>
                {
                    if (!IsLoaded) return;
                    // A NaN or infinite percent leaves the bar where it is, while the detail text
                    // still updates.
                    if (double.IsFinite(value.Percent)) updateProgress.Value = Math.Clamp(value.Percent, 0, 100);
                    updateDetail.Text = value.Detail;
                });
            // A null result means no newer version was found; otherwise the installed version is
            // shown.
            var result = await Task.Run(() => ReoUpdater.CheckAndInstall(root, quiet, progress, updateCancellation.Token));
            if (!IsLoaded) return;
            // In static capture mode the status text is left unchanged.
            if (staticCapture) return;
            Status.Text = result == null ? "Already up to date."
                : $"Updated to {result}. Close and reopen the launcher.";
        }
        catch (OperationCanceledException)
        {
            // Cancelling through CancelUpdate surfaces here as OperationCanceledException.
            if (IsLoaded) Status.Text = "Update cancelled. Existing files were kept.";
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or System.Net.WebException
            or IOException or UnauthorizedAccessException)
        {
            if (IsLoaded) Status.Text = "Could not check for updates. See the launcher log.";
        }
        finally
        {
            // The controls are restored on success, on a caught error and on any other exception.
            updating = false;
            updateActivity.IsVisible = false;
            refreshButton.IsEnabled = true;
            updateCancellation?.Dispose();
            updateCancellation = null;
            RefreshArtworkActivity();
        }
    }

    void CancelUpdate(object sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        updateCancellation?.Cancel();

    void ReportUpdateResult()
    {
        // The path of a JSON file follows the flag. Example: with arguments "--update-complete"
        // and "r.json", itemIndex is 0 and args[1] is read. "--update-complete" is looked up
        // first, so it wins if both flags are present.
        var itemIndex = Array.IndexOf(args, "--update-complete");
        var success = itemIndex >= 0;
        if (!success) itemIndex = Array.IndexOf(args, "--update-failed");
        // Nothing is reported when neither flag is found or when the flag is the last argument.
        if (itemIndex < 0 || itemIndex + 1 >= args.Length) return;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(args[itemIndex + 1]));
            // On failure the message prefix depends on a "restored" property that is true, and the
            // "error" text is appended.
            Status.Text = success ? "Updated to " + document.RootElement.GetProperty("version").GetString()
                : (document.RootElement.TryGetProperty("restored", out var rollback)
                    && rollback.GetBoolean()
                    ? "Update failed; previous installation kept. " : "Update failed. Check its backup and logs. ")
                    + document.RootElement.GetProperty("error").GetString();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        { Status.Text = success ? "Update installed." : "Update did not complete. Check the update logs."; }
    }

    /// <summary>
    /// Throws KeyNotFoundException when there is no name scope or the name is not found in it.
    /// </summary>
    object? FindName(string name) => this.FindNameScope()?.Find(name) ?? throw new KeyNotFoundException(name);
    object FindResource(string name)
    {
        // Names in StyleKeys give a new Style rather than a resource lookup.
        if (StyleKeys.Contains(name)) return new Style(name);
        if (!this.TryFindResource(name, ActualThemeVariant, out var resource) || resource is null)
            throw new KeyNotFoundException(name);
        return resource;
    }
    double ActualWidth => Bounds.Width;
    double ActualHeight => Bounds.Height;
    /// <summary>
    /// Assumes StatusToast's RenderTransform is a TranslateTransform; any other type throws
    /// InvalidCastException.
    /// </summary>
    TranslateTransform StatusToastOffset => (TranslateTransform)StatusToast.RenderTransform!;

    void InitializeViewEvents()
    {
        // handledEventsToo lets KeepPlayViewport see bring-into-view requests that were already
        // handled.
        GameCasePicker.AddHandler<RequestBringIntoViewEventArgs>(Control.RequestBringIntoViewEvent, KeepPlayViewport, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    void InitializeWindowLayout()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // The working area is in pixels and is divided by the screen's scaling. Example: 2560×1400
        // at scaling 2 gives 1280×700, so availableWidth is 1256 and availableHeight is 676, which
        // makes MinWidth 980 and MinHeight 676.
        var workingArea = screen == null ? new Rect(0, 0, 1920, 1080) : screen.WorkingArea.ToRect(screen.Scaling);
        double availableWidth = Math.Max(1, workingArea.Width - 24), availableHeight = Math.Max(1, workingArea.Height - 24);
        MinWidth = Math.Min(980, availableWidth);
        MinHeight = Math.Min(690, availableHeight);
        // A saved size is used only if it is finite and positive; otherwise the defaults apply.
        // MinWidth never exceeds availableWidth, so the Clamp range stays valid.
        Width = Math.Clamp(double.IsFinite(settings.LauncherWidth) && settings.LauncherWidth > 0 ? settings.LauncherWidth : 1320, MinWidth, availableWidth);
        Height = Math.Clamp(double.IsFinite(settings.LauncherHeight) && settings.LauncherHeight > 0 ? settings.LauncherHeight : 920, MinHeight, availableHeight);
        // Test, probe, screenshot, preview and smoke runs neither restore a maximized state nor
        // save a size.
        var remember = !staticCapture && !args.Any(arg => arg.StartsWith("--test-") || arg.StartsWith("--probe-") ||
            arg == "--screenshot" || arg == "--public-preview" || arg == "--smoke-launch");
        if (OperatingSystem.IsWindows()) Opened += (_, _) =>
            Avalonia.Controls.Win32Properties.AddWndProcHookCallback(this, SizeMoveHook);

        // The outer values are snapshotted here because Opened subtracts the frame from them, and
        // reading the live Width there would subtract it from an already adjusted value.
        double outerWidth = Width, outerHeight = Height, outerMinWidth = MinWidth, outerMinHeight = MinHeight;
        Opened += (_, _) =>
        {
            // Without a positive native frame width, the sizes stay as set.
            if (FrameSize is not { Width: > 0 } nativeFrame) return;
            frameExtra = new Size(Math.Max(0, nativeFrame.Width - ClientSize.Width),
                Math.Max(0, nativeFrame.Height - ClientSize.Height));
            MinWidth = Math.Max(1, outerMinWidth - frameExtra.Width);
            MinHeight = Math.Max(1, outerMinHeight - frameExtra.Height);
            if (WindowState == WindowState.Normal)
            {
                Width = Math.Max(MinWidth, outerWidth - frameExtra.Width);
                Height = Math.Max(MinHeight, outerHeight - frameExtra.Height);
                // The window moves by half the frame extra, in device pixels. Example: a frame
                // extra of 16×39 at RenderScaling 1.5 shifts it 12 right and 29 down.
                Position = new PixelPoint(Position.X + (int)(frameExtra.Width * RenderScaling / 2),
                    Position.Y + (int)(frameExtra.Height * RenderScaling / 2));
            }
        };
        var maximized = settings.LauncherMaximized;
        if (remember && maximized) WindowState = WindowState.Maximized;
        // Restore bounds start as the outer size and are updated only in the Normal state, with
        // frameExtra added back so the saved size stays an outer size.
        restoreBounds = new Rect(0, 0, Width, Height);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                // Minimizing does not change the remembered maximized state.
                if (WindowState != WindowState.Minimized) maximized = WindowState == WindowState.Maximized;
                OnWindowStateChanged();
            }
            else if (e.Property == ClientSizeProperty && WindowState == WindowState.Normal)
                restoreBounds = new Rect(0, 0, ClientSize.Width + frameExtra.Width, ClientSize.Height + frameExtra.Height);
        };
        var bounds = default(Rect);
        // The bounds are captured at Closing and saved after Closed, and only when the window is
        // remembered and has a positive size; IO and access errors during the save are ignored.
        Closing += (_, _) => bounds = restoreBounds;
        Closed += (_, _) =>
        {
            if (!remember || bounds.Width <= 0 || bounds.Height <= 0) return;
            settings.LauncherWidth = bounds.Width;
            settings.LauncherHeight = bounds.Height;
            settings.LauncherMaximized = maximized;
            try { settings.Save(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        };
    }

    event Action? WindowStateChanged;
    void OnWindowStateChanged() => WindowStateChanged?.Invoke();

    IntPtr SizeMoveHook(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Every message from WM_ENTERSIZEMOVE to WM_EXITSIZEMOVE is handled here: only the enter
        // message holds the players, and any other message in the range releases them. handled is
        // never set.
        if (message is >= WM_ENTERSIZEMOVE and <= WM_EXITSIZEMOVE)
        {
            var held = message == WM_ENTERSIZEMOVE;
            backgroundPlayer?.Hold(held);
            GameDisc1.Hold(held);
            GameDisc2.Hold(held);
            GameCase1.Hold(held);
            GameCase2.Hold(held);
        }
        return 0;
    }

    /// <summary>
    /// Runs a scripted sequence of decoder choices against the GpuMovies checkbox and reports each
    /// assertion through check. The finally block restores the prior settings and decoder choice
    /// and saves them.
    /// </summary>
    internal void CheckMovieDecoderSettings(Action<bool, string> check)
    {
        var restoreMovieDecoder = movieDecoder;
        var restoreGpu = settings.GpuMovies;
        var restoreChoice = settings.GpuMoviesChoice;
        try
        {
            var verified = new MovieDecoderChoice(true, "Verified GPU", "Hardware MPEG-2 decoder available");
            var unverified = new MovieDecoderChoice(false, "Unverified GPU", "Movie decoding is untested");
            settings.GpuMovies = true;
            settings.GpuMoviesChoice = null;
            ApplyMovieDecoderChoice(verified);
            check(GpuMovies.IsEnabled && GpuMovies.IsChecked == true && settings.GpuMoviesChoice is null, "Verified GPUs start checked without saving an explicit preference.");
            ApplyMovieDecoderChoice(unverified);
            check(GpuMovies.IsEnabled && GpuMovies.IsChecked == false && settings.GpuMoviesChoice is null, "Previously CPU GPUs stay unchecked and available for manual opt-in.");
            GpuMovies.IsChecked = true;
            // Settings.Load reads the persisted file, so this step checks that changing the
            // checkbox wrote the choice to disk.
            check(Settings.Load(root).GpuMoviesChoice == true, "Manually enabling unverified GPU movies persists an explicit user choice.");
            ApplyMovieDecoderChoice(new MovieDecoderChoice(false, "", "Movie decoder check failed"));
            check(GpuMovies.IsEnabled && GpuMovies.IsChecked == true, "A late or failed probe cannot overwrite a manual GPU choice.");
            GpuMovies.IsChecked = false;
            ApplyMovieDecoderChoice(verified);
            check(GpuMovies.IsEnabled && GpuMovies.IsChecked == false && Settings.Load(root).GpuMoviesChoice == false, "An explicit CPU choice stays unchecked even on a verified GPU.");
        }
        finally
        {
            settings.GpuMovies = restoreGpu;
            settings.GpuMoviesChoice = restoreChoice;
            // When no decoder choice existed before the check, a pending CPU choice is applied
            // instead.
            ApplyMovieDecoderChoice(restoreMovieDecoder ?? new MovieDecoderChoice(false, "", "Movie decoder check pending"));
            settings.Save();
        }
    }
}
