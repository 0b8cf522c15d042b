/*
 * Guides setup and keeps launcher status current. RefreshReadyCheck checks for a build, a Vulkan
 * driver and free disk space. NextStepFor turns those checks and the game source's disc check into
 * a next-step card for the active edition and a second card for the other one. RefreshNextStep
 * stores the chosen action in nextAction, which NextStepClicked later acts on. Per-edition disc
 * results are cached in readinessDiscChecks, and readinessStatus remembers the launcher's own
 * status text so later refreshes can replace it. The file also handles the status toast, graphics
 * card detection for the driver link, colour and developer settings, performance reports and the
 * storage folder.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Outbreak.Launcher.Desktop.Compatibility;
namespace Outbreak.Launcher.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns the bytes free on the drive that holds Settings.Home. It returns -1 when the drive
    /// can't be inspected, and callers treat -1 as enough room, so a failed probe doesn't block
    /// setup.
    /// </summary>
    static long FreeSpace()
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Settings.Home)!).AvailableFreeSpace;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Divides by 2^30 and keeps at most one decimal, so 10_737_418_240 bytes gives "10 GB" and
    /// 1_610_612_736 gives "1.5 GB".
    /// </summary>
    static string Gigabytes(long bytes) => (bytes / 1_073_741_824.0).ToString("0.#") + " GB";

    void RefreshReadyCheck()
    {
        bool packaged = AppLayout.Packaged(root);
        // With the local build kit this asks whether the kit is available for the current game.
        // Otherwise it asks whether the executable exists, which makes workingBuild equal to
        // built.
        bool workingBuild = LocalBuildKit ? LocalGameBuild.Available(root, settings.Game.Id) : File.Exists(settings.GetExe());
        bool built = File.Exists(settings.GetExe());
        bool vulkan = VulkanInstalled();
        long free = FreeSpace();
        // Space matters only before the first build. An existing executable, or unknown free space
        // (-1), counts as roomy; otherwise free space must reach SetupSpace.
        bool roomy = built || free < 0 || free >= SetupSpace;
        RefreshNextStep(packaged, workingBuild, built, vulkan, roomy);
    }

    /// <summary>
    /// Chooses a driver download target from the card names joined into one string. Vendors are
    /// checked in a fixed order, so a list that matches several takes the first. With no match, or
    /// an empty list after skipped or failed detection, it falls back to the OS update settings on
    /// Windows or macOS, and to a general Vulkan page elsewhere.
    /// </summary>
    static string DriverPage(IEnumerable<string> cards)
    {
        string devices = string.Join(" ", cards);
        if (devices.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            return "https://www.nvidia.com/en-us/drivers/";
        if (devices.Contains("AMD", StringComparison.OrdinalIgnoreCase) || devices.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return "https://www.amd.com/en/support/download/drivers.html";
        if (devices.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return "https://www.intel.com/content/www/us/en/support/detect.html";
        if (OperatingSystem.IsWindows()) return "ms-settings:windowsupdate";
        if (OperatingSystem.IsMacOS()) return "x-apple.systempreferences:com.apple.Software-Update-Settings.extension";
        return "https://vulkan.lunarg.com/";
    }

    void OpenExternal(string target)
    {
        // Opens a URL or settings URI through the shell. A launch failure becomes status text
        // instead of an exception.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { Status.Text = "Could not open " + target; }
    }

    (string Title, string Detail, NextAction Action) NextStepFor(string edition, bool packaged, bool kit, bool built, bool vulkan, bool roomy)
    {
        // Picks one card for an edition, in priority order: setup in progress, incomplete packaged
        // download, the build-kit path (data folder, source, disc validity, build), then a missing
        // build. An empty title means nothing is left to do, and callers read that as ready.
        string source = settings.GetGameSource(edition);
        // Prefers the live discCheck when it matches this source and edition, and otherwise uses
        // the cached result for the edition. The next line drops any check whose source no longer
        // matches, so a result for an old ISO path shows as still checking.
        DiscCheck? check = discCheck?.Matches(source, edition) == true ? discCheck : readinessDiscChecks.GetValueOrDefault(edition);
        if (check?.Matches(source, edition) != true) check = null;
        // A running import, marked by a non-null importCancellation, overrides every other step
        // for a playable edition.
        if (Playable(edition) && importCancellation != null)
            return ("Setting up the game", "Progress is shown below. This happens only once.", NextAction.None);
        if (Playable(edition) && !kit && packaged)
            return ("This download is incomplete", "Extract the complete release ZIP into a new folder, then open the launcher from there.", NextAction.Releases);
        if (Playable(edition) && kit)
        {
            // A data-folder problem matters only before the first local build. Its message becomes
            // the card's detail text.
            if ((!built && LocalBuildKit) && LocalGameBuild.DataFolderProblem(Settings.Home) is { } dataProblem)
                return ("Choose a shorter folder", dataProblem, NextAction.Setup);
            if (vulkan && File.Exists(source))
            {
                // The card disappears only when the import is done and the executable exists.
                if (DiscImport.Ready(settings, edition) && built)
                    return ("", "", NextAction.None);
                if (check == null)
                    return ("Checking your game source...", "This takes a few seconds.", NextAction.None);
                if (!check.Ok)
                    return ("This game source can't be used", check.Message, NextAction.ChooseIso);
                // The disk-space warning is appended only when roomy is false.
                return ("Build the game", "One-time setup: imports your disc and compiles the game. It downloads build tools (about 173 MB) and can take a while." + (roomy ? "" : " Free up disk space first: about 10 GB is needed."), NextAction.Build);
            }
            // Vulkan is present but the source file is missing, so the wording depends on whether
            // this edition uses a PAK or an ISO.
            if (vulkan)
                return ("Choose your game source", settings.UsesGamePak(edition) ? "Select a complete game PAK exported by this launcher." : "Select your own game ISO. " + DiscValidation.RequiredFor(edition), NextAction.ChooseIso);
            // Without Vulkan, the driver comes before choosing a source.
            return ("Update your graphics driver", "The game needs a Vulkan graphics driver. Install the latest driver from your graphics card maker.", NextAction.Driver);
        }
        if (Playable(edition))
            return ("No game build found", "Build reo_recomp in this checkout, or choose Use existing build in Game files.", NextAction.Setup);
        return ("", "", NextAction.None);
    }

    /// <summary>
    /// Maps an action to button text. invalidDisc switches the ChooseIso wording to "another". None
    /// falls through to "Get driver", but callers hide the button for None.
    /// </summary>
    static string NextStepActionLabel(NextAction action, bool invalidDisc, bool gamePak = false) => action switch
    {
        NextAction.Releases => "Open downloads",
        NextAction.Setup => "Game files",
        NextAction.ChooseIso => gamePak ? invalidDisc ? "Choose another PAK" : "Choose PAK" : invalidDisc ? "Choose another ISO" : "Choose ISO",
        NextAction.Build => "Build game",
        _ => "Get driver"
    };

    /// <summary>
    /// Fills the main card from the active edition and the measure card from the other edition.
    /// Only the active edition's action goes into nextAction.
    /// </summary>
    void RefreshNextStep(bool packaged, bool kit, bool built, bool vulkan, bool roomy)
    {
        // Caches the latest check under its game id, so it survives an edition switch and feeds
        // NextStepFor's fallback.
        if (discCheck != null) readinessDiscChecks[discCheck.Game] = discCheck;
        var (title, detail, action) = NextStepFor(settings.Game.Id, packaged, kit, built, vulkan, roomy);
        nextAction = action;
        NextStep.Visibility = title.Length == 0 ? Visibility.Hidden : Visibility.Visible;
        NextStepTitle.Text = title;
        NextStepDetail.Text = detail;
        NextStepButton.Visibility = action == NextAction.None ? Visibility.Hidden : Visibility.Visible;
        // The button says "another" only if the current check failed and still matches the
        // selected source.
        NextStepButton.Content = NextStepActionLabel(action, discCheck?.Ok == false && discCheck.Matches(settings.GetGameSource(), settings.Game.Id), settings.UsesGamePak());
        // The button stays disabled while updating, running, launching or backing up.
        NextStepButton.IsEnabled = !updating && !game.Running && !launching && !backingUp;

        // Keep the inactive edition's requirement just as visible.
        string other = settings.Game.Id == "file1" ? "file2" : "file1";
        // The other edition gets its own built, kit and space flags, but shares packaged and
        // vulkan with the active one.
        bool otherBuilt = File.Exists(settings.GetExe(other));
        bool otherKit = LocalBuildKit ? LocalGameBuild.Available(root, other) : otherBuilt;
        long free = FreeSpace();
        var (measureTitle, measureDetail, measureAction) = NextStepFor(other, packaged, otherKit, otherBuilt, vulkan, otherBuilt || free < 0 || free >= SetupSpace);
        NextStepMeasure.Visibility = measureTitle.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        NextStepMeasureTitle.Text = measureTitle;
        NextStepMeasureDetail.Text = measureDetail;
        NextStepMeasureButton.Visibility = measureAction == NextAction.None ? Visibility.Hidden : Visibility.Visible;
        NextStepMeasureButton.Content = NextStepActionLabel(measureAction, readinessDiscChecks.GetValueOrDefault(other) is { Ok: false } otherCheck && otherCheck.Matches(settings.GetGameSource(other), other), settings.UsesGamePak(other));
        // Readiness text: "Not available yet" for an unplayable edition, "Ready to play" when the
        // card is empty, otherwise the card title.
        string readyStatus = !Playable(settings.Game.Id) ? "Not available yet"
            : title.Length == 0 ? "Ready to play"
            : "Next step: " + title;
        // A scan finishes independently of the toast's one-second display.
        // Replace only launcher-owned status text; never hide progress or errors.
        if (Status.Text == "Ready" || Status.Text == readinessStatus)
            Status.Text = readyStatus;
        // Remembered so the next refresh recognises its own earlier text and may overwrite it. Any
        // other status is left alone.
        readinessStatus = readyStatus;
        UpdateStatusLine();
    }

    /// <summary>
    /// Quiet texts are the idle readiness messages built above. They never raise the toast.
    /// </summary>
    static bool QuietStatus(string text)
        => text is "" or "Ready" or "Ready to play" || text.StartsWith("Next step: ", StringComparison.Ordinal);

    void UpdateStatusLine()
    {
        // Called after each readiness refresh, so a toast still showing older text closes once
        // status falls back to a quiet message.
        if (QuietStatus(Status.Text))
            HideStatusToast();     // launcher state already has the Play and Next step surfaces
    }

    /// <summary>
    /// Acts on the action chosen by the last RefreshNextStep; None does nothing. Build awaits the
    /// disc import.
    /// </summary>
    async void NextStepClicked(object? sender, RoutedEventArgs e)
    {
        switch (nextAction)
        {
            case NextAction.Releases:
                Process.Start(new ProcessStartInfo(ReleasesUrl) { UseShellExecute = true });
                break;
            case NextAction.Setup:
                ShowPage("Setup");
                break;
            case NextAction.ChooseIso:
                ChooseIso();
                break;
            case NextAction.Build:
                await ImportSelectedDisc();
                break;
            case NextAction.Driver:
                OpenExternal(DriverPage(graphicsCards));
                break;
        }
    }

    async Task DetectGraphicsCard()
    {
        // Runs only on Windows and is skipped with --public-preview. It lists video controller
        // names as JSON, allows 8 seconds, and on success refreshes readiness so the driver link
        // can name the vendor.
        if (args.Contains("--public-preview") || !OperatingSystem.IsWindows()) return;
        try
        {
            // Avalonia has no managed graphics-device API. This declared Windows
            // inventory query is bounded and decoded only as JSON strings.
            var startInfo = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ArgumentList passes each entry as its own argument, so the whole PowerShell pipeline
            // arrives as the single -Command value.
            foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-Command",
                "@(Get-CimInstance Win32_VideoController -ErrorAction Stop | ForEach-Object { $_.Name }) | ConvertTo-Json -Compress" })
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new IOException("Cannot query graphics card.");
            // Both streams are read before waiting, so a full output pipe can't stall the child
            // process.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(); throw; }
            string json = await output;
            using var document = JsonDocument.Parse(json);
            // Accepts either a JSON array or a single bare string, so one card or several both
            // parse.
            string[] cards = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : [document.RootElement.GetString() ?? ""];
            // A non-zero exit, or no non-empty names, becomes an IOException that carries the
            // stderr text.
            if (process.ExitCode != 0 || !cards.Any(x => x.Length > 0))
                throw new IOException(await errors);
            graphicsCards = cards.Where(x => x.Length > 0).ToArray();
            RefreshReadyCheck();   // The card becomes part of the current status.
        }
        catch (Exception error) when (error is IOException or JsonException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            graphicsCards = [];     // Leave a generic target, in case this query fails.
        }
    }

    void UpdateScreenFitHint()
    {
        // Aspect ratio has no effect under stretch. The hint block is looked up by name and may be
        // absent.
        AspectRatio.IsEnabled = settings.ResolvedFit != "stretch";
        var hint = this.FindNameScope()?.Find("ScreenFitHint") as TextBlock;
        if (hint == null) return;
        hint.Text = settings.ResolvedFit switch
        {
            "stretch" => "Fills the window. Picture proportions follow the window size.",
            "center" => "Keeps the original pixel height, centered. Shrinks only when needed to fit.",
            "fill" => "Fills the window at the selected ratio. Edges may be cropped.",
            _ => "Centers the picture at the selected ratio, with black borders where needed."
        };
        // Adds a sentence for non-4:3 aspects when not stretching, worded by whether widescreen is
        // on.
        if (settings.ResolvedAspect != "4:3" && settings.ResolvedFit != "stretch")
            hint.Text += settings.ResolvedWidescreen
                ? " Widescreen shows more of each room; menus, the HUD and text are stretched, movies stay 4:3."
                : " Stretched widens the original 4:3 picture; the camera view is unchanged.";
    }

    void InitializeColorPreview()
    {
        // Debounced save: each tick saves once and stops the timer. ColorChanged restarts it, so
        // only the last change in a burst triggers a save.
        colorSaveTimer.Tick += (_, _) =>
        {
            colorSaveTimer.Stop();
            SaveSettings(this, new RoutedEventArgs());
        };
        Closed += (_, _) => colorSaveTimer.Stop();
        // A save still pending when the window closes is flushed at once, so slider changes aren't
        // lost.
        Closing += (_, _) =>
        {
            if (colorSaveTimer.IsEnabled)
            {
                colorSaveTimer.Stop();
                SaveSettings(this, new RoutedEventArgs());
            }
        };
        UpdateColorPreview();
    }

    void UpdateColorPreview()
    {
        // Rounded for display only: the sliders keep their raw values.
        int brightness = (int)Math.Round(Brightness.Value);
        double gamma = Math.Round(Gamma.Value, 2);
        BrightnessValue.Text = $"{brightness}%";
        GammaValue.Text = gamma.ToString("F2");
    }

    void ColorChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Ignored before initialization, so loading saved values into the sliders doesn't schedule
        // a save.
        if (!initialized) return;
        UpdateColorPreview();
        InvalidateGraphicsPreview();
        colorSaveTimer.Stop();
        colorSaveTimer.Start();
    }

    void ResetColor(object? sender, RoutedEventArgs e)
    {
        // Setting the values raises ColorChanged, which updates the preview and schedules the
        // save.
        Brightness.Value = 100;
        Gamma.Value = 1;
    }

    void InitializeDeveloper()
    {
        // Copies the saved developer options into their checkboxes.
        DeveloperOptions developer = settings.Developer;
        DevNetworkTrace.IsChecked = developer.NetworkTrace;
        DevTransportLog.IsChecked = developer.TransportLog;
        DevSnapTrace.IsChecked = developer.SnapTrace;
        DevFrameTiming.IsChecked = developer.FrameTiming;
        DevGameClock.IsChecked = developer.GameClock;
        DevCriServer.IsChecked = developer.CriServerTiming;
        DevSlowdowns.IsChecked = developer.RecordSlowdowns;
        DevStrictSlowdowns.IsChecked = developer.StrictSlowdowns;
    }

    /// <summary>
    /// Every developer checkbox shares this handler. It writes all the flags back and saves at
    /// once, with no debounce.
    /// </summary>
    void DeveloperSettingChanged(object? sender, RoutedEventArgs e)
    {
        if (!initialized) return;
        DeveloperOptions developer = settings.Developer;
        developer.NetworkTrace = DevNetworkTrace.IsChecked == true;
        developer.TransportLog = DevTransportLog.IsChecked == true;
        developer.SnapTrace = DevSnapTrace.IsChecked == true;
        developer.FrameTiming = DevFrameTiming.IsChecked == true;
        developer.GameClock = DevGameClock.IsChecked == true;
        developer.CriServerTiming = DevCriServer.IsChecked == true;
        developer.RecordSlowdowns = DevSlowdowns.IsChecked == true;
        developer.StrictSlowdowns = DevStrictSlowdowns.IsChecked == true;
        // Strict slowdowns only apply while recording slowdowns is on.
        DevStrictSlowdowns.IsEnabled = developer.RecordSlowdowns;
        try { settings.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Status.Text = "Could not save settings: " + error.Message; }
    }

    void RefreshDeveloperUi()
    {
        // The game-clock and CRI-server toggles are enabled only for edition "file1".
        DevGameClock.IsEnabled = settings.Game.Id == "file1";
        DevCriServer.IsEnabled = settings.Game.Id == "file1";
        DevStrictSlowdowns.IsEnabled = DevSlowdowns.IsChecked == true;
        DeveloperSessionNote.Visibility = game.Running || launching ? Visibility.Visible : Visibility.Hidden;
        var status = game.PerformanceStatus;
        PerformanceRecordingStatus.Text = status == null ? "Not recording. Enable for your next launch." : status.State + " · " + status.Detail;
        // Marking a problem needs a running game whose recorder is in the "recording" or "limited
        // recording" state.
        MarkPerformanceProblem.IsEnabled = game.Running && status?.State is "recording" or "limited recording";
    }

    void OpenSessionFolders(object? sender, RoutedEventArgs e)
        => OpenFolder(Path.Combine(Settings.Home, "sessions"));

    void RefreshPerformanceNotification()
    {
        var status = game.PerformanceStatus;
        string? latest = status?.Latest;
        // A new latest report path posts one notice. Remembering it stops repeats on later
        // refreshes.
        if (latest != null && performanceNotified != latest)
        {
            performanceNotified = latest;
            Status.Text = "Performance report saved";
        }
        // Likewise, each distinct unavailable detail is shown once.
        if (status?.State == "unavailable" && performanceErrorNotified != status.Detail)
        {
            performanceErrorNotified = status.Detail;
            Status.Text = status.Detail;
        }
    }

    void OpenPerformanceReports(object? sender, RoutedEventArgs e)
    {
        string sessions = Path.Combine(Settings.Home, "sessions");
        // Opens the latest report, or the sessions folder when there is none yet.
        try { OpenFolder(SlowdownMonitor.LatestReport(sessions) ?? sessions); }
        catch (Exception error) { Status.Text = "Could not open reports: " + error.Message; }
    }

    void MarkProblem(object? sender, RoutedEventArgs e)
    {
        // Performance may be null when no recorder is attached; then nothing happens.
        try { game.Performance?.MarkProblem(); }
        catch (Exception error) { Status.Text = "Could not mark problem: " + error.Message; }
    }

    async void ExportPerformanceReport(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Finding and zipping the report run on the thread pool. The suggested file name is
            // built from the report's name.
            string? report = await Task.Run(() => SlowdownMonitor.LatestReport(Path.Combine(Settings.Home, "sessions")));
            if (report == null) { Status.Text = "No performance reports have been saved yet."; return; }
            var dialog = new SaveFileDialog { Title = "Export performance report", Filter = "ZIP archive (*.zip)|*.zip", FileName = "Outbreak-performance-" + Path.GetFileName(report) + ".zip" };
            if (await dialog.ShowDialog(this) != true) return;
            await Task.Run(() => SlowdownMonitor.Export(report, dialog.FileName!));
            Status.Text = "Performance report exported.";
        }
        catch (Exception error) { Status.Text = "Could not export report: " + error.Message; }
    }

    void InitializeStatusToast()
    {
        // The timer hides the toast and every Status assignment may show it. Hovering pauses the
        // timer, and leaving restarts it only while the toast is shown.
        statusToastTimer.Tick += (_, _) => HideStatusToast();
        Status.Assigned += StatusAssigned;
        StatusToast.PointerEntered += (_, _) => statusToastTimer.Stop();
        StatusToast.PointerExited += (_, _) => { if (statusToastShown) statusToastTimer.Start(); };
    }

    /// <summary>
    /// changed is true when the text differs. Reassigning the same text brings back a hidden toast
    /// only if more than one second has passed since the previous assignment, so quick repeats stay
    /// quiet.
    /// </summary>
    void StatusAssigned(bool changed)
    {
        long now = Stopwatch.GetTimestamp();
        bool returning = Stopwatch.GetElapsedTime(statusAssignedAt, now) > TimeSpan.FromSeconds(1);
        statusAssignedAt = now;
        if (QuietStatus(Status.Text))
        {
            HideStatusToast();
            return;
        }
        if (changed || (!statusToastShown && returning))
            ShowStatusToast();
    }

    void ShowStatusToast()
    {
        // Longer text stays longer, from 4 up to 10 seconds. Hovering keeps it onscreen.
        statusToastTimer.Interval = TimeSpan.FromSeconds(
            Math.Clamp(4 + Status.Text.Length * 0.05, 4, 10));
        statusToastTimer.Stop();
        // Avalonia does not always replay PointerEntered if a sticky toast is
        // dismissed under the mouse. Check retained state, not only the event.
        if (!StatusToast.IsPointerOver)
            statusToastTimer.Start();
        string status = Status.Text;
        // " · " splits title from detail, so "recording · 3 files" gives the title "recording" and
        // the detail "3 files". Requiring split > 0 keeps a leading separator from producing an
        // empty title.
        int split = status.IndexOf(" · ", StringComparison.Ordinal);
        StatusToastTitle.Text = split > 0 ? status[..split] : status;
        StatusToastDetail.Text = split > 0 ? status[(split + 3)..] : "";
        StatusToastDetail.Visibility = split > 0 ? Visibility.Visible : Visibility.Hidden;
        if (statusToastShown) return;   // Status changed while the toast was already visible.
        statusToastShown = true;
        StatusToast.Visibility = Visibility.Visible;
        // Before load, or with animations off, opacity snaps instead of fading.
        if (!IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            Motion.StopAnimation(StatusToast, OpacityProperty);
            StatusToast.Opacity = 1;
            return;
        }
        // Fades in over 160 ms while sliding down 10 pixels.
        Motion.Animate(StatusToast, OpacityProperty, null, 1, TimeSpan.FromMilliseconds(160), null);
        Motion.Animate(StatusToastOffset, Avalonia.Media.TranslateTransform.YProperty, -10, 0,
            TimeSpan.FromMilliseconds(220), new Avalonia.Animation.Easings.CubicEaseOut());
    }

    void HideStatusToast()
    {
        // Stopping first means a pending timeout can't fire after a manual hide.
        statusToastTimer.Stop();
        if (!statusToastShown) return;
        statusToastShown = false;
        if (!IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            Motion.StopAnimation(StatusToast, OpacityProperty);
            StatusToast.Opacity = 0;
            StatusToast.Visibility = Visibility.Collapsed;
            return;
        }
        // Fades out over 300 ms, then collapses only if no new toast was shown during the fade.
        Motion.Animate(StatusToast, OpacityProperty, null, 0, TimeSpan.FromMilliseconds(300),
            null, () => { if (!statusToastShown) StatusToast.Visibility = Visibility.Collapsed; });
    }

    void DismissStatusToast(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left click dismisses the toast, and it marks the event handled.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        HideStatusToast();
        e.Handled = true;
    }

    void RefreshStorageUi()
    {
        StoragePath.Text = Settings.Home;
        // Storage can't change during any activity that uses the data folder. storageMessage, when
        // set, replaces the default explanation.
        bool busy = game.Running || launching || backingUp || updating || updateRestarting
            || graphicsPreparing || serverStarting || hostedServer.Running || importCancellation != null
            || accountPreparation != null || storageChanging;
        ChooseStorageButton.IsEnabled = !busy;
        StorageStatus.Text = busy
            ? "Close the game and stop hosting or setup before changing storage."
            : storageMessage ?? "Changing folders copies your data and restarts the launcher. The original folder is kept as a backup.";
    }

    void OpenStorageFolder(object? sender, RoutedEventArgs e)
    {
        // Creates the folder first, so a home folder that doesn't exist yet can still be opened.
        // Failures show the innermost exception's message.
        try { System.IO.Directory.CreateDirectory(Settings.Home); Process.Start(new ProcessStartInfo(Settings.Home) { UseShellExecute = true }); }
        catch (Exception error) { storageMessage = "Could not open the storage folder: " + error.GetBaseException().Message; RefreshStorageUi(); }
    }
}
