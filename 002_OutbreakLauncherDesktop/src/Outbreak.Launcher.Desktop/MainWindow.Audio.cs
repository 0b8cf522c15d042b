/*
 * Handles the launcher's audio settings and its background movies, and holds internal self-checks
 * that drive the window and report each result through a check(condition, message) callback.
 * Changes to the sliders and the subtitle box are written to settings, pushed to the mixer, the
 * subtitle control and, where allowed, the running game, then saved; slider saves wait on a timer
 * that each change restarts. RefreshBackgroundVideos builds a key from the edition and import
 * folder, starts or reuses one preparation task per key, and ApplyBackgroundVideos hands the
 * resulting clips to the player only if that key and task are still current. Close handlers flush
 * any waiting save, cancel preparations and dispose the player, mixer and subtitle control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaButton = Avalonia.Controls.Button;
using AvaloniaControl = Avalonia.Controls.Control;
using AvaloniaRectangle = Avalonia.Controls.Shapes.Rectangle;
using AvaloniaTextBox = Avalonia.Controls.TextBox;
using AvaloniaCheckBox = Avalonia.Controls.CheckBox;
using AvaloniaSlider = Avalonia.Controls.Slider;
using AvaloniaGrid = Avalonia.Controls.Grid;
using AvaloniaStackPanel = Avalonia.Controls.StackPanel;
using AvaloniaWindow = Avalonia.Controls.Window;
using AvaloniaWindowState = Avalonia.Controls.WindowState;
using AvaloniaClosingEventArgs = Avalonia.Controls.WindowClosingEventArgs;
using DragEventArgs = Outbreak.Launcher.Desktop.Compatibility.DragEventArgs;
using SelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;
using SizeChangedEventArgs = Avalonia.Controls.SizeChangedEventArgs;
using RangeBaseValueChangedEventArgs = Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs;
using Orientation = Avalonia.Layout.Orientation;

namespace Outbreak.Launcher.Desktop
{
    public partial class MainWindow : AvaloniaWindow
    {
        /// <summary>
        /// Shows every listed tab at two window sizes while a disc import is active and checks that
        /// the progress overlay appears once, keeps its layout, moves no page content and can be
        /// cancelled. output is the folder for the one screenshot. The window size and page are
        /// restored afterwards.
        /// </summary>
        internal void CheckActivityOverlay(Action<bool, string> check, string output)
        {
            // Saved first so the finally block can put the window back even when a check throws
            // partway.
            var originalWidth = Width;
            var originalHeight = Height;
            var page = currentPage;
            try
            {
                // A large size and a compact size; with twelve tabs that gives 24 passes, each
                // starting and ending its own import.
                foreach (var size in new[] { (1320, 920), (980, 690) })
                {
                    Width = size.Item1;
                    Height = size.Item2;
                    foreach (var tab in new[] { "Play", "Graphics", "Audio", "Controller", "Saves", "Coop", "Mods", "Cheats", "Setup", "Launcher", "Logs", "Developer" })
                    {
                        ShowPage(tab);
                        Status.Text = "Preparing game...";
                        // Reports a mid-setup progress value so the overlay has a bar, detail and
                        // timing text to lay out.
                        BeginDiscImport().Report(new(1, 2, "Downloading build tools", "Preparing game"));
                        // Runs the queued dispatcher jobs so UI updates posted by the report are
                        // applied before visibility is checked.
                        Dispatcher.UIThread.RunJobs();
                        check(!StatusToast.IsVisible, $"Setup progress duplicates the progress bar in a toast on {tab}.");
                        check(!ImportState.IsVisible, "Active setup progress must not be duplicated above Game files.");
                        // Measures the page with the overlay hidden and then shown. Identical
                        // bounds and viewport prove the overlay sits over the content and takes no
                        // layout space from it.
                        ImportActivity.IsVisible = false;
                        UpdateLayout();
                        var beforeContent = PageContent.Bounds;
                        var beforeFooter = LauncherFooter.Bounds;
                        var beforeSettingsViewport = SettingsScroll.Viewport;
                        ImportActivity.IsVisible = true;
                        UpdateLayout();
                        // The frame is disposed at the end of each pass and is only saved for the
                        // Setup tab at the larger size.
                        using var captured = this.CaptureRenderedFrame();
                        // Positions are converted to window coordinates; the tops of detail and
                        // timing must be within 1 pixel of each other, both must be at or below
                        // the bar's bottom edge, and the detail must end before the timing starts.
                        var detailTop = SetupDetail.TranslatePoint(default, this)!.Value.Y;
                        var timingTop = ImportTiming.TranslatePoint(default, this)!.Value.Y;
                        var barBottom = DiscProgress.TranslatePoint(new Point(0, DiscProgress.Bounds.Height), this)!.Value.Y;
                        check(Math.Abs(detailTop - timingTop) < 1 && detailTop >= barBottom && SetupDetail.Bounds.Right <= ImportTiming.Bounds.Left,
                            $"Setup detail and timing must share one row below the bar at {size}.");
                        check(PageContent.Bounds == beforeContent && LauncherFooter.Bounds == beforeFooter && SettingsScroll.Viewport == beforeSettingsViewport,
                            $"Setup progress shifts or shrinks {tab} at {size}.");
                        check(ImportActivity.IsEffectivelyVisible && ImportActivity.Bounds.Height > 0, $"Setup progress is hidden on {tab} at {size}.");
                        var cancelButton = Action_CancelImport_114;
                        // Hit-tests the centre of the cancel button. The check passes when the hit
                        // visual is the button or one of its descendants, so another element drawn
                        // on top of it fails the check.
                        var cancelPoint = cancelButton.TranslatePoint(new Point(cancelButton.Bounds.Width / 2, cancelButton.Bounds.Height / 2), this);
                        var hit = cancelPoint is { } point ? this.InputHitTest(point) as Visual : null;
                        check(hit is not null && (ReferenceEquals(hit, cancelButton) || hit.GetVisualAncestors().Contains(cancelButton)),
                            $"Page content covers the setup cancel button on {tab} at {size}.");
                        // Runs once per pass over the sizes. It checks that completion and error
                        // messages still raise the toast while setup is active, then hides the
                        // toast so it does not affect the next tab.
                        if (tab == "Setup" && size.Item1 == 1320)
                        {
                            captured.Save(Path.Combine(output, "Setup-progress-overlay.png"));
                            Status.Text = "Game imported. Ready to play.";
                            check(StatusToast.IsVisible, "Import completion must remain visible before setup ends.");
                            Status.Text = "Could not import: test failure.";
                            check(StatusToast.IsVisible && StatusToastTitle.Text == Status.Text, "Import errors must remain visible before setup ends.");
                            HideStatusToast();
                        }
                        // Simulates a click through the routed event, then ends the import and
                        // expects the Game files guidance to come back.
                        cancelButton.RaiseEvent(new RoutedEventArgs(AvaloniaButton.ClickEvent));
                        check(importCancellation.IsCancellationRequested, $"Setup cannot be cancelled from {tab} at {size}.");
                        EndDiscImport();
                        check(ImportState.IsVisible, "Game-files guidance must return when setup ends.");
                    }
                }
            }
            finally
            {
                // A non-null importCancellation is read here as an import still open after a check
                // threw, so it is ended before the window is restored.
                if (importCancellation is not null)
                    EndDiscImport();
                Width = originalWidth;
                Height = originalHeight;
                ShowPage(page);
                UpdateLayout();
            }
        }
        /// <summary>
        /// Starts a one-clip playlist on the Play page six times, waits for it to report video,
        /// then clicks Developer navigation and checks that the player has let go of the video. The
        /// timer is stopped and the Developer button is enabled for the run. Both are restored
        /// afterwards, and the player is left suspended with an empty playlist for the current
        /// game.
        /// </summary>
        internal void CheckBackgroundVideoNavigation(string clip, Action<bool, string> check)
        {
            var wasRunning = timer.IsEnabled;
            var wasDeveloperEnabled = NavDeveloper.IsEnabled;
            timer.Stop();
            NavDeveloper.IsEnabled = true;
            try
            {
                for (var iteration = 0; iteration < 6; iteration++)
                {
                    ShowPage("Play");
                    backgroundPlayer.SetPlaylist("navigation-fixture", new[] { clip });
                    backgroundPlayer.Suspend(false);
                    var wait = Stopwatch.StartNew();
                    // Pumps the dispatcher every 2 ms while waiting. The 4 second limit makes a
                    // clip that never starts fail the check instead of hanging the run.
                    while (!backgroundPlayer.HasVideo && wait.Elapsed.TotalSeconds < 4)
                    {
                        Dispatcher.UIThread.RunJobs();
                        Thread.Sleep(2);
                    }
                    check(backgroundPlayer.HasVideo, $"Synthetic background movie did not start before navigating to Developer: {backgroundPlayer.LastError}");
                    NavDeveloper.RaiseEvent(new RoutedEventArgs(AvaloniaButton.ClickEvent));
                    Dispatcher.UIThread.RunJobs();
                    check(currentPage == "Developer" && !backgroundPlayer.HasVideo, "Developer navigation failed to release active background video.");
                }
            }
            finally
            {
                backgroundPlayer.Suspend(true);
                backgroundPlayer.SetPlaylist(settings.Game.Id, Array.Empty<string>());
                NavDeveloper.IsEnabled = wasDeveloperEnabled;
                if (wasRunning)
                    timer.Start();
            }
        }
        /// <summary>
        /// Sets host mode with a test address and user, then checks the Play summary text and the
        /// start button with serverStarting false and then true. The original co-op settings are
        /// put back and the UI is refreshed at the end.
        /// </summary>
        internal void CheckHostingSummary(Action<bool, string> check)
        {
            var originalMode = settings.CoopMode;
            var originalHost = settings.CoopHost;
            var originalAccount = settings.AccountUsername;
            try
            {
                settings.CoopMode = "host";
                settings.CoopHost = "192.0.2.1";
                settings.AccountUsername = "hosttest";
                serverStarting = false;
                RefreshOnlineUi();
                check(PlayNetworkSummary.Text == "Hosting not running (see Co-op)", "Stopped hosting is presented as still opening.");
                check(StartServerButton.IsVisible, "Stopped hosting has no start/retry button after reopening the launcher.");
                serverStarting = true;
                RefreshOnlineUi();
                check(PlayNetworkSummary.Text == "Hosting (opening your game...)", "Active hosting startup is not shown.");
                check(!StartServerButton.IsVisible, "Hosting offers another startup while setup is in progress.");
            }
            finally
            {
                serverStarting = false;
                settings.CoopMode = originalMode;
                settings.CoopHost = originalHost;
                settings.AccountUsername = originalAccount;
                RefreshOnlineUi();
            }
        }
        /// <summary>
        /// Checks that a preview render survives a nested render started from a SizeChanged
        /// handler. Any pending preview load is cancelled and waited out for up to 20 seconds. A
        /// tiny synthetic scene is installed and the GPU view is narrowed, so a later layout pass
        /// raises SizeChanged. The handler records whether the preview was busy and whether the
        /// nested call came back already completed.
        /// </summary>
        internal void CheckGraphicsPreviewReentry(Action<bool, string> check)
        {
            var fixture = new GraphicsPreviewReentryFixture(this);
            ShowPage("Graphics");
            Dispatcher.UIThread.RunJobs();
            graphicsPreviewLoad?.Cancel();
            var wait = Stopwatch.StartNew();
            while (graphicsPreviewBusy && wait.Elapsed.TotalSeconds < 20)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            graphicsScene = null;
            var originalWidth = GraphicsGpuView.Width;
            // Narrows by 7 pixels but never below 32: bounds of 300 give 293 and bounds of 20 give
            // 32. Any real change in width lets a later pass raise SizeChanged.
            GraphicsGpuView.Width = Math.Max(32, GraphicsGpuView.Bounds.Width - 7);
            GraphicsGpuView.Visibility = Visibility.Collapsed;
            UpdateLayout();
            // A two-point skin with empty influence lists and no meshes, textures or bones, so the
            // render has a scene without reading game data.
            var points = new[] { Vector3.Zero, Vector3.UnitY };
            var verticesWithoutInfluence = points.ToArray();
            var baseVertices = points.ToArray();
            var normals = points.ToArray();
            var surfaceSkin = new GamePreviewScene.Skin(
                points,
                verticesWithoutInfluence,
                baseVertices,
                normals,
                new[] { Array.Empty<GamePreviewScene.Influence>(), Array.Empty<GamePreviewScene.Influence>() });
            graphicsScene = new GamePreviewScene(
                new List<PreviewMesh>(),
                new List<PreviewTexture>(),
                Array.Empty<GamePreviewScene.Bone>(),
                new[] { surfaceSkin },
                "synthetic layout regression");
            // Clears the fault flag, bumps the version and zeros the next-frame counter. Stopping
            // the timer means only the explicit render below drives the preview.
            graphicsPreviewFaulted = false;
            graphicsPreviewVersion++;
            graphicsPreviewNextFrame = 0;
            graphicsPreviewTimer.Stop();
            fixture.reentered = false;
            fixture.ownedDuringLayout = false;
            fixture.nestedCompleted = false;
            // Attached only after the earlier UpdateLayout, so the handler sees only size changes
            // from layout passes that come after it.
            GraphicsGpuView.SizeChanged += fixture.RenderDuringLayout;
            // Captured before rendering so a failure message shows the state the render started
            // from.
            var state = $"active={GraphicsPreviewActive} busy={graphicsPreviewBusy} faulted={graphicsPreviewFaulted} stage={GraphicsPreviewStage.ActualWidth}x{GraphicsPreviewStage.ActualHeight} pageVisible={PageGraphics.IsEffectivelyVisible} launching={launching}";
            try
            {
                var pending = RenderGraphicsPreview();
                wait.Restart();
                while (!pending.IsCompleted && wait.Elapsed.TotalSeconds < 20)
                {
                    Dispatcher.UIThread.RunJobs();
                    Thread.Sleep(1);
                }
                // IsCompletedSuccessfully is false for a faulted or cancelled task, and also for
                // one still pending after the 20 second wait.
                check(pending.IsCompletedSuccessfully, "Preview did not complete after a layout reentry.");
                check(fixture.reentered && fixture.ownedDuringLayout && fixture.nestedCompleted,
                    $"Layout preview ownership: callback={fixture.reentered}, busy={fixture.ownedDuringLayout}, nestedCompleted={fixture.nestedCompleted}. {state}");
            }
            finally
            {
                // Unhooks the handler first so the cleanup layout cannot start another nested
                // render.
                GraphicsGpuView.SizeChanged -= fixture.RenderDuringLayout;
                GraphicsGpuView.Width = originalWidth;
                ShowPage("Play");
                graphicsScene = null;
                graphicsPreviewSource = "";
                graphicsPreviewVersion++;
            }
        }

        // Renders the preview again from inside the layout pass that the preview's own render starts.
        private sealed class GraphicsPreviewReentryFixture(MainWindow window)
        {
            /// <summary>
            /// Set by the handler: whether it ran, the busy flag at that moment, and whether the
            /// nested render returned an already completed task.
            /// </summary>
            internal bool reentered, ownedDuringLayout, nestedCompleted;

            internal void RenderDuringLayout(object? sender, SizeChangedEventArgs e)
            {
                reentered = true;
                ownedDuringLayout = window.graphicsPreviewBusy;
                nestedCompleted = window.RenderGraphicsPreview().IsCompleted;
            }
        }

        /// <summary>
        /// Loads the saved levels into the sliders and the subtitle box before any handler acts on
        /// them. It publishes the current values to whichever of the mixer and subtitle control
        /// exist, and hooks the save timer, resizing and close events.
        /// </summary>
        private void InitializeAudio()
        {
            var levels = AudioLevels.From(settings);
            MasterVolume.Value = levels.Master;
            MusicVolume.Value = levels.Music;
            SfxVolume.Value = levels.Sfx;
            VoiceVolume.Value = levels.Voice;
            UiVolume.Value = levels.Ui;
            AudioSubtitles.IsChecked = settings.ShowSubtitles;
            UpdateAudioLabels();
            if (audioMixer is not null)
            {
                // The game is given the mixer's MapName before the settings are published to it.
                game.AudioMapName = audioMixer.MapName;
                audioMixer.Publish(settings);
            }
            if (subtitleControl is not null)
            {
                game.SubtitleMapName = subtitleControl.MapName;
                subtitleControl.Publish(settings.ShowSubtitles);
            }
            RefreshAudioOutputs();
            // The tick stops the timer before saving, so each burst of slider changes gives
            // exactly one save.
            audioSaveTimer.Tick += (_, _) =>
            {
                audioSaveTimer.Stop();
                SaveSettings(audioSender, new RoutedEventArgs());
            };
            SizeChanged += (_, _) => UpdateAudioLayout();
            UpdateAudioLayout();
            // A running save timer means a slider change has not yet been saved; it is saved now
            // so closing does not lose it.
            Closing += (_, _) =>
            {
                if (audioSaveTimer.IsEnabled)
                {
                    audioSaveTimer.Stop();
                    SaveSettings(audioSender, new RoutedEventArgs());
                }
            };
            // Closed follows Closing, so any waiting save has already been flushed before the
            // timer is stopped and the mixer and subtitle control are disposed.
            Closed += (_, _) =>
            {
                audioSaveTimer.Stop();
                audioMixer?.Dispose();
                subtitleControl?.Dispose();
            };
        }

        /// <summary>
        /// Pushes settings straight to the running game only off Windows, only while the game runs
        /// and only when its logs object exists. I/O and access errors are swallowed, so a failed
        /// push never interrupts slider handling; the normal save still runs.
        /// </summary>
        private void PublishLiveSettings()
        {
            if (OperatingSystem.IsWindows() || !game.Running || game.Logs is not { } logs)
                return;
            try
            {
                PlatformRuntime.PublishLive(logs, settings);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        private void UpdateAudioLayout()
        {
            // ActualHeight is 0 before the first layout, so the requested Height is used instead.
            // For example, a height of 720 is condensed: rows become 42, the subtitles row 40 and
            // the divider margins 4 above and 8 below.
            var condensed = (ActualHeight > 0 ? ActualHeight : Height) < 760;
            AudioMasterRow.Height = condensed ? 42 : 56;
            foreach (var row in AudioChannels.Children.OfType<AvaloniaGrid>())
                row.Height = condensed ? 42 : 56;
            AudioSubtitlesRow.Height = condensed ? 40 : 48;
            AudioFooterDivider.Margin = new Thickness(0, condensed ? 4 : 8, 0, condensed ? 8 : 14);
        }

        private void UpdateAudioLabels()
        {
            // The "0" format rounds to a whole number, so a value of 72.6 shows as "73%".
            MasterVolumeValue.Text = $"{MasterVolume.Value:0}%";
            MusicVolumeValue.Text = $"{MusicVolume.Value:0}%";
            SfxVolumeValue.Text = $"{SfxVolume.Value:0}%";
            VoiceVolumeValue.Text = $"{VoiceVolume.Value:0}%";
            UiVolumeValue.Text = $"{UiVolume.Value:0}%";
        }

        private void UpdateAudioAvailability()
        {
            // A game id of "file1" selects the first label; any other id, including an empty one,
            // selects the second.
            AudioEditionLabel.Text = settings.Game.Id == "file1" ? "OUTBREAK / FILE #1" : "OUTBREAK / FILE #2";
            AudioChannelNote.Text = "VOLUME BALANCE";
            AudioChannels.Opacity = 1;
            // Master is not in this list; only the four channel sliders are re-enabled and lose
            // their tooltips.
            foreach (var slider in new[] { MusicVolume, SfxVolume, VoiceVolume, UiVolume })
            {
                slider.IsEnabled = true;
                slider.ToolTip = null;
            }
        }

        private void RefreshAudioOutputs()
        {
            // The flag makes AudioOutputChanged ignore the selection changes caused by replacing
            // the items. The finally block clears it even if enumeration throws.
            refreshingAudioOutputs = true;
            try
            {
                // On Windows the list comes from the enumerated devices plus the saved id and
                // name. Elsewhere a single "System default" entry with an empty id is offered.
                AudioOutputPicker.ItemsSource = OperatingSystem.IsWindows()
                    ? AudioOutputs.Choices(AudioOutputs.Enumerate(), settings.AudioOutputId ?? "", settings.AudioOutputName ?? "")
                    : new AudioOutput[] { new("", "System default", true) };
                // An empty id selects the system default entry, which is also used when no output
                // has been saved.
                AudioOutputPicker.SelectedValue = OperatingSystem.IsWindows() ? (settings.AudioOutputId ?? "") : "";
                UpdateAudioOutputHint();
            }
            finally
            {
                refreshingAudioOutputs = false;
            }
        }

        private void UpdateAudioOutputHint()
        {
            // The hint appears only for a selected entry marked unavailable; an empty selection
            // hides it.
            var unavailable = AudioOutputPicker.SelectedItem is AudioOutput output && !output.Available;
            AudioOutputHint.Text = unavailable ? "Output unavailable. The game will use " + PlatformText.SystemName + " default." : "";
            AudioOutputHint.Visibility = unavailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enumerating again each time the picker opens lets it list devices connected since the
        /// last refresh.
        /// </summary>
        private void AudioOutputOpened(object? sender, EventArgs e) => RefreshAudioOutputs();

        /// <summary>
        /// Ignores changes before initialization, during a refresh and off Windows. The id is
        /// always stored, but the name only for an available device, so choosing an unavailable
        /// entry keeps the last known name. The save is immediate, not timed.
        /// </summary>
        private void AudioOutputChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!initialized || refreshingAudioOutputs || AudioOutputPicker.SelectedItem is not AudioOutput output)
                return;
            if (!OperatingSystem.IsWindows())
                return;
            settings.AudioOutputId = output.Id;
            if (output.Available)
                settings.AudioOutputName = output.Name;
            UpdateAudioOutputHint();
            SaveSettings(audioSender, new RoutedEventArgs());
        }

        private void ReadAudioSettings()
        {
            // A null IsChecked counts as off.
            settings.ShowSubtitles = AudioSubtitles.IsChecked == true;
            // Math.Round uses banker's rounding by default, so 49.5 becomes 50 and 50.5 also
            // becomes 50.
            settings.MasterVolume = (int)Math.Round(MasterVolume.Value);
            settings.MusicVolume = (int)Math.Round(MusicVolume.Value);
            settings.SfxVolume = (int)Math.Round(SfxVolume.Value);
            settings.VoiceVolume = (int)Math.Round(VoiceVolume.Value);
            settings.UiVolume = (int)Math.Round(UiVolume.Value);
        }

        /// <summary>
        /// Subtitle changes are published and saved at once, with no timer involved.
        /// </summary>
        private void SubtitlesChanged(object? sender, RoutedEventArgs e)
        {
            if (!initialized)
                return;
            settings.ShowSubtitles = AudioSubtitles.IsChecked == true;
            subtitleControl?.Publish(settings.ShowSubtitles);
            PublishLiveSettings();
            SaveSettings(audioSender, new RoutedEventArgs());
        }

        /// <summary>
        /// Every move updates the labels, settings, mixer and running game straight away.
        /// Restarting the timer each time delays the save until the sliders have been still for one
        /// full timer interval.
        /// </summary>
        private void AudioChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            if (!initialized)
                return;
            UpdateAudioLabels();
            ReadAudioSettings();
            audioMixer?.Publish(settings);
            PublishLiveSettings();
            audioSaveTimer.Stop();
            audioSaveTimer.Start();
        }

        /// <summary>
        /// Only the slider values are changed here; nothing in this method updates the labels or
        /// settings directly.
        /// </summary>
        private void ResetAudio(object? sender, RoutedEventArgs e)
        {
            MasterVolume.Value = 100;
            MusicVolume.Value = SfxVolume.Value = VoiceVolume.Value = UiVolume.Value = 100;
        }

        /// <summary>
        /// Turning movies off suspends the player and cancels every preparation. It empties the
        /// cache and the key so turning movies back on starts again. The setting is saved at once,
        /// and a failed save is shown in the status text.
        /// </summary>
        private void LauncherBackgroundMoviesChanged(object? sender, RoutedEventArgs e)
        {
            if (!initialized)
                return;
            settings.LauncherBackgroundMovies = LauncherBackgroundMovies.IsChecked == true;
            if (!settings.LauncherBackgroundMovies)
            {
                backgroundPlayer?.Suspend(true);
                foreach (var preparation in backgroundPreparations.Values)
                {
                    preparation.Cancel.Cancel();
                    // Each cancellation source is disposed only after its task finishes, so the
                    // running preparation never sees a disposed source.
                    preparation.Work.ContinueWith(_ => preparation.Cancel.Dispose(), TaskScheduler.Default);
                }
                backgroundPreparations.Clear();
                backgroundKey = "";
                backgroundProgress = null;
            }
            RefreshBackgroundVideos();
            UpdateArtworkVisibility();
            try
            {
                settings.Save();
                Status.Text = settings.LauncherBackgroundMovies
                    ? "Launcher background movies enabled."
                    : "Launcher background movies disabled. Using placeholder images.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Status.Text = "Settings could not be saved: " + exception.Message;
            }
        }

        private void InitializeBackgroundVideos()
        {
            // The player gets both movie elements and a callback that re-evaluates the artwork
            // layers.
            backgroundPlayer = new BackgroundVideoPlayer(BackgroundMovieA, BackgroundMovieB, UpdateArtworkVisibility);
            WindowStateChanged += RefreshBackgroundVideos;
            Loaded += (_, _) => RefreshBackgroundVideos();
            // Setting backgroundClosing first makes later refreshes, progress reports and finished
            // preparations return without touching the disposed player.
            Closed += (_, _) =>
            {
                backgroundClosing = true;
                foreach (var preparation in backgroundPreparations.Values)
                    preparation.Cancel.Cancel();
                backgroundPlayer.Dispose();
            };
        }

        private void UpdateArtworkVisibility()
        {
            // The scene shows only on the Play page. The image shade and the video shade and
            // vignette swap depending on whether video is playing.
            BackgroundScene.Visibility = currentPage == "Play" ? Visibility.Visible : Visibility.Collapsed;
            var hasVideo = backgroundPlayer?.HasVideo == true;
            ImageBackgroundShade.Visibility = hasVideo ? Visibility.Collapsed : Visibility.Visible;
            VideoBackgroundShade.Visibility = hasVideo ? Visibility.Visible : Visibility.Collapsed;
            VideoVignette.Visibility = VideoBackgroundShade.Visibility;
            // The artwork layer collapses only when both backdrops are empty and no video is
            // playing.
            ArtworkLayer.Visibility = Backdrop.Source is null && OutgoingBackdrop.Source is null && !hasVideo
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void SetLaunching(bool value)
        {
            launching = value;
            // Refreshing after the change pauses playback during a launch and resumes it after.
            RefreshBackgroundVideos();
        }

        private void RefreshBackgroundVideos()
        {
            // backgroundRemoving also blocks any refresh while it is set.
            if (backgroundPlayer is null || backgroundClosing || backgroundRemoving)
                return;
            // These reasons come from settings, arguments or the system and stop preparation as
            // well as playback. The page, a running game, a launch and minimizing only pause the
            // player.
            var suspend = !settings.LauncherBackgroundMovies || args.Contains("--public-preview")
                || !SystemParameters.ClientAreaAnimation || staticCapture;
            backgroundPlayer.Suspend(suspend || currentPage != "Play" || game.Running
                || launching || WindowState == AvaloniaWindowState.Minimized);
            RefreshBackgroundVideoActivity();
            // Before loading or when suspended for a settings reason, nothing is prepared; a
            // paused player still reaches the preparation below.
            if (!IsLoaded || suspend)
                return;

            var edition = settings.Game.Id;
            var import = settings.ImportFolder(edition);
            // For example, edition "file1" with import folder "D:\Import" gives "file1|D:\Import".
            // An unchanged key means that pair has already been handled.
            var key = edition + "|" + import;
            if (backgroundKey == key)
                return;

            backgroundKey = key;
            backgroundProgress = null;
            // The old edition's clips are cleared at once so they do not keep playing while the
            // new ones are prepared.
            backgroundPlayer.SetPlaylist(edition, Array.Empty<string>());
            // With no folder or no import.json there is nothing to prepare. The key stays set, so
            // later refreshes return early until it changes.
            if (import.Length == 0 || !File.Exists(Path.Combine(import, "import.json")))
                return;
            if (!backgroundPreparations.TryGetValue(key, out var preparation))
            {
                var cancellation = new CancellationTokenSource();
                var home = Settings.Home;
                // Progress<T> invokes this on the context captured when it is created. Reports
                // after closing, cancellation or a key change are dropped, so old progress cannot
                // overwrite the activity of the current edition.
                var progress = new Progress<ImportProgress>(value =>
                {
                    if (backgroundClosing || cancellation.IsCancellationRequested || backgroundKey != key)
                        return;
                    backgroundProgress = value;
                    RefreshBackgroundVideoActivity();
                });
                // Runs on the thread pool. Cancellation gives an empty clip list, and the listed
                // I/O, JSON, HTTP, Win32 and state errors are traced and also give an empty list.
                preparation = new(cancellation, Task.Run(async () =>
                {
                    try
                    {
                        return await BackgroundVideos.Prepare(import, edition, home, cancellation.Token, progress);
                    }
                    catch (OperationCanceledException)
                    {
                        return Array.Empty<string>();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                        or System.Text.Json.JsonException or HttpRequestException
                        or Win32Exception or InvalidOperationException)
                    {
                        Trace.WriteLine("Background video preparation: " + exception.Message);
                        return Array.Empty<string>();
                    }
                }));
                // Cached by key so a later refresh for the same pair reuses the task rather than
                // starting another.
                backgroundPreparations.Add(key, preparation);
            }
            // Not awaited; the clips are applied whenever the task finishes.
            _ = ApplyBackgroundVideos(key, edition, preparation);
            RefreshBackgroundVideoActivity();
        }

        private async Task ApplyBackgroundVideos(string key, string edition,
            VideoPreparation preparation)
        {
            // Clips are applied only if movies are still on, the window is not closing or
            // removing, and the key is still current. This exact preparation must also still be
            // cached, so results from a replaced or dropped preparation are thrown away.
            var clips = await preparation.Work;
            if (settings.LauncherBackgroundMovies && !backgroundClosing && !backgroundRemoving
                && backgroundKey == key && backgroundPreparations.TryGetValue(key, out var current)
                && ReferenceEquals(current, preparation))
            {
                backgroundPlayer?.SetPlaylist(edition, clips);
            }
            RefreshBackgroundVideoActivity();
        }

        /// <summary>
        /// Drops the cached preparation for the current game's key only if it has finished,
        /// disposing its cancellation source; a preparation still running is kept.
        /// </summary>
        private void PrepareImportedBackgroundVideos()
        {
            var key = settings.Game.Id + "|" + settings.ImportFolder();
            if (backgroundPreparations.TryGetValue(key, out var preparation) && preparation.Work.IsCompleted)
            {
                backgroundPreparations.Remove(key);
                preparation.Cancel.Dispose();
            }
            // Clearing the key forces the next refresh past its unchanged-key return, so
            // preparation runs again for the current import.
            backgroundKey = "";
            RefreshBackgroundVideos();
        }
    }
}
