/*
 * Drives the modern camera settings panel and the mod list of the main window. Camera control
 * events refresh the labels and enabled states, then store a clamped ModernCameraOptions in
 * settings and save input preferences, but only after initialization and outside programmatic
 * updates. RefreshMods rebuilds the list from scratch: it may merge randomizer entries while no
 * game runs, adds a numbered row per installed mod, then placeholder rows for active ids with no
 * package, then asset pack toggles for the current game and entries for enabled packs that are
 * missing. modRows and ModList are cleared together so numbering restarts at 01.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Labels truncate with an (int) cast while SaveModernCamera rounds, so a slider at 49.7 reads
    /// 49% but is stored as 50.
    /// </summary>
    private void UpdateModernCameraLabels()
    {
        ModernCameraMouseLabel.Text = $"Mouse sensitivity: {(int)ModernCameraMouseSensitivity.Value}%";
        ModernCameraStickLabel.Text = $"Stick look speed: {(int)ModernCameraStickSpeed.Value}%";
        ModernCameraDistanceLabel.Text = $"Distance: {(int)ModernCameraDistance.Value}";
        ModernCameraShoulderLabel.Text = $"Shoulder offset: {(int)ModernCameraShoulder.Value}";
        var enabled = ModernCameraSwitch.IsChecked == true;
        foreach (var control in new Control[] { ModernCameraView, ModernCameraMouse, ModernCameraInvert, ModernCameraCrosshair, ModernCameraMouseSensitivity, ModernCameraStickSpeed, ModernCameraDistance, ModernCameraShoulder, ModernCameraSide })
        {
            control.IsEnabled = enabled;
        }
        // This comes after the loop because the loop would otherwise overwrite it; sensitivity
        // stays disabled while mouse look is off, even with the camera enabled.
        ModernCameraMouseSensitivity.IsEnabled = enabled && ModernCameraMouse.IsChecked == true;
        // Any game id other than "file2" is treated as "file1".
        var file = settings.Game.Id == "file2" ? "file2" : "file1";
        var target = LocalGameBuild.TargetPath(root, file, null);
        // A locally built target executable is checked when it exists; otherwise the configured
        // executable for the selected file is checked.
        var supported = ModernCamera.Supported(File.Exists(target) ? target : file == "file2" ? settings.SecondExe : settings.Exe);
        ModernCameraSupport.Text = supported ? "" : $"The installed {(file == "file2" ? "File #2" : "File #1")} build does not include the modern camera yet; the original camera is used.";
        ModernCameraSupport.IsVisible = !supported;
    }

    /// <summary>
    /// A SelectedIndex of 1 maps to "first" or "left"; any other index, including -1 for no
    /// selection, maps to "third" or "right".
    /// </summary>
    private void SaveModernCamera()
    {
        settings.ModernCamera = new ModernCameraOptions
        {
            Enabled = ModernCameraSwitch.IsChecked == true,
            MouseLook = ModernCameraMouse.IsChecked == true,
            View = ModernCameraView.SelectedIndex == 1 ? "first" : "third",
            InvertY = ModernCameraInvert.IsChecked == true,
            Crosshair = ModernCameraCrosshair.IsChecked == true,
            MouseSensitivity = (int)Math.Round(ModernCameraMouseSensitivity.Value),
            StickSpeed = (int)Math.Round(ModernCameraStickSpeed.Value),
            Distance = (int)Math.Round(ModernCameraDistance.Value),
            Shoulder = (int)Math.Round(ModernCameraShoulder.Value),
            ShoulderSide = ModernCameraSide.SelectedIndex == 1 ? "left" : "right"
        }.Clamped();
        SaveInputPreferences();
    }

    private void ModernCameraChanged(object? sender, RoutedEventArgs e)
    {
        // The guards keep change events raised while the controls are being filled in from
        // overwriting stored settings with half-populated values.
        if (!initialized || modernCameraUpdating) return;
        UpdateModernCameraLabels();
        SaveModernCamera();
    }

    /// <summary>
    /// Same body as ModernCameraChanged; a separate method is needed because slider events use a
    /// different argument type.
    /// </summary>
    private void ModernCameraSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!initialized || modernCameraUpdating) return;
        UpdateModernCameraLabels();
        SaveModernCamera();
    }

    private void ModernCameraViewChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!initialized || modernCameraUpdating) return;
        UpdateModernCameraLabels();
        SaveModernCamera();
    }

    /// <summary>
    /// Every option returns to its default except Enabled, so a reset never switches the camera on
    /// or off. InitializeModernCamera then pushes the new values into the controls before saving.
    /// </summary>
    private void ResetModernCamera(object? sender, RoutedEventArgs e)
    {
        var enabled = settings.ModernCamera.Enabled;
        settings.ModernCamera = new ModernCameraOptions { Enabled = enabled };
        InitializeModernCamera();
        SaveInputPreferences();
    }

    private void ShowModernCamera(object? sender, RoutedEventArgs e)
    {
        // Any pending input capture is cancelled before the bindings panels are hidden.
        CancelCapture(sender, e);
        InputBindingsPanel.Visibility = Visibility.Collapsed;
        InputLayoutPanel.Visibility = Visibility.Collapsed;
        ModernCameraPanel.Visibility = Visibility.Visible;
        ModernCameraTab.BorderBrush = VisualPalette.Brush(Palette.Accent);
        BindingsTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
        LayoutTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
        UpdateModernCameraLabels();
    }
    private void RefreshAssetPakSummary()
    {
        // installedAssetPaks must already be loaded. Only packs for the current game that are also
        // enabled count: with two such packs the summary ends in "/ 2 asset packs".
        var installed = installedAssetPaks!.Count(p => p.Manifest?.Game == settings.Game.Id && settings.EnabledAssetPaks.Contains(p.Manifest.Id));
        PlayModsSummary.Text = installed == 0 ? ModsSummary() : ModsSummary() + " / " + installed + (installed == 1 ? " asset pack" : " asset packs");
    }

    private string ModKey(string id)
    {
        // Keys are scoped by game, e.g. game "file1" and mod "x" give "file1/x".
        return settings.Game.Id + "/" + id;
    }

    private void UpdateRandomizerSeed()
    {
        // The prefix reads "Current session" while the game is running or launching, otherwise
        // "Last launch".
        ModSeed.Text = game.RandomizerSeedSummary is null ? "" : (game.Running || launching ? "Current session / " : "Last launch / ") + game.RandomizerSeedSummary;
        ModSeed.Visibility = game.RandomizerSeedSummary is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ReloadMods(object? sender, RoutedEventArgs e) => RefreshMods();

    private void RefreshMods()
    {
        // Records which game the list was built for.
        modsGame = settings.Game.Id;
        UpdateRandomizerSeed();
        ModList.Children.Clear();
        modRows.Clear();
        try
        {
            // Randomizer migration runs only while no session is running or launching.
            // EnsureBundledRandomizer sits on the left of || so it is called even when
            // consolidation already reported a change.
            if (!game.Running && !launching)
            {
                var migratedRandomizers = Mods.ConsolidateRandomizers(settings);
                migratedRandomizers = Mods.EnsureBundledRandomizer(settings) || migratedRandomizers;
                // Settings are saved once if either step changed them.
                if (migratedRandomizers) settings.Save();
            }
            var installed = Mods.Load(null, settings.Game.Id);
            var shown = new HashSet<string>();
            foreach (var mod in installed)
            {
                var id = mod.Manifest?.Id;
                // Numbers follow row order, so installed mods become 01, 02 and so on, and missing
                // entries continue the count.
                AddModRow(mod, modRows.Count + 1);
                if (id is not null) shown.Add(id);
            }

            // Active ids with no loaded package get a placeholder row flagged missing; Distinct
            // avoids duplicate rows for repeated ids.
            foreach (var missing in settings.ActiveMods.Where(x => !shown.Contains(x)).Distinct())
                AddModRow(new InstalledMod(missing, new ModManifest { Id = missing, Name = missing }, "Missing or invalid package. Import the mod again or remove this entry."), modRows.Count + 1, true);

            var assetPaks = AssetPaks.Load();
            installedAssetPaks = assetPaks;
            RefreshAssetPakSummary();
            foreach (var package in assetPaks)
            {
                var manifest = package.Manifest;
                // Packs for other games are skipped, while packs without a manifest are always
                // shown because their game is unknown.
                if (manifest is not null && manifest.Game != settings.Game.Id) continue;
                var id = manifest?.Id;
                var enabled = id is not null && settings.EnabledAssetPaks.Contains(id);
                var row = new StackPanel { Margin = new(0, 10, 0, 10) };
                // By && before || precedence, the toggle is usable when the pack is valid, or when
                // it is already enabled, so a broken pack can still be unticked.
                var toggle = new CheckBox { Content = manifest is null ? Path.GetFileName(package.File) : $"{manifest.Name} · {manifest.Version} · {manifest.Replace.Count} assets · {manifest.Strings.Count} strings", IsChecked = enabled, IsEnabled = manifest is not null && package.Error.Length == 0 || enabled, Tag = id };
                toggle.IsCheckedChanged += AssetPakToggled;
                row.Children.Add(toggle);
                // A load error takes priority over the manifest description.
                row.Children.Add(new Rc1TextBlock { Style = (Style)FindResource("Hint"), Text = package.Error.Length > 0 ? package.Error : manifest!.Description, TextWrapping = TextWrapping.Wrap, Margin = new(25, 5, 0, 0) });
                ModList.Children.Add(row);
            }

            // Enabled ids that match no loaded pack still get a ticked entry so the user can
            // disable them.
            foreach (var missing in settings.EnabledAssetPaks.Where(id => !assetPaks.Any(p => p.Manifest?.Id == id)).Distinct())
            {
                var toggle = new CheckBox { Content = missing + " — missing or invalid asset pack; untick to disable", IsChecked = true, Tag = missing, Margin = new(0, 10, 0, 10) };
                toggle.IsCheckedChanged += AssetPakToggled;
                ModList.Children.Add(toggle);
            }

            // The empty-state text appears only when nothing at all was added above.
            if (ModList.Children.Count == 0)
                ModList.Children.Add(new Rc1TextBlock { Text = "No mods installed. Import a .pak asset pack or mod JSON file to start.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 16, 0, 16) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status.Text = ex.Message; }
        // Only IO and access errors are caught and shown in Status; layout and state updates run
        // in both cases.
        UpdateModLayout();
        UpdateModState();
    }

    /// <summary>
    /// Builds a row whose CheckBox content is a header grid: a 34-wide number column formatted "00"
    /// (3 becomes "03", 100 stays "100"), then the title, version and description. A footer holds
    /// the delete button and, for mods that qualify, the seed options.
    /// </summary>
    private void AddModRow(InstalledMod installed, int number, bool missing = false)
    {
        var manifest = installed.Manifest;
        var title = manifest?.Name ?? Path.GetFileName(installed.File);
        // The null-forgiving access assumes a package with no error always has a manifest.
        var description = installed.Error.Length > 0 ? installed.Error : manifest!.Description;
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new(34) });
        header.ColumnDefinitions.Add(new());
        header.Children.Add(new Rc1TextBlock { Text = number.ToString("00"), FontSize = 14, Foreground = VisualPalette.Brush(Palette.TextMuted), VerticalAlignment = VerticalAlignment.Center });
        var text = new StackPanel(); Grid.SetColumn(text, 1); header.Children.Add(text);
        var top = new Grid(); top.ColumnDefinitions.Add(new()); top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.Children.Add(new Rc1TextBlock { Text = title, FontSize = 18, TextWrapping = TextWrapping.Wrap });
        var version = new Rc1TextBlock { Text = manifest?.Version.Length > 0 ? "v" + manifest.Version : "", FontSize = 14, Foreground = VisualPalette.Brush(Palette.TextMuted), Margin = new(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(version, 1); top.Children.Add(version);
        text.Children.Add(top);
        text.Children.Add(new Rc1TextBlock { Style = (Style)FindResource("Hint"), Text = description, FontSize = 14, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0) });
        // The box is ticked only when the manifest id is in ActiveMods; Tag carries that id for
        // ModToggled, or null when there is no manifest.
        var toggle = new CheckBox { Content = header, Tag = manifest?.Id, Style = (Style)FindResource("ModOption"), IsChecked = manifest is not null && settings.ActiveMods.Contains(manifest.Id) };
        AutomationProperties.SetName(toggle, title);
        AutomationProperties.SetHelpText(toggle, description);
        var delete = new Button { Content = missing ? "Remove entry" : "Delete", FontSize = 14, Padding = new(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetName(delete, "Delete " + title);
        // Edition keeps the game id the row was built for.
        var row = new ModRow { Mod = installed, Toggle = toggle, Missing = missing, Edition = settings.Game.Id, Delete = delete };
        modRows.Add(row);
        toggle.IsCheckedChanged += ModToggled;
        var body = new StackPanel();
        body.Children.Add(toggle);
        var footer = new Grid { Margin = new(46, 0, 12, 5) };
        footer.ColumnDefinitions.Add(new()); footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(delete, 1); footer.Children.Add(delete);
        // Seed options are offered only for present, error-free mods whose manifest supports a
        // seed.
        if (!missing && installed.Error.Length == 0 && manifest is not null && ModConfiguration.SupportsSeed(manifest))
        {
            var options = CreateModOptions(row, manifest);
            options.Margin = new(0, 0, 12, 0);
            footer.Children.Add(options);
        }
        body.Children.Add(footer);
        // The handler captures this row, its container and its title for AskDeleteMod.
        delete.Click += (_, _) => AskDeleteMod(row, body, title);
        ModList.Children.Add(body);
    }
}
