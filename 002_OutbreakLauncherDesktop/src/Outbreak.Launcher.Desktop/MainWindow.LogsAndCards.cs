/*
 * Runs several panels of the launcher window: a controller diagram, the launcher font, a log
 * viewer and the memory card list. The controller diagram draws controller artwork and places a
 * binding button and a leader line for each input action, and it lays them out again whenever the
 * canvas is resized. Choosing a font applies it at once, then tries to load a game font built in
 * the background from imported game data. The log viewer shows the tail of a session log or a
 * chosen file, and it reloads only when the path, length or write time changes. The memory card
 * handlers all keep settings, the card list and the enabled controls in step, and they restore the
 * previous selection if saving fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window {
    /// <summary>
    /// Rebuilds the diagram from scratch and returns false when no artwork is loaded, in which case
    /// the plain binding rows are shown instead. The image is added first so that the leader lines
    /// and buttons added after it draw on top.
    /// </summary>
    private bool BuildControllerMap() {
        bindingValues.Clear(); bindingLeaders.Clear(); ControllerDiagram.Children.Clear();
        var ready = controllerArtwork != null;
        ControllerDiagram.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        ControllerArtworkHint.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        BindingRows.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        if (!ready) return false;
        diagramImage = new Image { Source = controllerArtwork, Stretch = Stretch.Fill, IsHitTestVisible = false, UseLayoutRounding = false };
        RenderOptions.SetBitmapInterpolationMode(diagramImage, BitmapInterpolationMode.HighQuality);
        ControllerDiagram.Children.Add(diagramImage);
        foreach (var action in InputMapping.Actions.Select(a => (ActionId: a.Id, a.Label))) {
            var leader = new Polyline { Stroke = VisualPalette.Brush(Palette.TextMuted, 120), StrokeThickness = 1, IsHitTestVisible = false, UseLayoutRounding = false };
            ControllerDiagram.Children.Add(leader);
            bindingLeaders[action.ActionId] = leader;
            ControllerDiagram.Children.Add(CreateMapBinding(action.ActionId, action.Label));
        }
        // Positions are computed from the canvas width, so the layout runs once here and again on
        // every size change.
        LayoutControllerDiagram();
        return true;
    }

    private void ControllerDiagramSizeChanged(object? sender, SizeChangedEventArgs e) => LayoutControllerDiagram();

    private void LayoutControllerDiagram() {
        // Below 100 px of width, or when the artwork area would be under 120 px, the earlier
        // layout is left as it is rather than squeezed.
        if (controllerArtwork == null || diagramImage == null || ControllerDiagram.ActualWidth < 100) return;
        var container = ControllerDiagram.ActualWidth;
        // 328 px are kept for the two side columns of buttons. For example, a container 800 px
        // wide gives min(440, 472) = 440 px of artwork centred at left 180; any container narrower
        // than 448 px stops here.
        var width = Math.Min(440, container - 328);
        if (width < 120) return;
        var height = width * GameControllerArtwork.Height / GameControllerArtwork.Width;
        var left = (container - width) / 2;
        var top = 80;
        var artworkBottom = top + height;
        // The bottom row sits 28 px below whichever is lower, the artwork or y 310, and the canvas
        // height is then grown to fit that 48 px row. For example, artwork 280 px tall ends at
        // 360, so the row is at 388 and the canvas is 436 px high.
        var bottomRow = Math.Max(artworkBottom, 310) + 28;
        var desiredHeight = bottomRow + 48;
        if (Math.Abs(ControllerDiagram.Height - desiredHeight) > 1) ControllerDiagram.Height = desiredHeight;
        diagramImage.Width = width; diagramImage.Height = height;
        Canvas.SetLeft(diagramImage, left); Canvas.SetTop(diagramImage, top);
        var side = new Dictionary<string, Point>();
        // The d-pad actions go in a column at the left edge and the face buttons in a column whose
        // 148 px buttons end flush with the right edge, with rows at y 100, 154, 208 and 262.
        string[] leftActions = ["Up", "Left", "Right", "Down"], rightActions = ["Triangle", "Square", "Circle", "Cross"];
        for (var i = 0; i < leftActions.Length; ++i) {
            side[leftActions[i]] = new Point(0, 100 + i * 54);
            side[rightActions[i]] = new Point(container - 148, 100 + i * 54);
        }
        string[] top4 = ["L1", "L2", "R2", "R1"], bottom4 = ["Select", "L3", "R3", "Start"];
        // Four 140 px buttons spaced 152 px apart span 3 × 152 + 140 = 596 px, so this offset
        // centres the shoulder row and the bottom row. At 800 px the columns start at 102, 254,
        // 406 and 558.
        var columnsLeft = (container - 596) / 2;
        for (var i = 0; i < top4.Length; ++i) {
            side[top4[i]] = new Point(columnsLeft + i * 152, 0);
            side[bottom4[i]] = new Point(columnsLeft + i * 152, bottomRow);
        }
        foreach (var binding in InputMapping.Actions.Select(a => (ActionId: a.Id, a.Label))) {
            // Only actions that have a button get positioned. ControllerAnchors and side must
            // contain every action that does, or the indexer throws.
            if (!bindingButtons.TryGetValue(binding.ActionId, out var button)) continue;
            var anchor = ControllerAnchors[binding.ActionId];
            // Anchors are fractions of the artwork size, so a target of (0.5, 0.5) maps to the
            // centre of the drawn image at any width.
            var target = new Point(left + anchor.X * width, top + anchor.Y * height);
            var sideSlot = leftActions.Contains(binding.ActionId) || rightActions.Contains(binding.ActionId);
            var buttonWidth = sideSlot ? 148.0 : 140;
            var p = side[binding.ActionId]; button.Width = buttonWidth; button.Height = 48;
            Canvas.SetLeft(button, p.X); Canvas.SetTop(button, p.Y);
            var leader = bindingLeaders[binding.ActionId];
            // Side buttons connect from the edge facing the artwork at mid-height (24 px).
            // Shoulder buttons connect from their bottom edge and bottom-row buttons from their
            // top edge.
            var connector = leftActions.Contains(binding.ActionId) ? new Point(p.X + buttonWidth, p.Y + 24)
                : rightActions.Contains(binding.ActionId) ? new Point(p.X, p.Y + 24)
                : new Point(p.X + buttonWidth / 2, p.Y + (top4.Contains(binding.ActionId) ? 48 : 0));
            // The Right leader gets two extra bends, one at 8 px left of the artwork and one 18 px
            // below its target, so it enters the artwork from the left and then reaches its anchor
            // from below.
            leader.Points = binding.ActionId == "Right"
                ? [connector, new Point(left - 8, connector.Y), new Point(target.X, target.Y + 18), target]
                : [connector, target];
        }
    }

    /// <summary>
    /// Marks the action as unbound with Invalid and ends any capture in progress. It then saves the
    /// preferences and rebuilds the rows, and returns focus to the action's button.
    /// </summary>
    private void ClearBinding(string action) {
        CurrentBindings[action] = SDL.GameControllerButton.Invalid;
        CancelCapture(this, new RoutedEventArgs()); SaveInputPreferences(); BuildBindingRows();
        if (bindingButtons.TryGetValue(action, out var button)) button.Focus();
    }

    /// <summary>
    /// Does nothing unless a capture is active, meaning captureTarget names an action.
    /// </summary>
    private void ClearCapturedBinding(object? sender, RoutedEventArgs e) { if (captureTarget.Length != 0) ClearBinding(captureTarget); }

    private void InitializeLauncherSettings() {
        LauncherFontPicker.SelectedValue = settings.ResolvedLauncherFont;
        // The language is fixed to "en", here and when the appearance changes.
        LauncherLanguagePicker.SelectedValue = "en";
        LauncherBackgroundMovies.IsChecked = settings.LauncherBackgroundMovies;
        ApplyLauncherFont();
    }

    private void ApplyLauncherFont() {
        // Any font value other than the two system choices uses the loaded game font, falling back
        // to Segoe UI until that font has loaded.
        var font = settings.ResolvedLauncherFont switch {
            "tahoma" => SystemFont("Tahoma"),
            "segoe-ui" => SystemFont("Segoe UI"),
            _ => ownedGameFont ?? SystemFont("Segoe UI")
        };
        var resources = Application.Current!.Resources;
        // The shared resource is written only when it is missing or holds a different family, so
        // calling this again with no change leaves it untouched.
        if (!resources.TryGetResource("GameDisplayFont", null, out var current) || !Equals(current, font))
            resources["GameDisplayFont"] = font;
        // The hint tells the user the game font is not available yet, and it shows only while
        // "outbreak" is chosen and that font has not loaded.
        LauncherFontHint.Visibility = settings.ResolvedLauncherFont == "outbreak" && !gameFontLoaded ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Outside Windows the name becomes a comma-separated family list with a platform fallback,
    /// which is used if the named font is not installed.
    /// </summary>
    private static FontFamily SystemFont(string name) => OperatingSystem.IsWindows()
        ? new FontFamily(name)
        : new FontFamily(name + ", " + (OperatingSystem.IsMacOS() ? "Helvetica Neue" : "DejaVu Sans"));

    private void LauncherAppearanceChanged(object? sender, SelectionChangedEventArgs e) {
        // Changes raised while the window is still initializing are ignored.
        if (!initialized) return;
        if (LauncherFontPicker.SelectedValue is not string font) return;
        settings.LauncherFont = font;
        settings.LauncherLanguage = "en";
        RefreshGameFont();
        // A failed save is reported in the status bar, but the new font stays applied in memory.
        try { settings.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Status.Text = "Settings could not be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Applies the selected font at once, then builds and loads the game font at most once per
    /// edition, import folder and home combination.
    /// </summary>
    private async void RefreshGameFont() {
        ApplyLauncherFont();
        if (gameFontLoaded) return;
        // Picks the first of the current game, "file1" and "file2" whose import folder holds
        // data/NETBIO00.DAT, and falls back to the current game id when none does.
        var edition = new[] { settings.Game.Id, "file1", "file2" }
            .Distinct().FirstOrDefault(id => File.Exists(Path.Combine(settings.ImportFolder(id), "data", "NETBIO00.DAT")))
            ?? settings.Game.Id;
        var import = settings.ImportFolder(edition);
        var request = edition + "|" + import + "|" + Settings.Home;
        if (request == gameFontRequest) return;
        // The key is recorded before the file check, so a repeat call with the same combination
        // returns early even if this one found no data.
        gameFontRequest = request;
        if (!File.Exists(Path.Combine(import, "data", "NETBIO00.DAT"))) return;
        try {
            var path = await Task.Run(() => GameFont.Ensure(import, edition, Settings.Home));
            // A newer request may have started during the await, and in that case this result is
            // dropped.
            if (gameFontRequest != request) return;
            var family = OwnedFontCollection.Load(path);
            if (family != null) { ownedGameFont = family; gameFontLoaded = true; ApplyLauncherFont(); }
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    private string CurrentLogPath {
        get {
            // A file opened by hand takes priority over the session pickers. An empty string means
            // there is no log to show.
            var path = manualLog;
            if (path is null) {
                if (LogSessionPicker.SelectedItem is not LogSession session) return "";
                // Stream index 1 selects stdout.log, and anything else selects stderr.log.
                path = Path.Combine(session.Directory, LogStreamPicker.SelectedIndex == 1 ? "stdout.log" : "stderr.log");
            }
            return path;
        }
    }

    private void RefreshLogSessions() {
        var preferred = (LogSessionPicker.SelectedItem as LogSession)?.Directory;
        var sessionsRoot = Path.Combine(Settings.Home, "sessions");
        // Keeps at most 40 session folders, ordered by name in descending order.
        var sessions = Directory.Exists(sessionsRoot)
            ? Directory.EnumerateDirectories(sessionsRoot).OrderDescending().Take(40)
                .Select(d => new LogSession(Path.GetFileName(d), d)).ToList()
            : new List<LogSession> { };
        var build = Path.Combine(root, PlatformPaths.BuildFolder, "play");
        if (File.Exists(Path.Combine(build, "stderr.log"))) sessions.Add(new LogSession("Existing game logs", build));
        // Stops LogSelectionChanged from treating these programmatic changes as a user choice and
        // dropping a log opened by hand.
        logUiUpdating = true;
        LogSessionPicker.ItemsSource = sessions;
        // The running game's log folder wins, then the previous selection, then the first entry.
        LogSessionPicker.SelectedItem = sessions.FirstOrDefault(s => s.Directory == (game.Logs ?? preferred)) ?? sessions.FirstOrDefault();
        if (LogStreamPicker.SelectedIndex < 0) LogStreamPicker.SelectedIndex = 0;
        logUiUpdating = false;
        // Clearing lastLogPath forces RefreshLog to reload even when the file looks unchanged.
        lastLogPath = ""; RefreshLog();
    }

    private void LogSelectionChanged(object? sender, SelectionChangedEventArgs e) {
        if (!initialized || logUiUpdating) return;
        // Picking a session or stream replaces any file opened by hand.
        manualLog = null; lastLogPath = ""; RefreshLog();
    }

    private async void BrowseLog(object? sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "Open game log", Filter = "Log files|*.log;*.txt|All files|*.*", CheckFileExists = true
        };
        if (await dialog.ShowDialog(this) != true) return;
        // The chosen file overrides the session pickers until the user picks a session or stream
        // again.
        manualLog = dialog.FileName; lastLogPath = ""; RefreshLog();
    }

    private void LogFollowChanged(object? sender, RoutedEventArgs e) {
        if (!initialized) return;
        // The state label stays blank while no log is loaded.
        LogFollowState.Text = lastLogPath.Length == 0 ? "" : FollowLog.IsChecked == true ? "FOLLOWING" : "PAUSED";
        if (FollowLog.IsChecked == true) DebugLog.ScrollToVerticalOffset(DebugLog.ExtentHeight);
    }

    private void RefreshLog() {
        var path = CurrentLogPath;
        if (path.Length == 0 || !File.Exists(path)) {
            // Raising the version cancels any scroll still queued from an earlier load.
            ++logRefreshVersion;
            lastLogPath = "";
            DebugLog.Text = "";
            LogEmpty.Visibility = Visibility.Visible; LogEmptyDetail.Text = "Start the game or open an existing log file.";
            LogInfo.Text = LogFollowState.Text = "";
            return;
        }
        try {
            var info = new FileInfo(path);
            // The same path, length and write time mean nothing new was written, so the text and
            // scroll position are left alone.
            if (lastLogPath == path && lastLogLength == info.Length && lastLogWrite == info.LastWriteTimeUtc) return;
            var newSelection = lastLogPath != path;
            // A newly selected file starts at the top-left corner, while a reload of the same file
            // keeps the user's place.
            var priorOffset = newSelection ? 0 : DebugLog.VerticalOffset;
            var priorHorizontalOffset = newSelection ? 0 : DebugLog.HorizontalOffset;
            // Only the last 131072 bytes (128 KB) are shown, which matches the label below.
            DebugLog.Text = LogTail.Read(path, 131072);
            LogEmpty.Visibility = DebugLog.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; LogEmptyDetail.Text = "Waiting for log entries.";
            var version = ++logRefreshVersion;
            // Scrolling is posted at background priority so it runs after the new text has been
            // laid out and the extent updated. Only the newest post acts, because each one checks
            // the version.
            Dispatcher.UIThread.Post(() => {
                if (version != logRefreshVersion) return;
                DebugLog.ScrollToVerticalOffset(FollowLog.IsChecked == true ? DebugLog.ExtentHeight : priorOffset);
                DebugLog.ScrollToHorizontalOffset(priorHorizontalOffset);
            }, DispatcherPriority.Background);
            lastLogPath = path; lastLogLength = info.Length; lastLogWrite = info.LastWriteTimeUtc;
            LogInfo.Text = Path.GetFileName(path) + " / latest 128 KB / " + info.Length.ToString("N0") + " bytes";
            LogInfo.ToolTip = path;
            LogFollowState.Text = FollowLog.IsChecked == true ? "FOLLOWING" : "PAUSED";
        } catch (IOException) { LogInfo.Text = "Waiting for the log writer..."; }
        catch (UnauthorizedAccessException) { LogInfo.Text = "Cannot read this log file."; }
    }

    private void RefreshCards() {
        // While this flag is set, CardChanged ignores the selection events raised below, and
        // finally clears it even if reading the options throws.
        refreshingCards = true;
        try {
            var cards = settings.CardOptions(root);
            // The list is replaced only when its contents differ, which keeps the existing items
            // and selection steady.
            if (CardSelection.ItemsSource is not MemoryCardOption[] current || !current.SequenceEqual(cards))
                CardSelection.ItemsSource = cards;
            // The selection is matched by full path, ignoring case, against the active card
            // folder. No match leaves nothing selected and shows the generic name.
            CardSelection.SelectedItem = cards.FirstOrDefault(c => string.Equals(Path.GetFullPath(c.Folder), settings.CardFolder(root),
                StringComparison.OrdinalIgnoreCase));
            CardPath.Text = settings.CardFolder(root);
            SelectedCardName.Text = (CardSelection.SelectedItem as MemoryCardOption)?.Name ?? "Current memory card";
            // A pending delete confirmation is dropped once a different card is selected, so the
            // confirmation always refers to the visible card.
            if (cardToDelete != null && cardToDelete != CardSelection.SelectedItem as MemoryCardOption)
                CancelDeleteCard(this, new RoutedEventArgs());
        } finally { refreshingCards = false; }
        RefreshCardAvailability();
    }

    private void RefreshCardAvailability() {
        CardControls.IsEnabled = !updating && !game.Running && !launching && !backingUp && !deletingCard;
        // Only cards the user added to settings can be deleted, and the default card folder never
        // can.
        DeleteCardButton.IsEnabled = CardControls.IsEnabled
            && CardSelection.SelectedItem is MemoryCardOption card
            && settings.MemoryCards.Any(c => c.Folder.Equals(card.Folder, StringComparison.OrdinalIgnoreCase))
            && !Path.GetFullPath(card.Folder).Equals(Path.GetFullPath(Settings.DefaultCardFolder(root)), StringComparison.OrdinalIgnoreCase);
        DeleteCardButton.Content = CardSelection.SelectedItem is MemoryCardOption selectedCard
            && !MemoryCards.CanRecycle(selectedCard.Folder) ? "Remove card" : "Delete card";
        DeleteCardPanel.IsEnabled = CardControls.IsEnabled;
        CardBusyHint.Visibility = CardControls.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        // When several reasons apply, the hint names the first that is true in this order:
        // deleting, backing up, updating, then the game running or launching.
        CardBusyHint.Text = deletingCard ? "Deleting this card..." : backingUp ? "Backing up this card..."
            : updating ? "Wait for the update to finish." : "Close the game to switch cards.";
    }

    private void CardChanged(object? sender, SelectionChangedEventArgs e) {
        if (!initialized || refreshingCards || game.Running || launching || backingUp
            || CardSelection.SelectedItem is not MemoryCardOption selected) return;
        // The prior folder is kept so the selection can be put back if saving fails.
        var priorFolder = settings.CardFolder(root);
        settings.SelectCard(selected.Folder);
        try {
            settings.Save(); UpdateSaves(); RefreshReadyCheck(); Status.Text = "Memory card selected.";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // RefreshCards puts the picker back on the restored card.
            settings.SelectCard(priorFolder); RefreshCards(); Status.Text = ex.Message;
        }
    }

    private void AddCard(MemoryCardOption card) {
        // Duplicate folders are detected ignoring case, so an existing card is only selected again
        // and not added twice.
        settings.MemoryCards ??= [];
        var prior = settings.MemoryCards.ToList();
        var priorFolder = settings.CardFolder(root);
        if (!settings.MemoryCards.Any(c => string.Equals(c.Folder, card.Folder, StringComparison.OrdinalIgnoreCase)))
            settings.MemoryCards.Add(card);
        settings.SelectCard(card.Folder);
        // Any save failure restores the earlier card list and selection and rethrows, leaving
        // callers to report it.
        try { settings.Save(); } catch { settings.MemoryCards = prior; settings.SelectCard(priorFolder); throw; }
        UpdateSaves(); RefreshReadyCheck();
    }

    private void CreateCard(object? sender, RoutedEventArgs e) {
        if (game.Running || launching || backingUp) return;
        try {
            CardCreateError.Visibility = Visibility.Collapsed;
            // A null name box is passed as an empty string.
            var card = MemoryCards.Create(NewCardName.Text ?? "", null);
            AddCard(card);
            NewCardName.Clear();
            Status.Text = "Memory card created.";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            CardCreateError.Text = ex.Message; CardCreateError.Visibility = Visibility.Visible; Status.Text = ex.Message;
        }
    }

    private void CardNameKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) return;
        CreateCard(sender, e);
        // Marking the key handled keeps Enter from being processed further after the card is
        // created.
        e.Handled = true;
    }

    private async void BrowseCard(object? sender, RoutedEventArgs e) {
        if (game.Running || launching || backingUp) return;
        var dialog = new OpenFolderDialog { Title = "Choose a folder-backed PS2 memory card", Multiselect = false };
        if (await dialog.ShowDialog(this) != true) return;
        try {
            // The card is named after the folder's last path segment and stored with its full
            // path.
            AddCard(new MemoryCardOption(new DirectoryInfo(dialog.FolderName).Name, Path.GetFullPath(dialog.FolderName)));
            Status.Text = "Memory card selected.";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status.Text = ex.Message; }
    }

    private void AskDeleteCard(object? sender, RoutedEventArgs e) {
        // Reuses the delete button's rules, so a card that could not be deleted never reaches
        // confirmation.
        if (!DeleteCardButton.IsEnabled || CardSelection.SelectedItem is not MemoryCardOption card) return;
        cardToDelete = card;
        var recyclable = MemoryCards.CanRecycle(card.Folder);
        DeleteCardQuestion.Text = recyclable
            ? $"Move “{card.Name}” and its save data to the {PlatformText.RecycleBin}?"
            : $"Remove “{card.Name}” from the launcher? Its folder and save data will be kept.";
        ConfirmDeleteCardButton.Content = recyclable ? $"Move to {PlatformText.RecycleBin}" : "Remove card";
        DeleteCardPanel.Visibility = Visibility.Visible;
        // Focus goes to Cancel so that pressing Enter does not confirm the delete by accident.
        CancelDeleteCardButton.Focus();
    }

    private void CancelDeleteCard(object? sender, RoutedEventArgs e) { cardToDelete = null; DeleteCardPanel.Visibility = Visibility.Collapsed; }

    private async void ConfirmDeleteCard(object? sender, RoutedEventArgs e) {
        // The deletingCard guard blocks a second confirmation while a delete is running.
        if (cardToDelete is not { } card || deletingCard || game.Running || launching || backingUp) return;
        // Recyclability is checked before the delete runs, because the status message afterwards
        // depends on it.
        var recyclable = MemoryCards.CanRecycle(card.Folder);
        deletingCard = true; RefreshCardAvailability();
        try {
            // The delete runs off the UI thread, and the card controls stay disabled until finally
            // clears the flag.
            await Task.Run(() => MemoryCards.DeleteProfile(settings, root, card));
            CancelDeleteCard(sender, e); UpdateSaves(); RefreshReadyCheck();
            Status.Text = recyclable ? $"Memory card moved to the {PlatformText.RecycleBin}." : "Memory card removed. Its folder was kept.";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { Status.Text = ex.Message; }
        finally { deletingCard = false; RefreshCardAvailability(); }
    }

    private void InitializeModernCamera() {
        // The flag marks that controls are being filled from settings and is cleared once all
        // values are set.
        modernCameraUpdating = true;
        var camera = settings.ModernCamera.Clamped();
        ModernCameraSwitch.IsChecked = camera.Enabled;
        ModernCameraMouse.IsChecked = camera.MouseLook;
        // "first" maps to index 1 and any other view to index 0. The shoulder side works the same
        // way, with "left" as index 1.
        ModernCameraView.SelectedIndex = camera.View == "first" ? 1 : 0;
        ModernCameraInvert.IsChecked = camera.InvertY; ModernCameraCrosshair.IsChecked = camera.Crosshair;
        ModernCameraMouseSensitivity.Value = camera.MouseSensitivity; ModernCameraStickSpeed.Value = camera.StickSpeed;
        ModernCameraDistance.Value = camera.Distance; ModernCameraShoulder.Value = camera.Shoulder;
        ModernCameraSide.SelectedIndex = camera.ShoulderSide == "left" ? 1 : 0;
        modernCameraUpdating = false; UpdateModernCameraLabels();
    }
}
