/*
 * The co-op side of the main window keeps the host, join or offline mode, ports, host address,
 * join host and player name in step between the controls and `settings`, saves them, and starts,
 * stops or restarts the hosted server when they change. Several fields are shared by the handlers.
 * `preparedAccount` caches the last edition, host and name that passed account provisioning, and
 * any change that affects it is reset to null so the next `PrepareLauncherAccount` runs again.
 * `accountPreparation` and `publicLookup` hold the token sources of work still running, and
 * `initialized` stops handlers from reacting while controls are being filled by code.
 * `RefreshOnlineUi` then derives visibility, validation and the Play summary from the saved
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true once an account exists for the current edition, host and name. The three values
    /// are joined with newlines into one identity string (edition id, host, name), so a repeat call
    /// with unchanged values returns true at once with no network request. Any run still in
    /// progress is cancelled first, so only the newest run reports to `AccountStatus`.
    /// </summary>
    async Task<bool> PrepareLauncherAccount()
    {
        // Returns false without a message when the settings are not complete; `RefreshOnlineUi`
        // shows the validation text for that case.
        if (!OnlineOptions.Configured(settings)) return false;
        OnlineOptions.TryHost(settings.CoopHost, out var host);
        var name = settings.AccountUsername;
        var identity = $"{settings.Game.Id}\n{host}\n{name}";
        if (preparedAccount == identity) return true;
        accountPreparation?.Cancel();
        // The source is disposed when the method ends. The finally block clears the field only if
        // it still holds this source, so a newer call's source is left in place.
        using var cancel = new CancellationTokenSource();
        accountPreparation = cancel;
        AccountStatus.Text = "Checking your player name...";
        AccountStatus.Foreground = (IBrush)FindResource("Muted")!;
        try
        {
            // When this launcher's own server is running, its address is passed so the signup
            // endpoint can be based on it; otherwise null is passed.
            var signup = SignupEndpoint(settings, hostedServer.Running ? hostedServer.Address : null);
            await AutomaticAccount.Provision(Settings.Home,
                host, name, cancel.Token, signup);
            // The identity is cached only after a successful provision, so a failed or cancelled
            // run is retried on the next call.
            preparedAccount = identity;
            AccountStatus.Text = "";
            return true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return false; }
        catch (Exception error)
        {
            // A cancelled run leaves the status text to the call that replaced it; the token is
            // checked again because cancellation can also surface as other exception types.
            if (cancel.IsCancellationRequested) return false;
            // A connection failure, or a `TaskCanceledException` not caused by our own token,
            // means nothing answered. The wording then depends on whether this launcher hosts or
            // joins. Other errors show their message with the trailing period replaced.
            AccountStatus.Text = error switch
            {
                AccountNameTakenException => "Another player already uses that name in this game. Choose another name.",
                HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError }
                    or TaskCanceledException =>
                    settings.ResolvedCoopMode == "host"
                        ? "Your game is not open yet. Wait for it, or press Try again."
                        : $"No game answered at {host}. Check the address, and that your friend chose Host a game.",
                _ => $"Could not check your player name: {error.Message.TrimEnd('.')}.",
            };
            AccountStatus.Foreground = (IBrush)FindResource("Danger")!;
            return false;
        }
        finally { if (accountPreparation == cancel) accountPreparation = null; }
    }

    /// <summary>
    /// Thin static wrapper so the endpoint rule in `SignupEndpoints.For` can be reached without a
    /// window instance.
    /// </summary>
    internal static Uri SignupEndpoint(Settings settings, string? hostedAddress)
        => SignupEndpoints.For(settings, hostedAddress);

    /// <summary>
    /// Publishes the saved ports to `HostNetworking.Current` and mirrors them into the two boxes;
    /// this runs again after every accepted change.
    /// </summary>
    void ShowPorts()
    {
        HostNetworking.Current = new(settings.SignupPort, settings.GamePort);
        SignupPortBox.Text = settings.SignupPort.ToString();
        GamePortBox.Text = settings.GamePort.ToString();
    }

    void PortKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter commits the typed ports through the same validation and save path as
        // `PortsChanged`.
        if (e.Key == Key.Enter) PortsChanged(sender, e);
    }

    /// <summary>
    /// The signup port comes from `AutomaticAccount.DefaultSignupPort` and the game port from 9091.
    /// Both then go through `PortsChanged`, which only saves them if they differ from the current
    /// values.
    /// </summary>
    void ResetPorts(object? sender, RoutedEventArgs e)
    {
        SignupPortBox.Text = AutomaticAccount.DefaultSignupPort.ToString();
        GamePortBox.Text = 9091.ToString();
        PortsChanged(sender, e);
    }

    /// <summary>
    /// Both boxes must parse as integers before `HostNetworking.PortError` judges the pair. Text
    /// that fails to parse gets the fixed message here, while out-of-range or conflicting numbers
    /// get whatever text `PortError` returns.
    /// </summary>
    async void PortsChanged(object? sender, RoutedEventArgs e)
    {
        if (!initialized) return;
        if (!int.TryParse((SignupPortBox.Text ?? "").Trim(), out var signup) ||
            !int.TryParse((GamePortBox.Text ?? "").Trim(), out var game))
        {
            PortStatus.Text = "Ports must be numbers from 1024 to 65535.";
            PortStatus.Foreground = (IBrush)FindResource("Danger")!;
            return;
        }
        var error = HostNetworking.PortError(signup, game);
        if (error != null)
        {
            PortStatus.Text = error;
            PortStatus.Foreground = (IBrush)FindResource("Danger")!;
            return;
        }
        PortStatus.Text = "";
        // Unchanged values stop here with an empty status, so pressing Enter twice does not
        // restart the server.
        if (signup == settings.SignupPort && game == settings.GamePort) return;
        settings.SignupPort = signup;
        settings.GamePort = game;
        SaveOnlineSettings();
        ShowPorts();
        // New ports can change the signup endpoint, so the cached account check is dropped.
        preparedAccount = null;
        RefreshFirewallStatus();
        // A server that is running or still starting is restarted so it listens on the new ports.
        // Stopping is awaited before starting.
        if (settings.ResolvedCoopMode == "host" && (hostedServer.Running || serverStarting))
        {
            await StopHosting();
            await StartHosting();
        }
        PortStatus.Text = "Ports saved.";
        PortStatus.Foreground = (IBrush)FindResource("Muted")!;
    }

    /// <summary>
    /// Writes `ResolvedCoopMode` back into `CoopMode` so the stored value matches the radio button
    /// shown. The join host text is filled only in join mode, because in host mode `CoopHost` holds
    /// this machine's address.
    /// </summary>
    void InitializeOnline()
    {
        var mode = settings.ResolvedCoopMode;
        settings.CoopMode = mode;
        (mode == "host" ? ModeHost : mode == "join" ? ModeJoin : ModeOffline).IsChecked = true;
        CoopHost.Text = mode == "join" ? settings.CoopHost : "";
        AccountUsername.Text = settings.AccountUsername;
        // Player names are limited to 10 characters in the box.
        AccountUsername.MaxLength = 10;
        AutoForward.IsChecked = settings.AutoForward;
        // Router forwarding is only requested on Windows (see `UpdateRouterForwarding`), so the
        // option is disabled elsewhere.
        if (!OperatingSystem.IsWindows()) AutoForward.IsEnabled = false;
        ShowPorts();
        RefreshHostAddresses();
        RefreshFirewallStatus();
    }

    async void CoopModeChanged(object? sender, RoutedEventArgs e)
    {
        // Radio buttons also raise this event when they become unchecked; only the newly checked
        // one, whose Tag holds the mode string, is acted on.
        if (!initialized || sender is not RadioButton { Tag: string mode, IsChecked: true }) return;
        settings.CoopMode = mode;
        settings.HostServer = mode == "host";
        // In host mode the co-op host becomes the address chosen in `HostAddressPicker`; otherwise
        // it is taken from the join box.
        settings.CoopHost = mode == "host" ? settings.HostAddress : (CoopHost.Text ?? "").Trim();
        preparedAccount = null;
        AccountStatus.Text = "";
        SaveOnlineSettings();
        RefreshGameUi();
        if (mode == "host") await StartHosting();
        else await StopHosting();
    }

    /// <summary>
    /// Shared handler for the name box, the join host box and the AutoForward toggle. Whichever
    /// control changed, it cancels any running account check and rereads all of them.
    /// </summary>
    async void OnlineSettingChanged(object? sender, RoutedEventArgs e)
    {
        if (!initialized) return;
        accountPreparation?.Cancel();
        preparedAccount = null;
        AccountStatus.Text = "";
        settings.AccountUsername = (AccountUsername.Text ?? "").Trim();
        // The old value is compared before it is overwritten, so router forwarding is only updated
        // when the toggle really changed.
        var forwardingChanged = settings.AutoForward != (AutoForward.IsChecked == true);
        settings.AutoForward = AutoForward.IsChecked == true;
        // Only edits of the join box in join mode look up the discovered games by address. A match
        // fills `JoinHostName` and `JoinSignupPort`; an address typed by hand clears them to ""
        // and 0.
        if (settings.ResolvedCoopMode == "join" && sender == CoopHost)
        {
            settings.CoopHost = (CoopHost.Text ?? "").Trim();
            var match = foundGames.FirstOrDefault(g => g.Address == settings.CoopHost);
            settings.JoinHostName = match?.Name ?? "";
            settings.JoinSignupPort = match?.Signup ?? 0;
            // Redraws the list so the SELECTED marker follows the new address.
            ShowFoundGames();
        }
        SaveOnlineSettings();
        RefreshGameUi();
        if (forwardingChanged) await UpdateRouterForwarding();
    }

    void SaveOnlineSettings()
    {
        // Only IO and access errors are caught and shown in `Status`; any other exception
        // propagates to the caller.
        try { settings.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status.Text = $"Settings could not be saved: {error.Message}";
        }
    }

    async void HostAddressChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while `RefreshHostAddresses` fills the picker arrive with
        // `initialized` false and are ignored, as is picking the address already saved.
        if (!initialized || HostAddressPicker.SelectedItem is not AddressChoice choice ||
            choice.Address == settings.HostAddress) return;
        settings.HostAddress = choice.Address;
        if (settings.ResolvedCoopMode == "host") settings.CoopHost = choice.Address;
        preparedAccount = null;
        SaveOnlineSettings();
        // The server must restart to listen on the newly chosen address.
        if (settings.ResolvedCoopMode == "host" && (hostedServer.Running || serverStarting))
        {
            await StopHosting();
            await StartHosting();
        }
        RefreshGameUi();
    }

    async void StartServerClicked(object? sender, RoutedEventArgs e) => await StartHosting();

    /// <summary>
    /// Describes this launcher's hosted game, using "Host" when the player name is not valid. The
    /// version string "1.0.21" is the same one `ShowFoundGames` compares against.
    /// </summary>
    LanDiscovery.Game DescribeHostedGame() => new(
        OnlineOptions.ValidUsername(settings.AccountUsername) ? settings.AccountUsername : "Host",
        hostedServer.Address, "1.0.21", game.Running, settings.SignupPort,
        hostedServer.GameId, "");

    void ReportHostSetup(ImportProgress value)
    {
        // A total of zero or less means the amount of work is unknown, so the bar switches to
        // indeterminate. The percent is clamped to 0–100.
        HostSetupProgress.IsIndeterminate = value.Total <= 0;
        HostSetupProgress.Value = Math.Clamp(value.Percent, 0, 100);
        var counts = SetupProgressText.Counts(value);
        // The counts text is appended only when it is not empty; a stage with counts text X reads
        // "stage - X".
        HostSetupStage.Text = value.Stage + (counts.Length > 0 ? $" - {counts}" : "");
        HostSetupDetail.Text = value.File;
    }

    void CancelServerSetup(object? sender, RoutedEventArgs e)
    {
        // Disposing the server is how a setup in progress is cancelled; once the server is running
        // or idle, this button does nothing.
        if (serverStarting) hostedServer.Dispose();
    }

    void CopyServerAddress(object? sender, RoutedEventArgs e)
    {
        if (!hostedServer.Running) return;
        // Copies only while the server runs. The clipboard task is not awaited, and a null
        // `Clipboard` makes this a no-op.
        _ = Clipboard?.SetValueAsync(DataFormat.Text, hostedServer.Address);
    }

    void SearchGamesClicked(object? sender, RoutedEventArgs e) => SearchGames();

    /// <summary>
    /// Rebuilds the list of discovered games, showing only those whose GameId matches the current
    /// edition. Each game becomes a button showing the name, a SELECTED tag when its address is the
    /// current co-op host, the address with a note if its launcher version differs, the room state
    /// and an optional room title.
    /// </summary>
    void ShowFoundGames()
    {
        FoundGames.Children.Clear();
        foreach (var game in foundGames.Where(g => g.GameId == settings.Game.Id))
        {
            var selected = game.Address == settings.CoopHost;
            var content = new StackPanel();
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new Rc1TextBlock
            {
                Text = $"{game.Name}'s game",
                FontSize = 17,
                Margin = new(0, 0, 12, 0),
            });
            if (selected)
            {
                var current = new Rc1TextBlock
                {
                    Text = "SELECTED", FontSize = 11,
                    Foreground = (IBrush)FindResource("Muted")!,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(current, 1);
                header.Children.Add(current);
            }
            content.Children.Add(header);
            content.Children.Add(new Rc1TextBlock
            {
                Text = game.Address + (game.Version == "1.0.21" ? "" :
                    $" · different launcher version ({game.Version})"),
                Style = (Style)FindResource("Hint")!, FontSize = 14, Margin = new(0, 6, 0, 0),
            });
            content.Children.Add(new Rc1TextBlock
            {
                Text = game.RoomReady ? "Waiting room open" : "Waiting for a room",
                Foreground = (IBrush)FindResource("Muted")!, FontSize = 12,
                Margin = new(0, 7, 0, 0),
            });
            if (game.RoomTitle.Length > 0)
                content.Children.Add(new Rc1TextBlock
                {
                    Text = game.RoomTitle, FontSize = 14, Foreground = (IBrush)FindResource("Muted")!,
                    Margin = new(0, 5, 0, 0),
                });
            // The selected entry gets an accent border and a tinted background; all other entries
            // stay transparent.
            var button = new Button
            {
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new(0, 0, 0, 8), Tag = game, Style = (Style)FindResource("CoopGameChoice")!,
                Background = selected ? VisualPalette.Brush(Palette.Accent, 22) : Brushes.Transparent,
                BorderBrush = selected ? (IBrush)FindResource("Accent")! : Brushes.Transparent,
            };
            AutomationProperties.SetName(button, $"Join {game.Name}'s game");
            button.Click += (_, e) =>
            {
                var chosen = (LanDiscovery.Game)button.Tag!;
                // The edition is checked again at click time, and a game from another edition is
                // ignored.
                if (chosen.GameId != settings.Game.Id) return;
                CoopHost.Text = chosen.Address;
                // `CoopHost` is passed as sender because `OnlineSettingChanged` only updates the
                // join host and its discovered details for that sender.
                OnlineSettingChanged(CoopHost, e);
            };
            FoundGames.Children.Add(button);
        }
    }

    /// <summary>
    /// Router forwarding runs on Windows only. `portsForwarded` records whether this launcher still
    /// owes the router a close request, so ports are closed once when hosting stops or forwarding
    /// is turned off.
    /// </summary>
    async Task UpdateRouterForwarding()
    {
        if (!OperatingSystem.IsWindows())
        {
            ReachStatus.Text = "";
            return;
        }
        if (!hostedServer.Running || !settings.AutoForward)
        {
            if (portsForwarded)
            {
                portsForwarded = false;
                await HostNetworking.ClosePorts();
            }
            ReachStatus.Text = settings.AutoForward ? "Requested when hosting starts. Your router must support UPnP." : "";
            return;
        }
        // Forwarding targets the first local address of kind Home; without one nothing is
        // requested.
        var local = HostNetworking.LocalAddresses().FirstOrDefault(a => a.Kind == HostNetworking.AddressKind.Home);
        if (local is null)
        {
            ReachStatus.Text = "No home network address found, so router forwarding is not possible.";
            return;
        }
        ReachStatus.Text = "Requesting port forwarding from your router...";
        var result = await HostNetworking.OpenPorts(local.Address);
        // The flag follows the router's answer, so a refused request does not later trigger
        // `ClosePorts`.
        portsForwarded = result.Opened;
        // Even when the router accepts, the message says internet access is not confirmed, and it
        // also warns when the router's own address shows a second network in front of it.
        ReachStatus.Text = !result.Opened
            ? result.Message
            : HostNetworking.BehindAnotherNat(result.RouterAddress)
                ? "Your router accepted the request, but is behind another network. Internet access is not confirmed."
                : "Your router accepted the request. Internet access is not confirmed.";
    }

    /// <summary>
    /// Asks the join host directly, with a 1.5 second timeout, for its current name and signup
    /// port. The answer is dropped if the edition changed during the wait.
    /// </summary>
    async Task RefreshJoinHost()
    {
        if (settings.ResolvedCoopMode != "join") return;
        try
        {
            var edition = settings.Game.Id;
            var found = await LanDiscovery.Ask(settings.CoopHost, TimeSpan.FromSeconds(1.5), CancellationToken.None, edition);
            if (settings.Game.Id != edition) return;
            // The settings are saved, and the account check is reset, only when the name or signup
            // port actually differs. A null answer leaves them unchanged.
            if (found is not null && (found.Name != settings.JoinHostName || found.Signup != settings.JoinSignupPort))
            {
                settings.JoinHostName = found.Name;
                settings.JoinSignupPort = found.Signup;
                preparedAccount = null;
                SaveOnlineSettings();
            }
        }
        catch (SocketException) { }
    }

    void RefreshOnlineUi()
    {
        // On an edition change the search and account check in progress are cancelled and join
        // details are cleared. The first call is skipped because `onlineEdition` starts empty, so
        // the stored join details survive startup.
        if (onlineEdition != settings.Game.Id)
        {
            if (onlineEdition.Length > 0)
            {
                gameSearch?.Cancel();
                accountPreparation?.Cancel();
                foundGames.Clear();
                SearchStatus.Text = searchedGameEditions.Contains(settings.Game.Id) ? "Press Search again to look for games." : "";
                settings.JoinHostName = "";
                settings.JoinSignupPort = 0;
                preparedAccount = null;
                AccountStatus.Text = "";
            }
            onlineEdition = settings.Game.Id;
            ShowFoundGames();
        }
        var supported = OnlineOptions.Supported(settings.Game.Id);
        var mode = settings.ResolvedCoopMode;
        CoopControls.IsEnabled = supported && !updating && !updateRestarting && !game.Running && !launching;
        CoopUnavailable.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;
        OnlinePanel.Visibility = mode == "offline" ? Visibility.Collapsed : Visibility.Visible;
        OfflinePanel.Visibility = mode == "offline" ? Visibility.Visible : Visibility.Collapsed;
        HostOptions.Visibility = mode == "host" ? Visibility.Visible : Visibility.Collapsed;
        JoinOptions.Visibility = mode == "join" ? Visibility.Visible : Visibility.Collapsed;
        // The public address is looked up at most once, when the host page is visible. In
        // diagnostics mode this happens only if a lookup delegate is set.
        if (mode == "host" && PageCoop.IsVisible && !internetLookupAttempted &&
            (!CoopUiDiagnostics || publicAddressLookup != null)) _ = LookupPublicAddress();
        // A Copy button still enabled while the server is down means the server stopped after it
        // had started, so the panel switches to the retry state.
        if (mode == "host" && CopyServerButton.IsEnabled && !hostedServer.Running)
        {
            HostStatus.Text = "Your game closed unexpectedly";
            HostDetail.Text = "See the hosted-server logs, or press Try again.";
            CopyServerButton.IsEnabled = false;
            StartServerButton.Visibility = Visibility.Visible;
        }
        // A server running for a different edition does not count, so Start stays visible after an
        // edition switch.
        var hostedThisGame = hostedServer.Running && hostedServer.GameId == settings.Game.Id;
        StartServerButton.Visibility = mode == "host" && !serverStarting && !hostedThisGame ? Visibility.Visible : Visibility.Collapsed;
        // Games are searched for automatically once per edition, when the join page is visible and
        // the game is not running.
        if (supported && mode == "join" && PageCoop.Visibility == Visibility.Visible &&
            !game.Running && !searchedGameEditions.Contains(settings.Game.Id)) SearchGames();

        var error = OnlineOptions.Error(settings);
        CoopValidation.Text = error ?? "";
        // In join mode with an empty host but a valid name, the validation message stays hidden
        // even if `OnlineOptions.Error` returns one.
        var namingANewRoom = mode == "join" && string.IsNullOrWhiteSpace(settings.CoopHost) &&
            OnlineOptions.ValidUsername(settings.AccountUsername);
        CoopValidation.Visibility = error == null || namingANewRoom ? Visibility.Collapsed : Visibility.Visible;
        CoopValidation.Foreground = (IBrush)FindResource("Danger")!;

        // For join mode the host name is prefixed only when known, giving "Joining <name> at
        // <address>" or "Joining <address>".
        PlayNetworkSummary.Text = mode == "offline" ? "Single player"
            : !OnlineOptions.Configured(settings) ? "Co-op not set up yet (see Co-op)"
            : mode == "host"
                ? serverStarting ? "Hosting (opening your game...)"
                : hostedThisGame ? $"Hosting at {hostedServer.Address}"
                : "Hosting not running (see Co-op)"
            : $"Joining {(settings.JoinHostName.Length > 0 ? $"{settings.JoinHostName} at " : "")}{settings.CoopHost}";
        // The Play label is left alone while the game runs or launches, since those states set
        // their own text.
        if (!game.Running && !launching) LaunchButton.Content = PlayButtonLabel;
    }

    void RefreshHostAddresses(string? extra = null, string? extraLabel = null)
    {
        if (extra != null) internetAddress = extra;
        var choices = HostNetworking.LocalAddresses()
            .Select(a => new AddressChoice(a.Address, a.Label)).ToList();
        if (internetAddress.Length > 0 && choices.All(c => c.Address != internetAddress))
            choices.Add(new(internetAddress, extraLabel ?? $"{internetAddress} (internet)"));
        var saved = settings.HostAddress;
        if (OnlineOptions.TryHost(saved, out var savedHost) && choices.All(c => c.Address != saved))
            choices.Add(new(saved, $"{saved} (saved)"));
        if (choices.Count == 0) choices.Add(new("127.0.0.1", "127.0.0.1 (this PC only: no network found)"));
        var wasInitialized = initialized;
        // `initialized` is cleared while the list is assigned so `HostAddressChanged` ignores
        // these programmatic selections; finally restores it even if assignment throws.
        initialized = false;
        try
        {
            HostAddressPicker.ItemsSource = choices;
            HostAddressPicker.SelectedItem = choices.FirstOrDefault(c => c.Address == saved) ?? choices[0];
            if (settings.HostAddress.Length == 0) settings.HostAddress = ((AddressChoice)HostAddressPicker.SelectedItem!).Address;
        }
        finally { initialized = wasInitialized; }
    }

    async Task LookupPublicAddress()
    {
        // Only one lookup runs at a time, tracked by `publicLookup`. In diagnostics mode there is
        // nothing to do without an injected lookup delegate.
        if (publicLookup is not null || CoopUiDiagnostics && publicAddressLookup is null) return;
        using var cancel = new CancellationTokenSource();
        publicLookup = cancel;
        // Marked as attempted before the await, so `RefreshOnlineUi` does not start a second
        // lookup while this one waits.
        internetLookupAttempted = true;
        PublicAddressStatus.Text = "";
        RefreshHostAddresses();
        try
        {
            var address = await (CoopUiDiagnostics
                ? publicAddressLookup!(cancel.Token)
                : HostNetworking.PublicAddress(cancel.Token));
            // The response must pass `TryHost`, which also supplies the stored form; anything else
            // is reported like any other failure.
            if (!OnlineOptions.TryHost(address, out address)) throw new IOException("Invalid address response.");
            internetAddress = address;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch { PublicAddressStatus.Text = "Internet address unavailable."; }
        finally
        {
            if (publicLookup == cancel) publicLookup = null;
            // The picker is rebuilt afterwards so a newly found internet address appears, unless
            // the lookup was cancelled.
            if (!cancel.IsCancellationRequested) RefreshHostAddresses();
        }
    }

    /// <summary>
    /// Checks only that a Vulkan loader file exists. Windows looks for vulkan-1.dll in the system
    /// folder. macOS accepts the driver path recorded by `PlatformPaths.NativeRecord(root)` or a
    /// bundled, Homebrew or /usr/local MoltenVK library. Other systems check common libvulkan.so.1
    /// locations.
    /// </summary>
    bool VulkanInstalled() =>
        OperatingSystem.IsWindows()
            ? File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll"))
            : OperatingSystem.IsMacOS()
                ? ((PlatformPaths.NativeRecord(root)?.GetValueOrDefault("driver") is string driver && File.Exists(driver)) ||
                   new[] {
                       Path.Combine(AppContext.BaseDirectory, "native", "libMoltenVK.dylib"),
                       "/opt/homebrew/lib/libMoltenVK.dylib",
                       "/usr/local/lib/libMoltenVK.dylib"
                   }.Any(File.Exists))
                : new[] {
                    "/usr/lib/x86_64-linux-gnu/libvulkan.so.1",
                    "/usr/lib64/libvulkan.so.1",
                    "/usr/lib/libvulkan.so.1",
                    "/usr/lib/aarch64-linux-gnu/libvulkan.so.1"
                }.Any(File.Exists);
}
