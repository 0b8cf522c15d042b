/*
 * Nested helper types for the main window's state, plus the firewall button handler. DiscCheck
 * remembers the result of checking one disc image for one game, and Matches tells whether that
 * result still applies to the file now on disk. ModRow gathers the controls built for one
 * installed mod. LogSession and AddressChoice override ToString so list controls show their label.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Interactivity;
using System.IO;
using Outbreak.Launcher.Desktop.Compatibility;
namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    sealed record VideoPreparation(
        CancellationTokenSource Cancel,
        Task<string[]> Work);

    /// <summary>
    /// Records the file's identity at check time as full path, size and last-write ticks; Ok and
    /// Message hold the verdict.
    /// </summary>
    sealed record DiscCheck(
        string Game,
        string Path,
        long Length,
        long WriteTicks,
        bool Ok,
        string Message)
    {
        // Game is matched too: two games pointing at one image is a
        // legitimate, meaningful setup.
        public bool Matches(string? iso, string game)
        {
            try
            {
                // A null path becomes empty, which FileInfo rejects with ArgumentException, so the
                // catch below returns false.
                var info = new FileInfo(iso ?? "");
                // A different game, or any change in size or write time, makes the stored check
                // stale; the path comparison ignores case.
                return Game == game && info.Exists &&
                       string.Equals(info.FullName, Path, StringComparison.OrdinalIgnoreCase) &&
                       info.Length == Length && info.LastWriteTimeUtc.Ticks == WriteTicks;
            }
            catch (Exception exception) when (
                exception is IOException or ArgumentException or
                    UnauthorizedAccessException or NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>One session's label plus its directory.</summary>
    record LogSession(string Name, string Directory)
    {
        public override string ToString() => Name;
    }

    sealed class ModRow
    {
        internal required InstalledMod Mod;
        internal required CheckBox Toggle;
        internal Expander? Options;
        internal ComboBox? SeedMode;
        internal TextBox? SeedInput;
        internal Grid? CustomSeedRow;
        internal TextBlock? SeedError;
        internal TextBlock? Summary;
        internal bool Missing;
        internal required string Edition;
        internal StackPanel? DeleteConfirmation;
        internal Button? Delete;
        internal Button? ConfirmDelete;
        internal Button? CancelDelete;
    }

    /// <summary>A base address as offered in the host picker: what
    /// Connect should aim at, and how it should read.</summary>
    sealed record AddressChoice(string Address, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Acts only on Windows. The button stays disabled while the administrator request runs, so it
    /// cannot be started twice. On success the button is hidden, otherwise it is shown again for a
    /// retry.
    /// </summary>
    async void Firewall_Click(object? s, RoutedEventArgs e) { if (OperatingSystem.IsWindows()) { FirewallButton.IsEnabled = false; FirewallStatus.Text = "Waiting for administrator approval..."; var added = await HostNetworking.AddFirewallRules(); FirewallStatus.Text = added ? "Windows Firewall allows friends." : "Not allowed (approval declined or failed)."; FirewallButton.IsEnabled = true; ViewProperties.set_Visibility(FirewallButton, added ? Visibility.Collapsed : Visibility.Visible); } }
}
