/*
 * Runs the input side of the main window: the game source switch, key forwarding to native
 * controllers, the device picker with its dead zone and stick options, and the remappable binding
 * buttons. InitializeInput hooks window-wide key handlers. Each UpdateInputUi call rebuilds the
 * picker only when the device list changes and the binding rows only when the selected device
 * changes. A remap starts in StartBinding, which sets captureTarget (empty means no capture). A
 * keyboard remap finishes through CaptureKey and a controller remap through UpdateInputUi's
 * polling; both end in FinishBinding, then CancelCapture rebuilds the rows. While code sets
 * controls itself, inputUiUpdating is raised so the change handlers return early instead of
 * saving.
 */
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Handles the game source switch, which does nothing while a launch, update, backup, import or
    /// running game is in progress. Resetting discCheck drops any disc check result from the
    /// previous source.
    /// </summary>
    private void GameSourceChanged(object? sender, RoutedEventArgs e)
    {
        if (!initialized || refreshingGameSource || launching || updating || updateRestarting ||
            backingUp || game.Running || importCancellation != null)
            return;
        settings.SetGamePak(UseGamePakSwitch.IsChecked == true);
        discCheck = null;
        // A failed save only shows its message; the new source is still applied to the UI below.
        try { settings.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status.Text = exception.Message; }
        RefreshGameUi();
    }
    /// <summary>
    /// Keyboard devices read and write the settings' keyboard map and every other kind uses the
    /// controller profile's buttons, so assigning into this dictionary changes the live bindings.
    /// </summary>
    private Dictionary<string, int> CurrentBindings =>
        controller.SelectedDevice.Kind == "keyboard" ? settings.Keyboard : controller.Profile.Buttons;
    private void InitializeInput()
    {
        // Tunnel routing with handledEventsToo lets the window see every key before child
        // controls, even ones already handled. CaptureKey must run before ForwardKey so a fresh
        // press is not yet in heldKeys.
        AddHandler(InputElement.KeyDownEvent, (_, e) => { CaptureKey(this, e); ForwardKey(e, true); },
            RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyUpEvent, (_, e) => ForwardKey(e, false), RoutingStrategies.Tunnel, true);
        // Key-up events may not arrive after focus leaves the window, so all held keys are
        // released here.
        Deactivated += (_, _) => { heldKeys.Clear(); NativeControllers.ClearKeys(); };
        // Raised so setting the switch does not trigger RumbleChanged and a save.
        inputUiUpdating = true;
        RumbleSwitch.IsChecked = settings.RumbleEnabled;
        inputUiUpdating = false;
        InitializeModernCamera();
        controller.Poll();
        UpdateInputUi();
        ShowBindings(this, new RoutedEventArgs());
    }
    private void ForwardKey(KeyEventArgs e, bool down)
    {
        // heldKeys is kept on every platform because CaptureKey uses it to ignore auto-repeat;
        // only native forwarding is skipped on Windows.
        if (down) heldKeys.Add(e.Key); else heldKeys.Remove(e.Key);
        if (OperatingSystem.IsWindows()) return;
        int virtualKey = VirtualKey(e.Key);
        // Keys without a code (0) are not forwarded.
        if (virtualKey != 0) NativeControllers.SetKey(virtualKey, down);
    }
    private void UpdateInputUi()
    {
        var device = controller.SelectedDevice;
        var visibleDevices = controller.AvailableDevices.ToList();
        // A disconnected selected device stays in the list so the picker can still show it.
        if (!device.Available) visibleDevices.Add(device);
        // Devices "k:Keyboard" and "p1:Pad" with p1 selected give "k:Keyboard|p1:Pad:p1". The
        // picker is reset only when this string changes, not on every call.
        var fingerprint = string.Join('|', visibleDevices.Select(d => $"{d.Id}:{d.Name}")) + ":" + device.Id;
        if (fingerprint != deviceFingerprint)
        {
            deviceFingerprint = fingerprint;
            inputUiUpdating = true;
            InputDevicePicker.ItemsSource = visibleDevices;
            InputDevicePicker.SelectedItem = visibleDevices.FirstOrDefault(d => d.Id == device.Id);
            inputUiUpdating = false;
        }
        // After a device switch, any pending capture is cancelled and the profile's values are
        // loaded into the controls.
        if (displayedDevice != device.Id)
        {
            displayedDevice = device.Id;
            CancelCapture(this, new RoutedEventArgs());
            inputUiUpdating = true;
            DeadZone.Value = controller.Profile.DeadZone;
            SwapSticks.IsChecked = controller.Profile.SwapSticks;
            InvertRightY.IsChecked = controller.Profile.InvertRightY;
            inputUiUpdating = false;
            BuildBindingRows();
        }
        var keyboard = device.Kind == "keyboard";
        RefreshControllerArtwork();
        LayoutTab.IsEnabled = !keyboard;
        // Keyboards have no layout tab, so an open layout panel falls back to bindings.
        if (keyboard && InputLayoutPanel.Visibility == Visibility.Visible)
            ShowBindings(this, new RoutedEventArgs());
        StickSettings.Visibility = keyboard ? Visibility.Collapsed : Visibility.Visible;
        ControllerDetail.Text = "Reconnect this device, or select another.";
        ControllerDetail.Visibility = device.Available ? Visibility.Collapsed : Visibility.Visible;
        DeadZoneLabel.Text = $"Dead zone: {controller.Profile.DeadZone}%";
        LeftPlot.Update(controller.State, controller.Profile.DeadZone, rightStick: false);
        RightPlot.Update(controller.State, controller.Profile.DeadZone, rightStick: true);
        UpdateBindingFeedback();
        // Controller capture needs all inputs released once, which sets captureArmed, before a
        // press counts. Held 5 at start: not armed; release: armed; press 3 and 7 together: binds
        // 3, the lowest source.
        if (captureTarget.Length != 0 && !keyboard)
        {
            var pressed = InputMapping.Pressed(controller.RawState);
            if (pressed.Count == 0) captureArmed = true;
            else if (captureArmed) FinishBinding(pressed.Order().First());
        }
    }
    private void InputDeviceChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The disconnected device kept in the list cannot be picked again.
        if (!initialized || inputUiUpdating || InputDevicePicker.SelectedItem is not InputDevice device || !device.Available)
            return;
        controller.Select(device.Id);
        SaveInputPreferences();
        controller.Poll();
        UpdateInputUi();
    }
    private void DeadZoneChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!initialized || inputUiUpdating) return;
        // The slider value is truncated to a whole percent.
        controller.Profile.DeadZone = (int)e.NewValue;
        SaveInputPreferences();
    }
    private void SaveInputOptions(object? sender, RoutedEventArgs e)
    {
        if (!initialized || inputUiUpdating) return;
        controller.Profile.SwapSticks = SwapSticks.IsChecked == true;
        controller.Profile.InvertRightY = InvertRightY.IsChecked == true;
        SaveInputPreferences();
    }
    private void RumbleChanged(object? sender, RoutedEventArgs e)
    {
        if (!initialized || inputUiUpdating) return;
        settings.RumbleEnabled = RumbleSwitch.IsChecked == true;
        controller.Publish();
        SaveInputPreferences();
    }
    private void SaveInputPreferences()
    {
        try { settings.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status.Text = "Could not save input settings: " + exception.Message; }
        // The summary is refreshed even when the save failed.
        SessionSummary.Text = "GPU rendering / " + controller.SelectedDevice.Name;
    }
    private void ShowInputLayout(object? sender, RoutedEventArgs e)
    {
        // Opening the layout tab abandons any pending remap.
        CancelCapture(sender!, e);
        InputLayoutPanel.Visibility = Visibility.Visible;
        InputBindingsPanel.Visibility = Visibility.Collapsed;
        ModernCameraPanel.Visibility = Visibility.Collapsed;
        LayoutTab.BorderBrush = VisualPalette.Brush(Palette.Accent);
        BindingsTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
        ModernCameraTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
    }
    private void ShowBindings(object? sender, RoutedEventArgs e)
    {
        InputLayoutPanel.Visibility = Visibility.Collapsed;
        ModernCameraPanel.Visibility = Visibility.Collapsed;
        InputBindingsPanel.Visibility = Visibility.Visible;
        // Rows are rebuilt on every show so their text matches the current bindings.
        BuildBindingRows();
        RefreshControllerArtwork();
        BindingsTab.BorderBrush = VisualPalette.Brush(Palette.Accent);
        LayoutTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
        ModernCameraTab.BorderBrush = VisualPalette.Brush(Palette.Text, 31);
    }
    private void BuildBindingRows()
    {
        // Both row containers and bindingButtons are emptied first; BuildControllerMap's result
        // decides whether the plain list below is skipped.
        BindingRows.Children.Clear();
        bindingButtons.Clear();
        bool compactController = BuildControllerMap();
        KeyboardStickBindings.Children.Clear();
        bool keyboard = controller.SelectedDevice.Kind == "keyboard";
        KeyboardStickBindingsPanel.Visibility = keyboard ? Visibility.Visible : Visibility.Collapsed;
        // Keyboards also get buttons for the camera actions.
        if (keyboard)
            foreach (var action in InputMapping.Camera)
            {
                var button = CreateMapBinding(action.Id, action.Label);
                button.Margin = new Thickness(0, 4, 14, 4);
                KeyboardStickBindings.Children.Add(button);
            }
        // When the map was built, the plain rows are skipped, but highlight state is still
        // refreshed.
        if (compactController) { UpdateBindingFeedback(); return; }
        foreach (var action in InputMapping.Actions.Select(a => (a.Id, a.Label)).ToList())
        {
            Grid row = new() { Margin = new Thickness(0, 4, 14, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            row.Children.Add(new Rc1TextBlock { Text = action.Label, VerticalAlignment = VerticalAlignment.Center });

            var bind = new Button
            {
                Content = InputMapping.SourceName(CurrentBindings.GetValueOrDefault(action.Id),
                    controller.SelectedDevice.Kind),
                Tag = action.Id, Padding = new Thickness(12, 7)
            };
            AutomationProperties.SetName(bind, action.Label + " binding");
            AutomationProperties.SetHelpText(bind, "Activate to remap this PS2 control.");
            bind.Click += StartBinding;
            bindingButtons[action.Id] = bind;
            Grid.SetColumn(bind, 1);
            row.Children.Add(bind);

            Button clear = new()
            {
                Content = "Clear", Tag = action.Id, Margin = new Thickness(7, 0, 0, 0), Padding = new Thickness(6),
                FontSize = 11
            };
            AutomationProperties.SetName(clear, "Clear " + action.Label + " binding");
            clear.Click += (_, _) =>
            {
                // Zero marks a cleared binding, the same value GetValueOrDefault gives for an id
                // with no entry.
                CurrentBindings[action.Id] = 0;
                CancelCapture(this, new RoutedEventArgs()); SaveInputPreferences(); BuildBindingRows();
            };
            Grid.SetColumn(clear, 2);
            row.Children.Add(clear);
            BindingRows.Children.Add(row);
        }
        UpdateBindingFeedback();
    }
    private void UpdateBindingFeedback()
    {
        foreach (var (id, button) in bindingButtons)
        {
            // Buttons light up only for an available device with no capture in progress. Classes
            // change only when the state differs.
            bool pressed = controller.SelectedDevice.Available && captureTarget.Length == 0 &&
                InputMapping.ActionPressed(controller.State, id);
            if (button.Classes.Contains("input-active") != pressed)
                button.Classes.Set("input-active", pressed);
        }
    }
    private void StartBinding(object? sender, RoutedEventArgs e)
    {
        if (!controller.SelectedDevice.Available)
        {
            Status.Text = "Connect the selected input device first.";
            return;
        }
        // Tag holds the action id. Capture is armed at once only if nothing is pressed right now.
        captureTarget = (string)((Button)sender!).Tag!;
        captureArmed = InputMapping.Pressed(controller.RawState).Count == 0;
        // The label is looked up among ordinary actions first, then among camera actions.
        string actionName = InputMapping.Actions.FirstOrDefault(a => a.Id == captureTarget).Label ??
                            InputMapping.Camera.First(a => a.Id == captureTarget).Label;
        CaptureHint.Text = controller.SelectedDevice.Kind == "keyboard"
            ? $"{actionName}: press a key."
            : $"{actionName}: release held controls, then press a button or trigger.";
        CapturePanel.Visibility = Visibility.Visible;
        foreach (var (id, button) in bindingButtons)
        {
            var text = captureTarget == id ? "Waiting..." : InputMapping.SourceName(
                CurrentBindings.GetValueOrDefault(id), controller.SelectedDevice.Kind);
            // Map-style buttons show their text in the block kept in bindingValues; list buttons
            // show it as their content.
            if (bindingValues.TryGetValue(id, out var value)) value.Text = text;
            else button.Content = text;
        }
    }
    private void CaptureKey(object? sender, KeyEventArgs e)
    {
        // A repeated KeyDown finds its key already in heldKeys, because ForwardKey added it on the
        // first press. This also ignores keys held before the capture began.
        if (captureTarget.Length == 0 || controller.SelectedDevice.Kind != "keyboard" || heldKeys.Contains(e.Key)) return;
        int source = VirtualKey(e.Key);
        // Only codes 1 to 255 are accepted; 0 means the key has no code.
        if (source <= 0 || source > 255) return;
        // Marking the event handled keeps the key from acting on the focused control, while
        // ForwardKey still runs because it was registered with handledEventsToo.
        e.Handled = true;
        FinishBinding(source);
    }
    /// <summary>
    /// Maps Avalonia keys to Windows virtual-key codes. The range rules rely on contiguous enum
    /// values, e.g. Key.C gives 65 + 2 = 67 and F3 gives 112 + 2 = 114. Unlisted keys return 0.
    /// </summary>
    internal static int VirtualKey(Key key)
    {
        if (key >= Key.A && key <= Key.Z) return 65 + (key - Key.A);
        if (key >= Key.D0 && key <= Key.D9) return 48 + (key - Key.D0);
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return 96 + (key - Key.NumPad0);
        if (key >= Key.F1 && key <= Key.F24) return 112 + (key - Key.F1);
        return key switch
        {
            Key.Back => 8, Key.Tab => 9, Key.Enter => 13, Key.Pause => 19, Key.CapsLock => 20, Key.Escape => 27,
            Key.Space => 32, Key.PageUp => 33, Key.PageDown => 34, Key.End => 35, Key.Home => 36, Key.Left => 37,
            Key.Up => 38, Key.Right => 39, Key.Down => 40, Key.Insert => 45, Key.Delete => 46, Key.LeftShift => 160,
            Key.RightShift => 161, Key.LeftCtrl => 162, Key.RightCtrl => 163, Key.LeftAlt => 164, Key.RightAlt => 165,
            Key.Multiply => 106, Key.Add => 107, Key.Subtract => 109, Key.Decimal => 110, Key.Divide => 111,
            Key.OemSemicolon => 186, Key.OemPlus => 187, Key.OemComma => 188, Key.OemMinus => 189, Key.OemPeriod => 190,
            Key.OemQuestion => 191, Key.OemTilde => 192, Key.OemOpenBrackets => 219, Key.OemPipe => 220,
            Key.OemCloseBrackets => 221, Key.OemQuotes => 222, _ => 0,
        };
    }
    private void FinishBinding(int source)
    {
        string target = captureTarget;
        // BindKeyboard returns the ids whose bindings it cleared to free the key. Controller
        // bindings are assigned directly and nothing else is cleared.
        string[] cleared = controller.SelectedDevice.Kind == "keyboard" ? InputMapping.BindKeyboard(CurrentBindings, target, source) : [];
        if (controller.SelectedDevice.Kind != "keyboard") CurrentBindings[target] = source;
        // The target was copied first because CancelCapture empties captureTarget. Because
        // CancelCapture rebuilds the rows, the focus lookup below finds the new button.
        CancelCapture(this, new RoutedEventArgs());
        SaveInputPreferences();
        if (cleared.Length != 0) Status.Text = "Cleared previous keyboard binding: " + string.Join(", ", cleared.Select(id =>
            InputMapping.Actions.FirstOrDefault(a => a.Id == id).Label ??
            InputMapping.Camera.FirstOrDefault(a => a.Id == id).Label ?? id));
        if (bindingButtons.TryGetValue(target, out var button)) button.Focus();
    }
    /// <summary>
    /// Ends any remap; rows are rebuilt only if one was active, replacing the "Waiting..." text.
    /// </summary>
    private void CancelCapture(object sender, RoutedEventArgs e)
    {
        bool changed = captureTarget.Length != 0;
        captureTarget = "";
        CaptureHint.Text = "";
        CapturePanel.Visibility = Visibility.Collapsed;
        if (changed) BuildBindingRows();
    }
    private void ResetBindings(object sender, RoutedEventArgs e)
    {
        CancelCapture(sender, e);
        // The whole map for the device kind is replaced with its defaults.
        if (controller.SelectedDevice.Kind == "keyboard") settings.Keyboard = InputMapping.KeyboardDefaults();
        else controller.Profile.Buttons = InputMapping.PadDefaults();
        SaveInputPreferences();
        BuildBindingRows();
    }
    /// <summary>
    /// Runs only while the controller page is visible. The edition, import folder and home path
    /// form a request key, so repeated calls with the same key return at once. A key whose load
    /// failed is not retried.
    /// </summary>
    private async void RefreshControllerArtwork()
    {
        if (PageController.Visibility != Visibility.Visible) return;
        var edition = settings.Game.Id;
        var import = settings.ImportFolder(edition);
        var request = edition + "|" + import + "|" + Settings.Home;
        if (request == controllerArtworkRequest) return;
        controllerArtworkRequest = request;
        try
        {
            // Pixels load on the thread pool. After the await, a newer request or an unloaded
            // window discards the result.
            var pixels = await Task.Run(() => GameControllerArtwork.LoadPixels(import, edition, false));
            if (controllerArtworkRequest != request || !IsLoaded) return;
            controllerArtwork = pixels == null ? null
                : ArtworkLoader.FromBgra(pixels, GameControllerArtwork.Width, GameControllerArtwork.Height);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A failure from a stale request is ignored; otherwise the artwork is cleared.
            if (controllerArtworkRequest != request) return;
            controllerArtwork = null;
        }
        // Rows are rebuilt only for the latest request, so the map reflects the loaded artwork.
        if (controllerArtworkRequest == request) BuildBindingRows();
    }
    /// <summary>
    /// Builds a map-style button with a label and a value line. The value block goes into
    /// bindingValues so StartBinding can change its text, and the button goes into bindingButtons
    /// for highlighting and focus.
    /// </summary>
    private Button CreateMapBinding(string id, string label)
    {
        StackPanel panel = new();
        panel.Children.Add(new Rc1TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
            Foreground = VisualPalette.Brush(Palette.TextMuted) });
        Rc1TextBlock value = new Rc1TextBlock { Text = captureTarget == id ? "Waiting..." :
            InputMapping.SourceName(CurrentBindings.GetValueOrDefault(id), controller.SelectedDevice.Kind),
            FontSize = 16, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0) };
        panel.Children.Add(value);
        bindingValues[id] = value;
        Button button = new() { Tag = id, Content = panel, Style = (Style)FindResource("ControllerBindingButton"),
            ToolTip = label + ": " + value.Text, Padding = new Thickness(8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = 48 };
        AutomationProperties.SetName(button, label + " binding");
        AutomationProperties.SetHelpText(button, "Current input: " + value.Text +
            ". Activate to remap, or open the context menu to clear this binding.");
        button.Click += StartBinding;
        // Clearing is offered through the context menu, which calls ClearBinding with this id.
        ContextMenu menu = new();
        MenuItem clear = new() { Header = "Clear binding" };
        clear.Click += (_, _) => ClearBinding(id);
        menu.Items.Add(clear);
        button.ContextMenu = menu;
        bindingButtons[id] = button;
        return button;
    }
}
