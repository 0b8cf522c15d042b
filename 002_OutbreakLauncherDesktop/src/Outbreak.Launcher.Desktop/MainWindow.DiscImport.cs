/*
 * Drives two parts of the main window: a live graphics preview and setup of the game source
 * (choosing, checking and importing an ISO or game PAK, reusing an existing build, exporting
 * original assets and cleaning old imports). The preview renders off the UI thread and keeps a
 * frame only if the scene and the version counter are unchanged when it finishes. Source checks
 * are cached in discCheck, keyed to the file and game, and RefreshImportUi reads that cache,
 * starting CheckSelectedDisc when it is stale. Long operations share one pattern: BeginDiscImport
 * creates importCancellation and returns a progress reporter, the work uses its token, and
 * EndDiscImport disposes it and refreshes the UI. The flags updating, launching, backingUp,
 * game.Running and importCancellation together gate every button and handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.Buffers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Outbreak.Launcher.Desktop.Compatibility;
using IControl = Avalonia.Controls.Control;
using IImage = Avalonia.Media.IImage;
using MessageBoxReply = Outbreak.Launcher.Desktop.Compatibility.MessageBoxResult;
using OpenFileDialog = Outbreak.Launcher.Desktop.Compatibility.OpenFileDialog;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using WindowDragEventArgs = Avalonia.Input.DragEventArgs;
#nullable enable warnings

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Output size comes from the windowed size setting unless fullscreen is on, when the bounds of
    /// the screen holding the window are used instead; brightness is rounded to a whole number and
    /// gamma to two decimals.
    /// </summary>
    private PreviewRenderOptions ReadGraphicsPreviewOptions()
    {
        OutputSize output = DisplayOptions.Size(settings.WindowSize);
        if (settings.Fullscreen)
        {
            // Falls back to the primary screen when the window's screen is unknown; if both are
            // null, the windowed size is kept.
            Screen screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen is not null)
                output = new OutputSize(screen.Bounds.Width, screen.Bounds.Height);
        }
        return new PreviewRenderOptions(
            settings.ResolvedInternalResolution, settings.TextureLinear, settings.ResolvedAnisotropy,
            settings.ResolvedAntiAliasing, settings.ResolvedAspect, settings.ResolvedWidescreen,
            settings.ResolvedFit, settings.LinearFilter, (int)Math.Round(Brightness.Value),
            Math.Round(Gamma.Value, 2), output.Width, output.Height, true);
    }

    /// <summary>
    /// Caches fresh options and bumps graphicsPreviewVersion, so a render already in flight with
    /// the old version is dropped at publish time. A new render starts here only when none is busy
    /// or faulted; a busy one reschedules itself in its finally block.
    /// </summary>
    private void InvalidateGraphicsPreview()
    {
        if (!initialized || graphicsPreviewClosed) return;
        graphicsPreviewOptions = ReadGraphicsPreviewOptions();
        graphicsPreviewVersion++;
        if (staticCapture) graphicsPreviewFrames = 0;
        // The fault flag latches: once set by the catch in RenderGraphicsPreview, this call and
        // the render guard both skip rendering.
        if (GraphicsPreviewActive && graphicsScene is not null && !graphicsPreviewBusy && !graphicsPreviewFaulted)
            _ = RenderGraphicsPreview();
    }

    private async Task RenderGraphicsPreview()
    {
        // Stages smaller than 32 pixels in either dimension are skipped, matching the lower clamp
        // on the render size below.
        if (!GraphicsPreviewActive || graphicsScene is null || graphicsPreviewBusy || graphicsPreviewFaulted ||
            GraphicsPreviewStage.ActualWidth < 32d || GraphicsPreviewStage.ActualHeight < 32d) return;
        // Frame pacing: a request arriving before graphicsPreviewNextFrame is deferred to the
        // scheduler instead of rendering early.
        if (Stopwatch.GetTimestamp() < graphicsPreviewNextFrame)
        {
            ScheduleGraphicsPreview();
            return;
        }
        // Prevents overlapping renders; the finally block clears it on every exit path, including
        // the stale-version return.
        graphicsPreviewBusy = true;
        try
        {
            // Scene, options and version are captured before the await so the check after
            // rendering can tell whether any of them changed meanwhile.
            GamePreviewScene scene = graphicsScene;
            PreviewRenderOptions options = graphicsPreviewOptions ?? ReadGraphicsPreviewOptions();
            int version = graphicsPreviewVersion;
            // A test time overrides everything; static capture renders at time zero so repeated
            // frames are identical, and otherwise the running clock animates the scene.
            double seconds = graphicsPreviewTestTime ?? (staticCapture ? 0d : graphicsPreviewClock.Elapsed.TotalSeconds);
            GraphicsGpuView.Visibility = Visibility.Visible;
            // Forces layout after making the view visible so PixelSize reflects its current
            // on-screen size.
            UpdateLayout();
            (int renderedWidth, int renderedHeight) = GraphicsGpuView.PixelSize;
            // Keeps the render target between 32 and 4096 pixels; a 5000-pixel-wide view renders
            // at 4096.
            int height = Math.Clamp(renderedHeight, 32, 4096);
            int width = Math.Clamp(renderedWidth, 32, 4096);
            // Camera values are copied into locals so the worker thread never reads the control.
            float yaw = (float)GraphicsGpuView.Rotation.Yaw;
            float pitch = (float)GraphicsGpuView.Rotation.Pitch;
            float zoom = (float)GraphicsGpuView.Rotation.Zoom;
            graphicsPreviewTimer.Stop();
            // Schedules the next frame 16 ms ahead: Frequency * 16 / 1000 ticks, so with
            // 10,000,000 ticks per second that is 160,000 ticks, roughly a 60 FPS ceiling.
            graphicsPreviewNextFrame = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 16L / 1000L;
            long started = Stopwatch.GetTimestamp();
            // Rendering runs on the thread pool; the continuation returns to the UI thread before
            // the frame is touched.
            PreviewFrame frame = await Task.Run(() => graphicsPreviewRenderer.Render(scene, options, seconds, width, height, yaw, pitch, zoom));
            // Publish only the exact version that produced this frame.
            if (!GraphicsPreviewActive || scene != graphicsScene || version != graphicsPreviewVersion) return;
            GraphicsGpuView.Present(frame);
            graphicsPreviewFrame = frame;
            graphicsPreviewPublishedOptions = options;
            graphicsPreviewFrames++;
            // The measured time spans both the background render and Present.
            graphicsPreviewRenderMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            long published = Stopwatch.GetTimestamp();
            // FPS is averaged over up to the last 15 intervals between published frames; the first
            // publish only records a timestamp. Fifteen intervals summing to 0.5 s give 30 FPS.
            if (graphicsPreviewLastPublish != 0)
            {
                graphicsPreviewFrameIntervals.Enqueue((published - graphicsPreviewLastPublish) / (double)Stopwatch.Frequency);
                if (graphicsPreviewFrameIntervals.Count > 15) graphicsPreviewFrameIntervals.Dequeue();
                graphicsPreviewFps = graphicsPreviewFrameIntervals.Count / graphicsPreviewFrameIntervals.Sum();
            }
            graphicsPreviewLastPublish = published;
            PreviewEmpty.Visibility = Visibility.Collapsed;
            GraphicsPreviewState.Text = staticCapture ? "Live preview" : $"{graphicsPreviewFps:0} FPS";
        }
        catch (OperationCanceledException) when (graphicsPreviewClosed || !GraphicsPreviewActive) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException or DllNotFoundException or System.EntryPointNotFoundException or System.BadImageFormatException)
        {
            graphicsPreviewFaulted = true;
            graphicsPreviewTimer.Stop();
            StopGraphicsPreviewComposition();
            GraphicsGpuView.Visibility = Visibility.Collapsed;
            GraphicsPreviewState.Text = "Preview unavailable";
            PreviewEmpty.Text = "Kevin’s GPU preview could not be rendered.";
            PreviewEmpty.Visibility = Visibility.Visible;
        }
        finally
        {
            // Busy is cleared before rescheduling so the scheduled render is not rejected by its
            // own busy guard.
            graphicsPreviewBusy = false;
            ScheduleGraphicsPreview();
        }
    }

    /// <summary>
    /// Validates the selected ISO or PAK and caches the outcome in discCheck with the file's length
    /// and last-write ticks. Nothing happens for unplayable games, while a check is already
    /// running, when the file is missing, or when the cached result already matches this source and
    /// game.
    /// </summary>
    private async Task CheckSelectedDisc()
    {
        string source = settings.GetGameSource();
        // With no cached check the null-coalesce yields false, so a check proceeds.
        if (!Playable(settings.Game.Id) || checkingDisc || !File.Exists(source) || (discCheck?.Matches(source, settings.Game.Id) ?? false)) return;
        FileInfo file = new(source);
        GameDefinition game = settings.Game;
        // Set before refreshing so the UI shows "Checking game source..." and disables the PAK
        // switch during the check.
        checkingDisc = true;
        RefreshImportUi();
        try
        {
            string message;
            try
            {
                // An import that is already Ready reports success without reading the file.
                // Otherwise the file is read on a background thread: PAKs through GamePaks.Check,
                // which signals failure by throwing, and ISOs through DiscValidation.Check, whose
                // description becomes the message. The background branch uses the captured game
                // rather than the current setting.
                message = DiscImport.Ready(settings) ? settings.UsesGamePak()
                    ? "Verified game PAK: " + game.Name : DiscValidation.VerifiedFor(game.Id)
                    : await Task.Run(() => {
                        if (settings.UsesGamePak(game.Id))
                        {
                            GamePaks.Check(file.FullName, game.Id);
                            return "Verified game PAK: " + game.Name;
                        }
                        using DiscImage image = new(file.FullName);
                        return DiscValidation.Check(image, game, DiscImport.ExpectedElf(game.Id), CancellationToken.None).Description;
                    });
                // Length and timestamp come from the FileInfo taken before the check, so a file
                // replaced during the check no longer matches the cached result.
                discCheck = new DiscCheck(
                    game.Id, file.FullName, file.Length, file.LastWriteTimeUtc.Ticks, true, message);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
                discCheck = new DiscCheck(
                    game.Id, file.FullName, file.Length, file.LastWriteTimeUtc.Ticks, false,
                    ex is InvalidDataException ? ex.Message : "The game source could not be read: " + ex.Message);
            }
        }
        finally
        {
            // Runs even on uncaught exceptions, so the UI always leaves the checking state.
            checkingDisc = false;
            RefreshGameUi();
        }
    }

    /// <summary>
    /// Blocked during any busy state. After a file is chosen, the source is saved, the Setup page
    /// is shown and validation starts at once.
    /// </summary>
    private async void ChooseIso()
    {
        if (updating || updateRestarting || launching || game.Running || backingUp) return;
        OpenFileDialog dialog = new()
        {
            Title = "Choose your " + settings.Game.Name + (settings.UsesGamePak() ? " game PAK" : " disc image"),
            Filter = settings.UsesGamePak() ? "Game PAK (*.pak)|*.pak" : "Disc image (*.iso)|*.iso",
            CheckFileExists = true
        };
        // Both a cancelled dialog (false) and no result (null) leave settings untouched.
        bool? chosen = await dialog.ShowDialog(this);
        if (chosen != true) return;
        settings.SetGameSource(dialog.FileName);
        SaveSettings(this, new Avalonia.Interactivity.RoutedEventArgs());
        RefreshGameUi();
        ShowPage("Setup");
        await CheckSelectedDisc();
    }

    private async void RemoveOptionsChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Changes raised before initialization are ignored.
        if (initialized) await EstimateRemoval();
    }

    /// <summary>
    /// 1 h 5 min 9 s formats as "1 h 05 min", dropping seconds; 75 seconds formats as "1:15", with
    /// minutes unpadded.
    /// </summary>
    private static string Duration(TimeSpan value) => value.TotalHours >= 1
        ? $"{(int)value.TotalHours} h {value.Minutes:00} min" : $"{value.Minutes}:{value.Seconds:00}";

    private static string Computer => OperatingSystem.IsMacOS() ? "Mac" : OperatingSystem.IsWindows() ? "PC" : "computer";
    /// <summary>
    /// Starts a new progress session: a fresh token source becomes importCancellation and the setup
    /// UI is reset. Progress&lt;T&gt; posts reports to the context it was created on, here the UI
    /// thread. Reports are ignored once importCancellation is no longer this session's source,
    /// after EndDiscImport or a newer session.
    /// </summary>
    private IProgress<ImportProgress> BeginDiscImport()
    {
        CancellationTokenSource cancellation = new();
        importCancellation = cancellation;
        DiscProgress.Value = 0;
        DiscProgress.IsIndeterminate = true;
        SetupStage.Text = "Preparing game";
        SetupCounts.Text = "";
        SetupDetail.Text = "Checking imported files";
        ImportTiming.Text = "";
        ImportState.IsVisible = false;
        DiscValidationStatus.Text = "";
        ImportActivity.Visibility = Visibility.Visible;
        HideStatusToast();
        Stopwatch elapsed = Stopwatch.StartNew();
        Stopwatch stageClock = Stopwatch.StartNew();
        string stage = "";
        // These locals are captured by the callback and persist across reports; total starting at
        // -1 makes the first report open a stage.
        long total = -1, stageStart = 0;
        return new Progress<ImportProgress>(value =>
        {
            if (importCancellation != cancellation) return;
            DiscProgress.Value = Math.Clamp(value.Percent, 0, 100);
            SetupStage.Text = value.Stage;
            SetupCounts.Text = SetupProgressText.Counts(value);
            SetupDetail.Text = value.File;
            // An unknown total (zero or less) shows an indeterminate bar.
            DiscProgress.IsIndeterminate = value.Total <= 0;
            // A new stage name or a changed total restarts the stage clock and rebases the
            // completed count, so the ETA uses only this stage's rate.
            if (stage != value.Stage || total != value.Total)
            {
                stage = value.Stage; total = value.Total;
                stageStart = value.Completed; stageClock.Restart();
            }
            string eta = "—";
            // Byte work can be unusually fast or very noisy near the beginning. Never
            // turn a large remaining count divided by a tiny first-file/cache sample
            // into an absurd ETA. After real forward progress, clamp it to one week and
            // recompute with every update.
            if (value.Total > 0 && value.Completed >= value.Total) eta = "done";
            else if (value.Completed > stageStart && value.Total > value.Completed
                     && stageClock.Elapsed.TotalSeconds >= 3)
            {
                // Linear extrapolation: 10 s elapsed in a stage that began at 0, with 200 of 1000
                // done, gives 10 * 800 / 200 = 40 s, shown as "~0:40". The cap is 604,800 s.
                double remaining = stageClock.Elapsed.TotalSeconds * (value.Total - value.Completed)
                                   / (value.Completed - stageStart);
                eta = "~" + Duration(TimeSpan.FromSeconds(Math.Min(remaining, 7*24*3600)));
            }
            ImportTiming.Text = "Elapsed " + Duration(elapsed.Elapsed) + " · ETA " + eta;
            // During ISO checking, the per-file text is mirrored into the validation status in the
            // muted colour.
            if (value.Stage == "Checking ISO")
            {
                DiscValidationStatus.Text = value.File;
                DiscValidationStatus.Foreground = (IBrush)FindResource("Muted")!;
            }
        });
    }

    /// <summary>
    /// Disposing and nulling importCancellation turns stale progress callbacks into no-ops and
    /// re-enables controls that require it to be null. A pending close request is honoured only
    /// when the game is not running.
    /// </summary>
    private void EndDiscImport()
    {
        importCancellation?.Dispose();
        importCancellation = null;
        ImportActivity.Visibility = Visibility.Collapsed;
        ImportState.IsVisible = true;
        DiscProgress.IsIndeterminate = false;
        RefreshImportUi();
        if (closeAfterImport && !game.Running) Close();
    }

    private void RefreshImportUi()
    {
        RefreshGameSourceUi();
        RefreshOriginalAssetExportUi();
        RefreshGameFilesUi();
        ExistingBuildHint.Text = LocalBuildKit
            ? "Choose reo_recomp.exe from a compatible launcher build. Keep its entire folder, including local-build.json, DLLs and shaders. Your selected ISO or game PAK is still required."
            : OperatingSystem.IsWindows()
            ? "Choose " + (settings.Game.Id == "file2" ? "reo_recomp_file2.exe" : "reo_recomp.exe") + " from your developer build. Keep its DLLs and shaders together. Your selected ISO or game PAK is still required."
            : "Choose " + (settings.Game.Id == "file2" ? "reo_recomp_file2" : "reo_recomp") + " from your native build. Keep its libraries and shaders together. Your selected ISO or game PAK is still required.";
        SupportedDiscHint.Text = settings.UsesGamePak()
            ? "Choose a complete game PAK exported by this launcher. The first launch prepares a local game-data cache; the ISO is not needed. Older asset-only PAKs need to be re-exported."
            : DiscValidation.RequiredFor(settings.Game.Id) + " PAL, Japanese and other revisions are unsupported.";
        ChooseIsoButton.IsEnabled = Playable(settings.Game.Id) && !updating && !game.Running && !launching && !backingUp;
        bool operationIdle = !updating && !game.Running && !launching && !backingUp;
        // Import needs a successful check matching the current source and game; a failed or stale
        // check keeps the button disabled.
        bool checkedSource = discCheck is { Ok: true } && discCheck.Matches(settings.GetGameSource(), settings.Game.Id);
        ImportDiscButton.IsEnabled = Playable(settings.Game.Id) && settings.FilesPresent(root) && checkedSource && operationIdle;
        ExistingBuildButton.IsEnabled = Playable(settings.Game.Id) && operationIdle;
        // While an operation runs, the rest is skipped so the progress callback keeps control of
        // the validation status text.
        if (importCancellation is not null) return;
        bool checkedCurrent = discCheck is not null && discCheck.Matches(settings.GetGameSource(), settings.Game.Id);
        // discCheck.Ok is only reached when checkedCurrent is true, which requires discCheck to be
        // non-null.
        DiscValidationStatus.Text = !Playable(settings.Game.Id) || !File.Exists(settings.GetGameSource()) ? "" :
            checkingDisc || !checkedCurrent ? "Checking game source..." :
            discCheck.Ok ? "✓ " + discCheck.Message : "✗ " + discCheck.Message;
        DiscValidationStatus.Foreground = (IBrush)FindResource(!checkedCurrent || checkingDisc ? "Muted" : discCheck.Ok ? "Good" : "Danger")!;
        // A stale or missing check starts validation; CheckSelectedDisc's own checkingDisc guard
        // stops duplicate runs.
        if (File.Exists(settings.GetGameSource()) && !checkedCurrent && !checkingDisc) _ = CheckSelectedDisc();
        // Priority: missing setup files in a build-kit package, then an imported game, then no
        // source chosen, then a hint describing what importing the chosen source does.
        ImportState.Text = LocalBuildKit && !LocalGameBuild.Available(root, settings.Game.Id)
            ? "This package is missing setup files for " + settings.Game.Name + "."
            : DiscImport.Ready(settings) ? "Game data imported."
            : !File.Exists(settings.GetGameSource()) ? (settings.UsesGamePak()
                ? "Choose PAK to start setup."
                : "Choose ISO to start setup. " + DiscValidation.RequiredFor(settings.Game.Id))
            : settings.UsesGamePak()
                ? "Import prepares verified game files from the PAK and builds the game once. It needs extra disk space for the game-data cache."
                : "Import copies the disc and builds the game once. It downloads build tools (about 173 MB) and can take a while.";
    }

    /// <summary>
    /// Without a build kit and with no local build available, only the chosen executable path is
    /// saved. Otherwise the build is imported through LocalGameBuild.ImportExisting with progress
    /// and cancellation.
    /// </summary>
    private async void UseExistingBuild(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (updating || game.Running || launching || backingUp) return;
        OpenFileDialog dialog = new()
        {
            Title = "Choose a completed RE: Outbreak build",
            // Native builds outside Windows have no extension.
            Filter = OperatingSystem.IsWindows()
                ? LocalBuildKit
                    ? "Native game (reo_recomp.exe)|reo_recomp.exe"
                    : "Native game|reo_recomp.exe;reo_recomp_file2.exe"
                : "Native game|*",
            CheckFileExists = true
        };
        // The dialog opens in the folder of the current target build when that file exists.
        string current = LocalGameBuild.TargetPath(root, settings.Game.Id);
        if (File.Exists(current)) dialog.InitialDirectory = Path.GetDirectoryName(current);
        bool? chosen = await dialog.ShowDialog(this);
        if (chosen != true) return;
        if (!LocalBuildKit && !LocalGameBuild.Available(root, settings.Game.Id))
        {
            settings.SetFile("exe", dialog.FileName);
            settings.Save();
            Status.Text = "Using the selected game build.";
            RefreshGameUi();
            return;
        }
        // SetLaunching(true) marks the window busy; the finally block reverses it before ending
        // the progress session and refreshing.
        SetLaunching(true);
        try
        {
            IProgress<ImportProgress> progress = BeginDiscImport();
            RefreshGameUi();
            // importCancellation is non-null here because BeginDiscImport has just set it.
            string executable = await LocalGameBuild.ImportExisting(root, dialog.FileName, progress, importCancellation!.Token, settings.Game.Id);
            // Only outside build-kit mode does the returned executable replace the selected exe.
            if (!LocalBuildKit) settings.SetFile("exe", executable);
            settings.Save();
            Status.Text = DiscImport.Ready(settings)
                ? "Existing game build ready. Compilation skipped."
                : "Game build imported. Choose your ISO for game data; compilation will be skipped.";
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Build import canceled. Previous build preserved.";
        }
        catch (Exception ex)
        {
            Status.Text = "Could not use existing build: " + ex.Message;
        }
        finally
        {
            SetLaunching(false);
            EndDiscImport();
            RefreshGameUi();
        }
    }

    /// <summary>
    /// A no-op when nothing is running; the running operation reports cancellation through its own
    /// OperationCanceledException handler.
    /// </summary>
    private void CancelImport(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => importCancellation?.Cancel();

    private async void ImportDisc(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ImportSelectedDisc();
    }

    /// <summary>
    /// Needs a local build kit or an existing exe. Steps run in order: prepare the game data,
    /// record the import folder, prepare background videos, ensure the local build in kit mode,
    /// save, then optionally export original assets.
    /// </summary>
    private async Task ImportSelectedDisc()
    {
        if (updating || game.Running || launching || backingUp) return;
        if (LocalBuildKit ? !LocalGameBuild.Available(root, settings.Game.Id) : !File.Exists(settings.GetExe()))
        {
            Status.Text = "This installation is missing its compatible local build kit.";
            return;
        }
        SetLaunching(true);
        // Marks failures that happen after the game import succeeded, so the messages can say
        // imported files are kept.
        bool exportingOriginalAssets = false;
        try
        {
            IProgress<ImportProgress> progress = BeginDiscImport();
            RefreshGameUi();
            ImportedDisc imported = await settings.PrepareGame(progress, importCancellation!.Token);
            settings.SetImport(imported.Root);
            PrepareImportedBackgroundVideos();
            if (LocalBuildKit)
                await LocalGameBuild.Ensure(
                    root, imported, progress, importCancellation.Token, game: settings.Game.Id);
            settings.Save();
            OriginalAssetExport? assets = null;
            // Asset export runs only for ISO sources with the option enabled; the export result is
            // remembered as the game PAK.
            if (!settings.UsesGamePak() && settings.WantsOriginalAssetPaks())
            {
                exportingOriginalAssets = true;
                assets = await AssetExports.Ensure(
                    imported, settings.Game.Id, progress, importCancellation.Token);
                settings.RememberGamePak(assets);
                settings.Save();
            }
            Status.Text = assets is null
                ? imported.Reused ? "Game data is already imported." : "Game imported. Ready to play."
                : $"Game ready. {assets.Entries:N0} original assets {(assets.Reused ? "already exported" : "exported")}.";
        }
        catch (OperationCanceledException)
        {
            Status.Text = exportingOriginalAssets
                ? "Asset export canceled. Imported game files are kept."
                : "Import canceled.";
        }
        catch (Exception ex)
        {
            Status.Text = exportingOriginalAssets ? "Game ready. Original asset export failed: " + ex.Message
                : "Could not import: " + ex.Message;
            // An InvalidDataException from the import marks the current source as failed. Because
            // this check matches the source, RefreshImportUi will not recheck it, and Import stays
            // disabled until another source is chosen.
            if (!exportingOriginalAssets && ex is InvalidDataException)
            {
                FileInfo file = new(settings.GetGameSource());
                discCheck = new DiscCheck(
                    settings.Game.Id, file.FullName, file.Length, file.LastWriteTimeUtc.Ticks, false, ex.Message);
                DiscValidationStatus.Text = ex.Message;
                DiscValidationStatus.Foreground = (IBrush)FindResource("Danger")!;
            }
        }
        finally
        {
            SetLaunching(false);
            EndDiscImport();
            RefreshGameUi();
        }
    }

    /// <summary>
    /// Refused while any operation runs. launching is set directly as the busy marker, old imports
    /// are found on a background thread, deletion needs confirmation (default No), and the final
    /// count is pending minus the entries left over.
    /// </summary>
    private async void CleanOldImports(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (game.Running || launching || updating || updateRestarting || backingUp || importCancellation is not null)
        {
            Status.Text = "Close the game and wait for setup to finish before cleaning old imports.";
            return;
        }
        // The game id is captured so finding, confirming and removing all target the same game
        // even if the selection changes.
        string gameId = settings.Game.Id;
        launching = true;
        RefreshGameUi();
        try
        {
            Status.Text = "Checking older game imports...";
            var pending = await Task.Run(() => StaleImports.Find(settings, gameId));
            if (pending.Count == 0)
            {
                Status.Text = "No old completed imports to clean. Selected imports are kept.";
                return;
            }
            string list = string.Join("\n", pending.Select(i =>
                Path.GetFileName(i.Source) + " — " + Gigabytes(i.Bytes) + "\n" + Path.GetFileName(i.Path)));
            MessageBoxResult answer = await Outbreak.Launcher.Desktop.Compatibility.MessageBox.Show(this,
                $"Delete {pending.Count} old imports for {GameDefinition.Find(gameId).Name}?\n\n{list}"
                + $"\n\nEstimated size: {Gigabytes(pending.Sum(i => i.Bytes))}.\n"
                + "Selected imports, source ISOs/PAKs, saves, exports and mods are kept. "
                + "Playing an older revision again needs its source ISO or PAK to import again.",
                "Clean up old imports",
                Outbreak.Launcher.Desktop.Compatibility.MessageBoxButton.YesNo,
                Outbreak.Launcher.Desktop.Compatibility.MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                Status.Text = "Old imports kept.";
                return;
            }
            Status.Text = "Removing reviewed old imports...";
            List<string> remaining = await Task.Run(() => StaleImports.Remove(pending, settings, gameId));
            // With 5 pending and 1 left over, this reads "Removed 4 old imports." followed by the
            // note about kept imports.
            Status.Text = $"Removed {pending.Count - remaining.Count} old imports."
                + (remaining.Count > 0
                    ? " Some imports were kept because they changed, are protected or are in use."
                    : " Selected game files are kept.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status.Text = ex.Message;
        }
        finally
        {
            launching = false;
            RefreshGameUi();
        }
    }

    private void RefreshOriginalAssetExportUi()
    {
        // Set while the checkbox is written from settings so OriginalAssetOptionChanged ignores
        // the change; the finally block clears it even if a refresh step throws.
        refreshingOriginalAssetOptions = true;
        try
        {
            ExportOriginalAssets.IsChecked = settings.WantsOriginalAssetPaks();
            bool idle = !game.Running && !launching && !updating && !updateRestarting && !backingUp && importCancellation is null;
            OriginalAssetOptions.IsEnabled = idle;
            CleanOldImportsButton.IsEnabled = idle;
            // Disabled for PAK sources, matching ImportSelectedDisc, which exports assets only for
            // ISO sources.
            ExportOriginalAssets.IsEnabled = idle && !settings.UsesGamePak();
            ExportOriginalAssetsNow.IsEnabled = idle
                && DiscImport.Ready(settings);
            OpenOriginalAssetExports.IsEnabled = Directory.Exists(AssetExports.GameFolder(settings.Game.Id));
        }
        finally
        {
            refreshingOriginalAssetOptions = false;
        }
    }

    private void OriginalAssetOptionChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores changes made during refresh, before initialization or while an operation runs.
        if (!initialized || refreshingOriginalAssetOptions || game.Running || launching || importCancellation is not null) return;
        try
        {
            settings.SetOriginalAssetExport(ExportOriginalAssets.IsChecked == true);
            settings.Save();
            Status.Text = settings.WantsOriginalAssetPaks()
                ? "Original assets will be exported during setup."
                : "Original asset export is optional. Use Export now after importing.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status.Text = ex.Message; }
    }

    /// <summary>
    /// Exports assets from an import that is already Ready. It builds an ImportedDisc for the
    /// existing import folder with the ELF at data/ElfName and reuses the shared progress session.
    /// </summary>
    private async void ExportOriginalAssetsClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (updating || updateRestarting || game.Running || launching || backingUp || importCancellation is not null || !DiscImport.Ready(settings)) return;
        SetLaunching(true);
        try
        {
            IProgress<ImportProgress> progress = BeginDiscImport();
            RefreshGameUi();
            string imported = settings.ImportFolder();
            OriginalAssetExport result = await AssetExports.Ensure(new ImportedDisc(
                    imported, Path.Combine(imported, "data", settings.Game.ElfName), 0, 0, true),
                settings.Game.Id, progress, importCancellation!.Token);
            settings.RememberGamePak(result);
            settings.Save();
            // Remembers the export root so the open-folder button opens it instead of the default
            // game folder.
            originalAssetFolders[settings.Game.Id] = result.Root;
            Status.Text = $"{result.Entries:N0} original assets {(result.Reused ? "already exported" : "exported")}. Use Open exports folder.";
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Asset export canceled. Game files and completed exports are kept.";
        }
        catch (Exception ex)
        {
            Status.Text = "Original asset export failed: " + ex.Message;
        }
        finally
        {
            SetLaunching(false);
            EndDiscImport();
            RefreshGameUi();
        }
    }

    private void OpenOriginalAssetExportsClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Falls back to the default export folder when nothing was exported in this session; a
        // missing folder does nothing.
        string folder = originalAssetFolders.GetValueOrDefault(settings.Game.Id)
            ?? AssetExports.GameFolder(settings.Game.Id);
        if (!Directory.Exists(folder)) return;
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            Status.Text = ex.Message;
        }
    }

    private void RefreshGameFilesUi()
    {
        GameFilesEdition.Text = settings.Game.Id == "file2" ? "FILE #2" : "FILE #1";
        string build = settings.GetExe();
        SelectedBuildPath.Text = build;
        GameFilesBuildState.Text = File.Exists(build) ? "Build available" : "No build selected";
        // storageChanging also blocks file actions here, beyond the flags used on the other setup
        // controls.
        bool idle = !updating && !updateRestarting && !game.Running && !launching
            && !backingUp && importCancellation is null && !storageChanging;
        BuildFileActions.IsEnabled = DiscFileActions.IsEnabled = GameRemovalControls.IsEnabled = idle;
        DeveloperFiles.IsEnabled = idle;
        // removalUiEdition makes the removal estimate run once per game edition while the Setup
        // page is visible, not on every refresh.
        if (IsLoaded && PageSetup.IsEffectivelyVisible && removalUiEdition != settings.Game.Id)
        {
            removalUiEdition = settings.Game.Id;
            _ = EstimateRemoval();
        }
    }

    private void RefreshGameSourceUi()
    {
        // True only while the switch and labels are written from settings, so a change raised by
        // setting IsChecked can be told apart from a user toggle.
        refreshingGameSource = true;
        UseGamePakSwitch.IsChecked = settings.UsesGamePak();
        UseGamePakSwitch.IsEnabled = !checkingDisc && !launching && !updating
            && !updateRestarting && !backingUp && !game.Running && importCancellation is null;
        GameSourceLabel.Text = settings.UsesGamePak() ? "Game PAK (.pak)" : "Disc image (.iso)";
        ChooseIsoButton.Content = settings.UsesGamePak() ? "Choose PAK" : "Choose ISO";
        refreshingGameSource = false;
    }
}
