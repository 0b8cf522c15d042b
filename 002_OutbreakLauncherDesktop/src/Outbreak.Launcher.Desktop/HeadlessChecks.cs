/*
 * Runs the launcher's main window on Avalonia's headless platform and drives its real controls to
 * confirm that bindings, camera options, graphics, audio, navigation, developer options, logs,
 * co-op modes and background video reach the shared settings and the screen. The platform and
 * storage are configured first, then the window is built and the dispatcher is pumped by hand.
 * Each section sets control values, pumps pending jobs and checks both `window.settings` and,
 * where it matters, settings reloaded from disk. Rendered pages are saved as PNGs, video decoding
 * is checked only when FFmpeg is found, and `report.json` is written last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Text.Json;
using Outbreak.Launcher.Desktop.Controls;
using System.Linq;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace Outbreak.Launcher.Desktop;

// Regression checks and screenshots that drive the same Avalonia controls as the shipped app.
static class HeadlessChecks
{
    /// <summary>
    /// Expects the value after "--headless-check" to be the output folder. A failed check throws
    /// instead of returning, so the method returns 0 only when every check has passed and the
    /// report has been written.
    /// </summary>
    public static int Run(string[] args)
    {
        var checks = 0;
        // Counts each passed condition into `checks`, which goes into the report. Local helpers
        // such as `CheckMovieDecoderSettings` receive this delegate, so their checks count toward
        // the same total.
        void Ensure(bool condition, string why)
        {
            // The throw ends the run before `report.json` is written, so a missing report means
            // failure.
            if (!condition) throw new IOException(why);
            checks++;
        }
        var output = args[Array.IndexOf(args, "--headless-check") + 1];
        Directory.CreateDirectory(output);
        // Stale JSON could make a crashed run look successful.
        File.Delete(Path.Combine(output, "report.json"));
        // Skia drawing is kept on (`UseHeadlessDrawing = false`) so `CaptureRenderedFrame` returns
        // real pixels for the screenshots. `SetupWithoutStarting` starts no application lifetime,
        // so every UI update below depends on the explicit `RunJobs` calls.
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseSkia().SetupWithoutStarting();
        // Settings, sessions and logs go under the output folder, so the run never reads or
        // changes the user's own data.
        var home = Path.Combine(Path.GetFullPath(output), "data");
        Storage.Configure(PlatformPaths.FindRoot(AppContext.BaseDirectory), home);
        // Initialization runs on a thread-pool thread and is waited on synchronously, so storage
        // is ready before the window reads it.
        Task.Run(() => Storage.Initialize(PlatformPaths.FindRoot(AppContext.BaseDirectory))).GetAwaiter().GetResult();
        var window = new MainWindow(["--data-home", home, "--static-capture"]);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var timer = Stopwatch.StartNew();
        // Pumps the dispatcher for up to 60 seconds until the window is loaded and its artwork
        // task has finished. It always waits at least one second: a load that finishes at 0.3 s
        // still pumps until 1 s. On timeout the loop just exits and the checks run against
        // whatever has loaded.
        while (timer.Elapsed.TotalSeconds < 60 && !(window.IsLoaded && window.ArtworkLoad.IsCompleted && timer.Elapsed.TotalSeconds >= 1)) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        // Looks controls up by name and throws with that name, so a renamed control fails clearly
        // instead of with a null dereference.
        T F<T>(string name) where T : Control => window.FindControl<T>(name) ?? throw new IOException("Missing RC1 control: " + name);

        checks = 0;
        window.ShowPage("Controller");
        Dispatcher.UIThread.RunJobs();
        var devices = F<ComboBox>("InputDevicePicker");
        // Requires a device whose kind is "keyboard". If there is none, `First` throws and the run
        // ends without a report.
        devices.SelectedItem = devices.Items.OfType<InputDevice>().First(d => d.Kind == "keyboard");
        Dispatcher.UIThread.RunJobs();
        Ensure(F<StackPanel>("KeyboardStickBindingsPanel").IsVisible && F<UniformGrid>("KeyboardStickBindings").Children.Count == 4, "The common launcher lost the RC2 keyboard voice-command bindings.");
        // Test real remapping even while the live settings page is visible.
        var up = window.GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == "Up");
        up.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Ensure(F<Grid>("CapturePanel").IsVisible, "Keyboard remapping did not enter capture mode.");
        up.Focus();
        // The key press goes to the focused button, as a real press would. The check then requires
        // Up to store 38 and CameraUp, which previously held that key, to be cleared to 0.
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Dispatcher.UIThread.RunJobs();
        Ensure(window.settings.Keyboard["Up"] == 38 && window.settings.Keyboard["CameraUp"] == 0, $"Remapping movement to an arrow did not release its old voice command (Up={window.settings.Keyboard["Up"]}, CameraUp={window.settings.Keyboard["CameraUp"]}, capture={F<TextBlock>("CaptureHint").Text}).");
        // Releases the key so no held state carries over into the following checks.
        window.KeyRelease(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Dispatcher.UIThread.RunJobs();
        // The predicate makes only key 38 read as held, so the mapping must produce exactly `new
        // Pad(1)`.
        Ensure(InputMapping.Keyboard(window.settings.Keyboard, k => k == 38, false) == new Pad(1), "Keyboard movement must send only the digital D-pad after remapping.");
        // Restores default bindings so later screenshots show the stock map.
        F<Button>("ResetBindingsButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        F<Button>("ModernCameraTab").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Ensure(F<StackPanel>("ModernCameraPanel").IsVisible && !F<StackPanel>("InputBindingsPanel").IsVisible, "Modern camera tab does not show its panel.");
        Ensure(!window.settings.ModernCamera.Enabled && !F<Slider>("ModernCameraDistance").IsEnabled, "Modern camera must start off with its options disabled.");
        F<CheckBox>("ModernCameraSwitch").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        F<Slider>("ModernCameraDistance").Value = 420;
        F<Slider>("ModernCameraShoulder").Value = 50;
        // Index 1 of the side picker must map to "left" in the saved options.
        F<ComboBox>("ModernCameraSide").SelectedIndex = 1;
        F<CheckBox>("ModernCameraInvert").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        var cameraOptions = window.settings.ModernCamera;
        Ensure(cameraOptions.Enabled && cameraOptions.Distance == 420 && cameraOptions.Shoulder == 50 && cameraOptions.ShoulderSide == "left" && cameraOptions.InvertY && F<Slider>("ModernCameraDistance").IsEnabled, "Modern camera controls do not reach saved settings.");
        // Check both the launch settings and the displayed values.
        Ensure(ModernCamera.Environment(cameraOptions)["REO_CAMERA_TPS"].StartsWith("distance=420,side=-50,") && F<TextBlock>("ModernCameraDistanceLabel").Text == "Distance: 420", "Modern camera settings do not reach the game environment or labels.");
        F<Button>("ModernCameraResetButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Reset must leave `Enabled` true and restore distance 170, shoulder 45 and non-inverted
        // Y.
        Ensure(window.settings.ModernCamera is { Enabled: true, Distance: 170, Shoulder: 45, InvertY: false }, "Resetting camera settings must keep the switch and restore defaults.");
        // The switch is turned back off so the rest of the run sees the feature off, as it
        // started.
        F<CheckBox>("ModernCameraSwitch").IsChecked = false;
        F<Button>("BindingsTab").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Ensure(!F<StackPanel>("ModernCameraPanel").IsVisible && F<StackPanel>("InputBindingsPanel").IsVisible, "Returning to Button map must hide the modern camera panel.");

        window.ShowPage("Graphics");
        Dispatcher.UIThread.RunJobs();
        window.CheckMovieDecoderSettings(Ensure);
        var vsync = F<ComboBox>("VSync");
        Ensure(vsync.SelectedIndex == 0, "Existing settings must default VSync to On.");
        // Cycles off, adaptive, then on, so the run ends on the default. Each pick is also read
        // back through `Settings.Load`, which shows the change is saved without an explicit
        // `Save`.
        foreach (var (index, expected) in new (int Index, string Value)[] { (1, "off"), (2, "adaptive"), (0, "on") })
        {
            vsync.SelectedIndex = index;
            Ensure(window.settings.ResolvedVSync == expected && Settings.Load(window.root).ResolvedVSync == expected, "VSync selection did not persist: " + expected);
        }
        var dropdown = F<ComboBox>("InternalResolution");
        // The dropdown is opened and the dispatcher pumped so item containers are realized, then
        // it is closed again so it stays out of the screenshots.
        dropdown.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        Ensure(dropdown.GetRealizedContainers().Any(), "Dropdown does not populate RC1 choices.");
        dropdown.IsDropDownOpen = false;
        // Index 2 of the resolution list must store the value 4.
        F<ComboBox>("InternalResolution").SelectedIndex = 2; Ensure(window.settings.InternalResolution == 4, "Resolution selector does not reach shared settings.");
        window.CheckMovieDecoderSettings(Ensure);
        window.ShowPage("Audio");
        Dispatcher.UIThread.RunJobs();
        var slider = F<Slider>("MusicVolume");
        // Setting the template's `Track` value stands in for dragging the thumb. The slider must
        // follow it, and so must the saved volume.
        var track = slider.GetVisualDescendants().OfType<Track>().First();
        track.Value = 37;
        Ensure(slider.Value == 37, "Dragging the audio track does not update its slider.");
        Dispatcher.UIThread.RunJobs();
        // The decrease button is the Avalonia slider's built-in active track.
        Ensure(track.Orientation == Orientation.Horizontal && track.DecreaseButton.Bounds.Width > 0 && track.DecreaseButton.Bounds.Height > 0, "Slider fill track is not laid out horizontally.");
        Ensure(window.settings.MusicVolume == 37, "Audio slider does not reach shared settings.");

        F<CheckBox>("Fullscreen").IsChecked = true;
        Ensure(window.settings.Fullscreen && !F<ComboBox>("WindowSize").IsEnabled, "Fullscreen toggle does not update window controls.");
        // The case list and the disc list must stay in step both ways: index 1 maps to "file2" and
        // index 0 maps to "file1".
        F<ListBox>("GameCasePicker").SelectedIndex = 1;
        Ensure(window.settings.Game.Id == "file2" && F<ListBox>("GamePicker").SelectedIndex == 1, "Case and disc selectors lost synchronization.");
        F<ListBox>("GamePicker").SelectedIndex = 0; Ensure(window.settings.Game.Id == "file1" && F<ListBox>("GameCasePicker").SelectedIndex == 0, "Disc selection does not update the case.");
        // Restores the resolution, volume and windowed mode before the explicit save, so the
        // round-trip check reads volume 100 back.
        F<ComboBox>("InternalResolution").SelectedIndex = 0;
        F<Slider>("MusicVolume").Value = 100;
        F<CheckBox>("Fullscreen").IsChecked = false;
        // The Graphics page button is enabled only when either game is installed, so the check
        // holds on machines with or without game data.
        var installed = DiscImport.Ready(window.settings, "file1") || DiscImport.Ready(window.settings, "file2");
        Ensure(F<Button>("NavGraphics").IsEnabled == installed, "RC1 game pages must wait for an installed game.");
        F<Button>("NavSetup").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Ensure(F<Control>("PageSetup").IsVisible && !F<Control>("PagePlay").IsVisible, "RC1 navigation command is not connected.");
        window.settings.Save();
        Ensure(Settings.Load(window.root).MusicVolume == 100, "Settings cannot round-trip on this OS.");

        window.ShowPage("Developer");
        Dispatcher.UIThread.RunJobs();
        var recordSlowdowns = F<CheckBox>("DevSlowdowns");
        Ensure(!window.settings.Developer.RecordSlowdowns, "Slowdown recording must be off by default.");
        recordSlowdowns.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Ensure(window.settings.Developer.RecordSlowdowns && Settings.Load(window.root).Developer.RecordSlowdowns, "Slowdown recording toggle must reach persisted settings.");
        var strictSlowdowns = F<CheckBox>("DevStrictSlowdowns");
        Ensure(strictSlowdowns.IsEnabled && !window.settings.Developer.StrictSlowdowns, "Sensitive detection must be opt-in and available when recording is enabled.");
        strictSlowdowns.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Ensure(window.settings.Developer.StrictSlowdowns && Settings.Load(window.root).Developer.StrictSlowdowns, "Sensitive detection must persist for the next launch.");
        // Enabling the options only saves a preference. With no game running, the status must read
        // "Not recording" and manual marking must stay disabled.
        Ensure(!F<Button>("MarkPerformanceProblem").IsEnabled && F<TextBlock>("PerformanceRecordingStatus").Text.Contains("Not recording"), "A saved option must not claim an active recorder or enable manual capture before launch.");
        // Leave developer tooling disabled for player-facing captures.
        strictSlowdowns.IsChecked = false;
        recordSlowdowns.IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        // Builds a session folder under the settings home holding one stderr and one stdout log,
        // so the Logs page has content to show.
        var fixtureSession = Path.Combine(Settings.Home, "sessions", "20000101-000000-fixture");
        Directory.CreateDirectory(fixtureSession);
        File.WriteAllText(Path.Combine(fixtureSession, "stderr.log"), "Shared launcher log fixture.\n");
        File.WriteAllText(Path.Combine(fixtureSession, "stdout.log"), "Shared launcher output fixture.\n");
        window.ShowPage("Logs");
        Dispatcher.UIThread.RunJobs();
        Ensure(!F<Control>("LogEmpty").IsVisible && F<TextBox>("DebugLog").Text.Contains("log fixture"), "Session debug log is not displayed.");
        // Index 1 of the stream picker selects the stdout log, whose text must replace the stderr
        // text.
        F<ComboBox>("LogStreamPicker").SelectedIndex = 1;
        Ensure(F<TextBox>("DebugLog").Text.Contains("output fixture"), "Session output selector does not switch logs.");

        // These twelve pages match the `pages = 12` written to the report. Each page must be
        // visible, have finite bounds on every control and render a frame.
        foreach (var page in new[] { "Play", "Graphics", "Audio", "Controller", "Saves", "Coop", "Mods", "Cheats", "Setup", "Launcher", "Logs", "Developer" })
        {
            window.ShowPage(page); Dispatcher.UIThread.RunJobs();
            Ensure(F<Control>("Page" + page).IsVisible, "Page is hidden: " + page);
            Ensure(window.GetVisualDescendants().OfType<Control>().All(c => double.IsFinite(c.Bounds.Width) && double.IsFinite(c.Bounds.Height)), "Invalid control bounds: " + page);
            // The `using` disposes each captured bitmap once it has been saved.
            using var image = window.CaptureRenderedFrame();
            Ensure(image is not null, "Page did not render: " + page);
            image.Save(Path.Combine(output, page + ".png"));
        }
        window.ShowPage("Coop");
        F<RadioButton>("ModeHost").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Ensure(window.settings.ResolvedCoopMode == "host" && F<Control>("HostOptions").IsVisible && !F<Control>("JoinOptions").IsVisible, "Host mode did not reveal its RC1 controls.");
        // Extra screenshots capture the host-only and join-only controls, which the plain Coop
        // capture does not show.
        using (var image = window.CaptureRenderedFrame()) image.Save(Path.Combine(output, "Coop-host.png"));
        F<RadioButton>("ModeJoin").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Ensure(window.settings.ResolvedCoopMode == "join" && F<Control>("JoinOptions").IsVisible && !F<Control>("HostOptions").IsVisible, "Join mode did not reveal its RC1 controls.");
        using (var image = window.CaptureRenderedFrame()) image.Save(Path.Combine(output, "Coop-join.png"));
        // Switches back to offline so co-op is left in its default mode.
        F<RadioButton>("ModeOffline").IsChecked = true;
        window.ShowPage("Setup");
        var developer = F<Expander>("DeveloperFiles");
        // The developer-files section is shown only when the layout is not packaged. Its expand
        // check runs only where it is visible.
        Ensure(developer.IsVisible == !AppLayout.Packaged(window.root), "Developer setup visibility does not match the installation type.");
        if (developer.IsVisible)
        {
            developer.IsExpanded = true; Dispatcher.UIThread.RunJobs();
            Ensure(developer.GetVisualDescendants().OfType<Border>().Any(b => b.Name == "OptionsBody" && b.IsVisible && b.Bounds.Height > 0), "RC1 expandable section did not open.");
            developer.IsExpanded = false;
        }
        window.CheckGraphicsPreviewReentry(Ensure);
        window.CheckHostingSummary(Ensure);
        window.CheckActivityOverlay(Ensure, output);

        var mediaChecked = false;
        string? mediaFfmpeg = null;
        // An `IOException` from `Ffmpeg()` means no decoder. The video checks are then skipped,
        // unless "--require-media" was passed, in which case the run fails.
        try { mediaFfmpeg = PlatformServices.Ffmpeg(); } catch (IOException) { }
        Ensure(!args.Contains("--require-media") || mediaFfmpeg is not null, "This regression run requires a real FFmpeg decoder; video checks must not be skipped.");
        if (mediaFfmpeg is not null)
        {
            var movie = Path.Combine(Path.GetFullPath(output), "decoder-fixture.avi");
            var ffmpeg = new ProcessStartInfo(mediaFfmpeg) { UseShellExecute = false, RedirectStandardError = true };
            // Generates a one-second 64×64 test pattern at 10 fps, encoded as MPEG-4 in an AVI.
            // `-y` overwrites any fixture left by an earlier run.
            foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=10", "-t", "1", "-c:v", "mpeg4", movie })
                ffmpeg.ArgumentList.Add(argument);
            using (var process = Process.Start(ffmpeg)!)
            {
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // FFmpeg. The exit must happen within 15 seconds with code 0.
                var errors = process.StandardError.ReadToEnd();
                Ensure(process.WaitForExit(15000) && process.ExitCode == 0, "Bundled FFmpeg fixture failed: " + errors);
            }

            using var surface = new VideoSurface();
            var opened = false;
            // The handler is attached before `Open`, so an early `MediaOpened` is not missed.
            surface.MediaOpened += (_, _) => opened = true;
            surface.Open(movie); surface.Play();
            var wait = Stopwatch.StartNew();
            while (!opened && wait.Elapsed.TotalSeconds < 15) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
            Ensure(opened && surface.HasVideo, "Background-video worker did not decode frames.");
            // The fixture lasts one second, so the reported duration must fall between 0.8 and 1.2
            // seconds.
            Ensure(surface.NaturalDuration is { } duration && Math.Abs(duration.TotalSeconds - 1) < 0.2, "Background video duration was not read.");
            surface.Pause();
            // After pausing, the position is sampled and the dispatcher pumped for 0.4 seconds.
            // The position must then match exactly.
            var paused = surface.Position.TotalSeconds;
            var still = Stopwatch.StartNew();
            while (still.Elapsed.TotalSeconds < 0.4) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
            Ensure(surface.Position.TotalSeconds == paused, "Paused background video kept advancing.");
            // The handler is attached before `Play` resumes, so an end that arrives quickly is
            // still seen.
            var ended = false; surface.MediaEnded += (_, _) => ended = true;
            surface.Play();
            wait.Restart();
            while (!ended && wait.Elapsed.TotalSeconds < 10) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
            Ensure(ended && surface.Position.TotalSeconds > .8, "Background video did not reach its end.");
            // Once playback ends, the decode task must be complete and the decoder handle
            // released.
            Ensure(surface.DecodeCompletion.IsCompleted && !surface.HasDecoder, "Completed video retained a disposed decoder handle.");
            surface.Close();
            Ensure(!surface.HasVideo, "Stopped video retained its frame.");
            // Exercise rapid abandonment and seeking.
            var completions = new List<Task>();
            // Thirty open, play and close cycles. Every third cycle (i = 0, 3, …, 27, ten in all)
            // also waits up to 3 s for a first frame and seeks to 0.8 s. The task read after the
            // seek is kept as well, giving 40 tasks.
            for (var i = 0; i < 30; i++)
            {
                surface.Open(movie); surface.Play();
                completions.Add(surface.DecodeCompletion);
                if (i % 3 == 0)
                {
                    // Confirm the first frame of each restart cycle.
                    var started = Stopwatch.StartNew();
                    while (!surface.HasVideo && started.Elapsed.TotalSeconds < 3) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(2); }
                    surface.Position = TimeSpan.FromSeconds(.8);
                    completions.Add(surface.DecodeCompletion);
                }
                surface.Close();
                Dispatcher.UIThread.RunJobs();
            }
            var safeStop = Stopwatch.StartNew();
            // Allows up to 10 seconds for every tracked decode task to finish. Any task that is
            // still running, faulted or cancelled then fails the check.
            while (completions.Any(t => !t.IsCompleted) && safeStop.Elapsed.TotalSeconds < 10) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(2); }
            Ensure(completions.All(t => t.IsCompletedSuccessfully) && !surface.HasDecoder, "Cancelled/seeking video left a decoder running or faulted during close.");
            window.CheckBackgroundVideoNavigation(movie, Ensure);
            mediaChecked = true;
        }

        // Writes each control's type, name, bounds and background as a text dump for comparing
        // runs.
        File.WriteAllText(Path.Combine(output, "visual-brushes.txt"), string.Join("\n", window.GetVisualDescendants().OfType<Control>().Select(c => $"{c.GetType().Name} {c.Name} {c.Bounds} bg={c.GetValue(TemplatedControl.BackgroundProperty)}")));
        // Write reference diagnostics for text-rendering checks.
        if (OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true") Console.WriteLine("::notice title=GDI metrics Segoe UI (size:height/ascent/descent)::" + Outbreak.Launcher.Desktop.Compatibility.GdiText.Metrics("Segoe UI"));
        window.Close();
        // The report is written last with `ok = true`, so its presence alone marks a run in which
        // every check passed. `mediaChecked` records whether the video section ran.
        File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { ok = true, pages = 12, checks, mediaChecked }));
        return 0;
    }
}
