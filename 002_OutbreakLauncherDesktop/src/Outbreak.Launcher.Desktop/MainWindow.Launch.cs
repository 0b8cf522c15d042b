/*
 * Runs the launcher's Play, Remove game, network search and co-op hosting actions, all as async
 * handlers on the window's UI thread. Each action first checks shared busy flags (launching,
 * updating, backingUp, serverStarting, gameSearch, importCancellation), so the actions cannot
 * overlap. Launching takes a snapshot of the settings, prepares the online account when co-op is
 * set up, and starts the game with disc import progress. Hosting starts hostedServer and a LAN
 * responder, and stores the server address as CoopHost, which later searches and launches use.
 * Removal and search both write back to settings and save them, and ignore IO and permission
 * failures when saving.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Outbreak.Launcher.Desktop.Compatibility;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Entry point for the Play button. It returns early, with a status message, while hosting is
    /// still opening, while another job is running, or when mods or co-op settings are invalid, and
    /// only then marks the launch as in progress.
    /// </summary>
    private async void OnLaunchClick()
    {
        // Checked before the general busy guard so a host waiting on the server gets a reason
        // instead of a silent no-op.
        if (settings.ResolvedCoopMode == "host" && serverStarting)
        {
            Status.Text = "Wait until your game is open for friends (see Co-op).";
            return;
        }
        if (updating || updateRestarting || launching || game.Running || backingUp)
        {
            return;
        }
        // The loop breaks after the first row, so only the first mod with a visible seed error is
        // expanded and focused.
        if (ModConfigurationProblem() is { } problem)
        {
            ShowPage("Mods");
            foreach (var row in modRows.Where(r => r.SeedError?.Visibility == Visibility.Visible))
            {
                row.Options.IsExpanded = true;
                row.SeedInput.BringIntoView();
                row.SeedInput.Focus();
                break;
            }
            Status.Text = problem;
            return;
        }
        var coopMode = settings.ResolvedCoopMode;
        if (coopMode != "offline" && OnlineOptions.Supported(settings.Game.Id))
        {
            // A generic online-options error wins; otherwise a host must have hostedServer running
            // for this same game id, or launching is refused.
            var error = OnlineOptions.Error(settings)
                ?? (coopMode == "host" && (!hostedServer.Running || hostedServer.GameId != settings.Game.Id)
                    ? "Your game is not open for friends. See Co-op."
                    : null);
            if (error != null)
            {
                Status.Text = error;
                ShowPage("Coop");
                return;
            }
        }
        SetLaunching(true);
        LaunchButton.IsEnabled = false;
        LaunchButton.Content = "Preparing…";
        Status.Text = "Preparing game...";
        try
        {
            // Round-tripping through JSON builds a separate Settings object, so edits to settings
            // during the awaits below do not change what the game is launched with.
            var launchSettings = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings))!;
            if (OnlineOptions.Configured(launchSettings))
            {
                Status.Text = "Checking your player name...";
                // RefreshJoinHost runs after the snapshot was taken, so the host name and signup
                // port it refreshes are copied into launchSettings once the account is ready.
                await RefreshJoinHost();
                if (!await PrepareLauncherAccount())
                {
                    // The button is restored here because this path returns before the catch
                    // blocks; SetLaunching(false) still runs in finally.
                    Status.Text = AccountStatus.Text ?? "";
                    LaunchButton.IsEnabled = true;
                    LaunchButton.Content = PlayButtonLabel;
                    ShowPage("Coop");
                    return;
                }
                launchSettings.JoinHostName = settings.JoinHostName;
                launchSettings.JoinSignupPort = settings.JoinSignupPort;
            }
            // BeginDiscImport and EndDiscImport are paired through finally, so the import state is
            // cleared on success, cancellation and failure alike.
            var importProgress = BeginDiscImport();
            await game.Launch(root, launchSettings, controller, importProgress: importProgress, cancel: importCancellation!.Token);
            // Remember where the imported disc/PAK came from for next time.
            if (game.Imported is { } importedDisc)
            {
                // Only reached after a successful launch. A failed save is ignored, so the running
                // session is kept even if the import location is not remembered.
                settings.SetImport(importedDisc.Root);
                if (game.OriginalAssets is { } originalAssets)
                {
                    settings.RememberGamePak(originalAssets);
                }
                try { settings.Save(); }
                catch (Exception saveError) when (saveError is IOException or UnauthorizedAccessException)
                {
                    // Game launched; saving a remembered import location failed. Keep the session.
                }
            }
            previousRunning = true;
            // On macOS, hand keyboard focus to the game window.
            if (OperatingSystem.IsMacOS() && game.Process is { } gameProcess)
            {
                HandFocusToGame(gameProcess.Id);
            }
            LaunchButton.Content = "Game running";
            UpdateRandomizerSeed();
            // With a seed summary and movie status present, this reads "Game running · Keep the
            // launcher open for input · seed · movie"; parts that are null are left out.
            Status.Text = "Game running · Keep the launcher open for input" +
                          (game.RandomizerSeedSummary is { } seed ? " · " + seed : "") +
                          (game.MovieStatus is { } movieInfo ? " · " + movieInfo : "");
        }
        catch (OperationCanceledException)
        {
            // The controller session is turned off so input is not routed to a game that never
            // started.
            controller.SessionEnabled = false;
            Status.Text = "Import canceled.";
            LaunchButton.IsEnabled = true;
            LaunchButton.Content = PlayButtonLabel;
        }
        catch (Exception ex)
        {
            controller.SessionEnabled = false;
            Status.Text = "Could not launch: " + ex.Message;
            // For disc data errors, the message is also shown next to disc validation in the
            // Danger brush.
            if (ex is InvalidDataException)
            {
                DiscValidationStatus.Text = ex.Message;
                DiscValidationStatus.Foreground = (IBrush)FindResource("Danger")!;
            }
            LaunchButton.IsEnabled = true;
            LaunchButton.Content = PlayButtonLabel;
        }
        finally
        {
            SetLaunching(false);
            EndDiscImport();
        }
    }

    private async Task RefreshFirewallStatus()
    {
        // The firewall rule check runs on a worker thread, and its result only switches the text
        // and whether the fix button is shown.
        if (OperatingSystem.IsWindows())
        {
            var present = await Task.Run(HostNetworking.FirewallRulesPresent);
            FirewallStatus.Text = present ? "Windows Firewall allows friends." : "Windows may block friends.";
            FirewallButton.Visibility = present ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            FirewallStatus.Text = "";
            FirewallButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Deletes the selected game's files after confirmation. It refuses while the game, setup, a
    /// backup or a disc import is active, because those could still be using the files.
    /// </summary>
    private async void RemoveGame()
    {
        if (updating || game.Running || launching || backingUp || importCancellation != null)
        {
            Status.Text = "Close the game and wait for setup to finish before removing it.";
            return;
        }
        var hostTools = RemoveTools.IsChecked == true;
        var saves = RemoveSaves.IsChecked == true;
        // Hosting tools cannot be removed while the hosted server is running or starting.
        if (hostTools && (hostedServer.Running || serverStarting))
        {
            Status.Text = "Stop hosting (Co-op: Play alone) before removing the hosting tools.";
            return;
        }
        var targets = GameRemoval.Targets(root, settings, settings.Game.Id, saves, hostTools);
        if (targets.Count == 0)
        {
            Status.Text = "Nothing to remove.";
            return;
        }
        var total = await Task.Run(() => GameRemoval.Size(targets));
        // Several targets can share the same description; Distinct lists each one only once in the
        // dialog.
        var details = string.Join("\n", targets.Select(t => "• " + t.What).Distinct());
        // The dialog defaults to No, so dismissing it keeps everything.
        var result = await MessageBox.Show(this,
            $"Remove {settings.Game.Name} from this {Computer}?\n\n{details}\n\n" +
            $"Frees about {Gigabytes(total)}. " +
            "Your source ISO or PAK is kept." +
            (saves ? " Save games are deleted." : " Save games are kept.") +
            "\nPlaying again needs the one-time setup again.",
            "Remove game", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) { return; }
        RemoveGameButton.IsEnabled = false;
        Status.Text = "Removing game files...";
        // Background preparation is stopped first, so it cannot recreate or lock files while they
        // are being deleted.
        await StopBackgroundPreparation();
        // Files still in use are returned instead of thrown; the stored game source and import are
        // cleared even when some files remain.
        var blocked = await Task.Run(() => GameRemoval.Remove(targets));
        settings.SetGameSource("");
        settings.SetImport("");
        backgroundRemoving = false;
        discCheck = null;
        try { settings.Save(); }
        catch (Exception saveError) when (saveError is IOException or UnauthorizedAccessException) { }
        Status.Text = blocked.Count == 0
            ? $"{settings.Game.Name} removed. Freed about {Gigabytes(total)}."
            : "Some files are in use and were kept: " + string.Join(", ", blocked);
        RefreshGameUi();
        UpdateSaves();
        // Runs again so the shown removal estimate matches what is left on disk.
        await EstimateRemoval();
    }

    private async void SearchGames()
    {
        // The layout mock searches only through its simulated lookup.
        if (CoopUiDiagnostics && gameSearchLookup == null)
        {
            return;
        }
        // A non-null gameSearch means a search is already running, so a second click is ignored.
        if (!OnlineOptions.Supported(settings.Game.Id)
            || gameSearch != null
            || settings.ResolvedCoopMode != "join"
            || game.Running)
        {
            return;
        }
        var gameId = settings.Game.Id;
        var cancellation = new CancellationTokenSource();
        try
        {
            gameSearch = cancellation;
            // Records that this edition has been searched, before the lookup can fail.
            searchedGameEditions.Add(gameId);
            SearchGamesButton.IsEnabled = false;
            // "Searching..." is only shown when there are no earlier results, so an existing list
            // stays visible during a refresh.
            if (foundGames.Count == 0)
            {
                SearchStatus.Text = "Searching...";
            }
            try
            {
                // The diagnostics mode uses the supplied lookup; otherwise it listens on the LAN
                // for 1.5 seconds for games of this id.
                var results = CoopUiDiagnostics
                    ? await gameSearchLookup!(cancellation.Token, gameId)
                    : await LanDiscovery.Search(TimeSpan.FromSeconds(1.5), cancellation.Token, gameId);
                // If the user switched games while waiting, the results are dropped; the finally
                // block still resets the search state.
                if (settings.Game.Id != gameId)
                {
                    return;
                }
                foundGames = results;
                SearchStatus.Text = foundGames.Count == 0 ? "No games found." : "";
                // Keep the name and signup port of the chosen game current.
                var match = foundGames.FirstOrDefault(g => g.Address == settings.CoopHost);
                if (match != null && (match.Name != settings.JoinHostName || match.Signup != settings.JoinSignupPort))
                {
                    settings.JoinHostName = match.Name;
                    settings.JoinSignupPort = match.Signup;
                    SaveOnlineSettings();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or System.Net.Sockets.SocketException)
            {
                SearchStatus.Text = "Could not search your network.";
            }
            finally
            {
                gameSearch = null;
                SearchGamesButton.IsEnabled = true;
                ShowFoundGames();
            }
        }
        finally
        {
            // Disposed only after gameSearch is cleared in the inner finally, so no other code
            // reads a disposed source through that field.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Opens the selected game for co-op. It does nothing if that same game is already hosted, and
    /// switches editions by stopping the current server first.
    /// </summary>
    private async Task StartHosting()
    {
        if (CoopUiDiagnostics)
        {
            return;
        }
        if (serverStarting || !OnlineOptions.Supported(settings.Game.Id))
        {
            return;
        }
        if (hostedServer.Running && hostedServer.GameId == settings.Game.Id)
        {
            return;
        }
        if (game.Running || launching)
        {
            HostStatus.Text = "Close the game to open your game for friends.";
            return;
        }
        if (hostedServer.Running)
        {
            // A different edition is already open; close it before opening the selected one.
            await StopHosting();
        }
        // serverStarting blocks repeat starts, and Play in host mode, until the finally block
        // clears it.
        serverStarting = true;
        StartServerButton.Visibility = Visibility.Collapsed;
        HostStatus.Text = "Opening your game...";
        HostDetail.Text = "";
        HostSetupActivity.Visibility = Visibility.Visible;
        HostSetupProgress.IsIndeterminate = true;
        HostSetupStage.Text = "Preparing hosting";
        HostSetupDetail.Text = "Checking hosting files";
        try
        {
            // Setup progress is only shown while serverStarting is set, so reports arriving after
            // finally do not show the hidden setup panel again.
            await hostedServer.Start(
                root,
                settings.HostAddress,
                default,
                null,
                0,
                null,
                new Progress<string>(stage => HostDetail.Text = stage),
                new Progress<ImportProgress>(value =>
                {
                    if (serverStarting)
                    {
                        ReportHostSetup(value);
                    }
                }),
                settings.Game.Id);
            // A loopback address means no network was found.
            var loopback = IPAddress.IsLoopback(IPAddress.Parse(hostedServer.Address));
            HostStatus.Text = loopback ? "Your game is open on this PC only" : "Your game is open for friends";
            HostDetail.Text = loopback
                ? "No network was found, so friends cannot join yet."
                : "Press Play. Friends choose Join a game.";
            CopyServerButton.IsEnabled = !loopback;
            // Remember this address as the game to join.
            if (settings.CoopHost != hostedServer.Address)
            {
                // A new address replaces the join target, and any account prepared for the old
                // address is dropped.
                settings.CoopHost = hostedServer.Address;
                SaveOnlineSettings();
                // Drop the account prepared for the previous address.
                preparedAccount = null;
            }
            try
            {
                // The responder is created once and reused. A socket error here means the
                // discovery port is taken, so the server is disposed and the error is rethrown as
                // an IOException, which the catch below shows in HostDetail.
                lanResponder ??= new LanDiscovery.Responder(
                    DescribeHostedGame,
                    // Friends receive the randomizer configuration of the running game.
                    () => game.Running ? game.HostRandomizerConfiguration : null);
            }
            catch (System.Net.Sockets.SocketException)
            {
                hostedServer.Dispose();
                throw new IOException(
                    "UDP port 10129 is already in use. Close the other hosting launcher and try again; this port carries shared game settings.");
            }
            await UpdateRouterForwarding();
        }
        catch (OperationCanceledException)
        {
            HostStatus.Text = "Hosting cancelled";
            HostDetail.Text = "";
            StartServerButton.Visibility = Visibility.Visible;
            CopyServerButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            HostStatus.Text = "Your game could not be opened";
            HostDetail.Text = ex.Message;
            // For port conflicts, reveal the port settings.
            if (ex.Message.StartsWith("Ports already in use", StringComparison.Ordinal))
            {
                HostPortSettings.BringIntoView();
            }
            StartServerButton.Visibility = Visibility.Visible;
            CopyServerButton.IsEnabled = false;
        }
        finally
        {
            // Runs on every path, so the setup activity is always hidden and the UI is refreshed
            // with the final hosting state.
            serverStarting = false;
            HostSetupActivity.Visibility = Visibility.Collapsed;
            HostSetupProgress.IsIndeterminate = false;
            RefreshGameUi();
        }
    }
}
